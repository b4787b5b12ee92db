/*
 * Holds a set of named scalar values, two vectors and a DpEph, filled field by field or by reading
 * the same keys from a KLex.
 */
namespace TelviRia
{
    public class DpEl
    {
        public double sma, ecc, n, ea0R, rm0, period;
        public Vec3 r0, v0;
        public DpEph eph;

        public DpEl() { }

        public DpEl(KLex k)
        {
            sma = k.D("sma"); ecc = k.D("ecc"); n = k.D("n"); ea0R = k.D("ea0R");
            rm0 = k.D("rm0"); period = k.D("period");
            r0 = k.V("r0"); v0 = k.V("v0");
        }
    }
}
