using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace TelviRia
{
	//  The coasting search, run once, up front
	//
	//  FAM plans from the atmospheric entry, so the entry state has to be known before it
	//  starts.  The coast is run first, on its own, and timed on its own (CoastMs), so that
	//  the member time (WallMs) does not include it.
	//
	//      TCOAST    the coast to atmospheric entry, seconds
	//      R0,  V0   the entry state

	public class FamJob
	{
		public readonly FamConsts C;

		public Vec3 R0, V0;
		public double TCOAST = 0;

		//  filled before Done reads true
		public FamMember[] M;
		public double CoastMs;
		int left;

		readonly Stopwatch sw = new Stopwatch();
		double wallMs = -1;

		public FamJob(FamConsts c) { C = c; }

		//  ----------------------------------------------------------------
		//  the atmospheric-entry coast

		static double Atan2(double y, double x) { return Math.Atan2(y, x) * 180.0 / Math.PI; }
		static double Sin(double d)             { return Math.Sin(d * Math.PI / 180.0); }
		static double Cos(double d)             { return Math.Cos(d * Math.PI / 180.0); }

		void KepState(Vec3 rv, Vec3 vv, double dt, out Vec3 ro, out Vec3 vo)
		{
			double ra = rv.Mag, vm = vv.Mag;
			double a = 1.0 / (2.0/ra - vm*vm/C.MU);
			// Only bound orbits are moved. Above escape speed a comes out negative and the state
			// is returned unchanged, so KepToEI never sees it fall and returns -1.
			if (a <= 0) { ro = rv; vo = vv; return; }
			double e  = Vec3.Dot(rv, vv)/Math.Sqrt(C.MU);
			double c1 = 1.0 - ra/a, c2 = e/Math.Sqrt(a);
			// c1 and c2 are e·cos E and e·sin E at rv, so esq is the eccentricity and Ef the
			// eccentric anomaly now; Atan2 gives degrees, which DEGTORAD turns back into radians.
			double Ef = Atan2(c2,c1)*C.DEGTORAD, esq = Math.Sqrt(c1*c1+c2*c2), n = Math.Sqrt(C.MU/(a*a*a));
			// M0 is the mean anomaly after dt: Ef − e·sin Ef is the mean anomaly now, and n·dt
			// adds the motion over dt.
			double M0 = Ef - c2 + n*dt;
			double Ec = M0;
			for (int k = 0; k < 20; k++)
			{
				// Newton on Kepler's equation E − e·sin E = M0, starting from E = M0, for at most
				// 20 passes; Sin and Cos take degrees, hence Ed.
				double Ed = Ec*C.RADTODEG, fx = Ec - esq*Sin(Ed) - M0, dfx = 1.0 - esq*Cos(Ed);
				if (Math.Abs(dfx) < 1e-14) break;
				double d = fx/dfx; Ec -= d; if (Math.Abs(d) < 1e-13) break;
			}
			double dE = Ec - Ef, dEd = dE*C.RADTODEG;
			double f = 1.0 - (a/ra)*(1.0 - Cos(dEd));
			double g = dt - Math.Sqrt(a*a*a/C.MU)*(dE - Sin(dEd));
			Vec3 r1 = rv*f + vv*g; double r1m = r1.Mag;
			// gd is the rate of f and fd the rate of g, both taken at the new radius r1m, so vo =
			// f'·rv + g'·vv.
			double gd = -Math.Sqrt(C.MU*a)/(r1m*ra)*Sin(dEd), fd = 1.0 - (a/r1m)*(1.0 - Cos(dEd));
			ro = r1; vo = rv*gd + vv*fd;
		}

		//  the J2 field
		//
		//  The disturbing acceleration, which is all of the J2: the Kepler step has no knowledge
		//  of the oblateness, so the planet stays a point mass and the J2 enters only through this.
		//  W is the pole and R_J2 the body's own flattening radius.  J2Grav adds the point-mass
		//  gravity; this function does not.

		Vec3 J2Accel(Vec3 rv, double rmag)
		{
			double s = Vec3.Dot(rv, C.WAXIS);
			double sc = -1.5 * C.J2 * C.MU * C.R_J2 * C.R_J2 / Math.Pow(rmag, 5.0);
			double c2xy = 5.0 * s * s / (rmag * rmag);
			// The J2 term −(3/2)·J2·μ·R²/r⁵ · [(1 − 5s²/r²)·rv + 2s·W]. WAXIS has to be of unit
			// length for s to be the component of rv along the pole.
			return (rv * (1.0 - c2xy) + C.WAXIS * (2.0 * s)) * sc;
		}

		//  the point-mass gravity plus the J2

		Vec3 J2Grav(Vec3 rv)
		{
			double rmag = rv.Mag;
			return rv * (-C.MU / (rmag * rmag * rmag)) + J2Accel(rv, rmag);
		}

		//  one RK4 step of Gravity + J2 over h seconds, returning the end state
		//
		//  Four stages, the weights 1/6 2/6 2/6 1/6.

		void J2Step(Vec3 rv, Vec3 vv, double h, out Vec3 ro, out Vec3 vo)
		{
			Vec3 a1 = J2Grav(rv);
			Vec3 r2 = rv + vv * (h / 2), v2 = vv + a1 * (h / 2);
			Vec3 a2 = J2Grav(r2);
			Vec3 r3 = rv + v2 * (h / 2), v3 = vv + a2 * (h / 2);
			Vec3 a3 = J2Grav(r3);
			Vec3 r4 = rv + v3 * h, v4 = vv + a3 * h;
			Vec3 a4 = J2Grav(r4);
			ro = rv + (vv + v2 * 2 + v3 * 2 + v4) * (h / 6);
			vo = vv + (a1 + a2 * 2 + a3 * 2 + a4) * (h / 6);
		}

		//  to atmospheric entry, under the J2 field
		//
		//  Steps 30 s at a time, up to 20000 s, and bisects the step that crosses the top of
		//  the atmosphere.  Returns the entry epoch and the state there, or -1 if there is no
		//  crossing inside the horizon.

		double J2ToEI(Vec3 rv, Vec3 vv, out Vec3 ro, out Vec3 vo)
		{
			double re = C.R + C.ATM;          //  the top of the atmosphere
			double t = 0;
			double step = 30.0;
			// A step may start at 20000 s, so the last state probed is at 20030 s. Starting inside
			// the atmosphere is not checked here; Start only coasts from above it.
			while (t <= 20000.0)
			{
				J2Step(rv, vv, step, out Vec3 r2, out Vec3 v2);
				if (r2.Mag <= re)
				{
					//  bisect to the crossing epoch within the step
					double lo = 0, hi = step;
					for (int b = 0; b < 20; b++)
					{
						double mid = 0.5 * (lo + hi);
						// Each trial integrates one RK4 step of length mid from the start of the
						// crossing step. Twenty halvings of 30 s leave about 30/2^20 ≈ 2.9e-5 s.
						J2Step(rv, vv, mid, out Vec3 rm, out Vec3 vm);
						if (rm.Mag > re) lo = mid; else hi = mid;
					}
					// hi only ever moves to a point at or inside the top of the atmosphere, so the
					// state returned is never above it.
					J2Step(rv, vv, hi, out ro, out vo);
					return t + hi;
				}
				rv = r2; vv = v2; t += step;
			}
			ro = rv; vo = vv;
			return -1;        //  no crossing inside the horizon
		}

		//  advance rv vv to the atmospheric crossing: double the horizon until the Kepler state
		//  reaches the atmosphere, then bisect 34 times.  Returns the entry epoch and the entry
		//  state in ro vo, or -1 if there is no crossing.  With J2 on, the stepped search is used.

		double KepToEI(Vec3 rv, Vec3 vv, out Vec3 ro, out Vec3 vo)
		{
			if (C.J2_ON) return J2ToEI(rv, vv, out ro, out vo);

			double re = C.R + C.ATM;
			ro = rv; vo = vv;
			if (rv.Mag <= re) return 0;

			//  bracket: the crossing lies in (tA, tB]
			double tA = 0, tB = 10; int grows = 0;
			for (;;)
			{
				Vec3 r, v; KepState(rv, vv, tB, out r, out v);
				// tB runs 10, 20, 40, … and stops after 21 doublings, at 10·2^21 = 20 971 520 s,
				// if the atmosphere is never reached.
				if (r.Mag <= re || grows > 20) break;
				tB *= 2; grows++;
			}
			{
				Vec3 r, v; KepState(rv, vv, tB, out r, out v);
				if (r.Mag > re) return -1;     //  no crossing inside the horizon
			}
			{
				//  narrow to the first descent: from now, or the next apoapsis, to the next periapsis
				double ra = rv.Mag, vm = vv.Mag, a = 1.0 / (2.0/ra - vm*vm/C.MU);
				double c2 = Vec3.Dot(rv, vv)/Math.Sqrt(C.MU)/Math.Sqrt(a), c1 = 1.0 - ra/a;
				double Mn = Atan2(c2, c1)*C.DEGTORAD - c2, n = Math.Sqrt(C.MU/(a*a*a));
				tA = Mn < 0 ? 0 : (Math.PI - Mn)/n;
				tB = Math.Min(tB, (Mn < 0 ? -Mn : 2*Math.PI - Mn)/n);
			}
			// 34 halvings shrink the bracket by 2^34 ≈ 1.7e10, so a 640 s bracket ends about 4e-8
			// s wide. tB stays on the inside side.
			for (int it = 0; it < 34; it++)
			{
				double mid = 0.5 * (tA + tB);
				Vec3 r, v; KepState(rv, vv, mid, out r, out v);
				if (r.Mag > re) tA = mid; else tB = mid;
			}
			KepState(rv, vv, tB, out ro, out vo);
			return tB;
		}

		//  ----------------------------------------------------------------

		//  The coast is fixed first, then the members start from the entry state.
		//
		//  threaded -- the members go to the thread pool

		public void Start(Vec3 rv, Vec3 vv, bool threaded)
		{
			C.Check();
			var captured = Stopwatch.StartNew();

			TCOAST = 0;
			// With FAM_KEPLER off, from inside the atmosphere, or when no crossing is found, the
			// members start from rv vv with TCOAST 0.
			if (C.FAM_KEPLER && rv.Mag > C.R + C.ATM)     //  no coast from inside the atmosphere
			{
				Vec3 ro, vo; double t = KepToEI(rv, vv, out ro, out vo);
				if (t >= 0) { R0 = ro; V0 = vo; TCOAST = t; }
				else        { R0 = rv; V0 = vv; }
			}
			else { R0 = rv; V0 = vv; }

			CoastMs = captured.Elapsed.TotalMilliseconds;

			//  fail here rather than have a member fail on a non-finite state
			double v;
			// A throw here leaves M null, so Done stays false and Prefix 0. FamStart records the
			// message on the handle.
			foreach (double u in new double[] { R0.X, R0.Y, R0.Z, V0.X, V0.Y, V0.Z, TCOAST })
				if (double.IsNaN(v = u) || double.IsInfinity(v))
					throw new ArithmeticException("FAM: the coast is not finite");

			// With no banks, no member ever finishes, so Done reads true at once while WallMs
			// stays -1.
			int n = C.FAM_BANKS.Length;
			M = new FamMember[n];
			for (int k = 0; k < n; k++) M[k] = new FamMember(C, k);

			//  set the count and start the timer before handing any member to the pool,
			//  so a member that finishes early is counted and timed
			left = n;
			sw.Start();

			// The work items capture these locals and their own m, not k or the fields. Each item
			// runs its own member from the entry state as it stood here.
			Vec3 r0 = R0, v0 = V0;
			for (int k = 0; k < n; k++)
			{
				var m = M[k];
				// When threaded, Start returns at once and the caller polls Done. Otherwise every
				// member has run before Start returns.
				if (threaded)    ThreadPool.QueueUserWorkItem(_ => { m.Run(r0, v0); Finished(); });
				else             { m.Run(r0, v0); Finished(); }
			}
		}

		/// <summary>
		/// Decrement reaches 0 for exactly one caller, the last to finish, so wallMs is written
		/// once. It is written from a pool thread, hence the VolatileRead in WallMs.
		/// </summary>
		void Finished() { if (Interlocked.Decrement(ref left) == 0) wallMs = sw.Elapsed.TotalMilliseconds; }

		//  Done is every member done.  WallMs is the time from the members' start until the
		//  last of them finished, or -1 while any is running.

		public bool   Done  { get { if (M == null) return false; foreach (var m in M) if (!m.Done) return false; return true; } }
		/// <summary>
		/// Gives the first failed member in index order, whatever order they finished in.
		/// </summary>
		public string Error { get { if (M == null) return ""; foreach (var m in M) if (m.Done && m.Error != "") return m.Error; return ""; } }
		/// <summary>
		/// Members 0 to Prefix−1 are finished without error, so scripts can read them in order
		/// while later ones still run.
		/// </summary>
		public int Prefix   { get { int k = 0; if (M == null) return 0; while (k < M.Length && M[k].Done && M[k].Error == "") k++; return k; } }

		public double WallMs { get { return Thread.VolatileRead(ref wallMs); } }
	}

	//  kOS surface for FAM.
	//
	//      FAMSTART(LEX)   starts a FAM job and returns its handle
	//      FAMERROR        the empty string, or why the last start failed

	public static class FamKos
	{
		public static void Register(Action<string, kOS.Safe.Encapsulation.ISuffix> add, Func<Func<double,double>> bodyPres)
		{
			add("FAMSTART", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<FamHandle, kOS.Safe.Encapsulation.Lexicon>(
				(l) => FamStart(l, bodyPres), ""));
			// famErr is shared by every handle and holds only the last start's outcome. A
			// successful start clears it.
			add("FAMERROR", new kOS.Safe.Encapsulation.Suffixes.Suffix<kOS.Safe.Encapsulation.StringValue>(() => famErr, ""));
		}

		static kOS.Safe.Encapsulation.StringValue famErr = new kOS.Safe.Encapsulation.StringValue("");

		static FamHandle FamStart(kOS.Safe.Encapsulation.Lexicon l, Func<Func<double,double>> bodyPres)
		{
			var h = new FamHandle();
			try
			{
				//  the body's own pressure table, unless the lexicon supplies one
				Func<double,double> pres = null;
				// bodyPres is called only when there is no "pres" table.
				if (!l.ContainsKey(new kOS.Safe.Encapsulation.StringValue("pres")))
					pres = bodyPres();
				Start(h, l, pres, true);
				famErr = new kOS.Safe.Encapsulation.StringValue("");
			}
			catch (Exception e) { famErr = new kOS.Safe.Encapsulation.StringValue(e.GetType().Name + ": " + e.Message);
			                      h.Fail(famErr.ToString()); }
			return h;
		}

		static kOS.Safe.Encapsulation.Structure Get(kOS.Safe.Encapsulation.Lexicon l, string k)
		{
			kOS.Safe.Encapsulation.Structure s;
			if (!l.TryGetValue(new kOS.Safe.Encapsulation.StringValue(k), out s))
				throw new KeyNotFoundException("FAMSTART: no key \"" + k + "\"");
			return s;
		}

		static double Num(kOS.Safe.Encapsulation.Structure s, string k)
		{
			var v = s as kOS.Safe.Encapsulation.ScalarValue;
			if (v == null) throw new InvalidCastException("FAMSTART: " + k + " is not a number");
			return v.GetDoubleValue();
		}

		static Vec3 Vec(kOS.Safe.Encapsulation.Structure s, string k)
		{
			var v = s as kOS.Suffixed.Vector;
			if (v == null) throw new InvalidCastException("FAMSTART: " + k + " is not a vector");
			return new Vec3(v.X, v.Y, v.Z);
		}

		static double[] Row(kOS.Safe.Encapsulation.Structure s, string k)
		{
			var l = s as kOS.Safe.Encapsulation.ListValue;
			if (l == null) throw new InvalidCastException("FAMSTART: " + k + " is not a list");
			var r = new double[l.Count];
			for (int i = 0; i < l.Count; i++) r[i] = Num(l[i], k);
			return r;
		}

		static double[][] Table(kOS.Safe.Encapsulation.Structure s, string k)
		{
			var l = s as kOS.Safe.Encapsulation.ListValue;
			if (l == null) throw new InvalidCastException("FAMSTART: " + k + " is not a list");
			var t = new double[l.Count][];
			for (int i = 0; i < l.Count; i++) t[i] = Row(l[i], k);
			if (t.Length == 0) throw new ArgumentException("FAMSTART: " + k + " is empty");
			return t;
		}

		//  Every field named in FamConsts.Names comes from the lexicon under its own name,
		//  so the .ks and the C# cannot spell a constant differently.

		//  The self-contained entry point.  Everything a FAM job needs is supplied as
		//  arguments.
		//
		//  pres -- atmosphere pressure as a function of altitude.  The lexicon's "pres"
		//  table, when present, replaces it.

		public static void Start(FamHandle h, kOS.Safe.Encapsulation.Lexicon l, Func<double,double> pres, bool threaded)
		{
			var c = new FamConsts();
			double u;
			// Every name is required; a missing one throws, naming it. The field's declared type
			// picks the reader, and any unmatched type is read as a table.
			foreach (string name in FamConsts.Names())
			{
				var s = Get(l, name);
				var kind = typeof(FamConsts).GetField(name);
				if (kind.FieldType == typeof(double))      { u = Num(s, name);             c.Set(name, u); }
				else if (kind.FieldType == typeof(bool))
				{
					var b = s as kOS.Safe.Encapsulation.BooleanValue;
					if (b == null) throw new InvalidCastException("FAMSTART: " + name + " is not a boolean");
					c.Set(name, b.Value);
				}
				else if (kind.FieldType == typeof(Vec3))   c.Set(name, Vec(s, name));
				else if (kind.FieldType == typeof(double[])) c.Set(name, Row(s, name));
				else                                      c.Set(name, Table(s, name));     //  double[][]
			}

			{
				//  TAL is an empty list, or its three values
				double[] tal = Row(Get(l, "tal"), "tal");
				// "tal" is required even when unused. An empty list leaves TAL and its values as
				// FamConsts sets them.
				if (tal.Length == 3) { c.TAL = true; c.TAL_A0 = tal[0]; c.TAL_VALPD1 = tal[1]; c.TAL_VALPD2 = tal[2]; }
				else if (tal.Length != 0)
					throw new ArgumentException("FAMSTART: tal wants LIST() or LIST(TAL_A0, TAL_VALPD1, TAL_VALPD2)");

				//  The "pres" table, when present, replaces the given pressure function.
				if (l.ContainsKey(new kOS.Safe.Encapsulation.StringValue("pres")))
				{
					double[][] keys = Table(Get(l, "pres"), "pres");
					// The table is read once here and consulted on every call. The factor is
					// 1/101.325, so a table value of 101.325 comes out as 1.
					pres = x => FamConsts.SqaCurve(keys, x) * 0.009869232667160128;
				}
				if (pres == null) throw new ArgumentException("FAMSTART: no pressure");
				c.AltPres = pres;
			}

			var B = (kOS.Safe.Encapsulation.ListValue)Get(l, "FAM_BANKS");
			// The script's own bank values are kept, so Member and End hand back the very
			// structures the script passed in.
			h.Banks = new kOS.Safe.Encapsulation.Structure[B.Count];
			for (int i = 0; i < B.Count; i++) h.Banks[i] = B[i];

			var job = new FamJob(c);
			// The handle gets the job before Start runs, so a throw from the coast still leaves
			// the job on the handle.
			h.Job = job;
			job.Start(Vec(Get(l, "rv"), "rv"), Vec(Get(l, "vv"), "vv"), threaded);
		}

		//  ----------------------------------------------------------------
		//  numbers out, in the forms the rest of the scripts consume

		static kOS.Safe.Encapsulation.ListValue L(double[] a)
		{
			var v = new kOS.Safe.Encapsulation.ListValue();
			foreach (double u in a) v.Add(kOS.Safe.Encapsulation.ScalarValue.Create(u));
			return v;
		}
		static kOS.Safe.Encapsulation.ListValue L(List<double> a) { return L(a.ToArray()); }

		public static kOS.Suffixed.Vector V(Vec3 v) { return new kOS.Suffixed.Vector(v.X, v.Y, v.Z); }

		public static kOS.Safe.Encapsulation.ListValue Member(FamHandle h, int k)
		{
			var m = h.Job.M[k];
			// Member refuses a failed member. Trace and End only need it finished, so they also
			// return a failed member's values.
			if (!m.Done || m.Error != "") throw new InvalidOperationException("member " + k + " is not done");
			var r = new kOS.Safe.Encapsulation.ListValue();
			// Member k's bank is Banks[FAM_ORDER[k]], not Banks[k].
			r.Add(h.Banks[(int)h.Job.C.FAM_ORDER[k]]);
			r.Add(L(m.VS)); r.Add(L(m.DS)); r.Add(L(m.SS)); r.Add(L(m.RG)); r.Add(L(m.BK));
			r.Add(L(m.ALTS));
			return r;
		}

		public static kOS.Safe.Encapsulation.ListValue Trace(FamHandle h, int k)
		{
			var m = h.Job.M[k];
			if (!m.Done) throw new InvalidOperationException("member " + k + " is not done");
			var r = new kOS.Safe.Encapsulation.ListValue();
			r.Add(L(m.TR_V)); r.Add(L(m.TR_D)); r.Add(L(m.TR_S));
			r.Add(L(m.TR_A)); r.Add(L(m.TR_ARC)); r.Add(L(m.TR_BK));
			return r;
		}

		//  what the burn loop is entered with
		public static kOS.Safe.Encapsulation.Lexicon End(FamHandle h, int k)
		{
			var m = h.Job.M[k];
			if (!m.Done) throw new InvalidOperationException("member " + k + " is not done");
			var r = new kOS.Safe.Encapsulation.Lexicon();
			Action<string, kOS.Safe.Encapsulation.Structure> add =
				(n, s) => r.Add(new kOS.Safe.Encapsulation.StringValue(n), s);
			add("IR", V(m.IR)); add("IV", V(m.IV)); add("PR", V(m.PR)); add("PV", V(m.PV));
			add("IT", kOS.Safe.Encapsulation.ScalarValue.Create(m.IT));
			add("IARC", kOS.Safe.Encapsulation.ScalarValue.Create(m.IARC));
			add("IBK", h.Banks[(int)h.Job.C.FAM_ORDER[k]]);
			add("PT", kOS.Safe.Encapsulation.ScalarValue.Create(m.PT));
			add("PA", kOS.Safe.Encapsulation.ScalarValue.Create(m.PA));
			add("PVR", kOS.Safe.Encapsulation.ScalarValue.Create(m.PVR));
			add("PARC", kOS.Safe.Encapsulation.ScalarValue.Create(m.PARC));
			add("FAM_ARC", kOS.Safe.Encapsulation.ScalarValue.Create(m.FAM_ARC));
			add("BANK_NOW", kOS.Safe.Encapsulation.ScalarValue.Create(m.BANK_NOW));
			add("BANK_PRE", kOS.Safe.Encapsulation.ScalarValue.Create(m.BANK_PRE));
			add("MEMBER_BANK", h.Banks[(int)h.Job.C.FAM_ORDER[k]]);
			add("TRACE_K", kOS.Safe.Encapsulation.ScalarValue.Create(m.TRACE_K));
			add("TERM_ALT", kOS.Safe.Encapsulation.ScalarValue.Create(m.TERM_ALT));
			add("TERM_VEL", kOS.Safe.Encapsulation.ScalarValue.Create(m.TERM_VEL));
			add("TERM_WHY", new kOS.Safe.Encapsulation.StringValue(m.TERM_WHY));
			add("HINT_RHO", kOS.Safe.Encapsulation.ScalarValue.Create(m.HINT_RHO));
			add("TAL_FAM_VI", kOS.Safe.Encapsulation.ScalarValue.Create(m.TAL_FAM_VI));
			add("STEPS", kOS.Safe.Encapsulation.ScalarValue.Create((double)m.Steps));
			add("IOK", new kOS.Safe.Encapsulation.BooleanValue(m.IOK));
			add("IDONE", new kOS.Safe.Encapsulation.BooleanValue(m.IDONE));
			add("HAVEPREV", new kOS.Safe.Encapsulation.BooleanValue(m.HAVEPREV));
			add("STARTED", new kOS.Safe.Encapsulation.BooleanValue(m.STARTED));
			return r;
		}
	}
}
