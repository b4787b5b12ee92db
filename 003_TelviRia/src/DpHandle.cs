/*
 * Runs a de-orbit job on a background thread and exposes its state to kOS as suffixes. Start
 * launches the thread, which stores the job's error or the exception text and sets done last. Fail
 * marks the handle done without running anything. Readers check done before trusting ERROR, MS or
 * RES.
 */
using System;
using System.Threading;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Utilities;

namespace TelviRia
{
    // a de-orbit job on a thread of its own; the machine polls DONE.
    [KOSNomenclature("BRATENODeorbit")]
    public class DpHandle : Structure
    {
        /// <summary>
        /// Volatile, and written after err, so a poller that sees done also sees the final error.
        /// </summary>
        volatile bool done;
        string err = "";
        DpJob job;
        Lexicon res;

        public DpHandle()
        {
            AddSuffix("DONE", new Suffix<BooleanValue>(() => done));
            AddSuffix("ERROR", new Suffix<StringValue>(() => done ? err : ""));
            AddSuffix("THREADS", new Suffix<ScalarValue>(() => job == null ? 0 : job.threads));
            AddSuffix("MS", new Suffix<ScalarValue>(() => done && job != null ? job.ms : -1));
            AddSuffix("RES", new Suffix<Lexicon>(Res));
        }

        Lexicon Res()
        {
            // An unfinished or failed job yields an empty lexicon, not an error.
            if (!done || err != "" || job == null || job.res == null) return new Lexicon();
            if (res == null)
            {
                // Converted once and cached; a conversion failure sets err, so ERROR reports it
                // afterwards.
                try { res = (Lexicon)PadKos.To(job.res); }
                catch (Exception e) { err = "result: " + e.Message; return new Lexicon(); }
            }
            return res;
        }

        public void Start(DpJob j)
        {
            job = j;
            var t = new Thread(() =>
            {
                try { job.Run(); err = job.err; }
                catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
                done = true;
            });
            // A background thread does not keep the process alive when the game exits.
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        public void Fail(string msg) { err = msg; done = true; }

        public override string ToString()
        {
            return done ? "BRATENODeorbit(" + (err == "" ? "done" : err) + ")" : "BRATENODeorbit(running)";
        }
    }
}
