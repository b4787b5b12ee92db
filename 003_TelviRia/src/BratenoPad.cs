using kOS.Safe.Encapsulation;
using kOS.Suffixed;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using HarmonyLib;

namespace TelviRia
{
    // ======================================================================
    // Stage pad and boost: the frame around a ship leaving its launch clamps.
    //   While the active vessel is in PRELAUNCH, the parts in the subtrees
    // of its launch clamps are recorded. Once it has left PRELAUNCH, the
    // loaded vessel holding any of those parts is the platform.
    //   This patch changes Krakensbane.SafeToEngage alone, and only while
    // that platform is loaded and packed: the stock check is run with the
    // platform left out of the other loaded vessels. In every other state
    // the stock method runs untouched.
    // ======================================================================
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class PadFrame : MonoBehaviour
    {
        // parts found in the subtree of every launch clamp on the vessel
        static readonly HashSet<uint> padParts = new HashSet<uint>();
        /// <summary>
        /// tried is never reset, so the patch is attempted once per session. The other flags make
        /// each log line appear once per flight scene.
        /// </summary>
        static bool tried, saidPacked, saidFree;
        static Vessel stack, pad;
        static void Log(string s) { Debug.Log("[BratenoPadFrame] " + s); }

        void Start()
        {
            // the state is reset each flight scene; the patch is applied
            // once per session.
            padParts.Clear(); pad = null; stack = null;
            saidPacked = saidFree = false;
            if (tried) return;
            tried = true;
            // If patching fails, the stock method stays in place and only the log says so.
            try { Patch(); Log("Krakensbane.SafeToEngage patched: a packed launch platform does not hold the frame"); }
            catch (Exception e) { Log("not patched (stock frame hold): " + e.GetType().Name + ": " + e.Message); }
        }

        static void Patch()
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.Instance;
            var orig = typeof(Krakensbane).GetMethod("SafeToEngage", any);
            var pre = typeof(PadFrame).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
            if (orig == null || pre == null) throw new Exception("SafeToEngage or the prefix not found");
            new Harmony("brateno.padframe").Patch(orig, prefix: new HarmonyMethod(pre));
        }

        // the clamp and every part attached below it
        static void Subtree(Part p, HashSet<uint> into)
        {
            // The set records a part once, however many subtrees reach it.
            into.Add(p.persistentId);
            foreach (var c in p.children) Subtree(c, into);
        }

        // whether any part of the vessel was recorded in a clamp's subtree;
        // cheap enough to run each fixed step.
        static bool HasPadPart(Vessel ves)
        {
            foreach (var part in ves.parts)
                if (padParts.Contains(part.persistentId)) return true;
            return false;
        }

        void FixedUpdate()
        {
            var av = FlightGlobals.ActiveVessel;
            if (av == null) return;
            // Recorded once per vessel that becomes active in PRELAUNCH; a new such vessel clears
            // the old set.
            if (av.situation == Vessel.Situations.PRELAUNCH && av != stack)
            {
                stack = av;
                padParts.Clear();
                foreach (var p in av.parts)
                    foreach (var m in p.Modules)
                        if (m is LaunchClamp) { Subtree(p, padParts); break; }
                if (padParts.Count > 0)
                    Log(string.Format("{0}: {1} parts in its launch clamps' subtrees",
                        av.vesselName, padParts.Count));
            }

            // once the ship has left PRELAUNCH, the other loaded vessel that
            // holds recorded clamp parts is the platform.
            if (pad == null && padParts.Count > 0 && av == stack && av.situation != Vessel.Situations.PRELAUNCH)
                foreach (var v in FlightGlobals.VesselsLoaded)
                    if (v != av && HasPadPart(v)) { pad = v;
                        Log(string.Format("platform: {0} ({1} parts) at MET {2:F2}",
                            v.vesselName, v.parts.Count, av.missionTime)); break; }
        }

        static bool Prefix(Krakensbane __instance, ref bool __result,
            ref bool safeForFloatingOrigin, ref int ___loadedVesselsCount)
        {
            // Any exception falls back to the stock method.
            try {
                var av = FlightGlobals.ActiveVessel;
                // Every other case runs the stock method unchanged: no platform found, another
                // active vessel, or the platform unloaded or unpacked.
                if (pad == null || av == null || av != stack || !pad.loaded || !pad.packed)
                    return true;

                // the stock check, except that the platform is not counted
                // among the other loaded vessels. Any other loaded vessel
                // still holds the frame: as stock.
                var loaded = FlightGlobals.VesselsLoaded;
                // The stock method will not run, so its out value and the count are set before
                // every early return.
                safeForFloatingOrigin = false;
                // The count still includes the platform, so the shared altThreshold, not
                // altThresholdAlone, applies below while the platform is loaded.
                ___loadedVesselsCount = loaded.Count;
                // A dead active vessel never frees the frame.
                if (av.state == Vessel.State.DEAD) { __result = false; return false; }
                safeForFloatingOrigin = true;
                // Any other loaded vessel that is landed, splashed or below altThreshold holds the
                // frame, as stock.
                for (int i = ___loadedVesselsCount; i-- > 0;)
                {
                    var v = loaded[i];
                    if (v != av && v != pad && (v.LandedOrSplashed || v.radarAltitude < __instance.altThreshold))
                        { safeForFloatingOrigin = false; __result = false; return false; }
                }

                if (!saidPacked) { saidPacked = true; Log(string.Format(
                    "platform packed and left out at MET {0:F2}: radar alt {1:F0} m, {2:F1} m/s, q {3:F2} kPa, {4:F0} m away",
                    av.missionTime, av.radarAltitude, av.srfSpeed, av.dynamicPressurekPa,
                    (pad.GetWorldPos3D() - av.GetWorldPos3D()).magnitude)); }

                if (av.LandedOrSplashed) { __result = false; return false; }
                double ofs = av.radarAltitude - __instance.extraAltOffsetForVel;
                // The frame stays held if one fixed step of descent would cover the height above
                // the offset. Falling at 50 m/s with a 0.02 s step, it holds while ofs is under 1
                // m.
                if (Vector3d.Dot(av.velocityD, -av.upAxis) * Time.fixedDeltaTime > ofs) { __result = false; return false; }
                // Free only once the height above the offset reaches the threshold.
                __result = !(ofs < (___loadedVesselsCount > 1 ? __instance.altThreshold : __instance.altThresholdAlone));
                if (__result && !saidFree) { saidFree = true; Log(string.Format(
                    "frame free with the platform loaded at MET {0:F2}: radar alt {1:F0} m, {2:F1} m/s, q {3:F2} kPa (Krakensbane MaxV {4:F0} m/s)",
                    av.missionTime, av.radarAltitude, av.srfSpeed, av.dynamicPressurekPa, __instance.MaxV)); }
                return false;
            }
            catch (Exception) { return true; }   // any surprise: stock behaviour
        }
    }

    // ======================================================================
    // Translation at an interface
    //   kOS structures in and out; everything between is plain .NET. A
    // Lexicon maps to a KLex, a list to a List, a vector to a Vec3.
    // A non-finite value is an error, never a NaN handed on.
    // ======================================================================
    public static class PadKos
    {
        /// <summary>
        /// at is the path used in error messages: a root x gives x.key and x[2].
        /// </summary>
        public static object From(Structure s, string at)
        {
            var lx = s as Lexicon;
            if (lx != null)
            {
                var o = new KLex();
                foreach (var k in lx.Keys) o[k.ToString()] = From(lx[k], at + "." + k);
                return o;
            }
            var lv = s as ListValue;
            if (lv != null)
            {
                var o = new List<object>();
                int i = 0;
                foreach (var x in lv) { o.Add(From(x, at + "[" + i + "]")); i++; }
                return o;
            }
            var v = s as Vector;
            if (v != null)
            {
                if (!Fin(v.X) || !Fin(v.Y) || !Fin(v.Z)) throw new ArithmeticException(at + " is not finite");
                return new Vec3(v.X, v.Y, v.Z);
            }
            // Checked before ScalarValue so that an integer stays an int.
            if (s is ScalarIntValue) return ((ScalarIntValue)s).GetIntValue();
            var sc = s as ScalarValue;
            if (sc != null) { double d = sc.GetDoubleValue(); if (!Fin(d)) throw new ArithmeticException(at + " is not finite"); return d; }
            if (s is BooleanValue) return ((BooleanValue)s).Value;
            if (s is StringValue) return s.ToString();
            // A null fails every test above and lands here.
            if (s == null) throw new InvalidCastException(at + ": a null is not passed");
            throw new InvalidCastException(at + ": a " + s.GetType().Name + " is not passed");
        }
        static bool Fin(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }

        public static Structure To(object o)
        {
            var lx = o as KLex;
            if (lx != null) { var s = new Lexicon(); foreach (var k in lx.Keys) s[new StringValue(k)] = To(lx[k]); return s; }
            var l = o as List<object>;
            if (l != null) { var s = new ListValue(); foreach (var x in l) s.Add(To(x)); return s; }
            if (o is Vec3) { var v = (Vec3)o; return new Vector(v.X, v.Y, v.Z); }
            // int and double are kept apart in both directions, so a value keeps its kOS scalar
            // kind.
            if (o is int) return new ScalarIntValue((int)o);
            if (o is double) return new ScalarDoubleValue((double)o);
            if (o is bool) return new BooleanValue((bool)o);
            if (o is string) return new StringValue((string)o);
            throw new InvalidCastException("a " + (o == null ? "null" : o.GetType().Name) + " has no kOS form");
        }
    }

    // ======================================================================
    // The work queue
    //   Threads pull one job at a time until the queue is empty, so the
    // sites need not be the same size.
    // ======================================================================
    public class WorkQ
    {
        readonly Queue<Action> q = new Queue<Action>();
        readonly object lk = new object();
        /// <summary>
        /// pending counts jobs added but not yet finished, whether queued or running.
        /// </summary>
        int pending = 0;
        public Exception Err;
        public void Add(Action a) { lock (lk) { pending++; q.Enqueue(a); Monitor.PulseAll(lk); } }
        void Worker()
        {
            Action a;
            while (true)
            {
                // Idle workers wait while any job is still running, so work added by a running job
                // is still picked up. They leave only when the queue is empty and nothing is
                // pending.
                lock (lk)
                {
                    while (q.Count == 0 && pending > 0) Monitor.Wait(lk);
                    // The leaving worker wakes the others so they leave too.
                    if (q.Count == 0) { Monitor.PulseAll(lk); break; }
                    a = q.Dequeue();
                }
                // A failing job does not stop its worker; only the first exception is kept in Err.
                try { a(); }
                catch (Exception e) { lock (lk) { if (Err == null) Err = e; } }
                // Counted down even after a failure, or the other workers would wait forever.
                lock (lk) { pending--; if (pending == 0) Monitor.PulseAll(lk); }
            }
        }
        public void Run(int n)
        {
            var ts = new List<Thread>();
            // Background threads at below-normal priority; Run blocks until all have left. If
            // nothing was added, they leave at once.
            for (int i = 0; i < n; i++) { var t = new Thread(Worker); t.IsBackground = true; t.Priority = ThreadPriority.BelowNormal; ts.Add(t); t.Start(); }
            foreach (var t in ts) t.Join();
        }
    }
}
