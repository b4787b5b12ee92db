/*
 * Paints the orbit and pointing status page and exposes it to kOS. O2OrbitIn.FromKos reads every
 * input from a kOS lexicon through small typed readers and rejects inconsistent vector lengths.
 * O2Orbit.Build turns those inputs into O2Page segments and fields. Nearly every interactive
 * control is gated on the single dp flag. O2OrbitHost wraps both steps, returning either a lexicon
 * holding the page or an "error ..." string, and tracks average build time over successful calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace TelviRia
{
    /// <summary>O2 orbit/PTG status page. The crew reads from here.</summary>
    public static class O2Orbit
    {
        /// <summary>
        /// Makes one (column, label) pair for O2Page.Choice.
        /// </summary>
        static KeyValuePair<int, string> It(int c, string w) { return new KeyValuePair<int, string>(c, w); }

        public static O2Page Build(O2OrbitIn i)
        {
            var S = new O2Page();
            S.Seg(0, 1, "2011/", "L");
            S.Seg(0, 18, "ORBIT / PTG", "L");
            S.Read(0, 64, O2Fmt.Met(i.met), "V");

            S.Seg(2, 1, "ORBIT  HA", "L");
            S.Read(2, 12, O2Fmt.F(i.raKm, 5, 1), "V");
            S.Seg(2, 18, "km  HP", "L");
            S.Read(2, 25, O2Fmt.F(i.rpKm, 5, 1), "V");
            S.Seg(2, 31, "km  INC", "L");
            S.Read(2, 39, O2Fmt.F(i.inc, 5, 1), "V");
            S.Seg(2, 45, "deg", "L");

            S.Seg(3, 8, "H", "L");
            S.Read(3, 12, O2Fmt.F(i.altKm, 5, 1), "V");
            S.Seg(3, 18, "km  V", "L");
            S.Read(3, 25, O2Fmt.F(i.spd, 5, 0), "V");
            S.Seg(3, 31, "m/s", "L");

            S.Seg(4, 8, "PER", "L");
            S.Read(4, 12, O2Fmt.Ms(i.per), "V");
            S.Seg(4, 22, "TTA", "L");
            // PadLeft(5) right-aligns shorter time strings in a five-cell slot.
            S.Read(4, 26, O2Fmt.Ms(i.etaA).PadLeft(5), "V");
            S.Seg(4, 36, "TTP", "L");
            S.Read(4, 40, O2Fmt.Ms(i.etaP).PadLeft(5), "V");

            // dp enables every keyable control on this page except BRN PLN, which is always on.
            bool now = i.dp;
            S.Seg(6, 1, "HOLD", "L");
            S.Choice("hold", i.hold, 6, new[] { It(8, "INRTL"), It(16, "LVLH"), It(24, "TRACK"), It(32, "FREE") }, now, null, null);
            S.Seg(7, 1, "TRACK  BODY", "L");
            // The tax and ttg indices are used directly. An index outside the word list throws,
            // and the host then returns its error string.
            S.DropDown("tax", 7, 13, i.taxWords[i.tax], i.taxWords, now);
            S.Seg(7, 18, "TO", "L");
            S.DropDown("ttg", 7, 22, i.ttgWords[i.ttg], i.ttgWords, now);
            S.Seg(7, 30, "OMICRON", "L");
            S.Num("tom", "N", 7, 38, O2Fmt.F(i.tom, 5, 1), now);

            S.Seg(9, 14, "CUR       MNVR      TGT       ERR", "L");
            string[] r = { "ROLL", "PITCH", "YAW" };
            string[] fld = { "tr", "tp", "ty" };
            double[] tgt = { i.tr, i.tp, i.ty };
            for (int k = 0; k < 3; k++)
            {
                S.Seg(10 + k, 1, r[k], "L");
                S.Read(10 + k, 12, O2Fmt.F(i.at[k], 5, 1), "V");
                S.Num(fld[k], "N", 10 + k, 22, O2Fmt.F(tgt[k], 5, 1), now);
                // FromKos guarantees tg is empty or length 3 with ec also length 3, so indexing ec
                // here is in range.
                if (i.tg.Length == 3)
                {
                    S.Read(10 + k, 32, O2Fmt.F(i.tg[k], 5, 1), "V");
                    S.Read(10 + k, 42, O2Fmt.F(i.ec[k], 6, 2), "V");
                }
                else
                {
                    S.Read(10 + k, 32, "  ---", "D");
                    S.Read(10 + k, 42, "   ---", "D");
                }
            }

            S.Seg(13, 1, "RATE", "L");
            S.Read(13, 12, O2Fmt.F(i.rate, 5, 2), "V");
            S.Seg(13, 18, "deg/s", "L");
            S.Seg(13, 28, "DAP", "L");
            if (now)
            {
                S.Read(13, 32, i.dapAct, "V");
                S.Seg(13, 44, "ERR", "L");
                S.Read(13, 48, O2Fmt.F(i.dapEa, 5, 2), "V");
                S.Seg(13, 54, "deg", "L");
                if (i.jets) S.Read(13, 60, "JETS", "V");
            }
            else S.Read(13, 32, i.seqOn ? "BURN: KOS STEERING" : "N/A: NO TELVIRIA FLY-BY-WIRE", "Y");

            S.Seg(14, 1, "DAP", "L");
            S.Choice("dmode", i.dmode, 14, new[] { It(8, "AUTO"), It(16, "CSS") }, now, null, null);
            S.Seg(14, 25, "DB", "L");
            S.Num("ddb", "N", 14, 28, O2Fmt.F(i.ddb, 5, 2), now);
            S.Seg(14, 34, "deg", "L");
            S.Seg(14, 39, "RATE", "L");
            S.Num("drate", "N", 14, 44, O2Fmt.F(i.drate, 4, 2), now);
            S.Seg(14, 49, "deg/s", "L");

            S.Act("omnvr", 17, 8, "MNVR", now);
            S.Act("ostop", 17, 16, "STOP", now);
            S.Act("brn", 17, 24, "BRN PLN", true);
            S.Seg(18, 1, "MSG", "L");
            // msgCls must cover every msgTxt entry; FromKos does not check this.
            for (int k = 0; k < i.msgTxt.Length; k++) S.Read(18 + k, 8, i.msgTxt[k], i.msgCls[k]);
            return S;
        }
    }

    /// <summary>The page inputs, read off kOS.</summary>
    public class O2OrbitIn
    {
        public double met, raKm, rpKm, inc, per, altKm, spd, etaA, etaP;
        public bool dp;
        public int hold, tax, ttg, dmode;
        public double tom, tr, tp, ty, ddb, drate, rate, dapEa;
        /// <summary>
        /// Arrays default to empty, and at to length 3, so a fresh instance is usable even before
        /// FromKos fills it.
        /// </summary>
        public string[] taxWords = new string[0], ttgWords = new string[0];
        public double[] at = new double[3];
        public double[] tg = new double[0], ec = new double[0];
        public string dapAct = "";
        public bool jets, seqOn;
        public string[] msgTxt = new string[0], msgCls = new string[0];

        /// <summary>
        /// Each value must be present with the expected kOS type; a wrong type fails its cast and
        /// throws. Indices arrive as scalars and are rounded to int, e.g. 2.6 becomes 3.
        /// </summary>
        public static O2OrbitIn FromKos(Lexicon l)
        {
            var i = new O2OrbitIn();
            i.met = D(l, "met");
            i.raKm = D(l, "raKm");
            i.rpKm = D(l, "rpKm");
            i.inc = D(l, "inc");
            i.per = D(l, "per");
            i.altKm = D(l, "altKm");
            i.spd = D(l, "spd");
            i.etaA = D(l, "etaA");
            i.etaP = D(l, "etaP");
            i.dp = B(l, "dp");
            i.hold = (int)Math.Round(D(l, "hold"));
            i.tax = (int)Math.Round(D(l, "tax"));
            i.ttg = (int)Math.Round(D(l, "ttg"));
            i.dmode = (int)Math.Round(D(l, "dmode"));
            i.taxWords = SL(l, "taxWords");
            i.ttgWords = SL(l, "ttgWords");
            i.tom = D(l, "tom");
            i.tr = D(l, "tr");
            i.tp = D(l, "tp");
            i.ty = D(l, "ty");
            i.ddb = D(l, "ddb");
            i.drate = D(l, "drate");
            i.at = DL(l, "at");
            i.tg = DL(l, "tg");
            i.ec = DL(l, "ec");
            i.rate = D(l, "rate");
            i.dapAct = S(l, "dapAct");
            i.dapEa = D(l, "dapEa");
            i.jets = B(l, "jets");
            i.seqOn = B(l, "seqOn");
            i.msgTxt = SL(l, "msgTxt");
            i.msgCls = SL(l, "msgCls");
            // The attitude vector must have exactly 3 elements. The target vector may be empty (no
            // target) or have 3 elements, in which case the error vector must also have 3.
            if (i.at.Length != 3 || (i.tg.Length != 0 && (i.tg.Length != 3 || i.ec.Length != 3)))
                throw new Exception("bad vector lengths");
            return i;
        }

        /// <summary>
        /// Any kOS structure is accepted and read through ToString.
        /// </summary>
        static string S(Lexicon l, string k) { return l[new StringValue(k)].ToString(); }

        static double D(Lexicon l, string k) { return ((ScalarValue)l[new StringValue(k)]).GetDoubleValue(); }

        /// <summary>
        /// Accepts either a kOS boolean or a scalar, where any nonzero value counts as true: 0
        /// gives false, 1 or -2 gives true.
        /// </summary>
        static bool B(Lexicon l, string k)
        {
            Structure s = l[new StringValue(k)];
            var bv = s as BooleanValue;
            if (bv != null) return bv.Value;
            return ((ScalarValue)s).GetDoubleValue() != 0;
        }

        /// <summary>
        /// Each list element is cast to a scalar, so a non-numeric element throws.
        /// </summary>
        static double[] DL(Lexicon l, string k)
        {
            ListValue lv = (ListValue)l[new StringValue(k)];
            double[] r = new double[lv.Count];
            for (int i = 0; i < r.Length; i++) r[i] = ((ScalarValue)lv[i]).GetDoubleValue();
            return r;
        }

        /// <summary>
        /// Each list element is converted with ToString, so mixed types are accepted.
        /// </summary>
        static string[] SL(Lexicon l, string k)
        {
            ListValue lv = (ListValue)l[new StringValue(k)];
            string[] r = new string[lv.Count];
            for (int i = 0; i < r.Length; i++) r[i] = lv[i].ToString();
            return r;
        }
    }

    /// <summary>The kOS call.</summary>
    public class O2OrbitHost
    {
        public int N;
        public string Error = "";
        double ms;

        /// <summary>
        /// Runs the FromKos and Build steps; on any exception it stores the type and message in
        /// Error and returns a StringValue instead of a lexicon.
        /// </summary>
        public Structure Build(Lexicon l)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                O2Page s = O2Orbit.Build(O2OrbitIn.FromKos(l));
                var r = new Lexicon();
                r[new StringValue("page")] = s.ToKos();
                N++;
                ms += sw.Elapsed.TotalMilliseconds;
                return r;
            }
            catch (Exception e) { Error = e.GetType().Name + ": " + e.Message; return new StringValue("error " + Error); }
        }

        /// <summary>
        /// Average per successful call to four decimals, or "-" while N is zero.
        /// </summary>
        public string Ms()
        { return N != 0 ? (ms / N).ToString("F4") + " ms/call over " + N : "-"; }
    }
}
