/*
 * Answers test commands about dungeon entrances by building anonymous result objects, and passes
 * any other command on to TryHandleDungeonSystems. On a dedicated server the listing reports only
 * server-side hosts. On a client it reports each known entrance's placement, door, lamp and
 * discovery state, along with the resolved piece shapes. The goto command uses EntranceArg to
 * choose an entrance and teleports the local player in front of its door. The rebuild and discover
 * commands just delegate to DungeonEntrances.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using BepInEx; using HarmonyLib; using Jotunn; using Jotunn.Utils; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using UnityEngine; using Object = UnityEngine.Object;
using ValheimMMO.Dungeons; using ValheimMMO.World.Builds;
namespace ValheimMMO.Automation {
    public static partial class TestCommands {
        /// <summary>
        /// Returns true when cmd was handled here; otherwise it returns whatever the next handler
        /// in the chain returns.
        /// </summary>
        private static bool TryHandleDungeonEntrances(string cmd, JObject args, out object result) {
            result = null;
            switch (cmd) {
                case "dungeon_entrances":
                    // A dedicated server has no local player, so it lists only DungeonServer hosts
                    // whose Built is still null.
                    if (ZNet.instance != null && ZNet.instance.IsDedicated()) {
                        result = new {
                            servered = true,
                            hosts = DungeonServer.Hosts.Where(h => h.Built == null).Select(h => new { id = h.Def.id, name = h.Def.name, fromBuiltIn = h.Index, key = h.Key, location = h.LocationName, pos = V(h.Position) }).ToArray()
                        };
                        return true;
                    }
                    // me can be null, and then distFromMe is reported as -1.
                    Player me = Player.m_localPlayer;
                    HashSet<string> found = DungeonEntrances.Found(me);
                    result = new {
                        asked = DungeonEntrances.Asked, received = DungeonEntrances.ListsReceived,
                        equipment = new { frame = PieceShape.Resolve("stone_pillar|stone_wall_1x1|Piece_grausten_pillar_4m|blackmarble_column_2"), elbowGlow = PieceShape.Resolve("piece_brazierfloor01|piece_groundtorch|piece_groundtorch_wood"), conceal = PieceShape.Resolve("piece_groundtorch|piece_groundtorch_wood"), wall = PieceShape.Resolve("stone_wall_2x1|stone_wall_1x1|stone_wall_4x2") },
                        entrances = DungeonEntrances.All.Values.OrderBy(e => e.Def.minLevel).ThenBy(e => e.Index).Select(e => new { id = e.Def.id, name = e.Def.name, level = e.Def.minLevel + "-" + e.Def.maxLevel,
                            copy = e.Built ? -1 : e.Index, copies = e.Copies, key = e.Key, built = e.Built, pos = V(e.Position), distFromMe = me != null ? (float)System.Math.Round(Utils.DistanceXZ(me.transform.position, e.Position)) : -1f,
                            doorFound = e.DoorFound, door = e.DoorFound ? V(e.DoorPos) : null,
                            doorHeading = e.DoorFound ? (float)System.Math.Round(Mathf.Atan2(e.Forward.x, e.Forward.z) * Mathf.Rad2Deg) : 0f,
                            doorFacing = e.DoorFound && !e.Built ? (float)System.Math.Round(Vector3.Dot(e.Forward, Flat(e.DoorPos - e.Position).normalized), 2) : 0f,
                            placed = e.Placed && e.Root != null, pieces = e.Pieces, missing = e.Missing,
                            stele = e.Stele != null, lamps = e.Lights.Count(l => l != null), litLamps = e.Lights.Count(l => l != null && l.enabled),
                            label = e.LabelShown, discovered = found.Contains(e.Key), nearPin = e.Pin != null, status = e.Status }).ToArray()
                    };
                    return true;
                case "dungeon_entrance_goto": {
                    DungeonEntrances.Entrance e = EntranceArg(args);
                    // By default the player stands 14 units out from the anchor with no sideways
                    // offset.
                    float dist = (float?)args["dist"] ?? 14f, side = (float?)args["side"] ?? 0f;
                    Vector3 anchor = e.DoorFound ? e.DoorPos : e.Position;
                    // Without a found door, the player stands north (world +z) of the entrance
                    // position.
                    Vector3 outward = e.DoorFound ? e.Forward : Vector3.forward;
                    // Cross(up, outward) is the right-hand perpendicular: with the door at the
                    // origin, outward (0,0,1), dist 14 and side 2, pos becomes (2,0,14).
                    Vector3 pos = anchor + outward * dist + Vector3.Cross(Vector3.up, outward) * side;
                    // like waypoint_goto: stand on loaded ground, and wait a beat for one that isn't.
                    bool loaded = ZoneSystem.instance.IsZoneLoaded(pos);
                    // Loaded ground puts the player 0.5 above whichever is higher, the ground or
                    // the door; otherwise the generated terrain height plus 1.5 is used as an
                    // interim spot.
                    if (loaded && ZoneSystem.instance.GetGroundHeight(pos, out float gh)) pos.y = Mathf.Max(gh, anchor.y) + 0.5f;
                    else if (WorldGenerator.instance != null) pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z) + 1.5f;
                    // LookRotation(-outward) turns the player back toward the door.
                    Me.TeleportTo(pos, Quaternion.LookRotation(-outward), !loaded);
                    result = new { id = e.Def.id, key = e.Key, landedAt = V(pos), interim = !loaded,
                        facing = e.DoorFound, note = e.DoorFound ? "facing the door" : "the door isn't loaded here yet: call again in a few seconds to stand in front of it" };
                    return true;
                }
                case "dungeon_entrance_rebuild": {
                    result = new { rebuilt = DungeonEntrances.Rebuild() };
                    return true;
                }
                case "dungeon_entrance_discover":
                    // Passing clear=true sends false to SetAllFound; if clear is omitted, it sends
                    // true.
                    result = new { found = DungeonEntrances.SetAllFound(Me, !((bool?)args["clear"] ?? false)) };
                    return true;
                default: return TryHandleDungeonSystems(cmd, args, out result);
            }
        }
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
        /// <summary>
        /// Filters the known entrances by id, ignoring case, or keeps all of them when id is
        /// absent, and orders them by minLevel then Index. Throws ArgumentException when nothing
        /// matches. A built entrance earlier in that order wins over the requested copy index, and
        /// list[0] is the fallback when neither is found.
        /// </summary>
        private static DungeonEntrances.Entrance EntranceArg(JObject args) {
            string id = (string)args["id"];
            int copy = (int?)(args)["copy"] ?? 0;
            List<DungeonEntrances.Entrance> list = DungeonEntrances.All.Values.Where(e => id == null || string.Equals(e.Def.id, id, StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.Def.minLevel).ThenBy(e => e.Index).ToList();
            if (list.Count == 0) throw new ArgumentException(id == null ? "no dungeon entrances known here yet" : "no entrance of " + id + " known here (yet)");
            return list.FirstOrDefault(e => e.Built || e.Index == copy) ?? list[0];
        }
    }
}
