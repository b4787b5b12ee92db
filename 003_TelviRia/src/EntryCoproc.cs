using System;
using System.Collections.Generic;

using kOS.Safe.Encapsulation;
using kOS.Safe.Execution;

namespace TelviRia {

    // The decision tables' numeric boundary.

    public static class TaemgKos {

        // A kOS value as a plain one. Numbers come out as int or double,
        // with ScalarValue's own rule: only ints stay ints.
        private static object FromKos(Structure s, bool nest) {
            ScalarValue sv = s as ScalarValue;
            if (sv != null) return sv.IsInt ? (object)sv.GetIntValue() : sv.GetDoubleValue();
            BooleanValue bv = s as BooleanValue;
            if (bv != null) return bv.Value;
            StringValue st = s as StringValue;
            if (st != null) return st.ToString();
            Lexicon l = s as Lexicon;
            if (l != null) {
                // Only one level is unpacked: the inner call passes false, so deeper lexicons stay
                // kOS structures.
                if (nest) return LexFrom(l, false);
            }
            return s;
        }

        public static Lex LexFrom(Lexicon l, bool nest) {
            var lx = new Lex();
            foreach (var p in l) lx[p.Key.ToString()] = FromKos(p.Value, nest);
            return lx;
        }

        // A number from the table back to kOS, and where it came from decides
        // its kind: a whole number only replaces a whole number that was
        // there.
        private static Structure ToKos(object v, Structure old) {
            if (v is int) return new ScalarIntValue((int)v);
            if (v is double) {
                double d = (double)v;
                if (double.IsNaN(d) || double.IsInfinity(d))
                    throw new ArithmeticException("not a finite number");
                var sc = old as ScalarValue;
                // With an old int 5, a new 7.0 goes back as int 7 and 7.5 as a double. The bound
                // keeps the cast in range for both signs.
                if (sc != null && sc.IsInt && d == Math.Floor(d) && Math.Abs(d) < int.MaxValue)
                    return new ScalarIntValue((int)d);
                return new ScalarDoubleValue(d);
            }
            if (v is bool) return new BooleanValue((bool)v);
            if (v is string) return new StringValue((string)v);
            var lex = v as Lex;
            if (lex != null) {
                var l = new Lexicon();
                foreach (var p in lex) {
                    // A value the kOS side handed over goes back as it came.
                    if (p.Value is Structure) l[new StringValue(p.Key)] = (Structure)p.Value;
                    else l[new StringValue(p.Key)] = ToKos(p.Value, null);
                }
                return l;
            }
            throw new InvalidCastException("no kOS value for " + (v == null ? "null" : v.GetType().Name));
        }

        // Whether the model left a value alone. Doubles bit for bit, a
        // number comparison between int and double, and the one-to-one
        // comparison everywhere else: lexicon to lexicon, string of
        // characters to string of characters, boolean to boolean.
        private static bool Same(object a, object b) {
            // A nested lexicon counts as unchanged while it is the same object, whatever was
            // altered inside it.
            if (a is Lex || b is Lex) return ReferenceEquals(a, b);
            // Compared bit for bit, so a NaN left in place counts as unchanged, while 0.0 becoming
            // -0.0 counts as a change and is written.
            if (a is double && b is double) return BitConverter.DoubleToInt64Bits((double)a) == BitConverter.DoubleToInt64Bits((double)b);
            if ((a is int || a is double) && (b is int || b is double)) return Lex.Num(a) == Lex.Num(b);
            if (a is string && b is string) return string.Equals((string)a, (string)b, StringComparison.Ordinal);
            if (a is bool && b is bool) return (bool)a == (bool)b;
            return ReferenceEquals(a, b);
        }

        // Only the writes the model asked for: whatever the model left
        // untouched, and every value it holds as a kOS structure, stays
        // exactly where it was.
        public static void WriteBack(Lexicon dst, Lex before, Lex after) {
            // All values are converted before any is stored, so a failing conversion (a non-finite
            // number or a type with no kOS form) throws with dst left as it was.
            var keys = new List<StringValue>();
            var vals = new List<Structure>();
            foreach (var p in after) {
                object was;
                bool had = before.TryGetValue(p.Key, out was);
                // Such a value was never converted from kOS (a lexicon two levels down, for one),
                // so it is neither compared nor written.
                if (p.Value is Structure) continue;
                if (had && Same(was, p.Value)) continue;
                var k = new StringValue(p.Key);
                Structure old = null;
                if (had) dst.TryGetValue(k, out old);
                keys.Add(k);
                vals.Add(ToKos(p.Value, old));
            }
            for (int i = 0; i < keys.Count; ++i) dst[keys[i]] = vals[i];
        }

        // One cycle. The globals are handed over already read from the kOS
        // cpu; only what the model changed goes back to tg.
        public static void Cycle(Taemg T, Lexicon tg, Lexicon st, ListValue gl) {
            Globals(T, gl);
            var table = LexFrom(tg, true);
            var model = new Lex(table);
            var state = LexFrom(st, false);
            T.taemg_cycle(model, state);
            WriteBack(tg, table, model);
        }

        private static void Globals(Taemg T, ListValue gl) {
            // The items' order is fixed. A non-number where a number belongs throws
            // InvalidCastException.
            if (gl.Count != 8) throw new ArgumentException(
                "TGCYCLE: the globals list needs 8 items, has " + gl.Count);
            T.TG_X_AIM = ((ScalarValue)gl[0]).GetDoubleValue();
            T.TG_XALI_X = ((ScalarValue)gl[1]).GetDoubleValue();
            T.TG_R2MAX = ((ScalarValue)gl[2]).GetDoubleValue();
            T.tgDsbMax = ((ScalarValue)gl[3]).GetDoubleValue();
            T.TG_DSBSUP = ((ScalarValue)gl[4]).GetDoubleValue();
            T.TG_DSBLIM = ((ScalarValue)gl[5]).GetDoubleValue();
            T.TG_DSBNOM = ((ScalarValue)gl[6]).GetDoubleValue();
            T.TG_DOWNMODE_POLICY = gl[7].ToString();
        }

        // The GRTLS step. The context lexicon keeps tg, its first-run flag,
        // ysgn and the last gp; the result carries gp, ev and req.
        public static Lexicon Grtls(Taemg T, ListValue a) {
            if (a.Count != 10) throw new ArgumentException(
                "GRTG: the list needs 10 items, has " + a.Count);
            string smg = a[0].ToString();
            Lexicon ctx = (Lexicon)a[1], tgt = (Lexicon)a[2];
            Globals(T, (ListValue)a[3]);
            double lat = ((ScalarValue)a[4]).GetDoubleValue(),
                   lon = ((ScalarValue)a[5]).GetDoubleValue();
            bool bank = ((BooleanValue)a[6]).Value;
            double x110 = ((ScalarValue)a[7]).GetDoubleValue();
            bool tl110b = ((BooleanValue)a[8]).Value;
            double tl110 = ((ScalarValue)a[9]).GetDoubleValue();

            var gtD = new StringValue("tgon");
            // Only the "pre" mode with tgon at 0 builds tg anew. The model then gets null, its tg
            // is stored whole, and tgon set to 1 sends later calls down the write-back path.
            bool fresh = smg == "pre"
                && ((ScalarValue)ctx[gtD]).GetDoubleValue() == 0;
            if (smg != "pre" && smg != "p4")
                throw new ArgumentException("GRTG: no mode " + smg);
            Lexicon tgk = fresh ? null
                : (Lexicon)ctx[new StringValue("tg")];
            Lex tgc = fresh ? null : LexFrom(tgk, true);
            var model = fresh ? null : new Lex(tgc);
            var gpK = new StringValue("ysgn");
            double prsnt = ((ScalarValue)ctx[gpK]).GetDoubleValue();

            Lex o = T.taemg_grtls(smg, model,
                LexFrom(tgt, false), prsnt, lat, lon, bank, x110, tl110b, tl110);
            model = (Lex)o["tg"];
            var rK = new StringValue("gp");
            // Every conversion runs before ctx is touched, so a throw here leaves the context as
            // it was.
            Structure gpS = ToKos(o["gp"], null);
            Structure tgS = fresh ? ToKos(model, null) : null;
            // The new ysgn stays an int if the old one was.
            Structure setS = o.ContainsKey("ysgn") ? ToKos(o["ysgn"], ctx[gpK]) : null;
            if (fresh) { ctx[new StringValue("tg")] = tgS; ctx[gtD] = new ScalarIntValue(1); }
            else WriteBack(tgk, tgc, model);
            if (setS != null) {
                ctx[gpK] = setS;
                // Set whenever the model returns ysgn, even with an unchanged value.
                ctx[new StringValue("dmcrew")] = BooleanValue.True;
            }
            // gpd and the result's gp are the same structure object.
            ctx[new StringValue("gpd")] = gpS;
            var r = new Lexicon();
            r[rK] = gpS;
            r[new StringValue("ev")] = new StringValue((string)o["ev"]);
            r[new StringValue("req")] = new StringValue((string)o["req"]);
            return r;
        }

        // The E5 step: state, globals, latitude and longitude in; the
        // model's number out.
        public static double GrtlsE5(Taemg T, ListValue a) {
            if (a.Count != 4) throw new ArgumentException(
                "GRTGE5: the list needs 4 items, has " + a.Count);
            Lexicon state = (Lexicon)a[0];
            Globals(T, (ListValue)a[1]);
            double lat = ((ScalarValue)a[2]).GetDoubleValue(),
                   lon = ((ScalarValue)a[3]).GetDoubleValue();
            return T.taemg_grtls_e5(LexFrom(state, false), lat, lon);
        }
    }

    // ReferenceEquals as an equality: kOS structures hash by contents.
    public class TdRef<T> : IEqualityComparer<T> where T : class {
        public bool Equals(T a, T b) { return ReferenceEquals(a, b); }
        /// <summary>
        /// Identity hash, ignoring any override, so two lists with equal contents keep separate
        /// write buffers.
        /// </summary>
        public int GetHashCode(T o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    }

    // The cpu globals and list items as the tables' procedures read and
    // write them. Writes are held here; Commit hands the changes back.
    public class TdEnv {
        private readonly ICpu cpu;
        /// <summary>
        /// Names match without regard to case and carry no "$"; it is added on cpu access.
        /// </summary>
        public Dictionary<string, Structure> Gw = new Dictionary<string, Structure>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<ListValue, Dictionary<int, Structure>> Lw = new Dictionary<ListValue, Dictionary<int, Structure>>(new TdRef<ListValue>());

        public TdEnv(ICpu c) { cpu = c; }

        public void Clear() { Gw.Clear(); Lw.Clear(); }

        // Straight from the cpu, past the held writes.
        public Structure Raw(string n) { return Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + n, false)); }

        public Structure G(string n) {
            Structure s;
            // A held write shadows the cpu value until Commit.
            return Gw.TryGetValue(n, out s) ? s : Raw(n);
        }
        public void S(string n, Structure v) { Gw[n] = v; }

        public Structure L(ListValue l, int i) {
            Dictionary<int, Structure> w;
            Structure s;
            return Lw.TryGetValue(l, out w) && w.TryGetValue(i, out s) ? s : l[i];
        }
        public void LS(ListValue l, int i, Structure v) {
            Dictionary<int, Structure> w;
            if (!Lw.TryGetValue(l, out w)) { w = new Dictionary<int, Structure>(); Lw[l] = w; }
            w[i] = v;
        }

        public void Commit() {
            // List items go first, then globals. The buffers are emptied only after every write
            // has gone through.
            foreach (var lv in Lw)
                foreach (var kv in lv.Value) lv.Key[kv.Key] = kv.Value;
            foreach (var kv in Gw) cpu.SetGlobal("$" + kv.Key, kv.Value);
            Clear();
        }
    }

    // Conversions from kOS values for the tables' procedures.
    public static class Tdm {
        public static double D(Structure s) {
            ScalarValue v = s as ScalarValue;
            if (v == null) throw new Exception("not a number: " + (s == null ? "null" : s.GetType().Name));
            double d = v.GetDoubleValue();
            // Only finite values pass, so NaN or infinity never reaches the tables' arithmetic.
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new Exception("not finite");
            return d;
        }
        public static bool B(Structure s) {
            BooleanValue b = s as BooleanValue;
            if (b != null) return b.Value;
            // Numeric flags count as true when nonzero.
            ScalarValue v = s as ScalarValue;
            // Any nonzero value, 0.5 or NaN included, reads as true.
            if (v != null) return v.GetDoubleValue() != 0;
            throw new Exception("not a boolean: " + (s == null ? "null" : s.GetType().Name));
        }
        public static string T(Structure s) { if (s == null) throw new Exception("null text"); return s.ToString(); }
        public static ListValue Ls(Structure s) { ListValue l = s as ListValue; if (l == null) throw new Exception("not a LIST"); return l; }
        public static Lexicon Lx(Structure s) { Lexicon l = s as Lexicon; if (l == null) throw new Exception("not a LEXICON"); return l; }
        /// <summary>
        /// The bank readout: side and degrees to two places, "L45.25" or "R3.5". A reference bank
        /// (the draw's 23rd value; -1e9 when the draw has none) follows after a slash, "L45.25/L40".
        /// </summary>
        public static string UBank(double bank, double bankRef) {
            string s = (bank >= 0 ? "L" : "R") + Num(Math.Round(Math.Abs(bank), 2));
            return bankRef > -1e8 ? s + "/" + (bankRef >= 0 ? "L" : "R") + Num(Math.Round(Math.Abs(bankRef))) : s;
        }

        public static bool SEq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Angles are in degrees: Sin(90) is 1, and Atan2 answers in degrees, so Atan2(1, 0) is 90.
        /// </summary>
        public static double Sin(double x) { return Math.Sin(x * Math.PI / 180); }
        public static double Cos(double x) { return Math.Cos(x * Math.PI / 180); }
        public static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180 / Math.PI; }
        /// <summary>
        /// Math.Round rounds halves to even: Round(2.5) is 2, Round(3.5) is 4.
        /// </summary>
        public static double Round(double x) { return Math.Round(x); }
        public static double Round(double x, int n) { return Math.Round(x, n); }
        /// <summary>
        /// The sign follows a: Mod(-30, 360) is -30, not 330.
        /// </summary>
        public static double Mod(double a, double b) { return a % b; }
        public static string Num(double x) { return ScalarValue.Create(x).ToString(); }
        public static ScalarValue N(double x) { return ScalarValue.Create(x); }
    }

    // tg as the procedures see it: values set here override the lexicon's.
    public class TdTg {
        private readonly Lexicon b;
        private readonly Dictionary<string, Structure> o = new Dictionary<string, Structure>(StringComparer.OrdinalIgnoreCase);
        public TdTg(Lexicon lx) { b = lx; }
        /// <summary>
        /// Overrides stay in this object; the lexicon itself is never written here.
        /// </summary>
        public void Set(string k, Structure v) { o[k] = v; }
        public bool Has(string k) { return o.ContainsKey(k) || b.ContainsKey(new StringValue(k)); }
        public Structure this[string k] {
            get {
                Structure s;
                if (o.TryGetValue(k, out s)) return s;
                var q = new StringValue(k);
                // A missing key throws instead of giving a default.
                if (!b.ContainsKey(q)) throw new Exception("tg has no key " + k);
                return b[q];
            }
        }
        public double N(string k) { return Tdm.D(this[k]); }
        public bool B(string k) { return Tdm.B(this[k]); }
        public string S(string k) { return Tdm.T(this[k]); }
    }
}
