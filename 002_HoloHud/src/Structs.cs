using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using UnityEngine;

namespace HoloHud
{
    // A sprite record: a LIST of 8 holding the path, size, anchor and the
    // L, T, R, B box.
    public class HRec
    {
        public Structure Path;
        public double Size, Ax, Ay, L, T, R, B;

        public HRec(Structure s)
        {
            ListValue l = s as ListValue;
            // Items past the eighth are ignored. A non-finite or non-number item in positions 1 to
            // 7 throws through Hm.D.
            if (l == null || l.Count < 8) throw new Exception("a sprite record is not a LIST of 8");
            Path = l[0]; Size = Hm.D(l[1]); Ax = Hm.D(l[2]); Ay = Hm.D(l[3]);
            L = Hm.D(l[4]); T = Hm.D(l[5]); R = Hm.D(l[6]); B = Hm.D(l[7]);
        }
    }

    // A slot: a LIST of at least 6 whose first two items are W and FLOW.
    public class HSlot
    {
        public ListValue L;
        public Structure W;
        public double Flow;

        public HSlot(Structure s)
        {
            L = s as ListValue;
            // At least 6 items are required, though only the first two are read here. L keeps the
            // whole list.
            if (L == null || L.Count < 6) throw new Exception("a slot is not a LIST");
            W = L[0]; Flow = Hm.D(L[1]);
        }
    }

    public class HudOps
    {
        public List<Structure> Img = new List<Structure>(), Size = new List<Structure>(),
            Mar = new List<Structure>(), Txt = new List<Structure>();

        /// <summary>
        /// Entries per op are 2 for Img, Size and Txt and 3 for Mar. For example, 4 Img plus 3 Mar
        /// entries gives 3. Integer division drops a partial trailing group.
        /// </summary>
        public int N { get { return Img.Count / 2 + Size.Count / 2 + Mar.Count / 3 + Txt.Count / 2; } }

        public ListValue ToKos()
        {
            // The order is Img, Size, Mar, Txt, and readers of this list depend on that position.
            ListValue l = new ListValue();
            l.Add(new ListValue(Img));
            l.Add(new ListValue(Size));
            l.Add(new ListValue(Mar));
            l.Add(new ListValue(Txt));
            return l;
        }
    }
}
