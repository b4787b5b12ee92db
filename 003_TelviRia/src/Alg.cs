/*
 * Computes approach and landing guidance one cycle at a time, with all persistent state kept in
 * the `ag` Lex and measured values read from `nav`. alg_cycle refreshes the pitch reference and
 * then runs the pitch law picked by p_mode: 1 capture, 2 steep glide slope, 3 flare toward the
 * shallow slope, 4 final flare. It then runs Nz compensation, the speedbrake, the roll law and,
 * when flatturn is set, rollout. Each pitch law only moves p_mode forward. Each `*_init` flag in
 * ag makes the first call seed its own state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TelviRia {

/// <summary>
/// Approach and landing guidance. Constants are loaded at runtime from a parsed
/// dictionary and copied into the matching fields by reflection.
/// </summary>
public class Alg {
    // ---- constants ----
    // names are looked up by reflection in the constructor
    public double AL_A_INT, AL_DEG_PER_RAD, AL_DSBC_WW, AL_DT, AL_DT_LAG_NZ, AL_E;
    public double AL_FF_SB_H, AL_FF_SB_LIM, AL_FF_SB_OPEN, AL_FF_SB_V;
    public double AL_GAMMA_CAPTURE, AL_GAMMA_REF_2, AL_GO, AL_H_CLOOP, AL_H_DECAY, AL_H_ERROR_CAPTURE;
    public double AL_H_ERROR_MAX, AL_H_FF, AL_H_FLARE, AL_H_INTMX, AL_H_MIN, AL_H_NO_ACC;
    public double AL_H_TD1_DOT, AL_H_TD2_DOT, AL_H_WL, AL_K_DH, AL_K_DR_DH, AL_K_FLR, AL_K_HDOT_FF;
    public double AL_K_HDOT_FSGS, AL_K_HDOT_SGS, AL_K_HINT1, AL_K_H_FSGS, AL_K_H_SGS;
    public double AL_K_IFLR, AL_K_INT_FSGS, AL_K_SB, AL_K_SBI, AL_K_SB_DR, AL_K_Y1, AL_K_YDOT;
    public double AL_LAGE_A_13, AL_LAGE_A_14, AL_LAGE_A_3, AL_LAGE_A_40, AL_LAGE_A_VWF;
    public double AL_NZC_LIM, AL_N_FADER, AL_PHI_M1, AL_PHI_M2, AL_PHI_M3, AL_PSI_CAP;
    public double AL_RCO_EAS_DC, AL_RCO_H_ARM, AL_RCO_H_GEAR, AL_SB_MAX, AL_SB_MAX_GROUND;
    public double AL_SB_MAX_RET, AL_SB_REF, AL_S_DH, AL_S_DR_DH, AL_S_DR_SB, AL_S_DR_VEL, AL_S_DR_WIND;
    public double AL_TAU_GAMMA, AL_TAU_TD, AL_TAU_TD1, AL_TAU_TD2, AL_TQ_LAT, AL_T_Q;
    public double AL_V_LIMIT, AL_X_AIM_PT, AL_Y_CAP, AL_Y_INLIM, AL_Y_LIMIT;
    public double AL_KT;                 // KEAS/EAS ratio
    public double AL_FSGS_C4_FADE;       // FSGS Nz ramp time
    public double AL_ORB_MASS;           // reference vehicle mass
    public double AL_TDV_H_OFF, AL_TDV_K, AL_TDV_KI;   // touchdown-speed speedbrake loop
    public double AL_TD_KEAS_TARGET, AL_TD_KEAS_TARGET_SF, AL_TD_KEAS_FLOOR_SF;
    public double AL_SB_SENSE_KNEE, AL_SB_SENSE_K;     // speedbrake-retract sensed-position model
    public double AL_SB_OGS_0, AL_RETRACT_SETTLE_S;
    public double AL_SB_OGS_MEAN;                      // regime-independent mean retract angle
    public double AL_SF_LAW_I_SHORT_RW, AL_SF_LAW_SB_GAIN, AL_SF_LAW_SB_MAX;
    public bool AL_FF_SB_RETRACT, AL_RCO_ENABLE;
    public bool AL_RETRACT_SB_TERM, AL_TDV_ON;
    /// <summary>
    /// Single arrays such as AL_GAMMA_REF_1, AL_V_REF and AL_A_DR_WT are indexed by igs-1,
    /// AL_X_ZERO by igi-1.
    /// </summary>
    public double[] AL_A_DR_WT, AL_B_DR_WT, AL_GAMMA_REF_1, AL_H_SBR_TABLE, AL_SB_MAX_TD;
    public double[] AL_SIGMA, AL_S_SB_DR, AL_V_REF, AL_X_ZERO;
    public double[] AL_TDV_H, AL_TDV_DV, AL_TDV_DV_SF;
    public double[] AL_SB_OGS_WT_MR, AL_SB_OGS_WT, AL_SB_SENSE_F_MR, AL_SB_SENSE_F;
    /// <summary>
    /// Jagged tables are indexed [igs-1][igi-1]; AL_K_R_TAB holds ascending [qbar, gain] rows.
    /// </summary>
    public double[][] AL_H_K, AL_K_R_TAB, AL_R_FLARE, AL_X_EXP_T, AL_X_K, AL_X_TAN;
    /// <summary>
    /// Loaded by the same reflection pass as the AL_ fields and read only by alg_nz_total.
    /// </summary>
    public double TG_NZ_TOTAL_LIM;

    // ---- maths in degrees (kOS trig is degrees) ----
    static double SIN(double d) { return Math.Sin(d * Math.PI / 180.0); }
    static double COS(double d) { return Math.Cos(d * Math.PI / 180.0); }
    static double TAN(double d) { return Math.Tan(d * Math.PI / 180.0); }
    static double ARCSIN(double x) { return Math.Asin(x) * 180.0 / Math.PI; }
    static double ARCTAN(double x) { return Math.Atan(x) * 180.0 / Math.PI; }
    static double MIN(double a, double b) { return Math.Min(a, b); }
    static double MAX(double a, double b) { return Math.Max(a, b); }
    static double ABS(double a) { return Math.Abs(a); }
    static double SQRT(double a) { return Math.Sqrt(a); }
    static double LN(double a) { return Math.Log(a); }
    static double POW(double a, double b) { return Math.Pow(a, b); }

    // one record per speedbrake retract stage
    public List<Lex> RetAdds = new List<Lex>();

    /// <summary>Reflection constructor: copies every AL_*/TG_* constant from a
    /// parsed dictionary into the matching field. A missing constant throws.</summary>
    public Alg(Dictionary<string, object> c) {
        // Only public instance fields are scanned, so RetAdds, which lacks the prefix, is skipped.
        // The load is all-or-nothing: one absent name aborts the constructor.
        foreach (FieldInfo f in typeof(Alg).GetFields(BindingFlags.Public | BindingFlags.Instance)) {
            if (!f.Name.StartsWith("AL_") && !f.Name.StartsWith("TG_")) continue;
            if (!c.ContainsKey(f.Name)) throw new KeyNotFoundException(
                "constant " + f.Name + " not in the files");
            object v = c[f.Name];
            // Bools are unboxed directly, so a stored number instead of a bool throws
            // InvalidCastException.
            if (f.FieldType == typeof(double)) f.SetValue(this, Lex.Num(v));
            else if (f.FieldType == typeof(bool)) f.SetValue(this, (bool)v);
            else if (f.FieldType == typeof(double[])) f.SetValue(this, Arr(v));
            else if (f.FieldType == typeof(double[][])) {
                // A matrix arrives as a list of row lists, and rows may differ in length.
                List<object> rows = (List<object>)v;
                double[][] m = new double[rows.Count][];
                for (int i = 0; i < rows.Count; i++) m[i] = Arr(rows[i]);
                f.SetValue(this, m);
            }
            else if (f.FieldType == typeof(Lex)) f.SetValue(this, (Lex)v);
        }
    }

    /// <summary>
    /// Expects a List&lt;object&gt;; any other stored type fails the cast.
    /// </summary>
    static double[] Arr(object v) {
        List<object> l = (List<object>)v;
        double[] a = new double[l.Count];
        for (int i = 0; i < l.Count; i++) a[i] = Lex.Num(l[i]);
        return a;
    }

    /// <summary>
    /// Casting truncates toward zero. The 1-based igs/igi values stored in ag are converted this
    /// way before subtracting 1.
    /// </summary>
    static int I(double x) { return (int)x; }

    // ---------------------------------------------------------------- mini-library
    public static double alg_slimit(double x, double a) {
        if (x < -a) return -a;
        if (x > a) return a;
        return x;
    }
    public static double alg_alimit(double x, double a, double b) {
        if (x < a) return a;
        if (x > b) return b;
        return x;
    }
    /// <summary>
    /// First-order filter where ef weights the previous output. With ef 0.9, y_prev 10 and x 20 it
    /// gives 11; ef 1 freezes the output and ef 0 passes x straight through.
    /// </summary>
    public static double alg_lag(double y_prev, double ef, double x) { return ef * y_prev + (1.0 - ef) * x; }
    /// <summary>
    /// Clamping keeps rounding past ±1 from turning Asin into NaN.
    /// </summary>
    public static double alg_asind(double x) { return ARCSIN(MAX(-1, MIN(1, x))); }

    /// <summary>
    /// Piecewise-linear lookup that holds the end values beyond the table. With rows (100,1) and
    /// (200,3), a qbar of 150 gives 1 + 2·50/100 = 2.
    /// </summary>
    public double alg_k_r_of(double qbar) {
        double[][] tab = AL_K_R_TAB;
        int n = tab.Length;
        if (qbar <= tab[0][0]) return tab[0][1];
        if (qbar >= tab[n - 1][0]) return tab[n - 1][1];
        for (int i = 1; i < n; i++) {
            if (qbar <= tab[i][0]) {
                double qb = tab[i - 1][0], kb = tab[i - 1][1], qa = tab[i][0], ka = tab[i][1];
                return kb + (ka - kb) * (qbar - qb) / (qa - qb);
            }
        }
        return tab[n - 1][1];
    }

    // ---------------------------------------------------------------- guidance
    public void alg_pitch_trajectory(Lex ag, Lex nav) {
        // ag stores 1-based selectors, and they become 0-based table indices here.
        int igs = I(ag.N("igs")) - 1, igi = I(ag.N("igi")) - 1;
        ag["v_t_filt"] = alg_lag(ag.N("v_t_filt"), AL_LAGE_A_13, nav.N("tas"));
        // Wind along x is ground speed minus the horizontal part of filtered airspeed. The path
        // angle comes from asin(h_dot/v) clamped to ±1, and the 1.0 floor avoids dividing by zero
        // at rest.
        ag["v_wind_x"] = nav.N("v_g") - ag.N("v_t_filt") * COS(ARCSIN(MAX(-1, MIN(1, nav.N("h_dot") / MAX(ag.N("v_t_filt"), 1.0)))));
        double dx = nav.N("x") - AL_X_AIM_PT;
        ag["r_gnd_ap"] = Math.Sqrt(dx * dx + nav.N("y") * nav.N("y"));

        // Capture, the steep slope and the open-loop flare (f_mode 1) all follow the steep line
        // AL_GAMMA_REF_1. Later flare phases follow the shallow line AL_GAMMA_REF_2. Angles are in
        // degrees throughout.
        if (ag.N("p_mode") == 1 || ag.N("p_mode") == 2 || (ag.N("p_mode") == 3 && ag.N("f_mode") < 2)) {
            double psi = 0;
            // psi is the bearing from the aim point and stays 0 when dx is essentially zero, which
            // avoids dividing by dx there.
            if (ABS(dx) > 1e-9) psi = ARCTAN(nav.N("y") / dx);
            double r_tp = (AL_X_ZERO[igi] + AL_X_AIM_PT) * COS(psi);
            ag["h_ref"] = (r_tp + nav.N("x")) * TAN(AL_GAMMA_REF_1[igs]);
            ag["gamma_ref"] = AL_GAMMA_REF_1[igs];
        } else {
            ag["h_ref"] = nav.N("x") * TAN(AL_GAMMA_REF_2);
            ag["gamma_ref"] = AL_GAMMA_REF_2;
        }

        // Once the flare has left f_mode 1, alg_fsgs computes h_error and h_dot_error against its
        // own curved reference, so only gamma_error is refreshed here.
        if (ag.N("p_mode") == 3 && ag.N("f_mode") > 1) {
            ag["gamma_error"] = ag.N("gamma_ref") - nav.N("gamma");
        } else {
            ag["h_error"] = ag.N("h_ref") - nav.N("h");
            ag["gamma_error"] = ag.N("gamma_ref") - nav.N("gamma");
            ag["h_dot_error"] = nav.N("v_i") * SIN(ag.N("gamma_ref")) - nav.N("h_dot");
        }

        // These flags latch: they are set when crossed and never cleared in this class.
        if (AL_RCO_ENABLE) {
            if (nav.N("h") < AL_RCO_H_ARM) ag["rco_lg_arm"] = true;
            if (nav.N("h") < AL_RCO_H_GEAR) ag["rco_lg_deploy"] = true;
            if (ag.B("wowlon") && nav.N("eas") < AL_RCO_EAS_DC) {
                ag["rco_dc_arm"] = true;
                ag["rco_dc_deploy"] = true;
            }
        }
    }

    public void alg_trajectory_capture(Lex ag, Lex nav) {
        // tq_n counts consecutive cycles with the path-angle error inside tolerance and resets on
        // any miss.
        if (ABS(ag.N("gamma_error")) < AL_GAMMA_CAPTURE) ag["tq_n"] = ag.N("tq_n") + 1; else ag["tq_n"] = 0;
        // Capture needs both errors to be small, or the angle alone held long enough. With DT 0.1
        // and T_Q 2, tq_n 20 gives 2.0, which is not above 2 + 1e-9, so the timeout capture
        // happens at tq_n 21.
        if ((ABS(ag.N("gamma_error")) < AL_GAMMA_CAPTURE && ABS(ag.N("h_error")) < AL_H_ERROR_CAPTURE) || ag.N("tq_n") * AL_DT > AL_T_Q + 1e-9)
            ag["p_mode"] = 2;
        // Passing via_tc = true stops the steep-slope gains from latching on the capture cycle.
        // They are loaded on the next cycle, when alg_cycle reaches p_mode 2 directly.
        alg_steep_gs(ag, nav, true);
    }

    public void alg_steep_gs(Lex ag, Lex nav, bool via_tc) {
        // The gains load once. sgs_init stops later calls from overwriting gains that other code
        // may have changed in ag.
        if (ag.N("p_mode") == 2 && !via_tc && !ag.B("sgs_init")) {
            ag["k_hint"] = AL_K_HINT1;
            ag["k_c1g"] = AL_K_HDOT_SGS;
            ag["k_c2h"] = AL_K_H_SGS;
            ag["sgs_init"] = true;
        }
        // The flare altitude check runs even when this is called from capture, so capture can hand
        // straight over to p_mode 3.
        if (nav.N("h") < AL_H_FLARE) ag["p_mode"] = 3;
        ag["nz_c1"] = ag.N("k_c1g") * ag.N("h_dot_error");
        ag["nz_c2h"] = ag.N("k_c2h") * alg_slimit(ag.N("h_error"), AL_H_ERROR_MAX);
        // The integrator sees the error clipped to AL_H_INTMX, which is separate from the
        // proportional clip AL_H_ERROR_MAX.
        double x = ag.N("k_hint") * alg_slimit(ag.N("h_error"), AL_H_INTMX);
        ag["nz_c2i"] = ag.N("nz_c2i") + x * AL_DT;
        // The integrator is held at zero whenever autop is off, so there is no windup before
        // engagement.
        if (!ag.B("autop")) ag["nz_c2i"] = 0.0;
        ag["nz_c2"] = ag.N("nz_c2h") + ag.N("nz_c2i");
        ag["nz_c"] = ag.N("nz_c1") + ag.N("nz_c2");
    }

    /// <summary>
    /// Builds the flare reference from three pieces: the steep line before the tangent point, then
    /// a circular arc centred at (AL_X_K, AL_H_K) with radius AL_R_FLARE, then the shallow line
    /// once x leaves the circle.
    /// </summary>
    public void alg_circle(Lex ag, double x, double v_g, int i, int j) {
        if (x < AL_X_TAN[i][j]) {
            // Because tangent is odd, (-X_ZERO - x)·tan(-γ) equals (x + X_ZERO)·tan(γ).
            ag["h_ref_t"] = (-AL_X_ZERO[j] - x) * TAN(-AL_GAMMA_REF_1[i]);
            ag["h_ref_t_dot"] = v_g * TAN(AL_GAMMA_REF_1[i]);
            return;
        }
        double xk = x - AL_X_K[i][j];
        // The fallback also covers xk² = R², where the rate formula below would divide by zero.
        if (POW(AL_R_FLARE[i][j], 2) - xk * xk <= 0) {
            ag["h_ref_t"] = x * TAN(AL_GAMMA_REF_2);
            ag["h_ref_t_dot"] = v_g * TAN(AL_GAMMA_REF_2);
            return;
        }
        ag["h_ref_t"] = AL_H_K[i][j] - SQRT(MAX(POW(AL_R_FLARE[i][j], 2) - xk * xk, 0));
        // This is v_g times the slope of the lower arc: dh/dx = -xk / (h - H_K).
        ag["h_ref_t_dot"] = -v_g * xk / (ag.N("h_ref_t") - AL_H_K[i][j]);
    }

    public void alg_fsgs(Lex ag, Lex nav) {
        int i = I(ag.N("igs")) - 1, j = I(ag.N("igi")) - 1;
        double x = nav.N("x"), h = nav.N("h"), h_dot = nav.N("h_dot"), v_g = nav.N("v_g");

        // First entry resets the integrator and flare path state. It also syncs gamma_air_sync to
        // the current air-path angle, so the shaped transition below starts from the present
        // flight path.
        if (!ag.B("fsgs_init")) {
            ag["nz_c2i"] = 0.0;
            ag["gamma_c3"] = 0.0;
            ag["f_mode"] = 1;
            ag["retract_bf"] = true;
            ag["gamma_air_sync"] = alg_asind(h_dot / MAX(ag.N("v_t_filt"), 1.0));
            ag["nz_c3_lag"] = 0.0;
            ag["c4_fade"] = 0.0;
            ag["fsgs_init"] = true;
        }

        // The circle-to-exponential switch is tested before the exponential block, so the new
        // phase computes its reference on the same cycle.
        if (ag.N("f_mode") == 2) {
            if (x > AL_X_EXP_T[i][j]) ag["f_mode"] = 3;
            else alg_circle(ag, x, v_g, i, j);
        }

        // The final-flare trigger height grows with sink rate. With TAU_TD 2, H_TD2_DOT -3, h_dot
        // -10 and H_NO_ACC 5, the trigger is 2·7 + 5 = 19.
        ag["h_final_flare"] = AL_TAU_TD * (AL_H_TD2_DOT - h_dot) + AL_H_NO_ACC;
        if (ag.N("f_mode") == 3 && h < AL_H_FF && h < ag.N("h_final_flare")) ag["p_mode"] = 4;
        // Below AL_H_MIN the final flare is forced whatever the flare phase.
        if (h < AL_H_MIN) ag["p_mode"] = 4;

        if (ag.N("f_mode") == 3) {
            // This term decays as x passes AL_X_EXP_T and is added on top of the shallow-slope
            // h_ref.
            double h_exp = AL_H_DECAY * POW(AL_E, (AL_X_EXP_T[i][j] - x) / AL_SIGMA[i]);
            ag["h_ref_t"] = ag.N("h_ref") + h_exp;
            ag["h_ref_t_dot"] = v_g * (TAN(AL_GAMMA_REF_2) - h_exp / AL_SIGMA[i]);
        }

        if (ag.N("f_mode") == 1) {
            // Closed-loop flare starts below AL_H_CLOOP and computes the circle reference at once.
            // Before that nz_c4 stays zero, so only the shaped term nz_c3 acts.
            if (h < AL_H_CLOOP) {
                ag["f_mode"] = 2;
                alg_circle(ag, x, v_g, i, j);
            }
            else ag["nz_c4"] = 0.0;
        }

        if (ag.N("f_mode") != 1) {
            ag["h_error"] = ag.N("h_ref_t") - h;
            ag["h_dot_error"] = ag.N("h_ref_t_dot") - h_dot;
            ag["nz_c2h"] = AL_K_H_FSGS * ag.N("h_error");
            ag["nz_c2i"] = ag.N("nz_c2i") + AL_K_INT_FSGS * ag.N("nz_c2h") * AL_DT;
            if (!ag.B("autop")) ag["nz_c2i"] = 0.0;
            ag["nz_c4"] = ag.N("nz_c2h") + AL_K_HDOT_FSGS * ag.N("h_dot_error") + ag.N("nz_c2i");
            // The closed-loop term ramps in linearly from the first closed-loop cycle. With DT 0.1
            // and a fade of 2, it reaches full weight after 20 cycles.
            if (AL_FSGS_C4_FADE > 0) {
                ag["c4_fade"] = MIN(1.0, ag.N("c4_fade") + AL_DT / AL_FSGS_C4_FADE);
                ag["nz_c4"] = ag.N("nz_c4") * ag.N("c4_fade");
            }
        }

        // The rate of the path-angle transition is capped by the load of flying the flare circle
        // at the current speed, converted to a path-angle rate with the 1.0 speed floor.
        double nz_circ = POW(nav.N("v_i"), 2) / AL_R_FLARE[i][j];
        double lim = AL_DEG_PER_RAD * nz_circ / MAX(ag.N("v_t_filt"), 1.0);
        // gamma_c3 moves first-order toward the gap between the shallow slope and the synced air
        // angle, with time constant AL_TAU_GAMMA.
        ag["gamma_c3_dot"] = alg_slimit((AL_GAMMA_REF_2 - ag.N("gamma_air_sync") - ag.N("gamma_c3")) / AL_TAU_GAMMA, lim);
        ag["gamma_c3"] = ag.N("gamma_c3") + ag.N("gamma_c3_dot") * AL_DT;
        // The path-angle rate becomes an Nz increment scaled by speed, AL_DEG_PER_RAD and AL_GO,
        // and is then lagged.
        ag["nz_c3_lag"] = alg_lag(ag.N("nz_c3_lag"), AL_LAGE_A_40, ag.N("v_t_filt") * ag.N("gamma_c3_dot") / (AL_DEG_PER_RAD * AL_GO));
        ag["nz_c3"] = ag.N("nz_c3_lag");
        ag["nz_c"] = ag.N("nz_c3") + ag.N("nz_c4");
    }

    public void alg_final_flare(Lex ag, Lex nav) {
        double h = nav.N("h"), h_dot = nav.N("h_dot");
        // Seeding both rate states from the current sink rate avoids a step at entry. h_dot_syn
        // turns the inherited nz_c into an equivalent sink-rate offset, which nz_c3 then bleeds
        // away.
        if (!ag.B("ff_init")) {
            ag["h_ref_dot"] = h_dot;
            ag["h_dot_c3"] = h_dot;
            ag["nz_c1i_int"] = 0.0;
            ag["h_dot_syn"] = ag.N("nz_c") / AL_K_HDOT_FF;
            ag["ff_init"] = true;
        }
        // On the ground only the init runs, and nz_c keeps its last airborne value.
        if (ag.B("wowlon")) return;

        // h_dot_c3 relaxes toward AL_H_TD1_DOT + h_dot_syn with time constant AL_TAU_TD1. nz_c3 is
        // proportional to that rate of change.
        double ch = (AL_H_TD1_DOT + ag.N("h_dot_syn") - ag.N("h_dot_c3")) / AL_TAU_TD1;
        ag["h_dot_c3"] = ag.N("h_dot_c3") + ch * AL_DT;
        ag["nz_c3"] = AL_K_FLR * ch;

        double h_rem = MAX(h - AL_H_NO_ACC, 0);
        // The target sink rate shrinks with height above AL_H_NO_ACC. With h 25, H_NO_ACC 5,
        // TAU_TD2 4 and H_TD2_DOT -2, it is -2 - 20/4 = -7.
        double ch_ref = AL_H_TD2_DOT - h_rem / AL_TAU_TD2;
        ag["h_ref_dot"] = alg_lag(ag.N("h_ref_dot"), AL_LAGE_A_3, ch_ref);
        ag["nz_c1h"] = AL_K_HDOT_FF * (ag.N("h_ref_dot") - h_dot);
        ag["nz_c1i_int"] = ag.N("nz_c1i_int") + ag.N("nz_c1h") * AL_DT;
        ag["nz_c1i"] = AL_K_IFLR * ag.N("nz_c1i_int");
        ag["nz_c1"] = ag.N("nz_c1h") + ag.N("nz_c1i");
        ag["nz_c"] = ag.N("nz_c1") + ag.N("nz_c3");
    }

    public void alg_nz_compensate(Lex ag) {
        // Seeding the previous value on first use makes the derivative zero on that cycle.
        if (!ag.Has("nz_cp")) ag["nz_cp"] = ag["nz_c"];
        // Adds a rate lead on nz_c to offset lag downstream. The difference is divided by DT to
        // get a rate.
        double nzc = ag.N("nz_c") + AL_DT_LAG_NZ * (ag.N("nz_c") - ag.N("nz_cp")) / AL_DT;
        ag["nzc"] = alg_slimit(nzc, AL_NZC_LIM);
        // While a positive nzf_n count is in ag, an offset is added and the count drops by one per
        // cycle. nzf_b is computed once, so the first faded output equals nzf_n0. For example,
        // nzf_n0 1.2 and nzc 0.8 give nzf_b 1/3 and an offset of 0.4.
        if (ag.Has("nzf_n") && ag.N("nzf_n") > 0) {
            if (!ag.Has("nzf_b"))
                ag["nzf_b"] = (ag.N("nzf_n0") - ag.N("nzc")) / ag.N("nzf_n0");
            ag["nzc"] = alg_slimit(ag.N("nzc") + ag.N("nzf_n0") * ag.N("nzf_b"), AL_NZC_LIM);
            ag["nzf_n"] = ag.N("nzf_n") - 1;
        }
        // The raw command is stored, not the compensated one, so the lead always differentiates
        // nz_c.
        ag["nz_cp"] = ag["nz_c"];
    }

    // speedbrake retract-angle model and its inverse (sense from a given angle)
    double alg_sb_knee(double h) { return h <= AL_SB_SENSE_KNEE ? h : AL_SB_SENSE_KNEE + AL_SB_SENSE_K * (h - AL_SB_SENSE_KNEE); }
    double alg_sb_sense(double ogs, double mass) {
        // At or below the reference mass the knee model alone applies.
        if (mass <= AL_ORB_MASS) return alg_sb_knee(ogs);
        double mr = mass / AL_ORB_MASS;
        double[] xp = AL_SB_OGS_WT_MR, yp = AL_SB_OGS_WT;
        double wt = yp[yp.Length - 1];
        // Both tables are interpolated on mass ratio and hold their last entry above the final
        // breakpoint. A one-entry table skips the loop and uses that entry.
        for (int i = 0; i < xp.Length - 1; i++) if (mr < xp[i + 1]) {
            wt = yp[i] + (yp[i + 1] - yp[i]) * (mr - xp[i]) / (xp[i + 1] - xp[i]); break; }
        xp = AL_SB_SENSE_F_MR; yp = AL_SB_SENSE_F;
        double s = yp[yp.Length - 1];
        for (int i = 0; i < xp.Length - 1; i++) if (mr < xp[i + 1]) {
            s = yp[i] + (yp[i + 1] - yp[i]) * (mr - xp[i]) / (xp[i + 1] - xp[i]); break; }
        return AL_SB_OGS_0 + s * (alg_sb_knee(ogs) - alg_sb_knee(AL_SB_OGS_0 + wt));
    }

    public void alg_speedbrake(Lex ag, Lex nav) {
        int igs = I(ag.N("igs")) - 1;
        double h = nav.N("h");

        // Seeds the filters from current values. delta_ti starts at 1e-4 so the wind average
        // cannot divide by zero, and t_lo starts at 1e6 so no retract counts as unsettled before
        // the PI has run.
        if (!ag.B("sbc_init")) {
            ag["eas_filt"] = nav["eas"];
            ag["v_wind_filt"] = ag["v_wind_x"];
            ag["delta_sbi"] = 0.0;
            ag["delta_ti"] = 1e-4;
            ag["v_wind_int"] = 0.0;
            ag["hud_sb_retract"] = false;
            ag["sb_lim"] = AL_SB_MAX;
            ag["dsbc_al"] = AL_SB_REF;
            ag["sb_mode"] = 1;
            ag["v_err_filt"] = nav.N("eas") - AL_V_REF[igs];
            ag["dr_ci_xo"] = ag.N("igi") == 2 ? AL_X_ZERO[0] - AL_X_ZERO[1] : 0.0;
            ag["dr_srw"] = ag["k_dr_srw"];
            ag["dr_wt"] = 0.0;
            ag["dr_v_error"] = 0.0;
            ag["tdv_i"] = 0.0;
            ag["tdv_e"] = 0.0;
            ag["dsbc_ret"] = AL_SB_REF;
            ag["t_lo"] = 1e6;
            ag["ret_unsettled"] = false;
            ag["sbc_init"] = true;
        }

        // Filters freeze once weight is on wheels.
        if (!ag.B("wowlon")) {
            ag["eas_filt"] = alg_lag(ag.N("eas_filt"), AL_LAGE_A_14, nav.N("eas"));
            ag["v_wind_filt"] = alg_lag(ag.N("v_wind_filt"), AL_LAGE_A_VWF, ag.N("v_wind_x"));
        }

        double delta_sbe, x;
        if (ag.N("sb_mode") == 1) {
            ag["v_error"] = ag.N("eas_filt") - AL_V_REF[igs];
            ag["v_err_filt"] = alg_lag(ag.N("v_err_filt"), AL_LAGE_A_VWF, ag.N("v_error"));
            delta_sbe = AL_K_SB * ag.N("v_error");
            x = AL_K_SBI * alg_slimit(ag.N("v_error"), AL_V_LIMIT);
            // The integrator holds while the upstream command dsbc_ul is at or past either limit,
            // and during capture. This prevents windup.
            if (ag.N("dsbc_ul") >= AL_SB_MAX || ag.N("dsbc_ul") <= 0 || ag.N("p_mode") == 1) x = 0.0;
            ag["delta_sbi"] = ag.N("delta_sbi") + x * AL_DT;
            ag["dsbc_al"] = delta_sbe + ag.N("delta_sbi") + AL_SB_REF;
            ag["delta_sbe"] = delta_sbe;
            // t_lo counts seconds since dsbc_al was last at or below zero.
            ag["t_lo"] = ag.N("dsbc_al") <= 0 ? 0.0 : ag.N("t_lo") + AL_DT;
        }

        bool td_stage = false;

        // There are two retract stages, each firing once because sb_mode is incremented after it.
        // Stage 1 fires below AL_H_SBR_TABLE[0] and ends the mode-1 PI. Stage 2 fires below
        // AL_H_SBR_TABLE[1].
        if (h < AL_H_SBR_TABLE[0] && ag.N("sb_mode") == 1) {
            ag["dsbc_ogs"] = ag.N("dsbc_al");
            ag["hud_sb_retract"] = true;
            ag["dr_wt"] = AL_A_DR_WT[igs] + AL_B_DR_WT[igs] * LN(ag.N("mass")) + ag.N("dr_re");
            // When recently closed, only the slow part of the unfiltered error counts. Otherwise
            // the filtered error is used.
            ag["ret_unsettled"] = AL_RETRACT_SETTLE_S > 0 && ag.N("t_lo") < AL_RETRACT_SETTLE_S;
            ag["dr_v_error"] = ag.B("ret_unsettled") ? AL_S_DR_VEL * Math.Min(0.0, ag.N("v_error")) : AL_S_DR_VEL * ag.N("v_err_filt");
            ag["sb_lim"] = AL_SB_MAX_RET;
            td_stage = true;
        }

        // Between the stages, wind is integrated so stage 2 uses its average over that span.
        if (h >= AL_H_SBR_TABLE[1] && ag.N("sb_mode") == 2) {
            ag["v_wind_int"] = ag.N("v_wind_int") + ag.N("v_wind_filt") * AL_DT;
            ag["delta_ti"] = ag.N("delta_ti") + AL_DT;
        }
        if (h < AL_H_SBR_TABLE[1] && ag.N("sb_mode") == 2) {
            ag["v_wind_filt"] = ag.N("v_wind_int") / ag.N("delta_ti");
            // i_short_rw 0 selects the first stage-2 limit; any other value selects the second.
            ag["sb_lim"] = ag.N("i_short_rw") == 0 ? AL_SB_MAX_TD[0] : AL_SB_MAX_TD[1];
            td_stage = true;
        }

        if (td_stage) {
            // sb_mode - 1 picks the height of the stage now firing. The EAS/TAS ratio enters
            // squared.
            double d_h = AL_S_DH * POW(ag.N("eas_filt") / MAX(ag.N("v_t_filt"), 1.0), 2) + AL_K_DH - AL_H_SBR_TABLE[I(ag.N("sb_mode")) - 1];
            double d_h_sb = AL_S_DR_DH * d_h + AL_K_DR_DH;
            double d_h_vw = AL_S_DR_WIND * ag.N("v_wind_filt");
            // dr_wt and dr_v_error are set only at stage 1, so stage 2 reuses them.
            ag["dr_total"] = ag.N("dr_wt") + ag.N("dr_v_error") + d_h_sb + d_h_vw + ag.N("dr_ci_xo") + ag.N("dr_srw");
            if (AL_RETRACT_SB_TERM) {
                // sensed-speedbrake term; while unsettled the mean retract angle is used
                double d_sb_ref = (ag.B("ret_unsettled") ? alg_sb_knee(AL_SB_OGS_MEAN) : alg_sb_sense(ag.N("dsbc_ogs"), ag.N("mass"))) - AL_SB_REF;
                // The short-field law keeps only a positive sensed term, capped and rescaled.
                if (ag.N("i_short_rw") == AL_SF_LAW_I_SHORT_RW)
                    d_sb_ref = AL_SF_LAW_SB_GAIN * Math.Min(Math.Max(d_sb_ref, 0.0), AL_SF_LAW_SB_MAX);
                ag["dr_total"] = ag.N("dr_total") + AL_S_DR_SB * d_sb_ref;
            }
            ag["d_h"] = d_h;
            // The retract command is clamped to [0, sb_lim] and also kept as dsbc_ret.
            ag["dsbc_al"] = alg_alimit(AL_S_SB_DR[igs] * ag.N("dr_total") + AL_K_SB_DR, 0.0, ag.N("sb_lim"));
            ag["dsbc_ret"] = ag.N("dsbc_al");
            Lex d1 = new Lex();
            d1["h"] = h; d1["sb_mode"] = ag["sb_mode"]; d1["dsbc"] = ag["dsbc_al"];
            d1["dr_total"] = ag["dr_total"]; d1["d_h"] = d_h; d1["x"] = nav["x"];
            RetAdds.Add(d1);
            ag["sb_mode"] = ag.N("sb_mode") + 1;
        }

        // final flare: cap the speedbrake low down, keep it open while still fast
        if (AL_FF_SB_RETRACT && ag.N("p_mode") == 4 && !ag.B("wowlon") && ag.N("i_short_rw") == 0) {
            // In final flare on a normal runway, the brake is capped low down. Higher up it is
            // held at least AL_FF_SB_OPEN while still fast, without exceeding sb_lim.
            if (h < AL_FF_SB_H) ag["dsbc_al"] = Math.Min(ag.N("dsbc_al"), AL_FF_SB_LIM);
            else if (ag.N("eas_filt") > AL_FF_SB_V) ag["dsbc_al"] = Math.Min(Math.Max(ag.N("dsbc_al"), AL_FF_SB_OPEN), ag.N("sb_lim"));
        }

        // touchdown-speed loop
        if (AL_TDV_ON && !ag.B("wowlon") && ag.N("sb_mode") >= 2 && h >= AL_TDV_H_OFF) {
            bool sf = ag.N("i_short_rw") != 0;
            // The target speed scales with the square root of the mass ratio, e.g. a ratio of 1.21
            // gives ×1.1.
            double keas_target = (sf ? AL_TD_KEAS_TARGET_SF : AL_TD_KEAS_TARGET)
                                 * AL_KT * Math.Sqrt(ag.N("mass") / AL_ORB_MASS);
            // short field: never below the floor
            if (sf) keas_target = Math.Max(keas_target, AL_TD_KEAS_FLOOR_SF * AL_KT);
            // The error is measured against the target plus the height-scheduled margin.
            double e = nav.N("eas") - alg_tdv_dv(h, sf) - keas_target;
            ag["tdv_e"] = e;
            double u = ag.N("dsbc_ul") + AL_TDV_K * e + ag.N("tdv_i");
            // The integrator advances only when that would not push a saturated output further
            // past its limit.
            if (!(u >= ag.N("sb_lim") && e > 0) && !(u <= 0 && e < 0))
                ag["tdv_i"] = ag.N("tdv_i") + AL_TDV_KI * e * AL_DT;
            ag["dsbc_al"] = alg_alimit(ag.N("dsbc_ul") + AL_TDV_K * e + ag.N("tdv_i"), 0.0, ag.N("sb_lim"));
        }

        // On the ground the fixed value replaces every command above, then the ground limit
        // applies.
        if (ag.B("wowlon")) ag["dsbc_al"] = AL_DSBC_WW;
        ag["dsbc_al"] = alg_alimit(ag.N("dsbc_al"), 0.0, ag.B("wowlon") ? AL_SB_MAX_GROUND : AL_SB_MAX);
    }

    // dV(h) schedule; sf selects the short-field table
    double alg_tdv_dv(double h, bool sf) {
        // AL_TDV_H is in descending order. With H [100, 50] and dV [10, 4], h 75 gives 7. Below
        // the last height the margin ramps to zero at h = 0, so h 25 gives 2.
        double[] v = sf ? AL_TDV_DV_SF : AL_TDV_DV;
        if (h >= AL_TDV_H[0]) return v[0];
        for (int i = 0; i < AL_TDV_H.Length - 1; i++) {
            if (h >= AL_TDV_H[i + 1])
                return v[i + 1] + (v[i] - v[i + 1]) * (h - AL_TDV_H[i + 1]) / (AL_TDV_H[i] - AL_TDV_H[i + 1]);
        }
        return v[v.Length - 1] * MAX(h, 0) / AL_TDV_H[AL_TDV_H.Length - 1];
    }

    public void alg_roll(Lex ag, Lex nav) {
        if (ag.N("lat_mode") == 1) {
            // Lateral capture mirrors pitch capture: a heading inside tolerance with small offset,
            // or heading held long enough.
            bool cap = ABS(nav.N("psi_gnd")) < AL_PSI_CAP;
            if (cap) ag["psi_n"] = ag.N("psi_n") + 1; else ag["psi_n"] = 0;
            if ((cap && ABS(nav.N("y")) < AL_Y_CAP) || ag.N("psi_n") * AL_DT > AL_TQ_LAT + 1e-9)
                ag["lat_mode"] = 2;
        }
        if (ag.B("autory")) ag["phi_max"] = nav.N("h") > AL_H_WL ? AL_PHI_M1 : AL_PHI_M2;
        else ag["phi_max"] = AL_PHI_M3;

        double y_lim = alg_slimit(nav.N("y"), AL_Y_LIMIT);
        // The integrator input is clipped more tightly than the proportional offset.
        double y_in = alg_slimit(y_lim, AL_Y_INLIM);
        double ul = -AL_K_Y1 * (y_lim + AL_K_YDOT * nav.N("y_dot"));
        ag["y_int"] = ag.N("y_int") + y_in * AL_DT;
        // The integrator is zero until autory is on and the lateral mode is captured.
        if (!ag.B("autory") || ag.N("lat_mode") == 1) ag["y_int"] = 0.0;
        ul -= AL_A_INT * ag.N("y_int");
        // When a fade starts (n == AL_N_FADER), the gap from the last command is split into N
        // steps. Each cycle then removes one step. With N 4 and gap Δ, outputs are ul + 0.75Δ,
        // 0.5Δ, 0.25Δ, then ul.
        if (ag.N("n") > 0 && ag.N("n") == AL_N_FADER) ag["bias"] = (ag.N("phic_ul") - ul) / AL_N_FADER;
        if (ag.N("n") > 0) {
            ag["n"] = ag.N("n") - 1;
            ag["phic_ul"] = ul + ag.N("n") * ag.N("bias");
        } else ag["phic_ul"] = ul;
        ag["phic_al"] = alg_slimit(ag.N("phic_ul"), ag.N("phi_max"));
    }

    public void alg_touchdown_rollout(Lex ag, Lex nav) {
        // The roll command is turned into rc through the qbar-scheduled gain, and the bank command
        // is then zeroed.
        ag["rc"] = alg_k_r_of(nav.N("qbar")) * ag.N("phic_al");
        ag["phic_al"] = 0.0;
    }

    public void alg_cycle(Lex ag, Lex nav) {
        // Ground flags are copied first because every law below reads them from ag.
        ag["wowlon"] = nav.B("wowlon");
        ag["flatturn"] = nav.B("flatturn");
        alg_pitch_trajectory(ag, nav);

        // On the ground the pitch laws are skipped except final flare, which itself stops after
        // its init. nz_c therefore keeps its last value.
        if (!ag.B("wowlon") || ag.N("p_mode") == 4) {
            switch (I(ag.N("p_mode"))) {
                case 1: alg_trajectory_capture(ag, nav); break;
                case 2: alg_steep_gs(ag, nav, false); break;
                case 3: alg_fsgs(ag, nav); break;
                case 4: alg_final_flare(ag, nav); break;
            }
        }

        alg_nz_compensate(ag);
        alg_speedbrake(ag, nav);
        alg_roll(ag, nav);
        if (ag.B("flatturn")) alg_touchdown_rollout(ag, nav);
        ag["ncyc"] = ag.N("ncyc") + 1;
    }

    /// <summary>Outer-loop Nz command → total normal load, bounded by
    /// TG_NZ_TOTAL_LIM.</summary>
    public double alg_nz_total(double nzc, double gamma, double bank_tg) {
        // The cosine is floored at 0.2, so steep or inverted bank caps the turn factor at 5. With
        // γ 0 and bank 60 the total is 2 + nzc before the symmetric limit.
        double n = Math.Max(COS(bank_tg), 0.2);     // coordinated-turn normal Nz
        double nz_tot = Math.Cos(gamma * Math.PI / 180.0) / n + nzc;
        return Math.Max(-TG_NZ_TOTAL_LIM, Math.Min(TG_NZ_TOTAL_LIM, nz_tot));
    }
    }   // class Alg
}
