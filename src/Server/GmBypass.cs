using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // GM bypass: a GM character on an admin account skips the world's own
    // access rules. This class grants private chests and
    // no-build placement itself and answers the question for the other rule
    // checks. Every bypass the server grants is written to the GM audit,
    // rate-limited per character.
    [HarmonyPatch]
    public static class GmBypass
    {
        static ConfigEntry<bool> _enabled;

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Gm", "BypassRestrictions", true,
                "A GM character (admin account) is " +
                "exempt from wards, no-build areas, private chests, dungeon and raid entry rules and the ward and portal limits " +
                "(DESIGN.md 63). Off: the GM is treated like any player there. Needs [Gm] Enabled.");
        }

        // Test commands flip it per case with SetEnabledForTest.
        public static bool Enabled => (_enabled == null || _enabled.Value) && GmServer.Enabled;

        public static void SetEnabledForTest(bool on)
        {
            // Before Bind this does nothing, and Enabled then depends on GmServer alone.
            if (_enabled != null) _enabled.Value = on;
        }

        static readonly Dictionary<long, KeyValuePair<float, bool>> AdminNow = new Dictionary<long, KeyValuePair<float, bool>>();

        // A GM whose admin right is taken away should not keep the bypass for
        // the rest of the session, so the answer is checked live and cached
        // for 2 s: short enough to be "immediate" for anyone watching, but not
        // one account-list lookup per container open on a busy realm. `fresh`
        // skips the cache and stores the new answer.
        public static bool ForPeer(long peer, bool fresh = false)
        {
            // Cheap checks come before the account lookup. Peer 0 means no caller, and only the
            // server answers true.
            if (peer == 0 || !Enabled || ZNet.instance == null || !ZNet.instance.IsServer() || !CharacterServer.IsGmPeer(peer)) return false;
            float now = Time.realtimeSinceStartup;
            KeyValuePair<float, bool> seen;
            if (!fresh && AdminNow.TryGetValue(peer, out seen) && now - seen.Key < AdminCacheSeconds) return seen.Value;
            bool answer = RealmRules.IsAdmin(CharacterServer.AccountOf(peer));
            // Past 64 peers the cache is emptied wholesale rather than evicted. The next lookups
            // then go live.
            if (AdminNow.Count > 64) AdminNow.Clear();
            AdminNow[peer] = new KeyValuePair<float, bool>(now, answer);
            return answer;
        }

        // By character name, for checks that know the name but not the
        // connection.
        public static bool ForName(string name)
        {
            // A name that maps to peer 0 gets false from ForPeer.
            return !string.IsNullOrEmpty(name) && ForPeer(CharacterServer.PeerOf(name));
        }

        // Server side: whether a piece was placed by a GM character, from the
        // creator id stored in its ZDO, so this works while that GM is offline.
        public static bool CreatedByGm(ZDO zdo)
        {
            if (zdo == null || !Enabled) return false;
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            // A creator of 0 means no creator is stored on the piece.
            if (creator == 0 || !CharacterServer.Active) return false;
            return CharacterServer.ByPlayerId(creator)?.Gm ?? false;
        }

        // Client side: our local player, when it is a GM with the bypass on.
        public static bool Local
        {
            get
            {
                return GmClient.Mine && GmClient.BypassOn && Player.m_localPlayer != null;
            }
        }

        static long _serverCaller;
        static readonly Dictionary<string, float> Seen = new Dictionary<string, float>();
        static readonly Dictionary<string, KeyValuePair<float, int>> Window = new Dictionary<string, KeyValuePair<float, int>>();
        public const int MaxNotesPerMinute = 30;
        const float NoteEvery = 60f;
        const float AdminCacheSeconds = 2f;

        // How often each kind of bypass was noted.
        public static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        // Audit one bypass: one note per character, kind and target per
        // minute, and at most MaxNotesPerMinute per character per minute.
        public static void Note(long peer, string kind, string target, string detail)
        {
            string character = CharacterServer.CharacterOf(peer);
            // A peer with no character gets no audit note.
            if (character == null) return;
            float now = Time.realtimeSinceStartup;
            string dedup = character + "|" + kind + "|" + target;
            float seen;
            // The same character, kind and target are noted at most once per 60 s.
            if (Seen.TryGetValue(dedup, out seen) && now - seen < NoteEvery) return;
            // Emptied wholesale past 2000 keys, so a repeat may be noted again early.
            if (Seen.Count > 2000) Seen.Clear();
            Seen[dedup] = now;
            KeyValuePair<float, int> w;
            // A character with no entry gets the default pair: start 0, count 0.
            Window.TryGetValue(character, out w);
            // Fixed window: it starts at the first note after the previous one expired.
            if (now - w.Key >= NoteEvery) w = new KeyValuePair<float, int>(now, 0);
            // A note dropped by the cap still had its dedup key stored above, so that target stays
            // silent for the next minute.
            if (w.Value >= MaxNotesPerMinute) { Window[character] = w; return; }
            Window[character] = new KeyValuePair<float, int>(w.Key, w.Value + 1);
            int before;
            Counts[kind] = (Counts.TryGetValue(kind, out before) ? before : 0) + 1;
            GmServer.Audit(CharacterServer.AccountOf(peer), character, "bypass_" + kind, target, "", detail, true);
        }

        // Let a test start every run with an empty window and cache.
        public static void ResetNotesForTest()
        {
            Seen.Clear();
            Window.Clear();
            Counts.Clear();
            AdminNow.Clear();
        }

        // -- server: the decline RPCs answer for the caller -----------------------

        static bool _clientUse;

        // The container RPCs run with the calling peer in _serverCaller when
        // that peer is a GM, so CheckAccess below can grant and note it.

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void Container_RequestOpen(long uid) { Caller(uid); }

        /// <summary>
        /// Any caller that fails ForPeer sets 0, so an earlier GM's id never carries over.
        /// </summary>
        static void Caller(long uid) { _serverCaller = ForPeer(uid) ? uid : 0; }

        /// <summary>
        /// A finalizer also runs when the RPC throws, so the caller never stays set after the call.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
        [HarmonyFinalizer]
        static void Container_RequestOpen_Done() { _serverCaller = 0; }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestStack))]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void Container_RequestStack(long uid) { Caller(uid); }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestStack))]
        [HarmonyFinalizer]
        static void Container_RequestStack_Done() { _serverCaller = 0; }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestTakeAll))]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void Container_RequestTakeAll(long uid) { Caller(uid); }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestTakeAll))]
        [HarmonyFinalizer]
        static void Container_RequestTakeAll_Done() { _serverCaller = 0; }

        // -- client: the interaction paths know their caller ----------------------

        // Our own GM player opening or hovering a chest: CheckAccess grants it
        // locally.

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void Container_Interact()       { _clientUse = Local; }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        [HarmonyFinalizer]
        static void Container_Interact_Done()  { _clientUse = false; }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void Container_Hover()          { _clientUse = Local; }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyFinalizer]
        static void Container_Hover_Done()     { _clientUse = false; }

        [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess), new[] { typeof(long) })]
        [HarmonyPostfix]
        static void Container_CheckAccess(Container __instance, ref bool __result)
        {
            // The bypass only adds access; a grant the world makes is left as is.
            if (__result) return; // public, or an access the world itself grants
            // Only server-side grants are audited; the client grant below is not.
            if (_serverCaller != 0)
            {
                __result = true;
                var piece = __instance.GetComponentInParent<Piece>();
                // The owner is null when there is no Piece or its creator has no known character.
                string owner = piece != null ? CharacterServer.ByPlayerId(piece.GetCreator())?.Name : null;
                var spot = __instance.transform.position;
                // The target names the owner, not the chest, so two chests of one owner within a
                // minute give a single note.
                Note(_serverCaller, "chest", owner != null ? owner + "'s chest" : "a private chest",
                    "opened a private chest at " + spot.x.ToString("0") + "," + spot.z.ToString("0"));
            }
            else if (_clientUse) __result = true;
        }

        // -- client: the local player's placement ignores no-build ---------------

        static bool _placing;

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void Player_UpdatePlacementGhost(Player __instance)
        {
            // Only the local player's own placement; other Player instances keep the rule.
            _placing = __instance == Player.m_localPlayer && Local;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyFinalizer]
        static void Player_UpdatePlacementGhost_Done() { _placing = false; }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void Player_PlacePiece(Player __instance) { _placing = __instance == Player.m_localPlayer && Local; }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyFinalizer]
        static void Player_PlacePiece_Done() { _placing = false; }

        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        [HarmonyPostfix]
        static void Location_IsInsideNoBuildLocation(ref bool __result)
        {
            // Forced only inside UpdatePlacementGhost and PlacePiece; every other caller gets the
            // real answer.
            if (_placing) __result = false;
        }

    }
}
