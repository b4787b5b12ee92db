// Stand-in for the KSPAdvancedFlyByWire mod's flight-scene part: one flight manager, whose
// fly-by-wire pass it keeps hooked on the active vessel.
using UnityEngine;

namespace KSPAdvancedFlyByWire
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class FlyByWireHost : MonoBehaviour
    {
        readonly FlightManager fm = new FlightManager();
        Vessel ves;

        void FixedUpdate()
        {
            if (ves == FlightGlobals.ActiveVessel) return;
            if (ves != null) ves.OnFlyByWire -= fm.OnFlyByWire;
            ves = FlightGlobals.ActiveVessel;
            if (ves != null) ves.OnFlyByWire += fm.OnFlyByWire;
        }

        void OnDestroy()
        {
            if (ves != null) ves.OnFlyByWire -= fm.OnFlyByWire;
        }
    }
}
