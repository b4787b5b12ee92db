// BRATENO's FAR bridge (FARINFO, FARCHUTE) and FCS 01 on a FAR elevon, on the example craft's
// winged body, elevons and staged chute, through the booted host.
using System.Linq;
using ferram4;
using Xunit;

namespace Program.Tests
{
    public class FarTests
    {
        // B20
        [Fact]
        public void FarInfoAndFarChuteReportTheVesselAndItsChute()
        {
            using (var b = new Booted())
            {
                // the voxel model is built at the first physics frame: 10 m from nose gear to chute;
                // the reference area is the wing's 20 m2, the elevons' 2 x 2 and the rudders' 2 x 1.5
                Assert.Equal("FAR FOUND voxels NOT VALID refArea 27 m2 length 0 m\n", b.Run("PRINT ADDONS:BRATENO:FARINFO."));
                Assert.Equal("FAR FOUND voxels VALID refArea 27 m2 length 10.001 m\n", b.Run("WAIT 1. PRINT ADDONS:BRATENO:FARINFO."));
                // staged at 12 km, above its 700 m: armed and stowed
                Assert.Equal("exampleChute: state STOWED, area 0.00 m2, trueAlt 12000.0 m (asl 12000.0, terrain 0.0), deployAltitude 700, "
                    + "timer 0.0 s (reef 2.0 s), armed True, staged True, landed False\n", b.Run("PRINT ADDONS:BRATENO:FARCHUTE."));
                // 400 m over 100 m terrain: reefed at 1.5 m, then after the 2 s reef fully out at 12 m
                b.Host.Vessel.altitude = 500;
                b.Host.Vessel.pqsAltitude = 100;
                Assert.StartsWith("exampleChute: state PREDEPLOYED, area 1.77 m2, trueAlt 400.0 m (asl 500.0, terrain 100.0), deployAltitude 700, timer 0.0 s",
                    b.Run("WAIT 1. PRINT ADDONS:BRATENO:FARCHUTE."));
                Assert.Contains("state DEPLOYED, area 113.10 m2", b.Run("WAIT 110. PRINT ADDONS:BRATENO:FARCHUTE."));
            }
        }

        // B47
        [Fact]
        public void FcsFailureFreezesAFarElevonAndCountsItsCorrections()
        {
            using (var b = new Booted())
            {
                var elevons = b.Host.Vessel.FindPartModulesImplementing<FARControllableSurface>().Where(s => s.part.partInfo.name == "exampleElevon").ToList();
                // the first elevon (part 3) fails; the body (part 2) has no control surface, so its entry holds nothing
                Assert.Equal("OKOKOKOK", b.Run("PRINT ADDONS:BRATENO:FAILSET(\"FCS 01\", \"ELEVON 1\", \"\", \"P\") + ADDONS:BRATENO:FAILBIND(\"FCS 01\", \"ELEVON 1\", \"3\")"
                    + " + ADDONS:BRATENO:FAILSET(\"FCS 01\", \"BODY\", \"\", \"P\") + ADDONS:BRATENO:FAILBIND(\"FCS 01\", \"BODY\", \"2\").").Trim());
                b.Run("WAIT 2.");
                Assert.Equal(new[] { 0.0, 0.0 }, new[] { elevons[0].pitchaxis, elevons[0].rollaxis });
                Assert.Equal(new[] { 100.0, 100.0 }, new[] { elevons[1].pitchaxis, elevons[1].rollaxis });
                Assert.Equal("1 0\n", b.Run("PRINT ADDONS:BRATENO:FAILSTAT[0][4] + \" \" + ADDONS:BRATENO:FAILSTAT[1][4]."));
                // the pilot gives it pitch and a flap level back: both are taken back, one more correction
                elevons[0].pitchaxis = 100;
                elevons[0].flapDeflectionLevel = 2;
                Assert.Equal("2\n", b.Run("WAIT 1. PRINT ADDONS:BRATENO:FAILSTAT[0][4]."));
                Assert.Equal(0.0, elevons[0].pitchaxis);
                Assert.Equal(0, elevons[0].flapDeflectionLevel);
            }
        }
    }
}
