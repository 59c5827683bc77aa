/*
 * Builds the bridge test commands' anonymous result objects from game registries and the current
 * player `Me`. These cover a wiki export of the classes with abilities and mastery trees, a
 * wood-set piece listing, and a content check that matches quest data against loaded prefabs,
 * biomes, camps and traders. They also cover a camp list with discovery state and distance, a
 * quest list, quest actions and the player's mastery tree. Most methods only read state.
 * QuestAction changes quest state and records level, XP and gold before the action so its result
 * can show what the action changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Building;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        private static object WikiExport()
        {
            // Classes named in WikiOrder come first in that order, and ids that ClassRegistry.Get
            // resolves to null are dropped. Any other registered class follows in the order the
            // Classes dictionary enumerates its values.
            var ordered = WikiOrder
                .Select(ClassRegistry.Get)
                .Where(c => c != null)
                .Concat(ClassRegistry.Classes.Values
                    .Where(c => !WikiOrder.Contains(c.Id)));

            // Null description, roles, drawback, node text and node icon are exported as empty
            // strings. Icon paths are built from the class id and a slug of the ability or branch
            // name, so a renamed ability gets a new icon path.
            return new
            {
                source = "bridge",
                _doc = "Exported from the game by the bridge command wiki_export (tools/portal/export_classes.py).",
                levelMax = new { beyondLevel15 = 10, starting = 5, perLevel = 45, total = 35 },
                classes = ordered.Select(c => new
                {
                    id = c.Id,
                    name = c.Name,
                    description = c.Description ?? "",
                    roles = c.Roles ?? "",
                    drawback = c.Drawback ?? "",
                    resource = ClassResource.Name(c.Resource),
                    color = c.ColorHex,
                    weapons = c.Weapons.Select(WikiWeapon).ToArray(),
                    shields = c.Shields,
                    armor = Enum.GetValues(typeof(ArmorKinds))
                        .Cast<ArmorKinds>()
                        .Where(k => k != ArmorKinds.None && k != ArmorKinds.All && (c.Armor & k) != 0)
                        .OrderBy(k => k == ArmorKinds.Cloth ? 0 :
                                     k == ArmorKinds.Leather ? 1 :
                                     k == ArmorKinds.Mail ? 2 : 3)
                        .Select(k => k.ToString().ToLowerInvariant())
                        .ToArray(),
                    icon = "/static/icons/class/" + c.Id + ".webp",
                    abilities = c.Abilities
                        .Where(a => !a.Utility)
                        .OrderBy(a => a.UnlockLevel)
                        .ThenBy(a => a.Name, StringComparer.Ordinal)
                        .Select(a => new
                        {
                            name = a.Name,
                            icon = "/static/icons/ability/" + c.Id + "/" + WikiSlug(a.Name) + ".webp",
                            item = a.IconItem ?? "",
                            unlockLevel = a.UnlockLevel,
                            cost = a.ResourceCost,
                            gain = a.ResourceGain,
                            cooldown = a.Cooldown,
                            cast = a.CastTime,
                            channel = a.IsChannel ? a.ChannelTime : 0f,
                            castText = a.CastText,
                            range = a.Range,
                            needs = a.Needs.ToString(),
                            utility = a.Utility,
                            text = a.TextFor(1),
                            ranks = a.RankLevels.Select((lv, i) => new
                            {
                                rank = i + 1,
                                unlockLevel = lv,
                                text = a.TextFor(i + 1)
                            }).ToArray()
                        })
                        .ToArray(),
                    trees = (MasteryTrees.For(c.Id) ?? new MasteryTrees.Branch[0])
                        .Select(b => new
                        {
                            name = b.Name,
                            role = b.Role.ToString(),
                            description = b.Description ?? "",
                            icon = "/static/icons/spec/" + WikiSlug(b.Name) + ".webp",
                            nodes = b.Nodes
                                .OrderBy(n => n.Tier).ThenBy(n => n.Col)
                                .Select(n => new
                                {
                                    id = n.Id,
                                    name = n.Name,
                                    tier = n.Tier,
                                    col = n.Col,
                                    maxRanks = n.MaxRanks,
                                    text = n.Text ?? "",
                                    icon = n.Icon ?? "",
                                    requires = n.Requires,
                                    unlockLevel = Math.Max(10, MasteryTrees.TierOpensAt(n.Tier)),
                                    capstone = n.IsCapstone
                                })
                                .ToArray()
                        })
                        .ToArray()
                }).ToArray()
            };
        }

        /// <summary>
        /// Returns false with a null result for every command except "woodsets_list", so the caller
        /// can try other handlers.
        /// </summary>
        private static bool TryHandleWoodSets(string cmd, JObject args, out object result)
        {
            result = null;
            if (cmd != "woodsets_list") return false;
            // The optional "set" argument must match Set exactly. When it is missing, every wood
            // set is listed.
            string fold = (string)args["set"];
            var rows = WoodSets.All
                .Where(w => fold == null || w.Set == fold)
                .Select(w => new
                {
                    set = w.Set,
                    prefab = w.Prefab,
                    from = w.From,
                    name = w.Name,
                    cost = w.Cost,
                    station = w.Station,
                    category = w.Category,
                    comfort = w.Comfort,
                    comfortGroup = w.ComfortGroup,
                    health = w.Health,
                    material = w.Material,
                    built = w.Piece != null && w.Piece.m_enabled
                })
                .ToArray();
            // Each toggle is reported as null when its config entry is null. The requested count
            // covers all wood sets even when the set filter is applied, so it can be larger than
            // the number of rows in pieces.
            result = new
            {
                enabled = new
                {
                    fine = WoodSets.FineWoodSet?.Value,
                    core = WoodSets.CoreWoodSet?.Value,
                    darkFurniture = WoodSets.DarkFurniture?.Value
                },
                requested = WoodSets.All.Count,
                missing = WoodSets.Missing.ToArray(),
                pieces = rows
            };
            return true;
        }

        /// <summary>
        /// Checks quest data against what the running scene has loaded and returns a report with
        /// one list per kind of unresolved reference, plus an overall ok flag.
        /// </summary>
        private static object ValidateContent()
        {
            // Prefab/token universe: every Character prefab + its name token.
            var creaturePrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var creatureTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both the prefab name and the display-name token of every prefab with a Character
            // component are accepted as kill targets, compared without regard to case.
            foreach (var pf in ZNetScene.instance.m_prefabs)
            {
                var c = pf.GetComponent<Character>();
                if (c == null) continue;
                creaturePrefabs.Add(pf.name);
                creatureTokens.Add(c.m_name);
            }
            var quests = ValheimMMO.Quests.QuestManager.Db;

            var badKills = new List<string>();
            var badTargets = new List<string>();
            foreach (var q in quests.quests)
            {
                foreach (var o in q.objectives)
                {
                    if (o.type == "kill")
                    {
                        // A kill target may list several creatures joined by '|'. Each part is
                        // checked on its own, so in "Boar|Foo" only "Foo" is reported when Foo is
                        // unknown.
                        foreach (var t in o.target.Split('|'))
                            if (!creaturePrefabs.Contains(t) && !creatureTokens.Contains(t))
                                badKills.Add(q.id + ": " + t);
                    }
                    else if (o.type == "collect" && !HasItemPrefab(o.target))
                        badTargets.Add(q.id + ": " + o.target);
                    else if (o.type == "explore"
                        && Array.IndexOf(Enum.GetNames(typeof(Heightmap.Biome)), o.target) < 0)
                        badTargets.Add(q.id + ": biome " + o.target);
                }
                // Reward items are checked with the same item-prefab test as collect targets.
                badTargets.AddRange(q.rewardItems
                    .Where(r => !HasItemPrefab(r.prefab))
                    .Select(r => q.id + ": reward " + r.prefab));
                // npc must resolve to a camp roster (defs) or a trader/vendor
                bool quester = quests.npcs.Any(n => n.id == q.npc);
                // The trader check is used only when no quest-giver definition has this npc id.
                if (!quester && !ValheimMMO.Npcs.Traders.TraderData.IsTrader(q.npc))
                    badTargets.Add(q.id + ": npc " + q.npc);
            }
            var vendors = quests.vendorStock
                .Where(v => !HasItemPrefab(v.prefab))
                .Select(v => v.prefab)
                .ToArray();
            // An NPC is flagged only when none of its prefab names resolve, so one valid prefab is
            // enough. An NPC with no prefab names at all is also flagged.
            var missingPrefabs = quests.npcs
                .Where(n => n.prefabs.All(p => ZNetScene.instance.GetPrefab(p) == null))
                .Select(n => n.id)
                .ToArray();
            // NPCs with an empty camp are skipped here, and only a camp id that names no existing
            // camp is reported.
            var outposts = quests.npcs
                .Where(n => !string.IsNullOrEmpty(n.camp) && ValheimMMO.World.Camps.Get(n.camp) == null)
                .Select(n => n.id + ": " + n.camp)
                .ToArray();
            var namedIds = new[] { "starter", "capital", "forest", "swamp", "mountain",
                "plains", "mistlands", "ashlands", "deepnorth" };
            // Missing named camps and the outfit check are reported, but they do not affect ok.
            var missingCamps = namedIds
                .Where(id => ValheimMMO.World.Camps.Get(id) == null)
                .ToArray();
            var outfits = ValheimMMO.Npcs.NpcOutfits.Validate();
            return new
            {
                quests = quests.quests.Count,
                unknownKillTargets = badKills,
                unknownTargets = badTargets,
                unknownVendorItems = vendors,
                npcsWithoutPrefabs = missingPrefabs,
                outpostsWithoutCamp = outposts,
                campsMissingNamedNpcs = missingCamps,
                outfits,
                ok = badKills.Count == 0 && badTargets.Count == 0
                    && vendors.Length == 0 && missingPrefabs.Length == 0
                    && outposts.Length == 0
            };
        }

        // --- Planted camps / discovery ---------------------------------

        private static object CampList()
        {
            var p = Me;
            var discovered = p != null
                ? ValheimMMO.World.Camps.Discovered(p)
                : new HashSet<string>();
            // With no current player, every camp shows as undiscovered and its distance is -1. The
            // biome is looked up from the camp's X and Z position.
            return ValheimMMO.World.Camps.All.Select(c => new
            {
                id = c.Id,
                name = c.Name,
                x = Math.Round(c.Position.x),
                y = Math.Round(c.Position.y),
                z = Math.Round(c.Position.z),
                biome = WorldGenerator.instance.GetBiome((float)c.Position.x,
                    (float)c.Position.z).ToString(),
                discovered = discovered.Contains(c.Id),
                distance = p != null ? Math.Round(Utils.DistanceXZ(p.transform.position, c.Position)) : -1,
                defs = ValheimMMO.Quests.QuestManager.Db.npcs
                    .Where(n => n.camp == c.Id || (c.Id == "starter" && string.IsNullOrEmpty(n.camp)))
                    .Select(n => n.id).ToArray(),
                spawned = UnityEngine.Object.FindObjectsOfType<ValheimMMO.Npcs.QuestNpc>()
                    .Where(n => Utils.DistanceXZ(n.transform.position, c.Position)
                        < Math.Max(60f, ValheimMMO.World.Camps.WardRadiusOf(c) + 5f))
                    .Select(n => n.Def.id).ToArray()
            }).ToArray();
        }

        // --- Quests ----------------------------------------------------

        private static object QuestList(string npc)
        {
            // A null npc lists every quest. Status and objective progress are read for the current
            // player.
            var p = Me;
            return ValheimMMO.Quests.QuestManager.Db.quests
                .Where(q => npc == null || q.npc == npc)
                .Select(q => new
                {
                    id = q.id,
                    npc = q.npc,
                    minLevel = q.minLevel,
                    status = ValheimMMO.Quests.QuestManager.StatusOf(p, q).ToString(),
                    rewardXp = ValheimMMO.Quests.QuestManager.RewardXp(q),
                    rewardGold = q.rewardGold,
                    objectives = q.objectives.Select((o, i) => new
                    {
                        type = o.type,
                        target = o.target,
                        count = o.count,
                        progress = ValheimMMO.Quests.QuestManager.Progress(p, q, i)
                    }).ToArray()
                })
                .ToArray();
        }

        // accept | turnin | abandon | force | forget | markdone | status
        private static object QuestAction(string action, string id)
        {
            var p = Me;
            // An unknown quest id throws before any state is read or changed.
            var q = ValheimMMO.Quests.QuestManager.Get(id)
                ?? throw new ArgumentException("no quest '" + id + "'");
            // Level, XP and gold are recorded before the action so the result can show how the
            // action changed them.
            var prog = ProgressionData.Get(p);
            int lvl0 = prog.Level;
            long xp0 = prog.Xp;
            long g0 = ValheimMMO.Currency.Gold.Get(p);
            switch (action)
            {
                case "accept":
                    ValheimMMO.Quests.QuestManager.Accept(p, q);
                    break;
                case "turnin":
                    // First grantable option, for bridge use ("gear:<slot>").
                    ValheimMMO.Quests.QuestManager.TurnIn(p, q,
                        ValheimMMO.Quests.QuestManager.HasGearChoice(q) ? "gear:0" : null);
                    break;
                case "abandon":
                    ValheimMMO.Quests.QuestManager.Abandon(p, q);
                    break;
                case "force":
                    ValheimMMO.Quests.QuestManager.ForceProgress(p, q);
                    break;
                // Removes the id from both the done and active sets and saves, editing the stored
                // quest state directly instead of going through QuestManager.
                case "forget":
                    var fs = ValheimMMO.Quests.QuestState.Get(p);
                    fs.Done.Remove(id);
                    fs.Active.Remove(id);
                    fs.Save(p);
                    break;
                // Moves the quest from active to done and saves, without granting any rewards.
                case "markdone":
                    var ms = ValheimMMO.Quests.QuestState.Get(p);
                    ms.Active.Remove(id);
                    ms.Done.Add(id);
                    ms.Save(p);
                    break;
                // Makes no change and only reports the current state.
                case "status":
                    break;
                default:
                    throw new ArgumentException("action: accept | turnin | abandon | force | forget | markdone | status");
            }
            // The gold change is read after the action. For example, 120 gold before and 170 after
            // gives a goldDelta of 50. Progress holds one entry per objective and is empty when
            // objectives is null.
            var now = ProgressionData.Get(p);
            return new
            {
                quest = id,
                status = ValheimMMO.Quests.QuestManager.StatusOf(p, q).ToString(),
                levelBefore = lvl0, levelAfter = now.Level,
                xpBefore = xp0, xpAfter = now.Xp,
                goldDelta = ValheimMMO.Currency.Gold.Get(p) - g0,
                progress = Enumerable.Range(0, q.objectives?.Count ?? 0)
                    .Select(i => ValheimMMO.Quests.QuestManager.Progress(p, q, i)).ToArray()
            };
        }

        /// <summary>
        /// Reports the current player's mastery tree for their class and throws when that class has
        /// no tree.
        /// </summary>
        private static object MasteryTree()
        {
            var me = Me;
            var prog = ProgressionData.Get(me);
            // A branch's maximum points is the sum of MaxRanks over its nodes. Custom is true when
            // any effect is a Behavior effect, and effects lists each effect kind name once.
            var branches = MasteryTrees.For(prog.ClassId)
                ?? throw new InvalidOperationException("no mastery tree");
            return new
            {
                totalPoints = MasteryTrees.TotalPoints(me),
                available = MasteryTrees.Available(me),
                branches = branches.Select(b => new
                {
                    name = b.Name,
                    maxPoints = b.Nodes.Sum(n => n.MaxRanks),
                    points = MasteryTrees.SpentInBranch(me, b),
                    nodes = b.Nodes.Select(n => new
                    {
                        id = n.Id, name = n.Name, tier = n.Tier, col = n.Col,
                        maxRanks = n.MaxRanks, requires = n.Requires,
                        rank = MasteryTrees.Rank(me, n.Id),
                        custom = n.Effects.Any(e => e.Kind == Fx.Behavior),
                        capstone = n.IsCapstone,
                        effects = n.Effects.Select(e => e.Kind.ToString()).Distinct().ToArray(),
                        text = n.Text
                    }).ToArray()
                }).ToArray()
            };
        }
    }
}
