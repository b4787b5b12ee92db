/*
 * Runs two kOS-armed modes: an attitude-rate hold on a vessel's pitch, roll and yaw, and a HUD
 * coast. HoArm copies a list of flags, a target, integrator seeds and 18 parameters into static
 * fields, opens an optional CSV log and hooks YjFbw onto the vessel's fly-by-wire. HoTick, called
 * with a control state and a time, turns attitude error into a capped rate demand and runs one PI
 * loop per axis. When flying, it writes the clamped results into the shared fbCmd and yjCmd slots.
 * HhArm is reached through the HOHUD suffix; it copies runway points and HUD inputs into static
 * fields and creates a driver GameObject, which HhOff destroys.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;
using kOS.Suffixed;
using UnityEngine;
using HoloHud;

namespace TelviRia
{
    // Hand-off hold: a C#-side rate controller on pitch, roll and yaw that
    // feeds the fly-by-wire commands. Optional CSS shaping passes the
    // pilot's deflection through on pitch and on roll/yaw, and a released
    // free axis is captured to the current body attitude. All rate
    // arguments are body axis, around (right, forward, up).
    partial class BratenoAddon
    {
        // The hand-off attitude hold: its parameters [18], integrators, authority, targets and
        // capture timers, its clocks and its CSV log.
        static bool hoOn, hoFly, hoCssP, hoCssR, hoHpOn, hoHrOn;
        /// <summary>
        /// hoPar roles by index: 0 to 2 are pitch, yaw and roll shaping maxima; 3 and 4 are rate
        /// scale and gain; 5 caps the rate demand; 6 and 7 set the authority floor and factor; 8
        /// feeds ksp; 9 and 10 are integral time and limit; 11 to 13 shape the stick; 14 and 15
        /// gate capture; 16 is the authority refresh period in ticks; 17 is the overall timeout in
        /// seconds.
        /// </summary>
        static readonly double[] hoPar = new double[18], hoI = new double[3], hoAuth = new double[3];
        static Quaternion hoTgt = Quaternion.identity, hoHp = Quaternion.identity, hoHr = Quaternion.identity;
        static Vector3d hoErrK, hoWK;
        static double hoHpT = -1, hoHrT = -1, hoT, hoT0;
        static int hoN, hoBufN;
        static string hoWhy = "", hoLog;
        static readonly System.Text.StringBuilder hoBuf = new System.Text.StringBuilder();

        // Arms the hold. Returns "" on success, otherwise "error <message>".
        // l: [fly, target direction, css pitch, css roll/yaw, integrator
        // seeds, 18 parameters, kOS error, kOS rate, log]. Re-arming
        // restarts it.
        static string HoArm(Vessel v, kOS.Safe.Encapsulation.ListValue l)
        {
            try {
            if (v == null) return "error no vessel";
            // A live hold is stopped first, so its log is flushed before the shared state below is
            // reset.
            if (hoOn) HoOff("re-armed");
            // Each call has its exception swallowed, so a failure there cannot stop arming.
            try { O2dOff("HAND-OFF HOLD ON"); } catch (Exception) { }
            try { PxOff("hand-off hold on"); } catch (Exception) { }
            var p = (kOS.Safe.Encapsulation.ListValue)l[5];
            // The early return leaves hoOn false, so a short list also ends any hold that was live
            // before this call.
            if (p.Count < 18)
                return "error " + p.Count + " parameters, want " + 18;
            for (int i = 0; i < 18; i++) hoPar[i] = HoD(p[i]);
            hoFly = ((BooleanValue)l[0]).Value;
            hoTgt = ((Direction)l[1]).Rotation;
            hoCssP = ((BooleanValue)l[2]).Value;
            hoCssR = ((BooleanValue)l[3]).Value;
            var q = (kOS.Safe.Encapsulation.ListValue)l[4];
            for (int i = 0; i < 3; i++) {
                // Seeds are clamped to plus or minus the integral limit, the same bound that HoPI
                // keeps.
                hoI[i] = Math.Max(-hoPar[10], Math.Min(hoPar[10], HoD(q[i])));
                hoAuth[i] = 0;
            }
            // kOS's own error and rate are kept for the log only.
            hoErrK = ((Vector)l[6]).ToVector3D();
            hoWK = ((Vector)l[7]).ToVector3D();
            bool log = ((BooleanValue)l[8]).Value;
            hoHpOn = false; hoHrOn = false; hoHpT = -1; hoHrT = -1;
            hoN = 0;
            hoT = Planetarium.GetUniversalTime();
            hoT0 = hoT;
            hoWhy = "";
            hoBuf.Length = 0;
            hoBufN = 0;
            hoLog = null;
            if (log) {
                // The file name uses the arm time rounded to whole seconds, so two arms within the
                // same second write to one file name.
                var dir = Path.Combine(KSPUtil.ApplicationRootPath, "Ships/Script/logs");
                Directory.CreateDirectory(dir);
                hoLog = Path.Combine(dir, "hohold_" +
                    Math.Round(hoT).ToString("F0", CultureInfo.InvariantCulture) + ".csv");
                // The header lists 30 columns, matching the 30 comma-separated values that HoTick
                // appends per row.
                File.WriteAllText(hoLog, "t,fly,css_p,css_r,hp_on,hr_on,"
                    + "e_p,e_r,e_y,q,p,r,qc,pc,rc,u_p,u_r,u_y,"
                    + "act_p,act_r,act_y,stk_p,stk_r,stk_y,auth_p,auth_r,auth_y,"
                    + "i_p,i_r,i_y\n");
            }
            // YjFbw is removed from any earlier vessel, then removed and re-added on v, so exactly
            // one hook is left, on v alone.
            if (yjVessel != null && yjVessel != v)
                yjVessel.OnFlyByWire -= YjFbw;
            v.OnFlyByWire -= YjFbw;
            v.OnFlyByWire += YjFbw;
            yjVessel = v;
            hoOn = true;
            Debug.Log("[TelviRia] hand-off hold " + (hoFly ? "FLYING" : "SHADOW") +
                ": CSS pitch " + hoCssP + ", roll/yaw " + hoCssR);
            return "";
            } catch (Exception ex) {
                // Any cast, index or file error lands here and leaves the hold unarmed.
                hoOn = false;
                return "error " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        static void HoOff(string why)
        {
            // A second call is a no-op, so the reason and the log line are kept from the first
            // stop only.
            if (!hoOn) return;
            hoOn = false;
            hoWhy = why;
            HoFlush();
            Debug.Log("[TelviRia] hand-off hold off (" + why + ") after " + hoN +
                " ticks, " + (hoT - hoT0).ToString("F2") + " s");
        }

        static void HoFlush()
        {
            // On a failed append the buffer is still cleared, so those rows are dropped and
            // logging carries on.
            if (hoLog == null || hoBuf.Length == 0) return;
            try { File.AppendAllText(hoLog, hoBuf.ToString()); } catch (Exception) { }
            hoBuf.Length = 0;
            hoBufN = 0;
        }

        /// <summary>
        /// Returns a rotation vector from the current axes toward the axes of d. For a small turn θ
        /// about axis n, the two axes normal to n each give about θn and the one along n gives
        /// zero, so half the sum is θn in radians.
        /// </summary>
        static Vector3d HoErr(Vector3d fv, Vector3d tv, Vector3d sv, Quaternion d)
        {
            var f = d * Vector3.forward;
            var u = d * Vector3.up;
            var r = d * Vector3.right;
            return (Vector3d.Cross(fv, f) + Vector3d.Cross(tv, u)
                + Vector3d.Cross(sv, r)) * 0.5;
        }

        /// <summary>
        /// Dead band and power curve on a stick value. With p11=1, p12=0.1, p13=2, mx=10 and
        /// g=0.55: a=0.45, the ratio is 0.5 and the result is 10·0.25=2.5. Any |g|≤0.1 gives 0, and
        /// g=1 gives 10.
        /// </summary>
        static double HoShape(double g, double mx)
        {
            double a = Math.Abs(g) * hoPar[11] - hoPar[12];
            if (a <= 0) return 0;
            double s = mx * Math.Pow(Math.Min(1.0, a / (hoPar[11] - hoPar[12])), hoPar[13]);
            return g < 0 ? -s : s;
        }

        // Anti-windup: the integral only grows while the output is not
        // saturated in the error's direction; the integrator is bounded at
        // i_lim and the output clamped to +-1.
        static double HoPI(int i, double er, double kc, double dt)
        {
            double x = er * kc + hoI[i];
            if (!(Math.Abs(x) >= 1.0 && x * er > 0))
                hoI[i] = Math.Max(-hoPar[10], Math.Min(hoPar[10],
                    hoI[i] + er * kc * dt / hoPar[9]));
            return Math.Max(-1.0, Math.Min(1.0, er * kc + hoI[i]));
        }

        static string HoF(double x)
        {
            return x.ToString("0.####", CultureInfo.InvariantCulture);
        }

        static void HoTick(FlightCtrlState s, double now)
        {
            var v = yjVessel;
            if (v == null) { HoOff("no vessel"); return; }
            // The timeout counts from arm time, not from the last pilot input.
            if (now - hoT0 > hoPar[17]) {
                HoOff("timeout " + HoF(hoPar[17]) + " s");
                return;
            }
            // clamp dt so a zero or negative step cannot blow up or
            // reverse the integrator
            double dt = Math.Max(now - hoT, 0.001);
            hoT = now;
            hoN++;

            // body axes from the reference transform, turned into kOS's
            // facing frame
            var rot = v.ReferenceTransform.rotation * Quaternion.Euler(-90, 0, 0);
            Vector3d fv = rot * Vector3.forward;
            Vector3d tv = rot * Vector3.up;
            Vector3d sv = rot * Vector3.right;
            Vector3d pitchAx = -sv, rollAx = fv;
            // The components are reordered and one is negated before the rotation by rot, and the
            // result is converted from radians to degrees per second.
            Vector3 a = v.angularVelocity;
            Vector3d w = (Vector3d)(rot * new Vector3(a.x, -a.z, a.y)) * 57.2958;

            // Authority is read on the first tick and then every p16 ticks, with p16 floored at 1,
            // so values of 0 or less refresh every tick.
            if (hoN == 1 || hoN % Math.Max(1, (int)hoPar[16]) == 0) {
                var au = FbAuth(v);
                for (int i = 0; i < 3; i++) hoAuth[i] = HoD(au[i]);
            }
            // In shadow mode the pilot inputs are zeroed, so no axis is ever released there.
            double pr = hoFly ? fbPilot[0] : 0;
            double rr = hoFly ? fbPilot[1] : 0;
            double yr = hoFly ? yjPilot : 0;

            // free-axis holder per axis: a pilot deflection releases the
            // hold; afterwards the body attitude is captured once the rate
            // has died down or the capture timeout has passed
            double pr_cm = 0, rr_cm = 0, yr_cm = 0;
            if (hoCssP) {
                pr_cm = HoShape(pr, hoPar[0]);
                // Any deflection outside the dead band drops the captured attitude and restarts
                // the wait.
                if (pr_cm != 0) { hoHpOn = false; hoHpT = -1; }
                else if (!hoHpOn) {
                    if (hoHpT < 0) hoHpT = now;
                    // Capture happens when the pitch rate falls below p14 deg/s or once p15
                    // seconds have passed since the stick went quiet, whichever comes first; the
                    // attitude at that tick becomes the new hold.
                    if (Math.Abs(Vector3d.Dot(w, pitchAx)) < hoPar[14]
                        || now - hoHpT > hoPar[15]) { hoHpOn = true; hoHp = rot; }
                }
            }
            if (hoCssR) {
                rr_cm = HoShape(rr, hoPar[2]);
                yr_cm = HoShape(yr, hoPar[1]);
                if (rr_cm != 0 || yr_cm != 0) { hoHrOn = false; hoHrT = -1; }
                else if (!hoHrOn) {
                    if (hoHrT < 0) hoHrT = now;
                    // Roll and yaw are captured together, and both rates must be under p14.
                    if (Math.Max(Math.Abs(Vector3d.Dot(w, rollAx)),
                            Math.Abs(Vector3d.Dot(w, tv))) < hoPar[14]
                        || now - hoHrT > hoPar[15]) { hoHrOn = true; hoHr = rot; }
                }
            }
            // err against the armed target is always computed and logged on the first row, even
            // when captured attitudes replace it for control.
            Vector3d err = HoErr(fv, tv, sv, hoTgt), errP = err, errR = err;
            if (hoCssP && hoHpOn) errP = HoErr(fv, tv, sv, hoHp);
            if (hoCssR && hoHrOn) errR = HoErr(fv, tv, sv, hoHr);

            // rate command from the attitude error, scaled and capped; the
            // shaped pilot command replaces it on a deflected axis, and an
            // axis still waiting for capture gets zero
            double ksp = Math.Min(1.0, hoPar[8] * hoPar[3] / dt);
            Vector3d rerr = (pitchAx * Vector3d.Dot(errP, pitchAx) + fv * Vector3d.Dot(errR, fv)
                + tv * Vector3d.Dot(errR, tv)) * (57.2958 * hoPar[4] * ksp);
            // The cap scales the whole vector, so the ratio between axes is kept when it is
            // limited.
            if (rerr.magnitude > hoPar[5]) rerr *= hoPar[5] / rerr.magnitude;
            double xp = Vector3d.Dot(rerr, pitchAx);
            double xr = Vector3d.Dot(rerr, fv);
            double xy = Vector3d.Dot(rerr, tv);
            if (hoCssP && pr_cm != 0) xp = pr_cm;
            // An axis with CSS on, a centred stick and no capture yet gets a zero rate demand,
            // which damps it toward rest before capture.
            if (hoCssP && pr_cm == 0 && !hoHpOn) xp = 0;
            if (hoCssR && rr_cm == 0 && yr_cm == 0 && !hoHrOn) { xr = 0; xy = 0; }
            // The pilot roll is stored negated, and u_r negates its error again. For a pure pilot
            // roll, the PI input becomes (rr_cm+wr) divided by the scale.
            if (hoCssR) { if (rr_cm != 0 || yr_cm != 0) { xr = -rr_cm; xy = yr_cm; } }

            double wp = Vector3d.Dot(w, pitchAx);
            double wr = Vector3d.Dot(w, fv);
            double wy = Vector3d.Dot(w, tv);

            double rl = hoPar[3], mn = hoPar[6], eff = hoPar[7];
            // Each rate error is divided by rl times the scaled authority, floored at mn, so zero
            // authority cannot divide by zero.
            double u_p = HoPI(0, (xp - wp) / (rl * Math.Max(hoAuth[0] * eff, mn)), ksp, dt);
            double u_r = HoPI(1, -(xr - wr) / (rl * Math.Max(hoAuth[1] * eff, mn)), ksp, dt);
            double u_y = HoPI(2, (xy - wy) / (rl * Math.Max(hoAuth[2] * eff, mn)), ksp, dt);

            if (hoFly) {
                // Timestamps are written with the commands; the readers of fbT and yjT are not in
                // this file.
                fbCmd[0] = FbClamp(u_p);
                fbCmd[1] = FbClamp(u_r);
                fbT[0] = now; fbT[1] = now;
                yjCmd = FbClamp(u_y);
                yjT = now;
            }

            // Only odd ticks are logged, and each flush of 25 rows covers about 50 ticks.
            if (hoLog != null && hoN % 2 == 1) {
                if (hoN == 1) {
                    // A one-off row on the first tick puts kOS's error and rate beside the C#
                    // values, to check that the frames agree.
                    hoBuf.Append("#arm,").Append("kOS err ").Append(HoF(hoErrK.x)).Append(' ')
                        .Append(HoF(hoErrK.y)).Append(' ').Append(HoF(hoErrK.z))
                        .Append(" C# ").Append(HoF(err.x)).Append(' ').Append(HoF(err.y))
                        .Append(' ').Append(HoF(err.z))
                        .Append(",kOS w ").Append(HoF(hoWK.x)).Append(' ')
                        .Append(HoF(hoWK.y)).Append(' ').Append(HoF(hoWK.z))
                        .Append(" C# ").Append(HoF(w.x)).Append(' ').Append(HoF(w.y))
                        .Append(' ').Append(HoF(w.z)).Append('\n');
                }
                hoBuf.Append(HoF(now)).Append(',').Append(hoFly ? 1 : 0).Append(',')
                    .Append(hoCssP ? 1 : 0).Append(',').Append(hoCssR ? 1 : 0).Append(',')
                    .Append(hoHpOn ? 1 : 0).Append(',').Append(hoHrOn ? 1 : 0).Append(',')
                    .Append(HoF(Vector3d.Dot(errP, pitchAx) * 57.2958)).Append(',')
                    .Append(HoF(Vector3d.Dot(errR, fv) * 57.2958)).Append(',')
                    .Append(HoF(Vector3d.Dot(errR, tv) * 57.2958)).Append(',')
                    .Append(HoF(wp)).Append(',').Append(HoF(wr)).Append(',')
                    .Append(HoF(wy)).Append(',')
                    .Append(HoF(xp)).Append(',').Append(HoF(xr)).Append(',')
                    .Append(HoF(xy)).Append(',')
                    .Append(HoF(u_p)).Append(',').Append(HoF(u_r)).Append(',')
                    .Append(HoF(u_y)).Append(',')
                    .Append(HoF(s.pitch)).Append(',').Append(HoF(s.roll)).Append(',')
                    .Append(HoF(s.yaw)).Append(',')
                    .Append(HoF(pr)).Append(',').Append(HoF(rr)).Append(',')
                    .Append(HoF(yr)).Append(',')
                    .Append(HoF(hoAuth[0])).Append(',').Append(HoF(hoAuth[1])).Append(',')
                    .Append(HoF(hoAuth[2])).Append(',')
                    .Append(HoF(hoI[0])).Append(',').Append(HoF(hoI[1])).Append(',')
                    .Append(HoF(hoI[2])).Append('\n');
                if (++hoBufN >= 25) HoFlush();
            }
        }

        // --- HOHUD: the hand-off coast, host side -------------
        // Returns "" on success, "error <message>" otherwise.

        [MethodImpl(MethodImplOptions.NoInlining)]
        static HudHost HoloHost(kOS.Safe.Execution.ICpu cpu)
        {
            // Any exception from the host lookup becomes null, which HhArm reports as no HUD host.
            try { return HoloAddon.HostFor(cpu); } catch (Exception) { return null; }
        }

        void RegisterHoHud()
        {
            // The HOHUD suffix takes one list and returns HhArm's result string, which is empty on
            // success.
            AddSuffix("HOHUD", new OneArgsSuffix<StringValue, ListValue>(l =>
                new StringValue(HhArm(this, l))));
        }

        static double[] HhNums(Structure s)
        {
            var l = s as ListValue;
            // A value that is not a list gives an empty array, so callers fall back to their
            // defaults.
            if (l == null) return new double[0];
            var d = new double[l.Count];
            for (int i = 0; i < l.Count; i++) d[i] = HoD(l[i]);
            return d;
        }

        static string HhArm(BratenoAddon a, ListValue l)
        {
            try {
                // A live coast is stopped first, which also destroys the driver object before it
                // is created again below.
                if (hhOn) HhOff("re-armed");
                Vessel v = a.shared.Vessel;
                if (v == null) return "error no vessel";
                var host = HoloHost(a.shared.Cpu);
                if (host == null) return "error no HUD host";
                hhIn = (ListValue)l[1];
                if (hhIn.Count < 13)
                    return "error hdCsIn has " + hhIn.Count + " items, want 13";
                hhBs = ((BooleanValue)hhIn[0]).Value;
                // The camera in l[0] is kept only when the first input flag is true.
                hhCam = hhBs ? (Structure)l[0] : null;
                var src = (ListValue)l[2];
                var lat0 = HhNums(l[3]);
                int n = src.Count;
                hhLat = new double[n]; hhLng = new double[n]; hhAlt = new double[n];
                for (int i = 0; i < n; i++) {
                    var g = (GeoCoordinates)src[i];
                    hhLat[i] = g.Latitude; hhLng[i] = g.Longitude;
                    // Points past the end of the number list in l[3] get 0.
                    hhAlt[i] = i < lat0.Length ? lat0[i] : 0;
                }
                // The rate is floored at 1, so 0 or a negative value cannot leave it zero.
                hhHz = Math.Max(1.0, HoD(l[4]));
                hhTmax = HoD(l[5]);
                hhG = ((BooleanValue)l[6]).Value;
                hhBm = HhNums(hhIn[10]); hhBmr = HhNums(hhIn[11]); hhBnr = HhNums(hhIn[12]);
                // Altitude and radar altitude at arm time are kept as the coast's reference
                // values.
                hhAlt0 = v.altitude;
                hhRad0 = v.radarAltitude;
                hhHost = host;
                hhCpu = a.shared.Cpu;
                hhVessel = v;
                hhN = host.N;
                hhFrames = 0;
                hhWhy = "";
                hhT0 = Planetarium.GetUniversalTime();
                hhNext = 0;
                // The driver object is made only when none exists, so repeated arms never stack
                // drivers.
                if (hhGo == null) {
                    hhGo = new GameObject("BRATENO_HoHud");
                    hhGo.AddComponent<HoHudDriver>();
                }
                hhOn = true;
                Debug.Log("[TelviRia] hand-off HUD coast on: camera " + hhBs +
                    ", runway points " + n + ", hudg " + hhG);
                return "";
            } catch (Exception ex) {
                hhOn = false;
                return "error " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        static void HhOff(string why)
        {
            // The driver is destroyed even when the coast is already off; the rest only runs for a
            // live coast.
            if (hhGo != null) { UnityEngine.Object.Destroy(hhGo); hhGo = null; }
            if (!hhOn) return;
            hhOn = false;
            hhWhy = why;
            hhCam = null; hhIn = null; hhHost = null; hhCpu = null; hhVessel = null;
            Debug.Log("[TelviRia] hand-off HUD coast off (" + why + ") after " +
                hhFrames + " frames");
        }

        static Structure HhSuf(Structure s, string n)
        {
            return s.GetSuffix(n, false).Value;
        }

        static void HhApply(ListValue rr)
        {
            var im = (ListValue)rr[0];
            // Each list is read in fixed groups, and a trailing incomplete group is ignored. A
            // five-item image list sets pairs (0,1) and (2,3) and skips item 4.
            for (int i = 0; i + 1 < im.Count; i += 2)
                im[i].SetSuffix("IMAGE", im[i + 1]);
            var sz = (ListValue)rr[1];
            for (int i = 0; i + 1 < sz.Count; i += 2) {
                var st = HhSuf(sz[i], "STYLE");
                // Both width and height come from the same value.
                st.SetSuffix("WIDTH", sz[i + 1]);
                st.SetSuffix("HEIGHT", sz[i + 1]);
            }
            var gp = (ListValue)rr[2];
            for (int i = 0; i + 2 < gp.Count; i += 3) {
                // Margins are set through the widget's STYLE and then its MARGIN structure.
                var st = HhSuf(HhSuf(gp[i], "STYLE"), "MARGIN");
                st.SetSuffix("H", gp[i + 1]);
                st.SetSuffix("V", gp[i + 2]);
            }
            var tx = (ListValue)rr[3];
            for (int i = 0; i + 1 < tx.Count; i += 2)
                tx[i].SetSuffix("TEXT", tx[i + 1]);
        }

        static ListValue HhShift(double[] a, double d)
        {
            var l = new ListValue();
            // Returns a new list; the input array is left as it is. [1, 2] shifted by 0.5 gives
            // [1.5, 2.5].
            foreach (double v in a) l.Add(ScalarValue.Create(v + d));
            return l;
        }
    }
}
