using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Map;
using ValheimMMO.World;
using ValheimMMO.World.Builds;
using ValheimMMO.World.Roads;
using Camp = ValheimMMO.World.Camps.Camp;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// Keeps building out of protected areas: camps and towns, bandit camps, climbing courses,
    /// quest sites and dungeon and raid entrances. Placement there is refused, and pieces that
    /// turn up there anyway are swept away on the server. Ships and carts are left alone.
    /// </summary>
    [HarmonyPatch]
    public static class CampNoBuild
    {
        /// <summary>"No building here" around a place and its real size.</summary>
        public sealed class Area
        {
            public string Id;
            public string Name;
            public Vector3 Center;
            public float Radius;
        }

        const float UnplannedRadius = 30f;

        /// <summary>
        /// Seconds between sweeps.
        /// </summary>
        const float ScanEvery = 30f;

        public const float LegacyMargin = 40f;

        public const string TestPieceKey = "mmo_test_piece";
        public const string KeptKey = "mmo_nobuild_kept";

        /// <summary>
        /// The most pieces one sweep may remove.
        /// </summary>
        const int MaxRemovedPerSweep = 25;

        static ConfigEntry<float> _margin, _bandit, _entrance, _puzzle, _quest;
        static List<ValheimMMO.Quests.QuestAreas.Area> _questAreas;
        static List<Area> _areas;
        static int _areasKey;
        static HashSet<string> _kept;

        /// <summary>Bind the settings.</summary>
        public static void Bind(ConfigFile config)
        {
            _margin = ServerConfig.Bind(config, "Building", "NoBuildMargin", LegacyMargin,
                "No building within this many metres beyond a camp's or town's palisade (0 turns the camp rule off; replaces CampNoBuildMargin)");
            _bandit = ServerConfig.Bind(config, "Building", "BanditCampNoBuild", LegacyMargin,
                "No building within this many metres of a bandit camp (0: off)");
            _entrance = ServerConfig.Bind(config, "Building", "EntranceNoBuild", 30f,
                "No building within this many metres of a built dungeon's or a raid's entrance (0: off)");
            _puzzle = ServerConfig.Bind(config, "Building", "PuzzleNoBuild", 25f,
                "No building within this many metres beyond a jumping course's farthest piece (0: off)");
            _quest = ServerConfig.Bind(config, "Building", "QuestAreaNoBuild", 10f,
                "No building within this many metres beyond a quest objective's area (the objects to use, a captive's camp, a trail); pieces already there are kept (0: off)");
        }

        /// <summary>
        /// How far "beyond the palisade" still counts, in metres. 0 turns the rule off. Each camp
        /// gets its own plot on top (<see cref="RadiusOf"/>).
        /// </summary>
        public static float Margin
        {
            // Before Bind this returns the default. Negative settings count as 0, which means off.
            // The other radius properties follow the same rule.
            get { return _margin == null ? LegacyMargin : Mathf.Max(0f, _margin.Value); }
        }

        /// <summary>How far out a bandit camp's room reaches.</summary>
        public static float BanditRadius
        {
            get { return _bandit == null ? LegacyMargin : Mathf.Max(0f, _bandit.Value); }
        }

        /// <summary>How far out a dungeon's or raid's entrance reaches.</summary>
        public static float EntranceRadius
        {
            get { return _entrance == null ? 30f : Mathf.Max(0f, _entrance.Value); }
        }

        public static float PuzzleRadius
        {
            get { return _puzzle == null ? 25f : Mathf.Max(0f, _puzzle.Value); }
        }

        public static float QuestMargin
        {
            get { return _quest == null ? 10f : Mathf.Max(0f, _quest.Value); }
        }

        /// <summary>
        /// The active quests' declared areas, read once and kept. null while there are no camps yet
        /// or the quest areas can't be read yet.
        /// </summary>
        static List<ValheimMMO.Quests.QuestAreas.Area> QuestAreaList(int camps)
        {
            // A failed read leaves this null, so it is retried on later calls. Once read, the list
            // is kept for the session and never refreshed. Nothing is read while there are no
            // camps.
            if (_questAreas != null || camps == 0) return _questAreas;

            try
            {
                _questAreas = ValheimMMO.Quests.QuestAreas.All().ToList();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("No-build areas: quest areas not known yet (" + e.Message + ")");
            }
            return _questAreas;
        }

        /// <summary>
        /// This camp's own plot's protected circle, in metres.
        /// A camp with no plan falls back to the fixed room it always had.
        /// </summary>
        static float PlotRadius(Camp camp)
        {
            TownPlan plan = CampBuilder.Plan(camp.Id);
            // A camp with no plan gets 30 m of plot before the margin is added.
            return plan == null ? UnplannedRadius : plan.radius;
        }

        /// <summary>This camp's whole no-build area: its own plot plus the buffer beyond it.</summary>
        public static float RadiusOf(Camp camp) { return PlotRadius(camp) + Margin; }

        /// <summary>
        /// Always uses the fixed 40 m, whatever the setting.
        /// </summary>
        public static float LegacyRadiusOf(Camp camp) { return PlotRadius(camp) + LegacyMargin; }

        /// <summary>
        /// Everywhere that must stay empty: every camp, bandit camp, climbing course, quest site
        /// and built dungeon and raid entrance. Kept until the counts or settings change.
        /// </summary>
        public static List<Area> Areas
        {
            get
            {
                List<Camp> camps = Camps.All;
                List<ValheimMMO.Humans.BanditCamps.Camp> bandits = ValheimMMO.Humans.BanditCamps.All;
                List<ValheimMMO.Puzzles.Placed> puzzles = ValheimMMO.Puzzles.PuzzleWorld.All.Where(c => c.Ok).ToList();
                // A quest margin of 0 gives no quest sites at all, and adds 0 to the key.
                List<ValheimMMO.Quests.QuestAreas.Area> questSites = QuestMargin > 0f ? QuestAreaList(camps.Count) : null;
                // Counts and settings, with settings rounded to tenths of a metre, are folded into
                // one number, and the list is rebuilt only when that number changes. For example,
                // a Margin of 40 adds 400 × 31 = 12400. Positions and plan sizes are not part of
                // the key, so a camp that changes size without any count or setting changing keeps
                // its old radius here.
                int key = camps.Count * 7919 + bandits.Count * 104729 + puzzles.Count * 1299709
                          + Mathf.RoundToInt(Margin * 10) * 31 + Mathf.RoundToInt(BanditRadius * 10) * 17
                          + Mathf.RoundToInt(EntranceRadius * 10) + Mathf.RoundToInt(PuzzleRadius * 10) * 7;
                key = key + (questSites?.Count ?? 0) * 15485863 + Mathf.RoundToInt(QuestMargin * 10) * 13;
                if (_areas != null && key == _areasKey)
                {
                    return _areas;
                }

                List<Area> built = new List<Area>();
                if (Margin > 0f)
                {
                    foreach (Camp camp in camps)
                    {
                        built.Add(new Area
                        {
                            Id = "camp:" + camp.Id,
                            Name = camp.Name,
                            Center = camp.Position,
                            Radius = RadiusOf(camp),
                        });
                    }
                }

                if (BanditRadius > 0f)
                {
                    foreach (ValheimMMO.Humans.BanditCamps.Camp camp in bandits)
                    {
                        // A travelling gang isn't anchored anywhere: no camp to keep clear.
                        if (camp.Patrol)
                        {
                            continue;
                        }
                        built.Add(new Area
                        {
                            Id = "bandits:" + camp.Id,
                            Name = "the bandit camp",
                            Center = camp.Center,
                            Radius = BanditRadius,
                        });
                    }
                }

                if (PuzzleRadius > 0f)
                {
                    foreach (ValheimMMO.Puzzles.Placed run in puzzles)
                    {
                        built.Add(new Area
                        {
                            Id = "puzzle:" + run.Def.id,
                            Name = string.IsNullOrEmpty(run.Def.name) ? "the climbing course" : run.Def.name,
                            Center = run.Anchor,
                            Radius = run.Radius + PuzzleRadius,
                        });
                    }
                }

                if (questSites != null)
                {
                    foreach (ValheimMMO.Quests.QuestAreas.Area q in questSites)
                    {
                        built.Add(new Area
                        {
                            Id = "quest:" + q.QuestId + "#" + q.Objective,
                            Name = "a quest site",
                            Center = q.Center,
                            Radius = q.Radius + QuestMargin,
                        });
                    }
                }

                // Entrances are only looked up once at least one camp exists.
                if (EntranceRadius > 0f && camps.Count > 0)
                {
                    try
                    {
                        foreach (ValheimMMO.Dungeons.DungeonDef def in ValheimMMO.Dungeons.DungeonBuilt.All)
                        {
                            built.Add(new Area
                            {
                                Id = "dungeon:" + def.id,
                                Name = def.name,
                                Center = ValheimMMO.Dungeons.DungeonBuilt.EntranceOf(def),
                                Radius = EntranceRadius,
                            });
                        }

                        foreach (ValheimMMO.Raids.RaidDef def in ValheimMMO.Raids.RaidDefs.All)
                        {
                            built.Add(new Area
                            {
                                Id = "raid:" + def.id,
                                Name = def.name,
                                Center = ValheimMMO.Raids.RaidDefs.Entrance(def),
                                Radius = EntranceRadius,
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // Before the entrances are known: don't cache that answer,
                        // or the next call would get it too.
                        Plugin.Log.LogWarning("No-build areas: entrances not known yet (" + e.Message + ")");
                        key = -1;
                    }
                }

                _areas = built;
                _areasKey = key;
                return _areas;
            }
        }

        /// <summary>The protected set without quest sites, as one line, so a later start can tell whether it changed.</summary>
        static string Signature
        {
            get
            {
                // Quest sites are left out, so quest sites coming and going never turn a sweep
                // into a first look. Radii are rounded to whole metres and the entries are sorted,
                // so only real changes alter the line. Changing the "2|" prefix makes every stored
                // signature differ.
                return "2|" + string.Join(";", Areas
                    .Where(a => !IsQuestSite(a))
                    .Select(a => a.Id + "@" + Mathf.RoundToInt(a.Radius))
                    .OrderBy(x => x).ToArray());
            }
        }

        public static bool IsQuestSite(Area a)
        {
            return a != null && a.Id != null && a.Id.StartsWith("quest:", StringComparison.Ordinal);
        }

        /// <summary>The protected area a point is inside, or null.</summary>
        public static Area AreaAt(Vector3 at)
        {
            // A point up in the sky layer is nothing to an area down here.
            if (HeightLayers.Sky(at.y)) return null;

            foreach (Area area in Areas)
            {
                // The first match wins. Camps are listed before bandit camps, climbing courses,
                // quest sites and entrances, so that order decides which area is named and
                // measured in the refusal message.
                if (Utils.DistanceXZ(area.Center, at) < area.Radius) return area;
            }

            return null;
        }

        /// <summary>The built camp a point is inside, or null.</summary>
        public static Camp CampAt(Vector3 at)
        {
            // A margin of 0 means no camp ever matches.
            if (Margin <= 0f) return null;

            // Camps build at ground level: a piece up in the sky layer over one is somewhere else altogether.
            if (HeightLayers.Sky(at.y)) return null;

            foreach (Camp camp in Camps.All)
            {
                if (Utils.DistanceXZ(camp.Position, at) < RadiusOf(camp)) return camp;
            }

            return null;
        }

        /// <summary>Staff build anywhere.</summary>
        static bool Exempt(Player p)
        {
            // A null player is treated as exempt.
            return p == null || p.NoCostCheat() || ValheimMMO.Server.GmBypass.Local;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        static void Player_UpdatePlacementGhost(Player __instance)
        {
            // Only the local player's own ghost is checked, and only for non-exempt players.
            if (__instance != Player.m_localPlayer || Exempt(__instance)) return;

            GameObject ghost = Ghost.GetValue(__instance) as GameObject;
            if (ghost == null || ghost.Equals(null)) return;

            // Only once the game has called it good; invalid is invalid already.
            if ((Player.PlacementStatus)Status.GetValue(__instance) != Player.PlacementStatus.Valid) return;

            if (AreaAt(ghost.transform.position) == null && RoadUnder(ghost) == null) return;

            // Both the status and the ghost's look are changed, so the refusal shows and blocks
            // placement.
            Status.SetValue(__instance, Player.PlacementStatus.NoBuildZone);
            SetGhostValid.Invoke(__instance, new object[] { false });
        }

        /// <summary>
        /// Why the placement is refused: a protected area or a road corridor, with the remedy.
        /// null when neither owns the spot.
        /// </summary>
        internal static string PlacementRefusal(ValheimMMO.Building.PlacementRules.Query q)
        {
            Area area = AreaAt(q.At);

            if (area == null && q.Ghost != null)
            {
                Road road = RoadUnder(q.Ghost);

                if (road != null)
                {
                    // Half the road width plus 1 m. For example, a 6 m road gives 4 m.
                    return $"You can't build on the road: keep {road.Width * 0.5f + 1f:0.#} m from its middle.\n"
                           + "Build beside it, or lay your own road to it.";
                }
            }

            if (area == null) return null;

            // AreaAt only returns an area the point is strictly inside, so need is above 0. For
            // example, a radius of 70 at 62.3 m gives 7.7, rounded up to "move 8 m".
            float need = area.Radius - Utils.DistanceXZ(area.Center, q.At);

            return $"No building near {area.Name}: move {Mathf.CeilToInt(need)} m further out.\n"
                   + "What you built here before stays, but you can only take it down.";
        }

        /// <summary>The road corridor the piece would sit on, or null.</summary>
        public static Road RoadUnder(GameObject ghost)
        {
            // With no road graph yet, roads never block.
            if (ghost == null || RoadNet.Graph == null) return null;

            // Terrain edits ride the same ghost; boats and carts aren't part of the road.
            if (ghost.GetComponent<TerrainOp>() != null || ghost.GetComponent<Ship>() != null || ghost.GetComponent<Vagon>() != null)
                return null;

            // A guide stake straddles the middle on purpose.
            if (PlayerRoads.IsStake(ghost)) return null;

            Vector3 c = ghost.transform.position;
            // The box starts as a point at the ghost's pivot, so it always contains the pivot.
            // With no enabled solid collider the extents stay zero and all nine samples land on
            // the centre.
            Bounds bounds = new Bounds(c, Vector3.zero);

            foreach (Collider col in ghost.GetComponentsInChildren<Collider>())
            {
                if (col != null && !col.isTrigger && col.enabled) bounds.Encapsulate(col.bounds);
            }

            // The centre alone misses a long piece lying across the road: sampled across its own footprint.
            float halfX = Mathf.Min(bounds.extents.x, 12f);
            float halfZ = Mathf.Min(bounds.extents.z, 12f);
            for (int ix = -1; ix <= 1; ix++)
            for (int iz = -1; iz <= 1; iz++)
            {
                Road road = RoadNet.CorridorAt(new Vector3(bounds.center.x + ix * halfX, c.y, bounds.center.z + iz * halfZ), 0f);
                if (road != null) return road;
            }
            return null;
        }

        // ----- And cleaning up what's already there -----

        static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
        static readonly MethodInfo SetGhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        /// <summary>
        /// The first sweep happens no earlier than 60 s into the session.
        /// </summary>
        static float _nextScan = 60f;
        static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>
        /// Keyed by prefab hash. Unknown prefabs are cached as false too.
        /// </summary>
        static readonly Dictionary<int, bool> IsPiece = new Dictionary<int, bool>();

        /// <summary>Pieces spared from the sweep this session.</summary>
        static readonly HashSet<ZDOID> Spared = new HashSet<ZDOID>();

        /// <summary>Keeps a piece out of the sweep for this session.</summary>
        public static void Spare(ZDOID id)
        {
            if (id != ZDOID.None) Spared.Add(id);
        }

        /// <summary>How many strays the sweep has removed this session.</summary>
        public static int Removed { get; private set; }

        /// <summary>How many placed pieces the last sweep found standing in a protected area, kept or not.</summary>
        public static int LastSeen { get; private set; }

        /// <summary>Start a sweep now instead of waiting, and report what it did.</summary>
        public static object ScanNow()
        {
            // ServerTick then sets the next sweep 30 s from now.
            _nextScan = 0f;
            int removedBefore = Removed;
            ServerTick();

            return new
            {
                removed = Removed - removedBefore,
                protected_pieces = LastSeen,
                kept = _kept?.Count ?? -1,
                camps = Camps.All.Count,
                areas = Areas.Count,
            };
        }

        /// <summary>
        /// Sweeps the protected areas for pieces players built there, on the server, every half
        /// minute after the first minute. The first look at a new set of areas keeps everything
        /// already standing there; later looks remove what has been built since.
        /// </summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null
            )
            {
                return;
            }

            if (Time.time < _nextScan) return;
            _nextScan = Time.time + ScanEvery;

            // A world with no camps has nothing to sweep.
            if (Camps.All.Count == 0) return;

            List<Area> areas = Areas;
            // An incomplete set (entrances not known yet) waits for a later sweep.
            if (areas.Count == 0 || _areasKey == -1) return;

            // Returns true at most once per session: when no record file exists on the first call.
            bool first = LoadKept();

            // Null only when the file can't be read: nothing moves either way.
            if (_kept == null) return;

            // A changed protected set counts as a first look again.
            string signature = Signature;
            // A missing or unreadable signature file reads as "", which never matches, so that
            // sweep keeps everything standing instead of removing it.
            if (!first && LoadSignature() != signature) first = true;

            int cleaned = 0;
            int stopped = 0;
            int seen = 0;

            // Found first, removed after: removing inside FindSectorObjects'
            // own walk would be iterating a collection that's changing under it.
            List<ZDO> outside = new List<ZDO>();
            // Dedupes across areas within this sweep only.
            HashSet<ZDOID> scanned = new HashSet<ZDOID>();

            foreach (Area area in areas)
            {
                // Pieces near quest sites are kept; only placement there is refused.
                if (IsQuestSite(area)) continue;

                float radius = area.Radius;

                Found.Clear();
                ZDOMan.instance.FindSectorObjects(
                    ZoneSystem.GetZone(area.Center),
                    new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0, false), Found, null);

                foreach (ZDO zdo in Found)
                {
                    if (zdo == null || !zdo.IsValid())
                        continue;

                    // Anything the game itself put here has no creator at all.
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;

                    // Ships and carts are left alone.
                    if (!PieceZdo(zdo) || VehicleAccess.KindOf(zdo) != VehicleKind.None) continue;

                    Vector3 at = zdo.GetPosition();
                    if (HeightLayers.Sky(at.y)) continue;
                    if (Utils.DistanceXZ(area.Center, at) >= radius) continue;

                    // Overlapping areas find the same piece more than once. It is counted once,
                    // and only after it has passed the distance check for some area.
                    if (!scanned.Add(zdo.m_uid)) continue;
                    seen++;

                    // The record file stores ids in this string form.
                    string uid = zdo.m_uid.ToString();

                    // The flag is stored on the piece itself, so it survives restarts even if the
                    // record file is lost.
                    if (zdo.GetBool(KeptKey, false)) continue;

                    if (Spared.Contains(zdo.m_uid)) continue;

                    if (ValheimMMO.Automation.TestBridge.Enabled && zdo.GetBool(TestPieceKey, false)) continue;

                    // Staff builds are kept.
                    if (ValheimMMO.Server.GmBypass.CreatedByGm(zdo))
                    {
                        // Marked kept on the piece so later sweeps skip it without checking again.
                        zdo.Set(KeptKey, true);
                        continue;
                    }

                    // The first pass keeps everything already standing.
                    if (first)
                    {
                        // Only first-look keeps go into the record file. Staff builds above carry
                        // the flag on the piece alone.
                        zdo.Set(KeptKey, true);
                        _kept.Add(uid);
                        // On a first look, cleaned counts the pieces kept, not removed.
                        cleaned++;
                        continue;
                    }

                    outside.Add(zdo);
                }
            }
            Found.Clear();

            // A bad read (stale camp list, a radius that's grown to cover most of the
            // world) would do this to everyone at once: refuse the plan instead.
            if (outside.Count > MaxRemovedPerSweep)
            {
                Plugin.Log.LogError(
                    $"No-build areas: {outside.Count} pieces would be removed at once; "
                    + "that is a fault, not a modified game. Nothing was removed.");
            }
            else
            {
                foreach (ZDO zdo in outside)
                {
                    Vector3 at = zdo.GetPosition();
                    // Only used for the log. The match may be a quest site or a different
                    // overlapping area, or none at all ("?").
                    Area near = AreaAt(at);

                    Plugin.Log.LogWarning(
                        "No-build area of " + (near?.Name ?? "?") + ": removed "
                        + PrefabName(zdo) + $" at {at.x:0},{at.z:0} "
                        + $"({(near != null ? Utils.DistanceXZ(near.Center, at) : 0f):0} m) "
                        + "built by creator " + zdo.GetLong(ZDOVars.s_creator, 0L));

                    // The server's session takes ownership before destroying it, the same order as
                    // the test "remove" operation.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    stopped++;
                }
            }

            // Only a first look writes the record and the signature. No pieces are removed on that
            // pass, because every candidate was kept.
            if (first)
            {
                SaveKept();
                SaveSignature(signature);
                Plugin.Log.LogInfo($"No-build areas ({areas.Count}: camps, bandit camps, entrances): first look at these areas, " + cleaned + " pieces already standing there are kept ("
                    + KeptPath + ")");
            }

            Removed += stopped;
            LastSeen = seen;
        }

        /// <summary>Server-side test bridge: one operation by name, with its arguments as JSON.</summary>
        public static object TestOp(string op, JToken args)
        {
            switch (op)
            {
                case "forget_areas":
                    if (File.Exists(SignaturePath)) File.Delete(SignaturePath);
                    return new { ok = true };

                case "real":
                    // Each id is split on ':' into a long and a uint. A malformed id makes Parse
                    // throw.
                    foreach (string id in args["zdos"].ToObject<string[]>())
                    {
                        string[] parts = id.Split(':');
                        // Clearing the test flag makes the piece subject to the sweep again.
                        ZDOMan.instance.GetZDO(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])))?.Set(TestPieceKey, false);
                    }
                    return new { ok = true };

                case "list":
                {
                    Vector3 center = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    // The radius defaults to 20 m.
                    float r = ((float?)args["r"]).GetValueOrDefault(20f);
                    return PiecesInAreas()
                        .Where(z => Utils.DistanceXZ(z.GetPosition(), center) < r)
                        .Select(z => new
                        {
                            zdo = z.m_uid.ToString(),
                            prefab = PrefabName(z),
                            kept = z.GetBool(KeptKey, false),
                            test = z.GetBool(TestPieceKey, false),
                            key = NoBuildRestore.KeyOf(PrefabName(z), z.GetPosition(), z.GetLong(ZDOVars.s_creator, 0L)),
                            items = z.GetString(ZDOVars.s_items, ""),
                        })
                        .ToArray();
                }

                case "fake":
                {
                    List<string> made = new List<string>();
                    int prefab = "wood_pole2".GetStableHashCode();
                    for (int i = 0; i < (int)args["n"]; i++)
                    {
                        // The poles are spaced 0.7 m apart along x. The creator is nonzero, so the
                        // sweep treats them as player-built.
                        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3((float)args["x"] + i * 0.7f, 40f, (float)args["z"]), prefab);
                        zdo.Set(ZDOVars.s_creator, ((long?)args["creator"]).GetValueOrDefault(12345L));
                        made.Add(zdo.m_uid.ToString());
                    }
                    return made;
                }

                case "remove":
                    foreach (string id in args["zdos"].ToObject<string[]>())
                    {
                        string[] parts = id.Split(':');
                        ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
                        if (zdo != null)
                        {
                            zdo.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(zdo);
                        }
                    }
                    return new { ok = true };

                case "fill_chest":
                {
                    string[] parts = ((string)args["zdo"]).Split(':');
                    ZDO chest = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
                    // A 5 × 2 inventory holding a stack of 3 Wood, saved into the chest's item
                    // data.
                    Inventory inventory = new Inventory("restore test", null, 5, 2);
                    GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
                    ItemDrop.ItemData item = wood.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = wood;
                    item.m_stack = 3;
                    inventory.AddItem(item);
                    ZPackage package = new ZPackage();
                    inventory.Save(package);
                    chest.Set(ZDOVars.s_items, package.GetBase64());
                    return new { items = chest.GetString(ZDOVars.s_items, "") };
                }

                case "save":
                    ZNet.instance.Save(true, false, false);
                    return new { ok = true };

                default:
                    throw new ArgumentException("unknown op " + op);
            }
        }

        /// <summary>Every player-built piece standing in a protected area.</summary>
        public static List<ZDO> PiecesInAreas()
        {
            // Unlike the sweep, this includes quest sites, kept and spared pieces, and ships and
            // carts.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            List<ZDO> pieces = new List<ZDO>();

            foreach (Area area in Areas)
            {
                Found.Clear();
                ZDOMan.instance.FindSectorObjects(
                    ZoneSystem.GetZone(area.Center),
                    new SimulationDistance(Mathf.CeilToInt(area.Radius / 64f) + 1, 0, false), Found, null);

                foreach (ZDO zdo in Found)
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                    if (!PieceZdo(zdo)) continue;

                    // Same line the sweep draws: the sky layer is somewhere else.
                    if (HeightLayers.Sky(zdo.GetPosition().y)) continue;

                    // The same strict "<" as AreaAt, so a piece exactly on the edge is outside.
                    if (Utils.DistanceXZ(area.Center, zdo.GetPosition()) >= area.Radius) continue;
                    if (!seen.Add(zdo.m_uid)) continue;
                    pieces.Add(zdo);
                }
            }

            Found.Clear();
            return pieces;
        }

        /// <summary>Whether a ZDO is a building piece, remembered per prefab.</summary>
        static bool PieceZdo(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();

            bool answer;
            if (IsPiece.TryGetValue(prefab, out answer)) return answer;

            GameObject obj = ZNetScene.instance.GetPrefab(prefab);
            answer = obj != null && obj.GetComponent<Piece>() != null;
            IsPiece[prefab] = answer;
            return answer;
        }

        public static string PrefabName(ZDO zdo)
        {
            GameObject p = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Falls back to the prefab hash when the scene doesn't know the prefab.
            return p != null ? p.name : zdo.GetPrefab().ToString();
        }

        /// <summary>The record of pieces kept on a first look.</summary>
        static string KeptPath
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "nobuild_kept.json"); }
        }

        static bool LoadKept()
        {
            // Loads at most once per session. Later calls never report a first look.
            if (_kept != null) return false;
            // True only when there is no record yet: a first look.
            // Null on a file that exists but won't read: an empty set here would be indistinguishable
            // from a genuine first look, so nothing is removed until it's fixed.
            try
            {
                if (File.Exists(KeptPath))
                {
                    // A file holding JSON null reads as an empty record, not a first look.
                    _kept = new HashSet<string>(JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(KeptPath))
                                                ?? new List<string>());
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("No-build areas: could not read " + KeptPath + " (" + e.Message + "); nothing is removed until it's fixed");
                _kept = null;
                // The timer is pushed out of reach so ServerTick stops sweeping this session.
                // ScanNow resets it to 0, and since _kept stays null the next LoadKept reads the
                // file again.
                _nextScan = float.MaxValue;
                return false;
            }

            // Reached only when no file exists.
            _kept = new HashSet<string>();
            return true;
        }

        /// <summary>What the protected set looks like now, so a later start can tell whether it changed.</summary>
        static string SignaturePath
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "nobuild_areas.txt"); }
        }

        static string LoadSignature()
        {
            try { return File.Exists(SignaturePath) ? File.ReadAllText(SignaturePath).Trim() : ""; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("No-build areas: could not read " + SignaturePath + " (" + e.Message + ")");
                return "";
            }
        }

        static void SaveSignature(string signature)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SignaturePath));
            File.WriteAllText(SignaturePath, signature);
        }

        static void SaveKept()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeptPath));
            // Sorted so the file's contents don't depend on set order.
            AtomicFile.WriteAllText(KeptPath, JsonConvert.SerializeObject(_kept.OrderBy(x => x).ToList(), Formatting.Indented));
        }
    }
}
