using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// Keeps a journal of each ward's ground and the pieces built in it, per world, refreshed every twenty seconds.
    /// Pieces that disappear without their owner taking them down are noted with a likely cause, and an admin can
    /// restore a ward's terrain, its missing pieces, or both.
    /// </summary>
    [HarmonyPatch]
    public static class WardJournal
    {
        /// <summary>
        /// Seconds between two reads of the same ward.
        /// </summary>
        public const float Every = 20f;
        const double BudgetMs = 3.0;
        /// <summary>
        /// Revision steps added to a compiler after a restore writes it.
        /// </summary>
        const uint Ahead = 200u;
        // A terrain edit this recent is given as the cause when a piece goes missing
        const float TerrainCauseWindow = 300f;
        // How many lost pieces one ward's record keeps
        const int LostKeep = 200;
        static WardTerrainStore _store;
        static string _world;
        static readonly Dictionary<string, float> LastScan = new Dictionary<string, float>();
        static readonly Dictionary<ZDOID, uint> CompRev = new Dictionary<ZDOID, uint>();
        static readonly Dictionary<ZDOID, uint> PieceRev = new Dictionary<ZDOID, uint>();
        static readonly Dictionary<string, Dictionary<string, PieceRecord>> Mem = new Dictionary<string, Dictionary<string, PieceRecord>>();
        static readonly Dictionary<string, float> TerrainChangedAt = new Dictionary<string, float>();
        static readonly Dictionary<string, float> PlayerRemoved = new Dictionary<string, float>();
        static readonly Dictionary<int, bool> PieceMemo = new Dictionary<int, bool>();
        static readonly HashSet<string> NotedLost = new HashSet<string>();
        // Ward and compiler pairs whose last reading looked reset against the kept copy
        static readonly HashSet<(string, ZDOID)> ResetSeen = new HashSet<(string, ZDOID)>();
        static readonly Dictionary<string, ZDOID> _pending = new Dictionary<string, ZDOID>();
        static bool _dirty;
        static float _nextSave;
        static readonly int CompilerHash = "_TerrainCompiler".GetStableHashCode();
        static readonly int PlayerHash = "Player".GetStableHashCode();
        static float _nextTick;
        static int _cursor;
        static readonly List<ZDO> Found = new List<ZDO>();
        static readonly Dictionary<string, string> JsonCache = new Dictionary<string, string>();
        static readonly HashSet<string> DirtyKeys = new HashSet<string>();
        static readonly HashSet<string> PackDue = new HashSet<string>();
        static long _seq;
        static long _written;
        static volatile bool _writeFailed;
        static readonly object WriteLock = new object();
        static bool _registered;
        /// <summary>
        /// The per-ward set picks what Flush serializes again, and the flag says any write is due.
        /// </summary>
        static void MarkDirty(string key) { DirtyKeys.Add(key); _dirty = true; }

        // The steady round stops once its time budget is spent; an admin's own scan is never cut short
        static System.Diagnostics.Stopwatch _sw;
        static double _budgetMs;
        static bool _unlimited;
        const int MinWork = 25;
        /// <summary>
        /// No pass can be stopped before 25 units of work, so a busy tick still makes some
        /// progress. A compiler costs five units and a piece costs one.
        /// </summary>
        static bool OverBudget(int work) =>
            !_unlimited && work >= MinWork && _sw != null && _sw.Elapsed.TotalMilliseconds > _budgetMs;

        // What this server did, for the admin page
        public static long Scans;
        public static long PiecesAdded;
        public static long PiecesRemoved;
        public static long PiecesLost;
        public static long TerrainStored;
        public static long SuspectStates; // a terrain read that looked reset against the kept copy

        /// <summary>
        /// What a ward is called across the record, the API and the admin commands: its kind and its rounded position.
        /// </summary>
        public static string KeyOf(WardTerrain.Area a) =>
            (a.Mini ? "mini@" : "ward@") + Mathf.RoundToInt(a.X) + "," + Mathf.RoundToInt(a.Z);

        /// <summary>The record for this world. Switching world writes the one left first.</summary>
        static WardTerrainStore Store()
        {
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(w)) return null;
            if (_store != null && _world == w) return _store;
            // Runs while _store and _world still point at the world being left, so that world's
            // record goes to its own path before they are replaced.
            Flush();
            _world = w;
            _store = JsonStore.Load<WardTerrainStore>(JsonStore.PathFor("ward_terrain", w), "Ward terrain journal");
            if (_store.Wards == null) _store.Wards = new Dictionary<string, WardSnapshot>();
            // Nothing from the world before this one is remembered
            Mem.Clear(); CompRev.Clear(); PieceRev.Clear();
            LastScan.Clear(); JsonCache.Clear(); DirtyKeys.Clear(); PackDue.Clear();

            // Written on a clean stop too
            if (!_registered)
            {
                // Registered once per process, however many worlds are loaded.
                _registered = true;
                StoreFlush.Register("WardJournal", Flush);
            }
            return _store;
        }

        /// <summary>Writes the record if it has changed, re-serializing only the wards that were marked dirty.</summary>
        public static void Flush() { Flush(wait: true); }

        static void Flush(bool wait)
        {
            if (!_dirty || _store == null || _world == null) return;
            // The flag is cleared before the write. A failed background write sets _writeFailed,
            // and Tick turns that back into _dirty, so the record is tried again.
            _dirty = false;
            string path = JsonStore.PathFor("ward_terrain", _world);
            int version; List<KeyValuePair<string, string>> entries;
            try
            {
                // Only wards marked dirty are serialized again. A dirty key whose ward is gone
                // leaves the cache.
                foreach (string dk in DirtyKeys) if (_store.Wards.TryGetValue(dk, out WardSnapshot ds)) JsonCache[dk] = JsonConvert.SerializeObject(ds, Formatting.Indented); else JsonCache.Remove(dk);
                DirtyKeys.Clear();
                // Wards not yet cached, for example all of them after a world switch, are
                // serialized here.
                foreach (KeyValuePair<string, WardSnapshot> kv in _store.Wards)
                    if (!JsonCache.ContainsKey(kv.Key)) JsonCache[kv.Key] = JsonConvert.SerializeObject(kv.Value, Formatting.Indented);
                // The count is compared first, so the search for stale keys runs only when one can
                // exist.
                if (JsonCache.Count != _store.Wards.Count)
                    foreach (string d in JsonCache.Keys.Where(k => !_store.Wards.ContainsKey(k)).ToList())
                        JsonCache.Remove(d);
                // The pool thread gets its own copy of the entries and the version, and never
                // reads JsonCache or the store while the main thread changes them.
                entries = new List<KeyValuePair<string, string>>(JsonCache);
                version = _store.Version;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Ward journal: could not prepare the save: " + ex.Message);
                _dirty = true; return;
            }
            // Written in the foreground when asked to wait, otherwise on the thread pool
            long seq = ++_seq;
            // A foreground write still takes WriteLock, so it waits for any background write in
            // progress.
            if (wait) WriteFile(path, version, entries, seq);
            else System.Threading.ThreadPool.QueueUserWorkItem(_ => WriteFile(path, version, entries, seq));
        }

        /// <summary>
        /// Assembles the file from each ward's already serialized JSON and writes it atomically; a write older than the last one written is dropped.
        /// </summary>
        static void WriteFile(string path, int version, List<KeyValuePair<string, string>> entries, long seq)
        {
            lock (WriteLock)
            {
                // Background writes can finish out of order; seq only grows, so a snapshot taken
                // before the last one written is never allowed to replace it.
                if (seq < _written) return;
                try
                {
                    var sb = new System.Text.StringBuilder(64 * 1024);
                    // The file is assembled by hand in the same shape as the store: a Version and
                    // a Wards object keyed by ward. JsonConvert.ToString quotes and escapes each
                    // key.
                    sb.Append("{\n  \"Version\": ").Append(version).Append(",\n  \"Wards\": {");
                    for (int i = 0; i < entries.Count; i++)
                        sb.Append(i == 0 ? "\n" : ",\n").Append("    ").Append(JsonConvert.ToString(entries[i].Key)).Append(": ").Append(entries[i].Value);
                    // With no wards the result is "Wards": {} and the closing brace.
                    sb.Append(entries.Count == 0 ? "}\n}" : "\n  }\n}");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    AtomicFile.WriteAllText(path, sb.ToString()); // one whole file or the older one
                    _written = seq;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Ward journal: could not save: " + ex.Message);
                    _writeFailed = true;
                }
            }
        }

        /// <summary>
        /// Read every ward now rather than on the steady round: four passes at most, without the time budget, then written.
        /// </summary>
        public static void ScanNow()
        {
            LastScan.Clear();
            _nextTick = 0f;
            // An admin's command isn't cut short by the budget
            _unlimited = true;
            // Tick's own ward loop still stops at its budget; _unlimited lifts only the per-item
            // check inside a ward. Four ticks may therefore leave some wards unread when there are
            // many.
            try { for (int i = 0; i < 4; i++) { Tick(); _nextTick = 0f; } }
            finally { _unlimited = false; }
            Flush();
        }

        /// <summary>Forget the loaded world, writing what hasn't been written first.</summary>
        public static void Unload()
        {
            Flush();
            _store = null; _world = null;
        }

        // ---- build actions near a ward ----

        /// <summary>
        /// Look again at the wards near a point on the next tick. A no-op until the journal has scanned anything.
        /// </summary>
        public static void Touched(Vector3 pos)
        {
            // With nothing scanned yet, every ward is already due.
            if (LastScan.Count == 0) return;
            // Any ward overlapping a 64 by 64 box centred on the point.
            foreach (WardTerrain.Area a in WardTerrain.Touching(pos.x - 32f, pos.z - 32f, pos.x + 32f, pos.z + 32f))
                LastScan.Remove(KeyOf(a));
        }

        /// <summary>A refused terrain edit near a point counts as a recent terrain change for every ward it touches.</summary>
        public static void NoteTerrainRefused(Vector3 pos)
        {
            foreach (WardTerrain.Area a in WardTerrain.All())
                if (a.Touches(pos.x - 32f, pos.z - 32f, pos.x + 32f, pos.z + 32f))
                    TerrainChangedAt[KeyOf(a)] = Time.realtimeSinceStartup;
        }

        // ---- the wards' pieces ----

        /// <summary>
        /// A prefab that is a Piece and not a Plant. The answer is remembered per hash once the prefab is known.
        /// </summary>
        static bool IsPieceHash(int hash)
        {
            // A known prefab's answer is remembered. An unknown hash isn't, so it is asked again
            // once ZNetScene has it.
            if (PieceMemo.TryGetValue(hash, out bool is_piece)) return is_piece;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            is_piece = prefab != null && prefab.GetComponent<Piece>() != null && prefab.GetComponent<Plant>() == null;
            if (prefab != null) PieceMemo[hash] = is_piece;
            return is_piece;
        }

        /// <summary>
        /// Empty when the prefab or scene is missing, so a key can still be formed.
        /// </summary>
        static string PrefabName(int hash) => ZNetScene.instance?.GetPrefab(hash)?.name ?? "";

        /// <summary>
        /// What is kept of a standing piece to tell it apart: the prefab it was built from and its position, keyed by <c>PieceBook</c>.
        /// </summary>
        static string KeyOfZdo(ZDO z)
        {
            Vector3 p = z.GetPosition();
            return PieceBook.KeyOf(PrefabName(z.GetPrefab()), p.x, p.y, p.z);
        }

        // ---- a player's own hand in a piece's loss ----

        /// <summary>
        /// A player's removal: noted before, checked after. <c>__state</c> carries the piece's key from prefix to postfix.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void WearNTear_Remove_Note(WearNTear __instance, out string __state) => __state = NoteFor(__instance);
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove"), HarmonyPostfix]
        static void WearNTear_Remove_Done(string __state) => Done(__state);

        /// <summary>A hit: only one whose attacker is a player is noted.</summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void WearNTear_Damage_Note(WearNTear __instance, HitData hit, out string __state)
        {
            __state = null;
            if (hit == null) return;
            // With no attacker there is nothing to look up. Hits by anything but a player are not
            // noted, so such a loss ends up counted as lost.
            ZDO a = hit.m_attacker.IsNone() ? null : ZDOMan.instance?.GetZDO(hit.m_attacker);
            if (a != null && a.GetPrefab() == PlayerHash) __state = NoteFor(__instance);
        }
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage"), HarmonyPostfix]
        static void WearNTear_Damage_Done(string __state) => Done(__state);

        static string NoteFor(WearNTear w)
        {
            if (_store == null || ZNet.instance == null || !ZNet.instance.IsServer() || w == null) return null;
            ZNetView view = w.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only a piece someone built
            if (z == null || z.GetLong(ZDOVars.s_creator, 0L) == 0) return null;
            string key = KeyOfZdo(z);
            _pending[key] = z.m_uid;
            return key;
        }

        static void Done(string key)
        {
            if (key == null) return;
            if (_pending.TryGetValue(key, out ZDOID uid))
            {
                _pending.Remove(key);
                // Destroyed means gone: noted as a player's removal
                if (ZDOMan.instance.GetZDO(uid) == null)
                {
                    PlayerRemoved[key] = Time.realtimeSinceStartup;
                    // Only entries older than ten minutes go, so the map can stay above 4096 and
                    // Prune then runs on every new removal.
                    if (PlayerRemoved.Count > 4096) Prune();
                }
            }
        }
        // Drops removals older than ten minutes
        static void Prune()
        {
            float now = Time.realtimeSinceStartup;
            foreach (string k in PlayerRemoved.Where(kv => now - kv.Value > 600).Select(kv => kv.Key).ToList()) PlayerRemoved.Remove(k);
        }

        /// <summary>Scans the wards due for a look, at most once a second and within a small time budget, on a dedicated server only.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ZNet.instance.IsDedicated() || !TerritoryServer.Registered || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                // The world has gone: what it held is written and forgotten
                if (ZNet.instance == null && _store != null) Unload();
                return;
            }
            // A failed background write is tried again
            if (_writeFailed) { _writeFailed = false; _dirty = true; }
            // The once-a-second gate; ScanNow opens it by setting _nextTick to zero.
            if (Time.realtimeSinceStartup < _nextTick) return;
            _nextTick = Time.realtimeSinceStartup + 1f;

            WardTerrainStore store = Store();
            if (store == null) return;

            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The 3 ms base plus whatever extra IdleMaintenance grants for this tick.
                double budget = BudgetMs + IdleMaintenance.Budget(0d);
                // The stopwatch and budget are shared statically so OverBudget can see them inside
                // ScanWard.
                _sw = sw; _budgetMs = budget; // so the piece list below checks it per piece as well as per ward
                var wards = WardTerrain.All();
                // The record is still saved when there are no wards.
                if (wards.Count == 0) { SaveIfDue(); return; }
                int done = 0;
                // Each ward is visited at most once per tick. _cursor persists between ticks, so
                // the next tick continues from where this one stopped.
                while (done < wards.Count && sw.Elapsed.TotalMilliseconds < budget)
                {
                    WardTerrain.Area a = wards[_cursor++ % wards.Count];
                    string key = KeyOf(a);
                    if (!LastScan.TryGetValue(key, out float last) || Time.realtimeSinceStartup - last >= Every)
                    {
                        // Stamped before the scan, so a ward that throws waits the full twenty
                        // seconds instead of being retried every tick.
                        LastScan[key] = Time.realtimeSinceStartup;
                        // A ward that was cut short is backdated to 0.5 s short of due. For
                        // example, scanned at t=100 and stored as 80.5, it is due at t=100.5,
                        // which means the next one-second tick.
                        try { if (!ScanWard(store, a, key)) LastScan[key] = Time.realtimeSinceStartup - Every + 0.5f; /* cut short: back again within the second */ }
                        catch (Exception ex) { Plugin.Log.LogWarning("Ward journal: " + key + ": " + ex.Message); }
                    }
                    done++;
                }
            }
            SaveIfDue();
        }

        /// <summary>Writes the record in the background when it has changed, at most every thirty seconds.</summary>
        static void SaveIfDue()
        {
            if (_dirty && Time.realtimeSinceStartup >= _nextSave)
            {
                // At most one background write every thirty seconds.
                _nextSave = Time.realtimeSinceStartup + 30f;
                Flush(wait: false);
            }
        }

        // ---- the scan ----

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Terrain compilers in the ward's sector whose reach touches the ward, from <paramref name="sector"/> when the caller has one to share.</summary>
        static List<ZDO> Compilers(WardTerrain.Area a, List<ZDO> sector = null)
        {
            if (sector == null)
            {
                Found.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(a.X, 0f, a.Z)), new SimulationDistance(1, 0, false), Found,
                    (List<ZDO>)null);
                sector = Found;
            }
            // A compiler counts when a 64 by 64 box around it overlaps the ward.
            return sector.Where(z => z != null && z.IsValid() && z.GetPrefab() == CompilerHash
                && a.Touches(z.GetPosition().x - 32f, z.GetPosition().z - 32f,
                             z.GetPosition().x + 32f, z.GetPosition().z + 32f)).ToList();
        }

        /// <summary>One ward: what it is now, against what was kept.</summary>
        /// <returns>
        /// <c>false</c> when the pass was cut short by the time budget, so the ward is looked at again within a second.
        /// </returns>
        static bool ScanWard(WardTerrainStore store, WardTerrain.Area a, string key)
        {
            Scans++;
            store.Wards.TryGetValue(key, out WardSnapshot old);

            ZDO wardZdo = ZDOMan.instance.GetZDO(a.Id); // find by id, never by search
            string owner = wardZdo != null ? TerritoryServer.OwnerOf(wardZdo) : null;
            string account = wardZdo != null ? TerritoryServer.AccountOfStructure(wardZdo) : null;

            // Set whenever this scan creates a record, so the new record is written even if
            // nothing else changed.
            bool changedOwner = false;

            // The compilers: revision-gated, and only the ones that changed are read at all
            int spent = 0; // work done in this pass, against the budget
            bool stopped = false; // the pass was cut short

            var list = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(a.X, 0f, a.Z)), new SimulationDistance(1, 0, false), list, (List<ZDO>)null);

            List<ZDO> comps = Compilers(a, list);
            foreach (ZDO z in comps)
            {
                if (OverBudget(spent)) { stopped = true; break; }
                spent += 5;
                uint rev = z.DataRevision;
                // An unchanged revision skips the compiler without decoding anything.
                if (CompRev.TryGetValue(z.m_uid, out uint seen) && seen == rev) continue; // nothing in it since last looked
                byte[] b = z.GetByteArray(ZDOVars.s_TCData);
                if (b == null) continue; // an empty compiler: nothing in it to keep

                TerrainCells cur;
                // CompRev isn't set on this path, so a compiler that can't be decoded is read
                // again on every pass.
                try { cur = World.TerrainCodec.Decode(b); } catch (Exception) { continue; } // a damaged copy is never worth keeping

                Vector3 zp = z.GetPosition();
                Func<int, bool> test = WardTerrain.CellTestIn(a, zp.x, zp.z, cur.Pitch);
                // The kept zone is matched by its centre, within one unit on each axis.
                SnapshotZone oldZone = old?.Zones.FirstOrDefault(s => Mathf.Abs(s.CX - zp.x) < 1f && Mathf.Abs(s.CZ - zp.z) < 1f);
                // Noted before the reset check, so a reading that looks reset is not judged again
                // until the compiler's revision moves. Meanwhile the ward stays suspect and the
                // kept copy stays.
                CompRev[z.m_uid] = rev; // noted whatever happens below
                if (oldZone != null)
                {
                    TerrainCells lastCells = TerrainSnapshot.Unpack(oldZone);

                    // Edits that were kept now read as gone: the ward is marked suspect and the last good copy is kept for a restore
                    if (TerrainSnapshot.LooksReset(lastCells, cur, test))
                    {
                        ResetSeen.Add((key, z.m_uid));
                        if (!old.Suspect) { old.Suspect = true; old.SuspectAt = Now; MarkDirty(key); }
                        SuspectStates++;
                        Plugin.Log.LogWarning($"Ward journal: {key}: terrain in the ward looks reset ({WardTerrainRules.CountReverted(lastCells, cur, test)} vertices lost their edits, operations {lastCells.Operations} -> {cur.Operations}); the good copy is kept. Admin: ward_terrain_restore");
                        // The kept copy isn't overwritten by a reading that looks reset.
                        continue;
                    }
                }
                ResetSeen.Remove((key, z.m_uid));

                SnapshotZone now = TerrainSnapshot.Pack(cur, zp.x, zp.z, test);
                // Nothing kept and nothing of this ward in the compiler: there is no record to
                // start.
                if (oldZone == null && now.Count == 0) continue;
                if (old == null) { old = new WardSnapshot { Key = key, X = a.X, Z = a.Z }; store.Wards[key] = old; changedOwner = true; }
                // Stored only when the packed cells or the operation count differ from what was
                // kept.
                if (oldZone == null || oldZone.Cells != now.Cells || oldZone.Operations != now.Operations)
                {
                    if (oldZone != null) old.Zones.Remove(oldZone);
                    old.Zones.Add(now);
                    old.At = Now;
                    // fresh good data: the next reading is judged against this; still suspect while another zone reads reset
                    old.Suspect = comps.Any(c => ResetSeen.Contains((key, c.m_uid)));
                    TerrainChangedAt[key] = Time.realtimeSinceStartup; // the cause given to a piece lost soon after
                    TerrainStored++;
                    MarkDirty(key);
                }
            }

            // The standing pieces, from the same sector list
            Dictionary<string, ZDO> standing = StandingPieces(a, list);

            if (!Mem.TryGetValue(key, out Dictionary<string, PieceRecord> mem))
            {
                // First look at this ward since the start: what the file kept
                mem = new Dictionary<string, PieceRecord>();
                if (old != null) foreach (PieceRecord p in PieceBook.Unpack(old.Pieces)) mem[p.Key] = p;
                Mem[key] = mem;
            }
            // A piece a player recently took down counts as removed, not lost
            PieceDiff diff = PieceBook.Diff(mem.Keys, standing.Keys, k => PlayerRemoved.ContainsKey(k));
            bool any = false;
            // Pieces read as added this turn are skipped by the changed-data loop below.
            var readFresh = new HashSet<string>(diff.Added);
            // If the budget stops this loop, the remaining added pieces stay out of mem and come
            // back as added on the next pass.
            foreach (string k in diff.Added) { if (OverBudget(spent)) { stopped = true; break; } spent++; mem[k] = Record(standing[k]); PieceRev[standing[k].m_uid] = standing[k].DataRevision; PiecesAdded++; any = true; }
            // A ward with pieces but no record yet gets one now
            if (diff.Added.Count > 0 && old == null && mem.Count > 0) { old = new WardSnapshot { Key = key, X = a.X, Z = a.Z }; store.Wards[key] = old; changedOwner = true; }
            // Pieces already known whose data has changed since they were read
            foreach (KeyValuePair<string, ZDO> kv in standing)
            {
                if (stopped) break;
                if (readFresh.Contains(kv.Key)) continue; // read for the first time this turn, already noted
                ZDO z = kv.Value;
                if (PieceRev.TryGetValue(z.m_uid, out uint seen) && seen == z.DataRevision) continue;
                if (OverBudget(spent)) { stopped = true; break; }
                spent++;
                mem[kv.Key] = Record(z);
                PieceRev[z.m_uid] = z.DataRevision;
                any = true;
            }
            // The PlayerRemoved entry goes with it, so a later piece with the same prefab and
            // position isn't taken as a player's removal.
            foreach (string k in diff.Removed) { mem.Remove(k); PlayerRemoved.Remove(k); PiecesRemoved++; any = true; }

            // Lost pieces that stand again are no longer lost
            if (old != null && old.Lost.Count > 0)
            {
                int before = old.Lost.Count;
                old.Lost.RemoveAll(l => standing.ContainsKey(PieceBook.KeyOf(l.Prefab, l.X, l.Y, l.Z)));
                if (old.Lost.Count != before) any = true;
            }
            // A lost piece stays in mem, so it comes back in diff.Lost on every scan. NotedLost
            // and the record's own Lost list keep it to one entry, and a key that stands again is
            // dropped here so a second loss is noted afresh.
            NotedLost.RemoveWhere(standing.ContainsKey); // standing again: noted afresh if it goes again
            // Gone without a player taking them down: noted once, with a recent terrain change as the likely cause where there was one
            foreach (string k in diff.Lost)
            {
                PieceRecord p = mem[k];
                // A plant is dropped from mem instead of being noted.
                if (ZNetScene.instance?.GetPrefab(p.Prefab)?.GetComponent<Plant>() != null) { mem.Remove(k); any = true; continue; } // a plant isn't a loss
                if (NotedLost.Contains(k)) continue;
                // After a restart NotedLost is empty, so the record's Lost list is what stops a
                // piece lost before the restart from being noted twice.
                if (old != null && old.Lost.Any(l => PieceBook.KeyOf(l.Prefab, l.X, l.Y, l.Z) == k)) continue;
                NotedLost.Add(k);
                string why = TerrainChangedAt.TryGetValue(key, out float t) && Time.realtimeSinceStartup - t < TerrainCauseWindow
                    ? "the ground in the ward changed just before (terrain data change: support lost)"
                    : "no player took it down: collapsed from lost support, destroyed by damage, or removed by a game that owned it";
                if (old == null) { old = new WardSnapshot { Key = key, X = a.X, Z = a.Z }; store.Wards[key] = old; changedOwner = true; }
                old.Lost.Add(new LostPiece { Prefab = p.Prefab, X = p.X, Y = p.Y, Z = p.Z, At = Now, Cause = why });
                // Only the newest LostKeep entries are kept; the oldest goes first.
                if (old.Lost.Count > LostKeep) old.Lost.RemoveAt(0);
                PiecesLost++;
                any = true;
                Plugin.Log.LogWarning($"Ward journal: {key} ({owner ?? "?"}): lost {p.Prefab} at {p.X:0},{p.Z:0}: {why}. Kept in the journal; admin ward_restore pieces brings it back.");
            }

            // PackDue carries a cut-short pass's changes forward, so the next full pass packs and
            // writes them even if it finds nothing new.
            bool write = any || changedOwner || PackDue.Contains(key);
            // A pass that was cut short doesn't pack the pieces: they are packed on a later pass
            if (stopped)
            {
                if (any) PackDue.Add(key);
                write = false;
            }
            if (write)
            {
                if (old == null)
                {
                    // Without a record and with nothing remembered, there is nothing to write.
                    if (mem.Count == 0) return !stopped;
                    old = new WardSnapshot { Key = key, X = a.X, Z = a.Z };
                    store.Wards[key] = old;
                }
                old.Pieces = PieceBook.Pack(mem.Values);
                old.PieceCount = mem.Count;
                old.PiecesAt = Now;
                PackDue.Remove(key);
                MarkDirty(key);
            }
            else if (changedOwner) MarkDirty(key);
            if (old != null)
            {
                // LastSeen and the position don't mark the ward dirty. They reach the file only
                // when something else changes this ward, because its cached JSON is reused until
                // then.
                old.LastSeen = Now;
                old.X = a.X; old.Z = a.Z;
                // An owner or account the lookup can't find leaves the kept one in place.
                if (!string.IsNullOrEmpty(owner) && old.Owner != owner) { old.Owner = owner; MarkDirty(key); }
                if (!string.IsNullOrEmpty(account) && old.Account != account) { old.Account = account; MarkDirty(key); }
            }
            return !stopped;
        }

        /// <summary>A piece's full data (everything Serialize keeps).</summary>
        static PieceRecord Record(ZDO z)
        {
            ZPackage pkg = new ZPackage();
            z.Serialize(pkg);
            Vector3 p = z.GetPosition();
            return new PieceRecord { Prefab = PrefabName(z.GetPrefab()), X = p.x, Y = p.y, Z = p.z, Creator = z.GetLong(ZDOVars.s_creator, 0L), Data = Convert.ToBase64String(pkg.GetArray()) };
        }

        /// <summary>Every built, finished piece standing in a ward's footprint, by <see cref="KeyOfZdo"/>.</summary>
        public static Dictionary<string, ZDO> StandingPieces(WardTerrain.Area a, List<ZDO> list = null)
        {
            if (list == null)
            {
                list = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(a.X, 0f, a.Z)), new SimulationDistance(1, 0, false), list, (List<ZDO>)null);
            }
            var found = new Dictionary<string, ZDO>();
            foreach (ZDO z in list)
            {
                // The creator check runs first, so objects the world placed itself cost no prefab
                // lookup.
                if (z == null || !z.IsValid() || z.GetLong(ZDOVars.s_creator, 0L) == 0) continue; // built pieces always have a creator; the world's own don't
                Vector3 p = z.GetPosition();
                if (!a.Holds(p.x, p.z)) continue;
                if (!IsPieceHash(z.GetPrefab())) continue;
                if (Building.GhostBuild.IsGhost(z)) continue; // still being placed
                // Two pieces with the same prefab and position share a key, and only the last one
                // read is kept.
                found[KeyOfZdo(z)] = z;
            }
            return found;
        }

        /// <summary>What the journal holds and has done on this server, for the admin page.</summary>
        public static object Status()
        {
            WardTerrainStore store = Store();
            return new
            {
                registered = TerritoryServer.Registered,
                world = _world,
                wards = store != null ? store.Wards.Count : 0,
                scans = Scans,
                terrain_stored = TerrainStored,
                suspect_states = SuspectStates,
                pieces_added = PiecesAdded,
                pieces_removed = PiecesRemoved,
                pieces_lost = PiecesLost,
                guard = WardTerrainGuard.Status(),
                list = store == null ? null : store.Wards.Values.OrderBy(w => w.Key).Select(w => new
                {
                    ward = w.Key,
                    owner = w.Owner,
                    account = w.Account,
                    x = Mathf.RoundToInt(w.X),
                    z = Mathf.RoundToInt(w.Z),
                    suspect = w.Suspect,
                    cells = w.Zones.Sum(s => s.Count),
                    zones = w.Zones.Count,
                    pieces = w.PieceCount,
                    lost = w.Lost.Count,
                    last_cause = w.Lost.Count > 0 ? w.Lost[w.Lost.Count - 1].Cause : null,
                    terrain_age = w.At > 0L ? Now - w.At : -1L,
                    pieces_age = w.PiecesAt > 0L ? Now - w.PiecesAt : -1L
                }).ToArray()
            };
        }

        /// <summary>
        /// Is a ward record asked for: by its key or the position at the key's end, by its owner's name, or by its account.
        /// </summary>
        static bool Matches(WardSnapshot w, string ward, string account)
        {
            if (!string.IsNullOrEmpty(ward))
            {
                if (string.Equals(w.Key, ward, StringComparison.OrdinalIgnoreCase)
                    || w.Key.EndsWith("@" + ward, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(w.Owner, ward, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // The account is checked on its own, so a record matches by ward or by account.
            return !string.IsNullOrEmpty(account) && string.Equals(w.Account, account, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An admin pulls a ward back: its own terrain put back where it stood, its pieces made again where they're missing, or both (and with <paramref name="dryRun"/>, the same report without touching a thing).
        /// </summary>
        public static object Restore(string ward, string account, string what, bool dryRun)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
                throw new System.InvalidOperationException("server only");
            if (string.IsNullOrEmpty(ward) && string.IsNullOrEmpty(account)) throw new System.ArgumentException("ward (key like 120,-300, or owner name) or account");
            what = string.IsNullOrEmpty(what) ? "both" : what.ToLowerInvariant();
            if (what != "terrain" && what != "pieces" && what != "both") throw new System.ArgumentException("what: terrain | pieces | both");
            WardTerrainStore store = Store();
            if (store == null) throw new System.InvalidOperationException("the world isn't loaded");
            // Written first, so the file holds the record as it stood before anything was taken
            // back.
            Flush(); // the record as it is in memory is written before anything is taken back

            var wards = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(store.Wards.Values, w => Matches(w, ward, account)));
            var report = new List<object>();
            foreach (WardSnapshot w in wards)
            {
                // The footprint is rebuilt from the record alone: a square of half-width 32, or a
                // circle of PortalWard.Radius for a mini ward.
                var area = new WardTerrain.Area { X = w.X, Z = w.Z, Half = 32f, Mini = w.Key.StartsWith("mini@") };
                if (area.Mini) { area.Circle = true; area.Half = PortalWard.Radius; }
                int rowsDone = 0, cellsDone = 0, standingCount = 0, stillMissing = 0, made = 0, skipped = 0;
                var prefixes = new Dictionary<string, int>();

                if (what != "pieces") foreach (SnapshotZone z in w.Zones)
                {
                    rowsDone++;
                    cellsDone += RestoreZone(area, z, dryRun);
                }

                if (what != "terrain")
                {
                    Dictionary<string, ZDO> standing = StandingPieces(area);
                    standingCount = standing.Count;
                    List<PieceRecord> missing = PieceBook.Missing(PieceBook.Unpack(w.Pieces), new HashSet<string>(standing.Keys));
                    stillMissing = missing.Count;
                    foreach (PieceRecord p in missing)
                    {
                        // Counted even in a dry run, so the report lists what would be made.
                        prefixes[p.Prefab] = prefixes.TryGetValue(p.Prefab, out int c) ? c + 1 : 1;
                        if (dryRun) continue;
                        GameObject pf = ZNetScene.instance.GetPrefab(p.Prefab);
                        // A prefab this server no longer has is counted in types and missing, but
                        // in neither made nor skipped.
                        if (pf == null) continue;
                        Vector3 pos = new Vector3(p.X, p.Y, p.Z);
                        // Already standing at this spot (or made earlier in this pass): not made again
                        if (standing.ContainsKey(p.Key)) { skipped++; continue; }
                        ZDO z = ZDOMan.instance.CreateNewZDO(pos, pf.name.GetStableHashCode());
                        // The position is set again after the kept data is loaded, so the piece
                        // stands at the record's X, Y, Z.
                        z.Deserialize(new ZPackage(Convert.FromBase64String(p.Data))); // everything it kept when it was saved
                        z.SetPosition(pos);
                        // Registered as a ward/portal the same way a placed one is
                        if (Access.IsWard(z) || Access.IsPortal(z)) TerritoryServer.RegisterPlaced(z, p.Creator);
                        Building.BasementServer.RegisterPlaced(z);
                        standing[p.Key] = z;
                        made++;
                    }
                    // Pieces were made: the lost list and the remembered pieces start over from the next scan
                    if (!dryRun && made > 0) { w.Lost.Clear(); Mem.Remove(w.Key); MarkDirty(w.Key); }
                }
                if (!dryRun) Plugin.Log.LogWarning($"Ward journal restore: {w.Key} ({w.Owner ?? "?"}) {what}: {cellsDone} terrain vertices written back, {made} pieces made");
                report.Add(new
                {
                    ward = w.Key, owner = w.Owner, account = w.Account, suspect = w.Suspect,
                    terrain = what == "pieces" ? null : (object)new { rows = rowsDone, cells = dryRun ? cellsDone : 0, edits = dryRun ? 0 : cellsDone },
                    pieces = what == "terrain" ? null : (object)new { kept = w.PieceCount, standing = standingCount, missing = stillMissing, made, skipped, types = prefixes.OrderByDescending(kv => kv.Value).Take(15).ToDictionary(kv => kv.Key, kv => kv.Value) }
                });
            }
            if (!dryRun) Flush();
            return new { dry_run = dryRun, what, wards = report.Count, restored = report };
        }

        public static object RestoreTerrain(string ward, string account, bool dryRun) => Restore(ward, account, "terrain", dryRun);

        /// <summary>
        /// Puts one zone's kept terrain back within the ward, as a new operation on top of the one the world ended on.
        /// Where the zone has no terrain compiler any more, one is spawned.
        /// </summary>
        static int RestoreZone(WardTerrain.Area area, SnapshotZone sz, bool dryRun)
        {
            ZDO z = null;
            foreach (ZDO c in Compilers(area))
                if (Mathf.Abs(c.GetPosition().x - sz.CX) < 1f && Mathf.Abs(c.GetPosition().z - sz.CZ) < 1f) { z = c; break; }
            byte[] raw = z?.GetByteArray(ZDOVars.s_TCData);
            TerrainCells cur = raw != null ? World.TerrainCodec.Decode(raw) : TerrainCells.Empty(sz.Pitch);
            // With no compiler, the grid starts empty at the kept pitch, so this only refuses a
            // live compiler whose grid differs.
            if (cur.Pitch != sz.Pitch) return 0; // a different grid than whatever was kept: nothing to write into
            TerrainCells want = TerrainSnapshot.Unpack(sz);
            int done = TerrainSnapshot.Restore(cur, want, TerrainCellTest(area, sz));
            // A dry run reports how many cells would change and writes nothing, and neither does a
            // zone that already matches.
            if (dryRun || done == 0) return done;
            // This makes the write newer than both the live grid and the kept one. For example,
            // live 12 and kept 15 give 16.
            cur.Operations = Math.Max(cur.Operations, want.Operations) + 1;
            if (z == null)
                z = World.ResourceRefresh.Spawn(CompilerHash, new Vector3(sz.CX, 0f, sz.CZ), Quaternion.identity, Vector3.zero) ?? throw new System.InvalidOperationException("no terrain compiler prefab");
            z.SetOwner(ZDOMan.GetSessionID());
            z.Set(ZDOVars.s_TCData, World.TerrainCodec.Encode(cur));
            // Stepped well past the revision peers may hold, so the written data wins
            z.DataRevision += Ahead;
            CompRev.Remove(z.m_uid); // the write above is our own: read again by the next scan
            return done;
        }

        /// <summary>The ward's footprint within one zone's grid.</summary>
        static Func<int, bool> TerrainCellTest(WardTerrain.Area area, SnapshotZone sz) =>
            WardTerrain.CellTestIn(area, sz.CX, sz.CZ, sz.Pitch);
    }
}
