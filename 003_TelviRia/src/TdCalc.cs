/*
 * Turns one guidance snapshot per draw into a flat list of widget commands for two display heads:
 * a vertical situation picture (flight-path bug, energy box, energy strip, readouts) and a
 * horizontal situation picture (ownship, turn-rate predictor, HAC circle, runway, bars, readouts).
 * Draw reloads all config and state through E, then sends the frame to Tick (mode 0) or GrTick
 * (any other mode). Both paths advance the cycle counter, place sprites and text through Put and
 * Text, and end with SweepW. Each slot remembers what it last showed, so a command is emitted only
 * when content, size, alignment, position or visibility changes. Estimates that must carry across
 * draws (energy trend, time-to-HAC filter, heading-rate buffer, zoom latch, dash cache) are stored
 * back through E.S.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    /// <summary>
    /// HUD rendering model: turns the guidance state of one draw into widget ops
    /// (sprites, text, backgrounds) for the vertical and horizontal situation displays.
    /// </summary>
    public class TdCalc
    {
        /// <summary>
        /// Every config value and every piece of cross-draw state is read through E.Raw or E.G and
        /// written back with E.S. Slot entries are read with E.L and written with E.LS.
        /// </summary>
        public TdEnv E;
        /// <summary>
        /// Commands are appended as triples: widget, op code, value. The list is cleared at the
        /// start of each Draw and filled by the rendering calls that follow.
        /// </summary>
        public List<Structure> Ops = new List<Structure>();

        public TdCalc(TdEnv e) { E = e; }

        /// <summary>
        /// These codes go in the middle element of each Ops triple. OP_MH and OP_MV carry
        /// horizontal and vertical pixel positions, and OP_BG carries a background image path.
        /// </summary>
        public const int OP_TEXT = 0, OP_IMAGE = 1, OP_WIDTH = 2, OP_HEIGHT = 3, OP_MH = 4, OP_MV = 5, OP_ALIGN = 6, OP_BG = 7;

        // ---------- typed config access ----------
        double TD_FIT_IN, TD_OFF_X, TD_OFF_Y, TD_IMG_DY, TD_TXT_DY, TD_FLOW_PX, TD_TXT_W;
        double TD_HAC_RMIN, TD_HAC_RMAX, TD_FT, TD_NM, TD_PSF, TD_SB_PCT, TD_BAR_SHOW_S;
        double TD_BAR_MOVE_S, TD_TTH_BLEND_S, TD_TTH_RK, TG_GO, TD_HS_TTH_Z3;
        double TD_HACD_L, TD_HACD_NO, TD_HACD_N, TD_HS_OUT, TD_HS_ZMIN, tdSbCap, tdSbCapM;
        bool TD_TRKUP; double TD_TU_BY, TD_TU_IN;
        double TD_CLD_P, TD_CLD_N, TD_RWD_L, TD_RWS_L, TD_RW_N, TD_RW_STK, TD_RW_DEF;
        /// <summary>
        /// These initial values stay in use when Load's guarded block throws before reaching these
        /// keys, for example when a payload has no TD_RLINE.
        /// </summary>
        double TD_CLD_L = 5.11, TD_CLD_W = 3.12;
        bool TD_RLINE = false;
        string TD_DIR, TD_GR_DIR, TD_GR_HS_BLUE;
        double TG_IPH_STURN, TG_IPH_ACQ, TG_RMINST, TG_PSSTRN, TG_STURN_DELTA;
        double TG_DM_T_HAC_MEP, TG_DM_T_HAC_STRT, TG_RMOH, TG_XALI_X, TG_R1, TG_X_AIM;
        double TG_H_HAC_NEP, TG_H_HAC_MEP, TG_TGGS, TG_P2TRNC1, TG_PSHA3, TG_PSHA_MAX, TG_PSHA_UNWRAP_MIN;
        double TG_DR4;
        Lexicon tdGeo, tdSpr, tdGr, tdSV, tdSH, tdGS;
        ListValue tdAll, tdLogSl;
        Structure tdBoxV, tdBoxH;
        /// <summary>
        /// tdCyc counts draws. Slots stamped with a different value at index 6 are treated as not
        /// drawn this cycle and are hidden by the sweeps.
        /// </summary>
        double tdMm, tdT0, tdMet0, tdCyc;
        bool tdFlash;
        /// <summary>
        /// The same cycle count, kept as the structure that SlotOn writes into slot index 6 and
        /// that is stored under "tdCyc".
        /// </summary>
        Structure tdCycS;
        ListValue tdLog;
        // per-tick IPC data (set at the top of Draw)
        double now;
        /// <summary>
        /// When cyc is set, the draw carries fresh guidance values and the stored trend, filter and
        /// heading samples are refreshed. Otherwise those values are extrapolated from what earlier
        /// draws stored.
        /// </summary>
        bool cyc;
        bool hasDm, hasRwy;
        Structure dmS, rwyS;

        // track-up frame: {xk,yk,cos,sin} + {Xbug,Ybug,ppk}
        double[] tuG = new double[7];
        /// <summary>
        /// lvT gates everything drawn into the vertical slots (SV and the SG extras), and lvB gates
        /// the horizontal slots (SH). Draw sets both from the input list.
        /// </summary>
        bool lvT = true, lvB = true;      // which head we're rendering (A/B)

        /// <summary>
        /// Shorthands that read a config key as a number or as a string.
        /// </summary>
        double GD(string n) { return Tdm.D(E.Raw(n)); }
        string GS(string n) { return Tdm.T(E.Raw(n)); }

        /// <summary>
        /// Casts a payload value to a lexicon and throws at once if it has another type, so a
        /// malformed payload fails at the lookup instead of later.
        /// </summary>
        static Lexicon Lx(Structure s)
        {
            Lexicon l = s as Lexicon;
            if (l == null) throw new Exception("not a LEXICON");
            return l;
        }

        static ListValue Ls(Structure s)
        {
            ListValue l = s as ListValue;
            if (l == null) throw new Exception("not a LIST");
            return l;
        }

        /// <summary>
        /// Throws with the key name when the entry is missing; lookups through K are never silently
        /// defaulted.
        /// </summary>
        static Structure K(Lexicon x, string k)
        {
            StringValue key = new StringValue(k);
            if (!x.ContainsKey(key)) throw new Exception("no key " + k);
            return x[key];
        }

        static bool Has(Lexicon x, string k) { return x.ContainsKey(new StringValue(k)); }
        static double KN(Lexicon x, string k) { return Tdm.D(K(x, k)); }

        /// <summary>
        /// Copies a geometry row from tdGeo into a new array of numbers. Setup calls it only so
        /// that a missing or non-list row throws.
        /// </summary>
        double[] Geo(string k)
        {
            ListValue l = Ls(K(tdGeo, k));
            double[] r = new double[l.Count];
            for (int i = 0; i < l.Count; i++) r[i] = Tdm.D(l[i]);
            return r;
        }

        double[] GrT(string k)
        {
            ListValue l = Ls(K(tdGr, k));
            double[] r = new double[l.Count];
            for (int i = 0; i < l.Count; i++) r[i] = Tdm.D(l[i]);
            return r;
        }

        ListValue SV(string n) { return Ls(K(tdSV, n)); }
        ListValue SH(string n) { return Ls(K(tdSH, n)); }
        ListValue SG(string n) { return Ls(K(tdGS, n)); }

        /// <summary>
        /// Called at the start of every Draw as well as in Setup, so config changes take effect on
        /// the next draw. Any missing key throws, except the two groups read inside try blocks.
        /// </summary>
        public void Load()
        {
            TD_OFF_X = GD("TD_OFF_X"); TD_OFF_Y = GD("TD_OFF_Y"); TD_IMG_DY = GD("TD_IMG_DY");
            TD_TXT_DY = GD("TD_TXT_DY"); TD_FIT_IN = GD("TD_FIT_IN"); tdSbCap = GD("TD_SB_CAP"); tdSbCapM = GD("TD_SB_CAP_M");
            TD_FLOW_PX = GD("TD_FLOW_PX"); TD_TXT_W = GD("TD_TXT_W"); TD_HAC_RMIN = GD("TD_HAC_RMIN");
            TD_HAC_RMAX = GD("TD_HAC_RMAX"); TD_FT = GD("TD_FT"); TD_NM = GD("TD_NM"); TD_PSF = GD("TD_PSF");
            TD_SB_PCT = GD("TD_SB_PCT"); TD_BAR_SHOW_S = GD("TD_BAR_SHOW_S"); TD_BAR_MOVE_S = GD("TD_BAR_MOVE_S");
            TD_TTH_BLEND_S = GD("TD_TTH_BLEND_S"); TD_TTH_RK = GD("TD_TTH_RK"); TG_GO = GD("TG_GO");
            TD_HS_TTH_Z3 = GD("TD_HS_TTH_Z3"); TD_HACD_L = GD("TD_HACD_L"); TD_HACD_NO = GD("TD_HACD_NO");
            TD_HACD_N = GD("TD_HACD_N"); TD_HS_OUT = GD("TD_HS_OUT"); TD_HS_ZMIN = GD("TD_HS_ZMIN");
            TD_TRKUP = Tdm.B(E.Raw("TD_TRKUP")); TD_TU_BY = GD("TD_TU_BY"); TD_TU_IN = GD("TD_TU_IN");
            TD_CLD_P = GD("TD_CLD_P"); TD_CLD_N = GD("TD_CLD_N");
            TD_RWD_L = GD("TD_RWD_L"); TD_RWS_L = GD("TD_RWS_L"); TD_RW_N = GD("TD_RW_N");
            TD_RW_STK = GD("TD_RW_STK"); TD_RW_DEF = GD("TD_RW_DEF");
            TD_RLINE = false;   // older caller payloads: runway line off
            // If TD_RLINE reads but one of the two dash sizes is missing, the catch still turns
            // the runway line off, and TD_CLD_L or TD_CLD_W keeps its previous value.
            try { TD_RLINE = Tdm.B(E.Raw("TD_RLINE")); TD_CLD_L = GD("TD_CLD_L"); TD_CLD_W = GD("TD_CLD_W"); } catch (Exception) { TD_RLINE = false; }
            TD_DIR = GS("TD_DIR"); TD_GR_DIR = GS("TD_GR_DIR"); TD_GR_HS_BLUE = GS("TD_GR_HS_BLUE");
            TG_IPH_STURN = GD("TG_IPH_STURN"); TG_IPH_ACQ = GD("TG_IPH_ACQ"); TG_RMINST = GD("TG_RMINST");
            TG_PSSTRN = GD("TG_PSSTRN"); TG_STURN_DELTA = GD("TG_STURN_DELTA");
            TG_DM_T_HAC_MEP = GD("TG_DM_T_HAC_MEP"); TG_DM_T_HAC_STRT = GD("TG_DM_T_HAC_STRT"); TG_RMOH = GD("TG_RMOH"); TG_XALI_X = GD("TG_XALI_X");
            TG_R1 = GD("TG_R1"); TG_X_AIM = GD("TG_X_AIM"); TG_H_HAC_NEP = GD("TG_H_HAC_NEP");
            TG_H_HAC_MEP = GD("TG_H_HAC_MEP"); TG_TGGS = GD("TG_TGGS"); TG_P2TRNC1 = GD("TG_P2TRNC1");
            TG_PSHA3 = GD("TG_PSHA3"); TG_PSHA_MAX = GD("TG_PSHA_MAX"); TG_PSHA_UNWRAP_MIN = GD("TG_PSHA_UNWRAP_MIN");
            TG_DR4 = GD("TG_DR4");
            TD_HS_LIVE = false; TD_RATE_TAU = 1.0;   // older payloads: disabled (cached + exponential fallbacks)
            // If TD_RATE_TAU reads but TD_HS_LIVE is missing, the read tau is kept while live rate
            // filtering stays off.
            try { TD_RATE_TAU = GD("TD_RATE_TAU"); TD_HS_LIVE = Tdm.B(E.Raw("TD_HS_LIVE")); } catch (Exception) { TD_HS_LIVE = false; }
            tdGeo = Lx(E.Raw("tdGeo")); tdSpr = Lx(E.Raw("tdSpr")); tdGr = Lx(E.Raw("tdGr"));
            tdSV = Lx(E.Raw("tdSV")); tdSH = Lx(E.Raw("tdSH")); tdGS = Lx(E.Raw("tdGS"));
            tdAll = Ls(E.Raw("tdAll")); tdLogSl = Ls(E.Raw("tdLogSl"));
            tdBoxV = (Structure)E.Raw("tdBoxV"); tdBoxH = (Structure)E.Raw("tdBoxH");
            tdMm = GD("tdMm"); tdT0 = GD("tdT0"); tdMet0 = GD("tdMet0");
            tdFlash = Tdm.B(E.Raw("tdFlash"));
            // The cycle count is kept in both forms: the number is compared in the sweeps, and the
            // structure is what gets stamped into slots.
            tdCycS = (Structure)E.Raw("tdCyc"); tdCyc = Tdm.D(tdCycS);
            tdLog = Ls(E.Raw("tdLog"));
        }

        // ---------- one-time check that every geometry row, slot, sprite and state key exists ----------
        public void Setup()
        {
            // Load must run first so that the lexicons checked below are populated. Every check
            // throws on the first missing entry, so Setup either returns with all keys present or
            // stops at the first gap.
            Load();
            string[] geo = { "msg_row_px", "clock_px", "vs_field_px", "vs1_km", "vs2_km", "vs0_km", "hs-1_km", "hs0_km", "hs_field_px",
                             "vs_readout_px", "vs_strip_px", "vs_switch_km", "vs_label_px", "hs_zoom_in", "hs1_km", "hs2_km", "hs3_km",
                             "hs_bar_px", "hs_gsi_px", "hs_readout_px", "log_px" };
            // The results are discarded; each call exists only for the exception it raises when
            // the row is absent.
            foreach (string k in geo) Geo(k);
            string[] gr = { "am_box_px", "am_mach", "am_alpha", "am_qlim" };
            foreach (string k in gr) GrT(k);
            string[] sv = { "met", "bug", "ebox", "ewtri", "ewarr", "mep", "stn", "albox", "r0", "r6", "ph", "zm", "al", "stnl", "mepl", "trml" };
            foreach (string k in sv) SV(k);
            string[] sh = { "met", "bug", "hac", "p1", "p2", "p3", "bar", "gsi", "r0", "r5", "ph", "zm", "al", "b0", "b1", "b2", "log0", "log12" };
            foreach (string k in sh) SH(k);
            // Only the last slot of each numbered family is checked. For example, with TD_HACD_N =
            // 24 this probes "hd23". Hs and TuRwy use indices from 0 up to that bound.
            SH("hd" + Tdm.Num(TD_HACD_N - 1));
            SH("cl0");
            SH("cl" + Tdm.Num(TD_CLD_N - 1));
            SH("rw0");
            SH("rw" + Tdm.Num(TD_RW_N - 1));
            string[] sg = { "am", "nzv", "nzi", "bail", "ecal" };
            foreach (string k in sg) SG(k);
            string[] spr = { "pred", "ewtri", "ebox", "stn", "mep", "ewarr", "bartri", "gsi", "grblank", "vsbug_p00",
                             "hacd_00", "cld_00", "rwd_00", "rws_00", "hsbug_000" };
            foreach (string k in spr)
                if (!Has(tdSpr, k)) throw new Exception("no sprite " + k);
            // These state entries must already exist, because later code reads them with E.G. The
            // lexicon-typed ones are also type-checked here.
            Lx(E.Raw("tdPrev")); Lx(E.Raw("tdTh")); Lx(E.Raw("tdEnS"));
            E.Raw("tdRate"); E.Raw("tdRtT"); E.Raw("tdZoomLatch"); E.Raw("tdBgV"); E.Raw("tdBgH");
            E.Raw("tdLogDrawn"); E.Raw("tdLastPh"); E.Raw("tdLastMsg"); E.Raw("tdGrPh"); E.Raw("tdGrPsha");
            E.Raw("tdHdKey"); E.Raw("tdHdUsed");
        }

        // ---------- widget slot ops ----------
        void Op(Structure w, int code, Structure v)
        {
            // The triple order (widget, code, value) is the layout the consumer of Ops reads.
            Ops.Add(w);
            Ops.Add(ScalarValue.Create(code));
            Ops.Add(v);
        }

        void SlotOn(ListValue sl)
        {
            // The slot is always stamped with the current cycle, even when nothing is emitted, so
            // the sweep at the end of the draw leaves it visible.
            E.LS(sl, 6, tdCycS);
            // Output is needed only when the slot is currently hidden. The stored content at index
            // 2 is then sent again, because SlotOff replaced it on screen with a blank.
            if (!Tdm.B(E.L(sl, 5)))
            {
                // Index 9 equal to zero marks an image slot. Any other value marks a text slot,
                // and Text also uses that value for vertical placement.
                if (Tdm.D(E.L(sl, 9)) == 0)
                {
                    string nm = Tdm.T(E.L(sl, 2));
                    // An empty stored name means the image slot never held a sprite, so there is
                    // nothing to restore.
                    if (!Tdm.SEq(nm, "")) Op(sl[0], OP_IMAGE, Ls(K(tdSpr, nm))[0]);
                }
                else
                    Op(sl[0], OP_TEXT, new StringValue(Bd(sl, Tdm.T(E.L(sl, 2)))));
                E.LS(sl, 5, BooleanValue.True);
            }
        }

        void SlotOff(ListValue sl)
        {
            // Hiding emits output only for a visible slot. An image slot gets the blank sprite and
            // a text slot gets a single space; the stored content at index 2 is kept so SlotOn can
            // restore it.
            if (Tdm.B(E.L(sl, 5)))
            {
                if (Tdm.D(E.L(sl, 9)) == 0)
                    Op(sl[0], OP_IMAGE, new StringValue(TD_GR_DIR + "grblank.png"));
                else
                    Op(sl[0], OP_TEXT, new StringValue(" "));
                E.LS(sl, 5, BooleanValue.False);
            }
        }

        void Put(ListValue sl, string nm, double x, double y)
        {
            // If the requested anchor point and sprite are the same as last time, no geometry is
            // sent again and the slot is only kept visible. The check uses the requested
            // coordinates at indices 11 and 12, not the rounded pixels.
            if (x == Tdm.D(E.L(sl, 11)) && y == Tdm.D(E.L(sl, 12)) && Tdm.SEq(nm, Tdm.T(E.L(sl, 2))) && !Tdm.SEq(nm, ""))
            {
                SlotOn(sl);
                return;
            }
            // An empty name or an unknown sprite hides the slot instead of throwing.
            if (Tdm.SEq(nm, "") || !Has(tdSpr, nm))
            {
                SlotOff(sl);
                return;
            }
            // A sprite entry holds: [0] image, [1] width, [2] height, [3] x anchor, [4] y anchor.
            // Image, width and height are sent only when the sprite name changes.
            ListValue info = Ls(K(tdSpr, nm));
            if (!Tdm.SEq(Tdm.T(E.L(sl, 2)), nm))
            {
                Op(sl[0], OP_IMAGE, info[0]);
                Op(sl[0], OP_WIDTH, info[1]);
                Op(sl[0], OP_HEIGHT, info[2]);
                E.LS(sl, 2, new StringValue(nm));
            }
            // The anchor is subtracted to get the top-left pixel. For example, x = 100.4 with an x
            // anchor of 8 gives px = round(92.4) = 92.
            double px = Tdm.Round(x - Tdm.D(info[3])), py = Tdm.Round(y - Tdm.D(info[4]));
            if (px != Tdm.D(E.L(sl, 3)))
            {
                // The offset position is floored at zero, but the un-offset px is stored. The
                // change test on the next call therefore compares like with like.
                Op(sl[0], OP_MH, Tdm.N(Math.Max(0, px + TD_OFF_X)));
                E.LS(sl, 3, Tdm.N(px));
            }
            if (py != Tdm.D(E.L(sl, 4)))
            {
                // Vertical placement also subtracts TD_IMG_DY and a flow term: the slot's row
                // count at index 1 times TD_FLOW_PX. For example, 2 rows at 20 px shift the image
                // up by 40.
                Op(sl[0], OP_MV, Tdm.N(Math.Max(0, py + TD_OFF_Y - TD_IMG_DY - Tdm.D(sl[1]) * TD_FLOW_PX)));
                E.LS(sl, 4, Tdm.N(py));
            }
            // The unrounded request is stored for the early-exit test at the top of the next call.
            E.LS(sl, 11, Tdm.N(x));
            E.LS(sl, 12, Tdm.N(y));
            SlotOn(sl);
        }

        string Bd(ListValue sl, string s)
        {
            // Index 14 is a bold flag; when it is set the text is wrapped in bold tags before it
            // is sent.
            if (!Tdm.B(E.L(sl, 14))) return s;
            return "<b>" + s + "</b>";
        }

        void Text(ListValue sl, string s, double x, double y, double align)
        {
            // Empty text hides the slot, so callers can blank a readout simply by passing an empty
            // string, as Hs does with the sixth readout outside phase 1.
            if (Tdm.SEq(s, ""))
            {
                SlotOff(sl);
                return;
            }
            // Same text, position and alignment as last time means only the visibility stamp is
            // needed.
            if (x == Tdm.D(E.L(sl, 11)) && y == Tdm.D(E.L(sl, 12)) && align == Tdm.D(E.L(sl, 13)) && Tdm.SEq(s, Tdm.T(E.L(sl, 2))))
            {
                SlotOn(sl);
                return;
            }
            // The stored plain text at index 2 is compared, not the bold-wrapped string that was
            // sent.
            if (!Tdm.SEq(Tdm.T(E.L(sl, 2)), s))
            {
                Op(sl[0], OP_TEXT, new StringValue(Bd(sl, s)));
                E.LS(sl, 2, new StringValue(s));
            }
            double w = TD_TXT_W;
            double px = Tdm.Round(x);
            string al = "LEFT";
            // Right alignment: x is the right edge, and the box spans from px - w to px. The width
            // is capped at px so the box cannot start left of zero. For example, x = 50 with
            // TD_TXT_W = 120 gives w = 50 and px = 0.
            if (align == 1)
            {
                w = Math.Max(1, Math.Min(TD_TXT_W, px));
                px -= w;
                al = "RIGHT";
            }
            else if (align == 2)
            {
                // Center alignment: the width is capped at 2·px so the left edge stays at or right
                // of zero. For example, x = 40 with TD_TXT_W = 120 gives w = 80 and px = 0.
                w = Math.Max(2, Math.Min(TD_TXT_W, 2 * px));
                px = Tdm.Round(x - w / 2);
                al = "CENTER";
            }
            if (!Tdm.SEq(Tdm.T(E.L(sl, 7)), al))
            {
                Op(sl[0], OP_ALIGN, new StringValue(al));
                E.LS(sl, 7, new StringValue(al));
            }
            if (Tdm.D(E.L(sl, 8)) != w)
            {
                Op(sl[0], OP_WIDTH, Tdm.N(w));
                E.LS(sl, 8, Tdm.N(w));
            }
            // The baseline is shifted up by 0.7 times the slot's index-9 value. Index 10 adds a
            // further per-slot vertical offset when the move is sent.
            double py = Tdm.Round(y - Tdm.D(E.L(sl, 9)) * 0.7);
            // Both coordinates are sent together whenever either one changes, unlike Put, which
            // sends each one only when it changes.
            if (px != Tdm.D(E.L(sl, 3)) || py != Tdm.D(E.L(sl, 4)))
            {
                Op(sl[0], OP_MH, Tdm.N(Math.Max(0, px + TD_OFF_X)));
                Op(sl[0], OP_MV, Tdm.N(Math.Max(0, Tdm.Round(py + TD_OFF_Y - TD_TXT_DY + Tdm.D(E.L(sl, 10)) - Tdm.D(sl[1]) * TD_FLOW_PX))));
                E.LS(sl, 3, Tdm.N(px));
                E.LS(sl, 4, Tdm.N(py));
            }
            E.LS(sl, 11, Tdm.N(x));
            E.LS(sl, 12, Tdm.N(y));
            E.LS(sl, 13, Tdm.N(align));
            SlotOn(sl);
        }

        // slots that were not drawn this cycle are turned off
        void Sweep()
        {
            // Every slot in tdAll that is visible but was not stamped this cycle is hidden. Slots
            // must be stamped by Put, Text or SlotOn during the draw to survive.
            foreach (Structure s in tdAll)
            {
                ListValue sl = Ls(s);
                if (Tdm.B(E.L(sl, 5)) && Tdm.D(E.L(sl, 6)) != tdCyc) SlotOff(sl);
            }
        }

        void SweepW()
        {
            // With both heads active, the full list is swept. With only one head active, only that
            // head's lexicon is swept, so the other head's slots keep whatever they last showed.
            if (lvT && lvB)
            {
                Sweep();
                return;
            }
            if (lvT)
                foreach (Structure s in tdSV.Values)
                {
                    ListValue sl = Ls(s);
                    if (Tdm.B(E.L(sl, 5)) && Tdm.D(E.L(sl, 6)) != tdCyc) SlotOff(sl);
                }
            if (lvB)
                foreach (Structure s in tdSH.Values)
                {
                    ListValue sl = Ls(s);
                    if (Tdm.B(E.L(sl, 5)) && Tdm.D(E.L(sl, 6)) != tdCyc) SlotOff(sl);
                }
        }

        void BgV(string bg)
        {
            // The background is sent only when the path differs from the stored "tdBgV". Repeated
            // draws with the same background add no commands.
            if (!Tdm.SEq(bg, Tdm.T(E.G("tdBgV"))))
            {
                StringValue v = new StringValue(bg);
                Op(tdBoxV, OP_BG, v);
                E.S("tdBgV", v);
            }
        }

        void BgH(string bg)
        {
            if (!Tdm.SEq(bg, Tdm.T(E.G("tdBgH"))))
            {
                StringValue v = new StringValue(bg);
                Op(tdBoxH, OP_BG, v);
                E.S("tdBgH", v);
            }
        }

        double TD_RATE_TAU = 1.0;
        bool TD_HS_LIVE = true;

        // ---------- EnNow ----------
        double[] EnNow(TdTg tg, Lexicon st)
        {
            // -> {drpred, en, eh, eow, hr}; per-cycle tail-trend extrapolation
            Lexicon g = Lx(E.G("tdEnS"));
            // The trend lexicon counts as live once a sample with key "t" has been stored.
            bool live = Has(g, "t");
            if (cyc)
            {
                // On a fresh cycle the guidance values are used as they are, and a new sample is
                // stored together with slopes of en, eh and hr against predicted range.
                double drpred = tg.N("drpred"), en = tg.N("en");
                double eh = tg.N("en_of_dr") - tg.N("href"), hr = tg.N("href");
                double sen = 0, seh = 0, shr = 0;
                if (live)
                {
                    double dd = drpred - KN(g, "d");
                    // Slopes are computed only when predicted range moved by more than 1 m and the
                    // previous sample is under 5 s old. Otherwise they are zero, which avoids
                    // dividing by tiny range steps.
                    if (Math.Abs(dd) > 1 && now - KN(g, "t") < 5)
                    {
                        // Each slope is clamped to ±2 per metre. For example, en dropping by 300
                        // while range drops by 1000 gives a slope of 0.3.
                        sen = Math.Max(-2, Math.Min(2, (en - KN(g, "en")) / dd));
                        seh = Math.Max(-2, Math.Min(2, (eh - KN(g, "eh")) / dd));
                        shr = Math.Max(-2, Math.Min(2, (hr - KN(g, "hr")) / dd));
                    }
                }
                var ns = new Lexicon();
                ns[new StringValue("t")] = Tdm.N(now); ns[new StringValue("d")] = Tdm.N(drpred); ns[new StringValue("en")] = Tdm.N(en);
                ns[new StringValue("eh")] = Tdm.N(eh); ns[new StringValue("hr")] = Tdm.N(hr);
                ns[new StringValue("sen")] = Tdm.N(sen); ns[new StringValue("seh")] = Tdm.N(seh); ns[new StringValue("shr")] = Tdm.N(shr);
                E.S("tdEnS", ns);
                return new[] { drpred, en, eh, tg.N("eow"), hr };
            }
            // Between cycles, with no sample or one older than 5 s, the current guidance values
            // are returned as they are, without extrapolation.
            if (!live || now - KN(g, "t") > 5)
                return new[] { tg.N("drpred"), tg.N("en"), tg.N("en_of_dr") - tg.N("href"), tg.N("eow"), tg.N("href") };
            // The range step since the last sample is estimated as -vh times the elapsed time,
            // with the elapsed time clamped to 0..2 s. For example, vh = 150 and 0.5 s elapsed
            // give sk = -75 m. The stored slopes carry en, eh and hr along with it.
            double sk = -KN(st, "vh") * Math.Max(0, Math.Min(2, now - KN(g, "t")));
            // The fourth value is recomputed from live state: height plus squared surface speed
            // over 2·TG_GO, optionally scaled by the ecompk term.
            double d = KN(st, "h") + Math.Pow(KN(st, "surfv"), 2) / (2 * TG_GO);
            if (tg.Has("ecompk")) d += tg.N("ecompk") * d * KN(st, "hdot");
            return new[]
            {
                KN(g, "d") + sk, KN(g, "en") + KN(g, "sen") * sk, KN(g, "eh") + KN(g, "seh") * sk,
                d, KN(g, "hr") + KN(g, "shr") * sk
            };
        }

        // ---------- TTH continuity filter ----------
        void CycUp() { tdCyc++; tdCycS = Tdm.N(tdCyc); E.S("tdCyc", tdCycS); }

        double TthNow(double est)
        {
            // The filter is refreshed only when no sample exists, or on a fresh cycle at least
            // 0.05 s after the stored sample. Frames in between read the stored line through
            // TthAt.
            Lexicon th = Lx(E.G("tdTh"));
            bool live = Has(th, "t");
            if (!live || (cyc && now > KN(th, "t") + 0.05))
            {
                double rate = 1, off = 0;
                if (live && now - KN(th, "t") < 10)
                {
                    double el = now - KN(th, "t");
                    // The new rate moves part way, by TD_TTH_RK, toward the observed decrease of
                    // the estimate per second, clamped to -0.5..1.5. For example, with the
                    // estimate going from 30 to 29 over 1 s, a stored rate of 1 stays 1.
                    rate = KN(th, "rate") + TD_TTH_RK * (Math.Max(-0.5, Math.Min(1.5, (KN(th, "est") - est) / el)) - KN(th, "rate"));
                    off = TthAt(th, el) - est;
                    // The offset keeps the displayed value continuous when a new estimate jumps.
                    // Jumps of 30 s or more are accepted at once without blending.
                    if (Math.Abs(off) >= 30) off = 0;
                }
                th = new Lexicon();
                th[new StringValue("t")] = Tdm.N(now); th[new StringValue("est")] = Tdm.N(est);
                th[new StringValue("rate")] = Tdm.N(rate); th[new StringValue("off")] = Tdm.N(off);
                E.S("tdTh", th);
            }
            return TthAt(th, now - KN(th, "t"));
        }

        double TthAt(Lexicon th, double el)
        {
            // The value is the estimate minus rate times elapsed time, plus the offset fading
            // linearly to zero over TD_TTH_BLEND_S. For example, est 40, rate 1, off 4, blend 2 s
            // and el = 1 give 40 - 1 + 2 = 41.
            return KN(th, "est") - KN(th, "rate") * el + KN(th, "off") * Math.Max(0, 1 - el / TD_TTH_BLEND_S);
        }

        void SetPrev(Structure psd)
        {
            // Stores the heading sample used by the per-cycle rate in Hs. The rate-buffer keys
            // rpsd, rt and rr are carried over, or seeded from this sample and the cached "tdRate"
            // the first time.
            Lexicon prev = Lx(E.G("tdPrev"));
            var np = new Lexicon();
            np[new StringValue("psd")] = psd; np[new StringValue("t")] = Tdm.N(now);
            if (Has(prev, "rt"))   // carry the shared rate buffer over
            {
                np[new StringValue("rpsd")] = K(prev, "rpsd"); np[new StringValue("rt")] = K(prev, "rt");
                np[new StringValue("rr")] = K(prev, "rr");
            }
            else
            {
                np[new StringValue("rpsd")] = psd; np[new StringValue("rt")] = Tdm.N(now); np[new StringValue("rr")] = E.G("tdRate");
            }
            E.S("tdPrev", np);
        }

        // ---------- flash gate ----------
        bool gdl = false;                 // dashed readouts for unavailable values (this render)
        /// <summary>
        /// Stores the flag both in the field, which this draw reads, and in E, so the next draw's
        /// Load sees it.
        /// </summary>
        void SetFlash(bool f) { tdFlash = f; E.S("tdFlash", f ? (Structure)BooleanValue.True : BooleanValue.False); }

        void FlashStep()
        {
            // With a flash clock, the phase comes from the parity of floor((tdRtT + 0.005) /
            // TD_DT_CS). For example, 1.23 / 0.5 gives floor(2.47) = 2, which is even, so the flag
            // is on. Without a flash clock, the flag toggles on every call.
            if (Tdm.B(E.Raw("tdFlashClk")))
                SetFlash(Tdm.Mod(Math.Floor((Tdm.D(E.Raw("tdRtT")) + 0.005) / GD("TD_DT_CS")), 2) == 0);
            else
                SetFlash(!tdFlash);
        }

        /// <summary>
        /// Wraps into (-180, 180]. For example, 190 becomes -170 and -180 becomes 180.
        /// </summary>
        double Norm180(double x) { while (x > 180) x -= 360; while (x <= -180) x += 360; return x; }

        // ---------- HUD prediction geometry ----------
        // All lengths are metres relative to the aimpoint; xhac/drpred are aimpoint-down metres.
        double XhacOf(bool nep) { return TG_X_AIM - (nep ? TG_H_HAC_NEP : TG_H_HAC_MEP) / TG_TGGS; }
        /// <summary>
        /// DrpredOf adds the fixed aimpoint offset TG_XALI_X to a range. RturnOf evaluates the turn
        /// radius as a quadratic in psha with constant term rf, linear coefficient TG_R1 and
        /// quadratic coefficient r2.
        /// </summary>
        double DrpredOf(double rpred) { return rpred + TG_XALI_X; }
        double RturnOf(double psha, double rf, double r2) { return rf + TG_R1 * psha + r2 * psha * psha; }

        Tuple<double, double, double, double> HacNow(TdTg tg, Lexicon st, Lexicon g)
        {
            // -> {psha, dpsac, marker radius, radius error}
            double rf = tg.N("rf"), r2 = tg.N("r2"), psha0 = KN(g, "psha"), dpsac0 = KN(g, "dpsac");
            // The cached tuple uses this cycle's header values, and it is returned whenever a live
            // recomputation is off, not allowed, or implausible.
            double rturn0 = RturnOf(psha0, rf, r2);
            var cached = Tuple.Create(psha0, dpsac0, rturn0, tg.N("rerrc"));
            if (cyc || !TD_HS_LIVE) return cached;  // this cycle's header update drives the marker
            double iphace = tg.N("iphase");
            double ysgn = tg.N("ysgn");
            double epx = KN(st, "x"), epy = KN(st, "y");
            double dxt = XhacOf(tg.B("nep")) - epx;
            if (iphace == 3 && dxt < TG_DR4) return cached;   // lockout on final
            // The previous cycle's psha is preferred as the basis for the tangent geometry and the
            // unwrap test.
            double psha_prev = tg.Has("psha_prev") ? tg.N("psha_prev") : psha0;
            // The HAC centre sits at ysgn·rf laterally and at XhacOf along track. dxt and dyt are
            // the vector from the ownship to that centre.
            double dyt = ysgn * rf - epy;
            double wp2 = Math.Sqrt(dxt * dxt + dyt * dyt);
            double rt = RturnOf(psha_prev, rf, r2);
            // Length of the tangent from the ownship to the circle. It is zero when the ownship is
            // on or inside the radius, so the tangent angle becomes 90°.
            double wptan = wp2 > rt ? Math.Sqrt(wp2 * wp2 - rt * rt) : 0;
            // Heading of the tangent point, formed from the bearing to the centre minus the
            // tangent angle on the turn side. dpsac is that heading relative to the current
            // heading.
            double pshatp = Norm180(Tdm.Atan2(dyt, dxt) - ysgn * Tdm.Atan2(rt, wptan));
            double dpsac = Norm180(pshatp - KN(st, "psd"));
            double psha_raw = -pshatp * ysgn;
            double yf = epy >= 0 ? 1 : -1;
            double psha;
            // The raw turn angle is unwrapped by a full turn when it has wrapped negative or
            // crossed sides outside the (0, TG_PSHA3] band, or when it has dropped by more than
            // 180° from the previous value. This keeps psha continuous across the ±180 seam.
            if (!(psha_prev > 0 && psha_prev <= TG_PSHA3) && psha_prev > TG_PSHA_UNWRAP_MIN && (psha_raw < -1 || ysgn != yf)
                || (psha_prev > TG_PSHA_UNWRAP_MIN && psha_raw < psha_prev - 180))
                psha_raw += 360;
            // Clamped to 0..TG_PSHA_MAX before the radius is recomputed.
            psha = Math.Max(0, Math.Min(TG_PSHA_MAX, psha_raw));
            if (Math.Abs(psha - psha0) > 45) return cached;   // sanity: never snap
            double rturn = RturnOf(psha, rf, r2);
            // The radius error is the distance to the centre minus the recomputed turn radius. It
            // is positive when outside the circle.
            return Tuple.Create(psha, dpsac, rturn, wp2 - rturn);
        }

        double RateNow(Lexicon st)
        {
            // Heading rate from the shared psd buffer, EMA-filtered (tau=TD_RATE_TAU)
            double cached = Tdm.D(E.G("tdRate"));
            var pv = Lx(E.G("tdPrev"));
            // Without live mode or a rate buffer, the cached per-cycle rate is returned unchanged.
            if (!TD_HS_LIVE || !Has(pv, "rt")) return cached;
            double rel = now - KN(pv, "rt");
            // Calls less than 20 ms after the last buffer update reuse the stored rate, so tiny
            // time steps do not divide a heading change by almost nothing.
            if (rel < 0.02) return KN(pv, "rr");
            double cur = KN(st, "psd");
            double rraw = Norm180(cur - KN(pv, "rpsd")) / rel;
            double prev = KN(pv, "rr");
            // Exponential smoothing by elapsed time. For example, rel = 0.1 s and tau = 1 give a
            // weight of 1 - e^-0.1 ≈ 0.095 toward the raw rate. Tau is floored at 0.05 s.
            double rr = prev + (1 - Math.Exp(-rel / Math.Max(TD_RATE_TAU, 0.05))) * (rraw - prev);
            var np = new Lexicon();
            // psd and t are copied through so the per-cycle sample that SetPrev wrote is not
            // disturbed by the buffer update.
            np[new StringValue("psd")] = K(pv, "psd"); np[new StringValue("t")] = K(pv, "t");
            np[new StringValue("rpsd")] = Tdm.N(cur); np[new StringValue("rt")] = Tdm.N(now); np[new StringValue("rr")] = Tdm.N(rr);
            E.S("tdPrev", np);
            return rr;
        }

        void LogEvent(string s)
        {
            // The stamp is minutes and seconds since tdT0. For example, el = 125.7 gives "02:05".
            // Minutes are not wrapped, so a stamp past 99 minutes grows wider.
            double el = now - tdT0;
            double mm = Math.Floor(el / 60), ss = Math.Floor(Tdm.Mod(el, 60));
            string row = (mm < 10 ? "0" : "") + Tdm.Num(mm) + ":" + (ss < 10 ? "0" : "") + Tdm.Num(ss) + " " +
                s.Substring(0, Math.Min(s.Length, 22));
            var newLog = new ListValue();
            newLog.Add(new StringValue(row));
            // The new row goes first and older rows follow, so index 0 of tdLog is always the
            // newest entry. The message is cut to 22 characters.
            foreach (Structure x in tdLog) newLog.Add(x);
            tdLog = newLog; E.S("tdLog", tdLog);
        }

        // ---------- pixel/screen helpers ----------
        double[] KmPx(double k, double xkm, double ykm)
        {
            // Linear map from km to the field rectangle. Row gg holds [xmin, xmax, ymin, ymax] in
            // km and fd holds [left, top, width, height] in px; y is flipped so height grows
            // upward.
            double[] fd = Geo("vs_field_px");
            double[] gg = Geo("vs" + Tdm.Num(k) + "_km");
            // For example, xkm = 15 on a 10..30 km scale gives uu = 0.25, a quarter of the field
            // width from the left edge.
            double uu = (xkm - gg[0]) / (gg[1] - gg[0]), vv = (ykm - gg[2]) / (gg[3] - gg[2]);
            return new[] { fd[0] + fd[2] * uu, fd[1] + fd[3] * (1 - vv) };
        }

        bool InVs(double k, double xkm, double ykm)
        {
            double[] gg = Geo("vs" + Tdm.Num(k) + "_km");
            // Inclusive bounds, so a point exactly on the scale edge counts as inside.
            return xkm >= gg[0] && xkm <= gg[1] && ykm >= gg[2] && ykm <= gg[3];
        }

        bool Fits(string nm, double x, double y, double[] b)
        {
            if (!Has(tdSpr, nm)) return false;
            ListValue info = Ls(K(tdSpr, nm));
            // The sprite's top-left and bottom-right must both lie inside the rectangle shrunk by
            // TD_FIT_IN on every side. Unknown sprites never fit.
            double px0 = Tdm.Round(x - Tdm.D(info[3])), py0 = Tdm.Round(y - Tdm.D(info[4]));
            return px0 >= b[0] + TD_FIT_IN && px0 + Tdm.D(info[1]) <= b[0] + b[2] - TD_FIT_IN &&
                   py0 >= b[1] + TD_FIT_IN && py0 + Tdm.D(info[2]) <= b[1] + b[3] - TD_FIT_IN;
        }

        bool VsBugLeft(string nm, double x)
        {
            if (!Has(tdSpr, nm)) return false;
            ListValue info = Ls(K(tdSpr, nm));
            return x - Tdm.D(info[3]) + Tdm.D(info[1]) < Geo("vs_readout_px")[0];   // stays left of the readout column
        }

        bool VsShow(string nm, double x, double y)
        {
            if (!Fits(nm, x, y, Geo("vs_field_px"))) return false;
            if (!VsBugLeft(nm, x)) return false;
            // In mode 602, sprites whose box intersects the AM box are rejected; touching edges do
            // not count as overlap.
            if (tdMm == 602 && Has(tdGr, "am_box_px"))
            {
                ListValue info = Ls(K(tdSpr, nm));
                double[] box = GrT("am_box_px");
                double px0 = x - Tdm.D(info[3]), py0 = y - Tdm.D(info[4]);
                if (px0 < box[0] + box[2] && px0 + Tdm.D(info[1]) > box[0] && py0 < box[1] + box[3] && py0 + Tdm.D(info[2]) > box[1])
                    return false;   // no overlap with the 602 AM box
            }
            return true;
        }

        double EwY(double val)
        {
            // Row layout: [0] strip x, [1] pixel for the top value, [2] pixel for the bottom
            // value, [3] and [4] the value range. The value is clamped to the strip, so any
            // out-of-range value pins to an end.
            double[] st = Geo("vs_strip_px");
            double sf = Math.Max(0, Math.Min(1, (val - st[3]) / (st[4] - st[3])));
            return st[2] + (st[1] - st[2]) * sf;
        }

        /// <summary>
        /// For example, -6 gives "vsbug_m06" and 12 gives "vsbug_p12". HsBugName zero-pads to three
        /// digits, so 5 gives "hsbug_005" and 45 gives "hsbug_045".
        /// </summary>
        static string BugName(double gi) { return "vsbug_" + (gi < 0 ? "m" : "p") + (Math.Abs(gi) < 10 ? "0" : "") + Tdm.Num(Math.Abs(gi)); }
        static string HsBugName(double hdg) { return "hsbug_" + (hdg < 10 ? "00" : hdg < 100 ? "0" : "") + Tdm.Num(hdg); }

        string Clock()
        {
            // Elapsed time since tdMet0, floored at zero, formatted as days/hh:mm:ss. For example,
            // 90061 s gives "001/01:01:01".
            double d = Math.Floor(Math.Max(0, now - tdMet0));
            return Tdm.Num(Math.Floor(d / 86400)).PadLeft(3, '0') + "/" + Tdm.Num(Math.Floor(Tdm.Mod(d, 86400) / 3600)).PadLeft(2, '0') +
                   ":" + Tdm.Num(Math.Floor(Tdm.Mod(d, 3600) / 60)).PadLeft(2, '0') + ":" + Tdm.Num(Tdm.Mod(d, 60)).PadLeft(2, '0');
        }

        void LogRows()
        {
            // At most 13 rows are shown, taken from the newest end of tdLog.
            int n = Math.Min(13, tdLog.Count);
            if (tdLog.Count != Tdm.D(E.G("tdLogDrawn")))     // new entry: refresh the 13-row ring
            {
                double[] lg = Geo("log_px");
                for (int i = 0; i < n; i++)
                    Text(Ls(tdLogSl[i]), Tdm.T(tdLog[i]), lg[0], lg[1] + i * lg[2], 0);
                E.S("tdLogDrawn", Tdm.N(tdLog.Count));
            }
            else
                for (int i = 0; i < n; i++)
                    SlotOn(Ls(tdLogSl[i]));
        }

        // ---------- trim readout text ----------
        string TrimTxt(ListValue inp)
        {
            // Input fields: [10] trim available, [11] trim value, [12] second term available, [13]
            // second term value. An unavailable trim gives empty text, which Text turns into a
            // hidden slot.
            if (!Tdm.B(inp[10])) return "";
            double e2 = Tdm.D(inp[11]);
            // Zero or negative values get "U" and positive values get "D", with one decimal. For
            // example, -1.23 gives "U1.2".
            string txts = (e2 <= 0 ? "U" : "D") + Tdm.Num(Tdm.Round(Math.Abs(e2), 1));
            if (Tdm.B(inp[12]) && Math.Abs(Tdm.D(inp[13])) > 0.05)
            {
                double rz = Tdm.D(inp[13]);
                string r = "+" + Tdm.Num(Tdm.Round(Math.Abs(rz), 1));
                // If the combined text would exceed 8 characters, the second term loses its
                // decimal. For example, "D12.5" with "+3.4" would be 9 characters, so it becomes
                // "D12.5+3".
                if (txts.Length + r.Length > 8) r = "+" + Tdm.Num(Tdm.Round(Math.Abs(rz)));
                txts += r;
            }
            return txts;
        }

        // ---------- runway designator ----------
        string RwyName()
        {
            // Hs always calls this, so a mode-0 draw needs the runway flag set in the input.
            if (!hasRwy) throw new Exception("ldRwy has no name");
            return Tdm.T(rwyS);
        }

        // ---------- per-cycle run: slots not drawn this cycle are swept off ----------
        void MsgRow(Func<string, ListValue> sl, TdTg tg, string msg)
        {
            // phase word, zoom flag, message; then the MET row
            double[] mr = Geo("msg_row_px");
            // An explicit phase word, as GrTick supplies, overrides the lookup of iphase in Phs.
            Text(sl("ph"), tg.Has("ph_word") ? tg.S("ph_word") : Phs[(int)tg.N("iphase")], mr[0], mr[3], 0);
            if (tg.Has("zoom") && tg.N("zoom") != 0)
                Text(sl("zm"), "ZOOM", mr[1], mr[3], 0);
            Text(sl("al"), msg, mr[2], mr[3], 2);
            double[] ck = Geo("clock_px");
            Text(sl("met"), Clock(), ck[0], ck[1], 1);   // right-aligned MET row
        }

        void Tick(TdTg tg, Lexicon st, ListValue inp)
        {
            // Order matters: flash state first, then logging, then CycUp before any drawing so
            // that every slot touched afterwards carries this cycle's stamp, and the sweep last.
            FlashStep();
            Lexicon g = Lx(tg["g"]);
            double iphw = tg.N("iphase");
            // A log entry is written only when the phase differs from the stored "tdLastPh".
            if (iphw != Tdm.D(E.G("tdLastPh")))
            {
                LogEvent(Phs[(int)iphw]);
                E.S("tdLastPh", tg["iphase"]);
            }
            string msg = "";
            // The dm_msg text is only logged when it changes. The message shown on screen comes
            // separately from the draw's dmS input below.
            if (!Tdm.SEq(tg.S("dm_msg"), "")) msg = tg.S("dm_msg").Trim();
            if (!Tdm.SEq(msg, Tdm.T(E.G("tdLastMsg"))))
            {
                if (!Tdm.SEq(msg, "")) LogEvent(msg);
                E.S("tdLastMsg", new StringValue(msg));
            }
            string dmT = "";
            if (hasDm) dmT = Tdm.T(dmS);
            msg = "";
            if (!Tdm.SEq(dmT, "")) msg = dmT.Trim();

            CycUp();
            double[] en = EnNow(tg, st);

            if (lvT) Vs(tg, st, g, inp, en);
            if (lvB) Hs(tg, st, g, en);
            if (lvT) MsgRow(SV, tg, msg);
            if (lvB) MsgRow(SH, tg, msg);
            SweepW();

            // The heading sample is refreshed only on fresh cycles, after Hs has already used the
            // previous one to compute the rate.
            if (cyc) SetPrev(K(st, "psd"));
        }

        // vs scale: 2 close in, 0 outside the 602 outer frame, else 1
        double VsK(double d, double h)
        {
            // For example, a range of 8000 m is 8 km; if that is below vs_switch_km, scale 2 is
            // used. In mode 602, range or height beyond the vs1 frame gives scale 0; otherwise
            // scale 1.
            if (d / 1000 < Geo("vs_switch_km")[0]) return 2;
            double[] v1 = Geo("vs1_km");
            if (tdMm == 602)
                if (d / 1000 > v1[1] || h / 1000 > v1[3]) return 0;
            return 1;
        }

        // vertical situation display: flight-path bug, energy box and strip, readouts
        void Vs(TdTg tg, Lexicon st, Lexicon g, ListValue inp, double[] en)
        {
            double dr = en[0];
            double vsv = VsK(dr, KN(st, "h"));
            // The scale number is part of the background file name, so each scale needs its own
            // image.
            string bg = tdMm == 602 ? TD_GR_DIR + "vsit" + Tdm.Num(vsv) + "_602.png" : TD_DIR + "vsit" + Tdm.Num(vsv) + ".png";
            BgV(bg);
            // The speed is floored at 1 to avoid dividing by zero. The angle is rounded to an even
            // value and clamped to -40..14. For example, -7.3 becomes 2·round(-3.65) = -8, which
            // selects "vsbug_m08".
            double gam = Tdm.Atan2(KN(st, "hdot"), Math.Max(KN(st, "surfv"), 1));
            double gi = Math.Max(-40, Math.Min(14, 2 * Tdm.Round(gam / 2)));
            double[] bx = KmPx(vsv, dr / 1000, KN(st, "h") / 1000);
            string sn = BugName(gi);
            if (VsShow(sn, bx[0], bx[1])) Put(SV("bug"), sn, bx[0], bx[1]);

            // The energy box height in km: the recomputed value (en[3]) minus the height error
            // (en[2]).
            double eh = (en[3] - en[2]) / 1000;
            double[] eb = KmPx(vsv, dr / 1000, eh);
            if (InVs(vsv, dr / 1000, eh) && VsShow("ebox", eb[0], eb[1])) Put(SV("ebox"), "ebox", eb[0], eb[1]);

            double sx = Geo("vs_strip_px")[0];
            double[] lb = Geo("vs_label_px");
            double iph = tg.N("iphase");
            // During the S-turn phase the triangle blinks with the flash flag; in every other
            // phase it is always drawn.
            if (iph != TG_IPH_STURN || tdFlash) Put(SV("ewtri"), "ewtri", sx, EwY(en[3] - en[1]));
            // && binds tighter than ||, so the STN marker shows in the S-turn phase, or in
            // acquisition when beyond TG_RMINST with psha below TG_PSSTRN.
            if (iph == TG_IPH_STURN || iph == TG_IPH_ACQ && dr > TG_RMINST && KN(g, "psha") < TG_PSSTRN)
            {
                double sy = EwY(TG_STURN_DELTA);
                Put(SV("stn"), "stn", sx, sy);
                Text(SV("stnl"), "STN", lb[0], sy, 0);
            }
            if (tg.B("mep_avail") && iph == TG_IPH_ACQ && tg.N("t_to_hac") >= TG_DM_T_HAC_MEP)
            {
                double my = EwY(tg.N("emep") - tg.N("en"));
                Put(SV("mep"), "mep", sx, my);
                double ly = my;
                // The MEP label is pushed one label height, lb[3], away from the zero and STN
                // marks. For example, lb[3] = 12, my = 100 and a mark at 105 give ly = 93.
                foreach (double oy in new[] { EwY(0), EwY(TG_STURN_DELTA) })
                    if (Math.Abs(ly - oy) < lb[3]) ly = my < oy ? oy - lb[3] : oy + lb[3];
                Text(SV("mepl"), "MEP", lb[0], ly, 0);
            }
            if (tg.B("strt_avail") && iph == TG_IPH_ACQ && dr > DrpredOf(TG_RMOH) && tg.N("t_to_hac") >= TG_DM_T_HAC_STRT)
                Put(SV("ewarr"), "ewarr", sx, EwY(tg.N("emoh") - tg.N("en")));

            // readouts: speedbrake actual/command, nz, nz command, qbar, trim or qbar ref, mach
            double[] rdv = Geo("vs_readout_px");
            double sb = Tdm.D(inp[9]);
            double sbc = tg.N("dsbc");
            // Above mach tdSbCapM, the commanded speedbrake is capped at tdSbCap, but only when a
            // measured speedbrake value is present.
            if (sb >= 0 && KN(st, "mach") > tdSbCapM) sbc = Math.Min(sbc, tdSbCap);
            string[] rv = { Tdm.Num(Tdm.Round(TD_SB_PCT * (sb >= 0 ? sb : tg.N("dsbc")))), Tdm.Num(Tdm.Round(TD_SB_PCT * sbc)),
                            Tdm.Num(Tdm.Round(tg.Has("nz_meas") ? tg.N("nz_meas") : tg.N("nz_total"), 2)),
                            Tdm.Num(Tdm.Round(tg.N("nz_total"), 2)), Tdm.Num(Tdm.Round(tg.N("qbarf") / TD_PSF)),
                            tdMm == 602 ? TrimTxt(inp) : Tdm.Num(Tdm.Round(tg.N("qbref") / TD_PSF)),
                            Tdm.Num(Tdm.Round(KN(st, "mach"), 2)) };
            for (int i = 0; i < 7; i++)
            {
                ListValue sl = SV("r" + i);
                // In dashed mode, readouts 1 and 3, and readout 0 when no measured speedbrake
                // exists, show "----".
                string txt = gdl && (i == 1 || i == 3 || (i == 0 && sb < 0)) ? "----" : rv[i];
                Text(sl, txt, rdv[1], rdv[2 + i], 1);
            }
            if (tdMm == 602) Text(SV("trml"), "TRIM", rdv[0], rdv[7], 0);
        }

        // zoom out until the point sits within TD_HS_OUT of the level's half-width
        double HsOut(double z, double x, double y)
        {
            // Starting at z, the level steps down until the point lies within TD_HS_OUT times the
            // half-width of that level's centre. The result never goes below TD_HS_ZMIN.
            for (; z > TD_HS_ZMIN; z--)
            {
                double[] l = Geo("hs" + Tdm.Num(z) + "_km");
                double pl = TD_HS_OUT * l[2];
                if (Math.Abs(x - l[0]) <= pl && Math.Abs(y - l[1]) <= pl) return z;
            }
            return TD_HS_ZMIN;
        }

        // hs bug pins inside its level's viewport
        double[] HsPin(string nm, double x, double y, double[] b)
        {
            // The anchor point is clamped so the whole sprite stays TD_FIT_IN + 1 px inside the
            // field. For example, a 20 px wide sprite anchored at 10 in a field starting at 0 with
            // TD_FIT_IN = 2 gets x ≥ 13. Unknown sprites are returned unclamped.
            if (!Has(tdSpr, nm)) return new[] { x, y };
            ListValue info = Ls(K(tdSpr, nm));
            double fin = TD_FIT_IN + 1;
            return new[]
            {
                Math.Max(b[0] + fin + Tdm.D(info[3]), Math.Min(b[0] + b[2] - fin - Tdm.D(info[1]) + Tdm.D(info[3]), x)),
                Math.Max(b[1] + fin + Tdm.D(info[4]), Math.Min(b[1] + b[3] - fin - Tdm.D(info[2]) + Tdm.D(info[4]), y))
            };
        }

        // dashed HAC circle built from hacd_ dashes; cached while centre and radius are unchanged
        void HacArc(double cx, double cy, double rpx, double[] f)
        {
            // The cache key is the rounded centre and radius. While it matches, the same number of
            // dash slots stays on without recomputing them.
            string hk = Tdm.Num(Tdm.Round(cx)) + " " + Tdm.Num(Tdm.Round(cy)) + " " + Tdm.Num(Tdm.Round(rpx));
            if (Tdm.SEq(hk, Tdm.T(E.G("tdHdKey"))))
            {
                double kk = Tdm.D(E.G("tdHdUsed"));
                for (int i = 0; i < kk; i++) SlotOn(SH("hd" + i));
                return;
            }
            E.S("tdHdKey", new StringValue(hk));
            // The dash count follows the circumference, clamped to 8..TD_HACD_N. For example, rpx
            // = 100 and TD_HACD_L = 10 give ceil(62.8) = 63, then the cap.
            double n = Math.Min(TD_HACD_N, Math.Max(8, Math.Ceiling(2 * Math.PI * rpx / TD_HACD_L)));
            int used = 0;
            for (int i = 0; i < n; i++)
            {
                double ad = 360 * i / n;
                // Dash orientation repeats every 180°, so the angle is quantised into TD_HACD_NO
                // steps over a half turn. For example, with 36 steps a dash at 90° uses "hacd_18".
                double nrm = Tdm.Mod(Tdm.Round(ad * TD_HACD_NO / 180.0), TD_HACD_NO);
                string sn = "hacd_" + (nrm < 10 ? "0" : "") + Tdm.Num(nrm);
                // The angle is measured clockwise from screen up: at 0 the dash sits above the
                // centre.
                double px = cx + rpx * Tdm.Sin(ad), py = cy - rpx * Tdm.Cos(ad);
                // Dashes that would leave the field are skipped and slot indices stay packed, so
                // "tdHdUsed" counts only the dashes placed.
                if (Fits(sn, px, py, f)) { Put(SH("hd" + used), sn, px, py); used++; }
            }
            E.S("tdHdUsed", Tdm.N(used));
        }

        // ---------- track-up frame ----------
        // TuRel maps an HS coordinate into the heading frame {xk ahead, yk right}; TuPg places
        // it on the display relative to the ownship point {bx,by}.
        void TuHead(double xk, double yk, double psd) { tuG = new[] { xk, yk, Tdm.Cos(psd), Tdm.Sin(psd), 0, 0, 1 }; }
        /// <summary>
        /// Sets the ownship pixel and scale; it must follow TuHead, which resets these entries to
        /// 0, 0 and 1.
        /// </summary>
        void TuPlace(double bx, double by, double ppk) { tuG[4] = bx; tuG[5] = by; tuG[6] = ppk; }
        /// <summary>
        /// Rotates the offset from the ownship into heading axes: ahead = dx·cos + dy·sin and right
        /// = dy·cos - dx·sin. For a heading where cos is 0 and sin is 1, an offset of (0, 1) comes
        /// out as 1 ahead and 0 right.
        /// </summary>
        double[] TuRel(double xk, double yk)
        {
            double dx = xk - tuG[0], dy = yk - tuG[1];
            return new[] { dx * tuG[2] + dy * tuG[3], dy * tuG[2] - dx * tuG[3] };
        }
        double[] TuPg(double xk, double yk)
        {
            double[] r = TuRel(xk, yk);
            // Right maps to +x on screen and ahead maps to up (-y), both scaled by pixels per km.
            return new[] { tuG[4] + r[1] * tuG[6], tuG[5] - r[0] * tuG[6] };
        }
        // track-up fit test: every point inside the level's frame, scaled by frac
        bool TuHolds(double z, double frac, double[][] pts)
        {
            // The window reaches 2r·TD_TU_BY·frac ahead, 2r·(1 - TD_TU_BY)·frac behind, and r·frac
            // to either side, where r is the level's half-width.
            double r = Geo("hs" + Tdm.Num(z) + "_km")[2];
            foreach (double[] p in pts)
                if (p[0] > 2 * r * TD_TU_BY * frac || p[0] < -2 * r * (1 - TD_TU_BY) * frac ||
                    Math.Abs(p[1]) > r * frac) return false;
            return true;
        }

        /// <summary>
        /// On final (iphase 3) the aim is the aimpoint at the origin; otherwise it is the HAC
        /// centre.
        /// </summary>
        double[] TuAim(double iph, double hx, double hy) { return iph == 3 ? TuRel(0, 0) : TuRel(hx, hy); }
        // the HAC circle's four extreme points, or the aimpoint on final
        double[][] TuPts(double iph, double rkm, double hx, double hy)
        {
            // On final only the aimpoint must fit. Otherwise the four points at ±radius ahead and
            // to the side of the HAC centre must fit.
            if (iph == 3) return new[] { TuRel(0, 0) };
            double[] ha = TuRel(hx, hy);
            return new[] { new[] { ha[0] + rkm, ha[1] }, new[] { ha[0] - rkm, ha[1] },
                           new[] { ha[0], ha[1] + rkm }, new[] { ha[0], ha[1] - rkm } };
        }
        /// <summary>
        /// Same out-zoom rule as HsOut, applied to a single heading-frame point.
        /// </summary>
        double TuOut(double z, double[] a)
        {
            for (; z > TD_HS_ZMIN; z--)
                if (TuHolds(z, TD_HS_OUT, new[] { a })) return z;
            return TD_HS_ZMIN;
        }

        // ---------- runway length of this draw ----------
        double TuRlen() { return rwyLen; }

        // ---------- track-up runway render ----------
        // Either one rendered runway-line layer (TD_RLINE) or runway dash sprites plus
        // cross-line sprites on a fixed grid.
        byte[] rlBuf;
        /// <summary>
        /// rlW, rlH and rlRel record what RlDraw rendered, so that RlFlush can upload it after the
        /// draw.
        /// </summary>
        int rlW, rlH;
        bool rlPending;
        string rlRel = "";
        /// <summary>
        /// The line layer is used only when enabled, when TdLine reports live, when both its slot
        /// and sprite exist, and when the sprite exactly covers the field with a zero anchor.
        /// Otherwise TuRwy falls back to dash sprites.
        /// </summary>
        bool RlOn(double[] f)
        {
            if (!TD_RLINE || !TdLine.Live || !Has(tdSH, "rl") || !Has(tdSpr, "rline")) return false;
            ListValue info = Ls(K(tdSpr, "rline"));
            return Tdm.D(info[1]) == Math.Round(f[2]) && Tdm.D(info[2]) == Math.Round(f[3])
                && Tdm.D(info[3]) == 0 && Tdm.D(info[4]) == 0;
        }

        void RlDraw(double[] f, double rlen)
        {
            ListValue info = Ls(K(tdSpr, "rline"));
            int W = (int)Tdm.D(info[1]), H = (int)Tdm.D(info[2]);
            // For example, a field 480 px wide at 10 px/km gives rXW = 24 km and a line width of
            // 0.09 km, or 0.9 px. The width never drops below 0.045 km.
            double ppk = tuG[6], rXW = f[2] / (2 * ppk);      // half field width, in km
            double vw = Math.Max(0.045 * rXW / 12, 0.045) * ppk; // line width, px
            double[] p0 = TuPg(0, 0);
            double ax = p0[0] - f[0], ay = p0[1] - f[1];      // aimpoint relative to the field origin, px
            double ux = -tuG[3], uy = -tuG[2];                // runway direction on the display
            double uv = rlen / 1000 * ppk;                    // runway length, m -> px
            if (double.IsNaN(ax + ay + ux + uy + uv + vw) || double.IsInfinity(ax + ay + ux + uy + uv + vw)) throw new Exception("runway layer not finite");
            // The buffer is reused between draws and reallocated only when the sprite size
            // changes, at four bytes per pixel.
            if (rlBuf == null || rlBuf.Length != W * H * 4) rlBuf = new byte[W * H * 4];
            TdLine.Render(rlBuf, W, H, ax, ay, ux, uy, uv,
                TD_RW_STK / 2, vw, TD_CLD_L, TD_CLD_W, TD_CLD_P, TD_FIT_IN);
            Put(SH("rl"), "rline", f[0], f[1]);
            rlRel = Tdm.T(info[0]);
            // The upload is not done here; it is marked pending and sent by RlFlush.
            rlW = W; rlH = H; rlPending = true;
        }
        // pending runway-line upload, flushed once per draw
        public void RlReset() { rlPending = false; }
        /// <summary>
        /// Sends at most one upload per pending render and clears the flag first, so a second call
        /// does nothing.
        /// </summary>
        public void RlFlush()
        {
            if (!rlPending) return;
            rlPending = false;
            TdLine.Upload(rlRel, rlBuf, rlW, rlH);
        }

        void TuRwy(double[] f, double rlen)
        {
            // A drawn line layer replaces both the runway dashes and the cross-lines for this
            // draw.
            if (RlOn(f)) { RlDraw(f, rlen); return; }
            double ppk = tuG[6];
            double ux = -tuG[3], uy = -tuG[2];                // runway direction on the display
            double psd = Tdm.Atan2(uy, ux);                   // display angle of the runway
            double[] p0 = TuPg(0, 0);
            double U = rlen / 1000 * ppk;                     // runway length, m -> px
            double U1 = TD_RW_STK / 2, Up = U + TD_RW_STK;    // half stroke, runway plus stroke
            double rwdL = TD_RWD_L;
            // When the runway plus its stroke is shorter than one long dash, the short-dash family
            // and length are used instead.
            string pref = "rwd_"; if (Up < rwdL) { rwdL = TD_RWS_L; pref = "rws_"; }
            string sn = TuName(pref, psd);
            // runway sprites laid end to end from the near end
            double co = Math.Min(TD_RW_N, Math.Max(1, Math.Ceiling(Up / rwdL)));
            for (int i = 0; i < co; i++)
            {
                double os = Up / 2 - U1;
                // Each sprite is centred half a dash further along, and the last one is pulled
                // back so it ends at the far end. For example, Up = 100 and rwdL = 30 give centres
                // at 15, 45, 75 and 85, each minus the half stroke.
                if (Up > rwdL) os = Math.Min(Up - rwdL / 2, i * rwdL + rwdL / 2) - U1;
                double px = p0[0] + ux * os, py = p0[1] + uy * os;
                if (Fits(sn, px, py, f)) Put(SH("rw" + Tdm.Num(i)), sn, px, py);
            }
            string cn = TuName("cld_", psd);
            ListValue info = Has(tdSpr, cn) ? Ls(K(tdSpr, cn)) : null;
            double ox = info == null ? 0 : Tdm.D(info[3]), oy = info == null ? 0 : Tdm.D(info[4]);
            double bx = Tdm.Round(p0[0] - ox) + ox, by = Tdm.Round(p0[1] - oy) + oy;   // snap to whole pixels
            // Cross-line offsets are stepped along the axis where the runway direction moves more,
            // and the other axis is derived from it. This keeps the rounding stable at steep
            // angles.
            bool across = Math.Abs(ux) >= Math.Abs(uy);
            double runX = tuG[4], runY = tuG[5];     // display position of the ownship
            double halfw = f[0] + f[2] - runX, halfh = f[1] + f[3] - runY;
            // rw is the squared distance from the ownship to the farthest field corner, and dp is
            // the squared lateral offset of the ownship from the runway line. When rw > dp, half
            // the visible chord along the line is sqrt(rw - dp).
            double rw = Math.Pow(Math.Max(runX - f[0], halfw), 2) + Math.Pow(Math.Max(runY - f[1], halfh), 2);
            double dp = Math.Pow(tuG[1] * ppk, 2);
            if (rw > dp)
            {
                double halfc = Math.Sqrt(rw - dp), qx = tuG[0] * ppk;
                // Grid indices of cross-lines spaced TD_CLD_P px apart that fall within that chord
                // around the ownship's along-line position.
                double qa = Math.Floor((qx + halfc) / TD_CLD_P), qb = Math.Ceiling((qx - halfc) / TD_CLD_P);
                for (double q = qb; q <= qa; q++)
                {
                    double alx = q * TD_CLD_P;
                    if (alx >= -U1 && alx <= U + U1) continue;   // no cross-line over the runway itself
                    double wq, aq;
                    if (across) { wq = Tdm.Round(alx * ux); aq = Tdm.Round(wq * uy / ux); }
                    else { aq = Tdm.Round(alx * uy); wq = Tdm.Round(aq * ux / uy); }
                    double px = bx + wq, py = by + aq;
                    // The slot index wraps into 0..TD_CLD_N-1 for negative q as well. For example,
                    // q = -1 with 8 slots uses "cl7".
                    if (Fits(cn, px, py, f)) Put(SH("cl" + Tdm.Num(Tdm.Mod(Tdm.Mod(q, TD_CLD_N) + TD_CLD_N, TD_CLD_N))), cn, px, py);
                }
            }
        }

        string TuName(string fam, double ang)
        {
            // The angle is folded into 0..180 (Mod applied twice, with +180 between, so negative
            // inputs fold too), then quantised into TD_HACD_NO steps. For example, -30 folds to
            // 150, which with 36 steps gives "30".
            double nr = Tdm.Mod(Tdm.Round(Tdm.Mod(Tdm.Mod(ang, 180) + 180, 180) * TD_HACD_NO / 180.0), TD_HACD_NO);
            return fam + (nr < 10 ? "0" : "") + Tdm.Num(nr);
        }

        // horizontal situation display: zoom, ownship, predictor, HAC, runway, bar, GSI, readouts
        void Hs(TdTg tg, Lexicon st, Lexicon g, double[] en)
        {
            // per-cycle zoom selection: smallest level holding ownship and HAC, probe forces 3,
            // latch, then zoom out until the aim point fits
            double epx = KN(st, "x") / 1000, epy = KN(st, "y") / 1000;
            // Live or cached HAC values. Item3 is the turn radius in metres and is converted to km
            // for the zoom tests.
            var hac = HacNow(tg, st, g);
            double dzp = hac.Item3 / 1000, xhp = XhacOf(tg.B("nep")) / 1000, yhp = tg.N("ysgn") * tg.N("rf") / 1000;
            double iz3 = Geo("hs_zoom_in")[0];
            double iz = -1;
            double iphace = tg.N("iphase");
            bool upH = TD_TRKUP;
            if (upH)
            {
                TuHead(epx, epy, KN(st, "psd"));
                double[][] pt = TuPts(iphace, dzp, xhp, yhp);
                // Levels are tried in the order 3, 2, 1, and the first one that holds all points
                // is kept.
                foreach (double z in new double[] { 3, 2, 1 })
                    if (iz < 0 && TuHolds(z, TD_TU_IN, pt)) iz = z;
            }
            else
                foreach (double z in new double[] { 3, 2, 1 })
                {
                    double[] l = Geo("hs" + Tdm.Num(z) + "_km");
                    double pl = iz3 * l[2];
                    bool ok = epx >= l[0] - pl && epx <= l[0] + pl && epy >= l[1] - pl && epy <= l[1] + pl;
                    if (iphace != 3)
                    {
                        // Away from final, the HAC circle's bounding square must also fit inside
                        // the same window.
                        if (ok) ok = xhp - dzp >= l[0] - pl && xhp + dzp <= l[0] + pl && yhp - dzp >= l[1] - pl && yhp + dzp <= l[1] + pl;
                    }
                    if (ok && iz < 0) iz = z;
                }
            // When no level fits, the default is 0 in mode 602 and 1 otherwise.
            if (iz < 0) iz = tdMm == 602 ? 0 : 1;   // no level contains both
            // A valid probe forces level 3 during S-turn or acquisition once the time to HAC is at
            // most TD_HS_TTH_Z3.
            if (tg.B("probe_valid"))
                if (iphace == TG_IPH_STURN || iphace == TG_IPH_ACQ)
                    if (tg.N("t_to_hac") <= TD_HS_TTH_Z3) iz = 3;
            // Taking the maximum with the stored latch means this step cannot lower the level
            // below last draw's value. Only the out-zoom step that follows can lower it.
            iz = Math.Max(iz, Tdm.D(E.G("tdZoomLatch")));   // zoom-out latch
            iz = upH ? TuOut(iz, TuAim(iphace, xhp, yhp)) : HsOut(iz, epx, epy);
            E.S("tdZoomLatch", Tdm.N(iz));
            BgH(TD_DIR + "hsit" + Tdm.Num(iz) + (upH ? "t" : "") + ".png");
            double[] l2 = Geo("hs" + Tdm.Num(iz) + "_km");
            double[] hf = Geo("hs_field_px");
            // Pixels per km: field width over twice the level's half-width. For example, 400 px
            // across a 20 km half-width gives 10 px/km.
            double pk = hf[2] / (2 * l2[2]);
            if (upH) TuPlace(hf[0] + hf[2] / 2, hf[1] + TD_TU_BY * hf[3], pk);

            // ownship
            double bx0 = hf[0] + hf[2] / 2 + (epy - l2[1]) * pk, by0 = hf[1] + hf[3] / 2 - (epx - l2[0]) * pk;
            // North-up placement: the lateral coordinate y maps to screen x and the along-track
            // coordinate x maps to screen up, both relative to the level's centre.
            double psdH = KN(st, "psd");
            // Heading is rounded to 5° and wrapped into 0..355 to pick a bug sprite. For example,
            // -7 gives round(-1.4) = -1, so -5 + 360 = 355.
            double yawp = Tdm.Mod(Tdm.Round(psdH / 5) * 5 + 360, 360);
            double[] bpos = HsPin(HsBugName(yawp), bx0, by0, hf);
            string hp = HsBugName(yawp);
            if (upH)
            {
                hp = "hsbug_000";
                // In track-up mode the bug always points up and sits at the ownship pixel set by
                // TuPlace.
                bpos = new[] { tuG[4], tuG[5] };
            }
            if (Fits(hp, bpos[0], bpos[1], hf)) Put(SH("bug"), hp, bpos[0], bpos[1]);

            // heading rate: per-cycle difference, or the filtered buffer
            double rate;
            if (cyc)
            {
                rate = 0;
                Lexicon pv = Lx(E.G("tdPrev"));
                // The fallback rate is the heading change since the previous cycle's sample
                // divided by the elapsed time. It stays zero when no earlier sample exists or no
                // time has passed.
                if (Has(pv, "t") && now > KN(pv, "t")) rate = Norm180(psdH - KN(pv, "psd")) / (now - KN(pv, "t"));
                // When live filtering is on and a buffer exists, the filtered rate replaces the
                // difference. The result is cached in "tdRate" for non-cycle draws.
                if (TD_HS_LIVE && Has(pv, "rt")) rate = RateNow(st);
                E.S("tdRate", Tdm.N(rate));
            }
            else
                rate = RateNow(st);

            // 20/40/60 s predictor: constant speed and turn rate, 20 steps each
            double vh = KN(st, "vh");
            int pn = 1;
            double sx = KN(st, "x"), sy = KN(st, "y");
            foreach (double tp in new double[] { 20, 40, 60 })
            {
                // Each horizon is split into 20 steps. The heading is advanced before each step
                // and the position then moves vh·tp/20 along it. For example, a rate of 3 with tp
                // = 20 turns 3° per 1 s step.
                double px = sx, py = sy, hd = psdH, dh = rate * tp / 20;
                for (int s = 0; s < 20; s++)
                {
                    hd += dh;
                    px += vh * Tdm.Cos(hd) * tp / 20;
                    py += vh * Tdm.Sin(hd) * tp / 20;
                }
                // The same north-up mapping as the ownship; track-up mode replaces it with the
                // heading-frame placement.
                double ppx = hf[0] + hf[2] / 2 + (py / 1000 - l2[1]) * pk, ppy = hf[1] + hf[3] / 2 - (px / 1000 - l2[0]) * pk;
                if (upH) { double[] pu = TuPg(px / 1000, py / 1000); ppx = pu[0]; ppy = pu[1]; }
                if (Fits("pred", ppx, ppy, hf)) Put(SH("p" + pn), "pred", ppx, ppy);
                pn++;
            }

            if (iphace != 3)
            {
                // HAC marker: one sprite on the even-pixel radius grid, else the dashed arc
                double rpxx = dzp * pk;
                // The radius is quantised to even pixels with a floor of TD_HAC_RMIN to pick a
                // circle sprite. For example, 37.4 px gives 2·round(18.7) = 38, which selects
                // "hac_038".
                double rqx = Math.Max(TD_HAC_RMIN, 2 * Tdm.Round(rpxx / 2));
                string hs = "hac_" + (rqx < 100 ? "0" : "") + Tdm.Num(rqx);
                double px = hf[0] + hf[2] / 2 + (yhp - l2[1]) * pk;
                double py = hf[1] + hf[3] / 2 - (xhp - l2[0]) * pk;
                if (upH)
                {
                    double[] pu = TuPg(xhp, yhp);
                    px = pu[0]; py = pu[1];
                }
                // Clearing the dash key makes the next fall back to the arc redraw every dash
                // instead of reusing a stale set.
                if (rqx <= TD_HAC_RMAX && Fits(hs, px, py, hf)) { Put(SH("hac"), hs, px, py); E.S("tdHdKey", new StringValue("")); }
                else HacArc(px, py, rpxx, hf);
            }
            else
                E.S("tdHdKey", new StringValue(""));

            if (upH) TuRwy(hf, TuRlen());

            // bar: time to HAC while acquiring, radius error in heading, lateral offset on final
            double[] bl = Geo("hs_bar_px");
            // oitm is +1 for a right turn and -1 for a left turn. It sets the bar's direction and
            // the side letter in the readouts.
            double oitm = tg.N("ysgn") > 0 ? 1 : -1;
            double ikbb = -1;
            if (iphace == 1 && tg.N("t_to_hac") > 0)
            {
                // The filtered time to HAC is reduced by an entry lead based on the HAC radius
                // over ground speed, with speed floored at 1, and the result is floored at zero.
                double hac0 = hac.Item3, tte = Math.Max(0, TthNow(tg.N("t_to_hac")) - Math.Sqrt(Math.Pow(TG_P2TRNC1, 2) - 1) * hac0 / Math.Max(vh, 1));
                if (tte <= TD_BAR_SHOW_S)
                {
                    double hitm = oitm > 0 ? 1 : 0;
                    // The bar moves linearly over the last TD_BAR_MOVE_S, starting at the 0 end
                    // for right turns. For example, hitm = 1, tte = 2.5 and a move time of 5 give
                    // 1 - 0.5 = 0.5.
                    ikbb = hitm + (1 - 2 * hitm) * Math.Min(tte, TD_BAR_MOVE_S) / TD_BAR_MOVE_S;
                    if (tte <= TD_BAR_MOVE_S || tdFlash)
                        Put(SH("bar"), "bartri", bl[0] + (bl[1] - bl[0]) * ikbb, bl[2]);
                    Text(SH("b0"), "0", bl[0] + (bl[1] - bl[0]) * hitm, bl[2] - bl[3], 2);
                    Text(SH("b1"), "5", bl[0] + (bl[1] - bl[0]) * 0.5, bl[2] - bl[3], 2);
                    Text(SH("b2"), "10", bl[0] + (bl[1] - bl[0]) * (1 - hitm), bl[2] - bl[3], 2);
                }
            }
            else if (iphace == 2)
            {
                // The radius error, scaled to ±5000 ft full scale, moves the bar from centre, with
                // the sign set by the turn side. For example, 2500 ft outside on a right turn
                // gives 0.25.
                ikbb = 0.5 - 0.5 * oitm * Math.Max(-1, Math.Min(1, hac.Item4 / (5000 * TD_FT)));
                Put(SH("bar"), "bartri", bl[0] + (bl[1] - bl[0]) * ikbb, bl[2]);
                Text(SH("b0"), "5K", bl[0] - bl[4], bl[2], 1); Text(SH("b2"), "5K", bl[1] + bl[4], bl[2], 0);
            }
            else if (iphace == 3)
            {
                // On final, lateral offset is scaled to ±2500 ft full scale; positive y moves the
                // bar right.
                ikbb = 0.5 + 0.5 * Math.Max(-1, Math.Min(1, KN(st, "y") / (2500 * TD_FT)));
                Put(SH("bar"), "bartri", bl[0] + (bl[1] - bl[0]) * ikbb, bl[2]);
                Text(SH("b0"), "2.5K", bl[0] - bl[4], bl[2], 1); Text(SH("b2"), "2.5K", bl[1] + bl[4], bl[2], 0);
            }

            // GSI glideslope bug: height error
            double[] gs = Geo("hs_gsi_px");
            // A fresh cycle uses the guidance height error directly. Other draws use the
            // extrapolated reference height minus the current height.
            double hez = cyc ? tg.N("herror") : en[4] - KN(st, "h");
            // For example, a height error of half the gs[3] scale gives 0.75, three quarters of
            // the way from gs[2] toward gs[1].
            double ikgs = 0.5 + 0.5 * Math.Max(-1, Math.Min(1, hez / (gs[3] * TD_FT)));
            Put(SH("gsi"), "gsi", gs[0], gs[2] + (gs[1] - gs[2]) * ikgs);

            // readout column: runway / side + turn type / entry point / psha / range / dpsac
            double[] rb = Geo("hs_readout_px");
            // Readouts: runway, turn side and type, entry point, turn angle, range in nautical
            // miles, and heading error to the tangent. The last is empty, and so hidden, outside
            // phase 1.
            string[] rw = { RwyName(), (oitm > 0 ? "R " : "L ") + (tg.B("strt") ? "STRT" : "OVHD"), tg.B("nep") ? "NEP" : "MEP",
                            Tdm.Num(Tdm.Round(hac.Item1)), Tdm.Num(Tdm.Round(en[0] / TD_NM, 1)),
                            iphace == 1 ? Tdm.Num(Tdm.Round(hac.Item2)) : "" };
            for (int i = 0; i < 6; i++) Text(SH("r" + i), rw[i], rb[1], rb[2 + i], 1);
            LogRows();
        }

        // piecewise-linear table lookup
        double GrLine(string key, double m)
        {
            // The table holds pairs [m0, a0, m1, a1, ...] with m ascending. Values outside the
            // range return the end values. For example, [0,1,2,3,4,5] with m = 3 gives 3 + (5 -
            // 3)·(3 - 2)/(4 - 2) = 4.
            double[] g = GrT(key);
            int nn = (int)Math.Floor(g.Length / 2.0);
            if (m <= g[0]) return g[1];
            if (m >= g[2 * nn - 2]) return g[2 * nn - 1];
            int k = 1;
            while (k < nn - 1 && g[2 * k] < m) k++;
            double dm = g[2 * k - 2], da = g[2 * k - 1];
            return da + (g[2 * k + 1] - da) * (m - dm) / Math.Max(g[2 * k] - dm, 1e-6);
        }

        double[] GrAmPx(double m, double a)
        {
            double[] bx = GrT("am_box_px"), mr = GrT("am_mach"), ar = GrT("am_alpha");
            // Mach and alpha are normalised into the AM box and clamped. The bug is then held
            // inside the box by its sprite size, anchor and TD_FIT_IN, with alpha growing upward.
            double uu = Math.Max(0, Math.Min(1, (m - mr[0]) / (mr[1] - mr[0])));
            double vv = Math.Max(0, Math.Min(1, (a - ar[0]) / (ar[1] - ar[0])));
            ListValue info = Ls(K(tdSpr, "vsbug_p00"));
            double lw = Tdm.D(info[1]), lh = Tdm.D(info[2]), lx = Tdm.D(info[3]), ly = Tdm.D(info[4]);
            return new[]
            {
                Math.Max(bx[0] + lx + TD_FIT_IN, Math.Min(bx[0] + bx[2] - lw + lx - TD_FIT_IN, bx[0] + bx[2] * uu)),
                Math.Max(bx[1] + ly + TD_FIT_IN, Math.Min(bx[1] + bx[3] - lh + ly - TD_FIT_IN, bx[1] + bx[3] * (1 - vv)))
            };
        }

        static string GrPhw(double ph)
        {
            // Phase words for GrTick. Any phase other than 5 to 8 shows "ALPHA TRAN".
            return ph == 6 ? "ALPHA REC" : ph == 5 ? "NZ HOLD" : ph == 7 ? "BAILOUT" : ph == 8 ? "SPLIT-S" : "ALPHA TRAN";
        }

        string GrTgtNz(Lexicon gr, ListValue inp)
        {
            // An explicit target from input [15] wins when the flag at [14] is set. In phase 6
            // with no positive nz target the text is empty; otherwise the target is [16] plus
            // dgrnz plus 1.
            if (Tdm.B(inp[14])) return Tdm.Num(Tdm.Round(Tdm.D(inp[15]), 2));
            if (KN(gr, "iphase") == 6 && KN(gr, "dgrnzt") <= 0) return "";
            return Tdm.Num(Tdm.Round(Tdm.D(inp[16]) + KN(gr, "dgrnz") + 1, 2));
        }

        // entry/recovery phases: guidance picture when available, else the reduced display
        void GrTick(Lexicon gr, Lexicon st, ListValue inp)
        {
            // The phase word is logged only when the phase differs from the stored "tdGrPh".
            double ph = KN(gr, "iphase");
            string phw = GrPhw(ph);
            if (ph != Tdm.D(E.G("tdGrPh")))
            {
                LogEvent(phw);
                E.S("tdGrPh", K(gr, "iphase"));
            }
            double mach = Tdm.D(inp[7]), alpha = Tdm.D(inp[8]);
            Structure dsbc = inp[9];
            // In phases 4 to 6, with guidance on and contingency mode other than 2, a guidance
            // record is filled in from this input and drawn through the full Tick path. Otherwise
            // the reduced GrPre display is drawn.
            if (KN(gr, "tgon") == 1 && KN(gr, "cont") != 2 && (ph == 4 || ph == 5 || ph == 6))
            {
                var tg = new TdTg(Lx(K(gr, "tg")));
                tg.Set("g", K(gr, "gpd"));
                tg.Set("nz_total", Tdm.N(Tdm.D(inp[16]) + KN(gr, "dgrnz") + 1));
                tg.Set("nz_meas", inp[6]);
                tg.Set("dsbc", dsbc);
                tg.Set("ph_word", new StringValue(phw));
                // Presetting "tdLastPh" stops Tick from logging the guidance phase name on top of
                // the phase word already logged here.
                E.S("tdLastPh", tg["iphase"]);
                Tick(tg, st, inp);
            }
            else
                GrPre(gr, st, inp, phw);
            // The AM-box bug and the extra readouts below belong to the vertical head only.
            if (!lvT) return;
            double[] am = GrAmPx(mach, alpha);
            // Below the alpha limit for the current mach, the bug blinks by switching to the blank
            // sprite while the flash flag is off.
            if (alpha < GrLine("am_qlim", mach) && !tdFlash) Put(SG("am"), "grblank", am[0], am[1]);
            else Put(SG("am"), "vsbug_p00", am[0], am[1]);
            double[] rd = Geo("vs_readout_px");
            Text(SG("nzv"), " ", rd[1], rd[4], 1);
            Text(SG("nzi"), ph == 5 || ph == 8 ? "NZ" : " ", rd[1] + 10, rd[4], 0);
            if (KN(gr, "cont") != 0)
            {
                double y = rd[8] + rd[4] - rd[3];
                Text(SG("bail"), ph == 7 ? "BAILOUT" : " ", rd[0], y, 0);
                Text(SG("ecal"), KN(gr, "cont") == 1 ? "ECAL/BDA ENA" : "ECAL/BDA INH", rd[0], y + rd[3] - rd[2], 0);
            }
        }

        void GrPre(Lexicon gr, Lexicon st, ListValue inp, string phw)
        {
            // flash clock and cycle counter
            FlashStep(); CycUp();
            // Both paths step the flash and the cycle count, because GrPre draws its own slots and
            // runs its own sweep.
            bool alt = KN(gr, "cont") == 2;   // contingency mode 2: no guidance picture
            double drpred = 0, vsv = 1;        // predicted range and vs scale
            if (!alt)
            {
                // Outside contingency mode 2, the reduced display needs a guidance result at input
                // [17]; its range at [19] gives the predicted distance.
                if (!Tdm.B(inp[17])) throw new Exception("no taemg_gtp result");
                E.S("tdGrPsha", inp[18]);
                drpred = DrpredOf(Tdm.D(inp[19]));
                vsv = drpred / 1000 < Geo("vs_switch_km")[0] ? 2 : 1;
            }

            // flight-path bug: gamma = atan(hdot / surface speed), clamped -40..14 deg
            if (lvT)
            {
                BgV(TD_GR_DIR + "vsit" + Tdm.Num(vsv) + "_602.png");
                double[] gg = Geo("vs" + Tdm.Num(vsv) + "_km");
                double epx = drpred / 1000, epy = KN(st, "h") / 1000;
                if (!alt && epx >= gg[0] && epx <= gg[1] && epy >= gg[2] && epy <= gg[3])
                {
                    double gi = Math.Max(-40, Math.Min(14, 2 * Tdm.Round(Tdm.Atan2(KN(st, "hdot"), Math.Max(KN(st, "surfv"), 1)) / 2)));
                    double[] bx = KmPx(vsv, epx, epy);
                    string sn = BugName(gi);
                    if (VsShow(sn, bx[0], bx[1])) Put(SV("bug"), sn, bx[0], bx[1]);
                }
                // -1e9 clamps to the bottom of the strip, so the triangle blinks at the low end.
                if (tdFlash && !alt) Put(SV("ewtri"), "ewtri", Geo("vs_strip_px")[0], EwY(-1e9));
                double[] rdv = Geo("vs_readout_px");

                // readouts: speedbrake, nz, target nz, qbar, trim, mach
                double dtt = Tdm.D(inp[6]);
                string txt = Tdm.Num(Tdm.Round(dtt, 2));
                double dspd6 = Tdm.D(inp[9]);
                // The first two readouts both show the same speedbrake value, since this path has
                // no separate command.
                string[] rv = { Tdm.Num(Tdm.Round(TD_SB_PCT * dspd6)), Tdm.Num(Tdm.Round(TD_SB_PCT * dspd6)), txt,
                                GrTgtNz(gr, inp), Tdm.Num(Tdm.Round(KN(st, "qbar") / TD_PSF)),
                                TrimTxt(inp), Tdm.Num(Tdm.Round(KN(st, "mach"), 2)) };
                for (int i = 0; i < 7; i++) Text(SV("r" + i), rv[i], rdv[1], rdv[2 + i], 1);
                Text(SV("trml"), "TRIM", rdv[0], rdv[7], 0);
            }

            // horizontal display: track-up only when armed and not in contingency mode 2
            if (lvB)
            {
                double hpx = 0, hpy = 0, hr = 1;
                bool upg = TD_TRKUP && !alt;
                if (!alt)
                {
                    hpx = KN(st, "x") / 1000; hpy = KN(st, "y") / 1000;
                    // Contingency mode 2 skips zoom selection and keeps level 1, centred on the
                    // level's own centre.
                    if (upg) { TuHead(hpx, hpy, KN(st, "psd")); hr = TuOut(1, TuRel(0, 0)); }
                    else hr = HsOut(1, hpx, hpy);
                }
                BgH(alt ? TD_GR_DIR + TD_GR_HS_BLUE : TD_DIR + "hsit" + Tdm.Num(hr) + (upg ? "t" : "") + ".png");
                double[] l = Geo("hs" + Tdm.Num(hr) + "_km");
                double[] hf = Geo("hs_field_px");
                double pk = hf[2] / (2 * l[2]);
                // With no position in mode 2, the ownship is placed at the level's centre, so the
                // bug lands in the middle of the field.
                if (alt) { hpx = l[0]; hpy = l[1]; }
                double yawp = Tdm.Mod(Tdm.Round(KN(st, "psd") / 5) * 5 + 360, 360);
                double[] bp = HsPin(HsBugName(yawp), hf[0] + hf[2] / 2 + (hpy - l[1]) * pk, hf[1] + hf[3] / 2 - (hpx - l[0]) * pk, hf);
                string hgp = HsBugName(yawp);
                // Track-up forces the upward bug even in mode 2, where it is placed at the field
                // centre.
                if (TD_TRKUP)   // track-up: ownship bug points up
                {
                    hgp = "hsbug_000";
                    if (upg) { TuPlace(hf[0] + hf[2] / 2, hf[1] + TD_TU_BY * hf[3], pk); bp = new[] { tuG[4], tuG[5] }; }
                    else bp = new[] { hf[0] + hf[2] / 2, hf[1] + hf[3] / 2 };
                }
                if (Fits(hgp, bp[0], bp[1], hf)) Put(SH("bug"), hgp, bp[0], bp[1]);
                if (upg) TuRwy(hf, TuRlen());

                // runway and ground range
                double[] rb = Geo("hs_readout_px");
                if (!alt) Text(SH("r0"), RwyName(), rb[1], rb[2], 1);
                if (!alt) Text(SH("r4"), Tdm.Num(Tdm.Round(drpred / TD_NM, 1)), rb[1], rb[6], 1);   // ground range
                LogRows();
            }

            // phase word and MET on both heads
            double[] ms = Geo("msg_row_px");
            double[] ck = Geo("clock_px");
            string ck2 = Clock();
            if (lvT)
            {
                Text(SV("ph"), phw, ms[0], ms[3], 0);
                Text(SV("met"), ck2, ck[0], ck[1], 1);
            }
            if (lvB)
            {
                Text(SH("ph"), phw, ms[0], ms[3], 0);
                Text(SH("met"), ck2, ck[0], ck[1], 1);
            }
            SweepW();
            // As in Tick, the heading sample is refreshed only on fresh cycles.
            if (cyc) SetPrev(K(st, "psd"));
        }

        public void Draw(Lexicon a, Lexicon b, ListValue inp)
        {
            // Each draw starts with an empty command list and reloads all config and state, so
            // nothing from the previous draw's config fields carries over.
            Ops.Clear();
            Load();
            int mode = (int)Tdm.D(inp[0]);
            // Input fields: [0] mode, [1] time, [2] fresh-cycle flag, [3] and [4] message flag and
            // text, [5] runway flag, [20] runway name, [21] runway length.
            now = Tdm.D(inp[1]); cyc = Tdm.B(inp[2]); hasDm = Tdm.B(inp[3]); dmS = (Structure)inp[4]; hasRwy = Tdm.B(inp[5]);
            rwyS = (Structure)inp[20]; rwyLen = Tdm.D(inp[21]);
            gdl = inp.Count > 22 && Tdm.B(inp[22]);
            // Shorter input lists leave dashed mode off and both heads on.
            lvT = inp.Count <= 23 || Tdm.B(inp[23]);
            lvB = inp.Count <= 24 || Tdm.B(inp[24]);
            // Mode 0 treats a as the guidance record and b as the vehicle state. Any other mode
            // sends a to GrTick as the entry guidance record.
            if (mode == 0) Tick(new TdTg(a), b, inp);
            else GrTick(a, b, inp);
        }

        // runway length for this draw
        double rwyLen;

        /// <summary>
        /// Indexed by iphase, so these words cover phases 0 to 3; Tick and MsgRow cast iphase
        /// directly to the index.
        /// </summary>
        static readonly string[] Phs = { "S-TURN", "ACQ", "HDG", "PRFNL" };
    }
}
