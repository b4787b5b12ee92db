// BRATENO's display coprocessors through the booted host: the pages drawn on widgets a script made (their constants,
// layout and slots in tests/data/*.ks), and the trajectory backgrounds drawn over the shipped template.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    public class DisplayTests
    {
        // a family of three bank members, each a straight line from 7000 m/s down to 700 m/s: speed, drag, -, range, bank
        const string Fam = "version 1\nvessel Test\nwritten 1000.5\naero_ver 3\ntcoast 0\ngeo_t0 0\ntbuild 0\nr0 0\nv0 0\n"
            + "plan_burn_ut 0\nplan_aim 0\nmembers 3\nM 0 20\n7000 10 0 2000000 20\n700 10 0 100000 20\n"
            + "M 1 40\n7000 20 0 1500000 40\n700 20 0 80000 40\nM 2 60\n7000 30 0 1000000 60\n700 30 0 60000 60\n";

        static string Done(Booted b, string h)
        {
            for (int i = 0; i < 3000 && b.Run("PRINT " + h + ":DONE.") != "True\n"; i++) System.Threading.Thread.Sleep(20);
            return b.Run("PRINT " + h + ":OK + \" \" + " + h + ":WHY.");
        }

        [Fact]
        public void TrajBgDrawsTheFamilyOverTheShippedTemplate()
        {
            using (var b = new Booted())
            {
                File.WriteAllText(Path.Combine(b.Host.Archive, "fam.txt"), Fam);
                b.Run("SET h TO ADDONS:BRATENO:TJBG(\"fam.txt\", \"traj/side.txt\", \"traj_tpl.bin\").");
                Assert.Equal("True \n", Done(b, "h"));
                // five panels of 7000..762 m/s, their PNGs named in the sidecar, drawn at the template's size
                string side = File.ReadAllText(Path.Combine(b.Host.Archive, "traj", "side.txt"));
                Assert.Contains("png_w 360\npng_h 288\n", side);
                Assert.Contains("P 1 7000.00 5752.40 786.055 2090.255 -1.00 traj_cs/traj1_w1000500_r14.png 20 60 0 50\n", side);
                var pngs = side.Split('\n').Where(l => l.StartsWith("P ")).Select(l => l.Split(' ')[7]).ToList();
                Assert.Equal(5, pngs.Count);
                foreach (var p in pngs)
                    Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(b.Host.Archive, p))[0]);
                // the same family handed over as lists
                b.Run("SET m TO LIST(LIST(20, LIST(7000, 700), LIST(10, 10), LIST(0, 0), LIST(2000000, 100000), LIST(20, 20)), "
                    + "LIST(40, LIST(7000, 700), LIST(20, 20), LIST(0, 0), LIST(1500000, 80000), LIST(40, 40)), "
                    + "LIST(60, LIST(7000, 700), LIST(30, 30), LIST(0, 0), LIST(1000000, 60000), LIST(60, 60))). "
                    + "SET f TO ADDONS:BRATENO:TJBGFAM(m, LEXICON(\"side\", \"trajf/side.txt\", \"tpl\", \"traj_tpl.bin\", \"written\", 1000.5, \"aero_ver\", 3)).");
                Assert.Equal("True \n", Done(b, "f"));
                Assert.Contains("P 1 7000.00 5752.40 786.055 2090.255 -1.00 traj_cs/traj1_w1000500_r14.png", File.ReadAllText(Path.Combine(b.Host.Archive, "trajf", "side.txt")));
                // a template outside the archive is refused
                b.Run("SET g TO ADDONS:BRATENO:TJBG(\"fam.txt\", \"traj/side.txt\", \"../traj_tpl.bin\").");
                Assert.Equal("False a path is not under the archive\n", Done(b, "g"));
            }
        }

        // the entry trajectory's reads: speed, range, drag, drag ref, alpha, alpha ref, ..., qbar (kPa), altitude (km), speed, ..., bank, ..., MET
        static string Tj(double v, double rng, double alt, double bank, double met)
        {
            return FormattableString.Invariant($"ADDONS:BRATENO:TJDRAW(LIST(LIST({v}, {rng}, 30, 25, 40, 41, 5, 3, 2, 100, 900, 10, 0.5, {alt}, {v}, 0.2, 1.1, {bank}, 0, {met}, 0, 4), {met}, 0, FALSE, TRUE))");
        }

        [Fact]
        public void TjDrawPlacesTheFlyerOnItsPanel()
        {
            using (var b = new Booted())
            {
                Assert.EndsWith("TJSETUP: []\n", b.RunFile("tj.ks"));
                const string Read = "PRINT tjBugM:STYLE:MARGIN:H + \",\" + tjBugM:STYLE:MARGIN:V + \" \" + tjTL[0]:TEXT + \" \" + tjBR[4]:TEXT + \" \" + tjClk:TEXT.";
                // 6500 m/s 1500 km out on panel 1 (7000..5752.4 m/s, 786..2090 km): the flyer at 54 + 288 * 0.547 - 8, 28.8 + 230.4 * 0.427 - 5;
                // Mach from 0.5 kPa against the home body's 2.25 Pa at 60 km (5.5 Pa at 55 km below)
                Assert.Equal("0\n204,122 <color=#00ff00>L55</color> <color=#00ff00>17.81</color> <color=#00ff00>000/00:05:00</color>\n",
                    b.Run("PRINT " + Tj(6500, 1500000, 60, 55, 300) + ":LENGTH. " + Read));
                Assert.Equal("traj_cs/traj1.png bug.png", b.Run("PRINT tjBox:STYLE:BG + \" \" + tjBugM:IMAGE.").Trim());
                // 6000 m/s 1200 km out: lower and left on the same panel; unchanged texts are skipped
                Assert.Equal("0\n137,190 <color=#00ff00>L50</color> <color=#00ff00>11.40</color> <color=#00ff00>000/00:05:20</color>\n",
                    b.Run("PRINT " + Tj(6000, 1200000, 55, 50, 320) + ":LENGTH. " + Read));
                Assert.Equal("2 25 / 103", b.Run("PRINT ADDONS:BRATENO:TJN + \" \" + ADDONS:BRATENO:TJSKIP.").Trim());
                // forgotten sends: the same frame again is sent whole, nothing skipped
                Assert.Equal("\n0\n3 25 / 124\n", b.Run("PRINT ADDONS:BRATENO:TJFORGET. PRINT " + Tj(6000, 1200000, 55, 50, 320) + ":LENGTH. "
                    + "PRINT ADDONS:BRATENO:TJN + \" \" + ADDONS:BRATENO:TJSKIP."));
                Assert.Equal("error Exception: the draw has 1 arguments, not 22 or 23\n", b.Run("PRINT ADDONS:BRATENO:TJDRAW(LIST(LIST(1), 0, 0, FALSE, TRUE))."));
            }
        }

        // the entry map's reads: az error, deadband, range to go, position, body radius, target, track, speed, bank, drag, lift,
        // MET, alpha, yaw, pitch, the commands, rate errors and commands, DB shown, HAC, runway heading and name, family, no prediction
        static string Ed(double daz, double rtg, double lon, double trk, double v, double bank, double met)
        {
            return FormattableString.Invariant($"ADDONS:BRATENO:EDDRAW(LIST(0, {daz}, 10, {rtg}, 0, {lon}, 600000, 0, 0, {trk}, {v}, {bank}, 12, 10, {met}, 40, 0.5, 1, {bank}, 40, ")
                + "0.1, 0.2, 0.3, LIST(0.1, 0, 0), FALSE, FALSE, 0, 0, 1, 90, \"RW09\", FALSE, FALSE))";
        }

        [Fact]
        public void EdDrawFollowsTheSiteOnTheMap()
        {
            using (var b = new Booted())
            {
                Assert.EndsWith("EDSETUP: []\n", b.RunFile("ed.ks"));
                const string Read = "PRINT edS[\"met\"][0]:TEXT + \" \" + edS[\"trk\"][0]:TEXT + \" \" + edS[\"zm\"][0]:TEXT + \" \" + edS[\"l2\"][0]:TEXT + \" \" + edS[\"l4\"][0]:TEXT"
                    + " + \" \" + edS[\"p1\"][0]:STYLE:MARGIN:H + \",\" + edS[\"p1\"][0]:STYLE:MARGIN:V + \" [\" + edS[\"lrw\"][0]:TEXT + \"]\".";
                // the site 17 nm ahead (100 nm zoom), 162 nm to go; the runway's label finds no room beside the DB bug
                Assert.Equal("0\n000/00:16:40 TRK 090 100 NM 162 +2.0 141,96 []\n", b.Run("PRINT " + Ed(2, 300000, -3, 90, 3000, 20, 1000) + ":LENGTH. " + Read));
                // 8 nm out on a track of 80: the runway turned, its label placed; the prediction moved
                Assert.Equal("0\n000/00:18:20 TRK 080 100 NM 81 -6.0 156,97 [RW09]\n", b.Run("PRINT " + Ed(-6, 150000, -1.5, 80, 2500, -30, 1100) + ":LENGTH. " + Read));
                // back where the label finds no room: with TDHIDE on, the label left blank is hidden
                Assert.Equal("True\n\nFalse\n", b.Run("PRINT edS[\"lrw\"][0]:VISIBLE. PRINT ADDONS:BRATENO:TDHIDE(\"blank.png\"). SET n TO "
                    + Ed(2, 300000, -3, 90, 3000, 20, 1200) + ". PRINT edS[\"lrw\"][0]:VISIBLE. SET n TO ADDONS:BRATENO:TDHIDE(\"\")."));
                Assert.Equal("3 bug.png", b.Run("PRINT ADDONS:BRATENO:EDN + \" \" + edS[\"bug\"][0]:IMAGE.").Trim());
                Assert.Equal("error Exception: EDDRAW: 1 reads, not 33 or 34\n", b.Run("PRINT ADDONS:BRATENO:EDDRAW(LIST(0))."));
            }
        }

        // the ascent's reads on a trajectory tick: time, speeds, altitude, hdot, mass, q, g0, ..., thrusts, no RTLS, the axes,
        // no attitude target, the sites, then the trajectory's list (its ET propellant at [3])
        static string Ad(double now, double vi, double h, double et)
        {
            return FormattableString.Invariant($"ADDONS:BRATENO:ADDRAW(asc, LIST({now}, 3000, {vi}, {h}, 100, 100000, 0.5, 9.81, 10, 0, 1, 2000000, FALSE, 0, LIST(), ")
                + FormattableString.Invariant($"V(1,0,0), V(0,1,0), V(0,0,1), FALSE, V(1,0,0), V(0,1,0), \"KSC\", \"KSC\", \"KSC\", LIST(0, 0, V(0,0,0), {et}, 0)))");
        }

        [Fact]
        public void AdDrawMovesTheVehicleUpTheSecondStagePage()
        {
            using (var b = new Booted())
            {
                Assert.EndsWith("ADSETUP: []\n", b.RunFile("ad.ks"));
                b.Run("SET asc TO LEXICON(\"t_lo\", 0, \"phase\", \"STAGE2\", \"t_meco\", -1, \"kcmd\", 100, \"et_full\", 700000, \"s2_on\", TRUE, \"t_roll\", -1, "
                    + "\"fc\", FALSE, \"ssme\", LIST(1, 2, 3), \"g\", LEXICON(\"S_MECO\", FALSE, \"peg\", LEXICON(\"VDMAG\", 7800, \"RDMAG\", 6481000, \"GAMD\", 0.4, "
                    + "\"TGO\", 320, \"SCONV\", TRUE))).");
                const string Read = "PRINT adS[\"veh\"][0]:STYLE:MARGIN:H + \",\" + adS[\"veh\"][0]:STYLE:MARGIN:V + \" \" + adS[\"met\"][0]:TEXT + \" \" + adS[\"c3\"][0]:TEXT"
                    + " + \" \" + adS[\"c4\"][0]:TEXT + \" \" + adS[\"lr1\"][0]:TEXT + \" \" + adS[\"ab0\"][0]:TEXT.";
                // 13123 ft/s on the 10000..26000 field: the vehicle at 20 + 260 * 0.195 - 5, held inside the top; ET at 71 %; TAL reached
                Assert.Equal("0\n66,42 000/00:03:20 4000 80.0K 71 TAL\n", b.Run("SET adCyc TO 1. PRINT " + Ad(200, 4000, 80000, 500000) + ":LENGTH. " + Read));
                Assert.Equal("ad/t2_ascent.png veh.png", b.Run("PRINT adBox:STYLE:BG + \" \" + adS[\"veh\"][0]:IMAGE.").Trim());
                Assert.Equal("0\n119,42 000/00:04:20 5000 95.0K 57 TAL\n", b.Run("SET adCyc TO 3. PRINT " + Ad(260, 5000, 95000, 400000) + ":LENGTH. " + Read));
                Assert.Equal("2", b.Run("PRINT ADDONS:BRATENO:ADN.").Trim());
                // a short read list is refused, nothing drawn
                Assert.StartsWith("error ArgumentOutOfRangeException", b.Run("PRINT ADDONS:BRATENO:ADDRAW(LEXICON(), LIST(0)).").Trim());
            }
        }

        // one TAEM draw: the vehicle's height, sink rate, position and heading; the reads (mode 0, time, a guidance cycle,
        // no DM, the runway, speedbrake at [9], its name and length, both heads)
        static string Td(double now, double h, double hdot, double x, double y, double psd, double sb)
        {
            return FormattableString.Invariant($"SET st TO LEXICON(\"h\", {h}, \"hdot\", {hdot}, \"surfv\", 300, \"vh\", 300, \"psd\", {psd}, \"x\", {x}, \"y\", {y}, \"mach\", 1.5). ")
                + FormattableString.Invariant($"PRINT ADDONS:BRATENO:TDDRAW(tg, st, LIST(0, {now}, TRUE, FALSE, \"\", TRUE, 0, 0, 0, {sb}, FALSE, 0, FALSE, 0, 0, 0, 0, 0, 0, 0, \"RW09\", 3000, FALSE, TRUE, TRUE)):LENGTH.");
        }

        [Fact]
        public void TdDrawMovesBothSituationDisplays()
        {
            using (var b = new Booted())
            {
                Assert.EndsWith("TDSETUP: []\n", b.RunFile("td.ks"));
                b.Run("SET tg TO LEXICON(\"g\", LEXICON(\"psha\", 150, \"dpsac\", 10), \"iphase\", 1, \"dm_msg\", \"\", \"drpred\", 60000, \"en\", 20000, "
                    + "\"en_of_dr\", 22000, \"href\", 6000, \"eow\", 18000, \"rf\", 5000, \"r2\", 0, \"rerrc\", 0, \"ysgn\", 1, \"nep\", TRUE, \"mep_avail\", FALSE, "
                    + "\"t_to_hac\", 100, \"strt_avail\", FALSE, \"dsbc\", 0.5, \"nz_total\", 1.2, \"qbarf\", 12000, \"qbref\", 11000, \"probe_valid\", FALSE, "
                    + "\"herror\", 300, \"strt\", FALSE).");
                const string Read = "PRINT tdSV[\"bug\"][0]:STYLE:MARGIN:H + \",\" + tdSV[\"bug\"][0]:STYLE:MARGIN:V + \" \" + tdSH[\"bug\"][0]:STYLE:MARGIN:H + \",\""
                    + " + tdSH[\"bug\"][0]:STYLE:MARGIN:V + \" \" + tdSV[\"r0\"][0]:TEXT + \" \" + tdSH[\"r4\"][0]:TEXT + \" \" + tdSV[\"met\"][0]:TEXT + \" \" + tdSH[\"log0\"][0]:TEXT.";
                // 60 km to go at 20 km on the 100 x 30 km frame: the VS bug at 20 + 160 * 0.6 - 5, 20 + 150 / 3 - 5; on the 30 km
                // HS level 40 km out, 5 km right: 120 + 5 * 10 / 3 - 5, 120 + 20 * 10 / 3 - 5; the phase logged
                Assert.Equal("0\n111,65 132,182 40 32.4 000/00:01:40 01:40 ACQ\n", b.Run(Td(100, 20000, -50, -40000, 5000, 90, 0.4) + Read));
                Assert.Equal("td/hsit2.png td/vsit1.png", b.Run("PRINT tdBoxH:STYLE:BG + \" \" + tdBoxV:STYLE:BG.").Trim());
                // lower, 5 km on and 1 km left
                Assert.Equal("0\n111,75 128,165 30 32.4 000/00:01:45 01:40 ACQ\n", b.Run(Td(105, 18000, -30, -35000, 4000, 80, 0.3) + Read));
                Assert.Equal("2", b.Run("PRINT ADDONS:BRATENO:TDN.").Trim());
                Assert.Equal("error Exception: tg has no key iphase\n", b.Run("PRINT ADDONS:BRATENO:TDDRAW(LEXICON(\"g\", LEXICON()), st, LIST(0, 110, TRUE, FALSE, \"\", TRUE, "
                    + "0, 0, 0, 0, FALSE, 0, FALSE, 0, 0, 0, 0, 0, 0, 0, \"RW09\", 3000, FALSE, TRUE, TRUE))."));
            }
        }
    }
}
