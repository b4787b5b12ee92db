using System;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;
using UnityEngine;
namespace TelviRia
{
  // kOS-facade wrapper around the entry guidance engine. Lifecycle:
  //   VM: LIST(CE,DEGTORAD,RADTODEG) EGSETUP -> host.Setup; per pass
  //       LIST(talag, rvec, vvec, nine scalars) EGSTEP -> host.Step,
  //       which loads a FRESH EntryGuid from the cache, runs it, and
  //       commits the banks back iff nothing threw and the output is
  //       finite. Faults return "error ..." and set EGERROR. EGN counts
  //       valid completions, EGMS is the mean per-STEP wall ms.
  public class EgLiveEnv : IEgEnv
  {
    ICpu cpu;
    public EgLiveEnv(ICpu c, Func<Structure, Vector3d> i) { cpu = c; vin = i; }
    /// <summary>
    /// Names get a "$" prefix on both read and write, so Get and Set always address the same VM
    /// variable.
    /// </summary>
    public Structure Get(string name)
    { return Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + name)); }
    public void Set(string name, Structure v) { cpu.SetGlobal("$" + name, v); }
    readonly Func<Structure, Vector3d> vin;
    public Vector3d Vec(Structure s) { return vin(s); }
  }

  public class EgHost
  {
    ICpu cpu;
    Func<Structure, Vector3d> vin;
    Func<bool> fail;
    EgCache cache = new EgCache();
    double ce = double.NaN, d2r, r2d;
    public int N;
    double msSum;
    public string Error = "";
    public EgHost(ICpu c, Func<Structure, Vector3d> i, Func<bool> f)
    { cpu = c; vin = i; fail = f; }

    /// <summary>
    /// Error is never cleared here, so EGERROR keeps the last fault even after later successful
    /// steps.
    /// </summary>
    string Err(Exception ex)
    { Error = ex.GetType().Name + ": " + ex.Message; return "error " + Error; }

    // Test-only failure hook: returns true -> Step fails exactly like a
    // config error. A null hook means no hook.

    public StringValue Setup(ListValue l)
    {
      try { ce = EntryGuid.Num(l[0]); d2r = EntryGuid.Num(l[1]); r2d = EntryGuid.Num(l[2]);
            return new StringValue(""); }
      catch (Exception ex) { return new StringValue(Err(ex)); }
    }

    void Parse(ListValue l, out bool tal, out Vector3d rv, out Vector3d vv,
               out double[] d)
    {
      // Exact, not a lower bound: letting a caller append an argument must be
      // explicit, not ignored, because this class has no defaults to hide behind.
      if (l.Count != 12) throw new ArgumentException(
        "EG input list has " + l.Count + " items, not 12");
      tal = EntryGuid.Bool(l[0]); rv = vin(l[1]); vv = vin(l[2]); d = new double[12];
      // Slots 0-2 of d stay unused so that d[k] matches list position k for the nine scalars.
      for (int k = 3; k < 12; k++) d[k] = EntryGuid.Num(l[k]);
    }

    // a FRESH guidance solution per pass, loaded from the cache.
    EntryGuid Fresh(bool tal, IEgEnv env)
    {
      // ce starts as NaN, so any Step before a successful EGSETUP fails here.
      if (double.IsNaN(ce)) throw new InvalidOperationException("EGSETUP not called");
      var g = new EntryGuid(); g.CE = ce; g.DEGTORAD = d2r; g.RADTODEG = r2d;
      g.Load(env, cache, tal); return g;
    }

    static double Run(EntryGuid g, Vector3d rv, Vector3d vv, double[] d, double now2)
    { return g.Run(rv, vv, d[3], d[4], d[5], d[6], d[7], d[8], d[9], d[10], now2,
                   d[11]); }

    public Structure Step(ListValue l)
    {
      try
      {
        // The hook throws inside the try, so it surfaces as "error ..." and sets Error like any
        // other fault, leaving N and msSum untouched.
        if (fail != null && fail()) throw new InvalidOperationException(
          "the VM's failure test");
        // Timing starts after the failure hook and is added to msSum only on success, so EGMS
        // averages exactly the N passes that EGN counts.
        long t0 = Stopwatch.GetTimestamp();
        bool tal; Vector3d rv, vv; double[] d; Parse(l, out tal, out rv, out vv, out d);
        var env = new EgLiveEnv(cpu, vin);
        var g = Fresh(tal, env);
        // The tenth list item, d[10], is passed both as a regular argument and as now2.
        double r = Run(g, rv, vv, d, d[10]);
        if (double.IsNaN(r) || double.IsInfinity(r)) throw new ArithmeticException(
          "non-finite bank");
        // Commit is reached only after Run returned and the bank passed the finite check, so a
        // throwing or non-finite pass writes nothing back.
        g.Commit(env);
        N++;
        msSum += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        return ScalarValue.Create(r);
      }
      catch (Exception ex) { return new StringValue(Err(ex)); }
    }

    /// <summary>
    /// "-" avoids dividing by zero before the first completed pass; 12.5 ms over 5 passes gives
    /// "2.500".
    /// </summary>
    public string Ms() { return N > 0 ? (msSum / N).ToString("0.000") : "-"; }
  }

  // Suffix registration. Returns the host.
  public static class EgReg
  {
    public static EgHost Register(ICpu cpu, Action<string, ISuffix> add,
      Func<Structure, Vector3d> vin, Func<Vector3d, Structure> vout,
      Func<bool> fail)
    {
      var h = new EgHost(cpu, vin, fail);
      add("EGSETUP", new OneArgsSuffix<StringValue, ListValue>(h.Setup));
      add("EGSTEP", new OneArgsSuffix<Structure, ListValue>(h.Step));
      add("EGERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
      add("EGN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
      add("EGMS", new Suffix<StringValue>(() => new StringValue(h.Ms())));
      return h;
    }
  }
}
