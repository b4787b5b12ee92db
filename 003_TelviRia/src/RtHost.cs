/*
 * Runs two native models for kOS scripts, and both follow the same path. Each entry point first
 * asks the injected fail delegate whether to fail, then checks the kOS list argument and converts
 * it into doubles, vectors and booleans. It times only the model call with a Stopwatch and turns
 * the numbers back into a kOS list. Any exception raised along the way is caught in the same
 * method, stored as type name and message in Error, and returned to the script as a string
 * beginning with "error " instead of a list. Only successful runs add to N and the time sum, so Ms
 * averages successful runs alone.
 */
using System;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using kOS.Safe.Execution;

namespace TelviRia
{
    // The two native models behind the coprocessor suffixes: RTPPD runs the
    // ascent predictor, RTM2 the mode-2 pass. A thrown error turns each into
    // "error <message>" and is kept in Error; every run counts in N and in
    // the mean time Ms.
    public class RtHost
    {
        // the length of the RTM2 input list
        public const int M2N = 26;

        /// <summary>
        /// Asked at the start of every run; when it returns true the run fails with VMSOCKFAIL
        /// before any input is read. A null delegate means the check is skipped.
        /// </summary>
        private readonly Func<bool> fail;
        public int N;
        /// <summary>
        /// Total milliseconds of successful model calls, paired with N so Ms can divide.
        /// </summary>
        double msSum;
        /// <summary>
        /// Holds the last failure as type name and message; each failure overwrites it and a
        /// successful run leaves it unchanged, so it can outlive the error it describes.
        /// </summary>
        public string Error = "";

        public RtHost(Func<bool> f) { fail = f; }

        static double Num(Structure s)
        {
            // Accepts only kOS scalars; anything else, null included, throws and ends the run
            // through the caller's catch.
            ScalarValue v = s as ScalarValue;
            if (v == null)
                throw new ArgumentException("not a number: " + (s == null ? "null" : s.GetType().Name));
            return v.GetDoubleValue();
        }

        // RTPPD: the 16 RtlsPpd inputs -> the three RtlsPpd.Predict results
        public Structure Ppd(ListValue l)
        {
            try
            {
                if (fail != null && fail()) throw new InvalidOperationException("VMSOCKFAIL");
                // The list must hold exactly 16 items, one for each input slot read by
                // RtlsPpd.Predict.
                if (l.Count != 16)
                    throw new ArgumentException("RTPPD input list has " + l.Count + " items, not " + 16);
                var op = new double[16];
                for (int i = 0; i < 16; ++i)
                {
                    op[i] = Num(l[i]);
                    // Non-finite inputs are refused here, before Predict sees them.
                    if (double.IsNaN(op[i]) || double.IsInfinity(op[i]))
                        throw new ArgumentException("RTPPD input " + i + " is not finite");
                }
                // The timing covers Predict alone, not the conversion before or after it.
                var sw = Stopwatch.StartNew();
                var r = RtlsPpd.Predict(op);
                sw.Stop();
                // Results are checked before N and the time sum are touched, so a NaN result
                // counts as a failure, not as a run.
                for (int i = 0; i < r.Length; ++i)
                    if (double.IsNaN(r[i]) || double.IsInfinity(r[i]))
                        throw new ArithmeticException("RTPPD result " + i + " is not finite");
                ++N;
                msSum += sw.Elapsed.TotalMilliseconds;
                ListValue outl = new ListValue();
                for (int i = 0; i < r.Length; ++i)
                    outl.Add(ScalarValue.Create(r[i]));
                return outl;
            }
            catch (Exception e)
            {
                // The return is then a StringValue such as "error ArgumentException: RTPPD input
                // list has 15 items, not 16", so a script tells success from failure by the type
                // of the result.
                Error = e.GetType().Name + ": " + e.Message;
                return new StringValue("error " + Error);
            }
        }

        static bool Bool(Structure s)
        {
            BooleanValue v = s as BooleanValue;
            if (v == null)
                throw new ArgumentException("not a boolean: " + (s == null ? "null" : s.GetType().Name));
            return v.Value;
        }

        // every number returned must be finite
        static double Fin(double x, string what)
        {
            if (double.IsNaN(x) || double.IsInfinity(x))
                throw new ArithmeticException(what + " is not finite");
        
            return x;
        }

        // RTM2: the 26 inputs of CntM2.Pass -> e2 th2 law_k wrote law_x law_d
        // law_rel ret, the three law values 0 when nothing was written
        public Structure M2(ListValue l, Func<Structure, Vector3d> vin)
        {
            try
            {
                if (fail != null && fail()) throw new InvalidOperationException("VMSOCKFAIL");
                if (l.Count != M2N)
                    throw new ArgumentException("RTM2 input list has " + l.Count + " items, not " + M2N);
                CntM2In i = new CntM2In();
                // Slots 0 to 4 go through the vin converter passed in by the caller, which decides
                // how a kOS value becomes a Vector3d.
                i.rr = vin(l[0]);
                i.vv = vin(l[1]);
                i.ix = vin(l[2]);
                i.iy = vin(l[3]);
                i.iz = vin(l[4]);
                i.acc = Num(l[5]);
                i.abo = Num(l[6]);
                i.law_x = Num(l[7]);
                // Slot 8 is a nested list of any length, even empty, and each element is converted
                // with vin.
                ListValue eps = l[8] as ListValue;
                if (eps == null)
                    throw new ArgumentException("RTM2: eps is not a list");
                i.eps = new Vector3d[eps.Count];
                for (int j = 0; j < eps.Count; ++j)
                    i.eps[j] = vin(eps[j]);
                i.MU = Num(l[9]);
                i.R = Num(l[10]);
                i.THETA_MODE2 = Num(l[11]);
                i.CANT = Num(l[12]);
                i.M2_FLAT = Bool(l[13]);
                i.M2_EGATE = Num(l[14]);
                i.M2_EFIX = Num(l[15]);
                i.M2_HCAP = Num(l[16]);
                i.M2_EMIN = Num(l[17]);
                i.M2_HT = Num(l[18]);
                i.M2_HDMIN = Num(l[19]);
                i.M2_KH = Num(l[20]);
                i.M2_K = Num(l[21]);
                i.LAW = Bool(l[22]);
                i.LAW_VIPK = Num(l[23]);
                ListValue kg = l[24] as ListValue;
                // Slot 24 must be a nested list of exactly seven scalars.
                if (kg == null || kg.Count != 7)
                    throw new ArgumentException("RTM2: LAW_K is not a list of 7");
                i.LAW_K = new double[7];
                for (int j = 0; j < 7; ++j)
                    i.LAW_K[j] = Num(kg[j]);
                i.LAW_HO = Num(l[25]);
                var sw = Stopwatch.StartNew();
                CntM2Out r = CntM2.Pass(i);
                sw.Stop();
                ListValue outl = new ListValue();
                // Fin checks each number while the list is built, so a non-finite value throws
                // partway and the partial list is dropped.
                outl.Add(ScalarValue.Create(Fin(r.e2, "e2")));
                outl.Add(ScalarValue.Create(Fin(r.th2, "th2")));
                outl.Add(ScalarValue.Create((int)r.law_k));
                outl.Add(r.wrote ? BooleanValue.True : BooleanValue.False);
                // The output always has eight entries: e2, th2, law_k, wrote, three law values and
                // ret. When wrote is false the three law slots hold zeros, so positions stay fixed
                // for the script.
                if (r.wrote)
                {
                    outl.Add(ScalarValue.Create(Fin(r.law_x, "law_x")));
                    outl.Add(ScalarValue.Create(Fin(r.law_d, "law_d")));
                    outl.Add(ScalarValue.Create(Fin(r.law_rel, "law_rel")));
                }
                else
                {
                    outl.Add(ScalarValue.Create(0));
                    outl.Add(ScalarValue.Create(0));
                    outl.Add(ScalarValue.Create(0));
                }
                outl.Add(r.ret ? BooleanValue.True : BooleanValue.False);
                // Counted only after the whole output list is built.
                ++N;
                msSum += sw.Elapsed.TotalMilliseconds;
                return outl;
            }
            catch (Exception e)
            {
                Error = e.GetType().Name + ": " + e.Message;
                return new StringValue("error " + Error);
            }
        }

        /// <summary>
        /// Mean time per successful run in milliseconds, formatted with the round-trip "R"
        /// specifier. It returns "0" before any run, which also avoids dividing by zero.
        /// </summary>
        public string Ms() { return N > 0 ? (msSum / N).ToString("R") : "0"; }
    }
}
