// Stand-in for kOS's value types (kOS.Safe.Encapsulation): Structure and its suffix table,
// scalars, booleans, strings, lists and lexicons. These do the real work the addons rely on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;

namespace kOS.Safe.Utilities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class KOSNomenclatureAttribute : Attribute
    {
        public string KOSName;
        public bool KOSToCSharp = true;
        public KOSNomenclatureAttribute(string name) { KOSName = name; }
    }
}

namespace kOS.Safe.Encapsulation
{
    public abstract class Structure
    {
        readonly Dictionary<string, ISuffix> suffixes = new Dictionary<string, ISuffix>(StringComparer.OrdinalIgnoreCase);

        protected void AddSuffix(string name, ISuffix suffix) { suffixes[name] = suffix; }
        protected void AddSuffix(IEnumerable<string> names, ISuffix suffix) { foreach (var n in names) suffixes[n] = suffix; }

        public virtual bool HasSuffix(string name) { return suffixes.ContainsKey(name); }
        public IEnumerable<string> SuffixNames { get { return suffixes.Keys; } }

        /// <summary>The suffix of that name (any case); a missing one throws as kOS does.</summary>
        public virtual ISuffix GetSuffix(string name)
        {
            ISuffix s;
            if (!suffixes.TryGetValue(name, out s))
                throw new KOSSuffixUseException("get", name, this);
            return s;
        }

        /// <summary>The suffix's value (its getter called with no arguments); a missing one is null when failOkay, else throws.</summary>
        public virtual SuffixResult GetSuffix(string name, bool failOkay)
        {
            if (failOkay && !HasSuffix(name)) return null;
            return new SuffixResult(GetSuffix(name).Invoke(new List<Structure>()));
        }

        public virtual bool SetSuffix(string name, object value)
        {
            ISuffix s;
            if (suffixes.TryGetValue(name, out s) && s is ISetSuffix) { ((ISetSuffix)s).Set(FromPrimitiveWithAssert(value)); return true; }
            throw new KOSSuffixUseException("set", name, this);
        }

        /// <summary>The kOS name of this type: its KOSNomenclature, else the class name.</summary>
        public string KOSName
        {
            get
            {
                var a = (kOS.Safe.Utilities.KOSNomenclatureAttribute)Attribute.GetCustomAttribute(GetType(), typeof(kOS.Safe.Utilities.KOSNomenclatureAttribute));
                return a != null ? a.KOSName : GetType().Name;
            }
        }

        public override string ToString() { return KOSName; }

        public static Structure FromPrimitive(object o)
        {
            if (o == null) return null;
            if (o is Structure) return (Structure)o;
            if (o is int || o is short || o is byte || o is uint) return ScalarValue.Create(Convert.ToInt32(o));
            if (o is long) return ScalarValue.Create(Convert.ToDouble(o));
            if (o is double || o is float || o is decimal) return ScalarValue.Create(Convert.ToDouble(o));
            if (o is bool) return new BooleanValue((bool)o);
            if (o is string) return new StringValue((string)o);
            return null;
        }

        public static Structure FromPrimitiveWithAssert(object o)
        {
            var s = FromPrimitive(o);
            if (s == null) throw new KOSException("cannot make a kOS value from " + (o == null ? "null" : o.GetType().Name));
            return s;
        }

        public static object ToPrimitive(object o)
        {
            if (o is ScalarIntValue) return ((ScalarIntValue)o).GetIntValue();
            if (o is ScalarValue) return ((ScalarValue)o).GetDoubleValue();
            if (o is BooleanValue) return ((BooleanValue)o).Value;
            if (o is StringValue) return o.ToString();
            return o;
        }
    }

    public class SuffixResult
    {
        public readonly Structure Value;
        public SuffixResult(Structure value) { Value = value; }
    }

    public abstract class PrimitiveStructure : Structure
    {
        public abstract object ToPrimitive();
    }

    public abstract class ScalarValue : PrimitiveStructure, IComparable<ScalarValue>
    {
        public abstract object Value { get; }
        public abstract bool IsInt { get; }
        public bool IsDouble { get { return !IsInt; } }
        public bool IsValid { get { double d = GetDoubleValue(); return !double.IsNaN(d) && !double.IsInfinity(d); } }
        public abstract double GetDoubleValue();
        public int GetIntValue() { return IsInt ? (int)Value : (int)GetDoubleValue(); }
        public long GetLongValue() { return (long)GetDoubleValue(); }
        public override object ToPrimitive() { return Value; }

        public static ScalarValue Create(int i) { return new ScalarIntValue(i); }
        public static ScalarValue Create(double d) { return new ScalarDoubleValue(d); }
        public static ScalarValue Create(object o)
        {
            if (o is ScalarValue) return (ScalarValue)o;
            if (o is int) return Create((int)o);
            if (o is IConvertible) return Create(Convert.ToDouble(o, CultureInfo.InvariantCulture));
            throw new KOSCastException(o, typeof(ScalarValue));
        }

        public static implicit operator ScalarValue(int i) { return Create(i); }
        public static implicit operator ScalarValue(double d) { return Create(d); }
        public static implicit operator ScalarValue(float d) { return Create((double)d); }
        public static explicit operator double(ScalarValue s) { return s.GetDoubleValue(); }
        public static explicit operator float(ScalarValue s) { return (float)s.GetDoubleValue(); }
        public static explicit operator int(ScalarValue s) { return s.GetIntValue(); }

        static ScalarValue Op(ScalarValue a, ScalarValue b, Func<int, int, long> io, Func<double, double, double> dop)
        {
            if (a.IsInt && b.IsInt)
            {
                long r = io((int)a.Value, (int)b.Value);
                if (r >= int.MinValue && r <= int.MaxValue) return Create((int)r);
            }
            return Create(dop(a.GetDoubleValue(), b.GetDoubleValue()));
        }
        public static ScalarValue operator +(ScalarValue a, ScalarValue b) { return Op(a, b, (x, y) => (long)x + y, (x, y) => x + y); }
        public static ScalarValue operator -(ScalarValue a, ScalarValue b) { return Op(a, b, (x, y) => (long)x - y, (x, y) => x - y); }
        public static ScalarValue operator *(ScalarValue a, ScalarValue b) { return Op(a, b, (x, y) => (long)x * y, (x, y) => x * y); }
        public static ScalarValue operator /(ScalarValue a, ScalarValue b) { return Create(a.GetDoubleValue() / b.GetDoubleValue()); }
        public static ScalarValue operator -(ScalarValue a) { return a.IsInt ? Create(-(int)a.Value) : Create(-a.GetDoubleValue()); }

        public int CompareTo(ScalarValue o) { return GetDoubleValue().CompareTo(o.GetDoubleValue()); }
        public override bool Equals(object o)
        {
            var s = o as ScalarValue;
            if (s != null) return GetDoubleValue() == s.GetDoubleValue();
            if (o is double || o is int || o is float) return GetDoubleValue() == Convert.ToDouble(o);
            return false;
        }
        public override int GetHashCode() { return GetDoubleValue().GetHashCode(); }
        public override string ToString() { return GetDoubleValue().ToString(CultureInfo.InvariantCulture); }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Scalar")]
    public class ScalarIntValue : ScalarValue
    {
        readonly int v;
        public ScalarIntValue(int i) { v = i; }
        public override object Value { get { return v; } }
        public override bool IsInt { get { return true; } }
        public override double GetDoubleValue() { return v; }
        public override string ToString() { return v.ToString(CultureInfo.InvariantCulture); }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Scalar")]
    public class ScalarDoubleValue : ScalarValue
    {
        readonly double v;
        public ScalarDoubleValue(double d) { v = d; }
        public override object Value { get { return v; } }
        public override bool IsInt { get { return false; } }
        public override double GetDoubleValue() { return v; }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Boolean")]
    public class BooleanValue : PrimitiveStructure
    {
        public static readonly BooleanValue True = new BooleanValue(true);
        public static readonly BooleanValue False = new BooleanValue(false);
        public readonly bool Value;
        public BooleanValue(bool b) { Value = b; }
        public override object ToPrimitive() { return Value; }
        public static implicit operator BooleanValue(bool b) { return b ? True : False; }
        public static implicit operator bool(BooleanValue b) { return b != null && b.Value; }
        public override bool Equals(object o) { var b = o as BooleanValue; return b != null ? b.Value == Value : o is bool && (bool)o == Value; }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value ? "True" : "False"; }
    }

    [kOS.Safe.Utilities.KOSNomenclature("String")]
    public class StringValue : PrimitiveStructure, IComparable<StringValue>, IEnumerable<StringValue>
    {
        readonly string s;
        public static readonly StringValue Empty = new StringValue("");
        public StringValue() : this("") { }
        public StringValue(string v) { s = v ?? ""; AddSuffix("LENGTH", new Suffix<ScalarValue>(() => s.Length)); }
        public StringValue(char c) : this(c.ToString()) { }
        public override object ToPrimitive() { return s; }
        public int Length { get { return s.Length; } }
        public string this[int i] { get { return s[i].ToString(); } }
        public static implicit operator StringValue(string v) { return new StringValue(v); }
        public static implicit operator string(StringValue v) { return v == null ? null : v.s; }
        public int CompareTo(StringValue o) { return string.Compare(s, o.s, StringComparison.OrdinalIgnoreCase); }
        public bool Contains(string x) { return s.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0; }
        public bool StartsWith(string x) { return s.StartsWith(x, StringComparison.OrdinalIgnoreCase); }
        public string ToUpper() { return s.ToUpperInvariant(); }
        public string ToLower() { return s.ToLowerInvariant(); }
        // kOS compares strings without regard to case
        public override bool Equals(object o)
        {
            if (o is StringValue || o is string) return string.Equals(s, o.ToString(), StringComparison.OrdinalIgnoreCase);
            return false;
        }
        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(s); }
        public override string ToString() { return s; }
        public IEnumerator<StringValue> GetEnumerator() { foreach (var c in s) yield return new StringValue(c); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    [kOS.Safe.Utilities.KOSNomenclature("List")]
    public class ListValue<T> : Structure, IList<T> where T : Structure
    {
        protected readonly List<T> items = new List<T>();
        public ListValue() { AddSuffix("LENGTH", new Suffix<ScalarValue>(() => items.Count)); }
        public ListValue(IEnumerable<T> from) : this() { items.AddRange(from); }

        public T this[int i] { get { return items[i]; } set { items[i] = value; } }
        public int Count { get { return items.Count; } }
        public int Length { get { return items.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(T x) { items.Add(x); }
        public void AddRange(IEnumerable<T> xs) { items.AddRange(xs); }
        public void Insert(int i, T x) { items.Insert(i, x); }
        public void RemoveAt(int i) { items.RemoveAt(i); }
        public bool Remove(T x) { return items.Remove(x); }
        public void Clear() { items.Clear(); }
        public bool Contains(T x) { return items.Contains(x); }
        public int IndexOf(T x) { return items.IndexOf(x); }
        public void CopyTo(T[] a, int i) { items.CopyTo(a, i); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        public static ListValue<T> CreateList<TU>(IEnumerable<TU> list) { return new ListValue<T>(list.Cast<T>()); }
        public override string ToString()
        {
            return "LIST of " + items.Count + " items:\n" + string.Join("\n", items.Select((x, i) => "[" + i + "] = " + Indent(x)));
        }
        internal static string Indent(Structure x) { return x == null ? "null" : x.ToString().Replace("\n", "\n  "); }
    }

    [kOS.Safe.Utilities.KOSNomenclature("List")]
    public class ListValue : ListValue<Structure>
    {
        public ListValue() { }
        public ListValue(IEnumerable<Structure> from) : base(from) { }
        public static ListValue CreateList<TU>(IEnumerable<TU> list) { return new ListValue(list.Select(x => FromPrimitiveWithAssert(x))); }
    }

    /// <summary>A kOS LEXICON: keys compare as kOS values do, so string keys ignore case.</summary>
    [kOS.Safe.Utilities.KOSNomenclature("Lexicon")]
    public class Lexicon : Structure, IDictionary<Structure, Structure>
    {
        readonly Dictionary<Structure, Structure> d = new Dictionary<Structure, Structure>();
        readonly List<Structure> order = new List<Structure>();

        public Lexicon()
        {
            AddSuffix("LENGTH", new Suffix<ScalarValue>(() => d.Count));
            AddSuffix("HASKEY", new OneArgsSuffix<BooleanValue, Structure>(k => ContainsKey(k)));
            AddSuffix("KEYS", new Suffix<ListValue>(() => new ListValue(order)));
        }

        static Structure Key(Structure k)
        {
            if (k == null) throw new KOSException("a lexicon key cannot be null");
            return k;
        }
        public Structure this[Structure k]
        {
            get
            {
                Structure v;
                if (!d.TryGetValue(Key(k), out v)) throw new KOSException("the lexicon has no key \"" + k + "\"");
                return v;
            }
            set { if (!d.ContainsKey(Key(k))) order.Add(k); d[k] = value; }
        }
        public ICollection<Structure> Keys { get { return order.ToList(); } }
        public ICollection<Structure> Values { get { return order.Select(k => d[k]).ToList(); } }
        public int Count { get { return d.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(Structure k, Structure v)
        {
            if (d.ContainsKey(Key(k))) throw new KOSException("the lexicon already has the key \"" + k + "\"");
            d[k] = v; order.Add(k);
        }
        public void Add(KeyValuePair<Structure, Structure> kv) { Add(kv.Key, kv.Value); }
        public bool ContainsKey(Structure k) { return k != null && d.ContainsKey(k); }
        public bool Contains(KeyValuePair<Structure, Structure> kv) { return ContainsKey(kv.Key); }
        public bool Remove(Structure k)
        {
            if (k == null || !d.Remove(k)) return false;
            order.RemoveAt(order.FindIndex(x => x.Equals(k)));
            return true;
        }
        public bool Remove(KeyValuePair<Structure, Structure> kv) { return Remove(kv.Key); }
        public bool TryGetValue(Structure k, out Structure v) { v = null; return k != null && d.TryGetValue(k, out v); }
        public void Clear() { d.Clear(); order.Clear(); }
        public void CopyTo(KeyValuePair<Structure, Structure>[] a, int i) { foreach (var kv in this) a[i++] = kv; }
        public IEnumerator<KeyValuePair<Structure, Structure>> GetEnumerator()
        {
            foreach (var k in order.ToList()) yield return new KeyValuePair<Structure, Structure>(k, d[k]);
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public override string ToString()
        {
            return "LEXICON of " + d.Count + " items:\n" + string.Join("\n", this.Select(kv => "[\"" + kv.Key + "\"] = " + ListValue<Structure>.Indent(kv.Value)));
        }
    }
}
