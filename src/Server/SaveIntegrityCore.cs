using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Server
{
    // A per-chunk ledger of world changes and the world saves that wrote them. A block whose changes no
    // save has written stays pending; pending blocks that stay so too long are reported, not refused.
    // This core holds the ledger and the decisions; the game types live in the plugin.
    public sealed class SaveIntegrityCore
    {
        public const int Blocks = 64; // 64: one store block = one world chunk column

        // One store block = one world chunk column (8x8 zones). Block coordinates run 0..63 on each axis;
        // a zone outside the grid has no key (-1).
        public static int KeyOfZone(int zoneX, int zoneY)
        {
            // Zone -256 falls in block 0 and zone 255 in block 63. The shift rounds toward minus
            // infinity, so zone -257 gives -1 and is rejected below.
            int x = (zoneX + 256) >> 3;
            int y = (zoneY + 256) >> 3;
            if (x < 0 || x >= Blocks || y < 0 || y >= Blocks) return -1;
            // X sits in the low byte and y from bit 8 up: zone (10, -3) gives x 33, y 31, key 33 |
            // 31 << 8 = 7969.
            return x | (y << 8);
        }

        /// <summary>
        /// Reads the sector as rows of 512: sector % 512 is the column and sector / 512 the row,
        /// each divided by 8 into blocks. Sector 1000 gives column 488 and row 1, so key 61. Unlike
        /// KeyOfZone it has no -1 case.
        /// </summary>
        public static int KeyOfSector(uint sector) { return (int)(sector % 512u / 8u) | ((int)(sector / 512u / 8u) << 8); }

        // The first zone of a store block's chunk column (the monitor's zone lists and its owner lookup are in zones).
        public static void ZoneOfKey(int key, out int zoneX, out int zoneY)
        {
            // Inverse of KeyOfZone down to the block's lowest zone: key 7969 gives zone (8, -8),
            // the first of the block holding (10, -3).
            zoneX = (key & 255) * 8 - 256;
            zoneY = (key >> 8) * 8 - 256;
        }

        // The store blocks one chunk column is made of: 1 << size blocks on each side, clipped to the grid -
        // a coarse chunk can reach past the edge.
        public static IEnumerable<int> BlocksOfChunk(int chunk, int size)
        {
            // Size 0 is a single block and size 2 is up to 4x4. Only the far edge is clipped; a
            // chunk at or past 64 on an axis yields nothing.
            int n = 1 << size;
            int bx = chunk & 255, by = chunk >> 8;
            for (int y = by; y < by + n && y < Blocks; y++)
                for (int x = bx; x < bx + n && x < Blocks; x++)
                    yield return x | (y << 8);
        }

        public sealed class Block
        {
            public long Changes;        // dirty marks (received changes, spawns) seen this run
            public long Writes;         // world saves that have written the block
            /// <summary>
            /// -1 in these time fields means never.
            /// </summary>
            public double LastChange = -1;   // last mark, real time
            public double FirstPending = -1; // the world has changes since this mark that no save has written
            public double LastWrite = -1;
            public int Players;         // players counted in the block (last scan)
            public int Zdos;            // persistent ZDOs in the block, loaded (last scan)
            public double AlertedAt = -1;
            public bool Remarked;       // a mended block reached the world file this run
        }

        private readonly Dictionary<int, Block> _blocks = new Dictionary<int, Block>();
        private readonly HashSet<int> _pending = new HashSet<int>();

        public double LastSaveStart = -1, LastSaveEnd = -1; // seconds of the run
        public int SavesCompleted;
        public int SavesFailed;
        public long RemarkedTotal;

        public Block Get(int key, bool create)
        {
            Block b;
            if (_blocks.TryGetValue(key, out b)) return b;
            if (!create) return null;
            return _blocks[key] = new Block();
        }

        public IEnumerable<KeyValuePair<int, Block>> All { get { return _blocks; } }
        public IReadOnlyCollection<int> Pending { get { return _pending; } }

        // At least one changed object went in: pending until a save has written this block afterwards.
        public void NoteChange(int key, double now)
        {
            if (key < 0) return;
            var b = Get(key, true);
            b.LastChange = now;
            b.Changes++;
            // Only the first unsaved change sets FirstPending and later ones leave it, so a
            // block's age runs from its oldest change no save has written.
            if (b.FirstPending < 0) { b.FirstPending = now; _pending.Add(key); }
        }

        // A world save has gone through. A block changed after the save had begun stays pending, from the
        // save's start on: that save's snapshot has already left the change out.
        public void SaveCompleted(double start, double end, IEnumerable<int> written)
        {
            LastSaveStart = start; LastSaveEnd = end; SavesCompleted++;
            foreach (int key in written)
            {
                // A written block the ledger has not seen yet is created, so Writes counts every
                // save of it; a block that is not pending only records the write.
                var b = Get(key, true);
                b.LastWrite = end; b.Writes++;
                // Example: a save running from 100 to 130, with a change at 110, leaves
                // FirstPending at 100.
                if (b.FirstPending >= 0) { if (b.LastChange <= start) { b.FirstPending = -1; b.AlertedAt = -1; b.Remarked = false; _pending.Remove(key); } else b.FirstPending = start; }
            }
        }

        // The plugin has rewritten the block's save itself (mended), which is the same as a save containing it.
        public void ClearPending(int key)
        {
            var b = Get(key, false);
            if (b == null) return;
            // An unknown key has nothing pending. Writes and LastWrite are left as they were.
            b.FirstPending = -1; b.AlertedAt = -1; _pending.Remove(key);
        }

        public void SaveFailed() { SavesFailed++; }

        // One scan of who and what is out there: players and persistent ZDO counts per block. Blocks the
        // scan does not name are reset to zero.
        public void SetScan(IDictionary<int, int> players, IDictionary<int, int> zdos)
        {
            // Everything is zeroed first, so a block the players have all left drops to zero
            // instead of keeping its old count.
            foreach (var kv in _blocks) { kv.Value.Players = 0; kv.Value.Zdos = 0; }
            foreach (var kv in zdos) Get(kv.Key, true).Zdos = kv.Value;
            foreach (var kv in players) Get(kv.Key, true).Players = kv.Value;
        }

        // Blocks that contain a player, in ascending key order.
        public List<int> PlayerBlocks()
        {
            // Sorted so the list stays stable between calls; PickFull's cursor indexes into it.
            return _blocks.Where(kv => kv.Value.Players > 0).Select(kv => kv.Key).OrderBy(k => k).ToList();
        }

        // Blocks pending at least the given minutes that a save begun since has not cleared, or pending
        // twice as long whatever the saves did.
        public List<int> Stale(double now, double minutes)
        {
            var result = new List<int>();
            foreach (int key in _pending)
            {
                // Every pending key has a block: NoteChange creates it before adding the key.
                var b = _blocks[key];
                double age = now - b.FirstPending;
                if (age < minutes * 60) continue;
                // LastSaveStart moves only when a save completes, so the first test asks whether a
                // finished save began after the block went pending. A block changed during the
                // last save has FirstPending equal to that save's start, so that save alone never
                // makes it stale. Example with minutes 5: reported from 300 s if such a save
                // exists, and from 600 s in any case.
                if (LastSaveStart > b.FirstPending || age >= minutes * 120) result.Add(key);
            }
            result.Sort();
            return result;
        }

        // The stale blocks not reported yet, or last reported at least repeatMinutes ago.
        public List<int> TakeAlerts(double now, double minutes, double repeatMinutes)
        {
            var result = new List<int>();
            foreach (int key in Stale(now, minutes))
            {
                var b = _blocks[key];
                // AlertedAt is reset when a save or a mend clears the block, so a block that goes
                // pending again alerts at once. Example with repeatMinutes 10: alerted at 600 s,
                // then not again before 1200 s.
                if (b.AlertedAt >= 0 && now - b.AlertedAt < repeatMinutes * 60) continue;
                b.AlertedAt = now; result.Add(key);
            }
            return result;
        }

        // Pending blocks that the game has not marked for its next save. Blocks pending for less than the
        // grace period are left out.
        public List<int> MissingMarks(double now, double graceSeconds, Func<int, bool> isMarked)
        {
            var result = new List<int>();
            foreach (int key in _pending)
            {
                var b = _blocks[key];
                // isMarked is called only for pending blocks past the grace period.
                if (now - b.FirstPending >= graceSeconds && !isMarked(key)) result.Add(key);
            }
            return result;
        }

        // Picks the blocks this answer's full snapshot covers from those given, in a stable order, at most
        // budget ZDOs per call. Pending blocks first, then the rest in order from the cursor; at least one
        // block per answer, so a single block over the budget still moves the sweep on. cursor persists
        // across answers.
        public static List<int> PickFull(IList<int> playerBlocks, Func<int, int> zdosOf, Func<int, bool> pending, long budget, ref int cursor)
        {
            var picked = new List<int>();
            if (playerBlocks.Count == 0) return picked;
            long total = 0;
            // Pending blocks all go in whatever the budget, and their ZDOs count against it, so a
            // large pending load can leave room for just the one forced block below.
            foreach (int key in playerBlocks.Where(pending)) { picked.Add(key); total += zdosOf(key); }
            var rest = playerBlocks.Where(k => !pending(k)).ToList();
            if (rest.Count == 0) return picked;
            // The rest list shrinks when players leave; an out-of-range cursor starts over at 0.
            if (cursor < 0 || cursor >= rest.Count) cursor = 0;
            int i = 0;
            for (; i < rest.Count; i++)
            {
                int key = rest[(cursor + i) % rest.Count];
                long zdos = zdosOf(key);
                // A budget of 0 or less means no limit; i > 0 lets the first block through even
                // when it alone is over.
                if (budget > 0 && total + zdos > budget && i > 0) break;
                picked.Add(key); total += zdos;
            }
            // Example: 5 blocks in rest, cursor 3, room for three: picks rest[3], rest[4], rest[0]
            // and leaves the cursor at 1. When all fit, the cursor comes back to where it was.
            cursor = (cursor + i) % rest.Count;
            return picked;
        }
    }
}
