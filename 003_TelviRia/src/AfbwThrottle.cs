using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// The fly-by-wire mod (KSPAdvancedFlyByWire) rewrites the throttle inside FlyByWire.
// Its Throttle continuous action is replaced: the lever is written to the pilot's
// throttle, UpdateFlightProperties leaves mainThrottle as it found it, and UpdateAxes
// finds last_m_throttle cleared.
//
// A flight-scene MonoBehaviour reads kOS's throttle after the autopilot pass and, while
// kOS holds the throttle lock, restores it in OnFlyByWire if the final value differs.

namespace TelviRia
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]          // once per flight scene load
    public class AfbwThrottle : MonoBehaviour
    {
        const string FM = "KSPAdvancedFlyByWire.FlightManager";
        const int THROTTLE = 16;            // ContinuousAction.Throttle
        const double LIVE_DT = 0.5;         // s: LEVERLIVE clears this long after the last reading
        const float GUARD_EPS = 1e-4f;      // differences below this never count as an edit
        const double GUARD_DT = 1.0;
        const float NODATA = 0.5f;          // what an axis without data reports
        const float NODATA_TOL = 0.02f;
        const float MOVE_EPS = 0.0005f;

        /// <summary>
        /// These are static and outlive the scene, so patching is tried once per process. The lever
        /// state below is reset on every scene load.
        /// </summary>
        static bool tried, patched;
        static float leverFirst = float.NaN;    // first reading of this scene's lever
        static double leverT = -1e9;            // time of the last lever reading
        static bool leverReal;                  // the axis reports real position
        static float sailRaw = float.NaN;       // the Throttle lever's last logged raw reading
        static bool sailLogged;
        static double sailLineT = -1e9;

        Vessel ves;
        double lineT = -1e9;                    // time of the last guard log line

        // TRUE while the patched lever has been read within LIVE_DT.
        public static bool LeverLive
        {
            // A reading stamped later than the current fixedTime never counts as live.
            get { return patched && Time.fixedTime - leverT <= LIVE_DT && Time.fixedTime >= leverT; }
        }

        static void Log(string s)
        {
            Debug.Log("[BratenoThrottle] " + s);
        }

        void Start()
        {
            // The reset happens before the tried check, so every scene starts with the lever not
            // yet real, even though patching runs only once.
            leverReal = false;
            leverFirst = float.NaN;             // fresh scene.
            sailLogged = false; sailRaw = float.NaN;

            if (tried)
            {
                return;
            }
            tried = true;

            MethodInfo evm, ufpm, uam;
            string ver;
            string fail = Find(out evm, out ufpm, out uam, out ver);
            if (fail != "")
            {
                Log(fail + ": nothing patched");
                return;
            }
            try
            {
                Patch(evm, ufpm, uam);
                patched = true;
                Log("AFBW " + ver + ": throttle patched (the lever is the pilot's throttle every tick; "
                    + "AFBW adds nothing to the vessel's)");
            }
            catch (Exception e)
            {
                Log("AFBW " + ver + ": not patched (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        // Locates FM and the three methods to patch; the outs are set even on failure.
        static string Find(out MethodInfo ev, out MethodInfo ufp, out MethodInfo ua, out string ver)
        {
            ev = ufp = ua = null;
            ver = "?";
            Type fm = null;
            foreach (AssemblyLoader.LoadedAssembly asm in AssemblyLoader.loadedAssemblies)
            {
                // An assembly whose GetType throws is treated as not holding the type, and the
                // search goes on.
                try { fm = asm.assembly.GetType(FM, false); }
                catch (Exception) { fm = null; }
                if (fm != null)
                {
                    ver = asm.assembly.GetName().Version.ToString();
                    break;
                }
            }
            if (fm == null) return "AFBW not found";

            foreach (MethodInfo m in fm.GetMethods(BindingFlags.Public | BindingFlags.Instance
                                                  | BindingFlags.NonPublic))
            {
                ParameterInfo[] p = m.GetParameters();
                // Matching is by name and parameter shape only. If several overloads fit, the last
                // one enumerated wins.
                if (m.Name == "EvaluateContinuousAction" && p.Length == 4 && p[1].ParameterType.IsEnum
                    && p[2].ParameterType == typeof(float) && p[3].ParameterType == typeof(FlightCtrlState))
                    ev = m;
                else if (m.Name == "UpdateFlightProperties" && p.Length == 1
                         && p[0].ParameterType == typeof(FlightCtrlState))
                    ufp = m;
                else if (m.Name == "UpdateAxes" && p.Length == 2 && p[1].ParameterType == typeof(FlightCtrlState))
                    ua = m;
            }
            string s = "AFBW " + ver + ": ";
            if (ev == null) return s + "EvaluateContinuousAction(config, action, float, FlightCtrlState) missing";
            if (ufp == null) return s + "UpdateFlightProperties(FlightCtrlState) missing";
            if (ua == null) return s + "UpdateAxes(config, FlightCtrlState) missing";

            FieldInfo f = fm.GetField("last_m_throttle", BindingFlags.Public | BindingFlags.Instance
                                                        | BindingFlags.NonPublic);
            // UaPrefix binds this field by name as a float, so it must exist before any patch is
            // applied.
            if (f == null || f.FieldType != typeof(float)) return s + "the float last_m_throttle missing";

            Type ca = ev.GetParameters()[1].ParameterType;
            // EvalPrefix compares the action's raw integer with THROTTLE, so the enum value must
            // still be 16.
            if (!Enum.IsDefined(ca, "Throttle") || Convert.ToInt32(Enum.Parse(ca, "Throttle")) != THROTTLE)
                return s + "ContinuousAction.Throttle is not " + THROTTLE;
            return "";
        }

        static void Patch(MethodInfo ev, MethodInfo ufp, MethodInfo ua)
        {
            const BindingFlags BF = BindingFlags.NonPublic | BindingFlags.Static;
            HarmonyLib.Harmony h = new HarmonyLib.Harmony("brateno.afbwthrottle");
            h.Patch(ev, prefix: new HarmonyLib.HarmonyMethod(typeof(AfbwThrottle).GetMethod("EvalPrefix", BF)));
            h.Patch(ufp, prefix: new HarmonyLib.HarmonyMethod(typeof(AfbwThrottle).GetMethod("UfpPrefix", BF)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(AfbwThrottle).GetMethod("UfpPostfix", BF)));
            h.Patch(ua, prefix: new HarmonyLib.HarmonyMethod(typeof(AfbwThrottle).GetMethod("UaPrefix", BF)));
        }

        // The lever reads 0 until the axis moves off its first reading or off the no-data
        // value; after that every reading is passed through for the rest of the scene.
        static float LeverRead(float v)
        {
            v = Mathf.Clamp01(v);
            if (leverReal)
            {
                return v;
            }
            if (float.IsNaN(leverFirst))
            {
                leverFirst = v;
            }
            // For example, with a first reading of 0.5, readings within 0.48..0.52 that stay
            // within 0.0005 of it read 0, and 0.501 makes the lever real. A first reading of 0.8
            // is off the no-data value and is real at once.
            if (Mathf.Abs(v - NODATA) > NODATA_TOL || Mathf.Abs(v - leverFirst) > MOVE_EPS)
            {
                leverReal = true;
                return v;
            }
            return 0f;
        }

        // A prefix returning false replaces the whole method. Only the Throttle case is
        // rewritten; every other action runs the mod's own method.
        static bool EvalPrefix(object[] __args)
        {
            try
            {
                if (Convert.ToInt32(__args[1]) != THROTTLE)
                {
                    return true;
                }
                bool was = leverReal;
                // The lever goes to the pilot's throttle, not to the FlightCtrlState passed to the
                // mod.
                FlightInputHandler.state.mainThrottle = LeverRead((float)__args[2]);
                if (leverReal && !was)
                {
                    Log("the Throttle axis reports a real position (" + FlightInputHandler.state.mainThrottle.ToString("F3")
                        + "): the lever is read from here");
                }
                // The time is stamped even while the lever still reads 0, so LeverLive means the
                // axis is being polled.
                leverT = Time.fixedTime;
                return false;
            }
            catch (Exception)
            {
                return true;        // unknown shape: the mod's own path, untouched
            }
        }

        // One log line at first, at most one more per visible move and second.
        static void SailLever(float raw)
        {
            double now = Time.realtimeSinceStartup;
            bool once = !sailLogged;
            bool moved = !once && Mathf.Abs(raw - sailRaw) > 0.05f && now - sailLineT >= 1.0;
            if (!once && !moved)
            {
                return;
            }
            sailLogged = true;
            sailRaw = raw;
            sailLineT = now;
            Log(string.Format(
                "SAIL ticket: the Throttle lever reads {0:F3}{1}: ignored, LEVERLIVE FALSE, kOS's PILOTMAINTHROTTLE is the pilot's throttle ({2:F3})",
                raw, once ? "" : " (it moved)", FlightInputHandler.state.mainThrottle));
        }

        // UpdateFlightProperties leaves mainThrottle as it found it.
        static void UfpPrefix(FlightCtrlState __0, out float __state)
        {
            // __state carries the value from the prefix to the postfix. A null state stores 0, and
            // the postfix then does nothing.
            __state = __0 != null ? __0.mainThrottle : 0f;
        }

        static void UfpPostfix(FlightCtrlState __0, float __state)
        {
            if (__0 != null)
            {
                __0.mainThrottle = __state;
            }
        }

        static void UaPrefix(ref float ___last_m_throttle)
        {
            // NaN compares unequal to every float, so no throttle reading ever matches the cleared
            // field.
            ___last_m_throttle = float.NaN;
        }

        static bool KosThrottleLock(Vessel ves)
        {
            try
            {
                kOS.Module.kOSVesselModule m = kOS.Module.kOSVesselModule.GetInstance(ves);
                // Any failure here reads as no lock, which turns the guard off.
                return m != null && m.GetFlightControlParameter("throttle").Enabled;
            }
            catch (Exception)
            {
                return false;
            }
        }

        float kosThr;               // kOS's throttle after the autopilot pass
        bool havePost;              // this tick's Post has run for the current vessel

        // An edit opens at the first tick the final differs from kOS's value while kOS holds
        // the throttle lock; kOS's value is restored for every tick of the episode.
        bool inEp;
        bool epLogged;
        double epT0;                // latched only while an episode is open
        int epN;

        void Post(FlightCtrlState s)
        {
            kosThr = s.mainThrottle;
            havePost = true;
        }

        void Fin(FlightCtrlState s)
        {
            // Each Post serves exactly one Fin. A Fin with no Post this tick changes nothing.
            if (!havePost)
            {
                return;
            }
            havePost = false;
            double ut = Planetarium.GetUniversalTime();
            // Differences up to GUARD_EPS are ignored, so a final of 0.70005 against kOS's 0.7000
            // is not an edit.
            bool edit = Mathf.Abs(s.mainThrottle - kosThr) > GUARD_EPS && KosThrottleLock(ves);
            if (edit)
            {
                if (!inEp)
                {
                    inEp = true;
                    epT0 = ut;
                    epN = 0;
                    // At most one opening line is logged per second of UT. If UT has moved
                    // backwards, logging resumes at once.
                    epLogged = ut - lineT >= 1.0 || ut < lineT;
                    if (epLogged)
                    {
                        lineT = ut;
                        Log(string.Format(
                            "guard: final {0:F3} vs kOS {1:F3} at MET {2:F2}, kept kOS's; fly-by-wire {3}",
                            s.mainThrottle, kosThr, ves.missionTime, Hooks(ves.OnFlyByWire)));
                    }
                }
                epN++;
                s.mainThrottle = kosThr;       // kOS's value, for every tick of the episode
            }
            else if (inEp)
            {
                inEp = false;
                if (epLogged)
                {
                    Log(string.Format("guard: episode over at MET {0:F2} ({1:F2} s, {2} ticks)",
                        ves.missionTime, ut - epT0, epN));
                }
            }
            // These run on every tick that had a Post, edit or not, and they see the throttle
            // after any restore.
            OmsHold.Apply(s, ves);
            BratenoAddon.AscMecoTick(ves, s);  // after the OMS hold, in this fixed order
        }

        static string Hooks(Delegate d)
        {
            if (d == null)
            {
                return "none";
            }
            var names = new List<string>();
            foreach (Delegate p in d.GetInvocationList())
            {
                names.Add((p.Method.DeclaringType != null ? p.Method.DeclaringType.Name + "." : "")
                          + p.Method.Name);
            }
            return string.Join(", ", names.ToArray());
        }

        void FixedUpdate()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // On a vessel switch the old hooks are removed, and any pending Post and open episode
            // are dropped without an end line.
            if (v != ves)
            {
                Unhook();
                ves = v;
                havePost = false;
                inEp = false;
            }
            if (ves == null)
            {
                return;
            }
            // Removing a delegate that is not attached does nothing, so this holds on the first
            // tick too.
            Unhook();                       // hooked once per tick only
            ves.OnPostAutopilotUpdate += Post;
            ves.OnFlyByWire += Fin;
        }

        void Unhook()
        {
            if (ves == null)
            {
                return;
            }
            ves.OnPostAutopilotUpdate -= Post;
            ves.OnFlyByWire -= Fin;
        }

        void OnDestroy()
        {
            Unhook();
        }
    }
}
