using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;
using ValheimMMO.Core;
using Object = UnityEngine.Object;

namespace ValheimMMO.Server
{
    /// <summary>
    /// The world map as a PNG, coloured by biome with WorldGenerator.GetBiome, rendered on
    /// the server a slice per frame and cached on disk per world seed. Clients request it
    /// and receive the PNG.
    /// </summary>
    public static class WorldMapRender
    {
        public const int Size = 1024;
        /// <summary>
        /// 2 × 12288 / 1024 gives 24 m per pixel.
        /// </summary>
        public const float Extent = 12288f; // half the rendered side, in metres

        private const double BudgetMs = 3.0;

        /// <summary>
        /// Non-null means a render is in progress. Tick does nothing while it is null.
        /// </summary>
        private static byte[] _rgb;
        private static int _next;           // next pixel to render
        /// <summary>
        /// Taken when the render starts, and the file is named by it when the render finishes.
        /// </summary>
        private static int _seed;
        private static string _error;       // a finished failure, reported once then cleared

        private static readonly Color32 Ocean = new Color32(0x1f, 0x4e, 0x79, 0xff);

        private static string PathFor(int seed) =>
            Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"),
                         "worldmap_" + seed + ".png");

        /// <summary>For the "worldmap" command. Returns a ready result or "not yet"; the
        /// first call starts the render. Throws when there is no world to render rather
        /// than answering with an image of nothing.</summary>
        public static object Request()
        {
            if (WorldGenerator.instance == null || ZNet.instance == null)
                throw new InvalidOperationException("the world is not loaded yet");
            int seed = WorldGenerator.instance.GetSeed();
            var path = PathFor(seed);
            // The cached file always wins, so each seed is rendered once until its file is
            // removed.
            if (File.Exists(path))
                return new { Ready = true, Size, Extent, seed,
                             Png = Convert.ToBase64String(File.ReadAllBytes(path)) };

            // The error is reported once. The next request starts a fresh render.
            if (_error != null)
            {
                string why = _error;
                _error = null;
                throw new InvalidOperationException(why);
            }
            // Only the first request allocates 1024 × 1024 × 3 = 3,145,728 bytes and starts at
            // pixel 0; later requests only report progress.
            if (_rgb == null) { _rgb = new byte[Size * Size * 3]; _next = 0; _seed = seed; }
            // Computed in float. 524,288 of 1,048,576 pixels gives 50.
            return new { Ready = false, Waiting = true,
            Percent = Mathf.Round(100f * _next / (Size * Size))};
        }

        /// <summary>
        /// Renders the pending map for at most BudgetMs per call; once every pixel is
        /// coloured the PNG is written and the render ends. A pixel is 24 m across.
        /// </summary>
        public static void Tick()
        {
            if (_rgb == null) return;
            // An unloaded world abandons the render without recording an error.
            if (WorldGenerator.instance == null) { _rgb = null; return; }   // world lost underneath us
            try
            {
                var clock = Stopwatch.StartNew();
                int total = Size * Size;
                float step = 2 * Extent / Size;
                while (_next < total)
                {
                    // Row-major from the top: y = 0 is the largest z.
                    int x = _next % Size, y = _next / Size;
                    // Pixel centres: x = 0 gives 0.5 × 24 − 12288 = −12276 m.
                    var c = Colour((x + 0.5f) * step - Extent, Extent - (y + 0.5f) * step);
                    int p = _next * 3;
                    _rgb[p] = c.r; _rgb[p + 1] = c.g; _rgb[p + 2] = c.b;
                    _next++;
                    // The clock is read every 256 pixels.
                    if ((_next & 255) == 0 && clock.Elapsed.TotalMilliseconds > BudgetMs) return;
                }
                var path = PathFor(_seed);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Written under a temporary name and then moved, because File.Exists on the final
                // path is the ready test; a partial file must never appear there.
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, EncodePng(_rgb, Size, Size));
                // On .NET Framework, File.Move throws when the target exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                _rgb = null;
                Plugin.Log.LogInfo("WorldMapRender: " + path);
            }
            catch (Exception ex)
            {
                // Any failure, including a disk write, abandons the whole render; the message is
                // kept for the next Request.
                _error = "world map render failed: " + ex.Message;
                _rgb = null;
            }
        }

        // Beyond this radius the map is open sea.
        private const float OceanBeyond = 10600f;

        private static Color32 Colour(float wx, float wz)
        {
            // Squared distances avoid a square root. The corners of the 12288 m square lie beyond
            // 10600 m, so they are always sea.
            if (wx * wx + wz * wz > OceanBeyond * OceanBeyond)
                return Ocean;
            switch (WorldGenerator.instance.GetBiome(wx, wz))
            {
                case Heightmap.Biome.Meadows:      return new Color32(0x7c, 0xb3, 0x42, 0xff);
                case Heightmap.Biome.BlackForest:  return new Color32(0x2e, 0x5a, 0x2a, 0xff);
                case Heightmap.Biome.Swamp:        return new Color32(0x5d, 0x6b, 0x3a, 0xff);
                case Heightmap.Biome.Mountain:     return new Color32(0xe8, 0xee, 0xf2, 0xff);
                case Heightmap.Biome.Plains:       return new Color32(0xd9, 0xc3, 0x5f, 0xff);
                case Heightmap.Biome.Mistlands:    return new Color32(0x6a, 0x5a, 0x8c, 0xff);
                case Heightmap.Biome.AshLands:     return new Color32(0xa3, 0x3a, 0x2a, 0xff);
                case Heightmap.Biome.DeepNorth:    return new Color32(0xcf, 0xe3, 0xee, 0xff);
                // Any biome not listed is drawn as ocean.
                default:                           return Ocean;
            }
        }

        /// <summary>The cached world map with every pixel the player has not explored
        /// darkened. explored is a size x size bitmap, bottom row first. Null while no
        /// map has been rendered for this world.</summary>
        public static byte[] Masked(byte[] explored, int size)
        {
            if (WorldGenerator.instance == null) return null;
            int seed = WorldGenerator.instance.GetSeed();
            if (_world == null || _worldSeed != seed)
            {
                var f = PathFor(seed);
                if (!File.Exists(f)) return null;
                // Reads back only the exact form EncodePng writes.
                _world = DecodeOwnPng(File.ReadAllBytes(f), Size, Size);
                _worldSeed = seed;
            }
            var px = new byte[3145728];   // Size x Size RGB
            // Integer ratio. A 2048 bitmap gives 2, and each map pixel is then seen if any cell of
            // its 2 × 2 block is; sizes up to 2047 give 1.
            int scale = Math.Max(1, size / Size);
            for (int py = 0; py < Size; py++)
                for (int px2 = 0; px2 < Size; px2++)
                {
                    bool seen = false;
                    for (int dy = 0; dy < scale && !seen; dy++)
                    {
                        // The bitmap is bottom row first and the map top row first, so py = 0
                        // reads bitmap row size − 1.
                        int ey = size - 1 - (py * scale + dy);
                        for (int dx = 0; dx < scale && !seen; dx++)
                        {
                            int ei = ey * size + px2 * scale + dx;
                            // An index outside the bitmap counts as unexplored, so a short array
                            // darkens the rest.
                            seen = ei >= 0 && ei < explored.Length && explored[ei] != 0;
                        }
                    }
                    int o = (py * Size + px2) * 3;
                    if (seen)
                    {
                        px[o] = _world[o]; px[o + 1] = _world[o + 1]; px[o + 2] = _world[o + 2];
                    }
                    else { px[o] = 10; px[o + 1] = 8; px[o + 2] = 6; }
                }
            return EncodePng(px, Size, Size);
        }
        private static byte[] _world;
        private static int _worldSeed;
        private static byte[] DecodeOwnPng(byte[] png, int w, int h)
        {
            // IDAT chunks in sequence: 2 bytes of zlib header, the rest is raw
            // deflate; rows back to back because there is no interlacing.
            var idat = new MemoryStream();
            // Skips the 8-byte PNG signature.
            int i = 8;
            while (i + 8 <= png.Length)
            {
                int len = (png[i] << 24) | (png[i + 1] << 16) | (png[i + 2] << 8) | png[i + 3];
                if (Encoding.ASCII.GetString(png, i + 4, 4) == "IDAT")
                    idat.Write(png, i + 8, len);
                // 12 = 4 length + 4 type + 4 CRC. The CRC is not checked.
                i += 12 + len;
            }
            idat.Position = 2;
            // One filter byte precedes each row: (1024 × 3 + 1) × 1024 = 3,146,752 bytes.
            var raw = new byte[(w * 3 + 1) * h];
            using (var d = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = d.Read(raw, got, raw.Length - got)) > 0) got += n;
            }
            var rgb = new byte[w * h * 3];
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(raw, y * (w * 3 + 1) + 1, rgb, y * w * 3, w * 3);
            return rgb;
        }

        /// <summary>Row-filtered (none) 8-bit RGB PNG, not interlaced; DecodeOwnPng reads
        /// back exactly this form.</summary>
        private static byte[] EncodePng(byte[] rgb, int w, int h)
        {
            // The new array is zeroed, so every row's filter byte is 0, meaning no filter.
            var raw = new byte[(w * 3 + 1) * h];
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(rgb, y * w * 3, raw, y * (w * 3 + 1) + 1, w * 3);

            // A minimal zlib stream: 0x78 0x9c header, deflate blocks from
            // System.IO.Compression.DeflateStream, then the Adler-32 of the
            // raw bytes big-endian.
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9c);
            // leaveOpen keeps z writable after the deflate stream is disposed; disposal flushes
            // the final block before the checksum is appended.
            using (var d = new DeflateStream(z, CompressionMode.Compress, true))
                d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            // Adler-32 over the uncompressed bytes, filter bytes included; 65521 is the largest
            // prime below 65536.
            foreach (byte c in raw) { a = (a + c) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            z.WriteByte((byte)(adler >> 24)); z.WriteByte((byte)(adler >> 16));
            z.WriteByte((byte)(adler >> 8)); z.WriteByte((byte)adler);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            Be(ihdr, 0, (uint)w); Be(ihdr, 4, (uint)h);
            // Bytes 10 to 12 stay 0: standard compression, standard filtering, no interlace.
            ihdr[8] = 8; ihdr[9] = 2;   // 8-bit RGB, no interlace
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        private static void Be(byte[] to, int at, uint v)
        { to[at] = (byte)(v >> 24); to[at + 1] = (byte)(v >> 16); to[at + 2] = (byte)(v >> 8); to[at + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; Be(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            var td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, td, 4, data.Length);
            s.Write(td, 0, td.Length);
            // The CRC covers type and data, not the length.
            var crc = new byte[4]; Be(crc, 0, Crc32(td));
            s.Write(crc, 0, 4);
        }

        private static uint[] _table;
        private static uint Crc32(byte[] data)
        {
            // Built once on first use from the reflected CRC-32 polynomial PNG uses.
            if (_table == null)
            {
                var t = new uint[256];
                for (uint k = 0; k < 256; k++)
                {
                    uint c = k;
                    for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                    t[k] = c;
                }
                _table = t;
            }
            // The initial value and the final XOR are both all ones, as CRC-32 requires.
            uint crc = 0xffffffff;
            foreach (byte d in data) crc = _table[(crc ^ d) & 0xff] ^ (crc >> 8);
            return crc ^ 0xffffffff;
        }
    }
}
