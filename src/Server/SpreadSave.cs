/*
 * Replaces an asynchronous world save with one whose object copying is spread over frames, then
 * hands the finished copies to the game's own save path. A non-blocking SaveWorld request is held
 * as Waiting. Tick starts copying once no other save is running, copies queued sectors and
 * re-checks connections within a per-frame budget, and redoes any object the hooks marked as
 * touched. When nothing is left to copy, Finish calls SaveWorld again with flags set, so the
 * PrepareSave prefix installs the copies and the save thread's prefix fills the per-chunk lists
 * and connection hashes before writing. The shared static copies, sector states and job are
 * cleared only when no save thread started here is alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>
    /// ValheimMMO's own world save: the same files and the same save thread as Valheim, but the objects
    /// are copied into the save over several frames instead of in one stop. Copying the objects is
    /// capped per frame (<c>SpreadSavePerFrame</c>, default 3,000; a zone is always copied whole, so
    /// one big zone can go beyond it). The per-chunk lists and the connection hashes are built on the
    /// save thread. A save that waits (shutdown, maintenance) stays Valheim's own, and if anything
    /// here fails, Valheim's own save runs instead.
    /// </summary>
    [HarmonyPatch]
    public static class SpreadSave
    {
        /// <summary>
        /// Read only when a save is requested, so switching it off does not stop a save that is
        /// already copying.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read on every copying frame, so a change applies from the next frame. Values under 100
        /// act as 100 for both the object budget and the connection budget.
        /// </summary>
        public static ConfigEntry<int> PerFrame;

        /// <summary>
        /// Idle, then Waiting (requested but not started), then Copying (frames copy objects), then
        /// Saving (the save thread runs). Reset returns to Idle. The touch hooks record objects
        /// only in Copying.
        /// </summary>
        private enum Phase { Idle, Waiting, Copying, Saving }
        private static Phase _phase = Phase.Idle;

        /// <summary>What happens to this sector. <see cref="Queued"/> until its objects are copied
        /// (<see cref="Copied"/>).</summary>
        private const byte Queued = 1;
        /// <summary>
        /// A sector whose state byte is still 0 is not planned for this save. Install copies any
        /// planned sector that is not yet Copied.
        /// </summary>
        private const byte Copied = 2;

        /// <summary>Extra passes over sectors that joined the layout while copying.</summary>
        private const int MaxRounds = 8;

        // ---------------------------------------------------------------------------- setup

        public static void Bind(ConfigFile config)
        {
            // Off by default, so saves stay the game's own unless this is switched on.
            Enabled = ServerConfig.Bind(config, "Performance", "SpreadSave", false,
                "World saves without the freeze: the objects to save are copied over several frames instead of in one stop (about 0.8 s on Midgard), and only the saved objects' values are copied. Saves that wait (shutdown, maintenance) stay Valheim's own. Off = Valheim's save");
            PerFrame = ServerConfig.Bind(config, "Performance", "SpreadSavePerFrame", 3000,
                "Objects a spread world save copies per frame (a zone is always copied whole)");
        }

        /// <summary>
        /// Checks once and caches the answer, a failure included. Every private field, method and
        /// type reached through reflection must be found, with the expected field types, or
        /// spreading is never used. It also builds the OutsideZones delegate and the seven value
        /// tables, and keeps the live connection dictionary that RecheckConn reads.
        /// </summary>
        private static bool Ready()
        {
            // _readyChecked is set before the try, so a thrown exception still marks the check as
            // done and later calls return false without trying again.
            if (_readyChecked) return _ready; _readyChecked = true;
            try
            {
                var op = AccessTools.PropertyGetter(typeof(ZDO), "OutsideZones");
                // A typed delegate lets ListSector call the getter directly instead of going
                // through reflection on every call.
                if (op != null) _outsideZones = (Func<ZDO, bool>)Delegate.CreateDelegate(typeof(Func<ZDO, bool>), op);

                _tables = new TableBase[]
                {
                    new Table<float>("s_floats", "s_saveFloats"), new Table<Vector3>("s_vec3", "s_saveVec3s"),
                    new Table<Quaternion>("s_quats", "s_saveQuats"), new Table<int>("s_ints", "s_saveInts"),
                    new Table<long>("s_longs", "s_saveLongs"), new Table<string>("s_strings", "s_saveStrings"),
                    new Table<byte[]>("s_byteArrays", "s_saveByteArrays")
                };

                // _liveConnections is assigned inside the condition. Evaluation stops at the first
                // false clause, so it stays null when an earlier lookup failed.
                _ready = _outsideZones != null && SaveDataField != null && EndSaveField != null && SaveStateField != null
                    && DecideChunkSize != null && BeginSaveMethod != null && SaveDataType != null && SaveWorldMethod != null
                    && SaveConn != null && UniqueHashes != null && UniqueHashes.FieldType == typeof(int)
                    && (_liveConnections = LiveConnectionsField?.GetValue(null) as Dictionary<ZDOID, ZDOConnection>) != null
                    && AccessTools.Field(SaveDataType, "m_objectsByChunk") != null
                    && Array.TrueForAll(_tables, t => t.Ok);
            }
            catch (Exception e)
            {
                _ready = false;
                Plugin.Log.LogWarning("SpreadSave: Valheim's save changed, staying with its own: " + e.Message);
            }
            if (!_ready) Plugin.Log.LogWarning("SpreadSave: Valheim's save is not the one this was written for (1.0.21), staying with its own");
            return _ready;
        }

        /// <summary>
        /// Only a dedicated server spreads saves. Ready comes last, so the reflection check runs
        /// only once everything else holds.
        /// </summary>
        private static bool On => Enabled != null && Enabled.Value
                                  && ZNet.instance != null && ZNet.instance.IsDedicated()
                                  && ZDOMan.instance != null && Ready();

        /// <summary>
        /// Saving does not count as Busy. A new request while the save thread runs is therefore
        /// accepted, and CanStart holds it until that thread has ended.
        /// </summary>
        public static bool Busy => _phase == Phase.Waiting || _phase == Phase.Copying;

        /// <summary>One value table plus the live table its old entries come from.</summary>
        private abstract class TableBase
        {
            /// <summary>
            /// Set by the constructor only when both the live dictionary and the save field were
            /// found with the expected types.
            /// </summary>
            public bool Ok;
            public abstract void Copy(ZDOID id);
            public abstract void Drop(ZDOID id);
            public abstract void Clear();
            public abstract void Install();
            /// <summary>Back to Valheim's own tables. Used while comparing with Valheim's lists.</summary>
            public abstract void InstallLive();
        }

        /// <summary>
        /// Holds this save's own copies of one value type, keyed by object id. Install points the
        /// game's static save field at them, so what is read through that field during the save is
        /// the copy rather than the live values, which can change meanwhile.
        /// </summary>
        private sealed class Table<T> : TableBase
        {
            public Table(string live, string save)
            {
                // The live dictionary object is taken once. Entries added to it later are seen,
                // but if the static field were later given a new dictionary, this would still hold
                // the old one.
                _live = AccessTools.Field(typeof(ZDOExtraData), live)?.GetValue(null)
                        as Dictionary<ZDOID, BinarySearchDictionary<int, T>>;
                _saveField = AccessTools.Field(typeof(ZDOExtraData), save);
                Ok = _live != null && _saveField != null && _saveField.FieldType == typeof(Dictionary<ZDOID, BinarySearchDictionary<int, T>>);
            }

            public override void Copy(ZDOID id)
            {
                // An object with no values of this type gets no entry. Any entry left from earlier
                // in the same save was removed by Drop before Take calls this.
                if (!_live.TryGetValue(id, out var d) || d == null) return;
                // Whatever Clone carries over, the lines after give the clone fresh key and value
                // arrays that hold only the first m_length entries, so later edits to the live
                // arrays cannot reach the copy. Example: live arrays of capacity 8 holding 3
                // values give a clone with arrays of length 3.
                var c = (BinarySearchDictionary<int, T>)d.Clone();
                // m_length is a ushort, so n lies between 0 and 65535. When n is 0 the clone gets
                // empty arrays.
                int n = Length(d);
                int[] k = new int[n]; T[] v = new T[n];
                if (n > 0) { Array.Copy(Keys(d), k, n); Array.Copy(Values(d), v, n); }
                // The FieldRef accessors write straight into the clone's private fields.
                Keys(c) = k; Values(c) = v;
                _save[id] = c;
            }
            public override void Drop(ZDOID id) => _save.Remove(id);
            public override void Clear() => _save.Clear();
            /// <summary>
            /// Install and InstallLive only change which dictionary the game's static save field
            /// refers to. Nothing is copied.
            /// </summary>
            public override void Install() => _saveField.SetValue(null, _save);
            public override void InstallLive() => _saveField.SetValue(null, _live);

            private readonly Dictionary<ZDOID, BinarySearchDictionary<int, T>> _live;
            private readonly FieldInfo _saveField;
            private readonly Dictionary<ZDOID, BinarySearchDictionary<int, T>> _save = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>();
            /// <summary>
            /// The accessors are built once per value type T and shared by every table of that
            /// type.
            /// </summary>
            private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, T>, int[]> Keys =
                AccessTools.FieldRefAccess<BinarySearchDictionary<int, T>, int[]>("m_keys");
            private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, T>, T[]> Values =
                AccessTools.FieldRefAccess<BinarySearchDictionary<int, T>, T[]>("m_values");
            private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, T>, ushort> Length =
                AccessTools.FieldRefAccess<BinarySearchDictionary<int, T>, ushort>("m_length");
        }

        /// <summary>Removing a value does not raise the object's data revision, so these mark the
        /// object as touched.</summary>
        [HarmonyPatch]
        private static class ValueRemovals
        {
            /// <summary>
            /// Each removal method is looked up by name with a (ZDOID, int) signature. Names that
            /// are not found are skipped.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string n in new[] { "RemoveFloat", "RemoveInt", "RemoveLong", "RemoveVec3", "RemoveQuaternion",
                    "RemoveString", "RemoveByteArray", "Remove" })
                {
                    var m = AccessTools.Method(typeof(ZDOExtraData), n, new[] { typeof(ZDOID), typeof(int) });
                    if (m != null) yield return m;
                }
            }
            /// <summary>
            /// Harmony passes the target's argument named zid. The object is only recorded during
            /// Copying, and ProcessTouched later drops its copy and takes it again.
            /// </summary>
            private static void Postfix(ZDOID zid) { if (_phase == Phase.Copying) Touched.Add(zid); }
        }

        /// <summary>The copy of one object and the list it sits in, for taking and dropping it again.</summary>
        private struct Entry
        {
            /// <summary>
            /// The copy held in _snap[Sector] at position Index. Drop relies on Index being exact
            /// to remove the copy without searching the list.
            /// </summary>
            public ZDO Clone;
            public int Sector;
            public int Index;
        }

        /// <summary>One chunk to write and the square of sectors it covers.</summary>
        private struct Plan
        {
            /// <summary>
            /// The chunk key, the zone coordinates of the chunk's lower corner, and its side length
            /// in zones.
            /// </summary>
            public ZoneSystem.ChunkIndex Index;
            public int ZoneX;
            public int ZoneY;
            public int Zones;

            /// <summary>
            /// Walks the square row by row: j steps along Y, k along X.
            /// </summary>
            public IEnumerable<int> Sectors()
            {
                for (int j = 0; j < Zones; j++)
                    for (int k = 0; k < Zones; k++)
                        yield return SectorAt(k, j);
            }

            /// <summary>
            /// The sector grid is 512 wide, and zone coordinates are offset by 256, so zone
            /// (-256,-256) is sector 0. Example: ZoneX 0, ZoneY 0, k 1, j 2 gives (0+2+256)*512 +
            /// 0+1+256 = 132353.
            /// </summary>
            public int SectorAt(int k, int j) => (ZoneY + j + 256) * 512 + ZoneX + k + 256;
        }

        /// <summary>
        /// The ZDOMan the save started with. Tick abandons the save when the instance changes.
        /// </summary>
        private static ZDOMan _zm;
        /// <summary>
        /// Where each copied object sits. Take drops any earlier copy first, so an id is in at most
        /// one sector list.
        /// </summary>
        private static readonly Dictionary<ZDOID, Entry> ByUid = new Dictionary<ZDOID, Entry>();
        /// <summary>Copies per sector; <see cref="Used"/> lists the filled ones, so they can be let go
        /// without scanning them all.</summary>
        private static List<ZDO>[] _snap;
        /// <summary>
        /// One byte per sector, indexed like the live per-sector array: 0, Queued or Copied. It is
        /// cleared by ClearCopy.
        /// </summary>
        private static byte[] _state;
        /// <summary>
        /// Lets ClearCopy null only the sector lists that were filled.
        /// </summary>
        private static readonly List<int> Used = new List<int>();
        /// <summary>
        /// Sectors in the order they were planned. _queuePos only moves forward, and an entry whose
        /// state is no longer Queued is skipped when reached.
        /// </summary>
        private static readonly List<int> Queue = new List<int>();
        private static int _queuePos;
        /// <summary>
        /// Filled by the hooks during Copying and emptied by ProcessTouched. As a set, repeated
        /// changes to one object cost a single retake.
        /// </summary>
        private static readonly HashSet<ZDOID> Touched = new HashSet<ZDOID>();
        /// <summary>
        /// A copy of Touched to iterate, which lets Touched be emptied before the objects are
        /// processed.
        /// </summary>
        private static readonly List<ZDOID> TouchedNow = new List<ZDOID>();
        /// <summary>
        /// Extra layout passes taken in this save, bounded by MaxRounds.
        /// </summary>
        private static int _rounds;
        /// <summary>Times one frame of a save.</summary>
        private static readonly Stopwatch FrameClock = new Stopwatch();

        // ----------------------------------------------------------------- the connections

        /// <summary>A connection as last read from the live dictionary, and whether Valheim's hashing
        /// would keep it.</summary>
        private struct Conn
        {
            /// <summary>
            /// Valid decides whether BuildConnections gives this connection a hash.
            /// </summary>
            public ZDOExtraData.ConnectionType Type;
            public ZDOID Target;
            public bool Valid;
        }
        /// <summary>Every source holding a connection, checked again while copying.</summary>
        private static readonly Dictionary<ZDOID, Conn> Conns = new Dictionary<ZDOID, Conn>();
        /// <summary>Who points at each target, so changing a target can remove from the old list
        /// without iterating a Dictionary.</summary>
        private static readonly Dictionary<ZDOID, List<ZDOID>> ConnByTarget = new Dictionary<ZDOID, List<ZDOID>>();
        /// <summary>The live keys taken at the start, checked a budget at a time.</summary>
        private static readonly List<ZDOID> ConnKeys = new List<ZDOID>();
        /// <summary>
        /// Sources whose connection, or whose target's presence, may have changed. ProcessTouched
        /// fills it and ProcessConnTouched empties it.
        /// </summary>
        private static readonly HashSet<ZDOID> ConnTouched = new HashSet<ZDOID>();
        /// <summary>
        /// A copy of one target's source list. RecheckConn can Unlink and Link, which changes that
        /// list while it is being walked.
        /// </summary>
        private static readonly List<ZDOID> ConnTemp = new List<ZDOID>();
        /// <summary>
        /// The next index into ConnKeys to be re-checked.
        /// </summary>
        private static int _connPos;
        /// <summary>The save thread's part of the current save.</summary>
        private static ThreadJob _job;

        /// <summary>
        /// Built by Install and published through _job. The save thread fills it while the main
        /// thread reads Done and Failed, so those two are volatile. Filled and ConnDone let a
        /// checked save do both parts early on the main thread, so that RunJob skips them.
        /// </summary>
        private sealed class ThreadJob
        {
            public object SaveData;
            public List<Plan> Layout;
            public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> ByChunk;
            public bool Filled;
            public bool ConnDone;
            public volatile bool Failed, Done;
            public double FillMs, ConnMs;
            public int Objects, Connections;
        }

        // ------------------------------------------------------------------ diagnostics

        private static int _frames, _copiedThisSave, _retaken, _lateSectors, _sectorsCopied, _lateObjects;
        /// <summary>
        /// Hand-over and check times in milliseconds, reset by Start.
        /// </summary>
        private static double _worstMs, _finalizeMs, _verifyMs, _verifyMsFrame;
        private static double _tTouched, _tLayout, _tLate, _tPortals, _tSaveData, _tInstall;
        /// <summary>
        /// Seconds from realtimeSinceStartup. Their difference is the wait that Finish reports.
        /// </summary>
        private static float _startedAt, _requestedAt;
        /// <summary>
        /// Counters for the life of the process, never reset by a save.
        /// </summary>
        public static int Saves, Cancelled, Fallbacks;
        private static object _last;
        private static readonly Stopwatch ZoneClock = new Stopwatch();
        private static double _tZoneSystem;
        private static object _lastThread;

        /// <summary>The last save checked against Valheim's own copy; <see cref="VerifyNext"/> asks for
        /// the next save to be checked.</summary>
        public static object LastVerify;
        /// <summary>
        /// Cleared by Install when it takes the check, so only one save is checked per request.
        /// </summary>
        public static bool VerifyNext;
        /// <summary>
        /// When set, invoked at the start of every copying frame and again after that frame's
        /// budgeted work.
        /// </summary>
        public static Action ChurnHook;

        /// <summary>
        /// Filled by CompareChunks, CompareConnections and CompareBytes, in that order. Pending
        /// turns false only in CompareBytes, so Same stays false until the byte comparison has run.
        /// </summary>
        public class VerifyResult
        {
            public int OurChunks, ValheimChunks, OurObjects, ValheimObjects;
            public int ChunksMissing, ChunksExtra, ObjectsMissing, ObjectsExtra, Duplicates, BytesDiffer;
            public int ConnOurs, ConnValheim, ConnDiffer;
            public bool FilesSame;
            public bool Same => !Pending && FilesSame && ChunksMissing == 0 && ChunksExtra == 0 && ObjectsMissing == 0 && ObjectsExtra == 0 && Duplicates == 0 && BytesDiffer == 0 && ConnDiffer == 0;
            public bool Pending = true;
            /// <summary>
            /// Callers stop adding at 8 entries.
            /// </summary>
            public List<string> Examples = new List<string>();
            // The finished copy lives until the bytes are read out of it; nothing else reads it again.
            internal List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> Valheim;
        }
        /// <summary>
        /// The live per-sector object lists, indexed like _state. An entry is null for a sector
        /// that has no list.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> BySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        /// <summary>
        /// Only index 0 of this array and of the dirty portal flags is read.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]> DirtyChunks =
            AccessTools.FieldRefAccess<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]>("m_dirtyChunks");
        private static readonly AccessTools.FieldRef<ZDOMan, bool[]> DirtyPortals =
            AccessTools.FieldRefAccess<ZDOMan, bool[]>("m_dirtyPortalObjects");
        private static readonly AccessTools.FieldRef<ZDOMan, ChunkSaveMapping> Mapping =
            AccessTools.FieldRefAccess<ZDOMan, ChunkSaveMapping>("m_chunkSaveMapping");
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> Portals =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");
        /// <summary>
        /// Non-null while the game's save thread is set. CanStart waits on it, and Finish reads it
        /// after its SaveWorld call.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNet, Thread> SaveThread =
            AccessTools.FieldRefAccess<ZNet, Thread>("m_saveThread");
        private static readonly FieldInfo SaveDataField = AccessTools.Field(typeof(ZDOMan), "m_saveData");
        private static readonly FieldInfo EndSaveField = AccessTools.Field(typeof(ZDOMan), "m_endSave");
        /// <summary>
        /// Read as an integer by CanStart, which starts only when it is 0.
        /// </summary>
        private static readonly FieldInfo SaveStateField = AccessTools.Field(typeof(ZDOMan), "m_currentSaveState");
        private static readonly MethodInfo DecideChunkSize = AccessTools.Method(typeof(ZDOMan), "DecideChunkSize");
        private static readonly MethodInfo BeginSaveMethod = AccessTools.Method(typeof(ZDOMan), "BeginSave");
        /// <summary>
        /// Used only by a checked save, to get the game's own per-chunk copy for comparison.
        /// </summary>
        private static readonly MethodInfo VanillaClone = AccessTools.Method(typeof(ZDOMan), "GetSaveClonePerChunk");
        private static readonly Type SaveDataType = AccessTools.Inner(typeof(ZDOMan), "SaveData");
        private static readonly MethodInfo SaveWorldMethod = AccessTools.Method(typeof(ZNet), "SaveWorld");
        private static readonly MethodInfo Regenerate = AccessTools.Method(typeof(ZDOExtraData), "RegenerateConnectionHashData");
        private static readonly FieldInfo ConnHash = AccessTools.Field(typeof(ZDOExtraData), "s_connectionsHashData");
        private static readonly FieldInfo SaveConn = AccessTools.Field(typeof(ZDOExtraData), "s_saveConnections");
        private static readonly FieldInfo UniqueHashes = AccessTools.Field(typeof(ZDOExtraData), "s_uniqueHashes");
        private static readonly FieldInfo LiveConnectionsField = AccessTools.Field(typeof(ZDOExtraData), "s_connections");
        /// <summary>
        /// The same dictionary object the connections field held when Ready ran.
        /// </summary>
        private static Dictionary<ZDOID, ZDOConnection> _liveConnections;
        private static Func<ZDO, bool> _outsideZones;
        private static TableBase[] _tables;
        private static bool _ready, _readyChecked;

        /// <summary>Set while Finish runs SaveWorld, so it takes its normal course and PrepareSave
        /// installs the copies.</summary>
        private static bool _installing, _finishing;
        /// <summary>
        /// Set once copying is complete. The next frame then runs Finish instead of copying.
        /// </summary>
        private static bool _handOverNext;
        /// <summary>
        /// The thread started by Finish's SaveWorld call. While it lives, Reset keeps the copies
        /// and CanStart refuses to start a new save.
        /// </summary>
        private static Thread _ourThread;

        // ------------------------------------------------------------------ touched objects

        public static void Touch(ZDOID id)
        {
            // Lets other code mark an object as changed. Outside Copying this does nothing,
            // because copies are only redone while frames are still copying.
            if (_phase == Phase.Copying) Touched.Add(id);
        }

        /// <summary>
        /// A raised data revision means the object's values changed, so ProcessTouched redoes its
        /// copy.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "IncreaseDataRevision")]
        [HarmonyPostfix]
        private static void ZDO_IncreaseDataRevision(ZDO __instance) { if (_phase == Phase.Copying) Touched.Add(__instance.m_uid); }

        /// <summary>
        /// A new position can move the object to another sector. ProcessTouched files it again
        /// under the sector ListSector gives now.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
        [HarmonyPostfix]
        private static void ZDO_InternalSetPosition(ZDO __instance) { if (_phase == Phase.Copying) Touched.Add(__instance.m_uid); }

        /// <summary>
        /// Objects entering or leaving sectors while copying are checked again. One that GetZDO no
        /// longer returns only loses its copy.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "AddToSector")]
        [HarmonyPostfix]
        private static void ZDOMan_AddToSector(ZDO zdo) { if (_phase == Phase.Copying && zdo != null) Touched.Add(zdo.m_uid); }

        [HarmonyPatch(typeof(ZDOMan), "RemoveFromSector")]
        [HarmonyPostfix]
        private static void ZDOMan_RemoveFromSector(ZDO zdo) { if (_phase == Phase.Copying && zdo != null) Touched.Add(zdo.m_uid); }

        // ------------------------------------------------------------------------- prefixes

        /// <summary>
        /// SaveWorld with its synchronous argument false becomes a spread save on a dedicated server
        /// with spreading switched on; asked for again while one is busy, it is dropped. A save that
        /// waits cancels a spread one in progress and stays Valheim's own.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool ZNet_SaveWorld(bool sync)
        {
            // A SaveWorld call made by Finish or FallBack runs the game's own code unchanged.
            if (_finishing) return true;
            if (sync)
            {
                // A save that waits cancels the copying but returns true, so the game's
                // synchronous save runs at once.
                if (Busy) Cancel("a save that waits came first");
                return true;
            }
            // A second asynchronous request while Waiting or Copying is dropped, because the
            // spread save in progress will cover it.
            if (Busy) return false;
            if (!On) return true;
            _phase = Phase.Waiting;
            _zm = ZDOMan.instance;
            _requestedAt = Time.realtimeSinceStartup;
            // Returning false skips the game's SaveWorld entirely. Tick starts the work on a later
            // frame.
            return false;
        }

        /// <summary>
        /// While Finish runs SaveWorld, PrepareSave installs the copies instead of cloning the world.
        /// If that fails, the save data is unset and Valheim's own PrepareSave runs.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool ZDOMan_PrepareSave(ZDOMan __instance)
        {
            // Only the call reached through Finish takes this path. Every other PrepareSave is the
            // game's own.
            if (!_installing) return true;
            try { Install(__instance); return false; }
            catch (Exception e)
            {
                Fallbacks++;
                Plugin.Log.LogError("SpreadSave: the hand-over failed, Valheim's own save instead: " + e);
                // Install may have set the save data before it failed. Clearing it lets the game's
                // PrepareSave start from nothing.
                SaveDataField.SetValue(__instance, null);
                return true;
            }
        }

        /// <summary>On the save thread, before Valheim writes: fills the per-chunk lists and builds the
        /// connection hashes of this save.</summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void ZNet_SaveWorldThread()
        {
            // _job is read once, because the main thread may replace or clear it.
            var j = _job;
            // The job runs only for the save data it was built for. A save whose data the game
            // built itself passes straight through.
            if (j == null || j.Done || ZDOMan.instance == null || SaveDataField.GetValue(ZDOMan.instance) != j.SaveData) return;
            // Done is set in finally, so the main thread sees that the thread's part ended even
            // when it failed.
            try { RunJob(j); }
            catch (Exception e) { j.Failed = true; Plugin.Log.LogError("SpreadSave: the save thread's part failed, this save is not written (the next one is): " + e); }
            finally { j.Done = true; }
        }

        /// <summary>
        /// A spread save whose save-thread part failed or did not finish writes nothing; the next one
        /// is spread again.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "SaveChunks")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool ZDOMan_SaveChunks(ZDOMan __instance, ref bool __result)
        {
            var j = _job;
            if (j == null || SaveDataField.GetValue(__instance) != j.SaveData) return true;
            // Returning false with a false result skips writing this save instead of writing
            // incomplete lists. This also happens when the thread prefix returned early because
            // _job was not yet set.
            if (j.Failed || !(j.Filled && j.ConnDone)) { __result = false; return false; }
            return true;
        }

        /// <summary>
        /// Times ZoneSystem.PrepareSave during the hand-over.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
        [HarmonyPrefix]
        private static void ZoneSystem_PrepareSave_Pre()
        {
            // The clock runs only during a hand-over, so only the hand-over's ZoneSystem time is
            // recorded.
            if (_finishing) { ZoneClock.Reset(); ZoneClock.Start(); }
        }
        [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
        [HarmonyPostfix]
        private static void ZoneSystem_PrepareSave_Post() { if (_finishing) _tZoneSystem = ZoneClock.Elapsed.TotalMilliseconds; }

        /// <summary>
        /// Returns the milliseconds since the last lap and starts the next one.
        /// </summary>
        private static double Lap(Stopwatch sw)
        {
            double ms = sw.Elapsed.TotalMilliseconds;
            sw.Reset();
            sw.Start();
            return ms;
        }

        /// <summary>
        /// Time spent checking, not counted as the save's own.
        /// </summary>
        private static void AddVerify(Stopwatch vs)
        {
            // Check time is added both to the save's total and to the current frame. Tick and
            // Finish subtract the frame's share from their own times.
            double ms = vs.Elapsed.TotalMilliseconds;
            _verifyMs += ms;
            _verifyMsFrame += ms;
        }

        // ------------------------------------------------------------ the save thread's half

        /// <summary>
        /// The save thread's half: fills the lists and builds the connection hashes, each timed.
        /// </summary>
        private static void RunJob(ThreadJob job)
        {
            var watch = Stopwatch.StartNew();
            // Each part runs only if a checked save has not already done it on the main thread.
            if (!job.Filled) Fill(job);
            job.FillMs = watch.Elapsed.TotalMilliseconds;
            watch.Reset();
            watch.Start();
            if (!job.ConnDone) BuildConnections(job);
            job.ConnMs = watch.Elapsed.TotalMilliseconds;
        }

        /// <summary>The per-chunk lists from the copied sectors, each sized first.</summary>
        private static void Fill(ThreadJob job)
        {
            // byChunk entry p belongs to layout plan p, because Install adds them in the same
            // order. The portal chunk after them is already filled and is not touched here.
            for (int p = 0; p < job.Layout.Count; p++)
            {
                var plan = job.Layout[p];
                var list = job.ByChunk[p].Item2;
                int n = 0;
                for (int j = 0; j < plan.Zones; j++)
                    for (int k = 0; k < plan.Zones; k++)
                    {
                        // The objects are counted first so Capacity is set once and AddRange does
                        // not have to grow the list. Example: sectors of 10, 0 and 5 copies give
                        // capacity 15. Sectors with no copies stay null and are skipped.
                        var src = _snap[plan.SectorAt(k, j)];
                        if (src != null) n += src.Count;
                    }
                list.Capacity = n;
                for (int j = 0; j < plan.Zones; j++)
                    for (int k = 0; k < plan.Zones; k++)
                    {
                        var src = _snap[plan.SectorAt(k, j)];
                        if (src != null) list.AddRange(src);
                    }
                // Counts only layout objects, not portals.
                job.Objects += n;
            }
            job.Filled = true;
        }

        /// <summary>
        /// The same hashing Valheim's <c>RegenerateConnectionHashData</c> does, over the checked
        /// connections.
        /// </summary>
        private static void BuildConnections(ThreadJob job)
        {
            // The counter comes from the game's static field and is written back at the end, so
            // this save's hashes continue from where the last hashing left off.
            int unique = (int)UniqueHashes.GetValue(null);
            int session = ZDOMan.GetSessionID().GetHashCode();
            var seen = new HashSet<int>();
            var acc = new Dictionary<ZDOID, ZDOConnectionHashData>();
            foreach (var kv in Conns)
            {
                var cn = kv.Value;
                if (!cn.Valid) continue;
                string tag = cn.Type.ToStringFast();
                // start is session plus unique, and unique rises by one for each hashed
                // connection. k counts up until the XOR with the hash of the type name and k gives
                // an unused value. Example: with session 10 and unique 5, the first connection
                // tries 15 XOR hash("<type>_1"). If that value was already given, it tries k 2.
                // The next connection starts from 16.
                int start = session + unique; int k = 0; int h;
                do { k++; h = start ^ $"{tag}_{k}".GetHashCode(); } while (seen.Contains(h));
                seen.Add(h); unique++;
                acc[kv.Key] = new ZDOConnectionHashData(cn.Type, h);
                // The target gets the same hash, with the Target flag added to its type, which is
                // what pairs a source with its target. A target of None gets no entry.
                if (cn.Target != ZDOID.None) acc[cn.Target] = new ZDOConnectionHashData(cn.Type | ZDOExtraData.ConnectionType.Target, h);
                job.Connections++;
            }
            UniqueHashes.SetValue(null, unique);
            // A new dictionary is placed in the static save connections field.
            SaveConn.SetValue(null, acc);
            job.ConnDone = true;
        }

        /// <summary>Makes <see cref="Conns"/> match the live connection of this key, and whether
        /// Valheim's hashing would keep it.</summary>
        private static void RecheckConn(ZDOID key)
        {
            // Keeps ConnByTarget in step with Conns. The source is unlinked from its old target
            // when the connection is gone or its target changed, and linked to the new target when
            // the connection is new or the target changed. An unchanged target keeps its link.
            bool had = Conns.TryGetValue(key, out var oldCn);
            bool present = _liveConnections.TryGetValue(key, out var cn) && cn != null;
            if (had && (!present || oldCn.Target != cn.m_target)) Unlink(oldCn.Target, key);
            if (!present) { if (had) Conns.Remove(key); return; }
            var type = cn.m_type;
            bool connTarget = type == ZDOExtraData.ConnectionType.Spawned;
            bool gen = (type != ZDOExtraData.ConnectionType.None) && (key != ZDOID.None)
                       | connTarget
                       && _zm.GetZDO(key) != null && (connTarget || _zm.GetZDO(cn.m_target) != null);
            if (!had || oldCn.Target != cn.m_target) Link(cn.m_target, key);
            Conns[key] = new Conn { Type = type, Target = cn.m_target, Valid = gen };
        }
        private static void Link(ZDOID target, ZDOID key)
        {
            // A target's list is created with its first source, and Unlink removes it with its
            // last, so ConnByTarget never holds an empty list.
            if (!ConnByTarget.TryGetValue(target, out var l)) ConnByTarget[target] = l = new List<ZDOID>(1);
            l.Add(key);
        }
        private static void Unlink(ZDOID target, ZDOID key)
        {
            if (!ConnByTarget.TryGetValue(target, out var l)) return;
            l.Remove(key);
            if (l.Count == 0) ConnByTarget.Remove(target);
        }

        /// <summary>Goes over the objects whose relation might have changed under a running save, and
        /// those pointing at them, from the main thread.</summary>
        private static void ProcessConnTouched()
        {
            // A touched target can change the Valid of every source pointing at it, since Valid
            // looks the target up in ZDOMan. That is why each touched id also re-checks the
            // sources listed under it.
            if (ConnTouched.Count == 0) return;
            foreach (var id in ConnTouched)
            {
                RecheckConn(id);
                if (ConnByTarget.TryGetValue(id, out var l)) { ConnTemp.Clear(); ConnTemp.AddRange(l); foreach (var k in ConnTemp) RecheckConn(k); }
            }
            ConnTouched.Clear();
        }

        // --------------------------------------------------------------------------- a save

        /// <summary>One frame of a save: the copy while it is in flight, waiting for the save thread
        /// after. Every frame is timed.</summary>
        public static void Tick()
        {
            // Runs once per frame when called by other code. Idle returns at once.
            if (_phase == Phase.Idle) return;
            // A missing or different ZDOMan abandons the save and clears the copy.
            if (ZNet.instance == null || ZDOMan.instance == null || ZDOMan.instance != _zm) { Reset(); return; }
            if (_phase == Phase.Saving)
            {
                // In Saving no copying happens. Tick waits for the thread, then records its result
                // and resets.
                if (_ourThread != null && _ourThread.IsAlive) return;
                NoteThread(); Reset(); return;
            }
            // The frame clock restarts each frame, and _verifyMsFrame restarts with it, so only
            // this frame's check time is subtracted.
            FrameClock.Reset();
            FrameClock.Start();
            _verifyMsFrame = 0;
            // In Waiting nothing is copied until CanStart agrees. Start and the first copying
            // frame then happen in the same Tick.
            try { if (_phase == Phase.Waiting) { if (!CanStart()) return; Start(); } CopyFrame(); }
            catch (Exception e)
            {
                Fallbacks++;
                Plugin.Log.LogError("SpreadSave: the copy failed, Valheim's own save instead: " + e);
                // Cancel(null) clears the copy without a log line, and FallBack then runs the
                // game's own asynchronous save. A failure therefore counts as both a fallback and
                // a cancel.
                Cancel(null); FallBack();
            }
            finally
            {
                // The frame's time, less check time, updates the worst frame and the save.frameMs
                // metric. Frames that only wait are counted too.
                double ms = FrameClock.Elapsed.TotalMilliseconds - _verifyMsFrame;
                if (ms > _worstMs) _worstMs = ms;
                ServerPerf.Get("save.frameMs").Add(ms);
            }
        }

        private static bool CanStart()
        {
            // Waits while any save is in progress: a game save thread, a thread started here, save
            // data or end-save state still set, or a save state other than 0.
            if (SaveThread.Invoke(ZNet.instance) != null) return false;
            if (_ourThread != null && _ourThread.IsAlive) return false;
            if (SaveDataField.GetValue(_zm) != null || EndSaveField.GetValue(_zm) != null) return false;
            return Convert.ToInt32(SaveStateField.GetValue(_zm)) == 0;
        }

        /// <summary>
        /// ClearCopy runs first, because Reset leaves the previous copy in place while its thread
        /// was alive.
        /// </summary>
        private static void Start()
        {
            ClearCopy();
            var bySector = BySector.Invoke(_zm);
            // The arrays are reused between saves and reallocated only when the sector count
            // changes. ClearCopy nulls the used _snap entries.
            if (_state == null || _state.Length != bySector.Length) { _state = new byte[bySector.Length]; _snap = new List<ZDO>[bySector.Length]; }
            // Only sectors of chunks that the save would write are queued. Each is queued once, as
            // its state goes from 0 to Queued.
            foreach (var p in Layout(_zm, out _)) foreach (int s in p.Sectors())
                if (_state[s] == 0) { _state[s] = Queued; Queue.Add(s); }
            // The connection keys are taken once here and re-checked a budget at a time. Later
            // changes reach Conns through touched objects.
            ConnKeys.AddRange(_liveConnections.Keys);
            _phase = Phase.Copying;
            _startedAt = Time.realtimeSinceStartup;
            _frames = _copiedThisSave = _rounds = _sectorsCopied = _lateObjects = _lateSectors = _retaken = 0;
            _verifyMs = _finalizeMs = _worstMs = _tZoneSystem = _tInstall = _tSaveData = _tPortals = _tLate = _tLayout = _tTouched = 0;
            _handOverNext = false;
            _job = null;
        }

        /// <summary>
        /// Copies one frame's share of sectors and connections. When both are done, it checks the
        /// layout for new sectors and either starts another round or asks for the hand-over.
        /// </summary>
        private static void CopyFrame()
        {
            _frames++;
            ChurnHook?.Invoke();
            if (_handOverNext) { Finish(); return; }
            ProcessTouched();
            // done counts every object in a sector, eligible or not. Example: with PerFrame 3000
            // and sectors of 1200, 1500 and 900 objects, done is 2700 after two sectors, which is
            // still under budget. The third sector is copied too, and the frame ends at 3600.
            int budget = Math.Max(100, PerFrame.Value);
            int done = 0;
            // Always at least one sector a frame, so a sector bigger than the budget cannot starve
            // the copying.
            while (_queuePos < Queue.Count && done < budget)
            {
                int s = Queue[_queuePos++];
                if (_state[s] != Queued) continue;
                done += CopySector(s);
            }

            // The same amount of connection checks a frame, next to the objects.
            int conns = Math.Max(100, PerFrame.Value);
            while (_connPos < ConnKeys.Count && conns-- > 0) RecheckConn(ConnKeys[_connPos++]);
            // Frames go on until both the sector queue and the connection keys are used up.
            ChurnHook?.Invoke();
            if (_queuePos < Queue.Count || _connPos < ConnKeys.Count) return;

            // Sectors that joined the layout since the start are taken in another round, up to
            // MaxRounds; then the copies are handed over on the next frame.
            int added = 0;
            // The layout is computed again because sectors may have gained objects. Newly planned
            // sectors join the queue, and their live object count decides whether another round is
            // taken.
            foreach (var p in Layout(_zm, out _)) foreach (int s in p.Sectors())
                if (_state[s] == 0) { _state[s] = Queued; Queue.Add(s); added += BySector.Invoke(_zm)[s]?.Count ?? 0; }
            // _rounds values 0 through 7 allow another round, so at most 8 extra rounds run. When
            // added is 0, or the rounds are used up, sectors still queued are left to Install,
            // which copies any planned sector not yet Copied.
            if (added > 0 && _rounds++ < MaxRounds) return;
            // The hand-over waits for the next frame, so it does not share a frame with copying.
            _handOverNext = true;
        }

        /// <summary>Hands the copies over: runs SaveWorld, whose PrepareSave installs them, and records
        /// how the save went.</summary>
        private static void Finish()
        {
            // Sets the flags so the SaveWorld prefix lets the call through and the PrepareSave
            // prefix installs the copies. The flags are cleared in finally; an exception from
            // SaveWorld then reaches Tick, which falls back to the game's save.
            var sw = Stopwatch.StartNew();
            _installing = _finishing = true;
            try { SaveWorldMethod.Invoke(ZNet.instance, new object[] { false }); }
            finally { _installing = _finishing = false; }
            // Keeps the thread that SaveWorld just started. If none was started, it is null, and
            // the next Tick records the result and resets at once.
            _ourThread = SaveThread.Invoke(ZNet.instance);
            _phase = Phase.Saving;
            _finalizeMs = sw.Elapsed.TotalMilliseconds - _verifyMsFrame;
            // The worst frame of this save, with the hand-over frame included.
            double blocked = Math.Max(_worstMs, FrameClock.Elapsed.TotalMilliseconds - _verifyMsFrame);
            Saves++;
            ServerPerf.Get("save.copyFrames").Add(_frames);
            ServerPerf.Get("save.blockedMs").Add(blocked);
            ServerPerf.Get("save.finalizeMs").Add(_finalizeMs);
            // The summary kept for Status, with times rounded. wait and spread are in seconds.
            _last = new {
                at = DateTime.UtcNow.ToString("u"), frames = _frames, rounds = _rounds, objects = _copiedThisSave,
                sectorsCopied = _sectorsCopied, lateSectors = _lateSectors, retaken = _retaken, lateObjects = _lateObjects,
                connections = Conns.Count,
                worstFrameMs = Math.Round(blocked, 1), finalizeMs = Math.Round(_finalizeMs, 1), verifyMs = Math.Round(_verifyMs, 1),
                tp = new {
                    touched = Math.Round(_tTouched, 2), layout = Math.Round(_tLayout, 2), late = Math.Round(_tLate, 2),
                    portals = Math.Round(_tPortals, 2), saveData = Math.Round(_tSaveData, 2), install = Math.Round(_tInstall, 2),
                    zones = Math.Round(_tZoneSystem, 2), other = Math.Round(Math.Max(0, _finalizeMs - _tInstall - _tZoneSystem), 2)
                },
                wait = Math.Round(_startedAt - _requestedAt, 2), spread = Math.Round(Time.realtimeSinceStartup - _startedAt, 2)
            };
            _lastThread = null;
            Plugin.Log.LogInfo($"SpreadSave: {_copiedThisSave} objects in {_frames} frames ({_rounds} extra rounds, {_retaken} taken again, {_lateSectors} zones / {_lateObjects} objects at the end); worst frame {blocked:0.0} ms, hand-over {_finalizeMs:0.0} ms (touched {_tTouched:0.0}, layout {_tLayout:0.0}, late zones {_tLate:0.0}, portals {_tPortals:0.0}, SaveData {_tSaveData:0.0}, zones/locations {_tZoneSystem:0.0})" + (_verifyMs > 0 ? $"; test comparison {_verifyMs:0} ms not counted" : ""));
        }

        /// <summary>
        /// Builds the save data from the copies: sectors not copied yet are copied now, the portals
        /// are cloned, and the per-chunk lists are left to the save thread.
        /// </summary>
        private static void Install(ZDOMan zm)
        {
            // Order matters. Objects touched since the last frame are handled first, then the
            // layout is decided, any planned sector not yet copied is copied, and connections are
            // re-checked. Portals and the save data come last.
            var total = Stopwatch.StartNew();
            var laps = Stopwatch.StartNew();
            ProcessTouched();
            _tTouched = Lap(laps);
            // Computed again here, so the chunk list matches the live counts at the moment of
            // hand-over.
            var layout = Layout(zm, out int numFiles);
            _tLayout = Lap(laps);
            var byChunk = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>(layout.Count + 1);
            foreach (var plan in layout)
            {
                // A zone the frames had not reached yet is copied now.
                for (int j = 0; j < plan.Zones; j++)
                    for (int k = 0; k < plan.Zones; k++)
                    {
                        int s = plan.SectorAt(k, j);
                        if (_state[s] == Copied) continue;
                        _lateObjects += CopySector(s); _lateSectors++;
                    }
                byChunk.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(plan.Index, new List<ZDO>()));
            }
            ProcessConnTouched();
            _tLate = Lap(laps);
            // Portals are cloned whole here and only when portal data is marked dirty. Eligible
            // keeps portal objects out of the sector copies, so they appear only in this chunk.
            bool wanted = DirtyPortals.Invoke(zm)[0];
            var portals = Portals.Invoke(zm);
            if (wanted)
            {
                var list = new List<ZDO>();
                foreach (var kv in portals)
                    foreach (var live in kv.Value)
                    {
                        list.Add(live.Clone());
                        foreach (var t in _tables) t.Copy(live.m_uid);
                    }
                byChunk.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ZoneSystem.ChunkPortal, list));
            }
            // The portal file is counted only when there are portals and they are marked dirty.
            if (portals.Count > 0 && wanted) numFiles++;
            _tPortals = Lap(laps);
            // The true argument lets Activator use the save data type's non-public constructor.
            var save = Activator.CreateInstance(SaveDataType, true);
            AccessTools.Field(SaveDataType, "m_objectsByChunk").SetValue(save, byChunk);
            AccessTools.Field(SaveDataType, "m_numFiles").SetValue(save, numFiles + 4);
            // m_dirtyFiles follows every chunk in byChunk, the portal chunk included, while
            // m_numFiles follows the layout's chunk files.
            AccessTools.Field(SaveDataType, "m_dirtyFiles").SetValue(save, byChunk.Count + 4);
            SaveDataField.SetValue(zm, save);
            var job = new ThreadJob { SaveData = save, Layout = layout, ByChunk = byChunk };
            // A checked save fills the lists now and compares them with Valheim's own copy.
            VerifyResult vr = null;
            // A checked save fills the lists on the main thread, then takes the game's own copy to
            // compare with. The lap clock is restarted so the check is not counted in _tSaveData.
            if (VerifyNext) { VerifyNext = false; var vs = Stopwatch.StartNew(); Fill(job); LastVerify = vr = CompareChunks(zm, byChunk, numFiles + 4); AddVerify(vs); laps.Reset(); laps.Start(); }
            BeginSaveMethod.Invoke(zm, null);
            // After BeginSave, the save fields are pointed at the copied value tables.
            foreach (var t in _tables) t.Install();
            // Only now is the save thread's part handed over.
            _job = job;
            _tSaveData = Lap(laps);
            if (vr != null)
            {
                var cs = Stopwatch.StartNew();
                // A checked save builds the hashes on the main thread so they can be compared with
                // the game's. ConnDone then makes the save thread skip this step.
                BuildConnections(job);
                CompareConnections(vr);
                CompareBytes(vr, byChunk);
                AddVerify(cs);
            }
            // Install time, less any check time spent in this frame.
            _tInstall = total.Elapsed.TotalMilliseconds - (vr != null ? _verifyMsFrame : 0);
            Plugin.Log.LogInfo($"PrepareSave (spread): {byChunk.Count} chunks to write, {numFiles} chunk files; lists and {Conns.Count} connections on the save thread");
        }

        /// <summary>
        /// Records the save thread's result for Status. A failed job also counts as a fallback.
        /// </summary>
        private static void NoteThread()
        {
            var j = _job;
            if (j == null) return;
            _lastThread = new {
                done = j.Done, failed = j.Failed, objects = j.Objects, connections = j.Connections,
                fillMs = Math.Round(j.FillMs, 1), connMs = Math.Round(j.ConnMs, 1)
            };
            if (j.Done) Plugin.Log.LogInfo($"SpreadSave: save thread filled {j.Objects} objects in {j.FillMs:0.0} ms, {j.Connections} connection hashes in {j.ConnMs:0.0} ms" + (j.Failed ? " (FAILED: not written)" : ""));
            if (j.Failed) Fallbacks++;
        }

        // ------------------------------------------------------------------------- copying

        private static bool Eligible(ZDO z) => z.Persistent && !Game.instance.PortalPrefabHash.Contains(z.GetPrefab());

        /// <summary>
        /// Objects outside the zones are filed under sector 0, and ProcessTouched uses that same
        /// sector to decide whether to take them again.
        /// </summary>
        private static int ListSector(ZDO z) => _outsideZones(z) ? 0 : (int)z.GetSectorIndex().Sector;

        /// <summary>
        /// Marks the sector Copied even when it has no list, so the queue and Install skip it
        /// later. It returns the count of all objects in the sector, not only the eligible ones
        /// that Take copies, as the budget cost.
        /// </summary>
        private static int CopySector(int s)
        {
            var list = BySector.Invoke(_zm)[s];
            _state[s] = Copied;
            _sectorsCopied++;
            if (list == null) return 0;
            foreach (var z in list)
                if (Eligible(z)) Take(z, s);
            return list.Count;
        }

        /// <summary>
        /// Dropping first keeps one copy per id. A sector's list is created on first use and
        /// recorded in Used.
        /// </summary>
        private static void Take(ZDO z, int s)
        {
            var id = z.m_uid;
            if (ByUid.ContainsKey(id)) Drop(id);
            var list = _snap[s];
            if (list == null) { _snap[s] = list = new List<ZDO>(); Used.Add(s); }
            // The object clone together with the value table copies form the saved state of this
            // object.
            var clone = z.Clone();
            ByUid[id] = new Entry { Clone = clone, Sector = s, Index = list.Count };
            list.Add(clone);
            foreach (var t in _tables) t.Copy(id);
            _copiedThisSave++;
        }

        /// <summary>
        /// Removes by swapping the last copy into the freed slot and fixing its Index. Example:
        /// list [A,B,C] dropping A at index 0 moves C to index 0, sets C's Index to 0 and removes
        /// the last slot, giving [C,B].
        /// </summary>
        private static void Drop(ZDOID id)
        {
            if (!ByUid.TryGetValue(id, out var e)) return;
            ByUid.Remove(id);
            var list = _snap[e.Sector];
            int last = list.Count - 1;
            if (e.Index != last)
            {
                var moved = list[last];
                list[e.Index] = moved;
                var me = ByUid[moved.m_uid];
                me.Index = e.Index;
                ByUid[moved.m_uid] = me;
            }
            list.RemoveAt(last);
            foreach (var t in _tables) t.Drop(id);
        }

        /// <summary>
        /// Every touched object loses its copy and is taken again only if its current sector is
        /// already Copied. If the sector is not yet copied, that sector's copy picks it up later.
        /// Objects that are gone or no longer eligible stay dropped. Every touched id is also
        /// passed on for a connection re-check.
        /// </summary>
        private static void ProcessTouched()
        {
            if (Touched.Count == 0) return;
            TouchedNow.Clear();
            TouchedNow.AddRange(Touched);
            Touched.Clear();
            foreach (var id in TouchedNow)
            {
                ConnTouched.Add(id);
                bool had = ByUid.ContainsKey(id);
                Drop(id);
                var z = _zm.GetZDO(id);
                if (z == null || !Eligible(z)) continue;
                int s = ListSector(z);
                // Example: an object moved from copied sector A to uncopied sector B loses its
                // copy in A and is taken when B is copied.
                if (_state[s] != Copied) continue;
                Take(z, s);
                if (had) _retaken++;
            }
            ProcessConnTouched();
        }

        /// <summary>
        /// The chunks Valheim's own PrepareSave would write, decided from the live per-sector counts:
        /// only chunks that are dirty or not mapped yet are planned.
        /// </summary>
        private static List<Plan> Layout(ZDOMan zm, out int numFiles)
        {
            // Counts all live objects, eligible or not, per block of 8 by 8 zones, across a 64 by
            // 64 grid of blocks.
            var bySector = BySector.Invoke(zm);
            var count8 = new int[64 * 64]; var count4 = new int[32 * 32]; var count2 = new int[16 * 16]; var count1 = new int[8 * 8];
            for (int u = 0; u < 64; u++)
            {
                for (int l = 0; l < 64; l++)
                {
                    int n = 0;
                    // baseR is the sector at the start of zone row u*8+j, column l*8. Example: u
                    // 1, l 2, j 0 gives 8*512+16 = 4112.
                    for (int j = 0; j < 8; j++) { int baseR = (u * 8 + j) * 512 + l * 8; for (int k = 0; k < 8; k++) { var sec = bySector[baseR + k]; if (sec != null) n += sec.Count; } }
                    count8[u * 64 + l] = n;
                }
            }
            // Reflection hands ref arguments back through the args array, so both arrays are read
            // back after each call.
            object[] args8 = { 64u, (byte)1, count8, count4 }; DecideChunkSize.Invoke(zm, args8);
            count8 = (int[])args8[2]; count4 = (int[])args8[3];
            object[] args4 = { 32u, (byte)2, count4, count2 }; DecideChunkSize.Invoke(zm, args4);
            count4 = (int[])args4[2]; count2 = (int[])args4[3];
            object[] args2 = { 16u, (byte)3, count2, count1 }; DecideChunkSize.Invoke(zm, args2);
            count2 = (int[])args2[2]; count1 = (int[])args2[3];
            // Counts the positive entries left in all four arrays after the three calls.
            numFiles = Positive(count8) + Positive(count4) + Positive(count2) + Positive(count1);
            var plan = new List<Plan>();
            // Plans are appended from the largest grid size to the smallest. Fill and Install keep
            // this order.
            Select(zm, 64, 0, count8, plan); Select(zm, 32, 1, count4, plan);
            Select(zm, 16, 2, count2, plan); Select(zm, 8, 3, count1, plan);
            return plan;
        }
        private static int Positive(int[] a) { int n = 0; foreach (int v in a) if (v > 0) n++; return n; }

        /// <summary>
        /// Plans each chunk of one grid size that has objects and is dirty or not yet mapped.
        /// </summary>
        private static void Select(ZDOMan zm, int size, byte chunkSize, int[] counts, List<Plan> plan)
        {
            // Grid size 64 gives 1 block per cell, and 8 gives 8. Zones becomes 8*zones, so a plan
            // covers 8 to 64 zones per side.
            int zones = 64 / size;
            var dirty = DirtyChunks.Invoke(zm)[0];
            var known = Mapping.Invoke(zm).Chunks;
            for (int c = 0; c < counts.Length; c++)
            {
                if (counts[c] <= 0) continue;
                // The cell's block coordinates are scaled by zones. Example: size 32 (zones 2), c
                // 33 gives x (33%32)*2 = 2 and y (33/32)*2 = 2.
                var index = ZoneSystem.ChunkIndexFromXY((uint)((c % size) * zones), (uint)((c / size) * zones), chunkSize);
                // Chunks that are neither dirty nor unmapped are skipped.
                if (!dirty.Contains(index) && known.ContainsKey(index)) continue;
                // The corner comes from the low and high bytes of Chunk. Example: a low byte of 2
                // gives ZoneX 2*8-256 = -240.
                plan.Add(new Plan { Index = index, ZoneX = (index.Chunk % 256) * 8 - 256, ZoneY = (index.Chunk >> 8) * 8 - 256, Zones = 8 * zones });
            }
        }

        // ------------------------------------------------------------------ ending a save

        private static void Cancel(string why)
        {
            // A null reason means no log line. The cancel is still counted.
            if (why != null) Plugin.Log.LogInfo("SpreadSave: copy in progress dropped (" + why + "); Valheim's own save runs");
            Cancelled++;
            Reset();
        }

        /// <summary>
        /// _finishing makes the SaveWorld prefix let this call through to the game's own save. A
        /// failure there is only logged.
        /// </summary>
        private static void FallBack()
        {
            if (ZNet.instance == null) return;
            _finishing = true;
            try { SaveWorldMethod.Invoke(ZNet.instance, new object[] { false }); }
            catch (Exception e) { Plugin.Log.LogError("SpreadSave: Valheim's own save failed too: " + e); }
            finally { _finishing = false; }
        }

        /// <summary>
        /// Phase and _zm are reset first. While the save thread started here is alive, the job and
        /// copies are kept, because Fill reads _snap on that thread. Start clears them before the
        /// next save.
        /// </summary>
        private static void Reset()
        {
            _phase = Phase.Idle;
            _handOverNext = false;
            _zm = ZDOMan.instance;
            if (_ourThread != null && _ourThread.IsAlive) return;
            _ourThread = null;
            _job = null;
            ClearCopy();
        }

        /// <summary>
        /// Only the sector lists recorded in Used are nulled, so the cost follows the filled
        /// sectors rather than the whole grid.
        /// </summary>
        private static void ClearCopy()
        {
            if (_snap != null) foreach (int s in Used) _snap[s] = null;
            Used.Clear();
            if (_state != null) Array.Clear(_state, 0, _state.Length);
            ByUid.Clear();
            Queue.Clear();
            _queuePos = 0;
            Touched.Clear();
            TouchedNow.Clear();
            Conns.Clear();
            ConnByTarget.Clear();
            ConnKeys.Clear();
            ConnTouched.Clear();
            _connPos = 0;
            if (_tables != null) foreach (var t in _tables) t.Clear();
        }

        // ------------------------------------------------------------------------ checking

        private static VerifyResult CompareChunks(ZDOMan zm, List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> ours, int ourFiles)
        {
            // Takes the game's own per-chunk copy. The file counts are read afterwards to compare
            // with ours, then put back, so the save data keeps the values Install gave it.
            var r = new VerifyResult();
            object save = SaveDataField.GetValue(zm);
            var numFilesField = AccessTools.Field(SaveDataType, "m_numFiles");
            var dirtyFilesField = AccessTools.Field(SaveDataType, "m_dirtyFiles");
            object oldNum = numFilesField.GetValue(save);
            object oldDirty = dirtyFilesField.GetValue(save);
            r.Valheim = (List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>)VanillaClone.Invoke(zm, null);
            r.FilesSame = (int)numFilesField.GetValue(save) == ourFiles && (int)dirtyFilesField.GetValue(save) == (int)oldDirty;
            numFilesField.SetValue(save, oldNum);
            dirtyFilesField.SetValue(save, oldDirty);
            return r;
        }

        /// <summary>
        /// Compares three things: each of the game's entries must be present in ours with the same
        /// type; ours must have no extra keys; and each valid connection with a target must be
        /// paired, with equal hashes on both ends, in both results or in neither. The hash values
        /// themselves are not compared.
        /// </summary>
        private static void CompareConnections(VerifyResult r)
        {
            var ours = (Dictionary<ZDOID, ZDOConnectionHashData>)SaveConn.GetValue(null);
            // The game's own hashing fills its static hash field. Our result was read before this
            // call.
            Regenerate.Invoke(null, null);
            var valheim = (Dictionary<ZDOID, ZDOConnectionHashData>)ConnHash.GetValue(null);
            r.ConnOurs = ours.Count;
            r.ConnValheim = valheim.Count;
            foreach (var kv in valheim)
            {
                if (!ours.TryGetValue(kv.Key, out var mine))
                {
                    r.ConnDiffer++;
                    if (r.Examples.Count < 8) r.Examples.Add($"connection {kv.Key} missing");
                }
                else if (mine.m_type != kv.Value.m_type)
                {
                    r.ConnDiffer++;
                    if (r.Examples.Count < 8) r.Examples.Add($"connection {kv.Key} {mine.m_type} vs {kv.Value.m_type}");
                }
            }
            foreach (var id in ours.Keys)
            {
                if (valheim.ContainsKey(id)) continue;
                r.ConnDiffer++;
                if (r.Examples.Count < 8) r.Examples.Add($"connection {id} extra");
            }
            foreach (var kv in Conns)
            {
                if (!kv.Value.Valid || kv.Value.Target == ZDOID.None) continue;
                bool pairedValheim = valheim.TryGetValue(kv.Key, out var vs) && valheim.TryGetValue(kv.Value.Target, out var vt) && vs.m_hash == vt.m_hash;
                bool pairedOurs = ours.TryGetValue(kv.Key, out var os) && ours.TryGetValue(kv.Value.Target, out var ot) && os.m_hash == ot.m_hash;
                if (pairedValheim == pairedOurs) continue;
                r.ConnDiffer++;
                if (r.Examples.Count < 8) r.Examples.Add($"connection pair {kv.Key} -> {kv.Value.Target}: {pairedOurs} vs {pairedValheim}");
            }
        }

        /// <summary>
        /// Serializes each object with ZPackage and compares the bytes chunk by chunk. An id found
        /// twice in one of our chunks counts as a duplicate.
        /// </summary>
        private static void CompareBytes(VerifyResult r, List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> ours)
        {
            r.Pending = false;
            var ourBytes = new Dictionary<ZoneSystem.ChunkIndex, Dictionary<ZDOID, byte[]>>();
            var pkg = new ZPackage();
            foreach (var chunk in ours)
            {
                var bytes = new Dictionary<ZDOID, byte[]>();
                foreach (var z in chunk.Item2)
                {
                    pkg.Clear();
                    z.Save(pkg);
                    if (bytes.ContainsKey(z.m_uid)) r.Duplicates++;
                    else { bytes[z.m_uid] = pkg.GetArray(); r.OurObjects++; }
                }
                ourBytes[chunk.Item1] = bytes;
            }
            r.OurChunks = ours.Count;
            // Our objects were serialized with the copied tables installed. The game's copies are
            // serialized with the save fields pointing at the live tables.
            foreach (var t in _tables) t.InstallLive();
            try
            {
                var seen = new HashSet<ZoneSystem.ChunkIndex>();
                foreach (var chunk in r.Valheim)
                {
                    r.ValheimChunks++;
                    seen.Add(chunk.Item1);
                    if (!ourBytes.TryGetValue(chunk.Item1, out var bytes))
                    {
                        r.ChunksMissing++;
                        r.ObjectsMissing += chunk.Item2.Count;
                        if (r.Examples.Count < 8) r.Examples.Add($"chunk {chunk.Item1.Chunk}/{chunk.Item1.m_chunkSize} missing ({chunk.Item2.Count} objects)");
                        continue;
                    }
                    var ids = new HashSet<ZDOID>();
                    foreach (var z in chunk.Item2)
                    {
                        r.ValheimObjects++;
                        ids.Add(z.m_uid);
                        if (!bytes.TryGetValue(z.m_uid, out var mine))
                        {
                            r.ObjectsMissing++;
                            if (r.Examples.Count < 8) r.Examples.Add($"{z.m_uid} missing in chunk {chunk.Item1.Chunk}/{chunk.Item1.m_chunkSize}");
                            continue;
                        }
                        pkg.Clear();
                        z.Save(pkg);
                        byte[] theirs = pkg.GetArray();
                        bool same = theirs.Length == mine.Length;
                        for (int i = 0; same && i < theirs.Length; i++) same = theirs[i] == mine[i];
                        if (same) continue;
                        r.BytesDiffer++;
                        if (r.Examples.Count < 8) r.Examples.Add($"{z.m_uid} differs ({mine.Length} vs {theirs.Length} bytes)");
                    }
                    foreach (var id in bytes.Keys)
                    {
                        if (ids.Contains(id)) continue;
                        r.ObjectsExtra++;
                        if (r.Examples.Count < 8) r.Examples.Add($"{id} extra in chunk {chunk.Item1.Chunk}/{chunk.Item1.m_chunkSize}");
                    }
                }
                // Any of our chunks the game did not produce counts as extra, together with all
                // its objects.
                foreach (var index in ourBytes.Keys)
                {
                    if (seen.Contains(index)) continue;
                    r.ChunksExtra++;
                    r.ObjectsExtra += ourBytes[index].Count;
                }
            }
            finally
            {
                // Puts our copies back in the save fields so the save thread reads them, and
                // releases the game's copy.
                foreach (var t in _tables) t.Install();
                r.Valheim = null;
            }
            Plugin.Log.LogInfo($"SpreadSave check: {(r.Same ? "same as Valheim's copy" : "DIFFERS from Valheim's copy")} ({r.OurObjects} objects, {r.OurChunks} chunks)");
        }

        /// <summary>
        /// The state of spread saving and of the last check, for the status report.
        /// </summary>
        public static object Status()
        {
            // Calling Ready here can run the reflection check the first time. bars is the number
            // of sectors still waiting in the queue.
            var v = LastVerify as VerifyResult;
            return new {
                enabled = Enabled != null && Enabled.Value, perFrame = PerFrame != null ? PerFrame.Value : 0, ready = Ready(),
                phase = _phase.ToString(), valheim = ZNet.instance != null && ZNet.instance.IsSaving(),
                bars = Queue.Count - _queuePos, objects = _copiedThisSave, frames = _frames, touched = Touched.Count,
                saves = Saves, cancelled = Cancelled, fallbacks = Fallbacks, lastInstall = _last, lastSave = _lastThread,
                connJobPos = _connPos, connections = ConnKeys.Count, childrenMarked = SaveReceivedChanges.Marked,
                childrenFull = SaveReceivedChanges.Enabled != null && SaveReceivedChanges.Enabled.Value,
                check = v == null ? null : (object)new {
                    same = v.Same, pending = v.Pending, filesSame = v.FilesSame,
                    ourChunks = v.OurChunks, valheimChunks = v.ValheimChunks,
                    ourObjects = v.OurObjects, valheimObjects = v.ValheimObjects,
                    chunksMissing = v.ChunksMissing, chunksExtra = v.ChunksExtra,
                    objectsMissing = v.ObjectsMissing, objectsExtra = v.ObjectsExtra,
                    duplicates = v.Duplicates, bytesDiffer = v.BytesDiffer,
                    connOurs = v.ConnOurs, connValheim = v.ConnValheim, connDiffer = v.ConnDiffer,
                    examples = v.Examples
                }
            };
        }
    }
}
