/*
 * Provides kOS suffixes and per-tick helpers for two attitude features: station keeping (the Px
 * methods) and a hold of the vessel's attitude across rails time warp (the Rl methods). For
 * station keeping, each kOS call to PxCyc returns the core's status list and resets an idle
 * counter. Each tick, PxPre re-reads the target, or turns the mode off when kOS has stopped
 * calling. PxTick then runs the core and writes its command into the FlightCtrlState, moving the
 * O2D reference frame to follow the core's phase. For rails, RAILSARM and RAILSWATCH subscribe
 * game events through an RlEvents object, pack and unpack snapshots are logged, and RlSettleTick
 * drives the settle, the gate and the trace each tick. All of this state lives in static fields,
 * and rlLog is a rolling log capped at 400 lines.
 */
using System;
using System.Collections.Generic;
using kOS.Suffixed;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using UnityEngine;

namespace TelviRia {

public partial class BratenoAddon : kOS.Suffixed.Addon {

    // The rails stabiliser, the warp settle and the warp gate, with their event log.
    static readonly RailsCore.Arm rlArm = new RailsCore.Arm();
    static readonly RailsCore.Settle rlSet = new RailsCore.Settle();
    static readonly RailsCore.WarpGate rlGate = new RailsCore.WarpGate();
    /// <summary>
    /// rlHavePack pairs an unpack with the pack before it; rlSub records whether rlEvents is
    /// currently registered with GameEvents.
    /// </summary>
    static bool rlGateBypass, rlGateTried, rlWatch, rlSub, rlSettleOn, rlHavePack;
    /// <summary>
    /// Kept so that RlDetach can remove exactly the delegates that RlSubscribe added.
    /// </summary>
    static RlEvents rlEvents;
    static readonly List<string> rlLog = new List<string>();
    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark in every logged number, whatever the
    /// game's locale.
    /// </summary>
    static readonly IFormatProvider rlIC = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// rlTraceN counts the ticks of tracing left; the warp request and unpack handlers set it to 14
    /// and RlTraceStep counts it down.
    /// </summary>
    static int rlTraceN, rlPacks, rlUnpacks;
    /// <summary>
    /// The UT, real time and world attitude captured at the last pack, which RlOnUnpack compares
    /// against.
    /// </summary>
    static double rlPackUT, rlPackRT;
    static Quaternion rlPackRot = Quaternion.identity;

    static ListValue PxCyc()
    {
        // Resetting pxIdle here is how PxPre learns that kOS is still calling; without these calls
        // the counter climbs until PxPre turns the mode off.
        pxIdle = 0;
        ListValue l = new ListValue();
        l.Add(new BooleanValue(pxOn)); l.Add(ScalarValue.Create(pxC.Phase)); l.Add(new StringValue(pxMsg));
        l.Add(new StringValue(pxName));                                         // [3]
        l.Add(ScalarValue.Create(pxC.Range));                                   // [4]
        // Negated so that an approach reads as a positive number.
        l.Add(ScalarValue.Create(-pxC.RDot));                                   // [5] closing rate, positive
        l.Add(ScalarValue.Create(pxC.ErrP.Mag));                                // [6]
        l.Add(ScalarValue.Create(pxC.ErrV.Mag));                                // [7]
        l.Add(new BooleanValue(pxC.Firing));                                    // [8]
        for (int i = 0; i < 3; i++) l.Add(ScalarValue.Create(pxC.Auth[i]));     // [9..11]
        l.Add(new BooleanValue(pxC.AttInrtl)); l.Add(new BooleanValue(pxValid));// [12], [13]
        l.Add(ScalarValue.Create(pxC.CssMode));                                 // [14]
        for (int i = 0; i < 3; i++) l.Add(ScalarValue.Create(pxC.ErrPb[i]));    // [15..17]
        for (int i = 0; i < 3; i++) l.Add(ScalarValue.Create(pxC.ErrVb[i]));    // [18..20]
        for (int i = 0; i < 3; i++) l.Add(ScalarValue.Create(pxC.LastU[i]));    // [21..23]
        for (int i = 0; i < 3; i++) l.Add(ScalarValue.Create(pxC.Dist[i]));     // [24..26]
        l.Add(ScalarValue.Create(pxC.Floor));                                   // [27]
        // The message is cleared after it is returned, so each new core message reaches the kOS
        // script only once.
        pxMsg = ""; return l;                                                   // words are read once
    }

    // The station keeping frame is the DAP's reference frame, so it is set on the O2D controller.
    static void PxFrame(Vessel v, bool tgt)
    {
        // The wanted frame is recorded even when O2D is off, so PxTick's comparison stays
        // consistent.
        pxTgtFrame = tgt;
        if (!o2dOn || v == null) return;
        string want = tgt ? "TGT" : "INRTL";
        // Returns early when the frame is already the wanted one, so calling this every tick does
        // not reset the controller.
        if (o2dC.rf == want) return;
        Vector3d[] g = O2dGeo(v);
        // Both vectors are computed from the current frame before rf changes, and are then handed
        // to RefSet for the new frame.
        Vector3d f = o2dC.RefF(g), t = o2dC.RefT(g);
        // The fields bp, wf and ui are cleared before RefSet so that nothing carries over from the
        // old frame.
        o2dC.rf = want; o2dC.bp = null; o2dC.wf = Vector3d.zero; o2dC.ui = Vector3d.zero;
        o2dC.RefSet(f, t, g);
    }

    static Vector3d PxStickForDap(bool stk, Vector3d raw, double now)
    {
        // When StationKeep.StickToDap allows it, the raw hand controller input passes through
        // unchanged; otherwise the DAP receives zero.
        if (StationKeep.StickToDap(pxOn, pxOrb, stk)) return raw;
        // A withheld stick is logged at most once a second.
        if (stk && pxOn && Math.Max(Math.Abs(raw.x), Math.Max(Math.Abs(raw.y), Math.Abs(raw.z))) > 0.1
            && (now - pxGateT > 1.0 || now < pxGateT)) {
            pxGateT = now;
            UnityEngine.Debug.Log("[TelviRia] STKP: the RHC withheld from the DAP (STICK ARM): raw "
                + raw.x.ToString("F2") + " " + raw.y.ToString("F2") + " " + raw.z.ToString("F2"));
        }
        return Vector3d.zero;
    }

    // Off at once: the targeted frame goes back to inertial, the core disengages and the target basis is cleared.
    static void PxOff(string why)
    {
        // Calling this a second time does nothing, so several shutdown paths can each call it.
        if (!pxOn) return;
        Vessel v = yjVessel;
        // The frame is restored while pxOn is still set; PxFrame itself only requires o2dOn.
        if (o2dOn && o2dC.rf == "TGT") PxFrame(v, false);
        pxOn = false; pxTgtFrame = false;
        pxC.Disengage();
        O2Dap.TgtBasis = null;
        UnityEngine.Debug.Log("[TelviRia] STKP off (" + why + ")");
    }

    // A vessel must be there and kOS must keep calling; another vessel with no kOS call turns it off.
    static void PxPre(double now)
    {
        Vessel v = yjVessel;
        if (v == null) { PxOff("no vessel"); return; }
        // pxIdle rises by one per tick and only PxCyc resets it, so after 100 ticks with no kOS
        // call the mode turns off.
        if (++pxIdle > 100) { PxOff("no kOS call for " + 100 + " ticks"); return; }
        // A vessel other than pxVes gets only a short grace of 5 ticks before the mode turns off.
        if (v != pxVes && pxIdle > 5) { PxOff("another vessel, no kOS call: left on by a flight that ended"); return; }
        pxValid = PxRead(v, out pxR, out pxV, out pxB, out pxWT, out pxBd, out pxName);
        // The target basis is published to O2Dap only when the read succeeded; otherwise the
        // previous basis stays in place.
        if (pxValid) O2Dap.TgtBasis = new[] { PxV3(pxB.C0), PxV3(pxB.C1), PxV3(pxB.C2) };
    }

    static void PxTick(FlightCtrlState s, double now)
    {
        Vessel v = yjVessel;
        // dt is 0 on the first tick (pxT below 0), after a gap of more than 2 s, or when the clock
        // goes backwards. Example: pxT 5.00 and now 5.02 give dt 0.02.
        double dt = pxT < 0 || now - pxT > 2.0 || now < pxT ? 0 : now - pxT; pxT = now;
        // The pilot's command if it is fresh, else the control state's, in the core's axes.
        bool fresh = now - fxT <= 0.5;
        Vec3 fb = fresh ? new Vec3(fxPilot[0], fxPilot[1], fxPilot[2]) : new Vec3(-s.X, s.Y, -s.Z);
        Vec3 c = pxC.Tick(dt, pxValid, pxR, pxV, pxB, pxWT, pxBd, fb);
        // Only a change in the core's message code is logged and queued for PxCyc, not each tick
        // it persists.
        if (pxC.Msg != pxMsgSeen) { pxMsgSeen = pxC.Msg; pxMsg = StationKeep.MsgText(pxC.Msg);
            UnityEngine.Debug.Log("[TelviRia] STKP: " + pxMsg); }
        // Phase 0 means the core has released control, so the whole mode is shut down with the
        // core's reason.
        if (pxC.Phase == 0) { PxOff("the core let go: " + pxMsg); return; }
        // The frame follows the phase: the targeted one while the loop closes, the inertial one once lined up.
        if (pxC.AttInrtl == pxTgtFrame) PxFrame(v, !pxC.AttInrtl);
        // Signs are flipped back from the core's axes, and each axis passes through FbClamp.
        s.X = (float)FbClamp(-c.X); s.Y = (float)FbClamp(c.Y); s.Z = (float)FbClamp(-c.Z);
    }

    void RegisterRails()
    {
        AddSuffix("RAILSARM", new TwoArgsSuffix<StringValue, StringValue, Structure>((m, w) =>
            new StringValue(RlArm(m == null ? "" : m.ToString(), w))));
        AddSuffix("RAILSWATCH", new OneArgsSuffix<BooleanValue, BooleanValue>((on) => {
            rlWatch = on != null && on.Value;
            if (rlWatch) RlSubscribe();
              else if (!rlArm.On) RlUnsubscribe();
            return new BooleanValue(rlWatch);
        }));
        AddSuffix("RAILSINFO", new Suffix<Lexicon>(() => RlInfo()));
        AddSuffix("RAILSSETTLE", new OneArgsSuffix<StringValue, BooleanValue>((on) =>
            new StringValue(RlSettle(on != null && on.Value))));
        AddSuffix("RAILSSETTLING", new Suffix<BooleanValue>(() => new BooleanValue(rlSettleOn)));
    }

    // ---------- RAILS: Keep the attitude still through time warp (RAILSARM, RAILSWATCH, RAILSINFO) ----------
    static void RlNote(string s)
    {
        // The UT is logged as 0 when the planetarium cannot be read.
        double ut = 0; try { ut = Planetarium.GetUniversalTime(); } catch (Exception) { }
        // The oldest line is dropped once 400 lines are held, so the log keeps a bounded recent
        // history.
        if (rlLog.Count >= 400) rlLog.RemoveAt(0);
        rlLog.Add("UT " + ut.ToString("0.00", rlIC) + " " + s);
    }
    static string RlF(double x) { return x.ToString("0.#####", rlIC); }
    static string RlV(Vector3 v) { return "(" + RlF(v.x) + ", " + RlF(v.y) + ", " + RlF(v.z) + ")"; }

    // Arms a mode (VEC takes a vector) or disarms with OFF.
    static string RlArm(string mode, Structure w)
    {
        try {
            // Any mode other than OFF subscribes before it is validated; OFF stops a running
            // settle first.
            if (mode.ToUpperInvariant() != "OFF") RlSubscribe(); else { RlSettleStop("DISARMED"); }
            double[] h = null;
            string m = mode.ToUpperInvariant();
            if (m == "VEC") {
                // For VEC, h holds the vector's components; every other mode passes null.
                Vector v = w as Vector; if (v == null) return "error VEC wants a vector";
                Vector3d dd = v.ToVector3D(); h = new[] { dd.x, dd.y, dd.z };
            }
            // rlArm.Set returns an empty string on success, or an error text, which is returned to
            // kOS unchanged.
            string e = rlArm.Set(mode, h, Time.realtimeSinceStartup);
            if (e == "") RlNote("RAILS arm " + (rlArm.On ? rlArm.Mode + (rlArm.Mode == "VEC" ? " " + RlF(h[0]) + ", " + RlF(h[1]) + ", " + RlF(h[2]) : "") : "OFF"));
            // After a successful disarm, the events are released unless RAILSWATCH still wants
            // them.
            if (e == "" && !rlArm.On && !rlWatch) RlUnsubscribe();
            return e;
        } catch (Exception ex) { return "error " + ex.GetType().Name + ": " + ex.Message; }
    }

    // Subscribed from the first arm or watch until disarmed.
    static void RlSubscribe()
    {
        // Returning here makes repeated calls safe; only one set of handlers is ever registered.
        if (rlSub) return;
        RlEvents h = new RlEvents();
        try {
            GameEvents.onTimeWarpRateChanged.Add(h.OnRate);
            GameEvents.onVesselGoOnRails.Add(h.OnPack);
            GameEvents.onVesselGoOffRails.Add(h.OnUnpack);
        } catch (Exception ex) { RlDetach(h); RlNote("RAILS subscribe failed: " + ex.GetType().Name + ": " + ex.Message); return; }
        rlEvents = h;
        rlSub = true;
    }
    static void RlUnsubscribe()
    {
        if (!rlSub) return;
        RlDetach(rlEvents); rlEvents = null;
        rlSub = false;
    }
    static void RlDetach(RlEvents h)
    {
        if (h == null) return;
        // Each Remove has its own try, so one failure does not skip the other two.
        try { GameEvents.onTimeWarpRateChanged.Remove(h.OnRate); } catch (Exception) { }
        try { GameEvents.onVesselGoOnRails.Remove(h.OnPack); } catch (Exception) { }
        try { GameEvents.onVesselGoOffRails.Remove(h.OnUnpack); } catch (Exception) { }
    }

    /// <summary>
    /// True only for high (rails) warp above the first rate index; physics warp does not count.
    /// </summary>
    static bool RlRails() { return TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRateIndex > 0; }

    // Every change of rate: armed and going on rails, the hold is applied.
    internal static void RlOnRate()
    {
        try {
            // Starts 14 ticks of tracing and stops any settle before the hold is applied on the
            // warp request.
            if (rlArm.On && RlRails()) { rlTraceN = 14; RlSettleStop("STOPPED BY THE WARP REQUEST"); RlApply("warp request"); }
        } catch (Exception e) { RlNote("RAILS warp request handler: " + e.GetType().Name + ": " + e.Message); }
    }

    internal static void RlOnPack(Vessel v)
    {
        try {
            // Packs of vessels other than the active one are ignored.
            if (v == null || v != FlightGlobals.ActiveVessel) return;
            // A pack always ends the settle, even when nothing is armed.
            RlSettleStop("STOPPED BY THE PACK");
            if (rlArm.On) RlApply("pack");
            // The snapshot and its logs are taken only while watching or armed.
            if (!rlWatch && !rlArm.On) return;
            rlPacks++; rlHavePack = true; rlPackUT = Planetarium.GetUniversalTime();
            rlPackRT = Time.realtimeSinceStartup;
            rlPackRot = v.ReferenceTransform != null ? v.ReferenceTransform.rotation : Quaternion.identity;
            // What the vessel is doing as it packs: the mean rate of the parts' rigidbodies,
            // and the pending force and torque summed over the parts.
            Vector3 wav = Vector3.zero; int nb = 0;
            foreach (Part q in v.parts) if (q != null && q.rb != null) { wav += q.rb.angularVelocity; nb++; }
            // When no part has a rigidbody, nb is 0 and the mean stays zero instead of dividing by
            // zero.
            if (nb > 0) wav /= nb;
            Vector3d pf = Vector3d.zero, pt = Vector3d.zero;
            foreach (Part q in v.parts) if (q != null) { pf += q.force; pt += q.torque; }
            RlNote("RAILS pack: pending part force " + RlF(pf.magnitude) + " kN, torque " + RlF(pt.magnitude) + " kN m"
                + ", DAP quiet " + RlDapQuiet() + ", DAP cmd (" + RlF(fbCmd[0]) + ", " + RlF(fbCmd[1]) + ", " + RlF(yjCmd) + ")");
            RlNote("RAILS pack: rate of the parts (world) " + RlV(wav) + " rad/s = " + RlF(wav.magnitude * Mathf.Rad2Deg) + " deg/s"
                + ", v.angularVelocity " + RlV(v.angularVelocity) + ", v.angularMomentum " + RlV(v.angularMomentum)
                + ", rates index " + TimeWarp.CurrentRateIndex + " x" + RlF(TimeWarp.CurrentRate)
                + ", attitude (world) " + rlPackRot.ToString("F4"));
        } catch (Exception e) { RlNote("RAILS pack handler: " + e.GetType().Name + ": " + e.Message); }
    }

    internal static void RlOnUnpack(Vessel v)
    {
        try {
            // An unpack with no recorded pack is ignored, and the flag is cleared so each pack
            // pairs with one unpack.
            if (v == null || v != FlightGlobals.ActiveVessel || !rlHavePack) return;
            rlHavePack = false; rlUnpacks++;
            rlTraceN = 14;
            double ut = Planetarium.GetUniversalTime();
            Quaternion rot = v.ReferenceTransform != null ? v.ReferenceTransform.rotation : Quaternion.identity;
            // turned is in degrees, du in UT seconds. Example: 3 deg over 60 s logs a mean of 0.05
            // deg/s; du of 0 logs 0.
            double turned = Quaternion.Angle(rlPackRot, rot), du = ut - rlPackUT;
            // What came off the pack: the turn since the pack, its mean rate, and the rate the parts' rigidbodies now carry.
            Vector3 wav = Vector3.zero; int nb = 0;
            foreach (Part q in v.parts) if (q != null && q.rb != null) { wav += q.rb.angularVelocity; nb++; }
            if (nb > 0) wav /= nb;
            RlNote("RAILS unpack: " + RlF(du) + " s of UT (" + RlF(Time.realtimeSinceStartup - rlPackRT) + " s real), turned "
                + RlF(turned) + " deg = mean " + RlF(du > 0 ? turned / du : 0) + " deg/s, rate now " + RlF(wav.magnitude * Mathf.Rad2Deg)
                + " deg/s " + RlV(wav) + ", v.angularVelocity " + RlV(v.angularVelocity) + ", attitude (world) " + rot.ToString("F4"));
        } catch (Exception e) { RlNote("RAILS unpack handler: " + e.GetType().Name + ": " + e.Message); }
    }

    // The torque that brings the vessel to the rate wn in one frame step, shared over the parts as a rigid
    // acceleration; with apply false it is only measured.
    static bool RlTorque(Vessel v, Vector3 wn, bool apply, bool log, out double errDegS)
    {
        // -1 marks the error as not measured; it is overwritten only once the rigid shares exist.
        errDegS = -1;
        try {
            if (!Pr.Find() || Pr.Plugin() == IntPtr.Zero) { if (log) RlNote("RAILS torque: none (no Principia running: " + Pr.Err + ")"); return false; }
            // The physics step is scaled by warp. Example: a TimeScale of 1 and a fixedDeltaTime
            // of 0.02 give 0.02 s. The negated range test also rejects NaN.
            double dt = Planetarium.TimeScale * Planetarium.fetch.fixedDeltaTime;
            if (!(dt > 1e-4 && dt < 1)) { if (log) RlNote("RAILS torque: none (the frame step " + RlF(dt) + " s is out of range)"); return false; }
            var bodies = new List<RailsCore.PartBody>(); var plist = new List<Part>();
            foreach (Part q in v.parts) {
                Rigidbody r = q != null ? q.rb : null;
                // Parts with no rigidbody or with no positive mass are skipped in both lists, so
                // bodies and plist stay index-aligned.
                if (r == null || r.mass <= 0) continue;
                var pb = new RailsCore.PartBody(); pb.M = r.mass;
                Vector3 com = r.worldCenterOfMass, lv = r.velocity, la = r.angularVelocity; Vector3 ld = r.inertiaTensor;
                for (int i = 0; i < 3; i++) { pb.P[i] = com[i]; pb.V[i] = lv[i]; pb.W[i] = la[i]; }
                Quaternion B = r.rotation * r.inertiaTensorRotation;
                Vector3[] cols = { B * Vector3.right, B * Vector3.up, B * Vector3.forward };
                // Builds the world inertia tensor as the sum of each principal moment times the
                // outer product of its world axis, taken from the body rotation times the
                // principal rotation.
                for (int i = 0; i < 3; i++) for (int a = 0; a < 3; a++) for (int b = 0; b < 3; b++)
                    pb.I[3 * a + b] += ld[i] * cols[i][a] * cols[i][b];
                bodies.Add(pb); plist.Add(q);
            }
            double[] dL, L, btm; double mass;
            if (!RailsCore.MomentumChange(bodies.ToArray(), new[] { (double)wn.x, (double)wn.y, (double)wn.z }, out dL, out L, out btm, out mass))
            { if (log) RlNote("RAILS torque: none (no mass or a bad number)"); return false; }
            double dLm = Math.Sqrt(dL[0]*dL[0] + dL[1]*dL[1] + dL[2]*dL[2]), lm = Math.Sqrt(L[0]*L[0] + L[1]*L[1] + L[2]*L[2]);
            // The torque needed in one step. Example: a dL of 10 over 0.02 s gives 500 kN m.
            double kN = dLm / dt;
            string line = "RAILS torque: L (world) (" + RlF(L[0]) + ", " + RlF(L[1]) + ", " + RlF(L[2]) + ") = " + RlF(lm) + " t m2/s (stock v.angularMomentum "
                + RlF(v.angularMomentum.magnitude) + "), mass " + RlF(mass) + " t, target rate " + RlV(wn) + " rad/s, dL (" + RlF(dL[0]) + ", " + RlF(dL[1]) + ", " + RlF(dL[2])
                + ") = " + RlF(dLm) + ", step " + RlF(dt) + " s -> torque " + RlF(kN) + " kN m";
            double[] got; double[][] tq, frc;
            if (!RailsCore.RigidShares(bodies.ToArray(), dL, dt, out got, out tq, out frc))
            { if (log) RlNote(line + ": REFUSED, no rigid shares (singular inertia or a bad number)"); return false; }
            // got is the rate change the shares produce; its magnitude is turned into deg/s.
            errDegS = Math.Sqrt(got[0]*got[0] + got[1]*got[1] + got[2]*got[2]) * Mathf.Rad2Deg;
            // A measurement returns before the size limits, so it succeeds even for a change too
            // large to apply.
            if (!apply) return true;                  // measured only
            if (dLm < 1e-6) { if (log) RlNote(line + ": nothing to add"); return true; }
            // Changes needing more than 50000 kN m in one step are refused and nothing is applied.
            if (kN > 50000) { if (log) RlNote(line + ": REFUSED, over 50000 kN m"); return false; }
            for (int i = 0; i < plist.Count; i++) {
                // tq and frc follow the order of bodies, which plist matches, so index i is the
                // same part in each.
                plist[i].AddTorque(new Vector3d(tq[i][0], tq[i][1], tq[i][2]));
                plist[i].AddForce(new Vector3d(frc[i][0], frc[i][1], frc[i][2]));
            }
            if (log) RlNote(line + ": rate change " + RlF(errDegS) + " deg/s intended (" + RlV(new Vector3((float)got[0], (float)got[1], (float)got[2])) + " rad/s), on " + plist.Count + " bodies (Part.AddTorque + Part.AddForce, a rigid acceleration)");
            return true;
        } catch (Exception e) { errDegS = -1; if (log) RlNote("RAILS torque: " + e.GetType().Name + ": " + e.Message); return false; }
    }

    // Starts the settle (armed, not HOLD unless allowed, unpacked, Principia running) or stops it.
    static string RlSettle(bool on, bool allowHold = false)
    {
        try {
            // Switching off always returns success, even when no settle was running.
            if (!on) { RlSettleStop("OFF"); return ""; }
            if (!rlArm.On) return "error not armed (RAILSARM first)";
            // HOLD is refused unless the caller passes allowHold.
            if (rlArm.Mode == "HOLD" && !allowHold) return "error HOLD is not settled (the DAP's jets would fight it)";
            Vessel v = FlightGlobals.ActiveVessel; if (v == null) return "error no active vessel";
            if (v.packed) return "error the vessel is packed";
            if (!Pr.Find() || Pr.Plugin() == IntPtr.Zero) return "error no Principia running: " + Pr.Err;
            rlSet.Start(Time.realtimeSinceStartup); rlSettleOn = true;
            RlNote("RAILS settle: start, mode " + rlArm.Mode);
            return "";
        } catch (Exception e) { return "error " + e.GetType().Name + ": " + e.Message; }
    }
    static void RlSettleStop(string why)
    {
        // Doing nothing when no settle is running lets several stop paths call this, while only
        // the first one logs.
        if (!rlSettleOn) return;
        rlSettleOn = false; rlSet.Finish(why);
        RlNote("RAILS settle: " + why + " after " + rlSet.Impulses + " impulses, " + rlSet.Frames + " frames, rate error " + RlF(rlSet.LastErr) + " deg/s");
    }
    // HOLD passes the O2D hold and the vessel's position and orbital velocity at the moment of taking;
    // the other modes pass none.
    static double[] RlTake(Vessel v)
    {
        // Modes other than HOLD pass an empty hold, 0 and no vectors.
        if (rlArm.Mode != "HOLD") return rlArm.Take(Time.realtimeSinceStartup, "", 0, null, null);
        // The position is taken relative to the main body's center.
        Vector3d rv = v.CoMD - v.mainBody.position;
        Vector3d vv = v.obt_velocity;
        return rlArm.Take(Time.realtimeSinceStartup, o2dOn ? o2dC.hold : "", o2dLos,
            new[] { rv.x, rv.y, rv.z }, new[] { vv.x, vv.y, vv.z });
    }

    /// <summary>
    /// Each tick runs the settle step, then the gate release, then the trace, in that order.
    /// </summary>
    internal static void RlSettleTick() { RlSettleStep(); RlGateRelease(); RlTraceStep(); }

    // Whether the DAP is to stay quiet; false if that cannot be told.
    internal static bool RlDapQuiet()
    {
        // Any exception answers false, so the DAP is not kept quiet by mistake.
        try { return RailsCore.DapQuiet(RlRails(), rlSettleOn, rlGate.Pending); }
        catch (Exception) { return false; }
    }

    // Logs the vessel's rates and pending forces for some steps after a warp request or an unpack; nothing is applied.
    static void RlTraceStep()
    {
        // Logging stops once the counter reaches 0, so at most 14 ticks are traced after each
        // trigger.
        if (rlTraceN <= 0) return;
        rlTraceN--;
        try {
            Vessel v = FlightGlobals.ActiveVessel; if (v == null) return;
            Vector3 wav = Vector3.zero; int nb = 0; Vector3d pfs = Vector3d.zero, pts = Vector3d.zero;
            foreach (Part q in v.parts) {
                if (q == null) continue;
                if (q.rb != null) { wav += q.rb.angularVelocity; nb++; }
                pfs += q.force; pts += q.torque;
            }
            if (nb > 0) wav /= nb;
            Vector3 wvs = v.angularVelocity;
            RlNote("RAILS trace: step " + RlF(Planetarium.TimeScale * Planetarium.fetch.fixedDeltaTime) + " s x" + RlF(TimeWarp.CurrentRate)
                + " idx " + TimeWarp.CurrentRateIndex + (v.packed ? " PACKED" : "") + ", parts' rate " + RlF(wav.magnitude * Mathf.Rad2Deg) + " deg/s"
                + ", v.angularVelocity " + RlF(wvs.magnitude * Mathf.Rad2Deg) + " deg/s " + RlV(wvs)
                + ", pending force " + RlF(pfs.magnitude) + " kN torque " + RlF(pts.magnitude) + " kN m"
                + ", DAP quiet " + RlDapQuiet() + " cmd (" + RlF(fbCmd[0]) + ", " + RlF(fbCmd[1]) + ", " + RlF(yjCmd) + ")");
        } catch (Exception e) { RlNote("RAILS trace: " + e.GetType().Name + ": " + e.Message); }
    }
}
}
