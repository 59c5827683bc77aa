using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Core;

namespace ValheimMMO.Social
{
    // Shared plumbing for the player-to-player systems (friends, mail, parties): the server's
    // clock, name comparison, and looking a player up by name.
    internal static class ServerPlayers
    {
        /// <summary>
        /// Unix seconds in UTC, so stored timestamps compare the same on every machine whatever its
        /// time zone.
        /// </summary>
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Player names match ordinally, ignoring case: "Ragnar" and "ragnar" are the same player.
        /// </summary>
        public static bool Same(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The local uid has no peer entry, so its name comes from the profile. Null when neither
        /// matches.
        /// </summary>
        public static string NameOf(long sender) =>
            sender == ZNet.GetUID() ? Game.instance?.GetPlayerProfile()?.GetName() : ZNet.instance.GetPeer(sender)?.m_playerName;

        // Peer id of a player by name, 0 when offline. On a listen server the host isn't
        // a ZNetPeer, so it has to be found through its own profile.
        public static long PeerOf(string name)
        {
            if (!ZNet.instance.IsDedicated())
            {
                if (Game.instance?.GetPlayerProfile() != null && Same(Game.instance.GetPlayerProfile().GetName(), name))
                    return ZNet.GetUID();
            }
            // Only ready peers count, so a player still connecting is treated as offline.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && Same(peer.m_playerName, name))
                    return peer.m_uid;
            return 0;
        }

        // Names of the players on this server, including a listen server's host.
        public static HashSet<string> OnlineNames()
        {
            HashSet<string> names = new HashSet<string>(ZNet.instance.GetPeers()
                .Where(p => p.IsReady()).Select(p => p.m_playerName), StringComparer.OrdinalIgnoreCase);
            // The host is added only while its player is in the world, not while it sits in the
            // menu.
            if (!ZNet.instance.IsDedicated() && Game.instance?.GetPlayerProfile() != null && Player.m_localPlayer != null)
                names.Add(Game.instance.GetPlayerProfile().GetName());
            return names;
        }

        // Routes an RPC to a named player's client; false when they're offline.
        public static bool Send(string name, string method, params object[] args)
        {
            long peer = PeerOf(name);
            if (peer == 0) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, method, args);
            return true;
        }
    }
}
