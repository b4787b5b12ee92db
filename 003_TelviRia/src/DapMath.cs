/*
 * Degree-based trigonometry and vector helpers sit beside the builders for the coprocessor's
 * parameter and state records. DpFill copies values from a KLex into every public instance field
 * not marked NonSerialized, checking each against the field's declared type, and Dump reads the
 * same fields back out. DpC and DpG are built this way, and DpC then checks a few values that must
 * hold. DpEph uses DpC's ephemeris step to grow a table of position and velocity samples through
 * DpEntry.J2Step, then interpolates between neighbouring samples.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelviRia
{
    /// <summary>kOS's trigonometry, in one place: the ship's degrees.</summary>
    public static class DpM
    {
        // Degree functions.
        public static double Sin(double d) { return Math.Sin(d * Math.PI / 180.0); }
        public static double Cos(double d) { return Math.Cos(d * Math.PI / 180.0); }
        public static double Tan(double d) { return Math.Tan(d * Math.PI / 180.0); }
        /// <summary>
        /// Math.Asin and Math.Acos return NaN outside [-1, 1], so these do as well.
        /// </summary>
        public static double Asin(double x) { return Math.Asin(x) * 180.0 / Math.PI; }
        public static double Acos(double x) { return Math.Acos(x) * 180.0 / Math.PI; }
        public static double Atan(double x) { return Math.Atan(x) * 180.0 / Math.PI; }
        public static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180.0 / Math.PI; }

        /// <summary>The DAP's vector arithmetic. The quotient is a division of each
        /// component, never a reciprocal multiply.</summary>
        public static Vec3 Div(Vec3 a, double s) { return new Vec3(a.X / s, a.Y / s, a.Z / s); }

        /// <summary>
        /// Magnitudes at or below 0.00001 give the zero vector instead of a huge or undefined
        /// quotient; (3,4,0) has magnitude 5 and becomes (0.6,0.8,0).
        /// </summary>
        public static Vec3 Nrm(Vec3 a) { double m = a.Mag; return m > 0.00001 ? Div(a, m) : Vec3.Zero; }

        /// <summary>
        /// Removes from b its component along a, with p = a(b·a)/(a·a); for a=(0,0,2) and
        /// b=(1,1,1), d=4 and b·a=2, so p=(0,0,1) and the result is (1,1,0).
        /// </summary>
        public static Vec3 Vxcl(Vec3 a, Vec3 b)
        {
            double d = Vec3.Dot(a, a);
            // When a·a is below float.Epsilon, p is zero and b comes back unchanged.
            Vec3 p = d < 1.401298464324817E-45 ? Vec3.Zero : Div(a * Vec3.Dot(b, a), d);
            return b - p;
        }
    }

    /// <summary>Construction of the constants and state records from the script's values,
    /// by field name and declared type - every field, and nothing else is accepted. A value
    /// that cannot be read as the type it was declared asks for fails NOW, at the ordering,
    /// not as a sentinel somewhere in the flight.</summary>
    public static class DpFill
    {
        /// <summary>
        /// Each serialized field must have a key in src, or an ArgumentException names what and the
        /// field; a field fails on the first bad value, so the fields before it are already set.
        /// </summary>
        public static void Fill(object target, KLex src, string what)
        {
            foreach (var fi in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Skips delegates such as DpC.AltPres, which cannot come from the script.
                if (fi.IsNotSerialized) continue;
                if (!src.Has(fi.Name))
                    throw new ArgumentException(what + ": " + fi.Name + " missing");
                var v = src[fi.Name];
                Type ft = fi.FieldType;
                if (ft == typeof(double)) fi.SetValue(target, KLex.Num(v, fi.Name));
                else if (ft == typeof(int))
                {
                    double d = KLex.Num(v, fi.Name);
                    // 3.0 passes and becomes 3; 3.5 or 3e10 throws instead of truncating or
                    // overflowing the cast.
                    if (d != Math.Floor(d) || Math.Abs(d) > 2147483647.0)
                        throw new ArgumentException(what + ": " + fi.Name + " is not an integer");
                    fi.SetValue(target, (int)d);
                }
                else if (ft == typeof(bool))
                {
                    // Booleans, strings and vectors are stored as given with no conversion, so the
                    // number 1 for a bool field throws.
                    if (!(v is bool)) throw new InvalidCastException(fi.Name + " is not a boolean");
                    fi.SetValue(target, v);
                }
                else if (ft == typeof(string))
                {
                    if (!(v is string)) throw new InvalidCastException(fi.Name + " is not a string");
                    fi.SetValue(target, v);
                }
                else if (ft == typeof(Vec3))
                {
                    if (!(v is Vec3)) throw new InvalidCastException(fi.Name + " is not a vector");
                    fi.SetValue(target, v);
                }
                else if (ft == typeof(double[][]))
                {
                    // A table must be a non-empty list whose every row is a list; rows go through
                    // KLex.Dbl, and the jagged array allows rows of different lengths.
                    var rows = v as List<object>;
                    if (rows == null || rows.Count == 0) throw new InvalidCastException(fi.Name + " is not a table");
                    var t = new double[rows.Count][];
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var r = rows[i] as List<object>;
                        if (r == null) throw new InvalidCastException(fi.Name + " row " + i + " is not a list");
                        t[i] = KLex.Dbl(r, fi.Name);
                    }
                    fi.SetValue(target, t);
                }
                else if (ft == typeof(object))
                {
                    // Fields typed object, such as DP_LAST, take any value unchecked.
                    fi.SetValue(target, v);
                }
                else throw new ArgumentException(what + ": " + fi.Name + " has an unsupported type");
            }
        }

        /// <summary>The state as a lexicon.</summary>
        public static KLex Dump(object src)
        {
            // Reference-typed values such as the tables and lists go into the lexicon as the same
            // instances, not copies.
            var o = new KLex();
            foreach (var fi in src.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (fi.IsNotSerialized) continue;
                o[fi.Name] = fi.GetValue(src);
            }
            return o;
        }
    }

    /// <summary>The DAP's constant parameters, built from the script's values; every one
    /// is required. Scalars are doubles, tables are double arrays, the 3-vectors are Vec3s
    /// and the switches are booleans. A value that does not fit its field fails here.</summary>
    public class DpC
    {
        // constants (EPR_)
        public double EPR_R, EPR_MU, EPR_ATM, EPR_WMAG, EPR_NSIGN, EPR_ROT_SIGN,
                      EPR_J2, EPR_R_J2, EPR_TAEM_VEL, EPR_TAEM_ALT, EPR_GAMMA, EPR_MASS_K,
                      EPR_TRIM_FD, EPR_TRIM_FL, EPR_FLAP_X, EPR_FLAP_KF;
        public Vec3 EPR_WAXIS, EPR_NAXIS, EPR_GEO_X, EPR_GEO_Y;
        public bool EPR_J2_ON, EPR_PRED_LATERAL, EPR_FAM_ACTIVE, EPR_TRACE_ON, EPR_AOA_RAMP_ON,
                    EPR_SB_ON, EPR_USE_MIN_BANK;
        public double EPR_PAR_W_WING, EPR_PAR_W_FUS, EPR_PAR_W_CTL, EPR_K_LIFT, EPR_K_PAR,
                      EPR_PAR_SHIFT, EPR_PR_SHARE;
        public double[][] EPR_RHO, EPR_LIFT_CURVE, EPR_LIFT_MACH,
                          EPR_WING_PAR_A, EPR_WING_PAR_M, EPR_FUS_PAR_A, EPR_FUS_PAR_M,
                          EPR_CTL_PAR_A, EPR_CTL_PAR_M, EPR_PSEUDORE,
                          EPR_SB_FRAC, EPR_CD_FIX, EPR_AERO_FIX, EPR_FLAP_TAB;
        public double EPR_AOA_HIGH, EPR_AOA_LOW, EPR_AOA_HIGH_SPEED, EPR_AOA_LOW_SPEED,
                      EPR_AOA_RAMP_V_HI, EPR_AOA_RAMP_V_LO, EPR_AOA_RAMP_HI, EPR_AOA_RAMP_LO,
                      EPR_SB_V, EPR_SB_V_FULL, EPR_IDT,
                      EPR_GUID_DRAG_INIT, EPR_BANK_FLARE_SPEED, EPR_BANK_FLARE_MAX,
                      EPR_BANK_FLARE_SLOPE, EPR_BANK_TAEM_SPEED, EPR_BANK_TAEM_LIMIT,
                      EPR_BANK_MAX, EPR_BANK_STOP_SPEED, EPR_BANK_MIN,
                      EPR_MIN_BANK_HI_LOW, EPR_MIN_BANK_HI_HIGH, EPR_MIN_BANK_LOW,
                      EPR_MIN_BANK_MACH, EPR_MIN_BANK_DELAZ_K,
                      EPR_AZ_FIRST, EPR_AZ_SUBS, EPR_AZ_LATE, EPR_AZ_MACH_HI, EPR_AZ_MACH_LO,
                      EPR_ROLL_RATE_LIMIT, EPR_ROLL_ACCEL_LIMIT;
        public double KEP_EPH_DT, DP_FPA_TOL, DP_SCAN_STEP, DP_GEO_STEP, DP_PATH_ITERS, DP_TOL_KM,
                      DP_LEG_LO, DP_LEG_HI, DP_SIDE_TOL_M, DP_MIN_LEAD_S, DP_INT_BUDGET, DP_BANK;
        public double[][] DP_COARSE_DENT;
        // shared constants
        public double C_PI, C_DEGTORAD, C_RADTODEG, C_E, C_ATMTOKPA, BODY_RADIUS;

        /// <summary>The altitude turned into a pressure.</summary>
        [NonSerialized]
        public Func<double, double> AltPres;

        public DpC(KLex c)
        {
            // Filling comes first because the checks below read the filled fields.
            DpFill.Fill(this, c, "DP const");
            if (EPR_FAM_ACTIVE) throw new ArgumentException("EPR_FAM_ACTIVE is TRUE (a family build is running)");
            if (EPR_TRACE_ON) throw new ArgumentException("EPR_TRACE_ON is TRUE (the prediction trace is not ported)");
            // A zero KEP_EPH_DT would keep DpEph.Reach looping forever, since (Count-1)*0 never
            // exceeds a non-negative t.
            if (EPR_IDT <= 0 || KEP_EPH_DT <= 0 || DP_GEO_STEP <= 0) throw new ArgumentException("a step is not positive");
            // Each DP_COARSE_DENT row needs at least two entries.
            foreach (var row in DP_COARSE_DENT)
                if (row.Length < 2) throw new ArgumentException("DP_COARSE_DENT row");
        }
    }

    /// <summary>The state records. Checked BY NAME: a missing one stops the ordering.</summary>
    public class DpG
    {
        public double DP_FPA, DP_BACK_M;
        public bool DP_COARSE_ON;
        /// <summary>
        /// These counts must be whole numbers, by DpFill's integer rule.
        /// </summary>
        public int DP_NGATE_LEG, DP_NGATE_SIDE;
        public object DP_LAST;
        public object DP_TGT_SAVE;
        public double EPR_T0, EPR_TGT_LAT, EPR_TGT_LNG, EPR_HINT_RHO, EPR_PR_REF;
        public int EPR_STEPS;
        public Vec3 EPR_IR, EPR_IV, EPR_PR, EPR_PV;
        public double EPR_IT, EPR_IARC, EPR_IBK, EPR_PT, EPR_PA, EPR_PVR, EPR_PARC, EPR_FAM_BANK_NOW;
        public bool EPR_IOK, EPR_IDONE, EPR_HAVEPREV, EPR_LAT_ON;
        public double EPR_LAT_TROT, EPR_LAT_CMD, EPR_LAT_RATE;
        public int EPR_LAT_SIGN, EPR_LAT_REV;
        public double EPR_TERM_ALT, EPR_TERM_VEL;
        public string EPR_TERM_WHY;
        public double EPR_MP_LAT, EPR_MP_LNG, EPR_MP_TROT, EPR_MP_GC;
        public double EPR_SOL_LAT, EPR_SOL_LNG;

        /// <summary>
        /// Every serialized field is required; the lexicon is the whole state.
        /// </summary>
        public DpG(KLex g) { DpFill.Fill(this, g, "DP state"); }
    }

    /// <summary>The prediction ephemeris: fixed steps of the J2 field, grown on demand,
    /// with Hermite interpolation between them.</summary>
    public class DpEph
    {
        /// <summary>
        /// R[i] and V[i] are the position and velocity at time i*KEP_EPH_DT from the start; both
        /// lists gain one entry per step, so their lengths stay equal.
        /// </summary>
        public readonly List<Vec3> R = new List<Vec3>(), V = new List<Vec3>();
        private readonly DpEntry E;

        public DpEph(DpEntry e, Vec3 r0, Vec3 v0) { E = e; R.Add(r0); V.Add(v0); }

        /// <summary>
        /// Steps until the last sample time is strictly past t, so index floor(t/h)+1 exists; with
        /// h=10 and t=25 the samples run 0..30, and t=30 needs a sample at 40.
        /// </summary>
        public void Reach(double t)
        {
            var h = E.C.KEP_EPH_DT;
            while (!((R.Count - 1) * h > t))
            {
                Vec3 rn, vn;
                // Each step starts from the latest sample, so the samples form one continuous
                // propagation from r0 and v0.
                E.J2Step(R[R.Count - 1], V[V.Count - 1], h, out rn, out vn);
                R.Add(rn); V.Add(vn);
            }
        }

        public void At(double t, out Vec3 pos, out Vec3 vel)
        {
            Reach(t);
            var h = E.C.KEP_EPH_DT;
            // k is the sample index at or before t and s the fraction into the step; for t=25 and
            // h=10, k=2 and s=0.5.
            var k = Math.Floor(t / h);
            var s = (t - k * h) / h;
            double s2 = s * s, s3 = s2 * s;
            int i = (int)k;
            // Cubic Hermite on one step: the velocities are scaled by h because s runs over 0..1,
            // so s=0 gives R[i] and s=1 gives R[i+1].
            pos = R[i] * (2 * s3 - 3 * s2 + 1) + V[i] * (h * (s3 - 2 * s2 + s))
                + R[i + 1] * (3 * s2 - 2 * s3) + V[i + 1] * (h * (s3 - s2));
            // The s-derivative of the position formula divided by h gives velocity in time; at s=0
            // every term but V[i]*h vanishes, so V[i] comes back exactly.
            vel = DpM.Div(R[i] * (6 * s2 - 6 * s) + V[i] * (h * (3 * s2 - 4 * s + 1))
                + R[i + 1] * (6 * s - 6 * s2) + V[i + 1] * (h * (3 * s2 - 2 * s)), h);
        }
    }
}
