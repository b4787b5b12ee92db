// Time warp, action groups and the player's keys from the script: SET WARP TO n through the
// rails gate, AG4 into the manual MECO latch, PRESS into the key queue; run from the start.
using System.Linq;
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class KeyTests
    {
        [Fact]
        public void WarpHeldForTheSettleThenReleased()
        {
            using (var b = new Booted())
            {
                try
                {
                    b.Run("SET d TO ADDONS:BRATENO:O2DAPSET(LIST(\"AUTO\", \"INRTL\", \"INRTL\", \"HOLD\", V(0,0,1), V(0,1,0), V(1,0,0), 1, 1, FALSE))."
                        + " SET a TO ADDONS:BRATENO:RAILSARM(\"HOLD\", 0). SET x TO ADDONS:BRATENO:RAILSINFO."
                        + " SET WARP TO 2. SET w0 TO WARP. SET s0 TO ADDONS:BRATENO:RAILSSETTLING."
                        + " WAIT 1. SET w1 TO WARP. SET s1 TO ADDONS:BRATENO:RAILSSETTLING. WAIT 5. SET w2 TO WARP. SET i TO ADDONS:BRATENO:RAILSINFO.");
                    Assert.Equal("", b.G("d").ToString());
                    Assert.Equal("", b.G("a").ToString());
                    // held: still at 1x while the settle runs
                    Assert.Equal(0, b.D("w0"));
                    Assert.Equal("True", b.G("s0").ToString());
                    Assert.Equal(0, b.D("w1"));
                    Assert.Equal("True", b.G("s1").ToString());
                    // released once settled (three quiet frames): at 10x, the vessel on rails
                    Assert.Equal(2, b.D("w2"));
                    Assert.True(b.Host.Vessel.packed);
                    var i = (Lexicon)b.G("i");
                    Assert.Equal(1, ((ScalarValue)i[new StringValue("packs")]).GetDoubleValue());
                    string log = i[new StringValue("log")].ToString();
                    Assert.Contains("held for the settle", log);
                    Assert.Contains("RAILS settle: SETTLED after 0 impulses, 3 frames", log);
                    Assert.Contains("RAILS warp request (index 2) released after the settle (SETTLED", log);
                    // back to 1x: off rails at once, nothing held
                    b.Run("SET WARP TO 0. SET w3 TO WARP. SET i TO ADDONS:BRATENO:RAILSINFO.");
                    Assert.Equal(0, b.D("w3"));
                    Assert.False(b.Host.Vessel.packed);
                    Assert.Equal(1, ((ScalarValue)((Lexicon)b.G("i"))[new StringValue("unpacks")]).GetDoubleValue());
                }
                finally { b.Run("SET WARP TO 0. SET a TO ADDONS:BRATENO:RAILSARM(\"OFF\", 0)."); b.Host.Wait(101); }
            }
        }

        [Fact]
        public void Ag4LatchesTheManualMeco()
        {
            using (var b = new Booted("orbiter.craft"))
            {
                try
                {
                    // idle: a press counts as early (-1), once; armed with the main engine lit: latched (1), once
                    b.Run("LOCK THROTTLE TO 1. SET r TO ADDONS:BRATENO:ASCMECO(LIST(3)). WAIT 2. AG4 ON. WAIT 1."
                        + " SET e TO ADDONS:BRATENO:ASCMECOTAKE. SET e2 TO ADDONS:BRATENO:ASCMECOTAKE."
                        + " SET a TO ADDONS:BRATENO:ASCMECO(LIST(1)). WAIT 1. SET n TO ADDONS:BRATENO:ASCMECOTAKE. TOGGLE AG4. WAIT 1."
                        + " SET t TO ADDONS:BRATENO:ASCMECOTAKE. SET t2 TO ADDONS:BRATENO:ASCMECOTAKE.");
                    Assert.Equal(-1, b.D("e"));
                    Assert.Equal(0, b.D("e2"));
                    Assert.Equal(0, b.D("n"));
                    Assert.Equal(1, b.D("t"));
                    Assert.Equal(0, b.D("t2"));
                    Assert.False(b.Host.Vessel.ActionGroups[KSPActionGroup.Custom04]);
                }
                finally { b.Run("SET a TO ADDONS:BRATENO:ASCMECO(LIST(3))."); }
            }
        }

        [Fact]
        public void TypedKeysComeBackInOrder()
        {
            using (var b = new Booted())
            {
                // the key pad starts on the first frame; each PRESS is a frame of its own
                b.Run("WAIT 1. SET m TO ADDONS:BRATENO:KEYLOCK(\"TYPE\"). PRESS \"Alpha1\". PRESS \"KeypadPeriod\". PRESS \"Keypad5\"."
                    + " PRESS \"Space\". PRESS \"Backspace\". SET k TO ADDONS:BRATENO:KEYS. SET k2 TO ADDONS:BRATENO:KEYS."
                    + " SET s TO ADDONS:BRATENO:KEYLOCK(\"STAGE\"). PRESS \"Alpha2\". PRESS \"Space\". SET k3 TO ADDONS:BRATENO:KEYS."
                    + " SET o TO ADDONS:BRATENO:KEYLOCK(\"OFF\"). PRESS \"Space\". SET k4 TO ADDONS:BRATENO:KEYS. SET x TO ADDONS:BRATENO:KEYLOCK(\"ENTER\").");
                Assert.Equal("TYPE", b.G("m").ToString());
                // the stage key (Space, as bound) types ENT
                Assert.Equal(new[] { "1", ".", "5", "ENT", "BKSP" }, ((ListValue)b.G("k")).Select(x => x.ToString()));
                Assert.Empty((ListValue)b.G("k2"));
                Assert.Equal(new[] { "ENT" }, ((ListValue)b.G("k3")).Select(x => x.ToString()));
                Assert.Empty((ListValue)b.G("k4"));
                Assert.Equal("ERROR: NO KEY MODE 'ENTER' (STAGE / TYPE / OFF)", b.G("x").ToString());
            }
        }
    }
}
