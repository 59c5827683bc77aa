/*
 * After Player.Load, empties quest caches so saved quest state reloads.
 */
using HarmonyLib;

namespace ValheimMMO.Quests;

[HarmonyPatch(typeof(Player), "Load")]
internal static class Player_Load_QuestCachePatch
{
    private static void Postfix() => QuestSystem.ClearCache();
}
