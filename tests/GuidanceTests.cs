// BRATENO's guidance coprocessors through the booted host, on the constants under tests/data/.
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class GuidanceTests
    {
        static double N(Lexicon l, string k) { return ((ScalarValue)l[new StringValue(k)]).GetDoubleValue(); }
        static double N(ListValue l, int i) { return ((ScalarValue)l[i]).GetDoubleValue(); }
        // sets a global to an expression (after the given lines) and returns it
        static Structure Get(Booted b, string name, string expr, string pre = "") { b.Run(pre + " SET " + name + " TO " + expr + "."); return b.G(name); }
        static double Num(string printed) { return double.Parse(printed, System.Globalization.CultureInfo.InvariantCulture); }

        [Fact]
        public void AlGuidanceFollowsTheGlideslopeAndPullsUpOntoTheCircle()
        {
            using (var b = new Booted())
            {
                Assert.Equal("True\n", b.RunFile("al.ks"));
                // on the outer glideslope, x negative before the threshold: h_ref 6 km out is (6000 - 2286) tan 20
                double n1 = Num(b.Run("PRINT ADDONS:BRATENO:ALSTEP(ags, nav, fc)."));
                var ags = (Lexicon)b.G("ags");
                Assert.InRange(N(ags, "h_ref"), 1351, 1353);
                // 52 m low: the load command rises
                double n2 = Num(b.Run("SET nav[\"h\"] TO 1300. PRINT ADDONS:BRATENO:ALSTEP(ags, nav, fc)."));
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
                // the alpha command held to its rate once, then within it: the trim integrates again
                b.Run("SET f TO LEXICON(\"trim\", 0, \"alpha_rl\", 0, \"nz_sat\", 0, \"alpha_ff\", 0, \"rl_bind\", 0). "
                    + "PRINT ADDONS:BRATENO:FCALALPHA(f, 1, 14500, 0.47, 0.1, 30). PRINT ADDONS:BRATENO:FCALALPHA(f, 1, 14500, 0.47, 100, 30). "
                    + "PRINT ADDONS:BRATENO:FCALTRIM(f, 1.2, 1, 14500, 0.1).");
                var f = (Lexicon)b.G("f");
                Assert.Equal(0, N(f, "rl_bind"));
                Assert.True(N(f, "trim") > 0);
            }
        }

        [Fact]
        public void DapTickMovesTheSurfacesWithTheRates()
        {
            using (var b = new Booted())
            {
                // level rates: the four elevons alike (no aileron), the flap trimming, both rudder panels at the speedbrake's 10
                b.RunFile("dap.ks");
                var s1 = (ListValue)Get(b, "d1", "ADDONS:BRATENO:DAPTICK(dapin)");
                Assert.Equal(N(s1, 0), N(s1, 2));
                Assert.Equal(10, N(s1, 5));
                // the same state, pitching up at 1.1 deg/s and rolling at 1.1 deg/s: the elevons go down and split
                b.RunFile("dap.ks");
                var s2 = (ListValue)Get(b, "d2", "ADDONS:BRATENO:DAPTICK(dapin)", "SET dapin[0] TO V(0.02, -0.02, 0).");
                Assert.True(N(s2, 0) + N(s2, 2) > N(s1, 0) + N(s1, 2) + 1);
                Assert.True(System.Math.Abs(N(s2, 0) - N(s2, 2)) > 0.5);
                Assert.Equal("\n", b.Run("PRINT ADDONS:BRATENO:DAPERROR."));
            }
        }

        [Fact]
        public void EntryGuidanceBanksForTheDragItMeasures()
        {
            using (var b = new Booted())
            {
                // 64 km up at 6400 m/s, 3378 km short of the target: the family gives u 0.67, a 60 deg reference
                b.RunFile("epr.ks");
                string step = "SET bk TO ADDONS:BRATENO:EGSTEP(LIST(FALSE, V(6441000, 0, 0), V(-45, 6400, 600), 5, 30, 0, 1, {0}, 40, -1, 100, 5)).";
                Assert.Equal("\n", b.RunFile("eg.ks"));
                b.Run(string.Format(step, 9));
                double high = b.D("bk");
                Assert.InRange(b.D("EPR_GS_RNG"), 3.37e6, 3.385e6);
                Assert.InRange(b.D("EPR_GS_U"), 0.66, 0.68);
                // less drag than the reference asks (6 against 8.3 m/s^2): a steeper bank, alpha modulated up
                b.RunFile("eg.ks");
                b.Run(string.Format(step, 6));
                Assert.InRange(high, 55.5, 59.9);
                Assert.True(b.D("bk") > high + 1);
                Assert.True(b.D("EPR_GS_ACMD") > 40);
                // the parasitic tables read half a bracket below alpha's first one: its first row
                b.Run("SET EPR_PAR_SHIFT TO 3.5.");
                b.RunFile("eg.ks");
                Assert.Equal("", b.Run(string.Format(step, 9)));
                Assert.InRange(b.D("bk"), 55.5, 59.9);
            }
        }

        [Fact]
        public void GlideGuidanceGivesNzAndAlpha()
        {
            using (var b = new Booted())
            {
                b.RunFile("epr.ks");
                Assert.Equal("\n", b.RunFile("gr.ks"));
                // 30 km, 1200 m/s, 1197 Pa (Mach 4): the load rises with alpha, and alpha for a load inverts it
                double nz10 = Num(b.Run("PRINT ADDONS:BRATENO:GRNZ(LIST(10, 30000, 1200, 1197))."));
                double nz20 = Num(b.Run("PRINT ADDONS:BRATENO:GRNZ(LIST(20, 30000, 1200, 1197))."));
                Assert.True(nz20 > 2 * nz10 && nz10 > 0.5);
                double a = Num(b.Run("PRINT ADDONS:BRATENO:GRAFN(LIST(" + nz20.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ", 30000, 1200, 0, 40, 1197))."));
                Assert.InRange(a, 19.9, 20.1);
                // the pull-out (iphase 5) asks nzc 0.5 over a 10 deg glide: alpha 16.8 wanted, 2 deg/s toward it
                Assert.Equal(11, Num(b.Run("PRINT ADDONS:BRATENO:GRFCS(LIST(0.5, 30000, 1200, -10, 0, 0, 0, 1197)).")));
                Assert.Equal(11, N((Lexicon)b.G("GR"), "acmd"));
                Assert.Equal(12, Num(b.Run("PRINT ADDONS:BRATENO:GRFCS(LIST(0.5, 30000, 1200, -10, 0, 0, 0, 1197)).")));
            }
        }

        [Fact]
        public void Rtm2PitchesForTheClimbAndReachesTheSite()
        {
            using (var b = new Booted())
            {
                b.RunFile("rt.ks");
                var r1 = (ListValue)Get(b, "m", "ADDONS:BRATENO:RTM2(m2)");
                // climbing at 150 m/s: 26.2 deg above the 10 deg cant; the site 333.6 km back, 87.7 km inside reach
                Assert.InRange(N(r1, 0), 26.1, 26.4);
                Assert.Equal(N(r1, 0) + 10, N(r1, 1), 9);
                Assert.Equal("True", r1[3].ToString());
                Assert.InRange(N(r1, 4), -88, -87.4);
                Assert.InRange(N(r1, 5), 333.5, 333.7);
                Assert.Equal("True", r1[7].ToString());
                // climbing at 60 m/s and 100 m/s slower: pitch up further, less reach to spare
                var r2 = (ListValue)Get(b, "m", "ADDONS:BRATENO:RTM2(m2)", "SET m2[1] TO V(60, 0, 1700).");
                Assert.InRange(N(r2, 0), 48, 48.5);
                Assert.True(N(r2, 4) > N(r1, 4) + 40);
            }
        }

        // starts PADSEARCH on the stages' input and waits for its handle h
        static void Pad(Booted b)
        {
            b.Run("SET h TO ADDONS:BRATENO:PADSEARCH(LEXICON(\"c\", c, \"etl\", etl, \"ard\", ard, \"bgl\", TRUE)).");
            // the search runs on its own threads: wait in real time, up to a minute
            for (int i = 0; i < 3000 && b.Run("PRINT h:DONE.") != "True\n"; i++) System.Threading.Thread.Sleep(20);
            Assert.Equal("\n", b.Run("PRINT h:ERROR."));
        }

        [Fact]
        public void PadSearchFindsTheAbortBoundariesAndTheGlideWindows()
        {
            using (var b = new Booted())
            {
                b.RunFile("pad.ks");
                Pad(b);
                // ETL: one engine out at 29 s (449 m/s) or later still reaches the TAL site's cutoff speed
                var e = (Lexicon)Get(b, "r", "h:ETL");
                Assert.Equal("True", e[new StringValue("done")].ToString());
                Assert.InRange(N(e, "etal"), 28, 31);
                Assert.InRange(N(e, "vi"), 430, 470);
                // ARD from separation at 155.6 s: TAL open from there, press to cutoff from 212 s (2390 m/s)
                var lv = (ListValue)((Lexicon)Get(b, "r", "h:ARD"))[new StringValue("lv")];
                Assert.Equal("open", ((Lexicon)lv[0])[new StringValue("note")].ToString());
                Assert.InRange(N((Lexicon)lv[0], "tb"), 155, 156);
                Assert.InRange(N((Lexicon)lv[1], "tb"), 205, 220);
                Assert.InRange(N((Lexicon)lv[1], "vb"), 2300, 2500);
                // BGL: the east-coast site is in gliding reach between 3440 and 3610 m/s
                var w = (ListValue)((Lexicon)Get(b, "r", "h:BGL"))[new StringValue("cont0")];
                Assert.Equal("ECS", w[2].ToString());
                Assert.InRange(N(w, 0), 3400, 3480);
                // a TAL site asking 150 m/s more, an east-coast site 170 km further: both later
                b.Run("SET etl[\"tls\"][\"ZZA\"][\"A\"] TO LIST(5950, 28, 0, 0). SET c[\"ASC_BGL_SITES\"][1] TO LIST(\"ECS\", 27.7, 13).");
                Pad(b);
                Assert.InRange(N((Lexicon)Get(b, "r", "h:ETL"), "etal"), 44, 47);
                Assert.True(N((ListValue)((Lexicon)Get(b, "r", "h:BGL"))[new StringValue("cont0")], 0) > N(w, 0) + 100);
            }
        }
    }
}
