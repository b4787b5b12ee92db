/*
 * Turns an RGB image of a card on a flat background into RGBA whose alpha is the card shape's
 * antialiased coverage. Measure1 estimates the background colour, the rim colour, the card's outer
 * edges and the rim thickness. It does this by sampling colour counts and scanning green-channel
 * coverage along three rows and three columns. Round then calls ShapeCov three times (outer shape,
 * ring cutout, inset content window) and blends rim, source and background colours by those
 * coverages. If measurement returns null, the source pixels are copied out with full alpha.
 */
using System;
using System.Collections.Generic;

namespace TelviRia
{
    // Detects a card's rim and rounded corners in RGB bytes and returns RGBA with
    // alpha = 255 * shape coverage. When nothing is detected, the raw RGB passes through
    // opaque.
    public static class TjCorners
    {
        /// <summary>
        /// Default corner radius in pixels for the outer shape; the inner shapes use it minus the
        /// thickness.
        /// </summary>
        public const double Radius = 14.0;
        /// <summary>
        /// Each pixel is tested at 6x6 = 36 sample points, so coverage comes in steps of 1/36.
        /// </summary>
        private const int SS = 6;            // coverage supersample grid
        private const int MinContent = 3;

        /// <summary>
        /// Measured geometry in pixels: outer left/right/top/bottom edges, rim thickness T, and the
        /// rim and background colours as RGB doubles.
        /// </summary>
        private sealed class Measure
        {
            public double X0, X1, Y0, Y1, T;
            public double[] Rim = new double[3];
            public double[] Bg = new double[3];
        }

        // RGBA bytes (w*h*4), or raw passed through when measurement folds.
        public static byte[] Round(byte[] rgb, int w, int h, double radius = Radius)
        {
            Measure m = Measure1(rgb, w, h);
            if (m == null)
            {
                // Pass-through path: each pixel's three bytes are copied and alpha is set to 255.
                byte[] raw = new byte[w * h * 4];
                for (int p = 0; p < w * h; p++)
                {
                    raw[p * 4] = rgb[p * 3]; raw[p * 4 + 1] = rgb[p * 3 + 1];
                    raw[p * 4 + 2] = rgb[p * 3 + 2]; raw[p * 4 + 3] = 255;
                }
                return raw;
            }
            double x0 = m.X0, x1 = m.X1, y0 = m.Y0, y1 = m.Y1, t = m.T;
            double[] rim = m.Rim, bg = m.Bg;
            float[] cov = ShapeCov(w, h, x0, y0, x1, y1, radius);
            // The frame ring's inner cutout: the content window
            float[] ringCov = ShapeCov(w, h, x0 + t, y0 + t, x1 - t, y1 - t, radius - t);
            // The content window inset a further MinContent px: only pixels fully inside it
            // keep their source colour; the rest take the background.
            float[] contentCov = ShapeCov(w, h, x0 + t + MinContent, y0 + t + MinContent,
                 x1 - t - MinContent, y1 - t - MinContent, Math.Max(0.0, radius - t - MinContent));
            byte[] outArr = new byte[w * h * 4];
            for (int p = 0; p < w * h; p++)
            {
                bool onCard = contentCov[p] > 0.999f;
                // ring is the fraction of the pixel inside the outer shape but outside the cutout;
                // cov minus ringCov is never negative while the cutout lies inside the outer
                // shape.
                float ring = cov[p] - ringCov[p], ov = cov[p];
                for (int ch = 0; ch < 3; ch++)
                {
                    // Pixels not fully inside the inset window get the background colour, which
                    // hides source pixels along the inner edge of the rim.
                    double src = onCard ? rgb[p * 3 + ch] : bg[ch];
                    // This is a premultiplied mix. For example, with ring 0.3 and ringCov 0.5, v =
                    // 0.3*rim + 0.5*src out of a total coverage of 0.8.
                    double v = rim[ch] * ring + src * ringCov[p];
                    // Dividing by the outer coverage gives straight (non-premultiplied) colour.
                    // Fully transparent pixels take the background colour instead of dividing by
                    // zero.
                    double straight = ov > 1e-4f ? v / Math.Max(ov, 1e-4f) : bg[ch];
                    outArr[p * 4 + ch] = ClampByte(PyRound(straight));
                }
                // Banker's rounding decides half-way values; for example, coverage 0.5 gives
                // 127.5, which rounds to 128.
                outArr[p * 4 + 3] = ClampByte(PyRound(ov * 255.0));
            }
            return outArr;
        }

        private static byte ClampByte(double v)
        {
            if (v < 0.0) return 0;
            if (v > 255.0) return 255;
            // Callers pass values that are already rounded, so the cast drops nothing.
            return (byte)v;
        }

        // Python round(): banker's
        private static double PyRound(double v)
        {
            return Math.Round(v, MidpointRounding.ToEven);
        }

        private static double Median(List<double> v)
        {
            // Sorts the caller's list in place, which is why Measure1 passes copies.
            v.Sort();
            int n = v.Count;
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
        }

        private static int MostCommon(Dictionary<int, int> counts)
        {
            int best = -1, bestC = -1;
            foreach (KeyValuePair<int, int> kv in counts)
                if (kv.Value > bestC || (kv.Value == bestC && kv.Key < best)) { best = kv.Key; bestC = kv.Value; }
            return best;
        }

        // A pixel's r<<16 | g<<8 | b colour key
        private static int Pack(byte[] rgb, int p)
        {
            return (rgb[p * 3] << 16) | (rgb[p * 3 + 1] << 8) | rgb[p * 3 + 2];
        }

        private static double Cov(double col, double bgG, double rimG)
        {
            // Gives the fraction of the way the green value lies from background to rim. For
            // example, with bg 40 and rim 240, green 90 gives 0.25. Measure1 rejects rimG == bgG
            // before calling this.
            double f = (col - bgG) / (rimG - bgG);
            return f < 0 ? 0 : (f > 1 ? 1 : f);
        }

        private static bool Run(double[] cov, out double outer, out double tot)
        {
            outer = 0.0; tot = 0.0;
            int W = cov.Length;
            int n = 0;
            while (n < W && cov[n] < 0.02) n++;
            if (n >= W) return false;
            int a = n; double t = 0.0;
            while (n < W && cov[n] >= 0.02) { t += cov[n]; n++; }
            double start = cov[a];
            // A partly covered first pixel shifts the edge inward. For example, a = 10 with cov
            // 0.25 gives an outer edge at 10.75.
            outer = (start < 0.98) ? (a + (1.0 - start)) : (double)a;
            // The summed coverage of the run is the rim thickness in pixels.
            tot = t;
            return true;
        }

        private static Measure Measure1(byte[] rgb, int w, int h)
        {
            // Images smaller than 150 px on either side are not measured, so Round passes them
            // through.
            if (w < 150 || h < 150) return null;
            var colcount = new Dictionary<int, int>();
            // Only every 7th pixel is counted when finding the most common colour, which is taken
            // as the background.
            for (int p = 0; p < w * h; p += 7)
            {
                int c = Pack(rgb, p);
                int cur; colcount.TryGetValue(c, out cur); colcount[c] = cur + 1;
            }
            int bgColor = MostCommon(colcount);
            double[] bg = { (bgColor >> 16) & 255, (bgColor >> 8) & 255, bgColor & 255 };
            double bgG = bg[1];
            var samp = new List<int>(); int samp0 = -1;
            var sampG = new List<int>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Rim candidates come only from a 16-px band along the image border.
                    bool onBorder = y < 16 || y >= h - 16 || x < 16 || x >= w - 16;
                    if (!onBorder) continue;
                    int p = y * w + x;
                    int g = rgb[p * 3 + 1];
                    // samp0 tracks the brightest border green. Only pixels within 1 of it vote for
                    // the rim colour below.
                    if (g > 150) { sampG.Add(g); if (g > samp0) samp0 = g; samp.Add(Pack(rgb, p)); }
                }
            if (samp.Count == 0) return null;
            var rc2 = new Dictionary<int, int>();
            for (int s = 0; s < samp.Count; s++)
                if (sampG[s] >= samp0 - 1)
                {
                    int cur; rc2.TryGetValue(samp[s], out cur); rc2[samp[s]] = cur + 1;
                }
            int rimColor = MostCommon(rc2);
            double rimG = (rimColor >> 8) & 255;
            // Equal greens would make Cov divide by zero.
            if (rimG == bgG) return null;
            double[] rim = { (rimColor >> 16) & 255, rimG, rimColor & 255 };
            // Rows at a third, half and two thirds of the height give left/right edges; the
            // columns below give top/bottom edges.
            int[] rows = { h / 3, h / 2, 2 * h / 3 };
            int[] cols = { w / 3, w / 2, 2 * w / 3 };
            var O = new List<double>(); var R = new List<double>();
            var T = new List<double>();
            int got = 0;
            foreach (int y in rows)
            {
                var cov = new double[w];
                for (int x = 0; x < w; x++) cov[x] = Cov(rgb[(y * w + x) * 3 + 1], bgG, rimG);
                double l, r, t1, t2;
                // The reversed copy measures the right edge as a distance from the image's right
                // border. Both thicknesses go into T.
                bool okL = Run(cov, out l, out r), okR = false;
                { var rev = new double[w]; for (int x = 0; x < w; x++) rev[x] = cov[w - 1 - x]; okR = Run(rev, out t1, out t2); }
                // A row counts only if a run is found from both sides.
                if (okL && okR) { O.Add(l); R.Add(t1); T.Add(r); T.Add(t2); got++; }
            }
            var Cl = new List<double>(); var Cb = new List<double>();
            foreach (int x in cols)
            {
                var y = new double[h];
                for (int k = 0; k < h; k++) y[k] = Cov(rgb[(k * w + x) * 3 + 1], bgG, rimG);
                double l, r, t1, t2;
                bool okL = Run(y, out l, out r), okR = false;
                { var rev = new double[h]; for (int k = 0; k < h; k++) rev[k] = y[h - 1 - k]; okR = Run(rev, out t1, out t2); }
                if (okL && okR) { Cl.Add(l); Cb.Add(t1); T.Add(r); T.Add(t2); }
            }
            // Without at least one row and one column measurement, Round passes the image through.
            if (got == 0 || Cl.Count == 0) return null;
            double X0 = Median(new List<double>(O));
            double X1 = w - Median(new List<double>(R));
            double Y0 = Median(new List<double>(Cl));
            double Y1 = h - Median(new List<double>(Cb));
            double T_ = Median(new List<double>(T));
            // Thickness is rounded to half a pixel. For example, 3.3 becomes 6.6, then 7, then
            // 3.5.
            T_ = PyRound(T_ * 2.0) / 2.0;
            // Snaps a value to sixths of a pixel. For example, 10.72 becomes 64.32, then 64, then
            // 10.667.
            Func<double, double> snap = v => PyRound(v * 6.0) / 6.0;
            double cx = snap((X0 + (w - X1)) / 2.0);
            // Left and right margins within 1 px of each other are replaced by their common mean,
            // which centres the card horizontally.
            if (Math.Abs(X0 - (w - X1)) < 1) { X0 = cx; X1 = w - cx; }
            X0 = snap(X0); X1 = snap(X1); Y0 = snap(Y0); Y1 = snap(Y1);
            return new Measure { X0 = X0, X1 = X1, Y0 = Y0, Y1 = Y1, T = T_, Rim = rim, Bg = bg };
        }

        private static float[] ShapeCov(int w, int h, double x0, double y0, double x1, double y1, double rad)
        {
            var cov = new float[w * h];
            // An empty or inverted rectangle gives all-zero coverage.
            if (x1 <= x0 || y1 <= y0) return cov;
            // The radius is capped at half the shorter side, so hx and hy are never negative.
            rad = Math.Min(rad, Math.Min((x1 - x0) / 2.0, (y1 - y0) / 2.0));
            rad = Math.Max(0.0, rad);
            double cx = (x0 + x1) / 2.0, cy = (y0 + y1) / 2.0;
            double hx = (x1 - x0) / 2.0 - rad, hy = (y1 - y0) / 2.0 - rad;
            var off = new double[SS];
            for (int i = 0; i < SS; i++) off[i] = (i + 0.5) / (double)SS;
            var ddx = new double[w * SS];
            for (int x = 0; x < w; x++)
                for (int i = 0; i < SS; i++)
                {
                    double px = x + off[i];
                    // Horizontal distance outside the straight part of the rectangle, computed
                    // once per column sample and reused for every row.
                    ddx[x * SS + i] = Math.Max(Math.Abs(px - cx) - hx, 0.0);
                }
            for (int y = 0; y < h; y++)
            {
                var ddy = new double[SS];
                for (int j = 0; j < SS; j++) { double py = y + off[j]; ddy[j] = Math.Max(Math.Abs(py - cy) - hy, 0.0); }
                for (int x = 0; x < w; x++)
                {
                    int inCount = 0;
                    for (int j = 0; j < SS; j++)
                        for (int i = 0; i < SS; i++)
                        {
                            double dx = ddx[x * SS + i], dy = ddy[j];
                            // A sample counts as inside if its distance to the inner rectangle (hx
                            // by hy around the centre) is at most rad. This yields the rounded
                            // corners.
                            if (Math.Sqrt(dx * dx + dy * dy) <= rad) inCount++;
                        }
                    cov[y * w + x] = (float)inCount / (SS * SS);
                }
            }
            return cov;
        }
    }
}
