/*
 * Drives a kOS-facing HUD feed once per frame and registers the addon's kOS suffixes. HhFrame runs
 * only while the static hh fields are armed. It checks the host, vessel and time budget, then
 * paces itself to hhHz. It then sends a state list and runway world points to the HUD host's
 * State, Render and optional GTick calls, applying each returned list, and any failure turns the
 * feed off with a reason. The other suffixes forward to HudWin, BratenoKeys, O2BurnKos, or to
 * O2dSet, which validates gains, copies settings into o2dC and switches the attitude autopilot on.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using UnityEngine;

namespace TelviRia
{
    // kOS suffixes of the addon: the HUD frame feed and its window, the key guard,
    // the O2 burn bridge and the O2 attitude autopilot.
    public partial class BratenoAddon : kOS.Suffixed.Addon
    {
        // The hand-off HUD feed: the HOLO host it drives, its kOS inputs, rate, clocks and the
        // runway's surface points.
        static bool hhOn, hhBs, hhG;
        static HoloHud.HudHost hhHost;
        /// <summary>
        /// hhN is the host's N as seen after the last good frame, so a mismatch means the host
        /// changed outside this feed; hhFrames counts completed frames.
        /// </summary>
        static int hhN, hhFrames;
        static Vessel hhVessel;
        static kOS.Safe.Execution.ICpu hhCpu;
        static ListValue hhIn;
        static Structure hhCam;
        static string hhWhy = "";
        static GameObject hhGo;
        /// <summary>
        /// hhT0 and hhTmax bound the feed in game UT seconds; hhNext is the next real-time
        /// deadline; hhAlt0 and hhRad0 are the baselines that altitude and radar altitude are
        /// measured from each frame.
        /// </summary>
        static double hhT0, hhTmax, hhNext, hhHz, hhAlt0, hhRad0;
        /// <summary>
        /// hhLat, hhLng and hhAlt are read at the same index up to hhLat.Length, so the other two
        /// must be at least as long.
        /// </summary>
        static double[] hhBm, hhBmr, hhBnr, hhLat, hhLng, hhAlt;

        // One HUD frame: checks that the host, vessel and time budget still hold, paces
        // itself at hhHz, then hands state and world points to the host and applies what
        // it renders.
        internal static void HhFrame()
        {
            if (!hhOn) return;
            try {
                // This check comes first, so a host updated elsewhere stops the feed before
                // anything is sent to it.
                if (hhHost.N != hhN) { HhOff("kOS's HUD update"); return; }
                Vessel v = hhVessel;
                if (v == null || !v.loaded || v != FlightGlobals.ActiveVessel) {
                    HhOff("vessel");
                    return;
                }
                double ut = Planetarium.GetUniversalTime();
                // The budget is measured in game time, so time warp uses it up faster than real
                // time.
                if (ut - hhT0 > hhTmax) {
                    HhOff("timeout " + HoF(hhTmax) + " s");
                    return;
                }
                double now = Time.realtimeSinceStartup;
                // The 2 ms slack lets a frame that arrives just early still run instead of waiting
                // a whole extra frame.
                if (now < hhNext - 0.002) return;
                // Example at 20 Hz: with hhNext = 10.00 and now = 10.01, hhNext becomes 10.05;
                // after a stall to now = 11.0 it becomes max(10.05, 10.95) + 0.05 = 11.00, so
                // missed frames are dropped rather than run in a burst.
                hhNext = Math.Max(hhNext, now - 1d / hhHz) + 1d / hhHz;
                // The deadline is advanced before this return, so the feed stays paced while map
                // view is open.
                if (MapView.MapIsEnabled) return;

                Vector3d com = v.CoMD;
                Vector3d up = (com - v.mainBody.position).normalized;
                Vector3d vel = v.srf_velocity;
                // Fixed layout: the camera flag, four camera entries or four zeros, up, surface
                // velocity, dynamic pressure, horizontal speed, UT, then the three shifted lists;
                // the zeros keep every later index in place.
                var st = new ListValue();
                st.Add(new BooleanValue(hhBs));
                if (hhBs) {
                    Quaternion rot = ((kOS.Suffixed.Direction)HhSuf(hhCam, "FACING")).Rotation;
                    st.Add(new kOS.Suffixed.Vector(rot * Vector3.forward));
                    st.Add(new kOS.Suffixed.Vector(rot * Vector3.up));
                    st.Add(new kOS.Suffixed.Vector(rot * Vector3.right));
                    st.Add(HhSuf(hhCam, "POSITION"));
                } else {
                    for (int i = 0; i < 4; i++) st.Add(ScalarValue.Create(0));
                }
                st.Add(new kOS.Suffixed.Vector(up));
                st.Add(new kOS.Suffixed.Vector(vel));
                // Converts kPa to atmospheres, e.g. 50.6625 kPa gives 0.5.
                st.Add(ScalarValue.Create(v.dynamicPressurekPa / 101.325));
                st.Add(ScalarValue.Create(v.horizontalSrfSpeed));
                st.Add(ScalarValue.Create(ut));
                double dAlt = v.altitude - hhAlt0;
                double dRad = v.radarAltitude - hhRad0;
                st.Add(HhShift(hhBm, dAlt));
                st.Add(HhShift(hhBmr, dRad));
                st.Add(HhShift(hhBnr, dRad));
                StringValue err = hhHost.State(st);
                // State reports success as an empty string; any text is an error.
                if (err.ToString() != "") {
                    HhOff("HUDSTATE: " + err);
                    return;
                }

                // Points are made relative to the centre of mass, and the list stays empty when
                // the camera flag is off.
                var pts = new ListValue();
                if (hhBs) {
                    for (int i = 0; i < hhLat.Length; i++)
                        pts.Add(new kOS.Suffixed.Vector(
                            v.mainBody.GetWorldSurfacePosition(hhLat[i], hhLng[i], hhAlt[i]) - com));
                }
                Structure rendered = hhHost.Render(pts);
                // Render and GTick return a list on success; any other structure is treated as an
                // error text.
                if (!(rendered is ListValue)) {
                    HhOff("HUDRENDER: " + rendered);
                    return;
                }
                HhApply((ListValue)rendered);

                if (hhG) {
                    // The flag follows floor(now·4) parity, so it flips every 0.25 s: now = 1.1
                    // gives 4 (lit), now = 1.3 gives 5 (dark).
                    hhCpu.SetGlobal("$hdgLit", new BooleanValue(Math.Floor(now * 4d) % 2d == 0d));
                    // The reference transform is turned by a fixed −90° about X, and its up axis
                    // is the third vector sent to GTick.
                    Quaternion nose = v.ReferenceTransform.rotation * Quaternion.Euler(-90f, 0f, 0f);
                    var gl = new ListValue();
                    gl.Add(new kOS.Suffixed.Vector(vel));
                    gl.Add(new kOS.Suffixed.Vector(up));
                    gl.Add(new kOS.Suffixed.Vector(nose * Vector3.up));
                    Structure gt = hhHost.GTick(gl);
                    if (!(gt is ListValue)) {
                        HhOff("HUDGTICK: " + gt);
                        return;
                    }
                    HhApply((ListValue)gt);
                }
                // N is read after this frame's host calls, so the check at the next frame only
                // sees changes made since then.
                hhN = hhHost.N;
                hhFrames++;
            } catch (Exception ex) {
                // Any exception, including a failed cast of a camera suffix, turns the feed off
                // with the exception type and message.
                HhOff(ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void RegisterHudWin()
        {
            AddSuffix("HWREG", new TwoArgsSuffix<StringValue, ListValue, ListValue>(
                (cfg, items) => HwReg(cfg, items), ""));
            AddSuffix("HWMODE", new OneArgsSuffix<StringValue, ScalarValue>(
                m => Str(HudWin.SetMode(m.GetIntValue())), ""));
            // The length check runs before HudWin.Draw, so a short or missing list returns an
            // error text and nothing is drawn.
            AddSuffix("HWDRAW", new OneArgsSuffix<StringValue, ListValue>(
                rr => (object)rr != null && rr.Count >= 4
                    ? Str(HudWin.Draw(rr))
                    : Str("error HWDRAW: not the 4 lists of HUDRENDER"), ""));
            AddSuffix("HWSHOW", new OneArgsSuffix<StringValue, BooleanValue>(b =>
            {
                HudWin.SetWant(b.Value);
                return Str("");
            }, ""));
            AddSuffix("HWSTATE", new Suffix<ScalarValue>(
                () => ScalarValue.Create(HudWin.State()), ""));
            AddSuffix("HWERR", new Suffix<StringValue>(() => Str(HudWin.Error), ""));
            AddSuffix("HWCLOSE", new Suffix<StringValue>(() =>
            {
                HudWin.Drop();
                return Str("");
            }, ""));
        }

        // cfg = (window, X, Y, blank image, shown); items = LIST(label, flow index) each.
        static StringValue HwReg(ListValue cfg, ListValue items)
        {
            try {
                // Items 1, 2 and 4 are cast directly, so a wrong type throws and comes back
                // through the catch as an HWREG message.
                if (cfg.Count < 5) return Str("the config needs (window, X, Y, blank image, shown)");
                var win = cfg[0] as kOS.Suffixed.Widget.Widget;
                if ((object)win == null) return Str("the window is not a widget");
                double x = ((ScalarValue)cfg[1]).GetDoubleValue();
                double y = ((ScalarValue)cfg[2]).GetDoubleValue();
                bool shown = ((BooleanValue)cfg[4]).Value;
                var labels = new List<kOS.Suffixed.Widget.Label>(items.Count);
                var flows = new List<int>(items.Count);
                // Validation stops at the first bad item and reports its index, and Register is
                // not reached, so nothing is registered.
                for (int i = 0; i < items.Count; i++) {
                    var it = items[i] as ListValue;
                    if ((object)it == null || it.Count < 2)
                        return Str("item " + i + " is not LIST(label, flow index)");
                    var lab = it[0] as kOS.Suffixed.Widget.Label;
                    if ((object)lab == null) return Str("item " + i + " is not a label");
                    labels.Add(lab);
                    // Each label's flow index is kept at the same position in the flows list.
                    flows.Add(((ScalarValue)it[1]).GetIntValue());
                }
                return Str(HudWin.Register(win, x, y, cfg[3].ToString(), shown, labels, flows));
            } catch (Exception ex) {
                return Str("HWREG: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void RegisterKeys()
        {
            AddSuffix("KEYLOCK", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<
                kOS.Safe.Encapsulation.StringValue, kOS.Safe.Encapsulation.StringValue>(KeyLock, ""));

            AddSuffix("KEYS", new kOS.Safe.Encapsulation.Suffixes.Suffix<
                kOS.Safe.Encapsulation.ListValue>(KeyList, ""));
        }

        kOS.Safe.Encapsulation.StringValue KeyLock(kOS.Safe.Encapsulation.StringValue m)
        {
            try {
                // Norm returns null for an unknown mode, and that case gets the error text with
                // the accepted modes.
                string mode = BratenoKeys.Norm(m == null ? "" : m.ToString());
                if (mode == null) return new kOS.Safe.Encapsulation.StringValue(
                    "ERROR: NO KEY MODE '" + m +
                    "' (STAGE / TYPE / OFF)");
                // OFF registers no holder; every other mode gets a closure bound to the calling
                // program.
                BratenoKeys.Ask(mode, UnityEngine.Time.unscaledTime,
                    mode == "OFF" ? null : KeyHolder());
                BratenoKeyPad.Apply(mode, "KEYLOCK");
                // Returns the mode BratenoKeys reports after the request, which need not be the
                // one asked for.
                return new kOS.Safe.Encapsulation.StringValue(BratenoKeys.Mode);
            } catch (Exception ex) {
                return new kOS.Safe.Encapsulation.StringValue("ERROR: " + ex.Message);
            }
        }

        // The guard holds while the same program context runs on a ready processor of
        // the active vessel; null on any failure here = unconditional.
        Func<bool> KeyHolder()
        {
            try {
                var sh = shared;
                if (sh == null || sh.Cpu == null) return null;
                var ctx = sh.Cpu.GetCurrentContext();
                var proc = sh.Processor as kOS.Module.kOSProcessor;
                var ves = sh.Vessel;
                if (ctx == null || proc == null || ves == null) return null;
                // The closure keeps the context, processor and vessel seen now and rechecks them
                // on every call, so the guard lapses when the program ends, the processor leaves
                // READY or another vessel becomes active.
                return () => sh.Cpu != null && object.ReferenceEquals(
                    sh.Cpu.GetCurrentContext(), ctx) && proc != null &&
                    proc.ProcessorMode == kOS.Safe.Module.ProcessorModes.READY &&
                    ves != null && sh.Vessel == ves &&
                    FlightGlobals.ActiveVessel == ves;
            } catch (Exception) { return null; }
        }

        kOS.Safe.Encapsulation.ListValue KeyList()
        {
            var l = new kOS.Safe.Encapsulation.ListValue();
            try {
                // Drain is assumed to empty its queue; if it throws, the keys already copied are
                // still returned.
                foreach (var k in BratenoKeys.Drain())
                    l.Add(new kOS.Safe.Encapsulation.StringValue(k));
            } catch (Exception) { }
            return l;
        }

        void RegisterO2Burn()
        {
            AddSuffix("O2BURNARM", new OneArgsSuffix<Structure, ListValue>(O2BurnKos.Arm, ""));
            AddSuffix("O2BURNSENSE", new OneArgsSuffix<Structure, ListValue>(O2BurnKos.Sense, ""));
            AddSuffix("O2BURNSETVGO", new OneArgsSuffix<Structure, ListValue>(O2BurnKos.SetVgo, ""));
            AddSuffix("O2BURNDECIDE", new Suffix<Structure>(O2BurnKos.Decide, ""));
            AddSuffix("O2BURNSTEP", new OneArgsSuffix<Structure, ListValue>(O2BurnKos.Step, ""));
            AddSuffix("O2BURNSTATE", new Suffix<Structure>(O2BurnKos.State, ""));
            AddSuffix("O2BURNDROP", new Suffix<Structure>(O2BurnKos.Drop, ""));
        }

        private void RegisterO2Dap()
        {
            AddSuffix("O2DAPSET", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<
                kOS.Safe.Encapsulation.StringValue, kOS.Safe.Encapsulation.ListValue>(l =>
                    new kOS.Safe.Encapsulation.StringValue(O2dSet(shared.Vessel, l)), ""));

            AddSuffix("O2DAPCYC", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<
                kOS.Safe.Encapsulation.ListValue, kOS.Safe.Encapsulation.ListValue>(l =>
                    O2dCyc(shared.Vessel, l), ""));

            AddSuffix("O2DAPALIVE", new kOS.Safe.Encapsulation.Suffixes.Suffix<
                kOS.Safe.Encapsulation.BooleanValue>(() =>
                {
                    // Also reports whether the autopilot is on, so a script can detect that it was
                    // switched off.
                    o2dIdle = 0;  // kOS's own poll proves the handle is alive
                    return new kOS.Safe.Encapsulation.BooleanValue(o2dOn);
                }, ""));

            O2wRegister();
        }

        static Vector3d O2dV(kOS.Safe.Encapsulation.Structure s)
        { return ((kOS.Suffixed.Vector)s).ToVector3D(); }
        static kOS.Suffixed.Vector O2dK(Vector3d v)
        { return new kOS.Suffixed.Vector(v); }

        static Vector3d[] O2dGeo(Vessel v)
        {
            CelestialBody b = v.mainBody;
            // Order is fixed: body-relative position, orbital velocity, Planetarium.right and the
            // body's angular velocity, as RefSet takes them.
            return new Vector3d[] { v.CoMD - b.position, v.obt_velocity,
                Planetarium.right, b.angularVelocity };
        }

        static string O2dSet(Vessel v, kOS.Safe.Encapsulation.ListValue l)
        {
            try {
                if (v == null) return "ERROR NO VESSEL";
                // Layout: 0 mode, 1 hold, 2 frame, 3 act, 4 and 5 reference vectors, 6 axis, 7
                // deadband, 8 rate, 9 tk flag; 10 to 15 are optional.
                if (l.Count < 10) return "ERROR " + l.Count + " ITEMS, WANT 10";
                double gk = 0.15, gtau = 1.5, gki = 0d;
                if (l.Count >= 11) gk = HoD(l[10]);
                if (l.Count >= 12) gtau = HoD(l[11]);
                if (l.Count >= 13) gki = HoD(l[12]);
                // Written as negated ranges so that NaN gains fail too, e.g. gk = NaN makes both
                // comparisons false and returns the error.
                if (!(gk >= 0.02 && gk <= 3) || !(gtau >= 0.3 && gtau <= 10) ||
                    !(gki >= 0 && gki <= 1))
                    return "ERROR GAINS K " + gk + " TAU " + gtau + " KI " + gki;
                // Both are switched off before any setting changes, so only this autopilot acts on
                // the vessel.
                HoOff("O2DAPSET");
                AsdOff("O2DAPSET");
                string rf = l[2].ToString().ToUpperInvariant();
                // While pxOn is set, item 2 is ignored and the frame follows pxTgtFrame.
                if (pxOn) rf = pxTgtFrame ? "TGT" : "INRTL";
                // A new reference frame drops the frame-bound history.
                if (rf != o2dC.rf) {
                    o2dC.bp = null;
                    o2dC.wf = Vector3d.zero;
                    o2dC.ui = Vector3d.zero;
                }
                o2dC.mode = l[0].ToString().ToUpperInvariant();
                o2dC.hold = l[1].ToString().ToUpperInvariant();
                o2dC.rf = rf;
                o2dC.act = l[3].ToString().ToUpperInvariant();
                o2dC.ax = O2dV(l[6]);
                o2dC.db = HoD(l[7]);
                o2dC.rate = HoD(l[8]);
                o2dC.tk = ((kOS.Safe.Encapsulation.BooleanValue)l[9]).Value;
                o2dC.kGain = gk;
                o2dC.tauGain = gtau;
                o2dC.ki = gki;
                // A zero integral gain clears the accumulated integral so it cannot act later.
                if (gki <= 0d) o2dC.ui = Vector3d.zero;
                if (!o2dC.tk) o2dC.wt = Vector3d.zero;
                o2dC.RefSet(O2dV(l[4]), O2dV(l[5]), O2dGeo(v));
                // These counters reset only when the autopilot was off, so re-sending settings
                // while it runs keeps its timing history.
                if (!o2dOn) {
                    o2dT = -1d;
                    o2dAuthN = 0;
                    o2dN = 0;
                    o2dDtMax = 0d;
                    o2dWhy = "";
                    o2dC.msg = "";
                    o2dC.ui = Vector3d.zero;
                }
                // Items 13 and 14: integrator seed and its counter; a changed counter re-seeds.
                if (l.Count >= 15) {
                    double seed = HoD(l[13]);
                    double cnt = HoD(l[14]);
                    // The counter is stored even when the seed is rejected for ki ≤ 0 or |seed| >
                    // 1; sending counter 3 twice seeds at most once.
                    if (cnt != o2dSeedCnt) {
                        o2dSeedCnt = cnt;
                        if (gki > 0d && Math.Abs(seed) <= 1d) o2dC.Seed(seed);
                    }
                }
                // Without item 15 the mode falls back to 0.
                o2dGmMode = l.Count >= 16 ? (int)HoD(l[15]) : 0;
                o2dIdle = 0;
                // o2dOn is set last, after every setting is stored, and o2dIdle is cleared just
                // before it.
                o2dOn = true; o2dVes = v; FbHook(v);
                return "";
            } catch (Exception ex) {
                // Errors are upper-cased to match the other ERROR texts returned here.
                return ("ERROR " + ex.GetType().Name + ": " + ex.Message).ToUpperInvariant();
            }
        }
    }
}
