/*
 * Renders five trajectory panel images plus a sidecar text describing them, and checks the pixels
 * before reporting success. Run validates the family, derives the entry speed and any arrest
 * speed, and splits the speed range with PanelBands. For each panel it samples member curves with
 * FamilyLines and draws them with DrawPanel onto a copy of the template's panel pixels. DrawPanel
 * reserves label room in a LabelSpace, strokes dashed constant-drag loci and bank curves through
 * ClipToCanvas, Dash and StrokeData, and draws labels from the template's glyph atlas. Verify, an
 * AoA schedule check and VerifyStripLabels must then pass before Sidecar and Ok are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// The trajectory plot backgrounds.  Each panel is its own png
/// (traj1..traj5.png), drawn over a frozen template: the bank family's
/// curves, the dashed constant-drag lines, their labels, and a sidecar text
/// that tells the live display where the plot field, the readouts and the
/// strip scales sit.  The drawn pixels are checked against the sidecar
/// before anything is handed back.

namespace TelviRia {

    /// <summary>
    /// Every setting is read once from the template in the constructor and kept read-only. After
    /// that, only curPanel, MissingLabels and LabelLog change.
    /// </summary>
    public sealed class TrajBg {

        const double V_PAD_PX = 30;     // head/tail breathing room on each panel, drawn pixels
        /// <summary>
        /// Column 1 of member rows is multiplied by this to give the feet shown on the drag ladder,
        /// and DragLoci divides by it to get back to row units.
        /// </summary>
        const double FT_PER_M = 3.28084;

        readonly TjTemplate T;
        readonly double FIG_W, FIG_H, BASE_DPI, FS, SLO, SHI;
        readonly double A_STRIP_X, D_STRIP_X, A_LAB_OFF;
        readonly double TL_RIGHT, BR_RIGHT;
        readonly double CLOCK_RIGHT, CLOCK_TOP;
        readonly double PHASE_34_V, PREENTRY_GUARD;
        readonly double AOA_HIGH, AOA_LOW, AOA_HIGH_SPEED, AOA_LOW_SPEED;
        readonly double FAMILY_VERSION;
        readonly int LINE_STEPS, N_DRAG_LINES;
        readonly double[] FIELD, PANEL_FRACS;
        readonly double[] ZOOM_X1, ZOOM_X0, TL_Y, BR_Y, DEFAULT_ASCALE;
        readonly byte[] BGc, FGc;
        readonly double LW, CURVE_LW, DRAG_LW, LIM_LW, LINE_FS;
        readonly double[] DASH;
        /// <summary>
        /// Set by DrawPanel before any label is drawn; Label prefixes each LabelLog entry with it.
        /// </summary>
        int curPanel;

        /// <summary>
        /// Turns a pixel pad into speed units, so that the band plus one pad at each end fills ph
        /// pixels: pad/(ph−2·pad) of the band width. With ph 400, pad 30 and a band 1000 wide this
        /// gives 30/340·1000 ≈ 88.2, which is 30/400 of the padded span 1176.5.
        /// </summary>
        static double VPad(double vhi, double vlo, double ph, double pad) {
            return pad / (ph - 2 * pad) * (vhi - vlo);
        }

        /// <summary>
        /// Reads every constant by key from the template, and casts BG and FG to three bytes each.
        /// A CURVE_LW key decides the style set. With it, LW, CURVE_LW, DASH and LINE_FS come from
        /// the template, and both drag and limit lines use CURVE_LW. Without it, fixed widths 1.5,
        /// 0.9 and 0.7, a 4-on 4-off dash and a 10 pt line font are used.
        /// </summary>
        public TrajBg(TjTemplate t) {
            T = t;
            FIG_W = t.K("FIG_W"); FIG_H = t.K("FIG_H"); BASE_DPI = t.K("BASE_DPI");
            FS = t.K("FS"); SLO = t.K("SLO"); SHI = t.K("SHI");
            A_STRIP_X = t.K("A_STRIP_X"); D_STRIP_X = t.K("D_STRIP_X");
            A_LAB_OFF = t.K("A_LAB_OFF");
            TL_RIGHT = t.K("TL_RIGHT"); BR_RIGHT = t.K("BR_RIGHT");
            CLOCK_RIGHT = t.K("CLOCK_RIGHT"); CLOCK_TOP = t.K("CLOCK_TOP");
            PHASE_34_V = t.K("PHASE_34_V"); PREENTRY_GUARD = t.K("PREENTRY_GUARD");
            AOA_HIGH = t.K("AOA_HIGH"); AOA_LOW = t.K("AOA_LOW");
            AOA_HIGH_SPEED = t.K("AOA_HIGH_SPEED"); AOA_LOW_SPEED = t.K("AOA_LOW_SPEED");
            FAMILY_VERSION = t.K("FAMILY_VERSION");
            LINE_STEPS = (int)t.K("LINE_STEPS"); N_DRAG_LINES = (int)t.K("N_DRAG_LINES");
            FIELD = t.KA("FIELD"); PANEL_FRACS = t.KA("PANEL_FRACS");
            ZOOM_X1 = t.KA("ZOOM_X1"); ZOOM_X0 = t.KA("ZOOM_X0");
            TL_Y = t.KA("TL_Y"); BR_Y = t.KA("BR_Y");
            DEFAULT_ASCALE = t.KA("DEFAULT_ASCALE");
            var bg = t.KA("BG"); var fg = t.KA("FG");
            BGc = new[] { (byte)bg[0], (byte)bg[1], (byte)bg[2] };
            FGc = new[] { (byte)fg[0], (byte)fg[1], (byte)fg[2] };
            bool newer = t.C.ContainsKey("CURVE_LW");
            LW = newer ? t.K("LW") : 1.5;
            CURVE_LW = newer ? t.K("CURVE_LW") : 0.9;
            DRAG_LW = newer ? CURVE_LW : 0.7;
            DASH = newer ? t.KA("DASH") : new[] { 4.0, 4.0 };
            LINE_FS = newer ? t.K("LINE_FS") : 10;
            LIM_LW = newer ? CURVE_LW : 1.5;
        }

        double Fsz(double b) { return b * FS; }

        /// <summary>
        /// Lists indices starting at k0 and then alternating one step above and one below, so
        /// candidate label spots are tried nearest-first. For k0 2 and n 5 it yields 2, 3, 1, 4, 0.
        /// Indices past either end are skipped, so with k0 in range each index in 0..n−1 appears
        /// once.
        /// </summary>
        static List<int> Outward(int k0, int n) {
            var o = new List<int> { k0 };
            for (int b = 1; b < n; b++) {
                if (k0 + b < n) o.Add(k0 + b);
                if (k0 - b >= 0) o.Add(k0 - b);
            }
            return o;
        }

        /// <summary>
        /// Gives AOA_HIGH at or above AOA_HIGH_SPEED. Below that it is a straight ramp from
        /// AOA_LOW, which holds below AOA_LOW_SPEED. With ramp speeds 1000 and 3000, a v of 2000
        /// gives a fraction of 0.5, so the result lies halfway between the two angles.
        /// </summary>
        public double AoaSchedule(double v) {
            if (v >= AOA_HIGH_SPEED) return AOA_HIGH;
            double a = Math.Min(Math.Max((v - AOA_LOW_SPEED) / (AOA_HIGH_SPEED - AOA_LOW_SPEED), 0), 1);
            return AOA_LOW + (AOA_HIGH - AOA_LOW) * a;
        }

        /// <summary>
        /// Any comparison with NaN is false, so a NaN second argument is ignored while a NaN first
        /// argument is returned.
        /// </summary>
        static double PyMax(double a, double b) { return b > a ? b : a; }   // python's max()/min()
        static double PyMin(double a, double b) { return b < a ? b : a;     // return the FIRST
                                                                            // argument on a tie
        }

        // ------------------------------------------- the two-stage panel split

        /// Return [vMax..vMin] bands, one per panel.
        public List<double[]> PanelBands(double vInit, double vTaem) {
            // Panel edges are fractions of the span from vInit down to vTaem, taken from
            // PANEL_FRACS. That array needs at least six entries, since panel i uses entries i and
            // i+1.
            double span = vInit - vTaem;
            double[] fr = PANEL_FRACS;
            // A zero or negative span, or a g outside (0,1), leaves the template fractions as they
            // are.
            if (span > 0) {
                // The remap is piecewise linear and moves the PANEL_FRACS[3] edge, between panels
                // 3 and 4, to g; that edge then sits at vInit − g·span = PHASE_34_V. Fractions 0
                // and 1 stay put. With g 0.5 and p3 0.6, a fraction of 0.3 becomes 0.25 and 0.8
                // becomes 0.5 + 0.2·0.5/0.4 = 0.75.
                double g = (vInit - PHASE_34_V) / span;
                double p3 = PANEL_FRACS[3];
                if (0 < g && g < 1) {
                    fr = new double[PANEL_FRACS.Length];
                    for (int j = 0; j < fr.Length; j++) {
                        double f = PANEL_FRACS[j];
                        fr[j] = f <= p3 ? f * g / p3 : g + (f - p3) * (1 - g) / (1 - p3);
                    }
                }
            }
            var bands = new List<double[]>();
            // Always exactly five bands, each given as [higher V, lower V].
            for (int i = 0; i < 5; i++)
                bands.Add(new[] { vInit - fr[i] * span, vInit - fr[i + 1] * span });
            return bands;
        }

        // ------------------------------------------------------- attitudes

        public sealed class Line { public double Bank; public List<double[]> Pts = new List<double[]>(); }

        /// linear interpolation of column `col` at V; rows run in descending V
        public static double RowAt(List<double[]> rows, double v, int col) {
            // Column 0 must descend. At or beyond either end of the table, the end row's value is
            // returned rather than extrapolated.
            if (v >= rows[0][0]) return rows[0][col];
            if (v <= rows[rows.Count - 1][0]) return rows[rows.Count - 1][col];
            for (int i = 1; i < rows.Count; i++) {
                // Reaching row i means the row before it lies above v, so a[0] > v ≥ b[0] and t
                // falls in (0, 1]. With rows (100, 10) and (80, 20), a v of 90 gives t = 0.5 and a
                // result of 15.
                if (rows[i][0] <= v) {
                    var a = rows[i - 1]; var b = rows[i];
                    double t = (a[0] - v) / PyMax(a[0] - b[0], 1e-9);
                    return a[col] + (b[col] - a[col]) * t;
                }
            }
            return rows[rows.Count - 1][col];
        }

        /// <summary>
        /// Samples each member's column 3 at LINE_STEPS+1 evenly spaced speeds. The samples run
        /// from the member's highest speed down to its lowest or to vlo, whichever is higher. Each
        /// line keeps its member's bank, and lines stay in family order.
        /// </summary>
        public List<Line> FamilyLines(List<TjMember> fam, double vlo) {
            var lines = new List<Line>();
            foreach (var m in fam) {
                double vm = double.NaN, vt = double.NaN;
                foreach (var r in m.Rows) {
                    vm = double.IsNaN(vm) ? r[0] : PyMax(vm, r[0]);
                    vt = double.IsNaN(vt) ? r[0] : PyMin(vt, r[0]);
                }
                // Clamping at vlo stops each line near the band in use; Run passes a value
                // slightly below the padded band.
                double top = PyMax(vlo, vt);
                var ln = new Line { Bank = m.Bank };
                for (int i = 0; i <= LINE_STEPS; i++) {
                    double V = vm + (top - vm) * i / LINE_STEPS;
                    ln.Pts.Add(new[] { V, RowAt(m.Rows, V, 3) });
                }
                lines.Add(ln);
            }
            return lines;
        }

        /// <summary>
        /// Evaluates each member's column 1 at the band's middle speed, in feet. The spread's low
        /// end is raised 12% and its high end lowered 6%, then values are spaced geometrically.
        /// With lo 100, hi 800 and three lines the ladder is 112, about 290.2 and 752. If the
        /// narrowed range is empty, nothing is returned.
        /// </summary>
        public List<double> DragLadder(List<TjMember> fam, double vhi, double vlo) {
            double mid = 0.5 * (vhi + vlo);
            double lo = double.NaN, hi = double.NaN;
            foreach (var m in fam) {
                double dt = RowAt(m.Rows, mid, 1) * FT_PER_M;
                lo = double.IsNaN(lo) ? dt : PyMin(lo, dt);
                hi = double.IsNaN(hi) ? dt : PyMax(hi, dt);
            }
            lo *= 1.12; hi *= 0.94;
            var ds = new List<double>();
            if (hi <= lo) return ds;
            for (int i = 0; i < N_DRAG_LINES; i++)
                ds.Add(lo * Math.Pow(hi / lo, (double)i / (N_DRAG_LINES - 1)));
            return ds;
        }

        /// For each constant drag value, its locus across the family: walking
        /// the V grid, the interpolated winding where that drag value sits
        /// between adjacent members whose drag spans it.
        public List<KeyValuePair<double, List<double[]>>> DragLoci(
                List<TjMember> fam, List<double> dragsFt, double vlo, double vhi) {
            // V steps down by 20 from vhi while it stays above vlo. At each step every member
            // gives a (drag, x) pair. The step is skipped unless dt lies strictly inside the
            // members' drag range, with a 1e-3 margin.
            var loci = new List<KeyValuePair<double, List<double[]>>>();
            const double STEP = 20;
            foreach (double dtFt in dragsFt) {
                double dt = dtFt / FT_PER_M;
                var pts = new List<double[]>();
                for (double V = vhi; V > vlo; V -= STEP) {
                    var dr = new List<double[]>();
                    foreach (var m in fam)
                        dr.Add(new[] { RowAt(m.Rows, V, 1), RowAt(m.Rows, V, 3) });
                    double lo = dr[0][0], hi = dr[0][0];
                    foreach (var d in dr) { lo = PyMin(lo, d[0]); hi = PyMax(hi, d[0]); }
                    if (!(lo + 1e-3 < dt && dt < hi - 1e-3)) continue;
                    bool found = false; double wy = 0;
                    // x comes from linear interpolation between adjacent members, in family order,
                    // whose drag values straddle dt. The loop does not stop, so when several pairs
                    // straddle, the last one wins. Pairs with nearly equal drag are passed over.
                    for (int i = 1; i < dr.Count; i++) {
                        var a = dr[i - 1]; var b = dr[i];
                        if ((a[0] - dt) * (b[0] - dt) <= 0 && Math.Abs(b[0] - a[0]) > 1e-6) {
                            wy = a[1] + (dt - a[0]) / (b[0] - a[0]) * (b[1] - a[1]);
                            found = true;
                        }
                    }
                    if (found) pts.Add(new[] { V, wy });
                }
                // Loci with fewer than three points are dropped. A repeated drag value replaces
                // the earlier entry in place, so keys stay unique and keep their first-seen order.
                if (pts.Count >= 3) {
                    int ex = loci.FindIndex(kv => kv.Key == dtFt);
                    if (ex >= 0) loci[ex] = new KeyValuePair<double, List<double[]>>(dtFt, pts);
                    else loci.Add(new KeyValuePair<double, List<double[]>>(dtFt, pts));
                }
            }
            return loci;
        }

        // ---------------------------------------------------- clipping & dashes

        /// Liang-Barsky clip of a device-space polyline to the canvas rect
        /// (one pixel of slack each side).  Returns the visible runs.
        static List<List<double[]>> ClipToCanvas(List<double[]> p, int W, int H) {
            // Each segment is clipped on its own. A run grows only across fully visible segments.
            // An invisible segment ends it, a clipped start (t0 > 0) opens a new run at the entry
            // point, and a clipped end (t1 < 1) closes the run after the exit point. Fewer than
            // two points give no runs.
            double xmin = -1, ymin = -1, xmax = W + 1, ymax = H + 1;
            var runs = new List<List<double[]>>();
            List<double[]> run = null;
            for (int i = 0; i + 1 < p.Count; i++) {
                double sx = p[i][0], sy = p[i][1], ex = p[i + 1][0], ey = p[i + 1][1];
                double t0 = 0, t1 = 1, dx = ex - sx, dy = ey - sy;
                bool vis = Lb(-dx, sx - xmin, ref t0, ref t1)
                        && Lb(dx, xmax - sx, ref t0, ref t1)
                        && Lb(-dy, sy - ymin, ref t0, ref t1)
                        && Lb(dy, ymax - sy, ref t0, ref t1);
                if (!vis) { run = null; continue; }
                var a = new double[] { sx + t0 * dx, sy + t0 * dy };
                var b = new double[] { sx + t1 * dx, sy + t1 * dy };
                if (run == null || t0 > 0) { run = new List<double[]> { a }; runs.Add(run); }
                run.Add(b);
                if (t1 < 1) run = null;
            }
            return runs;
        }

        /// <summary>
        /// One Liang-Barsky edge test. A pp of 0 means the segment is parallel to this edge, and it
        /// is visible only if q ≥ 0. A negative pp is an entering edge that can raise t0; a
        /// positive pp is a leaving edge that can lower t1. An empty window rejects the segment.
        /// </summary>
        static bool Lb(double pp, double q, ref double t0, ref double t1) {
            if (pp == 0) return q >= 0;
            double t = q / pp;
            if (pp < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }

        /// Dashed version of a clipped polyline, continuous across segments.
        /// Segments of 1e-14 or less are skipped.
        static List<List<double[]>> Dash(List<double[]> p, double on, double off) {
            // idx 0 is the pen-down phase and rem is the distance left in the current phase. Both
            // carry from segment to segment, so the pattern runs on across vertices.
            var outP = new List<List<double[]>>();
            var pat = new[] { on, off };
            int idx = 0;
            double rem = pat[0];
            List<double[]> cur = new List<double[]> { p[0] };
            for (int i = 0; i + 1 < p.Count; i++) {
                double x0 = p[i][0], y0 = p[i][1], x1 = p[i + 1][0], y1 = p[i + 1][1];
                double seg = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                double walked = 0;
                if (seg <= 1e-14) continue;
                // Take on 4, off 4 and a 10 px segment. At 4 the dash is closed and emitted, and
                // at 8 a new dash starts. The last 2 px leave rem at 2, so the next segment draws
                // 2 px before its gap.
                while (seg - walked > rem) {
                    walked += rem;
                    var q = new[] { x0 + (x1 - x0) * walked / seg, y0 + (y1 - y0) * walked / seg };
                    if (idx == 0) { cur.Add(q); outP.Add(cur); cur = null; }
                    else cur = new List<double[]> { q };
                    idx ^= 1;
                    rem = pat[idx];
                }
                rem -= seg - walked;
                // Vertices are added only while the pen is down, so a corner inside a dash stays
                // part of that dash.
                if (idx == 0) cur.Add(p[i + 1]);
            }
            // A trailing partial dash is kept only if it has at least two points.
            if (idx == 0 && cur != null && cur.Count >= 2) outP.Add(cur);
            return outP;
        }

        // ------------------------------------------------ glyphs & label placement

        class Ctx {
            /// <summary>
            /// Maps x in km and y in speed into the plot field in device units, with y increasing
            /// upward. Callers flip with H − DY to get image rows.
            /// </summary>
            public double Dpi, Bx0, By0, Bw, Bh, X0, X1, Y0, Y1;
            public int H;
            public double DX(double x) { return Bx0 + (x - X0) / (X1 - X0) * Bw; }
            public double DY(double y) { return By0 + (y - Y0) / (Y1 - Y0) * Bh; }
        }

        /// <summary>
        /// Width and dash lengths are given in points and scaled by dpi/72. The dash lengths are
        /// also scaled by the line width, so dashes grow with thicker strokes. Each run becomes a
        /// polyline offset by half the width. Solid lines pass !butt to Polyline; dashes always
        /// pass false. A single Fill after the loop paints everything in FG.
        /// </summary>
        void StrokeData(TjRaster ras, Ctx c, List<double[]> xy, double lwPt,
                        bool dashed, bool butt) {
            var pts = new List<double[]>();
            foreach (var p in xy) pts.Add(new[] { c.DX(p[0]), c.H - c.DY(p[1]) });
            double lw = lwPt * c.Dpi / 72.0, off = lw / 2;
            foreach (var run in ClipToCanvas(pts, ras.W, c.H)) {
                if (dashed) {
                    double on = DASH[0] * lwPt * c.Dpi / 72.0;
                    double g = DASH[1] * lwPt * c.Dpi / 72.0;
                    foreach (var seg in Dash(run, on, g)) ras.Polyline(seg, off, false);
                } else ras.Polyline(run, off, !butt);
            }
            ras.Fill(FGc[0], FGc[1], FGc[2]);
        }

        /// A label is only drawn when its anchor lies inside the plot field
        /// (half a pixel of slack).
        bool InField(Ctx c, double x, double y) {
            // Works in device units before the row flip, so the field's bottom edge is By0.
            double X = c.DX(x), Y = c.DY(y);
            return c.Bx0 - 0.5 <= X && X <= c.Bx0 + c.Bw + 0.5
                && c.By0 - 0.5 <= Y && Y <= c.By0 + c.Bh + 0.5;
        }

        void Label(TjRaster ras, Ctx c, string s, double x, double y,
                   double dxPt, double dyPt, double size, double pad) {
            // Labels outside the field are skipped without being logged. An in-field label is
            // logged before the glyph lookup, so LabelLog also lists text the atlas cannot draw.
            if (!InField(c, x, y)) return;
            LabelLog.Append(curPanel).Append(':').Append(s).Append(' ');
            var lab = T.Str(size, pad, s);
            // A null from T.Str means the atlas cannot render the text. The text is collected in
            // MissingLabels, which Run adds to its log.
            if (lab == null) {
                MissingLabels += (MissingLabels.Length > 0 ? " " : "") + s;
                return;
            }
            double X = c.DX(x) + dxPt * (c.Dpi / 72.0), Y = c.DY(y) + dyPt * (c.Dpi / 72.0);

            // Clipping is turned off so the label is not bound by the clip rect left from the last
            // stroke; the loops below check the raster bounds instead.
            ras.NoClip();
            // patch the label's box with the background colour first
            int ex0 = (int)Math.Floor(X + lab.Bx0 + 0.5), ex1 = (int)Math.Floor(X + lab.Bx1 + 0.5);
            // The box is flipped from upward device y to image rows, so By1, the box top, gives
            // the smaller row. Floor of value + 0.5 rounds halves upward.
            int ey0 = (int)Math.Floor(c.H - (Y + lab.By1) + 0.5);
            int ey1 = (int)Math.Floor(c.H - (Y + lab.By0) + 0.5);
            for (int ey = Math.Max(0, ey0); ey < Math.Min(ras.H, ey1); ey++)
                for (int ex = Math.Max(0, ex0); ex < Math.Min(ras.W, ex1); ex++)
                    ras.Blend(ex, ey, BGc[0], BGc[1], BGc[2], 255);

            double fx = X + lab.Ox, fy = Y + lab.Oy;
            var glyphs = T.Glyphs[size];
            int sub = 64 / T.Nph;
            for (int k = 0; k < lab.Ch.Length; k++) {
                // pen position in 26.6 fixed point
                long ixL = TjPy.Round(64.0 * (fx + lab.Dx[k]));
                long iyL = TjPy.Round(64.0 * (fy + lab.Dy[k]));
                // snapped to the nearest pre-rendered sub-pixel phase
                long snx = (long)Math.Round((double)ixL / sub, MidpointRounding.ToEven) * sub;
                long sny = (long)Math.Round((double)iyL / sub, MidpointRounding.ToEven) * sub;
                // Take Nph 4, so sub is 16. A pen x of 10.3 px is 659 in 1/64 units and snaps to
                // 656, giving pixel 10, phase 1. A pen x of 10.95 gives 701, which snaps to 704
                // and carries into pixel 11, phase 0. That carry is why the pixel is taken after
                // snapping.
                long rx = FloorDiv(snx, 64L), ry = FloorDiv(sny, 64L);
                int nx = (int)((snx - rx * 64) / sub), ny = (int)((sny - ry * 64) / sub);
                // Each glyph holds Nph×Nph pre-rendered variants, indexed row-major with the
                // vertical phase first.
                var g = glyphs[lab.Ch[k]][ny * T.Nph + nx];
                int gx = g.Left + (int)rx, gy = g.Top + (int)ry;
                // Glyph Top counts upward, so the bitmap's first row lands at image row H − gy.
                // Each alpha value is blended in FG.
                int top = c.H - gy;
                for (int r = 0; r < g.H; r++) {
                    int Y2 = top + r;
                    if (Y2 < 0 || Y2 >= ras.H) continue;
                    for (int q = 0; q < g.W; q++) {
                        int X2 = gx + q;
                        if (X2 < 0 || X2 >= ras.W) continue;
                        ras.Blend(X2, Y2, FGc[0], FGc[1], FGc[2], g.A[r * g.W + q]);
                    }
                }
            }
        }

        /// <summary>
        /// Divides rounding toward negative infinity, where C# truncates: −1 / 64 gives −1 rather
        /// than 0. The phase derived from it then stays in 0..Nph−1 for negative pen positions too.
        /// </summary>
        static long FloorDiv(long a, long b) {
            long q = a / b;
            if (a % b != 0 && (a < 0) != (b < 0)) q--;
            return q;
        }

        // -------------------------------------------------------- one panel

        static string BankText(double bank) {
            // Truncates toward zero and uses invariant digits, so 45.7 prints 45 and −12.9 prints
            // −12.
            return ((long)bank).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public byte[] DrawPanel(List<TjMember> fam, List<Line> lines, double vhi, double vlo,
                                int panel, double dpi, double arrestV, bool hasArrest, int dmax,
                                double vpad, out double x0, out double x1, out double[] asc, out double[] dsc) {
            // The template must hold pixels for this panel and drag-strip limit, or the call
            // throws. The alpha and drag tick arrays come straight from the template and are
            // handed back for the sidecar.
            int key = TjTemplate.PKey(panel, dmax);
            byte[] baseRgb;
            if (!T.Panel.TryGetValue(key, out baseRgb))
                throw new InvalidDataException("the template has no panel "
                    + panel + " with the drag strip to " + dmax);
            // fresh per call, so the template's own bytes are never written
            var rgb = (byte[])baseRgb.Clone();
            curPanel = panel;
            asc = T.PanelTicks[key];
            dsc = T.PanelDTicks[key];

            var ras = new TjRaster(rgb, T.W, T.H);
            double fw = FIG_W * dpi, fh = FIG_H * dpi;

            // vMin and vMax span every sampled speed of the lines passed in, and rng clamps its
            // speed into that span.
            double vMin = double.NaN, vMax = double.NaN;
            foreach (var ln in lines)
                foreach (var q in ln.Pts) {
                    vMin = double.IsNaN(vMin) ? q[0] : PyMin(vMin, q[0]);
                    vMax = double.IsNaN(vMax) ? q[0] : PyMax(vMax, q[0]);
                }
            // rng gives the smallest and largest x at speed v across lines. Each line contributes
            // the mean x of its samples within 45 speed units of v. If no line has such samples,
            // each line gives its single nearest sample instead. rng needs at least one line,
            // which Run ensures.
            Func<double, double[]> rng = (double v) => {
                v = PyMin(PyMax(v, vMin), vMax);
                var ws = new List<double>();
                foreach (var ln in lines) {
                    var near = new List<double>();
                    foreach (var q in ln.Pts) if (Math.Abs(q[0] - v) < 45) near.Add(q[1]);
                    if (near.Count > 0) ws.Add(TjPy.Sum(near) / near.Count);
                }
                if (ws.Count == 0) {
                    foreach (var ln in lines) {
                        double[] bq = null; double bd = 0;
                        foreach (var q in ln.Pts) {
                            double d = Math.Abs(q[0] - v);
                            if (bq == null || d < bd) { bq = q; bd = d; }
                        }
                        ws.Add(bq[1]);
                    }
                }
                double a = ws[0], b = ws[0];
                foreach (double w in ws) { a = PyMin(a, w); b = PyMax(b, w); }
                return new[] { a, b };
            };

            bool arrestExt = panel == 5;
            // The x window starts at 0.88 of the leftmost curve at the band's low end and 1.04 of
            // the rightmost curve at its high end. Panel 5 measures its low end at vlo − vpad. x0
            // never drops below 0.
            x0 = PyMax(0, rng(arrestExt ? vlo - vpad : vlo)[0] / 1000.0 * 0.88);
            x1 = rng(vhi)[1] / 1000.0 * 1.04;
            double r = x1 - x0;
            // ZOOM_X1 is applied from the unshifted x0, and ZOOM_X0 only afterwards. The width is
            // therefore r·(ZOOM_X1 + ZOOM_X0), or less if the clamp at 0 engages.
            x1 = x0 + r * ZOOM_X1[panel - 1];
            x0 = PyMax(0, x0 - r * ZOOM_X0[panel - 1]);
            // The three factors compound to 0.63175, pulling the right edge in to about 63% of the
            // width. Panels other than 5 also move the left edge right by 5% of the remaining
            // width.
            foreach (double f in new[] { 0.70, 0.95, 0.95 }) x1 = x0 + (x1 - x0) * f;
            if (!arrestExt) x0 = x0 + (x1 - x0) * 0.05;

            // The speed axis is the band plus vpad at each end; Verify rebuilds the same pad with
            // VPad.
            double ymn = vlo - vpad, ymx = vhi + vpad;
            double xmn = x0, xmx = x1;

            var c = new Ctx { Dpi = dpi, H = T.H,
                Bx0 = FIELD[0] * fw, By0 = FIELD[1] * fh,
                Bw = FIELD[2] * fw, Bh = FIELD[3] * fh, X0 = x0, X1 = x1, Y0 = ymn, Y1 = ymx };
            // the plot field's clip rect, rounded
            int clx0 = (int)Math.Floor(c.Bx0 + 0.5);
            int clx1 = (int)Math.Floor(c.Bx0 + c.Bw + 0.5);
            int cly0 = (int)Math.Floor(T.H - (c.By0 + c.Bh) + 0.5);
            int cly1 = (int)Math.Floor(T.H - c.By0 + 0.5);

            // Placement works in fractions of the field. The field's size in points lets offsets
            // given in points convert to fractions.
            var space = new LabelSpace {
                X0 = x0, X1 = x1, Y0 = ymn, Y1 = ymx,
                WPt = FIELD[2] * FIG_W * 72, HPt = FIELD[3] * FIG_H * 72
            };
            // These two rectangles, in field fractions reaching slightly past the edges, keep
            // labels out of the top-left and bottom-right corners.
            space.ReserveRect(-0.05, 0.80, 0.30, 1.05);
            space.ReserveRect(0.70, -0.05, 1.05, 0.46);

            // lines first, so labels avoid them
            foreach (var ln in lines) {
                // Points hold x in km first and speed second, the axis order used by Ctx and
                // LabelSpace.
                var xy = new List<double[]>();
                foreach (var q in ln.Pts)
                    if (ymn <= q[0] && q[0] <= ymx) xy.Add(new[] { q[1] / 1000.0, q[0] });
                if (xy.Count >= 2) space.ReservePoly(xy);
            }

            // drag lines, labelled FIRST
            var dfs = DragLadder(fam, vhi, vlo);
            // Loci are traced over the padded range ymn..ymx. Only loci with three or more points
            // inside it are stroked and labelled.
            var loci = DragLoci(fam, dfs, ymn, ymx);
            var drag = new List<object[]>();
            foreach (var kv in loci) {
                double dtFt = kv.Key;
                var xy = new List<double[]>();
                foreach (var m in kv.Value)
                    if (ymn <= m[0] && m[0] <= ymx) xy.Add(m);
                if (xy.Count < 3) continue;
                var dx = new List<double[]>();
                foreach (var m in xy) dx.Add(new[] { m[1] / 1000.0, m[0] });
                ras.Clip(clx0, cly0, clx1, cly1);
                StrokeData(ras, c, dx, DRAG_LW, true, true);
                var sorted = new List<double[]>(xy);
                StableSortDesc(sorted);                  // key=-V
                var cands = new List<double[]>();
                // Anchors sit at eight fractions along the locus from its high-speed end, each
                // with five offsets in points: 40 candidates, tried in this order.
                foreach (double f in new[] { .00, .06, .13, .22, .32, .45, .60, .78 }) {
                    int i = (int)Math.Min(sorted.Count - 1, (int)(f * sorted.Count));
                    double wx = sorted[i][1] / 1000.0, vv = sorted[i][0];
                    foreach (var off in new[] {
                            new[] { 14d, 9d }, new[] { 14d, 20d }, new[] { -14d, 9d },
                            new[] { 14d, -10d }, new[] { -14d, -10d } })
                        cands.Add(new[] { wx, vv, off[0], off[1] });
                }
                string txt = TjPy.F(dtFt, 0) + "D";
                var cp = space.Place(txt, cands, Fsz(LINE_FS));
                drag.Add(new object[] { txt, cp });
            }
            // Drag labels are drawn here, before any bank curve is stroked, so later curves can
            // paint over them. Bank labels and the join tick wait in pend.
            foreach (var e in drag) {
                var cp = (double[])e[1];
                Label(ras, c, (string)e[0], cp[0], cp[1], cp[2], cp[3], Fsz(LINE_FS), .6);
            }

            var pend = new List<Action>();
            for (int bi = 0; bi < lines.Count; bi++) {
                var ln = lines[bi];
                double bank = ln.Bank;
                var curve = new List<double[]>();
                foreach (var p in ln.Pts) if (ymn <= p[0] && p[0] <= ymx) curve.Add(p);
                if (curve.Count < 3) continue;
                // The first and last lines in list order are stroked with LIM_LW.
                bool edge = (bi == 0 || bi == lines.Count - 1);
                var xy = new List<double[]>();
                foreach (var p in curve) xy.Add(new[] { p[1] / 1000.0, p[0] });
                ras.Clip(clx0, cly0, clx1, cly1);
                StrokeData(ras, c, xy, edge ? LIM_LW : CURVE_LW, false, false);

                // Only the last line is split, and only when Run found an arrest speed. Points at
                // or above arrestV are labelled with the bank, points below with G-LIM. A part
                // with fewer than three points gets no label.
                if (bi == lines.Count - 1 && hasArrest) {
                    // split at the arrest speed; each part gets its own label
                    var red = new List<double[]>(); var grn = new List<double[]>();
                    foreach (var q in curve) {
                        if (q[0] >= arrestV) red.Add(q);
                        if (q[0] < arrestV) grn.Add(q);
                    }
                    foreach (var spec in new object[][] {
                            new object[]{ red, BankText(bank) }, new object[]{ grn, "G-LIM" } }) {
                        var lst = (List<double[]>)spec[0]; string txt = (string)spec[1];
                        if (lst.Count < 3) continue;
                        var cands = new List<double[]>();
                        // Candidates run outward from the middle of each part, all offset 19 pt
                        // left and 7 pt down.
                        foreach (int k in Outward(lst.Count / 2, lst.Count))
                            cands.Add(new[] { lst[k][1] / 1000.0, lst[k][0], -19d, -7d });
                        var cp = space.Place(txt, cands, Fsz(LINE_FS));
                        pend.Add(() => Label(ras, c, txt, cp[0], cp[1], cp[2], cp[3], Fsz(LINE_FS), 1));
                    }
                    // tick across the curve at the join of the two parts
                    if (red.Count > 0 && grn.Count > 0) {
                        // top is the red point with the lowest speed and bot the green point with
                        // the highest, the two samples on either side of arrestV.
                        double[] top = red[0], bot = grn[0];
                        foreach (double[] q in red) if (q[0] < top[0]) top = q;
                        foreach (double[] q in grn) if (q[0] > bot[0]) bot = q;
                        // The direction is taken in fractions of each axis span, so the normal is
                        // perpendicular on screen. The tick reaches BRACE, 1.6% of each span, to
                        // either side of the midpoint.
                        double ax = (top[1] - bot[1]) / 1000.0 / (xmx - xmn);
                        double ay = (top[0] - bot[0]) / (ymx - ymn);
                        double ln2 = Math.Sqrt(ax * ax + ay * ay);
                        if (ln2 > 1e-9) {
                            double nx = -ay / ln2, ny = ax / ln2;
                            double mu = 0.5 * (top[1] + bot[1]) / 1000.0, mv = 0.5 * (top[0] + bot[0]);
                            const double BRACE = 0.016;
                            var pts = new List<double[]> {
                                new[]{ mu - nx * BRACE * (xmx - xmn), mv - ny * BRACE * (ymx - ymn) },
                                new[]{ mu + nx * BRACE * (xmx - xmn), mv + ny * BRACE * (ymx - ymn) } };
                            pend.Add(() => {
                                ras.Clip(clx0, cly0, clx1, cly1);
                                StrokeData(ras, c, pts, LW, false, true);
                            });
                        }
                    }
                } else {
                    // Other lines use only points inside the x window. The target speed lies 78%
                    // of the way down the band for the first line and 22% for the last. With vhi
                    // 7000, vlo 5000 and frac 0.5 it is 6000.
                    var xy2 = new List<double[]>();
                    foreach (var q in curve) if (x0 <= q[1] / 1000.0 && q[1] / 1000.0 <= x1) xy2.Add(q);
                    if (xy2.Count == 0) continue;
                    double frac = (double)bi / PyMax(1, lines.Count - 1);
                    double vpos = vhi - (vhi - vlo) * (0.78 - 0.56 * frac);
                    int ibest = -1; double dbest = 0;
                    for (int i = 0; i < xy2.Count; i++) {
                        double d = Math.Abs(xy2[i][0] - vpos);
                        if (ibest < 0 || d < dbest) { ibest = i; dbest = d; }
                    }
                    string txt = BankText(bank);
                    var cands = new List<double[]>();
                    // Each candidate is a vertex of this line's own reserved polyline, so every
                    // in-field candidate hits a poly. Place therefore returns the first candidate
                    // clear of all boxes, or else the first candidate.
                    foreach (int k in Outward(ibest, xy2.Count))
                        cands.Add(new[] { xy2[k][1] / 1000.0, xy2[k][0], 0d, 0d });
                    var cp = space.Place(txt, cands, Fsz(LINE_FS));
                    pend.Add(() => Label(ras, c, txt, cp[0], cp[1], 0, 0, Fsz(LINE_FS), 1));
                }
            }
            // Deferred labels and ticks run only after every curve has been stroked, so they sit
            // on top of the curves.
            foreach (var f in pend) f();

            // The bottom-right box keeps the template's own pixels: copy them
            // back over whatever the curves and labels drew there.
            if (T.C.ContainsKey("BR_BOX")) {
                // Rows are flipped from upward figure fractions, so b[3], the box top, gives the
                // first row. Because this runs after pend, it also erases any labels or ticks
                // inside the box.
                int[] b = BoxPx(dpi);
                int y0 = Math.Max(0, T.H - b[3]), y1 = Math.Min(T.H, T.H - b[1]);
                int xa = Math.Max(0, b[0]), xb = Math.Min(T.W, b[2]);
                for (int yy = y0; yy < y1; yy++)
                    if (xb > xa) Buffer.BlockCopy(baseRgb, (yy * T.W + xa) * 3,
                                                  rgb, (yy * T.W + xa) * 3, (xb - xa) * 3);
            }
            return rgb;
        }

        /// <summary>
        /// Scales BR_BOX's figure fractions to pixels as x0, y0, x1, y1, rounding half to even, so
        /// 12.5 becomes 12.
        /// </summary>
        int[] BoxPx(double dpi) {
            var bx = T.KA("BR_BOX");
            double px = FIG_W * dpi, py = FIG_H * dpi;
            var sc = new[] { px, py, px, py };
            var o = new int[4];
            for (int i = 0; i < 4; i++) o[i] = (int)Math.Round(bx[i] * sc[i], MidpointRounding.ToEven);
            return o;
        }

        /// Python's sorted() is stable; .NET's List<T>.Sort is not.
        /// Indices break ties instead.
        static void StableSortDesc(List<double[]> l) {
            // Each element is paired with its input index, so equal speeds keep their input order.
            var idx = new List<KeyValuePair<int, double[]>>();
            for (int i = 0; i < l.Count; i++) idx.Add(new KeyValuePair<int, double[]>(i, l[i]));
            idx.Sort((a, b) => {
                int c = (-a.Value[0]).CompareTo(-b.Value[0]);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            for (int i = 0; i < l.Count; i++) l[i] = idx[i].Value;
        }

        /// <summary>
        /// No method here clears these, so both keep growing over every panel this instance draws.
        /// </summary>
        public string MissingLabels = "";
        public StringBuilder LabelLog = new StringBuilder();

        // -------------------------------------------------------- label placement

        sealed class LabelSpace {
            /// <summary>
            /// Boxes and polyline points are kept in field fractions, 0 to 1 on each axis with y
            /// upward.
            /// </summary>
            public List<double[]> Boxes = new List<double[]>();
            public List<List<double[]>> Polys = new List<List<double[]>>();
            public double X0, X1, Y0, Y1, WPt, HPt;
            public void Frac(double x, double y, out double xf, out double yf) {
                xf = (x - X0) / (X1 - X0); yf = (y - Y0) / (Y1 - Y0);
            }
            public void TextSize(string txt, double fs, out double w, out double h) {
                // The size is estimated, not measured: 0.62 of the font size per character plus
                // 1.2 characters of margin, and 1.55 font sizes tall. G-LIM at 10 pt over a 500 pt
                // field is 6.2·6.2 = 38.44 pt, about 0.077 of the width.
                w = (txt.Length + 1.2) * fs * 0.62 / WPt;
                h = fs * 1.55 / HPt;
            }
            public void ReserveBox(double xf, double yf, double w, double h) {
                Boxes.Add(new[] { xf - w / 2, yf - h / 2, xf + w / 2, yf + h / 2 });
            }
            public void ReserveRect(double a, double b, double c, double d) {
                Boxes.Add(new[] { a, b, c, d });
            }
            public void ReservePoly(List<double[]> pts) {
                var pf = new List<double[]>();
                foreach (var p in pts) { double fx, fy; Frac(p[0], p[1], out fx, out fy); pf.Add(new[] { fx, fy }); }
                Polys.Add(pf);
            }
            bool HitsBox(double[] b) {
                foreach (var p in Boxes)
                    if (!(b[2] < p[0] || b[0] > p[2] || b[3] < p[1] || b[1] > p[3])) return true;
                return false;
            }
            /// <summary>
            /// A segment hits when either end lies in the box, or when its extent overlaps the box
            /// on both axes and its midpoint is inside. A segment crossing the box with both ends
            /// and its midpoint outside is not counted.
            /// </summary>
            bool HitsPoly(double[] b) {
                foreach (var poly in Polys) {
                    for (int i = 1; i < poly.Count; i++) {
                        double ax = poly[i - 1][0], ay = poly[i - 1][1], qx = poly[i][0], qy = poly[i][1];
                        if (b[0] <= ax && ax <= b[2] && b[1] <= ay && ay <= b[3]) return true;
                        if (b[0] <= qx && qx <= b[2] && b[1] <= qy && qy <= b[3]) return true;
                        bool sIn = Math.Min(ax, qx) <= b[2] && Math.Max(ax, qx) >= b[0];
                        bool tIn = Math.Min(ay, qy) <= b[3] && Math.Max(ay, qy) >= b[1];
                        if (sIn && tIn) {
                            double mx = 0.5 * (ax + qx), my = 0.5 * (ay + qy);
                            if (b[0] <= mx && mx <= b[2] && b[1] <= my && my <= b[3]) return true;
                        }
                    }
                }
                return false;
            }
            /// <summary>
            /// Candidates are [x, V, dxPt, dyPt], and the offset is turned into fractions before
            /// testing. A candidate whose centre leaves the field, or whose box overlaps a reserved
            /// box, is skipped. The first one clear of boxes and polylines is reserved and
            /// returned. The first that only crosses a polyline is kept as a fallback.
            /// </summary>
            public double[] Place(string txt, List<double[]> cands, double fs) {
                double w, h; TextSize(txt, fs, out w, out h);
                double[] fb = null;
                foreach (double[] c in cands) {
                    double fx, fy; Frac(c[0], c[1], out fx, out fy);
                    fx += c[2] / WPt; fy += c[3] / HPt;
                    if (!(0 <= fx && fx <= 1 && 0 <= fy && fy <= 1)) continue;
                    double[] cb = { fx - w / 2, fy - h / 2, fx + w / 2, fy + h / 2 };
                    if (HitsBox(cb)) continue;
                    bool poly = HitsPoly(cb);
                    if (poly) {
                        if (fb == null) fb = new[] { c[0], c[1], c[2], c[3], fx, fy };
                        continue;
                    }
                    ReserveBox(fx, fy, w, h);
                    return c;
                }
                if (fb != null) {
                    ReserveBox(fb[4], fb[5], w, h);
                    return new[] { fb[0], fb[1], fb[2], fb[3] };   // crosses a line, but no box
                }
                // With no usable candidate, the first one is returned without reserving space, so
                // later labels may overlap it. cands must not be empty.
                return cands[0];
            }
        }

        // ------------------------------------------------------------------ run

        public TjResult Run(TjFamily f, Func<int, string, string> pngName, int dmax) {
            // Each failure returns early with Why set and Ok left false. Sidecar is assigned only
            // after every check has passed.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var res = new TjResult();

            string bad = f.Validate(FAMILY_VERSION);
            if (bad != "") { res.Why = "REFUSING: " + bad; return res; }

            var fam = f.M;

            double vInit = double.NaN;
            // vInit is the highest speed in any member's rows. vtaem comes from a numeric taem_vel
            // header entry, or is 762.0 without one.
            foreach (var m in fam) foreach (var r in m.Rows) vInit = double.IsNaN(vInit) ? r[0] : PyMax(vInit, r[0]);
            double vtaem = f.Has("taem_vel") && f.Hdr["taem_vel"] is double ? f.Num("taem_vel") : 762.0;

            double scale = T.Scale;
            double dpi = BASE_DPI * scale;
            // BASE_DPI times the template scale must equal the template's dpi exactly.
            if (dpi != T.Dpi) { res.Why = "template dpi " + T.Dpi + " is not BASE_DPI * scale " + dpi; return res; }

            var last = fam[fam.Count - 1];
            double bank = last.Bank;
            double arrestV = double.NaN;
            bool hasArrest = false;
            // The arrest speed is the highest speed among the last member's rows whose column 4 is
            // above PREENTRY_GUARD and more than 0.1 below that member's bank. With no such row,
            // hasArrest stays false.
            foreach (var r in last.Rows) {
                if (PREENTRY_GUARD < r[4] && r[4] < bank - 0.1) {
                    arrestV = hasArrest ? PyMax(arrestV, r[0]) : r[0];
                    hasArrest = true;
                }
            }

            double px = FIG_W * dpi, py = FIG_H * dpi;
            double fx = FIELD[0] * px, fw = FIELD[2] * px, fh = FIELD[3] * py;
            // the band pad, scaled with the template
            double vpad = double.Parse(TjPy.F(V_PAD_PX * scale, 1),
                System.Globalization.CultureInfo.InvariantCulture);   // sidecar value, not raw factor*30
            // fy is the field's top edge in pixels from the image top, while FIELD[1] is its
            // bottom as an upward fraction.
            double fy = (1 - FIELD[1] - FIELD[3]) * py;

            string vesselName = f.Hdr.TryGetValue("vessel", out object vn) && vn is string ? (string)vn : "?";
            if (!f.Hdr.ContainsKey("written") || !(f.Hdr["written"] is double)) {
                res.Why = "the family has no written stamp"; return res;
            }

            List<string> lines = new List<string> {
                "version 2", "vessel " + vesselName, "written " + TjPy.F(f.Num("written"), 3),
                "aero_ver " + TjPy.F(f.Num("aero_ver"), 1),
                "v_init " + TjPy.F(vInit, 2), "v_taem " + TjPy.F(vtaem, 2),
                "png_w " + (int)px, "png_h " + (int)py,
                "# the plot field inside the PNG, pixels, MARGIN:V measured from the top",
                "field_px " + TjPy.F(fx, 1) + " " + TjPy.F(fy, 1) + " " + TjPy.F(fw, 1) + " " + TjPy.F(fh, 1),
                "# the band is drawn this many px inside the field's top and bottom",
                "v_pad_px " + TjPy.F(vpad, 1),
                "# per panel: n  vhi  vlo  x0_km  x1_km  arrest_v  png  aLo aHi  dLo dHi",
            };

            var bands = PanelBands(vInit, vtaem);
            for (int p = 1; p <= 5; p++) {
                double vhi = bands[p - 1][0], vlo = bands[p - 1][1];
                int n = p;

                double vp = VPad(vhi, vlo, fh, vpad);   // pad known before the loop
                var panel = new List<Line>();
                // Lines are sampled down to 4% below the padded band's low edge. Members whose
                // bank truncates to 12 are left out, here and in Verify. A band left with no lines
                // is logged and has no sidecar row.
                foreach (var ln in FamilyLines(fam, (vlo - vp) * 0.96))
                    if ((int)ln.Bank != 12) panel.Add(ln);
                if (panel.Count == 0) {
                    res.Log += "panel " + n + ": no members in band -- skipped\n";
                    continue;
                }
                var rgb = DrawPanel(fam, panel, vhi, vlo, n, dpi, arrestV, hasArrest, dmax, vp,
                                    out double x0, out double x1, out double[] asc, out double[] dsc);
                string drawn = "traj" + n + ".png";
                string name = drawn;
                // If a panel's alpha ticks differ from DEFAULT_ASCALE, the scale goes into its
                // default name. pngName may then replace that name. The sidecar records the final
                // name, while Drawn keeps the plain one.
                if (asc[0] != DEFAULT_ASCALE[0] || asc[1] != DEFAULT_ASCALE[1])
                    name = "traj" + n + "_a" + TjPy.G(asc[0]) + "-" + TjPy.G(asc[1]) + ".png";
                name = pngName(n, name);
                // The arrest speed prints as −1 when there is none or when it equals 0.
                lines.Add("P " + n + " " + TjPy.F(vhi, 2) + " " + TjPy.F(vlo, 2) + " " +
                    TjPy.F(x0, 3) + " " + TjPy.F(x1, 3) + " " +
                    TjPy.F(hasArrest && arrestV != 0 ? arrestV : -1, 2) + " " + name + " " +
                    TjPy.G(asc[0]) + " " + TjPy.G(asc[1]) + " " + TjPy.G(dsc[0]) + " " + TjPy.G(dsc[1]));
                res.Panels.Add(new TjPanelOut { N = n, Vhi = vhi, Vlo = vlo, X0 = x0, X1 = x1,
                    Drawn = drawn, Name = name, Asc = asc, Dsc = dsc, Rgb = rgb });
            }

            if (res.Panels.Count == 0) { res.Why = "no panel has members"; return res; }

            int W = T.W, H = T.H;
            lines.Add("# readout value rows, pixels from the top, and the right edge to align to");
            var tl = new System.Text.StringBuilder("tl_rows");
            // TL_Y and BR_Y are upward figure fractions, converted here to pixel rows counted from
            // the top.
            foreach (double yf in TL_Y) tl.Append(" " + TjPy.F((1 - yf) * FIG_H * dpi, 1));
            lines.Add(tl.ToString());
            lines.Add("tl_right " + TjPy.F(TL_RIGHT * px, 1));
            var br = new System.Text.StringBuilder("br_rows");
            foreach (double yf in BR_Y) br.Append(" " + TjPy.F((1 - yf) * FIG_H * dpi, 1));
            lines.Add(br.ToString());
            lines.Add("br_right " + TjPy.F(BR_RIGHT * px, 1));
            lines.Add("# the MET clock: right edge and baseline row, drawn live by kOS");
            lines.Add("clock_px " + TjPy.F(CLOCK_RIGHT * px, 1) + " " + TjPy.F(CLOCK_TOP * py, 1));
            lines.Add("# the two strip scales: x centre, and the pixel row of the scale ends");
            // The strip lines use the template's own W and H, while the field figures above use
            // FIG_W and FIG_H times dpi.
            lines.Add("strip_a " + TjPy.F(A_STRIP_X * W, 1) + " " + TjPy.F(H * (1 - SHI), 1) + " " + TjPy.F(H * (1 - SLO), 1));
            lines.Add("strip_d " + TjPy.F(D_STRIP_X * W, 1) + " " + TjPy.F(H * (1 - SHI), 1) + " " + TjPy.F(H * (1 - SLO), 1));

            // The drawn pixels must agree with the sidecar.
            string whyVerify = Verify(fam, res.Panels, fx, fy, fw, fh, 6, vpad);
            if (whyVerify != "") { res.Why = "SIDECAR DOES NOT MATCH THE PANELS: " + whyVerify; return res; }

            // The scheduled AoA at both ends of each panel's band must sit at
            // least a degree inside that panel's alpha strip.
            foreach (var P in res.Panels) {
                // A strip from 20 to 45 accepts scheduled angles from 21 to 44.
                foreach (double V in new[] { P.Vhi, P.Vlo }) {
                    double a = AoaSchedule(V);
                    if (!(P.Asc[0] + 1 <= a && a <= P.Asc[1] - 1)) {
                        res.Why = "PANEL " + P.N + " SHOWS AoA " + TjPy.F(a, 2) + " AT " + TjPy.F(V, 0) +
                                  " m/s, OUTSIDE ITS STRIP";
                        return res;
                    }
                }
            }
            whyVerify = VerifyStripLabels(res.Panels);
            if (whyVerify != "") { res.Why = "STRIP LABELS DO NOT MATCH THE SCALES: " + whyVerify; return res; }

            res.Sidecar = String.Join("\n", lines.ToArray()) + "\n";
            res.Ok = true;
            if (MissingLabels != "") res.Log += "labels not in the atlas (not drawn): " + MissingLabels + "\n";
            res.Ms = sw.Elapsed.TotalMilliseconds;
            return res;
        }

        /// Compares the alpha-strip label area between every pair of panels:
        /// panels claiming the same alpha scale must show identical labels
        /// there, and panels with different scales must not.
        string VerifyStripLabels(List<TjPanelOut> panels) {
            int W = T.W, H = T.H;
            // The compared window is 0.046 of the image width wide, ends just right of the alpha
            // label column, and spans rows from 10% to 95% of the height.
            int xHi = (int)((A_STRIP_X - A_LAB_OFF + 0.002) * W);
            int xLo = Math.Max(0, xHi - (int)(0.046 * W));
            int yLo = (int)(0.10 * H), yHi = (int)(0.95 * H);
            Func<TjPanelOut, byte[]> winOf = P => {
                var w = new byte[(yHi - yLo) * (xHi - xLo)]; int k = 0;
                for (int y = yLo; y < yHi; y++) for (int x = xLo; x < xHi; x++) {
                    int i = (y * W + x) * 3;
                    // Pixels become 8-bit luma with integer weights that sum to 65536. Since +
                    // binds tighter than >>, the 32768 is added before the shift, which rounds.
                    w[k++] = (byte)(P.Rgb[i] * 19595 + P.Rgb[i + 1] * 38470 + P.Rgb[i + 2] * 7471 + 32768 >> 16);
                }
                return w;
            };
            // Panel-ordered, so the first mismatch reported is deterministic.
            var ps = new List<TjPanelOut>(panels);
            ps.Sort((a, b) => a.N.CompareTo(b.N));
            var win = new Dictionary<int, byte[]>();
            foreach (var P in ps) win[P.N] = winOf(P);
            // Each pair with B after A in panel order is compared exactly once.
            foreach (var A in ps) {
                foreach (var B in ps) {
                    if (B.N <= A.N) continue;
                    bool same = true; var wa = win[A.N]; var wb = win[B.N];
                    for (int i = 0; i < wa.Length; i++) if (wa[i] != wb[i]) { same = false; break; }
                    bool sameScale = A.Asc[0] == B.Asc[0] && A.Asc[1] == B.Asc[1];
                    if (sameScale && !same)
                        return "panels " + A.N + " and " + B.N + " claim the same alpha scale "
                             + "but their labels differ";
                    if (!sameScale && same)
                        return "panels " + A.N + " and " + B.N + " claim different alpha scales "
                             + "but their labels are PIXEL-IDENTICAL";
                }
            }
            return "";
        }

        // ------------------------------------------------------------ verify

        string Verify(List<TjMember> fam, List<TjPanelOut> panels, double px, double py, double pw, double ph, double tol, double pad) {
            foreach (var P in panels) {
                // For each truncated bank, counts how many probes expected a line and how many of
                // them found none.
                var hit = new SortedDictionary<int, int[]>();      // bank -> [n, bad]
                var why = new Dictionary<int, string>();
                // Three probe rows per panel; each member's expected x at that
                // row's V must have drawn ink within tol.
                foreach (double yf in new[] { 0.15, 0.21, 0.27 }) {
                    // Probe rows sit 15%, 21% and 27% down the field. Vr is the speed at that row
                    // across the padded band. With Vhi 7000, Vlo 5000 and a pad of 200, the 15%
                    // row reads 7200 − 0.15·2400 = 6840.
                    int rowi = (int)TjPy.Round(py + yf * ph);
                    double vp = VPad(P.Vhi, P.Vlo, ph, pad);    // each panel's own band
                    double Vr = P.Vhi + vp - yf * (P.Vhi + vp - (P.Vlo - vp));
                    var dark = new List<int>();
                    // The scan starts 15 px right of the field's left edge. A pixel counts when
                    // its green byte is above 40.
                    for (int x = (int)px + 15; x < T.W; x++)
                        if (P.Rgb[(rowi * T.W + x) * 3 + 1] > 40) dark.Add(x);
                    var runs = new List<List<int>>();
                    // Counted pixels at most 2 px apart join one run, and each run's centre stands
                    // for one drawn line.
                    foreach (int x in dark) {
                        if (runs.Count > 0 && x - runs[runs.Count - 1][runs[runs.Count - 1].Count - 1] <= 2)
                            runs[runs.Count - 1].Add(x);
                        else runs.Add(new List<int> { x });
                    }
                    var cent = new List<double>();
                    foreach (var run in runs) cent.Add((run[0] + run[run.Count - 1]) / 2.0);
                    if (cent.Count == 0) {
                        string w = "panel " + P.N + ": nothing drawn at row " + rowi;
                        return w;
                    }
                    foreach (var m in fam) {
                        if ((int)m.Bank == 12) continue;
                        double nx = RowAt(m.Rows, Vr, 3) / 1000.0;
                        // Members whose expected x falls outside the panel's window are not
                        // probed.
                        if (!(P.X0 <= nx && nx <= P.X1)) continue;
                        double cx = px + (nx - P.X0) / (P.X1 - P.X0) * pw;
                        double dmin = double.MaxValue;
                        foreach (double c in cent) dmin = Math.Min(dmin, Math.Abs(cx - c));
                        // A probe that falls inside a run scores 0, even when that run's centre is
                        // farther away than tol.
                        foreach (var run in runs) if (run[0] <= cx && cx <= run[run.Count - 1]) dmin = 0;
                        int bank = (int)m.Bank;
                        if (!hit.ContainsKey(bank)) hit[bank] = new int[2];
                        hit[bank][0]++;
                        if (dmin > tol) { hit[bank][1]++; if (!why.ContainsKey(bank)) why[bank] = "panel " + P.N + ": bank " + bank + " should be at x " + TjPy.F(cx, 0) + " (row " + rowi + ") but no line is within " + TjPy.F(tol, 0) + " px"; }
                    }
                }
                // Banks are checked in ascending order. A bank fails when two or more probes miss,
                // or when its only probe misses, and the first failure's message is returned.
                foreach (var kv in hit)
                    if (kv.Value[1] > 1 || (kv.Value[1] == 1 && kv.Value[0] == 1)) return why[kv.Key];
            }
            return "";
        }
    }
}
