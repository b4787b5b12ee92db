/*
 * Propagates a spacecraft's coast and solves for the burn velocity that meets an aim point. PrProp
 * sums central gravity, an optional J2 term and the differential pull of other bodies, and
 * integrates with fixed-step RK4. ShootJob.Run checks the times and fixes the aim time and step
 * size. It then builds a PrProp, coasts the start state to the burn time Tc and sets the aim
 * point. Next it iterates damped Gauss-Newton steps on the miss vector, using a finite-difference
 * Jacobian and a halving line search. Results and diagnostics land in public fields; on failure
 * Err holds the reason. Build and H must be set before Coast or Miss is called.
 */
using System;
using System.Diagnostics;

namespace TelviRia
{
    // Propagator: central gravity, an optional J2 term about Pole, and the pull of
    // further bodies whose positions relative to the central body come from BodyPos.
    public sealed class PrProp
    {
        public double Mu, J2, Rj2;
        public double[] Pole = new double[] { 0, 0, 1 };
        public double[] BodyMu = new double[0];
        // body i at time t; read-only while Flow runs.
        public Func<double, int, double[]> BodyPos;
        /// <summary>
        /// Counts Accel calls; every RK4 step adds four.
        /// </summary>
        public long Evals;

        /// <summary>
        /// Overwrites a entirely; r must be nonzero, because r3 is a divisor.
        /// </summary>
        public void Accel(double t, double[] r, double[] a)
        {
            Evals++;
            double r2 = r[0]*r[0] + r[1]*r[1] + r[2]*r[2];
            double r1 = Math.Sqrt(r2);
            double r3 = r2 * r1;
            for (int i = 0; i < 3; i++) a[i] = -Mu * r[i] / r3;
            if (J2 != 0)
            {
                double zh = r[0]*Pole[0] + r[1]*Pole[1] + r[2]*Pole[2];
                // r2 * r3 equals r^5, so k = -1.5·J2·mu·Rj2²/r^5.
                double k = -1.5 * J2 * Mu * Rj2 * Rj2 / (r2 * r3);
                // With zh = 0 (in the plane normal to Pole) w = 1 and the term is purely along r.
                double w = 1.0 - 5.0 * zh * zh / r2;
                for (int i = 0; i < 3; i++)
                    a[i] += k * (w * r[i] + 2.0 * zh * Pole[i]);
            }
            // Third bodies: their direct pull minus their pull on the central body.
            for (int j = 0; j < BodyMu.Length; j++)
            {
                double[] b = BodyPos(t, j);
                double dx = b[0]-r[0], dy = b[1]-r[1], dz = b[2]-r[2];
                double d2 = dx*dx + dy*dy + dz*dz;
                double d3 = d2 * Math.Sqrt(d2);
                // The subtracted b/s3 term is the bodies' pull on the central body, which is
                // needed because positions are measured from that body.
                double s2 = b[0]*b[0] + b[1]*b[1] + b[2]*b[2];
                double s3 = s2 * Math.Sqrt(s2);
                a[0] += BodyMu[j] * (dx / d3 - b[0] / s3);
                a[1] += BodyMu[j] * (dy / d3 - b[1] / s3);
                a[2] += BodyMu[j] * (dz / d3 - b[2] / s3);
            }
        }

        // Classical RK4 from t0 to t1 in equal steps no longer than hMax.
        public void Flow(double t0, double[] r, double[] v, double t1, double hMax)
        {
            // Uses equal steps covering the span, for example t0 = 0, t1 = 1000, hMax = 300 give n
            // = 4 and h = 250; t1 < t0 integrates backward with negative h, and t1 = t0 gives one
            // zero-length step.
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(t1 - t0) / hMax));
            double h = (t1 - t0) / n;
            double t = t0;
            double[] k1 = new double[3], k2 = new double[3], k3 = new double[3], k4 = new double[3];
            double[] vk1 = new double[3], vk2 = new double[3], vk3 = new double[3];
            double[] s = new double[3], tv = new double[3];
            for (int it = 0; it < n; it++)
            {
                Accel(t, r, k1);
                // Position stages use the velocities vk1, tv, vk2 and vk3, and velocity stages use
                // k1 to k4, both with 1,2,2,1 weights in the update below.
                for (int i = 0; i < 3; i++) { vk1[i] = v[i]; s[i] = r[i] + 0.5*h*vk1[i]; }
                for (int i = 0; i < 3; i++) tv[i] = v[i] + 0.5*h*k1[i];
                Accel(t+0.5*h, s, k2);
                for (int i = 0; i < 3; i++) { s[i] = r[i] + 0.5*h*tv[i]; vk2[i] = v[i] + 0.5*h*k2[i]; }
                Accel(t+0.5*h, s, k3);
                for (int i = 0; i < 3; i++) { s[i] = r[i] + h*vk2[i]; vk3[i] = v[i] + h*k3[i]; }
                Accel(t+h, s, k4);
                for (int i = 0; i < 3; i++)
                {
                    // r and v are updated in place, so callers that need their state kept pass
                    // copies.
                    r[i] = r[i] + (h/6.0)*(vk1[i] + 2*tv[i] + 2*vk2[i] + vk3[i]);
                    v[i] = v[i] + (h/6.0)*(k1[i] + 2*k2[i] + 2*k3[i] + k4[i]);
                }
                t += h;
            }
        }
    }

    // Shoot: the velocity at Tc from which the coast reaches the aim point at AimT
    // within Tol, found by damped Gauss-Newton with a line search, starting from the
    // planned burn Dvg.
    //
    //   Ar == null : aim = the plan state (Pr, Pv at Pt) coasted to AimT.
    //   Ar != null : aim = Ar.
    public sealed class ShootJob
    {
        /// <summary>
        /// Tol is the accepted miss distance; HMax caps the integration step in seconds.
        /// </summary>
        public double Mu, J2, Rj2, HMax = 20, Tol = 0.5;
        public double[] Pole = new double[] { 0, 0, 1 };
        public double T0, Tc;
        /// <summary>
        /// When At &gt; 0 it is used as the aim time directly; otherwise AimTime derives the aim
        /// time from the plan state.
        /// </summary>
        public double At, Pt;                 // aim time = At, or half a plan period after Pt
        public double[] Ar, Pr, Pv;           // plan state at Pt; Ar, if given, is the aim point itself
        public double[] R0 = new double[3], V0 = new double[3];
        public double[] Dvg = new double[3];
        // The other bodies' tabulated positions relative to the central body; null for none.
        public NbBodies Bodies;

        public string Err = ""; public long Evals; public double Ms;
        public double[] Rc = new double[3], Vc = new double[3];
        public double[] Vreq = new double[3], Dv = new double[3];
        public double AimT;
        public double[] AimR = new double[3];
        /// <summary>
        /// MissCut is the miss with no burn, Miss0 the miss with the planned burn, and Resid the
        /// miss that remains after solving.
        /// </summary>
        public double Miss0, MissCut, Resid;
        public int Iters;
        public bool HaveMiss;

        private PrProp P; private double H;

        private static double Dot(double[] a, double[] b) { return a[0]*b[0]+a[1]*b[1]+a[2]*b[2]; }
        private static double Nrm(double[] a) { return Math.Sqrt(Dot(a, a)); }
        private static double[] Add(double[] a, double[] b) { return new double[] { a[0]+b[0], a[1]+b[1], a[2]+b[2] }; }
        private static double[] Sub(double[] a, double[] b) { return new double[] { a[0]-b[0], a[1]-b[1], a[2]-b[2] }; }
        private static double[] C(double[] a) { return (double[])a.Clone(); }

        // Orbital period at a state by vis-viva; 0 if the orbit is not bound.
        public static double Period(double mu, double[] r, double[] v)
        {
            double r1 = Nrm(r);
            double en = Dot(v, v) / 2.0 - mu / r1;
            // Treats energy at or above -1e-9 as unbound and returns 0, which AimTime reads as no
            // aim time.
            if (en >= -1e-9) return 0;
            // For example, mu = 1, r = 1, v = 1 give en = -0.5, a = 1 and a period of 2π.
            double a = -mu / (2.0 * en);
            return 2.0 * Math.PI * Math.Sqrt(a*a*a / mu);
        }

        public static double AimTime(double mu, double at, double pt, double[] pr, double[] pv)
        {
            // For example, At = 0, Pt = 100 and a plan period of 3000 give an aim time of 1600.
            if (at > 0) return at;
            if (pr == null || pv == null) return 0;
            double per = Period(mu, pr, pv);
            return per > 0 ? pt + per / 2.0 : 0;
        }

        private void Build()
        {
            P = new PrProp();
            P.Mu = Mu; P.J2 = J2; P.Rj2 = Rj2; P.Pole = Pole;
            // With no bodies, BodyMu stays empty, so Accel never calls BodyPos.
            if (Bodies != null && Bodies.Mu.Length > 0)
            {
                P.BodyMu = Bodies.Mu;
                // Bound to this table, so the table in use stays fixed for this job.
                P.BodyPos = Bodies.At;
            }
        }

        // Coast a copy of (r, v) from t to t1.
        private double[] Coast(double t, double[] r, double[] v, double t1, out double[] vOut)
        {
            double[] rr = C(r), vv = C(v);
            // The 1.001 factor stops an exact multiple of H from becoming an extra step: 2000 s
            // with H = 20 gives 2000/20.02 = 99.9, so 100 steps.
            if (Math.Abs(t1 - t) > 1e-9) P.Flow(t, rr, vv, t1, H * 1.001);
            vOut = vv;
            return rr;
        }

        /// <summary>
        /// Coasts from the fixed burn state (Rc at Tc) with trial velocity v and returns the vector
        /// from AimR to where it ends at AimT.
        /// </summary>
        private double[] Miss(double[] v)
        {
            double[] vOut;
            double[] rf = Coast(Tc, Rc, v, AimT, out vOut);
            return Sub(rf, AimR);
        }

        /// <summary>
        /// Uses Cramer's rule; returns null when the determinant is effectively zero.
        /// </summary>
        private static double[] Solve3(double[,] A, double[] b)
        {
            double det = A[0,0]*(A[1,1]*A[2,2]-A[1,2]*A[2,1])
                       - A[0,1]*(A[1,0]*A[2,2]-A[1,2]*A[2,0])
                       + A[0,2]*(A[1,0]*A[2,1]-A[1,1]*A[2,0]);
            if (Math.Abs(det) < 1e-300) return null;
            double[] x = new double[3];
            for (int j = 0; j < 3; j++)
            {
                double[,] M = (double[,])A.Clone();
                for (int i = 0; i < 3; i++) M[i, j] = b[i];
                x[j] = (M[0,0]*(M[1,1]*M[2,2]-M[1,2]*M[2,1])
                      - M[0,1]*(M[1,0]*M[2,2]-M[1,2]*M[2,0])
                      + M[0,2]*(M[1,0]*M[2,1]-M[1,1]*M[2,0])) / det;
            }
            return x;
        }

        public bool Run()
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The finally block fills Ms and Evals on every exit, including exceptions.
            try { return Run0(); }
            catch (Exception e) { Err = "SHOT " + e.GetType().Name + ": " + e.Message; return false; }
            finally { Ms = sw.Elapsed.TotalMilliseconds; if (P != null) Evals = P.Evals; }
        }

        private bool Run0()
        {
            // Written as a negated comparison so a NaN time also fails the check.
            if (!(Tc >= T0 - 1e-6)) { Err = "TIG BEFORE NOW"; return false; }
            AimT = AimTime(Mu, At, Pt, Pr, Pv);
            if (!(AimT > 0)) { Err = "NO AIM POINT"; return false; }
            if (!(AimT > Tc + 60)) { Err = "AIM TOO CLOSE"; return false; }
            double span1 = AimT - T0;
            // 259200 s is three days.
            if (span1 > 259200) { Err = "AIM MORE THAN 3 DAYS AHEAD"; return false; }
            // Step size is span/200 clamped to [5, HMax]; for example, a span of 2000 s gives 10,
            // and a span of 100000 s gives HMax.
            H = Math.Max(5.0, Math.Min(HMax, span1 / 200.0));
            Build();
            double[] dummy;
            // Rc and Vc are the coasted state at the burn time; every Miss call starts from Rc.
            Rc = Coast(T0, R0, V0, Tc, out dummy);
            Vc = dummy;
            if (Ar != null) AimR = C(Ar);
            else
            {
                if (Pr == null || Pv == null) { Err = "NO AIM POINT"; return false; }
                if (!(AimT > Pt)) { Err = "AIM BEFORE THE PLAN STATE"; return false; }
                AimR = Coast(Pt, Pr, Pv, AimT, out dummy);
            }
            MissCut = Nrm(Miss(Vc));
            double[] v = Add(Vc, Dvg);
            Miss0 = Nrm(Miss(v));
            HaveMiss = true;
            // Repeats the miss computed for Miss0 to keep the vector itself for the iteration.
            double[] M = Miss(v);
            double mn = Nrm(M);
            int it = 0; bool cvg = false;
            while (mn > Tol && it < 14)
            {
                // Jacobian of the miss by velocity, by one-sided differences of 5 cm/s.
                double[,] J = new double[3, 3];
                for (int j = 0; j < 3; j++)
                {
                    double[] vp = C(v); vp[j] += 0.05;
                    double[] Mp = Miss(vp);
                    for (int i = 0; i < 3; i++) J[i, j] = (Mp[i] - M[i]) / 0.05;
                }
                // Damped normal equations, the damping growing with the coast time.
                double[,] JTJ = new double[3, 3];
                double[] gv = new double[3];
                for (int a = 0; a < 3; a++)
                {
                    for (int b = 0; b < 3; b++)
                    {
                        double s = 0;
                        for (int k = 0; k < 3; k++) s += J[k, a] * J[k, b];
                        JTJ[a, b] = s;
                    }
                    double g = 0;
                    for (int k = 0; k < 3; k++) g += J[k, a] * M[k];
                    gv[a] = -g;
                }
                // λ is 5% of the coast time, clamped to [3, 100]; a 1000 s coast gives 50, and λ²
                // is added to the diagonal.
                double lam = Math.Max(3.0, Math.Min(100.0, 0.05 * (AimT - Tc)));
                double lam2 = lam * lam;
                for (int i = 0; i < 3; i++) JTJ[i, i] += lam2;
                double[] di = Solve3(JTJ, gv);
                if (di == null || double.IsNaN(di[0]+di[1]+di[2])) { Err = "SHOT SINGULAR"; return false; }
                double den = Nrm(di);
                // Caps the step length at 200, keeping its direction.
                if (den > 200) { for (int i = 0; i < 3; i++) di[i] *= 200 / den; }
                double[] vn = null; double[] Mn = null;
                double mn2 = 0, lam0 = 1;
                // Tries the step scaled by 1, 1/2 and so on down to 1/32, and keeps the first that
                // reduces the miss.
                for (int ls = 0; ls < 6; ls++)
                {
                    vn = new double[] { v[0] + di[0]*lam0, v[1] + di[1]*lam0, v[2] + di[2]*lam0 };
                    Mn = Miss(vn);
                    mn2 = Nrm(Mn);
                    if (mn2 < mn) break;
                    lam0 *= 0.5;
                }
                // When no scaled step improves the miss, the loop stops and keeps the current v.
                if (!(mn2 < mn)) { cvg = true; break; }
                bool flat = mn2 > 0.9 * mn;     // less than a tenth of the miss gained
                v = vn; M = Mn; mn = mn2;
                it++;
                // Stops once the applied step is tiny or the last step cut the miss by less than
                // 10%.
                if (den * lam0 < 1e-3 || flat) { cvg = true; break; }
            }
            // Running out of 14 iterations counts as converged for the check below.
            if (it >= 14 && mn > Tol) cvg = true;
            Iters = it; Resid = mn; Vreq = v; Dv = Sub(v, Vc);
            // Fails only when the residual exceeds 10·Tol and the run either did not converge or
            // left a miss of 20000 or more; with Tol = 0.5 a converged miss of 30 is accepted.
            if (mn > Tol * 10 && (!cvg || !(mn < 20000))) { Err = "NO CONVERGENCE (" + Math.Round(mn) + " M)"; return false; }
            double disp = Nrm(Sub(v, Add(Vc, Dvg)));
            // The solution must lie within max(3, 10% of |Dvg|) of the planned velocity; for
            // example, a planned burn of 100 allows 10.
            if (disp > Math.Max(3.0, 0.1 * Nrm(Dvg))) { Err = "SOLUTION " + Math.Round(disp, 1) + " M/S FROM THE PLAN"; return false; }
            return true;
        }
    }
}
