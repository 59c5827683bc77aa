using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValheimMMO.World
{
    /// <summary>
    /// Reads a world's chunk backup directory without any game types. Read-only.
    /// The newest '_main.N.chunks' is the index: short version, int id, int count, then per entry
    /// ushort index, byte size, uint version, int count. Each '.chunk' file holds a short version,
    /// an int object count and the objects; an object starts with ushort flags, then its position,
    /// prefab, optional rotation and its data sections.
    /// </summary>
    public static class WorldBackupReader
    {
        /// <summary>The game's stable string hash, reimplemented.</summary>
        public static int StableHash(string s)
        {
            // Two running hashes, one over the even-indexed characters and one over the odd ones.
            // The loop stops at the end of the string or at the first '\0' character.
            int a = 5381, b = 5381;
            for (int i = 0; i < s.Length && s[i] != 0; i += 2)
            {
                // '+' binds tighter than '^', so this is (a * 33) xor character.
                a = (a << 5) + a ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == 0) break;
                b = (b << 5) + b ^ s[i + 1];
            }
            // Overflow wraps around in the default unchecked context, and the game's hash relies
            // on that.
            return a + b * 1566083941;
        }

        public sealed class Chunk
        {
            public ushort Index;        // 16 bit index
            public byte Size;           // 0 one zone, 1 four zones, ...
            public uint Version;
            public int Count;           // item count from the index file
            public string File;         // full path of the corresponding .chunk
        }

        /// <summary>Entries of the newest '_main.N.chunks' in the directory.</summary>
        public static System.Collections.Generic.List<Chunk> Index(string dir)
        {
            // N is compared as a number, so '_main.10.chunks' wins over '_main.9.chunks'. A plain
            // string order would pick 9. The anchored pattern skips names with anything after
            // '.chunks'.
            var idx = Directory.GetFiles(dir, "_main.*.chunks")
                .Select(f => new { f, m = Regex.Match(Path.GetFileName(f), @"^_main\.(\d+)\.chunks$") })
                .Where(x => x.m.Success).OrderBy(x => long.Parse(x.m.Groups[1].Value))
                .Select(x => x.f).LastOrDefault();
            // A directory without an index throws instead of returning an empty list.
            if (idx == null) throw new FileNotFoundException("no _main.N.chunks in " + dir);
            var list = new List<Chunk>();
            using (var r = new BinaryReader(File.OpenRead(idx)))
            {
                // The version and id are read only to step past them.
                short ver = r.ReadInt16(); int id = r.ReadInt32();
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    ushort index = r.ReadUInt16(); byte size = r.ReadByte();
                    uint version = r.ReadUInt32(); int cnt = r.ReadInt32();
                    // The row (high byte) and column (low byte) are written as two hex digits,
                    // then size and version in decimal. Index 0x0A05, size 1, version 3 gives
                    // '0a_05__1_3.chunk'.
                    list.Add(new Chunk { Index = index, Size = size, Version = version, Count = cnt,
                        File = Path.Combine(dir, string.Format("{0:x2}_{1:x2}__{2}_{3}.chunk", index >> 8, index & 255, size, version)) });
                }
            }
            return list;
        }

        /// Rectangle covered by a chunk in world meters: x0 x1 z0 z1.
        public static float[] Area(Chunk c)
        {
            // The low byte is the x column and the high byte the z row. Each step covers 8 zones
            // of 64 m, and zone centres sit on multiples of 64. With a low byte of 32 and Size 0,
            // cx is 0 and x runs from -32 to 480.
            int cx = (c.Index & 255) * 8 - 256, cz = (c.Index >> 8) * 8 - 256;
            // Zones per side: 8 for Size 0, 16 for Size 1.
            int sz = 8 << c.Size;
            return new[] { cx * 64f - 32f, cx * 64f - 32f + sz * 64f, cz * 64f - 32f, cz * 64f - 32f + sz * 64f };
        }

        public sealed class Obj
        {
            public float X, Y, Z; public int Prefab; public bool Persistent; public long Creator;
            public Dictionary<int, byte[]> Bytes;
        }

        /// Objects of all chunks within radius meters of a point.
        public static List<Obj> Near(string dir, float x, float z, float radius)
        {
            var objs = new List<Obj>();
            foreach (var c in Index(dir))
            {
                if (c.Index == 1 && c.Size == 0) continue;
                var a = Area(c);
                // First a cheap rectangle test, widened by the radius, so only chunks that can
                // hold a hit are read. After that, each object gets the exact circle test.
                if (x < a[0] - radius || x > a[1] + radius || z < a[2] - radius || z > a[3] + radius) continue;
                foreach (var o in ReadChunk(c.File))
                    if ((o.X - x) * (o.X - x) + (o.Z - z) * (o.Z - z) <= radius * radius) objs.Add(o);
            }
            return objs;
        }

        /// <summary>
        /// Lazy: the file opens when enumeration starts and closes when it ends or is disposed. A
        /// missing or truncated file throws during enumeration.
        /// </summary>
        public static IEnumerable<Obj> ReadChunk(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                r.ReadInt16(); int cnt = r.ReadInt32();
                for (int i = 0; i < cnt; i++) yield return ReadObj(r);
            }
        }

        static int NumItems(BinaryReader r)
        {
            int n = r.ReadByte();
            // A set high bit adds a second byte. Bytes 0x81 0x02 give (1 << 8) | 2 = 258. A single
            // byte counts up to 127.
            if ((n & 128) != 0) n = ((n & 127) << 8) | r.ReadByte();   // high bit set: 15 bit count
            return n;
        }

        static Obj ReadObj(BinaryReader r)
        {
            ushort flags = r.ReadUInt16();
            var o = new Obj { Persistent = (flags & 256) != 0 };
            // The compact form has no height, so Y stays 0.
            if ((flags & 8192) != 0) { o.X = r.ReadInt16(); o.Z = r.ReadInt16(); }   // short x and z only
            else { o.X = r.ReadSingle(); o.Y = r.ReadSingle(); o.Z = r.ReadSingle(); }
            o.Prefab = r.ReadInt32();
            // A rotation is either one ushort with the high bit set or two ushorts.
            if ((flags & 4096) != 0 && (r.ReadUInt16() & 32768) == 0) r.ReadUInt16();          // nonzero rotation
            // Every section below has to be read in this order even when its values are discarded.
            // There are no lengths that would allow skipping it.
            if ((flags & 255) == 0) return o;                                      // no custom ids and data
            if ((flags & 1) != 0) { r.ReadByte(); r.ReadInt32(); }                  // owner and revision

            int cnt;
            if ((flags & 2) != 0) { cnt = NumItems(r); for (; cnt > 0; cnt--) { r.ReadInt32(); r.ReadSingle(); } }              // floats
            if ((flags & 4) != 0) { cnt = NumItems(r); for (; cnt > 0; cnt--) { r.ReadInt32(); r.ReadBytes(12); } }             // vectors
            if ((flags & 8) != 0) { cnt = NumItems(r); for (; cnt > 0; cnt--) { r.ReadInt32(); r.ReadBytes(16); } }             // quats
            if ((flags & 16) != 0) { cnt = NumItems(r); for (; cnt > 0; cnt--) { r.ReadInt32(); r.ReadInt32(); } }              // ints
            if ((flags & 32) != 0)                                                 // longs (creator is the builder's id)
            {
                cnt = NumItems(r);
                // Creator stays 0 when the key is absent. If the key appears twice, the last value
                // wins.
                for (; cnt > 0; cnt--) { int k = r.ReadInt32(); long v = r.ReadInt64(); if (k == Creator) o.Creator = v; }
            }
            if ((flags & 64) != 0) { cnt = NumItems(r); for (; cnt > 0; cnt--) { r.ReadInt32(); r.ReadString(); } }            // strings
            if ((flags & 128) != 0)                                                 // byte arrays
            {
                o.Bytes = new Dictionary<int, byte[]>();
                cnt = NumItems(r);
                // A duplicate key keeps the later array.
                for (; cnt > 0; cnt--) { int k = r.ReadInt32(); o.Bytes[k] = r.ReadBytes(r.ReadInt32()); }
            }
            return o;
        }

        static readonly int Creator = StableHash("creator");
    }
}
