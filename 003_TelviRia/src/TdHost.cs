using System;
using System.Collections.Generic;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Execution;

namespace TelviRia
{
    /// <summary>
    /// Runs the situation displays' drawing (TdCalc) for kOS scripts: Setup once per program, Draw
    /// once per read. Any exception becomes an "error ..." string, sets Error and clears the
    /// environment.
    /// </summary>
    public class TdHost
    {
        readonly TdEnv env;
        readonly TdCalc calc;
        readonly Func<bool> failHook;
        bool ready = false;

        public int N = 0;
        double ms = 0; int msN = 0;
        public string Error = "";

        public TdHost(ICpu c, Func<bool> fail)
        {
            failHook = fail;
            env = new TdEnv(c);
            calc = new TdCalc(env);
        }

        StringValue Err(Exception ex)
        {
            Error = ex.GetType().Name + ": " + ex.Message;
            env.Clear();
            return new StringValue("error " + Error);
        }

        // refuse a NaN/Infinity in the ops, the global writes and the slot writes
        static void Finite(Structure v, string what)
        {
            if (v is ScalarValue sv)
            {
                double d = sv.GetDoubleValue();
                if (double.IsNaN(d) || double.IsInfinity(d)) throw new Exception(what + " not finite");
            }
            if (v is ListValue lv) foreach (Structure x in lv) Finite(x, what);
        }

        // TDSETUP: checks every geometry row, slot, sprite and state global once per program
        public StringValue Setup()
        {
            // Cleared on both sides, so neither earlier state nor setup's reads reach the first draw;
            // a new program may try the runway layer again.
            try { env.Clear(); calc.Setup(); env.Clear(); ready = true; TdLine.Live = true; Error = ""; return new StringValue(""); }
            catch (Exception ex) { ready = false; return Err(ex); }
        }

        // TDDRAW: a is tg in TAEM mode (inp[0] 0), else GR; b is the state lexicon; inp the reads
        public Structure Draw(Lexicon a, Lexicon b, ListValue inp)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // The test hook is checked before the ready flag, so it fails even before TDSETUP.
                if (failHook != null && failHook()) throw new Exception("test failure (VMSOCKFAIL)");
                if (!ready) throw new Exception("TDSETUP not done");
                env.Clear(); calc.RlReset();
                calc.Draw(a, b, inp);
                // Every op and write is checked before any is applied, so one non-finite value leaves
                // nothing applied or committed.
                foreach (Structure e in calc.Ops) Finite(e, "an op");
                foreach (KeyValuePair<string, Structure> kv in env.Gw) Finite(kv.Value, kv.Key);
                foreach (var kv in env.Lw) foreach (var s in kv.Value) Finite(s.Value, "a slot");
                WApply.Ops(calc.Ops, true);
                env.Commit();
                // The runway layer goes out only with a committed draw.
                calc.RlFlush();
                ms += sw.Elapsed.TotalMilliseconds;
                msN++; N++;
                return new ListValue();
            }
            catch (Exception ex) { return Err(ex); }
        }

        /// <summary>
        /// 12 ms over 8 draws gives "1.5000 ms/call over 8"; "-" before any successful draw.
        /// </summary>
        public string Ms() { return msN != 0 ? (ms / msN).ToString("F4") + " ms/call over " + msN : "-"; }
    }
}
