/*
 * In flight, this applies a torque to its part during an entry window. The window opens when Mach
 * reaches the first table knot and q reaches qMin. It closes when Mach drops below that knot or q
 * below qEnd, and it stays shut while any part name contains ET.STS or RSRM. OnStart parses the
 * comma lists into knot arrays and disables the module on a bad table. At each entry start
 * ReadSwitch latches pitchFix and a clamped scale. FixedUpdate then computes scale × Table(Mach) ×
 * q × f, where f is looked up at the flow angle shifted by a Mach-dependent reference, and logs
 * throttled diagnostics and each entry's peak.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SockRealAero
{
    // Adds a nose-up pitching torque while a stage is in its entry: a Mach table scaled by
    // dynamic pressure and by a fraction looked up from the flow's angle of attack.
    public class SockPitchFix : PartModule
    {
        /// <summary>
        /// These are zeroed at the start of every FixedUpdate and set only when torque is applied,
        /// so they read 0 on frames without torque.
        /// </summary>
        [KSPField(guiActive = false)] public float lastTq = 0f;   // diagnostics
        [KSPField(guiActive = false)] public float lastF = 0f;

        private double[] tm;   // Mach knots
        private double[] td;   // dM/q, m^3, at those knots
        private double[] ta;   // the reference AoA, deg, at those knots
        private double[] fa;   // the fraction's knots, deg
        private double[] fv;   // ... and its values
        private bool on;
        private bool inEntry;
        private bool onStack;
        private double useScale;
        private double peak;     // the biggest torque this entry
        private double peakM;    // and the Mach it came at

        /// <summary>
        /// There must be at least two strictly rising Mach knots, with exactly one dmq and one
        /// alphaRef value per knot.
        /// </summary>
        [KSPField] public string mach = "2.5, 3, 3.75, 5.25, 7, 8";
        [KSPField] public string dmq = "0, 3, 5, 12, 25, 34";
        [KSPField] public string alphaRef = "26, 26, 26, 35, 40, 40";
        /// <summary>
        /// fAlpha and fValue need equal counts, at least one each.
        /// </summary>
        [KSPField] public string fAlpha = "35, 40";
        [KSPField] public string fValue = "0.58, 0.91";
        [KSPField(guiActive = true, guiName = "Pitch fix")] public bool pitchFix = true;
        /// <summary>
        /// ReadSwitch clamps this into [0, 2] at entry start, so 3.0 acts as 2.0 and -1 as 0.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Pitch fix scale", guiFormat = "F2")] public double scale = 1.0;
        /// <summary>
        /// qMin opens an entry and the lower qEnd closes it, so q can dip between the two without
        /// ending the entry.
        /// </summary>
        [KSPField] public double qMin = 0.05;
        [KSPField] public double qEnd = 0.01;
        [KSPField] public float logEvery = 5f;

        /// <summary>
        /// Part counts are never -1, so the first FixedUpdate always scans for stack parts.
        /// </summary>
        private int partCount = -1;
        /// <summary>
        /// Starting far in the past makes the first torque frame log at once.
        /// </summary>
        private float logT = -1e9f;

        private static double[] Nums(string s)
        {
            // Empty items between commas are dropped; a non-number throws, and OnStart catches it
            // and turns the module off.
            string[] t = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            double[] v = new double[t.Length];
            for (int i = 0; i < t.Length; i++)
                v[i] = double.Parse(t[i].Trim(), CultureInfo.InvariantCulture);
            return v;
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            try
            {
                tm = Nums(mach);
                td = Nums(dmq);
                ta = Nums(alphaRef);
                fa = Nums(fAlpha);
                fv = Nums(fValue);
                if (fa.Length < 1 || fv.Length != fa.Length)
                    throw new Exception("fAlpha has " + fa.Length + " knots, fValue " + fv.Length);
                if (tm.Length < 2 || td.Length != tm.Length || ta.Length != tm.Length)
                    throw new Exception("mach has " + tm.Length + " knots, dmq " + td.Length + ", alphaRef " + ta.Length);
                for (int i = 1; i < tm.Length; i++)
                    if (!(tm[i] > tm[i - 1])) throw new Exception("mach knots not rising");
            }
            catch (Exception e)
            {
                Debug.Log("[SockPitchFix] table not read (off): " + e.Message);
                // A null tm is the off state: FixedUpdate returns immediately for the rest of the
                // module's life.
                tm = null;
                return;
            }
            Debug.Log("[SockPitchFix] ready: dM/q " + dmq + " m^3 on Mach " + mach
                    + " at alpha " + alphaRef + "; pitchFix = " + pitchFix
                    + ", scale " + scale.ToString("F2", CultureInfo.InvariantCulture)
                    + " (9_pitch_fix.cfg), read at each entry's start");
        }

        // The settings are read at each entry's start, not per frame.
        private void ReadSwitch()
        {
            on = pitchFix;
            useScale = Math.Max(0.0, Math.Min(2.0, scale));
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[SockPitchFix] entry at Mach {0:F2}, q {1:F2} kPa: {2}", vessel.mach, vessel.dynamicPressurekPa,
                on ? "ON, scale " + useScale.ToString("F2", CultureInfo.InvariantCulture) + " of the table" : "OFF (pitchFix = false in 9_pitch_fix.cfg)"));
        }
        // dM/dq linear in Mach between its knots, zero at and below the first knot
        // and held constant above the last.
        private double Table(double m)
        {
            // With the defaults, m = 4 gives i = 3: 5 + (12 − 5) × (4 − 3.75) / (5.25 − 3.75) ≈
            // 6.17 m^3.
            if (m <= tm[0]) return 0.0;
            int nK = tm.Length;
            if (m >= tm[nK - 1]) return td[nK - 1];
            int i = 1;
            while (m > tm[i]) i++;
            return td[i - 1] + (td[i] - td[i - 1]) * (m - tm[i - 1]) / (tm[i] - tm[i - 1]);
        }

        // linear between the knots, clamped at both ends
        private static double Lin(double[] xs, double[] ys, double x)
        {
            int n = xs.Length;
            if (x <= xs[0]) return ys[0];
            if (x >= xs[n - 1]) return ys[n - 1];
            int i = 1;
            while (x > xs[i]) i++;
            return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        }

        public void FixedUpdate()
        {
            lastTq = lastF = 0f;
            if (!HighLogic.LoadedSceneIsFlight || tm == null) return;
            if (vessel == null || !vessel.loaded || vessel.packed) return;

            // still on the launch stack while any of its parts is attached
            if (vessel.parts.Count != partCount)
            {
                partCount = vessel.parts.Count;
                onStack = false;
                foreach (Part p in vessel.parts)
                {
                    string n = p.partInfo != null ? p.partInfo.name : p.name;
                    if (n.Contains("ET.STS") || n.Contains("RSRM"))
                    {
                        onStack = true;
                        break;
                    }
                }
            }

            double m = vessel.mach, q = vessel.dynamicPressurekPa;
            if (!inEntry)
            {
                // An entry opens only after these checks pass; the settings are latched and the
                // peak is reset.
                if (onStack || m < tm[0] || q < qMin) return;
                inEntry = true;
                peak = 0;
                peakM = 0;
                ReadSwitch();
            }
            else if (onStack || m < tm[0] || q < qEnd)
            {
                inEntry = false;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockPitchFix] entry end at Mach {0:F2}, q {1:F2} kPa: {2}", m, q,
                    on ? "peak " + peak.ToString("F1", CultureInfo.InvariantCulture)
                       + " kN m at Mach " + peakM.ToString("F2", CultureInfo.InvariantCulture) : "was off"));
                return;
            }
            // When off, entries are still tracked and logged, but no torque is applied.
            if (!on) return;

            double dM = Table(m);                   // m^3
            Vector3d axis = part.transform.up;      // +Y of this part
            Vector3d disp = -part.transform.forward; // -Z of this part
            Vector3d v = vessel.srf_velocity;
            // Below 1 m/s the flow angle would be ill-defined.
            if (v.magnitude < 1.0) return;
            // This is the angle of the velocity from the part's +Y toward its +Z, since −v·disp
            // equals v·forward. Velocity along +Y gives 0° and along +Z gives 90°.
            double a = Math.Atan2(-Vector3d.Dot(v, disp), Vector3d.Dot(v, axis)) * 180.0 / Math.PI; // flow AoA, deg
            // The shift puts the Mach's reference angle at lookup angle 40. With the defaults, at
            // Mach 3 (reference 26) a = 21 looks up 35 and gives f = 0.58, while a = 26 gives
            // 0.91. Negative table values are floored to 0.
            double f = Math.Max(0, Lin(fa, fv, a + 40.0 - Lin(tm, ta, m)));
            // kPa × m^3 gives kN m. For example, 1.0 × 6.17 × 10 × 0.91 ≈ 56.1.
            double tq = useScale * dM * q * f;
            // Mach exactly at the first knot gives Table 0, so the zero check skips it.
            if (double.IsNaN(tq) || double.IsInfinity(tq) || tq == 0) return;
            // up × (−forward) is the part's −X axis, so the torque acts about that axis with
            // magnitude tq.
            Vector3d torque = Vector3.Cross(axis, disp).normalized * tq;

            part.AddTorque(torque);
            lastTq = (float)tq;
            lastF = (float)f;
            if (tq > peak) { peak = tq; peakM = m; }

            // This logs at most once every logEvery seconds of game time.
            if (UnityEngine.Time.time - logT >= logEvery)
            {
                logT = UnityEngine.Time.time;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[SockPitchFix] Mach {0:F2} q {1:F2} kPa: dM/q {2:F2} m^3 x {3:F2}, alpha {4:F1} f {5:F2} -> {6:F1} kN m nose-up",
                    m, q, dM, useScale, a, f, tq));
            }
        }
    }
}
