using kOS.Suffixed.Widget;
using UnityEngine;

namespace TelviRia
{
    // One slot of the HUD window: a kOS label and what the mod draws in its place.
    public class HwSlot
    {
        public Label L;                  // the kOS label, the slot's key
        public int Fl;                   // its vertical flow offset
        public int BpL, BpT;             // the parent box's padding, left and top
        public int Kind;                 // 0 untouched, 1 image, 2 text
        public string Path = "";         // the image's path (Kind 1)
        public string Text = "";         // the text (Kind 2)
        public Texture2D Tex;            // the loaded image, or null
        public bool Shown;
        public GUIContent C = new GUIContent();   // what GUI.Label draws
        public double Size, H, V;        // image size; horizontal and vertical offsets
    }
}
