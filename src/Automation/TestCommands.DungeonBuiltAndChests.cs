/*
 * Answers test-automation commands for built dungeons and their chests. Each of the two
 * dispatchers switches on the command name, reads optional fields from the JObject args, and hands
 * back an anonymous object as the result. Bad input throws ArgumentException or
 * InvalidOperationException. BuiltArg resolves which dungeon a command targets, and BuiltValidate
 * merges BuiltPieceProblems with its own creature-prefab checks. Commands not handled by the
 * built-dungeon switch go on to TryHandleDungeonEntrances. The chest switch returns false for any
 * command it does not know.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Raids;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation {
    public static partial class TestCommands {
        // ── Built dungeons ──────

        static bool TryHandleDungeonBuilt(string cmd, JObject args, out object result) {
            result = null;
            {
                switch (cmd) {
                  case "dungeon_built_validate": result = BuiltValidate(); return true;
                  case "champion_candidates":    result = DungeonDirector.Inspect(); return true;
                  case "champion_reset":
                    // Removing the stored champion key reports ok even when the key was not
                    // present, because Remove's boolean result is ignored.
                    Me.m_customData.Remove("ValheimMMO.ChampionDungeons");
                    result = new { ok = true };
                    return true;
                  case "dungeon_built_state":    result = BuiltState(); return true;

                  case "dungeon_built_enter":
                  {
                    DungeonDef d = BuiltArg(args);
                    // Clearing LastReply first means the lastReply that dungeon_built_state
                    // reports later belongs to this request and not an earlier one.
                    DungeonClient.LastReply = "";
                    // This only issues the request, so ok here does not mean the player actually
                    // entered; check entered or lastReply in dungeon_built_state.
                    DungeonBuiltClient.Request(d);
                    result = new { ok = true, id = d.id };
                    return true;
                  }

                  case "dungeon_built_leave":
                    // ok is whatever Leave returns, so false means the leave was not carried out.
                    result = new { ok = DungeonBuiltClient.Leave(Me, "You leave the dungeon.") };
                    return true;

                  // Teleport to the entrance, outside, or a room of a rebuilt copy.
                  //   { id, where: "entrance" | "outside" | "<room id>", copy, dx, dz }
                  case "dungeon_built_goto":
                  {
                    var L = BuiltArg(args).layout;
                    // Missing arguments default to where = "outside", copy 0 and dx/dz 0.
                    string where = (string)args["where"] ?? "outside";
                    int copy = (int?)args["copy"] ?? 0;
                    Vector3 at;
                    // The entrance point is lifted half a unit so the player does not land inside
                    // the entrance surface.
                    if (where == "entrance") at = (RaidDefs.Entrance(L) + Vector3.up * 0.5f);
                    else if (where == "outside") at = RaidClient.OutsidePoint(L);
                    else
                    {
                        // Any other where value is taken as a room id, and an unknown id throws
                        // before any teleport happens.
                        var room = L.Room(where) ?? throw new ArgumentException("no such room");
                        // Room coordinates plus the dx/dz offsets are mapped into the chosen copy
                        // at height 1.5. EnsureBuilt then makes sure that copy's geometry exists
                        // before the player arrives.
                        at = RaidDefs.ToWorld(L, copy, room.x + ((float?)args["dx"] ?? 0), room.z + ((float?)args["dz"] ?? 0), 1.5f);
                        RaidGeometry.EnsureBuilt(L, copy);
                    }
                    var p = Me;
                    DungeonClient.LastReply = "";
                    // A target in an unloaded zone is treated as outdoors. Its y is snapped to
                    // terrain height + 1.5 unless it is at or above 3000 or no world generator
                    // exists. The same flag is passed to TeleportTo and reported as instant.
                    bool indoors = ZoneSystem.instance.IsZoneLoaded(at);
                    if (!indoors && at.y < 3000f && WorldGenerator.instance != null) at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + 1.5f;
                    p.TeleportTo(at, Quaternion.Euler(0, RaidDefs.Yaw(L), 0), !indoors);
                    result = new { pos = V(at), instant = !indoors };
                    return true;
                  }

                  case "dungeon_built_creatures":
                  {
                    var bd = BuiltArg(args);
                    int copy = (int?)args["copy"] ?? 0;
                    // copy indexes into the hosts returned for this dungeon. An index past the end
                    // yields null, which becomes an ArgumentException.
                    var host = DungeonServer.HostsOf(bd).ElementAtOrDefault(copy) ?? throw new ArgumentException("no such copy");
                    // Only interior ZDOs whose run value is positive are listed. boss is true when
                    // the boss string is non-empty.
                    result = DungeonServer.InteriorZdos(host).Where(z => z.GetInt("ValheimMMO.D5.Run", 0) > 0)
                        .Select(z => new {
                            role    = DungeonSystemsServer.RoleOf(z),
                            prefab  = Territory.CampNoBuild.PrefabName(z),
                            team    = z.GetInt("ValheimMMO.Team", 0),
                            room    = DungeonSystemsServer.RoomAt(bd.layout, z, copy),
                            pos     = V(z.GetPosition()),
                            boss    = z.GetString("ValheimMMO.D5.Boss", "").Length > 0,
                            quest   = DungeonSystemsServer.IsPrisoner(z)
                        }).ToArray();
                    return true;
                  }

                  case "entrance_approach":
                  {
                    var id = (string)args["id"];
                    // Every layout with a matching id is returned, one Approach entry each, so one
                    // id can give several results.
                    var layouts = RaidGeometry.AllLayouts.Where(L => L.id == id).ToList();
                    if (layouts.Count == 0) throw new ArgumentException("no such dungeon or raid");
                    result = layouts.Select(EntranceClearing.Approach).ToArray();
                    return true;
                  }

                  case "dungeon_built_rebuild":
                  {
                    // Layouts are reloaded from dungeons.json beside the mod assembly, or from a
                    // relative path when the directory is null. Geometry is rebuilt afterwards so
                    // it reflects the new data.
                    int n = DungeonBuilt.ReloadLayouts(Path.Combine(Path.GetDirectoryName(typeof(DungeonData).Assembly.Location) ?? "", "dungeons.json"));
                    result = new { layouts = n, rebuilt = RaidGeometry.Rebuild(), problems = DungeonData.Problems() };
                    return true;
                  }
                  case "logmask":
                  {
                    var line = (string)args["line"];
                    var frame = (string)args["decode"];
                    // If a table field is present, only the "key = value" lines are returned.
                    // Otherwise line and decode are each processed only when supplied, and null is
                    // reported for a missing one.
                    result = args["table"] != null
                        ? (object)LogMask.Table().Select(kv => kv.Key + " = " + kv.Value).ToArray()
                        : new { on = LogMask.Active, masked = line == null ? null : LogMask.Apply(line), plain = frame == null ? null : LogMask.Decode(frame) };
                    return true;
                  }
                  default: return TryHandleDungeonEntrances(cmd, args, out result);
                }
            }
        }

        // Args may name a dungeon; otherwise the first built one.
        static DungeonDef BuiltArg(JObject args) {
            // An explicit id is looked up; without one, the first built dungeon is used. A
            // missing, unbuilt or layout-less dungeon all give the same exception.
            var d = (args["id"] != null ? DungeonData.Get((string)args["id"])
                                        : DungeonBuilt.All.FirstOrDefault())
                ?? throw new ArgumentException("no such built dungeon");
            if (!DungeonBuilt.IsBuilt(d) || d.layout == null) throw new ArgumentException("no such built dungeon");
            return d;
        }

        // Pieces and environments in the built layouts that do not resolve; pieces that
        // resolve to a fallback are listed separately.
        static List<string> BuiltPieceProblems(List<string> fallbacks = null) {
            var probs = new List<string>();
            // Without a scene no prefab can be resolved, so an empty list is returned rather than
            // reporting every piece.
            if (ZNetScene.instance == null) return probs;
            foreach (var d in DungeonData.Db.dungeons.Where(x => DungeonBuilt.IsBuilt(x) && x.layout != null)) {
                var L = d.layout;
                // A chain holds '|'-separated alternatives, the first being the preferred piece. A
                // blank alternative marks the chain as allowed to resolve to nothing. So "a|"
                // failing to resolve is not a problem but is listed as "id: a| -> (none)". "a|b"
                // resolving to b is listed as a fallback.
                foreach (var name in L.PrefabChains().Where(p => !string.IsNullOrEmpty(p)).Distinct()) {
                    string resolved = PieceShape.Resolve(name);
                    string first = name.Split('|')[0].Trim();
                    bool fill = name.Split('|').Any(p => p.Trim().Length == 0);
                    if (resolved == null && !fill) probs.Add($"{d.id}: piece '{name}' not found");
                    else if (resolved != first) fallbacks?.Add($"{d.id}: {name} -> {resolved ?? "(none)"}");
                }
                // Environments are checked only when the environment manager exists. A
                // '|'-separated list passes if any one name is known.
                if (EnvMan.instance != null)
                    foreach (var e in new[] { L.environment }.Concat(L.rooms.Select(r => r.environment)).Where(e => !string.IsNullOrEmpty(e)).Distinct())
                        if (!e.Split('|').Any(n => RaidClient.HasEnvironment(n.Trim())))
                            probs.Add($"{d.id}: environment '{e}' not found");
            }
            return probs;
        }

        static object BuiltValidate() {
            // ok is true only when pieces, data and creatures report no problems; fallbacks are
            // listed but never make ok false.
            if (ZNetScene.instance == null) throw new InvalidOperationException("no world");
            var probs = new List<string>();
            var fallbacks = new List<string>();
            probs.AddRange(BuiltPieceProblems(fallbacks));
            probs.AddRange(DungeonData.Problems());
            foreach (var d in DungeonBuilt.All) {
                var names = d.trash.SelectMany(p => p.mobs.Select(m => m.prefab))
                    .Concat(d.bosses.Select(b => b.prefab))
                    .Concat(d.bosses.SelectMany(b => b.mechanics.SelectMany(m => m.adds)))
                    .Distinct();
                // A creature name counts as found only if its prefab exists and carries a
                // Character component, so a non-creature prefab with that name is still reported.
                foreach (var n in names)
                    if (ZNetScene.instance.GetPrefab(n)?.GetComponent<Character>() == null)
                        probs.Add($"{d.id}: creature '{n}' not found");
            }
            return new {
                ok = probs.Count == 0, problems = probs, fallbacks,
                dungeons = DungeonBuilt.All.Select(d => new {
                    d.id, d.name, d.zone, d.minLevel, d.maxLevel, level = d.level,
                    layout = d.layout.id, copies = d.layout.copies, rooms = d.layout.rooms.Count,
                    decor = d.layout.rooms.Sum(r => r.decor.Count),
                    trash = d.trash.Count, bosses = d.bosses.Select(b => b.id).ToArray(),
                    entrance = V(RaidDefs.Entrance(d.layout)), yaw = System.Math.Round(RaidDefs.Yaw(d.layout), 1), height = d.layout.height,
                    origins = Enumerable.Range(0, d.layout.copies).Select(c => V(RaidDefs.Origin(d.layout, c))).ToArray()
                }).ToArray()
            };
        }

        static object BuiltState() {
            var pl = Player.m_localPlayer;
            // With no local player, pos stays null, inside is null and every distance is -1.
            var pos = pl ? (Vector3?)pl.transform.position : null;
            var def = (DungeonDef)null;
            int copy = -1;
            bool found = pos.HasValue && DungeonBuiltClient.Find(pos.Value, out def, out copy);
            return new {
                pos = pos.HasValue ? V(pos.Value) : null,
                inside = found ? new { dungeon = def.id, copy, room = RaidDefs.RoomAt(def.layout, copy, pos.Value, 1f)?.id } : null,
                isInside = pl && pl.InInterior(),
                env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null,
                lastReply = DungeonClient.LastReply,
                lastReplyOk = DungeonClient.LastReplyOk,
                entered = DungeonBuiltClient.Entered,
                left = DungeonBuiltClient.Left,
                expelled = DungeonClient.Expelled,
                layouts = DungeonBuilt.All.Select(d => new {
                    id = d.id, layout = d.layout.id,
                    entrance = V(RaidDefs.Entrance(d.layout)),
                    built = RaidGeometry.EntranceBuilt(d.layout.id),
                    distance = pos.HasValue ? System.Math.Round(Utils.DistanceXZ(pos.Value, RaidDefs.Entrance(d.layout))) : -1,
                    copies = Enumerable.Range(0, d.layout.copies).Select(c => new {
                        copy = c, origin = V(RaidDefs.Origin(d.layout, c)),
                        seen = RaidGeometry.HasCopy(d.layout.id, c), rebuilt = RaidGeometry.IsBuilt(d.layout.id, c),
                        stats = RaidGeometry.Stats(d.layout.id, c)
                    }).ToArray()
                }).ToArray()
            };
        }

        static bool TryHandleDungeonChests(string cmd, JObject args, out object result) {
            result = null;
            {
                switch (cmd) {
                  case "dungeon_chest_state":
                  {
                    // doors are listed only when the host has built geometry, and chest only when
                    // a run exists; either can be null independently.
                    var h = Dungeon5Host(args);
                    var run = h.Run;
                    result = new {
                        chest = run != null ? DungeonChests.Describe(run) : null,
                        doors = h.Built != null ? (h.Def.doors ?? new List<DungeonDoorDef>()).ToDictionary(dd => dd.id, dd => DungeonDoors.Open(h.Built, dd.id)) : null,
                        opens = DungeonChests.Opens, refused = DungeonChests.Refused,
                        lastLoot = DungeonChests.LastLoot.ToArray(), lastCoins = DungeonChests.LastCoins,
                        chestLog = DungeonChests.Log.Skip(System.Math.Max(0, DungeonChests.Log.Count - 20)).ToArray(),
                        lootLog = ServerLoot.Log.Skip(System.Math.Max(0, ServerLoot.Log.Count - 20)).ToArray()
                    };
                    return true;
                  }

                  // Test driver: destroy a pack's initial enemies server-side without
                  // killing them.
                  case "dungeon_chest_killpack":
                  {
                    var h = Dungeon5Host(args);
                    var run = h.Run ?? throw new InvalidOperationException("no run there");
                    // Packs are matched by their Index value, not by list position, and an unknown
                    // index throws.
                    var p = DungeonPulls.Of(run).FirstOrDefault(x => x.Index == (int)args["pack"]) ?? throw new ArgumentException("no such pack");
                    int removed = 0;
                    // This iterates a copy of the initial ids. Ids whose ZDO is already gone are
                    // skipped and not counted, so removed can be below the pack size. aliveNow
                    // then reports what InitialAlive sees afterwards.
                    foreach (var z in p.Initial.ToList()) { var zz = ZDOMan.instance.GetZDO(z); if (zz != null) { ZDOMan.instance.DestroyZDO(zz); removed++; } }
                    result = new { removed, aliveNow = DungeonPulls.InitialAlive(p) };
                    return true;
                  }
                  case "dungeon_chest_open":
                  {
                    var d = DungeonData.Get((string)args["id"]) ?? throw new ArgumentException("no such dungeon");
                    // Clearing LastNote lets dungeon_chest_client show the note produced by this
                    // open request alone.
                    DungeonClient.LastNote = "";
                    DungeonChests.AskOpen(d.id, (string)args["chest"]);
                    result = new { ok = true };
                    return true;
                  }
                  case "dungeon_chest_client":
                  {
                    var pl = Me;
                    // Find's boolean result is ignored, so outside any dungeon d is null and the
                    // chest and door maps are null too.
                    DungeonBuiltClient.Find(pl.transform.position, out var d, out var copy);
                    var t = DungeonSystemsClient.Current;
                    result = new {
                        chestsHere = DungeonChests.ChestsHere,
                        run = d?.id, copy,
                        pos = V(pl.transform.position),
                        chests = d == null ? null : (d.chests ?? new List<DungeonChestDef>()).ToDictionary(c => c.id, c => V(new Vector3(c.x, 0f, c.z))),
                        tracked = t?.ChestIds.ToArray(),
                        chestsOpened = t?.ChestsOpened.ToArray(),
                        chestsSaved = t?.ChestsSaved.ToArray(),
                        doorsOpen = t?.DoorsOpen.ToArray(),
                        keysHeld = t?.Keys.ToArray(),
                        reachable = d == null ? null : (d.doors ?? new List<DungeonDoorDef>()).ToDictionary(dd => dd.id, dd => DungeonDoors.Open(t, dd.id)),
                        line = UI.DungeonTracker.Text,
                        lastNote = DungeonClient.LastNote
                    };
                    return true;
                  }

                  default: return false;
                }
            }
        }
    }
}
