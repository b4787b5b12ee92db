// The world the host builds (the Sun, Earth with its terrain and launch site, the Moon) and the jobs
// that read it, through the booted host: example/ship.craft flying near KSC, example/satellite.craft
// in orbit with a Principia flight plan.
using System.IO;
using System.Linq;
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class WorldTests
    {
        [Fact]
        public void LaunchSiteIsFoundAndItsTerrainGetsTheNearField()
        {
            using (var b = new Booted())
            {
                Assert.Equal("28.6083 -80.6041\n", b.Run("SET g TO ADDONS:BRATENO:CAPEGEO. PRINT g[0] + \" \" + g[1]."));
                // the Instantly addon outlived the main menu; a second later in flight, 61 km from KSC, it switches on
                var m = Planetarium.fetch.Home.pqsController.surfaceMaterial;
                Assert.Equal(30000f, m.GetFloat("_NearFieldEnd"));
                b.Run("WAIT 60.");
                Assert.Contains(b.Host.Log, l => l.StartsWith("[BratenoCapeNearField] ON KSC: camera 61.2 km from the centre, 1 material(s)"));
                Assert.Equal(60000f, m.GetFloat("_NearFieldEnd"));
                Assert.Equal(20000f, m.GetFloat("_BlendWidth"));
            }
        }

        [Fact]
        public void FlightPlanOfTheCraftIsReadBack()
        {
            using (var b = new Booted("satellite.craft"))
            {
                b.Run("SET p TO ADDONS:BRATENO:PRFPLN(TRUE). SET s TO p[\"plans\"][0][1].");
                Assert.Equal("True 1 0 2\n", b.Run("PRINT p[\"ok\"] + \" \" + p[\"n\"] + \" \" + p[\"sel\"] + \" \" + p[\"plans\"][0]:LENGTH."));
                Assert.Equal("6346 6358.6 V(0, 0, 24.8)\n", b.Run("PRINT s[\"ig\"] + \" \" + s[\"tc\"] + \" \" + s[\"dv\"]."));
                // the position read back is the craft's at any time, the home body having moved round the Sun
                foreach (var wait in new[] { "", "WAIT 1000. " })
                {
                    b.Run(wait + "SET p TO ADDONS:BRATENO:PRFPLN(TRUE). SET s TO p[\"plans\"][0][1].");
                    var r = ((kOS.Suffixed.Vector)((Lexicon)b.G("s"))[new StringValue("r")]).ToVector3D();
                    Assert.True((r - new Vector3d(0, -6871000, 0)).magnitude < 1);
                }
            }
        }

        [Fact]
        public void NodeSolveFeelsTheSunAndMoon()
        {
            using (var b = new Booted("satellite.craft"))
            {
                // a day on: the periapsis of the near-circular 400 km orbit, circularised there
                const string solve = "SET h TO ADDONS:BRATENO:NBSOLVE(LEXICON(\"mu\", 3.986004418e14, \"pole\", LIST(0.8788, 0.4772, 0), "
                    + "\"t0\", 1000, \"r\", LIST(0, 6771000, 0), \"v\", LIST(0, 0, 7672.6), \"ut\", 87400, \"type\", 1, \"when\", 2)). "
                    + "WAIT 1.";
                b.Run(solve);
                Assert.Equal("", Done(b, "h"));
                b.Run("SET w TO h:RESULT.");
                var with = (Lexicon)b.G("w");
                // the same with the home body alone: no third bodies
                var bodies = FlightGlobals.Bodies;
                FlightGlobals.Bodies = bodies.Where(x => x == Planetarium.fetch.Home).ToList();
                b.Run(solve);
                Assert.Equal("", Done(b, "h"));
                b.Run("SET w TO h:RESULT.");
                FlightGlobals.Bodies = bodies;
                var without = (Lexicon)b.G("w");
                Assert.Equal(2, ((ScalarValue)with[new StringValue("ev")]).GetDoubleValue());
                Assert.InRange(((ScalarValue)with[new StringValue("rp")]).GetDoubleValue(), 6770000, 6772000);
                // a day of the Sun's and Moon's pull moves the node by some kilometres
                Assert.InRange(Dist(with, without), 1000, 50000);
            }
        }

        /// <summary>Waits for the job h on its thread, a frame each 10 ms of real time, up to a minute; returns its ERROR.</summary>
        static string Done(Booted b, string h)
        {
            for (int i = 0; i < 6000 && b.Run("PRINT " + h + ":DONE.") != "True\n"; i++) { b.Run("WAIT 1."); System.Threading.Thread.Sleep(10); }
            return b.Run("PRINT " + h + ":ERROR.").Trim();
        }

        static double Dist(Lexicon a, Lexicon b)
        {
            var x = (ListValue)a[new StringValue("r")]; var y = (ListValue)b[new StringValue("r")];
            double s = 0;
            for (int i = 0; i < 3; i++) { double d = ((ScalarValue)x[i]).GetDoubleValue() - ((ScalarValue)y[i]).GetDoubleValue(); s += d * d; }
            return System.Math.Sqrt(s);
        }

        [Fact]
        public void DeorbitPlannerFliesAnEntryAndFindsTheBurn()
        {
            using (var b = new Booted())
            {
                b.RunFile("deorbit.ks");
                Assert.Equal("", Done(b, "arc"));
                Assert.Equal("", Done(b, "dp"));
                // one entry at bank 50 from the interface to TAEM: its ground arc
                Assert.InRange(double.Parse(b.Run("PRINT arc:RES[\"arc\"].").Trim(), System.Globalization.CultureInfo.InvariantCulture), 7.0e6, 9.0e6);
                // the burn: about 100 m/s some 17 minutes on, converged on KSC's path
                Assert.Equal("True True\n", b.Run("SET o TO dp:RES[\"out\"]. PRINT dp:RES[\"ok\"] + \" \" + o[\"converged\"]."));
                Assert.Equal("100 17\n", b.Run("PRINT ROUND(o[\"dv\"]) + \" \" + ROUND(o[\"tBurn\"] / 60)."));
                // a zero integration step is refused, on the handle
                b.Run("SET c[\"EPR_IDT\"] TO 0. SET arc TO ADDONS:BRATENO:DPARC(LEXICON(\"c\", c, \"g\", g, \"rei\", V(6491000, 0, 0), "
                    + "\"vei\", V(-163.3, 7798.3, 0), \"tRot\", 0, \"bank\", 50, \"aimLat\", 28.6, \"aimLng\", -80.6)).");
                Assert.Equal("ArgumentException: a step is not positive", Done(b, "arc"));
            }
        }

        [Fact]
        public void EntryFamilyUsesTheHomeBodysPressure()
        {
            using (var b = new Booted())
            {
                b.RunFile("fam.ks");
                Assert.Equal("", Done(b, "h"));
                // three banks flown to TAEM: the steeper the bank, the shorter the arc
                Assert.Equal("True 1433\ntaemvel 5873\ntaemalt 4484\ntaemalt 3217\n", b.Run("PRINT h:OK + \" \" + ROUND(h:TCOAST). "
                    + "PRINT h:END(0)[\"TERM_WHY\"] + \" \" + ROUND(h:END(0)[\"IARC\"] / 1000). PRINT h:END(1)[\"TERM_WHY\"] + \" \" + ROUND(h:END(1)[\"IARC\"] / 1000). "
                    + "PRINT h:END(2)[\"TERM_WHY\"] + \" \" + ROUND(h:END(2)[\"IARC\"] / 1000)."));
                // from apoapsis with a dip of 1 km into the air, missed by the doubled probes until a later revolution: the first descent
                b.Run("SET fam[\"vv\"] TO V(0, 7590.9 * 0.8788, 7590.9 * 0.4772). SET h TO ADDONS:BRATENO:FAMSTART(fam).");
                Assert.Equal("", Done(b, "h"));
                Assert.Equal("2598\n", b.Run("PRINT ROUND(h:TCOAST)."));
                // a lexicon without the constants: FAMSTART's own message names the first missing
                Assert.StartsWith("KeyNotFoundException: FAMSTART: no key", b.Run("SET x TO ADDONS:BRATENO:FAMSTART(LEXICON()). PRINT ADDONS:BRATENO:FAMERROR.").Trim());
            }
        }

        [Fact]
        public void OrbitalDapCommandsTheVessel()
        {
            using (var b = new Booted("satellite.craft"))
            {
                // a maneuver to a hold 120 degrees off in the LVLH frame, 1 deg deadband, 0.5 deg/s
                Assert.Equal("\n", b.Run("PRINT ADDONS:BRATENO:O2DAPSET(LIST(\"AUTO\", \"ATT\", \"LVLH\", \"MNVR\", V(1, 0, 0), V(0, 1, 0), "
                    + "V(0, 0, 1), 1, 0.5, FALSE)). WAIT 10."));
                Assert.Equal("True MNVR 10 120\n", b.Run("SET c TO ADDONS:BRATENO:O2DAPCYC(LIST(FALSE, 0)). PRINT c[0] + \" \" + c[3] + \" \" + c[13] + \" \" + ROUND(c[5])."));
                var c = b.Host.Vessel.ctrlState;
                Assert.True(c.pitch != 0 && c.roll != 0 && c.yaw != 0);
                b.Host.Wait(101);   // no kOS call for 100 ticks: the DAP lets go, as when a flight ends
            }
        }

        [Fact]
        public void FailuresSavedAtTheEndLoadBack()
        {
            string saved;
            using (var b = new Booted())
            {
                Assert.Equal("OK\n", b.Run("PRINT ADDONS:BRATENO:FAILSET(\"RCS 01\", \"FWD\", \"0\", \"T\")."));
                saved = Path.Combine(Path.GetTempPath(), "saved-" + System.Guid.NewGuid().ToString("N") + ".craft");
                File.Copy(b.Host.Save(), saved);
                Assert.Contains("KALSFAIL", File.ReadAllText(saved));
            }
            using (var b = new Booted(saved))
            {
                Assert.Contains(b.Host.Log, l => l.StartsWith("[BratenoFail] restored 1 failure(s)"));
                Assert.Equal("RCS 01 FWD T\n", b.Run("SET f TO ADDONS:BRATENO:FAILLIST[0]. PRINT f[0] + \" \" + f[1] + \" \" + f[3]."));
            }
            File.Delete(saved);
        }
    }
}
