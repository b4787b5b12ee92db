/*
 * Adds table-driven corrections to FAR's aerodynamics for the vessel of this part on each physics
 * tick, reaching FAR's members through reflection. OnStart looks up FAR's types and members and
 * reads the SOCK_FAR_TRIM config node into static state that every instance shares, once per game
 * session. FixedUpdate rebuilds the part lists when the part count changes, then runs the
 * samplers, the force and torque fixes and the diagnostics in a fixed order. Later steps read what
 * earlier ones left in fields such as ourF, f2, efPlM, gW and the last* values. LateUpdate redraws
 * two rudder panels as an opened speedbrake, and AmRead and StockAuth let other code read averaged
 * pitch moments and per-axis control authority.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace SockRealAero
{
    public class SockFarTrim : PartModule
    {
        /// <summary>
        /// Multiply a radian angle by R2D to get degrees, or divide a degree angle by it to get
        /// radians; the fixes below do both when they pass angles between FAR's fields, the tables
        /// and Math's trigonometry.
        /// </summary>
        private const double R2D = 180.0 / Math.PI;

        /// <summary>
        /// Slots of amSum: AM_BODY to AM_REST (0 to 9) are the pitch-moment groups that AmF, AmT
        /// and AmM add to. AM_DE, AM_DF, AM_Q, AM_A and AM_SBA (10 to 14) hold running sums of mean
        /// elevon offset, mean body flap offset, q, alpha and brake angle. AM_N (15) is the slot
        /// count, and AmRead returns one average per slot.
        /// </summary>
        private const int AM_BODY = 0, AM_TAIL = 1, AM_ELEV = 2, AM_FLAP = 3, AM_WING = 4, AM_FIN = 5;
        private const int AM_T2 = 6, AM_SB = 7, AM_EF = 8, AM_REST = 9, AM_DE = 10, AM_DF = 11;
        private const int AM_Q = 12, AM_A = 13, AM_SBA = 14, AM_N = 15;
        /// <summary>
        /// The lateral log has one slot more than the moment groups: LA_SF (10) holds the stall
        /// fix's roll and yaw, so laR and laY have LA_N = 11 entries. LA_NAME labels them in the
        /// same index order for LatSums.
        /// </summary>
        private const int LA_SF = 10, LA_N = 11;
        private static readonly string[] LA_NAME = new string[] { "body", "tail", "elevons", "flap", "wing", "fin", "2.", "2.sb", "7.", "rest", "10." };

        /// <summary>
        /// Bind reaches FAR's private and public instance fields. BindPublic is used only for the
        /// parameterless methods WingCentroid and GetStall, which must be public to be found.
        /// </summary>
        private const BindingFlags Bind = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags BindPublic = BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// Splits a comma list, dropping empty entries so a doubled or trailing comma adds no
        /// value, and parses each token with the invariant culture so a decimal point reads the
        /// same in any locale. A token that isn't a number throws a FormatException, which the
        /// caller's catch turns into a log line.
        /// </summary>
        private static double[] Nums(string s)
        {
            string[] p = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            double[] v = new double[p.Length];
            for (int i = 0; i < p.Length; i++) v[i] = double.Parse(p[i].Trim(), CultureInfo.InvariantCulture);
            return v;
        }

        /// <summary>
        /// Parses one number with the invariant culture after trimming spaces; a null or
        /// non-numeric string throws, so callers check HasValue first for optional keys.
        /// </summary>
        private static double Num(string s)
        {
            return double.Parse(s.Trim(), CultureInfo.InvariantCulture);
        }

        // [SockFarTrim] tick columns: ut, radar alt m, Mach, q kPa, alpha,
        // pitch rate deg/s (this part), min, max over the parts, the part
        // furthest from this one's, c.g. offset nose m, top m (rigidbodies -
        // vessel.CoM), FAR body torque kN m, FAR body force moment kN m, the
        // largest part's moment (name), FAR wing models kN m, ours: 2. kN m, 7.
        // rp kN m, 11. kN m, 2.'s lift kN, drag kN, gear position (0 up,
        // 1 down), parts, 13. kN m, 19. kN m, 14.'s gear drag kN, gear
        // lift kN, 10.'s lift kN, 19.'s weight, main gear down, nose gear
        // down, brake deg
        private const string TD_HEAD = "[SockFarTrim] tick columns: ut, radar alt m, Mach, q kPa, alpha,"
            + " pitch rate deg/s (this part), min, max over the parts, the part furthest from this one's,"
            + " c.g. offset nose m, top m (rigidbodies - vessel.CoM), FAR body torque kN m, FAR body"
            + " force moment kN m, the largest part's moment (name), FAR wing models kN m, ours: 2. kN m,"
            + " 7. rp kN m, 11. kN m, 2.'s lift kN, drag kN, gear position (0 up, 1 down), parts,"
            + " 13. kN m, 19. kN m, 14.'s gear drag kN, gear lift kN, 10.'s lift kN, 19.'s weight,"
            + " main gear down, nose gear down, brake deg";
        /// <summary>
        /// Header line written at the top of each tick file. Its 32 names follow the order of the
        /// two format strings in TickDiag (23 columns, then 9), so a column added there needs its
        /// name added here in the same place.
        /// </summary>
        private const string TD_CSV = "ut,ralt_m,mach,q_kpa,alpha,w,w_min,w_max,w_part,dcg_nose_m,dcg_top_m,"
            + "far_body_t,far_body_f,far_big,far_big_part,far_wings,t2_dm,t7_rp,t11_se,t2_dl,t2_dd,gear,parts,"
            + "t13_col,t19_gm,t14_gd,t14_gl,t10_sf,t19_w,mains,nose,sb";
        /// <summary>
        /// Results of the current tick, read by TickDiag, SurfDiag and the log lines. Forces and
        /// moments are stored in N or N m (the kN values times 1000); lastSS is a stall fraction,
        /// and lastMach, lastAlpha and lastQ are Mach, degrees and kPa. guiActive false keeps them
        /// off the part menu.
        /// </summary>
        [KSPField(guiActive = false)] public float lastMach;
        [KSPField(guiActive = false)] public float lastAlpha;
        [KSPField(guiActive = false)] public float lastQ;
        [KSPField(guiActive = false)] public float lastDL;
        [KSPField(guiActive = false)] public float lastDD;
        [KSPField(guiActive = false)] public float lastDM;
        [KSPField(guiActive = false)] public float lastSb;
        [KSPField(guiActive = false)] public float lastDF;
        [KSPField(guiActive = false)] public float lastDQ;
        [KSPField(guiActive = false)] public float lastDP;
        [KSPField(guiActive = false)] public float lastLF;
        [KSPField(guiActive = false)] public float lastEF;
        [KSPField(guiActive = false)] public float lastEP;
        [KSPField(guiActive = false)] public float lastER;
        [KSPField(guiActive = false)] public float lastSF;
        [KSPField(guiActive = false)] public float lastSS;
        [KSPField(guiActive = false)] public float lastSE;
        [KSPField(guiActive = false)] public float lastSEr;
        [KSPField(guiActive = false)] public float lastST;
        [KSPField(guiActive = false)] public float lastAF;
        [KSPField(guiActive = false)] public float lastGM;
        /// <summary>
        /// Unlike the fields above, lastGD and lastGL stay in kN and lastCol is in N m; TickDiag
        /// divides only lastCol by 1000 when it writes the row.
        /// </summary>
        private float lastGD;
        private float lastGL;
        private float lastCol;

        /// <summary>
        /// Static, so every instance of this module on every vessel shares one table and one set of
        /// reflection handles. tabTried and farTried make each load run once per session; a failed
        /// load leaves tab null for the rest of the session, which turns off every fix that needs
        /// it.
        /// </summary>
        private static Tables tab;
        private static bool tabTried;
        private static bool farTried;
        /// <summary>
        /// Handles into FAR's controllable surface type. Any of them may be null when FAR lacks the
        /// member, and each method checks the ones it uses before reading them.
        /// </summary>
        private static Type surfType;
        private static FieldInfo fCur;
        private static FieldInfo fDes;
        private static FieldInfo fCtl;
        private static FieldInfo fOff;
        private static FieldInfo fSpoiler;
        private static FieldInfo fMaxFlap;
        private static FieldInfo fLoc;
        private static FieldInfo fDesC;
        private static FieldInfo fMov;
        private static FieldInfo fOrig;
        private static FieldInfo fOrigReady;
        private static FieldInfo fFlip;
        private static FieldInfo fShield;
        private static FieldInfo fExp;
        private static FieldInfo fExpTot;
        private static FieldInfo fArea;
        private static FieldInfo fFrac;
        private static FieldInfo fPt;
        private static MethodInfo mCentroid;
        /// <summary>
        /// Handles into FAR's wing model: Cl, Cd, area S, MAC_actual, the aerodynamic centre, the
        /// lift and in-plane directions, the shield flag, GetStall and liftslope. StallFix,
        /// SubElev, ColFix, AmTick and TickDiag each test the subset they need.
        /// </summary>
        private static Type wingType;
        private static FieldInfo fWCl;
        private static FieldInfo fWCd;
        private static FieldInfo fWS;
        private static FieldInfo fWMac;
        private static FieldInfo fWAc;
        private static FieldInfo fWLift;
        private static FieldInfo fWPip;
        private static FieldInfo fWPt;
        private static FieldInfo fWShield;
        private static MethodInfo mStall;
        private static FieldInfo fWSlope;
        private static PropertyInfo pSlope;
        private static MethodInfo mLiftDir;
        private static FieldInfo fMaxDef;
        private static FieldInfo fPAx;
        private static FieldInfo fRAx;
        private static FieldInfo fYAx;
        /// <summary>
        /// FAR's per-part body aerodynamic force and torque in world space. They are read, never
        /// written: AmTick, ColFix and TickDiag add them into sums, and without them those sums
        /// hold only the wing models and this module's own forces.
        /// </summary>
        private static Type aeroType;
        private static FieldInfo fAF;
        private static FieldInfo fAT;

        /// <summary>
        /// The first two non-spoiler FAR surfaces, in vessel.parts order, whose part name contains
        /// "rudder". rud0's flap angle is read as the speedbrake angle, both are redrawn in
        /// LateUpdate, and rud1 is left out of AmTick's wing sums and of StockAuth.
        /// </summary>
        private PartModule rud0;
        private PartModule rud1;
        private bool onStack;
        private double infoT;
        /// <summary>
        /// rud0's current flap deflection as FAR holds it, in degrees, refreshed at the top of each
        /// FixedUpdate; SbDrag, AmTick and the tick row (as 2 x sbCur) all read it.
        /// </summary>
        private double sbCur;
        private bool scriptBrake;
        private bool keyBrake;
        private bool brakesSeen;
        private bool brakesPrev;
        /// <summary>
        /// The last sign RudSense found, kept only so that a change of sign is logged once and not
        /// on every tick.
        /// </summary>
        private int rudSense;
        /// <summary>
        /// Angles Draw applies to the two rudders, equal and opposite. visOn is set each tick from
        /// visFix and the handles, and LateUpdate draws only when it is true.
        /// </summary>
        private double vis0;
        private double vis1;
        private bool visOn;
        private int unshielded;
        /// <summary>
        /// Number of elevons that got a non-zero correction force this tick; reset at the start of
        /// ElevonFix.
        /// </summary>
        private int efN;
        /// <summary>
        /// Ground weight from 0 to 1, ramped by GroundTick. SubElev and GroundFix read it later in
        /// the same tick, so GroundTick must run before both.
        /// </summary>
        private double gW;
        /// <summary>
        /// Whether any main or nose wheel touches the ground this tick. noseSeen latches once the
        /// nose touches while the mains are down and clears as soon as the mains lift, which lets
        /// GroundTick ramp gW down after nose-down.
        /// </summary>
        private bool mainsDown;
        private bool noseDown;
        private bool noseSeen;
        /// <summary>
        /// Pitch-moment sampler state. amOn is switched on by AmRead and off after 10 s without a
        /// read; amTicks counts the ticks summed into amSum; amCg and amAx are the mass-weighted
        /// centre and pitch axis of the current tick; amHave lets AmM add to amSum during this
        /// tick.
        /// </summary>
        private int amTicks;
        private bool amOn;
        private bool amHave;
        private double amLast;
        private Vector3d amCg;
        private Vector3d amAx;
        /// <summary>
        /// Lateral log state: per-tick sums of roll rate (laP), yaw rate (laRr), Mach, q and alpha,
        /// the time the window opened (laT0), and the roll and yaw axes (laRx, laYx) that AmM
        /// projects moments on.
        /// </summary>
        private int laTicks;
        private bool laHave;
        private double laT0;
        private double laP;
        private double laRr;
        private double laM;
        private double laQ;
        private double laA;
        private Vector3d laRx;
        private Vector3d laYx;
        /// <summary>
        /// Stall fix count for this tick and the state that throttles its log to one line every 2 s
        /// while stalled, plus one line when the stall ends.
        /// </summary>
        private int sfN;
        private bool sfLogged;
        private double sfLogT;
        /// <summary>
        /// The plateau part of the elevon correction as a pitch moment about AeroCoM, in kN m.
        /// ElevonFix sets it only on its non-split path (it is zeroed on every entry), and SubElev
        /// subtracts it in the same tick, so ElevonFix must run first.
        /// </summary>
        private double efPlM;
        /// <summary>
        /// Scratch arrays for ElevonFixSplit, one entry per elevon in elevs; they are reallocated
        /// only when the elevon count changes, which avoids a new allocation every tick.
        /// </summary>
        private int[] esK;
        private bool[] esOk;
        private double[] esA0;
        private double[] esD;
        private double[] esQS;
        private double[] esCc;
        private Vector3d[] esLd;
        private Vector3d[] esC;
        /// <summary>
        /// Sums of the forces added this tick: ourF by the stall, elevon and gear fixes, f2 by the
        /// tables and the speedbrake. FixedUpdate zeroes both before any fix runs, and ColFix adds
        /// them to FAR's forces.
        /// </summary>
        private Vector3d ourF;
        private Vector3d f2;
        /// <summary>
        /// acFixN counts how often FreshAc moved an aerodynamic centre, seClip how often SubElev's
        /// torque hit its limit; both are only reported in ColFix's log line.
        /// </summary>
        private int acFixN;
        private int seClip;
        /// <summary>
        /// tdPost counts rows still to write after a trigger (150 per trigger), tdTrig counts
        /// triggers up to 8, tdFile is the open CSV writer, tdFileN counts rows written to it for
        /// periodic flushing, and tdFileFail stops any later attempt to open or write a file.
        /// </summary>
        private int tdPost;
        private int tdTrig;
        private StreamWriter tdFile;
        private int tdFileN;
        private bool tdFileFail;

        /// <summary>
        /// Settings from the part's config, each switching one fix on or off or giving its
        /// constants; the defaults here apply when the config omits a key.
        /// </summary>
        [KSPField] public float surfaceRate = 40f;
        [KSPField] public bool rateFix = true;
        [KSPField] public bool ctrlRate = true;
        [KSPField] public bool forces = true;
        [KSPField] public bool brakeFix = true;
        [KSPField] public bool visFix = true;
        [KSPField] public bool unshield = true;
        [KSPField] public bool dragFix = true;
        [KSPField] public bool prFix = true;
        [KSPField] public bool liftFix = true;
        [KSPField] public bool tickDiag = true;
        /// <summary>
        /// SubElev's torque limit expressed in degrees of elevator: the limit is md x q x seMaxDeg,
        /// or x seMaxTed while the elevons are trailing edge down with tedFill on.
        /// </summary>
        [KSPField] public double seMaxDeg = 10.0;
        [KSPField] public bool tedFill = true;
        /// <summary>
        /// How much of FAR's elevon moment SubElev credits when the deflected angle exceeds the
        /// undeflected one: all of it up to tedA0 degrees, tedCredit of it from tedA1, linear
        /// between. With 0.3, 12 and 18, a 15 degree deflection gives 1 + (0.3 - 1) x 3 / 6 = 0.65.
        /// </summary>
        [KSPField] public double tedCredit = 0.3;
        [KSPField] public double tedA0 = 12.0;
        [KSPField] public double tedA1 = 18.0;
        [KSPField] public double seMaxTed = 20.0;
        /// <summary>
        /// With gearShield or chuteShield on, Rescan lets gear and chutes deploy while shielded
        /// (see GearShield and ChuteShield).
        /// </summary>
        [KSPField] public bool gearShield = true;
        [KSPField] public bool chuteShield = true;
        [KSPField] public bool gearDragFix = true;
        /// <summary>
        /// Area in m^2 that GearDrag spreads over the gear modules by their deployed fraction. A
        /// positive value pushes along the velocity, taking drag back; a negative one adds drag, as
        /// the log's "ADDED" shows.
        /// </summary>
        [KSPField] public double gearDragS = 0.6;
        [KSPField] public bool gearLiftFix = true;
        /// <summary>
        /// Gear lift area: gearLiftK m^2 per degree of alpha above gearLiftA0, with alpha capped at
        /// 18. At alpha 10 with 0.4 and 4.6 that is 0.4 x 5.4 = 2.16 m^2 with all gear down, scaled
        /// by the mean deployed fraction.
        /// </summary>
        [KSPField] public double gearLiftK = 0.4;
        [KSPField] public double gearLiftA0 = 4.6;
        [KSPField] public bool colFix = true;
        /// <summary>
        /// Distance in metres, along minus this part's up, by which AeroCoM moves the point that
        /// the elevon and subsonic elevator moments are taken about; ColFix applies the matching
        /// torque on the total aerodynamic force.
        /// </summary>
        [KSPField] public double colShift = 0.6;
        [KSPField] public bool elevonFix = true;
        [KSPField] public bool pitchScale = true;
        [KSPField] public bool brakeKey = true;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Speedbrake on Brakes", guiUnits = "%")]
        [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 5f)]
        public float brakeKeyPct = 65f;
        [KSPField] public bool stallFix = true;
        [KSPField] public bool subElev = true;
        [KSPField] public bool seCap = true;
        [KSPField] public bool seOwnVel = true;
        [KSPField] public bool stackFix = true;
        [KSPField] public bool alphaFine = true;
        /// <summary>
        /// The lateral log samples only below latMach and above latAlpha degrees, writing one
        /// averaged line per latDt seconds.
        /// </summary>
        [KSPField] public bool latLog = true;
        [KSPField] public double latMach = 0.9;
        [KSPField] public double latAlpha = 30.0;
        [KSPField] public double latDt = 0.5;
        [KSPField] public bool groundFix = true;
        /// <summary>
        /// Below tickAltMax metres radar altitude, or with any gear on the ground or the vessel
        /// landed, TickDiag writes every row, to a file when tickFile allows and to the log
        /// otherwise.
        /// </summary>
        [KSPField] public bool tickFile = true;
        [KSPField] public double tickAltMax = 300.0;
        /// <summary>
        /// Text shown on the part menu; only StackDrag sets it, at most every 0.5 s.
        /// </summary>
        [KSPField(guiActive = true, guiName = "FAR trim")] public string trimInfo = "";
        /// <summary>
        /// FAR control surfaces that are not spoilers, in part order; StockAuth sums their
        /// authority.
        /// </summary>
        private readonly List<PartModule> surfs = new List<PartModule>();
        /// <summary>
        /// Starts at -1 so the first FixedUpdate always runs Rescan.
        /// </summary>
        private int partCount = -1;
        private readonly Dictionary<PartModule, int> shieldSeen = new Dictionary<PartModule, int>();
        /// <summary>
        /// Parallel lists: each elevon surface and the index of the ELEVON_FIX SECTION its part
        /// name matched. ElevonFix, ElevonFixSplit, SubElev and StockAuth depend on the two staying
        /// in step.
        /// </summary>
        private readonly List<PartModule> elevs = new List<PartModule>();
        private readonly List<int> elevK = new List<int>();
        /// <summary>
        /// FAR wing models on parts not named "rudder" (wings), FAR body aero modules (aeros) and
        /// gear deployment modules (gears).
        /// </summary>
        private readonly List<PartModule> wings = new List<PartModule>();
        private readonly List<PartModule> aeros = new List<PartModule>();
        private readonly List<PartModule> gears = new List<PartModule>();
        /// <summary>
        /// Wheels sorted by part name into main and nose gear; GroundTick reads their isGrounded.
        /// </summary>
        private readonly List<ModuleWheelBase> mains = new List<ModuleWheelBase>();
        private readonly List<ModuleWheelBase> noses = new List<ModuleWheelBase>();
        /// <summary>
        /// Log throttles: starting far in the past makes the first message of each kind appear at
        /// once.
        /// </summary>
        private double gmLogT = -1e9;
        /// <summary>
        /// Parallel lists of every FAR wing model, rudders included, and its moment group, which
        /// AmTick uses to sort moments.
        /// </summary>
        private readonly List<PartModule> amW = new List<PartModule>();
        private readonly List<int> amWg = new List<int>();
        /// <summary>
        /// Sized to AM_N and LA_N; AmM indexes them directly with the group numbers.
        /// </summary>
        private readonly double[] amSum = new double[15];
        private readonly double[] laR = new double[11];
        private readonly double[] laY = new double[11];
        /// <summary>
        /// Maps each elevon wing model to the nearest plain wing model, so StallFix can compare an
        /// elevon's stall with its wing's.
        /// </summary>
        private readonly Dictionary<PartModule, PartModule> elevWing = new Dictionary<PartModule, PartModule>();
        /// <summary>
        /// Per SECTION index: ElevonFixSplit first sums each elevon's undeflected angle here, then
        /// turns the sums into means.
        /// </summary>
        private readonly Dictionary<int, double> esSum = new Dictionary<int, double>();
        private readonly Dictionary<int, int> esN = new Dictionary<int, int>();
        private double erLogT = -1e9;
        private double seLogT = -1e9;
        private double dqLogT = -1e9;
        private double dpLogT = -1e9;
        private double sdLogT = -1e9;
        private double gdLogT = -1e9;
        private double colLogT = -1e9;
        /// <summary>
        /// Rolling window of the last 150 tick rows, written out when a trigger fires or low
        /// altitude begins.
        /// </summary>
        private readonly Queue<string> tdBuf = new Queue<string>();
        /// <summary>
        /// Previous tick's part count, pitch rate and gear position for the triggers; -1 and NaN
        /// mean none yet, so the first tick can't trigger.
        /// </summary>
        private int tdParts = -1;
        private double tdW = double.NaN;
        private double tdGear = double.NaN;

        /// <summary>
        /// The parsed SOCK_FAR_TRIM node. Grids are indexed [Mach knot, alpha knot]; the optional
        /// blocks stay null when absent or unreadable, and each fix tests its own block before use.
        /// </summary>
        private class Tables
        {
            /// <summary>
            /// Knot axes for the main tables and several others; Bracket needs at least two rising
            /// values in each.
            /// </summary>
            public double[] mach;
            public double[] alpha;
            /// <summary>
            /// One grid per altitude level in hOff: lift and drag area (m^2) and pitch moment
            /// volume (m^3), multiplied by q in kPa to get kN and kN m.
            /// </summary>
            public double[][,] dL;
            public double[][,] dD;
            public double[][,] dM;
            public double[][,] eDn;
            /// <summary>
            /// hRef holds one altitude per Mach knot; LookRow picks the level from altitude minus
            /// hRef of that Mach row, so the level offsets in hOff are relative to it.
            /// </summary>
            public double[] hRef;
            public double[] hOff;
            public double[][] sbx;
            public double[][] sbm;
            public double[][] sbl;
            public double sb0;
            /// <summary>
            /// Mach knots of the speedbrake tables; sbHinge and sbD hold the tables sorted by hinge
            /// angle, in step with each other.
            /// </summary>
            public double[] sbMach;
            public double[] dfMach;
            public double[] dfK;
            public double[,] dfRow;
            public double[][] dfKq;
            public double[][] stD;
            public double[] afMach;
            public double[] afAlpha;
            public double[] ssMach;
            public double[] ssAlpha;
            public double[,] ssS;
            public double[,] afL;
            public double[,] afD;
            public double[,] afM;
            public double[,] dfArea;
            public double[] lfMach;
            public double[,] lfRow;
            public double[,] lfArea;
            public double[][] lfKq;
            public double[] prMach;
            public double[,] prArea;
            public double[][] prKpr;
            public double[] efMach;
            public double[] efAloc;
            public double efFade0;
            public double efFade1;
            public double[][] efRp;
            public double[][] efRollH;
            public double efPlat;
            public double[][] seMd;
            public double[][] gdM;
            /// <summary>
            /// When haveRef is set, refLocal is the point in this part's local frame where the
            /// table and gear lift forces act; otherwise they act at vessel.CoM.
            /// </summary>
            public bool haveRef;
            public Vector3 refLocal;
            public readonly List<double> sbHinge = new List<double>();
            public readonly List<double[,]> sbD = new List<double[,]>();
            /// <summary>
            /// Defaults for the optional keys of each block, used unless the node sets them.
            /// </summary>
            public double dfQm0 = 10.0;
            public double dfQm1 = 11.0;
            public double lfQm0 = 10.0;
            public double lfQm1 = 11.0;
            public double prM0 = 0.6;
            public double prM1 = 0.7;
            public double efOut0 = 1e9;
            public double efOut1 = 2e9;
            public double efRollSplit = 3.5;
            public double efPl0 = 0.9;
            public double efPl1 = 1.0;
            public double seIyy = 960000.0;
            public double se0 = 0.85;
            public double se1 = 0.9;
            public double seLin = 30.0;
            public double seTail = 0.6;
            public double gdM0 = 0.33;
            public double gdM1 = 0.35;
            public double gdRamp = 0.25;
            public double gdNose = 1.0;
            /// <summary>
            /// Parallel per-SECTION lists: part name with '_' turned into '.', FAR's Cl grid, the
            /// target Cl grid and FAR's grid held at its peak.
            /// </summary>
            public readonly List<string> efPart = new List<string>();
            public readonly List<double[,]> efCl = new List<double[,]>();
            public readonly List<double[,]> efClT = new List<double[,]>();
            public readonly List<double[,]> efClPl = new List<double[,]>();
            public string why = "";
        }

        /// <summary>
        /// Runs each frame after Update; nothing is drawn while the vessel is packed or unloaded or
        /// any handle Draw needs is missing.
        /// </summary>
        public void LateUpdate()
        {
            if (!visFix || !visOn || fMov == null || fOrig == null || rud0 == null || rud1 == null) return;
            if (vessel == null || !vessel.loaded || vessel.packed) return;
            Draw(rud0, vis0);
            Draw(rud1, vis1);
        }

        /// <summary>
        /// Sets the rudder's movable section to its original rotation, turned by the speedbrake
        /// angle d and by FAR's current control deflection, all about the local x axis.
        /// </summary>
        private static void Draw(PartModule m, double d)
        {
            Transform movable = fMov.GetValue(m) as Transform;
            if (movable == null) return;
            // Skips the panel until FAR reports its original rotation is ready, when that field
            // exists, so an unset rotation is never used as the base.
            if (fOrigReady != null && !(bool)fOrigReady.GetValue(m)) return;
            double ctl = (double)fCtl.GetValue(m);
            bool flip = fFlip != null && (bool)fFlip.GetValue(m);
            // Control deflections under 0.01 degrees are drawn as none; flipAxis reverses the sign
            // of the control rotation.
            Quaternion ctlRot = Math.Abs(ctl) < 0.01 ? Quaternion.identity : Quaternion.AngleAxis((float)(flip ? ctl : -ctl), Vector3.right);
            // The speedbrake turn is applied outside the original rotation and the control turn
            // inside it.
            movable.localRotation = Quaternion.AngleAxis((float)d, Vector3.right) * (Quaternion)fOrig.GetValue(m) * ctlRot;
        }

        /// <summary>
        /// Chooses which rudder opens which way from whether rud0's forward points against the
        /// vessel's reference right: a dot of -0.98 gives +1, so rud0 is drawn at +sbCur and rud1
        /// at -sbCur.
        /// </summary>
        private int RudSense()
        {
            double dot = Vector3.Dot(rud0.part.partTransform.forward, vessel.ReferenceTransform.right);
            int sense = dot < 0.0 ? 1 : -1;
            if (sense != rudSense)
            {
                rudSense = sense;
                Debug.Log("[SockFarTrim] rudder sense " + sense + " (normal . right "
                    + dot.ToString("F3", CultureInfo.InvariantCulture) + ", FAR flapLocation "
                    + (fLoc != null ? Convert.ToString(fLoc.GetValue(rud0), CultureInfo.InvariantCulture) : "?") + ")");
            }
            return sense;
        }

        /// <summary>
        /// Runs once per session: finds the assembly named FerramAerospaceResearch among the loaded
        /// ones and caches its types and members. Without FAR's controllable surface type nothing
        /// further is looked up.
        /// </summary>
        private static void FindFar()
        {
            if (farTried) return;
            farTried = true;
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                if (la.assembly == null || la.assembly.GetName().Name != "FerramAerospaceResearch") continue;
                surfType = la.assembly.GetType("ferram4.FARControllableSurface");
                wingType = la.assembly.GetType("ferram4.FARWingAerodynamicModel");
                aeroType = la.assembly.GetType("FerramAerospaceResearch.FARAeroComponents.FARAeroPartModule");
                break;
            }
            // Returning here also leaves the body force and wing model handles unset, so every fix
            // that needs them stays off.
            if (surfType == null) return;
            if (aeroType != null)
            {
                fAF = aeroType.GetField("worldSpaceAeroForce", Bind);
                fAT = aeroType.GetField("worldSpaceTorque", Bind);
            }
            Debug.Log("[SockFarTrim] tick diagnostic " + (fAF != null && fAT != null ? "ready" : "without FAR's body forces (fields not found)"));
            fCur = surfType.GetField("AoAcurrentFlap", Bind);
            fDes = surfType.GetField("AoAdesiredFlap", Bind);
            fCtl = surfType.GetField("AoAcurrentControl", Bind);
            fOff = surfType.GetField("AoAoffset", Bind);
            fDesC = surfType.GetField("AoAdesiredControl", Bind);
            fSpoiler = surfType.GetField("isSpoiler", Bind);
            fMaxFlap = surfType.GetField("maxdeflectFlap", Bind);
            fLoc = surfType.GetField("flapLocation", Bind);
            fMov = surfType.GetField("movableSection", Bind);
            fOrig = surfType.GetField("MovableOrig", Bind);
            fOrigReady = surfType.GetField("MovableOrigReady", Bind);
            fFlip = surfType.GetField("flipAxis", Bind);
            fShield = surfType.GetField("isShielded", Bind);
            fArea = surfType.GetField("S", Bind);
            fExp = surfType.GetField("NUFAR_areaExposedFactor", Bind);
            fExpTot = surfType.GetField("NUFAR_totalExposedAreaFactor", Bind);
            Debug.Log("[SockFarTrim] shielding check " + (fShield != null && fArea != null && fExp != null && fExpTot != null ? "ready" : "OFF (FAR fields not found)"));
            Debug.Log("[SockFarTrim] visual fix " + (fMov != null && fOrig != null ? "ready" : "OFF (FAR fields not found)"));
            fFrac = surfType.GetField("ctrlSurfFrac", Bind);
            fPt = surfType.GetField("part_transform", Bind);
            pSlope = surfType.GetProperty("FinalLiftSlope", Bind);
            // Passing Type.EmptyTypes picks the parameterless overload.
            mLiftDir = surfType.GetMethod("GetLiftDirection", Bind, null, Type.EmptyTypes, null);
            fMaxDef = surfType.GetField("maxdeflect", Bind);
            fPAx = surfType.GetField("pitchaxis", Bind);
            fRAx = surfType.GetField("rollaxis", Bind);
            fYAx = surfType.GetField("yawaxis", Bind);
            Debug.Log("[SockFarTrim] stock-like authority "
                + (pSlope != null && mLiftDir != null && fMaxDef != null && fPAx != null && fRAx != null && fYAx != null
                    ? "ready"
                    : "OFF (FAR members not found): FBWAUTHS reads FAR's own estimate, FBWAUTHSON FALSE (the GR DAP: FBWAUTH x GRD_AUTH_FAR)"));
            mCentroid = surfType.GetMethod("WingCentroid", BindPublic, null, Type.EmptyTypes, null);
            Debug.Log("[SockFarTrim] elevon fix " + (fFrac != null && fArea != null && mCentroid != null ? "ready" : "OFF (FAR fields not found)")
                + (fPt != null ? "" : ", part_transform not found: partTransform"));
            if (wingType != null)
            {
                fWCl = wingType.GetField("Cl", Bind);
                fWCd = wingType.GetField("Cd", Bind);
                fWS = wingType.GetField("S", Bind);
                fWMac = wingType.GetField("MAC_actual", Bind);
                fWAc = wingType.GetField("AerodynamicCenter", Bind);
                fWLift = wingType.GetField("liftDirection", Bind);
                fWPip = wingType.GetField("ParallelInPlane", Bind);
                fWPt = wingType.GetField("part_transform", Bind);
                fWShield = wingType.GetField("isShielded", Bind);
                mStall = wingType.GetMethod("GetStall", BindPublic, null, Type.EmptyTypes, null);
                fWSlope = wingType.GetField("liftslope", Bind);
            }
            Debug.Log("[SockFarTrim] subsonic elevator " + (fWSlope != null && fWCl != null && fWS != null && fWAc != null && fWLift != null ? "ready" : "OFF (FAR fields not found)"));
            Debug.Log("[SockFarTrim] stall fix " + (mStall != null && fWCl != null && fWS != null && fWMac != null && fWAc != null && fWLift != null && fWPip != null ? "ready" : "OFF (FAR fields not found)"));
            // Missing any of the four flap fields clears surfType, which switches off Rescan's
            // surface scan and StockAuthOn even though the other handles found above remain set.
            if (fCur == null || fDes == null || fCtl == null || fOff == null) surfType = null;
        }

        /// <summary>
        /// Loads the first SOCK_FAR_TRIM node once per session. Errors in the required part (mach,
        /// alpha, hOff, hRef, sbx, sbm, sbl, the TABLE grids, DRAG_FIX's Mach rows) reach the outer
        /// catch and leave tab null. Each optional block has its own catch and nulls only its
        /// fields. tab is assigned only after everything is read, so no fix sees a half-read table.
        /// </summary>
        private static void LoadTables()
        {
            if (tabTried) return;
            tabTried = true;
            Tables t = new Tables();
            try
            {
                ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("SOCK_FAR_TRIM");
                // With no node, tab stays null and tabTried true, so the forces stay off for the
                // session.
                if (nodes == null || nodes.Length == 0)
                {
                    Debug.Log("[SockFarTrim] no SOCK_FAR_TRIM node: forces off");
                    return;
                }
                // Only the first node is read when several exist.
                if (nodes.Length > 1)
                    Debug.Log("[SockFarTrim] " + nodes.Length + " SOCK_FAR_TRIM nodes (an old far_trim.cfg beside Patches/far_trim.cfg?): using the first");
                ConfigNode node = nodes[0];
                t.mach = Nums(node.GetValue("mach"));
                t.alpha = Nums(node.GetValue("alpha"));
                string hOff = node.GetValue("hOff");
                // Without hOff there is one level at offset 0, and LookRow then skips the altitude
                // interpolation.
                t.hOff = hOff != null ? Nums(hOff) : new double[1];
                string hRef = node.GetValue("hRef");
                // hRef defaults to zeros, one per Mach knot; a given hRef must have exactly that
                // many values because LookRow indexes it by Mach row.
                t.hRef = hRef != null ? Nums(hRef) : new double[t.mach.Length];
                if (t.hRef.Length != t.mach.Length) throw new Exception("hRef has " + t.hRef.Length + " values");
                int levels = t.hOff.Length;
                t.dL = new double[levels][,];
                t.dD = new double[levels][,];
                t.dM = new double[levels][,];
                t.eDn = new double[levels][,];
                string refPoint = node.GetValue("refPoint");
                // "none" or a missing refPoint leaves haveRef false, so forces act at the centre
                // of mass.
                if (refPoint != null && refPoint.Trim() != "none")
                {
                    double[] r = Nums(refPoint);
                    t.refLocal = new Vector3((float)r[0], (float)r[1], (float)r[2]);
                    t.haveRef = true;
                }
                List<double[]> sbx = new List<double[]>();
                foreach (string item in node.GetValue("sbx").Split(';'))
                {
                    string[] pair = item.Trim().Split(' ');
                    sbx.Add(new double[] { double.Parse(pair[0], CultureInfo.InvariantCulture), double.Parse(pair[1], CultureInfo.InvariantCulture) });
                }
                t.sbx = sbx.ToArray();
                t.sbm = Pairs(node.GetValue("sbm"));
                t.sbl = Pairs(node.GetValue("sbl"));
                if (node.HasValue("sb0")) t.sb0 = double.Parse(node.GetValue("sb0"), CultureInfo.InvariantCulture);

                // Each TABLE must have one row per Mach knot and one value per alpha knot. Its
                // level must lie within 0.5 of an hOff value: level 3000 matches 3000.2. A name
                // other than dL, dD, dM or eDn is ignored, and a repeated name at the same level
                // replaces the earlier grid.
                foreach (ConfigNode tn in node.GetNodes("TABLE"))
                {
                    string[] rows = tn.GetValues("row");
                    double[,] grid = new double[t.mach.Length, t.alpha.Length];
                    if (rows.Length != t.mach.Length)
                        throw new Exception("table " + tn.GetValue("name") + " has " + rows.Length + " rows");
                    for (int i = 0; i < rows.Length; i++)
                    {
                        double[] v = Nums(rows[i]);
                        if (v.Length != t.alpha.Length)
                            throw new Exception("table " + tn.GetValue("name") + " row " + i + " has " + v.Length + " values");
                        for (int j = 0; j < v.Length; j++) grid[i, j] = v[j];
                    }
                    string lv = tn.GetValue("level");
                    double level = lv != null ? Num(lv) : 0.0;
                    int k = -1;
                    // The loop keeps the last matching level, so two hOff values closer than 1
                    // both match and the later one wins.
                    for (int z = 0; z < levels; z++)
                        if (Math.Abs(t.hOff[z] - level) < 0.5) k = z;
                    if (k < 0) throw new Exception("table " + tn.GetValue("name") + " level " + level + " is not in hOff");
                    switch (tn.GetValue("name"))
                    {
                        case "dL": t.dL[k] = grid; break;
                        case "dD": t.dD[k] = grid; break;
                        case "dM": t.dM[k] = grid; break;
                        case "eDn": t.eDn[k] = grid; break;
                    }
                }
                // Every level needs all four grids, since LookRow reads two adjacent levels.
                for (int i = 0; i < levels; i++)
                    if (t.dL[i] == null || t.dD[i] == null || t.dM[i] == null || t.eDn[i] == null)
                        throw new Exception("a table is missing at level " + t.hOff[i]);

                // SB_TABLE grids are sorted by hinge angle as they are read: hinges read as 20,
                // 10, 30 end up as 10, 20, 30. A hinge equal to one already present is inserted
                // before it.
                string sbMach = node.GetValue("sbMach");
                if (sbMach != null)
                {
                    t.sbMach = Nums(sbMach);
                    foreach (ConfigNode sn in node.GetNodes("SB_TABLE"))
                    {
                        string[] rows = sn.GetValues("row");
                        if (rows.Length != t.sbMach.Length)
                            throw new Exception("SB_TABLE " + sn.GetValue("hinge") + " has " + rows.Length + " rows");
                        double[,] grid = new double[t.sbMach.Length, t.alpha.Length];
                        for (int i = 0; i < rows.Length; i++)
                        {
                            double[] v = Nums(rows[i]);
                            if (v.Length != t.alpha.Length)
                                throw new Exception("SB_TABLE row " + i + " has " + v.Length + " values");
                            for (int j = 0; j < v.Length; j++) grid[i, j] = v[j];
                        }
                        double hinge = Num(sn.GetValue("hinge"));
                        int at = 0;
                        while (at < t.sbHinge.Count && t.sbHinge[at] < hinge) at++;
                        t.sbHinge.Insert(at, hinge);
                        t.sbD.Insert(at, grid);
                    }
                }

                // DRAG_FIX needs one k and one row per Mach knot. Its optional q axis is checked
                // inside its own try, so an error there drops only dfKq and dfArea and keeps the
                // Mach rows.
                ConfigNode drag = node.GetNode("DRAG_FIX");
                if (drag != null)
                {
                    t.dfMach = Nums(drag.GetValue("mach"));
                    t.dfK = Nums(drag.GetValue("k"));
                    string[] rows = drag.GetValues("row");
                    if (t.dfK.Length != t.dfMach.Length || rows.Length != t.dfMach.Length)
                        throw new Exception("DRAG_FIX has " + t.dfMach.Length + " Mach knots, " + t.dfK.Length + " k, " + rows.Length + " rows");
                    t.dfRow = new double[t.dfMach.Length, t.alpha.Length];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        double[] v = Nums(rows[i]);
                        if (v.Length != t.alpha.Length)
                            throw new Exception("DRAG_FIX row " + i + " has " + v.Length + " values");
                        for (int j = 0; j < v.Length; j++) t.dfRow[i, j] = v[j];
                    }
                    if (drag.HasValue("kq"))
                    {
                        try
                        {
                            t.dfKq = Pairs(drag.GetValue("kq"));
                            // kq needs at least two (q, value) pairs with rising q, qmach1 above
                            // qmach0, and one row of finite non-negative areas per Mach knot.
                            if (t.dfKq == null || t.dfKq.Length < 2) throw new Exception("kq needs 2 pairs");
                            for (int i = 1; i < t.dfKq.Length; i++)
                                if (!(t.dfKq[i][0] > t.dfKq[i - 1][0])) throw new Exception("kq's q must rise");
                            if (drag.HasValue("qmach0")) t.dfQm0 = Num(drag.GetValue("qmach0"));
                            if (drag.HasValue("qmach1")) t.dfQm1 = Num(drag.GetValue("qmach1"));
                            if (!(t.dfQm1 > t.dfQm0)) throw new Exception("qmach1 must exceed qmach0");
                            string[] area = drag.GetValues("area");
                            if (area.Length != t.dfMach.Length)
                                throw new Exception(area.Length + " area rows for " + t.dfMach.Length + " Mach knots");
                            t.dfArea = new double[t.dfMach.Length, t.alpha.Length];
                            for (int i = 0; i < area.Length; i++)
                            {
                                double[] v = Nums(area[i]);
                                if (v.Length != t.alpha.Length)
                                    throw new Exception("area row " + i + " has " + v.Length + " values");
                                for (int j = 0; j < v.Length; j++)
                                {
                                    if (double.IsNaN(v[j]) || double.IsInfinity(v[j]) || v[j] < 0.0)
                                        throw new Exception("area row " + i + ": bad value");
                                    t.dfArea[i, j] = v[j];
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.Log("[SockFarTrim] DRAG_FIX q axis not read (the Mach rows stay): " + e.Message);
                            t.dfKq = null;
                            t.dfArea = null;
                        }
                    }
                }

                // LIFT_FIX needs at least two rising Mach knots and finite grids; lfMach is set
                // only after every check passes, and the catch clears all its fields, so the fix
                // is either fully read or off.
                ConfigNode lift = node.GetNode("LIFT_FIX");
                if (lift != null)
                {
                    try
                    {
                        double[] lm = Nums(lift.GetValue("mach"));
                        if (lm.Length < 2) throw new Exception("needs 2 Mach knots");
                        for (int i = 1; i < lm.Length; i++)
                            if (!(lm[i] > lm[i - 1])) throw new Exception("its Mach knots must rise");
                        t.lfRow = Grid(lift.GetValues("row"), lm.Length, t.alpha.Length, "row");
                        if (lift.HasValue("kq"))
                        {
                            t.lfKq = Pairs(lift.GetValue("kq"));
                            if (t.lfKq == null || t.lfKq.Length < 2) throw new Exception("kq needs 2 pairs");
                            for (int i = 1; i < t.lfKq.Length; i++)
                                if (!(t.lfKq[i][0] > t.lfKq[i - 1][0])) throw new Exception("kq's q must rise");
                            if (lift.HasValue("qmach0")) t.lfQm0 = Num(lift.GetValue("qmach0"));
                            if (lift.HasValue("qmach1")) t.lfQm1 = Num(lift.GetValue("qmach1"));
                            if (!(t.lfQm1 > t.lfQm0)) throw new Exception("qmach1 must exceed qmach0");
                            t.lfArea = Grid(lift.GetValues("area"), lm.Length, t.alpha.Length, "area");
                        }
                        t.lfMach = lm;
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] LIFT_FIX not read (lift fix off): " + e.Message);
                        t.lfMach = null;
                        t.lfArea = null;
                        t.lfRow = null;
                        t.lfKq = null;
                    }
                }

                // PR_FIX needs at least two rising Mach knots, at least two kpr pairs with rising
                // first values, mach1 above mach0, and one row of finite non-negative areas per
                // Mach knot.
                ConfigNode pr = node.GetNode("PR_FIX");
                if (pr != null)
                {
                    try
                    {
                        t.prMach = Nums(pr.GetValue("mach"));
                        t.prKpr = Pairs(pr.GetValue("kpr"));
                        if (t.prMach.Length < 2) throw new Exception("needs 2 Mach knots");
                        for (int i = 1; i < t.prMach.Length; i++)
                            if (!(t.prMach[i] > t.prMach[i - 1])) throw new Exception("its Mach knots must rise");
                        if (t.prKpr == null || t.prKpr.Length < 2) throw new Exception("kpr needs 2 pairs");
                        for (int i = 1; i < t.prKpr.Length; i++)
                            if (!(t.prKpr[i][0] > t.prKpr[i - 1][0])) throw new Exception("kpr's rho V must rise");
                        if (pr.HasValue("mach0")) t.prM0 = Num(pr.GetValue("mach0"));
                        if (pr.HasValue("mach1")) t.prM1 = Num(pr.GetValue("mach1"));
                        if (!(t.prM1 > t.prM0)) throw new Exception("mach1 must exceed mach0");
                        string[] rows = pr.GetValues("row");
                        if (rows.Length != t.prMach.Length)
                            throw new Exception(rows.Length + " rows for " + t.prMach.Length + " Mach knots");
                        t.prArea = new double[t.prMach.Length, t.alpha.Length];
                        for (int i = 0; i < rows.Length; i++)
                        {
                            double[] v = Nums(rows[i]);
                            if (v.Length != t.alpha.Length)
                                throw new Exception("row " + i + " has " + v.Length + " values");
                            for (int j = 0; j < v.Length; j++)
                            {
                                if (double.IsNaN(v[j]) || double.IsInfinity(v[j]) || v[j] < 0.0)
                                    throw new Exception("row " + i + ": bad value");
                                t.prArea[i, j] = v[j];
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] PR_FIX not read (the drag as before): " + e.Message);
                        t.prMach = null;
                        t.prArea = null;
                        t.prKpr = null;
                    }
                }

                // STACK_DRAG is a list of (Mach, area m^2) pairs read by Lin; it needs at least
                // two pairs, rising Mach and finite areas.
                ConfigNode stack = node.GetNode("STACK_DRAG");
                if (stack != null)
                {
                    try
                    {
                        t.stD = Pairs(stack.GetValue("area"));
                        if (t.stD == null || t.stD.Length < 2) throw new Exception("area needs 2 pairs");
                        for (int i = 0; i < t.stD.Length; i++)
                        {
                            if (double.IsNaN(t.stD[i][1]) || double.IsInfinity(t.stD[i][1]))
                                throw new Exception("pair " + i + ": bad value");
                            if (i > 0 && !(t.stD[i][0] > t.stD[i - 1][0]))
                                throw new Exception("its Mach must rise");
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] STACK_DRAG not read (the stack's drag as FAR has it): " + e.Message);
                        t.stD = null;
                    }
                }

                // ALPHA_FINE has its own Mach and alpha axes, each with at least two rising knots,
                // and three finite grids dL, dD and dM sized to them.
                ConfigNode fine = node.GetNode("ALPHA_FINE");
                if (fine != null)
                {
                    try
                    {
                        t.afMach = Nums(fine.GetValue("mach"));
                        t.afAlpha = Nums(fine.GetValue("alpha"));
                        if (t.afMach.Length < 2 || t.afAlpha.Length < 2) throw new Exception("needs 2 Mach and 2 alpha knots");
                        for (int i = 1; i < t.afMach.Length; i++)
                            if (!(t.afMach[i] > t.afMach[i - 1])) throw new Exception("its Mach knots must rise");
                        for (int i = 1; i < t.afAlpha.Length; i++)
                            if (!(t.afAlpha[i] > t.afAlpha[i - 1])) throw new Exception("its alpha knots must rise");
                        double[][,] grids = new double[3][,];
                        string[] keys = new string[] { "dL", "dD", "dM" };
                        for (int g = 0; g < 3; g++)
                        {
                            string[] rows = fine.GetValues(keys[g]);
                            if (rows.Length != t.afMach.Length)
                                throw new Exception(rows.Length + " " + keys[g] + " rows for " + t.afMach.Length + " Mach knots");
                            grids[g] = new double[t.afMach.Length, t.afAlpha.Length];
                            for (int i = 0; i < rows.Length; i++)
                            {
                                double[] v = Nums(rows[i]);
                                if (v.Length != t.afAlpha.Length)
                                    throw new Exception(keys[g] + " row " + i + " has " + v.Length + " values");
                                for (int j = 0; j < v.Length; j++)
                                {
                                    if (double.IsNaN(v[j]) || double.IsInfinity(v[j]))
                                        throw new Exception(keys[g] + " row " + i + ": bad value");
                                    grids[g][i, j] = v[j];
                                }
                            }
                        }
                        t.afL = grids[0];
                        t.afD = grids[1];
                        t.afM = grids[2];
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] ALPHA_FINE not read (FAR's ramp between the knots stays): " + e.Message);
                        t.afMach = null;
                        t.afAlpha = null;
                        t.afM = null;
                        t.afD = null;
                        t.afL = null;
                    }
                }

                // STALL_SWEPT gives, by Mach and alpha, the stall fraction StallFix leaves in
                // place. Each value must lie in 0..1; the negated comparisons also reject NaN.
                ConfigNode swept = node.GetNode("STALL_SWEPT");
                if (swept != null)
                {
                    try
                    {
                        t.ssMach = Nums(swept.GetValue("mach"));
                        t.ssAlpha = Nums(swept.GetValue("alpha"));
                        if (t.ssMach.Length < 2 || t.ssAlpha.Length < 2) throw new Exception("needs 2 Mach and 2 alpha knots");
                        for (int i = 1; i < t.ssMach.Length; i++)
                            if (!(t.ssMach[i] > t.ssMach[i - 1])) throw new Exception("its Mach knots must rise");
                        for (int i = 1; i < t.ssAlpha.Length; i++)
                            if (!(t.ssAlpha[i] > t.ssAlpha[i - 1])) throw new Exception("its alpha knots must rise");
                        string[] rows = swept.GetValues("s");
                        if (rows.Length != t.ssMach.Length)
                            throw new Exception(rows.Length + " s rows for " + t.ssMach.Length + " Mach knots");
                        t.ssS = new double[t.ssMach.Length, t.ssAlpha.Length];
                        for (int i = 0; i < rows.Length; i++)
                        {
                            double[] v = Nums(rows[i]);
                            if (v.Length != t.ssAlpha.Length)
                                throw new Exception("s row " + i + " has " + v.Length + " values");
                            for (int j = 0; j < v.Length; j++)
                            {
                                if (!(v[j] >= 0.0) || !(v[j] <= 1.0))
                                    throw new Exception("s row " + i + ": " + v[j] + " outside 0..1");
                                t.ssS[i, j] = v[j];
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] STALL_SWEPT not read (10. puts back all of FAR's stall): " + e.Message);
                        t.ssMach = null;
                        t.ssAlpha = null;
                        t.ssS = null;
                    }
                }

                // ELEVON_FIX needs mach and aloc (at least two values each) and fade0 below fade1.
                // The fade-out pair is read only when both keys exist and must start at or after
                // fade1. A plateau must be positive with plateauFade1 above plateauFade0, and at
                // least one SECTION is required.
                ConfigNode ef = node.GetNode("ELEVON_FIX");
                if (ef != null)
                {
                    try
                    {
                        t.efMach = Nums(ef.GetValue("mach"));
                        t.efAloc = Nums(ef.GetValue("aloc"));
                        if (t.efMach.Length < 2 || t.efAloc.Length < 2) throw new Exception("mach / aloc need 2 values");
                        t.efFade0 = Num(ef.GetValue("fade0"));
                        t.efFade1 = Num(ef.GetValue("fade1"));
                        if (!(t.efFade1 > t.efFade0)) throw new Exception("fade1 must exceed fade0");
                        // Without a fade-out pair efOut0 and efOut1 keep their very large
                        // defaults, so EfW's fade-out doesn't act at any reachable Mach.
                        if (ef.HasValue("fadeOut0") && ef.HasValue("fadeOut1"))
                        {
                            t.efOut0 = Num(ef.GetValue("fadeOut0"));
                            t.efOut1 = Num(ef.GetValue("fadeOut1"));
                            if (!(t.efOut1 > t.efOut0) || !(t.efOut0 >= t.efFade1))
                                throw new Exception("fadeOut0 must be >= fade1 and < fadeOut1");
                        }
                        if (ef.HasValue("plateau"))
                        {
                            t.efPlat = Num(ef.GetValue("plateau"));
                            if (ef.HasValue("plateauFade0")) t.efPl0 = Num(ef.GetValue("plateauFade0"));
                            if (ef.HasValue("plateauFade1")) t.efPl1 = Num(ef.GetValue("plateauFade1"));
                            if (!(t.efPlat > 0.0) || !(t.efPl1 > t.efPl0))
                                throw new Exception("plateau must be > 0 and plateauFade1 > plateauFade0");
                        }
                        string rp = ef.GetValue("rp");
                        if (rp != null) t.efRp = Pairs(rp);
                        string rollH = ef.GetValue("rollH");
                        if (rollH != null)
                        {
                            t.efRollH = Pairs(rollH);
                            if (ef.HasValue("rollSplit")) t.efRollSplit = Num(ef.GetValue("rollSplit"));
                        }
                        // Each SECTION gives FAR's Cl grid (row) and the target grid (trow), both
                        // sized Mach by aloc; the peak-held copy is built from row here, once, and
                        // not per tick.
                        foreach (ConfigNode sec in ef.GetNodes("SECTION"))
                        {
                            t.efCl.Add(EfRows(sec, "row", t));
                            t.efClT.Add(EfRows(sec, "trow", t));
                            t.efClPl.Add(PeakHeld(t.efCl[t.efCl.Count - 1]));
                            // The part name is matched against part names with '_' turned into
                            // '.', so both forms in the config or the part match.
                            t.efPart.Add(sec.GetValue("part").Trim().Replace('_', '.'));
                        }
                        if (t.efCl.Count == 0) throw new Exception("no SECTION");
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] ELEVON_FIX not read: " + e.Message);
                        t.efMach = null;
                        t.efRp = null;
                        t.efRollH = null;
                        t.efPart.Clear();
                        t.efCl.Clear();
                        t.efClT.Clear();
                        t.efClPl.Clear();
                    }
                }

                // SUBSONIC_ELEVATOR needs at least one md pair; fade1 must exceed fade0, iyy and
                // linear be positive and tail not negative.
                ConfigNode se = node.GetNode("SUBSONIC_ELEVATOR");
                if (se != null)
                {
                    try
                    {
                        t.seMd = Pairs(se.GetValue("md"));
                        if (t.seMd == null || t.seMd.Length < 1) throw new Exception("no md");
                        if (se.HasValue("iyy")) t.seIyy = Num(se.GetValue("iyy"));
                        if (se.HasValue("fade0")) t.se0 = Num(se.GetValue("fade0"));
                        if (se.HasValue("fade1")) t.se1 = Num(se.GetValue("fade1"));
                        if (se.HasValue("linear")) t.seLin = Num(se.GetValue("linear"));
                        if (se.HasValue("tail")) t.seTail = Num(se.GetValue("tail"));
                        if (!(t.se1 > t.se0) || !(t.seIyy > 0.0) || !(t.seLin > 0.0) || t.seTail < 0.0)
                            throw new Exception("fade1 > fade0, iyy > 0, linear > 0, tail >= 0");
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] SUBSONIC_ELEVATOR not read: " + e.Message);
                        t.seMd = null;
                    }
                }

                // GROUND needs at least two (alpha, dM) pairs with rising alpha and finite values;
                // mach1 must exceed mach0 and both ramps be positive.
                ConfigNode ground = node.GetNode("GROUND");
                if (ground != null)
                {
                    try
                    {
                        t.gdM = Pairs(ground.GetValue("dM"));
                        if (t.gdM == null || t.gdM.Length < 2) throw new Exception("no dM pairs");
                        for (int i = 0; i < t.gdM.Length; i++)
                        {
                            double sum = t.gdM[i][0] + t.gdM[i][1];
                            if (double.IsNaN(sum) || double.IsInfinity(sum)) throw new Exception("dM: not a number");
                            if (i > 0 && !(t.gdM[i][0] > t.gdM[i - 1][0])) throw new Exception("dM's alphas not increasing");
                        }
                        if (ground.HasValue("mach0")) t.gdM0 = Num(ground.GetValue("mach0"));
                        if (ground.HasValue("mach1")) t.gdM1 = Num(ground.GetValue("mach1"));
                        if (ground.HasValue("ramp")) t.gdRamp = Num(ground.GetValue("ramp"));
                        if (ground.HasValue("noseRamp")) t.gdNose = Num(ground.GetValue("noseRamp"));
                        if (!(t.gdM1 > t.gdM0) || !(t.gdRamp > 0.0) || !(t.gdNose > 0.0))
                            throw new Exception("mach1 > mach0, ramp > 0, noseRamp > 0");
                    }
                    catch (Exception e)
                    {
                        Debug.Log("[SockFarTrim] GROUND not read: " + e.Message);
                        t.gdM = null;
                    }
                }

                // Published only now, after every block is read, so FixedUpdate never sees a
                // partial table.
                tab = t;
                string dragInfo = t.dfMach == null
                    ? ", no drag fix"
                    : ", drag fix " + t.dfMach.Length + " Mach knots"
                        + (t.dfKq == null ? ", no q axis" : " + q axis " + t.dfKq.Length + " knots above Mach " + t.dfQm0.ToString(CultureInfo.InvariantCulture));
                string liftInfo = t.lfMach == null
                    ? ", no lift fix"
                    : ", lift fix " + t.lfMach.Length + " Mach knots"
                        + (t.lfKq == null ? ", no q axis" : " + q axis " + t.lfKq.Length + " knots above Mach " + t.lfQm0.ToString(CultureInfo.InvariantCulture));
                string prInfo = t.prMach == null
                    ? ", no dense-air drag"
                    : ", dense-air drag " + t.prKpr.Length + " rho V knots below Mach " + t.prM1.ToString(CultureInfo.InvariantCulture);
                string efInfo = t.efMach == null
                    ? ", no elevon fix"
                    : ", elevon fix v2 " + t.efCl.Count + " parts x " + t.efMach.Length + " Mach x " + t.efAloc.Length + " AoA"
                        + (t.efRp != null ? ", pitch scale " + t.efRp.Length + " knots" : "")
                        + (t.efPlat > 0.0 ? ", subsonic plateau " + t.efPlat.ToString(CultureInfo.InvariantCulture) + " deg" : "");
                string seInfo = t.seMd != null
                    ? ", subsonic elevator below Mach " + t.se1.ToString(CultureInfo.InvariantCulture)
                    : ", no subsonic elevator";
                string gdInfo = t.gdM == null
                    ? ", no ground pitch"
                    : ", ground pitch " + t.gdM.Length + " alpha knots below Mach " + t.gdM1.ToString(CultureInfo.InvariantCulture);
                Debug.Log("[SockFarTrim] tables " + t.mach.Length + " x " + t.alpha.Length + " x " + t.hOff.Length + " levels"
                    + (t.haveRef ? " refPoint " + t.refLocal : " no refPoint (the CoM)")
                    + ", brake drag " + t.sbHinge.Count + " hinges"
                    + dragInfo + liftInfo + prInfo + efInfo + seInfo + gdInfo);
            }
            catch (Exception e)
            {
                Debug.Log("[SockFarTrim] tables not read: " + e.Message);
                tab = null;
            }
        }

        /// <summary>
        /// Parses "x y; x y" into pairs, splitting each item on spaces with empty entries dropped.
        /// An item with fewer than two numbers throws, which the caller's catch logs; a null string
        /// gives null, which callers test.
        /// </summary>
        private static double[][] Pairs(string s)
        {
            if (s == null) return null;
            List<double[]> list = new List<double[]>();
            foreach (string item in s.Split(';'))
            {
                string[] pair = item.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                list.Add(new double[] { double.Parse(pair[0], CultureInfo.InvariantCulture), double.Parse(pair[1], CultureInfo.InvariantCulture) });
            }
            if (list.Count <= 0) return null;
            return list.ToArray();
        }

        /// <summary>
        /// Reads one ELEVON_FIX SECTION grid under the given key: one row per efMach knot, one
        /// finite value per efAloc knot.
        /// </summary>
        private static double[,] EfRows(ConfigNode sn, string key, Tables t)
        {
            string[] rows = sn.GetValues(key);
            if (rows.Length != t.efMach.Length)
                throw new Exception("SECTION " + sn.GetValue("part") + " has " + rows.Length + " " + key + " rows");
            double[,] grid = new double[t.efMach.Length, t.efAloc.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                double[] v = Nums(rows[i]);
                if (v.Length != t.efAloc.Length)
                    throw new Exception("SECTION " + key + " " + i + " has " + v.Length + " values");
                for (int j = 0; j < v.Length; j++)
                {
                    if (double.IsNaN(v[j]) || double.IsInfinity(v[j]))
                        throw new Exception("SECTION " + key + " " + i + ": not a number");
                    grid[i, j] = v[j];
                }
            }
            return grid;
        }

        /// <summary>
        /// Reads n rows of m finite values into an n by m grid, naming the key in any error.
        /// </summary>
        private static double[,] Grid(string[] rows, int n, int m, string what)
        {
            if (rows.Length != n)
                throw new Exception(rows.Length + " " + what + " rows for " + n + " Mach knots");
            double[,] grid = new double[n, m];
            for (int i = 0; i < n; i++)
            {
                double[] v = Nums(rows[i]);
                if (v.Length != m)
                    throw new Exception(what + " row " + i + " has " + v.Length + " values");
                for (int j = 0; j < m; j++)
                {
                    if (double.IsNaN(v[j]) || double.IsInfinity(v[j]))
                        throw new Exception(what + " row " + i + ": bad value");
                    grid[i, j] = v[j];
                }
            }
            return grid;
        }

        /// <summary>
        /// Finds the knot interval of x and the weight within it, clamping outside the range. With
        /// g = {0, 0.5, 1}: x = 0.7 gives i0 = 1, w = 0.4; x = -1 gives i0 = 0, w = 0; x = 2 gives
        /// i0 = 1, w = 1. g needs at least two rising knots.
        /// </summary>
        private static void Bracket(double[] g, double x, out int i0, out double w)
        {
            if (x <= g[0])
            {
                i0 = 0;
                w = 0.0;
                return;
            }
            if (x >= g[g.Length - 1])
            {
                i0 = g.Length - 2;
                w = 1.0;
                return;
            }
            int i = 0;
            while (i < g.Length - 2 && x > g[i + 1]) i++;
            i0 = i;
            w = (x - g[i]) / (g[i + 1] - g[i]);
        }

        /// <summary>
        /// Interpolates Mach row r along alpha at each of the two altitude levels around (alt -
        /// hRef[r]) and blends them. With hOff {0, 5000}, hRef[r] 10000 and alt 12000, the offset
        /// 2000 gives h = 0 and wh = 0.4.
        /// </summary>
        private static double LookRow(double[][,] T, int r, int j, double wj, double alt)
        {
            if (T.Length == 1) return T[0][r, j] * (1.0 - wj) + T[0][r, j + 1] * wj;
            int h;
            double wh;
            // Reads the static tab, so LookRow assumes the tables passed in come from tab and
            // share its levels.
            Bracket(tab.hOff, alt - tab.hRef[r], out h, out wh);
            double lo = T[h][r, j] * (1.0 - wj) + T[h][r, j + 1] * wj;
            double hi = T[h + 1][r, j] * (1.0 - wj) + T[h + 1][r, j + 1] * wj;
            return lo * (1.0 - wh) + hi * wh;
        }

        /// <summary>
        /// Bilinear in Mach and alpha; each of the two Mach rows picks its altitude level from its
        /// own hRef.
        /// </summary>
        private static double Look3(double[][,] T, int i, double wi, int j, double wj, double alt)
        {
            return LookRow(T, i, j, wj, alt) * (1.0 - wi) + LookRow(T, i + 1, j, wj, alt) * wi;
        }

        /// <summary>
        /// Plain bilinear lookup in a single grid, from the lower knots and weights that Bracket
        /// gives.
        /// </summary>
        private static double Look(double[,] a, int i, double wi, int j, double wj)
        {
            return (a[i, j] * (1.0 - wj) + a[i, j + 1] * wj) * (1.0 - wi) + (a[i + 1, j] * (1.0 - wj) + a[i + 1, j + 1] * wj) * wi;
        }

        /// <summary>
        /// Speedbrake drag area (m^2) at a hinge angle: linear between the hinge tables, rising
        /// from zero area at hinge 0 to the first table, and the last table from the largest hinge
        /// up. With hinges 10 and 20 giving 1.0 and 2.5 m^2: hinge 5 gives 0.5, hinge 15 gives
        /// 1.75, hinge 25 gives 2.5. The caller multiplies by q.
        /// </summary>
        private static double SbDrag(double hinge, double mach, double alpha)
        {
            if (tab == null || tab.sbMach == null || tab.sbHinge.Count == 0 || hinge <= 0.0) return 0.0;
            int i, j;
            double wi, wj;
            Bracket(tab.sbMach, mach, out i, out wi);
            Bracket(tab.alpha, alpha, out j, out wj);
            int n = tab.sbHinge.Count;
            if (hinge >= tab.sbHinge[n - 1]) return Look(tab.sbD[n - 1], i, wi, j, wj);
            double h0 = 0.0;
            double d0 = 0.0;
            for (int k = 0; k < n; k++)
            {
                double dk = Look(tab.sbD[k], i, wi, j, wj);
                double hk = tab.sbHinge[k];
                if (hinge <= hk) return d0 + (dk - d0) * (hinge - h0) / (hk - h0);
                h0 = hk;
                d0 = dk;
            }
            return d0;
        }

        /// <summary>
        /// Piecewise linear over (x, y) pairs with rising x, clamped at both ends. With (0.6, 1.0)
        /// and (0.9, 0.5), x = 0.75 gives 0.75, and x = 1.2 gives 0.5.
        /// </summary>
        private static double Lin(double[][] t, double x)
        {
            if (x <= t[0][0]) return t[0][1];
            for (int i = 1; i < t.Length; i++)
                if (x <= t[i][0])
                    return t[i - 1][1] + (t[i][1] - t[i - 1][1]) * (x - t[i - 1][0]) / (t[i][0] - t[i - 1][0]);
            return t[t.Length - 1][1];
        }

        /// <summary>
        /// Only in flight; both loaders are static and return at once after their first run, so
        /// extra parts with this module cost nothing here.
        /// </summary>
        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            FindFar();
            LoadTables();
        }

        /// <summary>
        /// One physics tick. The part lists are rebuilt when the part count changes, ourF and f2
        /// start from zero, and the samplers run before the fixes so that their forces count.
        /// ElevonFix comes before SubElev (efPlM), GroundTick before SubElev and GroundFix (gW),
        /// ColFix after every force of the tick, and the tick row last.
        /// </summary>
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded || vessel.packed) return;
            // Rebuilds the part lists only when the part count changes, such as after staging or
            // docking.
            if (vessel.parts.Count != partCount) Rescan();
            // Each fix adds into these during the tick, and ColFix reads them, so they must start
            // at zero here.
            ourF = Vector3d.zero;
            f2 = Vector3d.zero;
            // The speedbrake is the first rudder's flap as FAR moves it, in degrees per panel;
            // the two panels are drawn opening to either side.
            sbCur = rud0 != null && fCur != null ? Convert.ToDouble(fCur.GetValue(rud0)) : 0.0;
            // Drawing needs both rudders and FAR's movable section fields; otherwise LateUpdate
            // leaves the panels to FAR.
            visOn = visFix && rud0 != null && rud1 != null && fMov != null && fOrig != null;
            if (visOn)
            {
                int sense = RudSense();
                vis0 = sense * sbCur;
                vis1 = -sense * sbCur;
            }
            // Must come before every fix, since it sets amCg, amAx, amHave and laHave, which AmF
            // and AmM read while the fixes add their forces.
            AmTick();
            Vector3d vel = vessel.srf_velocity;
            double alpha = 0.0;
            // Angle in degrees between the velocity and this part's up, measured toward its
            // forward axis: velocity 100 along up and 10 along forward gives atan2(10, 100), about
            // 5.7. Below 1 m/s it stays 0.
            if (vel.magnitude > 1.0)
                alpha = Math.Atan2(-Vector3d.Dot(vel, (Vector3d)(-part.transform.forward)), Vector3d.Dot(vel, (Vector3d)part.transform.up)) * R2D;
            lastAlpha = (float)alpha;
            lastMach = (float)vessel.mach;
            // Dynamic pressure in kPa: density 1.2 kg/m^3 at 100 m/s gives 6 kPa.
            lastQ = (float)(0.5 * vessel.atmDensity * vel.sqrMagnitude / 1000.0);
            TableForces(alpha);
            StallFix();
            ElevonFix();
            GroundTick(TimeWarp.fixedDeltaTime);
            SubElev();
            GearDrag();
            GroundFix();
            ColFix();
            StackDrag();
            TickDiag();
        }

        /// <summary>
        /// 2.: the tables' lift, drag and pitch moment by Mach, alpha and altitude (q in kPa times
        /// m^2 or m^3 gives kN or kN m), and 2.sb: the speedbrake's drag at its hinge. Both act at
        /// refPoint in this part's frame, or at vessel.CoM without one; f2 holds their force.
        /// </summary>
        private void TableForces(double alpha)
        {
            lastDL = 0f;
            lastDD = 0f;
            lastDM = 0f;
            lastSb = 0f;
            // Skipped while a stack part is attached, with forces off, or without tables.
            if (!forces || tab == null || onStack) return;
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            double rho = vessel.atmDensity;
            if (speed < 1.0 || !(rho > 0.0)) return;
            // q in kPa, so table areas in m^2 give kN and moment volumes in m^3 give kN m.
            double q = 0.5 * rho * speed * speed / 1000.0;
            Vector3d vn = vel / speed;
            Transform tr = part.transform;
            // The part's normal is minus its forward; the pitch axis is up crossed with that
            // normal.
            Vector3d nrm = (Vector3d)(-tr.forward);
            Vector3d pitchAx = Vector3d.Cross((Vector3d)tr.up, nrm).normalized;
            // Removes the normal's component along the flow, leaving a lift direction
            // perpendicular to it; if the normal lies along the flow this normalizes a zero
            // vector, which the NaN check below catches.
            Vector3d liftDir = (nrm - Vector3d.Dot(nrm, vn) * vn).normalized;
            // Table forces act at refPoint carried into world space by this part's transform, or
            // at vessel.CoM without one.
            Vector3d at = tab.haveRef ? (Vector3d)tr.TransformPoint(tab.refLocal) : (Vector3d)vessel.CoM;
            int i, j;
            double wi, wj;
            Bracket(tab.mach, vessel.mach, out i, out wi);
            Bracket(tab.alpha, alpha, out j, out wj);
            double dL = q * Look3(tab.dL, i, wi, j, wj, vessel.altitude);
            double dD = q * Look3(tab.dD, i, wi, j, wj, vessel.altitude);
            double dM = q * Look3(tab.dM, i, wi, j, wj, vessel.altitude);
            // A NaN or infinite table value or lift direction skips the table forces for this tick
            // but still lets the speedbrake drag below run.
            if (!double.IsNaN(dL + dD + dM) && !double.IsInfinity(dL + dD + dM) && !double.IsNaN(liftDir.sqrMagnitude))
            {
                Vector3d force = liftDir * dL - vn * dD;
                part.AddForceAtPosition(force, at);
                part.AddTorque(pitchAx * dM);
                AmF(AM_T2, force, at);
                AmT(AM_T2, pitchAx * dM);
                // f2 keeps only the forces applied here, which ColFix adds to the other
                // aerodynamic forces for its torque.
                f2 += force;
                lastDL = (float)(dL * 1000.0);
                lastDD = (float)(dD * 1000.0);
                lastDM = (float)(dM * 1000.0);
            }
            // The speedbrake drag uses rud0's current angle; a zero, NaN or infinite result adds
            // nothing.
            if (!brakeFix) return;
            double sb = q * SbDrag(sbCur, vessel.mach, alpha);
            if (sb == 0.0 || double.IsNaN(sb) || double.IsInfinity(sb)) return;
            part.AddForceAtPosition(-vn * sb, at);
            AmF(AM_SB, -vn * sb, at);
            f2 += -vn * sb;
            lastSb = (float)(sb * 1000.0);
        }

        /// <summary>
        /// Clears and refills every part list from vessel.parts and records the count that triggers
        /// the next rescan.
        /// </summary>
        private void Rescan()
        {
            partCount = vessel.parts.Count;
            surfs.Clear();
            rud0 = rud1 = null;
            onStack = false;
            elevs.Clear();
            elevK.Clear();
            wings.Clear();
            aeros.Clear();
            gears.Clear();
            amW.Clear();
            amWg.Clear();
            mains.Clear();
            noses.Clear();
            foreach (Part p in vessel.parts)
            {
                string name = p.partInfo != null ? p.partInfo.name : p.name;
                // A part whose name contains either string sets onStack, and most fixes then
                // return without adding anything.
                if (name.Contains("ET.STS") || name.Contains("RSRM")) onStack = true;
                for (int i = 0; i < p.Modules.Count; i++)
                {
                    PartModule m = p.Modules[i];
                    // A module is sorted into at most one of these groups, checked in this order:
                    // gear deployment, chute, wheel, FAR body aero.
                    if (m.moduleName == "ModuleWheelDeployment")
                    {
                        gears.Add(m);
                        GearShield(m);
                    }
                    else if (m.moduleName == "RealChuteFAR")
                    {
                        ChuteShield(m);
                    }
                    else if (m is ModuleWheelBase)
                    {
                        string lower = name.ToLowerInvariant();
                        if (lower.Contains("maingear")) mains.Add((ModuleWheelBase)m);
                        else if (lower.Contains("nosegear")) noses.Add((ModuleWheelBase)m);
                    }
                    else if (aeroType != null && aeroType.IsInstanceOfType(m))
                    {
                        aeros.Add(m);
                    }
                }
                // Wings, elevons and rudders need FAR's surface type; without it only the gear,
                // chute, wheel and body lists are filled.
                if (surfType == null) continue;
                string lowerName = name.ToLowerInvariant();
                for (int i = 0; i < p.Modules.Count; i++)
                {
                    PartModule m = p.Modules[i];
                    if (wingType != null && wingType.IsInstanceOfType(m))
                    {
                        if (!lowerName.Contains("rudder")) wings.Add(m);
                        amW.Add(m);
                        // Groups by part name in this order: elevon, then bodyflap, then rudder,
                        // otherwise wing; rudders join amW for the moment sums but not wings, so
                        // the stall fix and ColFix leave them out.
                        amWg.Add(lowerName.Contains("elevon") ? AM_ELEV : lowerName.Contains("bodyflap") ? AM_FLAP : lowerName.Contains("rudder") ? AM_FIN : AM_WING);
                    }
                    if (!surfType.IsInstanceOfType(m)) continue;
                    // Spoilers are left out of every surface list.
                    if (fSpoiler != null && (bool)fSpoiler.GetValue(m)) continue;
                    surfs.Add(m);
                    // An elevon is a surface whose dotted part name contains a SECTION's part
                    // name; the first SECTION that matches is used, so their order matters when
                    // names overlap.
                    if (tab != null && tab.efMach != null)
                    {
                        string dotted = name.Replace('_', '.');
                        for (int k = 0; k < tab.efPart.Count; k++)
                        {
                            if (dotted.Contains(tab.efPart[k]))
                            {
                                elevs.Add(m);
                                elevK.Add(k);
                                break;
                            }
                        }
                    }
                    // Only the first two rudders are kept; any further ones are ignored.
                    if (lowerName.Contains("rudder"))
                    {
                        if (rud0 == null) rud0 = m;
                        else if (rud1 == null) rud1 = m;
                    }
                }
            }
            // Pairs each elevon wing model with the plain wing model whose part position is
            // nearest by squared distance; on a tie the first found is kept, and an elevon with no
            // wing model gets no entry.
            elevWing.Clear();
            for (int i = 0; i < amW.Count; i++)
            {
                if (amWg[i] != AM_ELEV) continue;
                PartModule nearest = null;
                double best = double.MaxValue;
                for (int j = 0; j < amW.Count; j++)
                {
                    if (amWg[j] != AM_WING) continue;
                    double d2 = (amW[j].part.transform.position - amW[i].part.transform.position).sqrMagnitude;
                    if (d2 < best)
                    {
                        best = d2;
                        nearest = amW[j];
                    }
                }
                if (nearest != null) elevWing[amW[i]] = nearest;
            }
            if (tab != null && tab.efMach != null)
                Debug.Log("[SockFarTrim] elevon fix: " + elevs.Count + " elevons");
            Debug.Log("[SockFarTrim] stall fix: " + wings.Count + " wing models, " + elevWing.Count + " elevons with their wing");
            if (tab != null && tab.gdM != null)
                Debug.Log("[SockFarTrim] ground pitch: " + mains.Count + " main gear legs, " + noses.Count + " nose gear");
        }

        /// <summary>
        /// Adds back part of the lift FAR takes away for stall on each unshielded wing model, and
        /// moves FAR's force by a shift that grows with the stall removed. The share of stall kept
        /// comes from STALL_SWEPT, or for elevons under the plateau from the wing beside them.
        /// </summary>
        private void StallFix()
        {
            sfN = 0;
            lastSF = 0f;
            lastSS = 0f;
            if (!stallFix || onStack || wings.Count == 0 || mStall == null || fWCl == null || fWS == null || fWMac == null || fWAc == null || fWLift == null || fWPip == null)
                return;
            double rho = vessel.atmDensity;
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            if (!(rho > 0.0) || speed < 1.0) return;
            Vector3d vn = vel / speed;
            double q = 0.5 * rho * speed * speed / 1000.0;
            // The elevon rule applies only while the elevon fix is on with a subsonic plateau
            // configured.
            bool plateau = elevonFix && tab != null && tab.efMach != null && tab.efPlat > 0.0;
            double sweptStall = 0.0;
            // sweptStall is the stall fraction every wing keeps, looked up at the current Mach and
            // alpha and clamped to 0..1; without STALL_SWEPT it is 0, and all of FAR's stall is
            // taken back.
            if (tab != null && tab.ssMach != null)
            {
                Vector3d up = (Vector3d)part.transform.up;
                Vector3d nrm = (Vector3d)(-part.transform.forward);
                double alpha = Math.Atan2(-Vector3d.Dot(vn, nrm), Vector3d.Dot(vn, up)) * R2D;
                int i, j;
                double wi, wj;
                Bracket(tab.ssMach, vessel.mach, out i, out wi);
                Bracket(tab.ssAlpha, alpha, out j, out wj);
                sweptStall = Look(tab.ssS, i, wi, j, wj);
                if (!(sweptStall > 0.0)) sweptStall = 0.0;
                if (sweptStall > 1.0) sweptStall = 1.0;
            }
            double total = 0.0;
            double most = 0.0;
            string mostName = "";
            foreach (PartModule w in wings)
            {
                Part p = w.part;
                if (p == null) continue;
                // Shielded wing models and those with no stall are left as FAR has them.
                if (fWShield != null && (bool)fWShield.GetValue(w)) continue;
                double stall = Convert.ToDouble(mStall.Invoke(w, null));
                if (!(stall > 0.0)) continue;
                if (stall > 1.0) stall = 1.0;
                // For an elevon the kept stall is its own stall less the part of its wing's stall
                // above sweptStall: elevon 0.6, wing 0.4, swept 0.1 gives keep = 0.6 - 0.3 = 0.3.
                double keep = sweptStall;
                if (plateau && elevs.Contains(w))
                {
                    PartModule wing;
                    double wingStall = elevWing.TryGetValue(w, out wing) && wing != null ? Convert.ToDouble(mStall.Invoke(wing, null)) : 0.0;
                    if (!(wingStall > 0.0)) wingStall = 0.0;
                    keep = stall - Math.Max(0.0, Math.Min(stall, wingStall) - sweptStall);
                }
                // Nothing to take back when the stall is no more than what is kept.
                if (stall <= keep) continue;
                double cl = (double)fWCl.GetValue(w);
                double area = (double)fWS.GetValue(w);
                double mac = (double)fWMac.GetValue(w);
                Vector3d liftDir = (Vector3d)fWLift.GetValue(w);
                Vector3d inPlane = (Vector3d)fWPip.GetValue(w);
                Vector3d ac = (Vector3d)fWAc.GetValue(w);
                if (double.IsNaN(cl) || double.IsInfinity(cl) || liftDir.sqrMagnitude < 0.5 || inPlane.sqrMagnitude < 0.5) continue;
                // Rebuilds an unstalled Cl from FAR's and scales it back down by the kept stall.
                // With cl 0.6, stall 0.5 and keep 0.2: clFull = 0.6 / (1 - 0.3845) = 0.975 and
                // clKept = 0.975 x (1 - 0.1538) = 0.825, so the force adds (0.825 - 0.6) x S x q.
                double loss = 0.769 * stall;
                double clFull = cl / (1.0 - loss);
                double clKept = clFull * (1.0 - 0.769 * keep);
                double along = Math.Abs(Vector3d.Dot(vn, inPlane));
                // The shift lies along the wing's in-plane direction and grows with MAC, |clFull|,
                // the stall removed and how much the flow runs along that direction.
                Vector3d shift = inPlane * (0.46875 * mac * Math.Abs(clFull) * (stall - keep) * along);
                Vector3d at = ac + shift;
                Vector3d force = liftDir * ((clKept - cl) * area * q);
                double cd = fWCd != null ? (double)fWCd.GetValue(w) : 0.0;
                // FAR's own lift and drag on this wing, used only so that the torque below moves
                // it by the same shift.
                Vector3d farForce = (liftDir * cl - vn * cd) * (area * q);
                if (double.IsNaN(force.sqrMagnitude) || double.IsNaN(farForce.sqrMagnitude) || double.IsNaN(at.sqrMagnitude)) continue;
                p.AddForceAtPosition(force, at);
                ourF += force;
                // The shift times FAR's force gives the moment change of moving FAR's force to the
                // shifted point.
                p.AddTorque(Vector3d.Cross(shift, farForce));
                AmF(AM_REST, LA_SF, force, at);
                AmT(AM_REST, LA_SF, Vector3d.Cross(shift, farForce));
                total += force.magnitude;
                sfN++;
                if (stall > most)
                {
                    most = stall;
                    mostName = p.partInfo != null ? p.partInfo.title : p.name;
                }
            }
            lastSF = (float)(total * 1000.0);
            lastSS = (float)most;
            // Logs at most every 2 s while any wing stalls above 0.05, and once when the stall
            // falls back below it.
            if (most > 0.05 && (!sfLogged || Time.time - sfLogT > 2.0))
            {
                sfLogged = true;
                sfLogT = Time.time;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockFarTrim] stall fix: {0} stalled, most {1} {2:F2}, lift put back {3:F1} kN (Mach {4:F2}, the sweep's stall {5:F2})",
                    sfN, mostName, most, total, vessel.mach, sweptStall));
            }
            else if (most <= 0.05 && sfLogged)
            {
                sfLogged = false;
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[SockFarTrim] stall fix: no stall (Mach {0:F2})", vessel.mach));
            }
        }

        /// <summary>
        /// Looks up a SECTION grid at |a| and gives the result a's sign, so the tables hold only
        /// positive angles and Cl is treated as odd in the angle.
        /// </summary>
        private static double EfCl(double[,] T, double mach, double a)
        {
            int i, j;
            double wi, wj;
            Bracket(tab.efMach, mach, out i, out wi);
            Bracket(tab.efAloc, Math.Abs(a), out j, out wj);
            double cl = Look(T, i, wi, j, wj);
            return a < 0.0 ? -cl : cl;
        }

        /// <summary>
        /// Weight of the elevon correction by Mach: 0 up to fade0, 1 from fade1, linear between,
        /// then fading back to 0 between fadeOut0 and fadeOut1. With fade0 0.8 and fade1 1.0, Mach
        /// 0.9 gives 0.5.
        /// </summary>
        private static double EfW(double mach)
        {
            double w = (mach - tab.efFade0) / (tab.efFade1 - tab.efFade0);
            if (!(w > 0.0)) return 0.0;
            if (w > 1.0) w = 1.0;
            if (mach > tab.efOut0) w *= Math.Max(0.0, 1.0 - (mach - tab.efOut0) / (tab.efOut1 - tab.efOut0));
            return w;
        }

        /// <summary>
        /// Corrects only the change of Cl caused by the deflection: the target table's rise from a0
        /// to al minus FAR's table's rise, times the weight. The undeflected Cl is left to FAR.
        /// </summary>
        private static double EfCorr(int k, double w, double mach, double a0, double al)
        {
            if (!(w > 0.0)) return 0.0;
            double target = EfCl(tab.efClT[k], mach, al) - EfCl(tab.efClT[k], mach, a0);
            double far = EfCl(tab.efCl[k], mach, al) - EfCl(tab.efCl[k], mach, a0);
            return w * (target - far);
        }

        /// <summary>
        /// Weight of the subsonic plateau: 1 at or below plateauFade0, 0 at or above plateauFade1,
        /// linear between, and 0 without a plateau.
        /// </summary>
        private static double PlW(double mach)
        {
            if (!(tab.efPlat > 0.0)) return 0.0;
            if (mach <= tab.efPl0) return 1.0;
            if (mach >= tab.efPl1) return 0.0;
            return 1.0 - (mach - tab.efPl0) / (tab.efPl1 - tab.efPl0);
        }

        /// <summary>
        /// The part of the peak-held Cl lying beyond the plateau angle: Cl at x minus Cl at x
        /// clamped to plus or minus the plateau, which is zero within the plateau.
        /// </summary>
        private static double PlG(int k, double mach, double x)
        {
            double held = Math.Max(-tab.efPlat, Math.Min(tab.efPlat, x));
            return EfCl(tab.efClPl[k], mach, x) - EfCl(tab.efClPl[k], mach, held);
        }

        /// <summary>
        /// Copies a grid and, in each Mach row, holds every value after the row's largest at that
        /// peak: {0, 0.3, 0.5, 0.4, 0.2} becomes {0, 0.3, 0.5, 0.5, 0.5}. On equal peaks the first
        /// is kept.
        /// </summary>
        private static double[,] PeakHeld(double[,] T)
        {
            int rows = T.GetLength(0);
            int cols = T.GetLength(1);
            double[,] held = (double[,])T.Clone();
            for (int r = 0; r < rows; r++)
            {
                int peak = 0;
                for (int c = 1; c < cols; c++)
                    if (T[r, c] > T[r, peak]) peak = c;
                for (int c = peak + 1; c < cols; c++) held[r, c] = T[r, peak];
            }
            return held;
        }

        /// <summary>
        /// Keeps an Asin argument within -1..1, since rounding in a dot product of unit vectors can
        /// reach slightly past 1 and Asin would then return NaN.
        /// </summary>
        private static double Clamp1(double x)
        {
            if (x < -1.0) return -1.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        /// <summary>
        /// Adds to each elevon the lift change between its table's target and FAR's for the current
        /// deflection, weighted by Mach, plus the subsonic plateau term. With a pitch scale below 1
        /// it also removes that share of the elevons' deflection pitch moment as a torque on this
        /// part.
        /// </summary>
        private void ElevonFix()
        {
            efN = 0;
            lastEF = 0f;
            lastEP = 0f;
            lastER = 0f;
            efPlM = 0.0;
            if (!elevonFix || tab == null || tab.efMach == null || onStack || elevs.Count == 0) return;
            if (fOff == null || fArea == null || mCentroid == null) return;
            double rho = vessel.atmDensity;
            double mach = vessel.mach;
            if (!(rho > 0.0) || !(mach > 0.0)) return;
            double w = EfW(mach);
            double wp = PlW(mach);
            // Returns when both the correction and the plateau are weighted out.
            if (!(w > 0.0) && !(wp > 0.0)) return;
            // rp is the share of the elevons' pitch moment kept; a negative table value is treated
            // as 0, and without the pitch scale it is 1, so no torque is added.
            double rp = pitchScale && tab.efRp != null ? Lin(tab.efRp, mach) : 1.0;
            if (!(rp > 0.0)) rp = 0.0;
            // At or above rollSplit with rollH configured, the split path takes over and this path
            // adds nothing.
            if (tab.efRollH != null && mach >= tab.efRollSplit)
            {
                ElevonFixSplit(w, wp, rp, mach, rho);
                return;
            }
            Vector3d com = AeroCoM();
            Vector3d pitchAx = (Vector3d)Vector3.Cross(part.transform.up, -part.transform.forward).normalized;
            double pitchSum = 0.0;
            double total = 0.0;
            for (int n = 0; n < elevs.Count; n++)
            {
                PartModule m = elevs[n];
                Part p = m.part;
                if (p == null) continue;
                if (fShield != null && (bool)fShield.GetValue(m)) continue;
                Transform pt = fPt != null ? fPt.GetValue(m) as Transform : null;
                if (pt == null) pt = p.partTransform;
                Vector3d centroid = (Vector3d)(Vector3)mCentroid.Invoke(m, null);
                Vector3d vel = vessel.srf_velocity;
                double speed = vel.magnitude;
                if (speed < 1.0) continue;
                Vector3d vn = vel / speed;
                Vector3d fwd = (Vector3d)pt.forward;
                // The undeflected local angle in degrees: the angle between the flow and the
                // surface plane, from its forward axis.
                double a0 = Math.Asin(Clamp1(Vector3d.Dot(fwd, vn))) * R2D;
                double frac = fFrac != null ? Convert.ToDouble(fFrac.GetValue(m)) : 1.0;
                // FAR's offset deflection times the control surface fraction, in radians.
                double off = (double)fOff.GetValue(m) * frac / R2D;
                // Turns the surface's local z axis by the deflection toward its y axis, so al
                // below is the deflected angle measured the same way as a0.
                Vector3d defl = (Vector3d)pt.TransformDirection(new Vector3(0f, (float)Math.Sin(off), (float)Math.Cos(off)));
                double al = Math.Asin(Clamp1(Vector3d.Dot(defl, vn))) * R2D;
                int k = elevK[n];
                // The correction is a Cl change; qs below turns it into kN per unit Cl.
                double corr = EfCorr(k, w, mach, a0, al);
                double plat = wp > 0.0 ? wp * (PlG(k, mach, al) - PlG(k, mach, a0)) : 0.0;
                corr += plat;
                if (double.IsNaN(corr) || double.IsInfinity(corr)) continue;
                double qs = 0.5 * rho * speed * speed / 1000.0 * (double)fArea.GetValue(m);
                // Span is perpendicular to the surface forward and to the flow in its plane; lift
                // is span crossed with velocity, so it stays perpendicular to the flow.
                Vector3d span = Vector3d.Cross(fwd, Vector3d.Exclude(fwd, vel).normalized).normalized;
                Vector3d liftDir = Vector3d.Cross(span, vel).normalized;
                // efPlM records only the plateau term's moment about AeroCoM, so SubElev can leave
                // it out of what it credits.
                if (plat != 0.0 && !double.IsNaN(plat))
                    efPlM += Vector3d.Dot(Vector3d.Cross(centroid - com, liftDir * (plat * qs)), pitchAx);
                if (corr != 0.0)
                {
                    Vector3d force = liftDir * (corr * qs);
                    p.AddForceAtPosition(force, centroid);
                    AmF(AM_EF, force, centroid);
                    ourF += force;
                    total += force.magnitude;
                    efN++;
                }
                // Sums the full deflection pitch moment (FAR's Cl rise plus the correction) about
                // AeroCoM, so the torque below can remove the share 1 - rp of it.
                if (rp < 1.0)
                {
                    double cl = EfCl(tab.efCl[k], mach, al) - EfCl(tab.efCl[k], mach, a0) + corr;
                    pitchSum += Vector3d.Dot(Vector3d.Cross(centroid - com, liftDir * (cl * qs)), pitchAx);
                }
            }
            // With rp 0.8 and a summed moment of 100 kN m the torque is -20 kN m, leaving 80.
            if (rp < 1.0 && pitchSum != 0.0 && !double.IsNaN(pitchSum) && !double.IsInfinity(pitchSum))
            {
                part.AddTorque(pitchAx * (-(1.0 - rp) * pitchSum));
                AmT(AM_EF, pitchAx * (-(1.0 - rp) * pitchSum));
                lastEP = (float)(-(1.0 - rp) * pitchSum * 1000.0);
            }
            lastEF = (float)(total * 1000.0);
        }

        /// <summary>
        /// For Mach at or above rollSplit: every elevon of a SECTION is evaluated at the SECTION's
        /// mean undeflected angle, each gets the SECTION's mean correction as a force, and only the
        /// roll part of the left and right differences is added, scaled by rollH, as a torque on
        /// this part.
        /// </summary>
        private void ElevonFixSplit(double w, double wp, double rp, double mach, double rho)
        {
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            if (speed < 1.0) return;
            Vector3d vn = vel / speed;
            Vector3d com = AeroCoM();
            Vector3d pitchAx = (Vector3d)Vector3.Cross(part.transform.up, -part.transform.forward).normalized;
            Vector3d rollAx = ((Vector3d)part.transform.up).normalized;
            int count = elevs.Count;
            // Scratch arrays are resized only when the elevon count changes; esOk marks the
            // entries filled this tick.
            if (esK == null || esK.Length != count)
            {
                esK = new int[count];
                esOk = new bool[count];
                esA0 = new double[count];
                esD = new double[count];
                esQS = new double[count];
                esCc = new double[count];
                esLd = new Vector3d[count];
                esC = new Vector3d[count];
            }
            esSum.Clear();
            esN.Clear();
            for (int n = 0; n < count; n++)
            {
                esOk[n] = false;
                PartModule m = elevs[n];
                Part p = m.part;
                if (p == null) continue;
                if (fShield != null && (bool)fShield.GetValue(m)) continue;
                Transform pt = fPt != null ? fPt.GetValue(m) as Transform : null;
                if (pt == null) pt = p.partTransform;
                Vector3d fwd = (Vector3d)pt.forward;
                double a0 = Math.Asin(Clamp1(Vector3d.Dot(fwd, vn))) * R2D;
                double frac = fFrac != null ? Convert.ToDouble(fFrac.GetValue(m)) : 1.0;
                double off = (double)fOff.GetValue(m) * frac / R2D;
                Vector3d defl = (Vector3d)pt.TransformDirection(new Vector3(0f, (float)Math.Sin(off), (float)Math.Cos(off)));
                double al = Math.Asin(Clamp1(Vector3d.Dot(defl, vn))) * R2D;
                if (double.IsNaN(a0) || double.IsNaN(al)) continue;
                int k = elevK[n];
                esK[n] = k;
                esA0[n] = a0;
                esD[n] = al - a0;
                esQS[n] = 0.5 * rho * speed * speed / 1000.0 * (double)fArea.GetValue(m);
                Vector3d span = Vector3d.Cross(fwd, Vector3d.Exclude(fwd, vel).normalized).normalized;
                esLd[n] = Vector3d.Cross(span, vel).normalized;
                esC[n] = (Vector3d)(Vector3)mCentroid.Invoke(m, null);
                esOk[n] = true;
                double sum;
                esSum.TryGetValue(k, out sum);
                // Sums each SECTION's undeflected angles, which the loop below turns into means.
                esSum[k] = sum + a0;
                int num;
                esN.TryGetValue(k, out num);
                esN[k] = num + 1;
            }
            // Copies the keys first, since assigning into esSum while enumerating its keys would
            // throw.
            foreach (int k in new List<int>(esN.Keys))
                esSum[k] = esSum[k] / esN[k];

            Dictionary<int, double> corrSum = new Dictionary<int, double>();
            Dictionary<int, int> corrN = new Dictionary<int, int>();
            for (int n = 0; n < count; n++)
            {
                if (!esOk[n]) continue;
                int k = esK[n];
                // Each elevon keeps its own deflection (esD) but starts from its SECTION's mean
                // angle, so left and right differ only by deflection.
                double a0 = esSum[k];
                double al = a0 + esD[n];
                double corr = EfCorr(k, w, mach, a0, al);
                if (wp > 0.0) corr += wp * (PlG(k, mach, al) - PlG(k, mach, a0));
                if (double.IsNaN(corr) || double.IsInfinity(corr))
                {
                    esOk[n] = false;
                    continue;
                }
                esCc[n] = corr;
                double sum;
                corrSum.TryGetValue(k, out sum);
                corrSum[k] = sum + corr;
                int num;
                corrN.TryGetValue(k, out num);
                corrN[k] = num + 1;
            }

            double pitchSum = 0.0;
            double total = 0.0;
            Vector3d split = Vector3d.zero;
            for (int n = 0; n < count; n++)
            {
                if (!esOk[n]) continue;
                int k = esK[n];
                // With two elevons of one SECTION at corrections 0.10 and 0.04, each gets the mean
                // 0.07 as a force, and +0.03 and -0.03 go into split.
                double mean = corrSum[k] / corrN[k];
                Vector3d centroid = esC[n];
                Vector3d liftDir = esLd[n];
                double qs = esQS[n];
                if (mean != 0.0)
                {
                    Vector3d force = liftDir * (mean * qs);
                    elevs[n].part.AddForceAtPosition(force, centroid);
                    AmF(AM_EF, force, centroid);
                    ourF += force;
                    total += force.magnitude;
                    efN++;
                }
                // The moments of the differences from the mean are summed but not applied as
                // forces; only their roll component is used below.
                split += Vector3d.Cross(centroid - com, liftDir * ((esCc[n] - mean) * qs));
                if (rp < 1.0)
                {
                    double a0 = esSum[k];
                    double al = a0 + esD[n];
                    double cl = EfCl(tab.efCl[k], mach, al) - EfCl(tab.efCl[k], mach, a0) + mean;
                    pitchSum += Vector3d.Dot(Vector3d.Cross(centroid - com, liftDir * (cl * qs)), pitchAx);
                }
            }
            // rollH scales the roll torque by Mach; the yaw component is only logged.
            double h = Lin(tab.efRollH, mach);
            double roll = h * Vector3d.Dot(split, rollAx);
            if (roll != 0.0 && !double.IsNaN(roll) && !double.IsInfinity(roll))
            {
                part.AddTorque(rollAx * roll);
                AmT(AM_EF, rollAx * roll);
                lastER = (float)(roll * 1000.0);
            }
            if (rp < 1.0 && pitchSum != 0.0 && !double.IsNaN(pitchSum) && !double.IsInfinity(pitchSum))
            {
                part.AddTorque(pitchAx * (-(1.0 - rp) * pitchSum));
                AmT(AM_EF, pitchAx * (-(1.0 - rp) * pitchSum));
                lastEP = (float)(-(1.0 - rp) * pitchSum * 1000.0);
            }
            lastEF = (float)(total * 1000.0);
            // Logs once per second at most, whatever the roll result.
            if (Time.time - erLogT > 1.0)
            {
                erLogT = Time.time;
                Vector3d yawAx = Vector3d.Cross(rollAx, pitchAx).normalized;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockFarTrim] elevon fix roll: Mach {0:F2} q {1:F1} kPa h {2:F3}: force {3:F1} kN (pitch), left/right roll {4:F1} -> torque {5:F1} kN m, yaw left out {6:F1} kN m",
                    mach, 0.5 * rho * speed * speed / 1000.0, h, total, Vector3d.Dot(split, rollAx), roll, Vector3d.Dot(split, yawAx)));
            }
        }

        /// <summary>
        /// Degrees pass unchanged up to seLin and grow at seTail beyond it: with 30 and 0.6, -40
        /// gives -(30 + 10 x 0.6) = -36.
        /// </summary>
        private static double SePhi(double x)
        {
            double a = Math.Abs(x);
            double phi = a <= tab.seLin ? a : tab.seLin + (a - tab.seLin) * tab.seTail;
            return x < 0.0 ? -phi : phi;
        }

        /// <summary>
        /// Below fade1 Mach, replaces the elevons' pitch moment by a target: the linear undeflected
        /// moment minus md x q times the area-weighted, SePhi-shaped deflection, then adds the
        /// difference between that target and what it credits to FAR as a torque on this part. The
        /// torque is limited and capped in set cases.
        /// </summary>
        private void SubElev()
        {
            lastSE = 0f;
            lastSEr = 0f;
            if (!subElev || tab == null || tab.seMd == null || onStack || elevs.Count == 0) return;
            if (fWSlope == null || fWCl == null || fWS == null || fWAc == null || fWLift == null || fOff == null || mCentroid == null) return;
            double rho = vessel.atmDensity;
            double mach = vessel.mach;
            if (!(rho > 0.0) || !(mach > 0.0) || mach >= tab.se1) return;
            // Full weight up to fade0 Mach, none at fade1: with 0.85 and 0.9, Mach 0.875 gives
            // 0.5.
            double weight = mach <= tab.se0 ? 1.0 : (tab.se1 - mach) / (tab.se1 - tab.se0);
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            if (speed < 1.0) return;
            Vector3d vn = vel / speed;
            double q = 0.5 * rho * speed * speed / 1000.0;
            Vector3d com = AeroCoM();
            Vector3d pitchAx = (Vector3d)Vector3.Cross(part.transform.up, -part.transform.forward).normalized;
            // The md table value is per degree; dividing by R2D and scaling by iyy / 1000 gives
            // the factor that md x q x degrees turns into kN m below.
            double md = Lin(tab.seMd, mach) / R2D * tab.seIyy / 1000.0;
            double farM = 0.0;
            double undeflected = 0.0;
            double deflSum = 0.0;
            double areaSum = 0.0;
            double credited = 0.0;
            double rate = 0.0;
            Vector3d cg = (Vector3d)vessel.CoM;
            for (int n = 0; n < elevs.Count; n++)
            {
                PartModule m = elevs[n];
                Part p = m.part;
                if (p == null) continue;
                if (fWShield != null && (bool)fWShield.GetValue(m)) continue;
                double cl = (double)fWCl.GetValue(m);
                double area = (double)fWS.GetValue(m);
                double slope = (double)fWSlope.GetValue(m);
                Vector3d liftDir = (Vector3d)fWLift.GetValue(m);
                Vector3d ac = (Vector3d)fWAc.GetValue(m);
                if (double.IsNaN(cl) || double.IsNaN(slope) || !(area > 0.0) || liftDir.sqrMagnitude < 0.5 || double.IsNaN(ac.sqrMagnitude)) continue;
                Transform pt = fPt != null ? fPt.GetValue(m) as Transform : null;
                if (pt == null) pt = p.partTransform;
                Vector3d centroid = (Vector3d)(Vector3)mCentroid.Invoke(m, null);
                // FreshAc may move FAR's aerodynamic centre by one tick of the part's motion
                // before the moment is taken about it.
                ac = FreshAc(p, ac, centroid);
                Vector3d fwd = (Vector3d)pt.forward;
                Vector3d ownVn = vn;
                // The surface's own flow direction includes its velocity from the vessel's
                // rotation about the centre of mass, so pitching changes its angle.
                if (seOwnVel && p.Rigidbody != null)
                {
                    Vector3d local = vel + Vector3d.Cross((Vector3d)p.Rigidbody.angularVelocity, centroid - cg);
                    double localSpeed = local.magnitude;
                    if (localSpeed > 1.0) ownVn = local / localSpeed;
                }
                double aBody = Math.Asin(Clamp1(Vector3d.Dot(fwd, vn)));
                double aOwn = Math.Asin(Clamp1(Vector3d.Dot(fwd, ownVn)));
                double frac = fFrac != null ? Convert.ToDouble(fFrac.GetValue(m)) : 1.0;
                double off = (double)fOff.GetValue(m) * frac / R2D;
                Vector3d defl = (Vector3d)pt.TransformDirection(new Vector3(0f, (float)Math.Sin(off), (float)Math.Cos(off)));
                double aDefl = Math.Asin(Clamp1(Vector3d.Dot(defl, ownVn)));
                // mFar is FAR's moment from its Cl at its aerodynamic centre; mLin is a
                // linear-slope moment at the centroid at the undeflected own angle.
                double mFar = Vector3d.Dot(Vector3d.Cross(ac - com, liftDir * (cl * area * q)), pitchAx);
                double mLin = Vector3d.Dot(Vector3d.Cross(centroid - com, liftDir * (slope * Math.Sin(aOwn) * Math.Cos(aOwn) * area * q)), pitchAx);
                farM += mFar;
                undeflected += mLin;
                // The difference between the own-velocity and body-velocity linear moments is the
                // rotation's share, summed only for lastSEr and the log.
                rate += mLin - Vector3d.Dot(Vector3d.Cross(centroid - com, liftDir * (slope * Math.Sin(aBody) * Math.Cos(aBody) * area * q)), pitchAx);
                double credit = 1.0;
                // Only when the deflection increases the angle is FAR's moment credited in part;
                // otherwise it is credited in full.
                if (tedFill && aDefl > aOwn)
                {
                    double deg = aDefl * R2D;
                    credit = deg <= tedA0 ? 1.0 : deg >= tedA1 ? tedCredit : 1.0 + (tedCredit - 1.0) * (deg - tedA0) / (tedA1 - tedA0);
                }
                // Credits the linear moment plus the chosen share of FAR's difference from it.
                credited += mLin + credit * (mFar - mLin);
                // Area-weighted sum of shaped deflections, so deflSum / areaSum is the mean
                // deflection in degrees.
                deflSum += area * (SePhi(aDefl * R2D) - SePhi(aOwn * R2D));
                areaSum += area;
            }
            if (!(areaSum > 0.0)) return;
            // Without any unshielded elevon with valid fields areaSum stays 0 and no torque is
            // added.
            double target = undeflected - md * q * deflSum / areaSum;
            bool ted = tedFill && deflSum > 0.0;
            // efPlM is subtracted with the credited moment unless the elevons are trailing edge
            // down with tedFill on.
            double torque = weight * (target - (credited + (ted ? 0.0 : efPlM)));
            if (double.IsNaN(torque) || double.IsInfinity(torque)) return;
            // Clipped to the chosen degree limit times md x q; each clip is counted in seClip.
            double max = md * q * (ted ? seMaxTed : seMaxDeg);
            if (Math.Abs(torque) > max)
            {
                torque = Math.Sign(torque) * max;
                seClip++;
            }
            // With seCap on, a positive torque while the deflection is positive is zeroed.
            bool capped = seCap && deflSum > 0.0 && torque > 0.0;
            // On the ground (gW above 0.5) with GROUND tables, a negative torque while the
            // deflection is negative is zeroed too.
            if (groundFix && tab.gdM != null && gW > 0.5 && deflSum < 0.0 && torque < 0.0) capped = true;
            if (capped) torque = 0.0;
            part.AddTorque(pitchAx * torque);
            AmT(AM_REST, pitchAx * torque);
            lastSE = (float)(torque * 1000.0);
            lastSEr = (float)(weight * rate * 1000.0);
            if (Time.time - seLogT > 2.0)
            {
                seLogT = Time.time;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockFarTrim] subsonic elevator: Mach {0:F2} q {1:F1} kPa elevator {2:F1} deg: FAR {3:F1}, plateau {4:F1}, target {5:F1} (undeflected {6:F1}) -> torque {7:F1} kN m (weight {8:F2}){9}; credited {10:F1}; rate {11:F2} kN m",
                    mach, q, deflSum / areaSum, farM, efPlM, target, undeflected, torque, weight,
                    capped ? " CAPPED" : "", credited + (ted ? 0.0 : efPlM), lastSEr / 1000f));
            }
            // Below Mach 0.6 the per-surface diagnostic line is also written, at most once a
            // second.
            if (mach < 0.6) SurfDiag(com, pitchAx, vn, q, farM, efPlM, target, torque, capped);
        }

        /// <summary>
        /// Logs each wing model's Cl, stall and pitch moment about the given point, and their sum
        /// beside SubElev's terms; throttled to once a second.
        /// </summary>
        private void SurfDiag(Vector3d com, Vector3d pitchAx, Vector3d vn, double q, double mFar, double efPl, double mT, double tq, bool capped)
        {
            if (Time.time - sdLogT < 1.0) return;
            sdLogT = Time.time;
            StringBuilder sb = new StringBuilder();
            double sum = 0.0;
            foreach (PartModule w in wings)
            {
                Part p = w.part;
                if (p == null) continue;
                double cl = (double)fWCl.GetValue(w);
                double area = (double)fWS.GetValue(w);
                double cd = fWCd != null ? (double)fWCd.GetValue(w) : 0.0;
                Vector3d liftDir = (Vector3d)fWLift.GetValue(w);
                Vector3d ac = (Vector3d)fWAc.GetValue(w);
                double stall = mStall != null ? Convert.ToDouble(mStall.Invoke(w, null)) : 0.0;
                double moment = Vector3d.Dot(Vector3d.Cross(ac - com, (liftDir * cl - vn * cd) * (area * q)), pitchAx);
                if (double.IsNaN(moment) || double.IsInfinity(moment)) continue;
                sum += moment;
                string title = p.partInfo != null ? p.partInfo.title : p.name;
                sb.Append(string.Format(CultureInfo.InvariantCulture, " | {0}: Cl {1:F3} stall {2:F2} M {3:F1}", title.Replace("OV-100 ", ""), cl, stall, moment));
            }
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[SockFarTrim] surfaces: Mach {0:F3} q {1:F2} kPa alpha {2:F2} agl {3:F0} m: wing models {4:F1} kN m (elevons FAR {5:F1}, plateau {6:F1}, target {7:F1}, sub elev {8:F1}{9}){10}",
                vessel.mach, q, lastAlpha, vessel.heightFromTerrain, sum, mFar, efPl, mT, tq, capped ? " CAPPED" : "", sb));
        }

        /// <summary>
        /// Moves the aerodynamic centre by one fixed tick of the part's velocity, and keeps the
        /// moved point only when it lies nearer the surface centroid; a point already near the
        /// centroid is left as given.
        /// </summary>
        private Vector3d FreshAc(Part p, Vector3d ac, Vector3d c)
        {
            if (p == null || p.Rigidbody == null) return ac;
            Vector3d moved = ac + (Vector3d)p.Rigidbody.velocity * (double)TimeWarp.fixedDeltaTime;
            if ((moved - c).sqrMagnitude < (ac - c).sqrMagnitude)
            {
                acFixN++;
                return moved;
            }
            return ac;
        }

        /// <summary>
        /// Gear position from a field named position when the module has one, else 1 when its
        /// stateString contains "Deployed" and 0 when not. NaN when neither is found or reading
        /// throws; callers skip NaN.
        /// </summary>
        private double GearPos(PartModule m)
        {
            try
            {
                FieldInfo pos = m.GetType().GetField("position", Bind);
                if (pos != null) return Convert.ToDouble(pos.GetValue(m), CultureInfo.InvariantCulture);
                object state = m.Fields.GetValue("stateString");
                if (state != null) return state.ToString().IndexOf("Deployed", StringComparison.OrdinalIgnoreCase) < 0 ? 0 : 1;
            }
            catch (Exception)
            {
            }
            return double.NaN;
        }

        /// <summary>
        /// Adds a force along the flow at each deployed gear module (gearDragS split over all
        /// modules), and a lift at the table point that grows with alpha above gearLiftA0 and with
        /// the mean deployed fraction.
        /// </summary>
        private void GearDrag()
        {
            lastGD = 0f;
            lastGL = 0f;
            if (!gearDragFix && !gearLiftFix || onStack || gears.Count == 0) return;
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            double rho = vessel.atmDensity;
            if (speed < 1.0 || !(rho > 0.0)) return;
            double q = 0.5 * rho * speed * speed / 1000.0;
            Vector3d vn = vel / speed;
            double drag = 0.0;
            double down = 0.0;
            foreach (PartModule g in gears)
            {
                double pos = GearPos(g);
                if (double.IsNaN(pos)) continue;
                down += Math.Max(0.0, Math.Min(1.0, pos));
                // With gearDragS 0.6, q 10 kPa and two fully deployed modules, each gets 0.6 x 10
                // x 1 / 2 = 3 kN, 6 kN in all.
                if (pos > 0.0 && g.part != null && g.part.Rigidbody != null && gearDragFix && gearDragS != 0.0)
                {
                    double d = gearDragS * q * Math.Min(1.0, pos) / gears.Count;
                    Vector3d force = vn * d;
                    g.part.AddForceAtPosition(force, (Vector3d)g.part.Rigidbody.worldCenterOfMass);
                    AmF(AM_REST, force, (Vector3d)g.part.Rigidbody.worldCenterOfMass);
                    ourF += force;
                    drag += d;
                }
            }
            lastGD = (float)drag;
            Transform tr = part.transform;
            Vector3d nrm = (Vector3d)(-tr.forward);
            double alpha = Math.Atan2(-Vector3d.Dot(vn, nrm), Vector3d.Dot(vn, (Vector3d)tr.up)) * R2D;
            // Alpha is capped at 18 degrees and nothing is added at or below gearLiftA0.
            double liftArea = gearLiftFix && down > 0.0 ? gearLiftK * Math.Max(0.0, Math.Min(18.0, alpha) - gearLiftA0) * down / gears.Count : 0.0;
            Vector3d liftDir = (nrm - Vector3d.Dot(nrm, vn) * vn).normalized;
            if (liftArea > 0.0 && !double.IsNaN(liftDir.sqrMagnitude))
            {
                Vector3d force = liftDir * (liftArea * q);
                // The same point as the table forces: refPoint if set, otherwise vessel.CoM.
                Vector3d at = tab != null && tab.haveRef ? (Vector3d)tr.TransformPoint(tab.refLocal) : (Vector3d)vessel.CoM;
                part.AddForceAtPosition(force, at);
                AmF(AM_REST, force, at);
                ourF += force;
                lastGL = (float)(liftArea * q);
            }
            if ((drag != 0.0 || lastGL > 0f) && Time.time - gdLogT > 5.0)
            {
                gdLogT = Time.time;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockFarTrim] gear drag: q {0:F2} kPa, gear {1:F2} down -> net gear drag {2} {3:F2} kN ({4:F2} m^2, gearDragS {5:F2}); lift added {6:F2} kN ({7:F2} m^2 at alpha {8:F1})",
                    q, down / gears.Count, drag >= 0.0 ? "taken back" : "ADDED", Math.Abs(drag),
                    Math.Abs(gearDragS) * down / gears.Count, gearDragS, lastGL, liftArea, alpha));
            }
        }

        /// <summary>
        /// Sets a gear module's shieldedCanDeploy to true when it is false, so shielded gear may
        /// deploy; the field is found by name on the module's own type.
        /// </summary>
        private void GearShield(PartModule m)
        {
            if (!gearShield) return;
            try
            {
                FieldInfo f = m.GetType().GetField("shieldedCanDeploy", Bind);
                if (f != null && !(bool)f.GetValue(m))
                {
                    f.SetValue(m, true);
                    Debug.Log("[SockFarTrim] gear may deploy shielded: " + m.part.name);
                }
            }
            catch (Exception e)
            {
                Debug.Log("[SockFarTrim] gear: " + e.Message);
            }
        }

        /// <summary>
        /// Sets a chute's shieldedCanDeploy to true only when the part prefab's module of the same
        /// name and type has it true, so only a per-craft false value is overridden.
        /// </summary>
        private void ChuteShield(PartModule m)
        {
            if (!chuteShield) return;
            try
            {
                FieldInfo f = m.GetType().GetField("shieldedCanDeploy", Bind);
                if (f == null || f.FieldType != typeof(bool) || (bool)f.GetValue(m)) return;
                Part prefab = m.part.partInfo != null ? m.part.partInfo.partPrefab : null;
                PartModule pm = prefab != null ? prefab.Modules[m.moduleName] : null;
                // A prefab module that is missing, is this module itself, has another type or has
                // the flag false leaves the chute as it is.
                if (pm == null || pm == m || pm.GetType() != m.GetType() || !(bool)f.GetValue(pm)) return;
                f.SetValue(m, true);
                Debug.Log("[SockFarTrim] chute may deploy shielded: " + m.part.name + " (its RealChuteFAR had shieldedCanDeploy false, the prefab true: a craft saved without FAR)");
            }
            catch (Exception e)
            {
                Debug.Log("[SockFarTrim] chute: " + e.Message);
            }
        }

        /// <summary>
        /// Records which gear touch the ground and ramps gW toward its target by dt over the ramp
        /// time, so GroundFix and SubElev fade in and out rather than switch.
        /// </summary>
        private void GroundTick(double dt)
        {
            bool mainDown = false;
            bool nose = false;
            foreach (ModuleWheelBase w in mains)
            {
                if (w != null && w.isGrounded)
                {
                    mainDown = true;
                    break;
                }
            }
            foreach (ModuleWheelBase w in noses)
            {
                if (w != null && w.isGrounded)
                {
                    nose = true;
                    break;
                }
            }
            mainsDown = mainDown;
            noseDown = nose;
            // noseSeen clears when the mains lift and latches once the nose touches with the mains
            // down.
            if (!mainDown) noseSeen = false;
            else if (nose) noseSeen = true;
            if (tab == null || tab.gdM == null)
            {
                gW = 0.0;
                return;
            }
            // Target 1 with mains down and the nose not yet seen; 0 otherwise. With dt 0.02 and
            // ramp 0.25, each tick moves 0.08 and gW reaches 1 in 13 ticks; after nose-down,
            // noseRamp 1.0 takes it back to 0 in 50 ticks.
            double target = !mainDown || noseSeen ? 0.0 : 1.0;
            double step = dt / (mainDown && noseSeen ? tab.gdNose : tab.gdRamp);
            gW = Math.Abs(target - gW) <= step ? target : gW + Math.Sign(target - gW) * step;
        }

        /// <summary>
        /// Adds a pitch torque on this part of q times the GROUND table's dM at the current alpha,
        /// weighted by gW and faded out between mach0 and mach1.
        /// </summary>
        private void GroundFix()
        {
            lastGM = 0f;
            if (!groundFix || onStack || tab == null || tab.gdM == null || !(gW > 0.0)) return;
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            double rho = vessel.atmDensity;
            double mach = vessel.mach;
            if (speed < 1.0 || !(rho > 0.0)) return;
            // With mach0 0.33 and mach1 0.35, Mach 0.34 and gW 1 give weight 0.5; at or above
            // mach1 nothing is added.
            double weight = gW * Math.Max(0.0, Math.Min(1.0, (tab.gdM1 - mach) / (tab.gdM1 - tab.gdM0)));
            if (!(weight > 0.0)) return;
            Transform tr = part.transform;
            Vector3d up = (Vector3d)tr.up;
            Vector3d nrm = (Vector3d)(-tr.forward);
            Vector3d vn = vel / speed;
            double alpha = Math.Atan2(-Vector3d.Dot(vn, nrm), Vector3d.Dot(vn, up)) * R2D;
            double q = 0.5 * rho * speed * speed / 1000.0;
            // The table is clamped at its end alphas.
            double dM = Lin(tab.gdM, alpha);
            double torque = weight * q * dM;
            if (double.IsNaN(torque) || double.IsInfinity(torque)) return;
            Vector3d pitchAx = Vector3d.Cross(up, nrm).normalized;
            part.AddTorque(pitchAx * torque);
            AmT(AM_REST, pitchAx * torque);
            lastGM = (float)(torque * 1000.0);
            if (Time.time - gmLogT > 2.0)
            {
                gmLogT = Time.time;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockFarTrim] ground pitch: Mach {0:F3} q {1:F2} kPa alpha {2:F1}: dM {3:+0.0;-0.0} m^3 x weight {4:F2} -> {5:+0.0;-0.0} kN m (nose gear {6})",
                    mach, q, alpha, dM, weight, torque, noseSeen ? "down" : "up"));
            }
        }

        /// <summary>
        /// The reference point for the elevon and subsonic elevator moments: the mass-weighted
        /// rigidbody centre, moved colShift metres along minus this part's up while colFix is on
        /// and no stack part is attached.
        /// </summary>
        private Vector3d AeroCoM()
        {
            Vector3d com = TrueCoM();
            if (colFix && !onStack) com -= (Vector3d)part.transform.up * colShift;
            return com;
        }

        /// <summary>
        /// Adds the torque that moving the whole aerodynamic force by up x colShift would make. It
        /// must run after every other force of the tick, since it reads ourF and f2 and FAR's
        /// current forces.
        /// </summary>
        private void ColFix()
        {
            lastCol = 0f;
            if (!colFix || onStack || colShift == 0.0 || !(vessel.atmDensity > 0.0)) return;
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            if (speed < 1.0) return;
            Vector3d vn = vel / speed;
            double q = 0.5 * vessel.atmDensity * speed * speed / 1000.0;
            // The total is this tick's own and table forces plus FAR's body forces and each
            // unshielded wing model's lift and drag, skipping any NaN or infinite part.
            Vector3d force = ourF + f2;
            if (fAF != null)
            {
                foreach (PartModule a in aeros)
                {
                    if (a == null || a.part == null) continue;
                    Vector3d f = (Vector3d)(Vector3)fAF.GetValue(a);
                    if (!double.IsNaN(f.sqrMagnitude) && !double.IsInfinity(f.sqrMagnitude)) force += f;
                }
            }
            if (fWCl != null && fWS != null && fWLift != null)
            {
                foreach (PartModule w in wings)
                {
                    if (w == null) continue;
                    if (fWShield != null && (bool)fWShield.GetValue(w)) continue;
                    double cl = (double)fWCl.GetValue(w);
                    double area = (double)fWS.GetValue(w);
                    double cd = fWCd != null ? (double)fWCd.GetValue(w) : 0.0;
                    Vector3d liftDir = (Vector3d)fWLift.GetValue(w);
                    Vector3d f = (liftDir * cl - vn * cd) * (area * q);
                    if (!double.IsNaN(f.sqrMagnitude) && !double.IsInfinity(f.sqrMagnitude)) force += f;
                }
            }
            // Skips the tick when the total force exceeds 20 g of vessel mass: 100 t gives 100 x
            // 9.81 x 20 = 19620 kN.
            double limit = 20.0 * vessel.totalMass * 9.81;
            if (double.IsNaN(force.sqrMagnitude) || force.magnitude > limit) return;
            // up x colShift crossed with the force is the moment change of applying that force at
            // a point moved by up x colShift.
            Vector3d torque = Vector3d.Cross((Vector3d)part.transform.up * colShift, force);
            part.AddTorque(torque);
            AmT(AM_REST, torque);
            Vector3d pitchAx = (Vector3d)Vector3.Cross(part.transform.up, -part.transform.forward).normalized;
            lastCol = (float)(Vector3d.Dot(torque, pitchAx) * 1000.0);
            if (Time.time - colLogT > 5.0)
            {
                colLogT = Time.time;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockFarTrim] CoL shift {0:F2} m: aero force {1:F1} kN -> pitch {2:+0.0;-0.0} kN m (nose-up +); fresh AC {3}, 11. clipped {4}",
                    colShift, force.magnitude, lastCol / 1000f, acFixN, seClip));
            }
        }

        /// <summary>
        /// Mass-weighted centre of the parts' rigidbodies; falls back to vessel.CoM when no
        /// rigidbody has mass.
        /// </summary>
        private Vector3d TrueCoM()
        {
            double mass = 0.0;
            Vector3d moment = Vector3d.zero;
            foreach (Part p in vessel.parts)
            {
                Rigidbody rb = p.Rigidbody;
                if (rb == null) continue;
                mass += rb.mass;
                moment += (Vector3d)rb.worldCenterOfMass * (double)rb.mass;
            }
            if (!(mass > 0.0)) return (Vector3d)vessel.CoM;
            return moment / mass;
        }

        /// <summary>
        /// Prepares the pitch-moment sampler and the lateral log for this tick: ends the pitch
        /// sampling after 10 s without AmRead, writes a lateral line when its window is over, sets
        /// the centre and axes AmM projects on, and adds FAR's moments and the non-moment sums.
        /// </summary>
        private void AmTick()
        {
            amHave = false;
            laHave = false;
            // After 10 s without AmRead the sums are dropped and sampling stops until the next
            // read.
            if (amOn && Time.time - amLast > 10.0)
            {
                amOn = false;
                amTicks = 0;
                Array.Clear(amSum, 0, AM_N);
            }
            bool lat = LatNow();
            // The small tolerance lets a window of latDt close on the tick that reaches it despite
            // float rounding in Time.time.
            if (laTicks > 0 && (!lat || Time.time - laT0 >= latDt - 0.0001)) LatLine();
            // When neither log is active amHave and laHave stay false, so AmF and AmM add nothing
            // this tick.
            if (!amOn && !lat) return;
            try
            {
                double mass = 0.0;
                Vector3d moment = Vector3d.zero;
                foreach (Part p in vessel.parts)
                {
                    Rigidbody rb = p.Rigidbody;
                    if (rb == null) continue;
                    mass += rb.mass;
                    moment += (Vector3d)rb.worldCenterOfMass * (double)rb.mass;
                }
                if (!(mass > 0.0)) return;
                amCg = moment / mass;
                // Pitch axis as in the fixes; roll is about minus up and yaw about minus forward,
                // so the lateral signs match LatLine's labels.
                amAx = Vector3d.Cross((Vector3d)part.transform.up, (Vector3d)(-part.transform.forward)).normalized;
                laRx = -((Vector3d)part.transform.up).normalized;
                laYx = -((Vector3d)part.transform.forward).normalized;
                amHave = amOn;
                laHave = lat;
                if (fAF != null && fAT != null)
                {
                    foreach (PartModule a in aeros)
                    {
                        Part p = a.part;
                        if (p == null || p.Rigidbody == null) continue;
                        Vector3d force = (Vector3d)(Vector3)fAF.GetValue(a);
                        Vector3d torque = (Vector3d)(Vector3)fAT.GetValue(a);
                        string name = p.partInfo != null ? p.partInfo.name : p.name;
                        // FAR body moments of rudder parts go to the tail group, all others to the
                        // body group, each taken about amCg.
                        int group = name.ToLowerInvariant().Contains("rudder") ? AM_TAIL : AM_BODY;
                        AmM(group, group, torque + Vector3d.Cross((Vector3d)p.Rigidbody.worldCenterOfMass - amCg, force));
                    }
                }
                Vector3d vel = vessel.srf_velocity;
                double speed = vel.magnitude;
                double q = 0.5 * vessel.atmDensity * speed * speed / 1000.0;
                if (fWCl != null && fWS != null && fWLift != null && fWAc != null && speed > 1.0)
                {
                    Vector3d vn = vel / speed;
                    for (int i = 0; i < amW.Count; i++)
                    {
                        PartModule w = amW[i];
                        // rud1 is skipped, so only one rudder's wing model counts in the fin
                        // group.
                        if (w == null || w == rud1) continue;
                        if (fWShield != null && (bool)fWShield.GetValue(w)) continue;
                        double cl = (double)fWCl.GetValue(w);
                        double area = (double)fWS.GetValue(w);
                        double cd = fWCd != null ? (double)fWCd.GetValue(w) : 0.0;
                        Vector3d liftDir = (Vector3d)fWLift.GetValue(w);
                        Vector3d ac = (Vector3d)fWAc.GetValue(w);
                        AmM(amWg[i], amWg[i], Vector3d.Cross(ac - amCg, (liftDir * cl - vn * cd) * (area * q)));
                    }
                }
                Vector3d up = (Vector3d)part.transform.up;
                Vector3d nrm = (Vector3d)(-part.transform.forward);
                double alpha = speed > 1.0 ? Math.Atan2(-Vector3d.Dot(vel, nrm), Vector3d.Dot(vel, up)) * R2D : 0.0;
                if (amOn)
                {
                    double elevSum = 0.0;
                    double flapSum = 0.0;
                    int elevN = 0;
                    int flapN = 0;
                    // Mean FAR offset of the elevon group and of the body flap group; a group with
                    // no surfaces adds 0.
                    if (fOff != null)
                    {
                        for (int i = 0; i < amW.Count; i++)
                        {
                            if (surfType == null || !surfType.IsInstanceOfType(amW[i])) continue;
                            double off = (double)fOff.GetValue(amW[i]);
                            if (amWg[i] == AM_ELEV)
                            {
                                elevSum += off;
                                elevN++;
                            }
                            else if (amWg[i] == AM_FLAP)
                            {
                                flapSum += off;
                                flapN++;
                            }
                        }
                    }
                    amSum[AM_DE] += elevN > 0 ? elevSum / elevN : 0.0;
                    amSum[AM_DF] += flapN > 0 ? flapSum / flapN : 0.0;
                    amSum[AM_Q] += q;
                    amSum[AM_A] += alpha;
                    amSum[AM_SBA] += sbCur;
                    amTicks++;
                }
                // The first tick of a lateral window records its start time for the latDt check.
                if (lat)
                {
                    if (laTicks == 0) laT0 = Time.time;
                    Vector3d av = part.Rigidbody != null ? (Vector3d)part.Rigidbody.angularVelocity : Vector3d.zero;
                    laP += Vector3d.Dot(av, laRx) * R2D;
                    laRr += Vector3d.Dot(av, laYx) * R2D;
                    laM += vessel.mach;
                    laQ += q;
                    laA += alpha;
                    laTicks++;
                }
            }
            catch (Exception e)
            {
                // Any error switches the pitch sampler off until the next AmRead and the lateral
                // log off for the module's lifetime.
                if (amOn) Debug.Log("[SockFarTrim] aero moments off: " + e.Message);
                if (lat) Debug.Log("[SockFarTrim] lateral log off: " + e.Message);
                amOn = false;
                amHave = false;
                if (lat)
                {
                    latLog = false;
                    laHave = false;
                    laTicks = 0;
                }
            }
        }

        /// <summary>
        /// True only in atmosphere below latMach, above 1 m/s and above latAlpha degrees, with
        /// latLog on and no stack part attached.
        /// </summary>
        private bool LatNow()
        {
            if (!latLog || onStack || !(vessel.atmDensity > 0.0) || !(vessel.mach < latMach)) return false;
            Vector3d vel = vessel.srf_velocity;
            if (vel.magnitude < 1.0) return false;
            Vector3d up = (Vector3d)part.transform.up;
            Vector3d nrm = (Vector3d)(-part.transform.forward);
            return Math.Atan2(-Vector3d.Dot(vel, nrm), Vector3d.Dot(vel, up)) * R2D > latAlpha;
        }

        /// <summary>
        /// Writes the averages of the lateral window (sums divided by its tick count) and clears
        /// every sum for the next window; called only when laTicks is above 0.
        /// </summary>
        private void LatLine()
        {
            double n = laTicks;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "[SockFarTrim] lateral: ut {0:F2} Mach {1:F3} q {2:F2} kPa alpha {3:F2} p {4:F2} r {5:F2} deg/s ({6} ticks) | roll kN m (+ right wing down):",
                Planetarium.GetUniversalTime(), laM / n, laQ / n, laA / n, laP / n, laRr / n, laTicks);
            LatSums(sb, laR, n);
            sb.Append(" | yaw kN m (+ nose right):");
            LatSums(sb, laY, n);
            Debug.Log(sb.ToString());
            Array.Clear(laR, 0, LA_N);
            Array.Clear(laY, 0, LA_N);
            laTicks = 0;
            laP = laRr = laM = laQ = laA = 0.0;
        }

        /// <summary>
        /// Appends each slot's average by LA_NAME and the average of their sum.
        /// </summary>
        private static void LatSums(StringBuilder sb, double[] a, double n)
        {
            double sum = 0.0;
            for (int i = 0; i < LA_N; i++)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, " {0} {1:F1}", LA_NAME[i], a[i] / n);
                sum += a[i];
            }
            sb.AppendFormat(CultureInfo.InvariantCulture, ", sum {0:F1}", sum / n);
        }

        /// <summary>
        /// Records a force's moment about amCg in group g for both the pitch and lateral sums.
        /// </summary>
        private void AmF(int g, Vector3d F, Vector3d at)
        {
            AmF(g, g, F, at);
        }

        /// <summary>
        /// gl lets a force go to a different lateral slot than its pitch group: the stall fix uses
        /// AM_REST for pitch and LA_SF for lateral.
        /// </summary>
        private void AmF(int g, int gl, Vector3d F, Vector3d at)
        {
            if (amHave || laHave) AmM(g, gl, Vector3d.Cross(at - amCg, F));
        }

        private void AmT(int g, Vector3d M)
        {
            AmM(g, g, M);
        }

        private void AmT(int g, int gl, Vector3d M)
        {
            AmM(g, gl, M);
        }

        /// <summary>
        /// Adds a moment's pitch component to amSum[g] and its roll and yaw components to laR[gl]
        /// and laY[gl]; NaN or infinite moments are dropped.
        /// </summary>
        private void AmM(int g, int gl, Vector3d M)
        {
            if (double.IsNaN(M.sqrMagnitude) || double.IsInfinity(M.sqrMagnitude)) return;
            if (amHave) amSum[g] += Vector3d.Dot(M, amAx);
            if (laHave)
            {
                laR[gl] += Vector3d.Dot(M, laRx);
                laY[gl] += Vector3d.Dot(M, laYx);
            }
        }

        /// <summary>
        /// Returns the tick count in r[0] and the average of each amSum slot in r[1..15], then
        /// clears the sums and turns sampling on. The first call returns zeros and starts a window,
        /// and a call is needed at least every 10 s to keep it on. With 50 ticks and amSum[AM_Q]
        /// 500, r[13] is 10.
        /// </summary>
        public double[] AmRead()
        {
            double[] r = new double[AM_N + 1];
            r[0] = amTicks;
            for (int i = 0; i < AM_N; i++) r[i + 1] = amTicks > 0 ? amSum[i] / amTicks : 0.0;
            Array.Clear(amSum, 0, AM_N);
            amTicks = 0;
            if (!amOn) Debug.Log("[SockFarTrim] aero moments on (the aero test)");
            amOn = true;
            amLast = Time.time;
            return r;
        }

        /// <summary>
        /// True only when every FAR member StockAuth reads was found.
        /// </summary>
        public bool StockAuthOn()
        {
            return surfType != null && pSlope != null && mLiftDir != null && fMaxDef != null && fPAx != null && fRAx != null && fYAx != null && fWAc != null && fArea != null;
        }

        /// <summary>
        /// Sums, over the non-spoiler surfaces except rud1, the absolute pitch, roll and yaw
        /// authority at full deflection in the vessel's reference frame, returned as (pitch, roll,
        /// yaw). Elevons get the elevon fix's lift slope change and the pitch scale.
        /// </summary>
        public Vector3d StockAuth()
        {
            Vector3d auth = Vector3d.zero;
            if (!StockAuthOn() || vessel == null) return auth;
            Transform refT = vessel.ReferenceTransform;
            if (refT == null) return auth;
            double qKpa = vessel.dynamicPressurekPa;
            double mach = vessel.mach;
            Vector3d com = (Vector3d)vessel.CoM;
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            // Elevon slope and pitch scale apply only with the elevon fix on, tables read and no
            // stack part.
            double w = elevonFix && tab != null && tab.efMach != null && !onStack ? EfW(mach) : 0.0;
            double rp = elevonFix && pitchScale && tab != null && tab.efRp != null && !onStack ? Lin(tab.efRp, mach) : 1.0;
            if (!(rp > 0.0)) rp = 0.0;
            foreach (PartModule s in surfs)
            {
                // Shielded surfaces and those without a rigidbody count nothing; an error on a
                // surface is swallowed and only that surface is left out.
                if (s == rud1) continue;
                Part p = s.part;
                if (p == null || p.Rigidbody == null) continue;
                if (fShield != null && (bool)fShield.GetValue(s)) continue;
                try
                {
                    double slope = Convert.ToDouble(pSlope.GetValue(s, null));
                    double rollSlope = slope;
                    double frac = fFrac != null ? Convert.ToDouble(fFrac.GetValue(s)) : 1.0;
                    double maxDef = Convert.ToDouble(fMaxDef.GetValue(s)) * frac;
                    int idx = elevs.IndexOf(s);
                    // For a weighted elevon the slope changes by the target table's slope minus
                    // FAR's, each from a 5 degree central difference around the current deflected
                    // angle, converted to per radian.
                    if (idx >= 0 && w > 0.0 && speed > 1.0 && fOff != null)
                    {
                        Transform pt = fPt != null ? fPt.GetValue(s) as Transform : null;
                        if (pt == null) pt = p.partTransform;
                        Vector3d vn = vel / speed;
                        double off = (double)fOff.GetValue(s) * frac / R2D;
                        Vector3d defl = (Vector3d)pt.TransformDirection(new Vector3(0f, (float)Math.Sin(off), (float)Math.Cos(off)));
                        double al = Math.Asin(Clamp1(Vector3d.Dot(defl, vn))) * R2D;
                        int k = elevK[idx];
                        double tSlope = (EfCl(tab.efClT[k], mach, al + 2.5) - EfCl(tab.efClT[k], mach, al - 2.5)) / 5.0;
                        double fSlope = (EfCl(tab.efCl[k], mach, al + 2.5) - EfCl(tab.efCl[k], mach, al - 2.5)) / 5.0;
                        double add = w * (tSlope - fSlope) * R2D;
                        // Above rollSplit the roll slope gets only the rollH share of that change,
                        // matching the split path of the elevon fix.
                        double rollH = tab.efRollH != null && mach >= tab.efRollSplit ? Lin(tab.efRollH, mach) : 1.0;
                        rollSlope = Math.Max(0.0, slope + rollH * add);
                        slope = Math.Max(0.0, slope + add);
                    }
                    Vector3d liftDir = (Vector3d)mLiftDir.Invoke(s, null);
                    double area = (double)fArea.GetValue(s);
                    // Lift at full deflection: slope per radian times maxDef in degrees over R2D,
                    // times q and area.
                    Vector3d lift = liftDir * (slope * maxDef / R2D * qKpa * area);
                    Vector3d rollLift = liftDir * (rollSlope * maxDef / R2D * qKpa * area);
                    Vector3d ac = (Vector3d)fWAc.GetValue(s);
                    Vector3 torque = refT.InverseTransformDirection((Vector3)Vector3d.Cross(ac - com, lift));
                    Vector3 rollTorque = refT.InverseTransformDirection((Vector3)Vector3d.Cross(ac - com, rollLift));
                    // Offset of the part's centre of mass from the vessel's, in the reference
                    // frame; each axis's torque is weighted by the matching component of this
                    // offset.
                    Vector3 axes = refT.InverseTransformDirection(p.Rigidbody.worldCenterOfMass - (Vector3)com);
                    bool pitch = Convert.ToDouble(fPAx.GetValue(s)) > 0.0;
                    bool roll = Convert.ToDouble(fRAx.GetValue(s)) > 0.0;
                    // Elevons that roll also count toward yaw.
                    bool yaw = Convert.ToDouble(fYAx.GetValue(s)) > 0.0 || (idx >= 0 && roll);
                    // The pitch scale rp reduces only the elevons' pitch authority.
                    double ap = pitch ? Math.Abs(torque.x * axes.x) * (idx >= 0 ? rp : 1.0) : 0.0;
                    double ar = roll ? Math.Abs(rollTorque.y * axes.y) : 0f;
                    double ay = yaw ? Math.Abs(rollTorque.z * axes.z) : 0f;
                    if (double.IsNaN(ap + ar + ay) || double.IsInfinity(ap + ar + ay)) continue;
                    auth += new Vector3d(ap, ar, ay);
                }
                catch (Exception)
                {
                }
            }
            return auth;
        }

        /// <summary>
        /// Adds stack drag of q times the STACK_DRAG area at the current Mach, spread over the
        /// parts in proportion to their mass so each gets the same deceleration and no torque
        /// arises.
        /// </summary>
        private void StackDrag()
        {
            lastST = 0f;
            if (!stackFix || !forces || tab == null || tab.stD == null) return;
            Vector3d vel = vessel.srf_velocity;
            double speed = vel.magnitude;
            double rho = vessel.atmDensity;
            if (speed < 1.0 || rho <= 0.0) return;
            // With q 10 kPa and area 2 m^2 the drag is 20 kN; a 10 t part of a 100 t vessel then
            // gets 2 kN.
            double drag = 0.5 * rho * speed * speed / 1000.0 * Lin(tab.stD, vessel.mach);
            if (drag == 0.0 || double.IsNaN(drag) || double.IsInfinity(drag)) return;
            double mass = 0.0;
            foreach (Part p in vessel.parts)
                if (p.rb != null) mass += p.rb.mass;
            if (!(mass > 0.0)) return;
            // Force per tonne along minus the velocity, times each part's mass.
            Vector3d perMass = -drag / mass * (vel / speed);
            foreach (Part p in vessel.parts)
                if (p.rb != null) p.AddForce(perMass * (double)p.rb.mass);
            lastST = (float)(drag * 1000.0);
            if (Time.time - infoT > 0.5)
            {
                infoT = Time.time;
                trimInfo = string.Format(CultureInfo.InvariantCulture, "stack D {0:+0.0;-0.0} kN", drag);
            }
        }

        /// <summary>
        /// Builds one CSV row per tick below Mach 0.95 and above 20 m/s. Rows are kept in a 150-row
        /// buffer until a trigger or low altitude, then written with that buffer ahead of them.
        /// Outside that range the buffer and file are dropped, so a new file opens on the next low
        /// pass.
        /// </summary>
        private void TickDiag()
        {
            if (!tickDiag || onStack) return;
            double mach = vessel.mach;
            // Leaving the range clears tdW as well, so re-entry can't fire a pitch rate trigger on
            // its first tick.
            if (!(mach < 0.95) || vessel.srfSpeed < 20.0)
            {
                tdBuf.Clear();
                tdW = double.NaN;
                TickFileClose();
                return;
            }
            try
            {
                Rigidbody rb = part.Rigidbody;
                if (rb == null) return;
                Vector3d up = (Vector3d)part.transform.up;
                Vector3d nrm = (Vector3d)(-part.transform.forward);
                Vector3d pitchAx = Vector3d.Cross(up, nrm).normalized;
                // Pitch rate of this part; the loop finds the lowest and highest over the parts
                // and the part that differs most from this one.
                double w = Vector3d.Dot((Vector3d)rb.angularVelocity, pitchAx) * R2D;
                double wMin = w;
                double wMax = w;
                double wDiff = 0.0;
                string wPart = "";
                double mass = 0.0;
                Vector3d moment = Vector3d.zero;
                foreach (Part p in vessel.parts)
                {
                    Rigidbody prb = p.Rigidbody;
                    if (prb == null) continue;
                    mass += prb.mass;
                    moment += (Vector3d)prb.worldCenterOfMass * (double)prb.mass;
                    double pw = Vector3d.Dot((Vector3d)prb.angularVelocity, pitchAx) * R2D;
                    if (pw < wMin) wMin = pw;
                    if (pw > wMax) wMax = pw;
                    if (Math.Abs(pw - w) > wDiff)
                    {
                        wDiff = Math.Abs(pw - w);
                        wPart = p.partInfo != null ? p.partInfo.name : p.name;
                    }
                }
                // Offset of the mass-weighted rigidbody centre from vessel.CoM, written along the
                // part's up and its normal.
                Vector3d vesselCoM = (Vector3d)vessel.CoM;
                Vector3d dcg = mass > 0.0 ? moment / mass - vesselCoM : Vector3d.zero;
                Vector3d cg = mass > 0.0 ? moment / mass : vesselCoM;
                double farBodyT = 0.0;
                double farBodyF = 0.0;
                double farBig = 0.0;
                string farBigPart = "";
                if (fAF != null && fAT != null)
                {
                    foreach (PartModule a in aeros)
                    {
                        Part p = a.part;
                        if (p == null || p.Rigidbody == null) continue;
                        Vector3d force = (Vector3d)(Vector3)fAF.GetValue(a);
                        Vector3d torque = (Vector3d)(Vector3)fAT.GetValue(a);
                        double mt = Vector3d.Dot(torque, pitchAx);
                        // FAR's body moments are split into the torque and the force-about-centre
                        // parts; a NaN or infinite part is named in farBigPart and left out of the
                        // sums.
                        double mf = Vector3d.Dot(Vector3d.Cross((Vector3d)p.Rigidbody.worldCenterOfMass - cg, force), pitchAx);
                        if (double.IsNaN(mt + mf) || double.IsInfinity(mt + mf))
                        {
                            farBigPart = "NaN/Inf on " + p.name;
                        }
                        else
                        {
                            farBodyT += mt;
                            farBodyF += mf;
                            if (Math.Abs(mt + mf) > Math.Abs(farBig))
                            {
                                farBig = mt + mf;
                                farBigPart = p.partInfo != null ? p.partInfo.name : p.name;
                            }
                        }
                    }
                }
                double farWings = 0.0;
                Vector3d vel = vessel.srf_velocity;
                double speed = vel.magnitude;
                double q = 0.5 * vessel.atmDensity * speed * speed / 1000.0;
                if (fWCl != null && fWS != null && fWLift != null && fWAc != null && speed > 1.0)
                {
                    Vector3d vn = vel / speed;
                    foreach (PartModule wing in wings)
                    {
                        double cl = (double)fWCl.GetValue(wing);
                        double area = (double)fWS.GetValue(wing);
                        double cd = fWCd != null ? (double)fWCd.GetValue(wing) : 0.0;
                        Vector3d liftDir = (Vector3d)fWLift.GetValue(wing);
                        Vector3d ac = (Vector3d)fWAc.GetValue(wing);
                        double m = Vector3d.Dot(Vector3d.Cross(ac - cg, (liftDir * cl - vn * cd) * (area * q)), pitchAx);
                        if (!double.IsNaN(m) && !double.IsInfinity(m)) farWings += m;
                    }
                }
                // Mean deployed fraction over the gear modules that report a position; NaN when
                // none do.
                double gear = double.NaN;
                if (gears.Count > 0)
                {
                    double gearSum = 0.0;
                    int gearN = 0;
                    foreach (PartModule g in gears)
                    {
                        double pos = GearPos(g);
                        if (double.IsNaN(pos)) continue;
                        gearSum += pos;
                        gearN++;
                    }
                    if (gearN > 0) gear = gearSum / gearN;
                }
                double ralt = vessel.radarAltitude;
                string row = string.Format(CultureInfo.InvariantCulture,
                    "{0:F3},{1:F1},{2:F3},{3:F2},{4:F2},{5:F3},{6:F3},{7:F3},{8},{9:F3},{10:F3},{11:F1},{12:F1},{13:F1},{14},{15:F1},{16:F1},{17:F1},{18:F1},{19:F1},{20:F1},{21:F3},{22}",
                    new object[]
                    {
                        Planetarium.GetUniversalTime(), ralt, mach, q, lastAlpha, w, wMin, wMax, wPart,
                        Vector3d.Dot(dcg, up), Vector3d.Dot(dcg, nrm), farBodyT, farBodyF, farBig, farBigPart, farWings,
                        lastDM / 1000f, lastEP / 1000f, lastSE / 1000f, lastDL / 1000f, lastDD / 1000f, gear, vessel.parts.Count
                    })
                    + string.Format(CultureInfo.InvariantCulture, ",{0:F1},{1:F1},{2:F2},{3:F2},{4:F1},{5:F2},{6},{7},{8:F1}",
                    new object[]
                    {
                        lastCol / 1000f, lastGM / 1000f, lastGD, lastGL, lastSF / 1000f, gW,
                        mainsDown ? 1 : 0, noseDown ? 1 : 0, 2.0 * sbCur
                    });
                // Triggers by priority: a pitch rate step above 2 deg/s, a gear position change
                // outside a post-trigger window, then a part count change.
                string trigger = null;
                if (!double.IsNaN(tdW) && Math.Abs(w - tdW) > 2.0)
                    trigger = string.Format(CultureInfo.InvariantCulture, "pitch rate step {0:F2} -> {1:F2} deg/s", tdW, w);
                else if (!double.IsNaN(gear) && !double.IsNaN(tdGear) && gear != tdGear && tdPost == 0)
                    trigger = string.Format(CultureInfo.InvariantCulture, "gear position {0:F3} -> {1:F3}", tdGear, gear);
                else if (tdParts >= 0 && vessel.parts.Count != tdParts)
                    trigger = "part count " + tdParts + " -> " + vessel.parts.Count;
                tdW = w;
                tdGear = gear;
                tdParts = vessel.parts.Count;
                // Low means below tickAltMax, any gear on the ground or landed; every row is
                // written while low.
                bool low = ralt < tickAltMax || mainsDown || noseDown || vessel.LandedOrSplashed;
                // At most 8 triggers per module; each dumps the buffered rows to the log and then
                // writes 150 more rows.
                if (trigger != null && tdTrig < 8 && tdPost == 0)
                {
                    tdTrig++;
                    Debug.Log("[SockFarTrim] trigger " + tdTrig + ": " + trigger + " at radar alt " + ralt.ToString("F1", CultureInfo.InvariantCulture) + " m; the 3 s before:");
                    Debug.Log(TD_HEAD);
                    foreach (string buffered in tdBuf) Debug.Log("[SockFarTrim] tick," + buffered);
                    tdBuf.Clear();
                    tdPost = 150;
                }
                // The file is opened only while low; rows after a trigger above tickAltMax go to
                // the log.
                if (tdPost > 0 || low)
                {
                    if (tdPost > 0) tdPost--;
                    bool toFile = low && TickFileOpen();
                    // On entering low altitude without a trigger, the buffered rows are written
                    // first so the file starts with the lead-in.
                    if (low && tdBuf.Count > 0 && trigger == null && tdPost == 0)
                    {
                        if (!toFile) Debug.Log(TD_HEAD);
                        foreach (string buffered in tdBuf) TickOut(buffered, toFile);
                        tdBuf.Clear();
                    }
                    TickOut(row, toFile);
                }
                else
                {
                    tdBuf.Enqueue(row);
                    while (tdBuf.Count > 150) tdBuf.Dequeue();
                }
            }
            catch (Exception e)
            {
                // Any error turns the diagnostic off for this module and closes the file.
                tickDiag = false;
                TickFileClose();
                Debug.Log("[SockFarTrim] tick diagnostic off: " + e.Message);
            }
        }

        /// <summary>
        /// Opens one file per low pass, named by the whole universal-time seconds and headed by
        /// TD_CSV. A failure sets tdFileFail, so no later open is tried and the rows go to the log.
        /// </summary>
        private bool TickFileOpen()
        {
            if (!tickFile || tdFileFail) return false;
            if (tdFile != null) return true;
            try
            {
                string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/SOCK_RealAero/PluginData");
                Directory.CreateDirectory(dir);
                // Two passes in the same second of universal time give the same name, and the
                // second overwrites the first.
                string path = Path.Combine(dir, "far_tick_" + ((long)Planetarium.GetUniversalTime()).ToString(CultureInfo.InvariantCulture) + ".csv");
                tdFile = new StreamWriter(path, false);
                tdFile.WriteLine(TD_CSV);
                tdFileN = 0;
                Debug.Log("[SockFarTrim] tick rows to " + path);
                return true;
            }
            catch (Exception e)
            {
                tdFileFail = true;
                tdFile = null;
                Debug.Log("[SockFarTrim] tick file not opened (" + e.Message + "): the rows go to KSP.log");
                return false;
            }
        }

        /// <summary>
        /// Writes a row to the file when one is open, flushing every 50 rows; a write error
        /// switches this row and every later one to the log.
        /// </summary>
        private void TickOut(string row, bool toFile)
        {
            if (toFile && tdFile != null)
            {
                try
                {
                    tdFile.WriteLine(row);
                    if (++tdFileN % 50 == 0) tdFile.Flush();
                    return;
                }
                catch (Exception e)
                {
                    tdFileFail = true;
                    TickFileClose();
                    Debug.Log("[SockFarTrim] tick file: " + e.Message + ": the rows go to KSP.log");
                }
            }
            Debug.Log("[SockFarTrim] tick," + row);
        }

        /// <summary>
        /// Errors on closing are ignored, and the writer is dropped either way so a later open
        /// starts fresh.
        /// </summary>
        private void TickFileClose()
        {
            if (tdFile == null) return;
            try
            {
                tdFile.Close();
            }
            catch (Exception)
            {
            }
            tdFile = null;
        }

        /// <summary>
        /// Closes an open tick file when the module is destroyed, so buffered rows reach the disk.
        /// </summary>
        private void OnDestroy()
        {
            TickFileClose();
        }
    }
}
