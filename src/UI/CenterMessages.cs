using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI;

/// <summary>
/// Routes the game's centre messages into the <see cref="Toast"/> feed, so every native
/// centre message appears as a stacked notice instead of the vanilla centre banner.
/// </summary>
[HarmonyPatch]
internal static class CenterMessages
{
    /// <summary>
    /// Prefix: returning false skips the game's own method, returning true lets it run as usual.
    /// </summary>
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    [HarmonyPrefix]
    private static bool MessageHud_ShowMessage(MessageHud.MessageType type, string text,
        bool showDespiteHiddenHUD)
    {
        // Non-centre messages, empty text, or no canvas yet are left to the game's own handling.
        if (type != MessageHud.MessageType.Center || string.IsNullOrEmpty(text)
            || UiKit.Canvas == null)
            return true;

        // With the HUD hidden the message is dropped entirely, unless the caller forces it
        // through.
        if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return false;
        // Localization can be missing early on; the text is then shown as given.
        Toast.Show(Localization.instance != null ? Localization.instance.Localize(text) : text,
            Theme.Text, 3.5f);
        return false;
    }
}
