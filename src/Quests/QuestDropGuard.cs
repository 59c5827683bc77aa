using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
namespace ValheimMMO.Quests
{
    /// <summary>
    /// A collect objective must see the item and bank it the moment it leaves the inventory.
    /// The player's own drop is caught here, the same instant it happens, and the drop is
    /// tagged so that picking it up again does not count twice.
    /// Only the player's drop, only their client.
    /// </summary>
    [HarmonyPatch]
    internal static class QuestDropGuard
    {
        /// <summary>The ZDO tag a player-thrown drop carries (read/written by QuestManager).</summary>
        public const string Flag = "ValheimMMO_pdrop";

        /// <summary>
        /// _playerDrop and _before last from Drop_Pre to Drop_Done of one Humanoid.DropItem call.
        /// ItemDrop.DropItem runs between the two and reads _playerDrop.
        /// </summary>
        private static bool _playerDrop;
        private static Dictionary<string, int[]> _before;

        /// <summary>Read once at the pickup prefix, spent at the postfix.</summary>
        private static string _shared;

        private static int _stack;

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        private static void Drop_Pre(Humanoid __instance)
        {
            // This is set on every DropItem, not only the player's, so a drop by any other
            // humanoid clears it.
            _playerDrop = __instance == Player.m_localPlayer;
            // Held counts are taken before the item leaves. The snapshot is null while loading,
            // which skips BankDrop.
            _before = _playerDrop && !QuestState.Loading
                      ? QuestManager.HeldAbove(Player.m_localPlayer) : null;
        }

        /// <summary>
        /// A finalizer runs even when DropItem throws, so the flag and snapshot are always reset.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyFinalizer]
        private static void Drop_Done()
        {
            // State is copied and cleared before BankDrop runs, so it is reset even if BankDrop
            // fails.
            Dictionary<string, int[]> before = _before;
            bool wasPlayer = _playerDrop;
            _playerDrop = false;
            _before = null;
            if (wasPlayer && before != null)
                QuestManager.BankDrop(Player.m_localPlayer, before);
        }

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        [HarmonyPostfix]
        private static void ItemDrop_DropItem(ItemDrop __result)
        {
            if (!_playerDrop || __result == null) return;
            ZNetView nview = __result.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                nview.GetZDO().Set(Flag, true);
            __result.m_itemData.m_pickedUp = true;
            // Item data is written back through the drop's own Save method, reached by reflection.
            Traverse.Create(__result).Method("Save").GetValue();
        }

        public static bool IsPlayerDropped(ItemDrop drop)
        {
            if (drop == null) return false;
            ZNetView nview = drop.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(Flag, false);
        }

        /// <summary>
        /// Every pickup funnels through Humanoid.Pickup for a player, so the item's name is read
        /// here - it arrives before the drop is destroyed.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPrefix]
        private static void Pickup_Pre(Humanoid __instance, GameObject go)
        {
            // This is reset on every pickup, so a name left over from an earlier pickup is never
            // discounted.
            _shared = null;
            if (__instance != Player.m_localPlayer || go == null) return;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null || !IsPlayerDropped(drop)) return; // only the player's own throw counts
            _shared = drop.m_itemData.m_shared.m_name;
            // _stack is never reset. The postfix reads it only when _shared was set by the same
            // prefix.
            _stack = drop.m_itemData.m_stack;
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPostfix]
        private static void Pickup_Post(bool __result)
        {
            // The name is cleared before use, so one captured pickup is discounted at most once.
            string name = _shared;
            _shared = null;
            // Only a completed pickup counts.
            if (__result && name != null)
                QuestManager.DiscountPickup(Player.m_localPlayer, name, _stack);
        }
    }
}
