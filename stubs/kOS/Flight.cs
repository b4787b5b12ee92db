// Stand-in for kOS's flight-side values that wrap the game's objects: Direction (a rotation),
// PartValue (a part of the vessel, where it is and looks) and VesselTarget (a vessel, a script's SHIP); and kOS's
// per-vessel module, whose locked throttle it writes in the vessel's autopilot pass.
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using UnityEngine;

namespace kOS.Suffixed
{
    [kOS.Safe.Utilities.KOSNomenclature("Direction")]
    public class Direction : Structure
    {
        public Quaternion Rotation;
        public Direction(Quaternion q)
        {
            Rotation = q;
            AddSuffix("VECTOR", new Suffix<Vector>(() => new Vector(Rotation * Vector3.forward)));
            AddSuffix("FOREVECTOR", new Suffix<Vector>(() => new Vector(Rotation * Vector3.forward)));
            AddSuffix("TOPVECTOR", new Suffix<Vector>(() => new Vector(Rotation * Vector3.up)));
            AddSuffix("STARVECTOR", new Suffix<Vector>(() => new Vector(Rotation * Vector3.right)));
        }
        public Vector3d Vector { get { return Rotation * Vector3d.forward; } }
        public override string ToString()
        {
            var e = Rotation.eulerAngles;
            return "R(" + e.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + e.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + e.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }
}

namespace kOS.Suffixed.Part
{
    [kOS.Safe.Utilities.KOSNomenclature("Part")]
    public class PartValue : Structure
    {
        public global::Part Part { get; private set; }
        public PartValue(global::Part p)
        {
            Part = p;
            AddSuffix("NAME", new Suffix<StringValue>(() => p.partInfo != null ? p.partInfo.name : p.name));
            AddSuffix("TITLE", new Suffix<StringValue>(() => p.partInfo != null ? p.partInfo.title : p.name));
            AddSuffix("UID", new Suffix<StringValue>(() => p.flightID.ToString()));
            // where it looks: its nose (the transform's up) forward, its top (the transform's back) up
            AddSuffix("FACING", new Suffix<Direction>(() => new Direction(p.transform.rotation * Quaternion.Euler(-90f, 0f, 0f))));
            // where it is from the vessel's centre of mass
            AddSuffix("POSITION", new Suffix<Vector>(() => new Vector((Vector3d)p.transform.position - p.vessel.CoMD)));
        }
        public override string ToString() { return "PART(" + (Part.partInfo != null ? Part.partInfo.name : Part.name) + ",uid=" + Part.flightID + ")"; }
    }
}

namespace kOS.Suffixed
{
    [kOS.Safe.Utilities.KOSNomenclature("Vessel")]
    public class VesselTarget : Structure
    {
        public global::Vessel Vessel { get; private set; }
        public VesselTarget(global::Vessel v)
        {
            Vessel = v;
            AddSuffix("NAME", new Suffix<StringValue>(() => v.vesselName));
            // the vessel's parts in its order, the root first
            AddSuffix("PARTS", new Suffix<ListValue>(() =>
            {
                var l = new ListValue();
                foreach (var p in v.parts) l.Add(new kOS.Suffixed.Part.PartValue(p));
                return l;
            }));
        }
        public override string ToString() { return "VESSEL(\"" + Vessel.vesselName + "\")"; }
    }

    [kOS.Safe.Utilities.KOSNomenclature("GeoCoordinates")]
    public class GeoCoordinates : Structure
    {
        public double Latitude, Longitude;
        public GeoCoordinates(double lat, double lng)
        {
            Latitude = lat; Longitude = lng;
            AddSuffix("LAT", new Suffix<ScalarValue>(() => Latitude));
            AddSuffix("LNG", new Suffix<ScalarValue>(() => Longitude));
        }
        public override string ToString() { return "LATLNG(" + Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"; }
    }
}

namespace kOS.Module
{
    /// <summary>kOS's per-vessel module: which of its flight controls (steering, throttle ...) a script has locked,
    /// and the value locked; the throttle goes onto the vessel's controls in its autopilot pass.</summary>
    public class kOSVesselModule : VesselModule
    {
        public class FlightControl { public bool Enabled; public double Value; }
        static readonly System.Collections.Generic.Dictionary<Vessel, kOSVesselModule> byVessel = new System.Collections.Generic.Dictionary<Vessel, kOSVesselModule>();
        readonly System.Collections.Generic.Dictionary<string, FlightControl> controls = new System.Collections.Generic.Dictionary<string, FlightControl>(System.StringComparer.OrdinalIgnoreCase);
        protected override void OnStart()
        {
            byVessel[vessel] = this;
            vessel.OnAutopilotUpdate += Autopilot;
        }
        void Autopilot(FlightCtrlState s)
        {
            var t = GetFlightControlParameter("throttle");
            if (t.Enabled) s.mainThrottle = Mathf.Clamp01((float)t.Value);
        }
        public static kOSVesselModule GetInstance(Vessel v) { kOSVesselModule m; return v != null && byVessel.TryGetValue(v, out m) ? m : null; }
        public FlightControl GetFlightControlParameter(string name)
        {
            FlightControl c;
            if (!controls.TryGetValue(name, out c)) controls[name] = c = new FlightControl();
            return c;
        }
    }
}
