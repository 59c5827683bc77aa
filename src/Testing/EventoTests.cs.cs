/*
 * Checks that each of six fixed boss raid events sits in RandEventSystem.m_events and can be
 * rolled. It fails at once if the boss raid config is off. Otherwise it searches the game list by
 * exact name for each event, asserts presence and rollability, and notes the event's timing and
 * key settings. It then summarises the counts and asserts that all six are rollable. Last, it
 * reports whether the raid cooldown global key is set, without asserting on it.
 */
using System.Collections;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Testing
{
    /// <summary>Boss raid events: present in the RandEventSystem list and armed to roll.</summary>
    internal static class EventoTests
    {
        private const string G = "eventos";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "eventos de raid de boss injetados", EventosInjetados);
        }

        private static IEnumerator EventosInjetados()
        {
            // With the feature off, the case records a failure instead of passing silently.
            if (!ModConfig.BossRaidEnabled.Value)
            {
                MmoTest.Ok(false, "'20 - Raids de boss / Enabled' esta desligado: o caso nao pode rodar");
                yield break;
            }
            MmoTest.Ok(RandEventSystem.instance != null, "RandEventSystem existe");
            if (RandEventSystem.instance == null) yield break;

            string[] nomes =
            {
                "mmo_bossraid_Eikthyr",
                "mmo_bossraid_gd_king",
                "mmo_bossraid_Bonemass",
                "mmo_bossraid_Dragon",
                "mmo_bossraid_GoblinKing",
                "mmo_bossraid_SeekerQueen",
            };

            var lista = RandEventSystem.instance.m_events;
            MmoTest.Ok(lista != null, "lista de eventos do jogo acessivel");
            if (lista == null) yield break;

            int achados = 0, sorteaveis = 0;
            foreach (string nome in nomes)
            {
                RandomEvent ev = null;
                // This is a linear search that takes the first entry with the exact name and skips
                // nulls. Later entries with the same name are never looked at.
                foreach (var e in lista)
                    if (e != null && e.m_name == nome) { ev = e; break; }

                MmoTest.Ok(ev != null, $"evento '{nome}' injetado no RandEventSystem");
                if (ev == null) continue;
                achados++;

                // All three flags must agree: enabled, not dev-disabled and random. Any single
                // wrong flag fails the event, and the message shows all three.
                bool sorteavel = ev.m_enabled && !ev.m_devDisabled && ev.m_random;
                MmoTest.Ok(sorteavel,
                    $"evento '{nome}' sorteavel (habilitado={ev.m_enabled}, devDisabled={ev.m_devDisabled}, random={ev.m_random})");
                if (sorteavel) sorteaveis++;

                // The ?.Count ?? 0 form reports a null key list as 0 instead of throwing.
                MmoTest.Nota($"{nome}: duracao {ev.m_duration:0}s, alcance {ev.m_eventRange:0}m, " +
                             $"soNaBase={ev.m_nearBaseOnly}, chaves exigidas={ev.m_requiredGlobalKeys?.Count ?? 0}, " +
                             $"chaves proibidas={ev.m_notRequiredGlobalKeys?.Count ?? 0}");
            }

            MmoTest.Nota($"{achados}/{nomes.Length} presentes e {sorteaveis}/{nomes.Length} sorteaveis, " +
                         $"de {lista.Count} eventos no total");
            // An event missing from the list also counts as not rollable, so this assertion fails
            // whenever any name was not found.
            MmoTest.Igual(nomes.Length, sorteaveis, "eventos de raid de boss prontos para sortear");

            string waiting;
            // The cooldown key only produces a note. A key that is present with a non-empty value
            // gives the first message, and any other case gives the second.
            MmoTest.Nota(ZoneSystem.instance != null &&
                         ZoneSystem.instance.GetGlobalKey("mmo_bossraid_cd", out waiting) &&
                         !string.IsNullOrEmpty(waiting)
                ? "chave de espera 'mmo_bossraid_cd' presente (normal depois de um evento; o tique do servidor a remove quando vence)"
                : "sem chave de espera: proximo evento liberado");
        }
    }
}
