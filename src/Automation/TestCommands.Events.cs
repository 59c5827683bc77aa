/*
 * Answers the seasonal-event test commands. TryHandleEvents matches a command name to a case,
 * reads that case's optional JSON arguments, calls into SeasonalEvents, the quest manager, the
 * calendar, the camp builder and the UI panels, and hands back an anonymous object as the result.
 * Unknown names return false, while missing or impossible arguments end in exceptions. RunningFor
 * picks the event a command acts on. ValidateEvents checks the loaded event data against the item,
 * creature, NPC, cosmetic, achievement and camp lists, then scans a whole year for events that run
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Cosmetics;
using ValheimMMO.Events;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation
{
    // The seasonal events (docs/events.md): the calendar, what is running, the festivals' quests, decorations,
    // goods and fireworks, and the check of the event data. All in /test/command.
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with result filled for every name it knows, and false with result left null
        /// for any other. Each case builds its own anonymous object, so the shape of the result
        /// differs from command to command. Argument errors are thrown as ArgumentException, and
        /// commands that cannot act in the current state throw InvalidOperationException.
        /// </summary>
        static bool TryHandleEvents(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {

                case "events":
                    {
                        // True only when a network instance exists and this peer is not the
                        // server; with no ZNet at all, such as before joining a world, it reports
                        // false.
                        bool client = ZNet.instance != null && !ZNet.instance.IsServer();
                        result = new
                        {
                            date = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                            client,
                            heard = SeasonalEvents.Heard,
                            version = SeasonalEvents.Version,
                            lastNotice = SeasonalEvents.LastNotice,
                            running = SeasonalEvents.AdminList(),
                            status = SeasonalEvents.PublicStatus()
                        };
                        return true;
                    }

                case "event_calendar":
                    {
                        // Both a missing date and one that does not parse give the same message,
                        // so a caller sees the expected format either way.
                        string date = args["date"]?.ToString() ?? throw new ArgumentException("date: yyyy-MM-dd");
                        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime day))
                        {
                            throw new ArgumentException("date: yyyy-MM-dd");
                        }
                        // Moves the parsed UTC midnight to midday UTC of the same day. The overlap
                        // scan in ValidateEvents uses the same midday time, so both ask InCalendar
                        // about a day in the same way.
                        day = DateTime.SpecifyKind(day.Date.AddHours(12), DateTimeKind.Utc);
                        // Only the first event whose calendar contains the day is taken here. The
                        // runningOnDay list below shows all of them, so overlapping events can
                        // still be seen.
                        EventDef d = SeasonalEvents.Data.events.FirstOrDefault(e => SeasonalEvents.InCalendar(e, day, out _));
                        int year = 0;
                        if (d != null)
                        {
                            // InCalendar is called a second time on the match only to get the year
                            // of its window, which the EndOf call needs. Year stays 0 when nothing
                            // runs.
                            SeasonalEvents.InCalendar(d, day, out year);
                        }
                        result = new
                        {
                            day = date,
                            running = d == null ? null : d.id,
                            year,
                            last = d == null ? null
                                : SeasonalEvents.EndOf(d, year).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            announce = SeasonalEvents.Describe(SeasonalEvents.Compute(day)),
                            runningOnDay = SeasonalEvents.Data.events.Where(e => SeasonalEvents.InCalendar(e, day, out _)).Select(e => e.id).ToArray(),
                            all = SeasonalEvents.ComputeAll(day).Select((Func<SeasonalEvents.Running, object>)SeasonalEvents.Describe).ToArray()
                        };
                        return true;
                    }

                case "event_force":
                    {
                        // Forcing is refused on a connected client, but allowed with no ZNet
                        // instance at all.
                        if (ZNet.instance != null && !ZNet.instance.IsServer())
                        {
                            throw new InvalidOperationException("the server decides: send this to the server");
                        }
                        // An empty id is passed both when clear is true and when id is absent, so
                        // a call without id gives AdminForce the same argument as a clear.
                        result = SeasonalEvents.AdminForce(args["clear"]?.ToObject<bool?>() == true ? "" : args["id"]?.ToString() ?? "");
                        return true;
                    }

                case "event_decor":
                    {
                        string only = args["camp"]?.ToString();
                        result = new
                        {
                            now = SeasonalEvents.Describe(SeasonalEvents.Current),
                            missing = EventDecorations.Missing,
                            tells = CampBuilder.All.Where(s => string.IsNullOrEmpty(only) || s.Camp?.Id == only)
                                .Select((Func<CampBuilder.State, object>)EventDecorations.Describe).ToArray()
                        };
                        return true;
                    }

                case "event_quests":
                    {
                        Player me = Me;
                        // The event named by the event argument, or the current one. With neither,
                        // r is null and the catalog below is an empty array.
                        SeasonalEvents.Running r = RunningFor(args);
                        QuestState q = QuestState.Get(me);
                        result = new
                        {
                            running = SeasonalEvents.Describe(r),
                            catalog = r == null ? Array.Empty<object>()
                                : r.Def.quests.Select(d => (object)new
                                {
                                    // The quest is turned in to its turnIn NPC, or to the giver
                                    // when turnIn is null.
                                    id = d.id, title = d.title, summary = d.text, giver = d.npc, finish = d.turnIn ?? d.npc,
                                    requires = d.requires, related = d.related, optional = d.optional, repeatable = QuestManager.IsRepeatable(d),
                                    available = me != null && QuestManager.StatusOf(me, d) == QuestStatus.Available,
                                    objectives = d.objectives.Select((o, oi) => (object)new
                                    {
                                        type = o.type, target = o.target, count = o.count, label = o.label,
                                        current = QuestState.Get(me).Active.TryGetValue(d.id, out int[] counts)
                                            ? (oi < counts.Length ? counts[oi] : 0) : (int?)null
                                    }).ToArray()
                                }).ToArray(),
                            active = q.Active.Keys.Where(SeasonalEvents.IsEventQuest).OrderBy(x => x).ToArray(),
                            done = q.Done.Where(SeasonalEvents.IsEventQuest).OrderBy(x => x).ToArray(),
                            awarded = SeasonalEvents.Data.events.Where(e => e.achievement != null)
                                .ToDictionary(e => e.achievement, e => Achievements.IsEarned(me, e.achievement))
                        };
                        return true;
                    }

                case "event_quest":
                    {
                        // An explicit id wins. Without one, the id is built from the running
                        // event's id, its season and the quest argument, and a missing quest
                        // argument throws.
                        string qid = args["id"]?.ToString();
                        if (qid == null)
                        {
                            SeasonalEvents.Running r = RunningFor(args)
                                ?? throw new InvalidOperationException("no event runs (as this client knows)");
                            qid = SeasonalEvents.QuestId(r.Def.id, r.Season,
                                args["quest"]?.ToString() ?? throw new ArgumentException("quest or id"));
                        }
                        string action = args["action"]?.ToString() ?? "status";
                        // Every action except progress is handed straight to QuestAction; status
                        // is used when no action is given.
                        if (action != "progress")
                        {
                            result = QuestAction(action, qid);
                            return true;
                        }
                        // Progress needs the quest's definition, so it throws when QuestManager
                        // does not know the id.
                        QuestDef def = QuestManager.Get(qid) ?? throw new ArgumentException("no event quest '" + qid + "' now");
                        foreach (ObjectiveDef o in def.objectives)
                        {
                            // A target may list alternatives separated by '|'. Collect and kill
                            // use only the first one, while talk passes the whole target to
                            // TalkTarget.
                            string target = o.target.Split('|')[0];
                            switch (o.type)
                            {
                                case "collect":
                                    // Gives the full required count at once, so a collect
                                    // objective of 5 gets 5 of the first listed item.
                                    Give(target, o.count);
                                    break;
                                case "talk":
                                    QuestManager.OnTalk(Me, QuestManager.TalkTarget(Me, o.target));
                                    break;
                                case "kill":
                                    // One OnKill call per required kill, each naming the first
                                    // target as both values, so a count of 3 makes three calls.
                                    for (int k = 0; k < o.count; k++)
                                    {
                                        QuestManager.OnKill(Me, target, target);
                                    }
                                    break;
                                default:
                                    // Any other objective type is pushed by ForceProgress, called
                                    // once for each such objective in the quest.
                                    QuestManager.ForceProgress(Me, def);
                                    break;
                            }
                        }
                        // The status is read after all objectives were driven, so the result shows
                        // the counts the calls above produced.
                        result = QuestAction("status", qid);
                        return true;
                    }

                case "event_prune":
                    result = new { removed = SeasonalEvents.Prune(Me) };
                    return true;

                case "event_dialog":
                    {
                        // Closing needs no running event, and the reply reports whether the dialog
                        // still counts as open afterwards.
                        if (args["close"]?.ToObject<bool?>() == true)
                        {
                            QuestDialog.Close();
                            result = new { open = QuestDialog.IsOpen };
                            return true;
                        }
                        SeasonalEvents.Running r = RunningFor(args) ??
                            throw new InvalidOperationException("no event runs");
                        string giver = r.Def.npc;
                        // Looks among all loaded QuestNpc objects for those whose definition id
                        // equals the event's giver, then takes the one nearest the local player.
                        QuestNpc closest = UnityEngine.Object.FindObjectsOfType<QuestNpc>().Where(x => x.Def?.id == giver)
                            .OrderBy(x => Vector3.Distance(x.transform.position, Me.transform.position)).FirstOrDefault();
                        if (closest == null)
                        {
                            throw new InvalidOperationException(giver + " isn't spawned here");
                        }
                        float distance = Vector3.Distance(closest.transform.position, Me.transform.position);
                        // The dialog is opened only within 6 m; farther away, the error states the
                        // distance rounded to whole metres.
                        if (distance > 6f)
                        {
                            throw new InvalidOperationException($"{giver} is {distance:0} m away");
                        }
                        QuestDialog.Open(closest);
                        result = new { open = QuestDialog.IsOpen, giver, distance = Math.Round(distance, 1) };
                        return true;
                    }

                case "event_giver":
                    {
                        SeasonalEvents.Running r = RunningFor(args) ?? throw new InvalidOperationException("no event runs");
                        // The position comes from QuestManager. When it has none, placed is false
                        // and x and z read 0, so 0 is only a real coordinate when placed is true.
                        Vector3? at = QuestManager.NpcPosition(QuestManager.Npc(r.Def.npc));
                        result = new
                        {
                            giver = r.Def.npc,
                            x = at == null ? 0.0 : Math.Round(at.Value.x, 1),
                            z = at == null ? 0.0 : Math.Round(at.Value.z, 1),
                            placed = at != null
                        };
                        return true;
                    }

                case "event_reload":
                    {
                        // Re-reads events.json - the seasons, the festivals' quests and what the decoration places - as it
                        // stands. For changing the file without restarting.
                        SeasonalEvents.Load(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "events.json"));
                        // On a listen-server host both blocks run. A dedicated server only
                        // retells, and a client or a game with no network only redraws the camps.
                        if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                        {
                            // The decorations are placed on zone generation too, so have them redrawn.
                            CampBuilder.Reset(true);
                        }
                        if (ZNet.instance != null && ZNet.instance.IsServer())
                        {
                            // Only the server retells, after the new data is loaded, so what it
                            // sends out follows the reloaded file.
                            SeasonalEvents.Retell();
                        }
                        // The counts come from the freshly loaded data, which shows at once
                        // whether the file was read as expected.
                        result = new { events = SeasonalEvents.Data.events.Count, cosmetics = SeasonalEvents.Data.cosmetics.Count };
                        return true;
                    }

                case "calendar":
                    {
                        // The calendar window's data: one month, the seasons and festivals running in it (first/last), and
                        // the moon cycles - docs/calendar.md.
                        DateTime now = DateTime.UtcNow;
                        // Year and month default to the current UTC ones, so a call with no
                        // arguments describes this month.
                        result = GameCalendar.Describe(now, args["year"]?.ToObject<int?>() ?? now.Year, args["month"]?.ToObject<int?>() ?? now.Month);
                        return true;
                    }

                case "calendar_open":
                    {
                        // Drives the calendar window - docs/calendar.md. A test can close it ("close"), open a tab ("tab"),
                        // a month ("year"/"month"), press a button ("press": prev/next/today/settings), or press a day's box
                        // ("click": yyyy-MM-dd).
                        if (args["close"]?.ToObject<bool?>() == true)
                        {
                            CalendarPanel.Close();
                        }
                        else
                        {
                            // Absent arguments are passed as -1 for the tab and 0 for year and
                            // month, and the panel is built right after opening, before any press
                            // or click.
                            CalendarPanel.Open(args["tab"]?.ToObject<int?>() ?? -1,
                                args["year"]?.ToObject<int?>() ?? 0, args["month"]?.ToObject<int?>() ?? 0);
                            CalendarPanel.BuildNow();
                            string press = args["press"]?.ToString();
                            string click = args["click"]?.ToString();
                            bool ok = true;
                            if (!string.IsNullOrEmpty(press))
                            {
                                // The &= operator still evaluates its right side, so a failed
                                // press does not stop the click below from being tried before the
                                // error is thrown.
                                ok &= CalendarPanel.Press(press);
                            }
                            if (!string.IsNullOrEmpty(click))
                            {
                                // A click that is not a yyyy-MM-dd date fails the parse and never
                                // reaches Click, which leaves ok false.
                                ok &= DateTime.TryParseExact(click, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out DateTime tapped) && CalendarPanel.Click(tapped);
                            }
                            if (!ok)
                            {
                                // Reached when either the press or the click failed. The reply
                                // then does not tell which one failed.
                                throw new ArgumentException("calendar: no such button (or it is off) or day on the grid");
                            }
                        }
                        // Describes the panel after the close or after every press and click, so
                        // the result is its final state.
                        result = CalendarPanel.Describe();
                        return true;
                    }

                case "screen_size":
                    {
                        // The game's resolution and mode, and with w/h set, changes it there and then - to see the calendar
                        // in the modes a player can have.
                        int w = args["w"]?.ToObject<int?>() ?? 0, h = args["h"]?.ToObject<int?>() ?? 0;
                        // The resolution changes only when both sides are at least 640 by 480 and
                        // the current full-screen mode is kept. Smaller or missing values only
                        // report, and asked echoes them, with 0 for any that is absent.
                        if (w >= 640 && h >= 480)
                        {
                            Screen.SetResolution(w, h, Screen.fullScreenMode);
                        }
                        result = new { w = Screen.width, h = Screen.height, mode = Screen.fullScreenMode.ToString(), asked = new[] { w, h } };
                        return true;
                    }

                case "calendar_provider_test":
                    {
                        // Registers the test entry-source - a mod's extension point going through its full path
                        // - docs/calendar.md.
                        GameCalendar.Register("test", (from, to, current) => new[]
                        {
                            new CalendarEntry { Id = "test:one", Title = "Test entry", Category = "other",
                                Start = from.AddDays(2), End = from.AddDays(3), AllDay = true, Detail = "added by a provider" }
                        });
                        DateTime now = DateTime.UtcNow;
                        result = GameCalendar.Describe(now, now.Year, now.Month);
                        return true;
                    }

                case "festival_dates":
                    {
                        // The real festival dates: Easter, and the starts/ends of every event across the years asked.
                        int from = args["from"]?.ToObject<int?>() ?? 2026, to = args["to"]?.ToObject<int?>() ?? 2035;
                        var easters = new List<object>();
                        for (int year = from; year <= to; year++)
                        {
                            // Each year gets one Easter row, then one row per event. A two-year
                            // range with three events gives 2 × (1 + 3) = 8 rows in the same list.
                            easters.Add(new { year, date = FestivalDates.Easter(year).ToString("MM-dd", CultureInfo.InvariantCulture) });
                            foreach (EventDef e in SeasonalEvents.Data.events)
                            {
                                easters.Add(new
                                {
                                    year, id = e.id,
                                    start = SeasonalEvents.WindowOf(e, year, out DateTime s, out DateTime _) ? s.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null as string,
                                    last = SeasonalEvents.WindowOf(e, year, out DateTime w, out DateTime en) ? en.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null
                                });
                            }
                        }
                        result = new { dates = easters };
                        return true;
                    }

                case "festival_goods":
                    {
                        // What a player may buy now: the festivals' goods (docs/events.md). The shop only offers them
                        // while a festival runs.
                        result = new
                        {
                            running = SeasonalEvents.RunningNow.Select(r => r.Def.id).ToArray(),
                            goods = SeasonalEvents.FestivalGoods().Select(v => new { prefab = v.prefab, label = v.label, price = v.price, count = v.count }).ToArray()
                        };
                        return true;
                    }

                case "festival_countdown":
                    {
                        // The turn of the year, brought forward (docs/events.md): start the countdown "seconds" ahead,
                        // or turn it off ("off") (tests/tools/festival-countdown.sh).
                        if (args["off"]?.ToObject<bool?>() == true)
                        {
                            // The minimum DateTime is what switches the test countdown off. The
                            // reply then prints it as its time of day, 00:00:00.
                            SeasonalEvents.TestTurnOfYear = DateTime.MinValue;
                        }
                        else
                        {
                            // Without a seconds argument the countdown starts 12 seconds ahead.
                            SeasonalEvents.TestCountdown(args["seconds"]?.ToObject<float?>() ?? 12f);
                        }
                        result = new
                        {
                            countdown = SeasonalEvents.TestTurnOfYear.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                            running = SeasonalEvents.RunningNow.Select(r => r.Def.id).ToArray()
                        };
                        return true;
                    }

                case "festival_fx":
                    // What the newest fireworks did, and the latest notice - for telling apart "the countdown didn't
                    // fire" from "it did and this client draws nothing".
                    result = new
                    {
                        burst = SeasonalEvents.LastCount,
                        particles = SeasonalEvents.Bursts,
                        lastNotice = SeasonalEvents.LastNotice
                    };
                    return true;

                case "event_validate":
                    result = ValidateEvents();
                    return true;

                default:
                    // Leaves result null so the caller can pass the command to another handler.
                    return false;
            }
        }

        // The running event, or the one "event" names if it runs (so a festival's goods, quests and the camps it
        // trims can be looked at while another one is current).
        static SeasonalEvents.Running RunningFor(JObject args)
        {
            // A missing or null event token casts to null, which selects the current event.
            string id = (string)args["event"];
            if (string.IsNullOrEmpty(id))
            {
                return SeasonalEvents.Current;
            }
            // A named event must be among those running now, so naming one that exists but is out
            // of season throws rather than returning null.
            return SeasonalEvents.RunningNow.FirstOrDefault(r => r.Def.id == id)
                ?? throw new InvalidOperationException(id + " doesn't run (as this client knows)");
        }

        /// <summary>
        /// Gathers every problem as a text line rather than stopping at the first one. It counts
        /// the quests and decorations it checks, and reports the sorted overlapping sets, the
        /// errors, and ok, which is true only when no error was found.
        /// </summary>
        static object ValidateEvents()
        {
            var errors = new List<string>();
            var ids = new HashSet<string>();
            // How many event quests and decorations there are.
            int quests = 0, decorations = 0;
            foreach (EventDef d in SeasonalEvents.Data.events)
            {
                string where = d.id;
                // HashSet.Add returns false for an id already seen, so each repeat after the first
                // adds one error.
                if (!ids.Add(d.id))
                {
                    errors.Add(where + ": id used twice");
                }
                // Rejects upper case, '_' and ':'. The ':' matters because the achievement check
                // below expects the key "event:" followed by the id.
                if (d.id != d.id.ToLowerInvariant() || d.id.Contains("_") || d.id.Contains(":"))
                {
                    errors.Add(where + ": id must be lower case without '_' or ':'");
                }
                if (string.IsNullOrEmpty(d.name))
                {
                    errors.Add(where + ": no name");
                }
                if (SeasonalEvents.Movable(d))
                {
                    // A movable one is placed by its rule (docs/events.md), not by fixed days
                    if (!SeasonalEvents.WindowOf(d, 2026, out _, out _) && !SeasonalEvents.WindowOf(d, 2027, out _, out _))
                    {
                        errors.Add(where + ": rule '" + d.rule + "' gives no days in 2026 or 2027");
                    }
                    // The length of a movable event must lie from 1 to 40 days inclusive.
                    if (d.days < 1 || d.days > 40)
                    {
                        errors.Add(where + $": days {d.days}");
                    }
                }
                else if (!SeasonalEvents.TryMonthDay(d.start, out int m1, out int z1)
                    || !SeasonalEvents.TryMonthDay(d.end, out int m2, out int z2))
                {
                    errors.Add(where + ": days " + d.start + " - " + d.end + " (MM-dd)");
                }
                // An empty fx is allowed, and newyear is the only effect name accepted.
                if (!string.IsNullOrEmpty(d.fx) && d.fx != "newyear")
                {
                    errors.Add(where + ": unknown fx " + d.fx);
                }
                foreach (VendorItem v in d.vendor)
                {
                    // The goods offered only while this festival runs (docs/events.md): a Valheim prefab with a price
                    if (ObjectDB.instance.GetItemPrefab(v.prefab) == null || v.price <= 0)
                    {
                        errors.Add(where + ": festival goods " + v.prefab + ": no such item or no price");
                    }
                }
                if (QuestManager.Npc(d.npc) == null)
                {
                    errors.Add(where + ": no quest giver " + d.npc);
                }
                if (!string.IsNullOrEmpty(d.cosmetic))
                {
                    // The crown must be a cosmetic that is earned (docs/cosmetics.md)
                    CosmeticDef crown = CosmeticCatalog.Get(d.cosmetic);
                    if (crown == null)
                    {
                        errors.Add(where + ": no cosmetic " + d.cosmetic);
                    }
                    else if (crown.Source != CosmeticSource.Earned)
                    {
                        errors.Add(where + ": cosmetic " + d.cosmetic + " isn't an earned one");
                    }
                }
                if (!string.IsNullOrEmpty(d.achievement))
                {
                    // The achievement granted on completing the quests, counted under its own key (docs/achievements.md)
                    Achievements.Def def = Achievements.All.FirstOrDefault(x => x.id == d.achievement);
                    if (def == null)
                    {
                        errors.Add(where + ": no achievement " + d.achievement);
                    }
                    else if (def.key != "event:" + d.id)
                    {
                        errors.Add(where + ": achievement " + def.id + " counts '" + def.key + "', not 'event:" + d.id + "'");
                    }
                }
                if (d.quests.Count == 0)
                {
                    errors.Add(where + ": no quests");
                }
                // The quest ids of this event only, so a requires entry pointing at another
                // event's quest or at an ordinary quest is reported.
                var theirs = new HashSet<string>(d.quests.Select(q => q.id));
                foreach (QuestDef q in d.quests)
                {
                    quests++;
                    string qwhere = where + " quest " + q.id;
                    // An event quest id must not match any quest in the ordinary quest database.
                    if (QuestManager.Db.quests.Any(x => x.id == q.id))
                    {
                        errors.Add(qwhere + ": same id as a quests.json quest (keep event keys short and distinct)");
                    }
                    if (string.IsNullOrEmpty(q.title))
                    {
                        errors.Add(qwhere + ": no title");
                    }
                    // A quest with no npc of its own is not checked here; only a named but unknown
                    // giver is an error.
                    if (!string.IsNullOrEmpty(q.npc) && QuestManager.Npc(q.npc) == null)
                    {
                        errors.Add(qwhere + ": no giver " + q.npc);
                    }
                    foreach (string r in q.requires ?? new List<string>())
                    {
                        if (!theirs.Contains(r))
                        {
                            errors.Add(qwhere + ": requires " + r + ", not a quest of this event");
                        }
                    }
                    // Any XP, levels, items, gear or reward choice on a festival quest is
                    // reported, since the error text says such rewards are ignored.
                    if (q.rewardXp > 0 || q.xpLevels > 0 || q.rewardItems.Count > 0 || q.rewardGear.Count > 0 || q.rewardChoice.Count > 0)
                    {
                        // The festivals give copper only.
                        errors.Add(qwhere + ": rewards other than copper (they are ignored)");
                    }
                    if (q.objectives.Count == 0)
                    {
                        errors.Add(qwhere + ": no objectives");
                    }
                    foreach (ObjectiveDef o in q.objectives)
                    {
                        // Collect targets are looked up whole, so a '|' list in a collect target
                        // is reported as a missing item.
                        if (o.type == "collect" && ObjectDB.instance.GetItemPrefab(o.target) == null)
                        {
                            errors.Add(qwhere + ": no item " + o.target);
                        }
                        if (o.type == "talk" && QuestManager.TalkTarget(Me, o.target) == null)
                        {
                            errors.Add(qwhere + ": no NPC " + o.target + " to talk to");
                        }
                        // A kill target passes when at least one of its '|' alternatives exists as
                        // a prefab: a|b with only b known gives no error.
                        if (o.type == "kill" && o.target.Split('|').All(t => ZNetScene.instance.GetPrefab(t) == null))
                        {
                            errors.Add(qwhere + ": no creature " + o.target);
                        }
                    }
                }
                foreach (EventDecor dec in d.decorations)
                {
                    decorations++;
                    // A decoration of the event, on its camp - and an error if it names a piece that isn't there
                    // or a camp that isn't
                    if (World.Builds.PieceShape.Resolve(dec.p) == null)
                    {
                        errors.Add(where + " decoration: no prefab of " + dec.p);
                    }
                    // A decoration without a camp belongs to the starter camp. The values * and
                    // outposts are accepted as they stand.
                    string camp = string.IsNullOrEmpty(dec.camp) ? "starter" : dec.camp;
                    // An unknown camp name is reported only while the camp list is non-empty, so
                    // validating before any camps are loaded flags none.
                    if (camp != "*" && camp != "outposts" && World.Camps.Get(camp) == null && World.Camps.All.Count > 0)
                    {
                        errors.Add(where + " decoration " + dec.p + ": no camp " + camp);
                    }
                }
            }
            // Every event cosmetic in the data must be present in the cosmetic catalog.
            foreach (EventCosmetic c in SeasonalEvents.Data.cosmetics)
            {
                if (CosmeticCatalog.Get(c.id) == null)
                {
                    errors.Add("cosmetic " + c.id + " isn't in the catalog");
                }
            }
            // Whether two events ever run at once (docs/events.md), over the year 2028, by the same rules the
            // server uses.
            var pairs = new SortedSet<string>();
            // Checks 366 days from the first of January of a leap year, so every calendar day, the
            // 29th of February included, is tried once.
            for (int i = 0; i < 366; i++)
            {
                // Midday UTC, the same time the event_calendar command uses, so both ask
                // InCalendar the same way.
                DateTime day = new DateTime(2028, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddDays(i);
                List<string> running = SeasonalEvents.Data.events
                    .Where(e => SeasonalEvents.InCalendar(e, day, out _)).Select(e => e.id).ToList();
                if (running.Count > 1)
                {
                    // The ids are sorted before joining and SortedSet drops repeats. Events b and
                    // a overlapping for two weeks therefore add the single entry a+b.
                    pairs.Add(string.Join("+", running.OrderBy(x => x).ToArray()));
                }
            }
            // The pairs are reported and are not counted as errors, so ok depends only on the
            // error list.
            return new
            {
                events = SeasonalEvents.Data.events.Count,
                quests,
                decorations,
                cosmetics = SeasonalEvents.Data.cosmetics.Count,
                pairs = pairs.ToArray(),
                errors,
                ok = errors.Count == 0
            };
        }
    }
}
