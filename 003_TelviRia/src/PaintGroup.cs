using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using kOS.Suffixed.Widget;

namespace TelviRia
{
    // PAINT: draw a page's labels in one pass instead of letting kOS draw the boxes that
    // hold them. A Harmony postfix on Label.DoGUI fires on the group's placeholder label
    // during Repaint and draws every slot label at its flow offset from there, while the
    // boxes between the slots and the page box are hidden. Any failure switches that group
    // back to the kOS labels for the rest of the run.
    public class PaintGroup
    {
        public string Name;
        public Label Ph;                 // the flow placeholder
        public int PhFl;                 // its flow position
        public Label[] L;                // the block's labels, in slot order
        public int[] Fl;                 // Flow of L[i]
        public Widget[] Bx;              // box that directly holds L[i] (padding applies there)
        public Widget PhBx;              // box that directly holds Ph
        public readonly List<Widget> Boxes = new List<Widget>();
        public int Mode;                 // 0 off, 2 paint (anything else is refused)
        public bool Painting;            // the kOS subtree is hidden right now
        public bool Failed;              // the group has thrown; never painted again
        public long PaintTicks;          // stopwatch ticks spent painting since the last Tick
        public long PaintN;              // paints counted since the last Tick
    }

    // Reference equality: two distinct widgets are two distinct slots even if they
    // compare equal.
    internal sealed class RefEq : IEqualityComparer<object>
    {
        public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
        /// <summary>
        /// The identity hash agrees with ReferenceEquals, ignoring any Equals or GetHashCode
        /// override on the widget.
        /// </summary>
        public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class PaintTick : MonoBehaviour
    {
        void Update()
        {
            // Exceptions are dropped so the periodic log can never break the frame.
            try { Painter.Tick(); }
            catch (Exception) { }
        }

        void OnDestroy()
        {
            // Dropping each group calls SetPainting(false) first, so every hidden box is shown
            // again when the flight scene ends.
            try { Painter.DropAll(); }
            catch (Exception) { }
        }
    }

    public static class Painter
    {
        public const double PAINT_LOG_S = 5.0;

        /// <summary>
        /// Group names are case-insensitive: "Main" and "MAIN" are the same group.
        /// </summary>
        static readonly Dictionary<string, PaintGroup> byName =
            new Dictionary<string, PaintGroup>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<object, PaintGroup> byPh =
            new Dictionary<object, PaintGroup>(new RefEq());
        static readonly Dictionary<object, KeyValuePair<PaintGroup, int>> byItem =
            new Dictionary<object, KeyValuePair<PaintGroup, int>>(new RefEq());

        public static string Error = "";   // why a paint failure happened; polled and logged

        static Func<Label, GUIContent> getContent;
        static bool patched;
        static bool patchTried;
        static double logT;

        // Resolve the getter of Label's content_visible as an accessor and add the
        // postfix to Label.DoGUI. Tried once per run.
        public static string Patch()
        {
            if (patched) return "";
            // Error is shared with the paint failures, so after a failed patch this returns
            // whichever failure was recorded last.
            if (patchTried) return Error == "" ? "the Label.DoGUI patch failed" : Error;
            patchTried = true;
            try
            {
                MethodInfo gc = typeof(Label).GetMethod("get_content_visible",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (gc == null) throw new Exception("kOS Label has no content_visible");
                // An open-instance delegate: the Label passed in becomes the getter's instance. A
                // signature mismatch throws and is caught below.
                getContent = (Func<Label, GUIContent>)Delegate.CreateDelegate(
                    typeof(Func<Label, GUIContent>), gc);
                MethodInfo doGui = typeof(Label).GetMethod("DoGUI",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (doGui == null) throw new Exception("kOS Label has no DoGUI");
                // Postfix only, on the DoGUI that Label itself declares. Changes nothing while
                // no group is registered, since Post returns on an empty placeholder map.
                new Harmony("brateno.painter").Patch(doGui,
                    postfix: new HarmonyMethod(typeof(Painter).GetMethod("Post",
                        BindingFlags.NonPublic | BindingFlags.Static)));
                patched = true;
                return "";
            }
            catch (Exception e)
            {
                Error = "patch: " + e.GetType().Name + ": " + e.Message;
                return Error;
            }
        }

        public static string Register(string name, Label ph, int phFl,
            List<Label> labels, List<int> fls, Box page)
        {
            string pe = Patch();
            if (pe != "") return pe;
            try
            {
                // Re-registering a name first drops the old group and shows its boxes. If a check
                // below then fails, the old group stays dropped.
                Drop(name);
                var g = new PaintGroup();
                g.Name = name; g.Ph = ph; g.PhFl = phFl;
                g.L = labels.ToArray(); g.Fl = fls.ToArray();
                g.Bx = new Widget[g.L.Length];
                var seen = new HashSet<object>(new RefEq());
                for (int i = 0; i < g.L.Length; i++)
                {
                    if (g.L[i] == null || ReferenceEquals(g.L[i], ph))
                        throw new Exception("slot " + i + " is not a label of its own");
                    // A label may belong to only one group. The Drop above frees this group's own
                    // labels for re-registration under the same name.
                    if (byItem.ContainsKey(g.L[i]))
                        throw new Exception("slot " + i + " is in another group");
                    Widget w = g.L[i].GetParent();
                    g.Bx[i] = w;
                    // Walk to the page box, recording every box passed: these are the
                    // boxes hidden while the group paints.
                    int hops = 0;
                    // More than eight boxes between a slot and the page box are refused. A box
                    // shared by several slots is recorded once.
                    while (w != null && !ReferenceEquals(w, page))
                    {
                        if (seen.Add(w)) g.Boxes.Add(w);
                        w = w.GetParent();
                        if (++hops > 8) throw new Exception("slot " + i + " is not inside the page box");
                    }
                    // Reaching a null parent means the walk passed the top of the tree without
                    // meeting the page box.
                    if (w == null) throw new Exception("slot " + i + " is not inside the page box");
                }
                Box pb = ph.GetParent();
                g.PhBx = pb;
                if (pb == null || !ReferenceEquals(pb.GetParent(), page))
                    throw new Exception("the placeholder's box is not a child of the page box");
                // The slot boxes are the ones hidden while painting, and the placeholder has to
                // stay in the flow for the postfix to fire.
                if (seen.Contains(ph.GetParent()))
                    throw new Exception("the placeholder shares a box with a slot");
                // A new group starts with Mode 0 and not painting; only SetMode(name, 2) hides the
                // boxes.
                byName[name] = g;
                byPh[ph] = g;
                for (int i = 0; i < g.L.Length; i++)  // only after every check has passed
                    byItem[g.L[i]] = new KeyValuePair<PaintGroup, int>(g, i);
                Log(name + ": " + g.L.Length + " labels, " + g.Boxes.Count
                    + " boxes, placeholder at flow " + phFl);
                return "";
            }
            catch (Exception e)
            {
                return "register " + name + ": " + e.GetType().Name + ": " + e.Message;
            }
        }

        // ---- lifetime ------------------------------------------------------------------

        public static void Drop(string name)
        {
            PaintGroup g;
            if (!byName.TryGetValue(name, out g)) return;
            // The boxes are shown again before the entries go, so a dropped group never leaves
            // them hidden.
            SetPainting(g, false);
            byName.Remove(name);
            byPh.Remove(g.Ph);
            foreach (Label l in g.L) byItem.Remove(l);
        }

        public static void DropAll()
        {
            // The keys are copied first because Drop removes entries from byName.
            var names = new List<string>(byName.Keys);
            foreach (string n in names) Drop(n);
        }

        public static string SetMode(string name, int mode)
        {
            PaintGroup g;
            if (!byName.TryGetValue(name, out g)) return "no group " + name;
            // A failed group refuses every mode, including 0.
            if (g.Failed) return "failed: " + Error;
            if (mode != 0 && mode != 2) return "mode " + mode + " is not 0 or 2";
            g.Mode = mode;
            SetPainting(g, mode == 2);
            Log(name + ": mode " + ModeName(mode));
            return "";
        }

        public static int State(string name)
        {
            PaintGroup g;
            // -2 means no such group, -1 means failed, and anything else is the mode, 0 or 2.
            return !byName.TryGetValue(name, out g) ? -2 : (g.Failed ? -1 : g.Mode);
        }

        static string ModeName(int m)
        {
            return m == 0 ? "OFF" : "PAINT";
        }

        // ---- painting ------------------------------------------------------------------

        static readonly RectOffset NoPad = new RectOffset();

        static void SetPainting(PaintGroup g, bool on)
        {
            // Painting flips only after every box has been toggled. A throw part way through goes
            // to Fail, which shows them all.
            if (g.Painting == on) return;
            try
            {
                foreach (Widget w in g.Boxes)
                {
                    if (on) w.Hide(); else w.Show();
                }
                g.Painting = on;
            }
            catch (Exception e) { Fail(g, "boxes: " + e.Message); }
        }

        // Revert this group to the kOS labels. Permanent for the run, and never takes down
        // another group: their entries stay, so they keep painting.
        static void Fail(PaintGroup g, string why)
        {
            if (g.Failed) return;
            g.Failed = true;
            Error = g.Name + ": " + why;
            Log("FAILED " + Error + " -- kOS draws this page");
            try
            {
                // Shows every box, including any that were never hidden; a throw is dropped so the
                // group is still marked off below.
                foreach (Widget w in g.Boxes) w.Show();
            }
            catch (Exception) { }
            g.Painting = false;
            g.Mode = 0;
        }

        static void Log(string s)
        {
            UnityEngine.Debug.Log("[BratenoPaint] " + s);
        }

        // Every PAINT_LOG_S seconds, logs each painting group's mean paint time and count.
        public static void Tick()
        {
            if (byName.Count == 0) return;
            double now = UnityEngine.Time.realtimeSinceStartup;
            // logT starts at 0, so the first line comes once the realtime clock passes
            // PAINT_LOG_S.
            if (now - logT < PAINT_LOG_S) return;
            logT = now;
            foreach (PaintGroup g in byName.Values)
            {
                if (g.Failed || g.Mode == 0) continue;
                // Ticks are turned into a mean in milliseconds. At a Frequency of 10,000,000,
                // 50,000 ticks over 100 paints give 0.05 ms.
                double ms = g.PaintN <= 0 ? 0.0 : g.PaintTicks * 1000.0 / Stopwatch.Frequency / g.PaintN;
                Log(g.Name + ": " + ModeName(g.Mode)
                    + (g.PaintN <= 0 ? "" : string.Format("; paint {0:F3} ms a Repaint over {1}", ms, g.PaintN)));
                g.PaintTicks = 0;
                g.PaintN = 0;
            }
        }

        // ---- the paint -------------------------------------------------------------------

        static void Post(Label __instance)
        {
            // This fast exit keeps the postfix cheap on every kOS label while no group is
            // registered.
            if (byPh.Count == 0) return;
            try
            {
                // Only Repaint draws. GetLastRect then holds the rectangle just laid out for this
                // label.
                if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint) return;
                PaintGroup g;
                if (byPh.TryGetValue(__instance, out g)) AtPh(g, GUILayoutUtility.GetLastRect());
            }
            catch (Exception e)
            {
                PaintGroup g;
                // A failure is pinned on the placeholder's group; otherwise only the first message
                // is kept.
                if (byPh.TryGetValue(__instance, out g)) Fail(g, "postfix: " + e.GetType().Name + ": " + e.Message);
                else if (Error == "") Error = "postfix: " + e.Message;
            }
        }

        // One slot's rectangle: the style's fixed width and height where set, else the
        // measured content; placed at the slot's flow offset, inset by its box's padding or
        // its own margin, whichever is larger.
        static Rect RectOf(PaintGroup g, int i, float x0, float y0)
        {
            GUIStyle s = g.L[i].ReadOnlyStyle;
            float w = s.fixedWidth, h = s.fixedHeight;
            // A fixed size of 0 means unset in Unity, so that dimension is measured from the
            // content.
            if (w <= 0 || h <= 0)
            {
                GUIContent c = getContent(g.L[i]);
                Vector2 v = s.CalcSize(c);
                if (w <= 0) w = v.x;
                // A word-wrapped label's height depends on its width, so it is measured at the
                // width just found.
                if (h <= 0) h = s.wordWrap ? s.CalcHeight(c, w) : v.y;
            }
            RectOffset p = PadOf(g.Bx[i]);
            return new Rect(x0 + Mathf.Max(p.left, s.margin.left),
                            y0 + g.Fl[i] + Mathf.Max(p.top, s.margin.top), w, h);
        }

        static RectOffset PadOf(Widget b)
        {
            if (b == null) return NoPad;
            GUIStyle s = b.ReadOnlyStyle;
            return s != null ? s.padding : NoPad;
        }

        static void AtPh(PaintGroup g, Rect p)
        {
            if (g.Failed || !g.Painting) return;
            GUIStyle gs = g.Ph.ReadOnlyStyle;        // the placeholder's margin and its box's padding
            RectOffset pb = PadOf(g.PhBx);
            // The origin is the placeholder's rectangle minus its own inset. With the placeholder
            // at y 120 and an inset of 4, y0 is 116; a slot at flow 40 with inset 4 then lands at
            // y 160.
            float x0 = p.x - Mathf.Max(pb.left, gs.margin.left);
            float y0 = p.y - Mathf.Max(pb.top, gs.margin.top);
            long tk = Stopwatch.GetTimestamp();
            int n = g.L.Length;
            for (int i = 0; i < n; i++)
            {
                Label l = g.L[i];
                if (!l.Shown) continue;              // honour what the script has hidden
                GUI.Label(RectOf(g, i, x0, y0), getContent(l), l.ReadOnlyStyle);
            }
            // These totals build up over every Repaint until Tick logs and clears them.
            g.PaintTicks += Stopwatch.GetTimestamp() - tk;
            g.PaintN++;
        }
    }
}
