// A small subset of kOS's own script language, one statement a line:
//   SET x TO expr.   PRINT expr.   WAIT n.   (n physics frames)   LOCK THROTTLE TO expr.
//   SET WARP TO n. (time warp's rate index)   AG4 ON.  AG4 OFF.  TOGGLE AG4. (action groups 1-10)
//   PRESS "key". (the player's keyboard: a Unity key name held down for one rendered frame)
//   SET TARGET TO "name". (or a vessel, or a docking port part: the flight's vessel target)
// Expressions: numbers, "strings", TRUE/FALSE, variables (CPU globals), + - * / and comparisons,
// LIST(...), LEXICON(...), V(x, y, z), R(x, y, z) (a rotation), OPEN("0:/file") (a file on the
// archive; :READALL:STRING is its text), SHIP (the vessel: NAME, PARTS), VESSEL("name") another, suffix chains such as ADDONS:HOLO:HUDSETUP(101.325) or
// h:DONE, indexing [i]. A bad line prints kOS-style error text and the run goes on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;

namespace Example
{
    /// <summary>
    /// Evaluates each statement while parsing it, with no syntax tree in between. Values are kOS
    /// Structure objects, and plain variables live in the host CPU's globals under a "$"-prefixed
    /// name. Special names such as SHIP, WARP, TARGET and AG1 to AG10 go to the host's vessel or
    /// the game state instead.
    /// </summary>
    public class Script
    {
        /// <summary>
        /// Supplies the CPU whose globals hold variables, the vessel the statements act on, the
        /// addon manager, frame waiting and key presses.
        /// </summary>
        readonly Host host;
        readonly TextWriter output;

        public Script(Host h, TextWriter o) { host = h; output = o; }

        /// <summary>Runs a whole program: a new program context, each line, then the context popped.</summary>
        public void Run(string text)
        {
            // The context is pushed before the first statement and popped after the last, so every
            // variable read and write happens inside it. Line catches each statement's exception,
            // so a failing line does not skip the pop.
            host.Cpu.PushContext(new kOS.Safe.Execution.ProgramContext("program"));
            foreach (var line in Statements(text)) Line(line);
            host.Cpu.PopContext();
        }

        /// <summary>Splits the text into statements: each ends with a "." outside strings, numbers and brackets.</summary>
        static IEnumerable<string> Statements(string text)
        {
            var sb = new StringBuilder();
            bool str = false;
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!str && c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                // A quote toggles string mode. There is no escape, so a string cannot hold a quote
                // character.
                if (c == '"') str = !str;
                // Bracket depth keeps a period inside parentheses or brackets from ending the
                // statement.
                if (!str && (c == '(' || c == '[')) depth++;
                if (!str && (c == ')' || c == ']')) depth--;
                // A period between two digits is a decimal point. In "WAIT 1.5." the first period
                // sits between 1 and 5 and stays; the last has no digit after it and ends the
                // statement.
                bool num = i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]);
                if (!str && depth == 0 && c == '.' && !num)
                {
                    var s = sb.ToString().Trim();
                    if (s.Length > 0) yield return s;
                    sb.Clear();
                    continue;
                }
                sb.Append(c);
            }
            // Text after the last period still runs as a statement, so a final line may omit its
            // period.
            if (sb.ToString().Trim().Length > 0) yield return sb.ToString().Trim();
        }

        /// <summary>One statement; its error is printed as kOS prints one.</summary>
        public void Line(string s)
        {
            // Each statement gets its own token list and parser, so nothing from a failed line
            // carries into the next.
            try
            {
                var p = new Parser(Lex(s), this);
                p.Statement();
            }
            catch (Exception e)
            {
                while (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
                // The statement lost its period when split, so one is added back. An undefined
                // call prints "ERROR: Undefined function 'FOO'", then "  at: PRINT foo(1)." on the
                // next line.
                output.WriteLine("ERROR: " + e.Message + "\n  at: " + s + ".");
            }
        }

        // ---- tokens ----
        enum K { Num, Str, Id, Sym, End }
        /// <summary>
        /// For a string token, s holds the text between the quotes. For other tokens it holds the
        /// source text as written, case kept.
        /// </summary>
        struct Tok { public K k; public string s; public override string ToString() { return s; } }

        /// <summary>
        /// Returns one statement's tokens followed by an End token, so the parser can always Peek
        /// once past the last real token without leaving the list.
        /// </summary>
        static List<Tok> Lex(string s)
        {
            var l = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // A number starts with a digit, or with a period followed by a digit, and takes
                // digits, periods and an exponent. "1.5e-3" stays one token because a sign is
                // taken only right after e or E. Reading s[j - 1] is safe because the first
                // character is never a sign.
                if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int j = i;
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.' || s[j] == 'e' || s[j] == 'E'
                        || ((s[j] == '-' || s[j] == '+') && (s[j - 1] == 'e' || s[j - 1] == 'E')))) j++;
                    l.Add(new Tok { k = K.Num, s = s.Substring(i, j - i) });
                    i = j;
                    continue;
                }
                if (c == '"')
                {
                    // The string runs to the next quote; with none, the whole statement fails.
                    int j = s.IndexOf('"', i + 1);
                    if (j < 0) throw new KOSException("a string is not closed");
                    l.Add(new Tok { k = K.Str, s = s.Substring(i + 1, j - i - 1) });
                    i = j + 1;
                    continue;
                }
                // Identifiers start with a letter, '_' or '$' and may go on with letters, digits,
                // '_' and '$'.
                if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    int j = i;
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '$')) j++;
                    l.Add(new Tok { k = K.Id, s = s.Substring(i, j - i) });
                    i = j;
                    continue;
                }
                // Two-character operators are tried first so "<=" is not lexed as "<" then "=". At
                // the last character there is no pair, and the empty string matches nothing.
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>") { l.Add(new Tok { k = K.Sym, s = two }); i += 2; continue; }
                // A period is not a symbol here, so any period that reached the lexer, as in
                // "a.b", fails as an unexpected character.
                if ("():[],+-*/=<>^".IndexOf(c) >= 0) { l.Add(new Tok { k = K.Sym, s = c.ToString() }); i++; continue; }
                throw new KOSException("unexpected character '" + c + "'");
            }
            l.Add(new Tok { k = K.End, s = "<end>" });
            return l;
        }

        // ---- values ----
        internal Structure Var(string name)
        {
            // These names are resolved, ignoring case, before any action group or global of the
            // same name.
            switch (name.ToUpperInvariant())
            {
                case "TRUE": return BooleanValue.True;
                case "FALSE": return BooleanValue.False;
                case "ADDONS": return host.Shared.AddonManager;
                case "TIME": return ScalarValue.Create(Planetarium.GetUniversalTime());
                case "SHIP": return new kOS.Suffixed.VesselTarget(host.Vessel);
                case "WARP": return ScalarValue.Create(TimeWarp.CurrentRateIndex);
            }
            // AG1 to AG10 read as the group's current on/off state.
            if (Group(name) != KSPActionGroup.None) return new BooleanValue(host.Vessel.ActionGroups[Group(name)]);
            // Any other name reads the CPU global "$" + name, the same key Set writes for SET x TO
            // 1.
            return Structure.FromPrimitiveWithAssert(host.Cpu.GetValue("$" + name));
        }

        /// <summary>
        /// Built-in functions are matched by name, ignoring case. Their arguments arrive already
        /// evaluated, left to right.
        /// </summary>
        internal Structure Call(string fn, List<Structure> a)
        {
            switch (fn.ToUpperInvariant())
            {
                case "LIST": return new ListValue(a);
                case "LEXICON":
                case "LEX":
                    {
                        // Arguments alternate key and value, so LEXICON("a", 1, "b", 2) gives two
                        // entries, and an odd count fails.
                        if (a.Count % 2 != 0) throw new KOSException("LEXICON needs key, value pairs");
                        var x = new Lexicon();
                        for (int i = 0; i < a.Count; i += 2) x[a[i]] = a[i + 1];
                        return x;
                    }
                case "V":
                    if (a.Count != 3) throw new KOSArgumentMismatchException(3, a.Count);
                    return new kOS.Suffixed.Vector(D(a[0]), D(a[1]), D(a[2]));
                case "R":
                    if (a.Count != 3) throw new KOSArgumentMismatchException(3, a.Count);
                    // Unity's Quaternion.Euler takes the three angles in degrees; they are
                    // narrowed to float first.
                    return new kOS.Suffixed.Direction(UnityEngine.Quaternion.Euler((float)D(a[0]), (float)D(a[1]), (float)D(a[2])));
                case "OPEN":
                    {
                        // a file on the archive, kOS's "0:" volume
                        string path = a[0].ToString();
                        // The prefix test is case-sensitive. "0:/logs/a.txt" maps to "logs/a.txt"
                        // under the archive folder. The leading slash is trimmed so Path.Combine
                        // does not treat the rest as rooted and drop the folder.
                        if (!path.StartsWith("0:")) throw new KOSException("OPEN: only the archive, 0:, is here: " + path);
                        string f = Path.Combine(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, path.Substring(2).TrimStart('/'));
                        if (!File.Exists(f)) throw new KOSException("OPEN: no file " + path);
                        return new kOS.Safe.Persistence.VolumeFile(f);
                    }
                case "GUI":
                    // a window of that width (and height, 0 or none to fit), hidden until its SHOW
                    if (a.Count < 1 || a.Count > 2) throw new KOSArgumentMismatchException(2, a.Count);
                    // Width alone gives a height of 0. Any argument count other than one or two
                    // fails.
                    return new kOS.Suffixed.Widget.Window((float)D(a[0]), a.Count > 1 ? (float)D(a[1]) : 0f);
                case "VESSEL":
                    {
                        // The lookup skips the ship itself, so VESSEL with the ship's own name
                        // fails as not found.
                        var v = OtherVessel(a[0].ToString());
                        if (v == null) throw new KOSException("Vessel '" + a[0] + "' not found");
                        return new kOS.Suffixed.VesselTarget(v);
                    }
                case "LATLNG":
                    // a point on the body by latitude and longitude (degrees)
                    if (a.Count != 2) throw new KOSArgumentMismatchException(2, a.Count);
                    return new kOS.Suffixed.GeoCoordinates(D(a[0]), D(a[1]));
                case "ABS": return ScalarValue.Create(Math.Abs(D(a[0])));
                // Math.Round's default rounds halves to even, so ROUND(2.5) is 2 and ROUND(3.5) is
                // 4. A second argument gives the number of decimal places, truncated to an int.
                case "ROUND": return ScalarValue.Create(a.Count > 1 ? Math.Round(D(a[0]), (int)D(a[1])) : Math.Round(D(a[0])));
            }
            throw new KOSException("Undefined function '" + fn.ToUpperInvariant() + "'");
        }

        /// <summary>
        /// Unwraps a scalar argument to a double; any other Structure kind makes Arg throw.
        /// </summary>
        static double D(Structure s) { return SuffixBase.Arg<ScalarValue>(s).GetDoubleValue(); }

        /// <summary>
        /// The frame count is rounded, so WAIT 2.6 asks for 3 frames and WAIT 0.4 asks for 0.
        /// </summary>
        internal void Wait(Structure n) { host.Wait((int)Math.Round(D(n))); }
        /// <summary>
        /// A null value prints as an empty line.
        /// </summary>
        internal void Print(Structure v) { output.WriteLine(v == null ? "" : v.ToString()); }
        /// <summary>
        /// The name is checked against TARGET, WARP and AG1 to AG10, in that order. Anything else
        /// becomes the CPU global "$" + name, which Var reads.
        /// </summary>
        internal void Set(string name, Structure v)
        {
            if (string.Equals(name, "TARGET", StringComparison.OrdinalIgnoreCase)) Target(v);
            else if (string.Equals(name, "WARP", StringComparison.OrdinalIgnoreCase)) TimeWarp.SetRate((int)Math.Round(D(v)), false);
            else if (Group(name) != KSPActionGroup.None) host.Vessel.ActionGroups.SetGroup(Group(name), SuffixBase.Arg<BooleanValue>(v).Value);
            else host.Cpu.SetGlobal("$" + name, v);
        }

        /// <summary>AG1 .. AG10: the vessel's custom action groups; None for any other name.</summary>
        internal static KSPActionGroup Group(string name)
        {
            // NumberStyles.None rejects signs and spaces, so "AG+4" and "AG 4" are no group, while
            // "AG04" parses as 4.
            int n;
            if (name.Length < 3 || !name.StartsWith("AG", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(name.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1 || n > 10) return KSPActionGroup.None;
            // Custom01 is shifted by n - 1, so AG4 gives Custom01 << 3. This relies on the ten
            // custom groups being consecutive bits starting at Custom01.
            return (KSPActionGroup)((int)KSPActionGroup.Custom01 << (n - 1));
        }

        /// <summary>TOGGLE AGn: the group flipped.</summary>
        internal void Toggle(string name)
        {
            // Any name other than AG1 to AG10 fails before the vessel is touched.
            if (Group(name) == KSPActionGroup.None) throw new KOSException("TOGGLE: only AG1 .. AG10 are here, not " + name);
            host.Vessel.ActionGroups.ToggleGroup(Group(name));
        }

        /// <summary>PRESS "key": the player presses that key (a Unity KeyCode name) for one rendered frame.</summary>
        internal void Press(Structure key)
        {
            UnityEngine.KeyCode k;
            // The key name is matched ignoring case, so "space" gives KeyCode.Space. KeyCode.None
            // is refused.
            if (!Enum.TryParse(key.ToString(), true, out k) || k == UnityEngine.KeyCode.None) throw new KOSException("PRESS: no key '" + key + "'");
            host.Press(k);
        }

        /// <summary>Another vessel in flight by its name (any case); the ship itself is not one.</summary>
        Vessel OtherVessel(string name)
        {
            // Returns the first match in FlightGlobals.Vessels, or null when none matches.
            return FlightGlobals.Vessels.Find(x => x != host.Vessel && string.Equals(x.vesselName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>SET TARGET TO x: the flight's vessel target, a vessel by its name or itself, or a docking port part.</summary>
        void Target(Structure v)
        {
            // t stays null for any value that is not a string, a vessel or a part. It also stays
            // null for a part with no docking node module.
            ITargetable t = null;
            if (v is StringValue) t = OtherVessel(v.ToString());
            else if (v is kOS.Suffixed.VesselTarget) t = ((kOS.Suffixed.VesselTarget)v).Vessel;
            else if (v is kOS.Suffixed.Part.PartValue) t = ((kOS.Suffixed.Part.PartValue)v).Part.FindModuleImplementing<ModuleDockingNode>();
            // Refused here: a name matching no other vessel, the ship itself, and any docking port
            // on the ship.
            if (t == null || t.GetVessel() == host.Vessel) throw new KOSException("SET TARGET: no other vessel or docking port " + v);
            FlightGlobals.fetch.VesselTarget = t;
        }

        /// <summary>LOCK THROTTLE TO x: kOS's throttle control on, at the value x has now (kept, not re-read each frame).</summary>
        internal void Lock(string name, Structure v)
        {
            if (!string.Equals(name, "THROTTLE", StringComparison.OrdinalIgnoreCase)) throw new KOSException("LOCK: only THROTTLE is here, not " + name);
            var m = host.Vessel.FindVesselModuleImplementing<kOS.Module.kOSVesselModule>();
            if (m == null) throw new KOSException("LOCK: no kOS vessel module");
            var c = m.GetFlightControlParameter("throttle");
            // The expression was evaluated once by the parser, so the throttle keeps this number
            // until another LOCK sets it.
            c.Value = D(v);
            c.Enabled = true;
        }

        internal static Structure Suffix(Structure on, string name, List<Structure> args)
        {
            // A null receiver fails with the suffix's name rather than a null reference.
            if (on == null) throw new KOSException("cannot get suffix '" + name.ToUpperInvariant() + "' of nothing");
            // A suffix written without parentheses is invoked with an empty argument list.
            return on.GetSuffix(name).Invoke(args ?? new List<Structure>());
        }

        internal static Structure Index(Structure on, Structure i)
        {
            // Lists take a numeric index truncated toward zero, so l[1.9] reads element 1. An
            // out-of-range index fails, naming the list's size.
            var l = on as ListValue<Structure>;
            if (l != null)
            {
                int k = (int)D(i);
                if (k < 0 || k >= l.Count) throw new KOSException("index " + k + " is out of range for a list of " + l.Count);
                return l[k];
            }
            var x = on as Lexicon;
            if (x != null) return x[i];
            throw new KOSException("cannot index " + (on == null ? "nothing" : on.KOSName));
        }

        internal static Structure Arith(string op, Structure a, Structure b)
        {
            // Equality uses the values' own Equals, so any two Structures can be compared, not
            // only scalars.
            if (op == "=") return new BooleanValue(Equals(a, b));
            if (op == "<>") return new BooleanValue(!Equals(a, b));
            // If either side of + is a string, the result is the concatenation: "a" + 1 gives
            // "a1".
            if (op == "+" && (a is StringValue || b is StringValue)) return new StringValue(a.ToString() + b.ToString());
            if (a is kOS.Suffixed.Vector && b is kOS.Suffixed.Vector)
            {
                var va = (kOS.Suffixed.Vector)a; var vb = (kOS.Suffixed.Vector)b;
                if (op == "+") return va + vb;
                if (op == "-") return va - vb;
                // Vector times vector is the dot product, a scalar: V(1,2,3) * V(4,5,6) is 32.
                if (op == "*") return ScalarValue.Create(Vector3d.Dot(va.ToVector3D(), vb.ToVector3D()));
            }
            if (a is kOS.Suffixed.Vector && b is ScalarValue && op == "*") return (kOS.Suffixed.Vector)a * D(b);
            if (b is kOS.Suffixed.Vector && a is ScalarValue && op == "*") return (kOS.Suffixed.Vector)b * D(a);
            // Every other case needs both operands to be scalars. Arg throws otherwise, so "a" - 1
            // fails here.
            var x = SuffixBase.Arg<ScalarValue>(a);
            var y = SuffixBase.Arg<ScalarValue>(b);
            switch (op)
            {
                case "+": return x + y;
                case "-": return x - y;
                case "*": return x * y;
                case "/": return x / y;
                case "^": return ScalarValue.Create(Math.Pow(x.GetDoubleValue(), y.GetDoubleValue()));
                case "<": return new BooleanValue(x.GetDoubleValue() < y.GetDoubleValue());
                case ">": return new BooleanValue(x.GetDoubleValue() > y.GetDoubleValue());
                case "<=": return new BooleanValue(x.GetDoubleValue() <= y.GetDoubleValue());
                case ">=": return new BooleanValue(x.GetDoubleValue() >= y.GetDoubleValue());
            }
            throw new KOSException("unknown operator " + op);
        }

        // ---- the parser, which evaluates as it goes ----
        class Parser
        {
            readonly List<Tok> t;
            readonly Script sc;
            int i;
            public Parser(List<Tok> toks, Script s) { t = toks; sc = s; }

            Tok Peek { get { return t[i]; } }
            /// <summary>
            /// Matches only symbol and identifier tokens, ignoring case, so a string literal "TO"
            /// is never taken as the keyword.
            /// </summary>
            bool Is(string s) { return (t[i].k == K.Sym || t[i].k == K.Id) && string.Equals(t[i].s, s, StringComparison.OrdinalIgnoreCase); }
            Tok Next() { return t[i++]; }
            void Expect(string s) { if (!Is(s)) throw new KOSException("expected '" + s + "' but found '" + Peek.s + "'"); i++; }

            public void Statement()
            {
                // SET name TO value is tried first. If the name is not followed by TO, the cursor
                // goes back to the name and SetTarget reads it as a suffix or index chain.
                if (Is("SET"))
                {
                    i++;
                    int start = i;
                    // the target: a name, or a suffix / index of an expression
                    if (Peek.k != K.Id) throw new KOSException("SET needs a variable name");
                    string name = Next().s;
                    if (Is("TO")) { i++; var v = Expr(); End(); sc.Set(name, v); return; }
                    i = start;
                    SetTarget();
                    return;
                }
                if (Is("PRINT")) { i++; var v = Expr(); End(); sc.Print(v); return; }
                if (Is("WAIT")) { i++; var v = Expr(); End(); sc.Wait(v); return; }
                if (Is("PRESS")) { i++; var v = Expr(); End(); sc.Press(v); return; }
                // TOGGLE takes the next token's text as the group name, and Toggle checks it.
                if (Is("TOGGLE")) { i++; string g = Next().s; End(); sc.Toggle(g); return; }
                // Taken only when the statement has exactly three tokens (an action group name,
                // another identifier and End), as in "AG4 ON". Any other line starting with AG4 is
                // parsed as an expression.
                if (Peek.k == K.Id && Group(Peek.s) != KSPActionGroup.None && t.Count == 3 && t[1].k == K.Id)
                {
                    // AGn ON. / AGn OFF.
                    string g = Next().s;
                    bool on = Is("ON");
                    if (!on && !Is("OFF")) throw new KOSException("expected ON or OFF but found '" + Peek.s + "'");
                    i++;
                    sc.Set(g, new BooleanValue(on));
                    return;
                }
                if (Is("LOCK"))
                {
                    i++;
                    if (Peek.k != K.Id) throw new KOSException("LOCK needs a name");
                    string name = Next().s;
                    Expect("TO");
                    var v = Expr();
                    End();
                    sc.Lock(name, v);
                    return;
                }
                // a bare expression, such as a suffix call made for its effect
                Expr();
                End();
            }

            void SetTarget()
            {
                // SET a:b:c TO v.  SET a[i] TO v.
                Structure on = sc.Var(Next().s);
                while (true)
                {
                    if (Is(":"))
                    {
                        i++;
                        string n = Next().s;
                        // The last suffix before TO is set on its receiver. Earlier suffixes are
                        // evaluated, with arguments if parenthesized, to reach that receiver.
                        if (Is("TO")) { i++; var v = Expr(); End(); on.SetSuffix(n, v); return; }
                        var args = Is("(") ? Args(")") : null;
                        on = Suffix(on, n, args);
                    }
                    else if (Is("["))
                    {
                        i++;
                        var k = Expr();
                        Expect("]");
                        if (Is("TO"))
                        {
                            i++;
                            var v = Expr();
                            End();
                            // A list element, by truncated index, or a lexicon entry, by key, is
                            // assigned in place.
                            if (on is ListValue<Structure>) ((ListValue<Structure>)on)[(int)D(k)] = v;
                            else if (on is Lexicon) ((Lexicon)on)[k] = v;
                            else throw new KOSException("cannot index " + on.KOSName);
                            return;
                        }
                        on = Index(on, k);
                    }
                    else throw new KOSException("expected TO but found '" + Peek.s + "'");
                }
            }

            /// <summary>
            /// Checks, without consuming, that no token follows the statement, so "PRINT 1 2" fails
            /// on the 2.
            /// </summary>
            void End() { if (Peek.k != K.End) throw new KOSException("unexpected '" + Peek.s + "'"); }

            /// <summary>
            /// close is ")" or "]", and the matching opener must come first; "()" gives an empty
            /// list.
            /// </summary>
            List<Structure> Args(string close)
            {
                Expect(close == ")" ? "(" : "[");
                var l = new List<Structure>();
                if (Is(close)) { i++; return l; }
                while (true)
                {
                    l.Add(Expr());
                    if (Is(",")) { i++; continue; }
                    Expect(close);
                    return l;
                }
            }

            /// <summary>
            /// Comparisons bind loosest and chain left to right, so 1 &lt; 2 = TRUE compares the
            /// result of 1 &lt; 2 with TRUE.
            /// </summary>
            Structure Expr()
            {
                var a = Sum();
                while (Is("=") || Is("<>") || Is("<") || Is(">") || Is("<=") || Is(">="))
                {
                    string op = Next().s;
                    a = Arith(op, a, Sum());
                }
                return a;
            }

            /// <summary>
            /// + and - are left-associative: 10 - 3 - 2 gives 5.
            /// </summary>
            Structure Sum()
            {
                var a = Term();
                while (Is("+") || Is("-")) { string op = Next().s; a = Arith(op, a, Term()); }
                return a;
            }

            /// <summary>
            /// * and / bind tighter than + and -, so 2 + 3 * 4 gives 14.
            /// </summary>
            Structure Term()
            {
                var a = Unary();
                while (Is("*") || Is("/")) { string op = Next().s; a = Arith(op, a, Unary()); }
                return a;
            }

            /// <summary>
            /// Unary minus is 0 minus the operand, and ^ recurses into Unary on its right, so ^ is
            /// right-associative. 2^3^2 is 2^9, 512, and -2^2 is 0 - 4, -4. NOT needs a boolean
            /// operand.
            /// </summary>
            Structure Unary()
            {
                if (Is("-")) { i++; return Arith("-", ScalarValue.Create(0), Unary()); }
                if (Is("NOT")) { i++; return new BooleanValue(!SuffixBase.Arg<BooleanValue>(Unary()).Value); }
                var a = Postfix();
                if (Is("^")) { i++; a = Arith("^", a, Unary()); }
                return a;
            }

            /// <summary>
            /// Suffixes and indexes apply left to right: SHIP:PARTS[0]:NAME reads the parts list,
            /// then its first element, then that part's name.
            /// </summary>
            Structure Postfix()
            {
                var a = Primary();
                while (true)
                {
                    if (Is(":"))
                    {
                        i++;
                        if (Peek.k != K.Id) throw new KOSException("expected a suffix name after ':'");
                        string n = Next().s;
                        var args = Is("(") ? Args(")") : null;
                        a = Suffix(a, n, args);
                    }
                    else if (Is("[")) { i++; var k = Expr(); Expect("]"); a = Index(a, k); }
                    else return a;
                }
            }

            Structure Primary()
            {
                var tk = Next();
                switch (tk.k)
                {
                    case K.Num:
                        {
                            int iv;
                            // A literal that fits an int becomes an integer scalar, so "3" is an
                            // int, while "3.0" and "3000000000" become doubles.
                            if (int.TryParse(tk.s, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv)) return ScalarValue.Create(iv);
                            return ScalarValue.Create(double.Parse(tk.s, CultureInfo.InvariantCulture));
                        }
                    case K.Str: return new StringValue(tk.s);
                    case K.Id:
                        // An identifier followed by "(" is a function call; otherwise it is a
                        // variable.
                        if (Is("(")) return sc.Call(tk.s, Args(")"));
                        return sc.Var(tk.s);
                    case K.Sym:
                        // Only an opening parenthesis can start an expression among the symbols.
                        // Any other symbol, or End, fails as unexpected.
                        if (tk.s == "(") { var v = Expr(); Expect(")"); return v; }
                        break;
                }
                throw new KOSException("unexpected '" + tk.s + "'");
            }
        }
    }
}
