/*
 * Finds, site by site, the abort time at which the abort's margin crosses from negative to
 * non-negative, then takes the earliest of those times and the nominal speed at it. Each Unit call
 * advances one step of a phase machine held in ph. "nom" integrates the nominal first stage once
 * and records speeds in vt and state copies in snap. "s1" integrates a first stage that aborts at
 * tf, and "fts" runs the abort job and reads its margin. The bracket state (bs, lo, hi, mlo, mhi,
 * dd, dir) carries over between calls, so Unit is called until it returns true, or Run is used.
 */
using System;
using System.Collections.Generic;

namespace TelviRia
{
    // ======================================================================
    // Stage 2: the ETAL.
    //   The first-stage trajectory does not depend on the abort time, so it
    // is computed once. Then, site by site, the abort time is bracketed and
    // bisected on the sign of the abort's margin.
    // ======================================================================
    public class Etal
    {
        PadC C;

        // ---------------- the first stage. ----------------
        double[] p0r;
        Vec3 p0rr, p0vv;
        bool p0po;
        /// <summary>
        /// Stays at -99 when p0 has six entries or fewer; p0po then stays false.
        /// </summary>
        double p0tc = -99;
        S1Veh vh;
        double snMc, snRes, f1, vex;

        // ---------------- the guidance reference, the launch pad ... -----
        Vec3 iy;
        public List<string> ks = new List<string>();
        Dictionary<string, TalSite> tls = new Dictionary<string, TalSite>();

        // ---------------- results ----------------
        public double etal = -1, vi = -1;

        // ---------------- the search ----------------
        public double sv = -1;
        public double st = -1;
        public int si;
        /// <summary>
        /// Search step: 0 is the trial at time 0, 1 the trial at ETAL_HI, 2 bisection, 3 the first
        /// seeded trial, 4 expansion away from the seed.
        /// </summary>
        public int bs;
        public double dd;
        /// <summary>
        /// -1 moves trials earlier (the seed's margin was non-negative), +1 later.
        /// </summary>
        public int dir;
        public string ph = "nom";
        public int n;
        public double lo, hi, mlo, mhi;
        public double tf;
        /// <summary>
        /// Flattened (time, speed) pairs: t0, |v0|, t1, |v1|, ... Tof and Site read them two at a
        /// time.
        /// </summary>
        public List<double> vt = new List<double>();
        public List<string> tbKeys = new List<string>();
        public Dictionary<string, double> tb = new Dictionary<string, double>();
        /// <summary>
        /// One entry per finished abort: site index, abort time, margin.
        /// </summary>
        public List<double[]> trials = new List<double[]>();
        public bool done;
        S1Pred s1;
        FtsJob job;
        List<S1Pred> snap = new List<S1Pred>();   // the nominal at every step, to restart first-stage runs from

        public Etal(PadC c, KLex e)
        {
            C = c;
            var p0 = e.A("p0");
            p0r = new double[3]
            {
                KLex.Num(p0[0], "p0"), KLex.Num(p0[3], "p0"), KLex.Num(p0[4], "p0")
            };
            p0rr = (Vec3)p0[1]; p0vv = (Vec3)p0[2];
            if (p0.Count > 6) { p0po = S1Pred.PoOf(p0[5]); p0tc = KLex.Num(p0[6], "p0"); }

            var v = e.L("vh");
            vh = new S1Veh
            {
                mc = v.D("mc"), sdry = v.D("sdry"), ssmd = v.D("ssmd"),
                knom = v.D("knom"), kabt = v.D("kabt"), dpsi = v.D("dpsi"),
                south = v.B("south"),
            };
            var zn = e.L("sn");
            snMc = zn.D("mc"); snRes = zn.D("res");
            var zm = zn.L("m");
            f1 = zm.D("f1"); vex = zm.D("vex");

            var tl = e.L("tls");
            // Site order follows the lexicon's keys; si indexes this list during the search.
            foreach (var k in tl.Keys) { ks.Add(k); tls[k] = PadC.Site(tl.L(k)); }
            iy = e.V("iy");
            hi = C.ETAL_HI;
            sv = e.D("sv");
            // The nominal run: teo of -1 is passed where trials pass their abort time.
            s1 = S1(-1);
        }

        S1Pred S1(double teo)
        {
            return new S1Pred(C, p0r[0], p0rr, p0vv, p0r[1], p0r[2], p0po, p0tc, teo, 2.0, vh);
        }

        // ====================================================================
        // The TAL abort from the first stage's separation state
        // ====================================================================
        FtsJob Job(string k, double ts, Vec3 rr, Vec3 vv, double ett)
        {
            // ix is the horizontal part of the separation velocity, normalised: the downrange
            // direction at separation, with uy radial.
            var uy = rr.Normalized;
            var q = vv - Vec3.Dot(vv, uy) * uy;
            var ix = q.Normalized;
            var j = new FtsJob(C.F, "TAL", tls[k], 2, C.KMAX_ABORT,
                ts, rr, vv, ett, snMc, snRes, iy, ix, Vec3.Zero, ts,
                new[] { ts + C.TAL_OMS_DELAY, ts + C.TAL_OMS_DELAY + C.TAL_DUMP / C.ARD_MDO },
                f1, vex);
            j.ts = -1;
            j.hfloor = C.ETAL_HF;
            j.hstep = C.ETAL_DT;
            return j;
        }

        // ---------------- the search ----------------

        // A trial at tfn restarts the first stage from the last nominal
        // snapshot at or before tfn, or integrates it afresh if there is none.
        void Try(double tfn)
        {
            tf = tfn;
            int bi = -1;
            for (int i = 0; i < snap.Count; i++)
                if (snap[i].t <= tfn + 1e-9 && !snap[i].done) bi = i;
            if (bi < 0) { s1 = S1(tfn); }
            else
            {
                // A copy, so the stored snapshot stays available for later trials.
                s1 = snap[bi].Copy();
                s1.teo = tfn;
            }
            ph = "s1";
        }

        void First()
        {
            lo = 0; hi = C.ETAL_HI; st = -1;
            if (C.ETAL_SEED_ON)
            {
                // Earliest finite time found for an earlier site; ARD_NEVER marks a site that
                // never closes.
                foreach (var k in tbKeys) if (tb[k] < C.ARD_NEVER)
                    if (st < 0 || tb[k] < st) st = tb[k];

                // no finite time from an earlier site: seed from the speed sv.
                if (st < 0 && sv > 0) st = Tof(vt, sv);
            }

            // A seed outside (0, ETAL_HI) falls back to the full bracket from 0 to ETAL_HI.
            if (st > 0 && st < C.ETAL_HI)
            {
                bs = 3; dd = C.ETAL_SEED_DT;
                Try(st);
            }
            else
            {
                bs = 0;
                Try(0);
            }
        }

        // the time at which the nominal's speed first reaches vi, interpolated
        // between the two samples that bracket it; -1 if it never does.
        static double Tof(List<double> vt, double vi)
        {
            // vt[j-2], vt[j-1] is one sample and vt[j], vt[j+1] the next. With times 10, 12,
            // speeds 100, 140 and vi 120, this returns 10 + 20/40 * 2 = 11.
            for (int j = 2; j < vt.Count; j += 2)
                if (vt[j + 1] >= vi && vt[j - 1] < vi)
                    return vt[j - 2] + (vi - vt[j - 1]) / (vt[j + 1] - vt[j - 1]) * (vt[j] - vt[j - 2]);
            return -1;
        }

        // ====================================================================
        void Site(double t)
        {
            string k = ks[si];
            // tbKeys keeps first-seen order, so Result lists sites in search order.
            if (!tb.ContainsKey(k)) tbKeys.Add(k);
            tb[k] = t;
            si++;
            // The next site reuses vt and snap; the nominal is not integrated again.
            if (si < ks.Count) { First(); return; }

            double e = C.ARD_NEVER;
            foreach (var z in ks) e = Math.Min(e, tb[z]);
            etal = e;
            vi = C.ARD_NEVER;
            if (e < C.ARD_NEVER)
            {
                // The nominal speed at time e, interpolated from vt. If e is past the last sample,
                // the loop ends on the last speed.
                vi = vt[1];
                for (int j = 2; j < vt.Count; j += 2)
                {
                    if (e <= vt[j]) { vi = vt[j - 1] + (e - vt[j - 2]) / (vt[j] - vt[j - 2]) * (vt[j + 1] - vt[j - 1]); break; }
                    vi = vt[j + 1];
                }
            }
            done = true;
        }

        public bool Unit()
        {
            if (done) return true;
            n++;
            if (ph == "nom")
            {
                var q = s1;
                // The starting state is recorded once, before the first step.
                if (vt.Count == 0) { vt.Add(q.t); vt.Add(q.v.Mag); snap.Add(q.Copy()); }
                bool fn = q.Step();
                vt.Add(q.t); vt.Add(q.v.Mag); snap.Add(q.Copy());
                // The nominal has finished: the search for the first site starts.
                if (fn) First();
                return false;
            }
            if (ph == "s1")
            {
                if (s1.Step())
                {
                    double ts; Vec3 rr, vv; double ett;
                    s1.Sep(out ts, out rr, out vv, out ett);
                    job = Job(ks[si], ts, rr, vv, ett);
                    ph = "fts";
                }
                return false;
            }

            // The abort job runs across as many Unit calls as it needs; the margin is read only
            // once it finishes.
            if (!job.Unit()) return false;
            double f = job.Margin();
            trials.Add(new[] { (double)si, tf, f });

            // -------- expand until the boolean stops agreeing, then bracket ---
            if (bs >= 3)
            {
                // The seed only sets the direction: no bracket exists yet. The point is stored as
                // a bound below.
                if (bs == 3) { dir = f >= 0 ? -1 : 1; bs = 4; }
                else if (f >= 0 != dir < 0)
                {
                    // An opposite-sign point: tighten the bracket *around* tf.
                    if (f >= 0) { hi = tf; mhi = f; } else { lo = tf; mlo = f; }
                    bs = 2;
                    // The opposite-sign point ends expansion; bisection (bs 2) goes on from here.
                    if (hi - lo > C.ETAL_TOL) { Try(0.5 * (lo + hi)); return false; }
                    // Zero of the line through (lo, mlo) and (hi, mhi), with mlo < 0 <= mhi. For
                    // lo 100, hi 102, mlo -3, mhi 1: 100 + 2 * 3/4 = 101.5.
                    Site(lo + (hi - lo) * (-mlo) / (mhi - mlo));
                    return done;
                }
                if (f >= 0) { hi = tf; mhi = f; } else { lo = tf; mlo = f; }
                // Still non-negative at 0: the site closes from the start.
                if (dir < 0 && tf <= 0) { Site(0); return done; }
                // Still negative at ETAL_HI: the site never closes.
                if (dir > 0 && tf >= C.ETAL_HI) { Site(C.ARD_NEVER); return done; }
                // The step doubles each time: with a seed step of 4 from 50, trials run at 54, 62,
                // 78, clamped to [0, ETAL_HI].
                double nt = tf + dir * dd; dd = 2 * dd;
                Try(Math.Max(0, Math.Min(C.ETAL_HI, nt)));
                return false;
            }

            if (bs == 0)
            {
                // At tf = 0 a site whose margin is already positive needs no
                // bracket. Do not spend the whole bracket search
                // discovering that.
                if (f >= 0) { Site(lo); return done; }
                mlo = f;
                bs = 1;
                Try(hi);
                return false;
            }
            if (bs == 1)
            {
                // Negative at both ends: no crossing in range, so the site is marked never.
                if (f < 0) { Site(C.ARD_NEVER); return done; }
                mhi = f;
                bs = 2;
            }
            else if (f >= 0) { hi = tf; mhi = f; }
            else { lo = tf; mlo = f; }
            // Halves the bracket until it is within ETAL_TOL; the final time is then interpolated,
            // not taken from the last trial.
            if (hi - lo > C.ETAL_TOL) { Try(0.5 * (lo + hi)); return false; }

            Site(lo + (hi - lo) * (-mlo) / (mhi - mlo));
            return done;
        }

        // run to completion
        public void Run() { while (!Unit()) { } }

        public KLex Result()
        {
            var o = new KLex();
            o["done"] = done; o["etal"] = etal; o["vi"] = vi;
            o["n"] = n; o["si"] = si; o["ph"] = ph;
            o["tf"] = tf; o["st"] = st; o["bs"] = bs; o["dd"] = dd; o["dir"] = dir;
            o["lo"] = lo; o["hi"] = hi; o["mlo"] = mlo; o["mhi"] = mhi;
            var tbo = new KLex();
            foreach (var k in tbKeys) tbo[k] = tb[k];
            o["tb"] = tbo;
            var vto = new List<object>();
            foreach (var v in vt) vto.Add(v);
            o["vt"] = vto;
            var trs = new List<object>();
            // The stored site index is turned back into the site's key.
            foreach (var t in trials) trs.Add(new List<object> { ks[(int)t[0]], t[1], t[2] });
            o["trials"] = trs;
            return o;
        }
    }
}
