using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.Currency;

namespace ValheimMMO.Events
{
    /// <summary>
    /// Seasonal events read from <c>assets/events.json</c> and <c>festivals.json</c> beside it: festival
    /// quests cloned per season (<c>event_{id}_{season}_{quest}</c>), festival goods, cosmetic rewards,
    /// notices and a New Year countdown with fireworks. The server decides from the UTC date (or
    /// <c>[Events] Force</c>) which events run and tells every client.
    /// </summary>
    public static class SeasonalEvents
    {
        /// <summary>Event quest ids carry this so tools and the migration can find them.</summary>
        public const string QuestPrefix = "event_";

        /// <summary>Routed RPC names: the server's state and notices to clients, and a client's ask for the state.</summary>
        public const string StateRpc = "ValheimMMO_Event";
        public const string AskRpc = "ValheimMMO_EventAsk";

        public const string NoFaction = "none";
        public const int GraceDays = 1;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _force;
        public static EventFile Data = new EventFile();
        public static int Version { get; private set; }
        public static string LastNotice { get; private set; }

        #region Settings

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Events", "Enabled", true,
                "Seasonal events (Yule Festival, Midsummer, Easter, Oktoberfest...): camp decorations, festival quests, festival goods and cosmetic rewards on the days in events.json and festivals.json (UTC); several can run at once");
            _force = ServerConfig.Bind(config, "Events", "Force", "",
                "Empty: events run on their days. Event ids (yule, midsummer; several with commas): those run now whatever the date (testing). off: no event at all");
            // Changing either setting recomputes at once and resends to every client.
            _force.SettingChanged += (s, e) => { _nextCompute = 0f; Retell(); };
            _enabled.SettingChanged += (s, e) => { _nextCompute = 0f; Retell(); };
        }

        /// <summary>Load <c>assets/events.json</c> plus <c>festivals.json</c> next to it. Missing or broken
        /// means no events from that file, logged as an error.</summary>
        public static void Load(string path)
        {
            try { Data = JsonConvert.DeserializeObject<EventFile>(DataFiles.Text(path) ?? "{}") ?? new EventFile(); }
            catch (Exception ex) { Plugin.Log.LogError($"Failed to load {path}: {ex.Message}"); Data = new EventFile(); }
            if (Data.events == null) Data.events = new List<EventDef>();
            if (Data.cosmetics == null) Data.cosmetics = new List<EventCosmetic>();
            // the calendar feast file: its events are added unless events.json already has one with that id
            string feasts = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? "", "festivals.json");
            try
            {
                EventFile f = JsonConvert.DeserializeObject<EventFile>(DataFiles.Text(feasts) ?? "{}");
                // events.json wins: a festivals.json event whose id is already present is skipped.
                // The id match here is exact, while Get ignores case.
                if (f?.events != null) Data.events.AddRange(f.events.Where(e => e != null && !Data.events.Any(x => x.id == e.id)));
                // Cosmetics are all added. RegisterCosmetics replaces by id, so with the same id
                // the later entry wins.
                if (f?.cosmetics != null) Data.cosmetics.AddRange(f.cosmetics.Where(c => c != null));
            }
            catch (Exception ex) { Plugin.Log.LogError($"Failed to load {feasts}: {ex.Message}"); }
            // an id with an underscore would break splitting the quest id "event_{id}_{season}_{key}"
            Data.events.RemoveAll(e => e == null || string.IsNullOrEmpty(e.id) || e.id.Contains("_"));
            foreach (EventDef e in Data.events)
            {
                if (e.quests == null) e.quests = new List<QuestDef>();
                if (e.decorations == null) e.decorations = new List<EventDecor>();
                if (e.vendor == null) e.vendor = new List<VendorItem>();
                // Every event lasts at least one day.
                if (e.days < 1) e.days = 1;
                // A quest without an id could not form an event quest id, so it is dropped.
                e.quests.RemoveAll(q => q == null || string.IsNullOrEmpty(q.id));
            }
            RegisterCosmetics();
            // Cached clones were built from the old definitions and must not outlive a reload.
            Made.Clear();
            _nextCompute = 0f;
            Version++;
            Plugin.Log.LogInfo($"Loaded {Data.events.Count} seasonal events ({string.Join(", ", Data.events.Select(e => e.id).ToArray())})");
        }

        /// <summary>
        /// Add the festival cosmetics to the catalog as earned cosmetics, replacing any with the same id.
        /// </summary>
        private static void RegisterCosmetics()
        {
            foreach (EventCosmetic c in Data.cosmetics)
            {
                if (c == null || string.IsNullOrEmpty(c.id)) continue;
                // Any kind other than "Trail" (in any case) becomes an Effect.
                CosmeticKind kind = string.Equals(c.kind, "Trail", StringComparison.OrdinalIgnoreCase) ? CosmeticKind.Trail : CosmeticKind.Effect;
                CosmeticCatalog.All.RemoveAll(d => d.Id == c.id);
                CosmeticCatalog.All.Add(new CosmeticDef
                {
                    Id = c.id, Name = c.name ?? c.id, Description = c.description ?? "", Icon = c.icon ?? "Feathers",
                    Slot = kind == CosmeticKind.Trail ? CosmeticSlot.Aura : CosmeticSlot.Particles,
                    Source = CosmeticSource.Earned, Kind = kind,
                    ColorA = ParseColor(c.colorA, Color.white), ColorB = ParseColor(c.colorB ?? c.colorA, Color.white),
                });
            }
        }

        private static Color ParseColor(string s, Color fallback)
            => string.IsNullOrEmpty(s) || !ColorUtility.TryParseHtmlString(s, out Color c) ? fallback : c;

        #endregion

        #region Which event runs when

        public static EventDef Get(string id)
            => id == null ? null : Data.events.FirstOrDefault(e => string.Equals(e.id, id, StringComparison.OrdinalIgnoreCase));

        public static bool Enabled => _enabled == null || _enabled.Value;
        public static string Force => (_force?.Value ?? "").Trim().ToLowerInvariant();

        /// <summary>A MM-DD date from the event file.</summary>
        public static bool TryMonthDay(string s, out int month, out int day)
            => FestivalDates.TryMonthDay(s, out month, out day);

        /// <summary>True when the event's days move with another feast, so they come from the date calculation.</summary>
        public static bool Movable(EventDef e) => !string.IsNullOrEmpty(e?.rule);

        /// <summary>True when the event's date range crosses New Year's Eve.</summary>
        public static bool Wraps(EventDef e)
            => !Movable(e) && TryMonthDay(e.start, out int sm, out int sd) && TryMonthDay(e.end, out int em, out int ed) && em * 100 + ed < sm * 100 + sd;

        /// <summary>
        /// Day 1 (midnight UTC) and the day after the festival's last day, for the year the festival starts in.
        /// </summary>
        public static bool WindowOf(EventDef e, int year, out DateTime first, out DateTime endExclusive)
        {
            first = endExclusive = DateTime.MinValue;
            return e != null && FestivalDates.TryWindow(e.start, e.end, e.rule, e.table, e.offset, e.days, year, out first, out endExclusive);
        }

        /// <summary>
        /// One event's runs that overlap a window, ordered by their first day.
        /// </summary>
        public static List<Span> Spans(EventDef e, DateTime from, DateTime to)
        {
            List<Span> list = new List<Span>();
            // One year either side is scanned so a run that starts the year before `from`
            // (crossing New Year) or just after `to` is still found.
            for (int y = from.Year - 1; y <= to.Year + 1; y++)
            {
                if (!WindowOf(e, y, out DateTime first, out DateTime end)) continue;
                // Half-open overlap: a run counts when it starts before `to` and ends after
                // `from`. Two years giving the same first day are kept once.
                if (first >= to || end <= from || list.Any(x => x.First == first)) continue;
                list.Add(new Span { Def = e, First = first, EndExclusive = end, Season = first.Year });
            }
            return list.OrderBy(x => x.First).ToList();
        }

        /// <summary>True when one event's UTC date falls in its calendar range, and the season it belongs to.</summary>
        public static bool InCalendar(EventDef e, DateTime utc, out int season)
        {
            season = 0;
            if (e == null) return false;
            // today's year plus the one before: Jan 1 still counts as last year's New Year festival
            for (int y = utc.Year; y >= utc.Year - 1; y--)
                if (WindowOf(e, y, out DateTime first, out DateTime end) && utc >= first && utc < end) { season = first.Year; return true; }
            return false;
        }

        /// <summary>The newest season this event <i>started</i> in. A forced event can be looked at
        /// outside its days.</summary>
        public static int LastSeason(EventDef e, DateTime utc)
        {
            // Looks up to two years back for the newest run that has already started. If none has,
            // this year stands in.
            for (int y = utc.Year; y >= utc.Year - 2; y--)
                if (WindowOf(e, y, out DateTime first, out _) && first <= utc) return first.Year;
            return utc.Year;
        }

        /// <summary>When a given season ends (midnight UTC); <see cref="DateTime.MinValue"/> if it isn't this event's.</summary>
        public static DateTime EndOf(EventDef e, int season)
        {
            // The season is the year of the first day, which can differ from the year passed to
            // WindowOf. So every nearby year is tried and matched by first.Year.
            for (int y = season - 1; y <= season + 1; y++)
                if (WindowOf(e, y, out DateTime first, out DateTime end) && first.Year == season) return end;
            return DateTime.MinValue;
        }

        public class Running
        {
            public EventDef Def;
            public int Season;
            public DateTime Ends;
            public bool Forced;
        }

        public class Span
        {
            public EventDef Def;
            public DateTime First;
            public DateTime EndExclusive;
            public int Season;
            public DateTime Last => EndExclusive.AddDays(-1);
        }

        /// <summary>
        /// The events running now: the calendar picks any event whose date range covers today (several at
        /// once), and <c>[Events] Force</c> with one or several comma-separated ids runs those instead.
        /// </summary>
        public static List<Running> ComputeAll(DateTime utc)
        {
            List<Running> found = new List<Running>();
            if (!Enabled) return found;
            string force = Force;
            // "none" turns every event off just like "off".
            if (force == "off" || force == NoFaction) return found;
            if (force.Length > 0)
            {
                foreach (string part in force.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    EventDef forced = Get(part);
                    if (forced == null || found.Any(r => r.Def == forced)) continue;
                    bool inside = InCalendar(forced, utc, out int s);
                    // A forced event outside its days gets its most recent season. Its end may
                    // then lie in the past, so UntilText gives null and the log says "turned off".
                    found.Add(new Running { Def = forced, Season = inside ? s : LastSeason(forced, utc), Ends = EndOf(forced, inside ? s : LastSeason(forced, utc)), Forced = true });
                }
                // When none of the forced ids exists the calendar decides. The warning goes out
                // once per distinct Force value, not every second.
                if (found.Count > 0) return found;
                if (_warnedForce != force)
                {
                    _warnedForce = force;
                    Plugin.Log.LogWarning($"Events: [Events] Force '{force}' is no event (one of " + string.Join(", ", Data.events.Select(e => e.id).ToArray()) + ", or off); using the calendar");
                }
            }
            foreach (EventDef e in Data.events)
                if (InCalendar(e, utc, out int s)) found.Add(new Running { Def = e, Season = s, Ends = EndOf(e, s) });
            return found;
        }

        /// <summary>The first event running at the given time.</summary>
        public static Running Compute(DateTime utc) => ComputeAll(utc).FirstOrDefault();

        private static List<Running> _computed = new List<Running>();
        private static float _nextCompute;
        private static string _warnedForce;
        private static readonly Dictionary<long, string> Told = new Dictionary<long, string>();
        private static ZRoutedRpc _serverRegisteredOn;
        private static ZRoutedRpc _registeredOn;
        private static float _nextTell;
        private static float _retellAt;
        private static float _nextClient;
        private static List<Running> _told = new List<Running>();

        /// <summary>Everything current, recomputed once a second on the server; clients get told which events run.</summary>
        public static List<Running> RunningNow
        {
            get
            {
                // With no ZNet (main menu) this counts as the server and computes from the local
                // clock.
                bool client = ZNet.instance != null && !ZNet.instance.IsServer();
                if (!client && Time.realtimeSinceStartup >= _nextCompute)
                {
                    // At most once a second. Setting _nextCompute to 0 (Bind, Load, Retell) forces
                    // the next read to recompute.
                    _nextCompute = Time.realtimeSinceStartup + 1f;
                    List<Running> now = ComputeAll(DateTime.UtcNow);
                    // Version only moves when the signature (id, season, forced) changes. A new
                    // end date alone changes nothing.
                    if (Sig(now) != Sig(_computed))
                    {
                        if (ZNet.instance != null)
                            Plugin.Log.LogInfo(now.Count == 0 ? "Events: no event runs now" : "Events: running " + string.Join(", ", now.Select(r => $"{r.Def.name} (season {r.Season}{(r.Forced ? ", forced" : "")}, until {UntilText(r) ?? "turned off"})").ToArray()));
                        Version++;
                    }
                    _computed = now;
                }
                // A client always shows what the server told it, never its own calendar.
                return client ? _told : _computed;
            }
        }

        public static Running Current => RunningNow.FirstOrDefault();
        public static bool IsRunning(string eventId) => RunningNow.Any(r => string.Equals(r.Def.id, eventId, StringComparison.OrdinalIgnoreCase));

        /// <summary>The client got the server's word this session.</summary>
        public static bool Heard => _heard;
        private static bool _heard;
        private static float _nextAsk;

        /// <summary>
        /// Forced is part of the signature, so forcing or releasing a calendar event bumps Version
        /// and resends to clients.
        /// </summary>
        private static string Sig(Running r) => r == null ? "" : r.Def.id + "/" + r.Season + (r.Forced ? "/forced" : "");

        private static string Sig(List<Running> list)
            => list == null ? "" : string.Join("|", list.Select(Sig).ToArray());

        /// <summary>
        /// Shows the last day, the day before Ends. Ends Jan 7 gives "Jan 6". It is null with no
        /// end or once the end has passed.
        /// </summary>
        public static string UntilText(Running r)
            => r == null || r.Ends == DateTime.MinValue || DateTime.UtcNow >= r.Ends ? null
               : r.Ends.AddDays(-1).ToString("MMM d", CultureInfo.InvariantCulture);

        #endregion

        #region Quest ids

        public static string QuestId(string eventId, int season, string key)
            => QuestPrefix + eventId + "_" + season.ToString(CultureInfo.InvariantCulture) + "_" + key;

        public static bool IsEventQuest(string id) => id != null && id.StartsWith(QuestPrefix, StringComparison.Ordinal);

        /// <summary>Split an event quest id into event, season and the quest's own id; false if it isn't one.</summary>
        public static bool Parse(string id, out string eventId, out int season, out string key)
        {
            eventId = key = null;
            season = 0;
            if (!IsEventQuest(id)) return false;
            string rest = id.Substring(QuestPrefix.Length);
            int first = rest.IndexOf('_');
            int second = first <= 0 ? -1 : rest.IndexOf('_', first + 1);
            // The event id must be non-empty (first > 0) and the key must be non-empty. The key
            // takes everything after the second underscore, so it may hold underscores of its own.
            // Example: "event_yule_2024_gift_box" gives event "yule", season 2024 and key
            // "gift_box".
            if (second < 0 || second == rest.Length - 1) return false;
            eventId = rest.Substring(0, first);
            key = rest.Substring(second + 1);
            string year = rest.Substring(first + 1, second - first - 1);
            // The season must be exactly four plain digits (NumberStyles.None allows no sign or
            // spaces) and at least 2000, so "event_yule_24_x" and "event_yule_+2024_x" are not
            // event quests.
            return year.Length == 4 && int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out season)
                && season >= 2000;
        }

        /// <summary>A season's festival is open: it's running now, or it ended less than
        /// <see cref="GraceDays"/> ago (and events aren't switched off).</summary>
        public static bool SeasonOpen(EventDef e, int season)
        {
            if (e == null) return false;
            if (RunningNow.Any(r => r.Def == e && r.Season == season)) return true;
            // A forced run counts above. The grace day needs events on and Force other than "off" or "none".
            if (!Enabled || Force == "off" || Force == NoFaction) return false;
            DateTime end = EndOf(e, season);
            DateTime now = DateTime.UtcNow;
            // The grace day runs from the end to one day after it. Ends Jan 7 00:00 keeps the
            // season open until Jan 8 00:00.
            return end != DateTime.MinValue && now >= end && now < end.AddDays(GraceDays);
        }

        #endregion

        #region Offered quests

        /// <summary>True when an event quest can be offered now: its event runs in that season.</summary>
        public static bool Offered(string id)
            => Parse(id, out string ev, out int season, out _) && RunningNow.Any(r => string.Equals(ev, r.Def.id, StringComparison.OrdinalIgnoreCase) && season == r.Season);

        #endregion


        #region Event quests

        /// <summary>The quest an event quest id names, cloned for its season. Null once the festival's over.</summary>
        public static QuestDef Quest(string id)
        {
            if (!Parse(id, out string ev, out int season, out string key)) return null;
            EventDef e = Get(ev);
            QuestDef src = e?.quests.FirstOrDefault(q => q.id == key);
            // The season must still be open. A null here is what makes Prune drop the player's
            // quest.
            if (src == null || !SeasonOpen(e, season)) return null;
            return Make(e, season, src);
        }

        public static IEnumerable<QuestDef> ForNpc(string npcId)
        {
            foreach (Running r in RunningNow)
                foreach (QuestDef q in r.Def.quests)
                    if ((string.IsNullOrEmpty(q.npc) ? r.Def.npc : q.npc) == npcId)
                        yield return Make(r.Def, r.Season, q);
        }

        private static readonly Dictionary<string, QuestDef> Made = new Dictionary<string, QuestDef>();

        private static QuestDef Make(EventDef e, int season, QuestDef src)
        {
            string id = QuestId(e.id, season, src.id);
            if (Made.TryGetValue(id, out QuestDef cached)) return cached;
            // The cache is emptied wholesale past 256 entries rather than trimmed.
            if (Made.Count > 256) Made.Clear();
            // The JSON round trip makes a separate copy, so the changes below don't touch the
            // definition in the event file.
            cached = JsonConvert.DeserializeObject<QuestDef>(JsonConvert.SerializeObject(src));
            cached.id = id;
            cached.npc = string.IsNullOrEmpty(src.npc) ? e.npc : src.npc;
            // Prerequisites point at the same event and season, so a chain never leans on last
            // year's quests.
            cached.requires = (src.requires ?? new List<string>()).Select(r => QuestId(e.id, season, r)).ToList();
            // no faction reputation unless the quest names a faction
            if (string.IsNullOrEmpty(cached.repFaction)) cached.repFaction = NoFaction;
            // Event quests are never automatic and give no XP, items, gear or choice. Only
            // rewardGold is left, and the finale pays in a cosmetic and an achievement.
            cached.auto = false;
            cached.rewardXp = 0;
            cached.xpLevels = 0f;
            cached.rewardItems = new List<ItemReward>();
            cached.rewardGear = new List<GearReward>();
            cached.rewardChoice = new List<string>();
            Made[id] = cached;
            return cached;
        }

        #endregion

        #region The season's finale

        /// <summary>The event an event quest belongs to, even once it's past.</summary>
        public static EventDef EventOf(string questId)
            => Parse(questId, out string ev, out _, out _) ? Get(ev) : null;

        /// <summary>The season's quests, by the id a stage asks for.</summary>
        public static List<string> ChainIds(EventDef e, int season)
            => e.quests.Select(q => QuestId(e.id, season, q.id)).ToList();

        /// <summary>The reward line for an event quest: its gold, plus the event's cosmetic and achievement
        /// on the last quest of the chain.</summary>
        public static string RewardText(QuestDef q)
        {
            List<string> bits = new List<string>();
            if (q.rewardGold > 0) bits.Add(Economy.Format(q.rewardGold, false));
            EventDef e = EventOf(q.id);
            // The finale is the last quest in the file's order. Only its line names the cosmetic
            // and achievement.
            if (e != null && Parse(q.id, out _, out _, out string key) && e.quests.Count > 0 && e.quests[e.quests.Count - 1].id == key)
            {
                CosmeticDef c = CosmeticCatalog.Get(e.cosmetic);
                if (c != null) bits.Add(c.Name + " (cosmetic)");
                Achievements.Def a = Achievements.All.FirstOrDefault(x => x.id == e.achievement);
                if (a != null) bits.Add("the " + a.name + " achievement");
            }
            return "Reward: " + (bits.Count > 0 ? string.Join(", ", bits.ToArray()) : "the camp's thanks");
        }

        /// <summary>Called for every festival quest turned in; quietly does nothing until the whole
        /// chain of the season is done.</summary>
        public static void OnTurnedIn(Player player, QuestDef q)
        {
            if (player == null || q == null || !Parse(q.id, out string ev, out int season, out _)) return;
            EventDef e = Get(ev);
            if (e == null) return;
            QuestState st = QuestState.Get(player);
            // Nothing happens until every quest of this event and season is in the player's done
            // list.
            if (!ChainIds(e, season).All(st.Done.Contains)) return;
            Achievements.Reach(player, "event:" + e.id, 1);
            // The cosmetic is left out of the message when CharacterClient.Legacy and
            // CharacterClient.Active are both true.
            CosmeticDef reward = CharacterClient.Legacy && CharacterClient.Active ? null : CosmeticCatalog.Get(e.cosmetic);
            string msg = e.name + ": every festival quest done!" + (reward != null ? " The " + reward.Name + " is yours: Collection tab, Cosmetics." : "");
            Toast.Show(msg, Theme.GoldBright, 6f);
            PartyChat.Show(null, msg, "#e8c872", "Event");
            if (CharacterClient.Active) CharacterClient.SaveNow();
        }

        #endregion

        #region What shows while one runs (client)

        /// <summary>Called every frame on the client: ask the server for the state, announce events that
        /// begin or end, whisper, and drop a festival's quests once it's over.</summary>
        public static void ClientTick()
        {
            // Without ZNet the session is over. Everything is reset so the next world asks again
            // and gives a login notice.
            if (ZNet.instance == null) { _heard = false; _told = new List<Running>(); _noticeFor = null; _lastSigs = null; _fireworksUntil = 0f; }
            // register again whenever the routed RPC instance changes (a new world or connection)
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(StateRpc, RPC_State);
                // A new RPC instance means a new connection, so the server's word has to be heard
                // again.
                _heard = false;
                _told = new List<Running>();
            }
            bool client = ZNet.instance != null && !ZNet.instance.IsServer();
            if (client && !_heard && Time.realtimeSinceStartup >= _nextAsk)
            {
                // The client asks again every 5 s until an answer arrives.
                _nextAsk = Time.realtimeSinceStartup + 5f;
                ZNetPeer peer = ZNet.instance.GetServerPeer();
                if (peer != null && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AskRpc);
            }
            Player p = Player.m_localPlayer;
            // Resetting here restarts the 4 s login delay at the next spawn.
            if (p == null) { _spawnedAt = 0f; return; }
            // Fireworks run every frame, ahead of the once-a-second throttle below.
            FireworksTick(p);
            if (_spawnedAt <= 0f) _spawnedAt = Time.time;
            if (Time.time < _nextClient) return;
            _nextClient = Time.time + 1f;
            // Until the server's word arrives _told is empty, so a client must not announce or
            // prune yet. Otherwise every festival quest would look over and be dropped.
            if (client && !_heard) return;
            // A new ZNet instance is a new session: what runs is announced again as a login
            // notice.
            if (_noticeFor != ZNet.instance) { _noticeFor = ZNet.instance; _lastSigs = null; }
            List<Running> now = RunningNow;
            // a few seconds after spawning, what already runs is announced as a login notice; after that,
            // each event that begins is announced and each one that ends is said goodbye to
            if (Time.time - _spawnedAt >= 4f)
            {
                HashSet<string> now_sigs = new HashSet<string>(now.Select(Key));
                if (_lastSigs == null)
                {
                    foreach (Running r in now) Announce(r, true);
                    _lastSigs = now_sigs;
                }
                else if (!_lastSigs.SetEquals(now_sigs))
                {
                    foreach (Running r in now) if (!_lastSigs.Contains(Key(r))) Announce(r, false);
                    foreach (string gone in _lastSigs) if (!now_sigs.Contains(gone)) Ended(gone);
                    _lastSigs = now_sigs;
                }
                Whisper(now);
            }
            // Pruning waits while quest state is loading, or quests not yet read back could be
            // judged stale.
            if (!QuestState.Loading) Prune(p);
        }

        /// <summary>Now and then one of a running event's whisper lines as a toast: the first after
        /// 40 to 120 seconds, then every four to seven minutes.</summary>
        private static readonly Dictionary<string, float> NextWhisper = new Dictionary<string, float>();

        private static void Whisper(List<Running> runs)
        {
            foreach (Running r in runs)
            {
                if (r.Def.whispers == null || r.Def.whispers.Count == 0) continue;
                // The first sight of an event only schedules its first line, 40 to 120 s out.
                if (!NextWhisper.TryGetValue(r.Def.id, out float at)) { NextWhisper[r.Def.id] = Time.time + UnityEngine.Random.Range(40f, 120f); continue; }
                if (Time.time < at) continue;
                NextWhisper[r.Def.id] = Time.time + UnityEngine.Random.Range(240f, 420f);
                string line = r.Def.whispers[UnityEngine.Random.Range(0, r.Def.whispers.Count)];
                Toast.Show(r.Def.name + ": " + line, Theme.GoldBright, 6f);
                LastNotice = r.Def.name + ": " + line;
            }
        }

        /// <summary>
        /// Unlike Sig this leaves out forced, so forcing an event that already runs in the same
        /// season is not announced again.
        /// </summary>
        private static string Key(Running r) => r.Def.id + "/" + r.Season;
        private static void Announce(Running r, bool login)
        {
            // "{until}" in the event's own text becomes the last day, or "further notice" when
            // there is no end.
            string body = !string.IsNullOrEmpty(r.Def.announce) ? r.Def.announce.Replace("{until}", UntilText(r) ?? "further notice") : DefaultAnnounce(r);
            string what = login ? "Event: " + r.Def.name : "The " + r.Def.name + " has begun!";
            string until = UntilText(r);
            Toast.Show(what + (until != null ? " (until " + until + ")" : ""), Theme.GoldBright, 8f);
            PartyChat.Show(null, $"<b>{what}</b> {body}", "#e8c872", "Event");
            LastNotice = what + " " + body;
            Plugin.Log.LogInfo($"Events: notice shown ({r.Def.id}, season {r.Season})");
        }

        private static string DefaultAnnounce(Running r)
        {
            string until = UntilText(r);
            NpcDef npc = QuestManager.Npc(r.Def.npc);
            string quests = npc == null ? "" : " " + npc.name + " at the " + (Camps.Get(string.IsNullOrEmpty(npc.camp) ? "starter" : npc.camp)?.Name ?? "Meadows Camp") + " has festival quests.";
            string whose = string.IsNullOrEmpty(r.Def.holiday) ? "" : " (" + r.Def.holiday + ")";
            return (until != null ? "The camps celebrate" + whose + " until " + until + "." : "The camps celebrate" + whose + ".") + quests + " Press the calendar key for the festival days.";
        }

        private static void Ended(string sig)
        {
            string id = sig.Split('/')[0];
            EventDef e = Get(id);
            if (e == null) return;
            string msg = "The " + e.name + " is over. Thank you for celebrating!";
            Toast.Show(msg, Theme.GoldBright, 6f);
            PartyChat.Show(null, msg, "#e8c872", "Event");
            LastNotice = msg;
        }

        // effect prefabs tried for a firework burst, starting at a random one; the first that exists is used
        private static readonly string[] BurstFx = { "vfx_Fireworks", "vfx_BombBlob_explode_lava", "vfx_BombBlob_explode_frost", "fx_chainlightning_hit", "vfx_ColdBall_Hit", "vfx_spawn" };
        private static GameObject _loadedBurst;
        private static bool _burstSearched;
        private static Material _sparkMat;
        private static float _spawnedAt;
        private static object _noticeFor;
        private static HashSet<string> _lastSigs;
        private static float _fireworksUntil;
        private static float _nextBurst;
        public static int Bursts;

        private static void FireworksTick(Player p)
        {
            // Bursts only come while the New Year window set by OnCount lasts, 0.35 to 1.1 s
            // apart.
            if (Time.time > _fireworksUntil || ZNetScene.instance == null || Time.time < _nextBurst) return;
            _nextBurst = Time.time + UnityEngine.Random.Range(0.35f, 1.1f);
            // only prefabs without a ZNetView, so the burst stays a local effect
            GameObject fx = null;
            // Starting at a random entry varies which effect is used when several exist.
            int start = UnityEngine.Random.Range(0, BurstFx.Length);
            for (int i = 0; i < BurstFx.Length && fx == null; i++)
            {
                GameObject g = ZNetScene.instance.GetPrefab(BurstFx[(start + i) % BurstFx.Length]);
                if (g != null && g.GetComponent<ZNetView>() == null) fx = g;
            }
            if (fx == null) fx = LoadedBurst();
            // a random spot in a ring around and above the player
            float a = UnityEngine.Random.value * Mathf.PI * 2f, r = UnityEngine.Random.Range(18f, 45f);
            // Example ring: 18 to 45 m out and 28 to 55 m up from the player.
            Vector3 at = p.transform.position + new Vector3(Mathf.Cos(a) * r, UnityEngine.Random.Range(28f, 55f), Mathf.Sin(a) * r);
            if (fx != null) UnityEngine.Object.Instantiate(fx, at, Quaternion.identity);
            else Spark(at);
            Bursts++;
        }

        /// <summary>One of the burst effects from the loaded assets, searched for once, for when the
        /// scene has none of them registered.</summary>
        private static GameObject LoadedBurst()
        {
            // The search runs once. _burstSearched stops a repeat scan of every loaded object when
            // none was found.
            if (_loadedBurst != null || _burstSearched) return _loadedBurst;
            _burstSearched = true;
            foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
                if (g != null && g.scene.handle == 0 && g.GetComponent<ZNetView>() == null && Array.IndexOf(BurstFx, g.name) >= 0 &&
                    g.GetComponentInChildren<ParticleSystem>(true) != null) { _loadedBurst = g; break; }
            return _loadedBurst;
        }

        private static void Spark(Vector3 at)
        {
            GameObject go = new GameObject("ValheimMMO_Firework");
            go.transform.position = at;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = 1.6f;
            m.startSpeed = 14f;
            m.startSize = 0.6f;
            m.gravityModifier = 0.4f;
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.8f, 0.3f), new Color(1f, 0.3f, 0.3f));
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // One burst of 90 particles and no steady emission. The object is destroyed after 4 s,
            // well past the 1.6 s lifetime.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 90) });
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.2f;
            // The spark material is made once and shared by every spark.
            go.GetComponent<ParticleSystemRenderer>().material = _sparkMat ?? (_sparkMat = new Material(Shader.Find("Sprites/Default")));
            UnityEngine.Object.Destroy(go, 4f);
        }

        #endregion

        #region Countdown to a new year

        /// <summary>The last second announced on the server, so each one goes out once.</summary>
        private static int _lastCount = -1;
        /// <summary>
        /// The instant being counted down to, UTC. <see cref="DateTime.MinValue"/> means the real
        /// midnight of the New Year; the test command points it a few seconds off so the count can be run.
        /// </summary>
        public static DateTime TestTurnOfYear = DateTime.MinValue;

        /// <summary>Run the count without waiting for midnight UTC: the New Year comes the given
        /// number of seconds from now.</summary>
        public static void TestCountdown(float seconds)
            => TestTurnOfYear = DateTime.UtcNow.AddSeconds(seconds);

        /// <summary>
        /// The server's count to midnight UTC while a New Year event runs: the numbers in the last ten
        /// seconds, then the New Year itself and the fireworks, sent to every ready peer and shown
        /// locally unless the server is dedicated.
        /// </summary>
        private static void CountdownTick()
        {
            // Outside a New Year event nothing counts, and the next count starts fresh.
            if (!RunningNow.Any(r => r.Def.fx == "newyear")) { _lastCount = -1; return; }
            DateTime now = DateTime.UtcNow;
            // After December the target is Jan 1 of this year, so in the first seconds of Jan 1
            // the time left is negative and still reaches 0. Example: at Dec 31 23:59:55 the
            // target is the next Jan 1 and 5 s are left.
            DateTime ny = TestTurnOfYear != DateTime.MinValue ? TestTurnOfYear : new DateTime(now.Year + (now.Month == 12 ? 1 : 0), 1, 1, 0, 0, 0, DateTimeKind.Utc);
            double left = (ny - now).TotalSeconds;
            // Counting only happens from 10 s before to 1.5 s after the turn. Leaving that window
            // resets _lastCount so a later count (a test) starts fresh.
            if (left > 10 || left < -1.5) { _lastCount = -1; return; }
            // Rounding up means a number shows for the whole second before it. 9.2 s left sends 10
            // and 0.3 s left sends 1. Anything at or past midnight sends 0, and _lastCount keeps 0
            // from going out twice before the window closes.
            int count = left <= 0 ? 0 : (int)Math.Ceiling(left);
            if (count == _lastCount) return;
            _lastCount = count;
            ZPackage pkg = new ZPackage();
            pkg.Write("count");
            pkg.Write(count);
            pkg.Write(ny.Year);
            if (ZNet.instance != null && ZRoutedRpc.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer.IsReady()) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, StateRpc, new ZPackage(pkg.GetArray()));
            // Peers only reach remote players, so a host that also plays shows the count itself.
            if (!ZNet.instance.IsDedicated()) OnCount(count, ny.Year);
            if (count == 0) Plugin.Log.LogInfo($"Events: the turn of the year {ny.Year} told to {ZNet.instance.GetPeers().Count} players");
        }

        private static void OnCount(int n, int year)
        {
            LastCount = n > 0 ? n.ToString() : $"Happy New Year {year}!";
            if (n > 0)
            {
                Toast.Show(n.ToString(), Theme.GoldBright, 1.2f);
                if (n == 10) PartyChat.Show(null, "Ten seconds to the new year!", "#e8c872", "Event");
                return;
            }
            Toast.Show($"Happy New Year {year}!", Theme.GoldBright, 8f);
            PartyChat.Show(null, $"<b>Happy New Year {year}!</b> The sky is yours: look up.", "#e8c872", "Event");
            // 40 s of fireworks. Clearing _nextBurst lets the first one fire at once.
            _fireworksUntil = Time.time + 40f;
            _nextBurst = 0f;
        }

        /// <summary>The last count shown on this client.</summary>
        public static string LastCount;

        #endregion

        #region Quests that outlived their festival

        /// <summary>
        /// Drop a player's active festival quests once their festival is over (and its grace day has
        /// passed), save, and tell the player how many ended.
        /// </summary>
        public static int Prune(Player p)
        {
            QuestState st = QuestState.Get(p);
            // Quest returns null once the season is neither running nor in its grace day, so this
            // is what marks a quest stale.
            List<string> stale = st.Active.Keys.Where(id => IsEventQuest(id) && Quest(id) == null).ToList();
            if (stale.Count == 0) return 0;
            foreach (string id in stale) { st.Active.Remove(id); st.ForgetUsed(id); }
            st.Save(p);
            p.Message(MessageHud.MessageType.Center, stale.Count == 1 ? "A festival quest ended with the festival" : $"{stale.Count} festival quests ended with the festival");
            return stale.Count;
        }

        #endregion

        #region The whole server knows (the server runs it, every client is caught up)

        private static void RPC_State(long sender, ZPackage pkg)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            // Only the server peer is listened to. State or messages from any other sender are
            // ignored.
            if (server == null || sender != server.m_uid) return;
            string type = pkg.ReadString();
            if (type == "msg")
            {
                // a line meant for this player only
                string text = pkg.ReadString();
                Toast.Show(text, Theme.GoldBright, 6f);
                PartyChat.Show(null, text, "#e8c872", "Event");
                return;
            }
            if (type == "count") { OnCount(pkg.ReadInt(), pkg.ReadInt()); return; }
            if (type != "set") return;
            int count = pkg.ReadInt();
            List<Running> runs = new List<Running>();
            for (int i = 0; i < count; i++)
            {
                string eventId = pkg.ReadString();
                int season = pkg.ReadInt();
                long endsAt = pkg.ReadLong();
                bool forced = pkg.ReadBool();
                EventDef e = Get(eventId);
                // An id this client doesn't know is skipped, so the client's list can be shorter
                // than the server's.
                if (e == null) Plugin.Log.LogWarning($"Events: the server runs '{eventId}', which this client doesn't know (another version?)");
                else runs.Add(new Running { Def = e, Season = season, Forced = forced, Ends = endsAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(endsAt).UtcDateTime : DateTime.MinValue });
            }
            // The first word always bumps Version, even when nothing runs, so views built before
            // it refresh.
            if (!_heard || Sig(runs) != Sig(_told)) Version++;
            _told = runs;
            _heard = true;
        }

        /// <summary>
        /// What runs, decided on the server and passed to every client, so the calendar is consistent
        /// even when clocks differ. Re-told when the state changes, and every minute anyway so a
        /// reconnect or a missed packet is caught up. Server only.
        /// </summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // Leaving the world clears who was told and the registration, so the next session
                // registers and tells everyone.
                if (ZNet.instance == null) { Told.Clear(); _serverRegisteredOn = null; }
                return;
            }
            if (_serverRegisteredOn != ZRoutedRpc.instance)
            {
                _serverRegisteredOn = ZRoutedRpc.instance;
                _serverRegisteredOn.Register(AskRpc, RPC_Ask);
                // A new RPC instance means a new session, so every peer is told again.
                Told.Clear();
            }
            // The countdown runs every tick, before the 2 s throttle, so no second is skipped.
            CountdownTick();
            if (Time.realtimeSinceStartup < _nextTell) return;
            _nextTell = Time.realtimeSinceStartup + 2f;

            List<Running> now = RunningNow;
            string sig = Sig(now);
            // Once a minute every ready peer is told again, which covers a missed packet or a
            // reconnect.
            if (Time.realtimeSinceStartup >= _retellAt)
            {
                _retellAt = Time.realtimeSinceStartup + 60f;
                Told.Clear();
            }
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.IsReady()) continue;
                // A peer already told this exact signature is skipped.
                if (Told.TryGetValue(peer.m_uid, out string said) && said == sig) continue;
                Told[peer.m_uid] = sig;
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, StateRpc, StatePackage(now));
            }
            // Entries for peers that left are dropped so the map doesn't grow.
            foreach (long uid in Told.Keys.Where(uid => peers.All(p => p.m_uid != uid)).ToList()) Told.Remove(uid);
        }

        private static ZPackage StatePackage(List<Running> runs)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write("set");
            pkg.Write(runs.Count);
            foreach (Running r in runs)
            {
                pkg.Write(r.Def.id);
                pkg.Write(r.Season);
                pkg.Write(r.Ends == DateTime.MinValue ? 0L : new DateTimeOffset(r.Ends).ToUnixTimeSeconds());
                pkg.Write(r.Forced);
            }
            return pkg;
        }

        /// <summary>A client asked for the state: forget what it was told, so the next tick sends it.</summary>
        private static void RPC_Ask(long sender) { Told.Remove(sender); _nextTell = 0f; }

        /// <summary>One line to one player's chat and toast, shown only on that peer.</summary>
        public static void SendMessage(long peer, string text)
        {
            if (ZRoutedRpc.instance == null || peer == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write("msg");
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, pkg);
        }

        /// <summary>
        /// The next server tick recomputes and resends to every peer at once.
        /// </summary>
        public static void Retell() { Told.Clear(); _nextTell = 0f; _nextCompute = 0f; }

        /// <summary>A short public report of the running events; null when none runs.</summary>
        public static object PublicStatus()
        {
            List<Running> now = RunningNow;
            if (now.Count == 0) return null;
            Running a = now[0];
            return new { id = a.Def.id, name = a.Def.name, until = UntilText(a), events = now.Select(x => new { id = x.Def.id, name = x.Def.name, until = UntilText(x) }).ToArray() };
        }

        /// <summary>One running event as a report: id, name, season, forced and when it ends.</summary>
        public static object Describe(Running r) => r == null ? null : new
        {
            id = r.Def.id, name = r.Def.name, season = r.Season, forced = r.Forced,
            until = UntilText(r), endsAt = r.Ends == DateTime.MinValue ? 0L : new DateTimeOffset(r.Ends).ToUnixTimeSeconds()
        };

        /// <summary>Every event: what's running now, the calendar, and its pieces (the event tool).</summary>
        public static object AdminList() => new
        {
            enabled = Enabled,
            force = Force,
            current = Describe(Current),
            // every event running at once
            running = RunningNow.Select(Describe).ToArray(),
            events = Data.events.Select(e =>
            {
                int season = InCalendar(e, DateTime.UtcNow, out int s) ? s : LastSeason(e, DateTime.UtcNow);
                // The next run within 800 days. Starting from today's date lets the one running
                // now come first.
                Span next = Spans(e, DateTime.UtcNow.Date, DateTime.UtcNow.Date.AddDays(800)).FirstOrDefault();
                return new
                {
                    id = e.id, name = e.name, holiday = e.holiday, start = e.start, end = e.end, rule = e.rule,
                    wraps = Wraps(e), running = IsRunning(e.id), inCalendar = InCalendar(e, DateTime.UtcNow, out int _), season,
                    npc = e.npc, cosmetic = e.cosmetic, achievement = e.achievement,
                    nextWindow = next == null ? null : next.First.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " .. " + next.Last.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    quests = e.quests.Select(q => QuestId(e.id, season, q.id)).ToArray(),
                    rewardGold = e.quests.Sum(q => q.rewardGold),
                    decorations = e.decorations.Count, festivalGoods = e.vendor.Count
                };
            }).ToArray()
        };

        /// <summary>The festival goods of every running event, one entry per prefab.</summary>
        public static List<VendorItem> FestivalGoods()
        {
            List<VendorItem> goods = new List<VendorItem>();
            foreach (Running r in RunningNow)
            foreach (VendorItem v in r.Def.vendor)
                if (v != null && !string.IsNullOrEmpty(v.prefab) && !goods.Any(x => x.prefab == v.prefab)) goods.Add(v);
            return goods;
        }

        /// <summary>Pin an event (or <c>off</c>, or empty for the calendar): check it, set the config, tell everyone.</summary>
        public static object AdminForce(string id)
        {
            // Separators become commas, case is lowered and empty parts go. "none" then means off.
            string value = string.Join(",", (id ?? "").Trim().ToLowerInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (value == NoFaction) value = "off";
            if (value.Length > 0 && value != "off")
                foreach (string one in value.Split(','))
                    if (Get(one) == null) throw new ArgumentException("no event '" + one + "' (one of " + string.Join(", ", Data.events.Select(e => e.id).ToArray()) + ", off, or empty for the calendar)");
            // Unknown ids throw above before the config is touched, so a bad value never lands.
            if (_force == null) throw new InvalidOperationException("events aren't bound");
            // Setting Value fires SettingChanged, which recomputes and resends as well.
            _force.Value = value;
            Retell();
            Plugin.Log.LogInfo($"Events: Force set to '{value}'");
            return AdminList();
        }

        #endregion
    }
}
