namespace TelviRia
{
    // One burn of a Principia flight plan as PrFpln reads it: the plan and its place in it,
    // ignition, cutoff and burn time (UT, UT, s), the position relative to the body and the
    // velocity at ignition, and the delta-v, in the body-centred non-rotating frame.
    public class PrBurn
    {
        public int Plan, Index;
        public double Ig, Tc, Tb;
        public Vector3d R, V, Dv;
    }
}
