using System;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using ValheimMMO.Guilds;
using ValheimMMO.Social;

namespace ValheimMMO.Server;

/// <summary>Lets the client join only the lobby's realms unless custom realms are allowed, explains full and kicked connections, and keeps the start panel on its launch tab.</summary>
[HarmonyPatch]
public static class RealmGate
{
    /// <summary>Shown when a realm refuses the connection because it is full</summary>
    public const string FullMessage = "This realm is full. Choose Play ValheimMMO and pick the realm again to wait in its line: you'll enter the world by yourself when it's your turn.";

    // The game's private join target

    private static readonly AccessTools.FieldRef<FejdStartup, ServerJoinData> JoinTarget = AccessTools.FieldRefAccess<FejdStartup, ServerJoinData>("m_joinServer");

    [HarmonyPatch(typeof(FejdStartup), "JoinServer")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static bool FejdStartup_JoinServer(FejdStartup __instance)
    {
        ServerJoinData routed = JoinTarget(__instance);
        // Only dedicated targets can match a lobby realm. Any other type gives null and is refused
        // unless custom realms are allowed.
        LobbyClient.Realm picked = routed.m_type == ServerJoinDataType.Dedicated ? LobbyClient.RealmAt(routed.Dedicated.m_host, routed.Dedicated.m_port) : null;
        // Set before the check, so a refused join leaves the name empty.
        LobbyClient.JoinedRealmName = picked?.Name ?? "";
        if (LobbyClient.CustomRealms || picked != null) return true;
        Plugin.Log.LogInfo($"Join refused (not a ValheimMMO realm): {routed.m_type}");
        // Cleared so the refused target is not used by a later join.
        JoinTarget(__instance) = ServerJoinData.None;
        AccessTools.Method(typeof(FejdStartup), "HideAll").Invoke(__instance, null);
        __instance.m_mainMenu.SetActive(true);
        UnifiedPopup.Push(new WarningPopup("ValheimMMO", "ValheimMMO is played on its own realms: choose Play ValheimMMO in the main menu.", UnifiedPopup.Pop, false));
        // False skips the game's own JoinServer.
        return false;
    }

    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    [HarmonyPostfix]
    static void FejdStartup_ShowConnectError(FejdStartup __instance, ZNet.ConnectionStatus statusOverride)
    {
        // An override of None means the game's current status.
        var status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;
        if (__instance.m_connectionFailedError == null) return;
        // When the realm is full, the kick notice is not read and the full message is shown.
        if (status == ZNet.ConnectionStatus.ErrorFull) // the realm is full: point to its line
        {
            __instance.m_connectionFailedError.text = FullMessage;
            return;
        }
        string summon = KickNotice.Take(); // a kick's own notice replaces the game's message
        // The game's message stays when there is no kick notice.
        if (summon != null) __instance.m_connectionFailedError.text = summon;
    }

    /// <summary>While custom realms are off, shows only the first tab of the start panel and hides the others</summary>
    [HarmonyPatch(typeof(FejdStartup), "ShowStartGame")]
    [HarmonyPostfix]
    static void FejdStartup_ShowStartGame(FejdStartup __instance)
    {
        if (LobbyClient.CustomRealms || __instance.m_startGamePanel == null || __instance.m_startGamePanel.transform.childCount == 0) return;
        var tabs = __instance.m_startGamePanel.transform.GetChild(0).GetComponent<TabHandler>();
        if (tabs == null || tabs.m_tabs.Count < 2) return;
        // Tab 0 is selected before the other buttons are hidden, so a hidden tab never stays
        // active.
        tabs.SetActiveTab(0, false, false);
        for (int i = 1; i < tabs.m_tabs.Count; i++)
            if (tabs.m_tabs[i].m_button != null) tabs.m_tabs[i].m_button.gameObject.SetActive(false);
    }

    /// <summary>While custom realms are off, the server list tab is not opened: the first tab stays active</summary>
    [HarmonyPatch(typeof(FejdStartup), "OnServerListTab")]
    [HarmonyPrefix]
    static bool FejdStartup_OnServerListTab(FejdStartup __instance)
    {
        if (LobbyClient.CustomRealms) return true;
        __instance.m_startGamePanel.transform.GetChild(0).GetComponent<TabHandler>()?.SetActiveTab(0, false, false);
        // False skips the game's handler, so the server list never opens.
        return false;
    }
}
