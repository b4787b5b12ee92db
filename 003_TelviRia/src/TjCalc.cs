/*
 * Builds, once per draw cycle, the display updates for a trajectory panel: a flyer marker with its
 * box, a breadcrumb trail, four strip arrows with an INIT tag, two blocks of readout rows, a title
 * and an optional clock. Setup loads and checks the layout once. Draw then reloads the environment
 * values, reads the guidance arguments and cycle state from E, and emits each update through Op as
 * a widget, code, value triple in Ops. When TJ_CS_SKIP is set, Op drops values equal to what was
 * already queued or committed and queues the rest in Pend. CommitLast must follow an accepted
 * packet to move Pend into Last, and the next Draw discards any Pend left uncommitted.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
// The guidance core's environment and conversions (EntryCoproc.cs) under the names used here.
using TjEnv = TelviRia.TdEnv;
using Tjm = TelviRia.Tdm;

namespace TelviRia {

    public class TjCalc {

        /// <summary>
        /// Codes sent as the middle element of each triple; as Draw uses them, OP_MH carries x
        /// positions, OP_MV y positions and OP_BG a panel's background entry.
        /// </summary>
        public const int OP_TEXT = 0, OP_IMAGE = 1, OP_MH = 4, OP_MV = 5, OP_BG = 7;

        public TjEnv E;
        /// <summary>
        /// Flat output of one cycle: every emitted Op appends widget, code as a scalar, then value,
        /// so the list length is always a multiple of three; Draw empties it first.
        /// </summary>
        public List<Structure> Ops = new List<Structure>();
        // sent ops, per widget then per field
        public readonly Dictionary<Structure, Dictionary<int, Structure>> Last =
            new Dictionary<Structure, Dictionary<int, Structure>>(new TdRef<Structure>());
        // queued this cycle, published only if the packet is accepted
        public readonly Dictionary<Structure, Dictionary<int, Structure>> Pend =
            new Dictionary<Structure, Dictionary<int, Structure>>(new TdRef<Structure>());
        /// <summary>
        /// NOps counts every Op call and NSkip the calls dropped as unchanged; nothing in this
        /// class resets either.
        /// </summary>
        public int NSkip, NOps;

        /// <summary>
        /// Read from TJ_CS_SKIP on each Load; while false, Op emits every value and never touches
        /// Pend.
        /// </summary>
        bool skip;
        /// <summary>
        /// Layout numbers re-read from E by name on each Load; the tj...I values are the widgets'
        /// flow indexes handed to Flow.
        /// </summary>
        double TJ_FIT_IN, TJ_BUG_W, TJ_BUG_OFF_X, TJ_BUG_OFF_Y, TJ_IMG_DY,
               TJ_FLOW_PX, TJ_V_SCALE, TJ_BOX_W, TJ_TRAIL_S, TJ_TRAIL_N,
               TJ_TRAIL_W, TJ_TRAIL_V_LO, TJ_TRAIL_V_HI, TJ_TRAIL_V_N, TJ_DOT_W,
               EPR_GUID_DRAG_INIT, TJ_ARR_H, TJ_ARR_TIPF, TJ_TRI_H, TJ_TRI_TIPF,
               TJ_ARR_W, TJ_TRI_W, tjS, TJ_BR_DY, TJ_TL_DY, TJ_CLK_DY,
               tjBugI, tjBoxI, tjAArrI, tjATriI, tjDArrI, tjDTriI, tjInitI, tjClkI;
        bool TJ_BUG_ON;
        Structure TJ_EMPTY, TJ_BUG_IMG, TJ_BOX_IMG, TJ_TRAIL_IMG, TJ_DOT_IMG,
                  TJ_AARR_IMG, TJ_ATRI_IMG, TJ_DARR_IMG, TJ_DTRI_IMG;
        string TJ_GREEN, TJ_YELLOW;
        Lexicon TJ_D;
        /// <summary>
        /// Parallel widget lists: tjTrailM and tjDotM are crumb slots with flow indexes tjTrailI
        /// and tjDotI, tjTL and tjBR are readout rows with indexes tjTLidx and tjBRidx, and tjTLtxt
        /// and tjBRtxt hold each row's last written text.
        /// </summary>
        ListValue TJ_P, tjTrailM, tjDotM, tjTrailI, tjDotI, tjTL, tjTLidx, tjBR,
                  tjBRidx, tjTLtxt, tjBRtxt;
        Structure tjBox, tjBugM, tjBoxM, tjAArr, tjATri, tjDArr, tjDTri, tjInitM,
                  tjTitle, tjClk;

        public TjCalc(TjEnv e) { E = e; }

        /// <summary>
        /// GD reads a named number from E, K indexes a lexicon by string key, Has tests for such a
        /// key, and LD reads a list entry as a number.
        /// </summary>
        double GD(string n) { return Tjm.D(E.Raw(n)); }
        static Structure K(Lexicon x, string k) { return x[new StringValue(k)]; }
        static bool Has(Lexicon x, string k) { return x.ContainsKey(new StringValue(k)); }
        static double LD(ListValue l, int i) { return Tjm.D(l[i]); }

        /// <summary>
        /// Pulls every constant, image, colour, layout table and widget handle from E by name and
        /// converts it; Draw calls this again each cycle, so a value changed in E takes effect on
        /// the next draw.
        /// </summary>
        public void Load() {
            TJ_FIT_IN = GD("TJ_FIT_IN"); TJ_BUG_W = GD("TJ_BUG_W");
            TJ_BUG_OFF_X = GD("TJ_BUG_OFF_X"); TJ_BUG_OFF_Y = GD("TJ_BUG_OFF_Y");
            TJ_IMG_DY = GD("TJ_IMG_DY"); TJ_FLOW_PX = GD("TJ_FLOW_PX");
            TJ_V_SCALE = GD("TJ_V_SCALE"); TJ_BOX_W = GD("TJ_BOX_W");
            TJ_TRAIL_S = GD("TJ_TRAIL_S"); TJ_TRAIL_N = GD("TJ_TRAIL_N");
            TJ_TRAIL_W = GD("TJ_TRAIL_W"); TJ_DOT_W = GD("TJ_DOT_W");
            TJ_TRAIL_V_LO = GD("TJ_TRAIL_V_LO"); TJ_TRAIL_V_HI = GD("TJ_TRAIL_V_HI");
            TJ_TRAIL_V_N = GD("TJ_TRAIL_V_N");
            EPR_GUID_DRAG_INIT = GD("EPR_GUID_DRAG_INIT");
            TJ_ARR_H = GD("TJ_ARR_H"); TJ_ARR_TIPF = GD("TJ_ARR_TIPF");
            TJ_TRI_H = GD("TJ_TRI_H"); TJ_TRI_TIPF = GD("TJ_TRI_TIPF");
            TJ_ARR_W = GD("TJ_ARR_W"); TJ_TRI_W = GD("TJ_TRI_W");
            tjS = GD("tjS");
            TJ_BR_DY = GD("TJ_BR_DY"); TJ_TL_DY = GD("TJ_TL_DY");
            TJ_CLK_DY = GD("TJ_CLK_DY");
            tjBugI = GD("tjBugI"); tjBoxI = GD("tjBoxI");
            tjAArrI = GD("tjAArrI"); tjATriI = GD("tjATriI");
            tjDArrI = GD("tjDArrI"); tjDTriI = GD("tjDTriI");
            tjInitI = GD("tjInitI"); tjClkI = GD("tjClkI");
            TJ_BUG_ON = Tjm.B(E.Raw("TJ_BUG_ON"));
            TJ_EMPTY = E.Raw("TJ_EMPTY"); TJ_BUG_IMG = E.Raw("TJ_BUG_IMG");
            TJ_BOX_IMG = E.Raw("TJ_BOX_IMG"); TJ_TRAIL_IMG = E.Raw("TJ_TRAIL_IMG");
            TJ_DOT_IMG = E.Raw("TJ_DOT_IMG"); TJ_AARR_IMG = E.Raw("TJ_AARR_IMG");
            TJ_ATRI_IMG = E.Raw("TJ_ATRI_IMG"); TJ_DARR_IMG = E.Raw("TJ_DARR_IMG");
            TJ_DTRI_IMG = E.Raw("TJ_DTRI_IMG");
            TJ_GREEN = Tjm.T(E.Raw("TJ_GREEN")); TJ_YELLOW = Tjm.T(E.Raw("TJ_YELLOW"));
            TJ_D = Tjm.Lx(E.Raw("TJ_D")); TJ_P = Tjm.Ls(E.Raw("TJ_P"));
            tjTrailM = Tjm.Ls(E.Raw("tjTrailM")); tjDotM = Tjm.Ls(E.Raw("tjDotM"));
            tjTrailI = Tjm.Ls(E.Raw("tjTrailI")); tjDotI = Tjm.Ls(E.Raw("tjDotI"));
            tjTL = Tjm.Ls(E.Raw("tjTL")); tjTLidx = Tjm.Ls(E.Raw("tjTLidx"));
            tjBR = Tjm.Ls(E.Raw("tjBR")); tjBRidx = Tjm.Ls(E.Raw("tjBRidx"));
            tjTLtxt = Tjm.Ls(E.Raw("tjTLtxt")); tjBRtxt = Tjm.Ls(E.Raw("tjBRtxt"));
            tjBox = E.Raw("tjBox"); tjBugM = E.Raw("tjBugM"); tjBoxM = E.Raw("tjBoxM");
            tjAArr = E.Raw("tjAArr"); tjATri = E.Raw("tjATri");
            tjDArr = E.Raw("tjDArr"); tjDTri = E.Raw("tjDTri");
            tjInitM = E.Raw("tjInitM"); tjTitle = E.Raw("tjTitle"); tjClk = E.Raw("tjClk");
            skip = Tjm.B(E.Raw("TJ_CS_SKIP"));
        }

        // the velocity step within the panel's band, clamped to 0..TJ_TRAIL_V_N
        double TrailStep(ListValue p, double vrel) {
            // Splits the band from top LD(p,1) down to bottom LD(p,2) into TJ_TRAIL_V_N equal
            // steps, counted from 1 at the top; for example top 7000, bottom 5000 and 10 steps
            // give a step of 200, so vrel 6900 gives 1, vrel 5000 gives 11 and is clamped to 10,
            // and vrel 7300 gives -1 and is clamped to 0.
            double s = Math.Floor((LD(p, 1) - vrel) /
                                  ((LD(p, 1) - LD(p, 2)) / TJ_TRAIL_V_N)) + 1.0;
            if (s < 0.0) return 0.0;
            if (s > TJ_TRAIL_V_N) return TJ_TRAIL_V_N;
            return s;
        }

        /// <summary>
        /// Loads once, then reads each per-cycle state name and each required TJ_D layout key
        /// without using the result. It then checks the list lengths that Draw indexes into: at
        /// least one panel, TJ_TRAIL_N crumb slots of each kind, five top-left rows and nine
        /// bottom-right rows with their text caches.
        /// </summary>
        public void Setup() {
            Load();
            E.Raw("tjCycle"); E.Raw("tjPanel"); E.Raw("tjTrail"); E.Raw("tjBoxTrail");
            E.Raw("tjTrailT"); E.Raw("tjTrailDirty"); E.Raw("tjRowsPlaced");
            E.Raw("tjCsKos"); E.Raw("tjFlashN"); E.Raw("tjRtT");
            foreach (string n in new string[] { "field_px", "strip_a", "strip_d",
                     "tl_rows", "tl_right", "br_rows", "br_right" }) { K(TJ_D, n); }
            if (TJ_P.Count < 1) throw new Exception("TJ_P is empty");
            if (tjTrailM.Count < (int)TJ_TRAIL_N || tjDotM.Count < (int)TJ_TRAIL_N)
                throw new Exception("the crumb slots are short");
            if (tjTL.Count < 5 || tjBR.Count < 9 || tjTLtxt.Count < 5 || tjBRtxt.Count < 9)
                throw new Exception("the readout rows are short");
        }

        /// <summary>
        /// Counts the call and, under skip, returns early when the value is unchanged; otherwise it
        /// records the value in Pend and appends the triple. Without skip, every call is appended.
        /// </summary>
        void Op(Structure w, int code, Structure v) {
            NOps++;
            if (skip) {
                Dictionary<int, Structure> pd;
                Structure lv;
                // A value already queued this cycle takes precedence over Last: a repeat of the
                // queued value is skipped, while a different value is queued and sent even if it
                // equals Last.
                if (Pend.TryGetValue(w, out pd) && pd.TryGetValue(code, out lv)) {
                    if (Same(lv, v)) { NSkip++; return; }
                } else if (Last.TryGetValue(w, out pd) && pd.TryGetValue(code, out lv) &&
                           Same(lv, v)) { NSkip++; return; }
                // The per-widget map in Pend is created on first need, and the newest value for a
                // code replaces any earlier one from the same cycle.
                if (!Pend.TryGetValue(w, out pd)) {
                    pd = new Dictionary<int, Structure>();
                    Pend[w] = pd;
                }
                pd[code] = v;
            }
            Ops.Add(w);
            Ops.Add(ScalarValue.Create(code));
            Ops.Add(v);
        }

        // exact on a number, ordinal on a text
        static bool Same(Structure a, Structure b) {
            // Only scalar pairs and string pairs can match; any other pairing, including mixed
            // types or images, compares unequal, so Op resends such values every cycle.
            if (a is ScalarValue && b is ScalarValue)
                return ((ScalarValue)a).GetDoubleValue() == ((ScalarValue)b).GetDoubleValue();
            if (a is StringValue && b is StringValue)
                return a.ToString() == b.ToString();
            return false;
        }

        // the pend codes publish over the last codes and nothing else does
        public void CommitLast() {
            // Merges per widget and per code, creating the widget's Last map on first commit;
            // clearing Pend afterwards makes a second call publish nothing.
            foreach (KeyValuePair<Structure, Dictionary<int, Structure>> w in Pend) {
                Dictionary<int, Structure> lst;
                if (!Last.TryGetValue(w.Key, out lst)) {
                    lst = new Dictionary<int, Structure>();
                    Last[w.Key] = lst;
                }
                foreach (KeyValuePair<int, Structure> c in w.Value) lst[c.Key] = c.Value;
            }
            Pend.Clear();
        }

        /// <summary>
        /// Returns the first panel in TJ_P order whose band, from entry 2 up to entry 1, contains
        /// vrel, so overlapping bands resolve to the earlier panel. A velocity outside every band
        /// falls back to panel 0 when it is above panel 0's top and to the last panel otherwise.
        /// </summary>
        Structure PanelFor(double vrel) {
            Structure first = TJ_P[0];
            foreach (Structure p in TJ_P) {
                ListValue panel = Tjm.Ls(p);
                if (vrel <= LD(panel, 1) && vrel >= LD(panel, 2)) return p;
            }
            if (vrel > LD(Tjm.Ls(TJ_P[0]), 1)) return TJ_P[0];
            return TJ_P[TJ_P.Count - 1];
        }

        /// <summary>
        /// Maps a range in km and a velocity to a field pixel: x runs linearly from panel entry 3
        /// to entry 4 across the field width, and y runs from the band top down to its bottom
        /// inside the field height less the optional v_pad_px padding at each end. Both fractions
        /// are clamped to 0..1, and the denominators are floored at 0.001. For example, field [100,
        /// 50, 400, 300], range 0..1000 km at 250 km and pad 10 give x = 100 + 0.25 × 400 = 200;
        /// vrel halfway down the band gives fny = (10 + 0.5 × 280) / 300 = 0.5, so y = (50 + 150) ×
        /// TJ_V_SCALE.
        /// </summary>
        double[] Px(ListValue p, double rngKm, double vrel) {
            ListValue f = Tjm.Ls(K(TJ_D, "field_px"));
            double fnx = (rngKm - LD(p, 3)) / Math.Max(0.001, LD(p, 4) - LD(p, 3));
            double pv = 0.0;
            StringValue k = new StringValue("v_pad_px");
            if (TJ_D.ContainsKey(k)) pv = Tjm.D(TJ_D[k]);
            double fh = LD(f, 3);
            double fny = (pv + (LD(p, 1) - vrel) /
                          Math.Max(0.001, LD(p, 1) - LD(p, 2)) * (fh - 2.0 * pv))
                         / Math.Max(0.001, fh);
            if (fnx < 0.0) fnx = 0.0; if (fnx > 1.0) fnx = 1.0;
            if (fny < 0.0) fny = 0.0; if (fny > 1.0) fny = 1.0;
            return new double[] { LD(f, 0) + fnx * LD(f, 2),
                                  (LD(f, 1) + fny * fh) * TJ_V_SCALE };
        }

        /// <summary>
        /// Linear map in which val at lo lands on botPx and val at hi on topPx, clamped between
        /// them and scaled like Px; the 0.001 floor keeps an empty range from dividing by zero.
        /// </summary>
        double StripPx(double val, double lo, double hi, double topPx, double botPx) {
            double u = (val - lo) / Math.Max(0.001, hi - lo);
            if (u < 0.0) u = 0.0; if (u > 1.0) u = 1.0;
            return (botPx - u * (botPx - topPx)) * TJ_V_SCALE;
        }
        /// <summary>
        /// Every vertical position Draw sends subtracts this product of a widget's flow index and
        /// TJ_FLOW_PX.
        /// </summary>
        double Flow(double idx) { return idx * TJ_FLOW_PX; }
        /// <summary>
        /// True when a square of side w centred on p lies inside the rectangle given as x, y,
        /// width, height, inset by TJ_FIT_IN on every side.
        /// </summary>
        bool Fits(double[] p, double w, double fx0, double fx1, double fx2, double fx3) {
            return p[0] - w / 2.0 >= fx0 + TJ_FIT_IN &&
                   p[0] + w / 2.0 <= fx0 + fx2 - TJ_FIT_IN &&
                   p[1] - w / 2.0 >= fx1 + TJ_FIT_IN &&
                   p[1] + w / 2.0 <= fx1 + fx3 - TJ_FIT_IN;
        }
        static string Col(string txt, string col) {
            return "<color=" + col + ">" + txt + "</color>";
        }
        /// <summary>
        /// Side letter plus the rounded magnitude; zero counts as L, and -3.6 gives R4.
        /// </summary>
        static string LR(double b) {
            return (b >= 0 ? "L" : "R") + Tjm.Num(Math.Round(Math.Abs(b)));
        }
        /// <summary>
        /// U for zero or negative flap and D for positive, then the flap magnitude to two decimals;
        /// the elevator magnitude is appended after a plus only when it exceeds 0.01.
        /// </summary>
        static string Trim(double flap, double elev) {
            string s = flap <= 0 ? "U" : "D";
            s += Tjm.Num(Math.Round(Math.Abs(flap), 2));
            if (Math.Abs(elev) > 0.01)
                s = s + "+" + Tjm.Num(Math.Round(Math.Abs(elev), 2));
            return s;
        }
        /// <summary>
        /// Adds a plus for zero and above; negative values get no prefix here, so their sign comes
        /// from Tjm.Num.
        /// </summary>
        static string Signed(double x) {
            return (x >= 0 ? "+" : "") + Tjm.Num(Math.Round(x, 1));
        }
        // mach from the dynamic pressure (qbar = 0.7 M^2 p) and the
        // body's own atmosphere at the given altitude
        static string Mach(double qbar, double altKm) {
            Vessel ves = FlightGlobals.ActiveVessel;
            double p = ves != null && ves.mainBody != null ?
                ves.mainBody.GetPressure(altKm * 1000.0) : 0.0;
            // Falls back to 0 when there is no active vessel or body, or when the pressure is 1e-7
            // or less, so near-vacuum shows 0.00 instead of dividing by almost nothing; a negative
            // radicand is floored at 0.
            double m = p > 1e-7 ? Math.Sqrt(Math.Max(2.0 * qbar / (1.4 * p), 0.0)) : 0.0;
            // Formats by whole hundredths: m = 1.234 gives c = 123, shown as 1.23, and m = 0.05
            // gives 0.05.
            long c = (long)Math.Round(m * 100.0);
            return (c / 100) + "." + (c % 100).ToString("00");
        }
        // zero-pad a whole number to the given width
        static string Pad(double n, double w) {
            // A null from Tjm.Num becomes an empty string, so that case yields only zeros; text
            // already at or beyond width w is returned unchanged.
            string s = Tjm.Num(Math.Round(n)) ?? "";
            while (s.Length < w) s = "0" + s;
            return s;
        }
        // seconds as ddd/hh:mm:ss, zero padded so the digit texts hold still
        // until something really changes
        static string Clock(double t) {
            // Example: t = 90061 gives d = 1, h = 3661 / 3600 → 1, mi = 61 / 60 → 1 and se = 1, so
            // the text is 001/01:01:01.
            double d = Math.Floor(t / 86400.0);
            double h = Math.Floor((t % 86400.0) / 3600.0);
            double mi = Math.Floor((t % 3600.0) / 60.0);
            double se = Math.Floor(t % 60.0);
            return Pad(d, 3) + "/" + Pad(h, 2) + ":" + Pad(mi, 2) + ":" + Pad(se, 2);
        }
        static StringValue S(string s) { return new StringValue(s); }

        /// <summary>
        /// inp holds the guidance argument list, the sim time, the down range for the box, the
        /// title flag and the auto flag. Draw rebuilds Ops from scratch and updates the cycle state
        /// in E as it goes.
        /// </summary>
        public void Draw(ListValue inp) {
            // Clearing Pend discards values from a previous packet that was never committed, so
            // they are compared against Last again.
            Ops.Clear(); Pend.Clear();
            Load();
            // a fresh kOS open: drop every remembered send
            if (Tjm.B(E.Raw("tjCsKos"))) {
                // Emptying Last forces every value to be resent; the flag is reset so this happens
                // only once per open.
                Last.Clear();
                E.S("tjCsKos", BooleanValue.False);
            }
            ListValue tj = Tjm.Ls(inp[0]);
            // The count check guards the fixed indexes below; the 23rd entry is the optional bank
            // reference.
            if (tj.Count != 22 && tj.Count != 23)
                throw new Exception("the draw has " + tj.Count +
                                    " arguments, not 22 or 23");
            Structure simSV = inp[1];
            double simT = Tjm.D(simSV);
            double down = Tjm.D(inp[2]);
            bool isTitle = Tjm.B(inp[3]), auto = Tjm.B(inp[4]);
            Structure vrelSV = tj[0];
            double vrel = Tjm.D(tj[0]), rng = Tjm.D(tj[1]);
            double vv = Tjm.D(tj[2]), vgb = Tjm.D(tj[3]), arom = Tjm.D(tj[4]);
            double arof = Tjm.D(tj[5]), brngE = Tjm.D(tj[6]), bugD = Tjm.D(tj[7]);
            double ldgV = Tjm.D(tj[8]), bugH = Tjm.D(tj[9]), ete = Tjm.D(tj[10]);
            double tlLast = Tjm.D(tj[11]), qbar = Tjm.D(tj[12]), alt = Tjm.D(tj[13]);
            double speed = Tjm.D(tj[14]), flap = Tjm.D(tj[15]), load = Tjm.D(tj[16]);
            double bank = Tjm.D(tj[17]), lnd = Tjm.D(tj[18]), met = Tjm.D(tj[19]);
            double elev = Tjm.D(tj[20]), ldgH = Tjm.D(tj[21]);
            // With only 22 arguments, -1e9 is passed to Tjm.UBank as the bank reference.
            double bankRef = tj.Count > 22 ? Tjm.D(tj[22]) : -1e9;

            // the cycle counter counts up every published cycle
            Structure cycSV = E.G("tjCycle");
            double cyc = Tjm.D(cycSV);
            // The cycle counter advances only on auto draws. It is stored back as an int when it
            // was one and still fits in that range, and otherwise as a general number.
            if (auto) { cyc = cyc + 1.0; E.S("tjCycle",
                cycSV is ScalarIntValue && Math.Abs(cyc) < 2147483647.0 ?
                    ScalarValue.Create((int)cyc) : Tjm.N(cyc)); }
            Structure ffSV = E.G("tjFlashN");
            // With tjFlashClk set, the flash count follows real time in TJ_DT_CS ticks, with 0.005
            // added so a time just under a tick boundary still reaches it; tjRtT 1.498 and tick
            // 0.5 give floor(3.006) = 3. Otherwise the count simply increments each draw.
            double ff = Tjm.B(E.Raw("tjFlashClk")) ?
                Math.Floor((Tjm.D(E.Raw("tjRtT")) + 0.005) /
                           GD("TJ_DT_CS")) : Tjm.D(ffSV) + 1.0;
            E.S("tjFlashN", ffSV is ScalarIntValue && Math.Abs(ff) < 2147483647.0 ?
                ScalarValue.Create((int)ff) : Tjm.N(ff));

            // the panel whose vertical band holds the velocity wins
            Structure panelSV = PanelFor(vrel);
            ListValue panel = Tjm.Ls(panelSV);
            ListValue prevPanel = Tjm.Ls(E.G("tjPanel"));
            ListValue trail = Tjm.Ls(E.G("tjTrail"));
            ListValue boxTrail = Tjm.Ls(E.G("tjBoxTrail"));
            double tTrail = Tjm.D(E.G("tjTrailT"));
            bool dirty = Tjm.B(E.G("tjTrailDirty"));
            // Panels are compared by entry 0. On a change, the new panel is stored and its
            // background entry sent, both trails and the trail clock are reset, every crumb slot
            // is emptied, and the trail is marked for redraw.
            if (LD(panel, 0) != LD(prevPanel, 0)) {
                prevPanel = panel;
                E.S("tjPanel", panelSV);
                Op(tjBox, OP_BG, ((ListValue)panel)[6]);
                trail = new ListValue(); E.S("tjTrail", trail);
                boxTrail = new ListValue(); E.S("tjBoxTrail", boxTrail);
                tTrail = simT; E.S("tjTrailT", simSV);
                foreach (Structure sv in tjTrailM) Op(sv, OP_IMAGE, TJ_EMPTY);
                foreach (Structure sv in tjDotM) Op(sv, OP_IMAGE, TJ_EMPTY);
                dirty = true;
            }

            // the field rectangle and the flyer's clamp margins inside it; its vertical band
            // scaled by TJ_V_SCALE, as Px scales the y it is tested against
            ListValue fpan = Tjm.Ls(K(TJ_D, "field_px"));
            // fx1 and fx2 hold the field's width and its scaled height, not corner coordinates;
            // Fits takes them in that order.
            double fx0 = LD(fpan, 0), fy0 = LD(fpan, 1) * TJ_V_SCALE;
            double fx1 = LD(fpan, 2), fx2 = LD(fpan, 3) * TJ_V_SCALE;
            // Left, right, top and bottom margins for the flyer's anchor point, built from its
            // width, its draw offsets and TJ_FIT_IN.
            double bugHalf0 = TJ_FIT_IN - TJ_BUG_OFF_X,
                   bugHalf1 = TJ_BUG_W + TJ_BUG_OFF_X + TJ_FIT_IN;
            double bugHalf2 = TJ_FIT_IN - TJ_BUG_OFF_Y,
                   bugHalf3 = TJ_BUG_W * 0.6578947368421053 +
                              TJ_BUG_OFF_Y + TJ_FIT_IN;

            // ---- the flyer and its box -------------------------------------
            double[] bugP0 = Px(panel, rng / 1000.0, vrel);
            bool bugHide0 = false;
            // The flyer counts as hidden when its range or velocity leaves the panel, or when its
            // pixel falls outside the margins.
            if (rng / 1000.0 < LD(panel, 3) || rng / 1000.0 > LD(panel, 4)) bugHide0 = true;
            if (vrel > LD(panel, 1) || vrel < LD(panel, 2)) bugHide0 = true;
            if (bugP0[0] < fx0 + bugHalf0 || bugP0[0] > fx0 + fx1 - bugHalf1) bugHide0 = true;
            if (bugP0[1] < fy0 + bugHalf2 || bugP0[1] > fy0 + fx2 - bugHalf3) bugHide0 = true;
            bool flashOn = (ff % 2.0) == 0.0;
            bool lndOff = lnd > 0.5;
            // When it is hidden or the landed flag is above 0.5, the flyer is drawn only on even
            // flash counts, so it blinks instead of vanishing.
            bool bugShow0 = !(bugHide0 || lndOff) || flashOn;
            if (!TJ_BUG_ON) bugShow0 = false;
            // The clamped position keeps a blinking flyer pinned at the margin edge nearest its
            // true point.
            double bugPx = Math.Max(fx0 + bugHalf0, Math.Min(fx0 + fx1 - bugHalf1, bugP0[0]));
            double bugPy = Math.Max(fy0 + bugHalf2, Math.Min(fy0 + fx2 - bugHalf3, bugP0[1]));
            Op(tjBugM, OP_IMAGE, bugShow0 ? TJ_BUG_IMG : TJ_EMPTY);
            Op(tjBugM, OP_MH, Tjm.N(bugPx + TJ_BUG_OFF_X));
            Op(tjBugM, OP_MV, Tjm.N(bugPy + TJ_BUG_OFF_Y - TJ_IMG_DY - Flow(tjBugI)));

            if (!TJ_BUG_ON) down = 0.0;   // nothing to mark
            bool bMarked = down > 0.0 && bugShow0;
            // The box is drawn only while the flyer shows and a down range is set, and only when a
            // box centred on the flyer's clamped y fits vertically; its y follows the flyer, not
            // the down range.
            if (bMarked && bugPy - TJ_BOX_W / 2.0 >= fy0 + TJ_FIT_IN &&
                bugPy + TJ_BOX_W / 2.0 <= fy0 + fx2 - TJ_FIT_IN) {
                double[] p = Px(panel, down / 1000.0, vrel);
                Op(tjBoxM, OP_IMAGE, TJ_BOX_IMG);
                // The box's x comes from the down range and is clamped so the whole box stays
                // inside the inset field; the half width is subtracted to send its left edge.
                Op(tjBoxM, OP_MH, Tjm.N(Math.Max(fx0 + TJ_BOX_W / 2.0 + TJ_FIT_IN,
                    Math.Min(fx0 + fx1 - TJ_BOX_W / 2.0 - TJ_FIT_IN, p[0])) -
                    TJ_BOX_W / 2.0));
                Op(tjBoxM, OP_MV, Tjm.N(bugPy - TJ_BOX_W / 2.0 - TJ_IMG_DY - Flow(tjBoxI)));
            } else {
                Op(tjBoxM, OP_IMAGE, TJ_EMPTY);
            }

            // ---- the trail -------------------------------------------------
            // sampled by velocity step on some panels and by time on the rest,
            // never while the flyer is off the panel
            bool sampled;
            // Panels whose id lies within TJ_TRAIL_V_LO..TJ_TRAIL_V_HI sample when the velocity
            // step rises past the step of the last stored point; an empty trail compares against
            // step 0, so the first point needs step 1 or more. Other panels sample every
            // TJ_TRAIL_S of sim time.
            if (LD(panel, 0) >= TJ_TRAIL_V_LO && LD(panel, 0) <= TJ_TRAIL_V_HI) {
                double lastStep = trail.Count > 0 ?
                    TrailStep(panel, LD(Tjm.Ls(trail[trail.Count - 1]), 1)) : 0.0;
                sampled = TrailStep(panel, vrel) > lastStep;
            } else {
                sampled = (simT - tTrail) >= TJ_TRAIL_S;
            }
            // A sample is taken only while the flyer is on the panel and enabled; it restarts the
            // trail clock and marks the trail for redraw.
            if (sampled && !bugHide0 && TJ_BUG_ON) {
                tTrail = simT; E.S("tjTrailT", simSV);
                dirty = true;
                // The new point, range in km with the original velocity value, goes into a fresh
                // list. When the list exceeds TJ_TRAIL_N, the oldest point is dropped.
                ListValue tr2 = new ListValue();
                foreach (Structure it in trail) tr2.Add(it);
                tr2.Add(new ListValue(new Structure[] { Tjm.N(rng / 1000.0), vrelSV }));
                if (tr2.Count > TJ_TRAIL_N) tr2.RemoveAt(0);
                trail = tr2; E.S("tjTrail", tr2);
                // The box trail gains a point only when a down range is set, so it can hold fewer
                // points than the flyer trail.
                if (down > 0.0) {
                    ListValue bTrail = new ListValue();
                    foreach (Structure it in boxTrail) bTrail.Add(it);
                    bTrail.Add(new ListValue(new Structure[] { Tjm.N(down / 1000.0), vrelSV }));
                    if (bTrail.Count > TJ_TRAIL_N) bTrail.RemoveAt(0);
                    boxTrail = bTrail; E.S("tjBoxTrail", bTrail);
                }
            }
            // A redraw visits every one of the TJ_TRAIL_N slots: slot k shows point k when it
            // exists and fits inside the inset field, and every other slot is emptied. Op's skip
            // then drops slots whose values have not changed.
            if (dirty) {
                dirty = false;
                for (int k = 0; k < TJ_TRAIL_N; k++) {
                    if (k < trail.Count) {
                        ListValue it = Tjm.Ls(trail[k]);
                        double[] p = Px(panel, LD(it, 0), LD(it, 1));
                        if (Fits(p, TJ_TRAIL_W, fx0, fy0, fx1, fx2)) {
                            Op(((ListValue)tjTrailM)[k], OP_IMAGE, TJ_TRAIL_IMG);
                            Op(((ListValue)tjTrailM)[k], OP_MH, Tjm.N(p[0] - TJ_TRAIL_W / 2.0));
                            Op(((ListValue)tjTrailM)[k], OP_MV,
                                Tjm.N(p[1] - TJ_TRAIL_W / 2.0 - TJ_IMG_DY - Flow(LD(tjTrailI, k))));
                        } else {
                            Op(((ListValue)tjTrailM)[k], OP_IMAGE, TJ_EMPTY);
                        }
                    } else {
                        Op(((ListValue)tjTrailM)[k], OP_IMAGE, TJ_EMPTY);
                    }
                    if (k < boxTrail.Count) {
                        ListValue it = Tjm.Ls(boxTrail[k]);
                        double[] p = Px(panel, LD(it, 0), LD(it, 1));
                        if (Fits(p, TJ_DOT_W, fx0, fy0, fx1, fx2)) {
                            Op(((ListValue)tjDotM)[k], OP_IMAGE, TJ_DOT_IMG);
                            Op(((ListValue)tjDotM)[k], OP_MH, Tjm.N(p[0] - TJ_DOT_W / 2.0));
                            Op(((ListValue)tjDotM)[k], OP_MV,
                                Tjm.N(p[1] - TJ_DOT_W / 2.0 - TJ_IMG_DY - Flow(LD(tjDotI, k))));
                        } else {
                            Op(((ListValue)tjDotM)[k], OP_IMAGE, TJ_EMPTY);
                        }
                    } else {
                        Op(((ListValue)tjDotM)[k], OP_IMAGE, TJ_EMPTY);
                    }
                }
            }
            // Because the flag is cleared inside the redraw, the value stored here is false in
            // both branches.
            E.S("tjTrailDirty", dirty ? BooleanValue.True : BooleanValue.False);

            // ---- the strip arrows and their INIT tag ------------------------
            ListValue strA = Tjm.Ls(K(TJ_D, "strip_a"));
            ListValue strD = Tjm.Ls(K(TJ_D, "strip_d"));
            double aromLo = LD(strA, 1), aromHi = LD(strA, 2);
            double aaLo = LD(panel, 7), aaHi = LD(panel, 8);
            double vLo = LD(panel, 9), vHi = LD(panel, 10);
            // Off-range strip values are still drawn at the clamped strip end, and the flash count
            // makes them blink.
            bool aromOff = arom < aaLo || arom > aaHi;
            bool arofOff = arof < aaLo || arof > aaHi;
            // A vertical value of zero or less counts as not yet set; it is replaced by
            // EPR_GUID_DRAG_INIT scaled by 3.28084, and that substitute is used for the arrow and
            // the readout row alike.
            bool vvInit = vv <= 0.0;
            double vvSign = vv;
            if (vvInit) vvSign = EPR_GUID_DRAG_INIT * 3.28084;
            bool vvOff = vvSign < vLo || vvSign > vHi;
            bool vgbOff = vgb < vLo || vgb > vHi;
            bool aromShow = !aromOff || flashOn, arofShow = !arofOff || flashOn;
            bool vvShow = !vvOff || flashOn, vgbShow = !vgbOff || flashOn;
            // All four arrows share the strip_a span: the low end of each value range maps to
            // strip entry 2 and the high end to entry 1.
            double aromPx = StripPx(arom, aaLo, aaHi, aromLo, aromHi);
            double arofPx = StripPx(arof, aaLo, aaHi, aromLo, aromHi);
            double vvPx = StripPx(vvSign, vLo, vHi, aromLo, aromHi);
            double vgbPx = StripPx(vgb, vLo, vHi, aromLo, aromHi);
            double aCol = LD(strA, 0), dCol = LD(strD, 0);
            Op(tjAArr, OP_IMAGE, aromShow ? TJ_AARR_IMG : TJ_EMPTY);
            Op(tjATri, OP_IMAGE, arofShow ? TJ_ATRI_IMG : TJ_EMPTY);
            Op(tjDArr, OP_IMAGE, vvShow ? TJ_DARR_IMG : TJ_EMPTY);
            Op(tjDTri, OP_IMAGE, vgbShow ? TJ_DTRI_IMG : TJ_EMPTY);
            double tipOffA = TJ_ARR_H * TJ_ARR_TIPF, tipOffT = TJ_TRI_H * TJ_TRI_TIPF;
            Op(tjAArr, OP_MH, Tjm.N(aCol - TJ_ARR_W));
            Op(tjAArr, OP_MV, Tjm.N(aromPx - tipOffA - TJ_IMG_DY - Flow(tjAArrI)));
            Op(tjATri, OP_MH, Tjm.N(aCol - TJ_TRI_W));
            Op(tjATri, OP_MV, Tjm.N(arofPx - tipOffT - TJ_IMG_DY - Flow(tjATriI)));
            Op(tjDArr, OP_MH, Tjm.N(aCol + (dCol - aCol)));
            Op(tjDArr, OP_MV, Tjm.N(vvPx - tipOffA - TJ_IMG_DY - Flow(tjDArrI)));
            Op(tjDTri, OP_MH, Tjm.N(dCol));
            Op(tjDTri, OP_MV, Tjm.N(vgbPx - tipOffT - TJ_IMG_DY - Flow(tjDTriI)));
            // The INIT tag appears only while the substitute value is in use and its arrow is
            // visible; otherwise its text is blanked.
            if (vvInit && vvShow) {
                Op(tjInitM, OP_TEXT, S(Col("INIT", TJ_YELLOW)));
                Op(tjInitM, OP_MH, Tjm.N(dCol + TJ_ARR_W + 4.0 * tjS));
                Op(tjInitM, OP_MV, Tjm.N(vvPx - TJ_BR_DY + 6.6 - Flow(tjInitI)));
            } else {
                Op(tjInitM, OP_TEXT, S(""));
            }

            // ---- the readout rows, sent when their text changes or before
            // they are placed ------------------------------------------------
            bool rPlaced = Tjm.B(E.G("tjRowsPlaced"));
            // Readout positions are offset 120 to the left of each block's right edge.
            ListValue tlRows = Tjm.Ls(K(TJ_D, "tl_rows"));
            double tlRight = Tjm.D(K(TJ_D, "tl_right")) - 120.0;
            double[] tlVal = new double[] { Math.Round(bank, 2), Math.Round(vvSign, 1),
                         Math.Round(qbar * 20.885434), Math.Round(ete, 1),
                         Math.Round(tlLast, 1) };
            for (int i = 0; i < 5; i++) {
                // Row 0 shows the bank as formatted by Tjm.UBank with the reference; rows 1 to 4
                // show rounded numbers, and a null from Tjm.Num becomes empty text.
                string s = i != 0 ? Tjm.Num(tlVal[i]) ?? "" : Tjm.UBank(bank, bankRef);
                // A row's text is sent when it differs from the text cached for that row, or on
                // the first placement. The cache is written here whether or not the packet is
                // later accepted.
                if (!Tjm.SEq(s, Tjm.T(E.L(tjTLtxt, i))) || !rPlaced) {
                    E.LS(tjTLtxt, i, S(s));
                    Op(((ListValue)tjTL)[i], OP_TEXT, S(Col(s, TJ_GREEN)));
                }
                // Positions are sent only on the first placement; after that, tjRowsPlaced keeps
                // them from being sent again.
                if (!rPlaced) {
                    Op(((ListValue)tjTL)[i], OP_MH, Tjm.N(tlRight));
                    Op(((ListValue)tjTL)[i], OP_MV,
                        Tjm.N(LD(tlRows, i) * TJ_V_SCALE - TJ_TL_DY - Flow(LD(tjTLidx, i))));
                }
            }
            ListValue brRows = Tjm.Ls(K(TJ_D, "br_rows"));
            double brRight = Tjm.D(K(TJ_D, "br_right")) - 120.0;
            // Row 1 uses brngE whenever ldgH exceeds 1e8; row 4 is Mach from qbar and altitude,
            // and row 8 gets a G suffix.
            string[] brVal = new string[] { Signed(bugH),
                LR(ldgH > 1e8 ? brngE : ldgH),
                LR(bugD), LR(ldgV),
                Mach(qbar, alt),
                Tjm.Num(Math.Round(alt * 3.28084, 1)) ?? "",
                Tjm.Num(Math.Round(speed * 3.28084)) ?? "",
                Trim(flap, elev), Tjm.Num(Math.Round(load, 2)) + " G" };
            for (int i = 0; i < 9; i++) {
                string s = brVal[i] ?? "";
                if (!Tjm.SEq(s, Tjm.T(E.L(tjBRtxt, i))) || !rPlaced) {
                    E.LS(tjBRtxt, i, S(s));
                    Op(((ListValue)tjBR)[i], OP_TEXT, S(Col(s, TJ_GREEN)));
                }
                if (!rPlaced) {
                    Op(((ListValue)tjBR)[i], OP_MH, Tjm.N(brRight));
                    Op(((ListValue)tjBR)[i], OP_MV,
                        Tjm.N(LD(brRows, i) * TJ_V_SCALE - TJ_BR_DY - Flow(LD(tjBRidx, i))));
                }
            }
            // Setting this flag means later draws send row texts only when they change.
            E.S("tjRowsPlaced", BooleanValue.True);
            string ttl = "<b>ENTRY TRAJ</b>";
            // The title is always bold, and it is coloured green only when the title flag is
            // false.
            Op(tjTitle, OP_TEXT, S(isTitle ? ttl : Col(ttl, TJ_GREEN)));

            // ---- the mission clock, only when the layout gives it a spot ----
            if (Has(TJ_D, "clock_px")) {
                // The clock is sent every draw, but its zero-padded text keeps Op's skip dropping
                // it while it reads the same, and its position, x offset 190 left of clock_px, is
                // sent each time too.
                ListValue cp = Tjm.Ls(K(TJ_D, "clock_px"));
                Op(tjClk, OP_TEXT, S(Col(Clock(met), TJ_GREEN)));
                Op(tjClk, OP_MH, Tjm.N(LD(cp, 0) - 190.0));
                Op(tjClk, OP_MV, Tjm.N(LD(cp, 1) * TJ_V_SCALE - TJ_CLK_DY - Flow(tjClkI)));
            }
        }
    }
}
