/*
 * Searches for a deorbit burn that takes a spacecraft from its current orbit to the
 * entry-interface radius at a chosen flight-path angle, at a downrange distance fitted to a target
 * site. Solve first builds an ephemeris at AOA_DT spacing. For each candidate burn time it then
 * solves the along-velocity delta-v for the target angle (BurnEI), propagates to the interface
 * with a conic or RK4-with-J2 propagator (KepToEI), and scores the result in Eval against the
 * site. SolveIg scans burn times and bisects sign changes of the downrange miss f. If that finds
 * nothing, an optional radial pass (SolveRadial) adds a secant-tuned radial component. The fields
 * xtOnly, spent, nEval and nEvalR carry state between these calls, and Solve overwrites spent and
 * xtOnly, so Solve calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;

namespace TelviRia
{
    public class Aoa
    {
        /// <summary>
        /// Source of every body and search parameter used below.
        /// </summary>
        private readonly AoaC C;
        /// <summary>
        /// Runs the per-tick evaluations in SolveIg and SolveRadial, and the bisections in SolveIg.
        /// </summary>
        private readonly AoaPool P;
        /// <summary>
        /// Counts candidates that passed the miss and delta-v tests but were rejected because their
        /// cross-track offset xo exceeded AOA_XT_MAX. A nonzero count enables the ramp pass in
        /// Solve. It is incremented only in the sequential selection loops.
        /// </summary>
        private int xtOnly;
        /// <summary>
        /// Evaluation counters, incremented with Interlocked because AtIg and AtIgR run inside
        /// P.For callbacks. Nothing resets them, so the totals Solve reports accumulate over the
        /// instance's life.
        /// </summary>
        private int nEval;
        private int nEvalR;
        /// <summary>
        /// Set from the input in Solve; SolveRadial adds it to AOA_T_LEAD so that radial candidates
        /// start later.
        /// </summary>
        private double spent;

        public Aoa(AoaC c, AoaPool pool)
        {
            C = c;
            P = pool;
        }

        // Trigonometry in degrees.
        private static double Sin(double d) { return Math.Sin(d * 3.14159265358979323846 / 180.0); }
        private static double Cos(double d) { return Math.Cos(d * 3.14159265358979323846 / 180.0); }
        private static double Asin(double x) { return Math.Asin(x) * 180.0 / 3.14159265358979323846; }
        private static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180.0 / 3.14159265358979323846; }
        private static double Min(double a, double b) { return Math.Min(a, b); }
        private static double Max(double a, double b) { return Math.Max(a, b); }

        /// <summary>
        /// A zero-length input gives Vec3.Zero instead of dividing by zero, so callers get zero dot
        /// products rather than NaN.
        /// </summary>
        private static Vec3 Nrm(Vec3 a)
        {
            double m = a.Mag;
            return m > 0.0 ? new Vec3(a.X / m, a.Y / m, a.Z / m) : Vec3.Zero;
        }
        private static double Dot(Vec3 a, Vec3 b) { return Vec3.Dot(a, b); }
        private static Vec3 Cross(Vec3 a, Vec3 b) { return Vec3.Cross(a, b); }

        /// <summary>Velocity of the rotating frame at rv (omega cross r).</summary>
        private Vec3 OmegaCross(Vec3 rv)
        {
            // Subtracting this from an inertial velocity gives velocity relative to the rotating
            // surface, as FpaAt, AzErr and Dmid do.
            return Cross(C.EPR_WAXIS * C.EPR_WMAG, rv);
        }

        /// <summary>J2 perturbation acceleration.</summary>
        private Vec3 J2Accel(Vec3 rv, double rmag)
        {
            // Projection of r on the spin axis, i.e. r times the sine of latitude; this is the z
            // term of the J2 formula, written without a coordinate frame.
            double sinLatTimes_r = Dot(rv, C.EPR_WAXIS);
            // Common factor -1.5·J2·mu·R²/r⁵.
            double sfTerm = -1.5 * C.EPR_J2 * C.EPR_MU * C.EPR_R_J2 * C.EPR_R_J2 / Math.Pow(rmag, 5.0);
            double tx = 5.0 * sinLatTimes_r * sinLatTimes_r / (rmag * rmag);
            // Computes sf·[r(1 - 5z²/r²) + 2z·axis]. At the equator z = 0, so the result is
            // sfTerm·r, a purely radial extra pull.
            return (rv * (1.0 - tx) + C.EPR_WAXIS * (2.0 * sinLatTimes_r)) * sfTerm;
        }

        private Vec3 J2Grav(Vec3 rv)
        {
            double m = rv.Mag;
            // Point-mass term -mu·r/|r|³ plus the J2 correction.
            return rv * (-C.EPR_MU / (m * m * m)) + J2Accel(rv, m);
        }

        /// <summary>Classic RK4 step of length h under point-mass plus J2 gravity.</summary>
        private AoaSt J2Step(Vec3 rv, Vec3 vv, double h)
        {
            // Four RK4 stages on the state (r, v) with derivative (v, J2Grav(r)). The t field of
            // the result is 0; callers track time themselves.
            Vec3 k1r = vv, k1v = J2Grav(rv);
            Vec3 r2 = rv + k1r * (h / 2.0), v2 = vv + k1v * (h / 2.0);
            Vec3 k2r = v2, k2v = J2Grav(r2);
            Vec3 r3 = rv + k2r * (h / 2.0), v3 = vv + k2v * (h / 2.0);
            Vec3 k3r = v3, k3v = J2Grav(r3);
            Vec3 r4 = rv + k3r * h, v4 = vv + k3v * h;
            Vec3 k4r = v4, k4v = J2Grav(r4);
            return new AoaSt(
                rv + (k1r + k2r * 2 + k3r * 2 + k4r) * (h / 6.0),
                vv + (k1v + k2v * 2 + k3v * 2 + k4v) * (h / 6.0), 0);
        }

        /// <summary>Integrates in 30 s steps until the entry-interface radius
        /// is crossed, then bisects inside the last step. t = -1 when no
        /// crossing is found within 20000 s.</summary>
        private AoaSt J2ToEI(Vec3 rv, Vec3 vv)
        {
            // ei is the interface radius. The coarse step g is 30 s, and the loop gives up once
            // elapsed exceeds 20000 s.
            double ei = C.EPR_R + C.EPR_ATM, elapsed = 0, g = 30, lo, hi, mid;
            AoaSt s2;
            while (elapsed <= 20000.0)
            {
                AoaSt x = J2Step(rv, vv, g);
                // The step ended at or below the interface, so the crossing lies within the next g
                // seconds from the current (rv, vv).
                if (x.r.Mag <= ei)
                {
                    lo = 0; hi = g;
                    // Twenty halvings shrink the 30 s bracket to about 30/2^20 ≈ 2.9e-5 s. lo
                    // stays above the interface and hi at or below it.
                    for (int i = 0; i < 20; i++)
                    {
                        mid = 0.5 * (lo + hi);
                        if (J2Step(rv, vv, mid).r.Mag > ei) lo = mid; else hi = mid;
                    }
                    // Re-propagating by hi returns a state just inside the interface; its time is
                    // the completed steps plus hi.
                    s2 = J2Step(rv, vv, hi);
                    return new AoaSt(s2.r, s2.v, elapsed + hi);
                }
                // Only states still above the interface reach this line.
                rv = x.r; vv = x.v; elapsed += g;
            }
            return new AoaSt(rv, vv, -1);
        }

        /// <summary>Kepler propagation of (rv, vv) by dt.</summary>
        private AoaSt KepState(Vec3 rv, Vec3 vv, double dt)
        {
            double rm = rv.Mag, vm = vv.Mag;
            // Vis-viva gives the semi-major axis: 1/a = 2/r - v²/mu. With a zero or negative a,
            // the caller gets the unchanged start state for every dt.
            double a = 1.0 / (2.0 / rm - vm * vm / C.EPR_MU);
            if (a <= 0) return new AoaSt(rv, vv, 0);     // not elliptical
            // x2 = 1 - r/a = e·cos E0 and y2 = r·v/√(mu·a) = e·sin E0. Their angle is the
            // eccentric anomaly E0 and their hypotenuse E_rm is the eccentricity.
            double Ea = Dot(rv, vv) / Math.Sqrt(C.EPR_MU);
            double x2 = 1.0 - rm / a;
            double y2 = Ea / Math.Sqrt(a);
            // Atan2 yields degrees, so DEGTORAD puts E0 in radians for Kepler's equation; RADTODEG
            // converts back wherever the degree-based Sin and Cos are called.
            double E0 = Atan2(y2, x2) * C.DEGTORAD;
            double E_rm = Math.Sqrt(x2 * x2 + y2 * y2);
            double n = Math.Sqrt(C.EPR_MU / (a * a * a));
            // Target mean anomaly: M0 = E0 - e·sin E0, plus n·dt, where n = √(mu/a³) is the mean
            // motion.
            double Me = E0 - y2 + n * dt;
            // Newton
            double Ee = Me;
            // Newton's method on E - e·sin E = M, starting at E = M. It stops after 20 iterations,
            // when the correction drops below 1e-13, or when the derivative 1 - e·cos E nearly
            // vanishes.
            for (int i = 0; i < 20; i++)
            {
                double ce = Ee * C.RADTODEG;
                double st = Ee - E_rm * Sin(ce) - Me;
                double ct = 1.0 - E_rm * Cos(ce);
                if (Math.Abs(ct) < 1e-14) break;
                double d = st / ct;
                Ee -= d;
                if (Math.Abs(d) < 1e-13) break;
            }
            // beta is the change in eccentric anomaly over dt. The Lagrange f and g coefficients
            // built from it map the start state to the end state.
            double beta = Ee - E0;
            double bd = beta * C.RADTODEG;
            // rmag holds f = 1 - (a/r0)(1 - cos beta).
            double rmag = 1.0 - a / rm * (1.0 - Cos(bd));
            // tout holds g = dt - √(a³/mu)(beta - sin beta).
            double tout = dt - Math.Sqrt(a * a * a / C.EPR_MU) * (beta - Sin(bd));
            Vec3 rb = rv * rmag + vv * tout;
            double rn = rb.Mag;
            // vr is fdot = -√(mu·a)/(r·r0)·sin beta and vt is gdot = 1 - (a/r)(1 - cos beta), both
            // using the new radius rn.
            double vr = 0.0 - Math.Sqrt(C.EPR_MU * a) / (rn * rm) * Sin(bd);
            double vt = 1.0 - a / rn * (1.0 - Cos(bd));
            return new AoaSt(rb, rv * vr + vv * vt, 0);
        }

        /// <summary>State at the first entry-interface crossing, found by
        /// doubling the horizon and bisecting. t = -1 when none is found.</summary>
        public AoaSt KepToEI(Vec3 rv, Vec3 vv)
        {
            // With J2 enabled, the stepped RK4 search replaces the conic one.
            if (C.EPR_J2_ON) return J2ToEI(rv, vv);
            double ei = C.EPR_R + C.EPR_ATM;
            // A state already at or below the interface returns t = 0, which Eval treats as no
            // solution because it requires t > 0.
            if (rv.Mag <= ei) return new AoaSt(rv, vv, 0);
            double lo = 0, hi = 10.0;
            int k = 0;
            // The horizon doubles from 10 s at most 21 times, to 10·2^21 ≈ 2.1e7 s, testing only
            // the endpoint radius each time.
            while (KepState(rv, vv, hi).r.Mag > ei && k <= 20) { hi *= 2.0; k++; }
            if (KepState(rv, vv, hi).r.Mag > ei) return new AoaSt(rv, vv, -1);
            // Thirty-four halvings shrink the bracket by 2^34 ≈ 1.7e10. lo stays above the
            // interface and hi at or below it.
            for (int i = 0; i < 34; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (KepState(rv, vv, mid).r.Mag > ei) lo = mid; else hi = mid;
            }
            AoaSt s = KepState(rv, vv, hi);
            return new AoaSt(s.r, s.v, hi);
        }

        /// <summary>Latitude, longitude and altitude of rv at rotation time tRot.</summary>
        private double[] ToGeoRaw(Vec3 rv, double tRot)
        {
            double mag = rv.Mag;
            // The sine of latitude is the cosine of the angle between r and EPR_NAXIS. It is
            // clamped to [-1, 1] so that rounding cannot push Asin out of range.
            double lat = Asin(Max(-1, Min(1, Dot(Nrm(rv), C.EPR_NAXIS))));
            // Component of r perpendicular to the north axis. Within 1 m of the axis, longitude is
            // set to 0.
            Vec3 cept = rv - C.EPR_NAXIS * Dot(rv, C.EPR_NAXIS);
            double lng;
            if (cept.Mag > 1.0)
            {
                Vec3 ax = C.EPR_GEO_X, ay = C.EPR_GEO_Y;
                // Inertial longitude in the GEO_X/GEO_Y plane, minus the angle the body has turned
                // in tRot seconds; EPR_ROT_SIGN sets the direction of that turn.
                lng = Atan2(Dot(cept, ay), Dot(cept, ax)) - C.EPR_ROT_SIGN * C.EPR_WMAG * tRot * C.RADTODEG;
            }
            else lng = 0.0;
            // Wraps into (-180, 180]: for example 190 becomes -170, and -180 becomes 180.
            while (lng > 180.0) { lng -= 360.0; }
            while (lng <= -180.0) { lng += 360.0; }
            // Altitude is the radius minus EPR_R, so the body is treated as a sphere.
            return new[] { lat, lng, mag - C.EPR_R };
        }

        /// <summary>Great-circle distance in metres (haversine).</summary>
        private double GcDist(double lat1, double lng1, double lat2, double lng2)
        {
            // a is clamped to at least 0 and its root to at most 1, so round-off near antipodal
            // points cannot produce NaN.
            double a = Math.Pow(Sin((lat2 - lat1) / 2.0), 2.0)
                     + Cos(lat1) * Cos(lat2) * Math.Pow(Sin((lng2 - lng1) / 2.0), 2.0);
            // Asin returns degrees, so DEGTORAD turns the central angle into radians before it is
            // scaled by EPR_R.
            return 2.0 * C.EPR_R * Asin(Min(1.0, Math.Sqrt(Max(a, 0.0)))) * C.DEGTORAD;
        }

        /// <summary>Destination point at distance distM along bearing brngD.</summary>
        private double[] DestGeo(double lat1, double lng1, double brngD, double distM)
        {
            // Angular distance in degrees; for example distM = EPR_R·π/180 gives ad = 1.
            double ad = distM / C.EPR_R * C.RADTODEG;
            double lat2 = Asin(Max(-1, Min(1,
                Sin(lat1) * Cos(ad) + Cos(lat1) * Sin(ad) * Cos(brngD))));
            // Spherical destination formula; the longitude is then wrapped into (-180, 180] as in
            // ToGeoRaw.
            double lng2 = lng1 + Atan2(Sin(brngD) * Sin(ad) * Cos(lat1),
                                       Cos(ad) - Sin(lat1) * Sin(lat2));
            while (lng2 > 180) lng2 -= 360;
            while (lng2 <= -180) lng2 += 360;
            return new[] { lat2, lng2 };
        }

        /// <summary>East and north basis vectors of the rotating frame at the
        /// sub-point; both zero when the frame does not rotate there.</summary>
        private Vec3[] EastNorth(Vec3 rv)
        {
            Vec3 r = Nrm(rv);
            Vec3 omega = OmegaCross(rv);
            // Near the rotation axis, omega × r is below 1e-3 and has no usable direction. Both
            // vectors then come back zero, and AzErr tests for that case.
            if (omega.Mag < 1e-3)
                return new[] { Vec3.Zero, Vec3.Zero };   // no zonal rotation
            // East is the direction of rotational velocity; north is r × east, with its sign set
            // by EPR_NSIGN.
            Vec3 gr = Nrm(omega);
            Vec3 gn = Cross(r, gr) * C.EPR_NSIGN;
            return new[] { gr, gn };
        }

        /// <summary>Nominal entry flight-path angle for an apoapsis altitude.</summary>
        private double FpaNom(double altM)
        {
            // Linear in apoapsis altitude in metres, minus AOA_FPA_MARGIN. Solve scales the result
            // by AOA_FAC.
            return C.AOA_FPA_SLOPE * altM + C.AOA_FPA_ICPT - C.AOA_FPA_MARGIN;
        }

        /// <summary>
        /// Returns {periapsis radius, apoapsis radius} from the vis-viva a and e = √(1 -
        /// h²/(mu·a)), or null for a non-elliptic orbit. For example, a = 7000 km and e = 0.01 give
        /// 6930 and 7070 km.
        /// </summary>
        private double[] PeriApo(Vec3 rv, Vec3 vv)
        {
            // periapsis and apoapsis radii
            double sma = 1.0 / (2.0 / rv.Mag - vv.SqrMag / C.EPR_MU);
            if (sma <= 0) return null;
            Vec3 h = Cross(rv, vv);
            double p = h.SqrMag;
            double e = Math.Sqrt(Max(0.0, 1.0 - p / (C.EPR_MU * sma)));
            return new[] { sma * (1.0 - e), sma * (1.0 + e) };
        }

        /// <summary>Flight-path angle relative to the rotating frame.</summary>
        private double FpaAt(Vec3 rv, Vec3 vv)
        {
            // Uses velocity relative to the rotating surface, split into radial and horizontal
            // parts, so the angle is negative while descending. For example, vradial = -100 m/s
            // and vtan = 7000 m/s give about -0.82°.
            Vec3 velh = vv - OmegaCross(rv);
            double vradial = Dot(velh, Nrm(rv));
            double vtan = Math.Sqrt(Max(velh.SqrMag - vradial * vradial, 0.0));
            return Atan2(vradial, vtan);
        }

        /// <summary>Flight-path angle the conic has at the entry interface;
        /// 999 when the conic does not descend through it.</summary>
        private double KepFpa(Vec3 rv, Vec3 vv)
        {
            // Solves the conic analytically at the interface radius instead of propagating.
            double rad = C.EPR_R + C.EPR_ATM;
            Vec3 hvec = Cross(rv, vv);
            double p = hvec.SqrMag / C.EPR_MU;
            // Eccentricity vector (v × h)/mu - r̂. Its length is e and it points toward periapsis.
            Vec3 evec = Cross(vv, hvec) * (1.0 / C.EPR_MU) - Nrm(rv);
            double e = evec.Mag;
            // A near-circular orbit has no periapsis direction to build the crossing from, so it
            // is reported as not crossing.
            if (e < 1e-9) return 999.0;
            if (p / (1 + e) >= rad) return 999.0;         // periapsis above the interface
            if (e < 1 && p / (1 - e) <= rad) return 999.0; // apoapsis below the interface
            // Cosine of the true anomaly where r = rad, from r = p/(1 + e·cos nu), clamped to [-1,
            // 1].
            double nu = Max(-1, Min(1, (p / rad - 1) / e));
            // The negative sine picks the crossing before periapsis, where the radial velocity is
            // negative.
            double su = -Math.Sqrt(1 - nu * nu);
            Vec3 ehat = evec * (1.0 / e);
            Vec3 perp = Nrm(Cross(hvec, ehat));
            double scale = Math.Sqrt(C.EPR_MU / p);
            // Position rad·(cos nu·ê + sin nu·p̂) and velocity √(mu/p)·(-sin nu·ê + (e + cos
            // nu)·p̂) go to FpaAt, so the angle is measured in the rotating frame.
            return FpaAt((ehat * nu + perp * su) * rad,
                         (perp * (e + nu) - ehat * su) * scale);
        }

        /// <summary>
        /// Finds the along-velocity delta-v in [-400, 400] that makes KepFpa equal gam, treating
        /// KepFpa as rising with delta-v. If even -400 gives an angle above gam, it returns the
        /// 9999 sentinel; a non-crossing conic counts as 999, i.e. above gam. Sixteen halvings
        /// narrow the 800 span to about 0.012, and lo, the side at or below gam, is returned.
        /// </summary>
        private double DvtForFpa(Vec3 rv, Vec3 vv, double gam)
        {
            double lo = -400, hi = 400;
            Vec3 dir = Nrm(vv);
            if (KepFpa(rv, vv + dir * lo) > gam) return 9999;
            for (int i = 0; i < 16; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (KepFpa(rv, vv + dir * mid) > gam) hi = mid; else lo = mid;
            }
            return lo;
        }

        private AoaSt Step(Vec3 rv, Vec3 vv, double h)
        {
            // Propagator used for the ephemeris, interpolation and HpJ2; it follows EPR_J2_ON, as
            // KepToEI does.
            return C.EPR_J2_ON ? J2Step(rv, vv, h) : KepState(rv, vv, h);
        }

        /// <summary>Up to n steps of AOA_DT, stopping before the first state
        /// inside the atmosphere.</summary>
        public List<AoaSt> Ephem(Vec3 rv, Vec3 vv, double n)
        {
            // Entry i is the state at i·AOA_DT. A step that lands inside the atmosphere ends the
            // list early, so it can hold fewer than n + 1 entries.
            var e = new List<AoaSt> { new AoaSt(rv, vv, 0) };
            double rad = C.EPR_R + C.EPR_ATM;
            for (int i = 0; i < n; i++)
            {
                AoaSt st = Step(rv, vv, C.AOA_DT);
                if (st.r.Mag <= rad) break;
                rv = st.r; vv = st.v;
                e.Add(st);
            }
            return e;
        }

        private AoaSt StateAt(List<AoaSt> eph, double t)
        {
            // Takes the sample at or before t, clamped to the last entry, and propagates forward
            // by the remainder. For example, AOA_DT = 10 and t = 37 use eph[3] and step 7 s; past
            // the end, the remainder simply grows.
            int k = (int)Min(Math.Floor(t / C.AOA_DT), eph.Count - 1);
            double r = t - k * C.AOA_DT;
            return r <= 0 ? eph[k] : Step(eph[k].r, eph[k].v, r);
        }

        // fmod(a,b) and ((a % b) + b) % b agree bit-for-bit when a,b > 0.
        private static double Mod(double a, double b) { return a % b; }

        /// <summary>Initial great-circle bearing from point 1 to point 2,
        /// degrees in [0, 360).</summary>
        private double Bearing(double lat1, double lng1, double lat2, double lng2)
        {
            // Initial-bearing formula. Adding 360 before Mod maps Atan2's range into [0, 360); for
            // example, -90 becomes 270.
            double lonD = lng2 - lng1;
            double x = Sin(lonD) * Cos(lat2);
            double yD = Cos(lat1) * Sin(lat2) - Sin(lat1) * Cos(lat2) * Cos(lonD);
            return Mod(Atan2(x, yD) + 360.0, 360.0);
        }

        /// <summary>Heading error of the ground track against the bearing to
        /// (tgtLat,tgtLng).</summary>
        private double AzErr(Vec3 rv, Vec3 vv, double tRot, double tgtLat, double tgtLng)
        {
            // Works in the rotating frame. It returns 0 when the heading is undefined: horizontal
            // speed under 1 m/s, within 1 m of the axis, or no east vector.
            Vec3 velh = vv - OmegaCross(rv);
            Vec3 ru = Nrm(rv);
            Vec3 x = velh - ru * Dot(velh, ru);  // horizontal velocity
            if (x.Mag < 1.0) return 0.0;
            Vec3 cept = rv - C.EPR_WAXIS * Dot(rv, C.EPR_WAXIS);  // off-axis component
            if (cept.Mag < 1.0) return 0.0;
            Vec3[] basis = EastNorth(rv);
            if (basis[0].Mag < 0.5) return 0.0;
            double[] gc = ToGeoRaw(rv, tRot);
            // Heading measured clockwise from north: atan2(east part, north part).
            double azS = Atan2(Dot(x, basis[0]), Dot(x, basis[1]));
            double lonD = tgtLng - gc[1];
            // Bearing from the sub-point to the target, in (-180, 180] rather than Bearing's [0,
            // 360); the difference is wrapped below.
            double azP = Atan2(Sin(lonD) * Cos(tgtLat),
                               Cos(gc[0]) * Sin(tgtLat) - Sin(gc[0]) * Cos(tgtLat) * Cos(lonD));
            // For example, azS = 170 and azP = -170 give 340, which is wrapped to -20.
            double err = azS - azP;
            while (err > 180) err -= 360;     // wrap to (-180, +180]
            while (err <= -180) err += 360;
            return err;
        }

        /// <summary>Periapsis altitude from stepping forward until the radius
        /// rises again, refined by a parabolic fit over the last three samples.</summary>
        private double HpJ2(Vec3 rv, Vec3 vv)
        {
            // Samples the radius every AOA_DT with the active propagator. If the first step does
            // not reduce it, the current altitude is returned.
            double m0 = rv.Mag;
            AoaSt s = Step(rv, vv, C.AOA_DT);
            double m = s.r.Mag;
            if (m >= m0) return m0 - C.EPR_R;        // going the wrong way
            for (int k = 1; k < C.AOA_HPJ2_KMAX; k++)
            {
                s = Step(s.r, s.v, C.AOA_DT);
                double m2 = s.r.Mag;
                if (m2 >= m)                         // bracketed minimum
                {
                    // m0, m and m2 are equally spaced radii around the minimum, and d2 is their
                    // second difference; the parabola's vertex lies (m2 - m0)²/(8·d2) below m. For
                    // example, 10, 4 and 6 give d2 = 8 and 4 - 16/64 = 3.75.
                    double d2 = m0 - 2 * m + m2;
                    if (d2 <= 0) return m - C.EPR_R;
                    return m - Math.Pow(m2 - m0, 2.0) / (8.0 * d2) - C.EPR_R;
                }
                m0 = m; m = m2;
            }
            // If the radius never rises within AOA_HPJ2_KMAX steps, the last sample's altitude is
            // returned.
            return m - C.EPR_R;
        }

        /// <summary>Fitted downrange model: [dmid, arc, hpj2, vrel].
        /// null = outside the model's surface box or arc above AOA_ARC_MAX.</summary>
        private double[] Dmid(Vec3 rv, Vec3 vv)
        {
            // The apoapsis and relative-speed box tests (AOA_SUR_BOX entries 2 to 5, altitudes in
            // km) run before HpJ2, which propagates; periapsis entries 0 and 1 are checked after
            // it.
            double[] pa = PeriApo(rv, vv);
            if (pa == null) return null;
            double ha = (pa[1] - C.EPR_R) / 1000.0;
            Vec3 vh = vv - OmegaCross(rv);
            double vrel = vh.Mag;
            double[] b = C.AOA_SUR_BOX;
            if (ha < b[2] || ha > b[3] || vrel < b[4] || vrel > b[5]) return null;
            double hpj2 = HpJ2(rv, vv);
            double hp = hpj2 / 1000.0;
            if (hp < b[0] || hp > b[1]) return null;
            // Normalised inputs: periapsis offset in km, plus scaled apoapsis and speed offsets.
            double pi = hp - C.AOA_SUR_HP0;
            double ph = (ha - C.AOA_SUR_HA0) / C.AOA_SUR_HAS;
            double pv = (vrel - C.AOA_SUR_V0) / C.AOA_SUR_VS;
            double[] ck = C.AOA_SUR_C, dk = C.AOA_SUR_D;
            // The value named ei here is C.CE raised to a polynomial in pi, ph and pv. It becomes
            // the arc entry (km, returned in metres) and must not exceed AOA_ARC_MAX.
            double ei = Math.Pow(C.CE,
                ck[0] + pi * (ck[1] + pi * (ck[2] + pi * ck[3]))
                + ph * (ck[4] + pi * (ck[5] + pi * ck[6]) + ph * ck[7])
                + pv * (ck[8] + pi * ck[9] + ph * ck[10]));
            if (ei > C.AOA_ARC_MAX) return null;
            // dmid adds a second polynomial in the same inputs to the arc. Both values are in km
            // until they are scaled by 1000 on return.
            double dmid = ei + dk[0] + pi * (dk[1] + pi * dk[3]) + ph * dk[2]
                       + pv * (dk[4] + pi * dk[5] + ph * dk[6]);
            return new[] { 1000.0 * dmid, 1000.0 * ei, hpj2, vrel };
        }

        /// <summary>One EI state to a full verdict (shared by the in-plane
        /// and radial searches).</summary>
        private AoaX Eval(AoaSt ei, double t, double dvt, double tGeo, double[] s, bool rmp)
        {
            // A non-positive interface time means no crossing, or a state already inside, so there
            // is nothing to score.
            if (ei.t <= 0) return null;
            double[] pa = PeriApo(ei.r, ei.v);
            if (pa == null) return null;
            double[] dm = Dmid(ei.r, ei.v);
            if (dm == null) return null;
            int k = rmp ? 1 : 0;
            double dmid = dm[0];
            // The ramp pass shifts the required downrange by a term linear in normalised relative
            // speed and in periapsis offset, given in km before scaling.
            if (rmp) dmid += 1000.0 * (C.AOA_RAMP_G0 + C.AOA_RAMP_G1
                * (dm[3] - C.AOA_SUR_V0) / C.AOA_SUR_VS
                + C.AOA_RAMP_G2 * (dm[2] / 1000.0 - C.AOA_SUR_HP0));
            // Rotation time at the interface: the caller's base tGeo, plus the burn time t, plus
            // the coast time to the interface.
            double tg = tGeo + t + ei.t;
            double[] geo = ToGeoRaw(ei.r, tg);
            // eaim lies AOA_FTP_M metres from site s, along the bearing from s toward the
            // interface point. f is the distance from the interface point to eaim, and daim is the
            // distance to s itself.
            double[] eaim = DestGeo(s[0], s[1], Bearing(s[0], s[1], geo[0], geo[1]), C.AOA_FTP_M);
            double f = GcDist(geo[0], geo[1], eaim[0], eaim[1]);
            double daim = GcDist(geo[0], geo[1], s[0], s[1]);
            double az = AzErr(ei.r, ei.v, tg, s[0], s[1]);
            // Spherical cross-track distance R·asin(sin(d/R)·sin(az)), with angles converted
            // through the degree-based helpers.
            double xtP = C.EPR_R * Asin(Max(-1, Min(1, Sin(daim / C.EPR_R * C.RADTODEG) * Sin(az)))) * C.DEGTORAD;
            double azAim = AzErr(ei.r, ei.v, tg, eaim[0], eaim[1]);
            double xtA = -C.EPR_R * Asin(Max(-1, Min(1, Sin(f / C.EPR_R * C.RADTODEG) * Sin(azAim)))) * C.DEGTORAD;
            // drag-correction geometry
            double Tdr = tg + C.AOA_XT_T0[k] + C.AOA_XT_T1[k] * (dmid / 1000.0 - 3500.0);
            // (r × v) × r is the part of v perpendicular to r. Rotating r by 10° toward it gives a
            // later point in the orbit plane, whose bearing from the Tdr sub-point serves as the
            // track direction for azD.
            Vec3 w10 = Nrm(Cross(Cross(ei.r, ei.v), ei.r));
            double[] gdr = ToGeoRaw(ei.r, Tdr);
            double[] gm = ToGeoRaw(ei.r * Cos(10.0) + w10 * (ei.r.Mag * Sin(10.0)), Tdr);
            double azD = Bearing(gdr[0], gdr[1], eaim[0], eaim[1])
                       - Bearing(gdr[0], gdr[1], gm[0], gm[1]);
            double dZ = GcDist(gdr[0], gdr[1], eaim[0], eaim[1]);
            double xtZ = C.EPR_R * Asin(Max(-1, Min(1, Sin(dZ / C.EPR_R * C.RADTODEG) * Sin(azD)))) * C.DEGTORAD;
            // xtD blends the two cross-track estimates with weight AOA_XT_EPS[k]. Its distance xo
            // from AOA_XT_C[k] is what the solvers compare with AOA_XT_MAX.
            double xtD = (1.0 - C.AOA_XT_EPS[k]) * xtZ + C.AOA_XT_EPS[k] * xtA;
            // f in the result is the miss distance minus the required downrange dmid; the solvers
            // drive it toward zero.
            return new AoaX
            {
                t = t, dvt = dvt, tc = ei.t, f = f - dmid, az = az,
                xt = xtP, dAim = f, dmid = dmid, lat = geo[0], lng = geo[1],
                aimLat = eaim[0], aimLng = eaim[1],
                hp = pa[0] - C.EPR_R, ha = pa[1] - C.EPR_R,
                fpa = FpaAt(ei.r, ei.v), xp = xtA, xa = xtZ, xm = xtD,
                xo = Math.Abs(xtD - C.AOA_XT_C[k]), ramp = rmp,
                arc = dm[1], hpj2 = dm[2], vrel = dm[3]
            };
        }

        /// <summary>
        /// Propagates to the interface with the solved delta-v. If the angle reached there differs
        /// from gam by more than AOA_FPA_TOL, it retargets once at gam - dev: for example, reaching
        /// -1.3 for a target of -1.2 gives dev = -0.1, so the retry aims at -1.1. It returns false
        /// only when no delta-v in range reaches gam; ei.t can still be non-positive, which Eval
        /// rejects.
        /// </summary>
        private bool BurnEI(AoaSt st, double gam, out double dvt, out AoaSt ei)
        {
            dvt = DvtForFpa(st.r, st.v, gam);
            ei = default(AoaSt);
            if (dvt == 9999) return false;
            ei = KepToEI(st.r, st.v + Nrm(st.v) * dvt);
            if (ei.t > 0)
            {
                // correct once when the FPA reached at EI deviates beyond tolerance
                double dev = FpaAt(ei.r, ei.v) - gam;
                if (Math.Abs(dev) > C.AOA_FPA_TOL)
                {
                    double d2 = DvtForFpa(st.r, st.v, gam - dev);
                    if (d2 != 9999)
                    {
                        dvt = d2;
                        ei = KepToEI(st.r, st.v + Nrm(st.v) * dvt);
                    }
                }
            }
            return true;
        }

        /// <summary>In-plane burn at time t for entry angle gam.
        /// null = not a solution.</summary>
        private AoaX AtIg(List<AoaSt> eph, double t, double tGeo, double[] s, double gam, bool rmp)
        {
            // Counted with Interlocked because SolveIg calls this from P.For callbacks.
            System.Threading.Interlocked.Increment(ref nEval);
            AoaSt st = StateAt(eph, t);
            if (!BurnEI(st, gam, out double dvt, out AoaSt ei)) return null;
            AoaX x = Eval(ei, t, dvt, tGeo, s, rmp);
            if (x == null) return null;
            // Ground tracks heading 90° or more away from the site bearing are discarded.
            if (Math.Abs(x.az) >= 90) return null;
            return x;
        }

        /// <summary>
        /// Halves a bracket whose ends differ in the sign of f up to 11 times, narrowing it by up
        /// to 2048 and keeping xa on the same sign side; an exact zero counts as non-positive. An
        /// invalid midpoint stops the loop early. It returns whichever endpoint has the smaller
        /// |f|.
        /// </summary>
        private AoaX Bisect(List<AoaSt> eph, double tGeo, double[] s, double gam,
                            double ta, AoaX xa, double tb, AoaX xb, bool rmp)
        {
            for (int i = 0; i < 11; i++)
            {
                double tm = 0.5 * (ta + tb);
                AoaX xm = AtIg(eph, tm, tGeo, s, gam, rmp);
                if (xm == null) break;
                if ((xm.f > 0) == (xa.f > 0)) { ta = tm; xa = xm; }
                else { tb = tm; xb = xm; }
            }
            return Math.Abs(xa.f) <= Math.Abs(xb.f) ? xa : xb;
        }

        /// <summary>Forward search over the ephemeris ticks, bisecting every
        /// sign change of f; prefers the least-dv crossing, else the parked
        /// candidate with the smallest |f|.</summary>
        private AoaX SolveIg(List<AoaSt> eph, double tGeo, double[] s,
                             double gam, double dvMax, double tHi, bool rmp)
        {
            int k = rmp ? 1 : 0;
            // Ticks run from k0 = ceil(AOA_T_LEAD/AOA_DT) to the last tick at or before tHi that
            // the ephemeris covers. For example, lead 300, step 60, tHi 1000 and 20 entries give
            // k0 = 5, tMax = 16 and n = 12; n is zero when the range is empty.
            double tMax = Min(Math.Floor(tHi / C.AOA_DT), eph.Count - 1);
            double k0 = Math.Ceiling(C.AOA_T_LEAD / C.AOA_DT);
            int n = tMax >= k0 ? (int)(tMax - k0) + 1 : 0;
            var xs = new AoaX[n];
            // xs[i] is the candidate for a burn at (k0 + i)·AOA_DT, or null.
            P.For(n, (i) => { xs[i] = AtIg(eph, (k0 + i) * C.AOA_DT, tGeo, s, gam, rmp); });

            // Bisection touches only xs[idx-1], xs[idx]: run independent
            // idx in parallel; select below walks idx in ascending order.
            var bis = new AoaX[n];
            var br = new List<int>();
            // A product at or below zero marks a sign change, or an exact zero, between
            // neighbouring ticks.
            for (int idx = 1; idx < n; idx++)
                if (xs[idx - 1] != null && xs[idx] != null && xs[idx - 1].f * xs[idx].f <= 0) br.Add(idx);
            P.For(br.Count, (j) =>
            {
                int idx = br[j];
                bis[idx] = Bisect(eph, tGeo, s, gam,
                    (k0 + idx - 1) * C.AOA_DT, xs[idx - 1], (k0 + idx) * C.AOA_DT, xs[idx], rmp);
            });

            // xPark keeps the tick sample with the smallest |f| within AOA_F_OFF. xOn keeps the
            // bisected crossing with the smallest |dvt| within AOA_F_TOL. Both need |dvt| ≤ dvMax
            // and xo within AOA_XT_MAX[k]; otherwise the rejection is counted in xtOnly.
            AoaX xOn = null, xPark = null, prev = null;
            for (int idx = 0; idx < n; idx++)
            {
                AoaX x = xs[idx];
                if (x != null && Math.Abs(x.f) <= C.AOA_F_OFF && Math.Abs(x.dvt) <= dvMax)
                {
                    if (x.xo > C.AOA_XT_MAX[k]) xtOnly++;
                    else if (xPark == null || Math.Abs(x.f) < Math.Abs(xPark.f)) xPark = x;
                }
                // This is the same test as the bracketing loop above, so bis[idx] has always been
                // filled when this branch runs.
                if (prev != null && x != null && prev.f * x.f <= 0)
                {
                    AoaX xr = bis[idx];
                    if (Math.Abs(xr.f) < C.AOA_F_TOL && Math.Abs(xr.dvt) <= dvMax)
                    {
                        if (xr.xo > C.AOA_XT_MAX[k]) xtOnly++;
                        else if (xOn == null || Math.Abs(xr.dvt) < Math.Abs(xOn.dvt)) xOn = xr;
                    }
                }
                prev = x;
            }
            // Any accepted bisected crossing wins over a parked sample, whatever its delta-v.
            return xOn != null ? xOn : xPark;
        }

        /// <summary>
        /// Unit vector perpendicular to v in the plane of r and v, on the r side; zero when r is
        /// parallel to v.
        /// </summary>
        private Vec3 RadialOut(Vec3 rv, Vec3 vv)
        {
            Vec3 u = Nrm(vv);
            return Nrm(rv - u * Dot(rv, u));
        }

        /// <summary>
        /// Same bisection as DvtForFpa, but on top of a fixed radial kick dvr along RadialOut. The
        /// along-track direction still comes from the original velocity.
        /// </summary>
        private double DvtForFpaR(Vec3 rv, Vec3 vv, double gam, double dvr)
        {
            double lo = -400, hi = 400;
            Vec3 dir = Nrm(vv), vr = vv + RadialOut(rv, vv) * dvr;
            if (KepFpa(rv, vr + dir * lo) > gam) return 9999;
            for (int i = 0; i < 16; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (KepFpa(rv, vr + dir * mid) > gam) hi = mid; else lo = mid;
            }
            return lo;
        }

        /// <summary>
        /// Mirrors BurnEI with the radial kick vr held fixed, so only dvt changes on the retarget.
        /// </summary>
        private bool BurnEIR(AoaSt st, double gam, double dvr, out double dvt, out AoaSt ei)
        {
            Vec3 dir = Nrm(st.v), vr = st.v + RadialOut(st.r, st.v) * dvr;
            dvt = DvtForFpaR(st.r, st.v, gam, dvr);
            ei = default(AoaSt);
            if (dvt == 9999) return false;
            ei = KepToEI(st.r, vr + dir * dvt);
            if (ei.t > 0)
            {
                double dev = FpaAt(ei.r, ei.v) - gam;
                if (Math.Abs(dev) > C.AOA_FPA_TOL)
                {
                    double d2 = DvtForFpaR(st.r, st.v, gam - dev, dvr);
                    if (d2 != 9999)
                    {
                        dvt = d2;
                        ei = KepToEI(st.r, vr + dir * dvt);
                    }
                }
            }
            return true;
        }

        /// <summary>Radial-augmented burn (dv = hypot(dvt, dvr)).</summary>
        private AoaX AtIgR(List<AoaSt> eph, double t, double tGeo, double[] s, double gam, double dvr, bool rmp)
        {
            System.Threading.Interlocked.Increment(ref nEvalR);
            AoaSt st = StateAt(eph, t);
            if (!BurnEIR(st, gam, dvr, out double dvt, out AoaSt ei)) return null;
            AoaX x = Eval(ei, t, dvt, tGeo, s, rmp);
            if (x == null) return null;
            if (Math.Abs(x.az) >= 90) return null;
            // The result's dv is the magnitude of both components; for example, dvt = 30 and dvr =
            // 40 give 50.
            x.hasR = true; x.dvr = dvr;
            x.dv = Math.Sqrt(Math.Pow(dvt, 2) + Math.Pow(dvr, 2));
            return x;
        }

        /// <summary>Secant on dvr at burn time t, returning the iterate with
        /// the smallest |f|. null = no solution at dvr = 0.</summary>
        private AoaX RadialAt(List<AoaSt> eph, double t, double tGeo, double[] s,
                              double gam, bool rmp)
        {
            AoaX x0 = AtIgR(eph, t, tGeo, s, gam, 0, rmp);
            if (x0 == null) return null;
            double xr0 = 0.0, f0 = x0.f;
            // The first trial step is one AOA_DVR_STEP in the direction given by the sign of f0.
            // After that, the secant slope decides the direction.
            double xr1 = f0 > 0 ? C.AOA_DVR_STEP : -C.AOA_DVR_STEP;
            AoaX x1 = AtIgR(eph, t, tGeo, s, gam, xr1, rmp);
            if (x1 == null) return x0;
            // keep the best |f|
            AoaX best = Math.Abs(x1.f) < Math.Abs(f0) ? x1 : x0;
            for (int i = 0; i < C.AOA_DVR_ITERS; i++)
            {
                double fc = x1.f;
                // Stops once |f| is within AOA_DVR_FTOL, or when equal f values would make the
                // secant denominator zero.
                if (Math.Abs(fc) < C.AOA_DVR_FTOL || fc == f0) break;
                // Secant update dvr - f·Δdvr/Δf, clamped to ±AOA_DVR_MAX. For example, (0, f =
                // 2000) and (5, f = 1000) give 5 - 1000·5/(-1000) = 10.
                double nxt = Max(-C.AOA_DVR_MAX, Min(C.AOA_DVR_MAX,
                                 xr1 - fc * (xr1 - xr0) / (fc - f0)));
                AoaX xn = AtIgR(eph, t, tGeo, s, gam, nxt, rmp);
                if (xn == null) break;
                xr0 = xr1; f0 = fc; xr1 = nxt; x1 = xn;
                if (Math.Abs(xn.f) < Math.Abs(best.f)) best = xn;
            }
            return best;
        }

        /// <summary>Radial-augmented search: the least-dv candidate with |f|
        /// under AOA_F_TOL, within budget, at or after the lead time.</summary>
        private AoaX SolveRadial(List<AoaSt> eph, double tGeo, double[] s,
                                 double gam, double dvMax, double tHi, bool rmp)
        {
            int k = rmp ? 1 : 0;
            double tMax = Min(Math.Floor(tHi / C.AOA_DT), eph.Count - 1);
            // Unlike SolveIg, the first tick also waits for spent: k0 = ceil((AOA_T_LEAD +
            // spent)/AOA_DT).
            double k0 = Math.Ceiling((C.AOA_T_LEAD + spent) / C.AOA_DT);
            int n = tMax >= k0 ? (int)(tMax - k0) + 1 : 0;
            var xs = new AoaX[n];
            P.For(n, (i) => { xs[i] = RadialAt(eph, (k0 + i) * C.AOA_DT, tGeo, s, gam, rmp); });
            var res = new List<AoaX>();
            for (int i = 0; i < n; i++)
            {
                AoaX x = xs[i];
                // Only converged candidates (|f| < AOA_F_TOL) within the total dv budget qualify.
                if (x != null && Math.Abs(x.f) < C.AOA_F_TOL && x.dv <= dvMax)
                {
                    if (x.xo > C.AOA_XT_MAX[k]) xtOnly++;
                    else res.Add(x);
                }
            }
            // Picks the least-dv candidate at or after tFreeze. A strict comparison keeps the
            // earliest one on ties, since res is in tick order.
            double tFreeze = C.AOA_T_LEAD + spent;
            AoaX o = null;
            foreach (AoaX x in res)
                if (x.t >= tFreeze && (o == null || x.dv < o.dv))
                    o = x;
            return o;
        }

        /// <summary>Public entry: searches for the deorbit burn.</summary>
        public AoaRes Solve(AoaIn inp)
        {
            var R = new AoaRes();
            // spent is stored for SolveRadial; the evaluation counters are not reset here.
            spent = inp.spent;
            Vec3 rv = inp.rv, vv = inp.vv;
            double tGeo = inp.tGeo, dvMax = inp.dvMax;
            var s = new[] { inp.slat, inp.slng };
            try
            {
                double[] pa = PeriApo(rv, vv);
                // whyk codes: 1 for a non-elliptic orbit, 2 for a horizon too short, 3 for no
                // candidate in any pass.
                if (pa == null) { R.whyk = 1; return R; }
                // Entry angle from the apoapsis altitude, and the base for the stepped angles
                // below.
                double gam = C.AOA_FAC * FpaNom(pa[1] - C.EPR_R);
                R.gam0 = gam;

                // search horizon: up to the atmosphere crossing when the
                // periapsis lies inside the atmosphere
                double tHi = C.AOA_T_MAX;
                // With periapsis below the interface, the burn must come AOA_T_HI_PAD before the
                // natural entry. pei.t = -1 keeps AOA_T_MAX, while pei.t = 0 makes tHi negative
                // and leads to whyk 2.
                if (pa[0] < C.EPR_R + C.EPR_ATM)
                {
                    AoaSt pei = KepToEI(rv, vv);
                    if (pei.t >= 0) tHi = pei.t - C.AOA_T_HI_PAD;
                }
                R.tHi = tHi;
                // At least one tick after the lead time must fit.
                if (tHi < C.AOA_T_LEAD + C.AOA_DT) { R.whyk = 2; return R; }

                // Enough AOA_DT steps to cover tHi, although the list may end early if the orbit
                // enters the atmosphere.
                var eph = Ephem(rv, vv, Math.Ceiling(tHi / C.AOA_DT));
                // Resetting xtOnly means only this solve's rejections decide whether the ramp pass
                // runs.
                xtOnly = 0;
                // in-plane pass; the ramp pass runs only when candidates
                // were rejected on cross-track
                bool[] mrs = { false, true };
                foreach (bool rmp in mrs)
                {
                    // The ramp pass runs only if the plain pass rejected at least one candidate on
                    // cross-track, counted over all the angles tried.
                    if (rmp && xtOnly == 0) continue;
                    // Tries gam - k·AOA_FPA_STEP for k = 0, 1, … up to AOA_FPA_KMAX; the first
                    // angle that yields a solution is returned.
                    for (int k = 0; k <= C.AOA_FPA_KMAX; k++)
                    {
                        double g = gam - C.AOA_FPA_STEP * k;
                        AoaX x = SolveIg(eph, tGeo, s, g, dvMax, tHi, rmp);
                        if (x != null)
                        {
                            x.hasFpa = true;
                            x.fpaTarget = gam;
                            x.fpaUsed = g;
                            R.x = x;
                            R.xtOnly = xtOnly;
                            return R;
                        }
                    }
                }
                // radial-augmented pass
                if (inp.radial)
                {
                    // The radial pass keeps its own xtOnly count to gate its ramp pass. On
                    // failure, the earlier count is added back so the reported total covers both
                    // passes.
                    int xt0 = xtOnly;
                    xtOnly = 0;
                    bool[] mrsR = { false, true };
                    foreach (bool rmp in mrsR)
                    {
                        if (rmp && xtOnly == 0) continue;
                        AoaX x = SolveRadial(eph, tGeo, s, gam, dvMax, tHi, rmp);
                        if (x != null)
                        {
                            x.hasFpa = true;
                            x.fpaTarget = gam;
                            // Radial solutions use the unstepped angle gam.
                            x.fpaUsed = gam;
                            R.x = x;
                            R.xtOnly = xtOnly;
                            return R;
                        }
                    }
                    xtOnly += xt0;
                }
                R.whyk = 3;
                R.xtOnly = xtOnly;
                return R;
            }
            finally
            {
                // finally fills the counters even on early returns; they are totals since
                // construction, not per call.
                R.evals = nEval;
                R.evalsR = nEvalR;
            }
        }
    }
}
