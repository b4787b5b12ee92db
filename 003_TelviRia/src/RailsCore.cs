using System;

namespace TelviRia
{
    /// <summary>
    /// The rails stabilizer's kOS-free core: parallel-axis angular momentum
    /// over rigid-body parts, the torque/force split of an impulse, and the
    /// small state machines for settling, warp holdback and arming.
    /// </summary>
    public static class RailsCore
    {
        /// <summary>
        /// Seconds an arming stays live after each successful Set.
        /// </summary>
        public const double TTL = 120.0;
        public const int QuietTicks = 5;

        /// <summary>One rigid-body part about the vessel mass centre: mass,
        /// position, velocity, angular rate and row-major inertia.</summary>
        public class PartBody
        {
            public double M;
            public double[] P = new double[3]; // position, m
            public double[] V = new double[3]; // velocity, m/s
            public double[] W = new double[3]; // angular rate, rad/s
            public double[] I = new double[9]; // row-major inertia, kg m^2
        }

        /// <summary>Angular momentum about the vessel mass centre: per part
        /// the body term I*w and the parallel-axis term m r x v, with r and
        /// v measured from the vessel's own mass centre, and the total
        /// inertia at the mass centre. dL is the change needed to reach the
        /// target rate wT; the VECTOR is returned, not its magnitude.</summary>
        public static bool MomentumChange(PartBody[] parts, double[] wT,
            out double[] dL, out double[] L, out double[] iTot, out double mass)
        {
            dL = new double[3];
            L = new double[3];
            iTot = new double[9];
            mass = 0;
            if (parts == null || parts.Length == 0 || wT == null || wT.Length != 3)
                return false;
            // The first pass finds the mass centre's position and velocity; the second pass
            // measures every r and v from them.
            double mTot = 0;
            double[] cP = new double[3];
            double[] cV = new double[3];
            for (int i = 0; i < parts.Length; ++i)
            {
                PartBody p = parts[i];
                mTot += p.M;
                for (int k = 0; k < 3; ++k) { cP[k] += p.M * p.P[k]; cV[k] += p.M * p.V[k]; }
            }
            // The negated test also rejects a NaN total.
            if (!(mTot > 0)) return false;
            for (int k = 0; k < 3; ++k) { cP[k] /= mTot; cV[k] /= mTot; }
            for (int i = 0; i < parts.Length; ++i)
            {
                PartBody p = parts[i];
                double[] r = { p.P[0] - cP[0], p.P[1] - cP[1], p.P[2] - cP[2] };
                double[] v = { p.V[0] - cV[0], p.V[1] - cV[1], p.V[2] - cV[2] };
                double r2 = r[0] * r[0] + r[1] * r[1] + r[2] * r[2];
                for (int a = 0; a < 3; ++a)
                    for (int b = 0; b < 3; ++b)
                    {
                        L[a] += p.I[3 * a + b] * p.W[b];
                        // Example: a 2 kg part with no inertia of its own, 1 m along x, adds 2 kg
                        // m^2 to the y and z diagonal and nothing to x.
                        iTot[3 * a + b] += p.I[3 * a + b] +
                            p.M * ((a == b ? r2 : 0) - r[a] * r[b]);
                    }
                L[0] += p.M * (r[1] * v[2] - r[2] * v[1]);
                L[1] += p.M * (r[2] * v[0] - r[0] * v[2]);
                L[2] += p.M * (r[0] * v[1] - r[1] * v[0]);
            }
            // dL = iTot * wT - L, the momentum still to add to reach the target rate.
            for (int a = 0; a < 3; ++a)
                dL[a] = iTot[3 * a] * wT[0] + iTot[3 * a + 1] * wT[1] +
                        iTot[3 * a + 2] * wT[2] - L[a];
            mass = mTot;
            foreach (double x in dL)
                if (double.IsNaN(x) || double.IsInfinity(x)) return false;
            return true;
        }

        /// <summary>The rigid-body share split: u = iTot^-1 dL, per part
        /// tau_i = I_i u / dt and f_i = m_i (u x r_i) / dt with r_i measured
        /// from the mass centre. Returns true with u and both arrays, or
        /// false.</summary>
        public static bool RigidShares(PartBody[] parts, double[] dL, double dt,
            out double[] u, out double[][] tau, out double[][] force)
        {
            u = new double[3];
            tau = null;
            force = null;
            if (parts == null || parts.Length == 0 || dL == null || dL.Length != 3 || !(dt > 0))
                return false;
            double[] L0, L1, iTot; double mTot;
            // Called with a zero target only to obtain iTot and mTot; the two momentum outputs are
            // not used here.
            if (!MomentumChange(parts, new double[3], out L0, out L1, out iTot, out mTot))
                return false;
            // Here mu is the mass-weighted mean position.
            double[] mu = new double[3];
            for (int i = 0; i < parts.Length; ++i)
                for (int k = 0; k < 3; ++k) mu[k] += parts[i].M * parts[i].P[k];
            for (int k = 0; k < 3; ++k) mu[k] /= mTot;
            // dw = iTot^-1 dL.
            double det =
                iTot[0] * (iTot[4] * iTot[8] - iTot[5] * iTot[7]) -
                iTot[1] * (iTot[3] * iTot[8] - iTot[5] * iTot[6]) +
                iTot[2] * (iTot[3] * iTot[7] - iTot[4] * iTot[6]);
            // Rejects an inertia that is near singular by an absolute threshold, and a NaN
            // determinant.
            if (!(Math.Abs(det) > 1e-12)) return false;
            // Row-major adjugate divided by the determinant.
            double[] inv = {
                (iTot[4] * iTot[8] - iTot[5] * iTot[7]) / det,
                (iTot[2] * iTot[7] - iTot[1] * iTot[8]) / det,
                (iTot[1] * iTot[5] - iTot[2] * iTot[4]) / det,
                (iTot[5] * iTot[6] - iTot[3] * iTot[8]) / det,
                (iTot[0] * iTot[8] - iTot[2] * iTot[6]) / det,
                (iTot[2] * iTot[3] - iTot[0] * iTot[5]) / det,
                (iTot[3] * iTot[7] - iTot[4] * iTot[6]) / det,
                (iTot[1] * iTot[6] - iTot[0] * iTot[7]) / det,
                (iTot[0] * iTot[4] - iTot[1] * iTot[3]) / det,
            };
            for (int a = 0; a < 3; ++a)
                u[a] = inv[3 * a] * dL[0] + inv[3 * a + 1] * dL[1] + inv[3 * a + 2] * dL[2];
            tau = new double[parts.Length][];
            force = new double[parts.Length][];
            for (int i = 0; i < parts.Length; ++i)
            {
                PartBody p = parts[i];
                double[] r = { p.P[0] - mu[0], p.P[1] - mu[1], p.P[2] - mu[2] };
                tau[i] = new double[3];
                force[i] = new double[3];
                for (int a = 0; a < 3; ++a)
                    tau[i][a] = (p.I[3 * a] * u[0] + p.I[3 * a + 1] * u[1] + p.I[3 * a + 2] * u[2]) / dt;
                // Example: u = (0,0,1), r = (1,0,0), m = 2, dt = 0.02 give u x r = (0,1,0) and a
                // force of (0,100,0).
                force[i][0] = p.M * (u[1] * r[2] - u[2] * r[1]) / dt;
                force[i][1] = p.M * (u[2] * r[0] - u[0] * r[2]) / dt;
                force[i][2] = p.M * (u[0] * r[1] - u[1] * r[0]) / dt;
                // One non-finite share fails the whole split, with tau and force left partly
                // filled.
                for (int a = 0; a < 3; ++a)
                    if (double.IsNaN(tau[i][a] + force[i][a]) ||
                        double.IsInfinity(tau[i][a] + force[i][a])) return false;
            }
            return true;
        }

        /// <summary>Quiet while on rails warp, while settling, or while a
        /// warp setting is pending.</summary>
        public static bool DapQuiet(bool railsWarp, bool settling, bool gatePending)
        {
            return railsWarp || settling || gatePending ? true : gatePending;
        }

        /// <summary>Did the fixed clock miss a frame: a clock that went
        /// backward or a gap of more than 2.5 nominal steps.</summary>
        public static bool TickGap(double prevFixed, double nowFixed, double step)
        {
            // A non-positive or NaN step falls back to 0.02, so any gap over 0.05 s counts as
            // missed.
            if (!(step > 0)) step = 0.02;
            return nowFixed < prevFixed || nowFixed - prevFixed > 2.5 * step;
        }

        /// <summary>One settling run, polled once a frame with the rate
        /// error in degree/s; ends SETTLED, TIMEOUT or GAVE UP.</summary>
        public class Settle
        {
            public const double ErrOk = 0.0002;
            public const int QuietFrames = 3;
            public const int GapFrames = 3;
            public const int MaxImpulses = 8;
            public const double MaxReal = 3.0;
            public int Impulses, Quiet, Frames;
            public double T0;
            public bool Done;
            public void Start(double now)
            {
                // Since starts at 99 so the first poll is not held back by the gap after an
                // impulse.
                Impulses = 0; Quiet = 0; Since = 99; Frames = 0; T0 = now;
                LastErr = -1; Done = false; Why = "";
            }
            public void Finish(string why) { Done = true; Why = why; }
            /// <summary>1 fire an impulse, 0 wait, -1 done.</summary>
            public int Step(double errDegS, double now)
            {
                if (Done) return -1;
                Frames++;
                Since++;
                LastErr = errDegS;
                // The real-time limit is checked first, so after 3 s the run ends TIMEOUT even if
                // the error is small.
                if (now - T0 > MaxReal) { Finish("TIMEOUT"); return -1; }
                // After a fire, the next two polls only wait and reset Quiet; the third poll is
                // judged again.
                if (Since < GapFrames) { Quiet = 0; return 0; }
                if (errDegS <= ErrOk)
                {
                    Quiet++;
                    // Needs three judged polls in a row at or below ErrOk.
                    if (Quiet >= QuietFrames) { Finish("SETTLED"); return -1; }
                    return 0;
                }
                Quiet = 0;
                // After eight impulses, the next poll over the limit gives up instead of firing.
                if (Impulses >= MaxImpulses) { Finish("GAVE UP"); return -1; }
                Impulses++;
                Since = 0;
                return 1;
            }
            public int Since = 99;
            public double LastErr = -1;
            public string Why = "";
        }

        /// <summary>The warp holdback as a pure step.</summary>
        public class WarpGate
        {
            public bool Pending;
            public int Index;
            public bool Instant;
            public bool Post;
            public double T0;
            /// <summary>
            /// Seconds after the first request when a pending setting lands even while settling.
            /// </summary>
            public const double MaxReal = 6.0;
            /// <summary>Is this warp request held: only with a held rate in
            /// rails mode, and only up from rate 0.</summary>
            public static bool Wants(bool armHold, bool holdRate, bool railsMode,
                int curIndex, int reqIndex)
            {
                // Holds only a step up from warp index 0, and only while armed, holding a rate and
                // in rails mode.
                return armHold && holdRate && railsMode && curIndex == 0 && reqIndex > 0;
            }
            public void Hold(int idx, bool instant, bool post, double now)
            {
                // a re-request while pending keeps the original request time
                if (!Pending) T0 = now;
                // A re-request replaces the index and flags, but the 6 s limit keeps running from
                // the first request.
                Pending = true; Index = idx; Instant = instant; Post = post;
            }
            public void Cancel() { Pending = false; }
            /// <summary>True when the pending setting should land now.</summary>
            public bool Due(bool settling, double now)
            {
                // Due leaves Pending set; only Cancel clears it.
                return Pending && (!settling || now - T0 > MaxReal);
            }
        }

        /// <summary>The rate a hold mode asks for: zero for INRTL and for
        /// TRACK with a line of sight, r x v / |r|^2 for LVLH (and TRACK
        /// without one), null for anything else or with no orbit.</summary>
        public static double[] HoldRate(string hold, int los,
            double[] r, double[] v)
        {
            // A null hold counts as empty, and the match ignores case.
            string h = (hold ?? "").ToUpperInvariant();
            if (h == "INRTL") return new double[] { 0, 0, 0 };
            if (h == "LVLH" || (h == "TRACK" && los == 0))
            {
                double r2 = r[0] * r[0] + r[1] * r[1] + r[2] * r[2];
                // Example: r = (7e6,0,0) m and v = (0,7500,0) m/s give a rate of about (0, 0,
                // 1.07e-3) rad/s.
                if (r2 < 1) return null; // no orbit, not yet
                // w_LVLH = r x v / |r|^2
                return new double[] {
                    (r[1]*v[2]-r[2]*v[1])/r2,
                    (r[2]*v[0]-r[0]*v[2])/r2,
                    (r[0]*v[1]-r[1]*v[0])/r2 };
            }
            if (h == "TRACK") return new double[] { 0, 0, 0 };
            return null; // the caller answers BAD for anything else
        }

        /// <summary>The stimulus arming as a pure state machine. TTL bounds
        /// how long an arming lasts.</summary>
        public class Arm
        {
            public bool On;
            public double Until;
            public int Sets;
            /// <summary>Core arming; "" on success, else an error.</summary>
            public string Set(string mode, double[] w, double now)
            {
                string m = (mode ?? "").ToUpperInvariant();
                // OFF clears On and Mode but leaves Until, Sets and W as they were.
                if (m == "OFF") { On = false; Mode = ""; return ""; }
                if (m != "ZERO" && m != "VEC" && m != "HOLD")
                    return "error mode " + m + " (ZERO VEC HOLD OFF)";
                if (m == "VEC")
                {
                    // Testing the sum catches any NaN, any infinity, and opposite infinities that
                    // cancel to NaN.
                    if (w == null || w.Length != 3 ||
                        double.IsNaN(w[0] + w[1] + w[2]) ||
                        double.IsInfinity(w[0] + w[1] + w[2]))
                        return "error VEC needs a finite vector";
                }
                // Runs only after the finiteness check, so w is non-null here.
                if (m == "VEC" && Math.Sqrt(w[0] * w[0] + w[1] * w[1] + w[2] * w[2]) > 0.5)
                    return "error VEC over 0.5 rad/s";
                // Every successful Set restarts the lifetime and zeroes Sets.
                On = true; Mode = m; Until = now + TTL; Sets = 0;
                // The caller's vector is copied, so changing it later does not change the armed
                // rate.
                W = m == "VEC" ? new double[] { w[0], w[1], w[2] } : new double[3];
                return "";
            }
            /// <summary>The rate to apply; null when off, expired, or HOLD
            /// has no rate yet. Expiry disarms as a side effect.</summary>
            public double[] Take(double now, string hold, int los,
                double[] r, double[] v)
            {
                if (!On) return null;
                // The comparison is strict, so the arming still answers at exactly Until.
                if (now > Until) { On = false; return null; }
                if (Mode == "HOLD") return HoldRate(hold, los, r, v);
                return new double[] { W[0], W[1], W[2] };
            }
            public string Mode = "";
            public double[] W = new double[3];
        }
    }
}
