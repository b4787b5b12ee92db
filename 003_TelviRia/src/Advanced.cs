/*
 * Stages writes to kOS globals, list elements and lexicon entries in side dictionaries, so reads
 * see pending values before anything touches live data. Every read checks the buffer first and
 * falls back to the live value. Commit pushes all pending values out at once and then empties the
 * buffers. Adm supplies strict conversions and degree-based math helpers. AdSt is a plain field
 * holder.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Safe.Execution;
using kOS.Safe.Persistence;
using kOS.Safe.Serialization;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// Compares by reference identity, so two lists or lexicons with equal contents still get
    /// separate buffers, and any overridden Equals or GetHashCode on the key type is bypassed.
    /// </summary>
    public class AdRef<T> : IEqualityComparer<T> where T : class
    {
        public bool Equals(T a, T b) { return ReferenceEquals(a, b); }
        public int GetHashCode(T o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    }
    public class AdEnv
    {
        private readonly ICpu cpu;
        /// <summary>
        /// Pending global writes, keyed case-insensitively, so "Foo" and "FOO" share one slot.
        /// </summary>
        public Dictionary<string, Structure> Gw = new Dictionary<string, Structure>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<ListValue, Dictionary<int, Structure>> Lw =
            new Dictionary<ListValue, Dictionary<int, Structure>>(new AdRef<ListValue>());
        public Dictionary<Lexicon, Dictionary<string, Structure>> Xw =
            new Dictionary<Lexicon, Dictionary<string, Structure>>(new AdRef<Lexicon>());
        public AdEnv(ICpu c) { cpu = c; }
        public void Clear() { Gw.Clear(); Lw.Clear(); Xw.Clear(); }
        /// <summary>
        /// Reads the live value through the cpu under the name prefixed with "$", which bypasses
        /// any pending write.
        /// </summary>
        public Structure Raw(string n) { return Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + n, false)); }
        public Structure G(string n) { Structure s; return Gw.TryGetValue(n, out s) ? s : Raw(n); }
        public void S(string n, Structure v) { Gw[n] = v; }
        public Structure L(ListValue l, int i)
        {
            Dictionary<int, Structure> m; Structure s;
            // A pending element wins; otherwise the list's own indexer is used, so an index
            // missing from both the buffer and the list fails in that indexer.
            return (Lw.TryGetValue(l, out m) && m.TryGetValue(i, out s)) ? s : l[i];
        }
        public void LS(ListValue l, int i, Structure v)
        {
            Dictionary<int, Structure> m;
            if (!Lw.TryGetValue(l, out m)) { m = new Dictionary<int, Structure>(); Lw[l] = m; }
            m[i] = v;
        }
        public bool XHas(Lexicon x, string k)
        {
            Dictionary<string, Structure> m;
            if (Xw.TryGetValue(x, out m) && m.ContainsKey(k)) return true;
            // Reports true for a key that is only pending, even if the lexicon itself lacks it.
            return x.ContainsKey(new StringValue(k));
        }
        public Structure X(Lexicon x, string k)
        {
            Dictionary<string, Structure> m; Structure s;
            return (Xw.TryGetValue(x, out m) && m.TryGetValue(k, out s)) ? s : x[new StringValue(k)];
        }
        public void XS(Lexicon x, string k, Structure v)
        {
            Dictionary<string, Structure> m;
            if (!Xw.TryGetValue(x, out m)) { m = new Dictionary<string, Structure>(StringComparer.OrdinalIgnoreCase); Xw[x] = m; }
            m[k] = v;
        }
        /// <summary>
        /// Applies list and lexicon writes before globals, then clears the buffers. A second Commit
        /// therefore writes nothing again.
        /// </summary>
        public void Commit()
        {
            foreach (KeyValuePair<ListValue, Dictionary<int, Structure>> lk in Lw)
                foreach (KeyValuePair<int, Structure> iv in lk.Value) lk.Key[iv.Key] = iv.Value;
            foreach (KeyValuePair<Lexicon, Dictionary<string, Structure>> xk in Xw)
                foreach (KeyValuePair<string, Structure> kv in xk.Value) xk.Key[new StringValue(kv.Key)] = kv.Value;
            foreach (KeyValuePair<string, Structure> gv in Gw) cpu.SetGlobal("$" + gv.Key, gv.Value);
            Clear();
        }
    }
    public static class Adm
    {
        /// <summary>
        /// Rejects non-scalars and NaN or infinite values by throwing, so callers never receive a
        /// non-finite number.
        /// </summary>
        public static double D(Structure s) { ScalarValue sv = s as ScalarValue; if (sv == null) throw new Exception("not a number: " + (s == null ? "null" : s.GetType().Name)); double d = sv.GetDoubleValue(); if (double.IsNaN(d) || double.IsInfinity(d)) throw new Exception("not finite"); return d; }
        /// <summary>
        /// Treats any nonzero scalar as true. For example, 0 gives false and 2.5 gives true.
        /// </summary>
        public static bool B(Structure s) { if (s is BooleanValue) return ((BooleanValue)s).Value; if (s is ScalarValue) return ((ScalarValue)s).GetDoubleValue() != 0; throw new Exception("not a boolean: " + (s == null ? "null" : s.GetType().Name)); }
        public static string T(Structure s) { if (s == null) throw new Exception("null text"); return s.ToString(); }
        public static bool SEq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Converts the result to degrees, so Atan2(1, 1) gives 45.
        /// </summary>
        public static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180.0 / Math.PI; }
        public static double Asin(double x) { return Math.Asin(x) * 180.0 / Math.PI; }
        /// <summary>
        /// Uses .NET's default midpoint rounding to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static double Round(double x) { return Math.Round(x); }
        public static double Round(double x, int n) { return Math.Round(x, n); }
        /// <summary>
        /// Uses C# remainder, which keeps the dividend's sign, so Mod(-7, 3) gives -1, not 2.
        /// </summary>
        public static double Mod(double a, double b) { return a % b; }
        public static string Num(double x) { return ScalarValue.Create(x).ToString(); }
        public static ScalarValue N(double x) { return ScalarValue.Create(x); }
        public static bool LContains(List<string> l, string s) { foreach (string v in l) if (SEq(v, s)) return true; return false; }
        /// <summary>
        /// Returns -1 when no entry matches, ignoring case.
        /// </summary>
        public static int LIndexOf(string[] l, string s) { for (int i = 0; i < l.Length; i++) if (SEq(l[i], s)) return i; return -1; }
    }
    /// <summary>
    /// Holds public fields only; nothing here assigns vl, so it stays null until a caller sets it.
    /// </summary>
    public class AdSt
    {
        public double met, vrel, vi, h, hdot, vh, fsrb, fsrb_pk, g, keas;
        public double vreld, vid, hdd, vhd;
        public string ph;
        public bool s1, after, hasVl;
        public double[] vl;
    }
}
