// Stand-in for the Principia mod's adapter, as TelviRia's flight-plan reader reaches it by
// reflection: the live behaviour in flight, its handle to the running plugin (plugin_, zero
// while none runs) and the plotting frame it displays (plotting_frame_selector_). The frame
// starts centred on the active vessel's main body (else the first body), non-rotating; a test may change it.
using System;
using UnityEngine;

namespace Principia
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class Adapter : MonoBehaviour
    {
        IntPtr plugin_ = IntPtr.Zero;
        public readonly PlottingFrameSelector plotting_frame_selector_ = new PlottingFrameSelector();

        void Start()
        {
            plugin_ = FlightPlans.Open();
            var v = FlightGlobals.ActiveVessel;
            if (v != null && v.mainBody != null) plotting_frame_selector_.selected_celestial = v.mainBody;
            else if (FlightGlobals.Bodies.Count > 0) plotting_frame_selector_.selected_celestial = FlightGlobals.Bodies[0];
        }

        void OnDestroy()
        {
            FlightPlans.Close(plugin_);
            plugin_ = IntPtr.Zero;
        }
    }

    public enum FrameType { BODY_CENTRED_NON_ROTATING, BARYCENTRIC_ROTATING }

    public class PlottingFrameSelector
    {
        public FrameType frame_type = FrameType.BODY_CENTRED_NON_ROTATING;
        public CelestialBody selected_celestial;
    }
}
