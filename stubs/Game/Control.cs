// Stand-in for the game's flight-control side: action groups, the flight input state, the
// torque and target interfaces (a vessel is a target), reaction wheels, docking ports (the node built at start), autostrut, the launch site's
// PQS city, and the members of the engine, gimbal and RCS modules that flight code reads and sets.
// Values held as the craft or a test sets them.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64,
    Custom01 = 128, Custom02 = 256, Custom03 = 512, Custom04 = 1024, Custom05 = 2048, Custom06 = 4096,
    Custom07 = 8192, Custom08 = 16384, Custom09 = 32768, Custom10 = 65536 }

public class ActionGroupList
{
    readonly Dictionary<KSPActionGroup, bool> on = new Dictionary<KSPActionGroup, bool>();
    public bool this[KSPActionGroup g] { get { bool b; return on.TryGetValue(g, out b) && b; } set { on[g] = value; } }
    public void SetGroup(KSPActionGroup g, bool active) { on[g] = active; }
    public void ToggleGroup(KSPActionGroup g) { on[g] = !this[g]; }
}

public static class FlightInputHandler
{
    /// <summary>The pilot's control state, before the autopilots' handlers.</summary>
    public static FlightCtrlState state = new FlightCtrlState();
}

public interface ITorqueProvider
{
    void GetPotentialTorque(out Vector3 pos, out Vector3 neg);
}

public interface ITargetable
{
    Vessel GetVessel();
    Transform GetTransform();
}

public class ModuleDockingNode : PartModule, ITargetable
{
    public Transform nodeTransform;
    [KSPField] public string nodeTransformName = "dockingNode";
    public Vessel GetVessel() { return vessel; }
    public Transform GetTransform() { return nodeTransform != null ? nodeTransform : transform; }

    /// <summary>The node: a transform at the part's origin, facing out along the part's up axis.</summary>
    public override void OnStart(StartState state)
    {
        if (nodeTransform != null || part == null) return;
        var go = new GameObject(nodeTransformName);
        go.transform.parent = part.transform;
        go.transform.position = part.transform.position;
        go.transform.rotation = part.transform.rotation * Quaternion.AngleAxis(-90f, Vector3.right);
        nodeTransform = go.transform;
    }
}

/// <summary>A vessel is a target as a whole: itself, seen from its reference transform.</summary>
public partial class Vessel : ITargetable
{
    public Vessel GetVessel() { return this; }
    public Transform GetTransform() { return ReferenceTransform; }
}

public class ModuleReactionWheel : PartModule, ITorqueProvider
{
    public enum WheelState { Active, Disabled, Broken }
    public WheelState State = WheelState.Active;
    [KSPField] public float PitchTorque = 1, YawTorque = 1, RollTorque = 1;
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
    {
        pos = State == WheelState.Active ? new Vector3(PitchTorque, RollTorque, YawTorque) : Vector3.zero;
        neg = pos;
    }
}

/// <summary>A named place on a body's terrain.</summary>
public class PQSCity2 : MonoBehaviour
{
    public string objectName = "";
    public double lat, lon, alt;
}

public partial class Part
{
    public enum AutoStrutMode { Off, Root, Heaviest, Grandparent, ForceRoot, ForceHeaviest, ForceGrandparent }
    public AutoStrutMode autoStrutMode = AutoStrutMode.Off;
    /// <summary>How many times the autostrut joints were rebuilt.</summary>
    public int autoStrutRebuilds;
    public void UpdateAutoStrut() { autoStrutRebuilds++; }
    /// <summary>The part's force and torque as the game sums them (world frame).</summary>
    public Vector3d force { get { return ForceSum; } }
    public Vector3d torque { get { return TorqueSum; } }
}

public partial class Vessel
{
    public readonly ActionGroupList ActionGroups = new ActionGroupList();
    public double pqsAltitude;
}

public partial class ModuleRCS
{
    [KSPField(isPersistant = true)] public bool enablePitch = true, enableYaw = true, enableRoll = true, enableX = true, enableY = true, enableZ = true;
}

public static class MapView
{
    public static bool MapIsEnabled;
}
