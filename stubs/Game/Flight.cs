// Stand-in for the game's flight objects: Part, PartModule, Vessel, VesselModule, FlightGlobals,
// FlightCtrlState, the part library (PartLoader, AvailablePart) and KSPField. Fields hold what the
// craft file or a test sets; forces and torques the code applies are summed where they can be read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool guiActive, guiActiveEditor, isPersistant;
    public string guiName = "", guiUnits = "", guiFormat = "", category = "", groupName = "", groupDisplayName = "";
    public bool advancedTweakable;
}

public partial class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public readonly PartModuleList Modules;
    public Rigidbody rb;
    public uint flightID, persistentId, craftID;
    public Part parent;
    public List<Part> children = new List<Part>();
    public double mass = 1, resourceMass;
    public string partName { get { return partInfo != null ? partInfo.name : name; } }

    /// <summary>Every force and torque applied to this part since the host last cleared them (world frame).</summary>
    public Vector3d ForceSum, TorqueSum;

    public Part() { Modules = new PartModuleList(this); }

    public Rigidbody Rigidbody { get { return rb; } }
    public Transform partTransform { get { return transform; } }
    public void AddForce(Vector3d f) { ForceSum += f; }
    public void AddTorque(Vector3d t) { TorqueSum += t; }
    public void AddForceAtPosition(Vector3d f, Vector3d pos)
    {
        ForceSum += f;
        Vector3d com = rb != null ? (Vector3d)rb.worldCenterOfMass : (Vector3d)transform.position;
        TorqueSum += Vector3d.Cross(pos - com, f);
    }
    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T) return m as T;
        return null;
    }
    public List<T> FindModulesImplementing<T>() where T : class
    {
        var l = new List<T>();
        foreach (PartModule m in Modules) if (m is T) l.Add(m as T);
        return l;
    }
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly List<PartModule> list = new List<PartModule>();
    readonly Part part;
    public PartModuleList(Part p) { part = p; }
    public int Count { get { return list.Count; } }
    public PartModule this[int i] { get { return list[i]; } }
    public PartModule this[string className]
    {
        get
        {
            foreach (var m in list) if (m.moduleName == className || m.GetType().Name == className) return m;
            return null;
        }
    }
    public bool Contains(string className) { return this[className] != null; }
    public bool Contains<T>() where T : class { foreach (var m in list) if (m is T) return true; return false; }
    public T GetModule<T>() where T : class { foreach (var m in list) if (m is T) return m as T; return null; }
    public List<T> GetModules<T>() where T : class { var l = new List<T>(); foreach (var m in list) if (m is T) l.Add(m as T); return l; }
    public void Add(PartModule m) { list.Add(m); }
    public IEnumerator<PartModule> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}

public partial class PartModule : MonoBehaviour
{
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }
    public Part part;
    public string moduleName;
    public bool isEnabled = true;
    public Vessel vessel { get { return part == null ? null : part.vessel; } }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnStartBeforePartAttachJoint(StartState state) { }
    public virtual string GetInfo() { return ""; }
    public virtual string GetModuleDisplayName() { return moduleName; }

    /// <summary>Sets each [KSPField] named in the node from its text, then calls OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        foreach (var v in node.values)
        {
            var f = GetType().GetField(v.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null || f.GetCustomAttributes(typeof(KSPField), true).Length == 0) continue;
            object val = Parse(f.FieldType, v.value);
            if (val != null) f.SetValue(this, val);
        }
        OnLoad(node);
    }

    static object Parse(Type t, string s)
    {
        var ic = CultureInfo.InvariantCulture;
        try
        {
            if (t == typeof(string)) return s;
            if (t == typeof(float)) return float.Parse(s, ic);
            if (t == typeof(double)) return double.Parse(s, ic);
            if (t == typeof(int)) return int.Parse(s, ic);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(Vector3))
            {
                var p = s.Split(',');
                return new Vector3(float.Parse(p[0], ic), float.Parse(p[1], ic), float.Parse(p[2], ic));
            }
        }
        catch (FormatException) { Debug.LogWarning("[PartModule] bad value '" + s + "' for a " + t.Name); }
        return null;
    }
}

/// <summary>
/// Rigidbody is a plain component with no physics here. Velocity, angularVelocity and the inertia
/// fields hold only what the host sets, and mass, drag, angularDrag and isKinematic never move
/// anything. In Unity, the physics engine integrates the body each step and applies these settings.
/// </summary>
public class Rigidbody : Component
{
    public Vector3 velocity, angularVelocity, centerOfMass;
    public float mass = 1, drag, angularDrag;
    public Vector3 inertiaTensor = Vector3.one;
    public Quaternion inertiaTensorRotation = Quaternion.identity;
    public bool isKinematic;
    public Vector3 worldCenterOfMass { get { return transform.position + transform.rotation * centerOfMass; } }
    public Vector3 position { get { return transform.position; } }
    public Quaternion rotation { get { return transform.rotation; } }
    public void AddForce(Vector3 f) { AddForceAtPosition(f, worldCenterOfMass); }
    /// <summary>
    /// AddTorque and AddForceAtPosition only add to the sums of a Part on the same GameObject, and
    /// they do nothing when there is none. In Unity, they push the rigidbody itself.
    /// </summary>
    public void AddTorque(Vector3 t) { var p = gameObject.GetComponent<Part>(); if (p != null) p.AddTorque(t); }
    public void AddForceAtPosition(Vector3 f, Vector3 pos) { var p = gameObject.GetComponent<Part>(); if (p != null) p.AddForceAtPosition(f, pos); }
    /// <summary>
    /// Acceleration and VelocityChange are scaled by mass into forces, and Impulse passes as a
    /// plain force, so every mode lands in the part's running sums. For example, VelocityChange
    /// (2,0,0) on a body of mass 3 adds a force of (6,0,0). Unity applies Impulse and
    /// VelocityChange at once as a change of momentum or velocity, not as a force over the step.
    /// </summary>
    public void AddForce(Vector3 f, ForceMode m) { AddForce(m == ForceMode.Acceleration || m == ForceMode.VelocityChange ? f * mass : f); }
    public void AddForceAtPosition(Vector3 f, Vector3 pos, ForceMode m) { AddForceAtPosition(m == ForceMode.Acceleration || m == ForceMode.VelocityChange ? f * mass : f, pos); }
    public Vector3 GetPointVelocity(Vector3 p) { return velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass); }
}

public class FlightCtrlState
{
    public float pitch, roll, yaw, mainThrottle, wheelSteer, wheelThrottle;
    public float X, Y, Z;
    public float pitchTrim, rollTrim, yawTrim, wheelSteerTrim, wheelThrottleTrim;
    public bool killRot, gearUp, gearDown, headlight;
    public bool isNeutral { get { return pitch == 0 && roll == 0 && yaw == 0 && X == 0 && Y == 0 && Z == 0 && mainThrottle == 0; } }
    public void CopyFrom(FlightCtrlState s)
    {
        pitch = s.pitch; roll = s.roll; yaw = s.yaw; mainThrottle = s.mainThrottle; wheelSteer = s.wheelSteer; wheelThrottle = s.wheelThrottle;
        X = s.X; Y = s.Y; Z = s.Z; pitchTrim = s.pitchTrim; rollTrim = s.rollTrim; yawTrim = s.yawTrim; killRot = s.killRot;
    }
    public void Neutralize() { pitch = roll = yaw = X = Y = Z = wheelSteer = wheelThrottle = 0; }
}

public delegate void FlightInputCallback(FlightCtrlState st);

public partial class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public Guid id = Guid.NewGuid();
    public uint persistentId;
    public string vesselName = "";
    public Situations situation = Situations.FLYING;
    public bool loaded = true, packed, isActiveVessel = true, LandedOrSplashed, Landed, Splashed;
    public double mach, atmDensity, dynamicPressurekPa, staticPressurekPa, srfSpeed, speed, altitude, radarAltitude,
        heightFromTerrain = -1, latitude, longitude, verticalSpeed, horizontalSrfSpeed, totalMass, missionTime, externalTemperature,
        atmosphericTemperature, geeForce, terrainAltitude;
    public Vector3d srf_velocity, obt_velocity, CoMD, acceleration, angularVelocityD, upAxis = Vector3d.up;
    public Vector3 CoM, angularVelocity, angularMomentum, MOI = Vector3.one;
    public Transform ReferenceTransform { get { return rootPart != null ? rootPart.transform : transform; } }
    public readonly FlightCtrlState ctrlState = new FlightCtrlState();
    /// <summary>Called each physics frame with the vessel's control state, in the order the handlers were added.</summary>
    public FlightInputCallback OnFlyByWire = s => { };
    public FlightInputCallback OnPreAutopilotUpdate = s => { }, OnAutopilotUpdate = s => { }, OnPostAutopilotUpdate = s => { };

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        var l = new List<T>();
        foreach (var p in parts) l.AddRange(p.FindModulesImplementing<T>());
        return l;
    }
    public T FindVesselModuleImplementing<T>() where T : class { return GetComponent<T>(); }
    public string GetName() { return vesselName; }
    public double GetTotalMass() { double m = 0; foreach (var p in parts) m += p.mass + p.resourceMass; return m; }
    public enum State { INACTIVE, ACTIVE, DEAD }
    public State state = State.ACTIVE;
    public Vector3d velocityD { get { return obt_velocity; } }
    public Vector3d GetWorldPos3D() { return CoMD; }

    /// <summary>Each physics frame, MOI: the parts as point masses about their centre of mass, about the
    /// reference transform's axes (x pitch, y roll, z yaw), t m^2.</summary>
    void FixedUpdate()
    {
        double m = 0;
        Vector3d c = Vector3d.zero;
        foreach (var p in parts) { m += p.mass; c += (Vector3d)p.transform.position * p.mass; }
        if (m <= 0) return;
        c = c / m;
        Transform rt = ReferenceTransform;
        Vector3d[] ax = { (Vector3d)rt.right, (Vector3d)rt.up, (Vector3d)rt.forward };
        var moi = new double[3];
        foreach (var p in parts)
        {
            Vector3d d = (Vector3d)p.transform.position - c;
            for (int i = 0; i < 3; i++) moi[i] += p.mass * Vector3d.Cross(d, ax[i]).sqrMagnitude;
        }
        MOI = new Vector3((float)moi[0], (float)moi[1], (float)moi[2]);
    }
}

public partial class VesselModule : MonoBehaviour
{
    public Vessel vessel;
    public Vessel Vessel { get { return vessel; } }
    protected virtual void OnAwake() { }
    protected virtual void OnStart() { }
    protected virtual void OnLoad(ConfigNode node) { }
    protected virtual void OnSave(ConfigNode node) { }
    public virtual void OnLoadVessel() { }
    public virtual void OnUnloadVessel() { }
    void Awake() { OnAwake(); }
    void Start() { OnStart(); }
    /// <summary>Host side: the game's save and load calls.</summary>
    public void Load(ConfigNode n) { OnLoad(n); }
    public void Save(ConfigNode n) { OnSave(n); }
}

public partial class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded { get { return Vessels.FindAll(v => v.loaded); } }
    public static bool ready;
}

public class AvailablePart
{
    public class ModuleInfo
    {
        public string moduleName, info, moduleDisplayName;
    }
    public string name = "", title = "", author = "";
    public Part partPrefab;
    public ConfigNode partConfig;
    public List<ModuleInfo> moduleInfos = new List<ModuleInfo>();
}

public static class PartLoader
{
    public static readonly List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name)
    {
        foreach (var ap in LoadedPartsList) if (ap.name == name) return ap;
        return null;
    }
}
