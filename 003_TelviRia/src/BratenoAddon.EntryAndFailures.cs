/*
 * Exposes the addon's tools to kOS scripts as suffixes: a DAP tick, deorbit solver handles, a
 * resource drain rate, per-engine throttles, entry, A/L, AoA and ascent registrations, and failure
 * and simulation controls. Each suffix delegate reads shared.Vessel or shared.Cpu at call time and
 * turns the result into a kOS value. Errors mostly come back as values rather than exceptions: a
 * failed handle, minus one, a "REFUSE:" string or an empty list. The ENGIND path keeps static
 * state shared between EiSet, EiOff and the fly-by-wire callback EiFbw, so a script must call
 * ENGIND again within 0.5 s to keep its engines on their own throttle.
 */
using System;
using System.Collections.Generic;
using kOS.Safe;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using kOS.Suffixed;
using KSP.UI.Screens;
using UnityEngine;

namespace TelviRia
{
    public partial class BratenoAddon : Addon
    {
        // ENGIND's engines on their own throttle, and its keep-alive stamp and vessel.
        static readonly List<ModuleEngines> eiMods = new List<ModuleEngines>();
        /// <summary>
        /// Universal time of the last EiSet that applied a percent, read by EiFbw as the keep-alive
        /// stamp.
        /// </summary>
        static double eiT;
        /// <summary>
        /// Vessel whose OnFlyByWire currently holds EiFbw; null once EiOff has run.
        /// </summary>
        static Vessel eiVessel;

        DapHost dapHost;
        EdHost edHost;
        EgHost egHost;
        AdHost adHost;

        void RegisterDap()
        {
            // The host gets converters between kOS Vector and Vector3d, and the ground-collider
            // callback reads shared.Vessel on each call, so it follows the active vessel.
            dapHost = new DapHost(
                (Structure s) => ((Vector)s).ToVector3D(),
                (Vector3d v) => new Vector(v));
            dapHost.FtCols = (() => FtGroundCols(shared.Vessel));
            // DAPTICK hands the list and the CPU to the host; DAPERROR and DAPN read back its
            // error text and tick count.
            AddSuffix("DAPTICK", new OneArgsSuffix<Structure, ListValue>(
                (ListValue l) => dapHost.Tick(shared.Cpu, l)));
            AddSuffix("DAPERROR", new Suffix<StringValue>(() => new StringValue(dapHost.Error)));
            // DAPREADY returns true whenever the suffix exists, so scripts can probe for it.
            AddSuffix("DAPREADY", new Suffix<BooleanValue>(() => BooleanValue.True));
            AddSuffix("DAPN", new Suffix<ScalarValue>(() => ScalarValue.Create(dapHost.Ticks)));
        }

        void RegisterDeorbit()
        {
            //kind "solve" or "arc", all else in the lexicon
            AddSuffix("DPSOLVE", new OneArgsSuffix<DpHandle, Lexicon>((Lexicon l) => DpStart(l, "solve")));
            // Both suffixes share DpStart and differ only in the kind string passed to the job.
            AddSuffix("DPARC", new OneArgsSuffix<DpHandle, Lexicon>((Lexicon l) => DpStart(l, "arc")));
        }

        /// <summary>
        /// Always returns a handle the script must poll. An exception while unwrapping the input,
        /// building the pressure table or starting the job is stored on the handle through Fail as
        /// the type name and message, e.g. "InvalidCastException: the input is not a lexicon".
        /// </summary>
        DpHandle DpStart(Lexicon l, string kind)
        {
            DpHandle h = new DpHandle();
            try
            {
                KLex inL = PadKos.From(l, "in") as KLex;
                if (inL == null)
                    throw new InvalidCastException("the input is not a lexicon");
                // The pressure lookup is built for the body the vessel is orbiting when the call
                // is made.
                Func<double, double> presF = PresTab.Of(shared.Vessel.mainBody);
                h.Start(new DpJob(inL, kind, presF));
            }
            catch (Exception e)
            {
                h.Fail(e.GetType().Name + ": " + e.Message);
            }
            return h;
        }

        //DRAIN: every resource drain module on the vessel driven together
        //at the requested rate, a refusal comes back as minus one.
        void RegisterDrain()
        {
            AddSuffix("SETDRAINRATE", new OneArgsSuffix<ScalarValue, ScalarValue>(
                (ScalarValue r) => ScalarValue.Create(DrainSet(shared.Vessel, r.GetDoubleValue()))));
        }

        /// <summary>
        /// Returns minus one for a null, unloaded or packed vessel and for any exception; otherwise
        /// it returns whatever DrainCore.Apply gives for the wrapped modules. The rate is narrowed
        /// to float.
        /// </summary>
        static int DrainSet(Vessel v, double rate)
        {
            try
            {
                if (v == null || !v.loaded || v.packed)
                    return -1;
                // Every drain module on every part is wrapped; with none found, the empty list
                // still goes to DrainCore.Apply.
                List<IDrainValve> vv = new List<IDrainValve>();
                foreach (Part p in v.parts)
                    foreach (PartModule m in p.Modules)
                    {
                        ModuleResourceDrain d = m as ModuleResourceDrain;
                        if (d != null)
                            vv.Add(new DrainValve(d));
                    }
                return DrainCore.Apply(vv, (float)rate, false);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        void RegisterEd()
        {
            // The registrar receives the addon's AddSuffix so it can add its own suffixes.
            edHost = EdReg.Register(shared.Cpu, AddSuffix, null);
        }
        //ENGIND: the engines on every part whose name holds the substring get
        //their own throttle at the given percent. A negative percent, a vessel
        //change or 0.5 s without a call hands them back to the vessel's throttle.
        void RegisterEngInd()
        {
            AddSuffix("ENGIND", new TwoArgsSuffix<ScalarValue, StringValue, ScalarValue>(
                (StringValue s, ScalarValue p) => ScalarValue.Create(
                    EiSet(shared.Vessel, s.ToString(), p.GetDoubleValue()))));
            AddSuffix("OMSHOLD", new OneArgsSuffix<BooleanValue, BooleanValue>(
                (BooleanValue a) => new BooleanValue(OmsHold.Set(a))));
            AddSuffix("OMSHOLDOFF", new Suffix<BooleanValue>(() => new BooleanValue(OmsHold.Off())));
        }

        /// <summary>
        /// Returns 0 for a null vessel or empty substring, the released count when the percent is
        /// negative, NaN or infinite, and otherwise the number of engine modules set. Only the top
        /// is clamped: 150 becomes 100, while 0 holds matching engines at zero percent on their own
        /// throttle.
        /// </summary>
        static int EiSet(Vessel v, string sub, double pct)
        {
            if (v == null || string.IsNullOrEmpty(sub))
                return 0;
            if (double.IsNaN(pct) || double.IsInfinity(pct))
                pct = -1;
            if (pct < 0)
                return EiOff("off");
            float set = (float)Math.Min(100, pct);
            // A call for a different vessel first releases the old vessel's engines and detaches
            // the callback, so eiMods only ever holds one vessel's engines.
            if (eiVessel != null && eiVessel != v)
                EiOff("vessel changed");
            int hits = 0;
            foreach (Part p in v.parts)
            {
                // The match is ordinal and case-sensitive: "oms" does not match a part named
                // "OMS".
                if (p.name == null || p.name.IndexOf(sub, StringComparison.Ordinal) < 0)
                    continue;
                foreach (PartModule pm in p.Modules)
                {
                    ModuleEngines em = pm as ModuleEngines;
                    // Engines with a locked throttle are skipped and not counted in hits.
                    if (em == null || em.throttleLocked)
                        continue;
                    // The log line is written only when an engine first switches over, so repeated
                    // keep-alive calls stay quiet.
                    if (!em.independentThrottle)
                        Debug.Log("[TelviRia] ENGIND: " + p.name + " on its own throttle at " + set + " %");
                    em.independentThrottle = true;
                    em.independentThrottlePercentage = set;
                    // The Contains check keeps each engine listed once across repeated calls.
                    if (!eiMods.Contains(em))
                        eiMods.Add(em);
                    hits++;
                }
            }
            // The stamp is refreshed even when no engine matched.
            eiT = Planetarium.GetUniversalTime();
            // Removing before adding keeps exactly one EiFbw subscription however often ENGIND is
            // called.
            v.OnFlyByWire -= EiFbw;
            v.OnFlyByWire += EiFbw;
            eiVessel = v;
            return hits;
        }

        /// <summary>
        /// Clears the independent-throttle flag on each tracked engine that is still non-null and
        /// counts them, then empties the list and detaches the callback. The stored percentage is
        /// left as it was. Returns the count, which is 0 when nothing was held.
        /// </summary>
        static int EiOff(string why)
        {
            int released = 0;
            foreach (ModuleEngines em in eiMods)
                if (em != null)
                {
                    em.independentThrottle = false;
                    released++;
                }
            if (released > 0)
                Debug.Log("[TelviRia] ENGIND: " + released + " engine(s) back on the vessel's throttle (" + why + ")");
            eiMods.Clear();
            if (eiVessel != null)
                eiVessel.OnFlyByWire -= EiFbw;
            eiVessel = null;
            return released;
        }
        /// <summary>
        /// Runs on each fly-by-wire update of the held vessel. With a last call at universal time
        /// 100.0, an update at 100.6 sees 0.6 &gt; 0.5 and releases the engines.
        /// </summary>
        static void EiFbw(FlightCtrlState st)
        {
            if (Planetarium.GetUniversalTime() - eiT > 0.5)
                EiOff("no call for 0.5 s");
        }
        void RegisterEntry()
        {
            // Entry guidance gets the same Vector and Vector3d converters as the DAP.
            egHost = EgReg.Register(shared.Cpu, AddSuffix,
                (Structure o) => ((Vector)o).ToVector3D(),
                (Vector3d v) => new Vector(v), null);
        }
        // A/L guidance and the alpha FCS: the coprocessor adds its own AL* and FC* suffixes.
        void RegisterAl()
        {
            AlCoproc.Register(new AlCoproc(), AddSuffix);
        }
        // AOASOLVE(lexicon): the deorbit-burn search on its own thread; the handle is polled.
        void RegisterAoa()
        {
            // AoaHandle.Start is the suffix delegate itself, so the lexicon goes to it directly.
            AddSuffix("AOASOLVE", new OneArgsSuffix<AoaHandle, Lexicon>(AoaHandle.Start));
        }
        // The ascent display pages.
        void RegisterAd()
        {
            adHost = AdReg.Register(shared.Cpu, AddSuffix, (Structure o) => ((Vector)o).ToVector3D(), null);
        }
        void RegisterFail()
        {
            // The FAIL handlers in this file look up the vessel's FailVessel on each call and turn
            // errors into "REFUSE:" strings or empty lists.
            AddSuffix("FAILSET", new VarArgsSuffix<StringValue, Structure>(FailSet));
            AddSuffix("FAILFIX", new ThreeArgsSuffix<StringValue, StringValue, StringValue, StringValue>(FailFix));
            AddSuffix("FAILLIST", new Suffix<ListValue>(FailList));
            AddSuffix("FAILBIND", new ThreeArgsSuffix<StringValue, StringValue, StringValue, StringValue>(FailBind));
            AddSuffix("FAILSTAT", new Suffix<ListValue>(FailStat));
            AddSuffix("SIMSTATE", new Suffix<ListValue>(SimState));
            AddSuffix("SIMLATCH", new TwoArgsSuffix<BooleanValue, ScalarValue, ScalarValue>(SimLatch));
            AddSuffix("SIMPOINT", new VarArgsSuffix<ScalarValue, Structure>(SimPoint));
            AddSuffix("SIMHOST", new TwoArgsSuffix<StringValue, StringValue, StringValue>(SimHost));
            AddSuffix("SIMTICK", new VarArgsSuffix<StringValue, Structure>(SimTick));
            AddSuffix("SIMVR", new OneArgsSuffix<StringValue, ScalarValue>(SimVr));
            AddSuffix("SIMRES", new ThreeArgsSuffix<StringValue, StringValue, StringValue, StringValue>(SimRes));
            AddSuffix("SIMRAND", new VarArgsSuffix<StringValue, Structure>(SimRand));
            AddSuffix("SIMFORCE", new OneArgsSuffix<StringValue, StringValue>(SimForce));
            AddSuffix("SIMREACH", new OneArgsSuffix<StringValue, StringValue>(SimReach));
            AddSuffix("SIMNOCODE", new OneArgsSuffix<StringValue, StringValue>(SimNoCode));
            AddSuffix("SIMCHECK", new ThreeArgsSuffix<StringValue, StringValue, StringValue, StringValue>(SimCheck));
            AddSuffix("GPCKICK", new ThreeArgsSuffix<StringValue, StringValue, ScalarValue, ScalarValue>(GpcKickCall));
        }

        /// <summary>
        /// Passes null when shared is missing; callers treat a null result as no vessel.
        /// </summary>
        FailVessel FailMod()
        {
            return FailVessel.Of(shared == null ? null : shared.Vessel);
        }

        /// <summary>
        /// A null argument becomes an empty string, so the failure store never receives null text.
        /// </summary>
        static string Txt(Structure s)
        {
            return s == null ? "" : s.ToString();
        }

        /// <summary>
        /// Needs exactly four arguments; any other count returns the usage text instead of setting
        /// anything.
        /// </summary>
        StringValue FailSet(params Structure[] a)
        {
            try
            {
                if (a == null || a.Length != 4)
                    return new StringValue("REFUSE: FAILSET(code, target, value, mode)");
                FailVessel m = FailMod();
                if (m == null)
                    return new StringValue("REFUSE: NO VESSEL");
                // The entry is stamped with FailVessel.Now(), and the store's own result string
                // goes back to the script.
                return new StringValue(m.S.Set(Txt(a[0]), Txt(a[1]), Txt(a[2]), Txt(a[3]),
                    FailVessel.Now()));
            }
            catch (Exception e)
            {
                return new StringValue("REFUSE: " + e.Message);
            }
        }

        StringValue FailFix(StringValue code, StringValue target, StringValue via)
        {
            try
            {
                FailVessel m = FailMod();
                if (m == null)
                    return new StringValue("REFUSE: NO VESSEL");
                // Fix also receives the current time; Bind below does not.
                return new StringValue(m.S.Fix(Txt(code), Txt(target), Txt(via), FailVessel.Now()));
            }
            catch (Exception e)
            {
                return new StringValue("REFUSE: " + e.Message);
            }
        }

        StringValue FailBind(StringValue code, StringValue target, StringValue parts)
        {
            try
            {
                FailVessel m = FailMod();
                if (m == null)
                    return new StringValue("REFUSE: NO VESSEL");
                return new StringValue(m.S.Bind(Txt(code), Txt(target), Txt(parts)));
            }
            catch (Exception e)
            {
                return new StringValue("REFUSE: " + e.Message);
            }
        }

        /// <summary>
        /// Each row holds code, target, token count, Found and Corrections. An exception mid-loop
        /// is swallowed and the rows built so far are returned.
        /// </summary>
        ListValue FailStat()
        {
            ListValue outer = new ListValue();
            try
            {
                FailVessel m = FailMod();
                if (m == null)
                    return outer;
                foreach (FailEntry x in m.S.List)
                {
                    ListValue inner = new ListValue();
                    inner.Add(new StringValue(x.Code));
                    inner.Add(new StringValue(x.Target));
                    inner.Add(ScalarValue.Create(x.Tokens().Length));
                    inner.Add(ScalarValue.Create(x.Found));
                    inner.Add(ScalarValue.Create(x.Corrections));
                    outer.Add(inner);
                }
            }
            catch (Exception)
            {
            }
            return outer;
        }

        /// <summary>
        /// Each row holds seven fields: code, target, value, mode, At, HealAt and Via. As in
        /// FailStat, an error returns the rows gathered before it.
        /// </summary>
        ListValue FailList()
        {
            ListValue outer = new ListValue();
            try
            {
                FailVessel m = FailMod();
                if (m == null)
                    return outer;
                foreach (FailEntry x in m.S.List)
                {
                    ListValue inner = new ListValue();
                    inner.Add(new StringValue(x.Code));
                    inner.Add(new StringValue(x.Target));
                    inner.Add(new StringValue(x.Value));
                    inner.Add(new StringValue(x.Mode));
                    inner.Add(ScalarValue.Create(x.At));
                    inner.Add(ScalarValue.Create(x.HealAt));
                    inner.Add(new StringValue(x.Via));
                    outer.Add(inner);
                }
            }
            catch (Exception)
            {
            }
            return outer;
        }
    }
}
