using System;
using System.Reflection;
using kOS.AddOns;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// Loads every type of this assembly and logs any type that fails to load.
    /// Then it registers the BRATENO addon with kOS through AddonManager.RegisterMethod.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]  // run once, as early as you can
    public class BratenoDiag : MonoBehaviour
    {
        void Awake()
        {
            try
            {
                try
                {
                    Type[] ts = typeof(BratenoDiag).Assembly.GetTypes();  // forces this mod's dll to load
                    Debug.Log("[TelviRia] " + ts.Length + " types load");
                }
                catch (ReflectionTypeLoadException rle)
                {
                    // GetTypes throws when any type of the assembly fails to load. Each loader
                    // error is logged, and registration is still tried.
                    foreach (Exception e in rle.LoaderExceptions)
                        Debug.LogError("[TelviRia] type load: " + e);
                }

                Type t = null;

                try
                {
                    t = typeof(BratenoAddon);
                    Debug.Log("[TelviRia] BratenoAddon type ok: " + t.FullName);
                }
                catch (Exception e)
                {
                    Debug.LogError("[TelviRia] BratenoAddon type failed: " + e);
                }

                // t stays null only when the typeof above threw. Registering a null type is never
                // attempted.
                if (t == null)
                    return;

                // RegisterMethod is looked up by reflection, public or not. A kOS without it is
                // logged and skipped rather than failing the load.
                MethodInfo m = typeof(AddonManager).GetMethod("RegisterMethod",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (m == null)
                {
                    Debug.LogError("[TelviRia] kOS has no AddonManager.RegisterMethod");
                    return;
                }

                // The method is static, so there is no target. The arguments are the addon
                // attribute and the addon type.
                m.Invoke(null, new object[] { new kOSAddonAttribute("BRATENO"), t });
                Debug.Log("[TelviRia] registered BRATENO with kOS");
            }
            catch (Exception e)
            {
                // Nothing escapes Awake. Every failure ends up in the log.
                Debug.LogError("[TelviRia] diag: " + e);
            }
        }
    }
}
