// Stand-in for kOS's GUI widgets (kOS.Suffixed.Widget): Widget, Box, Label and the window a script's
// GUI(width, height) makes, with the members the parts call (parent, style, show/hide, the texture
// loader, a box's and a label's drawing; both kept from inlining for the Harmony patches) and the
// suffixes scripts and parts use: VISIBLE, SHOW, HIDE, STYLE (WIDTH, HEIGHT, ALIGN, BG, RICHTEXT,
// MARGIN's H and V), a label's TEXT and IMAGE, a box's ADDLABEL, ADDVBOX and ADDHBOX. A shown window
// is drawn by its own component in each frame's OnGUI (Repaint), laid out by GUILayout.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using UnityEngine;

namespace kOS.Suffixed.Widget
{
    [kOS.Safe.Utilities.KOSNomenclature("Widget")]
    public abstract class Widget : Structure
    {
        readonly Box parent;
        public GUIStyle ReadOnlyStyle = new GUIStyle();
        public bool Shown { get; private set; }

        protected Widget(Box parent)
        {
            this.parent = parent;
            Shown = true;
            if (parent != null) parent.Children.Add(this);
            AddSuffix("VISIBLE", new SetSuffix<BooleanValue>(() => Shown, v => { if (v) Show(); else Hide(); }));
            AddSuffix("SHOW", new NoArgsVoidSuffix(Show));
            AddSuffix("HIDE", new NoArgsVoidSuffix(Hide));
            AddSuffix("STYLE", new Suffix<WidgetStyle>(() => new WidgetStyle(ReadOnlyStyle)));
        }

        public Box GetParent() { return parent; }
        public virtual void Show() { Shown = true; }
        public virtual void Hide() { Shown = false; }
        public virtual void DoGUI() { }

        /// <summary>kOS's texture cache, by path.</summary>
        public class CacheEntry { public Texture2D texture; }
        static readonly Dictionary<string, CacheEntry> textureCache = new Dictionary<string, CacheEntry>();

        /// <summary>kOS's texture loader: a picture on the archive (a path from its root) through the cache, its
        /// size read from the file; a blank one where no such file is, as no art ships.</summary>
        public static Texture2D GetTexture(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            CacheEntry e;
            if (!textureCache.TryGetValue(path, out e))
            {
                var t = new Texture2D(2, 2) { name = path };
                string f = Path.Combine(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, path);
                if (File.Exists(f)) t.LoadImage(File.ReadAllBytes(f));
                textureCache[path] = e = new CacheEntry { texture = t };
            }
            return e.texture;
        }
    }

    /// <summary>A widget's style as a script sees it; the suffixes write the widget's own GUIStyle.</summary>
    [kOS.Safe.Utilities.KOSNomenclature("Style")]
    public class WidgetStyle : Structure
    {
        static readonly string[] aligns = { "LEFT", "CENTER", "RIGHT" };

        public WidgetStyle(GUIStyle s)
        {
            AddSuffix("WIDTH", new SetSuffix<ScalarValue>(() => s.fixedWidth, v => s.fixedWidth = (float)v));
            AddSuffix("HEIGHT", new SetSuffix<ScalarValue>(() => s.fixedHeight, v => s.fixedHeight = (float)v));
            AddSuffix("ALIGN", new SetSuffix<StringValue>(() => aligns[(int)s.alignment], v =>
            {
                int i = System.Array.IndexOf(aligns, v.ToUpper());
                if (i < 0) throw new KOSException("ALIGN is LEFT, CENTER or RIGHT, not " + v);
                s.alignment = (TextAnchor)i;
            }));
            AddSuffix("BG", new SetSuffix<StringValue>(() => s.normal.background == null ? "" : s.normal.background.name,
                v => s.normal.background = Widget.GetTexture(v)));
            AddSuffix("RICHTEXT", new SetSuffix<BooleanValue>(() => s.richText, v => s.richText = v));
            AddSuffix("MARGIN", new Suffix<StyleMargin>(() => new StyleMargin(s.margin)));
        }
    }

    /// <summary>A style's margin: H the left one, V the top one (the offset the widget is laid out at).</summary>
    [kOS.Safe.Utilities.KOSNomenclature("RectOffset")]
    public class StyleMargin : Structure
    {
        public StyleMargin(RectOffset r)
        {
            AddSuffix("H", new SetSuffix<ScalarValue>(() => r.left, v => r.left = (int)System.Math.Round(v.GetDoubleValue())));
            AddSuffix("V", new SetSuffix<ScalarValue>(() => r.top, v => r.top = (int)System.Math.Round(v.GetDoubleValue())));
        }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Box")]
    public class Box : Widget
    {
        public readonly List<Widget> Children = new List<Widget>();
        readonly bool across;   // its widgets laid out across (ADDHBOX), else down

        public Box(Box parent) : this(parent, false) { }
        public Box(Box parent, bool across) : base(parent)
        {
            this.across = across;
            AddSuffix("ADDLABEL", new OneArgsSuffix<Label, StringValue>(t => new Label(this, t)));
            AddSuffix("ADDVBOX", new Suffix<Box>(() => new Box(this, false)));
            AddSuffix("ADDHBOX", new Suffix<Box>(() => new Box(this, true)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoGUI()
        {
            if (!Shown) return;
            if (across) GUILayout.BeginHorizontal(ReadOnlyStyle); else GUILayout.BeginVertical(ReadOnlyStyle);
            foreach (var c in Children) c.DoGUI();
            if (across) GUILayout.EndHorizontal(); else GUILayout.EndVertical();
        }
    }

    /// <summary>The window of a script's GUI(width, height): a box at the top of its tree, hidden until shown,
    /// drawn by its own component.</summary>
    [kOS.Safe.Utilities.KOSNomenclature("GUI")]
    public class Window : Box
    {
        public Rect Where;

        public Window(float width, float height) : base(null)
        {
            Where = new Rect(0, 0, width, height);
            ReadOnlyStyle.fixedWidth = width;
            ReadOnlyStyle.fixedHeight = height;
            Hide();
            new GameObject("kOS GUI").AddComponent<WindowGui>().Window = this;
        }
    }

    /// <summary>Draws its window while shown, on each Repaint: the window's box laid out at its place.</summary>
    public class WindowGui : MonoBehaviour
    {
        public Window Window;

        void OnGUI()
        {
            if (Window == null || !Window.Shown || Event.current == null || Event.current.type != EventType.Repaint) return;
            GUILayout.BeginArea(Window.Where);
            try { Window.DoGUI(); }
            finally { GUILayout.EndArea(); }
        }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Label")]
    public class Label : Widget
    {
        readonly GUIContent content = new GUIContent();

        public Label(Box parent, string text) : base(parent)
        {
            content.text = text ?? "";
            AddSuffix("TEXT", new SetSuffix<StringValue>(() => Text, v => Text = v));
            AddSuffix("IMAGE", new SetSuffix<StringValue>(() => content.image == null ? "" : content.image.name,
                v => content.image = GetTexture(v)));
        }

        public string Text { get { return content.text; } set { content.text = value ?? ""; } }
        protected GUIContent content_visible { get { return content; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoGUI()
        {
            if (Shown) GUILayout.Label(content_visible, ReadOnlyStyle);
        }
    }
}
