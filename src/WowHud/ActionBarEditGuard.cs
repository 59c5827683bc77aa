using HarmonyLib;

namespace ValheimMMO.WowHud
{
    /// <summary>While the hotbar is being arranged, keys pressed in text fields (Search in the Recipes window!) must not act on the world -- the character takes no input.</summary>
    [HarmonyPatch]
    public static class ActionBarEditGuard
    {
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPostfix]
        private static void Player_TakeInput(ref bool __result)
        {
            // Postfix runs after vanilla and overrides its answer, so the character takes no input
            // while Editing is set.
            if (ActionBar.Editing) __result = false;
        }
    }
}
