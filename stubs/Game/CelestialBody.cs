// Stand-in for the game's celestial body: its name, size, gravity, spin and atmosphere, with the
// pressure (kPa) against altitude as an exponential fall-off from sea level to the top of the
// atmosphere; where it is (a circular orbit about its reference body, the world's frame moving
// with the home body) and where a latitude, longitude and altitude on it lie; the vessel's main body.
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public double Radius = 600000, gravParameter = 3.5316e12;
    public CelestialBody referenceBody;
    /// <summary>The body's spin, rad/s about its axis (world frame).</summary>
    public Vector3d angularVelocity;
    /// <summary>Stand-in's model: the orbit's radius (m) and its phase at UT 0 (rad), in the world's x-z plane.</summary>
    public double orbitRadius, orbitPhase;

    /// <summary>Where the body is now.</summary>
    public Vector3d position { get { return getPositionAtUT(Planetarium.GetUniversalTime()); } }
    /// <summary>Where the body is at that UT: the home body stays where the host put it, the others move on their orbits about it.</summary>
    public Vector3d getPositionAtUT(double ut)
    {
        var h = Planetarium.fetch.Home;
        if (h == null || h == this) return (Vector3d)transform.position;
        return h.position + FromSun(ut) - h.FromSun(ut);
    }
    Vector3d FromSun(double ut)
    {
        if (referenceBody == null || referenceBody == this) return Vector3d.zero;
        double a = orbitRadius, n = Math.Sqrt((referenceBody.gravParameter + gravParameter) / (a * a * a)), f = orbitPhase + n * ut;
        return referenceBody.FromSun(ut) + new Vector3d(a * Math.Cos(f), 0, a * Math.Sin(f));
    }

    public PQS pqsController;
    /// <summary>A point at that latitude, longitude (degrees) and altitude: north along the body's
    /// axis (its transform's up), the longitude turned east by the spin since UT 0.</summary>
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double w = angularVelocity.magnitude * Planetarium.GetUniversalTime();
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180 + w, r = Radius + alt;
        return position + transform.rotation * new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), -r * Math.Cos(la) * Math.Sin(lo));
    }

    public string bodyName = "Kerbin";
    public bool atmosphere = true;
    public double atmosphereDepth = 70000, atmospherePressureSeaLevel = 101.325, scaleHeight = 5600;

    public double GetPressure(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0;
        return atmospherePressureSeaLevel * Math.Exp(-Math.Max(0, altitude) / scaleHeight);
    }
}

public partial class Vessel
{
    /// <summary>The body the vessel flies around (set by whoever puts it in flight).</summary>
    public CelestialBody mainBody;
}
