using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using kOS.Safe.Encapsulation;
using kOS.Suffixed.Widget;
using UnityEngine;

namespace TelviRia
{
    public static class HudWin
    {
        public const double LOG_S = 5.0;
        public const int    DEPTH = 1;
        static List<HwSlot> slots = new List<HwSlot>();
        /// <summary>
        /// Keyed by object identity, not by Equals, so two labels that compare equal still get
        /// separate slots.
        /// </summary>
        static readonly Dictionary<object, HwSlot> byLabel = new Dictionary<object, HwSlot>(new RefEq());
        /// <summary>
        /// Caches failed loads as null too, so a path reaches kOS's loader at most once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static Widget win;
        static bool winShown;
        static string clr = "";
        static float winX;
        static float winY;
        static bool want = true;
        static int mode;              // 0: OFF, 2: the mod draws the window
        static bool registered;   // the layout came from kOS
        static bool failed;       // a draw or sync error was seen; fall back to kOS drawing
        public static string Error = "";  // loud, and kept
        static double logT;
        static Func<string, Texture2D> getTex;  // kOS's own texture loader; null if this kOS lacks it
        static long drawTicks;    // time spent drawing, since the last log
        static long drawN;

        // Drawing needs a registered layout, no failure, the window wanted
        // and mode 2.
        static bool Drawing
        {
            get
            {
                return registered && !failed && want && mode == 2;
            }
        }

        static void Log(string s) { UnityEngine.Debug.Log("[BratenoHudWin] " + s); }

        // Register(window, x, y, blank, shown, labels, fls): the layout, read
        // from kOS. `labels` are the window's kOS labels, in kOS's order;
        // `fls` is the vertical offset for each. Called again to resync.
        // Returns "" or the error.
        public static string Register(Widget window, double x, double y, string blank, bool shown, List<Label> labels, List<int> fls)
        {
            try
            {
                if (getTex == null)
                {
                    // Looked up once by reflection. A method with another signature makes
                    // CreateDelegate throw, which comes back as an HWREG error.
                    var m = typeof(Widget).GetMethod("GetTexture",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (m == null) return "kOS Widget has no GetTexture";
                    getTex = (Func<string, Texture2D>)Delegate.CreateDelegate(typeof(Func<string, Texture2D>), m);
                }
                // Every label is checked before any state changes, so an early error return leaves
                // the previous registration whole.
                var found = new List<HwSlot>(labels.Count);
                var seen = new HashSet<object>(new RefEq());
                for (int i = 0; i < labels.Count; i++)
                {
                    var l = labels[i];
                    if (l == null) return "slot " + i + " is not a label";
                    if (!seen.Add(l)) return "slot " + i + " is listed twice";
                    HwSlot s;
                    // A resync reuses the existing slot, so images, text, sizes and offsets
                    // already set survive it.
                    if (!byLabel.TryGetValue(l, out s)) s = new HwSlot { L = l };
                    // fls must have an entry for every label; a shorter list throws and is
                    // reported as HWREG.
                    s.Fl = fls[i];
                    var p = l.GetParent();
                    // The parent's padding becomes the minimum offset in RectOf.
                    var pad = (p == null || p.ReadOnlyStyle == null) ? null : p.ReadOnlyStyle.padding;
                    s.BpL = pad == null ? 0 : pad.left;
                    s.BpT = pad == null ? 0 : pad.top;
                    found.Add(s);
                }
                byLabel.Clear();
                foreach (var s in found) byLabel[s.L] = s;
                slots = found;
                win = window;
                winX = (float)x;
                winY = (float)y;
                clr = (blank == null) ? "" : blank;
                if (!registered)
                {
                    // First time. A resync must not change whether the
                    // window is wanted.
                    want = shown;
                    winShown = shown;
                }
                registered = true;
                // A successful Register is the only way to clear a failure.
                failed = false;
                Error = "";
                Log("registered " + slots.Count + " slots, window at (" + winX + ", " + winY + ")");
                return "";
            }
            catch (Exception e) { return "HWREG: " + e.GetType().Name + ": " + e.Message; }
        }

        // Drop the mod (the window is going away).
        public static void Drop()
        {
            if (!registered) return;
            mode = 0;
            registered = false;
            slots = new List<HwSlot>();
            byLabel.Clear();
            win = null;
        }

        // The slot a label came from, by the object it is.
        static HwSlot Slot(Structure l)
        {
            HwSlot s;
            if (!byLabel.TryGetValue(l, out s))
                throw new Exception("a label that is not a registered slot");
            return s;
        }

        static bool Eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // Draw(rr): the machine's changes for this frame. On any error the
        // mod fails, falls back to kOS drawing and hands the error back,
        // tagged.
        public static string Draw(ListValue rr)
        {
            if (!registered) return "error HWDRAW: not registered";
            if (failed) return "error HWDRAW: failed: " + Error;
            try
            {
                // images and sizes first, so text wraps at the width it ends at
                var imgs = (ListValue)rr[0];
                // Pairs of (label, path); an unpaired last element is ignored.
                for (int i = 0; i + 1 < imgs.Count; i += 2)
                {
                    var s = Slot(imgs[i]);
                    var p = imgs[i + 1].ToString();
                    s.Kind = 1;   // image
                    s.Path = p;
                    // Matched ignoring case.
                    if (Eq(p, clr))
                    {
                        // the path that means hidden. It never reaches
                        // kOS's loader.
                        s.Tex = null;
                        s.Shown = false;
                        s.C.image = null;
                    }
                    else
                    {
                        // May be null. The slot still counts as shown, but OnGui skips an image
                        // without a texture.
                        s.Tex = Tex(p);
                        s.Shown = true;
                        s.C.image = s.Tex;
                        s.C.text = "";   // a label draws text or an image, not both
                    }
                }

                var sizes = (ListValue)rr[1];
                for (int i = 0; i + 1 < sizes.Count; i += 2)
                    Slot(sizes[i]).Size = ((ScalarValue)sizes[i + 1]).GetDoubleValue();

                var offs = (ListValue)rr[2];
                // Triples of (label, H, V).
                for (int i = 0; i + 2 < offs.Count; i += 3)
                {
                    var s = Slot(offs[i]);
                    // Rounded to whole pixels with banker's rounding: 2.5 gives 2, 3.5 gives 4.
                    s.H = Math.Round(((ScalarValue)offs[i + 1]).GetDoubleValue());
                    s.V = Math.Round(((ScalarValue)offs[i + 2]).GetDoubleValue());
                }

                var txts = (ListValue)rr[3];
                for (int i = 0; i + 1 < txts.Count; i += 2)
                {
                    var s = Slot(txts[i]);
                    var t = txts[i + 1].ToString();
                    s.Kind = 2;   // text
                    s.Text = t;
                    // Empty text hides the label.
                    s.Shown = t.Length != 0;
                    s.C.image = null;
                    s.C.text = t;
                }

                // When the mod is not drawing, kOS draws, so its widgets get
                // the changes too.
                if (mode != 2) WApply.Hud(rr, clr);
                return "";
            }
            catch (Exception e)
            {
                var msg = "HWDRAW: " + e.GetType().Name + ": " + e.Message;
                // FailNow pushes the shadow to kOS and shows the kOS window.
                FailNow(msg);
                return "error " + msg;
            }
        }

        // the named picture, loaded by kOS's own loader through its cache; a
        // path kOS cannot find loads as null and the label stays empty
        static Texture2D Tex(string path)
        {
            Texture2D t;
            if (tex.TryGetValue(path, out t)) return t;
            t = getTex(path);
            // A texture under 2 pixels wide counts as missing.
            if (t == null || t.width < 2)
            {
                // Logged once per path.
                if (missing.Add(path)) Log("texture missing: " + path);
                t = null;
            }
            tex[path] = t;
            return t;
        }

        // Redraw the kOS widgets from the mod's shadow, so the window kOS
        // draws is complete when the mod stops drawing.
        public static string Sync()
        {
            try
            {
                var imgs = new List<Structure>();
                var sizes = new List<Structure>();
                var offs = new List<Structure>();
                var txts = new List<Structure>();
                foreach (var s in slots)
                {
                    // Kind 0 is a slot Draw never touched; kOS keeps its own state for it.
                    if (s.Kind == 0) continue;
                    if (s.Kind == 1)
                    {
                        imgs.Add(s.L); imgs.Add(new StringValue(s.Path));
                        // Sizes go only with images; a text slot's size comes from its style.
                        sizes.Add(s.L); sizes.Add(ScalarValue.Create(s.Size));
                    }
                    offs.Add(s.L); offs.Add(ScalarValue.Create(s.H));
                    offs.Add(ScalarValue.Create(s.V));
                    if (s.Kind == 2)
                    {
                        txts.Add(s.L); txts.Add(new StringValue(s.Text));
                    }
                }
                // The same four-list layout Draw takes: images, sizes, offsets, texts.
                var batch = new ListValue();
                batch.Add(new ListValue(imgs));
                batch.Add(new ListValue(sizes));
                batch.Add(new ListValue(offs));
                batch.Add(new ListValue(txts));
                WApply.Hud(batch, clr);
                return "";
            }
            catch (Exception e) { return "sync: " + e.GetType().Name + ": " + e.Message; }
        }

        // SetMode(m): 0 (OFF) or 2 (the mod draws); anything else is an error.
        public static string SetMode(int m)
        {
            if (!registered) return "not registered";
            if (failed) return "failed: " + Error;
            if (m != 0 && m != 2)
                return "mode " + m + " is not 0 or 2";
            // Only leaving mode 2 needs a sync; a failed sync fails the mod, and FailNow sets mode
            // 0.
            if (mode == 2 && m != 2)
            {
                // Leaving the mod. Put the kOS widgets back to exactly what
                // the mod drew.
                string e = Sync();
                if (e != "") { FailNow(e); return e; }
            }
            mode = m;
            // Runs after mode changes, so Drawing sees the new mode.
            ApplyWin();
            Log("mode " + ModeName(m));
            return "";
        }

        private static string ModeName(int m)
        {
            // Only 0 and 2 get past SetMode, so anything but 0 is WIN.
            return m != 0 ? "WIN" : "OFF";
        }

        // HUD.WIN: want the window at all.
        public static void SetWant(bool on)
        {
            want = on;
            ApplyWin();
        }

        // State(): -2 not registered, -1 failed (kOS drawing), else the mode
        public static int State()
        {
            if (!registered) return -2;        // -2: not registered
            if (failed) return -1;       // -1: failed, kOS drawing
            return mode;
        }

        // The window is shown exactly when the widgets will not draw it.
        static void ApplyWin()
        {
            if (win == null) return;
            // With the window wanted, mode 2 hides the kOS window and mode 0 shows it.
            bool show = want && !Drawing;
            // Show or Hide is called only when the state changes.
            if (show == winShown) return;
            try
            {
                if (show) win.Show(); else win.Hide();
                winShown = show;
            }
            catch (Exception e) { FailNow("window: " + e.Message); }
        }

        // Every later call reports the first error.
        static void FailNow(string why)
        {
            // The first error is the one kept.
            if (failed) return;
            failed = true;
            Error = why;
            Log("FAILED " + why + " -- kOS draws the HUD");
            // Sync errors are ignored here; the mod has already failed.
            try { Sync(); } catch (Exception) { }
            mode = 0;
            try
            {
                if (win != null)
                {
                    win.Show();
                    winShown = true;
                }
            }
            catch (Exception) { }
        }

        static Rect RectOf(HwSlot s, GUIStyle st)
        {
            float w, h;
            // Text takes the style's fixed size; an image is a square of Size.
            if (s.Kind == 2) { w = st.fixedWidth; h = st.fixedHeight; }
            else { w = h = (float)s.Size; }
            // The offset is never less than the parent's padding: padding 4 with H 2 puts x at
            // winX + 4, and H 10 puts it at winX + 10.
            return new Rect(winX + Mathf.Max(s.BpL, (float)s.H),
                            winY + s.Fl + Mathf.Max(s.BpT, (float)s.V), w, h);
        }

        // Called every frame, from Unity's OnGUI.
        public static void OnGui()
        {
            if (!registered || failed) return;
            var e = Event.current;
            // Only Repaint draws, so layout and input events do nothing and each frame is timed
            // once.
            if (e == null || e.type != EventType.Repaint) return;
            if (!Drawing) return;
            try
            {
                GUI.depth = DEPTH;
                long t0 = Stopwatch.GetTimestamp();
                for (int i = 0; i < slots.Count; i++)
                {
                    var s = slots[i];
                    if (!s.Shown) continue;
                    // A missing texture draws nothing rather than an empty label.
                    if (s.Kind == 1 && s.Tex == null) continue;
                    var st = s.L.ReadOnlyStyle;
                    if (st == null) continue;
                    GUI.Label(RectOf(s, st), s.C, st);
                }
                drawTicks += Stopwatch.GetTimestamp() - t0;
                drawN++;
            }
            catch (Exception e2)
            {
                FailNow("OnGUI: " + e2.GetType().Name + ": " + e2.Message);
            }
        }

        // Called every frame, for the measurements. Logs at most every five
        // seconds.
        public static void Tick()
        {
            if (!registered || failed) return;
            double now = UnityEngine.Time.realtimeSinceStartup;
            if (now - logT < LOG_S) return;
            logT = now;
            if (mode == 0) return;
            string s = "mode " + ModeName(mode);
            if (drawN > 0)
                s += string.Format("; draw {0:F3} ms a Repaint over {1}",
                    drawTicks * 1000.0 / Stopwatch.Frequency / drawN, drawN);
            Log(s);
            drawTicks = 0;
            drawN = 0;
        }
    }

    /// <summary>
    /// With `once` false, a new instance is created every time the flight scene loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class HudWinGui : MonoBehaviour
    {
        /// <summary>
        /// Exceptions are swallowed so the add-on never breaks the frame; HudWin records its own
        /// errors.
        /// </summary>
        void Update() { try { HudWin.Tick(); } catch (Exception) { } }
        void OnGUI()  { try { HudWin.OnGui(); } catch (Exception) { } }
        /// <summary>
        /// Leaving the flight scene drops the registration.
        /// </summary>
        void OnDestroy() { try { HudWin.Drop(); } catch (Exception) { } }
    }
}
