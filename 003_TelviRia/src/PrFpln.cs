using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace TelviRia
{
    // Principia's flight plans for one vessel, read through the plugin handle with the calls
    // of Principia.FlightPlans (found by name in the adapter's assembly). Principia gives a
    // burn's position from the Sun; velocity and delta-v come in the plotting frame.
    public static class PrFpln
    {
        // Changes whenever a plan, the selection or a burn changes: read before and after a
        // ReadAll, it tells a read that raced a change.
        public static string Signature(IntPtr pl, string vesselId)
        {
            int n = (int)Call("Count", pl, vesselId);
            var s = new System.Text.StringBuilder();
            s.Append(n).Append('/').Append((int)Call("Selected", pl, vesselId));
            for (int p = 0; p < n; p++)
            {
                int nb = (int)Call("BurnCount", pl, vesselId, p);
                s.Append('|').Append(nb);
                for (int i = 0; i < nb; i++)
                {
                    object b = Call("GetBurn", pl, vesselId, p, i);
                    Vector3d dv = (Vector3d)Pr.Get(b, "delta_v");
                    s.Append(':').Append(G(Pr.Get(b, "initial_time"))).Append(',').Append(G(Pr.Get(b, "duration")))
                     .Append(',').Append(G(dv.x)).Append(',').Append(G(dv.y)).Append(',').Append(G(dv.z));
                }
            }
            return s.ToString();
        }

        // Up to max plans, each its burns in order; n is how many plans there are, sel the
        // selected one (-1 for none). Positions come back relative to the body.
        public static List<List<PrBurn>> ReadAll(IntPtr pl, string vesselId, Vector3d sun, Vector3d body,
                                                 int max, out int n, out int sel)
        {
            n = (int)Call("Count", pl, vesselId);
            sel = (int)Call("Selected", pl, vesselId);
            var all = new List<List<PrBurn>>();
            for (int p = 0; p < n && p < max; p++)
            {
                var bs = new List<PrBurn>();
                int nb = (int)Call("BurnCount", pl, vesselId, p);
                for (int i = 0; i < nb; i++)
                {
                    object b = Call("GetBurn", pl, vesselId, p, i);
                    var x = new PrBurn();
                    x.Plan = p; x.Index = i;
                    x.Ig = (double)Pr.Get(b, "initial_time");
                    x.Tb = (double)Pr.Get(b, "duration");
                    x.Tc = x.Ig + x.Tb;
                    x.R = (Vector3d)Pr.Get(b, "position") + sun - body;
                    x.V = (Vector3d)Pr.Get(b, "velocity");
                    x.Dv = (Vector3d)Pr.Get(b, "delta_v");
                    bs.Add(x);
                }
                all.Add(bs);
            }
            return all;
        }

        static object Call(string name, params object[] a)
        {
            object ad = Pr.Adapter();
            if (ad == null) throw new InvalidOperationException("Principia's adapter is not running");
            Type t = ad.GetType().Assembly.GetType("Principia.FlightPlans", true);
            MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            if (m == null) throw new MissingMethodException(t.Name, name);
            return m.Invoke(null, a);
        }

        static string G(object d) { return ((double)d).ToString("R", CultureInfo.InvariantCulture); }
    }
}
