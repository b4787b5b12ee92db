/*
 * Builds a constants record by asking a caller-supplied lookup for every public instance field of
 * AoaC by name and type, then checks the values before returning them. A missing value, a
 * non-finite number inside a double, double array or Vec3, a list shorter than its minimum, or a
 * non-positive AOA_DT each stops construction with an exception. So a returned instance has all of
 * these filled and checked. Names lists the same fields, through the same reflection call that
 * From uses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelviRia {

    /// <summary>
    /// From requires every public instance field here, so a new field must be supplied by the
    /// lookup or From throws.
    /// </summary>
    public class AoaC {
        // ---- magic numbers ----------------------------------------------------
        public double CE;
        public double RADTODEG;
        public double DEGTORAD;

        // ---- environment constants --------------------------------------------
        public double EPR_R;
        public double EPR_MU;
        public double EPR_ATM;
        public double EPR_WMAG;
        public double EPR_J2;
        public double EPR_R_J2;
        public double EPR_NSIGN;
        public double EPR_ROT_SIGN;
        public bool   EPR_J2_ON;
        public Vec3   EPR_WAXIS;
        public Vec3   EPR_NAXIS;
        public Vec3   EPR_GEO_X;
        public Vec3   EPR_GEO_Y;

        public double AOA_FAC, AOA_FPA_SLOPE, AOA_FPA_ICPT, AOA_FPA_MARGIN,
            AOA_FPA_STEP, AOA_FPA_KMAX, AOA_FPA_TOL;
        public double[] AOA_XT_MAX;
        public double AOA_T_LEAD, AOA_DT,
            AOA_T_HI_PAD, AOA_T_MAX, AOA_F_TOL, AOA_F_OFF, AOA_DVR_STEP,
            AOA_DVR_ITERS, AOA_DVR_MAX, AOA_DVR_FTOL, AOA_FTP_M;
        public double[] AOA_SUR_C, AOA_SUR_D;
        public double AOA_SUR_HP0, AOA_SUR_HA0, AOA_SUR_HAS, AOA_SUR_V0,
            AOA_SUR_VS;
        public double[] AOA_SUR_BOX;
        public double AOA_ARC_MAX, AOA_HPJ2_KMAX;
        public double[] AOA_XT_T0, AOA_XT_T1, AOA_XT_EPS, AOA_XT_C;
        public double AOA_RAMP_G0, AOA_RAMP_G1, AOA_RAMP_G2;

        // field names, in field order
        public static List<string> Names() {
            List<string> a = new List<string>();
            foreach (FieldInfo f in typeof(AoaC).GetFields(BindingFlags.Public
                | BindingFlags.Instance)) a.Add(f.Name);
            return a;
        }

        public static AoaC From(Func<string, Type, object> get) {
            AoaC c = new AoaC();
            foreach (FieldInfo f in typeof(AoaC).GetFields(BindingFlags.Public
                    | BindingFlags.Instance)) {
                // The lookup gets the declared type so it can return a matching object, because a
                // value of another type fails at the cast or at SetValue.
                object o = get(f.Name, f.FieldType);
                if (o == null) throw new KeyNotFoundException(
                    "constant " + f.Name + " missing");
                if (f.FieldType == typeof(double)) Fin(f.Name, (double)o);
                if (f.FieldType == typeof(double[]))
                    foreach (double d in (double[])o) Fin(f.Name, d);
                if (f.FieldType == typeof(Vec3)) {
                    Vec3 v = (Vec3)o;
                    Fin(f.Name, v.X); Fin(f.Name, v.Y); Fin(f.Name, v.Z);
                }
                f.SetValue(c, o);
            }
            // Minimum lengths are two for each AOA_XT list, 11 for AOA_SUR_C, 7 for AOA_SUR_D and
            // 6 for AOA_SUR_BOX, and longer lists pass. So a 10-entry AOA_SUR_C is rejected while
            // 12 entries are accepted.
            if (c.AOA_XT_MAX.Length < 2 || c.AOA_XT_T0.Length < 2 ||
                    c.AOA_XT_T1.Length < 2 || c.AOA_XT_EPS.Length < 2 ||
                    c.AOA_XT_C.Length < 2 || c.AOA_SUR_C.Length < 11 ||
                    c.AOA_SUR_D.Length < 7 || c.AOA_SUR_BOX.Length < 6)
                throw new ArgumentException(
                    "a constant list is too short");
            // Fin has already rejected a NaN step, so this catches only zero and negative steps.
            if (c.AOA_DT <= 0) throw new ArgumentException(
                "AOA_DT <= 0");
            return c;
        }

        private static void Fin(string k, double d) {
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new ArithmeticException("constant " + k +
                    " is not finite");
        }
    }
}
