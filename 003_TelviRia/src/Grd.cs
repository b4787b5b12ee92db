/*
 * Computes three normalized control outputs each tick from vehicle vectors, air data and pilot
 * axes, with all persistent state kept in the script environment. Tick calls Load to read every
 * tunable and state value, then Body to derive angle of attack, sideslip and bank, shape stick or
 * keyboard input, capture holds, filter references and run three PI loops. CheckFinite then
 * rejects any non-finite result, and Commit writes state back last. Because Commit runs last, an
 * exception from Body or CheckFinite is thrown before Commit writes anything. The o_ fields hold
 * the values as loaded, so Commit sets only entries that changed; ramps, integrators and keyboard
 * slots are written element by element through ListSet.
 */
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace TelviRia
{
    /// <summary>The GRD phase of the fly-by-wire co-processor: stick shaping,
    /// keyboard axis ramping, attitude capture and hold, and the PI rate loops,
    /// with its state read from and written back to the script environment.</summary>
    public class Grd
    {
        /// <summary>
        /// Used only to convert radians to degrees in Asin and Atan2d.
        /// </summary>
        private const double PI = 3.141592653589793;
        /// <summary>
        /// Dynamic and static pressure inputs arrive in atmospheres; multiplying by this gives kPa,
        /// and dapMach further scales to Pa.
        /// </summary>
        private const double ATMTOKPA = 101.325;
        /// <summary>
        /// Environment name of the keyboard state list, also used as the label in CheckFinite
        /// errors.
        /// </summary>
        public const string KB = "dKb";

        /// <summary>
        /// Per-axis names passed to ListSet, in the same index order as kbL: 0 pitch, 1 roll, 2
        /// yaw.
        /// </summary>
        public static readonly string[] KB_AX = { "dKb[0]", "dKb[1]", "dKb[2]" };

        /// <summary>
        /// Tunables from here through the schedule arrays are re-read by Load on every tick, so a
        /// script change takes effect on the next call.
        /// </summary>
        private double GRD_T_P;
        private double GRD_T_R;
        private double GRD_T_Y;
        private double GRD_A_MIN;
        private double GRD_KA;
        private double GRD_KPHI;
        private double GRD_KB;
        private double GRD_QLIM;
        private double GRD_PLIM;
        private double GRD_AUTH_N;
        private double GRD_LOG_EVERY;
        private double GRD_FLUSH;
        private double GRD_TI;
        private double GRD_I_MAX;
        private double GRD_AUTH_K;
        private double GRD_AUTH_Q0;
        private double GRD_AUTH_Q1;
        private double GRD_ENT_TAU;
        private double GRD_YJA;
        private double GRD_WARP_KT;
        private double GRD_WARP_KY;
        private double GRD_AUTH_KR;
        private double GRD_AREF_TM;
        private double GRD_AREF_FF;
        private double GRD_AREF_FZ;
        private double DAP_RAMP_HOLD;
        private double PATH_TAU;
        private double STICK_P_SIGN;
        private double STICK_R_SIGN;
        private double RHC_FULL;
        private double P_DB;
        private double R_DB;
        private double KDEMLIN;
        private double PKQ;
        private double DEMAX;
        private double CSS_RMAX;
        private double GRD_R_DB;
        private double GRD_CAP_W;
        private double GRD_CAP_T;
        private double KB_MODE;
        private double KB_FULL;
        private double KB_RISE;
        private double KB_MIN;
        private double KB_TAP;
        private double KB_STEPS;
        private double KB_STICK_T;
        /// <summary>
        /// Schedules from Sch: the YJR Q/V and EM/EV arrays pair by index, EB is a two-entry Mach
        /// blend range, and each TG_CSS array is a four-entry linS schedule.
        /// </summary>
        private double[] GRD_YJR_Q;
        private double[] GRD_YJR_V;
        private double[] GRD_YJR_EM;
        private double[] GRD_YJR_EV;
        private double[] GRD_YJR_EB;
        private double[] TG_CSS_P_GAIN;
        private double[] TG_CSS_R_KL;
        private double[] TG_CSS_R_KP;
        private double[] TG_CSS_R_DMAX;
        private double[] TG_CSS_R_GAIN;
        private bool GRD_YJR_E_ENT;
        private bool grdSs;
        private bool dReqP;
        private bool dReqR;
        private bool grdCssP;
        private bool grdCssR;
        private bool grdHoldP;
        private bool grdHoldR;
        private bool grdBfOn;
        private bool grdEnt;
        private bool grdAmOn;
        private int SW_MASK;
        private double SW_GD_LOST_S;
        /// <summary>
        /// Loaded copies compared in Commit so that unchanged values are not written back.
        /// </summary>
        private bool o_dReqP;
        private bool o_dReqR;
        /// <summary>
        /// grdT is the time of the previous tick and grdN counts ticks; both are written back on
        /// every Commit.
        /// </summary>
        private double grdT;
        private double grdN;
        private double grdAk;
        private double grdAkR;
        private double grdYjr;
        private double grdAHold;
        private double grdBHold;
        private double grdCapT0;
        private double grdCapQT0;
        private double grdBf;
        private double grdNzM;
        private double grdBufN;
        private double grdAm;
        private bool o_grdCssP;
        private bool o_grdCssR;
        private bool o_grdHoldP;
        private bool o_grdHoldR;
        private bool o_grdBfOn;
        private bool o_grdAmOn;
        private double o_grdAk;
        private double o_grdAkR;
        private double o_grdYjr;
        private double o_grdAHold;
        private double o_grdBHold;
        private double o_grdCapT0;
        private double o_grdCapQT0;
        private double o_grdBf;
        private double o_grdNzM;
        private double o_grdBufN;
        private double o_grdAm;
        /// <summary>
        /// Previous orbital velocity and velocity direction; their magnitude checks in Body skip
        /// the derivative terms until a prior sample exists.
        /// </summary>
        private Vector3d grdVoP;
        private Vector3d grdVhP;
        private Vector3d grdPath;
        private Structure grdAuth;
        /// <summary>
        /// Non-null only on a tick that read a fresh authority list, which Commit then stores as
        /// grdAuth.
        /// </summary>
        private Structure grdAuthNew;
        private Structure grdI;
        private Structure grdCsvS;
        private string grdCsv;
        private string grdBuf;
        private string o_grdBuf;
        private Structure kbAxn;
        private ListValue kbMsg;
        private Vector3d upV;
        private double dynpNow;
        private double cmdPo;
        private double cmdRo;
        private double cmdYo;
        /// <summary>
        /// Bit set returned to the caller; each bit is ORed in by Body where its condition occurs
        /// and cleared at the start of Tick.
        /// </summary>
        private int act;
        private string flush;
        /// <summary>
        /// Body-axis rate commands in degrees per second, written as grdWc with the roll term
        /// negated.
        /// </summary>
        private double wc0;
        private double wc1;
        private double wc2;

        /// <summary>
        /// Converted schedule arrays keyed by their list Structure, so repeated ticks reuse the
        /// array instead of converting again.
        /// </summary>
        private readonly Dictionary<Structure, double[]> schCache = new Dictionary<Structure, double[]>();
        /// <summary>
        /// Start time of the current bit-32 interval, or -1 when none; unlike most state it lives
        /// on this object, not in the environment.
        /// </summary>
        private double swGdT0 = -1d;
        /// <summary>
        /// grdIw marks which integrator elements changed, so Commit writes only those.
        /// </summary>
        private double[] grdAuthD = new double[3];
        private double[] grdIv = new double[3];
        private bool[] grdIw = new bool[3];
        /// <summary>
        /// rpA feeds the alpha reference from input 11 and rpB the bank reference from input 12.
        /// </summary>
        private readonly Ramp rpA = new Ramp { name = "grdRpA" };
        private readonly Ramp rpB = new Ramp { name = "grdRpB" };
        private readonly Structure[] kbL = new Structure[3];
        /// <summary>
        /// Eight slots per axis; kbW flags the slots written this tick and kbO holds an original
        /// Structure to write back instead of a new scalar.
        /// </summary>
        private readonly double[][] kbV = { new double[8], new double[8], new double[8] };
        private readonly bool[][] kbW = { new bool[8], new bool[8], new bool[8] };
        private readonly Structure[][] kbO = { new Structure[8], new Structure[8], new Structure[8] };

        /// <summary>
        /// Mirror of a four-entry ramp list: r0 start value, r1 target, r2 time of the last target
        /// change, r3 ramp duration; w is set when any of them changed.
        /// </summary>
        private class Ramp
        {
            public string name;
            public Structure list;
            public Structure r1s;
            public double r0;
            public double r1;
            public double r2;
            public double r3;
            public bool w;
        }

        private static double Asin(double x)
        {
            return System.Math.Asin(x) * 180d / PI;
        }

        /// <summary>
        /// Turns negative zero into positive zero, so Atan2d(-0.0, -1) gives 180 rather than -180
        /// and angle signs stay stable.
        /// </summary>
        private static double Z(double x)
        {
            if (x != 0d) return x;
            return 0d;
        }

        private static double Atan2d(double y, double x)
        {
            return System.Math.Atan2(Z(y), Z(x)) * 180d / PI;
        }

        private static double Min(double a, double b) { return System.Math.Min(a, b); }
        private static double Max(double a, double b) { return System.Math.Max(a, b); }
        private static double Abs(double a) { return System.Math.Abs(a); }
        private static double Sqrt(double a) { return System.Math.Sqrt(a); }
        private static double Mod(double a, double b) { return a % b; }
        private static double Round(double a, int n) { return System.Math.Round(a, n); }
        private static double Vdot(Vector3d a, Vector3d b) { return Vector3d.Dot(a, b); }
        private static Vector3d Vcrs(Vector3d a, Vector3d b) { return Vector3d.Cross(a, b); }
        private static Vector3d Vxcl(Vector3d a, Vector3d b) { return Vector3d.Exclude(a, b); }
        private static Vector3d Mul(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
        private static Vector3d Div(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }

        /// <summary>
        /// Whole numbers within int range print without a fractional part, e.g. 5.0 gives "5" and
        /// 5.25 gives "5.25"; NaN and larger values use double formatting.
        /// </summary>
        public static string KStr(double d)
        {
            if (d > -2.147483648e+09 && d < 2.147483647e+09 && !double.IsNaN(d))
            {
                int asInt = System.Convert.ToInt32(d);
                if (d == asInt) return asInt.ToString();
            }
            return d.ToString();
        }

        /// <summary>
        /// Accepts scalars and booleans (true gives 1, false gives 0); any other Structure, or
        /// null, throws.
        /// </summary>
        private static double Num(Structure s)
        {
            ScalarValue scalar = s as ScalarValue;
            if (scalar != null) return scalar.GetDoubleValue();
            BooleanValue boolean = s as BooleanValue;
            if (boolean != null) return boolean.Value ? 1 : 0;
            throw new System.InvalidCastException("not a number: " + (s == null ? "null" : s.GetType().Name));
        }

        /// <summary>
        /// Nonzero scalars count as true, so a schedule or flag stored as 0 or 1 reads the same as
        /// a boolean.
        /// </summary>
        private static bool Bool(Structure s)
        {
            BooleanValue boolean = s as BooleanValue;
            if (boolean != null) return boolean.Value;
            ScalarValue scalar = s as ScalarValue;
            if (scalar != null) return !(scalar.GetDoubleValue() == 0d);
            throw new System.InvalidCastException("not a boolean: " + (s == null ? "null" : s.GetType().Name));
        }

        /// <summary>
        /// Throws with the value's name on NaN or infinity and otherwise returns x unchanged.
        /// </summary>
        private static double Fin(double x, string n)
        {
            if (double.IsNaN(x) || double.IsInfinity(x))
                throw new System.ArithmeticException("non-finite " + n);
            return x;
        }

        private static Vector3d FinV(Vector3d v, string n)
        {
            Fin(v.x, n);
            Fin(v.y, n);
            Fin(v.z, n);
            return v;
        }

        /// <summary>
        /// Converts a list Structure to a double array once and caches it; a non-list throws on the
        /// cast.
        /// </summary>
        private double[] Sch(Structure s)
        {
            double[] values;
            if (schCache.TryGetValue(s, out values)) return values;
            ListValue list = (ListValue)s;
            values = new double[list.Count];
            for (int k = 0; k < list.Count; k++)
                values[k] = Num(list[k]);
            // Clears the whole cache once it passes 64 entries, bounding memory when the script
            // keeps supplying new list objects.
            if (schCache.Count > 64) schCache.Clear();
            schCache[s] = values;
            return values;
        }

        private double G(IGrdEnv e, string n) { return Num(e.Get(n)); }
        private bool B(IGrdEnv e, string n) { return Bool(e.Get(n)); }

        /// <summary>
        /// Ramp lists are [start, target, time of change, duration]; the target Structure is kept
        /// in r1s so Commit can write back the same object.
        /// </summary>
        private void LoadRamp(IGrdEnv e, Ramp r)
        {
            r.list = e.Get(r.name);
            ListValue list = (ListValue)r.list;
            r.r0 = Num(list[0]);
            r.r1s = list[1];
            r.r1 = Num(list[1]);
            r.r2 = Num(list[2]);
            r.r3 = Num(list[3]);
            r.w = false;
        }

        /// <summary>
        /// Reads every tunable and state value by name; a missing or mistyped entry throws from
        /// Num, Bool or a cast before Body runs.
        /// </summary>
        private void Load(IGrdEnv e)
        {
            GRD_T_P = G(e, "GRD_T_P");
            GRD_T_R = G(e, "GRD_T_R");
            GRD_T_Y = G(e, "GRD_T_Y");
            GRD_A_MIN = G(e, "GRD_A_MIN");
            GRD_KA = G(e, "GRD_KA");
            GRD_KPHI = G(e, "GRD_KPHI");
            GRD_KB = G(e, "GRD_KB");
            GRD_QLIM = G(e, "GRD_QLIM");
            GRD_PLIM = G(e, "GRD_PLIM");
            GRD_AUTH_N = G(e, "GRD_AUTH_N");
            GRD_LOG_EVERY = G(e, "GRD_LOG_EVERY");
            GRD_FLUSH = G(e, "GRD_FLUSH");
            GRD_TI = G(e, "GRD_TI");
            GRD_I_MAX = G(e, "GRD_I_MAX");
            GRD_AUTH_K = G(e, "GRD_AUTH_K");
            GRD_AUTH_Q0 = G(e, "GRD_AUTH_Q0");
            GRD_AUTH_Q1 = G(e, "GRD_AUTH_Q1");
            GRD_ENT_TAU = G(e, "GRD_ENT_TAU");
            GRD_YJA = G(e, "GRD_YJA");
            GRD_WARP_KT = G(e, "GRD_WARP_KT");
            GRD_WARP_KY = G(e, "GRD_WARP_KY");
            GRD_AUTH_KR = G(e, "GRD_AUTH_KR");
            GRD_AREF_TM = G(e, "GRD_AREF_TM");
            GRD_AREF_FF = G(e, "GRD_AREF_FF");
            GRD_AREF_FZ = G(e, "GRD_AREF_FZ");
            GRD_YJR_Q = Sch(e.Get("GRD_YJR_Q"));
            GRD_YJR_V = Sch(e.Get("GRD_YJR_V"));
            GRD_YJR_EM = Sch(e.Get("GRD_YJR_EM"));
            GRD_YJR_EV = Sch(e.Get("GRD_YJR_EV"));
            GRD_YJR_EB = Sch(e.Get("GRD_YJR_EB"));
            GRD_YJR_E_ENT = B(e, "GRD_YJR_E_ENT");
            DAP_RAMP_HOLD = G(e, "DAP_RAMP_HOLD");
            PATH_TAU = G(e, "PATH_TAU");
            STICK_P_SIGN = G(e, "STICK_P_SIGN");
            STICK_R_SIGN = G(e, "STICK_R_SIGN");
            RHC_FULL = G(e, "RHC_FULL");
            P_DB = G(e, "P_DB");
            R_DB = G(e, "R_DB");
            KDEMLIN = G(e, "KDEMLIN");
            PKQ = G(e, "PKQ");
            DEMAX = G(e, "DEMAX");
            CSS_RMAX = G(e, "CSS_RMAX");
            GRD_R_DB = G(e, "GRD_R_DB");
            GRD_CAP_W = G(e, "GRD_CAP_W");
            GRD_CAP_T = G(e, "GRD_CAP_T");
            KB_MODE = G(e, "KB_MODE");
            KB_FULL = G(e, "KB_FULL");
            KB_RISE = G(e, "KB_RISE");
            KB_MIN = G(e, "KB_MIN");
            KB_TAP = G(e, "KB_TAP");
            KB_STEPS = G(e, "KB_STEPS");
            KB_STICK_T = G(e, "KB_STICK_T");
            kbAxn = e.Get("KB_AXN");
            TG_CSS_P_GAIN = Sch(e.Get("TG_CSS_P_GAIN"));
            TG_CSS_R_KL = Sch(e.Get("TG_CSS_R_KL"));
            TG_CSS_R_KP = Sch(e.Get("TG_CSS_R_KP"));
            TG_CSS_R_DMAX = Sch(e.Get("TG_CSS_R_DMAX"));
            TG_CSS_R_GAIN = Sch(e.Get("TG_CSS_R_GAIN"));
            grdSs = B(e, "grdSs");
            // Pilot mode requests, which Body may force on when the SwGate mask reports loss.
            o_dReqP = dReqP = B(e, "dReqP");
            o_dReqR = dReqR = B(e, "dReqR");
            SW_MASK = SwGate.Read(n => e.Get(n));
            SW_GD_LOST_S = SwGate.GdLostS(n => e.Get(n));
            grdT = G(e, "grdT");
            grdN = G(e, "grdN");
            grdVoP = e.Vec(e.Get("grdVoP"));
            grdVhP = e.Vec(e.Get("grdVhP"));
            grdPath = e.Vec(e.Get("grdPath"));
            grdAuth = e.Get("grdAuth");
            // Cleared each tick so grdAuth is written only when Body reads a new authority list.
            grdAuthNew = null;
            ListValue authList = (ListValue)grdAuth;
            for (int k = 0; k < 3; k++)
                grdAuthD[k] = Num(authList[k]);
            o_grdAk = grdAk = G(e, "grdAk");
            o_grdAkR = grdAkR = G(e, "grdAkR");
            o_grdYjr = grdYjr = G(e, "grdYjr");
            o_grdCssP = grdCssP = B(e, "grdCssP");
            o_grdCssR = grdCssR = B(e, "grdCssR");
            o_grdHoldP = grdHoldP = B(e, "grdHoldP");
            o_grdHoldR = grdHoldR = B(e, "grdHoldR");
            o_grdAHold = grdAHold = G(e, "grdAHold");
            o_grdBHold = grdBHold = G(e, "grdBHold");
            o_grdCapT0 = grdCapT0 = G(e, "grdCapT0");
            o_grdCapQT0 = grdCapQT0 = G(e, "grdCapQT0");
            LoadRamp(e, rpA);
            LoadRamp(e, rpB);
            o_grdBf = grdBf = G(e, "grdBf");
            o_grdBfOn = grdBfOn = B(e, "grdBfOn");
            o_grdAm = grdAm = G(e, "grdAm");
            o_grdAmOn = grdAmOn = B(e, "grdAmOn");
            grdEnt = B(e, "grdEnt");
            grdI = e.Get("grdI");
            ListValue intList = (ListValue)grdI;
            for (int k = 0; k < 3; k++)
            {
                grdIv[k] = Num(intList[k]);
                grdIw[k] = false;
            }
            o_grdNzM = grdNzM = G(e, "grdNzM");
            grdCsvS = e.Get("grdCsv");
            grdCsv = grdCsvS.ToString();
            // CSV lines not yet flushed, and their count in grdBufN.
            o_grdBuf = grdBuf = e.Get("grdBuf").ToString();
            o_grdBufN = grdBufN = G(e, "grdBufN");
            // The keyboard state is a list of three axis lists of eight entries each; slot 0 is
            // read as a number and written back as a boolean.
            ListValue kbList = (ListValue)e.Get(KB);
            for (int axis = 0; axis < 3; axis++)
            {
                kbL[axis] = kbList[axis];
                ListValue axisList = (ListValue)kbL[axis];
                for (int slot = 0; slot < 8; slot++)
                {
                    kbV[axis][slot] = Num(axisList[slot]);
                    kbW[axis][slot] = false;
                    kbO[axis][slot] = null;
                }
            }
            // New each tick, so the messages returned by Tick are only those raised during this
            // call.
            kbMsg = new ListValue();
        }

        /// <summary>
        /// Linear interpolation clamped at both ends; when xLo equals xHi every x hits one of the
        /// first two returns, so there is no division by zero.
        /// </summary>
        private double linM(double x, double xLo, double vLo, double xHi, double vHi)
        {
            if (x <= xLo) return vLo;
            if (x >= xHi) return vHi;
            return vLo + (vHi - vLo) * (x - xLo) / (xHi - xLo);
        }

        /// <summary>
        /// Schedule layout is [xLo, vLo, xHi, vHi].
        /// </summary>
        private double linS(double x, double[] sch)
        {
            return linM(x, sch[0], sch[1], sch[2], sch[3]);
        }

        private double clampV(double x, double lim)
        {
            return Max(-lim, Min(lim, x));
        }

        /// <summary>
        /// Uses q = 0.5·1.4·p·M², so M = sqrt(2q/(1.4p)); the unit scale cancels, and near-zero
        /// static pressure returns Mach 0 instead of dividing by it.
        /// </summary>
        private double dapMach(double ps0, double dynp)
        {
            double pStatic = ps0 * ATMTOKPA * 1000d;
            if (pStatic < 0.0001) return 0d;
            double q = dynp * ATMTOKPA * 1000d;
            return Sqrt(Max(2d * q / (1.4 * pStatic), 0d));
        }

        /// <summary>
        /// Deflection past the deadband P_DB maps to a rate (KDEMLIN + PKQ·d)·d capped at DEMAX,
        /// then scaled by the Mach gain; e.g. KDEMLIN 2, PKQ 10, d 0.5 gives (2+5)·0.5 = 3.5 before
        /// the cap.
        /// </summary>
        private double shapeP(double g, double M)
        {
            double defl = Abs(g) * RHC_FULL - P_DB;
            if (defl <= 0d) return 0d;
            double rate = Min(DEMAX, (KDEMLIN + PKQ * defl) * defl) * linS(M, TG_CSS_P_GAIN);
            if (g < 0d) return -rate;
            return rate;
        }

        /// <summary>
        /// Same shape as shapeP, but the linear term, quadratic term, cap and overall gain all come
        /// from Mach schedules.
        /// </summary>
        private double shapeR(double g, double M)
        {
            double defl = Abs(g) * RHC_FULL - R_DB;
            if (defl <= 0d) return 0d;
            double kl = linS(M, TG_CSS_R_KL);
            double kp = linS(M, TG_CSS_R_KP);
            double dmax = linS(M, TG_CSS_R_DMAX);
            double rate = Min(dmax, (kl + kp * defl) * defl) * linS(M, TG_CSS_R_GAIN);
            if (g < 0d) return -rate;
            return rate;
        }

        /// <summary>
        /// Applies a separate deadband GRD_R_DB and stretches the rest so the result starts at R_DB
        /// and still reaches 1 at full stick; e.g. RHC_FULL 1, GRD_R_DB 0.1, R_DB 0.05, g 0.55
        /// gives 0.05 + 0.45·0.95/0.9 = 0.525.
        /// </summary>
        private double grdStkR(double g)
        {
            double defl = Abs(g) * RHC_FULL;
            if (defl <= GRD_R_DB) return 0d;
            double mapped = (R_DB + (defl - GRD_R_DB) * (RHC_FULL - R_DB) / (RHC_FULL - GRD_R_DB)) / RHC_FULL;
            if (g < 0d) return -mapped;
            return mapped;
        }

        /// <summary>
        /// Adds a cubic term in deflection fraction that lifts full stick (fraction 1) to exactly
        /// CSS_RMAX whenever shapeR(1) is below it; when shapeR(1) already reaches CSS_RMAX it adds
        /// nothing.
        /// </summary>
        private double cssRx(double g, double M)
        {
            double frac = Min(1d, (Abs(g) * RHC_FULL - R_DB) / (RHC_FULL - R_DB));
            if (frac <= 0d) return 0d;
            double extra = Max(0d, CSS_RMAX - shapeR(1d, M)) * frac * frac * frac;
            if (g < 0d) return -extra;
            return extra;
        }

        /// <summary>
        /// Plain write that clears any stored original Structure, so Commit creates a new scalar or
        /// boolean for the slot.
        /// </summary>
        private void kbSet(int i, int k, double v)
        {
            kbV[i][k] = v;
            kbW[i][k] = true;
            kbO[i][k] = null;
        }

        /// <summary>
        /// Write that keeps the Structure the value came from, so Commit stores that object back
        /// rather than a new scalar.
        /// </summary>
        private void kbSetO(int i, int k, double v, Structure o)
        {
            kbV[i][k] = v;
            kbW[i][k] = true;
            kbO[i][k] = o;
        }

        private void addMsg(string s)
        {
            kbMsg.Add(new StringValue(s));
        }

        /// <summary>
        /// With KB_MODE 0 the raw value passes through. Otherwise, slots per axis are: 0
        /// keyboard-active flag, 1 output, 2 previous raw, 3 previous time, 4 count of rail-to-rail
        /// jumps, 5 time spent off the rails, 6 time the current direction began, 7 current
        /// direction.
        /// </summary>
        private double kbAxis(int i, Structure rawS, Structure tS)
        {
            double raw = Num(rawS);
            if (KB_MODE == 0d) return raw;
            // st aliases kbV[i], so every kbSet below is visible through st later in the same
            // call, including the returned st[1].
            double[] st = kbV[i];
            double t = Num(tS);
            double dtk = 0d;
            // Step time is clamped to 0 to 0.2 s and is zero on the first sample when slot 3 is
            // still zero, limiting how far one long gap can ramp the output.
            if (st[3] > 0d) dtk = Max(0d, Min(0.2, t - st[3]));
            kbSetO(i, 3, t, tS);
            double mag = Abs(raw);
            // Values within 1e-4 of 0 or ±1 are treated as key-like; a jump of more than 0.9
            // between two such samples counts as a keypress and resets the off-rail timer.
            bool atRail = mag < 0.0001 || Abs(mag - 1d) < 0.0001;
            if (atRail && Abs(raw - st[2]) > 0.9)
            {
                kbSet(i, 4, st[4] + 1d);
                kbSet(i, 5, 0d);
            }
            // Intermediate stick positions accumulate off-rail time, which mode 1 uses to return
            // to stick handling.
            if (!atRail) kbSet(i, 5, st[5] + dtk);
            kbSetO(i, 2, raw, rawS);
            // KB_MODE 1 switches automatically: after KB_STEPS rail jumps the axis becomes
            // keyboard-driven, and after more than KB_STICK_T seconds off the rails it reverts to
            // raw input.
            if (KB_MODE == 1d)
            {
                string axisName = ((ListValue)kbAxn)[i].ToString();
                if (st[0] == 0d && st[4] >= KB_STEPS)
                {
                    kbSet(i, 0, 1d);
                    kbSet(i, 5, 0d);
                    addMsg(axisName + " KEYBOARD: a held key builds to " + KStr(System.Math.Round(100d * KB_FULL)) + " % in " + KStr(KB_RISE) + " s, a tap nudges");
                }
                if (st[0] != 0d && st[5] > KB_STICK_T)
                {
                    kbSet(i, 0, 0d);
                    kbSet(i, 4, 0d);
                    kbSet(i, 7, 0d);
                    kbSet(i, 1, 0d);
                    addMsg(axisName + " STICK: the raw input");
                }
                // While in stick handling the off-rail timer is capped at KB_STICK_T so it cannot
                // build a surplus that would later cut keyboard mode short.
                if (st[0] == 0d)
                {
                    kbSet(i, 5, Min(st[5], KB_STICK_T));
                    return raw;
                }
            }
            double dir = 0d;
            // Input of magnitude 0.5 or more counts as a held key in that direction.
            if (mag >= 0.5) dir = raw > 0d ? 1 : -1;
            if (dir != 0d)
            {
                // A new direction starts at KB_MIN and records its start time; holding the same
                // direction then grows by (KB_FULL − KB_MIN)/KB_RISE per second up to KB_FULL,
                // e.g. 0.1 to 0.5 over 2 s gives 0.004 per 0.02 s tick.
                if (dir != st[7])
                {
                    kbSetO(i, 6, t, tS);
                    kbSet(i, 7, dir);
                    kbSet(i, 1, dir * KB_MIN);
                }
                else
                {
                    kbSet(i, 1, dir * Min(KB_FULL, Abs(st[1]) + (KB_FULL - KB_MIN) / KB_RISE * dtk));
                }
            }
            else if (st[7] == 0d || t - st[6] >= KB_TAP)
            {
                // On release the output is held until KB_TAP seconds after the press began, so a
                // brief tap still produces a nudge of that length.
                kbSet(i, 7, 0d);
                kbSet(i, 1, 0d);
            }
            return st[1];
        }

        /// <summary>
        /// A target change restarts the ramp from the value reached so far, so a change mid-ramp
        /// has no step; rate is the constant slope over the whole ramp.
        /// </summary>
        private void grdRamp(Ramp rp, Structure nvS, double t, out double v, out double rate)
        {
            double nv = Num(nvS);
            if (nv != rp.r1)
            {
                double oldFrac = (t - rp.r2) / rp.r3;
                double cur = rp.r0 + (rp.r1 - rp.r0) * Min(1d, Max(0d, oldFrac));
                // The new duration is the time since the previous change, clamped to 0.04–0.5 s;
                // e.g. changes at t = 10.0 and 10.2 give 0.2 s.
                rp.r3 = Min(0.5, Max(0.04, t - rp.r2));
                rp.r0 = cur;
                rp.r1 = nv;
                rp.r1s = nvS;
                rp.r2 = t;
                rp.w = true;
            }
            double frac = (t - rp.r2) / rp.r3;
            // Once the fraction passes DAP_RAMP_HOLD the target is returned with zero rate, so a
            // DAP_RAMP_HOLD below 1 ends the ramp early.
            if (frac >= DAP_RAMP_HOLD)
            {
                v = rp.r1;
                rate = 0d;
                return;
            }
            v = rp.r0 + (rp.r1 - rp.r0) * Min(1d, Max(0d, frac));
            rate = (rp.r1 - rp.r0) / rp.r3;
        }

        /// <summary>
        /// Signed angle in degrees about vh from the part of upV normal to vh to the part of tv
        /// normal to vh; returns 0 when either projection is under 0.01.
        /// </summary>
        private double grdBankNow(Vector3d vh, Vector3d tv)
        {
            Vector3d horiz = Vxcl(vh, upV);
            Vector3d lift = Vxcl(vh, tv);
            if (horiz.magnitude < 0.01 || lift.magnitude < 0.01) return 0d;
            return Atan2d(Vdot(vh, Vcrs(horiz, lift)), Vdot(horiz, lift));
        }

        /// <summary>
        /// Same signed angle as grdBankNow, but measured from the supplied reference plane vector
        /// instead of the local up direction.
        /// </summary>
        private double grdSsRoll(Vector3d vh, Vector3d tv, Vector3d slP)
        {
            Vector3d lift = Vxcl(vh, tv);
            if (slP.magnitude < 0.01 || lift.magnitude < 0.01) return 0d;
            return Atan2d(Vdot(vh, Vcrs(slP, lift)), Vdot(slP, lift));
        }

        /// <summary>
        /// Proportional term er·kc plus the stored integral; the output is clamped to ±1 using the
        /// integral after this tick's update.
        /// </summary>
        private double grdPI(int i, double er, double kc, double dtt, bool frz = false)
        {
            double u = er * kc + grdIv[i];
            if (!frz)
            {
                // Integration is skipped while the unclamped output is saturated and the error
                // pushes further the same way; e.g. er 0.5, kc 1, integral 0.6 gives u 1.1, so the
                // integral stays at 0.6.
                if (!(Abs(u) >= 1d && u * er > 0d))
                {
                    grdIv[i] = clampV(grdIv[i] + er * kc * dtt / GRD_TI, GRD_I_MAX);
                    grdIw[i] = true;
                }
            }
            return clampV(er * kc + grdIv[i], 1d);
        }

        /// <summary>
        /// Piecewise-linear lookup of the coupling gain against dynamic pressure in kPa, held at
        /// the end values outside the table.
        /// </summary>
        private double grdYjrAt(double mach)
        {
            double q = dynpNow * ATMTOKPA;
            int n = GRD_YJR_Q.Length;
            double yjr = GRD_YJR_V[n - 1];
            if (q <= GRD_YJR_Q[0])
            {
                yjr = GRD_YJR_V[0];
            }
            else
            {
                for (int k = 1; k < n; k++)
                {
                    if (q < GRD_YJR_Q[k])
                    {
                        yjr = GRD_YJR_V[k - 1] + (GRD_YJR_V[k] - GRD_YJR_V[k - 1]) * (q - GRD_YJR_Q[k - 1]) / (GRD_YJR_Q[k] - GRD_YJR_Q[k - 1]);
                        break;
                    }
                }
            }
            // When GRD_YJR_E_ENT is set the Mach table applies only with grdEnt; the blend weight
            // rises from 0 at EB[0] to 1 at EB[1], e.g. EB [2, 4] at Mach 3 gives an even mix.
            if (grdEnt || !GRD_YJR_E_ENT)
            {
                if (GRD_YJR_EM.Length > 0)
                {
                    double blend = System.Math.Max(0d, System.Math.Min(1d, (mach - GRD_YJR_EB[0]) / (GRD_YJR_EB[1] - GRD_YJR_EB[0])));
                    yjr += (grdLinAt(GRD_YJR_EM, GRD_YJR_EV, mach) - yjr) * blend;
                }
            }
            return yjr;
        }

        /// <summary>
        /// Piecewise-linear lookup of m in ascending x, held at the first and last values outside
        /// the table.
        /// </summary>
        private static double grdLinAt(double[] x, double[] v, double m)
        {
            if (m <= x[0]) return v[0];
            for (int k = 1; k < x.Length; k++)
            {
                if (m <= x[k])
                    return v[k - 1] + (v[k] - v[k - 1]) * (m - x[k - 1]) / (x[k] - x[k - 1]);
            }
            return v[x.Length - 1];
        }

        /// <summary>
        /// Scales from 1 at or below GRD_AUTH_Q0 to kk at or above GRD_AUTH_Q1; e.g. kk 0.4, Q0 10,
        /// Q1 20, q 15 gives 1 − 0.6·0.5 = 0.7.
        /// </summary>
        private double grdAuthK(double kk)
        {
            double q = dynpNow * ATMTOKPA;
            return 1d - (1d - kk) * Max(0d, Min(1d, (q - GRD_AUTH_Q0) / (GRD_AUTH_Q1 - GRD_AUTH_Q0)));
        }

        /// <summary>Reads env and the input list, returning the three commands,
        /// the action bits, the flushed log text and the keyboard messages.</summary>
        public ListValue Tick(IGrdEnv e, ListValue inp)
        {
            // The input list must have exactly 17 entries; Body reads them by fixed index.
            if (inp.Count != 17) throw new System.ArgumentException("GRDTICK wants " + 17 + " reads, got " + inp.Count);
            Load(e);
            act = 0; flush = "";
            Body(e, inp);
            // Checked before Commit so a non-finite result throws before any of it reaches the
            // environment.
            CheckFinite();
            Commit(e);
            var outL = new ListValue();
            outL.Add(ScalarValue.Create(cmdPo));
            outL.Add(ScalarValue.Create(cmdRo));
            outL.Add(ScalarValue.Create(cmdYo));
            outL.Add(ScalarValue.Create(act));
            outL.Add(new StringValue(flush));
            outL.Add(kbMsg);
            return outL;
        }

        /// <summary>
        /// Mask bit 4 reports loss at once; bit 32 reports loss only after it has been present
        /// continuously for SW_GD_LOST_S seconds, and its timer resets as soon as the bit clears.
        /// </summary>
        private bool SwEntryLost(double now)
        {
            if ((SW_MASK & 4) != 0) return true;
            if ((SW_MASK & 32) == 0)
            {
                swGdT0 = -1d;
                return false;
            }
            if (swGdT0 < 0d) swGdT0 = now;
            return now - swGdT0 >= SW_GD_LOST_S;
        }

        private void Body(IGrdEnv env, ListValue inp)
        {
            Structure tS = inp[0];
            double now = Num(tS);
            // dt is floored at 1 ms so the derivative and filter divisions below stay finite when
            // time does not advance.
            double dt = Max(now - grdT, 0.001);
            grdT = now;
            grdN++;
            Vector3d fwd = env.Vec(inp[1]);
            Vector3d top = env.Vec(inp[2]);
            Vector3d star = env.Vec(inp[3]);
            Vector3d pitchAx = Mul(star, -1d);
            Vector3d velRaw = env.Vec(inp[4]);
            // Below 1 m/s of speed the nose direction stands in for the velocity direction.
            Vector3d vh = velRaw.magnitude > 1d ? velRaw.normalized : fwd;
            // Angle of attack in the fwd/top plane and sideslip from the starboard component, both
            // in degrees; the dot product is clamped so rounding cannot push Asin outside its
            // domain.
            double alpha = Atan2d(-Vdot(vh, top), Vdot(vh, fwd));
            double beta = Asin(Max(-1d, Min(1d, Vdot(vh, star))));
            // Angular velocity converted from radians to degrees per second.
            Vector3d omega = Mul(env.Vec(inp[5]), 57.2958);
            // Turn rate of the velocity direction from the cross product of successive samples,
            // low-passed with time constant PATH_TAU; samples of 30 deg/s or more are dropped.
            if (grdVhP.magnitude > 0.5)
            {
                Vector3d pathRate = Mul(Vcrs(grdVhP, vh), 57.2958 / dt);
                if (pathRate.magnitude < 30d)
                    grdPath += Mul(pathRate - grdPath, Min(1d, dt / PATH_TAU));
            }
            grdVhP = vh;
            Vector3d vOrb = env.Vec(inp[15]);
            if (grdVoP.magnitude > 0.5)
            {
                // Normal load factor in g from the change of orbital velocity less input 16,
                // projected on top and filtered like grdPath; values of 10 g or more are dropped.
                double nz = Vdot(Div(vOrb - grdVoP, dt) - env.Vec(inp[16]), top) / 9.80665;
                if (System.Math.Abs(nz) < 10d)
                    grdNzM += (nz - grdNzM) * Min(1d, dt / PATH_TAU);
            }
            grdVoP = vOrb;
            upV = env.Vec(inp[6]);
            dynpNow = Num(inp[8]);
            double mach = dapMach(Num(inp[7]), dynpNow);
            // Authority, its dynamic-pressure scaling and the coupling gain refresh only every
            // GRD_AUTH_N ticks; on those ticks input 10 must be a list or Tick throws.
            if (Mod(grdN, GRD_AUTH_N) == 0d)
            {
                ListValue authNew = inp[10] as ListValue;
                if ((object)authNew == null)
                    throw new System.ArgumentException("GRDTICK: no FBWAUTH on an authority tick (grdN " + KStr(grdN) + ")");
                grdAuthNew = authNew;
                for (int k = 0; k < 3; k++)
                    grdAuthD[k] = Num(authNew[k]);
                grdAk = grdAuthK(GRD_AUTH_K);
                grdAkR = grdAuthK(GRD_AUTH_KR);
                grdYjr = grdYjrAt(mach);
            }
            ListValue pilot = inp[9] as ListValue;
            if ((object)pilot == null || pilot.Count < 3)
                throw new System.ArgumentException("GRDTICK: no FBWPILOT list");
            double stkP = kbAxis(0, pilot[0], tS);
            double stkR = kbAxis(1, pilot[1], tS);
            double stkY = kbAxis(2, pilot[2], tS);
            // Bit 8 tells the caller that kbMsg holds mode-switch messages.
            if (kbMsg.Count > 0) act |= 8;

            // A reported loss forces both stick-mode requests on, and mask bit 256 forces the
            // pitch request; bits 16 and 32 are set only when a request actually changes.
            bool lost = SwEntryLost(now);
            if (lost)
            {
                if (!dReqP) act |= 16;
                if (!dReqR) act |= 32;
                dReqP = true;
                dReqR = true;
            }
            else if ((SW_MASK & 256) != 0)
            {
                if (!dReqP) act |= 16;
                dReqP = true;
            }
            // Entering or leaving a stick mode drops any hold and resets its capture timer, so a
            // new hold is always recaptured.
            if (dReqP != grdCssP)
            {
                grdCssP = dReqP;
                grdHoldP = false;
                grdCapQT0 = -1d;
                act |= 1;
            }
            if (dReqR != grdCssR)
            {
                grdCssR = dReqR;
                grdHoldR = false;
                grdCapT0 = -1d;
                act |= 2;
            }

            // Both ramps advance every tick even when a stick mode overrides them, so their state
            // stays current for when the mode ends.
            double alphaRamp, alphaRampRate;
            grdRamp(rpA, inp[11], now, out alphaRamp, out alphaRampRate);
            double bankRamp, bankRampRate;
            grdRamp(rpB, inp[12], now, out bankRamp, out bankRampRate);

            double stkPCmd = 0d;
            double stkRCmd = 0d;
            if (grdCssP)
            {
                stkPCmd = STICK_P_SIGN * shapeP(stkP, mach);
                if (stkPCmd != 0d)
                {
                    grdHoldP = false;
                    grdCapQT0 = -1d;
                }
                else if (!grdHoldP)
                {
                    // After the stick centers, alpha is re-captured each tick until the pitch rate
                    // relative to the flight-path rate falls below GRD_CAP_W or GRD_CAP_T seconds
                    // pass; then grdAHold stays fixed.
                    if (grdCapQT0 < 0d) grdCapQT0 = now;
                    grdAHold = alpha;
                    if (Abs(Vdot(omega - grdPath, pitchAx)) < GRD_CAP_W || now - grdCapQT0 > GRD_CAP_T)
                    {
                        grdHoldP = true;
                        grdCapQT0 = -1d;
                    }
                }
            }

            Vector3d ssPlane = new Vector3d(0d, 0d, 0d);
            if (grdSs)
            {
                Structure ssLift = inp[13];
                // With grdSs set, input 13 must be a vector; a scalar there throws.
                if (ssLift is ScalarValue)
                    throw new System.ArgumentException("GRDTICK: no ssLift in SPLITS phase 8");
                ssPlane = Vxcl(vh, env.Vec(ssLift));
            }

            if (grdCssR)
            {
                double stkRShaped = grdStkR(stkR);
                stkRCmd = STICK_R_SIGN * shapeR(stkRShaped, mach);
                // The extra roll rate from cssRx is added only outside the deadband, so a centered
                // stick still reads as zero and allows roll capture.
                if (stkRCmd != 0d) stkRCmd += STICK_R_SIGN * cssRx(stkRShaped, mach);
                if (stkRCmd != 0d)
                {
                    grdHoldR = false;
                    grdCapT0 = -1d;
                }
                else if (!grdHoldR)
                {
                    if (grdCapT0 < 0d) grdCapT0 = now;
                    // The bank hold is measured against the reference plane when grdSs is set and
                    // against local up otherwise; capture ends on low roll rate about vh or after
                    // GRD_CAP_T.
                    grdBHold = grdSs ? grdSsRoll(vh, top, ssPlane) : grdBankNow(vh, top);
                    if (Abs(Vdot(omega, vh)) < GRD_CAP_W || now - grdCapT0 > GRD_CAP_T)
                    {
                        grdHoldR = true;
                        grdCapT0 = -1d;
                    }
                }
            }

            // A held pitch stick uses the captured alpha with zero feedforward; in stick mode the
            // ramp rate is dropped even while the stick commands directly.
            double alphaRef = grdCssP && stkPCmd == 0d ? grdAHold : alphaRamp;
            double alphaRate = grdCssP ? 0d : alphaRampRate;
            bool freezeP = false;
            // In entry mode without pitch stick, grdAm tracks the reference through a lag of time
            // constant GRD_AREF_TM plus a feedforward rate limited to ±GRD_AREF_FF, starting at
            // the reference on its first tick.
            if (grdEnt && GRD_AREF_TM > 0d && !grdCssP)
            {
                if (!grdAmOn)
                {
                    grdAm = alphaRef;
                    grdAmOn = true;
                }
                double ff = clampV(alphaRate, GRD_AREF_FF);
                double err = alphaRef - grdAm;
                double gain = Min(1d, dt / GRD_AREF_TM);
                grdAm = grdAm + ff * dt + err * gain;
                alphaRate = ff + (err - err * gain) / GRD_AREF_TM;
                // When the lag correction rate exceeds GRD_AREF_FZ the pitch integrator is frozen
                // for this tick.
                freezeP = Abs(alphaRate - ff) > GRD_AREF_FZ;
                alphaRef = grdAm;
            }
            else
            {
                grdAmOn = false;
            }

            Vector3d liftTgt = new Vector3d(0d, 0d, 0d);
            double bankRef = bankRamp;
            double bankRate = bankRampRate;
            // Bank reference lag of time constant GRD_ENT_TAU when grdSs is off, started at the
            // current reference on its first tick.
            if (!grdSs && GRD_ENT_TAU > 0d)
            {
                if (!grdBfOn)
                {
                    grdBf = bankRef;
                    grdBfOn = true;
                }
                // Wraps the difference to −180..180 so the filter turns the short way; e.g. target
                // 170 and filter −170 give (340 + 540) % 360 − 180 = −20.
                double diff = Mod(bankRef - grdBf + 540d, 360d) - 180d;
                grdBf += diff * Min(1d, dt / GRD_ENT_TAU);
                bankRate = (diff - diff * Min(1d, dt / GRD_ENT_TAU)) / GRD_ENT_TAU;
                bankRef = grdBf;
            }
            // Roll stick mode replaces the reference with the captured bank and clears grdBfOn, so
            // the filter restarts at the ramp value once the mode ends.
            if (grdCssR)
            {
                bankRef = grdBHold;
                bankRate = 0d;
                grdBfOn = false;
            }
            // With grdSs off the lift target is built from the local up projection; with grdSs on
            // it is the reference plane itself, or built from it when a roll hold is active.
            if (grdSs && !grdCssR)
            {
                liftTgt = ssPlane;
            }
            else if (grdSs)
            {
                if (ssPlane.magnitude > 0.01)
                    liftTgt = env.AngleAxisMul(bankRef, vh, ssPlane.normalized);
            }
            else
            {
                Vector3d horiz = Vxcl(vh, upV);
                if (horiz.magnitude > 0.01)
                    liftTgt = env.AngleAxisMul(bankRef, vh, horiz.normalized);
            }
            // Bank error is the signed angle from the current lift direction to the target about
            // vh, zero if either is degenerate.
            Vector3d liftNow = Vxcl(vh, top);
            double bankErr = 0d;
            if (liftTgt.magnitude > 0.01 && liftNow.magnitude > 0.01)
                bankErr = Atan2d(Vdot(vh, Vcrs(liftNow, liftTgt)), Vdot(liftNow, liftTgt));

            // Loop gains fall below 1 once dt exceeds GRD_WARP_KT (or GRD_WARP_KY) times GRD_T_P;
            // e.g. 2 × 0.05 s at dt 0.2 s gives 0.5.
            double kYaw = Min(1d, GRD_WARP_KY * GRD_T_P / dt);
            double kWarp = Min(1d, GRD_WARP_KT * GRD_T_P / dt);
            // Pitch and roll-about-velocity rate commands are limited to ±GRD_QLIM and ±GRD_PLIM
            // before an active stick command replaces them.
            double qCmd = clampV(GRD_KA * kWarp * (alphaRef - alpha) + alphaRate, GRD_QLIM);
            double pCmd = clampV(GRD_KPHI * kWarp * bankErr + bankRate, GRD_PLIM);
            if (grdCssR && stkRCmd != 0d) pCmd = stkRCmd;
            // The commanded angular velocity sums pitch about −starboard, roll about the velocity
            // direction, sideslip correction about top and the filtered path rate, then is
            // projected onto body axes.
            Vector3d rateCmd = Mul(pitchAx, qCmd) + Mul(vh, pCmd) + Mul(top, GRD_KB * kWarp * beta) + grdPath;
            double pitchCmd = Vdot(rateCmd, pitchAx);
            if (grdCssP && stkPCmd != 0d) pitchCmd = stkPCmd;
            double rollCmd = Vdot(rateCmd, fwd);
            double yawCmd = Vdot(rateCmd, top);
            double pitchRate = Vdot(omega, pitchAx);
            double rollRate = Vdot(omega, fwd);
            double yawRate = Vdot(omega, top);
            wc0 = 0d - rollCmd;
            wc1 = pitchCmd;
            wc2 = yawCmd;

            // Each rate error is divided by its time constant times the authority, floored at
            // GRD_A_MIN; yaw is also floored at GRD_YJA, and the roll error enters negated.
            double outP = grdPI(0, (pitchCmd - pitchRate) / (GRD_T_P * Max(grdAuthD[0] * grdAk, GRD_A_MIN)), kWarp, dt, freezeP);
            double outR = grdPI(1, -(rollCmd - rollRate) / (GRD_T_R * Max(grdAuthD[1] * grdAkR, GRD_A_MIN)), kWarp, dt, false);
            double yawAuth = Max(grdAuthD[2] * grdAk, GRD_A_MIN);
            yawAuth = Max(yawAuth, GRD_YJA);
            double outY = grdPI(2, (yawCmd - yawRate) / (GRD_T_Y * yawAuth), kYaw, dt, false);
            // Unless grdSs is set, the yaw output feeds into roll by grdYjr and the sum is clamped
            // again to ±1.
            if (!grdSs) outR = clampV(outR + grdYjr * outY, 1d);
            cmdPo = outP;
            cmdRo = outR;
            cmdYo = outY;

            // A CSV line is appended every GRD_LOG_EVERY ticks when a log name is set, with
            // newlines only between lines.
            if (grdCsv != "" && Mod(grdN, GRD_LOG_EVERY) == 0d)
            {
                Structure tag = inp[14];
                grdBuf = grdBuf + (grdBufN == 0d ? "" : "\n")
                    + KStr(Round(now, 2)) + "," + KStr(Round(mach, 3)) + "," + KStr(Round(dynpNow * ATMTOKPA, 3)) + ","
                    + tag.ToString() + ","
                    + (grdSs ? "1" : "0") + "," + (grdCssP ? "1" : "0") + "," + (grdCssR ? "1" : "0") + ","
                    + (grdHoldP ? "1" : "0") + "," + (grdHoldR ? "1" : "0") + ","
                    + KStr(Round(alpha, 3)) + "," + KStr(Round(alphaRef, 3)) + "," + KStr(Round(alphaRate, 3)) + ","
                    + KStr(Round(beta, 3)) + "," + KStr(Round(grdBankNow(vh, top), 2)) + ","
                    + KStr(Round(bankRef, 2)) + "," + KStr(Round(bankRate, 3)) + "," + KStr(Round(bankErr, 3)) + ","
                    + KStr(Round(pitchCmd, 3)) + "," + KStr(Round(rollCmd, 3)) + "," + KStr(Round(yawCmd, 3)) + ","
                    + KStr(Round(pitchRate, 3)) + "," + KStr(Round(rollRate, 3)) + "," + KStr(Round(yawRate, 3)) + ","
                    + KStr(Round(outP, 4)) + "," + KStr(Round(outR, 4)) + "," + KStr(Round(outY, 4)) + ","
                    + KStr(Round(grdAuthD[0], 3)) + "," + KStr(Round(grdAuthD[1], 3)) + "," + KStr(Round(grdAuthD[2], 3)) + ","
                    + KStr(Round(stkP, 3)) + "," + KStr(Round(stkR, 3)) + "," + KStr(Round(stkY, 3)) + ","
                    + KStr(Round(grdPath.magnitude, 3)) + ","
                    + KStr(Round(grdIv[0], 4)) + "," + KStr(Round(grdIv[1], 4)) + "," + KStr(Round(grdIv[2], 4)) + ","
                    + KStr(Round(grdAk, 3)) + "," + KStr(Round(grdNzM, 3));
                grdBufN++;
                // After GRD_FLUSH buffered lines the text moves to flush, bit 4 is set and the
                // buffer restarts empty.
                if (grdBufN >= GRD_FLUSH)
                {
                    flush = grdBuf;
                    act |= 4;
                    grdBuf = "";
                    grdBufN = 0d;
                }
            }
        }

        /// <summary>
        /// Covers all numeric state Commit may write; a failure throws ArithmeticException naming
        /// the value.
        /// </summary>
        private void CheckFinite()
        {
            Fin(grdT, "grdT");
            Fin(grdN, "grdN");
            FinV(grdVoP, "grdVoP");
            FinV(grdVhP, "grdVhP");
            FinV(grdPath, "grdPath");
            Fin(grdAk, "grdAk");
            Fin(grdAkR, "grdAkR");
            Fin(grdYjr, "grdYjr");
            Fin(grdAHold, "grdAHold");
            Fin(grdBHold, "grdBHold");
            Fin(grdCapT0, "grdCapT0");
            Fin(grdCapQT0, "grdCapQT0");
            Fin(rpA.r0, "grdRpA");
            Fin(rpA.r2, "grdRpA");
            Fin(rpA.r3, "grdRpA");
            Fin(rpB.r0, "grdRpB");
            Fin(rpB.r2, "grdRpB");
            Fin(rpB.r3, "grdRpB");
            Fin(grdBf, "grdBf");
            Fin(grdIv[0], "grdI");
            Fin(grdIv[1], "grdI");
            Fin(grdIv[2], "grdI");
            Fin(wc0, "grdWc");
            Fin(wc1, "grdWc");
            Fin(wc2, "grdWc");
            Fin(grdNzM, "grdNzM");
            Fin(cmdPo, "cmdP");
            Fin(cmdRo, "cmdR");
            Fin(cmdYo, "cmdY");
            for (int axis = 0; axis < 3; axis++)
            {
                // Slot 0 is skipped because Commit stores it as a boolean, and only slots written
                // this tick are checked.
                for (int slot = 1; slot < 8; slot++)
                {
                    if (kbW[axis][slot]) Fin(kbV[axis][slot], KB);
                }
            }
        }

        /// <summary>
        /// Reports a change unless the values are equal or both are NaN, since NaN never equals
        /// itself and would otherwise be rewritten every tick.
        /// </summary>
        private static bool Chg(double a, double b)
        {
            return a != b && (!double.IsNaN(a) || !double.IsNaN(b));
        }

        private static ListValue L3(double a, double b, double c)
        {
            var list = new ListValue();
            list.Add(ScalarValue.Create(a));
            list.Add(ScalarValue.Create(b));
            list.Add(ScalarValue.Create(c));
            return list;
        }

        /// <summary>
        /// Skips unchanged ramps; the target is stored back as its original Structure.
        /// </summary>
        private void CommitRamp(IGrdEnv e, Ramp r)
        {
            if (!r.w) return;
            e.ListSet(r.name, r.list, 3, ScalarValue.Create(r.r3));
            e.ListSet(r.name, r.list, 0, ScalarValue.Create(r.r0));
            e.ListSet(r.name, r.list, 1, r.r1s);
            e.ListSet(r.name, r.list, 2, ScalarValue.Create(r.r2));
        }

        /// <summary>
        /// Time, tick count, the vectors, grdWc and grdU are written every tick; the other values
        /// only when they differ from what Load read.
        /// </summary>
        private void Commit(IGrdEnv e)
        {
            e.Set("grdT", ScalarValue.Create(grdT));
            e.Set("grdN", ScalarValue.Create(grdN));
            e.Set("grdVoP", e.MakeVec(grdVoP));
            e.Set("grdVhP", e.MakeVec(grdVhP));
            e.Set("grdPath", e.MakeVec(grdPath));
            if ((object)grdAuthNew != null) e.Set("grdAuth", grdAuthNew);
            if (Chg(grdAk, o_grdAk)) e.Set("grdAk", ScalarValue.Create(grdAk));
            if (Chg(grdAkR, o_grdAkR)) e.Set("grdAkR", ScalarValue.Create(grdAkR));
            if (Chg(grdYjr, o_grdYjr)) e.Set("grdYjr", ScalarValue.Create(grdYjr));
            if (dReqP != o_dReqP) e.Set("dReqP", new BooleanValue(dReqP));
            if (dReqR != o_dReqR) e.Set("dReqR", new BooleanValue(dReqR));
            if (grdCssP != o_grdCssP) e.Set("grdCssP", new BooleanValue(grdCssP));
            if (grdCssR != o_grdCssR) e.Set("grdCssR", new BooleanValue(grdCssR));
            if (grdHoldP != o_grdHoldP) e.Set("grdHoldP", new BooleanValue(grdHoldP));
            if (grdHoldR != o_grdHoldR) e.Set("grdHoldR", new BooleanValue(grdHoldR));
            if (Chg(grdAHold, o_grdAHold)) e.Set("grdAHold", ScalarValue.Create(grdAHold));
            if (Chg(grdBHold, o_grdBHold)) e.Set("grdBHold", ScalarValue.Create(grdBHold));
            if (Chg(grdCapT0, o_grdCapT0)) e.Set("grdCapT0", ScalarValue.Create(grdCapT0));
            if (Chg(grdCapQT0, o_grdCapQT0)) e.Set("grdCapQT0", ScalarValue.Create(grdCapQT0));
            CommitRamp(e, rpA);
            CommitRamp(e, rpB);
            if (Chg(grdBf, o_grdBf)) e.Set("grdBf", ScalarValue.Create(grdBf));
            if (grdBfOn != o_grdBfOn) e.Set("grdBfOn", new BooleanValue(grdBfOn));
            if (Chg(grdAm, o_grdAm)) e.Set("grdAm", ScalarValue.Create(grdAm));
            if (grdAmOn != o_grdAmOn) e.Set("grdAmOn", new BooleanValue(grdAmOn));
            for (int k = 0; k < 3; k++)
            {
                if (grdIw[k]) e.ListSet("grdI", grdI, k, ScalarValue.Create(grdIv[k]));
            }
            e.Set("grdWc", L3(wc0, wc1, wc2));
            if (Chg(grdNzM, o_grdNzM)) e.Set("grdNzM", ScalarValue.Create(grdNzM));
            e.Set("grdU", L3(cmdPo, cmdRo, cmdYo));
            if (!string.Equals(grdBuf, o_grdBuf, System.StringComparison.Ordinal))
                e.Set("grdBuf", new StringValue(grdBuf));
            if (Chg(grdBufN, o_grdBufN)) e.Set("grdBufN", ScalarValue.Create(grdBufN));
            for (int axis = 0; axis < 3; axis++)
            {
                for (int slot = 0; slot < 8; slot++)
                {
                    if (!kbW[axis][slot]) continue;
                    // Slots written with kbSetO store back their original Structure; others get a
                    // new boolean for slot 0 and a new scalar for the rest.
                    Structure value = kbO[axis][slot];
                    if ((object)value == null)
                    {
                        if (slot != 0)
                            value = ScalarValue.Create(kbV[axis][slot]);
                        else
                            value = new BooleanValue(!(kbV[axis][slot] == 0d));
                    }
                    e.ListSet(KB_AX[axis], kbL[axis], slot, value);
                }
            }
        }
    }
}
