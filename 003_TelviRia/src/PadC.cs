/*
 * Loads pad and guidance constants from a KLex kernel, where each value sits under a global named
 * ASC_ plus the field name. The constructor always fills FtsConsts by reflection and loads the
 * shared values. It loads the S1P, ETAL, ARD and BGL groups only when their flags ask, so the
 * other groups stay null, zero or false. SetPeg copies PEG constants into Peg's static fields, and
 * Site reads one TAL site from its own kernel.
 */
using System.Collections.Generic;

namespace TelviRia
{
    // Pad constants, read from the ASC_* globals of the constants kernel.
    public class PadC
    {
        /// <summary>
        /// The constructor fills this by reflection, so any public non-const double field added to
        /// FtsConsts needs a matching ASC_ global or construction throws.
        /// </summary>
        public FtsConsts F = new FtsConsts();

        /// <summary>
        /// These are loaded for every pad, whatever the flags.
        /// </summary>
        public double R, MU, J2, R_J2, PL_TO_KSP, ARD_W, KMAX_ABORT;
        public double ARD_MDO, ARD_DT, ARD_NEVER;

        // base S1P atm + veh (ETL/ARD)
        public double[][] S1P_SRB_C, S1P_SRB_I, S1P_SS_I;
        public double S1P_SRB_MD, S1P_SRB_CAP, S1P_NSRB, S1P_AREF, S1P_ATM_PER_PA;
        /// <summary>
        /// S1P_ATM is flat triples on a 500-unit height grid, S1P_CDM is flat x,y pairs, and S1P_B
        /// holds the eight separation offsets that Sep reads.
        /// </summary>
        public double[] S1P_CDM, S1P_ATM, S1P_B;
        /// <summary>
        /// PPOLY is the shared breakpoint list for THET and PSI; QPOLY thresholds map to THROT by
        /// index, and only the first four are used.
        /// </summary>
        public double[] PPOLY, THET, PSI, QPOLY, THROT;
        public double T_CNS_PITCH_RATE, THETC_DOT_NOM_RAD, SSSL, DSSA, ALTSS;

        // TAL
        public List<string> TAL_SITES = new List<string>();
        public double ETAL_HF, ETAL_HI, ETAL_TOL, ETAL_SEED_DT, ETAL_DT;
        public double TAL_OMS_DELAY, TAL_DUMP;
        public bool ETAL_SEED_ON;

        public double ARD_NBIS, ARD_NBIS_NEAR, ARD_NEAR, ARD_JDT, ARD_JDT1, ARD_NEVER_Q, ARD_PE_IT;
        public bool ARD_COARSE, ARD_RANK_ON;
        public KLex ARD_PE_SD, ARD_PE_B, ARD_PE_TB;

        // --- BGL (BGL pad load only; null otherwise) ---
        public List<object> BGL_SITES, BGL_FP;
        public double[] BGL_REL, BGL_HB_N, BGL_MG, BGL_YAWS;
        public double[][] BGL_MT;
        public double BGL_MXK, BGL_MU, BGL_HB0, BGL_HB1, BGL_PUSH, BGL_RELPUSH, BGL_VIPUSH;
        public double BGL_RKM, BGL_RAD, BGL_NONE, BGL_Y20_PREF, BGL_V2;
        public double CNT_DCO, CNT_HDOT_MODE1, CNT_VI_MIN_DROOP;
        public bool BGL_HOLD, BGL_OUTER;
        public bool CNT_LATE_M2; public double BGL_PUSH2, CNT_LATE_M2_VI;
        public CntHold.K HOLD;   // built only when HOLD

        static double[][] Rows(List<object> l, string what)
        {
            // Each row must be a list; the exception names the table and the row index.
            var a = new double[l.Count][];
            for (int i = 0; i < l.Count; i++)
            {
                var rr = l[i] as List<object>;
                if (rr == null) throw new System.InvalidCastException(what + " row " + i + " is not a list");
                a[i] = KLex.Dbl(rr, what);
            }
            return a;
        }

        // Every value is one global: ASC_<FieldName>. A missing FtsConsts global
        // is a KeyNotFoundException at load.
        public PadC(KLex c, bool etl, bool ard, bool bgl)
        {
            foreach (var f in typeof(FtsConsts).GetFields())
            {
                // Constants and non-double fields are skipped here; the array fields are set by
                // name just below.
                if (f.IsLiteral || f.FieldType != typeof(double)) continue;
                var g = "ASC_" + f.Name;
                if (!c.Has(g)) throw new KeyNotFoundException(g + " missing");
                f.SetValue(F, c.D(g));
            }
            F.LNRHO = c.DA("ASC_ARD_LNRHO"); F.AS = c.DA("ASC_ARD_AS"); F.CDM = c.DA("ASC_ARD_CDM");
            F.RTLS_A_MECO = c.DA("ASC_RTLS_A_MECO"); F.RTLS_THETA_PPD0 = c.D("ASC_RTLS_THETA_PPD0");

            // R is read before the BGL block because the hold law is built with it.
            R = c.D("ASC_R"); MU = c.D("ASC_MU"); J2 = c.D("ASC_J2"); R_J2 = c.D("ASC_R_J2");
            PL_TO_KSP = c.D("ASC_PL_TO_KSP"); ARD_W = c.D("ASC_ARD_W"); KMAX_ABORT = c.D("ASC_KMAX_ABORT");
            ARD_MDO = c.D("ASC_ARD_MDO"); ARD_DT = c.D("ASC_ARD_DT"); ARD_NEVER = c.D("ASC_ARD_NEVER");
            TAL_OMS_DELAY = c.D("ASC_TAL_OMS_DELAY"); TAL_DUMP = c.D("ASC_TAL_DUMP");
            foreach (object o in c.A("ASC_TAL_SITES")) TAL_SITES.Add((string)o);

            // Both ETL and ARD run the S1P propagation, so either flag loads its tables.
            if (etl || ard)
            {
                S1P_SRB_C = Rows(c.A("ASC_S1P_SRB_C"), "SRB_C"); S1P_SRB_I = Rows(c.A("ASC_S1P_SRB_I"), "SRB_I");
                S1P_SS_I = Rows(c.A("ASC_S1P_SS_I"), "SS_I"); S1P_SRB_MD = c.D("ASC_S1P_SRB_MD");
                S1P_SRB_CAP = c.D("ASC_S1P_SRB_CAP"); S1P_NSRB = c.D("ASC_S1P_NSRB");
                S1P_AREF = c.D("ASC_S1P_AREF"); S1P_ATM_PER_PA = c.D("ASC_S1P_ATM_PER_PA");
                S1P_CDM = c.DA("ASC_S1P_CDM"); S1P_ATM = c.DA("ASC_S1P_ATM"); S1P_B = c.DA("ASC_S1P_B");
                PPOLY = c.DA("ASC_PPOLY"); THET = c.DA("ASC_THET"); PSI = c.DA("ASC_PSI");
                QPOLY = c.DA("ASC_QPOLY"); THROT = c.DA("ASC_THROT");
                T_CNS_PITCH_RATE = c.D("ASC_T_CNS_PITCH_RATE"); THETC_DOT_NOM_RAD = c.D("ASC_THETC_DOT_NOM_RAD");
                SSSL = c.D("ASC_SSSL"); DSSA = c.D("ASC_DSSA"); ALTSS = c.D("ASC_ALTSS");
            }
            if (etl)
            {
                ETAL_HF = c.D("ASC_ETAL_HF"); ETAL_HI = c.D("ASC_ETAL_HI"); ETAL_TOL = c.D("ASC_ETAL_TOL");
                ETAL_SEED_ON = c.B("ASC_ETAL_SEED_ON"); ETAL_SEED_DT = c.D("ASC_ETAL_SEED_DT"); ETAL_DT = c.D("ASC_ETAL_DT");
            }
            if (ard)
            {
                ARD_NBIS = c.D("ASC_ARD_NBIS"); ARD_NBIS_NEAR = c.D("ASC_ARD_NBIS_NEAR"); ARD_NEAR = c.D("ASC_ARD_NEAR");
                ARD_JDT = c.D("ASC_ARD_JDT"); ARD_JDT1 = c.D("ASC_ARD_JDT1"); ARD_NEVER_Q = c.D("ASC_ARD_NEVER_Q");
                ARD_PE_IT = c.D("ASC_ARD_PE_IT"); ARD_COARSE = c.B("ASC_ARD_COARSE"); ARD_RANK_ON = c.B("ASC_ARD_RANK_ON");
                ARD_PE_SD = c.L("ASC_ARD_PE_SD"); ARD_PE_B = c.L("ASC_ARD_PE_B"); ARD_PE_TB = c.L("ASC_ARD_PE_TB");
            }
            if (bgl)
            {
                BGL_SITES = c.A("ASC_BGL_SITES"); BGL_FP = c.A("ASC_BGL_FP"); BGL_REL = c.DA("ASC_BGL_REL");
                // ASC_BGL_HB is two numbers followed by a list; if the third element is not a
                // list, the cast throws InvalidCastException.
                var hb = c.A("ASC_BGL_HB"); BGL_HB0=KLex.Num(hb[0],"HB"); BGL_HB1=KLex.Num(hb[1],"HB");
                BGL_HB_N = KLex.Dbl((List<object>)hb[2],"HB");
                BGL_MG = c.DA("ASC_BGL_MG"); BGL_MT = Rows(c.A("ASC_BGL_MT"), "MT"); BGL_YAWS = c.DA("ASC_BGL_YAWS");
                BGL_MXK = c.D("ASC_BGL_MXK"); BGL_MU = c.D("ASC_BGL_MU"); BGL_PUSH = c.D("ASC_BGL_PUSH");
                BGL_RELPUSH = c.D("ASC_BGL_RELPUSH"); BGL_VIPUSH = c.D("ASC_BGL_VIPUSH"); BGL_OUTER=c.B("ASC_BGL_OUTER");
                BGL_RKM = c.D("ASC_BGL_RKM"); BGL_RAD = c.D("ASC_BGL_RAD");
                BGL_NONE = c.D("ASC_BGL_NONE"); BGL_Y20_PREF = c.D("ASC_BGL_Y20_PREF"); BGL_V2 = c.D("ASC_BGL_V2");
                CNT_DCO = c.D("ASC_CNT_DCO"); CNT_HDOT_MODE1 = c.D("ASC_CNT_HDOT_MODE1");
                CNT_VI_MIN_DROOP = c.D("ASC_CNT_VI_MIN_DROOP");
                // optional hold law, late M=2
                if (c.Has("ASC_BGL_HOLD") && c.B("ASC_BGL_HOLD"))
                {
                    BGL_HOLD = true;
                    BGL_PUSH2 = c.D("ASC_BGL_PUSH2");
                    HOLD = new CntHold.K(c.DA("ASC_BGL_HOLD_K"), c.DA("ASC_CNT_LAW_K"), c.A("ASC_CNT_LAW_ENDS"), R);
                    CNT_LATE_M2 = c.B("ASC_CNT_LATE_M2");
                    CNT_LATE_M2_VI = c.D("ASC_CNT_LATE_M2_VI");
                }
            }
        }

        // PEG algorithm constants
        public static void SetPeg(KLex c)
        {
            // All eleven values are read before any assignment, so if any read throws, no Peg
            // field is changed.
            double pDTMAX = c.D("ASC_DTMAX");
            double pDTMIN = c.D("ASC_DTMIN");
            double pNSEG = c.D("ASC_NSEG");
            double pAL = c.D("ASC_AL");
            double pETB = c.D("ASC_ETB");
            double pKMISS = c.D("ASC_KMISS");
            double pRHOMAG = c.D("ASC_RHOMAG");
            double pPHIDOT_MAX = c.D("ASC_PHIDOT_MAX");
            double pRTLS_PHIDOT_MAX = c.D("ASC_RTLS_PHIDOT_MAX");
            double pEPSTGO = c.D("ASC_EPSTGO");
            double pDTRD = c.D("ASC_DTRD");

            Peg.DTMAX = pDTMAX;
            Peg.DTMIN = pDTMIN;
            Peg.NSEG = pNSEG;
            Peg.AL = pAL;
            Peg.ETB = pETB;
            Peg.KMISS = pKMISS;
            Peg.RHOMAG = pRHOMAG;
            Peg.PHIDOT_MAX = pPHIDOT_MAX;
            Peg.RTLS_PHIDOT_MAX = pRTLS_PHIDOT_MAX;
            Peg.EPSTGO = pEPSTGO;
            Peg.DTRD = pDTRD;
        }

        // TAL: loads one TAL site
        public static TalSite Site(KLex tl)
        {
            var S = new TalSite();
            // Reads short keys from the site's own kernel rather than ASC_ globals; the site
            // supplies every key.
            S.Ef = tl.V("ef"); S.W = tl.D("w"); S.A = tl.DA("A");
            S.VMIN = tl.D("VMIN"); S.VMAX = tl.D("VMAX"); S.CRMAX = tl.D("CRMAX");
            S.RDMAG = tl.D("RDMAG"); S.GAMD = tl.D("GAMD");
            return S;
        }
    }
}
