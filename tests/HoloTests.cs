// HOLO's jobs through the booted host: the example's HUD script sets it up, then suffixes are
// called as a script calls them.
using System.IO;
using System.Linq;
using HoloHud;
using kOS.Safe.Encapsulation;
using Xunit;

namespace Program.Tests
{
    public class HoloTests
    {
        /// <summary>
        /// Boots a fresh host and runs the example's hud.ks so that setup is already done. The
        /// caller owns the returned Booted and disposes it with using.
        /// </summary>
        static Booted Hud()
        {
            var b = new Booted();
            b.RunFile("hud.ks");
            return b;
        }

        [Fact]
        public void SetupReadsTheScriptsConstantsAndSlots()
        {
            using (var b = new Booted())
            {
                // nothing set yet: the first constant read fails and names itself
                Assert.Contains("error", b.Run("PRINT ADDONS:HOLO:HUDSETUP(101.325)."));
                // The error that HUDERROR keeps names H_STEP, the constant whose read failed.
                Assert.Contains("H_STEP", b.Run("PRINT ADDONS:HOLO:HUDERROR."));
                string o = b.RunFile("hud.ks");
                // hud.ks prints the result of each setup, and an empty list here means setup
                // raised no complaint.
                Assert.Contains("HUDSETUP: []", o);
                Assert.Contains("HUDGSETUP: []", o);
                // a tick pool shorter than the tape needs is refused at setup, not at the frame
                Assert.Contains("a slot pool is short",
                    b.Run("SET pAnum TO LIST(LIST(\"an0\", 0, \"\", 0, 0, 12, 0, 0, 0, 0, 0)). PRINT ADDONS:HOLO:HUDSETUP(101.325)."));
                // A refused setup leaves the host unset, so a later frame call is turned away as
                // well.
                Assert.Contains("HUDSETUP first", b.Run("PRINT ADDONS:HOLO:HUDSTATE(LIST(TRUE))."));
            }
        }

        [Fact]
        public void FrameWritesTheStateAndReturnsDrawOps()
        {
            using (var b = Hud())
            {
                // 0.2 atm of dynamic pressure at sea-level density: sqrt(2 * 20265 / 1.225) m/s in knots
                Assert.Equal(353.574, b.D("sKeas"), 3);
                // 3000 m of height shows as 3000 / 0.3048 ≈ 9842.52 ft.
                Assert.Equal(3000 / 0.3048, b.D("sHft"), 6);
                var ops = (ListValue)b.G("OPS");
                // The frame returns four draw-op lists. The fourth carries the AUTO label in
                // colour markup.
                Assert.Equal(4, ops.Count);
                Assert.Contains("<color=#00ff00>AUTO</color>", ((ListValue)ops[3]).Select(s => s.ToString()));
                Assert.True(((ListValue)ops[0]).Count > 0);
                // the speedbrake command glyph sits in its own slot
                Assert.Equal("line.png", ((ListValue)b.G("sSbCmd"))[2].ToString());
                // The fourth element of HUDGTICK's reply follows hdgRec["dm"], which is set just
                // before the call.
                Assert.Contains("HAC", b.Run("SET hdgRec[\"dm\"] TO \"HAC\". PRINT ADDONS:HOLO:HUDGTICK(LIST(V(0, -20, 150), V(0, 1, 0), V(0, 1, 0)))[3]."));
                // a frame with no runway hides what the last one drew
                Assert.Contains("LIST of 4 items", b.Run("PRINT ADDONS:HOLO:HUDRENDER(LIST())."));
                Assert.False(((BooleanValue)b.G("hdRwyVis")).Value);
                // One runway vector gives a reply that reports 7 positions.
                Assert.Contains("7 positions", b.Run("PRINT ADDONS:HOLO:HUDRENDER(LIST(V(0, 0, 1)))."));
            }
        }

        [Fact]
        public void RenderDrawsTheAzimuthLineFromItsNormal()
        {
            using (var b = Hud())
            {
                // This turns on the azimuth line with a normal tilted up by 0.2, sets pitch to -99
                // and clears the ladder key, then prints the render length and the last error.
                string o = b.Run("SET hdAzOn TO TRUE. SET hdAzN TO V(0, 0.2, 1). SET hdAzPit TO -99. SET hdAzRoll TO FALSE. "
                    + "SET hdLadKey TO \"\". PRINT ADDONS:HOLO:HUDRENDER(LIST()):LENGTH. PRINT ADDONS:HOLO:HUDERROR.");
                // The expected "4" and then an empty line mean four op lists and no error from the
                // render.
                Assert.StartsWith("4\n\n", o);
                // Rendering from the azimuth normal also turns the horizon flag on.
                Assert.True(((BooleanValue)b.G("hdHzOn")).Value);
            }
        }

        [Fact]
        public void RunwayAltitudeBlendsBarometricTowardRadar()
        {
            using (var b = Hud())
            {
                // hdAltMode is set to RWY with a 13-value state. The two single-entry lists give
                // 100 m as the barometric height and 50 m as the radar height.
                b.Run("SET hdAltMode TO \"RWY\". SET hdAltT TO -1. PRINT ADDONS:HOLO:HUDSTATE(LIST(TRUE, V(0, 0, 1), V(0, 1, 0), V(1, 0, 0), "
                    + "V(0, 0, 0), V(0, 1, 0), V(0, -5, 80), 0.01, 80, 20, LIST(100), LIST(50), LIST())).");
                // The W tag marks the blended reading.
                Assert.Equal("W", b.G("hdAltTag").ToString());
                // 50 m of radar height (164 ft) is w of the way from 200 ft down to 50 ft: 100 + w * (50 - 100) m
                double w = (200 - 50 / 0.3048) / 150;
                Assert.Equal((100 + w * (50 - 100)) / 0.3048, b.D("sHdisp"), 6);
            }
        }

        [Fact]
        public void DryRunKeepsTheCpuAndReportsTheDifference()
        {
            using (var b = Hud())
            {
                double keas = b.D("sKeas");
                // Output lines, in order: HUDDRY(TRUE), HUDSTATE, HUDCMP, HUDDIFFKEY,
                // HUDDRY(FALSE).
                string o = b.Run("PRINT ADDONS:HOLO:HUDDRY(TRUE). PRINT ADDONS:HOLO:HUDSTATE(LIST(TRUE, V(0, 0, 1), V(0, 1, 0), V(1, 0, 0), "
                    + "V(0, 0, 0), V(0, 1, 0), V(0, -20, 150), 0.4, 150, 11, LIST(3000), LIST(3000), LIST())). "
                    + "PRINT ADDONS:HOLO:HUDCMP. PRINT ADDONS:HOLO:HUDDIFFKEY. PRINT ADDONS:HOLO:HUDDRY(FALSE).");
                // A dry-run frame leaves the script's variables as the last real frame wrote them.
                Assert.Equal(keas, b.D("sKeas"));
                var lines = o.Split('\n');
                // HUDCMP reports how far the dry-run result is from what is stored, here more than
                // 0.1.
                Assert.True(double.Parse(lines[2], System.Globalization.CultureInfo.InvariantCulture) > 0.1);
                Assert.Equal("sKeas", lines[3]);
            }
        }

        [Fact]
        public void StatusCountsGoodCallsAndKeepsTheLastError()
        {
            using (var b = Hud())
            {
                // The empty HUDSTATE list fails the 13-value check. HUDN stays at 3 across it, so
                // only good calls are counted.
                string o = b.Run("PRINT ADDONS:HOLO:HUDN. PRINT ADDONS:HOLO:HUDSTATE(LIST()). PRINT ADDONS:HOLO:HUDN. "
                    + "PRINT ADDONS:HOLO:HUDERROR. PRINT ADDONS:HOLO:HUDMS.");
                var l = o.Split('\n');
                Assert.Equal("3", l[0]);
                Assert.Equal("error Exception: HUDSTATE: 13 values", l[1]);
                Assert.Equal("3", l[2]);
                Assert.Equal("Exception: HUDSTATE: 13 values", l[3]);
                // HUDMS averages its time over the same 3 good calls.
                Assert.EndsWith("ms/call over 3", l[4]);
            }
        }

        [Fact]
        public void EyeCalibrationIsSavedInTheArchive()
        {
            using (var b = new Booted())
            {
                string file = Path.Combine(b.Host.Archive, "hud_eye_cal_orb.json");
                // A path that climbs out of the archive is refused before any file is touched.
                Assert.Equal("not an eye file: 0:/../hud_eye_cal.json\n",
                    b.Run("PRINT ADDONS:HOLO:HUDEYEINIT(LIST(\"0:/../hud_eye_cal.json\", \"cockpit\", 0, 0, 0))."));
                // Moving the eye before HUDEYEINIT fails, and HUDEYEERR keeps the reason.
                Assert.Equal("HUDEYEINIT first", b.Run("PRINT ADDONS:HOLO:HUDEYEMOVE(0, 1)[0]. PRINT ADDONS:HOLO:HUDEYEERR.").Split('\n')[1]);
                string o = b.Run("PRINT ADDONS:HOLO:HUDEYEINIT(LIST(\"0:/hud_eye_cal_orb.json\", \"cockpit\", 0.1, 0.2, 0.3)). "
                    + "PRINT ADDONS:HOLO:HUDEYEMOVE(1, 1)[1]. PRINT ADDONS:HOLO:HUDEYESTEP. PRINT ADDONS:HOLO:HUDEYEMOVE(2, -1)[2]. "
                    + "PRINT ADDONS:HOLO:HUDEYETEXT.");
                // HUDEYEINIT prints an empty line. The first move raises "up" from 0.2 to 0.25.
                // HUDEYESTEP then reports 0.01, and the second move lowers "right" from 0.3 to
                // 0.29.
                Assert.Equal("\n0.25\n0.01\n0.29\nEYE 0.10 fwd 0.25 up 0.29 right (m), step 0.01\n", o);
                // Each move is written to the JSON file at once, with the moved value and the part
                // name.
                string json = File.ReadAllText(file);
                Assert.Contains("\"up\": 0.25", json);
                Assert.Contains("\"part\": \"cockpit\"", json);
                Assert.Contains("SAVED by hud.ks", File.ReadAllText(Path.Combine(b.Host.Archive, "logs", "hud_eye.txt")));
                // HUDEYERESET prints nothing and deletes the calibration file.
                Assert.Equal("\n", b.Run("PRINT ADDONS:HOLO:HUDEYERESET."));
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void HostForFindsTheHostOfACpu()
        {
            using (var b = Hud())
            {
                var h = HoloAddon.HostFor(b.Host.Cpu);
                Assert.NotNull(h);
                // N matches the three good calls that hud.ks made on this host.
                Assert.Equal(3, h.N);
                // A CPU that no addon was made for maps to no host.
                Assert.Null(HoloAddon.HostFor(new kOS.Safe.Execution.CPU()));
            }
            // a CPU that is gone, its vessel unloaded, is not kept alive by the lookup
            var gone = AddonOfAGoneCpu();
            // The collect succeeds only if the lookup table holds no strong reference to the CPU.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            Assert.False(gone.IsAlive);
        }

        /// <summary>
        /// NoInlining keeps the CPU local in its own stack frame, so no live reference to it is
        /// left in the test once this method returns.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static System.WeakReference AddonOfAGoneCpu()
        {
            var cpu = new kOS.Safe.Execution.CPU();
            // Making the addon is enough to register this CPU, as the next line checks.
            new HoloAddon(new kOS.SharedObjects { Cpu = cpu });
            Assert.NotNull(HoloAddon.HostFor(cpu));
            return new System.WeakReference(cpu);
        }

        [Fact]
        public void DiagRegistersHoloWithKosAtStart()
        {
            using (var b = new Booted())
            {
                // Debug.Lines captures what the addon logs while the host boots.
                Assert.Contains("[HoloHud] registered HOLO with kOS", UnityEngine.Debug.Lines);
                Assert.Equal("True\n", b.Run("PRINT ADDONS:HOLO:AVAILABLE."));
            }
        }
    }
}
