/*
 * Parses kOS constant-file text into a case-insensitive map of global names to values. Parse picks
 * out GLOBAL lines and hands the text after " IS " to a recursive reader that shares one advancing
 * position index. LIST( becomes a List<object> and LEXICON( becomes a Lex built from alternating
 * key/value items. Lex's typed readers then convert or cast those values, throwing on a missing
 * key or a wrong type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviRia
{
    // A kOS-style lexicon: a case-insensitive dictionary of parsed values.
    public class Lex : Dictionary<string, object>
    {
        public Lex() : base(StringComparer.OrdinalIgnoreCase) { }
        public Lex(Lex o) : base(o, StringComparer.OrdinalIgnoreCase) { }

        // Typed reads; a missing key throws KeyNotFoundException instead of yielding a default.
        public double N(string k) { return Num(Get(k)); }
        public bool B(string k) { return (bool)Get(k); }
        public string S(string k) { return (string)Get(k); }
        public Lex L(string k) { return (Lex)Get(k); }

        private object Get(string k)
        {
            object v;
            if (!TryGetValue(k, out v))
                throw new KeyNotFoundException("the lexicon has no key \"" + k + "\"");
            return v;
        }

        // presence check
        public bool Has(string k) { return ContainsKey(k); }

        /// <summary>
        /// Unboxing needs the exact type, so a boxed int is converted separately; anything else,
        /// null included, throws.
        /// </summary>
        public static double Num(object o)                      // value may carry as int
        {
            if (o is double) return (double)o;
            if (o is int) return (int)o;
            throw new InvalidCastException("not a number: " + (o == null ? "null" : o.GetType().Name));
        }
    }

    // Parser for kOS constant files: reads the GLOBAL ... IS ... declarations with string,
    // boolean, number, LIST() and LEXICON() values.
    public static class KsConst
    {
        public static Dictionary<string, object> Parse(string text)
        {
            Dictionary<string, object> g = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Splitting on '\n' alone is enough because Trim also strips a trailing '\r'.
            foreach (string line in text.Split('\n'))
            {
                string t = line.Trim();
                if (!t.StartsWith("GLOBAL ", StringComparison.OrdinalIgnoreCase)) continue;
                int q = t.IndexOf(" IS ", StringComparison.OrdinalIgnoreCase);
                // The name lies between the 7-character "GLOBAL " prefix and the first " IS "; the
                // value starts past that 4-character separator.
                string name = t.Substring(7, q - 7).Trim();
                int p = q + 4;
                // A repeated name overwrites the earlier value.
                g[name] = Val(t, ref p);
            }
            return g;
        }

        private static void Ws(string s, ref int p) { while (p < s.Length && s[p] == ' ') p++; }

        private static object Val(string s, ref int p)
        {
            Ws(s, ref p);
            // Strings have no escapes and end at the next quote.
            if (s[p] == '"')
            {
                int e = s.IndexOf('"', p + 1);
                string str = s.Substring(p + 1, e - p - 1);
                p = e + 1;
                return str;
            }
            if (Kw(s, ref p, "TRUE")) return true;
            if (Kw(s, ref p, "FALSE")) return false;
            if (Kw(s, ref p, "LIST("))
            {
                List<object> l = new List<object>();
                Items(s, ref p, l);
                return l;
            }
            if (Kw(s, ref p, "LEXICON("))
            {
                List<object> l = new List<object>();
                Items(s, ref p, l);
                Lex d = new Lex();
                // Items pair up, so LEXICON("a", 1, "b", 2) gives {a: 1, b: 2}; an odd trailing
                // item is dropped.
                for (int i = 0; i + 1 < l.Count; i += 2) d[(string)l[i]] = l[i + 1];
                return d;
            }
            int num = p;
            if (s[p] == '-' || s[p] == '+') p++;
            // Trace "-1.5e-3)": the sign, digits, '.', 'e' and the '-' after 'e' are consumed,
            // stopping at ')'. A '.' without a following digit stops the scan, so "5." reads as 5.
            while (p < s.Length && (char.IsDigit(s[p]) || s[p] == 'e' || s[p] == 'E' ||
                    ((s[p] == '-' || s[p] == '+') && (s[p - 1] == 'e' || s[p - 1] == 'E')) ||
                    (s[p] == '.' && p + 1 < s.Length && char.IsDigit(s[p + 1])))) p++;
            return double.Parse(s.Substring(num, p - num), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Kw(string s, ref int p, string k)
        {
            // Near the end of the string fewer characters are compared, so a partial keyword never
            // matches.
            if (string.Compare(s, p, k, 0, k.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            p += k.Length;
            return true;
        }

        private static void Items(string s, ref int p, List<object> l)
        {
            Ws(s, ref p);
            // An immediate ')' is an empty list.
            if (s[p] == ')') { p++; return; }
            while (true)
            {
                l.Add(Val(s, ref p));
                Ws(s, ref p);
                if (s[p] != ',') break;
                p++;
            }
            // A list or lexicon ends only at ')'; otherwise the first 60 characters of the line go
            // into the FormatException.
            if (s[p] == ')') { p++; return; }
            throw new FormatException("constant list at " + p + ": " + s.Substring(0, Math.Min(s.Length, 60)));
        }
    }
}
