/*
 * Runs one control step of an autopilot for a kOS host. Tick clears the per-tick buffers, Load
 * copies every constant and carried state value out of the host into fields and snapshots the
 * state, Body runs the pitch, lateral, speedbrake, rudder and brake laws on the 23 reads,
 * CheckFinite throws on any non-finite state, and Commit writes back only what differs from the
 * snapshot. The dLast reset, the brake levels and the log row are handed over after Commit, and no
 * host write is reached before it, so a throw leaves the host's state as it was. The keyboard
 * filter, the gate timer, the roll-command memory and the table caches live only in the instance.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    /// <summary>
    /// One pass of the digital autopilot.  Each tick the host's constants and the carried state
    /// are read, the pitch, roll/yaw, speedbrake, rudder and wheel-brake laws run, the changed
    /// state is written back, and the seven surface angles plus the queued actions are returned.
    /// </summary>
    public class Dap
    {
        /// <summary>
        /// Marks an output slot that setAng left alone this tick; Tick fills all seven slots with
        /// it before Body runs.
        /// </summary>
        public const double NOWRITE = -1e+09;
        /// <summary>
        /// Seven commas, written in place of the extra columns when ftCols is not used, so the log
        /// row keeps the same column count.
        /// </summary>
        public const string FT_NONE = ",,,,,,,";
        private const double PI = 3.141592653589793;
        private const double RADTODEG = 57.29577951308232;
        /// <summary>
        /// Atmospheres to kPa: dapMach scales both pressure reads by it (times 1000 for Pa), and
        /// Body turns the dynamic-pressure read into kPa with it.
        /// </summary>
        private const double ATMTOKPA = 101.325;

        // action codes queued for the host
        private const int ACT_LOCK = 1;
        private const int ACT_SAS = 2;
        private const int ACT_BRAKES = 3;
        private const int ACT_GIMBAL_UNLOCK = 4;
        private const int ACT_TEXT = 5;
        private const int ACT_SET = 6;
        private const int ACT_FLAP = 7;
        private const int ACT_BRAKE = 8;
        private const int ACT_STATUS = 9;
        private const int ACT_LOGLINE = 10;
        private const int ACT_PRINT = 11;
        private const int ACT_FLUSH = 12;

        /// <summary>
        /// Keys sent with ACT_SET and ACT_TEXT to name the pitch, roll/yaw, speedbrake and rollout
        /// selections.
        /// </summary>
        private const string LV_P = "P";
        private const string LV_R = "R";
        private const string LV_SB = "Sb";
        private const string LV_CL = "Cl";
        /// <summary>
        /// Keys of bkSet and of the host's dBkLast lexicon, one per brake: left main, right main
        /// and nose.
        /// </summary>
        private const string KEY_BK_L = "L";
        private const string KEY_BK_R = "R";
        private const string KEY_BK_N = "N";
        /// <summary>
        /// Indexes into ang; the elevon rows of dElv take slots from 0 up by their row index, and
        /// these three name the flap and the two rudder panels.
        /// </summary>
        private const int SLOT_FLAP = 4;
        private const int SLOT_R0 = 5;
        private const int SLOT_R1 = 6;

        /// <summary>
        /// When set, called while hdWow holds to append extra columns to the log row; otherwise
        /// FT_NONE is appended.
        /// </summary>
        public Func<string> ftCols;

        /// <summary>
        /// Set at the start of each Tick so that Body converts vectors through the same host the
        /// state came from.
        /// </summary>
        private IDapEnv env;
        /// <summary>
        /// The action frames queued during this pass; a new list each Tick, returned as the eighth
        /// element of the output.
        /// </summary>
        private ListValue acts;
        /// <summary>
        /// Set by a speedbrake button press; setAng then skips its dLast comparison and Tick
        /// replaces dLast with an empty Lexicon after Commit.
        /// </summary>
        private bool dLastCleared;
        /// <summary>
        /// The CSV log row built this tick, or null; Tick appends it to dRows after Commit.
        /// </summary>
        private string rowAdd;
        /// <summary>
        /// Copies of reads 16 and 17, cleared or set in Body as soon as the matching action is
        /// queued so later steps and the log row see the new state.
        /// </summary>
        private bool sasNow;
        private bool brakesNow;
        /// <summary>
        /// The host time of this tick (read 15); kbAxis, the ramps and the latches measure their
        /// intervals against it.
        /// </summary>
        private double tNow;
        /// <summary>
        /// Up, north and the velocity vector of this tick, kept in fields so that dapBank, hdgNow
        /// and clGeom can use them without passing them on.
        /// </summary>
        private Vector3d upV;
        private Vector3d northV;
        private Vector3d vsV;
        /// <summary>
        /// The two runway points from read 22; havePos is false when that read is not a list, and
        /// clGeom then must not run.
        /// </summary>
        private Vector3d thrPos;
        private Vector3d farPos;
        private bool havePos;
        /// <summary>
        /// The roll-rate command of the last tick that ran the automatic bank law; with dPcN it
        /// lets Body difference php only across consecutive ticks.
        /// </summary>
        private double dPcPrev;

        /// <summary>
        /// Keyboard-filter settings, read from the host each tick by Load.
        /// </summary>
        public double KB_MODE, KB_FULL, KB_RISE, KB_MIN, KB_TAP, KB_STEPS, KB_STICK_T;
        public int SW_MASK;
        public double SW_GD_LOST_S;
        public double sHftT, dGdHm, DAP_HUD_STALE_S;
        public int dRudFail;
        public double RUD_ONE_K, RUD_ONE_LIM;
        public bool dLevLive;
        public double AG_KJ, DAP_WARP_KT, DAP_WARP_KT_R, DAP_FF_TAU_SUB, CSS_RMAX, YJ_ACC;
        public double AIL_LIM, AIL_ROOM_MIN, BRK_SF_QK, BRK_SF_QMIN, BRK_SF_RAMP, BRK_TORQUE_K;
        public double CHUTE_GUARD_Q, CHUTE_GUARD_T, CL_HOT, CL_HOT_T, CL_KD, CL_KDR, CL_KP, CL_KPR, CL_KY;
        public double CL_PSI_MAX, CL_RUD_CLOSE_K, CTC_OFF_FT, D_FLUSH, D_LOG_EVERY, D_T;
        public double DAP_BRK_BASE, DAP_FF_TAU_SUP, DAP_RAMP_HOLD, DAP_SUP_MACH, DEMAX;
        public double DR_ACC, DR_ACC_AUTO, DR_FLAP_I, DR_KI, DR_RATE, DR_RATE_SEMI, DR_TRIG, DT;
        public double ELV_LIM, ELV_STICK, FLAP_DB, FLAP_K, FLAP_LIM, FLAP_RATE, FLAP_STICK;
        public double GND_ELV_UP, GND_FLAP_RATE, GND_FLAP_TED, GND_FLAP_TED_MAX, GND_FLAP_THETA;
        public double GND_HOLD_K, GND_HOLD_MAX, GND_HOLD_QMAX, GND_H_FT, GND_OFF_FT, GND_STICK;
        public double GTRA, KA_ALPHA, KA_ALPHA_SUP, KA_PHI, KDEMLIN, LB_FADE, LB_K;
        public double LOOP_P, LOOP_P_SUP, LOOP_R, LR_ELEV, LR_RATE, NOSE_BRK_MAX, P_DB, PATH_TAU;
        public double PED_BETA, PKQ, Q_REF, QB_MIN, QTURN_TAU, R_DB, RHC_FULL;
        public double RUD_CLOSE_LIM, RUD_HALF_LIM, RUD_HINGE_MAX, RUD_LIM, RUD_LIN, RUD_MACH;
        public double RUD_OPEN_K, RUD_OPEN_MAX, RUD_SIGN;
        public double SB_CLOSE_MAX, SB_LEVER_ARM, SB_RATE, SB_RUD_MAX, SB_SPLIT_MIN, SB_SUPER_MACH, SB_SUPER_MAX;
        public double STICK_P_SIGN, STICK_R_SIGN, YJ_KA, YJ_KB, YJ_KR, YJ_MACH, YJ_RUD_MACH, YAW_PK;
        public double YB_AUTO_SPAN, YB_BASE, YB_DB, YB_MAX, YB_PWM, YB_SPAN, YB_STEP;
        /// <summary>
        /// Per-tick inputs from the host and the guidance; Load reads them but Commit never writes
        /// them back.
        /// </summary>
        public double dSbOpen, dThr0, dBkL, dBkR, dBkN, hdRwyIx, sHft;
        public double dGdAlpha, dGdAlphaDot, dGdAlphaDt, dGdAlphaT, dGdBank0, dGdBank1, dGdBankDt, dGdBankT;
        public double dGdDerot, dGdNz, dGdSb;
        /// <summary>
        /// Carried state: loaded each tick, changed by Body and written back by Commit when it
        /// differs from the o_ snapshot.
        /// </summary>
        public double dAc0, dAcNow, dAcT, dAcdF, dAil, dBetaC, dBkSfBack, dBkSfT, dChuteLiftT;
        public double dClDpsi, dClHotT, dClPsiC, dClUb, dClUr, dClY, dClYd, dCtcElev, dGndTh;
        public double dDrI, dDrQ, dElev, dFlapAng, dLoop, dNzM, dPa, dPathQ, dQa, dQturnF;
        public double dRclDb, dRclLim, dRclV, dRelock, dRelockN, dRudC, dSasOff, dSbBase, dSbFlips;
        public double dSbTarget, dThrPilot, dTrimA, dTrimE, dVhT, dWongT, dYb, dYbU, dYawJ;
        public bool DAP_AC_RAMP, DAP_AUTO_GUID, DAP_BRK_FROM_WOW, DAP_QPATH_MEAS, RUD_CURVE_PATCH, RUD_ON, RUD_SPLIT;
        public bool dBkHave, dGdOn, dGdRwyOk, dGdWong, dGdWow, dGmbHave, dHaveFlap, dHud, dReqEnd, dRudHave;
        public bool SOCK_LOG, hdWow, hdWong, YJ_ON;
        public bool dChuteCutReq, dClAct, dClPrev, dClReq, dCssP, dCssR, dCtc, dDerot, dDone, dGnd;
        public bool dReqP, dReqR, dSbAuto, dSbLever, dWong, dYawLk, dYjAct;
        public string D_TXT, D_CSV, dMsg;
        /// <summary>
        /// Interpolation tables as rows of [x, y] with x ascending, converted once per key by Tab;
        /// the TG_ schedules are four numbers read by linS.
        /// </summary>
        public double[][] AG_LOC_TAB, KBETA_TAB, KDRC_TAB, LD_TAB, MD_TAB, RUD_CLOSE_K_TAB, RUD_F_TAB, RUD_FINV_TAB, SBX_TAB;
        public double[] TG_CSS_P_GAIN, TG_CSS_R_DMAX, TG_CSS_R_GAIN, TG_CSS_R_KL, TG_CSS_R_KP;
        public Vector3d dVhPrev;
        /// <summary>
        /// Host structures used by reference: Body reads them and Tick adds to dRows and dBkLast
        /// through the host after Commit.
        /// </summary>
        public Structure dLast, dBkLast, dRows, dElv, dBk, dRud, hdRwys, dBtnSb;

        // the carried state as loaded, to write back only what changed
        private double o_dAc0, o_dAcNow, o_dAcT, o_dAcdF, o_dAil, o_dBetaC, o_dBkSfBack, o_dBkSfT, o_dChuteLiftT;
        private double o_dClDpsi, o_dClHotT, o_dClPsiC, o_dClUb, o_dClUr, o_dClY, o_dClYd, o_dCtcElev, o_dGndTh;
        private double o_dDrI, o_dDrQ, o_dElev, o_dFlapAng, o_dLoop, o_dNzM, o_dPa, o_dPathQ, o_dQa, o_dQturnF;
        private double o_dRclDb, o_dRclLim, o_dRclV, o_dRelock, o_dRelockN, o_dRudC, o_dSasOff, o_dSbBase, o_dSbFlips;
        private double o_dSbTarget, o_dThrPilot, o_dTrimA, o_dTrimE, o_dVhT, o_dWongT, o_dYb, o_dYbU, o_dYawJ;
        private bool o_dChuteCutReq, o_dClAct, o_dClPrev, o_dClReq, o_dCssP, o_dCssR, o_dCtc, o_dDerot, o_dDone, o_dGnd;
        private bool o_dReqP, o_dReqR, o_dSbAuto, o_dSbLever, o_dWong, o_dYawLk, o_dYjAct;
        private string o_dMsg;
        private Vector3d o_dVhPrev;

        /// <summary>
        /// Time at which any of the 224 bits of SW_MASK was first seen set, or -1 while none is;
        /// kept only in this instance.
        /// </summary>
        private double swGdT0 = -1;
        /// <summary>
        /// Converted tables keyed by the Structure handed in, so a table is turned into doubles
        /// once and later loads with the same key reuse the array.
        /// </summary>
        private readonly Dictionary<Structure, double[][]> tabCache = new Dictionary<Structure, double[][]>();
        private readonly Dictionary<Structure, double[]> schCache = new Dictionary<Structure, double[]>();
        /// <summary>
        /// The seven output angles: elevon rows from slot 0, SLOT_FLAP and the two rudder slots;
        /// slots left at NOWRITE tell the host not to move that surface.
        /// </summary>
        private double[] ang = new double[7];
        /// <summary>
        /// Brake levels queued this tick by key, ignoring case; bkOrder keeps the order in which
        /// keys were first set so Tick writes them to dBkLast in that order.
        /// </summary>
        private Dictionary<string, double> bkSet = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private List<string> bkOrder = new List<string>();
        /// <summary>
        /// Starts at -9 so that the first automatic roll tick never finds a previous command to
        /// difference.
        /// </summary>
        private double dPcN = -9;
        /// <summary>
        /// One eight-value row per axis (pitch, roll, yaw); the slot meanings are given above
        /// kbAxis, and the rows persist only in this instance.
        /// </summary>
        private readonly double[][] kbS = new double[][] { new double[8], new double[8], new double[8] };
        private static readonly string[] KB_AXN = new string[] { "PITCH", "ROLL", "YAW" };

        // ---------------------------------------------------------------- maths in degrees
        private static double Sin(double d) { return Math.Sin(d * PI / 180); }
        private static double Cos(double d) { return Math.Cos(d * PI / 180); }
        private static double Tan(double d) { return Math.Tan(d * PI / 180); }
        private static double Asin(double x) { return Math.Asin(x) * 180 / PI; }

        /// <summary>
        /// Returns +0 for both zeros: x == 0 is true for -0 as well, so a negative zero never
        /// reaches Math.Atan2.
        /// </summary>
        private static double NoNegZero(double x)
        {
            if (x != 0) return x;
            return 0;
        }

        /// <summary>
        /// Without NoNegZero, Math.Atan2(-0.0, -1) gives -180 while Math.Atan2(0.0, -1) gives 180;
        /// with it both give 180, so hdgNow and clGeom stay on one side of the cut.
        /// </summary>
        private static double Atan2d(double y, double x) { return Math.Atan2(NoNegZero(y), NoNegZero(x)) * 180 / PI; }
        private static double Min(double a, double b) { return Math.Min(a, b); }
        private static double Max(double a, double b) { return Math.Max(a, b); }
        private static double Abs(double a) { return Math.Abs(a); }
        private static double Sqrt(double a) { return Math.Sqrt(a); }
        /// <summary>
        /// The C# remainder keeps the sign of a: Mod(-30, 360) is -30, which is why hdgNow adds 360
        /// before taking it.
        /// </summary>
        private static double Mod(double a, double b) { return a % b; }
        private static double Floor(double a) { return Math.Floor(a); }
        private static double Ceiling(double a) { return Math.Ceiling(a); }
        /// <summary>
        /// Math.Round rounds halves to even, so Round(2.5) is 2 and Round(3.5) is 4; the log and
        /// the messages inherit this.
        /// </summary>
        private static double Round(double a) { return Math.Round(a, 0); }
        private static double Round(double a, int n) { return Math.Round(a, n); }
        private static double Vdot(Vector3d a, Vector3d b) { return Vector3d.Dot(a, b); }
        private static Vector3d Vcrs(Vector3d a, Vector3d b) { return Vector3d.Cross(a, b); }
        private static Vector3d Vxcl(Vector3d a, Vector3d b) { return Vector3d.Exclude(a, b); }
        private static double Vang(Vector3d a, Vector3d b) { return Vector3d.Angle(a, b); }
        private static Vector3d Mul(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }

        // a number the way kOS prints it: whole values without a decimal part
        public static string KStr(double d)
        {
            // Whole values inside the int range print without a decimal part: 3.0 gives "3".
            // Convert.ToInt32 rounds, so 2.5 gives n = 2, the equality fails and "2.5" is printed;
            // NaN and out-of-range values skip the conversion.
            if (d > -2147483648.0 && d < 2147483647.0 && !double.IsNaN(d))
            {
                int n = Convert.ToInt32(d);
                if (d == n) return n.ToString();
            }
            return d.ToString();
        }

        /// <summary>
        /// Matches the capitalised form bool.ToString would give.
        /// </summary>
        private static string KStr(bool b)
        {
            return b ? "True" : "False";
        }

        /// <summary>
        /// True at once when the 4 bit of SW_MASK is set. Otherwise any bit of 224 starts a timer
        /// that returns true once it has run SW_GD_LOST_S seconds: with 2 s and the bits first seen
        /// at t = 10, true from t = 12. Clearing all those bits resets the timer.
        /// </summary>
        private bool SwDapLost(double now)
        {
            if ((SW_MASK & 4) != 0) return true;
            if ((SW_MASK & 224) == 0)
            {
                swGdT0 = -1;
                return false;
            }
            if (swGdT0 < 0) swGdT0 = now;
            return now - swGdT0 >= SW_GD_LOST_S;
        }

        /// <summary>
        /// Reads a kOS scalar as double and a boolean as 1 or 0; anything else, null included,
        /// throws, which aborts the whole Tick before Commit.
        /// </summary>
        private static double Num(Structure s)
        {
            ScalarValue sv = s as ScalarValue;
            if (sv != null) return sv.GetDoubleValue();
            BooleanValue bv = s as BooleanValue;
            if (bv != null) return bv.Value ? 1 : 0;
            throw new InvalidCastException("not a number: " + (s == null ? "null" : s.GetType().Name));
        }

        /// <summary>
        /// The mirror of Num: a scalar counts as true when non-zero, so NaN reads as true; other
        /// types throw.
        /// </summary>
        private static bool Bool(Structure s)
        {
            BooleanValue bv = s as BooleanValue;
            if (bv != null) return bv.Value;
            ScalarValue sv = s as ScalarValue;
            if (sv != null) return !(sv.GetDoubleValue() == 0);
            throw new InvalidCastException("not a boolean: " + (s == null ? "null" : s.GetType().Name));
        }

        /// <summary>
        /// True when the values differ, except when both are NaN, which would otherwise always
        /// count as changed and be written back every tick.
        /// </summary>
        private static bool Chg(double a, double b)
        {
            return a != b && (!double.IsNaN(a) || !double.IsNaN(b));
        }

        /// <summary>
        /// Throws for NaN or infinity so that no such value reaches the host; n names the state key
        /// in the message.
        /// </summary>
        private static double Fin(double x, string n)
        {
            if (double.IsNaN(x) || double.IsInfinity(x))
                throw new ArithmeticException("non-finite " + n);
            return x;
        }

        /// <summary>
        /// Converts a list of lists into a jagged double array row by row; each element goes
        /// through Num, so a non-number throws.
        /// </summary>
        private double[][] Tab(Structure s)
        {
            double[][] t;
            if (tabCache.TryGetValue(s, out t)) return t;
            ListValue rows = (ListValue)s;
            t = new double[rows.Count][];
            for (int i = 0; i < rows.Count; i++)
            {
                ListValue row = (ListValue)rows[i];
                t[i] = new double[row.Count];
                for (int j = 0; j < row.Count; j++)
                    t[i][j] = Num(row[j]);
            }
            tabCache[s] = t;
            return t;
        }

        /// <summary>
        /// Converts a flat list of numbers, as used for the four-value TG_ schedules.
        /// </summary>
        private double[] Sch(Structure s)
        {
            double[] t;
            if (schCache.TryGetValue(s, out t)) return t;
            ListValue l = (ListValue)s;
            t = new double[l.Count];
            for (int i = 0; i < l.Count; i++)
                t[i] = Num(l[i]);
            schCache[s] = t;
            return t;
        }

        // ---- the interface
        /// <summary>One DAP body pass over the tick's 23 reads.  The returned list holds the seven
        /// surface angles (NOWRITE where unchanged) and then the list of queued actions.</summary>
        public ListValue Tick(IDapEnv e, ListValue inp)
        {
            // Checked before any field is touched, so a wrong read count leaves both the instance
            // and the host unchanged.
            if (inp.Count != 23)
                throw new ArgumentException("DAPTICK wants " + 23 + " reads, got " + inp.Count);
            env = e;
            acts = new ListValue();
            // Every slot starts as NOWRITE; only setAng replaces one.
            for (int i = 0; i < 7; i++)
                ang[i] = NOWRITE;
            // The per-tick buffers are reset here because they would otherwise carry last tick's
            // brake levels and log row into this tick's writes.
            dLastCleared = false;
            bkSet.Clear();
            bkOrder.Clear();
            rowAdd = null;
            Load(e);
            Body(inp);
            // Runs before Commit so that a non-finite value stops the tick before any state is
            // written.
            CheckFinite();
            Commit(e);
            // After Commit: a speedbrake press replaces dLast with an empty Lexicon, so the next
            // tick's setAng finds no previous angle to compare against.
            if (dLastCleared)
                e.Set("dLast", new Lexicon());
            // Each brake level queued this tick is copied into dBkLast so that setBrk and brkNow
            // can fall back to it on later ticks.
            foreach (string k in bkOrder)
                e.LexSet(dBkLast, k, ScalarValue.Create(bkSet[k]));
            if (rowAdd != null)
                e.ListAdd(dRows, new StringValue(rowAdd));
            // Output layout: seven angles (NOWRITE where left alone), then the list of action
            // frames.
            ListValue o = new ListValue();
            for (int i = 0; i < 7; i++)
                o.Add(ScalarValue.Create(ang[i]));
            o.Add(acts);
            return o;
        }

        /// <summary>
        /// Each frame is a list whose first element is the action code and whose remaining elements
        /// are the arguments converted to kOS values.
        /// </summary>
        private void Act(int code, params object[] args)
        {
            ListValue f = new ListValue();
            f.Add(ScalarValue.Create(code));
            foreach (object a in args)
            {
                // strings, bools and ints map to their kOS types; any other argument must be a
                // boxed double, since unboxing anything else to double throws.
                if (a is string) f.Add(new StringValue((string)a));
                else if (a is bool) f.Add(new BooleanValue((bool)a));
                else if (a is int) f.Add(ScalarValue.Create((int)a));
                else f.Add(ScalarValue.Create((double)a));
            }
            acts.Add(f);
        }

        // ---- the keyboard-input filter: kbS[i][..]: 0 engaged, 1 level, 2 last raw, 3 last tick time,
        // 4 key steps seen, 5 time held off the key values, 6 direction start time, 7 direction sign
        private double kbAxis(int i, double raw)
        {
            // With KB_MODE 0 the raw input passes through and no filter state is updated.
            if (KB_MODE == 0) return raw;
            double[] st = kbS[i];
            double now = tNow;
            double dtx = 0.0;
            // Time since this axis was last filtered, limited to 0..0.2 s; on the first call st[3]
            // is 0 and dtx stays 0, so nothing ramps.
            if (st[3] > 0) dtx = Max(0, Min(0.2, now - st[3]));
            st[3] = now;
            double a = Abs(raw);
            // A key press can only produce 0 or exactly plus or minus 1, so values within 0.0001
            // of those count as key values; anything between is a stick.
            bool field = a < 0.0001 || Abs(a - 1) < 0.0001;
            if (field && Abs(raw - st[2]) > 0.9)    // jumped to a key value the same frame: a KEY
            {
                st[4] += 1;
                st[5] = 0;
            }
            // Time spent on non-key values accumulates in st[5]; a key step resets it above.
            if (field == false) st[5] = st[5] + dtx;
            st[2] = raw;

            // Mode 1 switches itself: KB_STEPS key steps engage the filter, and KB_STICK_T seconds
            // of non-key input hand the axis back to the raw stick. Any other non-zero mode
            // filters always.
            if (KB_MODE == 1)
            {
                // Engaging resets the stick timer so the first moments of keyboard use cannot
                // disengage it at once.
                if (st[0] == 0 && st[4] >= KB_STEPS)
                {
                    st[0] = 1;
                    st[5] = 0;
                    addMsg(KB_AXN[i] + " KEYBOARD: a held key builds to " + KStr(Round(100 * KB_FULL)) + " % in " + KStr(KB_RISE) + " s, a tap nudges");
                }
                // Disengaging clears the step count, the direction and the level, so a later
                // engagement starts from zero.
                if (st[0] != 0 && st[5] > KB_STICK_T)
                {
                    st[0] = 0;
                    st[4] = 0;
                    st[7] = 0;
                    st[1] = 0;
                    addMsg(KB_AXN[i] + " STICK: the raw input");
                }
                if (st[0] == 0)
                {
                    // Capping the timer while disengaged keeps it from growing without bound; the
                    // raw value is returned unchanged.
                    st[5] = Min(st[5], KB_STICK_T);
                    return raw;
                }
            }
            double sg = 0.0;
            if (a >= 0.5) sg = raw > 0 ? 1 : -1;
            // A first press in a direction jumps to KB_MIN; holding then adds (KB_FULL - KB_MIN) /
            // KB_RISE per second: with 0.2, 1 and 2 s the level grows 0.4 per second and reaches 1
            // after 2 s. After release the level holds until KB_TAP has passed since the press
            // began, so a tap still gives a short KB_MIN nudge.
            if (sg != 0)
            {
                if (sg != st[7])        // a turn is begun from the first step
                {
                    st[6] = now;
                    st[7] = sg;
                    st[1] = sg * KB_MIN;
                }
                else
                    st[1] = sg * Min(KB_FULL, Abs(st[1]) + (KB_FULL - KB_MIN) / KB_RISE * dtx);
            }
            else if (st[7] == 0 || now - st[6] >= KB_TAP)
            {
                st[7] = 0;              // a brief release inside the tap time holds the level
                st[1] = 0;
            }
            return st[1];
        }

        // ---------------------------------------------------------------- helpers of the body
        private void addMsg(string s)
        {
            // Messages collect in dMsg joined by "; " until the once-a-second block prints or logs
            // them and clears dMsg.
            if (dMsg == "") dMsg = s;
            else dMsg = dMsg + "; " + s;
        }

        /// <summary>
        /// Linear interpolation clamped at both ends: linM(3.25, 3, 1.5, 3.5, 1.0) gives 1.25, and
        /// any x at or below 3 gives 1.5.
        /// </summary>
        private double linM(double x, double xLo, double vLo, double xHi, double vHi)
        {
            if (x <= xLo) return vLo;
            if (x >= xHi) return vHi;
            return vLo + (vHi - vLo) * (x - xLo) / (xHi - xLo);
        }

        /// <summary>
        /// A schedule is four numbers [xLo, vLo, xHi, vHi]; shapeP, shapeR and cssRx read their
        /// Mach schedules through it.
        /// </summary>
        private double linS(double x, double[] sch)
        {
            double xLo = sch[0], vLo = sch[1], xHi = sch[2], vHi = sch[3];
            return linM(x, xLo, vLo, xHi, vHi);
        }

        /// <summary>
        /// The closing-panel angle for speedbrake base db and command c: force at db minus twice
        /// the force at c, mapped back to an angle by rudFinv and floored at -RUD_CLOSE_LIM.
        /// </summary>
        private double rudCloseTo(double db, double c)
        {
            return Max(0 - RUD_CLOSE_LIM, rudFinv(rudFt(db) - 2 * rudFt(c)));
        }

        // rudCloseTo's limit for a speedbrake base, cached while the base and the limit stay
        private double rudCloseLim(double db)
        {
            // If rudFt and rudFinv are increasing inverses, the result is the command at which
            // rudCloseTo reaches its -RUD_CLOSE_LIM floor. It is recomputed only when db or the
            // limit differs from the carried dRclDb and dRclLim, and dRclV holds it across ticks.
            if (db != dRclDb || RUD_CLOSE_LIM != dRclLim)
            {
                dRclV = rudFinv((rudFt(db) - rudFt(0 - RUD_CLOSE_LIM)) / 2);
                dRclDb = db;
                dRclLim = RUD_CLOSE_LIM;
            }
            return dRclV;
        }

        /// <summary>
        /// Piecewise-linear lookup in RUD_F_TAB, clamped to the first and last y outside the
        /// table's x range.
        /// </summary>
        private double rudFt(double d)
        {
            double[][] tb = RUD_F_TAB;
            int n = tb.Length - 1;
            if (d <= tb[0][0]) return tb[0][1];
            if (d <= tb[n][0])
            {
                // First guess from the first row spacing as if the grid were even; the two loops
                // then walk up and down until row k-1 lies below d and row k at or above it.
                double i = Max(1, Min(n, Ceiling((d - tb[0][0]) / (tb[1][0] - tb[0][0]))));
                while (!(d <= tb[(int)i][0])) i += 1;
                while (i > 1 && !(d > tb[(int)i - 1][0])) i -= 1;
                int k = (int)i;
                return tb[k - 1][1] + (tb[k][1] - tb[k - 1][1]) * (d - tb[k - 1][0]) / (tb[k][0] - tb[k - 1][0]);
            }
            return tb[n][1];
        }

        // the band table on its fixed 2-degree grid, -12..56
        private double rudFq(double d)
        {
            // A faster lookup that assumes RUD_F_TAB has rows every 2 degrees from -12 to 56, 35
            // rows: d = 5 gives o = 8.5 and interpolates halfway between rows 8 and 9; d = 56
            // gives i = 33 with fraction 1, the last row.
            double[][] tb = RUD_F_TAB;
            double o = (Min(56, Max(-12, d)) + 12) / 2;
            double i = Min(33, Floor(o));
            int k = (int)i;
            return tb[k][1] + (tb[k + 1][1] - tb[k][1]) * (o - i);
        }

        /// <summary>
        /// The slope per degree of the same 2-degree segment rudFq uses, which rudSplitTo needs for
        /// its Newton steps.
        /// </summary>
        private double rudFs(double d)
        {
            double[][] tb = RUD_F_TAB;
            int k = (int)Min(33, Floor((Min(56, Max(-12, d)) + 12) / 2));
            return (tb[k + 1][1] - tb[k][1]) / 2;
        }

        // the closing panel of a split pair: three Newton steps on the pair's force difference
        private double rudSplitTo(double db, double c)
        {
            // The two panels of a split pair sit at sc and so = 2*db - sc, so their mean stays db;
            // the target is a force difference of twice the force at c.
            double want = 2 * rudFq(c);
            // The lowest closing angle for which the opening panel stays within RUD_OPEN_MAX.
            double lo = 2 * db - RUD_OPEN_MAX;
            // If even at lo the difference cannot reach want, the opening panel stays at
            // RUD_OPEN_MAX and the closing panel is solved directly for the remaining force.
            if (rudFq(RUD_OPEN_MAX) - rudFq(lo) <= want)
                return Max(0 - RUD_CLOSE_LIM, rudFinv(rudFq(RUD_OPEN_MAX) - want));
            // The single-panel solution is the starting point for three Newton steps, never below
            // lo.
            double sc = Max(lo, rudCloseTo(db, c));
            for (double n = 0; !(n >= 3); n++)
            {
                double so = Min(RUD_OPEN_MAX, 2 * db - sc);
                // The derivative of the difference with respect to sc is the slope at sc plus,
                // while the opening panel is not capped, the slope at so; a near-zero slope skips
                // the step instead of dividing by it.
                double slope = rudFs(sc) + (so < RUD_OPEN_MAX ? rudFs(so) : 0);
                if (slope > 1e-06)
                    sc = Max(lo, Min(db, sc + (rudFq(so) - rudFq(sc) - want) / slope));
            }
            // The closing panel never goes above the base or below -RUD_CLOSE_LIM.
            return Max(0 - RUD_CLOSE_LIM, Min(db, sc));
        }

        /// <summary>
        /// Piecewise-linear lookup in RUD_FINV_TAB, clamped outside its range, found by binary
        /// search rather than a scan.
        /// </summary>
        private double rudFinv(double f)
        {
            double[][] tb = RUD_FINV_TAB;
            int n = tb.Length;
            if (f <= tb[0][0]) return tb[0][1];
            if (!(f <= tb[n - 1][0])) return tb[n - 1][1];
            double lo = 1, hi = n - 1;
            double mid;
            // Finds the first row k from 1 with f at or below its x; the end checks above
            // guarantee such a row exists.
            while (!(lo >= hi))
            {
                mid = Floor((lo + hi) / 2);
                if (f <= tb[(int)mid][0]) hi = mid;
                else lo = mid + 1;
            }
            int k = (int)lo;
            return tb[k - 1][1] + (tb[k][1] - tb[k - 1][1]) * (f - tb[k - 1][0]) / (tb[k][0] - tb[k - 1][0]);
        }

        /// <summary>
        /// Clamped piecewise-linear lookup by linear scan; the rows must be ascending in x.
        /// </summary>
        private double tabLook(double[][] tb, double x)
        {
            if (x <= tb[0][0]) return tb[0][1];
            for (int i = 1; i < tb.Length; i++)
            {
                if (x <= tb[i][0])
                    return tb[i - 1][1] + (tb[i][1] - tb[i - 1][1]) * (x - tb[i - 1][0]) / (tb[i][0] - tb[i - 1][0]);
            }
            return tb[tb.Length - 1][1];
        }

        private double clampV(double x, double lim)
        {
            return Max(-lim, Min(lim, x));
        }

        /// <summary>
        /// Both reads are in atmospheres; the Mach number follows from q = 1.4/2 * p * M squared.
        /// Below 0.0001 Pa of static pressure it returns 0 instead of dividing by it.
        /// </summary>
        private double dapMach(double ps0, double dynp)
        {
            double ps = ps0 * ATMTOKPA * 1000.0;   // Pa
            if (ps < 0.0001) return 0;
            double qp = dynp * ATMTOKPA * 1000.0;  // Pa
            return Sqrt(Max(2 * qp / (1.4 * ps), 0));
        }

        /// <summary>
        /// Bank in degrees: the angle between up and the body's top axis, each projected onto the
        /// plane normal to the velocity. Below 1 m/s, or when either projection nearly vanishes, it
        /// returns 0.
        /// </summary>
        private double dapBank(Vector3d vd, Vector3d tv)
        {
            if (vd.magnitude < 1) return 0;
            vd = vd.normalized;
            Vector3d horB = Vxcl(vd, upV);
            Vector3d horC = Vxcl(vd, tv);
            if (horB.magnitude < 0.001 || horC.magnitude < 0.001) return 0;
            horB = horB.normalized;
            horC = horC.normalized;
            double sg = 1;
            // The sign comes from whether horB x horC points along the velocity, giving a signed
            // angle in -180..180.
            if (Vdot(Vcrs(horB, horC), vd) < 0) sg = -1;
            return sg * Vang(horB, horC);
        }

        /// <summary>
        /// Stick to pitch-rate shaping: d is the deflection beyond the deadband, the demand grows
        /// as (KDEMLIN + PKQ*d)*d up to DEMAX and is scaled by the Mach schedule. With RHC_FULL 20
        /// and P_DB 2, half stick gives d = 8; within the deadband the result is 0.
        /// </summary>
        private double shapeP(double g, double M)
        {
            double d = Abs(g) * RHC_FULL - P_DB;
            if (d <= 0) return 0;
            double v = Min(DEMAX, (KDEMLIN + PKQ * d) * d) * linS(M, TG_CSS_P_GAIN);
            if (g < 0) return -v;
            return v;
        }

        /// <summary>
        /// The roll counterpart of shapeP, with its linear and quadratic gains and its cap each
        /// taken from a Mach schedule.
        /// </summary>
        private double shapeR(double g, double M)
        {
            double d = Abs(g) * RHC_FULL - R_DB;
            if (d <= 0) return 0;
            double kl = linS(M, TG_CSS_R_KL), kp = linS(M, TG_CSS_R_KP), dm = linS(M, TG_CSS_R_DMAX);
            double v = Min(dm, (kl + kp * d) * d) * linS(M, TG_CSS_R_GAIN);
            if (g < 0) return -v;
            return v;
        }

        /// <summary>
        /// Adds roll rate between shapeR at full stick and CSS_RMAX, growing with the cube of the
        /// deflection past the deadband: halfway to full stick gives an eighth of that room.
        /// </summary>
        private double cssRx(double g, double M)
        {
            double dd = Min(1, (Abs(g) * RHC_FULL - R_DB) / (RHC_FULL - R_DB));
            if (dd <= 0) return 0;
            double v = Max(0, CSS_RMAX - shapeR(1, M)) * dd * dd * dd;
            if (g < 0) return -v;
            return v;
        }

        /// <summary>
        /// Skips the write when dLast already holds an angle within 0.01 of a under key k, leaving
        /// the slot at NOWRITE; after a speedbrake press the check is skipped so every surface is
        /// written.
        /// </summary>
        private void setAng(int slot, string k, double a)
        {
            if (!dLastCleared)
            {
                Lexicon ll = (Lexicon)dLast;
                Structure cur;
                StringValue kk = new StringValue(k);
                if (ll.TryGetValue(kk, out cur) && Abs(Num(cur) - a) < 0.01) return;
            }
            ang[slot] = a;
        }

        private void lockAxis(string fld, bool lockIt)
        {
            Act(ACT_LOCK, fld, lockIt);
        }

        /// <summary>
        /// Row i of dBk; its third element is the brake level that BkCraft and brkNow read.
        /// </summary>
        private Structure BkRow(double i)
        {
            ListValue bkL = (ListValue)dBk;
            return ((ListValue)bkL[(int)i]);
        }

        private double BkCraft(double i)
        {
            ListValue bk = (ListValue)BkRow(i);
            return Num(bk[2]);
        }

        // The brake level asked this tick, falling back to what was last asked.
        private bool bkHas(string k, out double v)
        {
            if (bkSet.TryGetValue(k, out v)) return true;
            Structure cur;
            if (((Lexicon)dBkLast).TryGetValue(new StringValue(k), out cur))
            {
                v = Num(cur);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A negative index means no such brake. A level within 0.01 of what was last asked is not
        /// queued again; otherwise an ACT_BRAKE frame goes out and the level is recorded for Tick.
        /// </summary>
        private void setBrk(double i, string k, double pct)
        {
            if (i < 0) return;
            pct = Max(0, pct);
            double last;
            if (bkHas(k, out last) && Abs(last - pct) < 0.01) return;
            Act(ACT_BRAKE, (int)i, pct);
            if (!bkSet.ContainsKey(k)) bkOrder.Add(k);
            bkSet[k] = pct;
        }

        /// <summary>
        /// Quantises to YB_STEP while dithering over YB_PWM ticks: with step 5, YB_PWM 5 and bv =
        /// 12, fl = 10 and two of every five ticks (dLoop mod 5 below 2) send 15, the rest 10,
        /// averaging 12.
        /// </summary>
        private double pwm5(double bv)
        {
            double fl = Floor(bv / YB_STEP) * YB_STEP;
            if (Mod(dLoop, YB_PWM) < Round((bv - fl) / YB_STEP * YB_PWM)) return fl + YB_STEP;
            return fl;
        }

        // ---- brake outputs this tick
        private double brkBase(double i)
        {
            // A non-negative DAP_BRK_BASE overrides the level stored in the brake's dBk row.
            if (DAP_BRK_BASE >= 0) return DAP_BRK_BASE;
            return BkCraft(i);
        }

        /// <summary>
        /// Restores each present brake to its dBk row level when the DAP gives up the brakes.
        /// </summary>
        private void brkBack()
        {
            if (dBkL >= 0) setBrk(dBkL, KEY_BK_L, BkCraft(dBkL));
            if (dBkR >= 0) setBrk(dBkR, KEY_BK_R, BkCraft(dBkR));
            if (dBkN >= 0) setBrk(dBkN, KEY_BK_N, BkCraft(dBkN));
        }

        /// <summary>
        /// The level shown for a brake: queued this tick, else last asked in dBkLast, else the dBk
        /// row, else "-1" when the brake is absent.
        /// </summary>
        private string brkNow(double i, string k)
        {
            double v;
            if (bkSet.TryGetValue(k, out v)) return KStr(v);
            Structure cur;
            if (((Lexicon)dBkLast).TryGetValue(new StringValue(k), out cur)) return cur.ToString();
            if (i >= 0) return ((ListValue)BkRow(i))[2].ToString();
            return "-1";
        }

        /// <summary>
        /// Heading in 0..360 measured from north toward Vcrs(upV, north): an Atan2d result of -90
        /// becomes 270.
        /// </summary>
        private double hdgNow(Vector3d fwd)
        {
            Vector3d north = northV;
            return Mod(Atan2d(Vdot(fwd, Vcrs(upV, north)), Vdot(fwd, north)) + 360, 360);
        }

        /// <summary>
        /// Builds horizontal runway axes: dir from the threshold to the far point with the vertical
        /// removed, lat across it.
        /// </summary>
        private void clGeom(Vector3d fwd)
        {
            Vector3d up = upV;
            Vector3d dir = Vxcl(up, farPos - thrPos);
            dir = dir.normalized;
            Vector3d lat = Vcrs(up, dir);
            lat = lat.normalized;
            // -thrPos points from the threshold to the origin of the position vectors, so dClY is
            // that origin's sideways offset and dClYd the sideways speed.
            dClY = Vdot(-thrPos, lat);
            dClYd = Vdot(vsV, lat);
            Vector3d along = Vxcl(up, fwd);
            // The angle between the horizontal nose direction and the runway, signed toward lat.
            dClDpsi = Atan2d(Vdot(along, lat), Vdot(along, dir));
        }

        /// <summary>
        /// Ramps the guidance bank from dGdBank0 to dGdBank1 over dGdBankDt starting at dGdBankT,
        /// with the ramp rate as feed-forward: with 2 s and 1 s elapsed, p = 0.5 and b is halfway.
        /// From DAP_RAMP_HOLD on, b is the final bank and the rate 0.
        /// </summary>
        private void dapGdBank(out double b, out double r)
        {
            double p = (tNow - dGdBankT) / Max(dGdBankDt, 0.02);
            if (p >= DAP_RAMP_HOLD)
            {
                b = dGdBank1;
                r = 0;
            }
            else
            {
                b = dGdBank0 + (dGdBank1 - dGdBank0) * Min(1, Max(0, p));
                r = (dGdBank1 - dGdBank0) / Max(dGdBankDt, 0.02);
            }
        }

        /// <summary>
        /// Row 1 of the selected runway row is its name and row 11 a flag that appends " (ELS)"; a
        /// negative index gives "none".
        /// </summary>
        private string hdRwyName()
        {
            if (hdRwyIx < 0) return "none";
            ListValue row = (ListValue)((ListValue)hdRwys)[(int)hdRwyIx];
            string nm = row[1].ToString();
            if (Bool(row[11])) nm += " (ELS)";
            return nm;
        }

        /// <summary>
        /// Read 18 and dBtnSb hold a scalar instead of a structure when absent, and this tells the
        /// two apart.
        /// </summary>
        private static bool IsScalar(Structure s) { return s is ScalarValue; }

        // ---------------------------------------------------------------------------- body
        private void Body(ListValue inp)
        {
            // Angular rate turned into degrees per second; p, r and h below are its components
            // about -right, fwd and top, used as pitch, roll and yaw rate.
            Vector3d rate = Mul(env.Vec(inp[0]), RADTODEG);
            Vector3d fwd = env.Vec(inp[1]);
            Vector3d right = env.Vec(inp[2]);
            Vector3d top = env.Vec(inp[3]);
            upV = env.Vec(inp[5]);
            northV = env.Vec(inp[6]);
            tNow = Num(inp[15]);
            sasNow = Bool(inp[16]);
            brakesNow = Bool(inp[17]);
            // Weight on wheels comes from read 13 matching "LANDED", ignoring case.
            bool wowNow = String.Equals(inp[13].ToString(), "LANDED", StringComparison.OrdinalIgnoreCase);
            double p = -Vdot(rate, right);
            double r = Vdot(rate, fwd);
            double h = Vdot(rate, top);
            Vector3d vs = env.Vec(inp[4]);
            vsV = vs;
            // The speed floored at 1 m/s so the turn and path terms never divide by zero.
            double vm = Max(vs.magnitude, 1);
            double alpha = 0, beta = 0;
            // Alpha and beta are only updated above 1 m/s; below they stay 0 and the path-rate
            // filter is not fed.
            if (vs.magnitude > 1)
            {
                alpha = Atan2d(-Vdot(vs, top), Vdot(vs, fwd));
                beta = Asin(Max(-1, Min(1, Vdot(vs.normalized, right))));
                Vector3d vh = vs.normalized;
                double now = tNow;
                // The velocity direction's change along top gives the flight-path rate in deg/s,
                // divided by cos(alpha) floored at 0.3, and is filtered with a gain of dt /
                // PATH_TAU capped at 1. It needs a previous sample (dVhT above 0) at least 1 ms
                // old.
                if (dVhT > 0 && now - dVhT > 0.001)
                {
                    double qr = 57.2958 * Vdot(vh - dVhPrev, top) / ((now - dVhT) * Max(Cos(alpha), 0.3));
                    dPathQ += (qr - dPathQ) * Min(1, (now - dVhT) / PATH_TAU);
                }
                Vector3d flp = Vxcl(vh, top);
                // The normal load in units of standard gravity: path-rate acceleration plus the
                // component of up along the lift direction flp.
                if (flp.magnitude > 0.001)
                    dNzM = vm * dPathQ / 57.2958 / 9.80665 + Vdot(upV, flp.normalized);
                dVhPrev = vh;
                dVhT = now;
            }
            double mach = dapMach(Num(inp[7]), Num(inp[8]));
            // Dynamic pressure in kPa; qpa floors it at QB_MIN because the loop gains divide by
            // it.
            double qps = Num(inp[8]) * ATMTOKPA;
            double qpa = Max(qps, QB_MIN);
            double bank = dapBank(vs, top);
            // The nose's elevation above the horizon in degrees, the pitch attitude used by the
            // turn, ground hold and flap laws.
            double dnec = 90 - Vang(upV, fwd);
            double agl = Num(inp[10]);

            double pilP = 0, pilR = 0, pilY = 0;
            Structure gm = inp[18];
            // The stick angles come from the gimbal only when one is configured and read 18 is a
            // structure; otherwise they stay 0.
            bool haveGm = dGmbHave && !IsScalar(gm);
            if (haveGm)
            {
                pilP = Num(gm.GetSuffix("PITCHANGLE", false).Value);
                pilR = Num(gm.GetSuffix("ROLLANGLE", false).Value);
                pilY = Num(gm.GetSuffix("YAWANGLE", false).Value);
            }
            // While the yaw jets are active, the pilot yaw comes from BratenoAddon.YjPilotYaw
            // instead of the gimbal.
            if (dYjAct) pilY = BratenoAddon.YjPilotYaw;
            // Read 22 carries the runway threshold and far point; the centreline code below throws
            // if it is needed and missing.
            ListValue posL = inp[22] as ListValue;
            havePos = posL != null;
            if (havePos)
            {
                thrPos = env.Vec(posL[0]);
                farPos = env.Vec(posL[1]);
            }

            // ---------------- the axis decision and the latch, once a second
            if (Mod(dLoop, 25) == 0)
            {
                // A locked gimbal is unlocked by action and the occurrence counted in dRelock.
                if (haveGm && Bool(gm.GetSuffix("LOCK", false).Value))
                {
                    Act(ACT_GIMBAL_UNLOCK);
                    dRelock += 1;
                }
                // Read 21 carries two flags, the first for pitch and the second for roll/yaw,
                // checked only when there are elevon rows.
                ListValue mic = inp[21] as ListValue;
                if (((ListValue)dElv).Count > 0 && mic != null)
                {
                    bool lonG = Bool(mic[0]);
                    bool latG = Bool(mic[1]);
                    // With automatic guidance a cleared flag only locks the axes again and counts
                    // it in dRelockN. Otherwise the unlock check comes first: a cleared flag on an
                    // axis in CSS puts both axes to AUTO; only when that does not apply does a set
                    // flag on an AUTO axis, with a gimbal present, put both to CSS.
                    if (DAP_AUTO_GUID)
                    {
                        if (lonG == false || latG == false)
                        {
                            lockAxis("pitch", true);
                            lockAxis("roll", true);
                            lockAxis("yaw", dYawLk);
                            dRelockN += 1;
                            addMsg("surfaces unlocked (AG9 / ABORT): locked again -- END hands you the raw surfaces");
                        }
                    }
                    else if ((dCssP && lonG == false) || (dCssR && latG == false))
                    {
                        addMsg("surfaces unlocked (AG9 / ABORT): BOTH AXES TO AUTO");
                        Act(ACT_SET, LV_P, false);
                        Act(ACT_SET, LV_R, false);
                        dReqP = false;
                        dReqR = false;
                    }
                    else if (dGmbHave && ((!dCssP && lonG != false) || (!dCssR && latG != false)))
                    {
                        addMsg("surfaces locked (AG10): BOTH AXES TO CSS");
                        Act(ACT_SET, LV_P, true);
                        Act(ACT_SET, LV_R, true);
                        dReqP = true;
                        dReqR = true;
                    }
                }
            }
            if (SwDapLost(tNow))                 // DAP lost: the loud safe state
            {
                // The message only goes out when an axis is not already requested in CSS, so a
                // lasting loss does not repeat it every tick.
                if (dReqP == false || dReqR == false) addMsg("AUTO DAP LOST (SW 01 / SW 02): BOTH AXES TO CSS");
                if (DAP_AUTO_GUID && dReqP == false)
                {
                    Act(ACT_SET, LV_P, true);
                    Act(ACT_TEXT, LV_P, "PITCH  CSS");
                }
                if (DAP_AUTO_GUID && dReqR == false)
                {
                    Act(ACT_SET, LV_R, true);
                    Act(ACT_TEXT, LV_R, "ROLL/YAW  CSS");
                }
                dReqP = true;
                dReqR = true;
            }
            else if ((SW_MASK & 256) != 0)       // the alpha loop only
            {
                // Only the pitch axis is forced here; roll stays as requested.
                if (dReqP == false)
                {
                    addMsg("ALPHA LOOP LOST (SW 02): PITCH TO CSS");
                    if (DAP_AUTO_GUID)
                    {
                        Act(ACT_SET, LV_P, true);
                        Act(ACT_TEXT, LV_P, "PITCH  CSS");
                    }
                }
                dReqP = true;
            }
            // With automatic guidance this block already makes dCssP equal dReqP, so the next
            // block does not run: no axis lock and no trim takeover, only the message and the
            // display text. Without automatic guidance only the next block runs.
            if (dReqP != dCssP && DAP_AUTO_GUID)
            {
                dCssP = dReqP;
                dQturnF = 0;
                if (dCssP && Abs(pilP) * RHC_FULL > P_DB)
                    addMsg("PITCH CSS -- stick / trim reads " + KStr(Round(pilP, 2)) + ": centre it, Alt+X zeroes KSP trim");
                else
                    addMsg(dCssP ? "PITCH CSS (the stick)" : "PITCH AUTO (the guidance)");
                Act(ACT_TEXT, LV_P, dCssP ? "PITCH  CSS" : "PITCH  AUTO");
            }
            if (dReqP != dCssP)
            {
                dCssP = dReqP;
                lockAxis("pitch", dCssP);
                if (dCssP)                              // never a snap: the stick's share is taken over as trim
                {
                    // The stick's share leaves the elevon and dTrimE is set so that with no rate
                    // error the demand -(dTrimE) + sbx equals the current elevon: nothing jumps on
                    // the switch.
                    dElev = clampV(dElev - ELV_STICK * STICK_P_SIGN * (pilP), ELV_LIM);
                    if (dHaveFlap) dFlapAng = clampV(dFlapAng - FLAP_STICK * STICK_P_SIGN * (pilP), FLAP_LIM);
                    dTrimE = -(dElev - tabLook(SBX_TAB, mach) * dSbBase);
                    dQturnF = 0;
                    if (Abs(pilP) * RHC_FULL > P_DB)
                        addMsg("PITCH CSS -- stick / trim " + KStr(Round(pilP, 2)) + " taken over as trim: NOW Alt+X (trim = a rate command)");
                    else
                        addMsg("PITCH CSS");
                }
                else
                {                                       // the trim rides the elevons out
                    dElev = clampV(-dTrimE + tabLook(SBX_TAB, mach) * dSbBase, ELV_LIM);
                    addMsg("PITCH AUTO (the trim stays on the elevons)");
                }
                Act(ACT_TEXT, LV_P, dCssP ? "PITCH  CSS" : "PITCH  AUTO");
            }
            // The roll/yaw counterpart: with automatic guidance only the message and text change,
            // and the next block is skipped because dCssR is already equal.
            if (dReqR != dCssR && DAP_AUTO_GUID)
            {
                dCssR = dReqR;
                if (dCssR && Abs(pilR) * RHC_FULL > R_DB)
                    addMsg("ROLL/YAW CSS -- stick / trim reads " + KStr(Round(pilR, 2)) + ": centre it, Alt+X zeroes KSP trim");
                else
                    addMsg(dCssR ? "ROLL/YAW CSS (the stick)" : "ROLL/YAW AUTO (the guidance)");
                Act(ACT_TEXT, LV_R, dCssR ? "ROLL/YAW  CSS" : "ROLL/YAW  AUTO");
            }
            if (dReqR != dCssR)
            {
                dCssR = dReqR;
                lockAxis("roll", dCssR);
                if (RUD_ON) lockAxis("yaw", dCssR && !dGnd);    // rudder to CSS, unless on the ground
                // The aileron and rudder commands are zeroed so AUTO starts from neutral surfaces.
                if (dCssR == false)                 // AUTO parks the command surfaces
                {
                    dAil = 0;
                    dRudC = 0;
                }
                if (dCssR && Abs(pilR) * RHC_FULL > R_DB)
                    addMsg("ROLL/YAW CSS -- stick / trim reads " + KStr(Round(pilR, 2)) + ": centre it, Alt+X zeroes KSP trim");
                else
                    addMsg(dCssR ? "ROLL/YAW CSS" : "ROLL/YAW AUTO");
                Act(ACT_TEXT, LV_R, dCssR ? "ROLL/YAW  CSS" : "ROLL/YAW  AUTO");
            }

            // ---------------------------------------------------------------- SAS off under CSS
            if (dCssP || dCssR || DAP_AUTO_GUID)
            {
                // Queues ACT_SAS, counts it in dSasOff and clears sasNow so the log row shows SAS
                // off at once.
                if (sasNow)
                {
                    Act(ACT_SAS);
                    sasNow = false;
                    dSasOff += 1;
                    addMsg("SAS switched OFF: in CSS the gimbal must read the stick alone");
                }
            }

            // ------------------ the keyboard-input filter
            pilP = kbAxis(0, pilP);
            // The filter runs after the axis switches above, so their messages quote the
            // unfiltered stick; from here on, the log row included, every law sees the filtered
            // pitch, roll and yaw inputs.
            pilR = kbAxis(1, pilR);
            pilY = kbAxis(2, pilY);

            // -------------------------------------------------- the speedbrake buttons
            if (dRudHave)
            {
                // Reads 19 and 20 are two button states; either being false counts as a press this
                // tick.
                bool edLive = Bool(inp[19]);
                bool edOk = Bool(inp[20]);
                if (!edLive || !edOk)
                {
                    // A press takes the speedbrake out of automatic, telling the host only when
                    // automatic guidance is on and a button structure exists.
                    if (dSbAuto)
                    {
                        dSbAuto = false;
                        if (DAP_AUTO_GUID && IsScalar(dBtnSb) == false)
                        {
                            Act(ACT_SET, LV_SB, false);
                            Act(ACT_TEXT, LV_SB, "SPDBK CSS");
                        }
                        addMsg("SPDBK CSS (AG3)");
                    }
                    // Without the lever a press toggles the target: above 1 it shuts to 0,
                    // otherwise it opens to dSbOpen.
                    if (dSbLever == false)
                    {
                        if (dSbTarget > 1) dSbTarget = 0;
                        else dSbTarget = dSbOpen;
                    }
                    // ACT_FLAP goes out with 0 for the first read false and 1 for the second.
                    if (!edLive) Act(ACT_FLAP, 0);
                    if (!edOk) Act(ACT_FLAP, 1);
                    dSbFlips += 1;
                    // Forces every surface to be rewritten this tick, whatever dLast holds.
                    dLastCleared = true;
                    addMsg(dSbLever ? "speedbrake: on the throttle lever" : "speedbrake " + (dSbTarget > 0 ? "OPENING" : "CLOSING"));
                }
            }

            // ----------------------------- the speedbrake on the throttle lever
            dThrPilot = Num(inp[14]);
            if (dSbLever == false)                  // arm, never disarm
            {
                // By precedence this is (dLevLive and not automatic) or a throttle move beyond
                // SB_LEVER_ARM from dThr0.
                if (dLevLive && dSbAuto == false || Abs(dThrPilot - dThr0) > SB_LEVER_ARM)
                {
                    dSbLever = true;
                    addMsg("SPDBK LEVER ARMED: kOS reads the throttle (" + KStr(Round(100 * dThrPilot)) + " %); in CSS it is the brake");
                }
            }
            if (dSbLever && dSbAuto == false)
            {
                // Full throttle shuts the brake and zero throttle opens it to RUD_HALF_LIM: at
                // 0.25 throttle and a limit of 40 the target is 30. Above SB_SUPER_MACH it is
                // capped at SB_SUPER_MAX.
                dSbTarget = RUD_HALF_LIM * (1 - Max(0, Min(1, dThrPilot)));
                if (mach > SB_SUPER_MACH) dSbTarget = Min(dSbTarget, SB_SUPER_MAX);
            }
            if (dSbAuto && dGdOn)
            {
                dSbTarget = Max(0, Min(RUD_HALF_LIM, dGdSb));
                if (mach > SB_SUPER_MACH) dSbTarget = Min(dSbTarget, SB_SUPER_MAX);
                // Targets between SB_CLOSE_MAX and SB_SPLIT_MIN snap to the nearer end, the
                // midpoint shifted 0.5 away from the current base for hysteresis: with 10 and 20
                // the midpoint is 15, so at base 20 a target of 14.6 snaps to 20, while at base 5
                // a target of 15 snaps to 10.
                if (RUD_CURVE_PATCH == false && dSbTarget > SB_CLOSE_MAX && dSbTarget < SB_SPLIT_MIN)
                {
                    double mid = (SB_CLOSE_MAX + SB_SPLIT_MIN) / 2;
                    if (dSbBase >= mid) mid -= 0.5;
                    else mid += 0.5;
                    dSbTarget = dSbTarget >= mid ? SB_SPLIT_MIN : SB_CLOSE_MAX;
                }
            }
            // The base slews toward the target by at most SB_RATE*DT per tick.
            dSbBase += clampV(dSbTarget - dSbBase, SB_RATE * DT);
            if (dRudFail != 0)                          // a dead rudder panel cannot hold
            {
                dSbTarget = 0;
                dSbBase = 0;
            }
            // The pitch offset the open speedbrake needs, scaled by Mach, added to every elevon
            // demand below.
            double sbx = tabLook(SBX_TAB, mach) * dSbBase;

            // ---------------------------------------------------- ground
            bool dapGnd = DAP_AUTO_GUID && dGdOn;
            // The HUD height counts only while it is fresher than DAP_HUD_STALE_S.
            bool ghv = dHud && tNow - sHftT <= DAP_HUD_STALE_S;
            bool nowGnd = wowNow;
            // Later sources win: weight on wheels, then a fresh HUD height below GND_H_FT, then
            // the guidance's own flag when it drives the ground phase.
            if (ghv) nowGnd = sHft < GND_H_FT;
            if (dapGnd) nowGnd = dGdWow;
            // Entering the ground phase frees the rudder in a manual CSS rollout, opens the
            // speedbrake to RUD_HALF_LIM unless it is automatic or on the lever, and stores the
            // attitude to hold, at most GND_HOLD_MAX.
            if (nowGnd && !dGnd)
            {
                dGnd = true;
                if (RUD_ON && dCssR && !DAP_AUTO_GUID) lockAxis("yaw", false);
                if (!dSbAuto && !dSbLever) dSbTarget = RUD_HALF_LIM;
                addMsg("MAIN GEAR: pitch ground mode (trim held, stick x" + KStr(GND_STICK) +
                       ", up-elevon -" + KStr(GND_ELV_UP) + "), speedbrake to " + KStr(RUD_HALF_LIM) + " a side");
                dGndTh = Min(dnec, GND_HOLD_MAX);
                if (DAP_AUTO_GUID && dCssP == false && dGdOn)
                    addMsg("PITCH HOLD: theta " + KStr(Round(dGndTh, 1)) + " until the derotation");
            }
            else if (dGnd && dWong == false && dapGnd == false)
            {
                // Leaving needs a fresh HUD height above GND_OFF_FT, no nose gear and no
                // guidance-driven ground phase; without the HUD the latch holds, and a GND_OFF_FT
                // above GND_H_FT gives hysteresis.
                if (ghv && sHft > GND_OFF_FT)
                {
                    dGnd = false;
                    if (RUD_ON && dCssR && !DAP_AUTO_GUID) lockAxis("yaw", true);
                    addMsg("AIRBORNE again (> " + KStr(GND_OFF_FT) + " ft): the pitch ground mode off");
                }
            }

            // the contact before the ground latch
            if (dapGnd && !dGnd)
            {
                // Contact counts on wheels, on a fresh HUD height below GND_H_FT, or on the
                // guidance height below GND_H_FT converted to metres; by precedence the && binds
                // before the ||.
                bool near = wowNow || ghv && sHft < GND_H_FT || dGdHm < GND_H_FT * 0.3048;
                if (near && dCtc == false)
                {
                    dCtc = true;
                    // The elevon at contact becomes the nose-up limit kept until the ground latch.
                    dCtcElev = dElev;
                    addMsg("CONTACT: the flare law held until the touchdown latch (attitude hold, elevator no more nose-up than " + KStr(Round(dElev, 1)) + ")");
                }
                else if (dCtc)
                {
                    // A bounce clears contact only when the height climbs above CTC_OFF_FT and the
                    // wheels are off.
                    if ((ghv ? sHft > CTC_OFF_FT : dGdHm > CTC_OFF_FT * 0.3048) && wowNow == false)
                    {
                        dCtc = false;
                        addMsg("BOUNCE past " + KStr(CTC_OFF_FT) + " ft: the flare law back");
                    }
                }
            }
            // The ground latch supersedes the contact phase.
            if (dGnd) dCtc = false;
            // nose-gear latch
            if (dGnd && dWong == false)
            {
                // The nose-gear flag comes from the guidance when it drives the ground phase, else
                // from the HUD; Body sets dWong but never clears it.
                bool wong = dapGnd ? dGdWong : (dHud && hdWong);
                if (wong)
                {
                    dWong = true;
                    dWongT = tNow;
                    addMsg("NOSE GEAR: pitch load relief (elevons " + KStr(LR_ELEV) + " deg TED)");
                }
            }
            // derotation
            if (dGnd && dWong == false && DAP_AUTO_GUID)
            {
                // With automatic guidance derotation starts from a guidance rate while rollout is
                // requested, or from a crew push past DR_TRIG while it is not; once set it stays
                // until the nose gear or the end of the ground phase.
                if (dDerot == false && dClReq && dGdDerot > 0)
                {
                    dDerot = true;
                    addMsg("DEROTATION AUTO (ROLLOUT AUTO): " + KStr(Round(dGdDerot, 2)) + " deg/s (the guidance)");
                }
                else if (dDerot == false && dClReq == false && STICK_P_SIGN * (pilP) < 0 - DR_TRIG)
                {
                    dDerot = true;
                    addMsg("DEROTATION CSS (ROLLOUT CSS): the crew's push, then " + KStr(Round(dGdDerot > 0 ? dGdDerot : DR_RATE_SEMI, 2)) + " deg/s (the pitch stick is ignored until the nose gear)");
                }
            }
            else if (dGnd && dWong == false && dCssP)
            {
                // Without automatic guidance only a stick push in CSS pitch starts derotation.
                if (dDerot == false && STICK_P_SIGN * (pilP) < 0 - DR_TRIG)
                {
                    dDerot = true;
                    addMsg("DEROTATION: automatic, " + KStr(DR_RATE) + " deg/s (the pitch stick is ignored until the nose gear)");
                }
            }
            else dDerot = false;
            {
                // The pitch-rate command ramps down by dc per second to -dr: with dr 3 and dc 1 at
                // DT 0.04 it loses 0.04 per tick and reaches -3 after 3 s; it is 0 whenever
                // derotation is off.
                double dr = DR_RATE, dc = DR_ACC;
                if (DAP_AUTO_GUID)
                {
                    dr = (dGdDerot > 0 ? dGdDerot : DR_RATE_SEMI);
                    dc = DR_ACC_AUTO;
                }
                if (dDerot) dDrQ = Max(0 - dr, dDrQ - dc * DT);
                else dDrQ = 0;
            }

            // ------------------------------------------------------- the runway centreline
            bool clG = dGdRwyOk || (dHud && hdRwyIx >= 0);
            // The geometry needs a runway from the guidance or a HUD selection.
            if (clG)
            {
                // Every tick on the ground, every fifth tick in the air; between updates the
                // carried dClY, dClYd and dClDpsi stand.
                if (dGnd || Mod(dLoop, 5) == 0)
                {
                    if (havePos == false) throw new InvalidOperationException("the runway's positions are missing");
                    clGeom(fwd);
                }
            }
            // Active only with rollout requested, on the ground, under CSS roll or automatic
            // guidance, with brakes present, and with runway geometry.
            dClAct = (dClReq == false || dGnd == false || (dCssR == false && DAP_AUTO_GUID == false) || dBkHave == false) ? false : clG;
            if (dClAct)
            {
                // The yaw stick beyond CL_HOT for more than CL_HOT_T seconds of DT steps hands the
                // rollout back: with 0.5 s and DT 0.04 that is 13 ticks.
                if (Abs(pilY) > CL_HOT) dClHotT += DT;
                else dClHotT = 0;
                if (dClHotT > CL_HOT_T)
                {
                    dClReq = false;
                    Act(ACT_SET, LV_CL, false);
                    dClAct = false;
                    addMsg("ROLLOUT CSS: the yaw stick took it");
                }
            }
            else dClHotT = 0;
            if (dClAct)
            {
                // The heading wanted grows against the sideways offset, clamped to CL_PSI_MAX; the
                // brake and rudder commands are PD laws on the heading error with yaw-rate
                // damping.
                dClPsiC = clampV(0 - CL_KY * dClY, CL_PSI_MAX);
                double err = dClPsiC - dClDpsi;
                dClUb = CL_KP * err - CL_KD * h;
                dClUr = CL_KPR * err - CL_KDR * h;
            }
            else
            {
                dClUb = 0;
                dClUr = 0;
            }
            if (DAP_AUTO_GUID)
            {
                // With automatic guidance the yaw axis is locked while airborne or in an active
                // rollout, and the lock action only goes out on a change.
                bool wantLk = dClAct || dGnd == false;
                if (wantLk != dYawLk)
                {
                    lockAxis("yaw", wantLk);
                    dYawLk = wantLk;
                }
            }
            if (dClAct != dClPrev)
            {
                // Without automatic guidance the yaw lock follows the rollout's start and end
                // instead.
                if (DAP_AUTO_GUID == false) lockAxis("yaw", dClAct || (RUD_ON && dCssR && dGnd == false));
                if (dClAct) addMsg("ROLLOUT AUTO: the centreline of " + hdRwyName());
                dClPrev = dClAct;
            }

            // ---------------------------------------- the pitch loop
            double pc = 0, rc = 0;
            // Blends subsonic into supersonic gains over Mach 0.2 around DAP_SUP_MACH: with 1.5,
            // Mach 1.4 gives 0, 1.5 gives 0.5, 1.6 gives 1.
            double cb = Max(0, Min(1, (mach - DAP_SUP_MACH + 0.1) / 0.2));
            {
                // the pitch rate a steady banked turn asks
                double pa = clampV(Tan(clampV(bank, 89)), 1);
                // The tangent is clamped to plus or minus 1, so above 45 degrees of bank the
                // demand grows only through Sin(bank).
                double qt = 562.0717980000001 / vm * Sin(bank) * pa * Cos(dnec);
                if (dGnd) qt = 0;                   // on the ground a bank calls no turn
                // First-order filter with time constant QTURN_TAU; it is added to the rate command
                // only in CSS pitch.
                dQturnF += (qt - dQturnF) * DT / QTURN_TAU;
            }
            if ((dCssP || DAP_AUTO_GUID) && dWong)      // the nose gear down
            {
                // With the nose gear down the elevon only slews toward LR_ELEV at LR_RATE, and pc
                // and rc stay 0.
                dElev += clampV(LR_ELEV - dElev, LR_RATE * DT);
                dDrI = 0;
                dChuteLiftT = 0;
            }
            else if (dCssP || DAP_AUTO_GUID)
            {
                // On the ground the CSS stick is scaled by GND_STICK.
                double f = 1;
                if (dGnd) f = GND_STICK;
                bool gotCmd = false;
                // The attitude hold runs on the mains before derotation, without CSS pitch, under
                // an active guidance.
                bool gndGuid = dGnd && dWong == false && dDerot == false && dCssP == false && DAP_AUTO_GUID && dGdOn;
                // Order of precedence: derotation ramp, CSS stick, ground attitude hold, zero on
                // the ground or in contact or without guidance, then the alpha law.
                if (dDerot)
                {
                    pc = dDrQ;
                }
                else if (dCssP)
                {
                    pc = f * STICK_P_SIGN * shapeP(pilP, mach);
                }
                else if (gndGuid)
                {
                    // Proportional to the attitude error, the gain cut by Min(1, DAP_WARP_KT /
                    // (LOOP_P*DT)) for large time steps, limited to GND_HOLD_QMAX.
                    pc = clampV(GND_HOLD_K * Min(1, DAP_WARP_KT / (LOOP_P * DT)) * (dGndTh - dnec), GND_HOLD_QMAX);
                }
                else if (dGnd || dCtc || dGdOn == false)
                {
                    pc = 0;
                }
                else
                {
                    double dn = 90 - Vang(upV, vs);
                    // The path-rate feed-forward is either the measured dPathQ or worked out from
                    // the guidance load factor less the gravity component.
                    double qs = DAP_QPATH_MEAS ? dPathQ : 562.0717980000001 / vm * (dGdNz - Cos(dn) * Cos(bank));
                    // angle-of-attack reference, ramped between guidance updates
                    double ac = dGdAlpha, acq = dGdAlphaDot;
                    if (DAP_AC_RAMP && dGdAlphaT >= 0)
                    {
                        // A new guidance time restarts the ramp from the current reference: from 5
                        // toward 7 over 1 s, 0.5 s later ac is 6 and acq 2 deg/s, until
                        // DAP_RAMP_HOLD is reached.
                        if (dGdAlphaT != dAcT) { dAc0 = dAcNow; dAcT = dGdAlphaT; }
                        double acp = (tNow - dAcT) / Max(dGdAlphaDt, 0.02);
                        ac = dAc0 + (dGdAlpha - dAc0) * Min(1, acp);
                        acq = acp < DAP_RAMP_HOLD ? (dGdAlpha - dAc0) / Max(dGdAlphaDt, 0.02) : 0;
                    }
                    // The rate feed-forward is smoothed with a time constant blended by Mach, or
                    // passed straight on when that constant is not above DT.
                    double ftau = DAP_FF_TAU_SUP * cb + DAP_FF_TAU_SUB * (1 - cb);
                    if (ftau > DT) { dAcdF += (acq - dAcdF) * DT / ftau; acq = dAcdF; }
                    else dAcdF = acq;
                    dAcNow = ac;
                    gotCmd = true;
                    // Alpha error times a Mach-blended gain plus its rate, limited to the
                    // full-stick rate, plus the path-rate feed-forward.
                    pc = clampV((KA_ALPHA + (KA_ALPHA_SUP - KA_ALPHA) * cb) * (ac - alpha) + acq, shapeP(1.0, mach)) + qs;
                }
                // Without an alpha command the ramp state tracks the present alpha, so a later
                // engagement starts where the vehicle is.
                if (!gotCmd) { dAcNow = alpha; dAcdF = 0; dAc0 = alpha; dAcT = dGdAlphaT; }
                dQa = pc;
                // The pitch-rate error the elevon loop closes on.
                rc = pc + (dCssP ? dQturnF : 0) - p;
                // Reduces to the blended gain over MD_TAB times the square root of Q_REF*qpa: at
                // qpa = Q_REF it is gain/(MD*Q_REF), and four times the pressure halves it.
                double loopF = (LOOP_P + (LOOP_P_SUP - LOOP_P) * cb) * Sqrt(Q_REF) / (tabLook(MD_TAB, mach) * Q_REF) / Sqrt(qpa);
                // Caps the loop gain times DT at DAP_WARP_KT so large time steps cannot make the
                // loop overshoot each tick.
                loopF *= Min(1, DAP_WARP_KT / Max(1e-6, (LOOP_P + (LOOP_P_SUP - LOOP_P) * cb) * Sqrt(qpa / Q_REF) * DT));
                // The trim rate is 1.5 times the loop rate below Mach 3, 1 above 3.5, linear
                // between.
                double clGain = linM(mach, 3, 1.5, 3.5, 1.0);
                double demqTab = loopF * rc + dTrimE;
                // The elevons share their travel with the aileron; before the nose gear on the
                // ground they keep the full range.
                double room = ELV_LIM - Abs(dAil);
                if (dGnd && dWong == false) room = ELV_LIM;
                // conditional integration: the trim stops where the elevons are at their stop
                bool clampN = (-demqTab + sbx) <= (0 - room);
                bool clampU = (-demqTab + sbx) >= room;
                // The trim integrates in flight outside contact and in the ground attitude hold;
                // stepDn and stepUp stop it from driving further into a stop it is already on.
                if (!dGnd && dCtc == false || gndGuid)
                {
                    bool stepDn = (clampN && rc > 0);
                    bool stepUp = (clampU && rc < 0);
                    if (!(stepDn || stepUp)) dTrimE += clGain * loopF * rc * DT;
                }
                double lim2 = room;
                // lim2 bounds the negative side and room the positive side of the demand.
                if (dGnd) lim2 = Min(room, GND_ELV_UP);             // up-elevon limited on the ground
                double dem = -(loopF * rc + dTrimE) + sbx;
                if (dGnd && dWong == false && dDerot)
                {
                    // The derotation integrator grows with the gap between measured and asked
                    // pitch rate, only while the demand stays below room; it always may shrink and
                    // stays within 0..ELV_LIM.
                    double dQueue = DR_KI * (p - pc) * DT;
                    if (dQueue < 0 || dem + dDrI < room) dDrI = Max(0, Min(ELV_LIM, dDrI + dQueue));
                }
                else dDrI = 0;
                dElev = Max(0 - lim2, Min(room, dem + dDrI));
                // The nose rising faster than CHUTE_GUARD_Q on the mains with the elevon within
                // 0.5 of its positive stop for CHUTE_GUARD_T seconds raises the request once; the
                // timer restarts when either condition lapses.
                if (dGnd && dWong == false && p > CHUTE_GUARD_Q && dElev >= room - 0.5)
                {
                    dChuteLiftT += DT;
                    if (dChuteLiftT >= CHUTE_GUARD_T && dChuteCutReq == false)
                    {
                        dChuteCutReq = true;
                        addMsg("CHUTE GUARD: the nose rises " + KStr(Round(p, 1)) + " deg/s on the mains at full nose-down elevator -- cut it");
                    }
                }
                else dChuteLiftT = 0;
                // In contact without CSS pitch the elevon may not go below the angle latched at
                // contact, bounded by room.
                if (dCtc && dCssP == false) dElev = Max(dElev, Min(dCtcElev, room));
                // flaps
                if (dHaveFlap && !dGnd && !dCtc)
                {
                    // In flight the flap moves while the trim's elevon share exceeds FLAP_DB, at
                    // FLAP_K times that share per second capped at FLAP_RATE: with FLAP_K 0.5 and
                    // a share of 4 that is 2 deg/s.
                    double dfe = -dTrimE + sbx;
                    if (Abs(dfe) > FLAP_DB)
                    {
                        double da = clampV(FLAP_K * dfe, FLAP_RATE);
                        dFlapAng = clampV(dFlapAng + da * DT, FLAP_LIM);
                    }
                }
                else if (dHaveFlap && dGnd)
                {
                    // On the ground the flap goes from GND_FLAP_TED toward GND_FLAP_TED_MAX as
                    // dDrI nears DR_FLAP_I, only before the nose gear and below GND_FLAP_THETA of
                    // attitude, else to 0, at GND_FLAP_RATE.
                    double ftg = GND_FLAP_TED + (GND_FLAP_TED_MAX - GND_FLAP_TED) * Min(1, dDrI / DR_FLAP_I);
                    double ftT = !dWong && dnec < GND_FLAP_THETA ? ftg : 0;
                    dFlapAng = clampV(dFlapAng + clampV(ftT - dFlapAng, GND_FLAP_RATE * DT), FLAP_LIM);
                }
            }

            // ----------------------------------------------- the lateral loop: roll + heading
            double php = 0;
            double dph = 0;
            double ailEx = 0;
            double ea = 0;
            // php is the roll-rate command, dph the roll-rate error, ailEx the aileron the wing
            // could not take and ea the extra aileron from a changing command.
            if (dCssR || DAP_AUTO_GUID)
            {
                if (dGnd)                           // the wings held level, then the rollout
                {
                    // The wing leveller fades out over LB_FADE after the nose gear: with 2 s, it
                    // is at half strength 1 s after.
                    double tph = 1.0;
                    if (dWong) tph = Max(0, 1 - (tNow - dWongT) / LB_FADE);
                    php = -LB_K * bank;
                    dph = php - r;
                    double wphg = LOOP_R / tabLook(LD_TAB, mach) / qpa * Min(1, DAP_WARP_KT / (LOOP_R * DT));
                    // Before the nose gear the aileron room may fall to 0; after it, never below
                    // AIL_ROOM_MIN.
                    double al = Max(!dWong ? 0.0 : AIL_ROOM_MIN, Min(AIL_LIM, ELV_LIM - Abs(dElev)));
                    dAil = clampV(tph * wphg * dph + dTrimA, al);
                    dElev = clampV(dElev, ELV_LIM - Abs(dAil));
                    dRudC = 0;
                    // On the ground the rudder only carries the centreline command, on whichever
                    // panel law the speedbrake base selects.
                    if (dClAct && RUD_CURVE_PATCH && dSbBase > SB_RUD_MAX)
                        dRudC = clampV(CL_RUD_CLOSE_K * dClUr, rudCloseLim(dSbBase));
                    else if (dClAct && dSbBase >= SB_SPLIT_MIN)
                        dRudC = clampV(dClUr, Max(0, RUD_HINGE_MAX - dSbBase));
                    dBetaC = 0;
                }
                else                                // in flight
                {
                    if (dCssR)
                    {
                        // The stick's shaped roll rate plus the extra up to CSS_RMAX.
                        php = STICK_R_SIGN * (shapeR(pilR, mach) + cssRx(pilR, mach));
                    }
                    else
                    {
                        double bgd, brd;
                        dapGdBank(out bgd, out brd);
                        dPa = bgd;
                        double wk = Min(1, DAP_WARP_KT_R / (LOOP_R * DT));
                        // Bank error times KA_PHI, cut for large time steps, plus the guidance
                        // ramp rate, limited to the full-stick rate.
                        php = clampV(KA_PHI * wk * (bgd - bank) + brd, shapeR(1, mach));
                        // Only when the last tick ran this branch is the command differenced; the
                        // weight Min(1, 4*(1 - wk)) is 0 while wk is 1, so ea only appears when
                        // the warp cap is cutting the gain.
                        if (dPcN == dLoop - 1) ea = Min(1, 4 * (1 - wk)) * (php - dPcPrev) / DT * Cos(alpha) / (tabLook(LD_TAB, mach) * qpa);
                        dPcPrev = php;
                        dPcN = dLoop;
                    }
                    // The roll-rate share a coordinated turn needs, the tangent limited to 1.73,
                    // so dph compares the commanded rate against the rest.
                    double er = -562.0717980000001 / vm * clampV(Tan(clampV(bank, 89)), 1.73) * Sin(dnec);
                    dph = php * Cos(alpha) - (r - er);
                    double wph = LOOP_R / tabLook(LD_TAB, mach) / qpa * Min(1, DAP_WARP_KT_R / (LOOP_R * DT));
                    if (mach < 3.55)
                    {
                        // The aileron trim integrates only below Mach 3.55 and, under CSS, above
                        // Mach 1.25, limited to 3 degrees.
                        if (mach > 1.25 || dCssR == false) dTrimA = clampV(dTrimA + GTRA * wph * dph * DT, 3);
                    }
                    // The aileron gets what the elevon leaves, at least AIL_ROOM_MIN, and the
                    // elevon is clamped back after.
                    double al = Max(AIL_ROOM_MIN, Min(AIL_LIM, ELV_LIM - Abs(dElev)));
                    dAil = clampV(wph * dph + dTrimA + ea, al);
                    if (YJ_ON && mach > YJ_MACH)    // what the wing cannot take goes to the yaw jets
                    {
                        // The wing keeps at most AG_LOC_TAB at this Mach less alpha and elevon,
                        // floored at 0; the excess goes to the yaw jets through ailEx.
                        double aAll = clampV(dAil, Max(0, tabLook(AG_LOC_TAB, mach) - alpha - dElev));
                        ailEx = dAil - aAll;
                        dAil = aAll;
                    }
                    dElev = clampV(dElev, ELV_LIM - Abs(dAil));
                    bool rudSet = false;
                    if (RUD_ON && mach < RUD_MACH && dGnd == false)
                    {
                        // Inside the gap between SB_CLOSE_MAX and SB_SPLIT_MIN the rudder only
                        // acts with RUD_CURVE_PATCH.
                        if (RUD_CURVE_PATCH || dSbBase <= SB_CLOSE_MAX || dSbBase >= SB_SPLIT_MIN)
                        {
                            double epr = -562.0717980000001 / vm * Sin(bank) * Cos(dnec);
                            double rph = -php * Sin(alpha) + epr;
                            if (YAW_PK > 0.5) rph = -(r - er) * Tan(clampV(alpha, 45)) + epr;
                            // fixP: split law with RUD_OPEN_K and the hinge room; fixC: closing
                            // law with the table gain or 1 and rudCloseLim or base plus
                            // RUD_CLOSE_LIM; else gain 1 and RUD_LIM. Both need RUD_LIN below 0.5.
                            bool fixP = dSbBase >= SB_SPLIT_MIN && RUD_CURVE_PATCH == false && RUD_LIN < 0.5;
                            bool fixC = dSbBase > SB_RUD_MAX && fixP == false && RUD_LIN < 0.5;
                            double y = fixP ? RUD_OPEN_K : (fixC && RUD_CURVE_PATCH == false ? tabLook(RUD_CLOSE_K_TAB, dSbBase) : 1.0);
                            double hd;
                            if (fixP) hd = Max(0, RUD_HINGE_MAX - dSbBase);
                            else if (fixC) hd = RUD_CURVE_PATCH ? rudCloseLim(dSbBase) : dSbBase + RUD_CLOSE_LIM;
                            else hd = RUD_LIM;
                            // Yaw-rate gain over pressure with the sideslip term added, limited to
                            // hd.
                            double rk = y * tabLook(KDRC_TAB, mach) / qpa;
                            dBetaC = 0;
                            // Under CSS the pedal beyond YB_DB asks for a sideslip of up to
                            // PED_BETA.
                            if (dCssR && Abs(pilY) > YB_DB) dBetaC = -PED_BETA * clampV(pilY, 1);
                            dRudC = clampV(rk * (rph - h) + y * tabLook(KBETA_TAB, mach) * (beta - dBetaC), hd);
                            // Below YJ_RUD_MACH with yaw jets on, the rudder is zeroed and the
                            // jets carry the yaw.
                            if (YJ_ON && mach < YJ_RUD_MACH) dRudC = 0;
                            rudSet = true;
                        }
                    }
                    if (!rudSet)
                    {
                        dRudC = 0;
                        dBetaC = 0;
                    }
                }
            }
            // the yaw jets
            if (YJ_ON && (mach > YJ_MACH || dRudFail != 0) && dGnd == false && (dCssR || DAP_AUTO_GUID))
            {
                // The yaw jets also run with a failed rudder panel at any Mach, using the same
                // yaw-rate reference as the rudder law.
                double rph = -php * Sin(alpha) - 562.0717980000001 / vm * Sin(bank) * Cos(dnec);
                if (YAW_PK > 0.5) rph = -(r + 562.0717980000001 / vm * clampV(Tan(clampV(bank, 89)), 1.73) * Sin(dnec)) * Tan(clampV(alpha, 45)) - 562.0717980000001 / vm * Sin(bank) * Cos(dnec);
                // Rate, sideslip, aileron and spilled-aileron terms, cut by DAP_WARP_KT for large
                // steps and limited to plus or minus 1.
                dYawJ = clampV((YJ_KR * (rph - h) + YJ_KB * (beta - dBetaC) + YJ_KA * dAil - AG_KJ * ailEx) * Min(1, DAP_WARP_KT / (YJ_KR * YJ_ACC * DT)), 1);
                dYjAct = true;
            }
            else
            {
                dYawJ = 0;
                dYjAct = false;
            }

            // ---------------------------------------------- the wheel brakes
            double ybTgt = 0;
            // Mode 0: the craft's own brakes; 1: the DAP brakes the mains from the yaw stick; 2:
            // short-field braking from the mains, entered after the nose gear or at once with
            // DAP_BRK_FROM_WOW.
            if (dBkHave)
            {
                if (dCssR || DAP_AUTO_GUID)
                {
                    if (dGnd) ybTgt = (dWong || DAP_BRK_FROM_WOW) ? 2 : 1;
                }
            }
            // Mode changes run once: leaving mode 1 takes back the brakes action it set, and each
            // new mode sets its nose brake and message.
            if (ybTgt != dYb)
            {
                if (dYb == 1 && brakesNow)      // the mode leaving takes its brakes action back
                {
                    Act(ACT_BRAKES, false);
                    brakesNow = false;
                }
                if (ybTgt == 0) brkBack();
                else if (ybTgt == 1)
                {
                    setBrk(dBkN, KEY_BK_N, 0);
                    addMsg("GROUND YAW: the yaw stick brakes the mains " + KStr(Round(YB_BASE / Max(1, BRK_TORQUE_K), 1)) +
                           " +- " + KStr(Round(YB_SPAN / Max(1, BRK_TORQUE_K), 1)) + " % (the DAP's brakes)");
                }
                else
                {
                    // Mode 2 keeps the nose unbraked until the nose gear is down; dBkSfT of 0
                    // starts the ramp, -1 means no ramp.
                    if (dBkN >= 0) setBrk(dBkN, KEY_BK_N, dWong ? Min(NOSE_BRK_MAX, brkBase(dBkN)) : 0);
                    dBkSfT = dWong ? -1 : 0;
                    if (!dWong) addMsg("SHORT FIELD: the brakes from the main gear (the mains to " + KStr(Min(YB_MAX, brkBase(dBkR))) +
                        " % in about " + KStr(Round((Min(YB_MAX, brkBase(dBkR)) - YB_BASE / Max(1, BRK_TORQUE_K)) / BRK_SF_RAMP, 1)) +
                        " s; the nose gear unbraked until it touches)");
                    if (DAP_AUTO_GUID)
                        addMsg("the brakes: the host's while ROLLOUT is AUTO (sliders " + KStr(Min(YB_MAX, brkBase(dBkR))) +
                            " %, the nose " + (dBkN >= 0 ? KStr(Min(NOSE_BRK_MAX, brkBase(dBkN))) : "-") +
                            " %, the centreline lowers the far main up to " + KStr(Round(YB_AUTO_SPAN / Max(1, BRK_TORQUE_K), 1)) + " %); yours (B) in a CSS rollout");
                    else
                        addMsg("the brakes are yours (B); the yaw stick lowers the far main up to " + KStr(Round(2 * YB_SPAN / Max(1, BRK_TORQUE_K), 1)) + " %");
                }
                dYb = ybTgt;
            }
            // The differential: from the centreline brake command when active, else from the yaw
            // stick beyond YB_DB, up to span.
            dYbU = 0;
            if (dYb > 0)
            {
                double tq = Max(1, BRK_TORQUE_K);
                double yspU = dYb == 1 ? YB_SPAN : (dClAct ? YB_AUTO_SPAN : 2 * YB_SPAN);
                double span = yspU / tq;
                if (dClAct) dYbU = clampV(dClUb / tq, span);
                else if (Abs(pilY) > YB_DB) dYbU = span * clampV(pilY, 1);
                if (dYb == 1)
                {
                    if (brakesNow == false)         // once, on engaging
                    {
                        Act(ACT_BRAKES, true);
                        brakesNow = true;
                    }
                    // Base plus and minus the differential: with YB_BASE 30, a torque factor of 1
                    // and dYbU 5, right 35 and left 25 before pwm5.
                    setBrk(dBkR, KEY_BK_R, pwm5(YB_BASE / tq + dYbU));
                    setBrk(dBkL, KEY_BK_L, pwm5(YB_BASE / tq - dYbU));
                }
                else
                {
                    double lim = 100;
                    // The short-field ramp: at 20 base and 10 per second, 3 s gives 50. A falling
                    // nose at full up-elevon restarts it; the nose gear ends it.
                    if (dBkSfT >= 0)
                    {
                        dBkSfT += DT;
                        // the nose falling at full nose-up elevator: the ramp starts again
                        if (p < 0 - Max(BRK_SF_QMIN, BRK_SF_QK * Abs(dDrQ)) && dElev <= 0.5 - Min(ELV_LIM, GND_ELV_UP))
                        {
                            if (dBkSfBack == 0)
                                addMsg("SHORT FIELD: the brakes back off -- the nose falls " + KStr(Round(0 - p, 1)) + " deg/s at full nose-up elevator");
                            dBkSfBack += 1;
                            dBkSfT = 0;
                        }
                        lim = YB_BASE / tq + BRK_SF_RAMP * dBkSfT;
                        if (dWong)                  // the nose gear down: its brake on, and the ramp ends
                        {
                            if (dBkN >= 0) setBrk(dBkN, KEY_BK_N, Min(NOSE_BRK_MAX, brkBase(dBkN)));
                            dBkSfT = -1;
                        }
                    }
                    // Only the far main is lowered: a negative dYbU eases the right brake, a
                    // positive one the left.
                    setBrk(dBkR, KEY_BK_R, pwm5(Min(lim, Min(YB_MAX, brkBase(dBkR)) - Max(0, 0 - dYbU))));
                    setBrk(dBkL, KEY_BK_L, pwm5(Min(lim, Min(YB_MAX, brkBase(dBkL)) - Max(0, dYbU))));
                }
            }

            // ---------------------------------------------------------- the surface outputs
            {
                // Each elevon row mixes the aileron by its sign in element 1 and uses element 2 as
                // its dLast key; the result stays within ELV_LIM.
                ListValue elv = (ListValue)dElv;
                for (int i1 = 0; i1 < elv.Count; i1++)
                {
                    ListValue d = (ListValue)elv[i1];
                    setAng(i1, d[2].ToString(), clampV(dElev + Num(d[1]) * dAil, ELV_LIM));
                }
                if (dHaveFlap) setAng(SLOT_FLAP, "F", dFlapAng);
            }
            if (dRudHave)
            {
                // The linear law applies in flight when RUD_LIN is above 0.5 and then skips the
                // curve, split and closing branches.
                bool linOn = RUD_LIN > 0.5 && dGnd == false;
                if (dRudFail != 0)      // one panel left: it alone carries the yaw
                {
                    // With one panel failed the other carries the yaw alone: dRudFail 1 leaves R0
                    // unwritten, 2 leaves R1 unwritten.
                    double k1 = clampV(RUD_ONE_K * dRudC, RUD_ONE_LIM);
                    if (dRudFail != 1) setAng(SLOT_R0, "R0", RUD_SIGN * k1);
                    if (dRudFail != 2) setAng(SLOT_R1, "R1", -RUD_SIGN * k1);
                }
                else if (RUD_CURVE_PATCH && dSbBase > SB_RUD_MAX && linOn == false)
                {
                    // The closing panel from the force curves; the split law opens the other so
                    // the pair averages the base. With base 30 and sA 22, sO is 38 unless
                    // RUD_OPEN_MAX is lower.
                    double sA = dSbBase;
                    if (dRudC != 0) sA = RUD_SPLIT ? rudSplitTo(dSbBase, Abs(dRudC)) : rudCloseTo(dSbBase, Abs(dRudC));
                    double sO = RUD_SPLIT ? Min(RUD_OPEN_MAX, 2 * dSbBase - sA) : dSbBase;
                    setAng(SLOT_R0, "R0", dRudC > 0 ? sA : sO);
                    setAng(SLOT_R1, "R1", dRudC < 0 ? sA : sO);
                }
                else if (dSbBase >= SB_SPLIT_MIN && linOn == false)
                {
                    // Above SB_SPLIT_MIN one panel opens further within the hinge room: base 30,
                    // hinge 40 and command 15 give u1 10, R0 at 40 and R1 at 30.
                    double u1 = clampV(dRudC, Max(0, RUD_HINGE_MAX - dSbBase));
                    setAng(SLOT_R0, "R0", dSbBase + Max(0, u1));
                    setAng(SLOT_R1, "R1", dSbBase + Max(0, -u1));
                }
                else if (dSbBase > SB_RUD_MAX && linOn == false)
                {
                    // Above SB_RUD_MAX one panel closes instead, by at most the base plus
                    // RUD_CLOSE_LIM.
                    double u1 = clampV(dRudC, dSbBase + RUD_CLOSE_LIM);
                    setAng(SLOT_R0, "R0", dSbBase - Max(0, u1));
                    setAng(SLOT_R1, "R1", dSbBase - Max(0, -u1));
                }
                else
                {
                    // Otherwise the panels move symmetrically about the base within RUD_HALF_LIM
                    // less the base, the direction set by RUD_SIGN.
                    double hd = Max(0, RUD_HALF_LIM - dSbBase);
                    double um = clampV(dRudC, hd);
                    setAng(SLOT_R0, "R0", dSbBase + RUD_SIGN * um);
                    setAng(SLOT_R1, "R1", dSbBase - RUD_SIGN * um);
                }
            }

            // ------------------------------------------------------------ the log row
            if (SOCK_LOG && Mod(dLoop, D_LOG_EVERY) == 0)
            {
                // Built from the values before dLoop is incremented below; Tick appends it to
                // dRows after Commit.
                rowAdd = KStr(Round(tNow, 3)) + "," + KStr(Round(mach, 4)) + "," + KStr(Round(qps, 3)) + "," +
                    KStr(Round(Num(inp[9]), 1)) + "," + KStr(Round(agl, 1)) + "," + KStr(Round(Num(inp[11]), 2)) + "," +
                    KStr(Round(alpha, 3)) + "," + KStr(Round(beta, 3)) + "," + KStr(Round(bank, 2)) + "," +
                    KStr(Round(dnec, 3)) + "," + KStr(Round(r, 4)) + "," + KStr(Round(p, 4)) + "," + KStr(Round(h, 4)) + "," +
                    KStr(Round(pilP, 3)) + "," + KStr(Round(pilR, 3)) + "," + KStr(Round(pilY, 3)) + "," +
                    (dCssP ? "1" : "0") + "," + (dCssR ? "1" : "0") + "," + "0" + "," +
                    KStr(Round(pc, 3)) + "," + KStr(Round(dQturnF, 3)) + "," + KStr(Round(rc, 3)) + "," + KStr(Round(dTrimE, 3)) + "," +
                    KStr(Round(dElev, 3)) + "," + KStr(Round(php, 3)) + "," + KStr(Round(dph, 3)) + "," +
                    KStr(Round(dAil, 3)) + "," + KStr(Round(dTrimA, 3)) + "," +
                    KStr(Round(dRudC, 3)) + "," + KStr(Round(dFlapAng, 2)) + "," + KStr(Round(dSbBase, 2)) + "," + KStr(Round(dSbTarget, 1)) + "," +
                    (sasNow ? "1" : "0") + "," + KStr(Round(sHft, 1)) + "," + (hdWow ? "1" : "0") + "," + (hdWong ? "1" : "0") + "," +
                    KStr(Round(dBetaC, 2)) + "," + KStr(dYb) + "," + KStr(Round(dYbU, 2)) + "," +
                    brkNow(dBkL, KEY_BK_L) + "," + brkNow(dBkR, KEY_BK_R) + "," + brkNow(dBkN, KEY_BK_N) + "," +
                    (brakesNow ? "1" : "0") + "," +
                    KStr(Round(hdgNow(fwd), 2)) + "," + (dClAct ? "1" : "0") + "," +
                    KStr(Round(dClY, 2)) + "," + KStr(Round(dClYd, 2)) + "," + KStr(Round(dClDpsi, 3)) + "," +
                    KStr(Round(dClPsiC, 2)) + "," + KStr(Round(dClUb, 2)) + "," + KStr(Round(dClUr, 2)) + "," +
                    (dDerot ? "1" : "0") + "," + KStr(Round(dDrQ, 3)) + "," + (DAP_AUTO_GUID ? "1" : "0") + "," +
                    KStr(Round(dGdAlpha, 3)) + "," + KStr(Round(dGdNz, 4)) + "," + KStr(Round(dPa, 3)) + "," + KStr(Round(dGdSb, 2)) + "," +
                    (dSbAuto ? "1" : "0") + "," + KStr(Round(dQa, 3)) + "," + KStr(Round(dAcNow, 3)) + "," + KStr(Round(dPathQ, 3)) + "," +
                    (dCtc ? "1" : "0") + "," + KStr(Round(dDrI, 2)) + "," + KStr(Round(dThrPilot, 3)) + "," + (dSbLever ? "1" : "0") + "," +
                    KStr(Round(dYawJ, 3)) + (hdWow && ftCols != null ? ftCols() : FT_NONE);
                // Counts the row Tick is about to add, so the flush is requested when that row
                // brings dRows to D_FLUSH.
                if (((ListValue)dRows).Count + 1 >= D_FLUSH) Act(ACT_FLUSH);
            }

            // ------------------------------------------------------------ 1 Hz status lines
            dLoop += 1;
            // Tested after the increment, while the axis block at the top tests before it:
            // starting at dLoop 24 the status fires; starting at 25 the axis block does.
            if (Mod(dLoop, 25) == 0)
            {
                // Equivalent airspeed in knots from dynamic pressure in Pa and sea-level density
                // 1.225.
                double keas = Sqrt(2 * qps * 1000 / 1.225) / 0.514444;
                Act(ACT_STATUS, "M " + KStr(Round(mach, 2)) + "  " + KStr(Round(keas)) + " KEAS  " + KStr(Round(agl * 3.28084)) + " ft");
                if (DAP_AUTO_GUID == false)
                {
                    // The trailing int of each PRINT frame is the screen row; the panel is only
                    // printed without automatic guidance.
                    Act(ACT_PRINT, "M " + KStr(Round(mach, 2)) + "  q " + KStr(Round(qps * 20.885)) + " psf  " + KStr(Round(keas)) +
                        " KEAS  AGL " + KStr(Round(agl * 3.28084)) + " ft  alpha " + KStr(Round(alpha, 1)) + "  beta " + KStr(Round(beta, 1)) + "          ", 22);
                    Act(ACT_PRINT, "PITCH " + (dCssP ? "CSS " : "AUTO") + "  cmd " + KStr(Round(pc + dQturnF, 2)) + "  rate " + KStr(Round(p, 2)) +
                        " deg/s  elev " + KStr(Round(dElev, 1)) + "  flap " + KStr(Round(dFlapAng, 1)) + "          ", 23);
                    Act(ACT_PRINT, "ROLL  " + (dCssR ? "CSS " : "AUTO") + "  cmd " + KStr(Round(-php, 1)) + "  rate " + KStr(Round(-r, 1)) +
                        " deg/s (+ right)  ail " + KStr(Round(dAil, 1)) + "  bank " + KStr(Round(-bank, 1)) + "          ", 24);
                    Act(ACT_PRINT, "SB " + KStr(Round(dSbBase, 1)) + " a side (" + (dSbTarget > 0 ? "open" : "shut") + ")  rudder " +
                        KStr(Round(dRudC, 1)) + "  stick p " + KStr(Round(pilP, 2)) + " r " + KStr(Round(pilR, 2)) + " y " + KStr(Round(pilY, 2)) + "          ", 25);
                    Act(ACT_PRINT, "YAW  beta " + KStr(Round(beta, 1)) + " asked " + KStr(Round(dBetaC, 1)) +
                        "  brakes L/R " + brkNow(dBkL, KEY_BK_L) + "/" + brkNow(dBkR, KEY_BK_R) + (dYb == 1 ? " (DAP)" : dYb == 2 ? " (yours)" : "") + "          ", 27);
                    Act(ACT_PRINT, "ROLLOUT " + (dClReq ? "AUTO" : "CSS ") + (dClAct ? " (on)" : "") + "  y " + KStr(Round(dClY, 1)) +
                        " m  hdg err " + KStr(Round(dClDpsi, 2)) + "  asked " + KStr(Round(dClPsiC, 1)) + (dDerot ? "  DEROT" : "") + "          ", 28);
                }
                // Messages gathered since the last status tick are printed on row 26, logged with
                // the time since D_T, and cleared.
                if (dMsg != "")
                {
                    if (DAP_AUTO_GUID == false) Act(ACT_PRINT, dMsg + "                                        ", 26);
                    if (SOCK_LOG) Act(ACT_LOGLINE, "  t " + KStr(Round(tNow - D_T, 1)) + " M " + KStr(Round(mach, 2)) + ": " + dMsg);
                    dMsg = "";
                }
            }
            // The pass is done when an end is requested, or on the wheels with read 12 below 1.
            if (dReqEnd || (wowNow && Num(inp[12]) < 1))
            {
                dDone = true;
            }
        }

        // ---------------------------------------------------------------- state in and out
        private void Load(IDapEnv e)
        {
            // Every key goes through Num or Bool, so a missing or wrongly typed value throws
            // before Body runs; constants are re-read each tick, so a host change acts on the next
            // one.
            Func<string, double> n = k => Num(e.Get(k));
            Func<string, bool> b = k => Bool(e.Get(k));
            Func<string, Structure> get = k => e.Get(k);

            AG_KJ = n("AG_KJ");
            KB_MODE = n("KB_MODE");
            KB_FULL = n("KB_FULL");
            KB_RISE = n("KB_RISE");
            KB_MIN = n("KB_MIN");
            KB_TAP = n("KB_TAP");
            KB_STEPS = n("KB_STEPS");
            KB_STICK_T = n("KB_STICK_T");
            dLevLive = b("dLevLive");
            dRudFail = (int)n("dRudFail");
            RUD_ONE_K = n("RUD_ONE_K");
            RUD_ONE_LIM = n("RUD_ONE_LIM");
            sHftT = n("sHftT");
            dGdHm = n("dGdHm");
            DAP_HUD_STALE_S = n("DAP_HUD_STALE_S");
            DAP_WARP_KT = n("DAP_WARP_KT");
            DAP_WARP_KT_R = n("DAP_WARP_KT_R");
            SW_MASK = SwGate.Read(get);
            SW_GD_LOST_S = SwGate.GdLostS(get);
            DAP_FF_TAU_SUB = n("DAP_FF_TAU_SUB");
            CSS_RMAX = n("CSS_RMAX");
            YJ_ACC = n("YJ_ACC");
            AIL_LIM = n("AIL_LIM");
            AIL_ROOM_MIN = n("AIL_ROOM_MIN");
            BRK_SF_QK = n("BRK_SF_QK");
            BRK_SF_QMIN = n("BRK_SF_QMIN");
            BRK_SF_RAMP = n("BRK_SF_RAMP");
            BRK_TORQUE_K = n("BRK_TORQUE_K");
            CHUTE_GUARD_Q = n("CHUTE_GUARD_Q");
            CHUTE_GUARD_T = n("CHUTE_GUARD_T");
            CL_HOT = n("CL_HOT");
            CL_HOT_T = n("CL_HOT_T");
            CL_KD = n("CL_KD");
            CL_KDR = n("CL_KDR");
            CL_KP = n("CL_KP");
            CL_KPR = n("CL_KPR");
            CL_KY = n("CL_KY");
            CL_PSI_MAX = n("CL_PSI_MAX");
            CL_RUD_CLOSE_K = n("CL_RUD_CLOSE_K");
            CTC_OFF_FT = n("CTC_OFF_FT");
            D_FLUSH = n("D_FLUSH");
            D_LOG_EVERY = n("D_LOG_EVERY");
            D_T = n("D_T");
            DAP_BRK_BASE = n("DAP_BRK_BASE");
            DAP_FF_TAU_SUP = n("DAP_FF_TAU_SUP");
            DAP_RAMP_HOLD = n("DAP_RAMP_HOLD");
            DAP_SUP_MACH = n("DAP_SUP_MACH");
            DEMAX = n("DEMAX");
            DR_ACC = n("DR_ACC");
            DR_ACC_AUTO = n("DR_ACC_AUTO");
            DR_FLAP_I = n("DR_FLAP_I");
            DR_KI = n("DR_KI");
            DR_RATE = n("DR_RATE");
            DR_RATE_SEMI = n("DR_RATE_SEMI");
            DR_TRIG = n("DR_TRIG");
            DT = n("DT");
            ELV_LIM = n("ELV_LIM");
            ELV_STICK = n("ELV_STICK");
            FLAP_DB = n("FLAP_DB");
            FLAP_K = n("FLAP_K");
            FLAP_LIM = n("FLAP_LIM");
            FLAP_RATE = n("FLAP_RATE");
            FLAP_STICK = n("FLAP_STICK");
            GND_ELV_UP = n("GND_ELV_UP");
            GND_FLAP_RATE = n("GND_FLAP_RATE");
            GND_FLAP_TED = n("GND_FLAP_TED");
            GND_FLAP_TED_MAX = n("GND_FLAP_TED_MAX");
            GND_FLAP_THETA = n("GND_FLAP_THETA");
            GND_HOLD_K = n("GND_HOLD_K");
            GND_HOLD_MAX = n("GND_HOLD_MAX");
            GND_HOLD_QMAX = n("GND_HOLD_QMAX");
            GND_H_FT = n("GND_H_FT");
            GND_OFF_FT = n("GND_OFF_FT");
            GND_STICK = n("GND_STICK");
            GTRA = n("GTRA");
            KA_ALPHA = n("KA_ALPHA");
            KA_ALPHA_SUP = n("KA_ALPHA_SUP");
            KA_PHI = n("KA_PHI");
            KDEMLIN = n("KDEMLIN");
            LB_FADE = n("LB_FADE");
            LB_K = n("LB_K");
            LOOP_P = n("LOOP_P");
            LOOP_P_SUP = n("LOOP_P_SUP");
            LOOP_R = n("LOOP_R");
            LR_ELEV = n("LR_ELEV");
            LR_RATE = n("LR_RATE");
            NOSE_BRK_MAX = n("NOSE_BRK_MAX");
            P_DB = n("P_DB");
            PATH_TAU = n("PATH_TAU");
            PED_BETA = n("PED_BETA");
            PKQ = n("PKQ");
            Q_REF = n("Q_REF");
            QB_MIN = n("QB_MIN");
            QTURN_TAU = n("QTURN_TAU");
            R_DB = n("R_DB");
            RHC_FULL = n("RHC_FULL");
            RUD_CLOSE_LIM = n("RUD_CLOSE_LIM");
            RUD_HALF_LIM = n("RUD_HALF_LIM");
            RUD_HINGE_MAX = n("RUD_HINGE_MAX");
            RUD_LIM = n("RUD_LIM");
            RUD_LIN = n("RUD_LIN");
            RUD_MACH = n("RUD_MACH");
            RUD_OPEN_K = n("RUD_OPEN_K");
            RUD_OPEN_MAX = n("RUD_OPEN_MAX");
            RUD_SIGN = n("RUD_SIGN");
            SB_CLOSE_MAX = n("SB_CLOSE_MAX");
            SB_LEVER_ARM = n("SB_LEVER_ARM");
            SB_RATE = n("SB_RATE");
            SB_RUD_MAX = n("SB_RUD_MAX");
            SB_SPLIT_MIN = n("SB_SPLIT_MIN");
            SB_SUPER_MACH = n("SB_SUPER_MACH");
            SB_SUPER_MAX = n("SB_SUPER_MAX");
            STICK_P_SIGN = n("STICK_P_SIGN");
            STICK_R_SIGN = n("STICK_R_SIGN");
            YJ_KA = n("YJ_KA");
            YJ_KB = n("YJ_KB");
            YJ_KR = n("YJ_KR");
            YJ_MACH = n("YJ_MACH");
            YJ_RUD_MACH = n("YJ_RUD_MACH");
            YAW_PK = n("YAW_PK");
            YB_AUTO_SPAN = n("YB_AUTO_SPAN");
            YB_BASE = n("YB_BASE");
            YB_DB = n("YB_DB");
            YB_MAX = n("YB_MAX");
            YB_PWM = n("YB_PWM");
            YB_SPAN = n("YB_SPAN");
            YB_STEP = n("YB_STEP");
            dSbOpen = n("dSbOpen");
            dThr0 = n("dThr0");
            dBkL = n("dBkL");
            dBkR = n("dBkR");
            dBkN = n("dBkN");
            hdRwyIx = n("hdRwyIx");
            sHft = n("sHft");
            dGdAlpha = n("dGdAlpha");
            dGdAlphaDot = n("dGdAlphaDot");
            dGdAlphaDt = n("dGdAlphaDt");
            dGdAlphaT = n("dGdAlphaT");
            dGdBank0 = n("dGdBank0");
            dGdBank1 = n("dGdBank1");
            dGdBankDt = n("dGdBankDt");
            dGdBankT = n("dGdBankT");
            dGdDerot = n("dGdDerot");
            dGdNz = n("dGdNz");
            dGdSb = n("dGdSb");
            dAc0 = n("dAc0");
            dAcNow = n("dAcNow");
            dAcT = n("dAcT");
            dAcdF = n("dAcdF");
            dAil = n("dAil");
            dBetaC = n("dBetaC");
            dBkSfBack = n("dBkSfBack");
            dBkSfT = n("dBkSfT");
            dChuteLiftT = n("dChuteLiftT");
            dClDpsi = n("dClDpsi");
            dClHotT = n("dClHotT");
            dClPsiC = n("dClPsiC");
            dClUb = n("dClUb");
            dClUr = n("dClUr");
            dClY = n("dClY");
            dClYd = n("dClYd");
            dCtcElev = n("dCtcElev");
            dGndTh = n("dGndTh");
            dDrI = n("dDrI");
            dDrQ = n("dDrQ");
            dElev = n("dElev");
            dFlapAng = n("dFlapAng");
            dLoop = n("dLoop");
            dNzM = n("dNzM");
            dPa = n("dPa");
            dPathQ = n("dPathQ");
            dQa = n("dQa");
            dQturnF = n("dQturnF");
            dRclDb = n("dRclDb");
            dRclLim = n("dRclLim");
            dRclV = n("dRclV");
            dRelock = n("dRelock");
            dRelockN = n("dRelockN");
            dRudC = n("dRudC");
            dSasOff = n("dSasOff");
            dSbBase = n("dSbBase");
            dSbFlips = n("dSbFlips");
            dSbTarget = n("dSbTarget");
            dThrPilot = n("dThrPilot");
            dTrimA = n("dTrimA");
            dTrimE = n("dTrimE");
            dVhT = n("dVhT");
            dWongT = n("dWongT");
            dYb = n("dYb");
            dYbU = n("dYbU");
            dYawJ = n("dYawJ");
            DAP_AC_RAMP = b("DAP_AC_RAMP");
            DAP_AUTO_GUID = b("DAP_AUTO_GUID");
            DAP_BRK_FROM_WOW = b("DAP_BRK_FROM_WOW");
            DAP_QPATH_MEAS = b("DAP_QPATH_MEAS");
            RUD_CURVE_PATCH = b("RUD_CURVE_PATCH");
            RUD_ON = b("RUD_ON");
            RUD_SPLIT = b("RUD_SPLIT");
            dBkHave = b("dBkHave");
            dGdOn = b("dGdOn");
            dGdRwyOk = b("dGdRwyOk");
            dGdWong = b("dGdWong");
            dGdWow = b("dGdWow");
            dGmbHave = b("dGmbHave");
            dHaveFlap = b("dHaveFlap");
            dHud = b("dHud");
            dReqEnd = b("dReqEnd");
            dRudHave = b("dRudHave");
            SOCK_LOG = b("SOCK_LOG");
            hdWow = b("hdWow");
            hdWong = b("hdWong");
            YJ_ON = b("YJ_ON");
            dChuteCutReq = b("dChuteCutReq");
            dClAct = b("dClAct");
            dClPrev = b("dClPrev");
            dClReq = b("dClReq");
            dCssP = b("dCssP");
            dCssR = b("dCssR");
            dCtc = b("dCtc");
            dDerot = b("dDerot");
            dDone = b("dDone");
            dGnd = b("dGnd");
            dReqP = b("dReqP");
            dReqR = b("dReqR");
            dSbAuto = b("dSbAuto");
            dSbLever = b("dSbLever");
            dWong = b("dWong");
            dYawLk = b("dYawLk");
            dYjAct = b("dYjAct");
            // Strings are taken by ToString, so any structure type is accepted.
            D_TXT = e.Get("D_TXT").ToString();
            D_CSV = e.Get("D_CSV").ToString();
            dMsg = e.Get("dMsg").ToString();
            // Tables and schedules go through the caches and are only converted once per key.
            AG_LOC_TAB = Tab(get("AG_LOC_TAB"));
            KBETA_TAB = Tab(get("KBETA_TAB"));
            KDRC_TAB = Tab(get("KDRC_TAB"));
            LD_TAB = Tab(get("LD_TAB"));
            MD_TAB = Tab(get("MD_TAB"));
            RUD_CLOSE_K_TAB = Tab(get("RUD_CLOSE_K_TAB"));
            RUD_F_TAB = Tab(get("RUD_F_TAB"));
            RUD_FINV_TAB = Tab(get("RUD_FINV_TAB"));
            SBX_TAB = Tab(get("SBX_TAB"));
            TG_CSS_P_GAIN = Sch(get("TG_CSS_P_GAIN"));
            TG_CSS_R_DMAX = Sch(get("TG_CSS_R_DMAX"));
            TG_CSS_R_GAIN = Sch(get("TG_CSS_R_GAIN"));
            TG_CSS_R_KL = Sch(get("TG_CSS_R_KL"));
            TG_CSS_R_KP = Sch(get("TG_CSS_R_KP"));
            dVhPrev = e.Vec(get("dVhPrev"));
            dLast = get("dLast");
            dBkLast = get("dBkLast");
            dRows = get("dRows");
            dElv = get("dElv");
            dBk = get("dBk");
            dRud = get("dRud");
            hdRwys = get("hdRwys");
            dBtnSb = get("dBtnSb");

            // The snapshot Commit compares against; it must follow all the loads above.
            o_dAc0 = dAc0; o_dAcNow = dAcNow; o_dAcT = dAcT; o_dAcdF = dAcdF; o_dAil = dAil;
            o_dBetaC = dBetaC; o_dBkSfBack = dBkSfBack; o_dBkSfT = dBkSfT; o_dChuteLiftT = dChuteLiftT;
            o_dClDpsi = dClDpsi; o_dClHotT = dClHotT; o_dClPsiC = dClPsiC; o_dClUb = dClUb; o_dClUr = dClUr;
            o_dClY = dClY; o_dClYd = dClYd; o_dCtcElev = dCtcElev; o_dGndTh = dGndTh; o_dDrI = dDrI;
            o_dDrQ = dDrQ; o_dElev = dElev; o_dFlapAng = dFlapAng; o_dLoop = dLoop; o_dNzM = dNzM;
            o_dPa = dPa; o_dPathQ = dPathQ; o_dQa = dQa; o_dQturnF = dQturnF; o_dRclDb = dRclDb;
            o_dRclLim = dRclLim; o_dRclV = dRclV; o_dRelock = dRelock; o_dRelockN = dRelockN; o_dRudC = dRudC;
            o_dSasOff = dSasOff; o_dSbBase = dSbBase; o_dSbFlips = dSbFlips; o_dSbTarget = dSbTarget;
            o_dThrPilot = dThrPilot; o_dTrimA = dTrimA; o_dTrimE = dTrimE; o_dVhT = dVhT; o_dWongT = dWongT;
            o_dYb = dYb; o_dYbU = dYbU; o_dYawJ = dYawJ;
            o_dChuteCutReq = dChuteCutReq; o_dClAct = dClAct; o_dClPrev = dClPrev; o_dClReq = dClReq;
            o_dCssP = dCssP; o_dCssR = dCssR; o_dCtc = dCtc; o_dDerot = dDerot; o_dDone = dDone; o_dGnd = dGnd;
            o_dReqP = dReqP; o_dReqR = dReqR; o_dSbAuto = dSbAuto; o_dSbLever = dSbLever; o_dWong = dWong;
            o_dYawLk = dYawLk; o_dYjAct = dYjAct;
            o_dMsg = dMsg;
            o_dVhPrev = dVhPrev;
        }

        /// <summary>
        /// Writes only changed values, checked finite on the way out.
        /// </summary>
        private static void SetN(IDapEnv e, string k, double v, double old)
        {
            if (Chg(v, old)) e.Set(k, ScalarValue.Create(Fin(v, k)));
        }

        private static void SetB(IDapEnv e, string k, bool v, bool old)
        {
            if (v != old) e.Set(k, new BooleanValue(v));
        }

        /// <summary>
        /// Only the carried state goes back, never the constants or guidance inputs; every value
        /// equal to its snapshot is skipped.
        /// </summary>
        private void Commit(IDapEnv e)
        {
            SetN(e, "dAc0", dAc0, o_dAc0);
            SetN(e, "dAcNow", dAcNow, o_dAcNow);
            SetN(e, "dAcT", dAcT, o_dAcT);
            SetN(e, "dAcdF", dAcdF, o_dAcdF);
            SetN(e, "dAil", dAil, o_dAil);
            SetN(e, "dBetaC", dBetaC, o_dBetaC);
            SetN(e, "dBkSfBack", dBkSfBack, o_dBkSfBack);
            SetN(e, "dBkSfT", dBkSfT, o_dBkSfT);
            SetN(e, "dChuteLiftT", dChuteLiftT, o_dChuteLiftT);
            SetN(e, "dClDpsi", dClDpsi, o_dClDpsi);
            SetN(e, "dClHotT", dClHotT, o_dClHotT);
            SetN(e, "dClPsiC", dClPsiC, o_dClPsiC);
            SetN(e, "dClUb", dClUb, o_dClUb);
            SetN(e, "dClUr", dClUr, o_dClUr);
            SetN(e, "dClY", dClY, o_dClY);
            SetN(e, "dClYd", dClYd, o_dClYd);
            SetN(e, "dCtcElev", dCtcElev, o_dCtcElev);
            SetN(e, "dGndTh", dGndTh, o_dGndTh);
            SetN(e, "dDrI", dDrI, o_dDrI);
            SetN(e, "dDrQ", dDrQ, o_dDrQ);
            SetN(e, "dElev", dElev, o_dElev);
            SetN(e, "dFlapAng", dFlapAng, o_dFlapAng);
            SetN(e, "dLoop", dLoop, o_dLoop);
            SetN(e, "dNzM", dNzM, o_dNzM);
            SetN(e, "dPa", dPa, o_dPa);
            SetN(e, "dPathQ", dPathQ, o_dPathQ);
            SetN(e, "dQa", dQa, o_dQa);
            SetN(e, "dQturnF", dQturnF, o_dQturnF);
            SetN(e, "dRclDb", dRclDb, o_dRclDb);
            SetN(e, "dRclLim", dRclLim, o_dRclLim);
            SetN(e, "dRclV", dRclV, o_dRclV);
            SetN(e, "dRelock", dRelock, o_dRelock);
            SetN(e, "dRelockN", dRelockN, o_dRelockN);
            SetN(e, "dRudC", dRudC, o_dRudC);
            SetN(e, "dSasOff", dSasOff, o_dSasOff);
            SetN(e, "dSbBase", dSbBase, o_dSbBase);
            SetN(e, "dSbFlips", dSbFlips, o_dSbFlips);
            SetN(e, "dSbTarget", dSbTarget, o_dSbTarget);
            SetN(e, "dThrPilot", dThrPilot, o_dThrPilot);
            SetN(e, "dTrimA", dTrimA, o_dTrimA);
            SetN(e, "dTrimE", dTrimE, o_dTrimE);
            SetN(e, "dVhT", dVhT, o_dVhT);
            SetN(e, "dWongT", dWongT, o_dWongT);
            SetN(e, "dYb", dYb, o_dYb);
            SetN(e, "dYbU", dYbU, o_dYbU);
            SetN(e, "dYawJ", dYawJ, o_dYawJ);
            SetB(e, "dChuteCutReq", dChuteCutReq, o_dChuteCutReq);
            SetB(e, "dClAct", dClAct, o_dClAct);
            SetB(e, "dClPrev", dClPrev, o_dClPrev);
            SetB(e, "dClReq", dClReq, o_dClReq);
            SetB(e, "dCssP", dCssP, o_dCssP);
            SetB(e, "dCssR", dCssR, o_dCssR);
            SetB(e, "dCtc", dCtc, o_dCtc);
            SetB(e, "dDerot", dDerot, o_dDerot);
            SetB(e, "dDone", dDone, o_dDone);
            SetB(e, "dGnd", dGnd, o_dGnd);
            SetB(e, "dReqP", dReqP, o_dReqP);
            SetB(e, "dReqR", dReqR, o_dReqR);
            SetB(e, "dSbAuto", dSbAuto, o_dSbAuto);
            SetB(e, "dSbLever", dSbLever, o_dSbLever);
            SetB(e, "dWong", dWong, o_dWong);
            SetB(e, "dYawLk", dYawLk, o_dYawLk);
            SetB(e, "dYjAct", dYjAct, o_dYjAct);
            if (dMsg != o_dMsg)
                e.Set("dMsg", new StringValue(dMsg));
            // Compared by component, since a changed direction may keep some components equal.
            if (dVhPrev.x != o_dVhPrev.x || dVhPrev.y != o_dVhPrev.y || dVhPrev.z != o_dVhPrev.z)
                e.Set("dVhPrev", e.MakeVec(dVhPrev));
        }

        /// <summary>
        /// Every carried number is checked here, before Commit, so one bad value throws and no
        /// state is written.
        /// </summary>
        private void CheckFinite()
        {
            Fin(dAc0, "dAc0"); Fin(dAcNow, "dAcNow"); Fin(dAcT, "dAcT"); Fin(dAcdF, "dAcdF");
            Fin(dAil, "dAil"); Fin(dBetaC, "dBetaC"); Fin(dBkSfBack, "dBkSfBack"); Fin(dBkSfT, "dBkSfT");
            Fin(dChuteLiftT, "dChuteLiftT"); Fin(dClDpsi, "dClDpsi"); Fin(dClHotT, "dClHotT");
            Fin(dClPsiC, "dClPsiC"); Fin(dClUb, "dClUb"); Fin(dClUr, "dClUr"); Fin(dClY, "dClY");
            Fin(dClYd, "dClYd"); Fin(dCtcElev, "dCtcElev"); Fin(dGndTh, "dGndTh"); Fin(dDrI, "dDrI");
            Fin(dDrQ, "dDrQ"); Fin(dElev, "dElev"); Fin(dFlapAng, "dFlapAng"); Fin(dLoop, "dLoop");
            Fin(dNzM, "dNzM"); Fin(dPa, "dPa"); Fin(dPathQ, "dPathQ"); Fin(dQa, "dQa");
            Fin(dQturnF, "dQturnF"); Fin(dRclDb, "dRclDb"); Fin(dRclLim, "dRclLim"); Fin(dRclV, "dRclV");
            Fin(dRelock, "dRelock"); Fin(dRelockN, "dRelockN"); Fin(dRudC, "dRudC"); Fin(dSasOff, "dSasOff");
            Fin(dSbBase, "dSbBase"); Fin(dSbFlips, "dSbFlips"); Fin(dSbTarget, "dSbTarget");
            Fin(dThrPilot, "dThrPilot"); Fin(dTrimA, "dTrimA"); Fin(dTrimE, "dTrimE"); Fin(dVhT, "dVhT");
            Fin(dWongT, "dWongT"); Fin(dYb, "dYb"); Fin(dYbU, "dYbU"); Fin(dYawJ, "dYawJ");
            Fin(dVhPrev.x, "dVhPrev"); Fin(dVhPrev.y, "dVhPrev"); Fin(dVhPrev.z, "dVhPrev");
        }
    }
}
