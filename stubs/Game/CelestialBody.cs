// Stand-in for the game's celestial body: its name and atmosphere, with the pressure
// (kPa) against altitude as an exponential fall-off from sea level to the top of the atmosphere;
// the vessel's main body.
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public double Radius = 600000, gravParameter = 3.5316e12;
    public CelestialBody referenceBody;
    /// <summary>The body's spin, rad/s about its axis (world frame).</summary>
    public Vector3d angularVelocity;
    public Vector3d position { get { return (Vector3d)transform.position; } }
    /// <summary>Where the body is at that UT: here a body stays where it is.</summary>
    public Vector3d getPositionAtUT(double ut) { return position; }
    public PQS pqsController;
    /// <summary>A point at that latitude, longitude (degrees) and altitude, the body at the origin, north along +y.</summary>
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180, r = Radius + alt;
        return (Vector3d)transform.position + new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), r * Math.Cos(la) * Math.Sin(lo));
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
