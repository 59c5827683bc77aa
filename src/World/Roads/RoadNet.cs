using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Territory;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// The road network all the way through (docs/ROADS.md). The server plans it once, early, into a file per
    /// world (the layout is a world fact - every client draws the same roads), and syncs it to everyone: when the
    /// network runs (<see cref="Tick"/>), and to a player the moment he joins.
    /// </summary>
    public static class RoadNet
    {
        public const string AskRpc = "ValheimMMO_RoadsAsk";
        public const string ListRpc = "ValheimMMO_Roads";

        public static ConfigEntry<bool> Enabled, FerriesCfg;
        public static ConfigEntry<string> Biomes;
        public static ConfigEntry<float> Budget, BaseMargin;
        public static ConfigEntry<int> FerryFareCfg;

        public static RoadGraph Graph { get; private set; }
        public static RoadPlanner Planner { get; private set; }

        public static int Received, Asked;
        public static string Status = "off";
        static ZRoutedRpc _registeredOn;
        static float _nextAsk, _nextClear, _startedAt = -1f;
        static string _key;

        /// <summary>How far past a road's edge its shaped corridor reaches, metres.</summary>
        public const float CorridorMargin = 1f;

        /// <summary>The road layout changed - the client should redraw the map.</summary>
        public static event Action Changed;

        /// <summary>
        /// Before binding, the budget is 6 ms. A bound value is clamped to 1-40 ms.
        /// </summary>
        public static float BudgetMs => Budget == null ? 6f : Mathf.Clamp(Budget.Value, 1f, 40f);

        /// <summary>The road margin: how far from player territory a road keeps, metres (at least 3).</summary>
        public static float Margin =>
            BaseMargin == null ? 15f : Mathf.Clamp(BaseMargin.Value, RoadPlanner.HardMin(3f), 60f);

        /// <summary>Ferries between loose hubs (a town with no road to anything): on by default.</summary>
        public static bool FerriesOn => FerriesCfg == null || FerriesCfg.Value;

        public static void SetFerries(bool on)
        {
            // Before Bind this does nothing, and FerriesOn stays true.
            if (FerriesCfg != null) FerriesCfg.Value = on;
        }

        /// <summary>The fare a rider pays a road ferry: copper (the ferryman's price, docs/FERRYMAN.md).</summary>
        public static int FerryFare => Math.Max(0, FerryFareCfg?.Value ?? 60);

        /// <summary>The road network is on (on by default).</summary>
        public static bool On => Enabled == null || Enabled.Value;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Roads", "Enabled", true,
                "The road network between camps, towns, dungeon entrances and escort destinations (docs/ROADS.md): shaped ground, map lines, no building on the road");
            Biomes = ServerConfig.Bind(config, "Roads", "Biomes", "Meadows,BlackForest,Swamp,Mountain",
                "Biomes roads are planned in (a camp or site in another biome gets no road). Changing it plans the network again at the next start");
            Budget = ServerConfig.Bind(config, "Roads", "PlanBudgetMs", 6f,
                "Milliseconds a frame the server spends planning roads (only until the network is planned once; it is cached per world)");
            BaseMargin = ServerConfig.Bind(config, "Roads", "BaseMargin", 15f,
                "Metres a road keeps off player territory (ward squares, portal mini wards, player-built pieces). Where no way exists with it, a road goes round as tightly as its own ground allows, never through");
            FerriesCfg = ServerConfig.Bind(config, "Roads", "Ferries", true,
                "Ferries of the road network: where no road or bridge can join two towns, a captain sails between two piers (the ferryman's rules: a fare, no ore or metal)");
            FerryFareCfg = ServerConfig.Bind(config, "Roads", "FerryFare", 60,
                "Copper per rider on a road ferry");
        }

        public static IEnumerable<Heightmap.Biome> BiomeSet()
        {
            // The fallback list matches the config default. Names are matched case-insensitively,
            // and unknown ones are skipped.
            var parts = (Biomes?.Value ?? "Meadows,BlackForest,Swamp,Mountain").Split(',');
            foreach (var p in parts)
                if (Enum.TryParse<Heightmap.Biome>(p.Trim(), true, out var b)) yield return b;
        }

        /// <summary>
        /// There is one cache file per world seed, under the config folder.
        /// </summary>
        static string CachePath(int seed) =>
            Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "roads_" + seed + ".json");

        public static void Tick()
        {
            // The terrain redo runs on every tick, before any early return.
            RoadTerrain.TickRedo(6f);
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // Leaving the world drops every piece of state, including the RPC registration. A
                // missing ZRoutedRpc alone, with ZNet still up, only skips the tick.
                if (ZNet.instance == null && (Graph != null || Planner != null || _scan != null || _startedAt >= 0f)) Reset();
                return;
            }
            // Handlers are registered once per ZRoutedRpc instance. A new instance after a
            // reconnect gets them again, and the same one is never registered twice.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ListRpc, RPC_List);
                // Only the server answers asks. A client only receives lists.
                if (ZNet.instance.IsServer()) _registeredOn.Register(AskRpc, RPC_Ask);
            }
            if (!On)
            {
                // Turning roads off drops the graph, so the terrain, ferries and map lose it too.
                if (Graph != null) Use(null);
                Status = "off";
                return;
            }
            if (ZNet.instance.IsServer()) ServerTick();
            else if (Graph == null && Time.time >= _nextAsk)
            {
                // A client with no graph asks again every 20 seconds until a list arrives. Asked
                // counts those asks for the console.
                _nextAsk = Time.time + 20f;
                Asked++;
                Status = "asking";
                _registeredOn.InvokeRoutedRPC(AskRpc);
            }
        }

        static void Reset()
        {
            Use(null);
            Planner = null;
            _registeredOn = null;
            _startedAt = -1f;
            _key = null;
            _waitingNoted = false;
            _scan = null;
            _cached = null;
            _sites = null;
            RoadClearing.Reset();
        }

        static bool _waitingNoted;
        static RoadTerritory.Scan _scan;
        static CacheFile _cached;
        static List<RoadPlanner.SiteSpec> _sites;

        /// <summary>What player territory looks like; read when the check ran (null before it has run).</summary>
        public static List<KeepOut> LastTerritory;
        /// <summary>What the road check found in the way of player territory; read when the check ran.</summary>
        public static List<string> LastCheck = new List<string>();

        static void ServerTick()
        {
            // A world with no camps has nothing to connect yet: the network is planned once those exist.
            if (WorldGenerator.instance == null) return;
            // The first server tick starts the clock for the two waits below: 120 s for dungeon
            // hosts and 180 s for the territory registry.
            if (_startedAt < 0f) _startedAt = Time.time;
            if (Graph == null && Planner == null)
            {
                if (_scan == null)
                {
                    // No camps means no scan is started, so this check repeats every tick until
                    // camps exist.
                    if (Camps.All.Count == 0) return;
                    // Wait for the dungeon hosts (built at startup) so their entrances are part of the network,
                    // at most two minutes.
                    if (ValheimMMO.Dungeons.DungeonServer.Hosts.Count == 0 && Time.time - _startedAt < 120f)
                    {
                        if (!_waitingNoted)
                        {
                            _waitingNoted = true;
                            Plugin.Log.LogInfo("Roads: waiting for the dungeon hosts before planning");
                        }
                        return;
                    }
                    // A dedicated server reads the build-zone registry before it plans a network it did not have
                    // (the row tables are empty until then, so a fresh check would find nothing in the way).
                    if (ZNet.instance.IsDedicated() && !ValheimMMO.Territory.TerritoryServer.Ready
                        && Time.time - _startedAt < 180f) { return; }
                    _sites = Sites();
                    // The key is built from these sites and the current camps. A cached file saved
                    // under any other key is dropped and the network is planned fresh.
                    _key = KeyOf(_sites);
                    _cached = AtomicFile.Load<CacheFile>(CachePath(WorldGenerator.instance.GetSeed()),
                        what: "Roads", parse: s => JsonConvert.DeserializeObject<CacheFile>(s));
                    // A cached graph is prepared before the territory scan reads it.
                    if (_cached?.Graph != null && _cached.Key == _key) _cached.Graph.Prepare(); else _cached = null;
                    // Read where player territory is now; a cached network is then checked against it and
                    // repaired where it runs into it, never redrawn whole.
                    _scan = new RoadTerritory.Scan(_cached?.Graph);
                    Status = "reading player territory";
                }
                // The scan runs in slices of BudgetMs a frame and returns here until it is
                // finished.
                if (!_scan.Step(BudgetMs)) return;
                var territory = _scan.Result;
                LastTerritory = territory;
                Plugin.Log.LogInfo("Roads: player territory: " + RoadTerritory.Describe(territory)
                    + " (" + _scan.Looked + " objects looked at)");
                if (_cached != null)
                {
                    var keep = _cached.Graph;
                    var conflicts = RoadTerritory.Check(keep, territory);
                    LastCheck = conflicts.Select(c => string.Format(
                        "road {0} ({1} - {2}) {3:0}-{4:0} m: {5}",
                        c.Road, keep.Roads[c.Road].From, keep.Roads[c.Road].To,
                        c.From, c.To, c.With)).ToList();
                    Plugin.Log.LogInfo($"Roads: {keep.Roads.Count} roads ({keep.TotalLength / 1000f:0.0} km)" +
                        $" from {CachePath(keep.Seed)}; checked against player territory" +
                        $"{(keep.Keep == null ? " for the first time" : "")}: "
                        + (conflicts.Count == 0 ? "nothing in the way"
                            : $"{conflicts.Count} stretch(es) run into it: " + string.Join("; ", LastCheck)));
                    // The new keep zones combine the old keep, the territory just read and the
                    // stretches that ran into it.
                    var keepZones = RoadTerritory.Merge(keep.Keep, territory, conflicts);
                    if (conflicts.Count == 0)
                    {
                        // A world saved before a keep existed gets its first one from the next start on.
                        if (keep.Keep == null) { keep.Keep = RoadTerritory.NearRoads(keep, keepZones); Save(keep); }
                        Use(keep);
                        return;
                    }
                    // Only the conflicting stretches are replanned. The rest of the cached network
                    // is kept.
                    Planner = RoadPlanner.ForRepair(keep, territory, keepZones, conflicts, BiomeSet(), Margin);
                    Status = "repairing";
                    return;
                }
                else
                {
                    Planner = new RoadPlanner(BiomeSet(), territory, Margin);
                    // If the sites cannot be collected, the scan is dropped too. The next tick
                    // then rebuilds the sites, the key and the cache read from scratch.
                    if (!Planner.Collect(_sites)) { Planner = null; _scan = null; return; }
                    Status = "planning";
                }
            }
            if (Planner != null && Graph == null)
            {
                if (!Planner.Step(BudgetMs)) { Status = $"{(Planner.State == "repairing" ? "repairing" : "planning")} {Planner.LegsDone}/{Planner.Legs}"; return; }
                var g = Planner.Result;
                // The keep is recomputed around the finished roads before saving, so the cache
                // always holds one that matches its graph.
                g.Keep = RoadTerritory.NearRoads(g, g.Keep);
                foreach (var m in Planner.Moved) Plugin.Log.LogInfo("Roads: moved: " + m);
                Save(g);
                Use(g);
                // A fresh or repaired network is pushed to everyone already connected. Players who
                // join later get it through an ask.
                if (ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0)
                    foreach (var peer in ZNet.instance.GetPeers()) Send(peer.m_uid);
            }
            // The worn-out roads fade back only with the whole network settled (docs/ROADS.md - decay): a sweep
            // repeats every second.
            if (Graph != null && Time.time >= _nextClear)
            {
                // The clearing sweep runs at most once per ClearingPeriod, and only while a graph
                // is in use.
                _nextClear = Time.time + ClearingPeriod;
                RoadClearing.Tick(Graph);
            }
            if (Graph != null) PlayerRoads.ServerTick();
        }

        const float ClearingPeriod = 1f;

        /// <summary>
        /// A write failure is only logged. The network stays in use and is planned again at the
        /// next start.
        /// </summary>
        static void Save(RoadGraph g)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath(g.Seed)));
                AtomicFile.WriteAllText(CachePath(g.Seed),
                    JsonConvert.SerializeObject(new CacheFile { Key = _key, Graph = g }, Formatting.None));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Roads: could not write the cache: " + e.Message); }
        }

        /// <summary>Console: plan the road network again, now (server only): the cached network is checked
        /// against player territory again and repaired where it runs into it; pass true to forget the keep first.</summary>
        public static object Replan(bool forgetKeep)
        {
            // Clearing Graph, Planner, _scan and _cached sends ServerTick back through the scan
            // and cache check. _startedAt is kept, so the start-up waits are not repeated once
            // they have passed.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return new { error = "server only" };
            if (forgetKeep && Graph != null)
            {
                // With the keep gone, the next check treats the cached network as checked for the
                // first time.
                Graph.Keep = null;
                Save(Graph);
            }
            Graph = null;
            Planner = null;
            _scan = null;
            _cached = null;
            Status = "replanning";
            return new { ok = true };
        }

        /// <summary>The dungeon entrances, raid entrances, bandit camps and escort destinations the network connects.</summary>
        public static List<RoadPlanner.SiteSpec> Sites()
        {
            var list = new List<RoadPlanner.SiteSpec>();
            void site(string id, string kind, string name, Vector3 p) =>
                list.Add(new RoadPlanner.SiteSpec { Id = id, Kind = kind, Name = name, Pos = p });
            try
            {
                // Each source is read on its own. A failure there is logged and the other sources
                // are still collected.
                foreach (var d in Dungeons.DungeonBuilt.All)
                    site("dungeon:" + d.id, "dungeon", d.name, Dungeons.DungeonBuilt.EntranceOf(d));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Roads: built dungeons not known: " + e.Message); }
            // Only hosts without a built dungeon are listed, sorted by key with ordinal
            // comparison. That keeps the site order, and so the cache key, the same from start to
            // start.
            foreach (var h in Dungeons.DungeonServer.Hosts.Where(h => h.Built == null).OrderBy(h => h.Key, StringComparer.Ordinal))
                site("dungeon:" + h.Def.id + "@" + h.Key, "dungeon", h.Def.name, h.Position);
            try
            {
                foreach (var d in Raids.RaidDefs.All)
                    site("raid:" + d.id, "raid", d.name, Raids.RaidDefs.Entrance(d));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Roads: raid entrances not known: " + e.Message); }
            // Patrol bands are left out: only settled bandit camps get a road.
            foreach (var b in Humans.BanditCamps.All.Where(b => !b.Patrol))
                site("bandits:" + b.Id, "bandits", b.Band.Name, b.Center);
            foreach (var s in EscortStops())
                site("escort:" + s.Key, "escort", s.Label, s.Pos);
            return list;
        }

        /// <summary>The escort destinations: where an escort objective of a quest with no set direction leads
        /// (the quest routes' destination) - one road leg per escort stop.</summary>
        public static List<EscortStop> EscortStops()
        {
            var list = new List<EscortStop>();
            foreach (var quest in Quests.QuestManager.Db.quests)
                for (int i = 0; i < quest.objectives.Count; i++)
                {
                    var o = quest.objectives[i];
                    // Escort objectives with a set direction get no stop, and neither does one
                    // whose route has no destination.
                    if (o.type != "escort" || !string.IsNullOrEmpty(o.toward)) continue;
                    var pos = Quests.QuestRoutes.Destination(quest, i);
                    if (!pos.HasValue) continue;
                    list.Add(new EscortStop { Key = quest.id + "#" + i, Label = o.label ?? quest.title, Quest = quest.id, Objective = i, Pos = pos.Value });
                }
            return list;
        }

        /// <summary>Every input that decides the network's shape (server side): the planner's signature, the
        /// margin, the biomes, where the camps are and the sites - a cached network is used only while it matches.</summary>
        static string KeyOf(List<RoadPlanner.SiteSpec> sites)
        {
            // The biomes are sorted, so reordering the config list does not invalidate the cache.
            // The margin is written with the invariant culture, so a server's locale cannot change
            // the key.
            var parts = new List<string>
            {
                "p" + RoadPlanner.Signature,
                "m" + Margin.ToString(CultureInfo.InvariantCulture),
                "f" + 1,
                string.Join(",", BiomeSet().Select(b => b.ToString()).OrderBy(x => x).ToArray()),
            };
            // Positions are rounded to whole metres, so small drift keeps the cache. For example,
            // camp c1 at (102.4, -55.6) becomes "c1@102,-56".
            parts.AddRange(Camps.All.Select(c => $"{c.Id}@{Mathf.RoundToInt(c.Position.x)},{Mathf.RoundToInt(c.Position.z)}"));
            parts.AddRange(sites.Select(s => $"{s.Id}@{Mathf.RoundToInt(s.Pos.x)},{Mathf.RoundToInt(s.Pos.z)}"));
            return string.Join(";", parts.ToArray());
        }

        // ---------------- sync ----------------

        static void RPC_Ask(long sender) { if (Graph != null) Send(sender); }

        static void Send(long peer)
        {
            // Sending is a no-op until a graph exists or while no routed RPC exists.
            if (Graph == null || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            Graph.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ListRpc, pkg);
        }

        static void RPC_List(long sender, ZPackage pkg)
        {
            // Only a client takes a list. The server ignores its own broadcast.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            // A list that fails to read leaves the current graph in place.
            try { var g = RoadGraph.Read(pkg); Received++; Use(g); }
            catch (Exception e) { Plugin.Log.LogWarning("Roads: a bad road list from the server: " + e.Message); }
        }

        /// <summary>
        /// Every consumer is reset together: terrain, ferries and quest routes. An exception from a
        /// Changed listener is logged, so Use itself never throws there.
        /// </summary>
        public static void Use(RoadGraph g)
        {
            Graph = g;
            Status = g != null ? $"ready: {g.Roads.Count} roads, {g.TotalLength / 1000f:0.0} km" : "none";
            RoadTerrain.Use(g);
            Ferries.UseRoadFerries(g);
            Quests.QuestRoutes.Reset();
            try { Changed?.Invoke(); } catch (Exception e) { Plugin.Log.LogWarning("Roads: " + e.Message); }
        }

        /// <summary>The road a point is on (both sides - its whole shaped corridor), or null off the roads.</summary>
        public static Road CorridorAt(Vector3 p, float radius = 0f)
        {
            // Points in the sky layer are never on a road. The nearest road is searched within 14
            // m only.
            if (Graph == null || HeightLayers.Sky(p.y)) return null;
            if (!Graph.Nearest(p.x, p.z, out var hit, 14f)) return null;
            // Example: a 6 m wide road counts up to 3 + 1 = 4 m from its centre line, or 4.5 m
            // with a radius of 0.5.
            return hit.Distance < hit.Road.Width * 0.5f + CorridorMargin + radius ? hit.Road : null;
        }

        /// <summary>How far a point is off the nearest road (horizontal, surface included), capped at max + 3 m.</summary>
        public static float DistanceToRoad(Vector3 p, float max)
        {
            if (Graph == null) return float.MaxValue;
            // The search reaches 3 m past max, and 2 m is then taken off, floored at 0. Example: 5
            // m from the line gives 3 m, and 1.5 m gives 0. Nothing found returns float.MaxValue.
            var d = Graph.DistanceTo(p.x, p.z, max + 3f);
            return d == float.MaxValue ? float.MaxValue : Mathf.Max(0f, d - 2f);
        }

        // ---------------- console ----------------

        /// <summary>The network as data (no heavy arrays).</summary>
        public static object State() => new
        {
            enabled = On,
            status = Status,
            received = Received,
            asked = Asked,
            roads = Graph?.Roads.Count ?? 0,
            nodes = Graph?.Nodes.Count ?? 0,
            km = Graph != null ? System.Math.Round(Graph.TotalLength / 1000f, 2) : 0,
            segments = Graph?.Segments ?? 0,
            notes = Graph?.Notes.ToArray(),
            planner = Planner?.State,
            legs = Planner?.Legs ?? 0,
            legsDone = Planner?.LegsDone ?? 0,
            log = Planner?.Log.Skip(Math.Max(0, Planner.Log.Count - 30)).ToArray(),
            stripsSent = RoadTerrain.StripCount,
            stripsApplied = RoadTerrain.Applied,
            stripsCleared = RoadClearing.Removed,
            heldBackSwept = RoadClearing.Swept,
            bridges = Graph?.Roads.Count(r => r.Bridge) ?? 0,
            ferries = Graph?.Roads.Count(r => r.Ferry) ?? 0,
            keep = Graph?.Keep?.Count ?? -1,
            moved = Graph?.Moved?.ToArray(),
            territorySeen = LastTerritory != null ? RoadTerritory.Describe(LastTerritory) : null,
            check = LastCheck.ToArray(),
            sweptOut = PlayerRoads.SweptOut,
        };

        /// <summary>Write a picture of the network for the tools/roadmap.js checks: the height and biome over
        /// a grid, every road's polyline (height and final surface, sampled), every camp with its wall
        /// posts and the escort sites. Returns the path written and the size.</summary>
        public static object Dump(string path, float cell, float extent)
        {
            if (Graph == null) throw new InvalidOperationException("no road network yet (" + Status + ")");
            var wg = WorldGenerator.instance ?? throw new InvalidOperationException("no world");
            float waterHeight = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The grid spans every node with 300 m to spare. An extent above 0 clips it to ±extent
            // on both axes.
            float minX = Graph.Nodes.Min(n => n.X) - 300f, maxX = Graph.Nodes.Max(n => n.X) + 300f;
            float minZ = Graph.Nodes.Min(n => n.Z) - 300f, maxZ = Graph.Nodes.Max(n => n.Z) + 300f;
            if (extent > 0f) { minX = Mathf.Max(minX, -extent); maxX = Mathf.Min(maxX, extent); minZ = Mathf.Max(minZ, -extent); maxZ = Mathf.Min(maxZ, extent); }
            // Each axis has between 1 and 2000 cells. Example: a 1600 m span with a 4 m cell gives
            // 400 cells.
            int nx = Mathf.Clamp(Mathf.CeilToInt((maxX - minX) / cell), 1, 2000), nz = Mathf.Clamp(Mathf.CeilToInt((maxZ - minZ) / cell), 1, 2000);
            var heights = new float[nx * nz];
            var biomes = new int[nx * nz];
            for (int z = 0; z < nz; z++)
                for (int x = 0; x < nx; x++)
                {
                    // Heights and biomes are sampled at cell centres, and heights are rounded to
                    // 0.1 m.
                    float wx = minX + (x + 0.5f) * cell, wz = minZ + (z + 0.5f) * cell;
                    heights[z * nx + x] = Mathf.Round(wg.GetHeight(wx, wz) * 10f) / 10f;
                    biomes[z * nx + x] = (int)wg.GetBiome(wx, wz, 0.02f);
                }
            var lines = new List<object>();
            for (int ri = 0; ri < Graph.Roads.Count; ri++)
            {
                var road = Graph.Roads[ri];
                // A ferry keeps an entry with no points, so each line's index still matches
                // Graph.Roads.
                if (road.Ferry) { lines.Add(new { road = ri, kind = road.Kind, points = new List<float[]>() }); continue; }
                var pts = new List<float[]>();
                // Samples are taken every 4 m from the start, so the last one can fall up to 4 m
                // short of the road's end.
                for (float d = 0; d <= road.Length; d += 4f)
                {
                    var p = road.PointAt(d);
                    float gh = wg.GetHeight(p.x, p.y);
                    // PointAt's y is used as the world z here. A ground point with no shaped
                    // surface is written as NaN.
                    float sh = road.Bridge ? RoadBridges.DeckAt(road, d) : RoadTerrain.SurfaceAt(p.x, p.y) ?? float.NaN;
                    pts.Add(new[] { (float)System.Math.Round(d, 1), (float)System.Math.Round(gh, 2), (float)System.Math.Round(sh, 2) });
                }
                lines.Add(new { road = ri, kind = road.Kind, points = pts });
            }
            var camps = Camps.All.Select(c =>
            {
                var build = CampBuilder.Plan(c.Id);
                // Without a palisade plan, the wall is taken as 5 m inside the ward radius.
                float wall = build?.palisade != null ? build.palisade.radius : Camps.WardRadiusOf(c) - 5f;
                // each gate's posts, a metre inside the wall
                var gates = (build?.palisade?.gates ?? new List<float>()).Select(g =>
                {
                    var dir = TownBuilder.Compass(g);
                    return new
                    {
                        angle = g,
                        postX = c.Position.x + dir.x * (wall - 1f),
                        postZ = c.Position.z + dir.z * (wall - 1f),
                    };
                }).ToArray();
                return new
                {
                    id = c.Id, name = c.Name, x = c.Position.x, z = c.Position.z,
                    radius = build?.radius ?? 30f, wallRadius = build?.palisade?.radius ?? 0f,
                    keepOut = CampNoBuild.RadiusOf(c),
                    gates,
                };
            }).ToArray();
            var json = JsonConvert.SerializeObject(new
            {
                graph = Graph, waterHeight, grid = new { originX = minX, originZ = minZ, cell, nx, nz, heights, biomes },
                camps, sites = EscortStops().Select(e => new { id = e.Key, name = e.Label, x = e.Pos.x, z = e.Pos.z }).ToArray(),
                wardPrice = WardPrice.Curve(),
                roads = lines,
            }, Formatting.None);
            // An empty path writes nothing, but the size is still reported.
            if (!string.IsNullOrEmpty(path)) AtomicFile.WriteAllText(path, json);
            return new { path, bytes = json.Length, gridNx = nx, gridNz = nz, roads = Graph.Roads.Count };
        }

        sealed class CacheFile
        {
            public string Key;
            public RoadGraph Graph;
        }

        public sealed class EscortStop
        {
            public string Key;
            public string Label;
            public string Quest;
            public int Objective;
            public Vector3 Pos;
        }
    }
}
