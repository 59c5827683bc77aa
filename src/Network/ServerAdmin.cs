/*
 * Lets an admin restart the dedicated server from inside the game. A client sends "restart" over a
 * routed RPC to the server peer. OnOp checks the sender's socket host name against the
 * ServerAdmins setting and the game's admin list, shows a center message to everyone, and arms a
 * quit time ten seconds ahead. Tick runs after every ZNet update and quits the application once
 * that time passes. The only shared state is _quitAt.
 */
using HarmonyLib;
using ValheimMMO.Config;

namespace ValheimMMO.Network
{
    /// <summary>
    /// Operação do SERVIDOR pelo próprio jogo: "restart" pedido por um admin (18 - Rede / ServerAdmins
    /// ou a adminlist) avisa todos e encerra o servidor em 10 s; o painel sobe o processo de novo.
    /// </summary>
    internal static class ServerAdmin
    {
        private const string Rpc = "ValheimMMO_Server";

        /// <summary>
        /// Negative means no restart is pending. OnOp arms it, and Tick resets it before quitting.
        /// </summary>
        private static float _quitAt = -1f;

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(Rpc, OnOp);
        }

        /// <summary>Chamado do console do cliente: pede o restart ao servidor.</summary>
        internal static void RequestRestart()
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc, "restart");
        }

        internal static bool IsAdmin(long sender, out string who)
        {
            who = sender.ToString();
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null) { return false; }

            string host = peer.m_socket != null ? peer.m_socket.GetHostName() : "";
            who = peer.m_playerName + " (" + host + ")";

            // Entries may be separated by commas or semicolons. For example, "a; b," yields "a"
            // and " b", which are trimmed to "a" and "b".
            string[] names = (ModConfig.ServerAdmins.Value ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);

            foreach (string raw in names)
            {
                string t = raw.Trim();
                if (t.Length == 0) { continue; }
                // Matching is case-insensitive and uses only the socket host name. A peer with an
                // empty host name never matches and is refused below.
                if (host.Length > 0 && string.Equals(t, host, System.StringComparison.OrdinalIgnoreCase)) { return true; }
            }

            if (host.Length == 0) { return false; }
            // If the admin-list lookup throws, the sender counts as not admin.
            try { if (ZNet.instance.ListContainsId(ZNet.instance.m_adminList, host)) { return true; } } catch { }
            return false;
        }

        private static void OnOp(long sender, string op)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            if (!IsAdmin(sender, out string who))
            {
                Plugin.Log.LogWarning($"[Servidor] pedido '{op}' RECUSADO de {who} (nao esta em 18-Rede/ServerAdmins nem na adminlist).");
                return;
            }

            // Requests that arrive during the countdown do not restart the timer. Other op strings
            // are accepted but do nothing.
            if (op == "restart" && _quitAt < 0f)
            {
                Plugin.Log.LogWarning($"[Servidor] RESTART pedido por {who}: encerrando em 10 s (o painel religa e carrega a DLL do disco).");
                // Target 0 is the routed-RPC broadcast, so every connected peer sees the message.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, "Servidor reiniciando em 10 segundos!");
                _quitAt = UnityEngine.Time.time + 10f;
            }
        }

        internal static void Tick()
        {
            if (_quitAt < 0f || UnityEngine.Time.time < _quitAt) { return; }
            // The timer is cleared before Quit, so Quit is called only once even if more frames
            // run.
            _quitAt = -1f;
            Plugin.Log.LogWarning("[Servidor] encerrando agora (o caminho de quit salva o mundo).");
            UnityEngine.Application.Quit();
        }
    }

    /// <summary>Registra o RPC de operação do servidor.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_ServerAdminPatch
    {
        private static void Postfix() => ServerAdmin.Register();
    }

    /// <summary>A cada frame confere se chegou a hora de encerrar.</summary>
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_ServerAdminPatch
    {
        private static void Postfix() => ServerAdmin.Tick();
    }
}
