using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace TelviRia
{
    /// <summary>
    /// PEG8SOLVE: a lexicon in, a lexicon out.  The whole shot problem is one
    /// argument, so the whole answer is one return value.
    /// </summary>
    public static class ShootReg
    {
        // --- typed access, with checks that fail naming the key. ---

        /// <summary>Did the caller set this key.</summary>
        private static bool Has(Lexicon l, string key)
        {
            // Lexicon keys are kOS structures, so the plain key is wrapped as a StringValue before
            // lookup.
            return l.ContainsKey(new StringValue(key));
        }

        /// <summary>
        /// Reads a required number; a non-scalar or a NaN or infinity throws with the key in the
        /// message, which Solve turns into the why text.
        /// </summary>
        private static double Num(Lexicon l, string key)
        {
            Structure v = l[new StringValue(key)];
            ScalarValue sv = v as ScalarValue;
            if (sv == null) throw new InvalidCastException(key + " is not a number");
            double d = sv.GetDoubleValue();
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new ArithmeticException(key + " is not finite");
            return d;
        }

        /// <summary>
        /// Needs exactly three finite scalars, kept in list order; a wrong count, a non-number or a
        /// non-finite entry throws naming the key.
        /// </summary>
        private static double[] Vec(Lexicon l, string key)
        {
            Structure v = l[new StringValue(key)];
            ListValue lv = v as ListValue;
            if (lv == null || lv.Count != 3)
                throw new InvalidCastException(key + " is not a list of three numbers");
            double[] a = new double[3];
            int i = 0;
            foreach (Structure s in lv)
            {
                ScalarValue sv = s as ScalarValue;
                if (sv == null) throw new InvalidCastException(key + " has a non-number");
                a[i] = sv.GetDoubleValue();
                if (double.IsNaN(a[i]) || double.IsInfinity(a[i]))
                    throw new ArithmeticException(key + " is not finite");
                i++;
            }
            return a;
        }
        /// <summary>
        /// Writes only the first three elements of the array.
        /// </summary>
        private static ListValue L3(double[] a)
        {
            ListValue l = new ListValue();
            for (int i = 0; i < 3; ++i) l.Add(new ScalarDoubleValue(a[i]));
            return l;
        }
        /// <summary>
        /// Solve depends on this assignment replacing an existing entry, so later writes of ok and
        /// why override the defaults.
        /// </summary>
        private static void Put(Lexicon k, string key, Structure v)
        {
            k[new StringValue(key)] = v;
        }

        public static Lexicon Solve(Lexicon args)
        {
            // The reply starts as a failure with an empty why, so any early return or throw leaves
            // ok false.
            Lexicon rep = new Lexicon();
            Put(rep, "ok", BooleanValue.False);
            Put(rep, "why", new StringValue(""));
            try
            {
                ShootJob j = new ShootJob();
                j.Mu = Num(args, "mu");
                // absent J2 terms fall back to the point-mass model
                j.J2 = Has(args, "j2") ? Num(args, "j2") : 0.0;
                j.Rj2 = Has(args, "rj2") ? Num(args, "rj2") : 0.0;
                j.Pole = Vec(args, "pole");
                j.T0 = Num(args, "t0");
                j.R0 = Vec(args, "r");
                j.V0 = Vec(args, "v");
                j.Tc = Num(args, "tc");
                // the constant thrust gap; zero when absent
                j.Dvg = Has(args, "dvg") ? Vec(args, "dvg") : new double[3];
                // the aim time; zero when absent
                j.At = Has(args, "at") ? Num(args, "at") : 0.0;
                // Ar stays null when the key is absent; the check below depends on that.
                if (Has(args, "ar")) j.Ar = Vec(args, "ar");
                // a moving aim point: position, velocity and time come together
                if (Has(args, "pr"))
                {
                    // Once pr is present, pv and pt are required too; a missing one throws and
                    // fails the whole solve.
                    j.Pr = Vec(args, "pr");
                    j.Pv = Vec(args, "pv");
                    j.Pt = Num(args, "pt");
                }

                // Num has already rejected NaN, so this only catches zero and negative values.
                if (j.Mu <= 0) throw new System.ArgumentException("a bad mu");
                // an aim position without the time of it is rejected
                if (j.Ar != null && !(j.At > 0)) throw new System.ArgumentException("an aim position needs its time");

                // Ephemeris from now through the aim time, capped at three
                // days past t0, with one more day of margin, at 600 s steps.
                double aimT = ShootJob.AimTime(j.Mu, j.At, j.Pt, j.Pr, j.Pv);
                // Ephemeris is fetched only when a provider is set and the aim lies after t0;
                // otherwise Bodies is left unset.
                if (NbReg.Bodies != null && aimT > j.T0)
                {
                    // Example: t0 = 0 and an aim 5 days out give an end of min(432000, 259200) +
                    // 86400 = 345600 s, which is 576 steps of 600 s.
                    j.Bodies = NbReg.Bodies(j.T0, Math.Min(aimT, j.T0 + 3 * 86400.0) + 86400.0, 600.0);
                }

                bool good = j.Run();
                Put(rep, "ms", new ScalarDoubleValue(j.Ms));
                Put(rep, "evals", new ScalarDoubleValue(j.Evals));
                Put(rep, "resid", new ScalarDoubleValue(j.Resid));
                Put(rep, "it", new ScalarIntValue(j.Iters));
                // the miss numbers are reported even when the job failed
                if (j.HaveMiss) { Put(rep, "miss0", new ScalarDoubleValue(j.Miss0)); Put(rep, "misscut", new ScalarDoubleValue(j.MissCut)); }
                if (!good)
                {
                    // An empty job error is replaced by the generic SHOT FAILED.
                    Put(rep, "why", new StringValue(j.Err == "" ? "SHOT FAILED" : j.Err));
                    return rep;
                }
                // the requirement, the residual burn, the cut state, the aim
                // position and time, and the two miss numbers
                Put(rep, "vreq", L3(j.Vreq));
                Put(rep, "dv", L3(j.Dv));
                Put(rep, "rc", L3(j.Rc));
                Put(rep, "vc", L3(j.Vc));
                Put(rep, "aimr", L3(j.AimR));
                Put(rep, "aimt", new ScalarDoubleValue(j.AimT));
                // On success both miss numbers are always written, even when HaveMiss was false.
                Put(rep, "miss0", new ScalarDoubleValue(j.Miss0));
                Put(rep, "misscut", new ScalarDoubleValue(j.MissCut));
                // ok is set last, so a throw from any Put above still reports failure.
                Put(rep, "ok", BooleanValue.True);
            }
            catch (Exception e)
            {
                // Example why text: "ArgumentException: a bad mu".
                Put(rep, "why", new StringValue(e.GetType().Name + ": " + e.Message));
            }
            return rep;
        }

        public static void Register(Action<string, ISuffix> add)
        {
            add("PEG8SOLVE", new OneArgsSuffix<Lexicon, Lexicon>(Solve, ""));
        }
    }
}
