using System;

namespace TelviRia
{
    // The ascent predictor: fixed 0.02 s steps from the given state over tt,
    // returning the speed change, the flight path angle change and the
    // downrange distance.
    public static class RtlsPpd
    {
        /// <summary>
        /// Indices into the Predict input. N is its required length, 16.
        /// </summary>
        public const int V0 = 0, GAM0 = 1, H0 = 2, M0 = 3, F = 4, MD = 5,
            TH0 = 6, ALPHA = 7, TOFF = 8, TT = 9, RATE = 10, R = 11, MU = 12,
            D2R = 13, R2D = 14, ACC = 15, N = 16;

        /// <summary>
        /// These helpers take degrees.
        /// </summary>
        static double Sin(double d) { return Math.Sin(d * Math.PI / 180); }
        static double Cos(double d) { return Math.Cos(d * Math.PI / 180); }

        // The rate limiter's profile: wp the peak rate, t1 the end of the slew.
        public static void Slew(double th, double w, double a,
            out double wp, out double t1)
        {
            // The peak rate is capped by w, or by sqrt(th*a) when the slew is too short to reach
            // w. Example: th 10, w 2, a 1 gives wp 2 and t1 10/2 + 2/1 = 7.
            wp = Math.Min(w, Math.Sqrt(th * a));
            t1 = 0 + th / wp + wp / a;
        }

        // The rate limiter's pitch at simulated time t: the triangular rate
        // profile integrated to wp at the braking bound.
        public static double SlewAt(double wp, double t1, double th, double a,
            double t)
        {
            double wp_a = wp / a, tr = 0;
            double t3 = t - tr;
        
            double t4 = t1 - t;
            // Before the start the pitch is 0. From t1 on it is the full th.
            if (t3 <= 0) return 0;
            if (t4 <= 0) return th;
            if (t3 < wp_a) return 0.5 * a * t3 * t3;
            if (t4 < wp_a) return th - 0.5 * a * t4 * t4;
            // Cruise at wp after the ramp. With the numbers above, t 3 gives 0.5*1*2*2 + 2*(3-2) =
            // 4.
            return 0.5 * a * wp_a * wp_a + wp * (t3 - wp_a);
        }

        public static double[] Predict(double[] a)
        {
            double v = a[V0], gam = a[GAM0], h0 = a[H0], m0 = a[M0], f = a[F],
                   md = a[MD], d2r = a[D2R], r2d = a[R2D], r = a[R],
                   mu = a[MU], rate = a[RATE];
            // h1 is the speed, th1 the flight path angle in radians, b the altitude and m the
            // mass.
            double h1 = v, th1 = gam * d2r, b = h0, m = m0;
            double xx = 0, t = 0;
            double th0 = a[TH0], dth0 = a[ALPHA] - a[TOFF];
            double th = th0, span = th0 - dth0, wp, t1; Slew(span, rate, a[ACC], out wp, out t1);
            double tt = a[TT];
            long steps = 0;
            // The 1e-9 margin avoids a vanishing final step from rounding. The last step is
            // shortened so the run ends exactly at tt.
            while (t < tt - 1e-9)
            {
                // At 0.02 s per step, the default bound allows about 1,000,000 s of tt.
                if (++steps > MaxSteps) throw new InvalidOperationException("RTPPD: over " + MaxSteps+ " steps (tt " + tt + ")");
                double dt = Math.Min(0.02, tt - t);
                double hr = r + b;
                double rv = mu / (hr * hr), am = f / m;
                // c is the flight path angle in degrees, because Sin and Cos take degrees.
                double c = th1 * r2d;
                double h2 = h1 + (am * Cos(th) - rv * Sin(c)) * dt;
                // Dividing by h1 makes a zero speed give a non-finite result, which the host
                // reports as an error.
                double th2 = th1 + (am * Sin(th) - (rv - h1 * h1 / hr) * Cos(c)) / h1 * dt;
                b += h1 * Sin(c) * dt;
                xx += h1 * Cos(c) * dt * r / hr;
                h1 = h2; th1 = th2; m -= md * dt;
                // The pitch is evaluated at the end of the step and used on the next one.
                th = th0 - SlewAt(wp, t1, span, a[ACC], t + dt);
                t += dt;
            }
            return new double[] { h1 - v, th1 * r2d - gam, xx };
        }

        // The step bound past which a prediction is reported as an error.
        public static long MaxSteps = 50000000;
    }
}
