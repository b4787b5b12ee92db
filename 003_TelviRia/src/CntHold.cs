/*
 * Predicts powered flight by numerical integration through three phases: a hold, a pitch-over
 * separation phase "ppd2", and a "cut" phase with the angle frozen. It returns the state where the
 * cut is reached or propellant falls to the reserve, or null when T_MAX runs out. Fly drives a
 * fixed-step RK4 loop whose step edges line up with guidance updates, the cut time and an OMS burn
 * window. At each guidance update setP refreshes thrust accelerations and rotated site positions,
 * and Cycle advances the phase through M2, Rsep and Dir. Each step first commits the attitude
 * latch through Att at the step start, then the four RK stages call Att without committing,
 * sharing one St instance per Fly call.
 */
using System;
using System.Collections.Generic;

namespace TelviRia
{
    /// Fast-forward predictor for the hold / separation / cut sequence.
    public static class CntHold
    {
        /// <summary>
        /// Builds the TB vector at the bottom, which Att blends in at low dynamic pressure to pitch
        /// the body axis this many degrees toward local up from the commanded direction.
        /// </summary>
        private const double TB_PRIOR = 12.0;   // deg, tail-to-belly base pitch
        private const double TB_Q_OFF = 4.0;    // dynamic pressure, kPa: the tail-to-belly blend runs
        private const double TB_Q_ON = 1.0;     //   between these two pressures
        /// <summary>
        /// QaLimit divides this by dynamic pressure in kPa, so at 2 kPa the allowed angle is 20
        /// degrees, and at or below about 0.22 kPa the limit reaches 180 and nothing is applied.
        /// </summary>
        private const double QA_LIM = 40.0;     // deg max angle of attack at 1 kPa
        /// <summary>
        /// Att's nose slew rate is the smaller of EO_WMAX and S2_WQ/q; at q = 3.2 kPa that is 1
        /// deg/s, and below 1.6 kPa EO_WMAX governs.
        /// </summary>
        private const double EO_WMAX = 2.0;     // deg/s max slew rate of the latched attitude
        private const double S2_WQ = 3.2;       // slew rate budget divided by dynamic pressure
        private const double ROLL_W1 = 5.0;     // deg/s
        /// <summary>
        /// Att pitches the thrust axis away from the body axis by AXIS_P0 + AXIS_P1*trim, with trim
        /// clamped to [-1, 1], so the offset spans 4.2 to 26.0 degrees.
        /// </summary>
        private const double AXIS_P0 = 15.1;    // deg, thrust axis pitch at zero trim
        private const double AXIS_P1 = 10.9;    // deg, trim -> axis pitch gain
        /// <summary>
        /// GP_K0 and GP_K1 form Att's aerodynamic trim term, scaled by dynamic pressure in Pa over
        /// thrust and, for GP_K1, by the airflow angle rl.
        /// </summary>
        private const double GP_K0 = -0.017722;
        private const double GP_K1 = -0.010147;
        /// <summary>
        /// eval uses only the cosine of this angle, so the OMS adds OMS_F*cos(11.8°)/mass along the
        /// main thrust direction.
        /// </summary>
        private const double OMS_COS_DEG = 11.8;

        // Trig in degrees (kOS, like .NET, is radian-based).
        private static double Sin(double d) { return Math.Sin(d * Math.PI / 180.0); }
        private static double Cos(double d) { return Math.Cos(d * Math.PI / 180.0); }
        private static double Asin(double x) { return Math.Asin(x) * 180.0 / Math.PI; }
        private static double Acos(double x) { return Math.Acos(x) * 180.0 / Math.PI; }
        private static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180.0 / Math.PI; }
        private static double Clamp(double x, double a, double b) { return Math.Max(a, Math.Min(b, x)); }
        private static Vec3 Unit(Vec3 a) { return a.Normalized; }

        /// Rotation by angle th (deg) about +z.
        private static Vec3 RotZ(Vec3 u, double th)
        {
            // A positive th turns +x toward +y; setP uses this to carry body-fixed site positions
            // through the body's rotation.
            double c = Cos(th), s = Sin(th);
            return new Vec3(c * u.X - s * u.Y, s * u.X + c * u.Y, u.Z);
        }

        /// Tabulated atmosphere, ln(rho) and speed of sound linear per km; vacuum above ARD_ATM_TOP.
        private static void Air(FtsConsts F, double h, out double rho, out double sa)   // sa = SoS, m/s
        {
            // Above ARD_ATM_TOP rho stays 0, which is how callers switch drag off.
            rho = 0.0; sa = F.AS[0];
            if (h >= F.ARD_ATM_TOP) return;
            // z is height above ARD_AIR_H0 in km, so the tables hold one entry per km; at or below
            // ARD_AIR_H0 the first entries are used as they are.
            double lnr = F.LNRHO[0], z = (h - F.ARD_AIR_H0) / 1000.0;
            if (z > 0.0)
            {
                // Capping the index at the second-to-last entry makes f exceed 1 above the table,
                // extrapolating the last segment up to ARD_ATM_TOP. Example: z = 3.4 gives i = 3,
                // f = 0.4. AS needs at least as many entries as LNRHO.
                int i = (int)Math.Min(Math.Floor(z), F.LNRHO.Length - 2.0);
                double f = z - i;
                lnr = F.LNRHO[i] + f * (F.LNRHO[i + 1] - F.LNRHO[i]);
                sa = F.AS[i] + f * (F.AS[i + 1] - F.AS[i]);
            }
            // Interpolating ln(rho) instead of rho makes density fall exponentially within each km
            // band.
            rho = Math.Exp(lnr);
        }

        /// Drag coefficient vs Mach.
        private static double Cd(FtsConsts F, double mach)
        {
            // CDM is a flat list of (Mach, Cd) pairs in rising Mach, so its length must be even;
            // the first Cd holds below the first Mach and the last Cd beyond the last.
            double[] T = F.CDM;
            if (mach <= T[0]) return T[1];
            // Example: {0.5, 0.3, 1.0, 0.5} at Mach 0.75 hits j = 2 and gives 0.3 + 0.2*0.25/0.5 =
            // 0.4.
            for (int j = 2; j < T.Length; j += 2)
                if (mach <= T[j]) return T[j - 1] + (T[j + 1] - T[j - 1]) * (mach - T[j - 2]) / (T[j] - T[j - 2]);
            return T[T.Length - 1];
        }

        /// Central-body gravity with J2 for a body-relative position.
        private static Vec3 Grav(FtsConsts F, Vec3 rr)
        {
            // rcb is the point-mass factor -MU/r^3; f and g form the J2 term with z along the spin
            // axis, multiplying x and y by (1 - 5z²/r²) but z by (3 - 5z²/r²).
            double r2 = Vec3.Dot(rr, rr), r = Math.Sqrt(r2);
            double rcb = -F.MU / (r2 * r);
            double f = -1.5 * F.J2 * F.MU * F.R_J2 * F.R_J2 / (r2 * r2 * r);
            double g = 5.0 * rr.Z * rr.Z / r2;
            return new Vec3(rcb * rr.X + f * rr.X * (1.0 - g),
                            rcb * rr.Y + f * rr.Y * (1.0 - g),
                            rcb * rr.Z + f * rr.Z * (3.0 - g));
        }

        /// Atmosphere-relative velocity on the rotating body.
        private static Vec3 Vrel(FtsConsts F, Vec3 rr, Vec3 vv)
        {
            // Subtracts omega × r with omega = ARD_W rad/s about +z, which is (-ARD_W*y, ARD_W*x,
            // 0).
            return new Vec3(vv.X + F.ARD_W * rr.Y, vv.Y - F.ARD_W * rr.X, vv.Z);
        }

        /// Project ix onto the plane normal to u, return unit.
        private static Vec3 Upn(Vec3 u, Vec3 ix, Vec3 iz)
        {
            // Callers pass local vertical as ix, so the result is up perpendicular to u; within
            // about 1.8 degrees of vertical (dot above 0.9995) the projection is too short to
            // normalize and -iz stands in.
            double udz = Vec3.Dot(ix, u);
            if (Math.Abs(udz) > 0.9995) return -iz;   // near-parallel fallback
            return Unit(ix - udz * u);
        }

        /// Unit vector rotated from u0 toward u1 by at most amax degrees (shorter arc of the pair).
        private static Vec3 Gc(Vec3 u0, Vec3 u1, double amax)
        {
            // Angles are in degrees. Example: u0 and u1 90 degrees apart with amax 30 give
            // cos30*u0 + sin30*n, n being the unit part of u1 perpendicular to u0; once the gap is
            // within amax, u1 itself is returned so the slew ends exactly on it.
            double c = Clamp(Vec3.Dot(u0, u1), -1.0, 1.0), ang = Acos(c);
            if (ang <= amax || ang < 5.73e-08) return u1;   // 1e-6 rad
            Vec3 n = Unit(u1 - c * u0);
            return Cos(amax) * u0 + Sin(amax) * n;
        }

        /// Separation pitch angle (deg) at time t: accelerate at PITCH_ACC up to the commanded
        /// separation rate, then hold that rate.
        private static double PpdAng(K k, St cn, double t)
        {
            // Only the magnitude of HIGH_SEP_RATE is used. Example: PITCH_ACC 2 and rate 10 give a
            // 5 s dwell; td = 3 gives 9 degrees, td = 8 gives 25 + 30 = 55 degrees.
            double td = t - cn.t_ppd;
            double an = Math.Abs(k.HIGH_SEP_RATE);
            double dwell = an / k.PITCH_ACC;                                     // time to reach the rate
            if (td < dwell) return 0.5 * k.PITCH_ACC * td * td;
            return 0.5 * k.PITCH_ACC * dwell * dwell + an * (td - dwell);
        }

        /// Commanded direction of the separation chain at time t, already cant-rotated.
        private static Vec3 Dir(K k, St cn, double t)
        {
            // During ppd2 the direction pitches within the xb/nb plane away from nb. Rsep tilted
            // xb by CANT toward nb, so removing CANT here makes the angle-zero result equal the
            // command held when separation began, and the phase change causes no jump.
            if (cn.ph == "ppd2" || cn.ph == "cut")
            {
                double q = cn.ph == "cut" ? cn.t_cut : t;                        // past cut the angle is frozen
                double ang = PpdAng(k, cn, q);
                Vec3 u2 = Cos(ang) * cn.xb - Sin(ang) * cn.nb;
                Vec3 w2 = Sin(ang) * cn.xb + Cos(ang) * cn.nb;
                return Unit(Cos(k.CANT) * u2 - Sin(k.CANT) * w2);                // cant within the plane
            }
            // In hold, Cycle resets u0 and t0 to the current command at every guidance update, so
            // this moves toward tgt by at most SLEW degrees per second since that update.
            return Gc(cn.u0, cn.tgt, k.SLEW * (t - cn.t0));                      // rate-limited slew, not a snap
        }

        /// Start separation: compute xb/nb at t and enter ppd2.
        private static void Rsep(K k, St cn, double t, Vec3 ix, Vec3 iz)
        {
            // Dir runs before ph changes, so td is still the hold command at t.
            Vec3 td = Dir(k, cn, t), xb = Unit(Cos(k.CANT) * td + Sin(k.CANT) * Upn(td, ix, iz));
            cn.ph = "ppd2"; cn.t_ppd = t; cn.xb = xb; cn.nb = Upn(xb, ix, iz);
        }

        /// Mode-2 theta (envelope with setup band blend) and the relative-angle reach law.
        private static bool M2(K k, St cn, Vec3 rr, Vec3 vv, Vec3 ix, Vec3 iy, Vec3 iz, double MU, double R)
        {
            // cosh is the radial speed; rd is gravity minus the centripetal term of the horizontal
            // speed, the upward acceleration needed to keep radial speed constant.
            double cosh = Vec3.Dot(ix, vv), rad = rr.Mag, hel = rad - R;
            double rd = MU / (rad * rad) - (Vec3.Dot(vv, vv) - cosh * cosh) / rad;
            double acc = cn.acc, e1 = k.THETA_MODE2 - k.CANT;
            double emode = e1;
            // With M2_FLAT, when thrust at elevation e1 cannot cover rd and the reserve-burnout
            // acceleration abo is below M2_EGATE*rd, M2_EFIX replaces e1. While rising, hel +
            // cosh²/(2*max(rd, 0.5)) estimates the coast apex; above M2_HCAP, M2_EMIN overrides
            // either choice.
            if (k.M2_FLAT && acc * Sin(e1) <= rd && cn.abo * Sin(e1) < k.M2_EGATE * rd)
                emode = k.M2_EFIX;
            // Setup band: blend toward min reach near h_cap.
            if (k.M2_HCAP > 0.0 && cosh > 0.0 && hel + cosh * cosh / (2.0 * Math.Max(rd, 0.5)) > k.M2_HCAP)
                emode = k.M2_EMIN;
            else if (acc * Sin(e1) > rd)
            {
                // Reached only when thrust at e1 beats rd. ht falls by M2_KH per unit height above
                // M2_HCAP, bounded to [M2_HDMIN, M2_HT]; he is the elevation sine giving vertical
                // acceleration rd + M2_K*(ht - cosh). Example: rd 5, M2_K 0.1, ht 50, cosh 30, acc
                // 20 give he = 0.35, about 20.5 degrees.
                double ht = k.M2_HT;
                if (k.M2_HCAP > 0.0) ht = Math.Max(k.M2_HDMIN, Math.Min(k.M2_HT, k.M2_HT - k.M2_KH * (hel - k.M2_HCAP)));
                double he = (rd + k.M2_K * (ht - cosh)) / Math.Max(acc, 1e-6);
                emode = Asin(Math.Max(Sin(k.M2_EMIN), Math.Min(Sin(e1), he)));
            }
            // e2 and th2 are written even when the law is off or finds no site; law_k resets to -1
            // on each call.
            cn.e2 = emode;
            cn.th2 = emode + k.CANT;
            cn.law_k = -1;
            if (!k.LAW || cn.eps.Length == 0) return false;
            // LAW_K needs at least seven entries: K[0..4] give reach as quadratic in speed capped
            // at LAW_VIPK and linear in height/1000 and radial speed; K[5] and K[6] penalise the
            // off-track angle.
            double[] K = k.LAW_K;
            double vip = Math.Min(vv.Mag, k.LAW_VIPK);
            double rp = K[0] + K[1] * vip + K[2] * vip * vip + K[3] * hel / 1000 + K[4] * cosh;
            double x2;
            for (int i = 0; i < cn.eps.Length; i++)
            {
                Vec3 ep = cn.eps[i];
                // rel is the site's angle off track, zero along iz and positive toward iy; with
                // LAW_REL positive, sites further off are skipped.
                double rel = Atan2(Vec3.Dot(ep, iy), Vec3.Dot(ep, iz));
                if (k.LAW_REL > 0.0 && Math.Abs(rel) > k.LAW_REL) continue;
                // dd converts the central angle in degrees to arc length and divides by 1000; x2
                // is distance minus reach, negative when the site is within reach.
                double dd = Atan2(Vec3.Cross(rr, ep).Mag, Vec3.Dot(rr, ep)) * R / (180000.0 / Math.PI);
                x2 = dd - (rp + K[5] * Math.Abs(rel) + K[6] * rel * rel);
                // The smallest margin wins, and the first candidate is always taken because law_k
                // starts at -1.
                if (cn.law_k < 0 || x2 < cn.law_x) { cn.law_k = i; cn.law_x = x2; cn.law_rel = rel; }
            }
            if (cn.law_k < 0) return false;
            return cn.law_x <= k.LAW_HO;
        }

        /// One cycle: mode-2 theta -> desired direction -> phase advance.
        private static void Cycle(K k, FtsConsts F, St cn, double t, Vec3 rr, Vec3 vv)
        {
            // ix is radial up, iy is normal to the plane of relative velocity and ix, and iz = ix
            // × iy is the horizontal part of the relative velocity. Att reuses the stored ix and
            // iz between updates.
            Vec3 vr = Vrel(F, rr, vv), ix = Unit(rr), iy = Unit(Vec3.Cross(vr, ix)), iz = Vec3.Cross(ix, iy);
            cn.ix = ix; cn.iz = iz;
            double rvn = Vec3.Dot(ix, vv);                 // radial rate: + rising, - falling
            // isH holds the phase on entry, so the site bank below runs only when this update
            // started no separation.
            bool isH = cn.ph == "hold";
            if (isH && M2(k, cn, rr, vv, ix, iy, iz, F.MU, F.R)) Rsep(k, cn, t, ix, iz);
            Air(F, rr.Mag - F.R, out double rho, out _);
            double q = 0.5 * rho * Vec3.Dot(vr, vr), eas = Math.Sqrt(Math.Max(2.0 * q / 1.225, 0.0)) / 0.514444;
            // tu is read after any Rsep above, so it is already the ppd2 direction if separation
            // just began. uN is the hold target, th2 - CANT degrees above horizontal along iz.
            Vec3 tu = Dir(k, cn, t); double th2 = cn.th2, ca = k.CANT;
            Vec3 uN = Sin(th2 - ca) * ix + Cos(th2 - ca) * iz;
            if (cn.ph == "hold")
            {
                // Restarting the slew from the current command lets a changed th2 be followed at
                // SLEW deg/s instead of jumped to; separation also starts when equivalent airspeed
                // exceeds EAS_PD while descending.
                cn.u0 = tu; cn.t0 = t; cn.tgt = uN;
                if (eas > k.EAS_PD && rvn < 0) Rsep(k, cn, t, ix, iz);   // EAS fallback
            }
            if (isH && cn.ph == "hold" && k.M2_PSI > 0.0 && cn.law_k >= 0)
            {
                // The target's horizontal part swings from iz toward iy by the site angle clamped
                // to ±M2_PSI, keeping its elevation.
                double psi = Clamp(cn.law_rel, -k.M2_PSI, k.M2_PSI);     // bank toward the site
                double thn = cn.th2 - ca;
                cn.tgt = Sin(thn) * ix + Cos(thn) * (Cos(psi) * iz + Sin(psi) * iy);
            }
            // ppd2 -> cut once the separation rate reaches QMECO_HIGH.
            if (cn.ph == "ppd2")
            {
                // fl is PpdAng's current pitch rate. Example: PITCH_ACC 2 and QMECO_HIGH 6 cut 3 s
                // after separation. If |QMECO_HIGH| exceeds |HIGH_SEP_RATE|, fl never reaches it
                // and ppd2 continues.
                double fl = Math.Min(Math.Abs(k.HIGH_SEP_RATE), k.PITCH_ACC * (t - cn.t_ppd));
                if (fl >= Math.Abs(k.QMECO_HIGH) - 1e-9) { cn.ph = "cut"; cn.t_cut = t; }
            }
        }

        /// Rotate v0, v1, v2 in place by the rotation that carries a onto b.
        private static void RotMin(Vec3 a, Vec3 b, ref Vec3 v0, ref Vec3 v1, ref Vec3 v2)
        {
            // Rodrigues rotation about the unit axis along a×b, using |a×b| as sine and a·b as
            // cosine; a and b must be unit vectors.
            Vec3 cx = Vec3.Cross(a, b);
            double s = cx.Mag;
            double c = Vec3.Dot(a, b);
            if (s < 1e-12) return;                                    // already aligned; identity is correct
            cx = (1.0 / s) * cx;
            v0 = c * v0 + s * Vec3.Cross(cx, v0) + Vec3.Dot(cx, v0) * (1.0 - c) * cx;
            v1 = c * v1 + s * Vec3.Cross(cx, v1) + Vec3.Dot(cx, v1) * (1.0 - c) * cx;
            v2 = c * v2 + s * Vec3.Cross(cx, v2) + Vec3.Dot(cx, v2) * (1.0 - c) * cx;
        }

        /// <summary>
        /// Same great-circle step as Gc but in radians; Att passes a rate in rad/s times elapsed
        /// seconds.
        /// </summary>
        private static Vec3 Slew(Vec3 a, Vec3 b, double ang)
        {
            double c = Clamp(Vec3.Dot(a, b), -1.0, 1.0), c2 = Math.Acos(c);
            if (c2 <= ang || c2 < 1e-9) return b;
            Vec3 n = Unit(b - c * a);
            return Math.Cos(ang) * a + Math.Sin(ang) * n;
        }

        /// <summary>
        /// Limits the angle of attack measured in the plane of d and top, ignoring the sideways
        /// part; qk is dynamic pressure in kPa and vr the airspeed, with no change below 1.
        /// </summary>
        private static void QaLimit(ref Vec3 d, ref Vec3 top, Vec3 wv, double vr, double qk)
        {
            if (qk <= 0.0 || vr < 1.0) return;
            double lim = QA_LIM / qk;
            if (lim >= 180.0) return;
            Vec3 vh = (1.0 / vr) * wv;
            double a = Atan2(Math.Abs(Vec3.Dot(vh, top)), Vec3.Dot(vh, d));
            if (a <= lim) return;
            // s is the side axis and ax the airflow projected into the pitch plane; nearly
            // sideways flow leaves too little to project, so the attitude is kept.
            Vec3 s = Unit(Vec3.Cross(top, d)), ax = vh - Vec3.Dot(vh, s) * s;
            if (ax.Mag < 0.01) return;
            ax = Unit(ax);
            Vec3 n0 = d - Vec3.Dot(d, ax) * ax;
            // n0 is the side of ax where d lies, falling back on top when d is parallel to ax, so
            // nh sits exactly lim degrees from the flow toward d.
            n0 = n0.Mag > 1e-6 ? Unit(n0) : Unit(top - Vec3.Dot(top, ax) * ax);
            double th = lim * Math.PI / 180.0;
            Vec3 nh = Math.Cos(th) * ax + Math.Sin(th) * n0;
            Vec3 th2 = Unit(Vec3.Cross(s, nh));
            d = nh;
            // top is rebuilt perpendicular to s and nh, keeping the sign of the old top.
            top = Vec3.Dot(th2, top) > 0.0 ? th2 : -th2;
        }

        /// Assemble the attitude and return the thrust direction.  `commit` updates the latch;
        /// the RK evaluator passes false so its stages never touch the latch.
        private static Vec3 Att(K k, FtsConsts F, St cn, int lit, double t, Vec3 rr, Vec3 vv, double T, double m, bool commit)
        {
            Vec3 td = Dir(k, cn, t), ix = cn.ix, iz = cn.iz;
            Vec3 uh = Unit(Upn(td, ix, iz));
            Vec3 vr = Vrel(F, rr, vv);
            double vrm = vr.Mag;
            Air(F, rr.Mag - F.R, out double rho, out _);
            // qk is dynamic pressure in kPa; alpha is 0 at or above TB_Q_OFF and 1 at or below
            // TB_Q_ON, so 2.5 kPa gives 0.5.
            double qk = 0.5 * rho * vrm * vrm / 1000.0;
            double alpha = Clamp((TB_Q_OFF - qk) / (TB_Q_OFF - TB_Q_ON), 0.0, 1.0);
            Vec3 uwy = -Vec3.Cross(td, uh);
            Vec3 tph = Unit((1.0 - alpha) * new Vec3(1, 0, 0) + alpha * TB);
            // ndB is tph in the td, uh, uwy basis; rotating that frame so ndB lands on td pitches
            // ax toward uh, by TB_PRIOR at full blend.
            Vec3 ndB = tph.X * td + tph.Y * uh + tph.Z * uwy;
            Vec3 ax = td, up = uh, uy = uwy;
            RotMin(ndB, td, ref ax, ref up, ref uy);
            QaLimit(ref ax, ref up, vr, vrm, qk);
            // With a latch, the nose may leave the latched axis by at most the rate limit times
            // the time since the latch.
            if (cn.act)
            {
                double rMax = Math.Min(EO_WMAX, S2_WQ / Math.Max(qk, 1e-6));
                ax = Slew(cn.actN, ax, rMax * Math.PI / 180.0 * Math.Max(0.0, t - cn.actt));
                up = Unit(up - Vec3.Dot(up, ax) * ax);
                // r is the latched top projected normal to ax and rA the signed roll from r to up;
                // near ±180 degrees rs picks the sign so the roll direction stays consistent, and
                // roll is limited to 5 deg/s.
                Vec3 r = cn.actT - Vec3.Dot(cn.actT, ax) * ax;
                if (r.Mag > 1e-9)
                {
                    r = Unit(r);
                    double rA = Math.Atan2(Vec3.Dot(Vec3.Cross(r, up), ax), Vec3.Dot(r, up));
                    if (Math.Abs(rA) > 179.0 * Math.PI / 180.0) rA = cn.rs * Math.Abs(rA);
                    double rLim = 5.0 * (Math.PI / 180.0) * Math.Max(0.0, t - cn.actt);
                    if (Math.Abs(rA) > rLim)
                    {
                        double sg = rA < 0 ? -rLim : rLim;
                        up = Math.Cos(sg) * r + Math.Sin(sg) * Vec3.Cross(ax, r);
                    }
                }
            }
            // uy is rebuilt after the rate limits so the three axes stay mutually perpendicular.
            uy = -Unit(Vec3.Cross(ax, up));
            // Only Fly's start-of-step call writes the latch, so every RK stage measures its rate
            // limits from one pose.
            if (commit) { cn.act = true; cn.actt = t; cn.actN = ax; cn.actT = up; }
            double rl = 0.0;
            if (vrm > 1.0)
            {
                Vec3 vh = (1.0 / vrm) * vr;
                // rl is the airflow angle in the ax/up plane in degrees; at airspeed 1 or less it
                // stays 0.
                rl = -Atan2(-Vec3.Dot(vh, up), Vec3.Dot(vh, ax));
            }
            // lit picks a row of GP and AY, so it must be 0, 1 or 2; yw is a cubic in m/100 plus,
            // when T exceeds 1, an aerodynamic term.
            double[] gp = GP[lit];
            double thr = m / 100.0;
            double yw = ((gp[0] * thr + gp[1]) * thr + gp[2]) * thr + gp[3];
            if (T > 1.0) yw += (GP_K0 + GP_K1 * rl) * qk * 1000.0 / T;
            yw = Clamp(yw, -1.0, 1.0);
            double axd = AXIS_P0 + AXIS_P1 * yw, ang = AY[lit][0] + AY[lit][1] * yw;
            // ar tilts ax toward -up by axd degrees, then the result turns toward uy by ang
            // degrees.
            Vec3 ar = Unit(Cos(axd) * ax - Sin(axd) * up);
            return Unit(Cos(ang) * ar + Sin(ang) * uy);
        }

        /// Powered-flight prediction.  f1 = engine thrust input, vex = effective exhaust
        /// velocity m/s, om = OMS kg already used, et = propellant kg, res = reserve kg.
        /// Returns {t, r, v} at cut or reserve, null at T_MAX.
        public static double[] Fly(PadC C, K k, int lit, int rs, double t, Vec3 r, Vec3 v,
                                   double et, double mc, double res, double f1, double vex,
                                   double om, Vec3 u0, out string why)
        {
            FtsConsts F = C.F;
            why = "tmax";
            double DT = k.DT;
            double a = t;
            // F1 is f1 scaled by KMAX_ABORT percent and PL_TO_KSP; each use is further capped at
            // F.AL times current mass.
            double F1 = (C.KMAX_ABORT / 100.0) * C.PL_TO_KSP * f1;
            // The OMS window opens DUMP_DELAY after start and lasts the time to burn the remaining
            // OMS_USE - om at ARD_MDO. Example: 300 - 100 at 20 gives 10 s; if om already exceeds
            // OMS_USE it is empty.
            double mdo = C.ARD_MDO, gin = k.OMS_USE - om;
            double ddur = Math.Max(0.0, gin) / mdo;
            double o0 = a + k.DUMP_DELAY, o1 = o0 + ddur;
            // cn starts in hold with th2 at the raw THETA_MODE2 until the first M2 run; rs keeps
            // only a sign.
            var cn = new St { u0 = u0, tgt = u0, t0 = a, th2 = k.THETA_MODE2, rs = rs < 0 ? -1 : 1 };
            // initial hold pose
            Vec3 r_ = Unit(r), nd = Unit(-r_ + Vec3.Dot(r_, u0) * u0), uy2 = -Vec3.Cross(u0, nd);
            // The first latched pose takes local down perpendicular to u0 as top and applies the
            // full TB_PRIOR offset.
            Vec3 ax = u0, up = nd, uy4 = uy2;
            Vec3 tph = TB;
            RotMin(tph.X * u0 + tph.Y * nd + tph.Z * uy2, u0, ref ax, ref up, ref uy4);
            cn.act = true; cn.actt = a; cn.actN = ax; cn.actT = up;
            double omd = 0.0;                                 // OMS kg burned; OMS burns outside mc
            // Current mass is mc plus remaining propellant e minus OMS burned; the time argument
            // is unused.
            Func<double, double, double> mcF = (tt, e) => mc + e - omd;
            Action<double, Vec3, Vec3, double, double> setP = (tt, rr, vv, e, od) =>
            {
                // Thrust fields and sites are refreshed only in hold and keep their last values
                // afterwards. abo is acceleration after burning down to the reserve, with mass
                // floored at 5 percent: mt 100, e 30, res 5 give fo/75.
                if (cn.ph == "hold")
                {
                    double mt = mc + e - od;
                    double fo = Math.Min(F1, F.AL * mt);
                    if ((o0 - 1e-9) <= tt && tt < (o1 - 1e-9)) fo += k.OMS_F;
                    cn.acc = fo / mt;
                    cn.abo = fo / Math.Max(0.05 * mt, mt - Math.Max(0.0, e - res));
                    // rot is the body's turn in degrees since time zero, placing body-fixed sites
                    // in the frame of rr.
                    double rot = F.ARD_W * (180.0 / Math.PI) * tt;
                    Vec3[] eps = new Vec3[k.ENDS.Length];
                    for (int i = 0; i < eps.Length; i++) eps[i] = RotZ(k.ENDS[i], rot);
                    cn.eps = eps;
                }
                Cycle(k, F, cn, tt, rr, vv);
            };
            double cosO = Cos(OMS_COS_DEG);
            Vec3 dR = Vec3.Zero, dV = Vec3.Zero; double dE = 0.0, dO = 0.0;
            // eval writes derivatives into dR, dV, dE, dO; each RK stage copies them before the
            // next call overwrites them.
            Action<double, Vec3, Vec3, double, double, bool> eval = (tt, rr, vv, e, od, oon) =>
            {
                // mdot drains only et while OMS flow goes into od through dO, keeping the two
                // stores apart.
                double mt = mc + e - od, fo = Math.Min(F1, F.AL * mt), mdot = fo / vex, accT = fo / mt;
                Vec3 uN = Att(k, F, cn, lit, tt, rr, vv, fo, mt, false);
                dO = 0.0;
                if (oon) { accT += k.OMS_F * cosO / mt; dO = mdo; }
                Vec3 vr = Vrel(F, rr, vv);
                double vrm = vr.Mag;
                Air(F, rr.Mag - F.R, out double rho, out double sa);
                Vec3 drag = Vec3.Zero;
                if (rho > 0.0 && vrm > 1e-6)
                    drag = -0.5 * rho * vrm * F.ARD_AREF * Cd(F, vrm / sa) / 1000.0 / mt * vr;
                dR = vv;
                dV = Grav(F, rr) + accT * uN + drag;
                dE = -mdot;
            };
            setP(t, r, v, et, omd);
            double nextg = a + F.DTGD;
            while (t < a + k.T_MAX)
            {
                double tCut = cn.t_cut >= 0.0 ? cn.t_cut : 1e9;
                // Steps end on the next guidance time and the cut time, and shrink so o0 and o1
                // land on step edges, which keeps the OMS flag fixed through all four stages.
                double n = Math.Min(DT, Math.Min(nextg - t, tCut - t));
                foreach (double o in new double[] { o0, o1 })
                    if (t + 1e-6 < o && o < t + n - 1e-6) n = o - t;
                // Time to reach reserve at the step-start mass flow, with thrust capped by F.AL.
                double eT = (et - res) / (Math.Min(F1, F.AL * mcF(t, et)) / vex);
                // If eT is zero or negative the step length is 0 and the loop returns "res"
                // without integrating.
                bool r2e = eT <= n;               // cap the step to reach the reserve exactly
                if (r2e) n = Math.Max(eT, 0.0);
                if (n > 1e-9)
                {
                    bool oinw = ((o0 - 1e-9) <= t) && (t < (o1 - 1e-9));
                    // T = 0 skips the trim term; only the latch update matters and the returned
                    // vector is discarded.
                    Att(k, F, cn, lit, t, r, v, 0.0, mcF(t, et), true);   // commit latch at start-of-step state
                    double h2 = n / 2.0;
                    eval(t, r, v, et, omd, oinw);
                    Vec3 k1R = dR, k1V = dV; double k1E = dE, k1O = dO;
                    eval(t + h2, r + h2 * k1R, v + h2 * k1V, et + h2 * k1E, omd + h2 * k1O, oinw);
                    Vec3 k2R = dR, k2V = dV; double k2E = dE, k2O = dO;
                    eval(t + h2, r + h2 * k2R, v + h2 * k2V, et + h2 * k2E, omd + h2 * k2O, oinw);
                    Vec3 k3R = dR, k3V = dV; double k3E = dE, k3O = dO;
                    eval(t + n, r + n * k3R, v + n * k3V, et + n * k3E, omd + n * k3O, oinw);
                    Vec3 k4R = dR, k4V = dV; double k4E = dE, k4O = dO;
                    double hh = n / 6.0;
                    r = r + hh * (k1R + 2.0 * k2R + 2.0 * k3R + k4R);
                    v = v + hh * (k1V + 2.0 * k2V + 2.0 * k3V + k4V);
                    et = et + hh * (k1E + 2.0 * k2E + 2.0 * k3E + k4E);
                    omd = omd + hh * (k1O + 2.0 * k2O + 2.0 * k3O + k4O);
                    t = t + n;
                }
                // Once Cycle enters cut, tCut equals the current t, so the next pass takes no step
                // and returns here; the result is t followed by position and velocity components.
                if (t >= tCut - 1e-9) { why = "cut"; return new double[] { t, r.X, r.Y, r.Z, v.X, v.Y, v.Z }; }
                if (r2e || et <= res + 1e-9) { why = "res"; return new double[] { t, r.X, r.Y, r.Z, v.X, v.Y, v.Z }; }
                // Cycle runs only here, so phase changes happen only every F.DTGD and take effect
                // from the next step.
                if (t >= nextg - 1e-9) { setP(t, r, v, et, omd); nextg += F.DTGD; }
            }
            return null;
        }

        // Trim polynomial and axis coefficients per engine configuration.
        private static readonly double[][] GP = new double[][]
        {
            new double[] { 1.67716, -4.82957, 4.5847, -1.89206 },
            new double[] { -3.15632, 5.47937, -2.65722, -0.20572 },
            new double[] { 0.39212, -1.46671, 1.8648, -1.09519 }
        };
        /// <summary>
        /// Rows match GP rows; each gives intercept and slope of the yaw angle in degrees against
        /// trim yw.
        /// </summary>
        private static readonly double[][] AY = new double[][]
        {
            new double[] { -0.537, 5.324 },
            new double[] { 1.562, -3.084 },
            new double[] { 0.104, 0.266 }
        };
        /// <summary>
        /// In td, uh, uwy coordinates this points TB_PRIOR degrees toward -uh.
        /// </summary>
        private static readonly Vec3 TB = new Vec3(Math.Cos(TB_PRIOR * Math.PI / 180.0), -Math.Sin(TB_PRIOR * Math.PI / 180.0), 0.0);

        /// Predictor state.
        private class St
        {
            /// <summary>
            /// t0, u0 and tgt drive the hold slew; t_ppd, xb and nb fix the separation plane; th2
            /// and e2 come from M2; acc and abo from setP.
            /// </summary>
            public double t0, t_ppd, th2, acc, abo, law_x, law_rel;
            public Vec3 u0, tgt, xb, nb, ix, iz, actN, actT;
            public double actt;
            public bool act;
            public int rs;
            /// <summary>
            /// ph moves only hold → ppd2 → cut.
            /// </summary>
            public string ph = "hold";
            /// <summary>
            /// A negative t_cut means no cut yet, which Fly treats as no cut time.
            /// </summary>
            public double t_cut = -1.0;
            public double e2 = -1.0;
            public int law_k = -1;
            public Vec3[] eps = new Vec3[0];
        }

        /// Guidance constants.
        public class K
        {
            public double THETA_MODE2, CANT, SLEW, EAS_PD, PITCH_ACC, HIGH_SEP_RATE, QMECO_HIGH;
            public double M2_HT, M2_K, M2_EMIN, M2_HCAP, M2_KH, M2_HDMIN, M2_PSI, M2_EFIX, M2_EGATE;
            public double LAW_HO, LAW_VIPK, OMS_USE, DT, OMS_F, DUMP_DELAY, T_MAX, LAW_REL;
            public bool M2_FLAT, LAW;
            public double[] LAW_K;
            public Vec3[] ENDS;

            /// <summary>
            /// vals needs at least 25 entries in the order below; entry 25 is optional, and 0 turns
            /// the off-track filter off. Flags 14 and 17 are true for any nonzero value.
            /// </summary>
            public K(double[] vals, double[] lawk, List<object> ends, double R)
            {
                THETA_MODE2 = vals[0];
                CANT = vals[1];
                SLEW = vals[2];
                EAS_PD = vals[3];
                PITCH_ACC = vals[4];
                HIGH_SEP_RATE = vals[5];
                QMECO_HIGH = vals[6];
                M2_HT = vals[7];
                M2_K = vals[8];
                M2_EMIN = vals[9];
                M2_HCAP = vals[10];
                M2_KH = vals[11];
                M2_HDMIN = vals[12];
                M2_PSI = vals[13];
                M2_FLAT = vals[14] != 0.0;
                M2_EFIX = vals[15];
                M2_EGATE = vals[16];
                LAW = vals[17] != 0.0;
                LAW_HO = vals[18];
                LAW_VIPK = vals[19];
                OMS_USE = vals[20];
                DT = vals[21];
                OMS_F = vals[22];
                DUMP_DELAY = vals[23];
                T_MAX = vals[24];
                LAW_REL = vals.Length > 25 ? vals[25] : 0.0;
                LAW_K = lawk;
                ENDS = new Vec3[ends.Count];
                for (int i = 0; i < ends.Count; i++)
                {
                    // Items 1 and 2 of each end are latitude and longitude in degrees, placed on a
                    // sphere of radius R with z polar; item 0 is not read.
                    var end = (List<object>)ends[i];
                    double lat = KLex.Num(end[1], "end");
                    double lng = KLex.Num(end[2], "end");
                    ENDS[i] = new Vec3(R * Cos(lat) * Cos(lng), R * Cos(lat) * Sin(lng), R * Sin(lat));
                }
            }
        }
    }
}
