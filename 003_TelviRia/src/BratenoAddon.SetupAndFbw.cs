/*
 * Exposes the Brateno kOS addon's script suffixes and holds the fly-by-wire channel's static
 * state, which the hand-off hold, ascent DAP, OPS-2 DAP and station-keeping controllers share.
 * YjFbw runs on the vessel's fly-by-wire event: it records the pilot's input, ticks whichever
 * controllers are on, then writes each axis command that was stamped within FB_FRESH seconds.
 * YjAxes saves each non-payload RCS module's axis flags, turns them off, and restores them when
 * switched off. SETUP must succeed before FTS, which reads every input on the calling thread and
 * runs the job on the thread pool. TGSETUP must succeed before TGCYCLE, GRTG or GRTGE5.
 */
using kOS;
using kOS.AddOns;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Suffixed;
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelviRia
{
	public partial class BratenoAddon: Addon
	{
		// The yaw-jet / fly-by-wire channel: the controllers' pitch/roll (fb) and yaw (yj) commands
		// with their UT stamps, the pilot's input as YjFbw last read it, and the RCS axes YAWJETAXES
		// saved. A stamp far in the past reads as never set.
		static Vessel yjVessel;
		/// <summary>
		/// Index 0 is pitch and index 1 is roll, matching the order YjFbw reads and writes them.
		/// </summary>
		static readonly double[] fbCmd = new double[2], fbPilot = new double[2], fbTrim = new double[2];
		/// <summary>
		/// Starting at -1e9 puts now minus stamp far past FB_FRESH, so no pitch or roll command is
		/// written until a controller stamps one.
		/// </summary>
		static readonly double[] fbT = new double[] { -1e9, -1e9 };
		static object fbGmb, yjGmb;
		static double yjCmd, yjPilot, yjTrim, yjT = -1e9, yjFixT = Double.NaN;
		/// <summary>
		/// Station-keeping translation as YjFbw last read it; fxT is restamped on every fly-by-wire
		/// call.
		/// </summary>
		static readonly double[] fxPilot = new double[3];
		static double fxT = -1e9;
		/// <summary>
		/// Keyed by module, holding five flags in the order pitch, roll, X, Y, Z; YjAxes restores
		/// them from this order.
		/// </summary>
		static readonly Dictionary<ModuleRCS, bool[]> yjSaved = new Dictionary<ModuleRCS, bool[]>();
		static bool yjOrderLogged;
		static int YjQuiet;
		// A command older than this (s of UT) is stale and leaves the control state alone.
		const double FB_FRESH = 0.5;

		// SETUP's constants (null until a SETUP completes) and TGSETUP's guidance.
		FtsConsts consts;
		Taemg tgm;
		string tgErr = "";

		/// <summary>
		/// Switching on saves and clears the RCS axis flags of v; switching off stops the three
		/// controllers, zeroes every command and stamp, unhooks the handler and restores the saved
		/// flags, and v is not used.
		/// </summary>
		static void YjAxes(Vessel v, bool on)
		{
			if (on == false)
			{
				HoOff("YAWJETAXES");
				AsdOff("YAWJETAXES");
				O2dOff("YAWJETAXES");
				yjCmd = 0d;
				yjPilot = 0d;
				yjTrim = 0d;
				yjGmb = null;
				for (int i = 0; i < 2; i++)
				{
					fbCmd[i] = 0d;
					fbPilot[i] = 0d;
					fbTrim[i] = 0d;
					// Resetting the stamps makes any later command count as stale until a
					// controller writes a new one.
					fbT[i] = -1e9;
				}
				fxT = -1e9;
				fxPilot[0] = 0d;
				fxPilot[1] = 0d;
				fxPilot[2] = 0d;
				fbGmb = null;
				yjOrderLogged = false;
				yjFixT = Double.NaN;
				YjQuiet = 0;
				if (yjVessel != null)
				{
					yjVessel.OnFlyByWire -= YjFbw;
				}
				yjVessel = null;
				foreach (KeyValuePair<ModuleRCS, bool[]> kv in yjSaved)
				{
					// A destroyed Unity object compares equal to null, so modules from parts lost
					// since saving are skipped.
					if (!(kv.Key == null))
					{
						ModuleRCS part = kv.Key;
						bool[] axes = kv.Value;
						part.enablePitch = axes[0];
						part.enableRoll = axes[1];
						part.enableX = axes[2];
						part.enableY = axes[3];
						part.enableZ = axes[4];
					}
				}
				UnityEngine.Debug.Log("[TelviRia] yaw jets off: " + yjSaved.Count + " RCS parts' own axes back");
				// Clearing after the restore lets the next switch-on save the flags as they are
				// then.
				yjSaved.Clear();
			}
			else
			{
				if (v == null)
				{
					// With no vessel the saved flags and hook stay as they were.
					return;
				}
				bool shuttle = PayloadRcs.IsShuttle(v);
				foreach (Part p in v.parts)
				{
					foreach (PartModule m in p.Modules)
					{
						ModuleRCS r = m as ModuleRCS;
						// A module already saved is skipped, so a second switch-on cannot
						// overwrite its original flags with the falses set below.
						if (!(r == null) && !yjSaved.ContainsKey(r) && !PayloadRcs.IsPayload(shuttle, p))
						{
							yjSaved[r] = new bool[]
							{
								r.enablePitch,
								r.enableRoll,
								r.enableX,
								r.enableY,
								r.enableZ
							};
							// enableYaw is not touched, so these jets keep their own yaw setting
							// and lose the other five axes.
							r.enablePitch = false;
							r.enableRoll = false;
							r.enableX = false;
							r.enableY = false;
							r.enableZ = false;
						}
					}
				}
				UnityEngine.Debug.Log("[TelviRia] yaw jets on: " + yjSaved.Count + " RCS parts on yaw only");
				return;
			}
		}

		/// <summary>
		/// Registers this file's suffixes, then each Register helper adds its own group.
		/// </summary>
		public BratenoAddon(SharedObjects shared): base(shared)
		{
			AddSuffix("SETUP", new OneArgsSuffix<Lexicon>(Setup));
			AddSuffix("FTS", new OneArgsSuffix<FtsHandle, Lexicon>(StartFts));
			AddSuffix("READY", new Suffix<BooleanValue>(delegate()
			{
				// True only after a SETUP whose ReadConsts finished.
				return consts != null;
			}));
			AddSuffix("TGSETUP", new TwoArgsSuffix<BooleanValue, StringValue, StringValue>(TgSetup));
			AddSuffix("TGREADY", new Suffix<BooleanValue>(delegate()
			{
				return tgm != null;
			}));
			AddSuffix("TGERROR", new Suffix<StringValue>(delegate
			{
				return new StringValue(tgErr);
			}));
			AddSuffix("TGCYCLE", new ThreeArgsSuffix<StringValue, Lexicon, Lexicon, ListValue>(TgCycle));
			AddSuffix("GRTG", new OneArgsSuffix<Structure, ListValue>(l => TgGrtls(l, false)));
			AddSuffix("GRTGE5", new OneArgsSuffix<Structure, ListValue>(l => TgGrtls(l, true)));
			RegisterAl();
			RegisterFam();
			RegisterDap();
			RegisterPeg();
			RegisterPad();
			RegisterAoa();
			RegisterDeorbit();
			RegisterAd();
			RegisterEntry();
			RegisterGrtls();
			RegisterTd();
			RegisterRtls();
			RegisterTj();
			RegisterEd();
			RegisterTraj();
			RegisterCape();
			RegisterFar();
			RegisterYawJet();
			RegisterEngInd();
			RegisterHoHold();
			RegisterGrd();
			RegisterHoHud();
			RegisterAscCss();
			RegisterAscDap();
			RegisterRcsDv();
			RegisterRw();
			RegisterAscHud();
			RegisterLever();
			RegisterArm();
			RegisterKeys();
			RegisterPr();
			RegisterOd();
			RegisterO2Dap();
			RegisterRails();
			RegisterOmsLine();
			RegisterO2Burn();
			RegisterSnd();
			RegisterFail();
			RegisterRcsMap();
			RegisterPaint();
			RegisterWApply();
			RegisterHudWin();
			RegisterAscMeco();
			RegisterProx();
			RegisterScreen();
			RegisterGuiScale();
			RegisterDrain();
		}

		/// <summary>
		/// Merges the atmosphere text over the constants text, so a key in both takes the
		/// atmosphere value, then builds the guidance from the merged table.
		/// </summary>
		BooleanValue TgSetup(StringValue constText, StringValue atmText)
		{
			BooleanValue booleanValue;
			try
			{
				Dictionary<string, object> d = KsConst.Parse(constText.ToString());
				foreach (KeyValuePair<string, object> kv in KsConst.Parse(atmText.ToString()))
				{
					d[kv.Key] = kv.Value;
				}
				tgm = new Taemg(d);
				tgErr = "";
				booleanValue = BooleanValue.True;
			}
			catch (Exception ex)
			{
				tgm = null;
				// On failure the guidance is dropped and the error kept for TGERROR and for
				// TGCYCLE's reply.
				tgErr = ex.GetType().Name + ": " + ex.Message;
				booleanValue = BooleanValue.False;
			}
			return booleanValue;
		}

		/// <summary>
		/// Returns an empty string on success; otherwise a message that TGERROR also reflects.
		/// </summary>
		StringValue TgCycle(Lexicon tg, Lexicon st, ListValue gl)
		{
			StringValue reply;
			try
			{
				if (tgm == null)
				{
					reply = new StringValue("TGSETUP first (" + tgErr + ")");
				}
				else
				{
					TaemgKos.Cycle(tgm, tg, st, gl);
					reply = new StringValue("");
				}
			}
			catch (Exception ex)
			{
				// A cycle failure keeps tgm, so the next cycle still runs; only tgErr changes.
				tgErr = ex.GetType().Name + ": " + ex.Message;
				reply = new StringValue("error " + tgErr);
			}
			return reply;
		}

		/// <summary>
		/// GRTG(list of 10) gives the GRTLS TAEM step's lexicon, GRTGE5(list of 4) the E5 number,
		/// both on TGSETUP's guidance; a failure gives "error ..." as TGCYCLE does.
		/// </summary>
		Structure TgGrtls(ListValue a, bool e5)
		{
			try
			{
				if (tgm == null) return new StringValue("TGSETUP first (" + tgErr + ")");
				// E5 returns a scalar; the other path returns the step's structure directly.
				return e5 ? (Structure)ScalarValue.Create(TaemgKos.GrtlsE5(tgm, a)) : TaemgKos.Grtls(tgm, a);
			}
			catch (Exception ex)
			{
				tgErr = ex.GetType().Name + ": " + ex.Message;
				return new StringValue("error " + tgErr);
			}
		}

		public override BooleanValue Available()
		{
			return BooleanValue.True;
		}

		static double D(Lexicon l, string k)
		{
			// A value that is not a kOS scalar throws an InvalidCastException, which the calling
			// suffix's catch handles.
			return ((ScalarValue)l[new StringValue(k)]).GetDoubleValue();
		}

		static double[] DL(Lexicon l, string k)
		{
			// Every element must be a scalar; an empty list gives an empty array.
			ListValue list = (ListValue)l[new StringValue(k)];
			double[] values = new double[list.Count];
			for (int i = 0; i < list.Count; i++)
			{
				values[i] = ((ScalarValue)list[i]).GetDoubleValue();
			}
			return values;
		}

		static Vec3 VV(Structure s)
		{
			Vector3d v3d = ((Vector)s).ToVector3D();
			return new Vec3(v3d.x, v3d.y, v3d.z);
		}

		void Setup(Lexicon l)
		{
			try
			{
				// Any failure leaves consts null, so READY is false and FTS refuses; Peg fields
				// assigned before the failure keep their new values.
				ReadConsts(l);
			}
			catch (Exception)
			{
				consts = null;
			}
		}

		private void ReadConsts(Lexicon l)
		{
			var fc = new FtsConsts();
			// Walks FtsConsts' public fields by reflection and matches each name to a key with the
			// "ASC_" prefix.
			foreach (var f in typeof(FtsConsts).GetFields())
			{
				var k = new StringValue("ASC_" + f.Name);
				// Only double fields whose "ASC_" key is present are set; absent keys keep
				// FtsConsts defaults, and a constant (EU) is never set, as PadC skips it.
				if (f.FieldType == typeof(double) && !f.IsLiteral && l.ContainsKey(k))
				{
					f.SetValue(fc, D(l, "ASC_" + f.Name));
				}
			}
			// These array keys and the Peg keys below are required; a missing one throws, and
			// Setup then sets consts to null.
			fc.LNRHO = DL(l, "ASC_ARD_LNRHO");
			fc.AS = DL(l, "ASC_ARD_AS");
			fc.CDM = DL(l, "ASC_ARD_CDM");
			// Peg's fields are static, so these values apply to every Peg user, not only this
			// addon instance.
			Peg.DTMAX = D(l, "ASC_DTMAX");
			Peg.DTMIN = D(l, "ASC_DTMIN");
			Peg.NSEG = D(l, "ASC_NSEG");
			Peg.AL = D(l, "ASC_AL");
			Peg.ETB = D(l, "ASC_ETB");
			Peg.KMISS = D(l, "ASC_KMISS");
			Peg.RHOMAG = D(l, "ASC_RHOMAG");
			Peg.PHIDOT_MAX = D(l, "ASC_PHIDOT_MAX");
			Peg.EPSTGO = D(l, "ASC_EPSTGO");
			Peg.DTRD = D(l, "ASC_DTRD");
			// Assigned last, so consts is only set once every read has succeeded.
			consts = fc;
		}

		static TalSite Site(Lexicon tl)
		{
			return new TalSite
			{
				Ef = VV(tl[new StringValue("ef")]),
				W = D(tl, "w"),
				A = DL(tl, "A"),
				VMIN = D(tl, "VMIN"),
				VMAX = D(tl, "VMAX"),
				CRMAX = D(tl, "CRMAX"),
				RDMAG = D(tl, "RDMAG"),
				GAMD = D(tl, "GAMD")
			};
		}

		/// <summary>
		/// Kick off an FTS run. Expects the lexicon ONLY, with the TAL keys inside "tl".
		/// </summary>
		FtsHandle StartFts(Lexicon a)
		{
			// The handle exists before anything is read, so every failure reaches the script
			// through it instead of as a thrown error.
			var h = new FtsHandle();
			try
			{
				return QueueFts(a, h);
			}
			catch (Exception ex)
			{
				h.Fail(ex.Message); // construction can throw before the pool even starts
				return h;
			}
		}
		private FtsHandle QueueFts(Lexicon a, FtsHandle h)
		{
			if (consts == null) throw new InvalidOperationException("ADDONS:BRATENO:SETUP first");
			string md = ((StringValue)a[new StringValue("md")]).ToString();
			// "tl" is only read in TAL mode; other modes pass no site.
			TalSite tal = md == "TAL" ? Site((Lexicon)a[new StringValue("tl")]) : null;
			ListValue steer = (ListValue)a[new StringValue("steer")];
			ListValue oo = (ListValue)a[new StringValue("o")];
			// Exactly two entries give the pair; any other count, such as an empty list, passes
			// null.
			var o = oo.Count == 2
				? new double[] { ((ScalarValue)oo[0]).GetDoubleValue(), ((ScalarValue)oo[1]).GetDoubleValue() }
				: null;
			Lexicon m = (Lexicon)a[new StringValue("m")];
			// Every value is copied out of kOS structures here on the calling thread, so the pool
			// thread never touches the lexicon.
			var job = new FtsJob(consts, md, tal,
				(int)D(a, "e"), D(a, "K"), D(a, "t"), VV(a[new StringValue("r")]), VV(a[new StringValue("v")]),
				D(a, "et"), D(a, "mc"), D(a, "res"), VV(a[new StringValue("iy")]),
				VV(steer[0]), VV(steer[1]), ((ScalarValue)steer[2]).GetDoubleValue(), o,
				D(m, "f1"), D(m, "vex"));
			job.ts = D(a, "ts");
			if (a.ContainsKey(new StringValue("dt"))) job.hstep = D(a, "dt"); // sampling step, optional
			if (a.ContainsKey(new StringValue("hf"))) job.hfloor = D(a, "hf");
			// Returns at once; the script polls the handle while Run works on a pool thread.
			ThreadPool.QueueUserWorkItem(_ => h.Run(job));
			return h;
		}

		void RegisterRcsDv()
		{
			// RCS ΔV tally: [dvx,dvy,dvz,ticks].
			AddSuffix("RCSDV", new Suffix<ListValue>(delegate()
			{
				// The list is dvx, dvy, dvz, then the tick count.
				ListValue l = new ListValue();
				l.Add(ScalarValue.Create(RcsDv.Sum.x));
				l.Add(ScalarValue.Create(RcsDv.Sum.y));
				l.Add(ScalarValue.Create(RcsDv.Sum.z));
				l.Add(ScalarValue.Create(RcsDv.Ticks));
				return l;
			}));
		}

		static BooleanValue LeverLive()
		{
			return new BooleanValue(AfbwThrottle.LeverLive);
		}

		// LEVERLIVE: whether the throttle lever reports a real position.
		void RegisterLever()
		{
			AddSuffix("LEVERLIVE", new Suffix<BooleanValue>(LeverLive));
		}

		// The fly-by-wire channel's suffixes: the RCS jets on yaw only, the vessel's authority per
		// axis (FBWAUTH, deg/s^2), the pilot's stick as the channel last read it (FBWPILOT), and the
		// stock-like surface authority of SockFarTrim (FBWAUTHS, the same units; FAR's own estimate
		// when that is off, FBWAUTHSON false).
		void RegisterYawJet()
		{
			// Returns true while any modules are saved; switching off clears the table, so it then
			// returns false.
			AddSuffix("YAWJETAXES", new OneArgsSuffix<BooleanValue, BooleanValue>(delegate(BooleanValue on)
			{
				YjAxes(shared.Vessel, on.Value);
				return new BooleanValue(yjSaved.Count > 0);
			}));
			AddSuffix("FBWAUTH", new Suffix<ListValue>(() => FbAuth(shared.Vessel)));
			AddSuffix("FBWPILOT", new Suffix<ListValue>(delegate()
			{
				ListValue l = new ListValue();
				l.Add(ScalarValue.Create(fbPilot[0]));
				l.Add(ScalarValue.Create(fbPilot[1]));
				l.Add(ScalarValue.Create(yjPilot));
				return l;
			}));
			AddSuffix("FBWAUTHSON", new Suffix<BooleanValue>(() => new BooleanValue(FarTrimAuthOn(shared.Vessel))));
			AddSuffix("FBWAUTHS", new Suffix<ListValue>(delegate()
			{
				Vessel v = shared.Vessel;
				// Without SockFarTrim's stock authority the all-provider estimate is returned
				// instead.
				if (!FarTrimAuthOn(v)) return FbAuth(v);
				PartModule m = FarTrim(v);
				// StockAuth is called by reflection and must return a Vector3d of torques per
				// axis.
				Vector3d t = (Vector3d)m.GetType().GetMethod("StockAuth").Invoke(m, null);
				UnityEngine.Vector3 moi = v.MOI;
				ListValue l = new ListValue();
				// kN m over t m^2 is rad/s^2; an axis without inertia gives 0.
				for (int i = 0; i < 3; i++) l.Add(ScalarValue.Create(moi[i] > 1e-06 ? t[i] / moi[i] * 180d / Math.PI : 0d));
				return l;
			}));
		}

		static bool FarTrimAuthOn(Vessel v)
		{
			PartModule m = FarTrim(v);
			// Null when the vessel has no such module; StockAuthOn is called by reflection.
			return m != null && (bool)m.GetType().GetMethod("StockAuthOn").Invoke(m, null);
		}

		/// <summary>
		/// Mean of positive and negative torque magnitudes per axis over MOI, in deg/s², every torque
		/// provider counted: x pitch, y roll, z yaw.
		/// </summary>
		static ListValue FbAuth(Vessel v)
		{
			UnityEngine.Vector3 pos = UnityEngine.Vector3.zero, neg = UnityEngine.Vector3.zero;
			foreach (Part p in v.parts)
				foreach (PartModule m in p.Modules)
				{
					ITorqueProvider tp = m as ITorqueProvider;
					// Disabled modules add no authority.
					if (tp == null || !m.isEnabled) continue;
					UnityEngine.Vector3 a, b;
					// A provider that throws is left out of the sum.
					try { tp.GetPotentialTorque(out a, out b); } catch (Exception) { continue; }
					// Taking absolute values per component stops opposite-signed torques from
					// cancelling.
					pos += new UnityEngine.Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
					neg += new UnityEngine.Vector3(Math.Abs(b.x), Math.Abs(b.y), Math.Abs(b.z));
				}
			ListValue l = new ListValue();
			for (int i = 0; i < 3; i++)
			{
				// For example, pos 10 and neg 6 kN m give t = 8; with moi 4 that is 2 rad/s² or
				// about 114.6 deg/s².
				double t = 0.5 * (pos[i] + neg[i]), moi = v.MOI[i];
				l.Add(ScalarValue.Create(moi > 1e-06 && !double.IsNaN(t) && !double.IsInfinity(t) ? t / moi * 180d / Math.PI : 0d));
			}
			return l;
		}

		static double FbClamp(double x)
		{
			// Clamps to [-1, 1]; for example 1.3 gives 1 and -0.2 stays -0.2.
			return Math.Max(-1d, Math.Min(1d, x));
		}

		/// <summary>
		/// Hooks YjFbw on the vessel, once, and off the previous vessel.
		/// </summary>
		static void FbHook(Vessel v)
		{
			// Removing before adding leaves exactly one subscription on v even when FbHook is
			// called again.
			if (yjVessel != null && yjVessel != v) yjVessel.OnFlyByWire -= YjFbw;
			v.OnFlyByWire -= YjFbw;
			v.OnFlyByWire += YjFbw;
			yjVessel = v;
		}

		/// <summary>
		/// The channel's fly-by-wire handler. It reads the pilot's input as it arrives, runs the
		/// controllers that are on (hand-off hold, ascent DAP, OPS-2 DAP, station keeping), then puts
		/// each fresh command on its axis; a stale axis keeps what it had. With every controller off
		/// it unhooks itself.
		/// </summary>
		static void YjFbw(FlightCtrlState s)
		{
			double now = Planetarium.GetUniversalTime();
			// The pilot's input is recorded before any controller runs, so FBWPILOT reports the
			// stick rather than a command.
			fbPilot[0] = s.pitch;
			fbPilot[1] = s.roll;
			yjPilot = s.yaw;
			// The translation in the station-keeping core's axes: X and Z negated, as PxTick reads it.
			fxPilot[0] = -s.X;
			fxPilot[1] = s.Y;
			fxPilot[2] = -s.Z;
			fxT = now;
			// Controllers run after the pilot's input is read and before commands are written, so
			// a command stamped this tick is applied this tick.
			if (hoOn) HoTick(s, now);
			if (asdOn) AsdTick(s, now);
			if (o2dOn) O2dTick(s, now);
			if (pxOn) PxPre(now);
			if (pxOn) PxTick(s, now);
			// With a stamp at UT 100.0, a tick at 100.4 writes the command, while one at 100.6
			// leaves the existing pitch value in place.
			if (now - fbT[0] <= FB_FRESH) s.pitch = (float)fbCmd[0];
			if (now - fbT[1] <= FB_FRESH) s.roll = (float)fbCmd[1];
			if (now - yjT <= FB_FRESH) s.yaw = (float)yjCmd;
			// With no controller on, the handler removes itself so the vessel flies on its own
			// inputs.
			if (!hoOn && !asdOn && !o2dOn && !pxOn)
			{
				if (yjVessel != null) yjVessel.OnFlyByWire -= YjFbw;
				yjVessel = null;
			}
		}

		ListValue ArmRate(ListValue l, ScalarValue t)
		{
			return ArmCmd(l, t, false, null);
		}

		ListValue ArmGoto(ListValue l, ScalarValue t, ScalarValue b)
		{
			return ArmCmd(l, t, true, b);
		}

		static ListValue ArmState()
		{
			return ArmStateOf(true);
		}

		static BooleanValue ArmAlive()
		{
			// Alive is called only when a live drive exists; the result reports whether one did.
			ArmDriveKsp arm = ArmDriveKsp.Live;
			if (arm != null)
			{
				arm.Alive();
			}
			return new BooleanValue(arm != null);
		}

		static StringValue ArmFree(StringValue w)
		{
			ArmDriveKsp arm = ArmDriveKsp.Live;
			if (arm != null)
			{
				// The reason is prefixed with "kOS: "; the suffix always returns an empty string.
				arm.Release("kOS: " + w);
			}
			return new StringValue("");
		}

		StringValue AscDapArm(ListValue l)
		{
			return new StringValue(AsdArm(shared.Vessel, l));
		}

		static ScalarValue AscDapTgt(Direction d, ListValue l)
		{
			// Stores the target rotation and the three vectors from list entries 0 to 2, stamped
			// with the current UT.
			asdTgt = d.Rotation;
			asdWff = AsdV(l, 0);
			asdEff = AsdV(l, 1);
			asdAff = AsdV(l, 2);
			asdTgtT = Planetarium.GetUniversalTime();
			return ScalarValue.Create(0);
		}

		static BooleanValue AscDapOff()
		{
			AsdOff("ASCDAPOFF");
			return new BooleanValue(true);
		}

		ListValue AscIhat(ListValue l)
		{
			return AsdIhat(shared.Vessel, l);
		}

		static ListValue AscDapState()
		{
			ListValue l = new ListValue();
			l.Add(new BooleanValue(asdOn));
			l.Add(ScalarValue.Create(asdEng));
			l.Add(ScalarValue.Create(asd.Sat));
			// E and W are turned from radians to degrees by 57.2958; U is passed unscaled.
			l.Add(new Vector(asd.E.x * 57.2958, asd.E.y * 57.2958, asd.E.z * 57.2958));
			l.Add(new Vector(asd.W.x * 57.2958, asd.W.y * 57.2958, asd.W.z * 57.2958));
			l.Add(new Vector(asd.U.x, asd.U.y, asd.U.z));
			l.Add(ScalarValue.Create(asd.Ticks));
			l.Add(new StringValue(asdWhy));
			l.Add(ScalarValue.Create(asdMass));
			return l;
		}

		static StringValue AscMecoSet(ListValue l)
		{
			return new StringValue(AmcSet(l));
		}

		static ScalarValue AscMecoTake()
		{
			// A pending press wins and is cleared in one call; for example, amcPress 0 with
			// amcEarly 2 gives 2, 2, then 0.
			if (amcPress > 0)
			{
				amcPress = 0;
				return ScalarValue.Create(1);
			}
			if (amcEarly > 0)
			{
				amcEarly--;
				return ScalarValue.Create(2);
			}
			return ScalarValue.Create(0);
		}

		static ListValue AscMecoState()
		{
			ListValue l = new ListValue();
			l.Add(ScalarValue.Create(amcMode));
			l.Add(new BooleanValue(amc.Limiting));
			l.Add(ScalarValue.Create(amc.Cap));
			l.Add(ScalarValue.Create(amc.Allowed));
			l.Add(ScalarValue.Create(amc.ANow));
			l.Add(ScalarValue.Create(amcFinal));
			l.Add(ScalarValue.Create(amcLimitedTicks));
			l.Add(new BooleanValue(amc.AtFloor));
			l.Add(ScalarValue.Create(amc.ALimit));
			l.Add(new BooleanValue(amc.Gate));
			return l;
		}

		static Vector3d DapVecIn(Structure s)
		{
			return ((Vector)s).ToVector3D();
		}

		static Structure DapVecOut(Vector3d v)
		{
			return new Vector(v);
		}

		string DapFtCols()
		{
			return FtGroundCols(shared.Vessel);
		}

		Structure DapTick(ListValue l)
		{
			return dapHost.Tick(shared.Cpu, l);
		}

		StringValue DapError()
		{
			return new StringValue(dapHost.Error);
		}

		static BooleanValue DapReady()
		{
			// Always true.
			return BooleanValue.True;
		}

		ScalarValue DapN()
		{
			return ScalarValue.Create(dapHost.Ticks);
		}

		ScalarValue EngInd(StringValue s, ScalarValue p)
		{
			return ScalarValue.Create(EiSet(shared.Vessel, s.ToString(), p.GetDoubleValue()));
		}

		static BooleanValue OmsHoldSet(BooleanValue a)
		{
			return new BooleanValue(OmsHold.Set(a));
		}

		static BooleanValue OmsHoldOff()
		{
			return new BooleanValue(OmsHold.Off());
		}

		Func<double, double> MainBodyPres()
		{
			// Pressure as a function for the vessel's current main body.
			return PresTab.Of(shared.Vessel.mainBody);
		}

		static Vector3d EntryVecIn(Structure s)
		{
			return ((Vector)s).ToVector3D();
		}

		static Structure EntryVecOut(Vector3d v)
		{
			return new Vector(v);
		}
	}
}
