namespace TelviRia
{
    // The other bodies' positions relative to the central body, tabulated:
    // Pos[body][sample] = {x, y, z} at T0 + sample·Step; a body with a single
    // sample is held fixed.  Mu holds each body's gravitational parameter.
    public sealed class NbBodies
    {
        public double T0, Step;
        public double[] Mu;
        public double[][][] Pos;
    }
}
