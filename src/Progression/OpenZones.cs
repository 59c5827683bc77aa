using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Core;
using ValheimMMO.Onboarding;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// The level road runs from the Meadows up, one zone at a time, each with its boss level band. Zones
    /// still closed are off limits: walking into one on foot warns the player and turns them back, and the
    /// server sends a player who stays to the start camp and kicks one who stays longer.
    ///
    /// Set OpenZones to the number of zones for everything open at once.
    /// </summary>
    public static class OpenZones
    {
        /// <summary>
        /// The entry is bound once here; until then Count reads DefaultOpen and Set throws.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _open = ServerConfig.Bind(config, "Progression", "OpenZones", DefaultOpen,
                "How many zones of the level road are open, from the Meadows (1) to the Deep North (8: everything). " +
                "The beta opens 2 (Meadows and Black Forest, levels up to 20). Raise it one zone at a time; the level cap is the last open zone's boss level");
        }

        /// <summary>
        /// Client poll interval; the turn-back fires between TurnBackAfter and TurnBackAfter +
        /// CheckEvery, about 2 to 2.5 s, after the first closed sample.
        /// </summary>
        private const float CheckEvery = 0.5f;
        private const float TurnBackAfter = 2f;
        private const float ServerEvery = 5f;
        /// <summary>
        /// Server times count from the first 5 s sighting, so the send comes about 30 to 35 s after
        /// that and the kick about 90 to 95 s after it.
        /// </summary>
        private const float ServerSendAfter = 30f;
        private const float ServerKickAfter = 90f;
        private const float FerryCorridor = 60f;
        /// <summary>The beta opens the Meadows and the Black Forest.</summary>
        private const int DefaultOpen = 2;
        private static ConfigEntry<int> _open;

        /// <summary>
        /// -1 means not in closed land. _warned limits the centre message to one per 10 s.
        /// </summary>
        private static float _closedSince = -1f, _nextCheck, _warned;
        private static float _nextServer;
        private static Vector3 _lastOpen;
        private static bool _haveLastOpen;
        public static string LastClient = "";

        /// <summary>Zones open, counted from the Meadows. All = everything is open.</summary>
        public static int Count => Mathf.Clamp(_open?.Value ?? DefaultOpen, 1, Zones.All.Length);
        public static bool All => Count >= Zones.All.Length;
        /// <summary>Highest boss level with a zone open.</summary>
        public static int LevelCap => All ? 60 : Zones.All[Count - 1].BossLevel;
        /// <summary>The next zone to open, or null when all are open.</summary>
        public static Zones.Zone Next => All ? null : Zones.All[Count];
        /// <summary>
        /// A biome with no zone (null) is open, and so is a zone missing from Zones.All, since its
        /// index -1 is below any Count.
        /// </summary>
        public static bool IsOpen(Zones.Zone zone) => zone == null
            || Array.IndexOf(Zones.All, zone) < Count;
        public static bool IsOpen(Heightmap.Biome biome) => IsOpen(Zones.ForBiome(biome));
        /// <summary>Whether the place at this position is open. Without a world generator everything is open.</summary>
        public static bool IsOpenAt(Vector3 p)
        {
            var wg = WorldGenerator.instance;
            return wg == null || IsOpen(wg.GetBiome(p.x, p.z));
        }
        public static bool IsCampOpen(string campId) => IsOpen(Zones.ForCamp(campId));

        /// <summary>GM clients, and admins or the host outside automated tests, may walk into closed land.</summary>
        public static bool MayEnterClosedLand => Exempt();
        /// <summary>
        /// True when the level needed is above the current cap.
        /// </summary>
        public static bool Closed(int minLevel) => minLevel > LevelCap;
        public static string ClosedText(string what, int minLevel)
            => what + " opens with the " + Zones.ForLevel(minLevel).Name + ", later in the beta.";
        public static object State() => new
        {
            open = Count, cap = LevelCap, next = Next?.Name,
            zones = Zones.All.Select((z, i) => new { name = z.Name, levels = z.Min + "-" + z.Max, boss = z.BossLevel, open = i < Count }).ToArray(),
        };
        /// <summary>
        /// Clamped the same way as Count, so an out-of-range value is stored at the nearest bound.
        /// </summary>
        public static void Set(int count)
        {
            if (_open == null) throw new InvalidOperationException("not bound");
            _open.Value = Mathf.Clamp(count, 1, Zones.All.Length);
        }

        // Client side: turn a player back who stays in closed land on foot, to the last open footing
        // or, without one nearby, to the start camp.
        public static void ClientTick()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            var p = Player.m_localPlayer;
            if (p == null || WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                // Forget the footing: after a load or teleport it may be somewhere else entirely.
                _haveLastOpen = false;
                _closedSince = -1f;
                return;                                          // teleporting / surface generating
            }
            if (All || p.IsDead() || p.IsTeleporting() || Exempt() || Travel.Riding) { _closedSince = -1f; return; }
            Vector3 pos = p.transform.position;
            // Returns without resetting the timer, so a stay in closed land keeps counting through
            // a sky cell.
            if (pos.y > 1000f) return;                        // sky cells (dungeons)
            var zone = Zones.ForBiome(WorldGenerator.instance.GetBiome(pos));
            // The client counts land from 0.5 below water level, the server only from 1 above it.
            // With water level 30, ground at 30.5 is turned back here but never counted by the
            // server.
            bool onLand = WorldGenerator.instance.GetHeight(pos.x, pos.z) > ZoneSystem.instance.m_waterLevel - 0.5f;
            // Water, ships and swimming are never turned back, even over a closed biome.
            if (IsOpen(zone) || !onLand || p.IsAttachedToShip() || p.IsSwimming())
            {
                // Only grounded or shipboard spots become footing, so a jump or fall position is
                // never a return point.
                if (IsOpen(zone) && (p.IsOnGround() || p.IsAttachedToShip()))
                {
                    _lastOpen = pos;
                    _haveLastOpen = true;
                }
                _closedSince = -1f;
                LastClient = "open";
                return;
            }
            // Closed land, on foot: first the message, then a beat to notice and walk back
            if (_closedSince < 0f)
            {
                _closedSince = Time.time;
                if (Time.time - _warned > 10f)
                {
                    _warned = Time.time;
                    p.Message(MessageHud.MessageType.Center, "The " + zone.Name + " opens later in the beta. Turn back.");
                    FirstSteps.Fire("locked");           // a pointer to what's open instead; FirstSteps decides
                }
            }
            LastClient = "closed:" + zone.Name;
            if (Time.time - _closedSince < TurnBackAfter) return;
            // Reset before teleporting, so the next closed sample starts a new stay and a new
            // grace.
            _closedSince = -1f;
            // Footing over 300 m away is treated as no footing.
            if (_haveLastOpen && Utils.DistanceXZ(_lastOpen, pos) < 300f)
            {
                // Raised 0.3 m so the player doesn't land inside the ground. The last flag is
                // false for this short hop, true for the camp below.
                p.TeleportTo(_lastOpen + Vector3.up * 0.3f, p.transform.rotation, false);
                LastClient = "turned back";
            }
            else                                                 // no footing to return to: take them to the start camp
            {
                var camp = Camps.Get("starter");
                if (camp != null) p.TeleportTo(camp.Position + Vector3.up, p.transform.rotation, true);
                LastClient = "sent to the start camp";
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||: a GM client is always exempt, an admin or the host
        /// only while tests are off.
        /// </summary>
        private static bool Exempt() => GmClient.Mine
            || ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost() && !TestBridge.Enabled;

        private static int _announced = -1;

        /// <summary>Server, every 5 s: a player who stays in closed land is sent to the start camp once per stay,
        /// and kicked if they stay longer still.</summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (_announced != Count)
            {
                // _announced starts at -1, so the first value is stored silently. Lowering the
                // count is never announced.
                if (_announced > 0 && Count > _announced) Announce();     // silent at startup
                _announced = Count;
            }
            // Real time keeps the 5 s cadence and the stay timers independent of the game's time
            // scale.
            if (Time.realtimeSinceStartup < _nextServer) return;
            _nextServer = Time.realtimeSinceStartup + ServerEvery;
            if (All || WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                ClosedSince.Clear();
                Sent.Clear();
                return;
            }
            // Peers found in closed land this pass. Everyone else loses their timer and Sent mark
            // below, so leaving restarts the stay.
            var seen = new HashSet<long>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                var avatar = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (avatar == null) continue;
                if (!TestBridge.Enabled && RealmRules.IsAdmin(peer.m_socket?.GetHostName())) continue;   // admins stay free outside automated tests
                if (CharacterServer.IsGmPeer(peer.m_uid)) continue;
                var pos = avatar.GetPosition();
                if (pos.y > 1000f || AntiCheat.OnFerryRoute(peer.m_uid, pos, FerryCorridor)) continue;
                var zone = Zones.ForBiome(WorldGenerator.instance.GetBiome(pos));
                // waterLevel + 1: a toe on the shore isn't trespass
                if (IsOpen(zone) || WorldGenerator.instance.GetHeight(pos.x, pos.z) < ZoneSystem.instance.m_waterLevel + 1f) continue;
                seen.Add(peer.m_uid);
                // The first sighting only records the time; the stay is measured from the next
                // pass.
                if (!ClosedSince.TryGetValue(peer.m_uid, out float since))
                {
                    ClosedSince[peer.m_uid] = Time.realtimeSinceStartup;
                    continue;
                }
                float away = Time.realtimeSinceStartup - since;
                // Checked before the send, so a stay past 90 s kicks whether or not the player was
                // sent.
                if (away >= ServerKickAfter)
                {
                    AntiCheat.Report(peer.m_socket?.GetHostName(), peer.m_playerName,
                        "stayed in the closed " + zone.Name + " for " + away.ToString("0") + " s", timeline: true);
                    CharacterServer.Kick(peer.m_uid, "in the closed " + zone.Name);
                    continue;
                }
                // Once per stay: a player sent to the start camp isn't sent again; the kick follows if they stay.
                if (away >= ServerSendAfter && Sent.Add(peer.m_uid))
                {
                    var camp = Camps.Get("starter");
                    if (camp == null) continue;
                    Plugin.Log.LogWarning("Zones: " + peer.m_playerName + " stayed in the closed " + zone.Name + " for "
                        + away.ToString("0") + " s: sent to the start camp");
                    RealmRules.Notice(peer.m_uid, "The " + zone.Name + " opens later in the beta.");
                    // Registered before the teleport RPC goes out, so the coming position jump is
                    // already expected.
                    AntiCheat.ExpectJump(peer.m_uid);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, peer.m_characterID, "RPC_TeleportTo",
                        camp.Position + Vector3.up, Quaternion.identity, true);
                }
            }
            // ToList copies the keys first; removing from the dictionary while enumerating it
            // would throw.
            foreach (long id in ClosedSince.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                ClosedSince.Remove(id);
                Sent.Remove(id);
            }
        }

        private static void Announce()
        {
            // The newest open zone. 0L sends the message to every peer.
            var zone = Zones.All[Count - 1];
            string text = "The " + zone.Name + " is open! Levels up to " + LevelCap + ".";
            Plugin.Log.LogWarning("Zones: " + text);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, text);
        }

        /// <summary>Peers currently standing in closed land, with when they FIRST were. Server tick.</summary>
        private static readonly Dictionary<long, float> ClosedSince = new Dictionary<long, float>();
        /// <summary>Peers already sent to the start camp this stay (reset when they leave).</summary>
        private static readonly HashSet<long> Sent = new HashSet<long>();
    }
}
