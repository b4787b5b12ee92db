using System;
using System.Collections.Generic;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;
// The guidance core's environment and conversions (EntryCoproc.cs) under the names used here.
using TjEnv = TelviRia.TdEnv;
using Tjm = TelviRia.Tdm;

namespace TelviRia
{
    // The register/dispatch half of the terminal guidance host: Setup / Draw / Forget and
    // the range lookups.
    //
    // THE FAILURE CONTRACT: every failure is caught at the call's boundary and returned as
    // an "error ..." string, never a kOS throw. Every output is guarded finite before
    // anything is committed.
    public class TjHost
    {
        readonly TjEnv env;
        readonly TjCalc calc;
        readonly TjFam famc;
        readonly Func<bool> failHook;   // the test failure gate -- null passes it
        bool ready;                     // TJSETUP succeeded: the first-call gate for TJDRAW
        public int N;

        // The per-draw timer: accumulated over successful draws; ms/n is the mean.
        double ms;
        int msN;
        // The range-lookup counter and the last error
        public int NLook; public string Error = "";

        public TjHost(ICpu c, Func<bool> fail)
        {
            failHook = fail;
            env = new TjEnv(c);
            calc = new TjCalc(env);
            famc = new TjFam(env);
        }

        // Any thrown exception becomes the error value the script checks.
        StringValue Err(Exception ex)
        {
            Error = ex.GetType().Name + ": " + ex.Message;
            env.Clear();                       // pending writes are dropped
            calc.Pend.Clear();                 // a faulted call commits no pending rows
            return new StringValue("error " + Error);
        }

        // The output-finiteness guard, applied BEFORE any output is committed -- so a fault
        // leaves the maps uncommitted.
        static void Finite(Structure v, string what)
        {
            ScalarValue d = v as ScalarValue;
            if (d != null)
            {
                double dv = d.GetDoubleValue();
                if (Double.IsNaN(dv) || Double.IsInfinity(dv))
                    throw new Exception(what + " not finite");
            }
        }

        // TJSETUP: runs the setup chain. "" = ready, the error string otherwise.
        public StringValue Setup()
        {
            // ready turns true only here. A failed re-setup turns it false and blocks TJDRAW
            // again.
            try
            {
                env.Clear();
                calc.Setup();
                // Drops the pending writes left by the setup chain, so the first draw starts with
                // empty maps.
                env.Clear();
                calc.Last.Clear(); calc.Pend.Clear(); // no row survives setup (an uncommitted pending one neither)
                ready = true;
                Error = ""; return new StringValue("");
            }
            catch (Exception ex) { ready = false; return Err(ex); }
        }

        // TJDRAW: one send -> an empty list on success. Every op computes and is checked
        // finite before any write is committed.
        public Structure Draw(ListValue inp)
        {
            var sw = Stopwatch.StartNew();                          // the per-draw timer
            try
            {
                // The test gate is checked before readiness, so it fails a draw even before setup.
                if (failHook != null && failHook()) throw new Exception("test failure (VMSOCKFAIL)");
                if (!ready) throw new Exception("TJSETUP not done");       // before any write
                env.Clear();
                calc.Draw(inp);
                foreach (Structure a in calc.Ops) Finite(a, "an op");       // throws before ANY commit
                foreach (KeyValuePair<string, Structure> kv in env.Gw) Finite(kv.Value, kv.Key);
                foreach (KeyValuePair<ListValue, Dictionary<int, Structure>> kv in env.Lw)
                    foreach (KeyValuePair<int, Structure> e in kv.Value) Finite(e.Value, "a list element");
                // The list is never filled, so success always returns it empty.
                ListValue ls = new ListValue();                       // the returned list
                WApply.Ops(calc.Ops, false);
                env.Commit();          // only now do the maps stand (a throw leaves them uncommitted)
                calc.CommitLast();     // ...and the rows
                ms += sw.Elapsed.TotalMilliseconds; msN++;      // after the commit: a fault accrues no time
                N++;
                return ls;
            }
            catch (Exception ex) { return Err(ex); }
        }

        // TJFORGET: clears the last and pending rows.
        public StringValue Forget()
        {
            // Leaves ready and Error as they are.
            calc.Last.Clear(); calc.Pend.Clear();
            return new StringValue("");
        }

        // --- the range lookups: a finite range, or the error string ---
        Structure Look(Func<double> f)
        {
            // A failed lookup goes through Err too, which also drops pending env writes and
            // pending rows.
            try
            {
                if (failHook != null && failHook()) throw new Exception("test failure (VMSOCKFAIL)");
                double r = f();
                if (Double.IsNaN(r) || Double.IsInfinity(r)) throw new Exception("the range is not finite");
                // Only finite results are counted.
                NLook++;
                return ScalarValue.Create(r);
            }
            catch (Exception ex) { return Err(ex); }
        }

        public Structure FamBank(ScalarValue bank, ScalarValue vr)
        {
            // The table is reloaded on every lookup, so host edits show at once.
            return Look(() => { famc.LoadFam(); return famc.TrajBankRange(Tjm.D(bank), Tjm.D(vr)); });
        }

        public Structure GenBank(ScalarValue bank, ScalarValue vr)
        {
            return Look(() => { famc.LoadGen(); return famc.GenBankRange(Tjm.D(bank), Tjm.D(vr)); });
        }

        public Structure TalRange(ScalarValue vr, ScalarValue rng)
        {
            return Look(() => { famc.LoadFam(); famc.LoadGen(); return famc.TalTrajRange(Tjm.D(vr), Tjm.D(rng)); });
        }

        // The mean time per successful draw
        public string Ms()
        {
            // 10 ms over 4 draws gives "2.5000 ms/call over 4".
            return msN == 0 ? "-" : (ms / msN).ToString("F4") + " ms/call over " + msN;
        }

        // The skipped vs total op counts.
        public string Skip()
        {
            return calc.NSkip + " / " + calc.NOps;
        }
    }

    // Registers the host's suffixes through the given add callback.
    public static class TjReg
    {
        public static TjHost Register(ICpu cpu, Action<string, ISuffix> add, Func<bool> fail)
        {
            TjHost h = new TjHost(cpu, fail);
            add("TJSETUP", new Suffix<StringValue>(() => h.Setup()));
            add("TJDRAW", new OneArgsSuffix<Structure, ListValue>(l => h.Draw(l)));
            add("TJFORGET", new Suffix<StringValue>(() => h.Forget()));
            // Only Setup resets Error. A successful draw or lookup does not, so TJERROR keeps the
            // last failure until then.
            add("TJERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
            add("TJN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
            add("TJMS", new Suffix<StringValue>(() => new StringValue(h.Ms())));
            add("TJFAMBANK", new TwoArgsSuffix<Structure, ScalarValue, ScalarValue>((b, v) => h.FamBank(b, v)));
            add("TJGENBANK", new TwoArgsSuffix<Structure, ScalarValue, ScalarValue>((b, v) => h.GenBank(b, v)));
            add("TJTALRANGE", new TwoArgsSuffix<Structure, ScalarValue, ScalarValue>((v, r) => h.TalRange(v, r)));
            add("TJNLOOK", new Suffix<ScalarValue>(() => ScalarValue.Create(h.NLook)));
            add("TJSKIP", new Suffix<StringValue>(() => new StringValue(h.Skip())));
            return h;
        }
    }
}
