/*
 * Speeds up parts of the game client by patching game methods with Harmony, each change behind its
 * own setting. Bind registers every setting and must run before the patches can act, because On
 * treats an unset entry as off. Each patch first checks On and IsBroken. It wraps its work in a
 * try/catch whose Fail call marks that feature broken, after which the game's own code runs
 * instead. Timings and counters go into the shared Stats table through Get, and State gathers
 * settings, broken features, stats and scene counters into one snapshot.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ValheimMMO.QuickWins
{
    // Speeds up the client side of the game a little, one change at a time, each one
    // behind its own setting and with its own timing values (see State).
    //
    //   TeleportPreload  - while you wait for a portal, flight or Hearthstone, the
    //                      destination becomes the reference position, so its area
    //                      loads at once instead of after the minimum wait.
    //   TeleportFastLanding - the game's fixed minimum wait (2 s, 8 s for a long trip)
    //                      ends once the destination's area is ready, has a floor and
    //                      its object count held steady for a few checks.
    //   SceneIdleSkip    - the periodic create/remove pass is skipped while nothing it
    //                      depends on changed and a full pass ran in the last half
    //                      second.
    //   GrassBudget      - on by default. The patches around you are visited only when
    //                      needed; a rebuild runs nearest-first within GrassBudgetMs per
    //                      frame, and all at once behind a loading screen.
    //   MistCache        - on by default. The mist particles read each demister and
    //                      mister's position once per update instead of once per
    //                      particle.
    //   StagedDungeonRooms - off by default. A dungeon's rooms are placed over several
    //                      frames (RoomBudgetMs per frame, RoomLoadingBudgetMs behind a
    //                      loading screen). Dungeons with fewer than two rooms are
    //                      handled by the game's own code.
    public static class ClientPerf
    {
        /// <summary>
        /// These stay null until Bind runs; On then reports the feature as off, and State reports
        /// null for each unset entry.
        /// </summary>
        public static ConfigEntry<bool> TeleportPreload;
        public static ConfigEntry<bool> TeleportFast;
        public static ConfigEntry<bool> SceneSkip;
        public static ConfigEntry<bool> GrassBudget;
        public static ConfigEntry<bool> MistCache;
        public static ConfigEntry<bool> StagedRooms;
        public static ConfigEntry<float> GrassBudgetMs;
        public static ConfigEntry<float> RoomBudgetMs;
        public static ConfigEntry<float> RoomLoadingBudgetMs;

        /// <summary>
        /// Each setting is registered under the "ClientPerformance" section, and the returned entry
        /// is kept so later reads of Value see the current configured value. The two other settings
        /// groups are bound at the end of the same call.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            TeleportPreload = config.Bind("ClientPerformance", "TeleportPreload", false,
                "While a portal trip, flight or Hearthstone waits, load the destination at once instead of after the minimum wait");
            TeleportFast = config.Bind("ClientPerformance", "TeleportFastLanding", false,
                "End a teleport's fixed minimum wait (2 s, 8 s for long trips) as soon as the destination's area is ready (the game's own area and floor checks stay; teleport cooldowns are not changed)");
            SceneSkip = config.Bind("ClientPerformance", "SceneIdleSkip", false,
                "Skip the game's object create/remove pass (30 times a second) while nothing it depends on changed (at least one full pass every half second)");
            GrassBudget = config.Bind("ClientPerformance", "GrassBudget", true,
                "Grass: visit the patches around you only when needed, and rebuild after terrain changes nearest-first within GrassBudgetMs per frame (all at once behind a loading screen)");
            GrassBudgetMs = config.Bind("ClientPerformance", "GrassBudgetMs", 3.0f, "Milliseconds per frame a grass rebuild may take");
            MistCache = config.Bind("ClientPerformance", "MistCache", true,
                "Mistlands: read each mist area's position once per update instead of once per particle (same result)");
            StagedRooms = config.Bind("ClientPerformance", "StagedDungeonRooms", false,
                "A dungeon's rooms are put in over several frames (RoomBudgetMs) instead of all at once; the area stays loading until the last room stands");
            RoomBudgetMs = config.Bind("ClientPerformance", "RoomBudgetMs", 5.0f, "Milliseconds per frame a dungeon's rooms may take while you play");
            RoomLoadingBudgetMs = config.Bind("ClientPerformance", "RoomLoadingBudgetMs", 14.0f, "Milliseconds per frame a dungeon's rooms may take behind a loading screen");
            RuntimePerf.Bind(config);
            GraphicsPlus.Bind(config);
        }

        // Count, total ms and worst ms per measured step.
        public sealed class Stat
        {
            /// <summary>
            /// Plain running totals; they are only cleared when ResetStats drops the whole table.
            /// </summary>
            public long Count;
            public double TotalMs;
            public double MaxMs;
            /// <summary>
            /// Example: Add(2) then Add(5) gives Count 2, TotalMs 7 and MaxMs 5, which State
            /// reports as avgMs 3.5. MaxMs starts at 0, so it only moves once a positive time is
            /// added.
            /// </summary>
            public void Add(double ms)
            {
                Count += 1; TotalMs += ms;
                if (ms > MaxMs) { MaxMs = ms; }
            }
        }
        /// <summary>
        /// Stats is filled lazily by Get, keyed by step name. Broken holds feature names that threw
        /// once. The names are compared as exact strings, so each class passes IsBroken the same
        /// string it passes to Fail.
        /// </summary>
        private static readonly Dictionary<string, Stat> Stats = new Dictionary<string, Stat>();
        private static readonly HashSet<string> Broken = new HashSet<string>();

        /// <summary>
        /// False when Bind has not run yet, when the setting is off, or when Core.Headless.Is is
        /// true. Every feature gated here is therefore off on a headless instance, whatever its
        /// setting says.
        /// </summary>
        public static bool On(ConfigEntry<bool> e) { return e != null && e.Value && !Core.Headless.Is; }

        /// <summary>
        /// The first call for a name creates and stores a fresh Stat, and later calls return that
        /// same object. Any string becomes a key, so a misspelt name silently starts a new entry.
        /// </summary>
        public static Stat Get(string name)
        {
            Stat s;
            if (!Stats.TryGetValue(name, out s)) { Stats[name] = s = new Stat(); }
            return s;
        }

        /// <summary>
        /// Converts a Stopwatch tick difference to milliseconds. Example: with a Frequency of
        /// 10,000,000 ticks per second, a difference of 25,000 ticks gives 25,000 * 1000 /
        /// 10,000,000 = 2.5 ms.
        /// </summary>
        public static double MsSince(long startTicks)
        {
            long d = Stopwatch.GetTimestamp() - startTicks;
            return d * 1000.0 / Stopwatch.Frequency;
        }

        public static bool IsBroken(string feature) { return Broken.Contains(feature); }

        /// <summary>
        /// HashSet.Add returns false for a name already present, so only the first failure of a
        /// feature is logged. Nothing in this class removes names from Broken, so a failed feature
        /// stays off for the rest of the process.
        /// </summary>
        public static void Fail(string feature, Exception e)
        {
            if (Broken.Add(feature))
            {
                Plugin.Log.LogWarning("ClientPerf: " + feature + " switched itself off (" + e.GetType().Name + ": " + e.Message + "); the game's own code runs instead");
            }
        }

        /// <summary>
        /// Only the timing table is cleared; broken features and the Scene counters are kept.
        /// </summary>
        public static void ResetStats() { Stats.Clear(); }

        /// <summary>
        /// Builds an anonymous snapshot for reporting. Totals and maxima are rounded to 2 decimals
        /// and averages to 3. A Stat with Count 0 reports an average of 0.0 instead of dividing by
        /// zero. Broken is copied into a new list, so the snapshot does not change when more
        /// features fail later.
        /// </summary>
        public static object State()
        {
            Dictionary<string, object> stats = new Dictionary<string, object>();
            foreach (KeyValuePair<string, Stat> kv in Stats)
            {
                stats[kv.Key] = new
                {
                    count = kv.Value.Count,
                    totalMs = Math.Round(kv.Value.TotalMs, 2),
                    avgMs = kv.Value.Count > 0 ? Math.Round(kv.Value.TotalMs / kv.Value.Count, 3) : 0.0,
                    maxMs = Math.Round(kv.Value.MaxMs, 2)
                };
            }
            return new
            {
                headless = Core.Headless.Is,
                settings = new
                {
                    teleportPreload = TeleportPreload?.Value,
                    teleportFast = TeleportFast?.Value,
                    sceneSkip = SceneSkip?.Value,
                    grassBudget = GrassBudget?.Value,
                    mistCache = MistCache?.Value,
                    stagedRooms = StagedRooms?.Value,
                    terrainNoPause = RuntimePerf.TerrainNoPause?.Value,
                    collisionSkip = RuntimePerf.CollisionSkip?.Value,
                    quietLogs = RuntimePerf.QuietLogs?.Value,
                    wearDelay = RuntimePerf.WearDelay?.Value,
                    serverTerrainNoPause = RuntimePerf.ServerTerrainNoPause?.Value,
                    serverCollisionSkip = RuntimePerf.ServerCollisionSkip?.Value,
                    serverQuietLogs = RuntimePerf.ServerQuietLogs?.Value,
                    serverWearDelay = RuntimePerf.ServerWearDelay?.Value
                },
                broken = new List<string>(Broken),
                stats = stats,
                scene = new { skipped = Scene.Skipped, full = Scene.Full, idle = Scene.Idle },
                runtime = RuntimePerf.State()
            };
        }

        // ---- Fast teleport landing ---------------------------------------------
        [HarmonyPatch]
        public static class Teleport
        {
            /// <summary>
            /// At one look per 0.25 s, four equal counts in a row mean the destination's object
            /// count stayed unchanged for at least 0.75 s before the wait is cut.
            /// </summary>
            public const int StableLooks = 4;
            /// <summary>
            /// Field references to Player's private teleport state, read every frame. Timer is also
            /// written to end the wait early.
            /// </summary>
            private static readonly AccessTools.FieldRef<Player, bool> Teleporting = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
            private static readonly AccessTools.FieldRef<Player, bool> Distant = AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");
            private static readonly AccessTools.FieldRef<Player, float> Timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
            private static readonly AccessTools.FieldRef<Player, Vector3> Target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
            /// <summary>
            /// Reused for every sector search to avoid a new list per check. Only its Count is
            /// used.
            /// </summary>
            private static readonly List<ZDO> Buffer = new List<ZDO>();
            /// <summary>
            /// _nextCheck is the unscaled time of the next allowed look. _lastCount of -1 means no
            /// count yet, so the first real count always starts a new run. _stable counts equal
            /// looks in a row. _counted makes the preload stat count once per trip.
            /// </summary>
            private static float _nextCheck;
            private static int _lastCount = -1;
            private static int _stable;
            private static bool _counted;

            // While the wait is on, the destination becomes the reference position, so
            // its area loads at once. Only when the trip leaves the current area: more
            // than 96 m away, or into another height layer.
            [HarmonyPatch(typeof(Player), "LateUpdate")]
            [HarmonyPostfix]
            private static void Player_LateUpdate(Player __instance)
            {
                // Runs as a postfix, so the reference position is set after Player.LateUpdate has
                // run, on every frame of the wait. It only applies to the local player.
                if (!On(TeleportPreload) || IsBroken("TeleportPreload")) { return; }
                if (__instance != Player.m_localPlayer || ZNet.instance == null) { return; }
                try
                {
                    // Clearing _counted when no teleport is active lets the next trip be counted
                    // again.
                    if (!Teleporting(__instance)) { _counted = false; return; }
                    Vector3 t = Target(__instance);
                    Vector3 from = __instance.transform.position;
                    // Example: from (0, 30, 0) to (90, 30, 40), the XZ distance is sqrt(8100 +
                    // 1600) ≈ 98.5 m, which is over 96 m, so the target is preloaded. A 50 m hop
                    // at the same height layer is left alone.
                    if (Utils.DistanceXZ(t, from) <= 96f && World.HeightLayers.Sky(t.y) == World.HeightLayers.Sky(from.y)) { return; }
                    ZNet.instance.SetReferencePosition(t);
                    if (!_counted) { _counted = true; Get("teleport.preloaded").Add(0.0); }
                }
                catch (Exception e) { Fail("TeleportPreload", e); }
            }

            [HarmonyPatch(typeof(Player), "UpdateTeleport")]
            [HarmonyPrefix]
            private static void Player_UpdateTeleport(Player __instance, float dt)
            {
                if (!On(TeleportFast) || IsBroken("TeleportFast")) { return; }
                if (__instance != Player.m_localPlayer) { return; }
                try
                {
                    // Reset between trips so counts from one destination never carry into the
                    // next.
                    if (!Teleporting(__instance)) { _lastCount = -1; _stable = 0; return; }
                    bool far = Distant(__instance);
                    // full is the fixed wait this code cuts short: 2 s, or 8 s for a distant trip.
                    // floor is the earliest time a cut may happen: 1 s or 3 s.
                    float full = far ? 8.0f : 2.0f;
                    float floor = far ? 3.0f : 1.0f;
                    float timer = Timer(__instance);
                    // Nothing is done if this step would already pass full on its own, or if the
                    // floor is not yet reached. Example: on a near trip with timer 1.4 and dt
                    // 0.02, 1.42 ≤ 2 and 1.4 ≥ 1, so the destination is checked.
                    if (timer + dt > full || timer < floor) { return; }

                    // Checked four times a second of real time.
                    float now = Time.unscaledTime;
                    if (now < _nextCheck) { return; }
                    _nextCheck = now + 0.25f;

                    Vector3 target = Target(__instance);
                    float height;
                    // If the area is not ready or has no floor, the stability run restarts from
                    // zero. The count must then hold steady for a further four looks after the
                    // area becomes ready.
                    if (ZNetScene.instance == null || ZoneSystem.instance == null || !ZNetScene.instance.IsAreaReady(target) || !ZoneSystem.instance.FindFloor(target, out height))
                    {
                        _lastCount = -1; _stable = 0; return;
                    }
                    Buffer.Clear();
                    // Gathers the objects stored for the destination's zone into Buffer; only how
                    // many there are matters here.
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(target), new SimulationDistance(1, 0, false), Buffer, null);
                    // Example: counts 40, 52, 52, 52, 52 give _stable 1, 1, 2, 3, 4, so the wait
                    // is cut on the fifth look. A zone with no objects never cuts the wait.
                    if (Buffer.Count == _lastCount) { _stable += 1; } else { _lastCount = Buffer.Count; _stable = 1; }
                    if (Buffer.Count == 0 || _stable < StableLooks) { return; }

                    // This is a prefix, so the timer is at full before the game's UpdateTeleport
                    // runs in this same frame. waitSavedMs records the time skipped: 8 − 3.5 = 4.5
                    // s gives 4500.
                    Timer(__instance) = full;
                    Get("teleport.waitSavedMs").Add((full - timer) * 1000.0);
                    // Reset so a later teleport needs its own four stable looks.
                    _lastCount = -1; _stable = 0;
                }
                catch (Exception e) { Fail("TeleportFast", e); }
            }
        }

        // ---- Idle skip of the scene's object pass ------------------------------
        [HarmonyPatch]
        public static class Scene
        {
            /// <summary>
            /// Skipped and Full count skipped and real passes and are shown by State. Idle is true
            /// only while the last full pass left nothing waiting to be created.
            /// </summary>
            public static int Skipped;
            public static int Full;
            public static bool Idle;
            /// <summary>
            /// _dirty grows on every sector add or remove. _dirtyAtStart is its value when a full
            /// pass began, and _dirtyAtEnd holds that same start value once the pass ends.
            /// </summary>
            private static int _dirty;
            private static int _dirtyAtStart;
            private static int _dirtyAtEnd;
            /// <summary>
            /// The scene's own working lists and instance table, read after a real pass to look for
            /// objects not yet created.
            /// </summary>
            private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Near = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects");
            private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Far = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentDistantObjects");
            private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
            private static bool _inPass;
            private static long _passStart;
            private static float _lastFullAt;
            /// <summary>
            /// Snapshot from the end of the last full pass. A pass may only be skipped while the
            /// reference zone, height layer, synced simulation distance and instance count all
            /// still match it.
            /// </summary>
            private static Vector2s _zone;
            private static int _sim;
            private static int _instances;
            private static bool _sky;

            /// <summary>
            /// Each of the three sector hooks only bumps _dirty; any add, remove or initial add
            /// since the last full pass began makes the next call run fully.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), "AddToSector")]
            [HarmonyPostfix]
            private static void Added() { _dirty += 1; }

            [HarmonyPatch(typeof(ZDOMan), "RemoveFromSector")]
            [HarmonyPostfix]
            private static void Removed() { _dirty += 1; }

            [HarmonyPatch(typeof(ZDOMan), "InitialAddToSector")]
            [HarmonyPostfix]
            private static void InitialAdded() { _dirty += 1; }

            [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            private static bool CreateDestroyObjects_Prefix(ZNetScene __instance)
            {
                // Cleared first so the postfix only records a pass that this prefix let run. When
                // the feature is off, Idle is cleared so turning it back on starts with a full
                // pass.
                _inPass = false;
                if (!On(SceneSkip) || IsBroken("SceneIdleSkip") || ZNet.instance == null || ZDOMan.instance == null) { Idle = false; return true; }
                try
                {
                    Player local = Player.m_localPlayer;
                    // The fast path needs a local player who is not teleporting, nothing pending,
                    // no sector changes, and a full pass under 0.5 s ago. Example: after a full
                    // pass at 10.00 s, a call at 10.40 s may skip, but one at 10.52 s runs fully.
                    if (local != null && !local.IsTeleporting() && Idle && _dirty == _dirtyAtEnd && Time.unscaledTime - _lastFullAt < 0.5f)
                    {
                        Vector3 inputs = ZNet.instance.GetReferencePosition();
                        if (ZoneSystem.GetZone(inputs) == _zone && World.HeightLayers.Sky(inputs.y) == _sky)
                        {
                            // Returning false skips the game's pass for this call only; the next
                            // call checks all conditions again.
                            if (ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance == _sim && Instances(__instance).Count == _instances)
                            {
                                Skipped += 1;
                                return false;
                            }
                        }
                    }
                    // Marks a real pass and records its start, so the postfix can time it and take
                    // a new snapshot.
                    _inPass = true;
                    _dirtyAtStart = _dirty;
                    _passStart = Stopwatch.GetTimestamp();
                    Idle = false;
                }
                catch (Exception e) { Fail("SceneIdleSkip", e); }
                return true;
            }

            [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
            [HarmonyPostfix]
            private static void CreateDestroyObjects_Postfix(ZNetScene __instance)
            {
                // Harmony runs postfixes even when the prefix skipped the original method, so this
                // guard separates a real pass from a skipped one.
                if (!_inPass) { return; }
                _inPass = false;
                try
                {
                    Full += 1;
                    Get("scene.fullPassMs").Add(MsSince(_passStart));
                    // Any object still waiting to be created keeps Idle false, so the next call
                    // runs fully.
                    bool pending = Pending(__instance, Near(__instance)) || Pending(__instance, Far(__instance));
                    Vector3 p = ZNet.instance.GetReferencePosition();
                    _zone = ZoneSystem.GetZone(p);
                    _sky = World.HeightLayers.Sky(p.y);
                    _sim = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance;
                    _instances = Instances(__instance).Count;
                    // The value from the start of the pass is stored, not the current _dirty.
                    // Sector changes made during the pass leave _dirty ahead, so the next call
                    // still runs fully.
                    _dirtyAtEnd = _dirtyAtStart;
                    _lastFullAt = Time.unscaledTime;
                    Idle = !pending;
                }
                catch (Exception e) { Fail("SceneIdleSkip", e); }
            }

            /// <summary>
            /// Returns at the first object that is not yet created and whose prefab hash is
            /// non-zero and known to the scene. Uncreated objects without such a prefab are not
            /// counted as pending. An empty list gives false.
            /// </summary>
            private static bool Pending(ZNetScene scene, List<ZDO> list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO z = list[i];
                    if (z.Created) { continue; }
                    int prefab = z.GetPrefab();
                    if (prefab != 0 && scene.HasPrefab(prefab)) { return true; }
                }
                return false;
            }
        }

        // ClutterSystem's per-patch generator is the game's own method, called with the
        // same arguments: only when it runs and how the work of a rebuild is spread
        // over the frames changes. Cells are visited nearest to the camera first.
        [HarmonyPatch]
        public static class Grass
        {
            /// <summary>
            /// Matches GeneratePatch with the ClutterSystem instance as the first argument, so the
            /// private instance method can be called directly through an open delegate.
            /// </summary>
            private delegate void GenPatch(ClutterSystem self, Vector3 camPos, Vector2Int p, ref bool generated, bool rebuildAll);
            private static GenPatch _gen;
            /// <summary>
            /// Lookups happen once. If they fail, _gen stays null and Init returns false on every
            /// later call, so the game's own code runs.
            /// </summary>
            private static bool _init;
            private static AccessTools.FieldRef<ClutterSystem, bool> _menuHack;
            /// <summary>
            /// Cells holds patch cells ordered nearest-first. It was built for centre _cellsFor
            /// with the distance and patch size beside it. The int.MinValue centre forces a build
            /// on first use.
            /// </summary>
            private static readonly List<Vector2Int> Cells = new List<Vector2Int>();
            private static Vector2Int _cellsFor = new Vector2Int(int.MinValue, int.MinValue);
            private static float _cellsDist;
            private static float _cellsSize;
            /// <summary>
            /// _pendingRebuild carries a rebuildAll request across frames until one call visits
            /// every cell. _lastGenerated records whether the last visit produced a patch.
            /// </summary>
            private static bool _pendingRebuild;
            private static bool _lastGenerated;
            private static float _lastFullAt;

            private static bool Init()
            {
                if (_init) { return _gen != null; }
                _init = true;
                try
                {
                    var method = AccessTools.Method(typeof(ClutterSystem), "GeneratePatch");
                    _gen = (GenPatch)Delegate.CreateDelegate(typeof(GenPatch), method);
                    _menuHack = AccessTools.FieldRefAccess<ClutterSystem, bool>("m_menuHack");
                }
                catch (Exception e) { Fail("GrassBudget", e); _gen = null; }
                return _gen != null;
            }

            /// <summary>
            /// Adds the centre cell and then square rings out to max; ring r holds 8r cells.
            /// Example: distance 40 and patch size 10 give ceil((40 − 5) / 10) = 4 rings and 1 +
            /// 4·4·5 = 81 cells.
            /// </summary>
            private static void BuildCells(ClutterSystem c, Vector2Int centre, Vector3 centreWorld)
            {
                Cells.Clear();
                Cells.Add(centre);
                int max = Mathf.CeilToInt((c.m_distance - (c.m_grassPatchSize / 2.0f)) / c.m_grassPatchSize);
                for (int r = 1; r <= max; r++)
                {
                    for (int x = centre.x - r; x <= centre.x + r; x++)
                    {
                        Cells.Add(new Vector2Int(x, centre.y - r));
                        Cells.Add(new Vector2Int(x, centre.y + r));
                    }
                    for (int y = centre.y - r + 1; y <= centre.y + r - 1; y++)
                    {
                        Cells.Add(new Vector2Int(centre.x - r, y));
                        Cells.Add(new Vector2Int(centre.x + r, y));
                    }
                }
                float size = c.m_grassPatchSize;
                // Sorted by squared XZ distance from each cell's scaled coordinates to the centre
                // position. List.Sort is not stable, so cells at equal distance may come in any
                // order.
                Cells.Sort((a, b) =>
                {
                    float da = ((a.x * size) - centreWorld.x) * ((a.x * size) - centreWorld.x) + (((a.y * size) - centreWorld.z) * ((a.y * size) - centreWorld.z));
                    float db = ((b.x * size) - centreWorld.x) * ((b.x * size) - centreWorld.x) + (((b.y * size) - centreWorld.z) * ((b.y * size) - centreWorld.z));
                    return da.CompareTo(db);
                });
                _cellsFor = centre;
                _cellsDist = c.m_distance;
                _cellsSize = size;
            }

            [HarmonyPatch(typeof(ClutterSystem), "GeneratePatches")]
            [HarmonyPrefix]
            private static bool GeneratePatches_Prefix(ClutterSystem __instance, bool rebuildAll, Vector3 center)
            {
                if (!On(GrassBudget) || IsBroken("GrassBudget") || !Init()) { return true; }
                // While the menu flag is set, the game's own method runs untouched.
                if (_menuHack(__instance)) { return true; }
                long t0 = Stopwatch.GetTimestamp();
                try
                {
                    Vector2Int c = __instance.GetVegPatch(center);
                    // A new list is needed when the centre cell, the view distance or the patch
                    // size changed since the list was built.
                    bool fullPass = c != _cellsFor || __instance.m_distance != _cellsDist || __instance.m_grassPatchSize != _cellsSize;
                    if (rebuildAll) { _pendingRebuild = true; }

                    Player player = Player.m_localPlayer;
                    bool behindScreen = player == null || player.IsTeleporting();
                    // With no local player or during a teleport, the game's own method runs for
                    // this call. The centre is reset so the next handled call rebuilds the cell
                    // list.
                    if (_pendingRebuild && behindScreen)
                    {
                        // Behind a loading screen the game's own rebuild runs all at once.
                        _pendingRebuild = false;
                        _cellsFor = new Vector2Int(int.MinValue, int.MinValue);
                        return true;
                    }
                    // A visit is skipped when no rebuild is pending, the centre cell is unchanged,
                    // the last visit generated nothing and it ran under 0.25 s ago. Example:
                    // visits at 5.00 s and then 5.10 s: the second is skipped.
                    if (!_pendingRebuild && !fullPass && !_lastGenerated && Time.unscaledTime - _lastFullAt < 0.25f)
                    {
                        Get("grass.skippedFrames").Add(0.0);
                        return false;
                    }
                    if (fullPass) { BuildCells(__instance, c, center); }
                    _lastFullAt = Time.unscaledTime;

                    bool generated = false;
                    bool done = true;
                    // The budget is in Stopwatch ticks, with a floor of 0.5 ms. Example: 3 ms at
                    // 10,000,000 ticks per second gives 30,000 ticks.
                    long budget = (long)(Mathf.Max(0.5f, GrassBudgetMs.Value) * Stopwatch.Frequency / 1000.0);
                    for (int i = 0; i < Cells.Count; i++)
                    {
                        _gen(__instance, center, Cells[i], ref generated, _pendingRebuild);
                        // Only a rebuild is cut short, and only after something was generated, the
                        // budget is spent and cells remain. Ordinary visits go through every cell.
                        // Each call starts again from the nearest cell.
                        if (_pendingRebuild && generated && Stopwatch.GetTimestamp() - t0 > budget && i < Cells.Count - 1) { done = false; break; }
                    }
                    _lastGenerated = generated;
                    // The rebuild request ends once a single call got through the whole list.
                    if (_pendingRebuild && done) { _pendingRebuild = false; }
                    Get("grass.passMs").Add(MsSince(t0));
                    return false;
                }
                catch (Exception e) { Fail("GrassBudget", e); _pendingRebuild = false; return true; }
            }
        }

        // The mistlands' forcefield particles each ask every demister and mister where
        // they are, once per particle; the same thousands of reads once per frame.
        [HarmonyPatch]
        public static class Mist
        {
            /// <summary>
            /// _on is decided once per ParticleMist.Update. The _built and _demBuilt flags reset at
            /// the start of every update, so cached positions never outlive one update.
            /// </summary>
            private static bool _on;
            private static bool _built;
            private static bool _demBuilt;
            private static int _mCount;
            /// <summary>
            /// The arrays only ever grow and are reused; _mCount and the list count bound how much
            /// of them is valid.
            /// </summary>
            private static Vector3[] _mPos = new Vector3[0];
            private static float[] _mRadius = new float[0];
            private static float[] _mTop = new float[0];
            private static Vector3[] _dPos = new Vector3[0];
            private static float[] _dRange = new float[0];
            private static List<Demister> _dList;
            private static long _t0;

            /// <summary>
            /// Times the update and turns the caches on for the calls made inside it.
            /// </summary>
            [HarmonyPatch(typeof(ParticleMist), "Update")]
            [HarmonyPrefix]
            private static void Update_Prefix()
            {
                _on = On(MistCache) && !IsBroken("MistCache");
                _built = false;
                _demBuilt = false;
                if (_on) { _t0 = Stopwatch.GetTimestamp(); }
            }

            /// <summary>
            /// A finalizer runs even when Update throws. _on and _dList are therefore always
            /// cleared, so calls made outside an update use the game's code.
            /// </summary>
            [HarmonyPatch(typeof(ParticleMist), "Update")]
            [HarmonyFinalizer]
            private static void Update_Finalizer()
            {
                if (_on) { Get("mist.updateMs").Add(MsSince(_t0)); }
                _on = false;
                _dList = null;
            }

            /// <summary>
            /// Copies each demister's position and end range in list order. _dList keeps the list
            /// itself, so the cache is only used for that exact list.
            /// </summary>
            [HarmonyPatch(typeof(ParticleMist), "GetAllForcefields")]
            [HarmonyPostfix]
            private static void Forcefields_Postfix(List<Demister> fields)
            {
                if (!_on) { return; }
                try
                {
                    int n = fields.Count;
                    if (_dPos.Length < n) { _dPos = new Vector3[n]; _dRange = new float[n]; }
                    for (int i = 0; i < n; i++)
                    {
                        _dPos[i] = fields[i].transform.position;
                        _dRange[i] = fields[i].m_forceField.endRange;
                    }
                    _dList = fields;
                    _demBuilt = true;
                }
                catch (Exception e) { Fail("MistCache", e); _on = false; }
            }

            /// <summary>
            /// Built lazily on the first mister query of an update. _mTop is the mister's base
            /// height plus its height.
            /// </summary>
            private static void BuildMisters()
            {
                List<Mister> list = Mister.GetMisters();
                _mCount = list.Count;
                if (_mPos.Length < _mCount) { _mPos = new Vector3[_mCount]; _mRadius = new float[_mCount]; _mTop = new float[_mCount]; }
                for (int i = 0; i < _mCount; i++)
                {
                    Vector3 p = list[i].transform.position;
                    _mPos[i] = p;
                    _mRadius[i] = list[i].m_radius;
                    _mTop[i] = p.y + list[i].m_height;
                }
                _built = true;
            }

            /// <summary>
            /// Reports true when the sphere reaches into a mister. Example: a mister at (0, 10, 0)
            /// with radius 20 and height 30 has top 40. p = (15, 12, 0) with radius 2 gives
            /// distance 15 &lt; 22 and 10 &lt; 40, so true.
            /// </summary>
            [HarmonyPatch(typeof(Mister), "InsideMister")]
            [HarmonyPrefix]
            private static bool InsideMister(Vector3 p, float radius, ref bool __result)
            {
                if (!_on) { return true; }
                try
                {
                    if (!_built) { BuildMisters(); }
                    for (int i = 0; i < _mCount; i++)
                    {
                        if (Vector3.Distance(_mPos[i], p) < _mRadius[i] + radius && (p.y - radius) < _mTop[i]) { __result = true; return false; }
                    }
                    __result = false; return false;
                }
                catch (Exception e) { Fail("MistCache", e); _on = false; return true; }
            }

            [HarmonyPatch(typeof(Mister), "IsInsideOtherMister")]
            [HarmonyPrefix]
            private static bool IsInsideOtherMister(Vector3 p, Mister ignore, ref bool __result)
            {
                if (!_on) { return true; }
                try
                {
                    if (!_built) { BuildMisters(); }
                    // The list is read only to compare against ignore. The cache was filled in
                    // this list's order, so list[i] is the mister cached at index i.
                    List<Mister> list = Mister.GetMisters();
                    for (int i = 0; i < _mCount; i++)
                    {
                        if (list[i] != ignore && Vector3.Distance(p, _mPos[i]) < _mRadius[i] && p.y < _mTop[i]) { __result = true; return false; }
                    }
                    __result = false; return false;
                }
                catch (Exception e) { Fail("MistCache", e); _on = false; return true; }
            }

            [HarmonyPatch(typeof(ParticleMist), "IsInsideOtherDemister")]
            [HarmonyPrefix]
            private static bool IsInsideOtherDemister(List<Demister> fields, Vector3 p, float radius, Demister ignore, ref bool __result)
            {
                // Falls back unless the cache was built this update from the very list passed in.
                if (!_on || !_demBuilt || fields != _dList) { return true; }
                for (int i = 0, n = fields.Count; i < n; i++)
                {
                    // True only when the whole sphere lies within a demister's range: for example,
                    // distance 6 plus radius 2 is 8, which is under a range of 10.
                    if (fields[i] != ignore && Vector3.Distance(_dPos[i], p) + radius < _dRange[i]) { __result = true; return false; }
                }
                __result = false; return false;
            }
        }

        // A dungeon's rooms are placed over several frames within a time budget per
        // frame; ground snapping runs after each slice, and the held references are
        // released once the last room stands. A dungeon with fewer than two rooms is
        // left to the game's own code.
        [HarmonyPatch]
        public static class Rooms
        {
            /// <summary>
            /// Staging holds generators whose rooms are still being placed by a coroutine; while a
            /// generator is listed, its ReleaseHeldReferences call is blocked. The room data field
            /// handles are resolved on first use from the room array's element type.
            /// </summary>
            private static readonly HashSet<DungeonGenerator> Staging = new HashSet<DungeonGenerator>();
            private static readonly System.Reflection.FieldInfo LoadedRooms = AccessTools.Field(typeof(DungeonGenerator), "m_loadedRooms");
            private static readonly System.Reflection.MethodInfo PlaceRoom = AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom",
                new Type[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
            private static readonly System.Reflection.MethodInfo Release = AccessTools.Method(typeof(DungeonGenerator), "ReleaseHeldReferences");
            private static System.Reflection.FieldInfo _fData;
            private static System.Reflection.FieldInfo _fPos;
            private static System.Reflection.FieldInfo _fRot;

            [HarmonyPatch(typeof(DungeonGenerator), "Spawn")]
            [HarmonyPrefix]
            private static bool Spawn_Prefix(DungeonGenerator __instance)
            {
                // Any missing reflection handle leaves Spawn to the game's own code.
                if (!On(StagedRooms) || IsBroken("StagedRooms") || PlaceRoom == null || Release == null || LoadedRooms == null) { return true; }
                try
                {
                    Array rooms = LoadedRooms.GetValue(__instance) as Array;
                    // A null or single-room list is left to the game's Spawn.
                    if (rooms == null || rooms.Length < 2) { return true; }
                    if (_fData == null)
                    {
                        Type t = rooms.GetType().GetElementType();
                        _fData = t.GetField("m_roomData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        _fPos = t.GetField("m_position", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        _fRot = t.GetField("m_rotation", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        // A missing field throws, which goes to Fail and leaves this and later
                        // spawns to the game's code.
                        if (_fData == null || _fPos == null || _fRot == null) { throw new MissingFieldException("RoomPlacementData"); }
                    }
                    Staging.Add(__instance);
                    // Returning false skips the game's Spawn. The coroutine runs on the generator
                    // itself, so Unity stops it if the generator's object is destroyed;
                    // OnDestroy_Prefix then drops the generator from Staging.
                    __instance.StartCoroutine(Place(__instance, rooms));
                    return false;
                }
                catch (Exception e) { Fail("StagedRooms", e); Staging.Remove(__instance); return true; }
            }

            private static System.Collections.IEnumerator Place(DungeonGenerator g, Array rooms)
            {
                int i = 0;
                bool failed = false;
                // g is checked with Unity's overloaded null test, which also treats a destroyed
                // generator as null.
                while (i < rooms.Length && g != null)
                {
                    Player local = Player.m_localPlayer;
                    bool loading = local == null || local.IsTeleporting();
                    // The budget is chosen again for each frame's slice, so it follows the loading
                    // state, with a floor of 1 ms.
                    long budget = (long)(Mathf.Max(1f, loading ? RoomLoadingBudgetMs.Value : RoomBudgetMs.Value) * Stopwatch.Frequency / 1000.0);
                    long t0 = Stopwatch.GetTimestamp();
                    // The do-while always places at least one room per slice. Example: at 2 ms per
                    // room and a 5 ms budget, a slice stops after the third room (6 ms). Ten rooms
                    // then take four frames: 3, 3, 3, 1.
                    do
                    {
                        object rn;
                        try
                        {
                            rn = rooms.GetValue(i);
                            PlaceRoom.Invoke(g, new object[] { _fData.GetValue(rn), _fPos.GetValue(rn), _fRot.GetValue(rn), null, ZoneSystem.SpawnMode.Client });
                        }
                        catch (Exception e) { Fail("StagedRooms", e.InnerException ?? e); failed = true; }
                        i += 1;
                    }
                    while (!failed && i < rooms.Length && Stopwatch.GetTimestamp() - t0 < budget);
                    // Ground snapping runs after every slice, not only at the end.
                    SnapToGround.SnappAll();
                    Get("rooms.sliceMs").Add(MsSince(t0));
                    if (failed) { break; }
                    // Waits one frame before the next slice, and only when rooms remain.
                    if (i < rooms.Length) { yield return null; }
                }
                // Counted on every path out of the loop, including after a failure.
                Get("rooms.dungeons").Add(0.0);
                Finish(g);
            }

            // The loaded room list is cleared and the held references released, as the
            // game does once its own placement is done.
            private static void Finish(DungeonGenerator g)
            {
                // The generator leaves Staging before Release is invoked; otherwise Release_Prefix
                // would block this call too.
                if (g == null) { return; }
                Staging.Remove(g);
                try { LoadedRooms.SetValue(g, null); Release.Invoke(g, null); }
                catch (Exception e) { Plugin.Log.LogWarning("ClientPerf: finishing a staged dungeon failed: " + e.Message); }
            }

            /// <summary>
            /// While a generator is staging, the game's own call to release its references is
            /// skipped.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "ReleaseHeldReferences")]
            [HarmonyPrefix]
            private static bool Release_Prefix(DungeonGenerator __instance) { return !Staging.Contains(__instance); }

            /// <summary>
            /// Drops a destroyed generator from Staging, since a stopped coroutine never reaches
            /// Finish.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "OnDestroy")]
            [HarmonyPrefix]
            private static void OnDestroy_Prefix(DungeonGenerator __instance) { Staging.Remove(__instance); }
        }
    }
}
