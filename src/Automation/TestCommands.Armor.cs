/*
 * Answers armour-related test commands by name: the command string picks a case, fields are read
 * from the JSON args, and an anonymous result object is filled for the caller to serialise. Some
 * cases only read game state: armour tables, tooltips, quest status and class kits. Others change
 * it: they roll loot in bulk, set test stat bonuses, damage the player, set gold and quest
 * progress, or toggle the armour-weight config. State carries across calls. armor_calc leaves
 * bonuses in StatCalculator.TestBonus until armor_clear resets them. starter_kit_reset fills
 * KitTakenOff and _kitHad, and starter_kit_restore reads and empties them, so reset must run
 * before restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Party;
using ValheimMMO.Pvp;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.World;
using Jotunn.Managers;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>Armour weights: what the game holds, per class, and whether a
        /// plate piece actually carries the armour its tooltip advertises.</summary>
        static bool TryHandleArmor(string cmd, JObject args, out object result)
        {
            // Stays null for any command that is not handled here.
            result = null;
            switch (cmd)
            {
                case "armor_info":
                {
                    var db = ObjectDB.instance;
                    // Counts table entries per weight, keyed by the weight's name, e.g. three
                    // plate prefabs give an entry with the value 3.
                    var byWeight = ArmorWeights.AllEntries.GroupBy(kv => kv.Value.ToString())
                        .ToDictionary(g => g.Key, g => g.Count());
                    var missing = new List<string>();
                    int weighted = 0;
                    // With no ObjectDB loaded the scan is skipped, and weighted stays 0 and
                    // planted stays empty.
                    if (db != null)
                        foreach (var go in db.m_items.Where(g => g != null && (g.name.StartsWith("MMO_QuestReward_")
                            || g.name.StartsWith("MMO_Named_") || g.name.StartsWith("MMO_Legendary_"))))
                        {
                            // Only quest-reward, named and legendary prefabs are scanned; a fresh
                            // item is built from each so the weight and class checks see real item
                            // data.
                            var item = ItemCodec.NewItem(go.name);
                            if (item == null || !ArmorWeights.IsWeighted(item)) continue;
                            weighted++;
                            // The class comes from the legendary definition first and falls back
                            // to the quest-reward definition; items with neither are counted as
                            // weighted but never checked.
                            var cl = Legendaries.DefOf(item)?.ClassId ?? QuestRewards.DefOf(item)?.ClassId;
                            // A piece lands in the planted list when its own class's rules block
                            // its armour type, i.e. a reward that its owner could not wear.
                            if (cl != null && ArmorWeights.BlocksType(ClassRegistry.Get(cl), item))
                                missing.Add($"{go.name} ({cl}, {ArmorWeights.Of(item)})");
                        }
                    // armorTable and planted come from the scan above; the remaining fields are
                    // read straight from the loot, class and migration code.
                    result = new
                    {
                        enabled = ArmorWeights.Enabled,
                        armorTable = byWeight,
                        missing = ArmorWeights.Missing(db).ToArray(),
                        assignments = ArmorClasses.ToDictionary(c => c, c => ClassRegistry.Get(c)?.Armor.ToString()),
                        kinds = ArmorClasses.ToDictionary(c => c, c => ArmorWeights.KindsText(ClassRegistry.Get(c))),
                        openZones = OpenZones.Closed(28),
                        weightedArmourPieces = weighted,
                        planted = missing.ToArray(),
                        roleKinds = new[] { ItemRole.Melee, ItemRole.Ranged, ItemRole.Caster }
                            .ToDictionary(r => r.ToString(), r => ArmorWeights.KindsOfRole(r).ToString()),
                        costs = new
                        {
                            armorPct = LootRoller.StatCost(StatType.ArmorPct),
                            resist = LootRoller.StatCost(StatType.FireRes),
                            crit = LootRoller.StatCost(StatType.Crit),
                            dmg = LootRoller.StatCost(StatType.FireDmg),
                            flatArmor = LootRoller.StatCost(StatType.Armor),
                        },
                        caps = new { resist = 12f, ceil = 50f },
                        migration = ArmorMigration.Log.ToArray(),
                    };
                    return true;
                }
                case "armor_weight":
                {
                    // Is this prefab's weight what the tooltip says it is?
                    string prefab = (string)args["prefab"];
                    // An unknown prefab throws instead of returning a result, so the failure
                    // reaches the caller as an error.
                    var it = ItemCodec.NewItem(prefab) ?? throw new ArgumentException($"no item '{prefab}'");
                    result = new
                    {
                        prefab,
                        weight = ArmorWeights.Of(it).ToString(),
                        tableLook = ArmorWeights.Lookup(prefab)?.ToString(),
                        allows = ArmorClasses.ToDictionary(c => c, c => ArmorWeights.Allows(ClassRegistry.Get(c), ArmorWeights.Of(it))),
                        assignable = ArmorClasses.ToDictionary(c => c, c => !ArmorWeights.BlocksType(ClassRegistry.Get(c), it)),
                        roles = new[] { ItemRole.Melee, ItemRole.Ranged, ItemRole.Caster }
                            .ToDictionary(r => r.ToString(), r => ArmorWeights.RoleCanWear(r, ArmorWeights.Of(it))),
                        tooltip = Regex.IsMatch(it.GetTooltip(), "(Plate|Mail|Leather|Cloth) armor</color>"),
                    };
                    return true;
                }
                case "armor_roll":
                {
                    string prefab = (string)args["prefab"];
                    // Rarity defaults to Epic; the name is matched case-insensitively, and an
                    // unknown name makes Enum.Parse throw.
                    var rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Epic", true);
                    // Tier defaults to 3, and the sample size defaults to 100 and is capped at
                    // 500, so a count of 1000 still rolls 500 items.
                    int tier = (int?)args["tier"] ?? 3, n = Math.Min(500, (int?)args["count"] ?? 100);
                    // A missing or unknown role falls back to ItemRole.None instead of throwing.
                    var role = Enum.TryParse((string)args["role"] ?? "", true, out ItemRole r) ? r : ItemRole.None;
                    var kinds = new List<object>();
                    var rolled = new Dictionary<string, int>();
                    int strays = 0; float worst = 0; int problems = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // A new item is built each pass so every roll starts from the bare prefab
                        // instead of stacking on the previous one.
                        var item = ItemCodec.NewItem(prefab) ?? throw new ArgumentException($"no item '{prefab}'");
                        LootRoller.ApplyRarity(item, rarity, tier, role, null, true, true);
                        var stats = new Dictionary<string, float>();
                        float cost = 0;
                        for (int st = 0; st < StatSheet.Count; st++)
                        {
                            // Every stat index up to StatSheet.Count is read, but only positive
                            // values count towards cost, the per-item stats and the rolled tally.
                            float v = LootRoller.GetItemStat(item, (StatType)st);
                            if (v <= 0) continue;
                            stats[((StatType)st).ToString()] = v;
                            cost += v * LootRoller.StatCost((StatType)st);
                            // rolled counts how many of the n items got each stat, not the sum of
                            // its values.
                            rolled[((StatType)st).ToString()] = (rolled.TryGetValue(((StatType)st).ToString(), out var c) ? c : 0) + 1;
                        }
                        // The budget is taken at the tier's item level plus two levels per step of
                        // the Rarity enum, so one rarity step up raises the level by 2.
                        float budget = LootRoller.Budget(Zones.ItemLevelForTier(tier) + 2 * (int)rarity, item);
                        string problem = Reforge.BudgetProblem(item, false);
                        if (problem != null) problems++;
                        var rl = ItemRoles.RoleOf(item);
                        // An item counts as a stray when the role it ended up with cannot wear its
                        // armour weight.
                        if (!ArmorWeights.RoleCanWear(rl, ArmorWeights.Of(item))) strays++;
                        // worst keeps the highest cost-to-budget ratio seen; e.g. cost 45 against
                        // budget 50 gives 0.9, and the 0.01 floor avoids dividing by a zero
                        // budget.
                        worst = Math.Max(worst, cost / Math.Max(0.01f, budget));
                        // Only the first six rolls are kept in full as samples; all n still count
                        // towards the totals.
                        if (kinds.Count < 6) kinds.Add(new { stats, role = rl.ToString(),
                            cost = Math.Round(cost, 1), budget = Math.Round(budget, 1), reforge = problem });
                    }
                    result = new
                    {
                        prefab, n, rolled,
                        reforgeProblems = problems,
                        strayRings = strays,
                        worstUsed = Math.Round(worst, 3),
                        kinds,
                    };
                    return true;
                }
                case "armor_loot":
                {
                    // Role is required: a missing role gives Enum.Parse a null, which throws.
                    var role = (ItemRole)Enum.Parse(typeof(ItemRole), (string)args["role"], true);
                    var rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                    // Defaults are tier 3 and 300 rolls, capped at 2000; count in the result is
                    // this requested n, not the number of armour pieces.
                    int tier = (int?)args["tier"] ?? 3, n = Math.Min(2000, (int?)args["count"] ?? 300);
                    var byCost = new Dictionary<string, int>();
                    var byName = new Dictionary<string, int>();
                    int pieces = 0, withPct = 0, withResist = 0;
                    for (int i = 0; i < n; i++)
                    {
                        var item = LootRoller.CreateGear(tier, rarity, role);
                        // Drops that are null or carry no armour weight are skipped, so pieces can
                        // be well below n.
                        if (item == null || !ArmorWeights.IsWeighted(item)) continue;
                        pieces++;
                        // byCost is keyed by the weight name of each piece, giving how many drops
                        // fell into each weight.
                        string k = ArmorWeights.Of(item).ToString(); byCost[k] = (byCost.TryGetValue(k, out var c1) ? c1 : 0) + 1;
                        string nm = item.m_dropPrefab != null ? item.m_dropPrefab.name : "?";
                        byName[nm] = (byName.TryGetValue(nm, out var c2) ? c2 : 0) + 1;
                        if (LootRoller.GetItemStat(item, StatType.ArmorPct) > 0) withPct++;
                        // withResist counts pieces that have any positive stat from
                        // LootRoller.ResistStats.
                        if (StatSheet.IsResistance(StatType.FireRes) && LootRoller.ResistStats.Any(rs => LootRoller.GetItemStat(item, rs) > 0)) withResist++;
                    }
                    result = new { role = role.ToString(), tier, count = n, pieces, byCost, byName, withPct, withResist };
                    return true;
                }
                case "armor_calc":
                {
                    // Reset first: an earlier failed call must not leave bonuses
                    // lying around to throw off the rest.
                    StatCalculator.TestBonus.Values[20] = 0;
                    // Every resistance bonus is zeroed before the args are applied, so a stat left
                    // out of this call reads as zero and not as an earlier call's value.
                    foreach (var s2 in LootRoller.ResistStats) StatCalculator.TestBonus[s2] = 0;
                    // Arg names are matched to StatType case-insensitively; only ArmorPct and
                    // resistance stats are applied, other names are ignored, and a non-numeric
                    // value throws on the float cast.
                    foreach (var p in args.Properties())
                        if (Enum.TryParse(p.Name, true, out StatType ws) && (ws == StatType.ArmorPct || StatSheet.IsResistance(ws)))
                            StatCalculator.TestBonus[ws] = (float)p.Value;
                    // Invalidating after the writes lets the StatCalculator.Get call below reflect
                    // the bonuses just set.
                    StatCalculator.Invalidate();
                    var body = Me.GetBodyArmor();
                    // 100 of each, through the real resistance code.
                    var hit = new HitData();
                    // At 100 per type, each value left after Resistances.Apply reads directly as
                    // the percentage that gets through, e.g. 75 means a quarter was resisted.
                    hit.m_damage.m_fire = hit.m_damage.m_frost = hit.m_damage.m_lightning = hit.m_damage.m_poison = hit.m_damage.m_spirit = hit.m_damage.m_slash = 100;
                    // The hit is changed in place, so the result reads the reduced damage back
                    // from the same HitData.
                    Resistances.Apply(Me, hit);
                    var s = StatCalculator.Get(Me);
                    result = new
                    {
                        bodyArmor = body,
                        armorMultiplier = StatCalculator.ArmorMultiplier(s),
                        armorPct = s[StatType.ArmorPct],
                        fire = hit.m_damage.m_fire, frost = hit.m_damage.m_frost,
                        lightning = hit.m_damage.m_lightning, poison = hit.m_damage.m_poison, spirit = hit.m_damage.m_spirit, slash = hit.m_damage.m_slash,
                    };
                    return true;
                }
                case "armor_hit":
                {
                    var me = Me;
                    // Health is filled first so lost is measured from full health each time, not
                    // from where an earlier hit left it.
                    me.SetHealth(me.GetMaxHealth());
                    var hit = new HitData();
                    // Each damage type defaults to 0 when its arg is absent, so only the named
                    // types strike.
                    hit.m_damage.m_fire = (float?)args["fire"] ?? 0;
                    hit.m_damage.m_frost = (float?)args["frost"] ?? 0;
                    hit.m_damage.m_lightning = (float?)args["lightning"] ?? 0;
                    hit.m_damage.m_poison = (float?)args["poison"] ?? 0;
                    hit.m_damage.m_spirit = (float?)args["spirit"] ?? 0;
                    hit.m_damage.m_slash = (float?)args["slash"] ?? 0;
                    hit.m_point = me.transform.position;
                    hit.m_dir = Vector3.forward;
                    // No push force, so the hit moves the player only by damage and not by
                    // knockback.
                    hit.m_pushForce = 0;
                    float before = me.GetHealth();
                    me.Damage(hit);
                    result = new { before, after = me.GetHealth(), lost = before - me.GetHealth() };
                    return true;
                }
                case "armor_switch":
                {
                    // Without an on arg the config is left alone and the call only reports the
                    // current state.
                    if (args["on"] != null) Plugin.ArmorWeightsRule.Value = (bool)args["on"];
                    result = new { enabled = ArmorWeights.Enabled };
                    return true;
                }
                case "armor_clear":
                {
                    // Clears the resistance and ArmorPct bonuses that armor_calc sets, and
                    // invalidates so later stat reads no longer include them.
                    foreach (var s in LootRoller.ResistStats) StatCalculator.TestBonus[s] = 0;
                    StatCalculator.TestBonus[StatType.ArmorPct] = 0;
                    StatCalculator.Invalidate();
                    result = new { ok = true };
                    return true;
                }
                case "armor_state":
                {
                    var me5 = Me;
                    result = new
                    {
                        cls = ClassRegistry.Of(me5)?.Id,
                        migrated = ArmorMigration.Done(me5),
                        notice = me5.m_customData.TryGetValue("ValheimMMO.ArmorNotice", out var n5) ? n5 : null,
                        // What is actually worn now, so the test can see the swap.
                        worn = me5.GetInventory().GetAllItems().Where(i => i.m_equipped && ArmorWeights.IsWeighted(i))
                            .Select(i => new { prefab = i.m_dropPrefab?.name, weight = ArmorWeights.Of(i).ToString() }).ToArray(),
                        bodyArmor = me5.GetBodyArmor(),
                    };
                    return true;
                }
                case "armor_pvp":
                {
                    // The sample fights' kits: a class's helm, chest, and legs.
                    string cls = (string)args["cls"];
                    // Only non-weapon entries in the helmet, chest or legs slots are kept; the
                    // slot string picks the item type the weight lookup is given.
                    var kit = PvpGear.For(cls).Where(e => !e.Weapon && (e.Slot == "helmet" || e.Slot == "chest" || e.Slot == "legs"))
                        .Select(e => new { prefab = e.Prefab, slot = e.Slot,
                            weight = ArmorWeights.OfPrefab(e.Prefab, e.Slot == "helmet" ? ItemDrop.ItemData.ItemType.Helmet : e.Slot == "chest" ? ItemDrop.ItemData.ItemType.Chest : ItemDrop.ItemData.ItemType.Legs).ToString() }).ToArray();
                    result = new { cls, kit };
                    return true;
                }
                case "plate_state":
                {
                    var me = Me;
                    // Runeguards use the cg_plate quest; every other class, and a player with no
                    // class, uses cw_plate.
                    string plateId = ClassRegistry.Of(me)?.Id == "runeguard" ? "cg_plate" : "cw_plate";
                    var q = QuestManager.Get(plateId);
                    result = new
                    {
                        cls = ClassRegistry.Of(me)?.Id,
                        armor = ArmorWeights.PlateLearned(me),
                        quest = plateId, status = q == null ? null : QuestManager.StatusOf(me, q).ToString(),
                        gold = q?.costGold, level = q?.minLevel, xp = q?.xpLevels, reward = q?.rewardProficiency,
                        playerGold = Gold.Get(me),
                        kinds = ArmorWeights.KindsText(ClassRegistry.Of(me), ArmorWeights.PlateLearned(me)),
                    };
                    return true;
                }
                case "plate_turnin":
                {
                    var me = Me;
                    string plateId = ClassRegistry.Of(me)?.Id == "runeguard" ? "cg_plate" : "cw_plate";
                    var q = QuestManager.Get(plateId) ?? throw new ArgumentException("no plate quest for this class");
                    // forget drops the learned plate proficiency and then carries on to the
                    // turn-in; forgetOnly drops it and returns without touching gold or quests.
                    if ((bool?)args["forget"] ?? false) me.m_customData.Remove("ValheimMMO.ProfPlate");
                    if ((bool?)args["forgetOnly"] ?? false)
                    {
                        me.m_customData.Remove("ValheimMMO.ProfPlate");
                        result = new { plate = ArmorWeights.PlateLearned(me) };
                        return true;
                    }
                    // Both preconditions are set, not assumed: these tests run in
                    // sequence on one server, so the last test's state is this one's.
                    long gold = (long?)args["gold"] ?? 0, before = Gold.Get(me);
                    if (gold > before) Gold.Add(me, gold - before, false); else Gold.TrySpend(me, before - gold);
                    var state = QuestState.Get(me);
                    // Taking the quest out of Done and marking it active with every objective's
                    // full count lets it be turned in again whatever state earlier tests left.
                    state.Done.Remove(plateId);
                    state.Active[plateId] = q.objectives.Select(o => o.count).ToArray();   // delivery: zero left
                    // Gold, status, spirit state, raid flag and level are captured before TurnIn,
                    // so the result shows the state the turn-in was judged on.
                    long playerGold = Gold.Get(me);
                    var status = QuestManager.StatusOf(me, q).ToString();
                    bool dead = DeathSystem.IsSpirit(me);
                    bool raid = PartyManager.IsRaid;
                    int lvl = ProgressionData.Get(me).Level;
                    bool ok = QuestManager.TurnIn(me, q);
                    result = new { ok, plate = ArmorWeights.PlateLearned(me), playerGold = Gold.Get(me), playerGoldBefore = playerGold,
                        doneAfter = state.Done.Contains(plateId), status, dead, raid, level = lvl, minLevel = q.minLevel };
                    return true;
                }
                case "plate_equip":
                {
                    var me = Me;
                    var it = ItemCodec.NewItem((string)args["prefab"]) ?? throw new ArgumentException("no such item");
                    // The item is in the inventory only while the equip check runs and is removed
                    // afterwards, so the inventory is unchanged after the call.
                    me.GetInventory().AddItem(it);
                    bool allowed = Proficiency.AllowEquip(me, it);
                    result = new { allowed, why = allowed ? null : ArmorWeights.Why(ClassRegistry.Of(me), it),
                        weight = ArmorWeights.Of(it).ToString() };
                    me.GetInventory().RemoveItem(it);
                    return true;
                }
                case "reward_rule":
                {
                    var me = Me;
                    string cls = ClassRegistry.Of(me)?.Id;
                    // Each quest with a gear choice is sampled five times unless runs says
                    // otherwise.
                    int runs = (int?)args["runs"] ?? 5;
                    int cases = 0, namedGear = 0, byGear = 0;
                    foreach (var q in QuestManager.Db.quests.Where(QuestManager.HasGearChoice).ToList())
                    {
                        for (int run = 0; run < runs; run++)
                        {
                            // Stored choices are cleared before each draw, so every run produces
                            // its own reward set; quests that offer nothing are not counted as
                            // cases.
                            QuestManager.ClearChoices(me, q);
                            var rewards = QuestManager.GearChoices(me, q); if (rewards.Count == 0) continue;
                            cases++;
                            // namedGear counts runs where no offered reward is reforgeable gear;
                            // byGear counts individual rewards carrying ArmorPct.
                            if (!rewards.Any(Reforge.IsGear)) namedGear++;
                            byGear += rewards.Count(it => LootRoller.GetItemStat(it, StatType.ArmorPct) > 0);
                        }
                    }
                    result = new { cls, cases, namedGear, byGear };
                    return true;
                }
                case "armor_server_check":
                {
                    var rewardPiece = ItemCodec.NewItem((string)args["prefab"]) ?? throw new ArgumentException("no such item");
                    // Builds a level 25 save summary for the given class, holding the plate
                    // proficiency key only when asked; before and after are separate objects.
                    Func<bool, SaveSummary> day = plate => new SaveSummary { Level = 25,
                        ClassId = (string)args["cls"], Custom = plate ? new Dictionary<string, string> { { "ValheimMMO.ProfPlate", "1" } } : new Dictionary<string, string>() };
                    var before = day((bool?)args["plateBefore"] ?? false);
                    var after = day((bool?)args["plate"] ?? false);
                    // Only the after summary gets the plate quest marked done, with the quest id
                    // chosen by the same runeguard rule as above.
                    if ((bool?)args["quest"] ?? false) after.QuestsDone.Add((string)args["cls"] == "runeguard" ? "cg_plate" : "cw_plate");
                    // The piece is tagged for the Shoulders slot unless a slot is given; after
                    // always wears it, while before wears it only when wasWorn is set.
                    rewardPiece.m_customData["ValheimMMO.JewelrySlot"] = (string)args["slot"] ?? "Shoulders";
                    after.Equipped.Add(rewardPiece);
                    if (((bool?)args["wasWorn"] ?? false)) before.Equipped.Add(rewardPiece);
                    string problem = ProgressionGuard.ArmorProblem(before, after);
                    result = new { problem, weight = ArmorWeights.Of(rewardPiece).ToString() };
                    return true;
                }
                case "armor_migrate_sim":
                    return RunArmorMigrateSim(args, out result);
                case "starter_kit_sim":
                    return RunStarterKitSim(args, out result);
                case "starter_kit_offer":
                {
                    string name = (string)args["name"] ?? throw new ArgumentException("name");
                    // A peer of 0 means the named player was not found, and the call fails.
                    long peer = ServerPlayers.PeerOf(name);
                    if (peer == 0) throw new InvalidOperationException(name + " is not in the world");
                    var server = CharacterServer.ByName(name) ?? throw new InvalidOperationException("no record for " + name);
                    // Forgetting the earlier send and answer and clearing the record's flag lets
                    // the kit be offered again to a player who already had one.
                    StarterKitNet.Forget(peer); StarterKitNet.ForgetAnswer(name); server.StarterKit = false;
                    // A level arg overrides the stored level both in the offer and in the reported
                    // level.
                    result = new { sent = StarterKitNet.Send(peer, name, server.PlayerId, server.ClassId,
                        (int?)args["level"] ?? server.Level, CharacterServer.LastGoodOf(peer)?.Equipped), cls = server.ClassId, level = (int?)args["level"] ?? server.Level };
                    return true;
                }
                case "starter_kit_answer":
                {
                    // What the client's answer did to the server's state and record.
                    string name = (string)args["name"] ?? throw new ArgumentException("name");
                    var server = CharacterServer.ByName(name);
                    // The answer and flag are read before the optional clear, so the result shows
                    // the state the client's answer left.
                    result = new { answer = StarterKitNet.AnswerOf(name), starterKit = server?.StarterKit };
                    if (((bool?)args["clear"] ?? false) && server != null) server.StarterKit = false;
                    return true;
                }
                case "starter_kit_reset":
                {
                    var me = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
                    // Every worn piece is recorded and loses its slot tag, and the StarterKit
                    // value is saved in _kitHad (null if absent) so starter_kit_restore can put
                    // both back.
                    KitTakenOff.Clear();
                    foreach (var i in ArmorPieces.AllWorn(me).ToList())
                    {
                        KitTakenOff.Add(i);
                        i.m_customData.Remove("ValheimMMO.JewelrySlot");
                    }
                    _kitHad = me.m_customData.TryGetValue("ValheimMMO.StarterKit", out var had) ? had : null;
                    me.m_customData.Remove("ValheimMMO.StarterKit");
                    me.m_customData.Remove("ValheimMMO.StarterKitNotice");
                    // Recomputes stats now that worn pieces and kit data have changed.
                    StatCalculator.Invalidate();
                    result = new { taken = KitTakenOff.Select(i => i.m_dropPrefab.name).ToArray(), had = _kitHad, inv = me.GetInventory().GetEmptySlots() };
                    return true;
                }
                case "starter_kit_state":
                {
                    var me = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
                    result = new
                    {
                        gearCustom = me.m_customData.TryGetValue("ValheimMMO.StarterKit", out var opened) ? opened : null,
                        notice = me.m_customData.TryGetValue("ValheimMMO.StarterKitNotice", out var n6) ? n6 : null,
                        cls = ClassRegistry.Of(me)?.Id, level = ProgressionData.Get(me).Level,
                        worn = ArmorPieces.AllSlots.ToDictionary(s => s.ToString(), s => (object)ArmorPieces.Worn(me, s)?.m_dropPrefab?.name),
                    };
                    return true;
                }
                case "starter_kit_restore":
                {
                    var me = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
                    int gave = 0;
                    // Worn pieces not recorded by the last reset are taken as kit items and
                    // removed; if no reset ran first, KitTakenOff is empty and every worn piece is
                    // removed.
                    foreach (var p in ArmorPieces.AllWorn(me).Where(i => !KitTakenOff.Contains(i)).ToList())
                    { me.GetInventory().RemoveItem(p); gave++; }
                    // Recorded pieces get their slot tag back from the slot that their item
                    // resolves to.
                    foreach (var i in KitTakenOff.Where(i => i != null)) i.m_customData["ValheimMMO.JewelrySlot"]
                        = ArmorPieces.SlotName(ArmorPieces.Resolve(i).Slot);
                    // The StarterKit key is put back only if it existed at reset; the notice is
                    // always cleared and the record emptied, so a second restore finds nothing to
                    // return.
                    if (_kitHad != null) me.m_customData["ValheimMMO.StarterKit"] = _kitHad;
                    me.m_customData.Remove("ValheimMMO.StarterKitNotice");
                    KitTakenOff.Clear();
                    StatCalculator.Invalidate();
                    result = new { gave };
                    return true;
                }
                case "starter_kit_pick":
                {
                    // The client's per-slot reading of the offer: found, legal, the right slot.
                    var cls = ClassRegistry.Get((string)args["cls"] ?? "warrior") ?? throw new ArgumentException("no such class");
                    // Level only feeds tierLevel; the pieces themselves are always built at
                    // LootRoller.MaxOpenTier.
                    int level = (int?)args["level"] ?? 20;
                    result = new
                    {
                        tier = LootRoller.MaxOpenTier, tierLevel = LootRoller.TierForLevel(level),
                        slots = ArmorPieces.AllSlots.ToDictionary(s => s.ToString(), s =>
                        {
                            // A slot with no starter definition yields a null item, and then every
                            // field except hasJewelry is null or false.
                            var starterDef = StarterKit.Piece(new[] { ArmorPieces.StarterDef(cls, s, LootRoller.MaxOpenTier) }.Where(d => d != null));
                            var it = starterDef == null ? null : StarterKit.MakeFor(starterDef, LootRoller.MaxOpenTier);
                            return (object)new
                            {
                                prefab = it?.m_dropPrefab?.name, armor = it?.m_shared.m_armor.ToString(),
                                gear = it != null && Reforge.IsGear(it), hasJewelry = StarterKit.Jewelry(s) != null,
                                requiredLevel = it?.m_shared.m_equipDuration,
                                slot = it == null ? null : ArmorPieces.SlotName(ArmorPieces.Resolve(it).Slot),
                            };
                        }),
                    };
                    return true;
                }
            }
            // Every command not matched above ends here with result left null.
            return false;
        }
    }
}
