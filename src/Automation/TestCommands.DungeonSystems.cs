/*
 * Runs dungeon-system test commands by name. Each case reads its arguments from the JSON object,
 * calls the dungeon, pull, cast, affliction, boss-attack, loot or class code, and returns an
 * anonymous snapshot in result. Most run-based cases find the live run through Dungeon5Host and
 * throw when it, or a named pack, boss, caster or ability, is missing. So a bad request fails with
 * an exception rather than a false return. Commands not matched here go on to
 * TryHandleDungeonChests. dungeon_sys_extra_bosses edits the dungeon definition in place, and
 * dungeon_sys_roles sets a server-side test override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.Raids;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with result filled for every command named below, and otherwise returns
        /// whatever the chest handler returns, with that handler's result.
        /// </summary>
        private static bool TryHandleDungeonSystems(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "dungeon_sys_data":
                    // One row per dungeon: its id, rooms, trash pack count (serialized as
                    // "Count"), the distinct prefabs across all trash mobs and bosses, and the
                    // layout's room count, which is 0 when the dungeon has no layout.
                    result = DungeonData.Db.dungeons.Select(d => new
                    {
                        d.id,
                        d.rooms,
                        d.trash.Count,
                        prefabs = d.trash.SelectMany(p => p.mobs).Select(m => m.prefab)
                            .Concat(d.bosses.Select(b => b.prefab)).Distinct().ToArray(),
                        rooms2 = d.layout != null ? d.layout.rooms.Count : 0
                    }).ToArray();
                    return true;
                case "dungeon_sys_state":
                    // Unlike the commands that act on a run, this reports run as null when there
                    // is none instead of throwing. Each log keeps only its last 25 entries: with
                    // 40 entries it skips 15, and with 10 it skips none.
                    var run5 = Dungeon5Host(args).Run;
                    result = new
                    {
                        run = run5 != null ? DungeonSystems.Describe(run5) : null,
                        afflictions = DungeonAfflictions.Describe(),
                        pulls = DungeonPulls.Log.Skip(Math.Max(0, DungeonPulls.Log.Count - 25)).ToArray(),
                        casts = DungeonCasts.Log.Skip(Math.Max(0, DungeonCasts.Log.Count - 25)).ToArray(),
                        afflicts = DungeonAfflictions.Log.Skip(Math.Max(0, DungeonAfflictions.Log.Count - 25)).ToArray(),
                        cleaveHit = DungeonEncounters.LastCleaveHit.ToArray(),
                        noRoles = DungeonServer.RequireRoles,
                        party = DungeonServer.GroupSize
                    };
                    return true;
                case "dungeon_sys_pull":
                    // First touch of a named pack — the real entry point, scriptable end to end.
                    var pullRun = Dungeon5Host(args).Run ?? throw new InvalidOperationException("no run there");
                    // The pack is the first one in the run whose Id text equals the "pack"
                    // argument exactly.
                    var pullPack = DungeonPulls.Of(pullRun).FirstOrDefault(p => p.Id.ToString() == (string)args["pack"]) ?? throw new ArgumentException("no such pack");
                    Player pullBody = SysBody((string)args["by"]);
                    // The pull is driven with "test" as its label and null for the last argument.
                    // The reply is the whole run described after the pull has taken effect.
                    DungeonPulls.Pull(pullPack, pullBody, "test", null);
                    result = DungeonSystems.Describe(pullRun);
                    return true;
                case "dungeon_sys_cast":
                    var castRun = Dungeon5Host(args).Run ?? throw new InvalidOperationException("no run there");
                    var castPack = DungeonPulls.Of(castRun).FirstOrDefault(p => p.Id.ToString() == (string)args["pack"]) ?? throw new ArgumentException("no such pack");
                    // The caster must belong to the chosen pack, matched by its Pack field against
                    // the pack's Id.
                    var caster = DungeonCasts.OfRun(castRun).FirstOrDefault(c => c.Pack == castPack.Id) ?? throw new ArgumentException("that pack has no caster");
                    // "on" is optional. Without it the cast is forced with a null target.
                    Player onWho = args["on"] != null ? SysBody((string)args["on"]) : null;
                    // "spell" defaults to 0. The reply pairs what ForceCast returned with the
                    // caster's state right after it.
                    result = new { land = DungeonCasts.ForceCast(caster, (int?)args["spell"] ?? 0, onWho), after = DungeonCasts.Describe(caster) };
                    return true;
                case "dungeon_sys_interrupt":
                    // The interrupt targets an object by its parsed zdo id rather than through a
                    // run. The lockout defaults to 4 seconds and the interrupter's name defaults
                    // to "Tester".
                    var zdo = ParseZdo((string)args["zdo"]);
                    var broke = DungeonCasts.Interrupt(zdo, (float?)args["lockout"] ?? 4f, (string)args["by"] ?? "Tester");
                    var ic = DungeonCasts.Of(zdo);
                    // "was" is null when no cast state is found for that zdo after the interrupt.
                    result = new { broke, was = ic != null ? DungeonCasts.Describe(ic) : null };
                    return true;
                case "dungeon_sys_afflict":
                    // A debuff on a name, by hand.
                    var afRun = Dungeon5Host(args).Run ?? throw new InvalidOperationException("no run there");
                    var onAf = SysBody((string)args["name"]);
                    string kind = (string)args["kind"] ?? "curse";
                    // A one-off debuff definition built from the arguments. With no "kind" it
                    // becomes id "test_curse", lasting 20 seconds, ticking every 2, dealing 0
                    // damage and slowing by 0.2. Repeated calls with the same kind share one id.
                    var def = new DebuffDef { id = "test_" + kind, name = "Test " + kind, kind = kind, seconds = (float?)args["seconds"] ?? 20f, every = 2f, damage = (float?)args["damage"] ?? 0f, slow = (float?)args["slow"] ?? 0.2f };
                    DungeonAfflictions.Apply(afRun, onAf, def, null);
                    result = DungeonAfflictions.Describe();
                    return true;
                case "dungeon_sys_dispel":
                    // "kinds" is optional and passed as null when absent. The target defaults to
                    // the caster themself. keptNote comes back from Dispel as the "kept" field.
                    var kinds = (args["kinds"] as JArray)?.Select(t => (string)t).ToArray();
                    var purged = DungeonAfflictions.Dispel((string)args["caster"], (string)args["target"] ?? (string)args["caster"],
                        (string)args["class"], kinds, out var keptNote);
                    result = new { purged, kept = keptNote, after = DungeonAfflictions.Describe() };
                    return true;
                case "dungeon_sys_cone":
                    // The boundary math ALONE: does a point a test names sit in the 110° forward cone?
                    var from = V(args["from"]);
                    var dir = V(args["dir"]);
                    // The defaults are a radius of 7 and an angle of 110. Any of the three can be
                    // overridden per call.
                    float radius = (float?)args["radius"] ?? 7f, angle = (float?)args["angle"] ?? 110f;
                    var points = (args["points"] as JArray) ?? new JArray();
                    // One boolean per listed point, in order. The reply is an empty array when
                    // "points" is missing.
                    result = points.Select(point => BossAttacks.InCone(from, dir, V(point), radius, angle)).ToArray();
                    return true;
                case "dungeon_sys_cleave":
                    // The boss's real cleave member, toward a named direction: who the cone CHOOSES, who it catches, who misses.
                    var cleaveRun = Dungeon5Host(args).Run ?? throw new InvalidOperationException("no run there");
                    // The boss is matched on its definition's id. A boss with no Def simply never
                    // matches.
                    var cleaveBoss = cleaveRun.Bosses.FirstOrDefault(b => b.Def?.id == (string)args["boss"]) ?? throw new ArgumentException("no such boss");
                    Character cleaver = DungeonEncounters.Instance(cleaveBoss) ?? throw new InvalidOperationException("the boss isn't loaded on the server");
                    // The direction starts from "dir". "toward" replaces it with the vector from
                    // the boss to that player, and "away", checked last, wins over both. For
                    // example, with a player due east, "toward" aims east and "away" aims west.
                    Vector3 towards = V(args["dir"]);
                    if (args["toward"] != null)
                    {
                        towards = SysBody((string)args["toward"]).transform.position - cleaver.transform.position;
                    }

                    if (args["away"] != null)
                    {
                        towards = cleaver.transform.position - SysBody((string)args["away"]).transform.position;
                    }

                    // Every online player is listed with x and z rounded to 0.1, whether the
                    // cleaver counts them as an enemy, and their horizontal distance. It also
                    // checks both the forward cone and the cone along the reversed direction, so a
                    // player can fall in neither, for example off to the side or out of range.
                    var fighters = DungeonServer.OnlinePlayers()
                        .Select(o => new
                        {
                            o.Name,
                            pos = new[]
                            {
                                Math.Round(o.Body.transform.position.x, 1), Math.Round(o.Body.transform.position.z, 1)
                            },
                            vulnerable = Character.IsEnemy(cleaver, o.Body),
                            dist = Math.Round(Utils.DistanceXZ(cleaver.transform.position, o.Body.transform.position), 1),
                            inFront = BossAttacks.InCone(cleaver.transform.position, towards, o.Body.transform.position),
                            behind = BossAttacks.InCone(cleaver.transform.position, -towards, o.Body.transform.position)
                        })
                        .ToArray();

                    // These are the players the boss's real cleave actually hit. Compare them with
                    // the fighters' inFront flags to see where the cone and the hit list disagree.
                    var hit = DungeonEncounters.TestCleave(cleaveRun, cleaveBoss, towards).ToArray();
                    result = new
                    {
                        hit,
                        bossPos = new[]
                        {
                            Math.Round(cleaver.transform.position.x, 1), Math.Round(cleaver.transform.position.z, 1),
                            Math.Round(cleaver.transform.position.y, 1)
                        },
                        towards = new[] { Math.Round(towards.x, 1), Math.Round(towards.z, 1) },
                        fighters
                    };
                    return true;
                case "dungeon_sys_extra_bosses":
                    // Adds (or, with "remove", drops) test bosses cloned off the dungeon's final boss, one per free stand room.
                    DungeonDef dungeon = args["id"] == null ? DungeonData.Enabled.FirstOrDefault() : DungeonData.Get((string)args["id"]);
                    if (dungeon == null)
                    {
                        throw new ArgumentException("no such dungeon");
                    }

                    // Earlier test bosses are always stripped first. This keeps repeated calls
                    // from stacking and frees their rooms for the free-room scan below. The length
                    // check keeps Substring from throwing on short ids.
                    dungeon.bosses.RemoveAll(b => b.id.Length >= 5 && b.id.Substring(0, 5) == "test_");
                    // Reads as remove true → 0, otherwise "add" or 0. Either way the strip above
                    // has already run, so "remove" alone just clears test bosses.
                    int extra = (bool?)args["remove"] == true ? 0 : (int?)args["add"] ?? 0;
                    // Rooms already taken by any trash pack or remaining boss, with null room ids
                    // ignored.
                    var usedRooms = new HashSet<string>((dungeon.trash.Select(p => p.room)
                        .Concat(dungeon.bosses.Select(b => b.room))).Where(id => id != null));
                    // Free stand rooms, in layout order. The list is empty when the dungeon has no
                    // layout.
                    var roomsAll = dungeon.layout?.rooms.Where(r => r.kind == "stand" && !usedRooms.Contains(r.id)).ToList() ?? new List<RoomDef>();
                    var final = dungeon.FinalBoss;
                    // Makes the fewest of "add" and the number of free stand rooms, and none at all
                    // when there is no final boss. For example, add 5 with 3 free stand rooms gives
                    // test_boss_1 to test_boss_3.
                    for (int n = 0; n < extra && n < roomsAll.Count && final != null; n++)
                    {
                        // A clone of the final boss with half its health, a 1.2 scale, a 30 leash
                        // and only its "announce" mechanics. It sits at the centre of its room and
                        // drops one item.
                        var bossClone = new Dungeons.BossDef
                        {
                            id = "test_boss_" + (n + 1),
                            name = "Test Warden " + (n + 1),
                            prefab = final.prefab,
                            at = 0.9f,
                            room = roomsAll[n].id,
                            x = 0, z = 0,
                            levelBonus = final.levelBonus,
                            health = final.health * 0.5f,
                            damage = final.damage,
                            scale = 1.2f,
                            leash = 30f,
                            mechanics = final.mechanics.Where(m => m.type == "announce").ToList(),
                            loot = new Dungeons.LootDef { items = 1 }
                        };
                        // Inserted before the list's current last entry, so whichever boss was
                        // last stays last.
                        dungeon.bosses.Insert(dungeon.bosses.Count - 1, bossClone);
                    }

                    var bossIds = dungeon.bosses.Select(b => b.id).ToArray();
                    var roomIds = roomsAll.Select(r => r.id).ToArray();
                    result = new
                    {
                        bosses = bossIds,
                        rooms = roomIds,
                        loads =
                            DungeonData.Problems().Where(p => p.StartsWith("MMO_D5", StringComparison.Ordinal)).ToArray()
                    };
                    return true;
                case "dungeon_sys_roles":
                    // A missing or JSON-null "require" clears the override (null), and any other
                    // value is read as a bool. The reply shows the effective RequireRoles after
                    // the change.
                    bool? setRoles = args["require"] != null && args["require"].Type != JTokenType.Null ? (bool)args["require"] : (bool?)null;
                    DungeonServer.TestRequireRoles = setRoles;
                    result = new { require = DungeonServer.RequireRoles };
                    return true;
                case "dungeon_sys_loot_rules":
                    // One row per loot mode and tier.
                    var matrix = new List<object>();
                    // Rows are every loot mode times tiers 1 to 5, so three modes give 15 rows.
                    foreach (ValheimMMO.Party.LootMode mode in Enum.GetValues(typeof(ValheimMMO.Party.LootMode)))
                    for (int tier = 1; tier <= 5; tier++)
                    {
                        matrix.Add(new
                        {
                            mode = mode.ToString(),
                            tier,
                            leader = DungeonClient.PathFor(tier > 1, tier, mode, true, true).ToString(),
                            joiner = (tier == 1
                                ? "Direct"
                                : ValheimMMO.Loot.ServerLoot.BossMode(mode).ToString())
                        });
                    }

                    result = matrix;
                    return true;
                case "dungeon_sys_loot":
                    // Deals test gear through the boss-loot path and reports the path taken per item.
                    var host = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
                    // The gear tier follows the local player's progression level, through the zone
                    // tier for that level.
                    int tierH = ValheimMMO.World.Zones.TierForLevel(ValheimMMO.Core.ProgressionData.Get(host).Level);
                    var dealt = new List<ItemDrop.ItemData>();
                    // "count" defaults to 1. Null gear is skipped, so fewer items than asked for
                    // may be dealt.
                    for (int i = 0; i < ((int?)args["count"] ?? 1); i++)
                    {
                        var gear = ValheimMMO.Loot.LootRoller.CreateGear(tierH, ValheimMMO.Loot.Rarity.Rare,
                            ValheimMMO.Loot.ItemRole.Melee);
                        if (gear != null)
                        {
                            dealt.Add(gear);
                        }
                    }

                    // Party member names go to the loot handler. A solo player stands in as the
                    // only name.
                    var names = ValheimMMO.Party.PartyManager.Members.Select(m => m.Name).ToList();
                    if (names.Count == 0)
                    {
                        names.Add(host.GetPlayerName());
                    }

                    // Prompts are counted before and after the call, so "prompts" is the number
                    // HandleLoot added.
                    int promptsBefore = ValheimMMO.Loot.LootRolls.Prompts.Count;
                    var paths = DungeonClient.HandleLoot("Test boss", host.transform.position, names, dealt, true);

                    result = new
                    {
                        paths = paths.Select(p => p.ToString()).ToArray(),
                        prompts = ValheimMMO.Loot.LootRolls.Prompts.Count - promptsBefore, members = ValheimMMO.Party.PartyManager.Members.Count, mode = ValheimMMO.Party.PartyManager.Mode.ToString()
                    };
                    return true;
                case "dungeon_sys_ability":
                    // Fire one of the local player's abilities, by name.
                    var hero = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
                    var heroClass = ValheimMMO.Classes.ClassRegistry.Of(hero) ?? throw new InvalidOperationException("no class");
                    // The ability name must match exactly, within the local player's class only.
                    var ability = heroClass.Abilities.FirstOrDefault(a => a.Name == (string)args["ability"])
                                  ?? throw new ArgumentException("no such ability for " + heroClass.Name);
                    // Execute is called with 1 as its second argument. Its return is reported as
                    // "fired".
                    result = new { fired = ability.Execute(hero, 1), ability.Name, ability.UnlockLevel };
                    return true;
                case "dungeon_sys_abilities":
                    // Every class's abilities.
                    result = ValheimMMO.Classes.ClassRegistry.Classes.Values.Select(c => new
                    {
                        c.Name, abilities =
                            c.Abilities.Select(a => new { a.Name, a.UnlockLevel, a.Cooldown, a.ResourceCost })
                                .ToArray()
                    }).ToArray();
                    return true;
                case "dungeon_sys_client":
                    // What this client knows, the way the screen draws it.
                    var track = DungeonSystemsClient.Current;
                    result = new
                    {
                        inRun = DungeonSystemsClient.InRun, shown = DungeonTracker.Shown, text = DungeonTracker.Text,
                        track = track != null
                            ? new
                            {
                                id = track.Id,
                                name = track.Name,
                                bosses = track.Bosses.Select(b => new { b.Key, b.Value }).ToArray(),
                                trashKilled = track.TrashKilled,
                                trashTotal = track.TrashTotal,
                                saved = track.Saved,
                                quests = track.Quests.Select(q => new
                                {
                                    Label = q.Name, done = q.Done,
                                    bars = q.Objectives.Select(b => new { Key = b.Text, Done = b.Have, b.Need }).ToArray()
                                })
                                .ToArray(),
                                ageS = Math.Round(Time.time - track.At, 1)
                            }
                            : null,
                        bars = DungeonSystemsClient.BarsShown.ToArray(),
                        afflictions = DungeonAfflictions.Known.Select(f => new { Key = f.Id, f.Name, f.Kind, secondsLeft = Math.Round(f.Left, 1) }).ToArray(),
                        slowed = Player.m_localPlayer != null
                            && Player.m_localPlayer.GetSEMan().GetStatusEffect("MMO_D5Slow".GetStableHashCode()) != null
                    };
                    return true;
                default:
                    // Any command not matched above is passed on unchanged, including its out
                    // result.
                    return TryHandleDungeonChests(cmd, args, out result);
            }
        }
    }
}
