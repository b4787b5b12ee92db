using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using kOS.Suffixed;
using UnityEngine;
using KSP.UI.Screens;

namespace TelviRia
{
    // Attitude DAP: one call per kOS cycle, the answer is the torque command.
    public class O2Dap
    {
        public string mode = "AUTO";
        public string hold = "FREE";
        public string rf = "INRTL";
        public string act = "FREE";
        public string msg = "";
        public const double D2R = Math.PI / 180;
        public const double K = 0.15;           // back-off gain
        public const double RMIN = 0.04;        // creep floor of the back-off law
        public const double RDB = 0.02;
        public const double TAU = 1.5;
        public const double ACC = 2;
        public const double WF = 1;
        public const double EIG = 2;
        public const double DET = 0.05;
        public const double BRK = 0.03;
        public const double TINY = 1e-9;
        // integral-of-bias trim, AUTO hold only, the maneuver excluded
        public const double UIMAX = 0.4;        // wrench the trim can levy
        public const double SEEDGT = 2;         // seed hold, seconds
        public const double SEEDGTH = 0.05;     // seed drops once the residual
                                                // moves this much against the
                                                // seeded sign
        public const double KIFLOOR = 0.02;
        public double seedT;                    // seed hold countdown, seconds
        public double seedSg = 1;               // the seeded sign
        public double seedE0, seedDrop;         // the level at engagement and the
        public bool seedS;                      // drop flag

        public static Vector3d[] TgtBasis;      // TGT frame rows, when set

        public Vector3d[] bp = null;     // refs' basis, this tick; null = rf changed
        public Vector3d wf = Vector3d.zero, wt = Vector3d.zero;   // frame and track rates
        public Vector3d e = Vector3d.zero, w = Vector3d.zero, u = Vector3d.zero;  // readback
        public bool tk;                         // track rate has a previous sample
        public double ea = 0;
        public bool SwLost;                     // the AUTO DAP has left the switch
        public double ki = 0;
        public Vector3d ui = Vector3d.zero;

        // maneuver arguments
        public double db = 1;
        public double rate = 0.5;
        public double kGain = 0.15;
        public double tauGain = 1.5;
        public Vector3d ax = new Vector3d(0, 0, 1);

        /// <summary>Seeds the first trim channel and starts the seed hold.</summary>
        public void Seed(double v)
        {
            double a = Math.Max(-UIMAX, Math.Min(UIMAX, v));
            ui = new Vector3d(a, ui.y, ui.z);
            seedT = a != 0 ? SEEDGT : 0;
            seedSg = a > 0 ? 1 : -1;
            seedS = false;
            seedDrop = 0;
        }

        static double Cos(double deg) => Math.Cos(deg * Math.PI / 180);
        static double Sin(double deg) => Math.Sin(deg * Math.PI / 180);
        static double Atan2(double y, double x) => Math.Atan2(y, x) * 180 / Math.PI;
        static Vector3d Cr(Vector3d a, Vector3d b) => Vector3d.Cross(a, b);
        static double Dt(Vector3d a, Vector3d b) => Vector3d.Dot(a, b);
        static double Sg(double x) => x > 0 ? 1 : -1;

        /// <summary>
        /// The reference frames the hold and the maneuver chase, rows in driver
        /// coordinates: TGT when a target basis is set, LVLH off position and
        /// the orbit normal, otherwise the inertial frame.
        /// </summary>
        public static Vector3d[] Basis(string md, Vector3d[] g)
        {
            if (md == "TGT" && TgtBasis != null) return TgtBasis;
            Vector3d posx = g[0], kepz = g[1];
            if (md == "LVLH")
            {
                Vector3d ovx = posx.normalized;
                var m = (Vector3d)Cr(posx, kepz);
                Vector3d ovz = m.normalized;
                return new[] { ovx, Cr(ovz, ovx), ovz };
            }
            Vector3d pz = g[3];
            Vector3d b;
            if (pz.magnitude <= TINY)
            {
                var m2 = (Vector3d)Cr(posx, kepz);
                b = m2.normalized;
            }
            else b = pz.normalized;
            Vector3d az = b;
            Vector3d vtmp = g[2] - az * Dt(g[2], az);
            Vector3d ax = vtmp.normalized;
            return new[] { ax, Cr(az, ax), az };
        }

        /// <summary>Driver coordinates, rows in, components out.</summary>
        public static Vector3d In(Vector3d[] b, Vector3d x) => new Vector3d(Dt(x, b[0]), Dt(x, b[1]), Dt(x, b[2]));
        public static Vector3d Out(Vector3d[] b, Vector3d c) => b[0] * c.x + b[1] * c.y + b[2] * c.z;

        /// <summary>Rotate x by the rotation vector qv, radians.</summary>
        public static Vector3d Turn(Vector3d x, Vector3d qv)
        {
            double ang = qv.magnitude;
            if (ang < TINY) return x;
            Vector3d Axis = qv / ang;
            double th = ang / D2R;
            return x * Cos(th) + Cr(Axis, x) * Sin(th) + Axis * (Dt(Axis, x) * (1 - Cos(th)));
        }

        /// <summary>Rotation vector taking a to b, radians.</summary>
        public static Vector3d RotAB(Vector3d a, Vector3d b)
        {
            Vector3d a1 = a.normalized, b1 = b.normalized;
            Vector3d v1 = Cr(a1, b1);
            double s = v1.magnitude, c = Dt(a1, b1);
            if (s < TINY)
            {
                if (c > 0) return Vector3d.zero;
                Vector3d perp = Cr(a1, new Vector3d(1, 0, 0));
                if (perp.magnitude < 0.1) perp = Cr(a1, new Vector3d(0, 1, 0));
                return perp.normalized * Math.PI;
            }
            return v1 / s * (Atan2(s, c) * D2R);
        }

        /// <summary>
        /// Two-vector rotation vector: take f to t and fR onto tR, the short way about
        /// the source pair. Both pairs must be unit.
        /// </summary>
        public static Vector3d RotV(Vector3d f, Vector3d t, Vector3d fR, Vector3d tR)
        {
            Vector3d u = Cr(t, f), v = Cr(tR, fR);
            var fv = (Vector3d)(0.5 * (Cr(f, fR) + Cr(t, tR) + Cr(u, v)));
            double w = (Dt(f, fR) + Dt(t, tR) + Dt(u, v) - 1) / 2;  //tr(R)/2 - 1/2
            // identity or a half turn: no axis out of the cross terms
            double nv = fv.magnitude;
            if (nv < 1e-7)
            {
                if (w > 0) return fv;
                Vector3d p = f + fR;
                if (p.magnitude < 0.1) p = t + tR;
                if (p.magnitude < 0.1) p = u + v;
                return p.normalized * Math.PI;
            }
            return fv / nv * (Atan2(nv, w) * D2R);
        }

        /// <summary>
        /// A world vector in body pitch, roll, yaw components.
        /// </summary>
        public static Vector3d Pry(Vector3d w, Vector3d s, Vector3d t, Vector3d f)
            => new Vector3d(-Dt(w, s), -Dt(w, f), Dt(w, t));

        /// <summary>
        /// Per-axis control output for one axis, outside the deadband:
        /// (dw minus the deadband) / (tau au), clamped to min(1, ACC/au).
        /// </summary>
        public static double Jet(double dw, double au, double tau = TAU)
        {
            if (Math.Abs(dw) <= RDB || au <= TINY) return 0;
            double cap = Math.Min(1.0, ACC / au);
            return Math.Max(-cap, Math.Min(cap, (dw - RDB * Sg(dw)) / (tau * au)));
        }
        static double JetU(double d, double au, double tau = TAU)
        {
            if (au <= TINY) return 0;
            return d / (tau * au);
        }
        static double JetK(double u, double au)
        {
            if (au <= TINY) return 0;
            return Math.Abs(u) / Math.Min(1.0, ACC / au);
        }

        /// <summary>
        /// The three axes together: the deadband comes off the whole rate
        /// error, and the command is scaled down as one so the most loaded
        /// axis just meets its cap.
        /// </summary>
        public static Vector3d JetV(Vector3d dw, Vector3d au, double tau = TAU)
        {
            double m = dw.magnitude;
            if (m <= RDB) return Vector3d.zero;
            Vector3d v1 = dw * (1 - RDB / m);
            Vector3d v2 = new Vector3d(JetU(v1.x, au.x, tau),
                                       JetU(v1.y, au.y, tau),
                                       JetU(v1.z, au.z, tau));
            double k = Math.Max(JetK(v2.x, au.x),
                                Math.Max(JetK(v2.y, au.y), JetK(v2.z, au.z)));
            return k > 1 ? v2 / k : v2;
        }

        /// <summary>
        /// Back-off law: zero inside the deadband, otherwise the creep floor
        /// plus k times the excess, capped at rmax.
        /// </summary>
        public static double Back(double e, double db, double rmax, double k = K)
        {
            if (Math.Abs(e) <= db) return 0;
            return Math.Min(rmax, RMIN + k * (Math.Abs(e) - db)) * Sg(e);
        }

        // integral-of-bias trim
        Vector3d Trim(Vector3d e1, Vector3d uu, Vector3d au, double dt)
        {
            double[] e = { e1.x, e1.y, e1.z };
            double[] u = { uu.x, uu.y, uu.z };
            double[] a = { au.x, au.y, au.z };
            double[] bi = { ui.x, ui.y, ui.z };
            for (int Idx = 0; Idx < 3; Idx++)
            {
                if (a[Idx] <= TINY) { bi[Idx] = 0; continue; }
                double cap = Math.Min(1.0, ACC / a[Idx]);
                var d = 0.0;
                if (Math.Abs(e[Idx]) > RDB) d = (Math.Abs(e[Idx]) - RDB) * Sg(e[Idx]);
                bool pend = Math.Abs(u[Idx]) >= cap - TINY && d * u[Idx] > 0;
                if (!pend && dt > 0)
                    bi[Idx] = Math.Max(-UIMAX, Math.Min(UIMAX, bi[Idx] + ki * d * dt));
                u[Idx] = Math.Max(-cap, Math.Min(cap, u[Idx] + bi[Idx] / a[Idx]));
            }
            ui = new Vector3d(bi[0], bi[1], bi[2]);
            return new Vector3d(u[0], u[1], u[2]);
        }

        /// <summary>
        /// Capture the two refs in the current rf.
        /// </summary>
        public void RefSet(Vector3d f, Vector3d t, Vector3d[] g)
        {
            Vector3d[] b = Basis(rf, g);
            ref0 = In(b, f);
            ref1 = In(b, t);
        }
        public Vector3d RefF(Vector3d[] g) => Out(Basis(rf, g), ref0);
        public Vector3d RefT(Vector3d[] g) => Out(Basis(rf, g), ref1);
        public Vector3d ref0 = new Vector3d(0, 0, 1);
        public Vector3d ref1 = new Vector3d(0, 1, 0);

        /// <summary>
        /// The whole DAP for one kOS cycle: stick in, torque out, refs carried between.
        /// </summary>
        public Vector3d Tick(Vector3d[] g, Vector3d s, Vector3d t, Vector3d f,
                             Vector3d wv, Vector3d au, double dt,
                             Vector3d stick, Vector3d los)
        {
            // stick break to CSS; AUTO lost to CSS as well
            bool brk = Math.Max(Math.Abs(stick.x), Math.Max(Math.Abs(stick.y),
                       Math.Abs(stick.z))) > DET;
            bool lost = false;
            if (SwLost && mode == "AUTO") { mode = "CSS"; msg = "AUTO DAP LOST: CSS"; lost = true; }
            if (brk && mode == "AUTO") { mode = "CSS"; msg = "RHC OUT OF DETENT: CSS"; lost = true; }
            // CSS does not track: drop to an LVLH hold of the current attitude
            if (mode == "CSS" && hold == "TRACK")
            {
                hold = "LVLH"; if (rf != "LVLH") { rf = "LVLH"; bp = null; wf = Vector3d.zero; }
                wt = Vector3d.zero; RefSet(f, t, g);
                act = "HOLD"; if (!lost) msg = "";
            }
            Vector3d[] b = Basis(rf, g);
            // frame rate, filtered off the basis change since last tick
            if (dt > 0 && bp != null)
                wf += (RotV(bp[0], bp[1], b[0], b[1]) / dt - wf) * Math.Min(1, dt / WF);
            bp = b;
            Vector3d wref = wf;
            Vector3d ov3 = Vector3d.zero;

            // stick out of detent in CSS: rate command, the refs follow the body
            if (mode == "CSS" && brk)
            {
                ref0 = In(b, f); ref1 = In(b, t);
                act = "RATE";
                Vector3d wb = Pry(wv - wref, s, t, f) / D2R;
                Vector3d wc = stick * rate;
                ov3 = JetV(wc - wb, au, tauGain);
                ui = Vector3d.zero; e = Vector3d.zero; ea = 0; w = wb; u = ov3;
                return ov3;
            }
            // stick back in detent: null the rate, then hold where it stops
            if (act == "RATE")
            {
                if (hold == "FREE" || hold == "TRACK")
                    act = hold == "FREE" ? "FREE" : "TRK";
                else
                {
                    Vector3d wb = Pry(wv - wref, s, t, f) / D2R;
                    ref0 = In(b, f); ref1 = In(b, t);
                    if (wb.magnitude > BRK)
                    {
                        ov3 = JetV(-wb, au, tauGain);
                        ui = Vector3d.zero; e = Vector3d.zero; ea = 0; w = wb; u = ov3;
                        return ov3;
                    }
                    act = "HOLD";
                }
            }
            if (hold == "FREE")
            {
                act = "FREE"; ui = Vector3d.zero; e = Vector3d.zero; ea = 0;
                w = Pry(wv - wref, s, t, f) / D2R; u = ov3;
                return ov3;
            }
            Vector3d fw = Out(b, ref0), tw = Out(b, ref1);
            // track: swing the refs so the pointing axis sits on the line of sight
            if (hold == "TRACK" && los.magnitude > TINY)
            {
                Vector3d bore = Cr(tw, fw) * ax.x + tw * ax.y + fw * ax.z;
                Vector3d q = RotAB(bore, los);
                fw = Turn(fw, q); tw = Turn(tw, q);
                ref0 = In(b, fw); ref1 = In(b, tw);
                if (dt > 0 && tk)
                    wt += (q / dt - wt) * Math.Min(1, dt / WF);
                tk = true;
                wref += wt;
            }
            Vector3d rot = RotV(f, t, fw, tw);
            double ang = rot.magnitude / D2R;          // degrees
            Vector3d err = Pry(rot, s, t, f) / D2R;
            Vector3d wbody = Pry(wv - wref, s, t, f) / D2R;
            bool frzn = act == "MNVR";
            if (act == "MNVR" && ang <= db) { act = "HOLD"; msg = "MNVR COMPLETE"; }
            if (act == "MNVR" || ang > 2 * db)
                ov3 = JetV(err * (Math.Abs(Back(ang, db, rate, kGain)) / Math.Max(ang, TINY)) - wbody, au, tauGain);
            else
            {
                Vector3d wc = new Vector3d(Back(err.x, db, rate, kGain),
                                           Back(err.y, db, rate, kGain),
                                           Back(err.z, db, rate, kGain));
                ov3 = new Vector3d(Jet(wc.x - wbody.x, au.x, tauGain),
                                   Jet(wc.y - wbody.y, au.y, tauGain),
                                   Jet(wc.z - wbody.z, au.z, tauGain));
            }
            if (ki > 0 && !frzn && act == "HOLD" && mode == "AUTO")
            {
                if (seedT > 0)
                {
                    if (!seedS) { seedE0 = err.x; seedS = true; }
                    if ((err.x - seedE0) * seedSg < -SEEDGTH)
                    { ui = new Vector3d(0, ui.y, ui.z); seedT = 0; seedDrop = 1; }
                    else seedT -= dt;
                }
                ov3 = Trim(err, ov3, au, dt);
            }
            else { ui = Vector3d.zero; seedT = 0; }
            e = err; ea = ang; w = wbody; u = ov3;
            return ov3;
        }
    }
}
