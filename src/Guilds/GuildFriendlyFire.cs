using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Core;
using ValheimMMO.Pvp;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// Friendly fire is off for guild members: the server drops a damage RPC aimed at
    /// a player of the attacker's own guild, and tells the attacker with a one line
    /// warning.
    ///
    /// The attacker is the peer that sent the RPC. Before the hit is dropped, a duel or
    /// a battleground match of either side lets it through, and so does a hit whose
    /// HitData names a creature owned by the sender that stands within reach of the
    /// victim.
    /// </summary>
    [HarmonyPatch]
    public static class GuildFriendlyFire
    {
        /// <summary>
        /// Null until Bind runs; the patch and Status both treat null as off.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Stable hashes, so the server compares against the same numbers every peer computes for
        /// these names.
        /// </summary>
        private static readonly int DamageHash = "RPC_Damage".GetStableHashCode();
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();

        /// <summary>
        /// Hits dropped by this rule since start, reported by Status.
        /// </summary>
        public static long Blocked;
        /// <summary>
        /// Hits naming a non-player attacker that the sending peer does not own; counted only,
        /// never dropped for that reason.
        /// </summary>
        public static long Suspicious;

        /// <summary>
        /// Metres on the ground plane only: DistanceXZ ignores height, so a creature 30 m away and
        /// 50 m above still counts.
        /// </summary>
        private const float CreatureReach = 40f;
        /// <summary>
        /// Attacker name to the Time.time of the last warning; case-insensitive, so names differing
        /// only in case share one throttle.
        /// </summary>
        private static readonly Dictionary<string, float> Told = new Dictionary<string, float>(
            StringComparer.OrdinalIgnoreCase);

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Guilds", "NoFriendlyFire", true,
                "Guild members can't hurt each other outside duels and battlegrounds, with PvP on (the server drops the hit)");
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyPrefix]
        static bool ZRoutedRpc_RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
        {
            // On a client, and with everything off, the packet goes through untouched.
            if (Enabled == null || !Enabled.Value || pkg == null || ZNet.instance == null
                || !ZNet.instance.IsServer() || !GuildServer.Active)
            {
                return true;
            }
            // The read position is restored in the finally on every path, so the game's own
            // handler reads the packet from its start.
            int mark = pkg.GetPos();
            try
            {
                // Three header longs come before the target object id; they are skipped, not used.
                pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadLong();
                ZDOID target = pkg.ReadZDOID();
                // Only damage RPCs aimed at an object are judged; everything else passes.
                if (pkg.ReadInt() != DamageHash || target.IsNone())
                {
                    return true;
                }
                // The attacker is the peer whose connection delivered the packet, not any id
                // written inside it; an unmatched connection passes.
                ZNetPeer sender = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
                if (sender == null)
                {
                    return true;
                }
                // The hit's own payload; the package is set back to its place afterwards
                // for whoever reads it next.
                ZPackage args = pkg.ReadPackage();
                // A Harmony prefix returning false skips the original handler, which drops the
                // hit.
                return !Blocks(sender.m_uid, target, args);
            }
            catch (Exception)
            {
                // A packet that does not parse goes to the game's handler unjudged.
                return true;
            }
            finally
            {
                pkg.SetPos(mark);
            }
        }

        internal static bool Blocks(long senderPeer, ZDOID target, ZPackage args)
        {
            ZDO victimZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(target) : null;
            // Only hits on player objects are judged; creatures and buildings pass.
            if (victimZdo == null || victimZdo.GetPrefab() != PlayerPrefab)
            {
                return false;
            }
            long victimPeer = victimZdo.GetOwner();
            // An unowned victim object (owner 0), or one owned by the sender itself, passes.
            if (victimPeer == 0L || victimPeer == senderPeer)
            {
                return false;
            }
            string attacker = GuildServer.NameOf(senderPeer);
            string victim = GuildServer.NameOf(victimPeer);
            // A peer without a known name is never judged, so its hits pass.
            if (string.IsNullOrEmpty(attacker) || string.IsNullOrEmpty(victim))
            {
                return false;
            }
            return Judge(attacker, victim, args, victimZdo, senderPeer);
        }

        static bool Judge(string attacker, string victim, ZPackage args, ZDO victimZdo, long senderPeer)
        {
            // The cheaper guild test runs first; a hit is counted and warned only after surviving
            // every check.
            if (!SameGuild(attacker, victim))
            {
                return false;
            }
            if (Duels.InDuel(attacker) || Duels.InDuel(victim))
            {
                return false; // duels: PvP rules rule
            }
            if (BgServer.MatchOf(attacker) != null || BgServer.MatchOf(victim) != null)
            {
                return false; // battlegrounds: PvP rules rule
            }
            if (IsCreatureHit(args, victimZdo, senderPeer))
            {
                return false; // a creature's hit, not a player's: it hurts
            }
            Blocked++;
            Warn(attacker);
            return true;
        }

        /// <summary>Whether a hit between these two would be dropped by this rule, for the /here preview.</summary>
        public static bool WouldBlock(string attacker, string victim)
        {
            // Judge without the creature test, since a preview has no hit payload to read.
            return SameGuild(attacker, victim) && !Duels.InDuel(attacker) && !Duels.InDuel(victim)
                && BgServer.MatchOf(attacker) == null && BgServer.MatchOf(victim) == null;
        }

        public static bool SameGuild(string a, string b)
        {
            Guild g = GuildServer.GuildOf(a);
            // The same name, case-insensitively, never counts as a guildmate, and a player with no
            // guild matches nobody.
            return g != null && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                && g.Find(b) != null;
        }

        /// <summary>
        /// The swing's own attacker, read from a copy of the package. It is a creature's
        /// hit when the attacker is no player, is owned by the sender, and stands within
        /// reach of the victim. A hit that names nobody, or a non-player attacker that
        /// the sender does not own, is not a creature hit (the latter is counted as
        /// suspicious).
        /// </summary>
        static bool IsCreatureHit(ZPackage args, ZDO victimZdo, long senderPeer)
        {
            if (args == null)
            {
                return false;
            }
            HitData hit = new HitData();
            // Deserializing a copy leaves the read position of args alone.
            ZPackage copy = new ZPackage(args.GetArray());
            try
            {
                hit.Deserialize(ref copy);
            }
            catch (Exception)
            {
                // An unreadable payload is no creature hit, so the hit is still dropped.
                return false;
            }
            if (hit.m_attacker.IsNone())
            {
                return false;
            }
            ZDO attackerZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(hit.m_attacker) : null;
            if (attackerZdo == null || attackerZdo.GetPrefab() == PlayerPrefab
                || attackerZdo.GetOwner() != senderPeer)
            {
                // Counted only when the attacker exists and is no player, i.e. a creature owned by
                // another peer.
                if (attackerZdo != null && attackerZdo.GetPrefab() != PlayerPrefab)
                {
                    Suspicious++;
                }
                return false;
            }
            return Utils.DistanceXZ(attackerZdo.GetPosition(), victimZdo.GetPosition()) <= CreatureReach;
        }

        static void Warn(string attacker)
        {
            float now = Time.time;
            // At most one warning per attacker every 5 s: hits at 0, 3 and 6 s warn at 0 and 6.
            if (Told.TryGetValue(attacker, out float last) && now - last < 5f)
            {
                return;
            }
            Told[attacker] = now;
            GuildServer.Tell(attacker, "You can't hurt your guild members.");
        }

        public static object Status()
        {
            // Reads false before Bind has run.
            return new { enabled = Enabled?.Value ?? false, blocked = Blocked, suspicious = Suspicious };
        }
    }
}
