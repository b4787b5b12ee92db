using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace TelviRia {
    /// <summary>The duty cap's switching of the jets: a prefix on the modules'
    /// FixedUpdate switches each capped jet on or off at the start of the
    /// module's tick, as <see cref="Hold"/> decided for it.</summary>
    public sealed partial class RcsJets {
        /// <summary>
        /// Hold reads pfOk. While it is false, Hold switches capped jets off itself on skipped
        /// steps.
        /// </summary>
        private static bool pfTried, pfOk;

        /// <summary>This tick's switch decision, read once per jet by the tick's
        /// prefix: true keeps the jet, false switches it off for the tick, and
        /// a jet missing from it is left alone.</summary>
        private readonly Dictionary<UnityEngine.Transform, bool> duty = new Dictionary<UnityEngine.Transform, bool>();

        /// <summary>The modules whose prefix this instance's duty decisions
        /// drive.</summary>
        private static readonly Dictionary<ModuleRCS, RcsJets> owner = new Dictionary<ModuleRCS, RcsJets>();

        /// <summary>The duty prefix's install error, for the RCS report.</summary>
        public static string PreError = "";

        /// <summary>Installs, once, the prefix on the modules' FixedUpdate that
        /// switches the capped jets.</summary>
        private static void InstallPrefix() {
            // Tried once, and a failure is not retried. PreError keeps the reason.
            if (pfTried) return; pfTried = true;
            try {
                var h = new Harmony("brateno.rcsduty");
                HarmonyMethod pre = new HarmonyMethod(typeof(RcsJets).GetMethod("PreFixed", BindingFlags.NonPublic | BindingFlags.Static));
                int n = 0;
                foreach (Type t in new[] { typeof(ModuleRCS), typeof(ModuleRCSFX) }) {
                    MethodInfo m = t.GetMethod("FixedUpdate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (m == null) continue; h.Patch(m, prefix: pre); n++;
                }
                if (n == 0) throw new Exception("no ModuleRCS.FixedUpdate");
                pfOk = true;
                UnityEngine.Debug.Log("[TelviRia] T927 RCS duty prefix: " + n + " FixedUpdate method(s) patched (THRUST LOW switched at the start of the module's tick)");
            } catch (Exception e) {
                PreError = e.GetType().Name + ": " + e.Message; UnityEngine.Debug.Log("[TelviRia] T927 RCS duty prefix not installed: " + PreError + " (THRUST LOW by the old Hold switch, no plume)");
            }
        }

        static void PreFixed(ModuleRCS __instance) {
            try {
                RcsJets o;
                // Only modules claimed by some Hold are switched. Others run their tick untouched.
                if (__instance != null && owner.TryGetValue(__instance, out o)) o.Pre(__instance);
            } catch { }
        }

        /// <summary>Switches the module's capped jets as this tick's decision
        /// says.</summary>
        private void Pre(ModuleRCS r) {
            List<UnityEngine.Transform> trs = Full(r);
            if (trs == null) return;
            for (int i = 0; i < trs.Count; i++) {
                UnityEngine.Transform t = trs[i];
                bool go;
                // Jets without a decision this tick are left as they are.
                if (t == null || !duty.TryGetValue(t, out go)) continue;
                UnityEngine.GameObject g = t.gameObject;
                // DutyDecide returns 1 to switch the jet off, 2 to switch it back on, and anything
                // else leaves it.
                int act = RcsMap.DutyDecide(go, g.activeSelf, deact.Contains(t));
                // The plume and effect are zeroed before the object is deactivated.
                if (act == 1) { FxOff(r, i); g.SetActive(false); deact.Add(t); }
                else if (act == 2) { deact.Remove(t); g.SetActive(true); }
            }
        }

        /// <summary>Zeroes one jet's running effect and its plume.</summary>
        private static void FxOff(ModuleRCS r, int idx) {
            try {
                var fx = r as ModuleRCSFX;
                // The effect is zeroed by name only on a ModuleRCSFX that has a running effect
                // name.
                if (fx != null && r.part != null && !string.IsNullOrEmpty(fx.runningEffectName)) r.part.Effect(fx.runningEffectName, 0f, idx);
                if (r.thrusterFX != null && idx >= 0 && idx < r.thrusterFX.Count && r.thrusterFX[idx] != null) {
                    r.thrusterFX[idx].setActive(false);
                    r.thrusterFX[idx].Power = 0f;
                }
            } catch (Exception e) {
                // Logged on every failure. The jet is still switched off after it.
                UnityEngine.Debug.Log("[BratenoFail] RCS jet FX not zeroed: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
