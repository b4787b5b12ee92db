using System;
using System.Diagnostics;

namespace TelviRia {
	// One search: checks its input up front, then runs on a thread pool sized
	// from the machine unless the caller asked for a count.
	public class AoaJob {
		public readonly AoaIn inp;
		public int threads;
		public AoaRes res;
		public static volatile bool TestFail;

		public AoaJob(AoaIn i){
			inp = i;
			// These checks run on the caller's thread, so bad input fails in Start with DONE
			// already true.
			if(inp.c == null) throw new ArgumentException("no constants");
			double[] vals = { inp.rv.X, inp.rv.Y, inp.rv.Z, inp.vv.X, inp.vv.Y, inp.vv.Z, inp.tGeo, inp.slat, inp.slng, inp.dvMax, inp.spent };
			for(int k = 0; k < vals.Length; k++){
				double v = vals[k];
				if(double.IsNaN(v) || double.IsInfinity(v)) throw new ArithmeticException("an input is not finite");
			}
			// Leaves one core free, capped at 4 threads. For example, 8 cores gives 4 and 2 cores
			// gives 1.
			threads = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1));
			// A requested count of 1 or more overrides the default, capped at 16. Zero or a
			// negative count keeps the default.
			if(inp.threads >= 1) threads = Math.Min(16, inp.threads);
		}

		public void Run(){
			if(TestFail) throw new InvalidOperationException("test failure on the solve's thread");
			var sw = Stopwatch.StartNew();
			using(var pool = new AoaPool(threads)){
				res = new Aoa(inp.c, pool).Solve(inp);
			}
			// The time includes creating and disposing the pool as well as the solve.
			res.ms = sw.Elapsed.TotalMilliseconds;
			res.threads = threads;
		}
	}
}
