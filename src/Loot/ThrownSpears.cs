using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Loot
{
    // Thrown spears are claimed by the player who threw them: the dropped item is tagged with the
    // thrower and the throw time, and other local players can't pick it up until the claim lapses.
    [HarmonyPatch]
    public static class ThrownSpears
    {
        public const string KeyThrower = "ValheimMMO.Thrower";
        public const string KeyThrownAt = "ValheimMMO.ThrownAt";

        // Claims lapse once this old.
        public const double ClaimSeconds = 600;

        // Set for the duration of SpawnOnHit, so the drop spawned inside it can be tagged.
        private static long _thrower;

        private static float _nextMessage;

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
        [HarmonyPrefix]
        private static void Projectile_SpawnOnHit_Pre(Projectile __instance, Character ___m_owner,
                                                      ItemDrop.ItemData ___m_spawnItem)
        {
            // A player ID is recorded only for a player's projectile that spawns an item; anything
            // else leaves 0, which means no tag.
            _thrower = ___m_spawnItem != null && ___m_owner is Player p ? p.GetPlayerID() : 0L;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
        [HarmonyPostfix]
        private static void Projectile_SpawnOnHit_Post()
        {
            // Reset so that drops made outside SpawnOnHit are never tagged.
            _thrower = 0L;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        [HarmonyPostfix]
        private static void ItemDrop_DropItem(ItemDrop __result)
        {
            if (_thrower == 0L || __result == null) return;
            ZNetView zn = __result.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            zn.GetZDO().Set(KeyThrower, _thrower);
            // Network time is stored as DateTime ticks. Without a ZNet this is 0, and ClaimedBy
            // then reads the claim as long lapsed.
            zn.GetZDO().Set(KeyThrownAt, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }

        // 0 = unclaimed, or the claim has lapsed.
        public static long ClaimedBy(GameObject go)
        {
            ZNetView zn = go != null ? go.GetComponent<ZNetView>() : null;
            if (zn == null || !zn.IsValid()) return 0L;
            long thrower = zn.GetZDO().GetLong(KeyThrower, 0L);
            // With no ZNet there is no clock to compare against, so a tagged claim holds
            // regardless of age.
            if (thrower == 0L || ZNet.instance == null) return thrower;
            long at = zn.GetZDO().GetLong(KeyThrownAt, 0L);
            // Ticks are turned back into a DateTime. ClaimSeconds of 600 is ten minutes.
            double age = (ZNet.instance.GetTime() - new DateTime(at)).TotalSeconds;
            return age > ClaimSeconds ? 0L : thrower;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        [HarmonyPrefix]
        private static bool Humanoid_Pickup(Humanoid __instance, GameObject go, ref bool __result)
        {
            // Only the local player is restricted; other characters go through the normal pickup.
            if (!(__instance is Player p) || p != Player.m_localPlayer) return true;
            long owner = ClaimedBy(go);
            // The thrower can always reclaim their own spear.
            if (owner == 0L || owner == p.GetPlayerID()) return true;

            // At most one message every 3 seconds, however often pickup is attempted.
            if (Time.time >= _nextMessage)
            {
                _nextMessage = Time.time + 3f;
                p.Message(MessageHud.MessageType.Center, "That spear belongs to someone else");
            }
            // Setting __result to false and returning false skips the original Pickup, so the item
            // stays on the ground.
            __result = false;
            return false;
        }
    }
}
