/*
 * Tallies retired staff items in three places and reports per-prefab counts. Character saves and
 * the JSON files under the config folder are scanned by WorkerMain on a background thread, while
 * Tick walks the world's object store on the main thread, giving each Step a budget of BudgetMs.
 * Request or Poll starts a single shared Job through EnsureStarted. Tick answers waiters whose
 * wait has run out with progress, and calls Complete once both the walk and the worker are done.
 * Complete caches the result in _last for KeepSeconds and answers every queued waiter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using Newtonsoft.Json.Linq;
using ValheimMMO.Server;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Counts the retired Quarterstaffs the server has ever been handed, wherever it hid them:
    /// the character saves, the JSON stores under the config folder, and the saved world.
    /// The files are read off the main thread; only the world is read in frame-sized slices,
    /// it being a living store.
    /// </summary>
    public static class StaffCensus
    {
        /// <summary>
        /// Passed to each ZdoWalker.Step call as the slice budget in milliseconds.
        /// </summary>
        public const double BudgetMs = 1.5;
        /// <summary>
        /// Caps the detail rows kept per list (saves, stores, containers); totals keep counting
        /// past it.
        /// </summary>
        public const int MaxRows = 200;
        /// <summary>
        /// A finished result is served from _last for ten minutes unless a fresh run is asked for.
        /// </summary>
        const float KeepSeconds = 600f;
        /// <summary>
        /// A waiter still unanswered after this many seconds gets a progress snapshot instead of
        /// the final result and is dropped.
        /// </summary>
        const float WaitSeconds = 25f;
        /// <summary>
        /// 1 &lt;&lt; 26 bytes (64 MiB) is the largest player-data block ScanSaveFile will load.
        /// </summary>
        const int MaxSaveBytes = 1 << 26;

        /// <summary>
        /// Callbacks from Request awaiting the current job; answered by Tick on timeout, or by
        /// Abort or Complete.
        /// </summary>
        static readonly List<Waiter> Waiters = new List<Waiter>();
        /// <summary>
        /// The single running census, null when idle; Running reports on it.
        /// </summary>
        static Job _job;
        static object _last;
        /// <summary>
        /// -1000 keeps the age test failing until Complete stores a real time, alongside the null
        /// check on _last.
        /// </summary>
        static float _lastAt = -1000f;

        public static bool Running { get { return _job != null; } }

        /// <summary>
        /// Until is a realtimeSinceStartup deadline after which Tick answers with progress.
        /// </summary>
        sealed class Waiter
        {
            public Action<object> Ok;
            public float Until;
        }

        /// <summary>
        /// Parallel tables of the retired prefab names: index i in Prefabs, Hashes and Utf8 is the
        /// same prefab, and every per-prefab count array in the census uses that index. The order
        /// is that of StaffMigration.Retired's keys.
        /// </summary>
        internal sealed class Names
        {
            public readonly string[] Prefabs;
            public readonly int[] Hashes;
            public readonly byte[][] Utf8;
            public readonly int MaxLength;

            public Names()
            {
                Prefabs = new string[StaffMigration.Retired.Count];
                StaffMigration.Retired.Keys.CopyTo(Prefabs, 0);
                Hashes = new int[Prefabs.Length];
                Utf8 = new byte[Prefabs.Length][];
                for (int i = 0; i < Prefabs.Length; i++)
                {
                    // Hashes are compared with world object prefab ids and with item hashes in the
                    // compact inventory layout.
                    Hashes[i] = Prefabs[i].GetStableHashCode();
                    Utf8[i] = Encoding.UTF8.GetBytes(Prefabs[i]);
                    // MaxLength lets IndexOfBytes and the JSON scanner reject a length too long to
                    // be any name without comparing bytes.
                    if (Utf8[i].Length > MaxLength) MaxLength = Utf8[i].Length;
                }
            }

            public int IndexOfHash(int hash)
            {
                // ScanInventory uses 0 for an item that carries no hash, so 0 must never match.
                if (hash == 0) return -1;
                for (int i = 0; i < Hashes.Length; i++) if (Hashes[i] == hash) return i;
                return -1;
            }

            /// <summary>
            /// Compares b[at..at+len) with each name's UTF-8 bytes; callers make sure that range
            /// lies inside b.
            /// </summary>
            public int IndexOfBytes(byte[] b, int at, int len)
            {
                if (len <= 0 || len > MaxLength) return -1;
                for (int i = 0; i < Utf8.Length; i++)
                {
                    byte[] u = Utf8[i];
                    // Names of another length are skipped before any byte is compared.
                    if (u.Length != len) continue;
                    int j = 0;
                    while (j < len && b[at + j] == u[j]) j++;
                    if (j == len) return i;
                }
                return -1;
            }
        }

        /// <summary>
        /// All state of one census. The world fields are written by Visit on the main thread, the
        /// save and store fields by the worker thread; Complete reads them after WorkerDone is set.
        /// </summary>
        sealed class Job
        {
            public Names Names;
            public float StartedAt;
            public float MaxFrameMs;
            /// <summary>
            /// Managed heap size when the job began; Complete reports the growth as heapMb.
            /// </summary>
            public long HeapAtStart;

            public ZdoWalker Walk;
            /// <summary>
            /// Ground counts loose items by prefab hash; WorldTotal counts items found inside
            /// inventories.
            /// </summary>
            public int[] Ground;
            public int[] WorldTotal;
            public long Inventories;
            /// <summary>
            /// Inventories whose parse returned -1; anything counted before the failure still adds
            /// to WorldTotal.
            /// </summary>
            public int UnreadableInventories;
            public int ContainersWith;
            public readonly List<object> Containers = new List<object>();

            public List<KeyValuePair<string, string>> SaveFiles;
            public string StoreRoot;

            public Thread Worker;
            /// <summary>
            /// Set in WorkerMain's finally, even after an exception, so Tick can finish the job.
            /// </summary>
            public volatile bool WorkerDone;
            /// <summary>
            /// These are volatile because Progress reads them on the main thread while the worker
            /// writes them.
            /// </summary>
            public volatile int SavesDone;
            public volatile int FilesDone;
            public volatile int FilesTotal;
            public int[] SaveTotal;
            public int[] StoreTotal;
            public readonly List<object> Saves = new List<object>();
            public readonly List<object> Stores = new List<object>();
            public int SavesWith;
            public int StoresWith;
            public int UnreadableSaves;
            public int MissingSaves;
            public int UnreadableFiles;
            public long BytesRead;
            public string WorkerError;
        }

        /// <summary>
        /// Returns the cached result if it is younger than KeepSeconds and args lack fresh: true;
        /// otherwise it starts or joins the running job and queues ok. fail is called only when a
        /// census cannot start.
        /// </summary>
        public static void Request(JObject args, Action<object> ok, Action<string> fail)
        {
            // A null args or missing fresh key converts to null, which is not true, so the cache
            // is used.
            if ((bool?)args?["fresh"] != true && _last != null
                && Time.realtimeSinceStartup - _lastAt < KeepSeconds)
            {
                ok(_last);
                return;
            }
            string why = EnsureStarted();
            if (why != null)
            {
                fail(why);
                return;
            }
            Waiters.Add(new Waiter { Ok = ok, Until = Time.realtimeSinceStartup + WaitSeconds });
        }

        /// <summary>
        /// Non-blocking form of Request: a running job gives progress even when a cache exists;
        /// otherwise a young cache is returned unless fresh is set; otherwise a job is started and
        /// its first progress, or the reason it could not start, is returned.
        /// </summary>
        public static object Poll(bool fresh)
        {
            if (_job != null) return Progress();
            if (!fresh && _last != null && Time.realtimeSinceStartup - _lastAt < KeepSeconds)
                return _last;
            string why = EnsureStarted();
            return why != null ? (object)new { ok = false, reason = why } : Progress();
        }

        /// <summary>
        /// Returns null when a job is already running or has just been started, or a reason string
        /// when there is no server or world.
        /// </summary>
        static string EnsureStarted()
        {
            if (_job != null) return null;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return "only the server counts staffs";
            if (ZDOMan.instance == null) return "the world is not loaded yet";
            var j = new Job
            {
                Names = new Names(),
                StartedAt = Time.realtimeSinceStartup,
                HeapAtStart = GC.GetTotalMemory(false),
                Walk = new ZdoWalker(),
                SaveFiles = CharacterServer.SaveFiles(),
                StoreRoot = Path.Combine(Paths.ConfigPath, "ValheimMMO"),
            };
            // Every per-prefab array is sized to the name count so indexes from Names fit.
            int n = j.Names.Prefabs.Length;
            j.Ground = new int[n];
            j.WorldTotal = new int[n];
            j.SaveTotal = new int[n];
            j.StoreTotal = new int[n];
            // Background and below-normal priority, so the thread neither keeps the process alive
            // nor competes hard with the game loop.
            j.Worker = new Thread(() => WorkerMain(j)) { IsBackground = true, Name = "ValheimMMO StaffCensus", Priority = ThreadPriority.BelowNormal };
            // Set before Start, so Running is already true while the worker runs.
            _job = j;
            j.Worker.Start();
            Plugin.Log.LogInfo("Staffs: census started (" + j.SaveFiles.Count + " saves, the stores and the world, sliced)");
            return null;
        }

        /// <summary>
        /// Snapshot for callers while the job runs; ok stays false, which tells it apart from a
        /// finished result, where ok is true.
        /// </summary>
        static object Progress()
        {
            Job j = _job;
            if (j == null) return _last ?? new { ok = false };
            return new
            {
                ok = false,
                running = true,
                worldPercent = Mathf.Round(j.Walk.Progress * 100f),
                saves = j.SavesDone + "/" + j.SaveFiles.Count,
                stores = j.FilesDone + "/" + j.FilesTotal,
                seconds = Math.Round(Time.realtimeSinceStartup - j.StartedAt, 1),
                note = "the census continues; ask again for the result",
            };
        }

        /// <summary>
        /// Called each frame; returns at once when idle.
        /// </summary>
        public static void Tick()
        {
            Job j = _job;
            if (j == null) return;
            // If the world unloads mid-run, the job is dropped and all waiters are told why.
            if (ZDOMan.instance == null || ZNet.instance == null) { Abort("the world went away"); return; }
            float ft = Time.unscaledDeltaTime * 1000f;
            // Frames in the first half second are ignored when tracking the slowest frame.
            if (Time.realtimeSinceStartup - j.StartedAt > 0.5f && ft > j.MaxFrameMs) j.MaxFrameMs = ft;

            if (!j.Walk.Done)
            {
                var sw = Stopwatch.StartNew();
                // Visit runs for each object the walker yields in this slice; the slice time is
                // also recorded under staffCensus.
                j.Walk.Step(BudgetMs, z => Visit(j, z));
                ServerPerf.Add("staffCensus", sw);
            }
            // Completion is checked before timeouts, so a waiter whose deadline passes on the
            // finishing frame still gets the full result.
            if (j.Walk.Done && j.WorkerDone) { Complete(j); return; }

            float now = Time.realtimeSinceStartup;
            if (Waiters.Count > 0)
            {
                object shared = null;
                // Runs backwards so RemoveAt does not shift entries not yet visited; one progress
                // snapshot is built lazily and shared by all waiters timing out on this tick.
                for (int i = Waiters.Count - 1; i >= 0; i--)
                {
                    if (now <= Waiters[i].Until) continue;
                    Waiters[i].Ok(shared ?? (shared = Progress()));
                    Waiters.RemoveAt(i);
                }
            }
        }

        static void Abort(string why)
        {
            _job = null;
            foreach (Waiter w in Waiters) w.Ok(new { ok = false, reason = why });
            Waiters.Clear();
        }

        /// <summary>
        /// Counts one world object: a loose retired item by its prefab hash and stack, plus any
        /// serialized inventory in its items bytes.
        /// </summary>
        static void Visit(Job j, ZDO z)
        {
            int hash = z.GetPrefab();
            int named = j.Names.IndexOfHash(hash);
            // Stack defaults to 1 and is floored at 1, so a stored 0 or negative stack still
            // counts one item.
            if (named >= 0) j.Ground[named] += Math.Max(1, z.GetInt(ZDOVars.s_stack, 1));
            byte[] items = z.GetByteArray(ZDOVars.s_items);
            // Fewer than four bytes cannot hold the inventory version int, so the object is not
            // counted as an inventory.
            if (items == null || items.Length < 4) return;
            j.Inventories++;
            int[] found = null;
            if (ScanInventory(j.Names, items, 0, items.Length, ref found) < 0) j.UnreadableInventories++;
            // found stays null unless a retired item was added, so ContainersWith counts only
            // holders of one.
            if (found == null) return;
            for (int i = 0; i < found.Length; i++) j.WorldTotal[i] += found[i];
            j.ContainersWith++;
            if (j.Containers.Count < MaxRows)
            {
                Vector3 p = z.GetPosition();
                // Falls back to "#" plus the hash when the scene has no such prefab.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                j.Containers.Add(new
                {
                    name = prefab != null ? prefab.name : "#" + hash,
                    x = Mathf.Round(p.x),
                    z = Mathf.Round(p.z),
                    creator = z.GetLong(ZDOVars.s_creator, 0L),
                    items = ToDict(j.Names, found),
                });
            }
        }

        /// <summary>
        /// Runs on the worker thread: first every character save, then every *.json under StoreRoot
        /// and its subfolders, adding per-prefab totals and capped detail rows.
        /// </summary>
        static void WorkerMain(Job j)
        {
            try
            {
                // Shared read buffer; ScanSaveFile may replace it with a larger one, which later
                // saves reuse.
                byte[] box = new byte[1 << 16];
                foreach (var entry in j.SaveFiles)
                {
                    int[] found = null;
                    int r = ScanSaveFile(j, entry.Value, ref box, ref found);
                    // -2 means a null or absent path; other negatives mean the file could not be
                    // parsed.
                    if (r == -2) j.MissingSaves++;
                    else if (r < 0) j.UnreadableSaves++;
                    // found is used even after a failed parse, since items counted before the bad
                    // read stay in it.
                    if (found != null)
                    {
                        for (int i = 0; i < found.Length; i++) j.SaveTotal[i] += found[i];
                        j.SavesWith++;
                        if (j.Saves.Count < MaxRows) j.Saves.Add(new { file = entry.Key, items = ToDict(j.Names, found) });
                    }
                    j.SavesDone++;
                    // Sleeps 1 ms after every 16th save (the 16th, 32nd, 48th and so on) to yield
                    // the CPU.
                    if ((j.SavesDone & 15) == 0) Thread.Sleep(1);
                }

                if (Directory.Exists(j.StoreRoot))
                {
                    string[] files = Directory.GetFiles(j.StoreRoot, "*.json", SearchOption.AllDirectories);
                    j.FilesTotal = files.Length;
                    var scanner = new JsonScanner(j.Names);
                    byte[] chunk = new byte[1 << 16];
                    foreach (string path in files)
                    {
                        int[] found = null;
                        try
                        {
                            // Sharing ReadWrite and Delete lets the file open even while another
                            // handle writes or deletes it.
                            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096))
                            {
                                // The scanner keeps state across chunks, so a value split between
                                // two reads is still seen; Reset starts each file clean.
                                scanner.Reset();
                                int n;
                                while ((n = fs.Read(chunk, 0, chunk.Length)) > 0) { scanner.Feed(chunk, n, ref found); j.BytesRead += n; }
                                scanner.End(ref found);
                            }
                        }
                        catch (Exception) { j.UnreadableFiles++; }
                        if (found != null)
                        {
                            for (int i = 0; i < found.Length; i++) j.StoreTotal[i] += found[i];
                            j.StoresWith++;
                            // Row names are paths relative to StoreRoot, with the leading
                            // separator trimmed.
                            if (j.Stores.Count < MaxRows) j.Stores.Add(new { file = path.Substring(j.StoreRoot.Length).TrimStart('\\', '/'), items = ToDict(j.Names, found) });
                        }
                        j.FilesDone++;
                        if ((j.FilesDone & 15) == 0) Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex) { j.WorkerError = ex.GetType().Name + ": " + ex.Message; }
            finally { j.WorkerDone = true; }
        }

        // -1 unreadable, -2 absent, else the player data scan's result. Reads straight from the
        // file; only the inner length-prefixed block is taken.
        static int ScanSaveFile(Job j, string path, ref byte[] buffer, ref int[] found)
        {
            try
            {
                if (path == null || !File.Exists(path)) return -2;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096))
                using (var br = new BinaryReader(fs))
                {
                    // The header is walked field by field: an int, a block with a 7-bit length of
                    // at most 4096 bytes that is skipped, a long and a bool.
                    br.ReadInt32();
                    int hash = Read7Bit(br);
                    if (hash < 0 || hash > 4096) return -1;
                    fs.Seek(hash, SeekOrigin.Current);
                    br.ReadInt64();
                    br.ReadBoolean();
                    // A false second bool means there is no player-data block, so the save is read
                    // but has nothing to count.
                    if (!br.ReadBoolean()) return 0;
                    int n = br.ReadInt32();
                    // The block length must be non-negative, within MaxSaveBytes and no longer
                    // than what is left of the file.
                    if (n < 0 || n > MaxSaveBytes || n > fs.Length - fs.Position) return -1;
                    // Grows to the larger of n and double the old size; a 65,536-byte buffer and n
                    // of 100,000 become 131,072 bytes.
                    if (buffer.Length < n) buffer = new byte[Math.Max(n, buffer.Length * 2)];
                    int got = 0;
                    while (got < n)
                    {
                        int k = fs.Read(buffer, got, n - got);
                        // A read of zero before n bytes means the file is shorter than it claimed.
                        if (k <= 0) return -1;
                        got += k;
                    }
                    j.BytesRead += n;
                    return ScanPlayerData(j.Names, buffer, n, ref found);
                }
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Reads a BinaryWriter 7-bit int: seven bits per byte, low bits first, with the high bit
        /// meaning another byte follows. Bytes 0x96 0x01 give 22 | (1 &lt;&lt; 7) = 150. A fifth
        /// byte that still has its high bit set returns -1.
        /// </summary>
        static int Read7Bit(BinaryReader br)
        {
            int result = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                int b = br.ReadByte();
                result |= (b & 127) << shift;
                if ((b & 128) == 0) return result;
            }
            return -1;
        }

        /// <summary>
        /// Requires the leading int to be at least 33, steps over 16 bytes, a length-prefixed
        /// string and 4 more bytes, then parses the inventory from there to len; any short read
        /// gives -1.
        /// </summary>
        internal static int ScanPlayerData(Names names, byte[] b, int len, ref int[] found)
        {
            var c = new Cursor(b, 0, len);
            if (c.Int() < 33) return -1;
            c.Skip(16);
            c.SkipString();
            c.Skip(4);
            return c.Bad ? -1 : ScanInventory(names, b, c.Pos, len, ref found);
        }

        /// <summary>
        /// Parses one serialized inventory between start and end, adding retired items to found;
        /// returns -1 on a bad layout, else 0, and counts added before a failure remain.
        /// </summary>
        static int ScanInventory(Names names, byte[] b, int start, int end, ref int[] found)
        {
            var c = new Cursor(b, start, end);
            int version = c.Int();
            if (c.Bad) return -1;
            // Versions 108 and above use a compact per-item layout whose optional fields are
            // announced by a flags byte; older versions read version-gated fixed fields.
            if (version >= 108)
            {
                int n = c.UShort();
                for (int i = 0; i < n && !c.Bad; i++)
                {
                    c.Skip(7);
                    int flags = c.Byte();
                    if ((flags & 4) != 0) c.Skip(2);
                    // Stack is a ushort when flag 8 is set, else 1.
                    int stack = (flags & 8) != 0 ? c.UShort() : 1;
                    if ((flags & 16) != 0) c.Skip(4);
                    if ((flags & 32) != 0) { c.Skip(8); c.SkipString(); }
                    // Without flag 64 the hash is 0, which IndexOfHash never matches, so the item
                    // is skipped.
                    int hash = (flags & 64) != 0 ? c.Int() : 0;
                    if ((flags & 128) != 0)
                    {
                        int m = c.NumItems();
                        for (int k = 0; k < m && !c.Bad; k++) { c.SkipString(); c.SkipString(); }
                    }
                    if (version >= 109 || version == 107) c.Skip(1);
                    // Stops before an item whose fields ran past the end is counted.
                    if (c.Bad) break;
                    int f = names.IndexOfHash(hash);
                    if (f >= 0) Add(names, ref found, f, stack);
                }
            }
            else
            {
                int n = c.Int();
                // An item count outside 0 to 100000 is treated as a corrupt layout.
                if (n < 0 || n > 100000) return -1;
                for (int i = 0; i < n && !c.Bad; i++)
                {
                    int len = c.Len();
                    int nameAt = c.Pos;
                    c.Skip(len);
                    int stack = c.Int();
                    c.Skip(4 + 4 + 1 + 4);
                    if (version >= 101) c.Skip(4);
                    if (version >= 102) c.Skip(4);
                    if (version >= 103) { c.Skip(8); c.SkipString(); }
                    if (version >= 104)
                    {
                        int m = c.Int();
                        if (m < 0 || m > 100000) return -1;
                        for (int k = 0; k < m && !c.Bad; k++) { c.SkipString(); c.SkipString(); }
                    }
                    if (version >= 105) c.Skip(4);
                    if (version >= 106) c.Skip(1);
                    if (version == 107 || version >= 109) c.Skip(1);
                    if (c.Bad) break;
                    // This layout stores the item name rather than a hash, so the name is compared
                    // as UTF-8 bytes in place.
                    int g = names.IndexOfBytes(b, nameAt, len);
                    if (g >= 0) Add(names, ref found, g, Math.Max(1, stack));
                }
            }
            return c.Bad ? -1 : 0;
        }

        /// <summary>
        /// Allocates found on the first hit, so a null found tells callers nothing was found.
        /// </summary>
        static void Add(Names names, ref int[] found, int at, int n)
        {
            if (found == null) found = new int[names.Prefabs.Length];
            found[at] += n;
        }

        /// <summary>
        /// Only positive counts appear; a null array gives an empty dictionary.
        /// </summary>
        static Dictionary<string, int> ToDict(Names names, int[] counts)
        {
            var d = new Dictionary<string, int>();
            if (counts != null)
                for (int i = 0; i < counts.Length; i++)
                    if (counts[i] > 0) d[names.Prefabs[i]] = counts[i];
            return d;
        }

        // --- a JSON store in memory ------------------------------------------------------
        public static Dictionary<string, int> ScanText(string text)
        {
            var names = new Names();
            var scanner = new JsonScanner(names);
            int[] found = null;
            byte[] box = Encoding.UTF8.GetBytes(text ?? "");
            scanner.Feed(box, box.Length, ref found);
            return ToDict(names, found);
        }

        /// <summary>
        /// Clears _job first so a later Request starts anew, sums the four sources per prefab,
        /// caches the result with its time and answers all queued waiters.
        /// </summary>
        static void Complete(Job j)
        {
            _job = null;
            var byPrefab = new Dictionary<string, int>();
            for (int i = 0; i < j.Names.Prefabs.Length; i++)
            {
                // For example 2 in saves, 1 in stores, 3 in inventories and 0 on the ground gives
                // 6 for that prefab.
                int n = j.SaveTotal[i] + j.StoreTotal[i] + j.WorldTotal[i] + j.Ground[i];
                if (n > 0) byPrefab[j.Names.Prefabs[i]] = n;
            }
            long heapNow = GC.GetTotalMemory(false);
            var result = new
            {
                ok = true,
                byPrefab = byPrefab,
                saves = j.Saves,
                savesWithFoci = j.SavesWith,
                savesScanned = j.SavesDone,
                unreadableSaves = j.UnreadableSaves,
                missingSaves = j.MissingSaves,
                stores = j.Stores,
                storesWithFoci = j.StoresWith,
                storeFilesScanned = j.FilesDone,
                unreadableStoreFiles = j.UnreadableFiles,
                world = new
                {
                    ground = ToDict(j.Names, j.Ground),
                    inContainers = ToDict(j.Names, j.WorldTotal),
                    containers = j.Containers,
                    containersWithFoci = j.ContainersWith,
                    inventoriesRead = j.Inventories,
                    unreadableInventories = j.UnreadableInventories,
                    zdosVisited = j.Walk.Visited,
                },
                byteCap = MaxRows,
                prefabs = j.Names.Prefabs,
                perf = new
                {
                    seconds = Math.Round(Time.realtimeSinceStartup - j.StartedAt, 2),
                    frames = j.Walk.Frames,
                    maxSliceMs = Math.Round(j.Walk.MaxSliceMs, 2),
                    maxFrameMs = Math.Round(j.MaxFrameMs, 1),
                    heapMb = Math.Round((heapNow - j.HeapAtStart) / (1024.0 * 1024.0), 1),
                    bytesRead = j.BytesRead,
                },
                workerError = j.WorkerError,
            };
            _last = result;
            _lastAt = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo("Staffs: census done in " + result.perf.seconds + " s: " + byPrefab.Count + " kinds, "
                + j.SavesWith + " saves, " + j.StoresWith + " stores, " + j.ContainersWith + " containers hold retired staffs "
                + "(slice max " + result.perf.maxSliceMs + " ms, frame max " + result.perf.maxFrameMs + " ms)"
                + (j.WorkerError != null ? "; worker: " + j.WorkerError : ""));
            foreach (Waiter w in Waiters) w.Ok(result);
            Waiters.Clear();
        }

        // --- readers for the binary layout ------------------------------------------------

        struct Cursor
        {
            /// <summary>
            /// A bounds-checked little-endian reader between Pos and _end. Once a read would pass
            /// _end, Bad stays true and later reads return 0 or do nothing, so callers can check
            /// Bad once after a run of reads.
            /// </summary>
            readonly byte[] _b;
            readonly int _end;
            public int Pos;
            public bool Bad;

            public Cursor(byte[] b, int start, int end)
            {
                _b = b;
                Pos = start;
                // _end is clamped to the array length, so a too-large end cannot read outside b.
                _end = Math.Min(end, b.Length);
                Bad = false;
            }

            /// <summary>
            /// A negative n also fails, which guards Skip against lengths read from corrupt data.
            /// </summary>
            bool Has(int n) { if (Bad || n < 0 || Pos + n > _end) { Bad = true; return false; } return true; }
            public void Skip(int n) { if (Has(n)) Pos += n; }
            public int Byte() => Has(1) ? _b[Pos++] : 0;
            public int UShort() { if (!Has(2)) return 0; int v = _b[Pos] | (_b[Pos + 1] << 8); Pos += 2; return v; }
            /// <summary>
            /// Little-endian: bytes 01 02 00 00 read as 513.
            /// </summary>
            public int Int() { if (!Has(4)) return 0; int v = _b[Pos] | (_b[Pos + 1] << 8) | (_b[Pos + 2] << 16) | (_b[Pos + 3] << 24); Pos += 4; return v; }
            /// <summary>
            /// One byte, or two when the first has its high bit set: 0x81 0x05 gives (1 &lt;&lt; 8)
            /// | 5 = 261.
            /// </summary>
            public int NumItems() { int n = Byte(); if ((n & 128) != 0) n = ((n & 127) << 8) | Byte(); return n; }

            // The BinaryWriter 7-bit length, then that many bytes.
            public int Len()
            {
                int n = 0;
                int shift = 0;
                for (; shift < 35; shift += 7)
                {
                    int v = Byte();
                    if (Bad) return -1;
                    n |= (v & 127) << shift;
                    if ((v & 128) == 0) break;
                }
                // Five continuation bytes, an overflowed negative value or a length past _end all
                // mark the cursor bad.
                if (shift >= 35 || n < 0 || Pos + n > _end) { Bad = true; return -1; }
                return n;
            }

            public void SkipString() { int n = Len(); if (!Bad) Pos += n; }
        }

        // --- a scan for the store-by-key JSON --------------------------------------------
        //
        // Quoted base64 values are decoded from their first 32 characters; a value whose
        // decoded head is a length-prefixed retired prefab name is counted, with the stack
        // that follows the name when it fits.
        internal sealed class JsonScanner
        {
            /// <summary>
            /// 32 kept characters decode to at most 24 bytes, the size of _decoded.
            /// </summary>
            const int Keep = 32;
            readonly Names _names;
            readonly byte[] _head = new byte[Keep];
            readonly byte[] _decoded = new byte[24];
            /// <summary>
            /// _run counts the open value's base64 characters and _pad its padding signs; _open
            /// means a quote started a candidate and _valid that every character so far fits
            /// base64.
            /// </summary>
            int _run, _pad;
            bool _open, _valid;

            public JsonScanner(Names names) { _names = names; }

            public void Reset() { _open = false; _valid = false; _run = 0; _pad = 0; }

            public void Feed(byte[] buf, int n, ref int[] found)
            {
                for (int i = 0; i < n; i++)
                {
                    byte c = buf[i];
                    // 34 is the double quote. It closes a value only if the value is still valid,
                    // has at least 24 characters and a total length divisible by four; any other
                    // quote starts a new candidate. A short key such as "id" is just reopened at
                    // its closing quote, and the colon after it invalidates that candidate before
                    // the value's own opening quote.
                    if (c == 34)
                    {
                        if (_open && _valid && _run >= 24 && (_run + _pad) % 4 == 0) { Check(ref found); _open = false; }
                        else { _open = true; _valid = true; _run = 0; _pad = 0; }
                    }
                    else if (_open && _valid)
                    {
                        // 61 is the padding sign; more than two, or any character after padding or
                        // outside the base64 alphabet, invalidates the value.
                        if (c == 61) { if (++_pad > 2) _valid = false; }
                        else if (_pad > 0 || !IsB64(c)) _valid = false;
                        else { if (_run < Keep) _head[_run] = c; _run++; }
                    }
                }
            }

            /// <summary>
            /// Clears the state; a value still open when the input ends is not counted.
            /// </summary>
            public void End(ref int[] found) { Reset(); }

            static bool IsB64(byte c) =>
                (c >= 65 && c <= 90) || (c >= 97 && c <= 122) || (c >= 48 && c <= 57) || c == 43 || c == 47;

            /// <summary>
            /// Maps a base64 character to its 6-bit value; every character not matched earlier
            /// yields 63, so it is only given characters IsB64 accepted.
            /// </summary>
            static int Val(byte c) =>
                c >= 65 && c <= 90 ? c - 65
                : c >= 97 && c <= 122 ? c - 97 + 26
                : c >= 48 && c <= 57 ? c - 48 + 52
                : c == '+' ? 62 : 63;

            /// <summary>
            /// Decodes the kept head in whole 4-character groups, then reads the first decoded byte
            /// as a name length and looks up the bytes after it. A 40-character value keeps 32
            /// characters, so d is 24 bytes.
            /// </summary>
            void Check(ref int[] found)
            {
                int head = Math.Min(_run, Keep) / 4 * 4;
                int d = 0;
                for (int i = 0; i < head; i += 4)
                {
                    int v = Val(_head[i]) << 18 | Val(_head[i + 1]) << 12 | Val(_head[i + 2]) << 6 | Val(_head[i + 3]);
                    _decoded[d++] = (byte)(v >> 16);
                    _decoded[d++] = (byte)(v >> 8);
                    _decoded[d++] = (byte)v;
                }
                // The length byte must be non-zero, below 128 and no longer than any name, and the
                // name must fit inside the decoded bytes.
                if (d < 2 || (_decoded[0] & 128) != 0 || _decoded[0] == 0
                    || _decoded[0] > _names.MaxLength || 1 + _decoded[0] > d) return;
                int f = _names.IndexOfBytes(_decoded, 1, _decoded[0]);
                if (f < 0) return;
                int stack = 1;
                // A stack int is read only when its four bytes lie in the decoded head and in the
                // value's real decoded length, groups times three minus padding; 26 characters
                // plus 2 pads decode to 28 / 4 * 3 - 2 = 19 bytes.
                if (1 + _decoded[0] + 4 <= d && 1 + _decoded[0] + 4 <= (_run + _pad) / 4 * 3 - _pad)
                {
                    int n = _decoded[1 + _decoded[0]] | _decoded[2 + _decoded[0]] << 8
                        | _decoded[3 + _decoded[0]] << 16 | _decoded[4 + _decoded[0]] << 24;
                    // Stacks outside 1 to 100000 fall back to 1.
                    if (n >= 1 && n <= 100000) stack = n;
                }
                if (found == null) found = new int[_names.Prefabs.Length];
                found[f] += stack;
            }
        }
    }
}
