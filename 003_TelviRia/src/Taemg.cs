/*
 * Runs one guidance step per call on a state dictionary after loading every tuning constant by
 * reflection. taemg_init builds the per-run Lex tg, and taemg_cycle then takes it through a fixed
 * order: turn geometry from taemg_gtp, energy and reference values in taemg_comp, phase changes
 * and downmode choices in taemg_tran, then the load, speedbrake, bank and total-load commands.
 * Every stage reads and writes named entries of tg, so later stages use values set earlier in the
 * same cycle, and filters and counters carry over to the next cycle. Density, altitude corrections
 * and schedules come from cubic Hermite key tables and linear tables. taemg_grtls is a second
 * entry point that creates or refreshes tg and applies a crew downmode request.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace TelviRia {
    /// <summary>
    /// Each instance also keeps a cached table bracket (sqaLo), so every call on one instance
    /// shares that search state.
    /// </summary>
    public class Taemg {
    /// <summary>
    /// The constructor fills these fields from dictionary keys that match the field names exactly,
    /// so renaming a field changes which key it requires.
    /// </summary>
    public double TG_ALPHA_LIM_MAX; public double TG_CQG; public double TG_CSS_DEMAX; public double TG_CSS_KDEMLIN;
    public double TG_CSS_PKQ; public double TG_CSS_P_DB; public double TG_CSS_RHC_FULL; public double TG_CSS_R_DB;
    public double TG_CUBIC_C3; public double TG_CUBIC_C4; public double TG_D2R; public double TG_DALT_STEP;
    public double TG_DEL_H1; public double TG_DEL_H2; public double TG_DHOH1; public double TG_DHOH2;
    public double TG_DHOH3; public double TG_DM_AFTER_MAX; public double TG_DM_AFTER_MIN; public double TG_DM_FORCE_T;
    public double TG_DM_GAIN_MIN; public double TG_DM_PERSIST_CYC; public double TG_DM_STRT_STURN_MARGIN;
    public double TG_DM_T_HAC_MEP; public double TG_DM_T_HAC_STRT; public double TG_DNZCDL; public double TG_DNZCG;
    public double TG_DR2K; public double TG_DR3; public double TG_DR4; public double TG_DRFK;
    public double TG_DSBCM; public double TG_DSBDTG; public double TG_DSBIL; public double TG_DSBLIM; public double TG_DSBLLS;
    public double TG_DSBMAX; public double TG_DSBNOM; public double TG_DSBSUP; public double TG_DTG;
    public double TG_EDOTSBG; public double TG_EDSMGAN; public double TG_EMAX_DELTA; public double TG_EMEP_GAP_M;
    public double TG_EMIN_DELTA; public double TG_EMOH_C1; public double TG_EMOH_C2; public double TG_EN_HD_DB;
    public double TG_EN_KIN_MAX; public double TG_EN_SLOPE_FAR; public double TG_EOWSBG; public double TG_ESHFMX;
    public double TG_EST_BAND; public double TG_EST_LEAD_CAP; public double TG_EST_LEAD_K; public double TG_EST_LEAD_MAX;
    public double TG_EST_LEAD_T; public double TG_EST_T; public double TG_FT; public double TG_GAMMA_COEF1;
    public double TG_GAMMA_COEF2; public double TG_GDHLL; public double TG_GDHUL; public double TG_GDH_H_REF;
    public double TG_GEOM_SCALE; public double TG_GE_LL; public double TG_GE_UL; public double TG_GO;
    public double TG_GPHI; public double TG_GQB; public double TG_GQBD; public double TG_GR;
    public double TG_GRDOT; public double TG_GSBE; public double TG_GSBI; public double TG_GS_STEEP_DEG;
    public double TG_GY; public double TG_GYDOT; public double TG_HALI; public double TG_HBLEND;
    public double TG_HDREQG; public double TG_HGAINSB; public double TG_HMIN3; public double TG_H_HAC_MEP;
    public double TG_H_HAC_NEP; public double TG_H_REF1; public double TG_IPH_ACQ; public double TG_IPH_HDG;
    public double TG_IPH_PREFINAL; public double TG_IPH_STURN; public double TG_NMI; public double TG_NZL_ALPHA_RATE;
    public double TG_NZ_CMD_LIM; public double TG_NZ_QB_BAND; public double TG_NZ_ROLL_MAX; public double TG_NZ_TOTAL_LIM;
    public double TG_P2TRNC1; public double TG_PBGC; public double TG_PBHC; public double TG_PBRC;
    public double TG_PBRCQ; public double TG_PHAVGC; public double TG_PHAVGLL; public double TG_PHAVGS;
    public double TG_PHAVGUL; public double TG_PHI2C1; public double TG_PHI2C2; public double TG_PHILM0;
    public double TG_PHILM1; public double TG_PHILM2; public double TG_PHILM3; public double TG_PHILM4;
    public double TG_PHILMSUP; public double TG_PHILR1; public double TG_PHILR2; public double TG_PHILS;
    public double TG_PHIM; public double TG_PSHA3; public double TG_PSHA_MAX; public double TG_PSHA_UNWRAP_MIN;
    public double TG_PSOHAL; public double TG_PSRF; public double TG_PSSTRN; public double TG_QBARDL;
    public double TG_QBC1; public double TG_QBMN_G1; public double TG_QBMN_G2; public double TG_QBMN_M1;
    public double TG_QBMN_M2; public double TG_QBMN_SL1; public double TG_QBMN_WT1; public double TG_QBMN_WT2;
    public double TG_QBD_CDEQD; public double TG_QBD_CQDG; public double TG_QBC2; public double TG_QBRLL;
    public double TG_QBRML; public double TG_QBRUL; public double TG_QB_ERROR2; public double TG_R1;
    public double TG_R2; public double TG_R2MX; public double TG_RERRLM; public double TG_RFMN;
    public double TG_RFMX; public double TG_RFTC; public double TG_RMINST; public double TG_RMOH;
    public double TG_ROLL_ACCEL; public double TG_ROLL_RATE; public double TG_RTD; public double TG_SB_AOA_FALLBACK;
    public double TG_STN_NZ_DE; public double TG_STN_NZ_MAX; public double TG_STN_PHI_MAX; public double TG_STN_NZM_K;
    public double TG_STN_NZF_OFF; public double TG_STURN_DELTA; public double TG_TGGS; public double TG_X_AIM_BASE;
    public double TG_X_AIM_NOM; public double TG_YERRLM; public double TG_Y_RANGE1; public double TG_Y_RANGE2;
    public double TG_ZOOM_DPSAC_GATE; public double TG_ZOOM_ENERGY_M; public double TG_ZOOM_MACH_BAND; public double TG_ZOOM_MACH_MIN;
    public double TG_ZOOM_NZ; public double TG_ZOOM_QBAR_BAND; public double TG_ZOOM_QBAR_MIN; public double TG_ZOOM_TAPER_M;
    /// <summary>
    /// Bool fields are loaded with a plain (bool) cast, so their dictionary values must already be
    /// booleans.
    /// </summary>
    public double TG_ZOOM_TURN_RATIO; public bool TG_CSS_RATE_LIMITS; public bool TG_DM_MEP_SELECTABLE; public bool TG_EN_HD_FLOOR;
    public bool TG_HDG_CSS_OVERBANK; public bool TG_IS_SOLQ; public bool TG_ROLL_SLEW; public bool TG_SB_BLEND_ON;
    /// <summary>
    /// TG_DOWNMODE_POLICY is matched case-insensitively against "off", "alert", "force_mep",
    /// "force_strt" and "force_both"; any other value runs the automatic downmode ladder in
    /// taemg_dm_act.
    /// </summary>
    public bool TG_STN_NZ_SCHED; public string TG_DM_MSG_MEP; public string TG_DM_MSG_STRT; public string TG_DOWNMODE_POLICY;
    /// <summary>
    /// The five TG_CSS_* arrays are read by taemg_css_lin as [x0, y0, x1, y1]. TG_DALT_DH holds
    /// values at even TG_DALT_STEP spacing from zero. TG_FIG317_MEP needs two rows of two values,
    /// and TG_FIG317_STRT needs rows of [psha, value] in ascending psha.
    /// </summary>
    public double[] TG_CSS_P_GAIN; public double[] TG_CSS_R_DMAX; public double[] TG_CSS_R_GAIN; public double[] TG_CSS_R_KL;
    public double[] TG_CSS_R_KP; public double[] TG_DALT_DH; public double[][] TG_FIG317_MEP; public double[][] TG_FIG317_STRT;
    /// <summary>
    /// The SQA_* matrices are key tables whose rows are [x, y, incoming slope, outgoing slope],
    /// sorted by ascending x, as read by sqa_curve and sqaAt.
    /// </summary>
    public double SQA_R_GAS; public double SQA_MOLAR; public double SQA_ATM_TOP; public double SQA_LAT_NOMINAL;
    public double SQA_DAY_NOMINAL; public double SQA_AXBIAS_MEAN; public double[][] SQA_PRESS; public double[][] SQA_TEMP;
    public double[][] SQA_TSUN; public double[][] SQA_LATBIAS; public double[][] SQA_LATSUN; public double[][] SQA_AXMULT;
    /// <summary>
    /// These are derived in the constructor, not loaded. tgDsbMax has neither prefix, so the
    /// loading loop never sees it.
    /// </summary>
    public double TG_X_AIM; public double TG_XALI_X; public double TG_R2MAX; public double tgDsbMax;
    public double SQA_TOFF_NOM; public bool SQA_ONE_T;

    /// <summary>
    /// These trig helpers take angles in degrees, and the inverse functions return degrees, so
    /// every angle in this class is in degrees.
    /// </summary>
    private static double SIN(double d) { return Math.Sin(d*Math.PI/180); }
    private static double COS(double d) { return Math.Cos(d*Math.PI/180); }
    private static double TAN(double d) { return Math.Tan(d*Math.PI/180); }
    private static double ARCTAN2(double y, double x) { return Math.Atan2(y,x)*180/Math.PI; }
    private static double ARCCOS(double x) { return Math.Acos(x)*180/Math.PI; }
    private static double MIN(double a, double b) { return Math.Min(a,b); }
    private static double MAX(double a, double b) { return Math.Max(a,b); }
    private static double ABS(double a) { return Math.Abs(a); }
    private static double SQRT(double a) { return Math.Sqrt(a); }
    private static double POW(double a, double b) { return Math.Pow(a,b); }
    /// <summary>
    /// Ordinal, case-insensitive comparison: "MEP" matches "mep".
    /// </summary>
    private static bool EQ(string a, string b) { return string.Equals(a,b,System.StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Math.Round uses round-half-to-even by default, so 2.5 gives "2" and 3.5 gives "4". Invariant
    /// culture keeps the digits free of locale formatting.
    /// </summary>
    private static string ROUNDS(double x) {
        double r = Math.Round(x);
        return ((long)r).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fails fast: any missing constant throws before the instance can be used. Lists must arrive
    /// as List&lt;object&gt;, and matrices as lists of such lists.
    /// </summary>
    public Taemg(Dictionary<string,object> c) {
        foreach (FieldInfo fi in typeof(Taemg).GetFields(BindingFlags.Public | BindingFlags.Instance)) {
            if (fi.Name.StartsWith("TG_") || fi.Name.StartsWith("SQA_")) {
                // These five are computed after the loop, so the dictionary is not required to
                // contain them.
                if (fi.Name == "TG_X_AIM" || fi.Name == "TG_XALI_X" || fi.Name == "TG_R2MAX" || fi.Name == "SQA_TOFF_NOM" || fi.Name == "SQA_ONE_T") continue;
                if (!c.ContainsKey(fi.Name)) throw new KeyNotFoundException("constant "+fi.Name+" not in the files");
                object v = c[fi.Name];
                // Numbers go through Lex.Num rather than a cast, so the stored object need not
                // already be a double.
                if (fi.FieldType == typeof(double)) fi.SetValue(this, Lex.Num(v));
                else if (fi.FieldType == typeof(bool)) fi.SetValue(this, (bool)v);
                else if (fi.FieldType == typeof(string)) fi.SetValue(this, (string)v);
                else if (fi.FieldType == typeof(double[])) fi.SetValue(this, Arr(v));
                else if (fi.FieldType == typeof(double[][])) {
                    // Each row is converted on its own, so the rows of one matrix may have
                    // different lengths.
                    List<object> rows = (List<object>)v;
                    double[][] m = new double[rows.Count][];
                    for (int i = 0; i < rows.Count; i++) m[i] = Arr(rows[i]);
                    fi.SetValue(this, m);
                } else if (fi.FieldType == typeof(Lex)) fi.SetValue(this, (Lex)v);
            }
        }
        // The order matters here. TG_XALI_X and TG_R2MAX both read TG_X_AIM, so it must be set
        // first.
        TG_X_AIM = TG_X_AIM_NOM;
        TG_XALI_X = TG_X_AIM - TG_HALI/TG_TGGS;
        TG_R2MAX = 130000*TG_FT + (TG_X_AIM_BASE - TG_X_AIM);
        tgDsbMax = TG_DSBMAX;
        // This needs SQA_LATBIAS, SQA_LATSUN and SQA_AXMULT already loaded. SQA_TOFF_NOM must be
        // set before any density call, because both temperature paths scale SQA_TSUN by it.
        SQA_TOFF_NOM = sqa_temperature_offset(SQA_LAT_NOMINAL, SQA_DAY_NOMINAL);
        // This decides once whether sqa_density can use the shared-bracket path.
        SQA_ONE_T = sqaOneT();
    }

    /// <summary>
    /// Converts one List&lt;object&gt; into a double array, element by element, through Lex.Num.
    /// </summary>
    private static double[] Arr(object v) { List<object> L=(List<object>)v; double[] a=new double[L.Count];
        for (int i=0;i<L.Count;i++) a[i]=Lex.Num(L[i]); return a; }

    /// <summary>
    /// Returns the first or last y outside the key range. Inside, a binary search finds the
    /// bracket, and the cubic Hermite segment between its two keys is evaluated using the left
    /// key's outgoing slope and the right key's incoming slope.
    /// </summary>
    private static double sqa_curve(double[][] keys, double x) { // Hermite curve sampler
        int n = keys.Length;
        if (x <= keys[0][0])     return keys[0][1];
        if (x >= keys[n-1][0])   return keys[n-1][1];
        // Loop invariant: keys[lo][0] <= x < keys[hi][0]. It narrows until the two keys are
        // adjacent, which takes O(log n) steps.
        int lo = 0, hi = n - 1;
        while (hi - lo > 1) { int mid = (lo + hi) / 2;
            if (keys[mid][0] <= x) lo = mid; else hi = mid; }
        double x0 = keys[lo][0], y0 = keys[lo][1], oT = keys[lo][3];
        double x1 = keys[hi][0], y1 = keys[hi][1], iT = keys[hi][2];
        // Hermite basis in the fraction t from 0 to 1. At t=0.5 the result is 0.5*y0 + 0.5*y1 +
        // 0.125*dx*(oT - iT). Two keys with the same x would make dx zero, but the end checks
        // above catch x at or beyond the table ends.
        double dx = x1 - x0, t = (x - x0) / dx, t2 = t * t, t3 = t2 * t;
        return (2*t3 - 3*t2 + 1)*y0 + (t3 - 2*t2 + t)*dx*oT + (-2*t3 + 3*t2)*y1 + (t3 - t2)*dx*iT;
    }

    /// <summary>
    /// Sums three curves of |lat|: the bias, the lat-sun term scaled linearly by day, and the axial
    /// multiplier scaled by SQA_AXBIAS_MEAN. Northern and southern latitudes therefore give equal
    /// offsets.
    /// </summary>
    private double sqa_temperature_offset(double lat, double day) {
        double absLat = ABS(lat), axialBias = SQA_AXBIAS_MEAN;
        return sqa_curve(SQA_LATBIAS, absLat)
             + sqa_curve(SQA_LATSUN,  absLat) * day
             + axialBias * sqa_curve(SQA_AXMULT, absLat);
    }
    /// <summary>
    /// Returns zero at or above SQA_ATM_TOP; below it, the table value is scaled by 1000.
    /// </summary>
    private double sqa_pressure(double h) {
        if (h >= SQA_ATM_TOP) return 0;
        return sqa_curve(SQA_PRESS, h) * 1000;
    }
    /// <summary>
    /// The base temperature curve plus the sun curve weighted by the nominal offset computed in the
    /// constructor.
    /// </summary>
    private double sqa_temperature(double h) {
        return sqa_curve(SQA_TEMP, h) + sqa_curve(SQA_TSUN, h) * SQA_TOFF_NOM;
    }
    /// <summary>
    /// True only when the pressure, temperature and sun tables have the same length (at least two)
    /// and exactly equal x in every row, so one bracket index is valid for all three.
    /// </summary>
    private bool sqaOneT() {
        int n = SQA_PRESS.Length;
        if (n < 2 || SQA_TEMP.Length != n || SQA_TSUN.Length != n) return false;
        for (int i=0; i<n; i++) if (SQA_TEMP[i][0] != SQA_PRESS[i][0] || SQA_TSUN[i][0] != SQA_PRESS[i][0]) return false;
        return true;
    }
    /// <summary>
    /// Last bracket found by sqaBr. It stays within [0, n-2], so sqaLo+1 is a valid row.
    /// </summary>
    private int sqaLo = 0;
    /// <summary>
    /// Returns -1 below the first key and n-1 at or above the last, which sqaAt turns into end
    /// values. Otherwise it returns i with x in [x_i, x_{i+1}).
    /// </summary>
    private int sqaBr(double x) {
        int n = SQA_PRESS.Length;
        if (x <= SQA_PRESS[0][0]) return -1;
        if (x >= SQA_PRESS[n-1][0]) return n-1;
        // Fast path: if x is still in the cached interval, the search is skipped. Slowly changing
        // heights from cycle to cycle usually hit it.
        if (SQA_PRESS[sqaLo][0] <= x && x < SQA_PRESS[sqaLo+1][0]) return sqaLo;
        int lo = 0, hi = n - 1;
        while (hi - lo > 1) { int mid = (lo + hi) / 2;
            if (SQA_PRESS[mid][0] <= x) lo = mid; else hi = mid; }
        sqaLo = lo;
        return lo;
    }
    /// <summary>
    /// The same Hermite segment as sqa_curve, but for a bracket index already found, so the three
    /// tables can share one search.
    /// </summary>
    private static double sqaAt(double[][] keys, int b, double x) {
        if (b < 0) return keys[0][1];
        if (b >= keys.Length - 1) return keys[keys.Length-1][1];
        double x0 = keys[b][0], y0 = keys[b][1], oT = keys[b][3];
        double x1 = keys[b+1][0], y1 = keys[b+1][1], iT = keys[b+1][2];
        double dx = x1 - x0, t = (x - x0) / dx, t2 = t * t, t3 = t2 * t;
        return (2*t3 - 3*t2 + 1)*y0 + (t3 - 2*t2 + t)*dx*oT + (-2*t3 + 3*t2)*y1 + (t3 - t2)*dx*iT;
    }
    /// <summary>
    /// Computes p*SQA_MOLAR/(SQA_R_GAS*T) and returns zero whenever the temperature is zero or
    /// below. This avoids dividing by a non-positive temperature.
    /// </summary>
    public double sqa_density(double h) { // One-T: share the bracket search
        // When the tables do not share x values, each curve does its own search.
        if (!SQA_ONE_T) { double T = sqa_temperature(h); if (T <= 0) return 0;
            return sqa_pressure(h) * SQA_MOLAR / (SQA_R_GAS * T); }
        int b = sqaBr(h);
        double T1 = sqaAt(SQA_TEMP, b, h) + sqaAt(SQA_TSUN, b, h) * SQA_TOFF_NOM;
        if (T1 <= 0) return 0;
        // This is the same top-of-table cutoff as sqa_pressure, so both paths agree on where
        // pressure is zero.
        double p = 0; if (h < SQA_ATM_TOP) p = sqaAt(SQA_PRESS, b, h) * 1000;
        return p * SQA_MOLAR / (SQA_R_GAS * T1);
    }

    /// <summary>
    /// Median of three, which is symmetric in all three arguments. Used as a clamp it works with
    /// the bounds in either order: midval(5,0,3) gives MAX(0, MIN(5,3)) = 3, and midval(5,3,0) also
    /// gives 3.
    /// </summary>
    public static double taemg_midval(double a, double b, double c) {
        return MAX(MIN(a,b), MIN(MAX(a,b),c));
    }
    /// <summary>
    /// Reports which side a clamp would bind on: -1 below, +1 above, 0 inside. The bounds are
    /// sorted first, so their order does not matter.
    /// </summary>
    private static int taemg_bind_of(double x, double lo, double hi) { // sign of the clamp
        double l=MIN(lo,hi), h=MAX(lo,hi);
        if (x<l) return -1; if (x>h) return 1; return 0;
    }

    /// <summary>
    /// Wraps an angle into (-180, 180]: 190 becomes -170, and -180 becomes 180. The loops also
    /// handle values several turns out.
    /// </summary>
    public static double taemg_norm180(double x) {
        while (x>180)  x -= 360;
        while (x<=-180) x += 360;
        return x;
    }

    /// <summary>
    /// Reference height in three pieces of drpred: a line of slope TG_TGGS at or below zero, a
    /// cubic from zero up to TG_PBRC, and a line of slope TG_PBGC through TG_PBHC beyond that.
    /// </summary>
    private double taemg_href_jnsq(double drpred) {
        if (drpred <= 0.0) return TG_HALI + TG_TGGS*drpred;
        if (drpred >= TG_PBRC) return TG_PBHC + TG_PBGC*(drpred - TG_PBRC);
        return TG_HALI + (TG_TGGS + (TG_CUBIC_C3 + drpred*TG_CUBIC_C4)*drpred)*drpred;
    }
    /// <summary>
    /// Slope of the profile above: the cubic's derivative TG_TGGS + 2*C3*d + 3*C4*d², held between
    /// TG_PBGC and TG_TGGS so the middle slope never leaves the range spanned by the two end
    /// slopes.
    /// </summary>
    private double taemg_dhdrrf_jnsq(double drpred) {
        if (drpred <= 0.0) return TG_TGGS;
        if (drpred >= TG_PBRC) return TG_PBGC;
        return taemg_midval(TG_TGGS + drpred*(2*TG_CUBIC_C3 + 3*TG_CUBIC_C4*drpred), TG_PBGC, TG_TGGS);
    }
    /// <summary>
    /// Linear interpolation in an evenly spaced table. For example, with step 1000 and h = 2500, i
    /// = 2 and f = 0.5, so dh is the mean of entries 2 and 3. Outside the table, dh takes the end
    /// value and slope is zero.
    /// </summary>
    private void taemg_dalt_dh(double h, out double dh, out double slope) { // altitude correction table
        int n = TG_DALT_DH.Length;
        if (h <= 0)             { dh=TG_DALT_DH[0]; slope=0; return; }
        if (h >= TG_DALT_STEP*(n-1)) { dh=TG_DALT_DH[n-1]; slope=0; return; }
        // Floor gives the left row index. The upper check above ensures i+1 stays within the
        // table.
        int i = (int)Math.Floor(h/TG_DALT_STEP);
        double f = (h - TG_DALT_STEP*i)/TG_DALT_STEP;
        dh = TG_DALT_DH[i] + (TG_DALT_DH[i+1]-TG_DALT_DH[i])*f;
        slope = (TG_DALT_DH[i+1]-TG_DALT_DH[i])/TG_DALT_STEP;
    }
    /// <summary>
    /// With TG_IS_SOLQ set, the correction is looked up at the uncorrected height and subtracted
    /// from it.
    /// </summary>
    private double taemg_href(double drpred) {
        double h = taemg_href_jnsq(drpred);
        if (!TG_IS_SOLQ) return h;
        double dh,s; taemg_dalt_dh(h,out dh,out s);
        return h - dh;
    }
    /// <summary>
    /// Chain rule for h(r) - dh(h(r)): the slope is the uncorrected slope times (1 - table slope).
    /// It stays consistent with taemg_href only while the two share the same lookup height.
    /// </summary>
    private double taemg_dhdrrf(double drpred) {
        if (!TG_IS_SOLQ) return taemg_dhdrrf_jnsq(drpred);
        double dh,s; taemg_dalt_dh(taemg_href_jnsq(drpred),out dh,out s);
        return taemg_dhdrrf_jnsq(drpred) * (1 - s);
    }
    /// <summary>
    /// Past TG_PBRCQ it grows from TG_QBRLL with slope TG_QBC1, up to TG_QBRML. Before that it
    /// follows TG_QBRUL + TG_QBC2*drpred, held between TG_QBRLL and TG_QBRUL.
    /// </summary>
    private double taemg_qbref(double drpred) {
        if (drpred >= TG_PBRCQ) return taemg_midval(TG_QBRLL + TG_QBC1*(drpred-TG_PBRCQ), TG_QBRLL, TG_QBRML);
        return taemg_midval(TG_QBRUL + TG_QBC2*drpred, TG_QBRLL, TG_QBRUL);
    }
    /// <summary>
    /// Reference energy height: the reference height plus a kinetic term of qbref/(density*TG_GO),
    /// capped at TG_EN_KIN_MAX. Zero density, above the table or at non-positive temperature, takes
    /// the cap directly instead of dividing.
    /// </summary>
    private double taemg_en_of(double drpred) {
        double hRef = taemg_href(drpred);
        double rhoRf = sqa_density(hRef);
        if (rhoRf <= 0) return hRef + TG_EN_KIN_MAX;
        double qbrf = taemg_qbref(drpred);
        return hRef + MIN(qbrf / (rhoRf*TG_GO), TG_EN_KIN_MAX);
    }
    /// <summary>
    /// Central difference over drpred ± 200, so every call costs two full reference evaluations.
    /// </summary>
    private double taemg_en_slope(double drpred) {
        return (taemg_en_of(drpred+200) - taemg_en_of(drpred-200)) / 400;
    }
    /// <summary>
    /// Distance along x from TG_X_AIM back to where the glide line reaches the chosen height (NEP
    /// or MEP), using slope TG_TGGS.
    /// </summary>
    private double taemg_xhac_of(bool nep) {
        double hHac = nep ? TG_H_HAC_NEP : TG_H_HAC_MEP;
        return TG_X_AIM - hHac/TG_TGGS;
    }
    private double taemg_drpred_of(double rpred) { return rpred + TG_XALI_X; }
    /// <summary>
    /// Turn radius grows quadratically with turn angle: rf at psha 0, then rf + TG_R1*psha +
    /// r2*psha².
    /// </summary>
    private double taemg_rturn_of(double psha, double rf, double r2) {
        return rf + TG_R1*psha + r2*psha*psha;
    }
    /// <summary>
    /// This is the turn radius integrated over the turn angle: rf*p + R1*p²/2 + r2*p³/3, scaled by
    /// TG_D2R to turn the degree-based angle into a length along the arc, minus xhac.
    /// </summary>
    private double taemg_rpred2_of(double psha, double rf, double xhac, double r2) {
        double a = rf*psha + 0.5*TG_R1*psha*psha + (1.0/3.0)*r2*POW(psha,3);
        return a*TG_D2R - xhac;
    }

    /// <summary>
    /// Builds the turn geometry from st's x, y and psd. Its outputs are the circle centre offset,
    /// the distance to it, the tangent length, the remaining turn angle psha, the heading error
    /// dpsac and the predicted range. psha_prev carries the angle from the last cycle so it can be
    /// unwrapped past 180 degrees, and seed lets a fresh or reset state accept the unwrap.
    /// </summary>
    public Lex taemg_gtp(Lex st, double ysgn, double iphase, double rf, double psha_prev, bool nep, double r2, bool seed=true) {
        double xHac = taemg_xhac_of(nep);
        double xK = st.N("x"), yK = st.N("y");
        double dX = xHac - xK;
        double signy = yK >= 0 ? 1.0 : -1.0;

        // In phase 3, once close enough in x, there is no circle. The range becomes the straight
        // distance to the origin, and the turn entries are zeroed.
        if (iphase == 3 && dX < TG_DR4) { // inside radius: run straight along the line of position
            double rpred = SQRT(xK*xK + yK*yK), xcir = dX;
            Lex o = new Lex();
            o["rpred"]=rpred; o["dpsac"]=0.0; o["psha"]=0.0; o["rturn"]=rf;
            o["rcir"]=0.0; o["xcir"]=xcir; o["ycir"]=0.0; o["rtan"]=0.0;
            o["rpred2"]=rpred; o["xhac"]=xHac;
            return o;
        }

        // The circle centre sits rf to the side given by ysgn. ycir and dX form the vector from
        // the vehicle to that centre.
        double ycir = ysgn*rf - yK;
        double rcir = SQRT(dX*dX + ycir*ycir);
        double rturn = taemg_rturn_of(psha_prev, rf, r2);
        // rcir at or below the turn radius means the vehicle is on or inside the circle; the
        // tangent length is then set to zero to avoid a negative square root.
        double rtan = (rcir > rturn) ? SQRT(rcir*rcir - rturn*rturn) : 0;

        // The bearing to the centre minus the tangent angle, taken on the turn side, gives the
        // heading of the tangent line to the circle.
        double psha = ARCTAN2(ycir, dX) - ysgn*ARCTAN2(rturn, rtan);
        psha = taemg_norm180(psha);
        double pst = psha;
        // Heading error to the tangent, wrapped so a 350 degree difference becomes -10.
        double dpsac = taemg_norm180(psha - st.N("psd"));

        // This makes the angle positive in the turn direction and adds 360 when it wrapped. For
        // example, if psha_prev = 350 is above TG_PSHA_UNWRAP_MIN and the new value is 5, then 5 <
        // 350 - 180 and it becomes 365. With no usable previous angle, a negative angle or a side
        // that differs from the sign of y triggers the unwrap if seeding is allowed.
        double pshaPos = -psha*ysgn;
        bool unwrapOk = psha_prev > 0.0 && psha_prev <= TG_PSHA3;
        bool seedOk = seed || psha_prev > TG_PSHA_UNWRAP_MIN;
        if ((!unwrapOk && seedOk && (pshaPos < -1 || ysgn != signy)) ||
            (psha_prev > TG_PSHA_UNWRAP_MIN && pshaPos < psha_prev - 180)) {
            pshaPos += 360;
        }
        // Clamps to [0, TG_PSHA_MAX], after which the radius and range are recomputed at the
        // clamped angle.
        psha = taemg_midval(pshaPos, 0, TG_PSHA_MAX);

        rturn = taemg_rturn_of(psha, rf, r2);
        double rpred2 = taemg_rpred2_of(psha, rf, xHac, r2);

        // In phases below 2, the tangent length is replaced by a bank-turn estimate. Average bank
        // depends on Mach and gives radius rBank; the arc to null dpsac is added to the straight
        // leg left after that arc, and the leg is capped at the original tangent length.
        if (iphase < 2) {
            double mach = st.N("mach");
            double phavg = taemg_midval(TG_PHAVGC - TG_PHAVGS*mach, TG_PHAVGLL, TG_PHAVGUL);
            // Turn radius at the average bank: vh*surfv/(TG_GO*tan(phavg)).
            double rBank = st.N("vh")*st.N("surfv") / (TG_GO * TAN(phavg));
            double rBankf = rBank * ABS(dpsac*TG_D2R);
            double dHb = rBank*(1 - COS(dpsac));
            double dHn = rtan - rBank*ABS(SIN(dpsac));
            double dH = SQRT(dHb*dHb + dHn*dHn);
            if (dH > rtan) dH = rtan;
            rtan = rBankf + dH;
        }

        // "pst" keeps the wrapped angle before unwrapping and clamping, while "psha" is the value
        // later fed back as psha_prev.
        Lex out2 = new Lex();
        out2["rpred"] = rpred2 + rtan;
        out2["rpred2"] = rpred2;
        out2["rtan"] = rtan;
        out2["dpsac"] = dpsac;
        out2["psha"] = psha;
        out2["rturn"] = rturn;
        out2["rcir"] = rcir;
        out2["xcir"] = dX;
        out2["ycir"] = ycir;
        out2["xhac"] = xHac;
        out2["pst"] = pst;
        return out2;
    }
    /// <summary>
    /// A bank limit linear in Mach, floored at TG_PHILMSUP and then capped by the phase limit. The
    /// cap wins even when the phase limit is below the floor.
    /// </summary>
    private double taemg_philim_of(double mach, double phase_lim) {
        return MIN(MAX(TG_PHILMSUP + TG_PHILS*(mach - TG_PHIM), TG_PHILMSUP), phase_lim);
    }
    /// <summary>
    /// With TG_HDG_CSS_OVERBANK set and the phase equal to TG_IPH_HDG, the phase limit is used as
    /// it stands, without the Mach schedule.
    /// </summary>
    private double taemg_philim_cap(Lex tg, Lex st) {
        double cap = taemg_philim_of(st.N("mach"), tg.N("philim"));
        if (TG_HDG_CSS_OVERBANK && tg.N("iphase")==TG_IPH_HDG) cap = tg.N("philim");
        return cap;
    }
    /// <summary>
    /// "mep" interpolates linearly between two rows, with psha held between their angles. Any other
    /// value of which uses the STRT row table. The result is floored at zero and scaled by TG_NMI,
    /// TG_GEOM_SCALE and TG_EN_SLOPE_FAR.
    /// </summary>
    private double taemg_fig317_saving(double psha, string which) {
        double sav = 0.0;
        if (EQ(which,"mep")) {
            double lim = TG_FIG317_MEP[0][0], savLim = TG_FIG317_MEP[0][1];
            double pl  = TG_FIG317_MEP[1][0], savDown = TG_FIG317_MEP[1][1];
            // At pc = lim the result is savLim, and at pc = pl it is savDown. The two row angles
            // must differ, or the division has a zero denominator.
            double pc = taemg_midval(psha, MIN(lim,pl), MAX(lim,pl));
            sav = savDown + (savLim - savDown) * (lim - pc) / (lim - pl);
        } else { // strt: piecewise-linear across the rows
            double[][] c = TG_FIG317_STRT;
            int n = c.Length;
            if (psha <= c[0][0]) sav = c[0][1];
            else if (psha >= c[n-1][0]) sav = c[n-1][1];
            else {
                sav = c[n-1][1];
                // A linear scan takes the first segment that holds psha. The value set just before
                // the loop only applies if no segment matches.
                for (int i=0; i<n-1; i++) if (psha >= c[i][0] && psha <= c[i+1][0]) {
                    sav = c[i][1] + (c[i+1][1]-c[i][1])*(psha-c[i][0])/(c[i+1][0]-c[i][0]); break;
                }
            }
        }
        return MAX(sav, 0.0) * TG_NMI * TG_GEOM_SCALE * TG_EN_SLOPE_FAR;
    }

    /// <summary>
    /// Builds a fresh guidance state in the acquisition phase and pre-sets every entry the later
    /// stages read, so N, B and S lookups find them on the first cycle. phic0 and phic_rate0 seed
    /// the bank output and its slew rate.
    /// </summary>
    public Lex taemg_init(Lex st, double ysgn, double rf, double psha0, double phic0, double phic_rate0) {
        // The load filter starts at the measured value when one is present, and at zero otherwise.
        double qbarf = st.Has("qbar") ? st.N("qbar") : 0.0;
        Lex tg = new Lex();
        tg["iphase"]=(int)TG_IPH_ACQ; tg["tg_end"]=false; tg["itran"]=false; tg["ysgn"]=ysgn;
        tg["ysturn"]=0.0; tg["rf"]=rf; tg["r2"]=TG_R2;
        tg["philim"]=TG_PHILM1; tg["philimit"]=TG_PHILM1;
        tg["phic"]=0.0; tg["phic_at"]=phic0; tg["isr"]=0; tg["phic_dem"]=phic0; tg["phic_rate"]=phic_rate0; tg["css"]=""; tg["css_why"]="";
        tg["nzc"]=0.0; tg["dsbc"]=TG_DSBSUP; tg["dsbi"]=0.0; tg["qbarf"]=qbarf; tg["qbard"]=0.0; tg["qbd"]=0.0;
        // "first" makes the first taemg_comp zero the error derivative and lets taemg_gtp seed its
        // unwrap.
        tg["psha_prev"]=psha0; tg["first"]=true;
        tg["eow"]=0.0; tg["en"]=0.0; tg["en_of_dr"]=0.0; tg["es"]=0.0; tg["esturn"]=0.0; tg["est_live"]=0.0;
        tg["emep"]=0.0; tg["emax"]=0.0; tg["emin"]=0.0; tg["est"]=0.0;
        // sturn_peak starts very low so the first S-turn cycle's running maximum takes the current
        // error.
        tg["eowerror"]=0.0; tg["deowerr"]=0.0; tg["sturn_peak"]=-1e9; tg["had_sturn"]=false;
        tg["stn_nzf"]=TG_STN_NZF_OFF;
        tg["emoh"]=0.0; tg["ohalrt"]=false; tg["ohalrt_cue"]=false;
        tg["bind_en"]=0; tg["bind_qb"]=0; tg["bind_qmn"]=0; tg["bind_rate"]=0;
        tg["bind_cmd"]=0; tg["nz_roll_clamped"]=0; tg["alpha_lim_hi"]=TG_ALPHA_LIM_MAX; tg["en_xed"]=0;
        // fields referenced before being set
        tg["href"]=0.0; tg["herror"]=0.0; tg["hdref"]=0.0; tg["qbref"]=0.0;
        tg["philim_mach"]=TG_PHILMSUP;
        tg["rerrc"]=0.0; tg["rerrc_valid"]=false; tg["hac_fallback"]=false;
        tg["qberr"]=0.0; tg["drpred"]=0.0; tg["rpred"]=0.0;
        tg["mep"]=false; tg["alpha_prev"]=TG_SB_AOA_FALLBACK;
        tg["nzl_trim"]=0.0; tg["nz_err"]=0.0; tg["alpha_rl_bind"]=0;
        tg["nep"]=true; tg["strt"]=false;
        tg["dm_why"]=""; tg["dm_msg"]=""; tg["dm_crew"]=""; tg["emep_ref"]=0.0; tg["dm_rej"]="";
        tg["drpred_strt"]=0.0; tg["rwy_sw"]=false; tg["rwy_strt0"]=false; tg["dm_msg0"]="";
        tg["eowerr_mep"]=0.0; tg["eowerr_strt"]=0.0; tg["en_mep"]=0.0; tg["en_strt"]=0.0;
        tg["mep_avail"]=false; tg["strt_avail"]=false; tg["dpsha_mep"]=0.0; tg["dpsha_strt"]=0.0;
        tg["t_to_hac"]=0.0; tg["mep_cyc"]=0; tg["ohalrt_cyc"]=0; tg["below_emep_run"]=0; tg["ohalrt_run"]=0;
        tg["probe_valid"]=false; tg["ndm"]=0; tg["mep_ever"]=false; tg["sb_extrap"]="";
        return tg;
    }

    /// <summary>
    /// Must run after taemg_gtp in each cycle. It reads the geometry g and writes the energy state,
    /// the reference height, load and their derivatives, the downmode thresholds, and filter
    /// updates. Thresholds use the probe results only when taemg_probe marked them valid.
    /// </summary>
    public void taemg_comp(Lex tg, Lex st, Lex g) { // energies, references, filters
        double drpred = taemg_drpred_of(g.N("rpred"));
        tg["drpred"]=drpred;
        double eow = st.N("h") + POW(st.N("surfv"),2)/(2*TG_GO);
        tg["eow"]=eow;

        // Lowers the reference energy in proportion to how far the predicted range rpred2 exceeds
        // TG_R2MAX, held in [0, TG_ESHFMX]. At or below TG_R2MAX there is no shift.
        double enShift = taemg_midval(TG_EN_SLOPE_FAR * (g.N("rpred2") - TG_R2MAX), 0.0, TG_ESHFMX);
        tg["en_shift"]=enShift;
        double enOfDr = taemg_en_of(drpred);
        tg["en_of_dr"]=enOfDr;
        double en = enOfDr - enShift;
        tg["en"]=en;

        tg["es"] = en + TG_STURN_DELTA;
        tg["esturn"] = en + TG_STURN_DELTA;

        // When a probe is valid, the MEP threshold is the energy the alternative profile needs;
        // otherwise it is a fixed gap below en. emoh follows the same pattern.
        if (tg.B("probe_valid")) tg["emep"] = tg["en_mep"]; else tg["emep"] = en - TG_EMEP_GAP_M;
        tg["emep_ref"] = en - taemg_fig317_saving(g.N("psha"), "mep");
        tg["emax"] = en + TG_EMAX_DELTA;
        tg["emin"] = en - TG_EMIN_DELTA;
        if (tg.B("probe_valid")) tg["emoh"] = tg["en_strt"];
        else tg["emoh"] = tg.N("emep") - (TG_EMOH_C1 + TG_EMOH_C2*drpred);
        tg["emoh_ref"] = en - taemg_fig317_saving(g.N("psha"), "strt");
        // An alternative counts as available only if its threshold lies below the nominal
        // reference energy.
        tg["mep_avail"] = tg.N("emep") < en;
        tg["strt_avail"] = tg.N("emoh") < en;

        double lastErr = tg.N("eowerror");
        tg["eowerror"] = eow - en;
        // On the first pass there is no earlier error, so the rate is forced to zero instead of
        // being differenced against the initial 0.
        if (tg.B("first")) { tg["deowerr"]=0.0; tg["first"]=false; }
        else tg["deowerr"] = (tg.N("eowerror") - lastErr)/TG_DTG;

        // est_live rises above en by TG_EST_T times how fast the error is falling, and never drops
        // below en.
        tg["est_live"] = MAX(en - TG_EST_T*tg.N("deowerr"), en);
        tg["est"] = en + MAX(TG_STURN_DELTA - TG_EST_BAND, 0.0);
        // During the S-turn, a lead proportional to how far the peak error exceeded TG_STURN_DELTA
        // is added while the error falls. This raises the exit threshold that taemg_tran compares
        // eow with.
        if (tg.N("iphase") == TG_IPH_STURN) {
            tg["sturn_peak"] = MAX(tg.N("sturn_peak"), tg.N("eowerror"));
            double lead = taemg_midval(TG_EST_LEAD_K*(tg.N("sturn_peak") - TG_STURN_DELTA), TG_EST_LEAD_MAX, TG_EST_LEAD_CAP);
            tg["est"] = tg.N("est") + MIN(MAX(-tg.N("deowerr")*TG_EST_LEAD_T, 0.0), lead);
        }

        double href = taemg_href(drpred);
        tg["href"]=href;
        tg["herror"] = href - st.N("h");
        tg["hdref"] = -st.N("vh") * taemg_dhdrrf(drpred);
        double qbref = taemg_qbref(drpred);
        tg["qbref"]=qbref;

        // In the heading phase, past TG_PSRF, rf and r2 are adjusted toward closing the height
        // error over the remaining turn. Each step is limited to about |vh|*TG_DTG of range change
        // spread over the turn angle, and each value is held within its own bounds.
        if (tg.N("iphase") == TG_IPH_HDG && g.N("psha") > TG_PSRF) {
            double hTrim = href - taemg_midval(TG_DHOH1*(drpred - TG_DHOH2), 0.0, TG_DHOH3);
            // The height error is spread over the remaining turn angle in radians. The 1e-9 floor
            // only protects the step bound, not this division.
            double dRf = TG_DRFK*(hTrim - st.N("h"))/(g.N("psha")*TG_D2R);
            double bRf = ABS(st.N("vh"))*TG_DTG/MAX(g.N("psha")*TG_D2R, 1e-9);
            tg["rf"] = taemg_midval(tg.N("rf") + taemg_midval(dRf, -bRf, bRf), TG_RFMN, TG_RFMX);

            // The r2 bound uses the larger of psha³/3 in radians and psha², so the step limit
            // shrinks as the remaining turn grows.
            double dR2 = TG_DR2K*(href - st.N("h"))/(g.N("psha")*TG_D2R*g.N("psha")*g.N("psha"));
            double t3 = MAX(POW(g.N("psha"),3)/3.0*TG_D2R, POW(g.N("psha"),2));
            double bR2 = ABS(st.N("vh"))*TG_DTG/MAX(t3, 1e-9);
            tg["r2"] = taemg_midval(tg.N("r2") + taemg_midval(dR2, -bR2, bR2), TG_R2, TG_R2MX);
        }

        // Load filter: the rate is TG_CQG times (measured - filtered), clamped to ±TG_QBARDL and
        // integrated over one step. qbd is a first-order smoothing of that rate.
        double unbr = TG_CQG * (st.N("qbar") - tg.N("qbarf"));
        double qbard = taemg_midval(unbr, -TG_QBARDL, TG_QBARDL);
        tg["qbarf"] = tg.N("qbarf") + qbard*TG_DTG;
        tg["qbard"] = qbard;
        tg["qbd"] = TG_QBD_CDEQD*tg.N("qbd") + TG_QBD_CQDG*qbard;

        // Positive when the filtered load is below the reference; this value drives the speedbrake
        // loop and the prefinal gate.
        tg["qberr"] = qbref - tg.N("qbarf");
    }

    /// <summary>
    /// Evaluates the two alternatives without changing the active profile. For MEP it computes the
    /// same side with the MEP height; for STRT it computes the opposite side in two passes, the
    /// second started from the first pass's angle. Each alternative gets its energy error and angle
    /// change relative to g.
    /// </summary>
    private void taemg_probe(Lex tg, Lex st, Lex g) { // both DM alternative profiles
        double en = tg.N("eow");
        // The error uses eow, the vehicle's energy, against each alternative's reference energy,
        // so a positive value means excess energy on that profile.
        Lex gm = taemg_gtp(st, tg.N("ysgn"), tg.N("iphase"), tg.N("rf"), tg.N("psha_prev"), false, tg.N("r2"), tg.B("first"));
        tg["en_mep"] = taemg_en_of( taemg_drpred_of(gm.N("rpred")) );
        tg["eowerr_mep"] = en - tg.N("en_mep");
        tg["dpsha_mep"] = gm.N("psha") - g.N("psha");
        double ysAlt = -tg.N("ysgn");
        // psha_prev = 0 and seed = true start the opposite-side angle from scratch. The second
        // call reruns with that result so the unwrap and the turn radius settle.
        Lex gs = taemg_gtp(st, ysAlt, tg.N("iphase"), tg.N("rf"), 0.0, tg.B("nep"), tg.N("r2"), true);
        Lex gs2 = taemg_gtp(st, ysAlt, tg.N("iphase"), tg.N("rf"), gs.N("psha"), tg.B("nep"), tg.N("r2"), true);
        tg["en_strt"] = taemg_en_of( taemg_drpred_of(gs2.N("rpred")) );
        tg["eowerr_strt"] = en - tg.N("en_strt");
        tg["dpsha_strt"] = gs2.N("psha") - g.N("psha");
        tg["drpred_strt"] = taemg_drpred_of(gs2.N("rpred"));
        // Time to the turn circle as the tangent length over vh, with vh floored at 1 to avoid
        // dividing by zero or small speeds.
        tg["t_to_hac"] = g.N("rtan") / MAX(st.N("vh"), 1.0);
        // taemg_tran clears this at the start of each call. It stays true only in cycles where the
        // probe ran, and the next taemg_comp reads it.
        tg["probe_valid"] = true;
    }

    /// <summary>
    /// Runs the gates for one alternative in order and appends a "which:reason" tag to rej at the
    /// first one that fails. The "alert" policy skips every gate after the selectable check.
    /// </summary>
    private bool taemg_dm_accept(Lex tg, string which, List<string> rej) {
        if (EQ(which,"mep") && !TG_DM_MEP_SELECTABLE) { rej.Add(which+":not-selectable"); return false; }
        if (EQ(TG_DOWNMODE_POLICY,"alert")) return true;
        if (!tg.B("probe_valid")) { rej.Add(which+":stale"); return false; }
        double run = EQ(which,"strt") ? tg.N("ohalrt_run") : tg.N("below_emep_run");
        if (run < TG_DM_PERSIST_CYC) { rej.Add(which+":persist"); return false; }
        double errAlt = EQ(which,"strt") ? tg.N("eowerr_strt") : tg.N("eowerr_mep");
        // Switching must improve the energy error by more than TG_DM_GAIN_MIN.
        if ((errAlt - tg.N("eowerror")) <= TG_DM_GAIN_MIN) { rej.Add(which+":gain"); return false; }
        // Only MEP has an allowed window for its post-switch error; STRT has no such check.
        if (!EQ(which,"strt") && errAlt < TG_DM_AFTER_MIN) { rej.Add(which+":insufficient"); return false; }
        if (!EQ(which,"strt") && errAlt > TG_DM_AFTER_MAX) { rej.Add(which+":overshoot"); return false; }
        double tHacMin = EQ(which,"strt") ? TG_DM_T_HAC_STRT : TG_DM_T_HAC_MEP;
        if (tg.N("t_to_hac") < tHacMin) { rej.Add(which+":timing"); return false; }
        // STRT also needs room for an S-turn, measured from drpred_strt against TG_RMINST plus a
        // margin.
        if (EQ(which,"strt") && tg.N("drpred_strt") < TG_RMINST + TG_DM_STRT_STURN_MARGIN) { rej.Add(which+":no-sturn-room"); return false; }
        return true;
    }
    /// <summary>
    /// Builds a tag with rounded h and psha; for example ("strt", 1234.6, 87.2) gives "strt h1235
    /// psha87".
    /// </summary>
    private static string taemg_dm_why(string tag, double h, double psha) {
        return tag + " h" + ROUNDS(h) + " psha" + ROUNDS(psha);
    }
    /// <summary>
    /// Consumes a single crew request, clearing it first so it runs only once. "strt" toggles: if
    /// already active, it reverts to the original side. "mep" restores the saved message if MEP is
    /// on, and otherwise engages MEP. Every refusal leaves its reason in dm_rej.
    /// </summary>
    private void taemg_crew_act(Lex tg, Lex st, Lex g) {
        string req = tg.S("dm_crew"); tg["dm_crew"]="";
        if (EQ(req,"strt")) {
            // A side change flips ysgn and resets psha_prev and "first", so the next taemg_gtp
            // re-seeds its unwrap for the new circle.
            if (tg.B("strt")) { tg["strt"]=false; tg["ysgn"]=-tg.N("ysgn"); tg["psha_prev"]=0.0; tg["first"]=true;
                tg["dm_why"]=taemg_dm_why("crew:ovhd", st.N("h"), g.N("psha")); tg["dm_msg"]=""; tg["dm_rej"]=""; return; }
            if (tg.N("iphase") != TG_IPH_ACQ && tg.N("iphase") != TG_IPH_STURN) { tg["dm_rej"]="crew-strt:phase"; return; }
            if (!tg.B("strt_avail")) { tg["dm_rej"]="crew-strt:unavail"; return; }
            tg["strt"]=true; tg["ysgn"]=-tg.N("ysgn"); tg["psha_prev"]=0.0; tg["first"]=true;
            tg["dm_why"]=taemg_dm_why("crew:strt", st.N("h"), g.N("psha")); tg["dm_msg"]=TG_DM_MSG_STRT; tg["dm_rej"]=""; return;
        }
        if (EQ(req,"mep")) {
            // nep false means MEP is active, so this request cancels it and brings back the
            // message saved when MEP was engaged.
            if (!tg.B("nep")) { tg["nep"]=true; tg["first"]=true;
                tg["dm_why"]=taemg_dm_why("crew:nep", st.N("h"), g.N("psha")); tg["dm_msg"]=tg["dm_msg0"]; tg["dm_rej"]=""; return; }
            if (tg.N("iphase") != TG_IPH_ACQ && tg.N("iphase") != TG_IPH_STURN) { tg["dm_rej"]="crew-mep:phase"; return; }
            if (!tg.B("mep_avail")) { tg["dm_rej"]="crew-mep:unavail"; return; }
            tg["nep"]=false; tg["first"]=true;
            tg["dm_why"]=taemg_dm_why("crew:mep", st.N("h"), g.N("psha")); tg["dm_msg0"]=tg["dm_msg"]; tg["dm_msg"]=TG_DM_MSG_MEP; tg["dm_rej"]=""; return;
        }
        tg["dm_rej"]="crew:unknown";
    }
    /// <summary>
    /// A pending crew request takes priority over any policy. A forced policy applies its switches
    /// once enough cycles have passed. Otherwise the automatic ladder tries STRT first and allows
    /// MEP only once STRT is active. Once MEP is engaged (nep false), the ladder stops.
    /// </summary>
    private void taemg_dm_act(Lex tg, Lex st, Lex g) {
        if (tg.S("dm_crew") != "") { taemg_crew_act(tg, st, g); return; }
        if (EQ(TG_DOWNMODE_POLICY,"off")) { tg["dm_rej"]=""; return; }
        if (!tg.B("nep")) { tg["dm_rej"]="ladder-closed"; return; }
        if (EQ(TG_DOWNMODE_POLICY,"force_mep") || EQ(TG_DOWNMODE_POLICY,"force_strt") || EQ(TG_DOWNMODE_POLICY,"force_both")) {
            // ndm counts taemg_tran calls, so ndm*TG_DTG is the time elapsed since the state was
            // built.
            if (tg.N("ndm")*TG_DTG < TG_DM_FORCE_T) return;
            // force_both switches to STRT first and to MEP on a later cycle.
            if (EQ(TG_DOWNMODE_POLICY,"force_both")) {
                if (!tg.B("strt")) {
                    tg["strt"]=true; tg["ysgn"]=-tg.N("ysgn"); tg["psha_prev"]=0.0; tg["first"]=true;
                    tg["dm_why"]=taemg_dm_why("FORCEboth:strt", st.N("h"), g.N("psha")); tg["dm_msg"]=TG_DM_MSG_STRT;
                } else if (tg.B("nep")) {
                    tg["nep"]=false; tg["first"]=true;
                    tg["dm_why"]=taemg_dm_why("FORCEboth:mep", st.N("h"), g.N("psha")); tg["dm_msg0"]=tg["dm_msg"]; tg["dm_msg"]=TG_DM_MSG_MEP;
                }
            } else if (EQ(TG_DOWNMODE_POLICY,"force_strt")) {
                if (!tg.B("strt")) { tg["strt"]=true; tg["ysgn"]=-tg.N("ysgn"); tg["psha_prev"]=0.0; tg["first"]=true;
                    tg["dm_why"]=taemg_dm_why("FORCEstrt", st.N("h"), g.N("psha")); tg["dm_msg"]=TG_DM_MSG_STRT; }
            } else if (tg.B("nep")) { tg["nep"]=false; tg["first"]=true;
                tg["dm_why"]=taemg_dm_why("FORCEmep", st.N("h"), g.N("psha")); tg["dm_msg0"]=tg["dm_msg"]; tg["dm_msg"]=TG_DM_MSG_MEP; }
            return;
        }
        List<string> rej = new List<string>();
        tg["dm_rej"]="";
        // Nothing is attempted unless an alert run counter is positive.
        if (tg.N("ohalrt_run") <= 0 && tg.N("below_emep_run") <= 0) { tg["dm_rej"]="no-alert"; return; }

        // This records the first failing STRT condition, checked in the same order as the ohalrt
        // condition in taemg_tran, so dm_rej explains why STRT was not taken.
        if (tg.B("strt")) rej.Add("strt:already");
        else if (!tg.B("ohalrt")) {
            if (tg.N("eow") >= tg.N("emoh")) rej.Add("strt:energy");
            else if (!tg.B("strt_avail")) rej.Add("strt:unavail");
            else if (g.N("psha") <= TG_PSOHAL) rej.Add("strt:psha");
            else rej.Add("strt:rpred");
        }
        if (!tg.B("strt") && tg.B("ohalrt") && taemg_dm_accept(tg, "strt", rej)) {
            tg["strt"]=true; tg["ysgn"]=-tg.N("ysgn"); tg["psha_prev"]=0.0; tg["first"]=true;
            tg["dm_why"]=taemg_dm_why("strt", st.N("h"), g.N("psha")); tg["dm_msg"]=TG_DM_MSG_STRT;
            return;
        }
        // MEP is only considered after STRT. On acceptance, rejections gathered for STRT are still
        // reported in dm_rej.
        if (!tg.B("strt")) rej.Add("mep:no-strt");
        else if (taemg_dm_accept(tg, "mep", rej)) {
            tg["nep"]=false; tg["first"]=true; tg["dm_why"]=taemg_dm_why("mep", st.N("h"), g.N("psha"));
            tg["dm_msg0"]=tg["dm_msg"]; tg["dm_msg"]=TG_DM_MSG_MEP; tg["dm_rej"]=string.Join(" ", rej.ToArray()); return;
        }
        tg["dm_rej"]=string.Join(" ", rej.ToArray());
    }

    /// <summary>
    /// Returns true whenever ohalrt is set. Otherwise the cue only continues if it was already on,
    /// STRT is not active, and eow is below the threshold built from emep rather than the probed
    /// emoh.
    /// </summary>
    private bool taemg_ohalrt_cue(Lex tg, Lex g) {
        if (tg.B("ohalrt")) return true;
        return tg.B("ohalrt_cue") && !tg.B("strt") &&
               tg.N("eow") < (tg.N("emep") - (TG_EMOH_C1 + TG_EMOH_C2*tg.N("drpred"))) &&
               tg.B("strt_avail") && g.N("psha") > TG_PSOHAL && g.N("rpred") > TG_RMOH;
    }

    /// <summary>
    /// Ends with at most one phase change per call. Prefinal ends guidance once the gates pass, and
    /// heading moves to prefinal when close in range with little turn left, or when h drops below
    /// TG_HMIN3. The S-turn hands back to acquisition, and acquisition may start an S-turn, run
    /// downmode logic, or move to heading.
    /// </summary>
    public void taemg_tran(Lex tg, Lex st, Lex g) { // phase transitions, then downmode logic
        tg["itran"]=false;
        if (tg.N("iphase") == TG_IPH_STURN) tg["had_sturn"]=true;
        // Outside acquisition, the downmode flags are cleared. A crew request survives only during
        // the S-turn, where it is handled below.
        if (tg.N("iphase") != TG_IPH_ACQ) { tg["mep"]=false; tg["ohalrt"]=false; tg["ohalrt_cue"]=false; tg["dm_rej"]="";
            if (tg.N("iphase") != TG_IPH_STURN) tg["dm_crew"]=""; }
        tg["probe_valid"]=false;
        tg["ndm"] = Inc(tg["ndm"]);
        // After guidance ends, the counter still increments but nothing else changes.
        if (tg.B("tg_end")) return;
        // The probe runs only in the S-turn, acquisition and heading phases, after probe_valid was
        // cleared above.
        if (tg.N("iphase")==TG_IPH_STURN || tg.N("iphase")==TG_IPH_ACQ || tg.N("iphase")==TG_IPH_HDG) taemg_probe(tg, st, g);
        if (tg.N("iphase") == TG_IPH_PREFINAL) {
            bool gates = st.N("h") <= TG_HALI && ABS(tg.N("herror")) < (st.N("h")*TG_DEL_H1 - TG_DEL_H2)
                      && ABS(st.N("y")) < (st.N("h")*TG_Y_RANGE1 - TG_Y_RANGE2)
                      && ABS(st.N("gam") - TG_GS_STEEP_DEG) < (st.N("h")*TG_GAMMA_COEF1 - TG_GAMMA_COEF2)
                      && ABS(tg.N("qberr")) < TG_QB_ERROR2;
            // Guidance ends when every gate passes, or unconditionally below TG_H_REF1. why_end
            // records which one applied.
            if (gates || st.N("h") < TG_H_REF1) { tg["tg_end"]=true; tg["itran"]=true; tg["why_end"]=gates?"gates":"forced h<H_REF1"; }
            return;
        }
        // Grouping: (heading phase && near in range && small psha) || h < TG_HMIN3. The height
        // test alone can therefore move the S-turn or acquisition phase to prefinal.
        if (tg.N("iphase")==TG_IPH_HDG && g.N("rpred") < -taemg_xhac_of(tg.B("nep"))+TG_DR3 && ABS(g.N("psha")) < TG_PSHA3 || st.N("h") < TG_HMIN3) {
            tg["iphase"]=TG_IPH_PREFINAL; tg["itran"]=true; tg["philim"]=TG_PHILM3; tg["phic"]=tg["phic_at"];
            // Sets the number of cycles over which taemg_phic spreads the bank step, RFTC/DTG
            // rounded up.
            tg["isr"] = Math.Ceiling(TG_RFTC/TG_DTG);
            return;
        }
        if (tg.N("iphase") == TG_IPH_STURN) {
            if (tg.S("dm_crew") != "") taemg_crew_act(tg, st, g);
            // The S-turn ends once energy falls to the threshold est from taemg_comp.
            if (tg.N("eow") <= tg.N("est")) { tg["iphase"]=TG_IPH_ACQ; tg["itran"]=true; tg["philim"]=TG_PHILM1; }
            return;
        }
        if (tg.N("iphase") != TG_IPH_ACQ) return;
        // An S-turn starts only with enough range, a small remaining turn and energy above en +
        // TG_STURN_DELTA. After an earlier S-turn it may only restart while the error is not
        // falling.
        if (tg.N("drpred") > TG_RMINST && g.N("psha") < TG_PSSTRN && tg.N("eow") > tg.N("en") + TG_STURN_DELTA) {
            if (!tg.B("had_sturn") || !(tg.N("deowerr") < 0)) {
            tg["iphase"]=TG_IPH_STURN; tg["itran"]=true; tg["philim"]=TG_PHILM0;
            tg["ysturn"]=-tg.N("ysgn");
            // The S-turn banks away from the turn side by default. It reverses when that direction
            // opposes the current heading sign and less than 90 degrees of turn remain.
            if (tg.N("ysturn")*taemg_norm180(st.N("psd")) < 0 && g.N("psha") < 90) tg["ysturn"]=-tg.N("ysturn");
            return;
            }
        }
        // The run counters count consecutive cycles with the condition true and reset to zero
        // otherwise; taemg_dm_accept compares them with TG_DM_PERSIST_CYC.
        tg["mep"] = tg.N("eow") < tg.N("emep") && tg.B("nep") && tg.B("mep_avail");
        if (tg.B("mep")) { tg["mep_ever"]=true; tg["mep_cyc"]=Inc(tg["mep_cyc"]); tg["below_emep_run"]=Inc(tg["below_emep_run"]); }
        else             tg["below_emep_run"]=0;
        tg["ohalrt"] = tg.N("eow") < tg.N("emoh") && tg.B("strt_avail") && g.N("psha") > TG_PSOHAL && g.N("rpred") > TG_RMOH;
        tg["ohalrt_cue"] = taemg_ohalrt_cue(tg, g);
        if (tg.B("ohalrt")) { tg["ohalrt_cyc"]=Inc(tg["ohalrt_cyc"]); tg["ohalrt_run"]=Inc(tg["ohalrt_run"]); }
        else              tg["ohalrt_run"]=0;
        taemg_dm_act(tg, st, g);
        // This uses g computed before any side change made by taemg_dm_act in the same call.
        if (g.N("rcir") < TG_P2TRNC1*g.N("rturn")) { tg["iphase"]=TG_IPH_HDG; tg["itran"]=true; tg["philim"]=TG_PHILM2; }
    }
    /// <summary>
    /// Keeps an int stored as an int and otherwise increments through Lex.Num, so the counters keep
    /// their stored type.
    /// </summary>
    private static object Inc(object o) { return (o is int) ? ((int)o)+1 : Lex.Num(o)+1; }

    /// <summary>
    /// Needs tg["g"], which taemg_cycle sets. It returns false with a reason for the first failing
    /// condition. The Mach and load thresholds have hysteresis: the lower value keeps an active
    /// zoom, and the value plus its band is needed to start one.
    /// </summary>
    private bool taemg_zoom_active(Lex tg, Lex st, double nz_cmd, out string why) {
        if (!tg.Has("g")) { why="no geometry"; return false; }
        if (tg.N("iphase") == TG_IPH_STURN) { why="s-turn"; return false; }
        Lex g = tg.L("g");
        bool zoomCur = false; if (tg.Has("zoom")) zoomCur = !(tg.N("zoom") == 0);
        double machOn = zoomCur ? TG_ZOOM_MACH_MIN : TG_ZOOM_MACH_MIN + TG_ZOOM_MACH_BAND;
        if (st.N("mach") <= machOn) { why="mach"; return false; }
        if (tg.N("eow") - tg.N("en") <= TG_ZOOM_ENERGY_M) { why="energy"; return false; }
        // Bank limit floored at 0.001 degrees so tan never reaches zero in the radius below.
        double philimNow = MAX(taemg_philim_cap(tg, st), 0.001);
        double rBank = POW(st.N("surfv"),2)/(TG_GO*TAN(philimNow));
        double rTurn = taemg_rturn_of(g.N("psha"), tg.N("rf"), tg.N("r2"));
        double rEff = rBank;
        if (rEff < TG_ZOOM_TURN_RATIO*rTurn) { why="turn ok"; return false; }
        double qbarOn = zoomCur ? TG_ZOOM_QBAR_MIN : TG_ZOOM_QBAR_MIN + TG_ZOOM_QBAR_BAND;
        if (st.N("qbar") < qbarOn) { why="qbar"; return false; }
        if (ABS(g.N("dpsac")) < TG_ZOOM_DPSAC_GATE) { why="dpsac"; return false; }
        why="";
        return true;
    }

    /// <summary>
    /// Builds the normal-load command from a height-rate error plus a gain-scaled height error. It
    /// then applies, in order, the energy corridor, a band around the load error term, the Mach
    /// load ceiling, the zoom raise, a rate limit and a magnitude limit, recording each bind_*
    /// flag.
    /// </summary>
    public double taemg_nzc(Lex tg, Lex st) {
        // The gain falls linearly from TG_GDHUL at h = 0 to TG_GDHLL at h >= TG_GDH_H_REF; the
        // reference is floored at 1 to avoid a zero divisor.
        double gdh = taemg_midval(TG_GDHUL - (TG_GDHUL-TG_GDHLL)*MIN(st.N("h")/MAX(TG_GDH_H_REF,1.0),1.0), TG_GDHLL, TG_GDHUL);
        double herror = tg.N("hdref") - st.N("hdot");
        double nz0 = herror + gdh * TG_HDREQG * tg.N("herror");
        double nzPd = nz0 * gdh * TG_DNZCG;
        double nzPre = nzPd;
        double nzTe_min = 0, nzTe_max = 0;
        // The energy corridor applies only in phases up to heading. Height-rate errors beyond the
        // deadband TG_EN_HD_DB widen the upper bound, and with TG_EN_HD_FLOOR also the lower one.
        if (tg.N("iphase") <= TG_IPH_HDG) {
            nzTe_min = TG_GE_LL * (tg.N("emin") - tg.N("eow"));
            nzTe_max = TG_GE_UL * (tg.N("emax") - tg.N("eow"));
            nzTe_max += gdh * TG_DNZCG * MAX(herror - TG_EN_HD_DB, 0.0);
            if (TG_EN_HD_FLOOR) nzTe_min += gdh * TG_DNZCG * MIN(herror + TG_EN_HD_DB, 0.0);
            // If the bounds cross, only the floor is enforced.
            if (nzTe_min > nzTe_max) { tg["en_xed"]=1; nzPd = MAX(nzPd, nzTe_min); }
            else { tg["en_xed"]=0; nzPd = taemg_midval(nzPd, nzTe_min, nzTe_max); }
        } else tg["en_xed"]=0;
        if (tg.N("iphase") > TG_IPH_HDG)        tg["bind_en"]=0;
        else if (tg.N("en_xed") != 0)           tg["bind_en"] = (nzPre < nzTe_min) ? -1 : 0;
        else                                    tg["bind_en"] = taemg_bind_of(nzPre, nzTe_min, nzTe_max);

        double qbErrorTerm = TG_GQB * (tg.N("qbarf") - tg.N("qbref")) + TG_GQBD * tg.N("qbd");
        nzPre=nzPd;
        nzPd = taemg_midval(nzPd, qbErrorTerm - TG_NZ_QB_BAND, qbErrorTerm + TG_NZ_QB_BAND);
        tg["bind_qb"] = taemg_bind_of(nzPre, qbErrorTerm - TG_NZ_QB_BAND, qbErrorTerm + TG_NZ_QB_BAND);

        nzPre=nzPd;
        double qbracc = taemg_qbmn(st.N("mach"));
        // The ceiling is skipped in the S-turn and whenever the schedule returns zero, which
        // happens at or above TG_QBMN_M2.
        if (qbracc > 0 && tg.N("iphase") != TG_IPH_STURN) nzPd = MIN(nzPd, TG_QBMN_G1*(tg.N("qbarf") - qbracc) + TG_QBMN_G2*tg.N("qbd"));
        tg["bind_qmn"] = (nzPd < nzPre) ? 1 : 0;

        nzPre=nzPd;
        string zoomWhy;
        bool zoom = taemg_zoom_active(tg, st, nzPd, out zoomWhy);
        tg["zoom"] = zoom ? 1 : 0;
        tg["zoom_why"] = zoomWhy;
        double zoomFrac;
        if (zoom) {
            zoomFrac = 1;
            if (TG_ZOOM_TAPER_M > 0) zoomFrac = taemg_midval((tg.N("eowerror") - TG_ZOOM_ENERGY_M)/TG_ZOOM_TAPER_M, 0.0, 1.0);
            // Moves a fraction zoomFrac of the way to TG_ZOOM_NZ, and MAX means zoom never lowers
            // the command. zoomFrac ramps from 0 to 1 as eowerror rises through TG_ZOOM_TAPER_M
            // above the zoom energy margin.
            nzPd = MAX(nzPd, nzPd + zoomFrac*(TG_ZOOM_NZ - nzPd));
            tg["zoom_frac"] = zoomFrac;
        } else tg["zoom_frac"] = 0.0;
        tg["bind_zoom"] = (nzPd > nzPre) ? -1 : 0;

        // The command moves toward the target at TG_CQG times the gap, limited to ±TG_DNZCDL per
        // unit time. For example, with CQG 2, a gap of 1 and limit 0.5, the rate 2 is cut to 0.5,
        // which adds 0.5*TG_DTG this step.
        double nzCd = (nzPd - tg.N("nzc")) * TG_CQG;
        double nzCd_lim = taemg_midval(nzCd, -TG_DNZCDL, TG_DNZCDL);
        tg["bind_rate"] = taemg_bind_of(nzCd, -TG_DNZCDL, TG_DNZCDL);
        nzCd = nzCd_lim;
        double q = tg.N("nzc") + nzCd*TG_DTG;
        tg["nzc"] = taemg_midval(q, -TG_NZ_CMD_LIM, TG_NZ_CMD_LIM);
        tg["bind_cmd"] = taemg_bind_of(q, -TG_NZ_CMD_LIM, TG_NZ_CMD_LIM);
        tg["gdh"]=gdh;
        return tg.N("nzc");
    }

    /// <summary>
    /// Above TG_DSBCM Mach, returns TG_DSBSUP; during the S-turn, TG_DSBLIM. Otherwise a load-error
    /// loop with an integrator runs, optionally blended with height into an energy-based term. The
    /// result is then rate-limited by TG_DSBDTG and clamped between the Mach-dependent minimum and
    /// the maximum.
    /// </summary>
    public double taemg_sbc(Lex tg, Lex st) { // speedbrake command
        // The lower bound falls linearly with Mach below TG_DSBCM and is held in [0, TG_DSBSUP].
        double sbMn = taemg_midval(TG_DSBSUP + TG_DSBLLS*(st.N("mach") - TG_DSBCM), 0.0, TG_DSBSUP);
        double sbMx = MAX(TG_DSBSUP, tgDsbMax);
        double tgt = 0, blend = 0;
        if (st.N("mach") > TG_DSBCM) tgt = TG_DSBSUP;
        else if (tg.N("iphase") == TG_IPH_STURN) tgt = TG_DSBLIM;
        else {
            double dsbe = TG_GSBE * tg.N("qberr");
            if (TG_SB_BLEND_ON) blend = taemg_midval(TG_HGAINSB*(st.N("h") - TG_HBLEND), 0.0, 1.0);
            double drag = 0; if (st.Has("acc_drag")) drag = st.N("acc_drag");
            // The slope of the reference energy along range minus the drag term, times speed.
            // acc_drag is optional and counts as zero when absent.
            double edtero = st.N("surfv") * (taemg_en_slope(tg.N("drpred")) - drag/TG_GO); // specific power
            // The first pass sets the filter to the raw value, so smoothing does not start from
            // zero.
            if (!tg.Has("edtero")) // seed the filter on the first pass
                tg["edtero"] = edtero;
            tg["edtero"] = (1-TG_EDSMGAN)*tg.N("edtero") + TG_EDSMGAN*edtero;
            double delseo = TG_EOWSBG*(tg.N("eow") - tg.N("en")) + TG_EDOTSBG*tg.N("edtero");
            double sbn = 0;
            if (blend > 0) sbn = TG_DSBNOM + blend*delseo - (1-blend)*(dsbe + tg.N("dsbi"));
            else sbn = TG_DSBNOM - dsbe - tg.N("dsbi");
            // The integrator only updates while the untrimmed command lies strictly inside the
            // bounds, so it does not wind up against a limit.
            if (sbn > sbMn && sbn < sbMx)
                tg["dsbi"] = taemg_midval(tg.N("dsbi") + TG_GSBI*tg.N("qberr")*TG_DTG, -TG_DSBIL, TG_DSBIL);
            if (blend > 0) tgt = TG_DSBNOM + blend*delseo - (1-blend)*(dsbe + tg.N("dsbi"));
            else tgt = TG_DSBNOM - dsbe - tg.N("dsbi");
        }
        tg["sb_blend"] = blend;
        // Limits the step to TG_DSBDTG*TG_DTG from the last command before the final clamp.
        double maxDsb = TG_DSBDTG*TG_DTG;
        tgt = tg.N("dsbc") + taemg_midval(tgt - tg.N("dsbc"), -maxDsb, maxDsb);
        tg["dsbc"] = taemg_midval(tgt, sbMn, sbMx);
        return tg.N("dsbc");
    }

    /// <summary>
    /// Computes the bank demand for the current phase. In the S-turn it is full limit toward
    /// ysturn; in acquisition, proportional to dpsac; in heading, circle tracking; in prefinal,
    /// lateral position and rate with a smoothed entry. It then caps the bank by the load-based
    /// roll limit and stores the clamped result in phic_at.
    /// </summary>
    public double taemg_phic(Lex tg, Lex st, Lex g) { // commanded bank, limited
        double philim = taemg_philim_cap(tg, st); tg["philim_mach"]=philim;
        double lastPhic = tg.N("phic");
        // The radial error is rcir - rturn, positive outside the circle; only heading uses it.
        tg["hac_fallback"]=false; tg["rerrc"] = g.N("rcir") - g.N("rturn"); tg["rerrc_valid"] = (tg.N("iphase")==TG_IPH_HDG);
        if (tg.N("iphase") == TG_IPH_STURN) {
            tg["phic"] = tg.N("ysturn")*philim;
        } else if (tg.N("iphase") == TG_IPH_ACQ) {
            tg["phic"] = TG_GPHI*g.N("dpsac");
        } else if (tg.N("iphase") == TG_IPH_HDG) {
            double rerrc = tg.N("rerrc");
            if (rerrc > TG_RERRLM) {
                // Radial error too large: fall back to proportional
                // bank from DPSAC with a reduced bank limit.
                tg["hac_fallback"]=true;
                philim = MIN(philim, TG_PHILM1);
                tg["phic"] = TG_GPHI*g.N("dpsac");
            } else {
                // The radial rate is the rate of change of rcir when xdot and ydot are the rates
                // of x and y, because (xcir, ycir) points from the vehicle to the centre.
                double rerrp = -(g.N("xcir")*st.N("xdot") + g.N("ycir")*st.N("ydot"))/g.N("rcir");
                double phic_ff = (POW(st.N("vh"),2) - POW(rerrp,2))*TG_RTD/(TG_GO*MAX(g.N("rturn"),1.0));
                phic_ff *= TG_PHI2C1 - TG_PHI2C2*phic_ff;
                // Rate of change of the turn radius as psha shrinks, dr/dpsha = R1 + 2*r2*psha,
                // scaled by vh.
                double rturnp = -st.N("vh")*(TG_R1 + 2*tg.N("r2")*g.N("psha"))*TG_RTD/MAX(g.N("rturn"),1.0);
                // The magnitude is floored at zero, so tracking never banks away from the turn
                // side.
                tg["phic"] = tg.N("ysgn")*MAX(phic_ff + TG_GR*rerrc + TG_GRDOT*(rerrp - rturnp), 0.0);
            }
        } else if (tg.N("iphase") == TG_IPH_PREFINAL) {
            double rerri = -TG_GY*taemg_midval(st.N("y"), -TG_YERRLM, TG_YERRLM);
            tg["phic"] = rerri - TG_GYDOT*st.N("ydot");
            // Moves 1/isr of the remaining gap each cycle while counting down. With isr = 4 and a
            // steady target the steps cover 1/4, then 1/3, then 1/2 of what remains, then all of
            // it, giving a linear ramp.
            if (tg.N("isr") > 0) { tg["phic"] = lastPhic + (tg.N("phic") - lastPhic)/tg.N("isr"); tg["isr"]=Dec(tg["isr"]); }
            // The prefinal limit grows with |phic| as TG_PHILR1*|phic| + TG_PHILR2, held between
            // TG_PHILM3 and TG_PHILM4 in either order.
            tg["philim"] = taemg_midval(TG_PHILM3, TG_PHILM4, TG_PHILR1*ABS(tg.N("phic")) + TG_PHILR2);
        }
        // Roll limit from load: arccos(costh/(TG_NZ_ROLL_MAX - nzc)). A ratio of 0.5 gives 60
        // degrees. The denominator is floored at 0.001, and a ratio outside [-1, 1] is clamped and
        // flagged.
        double philrm = st.N("costh")/MAX(TG_NZ_ROLL_MAX - tg.N("nzc"), 0.001);
        tg["nz_roll_clamped"] = (ABS(philrm)>1.0) ? 1 : 0;
        double philr = ARCCOS( MAX(-1.0, MIN(1.0, philrm)) );
        philim = MIN(philim, philr);
        tg["philimit"]=philim;
        tg["phic_at"] = taemg_midval(tg.N("phic"), -philim, philim);
        // With the S-turn load schedule on, the bank is set so that the flown load matches the
        // schedule: arccos of cmz/nzf, kept at or below TG_STN_PHI_MAX. The bank is never below
        // philim and is signed by ysturn, which overrides the clamp above.
        if (tg.N("iphase") == TG_IPH_STURN && TG_STN_NZ_SCHED) {
            double cmz = st.N("costh") + tg.N("nzc")*COS(philim);
            double nzf = taemg_stn_nz_flown(tg, cmz);
            double cReq = MAX(MIN(cmz/nzf, 1.0), COS(TG_STN_PHI_MAX));
            tg["phic_at"] = tg.N("ysturn")*MAX(ARCCOS(cReq), philim);
        } else tg["stn_nzf"] = TG_STN_NZF_OFF;
        return tg.N("phic_at");
    }
    /// <summary>
    /// Zero at or above TG_QBMN_M2, which taemg_nzc treats as no ceiling. Below it, linear in Mach
    /// and held between TG_QBMN_WT2 and TG_QBMN_WT1.
    /// </summary>
    public double taemg_qbmn(double mach) {
        if (mach >= TG_QBMN_M2) return 0.0;
        return taemg_midval(TG_QBMN_WT1 + TG_QBMN_SL1*(mach - TG_QBMN_M1), TG_QBMN_WT2, TG_QBMN_WT1);
    }
    /// <summary>
    /// Without nz_meas this returns the schedule. Otherwise it returns the schedule capped by the
    /// larger of the filtered measurement and vz, with a floor of 0.001 so the division in
    /// taemg_phic stays positive.
    /// </summary>
    public double taemg_stn_nz_flown(Lex tg, double vz) {
        double nzFlown = taemg_stn_nz(tg);
        if (!tg.Has("nz_meas")) return nzFlown;
        double nzMeas = tg.N("nz_meas");
        // The filter seeds directly from the measurement whenever it holds the off value or less,
        // then smooths with gain TG_STN_NZM_K.
        if (tg.N("stn_nzf") <= TG_STN_NZF_OFF) tg["stn_nzf"]=nzMeas;
        else tg["stn_nzf"] = tg.N("stn_nzf") + TG_STN_NZM_K*(nzMeas - tg.N("stn_nzf"));
        return MAX(MIN(nzFlown, MAX(tg.N("stn_nzf"), vz)), 0.001);
    }
    /// <summary>
    /// Rises from 1 at eow = est to TG_STN_NZ_MAX at eow = est + TG_STN_NZ_DE, linear between those
    /// points and flat outside them.
    /// </summary>
    public double taemg_stn_nz(Lex tg) {
        return 1.0 + (TG_STN_NZ_MAX-1.0)*taemg_midval((tg.N("eow") - tg.N("est"))/TG_STN_NZ_DE, 0.0, 1.0);
    }
    private static object Dec(object o) { return (o is int) ? ((int)o)-1 : Lex.Num(o)-1; }

    /// <summary>
    /// The total load is costh divided by the cosine of the bank, plus the command, clamped to
    /// ±TG_NZ_TOTAL_LIM. In the scheduled S-turn the S-turn schedule replaces it.
    /// </summary>
    public double taemg_nz_total(Lex tg, Lex st) {
        // The divisor is the largest of cos(phic_at), 0.2 and cos(philimit), so the bank term is
        // at most 5*costh.
        double nzMinWings = MAX(MAX(COS(tg.N("phic_at")), 0.2), COS(tg.N("philimit")));
        double nzTot = taemg_midval(st.N("costh")/nzMinWings + tg.N("nzc"), -TG_NZ_TOTAL_LIM, TG_NZ_TOTAL_LIM);
        if (tg.N("iphase") == TG_IPH_STURN && TG_STN_NZ_SCHED)
            nzTot = taemg_midval(taemg_stn_nz(tg), -TG_NZ_TOTAL_LIM, TG_NZ_TOTAL_LIM);
        tg["nz_total"]=nzTot;
        return nzTot;
    }
    /// <summary>
    /// One step of rate- and acceleration-limited tracking. For example, with err 10, dt 0.1, rate
    /// limit 5, accel 10 and previous rate 0, the raw rate 100 is cut to 5, then the stopping bound
    /// √200 ≈ 14.1 leaves 5, then the accel limit allows ±1, giving rate 1 and bank cur + 0.1.
    /// </summary>
    public static void taemg_bank_slew(double cur, double tgt, double rate, double dt, double rate_lim, double accel_lim, out double bank, out double rateOut) {
        double err = tgt - cur;
        double rc = err/MAX(dt, 0.001);
        rc = MAX(-rate_lim, MIN(rate_lim, rc));
        // The highest rate from which the accel limit can still stop exactly at the target, which
        // avoids overshoot.
        double rv = SQRT(2*accel_lim*ABS(err));
        rc = MAX(-rv, MIN(rv, rc));
        rc = MAX(rate - accel_lim*dt, MIN(rate + accel_lim*dt, rc));
        bank = cur + rc*dt;
        rateOut = rc;
    }
    /// <summary>
    /// A four-value schedule [x0, y0, x1, y1], linear between the two points and flat outside them;
    /// x0 and x1 must differ.
    /// </summary>
    private static double taemg_css_lin(double x, double[] sch) {
        if (x <= sch[0]) return sch[1];
        if (x >= sch[2]) return sch[3];
        return sch[1] + (sch[3]-sch[1])*(x-sch[0])/(sch[2]-sch[0]);
    }
    /// <summary>
    /// Pitch cap: the full-stick deflection beyond deadband goes through a quadratic limited by
    /// TG_CSS_DEMAX, then is scaled by a Mach gain.
    /// </summary>
    private double taemg_css_pitch(double mach) {
        double rpmax = TG_CSS_RHC_FULL - TG_CSS_P_DB;
        double carg = MIN(TG_CSS_DEMAX, (TG_CSS_KDEMLIN + TG_CSS_PKQ*rpmax)*rpmax);
        return carg * taemg_css_lin(mach, TG_CSS_P_GAIN);
    }
    /// <summary>
    /// Same shape as the pitch cap, but the limit and both coefficients are Mach schedules too.
    /// </summary>
    private double taemg_css_roll(double mach) {
        double rrmax = TG_CSS_RHC_FULL - TG_CSS_R_DB;
        double carg = MIN(taemg_css_lin(mach, TG_CSS_R_DMAX), (taemg_css_lin(mach, TG_CSS_R_KL) + taemg_css_lin(mach, TG_CSS_R_KP)*rrmax)*rrmax);
        return carg * taemg_css_lin(mach, TG_CSS_R_GAIN);
    }
    /// <summary>
    /// With CSS limits on, the rate is the smaller of TG_ROLL_RATE and the roll cap, and the accel
    /// is scaled by the same ratio: a cap of half the rate halves the accel.
    /// </summary>
    public void taemg_roll_lim(double mach, out double rate, out double accel) {
        if (!TG_CSS_RATE_LIMITS) { rate = TG_ROLL_RATE; accel = TG_ROLL_ACCEL; return; }
        double cr = MIN(TG_ROLL_RATE, taemg_css_roll(mach));
        rate = cr;
        accel = TG_ROLL_ACCEL * cr / TG_ROLL_RATE;
    }
    public double taemg_alpha_rate(double mach) {
        if (!TG_CSS_RATE_LIMITS) return TG_NZL_ALPHA_RATE;
        return MIN(TG_NZL_ALPHA_RATE, taemg_css_pitch(mach));
    }

    /// <summary>
    /// In "pre" mode, it picks the side and builds tg when null. In any other mode it reuses tg and
    /// can scale eow by (1 + ecompg*hdot). Both modes then probe, set the alert flags without run
    /// counters, and apply any crew request, rerunning the geometry if it is accepted. The result
    /// holds tg, gp, ev ("", "ok" or "rej"), req, and ysgn on acceptance.
    /// </summary>
    public Lex taemg_grtls(string mode, Lex tg, Lex st, double grYsgn, double bank, double brate, bool ecal, double hdot, bool ovhd, double ecompg) {
        Lex r = new Lex(); Lex gp;
        double hdotErr = 0;
        // Side from the sign of y, reversed when ovhd is set; a nonzero grYsgn overrides both.
        if (EQ(mode,"pre")) {
            double autoYsgn = st.N("y") >= 0 ? 1.0 : -1.0;
            double candYsgn = ovhd ? -autoYsgn : autoYsgn;
            if (grYsgn != 0) candYsgn = grYsgn;
            // Two geometry passes: the first from angle 0, the second fed the first result, so
            // init's psha_prev is already unwrapped. The bank and rate arguments enter with
            // reversed sign.
            if (tg == null) {
                double phasGr0 = taemg_gtp(st, candYsgn, TG_IPH_ACQ, TG_RFMX, 0.0, true, TG_R2).N("psha");
                tg = taemg_init(st, candYsgn, TG_RFMX, taemg_gtp(st, candYsgn, TG_IPH_ACQ, TG_RFMX, phasGr0, true, TG_R2).N("psha"), -bank, -brate);
            }
            // Changing side resets the angle history so taemg_gtp unwraps fresh on the new circle.
            if (tg.N("ysgn") != candYsgn) { tg["ysgn"]=candYsgn; tg["psha_prev"]=0.0; }
            gp = taemg_gtp(st, tg.N("ysgn"), TG_IPH_ACQ, tg.N("rf"), tg.N("psha_prev"), tg.B("nep"), tg.N("r2"), true);
            tg["psha_prev"]=gp.N("psha");
            taemg_comp(tg, st, gp);
            tg["ecompk"]=0.0;
        } else {
            gp = taemg_gtp(st, tg.N("ysgn"), TG_IPH_ACQ, tg.N("rf"), tg.N("psha_prev"), tg.B("nep"), tg.N("r2"), true);
            tg["psha_prev"]=gp.N("psha");
            taemg_comp(tg, st, gp);
            // Multiplies eow by (1 + ecompg*hdot), only when ecal is set.
            if (ecal) tg["eow"] = tg.N("eow") + ecompg*tg.N("eow")*hdot;
            tg["ecompk"] = ecal ? ecompg : 0.0;
            hdotErr = ecal ? hdot : 0.0;
        }
        taemg_probe(tg, st, gp);
        tg["mep"] = tg.N("eow") < tg.N("emep") && tg.B("nep") && tg.B("mep_avail");
        tg["ohalrt"] = tg.N("eow") < tg.N("emoh") && tg.B("strt_avail") && gp.N("psha") > TG_PSOHAL && gp.N("rpred") > TG_RMOH;
        tg["ohalrt_cue"] = taemg_ohalrt_cue(tg, gp);
        r["ev"]=""; r["req"]="";
        if (tg.S("dm_crew") != "") {
            r["req"]=tg.S("dm_crew");
            taemg_crew_act(tg, st, gp);
            // dm_rej left empty means the request took effect. The geometry is then recomputed for
            // the new side or height before re-probing, and the same energy compensation is
            // applied again.
            if (tg.S("dm_rej") == "") {
                r["ysgn"]=tg.N("ysgn");
                gp = taemg_gtp(st, tg.N("ysgn"), TG_IPH_ACQ, tg.N("rf"), tg.N("psha_prev"), tg.B("nep"), tg.N("r2"), true);
                tg["psha_prev"]=gp.N("psha");
                taemg_comp(tg, st, gp);
                if (hdotErr != 0) tg["eow"] = tg.N("eow") + ecompg*tg.N("eow")*hdotErr;
                taemg_probe(tg, st, gp);
                r["ev"]="ok";
            } else r["ev"]="rej";
        }
        r["tg"]=tg; r["gp"]=gp;
        return r;
    }
    /// <summary>
    /// One-shot energy error, eow - en, for a fresh state on the given side and angle at radius
    /// TG_RFMX; the state is discarded.
    /// </summary>
    public double taemg_grtls_e5(Lex st, double ys, double psha) {
        Lex tg = taemg_init(st, ys, TG_RFMX, psha, 0.0, 0.0);
        Lex gg = taemg_gtp(st, ys, TG_IPH_ACQ, tg.N("rf"), psha, tg.B("nep"), tg.N("r2"), true);
        taemg_comp(tg, st, gg);
        return tg.N("eow") - tg.N("en");
    }

    /// <summary>
    /// Order matters: geometry, energy and references, phase and downmode, load command,
    /// speedbrake, bank, slew, then total load. The phase change in taemg_tran takes effect in this
    /// cycle's commands, but the geometry is only rebuilt next cycle. The returned g is also stored
    /// in tg["g"] for the zoom logic.
    /// </summary>
    public Lex taemg_cycle(Lex tg, Lex st) {
        Lex g = taemg_gtp(st, tg.N("ysgn"), tg.N("iphase"), tg.N("rf"), tg.N("psha_prev"), tg.B("nep"), tg.N("r2"), tg.B("first"));
        tg["psha_prev"] = g["psha"]; tg["g"]=g;
        taemg_comp(tg, st, g); taemg_tran(tg, st, g);
        taemg_nzc(tg, st); taemg_sbc(tg, st);
        // The previous cycle's slewed output is the slew's starting point.
        double phicState = tg.N("phic_at");
        taemg_phic(tg, st, g);
        // phic_dem keeps the unslewed demand, while phic_at becomes what is actually commanded.
        tg["phic_dem"] = tg["phic_at"]; // the law's own demand
        if (TG_ROLL_SLEW) { // roll-command rate and acceleration limiter
            double rLim, aLim;
            taemg_roll_lim(st.N("mach"), out rLim, out aLim);
            double bOut, rOut;
            taemg_bank_slew(phicState, tg.N("phic_dem"), tg.N("phic_rate"), TG_DTG, rLim, aLim, out bOut, out rOut);
            tg["phic_at"]=bOut; tg["phic_rate"]=rOut;
        } else tg["phic_rate"] = (tg.N("phic_at") - phicState)/TG_DTG;
        // Uses the slewed bank, so the total load matches the bank actually commanded.
        taemg_nz_total(tg, st);
        return g;
    }
    }
}
