/*
 * A state machine moves between IDLE, ARMED, ACTIVE, BACK and TRANS. It is driven by a requested
 * mode from 0 to 2 along with thrust fraction, lock flag, outside-switch flag and attitude error.
 * Step returns 1 when the state enters ACTIVE, and 2 when ACTIVE is left (including the handover
 * to TRANS). It returns 3 for a mode change that keeps ACTIVE, and 0 otherwise. Abort forces mode
 * and state to IDLE, and Text renders the state along with the reason that each fall to BACK
 * stores in Why.
 */
using System;

namespace TelviRia
{
    public class OmsGm
    {
        /// <summary>
        /// Thrust hysteresis: ARMED goes ACTIVE at 80 %, and ACTIVE or TRANS drop to BACK under 50
        /// %, so fractions between the two change nothing.
        /// </summary>
        public const double ON_FRAC = 0.8, OFF_FRAC = 0.5, ERR_MAX = 3.0, ERR_T = 3.0;
        /// <summary>
        /// These are static and writable, so a change applies to every instance; TRANS_ERR at zero
        /// or below stops ACTIVE from ever entering TRANS.
        /// </summary>
        public static double TRANS_ERR = 0.5;
        public static double TRANS_HOLD = 0.5;
        public static double TRANS_MAX = 15.0;
        /// <summary>
        /// Modes reuse the first three state numbers, so Mode == ARMED means mode 1 was requested.
        /// </summary>
        public const int IDLE = 0, ARMED = 1, ACTIVE = 2, BACK = 3, TRANS = 4;
        public int Mode, State;
        public double ErrT = 0, TransT = 0, SettleT = 0;
        public string Why = "";
        public int Step(int mode, double frac, bool locked, bool extOn,
                        double ea, double dt)
        {
            if (mode < 0 || mode > 2) mode = 0;
            if (mode != Mode)
            {
                int oldm = Mode;
                Mode = mode;
                if (mode == IDLE)
                {
                    // Switching to mode 0 resets everything but reports 2 only from ACTIVE, so
                    // leaving TRANS or BACK this way returns 0.
                    int e = State == ACTIVE ? 2 : 0;
                    State = IDLE; Why = ""; ErrT = 0; TransT = 0; SettleT = 0;
                    return e;
                }
                // From IDLE a new mode arms and falls through to the ARMED checks, so a throttle
                // already at 80 % activates in the same call.
                if (State == IDLE) { State = ARMED; Why = ""; ErrT = 0; }
                else if (State == ACTIVE && oldm != IDLE)
                {
                    // Only a switch from mode 1 to mode 2 while ACTIVE enters TRANS; any other
                    // change while ACTIVE returns 3 and keeps the state.
                    if (oldm == ARMED && mode == ACTIVE && TRANS_ERR > 0)
                    {
                        State = TRANS; Why = "ENGINE LOST: JETS ON FOR THE TURN";
                        TransT = 0; SettleT = 0; ErrT = 0;
                        return 2;
                    }
                    return 3;
                }
            }
            // BACK has no branch here or above, so it holds until mode 0 is requested or Abort
            // runs.
            if (State == ARMED)
            {
                if (locked) { State = BACK; Why = "GIMBAL LOCKED"; return 0; }
                if (frac >= ON_FRAC) { State = ACTIVE; ErrT = 0; return 1; }
            }
            else if (State == TRANS)
            {
                // Leaving TRANS for BACK reports 0, unlike the same checks under ACTIVE, which
                // report 2.
                if (locked) { State = BACK; Why = "GIMBAL LOCKED"; return 0; }
                if (frac < OFF_FRAC) { State = BACK; Why = "THRUST " + Math.Round(frac * 100) + " % (THE TAPER)"; return 0; }
                TransT += dt;
                // SettleT counts unbroken calm time and resets on any larger error; with dt 0.25,
                // two calm steps reach 0.5 and return to ACTIVE. TransT never resets here, so 15 s
                // in TRANS ends in BACK.
                if (ea < TRANS_ERR) SettleT += dt; else SettleT = 0;
                if (SettleT >= TRANS_HOLD) { State = ACTIVE; Why = ""; ErrT = 0; return 1; }
                if (TransT >= TRANS_MAX) { State = BACK; Why = "ENGINE-LOSS TURN NOT SETTLED IN " + TRANS_MAX + " S"; return 0; }
            }
            else if (State == ACTIVE)
            {
                if (locked) { State = BACK; Why = "GIMBAL LOCKED"; return 2; }
                if (frac < OFF_FRAC) { State = BACK; Why = "THRUST " + Math.Round(frac * 100) + " % (THE TAPER)"; return 2; }
                if (extOn && Mode == ARMED) { State = BACK; Why = "RCS SWITCHED ON FROM OUTSIDE"; return 2; }
                // ErrT rises while the error exceeds ERR_MAX and drains at the same rate
                // otherwise; with dt 1 and errors 4, 4, 2, 4, 4 it goes 1, 2, 1, 2, 3 and trips on
                // the fifth call.
                if (ea > ERR_MAX) ErrT += dt; else ErrT = Math.Max(0, ErrT - dt);
                if (ErrT >= ERR_T)
                {
                    State = BACK; Why = "ATTITUDE ERROR " + Math.Round(ea, 1) + " DEG FOR " + ERR_T + " S";
                    return 2;
                }
            }
            return 0;
        }
        public int Abort(string why)
        {
            // Reports 2 only from ACTIVE, and unlike a mode-0 switch it keeps the given reason in
            // Why.
            int e = State == ACTIVE ? 2 : 0;
            Mode = IDLE; State = IDLE; Why = why; ErrT = 0; TransT = 0; SettleT = 0;
            return e;
        }
        public string Text()
        {
            if (State == ARMED) return "ARMED";
            // ACTIVE reads as OFF, with the roll-jets note only while mode 2 is requested.
            if (State == ACTIVE) return Mode != ACTIVE ? "OFF" : "OFF (ROLL JETS ONLY)";
            if (State == TRANS) return "ENGINE LOST: JETS ON FOR THE TURN";
            return State == BACK ? "BACK: " + Why : (Why.Length > 0 ? "IDLE: " + Why : "IDLE");
        }
    }
}
