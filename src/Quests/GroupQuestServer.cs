using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Guilds;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    // The weekly shared quests: one set for each guild and one for the whole realm. Every player adds to
    // a quest's goal; those who added at least its minimum share are paid when the goal is reached.
    //
    // Each quest names the activity it counts: kill, gather, dungeon, bounty, quest, worldevent, deliver
    // (given to the guild coffer), or handin (materials handed in at Jarlsheim's capital project, realm
    // quests only). Each player's credit is capped per hour and per kind; GM characters don't count.
    //
    // Rewards are coin, a share of a level and timed buffs. Guild quests also earn the guild renown, and
    // the top three of a realm quest may get a title for a week.
    //
    // Server authority: the server keeps the state and sends it to the players it concerns; clients ask
    // for "state", "watch" and "claim", and report the kills they saw.
    public static class GroupQuestServer
    {
        public const string ReqRpc = "ValheimMMO_GrqReq";
        public const string StateRpc = "ValheimMMO_GrqState";
        public const string RewardRpc = "ValheimMMO_GrqReward";
        public const string MsgRpc = "ValheimMMO_GrqMsg";
        public const string KillRpc = "ValheimMMO_GrqKill";
        public const string DeltaRpc = "ValheimMMO_GrqDelta";

        public const float DeltaEvery = 15f;
        public const float PartyRange = 60f;
        public const float ReportRange = 80f;
        public const float PickupRange = 8f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<DayOfWeek> _weekStart;
        private static ConfigEntry<string> _salt;
        private static ConfigEntry<int> _guildPerWeek;
        private static ConfigEntry<int> _realmPerWeek;
        private static ConfigEntry<float> _minShare;
        private static ConfigEntry<float> _realmScale;
        private static ConfigEntry<float> _guildScale;
        private static ConfigEntry<int> _capKill, _capGather, _capDungeon, _capBounty, _capQuest, _capEvent,
            _capDeliver, _capHandIn;

        private static GroupQuestStore _store;
        private static string _world;
        private static ZRoutedRpc _registeredOn;
        private static ZDOMan _hookedOn;
        private static bool _dirty;
        private static float _nextSave;
        private static float _nextTick;
        private static float _nextPush;
        private static bool _pushAll;
        public static long FullSent;
        public static long DeltasSent;
        private static readonly HashSet<string> PushGuilds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<GroupQuest> Changed = new HashSet<GroupQuest>();
        private static readonly Dictionary<string, HashSet<GroupQuest>> DirtyFor = new Dictionary<string, HashSet<GroupQuest>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> NextDelta = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public static readonly HashSet<string> Watchers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Per-hour credit counters (name -> kind -> [hour, used]). Resets with the hour.
        private static readonly Dictionary<string, Dictionary<string, long[]>> Caps = new Dictionary<string, Dictionary<string, long[]>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<long, float> LastSent = new Dictionary<long, float>();
        // A creature kill can be reported by the client (nothing it drops is known to the server) or seen
        // by the server itself, and only one of those may count where the server is also the game.
        private static readonly HashSet<ZDOID> CreditedKills = new HashSet<ZDOID>();
        // Picked-up prefabs to count, rebuilt when the set of open quests changes. The destroy hook runs
        // for every object that goes away, so only these few are looked at.
        private static Dictionary<int, string> _gatherItems = new Dictionary<int, string>();
        private static readonly Dictionary<string, HashSet<string>> TargetSets = new Dictionary<string, HashSet<string>>();

        // Players whose rewards are held back (tests) until Restore().
        public static readonly HashSet<string> Held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Per-hour counter overrides in effect (test only): kind to limit.
        public static readonly Dictionary<string, int> TestCaps = new Dictionary<string, int>();
        // What the server did recently, for the console and the tests.
        public static readonly List<string> Notes = new List<string>();

        public static readonly long[] RenownAt = { 0, 100, 300, 600, 1000, 1500, 2100, 2800 };
        public static readonly string[] RenownNames = { "Unknown", "Noted", "Known", "Respected", "Honoured", "Renowned", "Famed", "Legendary" };

        /// <summary>
        /// Before Bind has run, the feature counts as enabled.
        /// </summary>
        public static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        public static bool Active { get { return ZNet.instance != null && ZNet.instance.IsServer() && _store != null; } }
        public static GroupQuestStore Store { get { return _store; } }

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "GuildRealmQuests", "Enabled", true, "Weekly guild quests and realm quests: shared goals that every guild member or every player adds to");
            _weekStart = ServerConfig.Bind(config, "GuildRealmQuests", "WeekStartDay", DayOfWeek.Monday,
                "The day the new week's guild and realm quests start (UTC, at the daily bounties' reset hour, [Bounties] ResetHourUtc, like the camps' weekly quests)");
            _salt = ServerConfig.Bind(config, "GuildRealmQuests", "Salt", "valheimmmo", "Mixed into the weekly draw: change it to get another set of quests for the same week");
            _guildPerWeek = ServerConfig.Bind(config, "GuildRealmQuests", "GuildQuestsPerWeek", 3, "Guild quests each guild gets a week (1-5)");
            _realmPerWeek = ServerConfig.Bind(config, "GuildRealmQuests", "RealmQuestsPerWeek", 2, "Realm quests a week (1-4)");
            _minShare = ServerConfig.Bind(config, "GuildRealmQuests", "MinSharePercent", 1f, "A player takes part once they added this share of the goal (percent; each quest also has its own minimum)");
            _realmScale = ServerConfig.Bind(config, "GuildRealmQuests", "RealmGoalScale", 1f, "Realm quest goals x this (set it to the realm's population)");
            _guildScale = ServerConfig.Bind(config, "GuildRealmQuests", "GuildGoalScale", 1f, "Guild quest goals x this (on top of the guild's size: the goals in the file are for 10 members)");
            _capKill = ServerConfig.Bind(config, "GuildRealmQuests", "KillCapPerHour", 400, "Most kills one player adds an hour");
            _capGather = ServerConfig.Bind(config, "GuildRealmQuests", "GatherCapPerHour", 1500, "Most gathered items one player adds an hour");
            _capDungeon = ServerConfig.Bind(config, "GuildRealmQuests", "DungeonCapPerHour", 6, "Most dungeon clears one player adds an hour");
            _capBounty = ServerConfig.Bind(config, "GuildRealmQuests", "BountyCapPerHour", 30, "Most bounties one player adds an hour");
            _capQuest = ServerConfig.Bind(config, "GuildRealmQuests", "QuestCapPerHour", 30, "Most camp quests one player adds an hour");
            _capEvent = ServerConfig.Bind(config, "GuildRealmQuests", "EventCapPerHour", 12, "Most world events one player adds an hour");
            _capDeliver = ServerConfig.Bind(config, "GuildRealmQuests", "DeliverCapPerHour", 2000, "Most items one player gives to the guild coffer for a quest an hour");
            _capHandIn = ServerConfig.Bind(config, "GuildRealmQuests", "HandInCapPerHour", 1000, "Most materials one player hands in at Jarlsheim's capital project for a realm quest an hour");
        }

        public static void Tick()
        {
            // Anything but a running server with RPC does nothing. Only a full disconnect (no
            // ZNet) saves and clears state, so the next session starts fresh.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    Flush();
                    _store = null;
                    _world = null;
                    _registeredOn = null;
                    _hookedOn = null;
                    _online.Clear();
                    LastSent.Clear();
                    CreditedKills.Clear();
                    Caps.Clear();
                }
                return;
            }
            // Each new ZRoutedRpc instance needs the handlers registered again. Comparing against
            // the last one registers exactly once per instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(ReqRpc, RPC_Request);
                _registeredOn.Register<ZPackage>(KillRpc, RPC_Kill);
            }
            // The destroy hook is added once per ZDOMan instance, so a new instance gets it too
            // and repeated ticks don't add it twice.
            if (ZDOMan.instance != null && _hookedOn != ZDOMan.instance)
            {
                _hookedOn = ZDOMan.instance;
                ZDOMan.instance.m_onZDODestroyed += OnZdoDestroyed;
            }
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world))
                return;
            // A world change saves the old world's store before loading the new one's. Presence
            // then pushes full state to everyone, since _online is emptied.
            if (_world != world)
            {
                Flush();
                _world = world;
                _store = JsonStore.Load<GroupQuestStore>(JsonStore.PathFor("guildrealmquests", world), "Guild & realm quests");
                GroupQuestData.Load();
                _online.Clear();
                Plugin.Log.LogInfo("Guild & realm quests: week " + _store.Week + ", " + _store.Realm.Count
                    + " realm and " + _store.Guilds.Count + " guild sets loaded for world " + world);
            }
            // Saving is checked before the 2-second gate, so a pending save isn't held up by it.
            if (_dirty && Time.time >= _nextSave)
                Flush();
            if (Time.time < _nextTick)
                return;
            _nextTick = Time.time + 2f;
            if (!Enabled)
                return;
            EnsureWeek();
            Presence();
            Deliver();
            if ((_pushAll || PushGuilds.Count > 0) && Time.time >= _nextPush)
            {
                _nextPush = Time.time + 2f;
                PushChanged();
            }
            Deltas();
        }

        private static void Flush()
        {
            // A save writes at most once per 30 seconds unless SaveNow clears the wait.
            if (!_dirty || _store == null || _world == null)
                return;
            _dirty = false;
            _nextSave = Time.time + 30f;
            try
            {
                JsonStore.Save(JsonStore.PathFor("guildrealmquests", _world), _store);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Guild & realm quests: could not save: " + e.Message);
            }
        }

        private static void SaveNow()
        {
            // SaveNow forces a write even when nothing is marked dirty.
            _dirty = true;
            _nextSave = 0f;
            Flush();
        }

        private static void Note(string text)
        {
            Notes.Add(text);
            if (Notes.Count > 200)
                Notes.RemoveAt(0);
        }

        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        // The first day of the week that day falls in, counting weeks from this day of the week.
        public static int WeekStartOf(int day)
        {
            if (!Bounties.ValidDay(day))
                return 0;
            // This is the number of days back to the configured start day. With Monday as the
            // start, a Thursday gives (4 - 1 + 7) % 7 = 3 and a Sunday gives 6. An invalid day
            // returns 0.
            int offset = ((int)Bounties.DateOf(day).DayOfWeek - (int)(_weekStart?.Value ?? DayOfWeek.Monday) + 7) % 7;
            return Bounties.AddDays(day, -offset);
        }

        private static int ThisWeekStart { get { return WeekStartOf(Bounties.AddDays(Bounties.Today, 7 * TestWeekOffset)); } }
        // The test clock: the quests are drawn this many weeks ahead.
        public static int TestWeekOffset;
        public static string WeekKey { get { return ThisWeekStart.ToString(CultureInfo.InvariantCulture); } }
        public static long WeekEnd
        {
            get
            {
                // The week ends at the daily reset hour, UTC.
                return new DateTimeOffset(Bounties.DateOf(Bounties.AddDays(ThisWeekStart, 7 - 7 * TestWeekOffset))
                    .AddHours(Bounties.ResetHour), TimeSpan.Zero).ToUnixTimeSeconds();
            }
        }

        // Draws a new set for the realm (the guilds' are drawn when asked for) if this isn't the current week.
        public static void EnsureWeek()
        {
            if (_store == null)
                return;
            string week = WeekKey;
            // The week key is the start day's number. When it changes, everything weekly is
            // redrawn or reset below.
            if (_store.Week == week)
                return;
            bool first = string.IsNullOrEmpty(_store.Week);
            _store.Week = week;
            // Guild sets are only cleared here. Each is drawn again the first time GuildSet is
            // asked for it.
            _store.Guilds.Clear();
            _store.Realm = Draw(GroupQuestData.Realm, Math.Max(1, Math.Min(4, _realmPerWeek?.Value ?? 2)), "realm", null);
            // The renown and quest counts of guilds that no longer exist are dropped.
            HashSet<string> guilds = new HashSet<string>(GuildServer.All.Select(g => g.Name.ToLowerInvariant()));
            // Guild keys are lower-case names, so the set of live guilds is lower-cased to
            // compare.
            foreach (string dropped in _store.Renown.Keys.Where(k => !guilds.Contains(k)).ToList())
            {
                _store.Renown.Remove(dropped);
                _store.GuildDone.Remove(dropped);
            }
            // The hourly counters are reset with the week, so the new week starts with full
            // allowances.
            Caps.Clear();
            RebuildGather();
            AddLog("Week " + week + ": " + string.Join(", ", _store.Realm.Select(q => q.Title).ToArray()));
            SaveNow();
            _pushAll = true;
            _nextPush = 0f;
            // A store with no week yet is a fresh world. There is no announcement for its first
            // draw.
            if (!first)
                Announce("New guild and realm quests are posted for the week. See them in the Adventure Guide (Quests) and the guild window.");
        }

        // A guild's set for the week, drawn the first time anyone of that guild looks at it.
        public static List<GroupQuest> GuildSet(Guild g)
        {
            if (_store == null || g == null)
                return new List<GroupQuest>();
            string key = g.Name.ToLowerInvariant();
            List<GroupQuest> set;
            if (_store.Guilds.TryGetValue(key, out set))
                return set;
            set = Draw(GroupQuestData.Guild, Math.Max(1, Math.Min(5, _guildPerWeek?.Value ?? 3)), "guild/" + key, g);
            _store.Guilds[key] = set;
            _dirty = true;
            RebuildGather();
            return set;
        }

        // `count` quests out of the pool for this week and scope, weighted, never two of the same kind.
        // Seeded from the week, the scope and the salt: the same week draws the same quests for everyone.
        private static List<GroupQuest> Draw(List<GroupQuestDef> pool, int count, string scope, Guild g)
        {
            bool realm = g == null;
            // Only quests of zones already open are drawn, and deliver quests only for a guild with a hall.
            List<GroupQuestDef> left = pool.Where(d => d.tier >= 0 && d.tier < Progression.OpenZones.Count
                && (d.kind != "deliver" || !realm && g.Hall != null && g.Hall.Has)).ToList();
            // The seed is the salt, the scope and the week. Drawing the same scope again in the
            // same week yields the same definitions, though a guild's goals still follow its
            // member count at the time.
            Bounties.Rng rng = new Bounties.Rng(Bounties.Hash(_salt?.Value + "/" + scope + "/" + _store.Week));
            List<GroupQuest> list = new List<GroupQuest>();
            HashSet<string> usedKinds = new HashSet<string>();
            for (int i = 0; i < count && left.Count > 0; i++)
            {
                // Kinds not used yet are preferred. Once every kind left has been used, all
                // remaining quests are eligible again, so a count above the number of kinds still
                // fills up.
                List<GroupQuestDef> pick = left.Where(o => !usedKinds.Contains(o.kind)).ToList();
                if (pick.Count == 0)
                    pick = left;
                // Each weight is at least 0.01, so a zero or negative weight can still be drawn,
                // just rarely.
                float total = pick.Sum(o => Mathf.Max(0.01f, o.weight));
                // r lies in [0, 0.9999 × total). With weights 3 and 1 (total 4), a roll of 5000
                // gives r = 2.0 and picks the first; a roll of 8000 gives r = 3.2 and picks the
                // second.
                float r = rng.Range(0, 9999) / 10000f * total;
                // The last entry is the fallback in case float rounding leaves r at or above 0
                // after the loop.
                GroupQuestDef chosen = pick[pick.Count - 1];
                foreach (GroupQuestDef o in pick)
                {
                    r -= Mathf.Max(0.01f, o.weight);
                    if (r < 0)
                    {
                        chosen = o;
                        break;
                    }
                }
                left.Remove(chosen);
                usedKinds.Add(chosen.kind);
                list.Add(Make(chosen, g));
            }
            return list;
        }

        private static GroupQuest Make(GroupQuestDef d, Guild g)
        {
            // The goal scales with how many people make up the whole quest: the set has to mean something
            // to a guild of five as well as to a guild of thirty. The file's numbers are for a guild of 10.
            float scale = g == null
                ? Mathf.Max(0.05f, _realmScale?.Value ?? 1f)
                : (Mathf.Clamp(g.Members.Count / 10f, 0.3f, 2f) * Mathf.Max(0.05f, _guildScale?.Value ?? 1f));
            long goal = Math.Max(1, (long)Math.Round(d.goal * scale));
            // Goals of 50 and above are rounded to the nearest 5: 122 becomes 120 and 123 becomes
            // 125.
            if (goal >= 50)
                goal = ((goal + 2) / 5) * 5;
            // What counts toward a player's share is never more than the goal: a small goal with a large
            // minimum would otherwise be impossible to take part in.
            long need = Math.Min(goal, Math.Max(Math.Max(1, d.minContribution),
                (long)Math.Ceiling(goal * Mathf.Max(0f, _minShare?.Value ?? 1f) / 100f)));
            // A capital project drawn for the realm is a handin: players put the materials in at the
            // capital project.
            bool handIn = g == null && d.IsHandIn;
            return new GroupQuest
            {
                Id = d.id,
                Scope = g == null ? "realm" : "guild",
                Guild = g?.Name ?? "",
                Title = d.title ?? d.id,
                Text = (d.text ?? "").Replace("{n}", goal.ToString("N0", CultureInfo.InvariantCulture)),
                Label = d.label ?? d.title ?? d.id,
                Kind = handIn ? "handin" : d.kind,
                HandIn = handIn,
                Pile = handIn ? CapitalProjectData.PileOf(d) : null,
                Target = string.IsNullOrEmpty(d.target) ? "*" : d.target,
                Tier = d.tier,
                InZone = d.inZone,
                Goal = goal,
                Need = need,
                GoldQuests = d.goldQuests,
                XpLevels = d.xpLevels,
                Buff = d.buff,
                BuffPct = d.buffPct,
                BuffHours = d.buffHours,
                Renown = g == null ? 0 : d.renown,
                TitleTop = g == null ? d.titleTop : null,
            };
        }

        // Prefabs whose pickup should be counted: rebuilt whenever the set of open quests changes, so the
        // per-item hook below is a dictionary lookup.
        private static void RebuildGather()
        {
            Dictionary<int, string> map = new Dictionary<int, string>();
            if (_store != null)
                foreach (GroupQuest q in AllQuests().Where(q => !q.Done && q.Kind == "gather"))
                    foreach (string prefab in q.Target.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0 && s != "*"))
                        map[prefab.GetStableHashCode()] = prefab;
            _gatherItems = map;
        }

        private static IEnumerable<GroupQuest> AllQuests()
        {
            if (_store == null)
                return Enumerable.Empty<GroupQuest>();
            return _store.Realm.Concat(_store.Guilds.Values.SelectMany(l => l));
        }

        private static bool TargetMatches(string targets, string what)
        {
            // An empty target or "*" matches anything, even an empty deed target. The parsed sets
            // are cached per target string and compare without regard to case.
            if (string.IsNullOrEmpty(targets) || targets == "*")
                return true;
            if (string.IsNullOrEmpty(what))
                return false;
            HashSet<string> set;
            if (!TargetSets.TryGetValue(targets, out set))
                TargetSets[targets] = set = new HashSet<string>(
                    targets.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            return set.Contains(what);
        }

        // The zone tier a point is in, from the world's biome layout; -1 where it isn't known.
        private static int TierAt(Vector3 p) { return WorldGenerator.instance == null ? -1 : (Zones.ForBiome(WorldGenerator.instance.GetBiome(p))?.Tier ?? -1); }

        // Whether an open quest a player (or their guild) has could be met with a deed at this place of this kind.
        private static bool Matches(GroupQuest q, string kind, string target, Vector3? at)
        {
            // A quest with InZone needs a position whose tier matches. An unknown tier (-1) or a
            // missing position never matches.
            if (q.Done || q.Kind != kind || !TargetMatches(q.Target, target))
                return false;
            if (q.InZone && (!at.HasValue || TierAt(at.Value) != q.Tier))
                return false;
            return true;
        }

        private static int CapOf(string kind)
        {
            int n;
            if (TestCaps.TryGetValue(kind, out n))
                return n;
            switch (kind)
            {
                case "kill": return _capKill?.Value ?? 400;
                case "gather": return _capGather?.Value ?? 1500;
                case "dungeon": return _capDungeon?.Value ?? 6;
                case "bounty": return _capBounty?.Value ?? 30;
                case "quest": return _capQuest?.Value ?? 30;
                case "worldevent": return _capEvent?.Value ?? 12;
                case "deliver": return _capDeliver?.Value ?? 2000;
                case "handin": return _capHandIn?.Value ?? 1000;
                // Any kind not listed falls back to 100 an hour.
                default: return 100;
            }
        }

        // Takes up to `amount` of this player's hourly allowance for `kind` and returns what was left.
        private static long TakeCap(string name, string kind, long amount)
        {
            long hour = Now / 3600;
            Dictionary<string, long[]> by;
            if (!Caps.TryGetValue(name, out by))
                Caps[name] = by = new Dictionary<string, long[]>();
            long[] e;
            // Counters are keyed by the UTC hour number (Unix seconds / 3600). A counter from
            // another hour is replaced with a fresh one, not added to.
            if (!by.TryGetValue(kind, out e) || e[0] != hour)
                by[kind] = e = new long[] { hour, 0 };
            // The grant is what is left under the cap, never below 0. With cap 400 and 395 used, a
            // request for 10 gets 5. A TestCaps limit set below what is already used also gives 0.
            long grant = Math.Max(0, Math.Min(amount, CapOf(kind) - e[1]));
            e[1] += grant;
            return grant;
        }

        public static long CapUsed(string name, string kind)
        {
            Dictionary<string, long[]> by;
            long[] e;
            return Caps.TryGetValue(name, out by) && by.TryGetValue(kind, out e) && e[0] == Now / 3600 ? e[1] : 0;
        }

        // Moves a player's per-hour credit counters between servers, so their used hourly allowance follows
        // them across the border. Only the current hour is carried: a counter from an earlier hour means
        // nothing any more.
        public static Dictionary<string, long[]> ExportCaps(string name)
        {
            Dictionary<string, long[]> by;
            if (!Caps.TryGetValue(name, out by))
                return new Dictionary<string, long[]>();
            // The exported arrays are the same objects held in Caps.
            return by.Where(kv => kv.Value[0] == Now / 3600).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        // Within the hour either way, the higher count of the two servers wins, so a handover doesn't hand
        // somebody a fresh hourly allowance on every jump.
        public static void ImportCaps(string name, Dictionary<string, long[]> caps, bool merge)
        {
            if (string.IsNullOrEmpty(name) || caps == null)
                return;
            // Without merge, the player's local counters are dropped first, so only the imported
            // ones remain.
            if (!merge)
                Caps.Remove(name);
            Dictionary<string, long[]> by;
            if (!Caps.TryGetValue(name, out by))
                Caps[name] = by = new Dictionary<string, long[]>();
            foreach (KeyValuePair<string, long[]> kv in caps)
            {
                if (kv.Value == null || kv.Value.Length != 2)
                    continue;
                long[] mine;
                // The incoming counter replaces the local one when the hours differ or when the
                // incoming count is higher. An entry that isn't a two-element array is ignored.
                if (!by.TryGetValue(kv.Key, out mine) || mine[0] != kv.Value[0] || mine[1] < kv.Value[1])
                    by[kv.Key] = new long[] { kv.Value[0], kv.Value[1] };
            }
        }

        public static void ForgetCaps(string name) { Caps.Remove(name); }

        // GM characters don't count toward the quests.
        private static bool Excluded(string name)
        {
            CharacterServer.Record r = CharacterServer.ByName(name);
            // A name with no character record is not treated as a GM.
            return r != null && r.Gm;
        }

        // Credits an amount of `kind` against `target` at `at` to players and their guilds, wherever those
        // have a quest that counts it. A player with none is skipped.
        // Returns how much was counted.
        public static long Contribute(string name, string kind, string target, long amount, Vector3? at = null, string why = null)
        {
            return ContributeGroup(new List<string> { name }, kind, target, amount, at, why);
        }

        public static long ContributeGroup(List<string> names, string kind, string target, long amount, Vector3? at = null, string why = null)
        {
            if (!Enabled || _store == null || amount <= 0 || names == null || names.Count == 0)
                return 0;
            EnsureWeek();
            // Realm matching depends only on the deed, so it is worked out once. Guild matching
            // depends on each player's guild and is checked per player.
            bool realmCounts = _store.Realm.Any(q => Matches(q, kind, target, at));
            Dictionary<string, long> got = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Guild> guildOf = new Dictionary<string, Guild>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (Excluded(name))
                {
                    Note(name + ": GM character, " + kind + " " + target + " not counted");
                    continue;
                }
                Guild g = GuildServer.GuildOf(name);
                bool guildCounts = g != null && GuildSet(g).Any(q => Matches(q, kind, target, at));
                // A player with no quest that counts this deed is skipped before TakeCap, so their
                // allowance is left untouched.
                if (!realmCounts && !guildCounts)
                    continue;
                // The hourly allowance is taken once per player and that same grant is used for
                // the realm quest and the guild quest alike. A deed that counts for both doesn't
                // use up the allowance twice.
                long c = TakeCap(name, kind, amount);
                if (c <= 0)
                {
                    Note(name + ": " + kind + " cap reached (" + CapOf(kind) + " an hour)");
                    continue;
                }
                got[name] = c;
                guildOf[name] = g;
            }
            if (got.Count == 0)
                return 0;
            long credited = 0;
            foreach (GroupQuest q in _store.Realm.Where(q => Matches(q, kind, target, at)).ToList())
                credited = Math.Max(credited, Add(q, got));
            foreach (Guild g in guildOf.Values.Where(x => x != null).Distinct().ToList())
            {
                Dictionary<string, long> mine = got.Where(kv => guildOf[kv.Key] == g).ToDictionary(kv => kv.Key, kv => kv.Value);
                foreach (GroupQuest q in GuildSet(g).Where(q => Matches(q, kind, target, at)).ToList())
                    credited = Math.Max(credited, Add(q, mine));
            }
            if (credited > 0)
                Note(string.Join(", ", got.Keys.ToArray()) + ": +" + credited + " " + kind + " " + target + (why != null ? " (" + why + ")" : ""));
            return credited;
        }

        // Adds each player's credit to the quest under the name it already knows them by; the quest moves
        // on by the largest single credit, so a party's shared deed counts once.
        private static long Add(GroupQuest q, Dictionary<string, long> credit)
        {
            if (q.Done || credit.Count == 0)
                return 0;
            long most = 0;
            foreach (KeyValuePair<string, long> kv in credit)
            {
                // A player is kept under the key the quest already has for them, matched with
                // ServerPlayers.Same, so a name that differs in form doesn't split one person's
                // share in two.
                string key = q.By.Keys.FirstOrDefault(k => ServerPlayers.Same(k, kv.Key)) ?? kv.Key;
                long had;
                q.By[key] = (q.By.TryGetValue(key, out had) ? had : 0) + kv.Value;
                most = Math.Max(most, kv.Value);
            }
            // The quest moves by the largest single credit, not the sum, so a party kill credited
            // to three members adds 1 to progress while each member's own share still grows by 1.
            // Progress is clamped at the goal.
            q.Progress = Math.Min(q.Goal, q.Progress + most);
            _dirty = true;
            Changed.Add(q);
            // Complete runs before the capital project hears of the progress, so that call already
            // sees the quest marked done.
            if (q.Progress >= q.Goal)
                Complete(q);
            if (q.IsRealm)
                CapitalProjectServer.OnRealmProgress(q);
            return most;
        }

        // Called for every creature that dies. On the server the kill is counted at once; a client reports
        // it to the server, which checks the report against the creature it knows.
        public static void OnCreatureDied(Character victim, KillInfo info, long killerPeer)
        {
            if (ZNet.instance == null || info == null || victim == null)
                return;
            ZNetView view = victim.GetComponent<ZNetView>();
            ZDOID id = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
            if (ZNet.instance.IsServer())
            {
                Killed(info, killerPeer, id, 0, true);
                return;
            }
            ZPackage pkg = new ZPackage();
            info.Write(pkg);
            pkg.Write(killerPeer);
            pkg.Write(id);
            ZRoutedRpc.instance?.InvokeRoutedRPC(KillRpc, pkg);
        }

        private static void RPC_Kill(long sender, ZPackage pkg)
        {
            if (_store == null)
                return;
            KillInfo info = KillInfo.Read(pkg);
            long killer = pkg.ReadLong();
            ZDOID id = pkg.ReadZDOID();
            Killed(info, killer, id, sender, false);
        }

        // A player's kill, from whichever machine saw it. Untrusted reports (from a client) are checked
        // against the creature the server knows by that id: owned by the sender, same prefab, and the
        // player near it where the server last heard of them; without that a client could report kills
        // it made up.
        public static void Killed(KillInfo info, long killerPeer, ZDOID id, long sender, bool trusted)
        {
            if (_store == null || !Enabled || info == null || info.Cheated || info.Summoned)
                return;
            string killer = ServerPlayers.NameOf(killerPeer);
            if (string.IsNullOrEmpty(killer))
                return;
            if (!trusted)
            {
                ZDO zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
                // The reporting client must own the creature's object and the prefab hash must
                // match the one the report names. A report for an id the server has never seen
                // fails here.
                if (zdo == null || zdo.GetOwner() != sender
                    || zdo.GetPrefab() != info.Prefab.GetStableHashCode())
                {
                    Note(killer + ": reported kill of " + info.Prefab + " not known to the server, ignored");
                    return;
                }
                Vector3? at = ReputationServer.PositionOf(killerPeer);
                // The distance is measured from where the server last heard of the killer. With no
                // known position the report is dropped.
                if (!at.HasValue || Vector3.Distance(at.Value, info.Position) > ReportRange)
                {
                    Note(killer + ": reported kill of " + info.Prefab + " too far away, ignored");
                    return;
                }
            }
            if (!id.IsNone())
            {
                // A kill counts once per creature id, whether it was seen by the server or
                // reported by a client. The check comes before GroupQualifies, so an id is marked
                // even when the kill then doesn't qualify.
                if (!CreditedKills.Add(id))
                    return;
                // Past 5000 ids the set is emptied all at once rather than trimmed.
                if (CreditedKills.Count > 5000)
                    CreditedKills.Clear();
            }
            if (!ProgressionGuard.GroupQualifies(info))
                return;
            // Everyone in the killer's party who is near counts too.
            List<string> names = new List<string> { killer };
            foreach (string n in ServerPlayers.OnlineNames())
            {
                if (ServerPlayers.Same(n, killer) || !PartyRegistry.SameParty(killer, n))
                    continue;
                Vector3? at = ReputationServer.PositionOf(ServerPlayers.PeerOf(n));
                if (at.HasValue && Vector3.Distance(at.Value, info.Position) <= PartyRange)
                    names.Add(n);
            }
            ContributeGroup(names, "kill", info.Prefab, 1, info.Position, "kill");
        }

        // An item object of a gather quest going away, owned by a player standing near it, counts as that
        // player's pickup.
        private static void OnZdoDestroyed(ZDO z)
        {
            // This runs inside ZDOMan's destroy callback. The catch keeps an exception here from
            // escaping into the game's object cleanup.
            try
            {
                // A lookup in _gatherItems, keyed by prefab hash, keeps the cost low for the many
                // objects that aren't watched.
                if (z == null || _store == null || !Enabled || _gatherItems.Count == 0 || ZNet.instance == null)
                    return;
                string prefab;
                if (!_gatherItems.TryGetValue(z.GetPrefab(), out prefab))
                    return;
                // An item already flagged as picked up is not counted here.
                if (z.GetBool(ZDOVars.s_pickedUp, false))
                    return;
                long owner = z.GetOwner();
                // On a dedicated server an object owned by the server's own session has no player
                // behind it, so it is skipped.
                if (owner == 0 || (ZNet.instance.IsDedicated() && owner == ZDOMan.GetSessionID()))
                    return;
                string name = ServerPlayers.NameOf(owner);
                if (string.IsNullOrEmpty(name))
                    return;
                Vector3 at = z.GetPosition();
                Vector3? pos = ReputationServer.PositionOf(owner);
                if (!pos.HasValue || Vector3.Distance(pos.Value, at) > PickupRange)
                    return;
                // The stack is clamped to 1..1000, so a missing or odd stack value still counts at
                // least 1 and never more than 1000 from one object.
                int stack = Mathf.Clamp(z.GetInt(ZDOVars.s_stack, 1), 1, 1000);
                Contribute(name, "gather", prefab, stack, at, "picked up");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Guild & realm quests: pickup: " + e.Message);
            }
        }

        public static void OnDungeonCleared(string name, string dungeonId)
        {
            Contribute(name, "dungeon", dungeonId, 1, null, "dungeon");
        }

        public static void OnWorldEvent(string name, string zone)
        {
            Contribute(name, "worldevent", zone ?? "", 1, null, "world event");
        }

        public static void OnQuestCredited(string name, QuestDef q)
        {
            if (q == null)
                return;
            if (Bounties.IsBounty(q.id))
                Contribute(name, "bounty", q.id, 1, null, "bounty");
            else
                Contribute(name, "quest", q.id, 1, null, "quest");
        }

        // Materials handed in at the capital project count toward its realm quest.
        public static long HandIn(string name, string questId, long amount)
        {
            if (!Enabled || _store == null || amount <= 0 || Excluded(name))
                return 0;
            // A hand-in goes straight to the named realm quest. It skips zone and target matching,
            // and it needs no guild.
            GroupQuest q = _store.Realm.FirstOrDefault(x => x.Id == questId && x.HandIn && !x.Done);
            if (q == null)
                return 0;
            long grant = TakeCap(name, "handin", amount);
            if (grant <= 0)
                return 0;
            long credited = Add(q, new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase) { { name, grant } });
            Note(name + ": +" + credited + " handed in for " + q.Id);
            return credited;
        }

        // What `name` could still hand in toward `q`, bounded by their per-hour allowance, so the capital
        // project page can say how much a hand-in stands to add.
        public static long HandInRoom(string name, GroupQuest q)
        {
            // This is the smaller of what the goal still lacks and what is left of the hour's
            // allowance. Goal 1000 with progress 900, and cap 1000 with 950 used, gives 50.
            return q == null || q.Done ? 0 : Math.Max(0, Math.Min(q.Goal - q.Progress, CapOf("handin") - CapUsed(name, "handin")));
        }

        public static bool IsExcluded(string name) { return Excluded(name); }

        // The realm's current quests, for the capital project page.
        public static IEnumerable<GroupQuest> RealmQuests { get { return _store != null ? _store.Realm : System.Linq.Enumerable.Empty<GroupQuest>(); } }

        // A deposit into the guild coffer counts toward `deliver` quests for the items given.
        public static void OnCofferGiven(string name, Dictionary<string, int> items)
        {
            if (items == null)
                return;
            foreach (KeyValuePair<string, int> kv in items)
                Contribute(name, "deliver", kv.Key, kv.Value, null, "coffer");
        }

        // A quest reaches its goal: everyone past their minimum is paid.
        private static void Complete(GroupQuest q)
        {
            q.Done = true;
            q.DoneAt = Now;
            // The qualifying players, best first. The top three of a realm quest are its standouts: their
            // rewards are marked, and they get the quest's title if it offers one.
            List<KeyValuePair<string, long>> who = q.By.Where(kv => kv.Value >= q.Need).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).ToList();
            HashSet<string> top = new HashSet<string>(q.IsRealm ? who.Take(3).Select(kv => kv.Key) : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, long> kv in who)
            {
                int level = Math.Max(1, ReputationServer.LevelOf(kv.Key));
                GroupReward r = new GroupReward
                {
                    Id = NewRewardId(),
                    Quest = q.Id,
                    Title = q.Title,
                    Scope = q.Scope,
                    Level = level,
                    Copper = (long)Math.Round(Economy.QuestReward(level) * q.GoldQuests),
                    XpLevels = q.XpLevels,
                    Top = top.Contains(kv.Key),
                    TitleTop = top.Contains(kv.Key) ? q.TitleTop : null,
                    Contributed = kv.Value,
                    Created = Now,
                };
                List<GroupReward> list;
                if (!_store.Pending.TryGetValue(kv.Key, out list))
                    _store.Pending[kv.Key] = list = new List<GroupReward>();
                list.Add(r);
                // Paid records everyone a reward was queued for.
                q.Paid.Add(kv.Key);
            }
            // The timed buffs: a realm quest's are for the players who took part, a guild quest's for
            // everyone in the guild.
            long buffUntil = Now + (long)(Mathf.Max(0f, q.BuffHours) * 3600f);
            // With BuffHours at 0 or below, buffUntil equals Now and no buff is recorded.
            if (!string.IsNullOrEmpty(q.Buff) && q.BuffPct > 0f && buffUntil > Now)
            {
                if (q.IsRealm)
                    foreach (KeyValuePair<string, long> kv in who)
                        _store.Buffs.Add(new GroupBuff { Player = kv.Key, Kind = q.Buff, Pct = q.BuffPct, Until = buffUntil, Source = q.Title });
                else
                    _store.Buffs.Add(new GroupBuff { Guild = q.Guild, Kind = q.Buff, Pct = q.BuffPct, Until = buffUntil, Source = q.Title });
            }
            // A guild quest's renown goes to the guild as a whole, and counts toward its quests done.
            if (!q.IsRealm)
            {
                string key = q.Guild.ToLowerInvariant();
                long renown;
                _store.Renown[key] = (_store.Renown.TryGetValue(key, out renown) ? renown : 0) + q.Renown;
                int done;
                _store.GuildDone[key] = (_store.GuildDone.TryGetValue(key, out done) ? done : 0) + 1;
                // The guild achievements count it too.
                Guilds.GuildAchievements.OnGuildQuestDone(q.Guild, q.Renown);
            }
            // A realm quest's title goes to its top three for a week, in place of a previous one of theirs.
            if (q.IsRealm && !string.IsNullOrEmpty(q.TitleTop))
            {
                // A title lasts a week past the end of the current week, or past now if that is
                // later.
                long until = Math.Max(WeekEnd, Now) + 7 * 86400;
                foreach (string name in top)
                {
                    // A player holds one quest title at a time, so any earlier one is replaced.
                    _store.Titles.RemoveAll(t => ServerPlayers.Same(t.Name, name));
                    _store.Titles.Add(new GroupTitle { Name = name, Title = q.TitleTop, Quest = q.Id, Until = until });
                }
            }
            // A finished gather quest is no longer watched, and the capital project hears of it.
            RebuildGather();
            CapitalProjectServer.OnRealmQuestDone(q);
            string tookPart = who.Count == 1 ? "1 player took part" : who.Count + " players took part";
            string buffed = !string.IsNullOrEmpty(q.Buff) && q.BuffPct > 0f
                ? " +" + q.BuffPct.ToString("0") + "% " + BuffWord(q.Buff) + " for " + q.BuffHours.ToString("0") + " h" + (q.IsRealm ? " for everyone who took part." : " for the whole guild.")
                : "";
            if (q.IsRealm)
            {
                string big = top.Count > 0
                    ? " Top: " + string.Join(", ", who.Take(3).Select(kv => kv.Key).ToArray()) + "."
                    : "";
                Announce("Realm quest complete: " + q.Title + "! " + tookPart + "." + buffed + big);
            }
            else
            {
                // Every guild member online is told.
                Guild g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, q.Guild, StringComparison.OrdinalIgnoreCase));
                if (g != null)
                    foreach (GuildMember m in g.Members)
                        Tell(m.Name, "Guild quest complete: " + q.Title + "! " + tookPart + "." + buffed + " +" + q.Renown + " renown.");
            }
            AddLog(q.Scope + " " + q.Id + (q.IsRealm ? "" : " <" + q.Guild + ">") + " done: "
                + string.Join(", ", who.Select(kv => kv.Key + " " + kv.Value).ToArray()));
            // Completion is saved at once rather than on the 30-second timer, because it queues
            // rewards.
            SaveNow();
            if (q.IsRealm)
                _pushAll = true;
            else
                PushGuilds.Add(q.Guild);
            _nextPush = 0f;
        }

        public static string BuffWord(string kind) { return kind == "gather" ? "gathering" : "XP"; }

        private static void AddLog(string line)
        {
            _store.Log.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " " + line);
            if (_store.Log.Count > 100)
                _store.Log.RemoveRange(0, _store.Log.Count - 100);
            Plugin.Log.LogInfo("Guild & realm quests: " + line);
        }

        // Sends the pending rewards to their player while they are in a world, again every 30 seconds
        // until the client claims them.
        private static void Deliver()
        {
            foreach (string name in _store.Pending.Keys.ToList())
            {
                List<GroupReward> list = _store.Pending[name];
                // Empty lists are pruned here, so Pending only keeps players who still have
                // something to collect.
                if (list.Count == 0)
                {
                    _store.Pending.Remove(name);
                    _dirty = true;
                    continue;
                }
                // Held players are skipped entirely, so their rewards pile up until Restore clears
                // Held.
                if (Held.Contains(name))
                    continue;
                long peer = ServerPlayers.PeerOf(name);
                // Rewards wait until the player is in a world. A peer that is connected but has no
                // character yet doesn't receive them.
                if (peer == 0 || !InWorld(peer))
                    continue;
                foreach (GroupReward r in list)
                {
                    float t;
                    // A reward is sent again after 30 seconds until the client claims it by id.
                    // The timestamps are only kept in memory.
                    if (LastSent.TryGetValue(r.Id, out t) && Time.time - t < 30f)
                        continue;
                    LastSent[r.Id] = Time.time;
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, RewardRpc, JsonConvert.SerializeObject(r));
                }
            }
        }

        private static bool InWorld(long peer)
        {
            // The host's own peer has no ZNetPeer entry, so it counts as in a world when a local
            // player exists.
            if (peer == ZNet.GetUID())
                return Player.m_localPlayer != null;
            ZNetPeer p = ZNet.instance.GetPeer(peer);
            return p != null && !p.m_characterID.IsNone();
        }

        // Full state to whoever arrived, expired buffs and titles out, players who left dropped from the
        // watchers and the delta queues.
        private static void Presence()
        {
            HashSet<string> now = ServerPlayers.OnlineNames();
            // Newcomers are found against the previous online set before _online is replaced.
            // Swapping the order would mean nobody ever gets a full state on arrival.
            foreach (string n in now.Where(n => !_online.Contains(n)).ToList())
                PushTo(n);
            _online = now;
            long t = Now;
            // The single `|` makes both RemoveAll calls run. With `||`, expired titles would stay
            // whenever some buff had expired.
            if (_store.Buffs.RemoveAll(b => b.Until <= t) > 0 | _store.Titles.RemoveAll(x => x.Until <= t) > 0)
                _dirty = true;
            Watchers.RemoveWhere(n => !now.Contains(n));
            foreach (string n in NextDelta.Keys.Where(n => !now.Contains(n)).ToList())
            {
                NextDelta.Remove(n);
                DirtyFor.Remove(n);
            }
        }

        private static void PushChanged()
        {
            HashSet<string> to = _pushAll ? ServerPlayers.OnlineNames() : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!_pushAll)
                foreach (string guild in PushGuilds)
                {
                    Guild g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guild, StringComparison.OrdinalIgnoreCase));
                    if (g != null)
                        foreach (GuildMember m in g.Members)
                            to.Add(m.Name);
                }
            _pushAll = false;
            PushGuilds.Clear();
            HashSet<string> online = ServerPlayers.OnlineNames();
            // Guild members are gathered from the roster, so recipients are filtered down to those
            // online.
            foreach (string n in to.Where(online.Contains))
                PushTo(n);
        }

        public static void PushTo(string name)
        {
            long peer = ServerPlayers.PeerOf(name);
            if (peer == 0 || ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, JsonConvert.SerializeObject(View(name)));
            FullSent++;
            // A full state makes any queued deltas for that player pointless, so they are dropped.
            DirtyFor.Remove(name);
        }

        // Progress of the changed quests to the players who added to them and to the watchers who can see
        // them, at most one delta package per DeltaEvery seconds each.
        private static void Deltas()
        {
            if (Changed.Count > 0)
            {
                HashSet<string> online = ServerPlayers.OnlineNames();
                foreach (GroupQuest q in Changed)
                {
                    // A changed quest goes to everyone who added to it, plus watchers. Watchers of
                    // a guild quest must be in that guild, while contributors get it whatever
                    // guild they are in now.
                    HashSet<string> to = new HashSet<string>(q.By.Keys, StringComparer.OrdinalIgnoreCase);
                    foreach (string n in online)
                    {
                        if (!to.Contains(n))
                        {
                            if (!Watchers.Contains(n))
                                continue;
                            if (!q.IsRealm)
                            {
                                Guild g = GuildServer.GuildOf(n);
                                if (!string.Equals(g?.Name, q.Guild, StringComparison.OrdinalIgnoreCase))
                                    continue;
                            }
                        }
                        HashSet<GroupQuest> dirty;
                        if (!DirtyFor.TryGetValue(n, out dirty))
                            DirtyFor[n] = dirty = new HashSet<GroupQuest>();
                        dirty.Add(q);
                    }
                }
                Changed.Clear();
            }
            if (DirtyFor.Count == 0 || ZRoutedRpc.instance == null)
                return;
            foreach (string n in DirtyFor.Keys.ToList())
            {
                float at;
                // A player who is still inside their DeltaEvery window keeps collecting changed
                // quests in DirtyFor until it passes, then gets them in one package.
                if (NextDelta.TryGetValue(n, out at) && Time.time < at)
                    continue;
                HashSet<GroupQuest> set = DirtyFor[n];
                // The dirty set is taken out before the peer lookup, so the queued changes of a
                // player with no peer are dropped rather than kept.
                DirtyFor.Remove(n);
                long peer = ServerPlayers.PeerOf(n);
                if (peer == 0)
                    continue;
                NextDelta[n] = Time.time + DeltaEvery;
                string parts = string.Join(";", set.Select(q => DeltaOf(q, n)).ToArray());
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, DeltaRpc, parts);
                DeltasSent++;
            }
        }

        private static string DeltaOf(GroupQuest q, string name)
        {
            // One delta part looks like "guild:id|progress|mine|participants|done". Parts are
            // joined with ";".
            return (q.IsRealm ? "realm:" : "guild:") + q.Id + "|" + q.Progress.ToString(CultureInfo.InvariantCulture)
                + "|" + q.Of(name).ToString(CultureInfo.InvariantCulture)
                + "|" + q.By.Count(kv => kv.Value >= q.Need).ToString(CultureInfo.InvariantCulture)
                + "|" + (q.Done ? "1" : "0");
        }

        private static void Tell(string name, string text)
        {
            long peer = ServerPlayers.PeerOf(name);
            if (peer != 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, MsgRpc, text);
        }

        private static void Announce(string text)
        {
            foreach (string n in ServerPlayers.OnlineNames())
                Tell(n, text);
        }

        // --- Guild renown ---

        // The rank a renown amount has earned: 0 "Unknown" to 7 "Legendary".
        public static int RenownRank(long renown)
        {
            // The highest threshold reached wins: 650 renown gives rank 3 "Respected", and any
            // amount below 100, negatives included, gives 0.
            int rank = 0;
            for (int i = 0; i < RenownAt.Length; i++)
                if (renown >= RenownAt[i])
                    rank = i;
            return rank;
        }

        public static long RenownOf(string guild) { long r; return _store != null && guild != null && _store.Renown.TryGetValue(guild.ToLowerInvariant(), out r) ? r : 0; }

        // --- What a player is shown ---

        public static GroupQuestView View(string name)
        {
            GroupQuestView v = new GroupQuestView
            {
                Enabled = Enabled,
                Now = Now,
                WeekEnd = WeekEnd,
                Week = _store?.Week ?? "",
            };
            if (_store == null || !Enabled)
                return v;
            int level = Math.Max(1, ReputationServer.LevelOf(name));
            Guild g = GuildServer.GuildOf(name);
            if (g != null)
            {
                v.Guild = g.Name;
                v.Renown = RenownOf(g.Name);
                int rank = RenownRank(v.Renown);
                v.RenownRank = RenownNames[rank];
                // At the top rank there is no next threshold, and 0 is sent instead.
                v.RenownNext = rank + 1 < RenownAt.Length ? RenownAt[rank + 1] : 0;
                int done;
                v.GuildDone = _store.GuildDone.TryGetValue(g.Name.ToLowerInvariant(), out done) ? done : 0;
                // Viewing the state may draw the guild's set for the week.
                v.GuildQuests = GuildSet(g).Select(q => ViewOf(q, name, level)).ToList();
            }
            v.RealmQuests = _store.Realm.Select(q => ViewOf(q, name, level)).ToList();
            long now = Now;
            // This player's buffs: their own (realm quests) and their guild's (guild quests).
            v.Buffs = _store.Buffs
                .Where(b => b.Until > now && ((g != null && string.Equals(b.Guild, g.Name, StringComparison.OrdinalIgnoreCase)) || ServerPlayers.Same(b.Player, name)))
                .Select(b => new GroupQuestView.B { Kind = b.Kind, Pct = b.Pct, Until = b.Until, Source = b.Source })
                .ToList();
            foreach (GroupTitle t in _store.Titles.Where(t => t.Until > now))
                v.Titles[t.Name] = t.Title;
            return v;
        }

        private static GroupQuestView.Q ViewOf(GroupQuest q, string name, int level)
        {
            long mine = q.Of(name);
            List<string> rw = new List<string>();
            rw.Add(Economy.Format((long)Math.Round(Economy.QuestReward(level) * q.GoldQuests), false) + " and "
                + Mathf.RoundToInt(q.XpLevels * 100) + "% of a level");
            if (!string.IsNullOrEmpty(q.Buff) && q.BuffPct > 0)
                rw.Add("+" + q.BuffPct.ToString("0") + "% " + BuffWord(q.Buff) + " for " + q.BuffHours.ToString("0") + " h ("
                    + (q.IsRealm ? "everyone who took part" : "the whole guild") + ")");
            if (q.Renown > 0)
                rw.Add("+" + q.Renown + " guild renown");
            if (!string.IsNullOrEmpty(q.TitleTop))
                rw.Add("top 3: the title \"" + q.TitleTop + "\" for a week");
            return new GroupQuestView.Q
            {
                Id = (q.IsRealm ? "realm:" : "guild:") + q.Id,
                Scope = q.Scope,
                Title = q.Title,
                Text = q.Text,
                Label = q.Label,
                Goal = q.Goal,
                Progress = q.Progress,
                Mine = mine,
                Need = q.Need,
                Done = q.Done,
                Participant = mine >= q.Need,
                HandIn = q.HandIn,
                Participants = q.By.Count(kv => kv.Value >= q.Need),
                Top = q.By.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(3).ToList(),
                Rewards = string.Join(",  ", rw.ToArray()),
            };
        }

        // --- Requests ---

        private static void RPC_Request(long sender, string op, string arg)
        {
            if (_store == null)
                return;
            string name = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(name))
                return;
            try
            {
                switch (op)
                {
                    case "state":
                        EnsureWeek();
                        PushTo(name);
                        break;
                    case "watch":
                        if (arg == "1")
                            Watchers.Add(name);
                        else
                            Watchers.Remove(name);
                        break;
                    case "claim":
                    {
                        long id;
                        List<GroupReward> list;
                        GroupReward claimed = null;
                        // A claim removes the reward by id and saves at once. An unknown or
                        // already-claimed id changes nothing.
                        if (long.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                            && _store.Pending.TryGetValue(name, out list)
                            && (claimed = list.FirstOrDefault(r => r.Id == id)) != null && list.RemoveAll(r => r.Id == id) > 0)
                        {
                            // The reward's coin is paid once, when the claim takes it out of Pending.
                            CharacterServer.Credit(name, claimed.Copper, 0, 0);
                            EconomyTelemetry.Count("guildQuest", claimed.Copper, name);
                            // The resend timestamp is dropped with the reward so LastSent doesn't
                            // keep claimed ids.
                            LastSent.Remove(id);
                            if (list.Count == 0)
                                _store.Pending.Remove(name);
                            SaveNow();
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }

        public static object Status(string name = null)
        {
            if (_store == null)
                return null;
            return new
            {
                Enabled,
                Week = _store.Week,
                WeekEnd,
                Offset = TestWeekOffset,
                Realm = _store.Realm,
                Guilds = _store.Guilds,
                Renown = _store.Renown,
                GuildDone = _store.GuildDone,
                Buffs = _store.Buffs,
                Titles = _store.Titles,
                Pending = _store.Pending.ToDictionary(kv => kv.Key, kv => kv.Value),
                Held = Held.ToArray(),
                Watched = _gatherItems.Values.ToArray(),
                Watchers = Watchers.ToArray(),
                FullPushes = FullSent,
                DeltaPushes = DeltasSent,
                Dirty = DirtyFor.Keys.ToArray(),
                Caps = name == null ? null : new[] { "kill", "gather", "dungeon", "bounty", "quest", "worldevent", "deliver", "handin" }
                    .ToDictionary(k => k, k => new { Used = CapUsed(name, k), Cap = CapOf(k) }),
                View = name == null ? null : View(name),
                Notes = Notes.Skip(Math.Max(0, Notes.Count - 40)).ToArray(),
                Log = _store.Log.Skip(Math.Max(0, _store.Log.Count - 20)).ToArray(),
            };
        }

        // --- Testing ---

        // Has the next tick push the full state to everyone connected, without waiting on its
        // two-second gates.
        public static void PushNow()
        {
            _pushAll = true;
            _nextPush = 0f;
            _nextTick = 0f;
        }

        public static void SetWeekOffset(int offset) { TestWeekOffset = offset; EnsureWeek(); }

        // Rebuilds one guild's set (guild = null for the realm's) from the named quest definitions, so a
        // test doesn't depend on what the week's draw rolled.
        public static string ForceSet(string guild, List<string> ids, long goal)
        {
            if (_store == null)
                return "not running";
            EnsureWeek();
            Guild g = string.IsNullOrEmpty(guild) ? null : GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guild, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(guild) && g == null)
                return "no such guild";
            List<GroupQuest> list = new List<GroupQuest>();
            foreach (string id in ids)
            {
                GroupQuestDef d = GroupQuestData.Get(g == null, id);
                if (d == null)
                    return "no such quest: " + id;
                GroupQuest q = Make(d, g);
                if (goal > 0)
                {
                    q.Goal = goal;
                    // A forced goal sets Need from the definition's minimum alone, capped at the
                    // goal. The MinSharePercent setting is not applied here.
                    q.Need = Math.Min(goal, Math.Max(1, d.minContribution));
                }
                list.Add(q);
            }
            if (g == null)
                _store.Realm = list;
            else
                _store.Guilds[g.Name.ToLowerInvariant()] = list;
            RebuildGather();
            SaveNow();
            _pushAll = true;
            _nextPush = 0f;
            return null;
        }

        // Reward ids count up from the clock in milliseconds times 16, so ids given before a restart
        // don't repeat.
        private static long NewRewardId()
        {
            // The floor rises by 16 per millisecond, so up to 16 ids a millisecond stay ahead of
            // the clock. Beyond that the counter runs ahead of the floor and ids still only go up.
            long floor = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 16;
            if (_store.NextRewardId < floor)
                _store.NextRewardId = floor;
            return _store.NextRewardId++;
        }

        private static string _snapshot;

        // Parks the live quests, rewards and buffs so a test can drive new ones, then put back.
        public static void Snapshot()
        {
            _snapshot = _store == null ? null : JsonConvert.SerializeObject(_store);
        }

        public static bool Restore()
        {
            if (_snapshot == null || _store == null)
                return false;
            long nextId = _store.NextRewardId;
            _store = JsonConvert.DeserializeObject<GroupQuestStore>(
                _snapshot, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new GroupQuestStore();
            // Reward ids handed out during the test stay used, so the next id never goes back
            // below them.
            _store.NextRewardId = Math.Max(_store.NextRewardId, nextId);
            _snapshot = null;
            TestWeekOffset = 0;
            Held.Clear();
            TestCaps.Clear();
            Caps.Clear();
            RebuildGather();
            SaveNow();
            _pushAll = true;
            _nextPush = 0f;
            return true;
        }

        // Forgets a player's per-hour counts (or everyone's, when no name is given).
        public static void ResetCaps(string name)
        {
            if (string.IsNullOrEmpty(name))
                Caps.Clear();
            else
                Caps.Remove(name);
        }
    }
}
