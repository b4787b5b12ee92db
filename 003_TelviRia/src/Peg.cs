using System;

namespace TelviRia
{
    // Powered explicit guidance (PEG): linear-tangent steering to a cutoff target.
    //
    // The thrust direction is lam + lamd * (t - TLAM). Each cycle takes the velocity to go
    // (vgo), the burn it needs in up to two thrust phases (1: constant thrust until the
    // acceleration reaches AL; 2: throttled to hold AL), the thrust integrals L, J, S, Q of
    // those phases, and from them the steering that meets vgo and the position to go. It
    // predicts the cutoff state (rp, vp) with the gravity of the burn (rgrav), moves the
    // target (rd, vd) to the predicted cutoff point, and corrects vgo by the velocity miss.
    // Repeated at one state, the cycle converges in a few passes (SCONV).
    //
    // The target is a cutoff radius RDMAG, flight-path angle GAMD (deg) and speed VDMAG in
    // the plane whose normal is iy (iy points against the angular momentum, so ix (radial)
    // x iy is downrange). A TAL site (Tal) or RTLS data (Rtls) turn the plane toward a site
    // and set VDMAG from their own laws.
    public class Peg
    {
        // Tuning, shared by every Peg. PEGSETUP, SETUP and a PADSEARCH load set them;
        // the last one wins.
        public static double DTMAX = 2.0;           // s: longest cycle interval the steering rate bound allows for
        public static double DTMIN = 0.1;           // s: shortest one
        public static double NSEG = 8;              // integration segments: the gravity coast, and each thrust phase
        public static double AL = 29.4;             // m/s^2: acceleration limit; phase 2 throttles to hold it
        public static double ETB = 1.0;             // s: a phase 2 shorter than this is flown at full thrust
        public static double KMISS = 0.01;          // converged when |vmiss| <= KMISS * |vgo|
        public static double RHOMAG = 1e5;          // m: bound on the position bias rbias; 0 = no bound
        public static double PHIDOT_MAX = 10;       // deg/s: steering command turn rate; 0 = no bound
        public static double RTLS_PHIDOT_MAX = 20;  // deg/s: the same with RTLS data
        public static double EPSTGO = 0.01;         // ... and TGO within EPSTGO * TGO of the last one aged to now
        public static double DTRD = 4;              // s: under this TGO the target and steering are held

        readonly double mu;

        // target
        public double RDMAG, GAMD, VDMAG, MASS_MIN;
        public Vec3 IYD;
        public TalSite Tal;
        public RtlsData Rtls;

        // steering command (what the vehicle flies) and its reference time
        public Vec3 lamc, lamdc;
        public double tlamc;

        // State carried between cycles. TPRIME is this cycle's time, TPREV the last one's,
        // TP the predicted cutoff time, TGOP the last TGO aged to now; PHI is the angle (deg)
        // between the last command and the new steering, omega the steering's turn rate.
        // S_INIT starts guidance over (and turns SALT, the cutoff radius, and SPLANE, the
        // target plane, on); S_GDRDY lets converged steering into the command; first marks
        // the pass that started over; low_tw a thrust acceleration under gravity; unconv
        // counts passes since the last converged one.
        public double TGO, PHI, TPRIME, TPREV, TP, TGOP;
        public Vec3 vgo, rbias, omega, rgrav, iy, rp, vp, rd, ix;
        public bool S_INIT, S_GDRDY, SCONV, low_tw, SALT, SPLANE, first;
        public int N, KPHASE, npass, unconv;

        // results of a full pass
        public double S, L, J, Q, JOL, QPRIME, LAMDMAG, TLAM;
        public Vec3 lam, lamd, vd, vmiss, rthrust, vthrust;
        public bool upd, tp_ok, mass_ok;                 // a full pass; TP valid; burnout mass over MASS_MIN
        public double tal_rth, tal_cr, tal_tca;          // TAL: range and crossrange angle (deg) to the site, and the time it stands there

        // per phase: burn time, time to go at its end, tau, exhaust speed, its L, S, Q
        public readonly double[] TB = new double[3], TGOA = new double[3], TAU = new double[3],
            VEXA = new double[3], LA = new double[3], SA = new double[3], QA = new double[3];
        readonly double[] JA = new double[3];

        public Peg(double rdmag, double gamd, double vdmag, Vec3 iyd, double massMin, double mu)
        {
            RDMAG = rdmag; GAMD = gamd; VDMAG = vdmag; IYD = iyd; MASS_MIN = massMin; this.mu = mu;
            N = 2; KPHASE = 1; S_INIT = true;
        }

        public void SetTal(TalSite site) { Tal = site; }

        /// <summary>
        /// One guidance cycle at time t: position r, velocity v, dvs the velocity sensed since
        /// the last cycle, mass M, exhaust speed VEX and thrust acceleration ATR now.
        /// </summary>
        public void Cycle(double t, Vec3 r, Vec3 v, Vec3 dvs, double M, double VEX, double ATR)
        {
            bool init = S_INIT;
            double dt = init ? 0 : t - TPRIME;
            TPREV = init ? t : TPRIME; TPRIME = t;
            if (init) Init(t, r, v, M, VEX, ATR);
            else vgo = vgo - dvs;

            // the last TGO aged to now: what this cycle's TGO should be
            double tgoOld = TGO;
            TGOP = TGO - dt;
            Phases(VEX, ATR);
            low_tw = ATR < mu / r.SqrMag;
            mass_ok = M * Math.Exp(-vgo.Mag / VEX) >= MASS_MIN;

            // Near cutoff the target and the steering hold; vgo and TGO still count down.
            upd = init || TGO >= DTRD;
            if (upd) Full(t, r, v, dt, tgoOld, init);
            if (Rtls != null && upd) Throttle(M, VEX);

            TP = t + TGO;
            tp_ok = TGO > 0 && !double.IsInfinity(TP) && !double.IsNaN(TP);
            first = init;
            npass++;
        }

        // Guidance starts over: both constraints on, the target placed from a given rd (or
        // the position now), and vgo from that target with a first guess of gravity.
        void Init(double t, Vec3 r, Vec3 v, double M, double VEX, double ATR)
        {
            S_INIT = false; SCONV = false; SALT = true; SPLANE = true;
            npass = 0; unconv = 0; TGO = 0;
            iy = IYD.SqrMag > 0 ? IYD.Normalized : Vec3.Cross(v, r).Normalized;
            Target(t, rd.SqrMag > 0 ? rd : r, v);
            vgo = vd - v;
            Phases(VEX, ATR);
            if (rgrav.SqrMag == 0) rgrav = r.Normalized * (-0.5 * mu / r.SqrMag * TGO * TGO);
            if (TGO > 0) vgo = vgo - rgrav * (2.0 / TGO);
        }

        // Burn times, phase integrals and TGO for |vgo|.
        void Phases(double VEX, double ATR)
        {
            for (int i = 0; i < 3; i++) TB[i] = TGOA[i] = TAU[i] = VEXA[i] = LA[i] = SA[i] = QA[i] = JA[i] = 0;
            double need = vgo.Mag, tau = VEX / ATR;
            TAU[0] = tau; VEXA[0] = VEX;
            TB[0] = tau * (1 - Math.Exp(-need / VEX));
            if (N >= 2 && ATR < AL)
            {
                // phase 1 ends when the thrust acceleration VEX / (tau - t) reaches AL
                double tb1 = tau * (1 - ATR / AL), l1 = VEX * Math.Log(AL / ATR);
                double tb2 = (need - l1) / AL;
                if (tb2 >= ETB) { TB[0] = tb1; TB[1] = tb2; TAU[1] = VEX / AL; VEXA[1] = VEX; }
            }
            else if (N >= 2)
            {
                // already at the limit
                TB[0] = 0; TB[1] = need / AL; TAU[1] = VEX / AL; VEXA[1] = VEX;
            }
            KPHASE = TB[0] > 0 || TB[1] == 0 ? 1 : 2;

            double ts = 0;
            for (int i = 0; i < 2; i++)
            {
                double tb = TB[i], l, j, s, q;
                if (i == 0)
                {
                    l = -VEX * Math.Log(1 - tb / tau);
                    j = tau * l - VEX * tb;
                    s = tb * l - j;
                    q = s * tau - 0.5 * VEX * tb * tb;
                }
                else
                {
                    l = AL * tb; j = 0.5 * l * tb; s = j; q = l * tb * tb / 6.0;
                }
                LA[i] = l; JA[i] = j; SA[i] = s; QA[i] = q;
                ts += tb; TGOA[i] = ts;
            }
            TGO = TGOA[1];
        }

        // The full pass: steering, thrust and gravity effects, the predicted cutoff, the
        // target there, and the velocity miss.
        void Full(double t, Vec3 r, Vec3 v, double dt, double tgoOld, bool init)
        {
            // totals over the phases, each phase shifted by the time before it
            double l = 0, j = 0, s = 0, q = 0, ts = 0;
            for (int i = 0; i < 2; i++)
            {
                q += QA[i] + ts * SA[i] + j * TB[i];
                s += SA[i] + l * TB[i];
                j += JA[i] + ts * LA[i];
                l += LA[i];
                ts += TB[i];
            }
            L = l; J = j; S = s; Q = q;
            JOL = L > 0 ? J / L : 0;
            QPRIME = Q - S * JOL;

            // linear-tangent steering: lam along vgo, lamd for the position to go, whose
            // downrange part is free (it takes whatever S along lam leaves)
            lam = vgo.Normalized;
            if (!init && tgoOld > 0) rgrav = rgrav * (TGO / tgoOld * (TGO / tgoOld));
            Vec3 rgo = rd - (r + v * TGO + rgrav) + rbias;
            Vec3 iz = Vec3.Cross(rd.Normalized, iy);
            Vec3 rgoc = rgo - iz * Vec3.Dot(rgo, iz);
            double li = Vec3.Dot(lam, iz);
            if (Math.Abs(li) > 1e-6) rgo = rgoc + iz * ((S - Vec3.Dot(lam, rgoc)) / li);
            lamd = Math.Abs(QPRIME) > 1e-9 ? (rgo - lam * S) * (1.0 / QPRIME) : Vec3.Zero;
            LAMDMAG = lamd.Mag;
            TLAM = t + JOL;
            omega = Vec3.Cross(lam, lamd);

            // what the thrust along the unit steering direction gives; rbias carries the
            // difference to the linear form into the next pass
            Thrust(out vthrust, out rthrust);
            rbias = rgo - rthrust;
            if (RHOMAG > 0 && rbias.Mag > RHOMAG) rbias = rbias * (RHOMAG / rbias.Mag);

            // gravity over the burn: a coast from a state shifted by the thrust effects
            Vec3 vgrav = Vec3.Zero;
            if (TGO > 1e-6)
            {
                Vec3 rc1 = r - rthrust * 0.1 - vthrust * (TGO / 30.0);
                Vec3 vc1 = v + rthrust * (1.2 / TGO) - vthrust * 0.1;
                Vec3 rc2, vc2;
                Coast(rc1, vc1, TGO, out rc2, out vc2);
                vgrav = vc2 - vc1;
                rgrav = rc2 - rc1 - vc1 * TGO;
            }
            else rgrav = Vec3.Zero;

            rp = r + v * TGO + rgrav + rthrust;
            vp = v + vthrust + vgrav;
            Target(t, rp, vp);

            vmiss = vp - vd;
            vgo = vgo - vmiss;
            SCONV = vmiss.Mag <= KMISS * vgo.Mag && Math.Abs(TGO - TGOP) <= EPSTGO * TGO;
            if (SCONV) { S_GDRDY = true; unconv = 0; } else unconv++;

            // the command follows the converged steering, turning at most PHIDOT_MAX
            PHI = 0;
            if (SCONV && S_GDRDY)
            {
                Vec3 unew = (lam + lamd * (t - TLAM)).Normalized;
                Vec3 uold = lamc.SqrMag > 0 ? (lamc + lamdc * (t - tlamc)).Normalized : unew;
                PHI = K.Acos(K.Mid(-1, Vec3.Dot(uold, unew), 1));
                double rate = Rtls != null ? RTLS_PHIDOT_MAX : PHIDOT_MAX;
                double lim = rate * K.Mid(DTMIN, dt, DTMAX);
                Vec3 w = unew - uold * Vec3.Dot(uold, unew);
                if (rate > 0 && PHI > lim && w.SqrMag > 0)
                {
                    lamc = uold * K.Cos(lim) + w.Normalized * K.Sin(lim);
                    lamdc = lamd; tlamc = t;
                }
                else { lamc = lam; lamdc = lamd; tlamc = TLAM; }
            }
        }

        // The target at the predicted cutoff point: the plane (iy), then rd and vd in it.
        void Target(double t, Vec3 at, Vec3 vel)
        {
            double rdm = RDMAG, gam = GAMD, tc = t + TGO;
            Vec3 ny = SPLANE ? IYD : Vec3.Cross(vel, at);
            if (Rtls != null)
            {
                RtlsData rt = Rtls;
                Vec3 site = RotZ(rt.Ef, rt.W * tc);
                rt.RTHETA = Angle(at, site);
                double rng = rt.RTMAG * rt.RTHETA * K.D2R - rt.RNG_TURN_PRED;
                rt.close = rng <= 0;
                Vec3 n = Vec3.Cross(site, at);
                if (!rt.close && n.SqrMag > 0) rt.iy_save = n.Normalized;
                if (rt.iy_save.SqrMag > 0) ny = rt.iy_save;
                rt.VGOD = rt.A[0] + rt.A[1] * Math.Max(rng, 0);
                VDMAG = rt.VGOD;
            }
            else if (Tal != null)
            {
                TalSite ts = Tal;
                Vec3 site = RotZ(ts.Ef, ts.W * tc), su = site.Normalized, n0 = IYD.Normalized;
                tal_cr = Math.Asin(K.Mid(-1, Vec3.Dot(su, n0), 1)) * K.R2D;
                tal_rth = Angle(at, site);
                tal_tca = tc;
                if (ts.Hold) ny = n0;
                else if (ts.HasIyef) ny = RotZ(ts.Iyef, ts.W * tc);
                else
                {
                    // the plane turns toward the site by at most CRMAX of crossrange
                    Vec3 aim = su;
                    if (Math.Abs(tal_cr) > ts.CRMAX)
                        aim = (su - n0 * Vec3.Dot(su, n0)).Normalized * K.Cos(ts.CRMAX) + n0 * (Math.Sign(tal_cr) * K.Sin(ts.CRMAX));
                    ny = Vec3.Cross(aim, at);
                }
                double th = tal_rth;
                VDMAG = K.Mid(ts.VMIN, ts.A[0] + th * (ts.A[1] + th * (ts.A[2] + th * ts.A[3])), ts.VMAX);
                if (!double.IsNaN(ts.RDMAG)) rdm = ts.RDMAG;
                if (!double.IsNaN(ts.GAMD)) gam = ts.GAMD;
            }
            if (ny.SqrMag == 0) ny = Vec3.Cross(vel, at);
            iy = ny.Normalized;
            ix = (at - iy * Vec3.Dot(at, iy)).Normalized;
            rd = ix * (SALT ? rdm : at.Mag);
            Vec3 iz = Vec3.Cross(ix, iy);
            vd = (ix * K.Sin(gam) + iz * K.Cos(gam)) * VDMAG;
        }

        // RTLS: the throttle that brings the burnout mass to MBO over the time to go.
        void Throttle(double M, double VEX)
        {
            RtlsData rt = Rtls;
            rt.ERR = M * Math.Exp(-vgo.Mag / VEX) - rt.MBO;
            double perK = rt.KMAX > 0 ? rt.MDOT / rt.KMAX : 0;   // mass flow per percent
            double dk = 0;
            if (Math.Abs(rt.ERR) > rt.KMISS && perK > 0 && TGO > 0) dk = rt.ERR / (TGO * perK);
            dk = K.Mid(-rt.DELK_MAX, dk, rt.DELK_MAX);
            rt.K_CMD = K.Mid(rt.KMIN, rt.K + dk, rt.KMAX);
            rt.ERR_C = rt.ERR - (rt.K_CMD - rt.K) * perK * TGO;
            if (rt.STHROT) rt.K = rt.K_CMD;
        }

        // Velocity and position the thrust adds by cutoff, along the unit direction
        // lam + lamd * (tau - JOL): Simpson's rule over each phase.
        void Thrust(out Vec3 dv, out Vec3 dr)
        {
            dv = Vec3.Zero; dr = Vec3.Zero;
            int n = 2 * Math.Max(1, (int)NSEG);
            double t0 = 0;
            for (int i = 0; i < 2; i++)
            {
                double tb = TB[i];
                if (tb <= 0) continue;
                double h = tb / n;
                for (int k = 0; k <= n; k++)
                {
                    double tau = t0 + k * h;
                    // the phase's own acceleration at both of its ends
                    double a = i == 0 ? VEXA[0] / (TAU[0] - tau) : AL;
                    double wgt = (k == 0 || k == n ? 1 : (k % 2 == 1 ? 4 : 2)) * h / 3.0;
                    Vec3 f = (lam + lamd * (tau - JOL)).Normalized * (a * wgt);
                    dv = dv + f;
                    dr = dr + f * (TGO - tau);
                }
                t0 += tb;
            }
        }

        // Central-gravity coast over T seconds, NSEG steps of RK4.
        void Coast(Vec3 r0, Vec3 v0, double T, out Vec3 r1, out Vec3 v1)
        {
            int n = Math.Max(1, (int)NSEG);
            double h = T / n;
            Vec3 r = r0, v = v0;
            for (int i = 0; i < n; i++)
            {
                Vec3 k1r = v, k1v = G(r);
                Vec3 k2r = v + k1v * (h / 2), k2v = G(r + k1r * (h / 2));
                Vec3 k3r = v + k2v * (h / 2), k3v = G(r + k2r * (h / 2));
                Vec3 k4r = v + k3v * h, k4v = G(r + k3r * h);
                r = r + (k1r + k2r * 2 + k3r * 2 + k4r) * (h / 6);
                v = v + (k1v + k2v * 2 + k3v * 2 + k4v) * (h / 6);
            }
            r1 = r; v1 = v;
        }

        Vec3 G(Vec3 r) { double r2 = r.SqrMag; return r * (-mu / (r2 * Math.Sqrt(r2))); }

        static Vec3 RotZ(Vec3 u, double deg) { return new Vec3(K.Cos(deg) * u.X - K.Sin(deg) * u.Y, K.Sin(deg) * u.X + K.Cos(deg) * u.Y, u.Z); }

        static double Angle(Vec3 a, Vec3 b) { return K.Acos(K.Mid(-1, Vec3.Dot(a.Normalized, b.Normalized), 1)); }
    }
}
