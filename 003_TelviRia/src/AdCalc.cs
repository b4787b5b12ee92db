/*
 * Turns an ascent-guidance lexicon and a list of per-tick reads into a queue of display operations
 * for two alternating pages. The parity of adCyc picks the page: even cycles draw the engine page
 * and odd cycles draw a trajectory page. Page routines place sprites, text and bars through Put,
 * Text and Bar. These compare against the cache held in each slot list and append widget, op code
 * and value triples to Ops only for what changed. Every slot shown in a cycle is stamped with
 * adCyc, and Sweep hides any visible slot left unstamped, so a routine only draws what should
 * appear. Draw calls Load every tick; history, freeze levels and the settle filter persist in E
 * between calls.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using static TelviRia.Adm;

namespace TelviRia
{
    public class AdCalc
    {
        /// <summary>
        /// Supplies every raw value by name and performs all reads and writes of slot lists and
        /// persistent state through its L/LS, G/S and X/XS accessors.
        /// </summary>
        public AdEnv E;
        /// <summary>
        /// Converts a vector-valued input Structure to Vector3d; used for the attitude axes in
        /// reads 15 to 17, 19 and 20 and for the vector in tj[2].
        /// </summary>
        Func<Structure, Vector3d> vin;
        double AD_FIT_IN, AD_FT, AD_NM, AD_RHO0, AD_KT, AD_HIST_S, AD_ET_SEP_S;
        double AD_IMG_DY, AD_TXT_DY, AD_FLOW_PX, AD_ROW_DY, AD_HDR_DY, AD_DRP_X, AD_TICK_CW;
        double AD_ENG_BAR_HW, AD_ENG_BAR_YB, AD_TM_DRIFT, AD_TM_HOLD, AD_TM_JUMP, AD_DT;
        bool AD_TICK_FRZ_1EO, AD_TM_WAIT;
        string AD_DIR, AD_YELLOW, AD_RED, AD_DIM;
        double ASC_PL_TO_KSP, ASC_VDMAG, ASC_ROLL_RATE, ASC_MECO_H, ASC_GAMD, ASC_R;
        double[] ASC_RTLS_A_MECO;
        string adFill, adFillDim, adBlank;
        /// <summary>
        /// adBox receives the page background op; adCycS is the stamp written into slot index 6 of
        /// every slot drawn this cycle.
        /// </summary>
        Structure adFillS, adFillDimS, adBlankS, adBox, adCycS;
        double adCyc;
        /// <summary>
        /// adS maps slot names to slot lists; adOut is keyed by engine letter (Eng checks L, C and
        /// R) and its count drives the freeze levels; adFrzM and adFrzL hold frozen tick values and
        /// frozen abort lines; adTmS holds the TmSettle filter state.
        /// </summary>
        Lexicon adGeo, adBnd, adSpr, adS, adOut, adFrzM, adTmS;
        /// <summary>
        /// AD_TICK_1EO maps an abort name to the one single-engine-out tick still relevant under
        /// it; AD_TICKS gives the order in which ticks are frozen and listed.
        /// </summary>
        Lexicon AD_TICK_LAB, AD_TICK_1EO;
        ListValue adFrzL;
        List<string> AD_TICKS, AD_TICKS_1EO;
        Lexicon asc;
        ListValue inp;
        /// <summary>
        /// Indexes 1 to 3 are filled by Draw from reads 21 to 23 and read by Cont; index 0 is not
        /// set here.
        /// </summary>
        string[] site = new string[4];
        public List<Structure> Ops = new List<Structure>();
        /// <summary>
        /// Display names for RTLS mode codes, matched case-insensitively; codes without an entry
        /// are shown upper-cased.
        /// </summary>
        static readonly Dictionary<string, string> RNames = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase) {{"fd","DISSIP"}, {"turn","PPA"}, {"fb","FLYBACK"},
            {"fc","FLYBACK"}, {"ppd","PPD"}, {"m5","5"}};

        /// <summary>
        /// The middle element of each Ops triple, telling which property of the widget the third
        /// element sets.
        /// </summary>
        public const int OP_TEXT = 0, OP_IMAGE = 1, OP_WIDTH = 2, OP_HEIGHT = 3,
            OP_MH = 4, OP_MV = 5, OP_ALIGN = 6, OP_BG = 7;

        public AdCalc(AdEnv e, Func<Structure, Vector3d> vi) { E = e; vin = vi; }
        /// <summary>
        /// Reads a named raw value from E and converts it to a double.
        /// </summary>
        double GD(string n) { return D(E.Raw(n)); }
        /// <summary>
        /// Throws unless the Structure is a list; each element is converted to text with T.
        /// </summary>
        static List<string> SList(Structure s)
        {
            ListValue lv = s as ListValue;
            if (lv == null) throw new Exception("not a LIST");
            List<string> l = new List<string>();
            foreach (Structure x in lv) l.Add(T(x));
            return l;
        }
        static Lexicon Lx(Structure s) { Lexicon l = s as Lexicon; if (l == null) throw new Exception("not a LEXICON"); return l; }
        static ListValue Ls(Structure s) { ListValue l = s as ListValue; if (l == null) throw new Exception("not a LIST"); return l; }
        /// <summary>
        /// Lexicon keys are wrapped as StringValue so plain C# strings can be used for lookups.
        /// </summary>
        static Structure K(Lexicon x, string k) { return x[new StringValue(k)]; }
        static bool Has(Lexicon x, string k) { return x.ContainsKey(new StringValue(k)); }
        /// <summary>
        /// Re-reads the named geometry list from adGeo on every call and converts each element to a
        /// double; a non-list entry throws.
        /// </summary>
        double[] Geo(string k) { ListValue g = Ls(K(adGeo, k)); double[] o = new double[g.Count]; for (int i = 0; i < g.Count; i++) o[i] = D(g[i]); return o; }
        ListValue Slot(string n) { return Ls(K(adS, n)); }

        public void Load()
        {
            // Runs at the start of every Draw, so values changed in E between ticks take effect on
            // the next tick.
            AD_FT = GD("AD_FT"); AD_NM = GD("AD_NM"); AD_RHO0 = GD("AD_RHO0"); AD_KT = GD("AD_KT");
            AD_HIST_S = GD("AD_HIST_S"); AD_ET_SEP_S = GD("AD_ET_SEP_S");
            AD_IMG_DY = GD("AD_IMG_DY"); AD_TXT_DY = GD("AD_TXT_DY"); AD_FLOW_PX = GD("AD_FLOW_PX");
            AD_FIT_IN = GD("AD_FIT_IN"); AD_ROW_DY = GD("AD_ROW_DY"); AD_HDR_DY = GD("AD_HDR_DY"); AD_DRP_X = GD("AD_DRP_X");
            AD_TICK_CW = GD("AD_TICK_CW"); AD_ENG_BAR_HW = GD("AD_ENG_BAR_HW"); AD_ENG_BAR_YB = GD("AD_ENG_BAR_YB");
            AD_TM_DRIFT = GD("AD_TM_DRIFT"); AD_TM_HOLD = GD("AD_TM_HOLD"); AD_TM_JUMP = GD("AD_TM_JUMP"); AD_DT = GD("AD_DT");
            AD_TICK_FRZ_1EO = B(E.Raw("AD_TICK_FRZ_1EO")); AD_TM_WAIT = B(E.Raw("AD_TM_WAIT"));
            AD_DIR = T(E.Raw("AD_DIR")); AD_YELLOW = T(E.Raw("AD_YELLOW")); AD_RED = T(E.Raw("AD_RED")); AD_DIM = T(E.Raw("AD_DIM"));
            ASC_PL_TO_KSP = GD("ASC_PL_TO_KSP"); ASC_VDMAG = GD("ASC_VDMAG"); ASC_ROLL_RATE = GD("ASC_ROLL_RATE");
            ASC_MECO_H = GD("ASC_MECO_H"); ASC_GAMD = GD("ASC_GAMD"); ASC_R = GD("ASC_R");
            // Copied element by element into a plain array so later draws index it without
            // conversion.
            ListValue ar = Ls(E.Raw("ASC_RTLS_A_MECO")); ASC_RTLS_A_MECO = new double[ar.Count];
            for (int i = 0; i < ar.Count; i++) ASC_RTLS_A_MECO[i] = D(ar[i]);
            adFillS = E.Raw("adFill"); adFill = T(adFillS); adFillDimS = E.Raw("adFillDim"); adFillDim = T(adFillDimS); adBlankS = E.Raw("adBlank"); adBlank = T(adBlankS);
            adBox = E.Raw("adBox"); adGeo = Lx(E.Raw("adGeo")); adBnd = Lx(E.Raw("adBnd")); adSpr = Lx(E.Raw("adSpr"));
            adS = Lx(E.Raw("adS")); adOut = Lx(E.Raw("adOut")); adFrzM = Lx(E.Raw("adFrzM"));
            adTmS = Lx(E.Raw("adTmS")); adFrzL = Ls(E.Raw("adFrzL"));
            AD_TICK_LAB = Lx(E.Raw("AD_TICK_LAB")); AD_TICK_1EO = Lx(E.Raw("AD_TICK_1EO"));
            AD_TICKS = SList(E.Raw("AD_TICKS")); AD_TICKS_1EO = SList(E.Raw("AD_TICKS_1EO"));
            // Kept both as a Structure (written as the slot stamp) and as a number (compared in
            // Sweep and tested for parity in Draw).
            adCycS = E.Raw("adCyc"); adCyc = D(adCycS);
        }

        // Install-time validation: run once at arming so every grid entry and slot below exists.
        public void Setup()
        {
            // Load must come first so adGeo and adS are filled before they are probed.
            Load();
            foreach (string g in new[] { "clock_px", "abt_px", "msg_px", "bar1_px", "bar2_px", "t1_field_px",
                    "t2_field_px", "t1_keas_px", "t2_dhd_px", "t2_g_px", "r2_bar_px", "r2_field_px", "pred_r2",
                    "r2_g_px", "r2_lr_px", "t1_rpy_px", "t2_rpy_px", "t2_hdot_px", "t1_col_px", "t2_col_px",
                    "t1_lr_px", "t2_lr_px", "eng_bar_px", "eng_ssme_x", "eng_srb_x", "eng_val_px",
                    "eng_list_px", "barlab_px", "hdnom", "pred_s", "pclo" })
                Geo(g);
            // Header and message slots exist twice: bare for the trajectory page and with prefix e
            // for the engine page, matching the pre argument of Common.
            foreach (string u in new[] { "", "e" })
            {
                Slot(u + "met"); Slot(u + "warn");
                for (int j = 0; j < 3; j++)
                { Slot(u + "ab" + j); Slot(u + "m" + j); }
            }
            // Numbered runs are probed at selected members, for example c0 and c8 for the nine
            // trajectory columns and tk7 and tl7 for the last of eight ticks.
            foreach (string n in new[] { "bar", "veh", "p1", "p2", "ptr1", "ptr2", "c0", "c8", "r0", "r2", "hdot",
                    "lr0", "lr2", "dr0", "dr1", "tk7", "tl7", "b0", "b4", "v0", "v4", "s0", "s4", "l0", "l6" })
                Slot(n);
            // These four entries are later read as lists: the two sweep lists, the history buffer
            // and the message list.
            Ls(E.Raw("adAll")); Ls(E.Raw("adAllE")); Ls(E.Raw("adHist")); Ls(E.Raw("adMsgs"));
        }

        // ===== emission onto the op queue =====

        void Op(Structure w, int code, Structure v) { Ops.Add(w); Ops.Add(ScalarValue.Create(code)); Ops.Add(v); }
        /// <summary>
        /// Stamps the slot every time; only an off-to-on change emits anything, and then only for
        /// kind B, which has its stored fill at index 16 re-applied.
        /// </summary>
        void SlotOn(ListValue sl) { E.LS(sl, 6, adCycS); if (!B(E.L(sl,5))) {
            if (SEq(T(E.L(sl,15)), "B")) Op(((ListValue)sl)[0], OP_BG, E.L(sl,16)); E.LS(sl, 5, BooleanValue.True); } }
        /// <summary>
        /// Clearing index 2 forces the next Put or Text to re-send content. The cached pixel
        /// position is kept, so re-showing at the same place emits no move.
        /// </summary>
        void SlotOff(ListValue sl) { if (B(E.L(sl,5))) {
            string t = T(E.L(sl,15));
            if (SEq(t, "T")) Op(((ListValue)sl)[0], OP_TEXT, new StringValue(""));
            else if (SEq(t, "I")) Op(((ListValue)sl)[0], OP_IMAGE, adBlankS);
            else Op(((ListValue)sl)[0], OP_BG, adBlankS);
            E.LS(sl, 2, new StringValue("")); E.LS(sl, 5, BooleanValue.False); } }
        void Put(ListValue sl, string nm, double x, double y)
        {
            // Fast path: the same sprite at the same requested point only needs the stamp. An
            // empty name never takes this path.
            if (x == D(E.L(sl,11)) && y == D(E.L(sl,12)) && SEq(nm, T(E.L(sl,2))) && nm != "") { SlotOn(sl); return; }
            // An empty name or a sprite missing from adSpr hides the slot.
            if (nm == "" || !Has(adSpr, nm)) { SlotOff(sl); return; }
            ListValue sp = Ls(K(adSpr, nm));
            // A sprite change sends image, width and height together; the sprite entry is image,
            // width, height, x anchor and y anchor.
            if (!SEq(T(E.L(sl,2)), nm)) {
                Op(((ListValue)sl)[0], OP_IMAGE, sp[0]); Op(((ListValue)sl)[0], OP_WIDTH, sp[1]);
                Op(((ListValue)sl)[0], OP_HEIGHT, sp[2]); E.LS(sl, 2, new StringValue(nm)); }
            // The sprite is placed so that its anchor (sp[3], sp[4]) lands on x, y. Example: x
            // 120.4 with anchor 8 gives a pixel x of 112.
            double px = Round(x - D(sp[3])), py = Round(y - D(sp[4]));
            // Margins are clamped at zero. The vertical margin also subtracts AD_IMG_DY and the
            // slot's flow row times AD_FLOW_PX.
            if (px != D(E.L(sl,3)) || py != D(E.L(sl,4))) { Op(((ListValue)sl)[0], OP_MH, N(System.Math.Max(0,px)));
                Op(((ListValue)sl)[0], OP_MV, N(System.Math.Max(0, py - AD_IMG_DY - D(sl[1]) * AD_FLOW_PX)));
                E.LS(sl, 3, N(px)); E.LS(sl, 4, N(py)); }
            E.LS(sl, 11, N(x)); E.LS(sl, 12, N(y)); SlotOn(sl);
        }
        void Text(ListValue sl, string s, double x, double y, double align)
        {
            // Empty text hides the slot rather than sending an empty string.
            if (s == "") { SlotOff(sl); return; }
            if (x == D(E.L(sl,11)) && y == D(E.L(sl,12)) && align == D(E.L(sl,13)) && SEq(s, T(E.L(sl,2)))) { SlotOn(sl); return; }
            // The cache at index 2 holds the unwrapped text, so the bold wrapping does not defeat
            // the equality check.
            if (!SEq(T(E.L(sl,2)), s)) { Op(((ListValue)sl)[0], OP_TEXT, new StringValue(B(E.L(sl,17)) ? "<b>" + s + "</b>" : s)); E.LS(sl, 2, new StringValue(s)); }
            double maxW = D(E.L(sl,14)), mh = maxW, px = Round(x), aln = 0;
            // Align 1 makes x the right edge: the box width is clamped between 1 and maxW and
            // between 1 and px, then shifted left. Example: x 80 and maxW 150 give width 80 at
            // pixel 0. Align 2 centres: x 50 and maxW 200 give width 100 at pixel 0, so the box
            // never needs a negative margin.
            if (align == 1) { mh = System.Math.Max(1, System.Math.Min(maxW, px)); px -= mh; aln = 2; }
            else if (align == 2) { mh = System.Math.Max(2, System.Math.Min(maxW, 2 * px)); px = Round(x - mh / 2); aln = 1; }
            if (!SEq(T(E.L(sl,7)), aln == 2 ? "RIGHT" : aln == 1 ? "CENTER" : "LEFT")) { Op(((ListValue)sl)[0], OP_ALIGN, new StringValue(aln == 2 ? "RIGHT" : aln == 1 ? "CENTER" : "LEFT"));
                E.LS(sl, 7, new StringValue(aln == 2 ? "RIGHT" : aln == 1 ? "CENTER" : "LEFT")); }
            if (D(E.L(sl,8)) != mh) { Op(((ListValue)sl)[0], OP_WIDTH, N(mh)); E.LS(sl, 8, N(mh)); }
            // The baseline shift uses 0.7 of index 9 plus AD_TXT_DY, minus the per-slot offset at
            // index 10.
            double py = Round(y - D(E.L(sl,9))*0.7 - AD_TXT_DY + D(E.L(sl,10)));
            if (px != D(E.L(sl,3)) || py != D(E.L(sl,4))) { Op(((ListValue)sl)[0], OP_MH, N(System.Math.Max(0, px)));
                Op(((ListValue)sl)[0], OP_MV, N(System.Math.Max(0, py - D(sl[1]) * AD_FLOW_PX)));
                E.LS(sl, 3, N(px)); E.LS(sl, 4, N(py)); }
            E.LS(sl, 11, N(x)); E.LS(sl, 12, N(y)); E.LS(sl, 13, N(align)); SlotOn(sl);
        }
        void Bar(ListValue sl, double x0, double y0, double x1, double y1)
        {
            // A size below one pixel after rounding in either direction hides the bar.
            double w = Round(x1 - x0), h = Round(y1 - y0);
            if (w < 1 || h < 1) { SlotOff(sl); return; }
            if (D(E.L(sl,8)) != w) { Op(((ListValue)sl)[0], OP_WIDTH, N(w)); E.LS(sl, 8, N(w)); }
            if (D(E.L(sl,9)) != h) { Op(((ListValue)sl)[0], OP_HEIGHT, N(h)); E.LS(sl, 9, N(h)); }
            double px = Round(x0), py = Round(y0);
            if (px != D(E.L(sl,3)) || py != D(E.L(sl,4))) { Op(((ListValue)sl)[0], OP_MH, N(System.Math.Max(0, px)));
                Op(((ListValue)sl)[0], OP_MV, N(System.Math.Max(0, py - D(sl[1]) * AD_FLOW_PX)));
                E.LS(sl, 3, N(px)); E.LS(sl, 4, N(py)); }
            SlotOn(sl);
        }
        /// <summary>
        /// Stores the fill even while hidden; SlotOn re-applies it when a kind B slot turns on, so
        /// the fill op is only sent immediately if visible.
        /// </summary>
        void BarFill(ListValue sl, Structure f) { if (SEq(T(E.L(sl,16)), T(f))) return;
            E.LS(sl, 16, f); if (B(E.L(sl,5))) Op(((ListValue)sl)[0], OP_BG, f); }
        /// <summary>
        /// Hides any visible slot whose stamp is not the current adCyc, that is, anything not drawn
        /// this cycle.
        /// </summary>
        void Sweep(ListValue lst) { foreach (Structure sX in lst) { ListValue s = (ListValue)sX; if (B(E.L(s,5)) && D(E.L(s,6)) != adCyc) SlotOff(s); } }
        /// <summary>
        /// Emits a background change only when the image path differs from the one stored in adBg.
        /// </summary>
        void SetBg(string nm) { string p = AD_DIR + nm + ".png"; if (!SEq(p, T(E.G("adBg")))) { Op(adBox, OP_BG, new StringValue(p)); E.S("adBg", new StringValue(p)); } }

        // ===== formatting =====

        static string Mmss(double t) { double s = Math.Floor(Math.Max(t, 0)); double m = Mod(s, 60);
            // Example: 125.7 floors to 125 s, shown as 2:05; negative times show 0:00.
            return Num(Math.Floor(s / 60)) + ":" + (m < 10 ? "0" : "") + Num(m); }
        /// <summary>
        /// Pads to exactly nd decimals. Example: Fx(3, 2) turns 3 into 3. and then 3.00.
        /// </summary>
        static string Fx(double x, int nd) {
            string r = Num(Round(x, nd));
            if (nd > 0) { if (r.IndexOf(".", StringComparison.Ordinal) < 0) r += ".";
                while (r.Length - r.IndexOf(".", StringComparison.Ordinal) <= nd) r += "0"; }
            return r; }
        /// <summary>
        /// Zero counts as non-negative and gets a plus sign.
        /// </summary>
        static string Sgn(double x) { double r = Round(x); return (r >= 0 ? "+" : "") + Num(r); }
        /// <summary>
        /// Caps the value at 100 / ASC_PL_TO_KSP before flooring, adding 0.05 so values just under
        /// a whole number round up.
        /// </summary>
        string Pl(double pl) { return Num(Math.Floor(Math.Min(pl, 100 / ASC_PL_TO_KSP) + 0.05)); }
        static string Pad0(double v, int n) { return Num(v).PadLeft(n).Replace(" ", "0"); }
        /// <summary>
        /// Formats as DDD/HH:MM:SS. Example: 90061 s gives 001/01:01:01.
        /// </summary>
        static string Clock(double t) { double s = Math.Floor(Math.Max(t, 0)); double d = Math.Floor(s / 86400);
            double h = Math.Floor(Mod(s, 86400) / 3600), mi = Math.Floor(Mod(s, 3600) / 60), se = Mod(s, 60);
            return Pad0(d, 3) + "/" + Pad0(h, 2) + ":" + Pad0(mi, 2) + ":" + Pad0(se, 2); }
        /// <summary>
        /// g[1] to g[2] is the pixel span and g[3] to g[4] the value range, clamped. Example: with
        /// pixels 300 to 100 and range 0 to 10, a value of 5 maps to 200.
        /// </summary>
        static double ScaleY(double[] g, double val) { double f = (Math.Min(Math.Max(val, g[3]), g[4]) - g[3]) / (g[4] - g[3]); return g[1] + f * (g[2] - g[1]); }
        double[] Field(int k, double x, double y, bool clamp) { return FieldG(Geo("t" + k + "_field_px"), x, y, clamp); }
        /// <summary>
        /// g[0] to g[3] are the box's pixel x, y, width and height; g[4] to g[7] are the data x and
        /// y ranges. fy is inverted so larger values sit higher. With clamp false, a point outside
        /// the range returns null.
        /// </summary>
        static double[] FieldG(double[] g, double x, double y, bool clamp)
        { double fx = (x - g[4]) / (g[5] - g[4]), fy = (y - g[6]) / (g[7] - g[6]);
            if (clamp) { fx = Math.Min(Math.Max(fx, 0), 1); fy = Math.Min(Math.Max(fy, 0), 1); }
            else if (fx < 0 || fx > 1 || fy < 0 || fy > 1) return null;
            return new double[] { g[0] + g[2] * fx, g[1] + g[3] * (1 - fy) }; }
        /// <summary>
        /// True when the sprite's box lies inside g inset by AD_FIT_IN on every side; an unknown
        /// sprite never fits.
        /// </summary>
        bool Fits(string nm, double[] p, double[] g) { if (!Has(adSpr, nm)) return false; ListValue sp = Ls(K(adSpr, nm));
            double px = Round(p[0] - D(sp[3])), py = Round(p[1] - D(sp[4]));
            return px >= g[0] + AD_FIT_IN && px + D(sp[1]) <= g[0] + g[2] - AD_FIT_IN
                && py >= g[1] + AD_FIT_IN && py + D(sp[2]) <= g[1] + g[3] - AD_FIT_IN; }
        /// <summary>
        /// Clamps the anchor point so the whole sprite stays inside g inset by AD_FIT_IN; an
        /// unknown sprite returns p unchanged.
        /// </summary>
        double[] Hold(string nm, double[] p, double[] g) { if (!Has(adSpr, nm)) return p; ListValue sp = Ls(K(adSpr, nm));
            double w = D(sp[1]), h = D(sp[2]), ox = D(sp[3]), oy = D(sp[4]);
            return new double[] { Math.Max(g[0] + ox + AD_FIT_IN, Math.Min(g[0] + g[2] - w + ox - AD_FIT_IN, p[0])),
                Math.Max(g[1] + oy + AD_FIT_IN, Math.Min(g[1] + g[3] - h + oy - AD_FIT_IN, p[1])) }; }
        /// <summary>
        /// Maps a clamped value in g[3] to g[4] onto the pixel x span g[0] to g[1]; callers use
        /// g[2] as the bar's y.
        /// </summary>
        static double BarX(double[] g, double vi) { return g[0] + (Math.Min(Math.Max(vi, g[3]), g[4]) - g[3]) / (g[4] - g[3]) * (g[1] - g[0]); }
        /// <summary>
        /// pr holds flattened x, y pairs with x ascending. It returns the first y below the first
        /// x, the last y above the last x, and interpolates linearly in between. Example: with
        /// pairs (0, 10) and (100, 20), x 50 gives 15.
        /// </summary>
        static double Interp(double[] pr, double x) { if (x <= pr[0]) return pr[1];
            for (int i = 2; i < pr.Length; i += 2) { if (x <= pr[i]) return pr[i - 1] + (x - pr[i - 2]) / (pr[i] - pr[i - 2]) * (pr[i + 1] - pr[i - 1]); }
            return pr[pr.Length - 1]; }

        /// <summary>
        /// An abort boundary from asc.abr.b, converted by AD_FT, overrides the static value in
        /// adBnd.
        /// </summary>
        double Bk(string k) { if (Has(asc, "abr")) { Lexicon b = Lx(K(Lx(K(asc, "abr")), "b")); if (Has(b, k)) return D(K(b, k)) / AD_FT; } return D(K(adBnd, k)); }
        /// <summary>
        /// Without abr the text is CONT; otherwise it depends on whether site n reads NONE.
        /// </summary>
        string Cont(int n) { if (!Has(asc, "abr")) return "CONT"; return SEq(site[n], "NONE") ? "BLUE" : "GREEN"; }
        /// <summary>
        /// Builds the three abort-capability lines: 1EO, 2EO and 3EO.
        /// </summary>
        string[] Modes(double vi)
        {
            string p = "PRESS";
            // Below the PRESS bound, options are appended by threshold. Example: a speed at or
            // above both the ATO and E_TAL bounds but not below NEG_RTN yields ATO TAL.
            if (vi < Bk("PRESS"))
            { p = ""; if (vi >= Bk("ATO")) p = "ATO "; if (vi >= Bk("E_TAL")) p += "TAL ";
              if (vi < Bk("NEG_RTN")) p += "RTLS"; p = p.Trim(); if (p == "") p = Cont(1); }
            // Guidance overrides are applied after the boundary text; a non-CONT abort is applied
            // last, so it wins over eo1_ln.
            if (Has(asc, "eo1_ln")) { string a = T(K(asc, "eo1_ln")); if (a != "") p = a;
              string ab = T(K(asc, "abort")); if (ab != "" && !SEq(ab, "CONT")) p = ab; }
            string e = "PRESS";
            if (vi < Bk("PRESS_2EO")) { e = ""; if (vi >= Bk("ATO_2EO")) e = "ATO "; if (vi >= Bk("TAL_2EO")) e += "TAL"; e = e.Trim(); if (e == "") e = Cont(2); }
            string o = Cont(3);
            if (Has(asc, "eo3_ln")) { string a = T(K(asc, "eo3_ln")); if (a != "") o = a; }
            return new[] { p, e, o };
        }
        /// <summary>
        /// The cut-off velocity tick uses the PEG target while stage-2 guidance runs, and ASC_VDMAG
        /// otherwise.
        /// </summary>
        double Co() { if (B(K(asc, "s2_on"))) return D(K(Lx(K(Lx(K(asc, "g")), "peg")), "VDMAG")) / AD_FT; return ASC_VDMAG / AD_FT; }

        /// <summary>
        /// Ticks listed in AD_TICKS_1EO belong to freeze level 1; all others belong to level 2.
        /// </summary>
        int TickLv(string k) { return LContains(AD_TICKS_1EO, k) ? 1 : 2; }
        /// <summary>
        /// Zero or one engine out gives level 0; two out gives 1; three or more out gives 2.
        /// </summary>
        double FrzLv() { return Math.Min(2, Math.Max(0, adOut.Count - 1)); }
        /// <summary>
        /// With AD_TICK_FRZ_1EO set, ticks freeze one engine earlier than the abort lines do.
        /// </summary>
        double FrzLvTk() { return AD_TICK_FRZ_1EO ? Math.Min(2, adOut.Count) : FrzLv(); }
        bool TickRel(string k)
        {
            string ab = Has(asc, "abort") ? T(K(asc, "abort")) : "";
            if (LContains(AD_TICKS_1EO, k))
                return !Has(AD_TICK_1EO, ab) || SEq(k, T(K(AD_TICK_1EO, ab)));
            // For level-2 ticks: all are relevant with no abort, all but PRESS_2EO under ATO or
            // AOA, only TAL_2EO under TAL, and none under any other abort.
            return ab == "" ? true : (SEq(ab, "ATO") || SEq(ab, "AOA")) ? !SEq(k, "PRESS_2EO") : (SEq(ab, "TAL") && SEq(k, "TAL_2EO"));
        }
        /// <summary>
        /// Rewrites the 2EO line for a chosen ATO, AOA or TAL abort. Lines with none of PRESS, ATO
        /// or TAL pass through unchanged.
        /// </summary>
        static string Rel2(string sel, string tx)
        {
            string[] f = tx.Split(new[] { " " }, StringSplitOptions.None);
            if (LIndexOf(f, "PRESS") < 0 && LIndexOf(f, "ATO") < 0 && LIndexOf(f, "TAL") < 0) return tx;
            if (SEq(sel, "TAL")) return "TAL";
            if (SEq(sel, "ATO") || SEq(sel, "AOA")) { List<string> o = new List<string>();
                // PRESS becomes ATO and duplicate words are dropped. Example: PRESS ATO becomes
                // ATO.
                foreach (string w in f) { string x = SEq(w, "PRESS") ? "ATO" : w; if (!LContains(o, x)) o.Add(x); }
                return string.Join(" ", o.ToArray()); }
            return tx;
        }
        void Ticks(double[] g, double co)
        {
            double[] lab = Geo("barlab_px");
            List<double> vs = new List<double>(); List<string> ls = new List<string>(); List<double> ys = new List<double>(); List<bool> ds = new List<bool>();
            // level-freeze latch: crystallize unreached/unrelated 1EI crossings at their current bound,
            // in listed order; values stick while excluded, resume if selected.
            double hi = FrzLvTk(), lvl = D(E.G("adFrzNM"));
            while (lvl < hi) { lvl++; E.S("adFrzNM", N(lvl));
                // Freezing advances one level per loop and is persisted in adFrzNM, so each level
                // is captured once, at the first draw where the engine-out count reaches it.
                foreach (string k in AD_TICKS) if (TickLv(k) == lvl && TickRel(k))
                    E.XS(adFrzM, k, N(Bk(k))); }
            foreach (string k in AD_TICKS)
            {
                // A frozen tick shows its stored value, and shows nothing if it never froze. A
                // live tick shows only when relevant. The value -1 marks no value and is dropped
                // by the range test unless g[3] allows it.
                double val = -1; bool drop = TickLv(k) <= lvl;
                if (drop) { if (E.XHas(adFrzM, k) && (TickRel(k) || !AD_TICK_FRZ_1EO)) val = D(E.X(adFrzM, k)); }
                else if (TickRel(k)) val = Bk(k);
                if (val >= g[3] && val <= g[4]) { vs.Add(val); ls.Add(T(K(AD_TICK_LAB, k))); ys.Add(lab[3]); ds.Add(drop); }
            }
            // The cut-off tick uses the taller half-height lab[4] and is never dimmed.
            if (co >= g[3] && co <= g[4]) { vs.Add(co); ls.Add("CO"); ys.Add(lab[4]); ds.Add(false); }
            // Insertion sort by value that swaps the label, height and dim lists in step.
            for (int i = 1; i < vs.Count; i++) for (int j = i; j >= 1; j--) if (vs[j - 1] > vs[j])
                { double v = vs[j]; vs[j] = vs[j - 1]; vs[j - 1] = v;
                    string s = ls[j]; ls[j] = ls[j - 1]; ls[j - 1] = s; double y = ys[j]; ys[j] = ys[j - 1]; ys[j - 1] = y;
                    bool d = ds[j]; ds[j] = ds[j - 1]; ds[j - 1] = d; }
            // Right edges of the last label placed in each of the three label rows.
            double[] last = { -999, -999, -999 };
            for (int i = 0; i < Math.Min(vs.Count, 8); i++)
            { double x = BarX(g, vs[i]); BarFill(Slot("tk" + i), ds[i] ? adFillDimS : adFillS);
                Bar(Slot("tk" + i), x - .5, g[2] - ys[i], x + .5, g[2] + ys[i]);
                double w = ls[i].Length * AD_TICK_CW; int lv = 2;
                // Picks the lowest row whose last label ends more than the gap lab[5] before this
                // label starts, and falls back to row 2. Example: a label spanning 85 to 115 takes
                // row 0; the next one starting at 95 moves to row 1.
                for (int j = 2; j >= 0; j--) if (x - w / 2 > last[j] + lab[5]) lv = j;
                last[lv] = x + w / 2;
                Text(Slot("tl" + i), ds[i] ? "<color=" + AD_DIM + ">" + ls[i] + "</color>" : ls[i], x, lab[lv], 2); }
        }

        /// <summary>
        /// Derives the page state from the reads and also updates the rate history, so it must run
        /// once per Draw, on both pages.
        /// </summary>
        AdSt State()
        {
            AdSt s = new AdSt();
            double now = D(inp[0]);
            // MET stays 0 until a lift-off time has been recorded.
            double met = 0; if (D(K(asc, "t_lo")) >= 0) met = now - D(K(asc, "t_lo"));
            string ph = T(K(asc, "phase")); s.met = met; s.ph = ph;
            s.s1 = SEq(ph, "PAD") || SEq(ph, "STAGE1"); s.after = D(K(asc, "t_meco")) >= 0;
            s.vrel = D(inp[1]); s.vi = D(inp[2]); s.h = D(inp[3]); s.hdot = D(inp[4]);
            s.vh = 0; s.hasVl = B(inp[12]); if (s.hasVl) { s.vh = D(inp[13]);
                ListValue vlx = Ls(inp[14]); s.vl = new double[vlx.Count];
                for (int vi = 0; vi < vlx.Count; vi++) s.vl[vi] = D(vlx[vi]); }
            double fsrb = D(inp[9]), fpk = D(inp[10]), fcore = D(inp[11]);
            s.fsrb = fsrb; s.fsrb_pk = fpk;
            // The value shown on the g pointer: reads 9 plus 11, divided by the product of reads 5
            // and 7.
            s.g = (fsrb + fcore) / (D(inp[5]) * D(inp[7]));
            // Follows the form sqrt(2q/ρ0) with q taken as read 6 times read 8 times 1000; the
            // result is divided by AD_KT.
            s.keas = Math.Sqrt(2 * D(inp[6]) * D(inp[8]) * 1000 / AD_RHO0) / AD_KT;
            ListValue h = Ls(E.G("adHist")); ListValue nh = new ListValue();
            foreach (Structure x in h) nh.Add(x);
            ListValue lv = new ListValue();
            lv.Add(inp[0]); lv.Add(inp[1]); lv.Add(inp[2]); lv.Add(inp[3]); lv.Add(inp[4]);
            lv.Add(s.hasVl ? inp[13] : ScalarValue.Create(0)); nh.Add(lv);
            while (nh.Count > 1 && now - D(((ListValue)nh[0])[0]) > AD_HIST_S) nh.RemoveAt(0);
            E.S("adHist", nh); ListValue f = (ListValue)nh[0];
            double d = now - D(f[0]);
            s.vreld = 0; s.vid = 0; s.hdd = 0; s.vhd = 0;
            // Rates are differences between now and the oldest kept sample. Example: vrel 1000 at
            // t 100 and 1040 at t 102 gives 20 per second. Spans under one second, or any time
            // before lift-off, leave the rates at zero.
            if (d >= 1 && met > 0) { s.vreld = (s.vrel - D(f[1])) / d;
                s.vhd = (s.vh - D(f[5])) / d;
                s.vid = (s.vi - D(f[2])) / d; s.hdd = (s.hdot - D(f[4])) / d; }
            return s;
        }
        /// <summary>
        /// Predicts position after dt: x linear in its rate, and altitude quadratic using hdd. Both
        /// are scaled like the field axes.
        /// </summary>
        double[] Pred(AdSt st, double x0, double xd, double dt)
        { double x = x0 + xd * dt, y = st.h + st.hdot * dt + .5 * st.hdd * dt * dt;
            return new double[] { x / AD_FT, y / AD_FT / 1000 }; }
        /// <summary>
        /// Chooses the guidance status text in priority order: after MECO, pad, open loop, MECO
        /// latch, then convergence.
        /// </summary>
        string Guid(AdSt st)
        { if (st.after) { string w = T(K(asc, "why"));
                return SEq(w, "res") ? "MECO LOW LVL" : SEq(w, "out") ? "MECO ENG OUT" : "MECO CUT"; }
            if (SEq(st.ph, "PAD")) { if (Has(asc, "cd_txt")) { string c = T(K(asc, "cd_txt")); if (c != "") return c; } return "READY"; }
            if (!B(K(asc, "s2_on"))) return "OPEN LOOP";
            Lexicon g = Lx(K(asc, "g")), pg = Lx(K(g, "peg"));
            if (B(K(g, "S_MECO"))) return D(K(g, "T_MECO")) >= 0 ? "MECO SET" : "FINE COUNT";
            if (!B(K(pg, "SCONV"))) return "<color=" + AD_YELLOW + ">UNCONV " + T(K(pg, "unconv")) + "</color>";
            return "CONV"; }
        /// <summary>
        /// Returns -1 for no value. A latched MECO time counts down against MET. Without it, TGO_FC
        /// is used if set. Otherwise the PEG TGO is used.
        /// </summary>
        double Tgo(AdSt st)
        { if (st.after || !B(K(asc, "s2_on"))) return -1;
            Lexicon g = Lx(K(asc, "g"));
            if (B(K(g, "S_MECO"))) { if (D(K(g, "T_MECO")) >= 0) return Math.Max(0, D(K(g, "T_MECO")) - st.met);
                if (D(K(g, "TGO_FC")) >= 0) return D(K(g, "TGO_FC")); }
            return D(K(Lx(K(g, "peg")), "TGO")); }
        string Roll(AdSt st)
        { if (SEq(st.ph, "PAD")) return "";
            if (st.s1) return B(K(Lx(K(asc, "s1")), "clear")) && !B(K(asc, "slew")) ? "HEADS DOWN" : "ROLL PGM";
            // Example: at a roll rate of 5 per second, 36 s after t_roll the product reaches 180
            // and the text becomes HEADS UP.
            return D(K(asc, "t_roll")) < 0 ? "HEADS DOWN" : ASC_ROLL_RATE * (st.met - D(K(asc, "t_roll"))) < 180 ? "ROLLING" : "HEADS UP"; }
        // Axis-angle relative attitude via the rotation taking the fore axis onto TGT-FORE.
        internal static double[] RpyErr(Vector3d ff, Vector3d ft, Vector3d fs, Vector3d tf, Vector3d tt)
        {
            // a and b are the target fore axis's components along the body top and side axes; cd
            // is its cosine with the body fore axis.
            double a = Vector3d.Dot(tf, ft), b = Vector3d.Dot(tf, fs), cd = Vector3d.Dot(tf, ff);
            double an = Math.Sqrt(a * a + b * b), ang = Adm.Atan2(an, cd);
            // When the fore axes are nearly aligned or nearly opposite, the swing rotation is
            // undefined. Roll is then read directly in the body frame, and all of the angle goes
            // to the second output.
            if (an < 1e-6 || cd < -0.999999) return new double[] { Adm.Atan2(Vector3d.Dot(tt, fs), Vector3d.Dot(tt, ft)), ang, 0 };
            Vector3d k = Vector3d.Cross(ff, tf);
            // Rodrigues rotation with the unnormalised axis k = ff × tf (length sin θ); dividing
            // by 1 + cd equals the usual (1 − cos θ) term, which the cd guard keeps finite.
            Vector3d fr = ft * cd + Vector3d.Cross(k, ft) + k * (Vector3d.Dot(k, ft) / (1 + cd));
            Vector3d tr = fs * cd + Vector3d.Cross(k, fs) + k * (Vector3d.Dot(k, fs) / (1 + cd));
            // Roll is the target top axis measured in the swung frame; the swing angle is split
            // between the two other outputs by a/an and b/an.
            return new double[] { Adm.Atan2(Vector3d.Dot(tt, tr), Vector3d.Dot(tt, fr)), ang * a / an, ang * b / an };
        }
        void Rpy(string key)
        {
            double[] g = Geo(key);
            // Read 18 gates the computation; without it all three errors show as zero.
            double[] e = B(inp[18]) ? RpyErr(vin(inp[15]), vin(inp[16]), vin(inp[17]), vin(inp[19]), vin(inp[20])) : new[] { 0.0, 0.0, 0.0 };
            string[] nd = { "L", "D", "L" }, nu = { "R", "U", "R" };
            for (int i = 0; i < 3; i++)
            { double v = e[i], r = Round(Math.Abs(v));
                // Example: the second axis at −7.4 rounds to 7 and shows D07; magnitudes are
                // capped at 99 and zero shows as a blank sign.
                string w = " 00"; if (r > 0) w = (v >= 0 ? nu[i] : nd[i]) + (r < 10 ? "0" : "") + Num(Math.Min(r, 99));
                Text(Slot("r" + i), w, g[0], g[1 + i], 0); }
        }
        void Col(string key, string pre, string[] vals)
        { double[] g = Geo(key);
            // Right-aligns each value at g[0] on the rows g[1], g[2] and so on, in slots pre0,
            // pre1 and so on.
            for (int i = 0; i < vals.Length; i++) Text(Slot(pre + i), vals[i], g[0], g[1 + i], 1); }
        string Hilite(string s, string w) {
            string[] f = s.Split(new[] { " " }, StringSplitOptions.None);
            // Only a whole space-separated word matches, and only its first occurrence is
            // coloured.
            int i = LIndexOf(f, w); if (i < 0) return s;
            f[i] = "<color=" + AD_YELLOW + ">" + f[i] + "</color>";
            return string.Join(" ", f); }
        string[] Lines(string[] md)
        {
            string[] ln = { md[0], md[1], md[2] };
            if (Has(asc, "rl2_ln")) { string r = T(K(asc, "rl2_ln")); if (r != "" && Lx(K(asc, "rl")).Count > 0) ln[1] = r; }
            bool eo2 = false; if (Has(asc, "eo2_ln")) { string a = T(K(asc, "eo2_ln")); if (a != "") { ln[1] = a; eo2 = true; } }
            string ab = ""; bool arl = false;
            if (Has(asc, "abort")) { string a = T(K(asc, "abort")); if (SEq(a, "CONT")) arl = true; else if (a != "") ab = a; }
            // The 2EO line is rewritten for the chosen abort unless it came from eo2_ln or the
            // abort is RTLS.
            if (!eo2 && !SEq(ab, "RTLS")) ln[1] = Rel2(ab, ln[1]);
            for (int i = 0; i < 2; i++) { string w = ab; if (i == 1 && (arl || eo2 && SEq(ab, "RTLS"))) w = ln[1]; if (w != "" && (i == 0 || eo2)) ln[i] = Hilite(ln[i], w); }
            // With three or more engines out, the 3EO line is coloured yellow.
            if (adOut.Count >= 3 && ln[2] != "") ln[2] = "<color=" + AD_YELLOW + ">" + ln[2] + "</color>";
            double frz = FrzLv();
            while (D(E.G("adFrzNL")) < frz) { int i = (int)D(E.G("adFrzNL"));
                E.LS(adFrzL, i, new StringValue(ln[i].Replace("<color=" + AD_YELLOW + ">", "").Replace("</color>", "")));
                E.S("adFrzNL", N(D(E.G("adFrzNL")) + 1)); }
            // Frozen lines always show their stored text dimmed, even if the live text has
            // changed.
            for (int i = 0; i < D(E.G("adFrzNL")); i++) { string f = T(E.L(adFrzL, i)); ln[i] = f == "" ? "" : "<color=" + AD_DIM + ">" + f + "</color>"; }
            return ln;
        }
        string Mode(string[] allowed)
        { if (Has(asc, "abort")) { string a = T(K(asc, "abort")); foreach (string w in allowed) if (SEq(w, a)) return a.ToLower(); } return "ascent"; }
        void Common(AdSt st, string pre)
        {
            double[] cp = Geo("clock_px"); double[] ap = Geo("abt_px"); double[] mp = Geo("msg_px");
            Text(Slot(pre + "met"), Clock(st.met), cp[0], cp[1] - AD_HDR_DY, 1);
            // The abort lines are drawn only before MECO; afterwards their slots go unstamped and
            // are swept.
            if (!st.after) { string[] ln = Lines(Modes(st.vi / AD_FT));
                for (int j = 0; j < 3; j++) Text(Slot(pre + "ab" + j), ln[j], ap[1], ap[2 + j], 0); }
            int sh = 0; string wn = T(E.Raw("adWarn"));
            // A warning takes the first message row and pushes messages down, so at most three
            // rows are used in total.
            if (wn != "") { Text(Slot(pre + "warn"), wn, mp[0], mp[1], 0); sh = 1; }
            ListValue msgs = Ls(E.Raw("adMsgs"));
            for (int i = 0; i + sh < 3 && i < msgs.Count; i++) Text(Slot(pre + "m" + (i + sh)), T(msgs[i]), mp[0], mp[1 + i + sh], 0);
        }

        void Traj1(AdSt st)
        {
            // The background name combines page and mode, such as t1_ascent or t1_rtls.
            if (SEq(st.ph, "PAD")) SetBg("t1_launch"); else SetBg("t1_" + Mode(new[] { "RTLS", "TAL" }));
            double[] g = Geo("bar1_px");
            Put(Slot("bar"), "bartri", BarX(g, st.vi / AD_FT), g[2]);
            // On the pad no ticks are drawn. Passing −1 as the cut-off keeps the CO tick off
            // whenever the bar range starts above −1.
            if (!SEq(st.ph, "PAD")) Ticks(g, -1);
            double[] tk = Geo("t1_keas_px");
            Put(Slot("ptr1"), "ewtri", tk[0], ScaleY(tk, st.keas));
            Rpy("t1_rpy_px");
            // The vehicle marker is clamped to the field and held inside it, while predictors are
            // dropped rather than clamped.
            double[] fv = Hold("veh", Field(1, st.vrel / AD_FT, st.h / AD_FT / 1000, true), Geo("t1_field_px"));
            Put(Slot("veh"), "veh", fv[0], fv[1]);
            if (st.met > 0)
            { double[] pr = Pred(st, st.vrel, st.vreld, Geo("pred_s")[0]);
              double[] o = Field(1, pr[0], pr[1], false);
              if (o != null && Fits("pred", o, Geo("t1_field_px"))) Put(Slot("p1"), "pred", o[0], o[1]); }
            string lr = "";
            // A low-thrust note appears while reading 9 is positive but below pclo[0] times its
            // peak.
            if (st.fsrb > 0 && st.fsrb < Geo("pclo")[0] * st.fsrb_pk) lr = "PC<" + Num(Geo("pclo")[1]);
            Col("t1_lr_px", "lr", new[] { Pl(D(K(asc, "kcmd"))), lr });
            Col("t1_col_px", "c", new[] { Fx(st.h / 1000, 1) + "K", Num(Round(st.vrel)), Sgn(st.hdot), Guid(st), Roll(st) });
        }

        void Traj2(AdSt st, ListValue tj)
        {
            SetBg("t2_" + Mode(new[] { "TAL", "ATO", "AOA" }));
            double vi = st.vi / AD_FT;
            double[] g = Geo("bar2_px");
            Put(Slot("bar"), "bartri", BarX(g, vi), g[2]);
            Ticks(g, Co());
            double[] tk = Geo("t2_dhd_px");
            // The pointer shows how far hdot lies from the nominal curve hdnom at the current
            // speed.
            Put(Slot("ptr1"), "ewtri", tk[0], ScaleY(tk, st.hdot / AD_FT - Interp(Geo("hdnom"), vi)));
            double[] hp = Geo("t2_hdot_px");
            Text(Slot("hdot"), Sgn(st.hdot), hp[0], hp[1], 1);
            Rpy("t2_rpy_px");
            double[] fv = Hold("veh", Field(2, vi, st.h / AD_FT / 1000, true), Geo("t2_field_px"));
            Put(Slot("veh"), "veh", fv[0], fv[1]);
            if (!st.after)
            { double[] pt = Geo("pred_s");
              // Two predictors at the pred_s[1] and pred_s[2] horizons go to slots p1 and p2.
              for (int i = 1; i <= 2; i++)
              { double[] pr = Pred(st, st.vi, st.vid, pt[i]);
                double[] o = Field(2, pr[0], pr[1], false);
                if (o != null && Fits("pred", o, Geo("t2_field_px"))) Put(Slot("p" + i), "pred", o[0], o[1]); } }
            double[] tr = Geo("t2_g_px");
            Put(Slot("ptr2"), "ewtri", tr[0], ScaleY(tr, st.g));
            double tgo = Tgo(st);
            // The remaining-tank percentage is tj[3] over et_full, shown only before MECO.
            string lr = ""; if (!st.after && D(K(asc, "et_full")) > 0) lr = Num(Round(100 * D(tj[3]) / D(K(asc, "et_full"))));
            // l2 is the MET at which MECO is expected, or the recorded MECO time afterwards.
            string l2 = ""; if (st.after) l2 = Mmss(D(K(asc, "t_meco"))); else if (tgo >= 0) l2 = Mmss(st.met + tgo);
            Col("t2_lr_px", "lr", new[] { Pl(D(K(asc, "kcmd"))), lr, l2 });
            // The droop pair shows only before MECO, when drp exists and, if cn has entries, while
            // cn.on is false.
            bool show = Has(asc, "drp") && !st.after; if (show && Lx(K(asc, "cn")).Count > 0) show = !B(K(Lx(K(asc, "cn")), "on"));
            if (show) { Lexicon p = Lx(K(asc, "drp"));
                if (B(K(p, "ok"))) { double[] lrp = Geo("t2_lr_px"); string dr0 = "DROOP", dr1 = Num(Round(D(K(p, "PRED")) / 1000)) + "K";
                    if (B(K(p, "S_CDROOP"))) { dr0 = "<color=" + AD_YELLOW + ">" + dr0 + "</color>"; dr1 = "<color=" + AD_YELLOW + ">" + dr1 + "</color>"; }
                    // Droop rows sit one row spacing above the first column row. Example: rows at
                    // 100 and 120 place them at 80.
                    Text(Slot("dr0"), dr0, AD_DRP_X, 2 * lrp[1] - lrp[2], 0); Text(Slot("dr1"), dr1, lrp[0], 2 * lrp[1] - lrp[2], 1); } }
            string s2 = ""; if (st.after) s2 = "0:00"; else if (tgo >= 0) s2 = Mmss(tgo);
            string ptr = "", dtg = ""; if (st.after) { ptr = Num(Round(D(tj[0]) / 1000)) + "K"; dtg = Num(Round(D(tj[1]) / 1000)) + "K"; }
            double meco = ASC_MECO_H, gd = ASC_GAMD;
            // While stage-2 guidance runs, the target altitude and angle come from PEG: RDMAG
            // minus ASC_R, and GAMD.
            if (B(K(asc, "s2_on"))) { Lexicon pg = Lx(K(Lx(K(asc, "g")), "peg")); meco = D(K(pg, "RDMAG")) - ASC_R; gd = D(K(pg, "GAMD")); }
            Col("t2_col_px", "c", new[] { s2, Guid(st), Roll(st), Num(Round(st.vi)), Fx(st.h / 1000, 1) + "K", Fx(meco / 1000, 1) + "K", Fx(gd, 2), ptr, dtg });
        }

        // MM:SS entries wait on the mode clock's own rate filter (AD_TM_* knobs) before being shown.
        bool TmSettle(string md, double t, double mc)
        {
            // With waiting disabled, any non-negative time shows at once.
            if (!AD_TM_WAIT) return mc >= 0;
            // The fd and turn modes and missing times reset the filter, so the time must settle
            // again afterwards.
            if (SEq(md, "fd") || SEq(md, "turn") || mc < 0) { E.XS(adTmS, "on", BooleanValue.False);
                E.XS(adTmS, "ok", N(-1)); E.XS(adTmS, "p", N(-1)); return false; }
            // The first sample only primes the filter.
            if (D(E.X(adTmS, "p")) < 0) { E.XS(adTmS, "p", N(mc)); E.XS(adTmS, "t", N(t));
                return B(E.X(adTmS, "on")); }
            // Samples closer than 0.05 s to the last one are ignored and do not update the stored
            // sample.
            if (t < D(E.X(adTmS, "t")) + .05) return B(E.X(adTmS, "on"));
            double rd = Math.Abs(mc - D(E.X(adTmS, "p")));
            // While shown, a change in the predicted time larger than AD_TM_JUMP hides it. While
            // hidden, the rate of change must stay within AD_TM_DRIFT for AD_TM_HOLD seconds,
            // counted from the sample before the first calm interval. Example: 500 at t 10 and
            // 500.2 at t 11 is a rate of 0.2.
            if (B(E.X(adTmS, "on"))) { if (rd > AD_TM_JUMP) { E.XS(adTmS, "on", BooleanValue.False); E.XS(adTmS, "ok", N(-1)); } }
            else { if (rd / (t - D(E.X(adTmS, "t"))) <= AD_TM_DRIFT) { if (D(E.X(adTmS, "ok")) < 0) E.XS(adTmS, "ok", E.X(adTmS, "t"));
                    if (t - D(E.X(adTmS, "ok")) >= AD_TM_HOLD) E.XS(adTmS, "on", BooleanValue.True); }
                else E.XS(adTmS, "ok", N(-1)); }
            E.XS(adTmS, "p", N(mc)); E.XS(adTmS, "t", N(t)); return B(E.X(adTmS, "on"));
        }
        void TrajR2(AdSt st, ListValue tj)
        {
            // The RTLS page always uses the same background.
            SetBg("r2_rtls");
            Lexicon rl = Lx(K(asc, "rl")), g = Lx(K(asc, "g"));
            double[] gv = st.vl; double vh = st.vh / AD_FT;
            double[] gg;
            // The bar is drawn only while the horizontal speed is negative; otherwise it goes
            // unstamped and is swept.
            if (vh < 0) { gg = Geo("r2_bar_px");
                Put(Slot("bar"), "bartri", BarX(gg, (gv[0] - gv[3]) / ASC_RTLS_A_MECO[1] / AD_NM), gg[2]); }
            Rpy("t2_rpy_px");
            double[] fg = Geo("r2_field_px");
            // The field plots horizontal speed against altitude using r2_field_px directly, not
            // Field.
            double[] fv = Hold("veh", FieldG(fg, vh, st.h / AD_FT / 1000, true), fg);
            Put(Slot("veh"), "veh", fv[0], fv[1]);
            if (!st.after)
            { double[] pt = Geo("pred_r2");
              for (int i = 0; i <= 1; i++)
              { double[] pr = Pred(st, st.vh, st.vhd, pt[i]);
                double[] q = FieldG(fg, pr[0], pr[1], false);
                if (q != null && Fits("pred", q, fg)) Put(Slot("p" + (i + 1)), "pred", q[0], q[1]); } }
            double[] og = Geo("r2_g_px");
            Put(Slot("ptr2"), "ewtri", og[0], ScaleY(og, st.g));
            string mode = T(K(rl, "mode")); double tgo = -1; double ddr = D(tj[4]);
            if (!st.after)
            { double tg = D(K(Lx(K(g, "peg")), "TGO"));
              // The time-to-go source depends on the RTLS mode. The fd, turn, fb and fc modes add
              // tj[4]; a fallback uses a latched MECO time, then tgo_co.
              if (SEq(mode, "fd") || SEq(mode, "turn")) tgo = D(K(rl, "DT_TURN")) + tg + ddr;
              else if (SEq(mode, "fb")) tgo = tg + ddr;
              else if (SEq(mode, "fc")) tgo = Math.Max(0, D(K(rl, "TP_hold")) - st.met) + ddr;
              else if (SEq(mode, "m5")) tgo = Math.Max(0, D(K(rl, "m5_tgo")));
              else if (D(K(g, "T_MECO")) >= 0) tgo = Math.Max(0, D(K(g, "T_MECO")) - st.met);
              else if (D(K(rl, "tgo_co")) >= 0) tgo = D(K(rl, "tgo_co")); }
            string l0 = "";
            if (!st.after && D(K(asc, "et_full")) > 0) l0 = Num(Round(100 * D(tj[3]) / D(K(asc, "et_full"))));
            string l2 = "";
            // After MECO the recorded MECO time is shown; before it, the predicted MECO MET is
            // shown only once TmSettle accepts it.
            if (st.after) l2 = Mmss(D(K(asc, "t_meco")));
            else if (TmSettle(mode, st.met, tgo >= 0 ? st.met + tgo : -1)) l2 = Mmss(st.met + tgo);
            Col("r2_lr_px", "lr", new[] { Pl(D(K(asc, "kcmd"))), l0, l2 });
            string clo = "";
            if (st.after) clo = "0:00";
            else if (SEq(mode, "fd")) { if (Has(rl, "tpa_on") && B(K(rl, "tpa_on")) && D(K(rl, "tpa")) >= 0) clo = "PPA " + Mmss(D(K(rl, "tpa"))); }
            else if (tgo >= 0) clo = Mmss(tgo);
            // After MECO the mode label is fixed to MECO.
            string th = "MECO"; if (!st.after) { string mn; th = RNames.TryGetValue(mode, out mn) ? mn : mode.ToUpper(); }
            Vector3d o2 = vin(tj[2]);
            Vector3d fo = vin(inp[15]), ft = vin(inp[16]), fs = vin(inp[17]);
            double thta = 0, ph = 0;
            // The angles are computed only when tj[2] has a magnitude above 1. The sine is clamped
            // to −1..1 so rounding cannot push Asin out of its domain.
            if (o2.magnitude > 1) { thta = Adm.Atan2(-Vector3d.Dot(o2, ft), Vector3d.Dot(o2, fo));
                ph = Adm.Asin(Math.Max(-1, Math.Min(1, Vector3d.Dot(o2.normalized, fs)))); }
            Col("t2_col_px", "c", new[] { clo, Guid(st), th, Num(Round(gv[0])), Fx(st.h / 1000, 1) + "K", Sgn(st.hdot), Num(Round(thta)), Num(Round(ph)), Num(Round(gv[2] / 1000)) + "K" });
        }

        void Eng(AdSt st, ListValue en)
        {
            double[] bg = Geo("eng_bar_px"), vals = Geo("eng_val_px");
            double hw = AD_ENG_BAR_HW, yb = AD_ENG_BAR_YB;
            double[] xs = Geo("eng_ssme_x"); string[] ehd = { "L", "C", "R" };
            for (int i = 0; i < 3; i++)
            { double x = xs[i]; double pc = 0; string lab = "READY";
              ListValue e = Ls(en[i]);
              // An engine counted in adOut reads OUT before any other state is considered.
              if (B(e[0]))
              { if (Has(adOut, ehd[i])) lab = "<color=" + AD_RED + ">OUT</color>";
                else if (st.after) lab = "SHDN";
                else if (!B(e[1]) && SEq(st.ph, "PAD")) lab = "READY";
                else if (!B(e[1]) || B(e[2])) lab = "<color=" + AD_RED + ">OUT</color>";
                else { lab = "ON"; if (D(e[3]) > 0) pc = D(e[4]) / D(e[3]) * 100 / ASC_PL_TO_KSP; } }
              // The bar is drawn only when pc reaches bg[3]. Its top maps pc, capped at bg[4],
              // onto bg[0]..bg[1], and its bottom is fixed at yb.
              if (pc >= bg[3]) Bar(Slot("b" + i), x - hw, bg[0] + (Math.Min(pc, bg[4]) - bg[3]) / (bg[4] - bg[3]) * (bg[1] - bg[0]), x + hw, yb);
              if (lab == "ON") Text(Slot("v" + i), Pl(pc), x, vals[0], 2);
              Text(Slot("s" + i), lab, x, vals[1], 2); }
            double[] ex = Geo("eng_srb_x");
            for (int i = 0; i < 2; i++)
            { double x = ex[i]; string lab = "SEP";
              if (st.s1)
              { lab = SEq(st.ph, "PAD") ? "READY" : "BURN";
                ListValue e = Ls(en[3 + i]);
                if (B(e[0]))
                { double fu = D(e[1]), ox = D(e[2]);
                  // The ratio ox/fu is drawn unclamped, with 1 placed at bg[1].
                  if (fu > 0 && ox > 0)
                  { double mr = ox / fu;
                    Bar(Slot("b" + (3 + i)), x - hw, bg[0] + mr * (bg[1] - bg[0]), x + hw, yb);
                    Text(Slot("v" + (3 + i)), Num(Round(100 * mr)), x, vals[0], 2); } } }
              Text(Slot("s" + (3 + i)), lab, x, vals[1], 2); }
            string et = "", fu2 = "";
            // Propellant percentages show before MECO and for AD_ET_SEP_S seconds after it.
            if (Ls(K(asc, "ssme")).Count > 0 && (!st.after || st.met < D(K(asc, "t_meco")) + AD_ET_SEP_S))
            { ListValue v = Ls(en[5]);
              // en[5] holds name, amount and capacity triples. Names containing Ox fill the first
              // value and others fill the second; the last match wins.
              for (int i = 0; i + 2 < v.Count; i += 3)
              { double pr = D(v[i + 2]); if (pr <= 0) continue;
                if (T(v[i]).Contains("Ox")) et = Fx(100 * D(v[i + 1]) / pr, 1);
                else fu2 = Fx(100 * D(v[i + 1]) / pr, 1); } }
            string bl3 = ""; ListValue om = Ls(en[6]);
            // en[6] holds amount and maximum pairs; the last pair with a positive maximum gives
            // the percentage.
            for (int i = 0; i + 1 < om.Count; i += 2)
            { double mp = D(om[i + 1]); if (mp > 0) bl3 = Fx(100 * D(om[i]) / mp, 1); }
            string fb = B(en[7]) ? "LOCKED" : "FREE";
            double[] lg = Geo("eng_list_px");
            // The same percentage fills rows 2 and 3. Row 4 is never drawn, so its slot is swept
            // if it was shown.
            string[] k95 = { et, fu2, bl3, bl3, "", B(K(asc, "fc")) ? "ON" : "OFF", fb };
            for (int i = 0; i <= 6; i++) if (i != 4)
                Text(Slot("l" + i), k95[i], lg[0], lg[1 + i], 1);
        }

        // ===== driver: build this tick's ops =====
        public void Draw(Lexicon a, ListValue reads)
        {
            // Ops is rebuilt from empty on every call.
            Ops.Clear(); asc = a; inp = reads; Load();
            for (int i = 1; i <= 3; i++) site[i] = T(((ListValue)reads)[20 + i]);
            AdSt st = State();
            ListValue en = Ls(((ListValue)reads)[24]);
            // Engines on the even tick, trajectory on the odd one.
            if (Mod(adCyc, 2) == 0)
            { Eng(st, en); Common(st, "e"); Sweep(Ls(E.Raw("adAllE"))); return; }
            // Stage 1 takes priority; after it, RTLS data in read 12 selects the RTLS page.
            if (st.s1) Traj1(st);
            else if (st.hasVl) TrajR2(st, en);
            else Traj2(st, en);
            Common(st, "");
            Sweep(Ls(E.Raw("adAll")));
        }
    }
}
