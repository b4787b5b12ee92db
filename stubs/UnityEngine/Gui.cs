// Stand-in for Unity's immediate-mode GUI: GUI, GUIStyle, GUIContent, RectOffset, Event,
// GUILayout (one pass: groups stacked down or across, each item placed after the last),
// GUILayoutUtility, textures and key codes, GUI.matrix (the transform GUI calls are drawn under).
// Nothing is drawn: each label and texture drawn is counted and kept with its rectangle and matrix.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int w, int h) { width = w; height = h; }
        public static readonly Texture2D whiteTexture = new Texture2D(4, 4) { name = "white" };
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public GUIContent() { }
        public GUIContent(string t) { text = t ?? ""; }
    }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2 }

    public class GUIStyleState
    {
        public Texture2D background;
    }

    public class GUIStyle
    {
        public float fixedWidth, fixedHeight;
        public bool wordWrap, richText;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset margin = new RectOffset(), padding = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight; wordWrap = o.wordWrap; margin = o.margin; padding = o.padding;
            richText = o.richText; alignment = o.alignment; normal = o.normal;
        }
        // no font here: a character is 8 by 16 pixels
        public Vector2 CalcSize(GUIContent c) { return c == null ? Vector2.zero : c.image != null ? new Vector2(c.image.width, c.image.height) : new Vector2(8 * c.text.Length, 16); }
        public float CalcHeight(GUIContent c, float width) { if (c == null || width <= 0) return 16; return 16 * Mathf.Max(1, Mathf.Ceil(8 * c.text.Length / width)); }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public class Event
    {
        public EventType type;
        /// <summary>The event OnGUI is handling; the host's frame driver sets Repaint.</summary>
        public static Event current;
    }

    public static class GUI
    {
        public static int depth;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        /// <summary>One label or texture drawn: where, what, and under which matrix.</summary>
        public struct Mark { public Rect rect; public string text; public Texture image; public Matrix4x4 matrix; }
        /// <summary>What the Label and DrawTexture calls drew, for the host to read: counts, and this frame's
        /// marks (the frame driver clears them before OnGUI).</summary>
        public static int LabelCount, TextureCount;
        public static readonly List<Mark> Drawn = new List<Mark>();
        public static void Label(Rect r, GUIContent c, GUIStyle s) { LabelCount++; Drawn.Add(new Mark { rect = r, text = c.text, image = c.image, matrix = matrix }); }
        public static void Label(Rect r, string t) { LabelCount++; Drawn.Add(new Mark { rect = r, text = t, matrix = matrix }); }
        public static void DrawTexture(Rect r, Texture t) { TextureCount++; Drawn.Add(new Mark { rect = r, image = t, matrix = matrix }); }
    }

    /// <summary>Automatic layout in one pass: an area, groups stacked down (vertical) or across, and labels,
    /// each placed after the one before, inset by its margin or the group's padding, whichever is larger.</summary>
    public static class GUILayout
    {
        class Group { public float x, y, w, h; public bool across, area; public GUIStyle style; public int n; }
        static readonly Stack<Group> groups = new Stack<Group>();
        internal static Rect last;

        // where the open group's next item starts: the first one inset by the padding or its margin,
        // whichever is larger, a later one by its margin after the one before
        static Vector2 Next(Group g, RectOffset m)
        {
            var p = g.style.padding;
            float l = g.across && g.n > 0 ? g.w + m.left : Mathf.Max(p.left, m.left);
            float t = !g.across && g.n > 0 ? g.h + m.top : Mathf.Max(p.top, m.top);
            return new Vector2(g.x + l, g.y + t);
        }

        // a rectangle of w by h for the next item of the open group; the group grows by it
        static Rect Place(float w, float h, RectOffset m)
        {
            var g = groups.Peek();
            var at = Next(g, m);
            var r = new Rect(at.x, at.y, w, h);
            g.w = Mathf.Max(g.w, at.x - g.x + w + m.right);
            g.h = Mathf.Max(g.h, at.y - g.y + h + m.bottom);
            g.n++;
            return last = r;
        }

        public static void BeginArea(Rect r) { groups.Push(new Group { x = r.x, y = r.y, area = true, style = new GUIStyle() }); }
        /// <summary>Closes the area and any group a throw left open in it.</summary>
        public static void EndArea() { while (groups.Count > 0 && !groups.Pop().area) { } }
        public static void BeginVertical(GUIStyle s) { Begin(s, false); }
        public static void BeginHorizontal(GUIStyle s) { Begin(s, true); }
        public static void EndVertical() { End(); }
        public static void EndHorizontal() { End(); }

        static void Begin(GUIStyle s, bool across)
        {
            var at = Next(groups.Peek(), s.margin);
            groups.Push(new Group { x = at.x, y = at.y, across = across, style = s });
        }

        static void End()
        {
            var g = groups.Pop();
            var p = g.style.padding;
            float w = g.style.fixedWidth > 0 ? g.style.fixedWidth : g.w + p.right, h = g.style.fixedHeight > 0 ? g.style.fixedHeight : g.h + p.bottom;
            Place(w, h, g.style.margin);
        }

        public static void Label(GUIContent c, GUIStyle s)
        {
            float w = s.fixedWidth, h = s.fixedHeight;
            if (w <= 0) w = s.CalcSize(c).x;
            if (h <= 0) h = s.wordWrap ? s.CalcHeight(c, w) : s.CalcSize(c).y;
            GUI.Label(Place(w, h, s.margin), c, s);
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>The rectangle GUILayout gave the last item (label or group).</summary>
        public static Rect GetLastRect() { return GUILayout.last; }
    }
}
