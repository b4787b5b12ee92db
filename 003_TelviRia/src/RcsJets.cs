using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace TelviRia {
    /// <summary>Maps a vessel's RCS jets onto the prograde frame and names their
    /// manual pods, from <see cref="RcsMap"/>.</summary>
    public sealed partial class RcsJets {
        /// <summary>One jet on a vessel: its part, module, thruster, and the
        /// order's name for it.</summary>
        public sealed class Jet {
            public Part Part;
            public ModuleRCS Mod;
            /// <summary>The jet's place in its module.</summary>
            public int ModIdx, JetIdx;
            public Transform Tr;
            /// <summary>The jet's pod ("F" prograde, "L" starboard, "T" top), its
            /// direction ("L", "R", "U", "D"), its member number in the pod and
            /// its name for the console.</summary>
            public char Pod, Dir;
            public int Man;
            public string Name;
        }

        /// <summary>
        /// Only jets this class switched off are listed here, so only they are ever switched back
        /// on by it.
        /// </summary>
        private readonly HashSet<Transform> deact = new HashSet<Transform>();
        /// <summary>
        /// Each capped jet's duty accumulator, carried from tick to tick through DutyStep. A jet
        /// with no entry starts from 0.
        /// </summary>
        private readonly Dictionary<Transform, float> acc = new Dictionary<Transform, float>();
        private readonly HashSet<Transform> off = new HashSet<Transform>(); // jets struck off this tick
        /// <summary>What the mapping last found, for the shell to echo once.</summary>
        public string MapText = "";

        /// <summary>Maps the vessel's RCS jets, payload aside, onto the prograde
        /// frame: position from the centre of mass, thrust along each jet's own
        /// axis, pods and directions named by <see cref="RcsMap"/>. Cached on the
        /// vessel and its part count.</summary>
        private Vessel built; private int builtParts = -1; private List<Jet> jets = new List<Jet>();
        /// <summary>
        /// Only the vessel reference and its part count are compared, so a rebuild happens only
        /// when one of them changes.
        /// </summary>
        public List<Jet> Map(Vessel v) {
            // A null vessel returns the previous map unchanged.
            if (v == null) return jets;
            if (built == v && builtParts == v.parts.Count) return jets;
            built = v; builtParts = v.parts.Count;
            jets = new List<Jet>();
            var mods = new List<Part>();
            bool shuttle = PayloadRcs.IsShuttle(v);
            foreach (Part p in v.parts) {
                if (PayloadRcs.IsPayload(shuttle, p)) continue;
                // Break lists a part with several RCS modules once. The later loop walks all of
                // its modules.
                foreach (PartModule pm in p.Modules) if (pm is ModuleRCS) { mods.Add(p); break; }
            }
            // Sorting by flightID makes the order handed to Deal independent of the vessel's part
            // list order.
            mods.Sort((a, b) => a.flightID.CompareTo(b.flightID));
            Transform rt = v.ReferenceTransform;
            Vector3 com = v.CurrentCoM;
            var ins = new List<RcsJetIn>();
            foreach (Part p in mods) {
                bool fwd = PayloadRcs.IsFwdPart(shuttle, v, p);
                // Counts RCS modules only, not every module on the part.
                int mi = 0;
                foreach (PartModule pm in p.Modules) {
                    if (!(pm is ModuleRCS mod)) continue;
                    List<Transform> tr = Full(mod);
                    for (int j = 0; j < tr.Count; j++) {
                        Transform t = tr[j]; if (t == null) continue;
                        // Positions are taken from the centre of mass. Top is measured along
                        // -rt.forward and fore along rt.up.
                        Vector3 fx = mod.useZaxis ? t.forward : t.up, d = t.position - com;
                        ins.Add(new RcsJetIn {
                            Fore = Vector3.Dot(d, rt.up), Top = Vector3.Dot(d, -rt.forward), Star = Vector3.Dot(d, rt.right),
                            DFore = Vector3.Dot(fx, rt.up), DTop = Vector3.Dot(fx, -rt.forward), DStar = Vector3.Dot(fx, rt.right),
                            PartKey = (int)p.flightID, Module = mi, Jet = j, Fwd = fwd });
                        // ins and jets grow together and skip the same null transforms, so their
                        // indices stay aligned.
                        jets.Add(new Jet { Part = p, Mod = mod, ModIdx = mi, JetIdx = j, Tr = t });
                    }
                    mi++;
                }
            }
            // names is read by the same index as jets and ins.
            RcsJetOut[] names = RcsMap.Deal(ins.ToArray()); var sb = new StringBuilder();
            for (int i = 0; i < names.Length; i++) {
                jets[i].Pod = names[i].Pod; jets[i].Man = names[i].Man; jets[i].Dir = names[i].Dir; jets[i].Name = names[i].Name;
                // Only the first 200 jets are logged, which bounds the log line. The count in
                // MapText still covers all of them.
                if (i < 200) sb.Append(names[i].Name).Append(" part ").Append(jets[i].Part.flightID.ToString(CultureInfo.InvariantCulture)).Append(" mod ").Append(jets[i].ModIdx).Append(" jet ").Append(jets[i].JetIdx).Append(" at (fore ").Append(ins[i].Fore.ToString("F2", CultureInfo.InvariantCulture)).Append(", top ").Append(ins[i].Top.ToString("F2", CultureInfo.InvariantCulture)).Append(", star ").Append(ins[i].Star.ToString("F2", CultureInfo.InvariantCulture)).Append(") fires (").Append(ins[i].DFore.ToString("F2", CultureInfo.InvariantCulture)).Append(", ").Append(ins[i].DTop.ToString("F2", CultureInfo.InvariantCulture)).Append(", ").Append(ins[i].DStar.ToString("F2", CultureInfo.InvariantCulture)).Append("); ");
            }
            MapText = jets.Count + " jets: " + sb;
            if (jets.Count > 0) Debug.Log("[BratenoFail] RCS jet map of " + v.vesselName + ": " + MapText);
            return jets;
        }

        /// <summary>
        /// Returns the module's own list, not a copy, so callers must not change it.
        /// </summary>
        private static List<Transform> Full(ModuleRCS r) { return r.thrusterTransforms; }

        /// <summary>Switches off the jets in offNow and cuts each one's plume and
        /// sound. A capped jet fires on its duty step: through the module's
        /// FixedUpdate prefix when that is installed, else by being switched off
        /// here on a skipped step. Returns how many jets of offNow this call
        /// switched off.</summary>
        public int Hold(List<Jet> js, HashSet<Transform> offNow, Dictionary<Transform, float> cap) {
            // The duty prefix is only installed once some jet is capped.
            int n = 0; AudioGuard.Install(); if (cap.Count > 0) InstallPrefix();
            off.Clear();
            duty.Clear();
            var mods = new HashSet<ModuleRCS>();
            foreach (Transform t in offNow) off.Add(t);
            var ms = new List<ModuleRCS>();
            foreach (Jet j in js) if (j.Mod != null && !ms.Contains(j.Mod)) ms.Add(j.Mod);
            var live = new HashSet<Transform>();
            foreach (ModuleRCS r in ms) {
                List<Transform> trs = Full(r);
                if (trs == null) continue;
                for (int i = 0; i < trs.Count; i++) {
                    Transform t = trs[i]; if (t == null) continue;
                    live.Add(t);
                    // A jet in offNow never takes a duty step, so its accumulator does not
                    // advance.
                    bool dead = offNow.Contains(t);
                    float frac;
                    if (!dead && cap.TryGetValue(t, out frac)) {
                        acc.TryGetValue(t, out float a);
                        bool go = RcsMap.DutyStep(ref a, frac);
                        acc[t] = a;
                        // With the prefix installed, the jet is not touched here. Pre applies the
                        // decision at the start of the module's tick.
                        if (pfOk) { duty[t] = go; mods.Add(r); continue; }
                        if (!go) dead = true; // no prefix: a skipped step switches the jet off here
                    }
                    var g = t.gameObject;
                    // Counts only jets from offNow that were newly switched off. Skipped duty
                    // steps and jets already inactive are not counted.
                    if (dead) { if (g.activeSelf) { FxOff(r, i); g.SetActive(false); deact.Add(t); if (offNow.Contains(t)) n++; } }
                    else if (deact.Remove(t)) g.SetActive(true);
                }
            }
            // Iterates over a copy because entries are removed. Jets whose module is no longer in
            // js are switched back on.
            foreach (Transform t in new List<Transform>(deact))
                if (t == null) deact.Remove(t);
                else if (!live.Contains(t)) { deact.Remove(t); t.gameObject.SetActive(true); }
            // Drops the accumulators of jets no longer capped, so a jet capped again starts from
            // 0.
            foreach (Transform t in new List<Transform>(acc.Keys)) if (!cap.ContainsKey(t)) acc.Remove(t);
            // The modules we cap hold the thread's ownership for this tick, so
            // the jets' own tick switches their effect the same way (RcsDuty.cs).
            foreach (ModuleRCS r in new List<ModuleRCS>(owner.Keys))
                if (r == null || (owner[r] == this && !mods.Contains(r))) owner.Remove(r);
            // The last Hold to claim a module drives its prefix.
            foreach (ModuleRCS r in mods) owner[r] = this;
            return n;
        }

        /// <summary>Per pod (fore, starboard, the rest): the jets mapped, and
        /// those not struck off whose module is enabled.</summary>
        public int[] Counts(Vessel v) {
            // Layout: [F mapped, F usable, L mapped, L usable, rest mapped, rest usable].
            int[] n = new int[6];
            foreach (Jet j in Map(v)) {
                int p = j.Pod == 'F' ? 0 : j.Pod == 'L' ? 1 : 2;
                n[2 * p]++;
                // Reads off from the last Hold. A capped jet switched off on a skipped step is not
                // in off, so it still counts as usable.
                if (!off.Contains(j.Tr) && j.Mod != null && j.Mod.rcsEnabled) n[2 * p + 1]++;
            }
            return n;
        }

        /// <summary>How many of the part's jets are in the given groups; with no
        /// groups, all of them.</summary>
        public int PartJets(Vessel v, Part p, List<RcsGroup> gs) {
            int n = 0;
            foreach (Jet j in Map(v))
                if (j.Part == p && (gs == null || RcsMap.InGroups(gs, j.Pod, j.Man))) n++;
            return n;
        }

        /// <summary>Whether any jet is held off, capped or lit by hand.</summary>
        public bool Active { get { return deact.Count > 0 || acc.Count > 0 || lit.Count > 0; } }
    }
}
