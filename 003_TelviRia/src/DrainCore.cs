using System;
using System.Collections.Generic;

namespace TelviRia
{
    /// <summary>
    /// Drain valve write logic: rate clamp and per-valve write. No Unity type here; the
    /// caller hands in IDrainValve adapters and whether the vessel is packed or unloaded.
    /// </summary>
    public static class DrainCore
    {
        /// <summary>Clamp a drain rate to the valve window. A NaN or infinite rate returns NaN
        /// (no write); a degenerate window is not applied and the rate is only floored at 0.</summary>
        public static float Clamp(float rate, float min, float max)
        {
            if (float.IsNaN(rate) || float.IsInfinity(rate)) return float.NaN;
            bool windowOk = !float.IsNaN(min) && !float.IsNaN(max) && !float.IsInfinity(max)
                            && max > min && max > 0f;
            if (windowOk)
            {
                if (rate < min) rate = min;
                if (rate > max) rate = max;
            }
            if (rate < 0f) rate = 0f;
            return rate;
        }

        /// <summary>
        /// Write `rate` to every valve unless packed or unloaded; return the count of
        /// successful writes, or -1 when nothing could be written.
        /// </summary>
        public static int Apply(IEnumerable<IDrainValve> valves, float rate, bool packedOrUnloaded)
        {
            if (packedOrUnloaded) return -1;      // airborne/unloaded: no write
            if (valves == null) return -1;        // no resolve yet: no write
            if (float.IsNaN(rate) || float.IsInfinity(rate)) return -1;   // poisoned rate: no write
            int n = 0;                            // valves seen
            int wr = 0;                           // successful writes
            try
            {
                foreach (IDrainValve v in valves)
                {
                    n++;
                    try
                    {
                        float c = Clamp(rate, v.Min, v.Max);
                        if (float.IsNaN(c)) continue; // no write for a NaN clamp
                        v.Write(c);
                        wr++;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { return wr > 0 ? wr : -1; }
            if (n > 0 && wr == 0) return -1;  // valves present but no successful write
            return wr;
        }
    }
}
