/*
 * Holds the record types passed around a computation and a small thread pool for running an
 * indexed loop in parallel. AoaX turns its fields into an ordered list of named values, AoaIn and
 * AoaRes group inputs and results, and AoaSt pairs two Vec3 with a time. AoaPool keeps n-1
 * background threads waiting for a batch. For publishes a batch, also runs indices on the calling
 * thread, and returns only once every index has finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelviRia {

    public class AoaX {
        public double t;
        public double dvt;
        public double tc;
        public double f;
        public double az;

        public double xt;
        public double dAim;
        public double dmid;
        public double lat;
        public double lng;
        public double aimLat;
        public double aimLng;
        public double hp;
        public double ha;
        public double fpa;
        public double xp;
        public double xa;
        public double xm;
        public double xo;
        public double arc;
        public double hpj2;
        public double vrel;
        public bool ramp;
        public bool hasR;
        public double dvr;
        public double dv;
        public bool hasFpa;
        public double fpaTarget;
        public double fpaUsed;

        // The output pairs in insertion order.
        public List<KeyValuePair<string, object>> Pairs() {
            List<KeyValuePair<string, object>> l =
                new List<KeyValuePair<string, object>>();
            Action<string, object> o = (k, v) => l.Add(
                new KeyValuePair<string, object>(k, v));
            // Keys follow this fixed sequence rather than declaration order, for example ramp
            // comes before arc. dvr and dv are added only when hasR is set, and fpaTarget and
            // fpaUsed only when hasFpa is set, so a record with neither flag yields 23 pairs.
            o("t", t); o("dvt", dvt); o("tc", tc); o("f", f); o("az", az);
            o("xt", xt); o("dAim", dAim); o("dmid", dmid);
            o("lat", lat); o("lng", lng); o("aimLat", aimLat);
            o("aimLng", aimLng);
            o("hp", hp); o("ha", ha); o("fpa", fpa);
            o("xp", xp); o("xa", xa); o("xm", xm); o("xo", xo);
            o("ramp", ramp); o("arc", arc); o("hpj2", hpj2); o("vrel", vrel);
            if (hasR) { o("dvr", dvr); o("dv", dv); }
            if (hasFpa) { o("fpaTarget", fpaTarget); o("fpaUsed", fpaUsed); }
            return l;
        }
    }

    public struct AoaSt { public Vec3 r, v; public double t;
        public AoaSt(Vec3 r_, Vec3 v_, double t_) { r = r_; v = v_; t = t_; }
    }

    public class AoaIn {   // the kernel's input helper
        public AoaC c;
        public Vec3 rv, vv; public double tGeo, slat, slng, dvMax;
        public bool radial; public double spent;
        public int threads;
    }

    public class AoaRes {  // the kernel's result helper
        public AoaX x;
        public int whyk;
        public double tHi, gam0; public int evals, evalsR;
        public double ms; public int threads;
        public int xtOnly = -1;
    }

    // A persistent worker pool for For.
    public class AoaPool : IDisposable {
        private sealed class Batch { public Action<int> B;
            public int N, Next, Done; public Exception Err; }
        private Batch cur; private bool quit;
        private readonly object lk = new object();
        private readonly List<Thread> th = new List<Thread>();
        public AoaPool(int n) {
            for (int i = 1; i < n; i++) {
                Thread w = new Thread(Worker) { IsBackground = true,
                    Priority = ThreadPriority.BelowNormal };
                th.Add(w); w.Start();
            }
        }
        private void Worker() {
            // A worker remembers the last batch it served, so after finishing it sleeps until For
            // installs a different batch instead of rejoining the same one.
            Batch seen = null;
            for (;;) {
                Batch b;
                lock (lk) {
                    while ((b = cur) == seen && !quit)
                        Monitor.Wait(lk);
                    if (quit) return;
                    seen = b;
                }
                Work(b);
            }
        }
        private void Work(Batch b) {   // claims and bodies, caller side too
            for (;;) {
                // Increment returns the new count, so subtracting one gives each claimer a
                // distinct index from 0 to N-1. Late claimers push Next past N and simply return.
                int i = Interlocked.Increment(ref b.Next) - 1;
                if (i >= b.N) return;
                try { b.B(i); }
                catch (Exception e) { lock (lk) if (b.Err == null) b.Err = e; }
                // The pulse is sent under the lock after Done reaches N, and the caller checks
                // Done under the same lock, so the wakeup cannot be missed.
                if (Interlocked.Increment(ref b.Done) == b.N)
                    lock (lk) Monitor.PulseAll(lk);
            }
        }
        public void For(int n, Action<int> body) {
            if (n <= 0) return;
            Batch b = new Batch { B = body, N = n };
            // With no worker threads, as for AoaPool(1), no batch is published and the caller runs
            // every index itself.
            if (th.Count > 0) lock (lk) { cur = b; Monitor.PulseAll(lk); }
            Work(b);
            lock (lk) while (b.Done < b.N) Monitor.Wait(lk);
            // The first body exception is rethrown wrapped, with its type and message in the text
            // and the original as the inner exception.
            if (b.Err != null)
                throw new Exception("worker: " + b.Err.GetType().Name + ": " + b.Err.Message, b.Err);
        }
        /// <summary>
        /// Workers exit when they next check quit, and a worker in the middle of a batch finishes
        /// its claims first.
        /// </summary>
        public void Dispose() { lock (lk) { quit = true; Monitor.PulseAll(lk); } }
    }

}
