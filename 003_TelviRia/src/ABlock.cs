/*
 * Integrates powered flight with fixed-step RK4 until booster propellant reaches zero. S1Pred
 * holds the mutable state. Each Step call advances it through Rk4, which samples F four times; F
 * combines tabled thrust (Herm), atmosphere (Air), drag (Lin) and the attitude from Att. Step
 * shortens steps so that engine-out, T_CNS_PITCH_RATE, the PPOLY[1] pitchover speed and booster
 * burnout fall on step ends. It also advances the index i and latches tc, both of which Att reads.
 * Sep then offsets the final state for separation.
 */
using System;

namespace TelviRia
{
    // S1 powered-flight propagation, from the current state to booster burnout.
    public class S1Veh
    {
        /// <summary>
        /// F and Att read these: mass is mc plus core propellant plus S1P_NSRB times (sdry plus
        /// booster propellant), ssmd scales core thrust, knom and kabt are throttle percents, dpsi
        /// is added to the tabled heading, and south mirrors it.
        /// </summary>
        public double mc, sdry, ssmd, knom, kabt, dpsi;
        public bool south;
    }

    public class S1Pred
    {
        public PadC C; public S1Veh vh;
        /// <summary>
        /// sf is propellant per booster (F multiplies by S1P_NSRB), et is core propellant, and po
        /// switches Att from radial attitude to the pitch program.
        /// </summary>
        public double t; public Vec3 r, v; public double sf, et; public bool po;
        /// <summary>
        /// tc stays -99 until Step latches it; a negative teo disables engine-out; i only moves
        /// forward and is where Att starts its segment search.
        /// </summary>
        public double tc; public double teo, dt; public int i, n; public bool done;
        /// <summary>
        /// Shallow copy: C and vh remain shared references with the source.
        /// </summary>
        public S1Pred Copy() { return (S1Pred)MemberwiseClone(); }
        // po must be read as a boolean
        public static bool PoOf(object o)
        {
            // Only a boxed bool passes; a number such as 1 throws rather than converting.
            if (o is bool) return (bool)o;
            throw new InvalidCastException("p0[5] is not a boolean");
        }
        public S1Pred(PadC c, double t0, Vec3 rr, Vec3 vv, double sf0,
                      double et0, bool po0, double tc0, double teo0, double dt0, S1Veh v0)
        { C=c; t=t0; r=rr; v=vv; sf=sf0; et=et0; po=po0; tc=tc0; teo=teo0; dt=dt0; i=0; n=0; done=false; vh=v0; }

        // cubic Hermite interpolation over rows [x, y, ...]; clamped off-range
        public static double Herm(double[][] k, double x)
        {
            // Rows are x, y, then two slopes, sorted by x. The segment uses the lower row's column
            // 3 and the upper row's column 2, so each row needs four entries.
            int m = k.Length, i = 0;
            if (x <= k[0][0]) return k[0][1];
            if (x >= k[m-1][0]) return k[m-1][1];
            while (!(x < k[i+1][0])) i++;
            double[] lo = k[i], hi = k[i+1];
            // With x halfway, t_ is 0.5 and the weights are 0.5 on each y, +0.125·h on the lower
            // slope and -0.125·h on the upper.
            double h = hi[0]-lo[0], t_ = (x-lo[0])/h, t2=t_*t_, t3=t2*t_;
            return (2*t3-3*t2+1)*lo[1] + (t3-2*t2+t_)*h*lo[3] + (3*t2-2*t3)*hi[1] + (t3-t2)*h*hi[2];
        }
        double[] Air(double hgt)
        {
            double[] A = C.S1P_ATM;
            // S1P_ATM is flat triples on a 500-unit height grid; n_ counts grid points.
            double n_ = A.Length/3.0;
            if (hgt >= (n_-1)*500) return new double[]{ 0, 0, A[A.Length-1] };
            // Negative heights clamp to row 0, and gf stops at n_-2 so row gi+1 exists. Example:
            // hgt 1250 gives g 2.5, gi 2, gr 0.5, reading offsets 6 and 9.
            double g = Math.Max(hgt,0)/500, gf = Math.Min(Math.Floor(g), n_-2), gr = g-gf;
            int gi = (int)gf;
            double dl=A[3*gi], dh=A[3*gi+3], sl=A[3*gi+1], sh=A[3*gi+4];
            // The first two columns interpolate log-linearly only when both ends are positive and
            // fall back to linear otherwise; the third is always linear.
            double dn = dl + gr*(dh-dl); if (dl>0 && dh>0) dn = dl*Math.Pow(dh/dl,gr);
            double sn = sl + gr*(sh-sl); if (sl>0 && sh>0) sn = sl*Math.Pow(sh/sl,gr);
            return new double[]{ dn, sn, A[3*gi+2] + gr*(A[3*gi+5]-A[3*gi+2]) };
        }
        // linear tables clamp to the nearest bound off-range
        public static double Lin(double[] tb, double x)
        {
            // tb is flat x,y pairs sorted by x. Example: tb {0,1,2,3} with x 1 gives 1+(1/2)·2 =
            // 2.
            if (x <= tb[0]) return tb[1];
            for (int i = 2; i < tb.Length; i += 2)
                if (x <= tb[i]) return tb[i-1] + (x-tb[i-2])/(tb[i]-tb[i-2])*(tb[i+1]-tb[i-1]);
            return tb[tb.Length-1];
        }
        /// <summary>
        /// Height is clamped to 0..ALTSS, so the scale factor stops changing above ALTSS.
        /// </summary>
        double Vref(double vrel, double hgt)
        { return vrel*C.SSSL/(C.SSSL - C.DSSA*Math.Min(Math.Max(hgt,0.0),C.ALTSS)); }
        // pitch program: Tan(angle/4) linear between ii..ii+1, then 4*Atan
        static double Tab(double[] P, double[] Y, int ii, double x)
        {
            // The result is linear in tan(angle/4), not in the angle, and x is not clamped to the
            // segment.
            double a = KM.Tan(Y[ii]/4d), b = KM.Tan(Y[ii+1]/4d);
            return 4d*KM.Atan(a + (b-a)/(P[ii+1]-P[ii])*(x-P[ii]));
        }
        Vec3 Att(double tt, Vec3 rh, double vrel, double hgt)
        {
            if (!po) return rh;
            double vref = Vref(vrel, hgt);
            // The search starts at the index Step stored and stops at the last segment, so vref
            // past the table extrapolates from it.
            int j = i;
            while (j < C.PPOLY.Length-2 && !(vref < C.PPOLY[j+1])) j++;
            double th = Tab(C.PPOLY, C.THET, j, vref);
            double psi = Tab(C.PPOLY, C.PSI, j, vref) + vh.dpsi;
            if (vh.south) psi = 180.0 - psi;
            // Once tc is latched, pitch leaves the table and tan(th/4) rises linearly from tc.
            if (tt >= C.T_CNS_PITCH_RATE && tc != -99)
                th = 4d*KM.Atan(tc + 0.25*C.THETC_DOT_NOM_RAD*(tt - C.T_CNS_PITCH_RATE));
            // rh×east is the horizontal direction toward +Z, psi turns from it toward east, and th
            // tilts the heading up toward the radial.
            Vec3 east = new Vec3(-rh.Y, rh.X, 0).Normalized;
            Vec3 hdg = KM.Cos(psi)*Vec3.Cross(rh, east) + KM.Sin(psi)*east;
            return KM.Cos(th)*hdg + KM.Sin(th)*rh;
        }

        // Derivatives of position, velocity, booster and core propellant.
        // Engine-out uses the abort throttle at 2/3 thrust.
        void F(double tt, Vec3 rr, Vec3 vv, double sff, double ett, bool eo,
               out Vec3 dr, out Vec3 dv, out double dsf, out double det)
        {
            double rm = rr.Mag;
            Vec3 rh = new Vec3(rr.X/rm, rr.Y/rm, rr.Z/rm);
            double alt = rm - C.R;
            // This is the velocity relative to air turning at ARD_W about Z, i.e. v minus ω×r.
            Vec3 vrv = new Vec3(vv.X + C.ARD_W*rr.Y, vv.Y - C.ARD_W*rr.X, vv.Z);
            double vrelm = vrv.Mag;
            double[] a = Air(alt);
            double atm = a[0]*C.S1P_ATM_PER_PA;

            // Booster propellant counts only while positive, so an RK4 substage that overshoots
            // below zero leaves mass at dry.
            double mass = vh.mc + ett + C.S1P_NSRB*(vh.sdry + Math.Max(sff,0.0));
            Vec3 tan = Att(tt, rh, vrelm, alt);

            double smd = 0;
            if (sff > 0) smd = C.S1P_SRB_MD*Herm(C.S1P_SRB_C, sff/C.S1P_SRB_CAP);
            double Fs = C.S1P_NSRB * smd * Herm(C.S1P_SRB_I, atm) * 9.80665;
            // If vrelm is below every checked threshold, knom is kept; engine-out skips the
            // thresholds.
            double km = vh.knom;
            if (eo) km = vh.kabt; else
            {
                // the highest threshold reached picks the throttle
                for (int i_ = Math.Min(C.QPOLY.Length, 4) - 1; i_ >= 0; i_--)
                    if (vrelm >= C.QPOLY[i_]) { km = C.THROT[Math.Min(i_, 3)]; break; }
            }
            // det reuses vac as the core propellant rate, so thrust and flow share units.
            double vac = km/100.0 * C.PL_TO_KSP * vh.ssmd;
            if (eo) vac = vac * 2.0 / 3.0;
            Vec3 Ft = (Fs + vac * Herm(C.S1P_SS_I, atm) * 9.80665)/mass * tan + KM.Grav(C, rr);
            // Drag is skipped where a[1] is zero, as above the table top, and near zero relative
            // speed.
            if (a[1] > 0 && vrelm > 1e-6)
                Ft = Ft - 0.5 * a[1]*vrelm * C.S1P_AREF * Lin(C.S1P_CDM, vrelm/a[2])/1000.0/mass * vrv;

            dr = vv; dv = Ft; dsf = -smd; det = -vac;
        }

        // classical RK4 step
        void Rk4(double tt, Vec3 r0, Vec3 v0, double sf0, double et0, double h, bool eo,
                 out Vec3 r1, out Vec3 v1, out double sf1, out double et1)
        {
            // eo, i, po and tc stay fixed across all four evaluations, so an event inside a step
            // acts only from the next step.
            F(tt, r0, v0, sf0, et0, eo, out var k1r, out var k1v, out var k1s, out var k1e);
            F(tt + h/2, r0 + h/2*k1r, v0 + h/2*k1v, sf0 + h/2*k1s, et0 + h/2*k1e, eo, out var k2r, out var k2v, out var k2s, out var k2e);
            F(tt + h/2, r0 + h/2*k2r, v0 + h/2*k2v, sf0 + h/2*k2s, et0 + h/2*k2e, eo, out var k3r, out var k3v, out var k3s, out var k3e);
            F(tt + h,   r0 + h*k3r, v0 + h*k3v, sf0 + h*k3s, et0 + h*k3e, eo, out var k4r, out var k4v, out var k4s, out var k4e);
            r1 = r0 + h/6*(k1r + 2*k2r + 2*k3r + k4r);
            v1 = v0 + h/6*(k1v + 2*k2v + 2*k3v + k4v);
            sf1 = sf0 + h/6*(k1s + 2*k2s + 2*k3s + k4s);
            et1 = et0 + h/6*(k1e + 2*k2e + 2*k3e + k4e);
        }

        double Vrel(Vec3 rr, Vec3 vv) { return new Vec3(vv.X + C.ARD_W*rr.Y, vv.Y - C.ARD_W*rr.X, vv.Z).Mag; }

        // one step; returns TRUE once the boosters have burnt out
        public bool Step()
        {
            if (done) return true;
            double tt = t;
            bool eo = (teo >= 0) && tt >= teo - 1e-9;
            double h = dt;
            if (teo >= 0 && tt + 1e-9 < teo && teo < tt + h - 1e-9) h = teo - tt;   // finish exactly at engine-out
            if (tt + 1e-9 < C.T_CNS_PITCH_RATE && C.T_CNS_PITCH_RATE < tt + h - 1e-9)
                h = C.T_CNS_PITCH_RATE - tt;                  // pitch program starts exactly at t_cns_pitch_rate

            Rk4(tt, r, v, sf, et, h, eo, out var rn, out var vn, out var sfn, out var etn);

            if (sfn <= 0)
            {   // empty boosters: find the step fraction where the SRBs reach exactly 0
                // Regula falsi on step length, bracketed by (0, sf) and (h, sfn), re-integrating
                // from the step start for up to 30 tries. Example: sf 2, sfn -1 and h 1 give a
                // first trial of 1-(-1)(1)/(-3) ≈ 0.667.
                double lo = 0, hi = sf, xh = h, xf = sfn, f=h; Vec3 rq=rn, vq=vn; double etq=etn,sfq;
                for (int it = 0; it < 30; it++)
                {
                    f = xh - xf*(xh-lo)/(xf-hi);
                    Rk4(tt, r, v, sf, et, f, eo, out rq, out vq, out sfq, out etq);
                    if (Math.Abs(sfq) < 1e-7) break;
                    if (sfq > 0) { lo = f; hi = sfq; } else { xh = f; xf = sfq; }
                }
                // sf is forced to 0 even if the last trial missed, and i and tc are not updated on
                // this step.
                t = tt + f; r = rq; v = vq; sf = 0; et = etq; n++;
                done = true;          // SRB burnout ends S1P
                return true;
            }
            if (!po)
            {   // throttle-down event exactly at PPOLY[1]
                // Pitchover tests plain relative speed, not the Vref-scaled speed Att uses.
                double a0 = Vrel(r, v), a1 = Vrel(rn, vn);
                if (a1 >= C.PPOLY[1])
                {
                    double hs = h;
                    // The step scales linearly to reach PPOLY[1]; if speed did not rise, the full
                    // step is kept.
                    if (a1 > a0) hs = h * (C.PPOLY[1]-a0)/(a1-a0);
                    Rk4(tt, r, v, sf, et, hs, eo, out rn, out vn, out sfn, out etn);
                    h = hs; po = true;
                }
            }
            tt += h; t = tt; r = rn; v = vn; sf = sfn; et = etn; n++;
            if (po)
            {
                double vref = Vref(Vrel(rn, vn), rn.Mag - C.R);
                while (i < C.PPOLY.Length-2 && !(vref < C.PPOLY[i+1])) i++;
                // tc latches once, at the first step ending at or after T_CNS_PITCH_RATE, as
                // tan(th/4) of the tabled pitch there.
                if (tc == -99 && tt >= C.T_CNS_PITCH_RATE - 1e-9)
                    tc = KM.Tan(Tab(C.PPOLY, C.THET, i, vref)/4d);
            }
            return false;
        }

        // booster separation: S1P_B offsets in the radial / along-track / normal frame
        public void Sep(out double ts, out Vec3 rs, out Vec3 vs, out double es)
        {
            // The frame is radial r_h, orbit normal b_h and along-track a_h. S1P_B holds eight
            // entries: a time offset, three position offsets, three velocity offsets and a core
            // propellant offset.
            Vec3 r_h = r.Normalized;
            Vec3 b_h = Vec3.Cross(r, v).Normalized;
            Vec3 a_h = Vec3.Cross(b_h, r_h);
            var B = C.S1P_B;
            ts = t + B[0]; rs = r + B[1]*r_h + B[2]*a_h + B[3]*b_h;
            vs = v + B[4]*r_h + B[5]*a_h + B[6]*b_h; es = et + B[7];
        }
    }
}
