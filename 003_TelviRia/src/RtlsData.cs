namespace TelviRia
{
    // RTLS targeting for PEG: the launch site (Ef at time 0, turning W deg/s about Z), the
    // cutoff speed line VGOD = A[0] + A[1] * range, and the throttle that brings the burnout
    // mass to MBO. PEG reads the inputs and leaves RTHETA, VGOD, ERR, ERR_C, K, K_CMD, iy_save
    // and close.
    public class RtlsData
    {
        public Vec3 Ef, iy_save;        // site; the flyback plane (kept while the site is close)
        public double W;                // planet rate, deg/s
        public double[] A;              // target line: m/s, and m/s per m of range
        public double RTMAG;            // site radius
        public double K, K_CMD;         // throttle in percent: flown, commanded
        public bool STHROT;             // the throttle follows K_CMD
        public double MBO;              // burnout mass wanted
        public double MDOT;             // mass flow at KMAX
        public double KMIN, KMAX, DELK_MAX;
        public double KMISS;            // burnout-mass error under which the throttle stays
        public double RNG_TURN_PRED;    // range the turn after cutoff takes off the line's range, m
        public double RTHETA;           // range angle from cutoff to the site, deg
        public double VGOD;             // cutoff speed from the line
        public double ERR, ERR_C;       // burnout-mass error, and what is left of it at K_CMD
        public bool close;              // the site is within the turn's range: guidance starts over
    }
}
