/*
 * Runs an n-body solve for a kOS script on a background thread and hands back a handle the script
 * can poll. Solve reads and checks the inputs from the script's Lexicon into an NbJob and can
 * attach tabulated body positions from the Bodies delegate. It then starts the job through the
 * handle's Start. If reading or checking the inputs fails, Fail marks the handle done with an
 * error and no thread runs. The handle sets its done flag last in both Start and Fail, so ERROR,
 * MS and RESULT only report after the job has returned or thrown. Register publishes Solve to
 * scripts as NBSOLVE.
 */
using System;
using System.Threading;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Utilities;

namespace TelviRia
{
    // The job's future.  The script polls DONE; RESULT hands over the result lexicon
    // once the job has finished without error, and an empty one before that.
    [KOSNomenclature("BRATENONbSolve")]
    public class NbHandle : Structure
    {
        /// <summary>
        /// Written by the worker thread and read by the script thread; volatile so that once it
        /// reads true, the earlier writes to err and the job's outputs are also visible.
        /// </summary>
        private volatile bool done;
        private NbJob job;
        private string err = "";
        private Lexicon res;

        public NbHandle()
        {
            AddSuffix("DONE", new Suffix<BooleanValue>(() => done));
            AddSuffix("ERROR", new Suffix<StringValue>(() => done ? err : ""));
            // Reads -1 while the job runs, and also after Fail, because then no job was ever
            // attached.
            AddSuffix("MS", new Suffix<ScalarValue>(() => done && job != null ? job.Ms : -1));
            AddSuffix("RESULT", new Suffix<Lexicon>(Result));
        }

        /// <summary>
        /// Copies only the first three elements, so the array must hold at least three.
        /// </summary>
        private static ListValue L3(double[] a)
        {
            ListValue l = new ListValue();
            for (int k = 0; k < 3; k++) l.Add(new ScalarDoubleValue(a[k]));
            return l;
        }

        private Lexicon Result()
        {
            // Gives an empty lexicon both while running and after any failure; the script tells
            // these apart with DONE and ERROR.
            if (!done || err != "" || job == null) return new Lexicon();
            // Built on the first call after success and cached, so later calls return the same
            // Lexicon instance.
            if (res == null)
            {
                Lexicon l = new Lexicon();
                l[new StringValue("ut")] = new ScalarDoubleValue(job.OutUt);
                // The coast length: for example, Ut = 1000 and OutUt = 1450 give dt = 450.
                l[new StringValue("dt")] = new ScalarDoubleValue(job.OutUt - job.Ut);
                l[new StringValue("ev")] = new ScalarIntValue(job.Ev);
                l[new StringValue("r")] = L3(job.OutR);
                l[new StringValue("v")] = L3(job.OutV);
                l[new StringValue("dv")] = L3(job.OutDv);
                l[new StringValue("ra")] = new ScalarDoubleValue(job.Ra);
                l[new StringValue("rp")] = new ScalarDoubleValue(job.Rp);
                l[new StringValue("per")] = new ScalarDoubleValue(job.Per);
                l[new StringValue("k")] = new ScalarDoubleValue(job.K);
                l[new StringValue("ms")] = new ScalarDoubleValue(job.Ms);

                l[new StringValue("evals")] = new ScalarDoubleValue(job.Evals);
                res = l;
            }
            return res;
        }

        /// <summary>
        /// Used when the inputs could not be read, so job stays null and no thread is started.
        /// </summary>
        public void Fail(string why)
        {
            err = why;
            done = true;
        }

        public void Start(NbJob j)
        {
            job = j;
            Thread th = new Thread(() =>
            {
                try
                {
                    // A false return with an empty job error still gives ERROR a non-empty
                    // message.
                    if (!job.Run()) err = job.Err == "" ? "N-BODY FAILED" : job.Err;
                }
                catch (Exception ex)
                {
                    // Catching here keeps an exception from escaping the thread, because an
                    // unhandled exception on a .NET thread ends the process.
                    err = ex.GetType().Name + ": " + ex.Message;
                }
                done = true;
            });
            // As a background thread it does not keep the process alive at shutdown.
            th.IsBackground = true;
            th.Priority = ThreadPriority.BelowNormal;
            th.Start();
        }
    }

    // The suffix that starts a solve, and its Lexicon readers.
    public static class NbReg
    {
        // Supplies the other bodies' positions from one time to another at a given step;
        // left null, the solve runs without them.
        public static System.Func<double, double, double, NbBodies> Bodies;

        /// <summary>
        /// Rejects non-numbers and NaN or infinite values; Solve catches these exceptions and turns
        /// them into the handle's error.
        /// </summary>
        private static double Num(Lexicon l, string key)
        {
            Structure s = l[new StringValue(key)];
            ScalarValue v = s as ScalarValue;
            if (v == null) throw new InvalidCastException(key + " is not a number");
            double d = v.GetDoubleValue();
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new ArithmeticException(key + " is not finite");
            return d;
        }

        private static double[] Vec(Lexicon l, string key)
        {
            ListValue lv = l[new StringValue(key)] as ListValue;
            // The list must hold exactly three entries, each a finite number.
            if (lv == null || lv.Count != 3) throw new InvalidCastException(key + " is not a list of three numbers");
            double[] z = new double[3];
            int k = 0;
            foreach (Structure s in lv)
            {
                ScalarValue v = s as ScalarValue;
                if (v == null) throw new InvalidCastException(key + " has a non-number");
                z[k] = v.GetDoubleValue();
                if (double.IsNaN(z[k]) || double.IsInfinity(z[k])) throw new ArithmeticException(key + " is not finite");
                k++;
            }
            return z;
        }

        private static bool Has(Lexicon l, string key) { return l.ContainsKey(new StringValue(key)); }

        /// <summary>
        /// Gives false when the key is absent or holds something other than a boolean.
        /// </summary>
        private static bool Flag(Lexicon l, string key)
        {
            if (!Has(l, key)) return false;
            BooleanValue b = l[new StringValue(key)] as BooleanValue;
            return b != null && b.Value;
        }

        public static NbHandle Solve(Lexicon l)
        {
            NbHandle h = new NbHandle();
            try
            {
                NbJob j = new NbJob();
                j.Mu = Num(l, "mu");
                j.J2 = Has(l, "j2") ? Num(l, "j2") : 0;
                j.Rj2 = Has(l, "rj2") ? Num(l, "rj2") : 0;
                j.Pole = Vec(l, "pole");
                j.T0 = Num(l, "t0");
                j.R0 = Vec(l, "r");
                j.V0 = Vec(l, "v");
                j.Ut = Num(l, "ut");
                // Rounded to the nearest integer, so 2.6 becomes 3, and 2.5 becomes 2 under
                // Math.Round's default to-even rule.
                j.Type = (int)Math.Round(Num(l, "type"));
                j.When = (int)Math.Round(Num(l, "when"));
                j.Rt = Has(l, "rt") ? Num(l, "rt") : 0;
                j.IncT = Has(l, "inc") ? Num(l, "inc") : 0;
                j.Dvl = Has(l, "dvl") ? Vec(l, "dvl") : new double[3];
                // When "lh" is absent it defaults to true; when present it must be a true boolean.
                j.Lh = !Has(l, "lh") || Flag(l, "lh");
                j.NoDv = Flag(l, "nodv");
                // This runs only after every field has been read, so an unreadable field is
                // reported before a bad type or mu.
                if (j.Mu <= 0 || j.Type < 0 || j.Type > 4) throw new ArgumentException("a bad type or mu");
                // Body positions from now to the node (at most three days ahead), plus a
                // day of margin, every 600 s.
                if (Bodies != null && j.Ut > j.T0)
                    j.Bodies = Bodies(j.T0, Math.Min(j.Ut, j.T0 + 259200) + 86400, 600);
                // By this point j.Bodies is set only when a Bodies source exists and Ut is after
                // T0; for example, T0 = 0 and Ut = 500000 give a table from 0 to min(500000,
                // 259200) + 86400 = 345600 s.
                h.Start(j);
            }
            catch (Exception ex)
            {
                // Any failure here, including one thrown by the Bodies source, gives a handle that
                // is already done, so the script handles bad input like a failed job.
                h.Fail(ex.GetType().Name + ": " + ex.Message);
            }
            return h;
        }

        public static void Register(Action<string, ISuffix> add)
        {
            add("NBSOLVE", new OneArgsSuffix<NbHandle, Lexicon>(Solve, ""));
        }
    }
}
