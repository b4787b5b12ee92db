/*
 * Runs one solver request held in a KLex record. The constructor fixes the scan worker count. Run
 * builds the constants, globals and solver from the "c" and "g" sub-records, dispatches on kind,
 * and stores the outputs, a dump of the globals and the timing in res. res, probes and ms are set
 * only once Run finishes, and an unknown kind throws before res is assigned.
 */
using System;
using System.Diagnostics;

namespace TelviRia
{
    /// <summary>One solver job: rebuild the solver state from the request, run the burn
    /// solve (or the refinement arc), and hand the globals back.</summary>
    public class DpJob
    {
        public KLex inp;
        public string kind;   // "solve" or "arc"
        public KLex res;
        public long probes;
        public Func<double, double> pres;
        public int threads = 1;        // scan workers
        public string err = "";
        public double ms = -1;

        public DpJob(KLex i, string k, Func<double, double> altPres)
        {
            inp = i; kind = k; pres = altPres;
            // An explicit positive count is capped at 8; otherwise one core is left free, with a
            // cap of 4 and a floor of 1. For example, 12 requested gives 8, unset on 4 cores gives
            // 3, and unset on 1 core gives 1.
            int raw = inp.Has("threads") ? inp.I("threads") : 0;
            threads = raw > 0 ? Math.Min(8, raw)
                : Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1));
        }

        /// <summary>Pure compute: build the solver, run the solve (or a refinement arc),
        /// and record timing.</summary>
        public void Run()
        {
            Stopwatch sw = Stopwatch.StartNew();
            DpC c = new DpC(inp.L("c")); c.AltPres = pres;
            DpG g = new DpG(inp.L("g"));
            DpSolver sv = new DpSolver(c, g); sv.Threads = threads;
            KLex o = new KLex();
            if (kind == "solve")
            {
                DpEl el = new DpEl(inp.L("el"));
                // The ephemeris starts from the elements' epoch state, and StateAt propagates with
                // it when J2 is on.
                el.eph = new DpEph(sv.E, el.r0, el.v0);
                KLex r = sv.SolveBurn(el, inp.D("aimLat"), inp.D("aimLng"), inp.D("tSeed"),
                                      inp.D("thrLat"), inp.D("thrLng"));
                o["ok"] = r != null;
                o["out"] = r == null ? new KLex() : (object)r;
                o["rows"] = sv.Rows;
                o["wr"] = sv.Wr;
                o["ev"] = sv.Ev;
                o["tmin"] = sv.tMinOut;
                o["tmax"] = sv.tMaxOut;
                o["period"] = sv.periodOut;
            }
            else if (kind == "arc")
            {
                double arc = sv.ArcAt(inp.V("rei"), inp.V("vei"), inp.D("tRot"), inp.D("bank"),
                                      inp.D("aimLat"), inp.D("aimLng"));
                o["arc"] = arc;
            }
            else throw new ArgumentException("unknown job " + kind);

            KLex g2 = DpFill.Dump(g);
            // A missing or numeric DP_LAST is reported as 0; any other value, such as the record
            // of the last evaluation, passes through unchanged.
            if (g2["DP_LAST"] == null || g2["DP_LAST"] is int || g2["DP_LAST"] is double) g2["DP_LAST"] = 0;
            o["g"] = g2;
            probes = sv.Probes;
            sw.Stop();
            ms = sw.Elapsed.TotalMilliseconds;
            o["ms"] = ms; o["threads"] = threads;
            res = o;
        }
    }
}
