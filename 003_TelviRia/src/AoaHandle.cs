using System;
using System.Threading;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Utilities;
using kOS.Suffixed;

namespace TelviRia {
	// The BRATENOAoaSolve handle. The search runs on a background thread; the
	// script polls DONE and then reads ERROR, OK, THREADS, MS and RESULT.
	//
	// The RESULT map's keys are exactly what AoaKos.Out produces:
	// found, x (when found), xtOnly, whyk, tHi, gam0, evals, evalsR.
	[KOSNomenclature("BRATENOAoaSolve")]
	public class AoaHandle : Structure {
		/// <summary>
		/// done is set last on the worker, after err and job.res are written, so every suffix
		/// checks it before reading either.
		/// </summary>
		volatile bool done = false;
		AoaJob job = null;
		string err = "";
		Lexicon res = null;

		public AoaHandle(){
			AddSuffix("DONE", new Suffix<BooleanValue>(delegate(){ return done; }));
			AddSuffix("ERROR", new Suffix<StringValue>(delegate(){ return done ? err : ""; }));
			AddSuffix("OK", new Suffix<BooleanValue>(delegate(){ return done && err == ""; }));
			AddSuffix("THREADS", new Suffix<ScalarValue>(delegate(){ return job == null ? 0 : job.threads; }));
			AddSuffix("MS", new Suffix<ScalarValue>(delegate(){ return done && err == "" && job.res != null ? job.res.ms : -1; }));
			AddSuffix("RESULT", new Suffix<Lexicon>(Result));
		}

		Lexicon Result(){
			if(!done || err != "" || job == null || job.res == null) return new Lexicon();
			// Out runs once and is cached. If it throws, the handle turns into an error, and OK
			// and MS then report failure as well.
			if(res == null){
				try { res = AoaKos.Out(job.res); }
				catch(Exception ex){ err = "result: " + ex.Message; return new Lexicon(); }
			}
			return res;
		}

		// Never throws; a bad lexicon or arg lands in ERROR with DONE already true.
		public static AoaHandle Start(Lexicon l){
			var h = new AoaHandle();
			try {
				h.job = new AoaJob(AoaKos.In(l));
				var t = new Thread(delegate(){
					try { h.job.Run(); }
					catch(Exception ex){ h.err = ex.GetType().Name + ": " + ex.Message; }
					// This runs even when Run throws, so a script polling DONE always sees it turn
					// true.
					h.done = true;
				});
				// A background thread does not keep the process alive at exit.
				t.IsBackground = true;
				t.Priority = ThreadPriority.BelowNormal;
				t.Start();
			} catch(Exception ex){ h.Fail(ex.GetType().Name + ": " + ex.Message); }
			return h;
		}

		public void Fail(string msg){ err = msg; done = true; }
		public override string ToString(){ return "BRATENOAoaSolve(" + (done ? (err == "" ? "done" : err) : "running") + ")"; }
	}
}
