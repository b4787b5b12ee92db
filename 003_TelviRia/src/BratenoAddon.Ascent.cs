/*
 * Exposes kOS suffixes and per-tick hooks for a launch: CAPEGEO reads the home body's launch-site
 * latitude and longitude, an ascent attitude DAP steers toward a target orientation, and a manual
 * MECO latch sits alongside an acceleration limiter on the main throttle. AsdTick periodically
 * rebuilds a torque model from live engine gimbals and an inertia tensor vetted against a mass
 * polynomial, hands both to the AscDap core, writes its three commands into shared command
 * channels and buffers CSV rows. The MECO side is a state machine: the script sets modes through
 * ASCMECO, and AscMecoTick reads action group 4 and, only in mode 1, lets AscMeco rescale the main
 * throttle. All state lives in static fields shared by these methods.
 */
using System;
using kOS.AddOns;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Utilities;
using kOS.Suffixed;
using UnityEngine;

namespace TelviRia
{
    public partial class BratenoAddon : Addon
    {
        // The home body's PQS city whose position CAPEGEO reads: the launch site.
        const string CapeCity = "KSC";

        // The ascent DAP: its core, gains [7], mass polynomial [12], inertia buffers, target and
        // feed-forwards, its clocks and its CSV log.
        static readonly AscDap asd = new AscDap();
        /// <summary>
        /// asdPar[4] is the model rebuild interval and asdPar[6] the target timeout, both in
        /// seconds; asdPoly holds four quadratics in mass, three coefficients each, for Ixx, Iyy,
        /// Izz and Iyz. asdI receives the DAP's live inertia and asdIk is scratch for AsdIhat, so a
        /// script query never overwrites the values the DAP logs.
        /// </summary>
        static readonly double[] asdPar = new double[7], asdPoly = new double[12], asdI = new double[6], asdIk = new double[6];
        /// <summary>
        /// asdTgtT is when the target was last set; AsdTick stops the DAP once it is older than
        /// asdPar[6].
        /// </summary>
        static Quaternion asdTgt = Quaternion.identity;
        static V3 asdWff, asdEff, asdAff, asdD;
        /// <summary>
        /// asdTb is the time of the next model rebuild, asdT0 the zero of logged times, and asdBhT
        /// the time of the next #bhat row.
        /// </summary>
        static double asdTgtT, asdTb, asdT0, asdBhT, asdMass;
        static bool asdOn;
        static string asdWhy = "", asdLog;
        /// <summary>
        /// asdIState is 1 while the live inertia is used and 2 while the polynomial is, so any
        /// other value makes the next rebuild log its choice; asdBufN counts rows buffered since
        /// the last flush.
        /// </summary>
        static int asdEng, asdIState, asdBufN;
        static readonly System.Text.StringBuilder asdBuf = new System.Text.StringBuilder();

        HoloHud.HudHost ascHudHost;

        // The manual MECO and its acceleration limiter.
        static readonly AscMeco amc = new AscMeco();
        /// <summary>
        /// amcMode is 0 before arming, 1 while armed and 2 after MECO; amcPress and amcEarly count
        /// action-group-4 presses until ASCMECOTAKE consumes them.
        /// </summary>
        static int amcMode, amcPress, amcEarly, amcLimitedTicks;
        /// <summary>
        /// amcAg is the last seen action-group-4 state and amcHaveBase says whether it has been
        /// captured; a press is any change from it.
        /// </summary>
        static bool amcHaveBase, amcAg, amcWasLimiting;
        /// <summary>
        /// amcRefreshT is the realtime stamp of the last engine scan, against which AmcEngines
        /// measures its 0.5 s refresh.
        /// </summary>
        static double amcFinal, amcRefreshT;
        static Vessel amcVessel;
        static readonly System.Collections.Generic.List<ModuleEngines> amcEng = new System.Collections.Generic.List<ModuleEngines>();

        void RegisterCape()
        {
            AddSuffix("CAPEGEO", new Suffix<ListValue>(CapeGeo, ""));
        }

        // Latitude and longitude of the home body's PQS city named CapeCity.
        // Empty when no such city exists.
        static ListValue CapeGeo()
        {
            ListValue r = new ListValue();
            CelestialBody kerbin = FlightGlobals.GetHomeBody();
            // With no home body or no PQS controller, the list is returned empty, as it is when no
            // city matches.
            if (kerbin == null || kerbin.pqsController == null) return r;
            // Passing true also searches inactive children, so a city whose object is disabled is
            // still found.
            foreach (PQSCity2 city in kerbin.pqsController.GetComponentsInChildren<PQSCity2>(true))
            {
                if (city == null) continue;
                // Either name may match; the first match ends the search, so only one pair is
                // added.
                if (city.name == CapeCity || city.objectName == CapeCity)
                {
                    r.Add(ScalarValue.Create(city.lat));
                    r.Add(ScalarValue.Create(city.lon));
                    break;
                }
            }
            return r;
        }
        // ---- the ascent attitude DAP ----

        static double AsdPoly(int k, double m)
        {
            // Horner form of a*m^2 + b*m + c, with row k in asdPoly[3k..3k+2]; for coefficients 2,
            // 3, 5 and m = 10 it gives (20 + 3) * 10 + 5 = 235.
            return (asdPoly[3 * k] * m + asdPoly[3 * k + 1]) * m + asdPoly[3 * k + 2];
        }

        // Inertia tensor about the current CoM, written to `o` in the ex/ey/ez
        // frame as Ixx, Iyy, Izz, Iyz, Ixy, Ixz. Returns the number of rigid
        // bodies summed.
        static int AsdInertia(Vessel v, V3 ex, V3 ey, V3 ez, double[] o)
        {
            // Accumulates the whole vessel's tensor in world axes before projecting it onto the
            // frame.
            double[,] a = new double[3, 3];
            Vector3d com = (Vector3d)v.CurrentCoM;
            int nb = 0;
            foreach (Part p in v.parts)
            {
                Rigidbody rb = p.rb;
                if (rb == null) continue;
                nb++;
                // Each rigid body's principal axes in world space: the part rotation composed with
                // the body's tensor rotation, with pl holding the principal moments.
                Quaternion qw = p.transform.rotation * rb.inertiaTensorRotation;
                Vector3 pl = rb.inertiaTensor;
                Vector3 ux = qw * Vector3.right;
                Vector3 uy = qw * Vector3.up;
                Vector3 uz = qw * Vector3.forward;
                Vector3d d = (Vector3d)rb.worldCenterOfMass - com;
                double m = rb.mass;
                double dd = Vector3d.Dot(d, d);
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        a[i, j] += pl.x * ux[i] * ux[j] + pl.y * uy[i] * uy[j]
                                 + pl.z * uz[i] * uz[j]
                                 + m * ((i == j ? dd : 0.0) - d[i] * d[j]);
            }
            V3[] fr = { ex, ey, ez };
            int[,] ix = { {0,0}, {1,1}, {2,2}, {1,2}, {0,1}, {0,2} };
            // Each output is fi^T A fj for the axis pair in ix, so the off-diagonal values are the
            // tensor's own elements in that frame.
            for (int s = 0; s < 6; s++)
            {
                V3 fi = fr[ix[s, 0]], fj = fr[ix[s, 1]];
                double[] xi = { fi.x, fi.y, fi.z }, xj = { fj.x, fj.y, fj.z };
                double val = 0.0;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        val += xi[i] * a[i, j] * xj[j];
                o[s] = val;
            }
            // Parts without a rigid body are skipped; a count of zero makes AsdIWhy reject the
            // result.
            return nb;
        }

        // Vets the live inertia against the polynomial: finite values, the
        // diagonal within 0.5-1.5x, and Iyz not of the opposite sign where
        // both are large. Returns the first failure, or null to use the live one.
        static string AsdIWhy(int nrb, double[] it, double[] pi)
        {
            // Checks run in order and stop at the first failure, so only one reason is ever
            // reported.
            if (nrb == 0) return "no rigid bodies";
            for (int k = 0; k < 6; k++)
                if (double.IsNaN(it[k]) || double.IsInfinity(it[k])) return "non-finite";
            string[] nm = { "Ixx", "Iyy", "Izz" };
            // Written as a negated range so that a NaN polynomial value also fails; with a
            // polynomial Ixx of 1000, a live 1600 is refused and 1400 passes.
            for (int i = 0; i < 3; i++)
                if (!(it[i] >= 0.5 * pi[i] && it[i] <= 1.5 * pi[i]))
                    return nm[i] + " " + HoF(it[i]) + " vs polynomial " + HoF(pi[i]);
            // The sign test applies only when both magnitudes exceed 100; Ixy and Ixz are checked
            // for finiteness but never against the polynomial.
            if (Math.Abs(it[3]) > 100.0 && Math.Abs(pi[3]) > 100.0
                && Math.Sign(it[3]) != Math.Sign(pi[3]))
                return "Iyz " + HoF(it[3]) + " vs polynomial " + HoF(pi[3]);
            return null;
        }

        // The inertia to use for a vessel: four values, then the reason the
        // live one was refused ("" when it is used). Never throws.
        static ListValue AsdIhat(Vessel v, ListValue l)
        {
            // Any exception, such as a list shorter than four, ends in an error reason, and the
            // polynomial values filled in so far are returned, with zeros for the rest.
            double[] pi = new double[4];
            string why; int nrb;
            try
            {
                for (int i = 0; i < 4; i++) pi[i] = HoD(l[i]);
                if (v == null) why = "no vessel";
                else
                {
                    // Builds the same frame as AsdTick, so these numbers are directly comparable
                    // with what the DAP uses.
                    Quaternion b = v.ReferenceTransform.rotation * Quaternion.Euler(-90f, 0f, 0f);
                    nrb = AsdInertia(v, AsdV3(b * Vector3.right), AsdV3(b * Vector3.forward),
                                     -AsdV3(b * Vector3.up), asdIk);
                    why = AsdIWhy(nrb, asdIk, pi);
                }
            }
            catch (Exception e) { why = "error " + e.GetType().Name + ": " + e.Message; }
            ListValue r = new ListValue();
            // A null reason means the live values passed and are returned; otherwise the script's
            // own polynomial values come back.
            for (int i = 0; i < 4; i++) r.Add(ScalarValue.Create(why == null ? asdIk[i] : pi[i]));
            r.Add(new StringValue(why ?? ""));
            return r;
        }

        // Model terms, in the ex/ey/ez frame. Gimballed engines contribute one
        // torque column per control axis through their live gimbal transforms,
        // plus their thrust torque to t0; engines without a usable gimbal add
        // only their thrust torque. Returns the number of gimballed engines.
        static int AsdModel(Vessel v, V3 ex, V3 ey, V3 ez,
                            out V3 b0, out V3 b1, out V3 b2, out V3 t0)
        {
            // M0, M1 and M2 collect the torque per unit input for control axes 0, 1 and 2; T0
            // collects the thrust torque at zero input.
            Vector3d M0 = Vector3d.zero, M1 = Vector3d.zero, M2 = Vector3d.zero, T0 = Vector3d.zero;
            Transform refT = v.ReferenceTransform;
            Vector3d com = (Vector3d)v.CurrentCoM;
            // The CoM in the reference transform's local space, compared later with each gimbal's
            // local y to set the input sign.
            Vector3 comL = refT.InverseTransformPoint(v.CurrentCoM);
            int ng = 0;
            foreach (Part pt in v.parts)
            {
                ModuleGimbal g = null;
                // Only the part's first gimbal module is used, and it serves every engine module
                // on that part.
                foreach (PartModule pm in pt.Modules) { g = pm as ModuleGimbal; if (g != null) break; }
                foreach (PartModule pm in pt.Modules)
                {
                    ModuleEngines e = pm as ModuleEngines;
                    // Engines that are not lit, not operational or below 0.1 thrust contribute
                    // nothing, not even to T0.
                    if (e == null || !e.EngineIgnited || !e.isOperational || e.finalThrust < 0.1f) continue;
                    if (e.thrustTransforms == null || e.thrustTransforms.Count == 0) continue;
                    Vector3d nm = Vector3d.zero;
                    for (int k = 0; k < e.thrustTransforms.Count; k++)
                    {
                        // Without explicit multipliers the direction is split evenly, so two
                        // thrust transforms get 0.5 each.
                        double mlt = (e.thrustTransformMultipliers != null && k < e.thrustTransformMultipliers.Count)
                                   ? e.thrustTransformMultipliers[k] : 1.0 / e.thrustTransforms.Count;
                        nm += -(Vector3d)e.thrustTransforms[k].forward * mlt;
                    }
                    Vector3d tv = nm * e.finalThrust;            // world
                    bool gimb = g != null && g.moduleIsEnabled && !g.gimbalLock
                                && g.gimbalTransforms != null && g.gimbalTransforms.Count > 0;
                    // Ungimballed engines, and engines whose gimbal is disabled or locked, add
                    // only a thrust torque, levered from the part origin rather than from a thrust
                    // transform.
                    if (!gimb) { T0 += Vector3d.Cross((Vector3d)pt.transform.position - com, tv); continue; }
                    ng++;
                    // Mean of the positive and negative range in degrees, scaled by the limiter
                    // percentage and converted to radians; 6 and 6 degrees at a 50% limiter give 3
                    // degrees, about 0.052 rad.
                    double rP = 0.5 * (g.gimbalRangeXP + g.gimbalRangeXN) * g.gimbalLimiter * 0.01 * Math.PI / 180.0;
                    double rY = 0.5 * (g.gimbalRangeYP + g.gimbalRangeYN) * g.gimbalLimiter * 0.01 * Math.PI / 180.0;
                    int nt = g.gimbalTransforms.Count;
                    Vector3d part = tv / nt;                     // split evenly over the gimbal transforms
                    for (int k = 0; k < nt; k++)
                    {
                        Transform th = g.gimbalTransforms[k];
                        Vector3 pL   = refT.InverseTransformPoint(th.position);
                        Vector3d r = (Vector3d)th.position - com;
                        // The rest orientation uses the parent's rotation and falls back to the
                        // transform itself when there is no parent.
                        Transform tg = th.parent != null ? th.parent : th;
                        Quaternion lc0 = tg.rotation * g.initRots[k];          // gimbal rest orientation
                        // The thrust is turned into the rest orientation when the
                        // first thrust transform hangs under this gimbal transform.
                        Vector3d frc = e.thrustTransforms[0].IsChildOf(th)
                            ? (Vector3d)(lc0 * Quaternion.Inverse(th.rotation) * (Vector3)part) : part;
                        T0 += Vector3d.Cross(r, frc);
                        // Pitch and yaw inputs are flipped when the CoM lies below the gimbal
                        // along local y; CoM y = 2 with gimbal y = -5 keeps the sign at +1.
                        float sign = comL.y < pL.y ? -1f : 1f;
                        for (int ax = 0; ax < 3; ax++)
                        {
                            Vector3 inp = Vector3.zero;
                            if (ax == 0 && g.enablePitch) inp.x = sign;
                            if (ax == 2 && g.enableYaw)   inp.z = sign;
                            if (ax == 1 && g.enableRoll)   // roll also tilts off-axis nozzles
                            {
                                inp.y = 1f;
                                // Each nozzle offset beyond minRollOffset adds a unit of pitch or
                                // yaw input of matching sign; within the offset that axis gets
                                // nothing.
                                if (pL.x > g.minRollOffset) inp.x += 1f; else if (pL.x < -g.minRollOffset) inp.x -= 1f;
                                if (pL.z > g.minRollOffset) inp.z += 1f; else if (pL.z < -g.minRollOffset) inp.z -= 1f;
                            }
                            Vector3 gL = refT.TransformDirection(inp);     // reference frame to world
                            Vector3d gp = lc0 * Vector3.right;             // pitch axis
                            Vector3d gc = lc0 * (g.flipYZ ? Vector3.forward : Vector3.up);   // yaw axis
                            // The input is expressed in the rest frame, so its x drives the pitch
                            // axis and its y the yaw axis below.
                            Vector3 gL2 = Quaternion.Inverse(lc0) * gL;    // input in lc0 frame
                            Vector3d rot = gp * (gL2.x * rP * g.xMult) + gc * (gL2.y * rY * g.yMult);
                            // rot is a small-angle rotation vector, rot x frc the change in thrust
                            // it causes, and r x that change the torque per unit input at full
                            // range.
                            Vector3d lev = Vector3d.Cross(r, Vector3d.Cross(rot, frc));
                            if (ax == 0) M0 += lev; else if (ax == 1) M1 += lev; else M2 += lev;
                        }
                    }
                }
            }
            {
                // Coordinates of each world vector along ex, ey and ez, giving the columns in the
                // DAP frame.
                Func<Vector3d, V3> m = x => new V3(Vector3d.Dot(x, new Vector3d(ex.x, ex.y, ex.z)),
                                                   Vector3d.Dot(x, new Vector3d(ey.x, ey.y, ey.z)),
                                                   Vector3d.Dot(x, new Vector3d(ez.x, ez.y, ez.z)));
                b0 = m(M0); b1 = m(M1); b2 = m(M2); t0 = m(T0);
                // The count is per engine module with a usable gimbal, not per gimbal transform.
                return ng;
            }
        }

        // One DAP step: rebuilds the model every asdPar[4] seconds, then writes
        // the pitch, yaw and roll command into the shared channel and logs a
        // row every fifth tick.
        static void AsdTick(FlightCtrlState s, double now)
        {
            // Each failed precondition below calls AsdOff with a reason and returns before any
            // command is written.
            Vessel v = yjVessel;
            if (v == null) { AsdOff("no vessel"); return; }
            if (SwQuery.Lost(v, "SW 01", "ASCENT")) { AsdOff("SW 01 AUTO DAP LOST"); return; }
            // With asdPar[6] = 0.5, a target set 0.6 s ago stops the DAP.
            if (now - asdTgtT > asdPar[6]) { AsdOff("no target for " + HoF(asdPar[6]) + " s"); return; }
            // Basis from the reference rotation turned -90 degrees about x: ex is its right, ey
            // its forward and ez its down.
            Quaternion rot = v.ReferenceTransform.rotation * Quaternion.Euler(-90f, 0f, 0f);
            V3 ex = AsdV3(rot * Vector3.right), ey = AsdV3(rot * Vector3.forward),
               ez = -AsdV3(rot * Vector3.up);
            // Between rebuilds the DAP keeps the previous model, so asdPar[4] sets how stale
            // gimbal and inertia data may become.
            if (now >= asdTb)
            {
                asdEng = AsdModel(v, ex, ey, ez, out V3 b0, out V3 b1, out V3 b2, out V3 t0);
                asdMass = v.totalMass;
                double mass = asdMass;
                // Polynomial rows 0 to 3 at the current total mass give Ixx, Iyy, Izz and Iyz in
                // the same order as asdI.
                double[] pi = { AsdPoly(0, mass), AsdPoly(1, mass), AsdPoly(2, mass), AsdPoly(3, mass) };
                // Live I from the actual parts, vetted, polynomial fallback.
                string w = AsdIWhy(AsdInertia(v, ex, ey, ez, asdI), asdI, pi);
                bool live = w == null;
                // The choice is logged only when it changes between live and fallback, not on
                // every rebuild.
                if ((live ? 1 : 2) != asdIState)
                {
                    asdIState = live ? 1 : 2;
                    string k = live
                        ? "live," + HoF(asdI[0]) + "," + HoF(asdI[1]) + "," + HoF(asdI[2])
                          + "," + HoF(asdI[3])
                        : "fallback," + w;
                    if (asdLog != null) asdBuf.Append("#ihat,").Append(k).Append('\n');
                    Debug.Log("[TelviRia] ascent DAP I-hat " + k
                              + " (mass " + HoF(mass) + " t)");
                }
                // Only the first four inertia values reach the model; Ixy and Ixz serve the log
                // alone.
                if (live) asd.SetModel(b0, b1, b2, t0, asdI[0], asdI[1], asdI[2], asdI[3]);
                else      asd.SetModel(b0, b1, b2, t0, pi[0], pi[1], pi[2], pi[3]);
                // Diagonal control authority, logged as a diagnostic only.
                asdD = new V3(b0.x, b1.y, b2.z);
                asdTb = now + asdPar[4];
                // #bhat: the model columns, the inertia and the polynomial
                // inertia, once per second.
                if (asdLog != null && now >= asdBhT)
                {
                    asdBhT = now + 1.0;
                    asdBuf.Append("#bhat,").Append(HoF(now - asdT0));
                    V3[] ax = { b0, b1, b2 };
                    for (int i = 0; i < 3; i++) asdBuf.Append(',').Append(HoF(ax[i].x))
                        .Append(',').Append(HoF(ax[i].y)).Append(',').Append(HoF(ax[i].z));
                    // All six live values are written even under fallback, when asdI holds the
                    // rejected ones.
                    for (int k = 0; k < 6; k++) asdBuf.Append(',').Append(HoF(asdI[k]));
                    for (int k = 0; k < 4; k++) asdBuf.Append(',').Append(HoF(pi[k]));
                    asdBuf.Append('\n');
                }
            }
            // The target frame uses the same construction as the vessel frame, so zero error means
            // the two coincide.
            V3 er = AsdV3(asdTgt * Vector3.right), et = AsdV3(asdTgt * Vector3.forward),
               en = -AsdV3(asdTgt * Vector3.up);
            // The command is used whenever a model exists, even when ok is false; ok only decides
            // whether a row is logged.
            bool ok = asd.Tick(ex, ey, ez, now, er, et, en, asdWff, asdEff, asdAff, out V3 c);
            if (!asd.HaveModel) return;                 // nothing commanded yet: leave the channel alone
            fbCmd[0] = FbClamp(c.x); fbCmd[1] = FbClamp(c.y);
            fbT[0] = now; fbT[1] = now;                 // the DAP commands pitch and yaw together
            // The third component goes to the separate yj channel with its own timestamp.
            yjCmd = FbClamp(c.z); yjT = now;
            // Rows are written on DAP ticks 1, 6, 11 and so on, only while a log is open.
            if (ok && asdLog != null && (asd.Ticks % 5) == 1)
            {
                Vector3 moi = v.MOI;
                // One row; angles and rates in degrees.
                asdBuf.Append(HoF(now - asdT0)).Append(',').Append(asdEng).Append(',')
                      .Append(HoF(asdMass)).Append(',')
                      .Append(HoF(asd.E.x*57.2958)).Append(',').Append(HoF(asd.E.y*57.2958)).Append(',').Append(HoF(asd.E.z*57.2958)).Append(',')
                      .Append(HoF(asd.W.x*57.2958)).Append(',').Append(HoF(asd.W.y*57.2958)).Append(',').Append(HoF(asd.W.z*57.2958)).Append(',')
                      .Append(HoF(c.x)).Append(',').Append(HoF(c.y)).Append(',').Append(HoF(c.z)).Append(',')
                      .Append(asd.Sat).Append(',')
                      .Append(HoF(asdD.x)).Append(',').Append(HoF(asdD.y)).Append(',').Append(HoF(asdD.z)).Append(',')
                      .Append(HoF(asd.T0.x)).Append(',').Append(HoF(asd.T0.y)).Append(',').Append(HoF(asd.T0.z)).Append(',')
                      .Append(HoF(asd.Ixx)).Append(',').Append(HoF(asd.Iyy)).Append(',').Append(HoF(asd.Izz)).Append(',').Append(HoF(asd.Iyz)).Append(',')
                      .Append(HoF(moi.x)).Append(',').Append(HoF(moi.y)).Append(',').Append(HoF(moi.z)).Append(',')
                      .Append(HoF(V3.Dot(asdWff, ex)*57.2958)).Append(',').Append(HoF(V3.Dot(asdWff, ey)*57.2958)).Append(',').Append(HoF(V3.Dot(asdWff, ez)*57.2958)).Append(',')
                      .Append(HoF(v.ctrlState.pitch)).Append(',').Append(HoF(v.ctrlState.roll)).Append(',').Append(HoF(v.ctrlState.yaw))
                      .Append('\n');
                // Flushes after 25 buffered rows, about every 125 DAP ticks.
                if (++asdBufN >= 25) AsdFlush();
            }
        }

        // Lets AscHudReg add its HUD suffixes to this addon.
        void RegisterAscHud()
        {
            // The host receives callbacks to add suffixes to this addon and to convert kOS vectors
            // to and from Vector3d.
            ascHudHost = HoloHud.HudReg.Register(shared.Cpu,
                delegate(string n, ISuffix s) { AddSuffix(n, s); },
                delegate(Structure o) { return ((kOS.Suffixed.Vector)o).ToVector3D(); },
                v => new kOS.Suffixed.Vector(v), null);
        }

        void RegisterAscMeco()
        {
            // The returned string is AmcSet's result: empty on success, error text otherwise.
            AddSuffix("ASCMECO", new OneArgsSuffix<StringValue, ListValue>((l) => new StringValue(AmcSet(l)), ""));
            AddSuffix("ASCMECOTAKE", new Suffix<ScalarValue>(delegate
            {
                // +1 = AG4 pressed with SSMEs lit, -1 = AG4 pressed before the
                // SRB separation (not armed), 0 = nothing.
                if (amcPress > 0) { amcPress = 0; return ScalarValue.Create(1); }
                // A latched press takes priority and clears every pending press at once, while
                // early presses are handed out one per call; with two presses and one early press,
                // three calls return 1, -1, then 0.
                if (amcEarly > 0) { amcEarly--; return ScalarValue.Create(-1); }
                return ScalarValue.Create(0);
            }, ""));
            AddSuffix("ASCMECOSTATE", new Suffix<ListValue>(() =>
            {
                // Scripts read this list by index, so the entry order is part of its contract.
                ListValue o = new ListValue();
                o.Add(ScalarValue.Create(amcMode));
                o.Add(new BooleanValue(amc.Limiting));
                o.Add(ScalarValue.Create(amc.Cap));
                o.Add(ScalarValue.Create(amc.Allowed));
                o.Add(ScalarValue.Create(amc.ANow));
                o.Add(ScalarValue.Create(amcFinal));
                o.Add(ScalarValue.Create(amcLimitedTicks));
                o.Add(new BooleanValue(amc.AtFloor));
                o.Add(ScalarValue.Create(amc.ALimit));
                o.Add(new BooleanValue(amc.Gate));
                return o;
            }, ""));
        }

        // Mode changes from the script: 3 resets to idle, 1 arms (optional
        // limit in m/s2), 0 ends at MECO, 4 sets the gate (second value > 0.5
        // turns it on). Returns "" or an error text.
        static string AmcSet(ListValue l)
        {
            try
            {
                if (l == null || l.Count < 1) return "error no mode";
                // The mode is rounded, so 0.6 arms and 3.4 resets.
                int mode = (int)Math.Round(HoD(l[0]));
                if (mode == 3)
                {
                    amcMode = 0;
                    // Clearing the baseline makes the next tick re-read action group 4 without
                    // counting it as a press.
                    amcHaveBase = false;
                    amcPress = 0;
                    amcEarly = 0;
                    amc.Reset();
                    // The default limit of 29.41995 m/s2 is logged as 3.00 g.
                    amc.ALimit = 29.41995;
                    amcLimitedTicks = 0;
                    amcWasLimiting = false;
                    Debug.Log("[BratenoAscMeco] reset: idle, limit " + (amc.ALimit / 9.80665).ToString("F2") + " g");
                    return "";
                }
                if (mode == 1)
                {
                    if (l.Count > 1)
                    {
                        double lim = HoD(l[1]);
                        // A limit is accepted only strictly between 5 and 100 m/s2; others are
                        // ignored silently, keeping the previous limit.
                        if (lim > 5.0 && lim < 100.0) amc.ALimit = lim;
                    }
                    // Re-arming resets the limiter but keeps pending presses and the limited-tick
                    // count.
                    amc.Reset();
                    amcMode = 1;
                    Debug.Log("[BratenoAscMeco] armed: limit " + amc.ALimit.ToString("F2") + " m/s2 ("
                              + (amc.ALimit / 9.80665).ToString("F2") + " g), floor " + amc.Floor.ToString("F3"));
                    return "";
                }
                if (mode == 0)
                {
                    // Only the first entry into mode 2 is logged, so repeated MECO calls stay
                    // quiet.
                    if (amcMode != 2)
                        Debug.Log("[BratenoAscMeco] done (MECO): limiter and press off, " + amcLimitedTicks + " limited ticks");
                    // In mode 2 presses are neither latched nor counted as early, and the limiter
                    // stops acting.
                    amcMode = 2;
                    amcPress = 0;
                    amc.Reset();
                    amcWasLimiting = false;
                    return "";
                }
                if (mode == 4)
                {
                    // A missing second value turns the gate off.
                    bool on = l.Count > 1 && HoD(l[1]) > 0.5;
                    if (on != amc.Gate)
                        Debug.Log("[BratenoAscMeco] gate "
                                  + (on ? "ON: the ascent guidance failed, the limiter may cut"
                                        : "OFF: the guidance is throttling, the limiter never cuts")
                                  + " (mode " + amcMode + ")");
                    amc.Gate = on;
                    return "";
                }
                // Unknown modes change nothing; exceptions, for example from a value that HoD
                // rejects, return error text instead of throwing.
                return "error mode " + mode;
            }
            catch (Exception e) { return "error " + e.Message; }
        }

        // Caches the vessel's engine modules, refreshed when the vessel changes
        // or at most every 0.5 s.
        static void AmcEngines(Vessel v)
        {
            double now = UnityEngine.Time.realtimeSinceStartup;
            // Realtime is used, so the 0.5 s refresh runs at the same rate regardless of game time
            // warp; an engine staged in that window is seen at the next refresh.
            if (v == amcVessel && now - amcRefreshT < 0.5) return;
            amcVessel = v;
            amcRefreshT = now;
            amcEng.Clear();
            foreach (Part pt in v.parts)
                foreach (PartModule pm in pt.Modules)
                {
                    ModuleEngines e = pm as ModuleEngines;
                    // Every engine module is cached; callers apply their own filters.
                    if (e != null) amcEng.Add(e);
                }
        }

        static bool AmcMain(ModuleEngines e)
        {
            // Main engines: lit, not flamed out, and driven by the main throttle.
            return e != null && e.EngineIgnited && !e.flameout && !e.throttleLocked && !e.independentThrottle;
        }

        /// <summary>
        /// True when any main engine has positive thrust; the MECO press is latched only then.
        /// </summary>
        static bool AmcSsmeLit(Vessel v)
        {
            AmcEngines(v);
            foreach (ModuleEngines e in amcEng)
                if (AmcMain(e) && e.finalThrust > 0f) return true;
            return false;
        }

        // Once per physics tick: watches action group 4 for the manual MECO
        // press and, while armed, lets the limiter scale the main throttle
        // down to the acceleration limit.
        internal static void AscMecoTick(Vessel v, FlightCtrlState s)
        {
            try
            {
                if (v == null || s == null) return;
                bool ag = v.ActionGroups[KSPActionGroup.Custom04];
                // The first tick only records the baseline; after that, each change of state, on
                // or off, counts as one press.
                if (!amcHaveBase) { amcAg = ag; amcHaveBase = true; }
                else if (ag != amcAg)
                {
                    amcAg = ag;
                    if (amcMode == 0)
                    {
                        amcEarly++;
                        Debug.Log("[BratenoAscMeco] AG4 press before SRB sep (MET " + v.missionTime.ToString("F1") + "): not armed");
                    }
                    else if (amcMode == 1)
                    {
                        if (AmcSsmeLit(v))
                        {
                            amcPress++;
                            Debug.Log("[BratenoAscMeco] AG4 press: manual MECO latched (MET " + v.missionTime.ToString("F1") + ")");
                        }
                        else
                            Debug.Log("[BratenoAscMeco] AG4 press with no SSME lit: ignored");
                    }
                }
                // Press detection runs in every mode, but the limiter runs only while armed.
                if (amcMode != 1) return;
                AmcEngines(v);
                double main = 0, floor = 0, allowed = 0, sThrust = 0;
                foreach (ModuleEngines e in amcEng)
                {
                    if (e == null || !e.EngineIgnited || e.flameout) continue;
                    double ft = e.finalThrust;
                    // Locked or independently throttled engines form the thrust floor that the
                    // main throttle cannot reduce.
                    if (!AmcMain(e)) { floor += ft; continue; }
                    main += ft;
                    sThrust += ft * e.currentThrottle;
                    // th is the thrust the setting maps to and lo the throttleable span; with
                    // minimum 0, maximum 2000, throttle 0.5 and 900 of actual thrust, allowed
                    // gains 900 * 2000 / 1000 = 1800.
                    double th = e.minThrust + (e.maxThrust - e.minThrust) * e.currentThrottle;
                    double lo = e.maxThrust - e.minThrust;
                    // At zero setting the span is scaled by thrustPercentage instead, so a span of
                    // 2000 at 80% adds 1600.
                    allowed += th > 1e-6 ? ft * lo / th : lo * e.thrustPercentage / 100.0;
                }
                // Thrust-weighted throttle: 1000 at 0.8 and 500 at 0.4 give 1000 / 1500 = 0.667;
                // with no main thrust the commanded throttle stands in.
                double cur = main > 1e-6 ? sThrust / main : s.mainThrottle;
                double dt = UnityEngine.Time.fixedDeltaTime;
                // The step receives the commanded throttle, main thrust, effective throttle,
                // allowed thrust, floor thrust, total mass and the physics step.
                double fin = amc.Step(s.mainThrottle, main, cur, allowed, floor, v.totalMass, dt);
                amcFinal = fin;
                if (amc.Limiting)
                {
                    amcLimitedTicks++;
                    if (!amcWasLimiting)
                        Debug.Log("[BratenoAscMeco] limiting at MET " + v.missionTime.ToString("F1") + ": accel "
                                  + amc.ANow.ToString("F2") + " m/s2, command " + s.mainThrottle.ToString("F3")
                                  + " -> " + fin.ToString("F3") + (amc.AtFloor ? " (AT THE FLOOR)" : ""));
                    // The throttle is overridden only while limiting; otherwise the command passes
                    // through untouched.
                    s.mainThrottle = (float)fin;
                }
                else if (amcWasLimiting)
                    Debug.Log("[BratenoAscMeco] limit released at MET " + v.missionTime.ToString("F1")
                              + " after " + amcLimitedTicks + " limited ticks");
                // Tracking the previous state makes the start and release each log once.
                amcWasLimiting = amc.Limiting;
            }
            catch (Exception e) { Debug.Log("[BratenoAscMeco] tick error: " + e.GetType().Name + ": " + e.Message); }
        }
    }
}
