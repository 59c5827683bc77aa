/*
 * Registers an in-game test suite for the arena with MmoTest and runs each case as a coroutine
 * against the live world. Most cases switch on ArenaEnabled, and some also switch ArenaDebugSolo
 * or ArenaBlockConsumables. They make sure the tower and its box exist through GaranteTorre, then
 * act through real game paths (teleports, damage, eating, placing pieces) or write forged global
 * keys, and assert with MmoTest.Ok, Igual and Perto. Shared helpers move the local player into the
 * gallery or back out beside the tower, and LimpaEstado discards a running bout or empties the
 * queue so the next case starts clean. Cases that change config values save them first and write
 * them back at their end.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;
using ValheimMMO.Arena;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.Progression;
using ValheimMMO.Pvp;
using ValheimMMO.Social;

namespace ValheimMMO.Testing
{
    internal static class ArenaTests
    {
        /// <summary>
        /// Group name for every arena case in Registrar; only the patch check goes under a
        /// different group.
        /// </summary>
        const string G = "arena";
        /// <summary>
        /// Timeout given to every wait that depends on a teleport finishing or on arriving in the
        /// ring, set well above the other waits used here.
        /// </summary>
        const float LimiteTeleporte = 120f;

        /// <summary>
        /// Pairs each coroutine with a group name and a description string in MmoTest.
        /// </summary>
        internal static void Registrar()
        {
            MmoTest.Registrar("mod", "patches aplicados", PatchesAplicados);
            MmoTest.Registrar(G, "torre fundada e caixa plausivel", TorreFundada);
            MmoTest.Registrar(G, "caixa forjada e recusada", CaixaForjada);
            MmoTest.Registrar(G, "ficha forjada e ignorada pelo servidor", FichaForjada);
            MmoTest.Registrar(G, "luta forjada nao paga premio", LutaForjada);
            MmoTest.Registrar(G, "morrer na arena nao cobra nada", MorteSemPenalidade);
            MmoTest.Registrar(G, "morrer na arquibancada sem luta cobra", MorteSemLutaCobra);
            MmoTest.Registrar(G, "consumivel bloqueado dentro e livre fora", Consumivel);
            MmoTest.Registrar(G, "nao se constroi na arena", SemConstruir);
            MmoTest.Registrar(G, "ciclo solo: fila, luta, derrota, andar", CicloSolo);
            MmoTest.Registrar(G, "espelho da luta e reposto se um cliente apagar", EspelhoReposto);
            MmoTest.Registrar(G, "ponto de chegada forjado e recusado", PontoForjado);
            MmoTest.Registrar(G, "descartar a luta limpa a fila na memoria", DescarteLimpaFila);
            MmoTest.Registrar(G, "contador de id nao estoura", ContadorNaoEstoura);
            MmoTest.Registrar(G, "quem morre fora da arena nao perde a vaga na fila", MorteNaoTiraDaFila);
        }

        static void LimpaEstado()
        {
            // DescarteLimpaFila checks that Descarta also empties the queue, so when a bout exists
            // the early return skips TesteLimpaFila; with no bout, only the queue is cleared
            // through the test hook.
            if (ArenaBout.Atual() != null) { ArenaBout.Descarta("fim de caso de teste"); return; }
            ArenaBout.TesteLimpaFila();
        }
        /// <summary>
        /// Read on every access rather than cached, so it follows whatever Player.m_localPlayer
        /// holds at that moment, including null.
        /// </summary>
        static Player Eu => Player.m_localPlayer;
        /// <summary>
        /// Forces the arena on and returns the previous setting, so the caller can write it back at
        /// the end of the case.
        /// </summary>
        static bool LigaArena()
        {
            bool a = ModConfig.ArenaEnabled.Value;
            ModConfig.ArenaEnabled.Value = true;
            return a;
        }

        /// <summary>
        /// Internal entry point that hands GaranteTorre's enumerator to whatever drives this one,
        /// so other code can reuse the tower setup.
        /// </summary>
        internal static IEnumerator GaranteTorrePublic()
        {
            yield return GaranteTorre();
        }

        /// <summary>
        /// Returns at once only when the tower position and a box that passes validation are both
        /// stored; a tower with a rejected box falls through and is built again.
        /// </summary>
        static IEnumerator GaranteTorre()
        {
            // Sem a cidade de tier 1 fundada, funda uma perto do jogador antes
            // de erguer a torre.
            if (ArenaSystem.Founded(out _) && ArenaSystem.Caixa(out _)) yield break;
            if (!CitySystem.FoundedPos(1, out _))
            {
                // ByTier(1) may return null; then no city is founded, but the wait and the tower
                // build still happen.
                CityDef hub = CitySystem.ByTier(1);
                if (hub != null)
                {
                    // The city goes 80 along x and z from the player, and the tower 60. The
                    // message is only logged, so a failed founding does not stop the case.
                    CitySystem.Found(hub, Eu.transform.position + new Vector3(80f, 0f, 80f), Eu, out string msg);
                    if (!string.IsNullOrEmpty(msg)) Plugin.Log.LogInfo("[MMOTEST] cidade hub: " + msg);
                }
                yield return MmoTest.Espera(2);
            }
            // FoundNow's result is not checked; success is judged by waiting up to 20 for Caixa to
            // report a valid box.
            ArenaTower.FoundNow(Eu.transform.position + new Vector3(60f, 0f, 60f));
            yield return MmoTest.EsperaAte(() => ArenaSystem.Caixa(out _), 20, "a caixa da arena ser gravada");
        }

        // --- teleporte real, igual os outros casos da suite -----------------

        static IEnumerator Teleporta(Vector3 destino, Quaternion rot, Func<bool> chegou, string oque)
        {
            // Gate for a new teleport: the local player must exist, must not be mid-teleport, and
            // m_teleportCooldown must have reached 2.
            yield return MmoTest.EsperaAte(
                () => Eu != null && !Eu.IsTeleporting() && Eu.m_teleportCooldown >= 2f,
                30, "o jogo liberar um novo teleporte");
            // If the wait ended because the player vanished, the case records a failure and stops
            // instead of dereferencing null.
            if (Eu == null) { MmoTest.Ok(false, "sem jogador para teleportar (" + oque + ")"); yield break; }

            // TeleportTo's boolean is asserted. Arrival then needs the caller's predicate plus the
            // teleport flag being cleared, so a player still mid-teleport at the destination does
            // not count as arrived.
            MmoTest.Ok(Eu.TeleportTo(destino, rot, distantTeleport: true), "o jogo aceitou o teleporte (" + oque + ")");
            yield return MmoTest.EsperaAte(() => chegou() && !Eu.IsTeleporting(), LimiteTeleporte, oque);
        }

        static IEnumerator VaiParaGaleria()
        {
            // Lands 0.6 above the stored gallery point, facing +x; arrival means Dentro reports
            // the player inside the box.
            if (!ArenaSystem.Galeria(out Vector3 galeria)) { MmoTest.Ok(false, "ponto da galeria nao gravado"); yield break; }
            yield return Teleporta(galeria + Vector3.up * 0.6f, Quaternion.LookRotation(Vector3.right),
                () => ArenaSystem.Dentro(Eu), "chegar dentro da caixa da arena");
        }

        static IEnumerator SaiDaArena()
        {
            // With no tower stored there is nowhere to go, so it returns without asserting. The
            // target is 1 up and 6 back on z from the tower, and success means Dentro is false.
            if (!ArenaSystem.Founded(out Vector3 torre)) yield break;
            yield return Teleporta(torre + new Vector3(0f, 1f, -6f), Quaternion.identity,
                () => !ArenaSystem.Dentro(Eu), "sair da caixa da arena");
        }

        /// <summary>
        /// Coin count by the "$item_coins" item name, used to detect any payout.
        /// </summary>
        static int Moedas() => Eu.GetInventory().CountItems("$item_coins");

        // Mata de verdade: o dano passa pelo caminho normal do jogo.
        static void Mata()
        {
            var hit = new HitData();
            // One million of plain damage is meant to kill in one hit; the hit point is the
            // player's own position, aimed downward.
            hit.m_damage.m_damage = 1000000f;
            hit.m_point = Eu.transform.position;
            hit.m_dir = Vector3.down;
            Eu.Damage(hit);
        }

        // --- patches ---------------------------------------------------------

        static IEnumerator PatchesAplicados()
        {
            // Expects the failure list to be empty, then emits one failing line per rejected patch
            // class so the report names each one.
            MmoTest.Igual(0, Plugin.PatchesComFalha.Count, "classes de patch recusadas pelo Harmony");
            foreach (string f in Plugin.PatchesComFalha) MmoTest.Ok(false, "patch recusado -> " + f);
            yield break;
        }

        // --- torre fundada e caixa plausível ----------------------------------

        static IEnumerator TorreFundada()
        {
            bool antes = LigaArena();
            yield return GaranteTorre();

            MmoTest.Ok(ArenaSystem.Founded(out _), "torre gravada (mmo_arena_pos)");
            MmoTest.Ok(ArenaSystem.Caixa(out Bounds caixa), "caixa gravada (mmo_arena_box)");
            MmoTest.Ok(ArenaSystem.Entrada(out _), "chegada do lutador A gravada");
            MmoTest.Ok(ArenaSystem.EntradaB(out _), "chegada do lutador B gravada");
            MmoTest.Ok(ArenaSystem.Galeria(out _), "chegada da galeria gravada");

            // Calls Caixa again so the size checks run only on a box that was actually accepted.
            if (ArenaSystem.Caixa(out caixa))
            {
                // Expected box: centre about 3200 high within 40, width strictly between 10 and
                // 60, length strictly between 20 and 60, and centre height more than 300 away from
                // 2600.
                MmoTest.Perto(3200f, caixa.center.y, 40f, "altura do centro da caixa");
                MmoTest.Ok(caixa.size.x > 10f && caixa.size.x < 60f, $"largura da caixa plausivel (veio {caixa.size.x:0.#} m)");
                MmoTest.Ok(caixa.size.z > 20f && caixa.size.z < 60f, $"comprimento da caixa plausivel (veio {caixa.size.z:0.#} m)");
                MmoTest.Ok(Mathf.Abs(caixa.center.y - 2600f) > 300f, "caixa longe da faixa de ceu das raids");
            }

            ModConfig.ArenaEnabled.Value = antes;
        }

        static IEnumerator CaixaForjada()
        {
            bool antes = LigaArena();
            yield return GaranteTorre();

            // Writes a forged box string straight into the global keys, with six numbers far
            // beyond the sizes accepted in TorreFundada. For example, 100000 is well past the 60
            // upper limit, so validation must reject it.
            ZoneSystem.instance.SetGlobalKey("mmo_arena_box 0,0,0,100000,100000,100000");
            yield return MmoTest.Espera(0.5f);
            MmoTest.Ok(!ArenaSystem.Caixa(out _), "caixa implausivel recusada pelo saneamento");
            MmoTest.Ok(!ArenaSystem.Dentro(Eu), "Dentro() falso com a caixa forjada (senao a arena valeria no mundo todo)");
            MmoTest.Ok(!ArenaSystem.Dentro(new Vector3(5000f, 30f, -5000f)), "ponto distante nao esta 'na arena'");

            // The forged key still fails Caixa, so GaranteTorre rebuilds the tower after the wipe;
            // the next assert checks that the rewritten box is accepted.
            ArenaTower.Wipe(Eu.transform.position);
            yield return GaranteTorre();
            MmoTest.Ok(ArenaSystem.Caixa(out _), "caixa boa volta a valer depois do rebuild");

            ModConfig.ArenaEnabled.Value = antes;
        }

        // --- ficha forjada ---------------------------------------------------

        static IEnumerator FichaForjada()
        {
            bool antes = LigaArena();
            // Stores floor 11 through GravaFicha, then overwrites the record's global key with one
            // claiming 199. FichaDe must still return 11, which shows the server reads from memory
            // and not from the key.
            long uid = Clan.MyUid;

            var boa = new ArenaSystem.Ficha { Andar = 11 };
            ArenaSystem.GravaFicha(uid, boa);
            yield return MmoTest.Espera(0.5f);
            MmoTest.Igual(11, ArenaSystem.FichaDe(uid).Andar, "andar gravado pelo servidor");

            // The key name embeds the uid; the pipe-separated payload mimics a stored record with
            // 199 as its first field.
            ZoneSystem.instance.SetGlobalKey($"mmo_arena_f_{uid} 199|0|0|0|0");
            yield return MmoTest.Espera(0.5f);
            MmoTest.Igual(11, ArenaSystem.FichaDe(uid).Andar, "servidor IGNORA a ficha forjada na chave global (le da memoria)");

            ModConfig.ArenaEnabled.Value = antes;
        }

        // --- luta forjada ----------------------------------------------------

        static IEnumerator LutaForjada()
        {
            bool antes = LigaArena();
            yield return GaranteTorre();

            int moedasAntes = Moedas();
            double t0 = ZNet.instance.GetTimeSeconds();
            long uid = Clan.MyUid;
            // Forged bout: id 999, a made-up fighter 1 against the local uid, floor 199, state 2
            // (the value CicloSolo waits for as a started fight) and the current server time.
            // Names go through Clan.Esc like real entries.
            ZoneSystem.instance.SetGlobalKey($"mmo_arena_bout 999|1:{Clan.Esc("fantasma")}|{uid}:{Clan.Esc("eu")}|199|2|{t0:0.##}");
            // Gives the server 3.5 to see the key and, had it adopted the bout, to pay out or
            // change floors.
            yield return MmoTest.Espera(3.5f);

            MmoTest.Ok(ArenaBout.Atual() == null, "servidor nao adota a luta forjada");
            MmoTest.Igual(moedasAntes, Moedas(), "nenhuma moeda paga pela luta forjada");
            // Relies on FichaForjada having stored floor 11 earlier in the run; run on its own,
            // this check compares against whatever floor was last recorded.
            MmoTest.Igual(11, ArenaSystem.FichaDe(uid).Andar, "andar inalterado pela luta forjada");

            // Removes the forged key so it does not carry into later cases.
            ZoneSystem.instance.RemoveGlobalKey("mmo_arena_bout");
            ModConfig.ArenaEnabled.Value = antes;
        }

        // --- morte na arena nao custa nada ------------------------------------
        static IEnumerator MorteSemPenalidade()
        {
            bool antes = LigaArena();
            bool antesSolo = ModConfig.ArenaDebugSolo.Value;
            // DebugSolo on lets the arena grant the exemption without a second player;
            // MorteSemLutaCobra checks the same spot with it off.
            ModConfig.ArenaDebugSolo.Value = true;
            yield return GaranteTorre();

            yield return VaiParaGaleria();

            PlayerProgress progresso = PlayerProgress.Get(Eu);
            int levelAntes = progresso.Level;
            long xpAntes = progresso.Xp;
            float karmaAntes = Karma.Of(Eu);

            // Sem item nenhum não há o que provar sobre perda de itens.
            if (Eu.GetInventory().NrOfItems() == 0)
            {
                // Adds 5 Wood only when the inventory is empty, so the item-loss check has
                // something that could be lost.
                var wood = ObjectDB.instance?.GetItemPrefab("Wood");
                if (wood != null) Eu.GetInventory().AddItem(wood, 5);
                yield return MmoTest.Espera(0.5f);
            }
            int itensAntes = Eu.GetInventory().NrOfItems();
            MmoTest.Ok(itensAntes > 0, "inventario nao esta vazio (senao o teste de item nao prova nada)");

            MmoTest.Ok(ArenaSystem.SemPenalidade(Eu), "SemPenalidade verdadeiro dentro da arena com DebugSolo");

            Mata();
            // A null player also counts as dead, since the local player object may be gone after
            // death.
            yield return MmoTest.EsperaAte(
                () => Eu == null || Eu.IsDead(), 25, "a morte acontecer");
            yield return MmoTest.Espera(2f);

            // Re-reads the local player after the extra wait, so the checks use the current player
            // object rather than the one captured before the kill.
            Player quem = Player.m_localPlayer;
            if (quem == null) { MmoTest.Ok(false, "jogador nao existe depois da morte; nao da para conferir a isencao"); }
            else
            {
                PlayerProgress depois = PlayerProgress.Get(quem);
                MmoTest.Igual(levelAntes, depois.Level, "level depois de morrer na arena");
                MmoTest.Igual(xpAntes, depois.Xp, "XP depois de morrer na arena");
                // Karma is a float, so it is compared within 0.01 instead of exactly.
                MmoTest.Perto(karmaAntes, Karma.Of(quem), 0.01f, "karma depois de morrer na arena");
                MmoTest.Igual(itensAntes, quem.GetInventory().NrOfItems(), "itens no inventario depois de morrer na arena");
            }

            ModConfig.ArenaDebugSolo.Value = antesSolo;
            ModConfig.ArenaEnabled.Value = antes;
        }

        // Sem luta em andamento, estar dentro da caixa não isenta de nada.
        static IEnumerator MorteSemLutaCobra()
        {
            bool antes = LigaArena();
            bool antesSolo = ModConfig.ArenaDebugSolo.Value;
            // DebugSolo off and no bout running, so nothing should grant the exemption even inside
            // the box.
            ModConfig.ArenaDebugSolo.Value = false;
            yield return GaranteTorre();

            yield return VaiParaGaleria();
            MmoTest.Ok(ArenaBout.Atual() == null, "nenhuma luta em andamento (premissa do caso)");
            MmoTest.Ok(!ArenaSystem.SemPenalidade(Eu), "SemPenalidade FALSO dentro da arena sem luta (a arena nao e santuario)");

            ModConfig.ArenaDebugSolo.Value = antesSolo;
            ModConfig.ArenaEnabled.Value = antes;
            // Leaves the box last, after the config is restored, so later cases do not start
            // inside the arena.
            yield return SaiDaArena();
        }

        // --- consumível bloqueado --------------------------------------------

        static IEnumerator Consumivel()
        {
            bool antesEn = LigaArena();
            bool antesBloq = ModConfig.ArenaBlockConsumables.Value;
            ModConfig.ArenaBlockConsumables.Value = true;
            yield return GaranteTorre();

            var prefab = ObjectDB.instance?.GetItemPrefab("MeadHealthMinor");
            if (prefab == null) { MmoTest.Ok(false, "prefab 'MeadHealthMinor' nao encontrado; nao da para testar consumivel"); }
            else
            {
                // Each ConsumeItem attempt gets a fresh Clone of the prefab's ItemData; the call's
                // boolean is the verdict, false inside and true outside.
                var item = prefab.GetComponent<ItemDrop>()?.m_itemData;
                if (item == null) { MmoTest.Ok(false, "MeadHealthMinor sem ItemData"); }
                else
                {
                    yield return VaiParaGaleria();
                    MmoTest.Ok(!Eu.ConsumeItem(Eu.GetInventory(), item.Clone()), "consumivel RECUSADO dentro da arena");

                    yield return SaiDaArena();
                    // Confirms the exit first; otherwise a refusal in the second half could come
                    // from a player still inside.
                    MmoTest.Ok(!ArenaSystem.Dentro(Eu), "estou fora da arena para a segunda metade do caso");
                    MmoTest.Ok(Eu.ConsumeItem(Eu.GetInventory(), item.Clone()), "consumivel ACEITO fora da arena");
                }
            }

            ModConfig.ArenaBlockConsumables.Value = antesBloq;
            ModConfig.ArenaEnabled.Value = antesEn;
        }

        // --- construir bloqueado ---------------------------------------------

        static IEnumerator SemConstruir()
        {
            bool antes = LigaArena();
            yield return GaranteTorre();

            yield return VaiParaGaleria();

            // Null-conditional chain: a missing scene, prefab or Piece component all end in the
            // same failure line.
            var peca = ZNetScene.instance?.GetPrefab("woodwall")?.GetComponent<Piece>();
            if (peca == null) { MmoTest.Ok(false, "prefab 'woodwall' nao encontrado"); }
            else MmoTest.Ok(!Eu.TryPlacePiece(peca), "construir RECUSADO dentro da arena");

            yield return SaiDaArena();
            ModConfig.ArenaEnabled.Value = antes;
        }

        // --- o ciclo: fila, luta, derrota, andar já registrado ----------------

        static IEnumerator CicloSolo()
        {
            bool antesEn = LigaArena();
            bool antesSolo = ModConfig.ArenaDebugSolo.Value;
            ModConfig.ArenaDebugSolo.Value = true;
            yield return GaranteTorre();

            long uid = Clan.MyUid;
            // Starts the fighter at floor 21 so a loss has a known result: the check after the
            // defeat expects 11, a drop of 10.
            ArenaSystem.GravaFicha(uid, new ArenaSystem.Ficha { Andar = 21 });
            yield return MmoTest.Espera(0.5f);

            // With DebugSolo on, the case expects the server to form a bout from this single queue
            // entry.
            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.Atual() != null, 15, "o servidor formar a luta");

            var luta = ArenaBout.Atual();
            if (luta == null) { MmoTest.Ok(false, "luta nao foi criada; o resto do caso nao pode rodar"); }
            else
            {
                MmoTest.Igual(21, luta.Andar, "andar da luta");

                // Three waits in order: the fighter card matching the bout id, arrival in the ring
                // through the server's teleport, and state 2, which the case treats as the fight
                // having started.
                yield return MmoTest.EsperaAte(() => ArenaBout.MinhaLuta == luta.Id, 20, "receber o cartao de lutador");
                yield return MmoTest.EsperaAte(() => ArenaSystem.Dentro(Eu), LimiteTeleporte, "ser teleportado para o ringue");
                yield return MmoTest.EsperaAte(() => ArenaBout.Atual() != null && ArenaBout.Atual().Estado == 2, 40, "a luta comecar");

                MmoTest.Ok(ArenaBout.EhLutador(Eu), "EhLutador verdadeiro durante a luta");
                MmoTest.Ok(!ArenaSystem.Espectador(Eu), "lutador nao e contado como espectador");
                MmoTest.Ok(Eu.IsPVPEnabled(), "PvP forcado para quem esta lutando");

                // Entrada's return value is ignored here; this and the next notes only log
                // position, health and flags for diagnosing the kill.
                ArenaSystem.Entrada(out Vector3 chegadaA);
                Vector3 ondeEu = Eu.transform.position;
                MmoTest.Nota($"chegada A gravada em {chegadaA:F1}; estou em {ondeEu:F1} " +
                    $"(dif {Vector3.Distance(chegadaA, ondeEu):0.##} m)");
                MmoTest.Nota($"antes do golpe: vida {Eu.GetHealth():0.#}/{Eu.GetMaxHealth():0.#}, " +
                    $"morto={Eu.IsDead()}, teleportando={Eu.IsTeleporting()}, dentro={ArenaSystem.Dentro(Eu)}");

                // Antes de matar: o lutador tem que estar em chão firme e com o
                // teleporte concluído, senão o jogo descarta o dano.
                float piso;
                // Probes for solid ground starting 3 above the player, with 6 as the last
                // argument; the note reports how far the player stands above the floor found.
                bool temPiso = ZoneSystem.instance.GetSolidHeight(new Vector3(ondeEu.x, ondeEu.y + 3f, ondeEu.z), out piso, 6);
                MmoTest.Ok(temPiso, "existe piso solido debaixo do lutador");
                if (temPiso)
                    MmoTest.Nota($"piso em y={piso:0.##} (estou {ondeEu.y - piso:0.##} m acima)");
                MmoTest.Ok(!Eu.IsTeleporting(),
                    "o teleporte para o ringue terminou (senao o jogo descarta o dano)");

                // After the hit, 1.5 passes and the local player is read again, because it may be
                // null or a different object after death.
                Mata();
                yield return MmoTest.Espera(1.5f);
                Player euAgora = Player.m_localPlayer;
                MmoTest.Nota(euAgora == null
                    ? "depois do golpe: nao existe mais jogador local"
                    : $"depois do golpe: vida {euAgora.GetHealth():0.#}, morto={euAgora.IsDead()}, " +
                      $"y={euAgora.transform.position.y:0.##}, MinhaLuta={ArenaBout.MinhaLuta}");
                // A decided bout shows up as Atual returning null; the extra wait lets the floor
                // and card updates land before the checks.
                yield return MmoTest.EsperaAte(() => ArenaBout.Atual() == null, 20, "a luta ser decidida");
                yield return MmoTest.Espera(1f);

                MmoTest.Igual(11, ArenaSystem.FichaDe(uid).Andar, "andar depois da derrota (21 -> 11)");
                MmoTest.Igual(0, ArenaBout.MinhaLuta, "cartao de lutador devolvido no fim da luta");

                // Scans the Salao listing for the local uid.
                bool aparece = false;
                foreach (var l in ArenaBout.Salao()) if (l.Uid == uid) aparece = true;
                MmoTest.Ok(aparece, "jogador aparece na classificacao depois da luta");
            }

            ModConfig.ArenaDebugSolo.Value = antesSolo;
            ModConfig.ArenaEnabled.Value = antesEn;
            yield return SaiDaArena();
        }

        static IEnumerator EspelhoReposto()
        {
            bool antesEn = LigaArena();
            bool antesSolo = ModConfig.ArenaDebugSolo.Value;
            ModConfig.ArenaDebugSolo.Value = true;
            yield return GaranteTorre();

            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.Atual() != null, 20, "o servidor formar a luta");
            if (ArenaBout.Atual() == null) { MmoTest.Ok(false, "sem luta; nao da para testar o espelho"); }
            else
            {
                // Removing the key plays a client deleting it; the server must write it back
                // within 15 and keep the bout in memory.
                MmoTest.Ok(ZoneSystem.instance.GetGlobalKey("mmo_arena_bout"), "a chave da luta existe antes");

                // Apaga como um cliente faria.
                ZoneSystem.instance.RemoveGlobalKey("mmo_arena_bout");
                yield return MmoTest.Espera(0.5f);

                yield return MmoTest.EsperaAte(() => ZoneSystem.instance.GetGlobalKey("mmo_arena_bout"), 15,
                    "o servidor repor a chave da luta");
                MmoTest.Ok(ZoneSystem.instance.GetGlobalKey("mmo_arena_bout"),
                    "a chave da luta foi reposta pelo servidor depois de apagada");
                MmoTest.Ok(ArenaBout.Atual() != null, "a luta continua existindo para o servidor");
            }

            // Discards the bout so the next case does not find it running.
            LimpaEstado();
            ModConfig.ArenaDebugSolo.Value = antesSolo;
            ModConfig.ArenaEnabled.Value = antesEn;
        }

        static IEnumerator PontoForjado()
        {
            bool antes = LigaArena();
            yield return GaranteTorre();

            // The valid point is kept in bom before the forgery so it can be written back later.
            // The restore uses InvariantCulture so decimals get a dot and cannot clash with the
            // comma separators.
            if (!ArenaSystem.Entrada(out Vector3 bom)) { MmoTest.Ok(false, "ponto A nao gravado"); }
            else
            {
                // Moves arrival point A to 5000,500,-5000, far from the room, expecting Entrada to
                // reject it.
                ZoneSystem.instance.SetGlobalKey("mmo_arena_a 5000,500,-5000");
                yield return MmoTest.Espera(0.5f);

                // Fora da sala: recusado.
                MmoTest.Ok(!ArenaSystem.Entrada(out _), "ponto de chegada fora da sala e recusado");

                // Volta o bom para não deixar a luta quebrada pros casos seguintes.
                ZoneSystem.instance.SetGlobalKey(string.Format(CultureInfo.InvariantCulture,
                    "mmo_arena_a {0:0.##},{1:0.##},{2:0.##}", bom.x, bom.y, bom.z));
                yield return MmoTest.Espera(0.5f);
                MmoTest.Ok(ArenaSystem.Entrada(out _), "ponto bom volta a ser aceito");
            }
            ModConfig.ArenaEnabled.Value = antes;
        }

        // Entra na fila, o host descarta a luta, e confere na memória do
        // servidor que a fila ficou vazia e que aceita inscrição nova.
        static IEnumerator DescarteLimpaFila()
        {
            bool antesEn = LigaArena();
            bool antesSolo = ModConfig.ArenaDebugSolo.Value;
            // DebugSolo off, unlike CicloSolo; this case only inspects the server's queue
            // contents.
            ModConfig.ArenaDebugSolo.Value = false;
            yield return GaranteTorre();

            // Empties the queue first, so the later Contains checks reflect only this case's
            // entries.
            ArenaBout.TesteLimpaFila();
            yield return MmoTest.Espera(0.5f);

            long uid = Clan.MyUid;
            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.TesteFila().Contains(uid), 15, "entrar na fila");
            MmoTest.Ok(ArenaBout.TesteFila().Contains(uid), "estou na fila antes do descarte");

            // Descarta is called while the entry sits in the queue. The case expects the queue to
            // be cleared, and the re-entry afterward checks that the server does not still treat
            // the uid as queued.
            ArenaBout.Descarta("teste de limpeza");
            yield return MmoTest.Espera(1f);
            MmoTest.Ok(!ArenaBout.TesteFila().Contains(uid), "a fila foi limpa na memoria do servidor");

            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.TesteFila().Contains(uid), 15,
                "poder entrar na fila de novo depois do descarte");
            MmoTest.Ok(ArenaBout.TesteFila().Contains(uid), "o servidor aceita a reentrada (nao ficou achando que eu ja estava na fila)");

            LimpaEstado();
            ModConfig.ArenaDebugSolo.Value = antesSolo;
            ModConfig.ArenaEnabled.Value = antesEn;
        }

        // Com o contador no teto, o id da próxima luta ainda tem que ser positivo.
        static IEnumerator ContadorNaoEstoura()
        {
            bool antesEn = LigaArena();
            bool antesSolo = ModConfig.ArenaDebugSolo.Value;
            ModConfig.ArenaDebugSolo.Value = true;
            yield return GaranteTorre();

            // Clears any bout or queue first, so the next bout draws its id from the counter set
            // below.
            LimpaEstado();
            yield return MmoTest.Espera(0.5f);
            // Sets the next-id counter to int.MaxValue. A plain int increment from there would
            // wrap to -2147483648, and the assert requires a positive id.
            ZoneSystem.instance.SetGlobalKey($"mmo_arena_next {int.MaxValue}");
            yield return MmoTest.Espera(0.5f);

            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.Atual() != null, 20, "o servidor formar a luta");

            var luta = ArenaBout.Atual();
            if (luta == null) { MmoTest.Ok(false, "sem luta; nao da para conferir o contador"); }
            else MmoTest.Ok(luta.Id > 0, $"id da luta positivo mesmo com o contador no teto (veio {luta.Id})");

            LimpaEstado();
            ModConfig.ArenaDebugSolo.Value = antesSolo;
            ModConfig.ArenaEnabled.Value = antesEn;
        }

        // Quem morre fora da arena não perde a vez na fila.
        static IEnumerator MorteNaoTiraDaFila()
        {
            bool antesEn = LigaArena();
            bool antesSolo = ModConfig.ArenaDebugSolo.Value;
            ModConfig.ArenaDebugSolo.Value = false;
            yield return GaranteTorre();

            // Starts outside the box, so the death takes the normal path with its penalties.
            yield return SaiDaArena();

            // Empties the queue so the later Contains checks see only this case's entry.
            ArenaBout.TesteLimpaFila();
            yield return MmoTest.Espera(0.5f);

            long uid = Clan.MyUid;
            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.TesteFila().Contains(uid), 15, "entrar na fila");
            MmoTest.Ok(!ArenaSystem.Dentro(Eu), "estou FORA da arena (a morte aqui cobra normalmente)");

            Mata();
            // Six after the kill, with the player still dead, the uid must still be in the queue.
            yield return MmoTest.Espera(6f);

            MmoTest.Ok(ArenaBout.TesteFila().Contains(uid),
                "continuo na fila enquanto estou morto (o host nao pode contar como ausente)");

            // Waits up to 60 for a respawn before cleanup, so the next case starts with a living
            // player.
            yield return MmoTest.EsperaAte(
                () => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(), 60, "renascer");
            LimpaEstado();
            ModConfig.ArenaDebugSolo.Value = antesSolo;
            ModConfig.ArenaEnabled.Value = antesEn;
        }
    }
}
