using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// Mythic dungeon tiers (D5): each run has a tier, chosen at the entrance stele by
    /// the party leader, and the tier makes the run harder and better paid (tougher
    /// creatures, affixes on pack leaders, Elites and bosses, more copper and item
    /// levels on the boss gear). From a set tier on, the week's realm affix
    /// (cycling through the realm-flagged affixes) is on every creature of the run.
    /// OFF via MythicEnabled: every run starts Normal.
    /// Server side: each player's pick and whether they lead (kept in memory);
    /// a new run takes the leader's pick, capped by the highest tier the leader has
    /// unlocked in that dungeon. Client side: the pick is sent and the unlocked tiers
    /// are asked for through ZRoutedRpc.
    /// </summary>
    [HarmonyPatch]
    public static class Mythic
    {
        /// <summary>
        /// Key under which a creature's run tier is stored on its ZDO; a missing key reads as 0,
        /// which is Normal.
        /// </summary>
        public const string TierKey = "ValheimMMO.D5.Mythic";
        public const string PickRpc = "ValheimMMO_MythicPick";
        public const string InfoRpc = "ValheimMMO_MythicInfo";
        public const string InfoReplyRpc = "ValheimMMO_MythicInfoReply";
        private const string KeyPick = "ValheimMMO.MythicPick";

        private static ConfigEntry<bool> _enabledCfg;

        /// <summary>
        /// Creates and stores a default MythicDef when the dungeon data has none, so callers never
        /// get null.
        /// </summary>
        public static MythicDef Def => DungeonData.Db.mythic ?? (DungeonData.Db.mythic = new MythicDef());
        /// <summary>
        /// When Mythic is off, every clamp against MaxTier forces tier 0, so all picks and unlocks
        /// read as Normal.
        /// </summary>
        public static int MaxTier => Enabled ? Mathf.Clamp(Def.maxTier, 0, 20) : 0;

        public static void Bind(ConfigFile config)
        {
            _enabledCfg = ServerConfig.Bind(config, "Dungeons", "MythicEnabled", true,
                "Mythic dungeon tiers (harder runs with better rewards, picked at the " +
                "entrance stele); off: every run is Normal and the stele shows no tiers");
        }

        /// <summary>
        /// Counts as on until Bind has run.
        /// </summary>
        public static bool Enabled => _enabledCfg == null || _enabledCfg.Value;

        // ---------------------------------------------------------------- tiers

        public static string TierName(int tier) => tier > 0 ? "Mythic " + tier : "Normal";

        /// <summary>
        /// Negative tiers count as 0. With healthPerTier 0.1, tier 3 gives 1 + 3 * 0.1 = 1.3.
        /// </summary>
        public static float HealthFactor(int tier) => 1f + Mathf.Max(0, tier) * Def.healthPerTier;
        public static float DamageFactor(int tier) => 1f + Mathf.Max(0, tier) * Def.damagePerTier;
        public static float CopperFactor(int tier) => 1f + Mathf.Max(0, tier) * Def.copperPerTier;

        /// <summary>Item levels the run's boss gear gets over the dungeon's authored level,
        /// capped at three below the highest reforge item level bonus.</summary>
        public static int ItemLevelBonus(int tier)
        {
            // Never below 0, and never above MaxItemLevelBonus - 3. With itemLevelsPerTier 2, tier
            // 5 and MaxItemLevelBonus 10: 10 is capped to 7.
            return Mathf.Clamp(Mathf.Max(0, tier) * Def.itemLevelsPerTier, 0,
                Mathf.Max(0, Reforge.MaxItemLevelBonus - 3));
        }

        public static int TierOf(Character c)
        {
            ZDO z = DungeonMobs.Zdo(c);
            return z != null ? z.GetInt(TierKey, 0) : 0;
        }

        public static int TierOf(ZDO z) => z != null ? z.GetInt(TierKey, 0) : 0;

        public static int ExtraEliteAffixes(Character c)
        {
            // The tier > 0 check keeps an extraEliteAffixFrom of 0 or below from giving Normal
            // runs an extra affix.
            return TierOf(c) >= Def.extraEliteAffixFrom && TierOf(c) > 0 ? 1 : 0;
        }

        /// <summary>The realm-wide affix of a week: cycles through the realm-flagged
        /// affixes, rolling every seven days at the dungeon reset hour (pure date math:
        /// every process computes the same one).</summary>
        public static World.AffixDef RealmAffix(DateTime utc)
        {
            // Keeps the order of World.Affixes.All, so the cycle only stays the same on every
            // process if that order is the same everywhere.
            var realm = World.Affixes.All.Where(a => a.realm).ToList();
            if (realm.Count == 0) return null;
            // The epoch is set at the reset hour, so the week rolls at that hour and not at
            // midnight.
            var epoch = new DateTime(2024, 1, 1, DungeonServer.ResetHour, 0, 0,
                DateTimeKind.Utc);
            // Floor, not truncation: times before the epoch give negative weeks, so the week keeps
            // rolling at the reset hour there too.
            int week = (int)Math.Floor((utc - epoch).TotalDays / 7.0);
            // The double modulo keeps the index in range for negative weeks. With 3 affixes, week
            // -1 gives (-1 % 3 + 3) % 3 = 2.
            return realm[((week % realm.Count) + realm.Count) % realm.Count];
        }

        public static World.AffixDef RealmAffixNow => RealmAffix(DateTime.UtcNow);

        // ---------------------------------------------- what a Mythic run spawns

        /// <summary>On a Mythic run the strongest creature of a pack without named
        /// creatures gets an affix, and from the realm affix tier on the week's realm
        /// affix is on everyone.</summary>
        public static void OnPackSpawned(DungeonServer.Run run, List<Character> pack)
        {
            int t = run.Mythic;
            // The empty check also guards First() below.
            if (t <= 0 || pack.Count == 0) return;
            // One Elite or named creature in the pack skips the leader affix. On equal max health
            // the first creature in the list wins, because OrderByDescending keeps list order.
            if (t >= Def.packLeaderFrom &&
                pack.All(c => World.MobLevels.GetRank(c) == World.MobRank.Normal))
            {
                World.Affixes.AddRandom(pack.OrderByDescending(c => c.GetMaxHealth()).First(),
                    1, false);
            }
            // Goes on every creature whatever its rank, including the leader that just got an
            // affix.
            if (t >= Def.realmAffixAt)
            {
                World.AffixDef realm = RealmAffixNow;
                if (realm != null)
                    foreach (Character c in pack) World.Affixes.Add(c, realm.id);
            }
        }

        public static void OnBossSpawned(DungeonServer.Run run, Character boss)
        {
            int t = run.Mythic;
            if (t <= 0 || boss == null) return;
            if (t >= Def.realmAffixAt)
            {
                World.AffixDef realm = RealmAffixNow;
                // Only realm affixes flagged for bosses go on the boss.
                if (realm != null && realm.boss) World.Affixes.Add(boss, realm.id);
            }
            // Runs after the realm affix, so a boss that already has any affix, the realm one
            // included, gets no random one.
            if (t >= Def.bossAffixFrom && World.Affixes.Count(boss) == 0)
                World.Affixes.AddRandom(boss, 1, true);
        }

        // ------------------------------------------------------------- the picks

        private sealed class Pick
        {
            public int Tier;
            public bool Leader;
        }

        /// <summary>
        /// Server only, keyed by player name ignoring case. It lives only in memory and fills again
        /// from the clients' 30-second resends.
        /// </summary>
        private static readonly Dictionary<string, Pick> Picks =
            new Dictionary<string, Pick>(StringComparer.OrdinalIgnoreCase);

        public static readonly Dictionary<string, int> MyUnlocked =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static string MyRealmAffix = "";

        /// <summary>
        /// Starts far in the past so the first AskInfo is never throttled.
        /// </summary>
        private static float _askedAt = -100f;
        public static bool HaveInfo;

        public static void SetPick(string name, int tier, bool leader)
        {
            // A sender with no known name is dropped. The tier is clamped to the MaxTier at the
            // moment it is received.
            if (string.IsNullOrEmpty(name)) return;
            Picks[name] = new Pick { Tier = Mathf.Clamp(tier, 0, MaxTier), Leader = leader };
        }

        public static int PickOf(string name) =>
            name != null && Picks.TryGetValue(name, out Pick p) ? p.Tier : 0;

        /// <summary>The tier a run starts with: the leader's pick, capped by what the
        /// leader has unlocked in that dungeon (else Normal; <paramref name="note"/> says
        /// why in plain words when the pick did not stick).</summary>
        public static int TierForNewRun(string starter, List<string> party, DungeonDef d,
            out string note)
        {
            note = "";
            if (!Enabled) return 0;
            // The first party member flagged as leader wins. With no flagged leader only a solo
            // party, or an empty list, falls back to the starter; a larger party runs Normal.
            string leader = party.FirstOrDefault(n => Picks.TryGetValue(n, out Pick p) && p.Leader)
                            ?? (party.Count <= 1 ? starter : null);
            if (leader == null) return 0;
            int pick = PickOf(leader);
            if (pick <= 0) return 0;
            int cap = Unlocked(leader, d);
            if (pick <= cap) return pick;
            note = cap <= 0
                ? " " + leader + " picked " + TierName(pick) + ", but hasn't cleared " + d.name +
                  " yet: the run is Normal."
                : " " + leader + " picked " + TierName(pick) + "; the highest unlocked here is " +
                  TierName(cap) + ", so the run is " + TierName(cap) + ".";
            return cap;
        }

        /// <summary>The best tier this name has cleared in the dungeon, a Normal clear without a
        /// Mythic record counting as 0; -1 when it has none.</summary>
        public static int DungeonBestOf(string name, string dungeon)
        {
            // A negative value means no Mythic clear is recorded.
            int best = DungeonServer.Lockouts.MythicBest(name, dungeon);
            if (best < 0 && DungeonServer.Lockouts.Completions(name, dungeon) > 0)
                best = 0; // old lockout file: the clear counts as Normal
            return best;
        }

        public static int Unlocked(string name, DungeonDef d)
        {
            int best = DungeonBestOf(name, d.id);
            // One tier above the best clear, capped at MaxTier: best Mythic 2 unlocks Mythic 3, a
            // Normal clear unlocks Mythic 1, no clear gives 0.
            return best >= 0 ? Mathf.Min(MaxTier, best + 1) : 0;
        }

        public static string Describe(int tier)
        {
            if (tier <= 0) return "";
            MythicDef d = Def;
            var bits = new List<string>
            {
                string.Format("creatures +{0}% health, +{1}% damage",
                    Mathf.RoundToInt(tier * d.healthPerTier * 100f),
                    Mathf.RoundToInt(tier * d.damagePerTier * 100f))
            };
            if (tier >= d.packLeaderFrom) bits.Add("pack leaders have an affix");
            if (tier >= d.extraEliteAffixFrom) bits.Add("Elites one affix more");
            if (tier >= d.bossAffixFrom) bits.Add("bosses an affix");
            if (tier >= d.realmAffixAt)
            {
                World.AffixDef realm = RealmAffixNow;
                if (realm != null) bits.Add("this week's realm affix on all: " + realm.name);
            }
            bits.Add(string.Format("boss gear +{0} item levels, {1}% more copper",
                ItemLevelBonus(tier), Mathf.RoundToInt((CopperFactor(tier) - 1f) * 100f)));
            return TierName(tier) + ": " + string.Join("; ", bits.ToArray()) + ".";
        }

        // ------------------------------------------------------------------ RPCs

        public static void RegisterRpcs(ZRoutedRpc rpc, bool server)
        {
            // Registered on every peer, so a host that also plays gets its reply too; the pick and
            // info handlers exist only on the server.
            rpc.Register<string>(InfoReplyRpc, (long sender, string text) => RPC_InfoReply(sender, text));
            if (!server) return;
            rpc.Register<int, bool>(PickRpc, (long sender, int tier, bool leader) =>
            {
                // The leader flag is whatever the client sends with its pick.
                SetPick(DungeonServer.NameOf(sender), tier, leader);
            });
            rpc.Register(InfoRpc, (long sender) =>
            {
                string name = DungeonServer.NameOf(sender);
                // The reply goes only to the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoReplyRpc, InfoFor(name));
            });
        }

        public static string InfoFor(string name)
        {
            string u = string.Join(";", DungeonData.Enabled.Select(
                d => string.Format("{0}={1}", d.id, Unlocked(name, d))).ToArray());
            // Format: "dungeonId=unlocked;...|realmAffixId|maxTier".
            return string.Format("{0}|{1}|{2}", u,
                RealmAffixNow != null ? RealmAffixNow.id : "", MaxTier);
        }

        private static void RPC_InfoReply(long sender, string text)
        {
            // Split always returns at least one element, so parts[0] exists even for null or empty
            // text.
            string[] parts = (text ?? "").Split('|');
            // Cleared first so dungeons missing from the reply drop out. Entries that are not
            // exactly "id=number" are skipped.
            MyUnlocked.Clear();
            foreach (string kv in parts[0].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = kv.Split(new[] { '=' });
                if (f.Length == 2 && int.TryParse(f[1], out int v)) MyUnlocked[f[0]] = v;
            }
            MyRealmAffix = parts.Length > 1 ? parts[1] : "";
            HaveInfo = true;
        }

        public static int MyPick
        {
            get
            {
                Player p = Player.m_localPlayer;
                // The pick lives in the player's custom data, so it stays with the character. It
                // is clamped on read, so a lower MaxTier or Mythic being off reads lower.
                return p != null && p.m_customData.TryGetValue(KeyPick, out string v) &&
                       int.TryParse(v, out int t)
                    ? Mathf.Clamp(t, 0, MaxTier) : 0;
            }
        }

        /// <summary>Asks the server for the unlocked tiers, at most every 8 seconds
        /// unless forced.</summary>
        public static void AskInfo(bool force = false)
        {
            if (ZRoutedRpc.instance == null) return;
            // SteleText calls this on every hover update; the 8 seconds keep it from flooding the
            // server.
            if (!force && Time.time - _askedAt < 8f) return;
            _askedAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(InfoRpc);
        }

        /// <summary>The pick text or an error message, for chat commands.</summary>
        public static string SetMyPick(int tier)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in the world.";
            if (!Party.PartyManager.IsLeader) return "Only the party leader picks the Mythic tier.";
            // Clamped only to MaxTier, not to what is unlocked: the server caps it per dungeon
            // when the run starts.
            tier = Mathf.Clamp(tier, 0, MaxTier);
            p.m_customData[KeyPick] = tier.ToString();
            SendPick();
            return tier > 0
                ? "Dungeons: " + TierName(tier) + " picked. Runs your party starts use it where you have unlocked it."
                : "Dungeons: Normal difficulty.";
        }

        /// <summary>Re-sends the pick every 30 seconds and when the leadership changes,
        /// so the server's name->leader map stays right without any party hooks.</summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            // A dedicated server has no local player or pick to send.
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            bool leader = Party.PartyManager.IsLeader;
            // _nextSend starts at 0, so the first tick after joining sends at once.
            if (Time.time >= _nextSend || leader != _sentLeader)
            {
                _nextSend = Time.time + 30f;
                _sentLeader = leader;
                SendPick();
            }
        }

        private static float _nextSend;
        private static bool _sentLeader;

        public static void SendPick()
        {
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(PickRpc, MyPick, Party.PartyManager.IsLeader);
        }

        // --------------------------------------------------------------- the stele

        public static int MyUnlockedFor(DungeonDef d) =>
            d != null && MyUnlocked.TryGetValue(d.id, out int v) ? v : 0;

        /// <summary>Added to the stele hover text.</summary>
        public static string SteleText(DungeonDef d)
        {
            AskInfo();
            int pick = MyPick;
            int cap = MyUnlockedFor(d);
            string info = !HaveInfo ? "Mythic: asking the realm..."
                : cap <= 0 ? "Mythic: clear it once to unlock Mythic 1"
                : string.Format("Mythic unlocked up to {0} of {1}", cap, MaxTier);
            // The bracket shows the tier the run would really get here, which is the cap when the
            // pick is higher.
            string mine = "Your pick: <color=#ff9933>" + TierName(pick) + "</color>" +
                          (pick > cap && HaveInfo
                              ? " <color=#c8c8c8>(here: " + TierName(Mathf.Min(pick, cap)) + ")</color>"
                              : "");
            string hint = Party.PartyManager.IsLeader
                ? "\n[<color=yellow><b>$KEY_Use</b></color>] Change the Mythic tier"
                : "\n<color=#c8c8c8>The party leader picks the Mythic tier</color>";
            return "\n" + info + "\n" + mine + hint;
        }

        public static void CyclePick(DungeonDef d, Player p)
        {
            if (!Party.PartyManager.IsLeader)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Only the party leader picks the Mythic tier.");
                return;
            }
            int cap = MyUnlockedFor(d);
            // Steps from 0 up to this dungeon's cap and then wraps to 0. A pick above the cap,
            // left from another dungeon, goes straight to 0; with cap 0 it stays 0.
            int pick = MyPick + 1;
            if (pick > cap) pick = 0;
            string msg = SetMyPick(pick);
            p.Message(MessageHud.MessageType.Center,
                d.name + ": " + TierName(pick) + (pick > 0 ? "\n" + Describe(pick) : ""));
            Plugin.Log.LogInfo(msg);
        }

        // -------------------------------------------------------------- console

        // /mmo_mythic 1 - leader picks; /mmo_mythic - say what you have unlocked
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        private static void RegisterCommands()
        {
            foreach (string name in new[] { "mmo_mythic", "mythic" })
                new Terminal.ConsoleCommand(name,
                    "[tier 0-5] - pick the Mythic tier for the dungeon runs your party starts (party leader); no tier: what you have unlocked",
                    args =>
                    {
                        if (args.Length >= 2 && int.TryParse(args[1], out int tier))
                        {
                            args.Context.AddString(SetMyPick(tier));
                            return;
                        }
                        // The reply arrives later, so the lines below still show the info from the
                        // last reply.
                        AskInfo(force: true);
                        // Prefers the server's realm affix and falls back to the local date math.
                        string week = World.Affixes.Get(MyRealmAffix)?.name ?? RealmAffixNow?.name ?? "none";
                        args.Context.AddString(string.Format(
                            "Your pick: {0}. This week's realm affix (Mythic {1}): {2}.",
                            TierName(MyPick), Def.realmAffixAt, week));
                        foreach (DungeonDef d in DungeonData.Enabled)
                            args.Context.AddString("  " + d.name + ": unlocked up to " +
                                                   TierName(MyUnlockedFor(d)));
                    });
        }
    }
}
