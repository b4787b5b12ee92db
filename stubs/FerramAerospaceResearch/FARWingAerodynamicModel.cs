// Stand-in for the FAR mod's wing model: the coefficients, area, chord and stall a wing holds
// (set by the part config, the craft or a test), and its world-space aerodynamic centre, lift
// direction and in-plane axis, which follow the part and the vessel's flow each physics frame.
// FAR's own aerodynamics is not rebuilt.
using UnityEngine;

namespace ferram4
{
    public class FARWingAerodynamicModel : PartModule
    {
        [KSPField] public double Cl, Cd, S, MAC_actual, liftslope;
        /// <summary>What GetStall answers, 0 (none) to 1.</summary>
        [KSPField] public double stall;
        [KSPField] public bool isShielded;
        public Vector3d AerodynamicCenter, liftDirection, ParallelInPlane;
        public Transform part_transform;

        public double GetStall() { return stall; }

        public override void OnStart(StartState state)
        {
            part_transform = part.transform;
            Place();
        }

        public void FixedUpdate() { Place(); }

        // The centre at the part, the in-plane axis along its up, and lift along its -forward
        // with the part along the flow taken out.
        void Place()
        {
            Transform t = part.transform;
            AerodynamicCenter = t.position;
            ParallelInPlane = t.up;
            Vector3d n = -t.forward;
            Vector3d v = vessel != null ? vessel.srf_velocity : Vector3d.zero;
            if (v.magnitude > 1.0) n = Vector3d.Exclude(v, n);
            liftDirection = n.normalized;
        }
    }
}
