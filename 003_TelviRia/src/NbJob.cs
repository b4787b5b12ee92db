using System;
using System.Diagnostics;

namespace TelviRia
{
    // NBSOLVE's worker: the state (R0, V0 at T0) coasts under central gravity, J2 about
    // Pole and the other bodies (PrProp, as ShootJob) to the first event When at or after
    // Ut, and there the burn of Type is worked out.
    //
    //   When: 0 = at Ut itself, 1 = apoapsis, 2 = periapsis, 3 = ascending node, 4 = descending
    //         node (crossing the equator of Pole), 5 = whichever node comes first.  Ev is the
    //         event the result stands at (0-4).
    //   Type: 0 = the burn Dvl as given, 1 = circularise, 2 = put the opposite apsis at radius
    //         Rt, 3 = turn the plane to inclination IncT (degrees, about Pole), 4 = 2 and 3 in
    //         one burn.  2 and 4 leave the velocity horizontal; 3 keeps speed and climb.
    //   Lh:   Dvl and OutDv are in LVLH at the event (x along the horizontal in the direction of
    //         motion, y against the orbit normal, z down); else in the frame of r and v.
    //   NoDv: no burn; OutDv is zero and the orbit below is the one the event is on.
    //
    // OutR/OutV are the state at OutUt before the burn.  Ra, Rp, Per and K (its eccentricity)
    // describe the osculating conic after the burn; Ra and Per are 0 when it is not bound.
    public sealed class NbJob
    {
        public double Mu, J2, Rj2, Ut, Rt, IncT, T0;
        public double[] Pole = new double[] { 0, 0, 1 };
        public double[] R0 = new double[3], V0 = new double[3], Dvl = new double[3];
        public int Type, When;
        public bool Lh = true, NoDv;
        // The other bodies' tabulated positions relative to the central body; null for none.
        public NbBodies Bodies;

        public string Err = ""; public long Evals; public double Ms;
        public double OutUt;
        public int Ev;
        public double[] OutR = new double[3], OutV = new double[3], OutDv = new double[3];
        public double Ra, Rp, Per, K;

        private const double HMax = 20;
        private PrProp P; private double H;
        private double[] Pu;

        private static readonly string[] EvName = { "UT", "APOAPSIS", "PERIAPSIS", "ASCENDING NODE", "DESCENDING NODE", "NODE" };

        private static double Dot(double[] a, double[] b) { return a[0]*b[0]+a[1]*b[1]+a[2]*b[2]; }
        private static double Nrm(double[] a) { return Math.Sqrt(Dot(a, a)); }
        private static double[] Mul(double[] a, double k) { return new double[] { a[0]*k, a[1]*k, a[2]*k }; }
        private static double[] Add(double[] a, double[] b) { return new double[] { a[0]+b[0], a[1]+b[1], a[2]+b[2] }; }
        private static double[] Sub(double[] a, double[] b) { return new double[] { a[0]-b[0], a[1]-b[1], a[2]-b[2] }; }
        private static double[] Crs(double[] a, double[] b) { return new double[] { a[1]*b[2]-a[2]*b[1], a[2]*b[0]-a[0]*b[2], a[0]*b[1]-a[1]*b[0] }; }
        private static double[] Unit(double[] a) { return Mul(a, 1.0 / Nrm(a)); }
        private static double[] C(double[] a) { return (double[])a.Clone(); }

        private void Build()
        {
            P = new PrProp();
            P.Mu = Mu; P.J2 = J2; P.Rj2 = Rj2; P.Pole = Pu;
            if (Bodies != null && Bodies.Mu.Length > 0)
            {
                P.BodyMu = Bodies.Mu;
                P.BodyPos = Bodies.At;
            }
        }

        // Coasts (r, v) in place from t to t1.
        private void Coast(double t, double[] r, double[] v, double t1)
        {
            if (Math.Abs(t1 - t) > 1e-9) P.Flow(t, r, v, t1, H * 1.001);
        }

        // The event function: apsides where r·v changes sign, nodes where r·Pole does.
        // Apoapsis and the descending node are falling crossings, the others rising ones.
        private double G(int ev, double[] r, double[] v) { return ev <= 2 ? Dot(r, v) : Dot(r, Pu); }
        private static bool Crossed(int ev, double g0, double g1)
        {
            return ev == 1 || ev == 4 ? g0 > 0 && g1 <= 0 : g0 < 0 && g1 >= 0;
        }

        public bool Run()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { return Run0(); }
            catch (Exception e) { Err = "N-BODY " + e.GetType().Name + ": " + e.Message; return false; }
            finally { Ms = sw.Elapsed.TotalMilliseconds; if (P != null) Evals = P.Evals; }
        }

        private bool Run0()
        {
            // Written as !(...) so NaN inputs fail the checks as well.
            if (!(Ut >= T0 - 1e-6)) { Err = "UT BEFORE NOW"; return false; }
            // The bodies' table reaches a day past ut, and ut at most three days past t0.
            if (Ut - T0 > 259200) { Err = "UT MORE THAN 3 DAYS AHEAD"; return false; }
            if (When < 0 || When > 5) { Err = "A BAD WHEN"; return false; }
            if ((Type == 2 || Type == 4) && !(Rt > 0)) { Err = "NO TARGET RADIUS"; return false; }
            if ((Type == 3 || Type == 4) && !(IncT >= 0 && IncT <= 180)) { Err = "A BAD INCLINATION"; return false; }
            if (!(Nrm(Pole) > 0)) { Err = "A BAD POLE"; return false; }
            Pu = Unit(Pole);
            double per0 = ShootJob.Period(Mu, R0, V0);
            // About 400 steps an orbit, between 1 and 20 s.
            H = per0 > 0 ? Math.Max(1.0, Math.Min(HMax, per0 / 400.0)) : HMax;
            Build();

            double[] r = C(R0), v = C(V0);
            Coast(T0, r, v, Ut);
            double t = Ut;
            Ev = 0;
            if (When > 0)
            {
                // One and a half orbits hold every event once, perturbed or not; an orbit that
                // is not bound gets a day.  Either way no further than the bodies' table.
                double span = per0 > 0 ? Math.Min(1.5 * per0, 86400) : 86400;
                int[] evs = When == 5 ? new[] { 3, 4 } : new[] { When };
                double[] g0 = new double[evs.Length];
                for (int k = 0; k < evs.Length; k++) g0[k] = G(evs[k], r, v);
                bool found = false;
                while (!found && t < Ut + span)
                {
                    double[] r1 = C(r), v1 = C(v);
                    double t1 = t + H;
                    Coast(t, r1, v1, t1);
                    for (int k = 0; k < evs.Length && !found; k++)
                    {
                        double g1 = G(evs[k], r1, v1);
                        if (Crossed(evs[k], g0[k], g1))
                        {
                            // Bisection inside the step, re-coasting from its start each time.
                            double a = t, b = t1;
                            while (b - a > 1e-3)
                            {
                                double m = 0.5 * (a + b);
                                double[] rm = C(r), vm = C(v);
                                Coast(t, rm, vm, m);
                                if (Crossed(evs[k], g0[k], G(evs[k], rm, vm))) b = m; else a = m;
                            }
                            Coast(t, r, v, b);
                            t = b; Ev = evs[k]; found = true;
                        }
                        else g0[k] = g1;
                    }
                    if (!found) { r = r1; v = v1; t = t1; }
                }
                if (!found) { Err = "NO " + EvName[When] + " WITHIN " + Math.Round(span) + " S"; return false; }
            }
            OutUt = t; OutR = C(r); OutV = C(v);

            // LVLH at the event, from the orbit it is on.
            double[] hv = Crs(r, v);
            if (!(Nrm(hv) > 0)) { Err = "NO ORBIT PLANE"; return false; }
            double[] rh = Unit(r), nh = Unit(hv), th = Crs(nh, rh);
            double[] lx = th, ly = Mul(nh, -1), lz = Mul(rh, -1);
            double rm1 = Nrm(r);
            double[] dv = new double[3];
            if (!NoDv)
            {
                double[] vn;
                if (Type == 0)
                    vn = Add(v, Lh ? Add(Add(Mul(lx, Dvl[0]), Mul(ly, Dvl[1])), Mul(lz, Dvl[2])) : Dvl);
                else if (Type == 1)
                    vn = Mul(th, Math.Sqrt(Mu / rm1));
                else if (Type == 2)
                    vn = Mul(th, Math.Sqrt(2.0 * Mu * Rt / (rm1 * (rm1 + Rt))));
                else
                {
                    // The new normal n' is square to r and makes IncT with the pole:
                    // n' = cos(f)·e1 + sin(f)·e2, with e1 the pole's part square to r.
                    double[] pp = Sub(Pu, Mul(rh, Dot(Pu, rh)));
                    double cl = Nrm(pp);                       // cos(latitude)
                    double ci = Math.Cos(IncT * Math.PI / 180.0);
                    if (!(cl > 1e-9) || Math.Abs(ci) > cl * (1 + 1e-12)) { Err = "INCLINATION NOT REACHABLE HERE"; return false; }
                    double[] e1 = Mul(pp, 1.0 / cl), e2 = Crs(rh, e1);
                    double cf = Math.Max(-1, Math.Min(1, ci / cl)), sf = Math.Sqrt(1 - cf * cf);
                    // Of the two planes, the one nearer the present.
                    if (Dot(e2, nh) < 0) sf = -sf;
                    double[] n2 = Add(Mul(e1, cf), Mul(e2, sf));
                    double[] t2 = Crs(n2, rh);
                    if (Type == 3)
                        vn = Add(Mul(rh, Dot(v, rh)), Mul(t2, Dot(v, th)));
                    else
                        vn = Mul(t2, Math.Sqrt(2.0 * Mu * Rt / (rm1 * (rm1 + Rt))));
                }
                dv = Sub(vn, v);
            }
            OutDv = Lh ? new double[] { Dot(dv, lx), Dot(dv, ly), Dot(dv, lz) } : dv;

            // The conic after the burn.
            double[] va = Add(v, dv);
            double en = Dot(va, va) / 2.0 - Mu / rm1;
            double h2 = Dot(Crs(r, va), Crs(r, va));
            K = Math.Sqrt(Math.Max(0, 1 + 2 * en * h2 / (Mu * Mu)));
            Rp = h2 / Mu / (1 + K);
            Per = ShootJob.Period(Mu, r, va);
            Ra = Per > 0 && K < 1 ? h2 / Mu / (1 - K) : 0;
            return true;
        }
    }
}
