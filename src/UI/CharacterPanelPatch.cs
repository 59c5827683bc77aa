using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI
{
    // Enquanto uma janela do MMO esta aberta (personagem, missoes de NPC ou
    // faccoes), o personagem nao recebe entrada de movimento, combate nem
    // inventario.

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Player_TakeInput_Patch
    {
        // Aqui so o painel de personagem barra a entrada.
        private static void Postfix(ref bool __result)
        {
            // Only the character panel blocks Player.TakeInput here. Quest and faction windows are
            // caught by the PlayerController patches below.
            if (PlayerController_TakeInput_Patch.PanelReallyOpen)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class PlayerController_TakeInput_Patch
    {
        // Com a opcao de UI Unity ligada, a janela aberta e a de CharacterDialog;
        // sem ela, vale o painel IMGUI de MmoUI.
        internal static bool PanelReallyOpen =>
            ValheimMMO.Config.ModConfig.UnityUiPanel.Value ? CharacterDialog.IsOpen : MmoUI.PanelOpen;

        /// <summary>
        /// Any one of the three windows is enough to freeze the character and to raise the
        /// inventory gate.
        /// </summary>
        internal static bool AnyModWindowOpen =>
            PanelReallyOpen || ValheimMMO.Quests.QuestNpcUI.IsOpen || ValheimMMO.Factions.FactionUI.IsOpen;

        private static void Postfix(ref bool __result)
        {
            // This only turns true into false. When the game itself already refuses input, the
            // result is left alone.
            if (__result && AnyModWindowOpen)
            {
                __result = false;
            }
        }
    }

    // Com uma janela nossa aberta o jogador fica parado: os controles sao
    // zerados e o FixedUpdate original e pulado.
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class PlayerController_FixedUpdate_Patch
    {
        private static bool Prefix(PlayerController __instance)
        {
            if (!PlayerController_TakeInput_Patch.AnyModWindowOpen)
            {
                return true;
            }
            Player player = __instance.m_character;
            // Controls are zeroed only on the instance that owns the network view. A player
            // without a view gets no call.
            if (player != null && player.m_nview != null && player.m_nview.IsOwner())
            {
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            }
            // Returning false skips the original FixedUpdate, so no movement is applied on this
            // tick.
            return false;
        }
    }

    // InInventoryEtc e o gate que o jogo usa quando uma tela cheia esta
    // aberta. Com nossa janela aberta o gate sempre reporta true.
    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    internal static class PlayerController_InInventoryEtc_Patch
    {
        private static void Postfix(ref bool __result)
        {
            // This only raises the gate. It never clears a true the game already set for its own
            // screens.
            if (!__result && PlayerController_TakeInput_Patch.AnyModWindowOpen)
            {
                __result = true;
            }
        }
    }
}
