using System;

namespace TelviRia
{
    // The other bodies' positions relative to the central body, tabulated:
    // Pos[body][sample] = {x, y, z} at T0 + sample·Step; a body with a single
    // sample is held fixed.  Mu holds each body's gravitational parameter.
    public sealed class NbBodies
    {
        public double T0, Step;
        public double[] Mu;
        public double[][][] Pos;

        // Body i's position at t, linear between samples.
        public double[] At(double t, int i)
        {
            double[][] p = Pos[i];
            // A single sample means a body held fixed.
            if (p.Length == 1) return p[0];
            double u = (t - T0) / Step;
            int s = (int)Math.Floor(u);
            if (s < 0) s = 0;
            // The segment index is clamped but f is not, so times outside the table
            // extrapolate linearly from the end segments.
            if (s > p.Length - 2) s = p.Length - 2;
            double f = u - s;
            return new[] { p[s][0] + (p[s+1][0]-p[s][0]) * f,
                           p[s][1] + (p[s+1][1]-p[s][1]) * f,
                           p[s][2] + (p[s+1][2]-p[s][2]) * f };
        }
    }
}
