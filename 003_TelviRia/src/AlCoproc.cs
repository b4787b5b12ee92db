/*
 * Exposes the flight algorithms to a kOS script as suffixes. ALSETUP parses three constant strings
 * and builds the Taemg, Fcs and Alg objects. Each other entry point starts a stopwatch, requires
 * that setup, may throw once on request, and hands the kOS lexicons to AlgKos. Exceptions never
 * reach the script: the message goes to Err (ALERROR) and the call returns FAIL or an "error ..."
 * string, so the script checks the result instead of crashing. Register binds every suffix to one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace TelviRia {

#region the suffix surface: the vehicle's shell work, per cycle ------

public class AlCoproc {
    /// <summary>
    /// Sentinel that the scalar entry points return on any exception; the script compares against
    /// it and then reads ALERROR.
    /// </summary>
    public const double FAIL = -99999d;

    public string Err = "";
    /// <summary>
    /// Need checks A alone; Setup assigns or clears A, F and T together.
    /// </summary>
    public Alg A = null;       // the constructed algorithms
    public Fcs F = null;
    public Taemg T = null;
    // when set, the next entry point throws once, so the script's
    // fallback can be exercised
    public bool TestBreak;

    private void Brk() {
        if (TestBreak) {
            // Cleared before the throw, so exactly one call fails per arming.
            TestBreak = false;
            throw new InvalidOperationException("TestBreak (the VM's " +
                "forced failure)");
        }
    }

    // Stopwatch ticks around every suffix body; LastMs holds the last
    // call's time, a failed call included
    private Stopwatch sw = new Stopwatch();
    public double LastMs = 0;

    private void Need() {
        if (A == null) throw new InvalidOperationException(
            "ALSETUP first (" + Err + ")");
    }
    private void T0() { sw.Reset(); sw.Start(); }
    /// <summary>
    /// LastMs is in milliseconds; Setup is not timed and leaves it unchanged.
    /// </summary>
    private void T1() { sw.Stop(); LastMs = sw.Elapsed.TotalMilliseconds; }

    /// <summary>
    /// Stops the timer so LastMs also covers the failed call. String entry points return the "error
    /// " text; scalar ones discard it and return FAIL.
    /// </summary>
    private string Fail(Exception e) {
        T1();
        Err = e.GetType().Name + ": " + e.Message;
        return "error " + Err;
    }

    /// <summary>
    /// Runs inside each caller's try, so a wrong count ends up in Err, e.g. three values to FCTAEM
    /// give "FCTAEM(tg, st, dt, ceiling): 3 arguments".
    /// </summary>
    private static void Args(Structure[] a, int n, string usage) {
        if (a == null || a.Length != n)
            throw new ArgumentException(usage + ": " +
                (a == null ? 0 : a.Length) + " arguments");
    }

    public BooleanValue Setup(StringValue alConst, StringValue tgConst,
                              StringValue atm) {
        try {
            // All three strings are parsed before any object is built; a parse failure drops to
            // the catch with nothing built.
            Dictionary<string, object> al = KsConst.Parse(alConst.ToString());
            Dictionary<string, object> tg = KsConst.Parse(tgConst.ToString());
            Dictionary<string, object> sa = KsConst.Parse(atm.ToString());
            // TAEM constants with atm overlaid (last wins)
            Dictionary<string, object> gC = new Dictionary<string, object>(
                tg, StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively, so an atm key "Mach" replaces a TAEM key "mach";
            // atm values reach only Taemg.
            foreach (KeyValuePair<string, object> kv in sa)
                gC[kv.Key] = kv.Value;
            // boot constants, plus the TAEM ones they lack
            Dictionary<string, object> pC = new Dictionary<string, object>(
                al, StringComparer.OrdinalIgnoreCase);
            // The reverse precedence: an alConst key keeps its value, and a TAEM key is copied in
            // only when alConst lacks it.
            foreach (KeyValuePair<string, object> kv in tg)
                if (!pC.ContainsKey(kv.Key)) pC[kv.Key] = kv.Value;

            // Locals are built first and copied to the fields only after all three constructors
            // succeed.
            Taemg T = new Taemg(gC);
            Fcs F = new Fcs(tg);
            Alg A = new Alg(pC);
            this.T = T; this.F = F; this.A = A; Err = "";
            return BooleanValue.True;
        } catch (Exception e) {
            // A failed Setup also discards any earlier successful setup, so ALREADY turns false
            // until a later Setup succeeds.
            this.A = null; this.F = null; this.T = null;
            Err = e.GetType().Name + ": " + e.Message;
            return BooleanValue.False;
        }
    }

    public ScalarValue Step(Lexicon ags, Lexicon nav, Lexicon fc) {
        try { T0();
            // Need runs before Brk, so a call made before setup fails without using up an armed
            // TestBreak.
            Need(); Brk();
            double ntot = AlgKos.Step(this.A, this.T, ags, nav, fc);
            T1(); return new ScalarDoubleValue(ntot);
        } catch (Exception e) {
            Fail(e);
            return new ScalarDoubleValue(FAIL);
        }
    }

    public StringValue Cycle(Lexicon ags, Lexicon nav) {
        try { T0();
            Need(); Brk();
            // An empty string means success; a failure returns "error " plus the exception text.
            AlgKos.Cycle(this.A, ags, nav); T1(); return new StringValue("");
        } catch (Exception e) {
            return new StringValue(Fail(e));
        }
    }

    public ScalarValue FcTaem(params Structure[] a) {
        try { T0();
            Need(); Brk();
            Args(a, 4, "FCTAEM(tg, st, dt, ceiling)");
            // A non-lexicon first or second argument fails the cast and is caught like any other
            // error. AlgKos skips the cap when ceiling is 1.0e8 or more.
            double d = AlgKos.Taem(this.F, this.T, (Lexicon)a[0], (Lexicon)a[1],
                AlgKos.Num(a[2]), AlgKos.Num(a[3]));
            T1(); return new ScalarDoubleValue(d);
        } catch (Exception e) {
            Fail(e);
            return new ScalarDoubleValue(FAIL);
        }
    }

    public StringValue FcWindow(Lexicon tg, ScalarValue nz_meas,
                                ScalarValue qbar) {
        try { T0();
            Need(); Brk();
            AlgKos.Window(this.F, tg, nz_meas.GetDoubleValue(),
                          qbar.GetDoubleValue()); T1(); return new StringValue("");
        } catch (Exception e) {
            return new StringValue(Fail(e));
        }
    }

    public StringValue FcSeed(params Structure[] a) {
        try { T0();
            Need(); Brk();
            Args(a, 5, "FCSEED(tg, a_ent, nz0, qbar, mach)");
            AlgKos.Seed(this.F, (Lexicon)a[0], AlgKos.Num(a[1]),
                AlgKos.Num(a[2]), AlgKos.Num(a[3]), AlgKos.Num(a[4]));
            T1(); return new StringValue("");
        } catch (Exception e) {
            return new StringValue(Fail(e));
        }
    }

    public ScalarValue FcAlAlpha(params Structure[] a) {
        try { T0();
            Need(); Brk();
            Args(a, 6, "FCALALPHA(fc, nz_total, qbar, mach, dt, amax)");
            double r = AlgKos.AlAlpha(this.F, this.T, (Lexicon)a[0],
                AlgKos.Num(a[1]), AlgKos.Num(a[2]), AlgKos.Num(a[3]),
                AlgKos.Num(a[4]), AlgKos.Num(a[5]));
            T1(); return new ScalarDoubleValue(r);
        } catch (Exception e) {
            Fail(e);
            return new ScalarDoubleValue(FAIL);
        }
    }

    public StringValue FcAlTrim(params Structure[] a) {
        try { T0();
            Need(); Brk();
            Args(a, 5, "FCALTRIM(fc, nz_cmd, nz_meas, qbar, dt)");
            AlgKos.AlTrim(this.F, (Lexicon)a[0], AlgKos.Num(a[1]),
                AlgKos.Num(a[2]), AlgKos.Num(a[3]), AlgKos.Num(a[4]));
            T1(); return new StringValue("");
        } catch (Exception e) {
            return new StringValue(Fail(e));
        }
    }

    // the unlagged alpha feedforward alone, from three scalars
    public ScalarValue FcAlphaFf(ScalarValue nz, ScalarValue qbar,
                                 ScalarValue mach) {
        try { T0();
            Need(); Brk();
            // Calls Fcs directly, with no lexicon read or written; Finite turns a NaN or infinite
            // result into an exception, so the script gets FAIL.
            double r = AlgKos.Finite(this.F.fcs_alpha_ff(nz.GetDoubleValue(),
                qbar.GetDoubleValue(), mach.GetDoubleValue()));
            T1(); return new ScalarDoubleValue(r);
        } catch (Exception e) {
            Fail(e);
            return new ScalarDoubleValue(FAIL);
        }
    }

    // the suffixes this object adds to its kOS host
    public static void Register(AlCoproc c, Action<string, ISuffix> add) {
        // Every delegate is bound to the instance c, so the suffixes share its state, including
        // Err, LastMs and TestBreak.
        add("ALSETUP", new ThreeArgsSuffix<BooleanValue, StringValue,
            StringValue, StringValue>(c.Setup, ""));
        // ALREADY, ALERROR and ALMS are read-only getters and never throw.
        add("ALREADY", new Suffix<BooleanValue>(
            () => (BooleanValue)(c.A != null), ""));
        add("ALERROR", new Suffix<StringValue>(
            () => (StringValue)c.Err, ""));
        add("ALMS", new Suffix<ScalarValue>(
            () => (ScalarValue)c.LastMs, ""));
        add("ALSTEP", new ThreeArgsSuffix<ScalarValue, Lexicon, Lexicon,
            Lexicon>(c.Step, ""));
        add("ALCYCLE", new TwoArgsSuffix<StringValue, Lexicon, Lexicon>(
            c.Cycle, ""));
        // Entry points with more than three arguments are registered as variable-argument
        // suffixes, so their argument count is checked only at run time by Args.
        add("FCTAEM", new VarArgsSuffix<ScalarValue, Structure>(
            c.FcTaem, ""));
        add("FCWINDOW", new ThreeArgsSuffix<StringValue, Lexicon,
            ScalarValue, ScalarValue>(c.FcWindow, ""));
        add("FCSEED", new VarArgsSuffix<StringValue, Structure>(
            c.FcSeed, ""));
        add("FCALALPHA", new VarArgsSuffix<ScalarValue, Structure>(
            c.FcAlAlpha, ""));
        add("FCALTRIM", new VarArgsSuffix<StringValue, Structure>(
            c.FcAlTrim, ""));
        add("FCALPHAFF", new ThreeArgsSuffix<ScalarValue, ScalarValue,
            ScalarValue, ScalarValue>(c.FcAlphaFf, ""));
    }
}

#endregion
}
