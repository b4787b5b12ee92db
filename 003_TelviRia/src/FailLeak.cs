using System;
using System.Globalization;

// The engine-fault and leak math.

namespace TelviRia
{
    public static class FailLeak
    {
        public const double G0 = 9.80665;
        public const double JetLeakPctMin = 0.5;
        public const double DefaultIsp = 240.0;

        // The leading number of a spec value, 'VALUE [COMP]'
        private static double Num(string s, double dflt)
        {
            if (string.IsNullOrEmpty(s)) return dflt;
            // Only the first space-separated word counts, so "0.3 FU" gives 0.3; a negative or
            // unparsable number falls back to dflt.
            var head = s.Trim().Split(' ')[0];
            double d;
            return double.TryParse(head, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0
                ? d : dflt;
        }

        // OMS, kg per second of propellant (0.05 if unstated)
        public static double OmsKgPerS(string value)
        {
            return Num(value, 0.05);
        }

        // The RCS pct per minute the spec asks for (RCS 04 is 0.5)
        public static double PctPerMin(string code, string value)
        {
            if (code == "RCS 04") return JetLeakPctMin;
            return Num(value, 1.0);
        }

        // The propellant a stated OMS type feeds, as KSP resource names;
        // unknown type, empty-handed
        public static string[] OmsResources(string target)
        {
            switch ((target ?? "").Trim().ToUpperInvariant())
            {
                case "FU": return new[] { "LiquidFuel" };
                case "OX": return new[] { "Oxidizer" };
                case "BOTH": return new[] { "LiquidFuel", "Oxidizer" };
                default: return new string[0];
            }
        }

        // kg/s of propellant -> resource units per second
        public static double UnitsPerS(double kgPerS, double densityTPerUnit)
        {
            // Density is in tonnes per unit, so kg/s is divided by kg per unit: 0.05 kg/s at 0.005
            // t/unit gives 0.01 units/s. A density at or near zero yields 0 instead of dividing.
            return densityTPerUnit > 1e-9 ? kgPerS / (densityTPerUnit * 1000.0) : 0;
        }

        // A pct/min leak at a given tank size, in units per second
        public static double PctUnitsPerS(double pctPerMin, double maxAmount)
        {
            // 1 pct/min of a 1000-unit tank is 1000 * 1 / 100 / 60, about 0.167 units/s.
            return maxAmount * pctPerMin / 100.0 / 60.0;
        }

        public static double JetUnitsPerS(double forceKn, double isp, double densityTPerUnit)
        {
            // An Isp under 1 would inflate the flow, so it is replaced by DefaultIsp.
            if (isp < 1) isp = DefaultIsp;
            // Mass flow is F / (Isp * G0); kN over m/s gives t/s, then t/unit gives units/s. 1 kN
            // at Isp 240 is about 0.000425 t/s.
            return densityTPerUnit > 1e-9 ? forceKn / (isp * G0) / densityTPerUnit : 0;
        }

        // The units removed in the last wall-clock dt, never more than is there
        public static double Drained(double unitsPerS, double dt, double have)
        {
            if (dt <= 0 || unitsPerS <= 0 || have <= 0) return 0;
            var want = unitsPerS * dt;
            return want > have ? have : want;
        }

        // forward jet 'F1'..'F99', aft jet 'A1'..'A99'
        public static bool ParseJet(string target, out bool forward, out int k)
        {
            forward = false;
            k = 0;
            var t = (target ?? "").Trim().ToUpperInvariant();
            // Only "F1".."F99" and "A1".."A99" pass; NumberStyles.None also rejects signs and
            // spaces, as in "F-1" or "F 1".
            if (t.Length < 2 || t.Length > 3) return false;
            if (t[0] != 'F' && t[0] != 'A') return false;
            int n;
            if (!int.TryParse(t.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out n)
                || n < 1 || n > 99) return false;
            forward = t[0] == 'F';
            k = n;
            return true;
        }

        // The zero-based index of jet k among total jets;
        // a k past the available count wraps
        public static int Wrap(int k, int total)
        {
            // k = 5 among 4 jets gives index 0; no jets or k below 1 gives -1.
            return total > 0 && k >= 1 ? (k - 1) % total : -1;
        }

        // The save token of one module part's engine: 'uid:part*100+k'
        public static string Token(string uid, int module, int jet)
        {
            // Module is kept to one digit and jet to two, so the packed number decodes uniquely:
            // module 2, jet 7 gives "uid:207".
            if (module < 0 || module > 9 || jet < 0 || jet > 99) return null;
            return uid + ":" + (module * 100 + jet).ToString(CultureInfo.InvariantCulture);
        }

        public static void Untoken(int n, out int module, out int jet)
        {
            if (n < 0)
            {
                module = jet = 0;
                return;
            }
            // A negative n yields module 0, jet 0; 207 splits into module 2, jet 7.
            module = n / 100;
            jet = n % 100;
        }
    }
}
