/*
 * Copies one kOS lexicon from the flight script into typed public fields, with FromKos building a
 * fresh object on each call. Small readers fetch each key as text, a number, a flag, a number
 * list, a rounded integer list or a string list. They cast directly, so one value of the wrong
 * type makes the whole transfer fail. Only guidShow may be absent; it then falls back to guidSel.
 * attErr arrives as a number and is turned into NaN when the script sends a very large negative
 * value.
 */
using System;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    // Everything the flight script hands the maneuver screen, in one
    // lexicon transfer.
    public class O2MnvrIn
    {
        public bool ld;
        public bool ro;
        public bool post;
        public bool sh;
        public bool p4;
        public bool p8;
        public double met, now, tigMet, tig;
        public double[] dv = new double[3];
        public double tot;
        public double omsSel, guidSel;
        public double guidShow; // the GUIDE row as shown; guidSel when not sent
        public bool omsOn;
        public int[] omsDim = new int[0];
        public int[] gdim = new int[0];
        public string[] gwhy = { "", "", "" };
        public string burnTxt = "";
        public string[] srcNames = new string[0];
        public double massT;
        public string typ = "";
        public bool p8Ok;
        public double p8Aimt, p8Miss;
        public double tvr;
        public bool dapOn;
        public double attErr = double.NaN;   // NaN when not available
        public double c1, c2;
        public double ht, tht;
        public bool p4NoSol;
        public string aiNext = "";
        public bool p8NoSol;
        public string p8Why = "";
        public double p8NRes, p8MissP;
        public double gt, tg;
        public bool burnt;
        public double[] gb = new double[3];
        public double[] rb = new double[3];
        public bool gdl;
        public double raT, rpT, raC, rpC;
        public bool rct;
        public bool armed;
        public string[] msgTxt = new string[0];
        public string[] msgCls = new string[0];

        /// <summary>
        /// Uses the structure's own ToString, so a number or flag sent under a text key is still
        /// accepted as text.
        /// </summary>
        static string S(Lexicon l, string k) => l[new StringValue(k)].ToString();
        static double D(Lexicon l, string k) => ((ScalarValue)l[new StringValue(k)]).GetDoubleValue();
        static bool B(Lexicon l, string k)
        {
            Structure v = l[new StringValue(k)];
            // A boolean passes straight through; anything else must be a scalar, so 1 gives true,
            // 0 gives false and 0.5 also gives true.
            if (v is BooleanValue bv) return bv.Value;
            return ((ScalarValue)v).GetDoubleValue() != 0;   // typed 0/1
        }
        static double[] DL(Lexicon l, string k)
        {
            // The array length follows the list, so dv, gb and rb can come back shorter or longer
            // than their three-element defaults.
            var lv = (ListValue)l[new StringValue(k)];
            var o = new double[lv.Count];
            // Each element must be a scalar, or the cast throws and the transfer fails.
            for (int i = 0; i < o.Length; i++) o[i] = ((ScalarValue)lv[i]).GetDoubleValue();
            return o;
        }
        static int[] IL(Lexicon l, string k)
        {
            double[] d = DL(l, k);
            var o = new int[d.Length];
            // Math.Round rounds halves to even, so 2.6 gives 3 but 2.5 gives 2 and 3.5 gives 4.
            for (int i = 0; i < o.Length; i++) o[i] = (int)Math.Round(d[i]);
            return o;
        }
        static string[] SL(Lexicon l, string k)
        {
            var lv = (ListValue)l[new StringValue(k)];
            var o = new string[lv.Count];
            for (int i = 0; i < o.Length; i++) o[i] = lv[i].ToString();
            return o;
        }

        public static O2MnvrIn FromKos(Lexicon l)
        {
            // A new instance per transfer, so no field carries over from an earlier lexicon.
            var r = new O2MnvrIn();
            r.ld = B(l, "ld"); r.ro = B(l, "ro"); r.post = B(l, "post"); r.sh = B(l, "sh");
            r.p4 = B(l, "p4"); r.p8 = B(l, "p8");
            r.met = D(l, "met"); r.now = D(l, "now"); r.tigMet = D(l, "tigMet"); r.tig = D(l, "tig");
            r.dv = DL(l, "dv"); r.tot = D(l, "tot");
            r.omsSel = D(l, "omsSel"); r.guidSel = D(l, "guidSel");
            // This is the only key checked with ContainsKey before reading; every other key is
            // read without a check.
            r.guidShow = l.ContainsKey(new StringValue("guidShow")) ? D(l, "guidShow") : r.guidSel;
            r.omsOn = B(l, "omsOn"); r.omsDim = IL(l, "omsDim"); r.gdim = IL(l, "gdim");
            r.gwhy = SL(l, "gwhy"); r.burnTxt = S(l, "burnTxt"); r.srcNames = SL(l, "srcNames");
            r.massT = D(l, "massT"); r.typ = S(l, "typ");
            r.p8Ok = B(l, "p8Ok"); r.p8Aimt = D(l, "p8Aimt"); r.p8Miss = D(l, "p8Miss"); r.tvr = D(l, "tvr");
            r.dapOn = B(l, "dapOn"); r.attErr = D(l, "attErr");
            // The threshold is strict: -1e99 becomes NaN, while -1e98 itself stays a number.
            if (r.attErr < -1e98) r.attErr = double.NaN;
            r.c1 = D(l, "c1"); r.c2 = D(l, "c2"); r.ht = D(l, "ht"); r.tht = D(l, "tht");
            r.p4NoSol = B(l, "p4NoSol"); r.aiNext = S(l, "aiNext");
            r.p8NoSol = B(l, "p8NoSol"); r.p8Why = S(l, "p8Why"); r.p8NRes = D(l, "p8NRes"); r.p8MissP = D(l, "p8MissP");
            r.gt = D(l, "gt"); r.tg = D(l, "tg"); r.burnt = B(l, "burnt");
            r.gdl = B(l, "gdl"); r.gb = DL(l, "gb"); r.raT = D(l, "raT"); r.rpT = D(l, "rpT");
            r.raC = D(l, "raC"); r.rpC = D(l, "rpC"); r.rct = B(l, "rct"); r.rb = DL(l, "rb");
            r.armed = B(l, "armed"); r.msgTxt = SL(l, "msgTxt"); r.msgCls = SL(l, "msgCls");
            return r;
        }
    }
}
