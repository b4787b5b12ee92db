using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Serialization;
using kOS.Safe.Utilities;

namespace HoloHud {
// The eye-point calibration file. HUDEYEINIT names the file, the part
// and the starting offsets; HUDEYEMOVE nudges one axis by the current
// step and saves. Paths are local archive files only, gated by their
// name, with the write done temp+move.
public class HudEye {
	private readonly SafeSharedObjects shared;
	private readonly Func<double> clock;

	private bool ready;
	private string path = "";
	private string part = "";
	private string fileName = "";
	/// <summary>
	/// Saved under the keys in Axis, so index 2 is written as "star".
	/// </summary>
	private readonly double[] ex = new double[3];   // fwd, up, right
	private int si = 1;
	public string Error = "";

	public HudEye(SafeSharedObjects s, Func<double> c) { shared = s; clock = c; }

	/// <summary>
	/// Group 1 is the bare file name: "hud_eye_cal.json", or that name with a suffix of letters,
	/// digits, "_" or "-". No "/" or ".." can match, so Path.Combine keeps the file inside the
	/// archive folder.
	/// </summary>
	private static readonly Regex Name = new Regex(@"^0:/(hud_eye_cal(_[A-Za-z0-9_-]+)?\.json)$");
	/// <summary>
	/// si starts at 1, so the first step is 0.05. Step() then cycles 0.05 -&gt; 0.01 -&gt; 0.25
	/// -&gt; 0.05.
	/// </summary>
	private static readonly double[] Steps = { .25, .05, .01 };
	private static readonly string[] Axis = { "fwd", "up", "star" };

	// hud.ks's own name check plus a container that can't escape it.
	private static string Full(string kosPath, out string name) {
		name = "";
		var m = Name.Match(kosPath ?? "");
		if (!m.Success) return null;
		name = m.Groups[1].Value;
		var a = SafeHouse.ArchiveFolder;
		// No archive folder is reported the same way as a bad name.
		if (string.IsNullOrEmpty(a)) return null;
		return Path.Combine(a, name);
	}

	public StringValue Init(StringValue file, StringValue pt,
			ScalarValue f, ScalarValue u, ScalarValue r) {
		try {
			ready = false;
			string nm;
			var p = Full(file.ToString(), out nm);
			if (p == null) return Fail("not an eye file: " + file);
			path = p;
			fileName = nm;
			// The part name is not checked; it is kept in the file and
			// the log.
			part = pt.ToString();
			ex[0] = f.GetDoubleValue();
			ex[1] = u.GetDoubleValue();
			ex[2] = r.GetDoubleValue();
			ready = true;
			Error = "";
			return new StringValue("");
		} catch (Exception e) { return Fail(e.Message); }
	}

	public Structure Move(ScalarValue axis, ScalarValue sign) {
		try {
			// Move always returns the three current offsets, even on failure, so the script can
			// read them without checking first.
			if (!ready) { Fail("HUDEYEINIT first"); return Out(); }
			// The cast truncates toward zero, so 2.9 selects axis 2 and -0.5 selects axis 0.
			int i = (int)axis.GetDoubleValue();
			if (i < 0 || i > 2) { Fail("axis " + i); return Out(); }
			// Sign of the argument; zero leaves the axis where it is.
			double s = Math.Sign(sign.GetDoubleValue());
			// Rounding to three places keeps repeated nudges from carrying binary error. For
			// example, 1.2 nudged by 0.01 is stored as 1.21.
			ex[i] = Math.Round(ex[i] + s * Steps[si], 3);
			Save();
			return Out();
		} catch (Exception e) { Fail(e.Message); return Out(); }
	}

	public ScalarValue Step() {
		si = (si + 1) % Steps.Length;
		return ScalarValue.Create(Steps[si]);
	}

	public StringValue Reset() {
		try {
			if (!ready) return Fail("HUDEYEINIT first");
			// Init must run again before Move, because ready is cleared here.
			if (File.Exists(path)) File.Delete(path);
			Log("FORGOTTEN by hud.ks: " + fileName +
				" deleted, the built-in eye");
			ready = false;
			Error = "";
			return new StringValue("");
		} catch (Exception e) { return Fail(e.Message); }
	}

	public StringValue Text() {
		if (!ready)
			return new StringValue(Error != "" ? "EYE: " + Error : "EYE: -");
		return new StringValue("EYE " + F(ex[0]) + " fwd " + F(ex[1]) +
			" up " + F(ex[2]) + " right (m), step " + F(Steps[si]));
	}

	/// <summary>
	/// At least two decimals, with a third only when it is nonzero: 0.5 -&gt; "0.50", 0.125 -&gt;
	/// "0.125".
	/// </summary>
	private static string F(double x) {
		return x.ToString("0.00#", CultureInfo.InvariantCulture);
	}

	private Structure Out() {
		var l = new ListValue();
		l.Add(ScalarValue.Create(ex[0]));
		l.Add(ScalarValue.Create(ex[1]));
		l.Add(ScalarValue.Create(ex[2]));
		return l;
	}

	private StringValue Fail(string why) {
		Error = why;
		return new StringValue(why);
	}

	public StringValue BadInit(string why) { ready = false; return Fail(why); }

	// Three numbers and the part they belong to, serialized by kOS's
	// own JSON writer.
	private void Save() {
		var list = new Lexicon();
		for (int i = 0; i < 3; i++)
			list.Add(new StringValue(Axis[i]), ScalarValue.Create(ex[i]));
		list.Add(new StringValue("part"), new StringValue(part));
		string text = new SafeSerializationMgr(shared).Serialize(
			list, JsonFormatter.WriterInstance, true);
		string tmp = path + ".tmp";
		File.WriteAllText(tmp, text);
		// Replace swaps the file in place, without a moment where it
		// is missing.
		if (File.Exists(path)) File.Replace(tmp, path, null);
		else File.Move(tmp, path);
		// "R" writes each offset so it parses back to the same double.
		Log("SAVED by hud.ks: " + ex[0].ToString("R") + " fwd " +
			ex[1].ToString("R") + " up " + ex[2].ToString("R") +
			" right of " + part + "'s origin -> " + fileName);
		Error = "";
	}

	private void Log(string line) {
		try {
			string d = Path.Combine(SafeHouse.ArchiveFolder, "logs");
			Directory.CreateDirectory(d);
			double t = 0;
			// A missing or failing clock logs time 0 instead of losing the line.
			try { t = clock == null ? 0 : clock(); } catch (Exception) { }
			File.AppendAllText(Path.Combine(d, "hud_eye.txt"),
				Math.Round(t, 2).ToString("R") + " " + line + "\n");
		} catch (Exception) { }
	}
}

// Registration: adds the eye suffixes through the caller's add and
// returns the instance behind them.
public static class HudEyeReg {
	public static HudEye Register(SafeSharedObjects shared,
			Action<string, ISuffix> add, Func<double> clock) {
		var eye = new HudEye(shared, clock);
		// Anything other than five items with the last three numeric goes to BadInit, which also
		// clears any earlier Init.
		add("HUDEYEINIT", new OneArgsSuffix<StringValue, ListValue>(a =>
			(a != null && a.Count == 5 && a[2] is ScalarValue &&
				a[3] is ScalarValue && a[4] is ScalarValue)
			? eye.Init(new StringValue(a[0].ToString()),
				new StringValue(a[1].ToString()),
				(ScalarValue)a[2], (ScalarValue)a[3], (ScalarValue)a[4])
			: eye.BadInit("HUDEYEINIT(LIST(file, part, fwd, up, right))")));
		add("HUDEYEMOVE", new TwoArgsSuffix<Structure, ScalarValue, ScalarValue>((k, s) =>
			eye.Move(k, s)));
		add("HUDEYESTEP", new Suffix<ScalarValue>(() => eye.Step()));
		add("HUDEYERESET", new Suffix<StringValue>(() => eye.Reset()));
		add("HUDEYETEXT", new Suffix<StringValue>(() => eye.Text()));
		add("HUDEYEERR", new Suffix<StringValue>(() => new StringValue(eye.Error)));
		return eye;
	}
}
}
