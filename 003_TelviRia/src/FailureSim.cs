/*
 * Keeps the flight's active failures, each keyed by code and target and checked against a fixed
 * table of codes, allowed modes, fix text and delay. Set adds an entry, Fix accepts a repair and
 * schedules its heal time, Bind attaches part ids once, and Tick removes entries whose heal time
 * has passed, so Tick must be called with the current time for fixes to take effect. Latch, Point,
 * Watch and EndFlight run a per-flight counter that a long enough still landing clears. Serialize
 * and Parse round-trip everything through SIM and FAIL text lines, and Parse rebuilds the state
 * through Restore with the same bounds Set uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelviRia
{
  // The flight failure list, KSP-free and unit-testable end to end.
  public sealed class FailEntry
  {
    /// <summary>
    /// Code and Target together identify an entry (see IndexOf); Mode is "P" or "T"; Via holds the
    /// fix text Fix accepted, and is "" until then.
    /// </summary>
    public string Code, Target, Value, Mode, Via;
    public double At;
    /// <summary>
    /// -1 means no fix is under way; Fix sets it to now plus the delay, and Tick drops the entry
    /// once now reaches it.
    /// </summary>
    public double HealAt = -1;
    public int Found, Corrections;
    public string Parts = "";       // "id:mult" pairs, ';' joined, in order;
                                    // "" until bound.

    string[] tok;
    /// <summary>
    /// The split is cached, so Parts must change only through SetParts, which clears the cache; for
    /// example "12:2;40" gives ["12:2", "40"].
    /// </summary>
    public string[] Tokens()
    { if (tok == null) tok = Parts.Length == 0
          ? new string[0] : Parts.Split(new[] { ';' }); return tok; }
    public void SetParts(string p) { Parts = p ?? ""; tok = null; }
    /// <summary>
    /// A shallow copy: the clone shares the cached token array until either side calls SetParts.
    /// </summary>
    public FailEntry Copy() { return (FailEntry)MemberwiseClone(); }
  }

  public sealed class FailCode
  {
    /// <summary>
    /// Modes lists the letters Set will take for this code ("P", "T" or "PT"); Delay is the number
    /// of seconds Fix adds to now to get HealAt.
    /// </summary>
    public string Code, Modes, Fix;
    public double Delay;
    public FailCode(string c, string m, string f, double d)
    { Code = c; Modes = m; Fix = f; Delay = d; }
  }

  // 21 codes. A code's Fix is the only fix it accepts after a T failure; an
  // empty Fix means there is no fix to run.
  public sealed class FailState
  {
    /// <summary>
    /// Looked up by exact text, including the space, through Find, so the order of the rows does
    /// not matter.
    /// </summary>
    public static readonly FailCode[] Table = {
      new FailCode("MPS 01", "P", "", 0),
      new FailCode("MPS 02", "P", "", 0),
      new FailCode("MPS 03", "P", "", 0),
      new FailCode("OMS 01", "P", "", 0),
      new FailCode("OMS 02", "P", "", 0),
      new FailCode("OMS 03", "P", "", 0),
      new FailCode("OMS 04", "PT", "ISOLATE TANK", 5),
      new FailCode("RCS 01", "PT", "MANIFOLD VALVES RE-OPEN", 5),
      new FailCode("RCS 02", "P", "", 0),
      new FailCode("RCS 03", "PT", "MANIFOLD CLOSE", 5),
      new FailCode("RCS 04", "PT", "MANIFOLD CLOSE", 5),
      new FailCode("FCS 01", "P", "", 0),
      new FailCode("DPS 01", "P", "", 0),
      new FailCode("DPS 02", "T", "RESTART", 65),
      new FailCode("DPS 03", "PT", "RESTART", 65),
      new FailCode("DPS 06", "T", "RESTART", 65),
      new FailCode("DPS 04", "T", "PICK PAIR", 3),
      new FailCode("DPS 05", "T", "RE-IPL PASS", 20),
      new FailCode("SW 01", "PT", "RESTART SW", 10),
      new FailCode("SW 02", "PT", "RESTART SW", 10),
      new FailCode("SW 03", "T", "RE-SELECT PAGE", 2) };

    // NaN fails the condition and yields the default.
    public static float Cap(string value)
    {
      // Null or empty text gives 100. Only the first space-separated token is parsed, so "40 %"
      // gives 40, while "150" or "-3" falls back to 100.
      if (string.IsNullOrEmpty(value)) return 100f;
      string tok = value.Trim().Split(' ')[0];
      float v;
      if (!float.TryParse(tok, NumberStyles.Float,
            CultureInfo.InvariantCulture, out v) || !(v >= 0f && v <= 100f))
        return 100f;
      return v;                                 // 0 stays 0: it is not unlimited
    }

    public static FailCode Find(string code)
    {
      // An ordinal, case-sensitive match: Set, Fix and Bind trim and uppercase the code with N
      // first, but Restore passes the saved text unchanged.
      foreach (var c in Table) if (c.Code == code) return c;
      return null;
    }

    public const int MaxEntries = 32;
    /// <summary>
    /// The only via accepted for a P-mode DPS 01. It heals after SpareDelay seconds and can be used
    /// once until EndFlight or Restore clears SpareUsed.
    /// </summary>
    public const string SwapSpare = "SWAP SPARE";
    public const double SpareDelay = 3600;
    public const int MaxParts = 256;
    public readonly List<FailEntry> List = new List<FailEntry>();
    public readonly SimSup Sup = new SimSup();
    public bool SpareUsed;

    // The three restart faults refuse their fix for this long after they
    // were set.
    public const double RestartStby = 5;

    // ---- Latch, counter, landed-reset ------------------------------------
    // Latch() starts the counter; Point() advances it only while latched.
    public bool Latched, WasAirborne;
    /// <summary>
    /// Fired counts failures Set accepted while latched; Counter moves only through Point.
    /// </summary>
    public int Difficulty, Counter, Fired;
    public long SeedHash;
    /// <summary>
    /// -1 means no still-landed window is open; otherwise it holds the time the current window
    /// began.
    /// </summary>
    public double SlowSince = -1;
    public const double LandedHold = 60, StillSpeed = 0.5;

    /// <summary>
    /// A second call while latched returns false and changes nothing, so the counter cannot be
    /// reset in mid-flight.
    /// </summary>
    public bool Latch(int difficulty, long seedHash)
    {
      if (Latched) return false;
      Latched = true;
      Difficulty = difficulty;
      SeedHash = seedHash;
      Counter = 0;
      Fired = 0;
      Sup.Reset();                      // no child sim survives into a new flight
      return true;
    }

    public int Point()
    {
      if (Latched) Counter++;
      return Counter;
    }

    // The vehicle must already have been airborne (WasAirborne), so a vehicle
    // sitting on the pad never resets a flight that has not happened. Landed
    // below StillSpeed for LandedHold seconds ends the flight.
    public bool Watch(double now, bool airborne, bool landed, double speed)
    {
      if (!Latched) { SlowSince = -1; return false; }
      if (airborne) { WasAirborne = true; SlowSince = -1; return false; }
      if (landed && WasAirborne && speed < StillSpeed)
      {
        // Example: landed, already airborne once and below 0.5 m/s from now=100; the call at
        // now=160 ends the flight and returns true. After that Latched is false, so later calls
        // return false at once.
        if (SlowSince < 0) SlowSince = now;
        if (now - SlowSince >= LandedHold) { EndFlight(); return true; }
      }
      else SlowSince = -1;              // a burst of motion restarts the window
      return false;
    }

    // Everything a flight leaves behind is dropped at landed, so a vehicle
    // cannot carry the counter, a held failure, or a commit flag into the
    // next flight.
    public void EndFlight()
    {
      List.Clear();
      Latched = false;
      Difficulty = 0;
      SeedHash = 0;
      Counter = 0;
      Fired = 0;
      SpareUsed = false;
      WasAirborne = false;
      SlowSince = -1;
      Sup.Reset();
    }

    /// <summary>
    /// Rejects the characters Serialize uses as separators (',', '=' and newlines) and all control
    /// characters, so a target or value cannot break the record line it is written into; null
    /// counts as clean.
    /// </summary>
    static bool Clean(string s)
    {
      if (s == null) return true;
      foreach (char ch in s)
        if (ch == ',' || ch == '\n' || ch == '\r' || ch == '=' || ch < ' ')
          return false;
      return true;
    }

    /// <summary>
    /// Example: " mps 01 " becomes "MPS 01"; null becomes "".
    /// </summary>
    static string N(string s) { return s == null ? "" : s.Trim().ToUpperInvariant(); }

    public int IndexOf(string code, string target)
    {
      for (int i = 0; i < List.Count; i++)
        if (List[i].Code == code && List[i].Target == target) return i;
      return -1;
    }

    // Caller stages the value only on "OK".
    public string Set(string code, string target, string value, string mode,
                      double now)
    {
      // Each refusal returns before the list is touched, so only an "OK" result adds an entry.
      code = N(code); target = N(target); value = N(value); mode = N(mode);
      var c = Find(code);
      if (c == null) return "REFUSE: UNKNOWN CODE " + code;
      if (mode != "P" && mode != "T") return "REFUSE: BAD MODE " + mode;
      if (c.Modes.IndexOf(mode, StringComparison.Ordinal) < 0)
        return "REFUSE: MODE " + mode + " NOT OFFERED"; // DPS01 has no T
      if (!Clean(target) || !Clean(value)) return "REFUSE: BAD TEXT";
      // Only the same code on the same target is refused; the same code on another target is a
      // separate entry.
      if (IndexOf(code, target) >= 0) return "REFUSE: ALREADY FAILED";
      if (List.Count >= MaxEntries) return "REFUSE: FAILURE LIST FULL";
      List.Add(new FailEntry { Code = code, Target = target, Value = value,
                               Mode = mode, At = now, HealAt = -1, Via = "" });
      if (Latched) Fired++;
      return "OK";
    }

    /// <summary>
    /// Example: RCS 03 set in mode T at now=10 and fixed via "manifold close" at now=12 gives
    /// HealAt 17 and Via "MANIFOLD CLOSE"; Tick(17) then removes it.
    /// </summary>
    public string Fix(string code, string target, string via, double now)
    {
      code = N(code); target = N(target); via = N(via);
      int i = IndexOf(code, target);
      if (i < 0) return "REFUSE: NO SUCH FAILURE";
      var e = List[i];
      // Only one fix can run per entry; a second request is refused until Tick removes the entry.
      if (e.HealAt >= 0) return "REFUSE: FIX UNDER WAY";
      var c = Find(code);
      string fix = c.Fix;
      double delay = c.Delay;
      // The table gives DPS 01 an empty Fix, so its P mode is handled here, with the spare's own
      // via text and delay in place of the table's.
      if (code == "DPS 01" && e.Mode == "P")
      {
        if (via != SwapSpare) return "REFUSE: HARDWARE FAIL: ONLY SWAP SPARE";
        if (SpareUsed) return "REFUSE: THE SPARE IS USED";  // one spare per flight
        fix = SwapSpare; delay = SpareDelay;
      }
      else
      {
        // Refuses every P entry other than DPS 01, and any T entry whose code has no fix text.
        if (e.Mode != "T" || fix.Length == 0) return "REFUSE: NO FIX";
        if (via != fix) return "REFUSE: WRONG FIX " + via + " (" + fix + ")";
        // Example: DPS 02 set at now=10 and fixed at now=12 gives now minus At = 2 < 5, so the
        // reply is "REFUSE: STBY 3 S".
        if (code == "DPS 02" || code == "DPS 03" || code == "DPS 06")
          if (now - e.At < RestartStby)
            return "REFUSE: STBY " + Math.Ceiling(RestartStby - (now - e.At))
                       .ToString(CultureInfo.InvariantCulture) + " S";
      }
      // Set only after every check has passed, so a refused swap does not use up the spare.
      if (code == "DPS 01") SpareUsed = true;
      e.HealAt = now + delay;
      e.Via = fix;
      return "OK";
    }

    // Parts: ';'-joined ids, ':'-joined multiplier. Ids are 1-12 bare decimal
    // digits, multipliers 1-3, at most MaxParts distinct parts; duplicates
    // dropped, order preserved. Returns null on any refusal.
    public static string NormParts(string s)
    {
      // Example: " 12:2; 12:2;40;;" gives "12:2;40", while "12:x" gives null. Empty input gives
      // "", which Bind refuses as NO PARTS. The result can hold only digits, ':' and ';', so it
      // can never contain the separators Serialize uses.
      if (s == null) return null;
      var seen = new HashSet<string>();
      var sb = new StringBuilder();
      foreach (string raw in s.Split(';'))
      {
        string p = raw.Trim();
        if (p.Length == 0) continue;
        int colon = p.IndexOf(':');
        string id = colon < 0 ? p : p.Substring(0, colon);
        string mult = colon < 0 ? "" : p.Substring(colon + 1);
        if (id.Length == 0 || id.Length > 12
            || (colon >= 0 && (mult.Length == 0 || mult.Length > 3))) return null;
        foreach (char c in id) if (c < '0' || c > '9') return null;
        foreach (char c in mult) if (c < '0' || c > '9') return null;
        // Duplicates are matched on the whole trimmed item, so "12" and "12:2" both stay.
        if (!seen.Add(p)) continue;     // duplicate: dropped, not refused
        // The 257th distinct item refuses the whole string; nothing is shortened.
        if (seen.Count > MaxParts) return null;
        if (sb.Length > 0) sb.Append(';');
        sb.Append(p);
      }
      return sb.ToString();
    }

    // Binds one failure's parts once. Refuses an unknown failure, an
    // already-bound one, and any part text failing NormParts.
    public string Bind(string code, string target, string parts)
    {
      code = N(code); target = N(target);
      int i = IndexOf(code, target);
      if (i < 0) return "REFUSE: NO SUCH FAILURE";
      // A non-empty Parts means the entry is bound. Bind only stores non-empty normalised text, so
      // an entry can be bound once at most.
      if (List[i].Parts.Length > 0) return "REFUSE: ALREADY BOUND";
      string norm = NormParts(parts);
      if (norm == null) return "REFUSE: BAD PARTS";
      if (norm.Length == 0) return "REFUSE: NO PARTS";
      List[i].SetParts(norm);
      return "OK";
    }

    public int Tick(double now) { return Tick(now, null); }
    public int Tick(double now, List<FailEntry> gone)
    {
      int n = 0;
      // The loop runs backwards so RemoveAt does not shift entries it has not checked yet; gone
      // receives the removed entries in descending index order.
      for (int i = List.Count - 1; i >= 0; i--)
        if (List[i].HealAt >= 0 && now >= List[i].HealAt)
        {
          if (gone != null) gone.Add(List[i]);
          List.RemoveAt(i);
          n++;
        }
      return n;
    }

    // ==== checkpoint persistence ==========================================
    // Every flag the failure machine keys on is simulation state and
    // round-trips.
    static string D(double v)
    {
      // "R" formatting lets each double parse back to the same value, so times such as HealAt
      // restore exactly.
      return v.ToString("R", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A missing or unparsable value gives the supplied default, so a damaged field falls back
    /// rather than throwing.
    /// </summary>
    static double Pd(string s, double dflt)
    {
      double v;
      return s != null && double.TryParse(s, NumberStyles.Float,
        CultureInfo.InvariantCulture, out v) ? v : dflt;
    }
    static long Pl(string s, long dflt)
    {
      long v;
      return s != null && long.TryParse(s, NumberStyles.Integer,
        CultureInfo.InvariantCulture, out v) ? v : dflt;
    }

    public Dictionary<string, string> SimRecord()
    {
      var d = new Dictionary<string, string>();
      d["version"] = Version.ToString(CultureInfo.InvariantCulture);
      d["latched"] = Latched ? "1" : "0";
      d["difficulty"] = Difficulty.ToString(CultureInfo.InvariantCulture);
      d["seedHash"] = SeedHash.ToString(CultureInfo.InvariantCulture);
      d["counter"] = Counter.ToString(CultureInfo.InvariantCulture);
      d["fired"] = Fired.ToString(CultureInfo.InvariantCulture);
      d["spareUsed"] = SpareUsed ? "1" : "0";
      d["wasAirborne"] = WasAirborne ? "1" : "0";
      d["slowSince"] = D(SlowSince);
      // The owned child sim, recorded only while latched.
      if (Latched) Sup.Record(d);
      return d;
    }

    public List<Dictionary<string, string>> FailRecords()
    {
      var r = new List<Dictionary<string, string>>();
      foreach (var e in List)
      {
        var d = new Dictionary<string, string>();
        d["code"] = e.Code;
        d["target"] = e.Target;
        d["value"] = e.Value;
        d["mode"] = e.Mode;
        d["at"] = D(e.At);
        d["healAt"] = D(e.HealAt);
        d["via"] = e.Via;
        d["parts"] = e.Parts;
        r.Add(d);
      }
      return r;
    }

    public void Restore(Dictionary<string, string> sim,
                        List<Dictionary<string, string>> fails)
    {
      // Every field is reset to its EndFlight default first, so any key absent from sim keeps that
      // default. Wide saved numbers are cast down to int without a range check.
      List.Clear(); Latched = false; Difficulty = 0; SeedHash = 0;
      Counter = 0; Fired = 0; SpareUsed = false; WasAirborne = false;
      SlowSince = -1;
      string v;
      if (sim != null)
      {
        Latched = sim.TryGetValue("latched", out v) && v == "1";
        Difficulty = (int)Pl(sim.TryGetValue("difficulty", out v) ? v : null, 0);
        SeedHash = Pl(sim.TryGetValue("seedHash", out v) ? v : null, 0);
        Counter = (int)Pl(sim.TryGetValue("counter", out v) ? v : null, 0);
        Fired = (int)Pl(sim.TryGetValue("fired", out v) ? v : null, 0);
        SpareUsed = sim.TryGetValue("spareUsed", out v) && v == "1";
        WasAirborne = sim.TryGetValue("wasAirborne", out v) && v == "1";
        SlowSince = Pd(sim.TryGetValue("slowSince", out v) ? v : null, -1);
      }
      // Sup gets the record only while latched, matching SimRecord, which writes Sup's keys only
      // then.
      Sup.Restore(Latched ? sim : null);
      if (fails == null) return;
      foreach (var d in fails)
      {
        string parts;
        d.TryGetValue("parts", out parts);
        string code, target, value, mode, at, healAt, via;
        d.TryGetValue("code", out code);
        d.TryGetValue("target", out target);
        d.TryGetValue("value", out value);
        d.TryGetValue("mode", out mode);
        d.TryGetValue("at", out at);
        d.TryGetValue("healAt", out healAt);
        d.TryGetValue("via", out via);
        var c = Find(code);
        // Codes are compared as saved, without N, so only text in Find's exact form survives.
        if (c == null || (mode != "P" && mode != "T")) continue;  // unknown: dropped
        // Entries are read in saved order, so past 32 the later ones are dropped.
        if (List.Count >= MaxEntries) continue;                   // bounded, same as Set
        if (IndexOf(code, target ?? "") >= 0) continue;           // already active
        var e = new FailEntry { Code = code, Target = target ?? "",
                                Value = value ?? "", Mode = mode,
                                At = Pd(at, 0), HealAt = Pd(healAt, -1),
                                Via = via ?? "" };
        // Saved parts are checked again; text that fails NormParts leaves the entry unbound, so
        // Bind can still be called on it.
        e.SetParts(NormParts(parts) ?? "");   // bad/absent parts leave it unbound
        List.Add(e);
      }
    }

    // Line-oriented: lines other than SIM and FAIL are skipped, unknown codes
    // are dropped.
    public const int Version = 1;
    /// <summary>
    /// Writes one "SIM,key=value,..." line, then one "FAIL,..." line for each entry, each ending
    /// with '\n'.
    /// </summary>
    public string Serialize()
    {
      var sb = new StringBuilder();
      sb.Append("SIM");
      foreach (var kv in SimRecord()) sb.Append(',').Append(kv.Key).Append('=')
        .Append(kv.Value);
      sb.Append('\n');
      foreach (var d in FailRecords())
      {
        sb.Append("FAIL");
        foreach (var kv in d) sb.Append(',').Append(kv.Key).Append('=').Append(kv.Value);
        sb.Append('\n');
      }
      return sb.ToString();
    }

    public static FailState Parse(string text)
    {
      var st = new FailState();
      Dictionary<string, string> sim = null;
      var fails = new List<Dictionary<string, string>>();
      foreach (string raw in (text ?? "").Split('\n'))
      {
        // Text after the first '=' in an item is kept whole, and items with no '=' or an empty key
        // are skipped. A ',' inside a value would split the item, which Clean keeps Set from
        // storing.
        string[] tok = raw.Trim().Split(',');
        if (tok.Length == 0 || (tok[0] != "SIM" && tok[0] != "FAIL")) continue;
        var d = new Dictionary<string, string>();
        for (int i = 1; i < tok.Length; i++)
        {
          int eq = tok[i].IndexOf('=');
          if (eq > 0) d[tok[i].Substring(0, eq)] = tok[i].Substring(eq + 1);
        }
        // If several SIM lines appear, the last one wins; every FAIL line is kept and passed to
        // Restore in order.
        if (tok[0] == "SIM") sim = d; else fails.Add(d);
      }
      st.Restore(sim, fails);
      return st;
    }
  }
}
