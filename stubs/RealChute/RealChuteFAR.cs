// Stand-in for the RealChute mod's chute module under FAR. Its canopy diameters are the sizes
// FAR's calculator gives (fixed here), not the part config's: the config can't set them. Its
// module info, listed under "RealChute", names the current sizes.
using System.Globalization;

namespace RealChute
{
    public class RealChuteFAR : PartModule
    {
        public float preDeployedDiameter = 1.5f, deployedDiameter = 12f;
        [KSPField] public bool shieldedCanDeploy;

        public override string GetModuleDisplayName() { return "RealChute"; }

        public override string GetInfo()
        {
            return "Predeployed diameter: " + preDeployedDiameter.ToString("0.00", CultureInfo.InvariantCulture)
                + " m\nDeployed diameter: " + deployedDiameter.ToString("0.00", CultureInfo.InvariantCulture) + " m";
        }
    }
}
