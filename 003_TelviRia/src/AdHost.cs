using System;
using System.Collections.Generic;
using System.Diagnostics;
using kOS.Execution;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;
using kOS.Safe.Module;
using kOS.Suffixes;

namespace TelviRia
{
    // The host wiring around the compute body.
    // A plain class, NOT a MonoBehaviour: the device that registers the suffixes
    // constructs it and keeps it.
    public class AdHost
    {
        /// <summary>
        /// Only a successful ADSETUP sets ready; a failed setup clears it again. Until then every
        /// ADDRAW refuses.
        /// </summary>
        private readonly ICpu cpu;
        private readonly AdEnv env;
        private readonly AdCalc calc;
        private readonly Func<bool> failHook;
        private bool ready;          // set by a successful ADSETUP
        public int N;                // draws committed
        private double ms;           // summed DRAW compute ms
        private int msN;

        public string Error = "";

        public AdHost(ICpu c, Func<Structure, Vector3d> vi, Func<bool> fail)
        {
            cpu = c;
            failHook = fail;
            env = new AdEnv(c);
            calc = new AdCalc(env, vi);
        }

        // Any raise is a StringValue "error <message>", the transaction dropped.
        private StringValue Err(Exception ex)
        {
            // Clearing env drops everything the draw staged, so a raise at any step commits
            // nothing.
            Error = ex.GetType().Name + ": " + ex.Message;
            env.Clear();
            return new StringValue("error " + Error);
        }

        // A non-finite op or export refuses the same way.
        private static void Finite(Structure v, string what)
        {
            if (v is ScalarValue sv)
            {
                double d = sv.GetDoubleValue();
                if (double.IsNaN(d) || double.IsInfinity(d))
                    throw new Exception(what + " not finite");
            }
        }

        // ADSETUP: a raise leaves the host not ready.
        public StringValue Setup()
        {
            try
            {
                // This clears anything left over from an earlier failed draw before setup runs.
                env.Clear();
                calc.Setup();
                env.Clear();                    // defensive: a clean draw buffer
                ready = true;
                Error = "";
                return new StringValue("");
            }
            catch (Exception ex)
            {
                ready = false;
                return Err(ex);
            }
        }

        public Structure Draw(Lexicon asc, ListValue inp)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The failure hook is tested before readiness, so it fires even on a host that was
                // never set up.
                if (failHook != null && failHook())
                    throw new Exception("test failure (VMSOCKFAIL)");
                if (!ready)
                    throw new Exception("ADSETUP not done");
                env.Clear();
                calc.Draw(asc, inp);
                // Nothing non-finite is applied or exported.
                foreach (Structure op in calc.Ops)
                    Finite(op, "an op");
                // Every staged write and op is checked before anything is applied. One non-finite
                // value throws, and then no op is applied and nothing is committed.
                foreach (KeyValuePair<string, Structure> kv in env.Gw)
                    Finite(kv.Value, kv.Key);
                foreach (KeyValuePair<ListValue, Dictionary<int, Structure>> d in env.Lw)
                    foreach (KeyValuePair<int, Structure> kv in d.Value)
                        Finite(kv.Value, "a slot");
                foreach (KeyValuePair<Lexicon, Dictionary<string, Structure>> d in env.Xw)
                    foreach (KeyValuePair<string, Structure> kv in d.Value)
                        Finite(kv.Value, kv.Key);
                // On success the caller gets a ListValue, and on any raise a StringValue, so the
                // result type tells the two apart.
                ListValue ints = new ListValue();   // empty shared slot
                WApply.Ops(calc.Ops, false);
                env.Commit();
                // Timing and N count only draws that reached the commit. Refused draws add to
                // neither.
                ms += sw.Elapsed.TotalMilliseconds;
                msN++;
                N++;
                return ints;
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        public string Ms()
        {
            // For example, 12.0 ms summed over 3 calls gives "4.0000 ms/call over 3". Before the
            // first committed draw the result is "-".
            return msN == 0 ? "-" : (ms / msN).ToString("F4") + " ms/call over " + msN;
        }
    }

    public static class AdReg
    {
        // Registers the five AD suffixes on the device and returns the host.
        public static AdHost Register(ICpu cpu, Action<string, ISuffix> add,
            Func<Structure, Vector3d> vin, Func<bool> fail)
        {
            AdHost h = new AdHost(cpu, vin, fail);
            add("ADSETUP", new Suffix<StringValue>(() => h.Setup()));
            add("ADDRAW", new TwoArgsSuffix<Structure, Lexicon, ListValue>((asc, inp) => h.Draw(asc, inp)));
            add("ADERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
            add("ADN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
            add("ADMS", new Suffix<StringValue>(() => new StringValue(h.Ms())));
            return h;
        }
    }
}
