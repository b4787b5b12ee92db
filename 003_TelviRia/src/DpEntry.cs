/*
 * Propagates a vehicle through coast and atmospheric entry. The forces are point-mass gravity plus
 * an optional J2 term, drag, and lift rotated by a bank angle. Fixed settings come from C, and
 * every value that must survive between calls lives in G. J2ToEI carries the state with RK4 steps
 * down to the atmosphere top. IntStart then seeds G, and IntRun takes midpoint steps, which can be
 * spread over several calls through its step budget, until a terminal condition is met. LatBank
 * reverses the bank sign against the azimuth error to the target, and MissPath compares the ground
 * arc flown with the great-circle distance to that target.
 */
using System;

namespace TelviRia
{
    /// <summary>
    /// The trigonometric helpers on DpM are used here with angles in degrees, as the C_RADTODEG and
    /// C_DEGTORAD conversions around them show.
    /// </summary>
    public class DpEntry
    {
        public readonly DpC C;
        /// <summary>
        /// G is read and written by nearly every method: table hints, integrator state,
        /// lateral-guidance memory and results.
        /// </summary>
        public DpG G;
        public DpEntry(DpC c, DpG g) { C = c; G = g; }

        /// <summary>
        /// Velocity of the co-rotating atmosphere at rv; subtracting it from an inertial velocity
        /// gives the air-relative velocity used for drag, lift and Mach.
        /// </summary>
        public Vec3 OmegaCross(Vec3 rv) => Vec3.Cross(C.EPR_WAXIS * C.EPR_WMAG, rv);

        /// <summary>
        /// Returns -1.5·J2·μ·R²/r⁵·[r(1−5z²/r²) + 2z·axis], with z the component of rv along the
        /// rotation axis and R taken from EPR_R_J2, not EPR_R.
        /// </summary>
        public Vec3 J2Accel(Vec3 rv, double rmag)
        {
            double z = Vec3.Dot(rv, C.EPR_WAXIS);
            double f = -1.5 * C.EPR_J2 * C.EPR_MU * C.EPR_R_J2 * C.EPR_R_J2 / Math.Pow(rmag, 5);
            double c = 5 * z * z / (rmag * rmag);
            return (rv * (1 - c) + C.EPR_WAXIS * (2 * z)) * f;
        }
        public Vec3 J2Grav(Vec3 rv)
        {
            double rmag = rv.Mag;
            return rv * (-C.EPR_MU / (rmag * rmag * rmag)) + J2Accel(rv, rmag);
        }
        /// <summary>
        /// Classical fourth-order Runge–Kutta step for r'' = J2Grav(r), with each stage velocity
        /// serving as the derivative of position.
        /// </summary>
        public void J2Step(Vec3 rv, Vec3 vv, double h, out Vec3 rn, out Vec3 vn)
        {
            Vec3 a1 = J2Grav(rv);
            Vec3 r2p = rv + vv * (h / 2), v2p = vv + a1 * (h / 2);
            Vec3 a2 = J2Grav(r2p);
            Vec3 r3p = rv + v2p * (h / 2), v3p = vv + a2 * (h / 2);
            Vec3 a3 = J2Grav(r3p);
            Vec3 r4p = rv + v3p * h, v4p = vv + a3 * h;
            Vec3 a4 = J2Grav(r4p);
            rn = rv + (vv + v2p * 2 + v3p * 2 + v4p) * (h / 6);
            vn = vv + (a1 + a2 * 2 + a3 * 2 + a4) * (h / 6);
        }
        /// <summary>
        /// Marches in 30 s steps while the elapsed time is at most 20000. When a step ends at or
        /// inside radius EPR_R+EPR_ATM, it bisects that step's length 20 times from the same start
        /// state. That narrows the crossing to 30/2²⁰ ≈ 2.9e-5 s. With no crossing, it returns the
        /// last state and to = -1.
        /// </summary>
        public void J2ToEI(Vec3 rv, Vec3 vv, out Vec3 ro, out Vec3 vo, out double to)
        {
            double EPR_NATM = C.EPR_R + C.EPR_ATM;
            double tacc = 0;
            double hh = 30;
            while (tacc <= 20000)
            {
                J2Step(rv, vv, hh, out Vec3 rc, out Vec3 vc);
                if (rc.Mag <= EPR_NATM)
                {
                    double lo = 0, hi = hh;
                    for (int i = 0; i < 20; i++)
                    {
                        double mid = 0.5 * (lo + hi);
                        J2Step(rv, vv, mid, out Vec3 r, out Vec3 _);
                        if (r.Mag > EPR_NATM) lo = mid; else hi = mid;
                    }
                    // hi is the end of the bracket known to be inside the interface, so the
                    // returned state sits at or just below it.
                    J2Step(rv, vv, hi, out ro, out vo);
                    to = tacc + hi;
                    return;
                }
                rv = rc; vv = vc; tacc += hh;
            }
            ro = rv; vo = vv; to = -1;
        }
        /// <summary>
        /// Returns {latitude, longitude, altitude above EPR_R}. Latitude comes from the dot of the
        /// unit position with EPR_NAXIS, clamped to [-1,1] so rounding cannot push asin out of
        /// range. Longitude is measured in the EPR_GEO_X/EPR_GEO_Y frame. It is then reduced by the
        /// angle the body has turned after tRot and wrapped into (-180,180].
        /// </summary>
        public double[] ToGeo(Vec3 rv, double tRot)
        {
            double rmag = rv.Mag;
            double lat = DpM.Asin(Math.Max(-1.0, Math.Min(1.0, Vec3.Dot(DpM.Nrm(rv), C.EPR_NAXIS))));
            Vec3 t = rv - C.EPR_NAXIS * Vec3.Dot(rv, C.EPR_NAXIS);
            double lng = 0;
            // Close to the axis, where the in-plane projection is under 1, longitude is left at 0.
            if (t.Mag > 1e0)
            {
                Vec3 e1 = C.EPR_GEO_X, e2 = C.EPR_GEO_Y;
                lng = DpM.Atan2(Vec3.Dot(t, e2), Vec3.Dot(t, e1)) - C.EPR_ROT_SIGN * C.EPR_WMAG * tRot * C.C_RADTODEG;
                while (lng > 180) lng -= 360;
                while (lng <= -180) lng += 360;
            }
            return new double[] { lat, lng, rmag - C.EPR_R };
        }
        /// <summary>
        /// Haversine distance, with a clamped to [0,1] so sqrt and asin stay defined. Asin yields
        /// degrees, so C_DEGTORAD converts to radians before scaling by EPR_R. For example, points
        /// 90° apart give a = 0.5, an asin of 45°, and a result of R·π/2.
        /// </summary>
        public double GcDist(double lat1, double lng1, double lat2, double lng2)
        {
            double a = Math.Pow(DpM.Sin((lat2 - lat1) / 2), 2)
                     + DpM.Cos(lat1) * DpM.Cos(lat2) * Math.Pow(DpM.Sin((lng2 - lng1) / 2), 2);
            return 2 * C.EPR_R * DpM.Asin(Math.Min(1, Math.Sqrt(Math.Max(a, 0)))) * C.C_DEGTORAD;
        }
        /// <summary>
        /// East is the normalised direction of ω×r, and north is up×east times EPR_NSIGN. It
        /// returns false with zero vectors where ω×r is shorter than 1e-3, near the rotation axis.
        /// </summary>
        public bool EastNorth(Vec3 rv, out Vec3 east, out Vec3 north)
        {
            Vec3 up = DpM.Nrm(rv);
            Vec3 en = OmegaCross(rv);
            if (en.Mag < 1e-3) { east = Vec3.Zero; north = Vec3.Zero; return false; }
            en = DpM.Nrm(en);
            east = en;
            north = Vec3.Cross(up, en) * C.EPR_NSIGN;
            return true;
        }
        /// <summary>
        /// Compares the heading of the horizontal air-relative velocity, measured from north toward
        /// east, with the initial great-circle bearing to the target. It returns −(desired −
        /// current), wrapped into (-180,180]. It returns 0 when horizontal speed is under 1, the
        /// point is near the axis, or there is no east vector. For example, a heading of 90 and a
        /// bearing of 80 give 10.
        /// </summary>
        public double AzErrorAt(Vec3 rv, Vec3 vv, double tRot, double tgtLat, double tgtLng)
        {
            Vec3 oc = OmegaCross(rv);
            Vec3 vair = vv - oc;
            Vec3 u = DpM.Nrm(rv), vh = vair - u * Vec3.Dot(vair, u);
            if (vh.Mag < 1e0) return 0;
            double[] p = ToGeo(rv, tRot);
            Vec3 vp = rv - C.EPR_WAXIS * Vec3.Dot(rv, C.EPR_WAXIS);
            if (vp.Mag < 1e0) return 0;
            Vec3 vie, vin;
            EastNorth(rv, out vie, out vin);
            if (vie.Mag < 0.5) return 0;
            double cur = DpM.Atan2(Vec3.Dot(vh, vie), Vec3.Dot(vh, vin));
            double deltag = tgtLng - p[1];
            double desired = DpM.Atan2(DpM.Sin(deltag) * DpM.Cos(tgtLat),
                                     DpM.Cos(p[0]) * DpM.Sin(tgtLat) - DpM.Sin(p[0]) * DpM.Cos(tgtLat) * DpM.Cos(deltag));
            double e = -(desired - cur);
            while (e > 180) e -= 360;
            while (e <= -180) e += 360;
            return e;
        }
        /// <summary>
        /// Log-linear interpolation in a table of rows {x, y}. Below the first x it returns the
        /// first y, and at or past the last x it returns 0. The search starts from hint, clamped to
        /// [0,n-2], and walks down or up to the bracketing row. iout hands that row back, so nearby
        /// repeated lookups take few steps. For example, y0 = 1 and y1 = 0.01 at t = 0.5 give 0.1.
        /// </summary>
        private double LogInterp(double[][] tab, double x, double hint, out double iout)
        {
            int n = tab.Length;
            if (x <= tab[0][0]) { iout = 0; return tab[0][1]; }
            if (x >= tab[n - 1][0]) { iout = n - 2; return 0; }
            double i = System.Math.Max(0, System.Math.Min(hint, (double)(n - 2)));
            while (i > 0 && tab[(int)i][0] > x) i = i - 1;
            while (i < n - 2 && tab[(int)i + 1][0] < x) i = i + 1;
            double x0 = tab[(int)i][0], x1 = tab[(int)i + 1][0];
            double y0 = tab[(int)i][1], y1 = tab[(int)i + 1][1];
            iout = i;
            // A log of a non-positive value is undefined, so such segments give 0.
            if (y0 <= 0 || y1 <= 0) return 0;
            double t = (x - x0) / (x1 - x0);
            return Math.Pow(C.C_E, Math.Log(y0) + t * (Math.Log(y1) - Math.Log(y0)));
        }

        /// <summary>
        /// Keeps the bracket index in G so the next density lookup resumes where this one ended.
        /// </summary>
        public double Rho(double altm)
        {
            double hint;
            double r = LogInterp(C.EPR_RHO, altm, G.EPR_HINT_RHO, out hint);
            G.EPR_HINT_RHO = hint;
            return r;
        }
        /// <summary>
        /// Zero at or above the atmosphere top. Negative altitudes use the value at 0, and
        /// atmospheres convert through kPa to Pa.
        /// </summary>
        private double Pres(double altm)
        {
            if (altm >= C.EPR_ATM) return 0;
            return C.AltPres(Math.Max(altm, 0)) * C.C_ATMTOKPA * 1000;
        }
        /// <summary>
        /// Cubic Hermite interpolation over rows {x, value, in-tangent, out-tangent}. It uses the
        /// left key's out-tangent and the right key's in-tangent, each multiplied by the segment
        /// width because h runs over 0..1. Values outside the key range clamp to the end values.
        /// </summary>
        private static double Hermite(double[][] keys, double x)
        {
            int n = keys.Length;
            if (x <= keys[0][0]) return keys[0][1];
            if (x >= keys[n - 1][0]) return keys[n - 1][1];
            for (int i = 1; i < n; i++)
            {
                if (keys[i][0] >= x)
                {
                    double t0 = keys[i - 1][0], v0 = keys[i - 1][1], t1 = keys[i][0], v1 = keys[i][1];
                    double seg = t1 - t0;
                    double h = (x - t0) / seg;
                    double m0 = keys[i - 1][3] * seg;
                    double m1 = keys[i][2] * seg;
                    double h2 = h * h, h3 = h2 * h;
                    return (2 * h3 - 3 * h2 + 1) * v0 + (h3 - 2 * h2 + h) * m0
                         + (-2 * h3 + 3 * h2) * v1 + (h3 - h2) * m1;
                }
            }
            return keys[n - 1][1];
        }
        /// <summary>
        /// A negative cached value means not yet computed; once set, the reference value at 1.0 is
        /// reused.
        /// </summary>
        private double PrRef() { if (G.EPR_PR_REF < 0) G.EPR_PR_REF = Hermite(C.EPR_PSEUDORE, 1.0); return G.EPR_PR_REF; }
        /// <summary>
        /// Ratio of the table value to its value at 1.0. Ratios above 1 are only applied by
        /// EPR_PR_SHARE, so a share of 0.5 and m = 1.4 give 1.2.
        /// </summary>
        private double PrMult(double rhov)
        {
            double m = Hermite(C.EPR_PSEUDORE, rhov) / PrRef();
            if (m <= 1) return m;
            return 1 + C.EPR_PR_SHARE * (m - 1);
        }

        /// <summary>
        /// Speed of sound is sqrt(γ·p/ρ). Zero pressure or density, as above the atmosphere top,
        /// gives Mach 0.
        /// </summary>
        private double MachFrom(double altm, double vrel, double rh)
        {
            double par = Pres(altm);
            if (par <= 0 || rh <= 0) return 0;
            return vrel / Math.Sqrt(C.EPR_GAMMA * par / rh);
        }

        private double AoA(double vrel)
        {
            // With the ramp enabled, the smaller of the nominal and ramp angles is used.
            if (C.EPR_AOA_RAMP_ON) return Math.Min(AoANom(vrel), AoARamp(vrel));
            return AoANom(vrel);
        }
        /// <summary>
        /// Below EPR_AOA_HIGH_SPEED, interpolates from EPR_AOA_LOW to EPR_AOA_RAMP_LO. Above it,
        /// interpolates between RAMP_LO and RAMP_HI across RAMP_V_LO..RAMP_V_HI, clamped at both
        /// ends.
        /// </summary>
        private double AoARamp(double vrel)
        {
            if (vrel < C.EPR_AOA_HIGH_SPEED)
            {
                double t = (vrel - C.EPR_AOA_LOW_SPEED) / (C.EPR_AOA_HIGH_SPEED - C.EPR_AOA_LOW_SPEED);
                return C.EPR_AOA_LOW + (C.EPR_AOA_RAMP_LO - C.EPR_AOA_LOW) * Math.Max(0.0, Math.Min(1.0, t));
            }
            if (vrel >= C.EPR_AOA_RAMP_V_HI) return C.EPR_AOA_RAMP_HI;
            if (vrel <= C.EPR_AOA_RAMP_V_LO) return C.EPR_AOA_RAMP_LO;
            return C.EPR_AOA_RAMP_LO + (C.EPR_AOA_RAMP_HI - C.EPR_AOA_RAMP_LO) * (vrel - C.EPR_AOA_RAMP_V_LO) / (C.EPR_AOA_RAMP_V_HI - C.EPR_AOA_RAMP_V_LO);
        }
        /// <summary>
        /// Linear from EPR_AOA_LOW at LOW_SPEED to EPR_AOA_HIGH at HIGH_SPEED, clamped. A
        /// non-positive speed band returns the low angle.
        /// </summary>
        private double AoANom(double vrel)
        {
            if (vrel >= C.EPR_AOA_HIGH_SPEED) return C.EPR_AOA_HIGH;
            double br = C.EPR_AOA_HIGH_SPEED - C.EPR_AOA_LOW_SPEED;
            if (br <= 0) return C.EPR_AOA_LOW;
            double t = (vrel - C.EPR_AOA_LOW_SPEED) / br; if (t < 0) t = 0; if (t > 1) t = 1;
            return C.EPR_AOA_LOW + (C.EPR_AOA_HIGH - C.EPR_AOA_LOW) * t;
        }

        /// <summary>
        /// Returns the index of the first key with x at or above the value. It returns 0 at or
        /// below the range and n at or above it, which HermAt reads as clamps to the end values.
        /// </summary>
        private static int Bracket(double[][] keys, double x)
        {
            int n = keys.Length;
            if (x <= keys[0][0]) return 0;
            if (x >= keys[n - 1][0]) return n;
            for (int i = 1; i < n; i++) if (keys[i][0] >= x) return i;
            return n;
        }
        /// <summary>
        /// Same curve as Hermite, but i is the right-hand key index from a Bracket call and is not
        /// checked against x again, so one bracket can feed several lookups.
        /// </summary>
        private static double HermAt(double[][] keys, double x, double i)
        {
            if (i <= 0) return keys[0][1];
            int n = keys.Length;
            if (i >= n) return keys[n - 1][1];
            int si = (int)i;
            double t0 = keys[si - 1][0], v0 = keys[si - 1][1], t1 = keys[si][0], v1 = keys[si][1];
            double seg = t1 - t0;
            double h = (x - t0) / seg;
            double m0 = keys[si - 1][3] * seg;
            double m1 = keys[si][2] * seg;
            double h2 = h * h, h3 = h2 * h;
            return (2 * h3 - 3 * h2 + 1) * v0 + (h3 - 2 * h2 + h) * m0
                 + (-2 * h3 + 3 * h2) * v1 + (h3 - h2) * m1;
        }
        /// <summary>
        /// The lift curve is indexed by sin(aoa) with aoa in [0,90], while tan uses aoa capped at
        /// 89 to stay finite. Drag is lift·tan(aoa) plus a parasitic sum of three weighted
        /// angle×Mach products. Both are scaled by EPR_MASS_K and a trim factor. Accel multiplies
        /// them by dynamic pressure to give accelerations directly.
        /// </summary>
        private void Polar(double aoa, double mach, out double cla, out double cda)
        {
            double A = Math.Max(0, Math.Min(89, aoa));
            double ap = DpM.Sin(Math.Max(0, Math.Min(90, aoa)));
            double iA = Bracket(C.EPR_LIFT_CURVE, ap), iM = Bracket(C.EPR_LIFT_MACH, mach);
            // The parasitic angle tables use the lift bracket shifted down by EPR_PAR_SHIFT,
            // floored and kept at 0 or above.
            double iPar = Math.Max(0, Math.Floor(iA - C.EPR_PAR_SHIFT));
            double cl = C.EPR_K_LIFT * HermAt(C.EPR_LIFT_CURVE, ap, iA) * HermAt(C.EPR_LIFT_MACH, mach, iM);
            double cPar = C.EPR_K_PAR * (
                C.EPR_PAR_W_WING * HermAt(C.EPR_WING_PAR_A, ap, iPar) * HermAt(C.EPR_WING_PAR_M, mach, iM)
                + C.EPR_PAR_W_FUS * HermAt(C.EPR_FUS_PAR_A, ap, iPar) * HermAt(C.EPR_FUS_PAR_M, mach, iM)
                + C.EPR_PAR_W_CTL * HermAt(C.EPR_CTL_PAR_A, ap, iPar) * HermAt(C.EPR_CTL_PAR_M, mach, iM));
            cla = cl * C.EPR_MASS_K * C.EPR_TRIM_FL;
            cda = (cl * DpM.Tan(A) + cPar) * C.EPR_MASS_K * C.EPR_TRIM_FD;
        }
        private double Cda(double aoa, double mach)
        { double la, ld; Polar(aoa, mach, out la, out ld); return ld; }
        /// <summary>
        /// Extra drag fraction from the speed brake. It is zero when disabled or at speeds of
        /// EPR_SB_V and above, and rises linearly to full at EPR_SB_V_FULL. It is then multiplied
        /// by a Mach-interpolated table value that is clamped at both ends. For example, SB_V =
        /// 300, V_FULL = 200 and spd = 250 give lin = 0.5.
        /// </summary>
        private double SbFrac(double mach, double spd)
        {
            if (!C.EPR_SB_ON || spd >= C.EPR_SB_V) return 0;
            double lin = Math.Min(1, (C.EPR_SB_V - spd) / (C.EPR_SB_V - C.EPR_SB_V_FULL));
            var t = C.EPR_SB_FRAC; double f = t[t.Length - 1][1];
            if (mach <= t[0][0]) f = t[0][1];
            else if (mach < t[t.Length - 1][0])
                for (int i = 1; i < t.Length; i++)
                    if (mach <= t[i][0]) { f = t[i - 1][1] + (t[i][1] - t[i - 1][1]) * (mach - t[i - 1][0]) / (t[i][0] - t[i - 1][0]); break; }
            return f * lin;
        }
        private double CdFix(double mach)
        {
            var t = C.EPR_CD_FIX; int n = t.Length;
            if (mach <= t[0][0]) return t[0][1];
            if (mach >= t[n - 1][0]) return t[n - 1][1];
            // The segment index is taken from the spacing of the first two keys, so this lookup
            // assumes evenly spaced Mach keys.
            int i = (int)Math.Min(Math.Floor((mach - t[0][0]) / (t[1][0] - t[0][0])), n - 2);
            return t[i][1] + (t[i + 1][1] - t[i][1]) * (mach - t[i][0]) / (t[i + 1][0] - t[i][0]);
        }
        /// <summary>
        /// Interpolates a gain kd and offset xb over Mach and returns kf·kd·(x−xb). It returns 0
        /// when x is at or below -90 or there is no table.
        /// </summary>
        private static double FlapTerm(double x, double kf, double[][] tab, double mach)
        {
            if (x <= -90 || tab == null) return 0;
            int n = tab.Length;
            double kd = tab[n - 1][1], xb = tab[n - 1][2];
            if (mach <= tab[0][0]) { kd = tab[0][1]; xb = tab[0][2]; }
            else if (mach < tab[n - 1][0])
                for (int i = 1; i < n; i++)
                    if (mach <= tab[i][0])
                    {
                        double s = (mach - tab[i - 1][0]) / (tab[i][0] - tab[i - 1][0]);
                        kd = tab[i - 1][1] + (tab[i][1] - tab[i - 1][1]) * s;
                        xb = tab[i - 1][2] + (tab[i][2] - tab[i - 1][2]) * s;
                        break;
                    }
            return kf * kd * (x - xb);
        }
        /// <summary>
        /// Blends two rows by Mach fraction r in [0,1]. Each exponent is an intercept plus a slope
        /// times the angle of attack above 40°. The flap term adds to the drag exponent only.
        /// Results come back as e^i0 and e^i1, multiplicative drag and lift factors, so an exponent
        /// of 0 gives 1.
        /// </summary>
        private double[] AeroFix(double aoa, double mach)
        {
            var t0 = C.EPR_AERO_FIX[0]; var t1 = C.EPR_AERO_FIX[1];
            double r = Math.Min(1.0, Math.Max(0.0, (mach - t0[0]) / (t1[0] - t0[0])));
            double ov = Math.Max(aoa - 40.0, 0.0);
            double i0 = t0[1] + (t1[1] - t0[1]) * r + (t0[2] + (t1[2] - t0[2]) * r) * ov;
            double i1 = t0[3] + (t1[3] - t0[3]) * r + (t0[4] + (t1[4] - t0[4]) * r) * ov;
            if (C.EPR_FLAP_X > -90) i0 += FlapTerm(C.EPR_FLAP_X, C.EPR_FLAP_KF, C.EPR_FLAP_TAB, mach);
            return new double[] { Math.Pow(Math.E, i0), Math.Pow(Math.E, i1) };
        }
        /// <summary>
        /// Same drag coefficient chain as Accel, without PrMult or dynamic pressure; LatBank uses
        /// it to size drag acceleration.
        /// </summary>
        private double CdaEntry(double aoa, double mach, double spd)
        { return Cda(aoa, mach) * (1.0 + CdFix(mach)) * AeroFix(aoa, mach)[0] * (1.0 + SbFrac(mach, spd)); }
        /// <summary>
        /// Gravity plus optional J2 is always included. Drag and lift are added only when air speed
        /// is at least 1, altitude is below EPR_ATM, and density is positive. Drag opposes
        /// air-relative velocity and carries the PrMult factor. The lift direction starts as the
        /// radial unit vector with its along-velocity part removed. It is then rotated about the
        /// velocity by bankDeg: l = vh·cos b + (d×vh)·sin b.
        /// </summary>
        private Vec3 Accel(Vec3 rv, Vec3 vv, double bankDeg)
        {
            double rmag = rv.Mag;
            Vec3 grav = rv * (-C.EPR_MU / (rmag * rmag * rmag));
            if (C.EPR_J2_ON) grav = grav + J2Accel(rv, rmag);
            Vec3 vair = vv - OmegaCross(rv);
            double vr = vair.Mag;
            double altm = rmag - C.EPR_R;
            if (vr < 1.0 || altm >= C.EPR_ATM) return grav;
            double rho = Rho(altm);
            if (rho <= 0) return grav;
            double qs = 0.5 * rho * vr * vr;
            Vec3 dhat = DpM.Div(vair, vr);
            double mach = MachFrom(altm, vr, rho);
            double aoa = AoA(vr);
            double rm = PrMult(rho * vr);
            double cla, cda;
            Polar(aoa, mach, out cla, out cda);
            var fx = AeroFix(aoa, mach);
            Vec3 drag = dhat * (-cda * (1.0 + CdFix(mach)) * fx[0] * (1.0 + SbFrac(mach, vr)) * qs * rm);
            Vec3 ur = DpM.Div(rv, rmag);
            Vec3 vh = ur - dhat * Vec3.Dot(ur, dhat);
            // With velocity almost radial, the vertical lift reference is undefined, so only drag
            // is applied.
            if (vh.Mag < 1e-6) return grav + drag;
            vh = DpM.Nrm(vh);
            Vec3 vz = Vec3.Cross(dhat, vh);
            double br = bankDeg;
            Vec3 lhat = vh * DpM.Cos(br) + vz * DpM.Sin(br);
            return grav + drag + lhat * (cla * fx[1] * qs);
        }
        /// <summary>
        /// Above EPR_MIN_BANK_MACH, picks one of two floors by comparing the scaled azimuth error
        /// with HI_LOW. Below that Mach it uses a single low floor.
        /// </summary>
        private double MinBank(double mach, double delazDeg)
        {
            if (!C.EPR_USE_MIN_BANK) return 0;
            if (mach > C.EPR_MIN_BANK_MACH)
            {
                double hi = C.EPR_MIN_BANK_DELAZ_K * Math.Abs(delazDeg);
                if (hi <= C.EPR_MIN_BANK_HI_LOW) return C.EPR_MIN_BANK_HI_LOW;
                return C.EPR_MIN_BANK_HI_HIGH;
            }
            return C.EPR_MIN_BANK_LOW;
        }
        /// <summary>
        /// The width used before the first reversal is fixed. Afterwards it runs linearly from
        /// EPR_AZ_LATE at MACH_LO to EPR_AZ_SUBS at MACH_HI.
        /// </summary>
        private double AzDeadband(double mach, bool first)
        {
            if (first) return C.EPR_AZ_FIRST;
            if (mach >= C.EPR_AZ_MACH_HI) return C.EPR_AZ_SUBS;
            if (mach <= C.EPR_AZ_MACH_LO) return C.EPR_AZ_LATE;
            double t = (mach - C.EPR_AZ_MACH_LO) / (C.EPR_AZ_MACH_HI - C.EPR_AZ_MACH_LO);
            return C.EPR_AZ_LATE + (C.EPR_AZ_SUBS - C.EPR_AZ_LATE) * t;
        }
        /// <summary>
        /// The rate needed to reach tgt in one step is clamped three ways. The first is the
        /// roll-rate limit. The second is sqrt(2·a·|err|), so the roll can still stop at the
        /// target. The third is within ±a·dt of the previous rate. For example, err = 10, dt = 1,
        /// limit 5, a = 2 and a prior rate of 0 give 10→5→5→2, so the bank moves by 2.
        /// </summary>
        private void BankSlew(double cur, double tgt, double rate, double dt, out double bank, out double rateOut)
        {
            double err = tgt - cur;
            double dtg = Math.Max(dt, 1e-3);
            double rc = err / dtg;
            double lim = C.EPR_ROLL_RATE_LIMIT;
            if (rc > lim) rc = lim;
            if (rc < -lim) rc = -lim;
            double rt = Math.Sqrt(2 * C.EPR_ROLL_ACCEL_LIMIT * Math.Abs(err));
            if (rc > rt) rc = rt;
            if (rc < -rt) rc = -rt;
            double hi = rate + C.EPR_ROLL_ACCEL_LIMIT * dt;
            double lo = rate - C.EPR_ROLL_ACCEL_LIMIT * dt;
            if (rc > hi) rc = hi;
            if (rc < lo) rc = lo;
            bank = cur + rc * dt;
            rateOut = rc;
        }
        /// <summary>
        /// Works on the bank magnitude. At low speed, bank beyond FLARE_MAX is compressed by
        /// FLARE_SLOPE. Below BANK_TAEM_SPEED it is scaled down linearly, reaching a factor of
        /// TAEM_LIMIT/BANK_MAX at EPR_TAEM_VEL. It is zero at or below the stop speed.
        /// </summary>
        private double BankWithFlare(double bankDeg, double vr)
        {
            double br = Math.Abs(bankDeg);
            if (C.EPR_BANK_FLARE_SPEED > 0 && vr <= C.EPR_BANK_FLARE_SPEED && br > C.EPR_BANK_FLARE_MAX)
                br = C.EPR_BANK_FLARE_MAX + (br - C.EPR_BANK_FLARE_MAX) * C.EPR_BANK_FLARE_SLOPE;
            if (C.EPR_BANK_TAEM_SPEED > 0 && vr < C.EPR_BANK_TAEM_SPEED)
            {
                double band = C.EPR_BANK_TAEM_SPEED - C.EPR_TAEM_VEL;
                double f = 1;
                if (band > 0) f = (C.EPR_BANK_TAEM_SPEED - vr) / band;
                if (f > 1) f = 1; if (f < 0) f = 0;
                br = br * (1 - f * (1 - C.EPR_BANK_TAEM_LIMIT / C.EPR_BANK_MAX));
            }
            if (vr <= C.EPR_BANK_STOP_SPEED) br = 0;
            return br;
        }
        /// <summary>
        /// The sign is latched in G and set on first use from the sign of the error. It flips only
        /// when the error passes the deadband on the other side, and each flip counts in
        /// EPR_LAT_REV. A minimum bank applies while the sign matches the error and drag
        /// acceleration has reached EPR_GUID_DRAG_INIT. The shaped result is slewed from the last
        /// command using EPR_IDT.
        /// </summary>
        private double LatBank(double bankDeg, Vec3 rv, Vec3 vv, double t)
        {
            double altm = rv.Mag - C.EPR_R;
            Vec3 vair = vv - OmegaCross(rv);
            double vr = vair.Mag;
            double delaz = AzErrorAt(rv, vv, G.EPR_LAT_TROT + t, G.EPR_TGT_LAT, G.EPR_TGT_LNG);
            if (G.EPR_LAT_SIGN == 0) G.EPR_LAT_SIGN = delaz >= 0 ? 1 : -1;
            double rho = Rho(altm);
            double mach = MachFrom(altm, vr, rho);
            double db = AzDeadband(mach, G.EPR_LAT_REV == 0);
            int sgn = G.EPR_LAT_SIGN;
            if (delaz > db) sgn = 1; else if (delaz < -db) sgn = -1;
            if (sgn != G.EPR_LAT_SIGN) { G.EPR_LAT_REV += 1; G.EPR_LAT_SIGN = sgn; }
            double sub = G.EPR_LAT_SIGN * bankDeg;
            if (C.EPR_USE_MIN_BANK && G.EPR_LAT_SIGN * delaz > 0 && rho > 0 && vr > 1)
            {
                double qsw = PrMult(rho * vr);
                if (CdaEntry(AoA(vr), mach, vr) * 0.5 * rho * vr * vr * qsw >= C.EPR_GUID_DRAG_INIT)
                {
                    double mb = MinBank(mach, delaz);
                    if (Math.Abs(sub) < mb) sub = G.EPR_LAT_SIGN * mb;
                }
            }
            // BankWithFlare returns a magnitude, so the sign is saved first; a zero command counts
            // as positive.
            double qj = sub >= 0 ? 1 : -1;
            sub = qj * BankWithFlare(sub, vr);
            if (vr <= C.EPR_BANK_STOP_SPEED) sub = 0;
            double bank, rate;
            BankSlew(G.EPR_LAT_CMD, sub, G.EPR_LAT_RATE, C.EPR_IDT, out bank, out rate);
            G.EPR_LAT_CMD = bank; G.EPR_LAT_RATE = rate;
            return G.EPR_LAT_CMD;
        }
        /// <summary>
        /// Must run before IntRun. Lateral-guidance fields and G.EPR_STEPS are left as they are.
        /// </summary>
        public void IntStart(Vec3 rv, Vec3 vv, double bankDeg)
        {
            G.EPR_IR = rv; G.EPR_IV = vv; G.EPR_IT = 0; G.EPR_IARC = 0;
            G.EPR_IBK = bankDeg; G.EPR_IOK = false; G.EPR_IDONE = false; G.EPR_HAVEPREV = false;
        }
        /// <summary>
        /// Takes at most budget steps. It returns false if the budget runs out, and G then holds
        /// the state for the next call to resume. It returns true once finished, with EPR_IOK
        /// showing whether a terminal condition was reached rather than the ground or the timeout.
        /// </summary>
        public bool IntRun(double budget)
        {
            double steps = 0;
            double taemvel = C.EPR_TAEM_VEL;
            while (steps < budget)
            {
                double rmag = G.EPR_IR.Mag;
                double altm = rmag - C.EPR_R;
                Vec3 vair0 = G.EPR_IV - OmegaCross(G.EPR_IR);
                double vr0 = vair0.Mag;
                // The terminal condition is reached at or below the terminal altitude, or inside
                // the atmosphere at or below the terminal air speed.
                if (altm <= C.EPR_TAEM_ALT || (altm < C.EPR_ATM && vr0 <= taemvel))
                {
                    if (G.EPR_HAVEPREV)
                    {
                        // Steps back linearly to the crossing between the saved and current
                        // states. For example, with a previous altitude of 26000, a current
                        // altitude of 24000 and a threshold of 25000, fr = 0.5.
                        double fr = 1.0;
                        if (altm <= C.EPR_TAEM_ALT && G.EPR_PA > C.EPR_TAEM_ALT)
                            fr = (G.EPR_PA - C.EPR_TAEM_ALT) / Math.Max(G.EPR_PA - altm, 1e-9);
                        else if (G.EPR_PVR > taemvel)
                            fr = (G.EPR_PVR - taemvel) / Math.Max(G.EPR_PVR - vr0, 1e-9);
                        fr = Math.Max(0, Math.Min(1, fr));
                        G.EPR_IR = G.EPR_PR + (G.EPR_IR - G.EPR_PR) * fr;
                        G.EPR_IV = G.EPR_PV + (G.EPR_IV - G.EPR_PV) * fr;
                        G.EPR_IT = G.EPR_PT + (G.EPR_IT - G.EPR_PT) * fr;
                        rmag = G.EPR_IR.Mag;
                        altm = rmag - C.EPR_R;
                        Vec3 vair1 = G.EPR_IV - OmegaCross(G.EPR_IR);
                        vr0 = vair1.Mag;
                    }
                    G.EPR_TERM_ALT = altm; G.EPR_TERM_VEL = vr0;
                    // The 1.0 margin classifies states interpolated onto the altitude threshold as
                    // altitude terminations.
                    if (altm <= C.EPR_TAEM_ALT + 1.0) G.EPR_TERM_WHY = "taemalt";
                    else G.EPR_TERM_WHY = "taemvel";
                    G.EPR_IOK = true; G.EPR_IDONE = true;
                    return true;
                }
                if (altm < 0 || G.EPR_IT > 2500)
                {
                    G.EPR_TERM_ALT = altm; G.EPR_TERM_VEL = vr0;
                    if (altm < 0) G.EPR_TERM_WHY = "ground"; else G.EPR_TERM_WHY = "timeout";
                    G.EPR_IOK = false; G.EPR_IDONE = true;
                    return true;
                }
                // The pre-step state is saved so a crossing found on the next pass can be
                // interpolated.
                G.EPR_PR = G.EPR_IR; G.EPR_PV = G.EPR_IV; G.EPR_PT = G.EPR_IT; G.EPR_PA = altm; G.EPR_PVR = vr0; G.EPR_HAVEPREV = true;
                G.EPR_PARC = G.EPR_IARC;
                double bankC = G.EPR_IBK;
                if (G.EPR_LAT_ON) bankC = LatBank(G.EPR_IBK, G.EPR_IR, G.EPR_IV, G.EPR_IT);
                Vec3 a0 = Accel(G.EPR_IR, G.EPR_IV, bankC);
                // Midpoint method: position advances with the half-step velocity and velocity with
                // the half-step acceleration, with the bank held over the step.
                Vec3 rh = G.EPR_IR + G.EPR_IV * (0.5 * C.EPR_IDT);
                Vec3 vh = G.EPR_IV + a0 * (0.5 * C.EPR_IDT);
                Vec3 ah = Accel(rh, vh, bankC);
                G.EPR_FAM_BANK_NOW = bankC;
                Vec3 vair = G.EPR_IV - OmegaCross(G.EPR_IR);
                double vho = DpM.Vxcl(DpM.Nrm(G.EPR_IR), vair).Mag;
                // Horizontal air-relative distance scaled by EPR_R/|r| gives the arc length at
                // surface radius.
                G.EPR_IARC += vho * C.EPR_IDT * (C.EPR_R / G.EPR_IR.Mag);
                G.EPR_IR = G.EPR_IR + vh * C.EPR_IDT;
                G.EPR_IV = G.EPR_IV + ah * C.EPR_IDT;
                G.EPR_IT += C.EPR_IDT;
                steps += 1; G.EPR_STEPS += 1;
            }
            return false;
        }
        /// <summary>
        /// Stores the end and start geographic positions. It returns the flown surface arc minus
        /// the great-circle distance from the start to the target, which is positive when the flown
        /// ground path is longer.
        /// </summary>
        public double MissPath(Vec3 r0, double tgtLat, double tgtLng)
        {
            double[] geo = ToGeo(G.EPR_IR, G.EPR_T0 + G.EPR_IT);
            G.EPR_SOL_LAT = geo[0]; G.EPR_SOL_LNG = geo[1];
            double[] pgeo = ToGeo(r0, G.EPR_T0);
            G.EPR_MP_LAT = pgeo[0]; G.EPR_MP_LNG = pgeo[1]; G.EPR_MP_TROT = G.EPR_T0;
            G.EPR_MP_GC = GcDist(pgeo[0], pgeo[1], tgtLat, tgtLng);
            return G.EPR_IARC - G.EPR_MP_GC;
        }
    }
}
