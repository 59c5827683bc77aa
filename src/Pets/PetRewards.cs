using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Quests;
using ValheimMMO.Server;

namespace ValheimMMO.Pets
{
    /// <summary>
    /// The pet sources — all server-side, all account-based. Each roll is deliberately small.
    ///   1. Dungeon final kills        -> a random crypt pet from THAT dungeon
    ///   2. 5/10/... clears of one dungeon -> a random unowned crypt pet of that dungeon
    ///   3. each boss's quest          -> that boss's own pet (only while its quest is active)
    /// GM characters never get one.
    /// </summary>
    public static class PetRewards
    {
        public const float CryptDropChance = 0.02f;   // dungeon final kill
        public const float BossPetChance = 0.02f;     // zone boss kill while its quest is active
        public const float EndgameChance = 0.0075f;   // Ashen Fader / Utgard Frost King open spawn
        public const float DvergrChance = 0.01f;      // a fresh Dvergr outpost/town generation
        public const float MiniMeChance = 0.001f;     // raid final boss / zone boss

        /// <summary>
        /// When null, each roll uses its own chance constant.
        /// </summary>
        public static float? TestChance;

        // ---- milestone steps: one per clear count, per dungeon ----
        public class Step { public string Id; public string Name; public string Dungeon; public int Clears; }

        public const int ClearStep = 5;
        /// <summary>
        /// This list is built once, when the class is first used. Crypt pets added to the catalog
        /// after that get no steps.
        /// </summary>
        public static readonly List<Step> Steps = Build();

        /// <summary>
        /// One step per crypt pet, per dungeon. A dungeon with 3 crypt pets gets steps at 5, 10 and
        /// 15 clears, with ids "&lt;dungeon&gt;_5", "&lt;dungeon&gt;_10" and "&lt;dungeon&gt;_15".
        /// These ids are looked up as achievement keys in CryptSteps.
        /// </summary>
        private static List<Step> Build()
        {
            var list = new List<Step>();
            foreach (var group in PetCatalog.CryptPets(null).GroupBy(d => d.Dungeon))
            {
                string name = group.First().DungeonName;
                int slots = group.Count();
                for (int i = 1; i <= slots; i++)
                    list.Add(new Step { Id = group.Key + "_" + (i * ClearStep), Name = name, Dungeon = group.Key, Clears = i * ClearStep });
            }
            return list;
        }

        public static string ClearKey(string dungeonName) => "dungeon:" + dungeonName;

        // ------------------------------------------------------------------ procedural content --
        /// <summary>
        /// A Dvergr location just materialised (outpost, or the procedural town) with a remembered
        /// tier. <paramref name="from"/> names the specific location and reads into the grant
        /// ("… joins your account's pet collection, from Iron Foundry!"); 1% of those tiers'
        /// specials, only ones the server owns the prefab for.
        /// </summary>
        public static void OnZoneContent(string character, int tier, string from)
        {
            if (string.IsNullOrEmpty(character) || CharacterServer.IsGmName(character)) return;
            if (!Roll(DvergrChance)) return;
            // Only specials of exactly this tier that are in AvailableSpecials can be picked.
            var def = PickMissing(character, PetCatalog.DvergrPets.Where(d => d.Tier == tier && PetCatalog.AvailableSpecials.Contains(d)));
            if (def != null) PetServer.GrantEarned(character, def, $"A rare find: the {PetCatalog.Name(def)} joins your account's pet collection, from {from}!");
        }

        /// <summary>
        /// The tiny Mini-Me chance, rolled when a raid's final boss or a zone boss dies.
        /// </summary>
        public static void RollMiniMe(string character, string from)
        {
            if (string.IsNullOrEmpty(character) || CharacterServer.IsGmName(character)) return;
            var mini = PetCatalog.Get("mini_me");
            // Once Mini-Me is owned, no further roll is made.
            if (PetServer.Owns(character, mini.Id)) return;
            if (Roll(MiniMeChance)) PetServer.GrantEarned(character, mini, $"Super rare! A miniature of yourself joins your account's pet collection: the Mini-Me, dropped by {from}.");
        }

        /// <summary>
        /// TestChance, when set, replaces every chance constant, so a value of 1 makes each roll
        /// succeed. A roll of 0.02 succeeds when Random.value is below 0.02, about 2 in 100.
        /// </summary>
        private static bool Roll(float chance) => UnityEngine.Random.value < (TestChance ?? chance);

        /// <summary>
        /// A random pick from the unowned members of <paramref name="from"/>; null once all of them
        /// have been collected.
        /// </summary>
        private static PetDef PickMissing(string character, IEnumerable<PetDef> from)
        {
            var pool = from.Where(d => !PetServer.Owns(character, d.Id)).ToList();
            // The upper bound of the integer Random.Range is exclusive, so the index is always
            // within the pool.
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        /// <summary>"A " or "An " before a display name.</summary>
        private static string Article(string name) =>
            name.Length > 0 && "AEIOU".IndexOf(char.ToUpperInvariant(name[0])) >= 0 ? "An " : "A ";

        /// <summary>A dungeon's final boss just died; every player in the group rolls that dungeon's pool.</summary>
        public static List<string> OnDungeonFinal(string dungeonId, string bossName, IEnumerable<string> players)
        {
            var granted = new List<string>();
            var pool = PetCatalog.CryptPets(dungeonId);
            // An empty pool returns an empty list without rolling anyone.
            if (pool.Count == 0) return granted;
            foreach (var name in players)
            {
                // Each player rolls separately. The roll comes before the pick, so a player who
                // already owns the whole pool can win the roll and still get nothing.
                if (CharacterServer.IsGmName(name) || !Roll(CryptDropChance)) continue;
                var def = PickMissing(name, pool);
                // Only grants that GrantEarned reports as made are listed, as "name:petId".
                if (def != null && PetServer.GrantEarned(name, def, $"{Article(PetCatalog.Name(def))}{PetCatalog.Name(def)} joins your account's pet collection: a rare drop from {bossName}!"))
                    granted.Add(name + ":" + def.Id);
            }
            return granted;
        }

        // --------------------------------------------------------------------- the account driver --

        /// <summary>
        /// Clear-count steps: each crosses when the dungeon's clear achievement for it is earned.
        /// Pay-once-per-step; a character that already owns as many of the dungeon's pets as steps
        /// earned simply collects the step.
        /// </summary>
        public static void CryptSteps(string character, SaveSummary now)
        {
            if (now == null || string.IsNullOrEmpty(character) || CharacterServer.IsGmName(character)) return;
            foreach (var st in Steps)
            {
                if (!now.AchEarned.ContainsKey(st.Id) || PetServer.StepPaid(character, st.Id, true)) continue;
                var pool = PetCatalog.CryptPets(st.Dungeon);
                int owned = pool.Count(d => PetServer.Owns(character, d.Id));
                // Step number from its clear count: 15 clears / 5 = step 3.
                int earnedSteps = st.Clears / ClearStep;
                // If the character already owns 3 of this dungeon's pets at step 3, nothing is
                // granted.
                if (owned >= earnedSteps) continue; // already holds a pet per earned step; nothing to give
                var def = PickMissing(character, pool);
                if (def != null)
                    PetServer.GrantEarned(character, def, $"{Article(PetCatalog.Name(def))}{PetCatalog.Name(def)} joins your account's pet collection: your reward for {st.Clears} clears of {st.Name}!");
            }
        }

        private static readonly string[] EndgameBosses = { "defeated_fader", "defeated_frozenking_p3" };
        private static readonly string[] EndgameRaids = { "ember_vault", "utgard" };

        /// <summary>Final boss dead in a raid this character was actually running.</summary>
        public static void OnRaidFinal(string raidId, IEnumerable<string> players)
        {
            foreach (var name in players)
            {
                // Only the listed raids give the endgame roll, but every raid gives a Mini-Me
                // roll. Both helpers skip GM characters.
                if (EndgameRaids.Contains(raidId)) RollEndgame(name, "the last boss of the raid");
                RollMiniMe(name, "the last boss of the raid");
            }
        }

        /// <summary>
        /// A zone boss just died near this character (the driver's proximity list). <paramref
        /// name="bossToken"/> is the boss's actual key token, so a pet whose boss has several keys
        /// is still matched.
        /// </summary>
        public static void OnZoneBoss(string character, string bossKey, string bossToken)
        {
            if (string.IsNullOrEmpty(character) || string.IsNullOrEmpty(bossKey) || CharacterServer.IsGmName(character)) return;

            // A boss drop only while that boss's quest is actually active.
            var boss = PetCatalog.BossPets.FirstOrDefault(d => string.Equals(d.BossKey, bossKey, StringComparison.OrdinalIgnoreCase));
            // Ownership and the quest check come before the roll, so no roll is made without an
            // active quest.
            if (boss != null && !PetServer.Owns(character, boss.Id) && HasBossQuest(character, boss, bossToken) && Roll(BossPetChance))
                PetServer.GrantEarned(character, boss, $"The {PetCatalog.Name(boss)} joins your account's pet collection: a rare drop from {boss.BossName}'s quest!");

            // Endgame chance — Ashen Fader and Utgard's Frost King (in their specific open spawns).
            if (EndgameBosses.Contains(bossKey, StringComparer.OrdinalIgnoreCase))
                RollEndgame(character, boss != null ? boss.BossName : "the last boss");

            // Mini-Me is rolled on every zone boss kill, whether or not a quest is active.
            RollMiniMe(character, boss != null ? boss.BossName : "the boss");
        }

        /// <summary>Endgame pets: rolled from the endgame open-zone bosses and the endgame raids.</summary>
        private static void RollEndgame(string name, string from)
        {
            if (CharacterServer.IsGmName(name) || !Roll(EndgameChance)) return;
            var g = PickMissing(name, PetCatalog.AvailableSpecials.Where(d => d.Source == PetSource.Endgame));
            if (g != null) PetServer.GrantEarned(name, g, $"A very rare find: the {PetCatalog.Name(g)} joins your account's pet collection, dropped by {from}!");
        }

        /// <summary>True when the character's active quests (read from their own save) include a boss quest for this boss.</summary>
        public static bool HasBossQuest(string character, PetDef boss, string bossToken)
        {
            var summary = CharacterServer.SummaryOf(character);
            if (summary == null || !summary.Custom.TryGetValue("ValheimMMO.QuestsActive", out string s) || string.IsNullOrEmpty(s)) return false;
            foreach (var part in s.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Entries are "id" or "id=…". An entry starting with '=' keeps the whole entry as
                // the id.
                string id = eq > 0 ? part.Substring(0, eq) : part;
                // Only bounty and weekly quests can enable a boss pet drop.
                if (!(Bounties.IsBounty(id) || Weeklies.IsWeekly(id))) continue;
                var def = QuestManager.Get(id);
                if (def?.objectives == null) continue;
                foreach (var obj in def.objectives)
                {
                    if (obj.type == "boss" && string.Equals(obj.target, boss.BossKey, StringComparison.OrdinalIgnoreCase)) return true;
                    // Data quests name the boss as a kill target, possibly with several keys.
                    // Which variant is being hunted is unknowable server-side, so a
                    // kill quest on ANY of this boss's tokens lets the drop roll.
                    if (obj.type == "kill" && TargetsBoss(obj.target, boss, bossToken)) return true;
                }
            }
            return false;
        }

        private static bool TargetsBoss(string target, PetDef boss, string token)
        {
            if (string.IsNullOrEmpty(target)) return false;
            // A kill target may list several keys separated by '|'. A key matches the pet's
            // prefab, or the boss's actual token when one is given.
            foreach (var t in target.Split('|'))
                if (string.Equals(t, boss.Prefab, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(token) && string.Equals(t, token, StringComparison.OrdinalIgnoreCase)))
                    return true;
            return false;
        }

        public static object Test(string kind, string character, string arg, bool force, bool skipQuest)
        {
            // TestChance is static, so while it is set it applies to every roll on the server, not
            // only this test's. The finally block restores the previous value even when a case
            // throws.
            float? old = TestChance;
            // Without force, TestChance is null, so the normal chances apply rather than the saved
            // value.
            TestChance = force ? 1f : null;
            try
            {
                object before = PetServer.AdminInfo(character);
                object where;
                switch (kind)
                {
                    case "crypt":
                        where = OnDungeonFinal(arg ?? "hollow_barrow", "the test boss", new[] { character });
                        break;
                    case "boss":
                    {
                        // This match is case-sensitive, unlike the lookup in OnZoneBoss.
                        var boss = PetCatalog.BossPets.FirstOrDefault(d => d.BossKey == arg || d.Id == arg) ?? throw new ArgumentException("boss key or pet id");
                        // No token is passed here, so only "boss" objectives and prefab matches
                        // count.
                        bool hasQuest = HasBossQuest(character, boss, null);
                        // skipQuest: force the quest check true for testing.
                        bool questForThisRoll = skipQuest || hasQuest;
                        if (questForThisRoll && !PetServer.Owns(character, boss.Id) && Roll(BossPetChance))
                            PetServer.GrantEarned(character, boss, $"The {PetCatalog.Name(boss)} joins your account's pet collection: a rare drop from {boss.BossName}'s quest!");
                        where = new { hasQuest, skipQuest };
                        break;
                    }
                    case "endgame":
                        OnRaidFinal(arg ?? "utgard", new[] { character });
                        where = new { raid = arg ?? "utgard" };
                        break;
                    case "dvergr":
                        // A missing or unparsable tier falls back to 5, but the result echoes the
                        // raw argument.
                        OnZoneContent(character, int.TryParse(arg, out int t) ? t : 5, "a test");
                        where = new { tier = arg ?? "5" };
                        break;
                    case "minime":
                        RollMiniMe(character, "a test");
                        where = new { };
                        break;
                    case "step":
                        where = new { ids = Steps.Select(x => x.Id).ToArray(), note = "steps are paid from the account update when a clear achievement is earned" };
                        break;
                    default:
                        throw new ArgumentException("kind: crypt | boss | endgame | dvergr | minime | step");
                }
                return new { kind, character, force, where, before, after = PetServer.AdminInfo(character) };
            }
            finally { TestChance = old; }
        }
    }
}
