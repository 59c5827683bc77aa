using System.Collections;
using UnityEngine;
using ValheimMMO.Factions;

namespace ValheimMMO.Testing
{
    /// <summary>Bateria dos bots de faccao: limpeza de todos os bots e teto de
    /// bots por acampamento.</summary>
    internal static class BotTests
    {
        private const string G = "bots";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "limpar remove todos os bots", LimparRemoveTodos);
            MmoTest.Registrar(G, "teto de 12 bots por acampamento", TetoDoAcampamento);
        }

        private static IEnumerator LimparRemoveTodos()
        {
            Player eu = Player.m_localPlayer;
            MmoTest.Ok(eu != null, "jogador local existe");
            if (eu == null) yield break;

            // Bot precisa de faccao ligada: sem ela o caso nao tem o que medir.
            if (!Factions.Factions.Enabled)
            {
                MmoTest.Ok(false, "faccoes desligadas na config: o caso nao pode rodar");
                yield break;
            }

            int inicio = FactionBots.ContarTodos();
            MmoTest.Nota($"bots no mundo antes de criar: {inicio}");

            // Seis de uma vez, espalhados em circulo em volta do jogador.
            int criados = 0;
            for (int i = 0; i < 6; i++)
            {
                // This places six bots 60 degrees apart, 6 units from the player. For example, i=0
                // is straight ahead and i=3 is directly behind.
                Vector3 onde = Quaternion.Euler(0f, 60f * i, 0f) * Vector3.forward * 6f;
                var go = FactionBots.Spawn(1, eu.transform.position + onde,
                                           eu.transform.position, 1);
                if (go != null) criados++;
            }
            // Only spawns that returned an object are counted. A failed spawn makes this check
            // fail.
            MmoTest.Igual(6, criados, "bots criados para o teste");

            yield return MmoTest.Espera(1f);

            // Conta pelo ZDO (FactionBots.ContarTodos).
            int depois = FactionBots.ContarTodos();
            MmoTest.Nota($"bots no mundo depois de criar: {depois}");
            // The check uses >= because other bots may appear in the world during the wait.
            MmoTest.Ok(depois >= inicio + 6,
                $"a contagem por ZDO enxergou os bots criados (antes {inicio}, agora {depois})");

            int removidos = FactionBots.RemoverTodos(out int deItem, out int deZDO);
            MmoTest.Nota($"removidos {removidos} (na cena {deItem}, so ZDO {deZDO})");

            yield return MmoTest.Espera(1f);

            int restam = FactionBots.ContarTodos();
            // Zero is required, so every bot in the world must be gone, not just the six created
            // here.
            MmoTest.Igual(0, restam, "bots restantes no mundo depois da limpeza");
            MmoTest.Ok(removidos >= 6, $"removeu ao menos os {6} criados (removeu {removidos})");
        }

        private static IEnumerator TetoDoAcampamento()
        {
            // A funcao de cota responde, e responde dentro do teto em todos os tiers.
            for (int tier = 1; tier <= 8; tier++)
            {
                // Every tier from 1 to 8 must yield a quota within 0..12.
                int cota = FactionCamps.WantFor(tier);
                MmoTest.Nota($"tier {tier}: cota {cota}");
                MmoTest.Ok(cota <= 12,
                    $"cota do tier {tier} respeita o teto de {12} (veio {cota})");
                MmoTest.Ok(cota >= 0, $"cota do tier {tier} nao e negativa (veio {cota})");
            }
            yield break;
        }
    }
}
