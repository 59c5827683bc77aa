using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValheimMMO.Classes;
using ValheimMMO.InventoryExt;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Upgrade comparison for the hover tooltip and crafting: stat deltas against the worn
    /// counterpart, weighted by the player's stat weights into one score. Null means nothing to
    /// compare, which includes an item that is itself worn.
    /// </summary>
    public static class ItemComparison
    {
        /// <summary>
        /// One-entry cache for BuildCraft. It is reused only when the same item and worn references
        /// and all eight values match the last call.
        /// </summary>
        private static ItemDrop.ItemData _cItem, _cWorn;
        private static float _cArmor, _cWArmor, _cDmg, _cWDmg, _cBlock, _cWBlock, _cDur, _cWDur;
        private static string _cText;
        public static string Build(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // An item already worn has nothing to compare against, so no comparison block is shown
            // for it.
            if (player == null || item == null || IsWorn(item)) { return null; }
            // Jewelry passes even though it is not equipable the usual way.
            if (!item.IsEquipable() && !Jewelry.IsJewelry(item)) { return null; }

            ItemDrop.ItemData worn = Counterpart(player, item);
            string profKey = StatWeights.KeyFor(player);
            // Current totals are needed only to cap Hit.
            StatSheet curTotal = StatCalculator.Get(player);

            StringBuilder sb = new StringBuilder();
            sb.Append(worn != null ? $"\n<color=#c8c8c8>Compared to {Localization.instance.Localize(worn.m_shared.m_name)}:</color>\n"
                                   : "\n<color=#c8c8c8>Compared to an empty slot:</color>\n");
            float score = 0f;

            for (int i = 0; i < StatSheet.Count; i++)
            {
                StatType s = (StatType)i;
                // Item bonus plus enchant plus gems, on both sides.
                float delta = LootRoller.GetItemStat(item, s) + Enchants.Bonus(item, s) + Gems.Bonus(item, s)
                              - (worn != null ? LootRoller.GetItemStat(worn, s) + Enchants.Bonus(worn, s)
                                                + Gems.Bonus(worn, s) : 0f);
                // Deltas under 0.01 give no row and add nothing to the score.
                if (Mathf.Abs(delta) < 0.01f) { continue; }
                // Hit only scores what it still adds below the cap.
                float effective = delta;
                if (s == StatType.Hit)
                {
                    // Example: with a cap of 8, 6 hit now and +5 on the item, only 2 counts toward
                    // the score.
                    float current = Mathf.Min(StatCalculator.HitCap, curTotal[StatType.Hit]);
                    effective = Mathf.Min(StatCalculator.HitCap, curTotal[StatType.Hit] + delta) - current;
                }
                score += effective * StatWeights.Get(profKey, s.ToString());
                // The row shows the raw delta. A Hit row can show a gain that adds nothing to the
                // score.
                sb.Append(Line(delta, StatSheet.Label(s), StatSheet.IsPercent(s) ? "%" : ""));
            }

            float armorDelta = item.GetArmor() - (worn?.GetArmor() ?? 0f);
            // Armor and damage changes under 0.5 are left out of both the text and the score.
            if (Mathf.Abs(armorDelta) >= 0.5f)
            {
                score += armorDelta * StatWeights.Get(profKey, "BaseArmor");
                sb.Append(Line(armorDelta, "base armor", ""));
            }
            if (item.IsWeapon())
            {
                // A worn piece that is not a weapon counts as zero damage.
                float dmgDelta = item.GetDamage().GetTotalDamage()
                                 - (worn != null && worn.IsWeapon() ? worn.GetDamage().GetTotalDamage() : 0f);
                if (Mathf.Abs(dmgDelta) >= 0.5f)
                {
                    score += dmgDelta * StatWeights.Get(profKey, "WeaponDamage");
                    sb.Append(Line(dmgDelta, "weapon damage", ""));
                }
            }

            // Scores within ±0.05 are shown grey, as neither better nor worse.
            string hex = score > 0.05f ? "#5fd35f" : (score < -0.05f ? "#ff5e5e" : "#c8c8c8");
            sb.Append($"<color={hex}><b>Upgrade score: {(score >= 0f ? "+" : "")}{score:0.0}</b></color>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Crafting comparison for basic gear: the held weapon for a weapon, the same-type worn piece
        /// otherwise, an empty slot when nothing is worn. Armor, damage, block power and durability,
        /// each coloured green or red by its change; rows below threshold on both sides are dropped.
        /// Null for non-gear, jewelry included; empty when no row is left.
        /// </summary>
        public static string BuildCraft(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Jewelry is left out here on purpose; only basic gear gets this comparison.
            if (player == null || item == null || item.m_shared == null
                || !item.IsEquipable() || Jewelry.IsJewelry(item)) { return null; }
            ItemDrop.ItemData worn = WornIn(player, item);
            float armor = item.GetArmor();
            float dmg = item.IsWeapon() ? item.GetDamage().GetTotalDamage() : 0f;
            // Block counts only for items that have base block power at all.
            float block = item.m_shared.m_blockPower > 0f ? item.GetBlockPower(1f) : 0f;
            float dur = item.GetMaxDurability();
            float wArmor = worn != null ? worn.GetArmor() : 0f;
            float wDmg = worn != null && worn.IsWeapon() ? worn.GetDamage().GetTotalDamage() : 0f;
            float wBlock = worn != null && worn.m_shared.m_blockPower > 0f ? worn.GetBlockPower(1f) : 0f;
            float wDur = worn != null ? worn.GetMaxDurability() : 0f;
            // Rebuild the text only when one of its inputs changed.
            if (_cText != null && item == _cItem && worn == _cWorn && armor == _cArmor && wArmor == _cWArmor
                && dmg == _cDmg && wDmg == _cWDmg && block == _cBlock && wBlock == _cWBlock && dur == _cDur && wDur == _cWDur) { return _cText; }
            _cItem = item; _cWorn = worn; _cArmor = armor; _cWArmor = wArmor; _cDmg = dmg; _cWDmg = wDmg;
            _cBlock = block; _cWBlock = wBlock; _cDur = dur; _cWDur = wDur;
            StringBuilder sb = new StringBuilder();
            sb.Append(worn != null ? $"\n<color=#c8c8c8>Compared to {Localization.instance.Localize(worn.m_shared.m_name)}:</color>\n"
                                   : "\n<color=#c8c8c8>Compared to an empty slot:</color>\n");
            // Step appends its row as a side effect and returns 1 when it wrote one. All four
            // always run, left to right, which fixes the row order. With no rows the result is "",
            // and that is cached too.
            return _cText = Step(sb, "Armor", wArmor, armor) + Step(sb, "Damage", wDmg, dmg)
                   + Step(sb, "Block power", wBlock, block) + Step(sb, "Durability", wDur, dur) > 0 ? sb.ToString() : "";
        }

        // Basic gear has no gem or enchant lines, so the raw item fields are the whole comparison.
        private static int Step(StringBuilder sb, string label, float before, float after)
        {
            // A row is dropped only when both sides are under 0.5.
            if (before < 0.5f && after < 0.5f) { return 0; }
            float delta = after - before;
            string hex = delta > 0.05f ? "#5fd35f" : (delta < -0.05f ? "#ff5e5e" : "#c8c8c8");
            // The change in brackets is shown only when it is at least 0.05.
            string suffix = Mathf.Abs(delta) >= 0.05f ? $" ({(delta > 0f ? "+" : "")}{delta:0.#})" : "";
            sb.Append($"<color={hex}>{label} {before:0.#} -> {after:0.#}{suffix}</color>\n");
            return 1;
        }

        // A weapon compares against the held weapon, anything else against the equipped piece of the same type.
        private static ItemDrop.ItemData WornIn(Player p, ItemDrop.ItemData item)
        {
            if (item.IsWeapon())
            {
                ItemDrop.ItemData equipped = p.GetCurrentWeapon();
                // The item itself, or a held weapon without a drop prefab, counts as nothing held.
                return equipped != null && equipped.m_dropPrefab != null && equipped != item ? equipped : null;
            }
            List<ItemDrop.ItemData> inv = p.GetInventory().GetAllItems();
            for (int i = 0; i < inv.Count; i++)
            {
                ItemDrop.ItemData e = inv[i];
                // The first equipped item of the same type in inventory order wins.
                if (e.m_equipped && e != item && e.m_shared.m_itemType == item.m_shared.m_itemType) { return e; }
            }
            return null;
        }

        private static string Line(float delta, string label, string suffix)
        {
            // Callers skip near-zero deltas, so zero never reaches here. It would be drawn red.
            string hex = delta > 0f ? "#5fd35f" : "#ff5e5e";
            return $"<color={hex}>{(delta > 0f ? "+" : "")}{delta:0.#}{suffix} {label}</color>\n";
        }

        private static bool IsWorn(ItemDrop.ItemData item)
        {
            // Worn means any of three things: normal equipment, equipped jewelry, or an equipped
            // bag.
            return item.m_equipped || LootRoller.IsJewelryEquipped(item) || Bags.IsEquipped(item);
        }

        // Worn-side resolution: jewelry pairs with the lowest-level equipped piece of its kind,
        // armour pairs by slot, a weapon by the held weapon, anything else by item type.
        private static ItemDrop.ItemData Counterpart(Player p, ItemDrop.ItemData item)
        {
            List<ItemDrop.ItemData> inv = p.GetInventory().GetAllItems();
            JewelryKind ringKind = Jewelry.KindOf(item);
            if (ringKind != JewelryKind.None)
            {
                // Of the equipped pieces of the same kind, the lowest-level one is compared, since
                // it is the first to be replaced. Null when none is worn.
                return inv.Where(i => LootRoller.IsJewelryEquipped(i) && Jewelry.KindOf(i) == ringKind)
                          .OrderBy(i => LootRoller.ItemLevel(i)).FirstOrDefault();
            }
            ArmorPieces.Def armorDef = ArmorPieces.Resolve(item);
            if (armorDef != null)
            {
                // The slot's worn piece may be this very item; that counts as nothing to compare.
                ItemDrop.ItemData cur = ArmorPieces.Worn(p, armorDef.Slot);
                return cur != item ? cur : null;
            }
            if (item.IsWeapon())
            {
                ItemDrop.ItemData cur = p.GetCurrentWeapon();
                return cur != null && cur.m_dropPrefab != null && cur != item ? cur : null;
            }
            return inv.FirstOrDefault(i => i.m_equipped && i != item && i.m_shared.m_itemType == item.m_shared.m_itemType);
        }

        /// <summary>
        /// One number answering "is this an upgrade for me": the same weighted score as the tooltip,
        /// without the text. Positive means an upgrade; wornLevel is the level of the worn counterpart.
        /// </summary>
        public static float UpgradeScore(Player p, ItemDrop.ItemData item, out int wornLevel)
        {
            // Stays 0 when the call returns early or nothing is worn.
            wornLevel = 0;
            if (p == null || item == null || (!item.IsEquipable() && !Jewelry.IsJewelry(item))) { return 0f; }
            ItemDrop.ItemData worn = Counterpart(p, item);
            wornLevel = worn != null ? LootRoller.ItemLevel(worn) : 0;
            string profKey = StatWeights.KeyFor(p);
            StatSheet curTotal = StatCalculator.Get(p);
            float score = 0f;
            for (int i = 0; i < StatSheet.Count; i++)
            {
                StatType s = (StatType)i;
                float delta = LootRoller.GetItemStat(item, s) + Enchants.Bonus(item, s) + Gems.Bonus(item, s)
                              - (worn != null ? LootRoller.GetItemStat(worn, s) + Enchants.Bonus(worn, s)
                                                + Gems.Bonus(worn, s) : 0f);
                if (Mathf.Abs(delta) < 0.01f) { continue; }
                if (s == StatType.Hit)
                {
                    // Same Hit cap as in Build, applied in place to delta before weighting.
                    delta = Mathf.Min(StatCalculator.HitCap, curTotal[StatType.Hit] + delta)
                            - Mathf.Min(StatCalculator.HitCap, curTotal[StatType.Hit]);
                }
                score += delta * StatWeights.Get(profKey, s.ToString());
            }
            float armorDelta = item.GetArmor() - (worn?.GetArmor() ?? 0f);
            if (Mathf.Abs(armorDelta) >= 0.5f) { score += armorDelta * StatWeights.Get(profKey, "BaseArmor"); }
            if (item.IsWeapon())
            {
                float dmgDelta = item.GetDamage().GetTotalDamage() - (worn != null && worn.IsWeapon() ? worn.GetDamage().GetTotalDamage() : 0f);
                if (Mathf.Abs(dmgDelta) >= 0.5f) { score += dmgDelta * StatWeights.Get(profKey, "WeaponDamage"); }
            }
            return score;
        }

    }
}
