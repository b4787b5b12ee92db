namespace TelviRia
{
    // A TAL landing site as PEG targets it. The site turns with the planet about Z:
    // at time t it stands at Ef turned by W * t degrees.
    public class TalSite
    {
        public Vec3 Ef;                 // site position at time 0 (planet frame)
        public double W;                // planet rate, deg/s
        /// <summary>
        /// Cutoff speed against the range angle rth (deg) from the cutoff point to the site:
        /// A[0] + A[1] rth + A[2] rth^2 + A[3] rth^3, held within [VMIN, VMAX].
        /// </summary>
        public double[] A;
        public double VMIN, VMAX;
        public double CRMAX;            // the most the plane may turn toward the site, deg of crossrange
        /// <summary>
        /// Cutoff radius and flight-path angle (deg) for this site; NaN keeps PEG's own.
        /// </summary>
        public double RDMAG = double.NaN, GAMD = double.NaN;
        public bool Hold;               // hold the plane at PEG's IYD: no turn toward the site
        public Vec3 Iyef;               // a given plane normal (planet frame), turned with the site
        public bool HasIyef;
    }
}
