/*
 * Computes an aircraft's load factor, the angle of attack that gives a wanted load factor, and a
 * rate-limited angle-of-attack command. Load reads constants and tables from the script
 * environment, with tables taken from GrCache when unchanged; mode 1 also loads the command state
 * and the GR lexicon, and mode 2 loads the bisection count. Run then goes to Nz, Afn or Fcs, and
 * each of these first takes static pressure from its input array. Steps that change state the
 * caller must keep (the density hint, the pseudo-Reynolds reference, the command) put their names
 * in Dirty, and Commit writes those back, so the order is Load, Run, Commit.
 */
using System.Collections.Generic;

namespace TelviRia {
    using kOS.Safe.Encapsulation;

    public class GrtlsGuid
    {
        /// <summary>
        /// Base of the power in LogInterpE; Load does not set it. With CE equal to Math.E, the
        /// result is the geometric interpolation between the two table values.
        /// </summary>
        public double CE;
        /// <summary>
        /// Scales every load factor NzK returns and divides the target in AlphaForNz; Load replaces
        /// the default 1 with GR_NZK.
        /// </summary>
        double GR_NZK = 1;

        // ---- Load ----
        double ATM, G0, GAMMA, MASS_K, K_LIFT, K_PAR, PAR_W_WING, PAR_W_FUS, PAR_W_CTL, PAR_SHIFT, PR_SHARE,
               SB_V, SB_V_FULL;
        bool SB_ON;
        double[][] LIFT_CURVE, LIFT_MACH, WING_PAR_A, WING_PAR_M, FUS_PAR_A, FUS_PAR_M, CTL_PAR_A, CTL_PAR_M,
                   CD_FIX, SB_FRAC, PSEUDORE;
        double[][] RHO;
        bool SS_ON, GR_NZ_ALIM_RTLS, GR_AERO_FIX_ON;
        double[][] GR_AERO_FIX;
        double SS_NZ, SS_ALPHA, SS_ALPHA_LO, GR_NZ_ITERS, GR_ALPHA_RATE, GR_ALPHA_NZ_LO,
               GR_DITCH_HDTD, GR_DITCH_TAU, GR_DITCH_K, GR_DITCH_ALPMAX, GR_BAIL_ALPMAX, GR_NZ_ALIM;
        double HINT_RHO, PR_REF;       // the density table's search hint, and the pseudo-Reynolds reference memo (negative = not computed)
        public Lexicon GR;
        /// <summary>
        /// Copies of the GR lexicon entries, read only in mode 1; FcsK changes only G_ACMD.
        /// </summary>
        double G_ALPCMD, G_IPHASE, G_CONT, G_NZC, G_ALPREC, G_ACMD;
        /// <summary>
        /// Set by Load from its mode and checked by Fcs and Afn, so neither runs on fields that
        /// mode did not load.
        /// </summary>
        bool fcs, afn;
        double ps;                     // static pressure, supplied with each call

        /// <summary>
        /// Names of changed outputs, in order of first change; dirtySet stops repeats. Commit reads
        /// it but does not clear it.
        /// </summary>
        public List<string> Dirty = new List<string>();
        readonly HashSet<string> dirtySet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // ---- numeric helpers, angles in degrees ----
        static double Sin(double d) => System.Math.Sin(d * System.Math.PI / 180.0);
        static double Cos(double d) => System.Math.Cos(d * System.Math.PI / 180.0);
        static double Tan(double d) => System.Math.Tan(d * System.Math.PI / 180.0);
        static double Min(double a, double b) => System.Math.Min(a, b);
        static double Max(double a, double b) => System.Math.Max(a, b);
        static double Sqrt(double a) => System.Math.Sqrt(a);
        /// <summary>
        /// Median of the three, which clamps a into the range between b and c: Midval(5, -2, 2)
        /// gives Max(Min(5, 2), -2) = 2.
        /// </summary>
        static double Midval(double a, double b, double c) => Max(Min(a, Max(b, c)), Min(b, c));

        /// <summary>
        /// Accepts only a ScalarValue; anything else, null included, throws InvalidCastException
        /// that names its type.
        /// </summary>
        public static double Num(Structure s)
        {
            if (s is ScalarValue sv) return sv.GetDoubleValue();
            throw new System.InvalidCastException("not a number: " + (s == null ? "null" : s.GetType().Name));
        }
        public static bool Bool(Structure s) => s is BooleanValue bv ? bv.Value : throw new System.InvalidCastException("not a boolean: " + (s == null ? "null" : s.GetType().Name));
        /// <summary>
        /// Guards each value before it goes back to the script, throwing with the value's name for
        /// NaN or either infinity.
        /// </summary>
        public static double Fin(double x, string n) => (double.IsNaN(x) || double.IsInfinity(x)) ? throw new System.ArithmeticException("non-finite " + n) : x;

        void W(string n) { if (dirtySet.Add(n)) Dirty.Add(n); }

        static double S(IGrEnv e, string n) => Num(e.Get(n));
        static bool B(IGrEnv e, string n) => Bool(e.Get(n));

        // a list of numeric rows, reused while the same list object with the same length is passed in
        static double[][] Tab(IGrEnv e, GrCache c, string name)
        {
            var l = e.Get(name) as ListValue ?? throw new System.InvalidCastException(name + " is not a list");
            if (c.Tabs.TryGetValue(name, out var hit) && ReferenceEquals(hit[0], l) && (int)hit[1] == l.Count)
                return (double[][])hit[2];
            var t = new double[l.Count][];
            for (int i = 0; i < l.Count; i++)
            {
                var row = (ListValue)l[i];
                t[i] = new double[row.Count];
                for (int j = 0; j < row.Count; j++) t[i][j] = Num(row[j]);
            }
            c.Tabs[name] = new object[] { l, l.Count, t };
            return t;
        }

        /// <summary>
        /// Looks the key up as a StringValue and throws KeyNotFoundException naming it when absent.
        /// </summary>
        static Structure Key(Lexicon l, string k)
        {
            var s = new StringValue(k);
            if (!l.ContainsKey(s)) throw new KeyNotFoundException("GR has no " + k);
            return l[s];
        }

        /// <summary>
        /// Maps a dirty name, matched without regard to case, to its current field value; an
        /// unknown name throws.
        /// </summary>
        public Structure Out(string n) => n.ToUpperInvariant() switch
        {
            "EPR_HINT_RHO" => ScalarValue.Create(Fin(this.HINT_RHO, n)),
            "EPR_PR_REF" => ScalarValue.Create(Fin(this.PR_REF, n)),
            "GR[ACMD]" => ScalarValue.Create(Fin(G_ACMD, n)),
            _ => throw new System.ArgumentException("not a written value: " + n),
        };

        public void Commit(IGrEnv e)
        {
            // If Out throws on any value, the exception comes before the first Set, so the
            // environment gets either all the values or none.
            var vals = new List<Structure>(Dirty.Count);
            foreach (var n in Dirty) vals.Add(Out(n));   // every value computed before the first write
            for (int i = 0; i < Dirty.Count; i++)
            {
                // This exact spelling is the one FcsK records, and only mode 1 loads GR, which
                // FcsK needs.
                if (Dirty[i] == "GR[acmd]")
                    GR[new StringValue("acmd")] = vals[i];   // written into the loaded GR lexicon itself
                else e.Set(Dirty[i], vals[i]);
            }
        }

        /// <summary>
        /// Mode 1 loads the command state, mode 2 the bisection count, and any other mode only the
        /// common set. A missing or wrongly typed variable throws partway through and leaves the
        /// fields read before it updated.
        /// </summary>
        public void Load(IGrEnv e, GrCache c, int mode)
        {
            fcs = mode == 1;
            afn = mode == 2;
            ATM = S(e, "EPR_ATM"); G0 = S(e, "EPR_G0"); GAMMA = S(e, "EPR_GAMMA"); MASS_K = S(e, "EPR_MASS_K");
            K_LIFT = S(e, "EPR_K_LIFT"); K_PAR = S(e, "EPR_K_PAR"); PAR_W_WING = S(e, "EPR_PAR_W_WING"); PAR_W_FUS = S(e, "EPR_PAR_W_FUS"); PAR_W_CTL = S(e, "EPR_PAR_W_CTL"); PAR_SHIFT = S(e, "EPR_PAR_SHIFT");
            PR_SHARE = S(e, "EPR_PR_SHARE"); SB_V = S(e, "EPR_SB_V"); SB_V_FULL = S(e, "EPR_SB_V_FULL"); SB_ON = B(e, "EPR_SB_ON");
            LIFT_CURVE = Tab(e, c, "EPR_LIFT_CURVE"); LIFT_MACH = Tab(e, c, "EPR_LIFT_MACH");
            WING_PAR_A = Tab(e, c, "EPR_WING_PAR_A"); WING_PAR_M = Tab(e, c, "EPR_WING_PAR_M");
            FUS_PAR_A = Tab(e, c, "EPR_FUS_PAR_A"); FUS_PAR_M = Tab(e, c, "EPR_FUS_PAR_M");
            CTL_PAR_A = Tab(e, c, "EPR_CTL_PAR_A"); CTL_PAR_M = Tab(e, c, "EPR_CTL_PAR_M");
            CD_FIX = Tab(e, c, "EPR_CD_FIX"); SB_FRAC = Tab(e, c, "EPR_SB_FRAC"); PSEUDORE = Tab(e, c, "EPR_PSEUDORE"); RHO = Tab(e, c, "EPR_RHO");
            HINT_RHO = S(e, "EPR_HINT_RHO"); PR_REF = S(e, "EPR_PR_REF");
            SS_ON = B(e, "SS_ON"); GR_NZK = S(e, "GR_NZK");
            GR_AERO_FIX_ON = B(e, "GR_AERO_FIX_ON"); GR_AERO_FIX = Tab(e, c, "GR_AERO_FIX");
            // Mode 2 stops here, so SS_NZ, the ditch and limit constants and GR keep whatever
            // values they had before.
            if (mode == 2) { GR_NZ_ITERS = S(e, "GR_NZ_ITERS"); return; }
            if (mode != 1) return;
            SS_NZ = S(e, "SS_NZ"); SS_ALPHA = S(e, "SS_ALPHA"); SS_ALPHA_LO = S(e, "SS_ALPHA_LO");
            GR_NZ_ITERS = S(e, "GR_NZ_ITERS");
            GR_ALPHA_RATE = S(e, "GR_ALPHA_RATE"); GR_ALPHA_NZ_LO = S(e, "GR_ALPHA_NZ_LO");
            GR_DITCH_HDTD = S(e, "GR_DITCH_HDTD"); GR_DITCH_TAU = S(e, "GR_DITCH_TAU"); GR_DITCH_K = S(e, "GR_DITCH_K"); GR_DITCH_ALPMAX = S(e, "GR_DITCH_ALPMAX"); GR_BAIL_ALPMAX = S(e, "GR_BAIL_ALPMAX"); GR_NZ_ALIM = S(e, "GR_NZ_ALIM");
            GR_NZ_ALIM_RTLS = B(e, "GR_NZ_ALIM_RTLS");
            GR = e.Get("GR") as Lexicon ?? throw new System.InvalidCastException("GR is not a lexicon");
            G_ALPCMD = Num(Key(GR, "alpcmd")); G_IPHASE = Num(Key(GR, "iphase")); G_CONT = Num(Key(GR, "cont")); G_NZC = Num(Key(GR, "nzc")); G_ALPREC = Num(Key(GR, "alprec")); G_ACMD = Num(Key(GR, "acmd"));
        }

        // ---- atmosphere ----
        // log-linear interpolation in a [x, value] table, searching from the hint; iout is the bracket found
        double LogInterpE(double[][] tab, double x, double hint, out double iout)
        {
            int n = tab.Length;
            if (x <= tab[0][0]) { iout = 0; return tab[0][1]; }
            if (x >= tab[n - 1][0]) { iout = n - 2; return 0; }
            double i = Max(0, Min(hint, n - 2));
            while (!(i <= 0) && !(tab[(int)i][0] <= x)) i--;
            while (!(i >= n - 2) && !(tab[(int)i + 1][0] >= x)) i++;
            double x0 = tab[(int)i][0], x1 = tab[(int)i + 1][0];
            double v0 = tab[(int)i][1], v1 = tab[(int)i + 1][1];
            iout = i;
            if (v0 <= 0 || v1 <= 0) return 0;
            double t = (x - x0) / (x1 - x0);
            return System.Math.Pow(CE, System.Math.Log(v0) + t * (System.Math.Log(v1) - System.Math.Log(v0)));
        }

        /// <summary>
        /// Keeps the bracket as the next call's hint and marks it for Commit, so later lookups
        /// start near the last altitude.
        /// </summary>
        double Rho(double altm)
        {
            double r = LogInterpE(RHO, altm, HINT_RHO, out double i);
            HINT_RHO = i;
            W("EPR_HINT_RHO");
            return r;
        }

        /// <summary>
        /// Divides by the speed of sound sqrt(GAMMA*p/rho), with p the static pressure from the
        /// call. Example: GAMMA 1.4, p 101325, rho 1.225 gives about 340.3, so vrel 680 gives about
        /// Mach 2. A pressure or density of 0 or less gives 0.
        /// </summary>
        double MachFrom(double altm, double vrel, double rh)
        {
            double p = ps;
            if (p <= 0 || rh <= 0) return 0;
            return vrel / Sqrt(GAMMA * p / rh);
        }

        /// <summary>
        /// Runs a density lookup, so each call also moves the hint.
        /// </summary>
        double Mach(double altm, double vrel) => MachFrom(altm, vrel, Rho(altm));

        // ---- curves: rows are [x, value, inTangent, outTangent] ----
        static double Hermite(double[][] keys, double x)
        {
            int n = keys.Length;
            if (x <= keys[0][0]) return keys[0][1];
            if (x >= keys[n - 1][0]) return keys[n - 1][1];
            for (int i = 1; i < n; i++)
            {
                if (keys[i][0] >= x)
                {
                    double x0 = keys[i - 1][0], y0 = keys[i - 1][1];
                    double x1 = keys[i][0], y1 = keys[i][1];
                    double dx = x1 - x0;
                    double t = (x - x0) / dx;
                    double m0 = keys[i - 1][3] * dx, m1 = keys[i][2] * dx;
                    double t2 = t * t, t3 = t2 * t;
                    return (2 * t3 - 3 * t2 + 1) * y0 + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * y1 + (t3 - t2) * m1;
                }
            }
            // Reached when x is NaN, since every comparison above is then false.
            return keys[n - 1][1];
        }

        /// <summary>
        /// A negative PR_REF means not yet computed; the curve value at 1 is stored once and marked
        /// for Commit, so later calls reuse it.
        /// </summary>
        double PrRef()
        {
            if (PR_REF < 0)
            {
                PR_REF = Hermite(PSEUDORE, 1);
                W("EPR_PR_REF");
            }
            return PR_REF;
        }

        /// <summary>
        /// Up to 1 the ratio to the reference counts in full; above 1 only PR_SHARE of the excess
        /// counts. Example: a ratio of 1.4 with PR_SHARE 0.5 gives 1.2.
        /// </summary>
        double PrMult(double rhov)
        {
            double m = Hermite(PSEUDORE, rhov) / PrRef();
            if (m <= 1) return m;
            return 1 + PR_SHARE * (m - 1);
        }

        /// <summary>
        /// Index of the first key whose x is at or above x, with 0 below the range and n at or past
        /// the end. Example: key x values 0, 0.5, 1 and x 0.7 give 2.
        /// </summary>
        static int Bracket(double[][] keys, double x)
        {
            int n = keys.Length;
            if (x <= keys[0][0]) return 0;
            if (x >= keys[n - 1][0]) return n;
            for (int i = 1; i < n; i++)
                if (keys[i][0] >= x) return i;
            return n;
        }

        // the Hermite segment ending at row id (id from Bracket, possibly shifted)
        static double HermAt(double[][] keys, double x, double id)
        {
            if (id <= 0) return keys[0][1];
            int n = keys.Length;
            if (id >= n) return keys[n - 1][1];
            int i = (int)id;
            double x0 = keys[i - 1][0], y0 = keys[i - 1][1];
            double x1 = keys[i][0], y1 = keys[i][1];
            double dx = x1 - x0;
            double t = (x - x0) / dx;
            double m0 = keys[i - 1][3] * dx, m1 = keys[i][2] * dx;
            double t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * y0 + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * y1 + (t3 - t2) * m1;
        }

        // ---- aerodynamics ----
        double[] Polar(double aoa, double mach)
        {
            double aTan = Max(0, Min(89, aoa));
            double s = Sin(Max(0, Min(90, aoa)));
            double ia = Bracket(LIFT_CURVE, s);
            double im = Bracket(LIFT_MACH, mach);
            double ip = Max(0, System.Math.Floor(ia - PAR_SHIFT));
            double cl = K_LIFT * HermAt(LIFT_CURVE, s, ia) * HermAt(LIFT_MACH, mach, im);
            double par = K_PAR * (PAR_W_WING * HermAt(WING_PAR_A, s, ip) * HermAt(WING_PAR_M, mach, im)
                                + PAR_W_FUS * HermAt(FUS_PAR_A, s, ip) * HermAt(FUS_PAR_M, mach, im)
                                + PAR_W_CTL * HermAt(CTL_PAR_A, s, ip) * HermAt(CTL_PAR_M, mach, im));
            return new double[] { cl * MASS_K, (cl * Tan(aTan) + par) * MASS_K };
        }

        double Cla(double aoa, double mach) => Polar(aoa, mach)[0];
        double Cda(double aoa, double mach) => Polar(aoa, mach)[1];

        /// <summary>
        /// Returns 0 when the speedbrake is off or speed is at or above SB_V. Otherwise k rises
        /// linearly to 1 at SB_V_FULL and is capped there (SB_V 200, SB_V_FULL 100, speed 150 gives
        /// 0.5). The Mach table is held at its ends and interpolated linearly between rows.
        /// </summary>
        double SbFrac(double mach, double spd)
        {
            if (!SB_ON || spd >= SB_V) return 0;
            double k = Min(1, (SB_V - spd) / (SB_V - SB_V_FULL));
            double[][] t = SB_FRAC;
            double f = t[t.Length - 1][1];
            if (mach <= t[0][0]) f = t[0][1];
            else if (mach < t[t.Length - 1][0])
            {
                for (int i = 1; i < t.Length; i++)
                {
                    if (mach <= t[i][0])
                    {
                        f = t[i - 1][1] + (t[i][1] - t[i - 1][1]) * (mach - t[i - 1][0]) / (t[i][0] - t[i - 1][0]);
                        break;
                    }
                }
            }
            return f * k;
        }

        double CdFix(double mach)
        {
            double[][] t = CD_FIX;
            int n = t.Length;
            if (mach <= t[0][0]) return t[0][1];
            if (mach >= t[n - 1][0]) return t[n - 1][1];
            // The row index comes from the spacing of the first two rows, so rows must be evenly
            // spaced in Mach for the right segment to be chosen. Example: rows at 0, 0.5, 1.0 and
            // Mach 0.7 give floor(1.4) = 1.
            int i = (int)Min(System.Math.Floor((mach - t[0][0]) / (t[1][0] - t[0][0])), n - 2);
            return t[i][1] + (t[i + 1][1] - t[i][1]) * (mach - t[i][0]) / (t[i + 1][0] - t[i][0]);
        }

        double CdaEntry(double aoa, double mach, double spd) => Cda(aoa, mach) * (1 + CdFix(mach)) * (1 + SbFrac(mach, spd));

        /// <summary>
        /// Same evenly spaced linear lookup as CdFix, on angle of attack; column 1 scales lift and
        /// column 2 scales drag.
        /// </summary>
        double AeroFix(double aoa, int j)
        {
            double[][] t = GR_AERO_FIX;
            int n = t.Length;
            if (aoa <= t[0][0]) return t[0][j];
            if (aoa >= t[n - 1][0]) return t[n - 1][j];
            int i = (int)Min(System.Math.Floor((aoa - t[0][0]) / (t[1][0] - t[0][0])), n - 2);
            return t[i][j] + (t[i + 1][j] - t[i][j]) * (aoa - t[i][0]) / (t[i + 1][0] - t[i][0]);
        }

        /// <summary>
        /// Load factor = (CL*cos a + CD*pr*sin a)*q/G0, with the pseudo-Reynolds factor on drag
        /// alone. With SS_ON the speedbrake term is left out of drag. Each coefficient call
        /// evaluates the whole polar.
        /// </summary>
        double NzAt(double aoa, double mach, double vrel, double pr, double qb)
        {
            double cd = 0;
            if (SS_ON) cd = Cda(aoa, mach) * (1 + CdFix(mach));
            else cd = CdaEntry(aoa, mach, vrel);
            double cl = Cla(aoa, mach);
            if (GR_AERO_FIX_ON)
            {
                cl *= AeroFix(aoa, 1);
                cd *= AeroFix(aoa, 2);
            }
            return (cl * Cos(aoa) + cd * pr * Sin(aoa)) * qb / G0;
        }

        /// <summary>
        /// Zero at or above the ATM altitude. Density is looked up here and again inside Mach, and
        /// pr is taken at rho*vrel.
        /// </summary>
        double NzK(double aoa, double altm, double vrel)
        {
            if (altm >= ATM) return 0;
            double rh = Rho(altm);
            double m = Mach(altm, vrel);
            double pr = PrMult(rh * vrel);
            return NzAt(aoa, m, vrel, pr, 0.5 * rh * vrel * vrel) * GR_NZK;
        }

        // bisection for the angle of attack giving load factor nzt within [lo, hi]
        double AlphaForNz(double nzt, double altm, double vrel, double lo, double hi)
        {
            if (altm >= ATM) return hi;
            nzt /= GR_NZK;
            double rh = Rho(altm);
            double m = Mach(altm, vrel);
            double pr = PrMult(rh * vrel);
            double qb = 0.5 * rh * vrel * vrel;
            if (NzAt(hi, m, vrel, pr, qb) <= nzt) return hi;
            if (NzAt(lo, m, vrel, pr, qb) >= nzt) return lo;
            for (double i = 0; !(i >= GR_NZ_ITERS); i++)
            {
                double mid = 0.5 * (lo + hi);
                if (NzAt(mid, m, vrel, pr, qb) > nzt) hi = mid;
                else lo = mid;
            }
            return 0.5 * (lo + hi);
        }

        // ---- control ----
        void FcsK(double dt, double altm, double vrel, double gam, double bank, bool dit, double radar)
        {
            double alp = G_ALPCMD;
            if (SS_ON && (G_IPHASE == 8 || G_IPHASE == 5))
                alp = AlphaForNz(SS_NZ, altm, vrel, SS_ALPHA_LO, SS_ALPHA);
            else if (G_IPHASE == 7 && dit)
            {
                // The negative of the larger of GR_DITCH_HDTD and radar/GR_DITCH_TAU: HDTD 1,
                // radar 20 and tau 5 give -4.
                double hdt = 0 - Max(GR_DITCH_HDTD, radar / GR_DITCH_TAU);
                alp = AlphaForNz(Cos(gam) / Cos(bank) + GR_DITCH_K * (hdt - vrel * Sin(gam)) / 9.80665, altm, vrel, GR_ALPHA_NZ_LO, GR_DITCH_ALPMAX);
            }
            else if (G_IPHASE == 5 || G_IPHASE == 7)
            {
                double amax = GR_BAIL_ALPMAX;
                // The upper bound is G_ALPREC in phase 5 and GR_BAIL_ALPMAX in phase 7.
                if (G_IPHASE == 5) amax = G_ALPREC;
                alp = AlphaForNz(G_NZC + Cos(gam) / Cos(bank), altm, vrel, GR_ALPHA_NZ_LO, amax);
            }
            else if (GR_NZ_ALIM > 0 && (G_CONT > 0 || GR_NZ_ALIM_RTLS && !SS_ON) && (G_IPHASE == 4 || G_IPHASE == 6))
                alp = Min(alp, AlphaForNz(GR_NZ_ALIM, altm, vrel, GR_ALPHA_NZ_LO, Max(alp, GR_ALPHA_NZ_LO)));
            // Example: target 10, G_ACMD 4, rate 2, dt 0.5 give Midval(6, -1, 1) = 1, so G_ACMD
            // becomes 5.
            G_ACMD += Midval(alp - G_ACMD, -GR_ALPHA_RATE * dt, GR_ALPHA_RATE * dt);
            W("GR[acmd]");
        }

        /// <summary>
        /// d holds dt, altitude, vrel, gam, bank, the ditch flag (nonzero is true), radar and
        /// static pressure, in that order; it returns the updated command.
        /// </summary>
        public double Fcs(double[] d)
        {
            if (!fcs) throw new System.InvalidOperationException("loaded without GRFCS's state");
            ps = d[7];
            FcsK(d[0], d[1], d[2], d[3], d[4], d[5] != 0, d[6]);
            return G_ACMD;
        }

        /// <summary>
        /// d holds angle of attack, altitude, vrel and static pressure; only the common state is
        /// used, so any mode's Load will do.
        /// </summary>
        public double Nz(double[] d)
        {
            ps = d[3];
            return NzK(d[0], d[1], d[2]);
        }

        /// <summary>
        /// d holds the target load factor, altitude, vrel, the lo and hi angles and static
        /// pressure.
        /// </summary>
        public double Afn(double[] d)
        {
            if (!afn) throw new System.InvalidOperationException("loaded without GRAFN's state");
            ps = d[5];
            return AlphaForNz(d[0], d[1], d[2], d[3], d[4]);
        }

        /// <summary>
        /// Mode 2 goes to Afn, mode 1 to Fcs and any other mode to Nz; modes 1 and 2 throw unless
        /// Load was run with the same mode.
        /// </summary>
        public double Run(int mode, double[] d)
        {
            switch (mode)
            {
                case 2: return Afn(d);
                case 1: return Fcs(d);
            }
            return Nz(d);
        }
    }
}
