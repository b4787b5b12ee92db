using System;
using System.Collections.Generic;
using System.Text;

namespace TelviRia
{
    // Hold a carried payload's RCS thrusters OFF while it rides on the orbiter: every RCS
    // module on a part that is not an orbiter part is switched off on each poll, its
    // original state kept and restored once the part is no longer held.
    public sealed class PayloadRcs
    {
        public static bool IsOrbiterPart(Part p)
        {
            if (p == null) return false;
            // The part-info name is preferred, with the part's own name used when there is none.
            string nm = p.partInfo != null ? p.partInfo.name : p.name;
            return RcsMap.IsOrbiterRcsName(nm);
        }

        public static bool IsFwdPart(bool shuttle, Vessel v, Part p)
        {
            string nm = p.partInfo != null ? p.partInfo.name : p.name;
            // FailEnforce.IsFwd is asked only when the vessel is not the orbiter.
            return RcsMap.PodIsFwd(shuttle, nm, !shuttle && FailEnforce.IsFwd(v, p));
        }

        static bool HasRcs(Part p)
        {
            foreach (PartModule pm in p.Modules)
                if (pm is ModuleRCS) return true;
            return false;
        }

        // The orbiter is detected by its own hardware: any orbiter-named part that
        // carries RCS.
        public static bool IsShuttle(Vessel v)
        {
            if (v == null || v.parts == null) return false;
            foreach (Part p in v.parts)
                if (IsOrbiterPart(p) && HasRcs(p)) return true;
            return false;
        }

        // A payload part: any non-orbiter part with RCS, on a vessel that is the orbiter.
        public static bool IsPayload(bool shuttle, Part p)
        {
            return shuttle && p != null && !IsOrbiterPart(p) && HasRcs(p);
        }

        public static bool IsPayload(Vessel v, Part p)
        {
            // The whole-vessel orbiter scan runs last, only for a part that already qualifies.
            return p != null && !IsOrbiterPart(p) && HasRcs(p) && IsShuttle(v);
        }

        public int Count { get { return held.Count; } }
        readonly List<ModuleRCS> held = new List<ModuleRCS>();
        public string Names = "";   // for the read line: what is held

        // The prefab's rcsEnabled for the module at the same RCS index on the part; true
        // where it cannot be found.
        public static bool PrefabEnable(ModuleRCS m)
        {
            try
            {
                Part pf = m.part.partInfo != null ? m.part.partInfo.partPrefab : null;
                if (pf == null) return true;
                int idx = 0;
                foreach (PartModule x in m.part.Modules)
                {
                    if (!(x is ModuleRCS)) continue;
                    if (x == m) break;
                    idx++;
                }
                int j = 0;
                foreach (PartModule x in pf.Modules)
                {
                    var r = x as ModuleRCS;
                    if (r == null) continue;
                    if (j == idx) return r.rcsEnabled;
                    j++;
                }
            }
            catch (Exception) { }
            return true;
        }

        Vessel built;
        int age;
        int builtParts = -1;

        void Rescan(Vessel v)
        {
            built = v; builtParts = v.parts.Count; age = 0;
            held.Clear();
            bool shuttle = IsShuttle(v);
            var names = new StringBuilder();
            foreach (Part p in v.parts)
            foreach (PartModule pm in p.Modules)
            {
                var r = pm as ModuleRCS;
                if (r == null) continue;
                if (IsPayload(shuttle, p))
                {
                    held.Add(r);
                    if (names.Length > 0) names.Append(", ");
                    names.Append(p.partInfo != null ? p.partInfo.name : p.name);
                }
                else
                {
                    bool was;
                    if (saved.TryGetValue(r, out was))
                    {
                        r.rcsEnabled = was;          // no longer held: give back its state
                        saved.Remove(r);
                        FailVessel.Log("payload RCS back: " + (p.partInfo != null ? p.partInfo.name : p.name)
                            + " (RCS " + (was ? "on" : "off") + ") on " + v.vesselName);
                    }
                }
            }
            // Drop entries whose part left the loaded world (unloaded, scrapped).
            var dead = new List<ModuleRCS>();
            // A destroyed Unity object compares equal to null, so this finds keys whose part is
            // gone.
            foreach (ModuleRCS k in saved.Keys) if (k == null) dead.Add(k);
            foreach (ModuleRCS k in dead) saved.Remove(k);
            string now = names.ToString();
            // The log fires only when the held list changes, not on every rescan.
            if (now != Names)
            {
                Names = now;
                if (held.Count > 0)
                    FailVessel.Log("payload RCS held off on " + v.vesselName + ": " + held.Count
                        + " module(s): " + now);
            }
        }

        public void Tick(Vessel v)
        {
            if (v == null || !v.loaded || v.parts == null) return;
            // A rescan happens on a new vessel, on a change in part count, and otherwise on every
            // 100th poll.
            if (!object.ReferenceEquals(built, v) || builtParts != v.parts.Count || ++age >= 100)
                Rescan(v);
            // Every poll: a held module's state is saved once, and whatever switched it back
            // on is undone.
            for (int i = 0; i < held.Count; i++)
            {
                ModuleRCS m = held[i];
                if (m == null) continue;
                if (!saved.ContainsKey(m))
                    saved[m] = RcsMap.SavedEnable(m.rcsEnabled, PrefabEnable(m));
                // Anything that switches a held module back on is undone at the next poll.
                if (m.rcsEnabled) m.rcsEnabled = false;
            }
        }

        // The state each held module had before it was held. Pruned of dead entries at Rescan.
        static readonly Dictionary<ModuleRCS, bool> saved = new Dictionary<ModuleRCS, bool>();
    }
}
