using System;

namespace TelviRia
{
    public struct SkM
    {
        public Vec3 C0, C1, C2;
        public SkM(Vec3 c0, Vec3 c1, Vec3 c2) { C0 = c0; C1 = c1; C2 = c2; }
        public static SkM Identity { get { return new SkM(new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1)); } }
        public Vec3 Mul(Vec3 v) { return C0 * v.X + C1 * v.Y + C2 * v.Z; }
        public Vec3 MulT(Vec3 w) { return new Vec3(C0.Dot(w), C1.Dot(w), C2.Dot(w)); }
        public Vec3 Col(int i) { return i == 0 ? C0 : (i == 1 ? C1 : C2); }
    }

    // Local rendezvous station-keeping: a relative regulator about a set point captured
    // at engage. Engage gates range and closing rate; Phase 1 nulls the relative velocity
    // (in the target's rotating frame) until it has stayed under VDb for NullHold, then
    // Phase 2 holds the captured offset with fire/stop deadband hysteresis, a capped
    // position-to-velocity law and a per-axis authority learner with a floor dither.
    //   CSS 0 OFF : the stick is ignored.
    //   CSS 1 NULL: an active stick moves the set point at NormRate x deflection (body axes).
    //   CSS 2 HOLD: each stick pulse (armed on stick-centered) steps the set point by
    //               PulseStep along the most-deflected body axis and starts a fast TauMove pull.
    // While the target's rate exceeds RateMaxDeg the set point is held inertial (AttInrtl)
    // until the rate settles under RateBackDeg, then it returns to the target frame.
    public class StationKeep
    {
        public const int OFF = 0, NULL = 1, HOLD = 2;                 // CssMode values
        /// <summary>
        /// Msg codes match the MsgText cases; 0 gives an empty string.
        /// </summary>
        public const int M_NONE = 0, M_RANGE = 1, M_CLOSING = 2, M_TUMBLE = 3, M_LOST = 4, M_HOLD = 5, M_STEADY = 6;
        public int CssMode;                                           // written by the owner module
        public Vec3 SetVel;
        public int Phase;                  // 0 NONE, 1 NULL, 2 STATION-KEEP
        public int Msg;
        public bool AttInrtl;              // true while holding the set point inertial (target rate over RateMaxDeg)
        public bool Firing;                // hysteresis: last resolved fire state
        public Vec3 SetLocal, SetW;         // set point in the target frame / inertial set point
        public Vec3 ErrP, ErrV;             // position error / rotating-frame velocity error
        public double Range, RDot;
        public Vec3 ErrPb, ErrVb;           // same errors resolved in the body axes
        public double RangeMax = 200, ClosingMax = 1.0, RateMaxDeg = 0.5,
            RateBackDeg = 0.4,             // target-rate on/off band, deg/s
            VStop = 0.0015;                // disarm: residual velocity error
        public double BoxFire = 0.2, BoxStop = 0.05, BoxMax = 0.3;
        public double VFire = 0.01, VDb = 0.004;   // arm velocity error / null deadband
        public double Tau = 8, VMax = 0.15, TauV = 2, TauN = 2;
        public double TauMove = 4, MoveTime = 12;  // fast position-error pull after a pulse
        public double Floor = 0.1, LearnWin = 2.0, LearnMinU = 0.03, QuietU = 0.005;
        public double NullHold = 3.0;              // null dwell before station-keeping
        public double UMinOut = 0.004;             // command magnitude below this outputs zero
        // NormRate: set-point rate at full stick deflection; PulseStep: set-point step per pulse.
        public double NormRate = 0.05, PulseStep = 0.25, StickDet = 0.05;
        private bool pulseArm = true;

        public double[] Auth = new double[] { 0.1, 0.1, 0.1 };  // startup assumption, learned per axis
        public double AuthLo = 0.005, AuthHi = 2.0;
        public double[] LastU = new double[3];             // signed command, body axes
        public double[] Dist = new double[3];              // learned constant accel, body axes
        private double[] prevU = new double[3];
        private double[] lrnDv = new double[3], lrnU = new double[3], ditAcc = new double[3];
        private double nullT, moveT;
        private Vec3 prevV; private bool havePrev;
        private SkM prevBd; private double lrnT;
        public int AuthN;

        /// <summary>
        /// The stick reaches the DAP only when dapStk is set; with stkpOn it also needs orb.
        /// </summary>
        public static bool StickToDap(bool stkpOn, bool orb, bool dapStk)
        {
            if (!dapStk) return false;
            return stkpOn ? orb : true;
        }

        // Engage gate; enters Phase 1 (null the relative velocity) on accept.
        public bool Engage(Vec3 r, Vec3 v, SkM B, Vec3 wT)
        {
            double rg = r.Mag;
            if (rg > RangeMax) { Msg = 1; return false; }
            // Positive when range is shrinking: r=(100,0,0), v=(-0.5,0,0) gives 0.5 m/s. Under
            // 1e-6 m the rate is taken as 0 to avoid dividing by zero.
            double cl = rg > 1e-6 ? -r.Dot(v) / rg : 0.0;
            if (cl > ClosingMax) { Msg = 2; return false; }
            Phase = 1; Msg = 0; nullT = 0; moveT = 0; Firing = false; havePrev = false;
            // wT is in rad/s: 0.01 rad/s is about 0.57 deg/s, over the 0.5 default.
            AttInrtl = wT.Mag * 180.0 / 3.141592653589793 > RateMaxDeg;   // tumbling target: hold inertial
            if (AttInrtl) Msg = 3;
            SetLocal = B.MulT(r);                   // capture the current offset as the set point
            SetW = r;
            lrnT = 0;
            // Command history, dither and disturbance restart, but the learned Auth carries over
            // between engagements.
            for (int i = 0; i < 3; i++) { lrnDv[i] = lrnU[i] = ditAcc[i] = 0; LastU[i] = 0; prevU[i] = 0; Dist[i] = 0; }
            return true;
        }

        public void Disengage()
        {
            Phase = 0; Firing = false; AttInrtl = false;
            for (int i = 0; i < 3; i++) { LastU[i] = 0; ditAcc[i] = 0; }
        }

        public Vec3 Tick(double dt, bool valid, Vec3 r, Vec3 v, SkM B, Vec3 wT, SkM Bd)
        {
            return Tick(dt, valid, r, v, B, wT, Bd, new Vec3(0, 0, 0));
        }

        public Vec3 Tick(double dt, bool valid, Vec3 r, Vec3 v, SkM B, Vec3 wT, SkM Bd, Vec3 thc)
        {
            if (Phase == 0) return new Vec3(0, 0, 0);
            if (!valid) { Disengage(); Msg = 4; return new Vec3(0, 0, 0); }  // target lost
            Range = r.Mag; RDot = Range > 1e-9 ? r.Dot(v) / Range : 0;
            Learn(dt, v);
            double cat = wT.Mag * 180.0 / 3.141592653589793;   // target rate, deg/s
            // RateBackDeg sits under RateMaxDeg so a rate near the limit does not swap frames
            // every tick. Each swap converts the same point; MulT undoes Mul only for an
            // orthonormal B.
            if (!AttInrtl && cat > RateMaxDeg) { AttInrtl = true; SetW = B.Mul(SetLocal); Msg = 3; }   // over the limit: hold inertial
            else if (AttInrtl && cat < RateBackDeg) { AttInrtl = false; SetLocal = B.MulT(SetW); Msg = 6; }  // settled: back to the target frame
            Vec3 wE = AttInrtl ? new Vec3(0, 0, 0) : wT;      // frame rate used for the errors (zero on inertial hold)
            Vec3 c;
            if (Phase == 1)
            {
                Vec3 d = v - wE.Cross(r);   // rotating-frame relative velocity
                ErrV = d; ErrP = new Vec3(0, 0, 0);
                c = d * (-1.0 / TauN);                   // kill the remaining velocity where you are
                // Any tick over VDb restarts the dwell, so NullHold must be continuous: 3 s at
                // 0.02 s ticks is 150 ticks in a row.
                nullT = d.Mag < VDb ? nullT + dt : 0;
                // The hold point is where the motion stopped, not the offset captured at engage.
                if (nullT >= NullHold) { Phase = 2; Msg = 5; Firing = false; SetLocal = B.MulT(r); SetW = r; }  // recapture the set point here
            }
            else
            {
                SetVel = new Vec3(0, 0, 0);
                if (CssMode != OFF)
                {
                    double amax = System.Math.Max(System.Math.Abs(thc.X),
                            System.Math.Max(System.Math.Abs(thc.Y), System.Math.Abs(thc.Z)));
                    bool sticked = amax > StickDet;
                    Vec3 addL = new Vec3(0, 0, 0);      // set-point offset this tick
                    if (CssMode == NULL && sticked)   // mode 1: the stick drives the set point at a steady rate
                    {
                        Vec3 sv = Bd.Mul(thc * NormRate);
                        SetVel = sv;
                        addL = sv * dt;
                        Firing = true;
                    }
                    else if (CssMode == HOLD)
                    {
                        if (sticked && pulseArm)      // mode 2: one discrete step per pulse
                        {
                            int idx = 0;
                            double mx = System.Math.Abs(thc.X);
                            if (System.Math.Abs(thc.Y) > mx) { idx = 1; mx = System.Math.Abs(thc.Y); }
                            if (System.Math.Abs(thc.Z) > mx) idx = 2;
                            // On equal deflection X wins over Y and Y over Z, since only a
                            // strictly larger value takes over.
                            addL = Bd.Col(idx) * (thc[idx] > 0 ? PulseStep : -PulseStep);
                            Firing = true;                // pulse tick: fire at once
                            moveT = MoveTime;             // fast pull toward the new set point
                        }
                        // While the stick stays deflected pulseArm stays false, so a held stick
                        // gives exactly one step.
                        pulseArm = !sticked;              // arms again only on stick-centered
                    }
                    if (addL.Mag > 0)  // stick-nudged set point
                    {
                        if (AttInrtl) SetW += addL; else SetLocal += B.MulT(addL);
                    }
                }
                // While moveT is positive the pull uses TauMove (4 s) instead of Tau (8 s).
                if (moveT > 0) moveT -= dt;
                Vec3 tgt = AttInrtl ? SetW : B.Mul(SetLocal);   // set point in the inertial frame
                Vec3 E0 = r - tgt;                         // position error from the set point
                Vec3 Et = v - wE.Cross(tgt);               // velocity error in the target's rotating frame
                Vec3 setV = SetVel;                        // mode-1 stick set velocity
                ErrP = E0; ErrV = Et;
                Vec3 vEE = Et - setV;
                // Arm limits sit above disarm limits (0.2 vs 0.05 m, 0.01 vs 0.0015 m/s) so the
                // jets do not chatter at the edge. Disarm tests the error net of the stick set
                // velocity.
                if (!Firing)                               // deadband hysteresis
                {
                    if (E0.Mag > BoxFire || Et.Mag > VFire)
                        Firing = true;                     // ARM: outside the position or velocity box
                }
                else if (E0.Mag < BoxStop && vEE.Mag < VStop)
                    Firing = false;                        // DISARM: inside the small boxes, residual below
                if (Firing)
                {
                    // A 2 m error with Tau 8 asks 0.25 m/s, which the cap cuts to 0.15 m/s.
                    Vec3 cp = E0 * (-1.0 / (moveT > 0 ? TauMove : Tau));   // return to the set point...
                    double cm = cp.Mag;
                    if (cm > VMax) cp = cp * (VMax / cm);                 // ...at a capped speed
                    cp = cp + setV;                        // mode 1: add the stick set velocity
                    // On inertial hold wE is zero, so the feedforward term drops out.
                    c = (cp - Et) * (1.0 / TauV) + wE.Cross(wE.Cross(tgt));   // desired relative accel + centripetal feedforward
                }
                else c = new Vec3(0, 0, 0);
            }
            // Per-axis command: scale by the learned authority, clamp, zero tiny commands
            // and dither sub-floor commands at the floor level.
            Vec3 ss = new Vec3(0, 0, 0);
            double[] s = new double[3];
            // With dt of zero or less the dither still advances as if 0.02 s had passed.
            double dtd = dt > 0 ? dt : 0.02;
            for (int i = 0; i < 3; i++)
            {
                double raw = Bd.Col(i).Dot(c);        // desired body accel on axis
                // Learn keeps Auth within AuthLo..AuthHi. With raw 0.02 and Auth 0.1, u is 0.2.
                double u = raw / Auth[i];
                if (u > 1) u = 1; else if (u < -1) u = -1;
                if (System.Math.Abs(u) < UMinOut) { u = 0; ditAcc[i] = 0; }
                else if (Floor > 0 && System.Math.Abs(u) < Floor)   // below the floor: dither around it
                {
                    // Dither example: u 0.04, Floor 0.1, dtd 0.02 adds 0.0008 per tick and fires
                    // 0.1 once the residue reaches 0.002. Over five ticks that is two pulses,
                    // averaging 0.04.
                    if (ditAcc[i] * u < 0) ditAcc[i] = 0;   // sign change: reset the dither residue
                    ditAcc[i] += u * dtd;
                    if (System.Math.Abs(ditAcc[i]) >= Floor * dtd)
                    {
                        double sg = ditAcc[i] > 0 ? 1 : -1;
                        ditAcc[i] -= sg * Floor * dtd;
                        u = sg * Floor;
                    }
                    else u = 0;
                }
                else ditAcc[i] = 0;
                s[i] = u;
            }
            ss = new Vec3(s[0], s[1], s[2]);
            ErrPb = Bd.MulT(ErrP);
            ErrVb = Bd.MulT(ErrV);
            // prevU holds the clamped, dithered output, so Learn compares velocity change with
            // what was actually commanded.
            for (int i = 0; i < 3; i++) { LastU[i] = s[i]; prevU[i] = s[i]; }
            prevBd = Bd; prevV = v; havePrev = true;
            return ss;
        }

        // Per-axis authority and disturbance learner: over each LearnWin window the velocity
        // change along each body axis is compared with the mean command; quiet windows update
        // the disturbance, active ones the authority.
        private void Learn(double dt, Vec3 v)
        {
            // The first tick after Engage, or a zero dt, only empties the window.
            if (!havePrev || dt <= 0)
            {
                lrnT = 0; for (int i = 0; i < 3; i++) lrnDv[i] = lrnU[i] = 0;
                return;
            }
            Vec3 v2 = v - prevV;
            lrnT += dt;
            for (int i = 0; i < 3; i++)
            {
                // Projected on the previous tick's body axes, in which that command was issued.
                lrnDv[i] += v2.Dot(prevBd.Col(i));      // velocity change per axis (previous body frame)
                lrnU[i] += prevU[i] * dt;
            }
            if (lrnT < LearnWin) return;
            for (int i = 0; i < 3; i++)
            {
                double um = lrnU[i] / lrnT, am = lrnDv[i] / lrnT;
                // A mean command under QuietU counts as quiet, and one at LearnMinU or over as
                // active. Windows in between leave both estimates unchanged.
                if (System.Math.Abs(um) < QuietU)
                    Dist[i] = 0.5 * Dist[i] + 0.5 * am;  // quiet window: disturbance accel
                else if (System.Math.Abs(um) >= LearnMinU)
                {
                    // Example: um 0.1, am 0.015, Dist 0.005 gives surp 0.1, so an Auth of 0.1
                    // stays. A zero or negative surp cuts Auth by 30%.
                    double surp = (am - Dist[i]) / um;  // accel per command = authority
                    double na = surp > 0 ? 0.5 * Auth[i] + 0.5 * surp : 0.7 * Auth[i];
                    Auth[i] = System.Math.Max(AuthLo, System.Math.Min(AuthHi, na));
                    AuthN++;
                }
                lrnDv[i] = lrnU[i] = 0;
            }
            lrnT = 0;
        }

        public static string MsgText(int m)
        {
            switch (m)
            {
                case 1: return "STKP: TGT OUT OF RANGE";
                case 2: return "STKP: CLOSING TOO FAST";
                case 3: return "STKP: TGT RATE HIGH, ATT INRTL";
                case 4: return "STKP: TGT LOST";
                case 5: return "STKP: HOLD";
                case 6: return "STKP: ATT TGT FRAME";
                default: return "";
            }
        }
    }
}
