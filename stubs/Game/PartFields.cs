// Stand-in for the game's per-module UI lists (BaseField/BaseEvent/BaseAction and their lists,
// built from a module's [KSPField], [KSPEvent] and [KSPAction] members), a part's resources
// (PartResource), its effects, and a vessel module's activation: values held, nothing drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor, active = true;
    public string guiName = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName = "";
    public KSPAction() { }
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public class BaseField
{
    public readonly string name;
    public readonly FieldInfo FieldInfo;
    public bool guiActive, guiActiveEditor;
    public UI_Control uiControlFlight;      // the field's own copy of its [UI_...] control
    public BaseField(FieldInfo f, KSPField a) { name = f.Name; FieldInfo = f; guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; uiControlFlight = (UI_Control)Attribute.GetCustomAttribute(f, typeof(UI_Control)); }
}

public class BaseEvent
{
    public readonly string name;
    public bool active = true, guiActive;
    public BaseEvent(string n) { name = n; }
}

public class BaseAction
{
    public readonly string name;
    public bool active = true;
    public BaseAction(string n) { name = n; }
}

public class BaseFieldList
{
    readonly List<BaseField> list = new List<BaseField>();
    readonly object host;
    public BaseFieldList(object host)
    {
        this.host = host;
        foreach (var f in host.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var a = (KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField));
            if (a != null) list.Add(new BaseField(f, a));
        }
    }
    public BaseField this[string n] { get { return list.Find(f => f.name == n); } }
    public int Count { get { return list.Count; } }
    /// <summary>The value of the module's field of that name, or null when it has none.</summary>
    public object GetValue(string n) { var f = this[n]; return f == null ? null : f.FieldInfo.GetValue(host); }
}

public class BaseEventList
{
    readonly List<BaseEvent> list = new List<BaseEvent>();
    public BaseEventList(object host)
    {
        foreach (var m in host.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (Attribute.IsDefined(m, typeof(KSPEvent))) list.Add(new BaseEvent(m.Name));
    }
    public BaseEvent this[string n] { get { return list.Find(e => e.name == n); } }
}

public class BaseActionList
{
    readonly List<BaseAction> list = new List<BaseAction>();
    public BaseActionList(object host)
    {
        foreach (var m in host.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (Attribute.IsDefined(m, typeof(KSPAction))) list.Add(new BaseAction(m.Name));
    }
    public BaseAction this[string n] { get { return list.Find(a => a.name == n); } }
}

public partial class PartModule
{
    BaseFieldList fields; BaseEventList events; BaseActionList actions;
    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }
    public BaseEventList Events { get { return events ?? (events = new BaseEventList(this)); } }
    public BaseActionList Actions { get { return actions ?? (actions = new BaseActionList(this)); } }
}

public partial class PartResource
{
    public string resourceName = "";
    public double amount, maxAmount;
    public bool flowState = true;
    public Part part;
}

public class PartResourceList : IEnumerable<PartResource>
{
    readonly List<PartResource> list = new List<PartResource>();
    public PartResource this[string n] { get { return list.Find(r => r.resourceName == n); } }
    public PartResource this[int i] { get { return list[i]; } }
    public int Count { get { return list.Count; } }
    public bool Contains(string n) { return this[n] != null; }
    public void Add(PartResource r) { list.Add(r); }
    public IEnumerator<PartResource> GetEnumerator() { return list.GetEnumerator(); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}

public partial class Part
{
    public readonly PartResourceList Resources = new PartResourceList();
    /// <summary>Each named effect's last power, by effect name and transform index.</summary>
    public readonly Dictionary<string, float> EffectPower = new Dictionary<string, float>();
    public void Effect(string effectName, float effectPower, int transformIndex = -1)
    {
        // Only records the power, keyed by the effect name with "#" and the index appended when
        // the index is not negative (for example "running" with index 2 becomes "running#2");
        // nothing plays, whereas the game drives the part's effects of that name.
        EffectPower[effectName + (transformIndex < 0 ? "" : "#" + transformIndex)] = effectPower;
    }
}

public partial class VesselModule
{
    public enum Activation { Never = 0, FlightScene = 1, LoadedVessels = 2, UnloadedVessels = 4, AllScenes = 7, LoadedOrUnloaded = 6 }
    public virtual Activation GetActivation() { return Activation.LoadedVessels; }
}

public partial class Vessel
{
    /// <summary>The centre of mass the game keeps for the vessel this frame.</summary>
    public Vector3 CurrentCoM { get { return CoM; } }
    /// <summary>
    /// Always the root part in this stub, whereas the game returns the part the vessel is currently
    /// controlled from.
    /// </summary>
    public Part GetReferenceTransformPart() { return rootPart; }
}
