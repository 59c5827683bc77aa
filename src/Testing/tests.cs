/*
 * Runs in-game test coroutines for the mod against the live world through the local player. Each
 * static class hands its cases to MmoTest.Registrar under one group name. The cases check patch
 * application, rebuilding a deleted citadel interior and the city pocket above it, and spawn
 * portal placement by code and by console command. They also check releasing long teleports and
 * clearing the cheated mark on items. Every case is an IEnumerator so it can yield frames or
 * WaitForSeconds while the world loads, and most move the player, turn on god mode or create
 * objects, then undo that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Items;
using Object = UnityEngine.Object;

namespace ValheimMMO.Testing
{
    /// <summary>
    /// Holds one check: the list of patch classes that Harmony refused must be empty.
    /// </summary>
    internal static class ModTests
    {
        internal static void Registrar()
        {
            MmoTest.Registrar("mod", "patches aplicados", PatchesAplicados);
        }

        private static IEnumerator PatchesAplicados()
        {
            // Asserts the count first, then reports each refused class as its own failure so the
            // log names them; with an empty list the loop adds nothing.
            MmoTest.Igual(0, Plugin.PatchesComFalha.Count, "classes de patch recusadas pelo Harmony");
            foreach (string falha in Plugin.PatchesComFalha)
            {
                MmoTest.Ok(false, "patch recusado -> " + falha);
            }

            // The yield break only makes this an iterator; the case finishes in its first step
            // without waiting.
            yield break;
        }
    }

    /// <summary>
    /// Cases for the city pocket and the boss citadel restore, sharing the helpers below that find
    /// the citadel's generator, spawners and rooms by height and horizontal distance from the
    /// entrance.
    /// </summary>
    internal static class RestauroTests
    {
        /// <summary>
        /// Group name passed with every case this class registers.
        /// </summary>
        private const string G = "restauro";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "bolso da cidade a 3500 m: interior, longe das masmorras", Altura);
            MmoTest.Registrar(G, "limpeza do bolso poupa o que nao e do mod", LimpezaPoupa);
            MmoTest.Registrar(G, "cidadela da Rainha apagada volta inteira", CidadelaVolta);
            MmoTest.Registrar(G, "portal do spawn posto na posicao do jogador", PortalNaPosicao);
            MmoTest.Registrar(G, "console: restaurar 6 refaz a cidadela e a cidade renasce a 3500 m com portal no chao", RestaurarPeloConsole);
            MmoTest.Registrar(G, "console: portal_spawn mover 6 poe o portal nos pes do admin", MoverPeloConsole);
        }

        /// <summary>
        /// Read on every access, so each case sees the current local player, which is null when no
        /// character is loaded; every case that uses it checks for that.
        /// </summary>
        private static Player Eu => Player.m_localPlayer;

        private static IEnumerator Altura()
        {
            // Any altar position works; with y 40 the pocket must come out at 40 + 3500 = 3540,
            // within 0.01.
            Vector3 altar = new Vector3(1234f, 40f, -567f);
            Vector3 bolso;
            MmoTest.Ok(CityInterior.BolsoDoAltar(altar, out bolso), "bolso calculado");
            MmoTest.Perto(3540f, bolso.y, 0.01f, "3500 m acima do altar");
            MmoTest.Ok(Character.InInterior(bolso), "o jogo trata como interior");
            // Dungeons sit near altar height plus 5000, here 5040; the gap |3540 - 5040| = 1500
            // must exceed 1000.
            MmoTest.Ok(Mathf.Abs(bolso.y - (altar.y + 5000f)) > 1000f, "longe da faixa das masmorras (5000 m)");
            yield break;
        }

        private static IEnumerator LimpezaPoupa()
        {
            Player p = Eu;
            if (p == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            // Two chests are placed 15 m off the player in x and z, 2 m apart, so both lie inside
            // the cleanup radius of 10 around pos.
            Vector3 pos = p.transform.position + new Vector3(15f, 0f, 15f);
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            GameObject doJogo = Object.Instantiate(prefab, pos, Quaternion.identity);
            GameObject doMod = Object.Instantiate(prefab, pos + Vector3.right * 2f, Quaternion.identity);
            // Only the second chest gets the mmo_city_piece ZDO flag, which is what separates a
            // mod piece from a game piece in this case.
            doMod.GetComponent<ZNetView>().GetZDO().Set("mmo_city_piece", true);

            int n = CityInterior.LimpaBolso(pos, 10f);
            // One frame lets the removal take effect; Unity's overloaded == then makes a destroyed
            // GameObject compare equal to null.
            yield return null;

            MmoTest.Ok(doJogo != null, "bau do jogo ficou");
            MmoTest.Ok(doMod == null, "peca marcada do mod saiu");
            MmoTest.Ok(n >= 1, $"{n} objeto(s) do mod removido(s)");

            // The chest that stayed is removed after the checks, with ownership claimed first so
            // this client may destroy the networked object.
            if (doJogo != null)
            {
                doJogo.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(doJogo);
            }
        }

        /// <summary>
        /// Returns the first DungeonGenerator above 4500 m whose x/z position is within 80 m of the
        /// entrance, or null; height is left out of the distance because the interior sits far
        /// above the surface entrance.
        /// </summary>
        private static DungeonGenerator GeradorPerto(Vector3 entrada)
        {
            foreach (DungeonGenerator g in Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
            {
                if (g != null && g.transform.position.y > 4500f
                    && Vector2.Distance(new Vector2(g.transform.position.x, g.transform.position.z),
                        new Vector2(entrada.x, entrada.z)) < 80f)
                {
                    return g;
                }
            }

            return null;
        }

        /// <summary>
        /// Counts CreatureSpawner objects by the same rule as GeradorPerto, above 4500 m and within
        /// 80 m horizontally, so a restore that adds spawn points shows up as a higher count.
        /// </summary>
        private static int Spawners(Vector3 entrada)
        {
            int n = 0;
            foreach (CreatureSpawner sp in Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
            {
                if (sp != null && sp.transform.position.y > 4500f
                    && Vector2.Distance(new Vector2(sp.transform.position.x, sp.transform.position.z),
                        new Vector2(entrada.x, entrada.z)) < 80f)
                {
                    n++;
                }
            }

            return n;
        }

        private static int Salas(DungeonGenerator g)
        {
            // Counts rooms including inactive children; a null generator gives 0, so checks such
            // as "> 5" fail instead of throwing.
            return g == null ? 0 : g.GetComponentsInChildren<Room>(true).Length;
        }

        // Apaga o gerador da cidadela e confere que a restauracao o coloca de volta identico.
        private static IEnumerator CidadelaVolta()
        {
            Player p = Eu;
            if (p == null || ZoneSystem.instance == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            ZoneSystem.LocationInstance loc;
            // The test world must hold this location; the search starts from the player's current
            // position.
            if (!ZoneSystem.instance.FindClosestLocation("Mistlands_DvergrBossEntrance1",
                    p.transform.position, out loc))
            {
                MmoTest.Ok(false, "o mundo de teste tem a Cidadela Infestada");
                yield break;
            }

            // The start position and the god mode state are saved so both can be put back on every
            // exit path; god mode is on while at the citadel.
            Vector3 volta = p.transform.position;
            bool deus = p.InGodMode();
            p.SetGodMode(true);
            try
            {
                Vector3 entrada = loc.m_position;
                // TeleportTo can refuse while another teleport is running, so it is retried every
                // 0.5 s for up to 8 s, aiming 3 m above the entrance.
                float fim = Time.time + 8f;
                while (!p.TeleportTo(entrada + Vector3.up * 3f, p.transform.rotation, true) && Time.time < fim)
                {
                    yield return new WaitForSeconds(0.5f);
                }

                // Waits up to 90 s for the teleport to end, the Location to be found within 60 m
                // and the generator to have more than 5 rooms, which marks the interior as built.
                yield return MmoTest.EsperaAte(
                    () =>
                        !p.IsTeleporting()
                        && BossLocationRestore.LocationPerto(entrada, 60f) != null
                        && Salas(GeradorPerto(entrada)) > 5,
                    90f,
                    "cidadela carregada");

                Location location = BossLocationRestore.LocationPerto(entrada, 60f);
                DungeonGenerator gen = GeradorPerto(entrada);
                int salasAntes = Salas(gen);
                MmoTest.Ok(location != null && gen != null && salasAntes > 5,
                    $"cidadela original: {salasAntes} sala(s)");
                // Leaving here takes the player back first, so the player is not left at the citadel.
                if (location == null || gen == null)
                {
                    p.SetGodMode(deus);
                    float sai_fim = Time.time + 8f;
                    while (!p.TeleportTo(volta, p.transform.rotation, true) && Time.time < sai_fim)
                    {
                        yield return new WaitForSeconds(0.5f);
                    }

                    yield break;
                }

                // The generator position and the spawner count taken before deletion are the
                // baseline the restored interior is compared with.
                Vector3 posGen = gen.transform.position;
                int spawnersAntes = Spawners(entrada);

                // Apaga so o gerador, como o bug fazia.
                gen.GetComponent<ZNetView>().ClaimOwnership();
                // Ownership was claimed just above so this client may destroy the networked
                // generator.
                ZNetScene.instance.Destroy(gen.gameObject);
                // One second gives the destroy time to take effect before checking that no
                // generator is left.
                yield return new WaitForSeconds(1f);
                MmoTest.Ok(GeradorPerto(entrada) == null, "gerador apagado (como o bug fazia)");

                // RestauraInterior returns report lines, each forwarded as a note in the test log.
                foreach (string linha in BossLocationRestore.RestauraInterior(location))
                {
                    MmoTest.Nota(linha);
                }

                yield return new WaitForSeconds(1f);

                DungeonGenerator volta2 = GeradorPerto(entrada);
                int salasDepois = Salas(volta2);
                MmoTest.Ok(volta2 != null, "gerador de volta");
                // Equal room counts before and after show the interior was generated from the same
                // seed.
                MmoTest.Igual(salasAntes, salasDepois, "mesmo numero de salas (mesma semente)");
                MmoTest.Ok(volta2 != null
                           && Vector3.Distance(volta2.transform.position, posGen) < 0.1f,
                    "no mesmo lugar");
                // The spawner count must match the baseline, so restoring must not add a second
                // set of spawn points.
                MmoTest.Igual(spawnersAntes, Spawners(entrada), "nenhum ponto de spawn duplicado");

                // A entrada: o Teleport com alvo que fica abaixo de 2000 m.
                Teleport entradaTp = null;
                // Inactive teleports are included; the first one with a target point below 2000 m
                // is taken as the surface entrance.
                foreach (Teleport tp in location.GetComponentsInChildren<Teleport>(true))
                {
                    if (tp.m_targetPoint != null && tp.transform.position.y < 2000f)
                    {
                        entradaTp = tp;
                        break;
                    }
                }

                MmoTest.Ok(entradaTp != null, "teleporte da entrada");
                if (entradaTp != null)
                {
                    // FindFloor at the target's teleport point checks there is ground on the far
                    // side of the entrance.
                    MmoTest.Ok(ZoneSystem.instance.FindFloor(
                        entradaTp.m_targetPoint.GetTeleportPoint(), out _), "chao do outro lado da entrada");
                }

                // A second restore must end its report with the line saying zero objects were
                // placed, which shows that repeating it adds nothing; the check depends on that
                // exact text.
                IList<string> de_novo = BossLocationRestore.RestauraInterior(location);
                MmoTest.Ok(de_novo.Count > 0 && de_novo[de_novo.Count - 1].Contains(": 0 objeto(s) reposto(s)"),
                    "rodar de novo nao duplica nada");
            }
            finally
            {
                // Runs when the try block ends, including the early exit when the citadel is
                // missing and any exception from a check, so god mode is put back in each case.
                p.SetGodMode(deus);
            }

            // The way back uses the same 8 s retry loop, then waits up to 60 s for the teleport to
            // finish.
            float volta_fim = Time.time + 8f;
            while (!p.TeleportTo(volta, p.transform.rotation, true) && Time.time < volta_fim)
            {
                yield return new WaitForSeconds(0.5f);
            }

            yield return MmoTest.EsperaAte(() => !p.IsTeleporting(), 60f, "de volta ao ponto de partida");
        }

        private static IEnumerator PortalNaPosicao()
        {
            Player p = Eu;
            if (p == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            // PortalAqui places the tier 6 portal at the player; the next frame lets the object
            // exist before searching.
            MmoTest.Ok(SpawnVillage.PortalAqui(6, p), "portal criado");
            yield return null;

            TeleportWorld achado = null;
            // Looks for a valid TeleportWorld tagged mmo_city_6 within 0.5 m of the player; with
            // several matches the last one found is kept.
            foreach (TeleportWorld tp in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                ZNetView z = tp.GetComponent<ZNetView>();
                if (z != null && z.IsValid()
                    && z.GetZDO().GetString(ZDOVars.s_tag, "") == "mmo_city_6"
                    && Vector3.Distance(tp.transform.position, p.transform.position) < 0.5f)
                {
                    achado = tp;
                }
            }

            MmoTest.Ok(achado != null, "portal 'mmo_city_6' nos pes do jogador");

            // Com a chave do portal manual ligada, a refundacao nao cria outro portal no spawn.
            ZoneSystem.instance.SetGlobalKey(SpawnVillage.ChavePortalManual(6));
            // The manual-portal global key is set just for this check and removed right after, so
            // it does not stay set in the world for other cases.
            MmoTest.Ok(!SpawnVillage.LiberaPortal(CitySystem.ByTier(6)),
                "refundacao nao cria outro portal no spawn");
            ZoneSystem.instance.RemoveGlobalKey(SpawnVillage.ChavePortalManual(6));

            // The portal made by this case is destroyed at the end, with ownership claimed first.
            if (achado != null)
            {
                achado.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(achado.gameObject);
            }
        }

        /// <summary>
        /// Runs a console command through the game's console as if it had been typed.
        /// </summary>
        private static void Console_(string cmd)
        {
            Console.instance.TryRunCommand(cmd, false, true);
        }

        /// <summary>
        /// Teleports the player to the citadel and waits until it is built, then hands the entrance
        /// to the callback; an iterator cannot return a value, so Vector3.zero is the signal that
        /// the location was not found. God mode is left to the caller.
        /// </summary>
        private static IEnumerator VaiParaCidadela(Player p, Action<Vector3> ok)
        {
            if (!ZoneSystem.instance.FindClosestLocation("Mistlands_DvergrBossEntrance1",
                    p.transform.position, out ZoneSystem.LocationInstance l))
            {
                ok(Vector3.zero);
                yield break;
            }

            Vector3 entrada = l.m_position;
            float fim = Time.time + 8f;
            while (!p.TeleportTo(entrada + Vector3.up * 3f, p.transform.rotation, true) && Time.time < fim)
            {
                yield return new WaitForSeconds(0.5f);
            }

            yield return MmoTest.EsperaAte(
                () => !p.IsTeleporting()
                      && BossLocationRestore.LocationPerto(entrada, 60f) != null
                      && Salas(GeradorPerto(entrada)) > 5,
                90f, "cidadela carregada");

            ok(entrada);
        }

        // O caminho de ponta a ponta pelo terminal: restaura, espera a cidade renascer e confere a
        // posicao e o chao do portal.
        private static IEnumerator RestaurarPeloConsole()
        {
            Player p = Eu;
            if (p == null || Console.instance == null)
            {
                MmoTest.Ok(false, "personagem e console ativos");
                yield break;
            }

            Vector3 volta = p.transform.position;
            bool deus = p.InGodMode();
            p.SetGodMode(true);
            Vector3 entrada = Vector3.zero;
            // The lambda writes the entrance into the local, which stays zero when no citadel
            // exists.
            yield return VaiParaCidadela(p, e => entrada = e);
            if (entrada == Vector3.zero)
            {
                MmoTest.Ok(false, "cidadela no mundo de teste");
                p.SetGodMode(deus);
                yield break;
            }

            // Apaga a cidadela, que e o estrago do bug.
            DungeonGenerator gen = GeradorPerto(entrada);
            // Without a generator the case gives up, but first restores god mode and takes the
            // player back.
            if (gen == null)
            {
                MmoTest.Ok(false, "gerador da cidadela encontrado");
                p.SetGodMode(deus);
                float sai_fim = Time.time + 8f;
                while (!p.TeleportTo(volta, p.transform.rotation, true) && Time.time < sai_fim)
                {
                    yield return new WaitForSeconds(0.5f);
                }

                yield break;
            }

            int salasAntes = Salas(gen);
            gen.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(gen.gameObject);
            yield return new WaitForSeconds(1f);

            // Execucoes is read before the command, so the wait below can tell when this
            // particular console run has finished.
            int antes = BossLocationRestore.Execucoes;
            Console_("mmo_city restaurar 6");
            yield return MmoTest.EsperaAte(() => BossLocationRestore.Execucoes > antes, 30f,
                "restaurar executado pelo console");
            MmoTest.Nota(BossLocationRestore.UltimoResultado);

            yield return new WaitForSeconds(1f);
            MmoTest.Igual(salasAntes, Salas(GeradorPerto(entrada)), "cidadela de volta, mesmas salas");

            // Restoring must also found the tier 6 city again, within 60 s.
            yield return MmoTest.EsperaAte(() => CitySystem.IsFounded(6), 60f,
                "cidade da Mistlands refundada");

            Vector3 cidade;
            // The city height must be within 60 m of entrance plus 3500; an entrance at y 120
            // accepts heights between 3560 and 3680.
            MmoTest.Ok(CitySystem.FoundedPos(6, out cidade) && Mathf.Abs(cidade.y - (entrada.y + 3500f)) < 60f,
                $"cidade a 3500 m ({cidade:F0})");

            yield return new WaitForSeconds(2f);
            TeleportWorld tp6 = null;
            // A portal above 3000 m tagged mmo_city_6 is the city's portal, as opposed to the
            // spawn portal near the ground.
            foreach (TeleportWorld tp in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                ZNetView z = tp.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && tp.transform.position.y > 3000f
                    && z.GetZDO().GetString(ZDOVars.s_tag, "") == "mmo_city_6")
                {
                    tp6 = tp;
                }
            }

            MmoTest.Ok(tp6 != null, "portal da cidade existe");
            if (tp6 != null)
            {
                // Samples 2 m in front of the portal and requires floor within 1.5 m of the
                // portal's height, so the player steps out onto ground.
                Vector3 fora = tp6.transform.position + tp6.transform.forward * 2f;
                MmoTest.Ok(
                    ZoneSystem.instance.FindFloor(fora, out float chao)
                    && Mathf.Abs(chao - tp6.transform.position.y) < 1.5f,
                    $"chao na saida do portal da cidade ({tp6.transform.position:F1})");
            }

            p.SetGodMode(deus);
            float volta_fim = Time.time + 8f;
            while (!p.TeleportTo(volta, p.transform.rotation, true) && Time.time < volta_fim)
            {
                yield return new WaitForSeconds(0.5f);
            }

            yield return MmoTest.EsperaAte(() => !p.IsTeleporting(), 60f, "de volta");
        }

        // O portal do spawn movido pelo terminal para os pes do admin: nao pode ficar dois.
        private static IEnumerator MoverPeloConsole()
        {
            Player p = Eu;
            if (p == null || Console.instance == null)
            {
                MmoTest.Ok(false, "personagem e console ativos");
                yield break;
            }

            yield return new WaitForSeconds(2.5f);

            // The spot is recorded after the pause; the moved portal must end up within 1 m of it.
            Vector3 aqui = p.transform.position;
            Console_("mmo_city portal_spawn mover 6");

            TeleportWorld achado = null;
            // Polls for up to 15 s for a valid tier 6 portal below 2000 m within 1 m of the
            // recorded spot; the lambda keeps the match in achado.
            yield return MmoTest.EsperaAte(() =>
            {
                foreach (TeleportWorld tp in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                {
                    ZNetView z = tp.GetComponent<ZNetView>();
                    if (z != null && z.IsValid() && tp.transform.position.y < 2000f
                        && z.GetZDO().GetString(ZDOVars.s_tag, "") == "mmo_city_6"
                        && Vector3.Distance(tp.transform.position, aqui) < 1f)
                    {
                        achado = tp;
                        return true;
                    }
                }

                return false;
            }, 15f, "portal nos pes do admin");

            MmoTest.Ok(achado != null, "portal do spawn movido para o admin");

            int n = 0;
            // Counts across all ZDOs, loaded or not, those flagged mmo_city_portal, below 2000 m
            // and tagged mmo_city_6; exactly one means moving did not leave the old portal behind.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo != null && zdo.GetBool("mmo_city_portal", false)
                    && zdo.GetPosition().y < 2000f
                    && zdo.GetString(ZDOVars.s_tag, "") == "mmo_city_6")
                {
                    n++;
                }
            }

            MmoTest.Igual(1, n, "um portal do spawn do tier 6, nao dois");
        }
    }

    /// <summary>
    /// Cases for TeleportWatch: Pendentes lists what is still pending at a position, Descreve turns
    /// that into diagnostic text and Libera tries to end a player's running teleport.
    /// </summary>
    internal static class TeleporteTests
    {
        private const string G = "teleporte";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "area carregada: nada pendente", NadaPendente);
            MmoTest.Registrar(G, "libera conclui o teleporte no chao do destino", LiberaNoChao);
            MmoTest.Registrar(G, "sem terreno no destino nao libera", SemTerrenoNaoLibera);
        }

        private static Player Eu => Player.m_localPlayer;

        /// <summary>
        /// Tries every 0.25 s for up to 6 s to start a teleport to alvo, and reports through the
        /// callback whether one started; after 6 s without success it reports false.
        /// </summary>
        private static IEnumerator Comeca(Player p, Vector3 alvo, Action<bool> ok)
        {
            float fim = Time.time + 6f;
            while (Time.time < fim)
            {
                // So pede o teleporte quando o personagem nao esta ja a caminho.
                if (!p.IsTeleporting() && p.TeleportTo(alvo, p.transform.rotation, true))
                {
                    ok(true);
                    yield break;
                }

                yield return new WaitForSeconds(0.25f);
            }

            ok(false);
        }

        private static IEnumerator NadaPendente()
        {
            Player p = Eu;
            if (p == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            // Waits up to 10 s for the pending list to empty, then checks it once more and checks
            // that the diagnostic says the zone is loaded.
            yield return MmoTest.EsperaAte(
                () => TeleportWatch.Pendentes(p.transform.position).Count == 0,
                10f,
                "objetos em volta do jogador criados");
            MmoTest.Igual(0, TeleportWatch.Pendentes(p.transform.position).Count,
                "nada pendente onde o jogador esta");
            MmoTest.Ok(TeleportWatch.Descreve(p.transform.position,
                    TeleportWatch.Pendentes(p.transform.position)).Contains("zona carregada: sim"),
                "diagnostico ve a zona carregada");
        }

        private static IEnumerator LiberaNoChao()
        {
            Player p = Eu;
            if (p == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            Vector3 start = p.transform.position;
            // The target is 20 m along x, inside the area already loaded, so there is ground there
            // to release the player onto.
            Vector3 alvo = start + new Vector3(20f, 0f, 0f);

            bool comecou = false;
            yield return Comeca(p, alvo, b => comecou = b);
            // Right after a successful TeleportTo the teleport is still running, which is the
            // state Libera must end.
            MmoTest.Ok(comecou && p.IsTeleporting(), "teleporte longo em andamento");
            if (!comecou)
            {
                yield break;
            }

            MmoTest.Ok(TeleportWatch.Libera(p), "vigia liberou");
            MmoTest.Ok(!p.IsTeleporting(), "jogador fora do teleporte");

            Vector3 atual = p.transform.position;
            MmoTest.Perto(0f, Vector2.Distance(new Vector2(atual.x, atual.z), new Vector2(alvo.x, alvo.z)), 0.5f,
                "no ponto de destino");
            // If FindFloor finds no floor at the target, the height check passes; otherwise the
            // player must be within 1 m of the floor.
            MmoTest.Ok(ZoneSystem.instance.FindFloor(alvo, out float chao)
                           ? Mathf.Abs(atual.y - chao) < 1f
                           : true,
                $"no chao (y {atual.y:0.0})");

            // Espera o portal do jogo fechar antes do proximo teste.
            yield return new WaitForSeconds(2.2f);
        }

        private static IEnumerator SemTerrenoNaoLibera()
        {
            Player p = Eu;
            if (p == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            Vector3 de = p.transform.position;
            // 4000 m in both x and z is far enough that its zone should not be loaded yet, which
            // is asserted before starting.
            Vector3 longe = de + new Vector3(4000f, 0f, 4000f);

            MmoTest.Ok(!ZoneSystem.instance.IsZoneLoaded(longe), "zona distante ainda sem terreno");
            bool comecou = false;
            yield return Comeca(p, longe, b => comecou = b);
            if (!comecou)
            {
                MmoTest.Ok(false, "teleporte longo iniciado");
                yield break;
            }

            try
            {
                MmoTest.Ok(!TeleportWatch.Libera(p), "sem terreno: nao solta o jogador no vazio");
                MmoTest.Ok(p.IsTeleporting(), "segue esperando");
                MmoTest.Ok(TeleportWatch.Descreve(longe,
                        TeleportWatch.Pendentes(longe)).Contains("zona carregada: NAO"),
                    "diagnostico diz que a zona nao carregou");
            }
            finally
            {
                // Desfaz por conta propria, mesmo se uma conferencia falhar.
                p.m_teleporting = false;
                // Together with the flag cleared above, zeroing the timer and moving the player
                // back to the start ends the teleport without going through the game's arrival.
                p.m_teleportTimer = 0f;
                p.transform.position = de;
                // The body may be missing, so its velocity is zeroed only when present.
                if (p.m_body != null)
                {
                    p.m_body.linearVelocity = Vector3.zero;
                }
            }

            yield return new WaitForSeconds(2.2f);
        }
    }

    /// <summary>
    /// Cases checking that items do not carry the game's cheated mark: the game's bypass switch
    /// must be on, and the mark must be gone after loading, after pickup and on newly created
    /// items.
    /// </summary>
    internal static class TrapacaTests
    {
        private const string G = "trapaca";

        internal static void Registrar()
        {
            MmoTest.Registrar(G, "interruptor do jogo ligado", Interruptor);
            MmoTest.Registrar(G, "item marcado perde a marca ao carregar a mochila", AoCarregar);
            MmoTest.Registrar(G, "item marcado entra limpo na mochila", AoPegar);
            MmoTest.Registrar(G, "drop de criatura e item novo nascem sem marca", AoNascer);
        }

        private static Player Eu => Player.m_localPlayer;

        private static IEnumerator Interruptor()
        {
            MmoTest.Ok(PlayerProfile.s_bypassCheatChecks, "PlayerProfile.s_bypassCheatChecks = true");
            yield break;
        }

        // Mochila criada aqui, longe de qualquer save: o item marcado passa por Save e Load.
        private static IEnumerator AoCarregar()
        {
            // An inventory tied to no save, 4 by 2 slots, so the round trip below touches no
            // player data.
            var mochila = new Inventory("teste", null, 4, 2);
            // This AddItem overload creates the item by name, the path the console uses, and the
            // item must already come out unmarked.
            ItemDrop.ItemData lixo = mochila.AddItem("Wood", 5, 1, 0, 0L, "", true, false);
            MmoTest.Ok(lixo != null && !lixo.m_cheated, "criado pelo caminho do console: ja nasce sem marca");

            // The mark is set by hand, then the inventory is written to a package; SetPos(0)
            // rewinds it so Load reads from the start.
            lixo.m_cheated = true;
            var pkg = new ZPackage();
            mochila.Save(pkg);
            pkg.SetPos(0);

            var outra = new Inventory("teste2", null, 4, 2);
            outra.Load(pkg);
            var itens = outra.GetAllItems();
            bool marcado = false;
            foreach (ItemDrop.ItemData item in itens)
            {
                // OR over all items, so a single marked item fails the check.
                marcado |= item.m_cheated;
            }

            MmoTest.Ok(itens.Count == 1 && !marcado, "depois de carregar: sem marca");
            yield break;
        }

        private static IEnumerator AoPegar()
        {
            Player p = Eu;
            if (p == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            ItemDrop prefab = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>();
            // The item data comes from the prefab through Clone, is given its drop prefab and a
            // stack of 1, then is marked as cheated.
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_dropPrefab = prefab.gameObject;
            item.m_stack = 1;
            item.m_cheated = true;

            bool entrou = p.GetInventory().AddItem(item);
            MmoTest.Ok(entrou, "item entrou na mochila");
            // The assertion reads the same instance that was passed to AddItem, so the mark must
            // be cleared on that instance.
            MmoTest.Ok(!item.m_cheated, "entrou sem marca");
            p.GetInventory().RemoveItem(item);
        }

        // Drop de criatura e item criado no mundo por OnCreateNew: nenhum pode nascer marcado.
        private static IEnumerator AoNascer()
        {
            Player p = Eu;
            if (p == null)
            {
                MmoTest.Ok(false, "personagem ativo");
                yield break;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("Wood");
            // Snapshot of the ItemDrops already in the scene, so only items created by this case
            // are counted and removed.
            var antes = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));

            Vector3 pos = p.transform.position + p.transform.forward * 3f + Vector3.up;
            // Drops 3 wood the way creature drops are made, 3 m in front of the player and 1 m up.
            CharacterDrop.DropItems(
                new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(prefab, 3) },
                pos, 0.5f, true);
            GameObject solto = Object.Instantiate(prefab, pos + Vector3.right, Quaternion.identity);
            // A second wood is instantiated 1 m to the side and passed through OnCreateNew, the
            // other creation path this case covers.
            ItemDrop.OnCreateNew(solto, true);

            // One frame lets the new objects show up in FindObjectsByType.
            yield return null;

            int nasceram = 0;
            int marcados = 0;
            foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (item == null || antes.Contains(item))
                {
                    continue;
                }

                // Each new item is counted, checked for the mark, then destroyed; ?. skips
                // claiming ownership when the item has no ZNetView.
                nasceram++;
                if (item.m_itemData.m_cheated)
                {
                    marcados++;
                }

                item.GetComponent<ZNetView>()?.ClaimOwnership();
                ZNetScene.instance.Destroy(item.gameObject);
            }

            // At least 2 new items are required, one from each creation path, rather than an exact
            // count.
            MmoTest.Ok(nasceram >= 2, $"{nasceram} item(ns) novo(s) no chao");
            MmoTest.Igual(0, marcados, "nenhum nasceu marcado (drop de criatura marcada e OnCreateNew com trapaca)");
        }
    }
}
