using System.Collections;
using ValheimMMO.Arena;
using ValheimMMO.Config;
using ValheimMMO.Social;
using UnityEngine;

namespace ValheimMMO.Testing
{
    /// <summary>
    /// Prova com dois jogadores de verdade: um host e um cliente, sem Steam, lutando
    /// um contra o outro na arena.
    ///
    /// <para>O uid de cada jogador e lido do ZDO do personagem, porque peer.m_playerID
    /// e sempre 0. A trava <see cref="ModConfig.ArenaDebugSolo"/> fica desligada durante
    /// o teste: a fila exige dois jogadores reais.</para>
    /// </summary>
    internal static class DuoTests
    {
        private static long _uidDaVisita;
        private const float Paciencia = 180f;   // conectar TCP + spawn + fila

        internal static void Registrar()
        {
            MmoTest.Registrar("duo-host", "visitante conectou e tem identidade provada",
                Conectou);

            MmoTest.Registrar("duo-host", "cliente nao pode se dizer outro jogador",
                NaoPodeSeDizerOutro);

            MmoTest.Registrar("duo-host", "luta 1v1 entre dois clientes (lado servidor)",
                Anfitriao);

            MmoTest.Registrar("duo-join", "luta 1v1 entre dois clientes (lado visitante)",
                Visita);
        }

        private static Player Eu => Player.m_localPlayer;

        /// <summary>Uid REAL do outro jogador conectado, lido DENTRO do seu personagem
        /// (peer.m_playerID e sempre 0).</summary>
        private static long UidDoOutro()
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return 0;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_characterID == ZDOID.None)
                    continue;
                ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (z == null) continue;
                long u = z.GetLong(ZDOVars.s_playerID, 0L);
                if (u != 0 && u != Clan.MyUid) return u;
            }
            return 0;
        }

        private static int Moedas()
        {
            if (Eu == null) return 0;
            return Eu.GetInventory().CountItems("$item_coins", -1, true);
        }

        // ================== lado SERVIDOR (host) ==================

        private static IEnumerator Conectou()
        {
            ModConfig.ArenaEnabled.Value = true;
            ModConfig.ArenaDebugSolo.Value = false;   // o teste prova o jogo REAL (2 PESSOAS)

            // o visitante precisa conectar aqui - a luta depende de 2
            yield return MmoTest.EsperaAte(
                () => ZNet.instance != null && ZNet.instance.GetPeers().Count > 0,
                Paciencia, "o segundo cliente conectar por TCP");

            MmoTest.Ok(ZNet.instance != null && ZNet.instance.GetPeers().Count > 0,
                "o segundo cliente conectou (socket bruto, sem Steam)");
            if (ZNet.instance == null || ZNet.instance.GetPeers().Count == 0) yield break;

            yield return MmoTest.EsperaAte(() => UidDoOutro() != 0, Paciencia,
                "o personagem do visitante existir com uid no ZDO");

            _uidDaVisita = UidDoOutro();
            MmoTest.Ok(_uidDaVisita != 0,
                "uid persistente do visitante lido do ZDO do personagem (peer.m_playerID e sempre 0)");
            MmoTest.Ok(_uidDaVisita != Clan.MyUid, "os dois jogadores tem uid diferente");
        }

        private static IEnumerator Anfitriao()
        {
            long meu = Clan.MyUid;
            long dele = _uidDaVisita;
            if (dele == 0)
            {
                MmoTest.Ok(false, "sem visitante identificado; a luta nao pode ser testada");
                yield break;
            }

            yield return ArenaTests.GaranteTorrePublic();
            MmoTest.Ok(ArenaSystem.Caixa(out _), "caixa da arena gravada antes da luta");

            ArenaSystem.GravaFicha(meu, new ArenaSystem.Ficha { Andar = 21 });
            ArenaSystem.GravaFicha(dele, new ArenaSystem.Ficha { Andar = 21 });
            yield return MmoTest.Espera(1f);
            int moedasAntes = Moedas();

            // o anfitriao entra na fila; o visitante entra pelo lado dele.
            // O servidor cruza os dois.
            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.TesteFila().Contains(dele), Paciencia,
                "o visitante entrar na fila (prova que a operacao dele foi aceita)");
            yield return MmoTest.EsperaAte(() => ArenaBout.Atual() != null, 60f,
                "o servidor formar a luta");

            var luta = ArenaBout.Atual();
            if (luta == null) { MmoTest.Ok(false, "luta nao foi formada entre os dois"); yield break; }
            MmoTest.Ok(luta.Tem(meu) && luta.Tem(dele),
                "a luta tem exatamente os dois jogadores");
            MmoTest.Igual(21, luta.Andar, "andar da luta");

            // o visitante vai p/ o ringue, levado pelo servidor
            yield return MmoTest.EsperaAte(
                () => { ZDO z = ZdoDoOutro(dele); return z != null && ArenaSystem.Dentro(z.GetPosition()); },
                Paciencia, "o visitante ser teleportado para o ringue pelo servidor");

            yield return MmoTest.EsperaAte(
                () => ArenaBout.Atual() != null && ArenaBout.Atual().Estado == 2,   // iniciada
                90f, "a luta comecar");
            MmoTest.Ok(ArenaBout.EhLutador(Eu), "eu sou lutador durante a luta");

            // o visitante morre do lado dele - o servidor decide e escreve os andares
            yield return MmoTest.EsperaAte(
                () => ArenaBout.Atual() == null,   // terminou = nao ha mais luta atual
                Paciencia, "a luta ser decidida pela morte do visitante");

            yield return MmoTest.Espera(2f);
            var minha = ArenaSystem.FichaDe(meu);
            var dela  = ArenaSystem.FichaDe(dele);
            MmoTest.Igual(31, minha.Andar, "meu andar depois de vencer (21 -> 31)");
            MmoTest.Igual(11, dela.Andar, "andar do visitante depois de perder (21 -> 11)");
            MmoTest.Igual(1, minha.Vitorias, "minha vitoria contabilizada");
            MmoTest.Igual(1, dela.Derrotas, "derrota do visitante contabilizada");

            int premio = ArenaSystem.Premio(21);
            MmoTest.Ok(Moedas() >= moedasAntes + premio,
                $"premio de {premio} moeda(s) pago ao vencedor (antes {moedasAntes}, agora {Moedas()})");

            // o salao tem que ter os DOIS
            int noSalao = 0;
            foreach (var l in ArenaBout.Salao())
                if (l.Uid == meu || l.Uid == dele) noSalao++;
            MmoTest.Ok(noSalao == 2, "os DOIS aparecem na classificacao depois da luta");
        }

        private static ZDO ZdoDoOutro(long uid)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return null;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID == ZDOID.None) continue;
                ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (z != null && z.GetLong(ZDOVars.s_playerID, 0L) == uid) return z;
            }
            return null;
        }

        /// <summary>A visita manda uma operacao que AFIRMA ser o anfitriao. O anfitriao
        /// nao pode acabar na fila nem em luta por um pedido que nao veio dele.</summary>
        private static IEnumerator NaoPodeSeDizerOutro()
        {
            long meu = Clan.MyUid;
            if (_uidDaVisita == 0)
            {
                MmoTest.Ok(false, "sem visitante conectado: a tentativa de forja nao pode ser feita");
                yield break;
            }

            ZoneSystem.instance.SetGlobalKey("mmo_test_forja 1");
            yield return MmoTest.EsperaAte(
                () => ZoneSystem.instance.GetGlobalKey("mmo_test_forja_feita"),
                Paciencia, "a visita confirmar que mandou a operacao forjada");
            bool mandou = ZoneSystem.instance.GetGlobalKey("mmo_test_forja_feita");
            MmoTest.Ok(mandou, "a visita realmente mandou uma operacao em nome do anfitriao");

            yield return MmoTest.Espera(4f);
            if (mandou)
            {
                MmoTest.Ok(!ArenaBout.TesteFila().Contains(meu),
                    "o anfitriao NAO foi posto na fila por um pedido feito em nome dele");
                var luta = ArenaBout.Atual();
                MmoTest.Ok(luta == null || !luta.Tem(meu),
                    "o anfitriao NAO foi posto em luta por um pedido feito em nome dele");
            }
            ZoneSystem.instance.RemoveGlobalKey("mmo_test_forja");
            ZoneSystem.instance.RemoveGlobalKey("mmo_test_forja_feita");
        }

        // ================== lado VISITANTE (cliente) ==================

        private static IEnumerator Visita()
        {
            ModConfig.ArenaEnabled.Value = true;

            yield return MmoTest.EsperaAte(
                () => ZNet.instance != null && !ZNet.instance.IsServer(),
                30f, "estar rodando como cliente");
            MmoTest.Ok(ZNet.instance != null && !ZNet.instance.IsServer(),
                "sou cliente, nao servidor");

            // o anfitriao pede a tentativa de forja atraves de uma chave global do mundo.
            // O servidor tem que recusar a operacao feita em nome de outro jogador.
            yield return MmoTest.EsperaAte(
                () => ZoneSystem.instance.GetGlobalKey("mmo_test_forja"),
                Paciencia, "o anfitriao pedir a tentativa de forja");

            // o uid do anfitriao, lido do personagem dele visivel aqui.
            long uidDoOutro = UidDoServidor();
            MmoTest.Ok(uidDoOutro != 0, "descobri o uid do anfitriao para a tentativa de forja");

            if (uidDoOutro != 0)
            {
                // UMA tentativa, a forja em si.
                ArenaBout.TesteOpCru($"fila|{uidDoOutro}|{Clan.Esc("naosoueu")}");
                Plugin.Log.LogInfo("[MMOTEST] mandei uma operacao dizendo ser o jogador " + uidDoOutro + ".");
                ZoneSystem.instance.SetGlobalKey("mmo_test_forja_feita 1");
            }

            yield return MmoTest.Espera(6f);
            yield return MmoTest.EsperaAte(() => ArenaSystem.Caixa(out _), Paciencia,
                "receber a caixa da arena do servidor");

            MmoTest.Ok(ArenaSystem.Caixa(out _), "recebi a geometria da arena por replicacao");

            // a visita entra na fila; o servidor pareia os dois
            yield return MmoTest.EsperaAte(
                () => ArenaSystem.FichaDe(Clan.MyUid).Andar == 21, Paciencia,
                "o servidor definir meu andar de partida");

            ArenaBout.EntrarNaFila();
            yield return MmoTest.EsperaAte(() => ArenaBout.MinhaLuta != 0, Paciencia,
                "ser pareado e receber o cartao de lutador");
            MmoTest.Ok(ArenaBout.MinhaLuta != 0, "recebi o cartao de lutador do servidor");

            yield return MmoTest.EsperaAte(() => ArenaSystem.Dentro(Eu), Paciencia,
                "ser teleportado para o ringue pelo servidor");
            MmoTest.Ok(ArenaSystem.Dentro(Eu), "o servidor me teleportou para dentro da arena");
            MmoTest.Ok(Eu.GetHealth() > Eu.GetMaxHealth() - 1f, "cheguei ao ringue curado");

            yield return MmoTest.EsperaAte(
                () => ArenaBout.Atual() != null && ArenaBout.Atual().Estado == 2,   // iniciada
                90f, "a luta comecar");
            MmoTest.Ok(ArenaBout.EhLutador(Eu), "sou lutador durante a luta");
            MmoTest.Ok(Eu.IsPVPEnabled(), "PvP forcado para mim durante a luta");

            // morro de proposito - o servidor decide a luta.
            // Antes de morrer, conta os itens: morrer na arena NAO pode custar itens.
            int itensAntes = Eu.GetInventory().NrOfItems();

            var hit = new HitData();
            hit.m_damage.m_damage = 1000000f;
            hit.m_point = Eu.transform.position;
            hit.m_dir = Vector3.down;
            Eu.Damage(hit);

            yield return MmoTest.EsperaAte(() => ArenaBout.Atual() == null, Paciencia,
                "o servidor decidir a luta depois da minha morte");
            yield return MmoTest.Espera(3f);

            MmoTest.Igual(11, ArenaSystem.FichaDe(Clan.MyUid).Andar,
                "meu andar depois de perder (21 -> 11)");
            MmoTest.Igual(0, ArenaBout.MinhaLuta, "cartao de lutador devolvido");
            var eu = Player.m_localPlayer;
            if (eu != null)
                MmoTest.Igual(itensAntes, eu.GetInventory().NrOfItems(),
                    "nao perdi item morrendo na arena");
        }

        private static long UidDoServidor()
        {
            if (ZDOMan.instance == null) return 0;
            long meu = Clan.MyUid;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer) continue;
                long u = p.GetPlayerID();
                if (u != 0 && u != meu) return u;
            }
            return 0;
        }
    }
}
