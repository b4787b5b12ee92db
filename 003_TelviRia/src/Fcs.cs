// FCS_TG alpha command on the coprocessor. The constants are loaded by name from a
// dictionary into the TG_ fields at construction.

using TelviRia;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelviRia
{
public class Fcs
{
    public double TG_NZL_L_LO;
    public double TG_NZL_L_HI;
    public double TG_NZL_L_STEP;
    public double TG_NZL_TAB_N;
    public double TG_AOA_SOLVE_LO;
    public double TG_AOA_SOLVE_HI;
    public double TG_GO;
    public double TG_P_K_LIFT_V7;
    public double TG_ALPULCM1;
    public double TG_ALPULC1;
    public double TG_ALPULC2;
    public double TG_ALPULC3;
    public double TG_ALPULC4;
    public double TG_ALPULC5;
    public double TG_ALPULC6;
    public double TG_ALPLLCM1;
    public double TG_ALPLLCM2;
    public double TG_ALPLLC1;
    public double TG_ALPLLC2;
    public double TG_ALPLLC3;
    public double TG_ALPLLC4;
    public double TG_ALPLLC5;
    public double TG_ALPLLC6;
    public double TG_ALPLLC7;
    public double TG_ALPLLC8;
    public double TG_ALPHA_LIM_MAX;
    public double TG_NZL_KI;
    public double TG_NZL_Q_REF;
    public double TG_NZL_Q_MIN;
    public double TG_NZL_TRIM_MAX;
    public double TG_DTG;
    public double TG_NZL_ALPHA_RATE;
    public double[] TG_NZL_ALPHA_OF_L;
    public double[][] TG_P_LIFT_MACH;   // Hermite keys [mach, value, intangent, outtangent]

    static double MIN(double a, double b) { return Math.Min(a, b); }
    static double MAX(double a, double b) { return Math.Max(a, b); }
    static double FLOOR(double a) { return Math.Floor(a); }
    static double MIDVAL(double a, double b, double c) { return Taemg.taemg_midval(a, b, c); }

    /// <summary>
    /// Every public instance TG_ field must be in consts, or this throws KeyNotFoundException.
    /// Extra keys are ignored. Array values must be List&lt;object&gt;, or the cast throws.
    /// </summary>
    public Fcs(Dictionary<string, object> consts)
    {
        foreach (FieldInfo fi in typeof(Fcs).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!fi.Name.StartsWith("TG_")) continue;
            if (!consts.ContainsKey(fi.Name))
                throw new KeyNotFoundException("constant " + fi.Name + " not in the files");
            object o = consts[fi.Name];
            if (fi.FieldType == typeof(double))
                fi.SetValue(this, Lex.Num(o));
            else if (fi.FieldType == typeof(double[]))
                fi.SetValue(this, Arr(o));
            else if (fi.FieldType == typeof(double[][]))
            {
                // Each row is converted on its own, so rows may differ in length. Hermite rows
                // need at least four entries.
                var rows = (List<object>)o;
                var m = new double[rows.Count][];
                for (int i = 0; i < rows.Count; i++) m[i] = Arr(rows[i]);
                fi.SetValue(this, m);
            }
        }
    }

    static double[] Arr(object v)
    {
        List<object> l = (List<object>)v;
        var a = new double[l.Count];
        for (int i = 0; i < l.Count; i++) a[i] = Lex.Num(l[i]);
        return a;
    }

    // fcs_hermite row: [x_i, y_i, intangent_i, outtangent_i]; cubic Hermite between keys,
    // endpoints clamped.
    public static double fcs_hermite(double[][] keys, double x)
    {
        // keys must be non-empty and sorted by ascending x. An empty table throws on keys[0].
        int n = keys.Length;
        if (x <= keys[0][0]) return keys[0][1];
        if (x >= keys[n - 1][0]) return keys[n - 1][1];
        for (int i = 1; i < n; i++)
        {
            // Both endpoints returned early, so keys[i-1][0] < x here, and h > 0 for sorted keys.
            if (keys[i][0] >= x) // first key with key[i][0] >= x
            {
                double x0 = keys[i - 1][0], y0 = keys[i - 1][1], m0 = keys[i - 1][3];
                double x1 = keys[i][0], y1 = keys[i][1], m1 = keys[i][2];
                double h = x1 - x0, u = (x - x0) / h;
                // Tangents are per unit x, so they are scaled to the interval width. At u = 0.5
                // the result is 0.5*y0 + 0.5*y1 + 0.125*(s0 - s1).
                double s0 = m0 * h, s1 = m1 * h;
                double u2 = u * u, u3 = u2 * u;
                return (2 * u3 - 3 * u2 + 1) * y0 + (u3 - 2 * u2 + u) * s0
                     + (-2 * u3 + 3 * u2) * y1 + (u3 - u2) * s1;
            }
        }
        return keys[n - 1][1];
    }

    // FCS_TG fcs_alpha_of_lift: linear in the NZL table over [L_lo, L_hi],
    // saturating at the solve limits. sat: 0 = in range, -1 at or below,
    // +1 at or above.
    public double fcs_alpha_of_lift(double l, out int sat)
    {
        if (l <= TG_NZL_L_LO) { sat = -1; return TG_AOA_SOLVE_LO; }
        if (l >= TG_NZL_L_HI) { sat = 1; return TG_AOA_SOLVE_HI; }
        // f is a fractional table index. With L_LO = 0, STEP = 0.5 and l = 1.2, f = 2.4, j = 2 and
        // w = 0.4.
        double f = (l - TG_NZL_L_LO) / TG_NZL_L_STEP;
        // The cap keeps j + 1 inside a table of TG_NZL_TAB_N entries. Where it binds, w can exceed
        // 1 and extends the last segment.
        double k = MIN(FLOOR(f), TG_NZL_TAB_N - 2);
        double w = f - k;
        int j = (int)k;
        sat = 0;
        return TG_NZL_ALPHA_OF_L[j] + w * (TG_NZL_ALPHA_OF_L[j + 1] - TG_NZL_ALPHA_OF_L[j]);
    }

    // Lift factor over mach from the Hermite table, memoized on the last mach.
    double fcsLmMach = -99999, fcsLmVal;
    public double fcs_lift_mach(double mach)
    {
        // The result is recomputed only when mach differs exactly from the last call. The cache
        // belongs to this instance.
        if (mach != fcsLmMach) { fcsLmVal = fcs_hermite(TG_P_LIFT_MACH, mach); fcsLmMach = mach; }
        return fcsLmVal;
    }

    // fcs_alpha_ff(nz, qb): lift = NZ*GO/(qb*K*Lm); qb<=0 gives the low solve limit.
    public double fcs_alpha_ff(double nz, double qb, double mach, out int sat)
    {
        // A non-positive qb would divide by zero or flip the sign, so it reports the low
        // saturation instead.
        if (qb <= 0) { sat = -1; return TG_AOA_SOLVE_LO; }
        return fcs_alpha_of_lift(nz * TG_GO / (qb * TG_P_K_LIFT_V7 * fcs_lift_mach(mach)), out sat);
    }
    public double fcs_alpha_ff(double nz, double qb, double mach)
    { int s; return fcs_alpha_ff(nz, qb, mach, out s); }

    // fcs_alpha_limits
    public void fcs_alpha_limits(double mach, double qbar, double qbref,
                                 out double ll, out double ul)
    {
        ul = 0; ll = 0;
        // The upper limit splits at TG_ALPULCM1. The lower limit splits at TG_ALPLLCM1 and then
        // TG_ALPLLCM2, and these must ascend for the middle branch to apply.
        if (mach < TG_ALPULCM1) ul = MIDVAL(TG_ALPULC1 * mach + TG_ALPULC2, TG_ALPULC3, TG_ALPULC4);
        else                    ul = MIDVAL(TG_ALPULC5 * mach + TG_ALPULC6, TG_ALPULC3, TG_ALPULC4);
        if (mach < TG_ALPLLCM1)      ll = MIDVAL(TG_ALPLLC1 * mach + TG_ALPLLC2, TG_ALPLLC7, TG_ALPLLC8);
        else if (mach < TG_ALPLLCM2) ll = MIDVAL(TG_ALPLLC3 * mach + TG_ALPLLC4, TG_ALPLLC7, TG_ALPLLC8);
        else                         ll = MIDVAL(TG_ALPLLC5 * mach + TG_ALPLLC6, TG_ALPLLC7, TG_ALPLLC8);
        // This raises the upper limit by the extra 1 g alpha that qbar needs over the reference,
        // and it never lowers it. qbref is floored at 1. TG_ALPHA_LIM_MAX caps the result after
        // the increase.
        double inc = MAX(fcs_alpha_ff(1, qbar, mach) - fcs_alpha_ff(1, MAX(qbref, 1), mach), 0);
        ul = MIN(ul + inc, TG_ALPHA_LIM_MAX);
    }

    // fcs_alpha_cmd: the commanded alpha for the measured guidance state, plus the
    // diagnostics written back into tg.
    public double fcs_alpha_cmd(Lex tg, Lex st)
    {
        int sat;
        double a = fcs_alpha_ff(tg.N("nz_total"), st.N("qbar"), st.N("mach"), out sat);
        double ll, ul;
        fcs_alpha_limits(st.N("mach"), st.N("qbar"), tg.N("qbref"), out ll, out ul);
        // Trim is added before limiting, so the limits bound the total command. The feed-forward
        // sat stands unless a limit overrides it.
        double raw = a + tg.N("nzl_trim");
        double cmd = raw;
        if (raw > ul) { cmd = ul; sat = 1; }
        else if (raw < ll) { cmd = ll; sat = -1; }
        tg["alpha_ff"] = a;
        tg["alpha_lim_hi"] = ul;
        tg["nz_sat"] = sat;
        return cmd;
    }

    // fcs_trim_update: the trim integrator does not wind up further while the alpha
    // command is saturated in the direction of the error; it only unwinds.
    public void fcs_trim_update(Lex tg, double nz_meas, double qbar)
    {
        double e = tg.N("nz_total") - nz_meas;
        // The measurement and error are recorded before the anti-windup return, so they update
        // even while trim is frozen.
        tg["nz_meas"] = nz_meas;
        tg["nz_err"] = e;
        if ((tg.N("nz_sat") > 0 && e > 0) || (tg.N("nz_sat") < 0 && e < 0)) return;
        // The gain scales inversely with qbar, floored at TG_NZL_Q_MIN. A qbar at half of
        // TG_NZL_Q_REF doubles TG_NZL_KI.
        double gi = TG_NZL_KI * TG_NZL_Q_REF / MAX(qbar, TG_NZL_Q_MIN);
        tg["nzl_trim"] = MIDVAL(tg.N("nzl_trim") + gi * e * TG_DTG,
                                -TG_NZL_TRIM_MAX, TG_NZL_TRIM_MAX);
    }

    // FCS_TG fcs_alpha_slew: the commanded alpha follows at most rlim per second
    // (TG_NZL_ALPHA_RATE when rlim is negative).
    public double fcs_alpha_slew(Lex tg, double cmd, double dt, double rlim)
    {
        // Without a prior alpha_rl, the first command passes unlimited and becomes the baseline. A
        // non-positive TG_NZL_ALPHA_RATE disables limiting even when rlim is given.
        if (TG_NZL_ALPHA_RATE > 0 && tg.Has("alpha_rl"))
        {
            double prev = tg.N("alpha_rl");
            double rl = (rlim >= 0 ? rlim : TG_NZL_ALPHA_RATE) * dt;
            if (cmd > prev + rl) { cmd = prev + rl; tg["alpha_rl_bind"] = 1; }
            else if (cmd < prev - rl) { cmd = prev - rl; tg["alpha_rl_bind"] = -1; }
            else tg["alpha_rl_bind"] = 0;
        }
        tg["alpha_rl"] = cmd;
        return cmd;
    }

    // A slewed command still delivers a saturated effect: the trim update must see the
    // saturation, or the integrator winds up behind the lag.
    public void fcs_window_end(Lex tg, double nz_meas, double qbar)
    {
        // A rate-limit bind counts as saturation only where the alpha limits left nz_sat at 0.
        if (tg.N("alpha_rl_bind") != 0 && tg.N("nz_sat") == 0) tg["nz_sat"] = tg["alpha_rl_bind"];
        fcs_trim_update(tg, nz_meas, qbar);
    }

    // Trim seed: entry alpha minus the feed-forward alpha at the entry g and Q,
    // with the rate limiter starting at the entry alpha.
    public void fcs_trim_seed(Lex tg, double a_ent, double nz0, double qbar, double mach)
    {
        // The seed makes trim plus feed-forward reproduce a_ent, unless the trim clamp binds.
        tg["nzl_trim"] = MIDVAL(a_ent - fcs_alpha_ff(nz0, qbar, mach),
                                -TG_NZL_TRIM_MAX, TG_NZL_TRIM_MAX);
        tg["alpha_rl"] = a_ent;
    }

    // fcs_al_alpha: feed-forward alpha plus trim, limited (upper limit also capped at
    // amax) and rate limited.
    public double fcs_al_alpha(Lex fc, double nz_total, double qbar,
                               double mach, double dt, double rlim, double amax)
    {
        int sat;
        double a = fcs_alpha_ff(nz_total, qbar, mach, out sat);
        double ll, ul;
        fcs_alpha_limits(mach, qbar, qbar, out ll, out ul);
        double ull = Math.Min(ul, amax);
        double raw = a + fc.N("trim");
        double cmd = raw;
        if (raw > ull) { cmd = ull; sat = 1; }
        else if (raw < ll) { cmd = ll; sat = -1; }
        fc["nz_sat"] = sat;
        fc["alpha_ff"] = a;
        // Unlike fcs_alpha_slew, this always limits against fc's alpha_rl, with no presence or
        // rate check. A rate-limited cmd can lie outside [ll, ull].
        double rl = (rlim >= 0 ? rlim : TG_NZL_ALPHA_RATE) * dt;
        if (cmd > fc.N("alpha_rl") + rl) { cmd = fc.N("alpha_rl") + rl; fc["rl_bind"] = 1; }
        else if (cmd < fc.N("alpha_rl") - rl) { cmd = fc.N("alpha_rl") - rl; fc["rl_bind"] = -1; }
        else fc["rl_bind"] = 0;
        fc["alpha_rl"] = cmd;
        return cmd;
    }

    // The trim compares MEASURED nz to COMMANDED nz.
    public void fcs_al_trim(Lex fc, double nz_cmd, double nz_meas, double qbar, double dt)
    {
        // This applies the same rule as fcs_window_end: a rate-limit bind counts as saturation.
        if (fc.N("rl_bind") != 0 && fc.N("nz_sat") == 0) fc["nz_sat"] = fc["rl_bind"];
        double e = nz_cmd - nz_meas;
        fc["nz_err"] = e;
        if ((fc.N("nz_sat") > 0 && e > 0) || (fc.N("nz_sat") < 0 && e < 0)) return;
        double gi = TG_NZL_KI * TG_NZL_Q_REF / Math.Max(qbar, TG_NZL_Q_MIN);
        fc["trim"] = Math.Max(-TG_NZL_TRIM_MAX, Math.Min(TG_NZL_TRIM_MAX, fc.N("trim") + gi * e * dt));
    }
}
}
