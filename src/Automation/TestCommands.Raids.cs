/*
 * Runs the raid_* test commands and returns anonymous objects as their results. TryHandleRaids
 * routes each command name to an inline branch or a helper, and returns false for names it does
 * not know. RaidValidate starts from the list of problems found when raids.json was loaded and
 * adds checks that need a running world. It then calls RaidValidateMore for each raid and
 * RaidValidateCopies once, and all three append to the same list. RaidValidateMore reads
 * ZNetScene.instance without a null check, so it relies on RaidValidate throwing first when no
 * world is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Automation
{
    // Raid commands for automated testing.
    public static partial class TestCommands
    {
        // Routes the raid_* test commands.
        static bool TryHandleRaids(string cmd, JObject args, out object result)
        {
            // The out value must be set on every path, including the false return for commands
            // that are not raid commands.
            result = null;
            switch (cmd)
            {
                case "raid_validate": result = RaidValidate(); return true;
                case "raid_state": result = RaidState(); return true;
                case "raid_enter":
                    // Both reply fields are blanked before the request, so a value read from them
                    // afterwards cannot be left over from an earlier request.
                    Raids.RaidClient.LastReply = Raids.RaidClient.LastReplyKind = "";
                    // A confirm flag of true sends "enter_confirm", and a missing or false flag
                    // sends "enter". Without a raid argument the first definition's id is used,
                    // and First() throws when no raids are defined.
                    Raids.RaidClient.Request((bool?)args["confirm"] == true ? "enter_confirm" : "enter",
                        (string)args["raid"] ?? Raids.RaidDefs.All.First().id);
                    // This only reports that the request was sent, not that the raid was entered.
                    result = new { ok = true }; return true;
                case "raid_info": Raids.RaidClient.Request("info", ""); result = new { ok = true }; return true;
                case "raid_leave": result = new { left = Raids.RaidClient.Leave() }; return true;
                case "raid_goto":
                {
                    // Stand in a room, at the entrance or at the raid's outside point.
                    Raids.RaidDef d = RaidArg(args);
                    string where = (string)args["where"] ?? "entrance";
                    // The copy index picks which instance of the raid's layout to use, and it
                    // defaults to the first one.
                    int copy = (int?)args["copy"] ?? 0;
                    Vector3 at;
                    // The entrance target is lifted half a metre above the entrance point.
                    if (where == "entrance") at = Raids.RaidDefs.Entrance(d) + Vector3.up * 0.5f;
                    else if (where == "outside") at = Raids.RaidClient.OutsidePoint(d);
                    else
                    {
                        // An unknown room id throws. The optional dx and dz offsets shift the spot
                        // from the room's x and z, and 1.5 is the height handed to ToWorld.
                        var m = d.Room(where) ?? throw new ArgumentException("no such room");
                        at = Raids.RaidDefs.ToWorld(d, copy, m.x + ((float?)args["dx"] ?? 0), m.z + ((float?)args["dz"] ?? 0), 1.5f);
                        // Make sure this copy's geometry is built.
                        Raids.RaidGeometry.EnsureBuilt(d, copy);
                    }
                    var me = Me;
                    // Outside a loaded zone, snap to the terrain height and teleport as a distant one.
                    bool zoneReady = ZoneSystem.instance.IsZoneLoaded(at);
                    if (!zoneReady && at.y < 3000 && WorldGenerator.instance != null)
                        at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + 1.5f;
                    // The third argument asks for a distant teleport when the zone is not loaded
                    // yet, and the yaw comes from the raid definition.
                    me.TeleportTo(at, Quaternion.Euler(0, Raids.RaidDefs.Yaw(d), 0), !zoneReady);
                    result = new { pos = new[] { at.x, at.y, at.z }, distantOk = !zoneReady }; return true;
                }
                case "raid_server": result = Raids.RaidServer.Describe(); return true;
                case "raid_admin": result = RaidAdmin(args); return true;
                case "raid_mobs": result = RaidMobs(RaidArg(args), (int?)args["copy"] ?? 0); return true;
                // What a boss would drop for the given classes: one row per item.
                case "raid_loot_test":
                {
                    Raids.RaidDef d = RaidArg(args);
                    // d.bosses[0] is evaluated only when no boss argument is given.
                    Raids.BossDef boss = d.Boss((string)args["boss"] ?? d.bosses[0].id)
                        ?? throw new ArgumentException("no such boss");
                    // With no classes argument, the default is two classes, warrior and volva.
                    var classes = ((JArray)args["classes"])?.Select(x => (string)x).ToList()
                        ?? new List<string> { "warrior", "volva" };
                    // The eligible count defaults to the number of classes, so the default list
                    // gives 2.
                    var items = Raids.RaidLoot.Generate(d, boss, classes,
                        (int?)args["eligible"] ?? classes.Count);
                    result = items.Select(i => new
                    {
                        item = i.m_dropPrefab != null ? i.m_dropPrefab.name : "",
                        rarity = Loot.LootRoller.GetRarity(i).ToString(),
                        level = Loot.LootRoller.ItemLevel(i),
                        binding = Loot.Binding.Get(i).ToString(),
                        role = Loot.ItemRoles.RoleOf(i).ToString(),
                        set = i.m_customData.TryGetValue("ValheimMMO.RaidSet", out var s) ? s : null,
                        stats = i.m_customData.Where(kv => kv.Key.StartsWith("ValheimMMO.Stat."))
                            .ToDictionary(kv => kv.Key.Substring("ValheimMMO.Stat.".Length), kv => kv.Value),
                    }).ToArray();
                    return true;
                }
                // The set bonuses on the test character.
                case "raid_setstats":
                {
                    // A fresh sheet holds only what AddSetStats puts in, so the output shows set
                    // bonuses alone.
                    var sheet = new StatSheet();
                    Raids.RaidLoot.AddSetStats(Me, sheet);
                    // The branch walks every stat index from 0 to Count-1, keeps the nonzero ones,
                    // and keys them by enum name.
                    result = Enumerable.Range(0, StatSheet.Count)
                        .Where(i => sheet[(StatType)i] != 0)
                        .ToDictionary(i => ((StatType)i).ToString(), i => sheet[(StatType)i]);
                    return true;
                }
                // Put one piece of a raid set in the inventory.
                case "raid_give_set":
                {
                    ItemDrop.ItemData item = (Loot.ItemCodec.NewItem((string)args["prefab"] ?? "HelmetFlametal", 1, 1)
                        ?? throw new ArgumentException("no such item"));
                    // The item is given Rare rarity and the Melee role before the set tag is
                    // written.
                    Loot.LootRoller.ApplyRarity(item, Loot.Rarity.Rare, 7, Loot.ItemRole.Melee, null, true, true);
                    item.m_customData["ValheimMMO.RaidSet"] = (string)args["set"] ?? "emberforged";
                    Loot.Binding.Set(item, Loot.BindType.None);
                    // ok is whatever AddItem returns, so it is false when the item was not added.
                    var ok = Me.GetInventory().AddItem(item);
                    result = new { ok };
                    return true;
                }
                case "raid_rebuild":
                    // raids.json is read again from the folder that holds this assembly, then the
                    // geometry is rebuilt. The problems reported come from this reload.
                    Raids.RaidDefs.Load(System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(typeof(Raids.RaidDefs).Assembly.Location), "raids.json"));
                    result = new { built = Raids.RaidGeometry.Rebuild(), problems = Raids.RaidDefs.Problems.ToArray() };
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Without a raid argument the first definition's id is used, or "" when none exist. A
        /// failed lookup throws.
        /// </summary>
        static Raids.RaidDef RaidArg(JObject args) =>
            Raids.RaidDefs.Get((string)args["raid"]
                ?? (Raids.RaidDefs.All.Count > 0 ? Raids.RaidDefs.All[0].id : ""))
            ?? throw new ArgumentException("no such raid");

        // Raids.json's own problem list plus checks that need the game loaded: the pieces, the environments,
        // every creature name, the effect and loot names, the attunement item and the set stats.
        static object RaidValidate()
        {
            // The list is copied, so adding problems here leaves RaidDefs.Problems unchanged.
            var problems = new List<string>(Raids.RaidDefs.Problems);
            // Aliased collects piece chains whose resolved piece is not the first alternative
            // listed.
            var aliased = new List<string>();
            if (ZNetScene.instance == null) throw new InvalidOperationException("no world");
            foreach (var r in Raids.RaidDefs.All)
            {
                // A chain lists alternatives separated by "|". Each distinct non-empty chain is
                // checked once per raid.
                foreach (string p in r.PrefabChains().Where(p => !string.IsNullOrEmpty(p)).Distinct())
                {
                    string primary = World.Builds.PieceShape.Resolve(p);
                    string first = p.Split('|')[0].Trim();
                    bool empty = p.Split('|').Any(x => x.Trim().Length == 0);
                    // A chain with an empty alternative may resolve to nothing without being a
                    // problem. Such a chain still differs from its first entry, so "a|" left
                    // unresolved is listed as aliased with "-> (none)".
                    if (primary == null && !empty)
                        problems.Add(r.id + ": piece '" + p + "' not found");
                    else if (primary != first)
                        aliased.Add(r.id + ": " + p + " -> " + (primary ?? "(none)"));
                }
                // Environment checks are skipped when EnvMan is not present.
                if (!string.IsNullOrEmpty(r.environment) && EnvMan.instance != null
                    && !Raids.RaidClient.HasEnvironment(r.environment))
                    problems.Add(r.id + ": environment '" + r.environment + "' not found");
                foreach (var m in r.rooms.Where(m => !string.IsNullOrEmpty(m.environment)))
                    if (EnvMan.instance != null && !Raids.RaidClient.HasEnvironment(m.environment))
                        problems.Add(r.id + "/" + m.id + ": environment '" + m.environment + "' not found");
                // The creature names come from the bosses, the trash mobs, the phase adds and the
                // ability adds. Each must be a prefab that has a Character component.
                foreach (string c in r.bosses.Select(b => b.prefab)
                    .Concat(r.trash.SelectMany(t => t.mobs.Select(m => m.prefab)))
                    .Concat(r.bosses.SelectMany(b => b.phases.SelectMany(ph => ph.adds.Select(m => m.prefab))))
                    .Concat(r.bosses.SelectMany(b => b.abilities.SelectMany(a => a.adds.Select(m => m.prefab))))
                    .Distinct())
                {
                    var prefab = ZNetScene.instance.GetPrefab(c);
                    if (prefab == null || prefab.GetComponent<Character>() == null)
                        problems.Add(r.id + ": creature '" + c + "' not found");
                }
                // Both the fx and the sfx name of every boss ability must be found.
                foreach (string f in r.bosses.SelectMany(b => b.abilities).SelectMany(a => new[] { a.fx, a.sfx })
                    .Where(f => !string.IsNullOrEmpty(f)).Distinct())
                    if (Raids.RaidClient.FindFx(f) == null) problems.Add(r.id + ": effect '" + f + "' not found");
                // A pool entry may be written as "item:role", and only the part before the colon
                // is looked up. Without an ObjectDB, every entry is reported.
                foreach (string it in r.bosses.SelectMany(b => b.loot.pool).Distinct())
                    if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(it.Split(':')[0]) == null)
                        problems.Add(r.id + ": loot item '" + it + "' not found");
                if (!string.IsNullOrEmpty(r.attunementItem) && (ObjectDB.instance == null
                    || ObjectDB.instance.GetItemPrefab(r.attunementItem) == null))
                    problems.Add(r.id + ": attunement item '" + r.attunementItem + "' not registered");
                // Set bonus keys are matched to StatType names without regard to case.
                foreach (var set in r.sets)
                    foreach (string stat in set.bonus2.Keys.Concat(set.bonus4.Keys))
                        if (!Enum.TryParse(stat, true, out StatType _))
                            problems.Add(r.id + "/" + set.id + ": unknown stat '" + stat + "'");
                RaidValidateMore(r, problems);
            }
            RaidValidateCopies(problems);
            // The summary gives one row per raid, the hidden definitions, the problems and the
            // aliases.
            return new {
                raids = Raids.RaidDefs.All.Select(r => new { r.id, r.name,
                    bosses = r.bosses.Select(b => b.id).ToArray(),
                    trash = r.trash.Count, rooms = r.rooms.Count, r.copies,
                    entrance = V(Raids.RaidDefs.Entrance(r)), yaw = Raids.RaidDefs.Yaw(r),
                    footprints = r.rooms.ToDictionary(m => m.id, m => m.decor.Count),
                    r.minLevel, r.minRaidSize, r.maxPlayers, r.size, r.tier,
                    requiresKey = Progression.ProgressionGates.RaidKey(r), r.attunementItem, camp = r.anchor.camp,
                    packPower = r.trash.Sum(t => t.mobs.Sum(m => m.count)),
                    sets = r.sets.Select(s => s.id).ToArray(),
                    bossLoot = r.bosses.Select(b => new { b.id, b.name, b.prefab, b.room, b.level, b.health,
                        items = b.loot.items, perPlayers = b.loot.perPlayers, b.loot.itemLevel,
                        b.loot.epicChance, classItems = Raids.RaidLoot.Count(r, b) }).ToArray() }).ToArray(),
                hidden = Raids.RaidDefs.Hidden.Select(r => new { r.id, r.size, r.enabled }).ToArray(),
                problems, aliased };
        }

        // Structural and reference checks: the facing prefabs, the ability types and elements, each boss's
        // loot level and roles, the set roles and ids, the zone boss key a gated raid needs, the anchor camp.
        static void RaidValidateMore(Raids.RaidDef r, List<string> problems)
        {
            // Every facing key must name a prefab in the scene.
            foreach (string c in r.facing.Keys)
                if (ZNetScene.instance.GetPrefab(c) == null)
                    problems.Add(r.id + ": facing names '" + c + "', which isn't here");
            foreach (var b in r.bosses)
            {
                foreach (var a in b.abilities)
                {
                    // A null ability type is checked as "", so it is reported as unknown.
                    if (!AbilityTypes.Contains(a.type ?? ""))
                        problems.Add(r.id + "/" + b.id + "/" + a.id + ": unknown ability type '" + a.type + "'");
                    // Sunder and adds abilities are not checked for an element.
                    if (a.type != "sunder" && a.type != "adds" && !Elements.Contains(a.element ?? ""))
                        problems.Add(r.id + "/" + b.id + "/" + a.id + ": unknown element '" + a.element + "'");
                    if (a.type == "adds" && a.adds.Count == 0)
                        problems.Add(r.id + "/" + b.id + "/" + a.id + ": an adds ability without adds");
                }
                // A boss's loot must roll above the item level of its tier's own gear.
                if (b.loot.itemLevel <= World.Zones.ItemLevelForTier(r.tier))
                    problems.Add(string.Format("{0}/{1}: loot item level {2} isn't above the tier's own ({3})",
                        r.id, b.id, b.loot.itemLevel, World.Zones.ItemLevelForTier(r.tier)));
                // Only entries with a colon are checked here, and the text after it must parse as
                // an ItemRole.
                foreach (string w in b.loot.pool)
                { int at = w.IndexOf(':');
                  if (at >= 0 && !Enum.TryParse(w.Substring(at + 1), true, out Loot.ItemRole _))
                      problems.Add(r.id + "/" + b.id + ": loot '" + w + "' names an unknown role"); }
            }
            foreach (var set in r.sets)
            {
                // The role must parse and must not be None.
                if (!Enum.TryParse(set.role ?? "", true, out Loot.ItemRole role) || role == Loot.ItemRole.None)
                    problems.Add(r.id + "/" + set.id + ": set role '" + set.role + "' is not Melee, Ranged or Caster");
                // The count runs over the sets of all raids, so when two sets share an id, each of
                // them is reported.
                if (Raids.RaidDefs.All.SelectMany(x => x.sets).Count(x => x.id == set.id) > 1)
                    problems.Add(r.id + "/" + set.id + ": set id used by more than one set");
            }
            // The key must equal the key of some zone's boss.
            if (!string.IsNullOrEmpty(r.requiresKey)
                && !Zones.All.Any(z => ProgressionKeys.KeyOfName(z.Boss) == r.requiresKey))
                problems.Add(r.id + ": requiresKey '" + r.requiresKey
                    + "' is no zone boss's key");
            // The check is skipped when no camps are known.
            if (!string.IsNullOrEmpty(r.anchor.camp) && Camps.All.Count > 0 && Camps.Get(r.anchor.camp) == null)
                problems.Add(r.id + ": anchor camp '" + r.anchor.camp + "' not in this world (the fallback position is used)");
        }

        // Copies too close together share a game world and smear into one shell.
        static void RaidValidateCopies(List<string> problems)
        {
            // The loops visit every ordered pair of copies except a copy paired with itself, so a
            // pair that is too close is reported twice, once from each side.
            foreach (var a in Raids.RaidDefs.All)
                for (int i = 0; i < a.copies; i++)
                    foreach (var b in Raids.RaidDefs.All)
                        for (int j = 0; j < b.copies; j++)
                        {
                            if (a == b && i == j) continue;
                            // Copy j of raid b is approximated by a centre c and a radius rad.
                            Raids.RaidDefs.Bounds(b, j, out var c, out float rad);
                            float closest = float.MaxValue;
                            foreach (var m in a.rooms)
                                for (int k = 0; k < 9; k++)
                                {   // a 3x3 grid over each room: its centre, edge midpoints and corners
                                    // The k index maps to a grid point: k 0 gives offsets (-1,-1),
                                    // a corner, k 4 gives (0,0), the centre, and k 5 gives (1,0),
                                    // an edge midpoint. Each offset is half the room's width or
                                    // depth.
                                    float x = m.x + ((k % 3) - 1) * m.w / 2f, z = m.z + ((k / 3) - 1) * m.d / 2f;
                                    // Distance in the XZ plane to b's centre minus its radius
                                    // gives the gap to b's bounding circle, which is negative when
                                    // the point lies inside it.
                                    closest = Mathf.Min(closest,
                                        Utils.DistanceXZ(Raids.RaidDefs.ToWorld(a, i, x, z, 0), c) - rad);
                                }
                            // A gap under 400 m is reported, with copies numbered from 1 in the
                            // message.
                            if (closest < 400f) problems.Add(string.Format(
                                "{0} copy {1}: {2} copy {3} is only {4:0} m off (a game inside builds both; keep over {5:0})",
                                a.id, i + 1, b.id, j + 1, closest, 400f));
                        }
        }

        /// <summary>
        /// Each coordinate is rounded to one decimal place for output.
        /// </summary>
        static float[] V(Vector3 v) => new[] { (float)Math.Round(v.x, 1), (float)Math.Round(v.y, 1), (float)Math.Round(v.z, 1) };
    }
}
