/*
 * Tells a client why it is being kicked before the kick happens. On the server, Announce sends the
 * text over the routed RPC and schedules the peer in Due for Delay seconds later; Tick then runs
 * the supplied kick action for each peer that is due. On the client, the registered handler stores
 * the text with a timestamp, and Take hands it out once if it is less than ClientKeep seconds old.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // Why was I kicked: the server sends the reason by routed RPC and kicks a moment later.
    public static class KickNotice
    {
        public const string Rpc = "ValheimMMO_KickReason";
        // How long the server waits after sending the text before it kicks.
        public const float Delay = 1f;
        /// <summary>
        /// The client discards a stored reason older than this many seconds.
        /// </summary>
        const float ClientKeep = 60f;
        static string _text;
        static float _at;

        public static void Register(ZRoutedRpc rpc)
        {
            // Client.
            rpc.Register<string>(Rpc, delegate (long sender, string text)
            {
                // The server ignores the message, so only a client stores the text.
                if (ZNet.instance != null && ZNet.instance.IsServer()) return;
                _text = text; _at = Time.realtimeSinceStartup;
            });
        }

        /// <summary>
        /// Clears the text on every call; an empty or stale text gives null.
        /// </summary>
        public static string Take()
        {
            string t = _text;
            _text = null;
            return string.IsNullOrEmpty(t) || Time.realtimeSinceStartup - _at >= ClientKeep ? null : t;
        }

        /// <summary>
        /// Maps a peer uid to the realtime at which that peer is kicked.
        /// </summary>
        static readonly Dictionary<long, float> Due = new Dictionary<long, float>();

        public static bool Announce(ZNetPeer peer, string text)
        {
            if (peer == null || !peer.IsReady() || ZRoutedRpc.instance == null || string.IsNullOrEmpty(text)) return false;
            // A peer already scheduled returns true without the text being sent again or the kick
            // being moved later.
            if (Due.ContainsKey(peer.m_uid)) return true;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Rpc, text); }
            catch (Exception ex) { Plugin.Log.LogWarning("Kick text not sent: " + ex.Message); return false; }
            // Uses realtimeSinceStartup, which Time.timeScale does not affect.
            Due[peer.m_uid] = Time.realtimeSinceStartup + Delay;
            return true;
        }

        public static void Tick(Action<ZNetPeer> kick)
        {
            if (Due.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // ToList takes a snapshot, so the loop can remove entries from Due while it runs.
            foreach (long uid in Due.Where(kv => now >= kv.Value).Select(kv => kv.Key).ToList())
            {
                Due.Remove(uid);
                try
                {
                    // If the peer has left by now, nothing is kicked; its entry is already
                    // removed.
                    ZNetPeer peer = ZNet.instance?.GetPeer(uid);
                    if (peer != null) kick(peer);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Delayed kick failed: " + ex.Message); }
            }
        }
    }
}
