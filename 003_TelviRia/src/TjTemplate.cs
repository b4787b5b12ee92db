/*
 * Loads a binary chart template of RGB panel images, pre-rendered glyph sprites, named numeric
 * constants and laid-out strings. Load reads these sections in a fixed order from one
 * little-endian stream. LoadCached keeps the latest result, keyed by path and file write time. Str
 * finds or derives a string layout from the loaded data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelviRia {

public sealed class TjGlyph {
    public int Left, Top, W, H;
    /// <summary>
    /// One byte per pixel, W*H bytes, read straight from the file.
    /// </summary>
    public byte[] A;
}

public sealed class TjStr {
    public double Size, Pad, Ox, Oy, Bx0, By0, Bx1, By1;
    public string S;
    public char[] Ch;
    public double[] Dx, Dy;
}

// Parsed chart template. Never mutated after load, so concurrent renders share it.
public sealed class TjTemplate {
    static readonly object cacheLock = new object();
    static string cachePath;
    static DateTime cacheTime;
    static TjTemplate cached;

    public double Scale, Dpi, FigH;
    public int W, H, Nph;
    // keyed by PKey(panel number, dHi)
    public Dictionary<int, byte[]> Panel = new Dictionary<int, byte[]>();
    public Dictionary<int, double[]> PanelTicks = new Dictionary<int, double[]>();
    public Dictionary<int, double[]> PanelDTicks = new Dictionary<int, double[]>();
    public Dictionary<string, double[]> C = new Dictionary<string, double[]>();
    public List<double> Sizes = new List<double>();
    public Dictionary<double, Dictionary<char, TjGlyph[]>> Glyphs = new Dictionary<double, Dictionary<char, TjGlyph[]>>();
    public Dictionary<string, TjStr> Strs = new Dictionary<string, TjStr>();
    public List<TjStr> StrList = new List<TjStr>();

    /// <summary>
    /// Packs a panel number and dHi into one int: panel 3 with dHi 250 gives 30250. Keys stay
    /// distinct while dHi is within 0-9999.
    /// </summary>
    public static int PKey(int n, int dHi) { return n * 10000 + dHi; }
    /// <summary>
    /// An unknown name throws KeyNotFoundException; K returns only the first value of the array.
    /// </summary>
    public double K(string name) { return C[name][0]; }
    public double[] KA(string name) { return C[name]; }

    /// <summary>
    /// Holds a single entry, which a different path or a changed write time replaces. The lock
    /// covers only the check and the store; loading runs outside it, so concurrent misses may each
    /// load, and the last store wins.
    /// </summary>
    public static TjTemplate LoadCached(string path) {
        DateTime t = File.GetLastWriteTimeUtc(path);
        lock (cacheLock) {
            if (cached != null && cachePath == path && cacheTime == t) return cached;
        }
        var tpl = Load(path);
        lock (cacheLock) { cached = tpl; cachePath = path; cacheTime = t; }
        return tpl;
    }

    public static TjTemplate Load(string path) {
        var tpl = new TjTemplate();
        // The whole file is read into memory first; a short file ends in EndOfStreamException.
        using (var br = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)))) {
            string magic = Encoding.ASCII.GetString(br.ReadBytes(8));
            if (magic != "TJTPL002")
                throw new InvalidDataException("not a TJTPL002 template: " + path);
            tpl.Scale = br.ReadDouble();
            tpl.Dpi = br.ReadDouble();
            tpl.FigH = br.ReadDouble();
            tpl.W = br.ReadInt32();
            tpl.H = br.ReadInt32();
            int np = br.ReadInt32();
            for (int i = 0; i < np; i++) {
                int num = br.ReadInt32();
                int tLo = br.ReadInt32(), tHi = br.ReadInt32();
                int dLo = br.ReadInt32(), dHi = br.ReadInt32();
                int nRuns = br.ReadInt32();
                // Runs of (count, r, g, b) must fill exactly W*H RGB pixels: too many overrun px
                // and throw IndexOutOfRangeException, and too few fail the check below. A panel
                // with the same number and dHi as an earlier one replaces it.
                var px = new byte[tpl.W * tpl.H * 3];
                int wpos = 0;
                for (int r = 0; r < nRuns; r++) {
                    int len = br.ReadInt32();
                    byte cr = br.ReadByte(), cg = br.ReadByte(), cb = br.ReadByte();
                    for (int z = 0; z < len; z++) {
                        px[wpos++] = cr;
                        px[wpos++] = cg;
                        px[wpos++] = cb;
                    }
                }
                if (wpos != px.Length)
                    throw new InvalidDataException("template panel " + num + ": " + wpos + " bytes");
                int key = PKey(num, dHi);
                tpl.Panel[key] = px;
                tpl.PanelTicks[key] = new double[] { tLo, tHi };
                tpl.PanelDTicks[key] = new double[] { dLo, dHi };
            }
            int nd = br.ReadInt32();
            tpl.Nph = br.ReadInt32();
            for (int si = 0; si < nd; si++) {
                double size = br.ReadDouble();
                int nc = br.ReadInt32();
                var perChar = new Dictionary<char, TjGlyph[]>();
                for (int ci = 0; ci < nc; ci++) {
                    char cp = (char)br.ReadInt32();
                    br.ReadInt32(); // skipped
                    // Sprites are placed by their own fx and fy fields at fy*Nph + fx, not by
                    // reading order.
                    var sprites = new TjGlyph[tpl.Nph * tpl.Nph];
                    for (int q = 0; q < tpl.Nph * tpl.Nph; q++) {
                        int fx = br.ReadInt32(), fy = br.ReadInt32();
                        var g = new TjGlyph();
                        g.Left = br.ReadInt32(); g.Top = br.ReadInt32();
                        g.W = br.ReadInt32(); g.H = br.ReadInt32();
                        g.A = br.ReadBytes(g.W * g.H);
                        sprites[fy * tpl.Nph + fx] = g;
                    }
                    perChar[cp] = sprites;
                }
                tpl.Sizes.Add(size);
                tpl.Glyphs[size] = perChar;
            }
            int nc2 = br.ReadInt32();
            for (int i = 0; i < nc2; i++) {
                int nlen = br.ReadInt32();
                int vlen = br.ReadInt32();
                string name = Encoding.ASCII.GetString(br.ReadBytes(nlen));
                var vals = new double[vlen];
                for (int j = 0; j < vlen; j++) vals[j] = br.ReadDouble();
                tpl.C[name] = vals;
            }
            int ns = br.ReadInt32();
            for (int i = 0; i < ns; i++) {
                var sv = new TjStr();
                sv.Size = br.ReadDouble();
                sv.Pad = br.ReadDouble();
                sv.S = Encoding.ASCII.GetString(br.ReadBytes(br.ReadInt32()));
                sv.Ox = br.ReadDouble(); sv.Oy = br.ReadDouble();
                int adv = br.ReadInt32();
                sv.Ch = new char[adv]; sv.Dx = new double[adv]; sv.Dy = new double[adv];
                for (int k = 0; k < adv; k++) {
                    sv.Ch[k] = (char)br.ReadInt32();
                    sv.Dx[k] = br.ReadDouble();
                    sv.Dy[k] = br.ReadDouble();
                }
                sv.Bx0 = br.ReadDouble(); sv.By0 = br.ReadDouble();
                sv.Bx1 = br.ReadDouble(); sv.By1 = br.ReadDouble();
                // Strs keeps the last string for a repeated key, while StrList keeps every string
                // in file order for the fallback in Str.
                tpl.Strs[Key(sv.Size, sv.Pad, sv.S)] = sv;
                tpl.StrList.Add(sv);
            }
        }
        return tpl;
    }

    public static string Key(double size, double pad, string s) {
        // "R" formatting round-trips, so distinct doubles give distinct keys: size 10.5, pad 2 and
        // "AB" give "10.5|2|AB".
        return size.ToString("R", CultureInfo.InvariantCulture) + "|" +
               pad.ToString("R", CultureInfo.InvariantCulture) + "|" + s;
    }

    public TjStr Str(double size, double pad, string s) {
        TjStr st;
        if (Strs.TryGetValue(Key(size, pad, s), out st)) return st;
        // Reuse the layout of the first stored string with the same size,
        // padding and length, provided every character has a glyph.
        foreach (TjStr sv in StrList) {
            // Only the first candidate with matching size, padding and length is tried. If any
            // character lacks a glyph at that size, the lookup returns null.
            if (sv.Size != size || sv.Pad != pad || sv.S.Length != s.Length) continue;
            var glyphs = Glyphs[size];
            foreach (char c in s) if (!glyphs.ContainsKey(c)) return null;
            // The new entry shares the stored Dx and Dy arrays rather than copying them, so they
            // must not be changed; only S and Ch come from the request.
            return new TjStr { Size = size, Pad = pad, S = s,
                Ox = sv.Ox, Oy = sv.Oy, Ch = s.ToCharArray(), Dx = sv.Dx, Dy = sv.Dy,
                Bx0 = sv.Bx0, By0 = sv.By0, Bx1 = sv.Bx1, By1 = sv.By1 };
        }
        return null;
    }
}
} // namespace
