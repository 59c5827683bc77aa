/*
 * Turns a creature death into rewards. It records which players hit each creature, both in a local
 * table and as a tag string on the creature's ZDO, so another machine can read them. When a player
 * kills a creature, OnCreatureDied builds a KillInfo, sends quest credit to the other recent
 * attackers, runs the server-side death hooks and gives the kill to the killer: in process if the
 * killer is local, by RPC otherwise. OnKillCredit then pays XP, coin, loot and quest progress, and
 * sends the kill on to nearby party members, who take their cut in OnPartyShare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.Quests;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Progression
{
    /// <summary>Core data of the killed character, before it despawns.</summary>
    public class KillInfo
    {
        public string Prefab;
        public string Name;
        public int Level;
        public int Rank;
        public float MaxHealth;
        public float XpMultiplier;
        public bool Boss;
        public bool Summoned;
        public Vector3 Position;
        /// <summary>From the damage ledger.</summary>
        public bool Cheated;
        public bool Dungeon;
        public float GroupShare = -1f;
        public float ShareNeeded = -1f;
        public int Affixes;
        public string Faction;

        /// <summary>
        /// Captures the values while the creature still exists. For a world-event boss MaxHealth is
        /// six times its current health. For other creatures it starts from RaidMob.HealthForXp, is
        /// divided by the mythic tier's health factor (or by 1 for a dungeon boss), and is then
        /// divided by the tuning product from TuningHealth.
        /// </summary>
        public static KillInfo From(Character c)
        {
            return new KillInfo
            {
                Prefab = Utils.GetPrefabName(c.gameObject),
                Name = c.m_name,
                Level = MobLevels.EffectiveLevel(c),
                Rank = (int)MobLevels.GetRank(c),
                MaxHealth = c.m_boss && WorldEvents.WorldEventPatches.BossIdOf(c) != null ? c.m_health * 6f
                    : (Raids.RaidMob.HealthForXp(c) / (Dungeons.DungeonMobs.BossId(c) == null
                        ? Dungeons.Mythic.HealthFactor(Dungeons.Mythic.TierOf(c)) : 1f)) / TuningHealth(c),
                XpMultiplier = MobLevels.XpMultiplier(c),
                Boss = c.IsBoss(),
                Summoned = MobLevels.IsSummoned(c),
                Position = c.transform.position,
                Cheated = DamageLedger.IsCheated(c),
                Dungeon = Dungeons.DungeonMobs.IsDungeonMob(c),
                Affixes = World.Affixes.Count(c),
                Faction = c.m_faction.ToString(),
            };
        }

        /// <summary>
        /// Multiplies the configured health factors that apply to this creature. It returns 1 for
        /// dungeon bosses and raid-tagged mobs, so nothing is divided out for them. The two config
        /// values are clamped to at least 0.1, which keeps the divisor in From above zero when they
        /// are set to zero or a negative number.
        /// </summary>
        private static float TuningHealth(Character c)
        {
            if (Dungeons.DungeonMobs.BossId(c) != null || Raids.RaidMob.IsTagged(c))
                return 1f;
            float f = Mathf.Max(0.1f, Plugin.WorldCreatureHealth?.Value ?? 1f)
                * MobLevels.EarlyHealth(c) * MobLevels.PreyHealth(c);
            return Dungeons.DungeonMobs.IsDungeonMob(c)
                ? f * Mathf.Max(0.1f, Dungeons.DungeonServer.TrashHealth?.Value ?? 1f)
                : f;
        }

        public MobRank MobRank => (MobRank)Rank;

        /// <summary>
        /// Field order is the wire format: Read must take the values in exactly this sequence. Any
        /// field added here must be added at the same place in Read. Null strings are written as
        /// empty strings so the package never holds a null.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Prefab ?? "");
            pkg.Write(Name ?? "");
            pkg.Write(Level);
            pkg.Write(Rank);
            pkg.Write(MaxHealth);
            pkg.Write(XpMultiplier);
            pkg.Write(Boss);
            pkg.Write(Summoned);
            pkg.Write(Position);
            pkg.Write(Cheated);
            pkg.Write(GroupShare);
            pkg.Write(Dungeon);
            pkg.Write(Affixes);
            pkg.Write(ShareNeeded);
        }
        public static KillInfo Read(ZPackage pkg) => new KillInfo
        {
            Prefab = pkg.ReadString(), Name = pkg.ReadString(), Level = pkg.ReadInt(),
            Rank = pkg.ReadInt(), MaxHealth = pkg.ReadSingle(), XpMultiplier = pkg.ReadSingle(),
            Boss = pkg.ReadBool(), Summoned = pkg.ReadBool(), Position = pkg.ReadVector3(),
            Cheated = pkg.ReadBool(), GroupShare = pkg.ReadSingle(), Dungeon = pkg.ReadBool(),
            Affixes = pkg.ReadInt(), ShareNeeded = pkg.ReadSingle(),
        };
    }

    /// <summary>Who gets the credit for a creature death. Our own kills go to the
    /// local player, another player's are sent to them directly. Nearby group-mates
    /// share the XP, scaled by group size.</summary>
    public static class KillCredit
    {
        /// <summary>
        /// Radius in metres for counting party members near a kill and for accepting shared kills.
        /// </summary>
        public const float PartyRange = 60f;
        /// <summary>
        /// A kill higher than this counts as a dungeon kill in CountsInRaid.
        /// </summary>
        public const float DungeonHeight = 1000f;
        private static float _nextRaidNote;
        /// <summary>
        /// Seconds a hit stays valid for quest tagging and table pruning.
        /// </summary>
        public const float TagWindow = 60f;
        private static float _nextPrune;
        private const string TagKey = "MMO_tagPeers";
        /// <summary>
        /// Maximum distance of a routed kill from the local player before it needs the server as
        /// sender or must pass RpcGuard.
        /// </summary>
        private const float KillReach = 150f;

        /// <summary>XP share by group size, down to 30%.</summary>
        private static readonly float[] GroupShare = { 1.0f, 1.0f, 0.6f, 0.45f, 0.36f, 0.30f };

        /// <summary>Every player who hit the creature in the last 60s (peer ->
        /// time). Filled by OnPlayerHit; gone when the creature dies.</summary>
        private static readonly Dictionary<ZDOID, Dictionary<long, float>> Damagers
            = new Dictionary<ZDOID, Dictionary<long, float>>();

        /// <summary>In a raid only bosses and dungeons count.</summary>
        public static bool CountsInRaid(KillInfo info)
            => !PartyManager.IsRaid || info.Boss || info.Position.y > DungeonHeight;

        /// <summary>
        /// Throttles the raid message to at most once every 120 seconds.
        /// </summary>
        private static void RaidNote(Player me)
        {
            if (Time.time < _nextRaidNote) return;
            _nextRaidNote = Time.time + 120f;
            me.Message(MessageHud.MessageType.TopLeft, "In a raid, only bosses and dungeons give XP and quest progress");
        }

        /// <summary>
        /// Records when each peer last hit the victim, keyed by the victim's ZDO id. A peer id of 0
        /// means the attacker's ZDO has no owner, so the hit is ignored.
        /// </summary>
        public static void OnPlayerHit(Character victim, Player attacker)
        {
            var vz = victim.GetComponent<ZNetView>();
            var az = attacker.GetComponent<ZNetView>();
            if (vz == null || !vz.IsValid() || az == null || !az.IsValid()) return;
            long peer = az.GetZDO().GetOwner();
            if (peer == 0) return;
            var uid = vz.GetZDO().m_uid;
            if (!Damagers.TryGetValue(uid, out var d))
                Damagers[uid] = d = new Dictionary<long, float>();
            d[peer] = Time.time;
            // Copies the table onto the ZDO after every hit, so whichever machine sees the death
            // can also see tags made elsewhere.
            SaveTags(vz.GetZDO(), d);
            if (Time.time < _nextPrune) return; // one sweep per 30s, not per hit
            _nextPrune = Time.time + 30f;
            try
            {
                // Drops creatures whose hits are all older than TagWindow. A creature with an
                // empty table also matches All and is removed.
                foreach (var stale in Damagers
                    .Where(kv => kv.Value.Values.All(t => Time.time - t > TagWindow))
                    .Select(kv => kv.Key).ToList())
                    Damagers.Remove(stale);
            }
            catch (ArgumentOutOfRangeException) { Damagers.Clear(); }
        }

        /// <summary>
        /// Stores at most 8 fresh entries as "peer,time;…", with each time turned from local
        /// Time.time into network seconds. Example: network time 1000, Time.time 50, hit at 40,
        /// stored as 990.0. Invariant culture keeps the decimal point a dot.
        /// </summary>
        private static void SaveTags(ZDO zdo, Dictionary<long, float> byPeer)
        {
            if (zdo == null || ZNet.instance == null) return;
            double now = ZNet.instance.GetTimeSeconds();
            zdo.Set(TagKey, string.Join(";", byPeer
                .Where(kv => Time.time - kv.Value <= TagWindow)
                .Take(8)
                .Select(kv => kv.Key + "," + (now - (Time.time - kv.Value))
                    .ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).ToArray()));
        }

        /// <summary>
        /// Merges ZDO tags into a copy of the local table and keeps the newer time per peer.
        /// Continuing the example on a machine where network time is 1005 and Time.time is 300, the
        /// entry 990 becomes 300 - 15 = 285, so the hit was 15 seconds ago. Malformed entries are
        /// skipped. Without tags the input comes back unchanged, and that can be null.
        /// </summary>
        private static Dictionary<long, float> WithSavedTags(ZDO zdo, Dictionary<long, float> byPeer)
        {
            string saved = zdo?.GetString(TagKey, "");
            if (string.IsNullOrEmpty(saved) || ZNet.instance == null) return byPeer;
            byPeer = byPeer != null ? new Dictionary<long, float>(byPeer) : new Dictionary<long, float>();
            double now = ZNet.instance.GetTimeSeconds();
            foreach (string part in saved.Split(';'))
            {
                var f = part.Split(',');
                if (f.Length != 2 || !long.TryParse(f[0], out long peer)
                    || !double.TryParse(f[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double wall)) continue;
                float local = Time.time - (float)(now - wall);
                if (!byPeer.TryGetValue(peer, out float cur) || local > cur) byPeer[peer] = local;
            }
            return byPeer;
        }

        /// <summary>A creature's damage table, if any player hit it recently.</summary>
        public static Dictionary<long, float> RecentAttackers(Character victim)
        {
            if (Damagers.Count == 0 || victim == null) return null;
            var vz = victim.GetComponent<ZNetView>();
            return vz != null && vz.IsValid() && Damagers.TryGetValue(vz.GetZDO().m_uid, out var d) ? d : null;
        }

        /// <summary>Sends the kill to every other player who hit the creature
        /// within the tag window, so they may claim quest credit.</summary>
        private static void ShareQuestCredit(Character victim, KillInfo info, long killerPeer)
        {
            var vz = victim.GetComponent<ZNetView>();
            if (vz == null || !vz.IsValid()) return;
            // The local table is removed here, before the merge, so a creature's tags are only
            // handed out once.
            Damagers.TryGetValue(vz.GetZDO().m_uid, out var byPeer);
            Damagers.Remove(vz.GetZDO().m_uid);
            byPeer = WithSavedTags(vz.GetZDO(), byPeer);
            if (byPeer == null || ZRoutedRpc.instance == null) return;
            foreach (var kv in byPeer)
            {
                if (kv.Key == killerPeer || Time.time - kv.Value > TagWindow) continue;
                var pkg = new ZPackage();
                info.Write(pkg);
                // The killer peer follows the KillInfo fields, and the QuestKill handler reads it
                // with ReadLong after KillInfo.Read.
                pkg.Write(killerPeer);
                if (kv.Key == ZNet.GetUID())
                    OnSharedQuestKill(KillInfo.Read(new ZPackage(pkg.GetArray())), killerPeer); // host: in-process
                else
                    ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, "ValheimMMO_QuestKill", pkg);
            }
        }

        /// <summary>Group-mate's kill: credit them if the kill is yours to claim - you are
        /// near, and the killer is not a party member (their own client claims that one).</summary>
        private static void OnSharedQuestKill(KillInfo info, long killerPeer)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead() || Vector3.Distance(me.transform.position, info.Position) > PartyRange)
                return;
            if (PartyManager.Members.Any(m => !m.Simulated && m.PeerId == killerPeer)) return;
            // In a raid, quest credit follows the same rule as XP:
            // bosses and dungeons only
            if (!CountsInRaid(info)) return;
            // A denial only blocks quest credit when it is premature. Other denials still let the
            // quest step through.
            if (ProgressionGuard.DenyRewards(info, out bool premature) != null && premature) return;
            QuestManager.OnKill(me, info.Prefab, info.Name);
        }

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("ValheimMMO_QuestKill", (sender, pkg) =>
            {
                OnSharedQuestKill(KillInfo.Read(pkg), pkg.ReadLong());
            });
            rpc.Register<ZPackage>("ValheimMMO_Kill", (sender, pkg) =>
            {
                var info = KillInfo.Read(pkg);
                var me = Player.m_localPlayer;
                // Returns if there is no local player. It also returns when the kill is beyond
                // KillReach, the sender is not the server, and RpcGuard.Refuse agrees to refuse
                // it.
                if (me == null || Vector3.Distance(me.transform.position, info.Position) > KillReach
                    && !Server.RpcGuard.FromServer(sender)
                    && Server.RpcGuard.Refuse("ValheimMMO_Kill", sender, "a kill far from us")) return;
                OnKillCredit(info);
            });
            rpc.Register<ZPackage>("ValheimMMO_PartyKill", (sender, pkg) =>
            {
                var info = KillInfo.Read(pkg);
                // Group size and highest level are appended after KillInfo by OnKillCredit, in
                // this order.
                int groupSize = pkg.ReadInt();
                int highest = pkg.ReadInt();
                OnPartyShare(info, groupSize, highest);
            });
        }

        /// <summary>
        /// Holds the last 20 credited prefabs, oldest first.
        /// </summary>
        public static readonly List<string> Credited = new List<string>();
        public static string LastOutcome = "";

        /// <summary>
        /// Runs where the death is seen. The guard claim and closed-zone checks end processing
        /// before any KillInfo is built.
        /// </summary>
        public static void OnCreatureDied(Character victim, ZDOID killerId, Player killer)
        {
            if (killer == null) return; // died by non-player hands
            if (World.GuardServer.IsClaimed(victim)) return; // ours: a guard killed it
            if (ClosedZoneCreatures.IsLocked(victim))
            {
                if (killer == Player.m_localPlayer)
                    ProgressionGuard.Note(killer, "Creatures of a closed zone give nothing until it opens");
                return;
            }
            var info = KillInfo.From(victim);
            var killerZdo = killer.GetComponent<ZNetView>();
            // Prefers the owner of the killer's ZDO, and falls back to the user id in the killer's
            // ZDOID.
            long killerPeer = killerZdo != null && killerZdo.IsValid()
                ? killerZdo.GetZDO().GetOwner() : killerId.UserID;
            info.GroupShare = DamageLedger.GroupShare(victim, killerPeer);
            info.ShareNeeded = DamageLedger.ShareNeeded(victim, killerPeer, ProgressionGuard.MinShare);
            if (info.Boss)
            {
                // A boss wants a real player fight: it only counts when the
                // players did enough of the damage.
                if (DamageLedger.PlayerShare(victim) < (DamageLedger.MinBossPlayerShare?.Value ?? 0.5f))
                {
                    // A boss fought mostly by non-players gets a group share of 0, and ShareNeeded
                    // goes back to the -1 default.
                    info.GroupShare = 0f;
                    info.ShareNeeded = -1f;
                }
            }
            // Must run before the other hooks, since it consumes the local damage table for this
            // victim.
            ShareQuestCredit(victim, info, killerPeer);
            CreatureCoins.OnDeath(victim, info.Prefab, killerPeer);
            Server.Balance.OnKill(victim, info, killerPeer);
            // faction standings
            Server.ReputationServer.OnCreatureDied(victim, info, killerPeer);
            GroupQuestServer.OnCreatureDied(victim, info, killerPeer);
            Npcs.Traders.TraderServer.OnCreatureDied(victim, killerPeer);
            if (killer == Player.m_localPlayer)
                OnKillCredit(info);
            else
            {
                var pkg = new ZPackage();
                info.Write(pkg);
                ZRoutedRpc.instance?.InvokeRoutedRPC(killerId.UserID, "ValheimMMO_Kill", pkg);
            }
        }

        /// <summary>
        /// Pays the local player for a kill. On a denial it only notes the reason and may still
        /// give quest credit. Otherwise it gives XP (when the kill counts), then coin, beast trash,
        /// loot and quest credit, then forwards the kill to nearby party peers.
        /// </summary>
        internal static void OnKillCredit(KillInfo info)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            Credited.Add(info.Prefab);
            // Keeps the list at 20 by dropping the oldest entry.
            if (Credited.Count > 20) Credited.RemoveAt(0);
            var groupPeers = PartyManager.MembersNear(info.Position, PartyRange);
            // Group share: the XP is scaled by the number of nearby members
            int groupSize = 1 + groupPeers.Count;
            int highestNearby = ProgressionGuard.HighestNearby(me, groupPeers);
            int sharedPlayerLevel = ProgressionData.Get(me).Level;
            // raids count bosses and dungeons only
            bool counts = CountsInRaid(info);
            string deny = ProgressionGuard.DenyRewards(info, out bool rewardsPremature);
            if (deny != null)
            {
                LastOutcome = $"{info.Prefab}: denied ({deny}), group share {info.GroupShare:0.00} needs {info.ShareNeeded:0.00}, cheated {info.Cheated}";
                ProgressionGuard.Note(me, deny);
                if (counts && !rewardsPremature && ProgressionGuard.PartyQuestCredit(sharedPlayerLevel, highestNearby))
                    QuestManager.OnKill(me, info.Prefab, info.Name);
                return;
            }
            LastOutcome = $"{info.Prefab}: counts {counts}, group {groupSize}, level {sharedPlayerLevel}, highest {highestNearby}, level {info.Level}, xp base {LevelSync.KillXp(me, info)}";
            float fatigue = SpawnerFatigue.Register(me, info);
            // Outside the counting rule no XP is given and the raid note is shown instead, but
            // coin and loot still follow.
            if (counts) AwardXp(me, info, groupSize, ProgressionGuard.PartyXpFactor(sharedPlayerLevel, highestNearby), fatigue);
            else RaidNote(me);
            var lootInfo = LevelSync.ForRewards(me, info);
            // Coin is scaled by the pet factor and by fatigue, then rounded to whole copper.
            long copper = (long)System.Math.Round(
                Gold.KillReward(lootInfo) * Pets.PetBonus.CopperFactor(me) * fatigue);
            Gold.Add(me, copper, true);
            EconomyTelemetry.Count("coin", copper);
            BeastTrash.OnKill(me, lootInfo, Pets.PetBonus.CopperFactor(me) * fatigue);
            // With full fatigue loot is always rolled; below it the chance equals fatigue, so 0.4
            // gives loot 40% of the time.
            if (fatigue >= 1f || UnityEngine.Random.value < fatigue)
                LootRoller.OnCreatureKilled(me, lootInfo);
            if (counts && ProgressionGuard.PartyQuestCredit(sharedPlayerLevel, highestNearby))
                QuestManager.OnKill(me, info.Prefab, info.Name);
            Specials.OnKill(me);
            Classes.MasteryTrees.OnKill(me);
            Classes.StaveLine.OnKill();
            // Party members are only told about kills that count, and each gets the same group
            // size, so all of them use the same share.
            if (groupPeers.Count == 0 || ZRoutedRpc.instance == null || !counts) return;
            foreach (var peer in groupPeers)
            {
                var pkg = new ZPackage();
                info.Write(pkg);
                pkg.Write(groupSize);
                pkg.Write(highestNearby);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_PartyKill", pkg);
            }
        }

        /// <summary>
        /// Credit for a party member's kill. The receiver must be alive, within PartyRange and pass
        /// the raid rule. The highest level is raised to at least the receiver's own level before
        /// the gap factor is worked out.
        /// </summary>
        internal static void OnPartyShare(KillInfo info, int groupSize, int highest)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead() || Vector3.Distance(me.transform.position, info.Position) > PartyRange)
                return;
            if (!CountsInRaid(info)) return;
            int myLevel = ProgressionData.Get(me).Level;
            int partyHighest = Mathf.Max(highest, myLevel);
            AwardXp(me, info, groupSize, ProgressionGuard.PartyXpFactor(myLevel, partyHighest), SpawnerFatigue.Register(me, info));
            if (ProgressionGuard.PartyQuestCredit(myLevel, partyHighest))
                QuestManager.OnKill(me, info.Prefab, info.Name);
        }

        /// <summary>
        /// Final XP is baseXp × share × gapFactor × fatigue, rounded and never below 1. Example:
        /// base 100, group of 3 (0.45), gap 1, fatigue 0.8 gives 36. A gap factor of 0 or less
        /// shows a note and gives nothing.
        /// </summary>
        private static void AwardXp(Player me, KillInfo info, int groupSize, float gapFactor = 1f, float fatigue = 1f)
        {
            long baseXp = LevelSync.KillXp(me, info);
            if (baseXp <= 0) return;
            float share = GroupShare[Mathf.Clamp(groupSize, 1, GroupShare.Length - 1)];
            if (gapFactor < 1f)
            {
                ProgressionGuard.Note(me, gapFactor <= 0f
                    ? "Your group is too far above your level: no XP from its kills"
                    : string.Format("Your group is far above your level: {0:0}% XP from its kills", gapFactor * 100f));
                if (gapFactor <= 0f) return;
            }
            XpSystem.AddXp(me, System.Math.Max(1L, (long)UnityEngine.Mathf.Round(baseXp * share * gapFactor * fatigue)), XpSource.Kill);
        }
    }

    /// <summary>
    /// Blocks is true only when the character has finished loading and the needed level is above
    /// the player's level, so no gate ever applies during loading.
    /// </summary>
    public static class LevelGateRule
    {
        /// <summary>False while the character saves are still loading: the skill
        /// tables then hold a previous character's skills, and acting on them
        /// poisons the new character's save.</summary>
        public static bool Blocks(int needLevel, int playerLevel, bool characterLoading)
            => !characterLoading && needLevel > playerLevel;
    }
}
