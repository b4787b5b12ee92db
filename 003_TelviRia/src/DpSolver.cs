/*
 * Finds a departure burn from an orbit to an entry target. For a given burn time it propagates the
 * orbit (two-body, or the J2 ephemeris), bisects the retrograde dv that gives the target entry
 * flight-path angle, finds the entry-interface crossing and scores the ground distance against a
 * path arc. SolveBurn first probes for a burn time that passes the leg and side gates. It then
 * repeatedly scans for sign changes of that score, bisects the chosen bracket and re-evaluates,
 * updating the path arc until it settles. Evaluations share the DpG globals and the DpEntry state,
 * and each integration is bracketed by IntStart and IntEnd.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelviRia
{
    /// <summary>Departure solver: entry-interface search and a phase scan on the path-arc
    /// objective, returning the burn time, burn size and entry state.</summary>
    public class DpSolver
    {
        /// <summary>
        /// E handles the J2 interface, geodetic conversion and path-arc work, and it shares C and G
        /// with this solver.
        /// </summary>
        public readonly DpC C; public readonly DpG G; public readonly DpEntry E;
        /// <summary>
        /// Counts objective evaluations: one per GeoErr call plus one per sample in each Scan.
        /// </summary>
        public long Probes;

        public DpSolver(DpC c, DpG g) { C = c; G = g; E = new DpEntry(c, g); }

        // ---------------- orbit / interface ----------------

        public DpEl KepElements(Vec3 rv, Vec3 vv)
        {
            double rm = rv.Mag, vm = vv.Mag;
            // A radius under 1, a near-zero speed, a degenerate angular momentum or a non-negative
            // (unbound) energy each give null, which callers read as no orbit.
            if (rm < 1.0 || vm < 1e-6) return null;
            Vec3 h = Vec3.Cross(rv, vv);
            if (h.Mag < 1e-6) return null;
            double eng = 0.5 * vm * vm - C.EPR_MU / rm;
            if (eng >= 0) return null;
            double a = -C.EPR_MU / (2.0 * eng);
            // Uses h² = μa(1−e²); the Max guards against a slightly negative radicand from
            // rounding on a near-circular orbit.
            double e = Math.Sqrt(Math.Max(0.0, 1.0 - h.Mag * h.Mag / (C.EPR_MU * a)));
            // Eccentric anomaly from r = a(1 − e cos E). DpM trigonometry works in degrees, hence
            // the conversions to and from radians.
            double cosea = (1.0 - rm / a) / Math.Max(e, 1e-12);
            double ea0 = DpM.Acos(Math.Max(-1.0, Math.Min(1.0, cosea))) * C.C_DEGTORAD;
            // Acos only yields 0..π, so a negative r·v (moving toward periapsis) makes the anomaly
            // negative.
            if (Vec3.Dot(rv, vv) < 0) ea0 = -ea0;
            return new DpEl
            {
                sma = a, ecc = e, n = Math.Sqrt(C.EPR_MU / Math.Pow(a, 3.0)),
                ea0R = ea0, r0 = rv, v0 = vv, rm0 = rm,
                period = 2.0 * C.C_PI * Math.Sqrt(Math.Pow(a, 3.0) / C.EPR_MU)
            };
        }

        private bool StateAt(DpEl el, double t, out Vec3 r, out Vec3 v)
        {
            // Negative times always take the two-body path, even with J2 on.
            if (C.EPR_J2_ON && t >= 0) { el.eph.At(t, out r, out v); return true; }
            return StateAtKep(el, t, out r, out v);
        }

        private bool StateAtKep(DpEl el, double t, out Vec3 r, out Vec3 v)
        {
            double e = el.ecc;
            // Mean anomaly at epoch from Kepler's equation M = E − e sin E; adding n·t gives the
            // mean anomaly at time t.
            double ec0 = el.ea0R - e * DpM.Sin(el.ea0R * C.C_RADTODEG);
            double meanNow = ec0 + el.n * t;
            double ea = meanNow;
            // Newton iteration on Kepler's equation starts from M, or from π when e ≥ 0.8, where
            // starting at M can converge poorly. It runs at most 30 steps and stops once a step is
            // under 1e-13 or the derivative vanishes.
            if (e >= 0.8) ea = C.C_PI;
            int it = 0;
            while (it < 30)
            {
                it++;
                double eaDeg = ea * C.C_RADTODEG;
                double f = ea - e * DpM.Sin(eaDeg) - meanNow;
                double fp = 1.0 - e * DpM.Cos(eaDeg);
                if (Math.Abs(fp) < 1e-14) break;
                double d = f / fp;
                ea -= d;
                if (Math.Abs(d) < 1e-13) break;
            }
            FgAt(el, ea, t, out r, out v);
            return true;
        }

        private void FgAt(DpEl el, double eaR, double t, out Vec3 r, out Vec3 v)
        {
            double a = el.sma;
            double dEa = eaR - el.ea0R;
            double dEaDeg = dEa * C.C_RADTODEG;
            // These are the Lagrange f and g coefficients expressed in the change of eccentric
            // anomaly since epoch, so the state at t is a combination of r0 and v0.
            double fg = 1.0 - a / el.rm0 * (1.0 - DpM.Cos(dEaDeg));
            double gg = t + (DpM.Sin(dEaDeg) - dEa) / el.n;
            Vec3 r1 = el.r0 * fg + el.v0 * gg;
            double rm = r1.Mag;
            double fgDot = -Math.Sqrt(C.EPR_MU * a) / (el.rm0 * rm) * DpM.Sin(dEaDeg);
            double ggDot = 1.0 - a / rm * (1.0 - DpM.Cos(dEaDeg));
            r = r1; v = el.r0 * fgDot + el.v0 * ggDot;
        }

        /// <summary>Entry interface: EI state + time to entry. The Kepler crossing is found
        /// first and, with J2 on, corrected to the J2 crossing.</summary>
        private bool Interface(Vec3 rv, Vec3 vv, out Vec3 ro, out Vec3 vo, out double to)
        {
            if (C.EPR_J2_ON)
            {
                // The Kepler crossing is computed first so that orbits that never reach the
                // interface are rejected before the J2 correction, which then overwrites ro, vo
                // and to.
                if (!InterfaceKep(rv, vv, out ro, out vo, out to)) return false;
                E.J2ToEI(rv, vv, out ro, out vo, out to);   // correct to the J2 sphere crossing
                if (to < 0) return false;
                return true;
            }
            return InterfaceKep(rv, vv, out ro, out vo, out to);
        }

        private bool InterfaceKep(Vec3 rv, Vec3 vv, out Vec3 ro, out Vec3 vo, out double to)
        {
            ro = Vec3.Zero; vo = Vec3.Zero; to = 0;
            DpEl el = KepElements(rv, vv);
            if (el == null) return false;
            double a = el.sma, e = el.ecc, rEi = C.EPR_R + C.EPR_ATM;
            // If periapsis is above the interface radius, the orbit never enters. If apoapsis is
            // below it, the orbit is already inside. Both cases give no crossing.
            if (a * (1.0 - e) > rEi) return false;
            if (a * (1.0 + e) < rEi) return false;
            // This is the eccentric anomaly where r equals the interface radius; the two crossings
            // lie at −E and +E.
            double cosRaEi = (1.0 - rEi / a) / Math.Max(e, 1e-12);
            double thEi = DpM.Acos(Math.Max(-1.0, Math.Min(1.0, cosRaEi))) * C.C_DEGTORAD;
            double m0 = el.ea0R - e * DpM.Sin(el.ea0R * C.C_RADTODEG), n = el.n, tPeri = el.period;
            double tRel = -1;
            int sign = 0;
            // For each of −E and +E, the anomaly is converted to mean anomaly and then to time
            // after epoch. That time is wrapped forward by whole periods until it is non-negative,
            // and the earliest is kept.
            while (sign < 2)
            {
                double th = sign == 0 ? -thEi : thEi;
                double eaAt = th - e * DpM.Sin(th * C.C_RADTODEG);
                double tAt = (eaAt - m0) / n;
                while (tAt < 0) tAt += tPeri;
                if (tRel < 0 || tAt < tRel) tRel = tAt;
                sign++;
            }
            if (tRel < 0) return false;
            StateAtKep(el, tRel, out ro, out vo);
            to = tRel;
            return true;
        }

        /// <summary>Rotating-frame flight-path angle: 0 = local horizontal.</summary>
        private double Fpa(Vec3 rv, Vec3 vv)
        {
            // Velocity relative to the rotating body: the inertial velocity minus ω × r.
            Vec3 vrel = vv - E.OmegaCross(rv);
            // Below a relative speed of 1 the angle is taken as 0.
            if (vrel.Mag < 1.0) return 0.0;
            Vec3 rhat = DpM.Nrm(rv);
            double vr = Vec3.Dot(vrel, rhat);
            double vt = Math.Sqrt(Math.Max(vrel.Mag * vrel.Mag - vr * vr, 0.0));
            // Radial over horizontal component, so descending paths give negative angles.
            return DpM.Atan2(vr, vt);
        }

        /// <summary>Rotating-frame FPA at an interface; 999 if no crossing.</summary>
        private double FpaForDv(Vec3 rb, Vec3 vb, double dv)
        {
            // The burn is retrograde: dv is removed along the velocity direction.
            Vec3 v1 = vb - DpM.Nrm(vb) * dv;
            Vec3 ro, vo; double to;
            // Uses the Kepler crossing only, with no J2 correction.
            if (!InterfaceKep(rb, v1, out ro, out vo, out to)) return 999.0;
            return Fpa(ro, vo);
        }

        private double DvForFpa(Vec3 rb, Vec3 vb, double fpaTarget)
        {
            // Searches dv between 20 and 400. If 20 gives no crossing, dv1 steps up by 5 up to 60
            // times, and hitLo keeps the last failing value. For example, if 20 and 25 fail and 30
            // crosses, the bracket is [25, 30].
            double dv1 = 20.0, dv2 = 400.0;
            double f1 = FpaForDv(rb, vb, dv1);
            double hitLo = -1;
            int guard = 0;
            while (f1 == 999 && dv1 < dv2 && guard < 60)
            {
                hitLo = dv1;
                dv1 += 5.0;
                f1 = FpaForDv(rb, vb, dv1);
                guard++;
            }
            // A return of 0 means no usable dv; callers treat dv == 0 as failure.
            if (f1 == 999) return 0.0;
            // Twenty-four halvings narrow the boundary between failing and crossing, so dv1
            // becomes about the smallest dv that still reaches the interface.
            if (hitLo > 0)
            {
                double lo = hitLo, hi = dv1;
                for (int k = 0; k < 24; k++)
                {
                    double mid = 0.5 * (lo + hi);
                    if (FpaForDv(rb, vb, mid) == 999.0) lo = mid; else hi = mid;
                }
                dv1 = hi;
                f1 = FpaForDv(rb, vb, dv1);
                if (f1 == 999) return 0.0;
            }
            double f2 = FpaForDv(rb, vb, dv2);
            if (f2 == 999) return 0.0;
            // The target must lie between the angles at dv2 and dv1; the bisection relies on the
            // angle falling as dv grows.
            if (!(f2 <= fpaTarget && fpaTarget <= f1)) return 0.0;
            int iter = 0;
            while (iter < 60)
            {
                iter++;
                double mid = 0.5 * (dv1 + dv2);
                double fm = FpaForDv(rb, vb, mid);
                if (fm == 999.0) return 0.0;
                if (Math.Abs(fm - fpaTarget) <= C.DP_FPA_TOL) return mid;
                // An angle above the target moves the lower bound up. If 60 halvings never reach
                // DP_FPA_TOL, the final midpoint is returned.
                if (fm > fpaTarget) dv1 = mid; else dv2 = mid;
            }
            return 0.5 * (dv1 + dv2);
        }

        // ---------------- the integration seam ----------------

        private void IntStart(Vec3 rei, Vec3 vei, double tRot, double bank, double aimLat, double aimLng)
        {
            // In MissAt and ArcAt these run as IntStart, IntRunGuarded, IntEnd. Here the target
            // lat/lng are saved and overwritten with the aim point, and IntEnd restores them.
            G.EPR_LAT_ON = C.EPR_PRED_LATERAL;
            E.IntStart(rei, vei, bank);
            if (G.EPR_LAT_ON)
            {
                // Saved as a list of boxed values, which IntEnd reads back with KLex.Num.
                G.DP_TGT_SAVE = new List<object> { G.EPR_TGT_LAT, G.EPR_TGT_LNG };
                G.EPR_TGT_LAT = aimLat;
                G.EPR_TGT_LNG = aimLng;
                G.EPR_LAT_TROT = tRot;
                G.EPR_LAT_SIGN = 0;
                G.EPR_LAT_REV = 0;
                G.EPR_LAT_CMD = 0;
                G.EPR_LAT_RATE = 0;
            }
        }

        private void IntEnd()
        {
            if (G.EPR_LAT_ON)
            {
                List<object> s = (List<object>)G.DP_TGT_SAVE;
                G.EPR_TGT_LAT = KLex.Num(s[0], "DP_TGT_SAVE");
                G.EPR_TGT_LNG = KLex.Num(s[1], "DP_TGT_SAVE");
            }
            // Cleared even when lateral prediction was off, so G always leaves the integration
            // with lateral mode off.
            G.EPR_LAT_ON = false;
        }

        /// <summary>
        /// IntRun returns false while it is unfinished, and the loop resumes it with DP_INT_BUDGET
        /// each time. It gives up after 42 unfinished calls; callers then check G.EPR_IOK.
        /// </summary>
        private void IntRunGuarded()
        {
            // bounded resumes
            for (int g = 0; !E.IntRun(C.DP_INT_BUDGET); g++) if (g > 40) break;
        }

        /// <summary>
        /// Record of one evaluated burn; SolveBurn copies the latest one from G.DP_LAST as its
        /// result.
        /// </summary>
        private static KLex Last(double tBurn, double dv, Vec3 rei, Vec3 vei, double tRot,
                                 double miss, double tCoast)
        {
            KLex k = new KLex();
            k["tBurn"] = tBurn; k["dv"] = dv; k["rei"] = rei; k["vei"] = vei;
            k["tRot"] = tRot; k["miss"] = miss; k["tCoast"] = tCoast;
            return k;
        }

        /// <summary>Signed path-arc error for one burn.</summary>
        private double MissAt(DpEl el, double tBurn, double aimLat, double aimLng)
        {
            Vec3 r; Vec3 v;
            StateAt(el, tBurn, out r, out v);
            double dv = DvForFpa(r, v, G.DP_FPA);
            Ev.Add(new List<object> { "v", dv });
            // 999999 is the failure value; callers treat anything above 999998 as no result.
            if (dv == 0) return 999999.0;
            Vec3 v1 = v - DpM.Nrm(v) * dv;
            Vec3 rei, vei; double tCoast;
            if (!Interface(r, v1, out rei, out vei, out tCoast)) return 999999.0;
            double tRot = tBurn + tCoast;
            // EPR_T0 holds the entry time during the integration and is set back to 0 after it, on
            // success and on failure.
            G.EPR_T0 = tRot;
            IntStart(rei, vei, tRot, C.DP_BANK, aimLat, aimLng);
            IntRunGuarded();
            IntEnd();
            if (!G.EPR_IOK) { G.EPR_T0 = 0; return 999999.0; }
            // After this call, SolveBurn reads G.EPR_IARC as the new path arc.
            double f = E.MissPath(rei, aimLat, aimLng);
            G.EPR_T0 = 0;
            // DP_LAST is written only on success, so a failed evaluation leaves the previous
            // record in place.
            G.DP_LAST = Last(tBurn, dv, rei, vei, tRot, f, tCoast);
            return f;
        }

        // ---------------- coarse estimate ----------------

        private double CoarseDent(DpEl el)
        {
            // Takes the altitude of the semi-major axis above the body in km and interpolates
            // linearly in a table of [km, km] rows, returning metres. Outside the table, the end
            // values are used. For example, rows [100, 500] and [200, 700] at 150 km give 600 km,
            // returned as 600000.
            double al = (el.sma - C.BODY_RADIUS) / 1000.0;
            double[][] dent = C.DP_COARSE_DENT;
            if (al <= dent[0][0]) return dent[0][1] * 1000.0;
            for (int i = 1; i < dent.Length; i++)
                if (al <= dent[i][0])
                    return (dent[i - 1][1] + (dent[i][1] - dent[i - 1][1]) * (al - dent[i - 1][0]) /
                            (dent[i][0] - dent[i - 1][0])) * 1000.0;
            return dent[dent.Length - 1][1] * 1000.0;
        }

        private double CoarseAt(DpEl el, double tBurn, double aimLat, double aimLng, double pathL)
        {
            Vec3 r; Vec3 v;
            StateAt(el, tBurn, out r, out v);
            double dv = DvForFpa(r, v, G.DP_FPA);
            Ev.Add(new List<object> { "v", dv });
            if (dv == 0) return 999999.0;
            Vec3 v1 = v - DpM.Nrm(v) * dv;
            Vec3 ro; Vec3 vo; double to;
            if (!Interface(r, v1, out ro, out vo, out to)) return 999999.0;
            double tRot = tBurn + to;
            // Uses the ground point of the interface crossing; no entry integration is run.
            double[] gp = E.ToGeo(ro, tRot);
            G.EPR_MP_LAT = gp[0]; G.EPR_MP_LNG = gp[1]; G.EPR_MP_TROT = tRot;
            G.EPR_MP_GC = E.GcDist(gp[0], gp[1], aimLat, aimLng);
            // EPR_IARC is set to the given arc. In SolveBurn this makes the arc-change test pass
            // at once, so coarse mode stops after one path iteration.
            G.EPR_IARC = pathL;
            // Positive when the crossing is nearer the aim than the path arc.
            double f = pathL - G.EPR_MP_GC;
            G.DP_LAST = Last(tBurn, dv, ro, vo, tRot, f, to);
            return f;
        }

        private struct Geo { public double f; public int gate; }

        /// <summary>Predicate-gated error. gate: 0 ok, 1 leg, 2 side.</summary>
        private Geo GeoErrRaw(DpEl el, double tBurn, double aimLat, double aimLng, double pathL,
                              double thrLat, double thrLng, double tCross, double perS)
        {
            // Starts as failure with gate 0, so dv or interface failures return 999999 without a
            // gate.
            Geo g; g.gate = 0; g.f = 999999.0;
            Vec3 r; Vec3 v;
            StateAt(el, tBurn, out r, out v);
            double dv = DvForFpa(r, v, G.DP_FPA);
            if (dv == 0) return g;
            Vec3 v1 = v - DpM.Nrm(v) * dv;
            Vec3 ro; Vec3 vo; double to;
            if (!Interface(r, v1, out ro, out vo, out to)) return g;
            double tR = tBurn + to;
            // When a crossing time is given, entry must fall in (tCross − DP_LEG_LO·perS, tCross +
            // DP_LEG_HI·perS].
            if (tCross > 0)
                if (!(tR > tCross - C.DP_LEG_LO * perS && tR <= tCross + C.DP_LEG_HI * perS))
                {
                    g.gate = 1; return g;
                }
            double[] gp = E.ToGeo(ro, tR);
            // Side gate: the backset must be within DP_SIDE_TOL_M of DP_BACK_M.
            if (Math.Abs(Backset(gp, aimLat, aimLng, thrLat, thrLng) - G.DP_BACK_M) > C.DP_SIDE_TOL_M)
            {
                g.gate = 2; return g;
            }
            g.f = pathL - E.GcDist(gp[0], gp[1], aimLat, aimLng);
            return g;
        }

        private double GeoErr(DpEl el, double tBurn, double aimLat, double aimLng, double pathL,
                              double thrLat, double thrLng, double tCross, double perS)
        {
            Probes++;
            // The probe and its gate are counted here. Scan calls GeoErrRaw directly, and
            // SolveBurn counts those gates after the scan.
            Geo g = GeoErrRaw(el, tBurn, aimLat, aimLng, pathL, thrLat, thrLng, tCross, perS);
            Count(g.gate);
            return g.f;
        }

        private void Count(int gate)
        {
            if (gate == 1) G.DP_NGATE_LEG++;
            else if (gate == 2) G.DP_NGATE_SIDE++;
        }

        private double Backset(double[] gp, double aimLat, double aimLng, double thrLat, double thrLng)
        {
            // Distance to the thr point minus distance to the aim point, both measured from the
            // same ground point.
            return E.GcDist(gp[0], gp[1], thrLat, thrLng) - E.GcDist(gp[0], gp[1], aimLat, aimLng);
        }

        // ---------------- diagnostics (DP_ROWS / DP_WR) ----------------

        private void Row(object st, object tb, object missKm, object pathKm, List<object> why,
                         double thrLat, double thrLng)
        {
            // Row columns are: stage, burn time, miss km, path km, detail list, last ground point
            // and its time, its distance to aim in km, the two EPR_SOL values, and the backset of
            // that point in km.
            Rows.Add(new List<object>
            {
                st, tb, missKm, pathKm, why, G.EPR_MP_LAT, G.EPR_MP_LNG, G.EPR_MP_TROT,
                G.EPR_MP_GC / 1000.0, G.EPR_SOL_LAT, G.EPR_SOL_LNG,
                (E.GcDist(G.EPR_MP_LAT, G.EPR_MP_LNG, thrLat, thrLng) - G.EPR_MP_GC) / 1000.0
            });
        }

        private void Write(string code, params object[] p)
        {
            // Each entry starts with the current row count, the code and both gate counters.
            List<object> pl = new List<object> { Rows.Count, code, G.DP_NGATE_LEG, G.DP_NGATE_SIDE };
            pl.AddRange(p);
            Wr.Add(pl);
        }

        /// <summary>
        /// Ev logs each dv found ("v") and each stage ("s" with the stage number and miss km).
        /// </summary>
        public readonly List<object> Ev = new List<object>();
        public readonly List<object> Rows = new List<object>();
        public readonly List<object> Wr = new List<object>();

        /// <summary>Crossing scan + bisection + path iteration. The inner scan runs in
        /// parallel when Threads ≥ 2; results keep sample order.</summary>
        public int Threads = 1;
        /// <summary>
        /// Search window start and end, plus the orbit period, as reported by DpJob.
        /// </summary>
        public double tMinOut = 0, tMaxOut = 0, periodOut = 0;

        public KLex SolveBurn(DpEl el, double aimLat, double aimLng, double tSeed,
                              double thrLat, double thrLng)
        {
            // Gate counters are reset for each solve; GeoErr and the scan loop add to them.
            G.DP_NGATE_LEG = 0;
            G.DP_NGATE_SIDE = 0;
            double P = el.period, step = C.DP_SCAN_STEP, tMax = 1.5 * P;
            if (tSeed > 0)
            {
                // With a seed, the window ends at tSeed and starts half a period plus 1500 before
                // it, but no earlier than DP_SCAN_STEP. For example, P = 5400 and tSeed = 20000
                // give 15800 to 20000.
                step = Math.Max(C.DP_SCAN_STEP, tSeed - 0.5 * P - 1500.0);
                tMax = tSeed;
            }
            tMinOut = step; tMaxOut = tMax; periodOut = P;
            // The J2 ephemeris is extended to tMax once, before any scan.
            if (C.EPR_J2_ON) el.eph.Reach(tMax);   // batch the fixed search range
            double tB = -1;
            double t = step;
            // Probes with a zero arc; the first sample that passes both gates becomes tB.
            while (t <= tMax && !(tB > 0))
            {
                if (GeoErr(el, t, aimLat, aimLng, 0, thrLat, thrLng, tSeed, P) < 999998.0)
                    tB = t;
                t += C.DP_GEO_STEP;
            }
            if (tB < 0) { Write("noprobe"); return null; }
            double f0 = 0;
            if (G.DP_COARSE_ON) f0 = CoarseAt(el, tB, aimLat, aimLng, CoarseDent(el));
            else f0 = MissAt(el, tB, aimLat, aimLng);
            if (f0 > 999998.0) { Write("probenone", tB); return null; }
            // The arc left after the probe evaluation seeds the first scan.
            double path = G.EPR_IARC;
            Row(1, tB, f0 / 1000.0, path / 1000.0, new List<object>(), thrLat, thrLng);
            Ev.Add(new List<object> { "s", 1, f0 / 1000.0 });

            KLex fin = null;
            double tBurn = 0, fBest = 0;
            // probes counts full integrations only, so it stays 0 in coarse mode.
            int probes = G.DP_COARSE_ON ? 0 : 1, it = 0;
            while (it < C.DP_PATH_ITERS)
            {
                it++;
                List<double> samps = new List<double>();
                double st = step;
                while (st <= tMax) { samps.Add(st); st += C.DP_GEO_STEP; }
                Geo[] gs = Scan(el, samps, aimLat, aimLng, path, thrLat, thrLng, tSeed, P);
                List<double[]> cr = new List<double[]>();
                double prevT = -1, prevF = 0;
                for (int i = 0; i < samps.Count; i++)
                {
                    Count(gs[i].gate);
                    double fg = gs[i].f;
                    // A failed sample resets prevT, so a sign change is only taken between two
                    // adjacent valid samples.
                    if (fg > 999998.0) { prevT = -1; continue; }
                    if (prevT >= 0 && prevF * fg < 0) cr.Add(new[] { prevT, samps[i] });
                    prevT = samps[i]; prevF = fg;
                }
                Row(2, 0, 0, cr.Count,
                    new List<object> { it, path, cr.Count, G.DP_NGATE_LEG, G.DP_NGATE_SIDE },
                    thrLat, thrLng);
                Ev.Add(new List<object> { "s", 2, 0 });
                if (cr.Count == 0)
                {
                    Write("nocross");
                    if (fin != null) break;
                    return null;
                }
                // Picks the first bracket that starts at least DP_MIN_LEAD_S into the window, or
                // else the last one.
                double[] sel = cr[cr.Count - 1];
                for (int i = 0; i < cr.Count; i++) if (cr[i][0] >= C.DP_MIN_LEAD_S) { sel = cr[i]; break; }
                double bLo = sel[0], bHi = sel[1];
                double fLo = GeoErr(el, bLo, aimLat, aimLng, path, thrLat, thrLng, tSeed, P);
                int bi = 0;
                while (bi < 24)
                {
                    bi++;
                    double mid = 0.5 * (bLo + bHi);
                    double fm = GeoErr(el, mid, aimLat, aimLng, path, thrLat, thrLng, tSeed, P);
                    if (fm > 999998.0) break;
                    // Keeps fLo's sign at bLo, so the bracket keeps the sign change. A failed
                    // midpoint ends the bisection early with the current bracket.
                    if (fm * fLo > 0) { bLo = mid; fLo = fm; } else bHi = mid;
                }
                tBurn = 0.5 * (bLo + bHi);
                Row(3, tBurn, 0, 0, new List<object> { it }, thrLat, thrLng);
                Ev.Add(new List<object> { "s", 3, 0 });
                double f = 0;
                if (G.DP_COARSE_ON) f = CoarseAt(el, tBurn, aimLat, aimLng, path);
                else f = MissAt(el, tBurn, aimLat, aimLng);
                // A failed check keeps an earlier iteration's result if there is one; on the first
                // iteration, the solve fails.
                if (f > 999998.0)
                {
                    if (fin != null) break;
                    Write("verifynone");
                    return null;
                }
                fBest = f;
                // Copied so that later writes to fin leave G.DP_LAST unchanged.
                fin = Copy((KLex)G.DP_LAST);
                if (!G.DP_COARSE_ON) probes++;
                Row(4, tBurn, fBest / 1000.0, G.EPR_IARC / 1000.0, new List<object> { it, G.EPR_IARC, path },
                    thrLat, thrLng);
                Ev.Add(new List<object> { "s", 4, fBest / 1000.0 });
                // Stops when the miss is within DP_TOL_KM or the arc moved by under 500; otherwise
                // the next scan uses the new arc.
                if (Math.Abs(fBest) <= C.DP_TOL_KM * 1000.0 || Math.Abs(G.EPR_IARC - path) < 500.0) break;
                path = G.EPR_IARC;
            }
            if (fin == null) { Write("nosol", it); return null; }
            Write("residual", fBest, it, probes);
            fin["probes"] = probes; fin["iters"] = it;
            fin["converged"] = Math.Abs(fBest / 1000.0) <= C.DP_TOL_KM;
            fin["grad"] = 0;
            // The backset is recomputed from the chosen entry state to report whether it meets the
            // side tolerance.
            double[] geo = E.ToGeo(fin.V("rei"), fin.D("tRot"));
            double bse = Backset(geo, aimLat, aimLng, thrLat, thrLng);
            fin["backsetKm"] = bse / 1000.0;
            fin["sideOk"] = Math.Abs(bse - G.DP_BACK_M) <= C.DP_SIDE_TOL_M;
            return fin;
        }

        private static KLex Copy(KLex a)
        {
            KLex o = new KLex();
            // Shallow copy: values are shared, and only the key map is new.
            foreach (string k in a.Keys) o[k] = a[k];
            return o;
        }

        /// <summary>One crossing scan. With Threads ≥ 2 the workers take samples in turn and
        /// write only their own slots, so the result keeps sample order.</summary>
        private Geo[] Scan(DpEl el, List<double> ts, double aimLat, double aimLng, double pathL,
                           double thrLat, double thrLng, double tCross, double perS)
        {
            Geo[] res = new Geo[ts.Count];
            // Probes counts every sample here, since GeoErrRaw does not.
            Probes += ts.Count;
            // Allows at most one worker per 8 samples, capped by Threads. For example, Threads = 4
            // and 20 samples give 2 workers; under 16 samples, the scan runs inline.
            int nt = Math.Max(1, Math.Min(Threads, ts.Count / 8));
            if (nt <= 1)
            {
                for (int i = 0; i < ts.Count; i++)
                    res[i] = GeoErrRaw(el, ts[i], aimLat, aimLng, pathL, thrLat, thrLng, tCross, perS);
                return res;
            }
            // Starts at −1 so the first Interlocked.Increment hands out index 0, and each index
            // goes to exactly one worker.
            int next = -1;
            Exception err = null;
            Thread[] th = new Thread[nt];
            for (int w = 0; w < nt; w++)
            {
                th[w] = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            int i = Interlocked.Increment(ref next);
                            if (i >= ts.Count) break;
                            res[i] = GeoErrRaw(el, ts[i], aimLat, aimLng, pathL, thrLat, thrLng,
                                               tCross, perS);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the first worker exception is kept; the lock serialises the check
                        // and the set.
                        lock (res) { if (err == null) err = ex; }
                    }
                });
                th[w].IsBackground = true;
                th[w].Priority = ThreadPriority.BelowNormal;
                th[w].Start();
            }
            // All workers are joined before returning, and a recorded exception is rethrown
            // wrapped with its message.
            foreach (Thread t in th) t.Join();
            if (err != null) throw new Exception("scan worker: " + err.Message, err);
            return res;
        }

        // ---------------- refinement arc ----------------

        /// <summary>Path arc for one entry state; -1 if the integration fails.</summary>
        public double ArcAt(Vec3 rei, Vec3 vei, double tRot, double bank, double aimLat, double aimLng)
        {
            // Runs the same integration as MissAt, but with the given bank and without setting
            // EPR_T0.
            IntStart(rei, vei, tRot, bank, aimLat, aimLng);
            IntRunGuarded();
            IntEnd();
            if (!G.EPR_IOK) return -1;
            return G.EPR_IARC;
        }
    }
}
