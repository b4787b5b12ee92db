/*
 * Converts between strings and doubles so the results match Python's. Float parses text, F formats
 * with a fixed number of decimals, G prints short general numbers, and Round and Sum follow
 * Python's rounding and compensated summation. The methods keep no state and do not depend on one
 * another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace TelviRia {
// Python-compatible float parsing and number formatting.
public static class TjPy {

    /// <summary>
    /// 2^53; every integer up to this value is exactly representable as a double.
    /// </summary>
    const ulong MAX_MANTISSA = 9007199254740992;

    public static double Float(string s) {
        int i = 0, n = s.Length;
        bool neg = false;
        if (i < n && (s[i] == '+' || s[i] == '-')) {
            neg = (s[i] == '-');
            i++;
        }
        ulong mant = 0;
        int ndig = 0, dexp = 0;
        bool any = false, dot = false, fast = true;
        for (; i < n; i++) {
            char c = s[i];
            if (c >= '0' && c <= '9') {
                any = true;
                // Leading zeros add no significant digit, but after the point they still shift the
                // exponent: "0.05" gives mant 5 and dexp -2.
                if (mant == 0 && c == '0') {
                    if (dot) dexp--;
                    continue;
                }
                if (ndig >= 18) {
                    // too many digits for the exact path
                    fast = false;
                    break;
                }
                mant = mant * 10 + (ulong)(c - '0');
                ndig++;
                if (dot) dexp--;
                continue;
            }
            if (c == '.' && !dot) { dot = true; continue; }
            break;
        }
        if (fast) {
            if (any && i < n && (s[i] == 'e' || s[i] == 'E')) {
                i++;
                bool eneg = false;
                if (i < n && (s[i] == '+' || s[i] == '-')) {
                    eneg = (s[i] == '-');
                    i++;
                }
                int e = 0;
                bool dv = false;
                while (i < n && s[i] >= '0' && s[i] <= '9') {
                    dv = true;
                    // Capping e keeps the int from overflowing; such exponents fail the range test
                    // below anyway.
                    if (e < 10000) e = e * 10 + (s[i] - '0');
                    i++;
                }
                if (!dv) fast = false;
                dexp += eneg ? -e : e;
            }
            // With mant at most 2^53 and |dexp| at most 22, both operands are exact doubles, so
            // one multiply or divide is correctly rounded. Example: "12.5e-1" gives mant 125 and
            // dexp -2, so 125/100 = 1.25. "-0" returns negative zero.
            if (fast && any && i == n && mant <= MAX_MANTISSA && dexp >= -22 && dexp <= 22) {
                double v = mant;
                if (dexp < 0) v /= Pow10(-dexp);
                else if (dexp > 0) v *= Pow10(dexp);
                return neg ? -v : v;
            }
        }
        // everything outside the exact path goes through Double.Parse
        return Double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
    static double Pow10(int k) {
        double v = 1;
        for (int j = 0; j < k; j++) v *= 10;
        return v;
    }

    // Python's '{:.Nf}': the exact binary value rounded half-to-even.
    public static string F(double x, int nd) {
        if (Double.IsNaN(x)) return "nan";
        if (Double.IsInfinity(x)) return (x > 0) ? "inf" : "-inf";
        // Splits x into an integer mantissa and a power of two, treating subnormals separately, so
        // x equals mant·2^exp exactly.
        long bits = BitConverter.DoubleToInt64Bits(x);
        bool neg = bits < 0;
        int be = (int)((bits >> 52) & 0x7FF);
        ulong bm = (ulong)(bits & 0xFFFFFFFFFFFFF);
        ulong mant; int exp;
        if (be == 0) { mant = bm; exp = -1074; }
        else { mant = bm | 0x10000000000000UL; exp = be - 1075; }
        ulong den = 1;
        for (int i = 0; i < nd; i++) den *= 10;
        string d;
        if (exp >= 0) {
            double m = Math.Abs(x);
            if (m >= 1.8e19)
                return x.ToString("R", CultureInfo.InvariantCulture);
            // A non-negative exponent means x is an integer; below 1.8e19 it fits a ulong exactly,
            // and its fraction is nd zeros.
            d = ((ulong)m).ToString(CultureInfo.InvariantCulture) + new string('0', nd);
        } else {
            BigInteger num = (BigInteger)mant * den;
            int sh = -exp;
            // BigInteger shifts by any amount, so a shift of 64 or more needs no case of its own.
            BigInteger q = num >> sh;
            BigInteger rem = num - (q << sh);
            BigInteger half = BigInteger.One << (sh - 1);
            // Rounds mant·10^nd / 2^sh to the nearest integer, with ties to even. Example: 0.125
            // with nd 2 gives quotient 12 and a remainder of exactly half; 12 is even, so it
            // stays.
            if (rem > half || (rem == half && (q & 1) == 1)) q++;
            d = q.ToString(CultureInfo.InvariantCulture);
        }
        if (nd > 0) {
            // Left-pads so that at least one digit precedes the point: "12" with nd 2 becomes
            // "012", then "0.12".
            if (d.Length <= nd) d = new string('0', nd - d.Length + 1) + d;
            d = d.Substring(0, d.Length - nd) + "." + d.Substring(d.Length - nd);
        }
        return (neg ? "-" : "") + d;
    }

    // Python 3 round() to int: ties go to the even neighbour.
    public static long Round(double x) {
        return (long)Math.Round(x, MidpointRounding.ToEven);
    }

    // Compensated summation.
    public static double Sum(List<double> xs) {
        if (xs.Count == 0) return 0.0;
        double s = 0.0, c = 0.0;
        bool first = true;
        foreach (double xi in xs) {
            double x = xi;
            if (first) { s = x; first = false; continue; }
            double t = s + x;
            // Recovers the low-order bits lost in s + x from whichever operand is smaller in
            // magnitude. Example: [1e16, 1, -1e16] ends with s 0 and c 1, so the result is 1.
            if (Math.Abs(s) >= Math.Abs(x)) c += s - t + x;
            else c += x - t + s;
            s = t;
        }
        // A non-finite c, as after an overflow, is left out, so the plain sum is returned.
        if (c != 0.0 && !Double.IsInfinity(c) && !Double.IsNaN(c)) s += c;
        return s;
    }

    // Integral values below 1e6 print without a fraction, others with 6
    // significant digits.
    public static string G(double x) {
        if (x == Math.Floor(x) && Math.Abs(x) < 1000000.0)
            return ((long)x).ToString(CultureInfo.InvariantCulture);
        return x.ToString("G6", CultureInfo.InvariantCulture);
    }
}

} // namespace
