namespace TelviRia
{
    // One resource drain module as a valve for DrainCore: the range of its rate slider and a
    // write to its rate. With no slider the range is NaN, which DrainCore does not apply.
    public class DrainValve : IDrainValve
    {
        readonly ModuleResourceDrain d;
        readonly UI_FloatRange r;

        public DrainValve(ModuleResourceDrain d)
        {
            this.d = d;
            BaseField f = d.Fields["drainRate"];
            r = f == null ? null : f.uiControlFlight as UI_FloatRange;
        }

        public float Min { get { return r != null ? r.minValue : float.NaN; } }
        public float Max { get { return r != null ? r.maxValue : float.NaN; } }
        public void Write(float rate) { d.drainRate = rate; }
    }
}
