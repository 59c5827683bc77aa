/*
 * After any change to the local player's inventory, re-runs progress for every collect objective
 * of each active quest. Other inventories are ignored, and so are changes made while quest state
 * is loading.
 */
using ValheimMMO.Core;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Linq;
using UnityEngine;
namespace ValheimMMO.Quests
{
    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class QuestCollectFollow
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance)
        {
            Player p = Player.m_localPlayer;
            if (p == null || (object)__instance != p.GetInventory() ||
                QuestState.Loading) return;
            // Loops over a copy of the keys, so if a Progress call changes the active set, the
            // enumeration does not throw.
            foreach (string qid in QuestState.Get(p).Active.Keys.ToList())
            {
                QuestDef q = QuestManager.Get(qid);
                // An active id with no definition is skipped.
                if (q == null) continue;
                for (int i = 0; i < q.objectives.Count; i++)
                    if (q.objectives[i].type == "collect")
                        QuestManager.Progress(p, q, i);
            }
        }
    }
}
