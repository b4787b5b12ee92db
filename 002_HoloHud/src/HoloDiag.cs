/*
 * Runs once at start-up. It first forces every type in the assembly to load and logs each loader
 * exception, then resolves HoloAddon. If that succeeds, it looks up AddonManager's static
 * RegisterMethod by reflection, public or not, and calls it with a "HOLO" attribute and that type.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace HoloHud
{
    // Logs type-load failures and registers HOLO with kOS directly, since an
    // exception thrown during addon start-up is otherwise lost.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class HoloDiag : MonoBehaviour
    {
        void Awake()
        {
            // The outer catch logs any failure, including one from Invoke, so nothing escapes
            // Awake.
            try
            {
                try
                {
                    // GetTypes throws ReflectionTypeLoadException when any type fails to load, and
                    // its LoaderExceptions list each cause.
                    var ts = typeof(HoloDiag).Assembly.GetTypes();
                    Debug.Log("[HoloHud] " + ts.Length + " types load");
                }
                catch (ReflectionTypeLoadException e)
                {
                    foreach (var x in e.LoaderExceptions)
                        Debug.LogError("[HoloHud] type load: " + x);
                }
                Type tp = null;
                try { tp = typeof(HoloAddon); Debug.Log("[HoloHud] HoloAddon type ok: " + tp.FullName); }
                catch (Exception e) { Debug.LogError("[HoloHud] HoloAddon type failed: " + e); }
                // Registration is skipped if the HoloAddon type could not be resolved.
                if (tp == null) return;
                var rm = typeof(kOS.AddOns.AddonManager).GetMethod("RegisterMethod",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // If kOS has no such method, the failure is logged and registration is skipped.
                if (rm == null) { Debug.LogError("[HoloHud] kOS has no AddonManager.RegisterMethod"); return; }
                rm.Invoke(null, new object[] { new kOS.AddOns.kOSAddonAttribute("HOLO"), tp });
                Debug.Log("[HoloHud] registered HOLO with kOS");
            }
            catch (Exception e) { Debug.LogError("[HoloHud] diag: " + e); }
        }
    }
}
