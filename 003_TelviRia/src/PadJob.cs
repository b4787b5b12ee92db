/*
 * Turns the interpreter's input table into up to three compute stages, runs them on a worker queue
 * and packs the results back into KLex tables. The constructor builds the ETL and ARDL stage
 * objects only for keys present in the input. Run queues the ETL task and one ARDL task, and the
 * ARDL task, after the stage-1 predictor and the path, queues the per-lever runs, the rank runs
 * and BGL onto the same queue. ArdResult is built only after the queue is done and S.Finish has
 * run. Any exception inside Run ends up as text in err.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TelviRia
{
    // Pad alignment compute job: the ETL predictor, the ARDL hypothesis sweep and the BGL
    // stage, queued as tasks on a small worker pool; results come back as KLex tables.
    public class PadJob
    {
        // what the interpreter hands over: C (KLex), the vehicle, the run spec
        public KLex inp;
        public KLex etlRes, ardRes, bglRes;   // results (set by the job)
        // timing: total, then one line per stage
        public double msTotal, msEtl, msArd, msBgl;

        /// <summary>
        /// Built in the constructor from the "c" table and shared by every stage.
        /// </summary>
        PadC C;
        /// <summary>
        /// Null unless the input has an "etl" key; then no ETL task is queued.
        /// </summary>
        Etal E;
        /// <summary>
        /// Null unless the input has an "ard" key; all ARDL and BGL work, and ardRes, depend on it.
        /// </summary>
        ArdSrch S;
        /// <summary>
        /// Created only inside the queued BGL task, from the path points and the seed snapshot.
        /// </summary>
        Bgl G;
        public int threads = 2;
        /// <summary>
        /// Stays empty on success; Run sets it to the exception type and message on failure.
        /// </summary>
        public string err = "";

        // Stage 1 hand-off: the predictor's SEP state.
        double s1t, s1et;
        Vec3 s1r, s1v;
        int s1n;
        bool s1po;

        public PadJob(KLex input)
        {
            inp = input;
            int cores = Environment.ProcessorCount;
            // One core is left free, with between 1 and 4 workers: 8 cores give 4 and 2 cores give
            // 1. An input "threads" of at least 1 overrides this, truncated and capped at 16, so
            // 3.7 gives 3.
            threads = Math.Max(1, Math.Min(4, cores - 1));
            if (inp.Has("threads") && inp.D("threads") >= 1.0)
                threads = (int)Math.Min(16, inp.D("threads"));
            KLex cl = inp.L("c");
            // BGL is enabled only when ARDL is too, because the BGL stage is queued from inside
            // the ARDL task.
            C = new PadC(cl, inp.Has("etl"), inp.Has("ard"), inp.Has("bgl") && inp.Has("ard"));
            PadC.SetPeg(cl);
            if (inp.Has("etl")) E = new Etal(C, inp.L("etl"));
            if (inp.Has("ard")) S = Ard(inp.L("ard"));
        }

        /// <summary>
        /// Copies the "ard" table into a fresh search: the snapshot from "a", the target sites, the
        /// levers and the optional RTL line.
        /// </summary>
        ArdSrch Ard(KLex adk)
        {
            ArdSrch S = new ArdSrch(C);
            KLex a = adk.L("a");
            ArdSnap sn = new ArdSnap();
            sn.md = a.S("md"); sn.e = a.I("e"); sn.K = a.D("K"); sn.mc = a.D("mc"); sn.res = a.D("res");
            sn.iy = a.V("iy"); sn.f1 = a.L("m").D("f1"); sn.vex = a.L("m").D("vex"); sn.rs = a.V("rs");
            List<object> oo = a.A("o");
            // An "o" of exactly two numbers is kept; any other length leaves sn.o null.
            sn.o = oo.Count == 2 ? new double[] { KLex.Num(oo[0], "o"), KLex.Num(oo[1], "o") } : null;
            if (sn.md == "TAL") sn.tl = PadC.Site(a.L("tl"));
            if (a.Has("sh")) sn.sh = a.L("sh");
            if (a.Has("t"))                                              // the ETL seed
            {
                sn.t = a.D("t"); sn.r = a.V("r"); sn.v = a.V("v"); sn.et = a.D("et");
                List<object> st = a.A("steer");
                // The steer list must hold two Vec3 values and then a number, in that order, or
                // the casts throw.
                sn.lamc = (Vec3)st[0]; sn.lamdc = (Vec3)st[1]; sn.tlamc = KLex.Num(st[2], "steer");
            }
            S.sn = sn; S.seed = adk.L("seed");
            KLex tl = adk.L("tls");
            // tlsKeys keeps the table's key order beside the map, and Run walks it to queue one
            // rank run per site.
            foreach (string key in tl.Keys) { S.tlsKeys.Add(key); S.tls[key] = PadC.Site(tl.L(key)); }
            foreach (object item in adk.A("lv"))
            {
                KLex lk = (KLex)item;
                var lv = new ArdLv();
                lv.key = lk.S("key"); lv.dk = lk.S("dk"); lv.e = lk.I("e"); lv.md = lk.S("md");
                lv.site = lk.S("site"); lv.tb = lk.D("tb"); lv.vb = lk.D("vb"); lv.lat = lk.B("lat");
                lv.note = lk.S("note"); lv.nc = lk.I("nc"); lv.bv = lk.D("bv"); lv.nq = lk.I("nq");
                if (lv.md == "TAL") lv.tl = PadC.Site(lk.L("tl"));
                S.lv.Add(lv);
            }
            S.nrun = adk.I("nrun"); S.u0 = adk.I("u"); S.nref = adk.I("nref"); S.ok2 = adk.B("ok2");
            KLex r = adk.L("rtl");
            // Without an "mbo" key the RTL line is not read and rtlHas stays false.
            if (r.Has("mbo"))
            {
                S.rtlHas = true;
                S.rtlMbo = r.D("mbo");
                S.rtlLine = r.DA("line");
            }
            return S;
        }

        static List<object> VL(params object[] x) { return new List<object>(x); }

        /// <summary>
        /// Runs the stage-1 predictor to its SEP and overwrites the search seed with that state, so
        /// it must run before S.Path.
        /// </summary>
        void ArdStage1(KLex a)
        {
            if (!a.Has("p0")) return;                                    // certain arc: the seed is in c
            List<object> p0 = a.A("p0");
            KLex v = a.L("vh");
            S1Veh veh = new S1Veh();
            veh.mc = v.D("mc"); veh.sdry = v.D("sdry"); veh.ssmd = v.D("ssmd");
            veh.knom = v.D("knom"); veh.kabt = v.D("kabt"); veh.dpsi = v.D("dpsi");
            veh.south = v.B("south");
            bool po = false; double igc = -99.0;
            // With seven or more entries, the sixth and seventh give po and igc. Otherwise po
            // stays false and igc is -99.
            if (p0.Count > 6) { po = S1Pred.PoOf(p0[5]); igc = KLex.Num(p0[6], "p0"); }
            var pr = new S1Pred(C, KLex.Num(p0[0], "p0"), (Vec3)p0[1], (Vec3)p0[2],
                KLex.Num(p0[3], "p0"), KLex.Num(p0[4], "p0"), po, igc, -1.0, 2.0, veh);
            // Steps until Step reports done; no step cap is applied here.
            do { }
            while (!pr.Step());
            s1n = pr.n; s1po = po; pr.Sep(out s1t, out s1r, out s1v, out s1et);
            // The predictor's SEP state becomes the search seed, steering along the
            // horizontal part of the velocity.
            ArdSnap sn = S.sn;
            sn.t = s1t; sn.r = s1r; sn.v = s1v; sn.et = s1et;
            var rn = s1r.Normalized;
            // Removes the radial part of the velocity. With r along x and v = (1, 2, 0), v minus
            // 1·x is (0, 2, 0), so lamc is (0, 1, 0).
            sn.lamc = (s1v - Vec3.Dot(s1v, rn) * rn).Normalized;
            sn.lamdc = Vec3.Zero; sn.tlamc = s1t;
        }

        public void Run()
        {
            Stopwatch sw_total = Stopwatch.StartNew();
            try
            {
                var Q = new WorkQ();
                if (E != null) Q.Add(() => { Stopwatch sw = Stopwatch.StartNew(); E.Run(); etlRes = E.Result(); msEtl = sw.Elapsed.TotalMilliseconds; });
                if (S != null)
                {
                    // Stage 1 and the path run in one task; the per-lever runs, the rank
                    // runs and BGL are queued from there once the path exists.
                    bool bgl = inp.Has("bgl");
                    Q.Add(() =>
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        ArdStage1(inp.L("ard"));
                        S.Path();
                        if (S.nopath) return;                            // walled arc: an all-NaN result
                        S.K0s();
                        foreach (ArdLv lv in S.lv) S.runs.Add(new LvRun(S, lv));
                        // Lever runs are queued in the order S.Order gives, as indices into
                        // S.runs, which was filled in lever order just above.
                        foreach (int i in S.Order()) { LvRun r = S.runs[i]; Q.Add(() => r.Run()); }
                        // Rank runs need at least one target site and one path point. Each gets e
                        // = min(nrun, 2), so an nrun of 5 gives 2.
                        if (C.ARD_RANK_ON && S.tlsKeys.Count > 0 && S.pts.Count > 0)
                            foreach (string site in S.tlsKeys) { var r = new RkRun { site = site, e = Math.Min(S.nrun, 2) }; S.rk.Add(r); Q.Add(() => r.Run(S)); }
                        // BGL reads S.pts and S.sn, so it is queued only after the path has filled
                        // them.
                        if (bgl)
                            Q.Add(() => { Stopwatch swb = Stopwatch.StartNew(); G = new Bgl(C, S.pts, S.sn); G.Run();
                                bglRes = G.Result(); msBgl = swb.Elapsed.TotalMilliseconds; });
                        // Times only this task; the lever, rank and BGL runs it queued are not
                        // included.
                        msArd = sw.Elapsed.TotalMilliseconds;
                    });
                }
                Q.Run(threads);
                // A worker's failure is rethrown here, so the catch below turns it into err and
                // ardRes is never built.
                if (Q.Err != null) throw Q.Err;
                // Finish runs only after the queue is done, and the result table is read only
                // after that.
                if (S != null) { S.Finish(); ardRes = ArdResult(); }
            }
            catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
            // Set whether or not a stage failed.
            msTotal = sw_total.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Packs the search state into one table; the nested blocks only scope the locals. When
        /// stage 1 did not run, the sp values are the fields' defaults.
        /// </summary>
        KLex ArdResult()
        {
            KLex R = new KLex();
            R["sp"] = VL(new object[] { s1t, s1r, s1v, s1et });          // predictor SEP
            R["s1n"] = s1n;
            R["s1po"] = s1po;
            R["nopath"] = S.nopath;                                      // the walled arc: an all-NaN result
            List<object> pts = new List<object>();
            foreach (FtsPt p in S.pts)
            {
                KLex o = new KLex();
                o["t"] = p.t; o["r"] = p.r; o["v"] = p.v; o["et"] = p.et; o["om"] = p.om;
                o["steer"] = VL(new object[] { p.lamc, p.lamdc, p.tlamc });
                o["iy"] = p.iy;
                List<object> po = new List<object>();
                foreach (double x in p.o) po.Add((double)x);
                o["o"] = po;
                pts.Add(o);
            }
            R["pts"] = pts;
            {
                List<object> lvp = new List<object>();
                foreach (ArdLv lv in S.lv)
                {
                    KLex o = new KLex();
                    o["key"] = lv.key; o["tb"] = lv.tb; o["vb"] = lv.vb; o["lat"] = lv.lat;
                    o["note"] = lv.note; o["nc"] = lv.nc; o["bv"] = lv.bv; o["nq"] = lv.nq;
                    lvp.Add(o);
                }
                R["lv"] = lvp;
                {
                    List<object> evp = new List<object>();
                    foreach (ArdEv e in S.ev)
                    {
                        // Each event becomes a list tagged by its kind. Any kind other than L or
                        // RK is written as RKEND with only u.
                        if (e.kind == "L") evp.Add(VL(new object[] { "L", e.key, e.tb, e.vb, e.note, e.k0, e.npts, e.u }));
                        else if (e.kind == "RK") evp.Add(VL(new object[] { "RK", e.site, e.m, e.e, e.u }));
                        else evp.Add(VL(new object[] { "RKEND", e.u }));
                    }
                    R["ev"] = evp;
                    R["u"] = S.u;
                    R["nref"] = S.nref;
                    R["ok2"] = S.ok2;
                    R["rank"] = S.rank;
                    R["path_u"] = S.pathUnits;
                    {
                        KLex rk = new KLex();
                        // Each site maps to its rank result, the shared tRef and its e.
                        foreach (RkRun r in S.rk) rk[r.site] = VL(new object[] { r.m, S.tRef, r.e });
                        R["rk"] = rk;
                        {
                            KLex k0p = new KLex();
                            foreach (ArdLv lv in S.lv)
                                if (S.k0.ContainsKey(lv.key)) k0p[lv.key] = VL(new object[] { S.k0[lv.key], S.qk[lv.key] });
                            R["k0s"] = k0p;
                            {
                                List<object> dnp = new List<object>();
                                foreach (string s in S.dn) dnp.Add(s);
                                R["dn"] = dnp;
                                {
                                    KLex rt = new KLex();
                                    // Empty (both keys absent) when no RTL line was handed over.
                                    if (S.rtlHas) { rt["mbo"] = S.rtlMbo; List<object> d = new List<object>(); foreach (double x in S.rtlLine) d.Add(x); rt["line"] = d; }
                                    R["rtl"] = rt;
                                    return R;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
