/*
 * Holds a named set of numeric, flag, vector and table constants that are filled by key through
 * reflection. Set maps a key, in any case, onto the public instance field with the same upper-case
 * name, converts and stores the value, and remembers the key; fields marked NonSerialized are
 * outside this scheme and are assigned directly. Check passes only once every settable field has
 * been Set, AltPres is present and the bank tables agree. SqaCurve evaluates the double[][] tables
 * as piecewise cubic Hermite curves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelviRia
{
    public class FamConsts
    {
        public double R;
        public double MU;
        public double ATM;
        public double WMAG;
        public double J2;
        public double R_J2;
        public double TAEM_VEL;
        public double TAEM_ALT;
        public double GAMMA;
        public double MASS_K;
        public double TRIM_FD;
        public double TRIM_FL;
        public double FLAP_X;
        public double FLAP_KF;
        public Vec3 WAXIS;
        public bool J2_ON;
        public double PAR_W_WING;
        public double PAR_W_FUS;
        public double PAR_W_CTL;
        public double K_LIFT;
        public double K_PAR;
        public double PAR_SHIFT;
        public double PR_SHARE;
        public double[][] RHO;
        public double[][] LIFT_CURVE;
        public double[][] LIFT_MACH;
        public double[][] WING_PAR_A;
        public double[][] WING_PAR_M;
        public double[][] FUS_PAR_A;
        public double[][] FUS_PAR_M;
        public double[][] CTL_PAR_A;
        public double[][] CTL_PAR_M;
        public double[][] PSEUDORE;
        public double[][] SB_FRAC;
        public double[][] CD_FIX;
        public double[][] AERO_FIX;
        public double[][] FLAP_TAB;
        public double AOA_HIGH;
        public double AOA_LOW;
        public double AOA_HIGH_SPEED;
        public double AOA_LOW_SPEED;
        public double AOA_RAMP_V_HI;
        public double AOA_RAMP_V_LO;
        public double AOA_RAMP_HI;
        public double AOA_RAMP_LO;
        public bool AOA_RAMP_ON;
        public bool SB_ON;
        public bool FAM_ADD;
        public bool FAM_KEPLER;
        public double SB_V;
        public double SB_V_FULL;
        public double IDT;
        public double FAM_EXT_V;
        public double FAM_FINE_V;
        public double TRACE_EVERY;
        public double TRACE_MAX;
        public double GUID_DRAG_INIT;
        public double PREENTRY_BANK;
        public double NZ_ARREST_TOP;
        public double NZ_ARREST_ALT;
        public double NZ_ARREST_KNEE;
        public double NZ_ARREST_SLOPE;
        public double BANK_FLARE_SPEED;
        public double BANK_FLARE_MAX;
        public double BANK_FLARE_SLOPE;
        public double BANK_TAEM_SPEED;
        public double BANK_TAEM_LIMIT;
        public double BANK_MAX;
        public double BANK_STOP_SPEED;
        public double[] FAM_BANKS;
        public double[] FAM_ORDER;
        public double HINT_RHO;
        public double FAM_BANK_NOW;
        public double CE;
        public double ATMTOKPA;
        public double DEGTORAD;
        public double RADTODEG;
        /// <summary>
        /// Runtime fields marked NonSerialized are skipped by Field and Names, so Set rejects them
        /// and Check does not require them.
        /// </summary>
        [NonSerialized] public double PR_REF = -1;

        [NonSerialized] public bool TAL;
        [NonSerialized] public double TAL_A0;
        [NonSerialized] public double TAL_VALPD1;
        [NonSerialized] public double TAL_VALPD2;
        [NonSerialized] public Func<double, double> AltPres;

        /// <summary>
        /// Keys that have been Set, compared ignoring case, so 'idt' and 'IDT' count as the same
        /// key.
        /// </summary>
        private HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static FieldInfo Field(string k)
        {
            var f = typeof(FamConsts).GetField(k.ToUpperInvariant(),
                BindingFlags.Public | BindingFlags.Instance);
            // A NonSerialized field yields null here, so Set reports it as unknown.
            return (f != null && !f.IsNotSerialized) ? f : null;
        }

        public void Set(string key, object v)
        {
            var f = Field(key);
            if (f == null) throw new ArgumentException("FAM: unknown constant " + key);
            if (f.FieldType == typeof(double))
            {
                var d = Convert.ToDouble(v);
                Finite(key, d);
                f.SetValue(this, d);
            }
            else if (f.FieldType == typeof(bool)) f.SetValue(this, (bool)v);
            else if (f.FieldType == typeof(Vec3)) f.SetValue(this, (Vec3)v);
            else if (f.FieldType == typeof(double[])) f.SetValue(this, (double[])v);
            else if (f.FieldType == typeof(double[][])) f.SetValue(this, (double[][])v);
            else throw new ArgumentException("FAM: " + key);
            // Reached only after a successful store, so a failed cast or conversion leaves the key
            // unrecorded and Check still reports it missing.
            seen.Add(key);
        }

        private static void Finite(string k, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new ArithmeticException("FAM: " + k + " is not finite");
        }

        public static IEnumerable<string> Names()
        {
            foreach (var f in typeof(FamConsts).GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!f.IsNotSerialized) yield return f.Name;
        }

        public void Check()
        {
            foreach (var n in Names())
                if (!seen.Contains(n)) throw new ArgumentException("FAM: constant " + n + " missing");
            if (AltPres == null) throw new ArgumentException("FAM: no pressure");
            // Both arrays must have the same nonzero length.
            if (FAM_BANKS.Length != FAM_ORDER.Length || FAM_BANKS.Length == 0)
                throw new ArgumentException("FAM: banks / order");
            // Each order entry must be a whole-number index into FAM_BANKS: with 3 banks, 0, 1 and
            // 2 pass, while 1.5 and 3 throw.
            foreach (var x in FAM_ORDER)
                if (x < 0 || x >= FAM_BANKS.Length || x != Math.Floor(x))
                    throw new ArgumentException("FAM: order");
            if (IDT <= 0) throw new ArgumentException("FAM: IDT");
        }

        /// <summary>
        /// Rows are x, y, in-slope, out-slope, sorted by rising x; an x at or beyond the first or
        /// last key returns that key's y.
        /// </summary>
        public static double SqaCurve(double[][] keys, double x)
        {
            int n = keys.Length;
            if (x <= keys[0][0]) return keys[0][1];
            if (x >= keys[n - 1][0]) return keys[n - 1][1];
            // Binary search narrows to adjacent rows with keys[lo][0] <= x < keys[hi][0].
            double lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                double mid = Math.Floor((lo + hi) / 2);
                if (keys[(int)mid][0] <= x) lo = mid; else hi = mid;
            }
            // The segment uses the out-slope of its left key and the in-slope of its right key.
            double x0 = keys[(int)lo][0], y0 = keys[(int)lo][1], s0 = keys[(int)lo][3];
            double x1 = keys[(int)hi][0], y1 = keys[(int)hi][1], s1 = keys[(int)hi][2];
            double len = x1 - x0, t = (x - x0) / len, t2 = t * t, t3 = t2 * t;
            // Hermite basis over t in [0,1]: keys (0,0) and (2,4) with slopes 2 at both ends give,
            // at x = 1 and t = 0.5, 0.5*0 + 0.125*2*2 + 0.5*4 - 0.125*2*2 = 2, matching the line y
            // = 2x.
            return (2 * t3 - 3 * t2 + 1) * y0 + (t3 - 2 * t2 + t) * len * s0
                   + (-2 * t3 + 3 * t2) * y1 + (t3 - t2) * len * s1;
        }
    }
}
