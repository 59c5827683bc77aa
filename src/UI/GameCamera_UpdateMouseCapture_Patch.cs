/*
 * Runs after GameCamera.UpdateMouseCapture and, while a quest NPC, MMO or faction panel is open,
 * overrides its result by unlocking and showing the cursor.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Factions;
using ValheimMMO.Quests;

namespace ValheimMMO.UI;

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class GameCamera_UpdateMouseCapture_Patch
{
    private static void Postfix()
    {
        if (QuestNpcUI.IsOpen || MmoUI.PanelOpen || FactionUI.IsOpen)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
