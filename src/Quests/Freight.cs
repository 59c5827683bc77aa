using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Travel contracts between camps. Every camp quartermaster on a road between two camps carries an
    /// "escort the carter" job to the next camp on that road: the carter walks with the cart, bandits waylay
    /// the party along the road, and the run is handed in at the destination quartermaster.
    /// <see cref="FlightNetwork.Linked"/> gates every offer and every hand-in, so a forged id hands over nothing.
    /// Daily for everyone: <c>[Freight] DailyRuns=3</c> caps the runs one character can COUNT per day
    /// (turn in more in one day and you are paid for three). Ids: freight_{from}_to_{to}_{dayserial},
    /// rebuilt from the road and the day, never stored; one run per road per day, today's and yesterday's
    /// runs are valid, older ones are dropped.
    /// </summary>
    public static class Freight
    {
        public const string Prefix = "freight_";
        private const string Mid = "_to_";
        private const float WaypointEvery = 150f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _dailyCap;
        private static ConfigEntry<int> _reputation;
        private static ConfigEntry<float> _goldBase;
        private static ConfigEntry<float> _goldPerKm;
        private static ConfigEntry<float> _xpLevels;

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Freight", "Enabled", false, "Camp quartermasters offer cart freight runs to the next camp on the road: escort the carter and her cart, get paid at the other end. Off: no offers, runs refused");
            _dailyCap = ServerConfig.Bind(config, "Freight", "DailyRuns", 3, "Freight runs one character can finish per day (the server counts them; more are not paid)", new AcceptableValueRange<int>(1, 20));
            _goldBase = ServerConfig.Bind(config, "Freight", "GoldBase", 1f, "Pay of a run: this many times what a quest of its level pays, plus GoldPerKm for every km of road", new AcceptableValueRange<float>(0f, 20f));
            _goldPerKm = ServerConfig.Bind(config, "Freight", "GoldPerKm", 0.6f, "Pay of a run: extra multiples of a quest's pay per km of road", new AcceptableValueRange<float>(0f, 20f));
            _xpLevels = ServerConfig.Bind(config, "Freight", "XpLevels", 0.25f, "XP of a run, as a share of a level at the run's level", new AcceptableValueRange<float>(0f, 5f));
            _reputation = ServerConfig.Bind(config, "Freight", "Reputation", 100, "Reputation with the destination camp for a finished run", new AcceptableValueRange<int>(0, 2000));
        }

        /// <summary>
        /// Freight stays off until Bind has run.
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value;
        /// <summary>
        /// This mirrors the config range, and falls back to 3 before Bind.
        /// </summary>
        public static int DailyCap => Mathf.Clamp(_dailyCap?.Value ?? 3, 1, 20);

        // === ids and their server directory ===========================================================
        public static string Id(string from, string to, int day)
            => Prefix + from + Mid + to + "_" + day.ToString(CultureInfo.InvariantCulture);

        public static bool IsFreight(string id) => id != null && id.StartsWith(Prefix, StringComparison.Ordinal);

        public static bool Parse(string id, out string from, out string to, out int day)
        {
            from = to = null;
            day = 0;
            if (!IsFreight(id)) return false;
            // The day is everything after the last underscore. "freight_forest_to_swamp_12" gives
            // day 12 and the road "forest_to_swamp".
            int dash = id.LastIndexOf('_');
            // A dash at or before the prefix end means the road part is empty.
            if (dash <= Prefix.Length) return false;
            // NumberStyles.None accepts bare digits only, with no sign, spaces or separators,
            // matching what Id writes with the invariant culture.
            if (!int.TryParse(id.Substring(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out day)
                || !Bounties.ValidDay(day)) return false;
            string road = id.Substring(Prefix.Length, dash - Prefix.Length);
            int cut = road.IndexOf(Mid, StringComparison.Ordinal);
            // "_to_" must occur exactly once and not at the start. A camp name containing "_to_"
            // therefore never parses, and neither does an empty origin.
            if (cut <= 0 || cut != road.LastIndexOf(Mid, StringComparison.Ordinal)) return false;
            from = road.Substring(0, cut);
            to = road.Substring(cut + Mid.Length);
            return to.Length > 0;
        }

        /// <summary>The day serial of a freight id (0 for anything else).</summary>
        public static int DayOfId(string id)
            => Parse(id, out _, out _, out int day) ? day : 0;

        /// <summary>A camp's own quartermaster (the one who gives the camp bounties), else its quest NPC.</summary>
        public static string NpcOf(string camp)
        {
            if (camp == null) return null;
            // Only found NPCs are cached. A camp without a quartermaster is looked up again on
            // every call.
            if (Givers.TryGetValue(camp, out string cached)) return cached;
            string npc = Bounties.NpcOf(Bounties.Pool(camp));
            if (npc == null)
                npc = QuestManager.Db.npcs.FirstOrDefault(x =>
                    (string.IsNullOrEmpty(x.role) || x.role == "quest")
                    && (string.IsNullOrEmpty(x.camp) ? "starter" : x.camp) == camp)?.id;
            if (npc != null) Givers[camp] = npc;
            return npc;
        }

        /// <summary>Is there a run on this road today: feature on, linked, both camps open, both quartermasters up.</summary>
        public static bool Offered(string from, string to)
            => Enabled && FlightNetwork.Linked(from, to) && Bounties.IsOpen(from) && Bounties.IsOpen(to)
               && NpcOf(from) != null && NpcOf(to) != null;

        /// <summary>One run per linked road from <paramref name="camp"/> today, destinations by ordinal order.</summary>
        public static List<QuestDef> ForCamp(string camp, int day)
        {
            var list = new List<QuestDef>();
            if (!Enabled || !FlightNetwork.Graph.TryGetValue(camp, out var roads)) return list;
            // Ordinal order keeps the offer list identical on every machine, whatever the culture.
            foreach (var to in roads.OrderBy(x => x, StringComparer.Ordinal))
            {
                QuestDef def = Get(Id(camp, to, day));
                if (def != null) list.Add(def);
            }
            return list;
        }

        /// <summary>Every freight quest a quartermaster hands out or takes in: today's fresh runs plus this character's unfinished ones (a run started yesterday can be turned in today).</summary>
        public static IEnumerable<QuestDef> ForNpc(string npcId)
        {
            if (!Enabled || npcId == null) yield break;
            int today = Bounties.Today;
            // A run that is both offered today and already active is yielded once.
            var seen = new HashSet<string>();
            foreach (var camp in FlightNetwork.Graph.Keys.OrderBy(x => x, StringComparer.Ordinal))
                foreach (QuestDef def in ForCamp(camp, today))
                    if ((def.npc == npcId || def.turnIn == npcId) && seen.Add(def.id)) yield return def;
            Player player = Player.m_localPlayer;
            if (player == null) yield break;
            if (QuestState.Loading) yield break;
            // The keys are copied first because the loop yields lazily, and the active set could
            // change between yields.
            foreach (var id in QuestState.Get(player).Active.Keys.Where(IsFreight).OrderBy(x => x, StringComparer.Ordinal).ToList())
            {
                QuestDef def = Get(id);
                if (def != null && (def.npc == npcId || def.turnIn == npcId) && seen.Add(def.id)) yield return def;
            }
        }

        /// <summary>
        /// One freight run, rebuilt from its id, or null when its road is shut today, its id is stale, or it is
        /// outside the world (<see cref="Bounties.ValidDay"/>): the run's bandits come from the harder of the two
        /// zones, carter health by the tier of that zone, fare from the distance and the tier. The run is fetched
        /// at the origin quartermaster and ends at the destination quartermaster.
        /// </summary>
        public static QuestDef Get(string id)
        {
            // A cached definition is returned only after Offered passes again, so a road that
            // closes or loses a quartermaster stops yielding its run even when the definition is
            // still cached.
            if (!Enabled || !IsFreight(id) || !Parse(id, out string from, out string to, out int day)) return null;
            int today = Bounties.Today;
            // Only today's and yesterday's ids rebuild, so a run taken late one day can still be
            // handed in the next day, and never later.
            if (day != today && day != Bounties.AddDays(today, -1)) return null;
            if (!Offered(from, to)) return null;
            if (Made.TryGetValue(id, out QuestDef cached)) return cached;
            var def = Build(from, to, day);
            if (def == null) return null;
            // The cache is emptied wholesale rather than trimmed. This keeps it at 97 entries at
            // most, at the cost of rebuilding everything after a clear.
            if (Made.Count > 96) Made.Clear();
            Made[id] = def;
            return def;
        }

        /// <summary>
        /// May this character turn <paramref name="id"/> in right now?
        /// <para>- it must have been to the destination camp itself (<see cref="Arrived"/>): a run that never got
        /// there is not finished, whatever is in hand,</para>
        /// <para>- no more than <see cref="DailyCap"/> ids for the same day counted for this character before it:
        /// a player with three charged in may fetch a fourth but is paid for three.</para>
        /// </summary>
        public static bool Credits(string id, ICollection<string> done, string character)
        {
            if (!IsFreight(id)) return true;
            if (!Arrived(character, id)) return false;
            int day = DayOfId(id);
            // Every other same-day finished id counts against the cap, whatever its order.
            // With a cap of 3, an id pays only while fewer than three other finished ids of that
            // day exist.
            return done.Count(d => IsFreight(d) && DayOfId(d) == day && !string.Equals(d, id, StringComparison.Ordinal))
                   < DailyCap;
        }

        /// <summary>Count of a character's finished freight runs from today.</summary>
        public static int DoneToday(Player player)
        {
            int today = Bounties.Today;
            return QuestState.Get(player).Done.Count(id => IsFreight(id) && DayOfId(id) == today);
        }

        // === building ==================================================================================

        private static int ZoneIndex(string camp)
        {
            Zones.Zone z = Zones.ForCamp(camp);
            return z == null ? 0 : Math.Max(0, Array.IndexOf(Zones.All, z));
        }

        /// <summary>The bandit that waits on the road past this camp: the bandit set of that zone's people.</summary>
        private static string BanditOf(string camp)
        {
            switch (Reputation.Canon(camp))
            {
                case "forest": return "MMO_Human_Forest_Warrior";
                case "swamp": return "MMO_Human_Swamp_Warrior";
                case "mountain": return "MMO_Human_Mountain_Warrior";
                case "plains": return "MMO_Human_Plains_Warrior";
                case "mistlands": return "MMO_Human_Mistlands_Warrior";
                case "ashlands": return "MMO_Human_Ashlands_Warrior";
                case "deepnorth": return "MMO_Human_Deepnorth_Warrior";
                default: return "MMO_Human_Meadows_Warrior";
            }
        }

        /// <summary>Road length from <paramref name="from"/>'s quartermaster to <paramref name="to"/>'s quartermaster; -1 when either stands unplaced.</summary>
        public static float RoadLength(string from, string to)
        {
            Vector3? a = QuestManager.NpcPosition(QuestManager.Npc(NpcOf(from)));
            Vector3? b = QuestManager.NpcPosition(QuestManager.Npc(NpcOf(to)));
            return a.HasValue && b.HasValue ? Utils.DistanceXZ(a.Value, b.Value) : -1f;
        }

        private static QuestDef Build(string from, string to, int day)
        {
            Camps.Camp origin = Camps.Get(from);
            Camps.Camp dest = Camps.Get(to);
            Zones.Zone oz = Zones.ForCamp(from);
            Zones.Zone dz = Zones.ForCamp(to);
            float road = RoadLength(from, to);
            if (dest == null || origin == null || oz == null || dz == null || road < 0f) return null;

            int a = ZoneIndex(from);
            int b = ZoneIndex(to);
            // The harder of the two zones sets the tier. A camp with no zone in Zones.All counts
            // as tier 0.
            int tier = Math.Max(a, b);
            Zones.Zone tz = Zones.All[Mathf.Clamp(tier, 0, Zones.All.Length - 1)];
            // Level is the zone's midpoint. A zone spanning 10 to 20 gives 15. The minimum level
            // is the higher zone minimum less 2, clamped to between 1 and level, so it is 8 there.
            int level = Mathf.Clamp((tz.Min + tz.Max) / 2, 1, 60);
            int minLevel = Mathf.Clamp(Math.Max(oz.Min, dz.Min) - 2, 1, level);

            // The carter: name and look fixed by road and day.
            int nameAt = (int)(Bounties.Hash("freight/" + from + "/" + to + "/" + day.ToString(CultureInfo.InvariantCulture)) % (uint)CarterNames.Length);
            string carter = CarterNames[nameAt];

            // The cart walk: one to three bandit ambushes spread along the road, bigger packs in harder zones.
            var points = new List<WaypointDef>
            {
                new WaypointDef { dist = 20f, say = "The cart is loaded. Stay close and keep your eyes on the road." },
            };
            // There is one waypoint per 150 m of road past the first 40 m, and at least one. A 640
            // m road gives floor(600 / 150) = 4, and any road under 190 m gives 1.
            int planned = Mathf.Max(1, Mathf.FloorToInt((road - 40f) / WaypointEvery));
            // Tiers 0 to 2 give one ambush, 3 to 5 give two, and 6 and up give three. Pack size
            // steps the same way, from 2 to 4.
            int lumps = Mathf.Clamp(1 + tier / 3, 1, 3);
            // Bandits come from the camp in the harder zone. On a tie they come from the origin.
            string bandit = BanditOf(a >= b ? from : to);
            int pack = Mathf.Clamp(2 + tier / 3, 2, 4);
            var bandits = new HashSet<int>();
            for (int i = 1; i <= lumps; i++)
                bandits.Add(Mathf.Clamp(Mathf.RoundToInt((float)(planned * i) / (float)(lumps + 1)), 1, planned));
            for (int i = 1; i <= planned; i++)
            {
                // Each waypoint stays at least 12 m short of the road's end, with a floor of 30 m.
                // Sides alternate between -3 and +3.
                var point = new WaypointDef { dist = Mathf.Min(20f + i * WaypointEvery, Mathf.Max(30f, road - 12f)), side = i % 2 == 0 ? 3f : -3f };
                if (bandits.Contains(i))
                {
                    point.say = "Bandits! They want the cart. Don't let them near me!";
                    point.ambush = new List<GuardDef> { new GuardDef { prefab = bandit, count = pack } };
                }
                else if (i == planned / 2) point.say = "Halfway there. My feet hate this road.";
                points.Add(point);
            }
            // The final stop at road minus 8 lies past every waypoint, which are capped at road
            // minus 12, unless the road is so short that both sit at 30 m.
            points.Add(new WaypointDef { dist = Mathf.Max(30f, road - 8f), side = 0f });

            // The fare.
            float goldCoef = Math.Max(0f, _goldBase?.Value ?? 1f) + Math.Max(0f, _goldPerKm?.Value ?? 0.6f) * road / 1000f;

            var objective = new ObjectiveDef
            {
                type = "escort",
                count = 1,
                label = "Freight to " + dest.Name,
                // The carter: health by tier, look by name.
                npcName = carter,
                npcTitle = "Carter",
                npcHealth = CarterHealth[Mathf.Clamp(tier, 0, CarterHealth.Length - 1)],
                npcLook = new NpcLook { model = CarterIsWoman[nameAt] ? "female" : "male", kit = "worker" },
                pullCart = "Cart",
                toward = to,
                waypoints = points,
                say = "Made it. The camp will be glad of this load.",
            };

            return new QuestDef
            {
                id = Id(from, to, day),
                npc = NpcOf(from),                // fetched at the origin quartermaster
                turnIn = NpcOf(to),                // handed in to the destination quartermaster
                title = "Freight to " + dest.Name,
                text = string.Format(
                    "{0}'s cart is loaded for {1}, {2:0.0} km down the road. Escort the carter and keep the bandits off the load. " +
                    "She waits when you fall behind and won't walk on alone. Hand the run in to the quartermaster there.",
                    carter, dest.Name, road / 1000f),
                completeText = "The load is in. The camp pays for the haul.",
                minLevel = minLevel,
                level = level,
                rewardXp = Math.Max(1, (int)Math.Round(XpSystem.XpToNextRaw(Mathf.Clamp(level, 3, 59)) * Math.Max(0f, _xpLevels?.Value ?? 0.25f))),
                rewardGold = (int)Math.Round(Economy.QuestReward(level) * goldCoef),
                reputation = _reputation?.Value ?? 100,
                repFaction = to,
                requires = Bounties.Requires(Bounties.Pool(from)),
                legacyRequires = Bounties.LegacyRequires(Bounties.Pool(from)),
                objectives = new List<ObjectiveDef> { objective },
            };
        }

        // === arrivals and the daily count: a sibling store, never the quest books =====================================

        private static string FilePath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "freight.json");

        private sealed class Store
        {
            /// <summary>
            /// The key is name|day and the value is the runs booked that day. Arrivals hold
            /// name|id.
            /// </summary>
            public Dictionary<string, int> Runs = new Dictionary<string, int>();
            public List<string> Arrivals = new List<string>();
        }

        private static Store _store;

        private static Store Data
        {
            get
            {
                if (_store != null) return _store;
                try
                {
                    _store = AtomicFile.Load(FilePath, "Freight", s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
                }
                catch (Exception e) { Plugin.Log.LogError("Freight: could not read " + FilePath + ": " + e.Message); _store = new Store(); }
                // Lists or dictionaries missing from the JSON deserialize as null and are replaced
                // with empty ones here.
                _store.Runs = _store.Runs ?? new Dictionary<string, int>();
                _store.Arrivals = _store.Arrivals ?? new List<string>();
                return _store;
            }
        }

        private static string Key(string name, int day) => name + "|" + day.ToString(CultureInfo.InvariantCulture);

        public static int RunsToday(string name)
            => name != null && Data.Runs.TryGetValue(Key(name, Bounties.Today), out int n) ? n : 0;

        public static bool CanRun(string name) => RunsToday(name) < DailyCap;

        public static bool Arrived(string name, string id)
            => !string.IsNullOrEmpty(name) && IsFreight(id) && Data.Arrivals.Contains(name + "|" + id);

        /// <summary>
        /// Book one finished run against the day limit and remember who arrived. Arrivals of days that are gone are shed here too.
        /// </summary>
        public static void Record(string name, string id)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (IsFreight(id) && !Data.Arrivals.Contains(name + "|" + id)) Data.Arrivals.Add(name + "|" + id);
            // An entry with no bar, or with an id that does not parse, gets day 0 and is dropped
            // unless it falls on today or yesterday.
            Data.Arrivals.RemoveAll(a =>
            {
                int bar = a.IndexOf('|');
                int day = bar < 0 ? 0 : DayOfId(a.Substring(bar + 1));
                return day != Bounties.Today && day != Bounties.Yesterday;
            });
            int today = Bounties.Today;
            int yesterday = Bounties.Yesterday;
            string k = Key(name, today);
            // The count rises on every call that has a name, whether or not id is a freight id.
            Data.Runs.TryGetValue(k, out int n);
            Data.Runs[k] = n + 1;
            foreach (string old in Data.Runs.Keys.Where(key =>
                !key.EndsWith("|" + today.ToString(), StringComparison.Ordinal)
                && !key.EndsWith("|" + yesterday.ToString(), StringComparison.Ordinal)).ToList())
                Data.Runs.Remove(old);
            Save();
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(Data, Formatting.Indented));
            }
            catch (Exception e) { Plugin.Log.LogError("Freight: could not save " + FilePath + ": " + e.Message); }
        }

        /// <summary>Test command: record an arrival for a character without walking the road.</summary>
        public static void TestArrive(string name, string id)
        {
            // An arrival that is already listed is not added again and causes no save.
            if (name == null || !IsFreight(id) || Data.Arrivals.Contains(name + "|" + id)) return;
            Data.Arrivals.Add(name + "|" + id);
            Save();
        }

        /// <summary>Test command: set a character's daily run count. No name clears every count and arrival.</summary>
        public static void TestSetRuns(string name, int n)
        {
            if (name == null)
            {
                Data.Runs.Clear();
                Data.Arrivals.Clear();
            }
            else Data.Runs[Key(name, Bounties.Today)] = Math.Max(0, n);
            Save();
        }

        // === hygiene: stale runs are dropped ==========================================================================

        private static float _nextPrune;

        /// <summary>Every few seconds: drop this character's freight runs from days that are gone.</summary>
        public static void ClientTick()
        {
            Player player = Player.m_localPlayer;
            // Pruning runs at most once every 3 seconds.
            if (player == null || QuestState.Loading || Time.time < _nextPrune) return;
            _nextPrune = Time.time + 3f;
            // A client with neither a server day nor a test day does not prune yet, so no run is
            // dropped by a day the server has not given.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && Bounties.ServerDay == 0 && Bounties.TestDay == 0) return;
            Prune(player, Bounties.Today);
        }

        /// <summary>Drops another day's freight offers and finished leftovers from a character's state (server side and client side). Returns the count dropped.</summary>
        public static int Prune(Player p, int today)
        {
            QuestState s = QuestState.Get(p);
            int yesterday = Bounties.AddDays(today, -1);
            // Both lists are materialised before removal, because removing from a collection while
            // enumerating it throws.
            var staleActive = s.Active.Keys.Where(id => IsFreight(id) && DayOfId(id) != today && DayOfId(id) != yesterday).ToList();
            var staleDone = s.Done.Where(id => IsFreight(id) && DayOfId(id) != today && DayOfId(id) != yesterday).ToList();
            // Nothing is saved when nothing is stale.
            if (staleActive.Count == 0 && staleDone.Count == 0) return 0;
            foreach (var id in staleActive)
            {
                s.Active.Remove(id);
                // Used-state is cleared only for unfinished runs.
                s.ForgetUsed(id);
            }
            foreach (var id in staleDone) s.Done.Remove(id);
            s.Save(p);
            // Only dropped unfinished runs are announced. Finished leftovers go silently.
            if (staleActive.Count > 0)
                p.Message(MessageHud.MessageType.Center, "A freight run expired", 0, null, false);
            return staleActive.Count + staleDone.Count;
        }

        // Caches
        private static readonly Dictionary<string, QuestDef> Made = new Dictionary<string, QuestDef>();
        /// <summary>
        /// Camp-to-quartermaster lookups are kept for the whole session and never cleared.
        /// </summary>
        private static readonly Dictionary<string, string> Givers = new Dictionary<string, string>();

        private static readonly string[] CarterNames = { "Halla", "Ragna", "Torvald", "Eira", "Bjarke", "Sigrun", "Gunnar", "Asa", "Ketil", "Thora" };
        private static readonly bool[] CarterIsWoman = { true, true, false, true, false, true, false, true, false, true };
        private static readonly int[] CarterHealth = { 160, 600, 900, 1200, 1600, 2400, 3200, 4000 };
    }
}
