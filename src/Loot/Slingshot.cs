using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Slingshot: a starter ranged weapon that shoots Stone from your bags. Its
    /// stones only hurt birds (RandomFlyingBird), for their feathers; a hit on
    /// anything else does nothing.
    /// </summary>
    [HarmonyPatch]
    public static class Slingshot
    {
        public const string Prefab = "MMO_Slingshot";
        public const string StonePrefab = "MMO_SlingStone";
        public const string AmmoType = "$item_stone";

        // Damage a stone does to a bird.
        private const float BirdDamage = 100f;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        public static bool Is(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && item.m_dropPrefab.name == Prefab;

        private static void AddItems()
        {
            // Unsubscribing first means a later raise of the event doesn't add the prefabs a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            try
            {
                var stone = AddStone();
                // Without the stone there is nothing to shoot, so the slingshot is not registered
                // either.
                if (stone == null) return;
                if (PrefabManager.Instance.GetPrefab("Bow") == null)
                {
                    Plugin.Log.LogWarning("Slingshot: base prefab Bow not found");
                    return;
                }
                var item = new CustomItem(Prefab, "Bow");
                var s = item.ItemDrop.m_itemData.m_shared;
                s.m_name = "Slingshot";
                s.m_description = "A forked stick and a strip of hide. Shoots a Stone from your bags. It won't hurt a greydwarf, but it brings down a gull or a crow for their feathers.";
                // Per-level damage is cleared, and with max quality 1 the weapon cannot be
                // upgraded.
                s.m_damages = new HitData.DamageTypes { m_blunt = 1f };
                s.m_damagesPerLevel = default(HitData.DamageTypes);
                s.m_attackForce = 0;
                s.m_maxQuality = 1;
                s.m_value = 0;
                s.m_weight = 0.5f;
                s.m_ammoType = AmmoType;
                s.m_attack.m_attackProjectile = stone;
                if (!Headless.Is)
                    Tint(item.ItemPrefab, new Color(0.62f, 0.45f, 0.28f));
                ItemManager.Instance.AddItem(item);
                Plugin.Log.LogInfo("Slingshot: registered");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Slingshot: failed: " + e.Message);
            }
        }

        /// <summary>
        /// Clones a thrown-stone projectile (the bow's as a fallback) and strips its
        /// item respawn, spawn on hit, area damage and knockback.
        /// </summary>
        private static GameObject AddStone()
        {
            // Order matters: the thrown greydwarf stone is tried first, and the bow's projectile
            // is used only if that is missing or has no Projectile.
            var model = new[] { "Greydwarf_throw_projectile", "bow_projectile" }
                .Select(n => PrefabManager.Instance.GetPrefab(n))
                .FirstOrDefault(g => g != null && g.GetComponent<Projectile>() != null);
            if (model == null) { Plugin.Log.LogWarning("Slingshot: no projectile to clone"); return null; }
            var go = PrefabManager.Instance.CreateClonedPrefab(StonePrefab, model);
            var proj = go.GetComponent<Projectile>();
            // These are cleared so a hit neither spawns anything nor damages or pushes what is
            // around it.
            proj.m_respawnItemOnHit = false;
            proj.m_spawnOnHit = null;
            proj.m_aoe = 0;
            proj.m_attackForce = 0;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            return go;
        }

        /// <summary>
        /// Clone-on-tag: each shared material gets its own tinted clone, so the
        /// originals other prefabs use stay untouched. Particle renderers are skipped.
        /// </summary>
        private static void Tint(GameObject prefab, Color tint)
        {
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Compared by type name; particle renderers keep their materials.
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each slot gets its own clone, even when slots share a material. Example: a
                    // white colour moved halfway to the tint becomes (0.81, 0.725, 0.64).
                    mats[i] = new Material(mats[i]) { name = mats[i].name + "_slingshot" };
                    if (mats[i].HasProperty("_Color")) mats[i].color = Color.Lerp(mats[i].color, tint, 0.5f);
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// When the ammo lookup for stones finds nothing, fall back to any stack of
        /// stones in the bags.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "GetAmmoItem")]
        [HarmonyPostfix]
        private static void Inventory_GetAmmoItem(Inventory __instance, string ammoName, ref ItemDrop.ItemData __result)
        {
            // Leaves any result the game found alone and steps in only for stone ammo.
            if (__result != null || ammoName != AmmoType) return;
            __result = __instance.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == AmmoType && i.m_stack > 0);
        }

        /// <summary>
        /// A stone hitting a destructible that is a RandomFlyingBird (or holds one)
        /// deals at least BirdDamage; hitting any other destructible is dropped.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        private static void Projectile_OnHit(Projectile __instance, ref Collider collider)
        {
            // Spawned stones carry a suffix after the prefab name, hence the prefix match.
            if (collider == null || !__instance.name.StartsWith(StonePrefab, StringComparison.Ordinal)) return;
            var go = Projectile.FindHitObject(collider);
            // Hits on things that aren't destructible pass through unchanged.
            if (go == null || go.GetComponent<IDestructible>() == null) return;
            if (go.GetComponentInChildren<RandomFlyingBird>() == null && go.GetComponentInParent<RandomFlyingBird>() == null)
            {
                // The original OnHit then runs without a collider.
                collider = null;
                return;
            }
            // The damage is copied out, raised and written back as a whole. Max keeps any higher
            // damage the stone already carries, and only this projectile instance changes.
            var d = __instance.m_damage;
            d.m_blunt = Mathf.Max(d.m_blunt, BirdDamage);
            d.m_pierce = Mathf.Max(d.m_pierce, BirdDamage);
            __instance.m_damage = d;
        }
    }
}
