/*
 * Turns lexicons from a kOS script into GUI widget writes: Draw lays positioned text segments into
 * per-row rich-text widgets and an 18-cell key grid, View projects orbit conics into a reusable
 * list of sprite slots, and Glb places ground-track items around a rasterised track image. Each of
 * Setup, VSetup and GSetup must succeed before its matching draw call, which otherwise reports a
 * "not done" error. Errors inside these calls are caught into Error, VError, LError or GError, and
 * the call returns an "error" string or -1. Widgets are written only when their remembered text,
 * image or position differs.
 */
using System;
using kOS.Safe.Encapsulation;

/*
OdHost builds the overlay text and the orbit view at native speed. Each widget's last
text is kept in the `last` lexicon, so a cell that already holds its string is not
written again.
*/
namespace TelviRia
{
    /// <summary>
    /// One instance holds the state of all three displays; View and Glb share the slot list, sizes,
    /// image folder, hi and the overlay maps ovCur, ovShown and ovForce.
    /// </summary>
    public class OdHost
    {
        /// <summary>
        /// Title label, step box and step label, taken by Setup and written by Draw.
        /// </summary>
        private kOS.Safe.Encapsulation.Structure title, stepBox, stepL;
        /// <summary>
        /// The caller's own lexicon, kept by reference, of last written values keyed "title",
        /// "step", "a", "c", "d" or "b" plus a row number, and "g" plus a cell index.
        /// </summary>
        private kOS.Safe.Encapsulation.Lexicon last;
        /// <summary>
        /// Per display row, its widgets in order: left text, middle cell, right text, and
        /// optionally two edge widgets at indices 3 and 4 that DdEdges toggles together.
        /// </summary>
        private readonly System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure[]> rows =
            new System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure[]>();
        /// <summary>
        /// The 18 key-grid labels, addressed as i = row * 6 + column.
        /// </summary>
        private readonly System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure> cells =
            new System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure>();
        /// <summary>
        /// The 18 boxes around those labels; a box is hidden whenever its cell is off.
        /// </summary>
        private readonly System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure> boxes =
            new System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure>();
        /// <summary>
        /// Segment class to colour value for the color tag; lookups ignore letter case.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> col =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Number of display rows; Setup fails when fewer row widget arrays were given.
        /// </summary>
        private int nRows;
        /// <summary>
        /// Set only by a Setup that got through its checks; Draw refuses to run without it.
        /// </summary>
        private bool ready;
        public string Error = "";

        /// <summary>
        /// Key labels per mode, three rows of six. The sixth column is shown only for entry 17 in
        /// typing mode, and split mode replaces entries 15 and 16 in a copy.
        /// </summary>
        private static readonly string[] GridType = {
            "7","8","9","-","CANCEL","",
            "4","5","6",".","BKSP","",
            "1","2","3","0","ENT","CUT OFF" };
        private static readonly string[] GridRhc = {
            "Q  −", "W  ↑", "E  +", "INPUT PAGE", "INPUT RHC", "",
            "A  ←", "SPACE  ENT", "D  →", "AG4  TYPE", "CANCEL", "",
            "STEP x10", "S  ↓", "STEP /10", "CUT OFF", "", "" };
        private static readonly string[] GridPage = {
            "−", "↑", "+", "INPUT PAGE", "INPUT RHC", "",
            "←", "ENT", "→", "TYPE", "CANCEL", "",
            "STEP x10", "↓", "STEP /10", "CUT OFF", "", "" };

        /// <summary>
        /// N counts completed Draw calls; ms and msN sum their elapsed time for Ms.
        /// </summary>
        public int N;
        private double ms;
        private int msN;

        /// <summary>
        /// One positioned text piece from the page model: its column, its text, and its class,
        /// where "L" means plain text and anything else is looked up in col.
        /// </summary>
        private class Seg
        {
            public double Col;
            public string Txt;
            public string Cls;
        }

        /// <summary>
        /// Orbit data read by Cn. AtTA uses p, e and the in-plane axes px and qx; ViewXY projects
        /// onto e1 and e2 of a frame conic; TAafter advances mean anomaly by n times a time span,
        /// in radians. cra and crp stay NaN unless both keys are given, and feed only the plan
        /// caption.
        /// </summary>
        private class Conic
        {
            public double e, p, ra, rp, argp, ta, n;
            public V3 px, qx, e1, e2;
            public double cra = double.NaN, crp = double.NaN;
        }

        private struct V3
        {
            public double X, Y, Z;
        }

        // ---------------- lexicon / value helpers ----------------

        private static kOS.Safe.Encapsulation.Structure G(kOS.Safe.Encapsulation.Lexicon l, string k)
        {
            // Wraps the key as a kOS string, so plain C# strings can index kOS lexicons throughout
            // this class.
            return l[new kOS.Safe.Encapsulation.StringValue(k)];
        }

        private static string S(kOS.Safe.Encapsulation.Structure v)
        {
            // A null structure yields the empty string instead of throwing.
            return v != null ? v.ToString() : "";
        }

        private static double D(kOS.Safe.Encapsulation.Structure v)
        {
            // A direct cast, so a value that is not a ScalarValue raises InvalidCastException,
            // which the surrounding try in the calling method reports.
            return ((kOS.Safe.Encapsulation.ScalarValue)v).GetDoubleValue();
        }

        private static bool B(kOS.Safe.Encapsulation.Structure v)
        {
            return ((kOS.Safe.Encapsulation.BooleanValue)v).Value;
        }

        // A kOS list copied into a plain list.
        private static System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure> L(
            kOS.Safe.Encapsulation.Structure v)
        {
            // Copies into a list that can be indexed and turned into an array; the argument must
            // be a ListValue.
            var a = new System.Collections.Generic.List<kOS.Safe.Encapsulation.Structure>();
            foreach (kOS.Safe.Encapsulation.Structure e in (kOS.Safe.Encapsulation.ListValue)v)
            {
                a.Add(e);
            }
            return a;
        }

        // ---------------- one-time setup ----------------

        public kOS.Safe.Encapsulation.StringValue Setup(kOS.Safe.Encapsulation.Lexicon a)
        {
            try
            {
                // Fields are taken one by one before the size check, so a call that fails part way
                // can leave some of them replaced while ready is false.
                title = G(a, "title");
                stepBox = G(a, "stepbox");
                stepL = G(a, "stepl");
                last = (kOS.Safe.Encapsulation.Lexicon)G(a, "last");
                // The row count arrives as a kOS scalar and is truncated to int.
                nRows = (int)D(G(a, "nrows"));
                rows.Clear();
                // Each inner list becomes a fixed array of widgets for one row.
                foreach (var rw in L(G(a, "rows"))) rows.Add(L(rw).ToArray());
                cells.Clear();
                cells.AddRange(L(G(a, "cells")));
                boxes.Clear();
                boxes.AddRange(L(G(a, "boxes")));
                col.Clear();
                var cm = (kOS.Safe.Encapsulation.Lexicon)G(a, "c");
                // Keys and values are stored as strings, and col compares keys ignoring case.
                foreach (var e in cm) col[S(e.Key)] = S(e.Value);
                // Draw reads rows 0 to nRows - 1 and cells and boxes 0 to 17, so shorter lists are
                // rejected up front.
                if (rows.Count < nRows || cells.Count < 18 || boxes.Count < 18)
                {
                    throw new Exception("widgets missing");
                }
                ready = true;
                Error = "";
                return new kOS.Safe.Encapsulation.StringValue("");
            }
            catch (Exception ex)
            {
                ready = false;
                // The script gets the same message prefixed with "error "; an empty string means
                // success.
                Error = ex.GetType().Name + ": " + ex.Message;
                return new kOS.Safe.Encapsulation.StringValue("error " + Error);
            }
        }

        // ---------------- applying the model ----------------

        private void Set(string key, kOS.Safe.Encapsulation.Structure w, string txt)
        {
            var k = new kOS.Safe.Encapsulation.StringValue(key);
            // The new text is recorded in last before TEXT is set. Because the comparison ignores
            // case, a change only in letter case counts as unchanged and is not written.
            if (last.ContainsKey(k) && string.Equals(S(last[k]), txt, StringComparison.OrdinalIgnoreCase)) return;
            last[k] = new kOS.Safe.Encapsulation.StringValue(txt);
            w.SetSuffix("TEXT", new kOS.Safe.Encapsulation.StringValue(txt));
        }

        private static bool Vis(kOS.Safe.Encapsulation.Structure w)
        {
            return B(w.GetSuffix("VISIBLE").Value);
        }

        private static void Show(kOS.Safe.Encapsulation.Structure w, bool on)
        {
            // VISIBLE is written only when it differs, so repeated calls leave an unchanged widget
            // alone.
            if (Vis(w) != on) w.SetSuffix("VISIBLE", on ? kOS.Safe.Encapsulation.BooleanValue.True
                                                        : kOS.Safe.Encapsulation.BooleanValue.False);
        }

        // One display row: segments laid at their own columns between c0 and c1, the gaps
        // between them blank. Returns through `reached` the column where the laid text ends.
        private string RowStr(System.Collections.Generic.List<Seg> l, int c0, int c1,
                              out int reached)
        {
            // Walks segments in column order with x as the next free column. A segment starting
            // left of x loses its overlapped head; one crossing c1 loses its tail; gaps become
            // spaces. Example with c0 = 0, c1 = 10: "ABCDEF" at 2 gives "  ABCDEF" and x = 8; then
            // "WXYZ" at 5 loses three characters and "Z" lands at 8, so the row reads "  ABCDEFZ"
            // and reached is 9. With no segment laid, reached equals c0.
            var sb = new System.Text.StringBuilder();
            int x = c0;
            foreach (var seg in l)
            {
                string txt = seg.Txt;
                int at = (int)seg.Col;
                if (at < x)
                {
                    int drop = x - at;
                    txt = drop >= txt.Length ? "" : txt.Substring(drop, txt.Length - drop);
                    at = x;
                }
                if (at + txt.Length > c1)
                {
                    txt = at >= c1 ? "" : txt.Substring(0, c1 - at);
                }
                if (txt == "") continue;
                if (at > x) sb.Append(' ', at - x);
                // Class "L" is written bare; any other class is wrapped in a color tag taken from
                // col, and a class absent from col throws KeyNotFoundException, which Draw
                // reports.
                if (string.Equals(seg.Cls, "L", StringComparison.OrdinalIgnoreCase)) sb.Append(txt);
                else sb.Append("<color=").Append(col[seg.Cls]).Append('>').Append(txt).Append("</color>");
                // x counts visible characters only, so the colour tags never shift later columns.
                x = at + txt.Length;
            }
            reached = x;
            return sb.ToString();
        }

        // "391235" -> "000/39:12:35".
        private static string TimeShow(string b)
        {
            // Left-pads to nine characters, turns every space into "0", then splits 3 + 2 + 2 + 2;
            // "5" becomes "000/00:00:05".
            string z = b.PadLeft(9).Replace(' ', '0');
            return z.Substring(0, 3) + "/" + z.Substring(3, 2) + ":" + z.Substring(5, 2)
                   + ":" + z.Substring(7, 2);
        }

        // Trailing spaces become no-break spaces, so the label keeps its width.
        private static string NbSp(string s)
        {
            // Counts trailing spaces from the end: "AB  " becomes "AB" plus two U+00A0. A string
            // of only spaces becomes all no-break spaces.
            int n = 0;
            while (n < s.Length && s[s.Length - 1 - n] == ' ') n++;
            if (n == 0) return s;
            return s.Substring(0, s.Length - n) + new string('\u00A0', n);
        }

        // Every space becomes a no-break space.
        private static string AllNb(string s)
        {
            return s.Replace(' ', '\u00A0');
        }

        // Background of a row's dump cell, set only when it differs from the last one.
        private void DdBg(int i, kOS.Safe.Encapsulation.Structure w, string bg)
        {
            // Four background codes pick their own dd image; any other code, including the "a"
            // Draw passes for the edit row, picks "cur". The choice is kept in last under "b" plus
            // the row, so a repeated code leaves STYLE untouched.
            string key = bg == "k" ? "ddk" : bg == "kt" ? "ddkt" : bg == "kb" ? "ddkb"
                       : bg == "tb" ? "ddtb" : "cur";
            var rk = new kOS.Safe.Encapsulation.StringValue("b" + i);
            string want = key == "cur" ? "cur" : key;
            if (last.ContainsKey(rk) && string.Equals(S(last[rk]), want, StringComparison.OrdinalIgnoreCase)) return;
            last[rk] = new kOS.Safe.Encapsulation.StringValue(want);
            w.GetSuffix("STYLE").Value.SetSuffix("BG",
                new kOS.Safe.Encapsulation.StringValue("o2_bg/" + want + ".png"));
        }

        // The row's edge widgets 3 and 4, shown or hidden together.
        private static void DdEdges(kOS.Safe.Encapsulation.Structure[] w, bool on)
        {
            // Rows with fewer than five widgets have no edges and are left alone. Only widget 3's
            // visibility is checked, so the pair is treated as always being in the same state.
            if (w.Length < 5) return;
            if (Vis(w[3]) != on)
            {
                Show(w[3], on);
                Show(w[4], on);
            }
        }

        public kOS.Safe.Encapsulation.StringValue Draw(kOS.Safe.Encapsulation.Lexicon pg,
                                                       kOS.Safe.Encapsulation.Lexicon st)
        {
            // Timing starts before the ready check but is added to ms only when the call
            // completes.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (!ready) throw new Exception("O2SETUP not done");

                // segs[r] collects row r's segments sorted by column. Each model entry is a list
                // [row, column, text, class]; rows outside 0 to nRows - 1 are dropped.
                var segs = new System.Collections.Generic.List<System.Collections.Generic.List<Seg>>();
                for (int i = 0; i < nRows; i++) segs.Add(new System.Collections.Generic.List<Seg>());
                foreach (kOS.Safe.Encapsulation.Structure p in (kOS.Safe.Encapsulation.ListValue)G(pg, "seg"))
                {
                    var sg = (kOS.Safe.Encapsulation.ListValue)p;
                    double row = D(sg[0]);
                    if (row < 0 || row >= nRows) continue;
                    var e = new Seg { Col = D(sg[1]), Txt = S(sg[2]), Cls = S(sg[3]) };
                    var a = segs[(int)row];
                    int q = 0;
                    while (q < a.Count && a[q].Col <= e.Col) q++;
                    a.Insert(q, e);
                }

                // A plain page line: its segments laid at their own columns.
                var line = new string[nRows];
                for (int r = 0; r < nRows; r++)
                {
                    // 999 serves as a right limit that page text does not reach.
                    int ignored; line[r] = RowStr(segs[r], 0, 999, out ignored);
                }

                int typRow = -1;
                string typKey = "", typA = "", typB = "";
                // The edit field: its row, column, text and kind; an empty lexicon means no field
                // is active.
                var bits = (kOS.Safe.Encapsulation.Lexicon)G(st, "cur");

                // Dump mode: per-row fragments, with the row text before and after the
                // dump column.
                var sub = new System.Collections.Generic.Dictionary<int, string[]>();
                var dd = "dd";
                // Dump data: col is where the middle cell starts, w its width in characters, and
                // each cells entry is [row, cell text, background code]. For each such row, sub
                // holds cell text, background, the row text left of col padded to col, and the row
                // text from col + w on.
                if (st.ContainsKey(new kOS.Safe.Encapsulation.StringValue(dd)))
                {
                    var d = (kOS.Safe.Encapsulation.Lexicon)st[new kOS.Safe.Encapsulation.StringValue(dd)];
                    if (d.Count > 0)
                    {
                        int vc = (int)D(G(d, "col")), w = (int)D(G(d, "w"));
                        foreach (kOS.Safe.Encapsulation.Structure fr in (kOS.Safe.Encapsulation.ListValue)G(d, "cells"))
                        {
                            var f = (kOS.Safe.Encapsulation.ListValue)fr;
                            int row = (int)D(f[0]);
                            if (row < 0 || row >= nRows) continue;
                            var l = segs[row];
                            string q = RowStr(l, 0, vc, out int reached);
                            // Padding keeps the middle cell aligned when the row text stops short
                            // of it: text reaching 12 with vc = 16 gets four spaces.
                            if (reached < vc) q += new string(' ', vc - reached);
                            sub[row] = new string[] { S(f[1]), S(f[2]), q,
                                RowStr(l, vc + w, 999, out int q2) };
                        }
                    }
                }

                // The typing line: the row text before the typed value, the value, and the
                // row text after it.
                if (bits.Count > 0 && sub.Count == 0)
                {
                    // Skipped while dump rows exist, so dump mode takes precedence over an edit
                    // field.
                    string t = S(G(bits, "txt"));
                    // While typing, the buffer replaces the field text, time fields first
                    // reformatted; it is right-aligned to the field width and always keeps one
                    // leading space. Field "  12.50" (7) with buffer "3" gives "      3"; buffer
                    // "12345678" gives " 12345678".
                    if (B(G(st, "typ")))
                    {
                        string b = S(G(st, "buf"));
                        if (string.Equals(S(G(bits, "kind")), "T", StringComparison.OrdinalIgnoreCase))
                            b = TimeShow(b);
                        t = b.PadLeft(Math.Max(t.Length, b.Length + 1));
                    }
                    // The edit row is split like a dump row: text before col padded to col, the
                    // field, then text from col plus the field's length. typRow must lie in 0 to
                    // nRows - 1 to index segs.
                    typRow = (int)D(G(bits, "row"));
                    int col = (int)D(G(bits, "col"));
                    typKey = t; typB = RowStr(segs[typRow], col + t.Length, 999, out int ignored);
                    typA = RowStr(segs[typRow], 0, col, out int tog);
                    if (tog < col) typA += new string(' ', col - tog);
                }

                Set("title", title, "<b>" + S(G(st, "title")) + "</b>");
                for (int r = 0; r < nRows; r++)
                {
                    var w = rows[r];
                    string[] fr;
                    // Each row takes one of three forms: dump row, edit row, or plain row whose
                    // whole text sits in the left widget, with the middle cell hidden and the
                    // right text empty.
                    if (sub.TryGetValue(r, out fr))
                    {
                        Set("a" + r, w[0], NbSp(fr[2]));
                        Set("c" + r, w[1], AllNb(fr[0]));
                        Set("d" + r, w[2], fr[3]);
                        DdBg(r, w[1], fr[1]);
                        Show(w[1], true);
                        DdEdges(w, true);
                    }
                    else if (r == typRow)
                    {
                        Set("a" + r, w[0], NbSp(typA));
                        Set("c" + r, w[1], typKey);
                        Set("d" + r, w[2], typB);
                        DdBg(r, w[1], "a");
                        Show(w[1], true);
                        DdEdges(w, false);
                    }
                    else
                    {
                        // The middle cell's remembered "c" text is kept while hidden, so showing
                        // it again with the same text needs no write.
                        Show(w[1], false);
                        Set("a" + r, w[0], line[r]);
                        Set("d" + r, w[2], "");
                        DdEdges(w, false);
                    }
                }

                // Bottom-left box: the mode's key grid.
                string md = S(G(st, "mode"));
                bool typ = string.Equals(md, "TYPE", StringComparison.OrdinalIgnoreCase);
                string[] grid = typ ? GridType
                    : string.Equals(md, "RHC", StringComparison.OrdinalIgnoreCase) ? GridRhc : GridPage;
                // Split is ignored in typing mode and counts as off when the key is absent.
                bool split = !typ && st.ContainsKey(new kOS.Safe.Encapsulation.StringValue("split"))
                             && B(G(st, "split"));
                if (split)
                {
                    // Copying keeps the shared static arrays unchanged for later calls.
                    grid = (string[])grid.Clone();
                    grid[15] = "EE CAM";
                    grid[16] = "STOP";
                }
                for (int i = 0; i < 18; i++)
                {
                    int c = i % 6;
                    // Cell i sits in column i % 6. Typing mode shows columns 0 to 4 plus cell 17;
                    // other modes show columns 0 to 4 except cell 16, which needs split. Cell 16
                    // has column 4, so it shows in typing mode but otherwise only with split.
                    // Hidden cells keep their old text.
                    bool on = (typ ? c < 5 || i == 17 : c < 5 && (i != 16 || split));
                    if (on) Set("g" + i, cells[i], grid[i]);
                    Show(boxes[i], on);
                }
                // The step box is hidden in typing mode, though its label text is still updated.
                Show(stepBox, !typ);
                Set("step", stepL, S(G(st, "step")));

                ms += sw.Elapsed.TotalMilliseconds;
                msN++;
                N++;
                return new kOS.Safe.Encapsulation.StringValue("");
            }
            catch (Exception e)
            {
                Error = e.GetType().Name + ": " + e.Message;
                return new kOS.Safe.Encapsulation.StringValue("error " + Error);
            }
        }

        public string Ms()
        {
            // Average milliseconds per completed Draw, four decimals; "-" before the first.
            return msN == 0 ? "-" : (ms / msN).ToString("F4") + " ms/call over " + msN;
        }

        // ==================================================================
        // The orbit view: long-lived sprite slots whose image, text and position
        // are rewritten only when they change.
        // ==================================================================
        public int VNn;
        /// <summary>
        /// vms and vmsN time completed View calls; VNn counts them.
        /// </summary>
        private double vms;
        private int vmsN;
        /// <summary>
        /// Slot list shared with the script; each slot is [widget, shown name or "@" text key,
        /// left, top, shown flag, vertical offset]. Put, Txt and Off read and update entries 1 to 4
        /// in place, and entry 5 is subtracted from the top before it becomes the V margin.
        /// </summary>
        private kOS.Safe.Encapsulation.ListValue spr;
        /// <summary>
        /// Image name to [width, height]; names not listed get sizes from WH's fallbacks.
        /// </summary>
        private kOS.Safe.Encapsulation.Lexicon sprWH;
        private string dir = "";
        /// <summary>
        /// Centre and radius of the view in pixels, from VSetup.
        /// </summary>
        private double vCx, vCy, vR;
        /// <summary>
        /// vN is the dot count per path in dot mode; vEpx caps the body radius in pixels; vAltx
        /// scales altitudes in ViewR.
        /// </summary>
        private int vN;
        private double vEpx, vAltx;
        /// <summary>
        /// One past the highest slot that may be in use. View and Glb read it from st, Put and Txt
        /// raise it, From lowers it, and both return it so the script can pass it back on the next
        /// call.
        /// </summary>
        private int hi;
        private bool vReady;
        public string VError = "";
        private bool lineOn;   // orbit lines drawn as overlay images
        private int ovS;       // overlay square's pixel size
        public static int TexDropped;   // textures destroyed by DropImg

        /// <summary>
        /// LN counts Relatch calls whose rasters were written; lms sums the time of every Relatch
        /// that gets past the lines-off check, failed ones included.
        /// </summary>
        public int LN;
        private double lms;
        public string LError = "";
        /// <summary>
        /// ovDir is the absolute overlay folder; ovRel the same folder relative to the archive, the
        /// form stored in ovCur and set as an IMAGE path.
        /// </summary>
        private string ovDir = "";
        private string ovRel = "logs/";
        /// <summary>
        /// Overlay names whose file changed; Put consumes a name the next time it places it, so the
        /// slot reloads the image even though its name is unchanged.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> ovForce =
            new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Latest written file per overlay name, as a relative path.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> ovCur =
            new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// File currently set on a widget per overlay name; it can lag ovCur until Put runs.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> ovShown =
            new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Sequence for overlay file names, static and so shared by all instances, seeded from the
        /// tick count masked to 30 bits so it starts non-negative.
        /// </summary>
        private static int ovSeqS = Environment.TickCount & 0x3FFFFFFF;
        /// <summary>
        /// Reflection handles found once by TexDict and CachedTex and reused.
        /// </summary>
        private System.Reflection.FieldInfo texCacheF;
        private System.Reflection.FieldInfo texF;

        private const double O2V_TOL = 0.5;     // screen drift tolerated, px
        private const double O2V_MINDT = 0.5;   // s between re-latches
        /// <summary>
        /// Widens only the pixel box that Cover scans; the coverage falloff itself is fixed inside
        /// Cover.
        /// </summary>
        private const double HW = 0.75;
        /// <summary>
        /// Dash period of 11 px: 7 drawn, 4 skipped.
        /// </summary>
        private const double DASH_ON = 7, DASH_OFF = 4;
        /// <summary>
        /// The last latch: the orbit and plan the line images show, whether a plan existed, the
        /// body's pixel radius and scale then, and when it happened. latAp and latApT track the
        /// conic behind the apsis markers, refreshed on their own when there is no plan.
        /// </summary>
        private double latT;
        private Conic latEl, latPl;
        private bool latHas;
        private int latRe;
        private double latSc;
        private Conic latAp;
        private double latApT;

        public kOS.Safe.Encapsulation.StringValue VSetup(kOS.Safe.Encapsulation.Lexicon a)
        {
            try
            {
                // These are the same fields GSetup sets, so whichever setup ran last provides the
                // slots and image folder for both View and Glb.
                spr = (kOS.Safe.Encapsulation.ListValue)G(a, "spr");
                sprWH = (kOS.Safe.Encapsulation.Lexicon)G(a, "wh");
                dir = S(G(a, "dir"));
                vCx = D(G(a, "cx"));
                vCy = D(G(a, "cy"));
                vR = D(G(a, "r"));
                vN = (int)D(G(a, "n"));
                vEpx = D(G(a, "epx"));
                vAltx = D(G(a, "altx"));
                // Existing overlay images are dropped and the latch cleared, so the next View
                // re-latches and writes fresh files.
                DropAllImg();
                latEl = null;
                latPl = null;
                ovForce.Clear();
                ovCur.Clear();
                ovShown.Clear();
                // Clearing glbKey, together with ovCur, makes the next Glb rebuild its track
                // image.
                glbKey = "";
                // Lines default to on when the "line" key is absent.
                lineOn = !a.ContainsKey(new kOS.Safe.Encapsulation.StringValue("line")) || B(G(a, "line"));
                LError = "";
                if (a.ContainsKey(new kOS.Safe.Encapsulation.StringValue("ldir")))
                    ovRel = S(G(a, "ldir"));
                // Overlay side: twice the view radius rounded up plus 8 px on each side, so vR =
                // 100 gives 216.
                ovS = 2 * (int)Math.Ceiling(vR) + 16;
                if (lineOn)
                {
                    try
                    {
                        // Leftover overlay files, .tmp ones included, are deleted; the pattern
                        // matches the names NewImg writes. A folder error switches lines off, so
                        // View draws dots instead, without failing the setup.
                        ovDir = System.IO.Path.Combine(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, ovRel);
                        System.IO.Directory.CreateDirectory(ovDir);
                        foreach (var o in System.IO.Directory.GetFiles(ovDir, "o2ov_*.png*"))
                            try { System.IO.File.Delete(o); } catch (Exception) { }
                    }
                    catch (Exception ex)
                    {
                        lineOn = false;
                        LError = "folder: " + ex.GetType().Name + ": " + ex.Message;
                    }
                }
                else
                {
                    LError = "line off by the setup";
                }
                vReady = true;
                VError = "";
                return new kOS.Safe.Encapsulation.StringValue("");
            }
            catch (Exception e)
            {
                vReady = false;
                VError = e.GetType().Name + ": " + e.Message;
                return new kOS.Safe.Encapsulation.StringValue("error " + VError);
            }
        }

        // ---------------- geometry ----------------

        private static V3 Vc(kOS.Safe.Encapsulation.Structure v)
        {
            // Reads the X, Y and Z suffixes of a kOS vector.
            return new V3
            {
                X = D(v.GetSuffix("X").Value),
                Y = D(v.GetSuffix("Y").Value),
                Z = D(v.GetSuffix("Z").Value)
            };
        }

        private static double Dot(V3 a, V3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static double Mag(V3 a)
        {
            return Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        }

        // Trigonometry in degrees.
        private static double Sin(double x)
        {
            return Math.Sin(x * Math.PI / 180);
        }

        private static double Cos(double x)
        {
            return Math.Cos(x * Math.PI / 180);
        }

        private static double Atan2(double y, double x)
        {
            return Math.Atan2(y, x) * 180 / Math.PI;
        }

        // A number formatted the way kOS prints it.
        private static string KStr(double x)
        {
            return kOS.Safe.Encapsulation.ScalarValue.Create(x).ToString();
        }

        private static Conic Cn(kOS.Safe.Encapsulation.Lexicon l)
        {
            // Every listed key is required; cra and crp are taken only as a pair.
            var c = new Conic
            {
                e = D(G(l, "e")),
                p = D(G(l, "p")),
                ra = D(G(l, "ra")),
                rp = D(G(l, "rp")),
                argp = D(G(l, "argp")),
                ta = D(G(l, "ta")),
                n = D(G(l, "n")),
                px = Vc(G(l, "px")),
                qx = Vc(G(l, "qx")),
                e1 = Vc(G(l, "e1")),
                e2 = Vc(G(l, "e2"))
            };
            if (l.ContainsKey(new kOS.Safe.Encapsulation.StringValue("cra"))
                && l.ContainsKey(new kOS.Safe.Encapsulation.StringValue("crp")))
            {
                c.cra = D(G(l, "cra"));
                c.crp = D(G(l, "crp"));
            }
            return c;
        }

        // Position on the conic at true anomaly nu.
        private static V3 AtTA(Conic c, double nu)
        {
            // Radius from the conic equation r = p / (1 + e cos nu), placed along px cos nu + qx
            // sin nu. Where the denominator is zero or negative the radius is infinite or
            // negative; ViewPath, Raster, Drift and PlDrift skip those anomalies.
            double r = c.p / (1 + c.e * Cos(nu));
            double cs = Cos(nu), sn = Sin(nu);
            return new V3
            {
                X = (c.px.X * cs + c.qx.X * sn) * r,
                Y = (c.px.Y * cs + c.qx.Y * sn) * r,
                Z = (c.px.Z * cs + c.qx.Z * sn) * r
            };
        }

        // Radius on screen: the altitude above the body is scaled by vAltx.
        private double ViewR(double rm, double rb)
        {
            // Radius 600 km, point at 700 km and vAltx = 2 give 800 km; vAltx = 1 leaves radii
            // unchanged.
            return rb + vAltx * (rm - rb);
        }

        private double[] ViewXY(Conic fr, V3 r, double rb, double sc)
        {
            // Rescales the point so its distance becomes ViewR of its radius times sc, then
            // projects it on the frame's e1 and e2; y is negated, so a positive e2 component maps
            // to a smaller screen y.
            double k = ViewR(Mag(r), rb) * sc / Mag(r);
            return new double[] { Dot(r, fr.e1) * k, -Dot(r, fr.e2) * k };
        }

        private double[] ViewTA(Conic c, double nu, double rb, double sc)
        {
            return ViewXY(c, AtTA(c, nu), rb, sc);
        }

        private System.Collections.Generic.List<double[]> ViewPath(Conic c, double rb, double sc, int n, Conic fr)
        {
            var pts = new System.Collections.Generic.List<double[]>();
            // n evenly spaced anomalies from periapsis, e.g. n = 72 gives one every 5 degrees.
            // Points inside the body or with negative radius are left out, so the list can be
            // shorter than n.
            for (int i = 0; i < n; i++)
            {
                double nu = (double)(360 * i) / n;
                V3 r = AtTA(c, nu);
                if (Mag(r) > rb && c.p / (1 + c.e * Cos(nu)) > 0)
                    pts.Add(ViewXY(fr, r, rb, sc));
            }
            return pts;
        }

        // Mean anomaly (radians, 0..2pi) from true anomaly (degrees).
        private static double MofTA(double e, double nu)
        {
            // Eccentric anomaly from the half-angle form tan(E/2) = sqrt((1 - e) / (1 + e))
            // tan(nu/2), then Kepler's equation M = E - e sin E. Since Sin takes degrees, ea stays
            // in degrees there and is converted only for the first term. The square root needs e
            // below 1.
            double ea = 2 * Atan2(Math.Sqrt(1 - e) * Sin(nu / 2), Math.Sqrt(1 + e) * Cos(nu / 2));
            double m = ea * Math.PI / 180 - e * Sin(ea);
            if (m < 0) m += 2 * Math.PI;
            return m;
        }

        // True anomaly (degrees) from mean anomaly (radians), by Newton's method.
        private static double TAofM(double e, double m)
        {
            // Solves E - e sin E = M by Newton steps; starting at pi for e above 0.8 is the usual
            // start for very eccentric orbits. Stops after 30 steps or once a step is below 1e-12
            // rad. Adding 720 before the modulo maps the result into 0 to 360.
            double ea = m;
            if (e > 0.8) ea = Math.PI;
            for (int i = 0; i < 30; i++)
            {
                double f = ea - e * Sin(ea * 180 / Math.PI) - m;
                double step = f / (1 - e * Cos(ea * 180 / Math.PI));
                ea -= step;
                if (Math.Abs(step) < 1e-12) break;
            }
            double ed = ea * 180 / Math.PI;
            return (2 * Atan2(Math.Sqrt(1 + e) * Sin(ed / 2), Math.Sqrt(1 - e) * Cos(ed / 2)) + 720) % 360;
        }

        private static double TAafter(Conic c, double nu0, double dt)
        {
            // Advances mean anomaly by n * dt and wraps it into 0 to 2pi with Floor, which also
            // handles a negative dt.
            double m = MofTA(c.e, nu0) + c.n * dt;
            m -= 2 * Math.PI * Math.Floor(m / (2 * Math.PI));
            return TAofM(c.e, m);
        }

        // Fixed-point text with d decimals.
        private static string Fx(double x, int d)
        {
            // x = 12.345, d = 1: v = 123, ip = 12, fraction 3, giving "12.3". x = 3.05, d = 2: v =
            // 305, fraction 5 padded to "05", giving "3.05". A negative value that rounds to zero
            // gets no minus sign.
            double scale = Math.Pow(10, d);
            double v = Math.Round(Math.Abs(x) * scale);
            double ip = Math.Floor(v / scale);
            string txt = KStr(ip);
            if (d > 0) txt = txt + "." + KStr(v - ip * scale).PadLeft(d).Replace(" ", "0");
            if (x < 0 && v > 0) txt = "-" + txt;
            return txt;
        }

        private static string F(double x, int w, int d)
        {
            return Fx(x, d).PadLeft(w);
        }

        private static bool Eq(kOS.Safe.Encapsulation.Structure a, string b)
        {
            return string.Equals(S(a), b, StringComparison.OrdinalIgnoreCase);
        }

        // ---------------- sprite slots ----------------

        // Width and height of a sprite image.
        private double[] WH(string nm)
        {
            // Sizes come from sprWH first. An "earth_" name with no entry is a square of 2r + 4,
            // so "earth_40" gives 84, and an unparsable suffix counts as 40. "ov_g" uses the fixed
            // track size, other "ov_" names the overlay side ovS, and anything else is 2 by 2.
            var k = new kOS.Safe.Encapsulation.StringValue(nm);
            if (sprWH.ContainsKey(k))
            {
                var wh = (kOS.Safe.Encapsulation.ListValue)sprWH[k];
                return new double[] { D(wh[0]), D(wh[1]) };
            }
            if (nm.StartsWith("earth_", StringComparison.OrdinalIgnoreCase))
            {
                double r;
                if (!double.TryParse(nm.Substring(6), System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture, out r))
                    r = 40;
                return new double[] { 2 * r + 4, 2 * r + 4 };
            }
            if (nm == "ov_g") return new double[] { GLB_S, GLB_S };
            if (nm.StartsWith("ov_", StringComparison.Ordinal)) return new double[] { ovS, ovS };
            return new double[] { 2, 2 };
        }

        // Slot k shows image nm centred on (x, y).
        private void Put(int k, string nm, double x, double y)
        {
            // A slot index beyond the list is skipped without a write, though callers still
            // advance k.
            if (k >= spr.Count) return;
            var slot = (kOS.Safe.Encapsulation.ListValue)spr[k];
            double[] wh = WH(nm);
            // Left and top edges are the centre minus half the size, rounded to the nearest pixel:
            // centre 100 with width 84 gives floor(58.5) = 58.
            double hx = Math.Floor(x - wh[0] / 2 + 0.5);
            double vy = Math.Floor(y - wh[1] / 2 + 0.5);
            // Removing the name consumes the force, so exactly this call re-sets the image, even
            // if the slot already shows that name at that place.
            bool force = ovForce.Remove(nm);
            if (!force && Eq(slot[1], nm) && D(slot[2]) == hx && D(slot[3]) == vy && B(slot[4])) return;
            kOS.Safe.Encapsulation.Structure w = slot[0];
            if (force || !Eq(slot[1], nm))
            {
                // TEXT is cleared because the slot may last have held a Txt label.
                w.SetSuffix("TEXT", new kOS.Safe.Encapsulation.StringValue(""));
                if (nm.StartsWith("ov_", StringComparison.Ordinal))
                    SetOvImage(w, nm);
                else
                    w.SetSuffix("IMAGE", new kOS.Safe.Encapsulation.StringValue(dir + nm + ".png"));
                Sty(w).SetSuffix("WIDTH", kOS.Safe.Encapsulation.ScalarValue.Create(wh[0]));
                Sty(w).SetSuffix("HEIGHT", kOS.Safe.Encapsulation.ScalarValue.Create(wh[1]));
                slot[1] = new kOS.Safe.Encapsulation.StringValue(nm);
            }
            // Margins are clamped at 0 while the slot keeps the unclamped position, so later calls
            // compare against the requested place.
            Mrg(w).SetSuffix("H", kOS.Safe.Encapsulation.ScalarValue.Create(Math.Max(0, hx)));
            Mrg(w).SetSuffix("V", kOS.Safe.Encapsulation.ScalarValue.Create(Math.Max(0, vy - D(slot[5]))));
            slot[2] = kOS.Safe.Encapsulation.ScalarValue.Create(hx);
            slot[3] = kOS.Safe.Encapsulation.ScalarValue.Create(vy);
            slot[4] = kOS.Safe.Encapsulation.BooleanValue.True;
            if (k >= hi) hi = k + 1;
        }

        // Slot k shows coloured text of width w centred on (x, y).
        private void Txt(int k, string txt, double x, double y, string hex, double w)
        {
            if (k >= spr.Count) return;
            var slot = (kOS.Safe.Encapsulation.ListValue)spr[k];
            // The key joins colour and text, so a colour change alone rewrites the label; the "@"
            // prefix marks a slot that shows text.
            string key = "@" + hex + txt;
            double hx = Math.Floor(x - w / 2 + 0.5);
            // Labels are 18 px tall, so the top edge is the centre minus 9.
            double vy = Math.Floor(y - 9 + 0.5);
            if (Eq(slot[1], key) && D(slot[2]) == hx && D(slot[3]) == vy && B(slot[4])) return;
            kOS.Safe.Encapsulation.Structure lb = slot[0];
            if (!Eq(slot[1], key))
            {
                // A slot coming from an image gets the blank image first; one already showing text
                // skips that write.
                if (!S(slot[1]).StartsWith("@", StringComparison.Ordinal))
                    lb.SetSuffix("IMAGE", new kOS.Safe.Encapsulation.StringValue(dir + "blank.png"));
                Sty(lb).SetSuffix("RICHTEXT", kOS.Safe.Encapsulation.BooleanValue.True);
                Sty(lb).SetSuffix("ALIGN", new kOS.Safe.Encapsulation.StringValue("CENTER"));
                lb.SetSuffix("TEXT", new kOS.Safe.Encapsulation.StringValue("<color=" + hex + ">" + txt + "</color>"));
                Sty(lb).SetSuffix("WIDTH", kOS.Safe.Encapsulation.ScalarValue.Create(w));
                Sty(lb).SetSuffix("HEIGHT", kOS.Safe.Encapsulation.ScalarValue.Create(18));
                slot[1] = new kOS.Safe.Encapsulation.StringValue(key);
            }
            Mrg(lb).SetSuffix("H", kOS.Safe.Encapsulation.ScalarValue.Create(Math.Max(0, hx)));
            Mrg(lb).SetSuffix("V", kOS.Safe.Encapsulation.ScalarValue.Create(Math.Max(0, vy - D(slot[5]))));
            slot[2] = kOS.Safe.Encapsulation.ScalarValue.Create(hx);
            slot[3] = kOS.Safe.Encapsulation.ScalarValue.Create(vy);
            slot[4] = kOS.Safe.Encapsulation.BooleanValue.True;
            if (k >= hi) hi = k + 1;
        }

        // Blank slot k.
        private void Off(int k)
        {
            // Does nothing for a slot already off. Otherwise shrinks the widget to a 2 by 2 blank
            // at the corner and clears its name, so the next Put or Txt there writes everything
            // again.
            var slot = (kOS.Safe.Encapsulation.ListValue)spr[k];
            if (!B(slot[4])) return;
            kOS.Safe.Encapsulation.Structure w = slot[0];
            w.SetSuffix("TEXT", new kOS.Safe.Encapsulation.StringValue(""));
            w.SetSuffix("IMAGE", new kOS.Safe.Encapsulation.StringValue(dir + "blank.png"));
            Sty(w).SetSuffix("WIDTH", kOS.Safe.Encapsulation.ScalarValue.Create(2));
            Sty(w).SetSuffix("HEIGHT", kOS.Safe.Encapsulation.ScalarValue.Create(2));
            Mrg(w).SetSuffix("H", kOS.Safe.Encapsulation.ScalarValue.Create(0));
            Mrg(w).SetSuffix("V", kOS.Safe.Encapsulation.ScalarValue.Create(0));
            slot[1] = new kOS.Safe.Encapsulation.StringValue("");
            slot[4] = kOS.Safe.Encapsulation.BooleanValue.False;
        }

        // Blank every used slot from k on.
        private void From(int k)
        {
            // Only slots below hi can be in use, so the scan stops there, and hi then drops to k.
            // With hi = 12 and k = 9, slots 9 to 11 still shown are blanked and hi becomes 9.
            int end = Math.Min(hi, spr.Count);
            for (int i = k; i < end; i++)
            {
                if (B(((kOS.Safe.Encapsulation.ListValue)spr[i])[4])) Off(i);
            }
            if (k < hi) hi = Math.Max(k, 0);
        }

        private static kOS.Safe.Encapsulation.Structure Sty(kOS.Safe.Encapsulation.Structure w)
        {
            return w.GetSuffix("STYLE").Value;
        }

        private static kOS.Safe.Encapsulation.Structure Mrg(kOS.Safe.Encapsulation.Structure w)
        {
            return Sty(w).GetSuffix("MARGIN").Value;
        }

        // ---------------- drift between latched and current conics ----------------

        private double VRad(Conic c, double th, double rb, double sc)
        {
            // Screen radius in pixels toward direction th in the orbit plane, where th - argp is
            // the true anomaly of that direction.
            return ViewR(c.p / (1 + c.e * Cos(th - c.argp)), rb) * sc;
        }

        private double Drift(Conic a, Conic b, double rb, double sc)
        {
            // Samples 24 directions, one per 15 degrees, and returns the largest screen radius
            // difference in pixels. Directions where either conic has no point, its denominator at
            // or below 1e-9, are skipped.
            double worst = 0;
            for (int i = 0; i < 24; i++)
            {
                double th = 15.0 * i;
                if (1 + a.e * Cos(th - a.argp) <= 1e-9 || 1 + b.e * Cos(th - b.argp) <= 1e-9) continue;
                worst = Math.Max(worst, Math.Abs(VRad(a, th, rb, sc) - VRad(b, th, rb, sc)));
            }
            return worst;
        }

        private double ApDrift(Conic a, Conic b, double rb, double sc)
        {
            // Crossing the 0.0005 eccentricity threshold either way counts as a huge drift so the
            // markers refresh. Otherwise the periapsis and apoapsis positions are compared; two
            // near-circular conics give 0.
            if ((a.e > 0.0005) != (b.e > 0.0005)) return 1e9;
            double worst = 0;
            if (a.e > 0.0005)
            {
                for (int i = 0; i < 2; i++)
                {
                    double tha = a.argp + 180 * i;
                    double thb = b.argp + 180 * i;
                    double ra = VRad(a, tha, rb, sc);
                    double rbv = VRad(b, thb, rb, sc);
                    double dx = ra * Cos(tha) - rbv * Cos(thb);
                    double dy = ra * Sin(tha) - rbv * Sin(thb);
                    worst = Math.Max(worst, Math.Sqrt(dx * dx + dy * dy));
                }
            }
            return worst;
        }

        private double PlDrift(Conic a, Conic b, Conic fr, double rb, double sc)
        {
            // Compares points at the same true anomaly every 15 degrees, projected through the
            // latched frame, and returns the largest distance in pixels.
            double worst = 0;
            for (int i = 0; i < 24; i++)
            {
                double nu = 15.0 * i;
                if (1 + a.e * Cos(nu) <= 1e-9 || 1 + b.e * Cos(nu) <= 1e-9) continue;
                double[] pa = ViewXY(fr, AtTA(a, nu), rb, sc);
                double[] pb = ViewXY(fr, AtTA(b, nu), rb, sc);
                worst = Math.Max(worst, Math.Sqrt((pa[0] - pb[0]) * (pa[0] - pb[0])
                                                  + (pa[1] - pb[1]) * (pa[1] - pb[1])));
            }
            return worst;
        }

        private static double Norm360(double x)
        {
            // -30 gives 330; 725 gives 5.
            x %= 360;
            return x < 0 ? x + 360 : x;
        }

        // ---------------- line rasters ----------------

        // Antialiased coverage of one straight segment, max-combined into al.
        private void Cover(float[] al, int S, double x0, double y0, double x1, double y1)
        {
            // Scans the segment's bounding box widened by HW + 1 px and clipped to the image. A
            // pixel centre's distance to the segment gives coverage 1.25 - distance, clamped to 0
            // to 1: full within 0.25 px, none from 1.25 px, and 0.75 px gives 0.5. Taking the
            // maximum keeps overlapping segments from building up.
            int x0i = Math.Max(0, (int)Math.Floor(Math.Min(x0, x1) - HW - 1));
            int x1i = Math.Min(S - 1, (int)Math.Ceiling(Math.Max(x0, x1) + HW + 1));
            int y0i = Math.Max(0, (int)Math.Floor(Math.Min(y0, y1) - HW - 1));
            int y1i = Math.Min(S - 1, (int)Math.Ceiling(Math.Max(y0, y1) + HW + 1));
            double abx = x1 - x0, aby = y1 - y0, den = abx * abx + aby * aby;
            for (int py = y0i; py <= y1i; py++)
                for (int px = x0i; px <= x1i; px++)
                {
                    double cx = px + 0.5, cy = py + 0.5;
                    // A zero-length segment measures every pixel from its start point.
                    double t = den > 0 ? ((cx - x0) * abx + (cy - y0) * aby) / den : 0;
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    double dx = cx - (x0 + t * abx), dy = cy - (y0 + t * aby);
                    double v = 1.25 - Math.Sqrt(dx * dx + dy * dy);
                    if (v <= 0) continue;
                    if (v > 1) v = 1;
                    if (v > al[py * S + px]) al[py * S + px] = (float)v;
                }
        }

        // One segment of a path, solid or dashed; acc carries the dash phase along the path.
        private void LineSeg(float[] al, int S, double x0, double y0, double x1, double y1,
                             bool dash, ref double acc)
        {
            // Degenerate segments draw nothing and leave the dash phase alone. Segments longer
            // than four image sides are not drawn but still advance acc.
            double dx = x1 - x0, dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return;
            if (len > 4 * S)
            {
                acc += len;
                return;
            }
            if (!dash)
            {
                Cover(al, S, x0, y0, x1, y1);
                return;
            }
            double at = 0;
            // Walks the segment in pieces ending at the next dash boundary. With acc = 5 at the
            // start, phase 5 is on, so 2 px are drawn to reach 7, then 4 px skipped to reach 11,
            // then on again. The 1e-6 floor keeps the loop moving if rounding leaves a zero step.
            while (at < len)
            {
                double ph = (acc + at) % (DASH_ON + DASH_OFF);
                bool on = ph < DASH_ON;
                double step = Math.Min(len - at, (on ? DASH_ON : DASH_ON + DASH_OFF) - ph);
                if (step < 1e-6) step = 1e-6;
                if (on)
                    Cover(al, S, x0 + dx * at / len, y0 + dy * at / len,
                          x0 + dx * (at + step) / len, y0 + dy * (at + step) / len);
                at += step;
            }
            acc += len;
        }

        // The conic drawn in 0.25 degree steps into an RGBA square of side ovS.
        private byte[] Raster(Conic c, Conic fr, double rb, double sc, bool dash, byte cr, byte cg, byte cb)
        {
            // 1441 samples from 0 to 360 degrees inclusive, so a closed orbit ends where it began
            // and the ring closes. An invalid sample breaks the path, so the next valid one starts
            // a new run instead of joining across the gap. Points are offset to the square's
            // centre.
            int side = ovS;
            double mid = side / 2.0;
            var al = new float[side * side];
            bool has = false;
            double pX = 0, pY = 0, acc = 0;
            for (int i = 0; i <= 1440; i++)
            {
                double nu = i * 0.25;
                V3 r = AtTA(c, nu);
                if (!(Mag(r) > rb) || !(c.p / (1 + c.e * Cos(nu)) > 0))
                {
                    has = false;
                    continue;
                }
                double[] xy = ViewXY(fr, r, rb, sc);
                double x = xy[0] + mid, y = xy[1] + mid;
                if (has) LineSeg(al, side, pX, pY, x, y, dash, ref acc);
                pX = x; pY = y;
                has = true;
            }
            // Every pixel carries the line colour and only alpha varies with coverage; 0.5 gives
            // 128.
            var img = new byte[side * side * 4];
            for (int k = 0; k < side * side; k++)
            {
                img[4 * k] = cr;
                img[4 * k + 1] = cg;
                img[4 * k + 2] = cb;
                img[4 * k + 3] = (byte)(al[k] * 255f + 0.5f);
            }
            return img;
        }

        // ---------------- overlay image files ----------------

        private void WriteImg(string file, byte[] rgba)
        {
            // The side is recovered from the byte count, which takes the image to be square. The
            // PNG goes to a .tmp file that is then moved onto the target name, so that name
            // appears only with complete content.
            int side = (int)Math.Round(Math.Sqrt(rgba.Length / 4.0));
            byte[] png = TjPng.EncodeRgba(rgba, side, side);
            string path = System.IO.Path.Combine(ovDir, file);
            string tmp = path + ".tmp";
            System.IO.File.WriteAllBytes(tmp, png);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }

        // Writes a new file for overlay nm; the previous file goes unless it is still shown.
        private void NewImg(string nm, byte[] rgba)
        {
            // Each file gets a new name, so a texture cached under an older name is never reused
            // for new pixels. The previous file is dropped at once only if no widget shows it; a
            // shown one is dropped by SetOvImage when the slot switches.
            string old;
            ovCur.TryGetValue(nm, out old);
            // "ov_o" with sequence 1001 becomes "o2ov_o_1001.png", which the "o2ov_" cleanup
            // patterns match.
            string file = "o2" + nm + "_" + (++ovSeqS) + ".png";
            WriteImg(file, rgba);
            ovCur[nm] = ovRel + file;
            string shown;
            ovShown.TryGetValue(nm, out shown);
            if (old != null && old != shown) DropImg(old);
        }

        // Removes an overlay image from kOS's texture cache and from disk.
        private void DropImg(string rel)
        {
            // The cache may hold the texture under the relative or the full path, so both keys are
            // tried. Each stage has its own catch, so an unreachable cache or a locked file does
            // not stop the other steps.
            string full = null;
            try
            {
                full = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, rel));
            }
            catch (Exception) { }
            try
            {
                System.Collections.IDictionary cache = TexDict();
                if (cache != null)
                {
                    foreach (string key in new string[] { rel, full })
                    {
                        if (key == null || !cache.Contains(key)) continue;
                        UnityEngine.Texture2D tex = CachedTex(key);
                        cache.Remove(key);
                        if (tex != null)
                        {
                            // Removing the cache entry alone would leave the texture alive;
                            // Destroy releases it and TexDropped counts it.
                            UnityEngine.Object.Destroy(tex);
                            TexDropped++;
                        }
                    }
                }
            }
            catch (Exception) { }
            try
            {
                if (full != null && System.IO.File.Exists(full)) System.IO.File.Delete(full);
            }
            catch (Exception) { }
        }

        private void DropAllImg()
        {
            // A file that is both shown and current is dropped once.
            var done = new System.Collections.Generic.HashSet<string>();
            foreach (string f in ovShown.Values)
            {
                if (f != null && done.Add(f)) DropImg(f);
            }
            foreach (string f in ovCur.Values)
            {
                if (f != null && done.Add(f)) DropImg(f);
            }
        }

        /// <summary>
        /// The latch is recorded even with lines off, because dot mode also draws from the latched
        /// conics. Both rasters are projected in the orbit's own frame so they line up, the plan
        /// dashed. A raster or file failure turns lines off until the next VSetup and discards
        /// pending forces.
        /// </summary>
        private void Relatch(Conic el, Conic pl, bool hasPl, double rb, double sc, int re, double now)
        {
            latEl = el;
            latPl = pl;
            latHas = hasPl;
            latRe = re;
            latSc = sc;
            latT = now;
            if (!lineOn) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                NewImg("ov_o", Raster(el, el, rb, sc, false, 60, 224, 60));
                if (hasPl) NewImg("ov_p", Raster(pl, el, rb, sc, true, 240, 216, 64));
                ovForce.Add("ov_o");
                if (hasPl) ovForce.Add("ov_p");
                LN++;
            }
            catch (Exception e)
            {
                lineOn = false;
                ovForce.Clear();
                LError = e.GetType().Name + ": " + e.Message;
            }
            lms += sw.Elapsed.TotalMilliseconds;
        }

        public string LMs()
        {
            // Averages over latches that wrote their images, while lms also includes failed ones.
            return LN == 0 ? "-" : (lms / LN).ToString("F3") + " ms/relatch over " + LN;
        }

        // kOS's widget texture cache, found by reflection.
        private System.Collections.IDictionary TexDict()
        {
            // Searches loaded assemblies for kOS's widget type once and caches its static
            // textureCache field; returns null when either is not found, and DropImg then only
            // deletes the file.
            if (texCacheF == null)
            {
                Type wt = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    wt = asm.GetType("kOS.Suffixed.Widget.Widget", false);
                    if (wt != null) break;
                }
                if (wt == null) return null;
                texCacheF = wt.GetField("textureCache",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                if (texCacheF == null) return null;
            }
            return texCacheF.GetValue(null) as System.Collections.IDictionary;
        }

        private UnityEngine.Texture2D CachedTex(string full)
        {
            System.Collections.IDictionary cache = TexDict();
            if (cache == null || !cache.Contains(full)) return null;
            object entry = cache[full];
            // The entry type's "texture" field is looked up on the first entry seen and reused
            // afterwards.
            if (texF == null)
                texF = entry.GetType().GetField("texture",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
            return texF != null ? texF.GetValue(entry) as UnityEngine.Texture2D : null;
        }

        private void SetOvImage(kOS.Safe.Encapsulation.Structure lb, string nm)
        {
            string cur;
            // Placing an overlay before any file was written for it throws; View and Glb catch
            // that into their error strings.
            if (!ovCur.TryGetValue(nm, out cur)) throw new Exception("no image for " + nm);
            string old;
            ovShown.TryGetValue(nm, out old);
            lb.SetSuffix("IMAGE", new kOS.Safe.Encapsulation.StringValue(cur));
            ovShown[nm] = cur;
            // The image previously shown under this name is dropped only after the widget has
            // switched away from it.
            if (old != null && old != cur) DropImg(old);
        }

        public kOS.Safe.Encapsulation.ScalarValue View(kOS.Safe.Encapsulation.Lexicon elL,
                                                       kOS.Safe.Encapsulation.Lexicon plL,
                                                       kOS.Safe.Encapsulation.Lexicon st)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // elL is the current orbit, plL the plan or empty. st gives rb, dt, hi, and
                // optionally t as the clock and bg as a look-ahead time for the ship marker; dt
                // above 0 places the TIG marker where the orbit is dt later.
                if (!vReady) throw new Exception("O2VSETUP not done");
                Conic el = Cn(elL);
                bool hasPl = plL.Count > 0;
                Conic pl = hasPl ? Cn(plL) : null;
                double rb = D(G(st, "rb"));
                double dt = D(G(st, "dt"));
                hi = (int)D(G(st, "hi"));
                // Without "t" the clock is the system tick count in seconds.
                double now = st.ContainsKey(new kOS.Safe.Encapsulation.StringValue("t"))
                             ? D(G(st, "t")) : Environment.TickCount / 1000.0;

                // Scale: the larger apoapsis (capped at three body radii) fills the view.
                double rMax = rb;
                // With vR = 100, rb = 600 km, an apoapsis of 700 km and vAltx = 1: rMax = 700 km
                // and rb * sc is about 85.7; with vEpx = 90 the body gets 86 px, and sc becomes 86
                // / rb so the body radius is a whole pixel count.
                rMax = Math.Max(rMax, ViewR(Math.Min(el.ra, rb * 3), rb));
                if (hasPl) rMax = Math.Max(rMax, ViewR(Math.Min(pl.ra, rb * 3), rb));
                double sc = vR / rMax;
                double bodyPx = Math.Round(Math.Min(vEpx, rb * sc));
                int re = (int)bodyPx;
                sc = bodyPx / rb;

                // The drawn conics are re-latched only when they drifted on screen.
                bool relatch = latEl == null || hasPl != latHas || re != latRe;
                // A first call, a plan appearing or going, or a new body pixel radius re-latches
                // at once; otherwise drift above half a pixel re-latches only 0.5 s after the last
                // latch, or when the clock went backwards.
                if (!relatch)
                {
                    bool moved = Drift(latEl, el, rb, sc) > O2V_TOL
                                 || hasPl && PlDrift(latPl, pl, latEl, rb, sc) > O2V_TOL;
                    relatch = moved && (now - latT >= O2V_MINDT || now < latT);
                }
                if (relatch)
                {
                    Relatch(el, pl, hasPl, rb, sc, re, now);
                    latAp = el;
                    latApT = now;
                }
                else if (!hasPl && ApDrift(latAp, el, rb, sc) > O2V_TOL)
                {
                    // Without a plan the apsis markers follow the current orbit on the same
                    // tolerance and interval, without redrawing the line images.
                    if (now - latApT >= O2V_MINDT || now < latApT)
                    {
                        latAp = el;
                        latApT = now;
                    }
                }

                // Lines, dots, apsis and node markers come from the latched state; the TIG, ship
                // and captions use the current orbit.
                Conic fr = latEl, lp = latPl;
                bool lHas = latHas;
                double lsc = latSc;
                int lre = latRe;
                double cx = vCx, cy = vCy;
                int k = 0;
                // Slot order: body, line overlays or dots, apsis markers, nodes, TIG, ship,
                // captions, with later groups moving up when earlier ones are absent. The body
                // sprite uses the latched pixel radius clamped to 30 to 80, so 86 gives
                // "earth_80".
                Put(k, "earth_" + KStr(Math.Max(30, Math.Min(80, lre))), cx, cy);
                k++;
                if (lineOn)
                {
                    Put(k, "ov_o", cx, cy);
                    k++;
                    if (lHas)
                    {
                        Put(k, "ov_p", cx, cy);
                        k++;
                    }
                }
                else
                {
                    // Dot mode places no overlay, so pending forces are discarded. The plan path
                    // then skips every third dot, where j % 3 is 2.
                    ovForce.Clear();
                    foreach (double[] p in ViewPath(fr, rb, lsc, vN, fr))
                    {
                        Put(k, "dot_g", cx + p[0], cy + p[1]);
                        k++;
                    }
                    if (lHas)
                    {
                        int j = 0;
                        foreach (double[] p in ViewPath(lp, rb, lsc, vN, fr))
                        {
                            if (j % 3 != 2)
                            {
                                Put(k, "dot_y", cx + p[0], cy + p[1]);
                                k++;
                            }
                            j++;
                        }
                    }
                }

                // Apsis markers come from the plan when there is one, else from latAp, and are
                // left out below eccentricity 0.0005. Labels sit 13 percent further from the
                // centre than their marker.
                Conic apc = lHas ? lp : latAp;
                if (apc.e > 0.0005)
                {
                    double[] apo = ViewXY(fr, AtTA(apc, 180), rb, lsc);
                    double[] per = ViewXY(fr, AtTA(apc, 0), rb, lsc);
                    Put(k, "dia", cx + apo[0], cy + apo[1]);
                    k++;
                    Put(k, "dia", cx + per[0], cy + per[1]);
                    k++;
                    Txt(k, "A", cx + apo[0] * 1.13, cy + apo[1] * 1.13, "#c4ffc4", 30);
                    k++;
                    Txt(k, "P", cx + per[0] * 1.13, cy + per[1] * 1.13, "#c4ffc4", 30);
                    k++;
                }

                // Nodes sit where argp + nu is 0 and 180 degrees on the latched orbit; their
                // labels shift 18 px left and right.
                double[] an = ViewTA(fr, Norm360(360 - fr.argp), rb, lsc);
                double[] dn = ViewTA(fr, Norm360(540 - fr.argp), rb, lsc);
                Put(k, "node", cx + an[0], cy + an[1]);
                k++;
                Put(k, "node", cx + dn[0], cy + dn[1]);
                k++;
                Txt(k, "AN", cx + an[0] - 18, cy + an[1], "#c4ffc4", 30);
                k++;
                Txt(k, "DN", cx + dn[0] + 18, cy + dn[1], "#c4ffc4", 30);
                k++;

                if (dt > 0)
                {
                    // Adding el.argp and subtracting fr.argp turns the current orbit's future
                    // anomaly into an anomaly on the latched frame, so the marker lands on the
                    // drawn line.
                    double[] tig = ViewTA(fr, Norm360(el.argp + TAafter(el, el.ta, dt) - fr.argp), rb, lsc);
                    Put(k, "tick", cx + tig[0], cy + tig[1]);
                    k++;
                    Txt(k, "TIG", cx + tig[0] * 1.18, cy + tig[1] * 1.18, "#c4ffc4", 40);
                    k++;
                }

                double ahead = st.ContainsKey(new kOS.Safe.Encapsulation.StringValue("bg")) ? D(G(st, "bg")) : 0;
                // The look-ahead applies only when bg is above 0 and the orbit has a positive n;
                // otherwise the ship sits at its current anomaly.
                double[] ship = ViewTA(fr, Norm360(el.argp
                    + (ahead > 0 && el.n > 0 ? TAafter(el, el.ta, ahead) : el.ta) - fr.argp), rb, lsc);
                Put(k, "tri", cx + ship[0], cy + ship[1]);
                k++;

                // Altitudes in km with one decimal, padded to five characters: an apoapsis 400000
                // m above the body gives "400.0".
                string cap = "A <color=#a6f8a6>" + F((el.ra - rb) / 1000, 5, 1)
                             + "</color>   P <color=#a6f8a6>" + F((el.rp - rb) / 1000, 5, 1) + "</color> km";
                if (hasPl)
                {
                    cap = "NOW  " + cap;
                    // cra and crp, when given, replace the plan's apsis radii in its caption.
                    double pa = double.IsNaN(pl.cra) ? pl.ra : pl.cra;
                    double pp = double.IsNaN(pl.crp) ? pl.rp : pl.crp;
                    Txt(k, "<color=#f0d840>PLAN</color> A <color=#a6f8a6>" + F((pa - rb) / 1000, 5, 1)
                           + "</color>  P <color=#a6f8a6>" + F((pp - rb) / 1000, 5, 1) + "</color> km",
                        cx, CapY(cy, vR, 1), "#3ce03c", 270);
                    k++;
                }
                Txt(k, cap, cx, CapY(cy, vR, 0), "#3ce03c", 270);
                k++;
                From(k);

                // Without a plan overlay in use, its image is dropped and forgotten, so a later
                // plan starts from a new file.
                if (!lineOn || !lHas)
                {
                    string tex;
                    if (ovShown.TryGetValue("ov_p", out tex))
                    {
                        ovShown.Remove("ov_p");
                        ovCur.Remove("ov_p");
                        DropImg(tex);
                    }
                }
                vms += sw.Elapsed.TotalMilliseconds;
                vmsN++;
                VNn++;
                // hi goes back to the script for the next call; -1 marks a failure.
                return kOS.Safe.Encapsulation.ScalarValue.Create(hi);
            }
            catch (Exception e)
            {
                VError = e.GetType().Name + ": " + e.Message;
                return kOS.Safe.Encapsulation.ScalarValue.Create(-1);
            }
        }

        // Caption line ln below the view.
        private static double CapY(double cy, double r, int ln)
        {
            return Math.Floor(cy + r * 1.18 + 9) + 15 + 16 * ln;
        }

        public string VMs()
        {
            // Average milliseconds per completed View, four decimals; "-" before the first.
            return vmsN == 0 ? "-" : (vms / vmsN).ToString("F4") + " ms/call over " + vmsN;
        }

        // ===== ground track overlay =====
        private const int GLB_S = 332;              // pixel size of the ground-track image
        /// <summary>
        /// Pixel box padding for GCover, as HW is for Cover.
        /// </summary>
        private const double GLB_HW = 1.3;
        /// <summary>
        /// gReady is set by a GSetup that completes; glbKey identifies the points behind the
        /// current track image; GN counts track images built.
        /// </summary>
        private bool gReady;
        private string glbKey = "";
        public int GN;
        private double gms;
        private int gmsN;
        public string GError = "";
        // The ground-track image: past and future segments in two shades.
        private byte[] GRaster(kOS.Safe.Encapsulation.ListValue pts)
        {
            // Points are [x, y, f] offsets from the image centre; f = 0 marks the past part,
            // anything else the future. Consecutive points are always joined, and each segment
            // goes into the coverage of its end point's kind.
            int S = GLB_S;
            double cx = S / 2.0;
            var alPast = new float[S * S];
            var alFut = new float[S * S];
            double pX = 0, pY = 0;
            bool has = false;
            for (int i = 0; i < pts.Count; i++)
            {
                var pt = (kOS.Safe.Encapsulation.ListValue)pts[i];
                double x = D(pt[0]) + cx, y = D(pt[1]) + cx;
                int f = (int)D(pt[2]);
                if (has) GCover(f == 0 ? alPast : alFut, S, pX, pY, x, y);
                pX = x; pY = y;
                has = true;
            }
            var img = new byte[S * S * 4];
            for (int k = 0; k < S * S; k++)
            {
                float ap = alPast[k], af = alFut[k];
                float m = Math.Max(ap, af);
                // Uncovered pixels stay all zero, fully transparent.
                if (m <= 0f) continue;
                // Where both parts cover a pixel the stronger picks the colour, the future part
                // winning ties, and alpha is the larger coverage.
                if (af >= ap) { img[4 * k] = 196; img[4 * k + 1] = 255; img[4 * k + 2] = 196; }
                else { img[4 * k] = 166; img[4 * k + 1] = 248; img[4 * k + 2] = 166; }
                img[4 * k + 3] = (byte)(m * 255 + 0.5f);
            }
            return img;
        }
        private void GCover(float[] al, int S, double x0, double y0, double x1, double y1)
        {
            int x0i = Math.Max(0, (int)Math.Floor(Math.Min(x0, x1) - GLB_HW - 1));
            int x1i = Math.Min(S - 1, (int)Math.Ceiling(Math.Max(x0, x1) + GLB_HW + 1));
            int y0i = Math.Max(0, (int)Math.Floor(Math.Min(y0, y1) - GLB_HW - 1));
            int y1i = Math.Min(S - 1, (int)Math.Ceiling(Math.Max(y0, y1) + GLB_HW + 1));
            double abx = x1 - x0, aby = y1 - y0, den = abx * abx + aby * aby;
            for (int py = y0i; py <= y1i; py++)
                for (int px = x0i; px <= x1i; px++)
                {
                    double cx = px + 0.5, cy = py + 0.5;
                    double t = den > 0 ? ((cx - x0) * abx + (cy - y0) * aby) / den : 0;
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    double dx = cx - (x0 + t * abx), dy = cy - (y0 + t * aby);
                    // Same scan as Cover with a wider profile: full within 0.8 px, none from 1.8
                    // px.
                    double v = 1.8 - Math.Sqrt(dx * dx + dy * dy);
                    if (v <= 0) continue;
                    if (v > 1) v = 1;
                    if (v > al[py * S + px]) al[py * S + px] = (float)v;
                }
        }
        public kOS.Safe.Encapsulation.StringValue GSetup(kOS.Safe.Encapsulation.Lexicon a)
        {
            try
            {
                // Sets the same slot fields as VSetup. The overlay folder is made only if no setup
                // made it yet, and only then are old track files deleted.
                spr = (kOS.Safe.Encapsulation.ListValue)G(a, "spr");
                sprWH = (kOS.Safe.Encapsulation.Lexicon)G(a, "wh");
                dir = S(G(a, "dir"));
                if (a.ContainsKey(new kOS.Safe.Encapsulation.StringValue("ldir")))
                    ovRel = S(G(a, "ldir"));
                if (ovDir == "")
                {
                    ovDir = System.IO.Path.Combine(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, ovRel);
                    System.IO.Directory.CreateDirectory(ovDir);
                    foreach (var o in System.IO.Directory.GetFiles(ovDir, "o2ov_g_*.png*"))
                        try { System.IO.File.Delete(o); } catch (Exception) { }
                }
                // Drop the old track image and forget it.
                string oldTex, oldFile;
                // The old track image, shown and written, is dropped and forgotten and glbKey
                // reset, so the next Glb writes a new one.
                ovShown.TryGetValue("ov_g", out oldTex);
                ovCur.TryGetValue("ov_g", out oldFile);
                if (oldTex != null) DropImg(oldTex);
                if (oldFile != null && oldFile != oldTex) DropImg(oldFile);
                glbKey = "";
                ovCur.Remove("ov_g");
                ovShown.Remove("ov_g");
                gReady = true;
                GError = "";
                return new kOS.Safe.Encapsulation.StringValue("");
            }
            catch (Exception e)
            {
                gReady = false;
                GError = e.GetType().Name + ": " + e.Message;
                return new kOS.Safe.Encapsulation.StringValue("error " + GError);
            }
        }
        public kOS.Safe.Encapsulation.ScalarValue Glb(
            kOS.Safe.Encapsulation.ListValue items, kOS.Safe.Encapsulation.ListValue pts,
            kOS.Safe.Encapsulation.Lexicon st)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // items entries are ["s", name, x, y] for an image or [kind, text, x, y, colour,
                // width] for a label with any other kind; the track needs at least two points.
                if (!gReady) throw new Exception("O2GSETUP not done");
                hi = (int)D(G(st, "hi"));
                double cx = D(G(st, "cx")), cy = D(G(st, "cy"));
                bool hasOrbit = ((kOS.Safe.Encapsulation.ListValue)pts).Count > 1;
                // The track image is rebuilt only when the point count or an order-sensitive
                // checksum of the points changed.
                if (hasOrbit)
                {
                    // Each point folds in as ck * 1.000003 + 3x + 7y + 11f, so order matters.
                    // Points (1, 2, 0) then (3, 4, 1) give 17, then about 65.000051, so the key is
                    // "2/" plus that value in round-trip form.
                    double ck = 0;
                    for (int i = 0; i < ((kOS.Safe.Encapsulation.ListValue)pts).Count; i++)
                    {
                        var pt = (kOS.Safe.Encapsulation.ListValue)((kOS.Safe.Encapsulation.ListValue)pts)[i];
                        ck = ck * 1.000003 + D(pt[0]) * 3 + D(pt[1]) * 7 + D(pt[2]) * 11;
                    }
                    string gk = ((kOS.Safe.Encapsulation.ListValue)pts).Count + "/"
                                + ck.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    // A rebuild also happens when no current file exists, as after GSetup or a
                    // drop.
                    if (gk != glbKey || !ovCur.ContainsKey("ov_g"))
                    {
                        NewImg("ov_g", GRaster(pts));
                        ovForce.Add("ov_g");
                        glbKey = gk;
                        GN++;
                    }
                }
                int n = 0;
                bool added = false;
                for (int i = 0; i < ((kOS.Safe.Encapsulation.ListValue)items).Count; i++)
                {
                    var e = (kOS.Safe.Encapsulation.ListValue)((kOS.Safe.Encapsulation.ListValue)items)[i];
                    if (S(e[0]) == "s")
                        Put(n, S(e[1]), D(e[2]), D(e[3]));
                    else
                        Txt(n, S(e[1]), D(e[2]), D(e[3]), S(e[4]), D(e[5]));
                    n++;
                    if (!added)
                    {
                        added = true;
                        // The track image takes the slot right after the first item, pushing later
                        // items up by one.
                        if (hasOrbit) { Put(n, "ov_g", cx, cy); n++; }
                    }
                }
                From(n);
                // Without a track the image is dropped and glbKey cleared, so a returning track is
                // rebuilt.
                if (!hasOrbit)
                {
                    string tex;
                    if (ovShown.TryGetValue("ov_g", out tex)) { ovShown.Remove("ov_g"); ovCur.Remove("ov_g"); DropImg(tex); }
                    glbKey = "";
                    ovForce.Remove("ov_g");
                }
                gms += sw.Elapsed.TotalMilliseconds;
                gmsN++;
                return kOS.Safe.Encapsulation.ScalarValue.Create(hi);
            }
            catch (Exception e)
            {
                GError = e.GetType().Name + ": " + e.Message;
                return kOS.Safe.Encapsulation.ScalarValue.Create(-1);
            }
        }
        public string GMs()
        {
            // Average milliseconds per completed Glb plus the number of track images built.
            return gmsN == 0 ? "-" : (gms / gmsN).ToString("F4") + " ms/call over " + gmsN
                                     + ", " + GN + " images";
        }

    }
}
