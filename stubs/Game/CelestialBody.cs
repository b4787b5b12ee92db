// Stand-in for the game's celestial body: its name and atmosphere, with the pressure
// (kPa) against altitude as an exponential fall-off from sea level to the top of the atmosphere.
using System;

public class CelestialBody
{
    public string bodyName = "Kerbin";
    public bool atmosphere = true;
    public double atmosphereDepth = 70000, atmospherePressureSeaLevel = 101.325, scaleHeight = 5600;

    public double GetPressure(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0;
        return atmospherePressureSeaLevel * Math.Exp(-Math.Max(0, altitude) / scaleHeight);
    }
}
