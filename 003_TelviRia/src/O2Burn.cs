/*
 * Guides an engine burn toward a target velocity change, held as a velocity-to-go vector. Arm
 * loads the target and clears all state. On each tick, Sense must run before Decide: Sense loads
 * the input vector into private fields and subtracts the sensed acceleration times the tick length
 * from the velocity-to-go, and Decide reads those same fields. Decide picks an end reason or a
 * throttle, chooses the thrust reference direction, freezes the aim once little remains, and
 * reports that tick's happenings as bit flags in Events.
 */
using System;

namespace TelviRia
{
    public class O2Burn
    {
        public double Cut = 0.01;
        public double TaperS = 0.25;
        public double TaperDtK = 12.0;
        public double DtmDecay = 0.97;
        public double HoldDv = 1.0;
        public double HoldTgo = 1.5;
        public double GuardK = 1.5;
        public double GuardS = 5.0;
        public double AxisMin = 0.9;
        public double AimFreezeV = 3.0;
        public double FrzMeasV = 4.5;
        public double FrzMeasMax = 4.0;
        public bool FrzMeas = true;
        public bool Ffo = true;
        public int LogTicks = 5;

        /// <summary>
        /// Velocity still to gain. Sense shrinks it each tick, and its component along Dir() is the
        /// remaining along amount.
        /// </summary>
        public double[] Vgo = new double[3];
        public double Tot, Dtm, Tguard, Aav;
        public bool Hold, HasGuard;
        public double Tprev = -1, T0 = -1;
        public double[] Sens = new double[3];
        public double[] Hdir = new double[3];

        public string Why = "";
        public double[] Tl = new double[3];
        public double[] AimDir = new double[3];
        public double[] DirF = new double[3];
        public double Tb, BurnT0;  // BurnT0 is where the clock stood when the burn was armed
        public bool Scalar, Chk, Frz, TaplLogged, Pchk;
        public int N, Events;

        public const int E_TAPER = 1, E_PCHK = 2, E_FREEZE = 4, E_FRZM = 8,
                         E_FFO = 16, E_AIM = 32, E_ROW = 64, E_END = 128;
        public const int IN_N = 23;

        private double[] fv = new double[3];
        private double[] av = new double[3];
        private double[] fore = new double[3];
        public double LastAlong;
        private double ms, now, fs, shipAvail;
        public bool Armed;
        private double[] olF = new double[3];
        private bool olOk;
        private double[] trim = new double[3];
        private int engLen;
        private bool cutreq;
        public double Thr, Along, Tpr, AAv, FrzAlong;
        public double AngOl, AngTl;
        public double ScalarRatio;

        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        private static double Mag(double[] a) { return Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]); }
        private static double[] Unit(double[] a)
        { double m = Mag(a); return m < 1e-12 ? new double[3] : new double[] { a[0] / m, a[1] / m, a[2] / m }; }
        private static double[] Nrm(double[] a)
        { double m = Mag(a); return m > 1e-5 ? new double[] { a[0] / m, a[1] / m, a[2] / m } : new double[3]; }
        private static double[] Cp(double[] a) { return new double[] { a[0], a[1], a[2] }; }

        /// <summary>
        /// Angle in degrees. A vector shorter than 1e-5 normalizes to zero, which gives a cosine of
        /// 0 and so 90 degrees.
        /// </summary>
        public static double Ang(double[] a, double[] b)
        {
            double c = Dot(Nrm(a), Nrm(b));
            c = Math.Max(-1, Math.Min(1, c));
            return Math.Acos(c) * (180.0 / Math.PI);
        }

        /// <summary>
        /// Tprev and T0 at -1 mark that no tick has been integrated yet, which keeps End and the
        /// hold from acting before the first sample.
        /// </summary>
        public void Arm(double[] vgo, double tot, double tb, double burnT0)
        {
            Vgo = Cp(vgo);
            Tot = tot; Tb = tb; BurnT0 = burnT0;
            Sens = new double[3]; Hdir = new double[3];
            Tprev = -1; Dtm = 0; T0 = -1; Tguard = 0; Aav = 0;
            Hold = false; HasGuard = false; Scalar = false; Chk = false; Frz = false;
            TaplLogged = false; Pchk = false;
            N = 0; Why = ""; Thr = 0; Events = 0;
            Armed = true;
        }

        /// <summary>
        /// Integrates acceleration over the time since the previous sample. The first call only
        /// records T0 and Tprev.
        /// </summary>
        private void SenseA(double[] a, double t)
        {
            if (Tprev >= 0)
            {
                double h = t - Tprev;
                double[] don = new double[] { a[0] * h, a[1] * h, a[2] * h };
                // Dtm follows the longest recent tick and decays 3 percent per tick, so one long
                // tick widens the taper for a while.
                Dtm = Math.Max(h, Dtm * DtmDecay);
                Vgo = new double[] { Vgo[0] - don[0], Vgo[1] - don[1], Vgo[2] - don[2] };
                Sens = new double[] { Sens[0] + don[0], Sens[1] + don[1], Sens[2] + don[2] };
            }
            else T0 = t;
            Tprev = t;
        }

        // Once the velocity to go falls within the hold band, the direction is frozen
        public double[] Dir()
        {
            if (Hold)
                return Hdir;
            double[] c = Vgo;
            double eps = HoldDv;
            // With the guard set, the band grows with available acceleration: HoldDv 1 and Aav 2
            // give max(1, 1.5*2) = 3 m/s.
            if (HasGuard)
                eps = Math.Max(eps, HoldTgo * Aav);
            // Once set, Hold lasts until Arm, so the direction stops swinging as the small
            // residual vector turns.
            if (Mag(c) <= eps && Tprev >= 0)
            {
                Hold = true;
                Hdir = Unit(c);
                return Hdir;
            }
            return Unit(c);
        }

        public double AlongNow()
        {
            return Dot(Vgo, Dir());
        }

        private double Al()
        {
            LastAlong = AlongNow();
            return LastAlong;
        }

        /// <summary>
        /// Taper time in seconds: Dtm 0.02 gives max(0.25, 0.24) = 0.25, and Dtm 0.05 gives 0.6.
        /// </summary>
        public double Taper()
        {
            return Math.Max(TaperS, TaperDtK * Dtm);
        }

        /// <summary>
        /// The throttle ramps down over the last taper period: along 0.5, aMax 4 and tap 0.25 give
        /// 0.5 / 1 = 0.5. At or above aMax*tap, it stays at 1.
        /// </summary>
        public double ThrFor(double along, double aMax, double tap)
        {
            if (along < Cut)
                return 0.0;
            return Math.Min(1.0, along / Math.Max(aMax * tap, 1e-3));
        }

        /// <summary>
        /// Returns an end reason, or an empty string. The guard deadline starts at T0 + GuardK*Tb +
        /// GuardS; for example, T0 100 and Tb 20 give 135.
        /// </summary>
        private string End(double t, double aAvail)
        {
            if (T0 < 0)
                return "";
            double d = Al();
            if (d < Cut)
                return "CUT";
            if (t - T0 > 2.0 && aAvail < 1e-3)
                return "THRUST";
            if (!HasGuard)
            {
                Tguard = T0 + GuardK * Tb + GuardS;
                Aav = aAvail;
                HasGuard = true;
            }
            else if (aAvail > 1e-3 && aAvail < 0.9 * Aav)
            {
                // When available acceleration drops below 90 percent of the last recorded value,
                // the deadline moves out to cover the remaining amount at the new rate. It is
                // never pulled in.
                Tguard = Math.Max(Tguard, t + GuardK * d / aAvail + GuardS);
                Aav = aAvail;
            }
            if (t > Tguard)
                return "GUARD";
            return "";
        }

        /// <summary>
        /// Index 0 holds the time, 1 to 3 the measured force, 4 its scalar size, 5 to 7 the
        /// available force, 8 to 10 fore, 11 the ship's available force, 12 the mass, 13 to 16 a
        /// flag and a force that replaces the measured one, 17 to 19 trim, 20 engLen, and 21 a cut
        /// request.
        /// </summary>
        private void Load(double[] x)
        {
            now = x[0];
            fv = new double[] { x[1], x[2], x[3] };
            fs = x[4];
            av = new double[] { x[5], x[6], x[7] };
            fore = new double[] { x[8], x[9], x[10] };
            shipAvail = x[11];
            ms = x[12];
            olOk = x[13] != 0;
            olF = new double[] { x[14], x[15], x[16] };
            trim = new double[] { x[17], x[18], x[19] };
            engLen = (int)Math.Round(x[20]);
            cutreq = x[21] != 0;
        }

        public int Sense(double[] x)
        {
            Load(x);
            int outs = 0;
            if (olOk)
                fv = Cp(olF);
            // One second after arming, a measured force shorter than AxisMin times the scalar
            // force switches the burn to scalar mode for good. From then on, the force and the
            // available force are both taken along fore.
            if (!Chk && now - BurnT0 > 1.0)
            {
                Chk = true;
                if (fs > 0 && Mag(fv) < AxisMin * fs)
                {
                    Scalar = true;
                    ScalarRatio = Mag(fv) / fs;
                    outs = E_TAPER;
                }
            }
            if (Scalar)
            {
                fv = new double[] { fore[0] * fs, fore[1] * fs, fore[2] * fs };
                av = new double[] { fore[0] * shipAvail, fore[1] * shipAvail, fore[2] * shipAvail };
            }
            double[] f = new double[] { fv[0] / ms, fv[1] / ms, fv[2] / ms };
            SenseA(f, now);
            return outs;
        }

        public void SetVgo(double[] v)
        {
            Vgo = Cp(v);
        }

        /// <summary>
        /// Depends on the fields that Sense loaded. engLen 0 overrides any reason from End, and the
        /// crew cut request applies only when nothing else has ended the burn.
        /// </summary>
        public void Decide()
        {
            Events = 0;
            AAv = Mag(av) / ms;
            string why = End(now, AAv);
            if (engLen == 0) why = "OMS";
            if (why == "" && cutreq)
                why = "CREW";
            double th = 0;
            Tpr = 0;
            if (why == "")
            {
                Tpr = Taper();
                th = ThrFor(Al(), AAv, Tpr);
                if (Tpr > TaperS + 1e-3 && !TaplLogged)
                {
                    TaplLogged = true;
                    Events |= E_TAPER;
                }
                if (th == 0) why = "CUT";
            }
            // The reference falls back from measured force to available force to fore whenever the
            // current choice is under 0.01 long. Outside scalar mode, trim replaces it.
            double[] rf = fv;
            if (Mag(rf) < 0.01) rf = av;
            if (Mag(rf) < 0.01) rf = fore;
            if (!Scalar)
                rf = trim;
            Tl = Cp(rf);

            if (olOk && !Pchk && now - BurnT0 > 2.0)
            {
                Pchk = true;
                Events |= E_PCHK;
            }
            if (Ffo && !Scalar && !Frz)
                Events |= E_FFO;

            double tfrz = AimFreezeV;
            bool mf = false;
            // If the measured force already lies within FrzMeasMax degrees of the aim, the aim
            // freezes earlier, below 4.5 along instead of 3.
            if (FrzMeas && olOk && !Scalar && !Frz && Ang(olF, Dir()) <= FrzMeasMax)
            {
                mf = true;
                tfrz = FrzMeasV;
            }
            // Freezing records the along value, the direction and the angles once. After that,
            // AimDir stops updating.
            if (!Frz && Al() < tfrz)
            {
                Frz = true;
                Events |= E_FREEZE;
                FrzAlong = LastAlong;
                DirF = Cp(Dir());
                if (mf)
                {
                    Events |= E_FRZM;
                    AngOl = Ang(olF, DirF);
                }
                AngTl = Ang(Tl, DirF);
            }
            if (!Frz)
            {
                Events |= E_AIM;
                AimDir = Cp(Dir());
            }
            // N counts Decide calls since Arm. An end reason forces zero throttle; otherwise every
            // LogTicks-th tick flags a log row.
            N++;
            if (why != "")
            {
                Events |= E_END;
                th = 0;
            }
            else if (LogTicks > 0 && N % LogTicks == 0)
                Events |= E_ROW;

            Why = why;
            Thr = th;
            Along = LastAlong;
        }
    }
}
