using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Events;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.Server
{
    // The week's realm story, counted inside the world so the Discord bot's
    // Monday post and the launcher news speak the controlling server's
    // truth: boss kills, dungeon clears, world events, deaths, the first
    // boss down, the fastest run. Off by default - a realm keeps nothing
    // about its players it has not chosen to keep.
    //
    // The counting takes names and numbers, not Unity objects.
    //
    // Persistence: one JSON per world, saved on change at most once a
    // minute plus once at shutdown. What is kept - per week start, counts,
    // and two names (first boss down, fastest run) - is remembered only for
    // twelve weeks.
    public static class RealmDigest
    {
        /// <summary>
        /// Client and server register handlers under these exact names, so both sides must agree on
        /// them.
        /// </summary>
        public const string OptRpc = "ValheimMMO_DigestName";
        public const string StateRpc = "ValheimMMO_DigestState";
        /// <summary>
        /// Current keeps only the newest 12 weeks by Start, so a Report window reaching further
        /// back finds nothing there.
        /// </summary>
        private const int KeepWeeks = 12;
        /// <summary>
        /// Compared after rounding to whole seconds: a 19.4 s run rounds to 19 and is never the
        /// fastest.
        /// </summary>
        private const int MinRunSeconds = 20;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _heroes;
        private static ConfigEntry<bool> _nameMe;
        /// <summary>
        /// Null while no world is loaded or the digest is off; Active and Report treat that as "not
        /// counting".
        /// </summary>
        private static Store _store;
        private static string _world;
        private static bool _dirty;
        /// <summary>
        /// Both timers start at zero, so the first Tick on a server may save and prune at once.
        /// </summary>
        private static float _nextSave;
        /// <summary>
        /// Compared by reference: a new routed RPC instance after a reconnect gets the handlers
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The player and value last announced; a null player makes the next client Tick announce
        /// again.
        /// </summary>
        private static Player _sentFor;
        private static bool _sentValue;
        private static float _nextPrune;

        public static bool Enabled { get { return _enabled != null && _enabled.Value; } }
        public static bool HeroesOn { get { return _heroes != null && _heroes.Value; } }
        public static bool NameMe { get { return _nameMe != null && _nameMe.Value; } }
        /// <summary>
        /// Set only by the server's StateRpc reply, and reset to false whenever the connection is
        /// gone.
        /// </summary>
        public static bool ShownHere { get; private set; }

        // Players who let the digest name them. The set is only consulted
        // while producing a Heroes line; the opt-in RPC and the online prune
        // keep it in step with who is online.
        private static readonly HashSet<string> NamedMe = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        public static void Bind(ConfigFile config)
        {
            // The two realm switches go through ServerConfig, while NameMe below is the player's
            // own local setting.
            _enabled = ServerConfig.Bind(config, "Digest", "Enabled", false,
                "Weekly realm digest: count the week's boss kills, dungeon clears, world events and deaths for the Discord bot's Monday post and the launcher news. Off: nothing is counted and the Admin API command 'digest' answers disabled");
            _heroes = ServerConfig.Bind(config, "Digest", "Heroes", true,
                "With the digest on: a 'Heroes of the week' line (first boss kill, fastest dungeon run) naming only players who chose to be named");
            _nameMe = config.Bind("Social", "NameMeInWeeklyDigest", false,
                "Let the realm's weekly digest name me in 'Heroes of the week' (first boss kill, fastest dungeon run). Off: only numbers are posted");
            _nameMe.SettingChanged += delegate
            {
                // Re-announce at the next Tick.
                _sentFor = null;
            };
        }

        // Flips the player's own opt-in.
        public static void ToggleNameMe()
        {
            // Does nothing before Bind has run.
            if (_nameMe != null) _nameMe.Value = !_nameMe.Value;
        }

        // Boss deaths this server has already counted (ZDOIDs never
        // repeat): a second kill report for the same boss must not count
        // twice.
        private static readonly HashSet<ZDOID> CountedBosses = new HashSet<ZDOID>();

        // ------------ The week ------------ //

        public class Week
        {
            /// <summary>
            /// Store.Weeks keys this week by Start.ToString(); Current and Report both depend on
            /// that pairing.
            /// </summary>
            public long Start; // Monday 00:00 UTC, unix seconds
            public Dictionary<string, int> Bosses = new Dictionary<string, int>();
            public int Dungeons;
            public int MythicDungeons;
            public int Events;
            public int Deaths;
            public string FirstBoss = "";
            public string FirstBossBy = "";
            /// <summary>
            /// Zero means no first boss has been recorded this week.
            /// </summary>
            public long FirstBossAt;
            public string FastestDungeon = "";
            /// <summary>
            /// Zero means no qualifying run yet; real values are at least MinRunSeconds, so the two
            /// never collide.
            /// </summary>
            public int FastestSeconds;
            public string FastestBy = "";
        }

        public class Store
        {
            /// <summary>
            /// Key order does not matter: Current and Report both sort by Week.Start.
            /// </summary>
            public Dictionary<string, Week> Weeks = new Dictionary<string, Week>();
        }

        public class BossCount
        {
            /// <summary>
            /// The lower-case fields keep these names in the answer's JSON.
            /// </summary>
            public string name;
            public int count;
        }

        // The ISO week start (Monday 00:00 UTC), unix seconds.
        public static long WeekStart(long unix)
        {
            var d = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            // Maps DayOfWeek (Sunday = 0) to days since Monday: Sunday gives (0 + 6) % 7 = 6,
            // Monday 0, Wednesday 2.
            var daysSinceMonday = ((int)d.DayOfWeek + 6) % 7;
            return new DateTimeOffset(d.Date.AddDays(-daysSinceMonday),
                TimeSpan.Zero).ToUnixTimeSeconds();
        }

        private static bool Active
        {
            get
            {
                // Counting happens only on the server; on a client every On* call returns at once.
                return Enabled && _store != null && ZNet.instance != null &&
                    ZNet.instance.IsServer();
            }
        }

        private static Week Current()
        {
            // UtcNow, not an injected clock: the weeks are ISO weeks and
            // the realm's, so the count rolls over at UTC Monday 00:00.
            long start = WeekStart(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            string key = start.ToString();
            Week w;
            // Pruning runs only when a new week is created, and the new week is among the twelve
            // it keeps.
            if (!_store.Weeks.TryGetValue(key, out w))
            {
                w = new Week { Start = start };
                _store.Weeks[key] = w;
                // Twelve weeks remembered, no more.
                foreach (var old in _store.Weeks.OrderByDescending(
                    delegate (KeyValuePair<string, Week> kv) { return kv.Value.Start; })
                    .Skip(KeepWeeks).Select(delegate (KeyValuePair<string, Week> kv) { return kv.Key; }).ToList())
                    _store.Weeks.Remove(old);
            }
            return w;
        }

        // Only names a player opted into, never GMs, never twice.
        private static string Named(IEnumerable<string> names)
        {
            // A null list gives an empty string, and an empty string means no one may be named.
            return string.Join(", ", (names ?? new string[0]).Where(
                n => !string.IsNullOrEmpty(n) && NamedMe.Contains(n) && !GmServer.IsGm(n))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }

        // ------------ Events the server calls ------------ //

        // Boss killed. fighters: those nearby at the kill. Each boss is
        // counted once by its ZDOID.
        public static void OnBossKilled(ZDOID boss, string name, IEnumerable<string> fighters)
        {
            if (!Active || string.IsNullOrEmpty(name)) return;
            // A boss with no ZDOID is always counted; otherwise HashSet.Add returns false for an
            // id already counted.
            if (!boss.IsNone() && !CountedBosses.Add(boss)) return;
            // The set never holds more than 201 ids before it starts over with only the newest id.
            if (CountedBosses.Count > 200) { CountedBosses.Clear(); CountedBosses.Add(boss); } // never-repeating ids
            Week w = Current();
            int n;
            w.Bosses[name] = w.Bosses.TryGetValue(name, out n) ? n + 1 : 1;
            string by = Named(fighters);
            // Only the week's first kill with a named fighter claims it; kills by players who did
            // not opt in still count. With Heroes off, nothing is recorded, even if Heroes is
            // turned on later in the week.
            if (HeroesOn && w.FirstBossAt == 0 && by.Length > 0)
            {
                w.FirstBoss = name;
                w.FirstBossBy = by;
                w.FirstBossAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            _dirty = true;
        }

        // Dungeon cleared. mythicTier 0: a plain cleared run.
        public static void OnDungeonCleared(string dungeon, int mythicTier, float seconds,
            IEnumerable<string> members)
        {
            if (!Active) return;
            Week w = Current();
            // A zero or negative tier counts as a plain run.
            if (mythicTier > 0) w.MythicDungeons++;
            else w.Dungeons++;
            int sec = Mathf.RoundToInt(seconds);
            if (HeroesOn && mythicTier == 0 && sec >= MinRunSeconds)
            {
                // Lowest whole seconds wins; runs under the 20 s floor never
                // count as fastest.
                if ((w.FastestSeconds == 0 || sec < w.FastestSeconds))
                {
                    // Names are resolved only for a run that would set a record. An unnamed faster
                    // run leaves the record free for a slower named one.
                    string by = Named(members);
                    if (by.Length > 0)
                    {
                        w.FastestSeconds = sec;
                        // A null dungeon is stored as "" so the answer never carries null here.
                        w.FastestDungeon = dungeon ?? "";
                        w.FastestBy = by;
                    }
                }
            }
            _dirty = true;
        }

        // A world event won.
        public static void OnEventWon()
        {
            if (!Active) return;
            Current().Events++;
            _dirty = true;
        }

        // A death on the world meter, gods exempt.
        public static void OnDeath(string victim)
        {
            if (!Active || GmServer.IsGm(victim)) return;
            Current().Deaths++;
            _dirty = true;
        }

        // ------------ The answer ------------ //

        public static object Report(Newtonsoft.Json.Linq.JObject a)
        {
            // Disabled is checked before loading, so an off realm never reports "not ready".
            if (!Enabled) return new { active = false };
            if (_store == null) return new { active = true, ready = false }; // still loading
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Default: the week that just closed.
            long from = a != null && a["from"] != null ? (long)a["from"]
                : WeekStart(now) - 7 * 86400;
            long to = a != null && a["to"] != null ? (long)a["to"]
                : WeekStart(now);
            // The ArgumentException goes to the caller; nothing is counted for a bad window.
            if (to <= from || to - from > 60L * 86400) throw new ArgumentException(
                "from and to must span 1 to 60 days");
            // Only bosses of open zones count, by their localized names.
            var bossNames = new HashSet<string>();
            // The first OpenZones.Count entries of Zones.All are taken as the open zones. The
            // localized names must match the names given to OnBossKilled, or the counts are
            // filtered out.
            for (int i = 0; i < Zones.All.Length && i < OpenZones.Count; i++)
                if (!string.IsNullOrEmpty(Zones.All[i].Boss))
                    bossNames.Add(Localization.instance != null
                        ? Localization.instance.Localize(Zones.All[i].Boss) : Zones.All[i].Boss);
            var bosses = new Dictionary<string, int>();
            int dungeons = 0, mythic = 0, events = 0, deaths = 0;
            Week first = null, fastest = null;
            foreach (var w in _store.Weeks.Values.Where(
                delegate (Week x) { return x.Start >= from && x.Start < to; })
                .OrderBy(delegate (Week x) { return x.Start; }))
            {
                foreach (var kv in w.Bosses)
                {
                    if (!bossNames.Contains(kv.Key)) continue;
                    int n; bosses[kv.Key] = bosses.TryGetValue(kv.Key, out n) ? n + kv.Value : kv.Value;
                }
                dungeons += w.Dungeons; mythic += w.MythicDungeons;
                events += w.Events; deaths += w.Deaths;
                // Weeks arrive oldest first, so the earliest week with a first boss from an open
                // zone wins.
                if (w.FirstBossAt > 0 && bossNames.Contains(w.FirstBoss) && first == null) first = w;
                // A strict less-than means a tie across weeks keeps the earlier week.
                if (w.FastestSeconds > 0 && (fastest == null || w.FastestSeconds < fastest.FastestSeconds))
                    fastest = w;
            }
            // The active realm quest and the next festival ride the answer.
            object quest = null;
            try
            {
                var cp = CapitalProjectServer.ActiveQuest();
                // The Goal check keeps the division off zero, and the percent is capped at 100.
                if (cp != null && cp.Goal > 0)
                    quest = new { title = cp.Title,
                        percent = (int)Math.Min(100L, cp.Progress * 100 / cp.Goal), done = cp.Done };
            }
            catch (Exception e) { Plugin.Log.LogWarning("Digest: realm quest unreadable: " + e.Message); }
            object festival = null;
            try
            {
                // One day of lookback so a festival running now is in the
                // answer.
                var utcNow = DateTime.UtcNow;
                // A festival must still be running (End after now). The earliest start wins, so
                // one already running comes before an upcoming one.
                var f = GameCalendar.Collect(utcNow.AddDays(-1), utcNow.AddDays(120), utcNow)
                    .Where(delegate (CalendarEntry e) { return e.Category == "festival" && e.End > utcNow; })
                    .OrderBy(delegate (CalendarEntry e) { return e.Start; }).FirstOrDefault();
                if (f != null)
                    festival = new
                    {
                        title = f.Title,
                        active = f.Start <= utcNow,
                        starts = new DateTimeOffset(DateTime.SpecifyKind(f.Start, DateTimeKind.Utc)).ToUnixTimeSeconds(),
                        ends = new DateTimeOffset(DateTime.SpecifyKind(f.End, DateTimeKind.Utc)).ToUnixTimeSeconds()
                    };
            }
            catch (Exception e) { Plugin.Log.LogWarning("Digest: festival unreadable: " + e.Message); }
            return new
            {
                active = true,
                ready = true,
                from,
                to,
                bosses = bosses.OrderByDescending(delegate (KeyValuePair<string, int> kv) { return kv.Value; })
                    .ThenBy(delegate (KeyValuePair<string, int> kv) { return kv.Key; })
                    .Select(delegate (KeyValuePair<string, int> kv)
                    { return new BossCount { name = kv.Key, count = kv.Value }; }).ToArray(),
                dungeons,
                mythicDungeons = mythic,
                events,
                deaths,
                quest,
                festival,
                heroes = !HeroesOn ? null : new
                {
                    firstBoss = first == null ? null : new { name = first.FirstBoss, by = first.FirstBossBy },
                    fastest = fastest == null ? null
                        : new { dungeon = fastest.FastestDungeon, seconds = fastest.FastestSeconds,
                            by = fastest.FastestBy }
                }
            };
        }

        // ------------ Wiring ------------ //

        // Registers the RPCs once per connection. The server loads, saves
        // and prunes; a client announces its choice whenever it changes.
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                // Once the connection is gone, the counts are saved before the store is dropped,
                // and the names and boss ids are cleared so the next world starts empty.
                _registeredOn = null;
                _sentFor = null;
                ShownHere = false;
                if (_store != null)
                {
                    Flush();
                    _store = null;
                    _world = null;
                    NamedMe.Clear();
                    CountedBosses.Clear();
                }
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<bool>(OptRpc, RPC_Opt);
                _registeredOn.Register<bool>(StateRpc, delegate (long sender, bool on)
                { ShownHere = on; });
                // A new connection means a new server, which must hear this client's choice again.
                _sentFor = null;
            }
            // The server never reaches the announce path below.
            if (ZNet.instance.IsServer())
            {
                ServerTick();
                return;
            }

            // A client announces its choice once per player and value.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Announces again when the player object changes or the value flips.
            if (_sentFor == p && _sentValue == NameMe) return;
            _sentFor = p;
            _sentValue = NameMe;
            ZRoutedRpc.instance.InvokeRoutedRPC(OptRpc, NameMe);
        }

        // A client's line: the toggle is a cheap boolean, and answering
        // back is idempotent.
        private static void RPC_Opt(long sender, bool on)
        {
            // Clients that receive this call ignore it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string who = CharacterServer.CharacterOf(sender);
            // An unknown peer gets no StateRpc reply.
            if (who == null) return;
            // Opting in is refused while the digest is off and for GMs; every refused or "off"
            // call also drops the name.
            if (on && Enabled && !GmServer.IsGm(who)) NamedMe.Add(who);
            else NamedMe.Remove(who);
            // Tell the client whether the digest is on.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, StateRpc, Enabled);
        }

        private static void ServerTick()
        {
            // Off: save what changed and drop the store.
            if (!Enabled)
            {
                // _world is kept; because _store is null, turning the digest on again reloads the
                // file.
                if (_store != null) { Flush(); _store = null; }
                return;
            }
            string w = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(w)) return; // not in a world yet
            if (_world != w || _store == null)
            {
                // Saves the old world's counts under the old name before switching.
                Flush();
                _world = w;
                _store = JsonStore.Load<Store>(JsonStore.PathFor("digest", w),
                    "Weekly digest");
                // A file carrying "Weeks": null would otherwise leave Current without a
                // dictionary.
                if (_store.Weeks == null) _store.Weeks = new Dictionary<string, Week>();
            }
            if (_dirty && Time.time >= _nextSave) Flush();
            if (Time.realtimeSinceStartup >= _nextPrune)
            {
                // Prunes every 10 s of real time.
                _nextPrune = Time.realtimeSinceStartup + 10f;
                // Nothing names someone once they leave.
                if (NamedMe.Count > 0)
                {
                    var online = ServerPlayers.OnlineNames();
                    NamedMe.RemoveWhere(delegate (string n) { return !online.Contains(n); });
                }
            }
        }

        // A failed save keeps the dirty flag so the next save interval
        // retries; the shutdown flush is best effort.
        private static void Flush()
        {
            // With nothing changed, nothing is written and the save timer is not pushed back.
            if (!_dirty || _store == null || _world == null) return;
            _dirty = false;
            // The next save can come 60 s after this attempt, whether it succeeds or fails.
            _nextSave = Time.time + 60f;
            try { JsonStore.Save(JsonStore.PathFor("digest", _world), _store); }
            catch (Exception e)
            { _dirty = true; Plugin.Log.LogWarning("Digest: could not save: " + e.Message); }
        }

        // ------------ Test hooks ------------ //

        // Force the setting; clear wipes the kept weeks and names.
        public static void SetForTest(bool on, bool clear)
        {
            if (_enabled != null) _enabled.Value = on;
            // With no store loaded, nothing is cleared.
            if (clear && _store != null) { _store.Weeks.Clear(); NamedMe.Clear(); CountedBosses.Clear(); }
        }

        // Names someone as opted in, or not.
        public static void NameForTest(string name, bool on)
        {
            if (on) NamedMe.Add(name);
            else NamedMe.Remove(name);
        }

        public static string Summary()
        {
            if (_store == null) return Enabled ? "digest: loading" : "digest: off";
            // Current may add this week's empty entry and drop the oldest.
            Week w = Current();
            return "digest: bosses " + w.Bosses.Values.Sum() + ", dungeons " + w.Dungeons +
                "+" + w.MythicDungeons + " mythic, events " + w.Events +
                ", deaths " + w.Deaths + ", named " + NamedMe.Count;
        }
    }
}
