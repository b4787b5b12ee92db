/*
 * Builds and caches, once per body, a function from altitude to atmospheric pressure in
 * atmospheres. On first request it samples the body's GetPressure every STEP up to the atmosphere
 * top, converts from kPa, and keeps the samples and their logs in arrays captured by the returned
 * closure. Later calls with the same key return the cached closure.
 */
using System;
using System.Collections.Generic;

namespace TelviRia
{
    /// <summary>
    /// Atmospheric pressure in atmospheres against altitude, tabulated once
    /// per body at fixed altitude steps and interpolated log-linearly.
    /// </summary>
    public static class PresTab
    {
        private const double KPA_TO_ATM = 0.009869232667160128;
        private const double STEP = 10.0;

        /// <summary>
        /// Shared by every body. The code here never removes an entry.
        /// </summary>
        private static readonly Dictionary<string, Func<double, double>> cache =
            new Dictionary<string, Func<double, double>>();

        public static Func<double, double> Of(CelestialBody body)
        {
            // The key includes the atmosphere depth, so the same name with a different depth
            // builds a new table.
            string key = body.bodyName + "|" + body.atmosphereDepth.ToString("R");
            Func<double, double> f;
            if (cache.TryGetValue(key, out f)) return f;
            if (!body.atmosphere || body.atmosphereDepth <= 0)
            {
                f = x => 0.0;
            }
            else
            {
                double top = body.atmosphereDepth;
                // For example, a top of 25 gives ceil(2.5)+1 = 4 samples at 0, 10, 20 and 25, the
                // last clamped by Math.Min.
                int n = (int)Math.Ceiling(top / STEP) + 1;
                double[] p = new double[n];
                double[] lp = new double[n];
                for (int i = 0; i < n; ++i)
                {
                    p[i] = body.GetPressure(Math.Min(i * STEP, top)) * KPA_TO_ATM;
                    // A zero log is only a placeholder. The closure only uses logs when both
                    // neighbouring samples are positive.
                    lp[i] = p[i] > 0 ? Math.Log(p[i]) : 0.0;
                }
                f = x =>
                {
                    if (x >= top) return 0.0;
                    if (x <= 0) return p[0];
                    double s = x / STEP;
                    int k = (int)s;
                    // Catches a k on the last sample when x is still below top.
                    if (k >= n - 1) return p[n - 1];
                    // For example, x = 35 gives s = 3.5, k = 3 and frac = 0.5. The log-linear
                    // result is the geometric mean of p[3] and p[4].
                    double frac = s - k;
                    // log-linear where both ends have pressure, else linear
                    if (p[k] > 0 && p[k + 1] > 0)
                        return Math.Exp(lp[k] + frac * (lp[k + 1] - lp[k]));
                    return p[k] + frac * (p[k + 1] - p[k]);
                };
            }
            cache[key] = f;
            return f;
        }
    }
}
