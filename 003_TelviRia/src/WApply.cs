using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using UnityEngine;

namespace TelviRia
{
    // Text, image and style updates for HUD widgets, pushed from kOS
    // either as (widget, kind, value) triples (Ops) or as the four-list
    // frame push (Hud). ShowHook, when set, is told whether each touched
    // widget should be shown; with Hide off every widget is shown.
    public static class WApply
    {
        public static Action<Structure, bool> ShowHook;  // (body, show)
        public static bool Hide;
        public static int N;                             // pushes applied
        public static string Blank = "";                 // a cleared image

        private static bool Eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // Texts that count as a cleared body.
        private static bool BlankText(string s)
        {
            return Eq(s, "") || Eq(s, " ") || s.Length == 0 || Eq(s, "!S");
        }

        private static void Vis(Structure w, int c, Structure x)
        {
            var h = ShowHook;
            if (h == null) return;
            if (!Hide) { h(w, true); return; }
            var s = x.ToString();
            h(w, c == 1 ? !Eq(s, Blank) : !BlankText(s));
        }
        private static Structure Sty(Structure w)
        {
            var st = w.GetSuffix("STYLE", false).Value;
            return st;
        }

        // Kinds: 0 TEXT, 1 IMAGE, 2 WIDTH, 3 HEIGHT, 4 MARGIN H,
        // 5 MARGIN V, 6 ALIGN, anything else BG.
        public static void Ops(List<Structure> ops, bool vis)
        {
            for (int j = 0; j + 2 < ops.Count; N++, j += 3)
            {
                var w = ops[j];
                int k = (int)((ScalarValue)ops[j + 1]).GetDoubleValue();
                var v = ops[j + 2];
                switch (k)
                {
                case 0: w.SetSuffix("TEXT", v); if (vis) Vis(w, 0, v); break;
                case 1: w.SetSuffix("IMAGE", v); if (vis) Vis(w, 1, v); break;
                case 2: Sty(w).SetSuffix("WIDTH", v); break;
                case 3: Sty(w).SetSuffix("HEIGHT", v); break;
                case 4: Sty(w).GetSuffix("MARGIN", false).Value.SetSuffix("H", v); break;
                case 5: Sty(w).GetSuffix("MARGIN", false).Value.SetSuffix("V", v); break;
                case 6: Sty(w).SetSuffix("ALIGN", v); break;
                default: Sty(w).SetSuffix("BG", v); break;
                }
            }
        }

        // The frame push as four lists:
        // [0] (widget, image) pairs
        // [1] (widget, size) pairs, the size set as WIDTH and HEIGHT
        // [2] (widget, h, v) margin triples
        // [3] (widget, text) pairs
        // An image equal to clr, or an empty text, hides the widget.
        public static void Hud(ListValue rr, string clr)
        {
            var h = ShowHook;
            ListValue x;
            x = (ListValue)rr[0];
            for (int j = 0; j + 1 < x.Count; j += 2)
            {
                x[j].SetSuffix("IMAGE", x[j + 1]);
                if (h != null) h(x[j], !Eq(x[j + 1].ToString(), clr));
                N++;
            }
            x = (ListValue)rr[1];
            for (int j = 0; j + 1 < x.Count; j += 2)
            {
                var s = Sty(x[j]);
                s.SetSuffix("WIDTH", x[j + 1]);
                s.SetSuffix("HEIGHT", x[j + 1]);
                N++;
            }
            x = (ListValue)rr[2];
            for (int j = 0; j + 2 < x.Count; j += 3)
            {
                var m = Sty(x[j]).GetSuffix("MARGIN", false).Value;
                m.SetSuffix("H", x[j + 1]);
                m.SetSuffix("V", x[j + 2]);
                N++;
            }
            x = (ListValue)rr[3];
            for (int j = 0; j + 1 < x.Count; j += 2)
            {
                x[j].SetSuffix("TEXT", x[j + 1]);
                if (h != null) h(x[j], x[j + 1].ToString().Length != 0);
                N++;
            }
        }
    }
}
