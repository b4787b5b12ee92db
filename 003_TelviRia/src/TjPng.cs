/*
 * Encodes an RGBA pixel buffer as a PNG byte array using its own zlib compressor. EncodeRgba
 * prefixes each row with a filter byte, passes the result to Zlib, and wraps the output in IHDR,
 * IDAT and IEND chunks, each closed by a CRC-32 from the shared table. Zlib emits one final
 * DEFLATE block with fixed Huffman codes, finds back-references through hash chains, and writes
 * through Bits, with Lit and Match turning symbols into codes.
 */
using System;
using System.IO;

namespace TelviRia {

public static class TjPng {

    static readonly uint[] crcTab = MakeCrc();

    static uint[] MakeCrc() {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++) {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = ((c & 1) != 0) ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }
    static uint Crc(byte[] b, int off, int len, uint c) {
        for (int i = 0; i < len; i++)
            c = crcTab[(c ^ b[off + i]) & 0xFF] ^ (c >> 8);
        return c;
    }

    public static byte[] EncodeRgba(byte[] rgba, int w, int h) {
        int stride = w * 4;
        // Each row gets one extra leading byte; the new array is zero-filled, so that byte stays
        // 0, PNG filter type None. rgba must hold at least w*4*h bytes.
        var raw = new byte[(stride + 1) * h];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(rgba, y * stride, raw, y * (stride + 1) + 1, stride);
        byte[] idat = Zlib(raw);
        var o = new MemoryStream(idat.Length + 100);
        o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)w);
        BE(ihdr, 4, (uint)h);
        ihdr[8] = 8;
        // Bit depth 8 with colour type 6 means 8-bit RGBA; compression, filter and interlace
        // methods are 0.
        ihdr[9] = 6;
        ihdr[10] = ihdr[11] = ihdr[12] = 0;
        Chunk(o, "IHDR", ihdr);
        Chunk(o, "IDAT", idat);
        Chunk(o, "IEND", new byte[0]);
        return o.ToArray();
    }

    static void BE(byte[] b, int o, uint v) {
        b[o] = (byte)(v >> 24);
        b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8);
        b[o + 3] = (byte)v;
    }
    static void Chunk(Stream s, string type, byte[] data) {
        var head = new byte[8];
        BE(head, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head, 0, 8);
        s.Write(data, 0, data.Length);
        // The CRC covers the four type bytes and the data, but not the length field.
        uint c = Crc(head, 4, 4, 0xFFFFFFFFu);
        c = Crc(data, 0, data.Length, c) ^ 0xFFFFFFFFu;
        var cb = new byte[4];
        BE(cb, 0, c);
        s.Write(cb, 0, 4);
    }

    sealed class Bits {
        public byte[] buf = new byte[1 << 16];
        public int n;
        ulong acc;
        int nb;
        public void Put(uint v, int len) {
            acc |= (ulong)v << nb;
            nb += len;
            while (nb >= 8) {
                if (n == buf.Length)
                    Array.Resize(ref buf, buf.Length * 2);
                buf[n++] = (byte)acc;
                acc >>= 8;
                nb -= 8;
            }
        }
        public void Flush() { if (nb > 0) Put(0, 8 - nb); }
        /// <summary>
        /// Writes a whole byte without touching acc, so it is only correct when no bits are
        /// pending, as at the zlib header and after Flush.
        /// </summary>
        public void Byte(byte b) {
            if (n == buf.Length)
                Array.Resize(ref buf, buf.Length * 2);
            buf[n++] = b;
        }
    }

    static uint Rev(uint code, int len) {
        uint r = 0;
        for (int i = 0; i < len; i++) {
            r = (r << 1) | (code & 1);
            code >>= 1;
        }
        return r;
    }
    /// <summary>
    /// Fixed Huffman codes: symbols 0-143 get 8-bit codes from 48, 144-255 9-bit codes from 400,
    /// 256-279 7-bit codes from 0, and the rest 8-bit codes from 192. Codes are reversed because
    /// Huffman codes are packed from their top bit, while Put fills from the low bit.
    /// </summary>
    static void Lit(Bits o, int v) {
        if (v < 144) o.Put(Rev((uint)(48 + v), 8), 8);
        else if (v < 256) o.Put(Rev((uint)(400 + v - 144), 9), 9);
        else if (v < 280) o.Put(Rev((uint)(v - 256), 7), 7);
        else o.Put(Rev((uint)(192 + v - 280), 8), 8);
    }

    static readonly int[] lenBase = { 3,4,5,6,7,8,9,10,11,13,15,17,19,23,27,31,35,43,51,59,67,83,99,115,131,163,195,227,258 };
    static readonly int[] lenExtra = { 0,0,0,0,0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,4,4,4,4,5,5,5,5,0 };
    static readonly int[] distBase = { 1,2,3,4,5,7,9,13,17,25,33,49,65,97,129,193,257,385,513,769,1025,1537,2049,3073,4097,6145,8193,12289,16385,24577 };
    static readonly int[] distExtra = { 0,0,0,0,1,1,2,2,3,3,4,4,5,5,6,6,7,7,8,8,9,9,10,10,11,11,12,12,13,13 };

    /// <summary>
    /// Picks the last table entry whose base does not exceed the value, then writes the remainder
    /// as unreversed extra bits. Example: len 12 gives index 8 (base 11), symbol 265 and one extra
    /// bit 1; dist 100 gives index 13 (base 97) and five extra bits holding 3.
    /// </summary>
    static void Match(Bits o, int len, int dist) {
        int li = lenBase.Length - 1;
        while (lenBase[li] > len) li--;
        Lit(o, 257 + li);
        if (lenExtra[li] > 0) o.Put((uint)(len - lenBase[li]), lenExtra[li]);
        int di = distBase.Length - 1;
        while (distBase[di] > dist) di--;
        o.Put(Rev((uint)di, 5), 5);
        if (distExtra[di] > 0) o.Put((uint)(dist - distBase[di]), distExtra[di]);
    }

    public static byte[] Zlib(byte[] d) {
        var o = new Bits();
        o.Byte(0x78);
        o.Byte(0x01);
        // BFINAL 1, then BTYPE 01: a single last block using the fixed Huffman codes.
        o.Put(1, 1);
        o.Put(1, 2);
        var head = new int[1 << 15];
        for (int i = 0; i < 1 << 15; i++) head[i] = -1;
        var nxt = new int[1 << 15];
        int L = d.Length, i0 = 0;
        while (i0 < L) {
            int bl = 0, bd = 0;
            if (i0 + 2 < L) {
                int h3 = ((d[i0] << 10) ^ (d[i0 + 1] << 5) ^ d[i0 + 2]) & 0x7FFF;
                int cand = head[h3];
                int chain = 48;
                int maxlen = Math.Min(258, L - i0);
                // Follows at most 48 candidates within the 32 KiB window; checking the byte at the
                // current best length first skips candidates that cannot beat it.
                while (cand >= 0 && i0 - cand <= 32768 && chain-- > 0) {
                    if (d[cand + bl] == d[i0 + bl] && d[cand] == d[i0]) {
                        int m = 0;
                        while (m < maxlen && d[cand + m] == d[i0 + m]) m++;
                        if (m > bl) {
                            bl = m;
                            bd = i0 - cand;
                            if (m == maxlen) break;
                        }
                    }
                    int nx = nxt[cand & 0x7FFF];
                    // A slot holding a position not older than cand was overwritten by a newer
                    // position with the same low 15 bits, so the chain ends.
                    if (nx >= cand) break;
                    cand = nx;
                }
            }
            int step = bl >= 3 ? bl : 1;
            if (bl >= 3) Match(o, bl, bd);
            else Lit(o, d[i0]);
            for (int j = 0; j < step; j++) {
                if (i0 + 2 < L) {
                    int h3 = ((d[i0] << 10) ^ (d[i0 + 1] << 5) ^ d[i0 + 2]) & 0x7FFF;
                    nxt[i0 & 0x7FFF] = head[h3];
                    head[h3] = i0;
                }
                i0++;
            }
        }
        Lit(o, 256);
        o.Flush();
        // Adler-32 of the uncompressed data, appended big-endian after the flushed final block, as
        // zlib requires.
        uint s1 = 1, s2 = 0;
        for (int i = 0; i < L; i++) {
            s1 = (s1 + d[i]) % 65521;
            s2 = (s2 + s1) % 65521;
        }
        uint ad = (s2 << 16) | s1;
        o.Byte((byte)(ad >> 24));
        o.Byte((byte)(ad >> 16));
        o.Byte((byte)(ad >> 8));
        o.Byte((byte)ad);
        var r = new byte[o.n];
        Buffer.BlockCopy(o.buf, 0, r, 0, o.n);
        return r;
    }
}

} // namespace
