/*
 * Builds a cloak item for every camp in Reputation.Factions once the vanilla prefabs are
 * available, cloning the camp's base cape and tinting its materials toward the camp colour.
 * Register hooks AddItems to that event, and AddItems unhooks itself so it runs once. Each cloak
 * that is added is recorded by prefab name in Registered. A failure in one camp's cloak is logged
 * and skipped without stopping the others.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Core;
using ValheimMMO.Humans;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// One cloak per camp, vanilla capes recolored.
    /// </summary>
    public static class ReputationItems
    {
        /// <summary>
        /// Cleared on each AddItems run; it holds only the cloaks that were actually added.
        /// </summary>
        public static readonly List<string> Registered = new List<string>();

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unhooked first, so a later firing of the event cannot add the cloaks twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            Registered.Clear();
            foreach (Reputation.Faction f in Reputation.Factions)
            {
                try
                {
                    // The vanilla cape this cloak is built on
                    string cape = HumanGear.First(f.CloakBase);
                    // A camp whose base cape cannot be found gets no cloak, only a warning.
                    if (cape == null) { Plugin.Log.LogWarning("Reputation: no cape " + f.CloakBase + " for the " + f.Name + " cloak"); continue; }
                    string prefab = Reputation.CloakPrefab(f);
                    CustomItem item = new CustomItem(prefab, cape);
                    ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
                    // The same name that the Exalted reward text shows, through CloakName.
                    s.m_name = Reputation.CloakName(f);
                    s.m_description = "<color=#d8c8a0><i>\"Worn by those " + f.Name + " holds above all others.\"</i></color>\n"
                                    + "<color=" + f.Color + ">Exalted with " + f.Name + "</color>";
                    s.m_value = 0;          // not sellable
                    s.m_maxQuality = 1;
                    Color tint;
                    ColorUtility.TryParseHtmlString(f.Color, out tint);
                    // A headless process keeps the untinted materials, while the name and stats
                    // are set either way.
                    if (!Headless.Is)
                    {
                        // Shared materials would tint the vanilla cape itself; clone
                        // each material once, renderer by renderer, and tint the
                        // clones, the armor material too.
                        Dictionary<Material, Material> clones = new Dictionary<Material, Material>();
                        foreach (Renderer r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                        {
                            // Particle renderers keep their own materials.
                            if (r.GetType().Name == "ParticleSystemRenderer") continue;
                            Material[] mats = r.sharedMaterials;
                            for (int i = 0; i < mats.Length; i++) mats[i] = Tinted(mats[i], tint, clones);
                            r.sharedMaterials = mats;
                        }
                        // Uses the same clone cache, so a material shared with a renderer is
                        // cloned and tinted only once.
                        if (s.m_armorMaterial != null) s.m_armorMaterial = Tinted(s.m_armorMaterial, tint, clones);
                    }
                    ItemManager.Instance.AddItem(item);
                    Registered.Add(prefab);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Reputation: the " + f.Name + " cloak failed: " + e.Message); }
            }
            Plugin.Log.LogInfo("Reputation: " + Registered.Count + " camp cloaks registered");
        }

        private static Material Tinted(Material m, Color tint, Dictionary<Material, Material> cache)
        {
            // Null material slots stay null.
            if (m == null) return null;
            Material c;
            if (cache.TryGetValue(m, out c)) return c;
            c = new Material(m);
            c.name = m.name + "_campcloak";
            // Blends 55% of the way toward the camp colour, and only on materials that have a
            // _Color property; other materials are cloned unchanged.
            if (c.HasProperty("_Color")) c.color = Color.Lerp(c.color, tint, 0.55f);
            cache[m] = c;
            return c;
        }
    }
}
