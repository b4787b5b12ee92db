// Stand-in for the game's resource drain part module (ModuleResourceDrain): its drain rate, a
// persistent field with a flight slider over its range. The value is held; nothing is drained.
public class ModuleResourceDrain : PartModule
{
    [KSPField(isPersistant = true, guiActive = true, guiName = "Drain Rate", guiUnits = "%")]
    [UI_FloatRange(minValue = 1f, maxValue = 50f, stepIncrement = 1f)]
    public float drainRate = 10f;
}
