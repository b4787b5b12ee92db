/*
 * Builds the maneuver execution page from an O2MnvrIn snapshot and hands it back to a kOS script
 * through O2MnvrHost. O2Mnvr.Build paints labels, values and interactive fields onto an O2Page row
 * by row. It also returns a two-number burn progress pair, or null. The host converts the kOS
 * lexicon into inputs, calls Build, and packs the page plus that pair into a lexicon. It times
 * only successful calls; any exception becomes an "error ..." string instead of a page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace TelviRia
{
    /// <summary>O2 maneuver execution page. The crew reads from here.</summary>
    public static class O2Mnvr
    {
        /// <summary>
        /// Makes one (column, label) pair for O2Page.Choice, which paints each label at its column.
        /// </summary>
        static KeyValuePair<int, string> It(int c, string w) { return new KeyValuePair<int, string>(c, w); }
        /// <summary>
        /// Linear membership test over the array; an empty array gives false.
        /// </summary>
        static bool In(int[] a, int k) { foreach (int x in a) if (x == k) return true; return false; }

        public static O2Page Build(O2MnvrIn i, out double[] dvBar)
        {
            var S = new O2Page();
            // Most slots follow one rule: editable when sel is set and ro is not, a read-only
            // value when sh is set, otherwise a dim placeholder.
            bool sel = i.ld, ro = i.ro, post = i.post, sh = i.sh, p4 = i.p4, p8 = i.p8;
            double tt = i.tot;

            S.Seg(0, 1, "2021/", "L");
            S.Seg(0, 18, "MNVR EXEC", "L");
            S.Read(0, 64, O2Fmt.Met(i.met), "V");

            S.Seg(1, 1, "OMS", "L");
            // omsSel is rounded to an index into the four items; an index outside 0..3 still
            // paints the labels but O2Page.Choice adds no field.
            S.Choice("oms", (int)Math.Round(i.omsSel),1, new[] { It(8, "BOTH"), It(15, "L"), It(19, "R"), It(23, "RCS") },
                     i.omsOn, i.omsDim, null);
            S.Seg(1, 42, "TIG", "L");
            if (sel && !ro) S.Num("tig", "T", 1, 49, O2Fmt.Met(i.tigMet), true);
            else if (sh) S.Read(1, 49, O2Fmt.Met(i.tigMet), "V");
            else S.Read(1, 49, "---/--:--:--", "D");

            S.Seg(2, 1, "GUID", "L");
            // The guidance choice is keyable whenever the page is not read-only, independent of
            // sel.
            S.Choice("guid", (int)Math.Round(i.guidShow),2, new[] { It(8, "PEG 4"), It(15, "PEG 7"), It(22, "PEG 8") },
                     !ro, i.gdim, i.gwhy);
            if (sh) S.Read(2, 49, O2Fmt.Cd(i.tig - i.now), "V");

            S.Seg(3, 1, "BURN", "L");
            // Burn source row has five outcomes: a drop-down only when choosing among sources is
            // possible and not read-only, otherwise read-only text or a dim placeholder.
            if (sel)
            {
                if (i.srcNames.Length > 1 && !ro)
                    S.DropDown("src", 3, 8, i.burnTxt, i.srcNames, true);
                else
                    S.Read(3, 8, i.burnTxt, "V");
            }
            else if (post)
                S.Read(3, 8, i.burnTxt, "V");
            else if (i.srcNames.Length > 0 && !ro)
                S.DropDown("src", 3, 8, "- NONE (SELECT)", i.srcNames, true);
            else
                S.Read(3, 8, "- NONE (BRN PLN / DEORB)", "D");
            S.Seg(3, 42, "WT", "L");
            S.Read(3, 49, O2Fmt.F(i.massT * 1000.0, 5, 0), "V");
            S.Seg(3, 55, "kg", "L");

            S.Seg(4, 1, "TYPE", "L");
            if (sel || post)
                S.Read(4, 8, i.typ, "V");
            else
                S.Read(4, 8, "-", "D");
            // Index 2 is the third guid item, "PEG 8", so the AIM row shows only in that mode.
            if ((int)Math.Round(i.guidSel) == 2)
            {
                S.Seg(4, 42, "AIM T+", i.p8Ok ? "L" : "D");
                if (i.p8Ok)
                {
                    // Time left is clamped at 0. Below 6000 s it goes through O2Fmt.Ms; otherwise
                    // it is split into hours and minutes, e.g. 7380 s gives Floor(2.05)=2 with
                    // "h", then P2(Floor(180/60)) = P2(3).
                    double left = Math.Max(0, i.p8Aimt - i.now);
                    S.Read(4, 49, left < 6000 ? O2Fmt.Ms(left)
                        : O2Fmt.Str(Math.Floor(left / 3600.0)) + "h" + O2Fmt.P2(Math.Floor((left % 3600) / 60)), "V");
                    S.Seg(4, 56, "MISS", "L"); S.Read(4, 61, O2Fmt.F(i.p8Miss / 1000.0, 6, 2) + " km", "V");
                }
                else
                {
                    S.Read(4, 49, "--:--", "D");
                    S.Seg(4, 56, "MISS", "D"); S.Read(4, 61, "  -.-- km", "D");
                }
            }

            S.Seg(7, 1, "PEG 7  LVLH  m/s", "L");
            S.Seg(7, 42, "BURN ATT", "L");
            string[] seg = { "DVX", "DVY", "DVZ" };
            string[] fld = { "dvx", "dvy", "dvz" };
            for (int k = 0; k < 3; k++)
            {
                S.Seg(8 + k, 3, seg[k], "L");
                // The three DV slots are keyable only when neither p4 nor p8 is set.
                if (sel && !ro && !p4 && !p8) S.Num(fld[k], "N", 8 + k, 8, O2Fmt.Sg(i.dv[k], 6, 1), true);
                else if (sh) S.Read(8 + k, 8, O2Fmt.Sg(i.dv[k], 6, 1), "V");
                else S.Read(8 + k, 8, "  ----", "D");
            }
            // Pitch is asin(-dvZ/tot) and yaw is atan2(dvY, dvX). The tot > 0.01 guard avoids
            // dividing by near zero. The clamp to [-1, 1] keeps Asin defined when rounding makes
            // |dvZ| slightly exceed tot. Example: dv = (0, 0, -10), tot = 10 gives pitch 90 and
            // yaw 0.
            if (sh && tt > 0.01)
            {
                double pit = Math.Asin(Math.Max(-1, Math.Min(1, -i.dv[2] / tt))) * 180.0 / Math.PI;
                double yaw = Math.Atan2(i.dv[1], i.dv[0]) * 180.0 / Math.PI;
                S.Seg(8, 42, "R", "L"); S.Read(8, 44, O2Fmt.F(i.tvr, 5, 1), "V");
                S.Seg(8, 51, "P", "L"); S.Read(8, 53, O2Fmt.F(pit, 5, 1), "V");
                S.Seg(8, 60, "Y", "L"); S.Read(8, 62, O2Fmt.F(yaw, 5, 1), "V");
            }
            // MNVR is enabled only with a selectable, writable page, dapOn set and a non-trivial
            // total.
            S.Act("mnvr", 9, 42, "MNVR", sel && !ro && i.dapOn && tt > 0.01);

            S.Seg(9, 51, "ATT ERR", "L");
            if (!double.IsNaN(i.attErr)) S.Read(9, 60, O2Fmt.F(i.attErr, 5, 1), "V");
            else S.Read(9, 60, "  -.-", "D");

            S.Seg(10, 42, "TV ROLL", "L");
            if (sel && !ro) S.Num("tvr", "N", 10, 50, O2Fmt.F(i.tvr, 5, 1), true);
            else if (sh) S.Read(10, 50, O2Fmt.F(i.tvr, 5, 1), "V");
            else S.Read(10, 50, "  ---", "D");
            S.Seg(10, 56, "deg", "L");

            // Row 11 takes one of three layouts: editable PEG 4 terms, the PEG 8 aim summary, or a
            // dim PEG 4 placeholder.
            if (p4)
            {
                S.Seg(11, 1, "PEG 4", "L");
                S.Seg(11, 8, "C1", "L"); S.Seg(11, 19, "C2", "L"); S.Seg(11, 31, "HT", "L"); S.Seg(11, 42, "THETA T", "L");
                string[] v = { O2Fmt.Sg(i.c1, 7, 1), O2Fmt.Sg(i.c2, 7, 5), O2Fmt.F(i.ht, 7, 3), O2Fmt.F(i.tht, 7, 3) };
                string[] fld2 = { "c1", "c2", "ht", "tht" };
                int[] col2 = { 11, 22, 34, 50 };
                for (int k = 0; k < 4; k++)
                {
                    // In PEG 4 the four terms are keyable whenever the page is not read-only,
                    // without checking sel.
                    if (ro) S.Read(11, col2[k], v[k], "V");
                    else S.Num(fld2[k], "N", 11, col2[k], v[k], true);
                }
                if (!ro && i.p4NoSol) S.Read(11, 58, "NO SOLUTION", "R");
            }
            else if (p8)
            {
                S.Seg(11, 1, "PEG 8", "L");
                S.Seg(11, 8, "AIM", "L");
                // An empty aiNext falls back to "HALF AN ORBIT ON".
                S.Read(11, 12, i.aiNext != "" ? "BURN " + i.aiNext + " IGNITION" : "HALF AN ORBIT ON", "V");
                if (i.p8NoSol)
                    S.Read(11, 42, i.p8Why.ToUpperInvariant().Substring(0, Math.Min(30, i.p8Why.Length)), "R");
                else if (i.p8NRes > 0)
                {
                    S.Seg(11, 42, "PEG 7 WOULD MISS", "L");
                    S.Read(11, 59, O2Fmt.F(i.p8MissP / 1000.0, 6, 2) + " km", "V");
                }
            }
            else
            {
                S.Seg(11, 1, "PEG 4  C1 -----  C2 -----  HT ---.-", "D");
                S.Seg(11, 42, "THETA T  ----", "D");
            }

            if (sh)
            {
                S.Seg(12, 1, "VGO", "L");
                S.Seg(12, 8, "TOT", "L");
                S.Read(12, 12, O2Fmt.F(i.gt, 5, 1), "V");
                S.Seg(12, 18, "m/s", "L");
                S.Seg(12, 42, i.burnt ? "TGO" : "TBRN", "L");
                S.Read(12, 49, O2Fmt.Ms(i.tg), "V");
                string[] vx = { "VGX", "VGY", "VGZ" };
                for (int k = 0; k < 3; k++)
                {
                    S.Seg(13 + k, 3, vx[k], "L"); S.Read(13 + k, 8, O2Fmt.Sv(i.gb[k], 5, 1), "V");
                }
                S.Seg(13, 42, "HA", "L"); S.Seg(13, 49, "TGT", "L"); S.Read(13, 53, O2Fmt.F(i.raT, 5, 1), "V");
                S.Seg(13, 59, "CUR", "L"); S.Read(13, 63, O2Fmt.F(i.raC, 5, 1), "V");
                S.Seg(13, 69, "km", "L");
                S.Seg(14, 42, "HP", "L"); S.Seg(14, 49, "TGT", "L"); S.Read(14, 53, O2Fmt.F(i.rpT, 5, 1), "V");
                S.Seg(14, 59, "CUR", "L"); S.Read(14, 63, O2Fmt.F(i.rpC, 5, 1), "V");
                S.Seg(14, 69, "km", "L");
                // The bar is {tot, tot - gt} with the second clamped to [0, tot]. Example: tot
                // 100, gt 30 gives {100, 70}; gt 120 gives {100, 0}. Totals under 0.05 give null.
                dvBar = tt < 0.05 ? null : new double[] { tt, Math.Max(0, Math.Min(tt, tt - i.gt)) };
            }
            else dvBar = null;

            if (i.rct)
            {
                S.Seg(16, 1, "RCS    TRIM", "L");
                S.Seg(16, 18, "X", "L"); S.Read(16, 20, O2Fmt.Sg(i.rb[0], 5, 2), "V");
                S.Seg(16, 26, "Y", "L"); S.Read(16, 28, O2Fmt.Sg(i.rb[1], 5, 2), "V");
                S.Seg(16, 34, "Z", "L"); S.Read(16, 36, O2Fmt.Sg(i.rb[2], 5, 2), "V");
            }
            // When the RCS trim row occupies row 16, the action row and messages shift down one
            // row.
            int r = i.rct ? 17 : 16;
            S.Act("unld", r, 0, "UNLD", sel && !ro);
            S.Act("arm", r, 8, "ARM", sel && !ro && tt > 0.01);
            // SetLastCls recolours the segment just painted by the ARM action, so an armed burn
            // shows ARM inverted.
            if (i.armed) { if (sel) S.SetLastCls("S"); }
            S.Act("exec", r, 15, "EXEC", sel && !ro && i.armed);
            S.Act("brn", r, 23, "BRN PLN", true);
            S.Act("tree", r, 34, "FPLN TREE", true);
            S.Seg(r + 1, 1, "MSG", "L");
            // Messages start one row below the actions. msgCls must be at least as long as msgTxt,
            // or indexing throws and the host returns its error string.
            for (int k = 0; k < i.msgTxt.Length; k++) S.Read(r + 1 + k, 8, i.msgTxt[k], i.msgCls[k]);
            return S;
        }
    }

    /// <summary>The kOS call.</summary>
    public class O2MnvrHost
    {
        /// <summary>
        /// Count of successful builds; failed calls are not counted.
        /// </summary>
        public int N;
        public string Error = "";
        /// <summary>
        /// Total milliseconds spent in successful builds, used by Ms for the average.
        /// </summary>
        double ms;

        /// <summary>
        /// Returns a lexicon with "page" (the serialised O2Page) and "dv" (an empty list when Build
        /// gave no bar). On any exception it records the type and message in Error and returns a
        /// StringValue instead.
        /// </summary>
        public Structure Build(Lexicon l)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                O2MnvrIn i = O2MnvrIn.FromKos(l);
                double[] dvBar;
                O2Page s = O2Mnvr.Build(i, out dvBar);
                var r = new Lexicon();
                r[new StringValue("page")] = s.ToKos();
                var bar = new ListValue();
                if (dvBar != null)
                {
                    bar.Add(ScalarValue.Create(dvBar[0]));
                    bar.Add(ScalarValue.Create(dvBar[1]));
                }
                r[new StringValue("dv")] = bar;
                N++;
                ms += sw.Elapsed.TotalMilliseconds;
                return r;
            }
            catch (Exception e) { Error = e.GetType().Name + ": " + e.Message; return new StringValue("error " + Error); }
        }

        /// <summary>
        /// Average per successful call to four decimals, or "-" before any success so no division
        /// by zero occurs.
        /// </summary>
        public string Ms()
        { return N != 0 ? (ms / N).ToString("F4") + " ms/call over " + N : "-"; }
    }
}
