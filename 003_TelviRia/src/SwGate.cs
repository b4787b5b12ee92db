using System;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    // Fail-switch mask accessor over a lexicon getter. A missing key or a non-numeric
    // value reads as 0 (all live).
    public static class SwGate
    {
        public const int SW01_ASCENT = 1;
        public const int SW01_ORBIT = 2;
        public const int SW01_ENTRY = 4;
        public const int SW02_ASCENT = 8;
        public const int SW02_ORBIT = 16;
        public const int SW02_ENTRY = 32;
        public const int SW02_TAEM = 64;
        public const int SW02_AL = 128;
        public const int SW02_ALPHA = 256;
        /// <summary>
        /// 224 is SW02_ENTRY | SW02_TAEM | SW02_AL.
        /// </summary>
        public const int SW02_PHASES_DAP = 224;

        public static int Read(Func<string, Structure> get)
        {
            // The cast truncates toward zero. Any throw, including from the getter on a missing
            // key, reads as 0.
            try { return (int)Num(get("FLFX_SWMASK")); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Used when the key is missing or its value is not a scalar.
        /// </summary>
        public static double GdLostS(Func<string, Structure> get)   // fallback: 3 s
        {
            try { return Num(get("DAP_GD_LOST_S")); }
            catch (Exception) { return 3.0; }
        }

        private static double Num(Structure s)
        {
            ScalarValue sv = s as ScalarValue;
            if (sv != null) return sv.GetDoubleValue();
            throw new InvalidCastException("not a number: " + (s == null ? "null" : s.GetType().Name));
        }
    }

    // Fault query against a vessel: caches the vessel's fail state and re-resolves it
    // when the vessel changes. Never throws: failure answers false/-1.
    public static class SwQuery
    {
        private static Vessel cv;
        private static FailVessel cf;

        private static FailState State(Vessel v)
        {
            if (v == null) return null;
            // Re-resolves on a new vessel or an empty cache. The catch blocks clear cf so the next
            // call resolves again.
            if (!ReferenceEquals(v, cv) || cf == null) { cv = v; cf = FailVessel.Of(v); }
            return cf == null ? null : cf.S;
        }

        public static bool Lost(Vessel v, string code, string scope)
        {
            try { FailState s = State(v); return s != null && s.IndexOf(code, scope) >= 0; }
            catch (Exception) { cf = null; return false; }
        }

        // Time of the entry, -1 when absent.
        public static double Since(Vessel v, string code, string scope)
        {
            // -1 also comes back when no fail state is available, so it does not prove the entry
            // is absent.
            try { FailState s = State(v); if (s == null) return -1; int i = s.IndexOf(code, scope); return i < 0 ? -1 : s.List[i].At; }
            catch (Exception) { cf = null; return -1; }
        }
    }
}
