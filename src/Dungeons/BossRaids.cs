using HarmonyLib;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// Raid de boss: passado o cooldown em dias de mundo (global key mmo_bossraid_next), o servidor sorteia um jogador conectado e, se o boss do
    /// bioma onde ele esta ja foi derrotado, inicia o evento clonado de um "army_*" com esse boss. Matar o boss do evento encerra o evento.
    /// </summary>
    internal static partial class BossRaids
    {
        private const string Prefix = "mmo_bossraid_";
        private const string KeyNext = "mmo_bossraid_next";
        private static float _timer;
        private const string RpcKilled = "ValheimMMO_BossRaidKilled";

        /// <summary>
        /// Returns the first match in array order. Bioma is a flag mask, so it is tested with
        /// &amp;. Biomes with no boss give null.
        /// </summary>
        private static BossRef ForBioma(Heightmap.Biome bioma)
        {
            foreach (BossRef b in Bosses)
            {
                if ((b.Bioma & bioma) != 0)
                {
                    return b;
                }
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Start")]
    internal static class RandEventSystem_Start_BossRaidPatch
    {
        private static void Postfix(RandEventSystem __instance)
        {
            // Runs on every event system start. Inject itself skips systems that already hold
            // cloned events.
            BossRaids.Inject(__instance);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_BossRaidPatch
    {
        private static void Postfix()
        {
            // Registers the kill RPC once the game starts.
            BossRaids.Register();
        }
    }
}
