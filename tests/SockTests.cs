// SockRealAero's jobs through the booted host: the example craft's winged body, gear and chute
// fly physics frames at the craft's state (Mach 2, 600 m/s at 0.11 kg/m^3, so q 19.8 kPa, alpha
// 20), then the state is changed between frames as the flight would change it.
using System;
using System.IO;
using System.Linq;
using ferram4;
using SockRealAero;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class SockTests
    {
        const double Q = 19.8;   // kPa, from the craft's density and speed

        static Part P(Booted b, string name, int k = 0) { return b.Host.Vessel.parts.Where(p => p.partInfo.name == name).ElementAt(k); }
        static SockFarTrim Trim(Booted b) { return (SockFarTrim)P(b, "exampleWing").Modules["SockFarTrim"]; }
        static SockPitchFix Pitch(Booted b) { return (SockPitchFix)P(b, "exampleWing").Modules["SockPitchFix"]; }
        static int Lines(Booted b, string text) { lock (b.Host.Log) return b.Host.Log.Count(l => l.Contains(text)); }
        static Vector3d PitchAxis(Part p) { return Vector3d.Cross((Vector3d)p.transform.up, (Vector3d)(-p.transform.forward)).normalized; }

        // S1
        [Fact]
        public void FarChuteKeepsTheAuthoredDiametersOnThePrefab()
        {
            using (var b = new Booted())
            {
                var ap = PartLoader.getPartInfoByName("exampleChute");
                var chute = (RealChute.RealChuteFAR)ap.partPrefab.Modules["RealChuteFAR"];
                Assert.Equal(2.5f, chute.preDeployedDiameter);
                Assert.Equal(25f, chute.deployedDiameter);
                Assert.Contains("25.00 m", ap.moduleInfos.Single(m => m.moduleName == "RealChute").info);
                // one change, one line: later frames find the prefab at the authored sizes
                Assert.Equal(1, Lines(b, "[SockFarChute] exampleChute: preDeployedDiameter 2.50 m, deployedDiameter 25.00 m (FAR's calculator had 1.50 / 12.00)"));
            }
        }

        // S2
        [Fact]
        public void PitchFixAddsTheNoseUpEntryTorque()
        {
            using (var b = new Booted())
            {
                Trim(b).enabled = false;
                b.Run("WAIT 1.");
                // Mach 2 between the knots 1.5 (0) and 3 (4 m^3): 1.333 m^3; alpha 20 against
                // alphaRef 21.67 reads the fraction at 38.33 deg: 0.8; times q 20 kPa
                var wing = P(b, "exampleWing");
                Assert.Equal(4.0 / 3.0 * 20 * 0.8, Pitch(b).lastTq, 3);
                Assert.Equal(0.8, Pitch(b).lastF, 4);
                Assert.True((wing.TorqueSum - PitchAxis(wing) * (4.0 / 3.0 * 20 * 0.8)).magnitude < 1e-3);
                Assert.Equal(1, Lines(b, "[SockPitchFix] entry at Mach 2.00, q 20.00 kPa: ON, scale 1.00"));
            }
        }

        [Fact]
        public void PitchFixEntryRules()
        {
            using (var b = new Booted())
            {
                var v = b.Host.Vessel;
                // the scale is clamped to 2 and read at the entry's start
                Pitch(b).scale = 3;
                b.Host.Wait(1);
                Assert.Equal(2 * 4.0 / 3.0 * 20 * 0.8, Pitch(b).lastTq, 3);
                Pitch(b).scale = 1;
                b.Host.Wait(1);
                Assert.Equal(2 * 4.0 / 3.0 * 20 * 0.8, Pitch(b).lastTq, 3);
                // between qEnd and qMin the entry goes on; below qEnd it ends
                v.dynamicPressurekPa = 0.03;
                b.Host.Wait(1);
                Assert.True(Pitch(b).lastTq > 0);
                v.dynamicPressurekPa = 0.005;
                b.Host.Wait(1);
                Assert.Equal(0f, Pitch(b).lastTq);
                Assert.Equal(1, Lines(b, "[SockPitchFix] entry end at Mach 2.00, q 0.01 kPa: peak 42.7 kN m at Mach 2.00"));
                // a new entry needs qMin again, and takes the new scale; below the first knot nothing
                v.dynamicPressurekPa = 0.03;
                b.Host.Wait(1);
                Assert.Equal(0f, Pitch(b).lastTq);
                v.dynamicPressurekPa = 20;
                v.mach = 1.4;
                b.Host.Wait(1);
                Assert.Equal(0f, Pitch(b).lastTq);
                v.mach = 2;
                b.Host.Wait(1);
                Assert.Equal(4.0 / 3.0 * 20 * 0.8, Pitch(b).lastTq, 3);
            }
        }

        // S3
        [Fact]
        public void FarTrimCorrectsFarEachPhysicsFrame()
        {
            using (var b = new Booted())
            {
                Pitch(b).enabled = false;
                var wing = P(b, "exampleWing");
                var t = Trim(b);
                b.Run("WAIT 1.");
                Assert.Equal(20.0, t.lastAlpha, 3);
                // 2.: the tables at Mach 2, alpha 20: lift 0.2 m^2, drag 0.2 m^2, moment 1 m^3
                Assert.Equal(Q * 0.2 * 1000, t.lastDL, 0);
                Assert.Equal(Q * 0.2 * 1000, t.lastDD, 0);
                Assert.Equal(Q * 1.0 * 1000, t.lastDM, 0);
                // 2.sb: the rudders' 20 deg flap is the speedbrake; its table at Mach 2 gives 0.48 m^2
                Assert.Equal(Q * 0.48 * 1000, t.lastSb, 0);
                // 10.: the wing's Cl 0.6 at stall 0.3 was 0.6 / (1 - 0.769 x 0.3) before the stall
                Assert.Equal((0.6 / (1 - 0.769 * 0.3) - 0.6) * 20 * Q * 1000, t.lastSF, 0);
                // the elevon fix above rollSplit: 10 deg of elevon, Cl 0.045 instead of 0.035 per deg
                Assert.Equal(2 * 0.1 * 2 * Q * 1000, t.lastEF, 20.0);
                Assert.Equal("stack D +7.5 kN", t.trimInfo);
                // the split rudder's panels are drawn open 20 deg, one to each side
                var r0 = (FARControllableSurface)P(b, "exampleRudder", 0).Modules["FARControllableSurface"];
                var r1 = (FARControllableSurface)P(b, "exampleRudder", 1).Modules["FARControllableSurface"];
                Assert.Equal(20f, Quaternion.Angle(r0.movableSection.localRotation, r0.MovableOrig), 2);
                Assert.Equal(20f, Quaternion.Angle(r1.movableSection.localRotation, r1.MovableOrig), 2);
                Assert.Equal(40f, Quaternion.Angle(r0.movableSection.localRotation, r1.movableSection.localRotation), 2);
                // the same state gives the same forces each frame: nothing piles up (ourF, f2)
                Vector3d t1 = wing.TorqueSum, f1 = wing.ForceSum;
                Assert.True(t1.magnitude > 100);
                b.Host.Wait(30);
                Assert.True((wing.TorqueSum - t1).magnitude < 1e-6 * t1.magnitude);
                Assert.True((wing.ForceSum - f1).magnitude < 1e-6 * f1.magnitude);
                // a part lost: the lists are rebuilt
                Assert.Equal(1, Lines(b, "[SockFarTrim] elevon fix: 2 elevons"));
                b.Host.Vessel.parts.Remove(P(b, "exampleElevon", 1));
                b.Host.Wait(1);
                Assert.Equal(1, Lines(b, "[SockFarTrim] elevon fix: 1 elevons"));
                Assert.Equal(0.1 * 2 * Q * 1000, t.lastEF, 20.0);
            }
        }

        [Fact]
        public void FarTrimFixRulesByMachAndSpeedbrake()
        {
            using (var b = new Booted())
            {
                var v = b.Host.Vessel;
                var t = Trim(b);
                // below rollSplit each elevon keeps its own correction, weighed 0.4 at Mach 1.2
                // (fade 1 to 1.5); the tables there: Cl 0.039 instead of 0.049 per deg
                v.mach = 1.2;
                b.Host.Wait(1);
                Assert.Equal(0.4 * 2 * 0.1 * 2 * Q * 1000, t.lastEF, 20.0);
                Assert.Equal(0f, t.lastSE);
                // the subsonic elevator works below Mach 0.9 only
                v.mach = 0.5;
                b.Host.Wait(1);
                Assert.Equal(0f, t.lastEF);
                Assert.NotEqual(0f, t.lastSE);
                v.mach = 0.95;
                b.Host.Wait(1);
                Assert.Equal(0f, t.lastSE);
                // no speedbrake, no brake drag; the tables' force is off with forces = false
                foreach (var r in new[] { P(b, "exampleRudder", 0), P(b, "exampleRudder", 1) })
                    ((FARControllableSurface)r.Modules["FARControllableSurface"]).AoAcurrentFlap = 0;
                b.Host.Wait(1);
                Assert.Equal(0f, t.lastSb);
                Assert.NotEqual(0f, t.lastDL);
                t.forces = false;
                b.Host.Wait(1);
                Assert.Equal(0f, t.lastDL);
                Assert.Equal(0f, t.lastDM);
            }
        }

        [Fact]
        public void FarTrimGroundRules()
        {
            using (var b = new Booted())
            {
                var v = b.Host.Vessel;
                var t = Trim(b);
                t.stackFix = false;
                v.mach = 0.2;
                b.Host.Wait(1);
                Assert.Equal(0f, t.lastGM);
                // 14.: gear down takes gearDragS x q back, shared over the three legs, along the flow
                foreach (var g in v.parts.SelectMany(p => p.Modules.OfType<ModuleWheelDeployment>())) g.position = 1;
                b.Host.Wait(1);
                Assert.Equal(0.6 * Q / 3, P(b, "exampleMainGear").ForceSum.z, 3);
                // 19.: mains on the ground ramp the weight by 0.02 / 0.25 a frame to 1
                foreach (var p in v.parts.Where(p => p.partInfo.name == "exampleMainGear")) p.Modules.GetModule<ModuleWheelBase>().isGrounded = true;
                b.Host.Wait(1);
                Assert.Equal(0.08 * Q * -3 * 1000, t.lastGM, 0);
                b.Host.Wait(12);
                Assert.Equal(Q * -3 * 1000, t.lastGM, 0);
                // the nose down: back to 0 over noseRamp (1 s)
                P(b, "exampleNoseGear").Modules.GetModule<ModuleWheelBase>().isGrounded = true;
                b.Host.Wait(10);
                Assert.Equal(0.8 * Q * -3 * 1000, t.lastGM, 0);
                // above Mach 0.35 none
                v.mach = 0.4;
                b.Host.Wait(1);
                Assert.Equal(0f, t.lastGM);
            }
        }

        [Fact]
        public void FarTrimWritesTheTickRowsNearTheGround()
        {
            using (var b = new Booted())
            {
                var v = b.Host.Vessel;
                v.mach = 0.5;
                v.radarAltitude = 100;
                b.Host.Wait(10);
                // out of the subsonic range the file closes
                v.mach = 2;
                b.Host.Wait(1);
                var files = Directory.GetFiles(Path.Combine(b.Root, "GameData", "SOCK_RealAero", "PluginData"), "far_tick_*.csv");
                var lines = File.ReadAllLines(Assert.Single(files));
                Assert.StartsWith("ut,ralt_m,mach,q_kpa,alpha,", lines[0]);
                Assert.Equal(11, lines.Length);
                var row = lines[1].Split(',');
                Assert.Equal(32, row.Length);
                Assert.Equal("0.500", row[2]);
                Assert.Equal("20.00", row[4]);
                // t2_dm: 2.'s moment at Mach 0.5, alpha 20: 1 m^3 x q
                Assert.Equal(Q, double.Parse(row[16], System.Globalization.CultureInfo.InvariantCulture), 1);
            }
        }

        // SockFarTrim's public answers (their kOS side comes with BRATENO)
        [Fact]
        public void FarTrimAnswersAmReadAndStockAuthority()
        {
            using (var b = new Booted())
            {
                var t = Trim(b);
                b.Host.Wait(1);
                Assert.True(t.StockAuthOn());
                Vector3d auth = t.StockAuth();
                Assert.True(auth.x > 0 && auth.y > 0 && auth.z > 0, auth.ToString());
                b.Host.Vessel.dynamicPressurekPa = 0;
                Assert.Equal(0.0, t.StockAuth().magnitude);
                // the first read only starts the sums; the next averages the frames between
                double[] r = t.AmRead();
                Assert.Equal(0.0, r[0]);
                Assert.All(r, x => Assert.Equal(0.0, x));
                b.Host.Wait(5);
                r = t.AmRead();
                Assert.Equal(5.0, r[0]);
                Assert.Equal(Q, r[1 + 12], 6);       // q
                Assert.Equal(20.0, r[1 + 13], 3);    // alpha
                Assert.Equal(20.0, r[1 + 14], 6);    // speedbrake
                Assert.NotEqual(0.0, r[1 + 6]);      // 2.'s moment
                Assert.Equal(0.0, t.AmRead()[0]);
            }
        }
    }
}
