/*
 * Adds five craftable belt tiers that are cloned from the vanilla prefab named by Vanilla, each
 * with its own status effect that adds a fixed amount of carry weight. Register defers AddItems
 * until vanilla prefabs exist; AddItems turns each def into a status effect, an item and a gear
 * recipe, then unsubscribes itself. A belt counts as worn when its custom data marks it as sitting
 * in the Belt slot, not when the game's equip flag is set. The equip prefix sends inventory equips
 * to the character menu's Belt slot, and every half second Reconcile makes the local player's
 * active belt effects match the marked belt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Belts: craftable jewelry worn in the Belt slot. Each tier grants a fixed
    /// amount of extra carry weight.
    /// </summary>
    public static class Belts
    {
        /// <summary>
        /// The game's own belt prefab. It is the clone source for every tier, and IsBeltPrefab and
        /// AllEffects also treat it as a belt.
        /// </summary>
        public const string Vanilla = "BeltStrength";

        /// <summary>
        /// Static data for one tier. Carry becomes both the effect's carry bonus and its tooltip
        /// number, and Tier is what OfTier filters on.
        /// </summary>
        public class BeltDef
        {
            public string Prefab, Name, Description;
            public int Tier;
            /// <summary>Fixed carry weight granted.</summary>
            public int Carry;
            /// <summary>
            /// Station, StationLevel, Profession and MinSkill are passed to Crafting.AddGearRecipe
            /// unchanged.
            /// </summary>
            public string Station, Profession;
            public int StationLevel, MinSkill;
            public RequirementConfig[] Requirements;
        }

        private static RequirementConfig R(string item, int amount)
        {
            // Every ingredient built here has Recover set to true.
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        /// <summary>Fraction of a Ring's stat budget a belt rolls with.</summary>
        public static float StatBudgetFactor => _budgetFactor?.Value ?? 0.5f;
        /// <summary>
        /// Stays null until Bind runs, so StatBudgetFactor returns 0.5 before then.
        /// </summary>
        private static ConfigEntry<float> _budgetFactor;

        public static void Bind(ConfigFile config)
        {
            _budgetFactor = ServerConfig.Bind(config, "Belts", "StatBudgetFactor", 0.5f,
                "A belt's rolled stat budget as a share of a Ring's (the fixed carry weight "
                + "comes on top). Also used by the save check");
        }

        /// <summary>
        /// Carry rises 20, 40, 60, 90, 120 across tiers 0 to 4. Prefab names must be unique,
        /// because ByPrefab is built from this array with ToDictionary.
        /// </summary>
        public static readonly BeltDef[] Defs =
        {
            new BeltDef { Prefab = "MMO_BeltLeather", Name = "Leather Belt", Tier = 0, Carry = 20,
                Station = CraftingStations.Workbench, StationLevel = 1,
                Profession = "Leatherworking", MinSkill = 1,
                Description = "A plain belt of deer leather with a bone toggle.",
                Requirements = new[] { R("LeatherScraps", 6), R("DeerHide", 2) } },

            new BeltDef { Prefab = "MMO_BeltBronze", Name = "Bronze-buckled Belt", Tier = 1, Carry = 40,
                Station = CraftingStations.Forge, StationLevel = 1,
                Profession = "Blacksmithing", MinSkill = 5,
                Description = "Thick leather held by a cast bronze buckle.",
                Requirements = new[] { R("Bronze", 2), R("LeatherScraps", 6), R("DeerHide", 2) } },

            new BeltDef { Prefab = "MMO_BeltIron", Name = "Iron-clasped Belt", Tier = 2, Carry = 60,
                Station = CraftingStations.Forge, StationLevel = 2,
                Profession = "Blacksmithing", MinSkill = 20,
                Description = "Troll hide with iron rings and a hammered clasp.",
                Requirements = new[] { R("Iron", 3), R("TrollHide", 2) } },

            new BeltDef { Prefab = "MMO_BeltSilver", Name = "Silver-studded Belt", Tier = 3, Carry = 90,
                Station = CraftingStations.Forge, StationLevel = 3,
                Profession = "Blacksmithing", MinSkill = 35,
                Description = "Wolf pelt lined leather studded with silver, warm against the Mountain wind.",
                Requirements = new[] { R("Silver", 3), R("WolfPelt", 2) } },

            new BeltDef { Prefab = "MMO_BeltBlackmetal", Name = "Blackmetal Belt", Tier = 4, Carry = 120,
                Station = CraftingStations.Forge, StationLevel = 4,
                Profession = "Blacksmithing", MinSkill = 50,
                Description = "Lox hide and Blackmetal plates, as heavy to look at as it is light to wear.",
                Requirements = new[] { R("BlackMetal", 3), R("LoxPelt", 2) } },
        };

        /// <summary>
        /// Built once when the type initialises; a duplicate Prefab in Defs would throw here.
        /// </summary>
        private static readonly Dictionary<string, BeltDef> ByPrefab = Defs.ToDictionary(d => d.Prefab, d => d);

        public static bool IsBeltPrefab(string prefab)
        {
            // The null check is needed because ContainsKey throws on a null key. A null prefab
            // also fails the Vanilla comparison, so it returns false.
            return prefab == Vanilla || (prefab != null && ByPrefab.ContainsKey(prefab));
        }

        public static bool IsBelt(ItemDrop.ItemData item)
        {
            // Goes by the drop prefab's name, so an item with no m_dropPrefab is never treated as
            // a belt.
            return item != null && IsBeltPrefab(item.m_dropPrefab != null ? item.m_dropPrefab.name : null);
        }

        public static IEnumerable<string> OfTier(int tier)
        {
            return Defs.Where(d => d.Tier == tier).Select(d => d.Prefab);
        }

        public static void Register()
        {
            // Deferred because new CustomItem clones Vanilla, which must already be loaded.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            foreach (var d in Defs)
            {
                // One SE_Stats per tier; a zero m_ttl means it never times out while worn.
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "MMO_SE_" + d.Prefab;
                se.m_name = d.Name;
                se.m_tooltip = "+" + d.Carry + " carry weight";
                se.m_addMaxCarryWeight = d.Carry;
                se.m_ttl = 0F;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));

                var item = new CustomItem(d.Prefab, Vanilla);
                var shared = item.ItemDrop.m_itemData.m_shared;
                // Headless builds skip the icon. A null icon leaves the icons inherited from the
                // cloned prefab in place.
                var icon = Headless.Is ? null : ItemModels.Icon("jewelry", d.Prefab);
                if (icon != null) { shared.m_icons = new[] { icon }; }
                ItemModels.Dress(item.ItemPrefab, "jewelry", d.Prefab);
                shared.m_name = d.Name;
                shared.m_description = d.Description + " Equip it in the Belt slot of the character menu (K).";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                shared.m_maxStackSize = 1;
                shared.m_weight = 1F;
                shared.m_value = 0;
                shared.m_teleportable = true;
                // The same effect instance is what Reconcile matches by name hash and what CarryOf
                // reads.
                shared.m_equipStatusEffect = se;
                ItemManager.Instance.AddItem(item);

                Crafting.AddGearRecipe(d.Prefab, d.Station, d.StationLevel, d.Profession, d.MinSkill, d.Requirements);
            }
            // Unsubscribing means a later firing of the event won't register the belts a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
        }

        /// <summary>The belt in the Belt slot, as marked in its custom data.</summary>
        public static ItemDrop.ItemData Worn(Player p)
        {
            if (p == null) { return null; }
            var inv = p.GetInventory();
            if (inv == null) { return null; }
            var all = inv.GetAllItems();
            // Returns the first item in inventory order that is marked for the Belt slot, whatever
            // its m_equipped flag says.
            for (var i = 0; i < all.Count; i++)
            {
                string slot;
                if (all[i].m_customData.TryGetValue("ValheimMMO.JewelrySlot", out slot) && slot == "Belt")
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>Every belt effect: the tiers plus the vanilla belt's.</summary>
        private static List<StatusEffect> AllEffects()
        {
            // Once cached, the list is reused on every half-second Reconcile.
            if (_allEffects != null) { return _allEffects; }
            // Before ObjectDB exists this returns an empty list without caching it.
            if (ObjectDB.instance == null) { return new List<StatusEffect>(); }
            var list = new List<StatusEffect>();
            foreach (var prefab in Defs.Select(d => d.Prefab).Concat(new[] { Vanilla }))
            {
                var item = ObjectDB.instance.GetItemPrefab(prefab);
                var drop = item == null ? null : item.GetComponent<ItemDrop>();
                var effect = drop == null ? null : drop.m_itemData.m_shared.m_equipStatusEffect;
                if (effect != null) { list.Add(effect); }
            }
            // The list is cached only when all six effects were found (five tiers plus vanilla, so
            // 6 > 5). A partial lookup, such as one made before the tiers are registered, is
            // retried next call.
            if (list.Count > Defs.Length) { _allEffects = list; }
            return list;
        }
        private static List<StatusEffect> _allEffects;

        /// <summary>
        /// Keeps the worn belt's effect applied and removes any other belt effect
        /// that no equipped belt accounts for.
        /// </summary>
        public static void Reconcile(Player p)
        {
            var sem = p?.GetSEMan();
            if (sem == null) { return; }
            var worn = Worn(p);
            // Null when no belt is marked, in which case every belt effect not held by an equipped
            // belt is removed.
            var wanted = worn?.m_shared.m_equipStatusEffect;
            // Effects of belts still marked equipped are left alone.
            var equipped = new HashSet<int>(p.GetInventory().GetAllItems()
                .Where(i => i.m_equipped && IsBelt(i) && i.m_shared.m_equipStatusEffect != null)
                .Select(i => i.m_shared.m_equipStatusEffect.NameHash()));
            // Example: the Iron belt is marked and the Bronze effect lingers. Bronze's hash is
            // neither wanted nor held by an m_equipped belt, so it is removed, while Iron's is
            // skipped.
            foreach (var tier in AllEffects())
            {
                var hash = tier.NameHash();
                if (wanted != null && hash == wanted.NameHash()) { continue; }
                if (equipped.Contains(hash)) { continue; }
                if (sem.GetStatusEffect(hash) != null) { sem.RemoveStatusEffect(hash, true); }
            }
            // Adds the effect only when it is missing, so calling this every half second never
            // stacks it.
            if (wanted != null && sem.GetStatusEffect(wanted.NameHash()) == null)
            {
                sem.AddStatusEffect(wanted);
            }
        }

        public static float CarryOf(ItemDrop.ItemData belt)
        {
            // Example: the Iron belt gives 60. A null belt, or one whose effect is not SE_Stats,
            // gives 0.
            return (belt == null ? null : belt.m_shared.m_equipStatusEffect) is SE_Stats se
                ? se.m_addMaxCarryWeight
                : 0F;
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Equipping a belt from the inventory puts it in the character menu's
            /// Belt slot instead of the Utility slot.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "EquipItem")]
            [HarmonyPrefix]
            private static bool Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item,
                bool triggerEquipEffects, ref bool __result)
            {
                var p = __instance as Player;
                // Non-players, non-belts and items outside the player's own inventory fall through
                // to the game's own EquipItem.
                if (p == null || !IsBelt(item) || !p.GetInventory().ContainsItem(item))
                {
                    return true;
                }
                // From here on the original is always skipped, and the call reports failure unless
                // the belt is rerouted.
                __result = false;
                // Already in the Belt slot.
                string slot;
                // A belt already in the Belt slot keeps its equip flag cleared, so the game never
                // holds it as a Utility item as well.
                if (item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out slot) && slot == "Belt")
                {
                    item.m_equipped = false;
                    return false;
                }
                // When a belt is already worn and no equip effects are requested, the worn belt is
                // not replaced.
                if (Worn(p) != null && !triggerEquipEffects)
                {
                    item.m_equipped = false;
                    return false;
                }
                // The flag is cleared before handing off, since wearing is tracked by the slot
                // mark. The true result lets Binding's EquipItem postfix soulbind a bind-on-equip
                // belt.
                item.m_equipped = false;
                CharacterMenu.Equip(p, GearSlot.Belt, item);
                __result = true;
                return false;
            }

            /// <summary>
            /// Time.time of the next allowed Reconcile run.
            /// </summary>
            private static float _next;

            [HarmonyPatch(typeof(Player), "Update")]
            [HarmonyPostfix]
            private static void Player_Update(Player __instance)
            {
                // Only the local player is handled, at most once every 0.5 seconds.
                if (__instance != Player.m_localPlayer || Time.time < _next) { return; }
                _next = Time.time + 0.5F;
                Reconcile(__instance);
            }
        }
    }
}
