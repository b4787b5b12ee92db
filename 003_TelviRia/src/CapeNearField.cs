/*
 * Reads near-field sites from BRATENO_NEARFIELD-style config nodes once the game database is
 * ready. It then checks, once per real-time second, how far the view camera is from each site and
 * writes _NearFieldEnd and _BlendWidth on the affected body's terrain materials. Start keeps the
 * object across scenes and starts Loop, which calls Tick until the component is retired. Tick
 * keeps calling Arm until arming succeeds or retires the component. After that, each Tick goes
 * body by body: it collects the body's materials, records their first-read values in orig, updates
 * each site's On flag and writes the values NearFieldLogic.Wanted returns.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TelviRia
{
    // Sets the _NearFieldEnd and _BlendWidth values of a body's terrain
    // materials while the camera is near a configured site, from a
    // BRATENO_NEARFIELD node, and restores the values read at load otherwise.
    //
    // Each node is:
    //   BRATENO_NEARFIELD
    //   {
    //       name = KSC
    //       body = Earth
    //       decal = KSCIsland                         | from a KK_MapDecal
    //       latitude = 28.18 longitude = -80.65       | or given directly
    //       onKm = 150                                | switch on inside
    //       offKm = 175                               | switch off outside
    //       nearFieldEnd = 60000                      | banding out to this, metres
    //       blendWidth = 20000                        | crossfade width
    //   }
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class CapeNearField : MonoBehaviour
    {
        // Node names: both are read, BRATENO_CAPE_NEARFIELD as an alias.
        static readonly string[] NodeNames = { "BRATENO_NEARFIELD", "BRATENO_CAPE_NEARFIELD" };

        /// <summary>
        /// Materials keeps only materials that have this property, so every collected material
        /// carries it.
        /// </summary>
        const string PropEnd = "_NearFieldEnd";
        /// <summary>
        /// This property is optional: it is read and written only when the material has it.
        /// </summary>
        const string PropBlend = "_BlendWidth";

        readonly List<NearFieldSite> sites = new List<NearFieldSite>();
        /// <summary>
        /// Holds the value pair read the first time each material was seen: index 0 is
        /// _NearFieldEnd, index 1 is _BlendWidth, or 0 when the material lacks it. An entry is
        /// never replaced, so values this component writes later do not become the baseline.
        /// </summary>
        readonly Dictionary<Material, float[]> orig = new Dictionary<Material, float[]>();
        /// <summary>
        /// Holds the last logged exception text, so a failure that repeats every second is logged
        /// only once until the message changes.
        /// </summary>
        string lastErr;
        /// <summary>
        /// armed is set once at least one site is usable; retired stops Loop for good.
        /// </summary>
        bool armed, retired;

        static void Log(string s) { Debug.Log("[BratenoCapeNearField] " + s); }

        /// <summary>
        /// Returns dflt when the key is missing or does not parse, and parses with the invariant
        /// culture so "28.18" reads the same under any locale. Arm passes NaN as the default to
        /// detect missing coordinates.
        /// </summary>
        static double Num(ConfigNode n, string key, double dflt)
        {
            double v;
            return n.HasValue(key)
                && double.TryParse(n.GetValue(key), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)
                ? v : dflt;
        }

        /// <summary>
        /// Converts metres to kilometres with one decimal, e.g. 150000 gives "150.0".
        /// </summary>
        static string Km(double m) { return (m / 1000).ToString("F1", CultureInfo.InvariantCulture); }

        void Start()
        {
            // Keeps the object alive through scene loads, so the coroutine keeps running.
            DontDestroyOnLoad(gameObject);
            StartCoroutine(Loop());
        }

        void Arm()
        {
            var nodes = new List<ConfigNode>();
            foreach (string nm in NodeNames)
            {
                ConfigNode[] found = GameDatabase.Instance.GetConfigNodes(nm);
                if (found != null) nodes.AddRange(found);
            }
            // With no node at all the component retires, and Loop ends after this tick.
            if (nodes.Count == 0)
            {
                Log("no " + string.Join(" / ", NodeNames) + " node in GameData: off");
                retired = true;
                return;
            }
            foreach (ConfigNode node in nodes)
            {
                var site = new NearFieldSite();
                site.Body = node.HasValue("body") ? node.GetValue("body") : "Earth";
                site.Lat = Num(node, "latitude", double.NaN);
                site.Lon = Num(node, "longitude", double.NaN);

                string decal = node.HasValue("decal") ? node.GetValue("decal") : null;
                // Falls back to the decal name, then to "site" plus the number of sites already
                // accepted, e.g. "site0" for the first one.
                site.Name = node.HasValue("name") ? node.GetValue("name") : decal ?? "site" + sites.Count;
                // The first KK_MapDecal whose Name matches supplies the centre; each of its
                // coordinates falls back to the value given directly when it is absent.
                if (decal != null)
                    foreach (ConfigNode d in GameDatabase.Instance.GetConfigNodes("KK_MapDecal"))
                        if (d.GetValue("Name") == decal)
                        {
                            site.Lat = Num(d, "Latitude", site.Lat);
                            site.Lon = Num(d, "Longitude", site.Lon);
                            Log(site.Name + ": centre from the KK_MapDecal " + decal);
                            break;
                        }
                // A site still lacking either coordinate has no centre and is left out.
                if (double.IsNaN(site.Lat) || double.IsNaN(site.Lon))
                {
                    Log(site.Name + ": no centre (no KK_MapDecal '" + decal
                        + "', no latitude / longitude): skipped");
                    continue;
                }
                site.OnM = Num(node, "onKm", 150) * 1000;
                // OffM is raised to at least OnM, e.g. onKm 150 with offKm 100 gives OffM 150000.
                site.OffM = Math.Max(Num(node, "offKm", 175) * 1000, site.OnM);
                site.End = (float)Num(node, "nearFieldEnd", 60000);
                site.Blend = (float)Num(node, "blendWidth", 20000);
                sites.Add(site);
                Log("armed " + site.Name + ": " + site.Body + " centre "
                    + site.Lat.ToString("F4", CultureInfo.InvariantCulture) + " "
                    + site.Lon.ToString("F4", CultureInfo.InvariantCulture)
                    + ", on within " + Km(site.OnM) + " km, off beyond " + Km(site.OffM)
                    + " km, _NearFieldEnd " + site.End + " _BlendWidth " + site.Blend);
            }
            // When every node was skipped, there is nothing to drive, so the component retires.
            if (sites.Count == 0)
            {
                Log("no usable site: off");
                retired = true;
                return;
            }
            armed = true;
        }

        IEnumerator Loop()
        {
            while (!retired)
            {
                // Catching here keeps one failing tick from ending the coroutine.
                try { Tick(); }
                catch (Exception e)
                {
                    string msg = e.GetType().Name + " " + e.Message;
                    if (msg != lastErr) { lastErr = msg; Log("tick failed: " + msg); }
                }
                // Real-time waiting keeps the one-second cadence independent of game time scale
                // and pause.
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        // The camera whose distance decides the switch: the Flight camera during
        // a flight, the main camera otherwise.
        static Camera ViewCamera()
        {
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && FlightCamera.fetch != null
                && FlightCamera.fetch.mainCamera != null)
                return FlightCamera.fetch.mainCamera;
            return Camera.main;
        }

        // The body's terrain materials, public and non-public fields alike, found
        // by reflection.
        List<Material> Materials(PQS p)
        {
            var m = new List<Material>();
            // Scans the instance fields of PQS typed as Material. It keeps non-null materials that
            // have _NearFieldEnd and drops a material already listed when two fields hold the same
            // one.
            foreach (FieldInfo f in typeof(PQS).GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType != typeof(Material)) continue;
                Material mat = f.GetValue(p) as Material;
                if (mat != null && mat.HasProperty(PropEnd) && !m.Contains(mat))
                    m.Add(mat);
            }
            return m;
        }

        void Tick()
        {
            if (!armed)
            {
                // Until the database reports ready, a tick only tries to arm.
                if (GameDatabase.Instance != null && GameDatabase.Instance.IsReady())
                    Arm();
                return;
            }
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null) return;

            Camera cam = ViewCamera();
            // Outside Flight and the Space Center, no distance is measured, so every site sees an
            // infinite distance.
            bool haveCam = cam != null && (HighLogic.LoadedScene == GameScenes.FLIGHT
                || HighLogic.LoadedScene == GameScenes.SPACECENTER);

            // Several sites can share a body; this list makes each body processed once per tick.
            var seen = new List<string>();
            foreach (NearFieldSite s in sites)
            {
                if (seen.Contains(s.Body)) continue;
                seen.Add(s.Body);
                string name = s.Body;
                CelestialBody body = FlightGlobals.Bodies.Find(
                    x => x != null && x.name == name);
                // An unknown body, or one without a PQS controller, is skipped this tick and
                // retried on the next.
                if (body == null || body.pqsController == null) continue;

                List<Material> mats = Materials(body.pqsController);
                foreach (Material m in mats)
                    if (!orig.ContainsKey(m))
                    {
                        // Recording happens before the write loop below, so the stored pair is
                        // what the material held before this component first touched it.
                        orig[m] = new float[] {
                            m.GetFloat(PropEnd),
                            m.HasProperty(PropBlend) ? m.GetFloat(PropBlend) : 0 };
                        Log("read " + name + " material '" + m.name + "': " + PropEnd + " "
                            + orig[m][0] + " " + PropBlend + " " + orig[m][1]);
                    }

                // The hysteresis is per site, over every site on this body.
                foreach (NearFieldSite site in sites)
                {
                    if (site.Body != name) continue;
                    // Infinity stands for "no usable camera" and is passed to Step like any
                    // distance.
                    double distM = double.PositiveInfinity;
                    if (haveCam)
                    {
                        // Lat / lon on the body surface at altitude 0.
                        Vector3d world = body.GetWorldSurfacePosition(site.Lat, site.Lon, 0);
                        Vector3 c = cam.transform.position;
                        // World-space distance in metres from the site's surface point to the
                        // camera.
                        distM = (world - new Vector3d(c.x, c.y, c.z)).magnitude;
                    }

                    bool was = site.On;
                    // The new state comes from the previous state, the distance and the site's OnM
                    // / OffM thresholds.
                    site.On = NearFieldLogic.Step(site.On, distM, site.OnM, site.OffM);
                    if (site.On && !was)
                        Log("ON " + site.Name + ": camera " + Km(distM) + " km from the centre, "
                            + mats.Count + " material(s): " + PropEnd + " " + site.End + " "
                            + PropBlend + " " + site.Blend);
                    else if (!site.On && was)
                        Log("OFF " + site.Name + ": "
                            + (double.IsInfinity(distM) ? "no Flight / Space Center camera"
                                : "camera " + Km(distM) + " km from the centre")
                            + ", restoring the values read at load");
                }

                // Every material of the body gets the values Wanted derives from this body's sites
                // and the material's recorded originals. Each property is set only when it differs
                // from the current value.
                foreach (Material m in mats)
                {
                    float[] o = orig[m];
                    float end, width;
                    NearFieldLogic.Wanted(sites, name, o[0], o[1], out end, out width);
                    if (m.GetFloat(PropEnd) != end) m.SetFloat(PropEnd, end);
                    if (m.HasProperty(PropBlend) && m.GetFloat(PropBlend) != width)
                        m.SetFloat(PropBlend, width);
                }
            }
        }
    }
}
