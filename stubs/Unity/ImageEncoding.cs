// Stand-in for the engine's image encoders behind ImageConversion.EncodeToPNG/EncodeToJPG: a PNG
// (RGBA, unfiltered rows) and a baseline JPEG (YCbCr, no subsampling, fixed-length Huffman codes).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class ImageEncoding
    {
        // ---- PNG ----

        static uint[] s_crcTable;

        static uint Crc(byte[] data, int start, int count)
        {
            if (s_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + count; i++) crc = s_crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void BigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            BigEndian(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            BigEndian(s, Crc(body, 0, body.Length));
        }

        public static byte[] Png(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * 4];
                // Rows top first; the texture's row 0 is its bottom.
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        row[1 + x * 4] = c.r; row[2 + x * 4] = c.g; row[3 + x * 4] = c.b; row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var header = new MemoryStream();
            BigEndian(header, (uint)w);
            BigEndian(header, (uint)h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        // ---- JPEG ----

        static int[] s_zigzag;
        static float[,] s_cos;

        static void Tables()
        {
            if (s_zigzag != null) return;
            var zz = new int[64];
            int k = 0;
            for (int s = 0; s < 15; s++)
            {
                int lo = Math.Max(0, s - 7), hi = Math.Min(s, 7);
                for (int i = 0; i <= hi - lo; i++)
                {
                    int row = s % 2 == 1 ? lo + i : hi - i;
                    zz[k++] = row * 8 + (s - row);
                }
            }
            var c = new float[8, 8];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++)
                    c[u, x] = (u == 0 ? (float)Math.Sqrt(0.125) : 0.5f) * (float)Math.Cos((2 * x + 1) * u * Math.PI / 16);
            s_cos = c;
            s_zigzag = zz;
        }

        sealed class BitWriter
        {
            public readonly MemoryStream Out = new MemoryStream();
            int _acc, _count;

            public void Bits(int value, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    _acc = (_acc << 1) | ((value >> i) & 1);
                    if (++_count == 8) Flush();
                }
            }

            void Flush()
            {
                Out.WriteByte((byte)_acc);
                if (_acc == 0xFF) Out.WriteByte(0);
                _acc = 0;
                _count = 0;
            }

            public void End()
            {
                while (_count != 0) Bits(1, 1);
            }
        }

        static int Category(int v)
        {
            v = Math.Abs(v);
            int n = 0;
            while (v > 0) { n++; v >>= 1; }
            return n;
        }

        static void Value(BitWriter bw, int v, int cat)
        {
            if (cat > 0) bw.Bits(v >= 0 ? v : v + (1 << cat) - 1, cat);
        }

        public static byte[] Jpeg(Texture2D tex, int quality)
        {
            Tables();
            int w = Math.Max(1, tex.width), h = Math.Max(1, tex.height);
            Color32[] px = tex.width * tex.height > 0 ? tex.GetPixels32() : new Color32[1];
            quality = Math.Max(1, Math.Min(100, quality));
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var q = new byte[64];
            for (int i = 0; i < 64; i++) q[i] = (byte)Math.Max(1, Math.Min(255, ((8 + i) * scale + 50) / 100));

            var o = new MemoryStream();
            void Marker(int m, params byte[] data)
            {
                o.WriteByte(0xFF); o.WriteByte((byte)m);
                o.WriteByte((byte)((data.Length + 2) >> 8)); o.WriteByte((byte)(data.Length + 2));
                o.Write(data, 0, data.Length);
            }
            o.WriteByte(0xFF); o.WriteByte(0xD8);
            Marker(0xE0, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);
            var dqt = new byte[65];
            Array.Copy(q, 0, dqt, 1, 64);
            Marker(0xDB, dqt);
            Marker(0xC0, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0);
            // Huffman tables with codes of one length: DC categories 0-11 in 4 bits; AC symbols
            // (EOB, ZRL, then run/size 0x01-0xFA) in 8 bits, each code its symbol's index.
            var dht = new MemoryStream();
            dht.WriteByte(0x00);
            for (int len = 1; len <= 16; len++) dht.WriteByte((byte)(len == 4 ? 12 : 0));
            for (int s = 0; s < 12; s++) dht.WriteByte((byte)s);
            dht.WriteByte(0x10);
            for (int len = 1; len <= 16; len++) dht.WriteByte((byte)(len == 8 ? 162 : 0));
            dht.WriteByte(0x00); dht.WriteByte(0xF0);
            for (int r = 0; r < 16; r++) for (int s = 1; s <= 10; s++) dht.WriteByte((byte)((r << 4) | s));
            Marker(0xC4, dht.ToArray());
            Marker(0xDA, 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0);

            var bw = new BitWriter();
            var prev = new int[3];
            var block = new float[3][] { new float[64], new float[64], new float[64] };
            var tmp = new float[64];
            for (int by = 0; by < h; by += 8)
            {
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                    {
                        // Rows top first; the texture's row 0 is its bottom. Edges repeat the last pixel.
                        int ty = h - 1 - Math.Min(by + y, h - 1);
                        for (int x = 0; x < 8; x++)
                        {
                            Color32 c = px[Math.Min(ty * w + Math.Min(bx + x, w - 1), px.Length - 1)];
                            block[0][y * 8 + x] = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b - 128f;
                            block[1][y * 8 + x] = -0.1687f * c.r - 0.3313f * c.g + 0.5f * c.b;
                            block[2][y * 8 + x] = 0.5f * c.r - 0.4187f * c.g - 0.0813f * c.b;
                        }
                    }
                    for (int comp = 0; comp < 3; comp++) EncodeBlock(bw, block[comp], tmp, q, ref prev[comp]);
                }
            }
            bw.End();
            bw.Out.WriteTo(o);
            o.WriteByte(0xFF); o.WriteByte(0xD9);
            return o.ToArray();
        }

        static void EncodeBlock(BitWriter bw, float[] f, float[] tmp, byte[] q, ref int prevDc)
        {
            float[,] c = s_cos;
            // Rows, then columns: F = C f C^T.
            for (int y = 0; y < 8; y++)
                for (int u = 0; u < 8; u++)
                {
                    float sum = 0f;
                    for (int x = 0; x < 8; x++) sum += c[u, x] * f[y * 8 + x];
                    tmp[y * 8 + u] = sum;
                }
            var coef = new int[64];
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    float sum = 0f;
                    for (int y = 0; y < 8; y++) sum += c[v, y] * tmp[y * 8 + u];
                    coef[v * 8 + u] = (int)Math.Round(sum);
                }
            int dc = (int)Math.Round((double)coef[0] / q[0]);
            int diff = dc - prevDc;
            prevDc = dc;
            int cat = Category(diff);
            bw.Bits(cat, 4);
            Value(bw, diff, cat);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int a = (int)Math.Round((double)coef[s_zigzag[k]] / q[k]);
                if (a == 0) { run++; continue; }
                for (; run > 15; run -= 16) bw.Bits(1, 8);
                int s = Category(a);
                bw.Bits(2 + run * 10 + s - 1, 8);
                Value(bw, a, s);
                run = 0;
            }
            if (run > 0) bw.Bits(0, 8);
        }
    }
}
