// A second vessel in flight: the target of station keeping (station.craft beside satellite.craft,
// targeted with SET TARGET) and the launch platform left out of the floating-origin check
// (platform.craft beside pad.craft), run from the start and read on the vessels across frames.
using System;
using System.IO;
using Xunit;

namespace Program.Tests
{
    public class TargetTests
    {
        static string Craft(string name) { return Path.Combine(AppContext.BaseDirectory, name); }

        [Fact]
        public void ProxSetCycStickOnAStationsPort()
        {
            using (var b = new Booted("satellite.craft"))
            {
                b.Host.AddVessel(Craft("station.craft"));
                Assert.Equal("error no target in physics range\n", b.Run("PRINT ADDONS:BRATENO:PROXSET(2)."));
                // the vessel as the target: its centre of mass, 20 m above; then let go
                Assert.Equal("\nTrue 1 Station\n\n", b.Run("SET TARGET TO \"Station\". PRINT ADDONS:BRATENO:PROXSET(2). "
                    + "SET c TO ADDONS:BRATENO:PROXCYC. PRINT c[0] + \" \" + c[1] + \" \" + c[3]. PRINT ADDONS:BRATENO:PROXSET(0)."));
                // its port, 19 m above: the drift of 5 cm/s north is nulled over TauN (2 s) at the authority 0.1
                b.Run("SET TARGET TO VESSEL(\"Station\"):PARTS[1]. SET s TO ADDONS:BRATENO:PROXSET(3). SET k TO ADDONS:BRATENO:PROXSTICK(TRUE).");
                Assert.Equal("", b.G("s").ToString());
                Assert.Equal("", b.G("k").ToString());
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal("True 1 Station Example docking port 19 2 0.25\n", b.Run("WAIT 1. SET c TO ADDONS:BRATENO:PROXCYC. "
                        + "PRINT c[0] + \" \" + c[1] + \" \" + c[3] + \" \" + ROUND(c[4], 3) + \" \" + c[14] + \" \" + ROUND(c[21], 6)."));
                    Assert.Equal(-0.25f, b.Host.Vessel.ctrlState.X, 6);
                    Assert.Equal(0f, b.Host.Vessel.ctrlState.Y);
                }
                Assert.Equal("\nFalse 0\n", b.Run("PRINT ADDONS:BRATENO:PROXSET(0). WAIT 1. SET c TO ADDONS:BRATENO:PROXCYC. PRINT c[0] + \" \" + c[1]."));
                Assert.Equal(0f, b.Host.Vessel.ctrlState.X);
            }
        }

        [Fact]
        public void PadFrameLeavesAPackedPlatformOut()
        {
            using (var b = new Booted("pad.craft"))
            {
                var pad = b.Host.AddVessel(Craft("platform.craft"));
                var kb = (Krakensbane)UnityEngine.Object.FindObjectOfType(typeof(Krakensbane));
                var r = b.Host.Vessel;
                b.Run("WAIT 2.");
                Assert.Contains("[BratenoPadFrame] Rocket: 2 parts in its launch clamps' subtrees", b.Host.Log);
                Assert.False(kb.engaged);
                // off the pad: 500 m up, under altThreshold (2500 m, two vessels loaded), the platform left out
                r.situation = Vessel.Situations.FLYING;
                r.Landed = r.LandedOrSplashed = false;
                r.radarAltitude = 500;
                b.Run("WAIT 2.");
                Assert.Contains("[BratenoPadFrame] platform: Launch platform (2 parts) at MET 0.00", b.Host.Log);
                Assert.False(kb.engaged);
                Assert.True(kb.safeForFloatingOrigin);
                r.radarAltitude = 3000;
                b.Run("WAIT 1.");
                Assert.True(kb.engaged);
                // unpacked, the platform is the stock method's again: landed, it holds the frame
                pad.packed = false;
                b.Run("WAIT 1.");
                Assert.False(kb.engaged);
                Assert.False(kb.safeForFloatingOrigin);
            }
        }
    }
}
