// BRATENO's guidance coprocessors through the booted host, on the constants under tests/data/.
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class GuidanceTests
    {
        static double N(Lexicon l, string k) { return ((ScalarValue)l[new StringValue(k)]).GetDoubleValue(); }

        [Fact]
        public void AlGuidanceFollowsTheGlideslopeAndPullsUpOntoTheCircle()
        {
            using (var b = new Booted())
            {
                Assert.Equal("True\n", b.RunFile("al.ks"));
                // on the outer glideslope, x negative before the threshold: h_ref 6 km out is (6000 - 2286) tan 20
                double n1 = double.Parse(b.Run("PRINT ADDONS:BRATENO:ALSTEP(ags, nav, fc)."));
                var ags = (Lexicon)b.G("ags");
                Assert.InRange(N(ags, "h_ref"), 1351, 1353);
                // 52 m low: the load command rises
                double n2 = double.Parse(b.Run("SET nav[\"h\"] TO 1300. PRINT ADDONS:BRATENO:ALSTEP(ags, nav, fc)."));
                Assert.InRange(n1, 0.93, 0.95);
                Assert.True(n2 > n1 + 0.1);
                // the pull-up (FSGS) on the circle: commanded from its own terms, and they follow the height
                b.Run("SET nav TO LEXICON(\"x\", -3000, \"y\", 0, \"h\", 300, \"h_dot\", -40, \"v_g\", 150, \"tas\", 155, \"v_i\", 155, "
                    + "\"gamma\", -15, \"eas\", 150, \"psi_gnd\", 0, \"y_dot\", 0, \"mach\", 0.45, \"qbar\", 13800, \"wowlon\", FALSE, "
                    + "\"flatturn\", FALSE). SET ags[\"p_mode\"] TO 3. PRINT ADDONS:BRATENO:ALSTEP(ags, nav, fc).");
                double c1 = N(ags, "nz_c");
                Assert.InRange(N(ags, "h_ref_t"), 319, 320.5);
                Assert.Equal(N(ags, "nz_c3") + N(ags, "nz_c4"), c1, 9);
                b.Run("SET nav[\"h\"] TO 340. PRINT ADDONS:BRATENO:ALSTEP(ags, nav, fc).");
                Assert.InRange(N(ags, "nz_c4"), 0, 0.01);
                Assert.NotEqual(c1, N(ags, "nz_c"), 3);
                Assert.Equal("\n", b.Run("PRINT ADDONS:BRATENO:ALERROR."));
            }
        }
    }
}
