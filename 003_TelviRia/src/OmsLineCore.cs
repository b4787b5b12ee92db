/*
 * 3-vector helpers on double arrays that read only indices 0 to 2. TrimDir turns a direction n
 * toward the line from pivot to cg, limiting the turn's components about two axes lx and ly. Sum
 * adds each entry's force and its moment about cg into one six-element array. The helpers return
 * new arrays, except where TrimDir hands back n itself.
 */
using System;

namespace TelviRia
{
    public static class OmsLineCore
    {
        public static double Dot(double[] a, double[] b)
        {
            return a[0]*b[0] + a[1]*b[1] + a[2]*b[2];
        }
        public static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1]*b[2] - a[2]*b[1],
                                  a[2]*b[0] - a[0]*b[2],
                                  a[0]*b[1] - a[1]*b[0] };
        }
        public static double[] Sub(double[] a, double[] b)
        {
            return new double[] { a[0]-b[0], a[1]-b[1], a[2]-b[2] };
        }
        public static double[] Scale(double[] a, double k)
        {
            return new double[] { a[0]*k, a[1]*k, a[2]*k };
        }
        public static double[] Add(double[] a, double[] b)
        {
            return new double[] { a[0]+b[0], a[1]+b[1], a[2]+b[2] };
        }
        public static double Mag(double[] a)
        {
            return Math.Sqrt(Dot(a, a));
        }
        public static double[] Unit(double[] a)
        {
            double g = Mag(a);
            // A near-zero vector yields zeros instead of a division by zero, which TrimDir checks
            // for.
            return g > 1e-12 ? Scale(a, 1.0 / g) : new double[] { 0, 0, 0 };
        }
        // Rodrigues: v rotated by the rotation vector rv (axis times angle).
        public static double[] Rot(double[] v, double[] rv)
        {
            double ang = Mag(rv);
            // Below 1e-12 rad the rotation is identity and a copy of v comes back.
            if (ang < 1e-12) return new double[] { v[0], v[1], v[2] };
            double[] k = Scale(rv, 1.0 / ang);
            double c = Math.Cos(ang);
            double s = Math.Sin(ang);
            return Add(Add(Scale(v, c), Scale(Cross(k, v), s)),
                       Scale(k, Dot(k, v) * (1.0 - c)));
        }
        public static double[] TrimDir(double[] pivot, double[] n,
                                                    double[] lx, double[] ly,
                                                    double[] cg, double rx,
                                                    double ry, out bool clamped)
        {
            clamped = false;
            // Coincident pivot and cg give a zero z, and n is returned untouched.
            double[] z = Unit(Sub(cg, pivot));
            if (Mag(z) < 0.5) return n;
            // Flipping z into n's hemisphere keeps the needed turn at 90 degrees or less.
            if (Dot(z, n) < 0) z = Scale(z, -1);
            double[] r = Cross(n, z);
            double sin = Mag(r);
            if (sin < 1e-12) return n;
            double ang = Math.Atan2(sin, Dot(n, z));
            // r has length sin times the magnitudes, so scaling by ang/sin gives an axis-angle
            // vector of length ang; n along x and z along y give r along +z, sin 1 and ang pi/2.
            double[] rv = Scale(r, ang / sin);
            // Only rv's parts along lx and ly are kept, each clamped to plus or minus rx or ry;
            // any other part is dropped, and clamped reports only the clamping.
            double tx = Dot(rv, lx);
            double ty = Dot(rv, ly);
            double ax = Math.Max(-rx, Math.Min(rx, tx));
            double ay = Math.Max(-ry, Math.Min(ry, ty));
            if (ax != tx || ay != ty) clamped = true;
            return Unit(Rot(n, Add(Scale(lx, ax), Scale(ly, ay))));
        }
        public static double[] Sum(double[][] p, double[][] dir,
                                         double[] t, double[] cg)
        {
            double[] f = new double[3];
            double[] g = new double[3];
            for (int i = 0; i < p.Length; i++)
            {
                // Force is dir times t, and torque is (p minus cg) crossed with it; p (1,0,0), cg
                // zero, dir (0,1,0), t 2 give force (0,2,0) and torque (0,0,2). dir and t need at
                // least p.Length entries.
                double[] ft = Scale(dir[i], t[i]);
                f = Add(f, ft);
                g = Add(g, Cross(Sub(p[i], cg), ft));
            }
            // Total force first, then total torque about cg.
            return new double[] { f[0], f[1], f[2], g[0], g[1], g[2] };
        }
    }
}
