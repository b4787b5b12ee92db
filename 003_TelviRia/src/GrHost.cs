using System;
using System.Diagnostics;
using kOS.Safe.Encapsulation;
using kOS.Safe.Execution;

namespace TelviRia
{
    /// <summary>
    /// kOS-facade wrapper around the RTLS glide helper (GrtlsGuid). GRSETUP takes LIST(CE) once;
    /// each GRNZ / GRFCS / GRAFN call loads a FRESH GrtlsGuid for its mode from the cache, runs it
    /// on the mode's input list (GrIn) and commits the marked globals back iff nothing threw and
    /// the result is finite. Faults return "error ..." and set GRERROR; GRN counts valid calls,
    /// GRMS is the mean wall ms per call.
    /// </summary>
    public class GrHost
    {
        ICpu cpu;
        Func<bool> fail;
        GrCache cache = new GrCache();
        double ce = double.NaN;
        public int N;
        double msSum;
        public string Error = "";
        public GrHost(ICpu c, Func<bool> f) { cpu = c; fail = f; }

        /// <summary>
        /// Error is never cleared here, so GRERROR keeps the last fault even after later good calls.
        /// </summary>
        string Err(Exception ex) { Error = ex.GetType().Name + ": " + ex.Message; return "error " + Error; }

        public StringValue Setup(ListValue l)
        {
            try { ce = GrtlsGuid.Num(l[0]); return new StringValue(""); }
            catch (Exception ex) { return new StringValue(Err(ex)); }
        }

        static string Name(int mode) { return mode == GrIn.MODE_FCS ? "GRFCS" : mode == GrIn.MODE_AFN ? "GRAFN" : "GRNZ"; }

        public Structure Step(int mode, ListValue l)
        {
            try
            {
                if (fail != null && fail()) throw new InvalidOperationException("the VM's failure test");
                long t0 = Stopwatch.GetTimestamp();
                int n = mode == GrIn.MODE_FCS ? GrIn.N : mode == GrIn.MODE_AFN ? GrIn.AFN_N : GrIn.NZ_N;
                if (l.Count != n) throw new ArgumentException(Name(mode) + " input list has " + l.Count + " items, not " + n);
                // ce starts as NaN, so any call before a successful GRSETUP fails here.
                if (double.IsNaN(ce)) throw new InvalidOperationException("GRSETUP not called");
                var d = new double[n];
                for (int k = 0; k < n; k++) d[k] = GrtlsGuid.Num(l[k]);
                var env = new GrLiveEnv(cpu);
                var g = new GrtlsGuid(); g.CE = ce;
                g.Load(env, cache, mode);
                double r = g.Run(mode, d);
                if (double.IsNaN(r) || double.IsInfinity(r)) throw new ArithmeticException("non-finite " + Name(mode) + " result");
                g.Commit(env);
                N++;
                msSum += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                return ScalarValue.Create(r);
            }
            catch (Exception ex) { return new StringValue(Err(ex)); }
        }

        /// <summary>
        /// "-" before the first completed call; 12.5 ms over 5 calls gives "2.500".
        /// </summary>
        public string Ms() { return N > 0 ? (msSum / N).ToString("0.000") : "-"; }
    }
}
