/*
 * Runs a kOS-fed attitude controller on each flight-control tick, alongside a gimbal state machine
 * that can switch off the RCS action group or RCS pitch and yaw while the engines steer, plus a
 * wake test, an engine thrust-line summary and a pad search entry point. A kOS script calls O2dCyc
 * each cycle to pass the stick and line-of-sight flags and read back telemetry; that call also
 * resets the idle counter that O2dTick uses to turn itself off when the script stops. O2dTick
 * measures dt, steps the gimbal machine, refreshes control authority every O2D_AUTH_N ticks and
 * writes clamped commands into fbCmd and yjCmd with their timestamps. Every gimbal action goes
 * through O2dGmDo, which records RCS settings before changing them so that O2dGmRestore can put
 * them back. All state is static, so every addon instance shares one controller.
 */
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Suffixed;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviRia
{
    public partial class BratenoAddon : Addon
    {
        // The OPS-2 attitude DAP, its OMS gimbal machine and the wake gate.
        const int O2D_AUTH_N = 25;
        static readonly O2Dap o2dC = new O2Dap();
        static readonly OmsGm o2dGm = new OmsGm();
        static bool o2dOn, o2dStk, o2dGmOffGrp;
        static Vessel o2dVes, o2dGmV;
        /// <summary>
        /// o2dIdle counts ticks since the last kOS feed; o2dLos set to 0 makes TRACK aim along
        /// -geo[0], and any other value aims at the Sun.
        /// </summary>
        static int o2dIdle, o2dLos, o2dN, o2dAuthN, o2dGmMode, o2dGmScan;
        /// <summary>
        /// o2dT at -1 means there is no previous tick, so the next dt is zero; o2dN and o2dDtMax
        /// hold the tick count and the largest dt since O2dCyc last read them.
        /// </summary>
        static double o2dT = -1, o2dDtMax, o2dSeedCnt;
        static string o2dWhy = "";
        static Vector3d o2dAu;
        static readonly List<ModuleEngines> o2dGmEng = new List<ModuleEngines>();
        static readonly List<ModuleRCS> o2dGmRcs = new List<ModuleRCS>(), o2dGmTouched = new List<ModuleRCS>();
        /// <summary>
        /// Parallel to o2dGmTouched by index: entry i holds the pitch and yaw flags that RCS module
        /// i had before they were cleared.
        /// </summary>
        static readonly List<bool> o2dGmSavP = new List<bool>(), o2dGmSavY = new List<bool>();
        /// <summary>
        /// Pass time, rate cap and interval stored by O2WAKESET and read by O2wWake.
        /// </summary>
        static double o2wT, o2wRate, o2wDt;
        OdHost odHost;

        private static ListValue O2dCyc(Vessel v, ListValue l)
        {
            o2dIdle = 0;
            // Inputs are read only when at least two arguments arrive; otherwise the previous
            // stick and LOS settings stay, while the idle counter is still reset.
            if (l.Count >= 2)
            {
                o2dStk = ((BooleanValue)l[0]).Value;
                o2dLos = (int)HoD(l[1]);
            }
            ListValue result = new ListValue();
            // Without a vessel there is no geometry, and both reference-frame entries below report
            // zero vectors.
            Vector3d[] geo = v != null ? O2dGeo(v) : null;
            // The kOS side reads this list by position, so the order of these 19 entries must not
            // change.
            result.Add(new BooleanValue(o2dOn));
            result.Add(new StringValue(o2dC.mode));
            result.Add(new StringValue(o2dC.hold));
            result.Add(new StringValue(o2dC.act));
            result.Add(O2dK(o2dC.e));
            result.Add(ScalarValue.Create(o2dC.ea));
            result.Add(O2dK(o2dC.w));
            result.Add(O2dK(o2dC.u));
            result.Add(new StringValue(o2dC.msg));
            result.Add(O2dK(geo != null ? o2dC.RefF(geo) : Vector3d.zero));
            result.Add(O2dK(geo != null ? o2dC.RefT(geo) : Vector3d.zero));
            result.Add(O2dK(o2dAu));
            result.Add(new BooleanValue(o2dC.tk));
            result.Add(ScalarValue.Create(o2dN));
            result.Add(ScalarValue.Create(o2dDtMax));
            result.Add(new StringValue(o2dWhy));
            result.Add(O2dK(o2dC.ui));
            result.Add(ScalarValue.Create(o2dC.seedDrop));
            result.Add(new StringValue(o2dGm.Text()));
            // The message, tick count and worst dt are cleared after being read, so each reply
            // covers only the time since the previous call.
            o2dC.msg = "";
            o2dN = 0;
            o2dDtMax = 0d;
            return result;
        }

        private static void O2dOff(string why)
        {
            // A second call does nothing, which keeps the first reason in o2dWhy.
            if (!o2dOn)
                return;
            o2dOn = false;
            o2dWhy = why;
            // Aborting the gimbal machine passes its action to O2dGmDo, which can hand back any
            // RCS settings it had switched off.
            O2dGmDo(o2dGm.Abort("THE DAP LET GO: " + why));
            o2dGmMode = 0;
            fbCmd[0] = 0d;
            fbCmd[1] = 0d;
            yjCmd = 0d;
            // Unlike the quiet path in O2dTick, which stamps the cleared commands with the current
            // time, shutdown stamps them at -1e9.
            fbT[0] = -1e+09;
            fbT[1] = -1e+09;
            yjT = -1e+09;
            Debug.Log("[TelviRia] ops2q DAP off (" + why + ")");
        }

        private static void O2dTick(FlightCtrlState s, double now)
        {
            Vessel ves = yjVessel;
            if (ves == null)
            {
                O2dOff("NO VESSEL");
                return;
            }
            // More than 100 ticks without a feed from O2dCyc or O2TICK turns the DAP off.
            if (++o2dIdle > 100)
            {
                O2dOff("NO KOS CALL FOR " + 100 + " TICKS: OPS2Q ENDED");
                return;
            }
            // A change of vessel is tolerated only while kOS keeps calling; after more than 5 idle
            // ticks the DAP is released.
            if (ves != o2dVes && o2dIdle > 5)
            {
                O2dOff("ANOTHER VESSEL, NO KOS CALL: LEFT ON BY A FLIGHT THAT ENDED");
                return;
            }
            bool quiet = RlDapQuiet();
            // While quiet, commands are held at zero and o2dT is set to -1, so the first active
            // tick afterwards gets dt 0 and does not integrate across the pause. YjQuiet counts
            // down only on ticks where RlDapQuiet is false.
            if (quiet || YjQuiet > 0)
            {
                if (!quiet)
                    YjQuiet--;
                fbCmd[0] = 0d;
                fbCmd[1] = 0d;
                yjCmd = 0d;
                fbT[0] = now;
                fbT[1] = now;
                yjT = now;
                o2dT = -1d;
                o2dC.u = Vector3d.zero;
                return;
            }
            // dt is zero on the first tick, after a gap over 2 s, or if time goes backwards; for
            // example o2dT 10.00 and now 10.02 give 0.02, while now 13.0 gives 0.
            double dt = o2dT < 0d || now - o2dT > 2d || now < o2dT ? 0d : now - o2dT;
            o2dT = now;
            o2dN++;
            if (dt > o2dDtMax)
                o2dDtMax = dt;
            // The gimbal machine is stepped while a mode is requested or while it has not yet
            // returned to state 0.
            if (o2dGmMode != 0 || o2dGm.State != 0)
                O2dGmTick(ves, dt);
            // In gimbal state 2 the RCS authority is left out of the estimate, except that roll
            // from RCS is kept when the machine's Mode is 2.
            if (o2dAuthN <= 0)
            {
                if (o2dGm.State == 2)
                {
                    o2dAu = O2dAuthNoRcs(ves, o2dGm.Mode == 2);
                }
                else
                {
                    ListValue auth = FbAuth(ves);
                    o2dAu = new Vector3d(HoD(auth[0]), HoD(auth[1]), HoD(auth[2]));
                }
                // Reset to 25 and then decremented in the same tick, so the next refresh comes 25
                // ticks later.
                o2dAuthN = O2D_AUTH_N;
            }
            o2dAuthN--;
            // The reference transform is turned -90 degrees about x to form the control frame; the
            // angular velocity components are reordered as (x, -z, y) before the same rotation is
            // applied.
            Quaternion rot = ves.ReferenceTransform.rotation * Quaternion.Euler(-90f, 0f, 0f);
            Vector3d right = rot * Vector3.right;
            Vector3d up = rot * Vector3.up;
            Vector3d fwd = rot * Vector3.forward;
            Vector3 angVel = ves.angularVelocity;
            Vector3d rate = rot * new Vector3(angVel.x, -angVel.z, angVel.y);
            Vector3d[] geo = O2dGeo(ves);
            // A tracking target is built only for the TRACK hold; every other hold passes a zero
            // vector.
            Vector3d track = o2dC.hold == "TRACK"
                ? (o2dLos == 0 ? -geo[0] : Planetarium.fetch.Sun.position - ves.CoMD)
                : Vector3d.zero;
            Vector3d stick = PxStickForDap(o2dStk, new Vector3d(fbPilot[0], fbPilot[1], yjPilot), now);
            o2dC.SwLost = SwQuery.Lost(ves, "SW 01", "ORBIT");
            // The controller's x and y outputs go to the two fbCmd channels and z goes to yjCmd,
            // each clamped and stamped with this tick's time.
            Vector3d cmd = o2dC.Tick(geo, right, up, fwd, rate, o2dAu, dt, stick, track);
            fbCmd[0] = FbClamp(cmd.x);
            fbCmd[1] = FbClamp(cmd.y);
            fbT[0] = now;
            fbT[1] = now;
            yjCmd = FbClamp(cmd.z);
            yjT = now;
        }

        private static void O2dGmScan(Vessel v)
        {
            // Collects every engine module, and every RCS module that PayloadRcs does not mark as
            // payload, for later thrust and RCS handling.
            o2dGmEng.Clear();
            o2dGmRcs.Clear();
            bool shuttle = PayloadRcs.IsShuttle(v);
            foreach (Part part in v.parts)
            {
                foreach (PartModule module in part.Modules)
                {
                    ModuleEngines engine = module as ModuleEngines;
                    if (engine != null)
                        o2dGmEng.Add(engine);
                    ModuleRCS rcs = module as ModuleRCS;
                    if (rcs != null && !PayloadRcs.IsPayload(shuttle, part))
                        o2dGmRcs.Add(rcs);
                }
            }
            // Forces a rescan after 100 gimbal ticks, which picks up staging or part loss.
            o2dGmScan = 100;
        }

        private static double O2dGmFrac(out bool locked)
        {
            // Returns current thrust over throttle-limited maximum, counting only ignited engines
            // that have not flamed out; for example two engines each at 200 of 250 kN, limiter
            // 100, give 400/500 = 0.8.
            double thrust = 0d;
            double maxThrust = 0d;
            locked = false;
            foreach (ModuleEngines engine in o2dGmEng)
            {
                if (engine == null || !engine.EngineIgnited || engine.flameout)
                    continue;
                thrust += engine.finalThrust;
                maxThrust += engine.maxThrust * engine.thrustPercentage * 0.01;
                ModuleGimbal gimbal = engine.part != null ? engine.part.FindModuleImplementing<ModuleGimbal>() : null;
                // locked is set if any counted engine has its gimbal locked.
                if (gimbal != null && gimbal.gimbalLock)
                    locked = true;
            }
            // Written as a negated comparison so a NaN maximum also returns 0.
            if (!(maxThrust > 0.001))
                return 0d;
            return thrust / maxThrust;
        }

        private static void O2dGmTick(Vessel v, double dt)
        {
            // Moving to another vessel aborts the machine, which restores settings on the vessel
            // it had changed.
            if (o2dGmV != null && o2dGmV != v)
                O2dGmDo(o2dGm.Abort("THE VESSEL CHANGED"));
            if (o2dGmMode != 0)
            {
                // The part lists are refreshed when the countdown runs out or when the machine is
                // idle, so a new engagement starts from a fresh scan.
                if (--o2dGmScan <= 0 || o2dGm.State == 0)
                    O2dGmScan(v);
            }
            bool locked = false;
            double frac = 0d;
            if (o2dGmMode != 0)
                frac = O2dGmFrac(out locked);
            // rcsOn reports the RCS group only in state 2 under Mode 1, the case in which that
            // group was switched off.
            bool rcsOn = o2dGm.State == 2 && o2dGm.Mode == 1 && v.ActionGroups[KSPActionGroup.RCS];
            string before = o2dGm.Text();
            int act = o2dGm.Step(o2dGmMode, frac, locked, rcsOn, o2dC.ea, dt);
            if (act != 0)
            {
                // o2dGmV must be set before O2dGmDo, which acts on that vessel rather than on its
                // argument.
                o2dGmV = v;
                O2dGmDo(act);
            }
            // Logs only when the machine's text changes, not on every tick.
            if (before != o2dGm.Text())
                Debug.Log("[TelviRia] ops2q gimbal mode " + o2dGmMode + ": " + before + " -> " + o2dGm.Text()
                    + " (thrust " + Math.Round(frac * 100d) + " %)");
        }

        private static void O2dGmDo(int act)
        {
            if (act == 0)
                return;
            Vessel ves = o2dGmV;
            if (ves == null)
                return;
            // Action 2 restores, 1 applies and 3 restores and then re-applies, so a fresh apply
            // never overwrites saved flags without first giving them back.
            if (act == 2 || act == 3)
                O2dGmRestore(ves);
            if (act == 1 || act == 3)
            {
                if (o2dGm.Mode == 1)
                {
                    // In Mode 1 the RCS group is switched off, and only if it was on, so a later
                    // restore never turns on a group the player had left off.
                    if (ves.ActionGroups[KSPActionGroup.RCS])
                    {
                        ves.ActionGroups.SetGroup(KSPActionGroup.RCS, false);
                        o2dGmOffGrp = true;
                    }
                }
                else
                {
                    o2dGmSavP.Clear();
                    o2dGmSavY.Clear();
                    o2dGmTouched.Clear();
                    // In other modes each scanned RCS module keeps roll but loses pitch and yaw,
                    // with its previous flags saved by index.
                    foreach (ModuleRCS rcs in o2dGmRcs)
                    {
                        o2dGmTouched.Add(rcs);
                        o2dGmSavP.Add(rcs.enablePitch);
                        o2dGmSavY.Add(rcs.enableYaw);
                        rcs.enablePitch = false;
                        rcs.enableYaw = false;
                    }
                }
            }
            // A change of actuators makes the cached authority stale, so the next tick recomputes
            // it.
            o2dAuthN = 0;
        }

        private static void O2dGmRestore(Vessel v)
        {
            if (o2dGmOffGrp)
            {
                v.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
                o2dGmOffGrp = false;
            }
            // Bounded by both lists; entries whose module is gone are skipped, and all the saved
            // state is dropped afterwards.
            for (int i = 0; i < o2dGmSavP.Count && i < o2dGmTouched.Count; i++)
            {
                if (o2dGmTouched[i] != null)
                {
                    o2dGmTouched[i].enablePitch = o2dGmSavP[i];
                    o2dGmTouched[i].enableYaw = o2dGmSavY[i];
                }
            }
            o2dGmSavP.Clear();
            o2dGmSavY.Clear();
            o2dGmTouched.Clear();
        }

        private static Vector3d O2dAuthNoRcs(Vessel v, bool keepRoll)
        {
            Vector3 posSum = Vector3.zero;
            Vector3 negSum = Vector3.zero;
            bool shuttle = PayloadRcs.IsShuttle(v);
            foreach (Part part in v.parts)
            {
                foreach (PartModule module in part.Modules)
                {
                    ITorqueProvider provider = module as ITorqueProvider;
                    // Disabled modules and providers that throw while reporting torque are left
                    // out of the sum.
                    if (provider == null || !module.isEnabled)
                        continue;
                    Vector3 pos, neg;
                    try
                    {
                        provider.GetPotentialTorque(out pos, out neg);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // RCS counts only when keepRoll is set and the part is not payload, and then
                    // only its y component.
                    if (module is ModuleRCS)
                    {
                        if (!keepRoll || PayloadRcs.IsPayload(shuttle, part))
                            continue;
                        pos = new Vector3(0f, pos.y, 0f);
                        neg = new Vector3(0f, neg.y, 0f);
                    }
                    posSum += new Vector3(Math.Abs(pos.x), Math.Abs(pos.y), Math.Abs(pos.z));
                    negSum += new Vector3(Math.Abs(neg.x), Math.Abs(neg.y), Math.Abs(neg.z));
                }
            }
            Vector3 moi = v.MOI;
            double[] acc = new double[3];
            for (int axis = 0; axis < 3; axis++)
            {
                // Per axis, the mean of the positive and negative torque divided by the moment of
                // inertia, converted from radians to degrees. For example pos 10 and neg 6 give 8;
                // with MOI 4 that is 2 rad/s², about 114.6 deg/s².
                double torque = 0.5 * (posSum[axis] + negSum[axis]);
                double inertia = moi[axis];
                // A near-zero inertia or a non-finite torque yields 0 for that axis instead of a
                // division by a tiny number.
                acc[axis] = inertia > 1e-06 && !double.IsNaN(torque) && !double.IsInfinity(torque)
                    ? torque / inertia * 180d / Math.PI
                    : 0d;
            }
            return new Vector3d(acc[0], acc[1], acc[2]);
        }

        private void O2wRegister()
        {
            base.AddSuffix("O2WAKESET", new ThreeArgsSuffix<BooleanValue, ScalarValue, ScalarValue, ScalarValue>(
                (passT, passRate, dt) =>
                {
                    o2wT = passT.GetDoubleValue();
                    o2wRate = passRate.GetDoubleValue();
                    o2wDt = dt.GetDoubleValue();
                    return new BooleanValue(true);
                }, ""));
            base.AddSuffix("O2WAKE", new ThreeArgsSuffix<BooleanValue, BooleanValue, BooleanValue, BooleanValue>(
                (a4, a6, a7) => new BooleanValue(O2wWake(shared.Vessel, a4.Value, a6.Value, a7.Value)), ""));
            // Sets the OMS hold every call. Only a call with feed set counts as a kOS feed that
            // keeps the DAP alive, and it reports whether the DAP is on; without feed the reply is
            // false.
            base.AddSuffix("O2TICK", new TwoArgsSuffix<BooleanValue, BooleanValue, BooleanValue>(
                (hold, feed) =>
                {
                    OmsHold.Set(hold.Value);
                    if (feed.Value)
                    {
                        o2dIdle = 0;
                        return new BooleanValue(o2dOn);
                    }
                    return new BooleanValue(false);
                }, ""));
        }

        private static bool O2wWake(Vessel v, bool a4, bool a6, bool a7)
        {
            try
            {
                // The effective rate is the warp rate capped by o2wRate and never below 1; with
                // o2wRate 50, warp 100 and o2wDt 2, a wake comes 100 s of universal time after
                // o2wT.
                double rate = Math.Max(1d, Math.Min(o2wRate, (double)TimeWarp.CurrentRate));
                if (Planetarium.GetUniversalTime() - o2wT >= o2wDt * rate)
                    return true;
                if (v == null)
                    return true;
                ActionGroupList groups = v.ActionGroups;
                // A wake also comes when custom action group 4, 6 or 7 no longer matches the state
                // the script passed in.
                if (groups[KSPActionGroup.Custom04] != a4)
                    return true;
                if (groups[KSPActionGroup.Custom06] != a6 || groups[KSPActionGroup.Custom07] != a7)
                    return true;
                return false;
            }
            catch (Exception)
            {
                // Any failure answers true, so an error wakes the script rather than leaving it
                // asleep.
                return true;
            }
        }

        private void RegisterOd()
        {
            // OdReg receives a delegate so it can add its own suffixes to this addon.
            odHost = OdReg.Register(new Action<string, ISuffix>((n, s) => base.AddSuffix(n, s)));
        }

        private void RegisterOmsLine()
        {
            base.AddSuffix("OMSLINE", new TwoArgsSuffix<ListValue, ListValue, StringValue>(
                (uids, mode) => OlLine(shared.Vessel, uids, mode.ToString()), ""));
        }

        private static double[] OlD(Vector3d x)
        {
            return new double[] { x.x, x.y, x.z };
        }

        /// <summary>
        /// Needs at least six values in r; the result holds the six sums, then flags, the engine
        /// count and the total weight.
        /// </summary>
        private static ListValue OlOut(double[] r, int flags, int n, double ttot)
        {
            ListValue result = new ListValue();
            for (int i = 0; i < 6; i++)
                result.Add(ScalarValue.Create(r[i]));
            result.Add(ScalarValue.Create(flags));
            result.Add(ScalarValue.Create(n));
            result.Add(ScalarValue.Create(ttot));
            return result;
        }

        private static ListValue OlLine(Vessel v, ListValue uids, string mode)
        {
            // Flag bits: 1 measured, 2 trim, 4 a gimbal saturated, 8 fewer engine modules than
            // ids, 16 a gimbal locked, 32 no result.
            double[] empty = new double[6];
            if (v == null)
                return OlOut(empty, 32, 0, 0d);
            HashSet<string> wanted = new HashSet<string>();
            foreach (Structure uid in uids)
                wanted.Add(uid.ToString());
            mode = (mode ?? "auto").ToLowerInvariant();
            Vector3d com = v.CurrentCoM;
            double[] comArr = OlD(com);
            List<double[]> positions = new List<double[]>();
            List<double[]> measDirs = new List<double[]>();
            List<double[]> trimDirs = new List<double[]>();
            List<double> measThrusts = new List<double>();
            List<double> maxThrusts = new List<double>();
            int flags = 0;
            int engineCount = 0;
            double totalThrust = 0d;
            foreach (Part part in v.parts)
            {
                // A part is chosen if its flightID or its persistentId appears among the given
                // ids.
                if (!wanted.Contains(part.flightID.ToString()) && !wanted.Contains(part.persistentId.ToString()))
                    continue;
                ModuleGimbal gimbal = null;
                foreach (PartModule module in part.Modules)
                {
                    gimbal = module as ModuleGimbal;
                    if (gimbal != null)
                        break;
                }
                foreach (PartModule module in part.Modules)
                {
                    ModuleEngines engine = module as ModuleEngines;
                    if (engine == null || engine.thrustTransforms == null || engine.thrustTransforms.Count == 0)
                        continue;
                    engineCount++;
                    Vector3d dirSum = Vector3d.zero;
                    for (int t = 0; t < engine.thrustTransforms.Count; t++)
                    {
                        // Thrust points opposite each transform's forward, weighted by its
                        // multiplier or else by an equal share.
                        double mult = engine.thrustTransformMultipliers != null && t < engine.thrustTransformMultipliers.Count
                            ? engine.thrustTransformMultipliers[t]
                            : 1d / engine.thrustTransforms.Count;
                        dirSum += -(Vector3d)engine.thrustTransforms[t].forward * mult;
                    }
                    Vector3d dir = dirSum.normalized;
                    bool gimballed = gimbal != null && gimbal.moduleIsEnabled && gimbal.gimbalTransforms != null && gimbal.gimbalTransforms.Count > 0;
                    // Each gimbal transform is treated as its own thrust point with an equal
                    // share; a 300 kN engine with two gimbal transforms adds two entries of 150
                    // kN.
                    int nodes = gimballed ? gimbal.gimbalTransforms.Count : 1;
                    double thrust = engine.finalThrust;
                    double maxThrust = engine.maxThrust * engine.thrustPercentage * 0.01;
                    for (int g = 0; g < nodes; g++)
                    {
                        totalThrust += thrust / nodes;
                        measThrusts.Add(thrust / nodes);
                        maxThrusts.Add(maxThrust / nodes);
                        measDirs.Add(OlD(dir));
                        if (!gimballed)
                        {
                            positions.Add(OlD(part.transform.position));
                            trimDirs.Add(OlD(dir));
                            continue;
                        }
                        Transform gt = gimbal.gimbalTransforms[g];
                        positions.Add(OlD(gt.position));
                        // A locked gimbal cannot trim, so its current direction is used as the
                        // trim direction and flag 16 is set.
                        if (gimbal.gimbalLock)
                        {
                            flags |= 16;
                            trimDirs.Add(OlD(dir));
                            continue;
                        }
                        Transform parent = gt.parent != null ? gt.parent : gt;
                        Quaternion rest = parent.rotation * gimbal.initRots[g];
                        // When the thrust transform sits under the gimbal transform, the current
                        // direction is turned back into the gimbal's rest pose; otherwise it is
                        // used unchanged.
                        Vector3d restDir = engine.thrustTransforms[0].IsChildOf(gt)
                            ? ((Vector3d)(rest * Quaternion.Inverse(gt.rotation) * (Vector3)dir)).normalized
                            : dir;
                        Vector3d axisX = rest * Vector3.right;
                        Vector3d axisY = rest * (gimbal.flipYZ ? Vector3.forward : Vector3.up);
                        // Average of the positive and negative range, scaled by the limiter
                        // percentage, in radians, times the axis multiplier; ranges 6 and 4 at
                        // limiter 50 give 2.5 degrees, about 0.0436 rad.
                        double rangeX = 0.5 * (gimbal.gimbalRangeXP + gimbal.gimbalRangeXN) * gimbal.gimbalLimiter * 0.01 * Math.PI / 180d * gimbal.xMult;
                        double rangeY = 0.5 * (gimbal.gimbalRangeYP + gimbal.gimbalRangeYN) * gimbal.gimbalLimiter * 0.01 * Math.PI / 180d * gimbal.yMult;
                        bool saturated;
                        double[] trim = OmsLineCore.TrimDir(OlD(gt.position), OlD(restDir), OlD(axisX), OlD(axisY), comArr, rangeX, rangeY, out saturated);
                        if (saturated)
                            flags |= 4;
                        trimDirs.Add(trim);
                    }
                }
            }
            if (engineCount < wanted.Count)
                flags |= 8;
            if (positions.Count == 0)
                return OlOut(empty, flags | 32, 0, 0d);
            // "meas" forces measured and "trim" forces trim directions; any other mode is measured
            // once total thrust reaches 0.1.
            bool measured = mode == "meas" || mode != "trim" && totalThrust >= 0.1;
            // Only a forced "meas" can get here with thrust under 0.01, and it returns no result
            // rather than weighting by nearly nothing.
            if (measured && totalThrust < 0.01)
                return OlOut(empty, flags | 32, engineCount, 0d);
            double[][] pos = positions.ToArray();
            double[][] dirs = (measured ? measDirs : trimDirs).ToArray();
            double[] weights = (measured ? measThrusts : maxThrusts).ToArray();
            double weightSum = 0d;
            for (int i = 0; i < weights.Length; i++)
                weightSum += weights[i];
            // Saturation and lock bits describe trim directions only, so a measured result clears
            // them.
            if (measured)
                flags &= ~20;
            flags |= measured ? 1 : 2;
            return OlOut(OmsLineCore.Sum(pos, dirs, weights, comArr), flags, engineCount, weightSum);
        }

        private void RegisterPad()
        {
            base.AddSuffix("PADSEARCH", new OneArgsSuffix<PadHandle, Lexicon>(PadSearch, ""));
        }

        private PadHandle PadSearch(Lexicon l)
        {
            // The handle is returned at once; a bad input is recorded on the handle instead of
            // being thrown back to the script.
            PadHandle handle = new PadHandle();
            try
            {
                KLex input = PadKos.From(l, "in") as KLex;
                if (input == null)
                    throw new InvalidCastException("the input is not a lexicon");
                handle.Start(new PadJob(input));
            }
            catch (Exception ex)
            {
                handle.Fail(ex.GetType().Name + ": " + ex.Message);
            }
            return handle;
        }
    }
}
