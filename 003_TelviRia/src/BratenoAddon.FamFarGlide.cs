/*
 * Connects kOS script suffixes to a seeded failure simulation, to the Ferram Aerospace Research
 * (FAR) mod and two part modules found by reflection, to a timed fly-by-wire control kick, and to
 * the registration of ground guidance, GUI scale and hold suffixes. Each SIM method gets the
 * FailVessel from FailMod, returns a neutral or REFUSE value when it is null, and catches every
 * exception so that nothing throws into kOS. FAR members are looked up on the first FarFind call
 * and cached in static fields, and FarInfo calls FarFind before it reads them. GpcKickCall hooks
 * the static GkFbw onto one vessel's OnFlyByWire, records that vessel in gkVessel, and GkFbw
 * unhooks itself once GpcKick.On turns false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Globalization;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;
using kOS.Safe.Utilities;
using kOS.AddOns;
using UnityEngine;
using KSP.UI.Screens;

namespace TelviRia
{
    public partial class BratenoAddon : kOS.Suffixed.Addon
    {
        // FAR's members, looked up once by reflection.
        static bool farLooked;
        /// <summary>
        /// FarFind fills these once; it reports FAR as present only when farCalc was found,
        /// whatever the others hold, and Inv turns any that stayed null into NaN.
        /// </summary>
        static MethodInfo farCalc, farRefArea, farVoxValid, farRe, farCf;
        /// <summary>
        /// farLength is an instance property read from the vessel's FAR component; farIsCustom is
        /// static and is read with a null target.
        /// </summary>
        static PropertyInfo farLength, farIsCustom;
        /// <summary>
        /// Used twice: to fetch the FAR component from the vessel and to find the Length property
        /// on it.
        /// </summary>
        static Type farVesselAeroType;
        // FTGROUNDCOLS: SockFarTrim's ground-group fields in its tick row's order (t13_col, t19_gm,
        // t14_gd, t14_gl, t10_sf, t19_w, mains), and the scale of each; those kept x1000 are read
        // back in kN.
        static readonly string[] ftGroundF = { "lastCol", "lastGM", "lastGD", "lastGL", "lastSF", "gW", "mainsDown" };
        /// <summary>
        /// Index-aligned with ftGroundF, so each factor scales the field at the same position; a
        /// lastCol of 12500 times 0.001 gives 12.5.
        /// </summary>
        static readonly double[] ftGroundK = { 0.001, 0.001, 1, 1, 0.001, 1, 1 };

        /// <summary>
        /// Static and shared by GpcKickCall and GkFbw: the one vessel whose OnFlyByWire carries
        /// GkFbw, cleared to null when the kick ends.
        /// </summary>
        static Vessel gkVessel;
        /// <summary>
        /// Set by RegisterGrd before the GRD suffixes that read it are added.
        /// </summary>
        GrdHost grdHost;
        /// <summary>
        /// Holds what GrReg.Register returns in RegisterGrtls.
        /// </summary>
        GrHost grHost;

        /// <summary>SIMSTATE() - the store reply: [latched, level N, counter M, fired K, sparesUsed].</summary>
        ListValue SimState()
        {
            // On an exception the list keeps the entries added before it, so kOS can receive a
            // short list; with no vessel or state it is [False, 0, 0, 0, False].
            ListValue l = new ListValue();
            try
            {
                FailVessel fv = FailMod();
                // A null fv gives a null fs, and each entry below then falls back to false or 0
                // instead of throwing.
                FailState fs = fv == null ? null : fv.S;
                l.Add(new BooleanValue(fs != null && fs.Latched));
                l.Add(ScalarValue.Create(fs == null ? 0 : fs.Difficulty));
                l.Add(ScalarValue.Create(fs == null ? 0 : fs.Counter));
                l.Add(ScalarValue.Create(fs == null ? 0 : fs.Fired));
                l.Add(new BooleanValue(fs != null && fs.SpareUsed));
            }
            catch (Exception) { /* SIMSTATE never throws into kOS */ }
            return l;
        }

        /// <summary>
        /// SIMLATCH(diff, seed): set the level AND store the seed, so a later
        /// launch can rebuild the identical instance.
        /// </summary>
        BooleanValue SimLatch(ScalarValue difficulty, ScalarValue seedHash)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null) return new BooleanValue(false);
                // The casts truncate toward zero, so a difficulty of 3.7 latches as 3; Latch's own
                // boolean is passed back unchanged.
                return new BooleanValue(fv.S.Latch((int)AlgKos.Num(difficulty), (long)AlgKos.Num(seedHash)));
            }
            catch (Exception) { return new BooleanValue(false); }
        }

        /// <summary>SIMPOINT(name, eut) - THE ordinal. One call per flight point; the mod counts.</summary>
        ScalarValue SimPoint(params Structure[] a)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null) return ScalarValue.Create(0);
                // SimTick and SimCheck clear this static flag the same way on every call.
                SimSup.NoPilot = false;
                // Point() runs before the argument and latch checks, so the count advances even on
                // a call with no arguments or before latching.
                int n = fv.S.Point();
                // SIMSUP Stage 2: host-declared points carry (name, eut, kind) so the mod can PLAN
                // its committed draw points (major cut and minor splits) before they are armed.
                if (a != null && a.Length >= 2 && fv.S.Latched)
                {
                    // The value of Bb before this call, so that the outcome log below is written
                    // only on the call that moves it from 0 to 1.
                    int bb0 = fv.S.Sup.Bb;
                    // The third argument is optional; with only two arguments an empty kind is
                    // passed.
                    int planned = fv.S.Sup.Point(fv.S, Txt(a[0]), EntryGuid.Num(a[1]), FailVessel.Now(),
                        a.Length >= 3 ? Txt(a[2]) : "");
                    if (planned > 0) FailVessel.Log("SIMSUP point " + n + " planned " + planned);
                    string mk = Txt(a[0]).Trim().ToUpperInvariant();
                    // Only backbone marks are logged, with both UTs at one decimal in the
                    // invariant culture so the separator is always a period.
                    if (SimSup.IsBackboneMark(mk))
                        FailVessel.Log("SIMSUP mark " + mk + " edge UT " + EntryGuid.Num(a[1]).ToString("F1", CultureInfo.InvariantCulture)
                            + " now UT " + FailVessel.Now().ToString("F1", CultureInfo.InvariantCulture));
                    // A Force of 0 or more is an outcome index set by SimForce; -1 means none was
                    // forced.
                    if (bb0 == 0 && fv.S.Sup.Bb == 1)
                        FailVessel.Log("SIMSUP outcome " + SimSup.OcName[fv.S.Sup.Outcome(fv.S)]
                            + (fv.S.Sup.Force >= 0 ? " (forced)" : " (drawn)"));
                }
                return ScalarValue.Create(n);
            }
            catch (Exception) { return ScalarValue.Create(0); }
        }

        /// <summary>SIMFORCE(name) - FAILTEST override; "none"/empty clears it. Refusals do NOT consume.</summary>
        StringValue SimForce(StringValue name)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null) return new StringValue("REFUSE: NO VESSEL");
                if (!fv.S.Latched) return new StringValue("REFUSE: NOT LATCHED");
                // Upper-casing makes the match case-insensitive, so " abort" compares as "ABORT"
                // against OcName.
                string wanted = Txt(name).Trim().ToUpperInvariant();
                // Both an empty string and NONE reset Force to -1; a refusal returns before Force
                // is touched.
                if (wanted.Length == 0 || wanted == "NONE") { fv.S.Sup.Force = -1; return new StringValue("OK"); }
                for (int i = 0; i < SimSup.OcName.Length; i++)
                    if (SimSup.OcName[i] == wanted) { fv.S.Sup.Force = i; return new StringValue("OK"); }
                return new StringValue("REFUSE: NO SUCH OUTCOME");
            }
            catch (Exception ex) { return new StringValue("REFUSE: " + ex.Message); }
        }

        /// <summary>SIMNOCODE(list) - codes a run may never draw and never host (";" separated).</summary>
        StringValue SimNoCode(StringValue list)
        {
            try
            {
                // NoCodes is static on SimSup and is replaced, not merged, on each call, so an
                // empty list clears it; no vessel is needed.
                SimSup.NoCodes.Clear();
                foreach (string s in Txt(list).Split(';'))
                {
                    string c = s.Trim().ToUpperInvariant();
                    // Blank pieces are dropped, so "a; b;;" stores A and B.
                    if (c.Length > 0) SimSup.NoCodes.Add(c);
                }
                return new StringValue("OK");
            }
            catch (Exception ex) { return new StringValue("REFUSE: " + ex.Message); }
        }

        /// <summary>SIMREACH(list) - the handles a run's hosts have, so draws stop being theory.</summary>
        StringValue SimReach(StringValue list)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null) return new StringValue("REFUSE: NO VESSEL");
                // The raw text is passed on; any splitting is done inside SetReach.
                fv.S.Sup.SetReach(Txt(list));
                return new StringValue("OK");
            }
            catch (Exception ex) { return new StringValue("REFUSE: " + ex.Message); }
        }

        /// <summary>SIMHOST(prog, codes): the program + ";"-separated host-eligible codes.</summary>
        StringValue SimHost(StringValue prog, StringValue codes)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null) return new StringValue("REFUSE: NO VESSEL");
                // Both strings go to Host unchanged, with no trimming or case change here.
                fv.S.Sup.Host(Txt(prog), Txt(codes));
                return new StringValue("OK");
            }
            catch (Exception ex) { return new StringValue("REFUSE: " + ex.Message); }
        }

        /// <summary>VESSEL RADIUS (m) - the no-weld margin.</summary>
        StringValue SimVr(ScalarValue vr)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null) return new StringValue("");
                // Stores the converted number; the reply is "" rather than a REFUSE text when
                // there is no vessel.
                fv.S.Sup.Vr = AlgKos.Num(vr);
                return new StringValue("OK");
            }
            catch (Exception) { return new StringValue(""); }
        }

        /// <summary>Jet NAMES of the live side, for the operator transcript.</summary>
        string[] SimJetNames()
        {
            try
            {
                FailVessel fv = FailMod();
                // With no vessel, no shared, or no mapped jets this returns null, and SimTick then
                // stores null in SimSup.JetNames.
                if (fv == null || shared == null || shared.Vessel == null) return null;
                List<RcsJets.Jet> jets = fv.Enforcer.Rcs.Map(shared.Vessel);
                if (jets == null || jets.Count == 0) return null;
                string[] names = new string[jets.Count];
                // The names keep the order of the list returned by Map.
                for (int i = 0; i < names.Length; i++) names[i] = jets[i].Name;
                return names;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// COSIS Stage 3 - SIMTICK(eut, xfeed, dump, poor): the nominal pass of an armed site
        /// that draws resource. "" = idle; else the status string.
        /// </summary>
        StringValue SimTick(params Structure[] a)
        {
            try
            {
                FailVessel fv = FailMod();
                // Anything other than exactly four arguments gives "", the same reply as idle.
                if (fv == null || a == null || a.Length != 4) return new StringValue("");
                SimSup.NoPilot = false;
                // Jet names and altitude are refreshed on every tick before Tick runs, so Tick
                // sees this frame's values.
                SimSup.JetNames = SimJetNames();
                // -1 stands for no vessel.
                fv.S.Sup.Alt = (shared != null && shared.Vessel != null) ? shared.Vessel.altitude : -1;
                // The arguments are read as number, text, boolean and number in that order.
                return new StringValue(fv.S.Sup.Tick(fv.S, FailVessel.Now(),
                    EntryGuid.Num(a[0]), Txt(a[1]), EntryGuid.Bool(a[2]), EntryGuid.Num(a[3])));
            }
            catch (Exception) { return new StringValue(""); }
        }

        /// <summary>SIMRES(code, target, result) - seat with an answer (CONSUMED); "" = not ours.</summary>
        StringValue SimRes(StringValue code, StringValue target, StringValue res)
        {
            try
            {
                FailVessel fv = FailMod();
                // With no vessel, and on any exception, the reply is NONE rather than the empty
                // string.
                if (fv == null) return new StringValue("NONE");
                string r = fv.S.Sup.Result(fv.S, Txt(code), Txt(target), Txt(res), FailVessel.Now(), "");
                // Only a CONFIRMED reply is logged; a budget of 99 or more prints as "no cap",
                // otherwise e.g. "1 of 2".
                if (r == "CONFIRMED")
                    FailVessel.Log("SIMSUP fired " + Txt(code) + " " + Txt(target) + " ("
                        + SimSup.PhaseName(fv.S.Sup.Ph) + " " + fv.S.Sup.PhasePicked + " of "
                        + (fv.S.Sup.Budget(fv.S) >= 99 ? "no cap" : fv.S.Sup.Budget(fv.S).ToString()) + ")");
                return new StringValue(r);
            }
            catch (Exception) { return new StringValue("NONE"); }
        }

        /// <summary>
        /// SIMRAND(lo, hi, prog): the run's seeded random draw from [lo, hi]. The
        /// host asks THROUGH THE MOD so the mod's pick can be logged beside the
        /// script's.
        /// </summary>
        StringValue SimRand(params Structure[] a)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null || a == null || a.Length != 3) return new StringValue("");
                SimSup s = fv.S.Sup;
                // The stored program and the code set joined with ";" go with the range, so codes
                // {A, B} are passed as "A;B".
                return new StringValue(s.Rand(fv.S, s.Prog, string.Join(";", new List<string>(s.Codes).ToArray()),
                    EntryGuid.Num(a[0]), EntryGuid.Num(a[1]), Txt(a[2])));
            }
            catch (Exception) { return new StringValue(""); }
        }

        /// <summary>
        /// Runs the SimSup check on code, target and mode, all trimmed and upper-cased, and returns
        /// "" when the check allows it; otherwise it returns the reason with "RTN IMPSBLE: " in
        /// front.
        /// </summary>
        StringValue SimCheck(StringValue code, StringValue target, StringValue mode)
        {
            try
            {
                FailVessel fv = FailMod();
                if (fv == null) return new StringValue("");
                SimSup.NoPilot = false;
                // Unlatched runs check at 3; latched ones take the clamped difficulty but never
                // less than 3, so a clamp result of 1 becomes 3.
                int diff = fv.S.Latched ? Math.Max(3, SimSup.Clamp(fv.S.Difficulty)) : 3;
                string c = Txt(code).Trim().ToUpperInvariant();
                string t = Txt(target).Trim().ToUpperInvariant();
                string m = Txt(mode).Trim().ToUpperInvariant();
                string r = fv.S.Sup.ChkI(fv.S, fv.S.Sup.Prog, c, t, m, diff, FailVessel.Now(), false, 0, "");
                // An empty reply and ALREADY FAILED both count as allowed.
                return new StringValue(r.Length == 0 || r == "ALREADY FAILED" ? "" : "RTN IMPSBLE: " + r);
            }
            catch (Exception) { return new StringValue(""); }
        }

        // Family bridge: FamKos registers its suffixes, fed the pressure table of the current body.
        void RegisterFam()
        {
            // The delegate reads shared.Vessel.mainBody each time it is invoked, not once at
            // registration.
            FamKos.Register(AddSuffix, () => PresTab.Of(shared.Vessel.mainBody));
        }

        void RegisterFar()
        {
            // Each suffix reads shared.Vessel when the script reads it, so it follows the active
            // vessel.
            AddSuffix("FARINFO", new Suffix<StringValue>(() => new StringValue(FarInfo())));
            AddSuffix("FARCHUTE", new Suffix<StringValue>(() => new StringValue(FarChute(shared.Vessel))));
            AddSuffix("FTGROUNDCOLS", new Suffix<StringValue>(() => new StringValue(FtGroundCols(shared.Vessel))));
        }

        // FAR bridge. Reflection only, so there is no hard reference to the FAR assembly.
        static bool FarFind()
        {
            // After the first call no further scan is made; later calls report the cached result.
            if (farLooked) return farCalc != null;
            farLooked = true;
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                // The assembly is matched on its simple name only.
                if (la.assembly == null || la.assembly.GetName().Name != "FerramAerospaceResearch") continue;
                Assembly a = la.assembly;
                Type api = a.GetType("FerramAerospaceResearch.FARAPI");
                Type util = a.GetType("FerramAerospaceResearch.FARAeroUtil");
                Type atmo = a.GetType("FerramAerospaceResearch.FARAtmosphere");
                farVesselAeroType = a.GetType("FerramAerospaceResearch.FARAeroComponents.FARVesselAero");
                // Without FARAPI this returns false with farLooked already set, so FAR stays
                // absent on later calls; farVesselAeroType may still have been set.
                if (api == null) return false;
                farCalc = api.GetMethod("CalculateVesselAeroForces",
                    BindingFlags.Public | BindingFlags.Static);
                farRefArea = api.GetMethod("VesselRefArea", BindingFlags.Public | BindingFlags.Static);
                farVoxValid = api.GetMethod("VesselVoxelizationCompletedAndValid",
                    BindingFlags.Public | BindingFlags.Static);
                if (util != null)
                {
                    // a FAR build that renames them leaves them null and costs nothing else.
                    farRe = util.GetMethod("CalculateReynoldsNumber",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(double), typeof(double), typeof(double),
                                     typeof(double), typeof(double), typeof(double) }, null);
                    farCf = util.GetMethod("SkinFrictionDrag",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(double), typeof(double) }, null);
                }
                if (farVesselAeroType != null)
                    farLength = farVesselAeroType.GetProperty("Length");
                if (atmo != null)
                    farIsCustom = atmo.GetProperty("IsCustom", BindingFlags.Public | BindingFlags.Static);
                // Stops at the first assembly with the FAR name.
                break;
            }
            return farCalc != null;
        }

        double FarLength(Vessel v)
        {
            if (farVesselAeroType == null || farLength == null) return 0.0;
            // The FAR component is a Unity component on the vessel itself, found by its reflected
            // type.
            Component c = v.GetComponent(farVesselAeroType);
            if (c == null) return 0.0;
            // Any boxed numeric value converts; a failed read gives 0 rather than NaN.
            try { return Convert.ToDouble(farLength.GetValue(c, null)); }
            catch { return 0.0; }
        }

        /// <summary>
        /// Only static methods are called, with a null target; a missing method or a failed call
        /// gives NaN, which the format prints as NaN.
        /// </summary>
        static double Inv(MethodInfo m, params object[] a)
        {
            if (m == null) return double.NaN;
            try { return Convert.ToDouble(m.Invoke(null, a)); }
            catch { return double.NaN; }
        }

        string FarInfo()
        {
            if (!FarFind()) return "FAR NOT FOUND";
            Vessel v = shared.Vessel;
            bool valid = false, reentry = false;
            try
            {
                // IsCustom true is reported as the atmosphere replaced; a failed read leaves
                // false.
                if (farIsCustom != null) reentry = (bool)farIsCustom.GetValue(null, null);
            } catch { }
            // A null farVoxValid throws on Invoke and is caught, so valid stays false.
            try { valid = (bool)farVoxValid.Invoke(null, new object[] { v }); } catch { }
            // An example line: "FAR FOUND voxels VALID refArea 12.5 m2 length 20.125 m".
            return string.Format(CultureInfo.InvariantCulture,
                "FAR FOUND voxels {0} refArea {1:0.###} m2 length {2:0.###} m{3}",
                valid ? "VALID" : "NOT VALID",
                Inv(farRefArea, v), FarLength(v),
                reentry ? " ATMOSPHERE REPLACED BY A MOD" : "");
        }

        // FTGROUNDCOLS(): one column per trim field, each field scaled by its factor.
        internal static string FtGroundCols(Vessel v)
        {
            // Each column below starts with a comma, so a full row has seven commas, as the empty
            // row has, and columns line up either way.
            PartModule m = FarTrim(v);
            if (m == null) return ",,,,,,,";
            StringBuilder b = new StringBuilder();
            Type t = m.GetType();
            for (int i = 0; i < ftGroundF.Length; i++)
            {
                FieldInfo f = t.GetField(ftGroundF[i], BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance);
                // One missing field gives the all-empty row instead of a partial one.
                if (f == null) return ",,,,,,,";
                // A value that is not numeric becomes NaN through ObjNum before it is scaled and
                // rounded to three places.
                b.Append(",").Append(Dap.KStr(Math.Round(ObjNum(f.GetValue(m)) * ftGroundK[i], 3)));
            }
            return b.ToString();
        }

        /// <summary>
        /// The vessel's first SockFarTrim module, matched on the short type name as FarChute does;
        /// null when there is none.
        /// </summary>
        static PartModule FarTrim(Vessel v)
        {
            // The short type name is compared, so the namespace is ignored and no reference to the
            // module's assembly is needed.
            if (v == null) return null;
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m != null && m.GetType().Name == "SockFarTrim") return m;
            return null;
        }

        /// <summary>
        /// FARCHUTE() - the state line of the first RealChuteFAR module, read
        /// through reflection; "" when there is none.
        /// </summary>
        static string FarChute(Vessel v)
        {
            if (v == null) return "";
            try
            {
                foreach (Part p in v.parts)
                    foreach (PartModule m in p.Modules)
                    {
                        Type t = m.GetType();
                        // The method returns from inside this loop, so only the first RealChuteFAR
                        // module found is reported.
                        if (t.Name != "RealChuteFAR") continue;
                        // Looks up a field first, then a property, static or instance, public or
                        // not; an unknown name gives null.
                        Func<string, object> g = n =>
                        {
                            FieldInfo f = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic
                                | BindingFlags.Instance | BindingFlags.Static);
                            if (f != null) return f.GetValue(m);
                            PropertyInfo pr = t.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic
                                | BindingFlags.Instance | BindingFlags.Static);
                            return pr == null ? null : pr.GetValue(m, null);
                        };
                        PropertyInfo state = t.GetProperty("DeploymentState",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // dragTimer is read through its Elapsed property.
                        object dt = g("dragTimer");
                        PropertyInfo el = dt != null ? dt.GetType().GetProperty("Elapsed") : null;
                        object dtv = el != null ? el.GetValue(dt, null) : null;
                        // The reef time is the inverse of semiDeploymentSpeed.
                        double dsp = ObjNum(g("semiDeploymentSpeed"));
                        // Missing numbers print as NaN, a missing state as "?", and missing armed
                        // or staged flags as empty.
                        return string.Format(CultureInfo.InvariantCulture,
                            "{0}: state {1}, area {2:0.00} m2, trueAlt {3:0.0} m (asl {4:0.0}, terrain {5:0.0}), deployAltitude {6:0}, timer {7:0.0} s (reef {8:0.0} s), armed {9}, staged {10}, landed {11}",
                            p.partInfo != null ? p.partInfo.name : p.name,
                            state != null ? state.GetValue(m, null) : "?",
                            ObjNum(g("currentArea")),
                            ObjNum(g("trueAlt")), ObjNum(g("asl")), v.pqsAltitude,
                            ObjNum(g("deployAltitude")),
                            dtv is TimeSpan ? ((TimeSpan)dtv).TotalSeconds : double.NaN,
                            dsp > 0.0 ? 1.0 / dsp : double.NaN,
                            g("armed"), g("staged"), v.LandedOrSplashed);
                    }
            }
            catch (Exception ex)
            {
                // Any reflection failure comes back as text naming the exception type, so the
                // script sees the reason instead of an error.
                return "error " + ex.GetType().Name + ": " + ex.Message;
            }
            return "";
        }

        static double ObjNum(object o)
        {
            // Null gives NaN; true gives 1; strings are parsed in the invariant culture, so "1.5"
            // gives 1.5; anything else that cannot convert gives NaN.
            try { return o == null ? double.NaN : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return double.NaN; }
        }

        // GPCKICK: the kick is added to the fly-by-wire input and clamped,
        // never replacing what is already there.
        StringValue GpcKickCall(StringValue axis, ScalarValue sign, ScalarValue secs)
        {
            Vessel v = shared.Vessel;
            if (v == null) return new StringValue("REFUSE: NO VESSEL");
            // Start checks the request; any reply other than OK is returned before the handler is
            // hooked.
            string ok = GpcKick.Start(axis.ToString(), sign.GetDoubleValue(),
                secs.GetDoubleValue(), Planetarium.GetUniversalTime());
            if (ok != "OK") return new StringValue(ok);
            // Removing GkFbw from the previous vessel and from this one before adding keeps
            // exactly one hook, even when the call repeats on the same vessel.
            if (gkVessel != null) gkVessel.OnFlyByWire -= GkFbw;
            v.OnFlyByWire -= GkFbw;
            v.OnFlyByWire += GkFbw;
            gkVessel = v;
            // Logs e.g. the axis name, "+" and "for 2.0 s".
            Debug.Log("[TelviRia] GPCKICK: " + GpcKick.AxisName(GpcKick.Axis) + " "
                + (GpcKick.Sign > 0 ? "+" : "-") + " for " + GpcKick.Dur.ToString("0.0") + " s");
            return new StringValue("OK");
        }

        static void GkFbw(FlightCtrlState st)
        {
            Vessel v = gkVessel;
            // The level comes from UT and dynamic pressure in kPa, with 0 kPa used once no vessel
            // is recorded.
            double d = GpcKick.Level(Planetarium.GetUniversalTime(), (v == null) ? 0.0 : v.dynamicPressurekPa);
            // Unhooking happens after the level was computed, so a nonzero level from this frame
            // is still applied.
            if (!GpcKick.On)
            {
                if (v != null) v.OnFlyByWire -= GkFbw;
                gkVessel = null;
            }
            if (d == 0.0) return;
            float f = (float)d;
            // Axis 0 is pitch, 1 is yaw and any other value roll; a pitch of 0.8 plus a kick of
            // 0.5 clamps to 1.
            switch (GpcKick.Axis)
            {
                case 0: st.pitch = Mathf.Clamp(st.pitch + f, -1f, 1f); break;
                case 1: st.yaw = Mathf.Clamp(st.yaw + f, -1f, 1f); break;
                default: st.roll = Mathf.Clamp(st.roll + f, -1f, 1f); break;
            }
        }

        // GROUND GUIDANCE: GRDTICK runs one guidance step per call. GrdHost gets the
        // kOS/Unity vector conversions and a rotation about an axis.
        void RegisterGrd()
        {
            // Rotation uses Quaternion.AngleAxis in degrees and float precision, then widens back
            // to Vector3d.
            grdHost = new GrdHost(
                w => ((kOS.Suffixed.Vector)w).ToVector3D(),                     // kOS Vector -> Unity Vector3d
                u => (Structure)new kOS.Suffixed.Vector(u),                        // Unity Vector3d -> kOS Vector
                (deg, axis, u) => { Vector3 r = Quaternion.AngleAxis((float)deg, (Vector3)axis) * (Vector3)u;
                                    return new Vector3d(r.x, r.y, r.z); });
            // Each call hands the CPU and the script's list to Tick.
            AddSuffix("GRDTICK", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<Structure, ListValue>(
                l => grdHost.Tick(shared.Cpu, l), ""));
            AddSuffix("GRDERROR", new Suffix<StringValue>(() => new StringValue(grdHost.Error)));
            // GRDREADY exists only in an assembly that registers GRDTICK; on an older
            // assembly the read itself fails with "no such suffix".
            AddSuffix("GRDREADY", new Suffix<BooleanValue>(() => BooleanValue.True));
            // Also a constant true.
            AddSuffix("GRDKB", new Suffix<BooleanValue>(() => BooleanValue.True));
            // Reports the Ticks count held by grdHost.
            AddSuffix("GRDN", new Suffix<ScalarValue>(() => ScalarValue.Create(grdHost.Ticks)));
        }

        void RegisterGrtls()
        {
            // The null third argument is passed unchanged to GrReg.Register.
            grHost = GrReg.Register(shared.Cpu, AddSuffix, null);
        }

        // GUISCALE / GUINATIVE / GUISTATE - the GUI scale suffixes.
        void RegisterGuiScale()
        {
            // The script's number is passed as a double and the result is wrapped by Str.
            AddSuffix("GUISCALE", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<StringValue, ScalarValue>(
                s => Str(GuiScale.Set(s.GetDoubleValue())), ""));
            AddSuffix("GUINATIVE", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<StringValue, Structure>(
                w => Str(GuiScale.MarkNative(w)), ""));
            AddSuffix("GUISTATE", new Suffix<StringValue>(() => Str(GuiScale.State())));
        }

        // HOHOLD(list) arms the hold through HoArm; HOHOLDOFF releases it.
        void RegisterHoHold()
        {
            // The vessel is read when the suffix is called, not at registration.
            AddSuffix("HOHOLD", new kOS.Safe.Encapsulation.Suffixes.OneArgsSuffix<StringValue, ListValue>(
                l => new StringValue(HoArm(shared.Vessel, l)), ""));
            // Always returns true, whatever HoOff does.
            AddSuffix("HOHOLDOFF", new Suffix<BooleanValue>(() => { HoOff("HOHOLDOFF"); return new BooleanValue(true); }));
        }

        /// <summary>
        /// A structure that is not a ScalarValue throws InvalidCastException here.
        /// </summary>
        static double HoD(Structure s) { return ((ScalarValue)s).GetDoubleValue(); }
    }
}
