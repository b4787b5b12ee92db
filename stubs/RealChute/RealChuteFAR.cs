// Stand-in for the RealChute mod's chute module under FAR. Its canopy diameters are the sizes
// FAR's calculator gives (fixed here), not the part config's: the config can't set them. Its
// module info, listed under "RealChute", names the current sizes. In flight it reads the vessel's
// altitude at start and each physics frame (above sea level, and above the terrain where the
// terrain is above the sea) and steps its canopy: stowed until staged, then armed (still stowed)
// above its deploy altitude; at or below it, predeployed (reefed, the predeployed diameter) for
// 1 / semiDeploymentSpeed seconds, then deployed (the deployed diameter). dragTimer times the
// present stage on the game's clock.
using System;
using System.Globalization;
using UnityEngine;

namespace RealChute
{
    public class RealChuteFAR : PartModule
    {
        public enum DeploymentStates { STOWED, PREDEPLOYED, DEPLOYED }

        /// <summary>A stopwatch on the game's clock.</summary>
        public class Watch
        {
            double start = double.NaN;
            public TimeSpan Elapsed { get { return double.IsNaN(start) ? TimeSpan.Zero : TimeSpan.FromSeconds(Planetarium.GetUniversalTime() - start); } }
            public void Restart() { start = Planetarium.GetUniversalTime(); }
            public void Reset() { start = double.NaN; }
        }

        public float preDeployedDiameter = 1.5f, deployedDiameter = 12f;
        [KSPField] public bool shieldedCanDeploy, staged;
        [KSPField] public float deployAltitude = 700, semiDeploymentSpeed = 0.5f;
        public bool armed;
        public float currentArea;   // m2
        public double asl, trueAlt;
        public readonly Watch dragTimer = new Watch();

        public DeploymentStates DeploymentState { get; private set; }

        public override string GetModuleDisplayName() { return "RealChute"; }

        public override string GetInfo()
        {
            return "Predeployed diameter: " + preDeployedDiameter.ToString("0.00", CultureInfo.InvariantCulture)
                + " m\nDeployed diameter: " + deployedDiameter.ToString("0.00", CultureInfo.InvariantCulture) + " m";
        }

        public override void OnStart(StartState state) { FixedUpdate(); }

        public void FixedUpdate()
        {
            if (vessel == null) return;
            asl = vessel.altitude;
            trueAlt = vessel.pqsAltitude > 0 ? asl - vessel.pqsAltitude : asl;
            DeploymentStates s = DeploymentState;
            if (!staged) s = DeploymentStates.STOWED;
            else if (s == DeploymentStates.STOWED && trueAlt <= deployAltitude) s = DeploymentStates.PREDEPLOYED;
            else if (s == DeploymentStates.PREDEPLOYED && dragTimer.Elapsed.TotalSeconds * semiDeploymentSpeed >= 1) s = DeploymentStates.DEPLOYED;
            if (s != DeploymentState)
            {
                DeploymentState = s;
                if (s == DeploymentStates.STOWED) dragTimer.Reset(); else dragTimer.Restart();
            }
            armed = staged && s == DeploymentStates.STOWED;
            float d = s == DeploymentStates.DEPLOYED ? deployedDiameter : s == DeploymentStates.PREDEPLOYED ? preDeployedDiameter : 0f;
            currentArea = Mathf.PI * d * d / 4f;
        }
    }
}
