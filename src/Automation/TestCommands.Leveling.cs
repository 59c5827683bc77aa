/*
 * Test-automation commands that inspect and adjust the leveling rules, spawn and kill creatures at
 * chosen levels, drive weapon skills and report trainer, aggro and rise-point results. Describe
 * turns one item into a flat snapshot of its loot, binding and price data for the loot scenarios.
 * TryHandleLeveling matches a command string to one case, reads optional arguments from the JSON
 * object, acts on the class's Me player and returns an anonymous result object. Spawn, Spawned and
 * FindCreature connect the spawn, kill, swing and aggro cases, so a creature id from lv_spawn can
 * be passed to the later commands.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// A compact description of one item, for the loot scenarios.
        /// </summary>
        static object Describe(ItemDrop.ItemData item)
        {
            // def is null for an item that is not a legendary, which is why legendary and cls read
            // it with the null-conditional operator.
            var def = ValheimMMO.Loot.Legendaries.DefOf(item);
            var d = item.GetDamage();
            // Only these eight damage types are added into the single dmg figure; other fields of
            // the damage set are left out.
            float dmg = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            // The tooltip is built at the item's own quality and the current world level, then
            // localized so the snapshot holds readable text.
            string tip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel));
            // traits lists only stats above zero, while spend sums every stat times its cost.
            // budget uses the tier's item level plus twice the rarity index, and legBudget uses
            // the tier's level plus 6; for a tier level of 10 and rarity index 2 these are
            // Budget(14) and Budget(16). Custom-data fields come back null when their key is
            // absent.
            return new
            {
                legendary = def?.Id, cls = def?.ClassId,
                dropPrefab = item.m_dropPrefab ? item.m_dropPrefab.name : "",
                name = Localization.instance.Localize(item.m_shared.m_name),
                rarity = ValheimMMO.Loot.LootRoller.GetRarity(item).ToString(),
                color = ValheimMMO.Loot.LootRoller.RarityColor(ValheimMMO.Loot.LootRoller.GetRarity(item)),
                tier = (int)ValheimMMO.Loot.LootRoller.GetStat(item, "ValheimMMO.Tier"),
                itemLevel = ValheimMMO.Loot.LootRoller.ItemLevel(item),
                traits = Enumerable.Range(0, ValheimMMO.Stats.StatSheet.Count)
                         .Where(s => ValheimMMO.Loot.LootRoller.GetItemStat(item, (ValheimMMO.Stats.StatType)s) > 0)
                         .ToDictionary(s => ((ValheimMMO.Stats.StatType)s).ToString(),
                                       s => ValheimMMO.Loot.LootRoller.GetItemStat(item, (ValheimMMO.Stats.StatType)s)),
                // What the item is actually worth against its budget.
                spend = Enumerable.Range(0, ValheimMMO.Stats.StatSheet.Count)
                        .Sum(s => ValheimMMO.Loot.LootRoller.GetItemStat(item, (ValheimMMO.Stats.StatType)s) * ValheimMMO.Loot.LootRoller.StatCost((ValheimMMO.Stats.StatType)s)),
                budget = ValheimMMO.Loot.LootRoller.Budget(ValheimMMO.World.Zones.ItemLevelForTier((int)ValheimMMO.Loot.LootRoller.GetStat(item, "ValheimMMO.Tier"))
                         + 2 * (int)ValheimMMO.Loot.LootRoller.GetRarity(item), item),
                legBudget = ValheimMMO.Loot.LootRoller.Budget(
                         ValheimMMO.World.Zones.ItemLevelForTier((int)ValheimMMO.Loot.LootRoller.GetStat(item, "ValheimMMO.Tier"))
                         + 6, item),
                dmg = System.Math.Round(dmg, 1), armor = System.Math.Round((double)item.GetArmor(), 1),
                block = System.Math.Round((double)item.GetBaseBlockPower(), 1),
                binding = ValheimMMO.Loot.Binding.Get(item).ToString(), boundTo = ValheimMMO.Loot.Binding.BoundTo(item),
                canTrade = ValheimMMO.Loot.Binding.CanTrade(item),
                serial = item.m_customData.TryGetValue("ValheimMMO.LegendarySerial", out var serial) ? serial : null,
                claimed = item.m_customData.ContainsKey("ValheimMMO.LegendaryClaimed"),
                unique = item.m_customData.TryGetValue("ValheimMMO.Unique", out var uq) ? uq : null,
                onUse = item.m_customData.TryGetValue("ValheimMMO.OnUse", out var use) ? use : null,
                jewelry = ValheimMMO.Loot.Jewelry.KindOf(item).ToString(),
                equipped = item.m_equipped || ValheimMMO.Loot.LootRoller.IsJewelryEquipped(item),
                icon = item.GetIcon() ? item.GetIcon().name : null,
                price = ValheimMMO.Loot.LootRoller.SellPrice(item),
                tooltip = tip,
            };
        }

        /// <summary>
        /// Returns true with result filled when cmd names one of the cases below; otherwise returns
        /// false with result null, so other handlers can try the command.
        /// </summary>
        static bool TryHandleLeveling(string cmd, JObject args, out object result)
        {
            // The out parameter has to be assigned on every path, including the unmatched one that
            // falls through to return false.
            result = null;
            switch (cmd)
            {
                case "lv_data":
                    // Only the class ids are reported, not the full class definitions.
                    var classes = ValheimMMO.Classes.ClassRegistry.Classes.Values.Select(c => new
                    {
                        id = c.Id,
                    }).ToArray();
                    string bandSource = ValheimMMO.Progression.Leveling.LoadedFrom;
                    // charge falls back to true when the TrainCostOn setting is null.
                    var on = new
                    {
                        xpTable = ValheimMMO.Progression.Leveling.XpTable, evenRanks = ValheimMMO.Progression.Leveling.EvenRanks,
                        weaponSkill = ValheimMMO.Progression.Leveling.WeaponSkills, aggroGrowth = ValheimMMO.Progression.Leveling.AggroGrowth,
                        charge = ValheimMMO.Progression.Leveling.TrainCostOn?.Value ?? true,
                    };
                    // Range(-12, 20) gives the 20 level differences from -12 to 7. A difference is
                    // creature level minus player level, as lv_spawn computes it, so negative
                    // means a creature below the player. Keys are strings so they serialize as
                    // JSON object keys.
                    var greys = Enumerable.Range(-12, 20).ToDictionary(d => d.ToString(), d => ValheimMMO.Progression.Leveling.XpFactor(d));
                    int grey = ValheimMMO.Progression.Leveling.GreyDiff;
                    var curves = Enumerable.Range(-12, 20).ToDictionary(d => d.ToString(), d => ValheimMMO.Progression.Leveling.BandFor(d).Name);
                    result = new
                    {
                        source = bandSource,
                        on, greys, grey, curves, classes,
                        ceilings = Enumerable.Range(1, 60).Select(l => ValheimMMO.Progression.XpSystem.XpToNext(l)).ToArray(),
                        skillPerLevel = ValheimMMO.Progression.Leveling.SkillPerLevel,
                        aggroPerLevel = ValheimMMO.Progression.Leveling.AggroPerLevel,
                        aggroCeiling = ValheimMMO.Progression.Leveling.AggroCeiling,
                        costShare = ValheimMMO.Progression.Leveling.CostShare,
                        riseMode = ValheimMMO.World.DeathSystem.RiseMode,
                    };
                    return true;

                case "lv_set":
                    // Each switch is written only when its argument is present. The result reads
                    // the derived properties back rather than the settings, so it shows the values
                    // the rules actually use.
                    if (args["xpTable"] != null) ValheimMMO.Progression.Leveling.XpTableOn.Value = (bool)args["xpTable"];
                    if (args["evenRanks"] != null) ValheimMMO.Progression.Leveling.EvenRanksOn.Value = (bool)args["evenRanks"];
                    if (args["weaponSkill"] != null) ValheimMMO.Progression.Leveling.WeaponSkillOn.Value = (bool)args["weaponSkill"];
                    if (args["aggroGrowth"] != null) ValheimMMO.Progression.Leveling.AggroGrowthOn.Value = (bool)args["aggroGrowth"];
                    // alwaysGain is a plain static flag on WeaponSkill, not a setting, so it is
                    // set directly.
                    if (args["alwaysGain"] != null) ValheimMMO.Classes.WeaponSkill.TestAlwaysGain = (bool)args["alwaysGain"];
                    result = new { xpTable = ValheimMMO.Progression.Leveling.XpTable, evenRanks = ValheimMMO.Progression.Leveling.EvenRanks, weaponSkill = ValheimMMO.Progression.Leveling.WeaponSkills, aggroGrowth = ValheimMMO.Progression.Leveling.AggroGrowth, alwaysGain = ValheimMMO.Classes.WeaponSkill.TestAlwaysGain };
                    return true;

                // Stand a creature at a given level near the player. It is made a Normal so
                // comparisons are about level rather than rank, and its patrol point is
                // re-centred on where it lands so it does not wander back.
                case "lv_spawn":
                    // Defaults to a Boar four units away when prefab or distance is omitted.
                    string prefab = (string)args["prefab"] ?? "Boar";
                    var sp = Spawn(prefab, (float?)args["distance"] ?? 4f, 1);
                    // Spawn returns an anonymous object; converting it to a JObject is how its id
                    // is read, and that id is then the key into Spawned.
                    int sId = (int)Newtonsoft.Json.Linq.JObject.FromObject(sp)["id"];
                    var made = Spawned[sId];
                    // Rank is set first so the zone level that follows is applied to a Normal.
                    ValheimMMO.World.MobLevels.SetRank(made, ValheimMMO.World.MobRank.Normal);
                    ValheimMMO.World.MobLevels.SetZoneLevel(made, (int?)args["level"] ?? 1);
                    made.GetBaseAI()?.SetPatrolPoint();
                    // band and killXp are computed for the creature as it stands, without killing
                    // it, so the expected payout can be compared with a later lv_kill.
                    result = new { id = sId, level = ValheimMMO.World.MobLevels.EffectiveLevel(made),
                        band = ValheimMMO.Progression.Leveling.BandFor(
                            ValheimMMO.World.MobLevels.EffectiveLevel(made) - ValheimMMO.Core.ProgressionData.Get(Me).Level).Name,
                        killXp = ValheimMMO.Progression.LevelSync.KillXp(Me,
                            ValheimMMO.Progression.KillInfo.From(made)),
                        color = ValheimMMO.World.MobLevels.DifficultyColor(
                            ValheimMMO.World.MobLevels.EffectiveLevel(made)) };
                    return true;

                // The kill is marked as the player's own damage so the payout path counts it.
                case "lv_kill":
                    Character victim;
                    // A missing creature is reported as noCreature with the sentinel xp of -1
                    // instead of an error. The swing and aggro cases do not catch this, so there
                    // the exception propagates.
                    try { victim = FindCreature(args, out int vid); }
                    catch (ArgumentException) { result = new { xp = -1L, dead = true, noCreature = true, }; return true; }
                    var dp = ValheimMMO.Core.ProgressionData.Get(Me);
                    // Only the total before the hit is returned; the caller reads the total again
                    // to see what the kill paid.
                    long before = ValheimMMO.Server.RestedServer.TotalXp(dp.Level, dp.Xp);
                    var hit = new HitData { m_point = victim.GetCenterPoint(), m_dir = Vector3.forward,
                        m_skill = Skills.SkillType.Swords };
                    // The blow is twenty times the creature's maximum health plus 100000, so a
                    // 500-health creature takes 110000 blunt in one hit.
                    hit.m_damage.m_blunt = victim.GetMaxHealth() * 20f + 100000f;
                    hit.SetAttacker(Me);
                    victim.Damage(hit);
                    result = new
                    {
                        xp = before,
                        dead = victim == null || victim.IsDead(),
                    };
                    return true;

                // Grant levels along the real path and snapshot the result.
                case "lv_xp":
                    // Without a levels array, a single grant at the player's current level is
                    // made.
                    int[] levels = (args["levels"] as JArray)?.Select(t => (int)t).ToArray()
                                   ?? new[] { ValheimMMO.Core.ProgressionData.Get(Me).Level };
                    // Each entry is handed to QuestApi.GrantXp in order, so later grants run at
                    // whatever level the earlier ones reached.
                    foreach (var q in levels) QuestApi.GrantXp(Me, q);
                    var data = ValheimMMO.Core.ProgressionData.Get(Me);
                    result = new
                    {
                        level = data.Level,
                        total = ValheimMMO.Server.RestedServer.TotalXp(data.Level, data.Xp),
                        bankAfter = ValheimMMO.Progression.RestedXp.Bank(Me),
                        grants = levels.Select(q => new { amount = q, total = ValheimMMO.Server.RestedServer.TotalXp(q, 0),
                            band = ValheimMMO.Progression.Leveling.BandFor(
                                q - data.Level).Name }).ToArray(),
                    };
                    return true;

                case "lv_skill":
                    // Parsing ignores case and defaults to Swords; an unknown name makes
                    // Enum.Parse throw.
                    var skill = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType),
                        (string)args["skill"] ?? "Swords", true);
                    // Only when set is given is the skill overwritten, so without it the command
                    // just reads the current values.
                    if (args["set"] != null) ValheimMMO.Classes.WeaponSkill.Set(Me, skill, (int)args["set"]);
                    result = new
                    {
                        skill = skill.ToString(),
                        raw = ValheimMMO.Classes.WeaponSkill.Raw(Me, skill),
                        proficiency = ValheimMMO.Classes.Proficiency.WeaponSkill(Me, skill),
                        cap = ValheimMMO.Classes.Proficiency.WeaponSkillCap(Me),
                        shortfall = ValheimMMO.Classes.WeaponSkill.Short(Me, skill),
                        gains = ValheimMMO.Classes.WeaponSkill.Gains,
                        data = Me.m_customData.TryGetValue("ValheimMMO.WeaponSkill", out var json) ? json : null,
                    };
                    return true;

                // Drive the skill through repeated negligible hits against a creature at
                // a known level.
                case "lv_swing":
                    var target = FindCreature(args, out _);
                    var s = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType),
                        (string)args["skill"] ?? "Swords", true);
                    // Ten swings by default; the loop also ends early if the target is gone or
                    // dies.
                    int count = (int?)args["count"] ?? 10;
                    int beforeSkill = ValheimMMO.Classes.WeaponSkill.Raw(Me, s);
                    for (int c = 0; c < count && target != null && !target.IsDead(); c++)
                    {
                        var poke = new HitData { m_point = target.GetCenterPoint(), m_dir = Vector3.forward,
                            m_skill = s };
                        // Each poke does 0.01 blunt and health is restored right after it, so many
                        // swings can count toward skill gain without killing the target.
                        poke.m_damage.m_blunt = 0.01f;
                        poke.SetAttacker(Me);
                        target.Damage(poke);
                        target.SetHealth(target.GetMaxHealth()); // keep it alive
                    }
                    result = new { skill = s.ToString(), before = beforeSkill,
                        after = ValheimMMO.Classes.WeaponSkill.Raw(Me, s),
                        cap = ValheimMMO.Classes.Proficiency.WeaponSkillCap(Me) };
                    return true;

                // Which abilities the class trainer would teach today, and the whole
                // catalogue.
                case "lv_trainer":
                    // cd may be null when the player has no class, in which case catalogue is
                    // null.
                    var cd = ValheimMMO.Classes.ClassRegistry.Of(Me);
                    int lv = ValheimMMO.Core.ProgressionData.Get(Me).Level;
                    result = new
                    {
                        level = lv,
                        next = ValheimMMO.UI.ClassTrainerDialog.NextTraining(Me, cd, lv),
                        trainable = ValheimMMO.Classes.Spellbook.Trainable(Me),
                        catalogue = cd?.Abilities.Select(a =>
                            new { id = a.Name, level = a.UnlockLevel,
                                  trainable = ValheimMMO.Classes.Spellbook.TrainableLevel(Me, a) }).ToArray(),
                    };
                    return true;

                // The level gap a creature computed and the sense range it got, recorded
                // rather than asserted.
                case "lv_aggro":
                    var threat = FindCreature(args, out _);
                    // The sense factor is computed for the negated gap, and viewRange reports that
                    // factor rather than a range in units.
                    int diff = ValheimMMO.World.AggroRules.LevelGap(threat, Me);
                    var ai = threat.GetBaseAI();
                    result = new
                    {
                        d = diff, viewRange = ValheimMMO.World.AggroRules.SenseFactor(-diff),
                        baseViewRange = ai != null ? ai.m_viewRange : 0f,
                        canSense = ai != null && ai.CanSenseTarget(Me),
                        distance = Vector3.Distance(threat.transform.position, Me.transform.position),
                    };
                    return true;

                // Where the player would rise for a given death spot, defaulting to where
                // the player is standing.
                case "lv_rise":
                    // Each coordinate falls back to the player's position on its own, so a call
                    // can give just x and z.
                    float dx = (float?)args["x"] ?? Me.transform.position.x;
                    float dy = (float?)args["y"] ?? Me.transform.position.y;
                    float dz = (float?)args["z"] ?? Me.transform.position.z;
                    var spot = new Vector3(dx, dy, dz);
                    var placed = ValheimMMO.World.DeathSystem.RiseFor(Me, spot);
                    result = new
                    {
                        mode = ValheimMMO.World.DeathSystem.RiseMode,
                        at = new[] { placed.x, placed.y, placed.z },
                        moved = Utils.DistanceXZ(placed, spot),
                        text = ValheimMMO.World.DeathSystem.RiseText,
                    };
                    return true;
            }
            // Commands not listed above are left for other handlers.
            return false;
        }
    }
}
