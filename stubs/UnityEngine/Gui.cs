// Stand-in for Unity's immediate-mode GUI: GUI, GUIStyle, GUIContent, RectOffset, Event,
// GUILayoutUtility, textures and key codes, GUI.matrix (the transform GUI calls are drawn under). Nothing is drawn; calls keep what they are given.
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

    public class GUIStyle
    {
        public float fixedWidth, fixedHeight;
        public bool wordWrap;
        public RectOffset margin = new RectOffset(), padding = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o) { fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight; wordWrap = o.wordWrap; margin = o.margin; padding = o.padding; }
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
        /// <summary>What each Label call drew, for the host to read.</summary>
        public static int LabelCount;
        public static void Label(Rect r, GUIContent c, GUIStyle s) { LabelCount++; }
        public static void Label(Rect r, string t) { LabelCount++; }
        public static void DrawTexture(Rect r, Texture t) { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() { return new Rect(0, 0, 1, 1); }
    }
}
