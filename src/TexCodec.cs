/*
 * BMP and TGA readers decode to a top-down RGBA buffer, and EncodePng writes that as a PNG with a
 * signature, IHDR, one zlib-wrapped IDAT and IEND, using its own CRC-32 and Adler-32 helpers.
 * ToPngOrJpeg hands PNG and JPEG input back as the same array, tries BMP before TGA, and checks
 * the pixel buffer's size before encoding. Any exception on the way gives null.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace PeakSkin
{
    // Converts BMP and TGA texture data into PNG; PNG and JPEG are passed through unchanged.
    // Covers uncompressed BMP (BITMAPCOREHEADER/INFOHEADER, 24/32bpp, either orientation) and Targa
    // (uncompressed or RLE, 24/32bpp). Returns null when the bytes are not a supportable format.
    internal static class TexCodec
    {
        public static byte[] ToPngOrJpeg(byte[] raw)
        {
            if (raw == null || raw.Length < 8) return null;
            try
            {
                if (IsPng(raw) || IsJpeg(raw)) return raw;
                int w, h; byte[] rgbaDown;
                if (!TryBmp(raw, out w, out h, out rgbaDown) && !TryTga(raw, out w, out h, out rgbaDown)) return null;
                if (w <= 0 || h <= 0 || rgbaDown == null || rgbaDown.Length < w * h * 4) return null;
                return EncodePng(w, h, rgbaDown);
            }
            catch { return null; }
        }

        private static bool IsPng(byte[] b)
        {
            return b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
                && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A;
        }

        private static bool IsJpeg(byte[] b)
        {
            return b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
        }

        // Uncompressed Windows BMP.
        private static bool TryBmp(byte[] b, out int w, out int h, out byte[] rgba)
        {
            w = h = 0; rgba = null;
            if (b.Length < 26) return false;
            if (b[0] != 'B' || b[1] != 'M') return false;
            // Bytes 10-13 hold the pixel data offset and 14-17 the DIB header size, which picks
            // the layout read below.
            int off = BitConverter.ToInt32(b, 10);
            int hdrSize = BitConverter.ToInt32(b, 14);
            int W, H, bpp, comp;
            // A 12-byte core header has 16-bit width, height and bit count at 18, 20 and 24;
            // 40-byte and larger headers have 32-bit width and height at 18 and 22, bit count at
            // 28 and compression at 30.
            if (hdrSize == 12) { W = BitConverter.ToInt16(b, 18); H = BitConverter.ToInt16(b, 20); bpp = BitConverter.ToInt16(b, 24); comp = 0; }
            else if (hdrSize >= 40 && b.Length >= 54) { W = BitConverter.ToInt32(b, 18); H = BitConverter.ToInt32(b, 22); bpp = BitConverter.ToInt16(b, 28); comp = BitConverter.ToInt32(b, 30); }
            else return false;
            if (comp != 0) return false;
            if (bpp != 24 && bpp != 32) return false;
            // A negative height marks rows stored top to bottom; otherwise the first stored row is
            // the bottom of the image.
            bool topDown = H < 0; if (topDown) H = -H;
            if (W <= 0 || H <= 0) return false;
            if ((long)W * H > 64L * 1024 * 1024) return false;
            // Stored rows are padded to a multiple of 4 bytes: W = 3 at 24 bpp gives (72 + 31) /
            // 32 * 4 = 12 bytes, 9 of pixels and 3 of padding.
            int rowStride = ((W * bpp + 31) / 32) * 4;
            if (off < 14 + hdrSize) return false;
            if ((long)off + (long)rowStride * H > b.Length) return false;
            var o = new byte[W * H * 4];
            int alphaAny = 0;
            for (int y = 0; y < H; y++)
            {
                int srcRow = off + (topDown ? y : (H - 1 - y)) * rowStride;
                int dst = y * W * 4;
                for (int x = 0; x < W; x++)
                {
                    int s = srcRow + x * (bpp >> 3);
                    // BMP keeps blue, green, red and, at 32 bpp, alpha; the output order is red,
                    // green, blue, alpha.
                    o[dst] = b[s + 2]; o[dst + 1] = b[s + 1]; o[dst + 2] = b[s + 0];
                    byte a = (bpp == 32) ? b[s + 3] : (byte)255;
                    if (bpp == 32) alphaAny += a;
                    o[dst + 3] = a;
                    dst += 4;
                }
            }
            // When the summed alpha is zero, as when every alpha byte is zero, all pixels are made
            // opaque rather than fully transparent.
            if (bpp == 32 && alphaAny == 0) { for (int i = 3; i < o.Length; i += 4) o[i] = 255; }
            w = W; h = H; rgba = o;
            return true;
        }

        // Targa.
        private static bool TryTga(byte[] b, out int w, out int h, out byte[] rgba)
        {
            w = h = 0; rgba = null;
            if (b.Length < 18) return false;
            // Byte 0 is the image-ID length, byte 1 must be 0 (no colour map), and byte 2 must be
            // type 2, uncompressed truecolour, or type 10, its RLE form.
            int idLen = b[0]; byte palette = b[1]; int imageType = b[2];
            if (palette != 0) return false;
            bool rle;
            if (imageType == 2) rle = false;
            else if (imageType == 10) rle = true;
            else return false;
            int W = b[12] | (b[13] << 8), H = b[14] | (b[15] << 8);
            int bpp = b[16]; int descr = b[17];
            if (bpp != 24 && bpp != 32) return false;
            if (W <= 0 || H <= 0) return false;
            if ((long)W * H > 64L * 1024 * 1024) return false;
            long dataOff = 18L + idLen; if (dataOff >= b.Length) return false;
            int bpp8 = bpp >> 3;
            int total = W * H;
            var o = new byte[total * 4];
            int pos = (int)dataOff, filled = 0, alphaAny = 0;
            while (filled < total)
            {
                int runLen = 1; bool repeat = false;
                if (rle)
                {
                    if (pos >= b.Length) break;
                    byte hdr = b[pos++];
                    // The packet header's low 7 bits plus one give 1 to 128 pixels; with the top
                    // bit set one pixel follows and is repeated, otherwise that many literal
                    // pixels follow. For example 0x83 means four copies and 0x03 four literals.
                    runLen = (hdr & 0x7F) + 1;
                    repeat = (hdr & 0x80) != 0;
                }
                // Uncompressed data goes through here one pixel per pass; every run is clipped so
                // it cannot write past the last pixel.
                if (filled + runLen > total) runLen = total - filled;
                if (repeat)
                {
                    if (pos + bpp8 > b.Length) break;
                    byte bCh = b[pos], gCh = b[pos + 1], rCh = b[pos + 2];
                    byte aCh = (bpp8 == 4) ? b[pos + 3] : (byte)255;
                    pos += bpp8;
                    if (bpp8 == 4) alphaAny += aCh * runLen;
                    for (int i = 0; i < runLen; i++)
                    {
                        int d = (filled + i) * 4;
                        o[d] = rCh; o[d + 1] = gCh; o[d + 2] = bCh; o[d + 3] = aCh;
                    }
                    filled += runLen;
                }
                else
                {
                    // A literal run cut off by the end of the data is shortened to the whole
                    // pixels left; with none left the loop ends and the filled check below rejects
                    // the image.
                    if (pos + (long)runLen * bpp8 > b.Length) { runLen = (b.Length - pos) / bpp8; if (runLen <= 0) break; }
                    for (int i = 0; i < runLen; i++)
                    {
                        int d = (filled + i) * 4;
                        o[d] = b[pos + 2]; o[d + 1] = b[pos + 1]; o[d + 2] = b[pos + 0];
                        byte aCh = (bpp8 == 4) ? b[pos + 3] : (byte)255;
                        if (bpp8 == 4) alphaAny += aCh;
                        o[d + 3] = aCh;
                        pos += bpp8;
                    }
                    filled += runLen;
                }
            }
            if (filled < total) return false;
            if (bpp8 == 4 && alphaAny == 0) { for (int i = 3; i < o.Length; i += 4) o[i] = 255; }
            // Descriptor bit 5 set means the first stored row is the top; otherwise rows are
            // swapped in place, top with bottom, so the output is top-down like the BMP reader's.
            bool topDown = (descr & 0x20) != 0;
            if (!topDown)
            {
                int rowW = W * 4;
                var tmp = new byte[rowW];
                for (int y = 0; y < H / 2; y++)
                {
                    int top = y * rowW, bottom = (H - 1 - y) * rowW;
                    Buffer.BlockCopy(o, top, tmp, 0, rowW);
                    Buffer.BlockCopy(o, bottom, o, top, rowW);
                    Buffer.BlockCopy(tmp, 0, o, bottom, rowW);
                }
            }
            w = W; h = H; rgba = o;
            return true;
        }

        // Minimal, dependency-free PNG writer: bit-depth 8, color type 6 (RGBA), no interlace.
        private static byte[] EncodePng(int width, int height, byte[] rgba)
        {
            int stride = width * 4;
            var raw = new byte[(stride + 1) * height];
            int p = 0;
            for (int y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0, so the row bytes go in unchanged.
                raw[p++] = 0;
                Buffer.BlockCopy(rgba, y * stride, raw, p, stride);
                p += stride;
            }
            var ms = new MemoryStream(raw.Length / 2 + 128);
            ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            WriteBe32(ihdr, 0, width); WriteBe32(ihdr, 4, height);
            ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
            WriteChunk(ms, "IHDR", ihdr, 0, 13);
            var deflated = new MemoryStream(raw.Length / 2 + 64);
            // IDAT needs a zlib stream but DeflateStream writes raw deflate, so the 2-byte zlib
            // header is written first and the big-endian Adler-32 of the uncompressed bytes last.
            // 0x78 0x01 passes the header check because 0x7801 = 30721 = 31 * 991.
            deflated.WriteByte(0x78); deflated.WriteByte(0x01);
            using (var ds = new DeflateStream(deflated, CompressionLevel.Fastest, true)) ds.Write(raw, 0, raw.Length);
            uint adl = Adler32(raw);
            deflated.WriteByte((byte)(adl >> 24)); deflated.WriteByte((byte)(adl >> 16));
            deflated.WriteByte((byte)(adl >> 8)); deflated.WriteByte((byte)adl);
            // GetBuffer avoids a copy; Length limits the chunk to the bytes written, not the spare
            // capacity.
            WriteChunk(ms, "IDAT", deflated.GetBuffer(), 0, (int)deflated.Length);
            WriteChunk(ms, "IEND", null, 0, 0);
            return ms.ToArray();
        }

        private static void WriteChunk(Stream s, string type, byte[] data, int off, int len)
        {
            // Chunk layout: length of the data alone, the type, the data, then a CRC-32 over type
            // and data that starts at 0xFFFFFFFF and is inverted at the end.
            var l = new byte[4]; WriteBe32(l, 0, len); s.Write(l, 0, 4);
            var t = new byte[4]; for (int i = 0; i < 4; i++) t[i] = (byte)type[i]; s.Write(t, 0, 4);
            if (len > 0) s.Write(data, off, len);
            uint c = Crc32(t, 0, 4, 0xFFFFFFFF);
            if (len > 0) c = Crc32(data, off, len, c);
            c ^= 0xFFFFFFFF;
            WriteBe32(l, 0, (int)c); s.Write(l, 0, 4);
        }

        private static void WriteBe32(byte[] b, int o, int v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        private static readonly uint[] CrcTable = BuildCrcTable();
        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : (c >> 1);
                t[n] = c;
            }
            return t;
        }
        private static uint Crc32(byte[] b, int off, int len, uint crc)
        {
            for (int i = 0; i < len; i++) crc = CrcTable[(crc ^ b[off + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
        private static uint Adler32(byte[] b)
        {
            uint a = 1, c = 0; int n = 0;
            while (n < b.Length)
            {
                // Sums are reduced modulo 65521 at least every 5552 bytes, the longest block for
                // which c cannot overflow 32 bits; the result packs c in the high 16 bits and a in
                // the low.
                int k = Math.Min(5552, b.Length - n);
                for (int i = 0; i < k; i++) { a += b[n + i]; c += a; }
                a %= 65521; c %= 65521; n += k;
            }
            return (c << 16) | a;
        }
    }
}
