/*
 * Lets a player add one flat stat to a weapon or armour piece by writing "stat|value" under a
 * single custom-data key, so a new enchant replaces any earlier one. Load reads the tuning numbers
 * and essence tables from JSON. Options lists the stats an item may take, and ValueFor turns a
 * share of the item's roll budget into a whole-number value capped by the stat's cap. Cost,
 * CanEnchant and DoEnchant price, check and apply an enchant in that order. Problem re-validates a
 * stored enchant against the same rules. The disenchant helpers compute dust yield, the skill gate
 * and the extra-essence chance, either for a live player or from a character's saved custom data.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using ValheimMMO.Stats;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// One stat added to a weapon or armour piece, paid for with gold, dust and
    /// essence. The addition is a flat stat, capped at what a rolled item of the
    /// same level could carry in that stat, and lives in a custom-data key so
    /// nothing about the item's prefab changes.
    /// </summary>
    public static class Enchants
    {
        /// <summary>
        /// Profession name passed to the Knows, Skill, SkillUp and specialization lookups.
        /// </summary>
        public const string Name = "Enchanting";

        // <stat>|<value> in a custom-data key of its own.
        public const string KeyEnchant = "ValheimMMO.Enchant";

        /// <summary>
        /// Share of the item's roll budget an enchant spends. Example: budget 200 × 0.05 gives 10
        /// points.
        /// </summary>
        public static float BudgetShare = 0.05f;
        /// <summary>
        /// Base of RequiredSkill. SkillPerTier is added once per item tier.
        /// </summary>
        public static int Skill = 5;
        public static int SkillPerTier = 75;
        /// <summary>
        /// Enchanting dust per enchant before the Tailoring discount: Dust plus DustPerTier per
        /// tier.
        /// </summary>
        public static float Dust = 2f;
        public static float DustPerTier = 1f;
        /// <summary>
        /// Fraction of dust a Tailoring crafter saves. 0.25 turns 4 dust into 3.
        /// </summary>
        public static float TailorDiscount = 0.25f;
        /// <summary>
        /// Gold per enchant before the workshop discount: Gold plus GoldPerItemLevel per item
        /// level.
        /// </summary>
        public static float Gold = 40f;
        public static float GoldPerItemLevel = 8f;
        public const string DustPrefab = "MMO_EnchantingDust";
        /// <summary>
        /// Extra essence charged per rarity. A rarity with no entry, or an entry without an item,
        /// charges none.
        /// </summary>
        public static readonly Dictionary<Rarity, EssenceCost> Essences = new Dictionary<Rarity, EssenceCost>();
        /// <summary>
        /// Dust yield per rarity on disenchant, in the same Base + PerTier × tier shape as
        /// essences.
        /// </summary>
        public static readonly Dictionary<Rarity, EssenceCost> DisenchantDust = new Dictionary<Rarity, EssenceCost>();
        /// <summary>
        /// Extra-essence chance: base plus per skill point, capped at the max.
        /// </summary>
        public static float ExtraEssenceBase = 0.2f;
        public static float ExtraEssencePerSkill = 0.001f;
        public static float ExtraEssenceMax = 0.5f;

        public class EssenceCost { public string Item; public float Base, PerTier; }

        /// <summary>
        /// The two dictionaries are cleared on each load, but the scalar fields are reset only when
        /// their section is present, so a file without "enchant" keeps the previous scalars.
        /// </summary>
        public static void Load(JObject root)
        {
            Essences.Clear();
            DisenchantDust.Clear();
            var e = root["enchant"];
            if (e != null)
            {
                BudgetShare = (float?)e["budgetShare"] ?? 0.05f;
                Skill = (int?)e["skill"] ?? 5;
                SkillPerTier = (int?)e["skillPerTier"] ?? 75;
                Dust = (float?)e["dust"] ?? 2f;
                DustPerTier = (float?)e["dustPerTier"] ?? 1f;
                TailorDiscount = (float?)e["tailorDiscount"] ?? 0.25f;
                Gold = (float?)e["gold"] ?? 40f;
                GoldPerItemLevel = (float?)e["goldPerItemLevel"] ?? 8f;
                Fill(Essences, e["essences"]);
            }
            var d = root["disenchant"];
            if (d != null)
            {
                Fill(DisenchantDust, d["dust"]);
                ExtraEssenceBase = (float?)d["extraEssence"] ?? 0.2f;
                ExtraEssencePerSkill = (float?)d["extraEssencePerSkill"] ?? 0.001f;
                ExtraEssenceMax = (float?)d["extraEssenceMax"] ?? 0.5f;
            }
        }

        /// <summary>
        /// Keys must name a Rarity exactly, since Enum.TryParse here is case-sensitive. Other keys
        /// are skipped. A missing base or perTier reads as 0.
        /// </summary>
        static void Fill(Dictionary<Rarity, EssenceCost> into, JToken t)
        {
            var o = t as JObject;
            if (o == null) return;
            foreach (var kv in o)
            {
                Rarity r;
                if (!Enum.TryParse(kv.Key, out r)) continue;
                into[r] = new EssenceCost { Item = (string)kv.Value["item"], Base = (float?)kv.Value["base"] ?? 0f, PerTier = (float?)kv.Value["perTier"] ?? 0f };
            }
        }

        public static bool IsEnchantable(ItemDrop.ItemData item)
        {
            // Legendaries and jewellery are excluded before anything else. Caster gear then counts
            // as enchantable whatever its item type.
            if (item == null || Legendaries.IsLegendary(item) || Jewelry.IsJewelry(item)) return false;
            if (CasterWeapons.IsCasterGear(item)) return true;
            var t = item.m_shared.m_itemType;
            // Torches and tools are ruled out before the weapon test below, which would otherwise
            // let them through.
            if (t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Tool) return false;
            return item.IsWeapon()
                || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs   || t == ItemDrop.ItemData.ItemType.Shoulder
                || t == ItemDrop.ItemData.ItemType.Shield;
        }

        // Resolve and Move Speed are never offered as an enchant.
        static bool Banned(StatType s) { return s == StatType.Resolve || s == StatType.MoveSpeed; }

        public static List<StatType> Options(ItemDrop.ItemData item)
        {
            // An item that cannot be enchanted gets an empty list, so CanEnchant rejects every
            // stat on it.
            var list = new List<StatType>();
            if (!IsEnchantable(item)) return list;
            // The main role's stat leads.
            var role = ItemRoles.RoleOf(item);
            // Balanced items have no leading stat. Any other role's damage-focus main stat is
            // placed first.
            if (role != ItemRole.Balanced) list.Add(ItemRoles.MainStat(role, StatFocus.Damage));
            foreach (var s in LootRoller.ExtendedPool(item))
                if (!list.Contains(s) && !Banned(s)) list.Add(s);
            // Guard goes last, and only on items that can roll it.
            if (LootRoller.CanRollGuard(item) && !list.Contains(StatType.Guard)) list.Add(StatType.Guard);
            return list;
        }

        /// <summary>
        /// The item's enchant points: BudgetShare of the budget at its item level.
        /// </summary>
        public static float Points(ItemDrop.ItemData item) { return BudgetShare * LootRoller.Budget(LootRoller.ItemLevel(item), item); }

        public static int ValueFor(ItemDrop.ItemData item, StatType stat)
        {
            // Points divided by the stat's cost, floored, at least 1 and at most the stat's cap.
            // Example: 10 points at cost 3 gives floor(3.33) = 3. The +0.0001 keeps 2.9999 from a
            // division that should give 3 at 3.
            return (int)Mathf.Min(Mathf.Max(1, Mathf.FloorToInt(Points(item) / LootRoller.StatCost(stat) + 0.0001f)), LootRoller.StatCap(stat, LootRoller.Budget(LootRoller.ItemLevel(item), item)));
        }

        public static bool TryGet(ItemDrop.ItemData item, out StatType stat, out int value)
        {
            // On failure the out values are left at Strength and 0.
            stat = StatType.Strength; value = 0;
            string raw;
            if (item == null || !item.m_customData.TryGetValue(KeyEnchant, out raw)) return false;
            var parts = raw.Split('|');
            // Needs exactly two parts, a StatType name, an invariant-culture integer and a
            // positive value. Anything else counts as no enchant.
            return parts.Length == 2 && Enum.TryParse(parts[0], out stat) && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0;
        }

        public static float Bonus(ItemDrop.ItemData item, StatType s)
        {
            StatType st; int v;
            // The enchant's value only when it is the asked stat, otherwise 0.
            return TryGet(item, out st, out v) && st == s ? v : 0f;
        }

        public static void AddStats(ItemDrop.ItemData item, StatSheet total, float scale = 1f)
        {
            StatType st; int v;
            // scale multiplies the value, so callers can add a partial share of the enchant.
            if (TryGet(item, out st, out v)) total[st] += v * scale;
        }

        /// <summary>
        /// Example: 5 in a percent stat reads "+5% " and the stat's label. The value is printed
        /// without decimals.
        /// </summary>
        public static string Text(StatType s, float v) { return string.Format("+{0:0}{1} {2}", v, StatSheet.IsPercent(s) ? "%" : "", StatSheet.Label(s)); }

        public static string Tooltip(ItemDrop.ItemData item)
        {
            StatType st; int v;
            // Null when the item has no readable enchant, so the caller adds no line.
            return TryGet(item, out st, out v) ? "<color=#c8a2ff>Enchanted: " + Text(st, v) + "</color>\n" : null;
        }

        /// <summary>
        /// Example: tier 2 needs 5 + 75 × 2 = 155. The result is kept between 1 and 295.
        /// </summary>
        public static int RequiredSkill(ItemDrop.ItemData item) { return Mathf.Clamp(Enchants.Skill + Enchants.SkillPerTier * Reforge.Tier(item), 1, 295); }

        public static ReforgeCost Cost(Player p, ItemDrop.ItemData item)
        {
            int tier = Reforge.Tier(item);
            // Example: item level 20 costs round(40 + 8 × 20) = 200 gold. A 10% workshop discount
            // then brings it to 180.
            var c = new ReforgeCost { Gold = (long)Mathf.Round(Enchants.Gold + Enchants.GoldPerItemLevel * LootRoller.ItemLevel(item)) };
            if (p != null) c.Gold = (long)Mathf.Round(c.Gold * (1f - Guilds.GuildHalls.WorkshopDiscount(p)));
            // Example: tier 2 needs 2 + 1 × 2 = 4 dust. A Tailoring crafter pays floor(4 × 0.75) =
            // 3, and never less than 1.
            float d = Enchants.Dust + Enchants.DustPerTier * tier;
            if (p != null && Professions.Crafting.Knows(p, "Tailoring")) d *= 1f - Enchants.TailorDiscount;
            c.Items.Add(new KeyValuePair<string, int>(Enchants.DustPrefab, Mathf.Max(1, Mathf.FloorToInt(d + 0.0001f))));
            EssenceCost e;
            // The essence is looked up by the item's rarity. At least 1 is charged when an entry
            // with an item exists.
            if (Essences.TryGetValue(LootRoller.GetRarity(item), out e) && !string.IsNullOrEmpty(e.Item))
            {
                int amount = Mathf.Max(1, Mathf.FloorToInt(e.Base + e.PerTier * tier + 0.0001f));
                c.Items.Add(new KeyValuePair<string, int>(e.Item, amount));
            }
            return c;
        }

        /// <summary>
        /// Checks run in order and the first failing message is returned. Null means the enchant
        /// may go ahead.
        /// </summary>
        public static string CanEnchant(Player p, ItemDrop.ItemData item, StatType stat, bool checkStation = true, bool checkCost = true)
        {
            var err = Reforge.CommonChecks(p, item, checkStation, Professions.ProfessionTools.EnchantTool, "enchant this"); if (err != null) return err;
            if (Legendaries.IsLegendary(item)) return "A legendary's stats are fixed";
            if (!IsEnchantable(item)) return "Only weapons and armor can be enchanted";
            if (!Professions.Crafting.Knows(p, Enchants.Name)) return "Requires Enchanting";
            int need = RequiredSkill(item);
            if (Professions.Crafting.Skill(p, Enchants.Name) < need) return "Requires Enchanting " + need;
            if (!Options(item).Contains(stat)) return StatSheet.Label(stat) + " doesn't fit this item";
            StatType current; int v;
            // Only the same stat at or above the value it would get now is refused. A different
            // stat replaces the old enchant.
            if (TryGet(item, out current, out v) && current == stat && v >= ValueFor(item, stat)) return "Already enchanted with that";
            // With checkCost false the price is not checked, which DoEnchant relies on nowhere: it
            // checks it, then pays.
            return checkCost ? Reforge.Missing(p, Cost(p, item)) : null;
        }

        public static string DoEnchant(Player p, ItemDrop.ItemData item, StatType stat, out int value, bool checkStation = true)
        {
            value = 0;
            var err = CanEnchant(p, item, stat, checkStation); if (err != null) return err;
            // Payment comes after all checks. If it fails, nothing on the item has changed.
            if (!Reforge.Pay(p, Cost(p, item))) return "Could not pay";
            value = ValueFor(item, stat);
            // Written with the invariant culture in the same "stat|value" form TryGet reads. This
            // overwrites any earlier enchant.
            item.m_customData[Enchants.KeyEnchant] = stat + "|" + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Skill gain is judged against the item's required skill.
            Professions.ProfessionSkill.SkillUp(p, Enchants.Name, RequiredSkill(item), 1f);
            Reforge.Changed(p, item);
            Plugin.Log.LogInfo("Enchanting: " + p.GetPlayerName() + " enchanted " + ItemCodec.DisplayName(item) + " with " + Text(stat, value));
            return null;
        }

        public static int DustFrom(Player p, ItemDrop.ItemData item)
        {
            if (p == null || !Professions.Crafting.Knows(p, Enchants.Name)) return 0;
            var r = LootRoller.GetRarity(item);
            EssenceCost c;
            // Rarities whose enum value is below 1, and rarities without a dust entry, yield
            // nothing.
            if ((int)r < 1 || !Enchants.DisenchantDust.TryGetValue(r, out c)) return 0;
            // An item held back by the disenchant skill gate yields no dust.
            if (DisenchantBlock(p, item) != null) return 0;
            int dust = Mathf.Max(1, Mathf.FloorToInt(c.Base + c.PerTier * Reforge.Tier(item) + 0.0001f));
            // The dust perk adds a floored share. Example: base 2 + perTier 1 × tier 3 = 5 dust,
            // and a 0.2 perk adds 1 for 6.
            return dust + Mathf.FloorToInt(Professions.Specializations.Perk(p, Enchants.Name, "dust") * dust + 0.0001f);
        }

        // The same yield, read from a character's custom data rather than a
        // live player.
        public static int DustFrom(Dictionary<string, string> custom, ItemDrop.ItemData item)
        {
            // Same rules as the live-player version, read from saved custom data through
            // TradeServices.
            if (custom == null || !Social.TradeServices.Knows(custom, Enchants.Name)) return 0;
            var r = LootRoller.GetRarity(item);
            EssenceCost c;
            if ((int)r < 1 || !Enchants.DisenchantDust.TryGetValue(r, out c)) return 0;
            // The skill gate is checked inline here, since DisenchantBlock needs a live player.
            if (Professions.ProfessionSwitches.DisenchantGateOn && Social.TradeServices.Skill(custom, Enchants.Name) < Professions.ProfessionData.DisenchantSkill(Reforge.Tier(item), r)) return 0;
            int dust = Mathf.Max(1, Mathf.FloorToInt(c.Base + c.PerTier * Reforge.Tier(item) + 0.0001f));
            return dust + Mathf.FloorToInt(Professions.Specializations.PerkOf(custom, Enchants.Name, "dust") * dust + 0.0001f);
        }

        // The chance that one disenchant yields a second essence: zero without
        // Enchanting, otherwise rising with Enchanting skill up to a cap.
        public static float ExtraEssenceChance(Dictionary<string, string> custom)
        {
            if (custom == null || !Social.TradeServices.Knows(custom, "Enchanting")) return 0f;
            // Example: skill 150 gives min(0.5, 0.2 + 0.001 × 150) = 0.35. Skill 400 would give
            // 0.6 and is capped at 0.5.
            return Mathf.Min(ExtraEssenceMax, ExtraEssenceBase + ExtraEssencePerSkill * Social.TradeServices.Skill(custom, "Enchanting"));
        }

        // The disenchant gate, kept in one place: a piece whose tier-and-rarity
        // floor sits above the character's Enchanting skill is not broken down.
        // The switch is checked first.
        public static string DisenchantBlock(Player p, ItemDrop.ItemData item)
        {
            // A player without Enchanting is not blocked here. DustFrom already returns 0 for
            // them.
            if (!Professions.ProfessionSwitches.DisenchantGateOn || p == null || !Professions.Crafting.Knows(p, Enchants.Name)) return null;
            float need = Professions.ProfessionData.DisenchantSkill(Reforge.Tier(item), LootRoller.GetRarity(item));
            // The message shows the required skill with no decimals.
            return Professions.Crafting.Skill(p, Enchants.Name) >= need
                ? null : string.Format("Needs Enchanting {0:0} to break this into dust", need);
        }

        // Second essence off a disenchant: the same chance for a live player.
        public static float ExtraEssenceChance(Player p)
        {
            if (p == null || !Professions.Crafting.Knows(p, Enchants.Name)) return 0f;
            // Same cap and formula as the custom-data version above.
            return Mathf.Min(Enchants.ExtraEssenceMax, Enchants.ExtraEssenceBase + Enchants.ExtraEssencePerSkill * Professions.Crafting.Skill(p, Enchants.Name));
        }

        /// <summary>Why an item's enchant cannot be genuine, or null when it can:
        /// unreadable data, a stat the item can't take, or a value above what the
        /// item could carry.</summary>
        public static string Problem(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null || !item.m_customData.TryGetValue(Enchants.KeyEnchant, out raw)) return null;
            // A null stored value is treated as empty and reported as unreadable.
            var parts = (raw ?? "").Split('|');
            StatType stat; int value;
            // Enum.TryParse also accepts numeric strings that name no member. IsDefined rejects
            // those.
            if (parts.Length != 2 || !Enum.TryParse(parts[0], out stat) || !Enum.IsDefined(typeof(StatType), stat)
                || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) || value <= 0)
                return "unreadable enchant '" + raw + "'";
            if (!IsEnchantable(item)) return "an enchant on an item that can't hold one";
            // ValueFor depends on item level, so an item-level bonus outside 0 to
            // Reforge.MaxItemLevelBonus is reported first.
            float ilvl = LootRoller.GetStat(item, "ValheimMMO.ItemLevelBonus");
            if (ilvl < 0 || ilvl > Reforge.MaxItemLevelBonus) return "item level bonus " + ilvl;
            string rb; int rv;
            // A stored rarity, when present, must be an integer from 0 to 4.
            if (item.m_customData.TryGetValue("ValheimMMO.Rarity", out rb) && (!int.TryParse(rb, out rv) || rv < 0 || rv > 4))
                return "unknown rarity '" + rb + "'";
            // The stat must be one Options offers. The specific checks after it each give their
            // own message.
            if (!Options(item).Contains(stat)) return "an enchant of " + stat + " on an item that can't take it";
            if (Banned(stat)) return "an enchant of " + stat;
            if (stat == StatType.Guard && !LootRoller.CanRollGuard(item)) return "a Guard enchant on an item that can't roll it";
            if (stat == StatType.ArmorPct && !LootRoller.CanRollArmorPct(item)) return "a +% Armor enchant on an item that can't roll it";
            if (StatSheet.IsResistance(stat) && !LootRoller.CanRollResist(item)) return "a resistance enchant on an item that can't roll it";
            // The cap is what ValueFor gives for the item as it is now.
            int maxv = ValueFor(item, stat);
            if (value > maxv) return "enchant +" + value + " " + stat + " on an item level " + LootRoller.ItemLevel(item) + " (at most +" + maxv + ")";
            return null;
        }
    }
}
