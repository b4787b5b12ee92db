// Time warp, action groups and the player's keys from the script: SET WARP TO n through the
// rails gate, AG4 into the manual MECO latch, PRESS into the key queue; run from the start.
using UnityEngine;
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
                // the HOLD takes the vessel's place about its body (a body under it, if the host gave none)
                if (b.Host.Vessel.mainBody == null)
                {
                    var body = new GameObject("body").AddComponent<CelestialBody>();
                    body.transform.position = new Vector3(-700000, 0, 0);
                    b.Host.Vessel.mainBody = body;
                }
                try
                {
                    b.Run("WAIT 1. SET d TO ADDONS:BRATENO:O2DAPSET(LIST(\"AUTO\", \"INRTL\", \"INRTL\", \"HOLD\", V(0,0,1), V(0,1,0), V(1,0,0), 1, 1, FALSE))."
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
                finally { b.Run("SET WARP TO 0. SET a TO ADDONS:BRATENO:RAILSARM(\"OFF\", 0)."); }
            }
        }
    }
}
