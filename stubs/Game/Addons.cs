// Stand-in for the game's start-up side: the KSPAddon attribute, the loaded assembly list,
// the scenes and the universal clock. The game itself is not rebuilt; the host fills these.
using System;
using System.Collections.Generic;
using System.Reflection;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = 0, EveryScene = -2, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, TrackingStation = 8, Flight = 7, PSystemSpawn = 10 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name, path, dllName;
        public LoadedAssembly(Assembly a) { assembly = a; name = a.GetName().Name; dllName = name + ".dll"; path = a.Location; }
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    /// <summary>The first type of that full name in any loaded assembly, or null.</summary>
    public static Type Find(string fullName)
    {
        foreach (var la in loadedAssemblies)
        {
            var t = la.assembly.GetType(fullName, false);
            if (t != null) return t;
        }
        return null;
    }
    public static Type FindByName(string name)
    {
        var t = Find(name);
        if (t != null) return t;
        foreach (var la in loadedAssemblies)
        {
            Type[] ts;
            try { ts = la.assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types; }
            foreach (var x in ts) if (x != null && x.Name == name) return x;
        }
        return null;
    }
}

public enum GameScenes { LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8, PSYSTEM = 10 }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
}

public class Planetarium
{
    /// <summary>The game's universal time, s; the host advances it each physics frame.</summary>
    public static double UT;
    public static double GetUniversalTime() { return UT; }
    public static Planetarium fetch = new Planetarium();
    /// <summary>The time warp's rate (1 off rails) and the inertial frame's reference direction.</summary>
    public static double TimeScale = 1;
    public static Vector3d right = new Vector3d(1, 0, 0);
    public CelestialBody Sun, Home;
    public double fixedDeltaTime { get { return UnityEngine.Time.fixedDeltaTime; } }
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
}
