/*
 * Turns one frame's flight state into a flat list of display ops, re-sending only what differs
 * from what each slot already shows. Draw reloads the constants, picks a zoom from the target
 * distance and places the target-relative pieces: rings, runway, HAC marker, airports and
 * predicted-track dots. It then queues every label and places them together in LbRun, and writes
 * the navigation texts and the bars last. Each slot is a list that remembers its last name,
 * position, alignment and width, so Put, Text and Off emit ops only on a change. Placed boxes
 * gather in lbOb so that later labels avoid earlier marks, and label choices and the ring key
 * persist through E between frames.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    // The screen pass: given the frame's state it decides every glyph and
    // its position on the field, and emits the op list: [writer, code, value]
    // triplets. Everything visual is a sprite or a text block; a slot with
    // nothing to show is blanked.
    public class EdCalc
    {
        /// <summary>
        /// Source of the named values and persistent state (Raw, G, S) and of slot list access (L,
        /// LS).
        /// </summary>
        public TdEnv E;
        public const int OP_TEXT = 0;
        public const int OP_IMAGE = 1;
        public const int OP_WIDTH = 2;
        public const int OP_HEIGHT = 3;
        public const int OP_MH = 4;
        public const int OP_MV = 5;
        public const int OP_ALIGN = 6;
        /// <summary>
        /// Output of the last Draw, three entries per op: the writer, an OP_* code, then the value.
        /// </summary>
        public List<Structure> Ops = new List<Structure>();
        private double ED_IMG_DY, ED_TXT_DY, ED_VT, ED_PRED_STEPS, ED_ALT_N,
            TG_D2R, ED_FIT_IN, ED_LB_CW, ED_MERGE_PX, ED_MERGE_N, ED_RG_DA,
            ED_RG_TRY, ED_LB_HYS, ED_PRED_AOA_MIN, ED_PRED_TURN;
        private ListValue ED_LB_RW, ED_LB_AL;
        private ListValue edPr;
        private Lexicon edGeo, edSpr, edS, edTmB;
        private ListValue edRgB, edRg, edAl;
        private Structure edBlank;
        private double bodyR;
        private bool lbHold;
        /// <summary>
        /// The DB bug's apex x, apex y and the tangent of its half-angle, which LbOne reads to keep
        /// labels off its two lines.
        /// </summary>
        private double[] lbDb = new double[3];
        /// <summary>
        /// Boxes already drawn this frame as {left, right, top, bottom}; a fifth element marks a
        /// predicted-track dot, which LbOne ignores during its hold pass.
        /// </summary>
        private readonly List<double[]> lbOb = new List<double[]>();
        /// <summary>
        /// Label memory: lbOld holds the candidate id each label key used last frame, and lbNw
        /// collects this frame's choices for saving.
        /// </summary>
        private Lexicon lbOld = new Lexicon();
        private Lexicon lbNw = new Lexicon();
        /// <summary>
        /// Parallel label queues, one entry per row: slot, text, candidates and memory key, filled
        /// by LbAdd and consumed by LbRun.
        /// </summary>
        private readonly List<ListValue> rqSl = new List<ListValue>();
        private readonly List<string> rqS = new List<string>();
        private readonly List<List<double[]>> rqC = new List<List<double[]>>();
        private readonly List<string> rqK = new List<string>();

        public EdCalc(TdEnv e) { E = e; }
        /// <summary>
        /// Reads a named root value as a double; Load uses it for every scalar constant.
        /// </summary>
        private double GD(string n) { return Tdm.D(E.Raw(n)); }
        private static Lexicon Lx(Structure s)
        {
            var x = s as Lexicon;
            if (x == null) throw new Exception("not a LEXICON");
            return x;
        }
        private static ListValue Ls(Structure s)
        {
            var x = s as ListValue;
            if (x == null) throw new Exception("not a LIST");
            return x;
        }
        /// <summary>
        /// Lookup that throws on a missing key, so absent configuration fails loudly instead of
        /// yielding null.
        /// </summary>
        private static Structure K(Lexicon x, string k)
        {
            var key = new StringValue(k);
            if (!x.ContainsKey(key)) throw new Exception("no key " + k);
            return x[key];
        }
        private static bool Has(Lexicon x, string k)
        {
            return x.ContainsKey(new StringValue(k));
        }
        /// <summary>
        /// Reads a numeric geometry list from edGeo; it throws if the entry is missing or is not a
        /// list.
        /// </summary>
        private double[] Geo(string k)
        {
            var l = Ls(K(edGeo, k));
            var a = new double[l.Count];
            for (int i = 0; i < l.Count; i++) a[i] = Tdm.D(l[i]);
            return a;
        }
        private ListValue S(string n) { return Ls(K(edS, n)); }
        /// <summary>
        /// Tan and Asin work in degrees, matching the Tdm trig used in the rest of the class.
        /// </summary>
        private static double Tan(double x) { return Math.Tan(x * Math.PI / 180); }
        private static double Asin(double x) { return Math.Asin(x) * 180 / Math.PI; }
        private static StringValue Str(string s) { return new StringValue(s); }

        // the root-level constants, read once per frame
        public void Load()
        {
            ED_IMG_DY = GD("ED_IMG_DY");
            ED_TXT_DY = GD("ED_TXT_DY");
            ED_VT = GD("ED_VT");
            ED_PRED_STEPS = GD("ED_PRED_STEPS");
            ED_ALT_N = GD("ED_ALT_N");
            TG_D2R = GD("TG_D2R");
            ED_LB_HYS = GD("ED_LB_HYS");
            ED_PRED_AOA_MIN = GD("ED_PRED_AOA_MIN");
            ED_PRED_TURN = GD("ED_PRED_TURN");
            edPr = Ls(E.Raw("edPrTab"));
            ED_FIT_IN = GD("ED_FIT_IN");
            ED_LB_CW = GD("ED_LB_CW");
            ED_MERGE_PX = GD("ED_MERGE_PX");
            ED_MERGE_N = GD("ED_MERGE_N");
            ED_RG_DA = GD("ED_RG_DA");
            ED_RG_TRY = GD("ED_RG_TRY");
            ED_LB_RW = Ls(E.Raw("ED_LB_RW"));
            ED_LB_AL = Ls(E.Raw("ED_LB_AL"));
            edGeo = Lx(E.Raw("edGeo"));
            edSpr = Lx(E.Raw("edSpr"));
            edS = Lx(E.Raw("edS"));
            edTmB = Lx(E.Raw("edTmB"));
            edRgB = Ls(E.Raw("edRgB"));
            edRg = Ls(E.Raw("edRg"));
            edAl = Ls(E.Raw("edAl"));
            edBlank = E.Raw("edBlank");
        }
        // the declared shape: the geometry fields, the sprites, the state
        // slots and the ring slot counts
        public void Setup()
        {
            // Validates the configuration once: each Geo, Has and S call throws on a missing or
            // wrongly typed entry, and the persistent keys must already exist. edPrTab must be
            // empty or hold the nine entries PrAt, PrRamp and PrK index.
            Load();
            var gg = new string[] { "field", "veh", "ahead", "zoom_in", "ring_n",
                "ring_f", "taem", "db", "pred", "met", "trk", "zoomlab", "lval",
                "adi", "bar_rp", "bar_rq", "bar_rr", "bar_eb", "bar_ea", "bar_ey" };
            foreach (var k in gg) Geo(k);
            var gs = new string[] { "bug", "pred", "alt", "hacx", "tri", "arr",
                "triv", "arrv" };
            foreach (var k in gs) if (!Has(edSpr, k)) throw new Exception("no sprite " + k);
            var sk = new string[] { "rwy", "hac", "db0", "db1", "p1", "bug", "met",
                "trk", "aR", "gY", "l0", "l5", "lr1", "lr2", "ltm", "ldb", "lrw",
                "zm", "trp", "crp", "teb", "tea", "tey" };
            foreach (var k in sk) S(k);
            if (edRg.Count != 3 || edRgB.Count != 2) throw new Exception("the rings' slots");
            E.Raw("edRgKey"); Ls(E.Raw("edDbA")); Ls(E.Raw("edNear"));
            Lx(E.Raw("edLbMem")); E.Raw("edLbZm");
            if (edPr.Count != 0 && edPr.Count != 9) throw new Exception("edPrTab");
        }

        // ---- the writers: the only place the image, text, size, margin and
        // alignment ops are built. ----
        private void Op(Structure w, int code, Structure v) { Ops.Add(w); Ops.Add(ScalarValue.Create(code)); Ops.Add(v); }
        /// <summary>
        /// Emits only when index 5 marks the slot as shown. Text slots (index 14 equal to "T") get
        /// empty text and image slots get the blank sprite. Clearing the name at index 2 makes the
        /// next Put or Text resend the content.
        /// </summary>
        private void Off(ListValue sl)
        {
            if (Tdm.B(E.L(sl, 5)))
            {
                if (Tdm.SEq(Tdm.T(E.L(sl, 14)), "T")) Op(sl[0], OP_TEXT, Str("")); else Op(sl[0], OP_IMAGE, edBlank);
                E.LS(sl, 2, Str("")); E.LS(sl, 5, BooleanValue.False);
            }
        }
        private void Put(ListValue sl, string nm, double x, double y)
        {
            // An unchanged name and requested position emit nothing, which keeps a steady frame
            // op-free.
            if (Tdm.SEq(nm, Tdm.T(E.L(sl, 2))) && x == Tdm.D(E.L(sl, 10)) && y == Tdm.D(E.L(sl, 11))) return;
            // An unknown sprite name hides the slot rather than throwing.
            if (!Has(edSpr, nm)) { Off(sl); return; }
            var s = Ls(K(edSpr, nm));
            // Image, width and height go out only when the sprite changes; a move alone sends
            // margins only.
            if (!Tdm.SEq(Tdm.T(E.L(sl, 2)), nm))
            {
                Op(sl[0], OP_IMAGE, s[0]);
                Op(sl[0], OP_WIDTH, s[1]);
                Op(sl[0], OP_HEIGHT, s[2]);
                E.LS(sl, 2, Str(nm));
            }
            // Rounds the top-left corner from the sprite's anchor offsets: x 10.6 with ox 3 gives
            // floor(8.1) = 8.
            double ox = Tdm.D(s[3]);
            double oy = Tdm.D(s[4]);
            double fx = Math.Floor(x - ox + 0.5);
            double fy = Math.Floor(y - oy + 0.5);
            if (fx != Tdm.D(E.L(sl, 3)) || fy != Tdm.D(E.L(sl, 4))) // MH and MV together
            {
                // Margins are clamped at 0. MV also subtracts ED_IMG_DY and the slot's offset at
                // index 1, while the unclamped corner is cached for the next comparison.
                Op(sl[0], OP_MH, Tdm.N(Math.Max(0, fx)));
                Op(sl[0], OP_MV, Tdm.N(Math.Max(0, Math.Floor(fy - ED_IMG_DY - Tdm.D(E.L(sl, 1)) + 0.5))));
                E.LS(sl, 3, Tdm.N(fx)); E.LS(sl, 4, Tdm.N(fy));
            }
            E.LS(sl, 10, Tdm.N(x)); E.LS(sl, 11, Tdm.N(y));
            E.LS(sl, 5, BooleanValue.True);
        }
        // A sprite placed whole inside the shown field, or not placed at all.
        private bool PutIn(ListValue sl, string nm, double x, double y)
        {
            // x and y are field-relative here and become absolute through f[0] and f[1] only when
            // drawn.
            var s = Ls(K(edSpr, nm));
            double[] f = Geo("field");
            double wdt = Tdm.D(s[1]), hgt = Tdm.D(s[2]), ox = Tdm.D(s[3]), oy = Tdm.D(s[4]);
            // f[2] bounds both axes, so the field is treated as square. The sprite's box must
            // clear every edge by ED_FIT_IN.
            if (x - ox < ED_FIT_IN || x - ox + wdt > f[2] - ED_FIT_IN
                || y - oy < ED_FIT_IN || y - oy + hgt > f[2] - ED_FIT_IN)
            { Off(sl); return false; }
            Put(sl, nm, f[0] + x, f[1] + y); return true;
        }
        // The extent of a drawn label, checked against the field before it
        // is drawn.
        private double[] LbBox(string s, double fz, double x, double y, double al)
        {
            // Width is estimated as character count times ED_LB_CW times size. With ED_LB_CW*fz =
            // 6 and three characters, wdt = 18; centered (al 2) at x 50 this gives bx 40 and a box
            // from 40 to 60.
            double wdt = s.Length * ED_LB_CW * fz;
            double bx = x - 1;
            if (al == 1) bx = x - wdt - 1; else if (al == 2) bx = x - wdt / 2 - 1;
            return new double[] { bx, bx + wdt + 2, y - 0.6 * fz - 1, y + 0.5 * fz + 1 };
        }
        // A label is kept, or dropped, as a whole - never clipped: it either
        // fits the field or it is not drawn.
        private bool LbOne(ListValue sl, string s, double x, double y, double al, double[] f)
        {
            var box = LbBox(s, Tdm.D(E.L(sl, 8)), x, y, al);
            // Rejects any label that would cross the 2 px border; labels are never clipped.
            if (box[0] < 2 || box[1] > f[2] - 2 || box[2] < 2 || box[3] > f[2] - 2) return false;
            var ins = box;
            // In the hold pass, collision tests use a box shrunk by ED_LB_HYS, so a label keeps
            // its old place through small overlaps.
            if (lbHold) ins = new double[] { box[0] + ED_LB_HYS, box[1] - ED_LB_HYS,
                box[2] + ED_LB_HYS, box[3] - ED_LB_HYS };
            // a label never covers the two lines of the DB bug
            if (ins[2] < lbDb[1])
            {
                double arise = (lbDb[1] - ins[2]) * lbDb[2];
                double afall = Math.Max(0, lbDb[1] - ins[3]) * lbDb[2];
                if (lbDb[0] + afall < ins[1] + 1.5 && lbDb[0] + arise > ins[0] - 1.5) return false;
                if (lbDb[0] - arise < ins[1] + 1.5 && lbDb[0] - afall > ins[0] - 1.5) return false;
            }
            foreach (var m in lbOb)
                if ((m.Length < 5 || !lbHold) && ins[0] < m[1] && ins[1] > m[0] && ins[2] < m[3] && ins[3] > m[2])
                    return false;
            // The unshrunk box is recorded, so later labels are tested against the label's full
            // extent.
            lbOb.Add(box);
            Text(sl, s, f[0] + x, f[1] + y, al);
            return true;
        }
        // A row's own candidates, in rank order. Each candidate is
        // {x, y, al, id}: id names the candidate within its row, so a label
        // that found room last frame is offered its old place first, and
        // otherwise falls back to its own ranking.
        private void LbPut(ListValue sl, string s, double x, double y, ListValue cs, string ky)
        {
            // Candidate offsets from cs are relative to the anchor (x, y); the id is the index j
            // in cs.
            var l = new List<double[]>();
            for (int j = 0; j < cs.Count; j++)
            {
                var c = Ls(cs[j]);
                l.Add(new double[] { x + Tdm.D(c[0]), y + Tdm.D(c[1]), Tdm.D(c[2]), j });
            }
            LbAdd(sl, s, l, ky);
        }
        // the rows, placed in run order: first every row's old place, then
        // the rows still without one
        private void LbAdd(ListValue sl, string s, List<double[]> cs, string ky) { rqSl.Add(sl); rqS.Add(s); rqC.Add(cs); rqK.Add(ky); }
        private void LbRun(double[] f)
        {
            // Pass one offers each row only its remembered candidate id. Pass two runs with
            // hysteresis off and gives the remaining rows their full ranking in queue order. A row
            // that finds no room is hidden.
            var done = new List<bool>();
            lbHold = true;
            for (int r = 0; r < rqSl.Count; r++)
            {
                bool ok = false;
                var key = Str(rqK[r]);
                if (lbOld.ContainsKey(key))
                {
                    double want = Tdm.D(lbOld[key]);
                    foreach (var c in rqC[r])
                        if (!ok && c[3] == want) ok = LbOne(rqSl[r], rqS[r], c[0], c[1], c[2], f);
                    // Only rows placed in this frame are written to lbNw, so unplaced labels lose
                    // their memory.
                    if (ok) lbNw[key] = ScalarValue.Create((int)want);
                }
                done.Add(ok);
            }
            lbHold = false;
            for (int r = 0; r < rqSl.Count; r++)
            {
                if (done[r]) continue;
                bool ok = false;
                foreach (var c in rqC[r])
                    if (!ok && LbOne(rqSl[r], rqS[r], c[0], c[1], c[2], f))
                    { ok = true; lbNw[Str(rqK[r])] = ScalarValue.Create((int)c[3]); }
                if (!ok) Off(rqSl[r]);
            }
        }
        private void Text(ListValue sl, string s, double x, double y, double align)
        {
            // Empty text hides the slot.
            if (Tdm.SEq(s, "")) { Off(sl); return; }
            // Unchanged text, position and alignment emit nothing.
            if (Tdm.SEq(s, Tdm.T(E.L(sl, 2))) && x == Tdm.D(E.L(sl, 10)) && y == Tdm.D(E.L(sl, 11)) && align == Tdm.D(E.L(sl, 12))) return;
            if (!Tdm.SEq(Tdm.T(E.L(sl, 2)), s)) { Op(sl[0], OP_TEXT, Str(s)); E.LS(sl, 2, Str(s)); }
            double limit = Tdm.D(E.L(sl, 13));
            double wdt = limit;
            double fx = Math.Floor(x + 0.5);
            string an = "LEFT";
            // Right alignment ends the box at x: with x 50.4 and limit 80, fx = 50 and wdt = 50,
            // so the margin is 0. Centering fits the box symmetrically: with x 30 and limit 100,
            // wdt = 60 and fx = 0. Both keep the box from running past the left edge.
            if (align == 1) { wdt = Math.Max(1, Math.Min(limit, fx)); fx -= wdt; an = "RIGHT"; }
            else if (align == 2) { wdt = Math.Max(2, Math.Min(limit, 2 * fx)); fx = Math.Floor(x - wdt / 2 + 0.5); an = "CENTER"; }
            if (!Tdm.SEq(Tdm.T(E.L(sl, 6)), an)) { Op(sl[0], OP_ALIGN, Str(an)); E.LS(sl, 6, Str(an)); }
            if (Tdm.D(E.L(sl, 7)) != wdt) { Op(sl[0], OP_WIDTH, Tdm.N(wdt)); E.LS(sl, 7, Tdm.N(wdt)); }
            // The baseline is shifted by 0.7 of the slot's size at index 8, by ED_TXT_DY and by
            // the slot's own offset at index 9.
            double fy = Math.Floor(y - Tdm.D(E.L(sl, 8)) * 0.7 - ED_TXT_DY + Tdm.D(E.L(sl, 9)) + 0.5);
            if (fx != Tdm.D(E.L(sl, 3)) || fy != Tdm.D(E.L(sl, 4)))
            {
                Op(sl[0], OP_MH, Tdm.N(Math.Max(0, fx)));
                Op(sl[0], OP_MV, Tdm.N(Math.Max(0, fy - Tdm.D(E.L(sl, 1)))));
                E.LS(sl, 3, Tdm.N(fx)); E.LS(sl, 4, Tdm.N(fy));
            }
            E.LS(sl, 10, Tdm.N(x)); E.LS(sl, 11, Tdm.N(y)); E.LS(sl, 12, Tdm.N(align));
            E.LS(sl, 5, BooleanValue.True);
        }
        private void Bar(ListValue sl, string nm, string key, double val)
        {
            double[] cfg = Geo("bar_" + key);
            // Maps val/cfg[4], clamped to ±1, onto t in [0,1]: half of cfg[4] gives t = 0.75. The
            // sprite is then placed that far along the segment from (cfg[0], cfg[1]) to (cfg[2],
            // cfg[3]).
            double t = 0.5 + 0.5 * Math.Max(-1, Math.Min(1, val / cfg[4]));
            // A segment with equal x ends is vertical and uses the sprite's "v" variant.
            Put(sl, cfg[0] == cfg[2] ? nm + "v" : nm, cfg[0] + (cfg[2] - cfg[0]) * t, cfg[1] + (cfg[3] - cfg[1]) * t);
        }

        /// <summary>
        /// Formatters: F1(3) gives "3.0"; LR(-2.34, "L", "R") gives "R2.3"; S1(2.3) gives "+2.3";
        /// P3(-10) gives 710 mod 360, so "350", and P3(5) gives "005"; P2(7) gives "07".
        /// </summary>
        private static string F1(double x) { var r = Tdm.Num(Tdm.Round(x, 1)); if (!r.Contains(".")) r += ".0"; return r; }
        private static string LR(double x, string a, string b) { double r = Tdm.Round(x, 1); if (r == 0) return "0.0"; return (r > 0 ? a : b) + F1(Math.Abs(r)); }
        private static string S1(double x) { double r = Tdm.Round(x, 1); return (r >= 0 ? "+" : "") + F1(r); }
        private static string P3(double x) { string s = Tdm.Num(Tdm.Mod(Tdm.Round(x) + 720, 360)); while (s.Length < 3) s = "0" + s; return s; }
        private static string P2(double n) { return (n < 10 ? "0" : "") + Tdm.Num(n); }
        /// <summary>
        /// Haversine arc length over bodyR and initial bearing in [0, 360), both in degrees. It
        /// depends on Draw having set bodyR for this frame.
        /// </summary>
        private double[] Gc(double lat1, double lon1, double lat2, double lon2)
        {
            double dl = lon2 - lon1;
            double a = Math.Pow(Tdm.Sin((lat2 - lat1) / 2), 2) + Tdm.Cos(lat1) * Tdm.Cos(lat2) * Math.Pow(Tdm.Sin(dl / 2), 2);
            double arc = 2 * bodyR * Asin(Math.Min(1, Math.Sqrt(a))) * TG_D2R;
            double brg = Tdm.Atan2(Tdm.Sin(dl) * Tdm.Cos(lat2), Tdm.Cos(lat1) * Tdm.Sin(lat2) - Tdm.Sin(lat1) * Tdm.Cos(lat2) * Tdm.Cos(dl));
            if (brg < 0) brg += 360;
            return new double[] { arc, brg };
        }

        // ---- the predicted ground track: drag from the family table, an
        // AOA-trimmed lift, and Euler steps down in speed to ED_VT. ----
        private class Fam { public double G; public ListValue[] V = new ListValue[2]; public ListValue[] C = new ListValue[2]; public int[] K = new int[2]; }
        private static readonly double R2D = 180.0 / Math.PI;
        /// <summary>
        /// Returns null unless the family is enabled, flagged valid and holds at least two records.
        /// The index e, clamped at 0, picks two adjacent records with blend G: with five records
        /// and e 0.6, pos is 2.4, fi is 2 and G is 0.4. With e 1, fi is clamped to 3 and G is 1.
        /// </summary>
        private Fam FamPrep(double v0, bool famDef)
        {
            if (!famDef) return null;
            if (!Tdm.B(E.Raw("EPR_FAM_OK"))) return null;
            var fam = Ls(E.Raw("EPR_FAM"));
            if (fam.Count < 2) return null;
            double e = Math.Max(0, Math.Min(GD("EPR_FAM_UTOP"), GD("EPR_GS_U")));
            double pos = e * (fam.Count - 1);
            int fi = (int)Math.Min(Math.Floor(pos), fam.Count - 2);
            var f = new Fam(); f.G = pos - fi;
            for (int j = 0; j <= 1; j++)
            {
                var rec = Ls(fam[fi + j]);
                var v = Ls(rec[1]); var c = Ls(rec[2]);
                f.V[j] = v; f.C[j] = c;
                if (v.Count < 2) return null;
                int lo = 1, hi = v.Count - 1;
                // Binary search over 1..n-1 for the first speed at or below v0, with speeds stored
                // in falling order. The result seeds the bracket that FamD reuses.
                while (lo < hi) { int m = (int)Math.Floor((lo + hi) / 2.0); if (Tdm.D(v[m]) <= v0) hi = m; else lo = m + 1; }
                f.K[j] = lo;
            }
            return f;
        }
        private static double FamD(Fam fm, double vr)
        {
            var d = new double[2];
            for (int j = 0; j <= 1; j++)
            {
                var v = fm.V[j]; var c = fm.C[j]; int n = v.Count;
                // Flat beyond either end of the table. Inside it, the bracket index only moves
                // forward, which suits the falling speeds PredPath passes, and the result is
                // interpolated linearly between entries i-1 and i.
                if (vr >= Tdm.D(v[0])) d[j] = Tdm.D(c[0]);
                else if (vr <= Tdm.D(v[n - 1])) d[j] = Tdm.D(c[n - 1]);
                else
                {
                    int i = Math.Max(1, fm.K[j]);
                    while (!(Tdm.D(v[i]) <= vr)) i++;
                    fm.K[j] = i;
                    d[j] = Tdm.D(c[i - 1]) + (Tdm.D(c[i]) - Tdm.D(c[i - 1])) * (Tdm.D(v[i - 1]) - vr) / Math.Max(Tdm.D(v[i - 1]) - Tdm.D(v[i]), 1e-9);
                }
            }
            // Blends the two adjacent records by the fraction G.
            return d[0] * (1 - fm.G) + d[1] * fm.G;
        }
        private static double PrAt(ListValue l, double x0, double dx, double x)
        {
            int n = l.Count;
            // Linear lookup in a table that starts at x0 with step dx, clamped to its ends: with
            // x0 0, dx 10 and x 25, t is 2.5 and the result lies halfway between l[2] and l[3].
            double t = Math.Max(0, Math.Min(n - 1, (x - x0) / dx));
            int i0 = (int)Math.Min(n - 2, Math.Floor(t));
            return Tdm.D(l[i0]) + (Tdm.D(l[i0 + 1]) - Tdm.D(l[i0])) * (t - i0);
        }
        private double PrRamp(double v)
        {
            if (edPr.Count == 0) return 1;
            double mr = Tdm.D(edPr[6]);
            // Below speed edPr[6], the factor falls linearly from 1 to edPr[8] at edPr[7]: with mr
            // 100, edPr[7] 50, edPr[8] 0.4 and v 75, fr is 0.5 and the result is 0.7.
            if (mr > 0 && v < mr)
            {
                double span = mr - Tdm.D(edPr[7]);
                double fr = 1;
                if (span > 0) fr = (mr - v) / span;
                fr = Math.Max(0, Math.Min(1, fr));
                return 1 - fr * (1 - Tdm.D(edPr[8]));
            }
            return 1;
        }
        private double PrK(double v, double ld, double bk, double ao, double l0, double r0)
        {
            if (edPr.Count == 0) return ld * Tdm.Sin(-bk);  // nothing tabulated yet
            double aoa = Math.Max(ED_PRED_AOA_MIN, PrAt(Ls(edPr[2]), Tdm.D(edPr[0]), Tdm.D(edPr[1]), v) + ao);
            // The lateral term is ld times the tabulated lift at the scheduled AOA, relative to
            // l0, times the sine of the ramped bank relative to r0. At v0 both ratios are 1, so
            // this reduces to ld*sin(-bk).
            return ld * PrAt(Ls(edPr[5]), Tdm.D(edPr[3]), Tdm.D(edPr[4]), aoa) / l0 * Tdm.Sin(-bk * PrRamp(v) / r0);
        }
        private List<double>[] PredPath(double v0, double d0, double ld, double bk, double al, double sm, bool famDef)
        {
            double ao = 0, l0 = 1, r0 = 1;
            if (edPr.Count > 0)
            {
                // ao offsets the tabulated AOA schedule so it equals the current AOA at v0; l0 and
                // r0 are the lift and ramp at v0, so the prediction starts from the present state.
                ao = al - PrAt(Ls(edPr[2]), Tdm.D(edPr[0]), Tdm.D(edPr[1]), v0);
                l0 = PrAt(Ls(edPr[5]), Tdm.D(edPr[3]), Tdm.D(edPr[4]), Math.Max(ED_PRED_AOA_MIN, al));
                r0 = PrRamp(v0);
            }
            var fm = FamPrep(v0, famDef);
            double fs = 1;
            if (fm != null)
            {
                double fd = FamD(fm, v0);
                // fs rescales the family so its drag at v0 equals the measured d0. A family drag
                // at or below 0.05 discards the family and leaves drag constant.
                if (fd > 0.05) fs = d0 / fd; else fm = null;
            }
            // The speed span down to ED_VT is cut into ED_PRED_STEPS equal drops, each evaluated
            // at its midpoint speed vm.
            double dv = (v0 - ED_VT) / ED_PRED_STEPS;
            var rg = new List<double> { 0.0 }; var er = new List<double> { 0.0 }; var n = new List<double> { 0.0 };
            double rng = 0, e = 0, nn = 0, nd = 0, v = v0, psi = 0, hot = -1;
            for (int i = 0; !(i >= ED_PRED_STEPS) && !(e >= sm); i++)
            {
                double vm = v - dv / 2, dm = d0;
                if (fm != null) dm = Math.Max(0.05, fs * FamD(fm, vm));
                // dtm is the step's speed drop divided by the drag value; ds = vm*dtm is the
                // step's ground distance.
                double dtm = dv / dm;
                double k = PrK(vm, ld, bk, ao, l0, r0);
                // Heading at the step's midpoint, clamped to ±ED_PRED_TURN. hot records the rng
                // value where the clamp is first reached, or -1 if it never is.
                double turn = Math.Max(-ED_PRED_TURN, Math.Min(ED_PRED_TURN, psi + k * Math.Log(v / vm) * R2D));
                if (hot < 0 && Math.Abs(turn) >= ED_PRED_TURN) hot = rng;
                double ds = vm * dtm;
                // The last step is scaled down so the distance sum stops exactly at sm.
                if (e + ds > sm) { double f0 = (sm - e) / ds; dtm *= f0; ds *= f0; }
                nn += ds * Tdm.Sin(turn); nd += ds * Tdm.Cos(turn); e += ds;
                // rng sums dtm, not ds, so the points Draw spaces along rg are spaced by that sum.
                // psi integrates k times the log ratio of speeds over the whole step.
                rng += dtm; psi += k * Math.Log(v / (v - dv)) * R2D; v -= dv;
                rg.Add(rng); er.Add(nn); n.Add(nd);
            }
            // Returns the rng values, the cross-track offsets, the along-track offsets and the
            // one-element hot value.
            return new List<double>[] { rg, er, n, new List<double> { hot } };
        }

        // ---- the paint: a pure frame -> ops. inp is the frame-state list:
        // [_, azimuth error, deadband, range to go, lat, lon, body radius,
        // target lat, lon, track, speed, bank, drag, lift, MET, AOA, yaw,
        // pitch, roll command, pitch command, three rate errors, commanded
        // rates, DB shown, HAC on, HAC lat, lon, HAC side, runway heading,
        // runway name, family on, prediction off, no commands]. An unchanged
        // frame produces no ops. ----
        public void Draw(ListValue inp)
        {
            // Load runs every frame, so changed root constants take effect in the next Draw.
            Ops.Clear(); Load();
            double daz = Tdm.D(inp[1]), dbnd = Tdm.D(inp[2]), rtg = Tdm.D(inp[3]),
                lat = Tdm.D(inp[4]), lon = Tdm.D(inp[5]);
            bodyR = Tdm.D(inp[6]);
            double tlat = Tdm.D(inp[7]), tlon = Tdm.D(inp[8]), trk = Tdm.D(inp[9]),
                vel = Tdm.D(inp[10]), bank = Tdm.D(inp[11]), drag = Tdm.D(inp[12]),
                lift = Tdm.D(inp[13]), met = Tdm.D(inp[14]), aoa = Tdm.D(inp[15]),
                yaw = Tdm.D(inp[16]), pitch = Tdm.D(inp[17]), rollCmd = Tdm.D(inp[18]),
                aoaCmd = Tdm.D(inp[19]);
            double[] rates = new double[] { Tdm.D(inp[20]), Tdm.D(inp[21]), Tdm.D(inp[22]) };
            var t = inp[23] as ListValue;
            bool dbShow = Tdm.B(inp[24]), hacOn = Tdm.B(inp[25]);
            double hacSide = Tdm.D(inp[28]), rwyHdg = Tdm.D(inp[29]);
            string rwyName = Tdm.T(inp[30]);
            bool famOn = Tdm.B(inp[31]), predOff = Tdm.B(inp[32]);
            // The no-commands flag is optional; a 33-entry list reads it as false.
            bool menv = inp.Count > 33 && Tdm.B(inp[33]);
            double[] fld = Geo("field"); double fw = fld[2];
            double vV = Geo("veh")[0], vH = Geo("veh")[1];
            double ahS = Geo("ahead")[0];
            double[] dist = Gc(lat, lon, tlat, tlon);
            // The Gc arc is divided by 1852, so dnm is the arc in nautical miles when bodyR is in
            // metres.
            double dnm = dist[0] / 1852; double brg = dist[1];
            // zoom from the ladder by distance
            double[] zs = Geo("zooms");
            double az2 = zs[0];
            // Keeps the last ladder entry, in list order, whose range still covers dnm, or zs[0]
            // if none does. With ladder 250, 100, 50, zoom_in 0.8 and dnm 60: 250 passes (60 ≤
            // 200), 100 passes (60 ≤ 80) and 50 fails, giving 100.
            foreach (var z in zs) if (dnm <= Geo("zoom_in")[0] * z) az2 = z;
            double ppn = ahS / az2;
            double th = brg - trk;
            // Track-up screen: the vehicle sits at (vV, vH), ppn is pixels per nautical mile, and
            // the target lies at relative bearing th.
            double xE = vV + dnm * ppn * Tdm.Sin(th), zN = vH - dnm * ppn * Tdm.Cos(th);
            double xr = Tdm.Round(xE), zr = Tdm.Round(zN);
            // The rings are rebuilt only when the rounded target position or the zoom changes;
            // edRgKey stores the key across frames.
            string rk = Tdm.Num(xr) + " " + Tdm.Num(zr) + " " + Tdm.Num(az2);
            if (!Tdm.SEq(rk, Tdm.T(E.G("edRgKey"))))
            {
                E.S("edRgKey", Str(rk));
                for (int ri = 0; ri < 3; ri++)
                {
                    var gdt = ri == 2 ? Ls(K(edTmB, Tdm.Num(az2))) : Ls(edRgB[ri]);
                    string pre = ri == 2 ? "tm" + Tdm.Num(az2) + "_" : "rg" + Tdm.Num(ri + 1) + "_";
                    var slv = Ls(edRg[ri]);
                    for (int j = 0; j < gdt.Count; j++)
                    {
                        var tk = Ls(gdt[j]); var sv = Ls(slv[j]);
                        // Each tick's box offsets are relative to the target; ticks within 1.5 px
                        // of the field edge are hidden.
                        if (xr + Tdm.D(tk[0]) >= 1.5 && xr + Tdm.D(tk[1]) <= fw - 1.5 && zr + Tdm.D(tk[2]) >= 1.5 && zr + Tdm.D(tk[3]) <= fw - 1.5)
                            Put(sv, pre + P2(j), fld[0] + xr, fld[1] + zr);
                        else Off(sv);
                    }
                }
            }
            // ---- per-frame slots ----
            lbOb.Clear(); var ob = lbOb;
            // The vehicle's own 20 px box goes first, so no label covers the bug.
            ob.Add(new double[] { vV - 10, vV + 10, vH - 10, vH + 10 });
            // the DB bug
            var db = Geo("db"); double dbmi = Tdm.Round(Math.Max(0, Math.Min(db[1], dbnd)) / db[0]);
            // "o" marks the azimuth error as outside the deadband. Only then is the sprite pair
            // and its position published in edDbA, and only then can dbShow hide the pair.
            string side = Math.Abs(daz) > dbnd ? "o" : "m";
            string nm = Tdm.Num(dbmi * 5); while (nm.Length < 3) nm = "0" + nm;
            if (side == "m") E.S("edDbA", new ListValue());
            else
            {
                var da2 = new ListValue(); da2.Add(Str("dbl" + nm + side)); da2.Add(Str("dbr" + nm + side));
                da2.Add(Tdm.N(fld[0] + vV)); da2.Add(Tdm.N(fld[1] + vH)); E.S("edDbA", da2);
            }
            if (side == "m" || dbShow) { Put(S("db0"), "dbl" + nm + side, fld[0] + vV, fld[1] + vH); Put(S("db1"), "dbr" + nm + side, fld[0] + vV, fld[1] + vH); }
            else { Off(S("db0")); Off(S("db1")); }
            // the runway, turned to its heading as seen on the screen
            double[] rcrs = Gc(tlat, tlon, lat, lon);     // centerline course
            double ahc = dist[0] / bodyR, rt1 = rwyHdg - rcrs[1] - 180;
            // Runway sprite heading: the relative bearing plus the centerline angle corrected for
            // arc distance. Adding 1440 before the mod keeps it positive, and rounding to tens
            // selects the sprite, so 347 becomes 350.
            double tgd = Tdm.Mod(Tdm.Round((brg - trk + Tdm.Atan2(ahc / Math.Max(Tdm.Sin(ahc / TG_D2R), 0.01) * Tdm.Sin(rt1), Tdm.Cos(rt1))) / 10) * 10 + 1440, 360);
            bool rkOk = PutIn(S("rwy"), "rwy" + P3(tgd), xr, zr);
            // Runway, HAC and airport boxes enter lbOb only when their sprite is actually placed.
            if (rkOk) ob.Add(new double[] { xr - 6, xr + 6, zr - 6, zr + 6 });
            // the HAC marker, up to the 250 nm zoom
            if (hacOn && az2 <= 250)
            {
                var uv2 = Gc(lat, lon, Tdm.D(inp[26]), Tdm.D(inp[27]));
                double th2 = uv2[1] - trk;
                // Offsets are rounded relative to the unrounded target point and added to the
                // rounded xr and zr, so markers move in whole pixels together with the rings.
                double hxE = xr + Tdm.Round(vV + uv2[0] / 1852 * ppn * Tdm.Sin(th2) - xE);
                double hzN = zr + Tdm.Round(vH - uv2[0] / 1852 * ppn * Tdm.Cos(th2) - zN);
                if (PutIn(S("hac"), "hacx", hxE, hzN)) ob.Add(new double[] { hxE - 5, hxE + 5, hzN - 5, hzN + 5 });
            }
            else Off(S("hac"));
            // airports, dedicated slots merged by proximity (keep order)
            var nr = Ls(E.Raw("edNear"));
            var apx = new List<double>(); var apz = new List<double>(); var apn = new List<double>();
            var apSl = new List<ListValue>(); var apS = new List<string>(); var apK = new List<string>();
            for (int i = 0; i < ED_ALT_N; i++)
            {
                var sl = Ls(edAl[i]); bool aOk = false;
                if (i < nr.Count)
                {
                    var rc = Ls(nr[i]);
                    var lg = Gc(lat, lon, Tdm.D(rc[1]), Tdm.D(rc[2]));
                    double th3 = lg[1] - trk;
                    double xx = xr + Tdm.Round(vV + lg[0] / 1852 * ppn * Tdm.Sin(th3) - xE);
                    double zz = zr + Tdm.Round(vH - lg[0] / 1852 * ppn * Tdm.Cos(th3) - zN);
                    // Airports need a 6 px margin before PutIn applies its own fit test.
                    if (xx >= 6 && xx <= fw - 6 && zz >= 6 && zz <= fw - 6) aOk = PutIn(Ls(sl[0]), "alt", xx, zz);
                    if (aOk)
                    {
                        ob.Add(new double[] { xx - 4, xx + 4, zz - 4, zz + 4 });
                        // The label uses the first three characters of the name. A nearby earlier
                        // group with fewer than ED_MERGE_N names absorbs it as "ABC/DEF" and hides
                        // this airport's own label slot. apK keeps the first name as the group's
                        // memory key.
                        string sg = Tdm.T(rc[0]); string s3 = sg.Substring(0, Math.Min(3, sg.Length));
                        int hitI = -1;
                        for (int k = 0; k < apx.Count && hitI < 0; k++)
                        {
                            double ex = apx[k] - xx, ez = apz[k] - zz;
                            if (apn[k] < ED_MERGE_N && ex * ex + ez * ez <= ED_MERGE_PX * ED_MERGE_PX) hitI = k;
                        }
                        if (hitI >= 0) { apS[hitI] = apS[hitI] + "/" + s3; apn[hitI] = apn[hitI] + 1; Off(Ls(sl[1])); }
                        else { apx.Add(xx); apz.Add(zz); apSl.Add(Ls(sl[1])); apS.Add(s3); apn.Add(1); apK.Add(s3); }
                    }
                }
                if (!aOk) { Off(Ls(sl[0])); Off(Ls(sl[1])); }
            }
            // the predicted ground track, p1..pN
            var pr = Geo("pred"); double pN = pr[0]; double pfill = 0;
            if (drag > 0.3 && vel > ED_VT + 10 && !predOff)
            {
                // sm converts pr[1] of the field width from pixels to metres, so the track stops
                // at that screen distance.
                var path = PredPath(vel, drag, lift / drag, bank, aoa, pr[1] * fw / ppn * 1852, famOn);
                var rgp = path[0]; double gmax = rgp[rgp.Count - 1];
                double hotRng = path[3][0];
                double reach = pN, span = gmax;
                // When the clamp is hit inside the path, the first pN-1 dots spread up to hot and
                // the last dot sits at the end. With pN 6, hot 40 and gmax 100, the dots fall at
                // 8, 16, 24, 32, 40 and 100.
                if (hotRng > 0 && hotRng < gmax && pN > 1) { reach = pN - 1; span = hotRng; }
                int pj = 1;
                for (int i = 1; !(i > pN); i++)
                {
                    double gv = Math.Min(gmax, i <= reach ? span * i / reach : gmax);
                    var slv = S("p" + i);
                    if (gv <= gmax)
                    {
                        while (!(rgp[pj] >= gv)) pj++;
                        double ft = (gv - rgp[pj - 1]) / Math.Max(rgp[pj] - rgp[pj - 1], 0.001);
                        double dxv = vV + (path[1][pj - 1] + (path[1][pj] - path[1][pj - 1]) * ft) / 1852 * ppn;
                        double dzv = vH - (path[2][pj - 1] + (path[2][pj] - path[2][pj - 1]) * ft) / 1852 * ppn;
                        if (dxv >= 6 && dxv <= fw - 6 && dzv >= 6 && dzv <= fw - 6)
                        { if (PutIn(slv, "pred", dxv, dzv)) ob.Add(new double[] { dxv - 4, dxv + 4, dzv - 4, dzv + 4, 1 }); }
                        else Off(slv);
                    }
                    else Off(slv);
                    pfill = i;
                }
            }
            // Hides every dot past the last one processed, or all of them when no prediction ran.
            for (int i = (int)pfill + 1; !(i > pN); i++) Off(S("p" + i));
            // labels, placed in run order against what is already drawn
            lbDb = new double[] { vV, vH, Tan(dbmi * db[0]) };
            // Label memory applies only at an unchanged zoom; after a zoom change every label
            // starts from its own ranking.
            lbOld = az2 == Tdm.D(E.G("edLbZm")) ? Lx(E.G("edLbMem")) : new Lexicon();
            lbNw = new Lexicon();
            rqSl.Clear(); rqS.Clear(); rqC.Clear(); rqK.Clear();
            if (rkOk)
                LbPut(S("lrw"), rwyName, xr, zr, ED_LB_RW, "rw");
            else Off(S("lrw"));
            for (int i = 0; i < apx.Count; i++) LbPut(apSl[i], apS[i], apx[i], apz[i], ED_LB_AL, "a" + apK[i]);
            var rlS = new ListValue[] { S("lr1"), S("lr2"), S("ltm") };
            string[] rlgl = new string[] { Tdm.Num(Tdm.Round(Geo("ring_f")[0] * az2)), Tdm.Num(Tdm.Round(Geo("ring_f")[1] * az2)), "TAEM" };
            double[] rlrad = new double[] { Geo("ring_f")[0] * ahS, Geo("ring_f")[1] * ahS, Geo("taem")[0] * ppn };
            for (int gi = 0; gi < 3; gi++)
            {
                var slv = Ls(edRg[gi]);
                var gdt = gi == 2 ? Ls(K(edTmB, Tdm.Num(az2))) : Ls(edRgB[gi]);
                int gn = gdt.Count;
                var lc = new List<double[]>();
                for (int k = 0; k < ED_RG_TRY && gn > 0; k++)
                {
                    // Candidate angles alternate around 240°: 240, 240-DA, 240+DA, 240-2DA and so
                    // on. A candidate counts only if the ring tick under that angle is currently
                    // shown.
                    double ang = 240 + ED_RG_DA * (k % 2 == 0 ? k / 2 : -(k + 1) / 2);
                    int gi2 = (int)Math.Min(gn - 1, Math.Floor(Tdm.Mod(ang, 360) * gn / 360));
                    if (Tdm.B(E.L(Ls(slv[gi2]), 5)))
                    {
                        double cs = Tdm.Cos(ang);
                        // Labels right of center align left (0), labels left of center align right
                        // (1), and near-vertical ones are centered (2); each sits 8 px outside the
                        // ring.
                        double h = 2; if (cs < -0.3) h = 1; else if (cs > 0.3) h = 0;
                        lc.Add(new double[] { xr + (rlrad[gi] + 8) * cs, zr - (rlrad[gi] + 8) * Tdm.Sin(ang), h, k });
                    }
                }
                LbAdd(rlS[gi], rlgl[gi], lc, "r" + Tdm.Num(gi));
            }
            double dbw = Tan(dbnd);
            string dbt = "DB " + F1(dbnd);
            var dbs = S("ldb");
            var dbc = new List<double[]> {
                new double[] { vV + 70 * dbw + 6, vH - 70, 0, 0 },
                new double[] { vV - 70 * dbw - 6, vH - 70, 1, 1 },
                new double[] { vV + 100 * dbw + 6, vH - 100, 0, 2 } };
            LbAdd(dbs, dbt, dbc, "db");
            // Placement runs after every mark is drawn and queued; the memory and the zoom it
            // applies to are saved together.
            LbRun(fld);
            E.S("edLbMem", lbNw); E.S("edLbZm", Tdm.N(az2));
            // navigation data
            Put(S("bug"), "bug", fld[0] + vV, fld[1] + vH);
            double dayn = Math.Floor(met / 86400); string dayt = Tdm.Num(dayn);
            while (dayt.Length < 3) dayt = "0" + dayt;
            var gm = Geo("met");
            var mt = S("met");
            // MET reads as ddd/hh:mm:ss: 90061 s gives "001/01:01:01".
            Text(mt, dayt + "/" + P2(Math.Floor(Tdm.Mod(met, 86400) / 3600)) + ":" + P2(Math.Floor(Tdm.Mod(met, 3600) / 60)) + ":" + P2(Math.Floor(Tdm.Mod(met, 60))), gm[0], gm[1], 2);
            Text(S("trk"), "TRK " + P3(trk), Geo("trk")[0], Geo("trk")[1], 2);
            Text(S("zm"), Tdm.Num(az2) + " NM", Geo("zoomlab")[0], Geo("zoomlab")[1], 0);
            // A/L data
            var gl = Geo("lval");
            string gom = "";
            if (hacOn) gom = (hacSide < 0 ? "L" : "R") + " OVHD";
            // Range to go is rounded to nautical miles; cross-range is the target's offset across
            // the track, |dnm·sin th|.
            var lz = new string[] { rwyName, gom, Tdm.Num(Tdm.Round(rtg / 1852)), Tdm.Num(Tdm.Round(Math.Abs(dnm * Tdm.Sin(th)))), S1(daz), P3(trk) };
            for (int li = 0; li < 6; li++) Text(S("l" + li), lz[li], gl[0], gl[1] + li * gl[2], 1);
            // A/L display
            var ga = Geo("adi");
            var vals = new string[] { LR(bank, "L", "R"), LR(pitch, "U", "D"), LR(yaw, "L", "R"),
                menv ? "----" : LR(rollCmd, "L", "R"), menv ? "----" : LR(aoaCmd, "U", "D"),
                LR(0, "L", "R") };
            var nms = new string[] { "aR", "aP", "aY", "gR", "gP", "gY" };
            // Six values in two rows of three columns: column spacing ga[1], first row at ga[2],
            // second at ga[3].
            for (int gi = 0; gi < 6; gi++) Text(S(nms[gi]), vals[gi], ga[0] + Tdm.Mod(gi, 3) * ga[1], gi < 3 ? ga[2] : ga[3], 1);
            // error, tapes and indicators last
            var lnames = new string[] { "rp", "rq", "rr" };
            for (int ii = 0; ii < 3; ii++)
            {
                Bar(S("t" + lnames[ii]), "tri", lnames[ii], rates[ii]);
                // With no commanded-rate list, the command arrows are hidden instead of drawn.
                if (t != null) Bar(S("c" + lnames[ii]), "arr", lnames[ii], Tdm.D(t[ii])); else Off(S("c" + lnames[ii]));
            }
            // With the no-commands flag set, the bank and AOA error tapes are hidden, since both
            // depend on the commands.
            if (menv) { Off(S("teb")); Off(S("tea")); } else { Bar(S("teb"), "tri", "eb", bank - rollCmd); Bar(S("tea"), "tri", "ea", aoaCmd - aoa); }
            Bar(S("tey"), "tri", "ey", yaw);
        }
    }
}
