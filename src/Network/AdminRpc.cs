using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Network
{
    /// <summary>
    /// Leva os comandos de admin do MOD (ex.: `mmo_city limpar aplicar`) ao host (servidor dedicado
    /// ou listen), que tem a autoridade sobre o mundo. So' quem e' admin do servidor pode manda-los.
    /// Alguns comandos respondem mandando o cliente de quem pediu agir localmente (teleporte,
    /// killall, portal do spawn, restauro da location do chefe).
    /// </summary>
    internal static class AdminRpc
    {
        private const string RpcPedido = "ValheimMMO_AdminCmd";
        private const string RpcResposta = "ValheimMMO_AdminOut";
        private const string RpcTp = "ValheimMMO_AdminTp";
        private const string RpcMatar = "ValheimMMO_AdminKill";
        private const string RpcRestaura = "ValheimMMO_AdminRestore";
        private const string RpcPortalAqui = "ValheimMMO_AdminSpawnPortal";

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) { return; }

            ZRoutedRpc.instance.Register<string>(RpcPedido, AoReceberPedido);
            ZRoutedRpc.instance.Register<string>(RpcResposta, AoReceberResposta);
            ZRoutedRpc.instance.Register<Vector3>(RpcTp, AoReceberTp);
            ZRoutedRpc.instance.Register<float, int>(RpcMatar, AoReceberMatar);
            ZRoutedRpc.instance.Register<Vector3>(RpcRestaura, AoReceberRestaura);
            ZRoutedRpc.instance.Register<int>(RpcPortalAqui, AoReceberPortalAqui);
        }

        /// <summary>Cliente pede pro servidor executar o comando admin (ex.: "limpar", "limpartudo").</summary>
        internal static bool Pedir(string comando)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { return false; }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcPedido, comando);
            return true;
        }

        /// <summary>
        /// SO quem esta na adminlist do servidor pode mandar comando admin. Existe porque
        /// o RPC e' roteado e o servidor aceitaria de qualquer um.
        /// O peer local (host / single-player) conta como admin.
        /// </summary>
        private static bool EhAdmin(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) { return false; }
            if (sender == ZDOMan.GetSessionID()) { return true; }            // host (listen/local)

            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer == null || peer.m_uid != sender) { continue; }
                string host = peer.m_socket != null ? peer.m_socket.GetHostName() : null;
                if (string.IsNullOrEmpty(host)) { return false; }
                try { return net.ListContainsId(net.m_adminList, host); }
                catch { return net.m_adminList != null && net.m_adminList.Contains(host); }
            }
            return false;
        }

        private static void AoReceberPedido(long sender, string comando)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            if (!EhAdmin(sender))
            {
                Responder(sender, "Negado: voce nao esta na lista de admin do servidor.");
                Plugin.Log.LogWarning($"[Admin] pedido '{comando}' negado para o jogador {sender} (nao e admin).");
                return;
            }
            Plugin.Log.LogInfo($"[Admin] executando '{comando}' a pedido do jogador {sender}.");

            // ---- "ir <tier>": o servidor acha o destino e manda o cliente de quem pediu se mover;
            // so' o alvo local faz o TeleportTo. ----
            if (comando != null && comando.Trim().ToLowerInvariant().StartsWith("ir "))
            {
                bool ok = IrPara(sender, comando, out Vector3 destino);
                Responder(sender, ok ? $"indo ate {destino:F0}." : "nao achei o altar nem a cidade desse tier neste mundo.");
                if (ok) { ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcTp, destino); }
                return;
            }

            // ---- "portal_spawn mover <tier>": apaga o portal antigo, marca a chave de posicao manual
            // e manda o cliente de quem digitou desenhar o portal onde ELE esta. ----
            if (comando != null && comando.Trim().ToLowerInvariant().StartsWith("portal_spawn"))
            {
                string[] ps = comando.Trim().Split(' ');
                int tierUm = (ps.Length > 2 && ps[1].ToLowerInvariant() == "mover" && int.TryParse(ps[2], out int x)) ? x : 0;
                if (tierUm <= 1 || ValheimMMO.Cities.CitySystem.ByTier(tierUm) == null)
                {
                    Responder(sender, "uso: mmo_city portal_spawn mover <tier 2-8>");
                    return;
                }

                int sumiram = ValheimMMO.Cities.WorldCleanup.RemovePortalDoSpawnPorZdo(tierUm);
                ZoneSystem.instance?.SetGlobalKey(ValheimMMO.Cities.SpawnVillage.ChavePortalManual(tierUm));

                Responder(sender, $"portal do spawn do tier {tierUm}: {sumiram} antigo(s) removido(s); o novo nasce na sua posicao.");
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcPortalAqui, tierUm);
                return;
            }

            // ---- "restaurar <tier>": remove a cidade do tier e manda o cliente de quem pediu
            // restaurar a location do chefe junto ao altar. ----
            if (comando != null && comando.Trim().ToLowerInvariant().StartsWith("restaurar"))
            {
                string[] pr = comando.Trim().Split(' ');
                int tierR = (pr.Length > 1 && int.TryParse(pr[1], out int xr)) ? xr : 0;

                ZNetPeer peerR = ZNet.instance.GetPeer(sender);
                Vector3 ondeR = peerR != null ? peerR.m_refPos
                              : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);

                Vector3? altarR = (tierR > 1)
                    ? ValheimMMO.Cities.CitySystem.AnchorPositionFor(tierR, ondeR, out _)
                    : null;
                if (altarR == null)
                {
                    Responder(sender, "uso: mmo_city restaurar <tier 2-8> (perto da entrada do chefe).");
                    return;
                }

                // Trava de proximidade: so' a ate 150 m do altar.
                float distR = Vector2.Distance(new Vector2(ondeR.x, ondeR.z), new Vector2(altarR.Value.x, altarR.Value.z));
                if (distR > 150f)
                {
                    Responder(sender, $"chegue perto da entrada do chefe do tier {tierR} (voce esta a {distR:0} m).");
                    return;
                }

                bool fd = ValheimMMO.Cities.CitySystem.FoundedPos(tierR, out Vector3 fsR);
                int rb = ValheimMMO.Cities.WorldCleanup.RemoveCidade(tierR, fsR, fd, false);
                ValheimMMO.Cities.CitySystem.ResetFounded(tierR);

                Responder(sender, $"cidade do tier {tierR}: {rb} objeto(s) removido(s); ela renasce no bolso novo. Restaurando a location...");
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcRestaura, altarR.Value);
                return;
            }

            // ---- "killall [raio] [tudo]": mata num raio. Roda no cliente de quem pediu, entao o raio
            // e' medido a partir do JOGADOR. ----
            if (comando != null && comando.Trim().ToLowerInvariant().StartsWith("killall"))
            {
                string[] ps = comando.Trim().Split(' ');
                float raio = (ps.Length > 1 && float.TryParse(ps[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float r)) ? Mathf.Clamp(r, 1f, 200f) : 30f;
                int domesticadosTambem = (ps.Length > 2 && ps[2].StartsWith("tud")) ? 1 : 0;

                Responder(sender, $"autorizado: matando tudo num raio de {raio:F0} m"
                    + (domesticadosTambem == 1 ? " (inclusive domesticados)." : " (domesticados ficam)."));

                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcMatar, raio, domesticadosTambem);
                return;
            }

            List<string> saida;
            try { saida = Executar(comando); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Admin] '{comando}' falhou: {e}");
                Responder(sender, "Falhou no servidor: " + e.Message);
                return;
            }

            foreach (string linha in saida) { Responder(sender, linha); }
        }

        private static void Responder(long alvo, string linha)
        {
            if (ZRoutedRpc.instance == null) { return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(alvo, RpcResposta, linha);
        }

        /// <summary>Resolve o destino de "ir N": a cidade fundada do tier; se ainda nao foi fundada,
        /// a ancora dela perto do jogador que pediu.</summary>
        private static bool IrPara(long sender, string comando, out Vector3 destino)
        {
            destino = Vector3.zero;
            string[] p = comando.Trim().Split(' ');
            if (p.Length < 2 || !int.TryParse(p[1], out int tier)) { return false; }

            if (ValheimMMO.Cities.CitySystem.FoundedPos(tier, out Vector3 fs))
            {
                destino = fs + new Vector3(0f, 2f, 0f);
                return true;
            }

            Vector3 rp = Vector3.zero;
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && peer.m_uid == sender) { rp = peer.m_refPos; break; }
                }
            }

            Vector3? grelha = ValheimMMO.Cities.CitySystem.AnchorPositionFor(tier, rp, out _);
            if (grelha == null) { return false; }
            destino = grelha.Value + new Vector3(0f, 2f, 0f);
            return true;
        }

        /// <summary>
        /// Mata toda criatura num raio do jogador que pediu. Roda no cliente local. Domesticados
        /// ficam de fora por padrao.
        /// </summary>
        private static void AoReceberMatar(long sender, float raio, int domesticados)
        {
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) { return; }
            Player eu = Player.m_localPlayer;
            if (eu == null) { return; }

            Vector3 centro = eu.transform.position;
            float raio2 = raio * raio;
            int mortos = 0, pulados = 0;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) { continue; }
                if ((c.transform.position - centro).sqrMagnitude > raio2) { continue; }

                if (domesticados == 0 && c.IsTamed()) { pulados++; continue; }

                c.Damage(new HitData { m_damage = { m_damage = 1E10f } });
                mortos++;
            }

            string msg = $"{mortos} criatura(s) mortas num raio de {raio:F0} m"
                + (pulados > 0 ? $"; {pulados} domesticada(s) poupada(s)." : ".");
            eu.Message(MessageHud.MessageType.Center, msg);
            Plugin.Log.LogInfo("[Admin] killall: " + msg);
        }

        /// <summary>Recebido LOCAL no cliente que digitou 'portal_spawn mover': desenha o portal do spawn
        /// na posicao DELE agora (a chave manual ja foi marcada no servidor).</summary>
        private static void AoReceberPortalAqui(long sender, int tier)
        {
            Player eu = Player.m_localPlayer;
            if (eu == null) { return; }

            bool ok = ValheimMMO.Cities.SpawnVillage.PortalAqui(tier, eu);
            eu.Message(MessageHud.MessageType.Center, ok ? "Portal do spawn posto aqui." : "Nao consegui por o portal aqui.");
        }

        /// <summary>Recebido LOCAL em quem pediu 'restaurar': restaura a location do chefe junto ao
        /// altar (BossLocationRestore.Executa) e imprime as linhas no console.</summary>
        private static void AoReceberRestaura(long sender, Vector3 altar)
        {
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) { return; }
            Player eu = Player.m_localPlayer;
            if (eu == null) { return; }

            List<string> linhas;
            try { linhas = ValheimMMO.Cities.BossLocationRestore.Executa(altar); }
            catch (Exception e) { linhas = new List<string> { "restauro falhou: " + e.Message }; Plugin.Log.LogError($"[Restauro] {e}"); }

            foreach (string linha in linhas)
            {
                Console.instance?.Print(linha);
                Plugin.Log.LogInfo("[Restauro] " + linha);
            }
            eu.Message(MessageHud.MessageType.Center, linhas.Count > 0 ? linhas[linhas.Count - 1] : "restauro concluido.");
        }

        private static void AoReceberTp(long sender, Vector3 destino)
        {
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) { return; }
            Player eu = Player.m_localPlayer;
            if (eu == null) { return; }
            eu.TeleportTo(destino, eu.transform.rotation, true);
        }

        private static void AoReceberResposta(long sender, string linha)
        {
            // Eco no log do BepInEx E no console do jogo.
            Plugin.Log.LogInfo("[Servidor] " + linha);
            if (Console.instance != null) { Console.instance.Print("[servidor] " + linha); }
        }

        /// <summary>Roda o comando no lado que tem a autoridade (server). Retorna as linhas da saida.</summary>
        private static List<string> Executar(string comando)
        {
            string[] p = (comando ?? "").Trim().ToLowerInvariant().Split(' ');
            string acao = p.Length > 0 ? p[0] : "";

            switch (acao)
            {
                case "limpar":
                    return ValheimMMO.Cities.WorldCleanup.Varre(
                        aplicar: p.Length > 1 && p[1].StartsWith("aplic"),
                        removerLeiloes: p.Length > 2 && p[2].StartsWith("leil"),
                        comAncoraGlobal: false);
                case "limpartudo":
                {
                    bool aplicarT = p.Length > 1 && p[1].StartsWith("aplic");
                    var rt = ValheimMMO.Cities.WorldCleanup.Varre(aplicar: aplicarT, removerLeiloes: true,
                        comAncoraGlobal: true);
                    rt.AddRange(ValheimMMO.Cities.WorldCleanup.LimpaChaves(aplicarT, true));
                    return rt;
                }
                case "chaves":
                    return ValheimMMO.Cities.WorldCleanup.LimpaChaves(
                        aplicar: p.Length > 1 && p[1].StartsWith("aplic"),
                        removerSafeMarkers: false);

                // Desliga as cidades do tier (ou de todas, sem argumento); cada uma renasce pelo molde
                // quando alguem chegar ao altar dela.
                case "refundar":
                {
                    List<string> rsaida = new List<string>();
                    int rtier = p.Length > 1 && int.TryParse(p[1], out int rt) ? rt : 0;
                    int rcidades = 0, robjetos = 0;

                    foreach (ValheimMMO.Cities.CityDef rdef in ValheimMMO.Cities.CitySystem.Defs)
                    {
                        if (rdef.Tier == 1) { continue; }
                        if (rtier > 0 && rdef.Tier != rtier) { continue; }

                        bool temPos = ValheimMMO.Cities.CitySystem.FoundedPos(rdef.Tier, out Vector3 rpos);
                        int rsum = ValheimMMO.Cities.WorldCleanup.RemoveCidade(rdef.Tier, rpos, temPos, true);
                        ValheimMMO.Cities.CitySystem.ResetFounded(rdef.Tier);

                        robjetos += rsum; rcidades++;
                        rsaida.Add($"  [{rdef.Tier}] {rdef.Name}: {rsum} objeto(s) removido(s)");
                    }

                    rsaida.Add($"{rcidades} cidade(s) desligada(s), {robjetos} objeto(s). " +
                               "Cada uma renasce pelo molde quando alguem chegar ao altar dela.");
                    return rsaida;
                }
            }

            return new List<string> { "Comando desconhecido no servidor: '" + comando + "'." };
        }
    }

    /// <summary>Registra os RPCs de admin ao iniciar o jogo.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_AdminRpcPatch
    {
        private static void Postfix() => AdminRpc.Register();
    }
}
