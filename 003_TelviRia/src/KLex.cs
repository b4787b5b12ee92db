/*
 * Holds keyed values with typed getters, and supplies degree-based trigonometry plus a gravity
 * model. KLex pairs a case-insensitive dictionary with a separate Keys list kept in
 * first-insertion order, so reassigning an existing key keeps its position.
 */
using System;
using System.Collections.Generic;

namespace TelviRia {
    /// <summary>
    /// Insertion-ordered lexicon. Key comparison is case-insensitive.
    /// </summary>
    public class KLex
    {
        private readonly Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Keys = new List<string>();

        /// <summary>
        /// A missing key throws instead of returning null, and only a new key is appended to Keys.
        /// </summary>
        public object this[string k] { get { object v; if (!d.TryGetValue(k, out v)) throw new KeyNotFoundException("key " + k + " missing"); return v; } set { if (!d.ContainsKey(k)) Keys.Add(k); d[k] = value; } }
        public bool Has(string k) { return d.ContainsKey(k); } public int Count { get { return Keys.Count; } }
        public double D(string k) { return Num(this[k], k); }
        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 gives 2.
        /// </summary>
        public int I(string k) { return (int)Math.Round(D(k)); }
        /// <summary>
        /// Accepts a bool or any number Num accepts, with non-zero meaning true.
        /// </summary>
        public bool B(string k) { object o = this[k]; return o is bool ? (bool)o : Num(o, k) != 0; }
        public string S(string k) { object o = this[k]; if (o is string) return (string)o; throw new InvalidCastException(k + " is not a string"); }
        public Vec3 V(string k) { object o = this[k]; if (o is Vec3) return (Vec3)o; throw new InvalidCastException(k + " is not a vector"); }
        public KLex L(string k) { object o = this[k]; if (o is KLex) return (KLex)o; throw new InvalidCastException(k + " is not a lexicon"); }
        public List<object> A(string k) { object o = this[k]; if (o is List<object>) return (List<object>)o; throw new InvalidCastException(k + " is not a list"); }
        public double[] DA(string k) { return Dbl(A(k), k); }

        /// <summary>
        /// Only boxed double, int and bool convert, with bool giving 1 or 0; anything else throws
        /// using the given name.
        /// </summary>
        public static double Num(object o, string what) {
            if (o is double) return (double)o; if (o is int) return (int)o; if (o is bool) return (bool)o ? 1 : 0;
            throw new InvalidCastException(what + " is not a number");
        }
        public static double[] Dbl(List<object> l, string what) { double[] r = new double[l.Count]; for (int i = 0; i < l.Count; i++) r[i] = Num(l[i], what); return r; }
    }

    /// <summary>Degree wrappers: Math is radians.</summary>
    public static class KM
    {
        public static double Sin(double x) { return Math.Sin(x * Math.PI / 180); }
        public static double Cos(double x) { return Math.Cos(x * Math.PI / 180); }
        public static double Tan(double x) { return Math.Tan(x * Math.PI / 180); }
        public static double Asin(double x) { return Math.Asin(x) * 180 / Math.PI; }
        public static double Acos(double x) { return Math.Acos(x) * 180 / Math.PI; }
        public static double Atan(double x) { return Math.Atan(x) * 180 / Math.PI; }
        public static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180 / Math.PI; }

        /// <summary>
        /// Clamping the dot product keeps rounding from making Acos return NaN.
        /// </summary>
        public static double Vang(Vec3 a, Vec3 b) { return Math.Acos(Math.Min(Math.Max(Vec3.Dot(a.Normalized, b.Normalized), -1d), 1)) * (180 / Math.PI); }

        /// <summary>Round-to-even. Math.Round's default IS MidpointRounding.ToEven.</summary>
        public static double Round(double x) { return Math.Round(x); }
        /// <summary>
        /// C#'s % keeps the sign of the left operand, so Mod(-90, 360) is -90. Callers add 360
        /// first when they need a non-negative angle.
        /// </summary>
        public static double Mod(double a, double b) { return a % b; }

        /// <summary>Central term plus J2.</summary>
        public static Vec3 Grav(PadC C, Vec3 rr) {
            // Returns the central acceleration −μr/r³ plus the J2 term scaled by R_J2². With A =
            // 5z²/r², Z uses 3 − A where X and Y use 1 − A.
            double r2 = rr.SqrMag, r = Math.Sqrt(r2), kc = -C.MU / (r2 * r);
            double kj = -1.5 * C.J2 * C.MU * C.R_J2 * C.R_J2 / (r2 * r2 * r), A = 5 * rr.Z * rr.Z / r2;
            return new Vec3(kc * rr.X + kj * rr.X * (1 - A), kc * rr.Y + kj * rr.Y * (1 - A), kc * rr.Z + kj * rr.Z * (3 - A));
        }
    }
}
