// Stand-in for the game's part-action-window controls and field list: the UI_FloatRange slider
// attribute and a module's BaseFieldList (its fields read by name).
using System;
using System.Reflection;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class UI_FloatRange : Attribute
{
    public float minValue, maxValue, stepIncrement;
}

public class BaseFieldList
{
    readonly object host;
    public BaseFieldList(object host) { this.host = host; }

    /// <summary>The value of the host's field of that name, or null when it has none.</summary>
    public object GetValue(string name)
    {
        var f = host.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return f == null ? null : f.GetValue(host);
    }
}
