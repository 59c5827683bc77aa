using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Dungeons;

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class Character_OnDeath_DungeonBossPatch
{
    private static void Prefix(Character __instance)
    {
        // Only the owner of the dying boss runs this, so the reward and the death day are written
        // once, not by every client that sees the death.
        if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
        if (!DungeonBosses.IsDungeonBoss(__instance, out DungeonTier tier)) return;

        // Recompensa do chefe: chest do tier ou, com o chest desligado, ouro solto nos tiers que não equipam itens.
        if (ModConfig.LootChestEnabled.Value) DungeonLoot.SpawnChest(__instance.transform.position, __instance.transform.rotation, tier);
        else if (!tier.EquipsItems) DungeonBosses.DropGold(__instance, tier);

        // Registra o dia da morte na dungeon deste chefe, para o reset programado.
        ZDOID dungeon = __instance.m_nview.GetZDO().GetZDOID("mmo_dboss_dungeon");
        if (dungeon.IsNone()) return;
        // Searches the loaded generators for the one whose ZDO id was stored on the boss; if that
        // dungeon is not loaded here, no death day is written.
        DungeonGenerator[] gens = UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None);
        foreach (DungeonGenerator g in gens)
        {
            ZNetView nview = g.m_nview;
            if (nview == null || !nview.IsValid() || nview.GetZDO().m_uid != dungeon) continue;
            // Takes ownership so the ZDO write below is the one that is kept and synced.
            nview.ClaimOwnership();
            // The day is stored as at least 1, so a missing EnvMan still records a death.
            nview.GetZDO().Set("mmo_dboss_dead_day", Mathf.Max(1, EnvMan.instance != null ? EnvMan.instance.GetDay() : 1));
            Plugin.Log.LogInfo($"[Dungeon] Boss '{tier.Title}' morto; a dungeon inteira reseta em {ModConfig.DungeonResetDays.Value} dia(s).");
            return;
        }
    }
}
