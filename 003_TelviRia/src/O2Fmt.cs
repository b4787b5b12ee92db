using System;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    // Character-for-character display formatting. PadLeft only pads and
    // returns the string untouched when already at width, so a value wider
    // than its column grows the string. The integer part is printed through
    // the kOS scalar, digit for digit, never truncated.
    public static class O2Fmt
    {
        static string KStr(double x) => ScalarValue.Create(x).ToString();
        public static string Str(double x) => KStr(x);
        public static string Fx(double x, int d)
        {
            double sf = Math.Pow(10, d);
            double ny = Math.Round(Math.Abs(x) * sf);    // scaled magnitude, integral
            double hi = Math.Floor(ny / sf);             // integer part of the magnitude
            string result = KStr(hi);
            if (d > 0) result = result + "." + (KStr(ny - hi * sf)).PadLeft(d).Replace(" ", "0");
            if (x < 0 && ny > 0) result = "-" + result;  // sign off the raw value, or a small
                                                       // negative loses its '-'
            return result;
        }
        public static string F(double x, int w, int d) => Fx(x, d).PadLeft(w);
        public static string Sv(double x, int w, int d)
        {
            if (Math.Round(Math.Abs(x) * Math.Pow(10, d)) == 0) return Fx(0, d).PadLeft(w);
            return (((x < 0) ? "-" : "+") + Fx(Math.Abs(x), d)).PadLeft(w);
        }
        public static string Sg(double x, int w, int d)
        {
            string ay = Fx(Math.Abs(x), d);
            string s = (x < 0 && Math.Round(Math.Abs(x) * Math.Pow(10, d)) > 0) ? "-" : "+";
            return s + ay.PadLeft(w - 1);
        }
        public static string P2(double n) => KStr(n).PadLeft(2).Replace(" ", "0");
        // ddd/hh:mm:ss
        public static string Met(double t)
        {
            double sec = Math.Floor(Math.Max(0, t) + 0.5), d = Math.Floor(sec / 86400);
            sec -= d * 86400;
            double hr = Math.Floor(sec / 3600);
            sec -= hr * 3600;
            double mn = Math.Floor(sec / 60);
            return KStr(d).PadLeft(3).Replace(" ", "0") + "/" + P2(hr) + ":" + P2(mn) + ":" + P2(sec - mn * 60);
        }
        // signed duration hh:mm:ss
        public static string Cd(double t)
        {
            double a = Math.Floor(Math.Abs(t) + 0.5), h = Math.Floor(a / 3600);
            double m = Math.Floor((a -= h * 3600) / 60);
            return (t > 0 ? "-" : "+") + P2(h) + ":" + P2(m) + ":" + P2(a - m * 60);
        }
        // clock mm:ss
        public static string Ms(double t)
        {
            double a = Math.Floor(Math.Max(0, t) + 0.5);
            return KStr(Math.Floor(a / 60)) + ":" + P2(a % 60);
        }
    }
}
