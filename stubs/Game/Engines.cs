// Stand-in for the game's engine, gimbal and control-surface modules, the resource definition
// and the float curve (FloatCurve, linear between its keys): fields held as the craft sets them.
using System.Collections.Generic;
using UnityEngine;

public class FloatCurve
{
    readonly List<Vector2> keys = new List<Vector2>();
    public void Add(float t, float v) { keys.Add(new Vector2(t, v)); keys.Sort((a, b) => a.x.CompareTo(b.x)); }
    public float Evaluate(float t)
    {
        if (keys.Count == 0) return 0f;
        if (t <= keys[0].x) return keys[0].y;
        for (int i = 1; i < keys.Count; i++)
            if (t <= keys[i].x) return Mathf.Lerp(keys[i - 1].y, keys[i].y, (t - keys[i - 1].x) / (keys[i].x - keys[i - 1].x));
        return keys[keys.Count - 1].y;
    }
}

public class PartResourceDefinition
{
    public string name = "";
    public float density;
}

public partial class PartResource
{
    public PartResourceDefinition info;
}

public partial class ModuleRCS
{
    public FloatCurve atmosphereCurve = new FloatCurve();
}

public class ModuleEngines : PartModule
{
    [KSPField(isPersistant = true)] public bool EngineIgnited;
    [KSPField] public float maxThrust = 100f, minThrust;
    [KSPField] public bool throttleLocked;
    [KSPField(isPersistant = true)] public bool independentThrottle;
    [KSPField(isPersistant = true)] public float independentThrottlePercentage;
    /// <summary>The throttle the engine runs at (0..1) and its thrust now, kN: what the craft or a test sets.</summary>
    public float currentThrottle, finalThrust;
    public bool isOperational = true, flameout;
    public List<Transform> thrustTransforms = new List<Transform>();
    public List<float> thrustTransformMultipliers = new List<float>();
    [KSPField] public bool allowRestart = true;
    [KSPField(isPersistant = true)] public float thrustPercentage = 100f;
    [KSPEvent(guiActive = true)] public void Activate() { EngineIgnited = true; }
    [KSPEvent(guiActive = true)] public void Shutdown() { EngineIgnited = false; }
    [KSPAction("Activate Engine")] public void ActivateAction() { Activate(); }
    [KSPAction("Shutdown Engine")] public void ShutdownAction() { Shutdown(); }
    [KSPAction("Toggle Engine")] public void OnAction() { if (EngineIgnited) Shutdown(); else Activate(); }
}

public class ModuleGimbal : PartModule
{
    [KSPField(isPersistant = true)] public bool gimbalLock;
    [KSPField(isPersistant = true)] public float gimbalLimiter = 100f;
    [KSPField] public float gimbalRangeXP = 5f, gimbalRangeXN = 5f, gimbalRangeYP = 5f, gimbalRangeYN = 5f, xMult = 1f, yMult = 1f, minRollOffset;
    [KSPField] public bool flipYZ;
    [KSPField(isPersistant = true)] public bool enablePitch = true, enableYaw = true, enableRoll = true;
    public bool moduleIsEnabled = true;
    /// <summary>The nozzles' transforms and their rest rotations (local), in step.</summary>
    public List<Transform> gimbalTransforms = new List<Transform>();
    public List<Quaternion> initRots = new List<Quaternion>();
}

public class ModuleControlSurface : PartModule
{
    [KSPField(isPersistant = true)] public bool ignorePitch, ignoreYaw, ignoreRoll, deploy;
    [KSPField(isPersistant = true)] public float deployAngle;
}
