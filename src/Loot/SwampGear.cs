/*
 * Builds two forge-crafted swamp items from the inline list once vanilla prefabs are available.
 * Each item is cloned from a vanilla base, renamed and stripped of any set bonus. Its armor or
 * damage is then rescaled so its power equals the geometric mean of a lower and an upper vanilla
 * anchor. The clone is tinted through copied materials, then added to the item manager with a loot
 * tier and a forge recipe. EnsureInObjectDB is a separate path that pushes an already built prefab
 * into a live ObjectDB that lacks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    // Swamp-tier gear: a cape and a knuckle weapon, crafted at the forge. Each copies a vanilla
    // base item and scales its headline power to the geometric mean of two vanilla anchor items.
    //
    // Inline data: no config file to manage.
    public static class SwampGear
    {
        // Loot tier the items are registered at.
        public const int Tier = 2;

        public const string Cape = "MMO_CapeFenwalker";
        public const string Fists = "MMO_FistBogiron";

        /// <summary>
        /// One item's data: Base is the prefab cloned, Lower and Upper feed Between, and Weapon
        /// picks whether damage or armor is measured and scaled.
        /// </summary>
        public class Def
        {
            public string Prefab, Name, Description;
            public string Base;
            public string Lower, Upper;   // vanilla anchor items for the geometric mean
            public string Tint;           // hex; sets the copied mesh apart visually
            public bool Weapon;
            public KeyValuePair<string, int>[] Cost;   // forge recipe
        }

        public static readonly List<Def> All = new List<Def>
        {
            new Def
            {
                Prefab = Cape, Name = "Fenwalker's Mantle", Base = "CapeTrollHide",
                Lower = "CapeTrollHide", Upper = "CapeWolf", Tint = "#5a6e3c", Weapon = false,
                Description = "A heavy mantle of troll hide, tanned in bog water and lined with "
                    + "entrails-cured leather. The draugr's dead stare slides off it.",
                Cost = new[] { C("TrollHide", 4), C("LeatherScraps", 6), C("Entrails", 4), C("Chain", 1) }
            },
            new Def
            {
                Prefab = Fists, Name = "Bogiron Fists", Base = "FistBjornClaw",
                Lower = "FistBjornClaw", Upper = "FistFenrirClaw", Tint = "#6f7a58", Weapon = true,
                Description = "Knuckle-claws of bog iron, chained to leather and set with a "
                    + "withered bone. Swamp-smiths made them for brawlers who fear no draugr.",
                Cost = new[] { C("Iron", 10), C("Chain", 2), C("Ooze", 4), C("WitheredBone", 2) }
            },
        };

        private static KeyValuePair<string, int> C(string item, int n)
        {
            return new KeyValuePair<string, int>(item, n);
        }

        public static Def Get(string prefab)
        {
            // A null or unknown prefab gives null, which EnsureInObjectDB treats as not a swamp
            // item; if two entries shared a Prefab, the first would win.
            return prefab == null ? null : All.FirstOrDefault(d => d.Prefab == prefab);
        }

        // --- registration ---

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unsubscribes first, so a later raise of the event doesn't register the same prefabs
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            int added = 0;
            foreach (Def d in All)
            {
                // Each item is tried on its own, so one exception is logged and the rest still
                // register; added counts only true results.
                try
                {
                    if (AddItem(d)) added++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Swamp gear: " + d.Prefab + " failed: " + e.Message);
                }
            }
            Plugin.Log.LogInfo($"Swamp gear: {added} item prefabs registered");
        }

        // Adds a swamp item to the live ObjectDB if registration didn't land it there, so lookups
        // through GetItemPrefab still find it.
        public static bool EnsureInObjectDB(string prefab)
        {
            // Returns false when no ObjectDB is live, and true at once if the item is already
            // findable.
            if (Get(prefab) == null || ObjectDB.instance == null) return false;
            if (ObjectDB.instance.GetItemPrefab(prefab) != null) return true;
            GameObject go = PrefabManager.Instance.GetPrefab(prefab);
            if (go == null || go.GetComponent<ItemDrop>() == null) return false;
            ObjectDB.instance.m_items.Add(go);
            // The lookup tables are rebuilt by reflection, trying UpdateItemHashes and then
            // UpdateRegisters; if neither exists, the invoke is skipped and the final lookup
            // decides the result.
            MethodInfo rebuild = AccessTools.Method(typeof(ObjectDB), "UpdateItemHashes")
                         ?? AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            rebuild?.Invoke(ObjectDB.instance, null);
            Plugin.Log.LogInfo($"Swamp gear: {prefab} was missing from the ObjectDB, added");
            return ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        // --- the item ---

        private static ItemDrop.ItemData Of(string prefab)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(prefab);
            // Null when the prefab isn't registered or has no ItemDrop; callers treat null as
            // missing.
            return go != null ? go.GetComponent<ItemDrop>()?.m_itemData : null;
        }

        // Headline power: m_armor for pieces, first-level total damage for weapons.
        private static float Power(ItemDrop.ItemData i, bool weapon)
        {
            return weapon ? i.GetDamage(1, 0f).GetTotalDamage() : i.m_shared.m_armor;
        }

        // Geometric mean of the two anchor items' power, or 0 when either is missing.
        public static float Between(Def d)
        {
            // Example: anchors with power 10 and 40 give sqrt(10 × 40) = 20. Zero or negative
            // power on either side gives 0, and AddItem then leaves the stats unscaled.
            ItemDrop.ItemData lo = Of(d.Lower), hi = Of(d.Upper);
            if (lo == null || hi == null) return 0f;
            float pl = Power(lo, d.Weapon), ph = Power(hi, d.Weapon);
            return pl > 0f && ph > 0f ? Mathf.Sqrt(pl * ph) : 0f;
        }

        private static bool AddItem(Def d)
        {
            ItemDrop.ItemData baseData = Of(d.Base);
            if (baseData == null)
            {
                Plugin.Log.LogWarning("Swamp gear: base prefab " + d.Base + " not found for " + d.Prefab);
                return false;
            }

            var item = new CustomItem(d.Prefab, d.Base);
            ItemDrop.ItemData data = item.ItemDrop.m_itemData;
            ItemDrop.ItemData.SharedData sh = data.m_shared;
            // Measured on the fresh clone before any edits, so this is the base item's own power.
            float basePower = Power(data, d.Weapon);
            float target = Between(d);

            sh.m_name = d.Name;
            sh.m_description = d.Description;
            sh.m_value = 0;
            // No set bonus: stats only.
            sh.m_setName = "";
            sh.m_setSize = 0;
            sh.m_setStatusEffect = null;
            // Per-level values are scaled below as well, so each upgrade keeps the same ratio to
            // the base item.
            sh.m_maxQuality = 4;

            // Scale the copied base's stats by the target ratio, per-level values included.
            if (target > 0f && basePower > 0f)
            {
                // With base power 10 and target 20, f = 2, so armor 10 with 1 per level becomes 20
                // with 2 per level.
                float f = target / basePower;
                if (d.Weapon)
                {
                    // Each damage set is read into a local, scaled by Modify and assigned back,
                    // and that assignment is what stores the result.
                    HitData.DamageTypes dm = sh.m_damages; dm.Modify(f); sh.m_damages = dm;
                    HitData.DamageTypes dp = sh.m_damagesPerLevel; dp.Modify(f); sh.m_damagesPerLevel = dp;
                }
                else
                {
                    sh.m_armor *= f;
                    sh.m_armorPerLevel *= f;
                }
            }

            // Tint: copy the material so the shared vanilla material isn't stained, and lerp so
            // the copy still reads as the base item.
            if (!Headless.Is)
            {
                try
                {
                    // The parse result is ignored, and whatever color it outputs is used as the
                    // tint.
                    ColorUtility.TryParseHtmlString(d.Tint, out Color tint);
                    // Maps each original material to its tinted copy, so a material shared by
                    // several renderers or by the armor material is copied only once.
                    var cache = new Dictionary<Material, Material>();
                    foreach (Renderer r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers are skipped, so effect materials keep their colors.
                        if (r.GetType().Name == "ParticleSystemRenderer") continue;
                        Material[] mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++) mats[i] = Tinted(mats[i], tint, cache);
                        r.sharedMaterials = mats;
                    }
                    // Goes through the same cache, so the worn material matches the mesh when both
                    // start from one material.
                    if (sh.m_armorMaterial != null) sh.m_armorMaterial = Tinted(sh.m_armorMaterial, tint, cache);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Swamp gear: recolor of " + d.Prefab + " failed: " + e.Message);
                }
            }

            ItemManager.Instance.AddItem(item);
            LootRoller.SetPrefabTier(d.Prefab, Tier);
            CasterWeapons.AddRecipe(d.Prefab, CraftingStations.Forge, 2, d.Cost);
            return true;
        }

        private static Material Tinted(Material m, Color tint, Dictionary<Material, Material> cache)
        {
            if (m == null) return null;
            if (cache.TryGetValue(m, out Material done)) return done;
            // A renamed copy replaces the original even when it has no _Color. When it does, the
            // 0.5 lerp lands halfway: white (1,1,1) toward (0.2,0.4,0.2) gives (0.6,0.7,0.6).
            var copy = new Material(m) { name = m.name + "_swampgear" };
            if (copy.HasProperty("_Color"))
                copy.color = Color.Lerp(copy.color, tint, 0.5f);
            cache[m] = copy;
            return copy;
        }
    }
}
