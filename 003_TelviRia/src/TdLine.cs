using System;
using System.IO;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// The track-up runway as one rendered layer: the runway stroke and the dashes of its extended
    /// centre line drawn into an RGBA buffer the size of the "rline" sprite, then written over that
    /// sprite's picture in the archive and into kOS's cached texture, so the widget that shows it
    /// changes without a new image op.
    /// </summary>
    public static class TdLine
    {
        /// <summary>
        /// Whether the layer is drawn at all. An upload that fails turns it off, and the display
        /// falls back to runway and cross-line sprites.
        /// </summary>
        public static bool Live = true;

        static System.Reflection.FieldInfo cacheF, texF;

        /// <summary>
        /// Clears the buffer and draws, in white with the coverage in alpha: the runway from the
        /// aimpoint (ax, ay; pixels from the field's top left) along the unit direction (ux, uy)
        /// for uv pixels, lineW wide and lengthened by halfStroke at both ends, as the sprites lay
        /// it; then the centre-line dashes, cldL long and cldW wide, every cldP pixels from the
        /// aimpoint along the same line, none over the runway itself. Only pixels at least fitIn
        /// inside the edges are drawn, and only whole dashes.
        /// </summary>
        public static void Render(byte[] rgba, int W, int H, double ax, double ay, double ux, double uy, double uv,
                                  double halfStroke, double lineW, double cldL, double cldW, double cldP, double fitIn)
        {
            Array.Clear(rgba, 0, W * H * 4);
            double x0 = fitIn, y0 = fitIn, x1 = W - fitIn, y1 = H - fitIn;
            Box(rgba, W, H, ax, ay, ux, uy, uv / 2, uv / 2 + halfStroke, lineW / 2, x0, y0, x1, y1);
            if (cldP <= 0) return;
            // The farthest corner from the aimpoint bounds the dashes that can show.
            double far = 0;
            foreach (double cx in new double[] { 0, W })
                foreach (double cy in new double[] { 0, H })
                    far = Math.Max(far, Math.Sqrt((cx - ax) * (cx - ax) + (cy - ay) * (cy - ay)));
            double hl = cldL / 2, hw = cldW / 2;
            // the dash's half extent on the screen axes, for the whole-dash test
            double ex = Math.Abs(ux) * hl + Math.Abs(uy) * hw, ey = Math.Abs(uy) * hl + Math.Abs(ux) * hw;
            for (double q = Math.Ceiling(-far / cldP); q <= Math.Floor(far / cldP); q++)
            {
                double s = q * cldP;
                if (s >= -halfStroke && s <= uv + halfStroke) continue;   // no dash over the runway
                double cx = ax + ux * s, cy = ay + uy * s;
                if (cx - ex < x0 || cx + ex > x1 || cy - ey < y0 || cy + ey > y1) continue;
                Box(rgba, W, H, ax, ay, ux, uy, s, hl, hw, x0, y0, x1, y1);
            }
        }

        // A rectangle centred s along the direction from (ax, ay), half-length hl along it and
        // half-width hw across; a pixel's alpha is its covered share (one pixel of soft edge), the
        // larger one kept where shapes meet.
        static void Box(byte[] rgba, int W, int H, double ax, double ay, double ux, double uy, double s,
                        double hl, double hw, double x0, double y0, double x1, double y1)
        {
            double cx = ax + ux * s, cy = ay + uy * s;
            double ex = Math.Abs(ux) * hl + Math.Abs(uy) * hw + 1, ey = Math.Abs(uy) * hl + Math.Abs(ux) * hw + 1;
            int i0 = (int)Math.Max(Math.Floor(x0), Math.Floor(cx - ex)), i1 = (int)Math.Min(Math.Ceiling(x1), Math.Ceiling(cx + ex));
            int j0 = (int)Math.Max(Math.Floor(y0), Math.Floor(cy - ey)), j1 = (int)Math.Min(Math.Ceiling(y1), Math.Ceiling(cy + ey));
            for (int j = Math.Max(j0, 0); j < Math.Min(j1, H); j++)
                for (int i = Math.Max(i0, 0); i < Math.Min(i1, W); i++)
                {
                    double px = i + 0.5 - cx, py = j + 0.5 - cy;
                    double a = Math.Abs(px * ux + py * uy), c = Math.Abs(py * ux - px * uy);
                    double cov = Math.Max(0, Math.Min(1, hl + 0.5 - a)) * Math.Max(0, Math.Min(1, hw + 0.5 - c));
                    int k = 4 * (j * W + i);
                    byte al = (byte)(cov * 255 + 0.5);
                    if (al <= rgba[k + 3]) continue;
                    rgba[k] = 255; rgba[k + 1] = 255; rgba[k + 2] = 255; rgba[k + 3] = al;
                }
        }

        /// <summary>
        /// Writes the buffer as a PNG over the sprite's picture (rel is the archive path the image
        /// ops name) and loads it into the texture kOS holds for that path, if it holds one yet.
        /// Any failure turns the layer off.
        /// </summary>
        public static void Upload(string rel, byte[] buf, int W, int H)
        {
            try
            {
                byte[] png = TjPng.EncodeRgba(buf, W, H);
                string full = Path.GetFullPath(Path.Combine(kOS.Safe.Utilities.SafeHouse.ArchiveFolder, rel));
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                // Through a temporary file, so the picture on disk is never half written.
                string tmp = full + ".tmp";
                File.WriteAllBytes(tmp, png);
                if (File.Exists(full)) File.Delete(full);
                File.Move(tmp, full);
                System.Collections.IDictionary cache = Cache();
                // The cache may be keyed by the relative or the full path.
                foreach (string key in new string[] { rel, full })
                {
                    if (!cache.Contains(key)) continue;
                    object e = cache[key];
                    if (texF == null)
                        texF = e.GetType().GetField("texture", System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    UnityEngine.Texture2D tex = texF == null ? null : texF.GetValue(e) as UnityEngine.Texture2D;
                    if (tex != null) tex.LoadImage(png);
                }
            }
            catch (Exception) { Live = false; }
        }

        // kOS's widget texture cache, found by reflection once.
        static System.Collections.IDictionary Cache()
        {
            if (cacheF == null)
                cacheF = typeof(kOS.Suffixed.Widget.Widget).GetField("textureCache", System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (cacheF == null) throw new Exception("no kOS texture cache");
            return (System.Collections.IDictionary)cacheF.GetValue(null);
        }
    }
}
