/*
 * HudEnv routes every read and write of kOS globals and list items through one overridable set of
 * calls, and HudDryEnv overrides them so that writes land in dictionaries and reads check those
 * dictionaries before falling back to the live values. Hm turns kOS Structures into doubles,
 * booleans and strings, rejecting anything of the wrong type, and supplies trigonometry that works
 * in degrees.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using UnityEngine;

namespace HoloHud
{
    // The environment the engine drives. HudEnv reads and writes kOS globals and
    // lists; HudDryEnv is the test host, which keeps its writes to itself.
    public class HudEnv
    {
        protected kOS.Safe.Execution.ICpu cpu;

        public HudEnv(kOS.Safe.Execution.ICpu c) { cpu = c; }

        /// <summary>
        /// Prefixes the name with "$" before asking the CPU, then wraps the raw result as a
        /// Structure.
        /// </summary>
        public virtual Structure G(string n) { return Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + n, false)); }
        public virtual void S(string n, Structure v) { cpu.SetGlobal("$" + n, v); }
        public virtual Structure L(ListValue l, int i) { return l[i]; }
        public virtual void LS(ListValue l, int i, Structure v) { l[i] = v; }
    }

    public class HudDryEnv : HudEnv
    {
        /// <summary>
        /// Case-insensitive, so a write to "x" is returned by a later read of "X".
        /// </summary>
        public Dictionary<string, Structure> Gw = new Dictionary<string, Structure>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Buffered list writes, grouped by list and then by index.
        /// </summary>
        public Dictionary<ListValue, Dictionary<int, Structure>> Lw = new Dictionary<ListValue, Dictionary<int, Structure>>();
        public Dictionary<ListValue, string> Lname = new Dictionary<ListValue, string>();

        public HudDryEnv(kOS.Safe.Execution.ICpu c) : base(c) { }

        /// <summary>
        /// Drops buffered globals and list writes so reads see live values again; Lname is left as
        /// it is.
        /// </summary>
        public void Clear()
        {
            Gw.Clear();
            Lw.Clear();
        }

        public override Structure G(string n)
        {
            Structure v;
            // A buffered write wins; otherwise the live global is read through the base class.
            if (Gw.TryGetValue(n, out v)) return v;
            return base.G(n);
        }

        public override void S(string n, Structure v) { Gw[n] = v; }

        public override Structure L(ListValue l, int i)
        {
            Dictionary<int, Structure> d;
            Structure v;
            // Both the list and the index must have been written; an unwritten index of a buffered
            // list still reads the live list.
            if (Lw.TryGetValue(l, out d) && d.TryGetValue(i, out v)) return v;
            return l[i];
        }

        public override void LS(ListValue l, int i, Structure v)
        {
            Dictionary<int, Structure> d;
            // The per-list dictionary is made on the first write to that list; later writes to the
            // same index overwrite.
            if (!Lw.TryGetValue(l, out d))
            {
                d = new Dictionary<int, Structure>();
                Lw[l] = d;
            }
            d[i] = v;
        }
    }

    // Conversions and degree-based maths for kOS values.
    public static class Hm
    {
        public static double D(Structure s)
        {
            ScalarValue v = s as ScalarValue;
            // Null and non-scalar values throw, naming the type they had.
            if (v == null) throw new Exception("not a number: " + (s == null ? "null" : s.GetType().Name));
            double d = v.GetDoubleValue();
            // Rejects NaN and infinities, so callers only ever get finite numbers.
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new Exception("not finite");
            return d;
        }

        public static bool B(Structure s)
        {
            if (s is BooleanValue) return ((BooleanValue)s).Value;
            // A scalar counts as true when nonzero: 0.5 gives true, 0 gives false.
            if (s is ScalarValue) return ((ScalarValue)s).GetDoubleValue() != 0;
            throw new Exception("not a boolean: " + (s == null ? "null" : s.GetType().Name));
        }

        public static string Str(Structure s) { return s.ToString(); }

        public static bool Eq(Structure a, string b)
        {
            // Only a StringValue can match; a scalar whose text equals b gives false.
            return a is StringValue && string.Equals(a.ToString(), b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool SEq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Takes degrees: Sin(30) is sin(π/6) = 0.5. The inverse functions below return degrees, so
        /// Atan2(1, 1) is 45.
        /// </summary>
        public static double Sin(double x) { return Math.Sin(x * Math.PI / 180); }
        public static double Cos(double x) { return Math.Cos(x * Math.PI / 180); }
        public static double Tan(double x) { return Math.Tan(x * Math.PI / 180); }
        public static double Asin(double x) { return Math.Asin(x) * 180 / Math.PI; }
        public static double Atan(double x) { return Math.Atan(x) * 180 / Math.PI; }
        public static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180 / Math.PI; }
        /// <summary>
        /// Math.Round rounds halves to even by default: Round(2.5) is 2 and Round(3.5) is 4.
        /// </summary>
        public static double Round(double x) { return Math.Round(x); }
        public static double Round(double x, int n) { return Math.Round(x, n); }
        /// <summary>
        /// C# % keeps the sign of the dividend: Mod(-7, 3) is -1, not 2.
        /// </summary>
        public static double Mod(double a, double b) { return a % b; }
        /// <summary>
        /// Formats the number through ScalarValue, so the text matches kOS's own formatting of
        /// numbers.
        /// </summary>
        public static string Num(double x) { return ScalarValue.Create(x).ToString(); }
        public static Vector3d Mul(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    }
}
