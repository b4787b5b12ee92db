/*
 * Computes the same mode-2 elevation and site reach check as CntHold's M2 on Vector3d inputs
 * collected in CntM2In, returning a new CntM2Out instead of changing shared state. Unlike M2 it
 * applies no off-track filter and also reports the chosen site's distance.
 */
using System;

namespace TelviRia
{
    /// Mode-2 theta + reach-aware envelope + band blend + relative-angle reach law.
    public class CntM2In
    {
        public Vector3d rr, vv, ix, iy, iz;
        public Vector3d[] eps;
        public double acc, abo, law_x;
        public double MU, R, THETA_MODE2, CANT, M2_EGATE, M2_EFIX, M2_HCAP, M2_EMIN, M2_HT, M2_HDMIN, M2_KH, M2_K;
        public double LAW_VIPK, LAW_HO;
        public bool M2_FLAT, LAW;
        public double[] LAW_K;
    }

    public class CntM2Out
    {
        /// <summary>
        /// law_k is a double here, with -1 meaning no site was chosen.
        /// </summary>
        public double e2, th2, law_k;   // -1 = none
        public double law_x, law_d, law_rel;
        public bool wrote, ret;         // law values set; result of the reach check
    }

    public static class CntM2
    {
        private static double Sin(double d) { return Math.Sin(d * Math.PI / 180.0); }
        private static double Asin(double x) { return Math.Asin(x) * 180.0 / Math.PI; }
        /// Converts -0.0 to +0.0 before Atan2 so the sign of a zero input does not change the result.
        private static double Z(double x) { return x == 0.0 ? 0.0 : x; }
        private static double Atan2(double y, double x) { return Math.Atan2(Z(y), Z(x)) * 180.0 / Math.PI; }

        public static CntM2Out Pass(CntM2In c)
        {
            var o = new CntM2Out();
            Vector3d rr = c.rr, vv = c.vv, ix = c.ix, iy = c.iy, iz = c.iz;
            double cosh = Vector3d.Dot(ix, vv);
            double rad = rr.magnitude, hel = rad - c.R;
            // rd is gravity minus the centripetal term of the horizontal speed, the upward
            // acceleration needed to keep radial speed constant.
            double rd = c.MU / Math.Pow(rad, 2) - (Vector3d.Dot(vv, vv) - cosh * cosh) / rad;
            double acc = c.acc;
            double e1 = c.THETA_MODE2 - c.CANT;
            double emode = e1;
            if (c.M2_FLAT && acc * Sin(e1) <= rd && c.abo * Sin(e1) < c.M2_EGATE * rd)
                emode = c.M2_EFIX;
            // Setup band: blend toward min reach near h_cap.
            if (c.M2_HCAP > 0.0 && cosh > 0.0 && hel + cosh * cosh / (2.0 * Math.Max(rd, 0.5)) > c.M2_HCAP)
                emode = c.M2_EMIN;
            else if (acc * Sin(e1) > rd)
            {
                double ht = c.M2_HT;
                if (c.M2_HCAP > 0.0) ht = Math.Max(c.M2_HDMIN, Math.Min(c.M2_HT, c.M2_HT - c.M2_KH * (hel - c.M2_HCAP)));
                double he = (rd + c.M2_K * (ht - cosh)) / Math.Max(acc, 1e-6);
                emode = Asin(Math.Max(Sin(c.M2_EMIN), Math.Min(Sin(e1), he)));
            }
            o.e2 = emode;
            o.th2 = emode + c.CANT;
            o.law_k = -1;
            // law_x passes through from the input, so it keeps its earlier value when the law does
            // not run.
            o.law_x = c.law_x;
            // This return leaves wrote false and law_k at -1, while e2 and th2 are already set.
            if (!c.LAW || c.eps.Length == 0) { o.ret = false; return o; }
            o.wrote = true;
            double[] K = c.LAW_K;
            double vip = Math.Min(vv.magnitude, c.LAW_VIPK);
            double rp = K[0] + K[1] * vip + K[2] * vip * vip + K[3] * hel / 1000.0 + K[4] * cosh;
            for (int i = 0; i < c.eps.Length; i++)
            {
                Vector3d ep = c.eps[i];
                double rel = Atan2(Vector3d.Dot(ep, iy), Vector3d.Dot(ep, iz));
                // d converts the central angle in degrees to arc length and divides by 1000; x2
                // subtracts the reach with its off-track penalty, negative when within reach.
                double d = Atan2(Vector3d.Cross(rr, ep).magnitude, Vector3d.Dot(rr, ep)) * c.R / (180000.0 / Math.PI);
                double x2 = d - (rp + K[5] * Math.Abs(rel) + K[6] * rel * rel);
                // eps is not empty here, so the first site always fills these and law_k is never
                // -1 after the loop.
                if (o.law_k < 0 || x2 < o.law_x) { o.law_k = i; o.law_x = x2; o.law_d = d; o.law_rel = rel; }
            }
            // ret is true when the best margin is at or below LAW_HO.
            o.ret = o.law_x <= c.LAW_HO;
            return o;
        }
    }
}
