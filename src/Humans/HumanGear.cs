using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Humans
{
    public static class HumanGear
    {
        /// <summary>
        /// SharedData is copied shallowly through MemberwiseClone, so the attacks are cloned
        /// separately below.
        /// </summary>
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Keyed by band, prefab, kind and an optional tag.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> Cache = new Dictionary<string, ItemDrop.ItemData.SharedData>();
        public static GameObject Item(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The vanilla db first, then the prefabs registered through Jotunn.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (go == null && PrefabManager.Instance != null) go = PrefabManager.Instance.GetPrefab(name);
            // Only prefabs carrying an ItemDrop count as items.
            return go != null && go.GetComponent<ItemDrop>() != null ? go : null;
        }
        // A name, or several separated by '|': the first one that exists in this game
        // (pack-conditional variants are just more names in the chain).
        public static string First(string spec)
        {
            // For example, "A|B" returns "B" when A does not exist. Blank parts are skipped. If no
            // part exists, the result is null.
            if (string.IsNullOrEmpty(spec)) return null;
            foreach (var part in spec.Split('|'))
            {
                var n = part.Trim();
                if (n.Length > 0 && Item(n) != null) return n;
            }
            return null;
        }
        public static bool Exists(string spec) => First(spec) != null;

        // A loose ItemData of that prefab, clone-safe (inventory AddItem rejects the prefab itself)
        public static ItemDrop.ItemData Make(string prefab, ItemDrop.ItemData.SharedData shared = null)
        {
            GameObject go = Item(prefab);
            if (go == null) return null;
            ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData.Clone();
            // The given shared data is the band's cached instance and is used by every carrier, so
            // it must not be edited per item.
            if (shared != null) data.m_shared = shared;
            data.m_dropPrefab = go;
            data.m_stack = 1;
            data.m_quality = 1;
            // Durability is at least 1, even for items whose max durability is 0.
            data.m_durability = Mathf.Max(1f, data.GetMaxDurability());
            data.m_equipped = false;
            return data;
        }

        // A bandit's gear, re-stated so that it can be carried, swung and never worn thin.
        // One clone per band and prefab: the rooms share it.
        public static ItemDrop.ItemData.SharedData Weapon(HumanRoster.Band band, string prefab, string kind)
            => Weapon(band, prefab, kind, HumanRoster.DamageOf(band, kind), null);

        private static ObjectDB _db;

        // `tag` salts the cache key, and a tagged weapon never hits friendly targets.
        public static ItemDrop.ItemData.SharedData Weapon(HumanRoster.Band band, string prefab, string kind, float damage, string tag)
        {
            // The cache is dropped whenever a different ObjectDB arrives.
            if (ObjectDB.instance != _db) { Cache.Clear(); _db = ObjectDB.instance; }
            // Tagged and untagged versions get different keys, because they differ in
            // m_hitFriendly.
            var key = band.Id + "|" + prefab + "|" + kind + (tag != null ? "|" + tag : "");
            if (Cache.TryGetValue(key, out var hit)) return hit;
            GameObject go = Item(prefab);
            // An unknown prefab is not cached and is looked up again on every call.
            if (go == null) return null;
            ItemDrop.ItemData.SharedData origin = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            // One clone (its own attacks), then only fields rewritten, so the prefab itself
            // stays untouched.
            var shared = (ItemDrop.ItemData.SharedData)MemberwiseCloneMethod.Invoke(origin, null);
            shared.m_attack = origin.m_attack != null ? origin.m_attack.Clone() : null;
            shared.m_secondaryAttack = origin.m_secondaryAttack != null ? origin.m_secondaryAttack.Clone() : null;
            // The total damage comes from the band; the prefab supplies only the mix.
            shared.m_damages = Scaled(origin.m_damages, damage);
            // Damage comes from the band alone, not from item level.
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_useDurability = false;
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            shared.m_aiPrioritized = false;
            shared.m_aiPrioritizedIfAngleCheckValid = false;
            // No gates on when the AI may use the weapon.
            shared.m_aiWhenWalking = true;
            shared.m_aiWhenSwiming = true;
            shared.m_aiWhenFlying = true;
            shared.m_aiInDungeonOnly = false;
            shared.m_aiInMistOnly = false;
            shared.m_aiMinHealthPercentage = 0f;
            shared.m_aiMaxHealthPercentage = 1f;
            // Attacks cost nothing; a tagged weapon keeps off friendly targets.
            foreach (var atk in new[] { shared.m_attack, shared.m_secondaryAttack })
            {
                if (atk == null) continue;
                atk.m_attackStamina = 0f;
                atk.m_attackEitr = 0f;
                atk.m_attackHealth = 0f;
                atk.m_attackHealthPercentage = 0f;
                atk.m_drawStaminaDrain = 0f;
                atk.m_drawEitrDrain = 0f;
                atk.m_reloadStaminaDrain = 0f;
                atk.m_reloadEitrDrain = 0f;
                if (tag != null) atk.m_hitFriendly = false;
            }
            switch (kind)
            {
                case "bow":
                    // An empty ammo type keeps the attack from needing arrows in the inventory.
                    // The projectile comes from the band's arrow below.
                    shared.m_ammoType = "";
                    shared.m_attack.m_bowDraw = false; // draw by animation, not by stamina
                    var arrow = Item(First(band.Arrow));
                    shared.m_attack.m_attackProjectile = arrow != null ? arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile : null;
                    // Fixed velocity and spread, independent of skill.
                    shared.m_attack.m_projectileVel = 55f;
                    shared.m_attack.m_projectileVelMin = 50f;
                    shared.m_attack.m_projectileAccuracy = 4f;
                    shared.m_attack.m_projectileAccuracyMin = 4f;
                    shared.m_attack.m_skillAccuracy = false;
                    shared.m_attack.m_randomVelocity = false;
                    // Range 28 m, minimum 5 m, an attack every 3 s, and a 5° aim cone.
                    Ai(shared, 28f, 5f, 3f, 5f);
                    break;
                case "staff":
                    Ai(shared, 22f, 4f, 4.5f, 5f);
                    break;
                case "knife":
                    // Short blades are the close-range backup.
                    Ai(shared, 2f, 0f, 2f, 15f);
                    break;
                default:
                    // Spears and polearms reach 2.6 m; other melee weapons reach 2.1 m.
                    Ai(shared, shared.m_skillType == Skills.SkillType.Spears || shared.m_skillType == Skills.SkillType.Polearms ? 2.6f : 2.1f, 0f, 2.4f, 15f);
                    break;
            }
            Cache[key] = shared;
            return shared;
        }

        private static void Ai(ItemDrop.ItemData.SharedData shared, float range, float min, float interval, float angle)
        {
            shared.m_aiAttackRange = range;
            shared.m_aiAttackRangeMin = min;
            shared.m_aiAttackInterval = interval;
            shared.m_aiAttackMaxAngle = angle;
        }

        // Same ratios, new total: a blunt, slash and pierce hit keeps its body.
        public static HitData.DamageTypes Scaled(HitData.DamageTypes d, float total)
        {
            // Tool damage is left out of the sum.
            float sum = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            // Tool damage goes: bands are warriors, never lumberjacks or miners.
            d.m_chop = 0f;
            d.m_pickaxe = 0f;
            // A weapon with no combat damage becomes pure blunt at the band's total.
            if (sum <= 0.01f) { d = new HitData.DamageTypes { m_blunt = total }; return d; }
            // For example, slash 30 and pierce 10 scaled to a total of 20 give k = 0.5, which
            // leaves slash 15 and pierce 5.
            float k = total / sum;
            d.m_damage *= k;
            d.m_blunt *= k;
            d.m_slash *= k;
            d.m_pierce *= k;
            d.m_fire *= k;
            d.m_frost *= k;
            d.m_lightning *= k;
            d.m_poison *= k;
            d.m_spirit *= k;
            return d;
        }
        /// <summary>
        /// This is the same sum that Scaled uses.
        /// </summary>
        public static float Total(HitData.DamageTypes d)
            => d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }
}
