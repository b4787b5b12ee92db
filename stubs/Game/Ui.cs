// Stand-in for the game's part-action-window controls and field list: the UI_FloatRange slider
// attribute and its base, UI_Control (a field's flight control, BaseField.uiControlFlight).
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class UI_Control : Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class UI_FloatRange : UI_Control
{
    public float minValue, maxValue, stepIncrement;
}
