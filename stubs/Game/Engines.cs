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
}

public class ModuleControlSurface : PartModule
{
    [KSPField(isPersistant = true)] public bool ignorePitch, ignoreYaw, ignoreRoll, deploy;
    [KSPField(isPersistant = true)] public float deployAngle;
}
