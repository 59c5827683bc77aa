using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Managers;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.Server;
using ValheimMMO.Territory;

namespace ValheimMMO.Map
{
    /// <summary>Map pings the server relays to the pinger's party or guild members currently in
    /// the world. Validated, throttled, and attributed by the sender's character.
    ///
    /// Registered on whichever routed-RPC instance is live, again whenever it changes.</summary>
    public static class MapPingServer
    {
        /// <summary>
        /// Clients send to PingRpc and receive on PingedRpc; the names must match theirs.
        /// </summary>
        public const string PingRpc = "ValheimMMO_MapPing";
        public const string PingedRpc = "ValheimMMO_MapPinged";

        /// <summary>
        /// Also the floor for the guild gap.
        /// </summary>
        public const float MinGap = 2f;            // seconds between one player's pings (party)
        public const float MaxCoordinate = 25000f; // beyond any placeable place

        /// <summary>The package's scope byte: party pings reach the party, guild pings reach
        /// the guild regardless of parties. A package WITHOUT the byte (an old client) is a
        /// party ping.</summary>
        public const byte ScopeParty = 0, ScopeGuild = 1;

        /// <summary>The server's 'Guild pings' toggle: off, guild pings are dropped.</summary>
        public static ConfigEntry<bool> GuildPingsOn;
        /// <summary>The guild ping gap in seconds, and the server's 'Party pings' toggle
        /// (off, party pings are dropped).</summary>
        public static ConfigEntry<float> GuildGap;
        public static ConfigEntry<bool> PartyPingsOn;

        /// <summary>
        /// Time of each sender's last accepted ping. There is one entry per sender, shared by both
        /// channels.
        /// </summary>
        private static readonly Dictionary<long, float> Last = new Dictionary<long, float>();
        private static readonly List<long> Old = new List<long>();
        /// <summary>
        /// Compared by reference so that a new routed-RPC instance gets the handler registered
        /// again.
        /// </summary>
        private static ZRoutedRpc _on;

        public static int Forwarded, Dropped;

        public static void Bind(ConfigFile config)
        {
            PartyPingsOn = ServerConfig.Bind(config, "Map", "PartyPingsEnabled", true,
                "Players may ping the big map for their party (Alt+click)");
            GuildPingsOn = ServerConfig.Bind(config, "Guilds", "GuildPings", true,
                "Alt+Shift+click on the big map pings the online members of your guild");
            GuildGap = ServerConfig.Bind(config, "Guilds", "GuildPingGapSeconds", 5f,
                "Seconds between one player's guild pings (party pings keep 2 s)");
        }

        /// <summary>Registers the ping RPC on each new routed-RPC instance and prunes stale
        /// throttle entries once a minute.</summary>
        public static void Tick()
        {
            if (!MapOverlayServer.Active)
            {
                // a stopped server mustn't keep or throttle for the next one
                if (ZNet.instance == null) { Last.Clear(); _on = null; }
                return;
            }
            if (!ReferenceEquals(_on, ZRoutedRpc.instance))
            {
                _on = ZRoutedRpc.instance;
                _on.Register<ZPackage>(PingRpc, RPC_Ping);
            }
            // Entries older than 60 s are dropped, at most once a minute.
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + 60f;
            Old.Clear();
            foreach (KeyValuePair<long, float> kv in Last)
                if (Time.time - kv.Value > 60f) Old.Add(kv.Key);
            for (int i = 0; i < Old.Count; i++) Last.Remove(Old[i]);
        }

        /// <summary>Finite and not nonsense-far.</summary>
        private static bool Real(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) <= MaxCoordinate;

        private static float _nextPrune;

        /// <summary>Validated, throttled, and attributed by the sender's character.</summary>
        private static void RPC_Ping(long sender, ZPackage pkg)
        {
            float x = pkg.ReadSingle();
            float z = pkg.ReadSingle();
            if (!Real(x) || !Real(z)) { Dropped++; return; }

            // The OPTIONAL scope byte (an old client omits it = party: backward compatible)
            byte scope = pkg.GetPos() < pkg.Size() ? pkg.ReadByte() : ScopeParty;
            // Any scope byte other than ScopeGuild is handled as party, but it is forwarded
            // exactly as received.
            bool guild = scope == ScopeGuild;
            if (!guild && PartyPingsOn != null && !PartyPingsOn.Value) { Dropped++; return; }
            // each channel has its own gap (defaults 2 s party / 5 s guild)
            float gap = guild ? Mathf.Max(MinGap, GuildGap?.Value ?? 5f) : MinGap;
            // The gap is chosen by the incoming ping's channel but measured from the sender's last
            // ping on either channel. A guild ping 3 s after a party ping is dropped under a 5 s
            // gap.
            if (Last.TryGetValue(sender, out float at) && Time.time - at < gap) { Dropped++; return; } // per sender

            string name = CharacterServer.CharacterOf(sender);
            // Without a character the ping is ignored: it is not counted as dropped and not
            // stamped.
            if (name == null) return;
            // the guild channel exists only for a guild member - and regardless of parties
            if (guild && (GuildPingsOn != null && !GuildPingsOn.Value || GuildServer.GuildOf(name) == null)) { Dropped++; return; }
            // Stamped only after every check has passed, so rejected pings do not use up the gap.
            Last[sender] = Time.time;

            // Both channels only reach players in the same battle situation: outside any battle
            // everyone as usual, inside a battle only the same team of the same battle.
            List<MapOverlayServer.Online> online = MapOverlayServer.OnlineNow();
            ZPackage fwd = null;
            for (int i = 0; i < online.Count; i++)
            {
                MapOverlayServer.Online p = online[i];
                if (p.Peer == sender || p.Gm) continue; // a mind in another world gets no pings
                if ((guild
                        ? GuildFriendlyFire.SameGuild(name, p.Name)
                        : PartyRegistry.SameParty(name, p.Name)) &&
                    MapOverlayServer.SameBattle(name, p.Name))
                {
                    if (fwd == null) // built once, copied for each target
                    {
                        fwd = new ZPackage();
                        // Wire order is name, x, z, scope. The client must read the same order.
                        fwd.Write(name);
                        fwd.Write(x);
                        fwd.Write(z);
                        fwd.Write(scope);
                    }
                    // Each target gets its own package built from the same bytes.
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.Peer, PingedRpc, new ZPackage(fwd.GetArray()));
                    Forwarded++;
                }
            }
        }

        /// <summary>Current counters.</summary>
        public static object State() => new { Forwarded, Dropped };
    }
}
