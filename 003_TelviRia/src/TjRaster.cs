using System;
using System.Collections.Generic;

namespace TelviRia {

    /// <summary>
    /// A small software rasteriser over an RGB buffer, rows from the top.
    /// Polyline queues a stroke as per-pixel coverage (the union of all
    /// strokes queued, so overlaps do not darken); Fill paints the queued
    /// coverage in one colour, anti-aliased, and empties the queue. A pixel's
    /// centre is at (x + 0.5, y + 0.5). Fill and Blend paint only inside the
    /// clip rect, [x0, x1) by [y0, y1) in pixels; NoClip opens it to the canvas.
    /// </summary>
    public sealed class TjRaster {
        readonly byte[] rgb;
        public readonly int W, H;
        int cx0, cy0, cx1, cy1;
        // queued coverage, 0..1, and the box of pixels it touches
        readonly float[] cov;
        int qx0, qy0, qx1, qy1;

        public TjRaster(byte[] rgb, int w, int h) {
            this.rgb = rgb; W = w; H = h;
            cov = new float[w * h];
            NoClip();
            Empty();
        }

        public void Clip(int x0, int y0, int x1, int y1) {
            cx0 = Math.Max(0, x0); cy0 = Math.Max(0, y0);
            cx1 = Math.Min(W, x1); cy1 = Math.Min(H, y1);
        }

        public void NoClip() { cx0 = 0; cy0 = 0; cx1 = W; cy1 = H; }

        void Empty() { qx0 = W; qy0 = H; qx1 = 0; qy1 = 0; }

        /// <summary>
        /// Queues a stroke of half-width halfWidth along pts. Joins are round;
        /// the two ends are round with roundCaps, else cut square at the end
        /// points (butt).
        /// </summary>
        public void Polyline(List<double[]> pts, double halfWidth, bool roundCaps) {
            int n = pts.Count;
            if (n == 1 && roundCaps) Seg(pts[0], pts[0], halfWidth, true, true);
            for (int i = 0; i + 1 < n; i++)
                Seg(pts[i], pts[i + 1], halfWidth, roundCaps || i > 0, roundCaps || i + 2 < n);
        }

        void Seg(double[] a, double[] b, double hw, bool roundA, bool roundB) {
            double ax = a[0], ay = a[1], bx = b[0], by = b[1];
            double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
            // a segment too short to have a direction is a dot, drawn only with a round end
            if (len < 1e-9) { if (!(roundA || roundB)) return; dx = 1; dy = 0; len = 0; }
            else { dx /= len; dy /= len; }
            double m = hw + 1;
            int x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, bx) - m));
            int x1 = Math.Min(W, (int)Math.Ceiling(Math.Max(ax, bx) + m));
            int y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, by) - m));
            int y1 = Math.Min(H, (int)Math.Ceiling(Math.Max(ay, by) + m));
            if (x0 >= x1 || y0 >= y1) return;
            for (int y = y0; y < y1; y++) {
                double py = y + 0.5 - ay;
                for (int x = x0; x < x1; x++) {
                    double px = x + 0.5 - ax;
                    double t = px * dx + py * dy;            // along the segment from a
                    double d = Math.Abs(px * dy - py * dx);  // across it
                    double end = 1;
                    if (t < 0) {
                        if (roundA) d = Math.Sqrt(px * px + py * py);
                        else end = Math.Max(0, Math.Min(1, 0.5 + t));
                    } else if (t > len) {
                        if (roundB) { double qx = x + 0.5 - bx, qy = y + 0.5 - by; d = Math.Sqrt(qx * qx + qy * qy); }
                        else end = Math.Max(0, Math.Min(1, 0.5 - (t - len)));
                    }
                    // a one-pixel ramp at the edge of the stroke
                    double c = Math.Max(0, Math.Min(1, hw + 0.5 - d)) * end;
                    if (c <= 0) continue;
                    int i = y * W + x;
                    if (c > cov[i]) cov[i] = (float)c;
                }
            }
            qx0 = Math.Min(qx0, x0); qy0 = Math.Min(qy0, y0);
            qx1 = Math.Max(qx1, x1); qy1 = Math.Max(qy1, y1);
        }

        /// <summary>Paints the queued strokes in (r, g, b) and empties the queue.</summary>
        public void Fill(byte r, byte g, byte b) {
            for (int y = qy0; y < qy1; y++) {
                bool rowIn = y >= cy0 && y < cy1;
                for (int x = qx0; x < qx1; x++) {
                    int i = y * W + x;
                    float c = cov[i];
                    if (c <= 0) continue;
                    cov[i] = 0;
                    if (rowIn && x >= cx0 && x < cx1) Put(i, r, g, b, c);
                }
            }
            Empty();
        }

        /// <summary>Blends (r, g, b) over one pixel with alpha 0..255.</summary>
        public void Blend(int x, int y, byte r, byte g, byte b, byte alpha) {
            if (alpha == 0 || x < cx0 || x >= cx1 || y < cy0 || y >= cy1) return;
            Put(y * W + x, r, g, b, alpha / 255.0);
        }

        void Put(int i, byte r, byte g, byte b, double a) {
            int k = i * 3;
            rgb[k] = Mix(rgb[k], r, a);
            rgb[k + 1] = Mix(rgb[k + 1], g, a);
            rgb[k + 2] = Mix(rgb[k + 2], b, a);
        }

        static byte Mix(byte under, byte over, double a) {
            return (byte)Math.Floor(under + (over - under) * a + 0.5);
        }
    }
}
