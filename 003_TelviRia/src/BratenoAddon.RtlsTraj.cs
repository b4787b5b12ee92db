/*
 * Holds the pilot's rails time-warp requests while a HOLD-armed vessel settles its spin, sets a
 * target spin on every part body, and registers kOS suffixes for RCS maps, reaction wheels, screen
 * data, sounds, background trajectory jobs and HUD widgets. RlGatePatch installs a Harmony prefix
 * on TimeWarp.SetRate once. RlGatePrefix then parks a request in rlGate and starts a settle
 * through RlSettle. RlSettleStep advances rlSet with measured torque and impulses. RlGateRelease
 * replays the parked request once rlGate reports it due. These steps share the static rlGate,
 * rlArm, rlSet, rlSettleOn, rlGateBypass and rlLog state.
 */
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Suffixed;
using kOS.Suffixed.PartModuleField;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviRia
{
    public partial class BratenoAddon : kOS.Suffixed.Addon
    {
        /// <summary>
        /// Static, so one sound owner serves every instance of this addon; it is created lazily by
        /// SndOwner.
        /// </summary>
        static BratenoSndOwner sndOwn;
        TdHost tdHost;
        RtHost rtHost;
        TjHost tjHost;

        /// <summary>
        /// Returns false when the warp request is held, and true to let SetRate run. Any exception
        /// lets the warp through, so a fault here never blocks warping.
        /// </summary>
        internal static bool RlGatePrefix(int rateIndex, bool instant, bool post)
        {
            try
            {
                // Set only while RlGateRelease replays a held request, so that replay passes
                // straight through instead of being held again.
                if (rlGateBypass) return true;
                // A request for index 0 or below drops out of warp. It always passes, and any
                // parked request and running settle are abandoned.
                if (rateIndex <= 0)
                {
                    if (rlGate.Pending) { rlGate.Cancel(); RlSettleStop("CANCELLED"); RlNote("RAILS warp request cancelled while held"); }
                    return true;
                }
                // While a request is already parked, a newer one replaces its index and flags and
                // restarts the hold time rather than starting a second settle.
                if (rlGate.Pending)
                {
                    rlGate.Hold(rateIndex, instant, post, Time.realtimeSinceStartup);
                    return false;
                }
                Vessel v = FlightGlobals.ActiveVessel;
                if (!rlArm.On || v == null || v.packed) return true;
                bool want = RailsCore.WarpGate.Wants(rlArm.Mode == "HOLD", rlArm.Mode == "HOLD" && RlTake(v) != null,
                    TimeWarp.WarpMode == TimeWarp.Modes.HIGH, TimeWarp.CurrentRateIndex, rateIndex);
                if (!want) return true;
                // An empty string means the settle started. Any other text is the reason it could
                // not, and the warp is then allowed.
                string why = RlSettle(true, true);
                if (why != "") { RlNote("RAILS hold settle not run: " + why + " (the warp goes on)"); return true; }
                rlGate.Hold(rateIndex, instant, post, Time.realtimeSinceStartup);
                RlNote("RAILS warp request (index " + rateIndex + ") held for the settle to the hold's rate");
                return false;
            }
            catch (Exception e) { RlNote("RAILS warp gate: " + e.GetType().Name + ": " + e.Message); return true; }
        }
        private static void RlGateRelease()
        {
            // The cheap Pending check comes first, so the try block only runs when a request is
            // parked.
            if (!rlGate.Pending) return;
            try
            {
                if (!rlGate.Due(rlSettleOn, Time.realtimeSinceStartup)) return;
                // The parked values are read before Cancel so they are still at hand when SetRate
                // is replayed.
                int index = rlGate.Index;
                bool instant = rlGate.Instant;
                bool post = rlGate.Post;
                rlGate.Cancel();
                RlSettleStop("RELEASED AT THE GATE LIMIT");
                // The finally clears the bypass even if SetRate throws, so later pilot requests
                // are gated again.
                rlGateBypass = true; rlTraceN = 14;
                try { TimeWarp.SetRate(index, instant, post); }
                finally { rlGateBypass = false; }
                RlNote("RAILS warp request (index " + index + ") released after the settle (" + rlSet.Why + ", rate error " + RlF(rlSet.LastErr) + " deg/s)");
            }
            catch (Exception e) { rlGate.Cancel(); RlNote("RAILS gate release: " + e.GetType().Name + ": " + e.Message); }
        }
        internal static void RlGateReset()
        {
            rlGate.Cancel();
            rlGateBypass = false;
        }
        internal static void RlGatePatch()
        {
            // The flag is set before the attempt, so a failed patch is not retried and the gate
            // simply stays inactive.
            if (rlGateTried) return;
            rlGateTried = true;
            try
            {
                var og = typeof(TimeWarp).GetMethod("SetRate",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                var pre = typeof(RlGateHook).GetMethod("Prefix",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (og == null || pre == null) throw new Exception("SetRate or the prefix not found");
                new HarmonyLib.Harmony("brateno.railsgate").Patch(og, new HarmonyLib.HarmonyMethod(pre));
                RlNote("RAILS gate: TimeWarp.SetRate patched (a pilot's rails warp under a HOLD arm waits for the settle)");
            }
            catch (Exception e)
            {
                RlNote("RAILS gate not patched (the pilot's warp is not held): " + e.GetType().Name + ": " + e.Message);
            }
        }
        /// <summary>
        /// Each call does one settle step. It ends the settle with a reason once the vessel is
        /// packed or gone, the arm yields no target rate, or the torque cannot be measured.
        /// </summary>
        private static void RlSettleStep()
        {
            if (!rlSettleOn) return;
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                if (v == null || v.packed) { RlSettleStop("PACKED"); return; }
                double[] d = RlTake(v);
                if (d == null) { RlSettleStop("DISARMED"); return; }
                Vector3 rate = new Vector3((float)d[0], (float)d[1], (float)d[2]);
                double tq;
                if (!RlTorque(v, rate, false, false, out tq)) { RlSettleStop("NO MEASURE"); return; }
                // Step returns a positive value to ask for an impulse, a negative value when the
                // settle has finished, and zero to wait.
                int act = rlSet.Step(tq, Time.realtimeSinceStartup);
                if (act > 0)
                {
                    double m;
                    RlTorque(v, rate, true, true, out m);
                }
                else if (act < 0)
                {
                    rlSettleOn = false;
                    RlNote("RAILS settle: " + rlSet.Why + " after " + rlSet.Impulses + " impulses, " + rlSet.Frames
                        + " frames, rate error " + RlF(rlSet.LastErr) + " deg/s");
                }
            }
            catch (Exception e) { rlSettleOn = false; RlNote("RAILS settle handler: " + e.GetType().Name + ": " + e.Message); }
        }
        /// <summary>
        /// Sets the vessel's spin to the arm's pending target. In HOLD mode the hold string and the
        /// position and velocity relative to the main body are handed to rlArm.Take. The request is
        /// only noted, and nothing changes, if the vessel is missing or packed, or if no target
        /// comes back.
        /// </summary>
        private static void RlApply(string where)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) { RlNote("RAILS set (" + where + "): no active vessel"); return; }
            if (v.packed) { RlNote("RAILS set (" + where + "): already packed, the parts' bodies are not ours"); return; }
            double[] rPos = null;
            double[] rVel = null;
            string holdStr = "";
            int holdLos = 0;
            if (rlArm.Mode == "HOLD")
            {
                holdStr = o2dOn ? o2dC.hold : "";
                holdLos = o2dLos;
                Vector3d rp = v.CoMD - v.mainBody.position;
                Vector3d rv = v.obt_velocity;
                rPos = new double[]{rp.x, rp.y, rp.z};
                rVel = new double[]{rv.x, rv.y, rv.z};
            }
            double[] pend = rlArm.Take(Time.realtimeSinceStartup, holdStr, holdLos, rPos, rVel);
            if (pend == null)
            {
                RlNote("RAILS set (" + where + "): nothing to set (" + (rlArm.On ? "the hold " + (holdStr == "" ? "is off" : holdStr) + " gives none" : "the arm lapsed") + ")");
                return;
            }
            Vector3 want = new Vector3((float)pend[0], (float)pend[1], (float)pend[2]);
            // Only the caller labelled "warp request" also applies a torque impulse before the
            // bodies are set directly.
            if (where == "warp request")
            {
                double tq;
                RlTorque(v, want, true, true, out tq);
            }
            Vector3 com = v.CoMD;
            Vector3 sum = Vector3.zero;
            int n = 0;
            // The current spin is the plain mean of the part bodies' angular velocities, and it is
            // not mass-weighted.
            foreach (Part p in v.parts)
            {
                if (p != null && p.rb != null) { sum += p.rb.angularVelocity; n++; }
            }
            // Returning here also keeps the division below from running with zero parts.
            if (n == 0) { RlNote("RAILS set (" + where + "): no part bodies"); return; }
            sum /= n;
            // Each body gains the linear velocity w × r for its offset r from the centre of mass,
            // so the parts turn together as one rigid body. For example, w = (0,0,0.1) rad/s and r
            // = (2,0,0) m add (0,0.2,0) m/s.
            Vector3 w = want - sum;
            foreach (Part p in v.parts)
            {
                Rigidbody rb = p != null ? p.rb : null;
                if (rb == null) continue;
                rb.velocity += Vector3.Cross(w, rb.worldCenterOfMass - com);
                rb.angularVelocity = want;
            }
            // Counted only when the bodies were actually set.
            rlArm.Sets++;
            RlNote("RAILS set (" + where + ", " + rlArm.Mode + (holdStr != "" ? " " + holdStr : "") + "): " + RlV(sum) + " rad/s ("
                + RlF(sum.magnitude * Mathf.Rad2Deg) + " deg/s) -> " + RlV(want) + " rad/s ("
                + RlF(want.magnitude * Mathf.Rad2Deg) + " deg/s) on " + n + " parts");
        }
        private static Lexicon RlInfo()
        {
            KLex L = new KLex();
            L["armed"] = rlArm.On;
            L["mode"] = rlArm.Mode;
            L["sets"] = rlArm.Sets;
            L["packs"] = rlPacks;
            L["unpacks"] = rlUnpacks;
            L["settling"] = rlSettleOn;
            L["settleErr"] = rlSet.LastErr;
            L["settleImpulses"] = rlSet.Impulses;
            List<object> lg = new List<object>();
            // Draining the log means each call returns only the entries noted since the previous
            // call.
            foreach (string s in rlLog) lg.Add(s);
            rlLog.Clear();
            L["log"] = lg;
            return (Lexicon)PadKos.To(L);
        }
        private void RegisterRcsMap()
        {
            AddSuffix("RCSPOD", new Suffix<ListValue>(RcsPod));
            AddSuffix("RCSJETS", new Suffix<ListValue>(RcsJetList));
            AddSuffix("PAYLOADRCS", new Suffix<ListValue>(PayloadRcsList));
        }
        private ListValue RcsPod()
        {
            ListValue LV = new ListValue();
            try
            {
                FailVessel fv = FailMod();
                if (fv == null || shared == null || shared.Vessel == null) return LV;
                int[] c = fv.Enforcer.Rcs.Counts(shared.Vessel);
                // Returns an empty list when the even-indexed counts sum to zero.
                if (c[0] + c[2] + c[4] == 0) return LV;
                string axc = "FLR";
                // Builds three rows of [letter, c[2j], c[2j+1]]. For j = 1 that is "L" with c[2]
                // and c[3].
                for (int j = 0; j < 3; j++)
                {
                    ListValue e = new ListValue();
                    e.Add(new StringValue(axc.Substring(j, 1)));
                    e.Add(ScalarValue.Create(c[2 * j]));
                    e.Add(ScalarValue.Create(c[2 * j + 1]));
                    LV.Add(e);
                }
            }
            catch (Exception) { }
            return LV;
        }
        private ListValue PayloadRcsList()
        {
            ListValue LV = new ListValue();
            int n = 0;
            string nm = "";
            try
            {
                FailVessel fv = FailMod();
                if (fv != null && shared != null && shared.Vessel != null)
                {
                    n = fv.Payload.Count;
                    nm = fv.Payload.Names;
                }
            }
            catch (Exception) { }
            // Always returns two elements, even on failure: 0 and an empty string.
            LV.Add(ScalarValue.Create(n));
            LV.Add(new StringValue(nm));
            return LV;
        }
        private ListValue RcsJetList()
        {
            ListValue LV = new ListValue();
            try
            {
                FailVessel fv = FailMod();
                if (fv == null || shared == null || shared.Vessel == null) return LV;
                // Each jet becomes one space-separated string. The invariant culture keeps the
                // number format the same whatever the game's locale.
                foreach (RcsJets.Jet j in fv.Enforcer.Rcs.Map(shared.Vessel))
                {
                    LV.Add(new StringValue(j.Name + " " + j.Pod + " "
                        + j.Man.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + j.Dir
                        + " " + j.Part.flightID.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " " + j.ModIdx.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " " + j.JetIdx.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            catch (Exception) { }
            return LV;
        }
        private void RegisterRtls()
        {
            // The lambdas convert between kOS Vector values and Vector3d for the registered
            // suffixes.
            rtHost = RtReg.Register(shared.Cpu, (n, s) => AddSuffix(n, s),
                o => ((Vector)o).ToVector3D(),
                v => new Vector(v), null);
        }
        private void RegisterRw()
        {
            AddSuffix("RWHEELS", new OneArgsSuffix<ScalarValue, BooleanValue>(on => ScalarValue.Create(RwSet(shared.Vessel, on.Value))));
        }
        /// <summary>
        /// Counts only wheels whose state actually changed. Wheels already in the requested state,
        /// or in any state other than Active or Disabled, are left alone. A null vessel returns 0.
        /// </summary>
        private static int RwSet(Vessel v, bool on)
        {
            if (v == null) return 0;
            int n = 0;
            foreach (Part p in v.parts)
            {
                foreach (PartModule m in p.Modules)
                {
                    ModuleReactionWheel rw = m as ModuleReactionWheel;
                    if (rw == null) continue;
                    if (on && rw.State == ModuleReactionWheel.WheelState.Disabled)
                    {
                        rw.State = ModuleReactionWheel.WheelState.Active;
                        n++;
                    }
                    else if (!on && rw.State == ModuleReactionWheel.WheelState.Active)
                    {
                        rw.State = ModuleReactionWheel.WheelState.Disabled;
                        n++;
                    }
                }
            }
            return n;
        }
        private void RegisterScreen()
        {
            AddSuffix("SCREEN", new Suffix<ListValue>(ScreenInfo));
        }
        /// <summary>
        /// Returns [width, height, fullscreen as 1 or 0, UI scale]. Each read is guarded on its
        /// own, so a failure reports 0 in place of that value.
        /// </summary>
        private static ListValue ScreenInfo()
        {
            double w = 0, h = 0, fs = 0, sc = 0;
            try { w = Screen.width; h = Screen.height; fs = Screen.fullScreen ? 1.0 : 0.0; }
            catch (Exception) { w = 0; h = 0; fs = 0; }
            try { sc = GameSettings.UI_SCALE; } catch (Exception) { sc = 0; }
            ListValue LV = new ListValue();
            LV.Add(ScalarValue.Create(w));
            LV.Add(ScalarValue.Create(h));
            LV.Add(ScalarValue.Create(fs));
            LV.Add(ScalarValue.Create(sc));
            return LV;
        }
        private BratenoSndOwner SndOwner()
        {
            // The owner is bound to the CPU of the first instance that succeeds. A failed creation
            // leaves it null, so the next call tries again.
            if (sndOwn != null) return sndOwn;
            try
            {
                if (shared != null && shared.Cpu != null)
                    sndOwn = new BratenoSndOwner(shared.Cpu, () => BratenoSnd.StopOwned(sndOwn));
            }
            catch (Exception) { sndOwn = null; }
            return sndOwn;
        }
        private void RegisterSnd()
        {
            AddSuffix("SNDPLAY", new TwoArgsSuffix<BooleanValue, StringValue, BooleanValue>((n, lp) =>
                new BooleanValue(BratenoSnd.Play(n == null ? "" : n.ToString(), lp != null && (bool)lp, SndOwner()))));
            AddSuffix("SNDSTOP", new OneArgsSuffix<BooleanValue, StringValue>(n =>
                new BooleanValue(BratenoSnd.Stop(n == null ? null : n.ToString()))));
            AddSuffix("SNDVOL", new OneArgsSuffix<BooleanValue, ScalarValue>(v =>
            {
                BratenoSnd.SetLevel((float)v.GetDoubleValue());
                return BooleanValue.True;
            }));
        }
        private void RegisterTd()
        {
            tdHost = TdReg.Register(shared.Cpu, (n, s) => AddSuffix(n, s), null);
        }
        private void RegisterTj()
        {
            tjHost = TjReg.Register(shared.Cpu, (n, s) => AddSuffix(n, s), null);
        }
        private void RegisterTraj()
        {
            AddSuffix("TJBG", new ThreeArgsSuffix<TjBgHandle, StringValue, StringValue, StringValue>(TjBgStart));
            AddSuffix("TJBGFAM", new TwoArgsSuffix<TjBgHandle, ListValue, Lexicon>(TjBgFamStart));
        }
        private TjBgHandle TjBgStart(StringValue fam, StringValue side, StringValue tpl)
        {
            return TjBgKos.Start(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, fam, side, tpl);
        }
        private TjBgHandle TjBgFamStart(ListValue members, Lexicon opts)
        {
            return TjBgKos.StartFam(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, members, opts);
        }
        private void RegisterWApply()
        {
            // The hook throws for anything that is not a kOS widget, naming the type it got.
            WApply.ShowHook = (w, on) =>
            {
                kOS.Suffixed.Widget.Widget m = w as kOS.Suffixed.Widget.Widget;
                if (m == null) throw new Exception("a " + (w == null ? "null" : w.GetType().Name) + ", not a widget");
                if (on) m.Show(); else m.Hide();
            };
            AddSuffix("TDHIDE", new OneArgsSuffix<StringValue, StringValue>(b =>
            {
                // A non-empty string turns hiding on with that text as the blank; null or an empty
                // string turns it off.
                WApply.Blank = b == null ? "" : b.ToString();
                WApply.Hide = WApply.Blank.Length != 0;
                return new StringValue("");
            }));
            AddSuffix("HDAPPLY", new TwoArgsSuffix<StringValue, ListValue, StringValue>((rr, clr) =>
            {
                // Errors come back as text beginning with "error HDAPPLY:" rather than being
                // thrown into the script.
                try
                {
                    // The first argument must hold at least four entries.
                    if (rr == null || rr.Count < 4) return new StringValue("error HDAPPLY: not the 4 lists of HUDRENDER");
                    WApply.Hud(rr, clr == null ? "" : clr.ToString());
                    return new StringValue("");
                }
                catch (Exception e) { return new StringValue("error HDAPPLY: " + e.GetType().Name + ": " + e.Message); }
            }));
        }

        internal static double YjPilotYaw { get { return yjPilot; } }
    }
}
