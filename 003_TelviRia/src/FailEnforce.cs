/*
 * Applies a list of active failures to a vessel each time Apply is called. Each FailState entry is
 * resolved to parts by flight or persistent id, and its code picks a handler that shuts down or
 * caps engines, locks gimbals, freezes control surfaces or drains propellant; RCS jet entries are
 * then handled across the whole vessel through RcsJets. Changes that must be undone are recorded
 * as closures in a Slot keyed by code and target, and a set shared by all slots lets only the
 * first slot that touches an object record its original state. When a key leaves the list, its
 * closures run and its per-key timers and totals are dropped. Handlers reassert their state on
 * every call and count each fix in the entry's Corrections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// Keeps per-key state between calls, so the same instance has to be reused pass after pass for
    /// undo, leak timing and throttles to work.
    /// </summary>
    public sealed class FailEnforce
    {
        /// <summary>
        /// One slot per "Code|Target" key, created on the key's first pass with parts and kept
        /// until Release finds the key gone.
        /// </summary>
        private readonly Dictionary<string, Slot> undo = new Dictionary<string, Slot>();
        /// <summary>
        /// Shared with every Slot, which adds to it and removes from it.
        /// </summary>
        private readonly HashSet<object> touched = new HashSet<object>(); // in ANY slot: one holder per object
        /// <summary>
        /// Keys of entries that had parts in the current Apply pass; any undo key missing from it
        /// is released.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// Scratch list of keys to release, filled first because undo cannot be changed while its
        /// keys are being enumerated.
        /// </summary>
        private readonly List<string> gone = new List<string>();
        /// <summary>
        /// Maps a uid token to its part; an entry is reused only while the part still belongs to
        /// the vessel being searched.
        /// </summary>
        private readonly Dictionary<string, Part> partCache = new Dictionary<string, Part>();
        /// <summary>
        /// Deploy state of each stock control surface, recorded the first time it is frozen.
        /// </summary>
        private readonly Dictionary<PartModule, bool> heldDep = new Dictionary<PartModule, bool>();
        /// <summary>
        /// First reading per module: deployAngle for stock surfaces, flap level for FAR surfaces.
        /// </summary>
        private readonly Dictionary<PartModule, float> held = new Dictionary<PartModule, float>(); // FAR and stock surface readings
        /// <summary>
        /// Every distinct message sent through LogOnce; it is never cleared.
        /// </summary>
        private readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>
        /// Universal time of each leak key's previous pass, used to turn a leak rate into an
        /// amount.
        /// </summary>
        private readonly Dictionary<string, double> lastUt = new Dictionary<string, double>();
        /// <summary>
        /// Universal time before which SelfBind will not search again for that key.
        /// </summary>
        private readonly Dictionary<string, double> nextBind = new Dictionary<string, double>(); // OMS 04 / RCS 03
        private readonly RcsJets rcs = new RcsJets();
        /// <summary>
        /// RCS keys that were active in the previous RcsPass, compared with the current set so
        /// dropped keys can be logged as released.
        /// </summary>
        private readonly HashSet<string> rcsPrev = new HashSet<string>();
        /// <summary>
        /// The total is kept per key across all of the key's parts and resources, and is only read
        /// for log lines.
        /// </summary>
        private readonly Dictionary<string, double> drained = new Dictionary<string, double>(); // amounts removed
        /// <summary>
        /// Universal time of each leak key's last log line.
        /// </summary>
        private readonly Dictionary<string, double> drainLogAt = new Dictionary<string, double>();
        /// <summary>
        /// Real time (Time.realtimeSinceStartup) of each stuck-on jet key's last log line.
        /// </summary>
        private readonly Dictionary<string, float> jetLogAt = new Dictionary<string, float>();
        /// <summary>
        /// Token count of the entry being applied; OmsLeak divides the leak between this many
        /// parts.
        /// </summary>
        private int curN = 1;
        /// <summary>
        /// Seconds of universal time to leak over for the entry being applied, or 0 for non-leak
        /// entries and first passes.
        /// </summary>
        private double curDt;

        /// <summary>
        /// Static, so reflection runs once per process for the first FAR module type seen, even if
        /// the lookup failed.
        /// </summary>
        private static bool farInit;
        private static FieldInfo fPitch;
        private static FieldInfo fYaw;
        private static FieldInfo fRoll;
        private static FieldInfo fFlap;

        /// <summary>
        /// The jet controller that RcsPass, SelfBind and PodShare use.
        /// </summary>
        public RcsJets Rcs
        {
            get { return rcs; }
        }

        /// <summary>
        /// The farInit flag is set before the lookup, so a failed or partial lookup is not retried;
        /// missing fields stay null, and FreezeFar checks for that.
        /// </summary>
        private static void FarInit(Type t)
        {
            if (farInit)
            {
                return;
            }
            farInit = true;
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                fPitch = t.GetField("pitchaxis", flags);
                fYaw = t.GetField("yawaxis", flags);
                fRoll = t.GetField("rollaxis", flags);
                fFlap = t.GetField("flapDeflectionLevel", flags);
            }
            catch (Exception)
            {
            }
        }

        private static void Log(string s)
        {
            Debug.Log("[BratenoFail] " + s);
        }

        /// <summary>
        /// Null vessel or state does nothing, not even releasing held slots.
        /// </summary>
        public void Apply(Vessel v, FailState st)
        {
            if (v == null || st == null)
            {
                return;
            }
            seen.Clear();
            for (int idx = 0; idx < st.List.Count; idx++)
            {
                FailEntry entry = st.List[idx];
                // Leak codes with no parts yet try to find their own. Parts is tested again
                // afterwards, so if the bind fills in the entry, the entry takes effect in this
                // same pass.
                if (entry.Parts.Length == 0 && SelfBound(entry.Code))
                {
                    SelfBind(v, st, entry);
                }
                // An entry without parts is not added to seen, so any slot it held from an earlier
                // pass is released below.
                if (entry.Parts.Length == 0)
                {
                    entry.Found = 0;
                    continue;
                }
                string key = entry.Code + "|" + entry.Target;
                seen.Add(key);
                // LeakDt also moves lastUt forward, so it must run exactly once per leak key per
                // pass; other codes get curDt 0.
                curDt = IsLeak(entry) ? LeakDt(key) : 0d;
                Slot slot;
                // The slot persists across passes, so First records an object's original values
                // only on its first pass.
                if (!undo.TryGetValue(key, out slot))
                {
                    slot = new Slot(touched);
                    undo[key] = slot;
                }
                int found = 0;
                string[] tokens = entry.Tokens();
                // curN counts every token, found or not, so a missing part does not raise the
                // others' share: with 3 tokens and one missing, each found part still leaks a
                // third.
                curN = tokens.Length;
                for (int t = 0; t < tokens.Length; t++)
                {
                    string token = tokens[t];
                    // A token is "uid" or "uid:mod": "12345:1" gives uid 12345 and mod 1, while
                    // "12345" or "12345:x" gives mod -1, which Freeze takes as every surface.
                    int colon = token.IndexOf(':');
                    string uid = colon < 0 ? token : token.Substring(0, colon);
                    int mod = colon < 0 ? -1 : ParseInt(token.Substring(colon + 1));
                    Part part = FindPart(v, uid);
                    if (part == null)
                    {
                        continue;
                    }
                    found++;
                    // Failures are caught per part, so one bad part does not stop the rest of the
                    // entry or the other entries.
                    try
                    {
                        One(entry, part, mod, slot);
                    }
                    catch (Exception ex)
                    {
                        LogOnce("hold " + key + " failed: " + ex.Message);
                    }
                }
                // Found counts parts located on the vessel, even if their handler threw.
                entry.Found = found;
                if (found == 0)
                {
                    LogOnce("no part of " + key + " on the vessel (" + entry.Parts + ")");
                }
            }
            // Releases every slot whose key did not appear with parts in this pass.
            if (undo.Count > seen.Count || NotAllSeen())
            {
                Release();
            }
            // RcsPass runs after the part loop on every call and keeps no undo slots here; it
            // rebuilds its off and cap sets from the whole list each time.
            try
            {
                RcsPass(v, st);
            }
            catch (Exception ex)
            {
                LogOnce("rcs hold failed: " + ex.Message);
            }
        }

        private bool NotAllSeen()
        {
            foreach (string key in undo.Keys)
            {
                if (!seen.Contains(key))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs each gone key's restore closures in the order they were recorded, then frees its
        /// objects and drops all per-key timers and totals so a later return of the key starts
        /// fresh.
        /// </summary>
        private void Release()
        {
            gone.Clear();
            foreach (string key in undo.Keys)
            {
                if (!seen.Contains(key))
                {
                    gone.Add(key);
                }
            }
            foreach (string key in gone)
            {
                Slot slot = undo[key];
                foreach (Action restore in slot.Undo)
                {
                    try
                    {
                        // Exceptions are swallowed so one failing restore does not block the
                        // others or the cleanup below.
                        restore();
                    }
                    catch (Exception)
                    {
                    }
                }
                // Returns the slot's objects to the shared pool, so the next slot that touches
                // them records their current values as originals.
                slot.Free();
                undo.Remove(key);
                lastUt.Remove(key);
                nextBind.Remove(key);
                drained.Remove(key);
                drainLogAt.Remove(key);
                jetLogAt.Remove(key);
                Log("released " + key);
            }
        }

        /// <summary>
        /// Deduplicates on the exact text, so messages that embed changing numbers are logged once
        /// per variant.
        /// </summary>
        private void LogOnce(string s)
        {
            if (logged.Add(s))
            {
                Log(s);
            }
        }

        /// <summary>
        /// Any text that is not an invariant-culture integer gives -1.
        /// </summary>
        private static int ParseInt(string s)
        {
            int value;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return -1;
            }
            return value;
        }

        /// <summary>
        /// A cache hit needs a live part that is still on this vessel; otherwise the parts are
        /// scanned for a decimal flightID or persistentId equal to the uid, and the cache is
        /// updated or cleared to match.
        /// </summary>
        private Part FindPart(Vessel v, string uid)
        {
            Part part;
            if (partCache.TryGetValue(uid, out part) && part != null && part.vessel == v)
            {
                return part;
            }
            part = null;
            foreach (Part candidate in v.parts)
            {
                if (candidate.flightID.ToString(CultureInfo.InvariantCulture) == uid
                    || candidate.persistentId.ToString(CultureInfo.InvariantCulture) == uid)
                {
                    part = candidate;
                    break;
                }
            }
            if (part == null)
            {
                partCache.Remove(uid);
            }
            else
            {
                partCache[uid] = part;
            }
            return part;
        }

        /// <summary>
        /// Only the first slot to reach this field records its guiActive flags for undo; the field
        /// is hidden on every call, so anything that shows it again is overridden on the next pass.
        /// </summary>
        private void HideField(BaseFieldList fl, string name, Slot u)
        {
            BaseField f = fl[name];
            if (f == null)
            {
                return;
            }
            if (u.First(f))
            {
                bool guiActive = f.guiActive;
                bool guiActiveEditor = f.guiActiveEditor;
                u.Undo.Add(() =>
                {
                    f.guiActive = guiActive;
                    f.guiActiveEditor = guiActiveEditor;
                });
            }
            f.guiActive = false;
            f.guiActiveEditor = false;
        }

        /// <summary>
        /// Same first-record, always-force pattern as HideField, for a module event's active flag.
        /// </summary>
        private void HideEvent(BaseEventList el, string name, Slot u)
        {
            BaseEvent ev = el[name];
            if (ev == null)
            {
                return;
            }
            if (u.First(ev))
            {
                bool active = ev.active;
                u.Undo.Add(() => { ev.active = active; });
            }
            ev.active = false;
        }

        /// <summary>
        /// Same pattern for an action-group action's active flag.
        /// </summary>
        private void HideAction(BaseActionList al, string name, Slot u)
        {
            BaseAction action = al[name];
            if (action == null)
            {
                return;
            }
            if (u.First(action))
            {
                bool active = action.active;
                u.Undo.Add(() => { action.active = active; });
            }
            action.active = false;
        }

        /// <summary>
        /// Codes not listed here, including RCS 01, 02 and 04, do nothing per part; RcsPass handles
        /// the RCS jet codes.
        /// </summary>
        private void One(FailEntry e, Part p, int mod, Slot u)
        {
            switch (e.Code)
            {
                case "MPS 01":
                case "OMS 01":
                    EngOut(e, p, u);
                    return;
                case "MPS 02":
                case "OMS 02":
                    EngCap(e, p, u);
                    return;
                case "MPS 03":
                case "OMS 03":
                    EngLock(e, p, u);
                    return;
                case "FCS 01":
                    Freeze(e, p, mod, u);
                    return;
                case "OMS 04":
                    OmsLeak(e, p);
                    return;
                case "RCS 03":
                    // The per-minute percentage is scaled by the share of this part's jets that
                    // belong to the target pod.
                    PctLeak(e, p, FailLeak.PctPerMin(e.Code, e.Value) * PodShare(e, p));
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Codes whose entries can bind their own parts through SelfBind.
        /// </summary>
        private static bool SelfBound(string code)
        {
            return code == "OMS 04" || code == "RCS 03";
        }

        private static bool IsLeak(FailEntry e)
        {
            return e.Code == "OMS 04" || e.Code == "RCS 03";
        }

        private static string Uid(Part q)
        {
            return q.flightID.ToString(CultureInfo.InvariantCulture);
        }

        private static bool HasRcs(Part q)
        {
            foreach (PartModule pm in q.Modules)
            {
                if (pm is ModuleRCS)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: last pass at UT 100.0 and now 100.5 gives 0.5. The first pass for a key gives
        /// 0, and a zero, negative or NaN difference also gives 0, so time running backwards never
        /// adds fuel or drains extra.
        /// </summary>
        private double LeakDt(string key)
        {
            double now = Planetarium.GetUniversalTime();
            double last;
            double dt = lastUt.TryGetValue(key, out last) ? now - last : 0d;
            lastUt[key] = now;
            if (!(dt > 0d))
            {
                return 0d;
            }
            return dt;
        }

        /// <summary>
        /// Projects d onto the vessel's reference axes: up is fore, minus forward is top, right is
        /// starboard; each is formatted with two decimals.
        /// </summary>
        private static string Body(Vessel v, Vector3 d)
        {
            Transform rt = v.ReferenceTransform;
            return "(fore " + Vector3.Dot(d, rt.up).ToString("F2", CultureInfo.InvariantCulture)
                + ", top " + Vector3.Dot(d, -rt.forward).ToString("F2", CultureInfo.InvariantCulture)
                + ", star " + Vector3.Dot(d, rt.right).ToString("F2", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// True when the part lies ahead of the centre of mass along the reference up axis; a part
        /// exactly at the centre of mass gives false.
        /// </summary>
        internal static bool IsFwd(Vessel v, Part q)
        {
            return Vector3.Dot(q.transform.position - v.CurrentCoM, v.ReferenceTransform.up) > 0f;
        }

        /// <summary>
        /// Prefers parts that carry liquid fuel, oxidizer and monopropellant together. Only if
        /// there are none does it fall back to parts with liquid fuel and oxidizer that have no
        /// ModuleEngines (or subclass) module.
        /// </summary>
        private static List<Part> OmsTanks(Vessel v)
        {
            List<Part> tanks = new List<Part>();
            foreach (Part p in v.parts)
            {
                if (p.Resources["LiquidFuel"] != null && p.Resources["Oxidizer"] != null && p.Resources["MonoPropellant"] != null)
                {
                    tanks.Add(p);
                }
            }
            if (tanks.Count > 0)
            {
                return tanks;
            }
            foreach (Part p in v.parts)
            {
                if (p.Resources["LiquidFuel"] != null && p.Resources["Oxidizer"] != null)
                {
                    bool isEngine = false;
                    foreach (PartModule pm in p.Modules)
                    {
                        if (pm is ModuleEngines)
                        {
                            isEngine = true;
                        }
                    }
                    if (!isEngine)
                    {
                        tanks.Add(p);
                    }
                }
            }
            return tanks;
        }

        /// <summary>
        /// Searches for parts at most once per 2 seconds of universal time per key, then passes the
        /// ids, joined with ';', to FailState.Bind.
        /// </summary>
        private void SelfBind(Vessel v, FailState st, FailEntry e)
        {
            string key = e.Code + "|" + e.Target;
            double now = Planetarium.GetUniversalTime();
            double next;
            if (nextBind.TryGetValue(key, out next) && now < next)
            {
                return;
            }
            nextBind[key] = now + 2d;
            // Clearing the whole throttle table bounds its size; afterwards every key may search
            // again on its next pass.
            if (nextBind.Count > 64)
            {
                nextBind.Clear();
            }
            List<string> uids = new List<string>();
            string what;
            if (e.Code == "OMS 04")
            {
                foreach (Part tank in OmsTanks(v))
                {
                    uids.Add(Uid(tank));
                }
                what = "OMS tank parts " + uids.Count;
            }
            else
            {
                // RCS 03 targets must name a pod known to RcsMap; the parts taken are those whose
                // jets RcsJets counts in that pod's groups.
                List<RcsGroup> groups = RcsMap.Groups(e.Target);
                if (groups == null)
                {
                    LogOnce("self-bind " + key + ": not a pod (F, L, R)");
                    return;
                }
                foreach (Part p in v.parts)
                {
                    if (HasRcs(p) && rcs.PartJets(v, p, groups) > 0)
                    {
                        uids.Add(Uid(p));
                    }
                }
                what = "RCS parts of pod " + e.Target + " " + uids.Count;
            }
            // A search that finds nothing is logged once and retried after the throttle expires.
            if (uids.Count == 0)
            {
                LogOnce("self-bind " + key + ": no parts (" + what + ")");
                return;
            }
            string joined = string.Join(";", uids.ToArray());
            string result = st.Bind(e.Code, e.Target, joined);
            Log("self-bind " + key + " -> " + joined + " (" + what + "): " + result);
        }

        /// <summary>
        /// The amount is clamped to what the resource holds. Example: 0.3 left and 0.5 asked
        /// removes 0.3. A request of zero or less, or an empty resource, changes nothing and adds
        /// nothing to drained.
        /// </summary>
        private void Take(FailEntry e, PartResource r, double amount)
        {
            double taken = Math.Min(amount, r.amount);
            if (taken <= 0d)
            {
                return;
            }
            r.amount -= taken;
            string key = e.Code + "|" + e.Target;
            double sofar;
            drained.TryGetValue(key, out sofar);
            drained[key] = sofar + taken;
        }

        /// <summary>
        /// At most one line per key per 60 seconds of universal time. One key can cover several
        /// parts and resources, so within that window only the first one to call is logged.
        /// </summary>
        private void LeakLog(FailEntry e, Part p, string res, double rate)
        {
            string key = e.Code + "|" + e.Target;
            double now = Planetarium.GetUniversalTime();
            double last;
            if (drainLogAt.TryGetValue(key, out last) && now - last < 60d)
            {
                return;
            }
            drainLogAt[key] = now;
            double sofar;
            drained.TryGetValue(key, out sofar);
            double left = p.Resources[res] != null ? p.Resources[res].amount : 0d;
            Log("leak " + key + " " + res + " part " + (p.partInfo != null ? p.partInfo.name : "?")
                + " flight " + p.flightID
                + " rate " + rate.ToString("G4", CultureInfo.InvariantCulture)
                + " u/s, drained so far " + sofar.ToString("F2", CultureInfo.InvariantCulture)
                + " u, left " + left.ToString("F2", CultureInfo.InvariantCulture));
        }

        private void OmsLeak(FailEntry e, Part p)
        {
            // The total from FailLeak is split evenly over the entry's tokens; Math.Max guards a
            // zero count.
            double kgPerS = FailLeak.OmsKgPerS(e.Value) / Math.Max(1, curN);
            foreach (string res in FailLeak.OmsResources(e.Target))
            {
                PartResource r = p.Resources[res];
                if (r == null)
                {
                    continue;
                }
                // The mass rate becomes units per second through the resource density, with 0.005
                // used when the resource definition is missing.
                double rate = FailLeak.UnitsPerS(kgPerS, r.info != null ? r.info.density : 0.005);
                Take(e, r, rate * curDt);
                LeakLog(e, p, res, rate);
            }
        }

        /// <summary>
        /// Drains every distinct resource used by the part's RCS modules, or MonoPropellant if
        /// there are none, at a rate based on each resource's capacity rather than on its current
        /// amount.
        /// </summary>
        private void PctLeak(FailEntry e, Part p, double pct)
        {
            List<string> names = new List<string>();
            foreach (PartModule pm in p.Modules)
            {
                ModuleRCS jet = pm as ModuleRCS;
                if (jet != null && jet.resourceName != null && !names.Contains(jet.resourceName))
                {
                    names.Add(jet.resourceName);
                }
            }
            if (names.Count == 0)
            {
                names.Add("MonoPropellant");
            }
            foreach (string res in names)
            {
                PartResource r = p.Resources[res];
                if (r == null)
                {
                    continue;
                }
                double rate = FailLeak.PctUnitsPerS(pct, r.maxAmount);
                Take(e, r, rate * curDt);
                LeakLog(e, p, res, rate);
            }
        }

        /// <summary>
        /// Fires one jet of a stuck-on RCS 04 entry for one physics step. It is skipped while the
        /// vessel is packed, without a rigidbody, or out of the jet's resource.
        /// </summary>
        private void JetOn(FailEntry e, Part p, ModuleRCS r, Transform tr)
        {
            if (p.vessel == null || p.vessel.packed || p.Rigidbody == null)
            {
                return;
            }
            PartResource res = r.resourceName != null ? p.Resources[r.resourceName] : null;
            if (res == null || res.amount <= 0d)
            {
                return;
            }
            // thrustPercentage is 0 to 100: a 1 kN thruster at 50 gives 0.5.
            float thrust = r.thrusterPower * r.thrustPercentage * 0.01f;
            if (thrust <= 0f)
            {
                return;
            }
            Vector3 dir = r.useZaxis ? tr.forward : tr.up;
            // The force is applied opposite the jet transform's axis (forward when useZaxis,
            // otherwise up) at the transform's position, so it also makes torque about the centre
            // of mass.
            p.AddForceAtPosition(-dir * thrust, tr.position);
            float isp = r.atmosphereCurve != null ? r.atmosphereCurve.Evaluate(0f) : 0f;
            // Fuel comes from thrust and vacuum Isp (the curve read at 0), metered by
            // fixedDeltaTime rather than curDt; a missing density falls back to 0.004.
            double units = FailLeak.JetUnitsPerS(thrust, isp, res.info != null ? res.info.density : 0.004) * TimeWarp.fixedDeltaTime;
            Take(e, res, units);
            // Counts one correction per fired step, so Corrections grows with time while the jet
            // is held on.
            e.Corrections++;
            rcs.LitAdd(r, tr, thrust);
            string key = e.Code + "|" + e.Target;
            float now = Time.realtimeSinceStartup;
            float last;
            // Logs at most once per real-time second per key; if the clock reads lower than the
            // last stamp, the line is logged and the stamp is reset.
            if (jetLogAt.TryGetValue(key, out last) && now - last < 1f && now >= last)
            {
                return;
            }
            jetLogAt[key] = now;
            Vessel ship = p.vessel;
            Vector3 arm = tr.position - ship.CurrentCoM;
            Vector3 force = -dir * thrust;
            Log("RCS 04 " + e.Target + " FAIL ON: " + thrust.ToString("F2", CultureInfo.InvariantCulture)
                + " kN at jet " + tr.name + " of part " + Uid(p)
                + ", the force goes along " + (-dir).ToString("F2")
                + " (useZaxis " + r.useZaxis
                + ", isp " + isp.ToString("F0", CultureInfo.InvariantCulture)
                + ", mono " + res.amount.ToString("F1", CultureInfo.InvariantCulture)
                + "); jet at " + Body(ship, arm) + " m from the CoM, force on the ship " + Body(ship, force)
                + " kN, torque r x F " + Body(ship, Vector3.Cross(arm, force))
                + " kN m (fore = roll, top = yaw, star = pitch; the sign of SHIP:ANGULARVEL dotted with the facing vectors)");
        }

        /// <summary>
        /// Shuts down every ignited engine module on the part and blocks restarts and manual
        /// control. On release only allowRestart and the UI flags are restored, so engines stay
        /// shut down until relit.
        /// </summary>
        private void EngOut(FailEntry e, Part p, Slot u)
        {
            foreach (PartModule pm in p.Modules)
            {
                ModuleEngines m = pm as ModuleEngines;
                if (m == null)
                {
                    continue;
                }
                if (m.EngineIgnited)
                {
                    m.Shutdown();
                    e.Corrections++;
                }
                if (u.First(m))
                {
                    bool allowRestart = m.allowRestart;
                    u.Undo.Add(() => { m.allowRestart = allowRestart; });
                }
                m.allowRestart = false;
                HideEvent(m.Events, "Activate", u);
                HideEvent(m.Events, "Shutdown", u);
                HideAction(m.Actions, "ActivateAction", u);
                HideAction(m.Actions, "ShutdownAction", u);
                HideAction(m.Actions, "OnAction", u);
            }
        }

        /// <summary>
        /// Clamps every engine's thrust limiter down to the cap, allowing 0.01 of slack. Only the
        /// slider's visibility is recorded for undo, so on release thrustPercentage stays at the
        /// capped value.
        /// </summary>
        private void EngCap(FailEntry e, Part p, Slot u)
        {
            float cap = FailState.Cap(e.Value);
            foreach (PartModule pm in p.Modules)
            {
                ModuleEngines m = pm as ModuleEngines;
                if (m == null)
                {
                    continue;
                }
                if (m.thrustPercentage > cap + 0.01f)
                {
                    m.thrustPercentage = cap;
                    e.Corrections++;
                }
                HideField(m.Fields, "thrustPercentage", u);
            }
        }

        /// <summary>
        /// Acts only while any engine on the part is ignited; an unlit part's gimbals are neither
        /// locked nor hidden. gimbalLock itself is not recorded for undo.
        /// </summary>
        private void EngLock(FailEntry e, Part p, Slot u)
        {
            bool lit = false;
            foreach (PartModule pm in p.Modules)
            {
                ModuleEngines m = pm as ModuleEngines;
                if (m != null && m.EngineIgnited)
                {
                    lit = true;
                }
            }
            foreach (PartModule pm in p.Modules)
            {
                ModuleGimbal g = pm as ModuleGimbal;
                if (g == null)
                {
                    continue;
                }
                if (lit && !g.gimbalLock)
                {
                    g.gimbalLock = true;
                    e.Corrections++;
                }
                if (lit)
                {
                    HideField(g.Fields, "gimbalLock", u);
                    HideField(g.Fields, "gimbalLimiter", u);
                }
            }
        }

        /// <summary>
        /// Falls back to a share of 1 when the target is not a pod or the part has no vessel;
        /// otherwise RcsMap turns the pod's jet count on this part and the part's total jet count
        /// into a share.
        /// </summary>
        private double PodShare(FailEntry e, Part p)
        {
            List<RcsGroup> groups = RcsMap.Groups(e.Target);
            if (groups == null || p.vessel == null)
            {
                return 1d;
            }
            return RcsMap.LeakShare(rcs.PartJets(p.vessel, p, groups), rcs.PartJets(p.vessel, p, null));
        }

        /// <summary>
        /// Gathers RCS 01 (pod jets off), RCS 02 (pod jets capped) and RCS 04 (single jet forced
        /// off or on) into one off set, one cap map and one on list, then applies them together.
        /// </summary>
        private void RcsPass(Vessel v, FailState st)
        {
            bool any = false;
            foreach (FailEntry entry in st.List)
            {
                if (entry.Code == "RCS 01" || entry.Code == "RCS 02" || entry.Code == "RCS 04")
                {
                    any = true;
                    break;
                }
            }
            // Skips all work when nothing is listed, RcsJets is idle and nothing was active last
            // pass; the pass after the last RCS entry goes away still runs, so held jets can be
            // handed back and the release logged.
            if (!any && !rcs.Active && rcsPrev.Count == 0)
            {
                return;
            }
            List<RcsJets.Jet> jets = rcs.Map(v);
            HashSet<Transform> off = new HashSet<Transform>();
            Dictionary<Transform, float> caps = new Dictionary<Transform, float>();
            List<KeyValuePair<FailEntry, RcsJets.Jet>> on = new List<KeyValuePair<FailEntry, RcsJets.Jet>>();
            HashSet<string> active = new HashSet<string>();
            FailEntry offOwner = null;
            foreach (FailEntry entry in st.List)
            {
                if (entry.Code == "RCS 01" || entry.Code == "RCS 02")
                {
                    List<RcsGroup> groups = RcsMap.Groups(entry.Target);
                    if (groups == null)
                    {
                        LogOnce(entry.Code + " " + entry.Target + ": not a pod / manifold target (F ALL, L MANIFOLD 3 ...): held nothing");
                        entry.Found = 0;
                        continue;
                    }
                    active.Add(entry.Code + "|" + entry.Target);
                    // Cap(value) is a percentage turned into a fraction here; RCS 01 uses no cap.
                    float cap = entry.Code == "RCS 02" ? FailState.Cap(entry.Value) / 100f : 0f;
                    int count = 0;
                    foreach (RcsJets.Jet jet in jets)
                    {
                        if (!RcsMap.InGroups(groups, jet.Pod, jet.Man))
                        {
                            continue;
                        }
                        count++;
                        if (entry.Code == "RCS 01")
                        {
                            off.Add(jet.Tr);
                        }
                        else
                        {
                            float prev;
                            // When entries overlap, the lowest cap wins: caps of 0.6 and 0.4 on
                            // the same jet give 0.4.
                            caps[jet.Tr] = caps.TryGetValue(jet.Tr, out prev) ? Math.Min(prev, cap) : cap;
                        }
                    }
                    entry.Found = count;
                    // Hold's corrections are credited to the first entry that forces jets off,
                    // either RCS 01 or an off RCS 04.
                    if (entry.Code == "RCS 01" && offOwner == null)
                    {
                        offOwner = entry;
                    }
                    if (count == 0)
                    {
                        LogOnce(entry.Code + " " + entry.Target + ": the vessel has no such jets");
                    }
                    else
                    {
                        LogOnce(entry.Code + " " + entry.Target + " " + entry.Value + ": " + count + " jets");
                    }
                }
                else if (entry.Code == "RCS 04")
                {
                    if (!RcsMap.IsJetName(entry.Target))
                    {
                        LogOnce("RCS 04 " + entry.Target + ": not a jet name (F1U .. R4R): held nothing");
                        entry.Found = 0;
                        continue;
                    }
                    // Jet names are compared trimmed and upper-cased, so " f1u " matches F1U.
                    string name = entry.Target.Trim().ToUpperInvariant();
                    RcsJets.Jet match = null;
                    foreach (RcsJets.Jet jet in jets)
                    {
                        if (jet.Name == name)
                        {
                            match = jet;
                            break;
                        }
                    }
                    if (match == null)
                    {
                        LogOnce("RCS 04 " + entry.Target + ": the vessel has no such jet");
                        entry.Found = 0;
                        continue;
                    }
                    entry.Found = 1;
                    active.Add(entry.Code + "|" + entry.Target);
                    if (RcsMap.IsOn(entry.Value))
                    {
                        on.Add(new KeyValuePair<FailEntry, RcsJets.Jet>(entry, match));
                    }
                    else
                    {
                        off.Add(match.Tr);
                        if (offOwner == null)
                        {
                            offOwner = entry;
                        }
                    }
                    LogOnce("RCS 04 " + name + " " + entry.Value + ": part " + Uid(match.Part) + " module " + match.ModIdx
                        + " jet " + match.JetIdx + " (" + match.Tr.name + ")");
                }
            }
            int corrections = rcs.Hold(jets, off, caps);
            if (corrections > 0 && offOwner != null)
            {
                offOwner.Corrections += corrections;
            }
            // Off beats on: a jet in both the off set and the on list is not fired.
            rcs.LitBegin();
            foreach (KeyValuePair<FailEntry, RcsJets.Jet> pair in on)
            {
                if (!off.Contains(pair.Value.Tr))
                {
                    curDt = 0d;
                    JetOn(pair.Key, pair.Value.Part, pair.Value.Mod, pair.Value.Tr);
                }
            }
            // Keys that were active last pass but are absent now are only logged here; the jets
            // are handed back through the sets passed to Hold.
            foreach (string key in rcsPrev)
            {
                if (!active.Contains(key))
                {
                    Log("released " + key);
                }
            }
            rcsPrev.Clear();
            foreach (string key in active)
            {
                rcsPrev.Add(key);
            }
        }

        /// <summary>
        /// mod counts only control-surface modules, stock or FAR, on the part, not all modules. The
        /// deploy state and angle are recorded once per module and forced back every pass, until the
        /// failure is released.
        /// </summary>
        private void Freeze(FailEntry e, Part p, int mod, Slot u)
        {
            int index = -1;
            foreach (PartModule pm in p.Modules)
            {
                // FAR surfaces are recognised by module name and reached through reflection; the
                // index counts both kinds together.
                bool far = pm.moduleName == "FARControllableSurface";
                ModuleControlSurface surface = pm as ModuleControlSurface;
                if (!far && surface == null)
                {
                    continue;
                }
                index++;
                if (mod >= 0 && index != mod)
                {
                    continue;
                }
                if (far)
                {
                    FreezeFar(e, pm, u);
                    continue;
                }
                float angle;
                // held is shared by all keys, so the first key to freeze a module fixes the angle.
                // The undo closure only forgets the stored readings; the surface is left where it
                // is and its ignore flags stay set.
                if (!held.TryGetValue(pm, out angle))
                {
                    angle = surface.deployAngle;
                    held[pm] = angle;
                    u.Undo.Add(() => { held.Remove(pm); heldDep.Remove(pm); });
                }
                bool deploy;
                if (!heldDep.TryGetValue(pm, out deploy))
                {
                    deploy = surface.deploy;
                    heldDep[pm] = deploy;
                }
                // Deploy state, axis ignores and angle are forced back on every pass, each
                // counting one correction when it had drifted; angle drift under 0.05 is
                // tolerated.
                if (surface.deploy != deploy)
                {
                    surface.deploy = deploy;
                    e.Corrections++;
                }
                if (!surface.ignorePitch || !surface.ignoreYaw || !surface.ignoreRoll)
                {
                    surface.ignorePitch = true;
                    surface.ignoreYaw = true;
                    surface.ignoreRoll = true;
                    e.Corrections++;
                }
                if (Math.Abs(surface.deployAngle - angle) > 0.05f)
                {
                    surface.deployAngle = angle;
                    e.Corrections++;
                }
                HideField(surface.Fields, "deployAngle", u);
                HideField(surface.Fields, "ignorePitch", u);
                HideField(surface.Fields, "ignoreYaw", u);
                HideField(surface.Fields, "ignoreRoll", u);
            }
        }

        private void FreezeFar(FailEntry e, PartModule pm, Slot u)
        {
            // The first FAR module type seen fixes the reflected fields; pitch and flap are
            // required, while yaw and roll are zeroed only if found.
            FarInit(pm.GetType());
            if (fFlap == null || fPitch == null)
            {
                LogOnce("FAR surface fields not found: FCS 01 not held");
                return;
            }
            float flap;
            if (!held.TryGetValue(pm, out flap))
            {
                // Convert.ToSingle reads the flap level whether the field holds an int or a float.
                flap = Convert.ToSingle(fFlap.GetValue(pm), CultureInfo.InvariantCulture);
                held[pm] = flap;
                u.Undo.Add(() => held.Remove(pm));
            }
            bool changed = false;
            FieldInfo[] axes = new FieldInfo[] { fPitch, fYaw, fRoll };
            for (int i = 0; i < axes.Length; i++)
            {
                FieldInfo axis = axes[i];
                // Any control-axis value above 0.0001 in magnitude is set back to 0.
                if (axis != null && Math.Abs(Convert.ToSingle(axis.GetValue(pm), CultureInfo.InvariantCulture)) > 0.0001f)
                {
                    axis.SetValue(pm, 0f);
                    changed = true;
                }
            }
            // The flap is restored when it is more than 0.5 away from the reading; an int field
            // gets the rounded value, since SetValue needs the exact field type.
            if (Math.Abs(Convert.ToSingle(fFlap.GetValue(pm), CultureInfo.InvariantCulture) - flap) > 0.5f)
            {
                fFlap.SetValue(pm, fFlap.FieldType == typeof(int) ? (object)(int)Math.Round((double)flap) : (object)flap);
                changed = true;
            }
            // Counts at most one correction per pass however many values changed.
            if (changed)
            {
                e.Corrections++;
            }
            string[] names = new string[] { "pitchaxis", "yawaxis", "rollaxis", "flapDeflectionLevel" };
            for (int i = 0; i < names.Length; i++)
            {
                HideField(pm.Fields, names[i], u);
            }
        }

        /// <summary>
        /// Restore actions and owned objects for one failure key; the object set is shared with
        /// every other slot.
        /// </summary>
        private sealed class Slot
        {
            private readonly HashSet<object> all;
            public readonly List<Action> Undo = new List<Action>();
            public readonly List<object> Objs = new List<object>();

            public Slot(HashSet<object> all)
            {
                this.all = all;
            }

            /// <summary>
            /// True only if no slot holds o yet, which makes this slot its owner until Free; only
            /// the owner records undo values.
            /// </summary>
            public bool First(object o)
            {
                if (!all.Add(o))
                {
                    return false;
                }
                Objs.Add(o);
                return true;
            }

            /// <summary>
            /// Releases ownership of everything this slot recorded; the Undo list is left as it is.
            /// </summary>
            public void Free()
            {
                foreach (object o in Objs)
                {
                    all.Remove(o);
                }
                Objs.Clear();
            }
        }
    }
}
