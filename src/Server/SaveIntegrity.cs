/*
 * Watches the world save from outside the game. Harmony postfixes on object changes feed per-block
 * change times into the SaveIntegrityCore book, and the save hooks queue each finished or failed
 * save along with the blocks its chunk list wrote. Once armed, Tick drains that queue into the
 * book, runs the sliced player scan, checks chunk coverage after each good save, re-marks blocks
 * whose change went unmarked and, every 15 s, raises stale alerts and may force a save. Marking
 * writes straight into the game's dirty-chunk sets through reflection, at all four chunk levels of
 * a block. The PrepareSave prefix adds a ring slice of player blocks to each save, and Status,
 * Summary and the tool methods read the same shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Newtonsoft.Json.Linq;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // The save integrity monitor and the world operations behind the admin interface.
    //
    // Everything here runs on the SERVER process only (HarmonyPatch classes, Tick, Status, the ops).
    // The client compiles it too; the static IsServer guards keep the client quiet.
    //
    // 1. Save integrity monitor
    //    Valheim saves a chunk of a world only if the game's own dirty-marking saw that one of its
    //    objects changed. The monitor counts changes and successful saves per 8x8-zone block, watches
    //    that a change is written (by a save that finished after it, or by a clean removal) within
    //    StaleMinutes, and when a change waits too long: logs a server WARNING, marks the block again,
    //    forces a world save, and tells the admins (GM log + status). It also puts right a save state
    //    stuck on "currently saving", and checks that every player block is covered by a saved chunk.
    //
    // 2. Player chunks in every world save
    //    FullPlayerChunks adds every block that holds a player's object (pieces, wards, portals, beds,
    //    tombs, ships, carts, terrain edits) to what each world save writes, changed or not, so a lost
    //    mark can never leave such a chunk out; the other chunks keep the normal save rules. It runs at
    //    priority 900 before the game prepares the save.
    //
    // 3. Tool operations
    //    Area inspection, block and area marking, a forced save, audit entries and test operations
    //    for the admin tools.
    [HarmonyLib.HarmonyPatch]
    public static class SaveIntegrity
    {
        /// <summary>
        /// Read at every hook through On and Tracking, so turning it off stops new tracking without
        /// unpatching anything.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> FullPlayerChunks;
        /// <summary>
        /// Read through Math.Max(1, ...), so 0 or a negative value behaves as one minute.
        /// </summary>
        public static ConfigEntry<int> StaleMinutes;
        /// <summary>
        /// Values of 1 or less put player chunks into every save. With 3, only saves numbered 3, 6,
        /// 9 and so on are widened.
        /// </summary>
        public static ConfigEntry<int> FullEveryNthSave;
        /// <summary>
        /// Passed to PickFull unchanged; by the setting's text, 0 means no limit.
        /// </summary>
        public static ConfigEntry<int> FullMaxObjects;
        public static ConfigEntry<int> ScanMinutes;
        /// <summary>
        /// Also clamped to at least one minute where it is read in CheckStale.
        /// </summary>
        public static ConfigEntry<int> AlertRepeatMinutes;

        // A finish of the save the game started. Start == -1 when the game began a save before anything
        // of ours called BeginSave in this process (e.g. right after a start), which must not prove.
        private sealed class Done
        {
            /// <summary>
            /// Set from _beginAt. Tick substitutes End when this is negative, so a save whose begin
            /// was never seen is treated as starting at its own finish.
            /// </summary>
            public double Start;
            public double End;
            public bool Ok;
            /// <summary>
            /// Block keys taken from the save's chunk list. Only a successful save fills it; a
            /// failed one leaves it empty.
            /// </summary>
            public List<int> Blocks;
            /// <summary>
            /// Counts every chunk-list entry, including the zero-size ChunkZero and ChunkPortal
            /// entries that add no block.
            /// </summary>
            public int Chunks;
        }

        // How the chunk list covers a player block: the levels found, a chunk file and its date, or the problem.
        private sealed class Cover
        {
            public int Levels;
            /// <summary>
            /// The file of the last level found in the mapping, when several levels cover the
            /// block.
            /// </summary>
            public string File;
            /// <summary>
            /// Stays at the DateTime default when the file is missing or cannot be read; Status
            /// hides any date with a year not after 2000.
            /// </summary>
            public DateTime Written;
            public string Problem;
            /// <summary>
            /// Set when more than one chunk level covers the block. It is reported but does not
            /// cause re-marking.
            /// </summary>
            public bool Overlap;
        }
        private sealed class Scan
        {
            /// <summary>
            /// The next sector index to read. It keeps rising across frames until it passes the end
            /// of the sector array.
            /// </summary>
            public uint At;
            /// <summary>
            /// Counts only objects whose prefab has a PrivateArea, not portals, beds or other
            /// kind-2 objects.
            /// </summary>
            public int Wards;
            public double Ms;
            /// <summary>
            /// Per block key, the number of player objects found so far in this pass. Only blocks
            /// with at least one appear.
            /// </summary>
            public readonly Dictionary<int, int> Players = new Dictionary<int, int>();
            /// <summary>
            /// Per block key, the number of persistent objects of any kind, used as the cost of
            /// rewriting that block.
            /// </summary>
            public readonly Dictionary<int, int> Zdos = new Dictionary<int, int>();
            /// <summary>
            /// Starts when the Scan is created, so its final reading covers every frame the sliced
            /// pass spanned, not just the CPU time.
            /// </summary>
            public System.Diagnostics.Stopwatch Total = System.Diagnostics.Stopwatch.StartNew();
        }

        // Monotonic seconds since the process started.
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Every timestamp kept in the book and in the alert fields uses this clock. The frame
        /// gates (_nextTick, _nextStale, _nextRequest) use Unity's realtimeSinceStartup instead.
        /// </summary>
        private static double Now
        {
            get { return Clock.Elapsed.TotalSeconds; }
        }

        // The game's save fields the monitor reads and marks.
        private static readonly HarmonyLib.AccessTools.FieldRef<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]> DirtyChunks =
            HarmonyLib.AccessTools.FieldRefAccess<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]>("m_dirtyChunks");
        /// <summary>
        /// Supplies the chunk-to-file mapping that VerifyCover compares against the world
        /// directory.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<ZDOMan, ChunkSaveMapping> Mapping =
            HarmonyLib.AccessTools.FieldRefAccess<ZDOMan, ChunkSaveMapping>("m_chunkSaveMapping");
        /// <summary>
        /// The game's per-sector object lists. Index 0 is skipped everywhere in this class.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<ZDOMan, List<ZDO>[]> BySector =
            HarmonyLib.AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        /// <summary>
        /// Boxed and read through Convert.ToInt32 in StateIndex. A non-zero value is treated as a
        /// save in progress.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SaveStateField =
            HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_currentSaveState");
        /// <summary>
        /// WatchSaveState requires both this field and m_saveData to be null before it counts the
        /// state as stuck.
        /// </summary>
        private static readonly System.Reflection.FieldInfo EndSaveField =
            HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_endSave");
        private static readonly System.Reflection.FieldInfo SaveDataField =
            HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_saveData");
        /// <summary>
        /// The nested SaveData type's chunk list, read by Enqueue to learn which chunks a finished
        /// save wrote.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ByChunkField =
            HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.Inner(typeof(ZDOMan), "SaveData"), "m_objectsByChunk");

        /// <summary>
        /// Counts PrepareSave calls seen while On, whether or not FullPlayerChunks is set, so the
        /// every-Nth rule counts every save.
        /// </summary>
        private static int _saveNumber;
        /// <summary>
        /// Counts only saves that actually marked player blocks.
        /// </summary>
        private static int _fullSaves;
        /// <summary>
        /// Unity realtime gates: Tick does its main work once a second, CheckStale runs every 15 s,
        /// and forced saves come at most every 600 s. All start at 0, so each is due at once.
        /// </summary>
        private static float _nextTick;
        private static float _nextStale;
        private static float _nextRequest;
        // The finishes of saves the game ran, taken at the next monitor tick.
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Done> Finished =
            new System.Collections.Concurrent.ConcurrentQueue<Done>();
        /// <summary>
        /// Stays -1 until the first BeginSave seen in this process.
        /// </summary>
        private static double _beginAt = -1;
        /// <summary>
        /// The Now time when a stuck save state was first seen, or -1 while it is not stuck.
        /// </summary>
        private static double _stuckSince = -1;
        private static int _stuckFixed;
        /// <summary>
        /// The ring position that PickFull advances by ref, so successive capped saves continue
        /// where the last one stopped.
        /// </summary>
        private static int _fullCursor;
        private static int _lastFullBlocks;
        private static int _lastFullObjects;
        private static long _alertsTotal;
        private static string _lastAlert;
        private static double _lastAlertAt = -1;
        /// <summary>
        /// Rebuilt from scratch on each VerifyCover that reaches its loop. Summary and Status count
        /// problems and overlaps from it.
        /// </summary>
        private static readonly Dictionary<int, Cover> Covers = new Dictionary<int, Cover>();
        /// <summary>
        /// Holds the blocks already announced for a cover problem, so the alert fires once until
        /// the problem clears.
        /// </summary>
        private static readonly HashSet<int> CoverAlerted = new HashSet<int>();
        private static int _lastChunks;
        /// <summary>
        /// Set once by Tick. Until then Changed ignores every change.
        /// </summary>
        private static bool _armed;

        /// <summary>
        /// Holds per-block counters, pending changes, save totals and scan results. Every public
        /// operation here reads or writes it.
        /// </summary>
        private static readonly SaveIntegrityCore Book = new SaveIntegrityCore();
        private static Scan _scan;
        /// <summary>
        /// Caches KindOf results by prefab hash for the life of the process.
        /// </summary>
        private static Dictionary<int, byte> _kinds = new Dictionary<int, byte>();
        /// <summary>
        /// Starts far below zero, so the first periodic scan is due immediately and Status can
        /// report -1 for no scan yet.
        /// </summary>
        private static double _lastScanAt = -1000;
        private static double _lastScanMs;
        private static int _lastWards;

        /// <summary>
        /// Unlike Tracking, this also requires a ZDOMan instance, because the ops it guards read
        /// ZDOMan state.
        /// </summary>
        private static bool On
        {
            get
            {
                return Enabled != null && Enabled.Value && ZNet.instance != null
                    && ZNet.instance.IsServer() && ZDOMan.instance != null;
            }
        }

        /// <summary>
        /// Defines the seven settings under the "Save" section and keeps their entries in the
        /// static fields that the monitor reads live.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Save", "IntegrityMonitor", true,
                "Watch the world save from the outside: note every change to a saved object per 8x8-zone block, check that a finished save wrote it, and when it did not within StaleMinutes log a WARNING, mark it again, force it into the next save and tell the staff (GM log, status). Off = Valheim as is");
            StaleMinutes = ServerConfig.Bind(config, "Save", "StaleMinutes", 30,
                "Minutes a change may wait for a save that wrote it before it counts as stale (a save that left it out, or twice this with no save at all)");
            FullPlayerChunks = ServerConfig.Bind(config, "Save", "FullPlayerChunks", true,
                "Write the chunks that hold players' objects (pieces, wards, portals, beds, tombs, ships, carts, terrain edits) in every save, changed or not, so a lost mark can never leave them behind");
            FullEveryNthSave = ServerConfig.Bind(config, "Save", "FullPlayerChunksEveryNthSave", 1,
                "FullPlayerChunks: every K-th save (1 = every save)");
            FullMaxObjects = ServerConfig.Bind(config, "Save", "FullPlayerChunksMaxObjects", 400000,
                "FullPlayerChunks: the most saved objects one save rewrites for it (the rest follow in the next saves, in a ring; 0 = no limit). A save writes whole chunks, pre-generated trees and rocks included");
            ScanMinutes = ServerConfig.Bind(config, "Save", "PlayerScanMinutes", 10,
                "Minutes between scans of the world for the blocks that hold players' objects (sliced over frames, about a second of work in all)");
            AlertRepeatMinutes = ServerConfig.Bind(config, "Save", "AlertRepeatMinutes", 60,
                "A stale chunk is announced to the staff again after this many minutes while it stays stale");
        }

        // Collection runs only while the monitor is on and only servers track. Changes are counted
        // once the monitor is armed, so the edits of world generation are not counted.
        private static bool Tracking
        {
            // Has no ZDOMan check, because the change hooks only feed the book and never touch
            // ZDOMan.
            get { return Enabled != null && Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Non-persistent objects are never saved, so they are not counted. The block key comes
        /// from the object's current sector.
        /// </summary>
        private static void Changed(ZDO z)
        {
            if (!_armed || z == null || !z.Persistent) return;
            // Records the change time against the block. A block can therefore gather many changes
            // before one save serves them all.
            Book.NoteChange(SaveIntegrityCore.KeyOfSector(z.GetSectorIndex().Sector), Now);
        }

        // A change to a saved object passes one of these: a data revision bump, a received copy,
        // or a move into or out of a sector.
        [HarmonyLib.HarmonyPatch(typeof(ZDO), "IncreaseDataRevision")]
        [HarmonyLib.HarmonyPostfix]
        private static void ZDO_IncreaseDataRevision(ZDO __instance) { if (Tracking) Changed(__instance); }

        /// <summary>
        /// Postfix on Deserialize, so a copy received from a peer counts as a change just like a
        /// local revision bump.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyLib.HarmonyPostfix]
        private static void ZDO_Deserialize(ZDO __instance) { if (Tracking) Changed(__instance); }

        /// <summary>
        /// Sector moves are counted too: an object entering or leaving a sector changes which chunk
        /// must hold it.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "AddToSector")]
        [HarmonyLib.HarmonyPostfix]
        private static void ZDOMan_AddToSector(ZDO zdo) { if (Tracking) Changed(zdo); }

        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "RemoveFromSector")]
        [HarmonyLib.HarmonyPostfix]
        private static void ZDOMan_RemoveFromSector(ZDO zdo) { if (Tracking) Changed(zdo); }

        // beginAt is the save's start, so a change taken while the save runs counts as served
        // by the save that finishes after it.
        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "BeginSave")]
        [HarmonyLib.HarmonyPostfix]
        private static void ZDOMan_BeginSave()
        {
            // Overwritten by every BeginSave, so only the latest save's start is kept and used
            // when its finish is queued.
            _beginAt = Now;
        }

        /// <summary>
        /// Prefix at priority 900, so it runs ahead of lower-priority prefixes and its marks are in
        /// the dirty sets before the game builds the save data.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(900)]
        private static void ZDOMan_PrepareSave_Pre(ZDOMan __instance)
        {
            // Exceptions are only logged, so a failure here never stops the game's own save.
            try
            {
                MarkFullPlayerChunks(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Save integrity: the players' chunks could not be marked: " + e.Message);
            }
        }

        // A save that finished writes its chunks and then deletes the old ones; a failed one reverts.
        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "DeleteOldChunks")]
        [HarmonyLib.HarmonyPostfix]
        private static void ZDOMan_DeleteOldChunks(ZDOMan __instance)
        {
            // Runs after old chunks are deleted, at which point the save data still lists what was
            // written.
            Enqueue(__instance, true);
        }

        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "DeleteCurrentChunksAndRevert")]
        [HarmonyLib.HarmonyPrefix]
        private static void ZDOMan_DeleteCurrentChunksAndRevert(ZDOMan __instance)
        {
            // Prefix, so the failure is queued before the revert runs. Only success and failure
            // are recorded here.
            Enqueue(__instance, false);
        }

        /// <summary>
        /// Captures the finish now and queues it. The concurrent queue lets this run apart from
        /// Tick, which drains it on its next one-second pass.
        /// </summary>
        private static void Enqueue(ZDOMan zm, bool ok)
        {
            try
            {
                var done = new Done { Start = _beginAt, End = Now, Ok = ok, Blocks = new List<int>() };
                // Reads the chunk list only for a successful save; a failed save carries no
                // blocks.
                if (ok && SaveDataField != null && ByChunkField != null)
                {
                    object data = SaveDataField.GetValue(zm);
                    if (data != null)
                    {
                        var byChunk = ByChunkField.GetValue(data) as List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>;
                        if (byChunk != null)
                        {
                            foreach (var entry in byChunk)
                            {
                                done.Chunks++;
                                // Zero-size entries equal to ChunkZero or ChunkPortal have no
                                // world position, so they give no block. They are still counted in
                                // Chunks above.
                                if (entry.Item1.m_chunkSize == 0)
                                {
                                    if (entry.Item1.Equals(ZoneSystem.ChunkZero)) continue;
                                    if (entry.Item1.Equals(ZoneSystem.ChunkPortal)) continue;
                                }
                                // A chunk larger than one block yields several block keys, so
                                // done.Blocks can grow by more than one per entry.
                                done.Blocks.AddRange(SaveIntegrityCore.BlocksOfChunk(entry.Item1.Chunk, entry.Item1.m_chunkSize));
                            }
                        }
                    }
                }
                Finished.Enqueue(done);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Save integrity: a finished save could not be read: " + e.Message);
            }
        }

        // The chunk index of a block at one of the four chunk levels.
        private static ZoneSystem.ChunkIndex Level(int key, int size)
        {
            // Builds the level-0 index from the block key, then asks the game for the enclosing
            // chunk at the given size.
            return ZoneSystem.ChunkIndexFromIndexAndSize(new ZoneSystem.ChunkIndex((ushort)key, (byte)0), (byte)size);
        }

        /// <summary>
        /// Falls back to 0 when the field is missing or unreadable, so MarkBlock then writes into
        /// the first dirty set.
        /// </summary>
        private static int StateIndex(ZDOMan zm)
        {
            try
            {
                return Convert.ToInt32(SaveStateField.GetValue(zm));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // Marks every chunk level of a block dirty in the current save state's set.
        public static void MarkBlock(int key)
        {
            // Called from Tick, the tools and the save prefix alike. A negative key or no world
            // makes it a no-op.
            var zm = ZDOMan.instance;
            if (zm == null || key < 0) return;
            // Marks go into the set of the current save state, so during a save they land in the
            // set that the save merges back afterwards.
            var dirty = DirtyChunks(zm)[StateIndex(zm)];
            // All four levels are marked because the game may hold the block's objects in a chunk
            // of any size.
            for (int level = 0; level < 4; level++)
                dirty.Add(Level(key, level));
        }

        // True when every chunk level of the block is in one of the two dirty sets.
        private static bool IsMarked(int key)
        {
            // Checks both sets, because a mark may sit in either one depending on whether a save
            // was running when it was made.
            var sets = DirtyChunks(ZDOMan.instance);
            for (int level = 0; level < 4; level++)
            {
                var index = Level(key, level);
                if (!sets[0].Contains(index) && !sets[1].Contains(index)) return false;
            }
            return true;
        }

        /// <summary>
        /// Converts a zone to its block key. Any zone inside the same 8x8 block marks the same
        /// chunks.
        /// </summary>
        public static void MarkZone(int zoneX, int zoneY) { MarkBlock(SaveIntegrityCore.KeyOfZone(zoneX, zoneY)); }

        // Marks every block around a point out to the radius; returns the number of blocks marked.
        public static int MarkArea(Vector3 centre, float radius)
        {
            // A set, because many zones in the square map to the same block key. The returned
            // count is of distinct blocks, not zones.
            var keys = new HashSet<int>();
            Vector2s zone = ZoneSystem.GetZone(centre);
            // Zones are 64 m wide, and the extra 1 covers a circle that reaches past the edge of
            // the centre zone. Radius 100 gives ceil(1.5625)+1 = 3, a 7x7 zone square.
            int reach = Mathf.CeilToInt(radius / 64f) + 1;
            for (int zy = zone.y - reach; zy <= zone.y + reach; zy++)
                for (int zx = zone.x - reach; zx <= zone.x + reach; zx++)
                    keys.Add(SaveIntegrityCore.KeyOfZone(zx, zy));
            foreach (int key in keys) MarkBlock(key);
            return keys.Count;
        }

        /// <summary>
        /// Uses the block counts from the latest finished scan. Before any scan completes
        /// PlayerBlocks is presumably empty and nothing is added.
        /// </summary>
        private static void MarkFullPlayerChunks(ZDOMan zm)
        {
            if (!On) return;
            // Incremented before the FullPlayerChunks check, so the every-Nth count stays in step
            // with real saves even while the feature is off.
            _saveNumber++;
            if (FullPlayerChunks == null || !FullPlayerChunks.Value) return;
            // With K = 4, saves 4, 8, 12 and so on widen; the rest return here.
            if (FullEveryNthSave.Value > 1 && _saveNumber % FullEveryNthSave.Value != 0) return;
            var keys = Book.PlayerBlocks();
            if (keys.Count == 0) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // PickFull gets each block's object count as its cost and a test for a pending change,
            // plus the cap and the ring cursor it moves forward.
            var pick = SaveIntegrityCore.PickFull(keys, k =>
            {
                var b = Book.Get(k, false);
                return b == null ? 0 : b.Zdos;
            }, k => Book.Pending.Contains(k), FullMaxObjects.Value, ref _fullCursor);
            long objects = 0;
            foreach (int k in pick)
            {
                MarkBlock(k);
                var b = Book.Get(k, false);
                // Object counts are summed as long and clamped into _lastFullObjects, so a huge
                // total cannot wrap the int.
                objects += b == null ? 0 : b.Zdos;
            }
            _fullSaves++;
            _lastFullBlocks = pick.Count;
            _lastFullObjects = (int)Math.Min(int.MaxValue, objects);
            // Logs the first three widened saves and then every 12th save number, to keep the log
            // quiet on a server that saves often.
            if (_saveNumber <= 3 || _saveNumber % 12 == 0)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Save integrity: {0} of {1} player blocks marked for a full rewrite ({2} objects, {3:0.0} ms)",
                    pick.Count, keys.Count, objects, sw.Elapsed.TotalMilliseconds));
            }
        }

        // Scans the world now and marks every block that holds players' objects for the next save.
        public static int ForceFullPlayerSave()
        {
            // Runs a full scan synchronously first, so the marked set reflects the world as it is
            // now rather than the last periodic scan.
            if (!On) return 0;
            ScanNow();
            var keys = Book.PlayerBlocks();
            foreach (int key in keys) MarkBlock(key);
            return keys.Count;
        }

        // 0 = not a player object type, 1 = a piece, 2 = a ward, portal, bed, tomb, ship, cart or terrain edit.
        private static byte KindOf(int hash)
        {
            // Results are cached even for unknown hashes (as 0), so each prefab hash is resolved
            // once.
            byte v;
            if (_kinds.TryGetValue(hash, out v)) return v;
            if (ZNetScene.instance == null) return 0; // no scene yet: not cached
            var prefab = ZNetScene.instance.GetPrefab(hash);
            // Kind 2 is checked first, so a ward or portal that is also a Piece is still classed
            // as 2.
            if (prefab == null) v = 0;
            else if (prefab.GetComponent<PrivateArea>() != null || prefab.GetComponent<TeleportWorld>() != null
                || prefab.GetComponent<Bed>() != null || prefab.GetComponent<TombStone>() != null
                || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null
                || prefab.GetComponent<TerrainComp>() != null) v = 2;
            else if (prefab.GetComponent<Piece>() != null) v = 1;
            else v = 0;
            _kinds[hash] = v;
            return v;
        }

        // Whether a saved object belongs to a player: a ward, portal, bed, tomb, ship, cart or
        // terrain edit, or a piece that carries a creator.
        public static bool IsPlayerObject(ZDO z)
        {
            // Kind 2 objects count whatever their creator. A piece counts only with a non-zero
            // creator, which leaves out pieces that have none.
            byte kind = KindOf(z.GetPrefab());
            if (kind == 0) return false;
            return kind == 2 || z.GetLong(ZDOVars.s_creator, 0L) != 0;
        }

        // One bounded step of a background scan (~budgetMs) over the sectors of the world.
        private static void ScanStep(double budgetMs)
        {
            // Works on the shared _scan, whose cursor and totals carry over between calls until
            // the pass ends.
            var st = _scan;
            var bySector = BySector(ZDOMan.instance);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (st.At < bySector.Length)
            {
                // Reads the list, then advances the cursor before processing, so a return at the
                // budget check never reads the same sector twice.
                var list = bySector[(int)st.At];
                uint s = st.At++;
                // Sector 0 is skipped, as it is in every other sector loop in this class.
                if (list != null && list.Count > 0 && s != 0u)
                {
                    int key = SaveIntegrityCore.KeyOfSector(s);
                    int all = 0, ply = 0;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var z = list[i];
                        if (z == null || !z.Persistent) continue;
                        all++;
                        if (IsPlayerObject(z))
                        {
                            ply++;
                            // Only PrivateArea prefabs add to the ward count, so portals, beds and
                            // the other kind-2 objects count as player objects but not as wards.
                            if (KindOf(z.GetPrefab()) == 2 && ZNetScene.instance?.GetPrefab(z.GetPrefab())?.GetComponent<PrivateArea>() != null)
                                st.Wards++;
                        }
                    }
                    // Accumulates, because all 64 sectors of a block add to the same key.
                    if (all > 0) { int o; st.Zdos[key] = (st.Zdos.TryGetValue(key, out o) ? o : 0) + all; }
                    if (ply > 0) { int o; st.Players[key] = (st.Players.TryGetValue(key, out o) ? o : 0) + ply; }
                }
                // The clock is read only every 32 sectors to keep the check cheap. With a 1 ms
                // budget, a step can run past it by up to 31 sectors.
                if ((s & 31) == 0 && sw.Elapsed.TotalMilliseconds > budgetMs) return;
            }
            // the pass is complete: publish it in one step
            Book.SetScan(st.Players, st.Zdos);
            st.Ms = st.Total.Elapsed.TotalMilliseconds;
            _lastScanAt = Now;
            _lastScanMs = st.Ms;
            _lastWards = st.Wards;
            // Clearing _scan ends the pass: Tick stops stepping, and ScanNow's loop exits.
            _scan = null;
            Plugin.Log.LogInfo("Save integrity: scan done, " + st.Players.Count + " blocks hold players' objects ("
                + st.Players.Values.Sum() + " objects, " + st.Wards + " wards)");
        }

        public static void ScanNow()
        {
            if (!On) return;
            _scan = new Scan();
            while (_scan != null) ScanStep(1e9);
        }

        public static void Tick()
        {
            if (!On) return;
            // arm only once the world is up
            if (!_armed)
            {
                // Waits 30 s of realtime and for the scene and zone system, so edits made during
                // world generation are never counted.
                if (ZNetScene.instance != null && ZoneSystem.instance != null && Time.realtimeSinceStartup > 30f)
                    _armed = true;
                // The tick that arms returns at once; real work starts with the next frame.
                return;
            }
            // Runs every frame ahead of the one-second gate, so a pass spreads at about 1 ms per
            // frame.
            if (_scan != null) ScanStep(1.0); // ~1 ms per frame
            if (Time.realtimeSinceStartup < _nextTick) return;
            _nextTick = Time.realtimeSinceStartup + 1f;

            var costSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                double now = Now;
                bool any = false;
                Done d;
                while (Finished.TryDequeue(out d))
                {
                    // Only successful saves feed the book and _lastChunks. Several finishes queued
                    // between ticks are applied in order.
                    if (d.Ok) { Book.SaveCompleted(d.Start < 0 ? d.End : d.Start, d.End, d.Blocks); _lastChunks = d.Chunks; any = true; }
                    else
                    {
                        Book.SaveFailed();
                        Plugin.Log.LogWarning("Save integrity: a world save failed; its changes stay marked for the next one");
                    }
                }
                // a save state stuck on 'currently saving' with no save running is put right after 120 s
                WatchSaveState(now);

                // A new pass starts when none is running and ScanMinutes (at least 1) have passed.
                // The first pass waits for a finished save or 120 s of process time.
                if (_scan == null && now - _lastScanAt >= Math.Max(1, ScanMinutes.Value) * 60.0
                    && (_lastScanAt >= 0 || Book.SavesCompleted > 0 || now > 120))
                    _scan = new Scan();

                // what the saves actually cover, in the world directory of the mapping (once a save)
                if (any) VerifyCover(now);

                // a change the game never marked is marked again
                foreach (int key in Book.MissingMarks(now, 60.0, IsMarked))
                {
                    MarkBlock(key);
                    Book.RemarkedTotal++;
                    var b = Book.Get(key, false);
                    if (b != null && !b.Remarked)
                    {
                        b.Remarked = true;
                        Plugin.Log.LogInfo("Save integrity: block " + Name(key) + " had a change the game did not mark ("
                            + ((now - b.FirstPending) / 60.0).ToString("0.0") + " min); marked");
                    }
                }

                // the stale check runs every 15 s
                if (Time.realtimeSinceStartup >= _nextStale)
                {
                    _nextStale = Time.realtimeSinceStartup + 15f;
                    CheckStale(now);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Save integrity: " + e.Message);
            }
            // Outside the try, so the tick's cost is recorded even when it throws.
            ServerPerf.Add("saveIntegrity", costSw);
        }

        // Every sector of the 8x8-zone block is empty: the save skips a chunk with no remaining
        // objects, so its file keeps what was removed until something rewrites the block.
        private static bool BlockEmpty(int key)
        {
            var bySector = BySector(ZDOMan.instance);
            int zx, zy;
            SaveIntegrityCore.ZoneOfKey(key, out zx, out zy);
            for (int uy = zy; uy < zy + 8; uy++)
            for (int ux = zx; ux < zx + 8; ux++)
            {
                uint s = ZoneSystem.SectorToIndex(ux, uy).Sector;
                if (s != 0u && s < bySector.Length && bySector[(int)s] != null && bySector[(int)s].Count > 0)
                    return false;
            }
            return true;
        }


        private static string Name(int key)
        {
            int zx, zy;
            SaveIntegrityCore.ZoneOfKey(key, out zx, out zy);
            return zx + "," + zy;
        }

        private static void CheckStale(double now)
        {
            // Also passed to TakeAlerts, so the alert age and the stale age use the same
            // threshold.
            int staleMin = Math.Max(1, StaleMinutes.Value);
            var stale = Book.Stale(now, staleMin);
            if (stale.Count == 0) return;
            // Iterates a copy, because empty blocks are removed from stale inside the loop.
            foreach (int key in stale.ToList())
            {
                // Only empty blocks are handled here. Marking them cannot help, since the save
                // writes no chunk for them, so their pending change is cleared and announced once.
                if (!BlockEmpty(key)) continue;
                Book.ClearPending(key);
                stale.Remove(key);
                Plugin.Log.LogWarning("Save integrity: block " + Name(key) + " has no objects left; Valheim's save does not rewrite an empty chunk, so its file may still hold the removed ones");
                GmServer.Audit("system", "save_integrity", "empty_chunk",
                    Name(key), "ALERT: block emptied; its chunk file may keep removed objects until the next start", "", true);
                _alertsTotal++; _lastAlert = "block " + Name(key) + " emptied"; _lastAlertAt = now;
            }
            if (stale.Count == 0) return;
            foreach (int key in stale)
            {
                // Every stale block is re-marked on each 15 s check, not only when an alert is
                // due.
                MarkBlock(key);
            }
            // TakeAlerts picks which stale blocks are announced now, so a block stuck for hours is
            // repeated only every AlertRepeatMinutes.
            foreach (int key in Book.TakeAlerts(now, staleMin,
                Math.Max(1, AlertRepeatMinutes.Value)))
            {
                var b = Book.Get(key, false);
                string m = "save chunk at zones " + Name(key) + " (8x8 zones): a change "
                    + ((now - b.FirstPending) / 60.0).ToString("0") + " min old was not written by a finished save (last written "
                    + (b.LastWrite < 0 ? "never since start" : ((now - b.LastWrite) / 60.0).ToString("0") + " min ago")
                    + ", " + b.Players + " player objects)";
                Plugin.Log.LogWarning("Save integrity: STALE " + m + "; marked, forced into the next save");
                GmServer.Audit("system", "save_integrity", "stale_chunk", Name(key),
                    "ALERT: " + m, "players " + b.Players + ", saves finished " + Book.SavesCompleted
                    + ", failed " + Book.SavesFailed, true);
                _alertsTotal++; _lastAlert = m; _lastAlertAt = now;
            }
            // A forced save needs no save running and SpreadSave idle. A refused request does not
            // reset the timer, so it is retried on the next check.
            if (Time.realtimeSinceStartup >= _nextRequest && ZNet.instance != null
                && !ZNet.instance.IsSaving() && !SpreadSave.Busy)
            {
                // _nextRequest starts at 0, so the first stale check that finds blocks can save
                // immediately.
                _nextRequest = Time.realtimeSinceStartup + 600f; // at most one forced save per 10 min
                Plugin.Log.LogWarning("Save integrity: " + stale.Count + " stale chunk(s): a world save is started now");
                ZNet.instance.Save(false, false, false);
            }
        }
        // A save state left on 'currently saving' with no save running for 120 s is ended, so the
        // marks of the second set are merged back.
        private static void WatchSaveState(double now)
        {
            var zm = ZDOMan.instance;
            // Stuck means a non-zero save state while neither ZNet nor SpreadSave is saving and
            // both the end-save and save-data fields are empty.
            bool stuck = !ZNet.instance.IsSaving() && !SpreadSave.Busy && StateIndex(zm) != 0
                && EndSaveField != null && EndSaveField.GetValue(zm) == null && SaveDataField.GetValue(zm) == null;
            // Any tick that is not stuck resets the timer, so the 120 s must pass without a break.
            if (!stuck) { _stuckSince = -1; return; }
            // The first stuck tick only starts the clock. The state is ended on a tick at least
            // 120 s later.
            if (_stuckSince < 0) { _stuckSince = now; return; }
            if (now - _stuckSince < 120) return;
            _stuckSince = -1;
            _stuckFixed++;
            Plugin.Log.LogWarning("Save integrity: the save state was stuck on 'currently saving' with no save running; the marks of the second set are merged back");
            GmServer.Audit("system", "save_integrity", "state_unstuck", "",
                "ALERT: ZDOMan save state was stuck on 'currently saving' with no save running",
                "marks merged and the state reset", true);
            _alertsTotal++; _lastAlert = "the save state was stuck (put right)"; _lastAlertAt = now;
            // Called last, after the counters and alert are recorded, so the alert stands even if
            // EndSave throws.
            zm.EndSave(false);
        }

        // Is each player block inside a saved chunk, and does the chunk's file exist?
        private static void VerifyCover(double now)
        {
            // Reads the game's current chunk-to-file mapping; it runs after each successful save.
            var map = Mapping(ZDOMan.instance);
            string dir = AdminApi.WorldDir(ZNet.World);
            // Returns before clearing Covers, so the previous results stay visible when the
            // mapping or world directory is unavailable.
            if (map == null || string.IsNullOrEmpty(dir)) return;
            Covers.Clear();
            foreach (int key in Book.PlayerBlocks())
            {
                var cover = new Cover();
                for (int level = 0; level < 4; level++)
                {
                    var index = Level(key, level);
                    // Only levels present in the mapping count. A block covered at one level and
                    // absent at the others is not a problem.
                    if (!map.Chunks.ContainsKey(index)) continue;
                    cover.Levels++;
                    string file = map.GetChunkFilename(index);
                    cover.File = file;
                    try
                    {
                        string path = Path.Combine(dir, file ?? "");
                        // A listed chunk whose file is missing is a problem. File errors are
                        // swallowed, leaving only the default date.
                        if (!File.Exists(path)) cover.Problem = "chunk " + file + " is in the list but its file is missing";
                        else cover.Written = File.GetLastWriteTimeUtc(path);
                    }
                    catch (Exception)
                    {
                    }
                }
                var b = Book.Get(key, false);
                bool pending = b != null && b.FirstPending >= 0;
                // A block with a pending change may lack a chunk until the next save writes it, so
                // only an uncovered block with nothing pending is flagged.
                if (cover.Levels == 0 && !pending) cover.Problem = "no chunk of the save covers it";
                if (cover.Levels > 1) cover.Overlap = true;
                Covers[key] = cover;
                if (cover.Problem != null)
                {
                    // A problem block is re-marked on every verify for as long as the problem
                    // lasts.
                    MarkBlock(key);
                    // Add returns false for a block already in the set, so each problem is
                    // announced once. The else branch removes the block, so a later return of the
                    // problem alerts again.
                    if (CoverAlerted.Add(key))
                    {
                        string m = "zones " + Name(key) + ": " + cover.Problem + " (" + (b != null ? b.Players : 0)
                            + " player objects); marked, in the next save";
                        Plugin.Log.LogWarning("Save integrity: " + m);
                        GmServer.Audit("system", "save_integrity", "chunk_list", Name(key), "ALERT: " + m, "", true);
                        _alertsTotal++; _lastAlert = m; _lastAlertAt = now;
                    }
                }
                else CoverAlerted.Remove(key);
            }
        }

        public static object Summary()
        {
            // A disabled monitor reports only installed = false, leaving out counters that may
            // still hold old values.
            if (Enabled == null || !Enabled.Value) return new { installed = false };
            double now = Now;
            var stale = Book.Stale(now, Math.Max(1, StaleMinutes.Value));
            // Both counts come from the last VerifyCover; Covers is empty until one has run.
            int invalid = Covers.Values.Count(c => c.Problem != null);
            int overlap = Covers.Values.Count(c => c.Overlap);
            return new
            {
                installed = true,
                ok = stale.Count == 0 && !Covers.Values.Any(c => c.Problem != null),
                stale = stale.Count,
                coverInvalid = invalid,
                overlap,
                blocksTracked = Book.PlayerBlocks().Count,
                savesCompleted = Book.SavesCompleted,
                savesFailed = Book.SavesFailed,
                lastSaveAgeSec = Book.LastSaveEnd < 0 ? -1 : (int)(now - Book.LastSaveEnd),
                alertsTotal = _alertsTotal,
                lastAlert = _lastAlert,
                lastAlertMinAgo = _lastAlertAt < 0 ? -1 : (int)((now - _lastAlertAt) / 60),
            };
        }

        /// <summary>
        /// A read-only report for the admin tools. Unlike Summary, it throws rather than returning
        /// a stub when no server world is running.
        /// </summary>
        public static object Status(JObject q)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                throw new InvalidOperationException("no world running");
            double now = Now;
            int staleMin = Math.Max(1, StaleMinutes?.Value ?? 30);
            // Limit defaults to 60 and is clamped to 1..1000; a missing query object q leaves
            // every option at its default.
            int limit = Mathf.Clamp((int?)q?["limit"] ?? 60, 1, 1000);
            bool all = (bool?)q?["all"] ?? false;
            bool detail = (bool?)q?["detail"] ?? false;
            var staleList = Book.Stale(now, staleMin);
            var staleSet = new HashSet<int>(staleList);
            // the default list is the watch list: stale blocks, and player blocks with a change in
            // flight or a chunk the world files do not cover
            var playerBlocks = Book.PlayerBlocks();
            // "all" wins over "detail". all gives every block with a change; detail gives every
            // player block. The default merges stale blocks with player blocks that are pending or
            // have a cover problem or overlap, without duplicates.
            IEnumerable<int> shown = all
                ? Book.All.Where(kv => kv.Value.Changes > 0).Select(kv => kv.Key)
                : !detail ? staleList.Concat(playerBlocks.Where(k =>
                    Book.Pending.Contains(k) || (Covers.TryGetValue(k, out Cover c) &&
                        (c.Problem != null || c.Overlap)))).Distinct()
                : playerBlocks;
            // Player blocks that no finished save has written since the process started.
            int watched = playerBlocks.Count(k => (Book.Get(k, false)?.Writes ?? 0) == 0);
            return new
            {
                installed = Enabled.Value,
                staleMinutes = staleMin,
                nowMin = Math.Round(now / 60, 1),
                coverOk = staleList.Count == 0 && !Covers.Values.Any(c => c.Problem != null),
                saves = new
                {
                    completed = Book.SavesCompleted,
                    failed = Book.SavesFailed,
                    lastStartAgeSec = Book.LastSaveStart < 0 ? -1 : (int)(now - Book.LastSaveStart),
                    lastEndAgeSec = Book.LastSaveEnd < 0 ? -1 : (int)(now - Book.LastSaveEnd),
                    chunksLastSave = _lastChunks,
                    running = ZNet.instance.IsSaving() || SpreadSave.Busy,
                    stateFixed = _stuckFixed,
                },
                blocksTouched = Book.All.Count(kv => kv.Value.Changes > 0),
                blocksPending = Book.Pending.Count,
                blocksStale = staleList.Count,
                blocksRemarked = Book.RemarkedTotal,
                alertsTotal = _alertsTotal,
                lastAlert = _lastAlert,
                lastAlertMinAgo = _lastAlertAt < 0 ? -1 : (int)((now - _lastAlertAt) / 60),
                playerBlocks = playerBlocks.Count,
                playerObjects = playerBlocks.Sum(k => Book.Get(k, false)?.Players ?? 0),
                playerWards = _lastWards,
                watchBlocksMissing = watched,
                scan = new
                {
                    agoSec = _lastScanAt < -100 ? -1 : (int)(now - _lastScanAt),
                    ms = Math.Round(_lastScanMs, 0),
                    running = _scan != null,
                },
                fullChunks = new
                {
                    enabled = FullPlayerChunks.Value,
                    everyNth = FullEveryNthSave.Value,
                    maxObjects = FullMaxObjects.Value,
                    saves = _fullSaves,
                    lastBlocks = _lastFullBlocks,
                    lastObjects = _lastFullObjects,
                    playerObjects = playerBlocks.Sum(k => (long)(Book.Get(k, false)?.Zdos ?? 0)),
                },
                coverInvalid = Covers.Values.Count(c => c.Problem != null),
                overlap = Covers.Values.Count(c => c.Overlap),
                blocks = shown.Take(limit).Select(key =>
                {
                    // Blocks unknown to the book are shown with a fresh Block, so the fields get
                    // that type's default values rather than throwing.
                    var b = Book.Get(key, false) ?? new SaveIntegrityCore.Block();
                    Cover c; Covers.TryGetValue(key, out c);
                    int zx, zy; SaveIntegrityCore.ZoneOfKey(key, out zx, out zy);
                    return (object)new
                    {
                        // x is the world position of zone zx+4 and zy+4, halfway across the
                        // block's 8 zones. zx = 16 gives (16+4)*64 = 1280.
                        key,
                        zones = new[] { zx, zy },
                        x = new[] { (zx + 4) * 64, (zy + 4) * 64 },
                        players = b.Players,
                        zdos = b.Zdos,
                        changeMinAgo = b.LastChange < 0 ? (double?)null : Math.Round((now - b.LastChange) / 60, 1),
                        pendingMinAgo = b.FirstPending < 0 ? (double?)null : Math.Round((now - b.FirstPending) / 60, 1),
                        writtenMinAgo = b.LastWrite < 0 ? (double?)null : Math.Round((now - b.LastWrite) / 60, 1),
                        changes = b.Changes,
                        writes = b.Writes,
                        stale = staleSet.Contains(key),
                        marked = IsMarked(key),
                        chunkFile = c != null ? c.File : null,
                        chunkWritten = c != null && c.Written.Year > 2000 ? c.Written.ToString("u") : null,
                        chunkLevels = (int?)(c != null ? c.Levels : (int?)null),
                        chunkProblem = c != null ? c.Problem : null,
                    };
                }).ToArray(),
            };
        }

        // The player objects inside a given world area.
        public sealed class AreaReport
        {
            /// <summary>
            /// Wards counts every kind-2 object that is not a terrain edit, so portals, beds,
            /// tombs, ships and carts are included.
            /// </summary>
            public int Pieces, Wards, Terrain, Zones;
            public bool Any { get { return Pieces + Wards + Terrain > 0; } }
            public override string ToString()
            {
                return Pieces + " player pieces, " + Wards + " wards/portals/beds, " + Terrain + " terrain edits in " + Zones + " zones";
            }
        }

        /// <summary>
        /// Walks the same zone square as MarkArea, then keeps only objects within radius in the XZ
        /// plane.
        /// </summary>
        public static AreaReport InspectArea(Vector3 centre, float radius)
        {
            var report = new AreaReport();
            var bySector = BySector(ZDOMan.instance);
            Vector2s zone = ZoneSystem.GetZone(centre);
            int reach = Mathf.CeilToInt(radius / 64f) + 1;
            for (int zy = zone.y - reach; zy <= zone.y + reach; zy++)
            {
                for (int zx = zone.x - reach; zx <= zone.x + reach; zx++)
                {
                    uint s = ZoneSystem.SectorToIndex(zx, zy).Sector;
                    if (s == 0u || s >= bySector.Length || bySector[(int)s] == null) continue;
                    // Counts every zone in the square that has a sector list, including empty
                    // lists, not only zones holding player objects.
                    report.Zones++;
                    foreach (ZDO z in bySector[(int)s])
                    {
                        if (z == null || !z.Persistent || Utils.DistanceXZ(z.GetPosition(), centre) > radius) continue;
                        byte kind = KindOf(z.GetPrefab());
                        if (kind == 0) continue;
                        var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        // Terrain edits are checked first, so a terrain edit is never counted as a
                        // ward. Kind-1 pieces count only with a creator.
                        if (prefab != null && prefab.GetComponent<TerrainComp>() != null) report.Terrain++;
                        else if (kind == 2) report.Wards++;
                        else if (z.GetLong(ZDOVars.s_creator, 0L) != 0) report.Pieces++;
                    }
                }
            }
            return report;
        }

        // Every tool operation is logged and written to the audit log.
        public static void AuditTool(string tool, string target, string reason, string detail, bool ok = true)
        {
            // Logged at warning level and flushed at once, so a tool action reaches the audit file
            // even if the server stops right after.
            Plugin.Log.LogWarning("World tool " + tool + ": " + target + " " + reason + " " + detail);
            GmServer.Audit("system", "admin_api", tool, target, reason, detail, ok);
            GmServer.FlushAudit();
        }

        public static bool SaveNow()
        {
            // Returns false without saving while ZNet or SpreadSave is saving, so a second save is
            // never started on top of one.
            if (ZNet.instance == null || ZNet.instance.IsSaving() || SpreadSave.Busy) return false;
            ZNet.instance.Save(false, false, false);
            return true;
        }

        // FNV-1a over the bytes, as 8 hex digits ("none" for no data).
        private static string Fnv(byte[] data)
        {
            if (data == null) return "none";
            // The standard 32-bit FNV offset basis; each byte is XORed in and then multiplied by
            // the FNV prime. An empty array returns the starting value.
            uint hash = 2166136261u;
            foreach (byte x in data)
            {
                hash ^= x;
                hash *= 16777619u;
            }
            return hash.ToString("x8");
        }

        public static object TestOp(JObject q)
        {
            // A missing op becomes an empty string and falls through to the default branch.
            string op = (string)q["op"] ?? "";
            switch (op)
            {
                case "marked":
                {
                    // Missing zone coordinates default to 0.
                    int key = SaveIntegrityCore.KeyOfZone((int?)q["zx"] ?? 0, (int?)q["zy"] ?? 0);
                    return new { key, marked = IsMarked(key), pending = Book.Pending.Contains(key) };
                }
                case "scan":
                    ScanNow();
                    return new { playerBlocks = Book.PlayerBlocks().Count };
                case "clear_marks":
                {
                    var sets = DirtyChunks(ZDOMan.instance);
                    // Empties every dirty set, dropping the game's own marks too, so the next save
                    // writes only what is marked after this.
                    for (int i = 0; i < sets.Length; i++) sets[i].Clear();
                    return new { ok = true };
                }
                case "objects":
                {
                    // The x and z fields are required, while the radius defaults to 60 m.
                    var centre = new Vector3((float)q["x"], 0f, (float)q["z"]);
                    float radius = (float?)q["r"] ?? 60f;
                    var pieces = new List<string>();
                    var terrain = new List<string>();
                    var bySector = BySector(ZDOMan.instance);
                    Vector2s zone = ZoneSystem.GetZone(centre);
                    int reach = Mathf.CeilToInt(radius / 64f) + 1;
                    for (int zy = zone.y - reach; zy <= zone.y + reach; zy++)
                    {
                        for (int zx = zone.x - reach; zx <= zone.x + reach; zx++)
                        {
                            uint s = ZoneSystem.SectorToIndex(zx, zy).Sector;
                            if (s == 0u || s >= bySector.Length || bySector[(int)s] == null) continue;
                            foreach (ZDO z in bySector[(int)s])
                            {
                                if (z == null || !z.Persistent || Utils.DistanceXZ(z.GetPosition(), centre) > radius) continue;
                                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                                if (prefab == null) continue;
                                Vector3 p = z.GetPosition();
                                // Terrain is matched by component alone, without KindOf, and
                                // checked first, so a terrain edit never appears in the pieces
                                // list.
                                if (prefab.GetComponent<TerrainComp>() != null)
                                {
                                    byte[] data = z.GetByteArray(ZDOVars.s_TCData, null);
                                    // Each terrain entry is x,z | byte length (-1 when there is no
                                    // data) | FNV of the data.
                                    terrain.Add(string.Format("{0:0.0},{1:0.0}|{2}|{3}", p.x, p.z, data != null ? data.Length : -1, Fnv(data)));
                                }
                                else if (IsPlayerObject(z))
                                {
                                    // Each piece entry is name | position | creator | FNV of its
                                    // items string, so two worlds with the same pieces and
                                    // contents give equal lines.
                                    pieces.Add(string.Format("{0}|{1:0.00},{2:0.00},{3:0.00}|{4}|{5}", prefab.name, p.x, p.y, p.z,
                                        z.GetLong(ZDOVars.s_creator, 0L), Fnv(System.Text.Encoding.UTF8.GetBytes(z.GetString(ZDOVars.s_items, "")))));
                                }
                            }
                        }
                    }
                    // Ordinal sorting makes the joined hashes independent of sector and list
                    // order, so two runs over the same area can be compared by hash alone.
                    pieces.Sort(StringComparer.Ordinal);
                    terrain.Sort(StringComparer.Ordinal);
                    return new
                    {
                        pieces = pieces.Count,
                        terrain = terrain.Count,
                        piecesHash = Fnv(System.Text.Encoding.UTF8.GetBytes(string.Join(";", pieces))),
                        terrainHash = Fnv(System.Text.Encoding.UTF8.GetBytes(string.Join(";", terrain))),
                        piecesSample = pieces.Take(5).ToArray(),
                        terrainSample = terrain.Take(5).ToArray(),
                    };
                }
                default:
                    // Names the four accepted ops in the error.
                    throw new ArgumentException("op: marked, scan, clear_marks, objects");
            }
        }

    }
}
