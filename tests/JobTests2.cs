// BRATENO's guidance and page jobs through the booted host, each on input made for it: the RTLS
// predictor, the GRTLS TAEM step, the deorbit-burn search, FTS, PEG and the PEG-8 shot, the OPS-2
// orbit and maneuver pages and burn logic, the ascent stick and ground loops, and the HUD
// registers BRATENO carries. The larger constant sets are in tests/data (aoa.ks, asccss.ks, grd.ks).
using System;
using System.Linq;
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class JobTests2
    {
        static double D(Structure s) { return ((ScalarValue)s).GetDoubleValue(); }
        static Structure K(Structure l, string k) { return ((Lexicon)l)[new StringValue(k)]; }

        [Fact]
        public void RtlsPredictorCoastsAndBurns()
        {
            using (var b = new Booted())
            {
                // 2000 m/s level at 50 km over a 6371 km earth: coasting 10 s it falls 2.59 deg and
                // gains 2.2 m/s; with 1 MN on 100 t burning 100 kg/s for 20 s it gains 210 m/s
                // (the figures from a fine-step integration of the same point-mass equations)
                const string rest = "0, 0, 0, {1}, 2, 6371000, 3.986E14, 3.14159265358979 / 180, 180 / 3.14159265358979, 1";
                b.Run("SET c TO ADDONS:BRATENO:RTPPD(LIST(2000, 0, 50000, 100000, 0, 0, " + rest.Replace("{1}", "10") + ")). "
                    + "SET t TO ADDONS:BRATENO:RTPPD(LIST(2000, 0, 50000, 100000, 1000000, 100, " + rest.Replace("{1}", "20") + ")).");
                var c = (ListValue)b.G("c");
                var t = (ListValue)b.G("t");
                Assert.Equal(2.185, D(c[0]), 0.01);
                Assert.Equal(-2.589, D(c[1]), 0.005);
                Assert.Equal(19845, D(c[2]), 5.0);
                Assert.Equal(210.44, D(t[0]), 0.05);
                Assert.Equal(-4.891, D(t[1]), 0.005);
                Assert.Equal(41693, D(t[2]), 10.0);
                Assert.Equal("error ArgumentException: RTPPD input list has 15 items, not 16\n",
                    b.Run("PRINT ADDONS:BRATENO:RTPPD(LIST(2000, 0, 50000, 100000, 0, 0, 0, 0, 0, 10, 2, 6371000, 3.986E14, 1, 1))."));
            }
        }

        [Fact]
        public void GrtlsStepBuildsTheGuidanceAndCorrectsItsEnergy()
        {
            using (var b = new Booted())
            {
                b.Run("SET ok TO ADDONS:BRATENO:TGSETUP(OPEN(\"0:/taem_const.ks\"):READALL:STRING, OPEN(\"0:/taem_atm.ks\"):READALL:STRING). "
                    + "SET st TO LEXICON(\"x\", -90000, \"y\", 15000, \"h\", 23500, \"hdot\", -96, \"gam\", -8, \"costh\", 0.9903, \"surfv\", 690, "
                    + "\"vh\", 683.3, \"xdot\", 660, \"ydot\", -176.8, \"psd\", -15, \"mach\", 2.32, \"qbar\", 11928, \"acc_drag\", 4.9). "
                    + "SET gl TO LIST(-2286, -10660.31, 39624, 98.6, 65, 98.6, 65, \"auto\"). "
                    + "SET ctx TO LEXICON(\"tgon\", 0, \"ysgn\", 0). "
                    + "SET r TO ADDONS:BRATENO:GRTG(LIST(\"pre\", ctx, st, gl, 0, 0, FALSE, 0, FALSE, 0)). "
                    + "SET e0 TO ctx[\"tg\"][\"eow\"]. SET en0 TO ctx[\"tg\"][\"en\"]. "
                    + "SET e5 TO ADDONS:BRATENO:GRTGE5(LIST(st, gl, 1, r[\"gp\"][\"psha\"])).");
                // "pre" builds tg with the energy over weight h + v^2 / 2g, on the HAC side of y
                double eow = 23500 + 690.0 * 690 / (2 * 9.80665);
                Assert.Equal(eow, b.D("e0"), 1e-6);
                Assert.Equal(1, D(K(b.G("ctx"), "tgon")));
                Assert.Equal(1, D(K(K(b.G("ctx"), "tg"), "ysgn")));
                // E5 rebuilds the same point's energy error from the step's HAC turn angle
                Assert.Equal(b.D("e0") - b.D("en0"), b.D("e5"), 1e-6);
                // "p4" with the correction on scales eow by 1 + 0.5 x 0.01
                Assert.Equal("\n", b.Run("SET r TO ADDONS:BRATENO:GRTG(LIST(\"p4\", ctx, st, gl, 0, 0, TRUE, 0.01, FALSE, 0.5)). PRINT r[\"ev\"]."));
                Assert.Equal(eow * 1.005, D(K(K(b.G("ctx"), "tg"), "eow")), 1e-6);
                Assert.Equal("error ArgumentException: GRTG: no mode p9\nerror ArgumentException: GRTGE5: the list needs 4 items, has 2\n",
                    b.Run("PRINT ADDONS:BRATENO:GRTG(LIST(\"p9\", ctx, st, gl, 0, 0, FALSE, 0, FALSE, 0)). PRINT ADDONS:BRATENO:GRTGE5(LIST(st, gl))."));
            }
        }

        [Fact]
        public void Peg8ShotFindsTheHohmannBurn()
        {
            using (var b = new Booted())
            {
                // from a 6678 km circle to the far side at 7000 km, half a transfer period later, with a
                // plan of 85 m/s: the shot lands on the Hohmann burn, 90.41 m/s along the velocity
                b.Run("SET a TO LEXICON(\"mu\", 3.986E14, \"pole\", LIST(0, 0, 1), \"t0\", 1000, \"r\", LIST(6678000, 0, 0), "
                    + "\"v\", LIST(0, 7725.835, 0), \"tc\", 1000, \"ar\", LIST(-7000000, 0, 0), \"at\", 3814.3, \"dvg\", LIST(0, 85, 0)). "
                    + "SET s TO ADDONS:BRATENO:PEG8SOLVE(a).");
                var s = b.G("s");
                Assert.Equal("True", K(s, "ok").ToString());
                var dv = (ListValue)K(s, "dv");
                Assert.Equal(90.41, D(dv[1]), 0.01);
                Assert.Equal(0, Math.Abs(D(dv[0])) + Math.Abs(D(dv[2])), 0.01);
                Assert.InRange(D(K(s, "resid")), 0, 0.5);
                Assert.Equal("TIG BEFORE NOW\n", b.Run("SET a[\"tc\"] TO 900. PRINT ADDONS:BRATENO:PEG8SOLVE(a)[\"why\"]."));
            }
        }

        [Fact]
        public void FtsFliesAnEngineOutAtoToCutoff()
        {
            using (var b = new Booted())
            {
                Assert.Equal("False\nTrue ADDONS:BRATENO:SETUP first\n", b.Run("PRINT ADDONS:BRATENO:READY. "
                    + "SET h TO ADDONS:BRATENO:FTS(LEXICON(\"md\", \"ATO\")). PRINT h:DONE + \" \" + h:ERROR."));
                // a round earth without air above 100 km; ATO cutoff at 115 km and 7835 m/s, 300 m/s of OMS
                Assert.Equal("True\n", b.Run("SET c TO LEXICON(\"ASC_R\", 6371000, \"ASC_MECO_H\", 115000, \"ASC_GAMD\", 0, \"ASC_VDMAG\", 7800, "
                    + "\"ASC_ATO_VDMAG\", 7835, \"ASC_MU\", 3.986E14, \"ASC_J2\", 0, \"ASC_R_J2\", 6371000, \"ASC_PL_TO_KSP\", 1, \"ASC_FT_FACTOR\", 1, "
                    + "\"ASC_AL\", 29.4, \"ASC_ARD_DT\", 1, \"ASC_ARD_H_LOW\", 50000, \"ASC_ARD_T_MAX\", 600, \"ASC_ARD_ATM_TOP\", 100000, "
                    + "\"ASC_ARD_OMS_DV\", 300, \"ASC_ATO_H\", 115000, \"ASC_DRP_MIN_ALT\", 50000, \"ASC_ARD_LNRHO\", LIST(0, -1), "
                    + "\"ASC_ARD_AS\", LIST(340, 300), \"ASC_ARD_CDM\", LIST(0, 0.5, 5, 0.3), \"ASC_DTMAX\", 2, \"ASC_DTMIN\", 0.1, \"ASC_NSEG\", 8, "
                    + "\"ASC_ETB\", 1, \"ASC_KMISS\", 0.01, \"ASC_RHOMAG\", 100000, \"ASC_PHIDOT_MAX\", 10, \"ASC_EPSTGO\", 0.01, \"ASC_DTRD\", 4). "
                    + "ADDONS:BRATENO:SETUP(c). PRINT ADDONS:BRATENO:READY."));
                // one 1 MN engine left on 100 t (40 t of it propellant), from 110 km at 6000 m/s
                Func<string, Structure> fts = e =>
                {
                    b.Run("SET a TO LEXICON(\"md\", \"ATO\", \"steer\", LIST(V(0, 1, 0), V(0, 0, 0), 0), \"o\", LIST(), "
                        + "\"m\", LEXICON(\"f1\", 1000, \"vex\", 4400), \"e\", " + e + ", \"K\", 100, \"t\", 100, \"r\", V(6481000, 0, 0), "
                        + "\"v\", V(100, 6000, 0), \"et\", 40, \"mc\", 60, \"res\", 2, \"iy\", V(0, 0, -1), \"ts\", -1). "
                        + "SET h TO ADDONS:BRATENO:FTS(a).");
                    for (int i = 0; i < 6000 && b.Run("PRINT h:DONE.") != "True\n"; i++) System.Threading.Thread.Sleep(10);
                    return b.G("h");
                };
                fts("1");
                Assert.Equal("cut\n", b.Run("PRINT h:WHY."));
                b.Run("SET vm TO h:V:MAG. SET rm TO h:R:MAG. SET m TO h:MARGIN. SET et TO h:ET. SET tc TO h:T.");
                Assert.Equal(7835, b.D("vm"), 0.05);
                Assert.Equal(6486000, b.D("rm"), 1.0);
                // the ATO speed, not the nominal 7800; the burn spends the rocket equation's share of 100 t for the 1850 m/s, left over the 2 t reserve
                Assert.InRange(40 - b.D("et"), 34, 36);
                Assert.InRange(b.D("tc"), 245, 260);
                // the margin: the OMS left after the little it takes to circularise
                Assert.InRange(b.D("m"), 290, 300);
                fts("0");
                Assert.Equal("bad\n", b.Run("PRINT h:WHY."));
            }
        }

        [Fact]
        public void AoaFindsTheDeorbitBurnToTheSite()
        {
            using (var b = new Booted())
            {
                Func<string, Structure> solve = args =>
                {
                    b.Run("SET h TO ADDONS:BRATENO:AOASOLVE(LEXICON(" + args + ")).");
                    for (int i = 0; i < 6000 && b.Run("PRINT h:DONE.") != "True\n"; i++) System.Threading.Thread.Sleep(10);
                    return b.G("h");
                };
                // from a 250 km circle on the equator to a site at 160 deg west (tests/data/aoa.ks: entry at -1.5 deg,
                // 4000 km flown from the interface)
                b.RunFile("aoa.ks");
                solve("\"c\", aoaC, \"rv\", V(6621000, 0, 0), \"vv\", V(0, 7759.1, 0), \"tGeo\", 0, \"slat\", 0, \"slng\", -160, "
                    + "\"dvMax\", 300, \"spent\", 0, \"threads\", 2, \"radial\", FALSE");
                Assert.Equal("True True\n", b.Run("PRINT h:OK + \" \" + h:RESULT[\"found\"]. SET x TO h:RESULT[\"x\"]."));
                var x = b.G("x");
                // the entry angle at its target, the interface 4000 km (35.97 deg) short of the site, about 100 m/s retrograde
                Assert.Equal(-1.5, D(K(x, "fpa")), 0.01);
                Assert.InRange(Math.Abs(D(K(x, "f"))), 0, 1000);
                Assert.Equal(4000 / 6371.0 * 180 / Math.PI, D(K(x, "lng")) - D(K(x, "aimLng")), 0.02);
                Assert.InRange(D(K(x, "dvt")), -120, -90);
                Assert.InRange(D(K(x, "t")), 300, 6000);
                solve("\"rv\", V(6621000, 0, 0)");
                Assert.Equal("False KeyNotFoundException: key c missing\n", b.Run("PRINT h:OK + \" \" + h:ERROR."));
            }
        }

        [Fact]
        public void PegConvergesOnItsCutoffTarget()
        {
            using (var b = new Booted())
            {
                Assert.Equal("PEGSETUP first ()\nFalse\nKeyNotFoundException: ASC_DTMIN missing\nTrue\n", b.Run(
                    "PRINT ADDONS:BRATENO:PEGCYCLE(LEXICON(), LIST()). PRINT ADDONS:BRATENO:PEGSETUP(LEXICON(\"ASC_DTMAX\", 2)). PRINT ADDONS:BRATENO:PEGERROR. "
                    + "PRINT ADDONS:BRATENO:PEGSETUP(LEXICON(\"ASC_DTMAX\", 2, \"ASC_DTMIN\", 0.1, \"ASC_NSEG\", 8, \"ASC_AL\", 29.4, \"ASC_ETB\", 1, "
                    + "\"ASC_KMISS\", 0.01, \"ASC_RHOMAG\", 100000, \"ASC_PHIDOT_MAX\", 10, \"ASC_RTLS_PHIDOT_MAX\", 20, \"ASC_EPSTGO\", 0.01, \"ASC_DTRD\", 4))."));
                // at 110 km, 6000 m/s, to a 115 km cutoff at 7835 m/s level; 100 t, exhaust 4400 m/s, 20 m/s^2 of thrust:
                // the same state cycled, the velocity miss falls each pass until converged
                b.Run("SET p TO LEXICON(\"RDMAG\", 6486000, \"GAMD\", 0, \"VDMAG\", 7835, \"IYD\", V(0, 0, 0), \"MASS_MIN\", 1000, \"mu\", 3.986E14, "
                    + "\"S_INIT\", TRUE, \"S_GDRDY\", FALSE, \"SCONV\", FALSE, \"low_tw\", FALSE, \"SALT\", FALSE, \"SPLANE\", FALSE, \"N\", 2, \"KPHASE\", 1, "
                    + "\"npass\", 0, \"unconv\", 0, \"TB\", LIST(0, 0, 0), \"TGOA\", LIST(0, 0, 0), \"TAU\", LIST(0, 0, 0), \"VEXA\", LIST(0, 0, 0), "
                    + "\"LA\", LIST(0, 0, 0), \"SA\", LIST(0, 0, 0), \"QA\", LIST(0, 0, 0), \"lamc\", V(0, 1, 0), \"lamdc\", V(0, 0, 0), \"vgo\", V(0, 0, 0), "
                    + "\"tlamc\", 0, \"TGO\", 0, \"PHI\", 0, \"TAL\", LEXICON(), \"RTLS\", LEXICON()). "
                    + "SET a TO LIST(100, V(6481000, 0, 0), V(100, 6000, 0), V(0, 0, 0), 100000, 4400, 20).");
                double last = double.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    Assert.Equal("\n", b.Run("PRINT ADDONS:BRATENO:PEGCYCLE(p, a). SET m TO p[\"vmiss\"]:MAG."));
                    Assert.True(b.D("m") < last / 5);
                    last = b.D("m");
                }
                Assert.True(last < 0.1);
                b.Run("SET c TO p[\"SCONV\"]. SET rp TO p[\"rp\"]:MAG. SET vp TO p[\"vp\"]:MAG. SET tgo TO p[\"TGO\"]. SET tp TO p[\"TP\"].");
                Assert.Equal("True", b.G("c").ToString());
                Assert.Equal(6486000, b.D("rp"), 1.0);
                Assert.Equal(7835, b.D("vp"), 0.1);
                // about 1850 m/s to go on a 220 s thrust time constant: 75 s
                Assert.InRange(b.D("tgo"), 74, 77);
                Assert.Equal(100 + b.D("tgo"), b.D("tp"), 1e-9);
                Assert.Equal("error ArgumentException: PEGCYCLE: the argument list needs 7 items (t, rr, vv, dvs, M, VEX, ATR), has 1\nTrue\n",
                    b.Run("PRINT ADDONS:BRATENO:PEGCYCLE(p, LIST(1)). PRINT ADDONS:BRATENO:PEGHOLD."));
            }
        }

        [Fact]
        public void Ops2PagesShowTheInputsValues()
        {
            using (var b = new Booted())
            {
                b.Run("SET o TO LEXICON(\"met\", 93784, \"raKm\", 350.26, \"rpKm\", 210.4, \"inc\", 51.6, \"per\", 5460, \"altKm\", 280.1, "
                    + "\"spd\", 7712.4, \"etaA\", 1500, \"etaP\", 4230, \"dp\", TRUE, \"hold\", 1, \"tax\", 0, \"ttg\", 1, \"dmode\", 0, "
                    + "\"taxWords\", LIST(\"+X\", \"-Z\"), \"ttgWords\", LIST(\"EARTH\", \"SUN\"), \"tom\", 0, \"tr\", 10, \"tp\", -20, \"ty\", 0, "
                    + "\"ddb\", 1, \"drate\", 0.5, \"at\", LIST(12.5, -19, 3), \"tg\", LIST(10, -20, 0), \"ec\", LIST(2.5, 1, 3), \"rate\", 0.2, "
                    + "\"dapAct\", \"AUTO\", \"dapEa\", 3.2, \"jets\", TRUE, \"seqOn\", FALSE, \"msgTxt\", LIST(\"OK\"), \"msgCls\", LIST(\"V\")). "
                    + "SET p TO ADDONS:BRATENO:O2ORBIT(o).");
                var segs = ((ListValue)K(K(b.G("p"), "page"), "seg")).Select(x => string.Join(" ", (ListValue)x)).ToList();
                // MET 1d 2h 3m 4s, apoapsis rounded, the period and the times to apsides as minutes:seconds,
                // the hold's choice selected, the track target from its words
                foreach (var want in new[] { "0 64 001/02:03:04 V", "2 12 350.3 V", "3 25  7712 V", "4 12 91:00 V",
                                             "4 26 25:00 V", "4 40 70:30 V", "6 16 LVLH S", "7 22 SUN V", "10 42   2.50 V" })
                    Assert.Contains(want, segs);
                Assert.Equal("error KOSException: the lexicon has no key \"raKm\"\n", b.Run("PRINT ADDONS:BRATENO:O2ORBIT(LEXICON(\"met\", 1))."));
                // the maneuver page: a 70 m/s burn (60, 20, -30) shown with 25 m/s still to go
                b.Run("SET m TO LEXICON(\"ld\", TRUE, \"ro\", FALSE, \"post\", FALSE, \"sh\", TRUE, \"p4\", FALSE, \"p8\", FALSE, \"met\", 93784, "
                    + "\"now\", 1000, \"tigMet\", 94000, \"tig\", 1216, \"dv\", LIST(60, 20, -30), \"tot\", 70, \"omsSel\", 0, \"guidSel\", 1, "
                    + "\"omsOn\", TRUE, \"omsDim\", LIST(), \"gdim\", LIST(), \"gwhy\", LIST(\"\", \"\", \"\"), \"burnTxt\", \"DEORB\", "
                    + "\"srcNames\", LIST(\"DEORB\"), \"massT\", 95.5, \"typ\", \"PEG 7\", \"p8Ok\", FALSE, \"p8Aimt\", 0, \"p8Miss\", 0, \"tvr\", 180, "
                    + "\"dapOn\", TRUE, \"attErr\", 2.5, \"c1\", 0, \"c2\", 0, \"ht\", 0, \"tht\", 0, \"p4NoSol\", FALSE, \"aiNext\", \"\", "
                    + "\"p8NoSol\", FALSE, \"p8Why\", \"\", \"p8NRes\", 0, \"p8MissP\", 0, \"gt\", 25, \"tg\", 95, \"burnt\", TRUE, \"gdl\", FALSE, "
                    + "\"gb\", LIST(20, 10, -12), \"raT\", 280, \"rpT\", -20, \"raC\", 350, \"rpC\", 300, \"rct\", FALSE, \"rb\", LIST(0, 0, 0), "
                    + "\"armed\", TRUE, \"msgTxt\", LIST(), \"msgCls\", LIST()). SET p TO ADDONS:BRATENO:O2MNVR(m).");
                segs = ((ListValue)K(K(b.G("p"), "page"), "seg")).Select(x => string.Join(" ", (ListValue)x)).ToList();
                // its attitude: pitch asin(30 / 70), yaw atan(20 / 60); the bar: the total and what is done
                foreach (var want in new[] { "8 8 + 60.0 V", "8 53  25.4 V", "8 62  18.4 V", "3 49 95500 V", "12 49 1:35 V" })
                    Assert.Contains(want, segs);
                Assert.Equal("70 45", string.Join(" ", (ListValue)K(b.G("p"), "dv")));
            }
        }
        [Fact]
        public void OmsBurnLogicCountsVgoDownToCut()
        {
            using (var b = new Booted())
            {
                // 10 m/s to go along x, 20 kN on 10 t (2 m/s^2) sampled each second; hold at 3 m/s (1.5 s of thrust)
                const string arm = "PRINT ADDONS:BRATENO:O2BURNARM(LIST(10, 0, 0, 10, 5, 0, 0.01, 0.25, 12, 0.97, 1, 1.5, 1.5, 5, 0.9, 3, 0, 4.5, 4, 0, 5)).";
                Func<int, string> s = t => "LIST(" + t + ", 20000, 0, 0, 20000, 20000, 0, 0, 1, 0, 0, 20000, 10000, 0, 0, 0, 0, 1, 0, 0, 2, 0, 0)";
                // sense alone starts the clock; vgo set by hand then aims the decision along it at full throttle
                Assert.Equal("True\n0 0 0 10 0 0\nTrue\n 1 4 0 1 0\n", b.Run(arm + " SET q TO ADDONS:BRATENO:O2BURNSENSE(" + s(0) + "). "
                    + "PRINT q[0] + \" \" + q[1] + \" \" + q[2] + \" \" + q[3] + \" \" + q[4] + \" \" + q[5]. "
                    + "PRINT ADDONS:BRATENO:O2BURNSETVGO(LIST(0, 4, 0)). SET o TO ADDONS:BRATENO:O2BURNDECIDE. "
                    + "PRINT o[0] + \" \" + o[1] + \" \" + o[2] + \" \" + o[3] + \" \" + o[4] + \" \" + o[5]."));
                // stepped: 2 m/s off each second, the throttle tapering over the 12 s taper, held at 2, cut at 0
                string o = b.Run(arm);
                for (int t = 0; t < 6; t++)
                    o += b.Run("SET o TO ADDONS:BRATENO:O2BURNSTEP(" + s(t) + "). PRINT o[0] + \" \" + ROUND(o[1], 4) + \" \" + o[2] + \" \" + o[22].");
                Assert.Equal("True\n 1 10 0\n 0.3333 8 0\n 0.25 6 0\n 0.1667 4 0\n 0.0833 2 1\nCUT 0 0 1\n", o);
                // the guard: armed at 0 with 5 s of burn, 0 + 1.5 x 5 + 5
                Assert.Equal(12.5, D(((ListValue)Get(b, "ADDONS:BRATENO:O2BURNSTATE"))[9]));
                Assert.Equal("error Exception: the list has 2 items, wants 23\nTrue\nerror not armed\n", b.Run(
                    "PRINT ADDONS:BRATENO:O2BURNSTEP(LIST(1, 2)). PRINT ADDONS:BRATENO:O2BURNDROP. PRINT ADDONS:BRATENO:O2BURNSTATE."));
            }
        }

        [Fact]
        public void BratenosHudRegistersAnswerTheHudScriptsFrame()
        {
            using (var b = new Booted())
            {
                // the example's HUD frame through BRATENO's own registers: the same answers, counted on its host
                string o = b.Run(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "hud.ks")).Replace("ADDONS:HOLO:", "ADDONS:BRATENO:"));
                Assert.StartsWith("HUDSETUP: []\nHUDSTATE: []\nknots 353.57", o);
                Assert.Contains("ops: image 21, size 0, margin 26, text 6\n", o);
                Assert.Contains("HUDERROR: [], good calls 2\n", o);
                Assert.Equal("3\n0\n", b.Run("PRINT ADDONS:BRATENO:HUDN. PRINT ADDONS:HOLO:HUDN."));
            }
        }

        [Fact]
        public void AscentStickLoopCommandsFromTheErrorAndThePilot()
        {
            using (var b = new Booted())
            {
                // one tick 0.1 s after the last: the nose level, at rest, the stick as given
                Func<string, ListValue> tick = stick => (ListValue)Get(b, "ADDONS:BRATENO:ASCCSSTICK(LIST(10, R(0, 0, 0), V(0, 0, 0), V(0, 300, 0), "
                    + "V(0, 300, 0), V(0, 1, 0), LIST(" + stick + "), LIST(1, 1, 1), 60, 0.2))");
                // auto: a target 0.5 deg off in pitch asks sin(0.5 deg) x KA 0.5 in deg/s over the 0.5 s time constant,
                // plus its integral over the 0.1 s in 5 s; nothing in roll and yaw
                b.RunFile("asccss.ks");
                b.Run("SET ascCss[\"t\"] TO 9.9. SET ascCss[\"tgt\"] TO R(0.5, 0, 0).");
                var o = tick("0, 0, 0");
                Assert.Equal(-Math.Sin(0.5 * Math.PI / 180) * 57.2958 * 1.02, D(o[0]), 1e-5);
                Assert.Equal(0, Math.Abs(D(o[1])) + Math.Abs(D(o[2])), 1e-9);
                // the pilot's pitch at 0.4: past the 0.1 deadband, squared to 4 x (0.3 / 0.9)^2 deg/s, asked at once
                // through the rate profile's acceleration
                b.RunFile("asccss.ks");
                b.Run("SET ascCss[\"t\"] TO 9.9. SET ascCss[\"cp\"] TO TRUE.");
                o = tick("0.4, 0, 0");
                Assert.Equal(4 / 9.0, D(((ListValue)K(b.G("ascCss"), "stk"))[0]), 1e-9);
                Assert.Equal(4 / 9.0 / 0.5, D(o[0]), 1e-9);
                // inside the deadband the stick is let go and the pitch hold captures
                o = tick("0.05, 0, 0");
                Assert.Equal("True", K(b.G("ascCss"), "hpOn").ToString());
                Assert.Equal("error ArgumentException: ASCCSSTICK: 1 inputs, want 10\n", b.Run("PRINT ADDONS:BRATENO:ASCCSSTICK(LIST(1))."));
            }
        }

        [Fact]
        public void GroundLoopCommandsFromTheAlphaErrorAndThePilot()
        {
            using (var b = new Booted())
            {
                // one tick 0.1 s after the last, the nose along x, the air 9 deg below it, the alpha target 10 deg
                Func<string, ListValue> tick = stick => (ListValue)Get(b, "ADDONS:BRATENO:GRDTICK(LIST(10, V(1, 0, 0), V(0, 1, 0), V(0, 0, 1), "
                    + "V(98.77, -15.64, 0), V(0, 0, 0), V(0, 1, 0), 1, 0.01, LIST(" + stick + "), LIST(1, 1, 1), 10, 0, 0, \"t\", V(100, 0, 0), V(0, 0, 0)))");
                double alpha = Math.Atan2(15.64, 98.77) * 180 / Math.PI;
                // auto: the rate KA x the alpha error over the 2 s time constant, plus its integral over 0.1 s in 5 s
                b.RunFile("grd.ks");
                var o = tick("0, 0, 0");
                Assert.Equal(0.5 * (10 - alpha) / 2 * 1.02, D(o[0]), 1e-9);
                Assert.Equal(0, Math.Abs(D(o[1])) + Math.Abs(D(o[2])), 1e-9);
                // pitch CSS asked: the stick at half, 10 of 20 past 2, asks (0.1 + 0.01 x 8) x 8 deg/s
                b.RunFile("grd.ks");
                b.Run("SET dReqP TO TRUE.");
                o = tick("0.5, 0, 0");
                Assert.Equal(1.44 / 2 * 1.02, D(o[0]), 1e-9);
                Assert.Equal(1, D(o[3]));
                // the stick centred: the hold captures the alpha flown
                tick("0, 0, 0");
                Assert.Equal("True", b.G("grdHoldP").ToString());
                Assert.Equal(alpha, b.D("grdAHold"), 1e-9);
                Assert.Equal("error ArgumentException: GRDTICK wants 17 reads, got 1\n", b.Run("PRINT ADDONS:BRATENO:GRDTICK(LIST(1))."));
            }
        }

        static Structure Get(Booted b, string expr)
        {
            b.Run("SET t_ TO " + expr + ".");
            return b.G("t_");
        }
    }
}
