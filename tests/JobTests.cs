// BRATENO's vessel-side jobs through the booted host, most on the tests' rig (tests/data/rig.craft):
// wheels, drains, the screen, the near clip, the elbow, the plume meshes, the OPS-2 wake gate, the
// GPC kick, sounds, the RCS map and tally, failures on engines, gimbals and jets, and the supervisor.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    public class JobTests
    {
        [Fact]
        public void WheelsDrainsScreenNearClipElbowAndPlumesAnswerFromTheCraft()
        {
            using (var b = new Booted("rig.craft"))
            {
                var v = b.Host.Vessel;
                // both wheels switch off, then a second off finds none to switch
                Assert.Equal("2\n0\n", b.Run("PRINT ADDONS:BRATENO:RWHEELS(FALSE). PRINT ADDONS:BRATENO:RWHEELS(FALSE)."));
                Assert.All(v.FindPartModulesImplementing<ModuleReactionWheel>(), w => Assert.Equal(ModuleReactionWheel.WheelState.Disabled, w.State));
                // both drains written, the rate held to the slider's 1..50; a packed vessel is refused
                Assert.Equal("2\n", b.Run("PRINT ADDONS:BRATENO:SETDRAINRATE(80)."));
                Assert.All(v.FindPartModulesImplementing<ModuleResourceDrain>(), d => Assert.Equal(50f, d.drainRate));
                v.packed = true;
                Assert.Equal("-1\n", b.Run("PRINT ADDONS:BRATENO:SETDRAINRATE(5)."));
                v.packed = false;
                UnityEngine.Screen.width = 1280;
                Assert.Equal("1280 1080 0 1", string.Join(" ", (kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:SCREEN")));
                UnityEngine.Screen.width = 1920;
                // the near clip asked is clamped to 0.005..1 m and set on the main camera at its cull,
                // while the script that asked runs; once it has ended the next cull gives the clip back
                Assert.Equal("1\n0.005\n", b.Run("PRINT ADDONS:BRATENO:EENEAR(3). PRINT ROUND(ADDONS:BRATENO:EENEAR(0.001), 6). WAIT 1."));
                Assert.Equal(0.005f, UnityEngine.Camera.main.nearClipPlane);
                b.Host.Frame();
                Assert.Equal(0.3f, UnityEngine.Camera.main.nearClipPlane);
                // the elbow's joint zeroed at -90 deg, the limits about it, the drive target 200 unwrapped into the
                // travel at start and a later 250 on the next physics tick
                Assert.Contains(b.Host.Log, l => l.Contains("elbow: exampleElbow joint zero at -90.0 deg, twist -270.0 to 90.0"));
                var hinge = v.FindPartModulesImplementing<Expansions.Serenity.ModuleRoboticServoHinge>().Single();
                Assert.Equal(-160f, hinge.driveTargetAngle);
                hinge.traverseVelocity = 0;   // the servo's own drive held where it is
                hinge.driveTargetAngle = 250;
                b.Host.Wait(1);
                Assert.Equal(-110f, hinge.driveTargetAngle);
                // the plume trails' cube meshes were filled at the main menu
                foreach (var t in new[] { typeof(RaymarchedPlumeTrails.CapsuleTrail), typeof(RaymarchedPlumeTrails.FluidBlast) })
                    Assert.NotNull(t.GetField("cubeMesh", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            }
        }

        [Fact]
        public void WakeGateKickAndSoundsFollowTheClockAndTheGroups()
        {
            using (var b = new Booted())
            {
                var v = b.Host.Vessel;
                // the wake gate: asleep while the groups match, awake on a change and once 10 s have passed
                Assert.Equal("True\nFalse\nTrue\n", b.Run("PRINT ADDONS:BRATENO:O2WAKESET(TIME, 4, 10). "
                    + "PRINT ADDONS:BRATENO:O2WAKE(FALSE, FALSE, FALSE). PRINT ADDONS:BRATENO:O2WAKE(FALSE, TRUE, FALSE)."));
                b.Host.Wait(510);
                Assert.Equal("True\nFalse\n", b.Run("PRINT ADDONS:BRATENO:O2WAKE(FALSE, FALSE, FALSE). PRINT ADDONS:BRATENO:O2TICK(TRUE, TRUE)."));
                // a yaw kick asked for 9 s is held to 3; halfway it is the half-sine's top, cut by q = 20 kPa
                Assert.Equal("REFUSE: BAD AXIS UP\nOK\n", b.Run("PRINT ADDONS:BRATENO:GPCKICK(\"UP\", 1, 2). PRINT ADDONS:BRATENO:GPCKICK(\"yaw\", -1, 9)."));
                b.Host.Wait(75);
                Assert.Equal(-0.22 / (1 + 20 / 12.0), v.ctrlState.yaw, 1e-5);
                Assert.Equal(0f, v.ctrlState.pitch);
                b.Host.Wait(80);
                Assert.Equal(0f, v.ctrlState.yaw);
                Assert.DoesNotContain(v.OnFlyByWire.GetInvocationList(), d => d.Method.Name == "GkFbw");
                // a 16-bit wav under the root's GameData plays, at the level set; a missing one does not
                string dir = Path.Combine(b.Root, "GameData", "BRATENO_CW", "Sounds");
                Directory.CreateDirectory(dir);
                var w = new MemoryStream();
                var bw = new BinaryWriter(w);
                bw.Write("RIFF".ToCharArray()); bw.Write(36 + 8000); bw.Write("WAVEfmt ".ToCharArray());
                bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(8000); bw.Write(16000); bw.Write((short)2); bw.Write((short)16);
                bw.Write("data".ToCharArray()); bw.Write(8000); bw.Write(new byte[8000]);
                File.WriteAllBytes(Path.Combine(dir, "beep.wav"), w.ToArray());
                Assert.Equal("False\nTrue\nTrue\nTrue\nFalse\n", b.Run("PRINT ADDONS:BRATENO:SNDPLAY(\"none\", FALSE). "
                    + "PRINT ADDONS:BRATENO:SNDVOL(0.3). PRINT ADDONS:BRATENO:SNDPLAY(\"beep\", TRUE). "
                    + "PRINT ADDONS:BRATENO:SNDSTOP(\"beep\"). PRINT ADDONS:BRATENO:SNDSTOP(\"beep\")."));
                var src = ((TelviRia.BratenoSndTick)UnityEngine.Object.FindObjectOfType(typeof(TelviRia.BratenoSndTick))).GetComponent<UnityEngine.AudioSource>();
                Assert.Equal(0.5f, src.clip.length);
                Assert.Equal(0.3f, src.volume, 4);
                Assert.True(src.loop && !src.isPlaying);
            }
        }

        [Fact]
        public void RcsMapFailuresDutyCapAndTallyOnTheRig()
        {
            using (var b = new Booted("rig.craft"))
            {
                var v = b.Host.Vessel;
                Func<int, ModuleRCS> rcs = id => v.parts.Single(p => p.flightID == id).FindModuleImplementing<ModuleRCS>();
                // the payload's RCS is held off on the orbiter; the fuselage jets are named by pod, manifold and direction
                Assert.Equal("1 testPayload\n", b.Run("WAIT 1. SET p TO ADDONS:BRATENO:PAYLOADRCS. PRINT p[0] + \" \" + p[1]."));
                Assert.False(rcs(5).rcsEnabled);
                Assert.Equal("F 4 4 L 2 2 R 6 6", Flat(Get(b, "ADDONS:BRATENO:RCSPOD")));
                var jets = (kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:RCSJETS");
                Assert.Equal(12, jets.Count);
                Assert.Equal("F1U F 1 U 2 0 1", jets[1].ToString());
                // translating to +x fires the three jets pushing that way, 2 kN each on 20 t: 0.006 m/s a tick
                FlightInputHandler.state.X = 1;
                var dv0 = (kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:RCSDV");
                b.Host.Wait(51);
                var dv = (kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:RCSDV");
                Assert.Equal(51, D(dv[3]) - D(dv0[3]));
                Assert.Equal(0.3, D(dv[0]), 1e-6);
                Assert.Equal(0, D(dv[1]), 1e-6);
                FlightInputHandler.state.X = 0;
                // failures on the engine and its gimbal, the L pod and a stuck-on jet; the harmless mistakes refused
                var eng = v.FindPartModulesImplementing<ModuleEngines>().Single();
                var gim = v.FindPartModulesImplementing<ModuleGimbal>().Single();
                eng.EngineIgnited = true;
                Assert.Equal("OK\nOK\nOK\nOK\nREFUSE: MODE T NOT OFFERED\nREFUSE: ALREADY BOUND\nOK\nOK\nOK\n", b.Run(
                    "PRINT ADDONS:BRATENO:FAILSET(\"MPS 02\", \"E1\", \"40\", \"P\"). PRINT ADDONS:BRATENO:FAILBIND(\"mps 02\", \"e1\", \"6\"). "
                    + "PRINT ADDONS:BRATENO:FAILSET(\"MPS 03\", \"E1\", \"\", \"P\"). PRINT ADDONS:BRATENO:FAILBIND(\"MPS 03\", \"E1\", \"6;6\"). "
                    + "PRINT ADDONS:BRATENO:FAILSET(\"MPS 01\", \"E1\", \"\", \"T\"). PRINT ADDONS:BRATENO:FAILBIND(\"MPS 03\", \"E1\", \"6\"). "
                    + "PRINT ADDONS:BRATENO:FAILSET(\"RCS 01\", \"L ALL\", \"\", \"T\"). PRINT ADDONS:BRATENO:FAILSET(\"RCS 04\", \"F1U\", \"STUCK ON\", \"P\"). "
                    + "PRINT ADDONS:BRATENO:FAILSET(\"RCS 02\", \"R ALL\", \"40\", \"P\"). WAIT 2."));
                Assert.Equal(40f, eng.thrustPercentage);
                Assert.True(gim.gimbalLock);
                Assert.Equal("F 4 4 L 2 0 R 6 6", Flat(Get(b, "ADDONS:BRATENO:RCSPOD")));
                Assert.Equal("MPS 02 E1 1 1 1 MPS 03 E1 1 1 1 RCS 01 L ALL 0 2", Flat(Get(b, "ADDONS:BRATENO:FAILSTAT")).Substring(0, 48));
                // the stuck-on jet fires with no command, drawing its monopropellant; the tally leaves it out
                float mono = (float)v.parts[1].Resources[0].amount;
                b.Host.Wait(10);
                Assert.Equal(2f, rcs(2).thrustForces[1]);
                Assert.True(rcs(2).thrusterFX[1].Active);
                Assert.True(v.parts[1].Resources[0].amount < mono);
                Assert.Equal(0, D(((kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:RCSDV"))[2]), 1e-6);
                // the R pod capped to 40 %: its jets pushing -x fire on two ticks of five
                FlightInputHandler.state.X = -1;
                b.Host.Wait(1);
                int fired = 0;
                for (int i = 0; i < 100; i++)
                {
                    b.Host.Wait(1);
                    fired += (rcs(3).thrustForces[0] > 0 ? 1 : 0) + (rcs(4).thrustForces[0] > 0 ? 1 : 0);
                }
                FlightInputHandler.state.X = 0;
                Assert.InRange(fired / 200.0, 0.38, 0.42);
                // the wrong fix is refused, the right one heals the pod after its 5 s
                Assert.Equal("REFUSE: WRONG FIX MANIFOLD CLOSE (MANIFOLD VALVES RE-OPEN)\nOK\n", b.Run(
                    "PRINT ADDONS:BRATENO:FAILFIX(\"RCS 01\", \"L ALL\", \"MANIFOLD CLOSE\"). "
                    + "PRINT ADDONS:BRATENO:FAILFIX(\"RCS 01\", \"L ALL\", \"MANIFOLD VALVES RE-OPEN\")."));
                Assert.Equal("MANIFOLD VALVES RE-OPEN", ((kOS.Safe.Encapsulation.ListValue)((kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:FAILLIST"))[2])[6].ToString());
                b.Host.Wait(260);
                Assert.Equal("F 4 4 L 2 2 R 6 6", Flat(Get(b, "ADDONS:BRATENO:RCSPOD")));
                Assert.Equal(4, ((kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:FAILLIST")).Count);
                // the engine out last: shut down and kept from a restart
                Assert.Equal("OK\nOK\n", b.Run("PRINT ADDONS:BRATENO:FAILSET(\"MPS 01\", \"E1\", \"\", \"P\"). "
                    + "PRINT ADDONS:BRATENO:FAILBIND(\"MPS 01\", \"E1\", \"6\"). WAIT 2."));
                Assert.False(eng.EngineIgnited || eng.allowRestart);
            }
        }

        [Fact]
        public void SupervisorLatchesDrawsTheRigsJetsAndRulesOutImpossibleFailures()
        {
            using (var b = new Booted("rig.craft"))
            {
                // unlatched free play on orbit draws a stuck jet, named from the jets this craft has
                string o = b.Run("PRINT ADDONS:BRATENO:SIMHOST(\"OPS2\", \"RCS 04\"). PRINT ADDONS:BRATENO:SIMTICK(TIME, \"ORBIT\", FALSE, 1). "
                    + "PRINT ADDONS:BRATENO:SIMRAND(100000, 5, \"ORBIT\"). PRINT ADDONS:BRATENO:SIMRAND(0, 5, \"ORBIT\").");
                var l = o.Split('\n');
                Assert.Equal("OK", l[0]);
                var d = l[2].Split('|');
                Assert.Equal("RCS 04", d[0]);
                Assert.Contains(((kOS.Safe.Encapsulation.ListValue)Get(b, "ADDONS:BRATENO:RCSJETS")), j => j.ToString().StartsWith(d[1] + " "));
                Assert.Equal("", l[3]);
                // on the ascent, with the centre engine out: a second failure on it, or a second engine down, is refused;
                // the same failure again is no refusal
                Assert.Equal("OK\nOK\nRTN IMPSBLE: THAT SSME IS OUT\n\nRTN IMPSBLE: ASCENT THRUST (ONE ABORT MODE OPEN)\n", b.Run(
                    "PRINT ADDONS:BRATENO:SIMHOST(\"OPS1\", \"MPS 01;MPS 02\"). PRINT ADDONS:BRATENO:FAILSET(\"MPS 01\", \"C\", \"\", \"P\"). "
                    + "PRINT ADDONS:BRATENO:SIMCHECK(\"MPS 02\", \"C\", \"P\"). PRINT ADDONS:BRATENO:SIMCHECK(\"MPS 01\", \"C\", \"P\"). "
                    + "PRINT ADDONS:BRATENO:SIMCHECK(\"MPS 02\", \"L\", \"P\")."));
                // the latch takes its level and seed once; free play stops under it
                Assert.Equal("True\nFalse\nTrue 4\n\n", b.Run("PRINT ADDONS:BRATENO:SIMLATCH(4.9, 42). PRINT ADDONS:BRATENO:SIMLATCH(3, 43). "
                    + "SET s TO ADDONS:BRATENO:SIMSTATE. PRINT s[0] + \" \" + s[1]. PRINT ADDONS:BRATENO:SIMRAND(100000, 5, \"ORBIT\")."));
                // latched on orbit, the ticks offer a failure of a hosted code within a few minutes; the answer seats it
                b.Run("PRINT ADDONS:BRATENO:SIMHOST(\"OPS2\", \"RCS 04;RCS 01;OMS 01\").");
                string offer = "";
                for (int i = 0; i < 60 && offer == ""; i++, b.Host.Wait(250))
                    offer = b.Run("PRINT ADDONS:BRATENO:SIMTICK(TIME, \"ORBIT\", TRUE, 5).").Trim();
                var f = offer.Split('|');
                Assert.Contains(f[0], new[] { "RCS 04", "RCS 01", "OMS 01" });
                Assert.Equal("CONFIRMED\nNONE\n", b.Run("PRINT ADDONS:BRATENO:SIMRES(\"" + f[0] + "\", \"" + f[1] + "\", \"OK\"). "
                    + "PRINT ADDONS:BRATENO:SIMRES(\"" + f[0] + "\", \"" + f[1] + "\", \"OK\")."));
            }
        }

        static string Flat(kOS.Safe.Encapsulation.Structure s)
        {
            var l = s as kOS.Safe.Encapsulation.ListValue;
            return l == null ? s.ToString() : string.Join(" ", l.Select(Flat));
        }

        static double D(kOS.Safe.Encapsulation.Structure s) { return ((kOS.Safe.Encapsulation.ScalarValue)s).GetDoubleValue(); }

        static kOS.Safe.Encapsulation.Structure Get(Booted b, string expr)
        {
            b.Run("SET t_ TO " + expr + ".");
            return b.G("t_");
        }
    }
}
