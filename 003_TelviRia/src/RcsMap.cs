using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviRia
{
    // The RCS names, pure: no Unity, no kOS. Every jet gets a pod letter
    // F, L, R, a manifold 1..4, a direction out of DirOrder and a name like
    // L2A, with B, C appended on a clash.
    public static class RcsMap
    {
        public const int Manifolds = 4;
        public const string DirOrder = "FAUDLR";
        /// <summary>
        /// A non-forward jet more than CentreEps below its part's mean starboard position goes to
        /// pod L. Every other non-forward jet goes to R, including one that sits on the mean.
        /// </summary>
        public const double CentreEps = 0.02;

        // duty commands: keep, force off, force on
        public const int DutyKeep = 0;
        public const int DutyOff = 1;
        public const int DutyOn = 2;

        public static char DirOf(double fore, double top, double star)
        {
            double af = Math.Abs(fore), atp = Math.Abs(top), asr = Math.Abs(star);
            // Ties prefer fore/aft, then up/down. A zero vector gives 'F'.
            if (af >= atp && af >= asr) return fore >= 0 ? 'F' : 'A';
            if (atp >= asr) return top >= 0 ? 'U' : 'D';
            return star >= 0 ? 'R' : 'L';
        }

        /// <summary>
        /// The result is parallel to the input, so outs[i] describes jets[i].
        /// </summary>
        public static RcsJetOut[] Deal(RcsJetIn[] jets)
        {
            int n = jets.Length;
            var outs = new RcsJetOut[n];
            var sumS = new Dictionary<int, double>();
            var cnt = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                outs[i] = new RcsJetOut();
                // Only non-forward jets enter the per-part mean, so forward jets on the same part
                // do not shift the L/R split. Every key looked up below has a count of at least 1.
                if (!jets[i].Fwd)
                {
                    double s; int c;
                    sumS.TryGetValue(jets[i].PartKey, out s);
                    cnt.TryGetValue(jets[i].PartKey, out c);
                    sumS[jets[i].PartKey] = s + jets[i].Star;
                    cnt[jets[i].PartKey] = c + 1;
                }
            }
            for (int i = 0; i < n; i++)
            {
                var j = jets[i];
                if (j.Fwd) outs[i].Pod = 'F';
                else
                {
                    double avg = sumS[j.PartKey] / cnt[j.PartKey];
                    // Example: one part has jets at star -1 and +1, so its mean is 0. The first
                    // goes to L and the second to R. A part with a single aft jet always gives R.
                    outs[i].Pod = j.Star < avg - CentreEps ? 'L' : 'R';
                }
                outs[i].Dir = DirOf(j.DFore, j.DTop, j.DStar);
            }
            var used = new HashSet<string>();
            foreach (char pod in new[] { 'F', 'L', 'R' })
            {
                // seq restarts per pod but carries across directions. Manifolds therefore cycle
                // 1..4 through a whole pod in DirOrder order. Six jets in pod L get 1,2,3,4,1,2.
                int seq = 0;
                foreach (var dch in DirOrder)
                {
                    var idx = new List<int>();
                    for (int i = 0; i < n; i++)
                        if (outs[i].Pod == pod && outs[i].Dir == dch) idx.Add(i);
                    // Sorting by rounded position, then by the keys, makes numbering independent
                    // of input order.
                    idx.Sort((a, b) => Cmp(jets[a], jets[b]));
                    foreach (int i in idx)
                    {
                        outs[i].Man = (seq % Manifolds) + 1;
                        seq++;
                        string basic = pod + outs[i].Man.ToString(CultureInfo.InvariantCulture) + dch;
                        char suffix = 'B';
                        string name = basic;
                        // The first clash appends B, the next C, and so on. Example: a second L2A
                        // becomes L2AB.
                        while (!used.Add(name))
                        {
                            name = basic + suffix;
                            suffix++;
                        }
                        outs[i].Name = name;
                    }
                }
            }
            return outs;
        }

        static int Cmp(RcsJetIn a, RcsJetIn b)
        {
            int c;
            // Rounding to 3 places keeps tiny float differences from reordering jets that sit at
            // the same spot.
            c = Math.Round(a.Fore, 3).CompareTo(Math.Round(b.Fore, 3));
            if (c != 0) return c;
            c = Math.Round(a.Top, 3).CompareTo(Math.Round(b.Top, 3));
            if (c != 0) return c;
            c = Math.Round(a.Star, 3).CompareTo(Math.Round(b.Star, 3));
            if (c != 0) return c;
            c = a.PartKey.CompareTo(b.PartKey);
            if (c != 0) return c;
            c = a.Module.CompareTo(b.Module);
            if (c != 0) return c;
            return a.Jet.CompareTo(b.Jet);
        }

        // The <target> of an RCS command: a pod alone or with ALL, a pod
        // MANIFOLD n, FWD or AFT whole or with a manifold number. Null when
        // the target is not understood.
        static string N(string s) { return (s ?? "").Trim().ToUpperInvariant(); }
        static bool PodCh(string s) { return s.Length == 1 && (s[0] == 'F' || s[0] == 'L' || s[0] == 'R'); }
        /// <summary>
        /// A group with manifold 0 means every manifold of that pod. AFT always expands to both L
        /// and R.
        /// </summary>
        public static List<RcsGroup> Groups(string target)
        {
            string t = N(target);
            var g = new List<RcsGroup>();
            if (PodCh(t)) { g.Add(new RcsGroup(t[0], 0)); return g; }
            // Words must be separated by single spaces. A double space yields an empty word, and
            // the target is rejected.
            var w = t.Split(' ');
            if (w.Length == 2 && PodCh(w[0]) && w[1] == "ALL")
                { g.Add(new RcsGroup(w[0][0], 0)); return g; }
            if (w.Length == 3 && PodCh(w[0]) && w[1] == "MANIFOLD")
            {
                int em;
                // NumberStyles.None rejects signs, spaces and decimals, so "+2" or " 2" is
                // refused.
                if (!int.TryParse(w[2], NumberStyles.None, CultureInfo.InvariantCulture, out em)
                    || em < 1 || em > Manifolds) return null;
                g.Add(new RcsGroup(w[0][0], em)); return g;
            }
            if (t == "FWD" || t == "FWD ALL") { g.Add(new RcsGroup('F', 0)); return g; }
            if (t == "AFT" || t == "AFT ALL") { g.Add(new RcsGroup('L', 0)); g.Add(new RcsGroup('R', 0)); return g; }
            if (w.Length == 2 && (w[0] == "FWD" || w[0] == "AFT"))
            {
                int nm;
                if (!int.TryParse(w[1], NumberStyles.None, CultureInfo.InvariantCulture, out nm)
                    || nm < 1 || nm > Manifolds) return null;
                if (w[0] == "FWD") g.Add(new RcsGroup('F', nm));
                else { g.Add(new RcsGroup('L', nm)); g.Add(new RcsGroup('R', nm)); }
                return g;
            }
            return null;
        }

        public static bool InGroups(List<RcsGroup> gs, char pod, int man)
        {
            foreach (var g in gs)
                if (g.Pod == pod && (g.Man == 0 || g.Man == man)) return true;
            return false;
        }

        // The one-jet form: pod, manifold, direction and an optional clash
        // letter, as L2A or L2AB.
        public static bool IsJetName(string target)
        {
            string t = N(target);
            if (t.Length < 3 || t.Length > 4) return false;
            if (!PodCh(t.Substring(0, 1))) return false;
            // The accepted digits 1..4 match Manifolds.
            if (t[1] < '1' || t[1] > '4') return false;
            if (DirOrder.IndexOf(t[2]) < 0) return false;
            if (t.Length == 4 && (t[3] < 'B' || t[3] > 'Z')) return false;
            return true;
        }

        public static bool IsOn(string value)
        {
            string v = N(value);
            // Only these two values count as on. Anything else, including null, is off.
            return v == "STUCK ON" || v == "FAIL ON";
        }

        // A per-cycle firing fraction as a duty: the accumulator fires each
        // time it crosses 1.0. 0 and 1 are explicit.
        public static bool DutyStep(ref float acc, float frac)
        {
            // A fraction of 1 or more fires every cycle, and 0 or less never fires. Both reset the
            // accumulator so no remainder carries over. With 0.25, the fourth call reaches 1.0,
            // fires and drops back to 0.
            if (frac >= 1f) { acc = 0f; return true; }
            if (frac <= 0f) { acc = 0f; return false; }
            acc += frac;
            if (acc >= 1f) { acc -= 1f; return true; }
            return false;
        }

        // The commanded duty against the jet's own state:
        // 0 keep, 1 force off, 2 force on.
        public static int DutyDecide(bool fire, bool active, bool ours)
        {
            // An inactive jet is left alone when not firing. A jet that is already active, or not
            // ours, is never forced on.
            if (!fire) return active ? DutyOff : DutyKeep;
            if (active || !ours) return DutyKeep;
            return DutyOn;
        }

        // The throttle a jet fires at: force over thruster power, held
        // between 0.1 and 1.
        public static float LitPower(float force, float thrusterPower)
        {
            // A non-positive thruster power counts as 1, avoiding a division by zero. Example:
            // force 0.5 at power 2 gives 0.25. Force 0.1 at power 2 gives 0.05, which is raised to
            // 0.1.
            float p = thrusterPower > 0f ? thrusterPower : 1f;
            float throttle = force / p;
            return throttle < 0.1f ? 0.1f : (throttle > 1f ? 1f : throttle);
        }

        // Whether a stamp is not in the future and no older than maxAge.
        public static bool LitFresh(float now, float stamp, float maxAge)
        {
            float age = now - stamp;
            // A stamp ahead of now gives a negative age and is treated as not fresh.
            return age >= 0f && age <= maxAge;
        }

        // A jet is held off when nothing runs and the jet is lit.
        public static bool HoldOff(bool running, bool jetLit)
        {
            return !running && jetLit;
        }

        // The indices below count that are not among litIdx.
        public static int[] OffIdx(int count, int[] litIdx)
        {
            var off = new List<int>();
            for (int i = 0; i < count; i++)
            {
                bool lit = false;
                // A null litIdx leaves every index off.
                if (litIdx != null)
                    for (int j = 0; j < litIdx.Length; j++)
                        if (litIdx[j] == i) { lit = true; break; }
                if (!lit) off.Add(i);
            }
            return off.ToArray();
        }

        // Whether a part is one of the two Orbiter fuselage RCS parts, told
        // apart by part name.
        public static bool IsOrbiterRcsName(string partName)
        {
            if (string.IsNullOrEmpty(partName)) return false;
            string p = partName.ToLowerInvariant();
            return p.Contains("forwardfuselage") || p.Contains("aftfuselage");
        }

        // The effective fwd decision for a jet: the shuttle pods go by part
        // name, everything else keeps comFwd.
        public static bool PodIsFwd(bool shuttle, string partName, bool comFwd)
        {
            if (!shuttle) return comFwd;
            // With shuttle set, a null or empty part name counts as not forward.
            return !string.IsNullOrEmpty(partName) && partName.ToLowerInvariant()
                .Contains("forwardfuselage");
        }

        // A reload may turn a jet on but never turns one off.
        public static bool SavedEnable(bool current, bool prefab)
        {
            return current || prefab;
        }

        // The pod's share of the part's jets, 1 when either count is not
        // positive.
        public static double LeakShare(int podJets, int partJets)
        {
            if (podJets <= 0 || partJets <= 0) return 1.0;
            // Example: 3 jets of 12 gives 0.25. The share never exceeds 1.
            return Math.Min(1.0, (double)podJets / partJets);
        }
    }
}
