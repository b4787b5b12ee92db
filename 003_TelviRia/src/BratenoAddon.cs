/*
 * Exposes kOS suffixes for setting a part's autostrut mode, for driving an arm through the static
 * ArmDriveKsp.Live drive, for an ascent host ticked from kOS, and for an ascent DAP attitude
 * controller. The arm suffixes read the live drive at call time and return a neutral answer when
 * there is none. The DAP suffixes share static state (asd, asdOn, asdTgt and the feedforward
 * vectors, the log path and buffer): ASCDAP arms it and hooks YjFbw into the vessel's OnFlyByWire,
 * ASCDAPTGT moves the target, and ASCDAPOFF stops it. Log rows collect in asdBuf and reach disk
 * through AsdFlush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Suffixed;
using kOS.Suffixed.Part;
using UnityEngine;

namespace TelviRia
{
    public partial class BratenoAddon
    {
        /// <summary>
        /// Created in RegisterAscCss before its suffixes are added; the ASCCSS lambdas dereference
        /// it each time they are called.
        /// </summary>
        AscHost ascHost;

        /// <summary>
        /// Each arm command suffix fetches ArmDriveKsp.Live when called, so it acts on whichever
        /// drive is current.
        /// </summary>
        private void RegisterArm()
        {
            AddSuffix("ASTRUT", new TwoArgsSuffix<StringValue, PartValue, StringValue>(AsStrut));
            AddSuffix("ARMDRIVE", new OneArgsSuffix<StringValue, ListValue>(ArmDriveStart));

            // ARMRATE passes go=false and no tb, so ArmCmd calls SetRates; ARMGOTO passes its
            // third argument through as tb for Goto.
            AddSuffix("ARMRATE", new TwoArgsSuffix<ListValue, ListValue, ScalarValue>((l,t) => ArmCmd(l, t, false, null)));
            AddSuffix("ARMGOTO", new ThreeArgsSuffix<ListValue,ListValue,ScalarValue,ScalarValue>((l,t,b) => ArmCmd(l, t, true, b)));
            AddSuffix("ARMSTATE", new Suffix<ListValue>(() => ArmStateOf(true)));
            // Reports whether a drive is live and, as a side effect, calls Alive on it.
            AddSuffix("ARMALIVE", new Suffix<BooleanValue>(() => {
                var a = ArmDriveKsp.Live;
                if (a != null) a.Alive();
                return new BooleanValue(a != null);
            }));
            AddSuffix("ARMDAMP", new OneArgsSuffix<ListValue, ScalarValue>(ArmDamp));
            // Releases the live drive with the reason prefixed by "kOS: " and returns an empty
            // string whether or not a drive existed.
            AddSuffix("ARMFREE", new OneArgsSuffix<StringValue, StringValue>(w => {
                var a = ArmDriveKsp.Live;
                if (a != null) a.Release("kOS: " + w);
                return new StringValue("");
            }));
        }

        // Selects the autostrut mode of a part of this vessel and returns the
        // mode in effect
        private StringValue AsStrut(PartValue pv, StringValue mode)
        {
            try
            {
                var p = pv == null ? null : pv.Part;
                if (p == null) return new StringValue("ERROR: no part");
                // A null vessel also ends up here, so parts can't be changed without an active
                // vessel.
                if (shared.Vessel == null || p.vessel != shared.Vessel)
                    return new StringValue("ERROR: not this vessel's part");
                // A null or blank mode makes this a pure query that returns the current mode.
                string m = mode == null ? "" : mode.ToString().Trim();
                if (m.Length > 0)
                {
                    Part.AutoStrutMode want;
                    // TryParse is case-insensitive and also accepts numeric strings such as "99"
                    // that name no member; IsDefined rejects those.
                    if (!Enum.TryParse(m, true, out want) ||
                        !Enum.IsDefined(typeof(Part.AutoStrutMode), want))
                        return new StringValue("ERROR: no autostrut mode '" + m + "'");
                    // Only a real change reassigns the mode and calls UpdateAutoStrut.
                    if (p.autoStrutMode != want)
                    {
                        p.autoStrutMode = want;
                        p.UpdateAutoStrut();
                    }
                }
                // Returns the mode after any change, so the caller sees what is in effect.
                return new StringValue(p.autoStrutMode.ToString());
            }
            catch (Exception e) { return new StringValue("ERROR: " + e.Message); }
        }

        // Hands an arm's parts to the drive and returns its answer
        private StringValue ArmDriveStart(ListValue parts)
        {
            try
            {
                var list = new List<Part>();
                // One non-part element aborts the whole call before Start sees anything; an empty
                // list is passed through as empty.
                foreach (var o in parts)
                {
                    var v = o as PartValue;
                    if (v == null || v.Part == null) return new StringValue("ERROR: not a part");
                    list.Add(v.Part);
                }
                string r = ArmDriveKsp.Start(shared.Vessel, list);
                return new StringValue(r);
            }
            catch (Exception e) { return new StringValue("ERROR: " + e.Message); }
        }

        /// <summary>
        /// Reads the first n entries as doubles and fills NaN for a null list, missing entries or
        /// non-scalars: l=[1,"x"], n=3 gives [1, NaN, NaN].
        /// </summary>
        private static double[] ArmNums(ListValue l, int n)
        {
            var r = new double[n];
            for (int i = 0; i < n; i++) r[i] = l != null && i < l.Count && l[i] is ScalarValue
                                              ? ((ScalarValue)l[i]).GetDoubleValue() : double.NaN;
            return r;
        }

        // ARMRATE / ARMGOTO: set the command on the live drive
        private ListValue ArmCmd(ListValue l, ScalarValue t, bool go, ScalarValue tb)
        {
            // Without a drive the state is [false, [], [], false, "", LastWhy].
            var a = ArmDriveKsp.Live;
            if (a == null) return ArmStateOf(false);
            try
            {
                // Alive and Sync run before the command, in the same order ArmStateOf uses for
                // ARMSTATE.
                a.Alive();
                a.Sync();
                // Duration defaults to 0.3 and tb to 0 when the argument is missing.
                double time = t == null ? 0.3 : t.GetDoubleValue();
                if (go) a.C.Goto(ArmNums(l, a.C.N), time, tb == null ? 0 : tb.GetDoubleValue());
                else a.C.SetRates(ArmNums(l, a.C.N), time);
            }
            catch (Exception e) { a.Release("error: " + e.Message); }
            // Passes false because Alive and Sync already ran above.
            return ArmStateOf(false);
        }

        // [alive, [ang..], [rate..], done, mode, why]
        private static ListValue ArmStateOf(bool alive)
        {
            // Angles come from C.Th and rates from C.R2, one entry per joint up to C.N.
            var a = ArmDriveKsp.Live;
            var s = new ListValue();
            var th = new ListValue();
            var r2 = new ListValue();
            if (a != null)
            {
                // Only ARMSTATE asks for this; ArmCmd has already done both.
                if (alive) { a.Alive(); a.Sync(); }
                for (int i = 0; i < a.C.N; i++)
                {
                    th.Add(ScalarValue.Create(a.C.Th[i]));
                    r2.Add(ScalarValue.Create(a.C.R2[i]));
                }
            }
            s.Add(new BooleanValue(a != null));
            s.Add(th);
            s.Add(r2);
            // Done can be true only in mode 1 (GOTO) once GDone is set; in RATE mode it is always
            // false.
            s.Add(new BooleanValue(a != null && a.C.Mode == 1 && a.C.GDone));
            s.Add(new StringValue(a == null ? "" : (a.C.Mode == 1 ? "GOTO" : "RATE")));
            // The reason text is only filled in when no drive is live.
            s.Add(new StringValue(a == null ? armWhyNow() : ""));
            return s;
        }

        private static string armWhyNow() { return ArmDriveKsp.LastWhy; }

        private ListValue ArmDamp(ScalarValue z)
        {
            var r = new ListValue();
            var a = ArmDriveKsp.Live;
            if (a == null) { r.Add(new StringValue("no arm drive")); return r; }
            // Each string Damp yields becomes one list entry; a missing damping value becomes 0.
            try { a.Alive(); foreach (string w in a.Damp(z == null ? 0 : z.GetDoubleValue())) r.Add(new StringValue(w)); }
            catch (Exception e) { r.Add(new StringValue("ERROR: " + e.Message)); }
            return r;
        }

        private void RegisterAscCss()
        {
            // The host gets its vector and rotation conversions as delegates; Look and Euler
            // narrow Vector3d to single-precision Vector3.
            ascHost = new AscHost(new AscEnvFns {
                Vin  = s => ((Vector)s).ToVector3D(),
                Vout = v => new Vector(v),
                Din  = s => ((Direction)s).Rotation,
                Dout = q => new Direction(q),
                Inv  = q => Quaternion.Inverse(q),
                Look = (f, u) => Quaternion.LookRotation((Vector3)f, (Vector3)u),
                Euler= e => Quaternion.Euler((Vector3)e) });
            AddSuffix("ASCCSSTICK", new OneArgsSuffix<Structure, ListValue>(l => ascHost.Tick(shared.Cpu, l)));
            AddSuffix("ASCCSSERROR", new Suffix<StringValue>(() => new StringValue(ascHost.Error)));
            AddSuffix("ASCCSSN", new Suffix<ScalarValue>(() => ScalarValue.Create(ascHost.Ticks)));
        }
        private void RegisterAscDap()
        {
            // [[parameters(7)], [I-hat coefficients(12)], log, mission]
            AddSuffix("ASCDAP", new OneArgsSuffix<StringValue, ListValue>(l => new StringValue(AsdArm(shared.Vessel, l))));
            // target direction and [wff, eff, aff] feedforward vectors
            AddSuffix("ASCDAPTGT", new TwoArgsSuffix<ScalarValue, Direction, ListValue>((d, l) => {
                // Missing feedforward entries become zero vectors via AsdV; asdTgtT records when
                // the target was set.
                asdTgt = d.Rotation; asdWff = AsdV(l, 0); asdEff = AsdV(l, 1); asdAff = AsdV(l, 2);
                asdTgtT = Planetarium.GetUniversalTime(); return ScalarValue.Create(0); }));
            // Returns true even when the DAP was already off, since AsdOff then does nothing.
            AddSuffix("ASCDAPOFF", new Suffix<BooleanValue>(() => { AsdOff("ASCDAPOFF"); return new BooleanValue(true); }));
            AddSuffix("ASCIHAT", new OneArgsSuffix<ListValue, ListValue>(l => AsdIhat(shared.Vessel, l)));
            // [on, eng, sat, error (deg), rate (deg), control, ticks, why, mass]
            AddSuffix("ASCDAPSTATE", new Suffix<ListValue>(() => {
                var s = new ListValue();
                // E and W are converted from radians to degrees by 57.2958; U is passed raw.
                s.Add(new BooleanValue(asdOn)); s.Add(ScalarValue.Create(asdEng));
                s.Add(ScalarValue.Create(asd.Sat));
                s.Add(new Vector(asd.E.x * 57.2958, asd.E.y * 57.2958, asd.E.z * 57.2958));
                s.Add(new Vector(asd.W.x * 57.2958, asd.W.y * 57.2958, asd.W.z * 57.2958));
                s.Add(new Vector(asd.U.x, asd.U.y, asd.U.z));
                s.Add(ScalarValue.Create(asd.Ticks));
                s.Add(new StringValue(asdWhy));
                s.Add(ScalarValue.Create(asdMass));
                return s; }));
        }

        /// <summary>
        /// An index past the end yields a zero vector; a non-Vector element throws an invalid cast
        /// out of the suffix.
        /// </summary>
        private static V3 AsdV(ListValue l, int i)
        {
            if (l == null || l.Count <= i) return new V3(0, 0, 0);
            var v = ((Vector)l[i]).ToVector3D();
            return new V3(v.x, v.y, v.z);
        }
        private static V3 AsdV3(Vector3d v) { return new V3(v.x, v.y, v.z); }

        // Arms the DAP from kOS: seven parameters [Wn, zeta, wmax, Ki, -, aff, -],
        // twelve I-hat coefficients, a log switch and an optional mission name.
        // If already on for this vessel, only the parameters are taken over.
        private static string AsdArm(Vessel v, ListValue l)
        {
            // Any exception, including bad casts of l's elements, lands in the catch, which clears
            // asdOn.
            try
            {
                if (v == null) return "error no vessel";
                var pp = (ListValue)l[0];
                if (pp.Count < 7) return "error " + pp.Count + " parameters, want " + 7;
                var cf = (ListValue)l[1];
                if (cf.Count < 12) return "error " + cf.Count + " I-hat coefficients, want 12";
                // Parameters and coefficients are copied before the asdOn test, so a re-arm still
                // updates the gains; entries 4 and 6 are stored but not read here.
                for (int i = 0; i < 7; i++) asdPar[i] = HoD(pp[i]);
                for (int i = 0; i < 12; i++) asdPoly[i] = HoD(cf[i]);
                asd.Wn = asdPar[0]; asd.Zeta = asdPar[1]; asd.WmaxDeg = asdPar[2];
                asd.Ki = asdPar[3]; asd.Aff = asdPar[5] != 0;
                double bt = Planetarium.GetUniversalTime();
                // asdTb is refreshed on every call, re-arm included.
                asdTb = bt;
                // Arming a different vessel first switches the DAP off, so it falls through to a
                // full start.
                if (asdOn && yjVessel != v) AsdOff("new vessel");
                if (asdOn)
                {
                    Debug.Log("[TelviRia] ascent DAP re-armed: WN " + HoF(asd.Wn)
                              + ", mass " + HoF(v.totalMass) + " t");
                    if (asdLog != null) asdBuf.Append("#rearm wn ").Append(HoF(asd.Wn)).Append('\n');
                    return "";
                }
                // Two other controllers are switched off first; their exceptions are swallowed so
                // arming continues.
                try { O2dOff("ASCENT DAP ON"); } catch (Exception) { }
                try { PxOff("ascent DAP on"); } catch (Exception) { }
                bool logOn = ((BooleanValue)l[2]).Value;
                // The first target comes from the vessel's current orientation turned -90° about
                // X, with zero feedforward, so no earlier target carries over.
                var q0 = v.ReferenceTransform.rotation * Quaternion.Euler(-90f, 0f, 0f);
                asdTgt = q0;
                asdWff = new V3(0, 0, 0);
                asdEff = asdWff; asdAff = asdWff; asdTgtT = bt;
                asd.HaveModel = false;
                // Start receives the right, forward and negated up axes of q0, plus the arming
                // time.
                asd.Start(AsdV3(q0 * Vector3.right), AsdV3(q0 * Vector3.forward),
                          -AsdV3(q0 * Vector3.up), bt);
                asdT0 = bt; asdWhy = ""; asdEng = 0; asdIState = 0; asdBhT = 0;
                asdBuf.Length = 0; asdBufN = 0;
                asdLog = null;
                if (logOn)
                {
                    string dir = Path.Combine(KSPUtil.ApplicationRootPath, "Ships/Script/logs");
                    Directory.CreateDirectory(dir);
                    // The log is named after the mission when that is a short name of
                    // digits and underscores, else after the arming time.
                    string stamp = Math.Round(bt).ToString("F0", CultureInfo.InvariantCulture);
                    string mission = l.Count > 3 && l[3] is StringValue
                                     ? ((StringValue)l[3]).ToString() : "";
                    // Mission "12_3" gives ascdap_12_3.csv; "abc", an empty name or one of 24+
                    // characters gives ascdap_<rounded UT>.csv.
                    bool ok = mission.Length > 0 && mission.Length < 24;
                    foreach (char ch in mission)
                        if ((ch < '0' || ch > '9') && ch != '_') ok = false;
                    asdLog = Path.Combine(dir, "ascdap_" + (ok ? mission : stamp) + ".csv");
                    // On a name clash the suffix always uses the time stamp, trying _2 up to _999;
                    // if all exist, _999 is rewritten.
                    for (int n = 2; File.Exists(asdLog) && n < 1000; n++)
                        asdLog = Path.Combine(dir, "ascdap_" + stamp + "_" + n + ".csv");
                    // Rows later appended from asdBuf must follow this column order.
                    File.WriteAllText(asdLog, "t,n,mass,e_p,e_r,e_y,w_p,w_r,w_y,u_p,u_r,u_y,"
                        + "sat,b_pp,b_rr,b_yy,t0_p,t0_r,t0_y,i_xx,i_yy,i_zz,i_yz,"
                        + "moi_x,moi_y,moi_z,wff_p,wff_r,wff_y,ctl_p,ctl_r,ctl_y\n");
                }
                // The handler is detached from the previous vessel and removed before adding, so v
                // never holds it twice.
                if (yjVessel != null && yjVessel != v) yjVessel.OnFlyByWire -= YjFbw;
                v.OnFlyByWire -= YjFbw;
                v.OnFlyByWire += YjFbw;
                // asdOn is set only after every step above succeeds.
                yjVessel = v; asdOn = true;
                Debug.Log("[TelviRia] ascent DAP on: WN " + HoF(asd.Wn)
                          + ", mass " + HoF(v.totalMass) + " t");
                return "";
            }
            catch (Exception x) { asdOn = false; return "error " + x.GetType().Name + ": " + x.Message; }
        }

        /// <summary>
        /// Does nothing when already off; it clears the command slots and sets their times to -1e9
        /// but leaves the OnFlyByWire handler attached.
        /// </summary>
        private static void AsdOff(string why)
        {
            if (!asdOn) return;
            asdOn = false;
            asdWhy = why;
            for (int i = 0; i < 2; i++) { fbCmd[i] = 0; fbT[i] = -1e9; }
            yjCmd = 0; yjT = -1e9;
            // "#off" marks the stop reason in the log before the final flush.
            if (asdLog != null) asdBuf.Append("#off ").Append(why).Append('\n');
            AsdFlush();
            Debug.Log("[TelviRia] ascent DAP off (" + why + ") after " + asd.Ticks
                      + " ticks, " + asd.Sat + " saturated");
        }
        /// <summary>
        /// Failed writes are ignored and the buffer is cleared anyway, so those rows are dropped
        /// rather than retried.
        /// </summary>
        private static void AsdFlush()
        {
            if (asdLog == null || asdBuf.Length == 0) return;
            try { File.AppendAllText(asdLog, asdBuf.ToString()); }
            catch (Exception) { }
            asdBuf.Length = 0; asdBufN = 0;
        }
    }
}
