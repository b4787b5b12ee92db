// Stand-in for the Principia mod's flight plans, held in memory per vessel (by its id), and the
// calls that read them through the plugin handle the adapter holds. A burn's position is kept in
// its main body's non-rotating frame, with the body, and read back as an offset from the Sun's
// place now; its velocity and delta-v are in the plotting frame. Tests and the host set plans
// with Add, AddBurn, Select and Clear.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Principia
{
    public class Burn
    {
        public double initial_time, duration;
        public Vector3d delta_v, velocity;
        internal CelestialBody body;
        internal Vector3d r;
        public Vector3d position { get { return r + body.position - Planetarium.fetch.Sun.position; } }
    }

    public static class FlightPlans
    {
        class Plans
        {
            public readonly List<List<Burn>> all = new List<List<Burn>>();
            public int selected = -1;
        }
        static readonly Dictionary<string, Plans> byVessel = new Dictionary<string, Plans>();
        static readonly object plugin = new object();

        // The plugin's handle while it runs.
        internal static IntPtr Open() { return GCHandle.ToIntPtr(GCHandle.Alloc(plugin)); }
        internal static void Close(IntPtr p) { if (p != IntPtr.Zero) GCHandle.FromIntPtr(p).Free(); }

        // A new empty plan for the vessel, selected; returns its index.
        public static int Add(string vessel_guid)
        {
            Plans ps;
            if (!byVessel.TryGetValue(vessel_guid, out ps)) byVessel[vessel_guid] = ps = new Plans();
            ps.all.Add(new List<Burn>());
            return ps.selected = ps.all.Count - 1;
        }
        public static void AddBurn(string vessel_guid, int plan, double initial_time, double duration,
                                   Vector3d delta_v, CelestialBody body, Vector3d position, Vector3d velocity)
        {
            byVessel[vessel_guid].all[plan].Add(new Burn { initial_time = initial_time, duration = duration,
                delta_v = delta_v, body = body, r = position, velocity = velocity });
        }
        public static void Select(string vessel_guid, int plan) { byVessel[vessel_guid].selected = plan; }
        public static void Clear(string vessel_guid) { byVessel.Remove(vessel_guid); }

        // The reads. A handle that is not the running plugin's throws.
        public static int Count(IntPtr plugin, string vessel_guid) { Plans ps = Of(plugin, vessel_guid); return ps == null ? 0 : ps.all.Count; }
        public static int Selected(IntPtr plugin, string vessel_guid) { Plans ps = Of(plugin, vessel_guid); return ps == null ? -1 : ps.selected; }
        public static int BurnCount(IntPtr plugin, string vessel_guid, int plan) { return Of(plugin, vessel_guid).all[plan].Count; }
        public static Burn GetBurn(IntPtr plugin, string vessel_guid, int plan, int index) { return Of(plugin, vessel_guid).all[plan][index]; }

        static Plans Of(IntPtr p, string vessel_guid)
        {
            if (p == IntPtr.Zero || !ReferenceEquals(GCHandle.FromIntPtr(p).Target, plugin))
                throw new InvalidOperationException("not the running plugin");
            Plans ps;
            return byVessel.TryGetValue(vessel_guid ?? "", out ps) ? ps : null;
        }
    }
}
