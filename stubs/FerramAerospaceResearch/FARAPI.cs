// Stand-in for the FAR mod's public API, as BRATENO's FAR bridge looks it up: the vessel's
// aerodynamic force and torque (its parts' body forces plus its wings' lift and drag at the
// vessel's dynamic pressure), its reference area (its wings' total area) and whether its voxel
// model (FARVesselAero) is built for its parts.
using ferram4;
using FerramAerospaceResearch.FARAeroComponents;
using UnityEngine;

namespace FerramAerospaceResearch
{
    public static class FARAPI
    {
        /// <summary>The vessel's aerodynamic force (kN) and its torque about the centre of mass, world frame.</summary>
        public static void CalculateVesselAeroForces(Vessel vessel, out Vector3 aeroForce, out Vector3 aeroTorque)
        {
            Vector3d f = Vector3d.zero, t = Vector3d.zero;
            foreach (FARAeroPartModule b in vessel.FindPartModulesImplementing<FARAeroPartModule>())
            {
                f += (Vector3d)b.worldSpaceAeroForce;
                t += (Vector3d)b.worldSpaceTorque;
            }
            Vector3d flow = vessel.srf_velocity.normalized;
            foreach (FARWingAerodynamicModel w in vessel.FindPartModulesImplementing<FARWingAerodynamicModel>())
            {
                Vector3d wf = vessel.dynamicPressurekPa * w.S * (w.Cl * w.liftDirection - w.Cd * flow);
                f += wf;
                t += Vector3d.Cross(w.AerodynamicCenter - (Vector3d)vessel.CoM, wf);
            }
            aeroForce = f;
            aeroTorque = t;
        }

        /// <summary>The reference area, m2: the total area of the vessel's wings and surfaces.</summary>
        public static double VesselRefArea(Vessel vessel)
        {
            double s = 0;
            foreach (FARWingAerodynamicModel w in vessel.FindPartModulesImplementing<FARWingAerodynamicModel>()) s += w.S;
            return s;
        }

        public static bool VesselVoxelizationCompletedAndValid(Vessel vessel)
        {
            FARVesselAero a = vessel.GetComponent<FARVesselAero>();
            return a != null && a.Valid;
        }
    }
}
