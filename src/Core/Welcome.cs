using HarmonyLib;

namespace ValheimMMO.Core;


/// <summary>
/// Arrival of the local player on a server (clients only: the dedicated host is no arrival).
/// Once per session: a note when the mod was updated since the last session, and the
/// server's welcome message, on screen and in the chat.
/// </summary>
[HarmonyPatch]
public static class Welcome
{
    /// <summary>
    /// Holds the ZNet of the current session. A new connection brings a new ZNet, and the messages
    /// show again.
    /// </summary>
    private static object _shownFor;

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    [HarmonyPostfix]
    private static void Player_OnSpawned(Player __instance)
    {
        if (__instance != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.IsServer())
        {
            return; // not a joining client
        }
        if (ReferenceEquals(_shownFor, ZNet.instance))
        {
            return;
        }
        _shownFor = ZNet.instance; // once per session, also for respawn loops

        // "Updated to": shown once when the version last seen differs from this one
        var seen = Plugin.LastSeenVersion?.Value;
        // If LastSeenVersion was never bound, no update note is shown at all. The new version is
        // stored before the note is shown.
        if (Plugin.LastSeenVersion != null && seen != "0.39.9")
        {
            Plugin.LastSeenVersion.Value = "0.39.9";
            // Nothing was seen before: nothing to announce
            if (!string.IsNullOrEmpty(seen))
            {
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "<color=#e6c86e>Updated to v0.39.9</color>: see what's new under Patch notes in the main menu.");
            }
        }

        var welcome = Plugin.WelcomeMessage?.Value;
        if (string.IsNullOrWhiteSpace(welcome))
        {
            return;
        }
        // '|' splits lines: "Hi | Rules" shows as two lines.
        var lines = welcome.Split('|');
        for (var i = 0; i < lines.Length; i++)
        {
            lines[i] = lines[i].Trim();
        }
        // Empty lines stay in the centre message. The chat skips them.
        __instance.Message(MessageHud.MessageType.Center, string.Join("\n", lines));
        // and in the chat scroll
        foreach (var line in lines)
        {
            if (line.Length > 0)
            {
                Chat.instance?.AddString("<color=#ffd47a>" + line + "</color>");
            }
        }
    }
}
