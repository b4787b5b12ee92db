using System;

namespace TelviRia
{
    // Degree trigonometry and clamping for the abort and PEG code.
    public static class K
    {
        public const double D2R = Math.PI / 180.0, R2D = 180.0 / Math.PI;
        public static double Sin(double deg) { return Math.Sin(deg * D2R); }
        public static double Cos(double deg) { return Math.Cos(deg * D2R); }
        /// <summary>
        /// Degrees; the caller clamps the argument to [-1, 1].
        /// </summary>
        public static double Acos(double x) { return Math.Acos(x) * R2D; }
        /// <summary>
        /// x held within [lo, hi].
        /// </summary>
        public static double Mid(double lo, double x, double hi) { return Math.Max(lo, Math.Min(x, hi)); }
    }
}
