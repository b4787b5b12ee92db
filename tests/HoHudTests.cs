// BRATENO's hand-off HUD feed (HOHUD) through the booted host: example/hohud.ks sets HOLO up on labels
// of a shown window and arms the feed; each rendered frame then writes the labels and $hdgLit.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class HoHudTests
    {
        [Fact]
        public void EachFrameWritesHolosLabelsAndTheBlinkFromTheVessel()
        {
            using (var b = new Booted())
            {
                b.RunFile("hohud.ks");
                // re-armed to run every frame; nose 20 deg up, the runway is out of view and the path marker off the glass
                const string read = "PRINT hdgLit + \" [\" + tgMsg[0]:TEXT + \"] \" + pKnum[0][0]:TEXT + \" \" + pAnum[1][0]:TEXT "
                    + "+ \" \" + sFpm[0]:IMAGE + \" [\" + pRwy[0][0]:IMAGE + \"]\".";
                Assert.Equal("\n", b.Run("SET hh[4] TO 100. PRINT ADDONS:BRATENO:HOHUD(hh). WAIT 1."));
                // $hdgLit blinks on the real-time clock; the message shows while it is lit
                string Lit() { return Math.Floor((double)Time.realtimeSinceStartup * 4d) % 2d == 0d ? "True" : "False"; }
                string Msg(string lit) { return lit == "True" ? "<color=#00ff00>SPEEDBRAKE</color>" : ""; }
                string l1 = Lit();
                Assert.Equal(l1 + " [" + Msg(l1) + "] <color=#00ff00>340</color> <color=#00ff00>39</color> blank.png []\n", b.Run(read));
                // levelled, 2 km lower and at half the dynamic pressure, 13 frames on
                var v = b.Host.Vessel;
                v.rootPart.transform.rotation = new Quaternion(0.7071068f, 0, 0, 0.7071068f);
                v.altitude -= 2000; v.dynamicPressurekPa /= 2;
                b.Run("WAIT 13.");
                string l2 = Lit();
                Assert.Equal(l2 + " [" + Msg(l2) + "] <color=#00ff00>240</color> <color=#00ff00>33</color> fpm.png [line.png]\n", b.Run(read));
                // the shown window drew them this frame
                Assert.Contains(GUI.Drawn, m => m.image != null && m.image.name == "fpm.png");
                Assert.Equal(l2 == "True", GUI.Drawn.Any(m => m.text == Msg("True")));
                // a state list short of the altitudes is refused, and the feed stays off
                Assert.Equal("error hdCsIn has 1 items, want 13\n0\n", b.Run("SET hh[1] TO LIST(TRUE). PRINT ADDONS:BRATENO:HOHUD(hh). "
                    + "SET n TO ADDONS:HOLO:HUDN. WAIT 5. PRINT ADDONS:HOLO:HUDN - n."));
            }
        }
    }
}
