using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Network
{
    /// <summary>
    /// Fundação através da rede. Um servidor dedicado não carrega o terreno, então a fundação
    /// (cidade, acampamento de facção, vila do spawn) é delegada ao jogador mais próximo, que
    /// constrói com o próprio terreno.
    /// </summary>
    internal static class FoundDelegate
    {
        private const string RpcCity = "ValheimMMO_FoundCity";
        private const string RpcCamp = "ValheimMMO_FoundCamp";
        private const string RpcVila = "ValheimMMO_VilaSpawn";

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) { return; }
            ZRoutedRpc.instance.Register<int, Vector3>(RpcCity, OnFoundCity);
            ZRoutedRpc.instance.Register<int, int, Vector3>(RpcCamp, OnFoundCamp);
            ZRoutedRpc.instance.Register<Vector3>(RpcVila, OnVilaSpawn);
        }

        /// <summary>ID do jogador mais perto do ponto (host ou cliente), ou 0 se ninguém está lá.</summary>
        private static long NearestPeer(Vector3 pos, float maxDist)
        {
            long best = 0;
            float bestD = maxDist;
            if (ZNet.instance == null) { return 0; }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) { continue; }
                float d = Vector3.Distance(peer.m_refPos, pos);
                if (d < bestD) { bestD = d; best = peer.m_uid; }   // m_uid = PlayerID que o RPC roteia
            }
            return best;
        }

        private static readonly Dictionary<string, float> _next = new Dictionary<string, float>();

        /// <summary>Se o cliente não responde, não martelar a rede: no máximo um pedido a cada 45 s por assunto.</summary>
        private static bool Throttled(string what)
        {
            if (_next.TryGetValue(what, out float until) && Time.time < until) { return true; }
            _next[what] = Time.time + 45f;
            return false;
        }

        /// <summary>Manda o pedido ao jogador mais próximo do ponto, se houver um dentro de maxDist.</summary>
        private static void Send(string what, string rpc, Vector3 near, float maxDist, params object[] args)
        {
            if (ZRoutedRpc.instance == null || Throttled(what)) { return; }
            long peer = NearestPeer(near, maxDist);
            if (peer == 0) { return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, rpc, args);
            Plugin.Log.LogInfo("[Fundacao] " + what + ": delegada ao jogador mais proximo (servidor dedicado nao carrega o terreno).");
        }

        internal static void SendCity(int tier, Vector3 altar)
        {
            Send($"cidade tier {tier}", RpcCity, altar, 120f, tier, altar);
        }

        /// <summary>Vila do spawn.</summary>
        internal static void SendVilaSpawn(Vector3 pedras)
        {
            Send("vila do spawn", RpcVila, pedras, 120f, pedras);
        }

        /// <summary>Chega LOCAL em quem está colado nas pedras: constrói com o próprio terreno.</summary>
        private static void OnVilaSpawn(long sender, Vector3 pedras)
        {
            if (Player.m_localPlayer == null || ZoneSystem.instance == null) { return; }
            if (ZoneSystem.instance.GetGlobalKey("mmo_spawn_feito")) { return; }

            if (!ValheimMMO.Cities.CityMold.Existe("spawn")) { return; }
            if (!ValheimMMO.Cities.Ground.HeightTerreno(pedras, out float altura)) { return; }
            pedras.y = altura;

            int n = ValheimMMO.Cities.CityMold.Aplicar("spawn", null, pedras, Quaternion.identity, out string erro);
            if (erro != null)
            {
                Plugin.Log.LogWarning("[Cidade] vila do spawn (a pedido do servidor): " + erro);
                return;
            }
            ZoneSystem.instance.SetGlobalKey("mmo_spawn_feito");
            Plugin.Log.LogInfo($"[Cidade] vila do spawn construida a pedido do servidor em {pedras:F0}: {n} objeto(s).");
        }

        internal static void SendCamp(int f, int t, Vector3 target)
        {
            Send($"acampamento f{f} t{t}", RpcCamp, target, 100f, f, t, target);
        }

        /// <summary>Chega LOCAL no jogador mais perto do altar: funda a cidade com o próprio terreno.</summary>
        private static void OnFoundCity(long sender, int tier, Vector3 altar)
        {
            if (Player.m_localPlayer == null) { return; }
            ValheimMMO.Cities.CityDef def = ValheimMMO.Cities.CitySystem.ByTier(tier);
            if (def == null || ValheimMMO.Cities.CitySystem.IsFounded(tier)) { return; }
            if (!ValheimMMO.Cities.CitySystem.Found(def, altar, Player.m_localPlayer, out string erro))
            {
                Plugin.Log.LogWarning("[Fundacao] " + def.Name + " (delegada): " + erro);
            }
        }

        private static void OnFoundCamp(long sender, int f, int t, Vector3 target)
        {
            if (Player.m_localPlayer == null) { return; }
            if (ValheimMMO.Factions.FactionCamps.Founded(f, t, out _)) { return; }   // outro já foi
            ValheimMMO.Factions.FactionCamps.Found(f, t, target);    // constrói no próprio chão
        }
    }

    /// <summary>Registra os RPCs de fundação delegada.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_FoundDelegatePatch
    {
        private static void Postfix() => FoundDelegate.Register();
    }
}
