// Stand-in for the FAR mod's per-part body aerodynamics: the world-space force and torque FAR
// put on the part this frame, as the part config, the craft or a test sets them.
using UnityEngine;

namespace FerramAerospaceResearch.FARAeroComponents
{
    public class FARAeroPartModule : PartModule
    {
        [KSPField] public Vector3 worldSpaceAeroForce, worldSpaceTorque;
    }
}
