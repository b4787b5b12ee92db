// BRATENO's start, its TAEM guidance (example/taem.ks) and its fly-by-wire channel through the booted host.
using System.Linq;
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class BratenoTests
    {
        // hand-off hold parameters: stick shaping (3), rate limit, gain, rate cap, authority floor and
        // share, rate-limit time, integral time and limit, (unused 11-13), capture rate and time,
        // authority refresh ticks, maximum hold time
        const string HoPar = "LIST(0.1, 0.1, 0.1, 0.5, 1, 10, 0.1, 0.8, 0.04, 2, 0.3, 0, 0, 0, 0.5, 2, 10, 60)";

        [Fact]
        public void BratenoRegistersAtStartAndAnswers()
        {
            using (var b = new Booted())
            {
                Assert.Contains("[TelviRia] registered BRATENO with kOS", UnityEngine.Debug.Lines);
                Assert.Equal("True\nFalse\nTGSETUP first ()\n", b.Run("PRINT ADDONS:BRATENO:AVAILABLE. PRINT ADDONS:BRATENO:TGREADY. "
                    + "PRINT ADDONS:BRATENO:TGCYCLE(LEXICON(), LEXICON(), LIST())."));
                // a TAEM constant missing from the text leaves the guidance unset and says which
                Assert.Equal("False\n", b.Run("PRINT ADDONS:BRATENO:TGSETUP(\"GLOBAL TG_FT IS 0.3048.\", \"\")."));
                Assert.StartsWith("KeyNotFoundException: constant ", b.Run("PRINT ADDONS:BRATENO:TGERROR.").Trim());
                Assert.DoesNotContain(b.Host.Log, l => l.Contains("[kOS] addon BRATENO failed"));
            }
        }

        [Fact]
        public void TaemScriptSetsUpTheGuidanceFromTheArchiveAndCyclesIt()
        {
            using (var b = new Booted())
            {
                string o = b.RunFile("taem.ks");
                Assert.StartsWith("TGSETUP: True\nTGREADY: True\n", o);
                Assert.Equal(3, o.Split("TGCYCLE: []\n").Length - 1);
                // the cycles wrote the guidance's state back into the script's tg: energy, geometry, a load command
                var tg = (Lexicon)b.G("tg");
                Assert.InRange(((ScalarValue)tg[new StringValue("eow")]).GetDoubleValue(), 47000, 47200);
                Assert.True(tg.ContainsKey(new StringValue("g")));
                Assert.NotEqual(0, ((ScalarValue)tg[new StringValue("nzc")]).GetDoubleValue());
            }
        }

        [Fact]
        public void FlyByWireChannelFliesTheArmedHoldThenLetsGo()
        {
            using (var b = new Booted())
            {
                var v = b.Host.Vessel;
                FlightInputHandler.state.pitch = 0.25f;
                string armed = b.Run("PRINT ADDONS:BRATENO:HOHOLD(LIST(TRUE, R(30, 0, 0), FALSE, FALSE, LIST(0, 0, 0), " + HoPar
                    + ", V(0, 0, 0), V(0, 0, 0), FALSE)). WAIT 3.");
                Assert.Equal("\n", armed);
                Assert.Contains(b.Host.Log, l => l.StartsWith("[TelviRia] hand-off hold FLYING"));
                // the hold turns the craft toward a target 30 degrees off: the channel commands it
                float pitch = v.ctrlState.pitch, roll = v.ctrlState.roll, yaw = v.ctrlState.yaw;
                Assert.True(System.Math.Abs(pitch) + System.Math.Abs(roll) + System.Math.Abs(yaw) > 0.05);
                Assert.NotEqual(0.25f, pitch);
                // the pilot's stick is what reached the channel before it wrote
                Assert.Contains("[0] = 0.25", b.Run("PRINT ADDONS:BRATENO:FBWPILOT."));
                // off: the handler unhooks itself on the next frame and the pilot's input goes through
                b.Run("PRINT ADDONS:BRATENO:HOHOLDOFF. WAIT 2.");
                Assert.Equal(0.25f, v.ctrlState.pitch);
                Assert.DoesNotContain(v.OnFlyByWire.GetInvocationList(), d => d.Method.Name == "YjFbw");
                FlightInputHandler.state.pitch = 0;
            }
        }

        [Fact]
        public void YawJetAxesPutTheJetsOnYawAndBack()
        {
            using (var b = new Booted())
            {
                var rcs = b.Host.Vessel.FindPartModulesImplementing<ModuleRCS>().Single();
                rcs.enableRoll = false;
                Assert.Equal("True\n", b.Run("PRINT ADDONS:BRATENO:YAWJETAXES(TRUE)."));
                Assert.False(rcs.enablePitch || rcs.enableRoll || rcs.enableX || rcs.enableY || rcs.enableZ);
                Assert.True(rcs.enableYaw);
                // a second on keeps the axes saved the first time
                b.Run("PRINT ADDONS:BRATENO:YAWJETAXES(TRUE). PRINT ADDONS:BRATENO:YAWJETAXES(FALSE).");
                Assert.True(rcs.enablePitch && rcs.enableX && rcs.enableY && rcs.enableZ);
                Assert.False(rcs.enableRoll);
            }
        }
    }
}
