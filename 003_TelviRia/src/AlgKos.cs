using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;

namespace TelviRia {
#region marshalling ------------------------------------------------------

/// <summary>
/// Converts between kOS lexicons and Lex tables. Each entry point works on a copy and writes back
/// only what changed. Every conversion and finiteness check runs before the first write, so a
/// failing call leaves the script's lexicons as they were.
/// </summary>
public static class AlgKos {

    // ---- kOS <-> XKos, lossless -------------------------------------

    // a scalar keeps its kOS kind: an Int comes out as int, anything
    // else as double
    public static object FromKos(Structure s) {
        ScalarValue s_nu = s as ScalarValue;
        if (s_nu != null)
            return s_nu.IsInt ? (object)s_nu.GetIntValue() : s_nu.GetDoubleValue();
        BooleanValue s_bo = s as BooleanValue;
        if (s_bo != null) return s_bo.Value;
        StringValue s_st = s as StringValue;
        if (s_st != null) return s_st.ToString();
        return s;   // lexicon / list / vector: passed through as is
    }

    // every entry of a lexicon, keyed by the key's string form
    public static Lex All(Lexicon l) {
        Lex r = new Lex();
        foreach (KeyValuePair<Structure, Structure> kv in l)
            r[kv.Key.ToString()] = FromKos(kv.Value);
        return r;
    }

    // the keys each entry point reads and writes back, and nothing else
    private static readonly string[] FC_STEP =
        new string[] { "bank", "bank_rate" };
    private static readonly string[] TG_PITCH = new string[] {
        "nz_total", "nzl_trim", "qbref", "alpha_rl", "alpha_rl_bind",
        "nz_sat", "alpha_ff", "alpha_lim_hi" };
    private static readonly string[] TG_WINDOW = new string[] {
        "nz_total", "nzl_trim", "alpha_rl_bind", "nz_sat" };
    private static readonly string[] TG_SEED =
        new string[] { "nzl_trim", "alpha_rl" };
    private static readonly string[] ST_PITCH =
        new string[] { "qbar", "mach" };
    private static readonly string[] FC_ALPHA = new string[] {
        "trim", "alpha_rl", "nz_sat", "alpha_ff", "rl_bind" };
    private static readonly string[] FC_TRIM = new string[] {
        "trim", "nz_sat", "rl_bind", "nz_err" };

    /// <summary>
    /// A listed key that the lexicon lacks is left out rather than set to a default, so the
    /// algorithm sees it as absent.
    /// </summary>
    public static Lex Pick(Lexicon l, string[] keys) {
        Lex r = new Lex();
        Structure v;
        foreach (string k in keys)
            if (l.TryGetValue(new StringValue(k), out v))
                r[k] = FromKos(v);
        return r;
    }

    // ---- kOS -> XKos: only what the lexicon already holds -----------

    // a kOS scalar as a double; anything else is an error
    public static double Num(Structure s) {
        ScalarValue s_nu = s as ScalarValue;
        if (s_nu == null)
            throw new InvalidCastException("not a number: " +
                (s == null ? "null" : s.GetType().Name));
        return s_nu.GetDoubleValue();
    }

    // kOS rejects NaN and infinity, so fail here before anything is
    // written back
    public static double Finite(double d) {
        if (Double.IsNaN(d) || Double.IsInfinity(d))
            throw new ArithmeticException("not a finite number");
        return d;
    }

    private static Structure ToKos(object v, Structure old) {
        if (v is int) return new ScalarIntValue((int)v);
        if (v is double) {
            double d = Finite((double)v);
            // a whole number keeps the Int kind the key held before,
            // as long as it fits
            ScalarValue was = old as ScalarValue;
            // A whole double written over a key that held an Int stays Int. For example, 3.0 over
            // a held 2 becomes Int 3, while 2.5 becomes a double. A key with no prior value always
            // gets a double.
            if (was != null && was.IsInt && d == Math.Floor(d)
                && Math.Abs(d) < 2147483647)
                return new ScalarIntValue((int)d);
            return new ScalarDoubleValue(d);
        }
        if (v is bool) return new BooleanValue((bool)v);
        if (v is string) return new StringValue((string)v);
        Lex m = v as Lex;
        if (m != null) {
            Lexicon lx = new Lexicon();
            foreach (KeyValuePair<string, object> kv in m) {
                // Nested kOS structures go in as they are. Nested plain values are converted with
                // no prior kind, so their doubles never become Int.
                if (kv.Value is Structure)
                    lx[new StringValue(kv.Key)] = (Structure)kv.Value;
                else
                    lx[new StringValue(kv.Key)] = ToKos(kv.Value, null);
            }
            return lx;
        }
        // Any other type, float and long included, has no mapping and throws.
        throw new InvalidCastException("no kOS value for " +
            (v == null ? "null" : v.GetType().Name));
    }

    // doubles compare by exact bits, so a value that did not change
    // is not written back
    private static bool Same(object a, object b) {
        // Bit comparison makes 0.0 and -0.0 differ, so a zero that changes sign is written back.
        if (a is double && b is double)
            return BitConverter.DoubleToInt64Bits((double)a) ==
                   BitConverter.DoubleToInt64Bits((double)b);
        // A mixed int and double pair is decided through Lex.Num on both sides, not by kind.
        if ((a is int || a is double) && (b is int || b is double))
            return Lex.Num(a) == Lex.Num(b);
        // Strings ignore case, so a change of case alone is not written back.
        if (a is string && b is string)
            return String.Equals((string)a, (string)b,
                                 StringComparison.OrdinalIgnoreCase);
        if (a is bool && b is bool) return (bool)a == (bool)b;
        return Object.ReferenceEquals(a, b);
    }

    // the keys the call changed or added, converted up front and
    // written into kOS only on Commit
    public class Pending {
        private Lexicon dst;
        private List<StringValue> keys = new List<StringValue>();
        private List<Structure> vals = new List<Structure>();

        /// <summary>
        /// Every key of after is a candidate, including keys absent from before, which are added to
        /// dst. Keys removed from after are never deleted from dst. ToKos runs here, so a
        /// non-finite or unmappable value throws before Commit touches dst.
        /// </summary>
        public Pending(Lexicon dst, Lex before, Lex after) {
            this.dst = dst;
            object old;
            foreach (KeyValuePair<string, object> kv in after) {
                // kOS structures are skipped. The ones FromKos passed through are already the
                // script's own objects, and a replacement structure is not written.
                if (kv.Value is Structure) continue;
                bool was = before.TryGetValue(kv.Key, out old);
                if (was && Same(old, kv.Value)) continue;
                StringValue k = new StringValue(kv.Key);
                Structure held = null;
                // The held kOS value supplies the Int kind for ToKos; a new key has none.
                if (was) dst.TryGetValue(k, out held);
                keys.Add(k);
                vals.Add(ToKos(kv.Value, held));
            }
        }

        public void Commit() {
            for (int i = 0; i < keys.Count; i++)
                dst[keys[i]] = vals[i];
        }

        public int Count { get { return keys.Count; } }
    }

    // ret.log: the algorithm's addendum lexicons are appended to
    // ags["ret_log"]. Called only after every computation, so a thrown
    // arithmetic leaves the lexicons untouched.
    private static void AppendRetLog(Alg A, Lexicon ags,
                                     List<Lexicon> adds) {
        // With no entries, no "ret_log" key, or a value that is not a list, the entries are
        // dropped silently.
        if (adds.Count == 0) return;
        Structure held;
        if (!ags.TryGetValue(new StringValue("ret_log"), out held))
            return;
        ListValue lv = held as ListValue;
        if (lv == null) return;          // shell may not have built it yet
        foreach (Lexicon a in adds)
            lv.Add(a);
    }

    private static List<Lexicon> RetLexicons(Alg A) {
        List<Lexicon> r = new List<Lexicon>();
        foreach (Lex d in A.RetAdds)
            r.Add((Lexicon)ToKos(d, null));
        return r;
    }

    // one algorithm cycle, the bank slew, and the total load factor
    public static double Step(Alg A, Taemg T, Lexicon ags, Lexicon nav,
                              Lexicon fc) {
        // Cleared first so that entries left by an earlier call that threw do not leak into this
        // call's log.
        A.RetAdds.Clear();   // per entry-point call, never cumulative
        Lex A0 = All(ags);
        Lex a = new Lex(A0);
        Lex n = All(nav);
        // Only bank and bank_rate are read from fc, so only they can be compared and written back
        // there.
        Lex F0 = Pick(fc, FC_STEP);
        Lex f = new Lex(F0);
        A.alg_cycle(a, n);

        double bm, bdm;
        T.taemg_roll_lim(n.N("mach"), out bm, out bdm);
        double bk, bdkn;
        // Read after alg_cycle, so the slew follows this cycle's phic_al, limited by the roll
        // limits for the current mach.
        Taemg.taemg_bank_slew(f.N("bank"), a.N("phic_al"),
                              f.N("bank_rate"), A.AL_DT, bm, bdm,
                              out bk, out bdkn);
        // Set before alg_nz_total so that the load factor uses the slewed bank, not the incoming
        // one.
        f["bank"] = bk; f["bank_rate"] = bdkn;

        double ntot = Finite(A.alg_nz_total(a.N("nzc"), n.N("gamma"),
                                            f.N("bank")));
        Pending pa = new Pending(ags, A0, a);
        Pending pf = new Pending(fc, F0, f);
        // the log lexicons are built before anything is written
        List<Lexicon> logAdds = RetLexicons(A);
        // Reached only after every computation and conversion has succeeded.
        pa.Commit();
        pf.Commit();
        AppendRetLog(A, ags, logAdds);
        A.RetAdds.Clear();
        return ntot;
    }

    // one algorithm cycle, ags written back
    public static void Cycle(Alg A, Lexicon ags, Lexicon nav) {
        A.RetAdds.Clear();
        Lex A0 = All(ags);
        Lex a = new Lex(A0);
        A.alg_cycle(a, All(nav));
        Pending pa = new Pending(ags, A0, a);
        List<Lexicon> logAdds = RetLexicons(A);
        pa.Commit();
        AppendRetLog(A, ags, logAdds);
        A.RetAdds.Clear();
    }

    // the TAEM alpha command, capped by the ceiling, then slewed
    public static double Taem(Fcs F, Taemg T, Lexicon tg, Lexicon st,
                              double dt, double ceiling) {
        Lex t = Pick(tg, TG_PITCH);
        // Here t is the before state and T0 the working copy, the reverse of the naming in Step.
        Lex T0 = new Lex(t);
        Lex s = Pick(st, ST_PITCH);
        double target = F.fcs_alpha_cmd(T0, s);
        // A ceiling of 1.0e8 or more means no cap.
        if (ceiling < 1.0e8) target = Math.Min(target, ceiling);
        // The slew moves T0 toward target at the mach-dependent rate. The unslewed target is what
        // gets returned.
        F.fcs_alpha_slew(T0, target, dt, T.taemg_alpha_rate(s.N("mach")));
        // Checked after the slew but before the commit, so a non-finite target writes nothing.
        Finite(target);
        Pending pg = new Pending(tg, t, T0);
        pg.Commit();
        return target;
    }

    public static void Window(Fcs F, Lexicon tg, double nz_meas,
                              double qbar) {
        Lex w = Pick(tg, TG_WINDOW);
        Lex W0 = new Lex(w);
        F.fcs_window_end(W0, nz_meas, qbar);
        Pending pw = new Pending(tg, w, W0);
        pw.Commit();
    }

    public static void Seed(Fcs F, Lexicon tg, double a_ent, double nz0,
                            double qbar, double mach) {
        Lex tgv = Pick(tg, TG_SEED);
        Lex T0 = new Lex(tgv);
        F.fcs_trim_seed(T0, a_ent, nz0, qbar, mach);
        Pending pt = new Pending(tg, tgv, T0);
        pt.Commit();
    }

    public static double AlAlpha(Fcs F, Taemg T, Lexicon fc, double nz_total,
                                 double qbar, double mach, double dt,
                                 double amax) {
        Lex f = Pick(fc, FC_ALPHA);
        Lex P0 = new Lex(f);
        double r = Finite(F.fcs_al_alpha(P0, nz_total, qbar, mach, dt,
                             T.taemg_alpha_rate(mach), amax));
        Pending pc = new Pending(fc, f, P0);
        pc.Commit();
        return r;
    }

    public static void AlTrim(Fcs F, Lexicon fc, double nz_cmd,
                              double nz_meas, double qbar, double dt) {
        Lex f = Pick(fc, FC_TRIM);
        Lex P0 = new Lex(f);
        F.fcs_al_trim(P0, nz_cmd, nz_meas, qbar, dt);
        Pending pt = new Pending(fc, f, P0);
        pt.Commit();
    }
}

#endregion
}
