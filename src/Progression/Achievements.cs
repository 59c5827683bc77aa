using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Guilds;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.Social;
using ValheimMMO.Pets;
using ValheimMMO.Pvp;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    // Accomplishments: deeds the player has done, not unlocks for their stats. A
    // definition (data/achievements.json) says how to earn an achievement; a counter is the
    // running total of the deeds; earning one checks whether a counter has passed a
    // threshold. Everything is counted, so something already done earns at once — no need
    // to do it again. Recorded per character.
    public static class Achievements
    {
        public class Def
        {
            public string id, category, name, description;
            public string key;                 // counter the achievement watches
            public int count = 1;              // earned once the counter reaches this
            public int points;
            public bool hidden;                // a surprise: never shown before it is earned
            public bool account;               // earned once for the whole account, not per character
            public List<string> requires;      // achievement ids that must already be earned
            public string chain;               // stage group, listed in order of count
            public string reveal;              // discovery token: the name is a mystery until earned or seen
            public string visible;             // hiding tier when set: "always", "zone:<n>", "seen", "earned"
        }

        public const string KeyData = "ValheimMMO.Achievements";

        public const string VeiledName = "???";
        public const string VeiledDescription = "Keep exploring.";

        // Turns counting and earning off server-wide.
        private static ConfigEntry<bool> _enabledCfg;
        public static void Bind(ConfigFile config)
        {
            _enabledCfg = ServerConfig.Bind<bool>(config, "Achievements", "Enabled", true,
                "Achievements: deeds are counted and earn points; off: nothing is counted or earned (what was earned stays)");
        }

        // Reads true by default until Bind registers ours.
        public static bool Enabled => _enabledCfg == null || _enabledCfg.Value;

        // The hiding tier of an achievement: its own "visible" setting when given; "earned"
        // for a hidden one; "always" for a Beta one or one with no reveal token; otherwise
        // derived from the reveal token ("event:", "zone:"/"biome:", "boss:", "camp:",
        // "puzzle:", "dungeon:", "raid:") as the tier of the zone that content belongs to.
        // Content that cannot be placed stays hidden until earned.
        public static string VisibilityOf(Def a)
        {
            if (a == null) return "earned";
            // An explicit visible setting wins over hidden and the reveal token. It is trimmed and
            // lower-cased so the comparisons in Visible match it.
            if (!string.IsNullOrEmpty(a.visible)) return a.visible.Trim().ToLowerInvariant();
            if (a.hidden) return "earned";                              // hidden unless earned — its name never shows
            if (a.category == "Beta" || string.IsNullOrEmpty(a.reveal)) return "always";
            int colon = a.reveal.IndexOf(':');
            // No colon, or one at the start, leaves no kind to place, so the achievement always
            // shows.
            if (colon <= 0) return "always";
            string kind = a.reveal.Substring(0, colon).ToLowerInvariant();
            string what = a.reveal.Substring(colon + 1);
            int tier = -1;
            switch (kind)
            {
                case "event":
                    return "seen";
                case "biome":
                case "zone":
                    tier = TierOfZoneName(what);
                    break;
                case "boss":
                    // A name without "$" becomes an enemy token; for example, "boss:Eikthyr" looks
                    // for "$enemy_eikthyr".
                    string boss = what.StartsWith("$", StringComparison.Ordinal) ? what : "$enemy_" + what.ToLowerInvariant();
                    var bossZone = Zones.All.FirstOrDefault(z => z.Boss == boss);
                    tier = bossZone != null ? bossZone.Tier : -1;
                    break;
                case "camp":
                    // The starter camp is tier 0 without a zone lookup.
                    tier = what == "starter" ? 0 : TierOfZoneName(what);
                    break;
                case "puzzle":
                    // Only the part before the first underscore names the zone; for example,
                    // "forest_2" looks up "forest".
                    tier = TierOfZoneName(what.Split('_')[0]);
                    break;
                case "dungeon":
                    var dungeon = DungeonData.Enabled.FirstOrDefault(x => x.id == what);
                    tier = dungeon?.Zone != null ? dungeon.Zone.Tier : -1;
                    break;
                case "raid":
                    var raid = RaidDefs.Get(what);
                    tier = raid != null ? raid.tier : -1;
                    break;
            }
            // An unknown kind, or content that is not found, leaves tier at -1, so it stays hidden
            // until earned.
            if (tier < 0) return "earned";
            return "zone:" + tier;
        }

        // A zone's tier by its name or biome, ignoring spaces and case; failing that, the
        // first biome whose name contains it. -1 if none matches.
        private static int TierOfZoneName(string what)
        {
            if (string.IsNullOrEmpty(what)) return -1;
            string wanted = what.Replace(" ", "").ToLowerInvariant();
            // Exact matches are tried across all zones first, so a partial biome match never wins
            // over one.
            foreach (var z in Zones.All)
                if (z.Name.Replace(" ", "").ToLowerInvariant() == wanted || z.Biome.ToString().ToLowerInvariant() == wanted)
                    return z.Tier;
            // As a fallback, the first zone in Zones.All whose biome name contains the spaceless
            // token is used.
            foreach (var z in Zones.All)
                if (z.Biome.ToString().ToLowerInvariant().Contains(wanted))
                    return z.Tier;
            return -1;
        }

        // Whether the achievement is listed for this player right now.
        public static bool Visible(Player p, Def a)
        {
            if (a == null) return false;
            // An earned achievement always shows, even a hidden one.
            if (IsEarned(p, a.id)) return true;                          // never un-earned
            string tier = VisibilityOf(a);
            if (tier == "always") return true;
            // This comes after the "always" check, so a hidden achievement whose definition sets
            // visible to "always" is still listed.
            if (a.hidden) return false;                                  // a surprise stays a surprise until earned
            if (Seen.ShowAll) return true;
            if (tier == "seen") return Seen.Reveal(p, a.reveal);         // a veiled achievement shows once seen
            // "zone:" is five characters, so Substring(5) takes the tier number. A tier that does
            // not parse falls through to false, the same as "earned".
            if (tier.StartsWith("zone:", StringComparison.Ordinal) && int.TryParse(tier.Substring(5), out int zt)) // zone tier (derived, or the definition's own)
            {
                string k = ProgressionGates.KeyForTier(zt);              // the tier's gate key
                // A tier with no gate key is always shown. Otherwise it shows once the local
                // player holds that tier's key.
                return k == null || ProgressionKeys.HasLocal(k);         // tier unlocked (always shown without a gate)
            }
            return false;                                                // "earned" (never shown before earned)
        }

        // Whether the name and description are still replaced by a mystery: an achievement
        // with a reveal token that is neither earned nor seen yet.
        public static bool Veiled(Player p, Def a) => a != null && !string.IsNullOrEmpty(a.reveal)
            && !Seen.ShowAll && !IsEarned(p, a.id) && !Seen.Reveal(p, a.reveal);

        /// <summary>
        /// Independent of Visible: a listed achievement can still show the mystery name until its
        /// token is seen.
        /// </summary>
        public static string ShownName(Player p, Def a) => Veiled(p, a) ? VeiledName : a.name;
        public static string ShownDescription(Player p, Def a) => Veiled(p, a) ? VeiledDescription : a.description;

        // Bumps on every change to the record, so the Achievements tab can redraw once rather
        // than checking every frame.
        public static int Version { get; private set; }

        public static List<Def> All = new List<Def>();

        public static void Load()
        {
            // data/achievements.json
            try
            {
                // A missing file reads as "{}", and a null result becomes an empty list, so All is
                // never null after Load.
                All = JsonConvert.DeserializeObject<DefFile>(DataFiles.Text(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "achievements.json")) ?? "{}")?.achievements ?? new List<Def>();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Achievements: could not read achievements.json: " + ex.Message);
                All = new List<Def>();
            }
            Plugin.Log.LogInfo($"Loaded {All.Count} achievements ({All.Sum(a => a.points)} points)");
        }

        private class DefFile { public List<Def> achievements = new List<Def>(); }

        // Recorded per character. Read from the player's custom data once and then kept in
        // memory, which Count()/Reach()/Tick() change in place; saving is throttled to once
        // every couple of seconds (Tick below).
        private static Player _for;
        private static State _state;
        private static float _nextScan;
        private static float _nextSave;
        private static float _nextDiscoveryCount;
        private static bool _dirty;

        public static State Of(Player p)
        {
            // This State is not cached, so anything written to it is lost.
            if (p == null) return new State();           // a nobody, for a display with no character
            if (_for == p && _state != null) return _state;
            // Switching players drops the cached record before reading the new one.
            _for = p; _state = null;
            if (p.m_customData.TryGetValue(KeyData, out string raw))
            {
                try { _state = JsonConvert.DeserializeObject<State>(raw); }
                catch (Exception) { }
            }
            // Missing or unreadable saved data starts the character with an empty record.
            _state = _state ?? new State();
            return _state;
        }

        public class State
        {
            // achievement id -> Epoch second it was earned
            public Dictionary<string, long> Earned = new Dictionary<string, long>();
            // achievement id -> who earned it
            public Dictionary<string, string> By = new Dictionary<string, string>();
            // deed counters: kills, deaths, level, copper, ...
            public Dictionary<string, long> Counters = new Dictionary<string, long>();
        }

        public static long Counter(Player p, string key) => Of(p).Counters.TryGetValue(key, out long v) ? v : 0L;
        public static bool IsEarned(Player p, string id) => Of(p).Earned.ContainsKey(id);
        /// <summary>
        /// Points counts both character and account achievements; the two lines below split them.
        /// </summary>
        public static int Points(Player p) => All.Where(a => IsEarned(p, a.id)).Sum(a => a.points);
        public static int CharacterPoints(Player p) => All.Where(a => !a.account && IsEarned(p, a.id)).Sum(a => a.points);
        public static int AccountPoints(Player p) => All.Where(a => a.account && IsEarned(p, a.id)).Sum(a => a.points);

        public static Def Get(string id) => All.FirstOrDefault(a => a.id == id);

        public static string EarnedBy(Player p, string id) => Of(p).By.TryGetValue(id, out string name) && !string.IsNullOrEmpty(name) ? name : null;

        // Takes the account's record from the server: earned achievements, who earned them,
        // and counters.
        public static void ApplyAccount(Player p, Dictionary<string, long> at, Dictionary<string, string> by, Dictionary<string, long> counters, bool toast)
        {
            if (p == null || p != Player.m_localPlayer) return;
            State st = Of(p);
            foreach (var e in at)
            {
                var a = Get(e.Key);
                if (a == null) continue;
                bool fresh = !st.Earned.ContainsKey(e.Key);
                // the earlier of the two times stands
                if (fresh || st.Earned[e.Key] > e.Value) { st.Earned[e.Key] = e.Value; _dirty = true; Version++; }
                if (by.TryGetValue(e.Key, out string who)
                    && (!st.By.TryGetValue(e.Key, out string had) || had != who)) { st.By[e.Key] = who; _dirty = true; Version++; }
                // Only an achievement new to this record is announced, so a repeated sync does not
                // toast it again.
                if (fresh && toast) Announce(p, a);
            }
            // Through Reach rather than straight assignment, so a counter only grows and a
            // deed counted elsewhere still completes its achievement here.
            bool wasQuiet = _quiet;
            // The caller's quiet flag is put back afterwards, so a call made while already quiet
            // stays quiet.
            _quiet = true;                                         // this is catching up to deeds from another place, not earning them now
            try { foreach (var c in counters) Reach(p, c.Key, c.Value); }
            finally { _quiet = wasQuiet; }
        }

        // A deed done: adds to its counter.
        public static void Count(Player p, string key, long amount = 1)
        {
            // Zero and negative amounts are ignored, so Count never lowers a counter.
            if (!Enabled || p == null || p != Player.m_localPlayer || amount <= 0 || string.IsNullOrEmpty(key)) return;
            State st = Of(p);
            st.Counters[key] = (st.Counters.TryGetValue(key, out long v) ? v : 0L) + amount;
            Changed(p, key);
        }

        // A count read from game state, so it cannot be advanced twice; the larger of the two.
        public static void Reach(Player p, string key, long value)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(key)) return;
            State st = Of(p);
            // Counters only rise. A lower or equal value is ignored, with no save and no version
            // bump.
            if (st.Counters.TryGetValue(key, out long v) && v >= value) return;
            st.Counters[key] = value;
            Changed(p, key);
        }

        // Earning is checked wherever a count moves, so that an achievement is acknowledged
        // the moment it is reached no matter what caused the deed.
        private static bool _quiet;                 // earned now without announcing each one
        private static int _quietCount, _quietPoints;
        private static Player _scanned;             // the player last scanned, so a session's first scan is known
        private static void Changed(Player p, string key)
        {
            State st = Of(p); _dirty = true; Version++;
            // Against an account service the server decides what is earned.
            if (CharacterClient.Legacy && CharacterClient.Active) return;
            long tv = st.Counters[key];
            foreach (var a in All)
            {
                // Only achievements watching this key are checked, and one already earned is never
                // stamped again.
                if (a.key != key || tv < a.count || st.Earned.ContainsKey(a.id)) continue;
                st.Earned[a.id] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (_quiet) { _quietCount++; _quietPoints += a.points; } else Announce(p, a);
            }
        }

        // Earns whatever the counters already reach, eg deeds counted before the achievement
        // existed.
        private static void CatchUp(Player p)
        {
            // Against an account service the server decided these already — earning here too
            // would announce them a second time, and once more after every reconnect.
            if (CharacterClient.Legacy && CharacterClient.Active) return;
            State st = Of(p);
            foreach (var a in All)
            {
                // Achievements keyed "meta" are skipped here.
                if (a.key == "meta") continue;
                if (!st.Earned.ContainsKey(a.id) && st.Counters.TryGetValue(a.key, out long t) && t >= a.count)
                { st.Earned[a.id] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); _dirty = true; Version++; if (_quiet) { _quietCount++; _quietPoints += a.points; } else Announce(p, a); }
            }
        }

        // The stages of an achievement's chain in order of count, or the achievement alone.
        public static List<Def> Stages(Def a) => string.IsNullOrEmpty(a.chain)
            ? new List<Def>{ a }
            : All.Where(x => x.chain == a.chain && x.category == a.category).OrderBy(x => x.count).ToList();

        private static void Announce(Player p, Def a)
        {
            if (p == Player.m_localPlayer) Highlights.ReportAchievement(a.id);
            AchievementToast.Offer(a, p);
            // Points(p) already includes this achievement, since it is stamped earned before
            // Announce is called.
            PartyChat.Show(null, $"<b>{a.name}</b>: {a.description} (+{a.points} points, {Points(p)} in all)", "#e8c872", "Achievement");
            Plugin.Log.LogInfo($"Achievement earned: {a.id} ({a.name})");
        }

        // Achievements are counted as the player does things; periodically check the
        // meta counters (level, gold, quests, camps, party, guild) that are read from
        // state rather than counted. Cheap, and only runs for one player.
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Clearing the cache here makes the next character's record load from its own custom
            // data.
            if (p == null) { _for = null; _state = null; return; }

            // Saves at most every two seconds. A change at t=10 is written at once, and the next
            // save comes no earlier than t=12.
            if (_dirty && Time.time >= _nextSave)
            {
                _dirty = false; _nextSave = Time.time + 2f;
                p.m_customData[KeyData] = JsonConvert.SerializeObject(Of(p));
            }

            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 5f;
                // The first scan of a session is when everything already done is caught up
                // to; a toast per deed would bury the screen, so it is summed up once.
                bool firstScan = _scanned != p;
                _scanned = p;
                // Only the first scan for a player is quiet. The tallies are reset every scan and
                // are shown only after that first one.
                _quiet = firstScan; _quietCount = _quietPoints = 0;
                // finally clears quiet even if Scan throws, so later earnings are still announced.
                try { Scan(p); } finally { _quiet = false; }
                if (firstScan && _quietCount > 0)
                {
                    Toast.Show($"{_quietCount} achievements earned for what you've already done (+{_quietPoints} points)", Theme.GoldBright, 6f);
                    PartyChat.Show(null, $"{_quietCount} achievements earned for what you've already done (+{_quietPoints}). See them in the Achievements tab (K).", "#e8c872", "Achievement");
                }
            }
        }

        private static void Scan(Player p)
        {
            // Earns from counters already in the record before the fresh readings below update
            // them.
            CatchUp(p);
            Reach(p, "level", ProgressionData.Get(p).Level);
            Reach(p, "copper", Currency.Gold.Get(p));
            var done = QuestState.Get(p).Done;
            Reach(p, "quests", done.Count);
            foreach (var q in done) Reach(p, "quest:" + q, 1);          // a state on its own
            Reach(p, "camps", Camps.Discovered(p).Count);
            // Distinct item prefabs across the loot tiers that the player has discovered.
            if (Time.time >= _nextDiscoveryCount)
            {
                // The discovery count walks every tier's prefabs, so it is refreshed at most every
                // 30 seconds rather than on every scan.
                _nextDiscoveryCount = Time.time + 30f;
                Reach(p, "discovered", Enumerable.Range(0, LootRoller.TierCount)
                    .SelectMany(t => LootRoller.TierPrefabs(t))
                    .Distinct()
                    .Count(x => Discovery.IsDiscovered(p, x)));
            }

            int top = -1;
            foreach (var it in p.GetInventory().GetAllItems())
                if (LootRoller.HasRarity(it)) top = Math.Max(top, (int)LootRoller.GetRarity(it));
            // Every rarity from 1 up to the best one held is reached; for example, a top of 3
            // reaches rarity 1, 2 and 3. With no rarity item, top stays -1 and nothing is reached.
            for (int r = 1; r <= top; r++) Reach(p, "rarity:" + (Rarity)r, 1);    // keeping one counts

            if (PartyManager.InParty) Reach(p, "party", 1);
            if (GuildClient.InGuild) Reach(p, "guild", 1);
            Reach(p, "hk", PvpClient.Kills);                                   // PvP kills

            if (PetClient.Ready)
            {
                // Pets marked as a reward are left out of the count.
                Reach(p, "pets", PetClient.Owned.Count(id => PetCatalog.Get(id)?.Reward != true));
                // Every pet on offer owned, per tier and in all, plus the boss, Odin's
                // household, wandering trader and dvergr groups.
                var vendor = PetCatalog.Available;
                foreach (var zone in vendor.GroupBy(d => d.Tier))
                    if (zone.All(d => PetClient.Owns(d.Id))) Reach(p, "petzone:" + zone.Key, 1);
                // The Count check keeps an empty offer from counting as all owned, since All is
                // true on an empty sequence.
                if (vendor.Count > 0 && vendor.All(d => PetClient.Owns(d.Id))) Reach(p, "petsall", 1);
                if (PetCatalog.BossPets.All(d => PetClient.Owns(d.Id))) Reach(p, "petboss", 1);
                if (PetCatalog.OdinsHousehold.All(PetClient.Owns)) Reach(p, "petodin", 1);
                if (PetCatalog.WanderingTraders.All(PetClient.Owns)) Reach(p, "pettraders", 1);
                if (PetCatalog.DvergrPets.All(d => PetClient.Owns(d.Id))) Reach(p, "petdvergr", 1);
            }

            // Standing with each faction, the best of them, and how many are at Exalted.
            if (ReputationClient.State != null)
            {
                // best starts at 0, so all-negative standings report 0.
                int best = 0, exalted = 0;
                foreach (var f in Reputation.Factions)
                {
                    int s = (int)ReputationClient.StandingWith(f.Id);
                    Reach(p, "rep:" + f.Id, s);
                    best = Math.Max(best, s);
                    // A standing of 7 or more, read as an int, counts toward exalted.
                    if (s >= 7) exalted++;
                }
                Reach(p, "rep:best", best);
                Reach(p, "rep:exalted", exalted);
            }

            BetaAchievements.Scan(p);
        }

        // Boss prefabs whose kill counters ("kill:<prefab>") go into a save summary.
        public static readonly string[] WorldBossPrefabs = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

        // Fills a save summary from a character's saved record: its character points, earned
        // achievements, counters, kills, deaths, dungeon clears and boss kills.
        public static void Summarize(string json, SaveSummary s)
        {
            try
            {
                // A null record leaves the summary untouched. Any exception leaves whatever was
                // filled so far.
                State st = JsonConvert.DeserializeObject<State>(json); if (st == null) return;
                // Only per-character achievements count here; account ones are left out of the
                // summary's points.
                s.AchievementPoints = All.Where(a => !a.account && st.Earned.ContainsKey(a.id)).Sum(a => a.points);
                s.AchEarned = new Dictionary<string, long>(st.Earned);
                s.AchCounters = new Dictionary<string, long>(st.Counters);
                // Counters are long, so values past int.MaxValue are clamped; for example,
                // 3,000,000,000 becomes 2,147,483,647.
                s.Kills = (int)Math.Min(int.MaxValue, st.Counters.TryGetValue("kills", out long k) ? k : 0L);
                s.Deaths = (int)Math.Min(int.MaxValue, st.Counters.TryGetValue("deaths", out long d) ? d : 0L);
                s.DungeonClears = (int)Math.Min(int.MaxValue, st.Counters.TryGetValue("dungeons", out long dg) ? dg : 0L);
                long bossTotal = 0;
                foreach (string p in WorldBossPrefabs)
                    if (st.Counters.TryGetValue("kill:" + p, out long n) && n > 0)
                    {
                        s.BossCounters[p] = n;
                        bossTotal += n;
                    }
                s.BossKills = (int)Math.Min(int.MaxValue, bossTotal);
            }
            catch (Exception) { }
        }

        // Clears the character's record.
        public static void Reset(Player p)
        {
            if (p == null) return;
            // Points the cache at this player with an empty record, so Of returns it without
            // reading custom data.
            _state = new State(); _for = p;
            p.m_customData.Remove(KeyData); Version++;
        }

        public static readonly string[] Categories = {
            "Adventure", "Combat", "Exploration", "Quests", "Reputation", "Dungeons",
            "PvP", "Crafting", "Gear", "Pets", "Collecting", "Social", "Events", "Beta"
        };
    }
}
