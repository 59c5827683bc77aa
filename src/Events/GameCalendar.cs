using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ValheimMMO.Events {
// One grid for everything the game announces at a time: seasonal events, the weekly
// fishing contest, raid bosses, the daily and weekly resets, realm events, world bosses
// and battlegrounds. Providers register themselves under a name and every dated thing
// in the game answers the same questions - what is on, what runs this month, what just
// happened - so adding the next one is one Register line, never another page.
//
// Sources:
//   "festivals" seasonal events
//   "resets"    the daily, weekly and lockout moment from each subsystem's own clock
//   "fishing"   the weekly contest, scheduled, running and over for the past weeks
//   "world"     realm events and world bosses, battlegrounds: conditional openings,
//               marked always-available and said so rather than faked as clock times
//
// Everything is server clock UTC.
using Object = UnityEngine.Object;
    public static class GameCalendar {
        /// <summary>
        /// Raised by every Register and Touch, so a holder of an older value can tell the calendar
        /// has changed.
        /// </summary>
        public static int Version {
            get;
            private set;
        }
        private static readonly List<Source> Sources = new List<Source>();
        private static bool _defaults;
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private class Source {
            public string Name;
            public CalendarProvider Provider;
        }
        // Subsystems or plugins add providers; Register is safe to call again with
        // the same name and replaces what was there.
        public static void Register(string name, CalendarProvider provider) {
            if (string.IsNullOrEmpty(name) || provider == null) {
                return;
            }
            // One source per name; a replaced source moves to the end, which changes the order of
            // collection.
            Sources.RemoveAll((Source s) => s.Name == name);
            Sources.Add(new Source { Name = name, Provider = provider });
            Version++;
        }
        public static IEnumerable<string> ProviderNames {
            get {
                EnsureDefaults();
                return Sources.Select((Source s) => s.Name).ToList();
            }
        }
        private static void EnsureDefaults() {
            if (_defaults) {
                return;
            }
            _defaults = true;
            Register("festivals", Festivals);
            Register("resets", Resets);
            Register("fishing", FishingContestEntries);
            Register("world", WorldAndPvp);
        }
        public static List<CalendarEntry> Collect(DateTime fromUtc, DateTime toUtc, DateTime nowUtc) {
            EnsureDefaults();
            var all = new List<CalendarEntry>();
            // Iterates a copy so a provider that calls Register while running cannot break the
            // loop.
            foreach (Source src in Sources.ToArray()) {
                try {
                    // The providers are iterators, so their bodies run during the AddRange below,
                    // still inside this try; a throw there is caught here too.
                    IEnumerable<CalendarEntry> got = src.Provider(fromUtc, toUtc, nowUtc);
                    if (got != null) {
                        all.AddRange(got.Where((CalendarEntry e) => e != null && !string.IsNullOrEmpty(e.Title) && Reachable(e)));
                    }
                }
                catch (Exception e) {
                    // Each failing provider warns once for the process; its entries are skipped
                    // while the others still appear.
                    if (!Failed.Contains(src.Name)) {
                        Failed.Add(src.Name);
                        Plugin.Log.LogWarning("Calendar: provider '" + src.Name + "' failed: " + e.Message);
                    }
                }
            }
            return all;
        }
        // A closed zone's banner says so, but the calendar used to list its festivals,
        // rollovers and fishing anyway, and clicking one took you there for nothing.
        // Gated things vanish until the gate opens, which is the rule the map and the
        // world map already follow. Defaultless servers gate nothing, as elsewhere.
        public static bool Reachable(CalendarEntry e) {
            // When every zone is open nothing is hidden and the checks below are skipped.
            if (e == null || ValheimMMO.Progression.OpenZones.All) {
                return true;
            }
            try {
                if (!string.IsNullOrEmpty(e.Camp) && !CampOpen(e.Camp)) {
                    return false;
                }
                if (e.Id != null && e.Id.StartsWith("vendor:", StringComparison.Ordinal)) {
                    int bar = e.Id.IndexOf('|');
                    // Seven is the length of "vendor:". For "vendor:smith|x" the name is "smith";
                    // with no bar the whole rest is used. An unknown NPC counts as being at
                    // "starter".
                    ValheimMMO.Quests.NpcDef who = ValheimMMO.Quests.QuestManager.Npc(bar > 7 ? e.Id.Substring(7, bar - 7) : e.Id.Substring(7));
                    if (!CampOpen(who?.camp ?? "starter")) {
                        return false;
                    }
                }
                // Festivals are gated only by their camp and vendor above, never by names in their
                // text.
                if (e.Category == "festival") {
                    return true;
                }
                string words = e.Title + " " + e.Detail;
                List<string> closed = ClosedNames();
                foreach (string name in closed) {
                    // Plain substring match, ignoring case, on title and detail, so a closed name
                    // found inside a longer word also hides the entry.
                    if (words.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) {
                        return false;
                    }
                }
            }
            catch (Exception ex) {
                // HashSet.Add is false once "reach" is recorded, so this warns once; after any
                // failure the entry is kept.
                if (Failed.Add("reach")) {
                    Plugin.Log.LogWarning("Calendar: reach check failed: " + ex.Message);
                }
            }
            return true;
        }
        // The zones behind the camps the zone banners guard, so the map reads the same rule.
        internal static bool CampIsOpen(string campId) {
            return CampOpen(campId);
        }
        public static void Touch() {
            Version++;
        }
        private static bool CampOpen(string campId) {
            return ValheimMMO.Progression.OpenZones.IsCampOpen(campId);
        }
        // Camps and zones that are gated right now, by name, so a daily quest or a
        // realm event offered at one of them vanishes from the same list as its
        // festival already did.
        private static List<string> ClosedNames() {
            var names = new List<string>();
            foreach (ValheimMMO.World.Zones.Zone z in ValheimMMO.World.Zones.All) {
                if (!ValheimMMO.Progression.OpenZones.IsOpen(z)) {
                    names.Add(z.Name);
                }
            }
            foreach (ValheimMMO.World.Camps.Camp c in ValheimMMO.World.Camps.All) {
                if (!CampOpen(c.Id) && !string.IsNullOrEmpty(c.Name)) {
                    names.Add(c.Name);
                }
            }
            return names;
        }
        public static DateTime MonthStart(int year, int month) {
            return new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        }
        public static void Month(int year, int month, DateTime nowUtc, out List<CalendarEntry> dated, out List<CalendarEntry> regular) {
            DateTime from = MonthStart(year, month);
            DateTime to = from.AddMonths(1);
            List<CalendarEntry> all = Collect(from, to, nowUtc);
            // Festivals first, then other one-offs.
            dated =
                all.Where((CalendarEntry e) => !e.Regular && e.Start < to && (e.End > from || (e.End == e.Start && e.Start >= from)))
                .OrderBy((CalendarEntry e) => e.Category == "festival" ? 0 : 1).ThenBy((CalendarEntry e) => e.Start).ThenBy((CalendarEntry e) => e.Title).ToList();
            // One of each recurring thing rather than one listing per subsystem that happens
            // to share a slot, so the grid reads as a week of events and not as bookkeeping;
            // the open-ended fixtures trail at the end where they cannot be mistaken for one.
            regular =
                all.Where((CalendarEntry e) => e.Regular)
                .GroupBy((CalendarEntry e) => e.Id ?? e.Title).Select((IGrouping<string, CalendarEntry> g) => g.First())
                .OrderBy((CalendarEntry e) => e.Always ? 1 : 0).ThenBy((CalendarEntry e) => e.Start).ToList();
        }
        public static string Span(TimeSpan t) {
            if (t < TimeSpan.Zero) {
                t = TimeSpan.Zero;
            }
            if (t.TotalDays >= 2) {
                return string.Format("{0} days", (int)Math.Floor(t.TotalDays));
            }
            if (t.TotalHours >= 1) {
                return string.Format("{0} h {1} min", (int)Math.Floor(t.TotalHours), t.Minutes);
            }
            // Under an hour rounds minutes up with a floor of 1, so 90 s reads "2 min" and zero or
            // negative reads "1 min". Between one and two days it stays in hours: 1.2 days reads
            // "28 h 48 min".
            return string.Format("{0} min", Math.Max(1, (int)Math.Ceiling(t.TotalMinutes)));
        }
        public static string Stamp(DateTime utc, bool withDay = true) {
            DateTime local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
            string day = withDay ? utc.ToString("ddd ", CultureInfo.InvariantCulture) : "";
            // Day name is from UTC; the local day follows only when the date differs. At UTC+2,
            // Mon 23:30 UTC reads "Mon 23:30 UTC (01:30 Tue your time)".
            string spill = withDay && local.Date != utc.Date ? local.ToString(" ddd", CultureInfo.InvariantCulture) : "";
            return string.Format("{0}{1:HH:mm} UTC ({2:HH:mm}{3} your time)", day, utc, local, spill);
        }
        public static string Status(CalendarEntry e, DateTime now) {
            // Always is tested before Regular, since an always-open entry has no Start to count
            // down to.
            if (e.Always) {
                return "open round the clock";
            }
            if (e.Regular) {
                return "next in " + Span(e.Start - now);
            }
            if (e.RunningAt(now)) {
                TimeSpan left = e.End - now;
                if (!e.AllDay) {
                    return "running now, " + Span(left) + " left";
                }
                // All-day counts round up: 1.5 days left reads "2 days left", a day or less reads
                // "last day".
                if (left.TotalDays <= 1) {
                    return "running now, last day";
                }
                return string.Format("running now, {0} days left", (int)Math.Ceiling(left.TotalDays));
            }
            if (e.Start > now) {
                return "starts in " + Span(e.Start - now);
            }
            return "over";
        }
        public static string Days(CalendarEntry e) {
            // End is exclusive, so the last day is the one before it: Oct 1 to Oct 4 shows "Oct 1
            // - Oct 3".
            DateTime last = e.End.AddDays(-1);
            string from = e.Start.ToString("MMM d", CultureInfo.InvariantCulture);
            if (last.Date <= e.Start.Date) {
                return from;
            }
            return from + " - " + last.ToString("MMM d", CultureInfo.InvariantCulture);
        }
        // --- providers ---------------------------------------------------------
        // Seasonal events: the year's occurrences over the window, the forced one
        // marked so it reads as a test and not as the calendar.
        private static IEnumerable<CalendarEntry> Festivals(DateTime from, DateTime to, DateTime now) {
            var list = new List<CalendarEntry>();
            foreach (EventDef def in SeasonalEvents.Data.events) {
                foreach (SeasonalEvents.Span span in SeasonalEvents.Spans(def, from, to)) {
                    list.Add(Festival(def, span.First, span.EndExclusive, false));
                }
                // A forced firing outside the calendar reads as today's happening, so
                // the grid does not lie about what is on right now.
                SeasonalEvents.Running forced = SeasonalEvents.RunningNow.FirstOrDefault((SeasonalEvents.Running x) => x.Def == def && x.Forced);
                // Added only when the calendar itself is not running it today, so a forced run is
                // never listed twice; it covers today's UTC date.
                if (forced != null && !SeasonalEvents.InCalendar(def, now, out int _)) {
                    list.Add(Festival(def, now.Date, now.Date.AddDays(1), true));
                }
            }
            return list;
        }
        private static CalendarEntry Festival(EventDef def, DateTime first, DateTime endExclusive, bool forced) {
            ValheimMMO.Quests.NpcDef npc = ValheimMMO.Quests.QuestManager.Npc(def.npc);
            string who = npc == null ? "" : "Quests: " + npc.name;
            string vendor = def.vendor != null && def.vendor.Count > 0 ? "festival goods at the quartermasters" : "";
            return new CalendarEntry {
                Id = "festival:" + def.id,
                Title = def.name,
                Category = "festival",
                Start = first,
                End = endExclusive,
                AllDay = true,
                Forced = forced,
                Detail = string.Join(" · ", new[] { def.holiday, who, vendor }.Where((string x) => !string.IsNullOrEmpty(x)).ToArray())
            };
        }
        // Festivals in the calendar shape, for whoever else wants to know what is on (the
        // raid panel's festival board).
        public static object[] Festivals(int days) {
            DateTime now = DateTime.UtcNow;
            // Starting a day back keeps a festival that began yesterday and is still on. The year
            // suffix tells one year's occurrence from the next. Kind is forced to Utc because
            // DateTimeOffset would otherwise treat an unspecified time as local.
            return Collect(now.AddDays(-1), now.AddDays(days), now).Where((CalendarEntry e) => e.Category == "festival" && e.End > now && e.Start < now.AddDays(days)).OrderBy((CalendarEntry e) => e.Start).Select((CalendarEntry e) => (object)new { id = e.Id.Replace("festival:", "") + ":" + e.Start.Year, title = e.Title, start = new DateTimeOffset(DateTime.SpecifyKind(e.Start, DateTimeKind.Utc)).ToUnixTimeSeconds(), end = new DateTimeOffset(DateTime.SpecifyKind(e.End, DateTimeKind.Utc)).ToUnixTimeSeconds(), detail = e.Detail ?? "", forced = e.Forced }).ToArray();
        }
        public static DateTime NextDaily(DateTime now, int hour) {
            DateTime at = new DateTime(now.Year, now.Month, now.Day, hour, 0, 0, DateTimeKind.Utc);
            // Strictly after now: at exactly the hour the answer is tomorrow. An hour outside 0-23
            // makes the constructor throw.
            return at <= now ? at.AddDays(1) : at;
        }
        public static DateTime NextWeekly(DateTime now, DayOfWeek day, int hour) {
            DateTime at = NextDaily(now, hour);
            // At most six steps. With hour 6, Monday 05:00 gives that Monday 06:00 and Monday
            // 07:00 the next Monday.
            while (at.DayOfWeek != day) {
                at = at.AddDays(1);
            }
            return at;
        }
        private static IEnumerable<CalendarEntry> Resets(DateTime from, DateTime to, DateTime now) {
            // The rollover times read the operator's override rather than the default, so
            // the grid says when the next ones actually happen on this server; an override
            // that moves one onto a weekly reset's hour simply lists both, which is also
            // what happens.
            int hour = ValheimMMO.Quests.Bounties.ResetHour;
            yield return new CalendarEntry {
                Id = "reset:daily", Title = "Daily reset", Category = "reset", Repeat = "daily",
                Start = NextDaily(now, hour), End = NextDaily(now, hour),
                Detail = string.Format("New daily bounties at every camp, every day at {0:00}:00 UTC", hour)
            };
            // Dungeon lockouts get their own line only when their hour differs from the
            // daily reset.
            int lockoutHour = ValheimMMO.Dungeons.DungeonServer.ResetHour;
            if (lockoutHour != hour) {
                yield return new CalendarEntry {
                    Id = "reset:lockout", Title = "Dungeon lockouts", Category = "reset", Repeat = "daily",
                    Start = NextDaily(now, lockoutHour), End = NextDaily(now, lockoutHour),
                    Detail = string.Format("Dungeon lockouts end every day at {0:00}:00 UTC", lockoutHour)
                };
            }
            yield return new CalendarEntry {
                Id = "reset:weekly", Title = "Weekly reset", Category = "reset", Repeat = "weekly",
                Start = NextWeekly(now, DayOfWeek.Monday, hour), End = NextWeekly(now, DayOfWeek.Monday, hour),
                Detail = string.Format("New weekly quests at every camp and a new realm affix for Mythic runs, every Monday at {0:00}:00 UTC", hour)
            };
            DayOfWeek boss = ValheimMMO.Raids.RaidServer.ResetDayOfWeek;
            int bossHour = ValheimMMO.Raids.RaidServer.ResetHourOfDay;
            yield return new CalendarEntry {
                Id = "reset:raid", Title = "Raid lockouts", Category = "reset", Repeat = "weekly",
                Start = NextWeekly(now, boss, bossHour), End = NextWeekly(now, boss, bossHour),
                Detail = string.Format("Raid bosses can be fought again, every {0} at {1:00}:00 server time", boss, bossHour)
            };
        }
        // The weekly fishing contest, in the weeks the contest actually holds. The
        // occurrence containing now runs until it closes; the coming one is also listed
        // as regular, so the title box and filters know the competition exists every
        // week; past ones stay listed for reference.
        private static IEnumerable<CalendarEntry> FishingContestEntries(DateTime from, DateTime to, DateTime now) {
            if (!ValheimMMO.Professions.FishingContest.ScheduleOn) {
                yield break;
            }
            long length = ValheimMMO.Professions.FishingContest.LengthSeconds;
            long nowUnix = new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc)).ToUnixTimeSeconds();
            long lastStartUnix = ValheimMMO.Professions.FishingContest.LastScheduledStart(nowUnix);
            DateTime lastStart = DateTimeOffset.FromUnixTimeSeconds(lastStartUnix).UtcDateTime;
            // Inside the open contest the coming occurrence is the current one; past its close it
            // is a week on. With 1800 s from 20:00, 20:10 gives 20:00 and 20:40 gives 20:00 seven
            // days later.
            DateTime starts = nowUnix < lastStartUnix + length ? lastStart : lastStart.AddDays(7);
            // Integer minutes with a floor of 1, so a 90 s contest reads "1 minutes".
            string detail = string.Format("The heaviest fish of the week's species wins, {0} minutes, every {1} at {2:HH:mm} UTC", Math.Max(1, length / 60), lastStart.DayOfWeek, lastStart);
            yield return new CalendarEntry {
                Id = "contest:fishing", Title = "Fishing contest", Category = "contest", Repeat = "weekly",
                Start = starts, End = starts.AddSeconds(length), Detail = detail
            };
            // Walks weekly from eight weeks before the last start, so a month further back than
            // that lists no past contests.
            for (DateTime t = lastStart.AddDays(-56); t < to; t = t.AddDays(7)) {
                // Kept when the run overlaps the window and starts no earlier than a day before
                // it; each date gets its own Id so the regular grouping never merges them.
                if (t.AddSeconds(length) > from && t >= from.AddDays(-1)) {
                    yield return new CalendarEntry {
                        Id = "contest:fishing:" + t.ToString("yyyyMMdd"), Title = "Fishing contest", Category = "contest",
                        Start = t, End = t.AddSeconds(length), Detail = detail
                    };
                }
            }
        }
        // Realm events, world bosses and battlegrounds have no fixed clock, so they are
        // entries with no time at all and marked as always available.
        private static IEnumerable<CalendarEntry> WorldAndPvp(DateTime from, DateTime to, DateTime now) {
            int live = ValheimMMO.WorldEvents.WorldEventClient.List.Count;
            yield return new CalendarEntry {
                Id = "world:events", Title = "Realm events and world bosses", Category = "world", Always = true,
                Detail = "No fixed times: an event every couple of hours in a zone where players are, a world boss about once a day, each announced in chat minutes ahead" + (live > 0 ? string.Format(" ({0} on the map now)", live) : "")
            };
            UnityEngine.KeyCode key = ValheimMMO.Battlegrounds.BgClient.Key;
            yield return new CalendarEntry {
                Id = "pvp:battlegrounds", Title = "Battlegrounds", Category = "pvp", Always = true,
                Detail = "Queue any time at a battlemaster" + (key != UnityEngine.KeyCode.None ? string.Format(" or with {0}", key) : "") + ": matches start as soon as both sides are full"
            };
        }
        public static object Describe(DateTime now, int year, int month) {
            List<CalendarEntry> dated;
            List<CalendarEntry> regular;
            Month(year, month, now, out dated, out regular);
            Func<CalendarEntry, object> shape = (CalendarEntry e) => new {
                id = e.Id,
                title = e.Title,
                category = e.Category,
                detail = e.Detail,
                allDay = e.AllDay,
                always = e.Always,
                repeat = e.Repeat,
                forced = e.Forced,
                start = e.Start == DateTime.MinValue ? null : e.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                end = e.End == DateTime.MinValue ? null : e.End.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                running = e.RunningAt(now),
                status = Status(e, now)
            };
            return new {
                now = now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                year,
                month,
                providers = ProviderNames.ToArray(),
                dated = dated.Select(shape).ToArray(),
                regular = regular.Select(shape).ToArray()
            };
        }
    }
}
