// Stand-in for UnityEngine's PNG codec (Texture2D.EncodeToPNG/LoadImage, the webcam image): 8-bit, non-interlaced.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly uint[] crcTable = new uint[256];

        static Png()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                crcTable[n] = c;
            }
        }

        // Pixels are Unity-ordered: row 0 is the bottom row.
        public static byte[] Encode(Color32[] px, int w, int h)
        {
            var raw = new byte[h * (w * 4 + 1)];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
            WriteUInt(z, Adler32(raw));

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteUInt(ihdr, (uint)w); WriteUInt(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static Color32[] Decode(byte[] data, out int w, out int h)
        {
            // Any input that is not a PNG throws here. Unity's Texture2D.LoadImage also accepts
            // JPG data.
            if (data.Length < 8 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') throw new FormatException("not a PNG");
            int pos = 8, depth = 0, type = 0;
            w = h = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (int)ReadUInt(data, pos);
                string name = Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (name == "IHDR")
                {
                    w = (int)ReadUInt(data, start);
                    h = (int)ReadUInt(data, start + 4);
                    depth = data[start + 8];
                    type = data[start + 9];
                    if (depth != 8 || data[start + 12] != 0) throw new NotSupportedException("PNG: only 8-bit non-interlaced images");
                }
                else if (name == "PLTE") palette = Slice(data, start, len);
                else if (name == "tRNS") alpha = Slice(data, start, len);
                else if (name == "IDAT") idat.Write(data, start, len);
                else if (name == "IEND") break;
                pos = start + len + 4;
            }
            int ch = type == 0 || type == 3 ? 1 : type == 4 ? 2 : type == 2 ? 3 : type == 6 ? 4 : throw new NotSupportedException("PNG colour type " + type);
            int stride = w * ch;
            var raw = new byte[h * stride];
            idat.Position = 2;
            using (var d = new DeflateStream(idat, CompressionMode.Decompress))
            {
                var prev = new byte[stride];
                var line = new byte[stride];
                for (int y = 0; y < h; y++)
                {
                    int filter = d.ReadByte();
                    for (int got = 0; got < stride;)
                    {
                        int n = d.Read(line, got, stride - got);
                        if (n <= 0) throw new EndOfStreamException("PNG data ends early");
                        got += n;
                    }
                    Unfilter(filter, line, prev, ch);
                    Buffer.BlockCopy(line, 0, raw, y * stride, stride);
                    var t = prev; prev = line; line = t;
                }
            }
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * stride + x * ch;
                    Color32 c;
                    switch (type)
                    {
                        case 0: c = new Color32(raw[i], raw[i], raw[i], 255); break;
                        case 4: c = new Color32(raw[i], raw[i], raw[i], raw[i + 1]); break;
                        case 2: c = new Color32(raw[i], raw[i + 1], raw[i + 2], 255); break;
                        case 3:
                            int p = raw[i];
                            c = new Color32(palette[p * 3], palette[p * 3 + 1], palette[p * 3 + 2], alpha != null && p < alpha.Length ? alpha[p] : (byte)255);
                            break;
                        default: c = new Color32(raw[i], raw[i + 1], raw[i + 2], raw[i + 3]); break;
                    }
                    px[(h - 1 - y) * w + x] = c;
                }
            return px;
        }

        static void Unfilter(int filter, byte[] line, byte[] prev, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add;
                switch (filter)
                {
                    case 0: add = 0; break;
                    case 1: add = a; break;
                    case 2: add = b; break;
                    case 3: add = (a + b) / 2; break;
                    case 4:
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        add = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                        break;
                    default: throw new FormatException("PNG filter " + filter);
                }
                line[i] = (byte)(line[i] + add);
            }
        }

        static byte[] Slice(byte[] d, int start, int len)
        {
            var r = new byte[len];
            Buffer.BlockCopy(d, start, r, 0, len);
            return r;
        }

        static uint ReadUInt(byte[] d, int i) { return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]); }

        static void WriteUInt(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string name, byte[] body)
        {
            var head = Encoding.ASCII.GetBytes(name);
            WriteUInt(s, (uint)body.Length);
            s.Write(head, 0, 4);
            s.Write(body, 0, body.Length);
            uint c = 0xFFFFFFFF;
            foreach (var part in new[] { head, body })
                foreach (var b in part) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            WriteUInt(s, c ^ 0xFFFFFFFF);
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (var x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return b << 16 | a;
        }
    }
}
