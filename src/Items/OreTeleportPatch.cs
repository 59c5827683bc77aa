using HarmonyLib;

namespace ValheimMMO.Items
{
    // Todo item passa a ser teleportavel, inclusive os minerios que o jogo bloqueia nos portais.

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
    internal static class Inventory_IsTeleportable_OrePatch
    {
        private static void Postfix(ref bool __result) => __result = true;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsTeleportable))]
    internal static class Player_IsTeleportable_OrePatch
    {
        private static void Postfix(ref bool __result) => __result = true;
    }
}
