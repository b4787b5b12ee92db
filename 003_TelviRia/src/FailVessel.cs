/*
 * Keeps one vessel's failure state across saves and plays it forward each physics step. OnSave
 * writes a NodeName node holding the sim values plus one FAIL child per failure record, and OnLoad
 * reads that same shape back into S through Restore. On each fixed step of a loaded vessel, S
 * ticks its fixes over the game clock, the enforcer applies the resulting state to the vessel, the
 * payload RCS is ticked, and a latched state is watched until the vessel rests on the surface.
 * Each entry point catches and logs its own exceptions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The fault injector on the vessel: saves and restores the failure record
// and drives it every fixed step. One instance per vessel.

namespace TelviRia
{
    public class FailVessel : VesselModule
    {
        public const string NodeName = "KALSFAIL";

        public readonly FailState S = new FailState();
        readonly FailEnforce enforce = new FailEnforce();
        readonly PayloadRcs payload = new PayloadRcs();
        /// <summary>
        /// Scratch list handed to S.Tick each step; it is cleared first so entries from an earlier
        /// step never carry over.
        /// </summary>
        readonly List<FailEntry> gone = new List<FailEntry>();

        public FailEnforce Enforcer { get { return enforce; } }
        public PayloadRcs Payload { get { return payload; } }

        public static void Log(string s)
        {
            Debug.Log("[BratenoFail] " + s);
        }

        public static FailVessel Of(Vessel v)
        {
            if (v == null) return null;
            // Any exception from the lookup is treated the same as having no module: the caller
            // gets null.
            try { return v.FindVesselModuleImplementing<FailVessel>(); }
            catch (Exception) { return null; }
        }

        public override Activation GetActivation()
        {
            return Activation.AllScenes;
        }

        public static double Now()
        {
            return Planetarium.GetUniversalTime();
        }

        protected override void OnSave(ConfigNode node)
        {
            try
            {
                // With nothing to keep, no node is written; OnLoad then finds none and resets S
                // through Restore(null, null).
                if (S.List.Count == 0 && !S.Latched && !S.SpareUsed) return;
                var n = node.AddNode(NodeName);
                foreach (var kv in S.SimRecord()) n.AddValue(kv.Key, kv.Value);
                foreach (var f in S.FailRecords())
                {
                    var fn = n.AddNode("FAIL");
                    foreach (var kv in f) fn.AddValue(kv.Key, kv.Value);
                }
            }
            catch (Exception e)
            {
                Log("save failed: " + e.Message);
            }
        }

        protected override void OnLoad(ConfigNode node)
        {
            try
            {
                // A missing node, whether the node itself is null or the vessel was saved with
                // nothing, restores S to its empty state rather than keeping stale values.
                var n = node == null ? null : node.GetNode(NodeName);
                if (n == null)
                {
                    S.Restore(null, null);
                    return;
                }
                var sim = new Dictionary<string, string>();
                // Top-level values form the sim record; a repeated name keeps the last value read.
                foreach (ConfigNode.Value v in n.values) sim[v.name] = v.value;
                var fails = new List<Dictionary<string, string>>();
                foreach (ConfigNode fn in n.GetNodes("FAIL"))
                {
                    var m = new Dictionary<string, string>();
                    foreach (ConfigNode.Value v in fn.values) m[v.name] = v.value;
                    fails.Add(m);
                }
                S.Restore(sim, fails);
                if (S.List.Count > 0 || S.Latched)
                    Log("restored " + S.List.Count + " failure(s), latched " + S.Latched
                        + " on " + (vessel != null ? vessel.vesselName : "?"));
            }
            catch (Exception e)
            {
                Log("load failed: " + e.Message);
            }
        }

        void FixedUpdate()
        {
            try
            {
                if (vessel == null || !vessel.loaded) return;
                double now = Now();

                gone.Clear();
                // Fixes run before enforcement so that a fix finished this step is already lifted
                // when Apply runs.
                int done = S.Tick(now, gone);
                if (done > 0)
                    Log(done + " fix(es) done, " + S.List.Count + " failure(s) left");
                enforce.Apply(vessel, S);
                payload.Tick(vessel);

                if (S.Latched)
                {
                    var sit = vessel.situation;
                    bool surface = sit == Vessel.Situations.LANDED
                        || sit == Vessel.Situations.SPLASHED;
                    // Situations in neither set, such as PRELAUNCH or DOCKED, pass false for both
                    // flags.
                    bool airborne = sit == Vessel.Situations.FLYING
                        || sit == Vessel.Situations.SUB_ORBITAL
                        || sit == Vessel.Situations.ORBITING
                        || sit == Vessel.Situations.ESCAPING;
                    if (S.Watch(now, airborne, surface, vessel.srfSpeed))
                    {
                        Log("the flight is over (landed and still): failures and latch dropped");
                        // Applied again at once so the dropped failures stop being enforced in
                        // this same step, not the next.
                        enforce.Apply(vessel, S);
                    }
                }
            }
            catch (Exception e)
            {
                Log("tick failed: " + e.Message);
            }
        }
    }
}
