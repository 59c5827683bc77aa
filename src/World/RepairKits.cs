using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;

namespace ValheimMMO.World
{
    /// <summary>
    /// Anyone can repair anything at a workbench or forge. A Blacksmith needs nothing
    /// extra, but every repair from any other character costs one Repair Kit on top of
    /// what the station already asks. Blacksmiths craft the kits from Repair Flux.
    ///
    /// Tools are exempt from kits.
    /// </summary>
    public static class RepairKits
    {
        public const string Kit = "MMO_RepairKit";
        public const string Flux = "MMO_RepairFlux";
        /// <summary>Blacksmithing level needed to make a kit.</summary>
        public const int KitSkill = 15;
        public const string BlacksmithingName = "Blacksmithing";

        public static string KitName { get { return Reforge.ItemName(Kit); } }

        /// <summary>How many kits are in the player's bags. Chest kits don't count.</summary>
        public static int KitCount(Player p)
        {
            // Gives 0 while ObjectDB is not ready or the kit is not registered.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Kit) : null;
            return prefab == null ? 0 : p.GetInventory().CountItems(
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        public static bool IsSmith(Player p) { return Professions.Crafting.Knows(p, BlacksmithingName); }

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unsubscribing makes the items and recipe register only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            AddItem(Flux, "Flint", "Repair Flux",
                "A smith's flux that welds worn metal and leather back together. " +
                "Sold by camp quartermasters. Blacksmiths make Repair Kits from it.");

            AddItem(Kit, "IronNails", "Repair Kit",
                "Lets anyone repair one item at a workbench or forge, on top of the usual " +
                "materials. Made by Blacksmiths. Tools never need one.");

            // The kit is forged from one flux plus bronze and leather scraps.
            Professions.Crafting.AddRecipe(Kit, Jotunn.Configs.CraftingStations.Forge, 1, BlacksmithingName, KitSkill,
                Req(Flux, 1),
                Req("Bronze", 3),
                Req("LeatherScraps", 2));
        }

        private static RequirementConfig Req(string item, int amount)
        {
            return new RequirementConfig { Item = item, Amount = amount, Recover = false };
        }

        private static void AddItem(string name, string basePrefab, string displayName, string description)
        {
            var custom = new CustomItem(name, basePrefab);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            // Headless builds get no icon, and a null icon leaves the base prefab's icons in
            // place.
            var icon = Headless.Is ? null : Loot.ItemModels.Icon("misc", name);
            // Assign a fresh array, never m_icons[0] = icon: the icons array is shared
            // with the base prefab, so writing into it would change that item's icon too.
            if (icon != null) shared.m_icons = new[] { icon };
            Loot.ItemModels.Dress(custom.ItemPrefab, "misc", name);
            shared.m_name = displayName;
            shared.m_description = description;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 20;
            shared.m_weight = 0.5f;
            shared.m_value = 0;
            ItemManager.Instance.AddItem(custom);
        }

        /// <summary>True for tools: their repair is free of the kit rule.</summary>
        public static bool IsTool(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            var s = item.m_shared;
            // Pickaxes count as tools by skill type, and the fishing rod by its prefab name.
            return s.m_itemType == ItemDrop.ItemData.ItemType.Tool || s.m_skillType == Skills.SkillType.Pickaxes
                || (item.m_dropPrefab != null && item.m_dropPrefab.name == "FishingRod");
        }

        public static bool NeedsKit(Player p, ItemDrop.ItemData item) { return !IsSmith(p) && !IsTool(item); }

        /// <summary>Why a repair is blocked before materials are checked: a missing kit.</summary>
        public static string Block(Player p, ItemDrop.ItemData item)
        {
            // Null means not blocked: a Blacksmith, a tool, or at least one kit in the bags.
            if (!NeedsKit(p, item) || KitCount(p) > 0)
                return null;
            return "Needs a Repair Kit";
        }

        // ----------------------------------------------------------------------------
        // The station's own CanRepair decides which items it can mend. It is asked with
        // the durability test waived, so the answer is "can this station repair it at all".

        private static bool _ungated;

        /// <summary>True while CanRepair is being asked with the durability test waived.</summary>
        public static bool Ungated { get { return _ungated; } }

        /// <summary>The menu's engine call, ungated - "can a station repair this at all".</summary>
        public static bool StationCan(ItemDrop.ItemData item)
        {
            var iui = InventoryGui.instance;
            if (iui == null || item == null) return false;
            // Ungated reads true while CanRepair runs, so its answer ignores the item's current
            // durability.
            _ungated = true;
            // The flag is set only for this one call, and finally clears it even if CanRepair
            // throws, so Ungated never stays true afterwards.
            try { return Traverse.Create(iui).Method("CanRepair", item).GetValue<bool>(); }
            finally { _ungated = false; }
        }

        /// <summary>Worn items a station could repair - broken first, then equipped,
        /// then by name.</summary>
        public static List<ItemDrop.ItemData> Candidates(Player p)
        {
            var all = new List<ItemDrop.ItemData>();
            p.GetInventory().GetWornItems(all);
            // Descending order on a bool puts true first, so broken and then equipped pieces lead.
            return all.Where(i => StationCan(i)).OrderByDescending(DeathSystem.IsBroken)
                .ThenByDescending(i => i.m_equipped)
                .ThenBy(i => Localization.instance.Localize(i.m_shared.m_name)).ToList();
        }

        /// <summary>The shared item name of a material, by its Valheim prefab.</summary>
        public static string MaterialName(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData
                .m_shared.m_name;
        }

        /// <summary>
        /// Returns the first cost entry not covered, or null when every one is met.
        /// </summary>
        public static KeyValuePair<string, int>? MissingMaterial(Player p,
            List<KeyValuePair<string, int>> cost, bool countChests = false)
        {
            foreach (var c in cost)
            {
                string name = MaterialName(c.Key);
                if (p.GetInventory().CountItems(name) + (countChests ? InChests(p, name) : 0) < c.Value) return c;
            }
            return null;
        }

        /// <summary>Chest stock by material name, cached for a second - a batch repair
        /// checks every candidate back to back.</summary>
        private static Dictionary<string, int> _chests;
        private static float _chestsAt;
        private static int InChests(Player p, string sharedName)
        {
            // Chest totals are reused for one second of game time, then recounted.
            if (_chests == null || Time.time - _chestsAt > 1f)
            {
                _chests = Professions.CraftingPlus.ChestTotals(p);
                _chestsAt = Time.time;
            }
            return _chests.TryGetValue(sharedName, out var n) ? n : 0;
        }

        /// <summary>Pull whatever the given items will need that isn't in the bags but sits
        /// in a nearby chest, then run <c>then</c>. False when nothing needs pulling or
        /// the pull can't start.</summary>
        public static bool PullFirst(Player p, IEnumerable<ItemDrop.ItemData> items, Action then)
        {
            var need = new Dictionary<string, int>();
            foreach (var item in items)
            {
                // Items blocked even with chest stock counted are left out, so nothing is pulled
                // for a repair that cannot happen.
                if (Why(p, item) != null) continue;
                foreach (var c in Durability.StationCost(item))
                    need[c.Key] = (need.TryGetValue(c.Key, out var n) ? n : 0) + c.Value;
            }
            var missing = new Dictionary<string, int>();
            foreach (var c in need)
            {
                int have = p.GetInventory().CountItems(MaterialName(c.Key));
                // Only the shortfall is pulled: need 4, hold 1, pull 3.
                if (have < c.Value) missing[c.Key] = c.Value - have;
            }
            if (missing.Count == 0
                || !Professions.CraftingPlus.PullFor(missing, _ => { _chests = null; then(); }))
                return false;
            p.Message(MessageHud.MessageType.TopLeft, "Taking materials from nearby chests...");
            return true;
        }

        public static string CostText(Player p, ItemDrop.ItemData item)
        {
            string basic = Durability.StationCostText(item);
            // Example: "5 Iron" becomes "5 Iron, 1 Repair Kit". With no station cost, only the kit
            // name is shown.
            return !NeedsKit(p, item) ? basic : (basic.Length > 0 ? basic + ", 1 " + KitName : KitName);
        }

        /// <summary>Everything a repair of this piece needs: kit, or station materials.</summary>
        public static string Why(Player p, ItemDrop.ItemData item)
        {
            if (Block(p, item) is string b) return b;
            var missing = MissingMaterial(p, Durability.StationCost(item), countChests: true);
            return missing == null ? null
                : string.Format("Needs {0} {1}", missing.Value.Value,
                    Reforge.ItemName(missing.Value.Key));
        }

        /// <summary>
        /// Repairs one item: restores durability, spends the station's own materials and,
        /// for everyone but a Blacksmith, one Repair Kit. <c>anywhere</c> skips the
        /// station checks.
        /// </summary>
        public static string Repair(Player p, ItemDrop.ItemData item, bool anywhere = false)
        {
            // The item may have left the inventory since the candidate list was built.
            if (p == null || item == null || !p.GetInventory().ContainsItem(item))
                return "That item is gone";
            if (Durability.Missing(item) <= 0) return "Nothing to repair";

            var station = p.GetCurrentCraftingStation();
            if (!anywhere)
            {
                // The no-cost cheat allows a repair away from any station.
                if (station == null && !p.NoCostCheat())
                    return "You need to stand at a workbench or forge";
                if (!StationCan(item))
                    return "This station can't repair that";
            }
            else if (!item.m_shared.m_canBeReparied || !item.m_shared.m_useDurability)
                return "That can't be repaired";

            // Why counts chest stock, so an item can pass here and still fail the bags-only check
            // below.
            if (Why(p, item) is string why)
                return Localization.instance.Localize(item.m_shared.m_name) + ": " + why;

            var cost = Durability.StationCost(item);
            // Chest stock counted above; the materials must be in the bags to be spent.
            if (MissingMaterial(p, cost, countChests: false) is KeyValuePair<string, int> short_)
                return string.Format("{0}: Needs {1} {2} in your bags",
                    Localization.instance.Localize(item.m_shared.m_name), short_.Value, Reforge.ItemName(short_.Key));

            string costText = CostText(p, item);
            // Decided before anything is spent, so the kit is taken only from a character who
            // needs one.
            bool kitted = NeedsKit(p, item);
            foreach (var c in cost)
                p.GetInventory().RemoveItem(MaterialName(c.Key), c.Value);
            if (kitted)
                p.GetInventory().RemoveItem(MaterialName(Kit), 1);
            if (costText.Length > 0)
                p.Message(MessageHud.MessageType.TopLeft, "Used " + costText + " for the repair");
            // A repair with no station cost gives no Blacksmithing gain.
            if (cost.Count > 0 && IsSmith(p)) // repairs raise the Blacksmithing skill for the item's tier
                Professions.ProfessionSkill.SkillUp(p, BlacksmithingName, Professions.ProfessionData.GearSkill(item, Reforge.Tier(item)), 0.5f);

            // The skill gain is the share of durability missing: 25 left of 100 gives 0.75. It
            // must come before the reset below, which would make it zero.
            p.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
            item.m_durability = item.GetMaxDurability();
            // Station can be null here, on the anywhere or cheat paths, so the effect is skipped.
            if (station != null)
                station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            p.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$msg_repaired", item.m_shared.m_name));
            Stats.StatCalculator.Invalidate();
            _chests = null; // materials were just spent - the next check must recount
            Playtest.GuidedPlaytest.OnRepair(kitted, IsTool(item) && !IsSmith(p));
            return null;
        }

        /// <summary>Repair everything the station allows - once each. Returns how many.</summary>
        public static int RepairAll(Player p, out string firstWhy)
        {
            firstWhy = null;
            int fixed_ = 0;
            // Each repair spends materials, so a later candidate can fail after an earlier one
            // succeeds. Only the first failure reason is kept.
            foreach (var item in Candidates(p))
            {
                var r = Repair(p, item);
                if (r == null) fixed_++;
                else if (firstWhy == null) firstWhy = r;
            }
            return fixed_;
        }

        /// <summary>Repairs the first candidate that can be repaired, broken pieces first.
        /// Null = repaired; otherwise "nothing to repair", or why the first piece in line
        /// couldn't be. <c>skippedAhead</c> counts the pieces passed over.</summary>
        public static string RepairFirst(Player p, out int skippedAhead)
        {
            skippedAhead = 0;
            var todo = Candidates(p);
            if (todo.Count == 0) return "Nothing here needs repairing";
            string firstWhy = null;
            foreach (var item in todo)
            {
                string why = Repair(p, item);
                if (why == null) return null;
                // Counts the failed pieces before the first success. It counts every candidate
                // when none can be repaired.
                skippedAhead++;
                if (firstWhy == null) firstWhy = why;
            }
            return firstWhy;
        }
    }
}
