// The world the host puts the craft in: the Sun, the home body (Earth: its size, gravity, spin,
// the atmosphere of the body stand-in, its terrain with the launch site KSC and a terrain material)
// and its Moon; the vessel placed from its STATE (latitude, longitude, altitude; it sits at the
// origin, the world's x north, y up and z east there), further vessels placed from theirs beside it,
// and Principia flight plans read from the craft.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class World
    {
        public const double HomeSpin = 2 * Math.PI / 86164.0905;   // rad/s, a sidereal day

        /// <summary>The bodies, the home body's terrain, and the vessel on the home body.</summary>
        public static void Build(Vessel v)
        {
            var sun = Body("Sun", 696342000, 1.32712440018e20, null, 0, 0);
            var home = Body("Earth", 6371000, 3.986004418e14, sun, 1.495978707e11, 0);
            var moon = Body("Moon", 1737400, 4.9048695e12, home, 384400000, 1);
            sun.atmosphere = moon.atmosphere = false;
            Planetarium.fetch.Sun = sun;
            Planetarium.fetch.Home = home;
            FlightGlobals.fetch = new FlightGlobals();
            FlightGlobals.Bodies = new List<CelestialBody> { sun, home, moon };

            // the terrain: its material, and the launch site as a city on it
            var pqs = new GameObject("Earth").AddComponent<PQS>();
            pqs.transform.parent = home.transform;
            pqs.surfaceMaterial = new Material("EarthTerrain", new KeyValuePair<string, float>("_NearFieldEnd", 30000),
                new KeyValuePair<string, float>("_BlendWidth", 10000));
            home.pqsController = pqs;
            var city = new GameObject("KSC").AddComponent<PQSCity2>();
            city.transform.parent = pqs.transform;
            city.objectName = "KSC"; city.lat = 28.6083; city.lon = -80.6041;

            // turned so that at the vessel the world's x is north, y up and z east, the vessel at the origin
            double la = v.latitude * Math.PI / 180, lo = v.longitude * Math.PI / 180 + HomeSpin * Planetarium.GetUniversalTime();
            var u = new Vector3((float)(Math.Cos(la) * Math.Cos(lo)), (float)Math.Sin(la), (float)(-Math.Cos(la) * Math.Sin(lo)));
            var east = new Vector3((float)-Math.Sin(lo), 0, (float)-Math.Cos(lo));
            home.transform.rotation = Quaternion.Inverse(Quaternion.LookRotation(east, u));
            home.transform.position = v.CoMD - Vector3d.up * (home.Radius + v.altitude);
            home.angularVelocity = home.transform.rotation * new Vector3d(0, HomeSpin, 0);
            OnBody(v, home);
        }

        /// <summary>A further vessel near the active one: where its STATE's latitude, longitude and altitude
        /// lie from the active vessel's (both points on the home body now, so the body's own place drops
        /// out), its parts moved there with it; its orbital velocity as for the active one.</summary>
        public static void Place(Vessel v, Vessel active)
        {
            var home = active.mainBody;
            Vector3d d = home.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude)
                - home.GetWorldSurfacePosition(active.latitude, active.longitude, active.altitude);
            v.CoMD = active.CoMD + d;
            v.transform.position = v.CoMD;
            foreach (var p in v.parts) p.transform.position += (Vector3)d;
            OnBody(v, home);
        }

        /// <summary>The vessel's main body, and its orbital velocity: the surface velocity plus the ground's,
        /// unless the craft gives it.</summary>
        static void OnBody(Vessel v, CelestialBody home)
        {
            v.mainBody = home;
            if (v.obt_velocity == Vector3d.zero) v.obt_velocity = v.srf_velocity + Vector3d.Cross(home.angularVelocity, v.CoMD - home.position);
        }

        static CelestialBody Body(string name, double radius, double mu, CelestialBody around, double a, double phase)
        {
            var b = new GameObject(name).AddComponent<CelestialBody>();
            b.bodyName = name; b.Radius = radius; b.gravParameter = mu;
            b.referenceBody = around; b.orbitRadius = a; b.orbitPhase = phase;
            return b;
        }

        /// <summary>The craft's FLIGHTPLAN nodes into Principia's plans for the vessel, each BURN with its
        /// ignition UT, duration, delta-v, and position and velocity at ignition in the main body's
        /// non-rotating frame.</summary>
        public static void FlightPlans(Vessel v, ConfigNode craft)
        {
            string id = v.id.ToString();
            foreach (var fp in craft.GetNodes("FLIGHTPLAN"))
            {
                int p = Principia.FlightPlans.Add(id);
                foreach (var b in fp.GetNodes("BURN"))
                {
                    Principia.FlightPlans.AddBurn(id, p, Num(b, "initial_time"), Num(b, "duration"), Vec(b, "delta_v"), v.mainBody, Vec(b, "position"), Vec(b, "velocity"));
                }
            }
        }

        static double Num(ConfigNode n, string k) { return double.Parse(n.GetValue(k) ?? "0", CultureInfo.InvariantCulture); }
        static Vector3d Vec(ConfigNode n, string k)
        {
            var c = (n.GetValue(k) ?? "0,0,0").Split(',').Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new Vector3d(c[0], c[1], c[2]);
        }
    }
}
