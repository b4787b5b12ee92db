/*
 * Each physics tick adds the active vessel's summed RCS jet acceleration, times the tick length,
 * into the static Sum, and counts the tick. The running vector resets on a vessel switch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// Sums the delta-v the active vessel's RCS jets deliver, tick by tick,
    /// restarting whenever the active vessel changes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RcsDv : MonoBehaviour
    {
        internal static Vector3d Sum;
        internal static int      Ticks;
        static Vessel sumVessel;
        void FixedUpdate()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // Packed ticks leave Sum and Ticks untouched.
            if (v == null || v.packed) return;
            // a new active vessel restarts the sum
            if (v != sumVessel)
            {
                sumVessel = v;
                Sum = Vector3d.zero;
                Ticks = 0;
            }
            double mass = v.totalMass;
            // A non-positive mass skips the tick after any reset, without counting it.
            if (mass <= 0d) return;

            Vector3d a = Vector3d.zero;
            List<ModuleRCS> mods = v.FindPartModulesImplementing<ModuleRCS>();
            for (int k = 0; k < mods.Count; ++k)
            {
                ModuleRCS m = mods[k];
                if (m == null || !m.moduleIsEnabled || m.isJustForShow ||
                    m.thrustForces == null || m.thrusterTransforms == null) continue;
                // The shorter of the two arrays bounds the loop, so neither is indexed past its
                // end.
                int n = Mathf.Min(m.thrustForces.Length, m.thrusterTransforms.Count);
                for (int i = 0; i < n; ++i)
                {
                    float F = m.thrustForces[i];
                    Transform t = m.thrusterTransforms[i];
                    if (F <= 0f || t == null || RcsJets.IsLit(m, i)) continue;
                    // The jet's force points against its chosen axis, so the thrust vector is
                    // subtracted.
                    a -= (Vector3d)((m.useZaxis ? t.forward : t.up) * F);
                }
            }
            // The summed force over mass is an acceleration, and times the tick it is this tick's
            // delta-v. For example, a force of 1000 with a mass of 10 over 0.02 s adds 2.
            Sum += a * ((double)TimeWarp.fixedDeltaTime / mass);
            Ticks++;
        }
    }
}
