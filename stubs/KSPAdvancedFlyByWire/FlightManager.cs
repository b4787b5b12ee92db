// Stand-in for the KSPAdvancedFlyByWire mod's flight manager, as TelviRia's AfbwThrottle reaches
// it by reflection: on the active vessel's fly-by-wire pass it reads its controller's throttle axis
// (here the lever is the pilot's throttle, FlightInputHandler.state, which the host sets), evaluates
// the axis as the Throttle continuous action when its reading differs from the last one, and puts
// its own throttle on the vessel's controls. The three methods are ones AfbwThrottle patches, so
// they are kept out of inlining.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KSPAdvancedFlyByWire
{
    /// <summary>The actions an axis drives; only the throttle, at the number AfbwThrottle checks.</summary>
    public enum ContinuousAction { Throttle = 16 }

    /// <summary>A controller: where its throttle axis reads from.</summary>
    public class ControllerConfiguration
    {
        public float ThrottleAxis() { return FlightInputHandler.state.mainThrottle; }
    }

    public class FlightManager
    {
        public readonly ControllerConfiguration config = new ControllerConfiguration();
        /// <summary>The throttle axis's last reading, which an axis must differ from to be evaluated.</summary>
        public float last_m_throttle = float.NaN;
        float m_throttle;

        /// <summary>One fly-by-wire pass: the axes, then the mod's throttle on the vessel's controls.</summary>
        public void OnFlyByWire(FlightCtrlState state)
        {
            UpdateAxes(config, state);
            UpdateFlightProperties(state);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateAxes(ControllerConfiguration c, FlightCtrlState state)
        {
            float v = c.ThrottleAxis();
            if (v == last_m_throttle) return;
            EvaluateContinuousAction(c, ContinuousAction.Throttle, v, state);
            last_m_throttle = v;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void EvaluateContinuousAction(ControllerConfiguration c, ContinuousAction action, float value, FlightCtrlState state)
        {
            if (action == ContinuousAction.Throttle) m_throttle = Mathf.Clamp01(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateFlightProperties(FlightCtrlState state)
        {
            state.mainThrottle = m_throttle;
        }
    }
}
