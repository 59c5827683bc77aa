using System.Collections.Generic;
using System.Globalization;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Display names for rolled items, built from their highest-value stat: "of the Ox" for
    /// strength, "of the Hare" for move speed, so a sword's name already says what kind of sword it is.
    /// Affixed onto the displayed name only - the underlying prefab and its localization stay
    /// untouched. Common items and rarities above Purple get none.
    /// </summary>
    public static class ItemSuffix
    {
        /// <summary>
        /// A stat with no entry here gives no suffix.
        /// </summary>
        private static readonly Dictionary<StatType, string> Names = new Dictionary<StatType, string>
        {
            { StatType.Strength, "of the Ox" },
            { StatType.Agility, "of the Lynx" },
            { StatType.Intellect, "of the Sage" },
            { StatType.Stamina, "of the Troll" },
            { StatType.Armor, "of the Shieldwall" },
            { StatType.Crit, "of the Wolf" },
            { StatType.Haste, "of Ratatoskr" },
            { StatType.DamagePct, "of Fury" },
            { StatType.MoveSpeed, "of the Hare" },
            { StatType.Hit, "of the Hawk" },
            { StatType.Mastery, "of the Raven" },
            { StatType.Resolve, "of the Duelist" },
            { StatType.FireDmg, "of Muspelheim" },
            { StatType.FrostDmg, "of Niflheim" },
            { StatType.LightningDmg, "of the Storm" },
            { StatType.SpiritDmg, "of Spirits" },
            { StatType.PoisonDmg, "of Venom" },
            { StatType.Spirit, "of the Seer" },
            { StatType.SpellCrit, "of Sparks" },
            { StatType.SpellHit, "of the Seeing Eye" },
            { StatType.Guard, "of the Bulwark" },
            { StatType.ArmorPct, "of the Boar" },
            { StatType.FireRes, "of Embers" },
            { StatType.FrostRes, "of Winter" },
            { StatType.LightningRes, "of Thunder" },
            { StatType.PoisonRes, "of the Bog" },
            { StatType.SpiritRes, "of the Barrow" }
        };

        /// <summary>The suffix for a rolled item, or "" when there is nothing to say. A name already
        /// carrying " of " is left alone, and effect items answer with their own affix name. The
        /// suffix prefers the highest weighted stat other than the role's main stat.</summary>
        public static string Of(ItemDrop.ItemData item)
        {
            if (item == null || !LootRoller.HasRarity(item)) return "";
            Rarity rarity = LootRoller.GetRarity(item);
            // This relies on Rarity's declared order: anything after Purple gets no suffix.
            if (rarity == Rarity.Common || rarity > Rarity.Purple) return "";
            if (Legendaries.IsLegendary(item) || item.m_customData.ContainsKey("ValheimMMO.Named")) return "";
            // a class's own pieces carry a proper name - never read "... of the Ox" on top of it
            if (Localization.instance != null && Localization.instance.Localize(item.m_shared.m_name)
                    .IndexOf(" of ", System.StringComparison.OrdinalIgnoreCase) >= 0) return "";
            // Effect affixes win over stat names. The leading space lets the suffix append
            // straight onto the name.
            string effectName = ItemEffects.AffixName(item);
            if (effectName != null) return " " + effectName;

            // Only the role's damage-focus main stat is passed over. A defensive roll's stamina
            // competes like any other stat.
            ValheimMMO.Stats.StatType primary = ItemRoles.MainStat(ItemRoles.RoleOf(item));
            ValheimMMO.Stats.StatType? secondBest = null;
            float secondValue = 0f;
            ValheimMMO.Stats.StatType? best = null;
            float bestValue = 0f;
            for (int i = 0; i < ValheimMMO.Stats.StatSheet.Count; i++)
            {
                var type = (ValheimMMO.Stats.StatType)i;
                // Missing, unparsable or non-positive values are skipped. Invariant culture reads
                // "1.5" the same on every locale.
                if (!item.m_customData.TryGetValue("ValheimMMO.Stat." + type, out string raw)
                    || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    || value <= 0f) continue;
                // Stats compete by value times cost, not by raw value: 10 at cost 0.5 weighs 5 and
                // loses to 3 at cost 2, which weighs 6.
                float weighted = value * LootRoller.StatCost(type);
                // Despite its name, this tracks the top stat overall, main stat included. Strict >
                // keeps the earlier stat on ties.
                if (weighted > secondValue)
                {
                    secondBest = type;
                    secondValue = weighted;
                }
                if (type != primary && weighted > bestValue)
                {
                    best = type;
                    bestValue = weighted;
                }
            }

            // The main stat names the item only when no other stat is positive.
            best ??= secondBest;

            return best.HasValue && Names.TryGetValue(best.Value, out string n) ? " " + n : "";
        }
    }
}
