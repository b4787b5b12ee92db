/*
 * Once the main menu loads, this copies the authored preDeployedDiameter and deployedDiameter from
 * each part config's RealChuteFAR module flagged sockKeepDiameters onto the prefab module's fields
 * by reflection. Start re-runs Apply once a frame for 60 frames, so values changed in between are
 * set again. Num accepts only positive, parseable config numbers, and Say logs each change. The
 * logged flag is shared by ref across all passes, so the final pass logs one status line only when
 * nothing was logged before.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SockRealAero
{
    // Puts the authored chute diameters of parts whose RealChuteFAR module is marked
    // sockKeepDiameters back onto the part prefab.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class SockFarChute : MonoBehaviour
    {
        private const int FRAMES = 60;     // frames to apply over

        private IEnumerator Start()
        {
            bool logged = false;
            for (int i = 0; i < FRAMES; i++)
            {
                yield return null;
                // This is true only on the final pass, and only if no earlier pass logged, so an
                // unchanged setup still gets one status line at the end.
                bool last = (i == FRAMES - 1 && !logged);
                Apply(last, ref logged);
            }
        }

        private static void Apply(bool last, ref bool logged)
        {
            foreach (AvailablePart ap in PartLoader.LoadedPartsList)
            {
                if (ap == null || ap.partPrefab == null || ap.partConfig == null) continue;
                foreach (ConfigNode mod in ap.partConfig.GetNodes("MODULE"))
                {
                    if (mod.GetValue("name") != "RealChuteFAR") continue;
                    bool keep = false;
                    // A missing flag becomes "" and fails the parse, so missing, unparsable or
                    // false all skip the module.
                    if (!bool.TryParse(mod.GetValue("sockKeepDiameters") ?? "", out keep) || !keep) continue;
                    float pre, dep;
                    // Both diameters must parse and be positive, otherwise the prefab keeps FAR's
                    // sizes.
                    if (!Num(mod, "preDeployedDiameter", out pre) || !Num(mod, "deployedDiameter", out dep)) continue;

                    PartModule pm = ap.partPrefab.Modules["RealChuteFAR"];
                    if (pm == null) continue;
                    // GetField without binding flags finds only public fields, so a non-public
                    // field counts as missing here.
                    FieldInfo fPre = pm.GetType().GetField("preDeployedDiameter");
                    FieldInfo fDep = pm.GetType().GetField("deployedDiameter");
                    if (fPre == null || fDep == null)
                    {
                        if (last && !logged)
                        {
                            Debug.Log("[SockFarChute] " + ap.name + ": RealChuteFAR has no diameter fields, FAR's sizes kept");
                            logged = true;
                        }
                        continue;
                    }

                    // The unboxing casts require float fields; any other field type throws
                    // InvalidCastException.
                    float oldPre = (float)fPre.GetValue(pm);
                    float oldDep = (float)fDep.GetValue(pm);
                    if (oldPre == pre && oldDep == dep)
                    {       // already at the authored sizes
                        // On the last pass, an unchanged module logs once with old and new sizes
                        // equal.
                        if (last && !logged) { Say(ap, oldPre, oldDep, pre, dep); logged = true; }
                        continue;
                    }
                    fPre.SetValue(pm, pre);
                    fDep.SetValue(pm, dep);
                    // refresh the part's module info text
                    if (ap.moduleInfos != null)
                        foreach (AvailablePart.ModuleInfo mi in ap.moduleInfos)
                            if (mi.moduleName == "RealChute")
                                mi.info = pm.GetInfo();
                    // Every actual change is logged, whatever the pass, and marks logged so the
                    // last pass adds no second status line.
                    Say(ap, oldPre, oldDep, pre, dep);
                    logged = true;
                }
            }
        }

        private static bool Num(ConfigNode n, string key, out float v)
        {
            // Invariant culture makes "2.4" parse the same in any locale. Zero, negative, missing
            // or bad text all give false, so "0" is rejected and "2.4" gives v = 2.4.
            return float.TryParse(n.GetValue(key) ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0f;
        }

        private static void Say(AvailablePart ap, float pre0, float dep0, float pre, float dep)
        {
            // New sizes come first and old ones in brackets, each to two decimals, e.g. "1.25 m
            // ... 3.50 m (FAR's calculator had 0.80 / 2.00)".
            Debug.Log("[SockFarChute] " + ap.name + ": preDeployedDiameter "
                    + pre.ToString("0.00", CultureInfo.InvariantCulture) + " m, deployedDiameter "
                    + dep.ToString("0.00", CultureInfo.InvariantCulture) + " m (FAR's calculator had "
                    + pre0.ToString("0.00", CultureInfo.InvariantCulture) + " / "
                    + dep0.ToString("0.00", CultureInfo.InvariantCulture) + ")");
        }
    }
}
