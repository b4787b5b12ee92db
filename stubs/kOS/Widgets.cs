// Stand-in for kOS's GUI widgets (kOS.Suffixed.Widget): Widget, Box and Label, with the members
// the parts call (parent, style, show/hide, the texture loader, a box's and a label's drawing; both
// kept from inlining for the Harmony patches).
using System.Runtime.CompilerServices;
using kOS.Safe.Encapsulation;
using UnityEngine;

namespace kOS.Suffixed.Widget
{
    [kOS.Safe.Utilities.KOSNomenclature("Widget")]
    public abstract class Widget : Structure
    {
        readonly Box parent;
        public GUIStyle ReadOnlyStyle = new GUIStyle();
        public bool Shown { get; private set; }

        protected Widget(Box parent) { this.parent = parent; Shown = true; if (parent != null) parent.Children.Add(this); }

        public Box GetParent() { return parent; }
        public virtual void Show() { Shown = true; }
        public virtual void Hide() { Shown = false; }
        public virtual void DoGUI() { }

        /// <summary>kOS's texture cache, by path.</summary>
        public class CacheEntry { public Texture2D texture; }
        static readonly System.Collections.Generic.Dictionary<string, CacheEntry> textureCache = new System.Collections.Generic.Dictionary<string, CacheEntry>();

        /// <summary>kOS's texture loader: a picture from the archive through the cache; a blank one, as no art ships.</summary>
        public static Texture2D GetTexture(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            CacheEntry e;
            if (!textureCache.TryGetValue(path, out e)) textureCache[path] = e = new CacheEntry { texture = new Texture2D(2, 2) { name = path } };
            return e.texture;
        }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Box")]
    public class Box : Widget
    {
        public readonly System.Collections.Generic.List<Widget> Children = new System.Collections.Generic.List<Widget>();
        public Box(Box parent) : base(parent) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoGUI() { if (!Shown) return; foreach (var c in Children) c.DoGUI(); }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Label")]
    public class Label : Widget
    {
        readonly GUIContent content = new GUIContent();
        public Label(Box parent, string text) : base(parent) { content.text = text ?? ""; }
        public string Text { get { return content.text; } set { content.text = value ?? ""; } }
        protected GUIContent content_visible { get { return content; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoGUI()
        {
            if (Shown) GUI.Label(GUILayoutUtility.GetLastRect(), content_visible, ReadOnlyStyle);
        }
    }
}
