using UnityEngine;

namespace ValheimMMO.Raids
{
    // Ao spawnar o jogador local, corrige os efeitos das reliquias no ObjectDB e,
    // se algo foi corrigido, remonta o equipamento para que a correcao valha.
    [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_RaidLootFxPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (RaidLoot.RepairFxPublic(ObjectDB.instance) <= 0) return; // nada a corrigir
            // forca a remontagem do equipamento com os itens ja corrigidos
            ((Humanoid)__instance).SetupEquipment();
            Plugin.Log.LogInfo("[Raid] equipamento remontado para as reliquias que acabaram de receber a faixa.");
        }
    }
}
