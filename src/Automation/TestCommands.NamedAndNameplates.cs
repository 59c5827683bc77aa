/*
 * Answers automation test commands about named items and nameplates, each as a command string plus
 * JSON arguments. TryHandleNamed switches on the command and builds an anonymous result object.
 * Anything it does not handle goes to TryHandleSpellTrinkets, while TryHandleNameplates returns
 * false for unknown commands. CheckNamed (a per-definition audit) and DescribeNamed (a per-item
 * report) are the shared builders behind several commands. The commands act on the local player
 * `Me`, the loot window's entry list and the static proc logs, and any command that changes gear
 * calls StatCalculator.Invalidate and QuestRewards.Invalidate before values are read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with result set for every named_* command it knows; otherwise the result
        /// and return value come from TryHandleSpellTrinkets. Arguments are read with JToken casts,
        /// so a missing key gives null and the `??` defaults below take over.
        /// </summary>
        static bool TryHandleNamed(string cmd, JObject args, out object result)
        {
            // As an out parameter, result must be assigned before any return; each handled case
            // then overwrites it.
            result = null;
            switch (cmd)
            {
                case "named_list":
                    // A read-only snapshot of the drop scale, the extra procs, the reported
                    // problems and every definition; prefab is false while ObjectDB.instance is
                    // still null, whether or not the prefab exists.
                    result = new
                    {
                        dropBudget = NamedItems.DropScale,
                        procs = Specials.ExtraProcs.Select(p => new
                        {
                            id = p.Id, name = p.Name, trigger = p.Trigger, effect = p.Effect,
                            chance = p.Chance, icd = p.Icd, text = p.Text
                        }).ToArray(),
                        problems = NamedItems.Problems().ToArray(),
                        defs = NamedItems.All.Select(d => new
                        {
                            id = d.Id, name = d.Name, zone = d.Zone, tier = d.Tier,
                            rarity = d.Rarity.ToString(), job = d.ClassId, role = d.Role.ToString(),
                            @base = d.Base, kind = d.Kind, proc = d.Proc, onUse = d.OnUse, effect = d.EffectText,
                            budget = d.BudgetBonus, spell = d.OnUse != null ? Specials.FindOnUse(d.OnUse)?.Spell : null,
                            prefab = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(QuestRewards.PrefabName(d)) != null,
                            sources = d.Sources.Select(s => new { type = s.Type, id = s.Id, name = s.Name, chance = s.Chance }).ToArray()
                        }).ToArray()
                    };
                    return true;

                case "named_check":
                    // Runs CheckNamed on every definition, and each call creates, packs and
                    // unpacks a fresh item, so the cost grows with the size of the catalogue.
                    result = NamedItems.All.Select(CheckNamed).ToArray();
                    return true;

                case "named_give":
                {
                    // An unknown id throws, so the caller gets an error instead of a null result.
                    var d = NamedItems.Get((string)args["id"]) ?? throw new ArgumentException("no such named item");
                    // sourceLevels defaults to 0; a null item from Create throws instead of
                    // reaching the bags.
                    var item = QuestRewards.Create(d, (int?)args["sourceLevels"] ?? 0)
                        ?? throw new InvalidOperationException("could not create it (prefab missing?)");
                    // loot:true goes through the loot window; otherwise straight to the bags.
                    bool placed;
                    // Only an explicit true picks the loot window; null or false goes to the bags,
                    // and placed then reports whether AddItem found room, while the loot path
                    // always reports true.
                    if ((bool?)args["loot"] == true)
                    {
                        LootWindow.Add(item, Me.transform.position + Vector3.up);
                        placed = true;
                    }
                    else
                        placed = Me.GetInventory().AddItem(item);
                    result = new { placed, described = DescribeNamed(item) };
                    return true;
                }

                case "named_inspect":
                {
                    string id = (string)args["id"];
                    // Matches on the resolved definition id, or, when DefOf gives null, on the raw
                    // KeyNamed custom data, so items whose definition no longer resolves are still
                    // listed.
                    result = Me.GetInventory().GetAllItems()
                        .Where(i => (NamedItems.DefOf(i)?.Id ?? i.m_customData.GetValueOrDefault(NamedItems.KeyNamed)) == id)
                        .Select(DescribeNamed).ToArray();
                    return true;
                }

                case "named_equip":
                {
                    // Lets the verifier drive the real gear loadout and read back
                    // the derived values of the equipped named item.
                    string id = (string)args["id"];
                    // Only the first match is equipped, and unlike named_inspect there is no
                    // custom-data fallback, so an item whose definition does not resolve throws
                    // here.
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems()
                        .FirstOrDefault(i => NamedItems.DefOf(i)?.Id == id)
                        ?? throw new ArgumentException("not in the bags");
                    // Snapshot of the message counter, so MessagesSince(before) returns only
                    // messages produced by this equip.
                    int before = MessagesTotal;
                    JewelryKind jk = Jewelry.KindOf(item);
                    if (jk == JewelryKind.None)
                        Me.EquipItem(item, true);   // jewellery has its own panel rows so equip it there, not through the bag button
                    else
                        CharacterMenu.Equip(Me, jk == JewelryKind.Ring ? GearSlot.Ring1 : (jk == JewelryKind.Neck ? GearSlot.Neck : GearSlot.Trinket), item);
                    // Both caches are cleared after the equip so ItemFx, Sum and DescribeNamed
                    // below read the new loadout instead of stale values.
                    StatCalculator.Invalidate();
                    QuestRewards.Invalidate();
                    // What the item's intended effect fires at, and whether relics raise it.
                    var nd = NamedItems.DefOf(item);
                    bool hasFx = nd != null && nd.Effects.Count > 0;
                    // Priority: a parseable fx argument, then the definition's first effect, then
                    // AbilityCost. Example: fx "xyz" on an item with no effects fails TryParse and
                    // gives AbilityCost with key "".
                    Fx fx = Enum.TryParse<Fx>((string)args["fx"] ?? "", out var f) ? f : (hasFx ? nd.Effects[0].Kind : Fx.AbilityCost);
                    string key = (string)args["key"] ?? (hasFx ? nd.Effects[0].Key : "");
                    result = new
                    {
                        equipped = item.m_equipped || LootRoller.IsJewelryEquipped(item),
                        messages = MessagesSince(before),
                        described = DescribeNamed(item),
                        readsRelics = new { fx = fx.ToString(), key, value = QuestRewards.ItemFx(Me, fx, key), mastered = Classes.MasteryTrees.Sum(Me, fx, key) },
                        // Which special procs are live right now.
                        procs = Specials.ExtraProcs.Where(p => Specials.HasProc(Me, p.Id)).Select(p => p.Id).ToArray(),
                    };
                    return true;
                }

                case "named_remove":
                {
                    // Take every named item off: unequip it, then out of the bags
                    // and the loot window, then everything re-reads.
                    var have = Me.GetInventory().GetAllItems().Where(NamedItems.IsNamed).ToList();
                    foreach (var item in have)
                    {
                        // Unequip runs before removal so the gear slot is released before the item
                        // leaves the bags.
                        if (item.m_equipped) Me.UnequipItem(item, false);
                        item.m_customData.Remove("ValheimMMO.JewelrySlot");
                        Me.GetInventory().RemoveItem(item);
                    }
                    // Named items waiting in the loot window are dropped as well, and bumping
                    // Version marks the entry list as changed.
                    LootWindow.Entries.RemoveAll(e => NamedItems.IsNamed(e.Item));
                    LootWindow.Version++;
                    StatCalculator.Invalidate();
                    QuestRewards.Invalidate();
                    // The count covers bag items only; loot window entries removed above are not
                    // included.
                    result = new { removed = have.Count };
                    return true;
                }

                case "named_roll":
                {
                    // NamedItems.Roll many times, counting which named item each
                    // roll would have produced. Statistics, not anecdote.
                    string type = (string)args["type"] ?? "boss", id = (string)args["id"] ?? "Meadows";
                    // Clamped to 1..100000; kills 0 becomes 1, which also keeps the rate division
                    // below from dividing by zero.
                    int kills = Mathf.Clamp((int?)args["kills"] ?? 1000, 1, 100000);
                    // classes stays null when the argument is missing or is not an array.
                    var classes = (args["classes"] as JArray)?.Select(x => (string)x).ToList();
                    var counts = new Dictionary<string, int>();
                    for (int i = 0; i < kills; i++)
                    {
                        // Each iteration is an independent Roll with level argument 0 and the
                        // scale argument (default 1); a roll that yields nothing, or an item
                        // without a definition, adds no count.
                        var key = NamedItems.DefOf(NamedItems.Roll(type, id, classes, 0, (float?)args["scale"] ?? 1f))?.Id;
                        if (key != null) counts[key] = (counts.TryGetValue(key, out var c) ? c : 0) + 1;
                    }
                    // Expected chances cover only definitions at or below LootRoller.MaxOpenTier
                    // with a positive ChanceOf for this source type and id, keyed by definition
                    // id.
                    var exp = NamedItems.All.Where(d => d.Tier <= LootRoller.MaxOpenTier).Select(d =>
                    {
                        float w = 0; foreach (var s in d.Sources) if (s.Type == type && s.Id == id) w = Math.Max(w, s.Chance);
                        return new { d.Id, chance = NamedItems.ChanceOf(d, type, id) };
                    }).Where(x => x.chance > 0).ToDictionary(x => x.Id, x => x.chance);
                    result = new
                    {
                        type, id, kills, namedDrops = counts, total = counts.Values.Sum(),
                        rate = (float)counts.Values.Sum() / kills, expectedRate = exp
                    };
                    return true;
                }

                case "named_kill":
                {
                    // The real per-kill roll: many simulated kills by the local
                    // player; the tier for the kill reports separately.
                    var info = new KillInfo
                    {
                        Prefab = (string)args["prefab"] ?? "Greydwarf",
                        Name = (string)args["name"] ?? "",
                        Level = (int?)args["level"] ?? 5,
                        Rank = (int?)args["rank"] ?? 1,
                        Boss = (bool?)args["boss"] ?? false,
                        MaxHealth = 100f, XpMultiplier = 1f, Position = Me.transform.position
                    };
                    int kills = Mathf.Clamp((int?)args["kills"] ?? 1000, 1, 100000);
                    int named = 0; var counts = new Dictionary<string, int>();
                    for (int i = 0; i < kills; i++)
                    {
                        // The same KillInfo is reused for every call; kills that yield no named
                        // item are skipped and counted only in the denominator.
                        var id = NamedItems.DefOf(NamedItems.OnKill(Me, info))?.Id;
                        if (id == null) continue;
                        // The first write seeds a new id at 0 and the next line adds one, so each
                        // drop raises its id's count by exactly one.
                        named++; counts[id] = counts.TryGetValue(id, out var c) ? c : 0;
                        counts[id]++;
                    }
                    result = new
                    {
                        kills, named, rate = (float)named / kills, tiers = counts,
                        tierForKill = LootRoller.TierForKill(info)
                    };
                    return true;
                }

                case "named_rarity":
                {
                    // The real per-kill ladder, statistically: roll the rarity
                    // many times and report the spread.
                    int level = (int?)args["level"] ?? 40;
                    // Sample size clamped to 100..1000000.
                    int n = Mathf.Clamp((int?)args["n"] ?? 20000, 100, 1000000);
                    // The integer is cast straight to MobRank, so the default 0 means the enum's
                    // zero member.
                    var rank = (MobRank)((int?)args["rank"] ?? 0);
                    bool boss = (bool?)args["boss"] ?? false;
                    // One bucket per Rarity value, indexed by its integer (0 to 4).
                    int[] counts = new int[5];
                    for (int i = 0; i < n; i++) counts[(int)LootRoller.RollRarity(level, rank, boss)]++;
                    result = new
                    {
                        level, rank = rank.ToString(), boss, n,
                        chances = Enumerable.Range(0, counts.Length).Select(k => new { s = ((Rarity)k).ToString(), v = (float)counts[k] / n })
                            .ToDictionary(x => x.s, x => x.v)
                    };
                    return true;
                }

                case "named_quest":
                {
                    // The quest id defaults to h_meadows_leader, and an unknown id throws.
                    var q = QuestManager.Get((string)args["id"] ?? "h_meadows_leader")
                        ?? throw new ArgumentException("no such quest");
                    result = new
                    {
                        id = q.id, title = q.title,
                        choices = q.rewardChoice.ToArray(),
                        gear = q.rewardGear.Select(g => g.rarity + " tier " + g.tier).ToArray(),
                        // Which offered rewards are named quest items.
                        offeredNamed = Player.m_localPlayer != null
                            ? q.rewardChoice.Where(id =>
                            {
                                // Keeps the text after the last ':' and strips the prefab prefixes
                                // to get a definition id. Example: "x:MMO_Named_Foo" becomes
                                // "Foo".
                                var tail = id.Substring(id.LastIndexOf(':') + 1).Replace("MMO_Named_", "").Replace("MMO_Nm", "");
                                var d = NamedItems.Get(tail);
                                // A reward counts only if it resolves to a definition that lists a
                                // quest source.
                                return d != null && d.Sources.Any(s => s.Type == "quest");
                            }).ToArray()
                            : null
                    };
                    return true;
                }

                case "named_procs":
                    // Both logs are copied with ToArray; active joins proc and on-use ids and
                    // keeps those Buffs.IsActive reports as running.
                    result = new
                    {
                        procs = Specials.ProcLog.ToArray(),
                        named = NamedItems.Log.ToArray(),
                        absorb = Math.Round(Combat.AbsorbLeft, 1),
                        active = Specials.ExtraProcs.Select(p => p.Id)
                            .Concat(Specials.ExtraOnUses.Select(u => u.Id))
                            .Where(Buffs.IsActive).ToArray()
                    };
                    return true;

                case "named_procs_clear":
                    // Clearing both logs lets a later named_procs show only what fired after this
                    // point.
                    Specials.ProcLog.Clear();
                    NamedItems.Log.Clear();
                    result = new { ok = true };
                    return true;
            }
            // Unhandled commands fall through, so TryHandleSpellTrinkets decides both the return
            // value and the result.
            return TryHandleSpellTrinkets(cmd, args, out result);
        }

        /// <summary>
        /// Audits one definition: creates the item at sourceLevels 0 and returns early with created
        /// false on failure. Otherwise it round-trips the item through ItemCodec, renders the
        /// tooltip, compares the item's stat value with a plain drop of the same piece and tier,
        /// and probes which class may use it.
        /// </summary>
        static object CheckNamed(QuestRewards.Def d)
        {
            ItemDrop.ItemData item = QuestRewards.Create(d, 0);
            if (item == null)
                return new { id = d.Id, created = false };

            // Pack/unpack through the item codec.
            var pack = ItemCodec.Pack(item);
            // The bytes go into a new ZPackage, so Unpack reads only the serialised data and not
            // the live item.
            var bytes = pack.GetArray();
            var back = ItemCodec.Unpack(new ZPackage(bytes));

            string tip = "";
            // A tooltip failure is caught so one bad item does not abort named_check; the error
            // text then becomes tip, and the tooltip checks below run against it.
            try { tip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel, -1)); }
            catch (Exception e) { tip = "tooltip failed: " + e.Message; }

            int t = d.Tier;
            // Expected level is the tier's level plus 2 per rarity step. Example: a rarity whose
            // enum value is 3 adds 6.
            int expected = Zones.ItemLevelForTier(t) + 2 * (int)d.Rarity;
            // Stat value is the sum over every stat of its amount times its LootRoller.StatCost,
            // so it is directly comparable with twinValue.
            float value = Enumerable.Range(0, StatSheet.Count)
                .Sum(s => LootRoller.GetItemStat(item, (StatType)s) * LootRoller.StatCost((StatType)s));
            // The same kind of piece built as a plain drop, to compare value against.
            string kindProbe = d.Kind == "neck" ? "MMO_Necklace"
                             : d.Kind == "ring" ? "MMO_Ring"
                             : d.Kind == "trinket" ? "MMO_Trinket" : d.Base;
            // A definition with no role builds its twin as Melee; a null twin is valued at 0.
            ItemDrop.ItemData twin = LootRoller.MakeGear(kindProbe, t, d.Rarity,
                d.Role == ItemRole.None ? ItemRole.Melee : d.Role);
            float twinValue = twin == null ? 0 : Enumerable.Range(0, StatSheet.Count)
                .Sum(s => LootRoller.GetItemStat(twin, (StatType)s) * LootRoller.StatCost((StatType)s));
            // Null when there is no ClassId and the item is role-free, a weapon or a shield.
            // Otherwise it is the first listed class that differs from ClassId and, when ClassId
            // is null, whose role differs from the item's. Example: ClassId "ranger" gives
            // "warrior".
            string classProblem = d.ClassId == null && (d.Role == ItemRole.None || item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) ? null
                : new[] { "warrior", "ranger", "runeguard", "volva", "stormcaller" }
                    .FirstOrDefault(c => c != d.ClassId && (d.ClassId != null || ItemRoles.RoleOfClass(c) != d.Role));

            return new
            {
                id = d.Id,
                created = true,
                prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                name = Localization.instance.Localize(item.m_shared.m_name),
                rarity = LootRoller.GetRarity(item).ToString(),
                itemLevel = LootRoller.ItemLevel(item), expectedLevel = expected,
                statTotal = Math.Round(value, 1), sameTierBase = Math.Round(LootRoller.Budget(expected, item), 1),
                // A named item and a plain drop of the same piece at the same tier,
                // valued on the same price table.
                sameTierValue = Math.Round(twinValue, 1),
                runsDry = Reforge.BudgetProblem(item),
                jewelrySlot = Jewelry.KindOf(item).ToString(),
                // Claimed-ness is a property of this one item, not its id.
                bound = Binding.Get(item).ToString(),
                // The definition id and reforge state must survive the packed copy.
                stateSurvived = back != null && NamedItems.DefOf(back)?.Id == d.Id
                    && Reforge.Signature(back) == Reforge.Signature(item),
                tooltipNamed = tip.Contains("Named item"),
                tooltipSource = tip.Contains(d.Sources.Any(s => s.Type == "quest") ? "Quest reward" : "Drops from"),
                tooltipEffect = d.EffectText != null ? tip.Contains(d.EffectText) : d.Proc != null ? tip.Contains(Specials.FindProc(d.Proc)?.Text ?? "?") : d.OnUse != null && tip.Contains(Specials.FindOnUse(d.OnUse)?.Text ?? "?"),
                // An explicit ClassId is the owner; otherwise the class follows the role.
                usableByOwner = ItemRoles.CanNeed(item,
                    d.ClassId ?? (d.Role == ItemRole.Ranged ? "ranger" : d.Role == ItemRole.Caster ? "volva" : "warrior")),
                otherClassCanUse = classProblem != null && ItemRoles.CanNeed(item, classProblem),
                otherClass = classProblem,
                isNamed = NamedItems.IsNamed(item)
            };
        }

        /// <summary>
        /// Builds a read-only report of one item. The first stat with a positive value is the one
        /// passed to CanReroll, and canReroll and canRaise are null when there is no local player.
        /// </summary>
        static object DescribeNamed(ItemDrop.ItemData i)
        {
            var def = NamedItems.DefOf(i);
            string tip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(i, i.m_quality, false, Game.m_worldLevel, -1));
            // FirstOrDefault on an enum yields its zero value when the item has no positive stat.
            var stat = Enumerable.Range(0, StatSheet.Count).Select(s => (StatType)s)
                .FirstOrDefault(s => LootRoller.GetItemStat(i, s) > 0);
            return new
            {
                id = def?.Id, jobId = def?.ClassId, prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "",
                name = Localization.instance.Localize(i.m_shared.m_name),
                rarity = LootRoller.GetRarity(i).ToString(),
                itemLevel = LootRoller.ItemLevel(i), tier = i.m_shared.m_maxQuality,
                // Every stat the item carries, with its value.
                stats = Enumerable.Range(0, StatSheet.Count).Where(s => LootRoller.GetItemStat(i, (StatType)s) > 0)
                    .ToDictionary(s => ((StatType)s).ToString(), s => LootRoller.GetItemStat(i, (StatType)s)),
                proc = i.m_customData.TryGetValue("ValheimMMO.Proc", out var pr) ? pr : null,
                onUse = i.m_customData.TryGetValue("ValheimMMO.OnUse", out var ou) ? ou : null,
                bound = Binding.Get(i).ToString(), boundTo = Binding.BoundTo(i),
                rerollus = Reforge.BudgetProblem(i),
                jewelrySlot = Jewelry.KindOf(i).ToString(),
                canReroll = Player.m_localPlayer != null ? Reforge.CanReroll(Player.m_localPlayer, i, stat) : null,
                // Whether this piece can be raised a level.
                canRaise = Player.m_localPlayer != null ? Reforge.CanRaise(Player.m_localPlayer, i) : null,
                tooltip = tip
            };
        }
        // --- Nameplates ---

        static bool TryHandleNameplates(string cmd, JObject args, out object result)
        {
            // Returns false for unknown commands, with no further fallback, unlike TryHandleNamed.
            result = null;
            switch (cmd)
            {
                // Each toggle changes only when its key is present, and the result echoes all
                // three current values either way.
                case "nameplate_set":
                    // Client-side toggles for which friendly plates are drawn.
                    if (args["alwaysFriendlyPlayers"] != null) Nameplates.AlwaysFriendlyPlayers = (bool)args["alwaysFriendlyPlayers"];
                    if (args["party"] != null) Nameplates.PartyPlates = (bool)args["party"];
                    if (args["guild"] != null) Nameplates.GuildPlates = (bool)args["guild"];
                    result = new { alwaysFriendlyPlayers = Nameplates.AlwaysFriendlyPlayers,
                        party = Nameplates.PartyPlates, guild = Nameplates.GuildPlates };
                    return true;
                case "player_badge":
                    // The same BadgeOf the nameplate draws with, for every player in view.
                    result = Character.GetAllCharacters().OfType<Player>().Select(pl => {
                        Nameplates.BadgeOf(pl, out var pb, out var prn);
                        return new { name = pl.GetPlayerName(), isLocal = pl == Player.m_localPlayer,
                            badge = pb, rankNumber = prn }; }).ToArray();
                    return true;
                case "nameplates":
                    // The plates currently shown, with their on-screen placement.
                    var cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                    // Health is read live from the plate's character, while max HP, position and
                    // depth come from the plate's stored values; coordinates are rounded to one
                    // decimal.
                    var shown = Nameplates.Shown().Select(p => new { ref_ = p.NameLine, level = p.Level, hp = p.Who.GetHealth(),
                        maxHp = p.MaxHp, boss = p.Boss, friendly = p.Friendly, mine = p.Mine, job = p.ClassName,
                        hpText = p.HpText,
                        x = Math.Round(p.X, 1), y = Math.Round(p.Y, 1), depth = Math.Round(p.Depth, 1), onScreen = p.OnScreen }).ToArray();
                    // pairedNow is the number of plates shown right now, reported next to the
                    // configured display settings.
                    result = new { enabled = Nameplates.Enabled, range = Nameplates.Range, onlyHurt = Nameplates.OnlyHurt,
                        barWidth = Nameplates.BarWidth, barHeight = Nameplates.BarHeight, scale = Nameplates.Scale,
                        healthText = Nameplates.HealthText,
                        showLevel = Nameplates.ShowLevel, showName = Nameplates.ShowName,
                        showFriendly = Nameplates.ShowFriendly, alwaysFriendlyPlayers = Nameplates.AlwaysFriendlyPlayers,
                        party = Nameplates.PartyPlates, guild = Nameplates.GuildPlates,
                        pairedNow = shown.Length, of = 20, shown };
                    return true;
            }
            return false;
        }
    }
}
