using HarmonyLib;
using ValheimMMO.Core;
using ValheimMMO.UI;
using ValheimMMO.World;

// Using another player offers "Player menu". The MENU is our own panel
// (ChatNameMenu); the native hover prompt no longer says "player info".
namespace ValheimMMO.Social
{
    [HarmonyPatch]
    public static class PlayerInteract
    {
        /// <summary>
        /// In world units, measured from the local player.
        /// </summary>
        public const float Range = 8f;

        /// <summary>The player the local player is aiming at within range, or null.</summary>
        public static Player Aimed(Player me)
        {
            if (me == null)
            {
                return null;
            }
            // The SAME hovered object the Use key acts on (no second ray that can
            // disagree about what is under the crosshair).
            if (!(WowHud.TargetTracker.Hovered(me) is Player hit) || hit == me || hit.IsDead() || SpiritLook.HiddenSpirit(hit))
            {
                return null;
            }
            if (UnityEngine.Vector3.Distance(me.transform.position, hit.transform.position) > Range)
            {
                return null;
            }
            // And only a hit DIRECTLY on that player, not one through them to what is
            // behind.
            UnityEngine.GameObject aimed = me.GetHoverObject();
            // A null hover object doesn't refuse the player; only a hover on something other than
            // this player does.
            if (aimed != null && aimed.GetComponentInParent<Player>() != hit)
            {
                return null;
            }
            return hit;
        }

        /// <summary>Use while aiming at a player opens the player menu.</summary>
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            // Use is left alone while placing, typing, or with the menu or an ability UI open, so
            // the key keeps its other meanings there.
            if (me == null || me.IsDead() || me.InPlaceMode() || ChatNameMenu.IsOpen || UiKit.Typing || Classes.AbilityRunner.UiOpen())
            {
                return;
            }
            if (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse"))
            {
                return;
            }
            Player hit = Aimed(me);
            if (hit != null)
            {
                // Our menu, for the player's exact name.
                ChatNameMenu.Show(hit.GetPlayerName());
            }
        }

        // The Use hover prompt is OUR menu, not "player info".
        [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
        [HarmonyPostfix]
        private static void Player_GetHoverText(Player __instance, ref string __result)
        {
            // The prompt shows only for the player Aimed returns, so the prompt and the Use key
            // always agree.
            if (__instance == null || Aimed(Player.m_localPlayer) != __instance)
            {
                return;
            }
            string line = __instance.GetPlayerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Player menu";
            // Localize turns $KEY_Use into the bound key. Without Localization, the raw line is
            // shown.
            __result = Localization.instance != null ? Localization.instance.Localize(line) : line;
        }
    }
}
