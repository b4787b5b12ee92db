// Stand-in for the game's floating-origin keeper (Krakensbane) and the launch clamp part module.
// SafeToEngage is the method a TelviRia Harmony patch targets, so it is never inlined; the frame
// asks it each physics frame and keeps its answer.
using System.Runtime.CompilerServices;

public class Krakensbane : UnityEngine.MonoBehaviour
{
    public double altThreshold = 2500, altThresholdAlone = 1500, extraAltOffsetForVel = 0, MaxV = 750;
    private int loadedVesselsCount;
    /// <summary>The last physics frame's answers: whether the frame moves with the active vessel, and
    /// whether the floating origin may shift.</summary>
    public bool engaged, safeForFloatingOrigin;

    void FixedUpdate() { engaged = SafeToEngage(out safeForFloatingOrigin); }

    /// <summary>Whether the frame may move with the active vessel: not while another loaded vessel
    /// is landed or below altThreshold, nor while the active vessel is below the threshold.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SafeToEngage(out bool safeForFloatingOrigin)
    {
        var av = FlightGlobals.ActiveVessel;
        var loaded = FlightGlobals.VesselsLoaded;
        loadedVesselsCount = loaded.Count;
        safeForFloatingOrigin = av != null;
        if (av == null || av.LandedOrSplashed) return false;
        foreach (var v in loaded)
            if (v != av && (v.LandedOrSplashed || v.radarAltitude < altThreshold)) { safeForFloatingOrigin = false; return false; }
        return av.radarAltitude - extraAltOffsetForVel >= (loadedVesselsCount > 1 ? altThreshold : altThresholdAlone);
    }
}

public class LaunchClamp : PartModule
{
}
