using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.QuickWins
{
    /// <summary>
    /// Holding the alternate key while using your own bed binds it as the Hearthstone's home.
    /// </summary>
    [HarmonyPatch]
    public static class HearthBed
    {
        /// <summary>The bed's ZDO id when it is our own bed and the Hearthstone's bed
        /// binding is on, none otherwise.</summary>
        private static ZDOID OwnBed(Bed bed)
        {
            Player me = Player.m_localPlayer;
            ZDO zdo = bed == null ? null : bed.GetComponent<ZNetView>()?.GetZDO();
            // Binding is off, there is no local player, or the bed's owner is another player ID:
            // None, and both hooks leave the bed to the game.
            if (me == null || zdo == null || !Hearthstone.BedOn
                || zdo.GetLong(ZDOVars.s_owner, 0L) != me.GetPlayerID()) return ZDOID.None;
            return zdo.m_uid;
        }

        /// <summary>Adds the binding hint to the hover text of our own bed.</summary>
        [HarmonyPatch(typeof(Bed), "GetHoverText")]
        [HarmonyPostfix]
        private static void Hover(Bed __instance, ref string __result)
        {
            if (OwnBed(__instance).IsNone()) return;
            // Without a Localization instance the text is appended untranslated.
            __result += Localization.instance != null
                ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Make this your Hearthstone home")
                : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Make this your Hearthstone home";
        }

        /// <summary>An alternate use of our own bed binds it as the Hearthstone's home instead
        /// of going to the game; every other use is left to the game.</summary>
        [HarmonyPatch(typeof(Bed), "Interact")]
        [HarmonyPrefix]
        private static bool Interact(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result)
        {
            // Only a fresh alternate use by the local player is taken. A held key does not bind
            // again.
            if (!alt || repeat || human != Player.m_localPlayer) return true;
            ZDOID own = OwnBed(__instance);
            if (own.IsNone()) return true;

            Hearthstone.BindBed(own);
            // The interaction reports success while returning false keeps the game's own Interact
            // from running.
            __result = true;
            return false;
        }
    }
}
