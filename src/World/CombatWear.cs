using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Pvp;

namespace ValheimMMO.World
{
    // Scales the local player's combat durability wear: attacking,
    // blocking and being hit.
    [HarmonyPatch]
    public static class CombatWear
    {
        // The base combat rate, tempered by the square root of the mob
        // health of the player's level zone.
        public static float Factor(Player p)
        {
            if (p == null) return 1f;
            // Example: MobHealth 4 gives CombatRate / 2. Values below 1 count as 1, so the divisor
            // is never below 1.
            float mobs = Zones.ForLevel(ProgressionData.Get(p).Level).MobHealth;
            return Durability.CombatRate / Mathf.Sqrt(Mathf.Max(1f, mobs));
        }

        private static bool IsLocal(Character c)
        {
            return c != null && c == (Character)Player.m_localPlayer;
        }

        // Duelists wear nothing.
        private static void Scale(Character c, out float saved)
        {
            // Saved for every character, so the finalizer always restores a value even when
            // nothing was scaled.
            saved = Game.m_durabilityRate;
            // Only the local player's wear changes; the global rate is shared, hence the restore.
            if (IsLocal(c))
                Game.m_durabilityRate = DuelClient.InDuel(c as Player) ? 0f
                    : saved * Factor(c as Player);
        }

        // Each site's prefix saves the global rate in __state and scales it;
        // the finalizer puts it back.
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPrefix]
        private static void Melee(Humanoid ___m_character, out float __state) { Scale(___m_character, out __state); }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack"), HarmonyPrefix]
        private static void Area(Humanoid ___m_character, out float __state) { Scale(___m_character, out __state); }

        [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered"), HarmonyPrefix]
        private static void Projectile(Humanoid ___m_character, out float __state) { Scale(___m_character, out __state); }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyPrefix]
        private static void Block(Humanoid __instance, out float __state) { Scale(__instance, out __state); }

        /// <summary>
        /// Finalizers run even if the original throws, so the global rate never stays scaled.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyFinalizer]
        private static void MeleeDone(float __state) { Game.m_durabilityRate = __state; }
        [HarmonyPatch(typeof(Attack), "DoAreaAttack"), HarmonyFinalizer]
        private static void AreaDone(float __state) { Game.m_durabilityRate = __state; }
        [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered"), HarmonyFinalizer]
        private static void ProjectileDone(float __state) { Game.m_durabilityRate = __state; }
        [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyFinalizer]
        private static void BlockDone(float __state) { Game.m_durabilityRate = __state; }

        // Armor: the durability of equipped items is recorded before the hit,
        // and what the hit took is scaled by Factor afterwards.
        [HarmonyPatch(typeof(Player), "DamageArmorDurability"), HarmonyPrefix]
        private static void ArmorBefore(Player __instance, out Dictionary<ItemDrop.ItemData, float> __state)
        {
            __state = null;
            if (!IsLocal(__instance)) return;
            // Only items equipped before the hit are tracked.
            __state = new Dictionary<ItemDrop.ItemData, float>();
            foreach (ItemDrop.ItemData it in __instance.GetInventory().GetEquippedItems())
                __state[it] = it.m_durability;
        }

        [HarmonyPatch(typeof(Player), "DamageArmorDurability"), HarmonyPostfix]
        private static void ArmorAfter(Player __instance, Dictionary<ItemDrop.ItemData, float> __state)
        {
            if (__state == null) return;
            float f = Factor(__instance);
            foreach (KeyValuePair<ItemDrop.ItemData, float> was in __state)
            {
                // Example: 100 before, 96 after, f = 0.5 gives 98. A rise in durability is left
                // alone.
                float drop = was.Value - was.Key.m_durability;
                if (drop > 0f) was.Key.m_durability = was.Value - drop * f;
            }
        }
    }
}
