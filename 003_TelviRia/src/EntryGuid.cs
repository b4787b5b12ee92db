// EntryGuidFast.cs
//
// Native port of the entry guidance program.  One call per tick: Run reads
// the current vectors, dt, mission times and static pressure, works the
// guidance from the parameters and state read in Load, and returns the
// commanded bank.  Every written global is recorded in Dirty and published
// in Commit.
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    public class EntryGuid
    {
        // --- built-in constants ---
        public double CE = 2.718281828459045, DEGTORAD = Math.PI / 180, RADTODEG = 180 / Math.PI;

        // --- cached parameters (the mission globals, read in Load) ---
        double FAM_UTOP, AM_DDMIN, AM_G, AM_LIM, AM_V_FULL, AM_V_FULL_FAM,
               AM_V_ZERO, AM_V_ZERO_FAM, AOA_HIGH, AOA_HIGH_SPEED, AOA_LOW, AOA_LOW_SPEED,
               AOA_RAMP_HI, AOA_RAMP_LO, AOA_RAMP_V_HI, AOA_RAMP_V_LO, ATM, AZ_FIRST, AZ_LATE,
               AZ_MACH_HI, AZ_MACH_LO, AZ_SUBS, BANK_FLARE_MAX, BANK_FLARE_SLOPE, BANK_FLARE_SPEED,
               BANK_MAX, BANK_MAX_ABORT, BANK_MIN, BANK_STOP_SPEED, BANK_TAEM_LIMIT, BANK_TAEM_SPEED,
               FAM_EXT_V, FAM_SRV_BANK, FAM_SRV_DMAX, FAM_SRV_K, FAM_SRV_V0, FAM_SRV_V1,
               G0, GAMMA, GS_DT_MAX, GS_REV_TOL, GS_TAU, GUID_DRAG_INIT, HAC_LAT, HAC_LNG, HDOT_MAX,
               K_BANK_HDOT, K_HDOT, K_LIFT, K_PAR, MASS_K, TRIM_FD, TRIM_FL, FLAP_X, FLAP_KF,
               MIN_BANK_DELAZ_K, MIN_BANK_HI_HIGH, MIN_BANK_HI_LOW, MIN_BANK_LOW, MIN_BANK_MACH, NSIGN, ORG_LAT, ORG_LNG,
               PAR_SHIFT, PAR_W_CTL, PAR_W_FUS, PAR_W_WING, PREENTRY_BANK, PR_SHARE, R,
               ROLL_ACCEL_LIMIT, ROLL_RATE_LIMIT, ROT_SIGN, SB_V, SB_V_FULL, TAEM_VEL,
               TRK_MAX, WMAG, AM_DW, K3_HDOT, KH_MIN, KH_MAX;
        /// <summary>
        /// Switches read with Bool in Load; each selects a branch in Run or its helpers, such as
        /// AM_ON for the angle block and FAM_ADD for range extension and HAC referencing.
        /// </summary>
        bool AM_ON, AM_SYNC, AOA_RAMP_ON, FAM_ADD, FAM_OK, FAM_READY, HAC_ON, SB_ON,
             USE_MIN_BANK, TAL_HDOT_GATE, TAL_V4N_ON, TAL_RHG_ON, BANK_TAEM_REF, K3_LATE_POS,
             SAT_AM_ON, SAT_AM_DREF;
        /// <summary>
        /// Settings for the SAT_AM ramp: SatAmTarget uses MAX, U0, U1, V_FULL and V_ZERO, and
        /// SatAmStep uses the TAU lag with the RATE and ACC limits.
        /// </summary>
        double SAT_AM_MAX, SAT_AM_U0, SAT_AM_U1, SAT_AM_V_FULL, SAT_AM_V_ZERO,
               SAT_AM_TAU, SAT_AM_RATE, SAT_AM_ACC;
        /// <summary>
        /// Tables read through Tab as rows of doubles; most are (key, value) rows, the Hermite
        /// tables add in and out slopes in columns 2 and 3, and AERO_FIX holds two five-wide rows.
        /// </summary>
        double[][] AM_SLOPE_K, CD_FIX, AERO_FIX, FLAP_TAB, CTL_PAR_A, CTL_PAR_M, FUS_PAR_A,
                   FUS_PAR_M, LIFT_CURVE, LIFT_MACH, PSEUDORE, RHO, SB_FRAC, WING_PAR_A, WING_PAR_M;
        /// <summary>
        /// Family from Family, indexed [member][column][row]: column 0 holds one scalar per member,
        /// column 1 the descending speed keys FamAt searches, and columns 2 to 5 the values read
        /// for the drag reference, vertical-rate term, range and roll.
        /// </summary>
        double[][][] FAM;
        /// <summary>
        /// Direction vectors from Load: NAXIS gives latitude and GEO_X, GEO_Y longitude in
        /// ToGeoRaw, and WAXIS scaled by WMAG forms the rotation vector in OmegaCross.
        /// </summary>
        Vector3d GEO_X, GEO_Y, NAXIS, WAXIS;

        // --- written globals (loaded in Load, published through Out) ---
        double GS_DT, GS_TLAST, GS_AZ, GS_GLAT, GS_GLNG, GS_RNG, GS_TROT, GS_U_ST, GS_U,
               GS_DREF, GS_DNOW, GS_DMEAS, GS_DERR, GS_ACMD, GS_DEQ,
               AM_ASUM, AM_AN, AM_FDN, AM_AFD, AM_HOLD, GS_DERRF, GS_ACMDF, GS_CORR,
               GS_ROLLREF, GS_SIGN, GS_REV, GS_BANK, GS_RATE, HINT_RHO, PR_REF,
               FAM_EEXT, FAM_UT, TAL_VEH_VI, TAL_VEH_T, TAL_NZ_EL, TAL_NZ_QPREV, TAL_NZ_A,
               TAL_NZ_CAP, TAL_NZ_NOW, TAL_NZ_N, SAT_AM_UX, SAT_AM_B, SAT_AM_BF, SAT_AM_BR;
        /// <summary>
        /// GS_STARTED latches once the drag estimate reaches GUID_DRAG_INIT and Run never clears
        /// it; GS_REVERSING is set when the bank sign flips and cleared when the slewed bank comes
        /// within GS_REV_TOL of its target.
        /// </summary>
        bool GS_STARTED, GS_PAST, GS_REVERSING;
        /// <summary>
        /// FAM_ADD_PREP marks that FamAddPrep has run, so FamExcess does it at most once per loaded
        /// state; FAM_EXTD records whether the extension probe found the middle member ending
        /// early.
        /// </summary>
        bool FAM_ADD_PREP, FAM_EXTD;
        /// <summary>
        /// Saturation tag from FamInvert, "low", "high" or empty; Load reads it as text and Out
        /// publishes it as a string.
        /// </summary>
        string GS_SAT;
        /// <summary>
        /// Working copy of the per-member search positions FamAt starts from; FamAt appends 1.0 for
        /// members not yet seen, and FamAddPrep may swap in a new list.
        /// </summary>
        List<double> HINT = new List<double>();
        public ListValue HintList; // the EPR_FAM_HINT list read in Load; updated
                                   // in place in Commit unless replaced.
        bool hintNew = false;
        /// <summary>
        /// Count of hint entries present at Load; Commit rewrites positions below it in place and
        /// appends the rest.
        /// </summary>
        public int HintN0 = 0;

        /// <summary>
        /// Selects the TAL branches: TAL globals are read only when set, and Run switches its
        /// angle, range, gain and bank-limit rules on it.
        /// </summary>
        bool tal;
        /// <summary>
        /// Values passed to Run: now drives the derived time step, now2 is stored as TAL_VEH_T, and
        /// ps feeds MachFrom.
        /// </summary>
        double now, now2, ps;

        // --- the names of the globals written since Load --- //
        public List<string> Dirty = new List<string>();
        /// <summary>
        /// Case-insensitive, so writes of one name in different case enter Dirty once; Out also
        /// upper-cases the name before matching.
        /// </summary>
        HashSet<string> dirtySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Degree-argument wrappers; every angle in this class is in degrees and converts here, in
        /// Asin and in Atan2.
        /// </summary>
        static double Sin(double d) { return Math.Sin(d * Math.PI / 180.0); }
        static double Cos(double d) { return Math.Cos(d * Math.PI / 180.0); }
        static double Tan(double d) { return Math.Tan(d * Math.PI / 180.0); }
        static double Asin(double x) // ARCSIN — degrees; clamping lives with the callers
        { return Math.Asin(x) * 180.0 / Math.PI; }
        /// <summary>
        /// Math.Atan2 tells signed zeros apart, so Atan2(-0.0, -1) would give -180 instead of 180;
        /// mapping -0.0 to 0.0 keeps results inside the (-180, 180] range the wrap loops use.
        /// </summary>
        static double Z(double x) { return x == 0.0 ? 0.0 : x; } // strip the minus zero
        /// <summary>
        /// Argument order follows Math.Atan2, y then x; with Z applied the result lies in (-180,
        /// 180].
        /// </summary>
        static double Atan2(double y, double x) // ARCTAN2 — (vertical, horizontal)
        { return Math.Atan2(Z(y), Z(x)) * 180.0 / Math.PI; }
        static double Min(double a, double b) { return Math.Min(a, b); }
        static double Max(double a, double b) { return Math.Max(a, b); }
        static double Abs(double a) { return Math.Abs(a); }
        static double Sqrt(double a) { return Math.Sqrt(a); }
        static double Vdot(Vector3d a, Vector3d b) { return Vector3d.Dot(a, b); }

        // --- coercions between kOS structures and these doubles ------------ //
        public static double Num(Structure s)
        {
            // Accepts only a scalar structure and throws InvalidCastException naming the actual
            // type otherwise, so a mistyped global fails at once rather than reading as a default.
            var sv = s as ScalarValue;
            if (sv != null) return sv.GetDoubleValue();
            throw new InvalidCastException("not a number: "
                + (s == null ? "null" : s.GetType().Name));
        }
        /// <summary>
        /// Same rule for booleans: anything but a boolean structure, a scalar 0 or 1 included,
        /// throws.
        /// </summary>
        public static bool Bool(Structure s)
        {
            var bv = s as BooleanValue;
            if (bv != null) return bv.Value;
            throw new InvalidCastException("not a boolean: "
                + (s == null ? "null" : s.GetType().Name));
        }
        // Fail loud on NaN/infinity instead of publishing it.
        static double Fin(double x, string n)
        {
            // Every published scalar passes through here by way of S, so a NaN or infinite result
            // aborts Commit with the global's name.
            if (Double.IsNaN(x) || Double.IsInfinity(x))
                throw new ArithmeticException("non-finite " + n);
            return x;
        }
        // Records a written global once, in order of first write.
        void W(string n)
        {
            // HashSet.Add returns false on a repeat, so Dirty keeps first-write order with no
            // duplicates, and Commit publishes in that order.
            if (dirtySet.Add(n)) Dirty.Add(n);
        }

        /// <summary>
        /// Converts a list of lists into jagged rows; rows may differ in length, and a row that is
        /// not a list or a cell that is not a number throws.
        /// </summary>
        static double[][] ReadTab(ListValue l)
        {
            var t = new double[l.Count][];
            for (int i = 0; i < l.Count; i++)
            {
                var row = (ListValue)l[i];
                t[i] = new double[row.Count];
                for (int j = 0; j < row.Count; j++) t[i][j] = Num(row[j]);
            }
            return t;
        }

        // --- table cache: identity of each (name -> list object, count)
        //     decides whether the table is rebuilt. ---
        static double[][] Tab(IEgEnv e, EgCache c, string name)
        {
            // A missing or non-list global fails here with its name.
            var l = e.Get(name) as ListValue;
            if (l == null) throw new InvalidCastException(name + " is not a list");
            object[] hit;
            // A hit needs the very same list object and the same count as when built, so in-place
            // element edits that keep the count are not re-read.
            if (c.Tabs.TryGetValue(name, out hit)
                && ReferenceEquals(hit[0], l) && (int)hit[1] == l.Count)
                return (double[][])hit[2];
            var t = ReadTab(l);
            // Stores list, count and table as an object triple, the layout the hit check above
            // unpacks.
            c.Tabs[name] = new object[] { l, l.Count, t };
            return t;
        }

        /// <summary>
        /// Single list of numbers to an array; used for each family column.
        /// </summary>
        static double[] Col(ListValue l)
        {
            var o = new double[l.Count];
            for (int i = 0; i < l.Count; i++) o[i] = Num(l[i]);
            return o;
        }

        // EPR_FAM: the trajectory family, cached by identity like the single
        // tables; a cached copy must match count, lengths and per-member
        // references to be reused.
        static double[][][] Family(IEgEnv e, EgCache c)
        {
            var l = e.Get("EPR_FAM") as ListValue;
            if (l == null) throw new InvalidCastException("EPR_FAM is not a list");
            int n = l.Count;
            // Reuse needs the same outer list, a cached member array of the same length, and per
            // member the same list object, member count and speed-column length.
            bool same = ReferenceEquals(c.FamRef, l)
                && c.FamMem != null && c.FamMem.Length == n;
            for (int k = 0; k < n && same; k++)
            {
                var mem = l[k] as ListValue;
                if (!ReferenceEquals(mem, c.FamMem[k]) || mem.Count != c.FamLen[k]
                    || ((ListValue)mem[1]).Count != c.Fam[k][1].Length)
                    same = false;
            }
            if (same) return c.Fam;
            var fam = new double[n][][];
            var mems = new object[n];
            var lens = new int[n];
            for (int k = 0; k < n; k++)
            {
                // Each member is a list whose item 0 is a number and items 1 to 5 are number
                // lists.
                var mem = (ListValue)l[k];
                mems[k] = mem;
                lens[k] = mem.Count;
                // At most six items are read; members with fewer leave later columns null, and
                // FamAt needs columns 1 to 5 to read the member.
                int cols = Math.Min(mem.Count, 6);
                fam[k] = new double[6][];
                // Column 0 is wrapped as a one-element array, which FamAddPrep reads as
                // FAM[k][0][0].
                fam[k][0] = new[] { Num(mem[0]) };
                for (int j = 1; j < cols; j++) fam[k][j] = Col((ListValue)mem[j]);
            }
            // The cache changes only after every member converted, so a member that throws leaves
            // the previous cache in place.
            c.FamRef = l; c.FamMem = mems; c.FamLen = lens; c.Fam = fam;
            return fam;
        }

        // -------------------------------------------------- configuration
        // Reads the mission parameters, tables and guidance state from the
        // published globals.
        public void Load(IEgEnv e, EgCache c, bool isTal)
        {
            // Every parameter and state value is re-read on each call, while tables and the family
            // come from EgCache when unchanged; a missing or mistyped global throws partway,
            // leaving fields partly refreshed.
            tal = isTal;
            // N and B fetch and coerce by name, so each read throws with the type when the global
            // is of the wrong kind.
            Func<string, double> N = n => Num(e.Get(n));
            Func<string, bool> B = n => Bool(e.Get(n));
            FAM_UTOP = N("EPR_FAM_UTOP"); AM_DDMIN = N("EPR_AM_DDMIN"); AM_G = N("EPR_AM_G");
            AM_LIM = N("EPR_AM_LIM"); AM_V_FULL = N("EPR_AM_V_FULL"); AM_V_FULL_FAM = N("EPR_AM_V_FULL_FAM");
            AM_V_ZERO = N("EPR_AM_V_ZERO"); AM_V_ZERO_FAM = N("EPR_AM_V_ZERO_FAM");
            AOA_HIGH = N("EPR_AOA_HIGH"); AOA_HIGH_SPEED = N("EPR_AOA_HIGH_SPEED");
            AOA_LOW = N("EPR_AOA_LOW"); AOA_LOW_SPEED = N("EPR_AOA_LOW_SPEED");
            AOA_RAMP_HI = N("EPR_AOA_RAMP_HI"); AOA_RAMP_LO = N("EPR_AOA_RAMP_LO");
            AOA_RAMP_V_HI = N("EPR_AOA_RAMP_V_HI"); AOA_RAMP_V_LO = N("EPR_AOA_RAMP_V_LO");
            ATM = N("EPR_ATM");
            AZ_FIRST = N("EPR_AZ_FIRST"); AZ_LATE = N("EPR_AZ_LATE"); AZ_MACH_HI = N("EPR_AZ_MACH_HI");
            AZ_MACH_LO = N("EPR_AZ_MACH_LO"); AZ_SUBS = N("EPR_AZ_SUBS");
            BANK_FLARE_MAX = N("EPR_BANK_FLARE_MAX"); BANK_FLARE_SLOPE = N("EPR_BANK_FLARE_SLOPE");
            BANK_FLARE_SPEED = N("EPR_BANK_FLARE_SPEED"); BANK_MAX = N("EPR_BANK_MAX");
            BANK_MAX_ABORT = N("EPR_BANK_MAX_ABORT"); BANK_MIN = N("EPR_BANK_MIN");
            BANK_STOP_SPEED = N("EPR_BANK_STOP_SPEED"); BANK_TAEM_LIMIT = N("EPR_BANK_TAEM_LIMIT");
            BANK_TAEM_SPEED = N("EPR_BANK_TAEM_SPEED");
            FAM_EXT_V = N("EPR_FAM_EXT_V"); FAM_SRV_BANK = N("EPR_FAM_SRV_BANK");
            FAM_SRV_DMAX = N("EPR_FAM_SRV_DMAX"); FAM_SRV_K = N("EPR_FAM_SRV_K");
            FAM_SRV_V0 = N("EPR_FAM_SRV_V0"); FAM_SRV_V1 = N("EPR_FAM_SRV_V1");
            G0 = N("EPR_G0"); GAMMA = N("EPR_GAMMA"); GS_DT_MAX = N("EPR_GS_DT_MAX");
            GS_REV_TOL = N("EPR_GS_REV_TOL"); GUID_DRAG_INIT = N("EPR_GUID_DRAG_INIT");
            HAC_LAT = N("EPR_HAC_LAT"); HAC_LNG = N("EPR_HAC_LNG"); HDOT_MAX = N("EPR_HDOT_MAX");
            GS_TAU = N("EPR_GS_TAU"); K_BANK_HDOT = N("EPR_K_BANK_HDOT"); K_HDOT = N("EPR_K_HDOT");
            K_LIFT = N("EPR_K_LIFT"); K_PAR = N("EPR_K_PAR");
            MASS_K = N("EPR_MASS_K"); TRIM_FD = N("EPR_TRIM_FD"); TRIM_FL = N("EPR_TRIM_FL");
            FLAP_X = N("EPR_FLAP_X"); FLAP_KF = N("EPR_FLAP_KF");
            MIN_BANK_DELAZ_K = N("EPR_MIN_BANK_DELAZ_K"); MIN_BANK_HI_HIGH = N("EPR_MIN_BANK_HI_HIGH");
            MIN_BANK_HI_LOW = N("EPR_MIN_BANK_HI_LOW"); MIN_BANK_LOW = N("EPR_MIN_BANK_LOW");
            MIN_BANK_MACH = N("EPR_MIN_BANK_MACH"); NSIGN = N("EPR_NSIGN"); ORG_LAT = N("EPR_ORG_LAT");
            ORG_LNG = N("EPR_ORG_LNG"); PAR_SHIFT = N("EPR_PAR_SHIFT"); PAR_W_CTL = N("EPR_PAR_W_CTL");
            PAR_W_FUS = N("EPR_PAR_W_FUS"); PAR_W_WING = N("EPR_PAR_W_WING");
            PREENTRY_BANK = N("EPR_PREENTRY_BANK"); PR_SHARE = N("EPR_PR_SHARE"); R = N("EPR_R");
            ROLL_ACCEL_LIMIT = N("EPR_ROLL_ACCEL_LIMIT"); ROLL_RATE_LIMIT = N("EPR_ROLL_RATE_LIMIT");
            ROT_SIGN = N("EPR_ROT_SIGN"); SB_V = N("EPR_SB_V"); SB_V_FULL = N("EPR_SB_V_FULL");
            TAEM_VEL = N("EPR_TAEM_VEL"); TRK_MAX = N("EPR_TRK_MAX"); WMAG = N("EPR_WMAG");
            AM_DW = N("EPR_AM_DW"); K3_HDOT = N("EPR_K3_HDOT"); KH_MIN = N("EPR_KH_MIN"); KH_MAX = N("EPR_KH_MAX");
            BANK_TAEM_REF = B("EPR_BANK_TAEM_REF"); K3_LATE_POS = B("EPR_K3_LATE_POS");
            SAT_AM_ON = B("EPR_SAT_AM_ON"); SAT_AM_DREF = B("EPR_SAT_AM_DREF");
            SAT_AM_MAX = N("EPR_SAT_AM_MAX"); SAT_AM_U0 = N("EPR_SAT_AM_U0"); SAT_AM_U1 = N("EPR_SAT_AM_U1");
            SAT_AM_V_FULL = N("EPR_SAT_AM_V_FULL"); SAT_AM_V_ZERO = N("EPR_SAT_AM_V_ZERO");
            SAT_AM_TAU = N("EPR_SAT_AM_TAU"); SAT_AM_RATE = N("EPR_SAT_AM_RATE"); SAT_AM_ACC = N("EPR_SAT_AM_ACC");
            AM_ON = B("EPR_AM_ON"); AM_SYNC = B("EPR_AM_SYNC"); AOA_RAMP_ON = B("EPR_AOA_RAMP_ON");
            FAM_ADD = B("EPR_FAM_ADD"); FAM_OK = B("EPR_FAM_OK"); FAM_READY = B("EPR_FAM_READY");
            HAC_ON = B("EPR_HAC_ON"); SB_ON = B("EPR_SB_ON"); USE_MIN_BANK = B("EPR_USE_MIN_BANK");

            // Vectors go through the environment's Vec conversion; tables go through Tab, which
            // reuses cached arrays.
            GEO_X = e.Vec(e.Get("EPR_GEO_X")); GEO_Y = e.Vec(e.Get("EPR_GEO_Y"));
            NAXIS = e.Vec(e.Get("EPR_NAXIS")); WAXIS = e.Vec(e.Get("EPR_WAXIS"));
            AM_SLOPE_K = Tab(e, c, "EPR_AM_SLOPE_K"); CD_FIX = Tab(e, c, "EPR_CD_FIX");
            AERO_FIX = Tab(e, c, "EPR_AERO_FIX"); FLAP_TAB = Tab(e, c, "EPR_FLAP_TAB");
            CTL_PAR_A = Tab(e, c, "EPR_CTL_PAR_A"); CTL_PAR_M = Tab(e, c, "EPR_CTL_PAR_M");
            FUS_PAR_A = Tab(e, c, "EPR_FUS_PAR_A"); FUS_PAR_M = Tab(e, c, "EPR_FUS_PAR_M");
            LIFT_CURVE = Tab(e, c, "EPR_LIFT_CURVE"); LIFT_MACH = Tab(e, c, "EPR_LIFT_MACH");
            PSEUDORE = Tab(e, c, "EPR_PSEUDORE"); RHO = Tab(e, c, "EPR_RHO");
            SB_FRAC = Tab(e, c, "EPR_SB_FRAC"); WING_PAR_A = Tab(e, c, "EPR_WING_PAR_A");
            WING_PAR_M = Tab(e, c, "EPR_WING_PAR_M");
            FAM = Family(e, c);

            // Guidance state carried between ticks; Run reads these as the previous values and Out
            // publishes them once written.
            GS_DT = N("EPR_GS_DT"); GS_TLAST = N("EPR_GS_TLAST"); GS_AZ = N("EPR_GS_AZ");
            GS_GLAT = N("EPR_GS_GLAT"); GS_GLNG = N("EPR_GS_GLNG"); GS_RNG = N("EPR_GS_RNG");
            GS_TROT = N("EPR_GS_TROT"); GS_U_ST = N("EPR_GS_U_ST"); GS_U = N("EPR_GS_U");
            GS_DREF = N("EPR_GS_DREF"); GS_DNOW = N("EPR_GS_DNOW"); GS_DMEAS = N("EPR_GS_DMEAS");
            GS_DERR = N("EPR_GS_DERR"); GS_ACMD = N("EPR_GS_ACMD"); GS_DEQ = N("EPR_GS_DEQ");
            AM_ASUM = N("EPR_AM_ASUM"); AM_AN = N("EPR_AM_AN"); AM_FDN = N("EPR_AM_FDN");
            AM_AFD = N("EPR_AM_AFD"); AM_HOLD = N("EPR_AM_HOLD"); GS_DERRF = N("EPR_GS_DERRF");
            GS_ACMDF = N("EPR_GS_ACMDF"); GS_CORR = N("EPR_GS_CORR"); GS_ROLLREF = N("EPR_GS_ROLLREF");
            GS_SIGN = N("EPR_GS_SIGN"); GS_REV = N("EPR_GS_REV"); GS_BANK = N("EPR_GS_BANK");
            GS_RATE = N("EPR_GS_RATE"); HINT_RHO = N("EPR_HINT_RHO"); PR_REF = N("EPR_PR_REF");
            FAM_EEXT = N("EPR_FAM_EEXT"); FAM_UT = N("EPR_FAM_UT");
            SAT_AM_UX = N("EPR_SAT_AM_UX"); SAT_AM_B = N("EPR_SAT_AM_B");
            SAT_AM_BF = N("EPR_SAT_AM_BF"); SAT_AM_BR = N("EPR_SAT_AM_BR");
            GS_STARTED = B("EPR_GS_STARTED"); GS_PAST = B("EPR_GS_PAST");
            GS_REVERSING = B("EPR_GS_REVERSING"); FAM_ADD_PREP = B("EPR_FAM_ADD_PREP");
            FAM_EXTD = B("EPR_FAM_EXTD");
            // GS_SAT is taken as the text of whatever structure the global holds, with no type
            // check.
            GS_SAT = e.Get("EPR_GS_SAT").ToString();

            // The per-family hint indices, copied into our own list; Commit
            // writes changes back into the same list object.
            HintList = e.Get("EPR_FAM_HINT") as ListValue;
            if (HintList == null)
                throw new InvalidCastException("EPR_FAM_HINT is not a list");
            // HINT is a separate list, so FamAt can move search positions without touching the
            // global until Commit.
            HINT = new List<double>(HintList.Count);
            for (int i = 0; i < HintList.Count; i++)
                HINT.Add(Num(HintList[i]));
            // HintN0 and hintNew reset on each Load; they tell Commit which entries already exist
            // in HintList.
            HintN0 = HINT.Count;
            hintNew = false;

            // TAL globals are read only for TAL runs; Run reads these fields only on its TAL
            // branches.
            if (tal)
            {
                TAL_A0 = N("TAL_A0"); TAL_NZ_DA = N("TAL_NZ_DA"); TAL_NZ_ITER = N("TAL_NZ_ITER");
                TAL_NZ_LEAD = N("TAL_NZ_LEAD"); TAL_NZ_RATE = N("TAL_NZ_RATE"); TAL_NZ_SET = N("TAL_NZ_SET");
                TAL_VALPD1 = N("TAL_VALPD1"); TAL_VALPD2 = N("TAL_VALPD2");
                TAL_HDOT_GATE = B("TAL_HDOT_GATE"); TAL_V4N_ON = B("TAL_V4N_ON");
                TAL_RHG_ON = B("TAL_RHG_ON");
                // The HAC path settings are needed only with TAL_RHG_ON, the one case in which
                // TalRngTo calls TalHacPath.
                if (TAL_RHG_ON)
                {
                    TAL_RHG_RSTAR = N("TAL_RHG_RSTAR"); TAL_RHG_BLA = N("TAL_RHG_BLA");
                    TAL_RHG_BLB = N("TAL_RHG_BLB"); TAL_HAC_TLAT = N("TAL_HAC_TLAT");
                    TAL_HAC_TLNG = N("TAL_HAC_TLNG"); TAL_HAC_HDG = N("TAL_HAC_HDG");
                    TAL_HAC_XC = N("TAL_HAC_XC"); TAL_HAC_RF = N("TAL_HAC_RF");
                    HAC_YSGN = N("EPR_HAC_YSGN"); TG_R1 = N("TG_R1"); TG_R2 = N("TG_R2");
                    TG_PSHA_MAX = N("TG_PSHA_MAX");
                }
                // TAL state carried between ticks: entry speed and time, elapsed time, last
                // dynamic pressure, angle, cap and counter.
                TAL_VEH_VI = N("TAL_VEH_VI"); TAL_VEH_T = N("TAL_VEH_T");
                TAL_NZ_EL = N("TAL_NZ_EL"); TAL_NZ_QPREV = N("TAL_NZ_QPREV"); TAL_NZ_A = N("TAL_NZ_A");
                TAL_NZ_CAP = N("TAL_NZ_CAP"); TAL_NZ_NOW = N("TAL_NZ_NOW"); TAL_NZ_N = N("TAL_NZ_N");
            }
        }
        /// <summary>
        /// TAL settings, filled by Load only for TAL runs.
        /// </summary>
        double TAL_A0, TAL_NZ_DA, TAL_NZ_ITER, TAL_NZ_LEAD, TAL_NZ_RATE, TAL_NZ_SET, TAL_VALPD1, TAL_VALPD2,
               TAL_RHG_RSTAR, TAL_RHG_BLA, TAL_RHG_BLB, TAL_HAC_TLAT, TAL_HAC_TLNG, TAL_HAC_HDG, TAL_HAC_XC,
               TAL_HAC_RF, HAC_YSGN, TG_R1, TG_R2, TG_PSHA_MAX;

        // The kOS value of a written global.
        public Structure Out(string n)
        {
            // Names are matched upper-cased, so lookups agree with the case-insensitive dirtySet;
            // every numeric case goes through S and its finite check.
            switch (n.ToUpperInvariant())
            {
                case "EPR_GS_DT": return S(GS_DT, n);
                case "EPR_GS_TLAST": return S(GS_TLAST, n);
                case "EPR_GS_STARTED": return new BooleanValue(GS_STARTED);
                case "EPR_GS_AZ": return S(GS_AZ, n);
                case "EPR_GS_PAST": return new BooleanValue(GS_PAST);
                case "EPR_GS_GLAT": return S(GS_GLAT, n);
                case "EPR_GS_GLNG": return S(GS_GLNG, n);
                case "EPR_GS_RNG": return S(GS_RNG, n);
                case "EPR_GS_TROT": return S(GS_TROT, n);
                case "EPR_GS_U_ST": return S(GS_U_ST, n);
                case "EPR_GS_U": return S(GS_U, n);
                case "EPR_GS_SAT": return new StringValue(GS_SAT);
                case "EPR_GS_DREF": return S(GS_DREF, n);
                case "EPR_GS_DNOW": return S(GS_DNOW, n);
                case "EPR_GS_DMEAS": return S(GS_DMEAS, n);
                case "EPR_GS_DERR": return S(GS_DERR, n);
                case "EPR_GS_ACMD": return S(GS_ACMD, n);
                case "EPR_GS_DEQ": return S(GS_DEQ, n);
                case "EPR_AM_ASUM": return S(AM_ASUM, n);
                case "EPR_AM_AN": return S(AM_AN, n);
                case "EPR_AM_FDN": return S(AM_FDN, n);
                case "EPR_AM_AFD": return S(AM_AFD, n);
                case "EPR_AM_HOLD": return S(AM_HOLD, n);
                case "EPR_GS_DERRF": return S(GS_DERRF, n);
                case "EPR_GS_ACMDF": return S(GS_ACMDF, n);
                case "EPR_GS_CORR": return S(GS_CORR, n);
                case "EPR_GS_ROLLREF": return S(GS_ROLLREF, n);
                case "EPR_GS_SIGN": return S(GS_SIGN, n);
                case "EPR_GS_REV": return S(GS_REV, n);
                case "EPR_GS_REVERSING": return new BooleanValue(GS_REVERSING);
                case "EPR_GS_BANK": return S(GS_BANK, n);
                case "EPR_GS_RATE": return S(GS_RATE, n);
                case "EPR_HINT_RHO": return S(HINT_RHO, n);
                case "EPR_PR_REF": return S(PR_REF, n);
                case "EPR_FAM_ADD_PREP": return new BooleanValue(FAM_ADD_PREP);
                case "EPR_FAM_EEXT": return S(FAM_EEXT, n);
                case "EPR_FAM_UT": return S(FAM_UT, n);
                case "EPR_FAM_EXTD": return new BooleanValue(FAM_EXTD);
                case "TAL_VEH_VI": return S(TAL_VEH_VI, n);
                case "TAL_VEH_T": return S(TAL_VEH_T, n);
                case "TAL_NZ_EL": return S(TAL_NZ_EL, n);
                case "TAL_NZ_QPREV": return S(TAL_NZ_QPREV, n);
                case "TAL_NZ_A": return S(TAL_NZ_A, n);
                case "TAL_NZ_CAP": return S(TAL_NZ_CAP, n);
                case "TAL_NZ_NOW": return S(TAL_NZ_NOW, n);
                case "TAL_NZ_N": return S(TAL_NZ_N, n);
                case "EPR_SAT_AM_UX": return S(SAT_AM_UX, n);
                case "EPR_SAT_AM_B": return S(SAT_AM_B, n);
                case "EPR_SAT_AM_BF": return S(SAT_AM_BF, n);
                case "EPR_SAT_AM_BR": return S(SAT_AM_BR, n);
                // Any name not listed here throws, so each new W call needs a matching case.
                default: throw new ArgumentException("not a written global: " + n);
            }
        }

        /// <summary>
        /// Wraps a double as a scalar after the finite check, naming the global in the error.
        /// </summary>
        static Structure S(double x, string n) { return ScalarValue.Create(Fin(x, n)); }

        // Publishes every written global; then either replaces EPR_FAM_HINT
        // with a fresh list (when HINT was replaced) or updates the loaded
        // list in place, touching only changed and appended entries.
        public void Commit(IEgEnv e)
        {
            // Every value is built before the first Set, so a non-finite value throws before any
            // global changes.
            var vals = new List<Structure>(Dirty.Count);
            foreach (var n in Dirty) vals.Add(Out(n));
            for (int i = 0; i < Dirty.Count; i++) e.Set(Dirty[i], vals[i]);

            // When FamAddPrep replaced HINT, the list is rebuilt and assigned whole, and the
            // loaded HintList is left as it was.
            if (hintNew)
            {
                var nv = new ListValue();
                foreach (var x in HINT) nv.Add(ScalarValue.Create(x));
                e.Set("EPR_FAM_HINT", nv);
            }
            else for (int i = 0; i < HINT.Count; i++)
            {
                // Positions present at Load are rewritten only when the stored number differs;
                // later ones were appended by FamAt and are added in order.
                if (i < HintN0)
                {
                    if (Num(HintList[i]) != HINT[i])
                        HintList[i] = ScalarValue.Create(HINT[i]);
                }
                else HintList.Add(ScalarValue.Create(HINT[i]));
            }
        }

        // Warm-start log-linear table interpolation; 0 at or above the top
        // of the table or where either bracketing value is not positive.
        double LogInterpE(double[][] tab, double x, double hint, out double iout)
        {
            // Needs keys ascending in column 0 and at least two rows; at or below the first key it
            // returns the first value with index 0.
            int n = tab.Length;
            if (x <= tab[0][0]) { iout = 0; return tab[0][1]; }
            if (x >= tab[n - 1][0]) { iout = n - 2; return 0; }
            // Starts from the clamped hint and walks down, then up, until the row pair brackets x;
            // e.g. keys 0, 10, 20, 30, x 25 and hint 0 step i to 1, then 2.
            double i = Max(0, Min(hint, n - 2));
            while (i > 0 && tab[(int)i][0] > x) i -= 1;
            while (i < n - 2 && tab[(int)i + 1][0] < x) i += 1;
            double x0 = tab[(int)i][0], x1 = tab[(int)i + 1][0];
            double y0 = tab[(int)i][1], y1 = tab[(int)i + 1][1];
            iout = i;
            // The log form needs both values positive; otherwise the result is 0.
            if (y0 <= 0 || y1 <= 0) return 0;
            double f = (x - x0) / (x1 - x0);
            // Exponential of the linear blend of logs: with y0 4, y1 1 and f 0.5 the result is
            // e^(ln 4 / 2) = 2, the geometric mean.
            return Math.Pow(CE, Math.Log(y0) + f * (Math.Log(y1) - Math.Log(y0)));
        }

        // --------------------------------------------------- replicated core
        double Rho(double altm)
        {
            // Density at altitude from the log table, seeded with and storing the published hint
            // so the next call starts at the same row.
            double out_;
            double r = LogInterpE(RHO, altm, HINT_RHO, out out_);
            HINT_RHO = out_; W("EPR_HINT_RHO");
            return r;
        }

        double MachFrom(double altm, double vrel, double rh)
        {
            // Speed over sqrt(GAMMA * ps / rho), using the pressure passed to Run; a non-positive
            // pressure or density yields Mach 0, which the Mach tables clamp to their first rows.
            double staticP = ps;
            if (staticP <= 0 || rh <= 0) return 0;
            return vrel / Sqrt(GAMMA * staticP / rh);
        }

        /// <summary>
        /// Cubic Hermite spline over rows (x, y, in-slope, out-slope); the left key's out-slope and
        /// the right key's in-slope, scaled by the segment width, shape each segment, and x outside
        /// the keys returns the end values.
        /// </summary>
        static double Hermite(double[][] keys, double x)
        {
            int n = keys.Length;
            if (x <= keys[0][0]) return keys[0][1];
            if (x >= keys[n - 1][0]) return keys[n - 1][1];
            // Linear scan for the first key at or above x; the segment then runs from keys[i-1] to
            // keys[i], with t in [0, 1].
            for (int i = 1; i < n; i++)
            {
                if (keys[i][0] >= x)
                {
                    double x0 = keys[i - 1][0], y0 = keys[i - 1][1];
                    double x1 = keys[i][0], y1 = keys[i][1];
                    double dx = x1 - x0, t = (x - x0) / dx;
                    double m0 = keys[i - 1][3] * dx, m1 = keys[i][2] * dx;
                    double t2 = t * t, t3 = t2 * t;
                    // Hermite basis: t 0 gives y0 and t 1 gives y1.
                    return (2 * t3 - 3 * t2 + 1) * y0 + (t3 - 2 * t2 + t) * m0
                        + (-2 * t3 + 3 * t2) * y1 + (t3 - t2) * m1;
                }
            }
            return keys[n - 1][1];
        }

        double PrRef()
        {
            // A negative PR_REF marks it uncomputed; the first call fixes it at the table value
            // for 1.0 and publishes it, and later calls reuse that value.
            if (PR_REF < 0) { PR_REF = Hermite(PSEUDORE, 1.0); W("EPR_PR_REF"); }
            return PR_REF;
        }

        /// <summary>
        /// Ratio of the table at rhov to the reference; ratios above 1 keep only PR_SHARE of the
        /// excess, e.g. 1.4 with share 0.5 gives 1.2, while ratios at or below 1 pass unchanged.
        /// </summary>
        double PrMult(double rhov)
        {
            double mlt = Hermite(PSEUDORE, rhov) / PrRef();
            if (mlt <= 1) return mlt;
            return 1 + PR_SHARE * (mlt - 1);
        }

        double AoA(double vrel)
        {
            // With the ramp on, the lower of the two schedules wins at each speed.
            if (AOA_RAMP_ON) return Min(AoANom(vrel), AoARamp(vrel));
            return AoANom(vrel);
        }

        double AoARamp(double vrel)
        {
            // Below AOA_HIGH_SPEED this runs from AOA_LOW to AOA_RAMP_LO over the same speed span
            // as AoANom; above it, linearly from AOA_RAMP_LO at AOA_RAMP_V_LO to AOA_RAMP_HI at
            // AOA_RAMP_V_HI, flat outside.
            if (vrel < AOA_HIGH_SPEED)
            {
                double rF = (vrel - AOA_LOW_SPEED) / (AOA_HIGH_SPEED - AOA_LOW_SPEED);
                return AOA_LOW + (AOA_RAMP_LO - AOA_LOW) * Max(0, Min(1, rF));
            }
            if (vrel >= AOA_RAMP_V_HI) return AOA_RAMP_HI;
            if (vrel <= AOA_RAMP_V_LO) return AOA_RAMP_LO;
            return AOA_RAMP_LO + (AOA_RAMP_HI - AOA_RAMP_LO) * (vrel - AOA_RAMP_V_LO) / (AOA_RAMP_V_HI - AOA_RAMP_V_LO);
        }

        double AoANom(double vrel)
        {
            // Linear from AOA_LOW at AOA_LOW_SPEED to AOA_HIGH at AOA_HIGH_SPEED, clamped at both
            // ends; a non-positive span returns AOA_LOW.
            if (vrel >= AOA_HIGH_SPEED) return AOA_HIGH;
            double aoaSpan = AOA_HIGH_SPEED - AOA_LOW_SPEED;
            if (aoaSpan <= 0) return AOA_LOW;
            double aoaFrac = (vrel - AOA_LOW_SPEED) / aoaSpan;
            if (aoaFrac < 0) aoaFrac = 0;
            if (aoaFrac > 1) aoaFrac = 1;
            return AOA_LOW + (AOA_HIGH - AOA_LOW) * aoaFrac;
        }

        // Table-index primitive: leftmost i in [1, n-1] with keys[i][0] >= x,
        // 0 for x <= keys[0][0] and n for x >= keys[n-1][0].
        static int Bracket(double[][] keys, double x)
        {
            // Needs ascending keys; a result i names the segment from keys[i-1] to keys[i], e.g.
            // keys 0, 10, 20 and x 15 give 2.
            int n = keys.Length;
            if (x <= keys[0][0]) return 0;
            if (x >= keys[n - 1][0]) return n;
            for (int i = 1; i < n; i++)
                if (keys[i][0] >= x) return i;
            return n;
        }

        // Hermite eval at a bracket index; the end sentinels clamp to the
        // first and last values.
        static double HermAt(double[][] keys, double x, double id)
        {
            // id is a double so Polar can pass a floored, shifted index; it truncates to an int
            // segment, and x is used as given against that segment.
            if (id <= 0) return keys[0][1];
            int n = keys.Length;
            if (id >= n) return keys[n - 1][1];
            int i = (int)id;
            double x0 = keys[i - 1][0], y0 = keys[i - 1][1];
            double x1 = keys[i][0], y1 = keys[i][1];
            double dx = x1 - x0, t = (x - x0) / dx;
            double m0 = keys[i - 1][3] * dx, m1 = keys[i][2] * dx;
            double t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * y0 + (t3 - 2 * t2 + t) * m0
                + (-2 * t3 + 3 * t2) * y1 + (t3 - t2) * m1;
        }

        // Polar: (lift, drag) from the lift curve and the wing, fuselage and
        // control-surface parasite tables, each scaled by its Mach column.
        double[] Polar(double aoa, double mach)
        {
            // Drag uses the angle clamped to [0, 89], which keeps Tan finite; the lift and angle
            // lookups use the sine of the angle clamped to [0, 90], so those tables are keyed by
            // sine.
            double wAoA = Max(0, Min(89, aoa));
            double mAoA = Sin(Max(0, Min(90, aoa)));

            int seg = Bracket(LIFT_CURVE, mAoA);
            // One Mach bracket indexes all four Mach tables, so their rows are taken at the
            // LIFT_MACH index.
            int mseg = Bracket(LIFT_MACH, mach);

            // Parasite tables are read at the lift bracket shifted by PAR_SHIFT.
            double vs = Max(0, Math.Floor(seg - PAR_SHIFT));

            double cl = K_LIFT * HermAt(LIFT_CURVE, mAoA, seg) * HermAt(LIFT_MACH, mach, mseg);
            // Parasite drag is the weighted sum of wing, fuselage and control terms, each an angle
            // value times a Mach value; with seg 5 and PAR_SHIFT 1 the angle tables read segment
            // 4, and an index floored to 0 gives their first values.
            double par = K_PAR * (
                  PAR_W_WING * HermAt(WING_PAR_A, mAoA, vs) * HermAt(WING_PAR_M, mach, mseg)
                + PAR_W_FUS * HermAt(FUS_PAR_A, mAoA, vs)  * HermAt(FUS_PAR_M, mach, mseg)
                + PAR_W_CTL * HermAt(CTL_PAR_A, mAoA, vs)  * HermAt(CTL_PAR_M, mach, mseg));

            // Lift and drag share MASS_K with separate TRIM_FL and TRIM_FD trims; drag adds cl
            // times tan of the angle to the parasite term.
            double L = cl * MASS_K * TRIM_FL;
            double D = (cl * Tan(wAoA) + par) * MASS_K * TRIM_FD;
            return new double[] { L, D };
        }

        double Cda(double aoa, double mach) { return Polar(aoa, mach)[1]; }

        double SbFrac(double mach, double spd)
        {
            // Zero when off or at or above SB_V; below, the Mach table value scales by how far
            // speed is under SB_V, full from SB_V_FULL down, e.g. SB_V 300, SB_V_FULL 200 and
            // speed 250 give half.
            if (!SB_ON || spd >= SB_V) return 0;
            double fspd = Min(1, (SB_V - spd) / (SB_V - SB_V_FULL));
            return LinFlat(SB_FRAC, mach) * fspd;
        }

        // Flat-extrapolated linear interpolation over a two-column table.
        static double LinFlat(double[][] tab, double m)
        {
            // Needs ascending keys; starts from the last value for the high clamp, takes the first
            // value at or below the first key, and otherwise interpolates in the first segment
            // whose end key reaches m.
            int n = tab.Length;
            double o = tab[n - 1][1];
            if (m <= tab[0][0]) o = tab[0][1];
            else if (m >= tab[n - 1][0]) { }
            else
                for (int i = 1; i < n; i++)
                    if (m <= tab[i][0])
                    { o = tab[i - 1][1] + (tab[i][1] - tab[i - 1][1]) * (m - tab[i - 1][0]) / (tab[i][0] - tab[i - 1][0]); break; }
            return o;
        }

        double CdFix(double mach)
        {
            var tab = CD_FIX;
            int n = tab.Length;
            if (mach <= tab[0][0]) return tab[0][1];
            if (mach >= tab[n - 1][0]) return tab[n - 1][1];
            // The row comes from the spacing of the first two keys, so evenly spaced Mach keys are
            // assumed; e.g. keys 0, 0.5, 1.0 and Mach 0.7 give floor(1.4) = 1.
            int i = (int)Min(Math.Floor((mach - tab[0][0]) / (tab[1][0] - tab[0][0])), n - 2);
            return tab[i][1] + (tab[i + 1][1] - tab[i][1]) * (mach - tab[i][0]) / (tab[i + 1][0] - tab[i][0]);
        }

        // Elevon flap term: `x` elevon setting (deg, -90 == bypass), `kf`
        // gain, `tab` the Mach-keyed (M, gain, offset) table, flat-clamped
        // at both ends.
        static double FlapTerm(double x, double kf, double[][] tab, double mach)
        {
            // An elevon at or below -90 or no table gives 0; gain and offset are interpolated
            // together, e.g. gain 2, offset 5, kf 0.1 and x 15 give 0.1 * 2 * 10 = 2.
            if (x <= -90 || tab == null) return 0;
            int n = tab.Length;
            double a = tab[n - 1][1], b = tab[n - 1][2];
            if (mach <= tab[0][0]) { a = tab[0][1]; b = tab[0][2]; }
            else if (mach >= tab[n - 1][0]) { /* flat clamp: tab[n-1] values */ }
            else
                for (int i = 1; i < n; i++)
                    if (mach <= tab[i][0])
                    {
                        var f0 = (mach - tab[i - 1][0]) / (tab[i][0] - tab[i - 1][0]);
                        a = tab[i - 1][1] + (tab[i][1] - tab[i - 1][1]) * f0;
                        b = tab[i - 1][2] + (tab[i][2] - tab[i - 1][2]) * f0;
                        break;
                    }
            return kf * a * (x - b);
        }

        /// <summary>
        /// Returns two positive multipliers, each the exponential of a Mach-blended base plus an
        /// angle slope term; CdaEntry uses only the first.
        /// </summary>
        double[] AeroFix(double aoa, double mach)
        {
            // AERO_FIX rows are (Mach, base1, slope1, base2, slope2); ff blends row 0 into row 1
            // between their Mach keys and holds at 0 or 1 outside.
            var p1 = AERO_FIX[0];
            var p2 = AERO_FIX[1];
            double ff = System.Math.Min(1.0, System.Math.Max(0.0, (mach - p1[0]) / (p2[0] - p1[0])));
            // The slope terms act only on the part of the angle above 40 degrees; at 35, ss is 0.
            double ss = System.Math.Max(aoa - 40.0, 0.0);
            double flapt = 0.0;
            if (FLAP_X > -90)
                flapt = FlapTerm(FLAP_X, FLAP_KF, FLAP_TAB, mach);
            // Only the first exponent carries the flap term; a zero exponent gives a factor of 1.
            double f1 = p1[1] + (p2[1] - p1[1]) * ff + (p1[2] + (p2[2] - p1[2]) * ff) * ss + flapt;
            double f2 = p1[3] + (p2[3] - p1[3]) * ff + (p1[4] + (p2[4] - p1[4]) * ff) * ss;
            return new[] { System.Math.Pow(CE, f1), System.Math.Pow(CE, f2) };
        }

        double CdaEntry(double aoa, double mach, double spd)
        {
            // Product of polar drag, the Mach fix (1 + CdFix), the first aero factor and the brake
            // term (1 + SbFrac); Run multiplies it by dynamic pressure and PrMult.
            return Cda(aoa, mach) * (1 + CdFix(mach)) * AeroFix(aoa, mach)[0] * (1 + SbFrac(mach, spd));
        }

        Vector3d OmegaCross(Vector3d rv)
        {
            // Rotation vector along WAXIS with size WMAG; subtracting omega × r from a velocity
            // gives the velocity relative to the rotating frame.
            var wv = WAXIS * WMAG;
            return Vector3d.Cross(wv, rv);
        }

        double TalAoA(double vr, double vi)
        {
            // Before the entry speed is known (vi negative), or at or above it, the fixed TAL_A0
            // holds.
            if (vi < 0 || vr >= vi) return TAL_A0;
            double vi1 = vi - TAL_VALPD1;
            // More than TAL_VALPD1 below the entry speed, the normal schedule applies.
            if (vr < vi1) return AoA(vr);
            double vi2 = vi - TAL_VALPD2;
            double c1 = AoA(vi1), c2 = 0.0;
            // c2 is the nominal schedule slope, used only while vi1 lies inside the linear part of
            // AoANom.
            if (vi1 > AOA_LOW_SPEED && vi1 < AOA_HIGH_SPEED)
                c2 = (AOA_HIGH - AOA_LOW) / (AOA_HIGH_SPEED - AOA_LOW_SPEED);
            double dvi = vi - vi1, dvi2 = vi - vi2, dv12 = vi2 - vi1;
            // z makes the first parabola, starting at vi1 with value c1 and slope c2, meet the
            // second at vi2 with equal value and slope; the second is flat at vi, where it equals
            // TAL_A0.
            double z = -(c1 - TAL_A0 + c2 * (dv12 + 0.5 * dvi2)) / (dv12 * dvi);
            if (vr < vi2)
            {
                double dv = vr - vi1;
                return c1 + c2 * dv + z * dv * dv;
            }
            else
            {
                // x matches the slopes at vi2: 2 * x * (vi2 - vi) equals c2 + 2 * z * dv12.
                double x = -(c2 + 2 * z * dv12) / (2 * dvi2);
                double dv = vr - vi;
                return TAL_A0 + x * dv * dv;
            }
        }

        // --- geodesy, guidance plane and the bank loop ------------------- //
        double[] ToGeoRaw(Vector3d rv, double tRot)
        {
            double radial = rv.magnitude;
            // Latitude from the sine against NAXIS, clamped to [-1, 1] so rounding cannot push
            // Asin out of its domain.
            double lat = Asin(Max(-1, Min(1, Vdot(rv.normalized, (Vector3d)NAXIS))));
            var rhor = rv - NAXIS * Vdot(rv, NAXIS);
            double far = 0.0;
            // Within 1 unit of the axis the longitude is left at 0, since the projection has no
            // direction.
            if (rhor.magnitude > 1.0)
            {
                var gx = (Vector3d)GEO_X;
                var gy = (Vector3d)GEO_Y;
                // Longitude from the GEO_X and GEO_Y components less the rotation ROT_SIGN * WMAG
                // * tRot in degrees, then wrapped into (-180, 180]; e.g. 190 becomes -170.
                far = Atan2(Vdot(rhor, gy), Vdot(rhor, gx)) - ROT_SIGN * WMAG * tRot * RADTODEG;
            }
            while (far > 180) far -= 360;
            while (far <= -180) far += 360;
            // Returns (latitude, longitude, radius less R).
            return new[] { lat, far, radial - R };
        }

        /// <summary>
        /// Same conversion with no rotation offset, as Run and AzError use it.
        /// </summary>
        double[] ToGeoLive(Vector3d rv) { return ToGeoRaw(rv, 0.0); }

        Vector3d[] EastNorth(Vector3d rv)
        {
            var up = rv.normalized;
            var omv = OmegaCross(rv);
            // Near the axis, or with WMAG 0, omega × r vanishes; both directions come back zero
            // and AzError then returns 0.
            if (omv.magnitude < 1e-3) return new[] { new Vector3d(0, 0, 0), new Vector3d(0, 0, 0) };
            var east = omv.normalized;
            // North is up × east, with NSIGN setting its sign.
            var north = Vector3d.Cross(up, east) * (double)NSIGN;
            return new[] { east, north };
        }

        double GcDist(double lat1, double lng1, double lat2, double lng2)
        {
            // Haversine of the angle between the two points, all in degrees.
            double hav = Math.Pow(Sin((lat2 - lat1) / 2), 2)
                       + Cos(lat1) * Cos(lat2) * Math.Pow(Sin((lng2 - lng1) / 2), 2);
            // hav clamps to [0, 1] so rounding cannot break the square root or Asin; the angle
            // converts to radians and scales by R, e.g. points 90 degrees apart give R * pi / 2.
            return 2 * (double)R * Asin(Min(1.0, Sqrt(Max(hav, 0)))) * DEGTORAD;
        }

        double AzError(Vector3d rv, Vector3d vv, double tRot, double tgtLat, double tgtLng)
        {
            // Air-relative velocity, then its horizontal part with the radial component removed;
            // below 1 unit of horizontal speed the error is 0.
            var vw = vv - OmegaCross(rv);
            var pdown = rv.normalized;
            var vinert = vw - pdown * Vdot(vw, pdown);
            if (vinert.magnitude < 1.0) return 0.0;
            var geo = ToGeoLive(rv);
            // The off-axis check uses WAXIS while EastNorth checks omega × r; either zero case
            // gives 0.
            var erv = rv - (Vector3d)WAXIS * Vdot(rv, (Vector3d)WAXIS);
            if (erv.magnitude < 1.0) return 0.0;
            var en = EastNorth(rv);
            var east = en[0];
            var north = en[1];
            if (east.magnitude < 0.5) return 0.0;
            // psi is the heading measured from north toward east and psit the initial great-circle
            // bearing to the target; the error is psi minus psit, wrapped, e.g. heading 100 and
            // bearing 90 give 10.
            double psi = Atan2(Vdot(vinert, east), Vdot(vinert, north));
            double dlng = tgtLng - geo[1];
            double psit = Atan2(Sin(dlng) * Cos(tgtLat), Cos(geo[0]) * Sin(tgtLat) - Sin(geo[0]) * Cos(tgtLat) * Cos(dlng));
            double er = -(psit - psi);
            while (er > 180) er -= 360;
            while (er <= -180) er += 360;
            return er;
        }

        double MinBank(double mach, double delazDeg)
        {
            if (!USE_MIN_BANK) return 0.0;
            // Above MIN_BANK_MACH the floor is MIN_BANK_HI_LOW while the scaled azimuth error is
            // at most that value and MIN_BANK_HI_HIGH beyond; at or below it, MIN_BANK_LOW.
            if (mach > MIN_BANK_MACH)
            {
                double del = MIN_BANK_DELAZ_K * Abs(delazDeg);
                if (del <= MIN_BANK_HI_LOW) return MIN_BANK_HI_LOW;
                return MIN_BANK_HI_HIGH;
            }
            return MIN_BANK_LOW;
        }

        double AzDeadband(double mach, bool first)
        {
            // The first deadband holds until the first reversal; after that it runs linearly from
            // AZ_LATE at AZ_MACH_LO to AZ_SUBS at AZ_MACH_HI, e.g. Mach 3 between 2 and 4 gives
            // the midpoint.
            if (first) return AZ_FIRST;
            if (mach >= AZ_MACH_HI) return AZ_SUBS;
            if (mach <= AZ_MACH_LO) return AZ_LATE;
            double frac = (mach - AZ_MACH_LO) / (AZ_MACH_HI - AZ_MACH_LO);
            return AZ_LATE + (AZ_SUBS - AZ_LATE) * frac;
        }

        // AM_SLOPE_K interpolation, flat-extrapolated at both ends.
        double AmSlopeK(double mach)
        {
            var tab = AM_SLOPE_K;
            // Needs ascending Mach keys; interpolates in the first segment whose end reaches mach.
            if (mach <= tab[0][0]) return tab[0][1];
            for (int i = 1; i < tab.Length; i++)
                if (mach <= tab[i][0])
                    return tab[i - 1][1] + (tab[i][1] - tab[i - 1][1])
                        * (mach - tab[i - 1][0]) / (tab[i][0] - tab[i - 1][0]);
            return tab[tab.Length - 1][1];
        }

        // -- guidance-side procedures -----
        double LagD(double x, double dtc)
        {
            // First-order lag with time constant GS_TAU; a stored value below -1e8 or a
            // non-positive GS_TAU restarts it at x, e.g. filter 10, x 20, dtc 0.5 and GS_TAU 2
            // give 10 + 10 * 0.5 / 2.5 = 12.
            GS_DERRF = (GS_DERRF < -1e8) || GS_TAU <= 0 ? x : GS_DERRF + (x - GS_DERRF) * dtc / (GS_TAU + dtc);
            W("EPR_GS_DERRF");
            return GS_DERRF;
        }
        double LagA(double x, double dtc)
        {
            // Same lag for the angle command, restarted by any negative stored value.
            GS_ACMDF = GS_ACMDF < 0 || GS_TAU <= 0 ? x : GS_ACMDF + (x - GS_ACMDF) * dtc / (GS_TAU + dtc);
            W("EPR_GS_ACMDF");
            return GS_ACMDF;
        }
        double[] BankSlew(double cur, double tgt, double rate, double dt)
        {
            // The wanted rate is clipped three ways: to ROLL_RATE_LIMIT, to sqrt(2 *
            // ROLL_ACCEL_LIMIT * |err|), the rate that can still stop at the target, and to within
            // ROLL_ACCEL_LIMIT * dt of the last rate.
            double err = tgt - cur;
            // dt floors at 0.001 only for forming the wanted rate; the step itself uses dt.
            double dtq = Max(dt, 0.001);
            double rc = err / dtq;
            if (rc > ROLL_RATE_LIMIT) rc = ROLL_RATE_LIMIT;
            if (rc < -ROLL_RATE_LIMIT) rc = -ROLL_RATE_LIMIT;
            double lim = Sqrt(2 * ROLL_ACCEL_LIMIT * Abs(err));
            if (rc > lim) rc = lim;
            if (rc < -lim) rc = -lim;
            double up = rate + ROLL_ACCEL_LIMIT * dt;
            double dn = rate - ROLL_ACCEL_LIMIT * dt;
            if (rc > up) rc = up;
            if (rc < dn) rc = dn;
            // Returns new bank and rate; e.g. bank 0, target 30, rate 0, dt 0.1 and limits 5 and 2
            // give rates 300, then 5, then 5, then 0.2, so bank 0.02.
            return new[] { cur + rc * dt, rc };
        }
        double BankWithFlare(double bankDeg, double vr, bool taemRamp = true)
        {
            // Works on the magnitude; callers restore the sign.
            double bankMag = Abs(bankDeg);
            // Flare: above BANK_FLARE_MAX the excess is scaled by BANK_FLARE_SLOPE, e.g. max 30,
            // slope 0.5 and bank 50 give 40.
            if (BANK_FLARE_SPEED > 0 && vr <= BANK_FLARE_SPEED && bankMag > BANK_FLARE_MAX)
                bankMag = BANK_FLARE_MAX + (bankMag - BANK_FLARE_MAX) * BANK_FLARE_SLOPE;
            if (taemRamp && BANK_TAEM_SPEED > 0 && vr < BANK_TAEM_SPEED)
            {
                // The factor falls linearly from 1 at BANK_TAEM_SPEED to BANK_TAEM_LIMIT /
                // BANK_MAX at TAEM_VEL, e.g. speeds 1000 and 800, vr 900 and ratio 0.5 give 0.75;
                // a non-positive span applies the full reduction.
                double spanT = BANK_TAEM_SPEED - TAEM_VEL;
                double fracT = 1.0;
                if (spanT > 0) fracT = (BANK_TAEM_SPEED - vr) / spanT;
                fracT = Max(0, Min(1, fracT));
                bankMag *= 1 - fracT * (1 - BANK_TAEM_LIMIT / BANK_MAX);
            }
            // At or below BANK_STOP_SPEED the result is 0 whatever the steps above gave.
            if (vr <= BANK_STOP_SPEED) bankMag = 0;
            return bankMag;
        }

        /// <summary>
        /// Linear lookup of member mi's column col at speed vr, starting the search from that
        /// member's hint.
        /// </summary>
        double FamAt(int mi, double vr, int col)
        {
            var mem = FAM[mi];
            var vs = mem[1];
            var cs = mem[col];
            int n = vs.Length;
            if (n == 0) return 0.0;
            // Speed keys descend: speeds at or above the first key return the first value and
            // speeds at or below the last return the last, with no hint change.
            if (vr >= vs[0]) return cs[0];
            if (vr <= vs[n - 1]) return cs[n - 1];
            while (HINT.Count <= mi) HINT.Add(1.0);
            // From the clamped hint, walk until vs[fij-1] > vr >= vs[fij]; e.g. keys 7000, 6000,
            // 5000, vr 5500 and hint 1 step fij to 2.
            int fij = (int)Max(1, Min(n - 1, HINT[mi]));
            if (vs[fij] <= vr)
            {
                while (fij > 1 && vs[fij - 1] <= vr) fij -= 1;
            }
            else
            {
                while (!(vs[fij] <= vr)) fij += 1;
            }
            // The found position is kept for the next call at a nearby speed and published by
            // Commit.
            HINT[mi] = (double)fij;
            // Fraction from the higher key, with the divisor floored so repeated keys stay finite;
            // in the example fd is 500 / 1000 = 0.5, halfway between the two column values.
            double fd = (vs[fij - 1] - vr) / Max(vs[fij - 1] - vs[fij], 1e-9);
            return cs[fij - 1] + (cs[fij] - cs[fij - 1]) * fd;
        }

        double FamRef(double vr, double u, int col)
        {
            // u clamps to [0, FAM_UTOP] and maps onto member positions; e.g. five members and u
            // 0.6 give 2.4, so 0.6 of member 2 plus 0.4 of member 3, and u 1 caps the floor at
            // member 3 with fraction 1, giving member 4.
            double uu = Max(0, Min(FAM_UTOP, u));
            double af = uu * (FAM.Length - 1);
            double ak = Min(Math.Floor(af), FAM.Length - 2);
            double fu = af - ak;
            return FamAt((int)ak, vr, col) * (1 - fu) + FamAt((int)ak + 1, vr, col) * fu;
        }

        /// <summary>
        /// Roll reference from column 5 at family position u.
        /// </summary>
        double FamRoll(double vr, double u) { return FamRef(vr, u, 5); }

        // Returns {uStar, satString}.
        object[] FamInvert(double vr, double rngToGo)
        {
            // Range in column 4 falls as the member index rises: at or beyond member 0's range u
            // is 0 and tagged low, and at or below the last member's it is 1 and tagged high.
            int nfam = FAM.Length;
            double lo = FamAt(0, vr, 4);
            if (rngToGo >= lo) return new object[] { 0.0, "low" };
            double hi = FamAt(nfam - 1, vr, 4);
            if (rngToGo <= hi) return new object[] { 1.0, "high" };
            // Otherwise the first member at or below the target range is interpolated against the
            // one before; e.g. ranges 800, 600, 400, 200, 100 and target 500 give (1 + 0.5) / 4 =
            // 0.375.
            for (int bi = 1; bi < nfam; bi++)
            {
                double gb = FamAt(bi, vr, 4);
                if (gb <= rngToGo)
                {
                    double ga = FamAt(bi - 1, vr, 4);
                    double fu = (Abs(ga - gb) > 1e-9) ? (ga - rngToGo) / (ga - gb) : 0.0;
                    return new object[] { (bi - 1 + fu) / (nfam - 1), "" };
                }
            }
            return new object[] { 1.0, "high" };
        }

        // Range extension (EPR_FAM_ADD): the middle family's range at
        // TAEM_VEL as extra range when the family ends early, and the
        // family index of FAM_SRV_BANK as the servo target.
        void FamAddPrep()
        {
            // Outputs reset first, so a family of fewer than two members yields no extension and
            // no servo target, and FAM_ADD_PREP stays false.
            FAM_EEXT = 0; W("EPR_FAM_EEXT"); FAM_UT = -1.0; W("EPR_FAM_UT"); FAM_EXTD = false; W("EPR_FAM_EXTD");
            int nfam = FAM.Length;
            if (nfam < 2) return;
            // Set before the work below so FamExcess calls this once per loaded state, even when
            // the servo search returns early.
            FAM_ADD_PREP = true; W("EPR_FAM_ADD_PREP");
            // For four members mid is 2, for five it is 2, the middle one.
            int mid = (int)Math.Floor(nfam / 2.0);

            var vrEnd = FAM[mid][1];
            // The probe runs when the middle member's last speed key lies below the midpoint of
            // TAEM_VEL and FAM_EXT_V.
            if (vrEnd.Length > 0 && vrEnd[vrEnd.Length - 1] < 0.5 * (TAEM_VEL + FAM_EXT_V))
            {
                FAM_EXTD = true; W("EPR_FAM_EXTD");
                var savedEx = new List<double>(HINT);
                var exGrd = new List<double>();
                // Each member's range at TAEM_VEL; these FamAt calls move the hints.
                for (int mi = 0; mi < nfam; mi++) exGrd.Add(FamAt(mi, TAEM_VEL, 4));
                // Restore the hints as they were before the probe; the
                // replaced list is written back whole.
                HINT = savedEx; hintNew = true;
                // Odd counts take the middle member's range; even counts average members mid-1 and
                // mid.
                FAM_EEXT = nfam % 2 == 1 ? exGrd[mid] : 0.5 * (exGrd[mid - 1] + exGrd[mid]);
                W("EPR_FAM_EEXT");
            }

            double fUT = -1.0;
            for (int k = 0; k < nfam - 1; k++)
            {
                // The servo target needs the column 0 scalars strictly rising, else it returns
                // with FAM_UT at -1; the first bracketing pair sets it, e.g. scalars 10 to 50 over
                // five members and FAM_SRV_BANK 35 give (2 + 0.5) / 4 = 0.625.
                double damin = FAM[k][0][0], damax = FAM[k + 1][0][0];
                if (damax <= damin) return;
                if (fUT < 0 && damin <= FAM_SRV_BANK && FAM_SRV_BANK <= damax)
                    fUT = (k + (FAM_SRV_BANK - damin) / (damax - damin)) / (nfam - 1);
            }
            FAM_UT = fUT; W("EPR_FAM_UT");
        }

        double FamExcess()
        {
            // Extra range only when FAM_ADD is set; the preparation runs on first use.
            if (!FAM_ADD) return 0.0;
            if (!FAM_ADD_PREP) FamAddPrep();
            return FAM_EEXT;
        }

        double FamRngTo(double glat, double glng, double tgtLat, double tgtLng)
        {
            // With HAC referencing the range is the current point's distance from ORG less the
            // target's distance from ORG; otherwise the direct great-circle distance.
            if (FAM_ADD && HAC_ON)
                return GcDist(glat, glng, (double)ORG_LAT, (double)ORG_LNG)
                     - GcDist(tgtLat, tgtLng, (double)ORG_LAT, (double)ORG_LNG);
            return GcDist(glat, glng, tgtLat, tgtLng);
        }

        double TalHacPath(double glat, double glng)
        {
            // Distance and bearing from the TAL_HAC point, then along-track (ale) and cross-track
            // (alo) parts relative to TAL_HAC_HDG.
            double d = GcDist(TAL_HAC_TLAT, TAL_HAC_TLNG, glat, glng);
            double dlng = glng - TAL_HAC_TLNG;
            double dh = Atan2(Sin(dlng) * Cos(glat), Cos(TAL_HAC_TLAT) * Sin(glat) - Sin(TAL_HAC_TLAT) * Cos(glat) * Cos(dlng));
            double delH = dh - TAL_HAC_HDG;
            double ale = d * Cos(delH), alo = d * Sin(delH);
            double ysgn = HAC_YSGN, rfF = TAL_HAC_RF;
            // u and w give the offset of the point (TAL_HAC_XC, HAC_YSGN * TAL_HAC_RF) in those
            // axes from the current point; hv is its length.
            double u = TAL_HAC_XC - ale, w = ysgn * rfF - alo;
            double hv = Sqrt(u * u + w * w);
            double outSgn = 1.0;
            if (alo < 0) outSgn = -1.0;
            double ps = 0.0, path = 0.0;
            // Two passes refine the turn angle ps: the radius is TAL_HAC_RF + TG_R1 * ps + TG_R2 *
            // ps^2, path is the tangent length to a circle of that radius, and psa the angle to
            // the tangent point.
            for (int it = 0; it < 2; it++)
            {
                double rsq = rfF + TG_R1 * ps + TG_R2 * ps * ps;
                path = 0.0;
                if (hv > rsq) path = Sqrt(hv * hv - rsq * rsq);
                double psa = Atan2(w, u) - ysgn * Atan2(rsq, path);
                while (psa > 180) psa -= 360;
                while (psa <= -180) psa += 360;
                double psr = -psa * ysgn;
                bool fptTalon = ps > 0 && ps <= 30;
                // The angle moves up a full turn when it is below -1 or on the side opposite alo,
                // unless ps is in (0, 30], or when ps is over 90 and psr is below ps - 180; it
                // then clamps to [0, TG_PSHA_MAX].
                if (((!fptTalon) && (psr < -1.0 || ysgn != outSgn))
                    || (ps > 90 && psr < ps - 180)) psr += 360;
                ps = Max(0.0, Min(TG_PSHA_MAX, psr));
            }
            // Arc length is the radius integrated over the angle, RF * ps + R1 * ps^2 / 2 + R2 *
            // ps^3 / 3 with ps in degrees times DEGTORAD, plus the tangent, less TAL_HAC_XC.
            return (rfF * ps + 0.5 * TG_R1 * ps * ps + 0.3333333333333333 * TG_R2 * Math.Pow(ps, 3)) * DEGTORAD - TAL_HAC_XC + path;
        }

        double TalRngTo(double glat, double glng, double tgtLat, double tgtLng)
        {
            double rng = FamRngTo(glat, glng, tgtLat, tgtLng);
            // Outside the HAC options, or at ranges of TAL_RHG_BLB and above, the plain range is
            // used.
            if (!TAL_RHG_ON || !FAM_ADD || !HAC_ON || TAL_HAC_RF <= 0 || rng >= TAL_RHG_BLB) return rng;
            double raw = TalHacPath(glat, glng) - TAL_RHG_RSTAR;
            double fldR = 1.0;
            // At or below TAL_RHG_BLA the HAC path less TAL_RHG_RSTAR replaces the range; between
            // BLA and BLB they blend linearly, e.g. BLA 100, BLB 200 and range 150 take half of
            // each.
            if (rng > TAL_RHG_BLA) fldR = (TAL_RHG_BLB - rng) / (TAL_RHG_BLB - TAL_RHG_BLA);
            return rng + fldR * (raw - rng);
        }

        double FamServo(double u, double vr)
        {
            // No change unless range extension is on and FamAddPrep found a target.
            if (!FAM_ADD || FAM_UT < 0) return u;
            // Servo gain ramps in between FAM_SRV_V0 and FAM_SRV_V1.
            double vm = 0.0;
            if (vr >= FAM_SRV_V1) vm = 1.0;
            else if (vr > FAM_SRV_V0) vm = (vr - FAM_SRV_V0) / (FAM_SRV_V1 - FAM_SRV_V0);
            // The step FAM_SRV_K * vm * (u - FAM_UT) clips to ±FAM_SRV_DMAX, then u clamps to [0,
            // FAM_UTOP]; e.g. K 0.5, vm 1, u 0.6 and target 0.4 give 0.7 when DMAX is at least
            // 0.1.
            return Max(0, Min(FAM_UTOP, u + Max(-FAM_SRV_DMAX, Min(FAM_SRV_DMAX, FAM_SRV_K * vm * (u - FAM_UT)))));
        }

        double AmBand(double vr)
        {
            double vfl = AM_V_FULL, vzero = AM_V_ZERO;
            if (FAM_ADD) { vfl = AM_V_FULL_FAM; vzero = AM_V_ZERO_FAM; }
            // Half-width of the angle band: AM_LIM times a fraction rising from 0 at the zero
            // speed to 1 at the full speed, using the FAM pair when FAM_ADD.
            return AM_LIM * Max(0, Min(1, (vr - vzero) / (vfl - vzero)));
        }

        double FamInvertX(double vr, double rngToGo, double u)
        {
            // Extends u past [0, 1] when the range lies outside the family: below the last member
            // by its gap fraction, e.g. five members, ranges 200 then 100 and target 50 give 1 +
            // 0.5 / 4 = 1.125; above member 0, below 0 likewise; inside, u returns unchanged.
            int nfam = FAM.Length;
            double lo = FamAt(nfam - 1, vr, 4);
            if (rngToGo <= lo)
            {
                double spn = FamAt(nfam - 2, vr, 4) - lo;
                double fd = 0.0;
                if (spn > 1e-9) fd = (lo - rngToGo) / spn;
                return 1.0 + fd / (nfam - 1);
            }
            double hi = FamAt(0, vr, 4);
            if (rngToGo >= hi)
            {
                double spn = hi - FamAt(1, vr, 4);
                double fd = 0.0;
                if (spn > 1e-9) fd = (rngToGo - hi) / spn;
                return 0.0 - fd / (nfam - 1);
            }
            return u;
        }

        double SatAmTarget(double ux, double vr)
        {
            // Smoothstep 3r^2 - 2r^3 of where ux lies between SAT_AM_U0 and SAT_AM_U1, e.g.
            // halfway gives 0.5, times a clamped speed fraction and SAT_AM_MAX.
            double ramp = (ux - SAT_AM_U0) / (SAT_AM_U1 - SAT_AM_U0);
            double fx = 0.0;
            if (ramp >= 1.0) fx = 1.0;
            else if (ramp > 0.0) fx = ramp * ramp * (3.0 - 2.0 * ramp);
            double vfs = Max(0, Min(1, (vr - SAT_AM_V_ZERO) / (SAT_AM_V_FULL - SAT_AM_V_ZERO)));
            return SAT_AM_MAX * fx * vfs;
        }

        double SatAmStep(double tgt, double dtC)
        {
            // Filtered target, then the rate that would reach it in one step, held within
            // SAT_AM_ACC * dtC of the last rate and within ±SAT_AM_RATE; the offset integrates
            // that rate.
            SAT_AM_BF += (tgt - SAT_AM_BF) * dtC / (SAT_AM_TAU + dtC); W("EPR_SAT_AM_BF");
            var accC = (SAT_AM_BF - SAT_AM_B) / dtC;
            var brC = Max(SAT_AM_BR - SAT_AM_ACC * dtC, Min(SAT_AM_BR + SAT_AM_ACC * dtC, accC));
            SAT_AM_BR = Max(-SAT_AM_RATE, Min(SAT_AM_RATE, brC)); W("EPR_SAT_AM_BR");
            SAT_AM_B += SAT_AM_BR * dtC; W("EPR_SAT_AM_B");
            return SAT_AM_B;
        }

        double TalNzAt(double a, double mach, double dk, double ks, double c0)
        {
            var flt = Polar(a, mach);
            var c = flt[1];
            // Measured drag term dk, corrected by ks for the relative drag change from c0, times
            // the polar's total force over its drag, in units of G0.
            return dk * (1 + ks * (c - c0) / c0) * Sqrt(flt[0] * flt[0] + c * c) / c / G0;
        }

        /// <summary>
        /// Sets TAL_NZ_A, the angle at which TalNzAt meets TAL_NZ_SET, after updating the lead
        /// factor, TAL_NZ_QPREV and TAL_NZ_NOW.
        /// </summary>
        void TalNzStep(double dm, double aRef, double sched, double mach, double el, double qa)
        {
            double fe = 1.0;
            // fe grows when dynamic pressure rose since the last step, scaled by TAL_NZ_LEAD, with
            // elapsed time floored at 0.5; it needs a positive previous value, so the first step
            // uses 1.
            if (TAL_NZ_QPREV > 0 && qa > 0)
                fe = 1 + Max(0, qa - TAL_NZ_QPREV) / Max(el, 0.5) * TAL_NZ_LEAD / qa;
            TAL_NZ_QPREV = qa; W("TAL_NZ_QPREV");
            var ks = AmSlopeK(mach);
            var bkRef = Polar(aRef, mach);
            var c0 = bkRef[1];
            var dk = dm * fe;
            // TAL_NZ_NOW is the same quantity at the reference angle with no slope correction.
            TAL_NZ_NOW = dk * Sqrt(bkRef[0] * bkRef[0] + c0 * c0) / c0 / G0; W("TAL_NZ_NOW");
            // Search between sched - TAL_NZ_DA and sched + AM_LIM; a high end at or under
            // TAL_NZ_SET is taken, as is a low end at or above it.
            double loa = sched - TAL_NZ_DA, hia = sched + AM_LIM;
            if (TalNzAt(hia, mach, dk, ks, c0) <= TAL_NZ_SET) { TAL_NZ_A = hia; W("TAL_NZ_A"); return; }
            if (TalNzAt(loa, mach, dk, ks, c0) >= TAL_NZ_SET) { TAL_NZ_A = loa; W("TAL_NZ_A"); return; }
            // Bisection treats the value as rising with angle, halving the bracket TAL_NZ_ITER
            // times and taking its middle.
            for (double itN = 0; itN < TAL_NZ_ITER; itN += 1)
            {
                var mid = 0.5 * (loa + hia);
                if (TalNzAt(mid, mach, dk, ks, c0) > TAL_NZ_SET) hia = mid;
                else loa = mid;
            }
            TAL_NZ_A = 0.5 * (loa + hia); W("TAL_NZ_A");
        }

        // ------------------------------------------------------------ main work
        public double Run(Vector3d rv, Vector3d vv, double tgtLat, double tgtLng,
            double tRot, double dt, double dMeas, double aoaNow, double fdN,
            double nowT, double nowT2, double pres)
        {
            // Clocks and pressure are stored for the helpers; a negative dt asks for a step
            // derived from the clock.
            now = nowT; now2 = nowT2; ps = pres;
            double dtArg = dt;
            double dtc;
            if (dtArg < 0)
            {
                double tNow = now;
                // First tick (GS_TLAST negative) uses 0.05; later ticks use the clock difference,
                // and both clamp to [0.001, GS_DT_MAX].
                dtc = GS_TLAST < 0 ? 0.05 : tNow - GS_TLAST;
                GS_TLAST = tNow; W("EPR_GS_TLAST");
                if (dtc > GS_DT_MAX) dtc = GS_DT_MAX;
                if (dtc < 0.001) dtc = 0.001;
            }
            else dtc = dtArg;
            GS_DT = dtc; W("EPR_GS_DT");
            // Elapsed time since the last TAL angle step, reset when TalNzStep runs.
            if (tal) { TAL_NZ_EL += dtc; W("TAL_NZ_EL"); }

            // --- estimates from the live vectors --- //
            double ralt = rv.magnitude - R;
            // Speed relative to the rotating frame, used for every speed schedule below.
            var vw = vv - OmegaCross(rv);
            double vr = vw.magnitude;
            double rh = 0.0;
            // Density only below ATM; above it, or at speeds of 1 or less, the drag estimate stays
            // 0.
            if (ralt < ATM) rh = Rho(ralt);
            double am = 0.0;
            double cda = 0.0;
            if (rh > 0 && vr > 1.0)
            {
                am = MachFrom(ralt, vr, rh);
                double pmult = PrMult(rh * vr);
                // TAL uses its own schedule once the entry speed is latched, and -1 before that so
                // TAL_A0 applies.
                var aoaNom = tal ? TalAoA(vr, GS_STARTED ? TAL_VEH_VI : -1.0) : AoA(vr);
                // Estimated drag: CdaEntry times dynamic pressure 0.5 * rho * v^2 times PrMult of
                // rho * v.
                cda = CdaEntry(aoaNom, am, vr) * 0.5 * rh * vr * vr * pmult;
            }
            // Guidance starts on the first tick this estimate reaches GUID_DRAG_INIT; TAL runs
            // record speed and now2 on that tick.
            if (cda >= GUID_DRAG_INIT)
            {
                if (tal && !GS_STARTED) {
                    TAL_VEH_VI = vr; W("TAL_VEH_VI");
                    TAL_VEH_T = now2; W("TAL_VEH_T");
                }
                GS_STARTED = true; W("EPR_GS_STARTED");
            }

            // --- azimuth error: HAC-referenced when range extension is on --- //
            bool hac = FAM_ADD && HAC_ON;
            // Azimuth error to the HAC point with HAC referencing, else to the target.
            if (hac) GS_AZ = AzError(rv, vv, tRot, (double)HAC_LAT, (double)HAC_LNG);
            else GS_AZ = AzError(rv, vv, tRot, tgtLat, tgtLng);
            W("EPR_GS_AZ");

            // Bank magnitude before its sign is applied; PREENTRY_BANK unless the family guidance
            // below runs.
            double bank = (double)PREENTRY_BANK;
            // Family guidance runs only once started and with the family ready and valid.
            if (GS_STARTED && FAM_READY && FAM_OK)
            {
                var glv = ToGeoLive(rv);
                double glat = glv[0], glng = glv[1];
                double rngToGo = tal ? TalRngTo(glat, glng, tgtLat, tgtLng) : FamRngTo(glat, glng, tgtLat, tgtLng);
                // An error beyond 90 degrees means the heading is over 90 degrees off the bearing;
                // without HAC the range is then negated.
                GS_PAST = Abs(GS_AZ) > 90;
                W("EPR_GS_PAST");
                if (GS_PAST && !hac) rngToGo = -rngToGo;
                // Extension range, 0 unless FAM_ADD, is added after the sign change.
                rngToGo += FamExcess();
                GS_GLAT = glat; W("EPR_GS_GLAT");
                GS_GLNG = glng; W("EPR_GS_GLNG");
                GS_RNG = rngToGo; W("EPR_GS_RNG");
                GS_TROT = tRot; W("EPR_GS_TROT");
                // Range inverts to a family position, the servo moves it, and that position picks
                // the drag reference from column 2.
                var invRes = FamInvert(vr, rngToGo);
                double ustar = (double)invRes[0];
                string sat = (string)invRes[1];
                if (!tal && SAT_AM_ON)
                {
                    // Unclamped position for the SAT_AM ramp, from the same range.
                    SAT_AM_UX = FamInvertX(vr, rngToGo, ustar);
                    W("EPR_SAT_AM_UX");
                }
                GS_U_ST = ustar; W("EPR_GS_U_ST");
                double uu = FamServo(ustar, vr);
                GS_U = uu; W("EPR_GS_U");
                GS_SAT = sat; W("EPR_GS_SAT");
                double drefc = FamRef(vr, uu, 2);
                GS_DREF = drefc; W("EPR_GS_DREF");
                // Drag error: prefers the consumer's measurement.
                double dnow = cda;
                GS_DNOW = dnow; W("EPR_GS_DNOW");
                // A non-negative dMeas replaces the estimate; -1 in GS_DMEAS records that none was
                // given.
                if (dMeas >= 0)
                {
                    GS_DMEAS = dMeas; W("EPR_GS_DMEAS");
                    GS_DERR = dMeas - drefc; W("EPR_GS_DERR");
                }
                else
                {
                    GS_DMEAS = -1.0; W("EPR_GS_DMEAS");
                    GS_DERR = dnow - drefc; W("EPR_GS_DERR");
                }
                // -1 marks no angle command this tick; the block below may set one.
                GS_ACMD = -1.0; W("EPR_GS_ACMD");
                GS_DEQ = GS_DERR + drefc; W("EPR_GS_DEQ");
                // Angle handling needs the feature on, a positive measured angle and a positive
                // measured drag.
                if (AM_ON && aoaNow > 0 && dMeas > 0)
                {
                    // Angle modulation around the scheduled angle of attack.
                    double aoaT = tal ? TalAoA(vr, TAL_VEH_VI) : AoA(vr);
                    double aoaMax = aoaT + SAT_AM_MAX;
                    if (!tal && SAT_AM_ON)
                    {
                        // The SAT_AM offset raises the schedule angle; with SAT_AM_DREF the drag
                        // reference scales by the drag ratio between the raised and base angles.
                        double rampS = SatAmStep(SatAmTarget(SAT_AM_UX, vr), dtc);
                        if (rampS != 0.0)
                        {
                            if (SAT_AM_DREF)
                            {
                                GS_DREF = GS_DREF * Cda(aoaT + rampS, am) / Cda(aoaT, am);
                                W("EPR_GS_DREF");
                            }
                            aoaT += rampS;
                        }
                    }
                    double band = AmBand(vr);
                    double aoaM = aoaNow;
                    bool apdNext = true;
                    // With sync, fdN tags a sample frame: on a new tag the mean of the previous
                    // frame's angles becomes AM_AFD and the sums restart, and within a frame a
                    // positive hold is not recomputed.
                    if (AM_SYNC && fdN >= 0)
                    {
                        if (fdN != AM_FDN)
                        {
                            // With no samples yet, the current angle stands in for the mean.
                            AM_AFD = AM_AN > 0 ? AM_ASUM / AM_AN : aoaNow; W("EPR_AM_AFD");
                            AM_ASUM = 0.0; W("EPR_AM_ASUM");
                            AM_AN = 0.0; W("EPR_AM_AN");
                            AM_FDN = fdN; W("EPR_AM_FDN");
                        }
                        else if (AM_HOLD > 0) apdNext = false;
                        AM_ASUM += aoaNow; W("EPR_AM_ASUM");
                        AM_AN += 1.0; W("EPR_AM_AN");
                        // A positive frame mean replaces the measured angle as the base.
                        if (AM_AFD > 0) aoaM = AM_AFD;
                    }
                    double cdaHold = Cda(aoaM, am);
                    // Measured drag converted to the schedule angle by the polar drag ratio,
                    // raised to AM_DW outside TAL; its error against the reference replaces
                    // GS_DERR.
                    GS_DEQ = tal ? dMeas * Cda(aoaT, am) / cdaHold
                        : dMeas * Math.Pow(Cda(aoaT, am) / cdaHold, AM_DW);
                    W("EPR_GS_DEQ"); GS_DERR = GS_DEQ - GS_DREF; W("EPR_GS_DERR");
                    if (apdNext)
                    {
                        double aSgA = 0.0;
                        // The hold moves only when drag misses the reference by at least AM_DDMIN
                        // of it; the slope is a central difference over ±0.5 degrees times
                        // AmSlopeK.
                        if (Abs(dMeas - GS_DREF) >= AM_DDMIN * GS_DREF)
                        {
                            double dCda = (Cda(aoaM + 0.5, am) - Cda(aoaM - 0.5, am)) * AmSlopeK(am);
                            // Step is AM_G * drag * (reference / measured - 1) / slope, clipped to
                            // ±AM_LIM; e.g. drag 1, slope 0.05, reference 12, measured 10 and gain
                            // 1 give 4 degrees.
                            if (dCda > 0) aSgA = Max(-AM_LIM, Min(AM_LIM, AM_G * cdaHold * (GS_DREF / dMeas - 1.0) / dCda));
                        }
                        AM_HOLD = aoaM + aSgA; W("EPR_AM_HOLD");
                    }
                    // Command is the hold kept within the band around the schedule angle, capped
                    // at aoaMax under SAT_AM, then lagged.
                    double aCmd = Max(aoaT - band, Min(aoaT + band, AM_HOLD));
                    if (!tal && SAT_AM_ON) aCmd = Min(aoaMax, aCmd);
                    GS_ACMD = LagA(aCmd, dtc);
                    W("EPR_GS_ACMD");
                    if (tal && TAL_V4N_ON)
                    {
                        if (apdNext)
                        {
                            // Dynamic pressure goes in as qa; elapsed time restarts after each
                            // step.
                            TalNzStep(dMeas, aoaM, aoaT, am, TAL_NZ_EL, 0.5 * rh * vr * vr);
                            TAL_NZ_EL = 0.0; W("TAL_NZ_EL");
                        }
                        if (TAL_NZ_A > 0)
                        {
                            // The cap starts at TAL_NZ_A, then rises at most TAL_NZ_RATE per
                            // second toward it and drops to it at once; a command above the cap is
                            // lowered and counted.
                            TAL_NZ_CAP = TAL_NZ_CAP < 0 ? TAL_NZ_A
                                : Min(TAL_NZ_A, TAL_NZ_CAP + TAL_NZ_RATE * dtc);
                            W("TAL_NZ_CAP");
                            if (TAL_NZ_CAP < GS_ACMD) { GS_ACMD = TAL_NZ_CAP; W("EPR_GS_ACMD"); TAL_NZ_N += 1; W("TAL_NZ_N"); }
                        }
                    }
                }
                // --- the guidance elements --- //
                double ahdot = Vdot(vw, rv.normalized);
                double lagged = LagD(GS_DERR, dtc);
                // Outside TAL, below BANK_TAEM_SPEED with K3_LATE_POS, only a positive filtered
                // error feeds the gain.
                bool k3v = !tal && K3_LATE_POS && BANK_TAEM_SPEED > 0 && vr < BANK_TAEM_SPEED;
                double k3e = k3v ? Max(0, lagged) : lagged;
                // Outside TAL the vertical-rate gain varies with the filtered drag error, clamped
                // to [KH_MIN, KH_MAX].
                double kh = tal ? K_HDOT : Max(KH_MIN, Min(KH_MAX, K_HDOT + K3_HDOT * k3e));
                double hdotref = Max(-HDOT_MAX, Min(HDOT_MAX, kh * lagged));
                // Reference vertical rate is the family column 3 value plus the gain times the
                // filtered error, the latter clipped to ±HDOT_MAX.
                double tdoterr = FamRef(vr, uu, 3) + hdotref;
                var corrRaw = K_BANK_HDOT * (ahdot - tdoterr);
                // Bank correction is K_BANK_HDOT times the vertical-rate error, clipped to
                // ±TRK_MAX.
                double corr = Max(-TRK_MAX, Min(TRK_MAX, corrRaw));
                GS_CORR = corr; W("EPR_GS_CORR");
                // The TAL gate drops a negative correction while the unclamped rate term is past
                // -HDOT_MAX.
                if (tal && TAL_HDOT_GATE && corr < 0 && K_HDOT * lagged < -HDOT_MAX) { GS_CORR = 0.0; W("EPR_GS_CORR"); }
                GS_ROLLREF = FamRoll(vr, uu); W("EPR_GS_ROLLREF");
                double bank_max = tal ? (TAL_V4N_ON ? BANK_MAX_ABORT : BANK_MAX) : BANK_MAX;
                // The flare and TAEM shaping applies to the reference here only outside TAL with
                // BANK_TAEM_REF and FAM_ADD.
                double bankRef = !tal && BANK_TAEM_REF && FAM_ADD ? BankWithFlare(GS_ROLLREF, vr) : GS_ROLLREF;
                // Bank magnitude clamps to [BANK_MIN, bank_max]; TAL with TAL_V4N_ON uses
                // BANK_MAX_ABORT.
                bank = Max(BANK_MIN, Min(bank_max, bankRef + GS_CORR));
            }
            else
            {
                // Without family guidance these outputs reset, so stale values are not published.
                GS_ROLLREF = 0.0; W("EPR_GS_ROLLREF");
                GS_DREF = 0.0; W("EPR_GS_DREF");
                GS_DERR = 0.0; W("EPR_GS_DERR");
                GS_ACMD = -1.0; W("EPR_GS_ACMD");
                GS_DEQ = 0.0; W("EPR_GS_DEQ");
            }

            // --- reversal handling: deadband hysteresis + rate-bounded slew --- //
            if (GS_SIGN == 0) { GS_SIGN = GS_AZ >= 0 ? 1 : -1; W("EPR_GS_SIGN"); }
            bool firstDb = false;
            // The first deadband applies until the first reversal is counted.
            if (GS_REV == 0) firstDb = true;
            double dbAz = AzDeadband(am, firstDb);
            double sgnNow = GS_SIGN;
            // Hysteresis: the sign changes only when the error passes outside the band; e.g. band
            // 10 and sign +1 keep +1 at error -8, while -12 flips to -1 and counts a reversal.
            if (GS_AZ > dbAz) sgnNow = 1;
            else if (GS_AZ < -dbAz) sgnNow = -1;
            if (sgnNow != GS_SIGN)
            {
                GS_REV += 1; W("EPR_GS_REV");
                GS_SIGN = sgnNow; W("EPR_GS_SIGN");
                GS_REVERSING = true; W("EPR_GS_REVERSING");
            }
            double bankSgn = GS_SIGN * bank;
            // Once started and past the drag start level, the magnitude is floored by MinBank when
            // the commanded side matches the error's sign.
            if (USE_MIN_BANK && GS_STARTED && GS_SIGN * GS_AZ > 0 && cda >= GUID_DRAG_INIT)
            {
                double bkm = MinBank(am, GS_AZ);
                if (Abs(bankSgn) < bkm) bankSgn = GS_SIGN * bkm;
            }
            if (vr <= BANK_STOP_SPEED) bankSgn = 0.0;
            // The slew starts from the last published bank and rate.
            var slewed = BankSlew(GS_BANK, bankSgn, GS_RATE, dtc);
            GS_BANK = slewed[0]; W("EPR_GS_BANK");
            // A reversal ends when the slewed bank is within GS_REV_TOL of the target.
            if (GS_REVERSING && Abs(slewed[0] - bankSgn) <= GS_REV_TOL)
            {
                GS_REVERSING = false; W("EPR_GS_REVERSING");
            }
            GS_RATE = slewed[1]; W("EPR_GS_RATE");
            double outSgn = 1.0;
            if (GS_BANK < 0) outSgn = -1.0;
            // The output keeps the slewed bank's sign, with flare and stop shaping on its
            // magnitude; the TAEM ramp is skipped here only outside TAL with BANK_TAEM_REF, where
            // the reference above may carry it.
            return outSgn * BankWithFlare(GS_BANK, vr, tal || !BANK_TAEM_REF);
        }
    }
}
