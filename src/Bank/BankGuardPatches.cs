using HarmonyLib;

namespace ValheimMMO.Bank
{
    /// <summary>
    /// Refuses a drop when BankClient gives a reason the item may not leave.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    internal static class BankGuardDrop
    {
        /// <summary>
        /// Runs ahead of other prefixes. Returning false skips the game's drop, and __result false
        /// reports that nothing was dropped.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            var why = BankClient.WhyNotLeave(inventory, item);
            if (why != null) { BankClient.Tell(why); __result = false; return false; }
            return true;
        }
    }

    // Refuses moving an item out of an inventory when BankClient gives a reason it may not leave.
    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData))]
    internal static class BankGuardMove
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(Inventory fromInventory, ItemDrop.ItemData item)
        {
            var why = BankClient.WhyNotLeave(fromInventory, item);
            // Returning false skips the move, so the item stays in its source inventory.
            if (why != null) { BankClient.Tell(why); return false; }
            return true;
        }
    }

    /// <summary>"Take All" out of the bank while bags are open leaves the held bags behind.</summary>
    [HarmonyPatch(typeof(Inventory), "MoveAll")]
    internal static class BankGuardTakeAll
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(Inventory __instance, Inventory fromInventory)
        {
            // Only a take-all from the bank into a non-bank inventory while bags are open is
            // redirected. Every other case runs the normal MoveAll.
            if (!BankClient.Bags1Open || !BankClient.IsBank(fromInventory) || BankClient.IsBank(__instance)) return true;
            BankClient.TakeAllExceptHeldBags(__instance, fromInventory);
            return false;
        }
    }
}
