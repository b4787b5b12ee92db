// The ship in the script and the autopilot pass: jobs on orbiter.craft (a main engine and two OMS
// engines, gimballed and lit; the elbow hinge), run from the start and read on the vessel across frames.
using System;
using System.Linq;
using Expansions.Serenity;
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class ShipTests
    {
        static ModuleEngines[] Engines(Booted b, string part)
        {
            return b.Host.Vessel.parts.Where(p => p.name == part).Select(p => p.FindModuleImplementing<ModuleEngines>()).ToArray();
        }

        static double At(Structure l, int i) { return ((ScalarValue)((ListValue)l)[i]).GetDoubleValue(); }

        [Fact]
        public void EngIndAndOmsHold()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                b.Run("LOCK THROTTLE TO 0.8. SET n TO ADDONS:BRATENO:ENGIND(\"exampleOms\", 50). SET z TO ADDONS:BRATENO:ENGIND(\"nosuch\", 50). WAIT 5.");
                var main = Engines(b, "exampleMain")[0];
                Assert.Equal(2, b.D("n"));
                Assert.Equal(0, b.D("z"));
                Assert.All(Engines(b, "exampleOms"), e => Assert.Equal(15f, e.finalThrust, 3));   // 30 kN at its own 50 %
                Assert.Equal(0.8f, main.currentThrottle, 4);
                // the interlock with nothing armed zeroes kOS's throttle; its own throttle stays
                b.Run("SET n TO ADDONS:BRATENO:ENGIND(\"exampleOms\", 50). SET h TO ADDONS:BRATENO:OMSHOLD(FALSE). WAIT 5.");
                Assert.Equal(0f, b.Host.Vessel.ctrlState.mainThrottle);
                Assert.Equal(0f, main.finalThrust);
                Assert.All(Engines(b, "exampleOms"), e => Assert.Equal(0.5f, e.currentThrottle, 4));
                b.Run("SET h TO ADDONS:BRATENO:OMSHOLDOFF. WAIT 5.");
                Assert.Equal(0.8f, main.currentThrottle, 4);
                Assert.Equal(160f, main.finalThrust, 2);
            }
        }

        [Fact]
        public void AscDapCommandsTowardTheTarget()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                // Wn 0.5, zeta 0.7, 5 deg/s, no integral, model every 0.5 s, no feedforward, target kept 5 s;
                // the I-hat polynomial constant
                b.Run("LOCK THROTTLE TO 1. WAIT 2. SET a TO ADDONS:BRATENO:ASCDAP(LIST(LIST(0.5, 0.7, 5, 0, 0.5, 0, 5), LIST(0,0,5, 0,0,1, 0,0,5, 0,0,0), FALSE)).");
                Assert.Equal("", b.G("a").ToString());
                var c = b.Host.Vessel.ctrlState;
                float[] Cmd(string tgt)
                {
                    b.Run("SET t TO ADDONS:BRATENO:ASCDAPTGT(" + tgt + ", LIST()). WAIT 3. SET s TO ADDONS:BRATENO:ASCDAPSTATE.");
                    var u = (kOS.Suffixed.Vector)((ListValue)b.G("s"))[5];
                    // the commands are on the vessel: pitch, roll, yaw
                    Assert.Equal((float)u.X, c.pitch, 5);
                    Assert.Equal((float)u.Y, c.roll, 5);
                    Assert.Equal((float)u.Z, c.yaw, 5);
                    return new[] { c.pitch, c.roll, c.yaw };
                }
                // the attitude now is R(-90, 0, 0); a target 2 deg off in pitch, 1 in roll, 1.5 in yaw (Euler
                // angles near their lock), then the same the other way
                var up = Cmd("R(-87.5, -36.37, 37.37)");
                var e = (kOS.Suffixed.Vector)((ListValue)b.G("s"))[3];
                Assert.Equal(2, e.X, 1);
                Assert.Equal(1, e.Y, 1);
                Assert.Equal(1.5, e.Z, 1);
                var down = Cmd("R(-87.5, 142.63, -143.63)");
                b.Run("SET o TO ADDONS:BRATENO:ASCDAPOFF.");
                Assert.Equal(3, At(b.G("s"), 1));   // three gimballed engines in the model
                for (int i = 0; i < 3; i++)
                {
                    Assert.NotEqual(0f, up[i]);
                    Assert.Equal(-Math.Sign(up[i]), Math.Sign(down[i]));
                }
            }
        }

        [Fact]
        public void LeverLive()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                try
                {
                    FlightInputHandler.state.mainThrottle = 0.3f;
                    b.Run("WAIT 3. SET l TO ADDONS:BRATENO:LEVERLIVE.");
                    Assert.Equal("True", b.G("l").ToString());
                    // the lever is the pilot's throttle; the fly-by-wire mod adds nothing to the vessel's
                    Assert.Equal(0.3f, b.Host.Vessel.ctrlState.mainThrottle, 5);
                    Assert.Equal(60f, Engines(b, "exampleMain")[0].finalThrust, 2);
                }
                finally { FlightInputHandler.state.mainThrottle = 0f; }
            }
        }

        [Fact]
        public void AutostrutOnAShipPart()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                b.Run("SET p TO SHIP:PARTS[2]. SET m TO ADDONS:BRATENO:ASTRUT(p, \"heaviest\"). SET e TO ADDONS:BRATENO:ASTRUT(p, \"sideways\").");
                Assert.Equal("Heaviest", b.G("m").ToString());
                Assert.Equal("ERROR: no autostrut mode 'sideways'", b.G("e").ToString());
                var part = b.Host.Vessel.parts[2];
                Assert.Equal("exampleMain", part.name);
                Assert.Equal(Part.AutoStrutMode.Heaviest, part.autoStrutMode);
            }
        }

        [Fact]
        public void ArmGotoMovesTheElbow()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                b.Run("SET d TO ADDONS:BRATENO:ARMDRIVE(LIST(SHIP:PARTS[1])). SET k TO ADDONS:BRATENO:ARMDAMP(0). SET g TO ADDONS:BRATENO:ARMGOTO(LIST(45), 4, 0).");
                Assert.Equal("", b.G("d").ToString());
                // the joint's drive: spring 100 (motor output 100 at its 100 % limit), damper 10 (damping 10)
                Assert.Contains("k 100, c 10 -> 10", ((ListValue)b.G("k"))[0].ToString());
                // the 4 s move, the drive kept alive by a call each 40 frames
                for (int i = 0; i < 6; i++) b.Run("WAIT 40. SET a TO ADDONS:BRATENO:ARMALIVE.");
                b.Run("SET s TO ADDONS:BRATENO:ARMSTATE. SET f TO ADDONS:BRATENO:ARMFREE(\"done\").");
                Assert.Equal("True", ((ListValue)b.G("s"))[3].ToString());
                var h = b.Host.Vessel.parts[1].FindModuleImplementing<ModuleRoboticServoHinge>();
                Assert.Equal(45f, h.targetAngle, 3);
                Assert.Equal(45f, h.driveTargetAngle, 3);
            }
        }

        [Fact]
        public void OmsLineSumsTwoEngines()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                b.Run("LOCK THROTTLE TO 1. WAIT 2. SET p TO SHIP:PARTS. SET l TO ADDONS:BRATENO:OMSLINE(LIST(p[3]:UID, p[4]:UID), \"meas\"). SET one TO ADDONS:BRATENO:OMSLINE(LIST(p[3]:UID, \"99\"), \"meas\").");
                // two 30 kN engines at x = +-1 beside the CoM: 60 kN along the nose, no torque
                var l = b.G("l");
                Assert.Equal(60, At(l, 1), 3);
                Assert.Equal(0, At(l, 5), 3);
                Assert.Equal(1, At(l, 6));
                Assert.Equal(2, At(l, 7));
                // a uid not on the vessel: one engine, flagged short; its 30 kN at 1 m gives 30 kN m of yaw
                var one = b.G("one");
                Assert.Equal(30, At(one, 1), 3);
                Assert.Equal(30, At(one, 5), 3);
                Assert.Equal(1 | 8, At(one, 6));
            }
        }

        [Fact]
        public void AscMecoLimiterThrottlesDown()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                try
                {
                    // 260 kN on 2.8 t is 93 m/s2; armed at 20 m/s2 with the gate on, the limiter cuts to 20 * 2.8 / 260
                    b.Run("LOCK THROTTLE TO 1. SET a TO ADDONS:BRATENO:ASCMECO(LIST(1, 20)). SET g TO ADDONS:BRATENO:ASCMECO(LIST(4, 1)). WAIT 10. SET s TO ADDONS:BRATENO:ASCMECOSTATE.");
                    var s = (ListValue)b.G("s");
                    double cap = 20 * 2.8 / 260;
                    Assert.Equal("True", s[1].ToString());
                    Assert.Equal(cap, At(s, 2), 4);
                    Assert.Equal(20, At(s, 4), 3);
                    Assert.All(b.Host.Vessel.FindPartModulesImplementing<ModuleEngines>(), e => Assert.Equal(cap, e.currentThrottle, 4));
                }
                finally { b.Run("SET a TO ADDONS:BRATENO:ASCMECO(LIST(4, 0)). SET a TO ADDONS:BRATENO:ASCMECO(LIST(3))."); }
            }
        }

        [Fact]
        public void GuardKeepsKosThrottle()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                b.Run("LOCK THROTTLE TO 0.4. WAIT 1.");
                // a fly-by-wire handler that edits the throttle after the autopilot pass
                b.Host.Vessel.OnFlyByWire += s => s.mainThrottle = 0.9f;
                b.Run("WAIT 5.");
                Assert.Equal(0.4f, b.Host.Vessel.ctrlState.mainThrottle, 5);
                Assert.Equal(80f, Engines(b, "exampleMain")[0].finalThrust, 2);
                Assert.Contains(b.Host.Log, l => l.Contains("guard: final 0.900 vs kOS 0.400"));
            }
        }
    }
}
