using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Progression
{
    // Boss fairness. The tally lives on the creature's ZDO and only the simulating client books
    // hits on it.
    //
    //  - Player damage is booked per peer. Damage with no attacker or from a tamed creature counts
    //    against the players; damage from other creatures and from summons is not booked.
    //  - A group's damage is counted together.
    //  - A boss that players keep hitting without it engaging anyone for BossEvadeSeconds heals to
    //    full and starts its tally afresh.
    //  - The engagement clock is reset by the boss's own attack with a player inside its reach,
    //    and by the boss hitting a player.
    [HarmonyPatch]
    public static class DamageLedger
    {
        public class Entry
        {
            /// <summary>
            /// The timestamps below are local Time.time values and are never persisted.
            /// </summary>
            public Character Creature;
            public readonly Dictionary<long, float> ByPeer = new Dictionary<long, float>();
            public float Other;
            public float FirstHit;
            public float LastPlayerHit;
            public float LastHitOnPlayer;
            public int Evades;
            // The ledger bytes this entry was last loaded from or stored as.
            internal byte[] Raw;

            /// <summary>
            /// Excludes Other and is summed on every call.
            /// </summary>
            public float PlayerTotal => ByPeer.Values.Sum();
        }

        /// <summary>
        /// A local cache keyed by the creature's ZDOID. Get fills it lazily from the ZDO.
        /// </summary>
        private static readonly Dictionary<ZDOID, Entry> Entries = new Dictionary<ZDOID, Entry>();
        internal static ConfigEntry<float> MinBossPlayerShare;
        internal static ConfigEntry<float> BossEvadeSeconds;
        private static float _nextPrune;
        private static float _nextEvadeCheck;

        public const string NoteRpc = "ValheimMMO_PGNote";
        private const string ZdoKey = "ValheimMMO_DamageLedger";
        private const string LastPlayerHitKey = "vmmo_last_player_hit";
        private const string BurnKey = "vmmo_dot_burn";
        private const string PoisonKey = "vmmo_dot_poison";

        public static void Bind(ConfigFile config)
        {
            MinBossPlayerShare = ServerConfig.Bind(config, "Progression", "MinBossPlayerShare", 0.50f,
                "A boss gives keys, XP and loot only if players did at least this share of its damage (traps, turrets, tamed animals and falls count against it)");
            BossEvadeSeconds = ServerConfig.Bind(config, "Progression", "BossEvadeSeconds", 45f,
                "A boss that keeps taking player damage without landing a hit on anyone for this long (fought from out of reach) evades and heals to full (0 = never)");
        }

        /// <summary>
        /// Returns null for a creature with no valid view or no stored ledger. It never creates an
        /// entry.
        /// </summary>
        public static Entry Get(Character c)
        {
            var zn = c != null ? c.GetComponent<ZNetView>() : null;
            if (zn == null || !zn.IsValid())
                return null;
            var uid = zn.GetZDO().m_uid;
            if (Entries.TryGetValue(uid, out var e))
            {
                // An owner reloads when the stored ledger changed since this entry last saw it.
                if (!zn.IsOwner() || (e.Raw ?? Array.Empty<byte>()).SequenceEqual(zn.GetZDO().GetByteArray(ZdoKey) ?? Array.Empty<byte>()))
                    return e;
                Entries.Remove(uid);
            }
            e = Load(c, zn.GetZDO());
            if (e != null)
                Entries[uid] = e;
            return e;
        }

        // Test: runs on the client that simulates the boss, whoever pressed the key.
        public static void TestClear(Character c)
        {
            var e = Get(c);
            if (e == null) return;
            e.ByPeer.Clear();
            e.Other = 0f;
            Store(c, e);
        }

        /// <summary>
        /// c must not be null. A new entry starts its evade clock at the first booking.
        /// </summary>
        private static Entry GetOrAdd(Character c)
        {
            var zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
                return null;
            var e = Get(c);
            if (e == null)
                Entries[zn.GetZDO().m_uid] = e = new Entry { Creature = c, FirstHit = Time.time, LastHitOnPlayer = Time.time };
            return e;
        }

        // Only the simulating client writes, so one timeline per creature.
        private static void Store(Character c, Entry e)
        {
            var zn = c.GetComponent<ZNetView>();
            // A non-owner still keeps its in-memory changes, but only the owner writes the ZDO.
            if (zn == null || !zn.IsValid() || !zn.IsOwner())
                return;
            var pkg = new ZPackage();
            // The layout is the count, then (long peer, float damage) pairs, then Other, then
            // Evades. Load must read in exactly this order.
            pkg.Write(e.ByPeer.Count);
            foreach (var kv in e.ByPeer)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(e.Other);
            pkg.Write(e.Evades);
            e.Raw = pkg.GetArray();
            zn.GetZDO().Set(ZdoKey, e.Raw);
        }

        private static Entry Load(Character c, ZDO zdo)
        {
            var raw = zdo.GetByteArray(ZdoKey);
            if (raw == null || raw.Length == 0)
                return null;
            try
            {
                var pkg = new ZPackage(raw);
                // Clocks are not persisted. A client that loads a ledger, for example after taking
                // the creature over, starts them now, so an evade cannot fire at once.
                var e = new Entry { Creature = c, FirstHit = Time.time, LastHitOnPlayer = Time.time, LastPlayerHit = Time.time };
                // Reads at most 200 peers.
                int n = Mathf.Min(pkg.ReadInt(), 200);
                for (int i = 0; i < n; i++)
                {
                    long peer = pkg.ReadLong();
                    e.ByPeer[peer] = pkg.ReadSingle();
                }
                e.Other = pkg.ReadSingle();
                e.Evades = pkg.ReadInt();
                e.Raw = raw;
                return e;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Damage ledger of " + c.m_name + " unreadable: " + ex.Message);
                return null;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        private static void Character_RPC_Damage_Prefix(Character __instance, out float __state)
        {
            // Health before the hit, so the postfix books what was actually lost after armour and
            // resistances. -1 marks a null victim or a player, and the postfix skips those.
            __state = __instance != null && !__instance.IsPlayer() ? __instance.GetHealth() : -1f;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPostfix]
        private static void Character_RPC_Damage_Postfix(Character __instance, HitData hit, float __state)
        {
            if (__state < 0f || hit == null || __instance.IsTamed())
                return;
            var zn = __instance.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid() || !zn.IsOwner())
                return;
            float lost = Mathf.Max(0f, __state - __instance.GetHealth());
            if (lost <= 0f)
                return;
            var attacker = hit.GetAttacker();
            if (attacker is Player p) { BookPlayer(__instance, p, lost, hit); return; }
            // Falls through only for a null attacker or a tamed creature that is not summoned.
            // Those hits go to Other. Wild creatures and summons are dropped.
            if (attacker != null && (!attacker.IsTamed() || ValheimMMO.World.MobLevels.IsSummoned(attacker)))
                return;
            var e = GetOrAdd(__instance);
            if (e == null) return;
            e.Other += lost;
            Store(__instance, e);
        }

        // Books the hit and, on a boss, stamps when a player last hit it.
        private static void BookPlayer(Character victim, Player player, float lost, HitData hit = null)
        {
            var zn = player.GetComponent<ZNetView>();
            // The player is identified by the owner of its ZDO. 0 is passed when the view is
            // invalid, and BookPeer ignores it.
            long peer = zn != null && zn.IsValid() ? zn.GetZDO().GetOwner() : 0L;
            BookPeer(victim, peer, lost, hit);

            // Only the victim's own writer has a clock to stamp, but any peer's RPC reaches here.
            var czn = victim.GetComponent<ZNetView>();
            if (victim.IsBoss() && czn != null && czn.IsValid() && czn.IsOwner())
                czn.GetZDO().Set(LastPlayerHitKey, ZNet.instance.GetTime().Ticks);
        }

        // Seconds since a player last hit this boss.
        public static float SecondsSincePlayerHit(Character c)
        {
            var zn = c.GetComponent<ZNetView>();
            long ticks = zn != null && zn.IsValid() ? zn.GetZDO().GetLong(LastPlayerHitKey, 0L) : 0L;
            // A boss that was never stamped reads as float.MaxValue, meaning no player hit has
            // been recorded.
            return ticks == 0L
                ? float.MaxValue
                : Mathf.Max(0f, (float)new TimeSpan(ZNet.instance.GetTime().Ticks - ticks).TotalSeconds);
        }

        // Damage from traps or turrets counts against the players.
        public static void BookOther(Character victim, float lost)
        {
            if (victim == null || lost <= 0f)
                return;
            var e = GetOrAdd(victim);
            if (e == null) return;
            e.Other += lost;
            Store(victim, e);
        }

        // peer 0 = not a player; nothing is booked for it.
        public static void BookPeer(Character victim, long peer, float lost, HitData hit = null)
        {
            if (peer == 0L || victim == null || lost <= 0f)
                return;
            var e = GetOrAdd(victim);
            if (e == null) return;
            e.ByPeer[peer] = (e.ByPeer.TryGetValue(peer, out float cur) ? cur : 0f) + lost;
            e.LastPlayerHit = Time.time;
            Store(victim, e);
            ValheimMMO.Server.Balance.OnDamage(victim, peer, lost, hit);
            var zn = victim.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid())
                ValheimMMO.WorldEvents.WorldEventServer.OnDamage(zn.GetZDO().m_uid, peer, lost);
        }

        // Who set the fire: damage over time names no attacker, so remember the last player hit
        // that applied fire or poison, for DotMemory seconds.
        private class DotSource
        {
            public ZDOID Burn = ZDOID.None;
            public ZDOID Poison = ZDOID.None;
            public float BurnAt;
            public float PoisonAt;
        }
        private static readonly Dictionary<ZDOID, DotSource> Dots = new Dictionary<ZDOID, DotSource>();
        /// <summary>
        /// When false, DotAttacker uses only this client's memory.
        /// </summary>
        public static bool DotShared = true;
        public const float DotMemory = 60f;

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        private static void Character_RPC_Damage_Dot(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance.IsPlayer())
                return;
            // Spirit damage is treated as burning.
            bool burn = hit.m_damage.m_fire > 0f || hit.m_damage.m_spirit > 0f;
            bool poison = hit.m_damage.m_poison > 0f;
            if (!burn && !poison)
                return;
            var zn = __instance.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid() || !zn.IsOwner())
                return;

            var attacker = hit.GetAttacker();
            // Only a player attacker is remembered. A fire or poison hit from anything else
            // overwrites the slot with None, clearing the earlier player's credit.
            var by = attacker is Player ? hit.m_attacker : ZDOID.None;
            var uid = zn.GetZDO().m_uid;
            if (!Dots.TryGetValue(uid, out var d))
                Dots[uid] = d = new DotSource();
            if (burn) { d.Burn = by; d.BurnAt = Time.time; }
            if (poison) { d.Poison = by; d.PoisonAt = Time.time; }

            // Shared through the ZDO, so a client that takes over the creature still knows.
            var z = zn.GetZDO();
            // Whole network seconds, so another client can compare them. 0 is written without a
            // ZNet, and ReadDot treats 0 as nothing remembered.
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            if (burn) WriteDot(z, BurnKey, by, now);
            if (poison) WriteDot(z, PoisonKey, by, now);
        }

        private static void WriteDot(ZDO z, string key, ZDOID by, long at)
        {
            // A ZDOID is stored as two longs. ReadDot casts the ID back to uint and treats a
            // UserID of 0 as None.
            z.Set(key + "_u", by.UserID);
            z.Set(key + "_i", (long)by.ID);
            z.Set(key + "_t", at);
        }

        private static ZDOID ReadDot(ZDO z, string key)
        {
            long at = z.GetLong(key + "_t", 0L);
            // The shared record expires after DotMemory seconds of network time.
            if (at <= 0 || ZNet.instance == null || ZNet.instance.GetTimeSeconds() - at > DotMemory)
                return ZDOID.None;
            long uid = z.GetLong(key + "_u", 0L);
            return uid != 0 ? new ZDOID(uid, (uint)z.GetLong(key + "_i", 0L)) : ZDOID.None;
        }

        // Which player set this fire or poison: the local memory first, then the one shared in
        // the victim's ZDO.
        public static ZDOID DotAttacker(Character victim, HitData.HitType type)
        {
            var zn = victim?.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
                return ZDOID.None;

            if (type == HitData.HitType.Burning || type == HitData.HitType.Poison)
            {
                bool burn = type == HitData.HitType.Burning;
                // Local memory is timed with Time.time and is tried first. The ZDO copy is a
                // fallback only while DotShared is set.
                if (Dots.TryGetValue(zn.GetZDO().m_uid, out var d)
                    && Time.time - (burn ? d.BurnAt : d.PoisonAt) <= DotMemory)
                    return burn ? d.Burn : d.Poison;
                if (DotShared)
                    return ReadDot(zn.GetZDO(), burn ? BurnKey : PoisonKey);
            }
            return ZDOID.None;
        }

        // Fire and poison ticks arrive without an attacker. Name the player who applied them, so
        // the damage is booked to that player; with nobody known it counts against the players.
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPrefix]
        private static void Character_ApplyDamage_Dot(Character __instance, HitData hit, out KeyValuePair<float, bool> __state)
        {
            // Key is health before the tick, with -1 meaning skip. Value is true when no player is
            // known, so the loss goes to Other.
            __state = new KeyValuePair<float, bool>(-1f, false);
            // Only hits with no attacker are handled here. Hits that name one are left to the
            // RPC_Damage patches.
            if (hit == null || __instance == null || __instance.IsPlayer() || !hit.m_attacker.IsNone())
                return;
            if (hit.m_hitType != HitData.HitType.Burning && hit.m_hitType != HitData.HitType.Poison)
                return;

            var owner = DotAttacker(__instance, hit.m_hitType);
            if (!owner.IsNone())
            {
                // Let the original ApplyDamage do the booking and the kill; the postfix pays out
                // to the right player peer.
                hit.m_attacker = owner;
                // Naming the attacker on the HitData lets the postfix resolve it back to the
                // Player through GetAttacker.
                __state = new KeyValuePair<float, bool>(__instance.GetHealth(), false);
                return;
            }
            __state = new KeyValuePair<float, bool>(__instance.GetHealth(), true);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPostfix]
        private static void Character_ApplyDamage_Dot_Post(Character __instance, HitData hit, KeyValuePair<float, bool> __state)
        {
            if (__state.Key < 0f || __instance.IsTamed())
                return;
            float lost = Mathf.Max(0f, __state.Key - __instance.GetHealth());
            if (lost <= 0f)
                return;
            if (!__state.Value)
            {
                // Book it to the player who applied the fire or poison.
                if (hit.GetAttacker() is Player p)
                    BookPlayer(__instance, p, lost);
                return;
            }
            var zn = __instance.GetComponent<ZNetView>();
            // Other is booked only by the owner. Player bookings above go through BookPeer, which
            // caches on any client.
            if (zn == null || !zn.IsValid() || !zn.IsOwner())
                return;
            var e = GetOrAdd(__instance);
            if (e == null) return;
            e.Other += lost;
            Store(__instance, e);
        }

        // A boss hitting a player is engaged.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void Character_Damage(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || !__instance.IsPlayer())
                return;
            var attacker = hit.GetAttacker();
            if (attacker == null || !attacker.IsBoss())
                return;
            Engage(attacker);
        }

        // A boss that starts an attack with a player in reach is engaged.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPostfix]
        private static void Humanoid_StartAttack(Humanoid __instance, bool __result)
        {
            if (__result && __instance != null && __instance.IsBoss() && PlayerInReach(__instance))
                Engage(__instance);
        }

        // Restarts the boss's evasion clock.
        public static void Engage(Character boss)
        {
            var e = boss != null ? Get(boss) : null;
            if (e != null)
                e.LastHitOnPlayer = Time.time;
        }

        // A living player within a boss's attack reach.
        public static bool PlayerInReach(Character boss)
        {
            var ai = boss?.GetBaseAI();
            if (ai == null)
                return false;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || p.InGhostMode())
                    continue;
                // Flat distance, the same yardstick the evade is judged by: a boss tracking
                // someone at the bottom of a cliff is not in reach of them.
                if (!WithinReach(boss.transform.position, p.transform.position, boss.GetRadius() + p.GetRadius())
                    || ValheimMMO.World.CreatureAI.OutOfReach(boss, ai, p))
                    continue;
                return true;
            }
            return false;
        }

        // Attack reach beyond the body radii, judged on flat distance.
        public const float EngageReach = 10f;

        public static bool WithinReach(Vector3 boss, Vector3 player, float radii)
        {
            // Height is ignored. For example, with radii 3 + 0.5 the reach is 13.5, and a player
            // 12 m away horizontally passes even when 20 m below the boss.
            var d = player - boss;
            d.y = 0f;
            return d.magnitude <= EngageReach + radii;
        }

        // Fraction of the ledger booked by this killer's group. -1 = unknown; treat as qualified.
        public static float GroupShare(Character victim, long killerPeer)
        {
            var e = Get(victim);
            if (e == null)
                return -1f;
            // Other is part of the total. With nothing booked, -1 is returned rather than dividing
            // by zero.
            float total = e.PlayerTotal + e.Other;
            if (total <= 0f)
                return -1f;
            float mine = 0f;
            foreach (var kv in e.ByPeer)
                if (kv.Key == killerPeer || SameGroup(kv.Key, killerPeer))
                    mine += kv.Value;
            return Mathf.Clamp01(mine / total);
        }

        // The share a killer's group needs of a boss's damage: none if nobody out-damaged it,
        // otherwise min, split among the groups with a real stake.
        public static float ShareNeeded(Character victim, long killerPeer, float min)
        {
            var e = Get(victim);
            return e != null
                ? ShareNeeded(e.ByPeer, e.Other, killerPeer, SameGroup, min)
                : min;
        }

        // Pure form: damage is merged by group before it is compared.
        public static float ShareNeeded(Dictionary<long, float> byPeer, float other, long killerPeer,
            Func<long, long, bool> sameGroup, float min)
        {
            // Worked example: A=40, B=35, C=25, other=0, min=0.5. Every group holds at least 5%,
            // so rivals is 3. Killer B is out-damaged by A and needs min(0.5, 1/3), about 0.33.
            // Killer A is out-damaged by nobody and needs 0.
            min = Mathf.Clamp01(min);
            // Despite its name, this total starts with the non-player damage, so every share and
            // the 5% rival threshold are measured against all damage.
            float playerTotal = Mathf.Max(0f, other);
            var parties = new List<long>();
            var shares = new List<float>();
            foreach (var kv in byPeer)
            {
                if (kv.Value <= 0f) continue;
                playerTotal += kv.Value;
                // Each group is represented by the first peer seen from it, and later peers are
                // matched only against that representative.
                int i = parties.FindIndex(r => r == kv.Key || sameGroup(r, kv.Key));
                if (i < 0) { parties.Add(kv.Key); shares.Add(kv.Value); }
                else shares[i] += kv.Value;
            }
            // Nothing booked at all: nothing to split by.
            if (playerTotal <= 0f) return min;

            int me = parties.FindIndex(r => r == killerPeer || sameGroup(r, killerPeer));
            // A killer whose group booked nothing needs the full min.
            if (me < 0) return min;

            // Non-player damage can block the no-share result, but it never counts as a rival. A
            // tie with another group still counts as sole, because the test is strictly greater.
            bool sole = shares[me] > other;
            int rivals = 0;
            for (int i = 0; i < shares.Count; i++)
            {
                if (i != me && shares[i] > shares[me]) sole = false;
                if (shares[i] >= playerTotal * CrowdTapShare) rivals++;
            }
            if (sole) return 0f;   // nobody out-damaged this group: it needs no share
            // Max(1, …) keeps the divisor at least 1 when no group reaches the rival threshold.
            return Mathf.Min(min, 1f / Mathf.Max(1, rivals));
        }

        // A group with at least this fraction of the damage counts as a rival in the split.
        public const float CrowdTapShare = 0.05f;

        // How much of the damage to this creature came from players, as a fraction.
        public static float PlayerShare(Character victim)
        {
            var e = Get(victim);
            if (e == null)
                return 1f;
            var total = e.PlayerTotal + e.Other;
            // A creature with no ledger, or an empty one, counts as all players.
            return total > 0f ? Mathf.Clamp01(e.PlayerTotal / total) : 1f;
        }

        // Every peer that damaged this.
        public static List<long> Damagers(Character victim)
        {
            var e = Get(victim);
            return e != null
                ? e.ByPeer.Where(kv => kv.Value > 0f).Select(kv => kv.Key).ToList()
                : new List<long>();
        }

        // On a dedicated server parties are matched by player name; elsewhere the local party
        // list answers first, and a listen server falls back to the names.
        public static bool SameGroup(long a, long b)
        {
            if (a == b)
                return true;
            if (ZNet.instance == null)
                return false;
            // A dedicated server has no local party list, so only the name match is used.
            if (ZNet.instance.IsServer() && ZNet.instance.IsDedicated())
                return Territory.PartyRegistry.SameParty(Social.ServerPlayers.NameOf(a), Social.ServerPlayers.NameOf(b));
            long self = ZNet.GetUID();
            // Simulated party members never match.
            bool inA = a == self || Party.PartyManager.Members.Any(m => !m.Simulated && m.PeerId == a);
            bool inB = b == self || Party.PartyManager.Members.Any(m => !m.Simulated && m.PeerId == b);
            if (inA && inB)
                return true;
            return ZNet.instance.IsServer()
                && Territory.PartyRegistry.SameParty(Social.ServerPlayers.NameOf(a), Social.ServerPlayers.NameOf(b));
        }

        // The creature's ZDO carries cheated flag 2.
        public static bool IsCheated(Character c)
        {
            var zn = c != null ? c.GetComponent<ZNetView>() : null;
            return zn != null && zn.IsValid() && zn.GetZDO().GetInt(ZDOVars.s_cheated) == 2;
        }

        public static void Tick()
        {
            if (ZNet.instance == null)
            {
                // Without a ZNet there is no world, so both caches are dropped.
                Entries.Clear();
                Dots.Clear();
                return;
            }
            float now = Time.time;
            if (now >= _nextPrune)
            {
                // Pruning runs every 30 s.
                _nextPrune = now + 30f;
                foreach (var uid in Dots.Where(kv => now - Mathf.Max(kv.Value.BurnAt, kv.Value.PoisonAt) > DotMemory).Select(kv => kv.Key).ToList())
                    Dots.Remove(uid);
                // Creature == null is tested first and uses Unity's destroyed-object check, so
                // IsDead and IsBoss are never called on a destroyed creature.
                foreach (var uid in Entries.Where(kv =>
                        kv.Value.Creature == null
                        || kv.Value.Creature.IsDead()
                        || now - Mathf.Max(kv.Value.LastPlayerHit, kv.Value.FirstHit) > (kv.Value.Creature.IsBoss() ? 600f : 180f))
                    .Select(kv => kv.Key).ToList())
                    Entries.Remove(uid);
            }
            if (now < _nextEvadeCheck)
                return;
            // Evade checks run once a second.
            _nextEvadeCheck = now + 1f;
            // Uses 45 s until Bind has run.
            float limit = BossEvadeSeconds?.Value ?? 45f;
            if (limit <= 0f)
                return;
            foreach (var e in Entries.Values)
            {
                var boss = e.Creature;
                // Only the owner may heal the boss and write its ZDO.
                if (boss == null || boss.IsDead() || !boss.IsBoss() || !boss.IsOwner())
                    continue;
                // Only while players are still hitting it.
                if (now - e.LastPlayerHit > 5f)
                    continue;
                // A boss with a player in its reach is engaged.
                if (PlayerInReach(boss))
                    e.LastHitOnPlayer = now;
                // Example: limit 45, last engagement at t=100, players still hitting. The boss
                // evades on the first check at or after t=145.
                if (now - Mathf.Max(e.LastHitOnPlayer, e.FirstHit) >= limit)
                    Evade(e);
            }
        }

        // The boss can't be reached: it recovers and tells everyone who hit it.
        public static void Evade(Entry e)
        {
            var boss = e.Creature;
            if (boss == null)
                return;
            boss.SetHealth(boss.GetMaxHealth());
            string msg = Localization.instance.Localize(boss.m_name) + " can't reach you and recovers. Fight it where it can fight back.";
            foreach (long peer in e.ByPeer.Keys.ToList())
                Tell(peer, msg);
            Plugin.Log.LogInfo("Boss evade: " + boss.m_name + " at " + boss.transform.position
                + " (players " + e.PlayerTotal.ToString("0") + ", other " + e.Other.ToString("0") + ")");
            // The tally would only produce another evade, straight away. Start it afresh.
            e.ByPeer.Clear();
            e.Other = 0f;
            e.FirstHit = e.LastHitOnPlayer = Time.time;
            e.Evades++;
            Store(boss, e);
        }

        public static void Tell(long peer, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            // The local peer is shown the message on its own HUD, without a routed RPC.
            if (peer == ZNet.GetUID())
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoteRpc, text);
        }

        // Debug view of the ledger, on the client that simulates the creature.
        public static object Describe(Character c)
        {
            var e = Get(c);
            return e == null ? null
                : new
                {
                    players = e.ByPeer.ToDictionary(kv => kv.Key.ToString(), kv => Mathf.Round(kv.Value)),
                    other = Mathf.Round(e.Other),
                    share = PlayerShare(c),
                    sinceHit = Time.time - e.LastHitOnPlayer,
                    evades = e.Evades,
                };
        }
    }
}
