using System.Collections.Generic;

namespace TelviRia
{
    /// <summary>
    /// A site with a near field. Hysteresis: on inside OnM, off past OffM.
    /// </summary>
    public sealed class NearFieldSite
    {
        public string Name;
        public string Body;
        public double Lat, Lon, OnM, OffM;
        public float End, Blend;
        public bool On;
    }

    public static class NearFieldLogic
    {
        /// <summary>
        /// This is hysteresis. With OnM 1000 and OffM 1500, a site turns on below 1000 and off past
        /// 1500. A distance of 1200, or one exactly at either bound, keeps the state.
        /// </summary>
        public static bool Step(bool on, double d, double onM, double offM)
        {
            if (!on && d < onM) return true;
            if (on && d > offM) return false;
            return on;
        }

        // Two near fields overlapping: the one reaching farthest (End + Blend) wins.
        public static void Wanted(IList<NearFieldSite> sites, string body,
                                  float origEnd, float origBlend, out float end, out float blend)
        {
            end = origEnd;
            blend = origBlend;
            // When no site on the body is on, the original values come back. The comparison is
            // strict, so on a tie the earlier site keeps the win.
            float best = -1;
            foreach (NearFieldSite s in sites)
            {
                if (!s.On || s.Body != body)
                    continue;
                float hi = s.End + s.Blend;
                if (hi > best)
                {
                    best = hi;
                    end = s.End;
                    blend = s.Blend;
                }
            }
        }
    }
}
