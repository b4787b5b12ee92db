/*
 * Zeros the flight-control throttle while a recent heartbeat says nothing is armed, and logs each
 * unbroken run of zeroed calls as one episode. Set stamps the heartbeat with the armed flag and
 * the real-time clock, and Off expires it. Inert is true only within 3 s after a Set(false). Apply
 * reads Inert on each call and keeps all episode state in static fields, so every caller shares
 * one heartbeat and one episode.
 */
using System;

namespace TelviRia
{
    public static class OmsHold
    {
        const double BEAT_S = 3.0;
        const float EPS = 0.0001f;
        const double LINE_DT = 1.0;
        static bool armed = false;
        /// <summary>
        /// Starting far in the past keeps Inert false until the first Set.
        /// </summary>
        static double beatT = -1e9;
        static double lineT = -1e9;
        // wall-clock duration logging of the interlock episode
        static bool inEp, epLogged;
        static double epT0;
        static int epN;
        public static bool Set(bool a)
        {
            armed = a;
            beatT = UnityEngine.Time.realtimeSinceStartup;
            return true;
        }
        public static bool Off()
        {
            beatT = -1e9;
            return true;
        }
        public static bool Inert
        {
            get
            {
                double d = UnityEngine.Time.realtimeSinceStartup - beatT;
                // The d >= 0 check rejects a stamp ahead of the clock; a Set(false) at 10.0 keeps
                // Inert true until 13.0.
                return d >= 0 && d <= BEAT_S && !armed;
            }
        }
        public static void Apply(FlightCtrlState s, Vessel v)
        {
            if (s == null) return;
            bool hold = Inert && s.mainThrottle > EPS;
            if (hold)
            {
                double now = UnityEngine.Time.realtimeSinceStartup;
                if (!inEp)
                {
                    inEp = true;
                    epT0 = now;
                    epN = 0;
                    // the entry gets its own line unless one went
                    // out under a second ago.
                    epLogged = now - lineT >= LINE_DT || now < lineT;
                    if (epLogged)
                    {
                        lineT = now;
                        UnityEngine.Debug.Log(String.Format(
                            "[BratenoThrottle] OMS interlock: final throttle {0:F3} zeroed (nothing ARMed) at MET {1:F2}", s.mainThrottle, v != null ? v.missionTime : 0.0));
                    }
                }
                // The counter includes the entry call, and a throttle at or below EPS leaves the
                // value untouched and ends the episode.
                epN++;
                s.mainThrottle = 0f;
            }
            else if (inEp)
            {
                inEp = false;
                // The closing line appears only for episodes whose entry was logged, so
                // rate-limited episodes stay silent at both ends.
                if (epLogged)
                    UnityEngine.Debug.Log(String.Format(
                        "[BratenoThrottle] OMS interlock: episode over ({0:F2} s, {1} ticks)", UnityEngine.Time.realtimeSinceStartup - epT0, epN));
            }
        }
    }
}
