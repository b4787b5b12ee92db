/*
 * Exposes a calculation engine to kOS scripts as suffixes. EDSETUP runs the setup once, and EDDRAW
 * runs one calculation on 33 or 34 reads. Before applying and committing the resulting ops, EDDRAW
 * checks that every op and pending write is finite. EDERROR, EDN and EDMS report the last error,
 * the count of successful draws and their average time. Any exception clears the environment and
 * returns an "error ..." string.
 */
using System;
using System.Diagnostics;
using kOS.Safe.Execution;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace TelviRia {
public class EdHost {
    readonly TdEnv env;
    readonly EdCalc calc;
    readonly Func<bool> failHook;
    bool ready = false;

    public int N = 0;
    double ms = 0; int msN = 0;
    public string Error = "";

    public EdHost(ICpu c, Func<bool> fail) {
        failHook = fail;
        env = new TdEnv(c);
        calc = new EdCalc(env);
    }

    /// <summary>
    /// Records the exception's type name and message in Error, then returns that text prefixed with
    /// "error ".
    /// </summary>
    StringValue Err(Exception ex) {
        Error = ex.GetType().Name + ": " + ex.Message;
        env.Clear();
        return new StringValue("error " + Error);
    }

    // refuse a NaN/Infinity in the ops, the gotolocal writes and the local-dict writes
    static void Finite(Structure v, string what) {
        // Lists are checked recursively, so a NaN nested anywhere in a list throws with the given
        // label.
        if (v is ScalarValue sv) { double d = sv.GetDoubleValue();
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new Exception(what + " not finite"); }
        if (v is ListValue lv) foreach (Structure x in lv) Finite(x, what);
    }

    // once per program
    public StringValue Setup() {
        // ready becomes true only after calc.Setup succeeds. A failure resets it, so Draw refuses
        // until a later Setup succeeds.
        try { env.Clear(); calc.Setup(); env.Clear(); ready = true; Error = ""; return new StringValue(""); }
        catch (Exception ex) { ready = false; return Err(ex); }
    }

    // once per read
    public Structure Draw(ListValue inp) {
        var sw = Stopwatch.StartNew();
        try {
            if (failHook != null && failHook()) throw new Exception("test failure (VMSOCKFAIL)");
            if (!ready) throw new Exception("EDSETUP not done");
            if (inp.Count != 33 && inp.Count != 34)
                throw new Exception("EDDRAW: " + inp.Count + " reads, not 33 or 34");
            env.Clear(); calc.Draw(inp);
            // These checks run before WApply.Ops and Commit, so one non-finite value stops the
            // draw before anything is applied.
            foreach (Structure e in calc.Ops) Finite(e, "an op");
            foreach (var kv in env.Gw) Finite(kv.Value, kv.Key);
            foreach (var kv in env.Lw) foreach (var s in kv.Value) Finite(s.Value, "a slot");
            ListValue send = new ListValue();
            WApply.Ops(calc.Ops, true);
            env.Commit();
            // Only successful draws add time. For example, 12 ms over 3 calls makes Ms return
            // "4.0000 ms/call over 3".
            ms += sw.Elapsed.TotalMilliseconds;
            msN++; N++;
            return send;
        } catch (Exception ex) { return Err(ex); }
    }

    public string Ms() { return msN != 0 ? (ms / msN).ToString("F4") + " ms/call over " + msN : "-"; }
}

public static class EdReg {
    static SuffixGetDlg<ScalarValue> ue;
    public static EdHost Register(ICpu cpu, Action<string, ISuffix> add, Func<bool> fail) {
      EdHost h = new EdHost(cpu, fail);
      add("EDSETUP", new Suffix<StringValue>(() => h.Setup()));
      add("EDDRAW", new OneArgsSuffix<Structure, ListValue>(l => h.Draw(l)));
      add("EDERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
      add("EDGDL", new Suffix<ScalarValue>(() => ScalarValue.Create(1)));
      add("EDN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
      add("EDMS", new Suffix<StringValue>(() => new StringValue(h.Ms())));
      return h;
    }
}
}
