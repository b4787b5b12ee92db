// Stand-in for the game's scene side: the flight camera, the bodies and their terrain (PQS),
// the game's events (warp rate change, going on and off rails, which time warp fires), input locks, key bindings (the stage key on Space), pause and time warp (its fixed step and rate requests). Values held;
// the host creates the flight camera and fires what the game would.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FlightGlobals
{
    public static FlightGlobals fetch;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    /// <summary>The target the player has set, if any.</summary>
    public ITargetable VesselTarget;
    public static CelestialBody GetHomeBody() { return Planetarium.fetch.Home; }
}

public class PQS : MonoBehaviour
{
    public Material surfaceMaterial, fallbackMaterial;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    float camera00DefaultNearClipPlane = 0.3f;
    void Awake() { fetch = this; }
    void OnDestroy() { if (fetch == this) fetch = null; }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent h) { handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> h) { handlers.Add(h); }
    public void Remove(Action<T> h) { handlers.Remove(h); }
    public void Fire(T x) { foreach (var h in handlers.ToArray()) h(x); }
}

public static class GameEvents
{
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>(), onVesselGoOffRails = new EventData<Vessel>();
    public static readonly EventVoid onGamePause = new EventVoid(), onGameUnpause = new EventVoid(), onTimeWarpRateChanged = new EventVoid();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

[Flags]
public enum ControlTypes : ulong { None = 0, STAGING = 128, All = ulong.MaxValue }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes c, string id) { lockStack[id] = c; return c; }
    public static void RemoveControlLock(string id) { lockStack.Remove(id); }
    public static ControlTypes GetControlLock(string id) { ControlTypes c; return lockStack.TryGetValue(id, out c) ? c : ControlTypes.None; }
}

public class KeyBinding
{
    public class Key { public KeyCode code; }
    public readonly Key primary = new Key();
    public KeyBinding(KeyCode k) { primary.code = k; }
    public bool GetKeyDown(bool ignoreInputLock = false) { return Input.GetKeyDown(primary.code); }
}

public static class GameSettings
{
    public static KeyBinding LAUNCH_STAGES = new KeyBinding(KeyCode.Space);   // the stage key as bound in the settings
    public static float MASTER_VOLUME = 1f, UI_VOLUME = 1f, UI_SCALE = 1f;
}

public static class FlightDriver
{
    public static bool Pause;
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static Modes WarpMode = Modes.HIGH;
    public static float fixedDeltaTime { get { return Time.fixedDeltaTime; } }
    public static int CurrentRateIndex;
    public static float CurrentRate = 1f;
    /// <summary>The rate of each index: rails warp (HIGH), physics warp (LOW).</summary>
    public static float[] warpRates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 }, physicsWarpRates = { 1, 2, 3, 4 };
    /// <summary>A warp request; BRATENO's rails gate patches it (parameters bound by name). A new rate
    /// fires onTimeWarpRateChanged; past the physics limit (any rails rate) the loaded vessels go on
    /// rails (the event while their bodies are live, then packed), back at 1x they come off (unpacked, then the event).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void SetRate(int rate_index, bool instant, bool postScreenMessage = true)
    {
        float[] rates = WarpMode == Modes.HIGH ? warpRates : physicsWarpRates;
        int i = Math.Max(0, Math.Min(rate_index, rates.Length - 1));
        if (i == CurrentRateIndex) return;
        CurrentRateIndex = i;
        CurrentRate = rates[i];
        Planetarium.TimeScale = CurrentRate;
        GameEvents.onTimeWarpRateChanged.Fire();
        bool rails = WarpMode == Modes.HIGH && i > 0;
        foreach (var v in FlightGlobals.VesselsLoaded)
        {
            if (v.packed == rails) continue;
            if (rails) { GameEvents.onVesselGoOnRails.Fire(v); v.packed = true; }
            else { v.packed = false; GameEvents.onVesselGoOffRails.Fire(v); }
        }
    }
}
