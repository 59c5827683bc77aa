using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimMMO.Social
{
    /// <summary>
    /// The server side of proximity voice. Once a second it works out, for every player who has voice
    /// switched on, which others they may hear and be heard by: nearby players on the same side of the
    /// interior line, nearest first and capped, plus party members, which do not count against the cap.
    /// Each player is sent only their own list.
    /// </summary>
    public static class VoiceServer
    {
        /// <summary>
        /// These names are what client and server register the voice messages under, so both sides
        /// must use the same strings.
        /// </summary>
        public const string ListRpc = "ValheimMMO_VoiceList";
        public const string OnRpc = "ValheimMMO_VoiceOn";

        // Ceiling on proximity rows per list; party rows come on top.
        public const int MaxEntries = 48;

        /// <summary>
        /// Tick does real work at most once per Every seconds of real time; _next holds the
        /// earliest time of the next pass.
        /// </summary>
        private const float Every = 1f;
        private static float _next;

        // A list is only sent again when it changed, or when the last send is older than Refresh.
        private const float Refresh = 3f;
        /// <summary>
        /// Key is the flattened list last sent to a player and At is when it went out; comparing
        /// keys decides whether to send again.
        /// </summary>
        private sealed class Sent { public string Key; public float At; }
        private static readonly Dictionary<long, Sent> LastSent = new Dictionary<long, Sent>();

        /// <summary>
        /// A snapshot of one identified, voice-enabled player, taken at the start of a pass so
        /// every pairing in that pass sees the same positions and flags.
        /// </summary>
        private sealed class Who
        {
            public long Uid;
            public string Name;
            public ulong Steam;
            public Vector3 At;
            public bool Interior;
            public bool Muted;
            public bool Streamer;

            // Battleground match and team, so party voice stays within a team during a match.
            public ValheimMMO.Battlegrounds.BgServer.Match Match;
            /// <summary>
            /// Team is only meaningful while Match is set; outside a match it stays 0.
            /// </summary>
            public int Team;
        }

        /// <summary>
        /// Whether each player has voice switched on. Requests from the same player closer than half a
        /// second apart are ignored.
        /// </summary>
        private static readonly Dictionary<long, bool> On = new Dictionary<long, bool>();
        /// <summary>
        /// Real time of each player's last accepted request. Ignored requests don't update it, so a
        /// steady stream still gets one through every half second.
        /// </summary>
        private static readonly Dictionary<long, float> LastOn = new Dictionary<long, float>();

        /// <summary>
        /// Only the server acts on this. Turning voice off also drops the cached send, so turning
        /// it on again gets a fresh list on the next pass instead of waiting out Refresh.
        /// </summary>
        public static void RPC_On(long sender, bool on)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // realtimeSinceStartup is unaffected by Time.timeScale, so the throttle holds even
            // when game time is slowed or paused.
            float now = Time.realtimeSinceStartup;
            if (LastOn.TryGetValue(sender, out float seen) && now - seen < 0.5f)
            {
                return;
            }

            LastOn[sender] = now;
            On[sender] = on;

            if (!on)
            {
                LastSent.Remove(sender);
            }
        }

        public static void Tick()
        {
            if (Time.realtimeSinceStartup < _next)
            {
                return;
            }

            // Scheduled before the null checks, so a missing network layer is retried once a
            // second rather than every frame.
            _next = Time.realtimeSinceStartup + Every;

            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            float range = VoiceChat.ServerMaxRange;
            // A range of zero or below turns voice off for the whole realm: no proximity or party
            // rows, and every listener is sent range 0.
            bool chatOn = VoiceChat.ServerEnabled && range > 0f;
            var who = new List<Who>();
            // alive holds every ready peer whether or not voice is on, so the cleanup below
            // forgets only players who have disconnected.
            var alive = new HashSet<long>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady())
                {
                    continue;
                }

                alive.Add(peer.m_uid);
                // With no recorded request, or a request to turn off, the peer is left out of
                // every list, both as listener and as speaker.
                if (!On.TryGetValue(peer.m_uid, out bool asked) || !asked)
                {
                    continue;
                }

                // A character id is the thing that proves they are somebody, not a connection.
                if (peer.m_characterID.IsNone() || string.IsNullOrEmpty(peer.m_playerName))
                {
                    continue;
                }

                // Rows are identified by this id on the wire, so a peer whose id can't be read is
                // left out.
                ulong steam = SteamIdOf(peer);
                if (steam == 0UL)
                {
                    continue;
                }

                // A vanished GM is not really there: no voice presence either.
                if (ValheimMMO.Server.GmServer.IsVanished(peer.m_playerName))
                {
                    continue;
                }

                // Interior means a position above 1000 on y; proximity only pairs players on the
                // same side of that line.
                who.Add(new Who
                {
                    Uid = peer.m_uid,
                    Name = peer.m_playerName,
                    Steam = steam,
                    At = peer.m_refPos,
                    Interior = peer.m_refPos.y > 1000f,
                    Muted = ChatServer.IsMuted(peer.m_playerName),
                    Streamer = StreamerMode.Is(peer.m_playerName),
                    Match = ValheimMMO.Battlegrounds.BgServer.MatchOf(peer.m_playerName)
                });
                // Team comes from the match roster by character name; if the name is not in the
                // roster, Team stays 0.
                Who w = who[who.Count - 1];
                if (w.Match != null && w.Match.Players.TryGetValue(w.Name, out var bp))
                {
                    w.Team = bp.Team;
                }
            }

            // Forget players who are no longer connected.
            {
                // Keys are collected first because a Dictionary can't be changed while it is being
                // enumerated.
                var gone = new List<long>();
                foreach (long uid in On.Keys) if (!alive.Contains(uid)) gone.Add(uid);
                foreach (long uid in gone)
                {
                    On.Remove(uid);
                    LastOn.Remove(uid);
                    LastSent.Remove(uid);
                }
            }
            {
                var gone = new List<long>();
                foreach (long uid in LastSent.Keys) if (!alive.Contains(uid)) gone.Add(uid);
                foreach (long uid in gone) LastSent.Remove(uid);
            }

            int pairs = 0;
            foreach (Who you in who)
            {
                var near = new List<KeyValuePair<float, Who>>();
                if (chatOn)
                {
                    foreach (Who other in who)
                    {
                        if (other == you || other.Interior != you.Interior)
                        {
                            continue;
                        }

                        float d = Vector3.Distance(you.At, other.At);
                        if (d <= range)
                        {
                            near.Add(new KeyValuePair<float, Who>(d, other));
                        }
                    }
                }

                // Nearest first, so the cap drops the farthest speakers. List.Sort is unstable, so
                // players at equal distance keep no fixed order.
                near.Sort((a, b) => a.Key.CompareTo(b.Key));

                var payload = new ZPackage();
                var keyParts = new System.Text.StringBuilder();
                // Payload: a leading byte 1, the range, the row count, then for each row the id as
                // text, the name and the mask byte.
                payload.Write((byte)1);

                // The range goes ahead of the count.
                payload.Write(chatOn ? range : 0f);

                // Combined list, merged per speaker: proximity (1 = you hear them, 2 = they hear you),
                // party (4 and 8 likewise), 16 = same raid, 32 = they lead the group. Party rows are not
                // counted against the proximity cap.
                var rows = new List<KeyValuePair<Who, int>>();
                var partySend = new Dictionary<Who, int>();
                // Party rows are built first, so a speaker who is also in range has proximity bits
                // ORed into the same entry, giving one row per speaker. Party rows do not go
                // through the streamer checks.
                if (chatOn && VoiceChat.ServerGroupEnabled)
                {
                    foreach (Who other in who)
                    {
                        if (other == you || !ValheimMMO.Territory.PartyRegistry.SameParty(you.Name, other.Name))
                        {
                            continue;
                        }

                        // In a battleground, only teammates in the same match share the party line.
                        bool sameSide = (you.Match == null && other.Match == null)
                            || (ReferenceEquals(you.Match, other.Match) && you.Team == other.Team);
                        if (!sameSide)
                        {
                            continue;
                        }

                        bool raidFlag = ValheimMMO.Territory.PartyRegistry.SameRaid(you.Name, other.Name);
                        int m = 0;
                        // Bit 4 needs the speaker unmuted and not ignored by the listener; bit 8
                        // is the same test the other way round.
                        if (!other.Muted && !ChatServer.Ignores(you.Name, other.Name))
                        {
                            m |= 4;
                        }
                        if (!you.Muted && !ChatServer.Ignores(other.Name, you.Name))
                        {
                            m |= 8;
                        }

                        // If neither direction is allowed there is no row; the raid and lead bits
                        // never create one on their own.
                        if (m == 0)
                        {
                            continue;
                        }

                        if (raidFlag)
                        {
                            m |= 16;
                        }

                        if (raidFlag && ValheimMMO.Territory.PartyRegistry.LeadsGroup(other.Name))
                        {
                            m |= 32;
                        }

                        partySend[other] = m;
                    }
                }

                // Only speakers that pass the streamer and mute checks count toward MaxEntries.
                // With 60 in range and 10 filtered out, the 48 nearest of the remaining 50 are
                // kept.
                int proxAdded = 0;
                foreach (KeyValuePair<float, Who> p in near)
                {
                    if (proxAdded >= MaxEntries)
                    {
                        break;
                    }

                    Who who_ = p.Value;

                    // Streamer privacy, both ways: a hider is only paired with players they trust.
                    if (you.Streamer && !StreamerMode.Trusted(you.Name, who_.Name))
                    {
                        continue;
                    }

                    if (who_.Streamer && !StreamerMode.Trusted(who_.Name, you.Name))
                    {
                        continue;
                    }

                    int mask = 0;
                    if (!who_.Muted && !ChatServer.Ignores(you.Name, who_.Name))
                    {
                        mask |= 1;
                    }

                    if (!you.Muted && !ChatServer.Ignores(who_.Name, you.Name))
                    {
                        mask |= 2;
                    }

                    if (mask == 0)
                    {
                        continue;
                    }

                    proxAdded++;
                    // A party member who is also in range keeps the party bits, gains 1 and 2, and
                    // still counts toward proxAdded.
                    partySend[who_] = (partySend.TryGetValue(who_, out int pm) ? pm : 0) | mask;
                }

                foreach (KeyValuePair<Who, int> kv in partySend)
                {
                    rows.Add(kv);
                }

                payload.Write(rows.Count);
                foreach (KeyValuePair<Who, int> row in rows)
                {
                    payload.Write(row.Key.Steam.ToString());
                    payload.Write(row.Key.Name);
                    payload.Write((byte)row.Value);
                    // A speaker with id 42 and mask 5 adds "42:5;", so with voice on the key
                    // becomes "142:5;".
                    keyParts.Append(row.Key.Steam).Append(':').Append(row.Value).Append(';');
                }

                // pairs counts every row built, including rows for lists that are not sent again
                // this pass.
                pairs += rows.Count;

                // The key starts with whether voice is on for the realm, then the rows.
                string key = (chatOn ? "1" : "0") + (keyParts == null ? null : keyParts.ToString());
                LastSent.TryGetValue(you.Uid, out Sent last);
                // With Every at 1 and Refresh at 3, an unchanged list still goes out again roughly
                // every three seconds.
                if (last != null && last.Key == key && Time.realtimeSinceStartup - last.At < Refresh)
                {
                    continue;
                }

                LastSent[you.Uid] = new Sent { Key = key, At = Time.realtimeSinceStartup };
                ZRoutedRpc.instance.InvokeRoutedRPC(you.Uid, ListRpc, payload);
            }

            // Read by Status. last_listeners counts only players who passed the checks above, not
            // every connected peer.
            _lastListeners = who.Count;
            _lastPairs = pairs;
        }

        // The platform's network identity, recovered from the connection. It is only trusted when it
        // really is a 76561… id.
        private static ulong SteamIdOf(ZNetPeer peer)
        {
            try
            {
                string host = peer.m_socket?.GetHostName();
                // Only a host name with this prefix that parses as a ulong counts. Anything else,
                // or an exception from the socket, gives 0.
                return !string.IsNullOrEmpty(host) && host.StartsWith("7656119", System.StringComparison.Ordinal)
                    && ulong.TryParse(host, out ulong id) ? id : 0UL;
            }
            catch (System.Exception)
            {
                return 0UL;
            }
        }

        /// <summary>
        /// listening names players whose last request turned voice on and whom ServerPlayers.NameOf
        /// resolves; unresolved names are dropped.
        /// </summary>
        public static object Status()
        {
            return new
            {
                enabled = VoiceChat.ServerEnabled,
                range_metres = VoiceChat.ServerMaxRange,
                listening = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(
                                    System.Linq.Enumerable.Where(On, kv => kv.Value),
                                    kv => ServerPlayers.NameOf(kv.Key)),
                                n => n != null)),
                last_listeners = _lastListeners,
                last_pairs_audible = _lastPairs
            };
        }

        private static int _lastListeners;
        private static int _lastPairs;
    }
}
