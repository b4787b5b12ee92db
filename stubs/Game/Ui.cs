// Stand-in for the game's part-action-window controls and field list: the UI_FloatRange slider
// attribute.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class UI_FloatRange : Attribute
{
    public float minValue, maxValue, stepIncrement;
}
