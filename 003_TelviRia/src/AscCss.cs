using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using kOS.Safe.Encapsulation;
using Quaternion = UnityEngine.Quaternion;

namespace TelviRia {
    public class AscCss // one tick of the ascent stick loop
    {
        const double ATMTOKPA = 101.325;

        // constants: tuning values read from the script's globals on each call
        double RHC, DB, EXP, EXP2P, QMAX1, QMAX, YMAX1, YMAX, CAP_W, CAP_T, RMAX, KA, WAUTO,
               RET_DEG, RET_W, RET_T, T, TI, IMAX, AMIN, AUTH_K, AUTH_N, WARP_KT, FF_TAU,
               LOG_EVERY, FLUSH, KB_MODE, KB_FULL, KB_RISE, KB_MIN, KB_TAP, KB_STEPS, KB_STICK_T,
               GAM_MAX, V_MIN, AUTH_KS, TC, AF, TF, TG, HY_ON, HY_W, HY_VMIN;

        // the script's state lexicon
        Lexicon lx;

        // run state: read from the lexicon on each call, written back by Commit
        public double t, n, rt0, bufn;
        public bool s1, cp, cr, ret;
        public string law, csv, buf;

        public Structure authS;        // the authority list as last taken
        public readonly double[] authD = new double[3];    // the authorities per axis
        public Quaternion tgt;         // the guidance target rotation
        public Vector3d wf;            // the guidance turn-rate feedforward

        // the lent lists that Commit writes back into
        Structure iS, shS, kbS;

        // the stick-frame basis, the roll/yaw cross-couplings and the target's stick axis
        public double tbC, tbS, dcRY, dcYR;
        public Vector3d tb3;
        public bool stop;

        // this tick's inputs
        double now, met, dynp;
        Quaternion fq;
        Vector3d wRaw, vs, vo, up;
        Structure pilotS, authIn;

        // holds: h is the key prefix; q is the held rotation in frame kind k, w its averaged rate,
        // d the last sampled rotation at time T (T is -1 while waiting for capture, 0 right after it)
        public readonly Hold hp = new Hold { h = "hp" }, hr = new Hold { h = "hr" },
                             hy = new Hold { h = "hy" }, fm = new Hold { h = "fm" };
        public class Hold {
            public string h;
            public bool on, hasQ, hasK, hasT, hasW, hasD;
            public Quaternion q, d;
            public double k, T;
            public Vector3d w;
        }

        // iv: the three integrators. sh: three rate profiles of five values each (active flag,
        // profile rate, lagged profile rate, lagged acceleration, acceleration). kb: three key
        // shapers of eight values each (0 active, 1 output, 2 last raw, 3 time, 4 step changes,
        // 5 time off the endpoints, 6 tap time, 7 tap sign). The w arrays flag what was written.
        public readonly double[] iv = new double[3], sh = new double[15];
        public readonly bool[] iw = new bool[3], shw = new bool[15];
        public readonly double[][] kb = { new double[8], new double[8], new double[8] };
        public readonly bool[][] kbw = { new bool[8], new bool[8], new bool[8] };

        // the shaped stick, the commanded deflections and the authority scales
        public readonly double[] stk = new double[3], u = new double[3], ks = new double[3];
        // the lexicon keys written this tick, in first-write order and case-blind; Commit flushes them all
        readonly List<string> wr = new List<string>();
        readonly HashSet<string> wrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // written on the tick and read by Out
        public double cmdP, cmdR, cmdY;
        public double[] rowV = new double[10];    // time, the pitch/roll/yaw target rates, the measured rates, the pitch/roll/yaw errors in deg
        public string stopMsg = "", logText = "";
        public int act;

        static double Min(double a, double b) => Math.Min(a, b);
        static double Max(double a, double b) => Math.Max(a, b);
        static double Abs(double a) => Math.Abs(a);
        static double Mod(double a, double b) => a % b;
        static double Round(double a, int n) => Math.Round(a, n);
        static double Vdot(Vector3d a, Vector3d b) => Vector3d.Dot(a, b);
        static Vector3d Vcrs(Vector3d a, Vector3d b) => Vector3d.Cross(a, b);
        static Vector3d Mul(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);

        static string KStr(double d) => Grd.KStr(d);

        // scalars and booleans off the lexicon; anything else throws
        static double Num(Structure s) {
            // Booleans read as 1 or 0, so a flag can stand where a number is expected.
            if (s is ScalarValue x) { return x.GetDoubleValue(); }
            if (s is BooleanValue b) { return b.Value ? 1.0 : 0.0; }
            throw new InvalidCastException("not a number: " + (s == null ? "null" : s.GetType().Name));
        }
        static bool Bool(Structure s) {
            if (s is BooleanValue b) { return b.Value; }
            if (s is ScalarValue x) { return x.GetDoubleValue() != 0; }
            throw new InvalidCastException("not a boolean: " + (s == null ? "null" : s.GetType().Name));
        }
        static double Fin(double x, string n) {
            if (double.IsNaN(x) || double.IsInfinity(x)) { throw new ArithmeticException("non-finite " + n); }
            return x;
        }

        // a rotation's forward, top and starboard axes
        static Vector3d V3(UnityEngine.Vector3 r) => new Vector3d(r.x, r.y, r.z);
        static Vector3d Fore(Quaternion q) => V3(q * (UnityEngine.Vector3)Vector3d.forward);
        static Vector3d Top(Quaternion q)  => V3(q * UnityEngine.Vector3.up);
        static Vector3d Star(Quaternion q) => V3(q * UnityEngine.Vector3.right);

        void W(string k) {                  // the write order: first occurrence, once
            if (wrs.Add(k)) { wr.Add(k); }
        }
        Structure K(string k) => lx[new StringValue(k)];
        bool Has(string k) => lx.ContainsKey(new StringValue(k));
        double G(IAscEnv e, string n) => Num(e.Get(n));

        void LoadHold(IAscEnv e, Hold o) {
            o.on = Bool(K(o.h + "On"));
            if (o.hasQ = Has(o.h)) { o.q = e.Rot(K(o.h)); }
            if (o.hasK = Has(o.h + "k")) { o.k = Num(K(o.h + "k")); }
            if (o.hasT = Has(o.h + "T")) { o.T = Num(K(o.h + "T")); }
            if (o.hasW = Has(o.h + "w")) { o.w = e.Vec(K(o.h + "w")); }
            if (o.hasD = Has(o.h + "d")) { o.d = e.Rot(K(o.h + "d")); }
        }

        // the constants and the state off the lexicon
        public void Load(IAscEnv e) {
            RHC   = G(e, "ASC_CSS_RHC");    DB    = G(e, "ASC_CSS_DB");
            EXP   = G(e, "ASC_CSS_EXP");    QMAX1 = G(e, "ASC_CSS_QMAX1");  EXP2P = G(e, "ASC_CSS_EXP2P");
            QMAX  = G(e, "ASC_CSS_QMAX");   YMAX1 = G(e, "ASC_CSS_YMAX1");  YMAX  = G(e, "ASC_CSS_YMAX");
            CAP_W = G(e, "ASC_CSS_CAP_W");  CAP_T = G(e, "ASC_CSS_CAP_T");  RMAX  = G(e, "ASC_CSS_RMAX");
            KA    = G(e, "ASC_CSS_KA");     WAUTO = G(e, "ASC_CSS_WAUTO");  RET_DEG = G(e, "ASC_CSS_RET_DEG");
            RET_W = G(e, "ASC_CSS_RET_W");  RET_T = G(e, "ASC_CSS_RET_T");  T     = G(e, "ASC_CSS_T");
            TI    = G(e, "ASC_CSS_TI");     IMAX  = G(e, "ASC_CSS_IMAX");   AMIN  = G(e, "ASC_CSS_AMIN");
            AUTH_K= G(e, "ASC_CSS_AUTH_K"); AUTH_N= G(e, "ASC_CSS_AUTH_N"); WARP_KT=G(e, "ASC_CSS_WARP_KT");
            FF_TAU= G(e, "ASC_CSS_FF_TAU"); LOG_EVERY=G(e, "ASC_CSS_LOG_EVERY"); FLUSH=G(e, "ASC_CSS_FLUSH");
            KB_MODE=G(e, "ASC_CSS_KB_MODE"); KB_FULL=G(e, "ASC_CSS_KB_FULL"); KB_RISE=G(e, "ASC_CSS_KB_RISE");
            KB_MIN =G(e, "ASC_CSS_KB_MIN");  KB_TAP =G(e, "ASC_CSS_KB_TAP"); KB_STEPS=G(e, "ASC_CSS_KB_STEPS");
            KB_STICK_T=G(e, "ASC_CSS_KB_STICK_T"); GAM_MAX=G(e, "ASC_CSS_GAM_MAX"); V_MIN=G(e, "ASC_CSS_V_MIN");
            AUTH_KS=G(e, "ASC_CSS_AUTH_KS"); TC   = G(e, "ASC_CSS_TC");     AF    = G(e, "ASC_CSS_AF");
            TF    = G(e, "ASC_CSS_TF");     TG    = G(e, "ASC_CSS_TG");   HY_ON = G(e, "ASC_CSS_HY_ON");
            HY_W  = G(e,"ASC_CSS_HY_W");    HY_VMIN=G(e,"ASC_CSS_HY_VMIN");

            lx = (Lexicon)e.Get("ascCss");
            // The write list restarts on every Load, so Commit carries only this tick's keys.
            wr.Clear(); wrs.Clear();
            stop = false;
            t = Num(K("t")); n = Num(K("n")); rt0 = Num(K("rt0")); bufn = Num(K("bufn"));
            s1 = Bool(K("s1")); cp = Bool(K("cp")); cr = Bool(K("cr")); ret = Bool(K("ret"));
            law = K("law").ToString(); csv = K("csv").ToString(); buf = K("buf").ToString();
            authS = K("auth");
            var aa = (ListValue)authS;
            for (int i = 0; i < 3; i++) { authD[i] = Num(aa[i]); }
            tgt = e.Rot(K("tgt"));
            wf = e.Vec(K("wf"));
            LoadHold(e, hp);
            LoadHold(e, hr);
            LoadHold(e, hy);
            LoadHold(e, fm);
            iS = K("i"); var ia = (ListValue)iS;
            for (int i = 0; i < 3; i++) { iv[i] = Num(ia[i]); iw[i] = false; }
            shS = K("sh"); var sa = (ListValue)shS;
            if (sa.Count != 15) {
                throw new System.ArgumentException("ascCss sh: " + sa.Count + " items, want 15");
            }
            for (int i = 0; i < 15; i++) { sh[i] = Num(sa[i]); shw[i] = false; }
            kbS = K("kb"); var ka = (ListValue)kbS;
            for (int i = 0; i < 3; i++) {
                var pa = (ListValue)ka[i];
                // Stored in the lexicon as a boolean and kept here as 1 or 0; Commit turns it
                // back.
                kb[i][0] = Bool(pa[0]) ? 1.0 : 0.0;
                for (int j = 1; j < 8; j++) { kb[i][j] = Num(pa[j]); }
                for (int j = 0; j < 8; j++) { kbw[i][j] = false; }
            }
            var ska = (ListValue)K("stk");
            for (int i = 0; i < 3; i++) { stk[i] = Num(ska[i]); }
            var uaa = (ListValue)K("u");
            for (int i = 0; i < 3; i++) { u[i] = Num(uaa[i]); }
            var tba = Has("tb") ? (ListValue)K("tb") : null;
            // an older lexicon has none of tb, dc, tb3 and ks: defaults then
            tbC = tba != null ? Num(tba[0]) : 1; tbS = tba != null ? Num(tba[1]) : 0;
            var dca = Has("dc") ? (ListValue)K("dc") : null;
            dcRY = dca != null ? Num(dca[0]) : 0; dcYR = dca != null ? Num(dca[1]) : 0;
            tb3 = Has("tb3") ? e.Vec(K("tb3")) : new Vector3d(0, 0, 1);
            var ksa = Has("ks") ? (ListValue)K("ks") : null;
            for (int i = 0; i < 3; i++) { ks[i] = ksa != null ? Num(ksa[i]) : AUTH_KS; }
        }

        static double Clip(double x, double m) => Max(-m, Min(m, x));

        // the rotation error from the axes (fv, tv, sv) to the rotation d: half the summed crosses
        static Vector3d Err(Vector3d fv, Vector3d tv, Vector3d sv, Quaternion d)
            => Mul(Vcrs(fv, Fore(d)) + Vcrs(tv, Top(d)) + Vcrs(sv, Star(d)), 0.5);

        // one stick axis: a deadband, then a power curve up to mx at full deflection
        double Shape(double g, double mx, double ex) {
            // RHC scales the deflection before DB is taken off, and RHC must exceed DB. Example:
            // RHC 1, DB 0.1, EXP 2, g 0.55 gives a 0.45, 0.45/0.9 = 0.5, squared 0.25*mx.
            // Deflections of 0.1 or less give 0.
            var a = Abs(g) * RHC - DB;
            if (a <= 0) { return 0; }
            var cur = mx * System.Math.Pow(Min(1, a / (RHC - DB)), ex);
            return g < 0 ? -cur : cur;
        }

        // frame kinds: 1 = surface velocity, 2 = horizontal orbital velocity, otherwise the identity
        Quaternion Frame(IAscEnv e, double k) {
            if (k == 1) { return e.Look(vs, up); }
            if (k == 2) { return e.Look(Vector3d.Exclude(up, vo), up); }
            return e.Euler(new Vector3d(0, 0, 0));
        }
        double Kind() {
            if (!s1) { return 2; }
            // Identity frame when slow or climbing steeper than GAM_MAX; with GAM_MAX 80 that is
            // velocity within 10 degrees of up.
            if (vs.magnitude < V_MIN || Vector3d.Angle(vs, up) < (90 - GAM_MAX)) {
                return 0;
            }
            return 1;
        }

        // a released hold captures once the rate error is under CAP_W, or CAP_T after the release
        bool CapOk(Hold o, double wa) {
            // T is set to now at the first check after release, so CAP_T counts from there. A hold
            // with no stored T counts as just released.
            if (!o.hasT) { o.T = -1; o.hasT = true; W(o.h + "T"); }
            if (o.T < 0) { o.T = now; W(o.h + "T"); }
            return (wa < CAP_W) || (now - o.T) > CAP_T;
        }
        void Catch(IAscEnv e, Hold o) {
            var k = Kind();
            // Stored relative to the current kind's frame so the hold moves with that frame. It is
            // seeded with fm.w, refreshed earlier this tick.
            o.q = e.Inverse(Frame(e, k)) * fq; o.hasQ = true; W(o.h);
            o.k = k; o.hasK = true; W(o.h + "k");
            o.T = 0; o.hasT = true; W(o.h + "T");
            o.w = fm.w; o.hasW = true; W(o.h + "w");
        }
        // the held rotation this tick, carried over a change of frame kind, and its rate averaged
        // over the samples
        Quaternion Held(IAscEnv e, Hold o) {
            var k = Kind();
            // On a change of frame kind the held rotation is re-expressed in the new frame, so the
            // attitude it holds in the world does not jump.
            if (k != o.k) {
                var a = Frame(e, o.k) * o.q;
                o.q = e.Inverse(Frame(e, k)) * a; W(o.h); o.k = k; W(o.h + "k");
            }
            Quaternion c = Frame(e, k) * o.q;
            var tn = now;
            // T is 0 right after Catch and -1 before capture, so the first tick after capture only
            // stores a sample. Rates start from the second tick, and a repeated timestamp skips
            // both steps.
            if (o.T > 0 && tn > o.T) {
                var dtv = tn - o.T;
                Quaternion d = o.d;
                // The half-sum of axis crosses is the rotation axis times the sine of the angle
                // between the two rotations, close to radians for small steps. 57.2958/dtv turns
                // it into deg/s.
                var b = Mul(Err(Fore(d), Top(d), Star(d), c), 57.2958 / dtv);
                if (b.magnitude < 20) {    // past the bound it's an outlier, skip it
                    // First-order filter: dt 0.02 with FF_TAU 0.5 gives a weight of 0.04, and a
                    // step of FF_TAU or longer takes the new sample whole.
                    var al = Min(1.0, dtv / FF_TAU);
                    o.w = o.w + Mul(b - o.w, al); W(o.h + "w");
                }
            }
            if (tn > o.T) {
                o.d = c; o.hasD = true; W(o.h + "d");
                o.T = tn; W(o.h + "T");
            }
            return c;
        }
        // the feed-forward in an axis: the held rate, 0 when off
        double Ff(Hold o, Vector3d ax) => o.on ? Vdot(o.w, ax) : 0;

        // the reference frame's rate in deg/s: a finite difference between samples, filtered,
        // skipping steps of 20 deg/s and more
        Vector3d Fm(IAscEnv e) {
            var k = Kind();
            Quaternion c = Frame(e, k);
            var tn = now;
            // Only differences within one frame kind are used, so a kind switch does not register
            // as a jump in frame rate. Sampling restarts in the new kind.
            if (k == fm.k && fm.T > 0 && tn > fm.T) {
                var dtv = tn - fm.T;
                Quaternion d = fm.d;
                var b = Mul(Err(Fore(d), Top(d), Star(d), c), 57.2958 / dtv);
                if (b.magnitude < 20) {
                    var al = Min(1.0, dtv / FF_TAU);
                    fm.w = fm.w + Mul(b - fm.w, al); W("fmw");
                }
            }
            if (tn > fm.T) {
                fm.d = c; fm.hasD = true; W("fmd");
                fm.T = tn; W("fmT");
                fm.k = k; fm.hasK = true; W("fmk");
            }
            return fm.w;
        }
        void HyCatch(IAscEnv e) {
            Hold o = hy;
            o.q = e.Inverse(e.Look(Fore(fq), up)) * fq; o.hasQ = true; W("hy");
            o.T = 0; o.hasT = true; W("hyT");
            o.w = new Vector3d(0, 0, 0); o.hasW = true; W("hyw");
            o.on = true; W("hyOn");
        }
        double HyRate(IAscEnv e, double kcw) {
            Vector3d fc = Fore(fq);
            // No roll rate while the nose is within HY_VMIN degrees of up, where a look along the
            // nose with up fixes no roll.
            if (Vector3d.Angle(fc, up) < HY_VMIN) { return 0; }
            Quaternion fd = e.Look(fc, up) * hy.q;
            var tn = now;
            if (hy.T > 0 && tn > hy.T) {
                var dtv = tn - hy.T;
                Quaternion d = hy.d;
                var er = Mul(Err(Fore(d), Top(d), Star(d), fd), 57.2958 / dtv);
                if (er.magnitude < 20) {
                    var al = Min(1.0, dtv / FF_TAU);
                    hy.w = hy.w + Mul(er - hy.w, al); W("hyw");
                }
            }
            if (tn > hy.T) {
                hy.d = fd; hy.hasD = true; W("hyd");
                hy.T = tn; W("hyT");
            }
            var hd = Err(fc, Top(fq), Star(fq), fd);
            return Clip(Vdot(hd, fc) * 57.2958 * KA * kcw, WAUTO) + Vdot(hy.w, fc);
        }

        // the target rates for pitch, roll and yaw: the stick where it's deflected, else the
        // reference frame's rate; a held roll replaces the roll target
        double[] Tg(IAscEnv e, double kcw) {
            Vector3d fd = fm.w;   // the reference frame's rate
            double wa, wr, wy;
            wa = stk[0];
            // Shape returns exactly 0 inside the deadband, so equality means the stick is not
            // deflected.
            if (wa == 0) {
                wa = Vdot(fd, Mul(Star(fq), -1));
            }
            wr = -stk[1];
            wy = stk[2];
            if (stk[1] == 0 && stk[2] == 0) {
                wr = Vdot(fd, Fore(fq)); wy = Vdot(fd, Top(fq));
            } else if (stk[1] == 0 && hy.on) {
                wr = HyRate(e, kcw);
            }
            return new double[]{ wa, wr, wy };
        }

        // one stick axis through the key shaper
        void KbW(int i, int j, double v) { kb[i][j] = v; kbw[i][j] = true; }
        /// <summary>
        /// k is the same array as kb[i], so every KbW is seen at once by later reads of k. The
        /// checks on k[4], k[5] and k[0] below see this call's writes, and the return is this
        /// tick's output.
        /// </summary>
        double Kb(int i, double raw) {
            if (KB_MODE == 0) { return raw; }
            var k = kb[i];
            var tn = now;
            var dtv = 0.0;
            // The step is 0 on the first call and clamped to 0..0.2 s, so a pause or time jump
            // cannot ramp the output at once.
            if (k[3] > 0) { dtv = Max(0, Min(0.2, tn - k[3])); }
            KbW(i, 3, tn);
            var magRaw = Abs(raw);           // 1 only at the endpoints, 0 only at the center
            var endpoint = (magRaw < 0.0001) || (Abs(magRaw - 1) < 0.0001);
            // A jump of more than 0.9 landing on an endpoint counts as a key-style step change.
            if (endpoint && Abs(raw - k[2]) > 0.9) {
                KbW(i, 4, k[4] + 1); KbW(i, 5, 0);
            }
            if (!endpoint) { KbW(i, 5, k[5] + dtv); }
            KbW(i, 2, raw);
            if (KB_MODE == 1) {              // auto-detect: active once KB_STEPS step changes are seen
                if (k[0] == 0 && k[4] >= KB_STEPS) { KbW(i, 0, 1); KbW(i, 5, 0); }
                // Time off the endpoints beyond KB_STICK_T means an analog stick, so the shaper
                // turns off and its tap state is cleared.
                if (k[0] != 0 && k[5] > KB_STICK_T) { KbW(i, 0, 0); KbW(i, 4, 0); KbW(i, 7, 0); KbW(i, 1, 0); }
                if (k[0] == 0) { KbW(i, 5, Min(k[5], KB_STICK_T)); return raw; }
            }
            var sgn = 0.0;
            if (magRaw >= 0.5) { sgn = raw > 0 ? 1 : -1; }
            if (sgn != 0) {
                if (sgn != k[7]) { KbW(i, 6, tn); KbW(i, 7, sgn); KbW(i, 1, sgn * KB_MIN); }   // a new tap
                else { KbW(i, 1, sgn * Min(KB_FULL, Abs(k[1]) + (KB_FULL - KB_MIN) / KB_RISE * dtv)); }   // held: ramp up
            } else if (k[7] == 0 || (tn - k[6]) >= KB_TAP) {   // released and the tap's time over
                KbW(i, 7, 0); KbW(i, 1, 0);
            }
            return k[1];
        }

        // the pilot's axes through the shapers, and the holds released or captured
        void Stick(IAscEnv e) {
            var l = (ListValue)pilotS;
            double qL = s1 ? QMAX1 : QMAX, yL = s1 ? YMAX1 : YMAX;
            Vector3d wd = Mul(wRaw, 57.2958);
            // Fm runs before any Catch, so the rate a new hold is seeded with and the capture rate
            // errors are this tick's.
            Vector3d ew = wd - Fm(e);
            double a = 0, b = 0, c = 0;
            // Every axis goes through its shaper each tick, even with its channel off, so the
            // shaper timing stays current.
            double rp = Kb(0, Num(l[0])), ry = Kb(1, Num(l[1])), rr = Kb(2, Num(l[2]));
            if (cp) {
                a = Shape(rp, qL, s1 ? EXP : EXP2P);
                if (a != 0) { hp.on = false; W("hpOn"); hp.T = -1; hp.hasT = true; W("hpT"); }
                else if (!hp.on && CapOk(hp, Abs(Vdot(ew, Star(fq))))) { hp.on = true; W("hpOn"); Catch(e, hp); }
            }
            if (cr) {
                b = Shape(ry, RMAX, EXP);
                c = Shape(rr, yL, EXP);
                if (b != 0 || c != 0) {
                    hr.on = false; W("hrOn"); hr.T = -1; hr.hasT = true; W("hrT");
                    if (b != 0 || HY_ON == 0) { hy.on = false; W("hyOn"); }
                    else if (!hy.on && Abs(Vdot(wd, Fore(fq))) < HY_W) { HyCatch(e); }   // yaw only, rolling slowly: hold the roll
                } else {
                    hy.on = false; W("hyOn");
                    if (!hr.on && CapOk(hr, Max(Abs(Vdot(ew, Fore(fq))), Abs(Vdot(ew, Top(fq)))))) { hr.on = true; W("hrOn"); Catch(e, hr); }
                }
            }
            stk[0] = a; stk[1] = b; stk[2] = c; W("stk");
        }

        // one channel's PI: the integrator held while the output is saturated in the error's direction
        double PI(int i, double er, double kc, double dt) {
            var v = er * kc + iv[i];
            // The integrator freezes only when the unclipped output is at or past 1 with the
            // error's sign, so it still unwinds out of saturation. Each step adds er*kc*dt/TI,
            // held within IMAX.
            if (!(Abs(v) >= 1) || !(v * er > 0)) { iv[i] = Clip(iv[i] + er * kc * dt / TI, IMAX); iw[i] = true; }
            return Clip(er * kc + iv[i], 1);
        }
        // the same with a given feed-forward term x in place of the proportional term
        double PS(int i, double x, double er, double kc, double dt) {
            var v = x + iv[i];
            if (!(Abs(v) >= 1) || !(v * er > 0)) { iv[i] = Clip(iv[i] + er * kc * dt / TI, IMAX); iw[i] = true; }
            return Clip(x + iv[i], 1);
        }
        void ShW(int i, double v) { sh[i] = v; shw[i] = true; }

        // profile j toward the target rate tg, started at the rate wn, with the acceleration limited
        // to AF times the authority am; returns the acceleration
        double Sh(int j, double tg, double wn, double am, double dt) {
            var i = 5 * j;
            // A profile that is just switched on starts at the measured rate wn, so the command
            // does not step.
            if (sh[i] == 0) { ShW(i, 1); ShW(i + 1, wn); ShW(i + 2, wn); ShW(i + 3, 0); ShW(i + 4, 0); }
            // Example: TF 0.5 with the target 10 deg/s ahead gives 20 deg/s², then limited to
            // AF*am.
            var acc = Clip((tg - sh[i + 1]) / TF, AF * am);
            ShW(i + 1, sh[i + 1] + acc * dt);
            // Order matters here: the lag reads last tick's acceleration in slot i+4 before the
            // next line overwrites it. The lagged rate in slot i+2 integrates the lagged
            // acceleration, and Run reads that slot (sh[2], sh[7], sh[12]).
            ShW(i + 3, sh[i + 3] + (sh[i + 4] - sh[i + 3]) * Min(1, dt / TG));
            ShW(i + 4, acc);
            ShW(i + 2, sh[i + 2] + sh[i + 3] * dt);
            return acc;
        }
        /// <summary>
        /// Writes only on a change, so an idle profile adds nothing to Commit.
        /// </summary>
        void ShOff(int j) { if (sh[5*j] != 0) { ShW(5*j, 0); } }   // reset the profile when it's off

        public void Run(IAscEnv e, ListValue inp) {
            if (inp.Count != 10) {
                throw new System.ArgumentException("ASCCSSTICK: " + inp.Count + " inputs, want " + 10);
            }
            Load(e);
            if (law != "A") { throw new System.InvalidOperationException("ASCCSSTICK: the law is '" + law + "', not A"); }
            now = Num(inp[0]);
            fq = e.Rot(inp[1]); wRaw = e.Vec(inp[2]); vs = e.Vec(inp[3]); vo = e.Vec(inp[4]); up = e.Vec(inp[5]);
            pilotS = inp[6]; authIn = inp[7]; met = Num(inp[8]); dynp = Num(inp[9]);
            act = 0; stopMsg = ""; logText = "";

            // durT is floored at 1 ms so a repeated timestamp never divides by zero. this.t still
            // holds the previous tick's time here.
            var t = now; var durT = Max(t - this.t, 1e-3); this.t = t; W("t");
            n += 1; W("n");
            Vector3d fc = Fore(fq), fd = Top(fq), fe = Star(fq), fg = Mul(fe, -1);   // forward, top, star
            Vector3d wd = Mul(wRaw, 57.2958);   // the angular speed in deg/s
            // Authority is refreshed only every AUTH_N ticks, and only then must inp[7] be a list.
            if (Mod(n, AUTH_N) == 0) {
                var va = authIn as ListValue;
                if (va == null) { throw new System.ArgumentException("ASCCSSTICK: no FBWAUTH on an authority tick (n " + KStr(n) + ")"); }
                authS = authIn; W("auth");
                for (int i = 0; i < 3; i++) { authD[i] = Num(va[i]); }
            }
            // Stick runs before the errors and targets because it sets stk and turns holds on or
            // off.
            Stick(e);

            var g = Err(fc, fd, fe, tgt);
            Vector3d ep = g, er = g;    // a channel's error: its held error while its hold is on
            if (cp && hp.on) { ep = Err(fc, fd, fe, Held(e, hp)); }
            if (cr && hr.on) { er = Err(fc, fd, fe, Held(e, hr)); }
            var pitOnly = cr && !cp;
            Vector3d cel = new Vector3d();
            if (pitOnly) {
                // Pitch-only error: the cross of the vessel's stick axis (tb3 in its star, top and
                // fore axes) with the target's.
                cel = Mul(Star(tgt), tb3.x) + Mul(Top(tgt), tb3.y) + Mul(Fore(tgt), tb3.z);        // the target's stick axis
                ep = Vcrs(Mul(fe, tb3.x) + Mul(fd, tb3.y) + Mul(fc, tb3.z), cel);
            }

            // Gains drop on long ticks: WARP_KT 2, T 0.1, durT 0.5 gives chp 0.4, while ticks up
            // to 0.2 s keep 1.
            var chp = Min(1.0, WARP_KT * T / durT); var chr = Min(1.0, WARP_KT * TC / durT);
            var tgs = Tg(e, chp);             // the target rates: pitch, roll, yaw
            var d = Mul(Mul(Mul(fg, pitOnly ? 0 : Vdot(ep, fg)), cp ? chr : chp)
                      + Mul(Mul(fc, Vdot(er, fc)) + Mul(fd, Vdot(er, fd)), cr ? chr : chp), 57.2958 * KA);
            // Scaled as a vector so the correction keeps its direction.
            if (d.magnitude > WAUTO) { d = Mul(d, WAUTO / d.magnitude); }
            var ws = Vdot(d, fg) + (cp ? Ff(hp, fg) : Vdot(wf, fg));    // the rate wanted in pitch
            if (pitOnly) { ws = Clip(Vdot(ep, fg) * 57.2958 * KA * chp, WAUTO) + Vdot(wf - Mul(cel, Vdot(wf, cel)), fg); }
            var wr = Vdot(d, fc) + (cr ? Ff(hr, fc) : Vdot(wf, fc));
            var wy = Vdot(d, fd) + (cr ? Ff(hr, fd) : Vdot(wf, fd));
            // Overrides in order: a deflected stick wins, and an unheld, undeflected channel
            // targets 0.
            if (cp && stk[0] != 0) { ws = stk[0]; }
            if (cp && stk[0] == 0 && !hp.on) { ws = 0; }
            if (cr && stk[1] == 0 && stk[2] == 0 && !hr.on) { wr = wy = 0; }
            if (cr) { if (stk[1] != 0 || stk[2] != 0) { wr = -stk[1]; wy = stk[2]; } }

            var sa = Vdot(wd, fg); var sc = Vdot(wd, fc); var sd = Vdot(wd, fd);   // the measured pitch, roll and yaw rates
            var raa = (cp && (stk[0] != 0 || !hp.on));   // a channel runs on its profile while steered or not held
            var rca = (cr && (stk[1] != 0 || stk[2] != 0 || !hr.on));
            if (raa) {
                var au = Max(authD[0] * ks[0], AMIN);
                var ad = Sh(0, tgs[0], sa, au, durT);
                // The lagged profile rate replaces the pitch target, and the profile acceleration
                // is fed forward.
                ws = sh[2];
                cmdP = PS(0, (ad + (ws - sa) * chp / TC) / au, (ws - sa) / (TC * au), chr, durT);
            } else if (cp) {
                ShOff(0); cmdP = PI(0, (ws - sa) / (TC * Max(authD[0] * ks[0], AMIN)), chr, durT);
            } else {
                ShOff(0); cmdP = PI(0, (ws - sa) / (T * Max(authD[0] * AUTH_K, AMIN)), chp, durT);
            }
            if (rca) {                    // roll and yaw profiles in the stick frame
                var ar = Max(authD[1] * ks[1], AMIN); var aw = Max(authD[2] * ks[2], AMIN);
                var wrc = tgs[1];
                var wyc = tgs[2];
                // Rotates the guidance targets into the stick frame (cosine tbC, sine tbS).
                // Deflected stick rates are used as they stand.
                if (stk[1] == 0 && stk[2] == 0) { wrc = tgs[1] * tbC + tgs[2] * tbS; wyc = tgs[2] * tbC - tgs[1] * tbS; }
                // Stick-frame acceleration limits keep both vessel-axis components within ar and
                // aw. The 1e-6 floor covers tbS of 0.
                var oa1 = Min(ar / tbC, aw / Max(Abs(tbS), 1e-6));
                var oa2 = Min(aw / tbC, ar / Max(Abs(tbS), 1e-6));
                var ab = Sh(1, wrc, sc * tbC + sd * tbS, oa1, durT);
                var ae = Sh(2, wyc, sd * tbC - sc * tbS, oa2, durT);
                var qa = sh[7]; var qc = sh[12];
                // The inverse rotation takes the profile rates and accelerations back to the
                // vessel's axes.
                wr = tbC * qa - tbS * qc; wy = tbS * qa + tbC * qc;    // both rates in the vessel's frame
                var ge = tbC * ab - tbS * ae; var gf = tbS * ab + tbC * ae;
                cmdR = PS(1, 0 - (ge + (wr - sc) * chp / TC) / ar, 0 - (wr - sc) / (TC * ar), chr, durT);
                cmdY = PS(2, (gf + (wy - sd) * chp / TC) / aw, (wy - sd) / (TC * aw), chr, durT);
            } else if (cr) {
                ShOff(1); ShOff(2); cmdR = PI(1, -(wr - sc) / (TC * Max(authD[1] * ks[1], AMIN)), chr, durT); cmdY = PI(2, (wy - sd) / (TC * Max(authD[2] * ks[2], AMIN)), chr, durT);
            } else {
                ShOff(1); ShOff(2); cmdR = PI(1, -(wr - sc) / (T * Max(authD[1] * AUTH_K, AMIN)), chp, durT); cmdY = PI(2, (wy - sd) / (T * Max(authD[2] * AUTH_K, AMIN)), chp, durT);
            }
            if (dcRY != 0 || dcYR != 0) {   // decouple roll and yaw
                // Solves the two coupled equations, and needs dcRY*dcYR other than 1. Example:
                // both 0.5 give a divisor of 0.75.
                var ax = 1 - dcRY * dcYR;
                var ir = (0 - cmdR - dcRY * cmdY) / ax; var iy = (cmdY + dcYR * cmdR) / ax;
                cmdR = Clip(0 - ir, 1); cmdY = Clip(iy, 1);
            }
            // Fin throws before u is set, so a non-finite command is never stored.
            Fin(cmdP, "cmdP"); Fin(cmdR, "cmdR"); Fin(cmdY, "cmdY");
            u[0] = cmdP; u[1] = cmdR; u[2] = cmdY; W("u");

            if (ret) {   // the retarget ends when on target and settled, or on timeout
                var dp = g.magnitude * 57.2958; var rs = (wd - wf).magnitude;
                if ((dp < RET_DEG && rs < RET_W) || (t - rt0) > RET_T) { stop = true; act |= 1; stopMsg = "AUTO: " + KStr(Round(dp, 2)) + " DEG, " + KStr(Round(rs, 2)) + " DEG/S"; }
            }
            if (csv != "" && Mod(n, LOG_EVERY) == 0) {
                rowV[0] = t; rowV[1] = ws; rowV[2] = wr; rowV[3] = wy; rowV[4] = sa;
                rowV[5] = sc; rowV[6] = sd; rowV[7] = Vdot(ep, fg) * 57.2958; rowV[8] = Vdot(er, fc) * 57.2958; rowV[9] = Vdot(er, fd) * 57.2958;
                // On the stopping tick the row is not buffered. Bit 2 is set instead and the row
                // values stay in Out.
                if (stop) { act |= 2; } else { Row(); }
            }
        }

        void Row() {
            // No separator before the first row of a buffer. Each row has 30 fields, and dynp is
            // turned from atmospheres into kPa.
            buf = buf + (bufn == 0 ? "" : "\n")
                + KStr(Round(rowV[0], 2)) + "," + KStr(Round(met, 2)) + "," + law + "," + KStr(Round(dynp * ATMTOKPA, 2)) + "," + (cp ? "1" : "0") + "," + (cr ? "1" : "0") + ","
                + (hp.on ? "1" : "0") + "," + (hr.on ? "1" : "0") + "," + KStr(Round(stk[0], 3)) + "," + KStr(Round(stk[1], 3)) + "," + KStr(Round(stk[2], 3)) + ","
                + KStr(Round(rowV[1], 3)) + "," + KStr(Round(rowV[2], 3)) + "," + KStr(Round(rowV[3], 3)) + "," + KStr(Round(rowV[4], 3)) + "," + KStr(Round(rowV[5], 3)) + "," + KStr(Round(rowV[6], 3)) + ","
                + KStr(Round(rowV[7], 3)) + "," + KStr(Round(rowV[8], 3)) + "," + KStr(Round(rowV[9], 3)) + ","
                + KStr(Round(u[0], 4)) + "," + KStr(Round(u[1], 4)) + "," + KStr(Round(u[2], 4)) + ","
                + KStr(Round(iv[0], 4)) + "," + KStr(Round(iv[1], 4)) + "," + KStr(Round(iv[2], 4)) + ","
                + KStr(Round(authD[0], 2)) + "," + KStr(Round(authD[1], 2)) + "," + KStr(Round(authD[2], 2)) + "," + (ret ? "1" : "0");
            W("buf");
            bufn += 1; W("bufn");
            // At FLUSH rows the buffer moves to logText with bit 4 set, and restarts empty.
            if (bufn >= FLUSH) { act |= 4; logText = buf; buf = ""; bufn = 0; }
        }

        static ListValue L3(double[] a) {
            var l = new ListValue();
            for (int i = 0; i < 3; i++) { l.Add(ScalarValue.Create(a[i])); }
            return l;
        }
        static bool Pre(string k, string p) => k.StartsWith(p, StringComparison.OrdinalIgnoreCase);

        // the value to write back for a key: the run state, or a hold's field by its prefix
        Structure Val(IAscEnv e, string k) {
            switch (k) {
            case "t": return ScalarValue.Create(t);
            case "n": return ScalarValue.Create(n);
            case "auth": return authS;
            case "stk": return L3(stk);
            case "u":   return L3(u);
            case "buf": return new StringValue(buf);
            case "bufn": return ScalarValue.Create(bufn);
            }
            // Prefixes match case-blind, like the write set, but the suffix test below is exact.
            Hold o = Pre(k, "hp") ? hp
                   : Pre(k, "hr") ? hr
                   : Pre(k, "hy") ? hy
                   : Pre(k, "fm") ? fm : null;
            if (o == null) { throw new System.InvalidOperationException("no key " + k); }
            var x = k.Substring(2);
            if (x == "") { return e.MakeDir(o.q); }
            if (x == "On") { return new BooleanValue(o.on); }
            if (x == "k") { return ScalarValue.Create(o.k); }
            if (x == "T") { return ScalarValue.Create(o.T); }
            if (x == "w") { return e.MakeVec(o.w); }
            if (x == "d") { return e.MakeDir(o.d); }
            throw new System.InvalidOperationException("no key " + k);
        }

        public void Commit(IAscEnv e) {
            // Keys go back in first-write order. The lists lent by Load are then changed in place,
            // only at flagged entries.
            foreach (var k in wr) { lx[new StringValue(k)] = Val(e, k); }
            {   // the 'i list, written in place
                var rs = (ListValue)iS;
                for (int i = 0; i < 3; i++) {
                    if (iw[i]) { rs[i] = ScalarValue.Create(iv[i]); }
                }
            }
            {   // the 'sh list, written in place
                var rs = (ListValue)shS;
                for (int i = 0; i < 15; i++) {
                    if (shw[i]) { rs[i] = ScalarValue.Create(sh[i]); }
                }
            }
            {   // the 'kb list of lists, written in place: kb[i][0] is a boolean
                var rs = (ListValue)kbS;
                for (int i = 0; i < 3; i++) {
                    var r = (ListValue)rs[i];
                    for (int j = 0; j < 8; j++) {
                        if (kbw[i][j]) { r[j] = j == 0 ? (Structure)new BooleanValue(kb[i][0] != 0) : ScalarValue.Create(kb[i][j]); }
                    }
                }
            }
        }

        // the result list: the commands, the action bits, the stop message, the row values and the log text
        public ListValue Out() {
            // 15 items: three commands, act (1 stop, 2 stop-tick row, 4 flush), the stop message,
            // ten row values, the log text.
            var l = new ListValue();
            l.Add(ScalarValue.Create(cmdP));
            l.Add(ScalarValue.Create(cmdR));
            l.Add(ScalarValue.Create(cmdY));
            l.Add(ScalarValue.Create(act));
            l.Add(new StringValue(stopMsg));
            for (int i = 0; i < 10; i++) { l.Add(ScalarValue.Create(rowV[i])); }
            l.Add(new StringValue(logText));
            return l;
        }
    }
}
