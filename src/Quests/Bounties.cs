/*
 * Builds each camp's daily bounties and keeps them in step between the server and its clients. A
 * day is a yyyymmdd integer taken from UTC, shifted back by the reset hour. Generate seeds a
 * generator from the camp and that day, so every machine derives the same quests without sending
 * them. Quest ids encode camp, day and slot, so Parse can recover any bounty, and Set caches what
 * Generate returns. ServerTick sends the server's day to each peer through DayRpc, and ClientTick
 * uses that day to prune expired bounties from the player's quest state. Load must run before
 * anything reads Data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Dungeons;
using ValheimMMO.Progression;
using ValheimMMO.World;
namespace ValheimMMO.Quests
{
    public static class Bounties
    {
        /// <summary>
        /// Every bounty id starts with this; IsBounty and Parse depend on it.
        /// </summary>
        public const string Prefix = "bounty_";
        public const string BonusSlot = "all";
        /// <summary>
        /// Regular slots are numbered 0 to PerCamp - 1, and Parse rejects any other number.
        /// </summary>
        public const int PerCamp = 3;
        public const string DayRpc = "ValheimMMO_BountyDay";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _resetHour;
        /// <summary>
        /// When above zero, overrides Today on every machine.
        /// </summary>
        public static int TestDay;
        /// <summary>
        /// The last valid day received from the server peer; 0 means none yet. ClientTick clears it
        /// when there is no network.
        /// </summary>
        private static int _serverDay;
        /// <summary>
        /// The RPC instance the day handler was registered on, so that a new instance gets
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static float _nextPrune;
        private static float _nextTell;
        private static float _retellAt;
        /// <summary>
        /// The last day ClientTick handled; 0 means none yet, so the first tick after joining posts
        /// no message.
        /// </summary>
        private static int _seenDay;
        private static int _announced;
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Bounties", "Enabled", true, "Camps offer three daily bounties each (kill, gather, quest objects, a dungeon), the same for everyone on the realm that day");
            _resetHour = ServerConfig.Bind(config, "Bounties", "ResetHourUtc", 4, "The hour of the day (UTC, 0-23) the daily bounties change");
        }
        /// <summary>
        /// Replaced as a whole by Load.
        /// </summary>
        public static BountyFile Data = new BountyFile();
        /// <summary>
        /// The order matters: Offers and PickKind walk the kinds in this order when subtracting
        /// weights.
        /// </summary>
        public static readonly string[] Kinds = new string[] { "kill", "collect", "interact", "dungeon" };
        /// <summary>
        /// Missing text parses as "{}", which gives defaults, and a failed parse logs and falls
        /// back to an empty file. Sections set to null in the JSON are restored afterwards. Both
        /// caches are cleared because they hold quests built from the old data.
        /// </summary>
        public static void Load(string path)
        {
            try
            {
                Data = JsonConvert.DeserializeObject<BountyFile>(ValheimMMO.Core.DataFiles.Text(path) ?? "{}") ?? new BountyFile();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(($"Failed to load {path}: " + ex.Message));
                Data = new BountyFile();
            }
            if (Data.rewards == null) Data.rewards = new BountyRewards();
            if (Data.weights == null) Data.weights = new Dictionary<string, float>();
            if (Data.pools == null) Data.pools = new List<BountyPool>();
            Bounties.Sets.Clear();
            Bounties.Bonuses.Clear();
            Plugin.Log.LogInfo(string.Format("Loaded {0} bounty pools", Data.pools.Count));
        }
        /// <summary>
        /// Counts as enabled when Bind has not run.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// Falls back to 4 when Bind has not run.
        /// </summary>
        public static int ResetHour => Mathf.Clamp(_resetHour?.Value ?? 4, 0, 23);
        /// <summary>
        /// With reset hour 4, 03:30 UTC still counts as the previous calendar day and 04:00 starts
        /// the next. Encoding as year*10000 + month*100 + day keeps the numbers in date order.
        /// </summary>
        public static int DayOf(DateTime utc)
        {
            var d = utc.AddHours(-ResetHour).Date;
            return d.Year * 10000 + d.Month * 100 + d.Day;
        }
        /// <summary>
        /// Also guards DateOf, whose DateTime constructor would throw on a month of 13 or on day 31
        /// of a 30-day month.
        /// </summary>
        public static bool ValidDay(int day)
        {
            if (day < 20000101 || day > 99991231) return false;
            int year = day / 10000, month = (day / 100) % 100, d = day % 100;
            return month >= 1 && month <= 12 && d >= 1 && d <= DateTime.DaysInMonth(year, month);
        }
        public static DateTime DateOf(int day) => new DateTime(day / 10000, (day / 100) % 100, day % 100, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Returns 0 for an invalid day. DateTime handles month and year rollover, so adding one to
        /// a month's last day gives the 1st of the next month.
        /// </summary>
        public static int AddDays(int day, int n)
        {
            if (!ValidDay(day)) return 0;
            var d = DateOf(day).AddDays(n);
            return d.Year * 10000 + d.Month * 100 + d.Day;
        }
        /// <summary>
        /// Precedence is TestDay first, then the server's day on a connected client, and otherwise
        /// the local clock.
        /// </summary>
        public static int Today
        {
            get
            {
                if (TestDay > 0) return TestDay;
                if (_serverDay > 0 && ZNet.instance != null && !ZNet.instance.IsServer()) return _serverDay;
                return DayOf(DateTime.UtcNow);
            }
        }
        public static int Yesterday => AddDays(Today, -1);
        public static int ServerDay => _serverDay;
        /// <summary>
        /// The next reset is midnight after Today's date plus ResetHour. At 22:00 with reset hour
        /// 4, that is 04:00 the next day, six hours away. The result is clamped at zero when a
        /// client still holds an old server day.
        /// </summary>
        public static TimeSpan UntilReset
        {
            get
            {
                DateTime z;
                var boundary = DateOf(Today);
                boundary = boundary.AddDays(1);
                z = boundary.AddHours(ResetHour);
                var left = z - DateTime.UtcNow;
                return left < TimeSpan.Zero ? TimeSpan.Zero : left;
            }
        }
        /// <summary>
        /// Under an hour, only minutes are shown and never fewer than 1, so 30 seconds reads "1
        /// min". Otherwise 2 h 5 min reads "Resets in 2 h 5 min".
        /// </summary>
        public static string ResetText()
        {
            TimeSpan z2;
            TimeSpan z;
            z = UntilReset;
            z2 = z;
            var h = (int)z2.TotalHours;
            var m = z.Minutes;
            return h <= 0 ? $"Resets in {Math.Max(1, m)} min" : (string.Format("Resets in {0} h {1} min", h, m));
        }
        /// <summary>
        /// The day is written with the invariant culture so the digits are plain ASCII, as Parse
        /// expects.
        /// </summary>
        public static string Id(string camp, int day, string slot) => Prefix + camp + "_" + day.ToString(CultureInfo.InvariantCulture) + "_" + slot;
        public static bool IsBounty(string id) => id != null && id.StartsWith(Prefix, StringComparison.Ordinal);
        /// <summary>
        /// Splits at the last two underscores, so a camp name may itself contain underscores:
        /// "bounty_a_b_&lt;day&gt;_2" gives camp "a_b" and slot "2". NumberStyles.None rejects
        /// signs and spaces. A regular slot must read back exactly as written, so "01" fails. The
        /// out values may be partly filled when the method returns false.
        /// </summary>
        public static bool Parse(string id, out string camp, out int day, out string slot)
        {
            camp = slot = null;
            day = 0;
            if (!IsBounty(id)) return false;
            var slotSep = id.LastIndexOf('_');
            // LastIndexOf with a start index searches backward from just before the slot
            // separator. If that separator sits at the prefix edge, there is no room left for a
            // day.
            var daySep = slotSep > Prefix.Length ? id.LastIndexOf('_', slotSep - 1) : -1;
            // Requires a non-empty camp between the prefix and the day.
            if (daySep < Prefix.Length + 1) return false;
            camp = id.Substring(Prefix.Length, daySep - Prefix.Length);
            slot = id.Substring(slotSep + 1);
            if (!int.TryParse(id.Substring(daySep + 1, slotSep - daySep - 1), NumberStyles.None, CultureInfo.InvariantCulture, out day) || !ValidDay(day)) return false;
            if (slot == BonusSlot) return true;
            return int.TryParse(slot, NumberStyles.None, CultureInfo.InvariantCulture, out int s) && s >= 0 && s < PerCamp
                && slot == s.ToString(CultureInfo.InvariantCulture);
        }
        public static bool IsBonus(string id)
        {
            string camp;
            int day;
            return Parse(id, out camp, out day, out var slot) && slot == BonusSlot;
        }
        public static int DayOfId(string id)
        {
            string camp;
            int day;
            string slot;
            return !Parse(id, out camp, out day, out slot) ? 0 : day;
        }
        public static string CampOfId(string id)
        {
            string camp;
            int day;
            string slot;
            return !Parse(id, out camp, out day, out slot) ? null : camp;
        }
        /// <summary>
        /// When several pools share a camp, only the first is used.
        /// </summary>
        public static BountyPool Pool(string camp) => Data.pools.FirstOrDefault(p => p.camp == camp);
        public static bool IsOpen(string camp) => Zones.ForCamp(camp) != null && OpenZones.IsCampOpen(camp);
        /// <summary>
        /// Prefers the camp's dailies NPC from RepeatableNpcs and falls back to LegacyNpcOf when
        /// that is missing.
        /// </summary>
        public static string NpcOf(BountyPool pool)
        {
            string z;
            if (pool == null)
            {
                z = null;
            }
            else
            {
                z = RepeatableNpcs.DailiesNpc(pool.camp)?.id;
                if (z == null) return LegacyNpcOf(pool);
            }
            return z;
        }
        /// <summary>
        /// An explicit pool.npc wins. Otherwise the first NPC with an empty role or the "quest"
        /// role whose camp matches is used, and an empty camp counts as "starter".
        /// </summary>
        public static string LegacyNpcOf(BountyPool pool)
        {
            if (pool == null) return null;
            if (!string.IsNullOrEmpty(pool.npc)) return pool.npc;
            return QuestManager.Db.npcs.FirstOrDefault(x => (string.IsNullOrEmpty(x.role) || x.role == "quest") && (string.IsNullOrEmpty(x.camp) ? "starter" : x.camp) == pool.camp)?.id;
        }
        /// <summary>
        /// Keyed "camp/day". Callers receive the cached list itself.
        /// </summary>
        private static readonly Dictionary<string, List<QuestDef>> Sets = new Dictionary<string, List<QuestDef>>();
        private static readonly Dictionary<string, QuestDef> Bonuses = new Dictionary<string, QuestDef>();
        /// <summary>
        /// Maps a peer uid to the last day sent to it.
        /// </summary>
        private static readonly Dictionary<long, int> Told = new Dictionary<long, int>();
        public static List<QuestDef> Set(string camp, int day)
        {
            var key = camp + "/" + day;
            if (Sets.TryGetValue(key, out var cached)) return cached;
            // Once the cache holds more than 64 sets, both caches are dropped. Bonuses goes too,
            // because each bonus is derived from a set.
            if (Sets.Count > 64)
            {
                Sets.Clear();
                Bonuses.Clear();
            }
            var pool = Pool(camp);
            // Missing pools and invalid days cache an empty list, so they are not rebuilt on each
            // call.
            cached = pool != null && ValidDay(day) ? Generate(pool, day) : new List<QuestDef>();
            Sets[key] = cached;
            return cached;
        }
        public static List<QuestDef> ForCamp(string camp)
        {
            return !Enabled || !IsOpen(camp) ? new List<QuestDef>() : Set(camp, Today);
        }
        /// <summary>
        /// Evaluated lazily. NpcOf is checked for each pool on each enumeration.
        /// </summary>
        public static IEnumerable<QuestDef> ForNpc(string npcId)
        {
            foreach (var pool in Data.pools)
            {
                if (NpcOf(pool) != npcId) continue;
                foreach (var q in ForCamp(pool.camp)) yield return q;
            }
        }
        /// <summary>
        /// Yesterday's ids still resolve, so a bounty taken before the reset can be looked up after
        /// it. Older days, closed camps and a disabled system all give null.
        /// </summary>
        public static QuestDef Get(string id)
        {
            if (!Enabled || !Parse(id, out var camp, out int day, out var slot)) return null;
            var today = Today;
            if (day != today && day != AddDays(today, -1)) return null;
            if (!IsOpen(camp)) return null;
            var set = Set(camp, day);
            if (slot == BonusSlot) return Bonus(camp, day);
            // This cannot throw, because Parse already accepted only a canonical index from 0 to
            // PerCamp - 1. The set may hold fewer entries if generation stopped early.
            int idx = int.Parse(slot, CultureInfo.InvariantCulture);
            return idx < set.Count ? set[idx] : null;
        }
        /// <summary>
        /// Ids that are not a bonus, or fail to parse, are always credited. A bonus counts only
        /// when its set is non-empty and every quest in it is in done.
        /// </summary>
        public static bool Credits(string id, ICollection<string> done)
        {
            if (!Parse(id, out var camp, out var day, out var slot) || slot != BonusSlot) return true;
            var set = Set(camp, day);
            return set.Count > 0 && set.All(b => done.Contains(b.id));
        }
        /// <summary>
        /// Returns the bonus quest at most once per camp and day: the first time a hand-in leaves
        /// every regular bounty of that set done. The bonus id goes into Done and is saved before
        /// returning, so a second call returns null.
        /// </summary>
        public static QuestDef CompleteSet(Player player, QuestDef handedIn)
        {
            if (player == null || handedIn == null || !Parse(handedIn.id, out var camp, out var day, out var slot) || slot == BonusSlot) return null;
            var state = QuestState.Get(player);
            var bonusId = Id(camp, day, BonusSlot);
            if (state.Done.Contains(bonusId)) return null;
            var set = Set(camp, day);
            if (set.Count == 0 || set.Any(b => !state.Done.Contains(b.id))) return null;
            var bonus = Get(bonusId);
            if (bonus == null) return null;
            state.Done.Add(bonusId);
            state.Save(player);
            return bonus;
        }
        /// <summary>
        /// Any change to the number or order of rng calls changes every camp's bounties for every
        /// day. Kinds avoid repeats until none are fresh. A kind:target pair is reused only when
        /// all pairs of that kind are taken.
        /// </summary>
        private static List<QuestDef> Generate(BountyPool pool, int day)
        {
            var list = new List<QuestDef>();
            var zone = Zones.ForCamp(pool.camp);
            string npc = NpcOf(pool);
            if (zone == null || npc == null) return list;
            // Hash is used because its result is stable across runs.
            var rng = new Rng(Hash(pool.camp + "/" + day.ToString(CultureInfo.InvariantCulture)));
            var usedKinds = new HashSet<string>();
            var usedTargets = new HashSet<string>();
            for (int slot = 0; slot < PerCamp; slot++)
            {
                string kind = PickKind(pool, rng, usedKinds);
                // A pool with no offerable kind yields fewer than PerCamp quests.
                if (kind == null) break;
                List<BountyEntry> entries = Usable(pool, kind);
                var fresh = entries.Where(e => !usedTargets.Contains(kind + ":" + e.target)).ToList();
                if (fresh.Count == 0) fresh = entries;
                // Range is inclusive, so the index runs from 0 to Count - 1.
                var entry = fresh[rng.Range(0, fresh.Count - 1)];
                usedKinds.Add(kind);
                usedTargets.Add(kind + ":" + entry.target);
                // Normalises swapped or low bounds: min 5, max 2 gives 2..5, and min 0, max 0
                // gives 1..1.
                int lo = Math.Max(1, Math.Min(entry.min, entry.max));
                int hi = Math.Max(lo, Math.Max(entry.min, entry.max));
                list.Add(Build(pool, zone, npc, day, slot, kind, entry, rng.Range(lo, hi)));
            }
            return list;
        }
        /// <summary>
        /// Drops null entries, entries without a target, and dungeon entries whose dungeon is
        /// unknown or disabled. Build relies on this when it reads the dungeon definition.
        /// </summary>
        public static List<BountyEntry> Usable(BountyPool pool, string kind)
        {
            List<BountyEntry> src;
            switch (kind)
            {
                case "kill": src = pool.kill; break;
                case "collect": src = pool.collect; break;
                case "interact": src = pool.interact; break;
                case "dungeon": src = pool.dungeon; break;
                default: return new List<BountyEntry>();
            }
            return src == null
                ? new List<BountyEntry>()
                : src.Where(e => e != null && !string.IsNullOrEmpty(e.target)
                    && (kind != "dungeon" || DungeonData.Get(e.target)?.enabled == true)).ToList();
        }
        /// <summary>The kinds a pool can post: a weight above zero and at least one usable entry.</summary>
        public static List<string> Offers(BountyPool pool) => Kinds.Where(k => Weight(k) > 0 && Usable(pool, k).Count > 0).ToList();
        /// <summary>
        /// A weighted pick among offered kinds, preferring kinds not yet used today. With kill 2,
        /// collect 1 and interact 1, the total is 4, and a draw of 5000 gives roll 2.0. Kill leaves
        /// 0, which is not below zero, then collect leaves -1, so collect is chosen.
        /// </summary>
        private static string PickKind(BountyPool pool, Rng rng, HashSet<string> used)
        {
            var usable = Offers(pool);
            if (usable.Count == 0) return null;
            var fresh = usable.Where(k => !used.Contains(k)).ToList();
            if (fresh.Count > 0) usable = fresh;
            float total = usable.Sum(Weight);
            float roll = rng.Range(0, 9999) / 10000f * total;
            foreach (string k in usable)
            {
                roll -= Weight(k);
                if (roll < 0) return k;
            }
            // Reached only when float rounding leaves the roll at or above zero.
            return usable[usable.Count - 1];
        }
        private static float Weight(string kind)
        {
            // A kind missing from the weights counts as 1.
            return Data.weights != null && Data.weights.TryGetValue(kind, out var w) ? w : 1f;
        }
        private static QuestDef Build(BountyPool pool, Zones.Zone zone, string npc, int day, int slot, string kind, BountyEntry e, int count)
        {
            // Without an entry level, the zone midpoint is used, and the floor sits four levels
            // below it within the zone. Zone 10–20 gives level 15 and floor 11.
            int level = e.level > 0 ? e.level : (zone.Min + zone.Max) / 2;
            int floor = Mathf.Clamp(level - 4, zone.Min, Math.Max(zone.Min, level));
            // Dungeons take their level and entry floor from the dungeon definition instead.
            if (kind == "dungeon")
            {
                var def = DungeonData.Get(e.target);
                if (e.level <= 0) level = def.level;
                floor = Math.Max(def.minLevel, 1);
            }
            level = Mathf.Clamp(level, 1, 60);
            floor = Mathf.Clamp(floor, 1, level);
            var obj = new ObjectiveDef
            {
                type = kind,
                target = e.target,
                count = count,
                label = e.label ?? e.target,
            };
            if (kind == "interact")
            {
                obj.prefab = e.prefab;
                obj.action = e.action;
                obj.hold = e.hold;
                obj.biome = e.biome;
                obj.bandits = e.bandits;
                obj.near = pool.camp;
                obj.minDist = e.minDist;
                obj.maxDist = e.maxDist;
                obj.radius = e.radius;
                // Ensures at least as many spots as the required count.
                obj.spots = Math.Max(e.spots, count);
            }
            // A reward of zero or less is treated as a scale of 1.
            float scale = e.reward > 0 ? e.reward : 1f;
            return new QuestDef
            {
                id = Id(pool.camp, day, slot.ToString(CultureInfo.InvariantCulture)),
                npc = npc,
                title = string.IsNullOrEmpty(e.title) ? obj.label : e.title,
                text = (string.IsNullOrEmpty(e.text) ? DefaultText(kind) : e.text)
                    .Replace("{n}", count.ToString(CultureInfo.InvariantCulture)),
                completeText = "The camp pays its debts. Come back tomorrow: there is always more work.",
                minLevel = floor,
                level = level,
                rewardXp = Xp(level, Data.rewards.xpLevels * scale),
                rewardGold = Gold(level, Data.rewards.goldQuests * scale),
                reputation = Data.rewards.reputation,
                repFaction = pool.camp,
                requires = Requires(pool),
                legacyRequires = LegacyRequires(pool),
                objectives = new List<ObjectiveDef> { obj },
            };
        }
        /// <summary>
        /// Holds a single required id, or is empty when the pool has none.
        /// </summary>
        public static List<string> Requires(BountyPool pool)
        {
            return string.IsNullOrEmpty(pool?.requires)
                ? new List<string>()
                : new List<string> { pool.requires };
        }
        /// <summary>
        /// Null when the pool has no requirement, and an empty list when it has one.
        /// </summary>
        public static List<string> LegacyRequires(BountyPool pool)
        {
            return string.IsNullOrEmpty(pool?.requires) ? null : new List<string>();
        }
        private static string DefaultText(string kind)
        {
            switch (kind)
            {
                case "kill": return "Today's bounty: {n} of them, and the camp pays for every one.";
                case "collect": return "The stores run low. Gather {n} today and the camp pays.";
                case "interact": return "Today's work lies out in the wilds: {n} of them. Look for the gold circle on your map.";
                case "dungeon": return "Clear it to its last boss today, and the camp pays on top of whatever you find inside.";
                default: return "Today's bounty.";
            }
        }
        /// <summary>
        /// Null results are not cached, so a set or zone that later appears is picked up. The bonus
        /// uses the zone midpoint level, the lowest floor in the set and the first slot's NPC.
        /// </summary>
        private static QuestDef Bonus(string camp, int day)
        {
            string id = Id(camp, day, BonusSlot);
            if (Bonuses.TryGetValue(id, out var cached)) return cached;
            var set = Set(camp, day);
            var zone = Zones.ForCamp(camp);
            if (set.Count == 0 || zone == null) return null;
            int level = (zone.Min + zone.Max) / 2;
            cached = new QuestDef
            {
                id = id,
                npc = set[0].npc,
                title = "All of today's bounties",
                text = "Do all three of the camp's bounties today for a bonus.",
                minLevel = set.Min(b => b.minLevel),
                level = level,
                rewardXp = Xp(level, Data.rewards.bonusXpLevels),
                rewardGold = Gold(level, Data.rewards.bonusGoldQuests),
                reputation = Data.rewards.bonusReputation,
                repFaction = camp,
                objectives = new List<ObjectiveDef>(),
            };
            Bonuses[id] = cached;
            return cached;
        }
        /// <summary>
        /// XP is a fraction of the XP to the next level, with the level clamped to 3–59 and at
        /// least 1 awarded. If XpToNextRaw returned 1000, xpLevels 0.3 would give 300.
        /// </summary>
        private static int Xp(int level, float levels)
            => Math.Max(1, (int)Math.Round(XpSystem.XpToNextRaw(Mathf.Clamp(level, 3, 59)) * Math.Max(0f, levels)));
        /// <summary>
        /// Negative multipliers count as 0, so gold may come out as 0.
        /// </summary>
        private static int Gold(int level, float quests)
            => (int)Math.Round(Economy.QuestReward(level) * Math.Max(0f, quests));
        /// <summary>
        /// Runs every frame, but only prunes once every 2 seconds of game time.
        /// </summary>
        public static void ClientTick()
        {
            if (ZNet.instance == null)
            {
                _serverDay = 0;
                _seenDay = 0;
            }
            // Registers once for each RPC instance, so a reconnect gets the handler on the new
            // instance.
            if (ZRoutedRpc.instance != null && !ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<int>(DayRpc, RPC_Day);
            }
            var player = Player.m_localPlayer;
            if (player == null || QuestState.Loading || Time.time < _nextPrune) return;
            _nextPrune = Time.time + 2f;
            // A connected client waits for the server's day, unless TestDay is set, so it does not
            // prune against its own clock.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && _serverDay == 0 && TestDay == 0) return;
            int day = Today;
            if (_seenDay != 0 && _seenDay != day && Enabled)
                player.Message(MessageHud.MessageType.TopLeft, "New daily bounties are posted at the camps.", 0, null);
            _seenDay = day;
            Prune(player, day);
        }
        /// <summary>
        /// Active bounties from any other day are dropped, along with their used-object records.
        /// Done ids are kept for today and yesterday, which Get and CompleteSet still accept. State
        /// is saved only when something changed, and the return value counts the removed ids.
        /// </summary>
        public static int Prune(Player p, int today)
        {
            var state = QuestState.Get(p);
            int yesterday = AddDays(today, -1);
            var expired = state.Active.Keys.Where(id => IsBounty(id) && DayOfId(id) != today).ToList();
            var stale = state.Done.Where(id => IsBounty(id) && DayOfId(id) != today && DayOfId(id) != yesterday).ToList();
            if (expired.Count == 0 && stale.Count == 0) return 0;
            foreach (var id in expired)
            {
                state.Active.Remove(id);
                state.ForgetUsed(id);
            }
            foreach (var id in stale) state.Done.Remove(id);
            state.Save(p);
            if (expired.Count > 0)
                p.Message(MessageHud.MessageType.Center, expired.Count == 1 ? "A daily bounty expired" : string.Format("{0} daily bounties expired", expired.Count), 0, null);
            return expired.Count + stale.Count;
        }
        /// <summary>
        /// Accepted only from the server peer's uid and only for a valid day.
        /// </summary>
        private static void RPC_Day(long sender, int day)
        {
            var server = ZNet.instance?.GetServerPeer();
            if (server == null || sender != server.m_uid || !ValidDay(day)) return;
            _serverDay = day;
        }
        /// <summary>
        /// Leaving the network clears the per-peer record and the announced day. The day is resent
        /// to a peer whenever its recorded day differs from today. The record is also cleared every
        /// 60 seconds, so each ready peer hears the day again.
        /// </summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    Told.Clear();
                    _announced = 0;
                }
                return;
            }
            if (Time.realtimeSinceStartup < _nextTell) return;
            _nextTell = Time.realtimeSinceStartup + 2f;
            int today = Today;
            if (today != _announced)
            {
                if (_announced != 0) Plugin.Log.LogInfo(string.Format("Bounties: a new day ({0})", today));
                _announced = today;
            }
            if (Time.realtimeSinceStartup >= _retellAt)
            {
                _retellAt = Time.realtimeSinceStartup + 60f;
                Told.Clear();
            }
            var peers = ZNet.instance.GetPeers();
            foreach (var peer in peers)
            {
                if (!peer.IsReady()) continue;
                if (!Told.TryGetValue(peer.m_uid, out var told) || told != today)
                {
                    Told[peer.m_uid] = today;
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, DayRpc, new object[] { today });
                }
            }
            // Forgets uids that are no longer among the peers.
            foreach (var uid in Told.Keys.Where(uid => peers.All(p => p.m_uid != uid)).ToList())
                Told.Remove(uid);
        }
        /// <summary>
        /// Makes the next ServerTick resend the day to every ready peer at once.
        /// </summary>
        public static void Retell()
        {
            Told.Clear();
            _nextTell = 0f;
        }
        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 chars, giving the same seed on every machine and
        /// run.
        /// </summary>
        internal static uint Hash(string s)
        {
            uint h = 2166136261u;
            foreach (char c in s)
            {
                h ^= c;
                h *= 16777619u;
            }
            return h;
        }
        /// <summary>
        /// Xorshift32. A zero state would stay zero forever, so a zero seed is replaced with a
        /// fixed non-zero value, and the first two outputs are discarded.
        /// </summary>
        internal sealed class Rng
        {
            private uint _s;
            public Rng(uint seed)
            {
                _s = seed == 0 ? 0x9E3779B9u : seed;
                Next();
                Next();
            }
            private uint Next()
            {
                _s ^= _s << 13;
                _s ^= _s >> 17;
                _s ^= _s << 5;
                return _s;
            }
            /// <summary>
            /// Both ends are inclusive. When max is not above min, this returns min without
            /// advancing the state.
            /// </summary>
            public int Range(int min, int max) => max > min ? min + (int)(Next() % (uint)(max - min + 1)) : min;
        }
    }

    /// <summary>
    /// The root of the loaded bounty data: kind weights, reward multipliers and one pool per camp.
    /// </summary>
    public class BountyFile
    {
        public Dictionary<string, float> weights = new Dictionary<string, float>();
        public BountyRewards rewards = new BountyRewards();
        public List<BountyPool> pools = new List<BountyPool>();
    }

    /// <summary>
    /// Gold values are multiples of Economy.QuestReward at the quest level, and XP values are
    /// fractions of the XP to the next level. The bonus values apply to the all-bounties quest.
    /// </summary>
    public class BountyRewards
    {
        public float goldQuests = 1.5f;
        public float xpLevels = 0.3f;
        public int reputation = 100;
        public float bonusGoldQuests = 2f;
        public float bonusXpLevels = 0.3f;
        public int bonusReputation = 150;
    }

    /// <summary>
    /// The candidate entries a camp draws from, per kind. Requires, when set, becomes the single
    /// prerequisite of every quest built from the pool.
    /// </summary>
    public class BountyPool
    {
        public string camp;
        public string npc;
        public string requires;
        public List<BountyEntry> kill = new List<BountyEntry>();
        public List<BountyEntry> collect = new List<BountyEntry>();
        public List<BountyEntry> interact = new List<BountyEntry>();
        public List<BountyEntry> dungeon = new List<BountyEntry>();
    }

    /// <summary>
    /// Min and max bound the random count. A level of 0 means the zone or dungeon decides it, and
    /// reward scales the pool rewards. Prefab through spots are copied only onto interact
    /// objectives.
    /// </summary>
    public class BountyEntry
    {
        public string target;
        public string label;
        public string title;
        public string text;
        public int level;
        public int min = 1;
        public int max = 1;
        public float reward = 1f;
        public string prefab;
        public string action;
        public float hold = 3f;
        public string biome;
        public string bandits;
        public float minDist = 80f;
        public float maxDist = 600f;
        public float radius = 30f;
        public int spots;
    }
}
