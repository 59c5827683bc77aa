using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Pvp;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Building
{
    /// <summary>
    /// <para>Basements: <see cref="PrefabName"/> is the entrance piece a player
    /// places with the hammer. Its Use climbs down into a room kept in a height band far above
    /// the world (<see cref="BandFrom"/>..<see cref="BandTo"/>); alt + its Use fills the room in
    /// again. A cellar door placed on a basement's floor leads one level further down.</para>
    ///
    /// <para>A door needs an active ward around it (<see cref="RequireWard"/>); inside a basement
    /// ward checks are asked of the basement's own ward (<see cref="WardPoint"/>).</para>
    /// </summary>
    [HarmonyPatch]
    public static class Basements
    {
        /// <summary>The piece: hammer, misc category.</summary>
        public const string PrefabName = "MMO_Basement";

        /// <summary>Bottom of the height band that holds basement rooms.</summary>
        public const float BandFrom = 7900f;

        /// <summary>Top of the band.</summary>
        public const float BandTo = 8700f;

        /// <summary>Level 1's floor: a basement.</summary>
        public const float Floor1 = 8000f;

        /// <summary>Level 2's floor: a cellar below a basement.</summary>
        public const float Floor2 = 8300f;

        public const float Half = 10f;

        /// <summary>Height of one level, in metres.</summary>
        public const float Height = 6f;

        /// <summary>Deepest level: level 1 a basement, level 2 a cellar below it.</summary>
        public const int MaxDepth = 2;

        /// <summary>
        /// Reads as on while Enabled is still null, so any check made before Bind runs treats
        /// basements as switched on.
        /// </summary>
        public static bool On
        {
            get
            {
                return Enabled == null || Enabled.Value;
            }
        }

        /// <summary>Min XZ distance between two basements' doors.</summary>
        public const float Spacing = 24f;

        /// <summary>How close to its door a player may be.</summary>
        public const float DoorReach = 6f;

        /// <summary>Master switch: while off the piece is out of the hammer menu.</summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>How many basements one account may own (cellars below a basement count too).</summary>
        public static ConfigEntry<int> MaxPerAccount;

        /// <summary>A basement's door must stand inside an active ward; the ward's rules then decide who may go down.</summary>
        public static ConfigEntry<bool> RequireWard;

        /// <summary>True when a height lies in the basement band.</summary>
        public static bool IsBasement(float y)
        {
            // The band is half-open, so a height of exactly 8700 is not in it.
            return y >= BandFrom && y < BandTo;
        }

        /// <summary>True when a point lies in the basement band.</summary>
        public static bool IsBasement(Vector3 p)
        {
            return IsBasement(p.y);
        }

        /// <summary>The floor height of a level.</summary>
        public static float FloorY(int depth)
        {
            // Any depth above 1 gives Floor2; 1, 0 or a negative depth gives Floor1.
            return depth > 1 ? Floor2 : Floor1;
        }

        /// <summary>The level a height in the band belongs to: 1 below 8150, else 2.</summary>
        public static int DepthAt(float y)
        {
            // 8150 is midway between Floor1 (8000) and Floor2 (8300). A height below the band
            // still reads as 1, so check IsBasement first.
            return y < 8150f ? 1 : 2;
        }

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Basements", "Enabled", false, "Players may build basements and go down into them (DESIGN.md 112). Off by default until the entrance has its own look; while off the piece isn't in the hammer menu");
            MaxPerAccount = ServerConfig.Bind(config, "Basements", "MaxPerAccount", 3, "Basements each account may own (cellars below a basement count too)");
            RequireWard = ServerConfig.Bind(config, "Basements", "RequireWard", true, "A basement's door must stand inside an active ward (the ward's rules then decide who may go down: its Doors right)");
            // Before AddPiece runs, _piece is null and a change here does nothing. AddPiece then
            // reads On itself.
            Enabled.SettingChanged += delegate
            {
                if (_piece != null)
                {
                    _piece.m_enabled = On;
                }
            };

            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
        }

        /// <summary>The basement pass, run once per tick.</summary>
        public static void Tick()
        {
            // Server and client run first. Then the viewer list, reused across ticks, is cleared
            // and refilled before the shell loads and unloads rooms for it.
            BasementServer.Tick();
            BasementClient.Tick();
            // Whole rooms load and unload with who stands in them.
            Viewers.Clear();
            BasementServer.AddViewers(Viewers);
            BasementClient.AddViewers(Viewers);
            BasementShell.Tick(Viewers);
        }

        /// <summary>The piece, cloned off the first available floor prefab and dressed like the others.</summary>
        private static void AddPiece()
        {
            // Unsubscribing first means a second raise of the event can't clone or register the
            // piece again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
            try
            {
                string baseName = BaseChain.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
                if (baseName == null)
                {
                    Plugin.Log.LogWarning("Basements: no base prefab for the Basement piece");
                    return;
                }

                GameObject go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseName);
                if (go == null)
                {
                    return;
                }

                CustomPiece piece = new CustomPiece(go, new PieceConfig
                {
                    Name = "Basement",
                    Description = "A stairway down to a private room under your land. Use it to go down; only you, your party and those the ward lets through its doors may follow. Shift + use fills it in again (the room must be empty first).",
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = "piece_stonecutter",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Stone", Amount = 200, Recover = true },
                        new RequirementConfig { Item = "Wood", Amount = 100, Recover = true }
                    }
                });
                // Removal is also refused in the RPC_Remove prefix, so the hammer can't take the
                // entrance down either way.
                piece.Piece.m_canBeRemoved = false;
                piece.Piece.m_allowedInDungeons = true;
                piece.Piece.m_groundPiece = false;
                WearNTear wnt = go.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    wnt.m_noRoofWear = false;
                    wnt.m_noSupportWear = false;
                    wnt.m_health = 100000f;
                }

                // BasementHatch is the marker the damage and remove prefixes look for, so every
                // entrance must carry it.
                go.AddComponent<BasementHatch>();
                Dress(go, piece);
                // _piece is set before the piece is registered, so a later Enabled change reaches
                // it.
                _piece = piece.Piece;
                _piece.m_enabled = On;
                PieceManager.Instance.AddPiece(piece);
            }
            catch (Exception ex)
            {
                // On any failure only the message is logged, and the piece is never registered.
                Plugin.Log.LogError("Basements: the piece failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the piece its own model, placed on top of the cloned prefab's footprint, and its icon.
        /// Without a model the cloned look stays.
        /// </summary>
        private static void Dress(GameObject go, CustomPiece piece)
        {
            // The clone's footprint, read before the model is added.
            Bounds footprint = new Bounds();
            // The first mesh corner seeds the bounds. A default Bounds sits at the origin and
            // would pull the origin into the footprint.
            bool got = false;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }

                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick min or max for x, y and z. For example, i = 5
                    // picks max x, min y, max z.
                    Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    // Each corner is taken from the mesh's space into the piece root's local
                    // space, so child offsets and scales count.
                    Vector3 local = go.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (got)
                    {
                        footprint.Encapsulate(local);
                    }
                    else
                    {
                        footprint = new Bounds(local, Vector3.zero);
                        got = true;
                    }
                }
            }

            if (!ItemModels.Dress(go, "building", PrefabName))
            {
                return; // the cloned look stays
            }

            // The model stands centred on the footprint, on its top.
            Transform model = go.transform.Find("MMO_Model");
            if (model != null && got)
            {
                // The model's origin goes on the centre of the footprint's top face. With no mesh
                // found, got stays false and the model keeps the position Dress gave it.
                model.localPosition = new Vector3(footprint.center.x, footprint.max.y, footprint.center.z);
            }

            Plugin.Log.LogInfo(string.Format("Basements: the entrance model on a floor of {0} (top {1:0.00})", footprint.size, footprint.max.y));

            Sprite icon = Icons.Get("building/" + PrefabName);
            if (icon != null)
            {
                piece.Piece.m_icon = icon;
            }
        }

        /// <summary>What placing a basement costs: the prefab's <see cref="Piece"/> resources, the same list the hammer shows.</summary>
        public static Piece.Requirement[] Cost()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabHash) : null;
            // Returns an empty array, never null, when the scene, the prefab or its Piece is
            // missing.
            return prefab != null ? prefab.GetComponent<Piece>()?.m_resources ?? new Piece.Requirement[0] : new Piece.Requirement[0];
        }

        /// <summary>True on a server whose registry has been scanned; elsewhere doors are read from a scan of nearby sectors.</summary>
        internal static bool UseRegistry
        {
            get
            {
                // Clients, and a server before its registry is scanned, read doors from the sector
                // scan.
                return BasementServer.Scanned && ZNet.instance != null && ZNet.instance.IsServer();
            }
        }

        /// <summary>A door's object, or null for anything else.</summary>
        public static BasementDoor FromZdo(ZDO z)
        {
            // Creator reads 0 when the ZDO has no creator set.
            return z != null && z.GetPrefab() == PrefabHash
                ? new BasementDoor { Id = z.m_uid, Pos = z.GetPosition(), Rot = z.GetRotation(), Creator = z.GetLong(ZDOVars.s_creator, 0L) }
                : null;
        }

        /// <summary>Every basement door within <paramref name="radius"/> of <paramref name="p"/> in XZ: the registry where it is used, else a scan of the surrounding sectors (cached for a second per zone).</summary>
        public static List<BasementDoor> Near(Vector3 p, float radius)
        {
            List<BasementDoor> hits = new List<BasementDoor>();
            if (UseRegistry)
            {
                foreach (BasementDoor d in Registry.Values)
                {
                    if (Utils.DistanceXZ(d.Pos, p) <= radius)
                    {
                        hits.Add(d);
                    }
                }

                return hits;
            }

            if (ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                return hits;
            }

            Vector2s c = ZoneSystem.GetZone(p);
            // A rescan happens when the query's zone changes, when the cache is more than a second
            // old, or when Time.time has gone below the stored time. The cache is keyed only by
            // zone, so two points in the same zone share one scan.
            if (c.x != _scanZone.x || c.y != _scanZone.y || Time.time - _scanAt > 1f || Time.time < _scanAt)
            {
                _scanZone = c;
                _scanAt = Time.time;
                ScanCache.Clear();
                ScanBuffer.Clear();
                ZDOMan.instance.FindSectorObjects(c, new SimulationDistance(1, 0, false), ScanBuffer, null);
                // A ZDO listed more than once in the buffer is added to the cache once.
                HashSet<ZDOID> seen = new HashSet<ZDOID>();
                foreach (ZDO z in ScanBuffer)
                {
                    if (z != null && z.GetPrefab() == PrefabHash && seen.Add(z.m_uid))
                    {
                        ScanCache.Add(FromZdo(z));
                    }
                }
            }

            foreach (BasementDoor d in ScanCache)
            {
                if (Utils.DistanceXZ(d.Pos, p) <= radius)
                {
                    hits.Add(d);
                }
            }

            return hits;
        }

        /// <summary>Forget the cached sector scan at once.</summary>
        public static void ForgetScan()
        {
            // At -10, Time.time minus this is always more than a second, so the next Near rescans
            // whatever the zone.
            _scanAt = -10f;
        }

        /// <summary>The room below a door: a door on the surface opens a level-1 basement, a door on a basement's floor a level-2 cellar.</summary>
        public static BasementRoom RoomOf(BasementDoor d)
        {
            if (d == null)
            {
                return null;
            }

            if (!IsBasement(d.Pos))
            {
                // A surface door's room is centred straight under the door. The door itself is the
                // root that ward checks use.
                return new BasementRoom { Door = d, Depth = 1, Center = new Vector3(d.Pos.x, Floor1, d.Pos.z), RootPos = d.Pos };
            }

            // A cellar lies below the basement its door stands in and shares that basement's root.
            BasementRoom above = RoomAt(d.Pos, 1.5f);
            return above != null && above.Depth == 1 ? new BasementRoom { Door = d, Depth = 2, Center = new Vector3(above.Center.x, Floor2, above.Center.z), RootPos = above.RootPos } : null;
        }

        /// <summary>The room holding a point in the band, or null.</summary>
        public static BasementRoom RoomAt(Vector3 p, float margin = 1.5f)
        {
            if (!IsBasement(p))
            {
                return null;
            }

            int depth = DepthAt(p.y);
            // Only doors within 28 m of the point in XZ are tried, and only those whose Depth
            // matches the point's level.
            foreach (BasementDoor d in Near(p, 28f))
            {
                if (d.Depth == depth)
                {
                    BasementRoom room = RoomOf(d);
                    if (room != null && room.Contains(p, margin))
                    {
                        return room;
                    }
                }
            }

            return null;
        }

        /// <summary>The room under a door, by the door's id.</summary>
        public static BasementRoom RoomById(ZDOID id)
        {
            if (UseRegistry)
            {
                return Registry.TryGetValue(id, out BasementDoor d) ? RoomOf(d) : null;
            }

            return RoomOf(FromZdo(ZDOMan.instance?.GetZDO(id)));
        }

        /// <summary>The point ward checks are asked at: inside a basement its root door's position, elsewhere the point itself.</summary>
        public static Vector3 WardPoint(Vector3 p)
        {
            if (!IsBasement(p))
            {
                return p;
            }

            BasementRoom room = RoomAt(p);
            // With no room found, the point itself is used.
            return room != null ? room.RootPos : p;
        }

        /// <summary>True when an enabled ward holds the point (in a basement: its root, see <see cref="WardPoint"/>).</summary>
        public static bool Warded(Vector3 point)
        {
            point = WardPoint(point);
            foreach (PrivateArea area in Access.Wards())
            {
                ZDO z = area != null ? area.GetComponent<ZNetView>()?.GetZDO() : null;
                // A ward counts only while its ZDO's enabled flag is true. The point must lie
                // inside its area with no extra margin.
                if (z != null && z.GetBool(ZDOVars.s_enabled, false) && Access.AreaHolds(area, point, 0f))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Where a climber comes out: 2.2 m in front of the door, on the basement's floor
        /// for a cellar, on the ground (or the door's height, whichever is higher) otherwise.
        /// </summary>
        public static Vector3 ExitPoint(BasementRoom r)
        {
            BasementDoor door = r.Door;
            Vector3 facing = door.Rot * Vector3.forward;
            facing.y = 0f;
            // The facing is flattened onto XZ. If the door points almost straight up or down
            // (length under 0.1), world forward is used instead.
            facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
            // A door at (0, y, 0) facing +x gives (2.2, y, 0).
            Vector3 point = door.Pos + (facing * 2.2f);
            if (r.Depth == 2)
            {
                BasementRoom room = RoomAt(door.Pos);
                if (room != null)
                {
                    // A cellar's exit is kept inside the basement holding its door and set 0.3 m
                    // above that basement's floor, at 8000.3.
                    point = room.Clamp(point);
                }

                point.y = Floor1 + 0.3f;
                return point;
            }

            // The generated height is the fallback, and the loaded ground height replaces it when
            // available.
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point.x, point.z) : point.y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float g))
            {
                ground = g;
            }

            // The higher of ground and door is used, so a door on a raised floor lets the climber
            // out on that floor. For example, ground 30 and door 32 gives 32.4.
            point.y = Mathf.Max(ground, door.Pos.y) + 0.4f;
            return point;
        }

        /// <summary>The ground (or the top of the sea) under a point, +0.5 up.</summary>
        public static Vector3 GroundBelow(Vector3 p)
        {
            // With no world generator, 50 is used. The ground is probed at y 0 under the point.
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 50f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(p.x, 0f, p.z), out float g))
            {
                ground = g;
            }

            if (ZoneSystem.instance != null)
            {
                // The result is never below the water level. For example, ground -5 and water 30
                // gives 30.5.
                ground = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
            }

            return new Vector3(p.x, ground + 0.5f, p.z);
        }

        /// <summary>Why a piece may not be built in a basement, or null: no wards, portals, terrain tools, ships or carts.</summary>
        public static string ForbiddenInside(GameObject piece)
        {
            // A null piece is never refused.
            if (piece == null)
            {
                return null;
            }

            string prefab = Utils.GetPrefabName(piece);
            if (Access.WardPrefabs.Contains(prefab) || Access.PortalPrefabs.Contains(prefab) || piece.GetComponent<TeleportWorld>() != null || piece.GetComponent<PrivateArea>() != null)
            {
                return "No wards or portals in a basement.";
            }

            if (piece.GetComponent<TerrainOp>() != null || piece.GetComponent<TerrainModifier>() != null)
            {
                return "There is no ground to work in a basement.";
            }

            if (piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null)
            {
                return "No ships or carts in a basement.";
            }

            return null;
        }

        /// <summary>Why a piece may not go where it is placed in the band, or null: it must be inside a room's walls, not forbidden, and a cellar door must stand on a basement's floor with no cellar yet.</summary>
        public static string InsideRefusal(GameObject piece, Vector3 at, bool isDoor)
        {
            if (!IsBasement(at))
            {
                return null;
            }

            // The 6 m margin still finds the room for a point a little outside it. Such a point
            // gets the walls message rather than "only inside a room".
            BasementRoom room = RoomAt(at, 6f);
            if (room == null)
            {
                return "You can only build inside a basement's room.";
            }

            if (!room.InsideWalls(at, 0.1f))
            {
                return "That is outside the basement's walls.";
            }

            string forbidden = ForbiddenInside(piece);
            if (forbidden != null)
            {
                return forbidden;
            }

            if (isDoor)
            {
                if (room.Depth >= 2)
                {
                    return "A cellar can't have another cellar below it.";
                }

                // With Floor1 at 8000, the door must stand between 7999.4 and 8000.6.
                if (Mathf.Abs(at.y - room.Center.y) > 0.6f)
                {
                    return "Put the cellar door on the basement's floor.";
                }

                // A cellar door within 28 m of the room's centre and inside this room means the
                // basement already has its cellar.
                if (Near(room.Center, 28f).Any(d => d.Depth == 2 && room.Contains(d.Pos, 1.5f)))
                {
                    return "This basement already has a cellar.";
                }
            }

            return null;
        }

        /// <summary>The points checked around a door: the door itself and four corners 11 m out in XZ.</summary>
        public static IEnumerable<Vector3> Footprint(Vector3 door)
        {
            yield return door;
            float h = 11f;
            yield return door + new Vector3(h, 0f, h);
            yield return door + new Vector3(-h, 0f, h);
            yield return door + new Vector3(h, 0f, -h);
            yield return door + new Vector3(-h, 0f, -h);
        }

        /// <summary>Whether an entrance piece may stand where it is placed: switched on, not in a dungeon/raid/arena, camp, PvP area, no-build location or under a vault, not under water, inside an active ward when required, and no other basement within <see cref="Spacing"/>.</summary>
        /// <remarks><paramref name="worldPlace"/>, when given, adds its own refusal.</remarks>
        public static string GroundRefusal(Vector3 at, Func<Vector3, string> worldPlace = null)
        {
            if (!On)
            {
                return "Basements are switched off on this realm.";
            }

            if (HeightLayers.Sky(at.y))
            {
                return "No basements in dungeons, raids or arenas.";
            }

            // Each of the five footprint points is checked. A camp, PvP area, no-build place or
            // vault edge within about 11 m of the door refuses the whole basement.
            foreach (Vector3 cell in Footprint(at))
            {
                CampNoBuild.Area camp = CampNoBuild.AreaAt(cell);
                if (camp != null)
                {
                    return "No basements near " + camp.Name + ".";
                }

                if (PvpZones.ForcedAt(cell))
                {
                    return "No basements in a PvP area.";
                }

                if (Location.IsInsideNoBuildLocation(cell))
                {
                    return "No basements here: this place belongs to the world.";
                }

                if (Raids.RaidDefs.FindXZ(cell, out _, out _) || Battlegrounds.BgDefs.FindXZ(cell, out _, out _, 20f) || UnderBuiltDungeon(cell))
                {
                    return "No basements here: a vault stands high above this spot. Move a little.";
                }
            }

            // A door up to 0.3 m below the water level is still allowed.
            if (ZoneSystem.instance != null && at.y < ZoneSystem.instance.m_waterLevel - 0.3f)
            {
                return "Not under water.";
            }

            // The caller's own refusal is asked only after the world checks pass, and before the
            // ward and spacing checks.
            string claimed = worldPlace != null ? worldPlace(at) : null;
            if (claimed != null)
            {
                return claimed;
            }

            if (RequireWard != null && RequireWard.Value && !Warded(at))
            {
                return "Build the basement inside an active ward: the ward decides who may go down.";
            }

            // Only Depth 1 doors count, so cellar doors never block. Near keeps doors up to and
            // including 24 m, but the strict < lets a door exactly 24 m away pass.
            BasementDoor near = Near(at, Spacing).FirstOrDefault(d => d.Depth == 1 && Utils.DistanceXZ(d.Pos, at) < Spacing);
            return near != null
                ? string.Format("Too close to another basement: they need {0:0} m between them.", Spacing)
                : null;
        }

        /// <summary>
        /// True when a built dungeon's room (4 m margin) covers <paramref name="p"/> in XZ on any of its copies.
        /// Any failure reads as "not dungeon".
        /// </summary>
        private static bool UnderBuiltDungeon(Vector3 p)
        {
            try
            {
                foreach (Dungeons.DungeonDef d in Dungeons.DungeonBuilt.All)
                {
                    for (int copy = 0; copy < d.layout.copies; copy++)
                    {
                        // Each copy of a dungeon layout is tested by mapping the point into that
                        // copy's local XZ.
                        Vector2 local = Raids.RaidDefs.ToLocal(d.layout, copy, p);
                        if (d.layout.rooms.Any(r => r.Contains(local.x, local.y, 4f)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>The reason a player may not place the ghost's piece where it is, or null if they may.</summary>
        public static string GhostRefusal(Player p, GameObject ghost)
        {
            // A player with the no-cost cheat on skips every basement rule.
            if (ghost == null || p == null || p.NoCostCheat())
            {
                return null;
            }

            Vector3 at = ghost.transform.position;
            bool isEntrance = Utils.GetPrefabName(ghost) == PrefabName;
            if (IsBasement(at))
            {
                // In the band, an entrance is a cellar door. While switched off it is refused
                // outright; anything else goes through the room rules with isDoor false.
                return !On && isEntrance ? "Basements are switched off on this realm." : InsideRefusal(ghost, at, isEntrance);
            }

            // On the surface only the entrance piece is checked. Other pieces get no refusal from
            // here.
            return isEntrance ? GroundRefusal(at) : null;
        }

        /// <summary>Marks a valid placement ghost invalid when <see cref="GhostRefusal"/> refuses it.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void Player_UpdatePlacementGhost(Player __instance)
        {
            // Only the local player's ghost is touched, and only while the game's own checks call
            // it Valid. This postfix can turn a valid ghost invalid but never an invalid one
            // valid.
            if (__instance != Player.m_localPlayer || !(GhostField.GetValue(__instance) is GameObject ghost) || ghost == null || (Player.PlacementStatus)StatusField.GetValue(__instance) != Player.PlacementStatus.Valid)
            {
                return;
            }

            if (GhostRefusal(__instance, ghost) != null)
            {
                // The status field and the ghost's look are both set, so the refusal blocks
                // placing and also shows on the ghost.
                StatusField.SetValue(__instance, Player.PlacementStatus.Invalid);
                SetGhostValid.Invoke(__instance, new object[] { false });
            }
        }

        /// <summary>The placement rules' refusal is <see cref="GhostRefusal"/>'s own.</summary>
        internal static string PlacementRefusal(PlacementRules.Query q)
        {
            return GhostRefusal(q.Player, q.Ghost);
        }

        /// <summary>A local player in a basement always counts as indoors.</summary>
        [HarmonyPatch(typeof(EnvMan), "CheckInteriorBuildingOverride")]
        [HarmonyPostfix]
        private static void EnvMan_CheckInteriorBuildingOverride(ref bool __result)
        {
            if (!__result && Player.m_localPlayer != null && IsBasement(Player.m_localPlayer.transform.position))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Ward access is asked at <see cref="WardPoint"/>, so a point in a basement is asked of the basement's own ward.
        /// A point that still lies in a sky layer outside the basement band is always allowed.
        /// </summary>
        [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
        [HarmonyPrefix]
        private static bool PrivateArea_CheckAccess(ref Vector3 point, ref bool __result)
        {
            // The point is rewritten by ref before the original runs, so the game's own ward check
            // is made at the basement's root door.
            point = WardPoint(point);
            // Outside the band, a sky-layer point skips the original and is always allowed. A
            // point that ends up in the band, or on the ground, goes through the normal check.
            if (!HeightLayers.Sky(point.y) || IsBasement(point))
            {
                return true;
            }

            __result = true;
            return false;
        }

        /// <summary>Pieces in the band only wear where the basement's shell has been built.</summary>
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        [HarmonyPrefix]
        private static bool WearNTear_UpdateWear(WearNTear __instance)
        {
            Vector3 at = __instance.transform.position;
            if (!IsBasement(at))
            {
                return true;
            }

            // Returning false skips the game's wear update. A piece in the band whose shell is not
            // built keeps its state until the shell is there.
            return BasementShell.BuiltAt(at);
        }

        /// <summary>The entrance takes no damage.</summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool WearNTear_RPC_Damage(WearNTear __instance)
        {
            return __instance.GetComponent<BasementHatch>() == null;
        }

        /// <summary>The entrance can't be removed.</summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool WearNTear_RPC_Remove(WearNTear __instance)
        {
            return __instance.GetComponent<BasementHatch>() == null;
        }

        /// <summary>The piece's prefab hash.</summary>
        public static readonly int PrefabHash = PrefabName.GetStableHashCode();

        /// <summary>The prefabs the piece may be cloned from, first found wins.</summary>
        private static readonly string[] BaseChain = { "stone_floor_2x2", "wood_floor" };

        /// <summary>The basement pass's reusable list of viewer positions.</summary>
        private static readonly List<Vector3> Viewers = new List<Vector3>();

        /// <summary>Server: every registered door, by id.</summary>
        internal static readonly Dictionary<ZDOID, BasementDoor> Registry = new Dictionary<ZDOID, BasementDoor>();

        /// <summary>The doors found by the last sector scan.</summary>
        private static readonly List<BasementDoor> ScanCache = new List<BasementDoor>();

        /// <summary>The scan's reusable buffer.</summary>
        private static readonly List<ZDO> ScanBuffer = new List<ZDO>();

        /// <summary>When the cached scan was taken.</summary>
        private static float _scanAt = -10f;

        /// <summary>Player's placement ghost.</summary>
        private static readonly System.Reflection.FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

        /// <summary>Player's placement status.</summary>
        private static readonly System.Reflection.FieldInfo StatusField = AccessTools.Field(typeof(Player), "m_placementStatus");

        /// <summary>Player's ghost validity setter.</summary>
        private static readonly System.Reflection.MethodInfo SetGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        /// <summary>The piece in the hammer menu: toggled with <see cref="Enabled"/>.</summary>
        private static Piece _piece;

        /// <summary>The zone the cached scan was taken around.</summary>
        private static Vector2s _scanZone;
    }

    /// <summary>
    /// The entrance's own interaction: use it to climb down to the room below;
    /// alt + use to fill the room in again.
    /// </summary>
    public class BasementHatch : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _view;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        /// <summary>The basement's own id: its door's ZDO.</summary>
        public ZDOID Id => _view != null && _view.IsValid() ? _view.GetZDO().m_uid : ZDOID.None;

        public string GetHoverName()
        {
            return "Basement";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            string hint = (Basements.IsBasement(transform.position)
                ? "Cellar"
                : "Basement") + "\n[<color=yellow><b>$KEY_Use</b></color>] Go down\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Fill in (it must be empty)";
            return Localization.instance == null ? hint : Localization.instance.Localize(hint);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding use does nothing, and only the local player may use the hatch. An invalid
            // net view gives ZDOID.None, and the use is then refused.
            if (hold || !(user is Player p) || p != Player.m_localPlayer || Id.IsNone())
            {
                return false;
            }

            if (alt)
            {
                BasementClient.FillIn(Id);
            }
            else
            {
                BasementClient.GoDown(Id);
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    /// <summary>
    /// Stairs inside a room: use them to climb back up.
    /// </summary>
    public class BasementStairs : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName()
        {
            return "Stairs";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            string hint = "Stairs\n[<color=yellow><b>$KEY_Use</b></color>] Climb up";
            return Localization.instance == null ? hint : Localization.instance.Localize(hint);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding use does nothing, and only the local player may climb up.
            if (hold || !(user is Player p) || p != Player.m_localPlayer)
            {
                return false;
            }

            BasementClient.GoUp();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
