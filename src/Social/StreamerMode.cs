/*
 * Keeps a local privacy toggle and mirrors it to the server, which uses it to filter who may reach
 * a streaming player. Tick must run repeatedly: it registers the RPC handler on each new
 * routed-RPC instance, and on a client it sends the toggle whenever the local player object or the
 * value changes. The server keeps the named characters in a case-insensitive set, drops offline
 * names every ten seconds, and answers Blocks for everyone except the streamer, GMs, friends,
 * guild members and party members. AcceptsInviteFrom is the client-side filter, using the local
 * friends list and guild view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Guilds;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
    public static class StreamerMode
    {
        public const string Rpc = "ValheimMMO_Streamer";

        static ConfigEntry<bool> _on;
        /// <summary>
        /// The routed-RPC instance the handler was registered on; a different instance means a new
        /// session, so the handler is registered again and the value resent.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Together with _sentValue, the player and value last sent; setting it to null forces a
        /// resend on the next tick.
        /// </summary>
        static Player _sentFor;
        static bool _sentValue;
        static float _nextPrune;

        public const string Hidden = "(hidden: streamer mode)";

        public static bool On => _on != null && _on.Value;

        // Server: the characters that have streamer mode on.
        static readonly HashSet<string> Streamers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("Privacy", "StreamerMode", false,
                "Streamer mode: hidden from /who, friends don't see your zone, whispers, friend requests, mail and party invites only from friends, guild and party, and addresses, account ids and Discord names hidden on screen");
            // Resend on the next tick.
            _on.SettingChanged += (_, __) => _sentFor = null;
        }

        public static void Toggle()
        {
            if (_on == null) return;
            _on.Value = !_on.Value;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                _on.Value ? "Streamer mode on" : "Streamer mode off");
        }

        public static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // No session: drop registration, send state and the server's set so a later session
            // starts fresh.
            if (rpc == null)
            {
                _registeredOn = null;
                _sentFor = null;
                Streamers.Clear();
                return;
            }
            if (_registeredOn != rpc)
            {
                _registeredOn = rpc;
                rpc.Register<bool>(Rpc, RPC_Streamer);
                _sentFor = null;
            }
            // On a server, including a listen host, the tick only prunes; the local toggle is
            // never sent, so a host's own character is not added to Streamers by this path.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                ServerTick();
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // A respawn yields a new Player object, which also triggers a resend.
            if (_sentFor == player && _sentValue == On) return;
            _sentFor = player;
            _sentValue = On;
            rpc.InvokeRoutedRPC(Rpc, On);
        }

        static void RPC_Streamer(long sender, bool on)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Unknown senders are ignored; the set holds character names, not peer ids.
            string character = CharacterServer.CharacterOf(sender);
            if (character == null) return;
            if (on) Streamers.Add(character); else Streamers.Remove(character);
        }

        // A disconnect sends no RPC, so the set is pruned against who is actually online.
        static void ServerTick()
        {
            // Real time is used, so pruning runs at most once every ten seconds.
            if (Time.realtimeSinceStartup < _nextPrune) return;
            _nextPrune = Time.realtimeSinceStartup + 10f;
            if (Streamers.Count == 0) return;
            HashSet<string> online = ServerPlayers.OnlineNames();
            Streamers.RemoveWhere(name => !online.Contains(name));
        }

        /// <summary>
        /// A null name is never a streamer.
        /// </summary>
        public static bool Is(string name) => name != null && Streamers.Contains(name);

        // Who a streamer still hears from: themselves, the staff, friends, own guild, own party.
        public static bool Trusted(string streamer, string other)
        {
            if (other == null) return false;
            if (ServerPlayers.Same(streamer, other) || GmServer.IsGm(other)) return true;
            if (FriendsServer.IsFriendOf(streamer, other)) return true;
            Guild guild = GuildServer.GuildOf(streamer);
            if (guild != null && guild.Find(other) != null) return true;
            return Territory.PartyRegistry.SameParty(streamer, other);
        }

        /// <summary>
        /// A non-streamer never blocks anyone; for a streamer, everyone Trusted passes.
        /// </summary>
        public static bool Blocks(string streamer, string from) =>
            Is(streamer) && !Trusted(streamer, from);

        // Streamer-mode filter of incoming invites on the client: friends and guild members only.
        public static bool AcceptsInviteFrom(string name)
        {
            // With the toggle off, or a blank name, every invite is accepted.
            if (!On || string.IsNullOrEmpty(name)) return true;
            if (FriendsClient.IsFriend(name)) return true;
            GuildView view = GuildClient.State;
            // A missing guild view or member list counts as no guild match.
            return view != null && view.Members != null
                && view.Members.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // The local toggle and the streamers known to this server.
        public static object Status() => new
        {
            on = On,
            streamers = Streamers.ToArray(),
        };
    }
}
