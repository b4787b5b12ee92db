// Stand-in for the game's engine, gimbal and control-surface modules, the resource definition
// and the float curve (FloatCurve, linear between its keys): fields held as the craft sets them.
// An ignited engine thrusts each physics frame at the vessel's throttle (or its own), its force
// on the part along its thrust transform; a gimbal holds a pivot over each of the part's thrust
// transforms (the gimbal module comes after its engine in the part's config).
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
    [KSPField] public string thrustVectorTransformName = "thrustTransform";
    /// <summary>The throttle the engine runs at (0..1) and its thrust now, kN, as its last physics frame left them.</summary>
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

    /// <summary>The nozzle: one transform at the part's origin, its forward down the part's up axis
    /// (the exhaust), so the engine pushes the part along its up axis.</summary>
    public override void OnStart(StartState state)
    {
        if (thrustTransforms.Count > 0 || part == null) return;
        var go = new GameObject(thrustVectorTransformName);
        go.transform.parent = part.transform;
        go.transform.position = part.transform.position;
        go.transform.rotation = part.transform.rotation * Quaternion.AngleAxis(90f, Vector3.right);
        thrustTransforms.Add(go.transform);
    }

    /// <summary>The throttle (its own while independent, full while locked, else the vessel's),
    /// the thrust from min to max at it, less the thrust limiter, and its force on the part at each nozzle.</summary>
    public virtual void FixedUpdate()
    {
        if (part == null || vessel == null) return;
        if (!EngineIgnited || !isOperational || flameout || !isEnabled) { currentThrottle = 0f; finalThrust = 0f; return; }
        float want = throttleLocked ? 1f : independentThrottle ? independentThrottlePercentage / 100f : vessel.ctrlState.mainThrottle;
        currentThrottle = Mathf.Clamp01(want);
        finalThrust = (minThrust + (maxThrust - minThrust) * currentThrottle) * thrustPercentage / 100f;
        for (int k = 0; k < thrustTransforms.Count; k++)
        {
            float share = k < thrustTransformMultipliers.Count ? thrustTransformMultipliers[k] : 1f / thrustTransforms.Count;
            Transform t = thrustTransforms[k];
            part.AddForceAtPosition((Vector3d)(-t.forward * finalThrust * share), (Vector3d)t.position);
        }
    }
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
    [KSPField] public string gimbalTransformName = "gimbal";

    /// <summary>A pivot over each thrust transform of the part's engines: the nozzle hangs under it,
    /// and its rest rotation (local) is kept.</summary>
    public override void OnStart(StartState state)
    {
        if (gimbalTransforms.Count > 0 || part == null) return;
        foreach (var e in part.FindModulesImplementing<ModuleEngines>())
            foreach (var t in e.thrustTransforms)
            {
                var go = new GameObject(gimbalTransformName);
                go.transform.parent = t.parent;
                go.transform.position = t.position;
                go.transform.rotation = t.rotation;
                t.parent = go.transform;
                gimbalTransforms.Add(go.transform);
                initRots.Add(go.transform.localRotation);
            }
    }
}

public class ModuleControlSurface : PartModule
{
    [KSPField(isPersistant = true)] public bool ignorePitch, ignoreYaw, ignoreRoll, deploy;
    [KSPField(isPersistant = true)] public float deployAngle;
}
