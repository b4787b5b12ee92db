using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace TelviRia {
    /// <summary>The stuck-on jets' picture on the ship: a jet lit by hand is set
    /// to its held force, its plume and sound lit after the module's own tick
    /// (a postfix on FixedUpdate), and the plume and sound of a lit jet are not
    /// switched off by the module (prefixes on UpdatePowerFX and on
    /// DeactivateFX / DeactivatePowerFX). The guards can be turned off for a
    /// test.</summary>
    public sealed partial class RcsJets {
        /// <summary>Holds back the module's switch-off of a jet that is lit by
        /// hand this tick.</summary>
        static bool PreUpd(ModuleRCS __instance, bool __0, int __1) { if (__0 || litOwner.Count == 0) return true; try { if (__instance.vessel != null && !__instance.vessel.packed && RcsMap.HoldOff(__0, IsLit(__instance, __1))) { heldOffs++; return false; } } catch { } return true; }

        /// <summary>When a module with jets lit by hand switches all its FX off,
        /// switches off only its other jets.</summary>
        static bool PreDeact(ModuleRCS __instance) { try { if (!LitIdxOf(__instance, out int[] idx) || updFx == null) return true; foreach (int i in RcsMap.OffIdx(__instance.thrusterTransforms == null ? 0 : __instance.thrusterTransforms.Count, idx)) updFx.Invoke(__instance, new object[] { false, i, 0f }); heldOffs++; return false; } catch { return true; } }

        /// <summary>Counts the decisions the guards kept back, for the throttled
        /// RCS report (which runs on the fixed tick, so it needs no clock of its
        /// own).</summary>
        static int repStarts, repHeld;
        /// <summary>
        /// The report window is 5 s of fixed time. A stamp of -1 means no baseline has been taken
        /// yet.
        /// </summary>
        const float RepEvery = 5f; static float repStamp = -1f;
        void Report() {
            float now = UnityEngine.Time.fixedTime;
            // On the first call, or when fixedTime has gone back, only the baseline is taken.
            if (repStamp < 0f || now < repStamp) { repStamp = now; repStarts = audioStarts; repHeld = heldOffs; return; }
            if (now - repStamp < RepEvery) return;
            // Figures are differences since the baseline. For example, audioStarts 120 at the
            // baseline and 135 now reports 15.
            UnityEngine.Debug.Log("[TelviRia] T1248 stuck-on FX: " + (audioStarts - repStarts) + " audio source start(s) (all sounds) and " + (heldOffs - repHeld) + " switch-off(s) held back in " + (now - repStamp).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s; guard " + (fgOk ? "ON" : "OFF " + GuardError));
            repStamp = now; repStarts = audioStarts; repHeld = heldOffs;
        }

        /// <summary>A lit jet's force and the index of its thrusterTransform.</summary>
        private sealed class LitJet { public int Idx; public float Force; }

        /// <summary>The jets fired by hand this pass, keyed by their module, each
        /// with the force the module's own equation chose for it.</summary>
        private readonly Dictionary<ModuleRCS, List<LitJet>> lit = new Dictionary<ModuleRCS, List<LitJet>>();
        /// <summary>
        /// Static and shared by all instances: each module has one owner, and the last LitAdd for
        /// it wins.
        /// </summary>
        private static readonly Dictionary<ModuleRCS, RcsJets> litOwner = new Dictionary<ModuleRCS, RcsJets>();
        /// <summary>
        /// The age limit, in fixed-time seconds, that LitFresh is given against an owner's
        /// litStamp.
        /// </summary>
        private const float LitMaxAge = 0.25f;
        /// <summary>
        /// The try flags are set even when an install fails, so installs are never retried. fxErr
        /// makes the FX failure log appear once.
        /// </summary>
        private static bool lpTried, lpOk; private static bool fxErr;
        /// <summary>
        /// Set in InstallPostfix. Post and PreDeact invoke it, and PreDeact lets the game act while
        /// it is null.
        /// </summary>
        private static System.Reflection.MethodInfo updFx;
        /// <summary>When this thread last opened a pass or lit a jet.</summary>
        private float litStamp;

        /// <summary>Opens a pass: clears the thread's own jets so a jet the order
        /// no longer names keeps the module's normal picture.</summary>
        public void LitBegin() {
            // Iterates over a copy because entries are removed. Only this instance's claims and
            // destroyed modules are dropped.
            foreach (ModuleRCS r in new List<ModuleRCS>(litOwner.Keys))
                if (r == null || litOwner[r] == this) litOwner.Remove(r);
            lit.Clear();
            // Stamped even when no jet follows, so an empty pass is still fresh.
            litStamp = UnityEngine.Time.fixedTime;
        }

        /// <summary>Records one jet fired by hand this pass: its part's RCS module,
        /// its thruster and its force.</summary>
        public void LitAdd(ModuleRCS r, UnityEngine.Transform t, float force) {
            // A force of zero or below, or a transform not in the module's list, is not recorded.
            if (r == null || t == null || r.thrusterTransforms == null || force <= 0f) return;
            int i = r.thrusterTransforms.IndexOf(t);
            if (i < 0) return;
            // If the postfix failed, nothing is recorded, so IsLit stays false and the guards let
            // the game act.
            InstallPostfix(); if (!lpOk) return;
            List<LitJet> g;
            if (!lit.TryGetValue(r, out g)) { g = new List<LitJet>(); lit[r] = g; }
            g.Add(new LitJet { Idx = i, Force = force });
            // Takes the module from any other instance that lit it earlier.
            litOwner[r] = this;
            // Each recorded jet refreshes the pass's age.
            litStamp = UnityEngine.Time.fixedTime;
        }

        /// <summary>Whether this module's thruster is lit by hand this tick.
        /// <see cref="PreUpd"/> reads this; the force is written after the
        /// module's tick, in <see cref="PostFixed"/>.</summary>
        public static bool IsLit(ModuleRCS r, int idx) {
            // Quick exit, because the guards call this on every FX update.
            if (litOwner.Count == 0) return false;
            RcsJets o;
            // An owner whose pass is stale counts as not lit.
            if (r == null || !litOwner.TryGetValue(r, out o) || !RcsMap.LitFresh(UnityEngine.Time.fixedTime, o.litStamp, LitMaxAge)) return false;
            List<LitJet> g;
            if (!o.lit.TryGetValue(r, out g)) return false;
            foreach (LitJet j in g) if (j.Idx == idx) return true;
            return false;
        }

        /// <summary>The postfix's install error, for the RCS report.</summary>
        public static string PostError = "";

        /// <summary>Installs the postfix on the modules' FixedUpdate that sets a
        /// lit jet's force and plume, then the FX guards.</summary>
        private static void InstallPostfix() {
            // The flag is set before the attempt, so a failed install is not retried. PostError
            // keeps the reason.
            if (lpTried) return; lpTried = true;
            try {
                var h = new Harmony("brateno.rcslit");
                HarmonyMethod post = new HarmonyMethod(typeof(RcsJets).GetMethod("PostFixed", BindingFlags.NonPublic | BindingFlags.Static));
                // Looked up before patching. Without it the install aborts, lpOk stays false and
                // no jet is recorded.
                updFx = typeof(ModuleRCS).GetMethod("UpdatePowerFX", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (updFx == null) throw new Exception("no ModuleRCS.UpdatePowerFX");
                int n = 0;
                foreach (Type t in new[] { typeof(ModuleRCS), typeof(ModuleRCSFX) }) {
                    // DeclaredOnly patches each type's own FixedUpdate and skips inherited ones.
                    MethodInfo m = t.GetMethod("FixedUpdate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (m == null) continue; h.Patch(m, postfix: post); n++;
                }
                if (n == 0) throw new Exception("no ModuleRCS.FixedUpdate");
                // The FX guards are installed only after the postfix is in place.
                lpOk = true; InstallFxGuard(h);
                UnityEngine.Debug.Log("[TelviRia] T1244 RCS stuck-on picture: " + n + " FixedUpdate method(s) patched (a stuck-on jet's thrustForces and FX set after the module's tick)");
            } catch (Exception e) {
                PostError = e.GetType().Name + ": " + e.Message; UnityEngine.Debug.Log("[TelviRia] T1244 RCS stuck-on picture not installed: " + PostError + " (a stuck-on jet burns without a plume)");
            }
        }

        /// <summary>After the module's tick: sets each jet lit by hand to its
        /// force and lights its plume.</summary>
        static void PostFixed(ModuleRCS __instance) {
            try {
                RcsJets o;
                if (litOwner.Count > 0 && __instance != null && litOwner.TryGetValue(__instance, out o)) o.Post(__instance);
            } catch { }
        }

        void Post(ModuleRCS r) {
            // Runs only while some module has jets lit by hand, so the report is silent otherwise.
            Report();
            List<LitJet> g;
            // A stale pass, or a module without lit jets, keeps the module's own values.
            if (!RcsMap.LitFresh(UnityEngine.Time.fixedTime, litStamp, LitMaxAge) || !lit.TryGetValue(r, out g)) return;
            if (r.vessel == null || r.vessel.packed || r.thrustForces == null || r.thrusterTransforms == null) return;
            foreach (LitJet j in g) {
                // Indices are checked against the module's current arrays before use.
                if (j.Idx >= r.thrustForces.Length || j.Idx >= r.thrusterTransforms.Count) continue;
                // Written after the module's tick, so it replaces the force the module set for
                // this tick.
                r.thrustForces[j.Idx] = j.Force;
                UnityEngine.Transform t = r.thrusterTransforms[j.Idx];
                // A jet switched off by Hold keeps its force but gets no plume.
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                float power = RcsMap.LitPower(j.Force, r.thrusterPower);
                // The first argument true makes PreUpd let this call through.
                try { updFx.Invoke(r, new object[] { true, j.Idx, power }); }
                catch (Exception e) {
                    // Only the first failure is logged.
                    if (!fxErr) { fxErr = true; UnityEngine.Debug.Log("[BratenoFail] RCS stuck-on jet FX not lit: " + e.GetType().Name + ": " + e.Message); }
                }
            }
        }

        /// <summary>Why the FX guards are off, for the RCS report.</summary>
        public static string GuardError = "";

        /// <summary>Puts the guards on the two places the sound and the plume are
        /// switched off and on each tick. Revertable singly: BRATENO_NO_FXGUARD=1
        /// leaves the game's per tick behaviour, for a test.</summary>
        private static void InstallFxGuard(Harmony h) {
            if (fgTried) return; fgTried = true;
            AudioGuard.Install();
            // With the variable set, fgOk stays false and the report shows the guard as off.
            if (System.Environment.GetEnvironmentVariable("BRATENO_NO_FXGUARD") == "1") { GuardError = "off (BRATENO_NO_FXGUARD=1)"; UnityEngine.Debug.Log("[TelviRia] T1248 stuck-on FX guard OFF by BRATENO_NO_FXGUARD=1"); return; }
            try {
                var pr = new HarmonyMethod(typeof(RcsJets).GetMethod("PreUpd", BindingFlags.NonPublic | BindingFlags.Static));
                var pd = new HarmonyMethod(typeof(RcsJets).GetMethod("PreDeact", BindingFlags.NonPublic | BindingFlags.Static));
                const BindingFlags s = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                int n = 0;
                foreach (Type t in new[] { typeof(ModuleRCS), typeof(ModuleRCSFX) }) {
                    MethodInfo m = t.GetMethod("UpdatePowerFX", s);
                    if (m != null) { h.Patch(m, prefix: pr); n++; }
                    foreach (string f in new[] { "DeactivateFX", "DeactivatePowerFX" }) {
                        m = t.GetMethod(f, s); if (m == null) continue; h.Patch(m, prefix: pd); n++;
                    }
                }
                // Finding none of the FX methods counts as a failure and sets GuardError.
                if (n == 0) throw new Exception("no FX method");
                fgOk = true; UnityEngine.Debug.Log("[TelviRia] T1248 stuck-on FX guard: " + n + " ModuleRCS / ModuleRCSFX FX method(s) patched (a lit jet's plume and sound are no longer switched off and on every tick)");
            } catch (Exception e) { GuardError = e.GetType().Name + ": " + e.Message; UnityEngine.Debug.Log("[TelviRia] T1248 stuck-on FX guard not installed: " + GuardError); }
        }

        static bool fgTried, fgOk;
        static int heldOffs, audioStarts;
        /// <summary>Counts every audio source start, for the report.</summary>
        private static void CountStart() { audioStarts++; }

        /// <summary>True while the call must run under the thread's watch: the
        /// module has jets lit by hand this tick, whose thruster indices are
        /// given. A packed ship, or one with no thread, keeps the game's
        /// picture.</summary>
        static bool LitIdxOf(ModuleRCS r, out int[] idx) { idx = null; if (litOwner.Count == 0 || r == null || r.vessel == null || r.vessel.packed) return false; RcsJets o; List<LitJet> g; if (!litOwner.TryGetValue(r, out o) || !RcsMap.LitFresh(UnityEngine.Time.fixedTime, o.litStamp, LitMaxAge) || !o.lit.TryGetValue(r, out g) || g.Count == 0) return false; idx = new int[g.Count]; for (int k = 0; k < idx.Length; k++) idx[k] = g[k].Idx; return true; }
    }
}
