using System;
using System.Collections.Generic;
using System.Diagnostics;
using kOS.Safe.Execution;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace HoloHud {
// ---------------------------------------------------------------
// Host: the environment over the live kOS CPU plus the wall-clock
// counter the calculation's cost is measured with
// ---------------------------------------------------------------
//  - dry run: the tracked globals and slot lists are snapshotted,
//    the calculation runs on the overrides and is never committed,
//    and Cmp compares the state the calculation left against what
//    the CPU holds.
//  - commit: every calculation runs on the overrides and commits at
//    the end, so a failure anywhere leaves the display on the last
//    state that worked rather than the failing frame's.
// Only calls that succeed are counted in the timing.
public class HudHost {
	private readonly ICpu cpu;
	private readonly HudDryEnv env;
	private readonly HudCalc calc;
	private readonly Func<Structure, Vector3d> vin;
	private readonly Func<bool> failHook;

	private bool dry;
	public int N;
	private double ms;
	private int msN;
	public string Error = "";
	public string DiffKey = "";
	/// <summary>
	/// Keys are case-insensitive, like kOS identifiers.
	/// </summary>
	private readonly Dictionary<string, Structure> before = new Dictionary<string, Structure>(StringComparer.OrdinalIgnoreCase);
	private readonly List<KeyValuePair<ListValue, Structure[]>> slotsBefore = new List<KeyValuePair<ListValue, Structure[]>>();

	// The globals the calculation writes, and the slot lists it
	// writes in place.
	private static readonly string[] Tracked = {
		"sKeas", "sKgs", "sHft", "sHdisp", "hdWowT", "hdWongT", "gVVu", "gVVv",
		"pU", "pV", "fFootU", "fFootV", "fUx", "fUy", "fNx", "fNy",
		"gAu", "gAv", "gBu", "gBv", "hdRungHi", "hdSeg", "hdSegHi", "hdTapeKK", "hdTapeKA",
		"bSnap", "bHasV", "sRad", "hdWow", "hdWong", "pOK", "gRa", "gRb",
		"hdHzOn", "hdRwyVis", "hdBoxOn", "hdStaticOn", "hdBoreOn", "hdConfOn",
		"bFwd", "bUp", "bRight", "bU", "bEye", "bVhat", "hdLadKey",
		"hdAltOfs", "hdAltT", "hdAltRad0", "hdAltTag", "hdAltMode"
	};
	private static readonly string[] SlotGlobals = {
		"pHz", "pRung", "pRnum", "pRwy", "pAim", "pKtick", "pAtick", "pKnum", "pAnum",
		"sBore", "sFpm", "sKbox", "sAbox", "sSbScale", "sSbAct", "sSbCmd", "tKdig", "tAdig",
		"tArad", "tCtl", "sgFd", "sgDia", "sgGsi", "pgTri", "sgDcS", "sgDcT", "sgDcA",
		"tgNz", "tgPh", "tgZoom", "tgMsg", "tgDm", "sgQaS", "sgQaT", "sgQaA", "tgQa", "sgYaw"
	};

	public HudHost(ICpu c, Func<Structure, Vector3d> vi, Func<Vector3d, Structure> vo, Func<bool> fail) {
		cpu = c;
		vin = vi;
		failHook = fail;
		env = new HudDryEnv(c);
		calc = new HudCalc(env, vi, vo);
	}

	private StringValue Err(Exception ex) {
		Error = ex.GetType().Name + ": " + ex.Message;
		env.Clear();     // a failure leaves the CPU as it was
		return new StringValue("error " + Error);
	}

	// Put what the calculation produced onto the CPU's own globals and
	// slots. A number that is not finite fails the pass here, before
	// anything is written.
	private void Commit() {
		// In dry mode the overrides stay in env, so Cmp can read them.
		if (dry) return;
		// Every value is checked before any is written, so a non-finite number never leaves a
		// half-committed frame.
		foreach (var kv in env.Gw) Finite(kv.Value, kv.Key);
		foreach (var l in env.Lw)
			foreach (var kv in l.Value) Finite(kv.Value, "a slot");
		// The CPU's global names carry a leading "$".
		foreach (var kv in env.Gw) cpu.SetGlobal("$" + kv.Key, kv.Value);
		foreach (var l in env.Lw)
			foreach (var kv in l.Value) l.Key[kv.Key] = kv.Value;
		env.Clear();
	}

	private static void Finite(Structure v, string what) {
		var s = v as ScalarValue;
		if (s != null) {
			double d = s.GetDoubleValue();
			if (Double.IsNaN(d) || Double.IsInfinity(d)) throw new Exception(what + " not finite");
		}
	}

	private static ListValue OpsOut(HudOps o) {
		// Ops are checked before Commit, so a bad op fails the frame before any state changes.
		foreach (var list in new[] { o.Img, o.Size, o.Mar, o.Txt })
			foreach (var s in list) Finite(s, "an op");
		return o.ToKos();
	}

	// The test failure hook fails a call before it starts; outside dry
	// mode each call starts from a clear environment.
	private void Begin() {
		if (failHook != null && failHook()) throw new Exception("test failure (VMSOCKFAIL)");
		// In dry mode env is not cleared, so writes build up across calls and Cmp sees them all.
		if (!dry) env.Clear();
	}

	private void Time(Stopwatch sw) {
		// Only reached after Commit, so failed calls add neither time nor count. The stopwatch
		// starts before Begin, so the hook and the commit are included in the time.
		ms += sw.Elapsed.TotalMilliseconds;
		msN++;
		N++;
	}

	// ---- entry points ----------------------------------------

	public StringValue Setup(ScalarValue atm) {
		try { env.Clear(); calc.Setup(Hm.D(atm)); Error = ""; return new StringValue(""); }
		catch (Exception ex) { calc.Ready = false; return Err(ex); }
	}
	public StringValue SetupG() {
		try { env.Clear(); calc.SetupG(); Error = ""; return new StringValue(""); }
		catch (Exception ex) { calc.ReadyG = false; return Err(ex); }
	}
	public StringValue State(ListValue inp) {
		var sw = Stopwatch.StartNew();
		try { Begin(); calc.State(inp); Commit(); Time(sw); return new StringValue(""); }
		catch (Exception ex) { return Err(ex); }
	}
	public Structure Render(ListValue pos) {
		var sw = Stopwatch.StartNew();
		try {
			Begin();
			var o = OpsOut(calc.Render(pos));
			Commit();
			Time(sw);
			return o;
		} catch (Exception ex) { return Err(ex); }
	}
	public Structure GTick(ListValue inp) {
		var sw = Stopwatch.StartNew();
		try {
			Begin();
			var o = OpsOut(calc.GTick(inp));
			Commit();
			Time(sw);
			return o;
		} catch (Exception ex) { return Err(ex); }
	}

	public StringValue Dry(BooleanValue on) {
		try {
			dry = on.Value;
			env.Clear();
			before.Clear();
			slotsBefore.Clear();
			if (dry) {
				foreach (var g in Tracked) before[g] = env.G(g);
				foreach (var g in SlotGlobals) {
					Structure sl;
					// A slot global that cannot be read is left out of the comparison.
					try { sl = env.G(g); } catch (Exception) { continue; }
					var list = sl as ListValue;
					if (list == null || list.Count == 0) continue;
					// The first element decides the shape: either a list of slot lists, each
					// snapshotted on its own, or one flat slot list.
					if (list[0] is ListValue) foreach (var s in list) Snap((ListValue)s);
					else Snap(list);
				}
			}
			return new StringValue("");
		} catch (Exception ex) { dry = false; return Err(ex); }
	}

	private void Snap(ListValue sl) {
		var a = new Structure[sl.Count];
		// References are copied at the start of the dry run. In-place writes go to env.Lw, so this
		// copy remains the baseline.
		for (int i = 0; i < sl.Count; i++) a[i] = sl[i];
		slotsBefore.Add(new KeyValuePair<ListValue, Structure[]>(sl, a));
	}

	// Numbers above 1 in magnitude compare relative, the rest (and
	// every slot, abs) absolute; booleans and strings give 0 or 1;
	// vectors give their largest component difference.
	private static double D1(Structure a, Structure b, Func<Structure, Vector3d> vin, bool abs = false) {
		var na = a as ScalarValue;
		var nb = b as ScalarValue;
		if (na != null && nb != null) {
			double da = na.GetDoubleValue(), db = nb.GetDoubleValue();
			if (da == db) return 0;
			double x = Math.Abs(da - db);
			double m = Math.Max(Math.Abs(da), Math.Abs(db));
			// Example: 1000 vs 1001 gives about 0.001, and 0.5 vs 0.6 gives 0.1. A NaN magnitude
			// fails m > 1 and takes the absolute branch.
			return (!(m > 1) || abs) ? x : x / m;
		}
		if (a is BooleanValue && b is BooleanValue) return ((BooleanValue)a).Value == ((BooleanValue)b).Value ? 0 : 1;
		if (a is StringValue && b is StringValue) return String.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase) ? 0 : 1;
		if (a is ListValue || b is ListValue) return 0;   // lists are compared by their slots
		try {
			var p = vin(a);
			var q = vin(b);
			return Math.Max(Math.Abs(p.x - q.x), Math.Max(Math.Abs(p.y - q.y), Math.Abs(p.z - q.z)));
		} catch (Exception) {
			// vin failing means the values are not vectors, so they compare by identity or text.
			return Object.ReferenceEquals(a, b) || a.ToString() == b.ToString() ? 0 : 1;
		}
	}

	public ScalarValue Cmp() {
		try {
			double m = 0;
			DiffKey = "";
			foreach (var g in Tracked) {
				Structure a;
				// The value the calculation wrote, or the snapshot if it wrote none, is compared
				// with what the CPU holds now.
				if (!env.Gw.TryGetValue(g, out a)) a = before[g];
				double d = D1(a, Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + g, false)), vin);
				if (d > m) { m = d; DiffKey = g; }
			}
			int si = 0;
			foreach (var slot in slotsBefore) {
				Dictionary<int, Structure> now;
				env.Lw.TryGetValue(slot.Key, out now);
				// Index 0 is never compared. Only indices present in both the snapshot and the
				// current list are compared.
				for (int i = 1; i < slot.Value.Length && i < slot.Key.Count; i++) {
					Structure a;
					if (now == null || !now.TryGetValue(i, out a)) a = slot.Value[i];
					double d = D1(a, slot.Key[i], vin, abs: true);
					if (d > m) { m = d; DiffKey = "slot " + si + "[" + i + "]"; }
				}
				si++;
			}
			// Clearing the overrides lets the next dry pass run from the CPU's state. The snapshot
			// is kept.
			env.Clear();
			return ScalarValue.Create(m);
		} catch (Exception ex) {
			Err(ex);
			// A failed comparison reports a difference far larger than any real one.
			return ScalarValue.Create(1000000);
		}
	}

	public string Ms() {
		// The average covers successful calls only; "-" until there is one.
		return msN == 0 ? "-" : ((ms / msN).ToString("F4") + " ms/call over " + msN);
	}
}
}
