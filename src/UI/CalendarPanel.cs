/*
 * Runs the in-game calendar window: a six-week month grid with the chosen day's events beside it,
 * a second tab listing the repeating entries, and a form for booking guild events. All state is
 * static, so the shown month, the selected day and the half-typed booking survive each redraw.
 * Tick checks at most once a second while the window is open and redraws only when the string from
 * Sig changes; setting _built to null forces a redraw at the next check. Build clears the
 * drawn-record lists and then calls BuildMonth or BuildRegular. BuildMonth turns calendar entries
 * into Items, gives each a lane, and then draws cells, bars and the day pane in that order. Press,
 * Click, BuildNow and Describe drive the window and read back those records and the visible text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Events;
using ValheimMMO.Progression;
using ValheimMMO.WowHud;
using static ValheimMMO.WowHud.ActionBar;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The calendar: a month grid with festivals running across several days, next to
    /// that day's events, or a page of the repeating things. Click a day for its times.
    /// Everything is server time with the player's own time beside it.
    /// </summary>
    public static class CalendarPanel
    {
        /// <summary>
        /// Null until Bind runs, so Key and KeyLabel fall back to their defaults before that.
        /// </summary>
        private static ConfigEntry<string> _key;

        /// <summary>
        /// Parsed again on every read, so a changed setting applies at once; before Bind it is
        /// Alt+C.
        /// </summary>
        public static KeyBind Key => KeyBind.Parse(_key?.Value ?? "Alt+C");
        /// <summary>
        /// A blank or unbound key shows the console command instead, so the title line always names
        /// some way to open the window.
        /// </summary>
        public static string KeyLabel => string.IsNullOrWhiteSpace(_key?.Value) ? "/calendar" : _key.Value.Trim();

        /// <summary>The selected day.</summary>
        private static DateTime _sel = DateTime.MinValue;
        /// <summary>
        /// Maps each drawn date to its cell's button so Click can press it; emptied at the start of
        /// every build.
        /// </summary>
        private static readonly Dictionary<DateTime, Button> CellButtons = new Dictionary<DateTime, Button>();
        /// <summary>
        /// Anonymous records of what the last build drew, one list each for cells, bars and day
        /// rows; Describe returns them and Build empties them first.
        /// </summary>
        private static readonly List<object> DrawnCells = new List<object>();
        private static readonly List<object> DrawnBands = new List<object>();
        private static readonly List<object> DrawnDay = new List<object>();
        /// <summary>
        /// The month heading of the last month grid, reported by Describe.
        /// </summary>
        private static string _label = "";

        /// <summary>
        /// The palette festivals pick from by hash in ColorOf, so each festival keeps one colour.
        /// </summary>
        private static readonly Color[] FestivalColors = new Color[]
        {
            Theme.Gold, Theme.Warn, Theme.Eitr, Theme.Info, Theme.Good, Theme.Bad, Theme.Stamina, Theme.Mana,
        };

        /// <summary>
        /// Created lazily in Open and created again if the window object is no longer alive.
        /// </summary>
        private static UiWindow _win;
        /// <summary>
        /// 0 is the month grid and 1 is the Regular list; Open clamps to this range.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Zero until the first Open, which Open reads as "never shown" and answers by jumping to
        /// today.
        /// </summary>
        private static int _year;
        private static int _month;
        /// <summary>
        /// The Sig string of the last build; null means "redraw at the next Tick", which also skips
        /// the one-second wait.
        /// </summary>
        private static string _built;
        /// <summary>
        /// The tab and day the saved scroll position belongs to, so the position is kept only when
        /// the same list is redrawn.
        /// </summary>
        private static string _scrollFor;
        /// <summary>
        /// Set by UiKit.ScrollView in BuildDay or BuildRegular, so Build can read and restore the
        /// list's position.
        /// </summary>
        private static ScrollRect _scroll;
        /// <summary>
        /// Time.time before which Tick does not check the signature again.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// The navigation buttons from the last month grid, kept for Press; they are null on the
        /// Regular tab.
        /// </summary>
        private static Button _prevBtn;
        private static Button _nextBtn;
        private static Button _todayBtn;
        /// <summary>
        /// First day of the last drawn grid, reported by Describe.
        /// </summary>
        private static DateTime _gridStart;

        // The booking form's state. It lives here, not in the widgets, so it survives
        // a rebuild, which destroys them.
        private static bool _booking;
        /// <summary>
        /// Index into PlayerEvents.Kinds; BuildBooking resets it to 0 if it is out of range.
        /// </summary>
        private static int _bkKind;
        /// <summary>
        /// Index into PlayerEventsClient.Camps; reset to 0 whenever the camp list no longer reaches
        /// it.
        /// </summary>
        private static int _bkCamp;
        /// <summary>
        /// Length in hours, clamped to 1 through the server's maximum on every booking build.
        /// </summary>
        private static int _bkHours = 2;
        private static string _bkTitle = "";
        private static string _bkText = "";
        /// <summary>
        /// The start time as typed, in the player's own clock; TryStart parses it.
        /// </summary>
        private static string _bkTime = "20:00";
        /// <summary>
        /// An error message shown under the form; cleared when the form opens and after a booking
        /// is sent.
        /// </summary>
        private static string _bkStatus = "";
        /// <summary>
        /// The live "your time · UTC" line of the form, rewritten on each keystroke by
        /// UpdateBookingInfo.
        /// </summary>
        private static Text _bkInfo;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }
        public static int Tab { get { return _tab; } }
        public static int Year { get { return _year; } }
        public static int Month { get { return _month; } }
        public static DateTime Selected { get { return _sel; } }

        /// <summary>
        /// Registers the key setting; until this runs, Key uses the default Alt+C.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _key = config.Bind("Keys", "Calendar", "Alt+C",
                "Open the calendar (festivals, resets, contests; also /calendar and the Esc menu), e.g. Alt+C; empty = none. Home, End, Insert, Delete and Page Up/Down are building keys");
        }

        /// <summary>
        /// Adds a console command that opens the window on the remembered tab and month.
        /// </summary>
        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("calendar", "- the calendar: festivals, resets and contests",
                delegate (Terminal.ConsoleEventArgs args) { Open(); });
        }

        /// <summary>
        /// Arguments at their defaults keep the current tab and month; a valid year with month 1 to
        /// 12 jumps straight to that month.
        /// </summary>
        public static void Open(int tab = -1, int year = 0, int month = 0)
        {
            // Nothing opens without a local player; Tick also closes the window when the player is
            // gone.
            if (Player.m_localPlayer == null) return;
            // First open, or the window was destroyed, so a new one is made with Close as its
            // close callback.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("CalendarWindow", Width, Height, Close);

            // Any non-negative tab is clamped, so Open(5) shows the Regular tab.
            if (tab >= 0) _tab = Mathf.Clamp(tab, 0, 1);
            // IsOpen is read before the window opens, so opening from closed always resets to
            // today's month, while calling Open on an open window without a month keeps the
            // current view.
            if (year > 0 && month >= 1 && month <= 12) { _year = year; _month = month; SelectDefault(); }
            else if (_year == 0 || !IsOpen) Today();
            // Forces the next Tick to draw, even if nothing in the signature changed.
            _built = null;
            // Asks for player events as the window opens; Tick calls the one-argument-less form
            // again on each check.
            PlayerEventsClient.Refresh(true);

            // Already open means the call only brings the window to the front.
            if (!_win.IsOpen) _win.Open(); else _win.Raise();
        }

        /// <summary>
        /// Leaves booking mode, so reopening shows the day list; the typed title, text and time
        /// stay in their fields.
        /// </summary>
        public static void Close()
        {
            _booking = false;
            if (IsOpen) _win.Close();
        }

        // ---- state -------------------------------------------------------------

        /// <summary>Today on this player's own clock.</summary>
        private static DateTime LocalToday { get { return DateTime.Now.Date; } }

        /// <summary>
        /// Jumps to the player's current month and selects today; it is also the Today button's
        /// click handler.
        /// </summary>
        private static void Today()
        {
            DateTime t = LocalToday;
            _year = t.Year; _month = t.Month; _sel = t;
            _built = null;
        }

        /// <summary>Selects today if it is in the shown month, otherwise the first of the month.</summary>
        private static void SelectDefault()
        {
            DateTime t = LocalToday;
            // E.g. showing March while today is 14 April selects 1 March; showing April selects 14
            // April.
            _sel = t.Year == _year && t.Month == _month ? t : new DateTime(_year, _month, 1);
        }

        /// <summary>
        /// Steps from the first of the month, so the current day number never matters, and refuses
        /// to leave the years 2000 to 2100: from December 2100, Step(1) changes nothing.
        /// </summary>
        private static void Step(int months)
        {
            DateTime next = new DateTime(_year, _month, 1).AddMonths(months);
            if (next.Year < 2000 || next.Year > 2100) return;
            _year = next.Year;
            _month = next.Month;
            // A month change drops the old selection for today or the first of the month.
            SelectDefault();
            _built = null;
        }

        /// <summary>
        /// Clicking a spill-over day switches the view to that day's month: showing March, a click
        /// on 27 February in the first row shows February with the 27th selected.
        /// </summary>
        private static void Select(DateTime day)
        {
            _sel = day.Date;
            if (day.Year != _year || day.Month != _month) { _year = day.Year; _month = day.Month; }
            _built = null;
        }

        // ---- refresh -----------------------------------------------------------

        /// <summary>
        /// Everything the panel shows comes from a synced collection, so revisioning it
        /// and the server's minute is enough to know the grid has changed underneath.
        /// </summary>
        private static string Sig()
        {
            // While booking, the minute is left out, so the form and its input fields are not
            // rebuilt every minute; otherwise the UTC minute keeps statuses and the title clock
            // current.
            string booking = _booking ? "booking" : DateTime.UtcNow.ToString("yyyyMMddHHmm");
            // The local date is included so the today outline moves at local midnight even when
            // nothing else changes.
            return _tab + "|" + _year + "|" + _month + "|" + _sel.ToString("yyyyMMdd") + "|" +
                SeasonalEvents.Version + "|" + GameCalendar.Version + "|" + OpenZones.Count + "|" + booking +
                "|" + LocalToday.ToString("yyyyMMdd");
        }

        /// <summary>
        /// With no local player the window closes; when closed, only the open key is checked.
        /// </summary>
        public static void Tick()
        {
            if (Player.m_localPlayer == null) { if (IsOpen) Close(); return; }

            if (IsOpen)
            {
                // Esc or the open key closes the window, except while a text field has focus or
                // the settings panel is capturing a key.
                if (!UiKit.Typing && !SettingsPanel.Capturing && (UiKit.EscPressed() || Key.Down())) { Close(); return; }
                // After the first build, checks run at most once a second of game time.
                if (_built != null && Time.time < _nextCheck) return;
                _nextCheck = Time.time + 1f;
                // Player events are refreshed on each check, before the signature is read, so new
                // data can change it.
                PlayerEventsClient.Refresh();
                string sig = Sig();
                if (sig == _built) return;
                // Refuse to rebuild while the player is typing in the booking form; the next tick picks it up.
                if (_booking && UiKit.Typing) return;
                Build(sig);
                return;
            }

            if (Key.Down() && !UiKit.Typing && !SettingsPanel.Capturing && AbilityRunner.CanTakeInput()) Open();
        }

        // ---- build -------------------------------------------------------------

        private static void Build(string sig)
        {
            // Only the tab and selected day decide whether the old scroll position still fits; a
            // new minute or version keeps it.
            string scrollKey = _tab + "|" + _sel.ToString("yyyyMMdd");
            // Unity's normalized position 1 is the top, so a new tab or day opens scrolled to the
            // top.
            float at = _scroll != null && _built != null && scrollKey == _scrollFor ? _scroll.verticalNormalizedPosition : 1f;
            // Stored before drawing, so the next Tick compares against this signature.
            _built = sig;
            _scrollFor = scrollKey;

            DateTime utc = DateTime.UtcNow;

            // An unset selection falls back to today or the first of the shown month.
            if (_sel == DateTime.MinValue)
            {
                SelectDefault();
            }
            // Both clocks are to the minute, and the minute is in Sig, so the title ticks over
            // once a minute outside booking mode.
            _win.SetTitle("Calendar", "Server time " + utc.ToString("HH:mm") + " UTC  ·  your time " +
                DateTime.Now.ToString("HH:mm") + "  ·  " + KeyLabel + " opens this window");

            // A tab click only records the index and forces a redraw at the next Tick.
            _win.SetTabs(new string[] { "Month", "Regular" }, _tab, delegate (int index)
            {
                _tab = index;
                _built = null;
            });
            _win.NoFooter();

            RectTransform body = _win.NewContent();
            // Start from nothing each build, so nothing resolves to a widget the last build destroyed.
            _scroll = null;
            // The Regular tab draws no navigation buttons, so they stay null and Press returns
            // false there.
            _todayBtn = _nextBtn = _prevBtn = null;
            CellButtons.Clear();
            DrawnCells.Clear();
            DrawnBands.Clear();
            DrawnDay.Clear();

            if (_tab == 0) BuildMonth(body, utc);
            else
            {
                List<CalendarEntry> pinned;
                List<CalendarEntry> regular;
                // Only the regular list is used here; the pinned entries for the month are not
                // drawn on this tab.
                GameCalendar.Month(_year, _month, utc, out pinned, out regular);
                BuildRegular(body, regular, utc);
            }

            // _scroll is set by the ScrollView the build just made, so the old position goes onto
            // the new list.
            if (_scroll != null) _scroll.verticalNormalizedPosition = at;
        }

        // ---- the month grid ----------------------------------------------------

        private const float Width = 1040f;
        /// <summary>
        /// The window size passed to UiWindow.Create; the grid and day pane share its content area.
        /// </summary>
        private const float Height = 760f;
        /// <summary>
        /// Width of the selected-day pane on the right; the grid gets what is left after this and
        /// PaneGap.
        /// </summary>
        private const float PaneW = 300f;
        private const float PaneGap = 16f;
        /// <summary>
        /// Width of the week-number column left of the grid.
        /// </summary>
        private const float WeekColW = 26f;
        private const float NavH = 36f;
        /// <summary>
        /// Top of the weekday header row, below the navigation strip.
        /// </summary>
        private const float DayHeadY = 42f;
        private const float DayHeadH = 22f;
        /// <summary>
        /// Top of the first week row; the day pane's list also starts here so both line up.
        /// </summary>
        private const float GridTop = 66f;
        /// <summary>
        /// Offset of the first lane below a cell's top, which leaves room for the date.
        /// </summary>
        private const float LaneTop = 23f;
        private const float LaneStep = 19f;
        private const float LaneH = 19f;
        /// <summary>
        /// Lanes drawn per day; anything in a higher lane makes the day show "+N more" instead.
        /// </summary>
        private const int Lanes = 3;
        /// <summary>
        /// Height of a row in the day pane, also the space kept below that pane's list.
        /// </summary>
        private const float PaneRowH = 72f;

        /// <summary>
        /// One calendar entry as the grid sees it: the local days it covers, its colour and its
        /// lane.
        /// </summary>
        private sealed class Item
        {
            public CalendarEntry E;
            /// <summary>First and last day it is on, inclusive. A one-day event is its own day.</summary>
            public DateTime D0, D1;
            /// <summary>
            /// Picked by ColorOf when the item is made.
            /// </summary>
            public Color Color;
            /// <summary>A vendor's limited offer; counted on the day rather than drawn in a lane.</summary>
            public bool Offer { get { return E.Category == "vendor"; } }
            /// <summary>Something worth a colour of its own across several cells, rather than a chip on the one day.</summary>
            public bool Band { get { return E.Category != "player" && (E.AllDay || D1 > D0); } }
            /// <summary>
            /// Stays -1 for offers, which are counted rather than given a lane.
            /// </summary>
            public int Lane = -1;
        }

        /// <summary>
        /// Marks the value as UTC whatever its Kind and converts it to the player's clock, e.g.
        /// 23:30 UTC becomes 01:30 the next day at UTC+2.
        /// </summary>
        private static DateTime Local(DateTime utc)
        {
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Works out which days an entry covers; the end is exclusive, so the last day is the day
        /// of the tick before it.
        /// </summary>
        private static Item MakeItem(CalendarEntry e)
        {
            Item it = new Item { E = e };
            // An event from 20:00 to 00:00 ends on the day it starts, not the day after; an end at
            // or before the start counts as the start.
            DateTime lastMoment = e.End > e.Start ? e.End.AddTicks(-1) : e.Start;
            // All-day entries keep their stored dates as they are, while timed ones are moved to
            // the player's own dates.
            if (e.AllDay) { it.D0 = e.Start.Date; it.D1 = lastMoment.Date; }
            else { it.D0 = Local(e.Start).Date; it.D1 = Local(lastMoment).Date; }
            it.Color = ColorOf(e);
            // A player event is shown on the day it starts only.
            if (e.Category == "player") it.D1 = it.D0;
            return it;
        }

        /// <summary>
        /// Festivals get a palette colour from a hash, player events their own hex colour, and each
        /// other category a fixed theme colour.
        /// </summary>
        private static Color ColorOf(CalendarEntry e)
        {
            switch (e.Category)
            {
                case "festival":
                {
                    // A hash computed here from the characters, so a festival's colour depends
                    // only on its id, or its title when it has no id.
                    int hash = 17;
                    string key = e.Id ?? e.Title;
                    foreach (char c in key) hash = unchecked(hash * 31 + c);
                    // Masking the sign bit keeps the remainder non-negative even after the
                    // multiplication has wrapped past int.MaxValue.
                    return FestivalColors[(hash & 0x7fffffff) % FestivalColors.Length];
                }
                case "player":
                {
                    Color c;
                    // E.g. "#FF8800" parses; a null or unparseable colour falls back to gold.
                    if (ColorUtility.TryParseHtmlString(e.ColourHex ?? "", out c)) return c;
                    return Theme.Gold;
                }
                case "contest": return Theme.Info;
                case "vendor": return Theme.Good;
                default: return Theme.IronLight;
            }
        }

        /// <summary>
        /// Moves to the Thursday of the day's Monday-based week and counts weeks from that
        /// Thursday's year, which is how ISO weeks are numbered; e.g. Sunday 1 January 2023 maps to
        /// Thursday 29 December 2022, day 363, week 52.
        /// </summary>
        public static int IsoWeek(DateTime d)
        {
            DateTime thursday = d.Date.AddDays(3 - (((int)d.DayOfWeek + 6) % 7));
            return (thursday.DayOfYear - 1) / 7 + 1;
        }

        /// <summary>Monday on or before the first of the month, which is where the 6-week grid starts.</summary>
        public static DateTime GridStart(int year, int month)
        {
            DateTime first = new DateTime(year, month, 1);
            return first.AddDays(-(((int)first.DayOfWeek + 6) % 7));
        }

        /// <summary>
        /// Lays out the month view: navigation strip, week numbers and 42 day cells, bars and chips
        /// over them, then the selected day's pane.
        /// </summary>
        private static void BuildMonth(RectTransform root, DateTime now)
        {
            float w = _win.ContentWidth;
            float h = _win.ContentHeight;
            // E.g. a 1000-wide content area leaves 684 for the grid and (684 - 26) / 7 = 94 per
            // day column.
            float gridW = w - PaneW - PaneGap;
            float cellW = (gridW - WeekColW) / 7f;
            // Floored so six rows never add up to more than the content height.
            float cellH = Mathf.Floor((h - GridTop) / 6f);

            DateTime today = LocalToday;
            DateTime gridStart = GridStart(_year, _month);
            // Exclusive end: 42 days is six full weeks from the Monday start.
            DateTime gridEnd = gridStart.AddDays(42);
            _gridStart = gridStart;

            // Local dates and UTC can differ by a day, so collect a day either side of the grid.
            DateTime span0 = DateTime.SpecifyKind(gridStart.AddDays(-1), DateTimeKind.Utc);
            DateTime span1 = DateTime.SpecifyKind(gridEnd.AddDays(1), DateTimeKind.Utc);

            // One item per event, dropping repeats of the same id, and only what touches the grid.
            List<Item> all = GameCalendar.Collect(span0, span1, now)
                .Where(delegate (CalendarEntry e) { return !e.Regular && e.Start != DateTime.MinValue; })
                .GroupBy(delegate (CalendarEntry e) { return e.Id ?? (e.Title + e.Start.Ticks); })
                .Select(delegate (IGrouping<string, CalendarEntry> g) { return g.First(); })
                .Select(MakeItem)
                .Where(delegate (Item i) { return i.D1 >= gridStart && i.D0 < gridEnd; })
                .ToList();

            // Greedy lane assignment so an event keeps the same lane on every day it runs,
            // festivals first, then other bands, then single-day chips.
            bool[,] taken = new bool[42, 32];
            // Offers get no lane; the rest are placed longest-lived kind first, then by first day,
            // last day, start time and title, so the same data always gets the same lanes.
            foreach (Item it in all.Where(delegate (Item i) { return !i.Offer; })
                .OrderBy(delegate (Item i) { return i.E.Category == "festival" ? 0 : i.Band ? 1 : 2; })
                .ThenBy(delegate (Item i) { return i.D0; })
                .ThenBy(delegate (Item i) { return i.D1; })
                .ThenBy(delegate (Item i) { return i.E.Start; })
                .ThenBy(delegate (Item i) { return i.E.Title; }))
            {
                // Clamped to the grid, so an event that began before the first shown Monday starts
                // at column 0.
                int x0 = Mathf.Max(0, (int)(it.D0 - gridStart).TotalDays);
                int x1 = Mathf.Min(41, (int)(it.D1 - gridStart).TotalDays);
                int lane = 0;
                while (lane < 31 && Enumerable.Range(x0, x1 - x0 + 1).Any(delegate (int d) { return taken[d, lane]; })) lane++;
                it.Lane = lane;
                for (int d = x0; d <= x1; d++) taken[d, lane] = true;
            }

            // A day draws up to three lanes; if anything on it sits lower, it keeps two and
            // counts the rest as "+N more", so nothing overlaps.
            Item[,] laneItem = new Item[42, 3];
            int[] hidden = new int[42];
            int[] offers = new int[42];
            var onDay = new List<Item>[42];
            for (int i = 0; i < 42; i++)
            {
                DateTime day = gridStart.AddDays(i);
                // Every item on the day, offers included; the day's tooltip and the day pane use
                // this list.
                var daily = onDay[i] = all.Where(delegate (Item x) { return x.D0 <= day && x.D1 >= day; }).ToList();
                offers[i] = daily.Count(delegate (Item x) { return x.Offer; });
                List<Item> bands = daily.Where(delegate (Item x) { return !x.Offer; }).ToList();
                // E.g. lanes 0, 1, 2 and 4 on one day: cap becomes 2, so lanes 0 and 1 are drawn
                // and two are counted, leaving lane 2's slot free for the "+2 more" line.
                int cap = bands.Any(delegate (Item x) { return x.Lane >= Lanes; }) ? 2 : Lanes;
                foreach (Item x in bands)
                {
                    if (x.Lane < cap) laneItem[i, x.Lane] = x;
                    else hidden[i]++;
                }
            }

            // ---- header ---------------------------------------------------

            RectTransform nav = UiKit.Box("Nav", root, 0, 0, gridW, NavH);

            _prevBtn = UiKit.IconButton(nav, KitSprites.Chevron, 32f, delegate { Step(-1); }, false);
            UiKit.PlaceBox(_prevBtn.transform, 0, 2, 32, 32);
            ItemTooltip.AttachText(_prevBtn.gameObject, delegate { return "Previous month"; });

            // Invariant culture keeps the month name in English whatever the system language.
            _label = new DateTime(_year, _month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            Text title = UiKit.MakeText(nav, _label, TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter);
            UiKit.PlaceBox(title.rectTransform, 38, 3, 196, 30);
            // May shrink the font by up to four points before cutting the name.
            Single(title, 196, shrink: 4);

            _nextBtn = UiKit.IconButton(nav, KitSprites.Chevron, 32f, delegate { Step(1); }, true);
            UiKit.PlaceBox(_nextBtn.transform, 240, 2, 32, 32);
            ItemTooltip.AttachText(_nextBtn.gameObject, delegate { return "Next month"; });

            // The Today button is enabled only once the view has moved off today, and Press
            // refuses a disabled button.
            bool moved = _year != today.Year || _month != today.Month || _sel != today;
            _todayBtn = UiKit.Button(nav, "Today", ButtonKind.Secondary, Today, moved);
            RectTransform tb = (RectTransform)_todayBtn.transform;
            UiKit.PlaceBox(tb, 284, 3, Mathf.Max(80, tb.sizeDelta.x), 30);

            // The hint starts 12 units right of the Today button, however wide that button turned
            // out.
            float textX = 284 + Mathf.Max(80, tb.sizeDelta.x) + 12;
            Text hint = UiKit.MakeText(nav, "Click a day for its times", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleRight);
            UiKit.PlaceBox(hint.rectTransform, textX, 6, gridW - textX, 24);
            Single(hint, gridW - textX);

            // ---- the grid -------------------------------------------------

            RectTransform grid = UiKit.Box("Grid", root, 0, 0, gridW, h);

            Text wk = UiKit.MakeText(grid, "Wk", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);
            UiKit.PlaceBox(wk.rectTransform, 0, DayHeadY, WeekColW, DayHeadH);
            ItemTooltip.AttachText(wk.gameObject, delegate { return "Week of the year (weeks start on Monday)"; });

            string[] weekday = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            for (int d = 0; d < 7; d++)
            {
                // Saturday and Sunday headings are gold.
                Text t = UiKit.MakeText(grid, weekday[d], TextStyle.SmallBold, d >= 5 ? Theme.Gold : Theme.TextDim, TextAnchor.MiddleCenter);
                UiKit.PlaceBox(t.rectTransform, WeekColW + d * cellW, DayHeadY, cellW - 2, DayHeadH);
                Single(t, cellW - 2);
            }

            for (int row = 0; row < 6; row++)
            {
                // Each row's week number comes from its Monday.
                Text week = UiKit.MakeText(grid, IsoWeek(gridStart.AddDays(row * 7)).ToString(CultureInfo.InvariantCulture),
                    TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);
                UiKit.PlaceBox(week.rectTransform, 0, GridTop + row * cellH + 2, WeekColW, 20);

                for (int col = 0; col < 7; col++)
                {
                    int i = row * 7 + col;
                    DateTime day = gridStart.AddDays(i);
                    // Cells are drawn 2 units smaller than their pitch, which leaves the gaps
                    // between them.
                    Cell(grid, day, WeekColW + col * cellW, GridTop + row * cellH, cellW - 2, cellH - 2,
                        inMonth: day.Month == _month, isToday: day == today, selected: day == _sel, offerCount: offers[i], on: onDay[i]);
                }
            }

            // ---- bands ----------------------------------------------------

            RectTransform over = UiKit.Box("Bands", root, 0, 0, gridW, h);
            for (int row = 0; row < 6; row++)
            {
                for (int lane = 0; lane < Lanes; lane++)
                {
                    for (int col = 0; col < 7; col++)
                    {
                        Item it = laneItem[row * 7 + col, lane];
                        if (it == null) continue;
                        // Extends right while the next column in this row holds the same item in
                        // the same lane; a run never crosses a row, so a multi-week band becomes
                        // one bar per week.
                        int run = col;
                        while (run < 6 && laneItem[row * 7 + run + 1, lane] == it) run++;

                        float x = WeekColW + col * cellW + 3;
                        float y = GridTop + row * cellH + LaneTop + lane * LaneStep;
                        // Covers the run's columns less a 2-unit gap and 6 units of inset, 3 on
                        // each side.
                        float bw = (run - col + 1) * cellW - 2 - 6;
                        DateTime cells0 = gridStart.AddDays(row * 7 + col);
                        DateTime cells1 = gridStart.AddDays(row * 7 + run);
                        // Dimmed only when both ends of the segment are outside the shown month.
                        bool off = cells0.Month != _month && cells1.Month != _month;

                        // Only the segment holding the band's first day gets the start edge; its
                        // later weeks have none.
                        if (it.Band) Band(over, it, x, y, bw, off, cells0 == it.D0);
                        else Chip(over, it, x, y, bw, off);
                        DrawnBands.Add(new
                        {
                            id = it.E.Id, title = it.E.Title, category = it.E.Category, band = it.Band,
                            row, c0 = col, c1 = run, lane,
                            start = cells0.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            end = cells1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        });
                        // Skips the columns this segment already covered; the loop then steps past
                        // it.
                        col = run;
                    }
                }
            }
            // The "+N more" line goes where the third lane would be, which the cap left empty.
            for (int i = 0; i < 42; i++)
            {
                if (hidden[i] <= 0) continue;
                int row = i / 7;
                int col = i % 7;
                Text more = UiKit.MakeText(over, "+" + hidden[i] + " more", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
                UiKit.PlaceBox(more.rectTransform, WeekColW + col * cellW + 6, GridTop + row * cellH + LaneTop + 2 * LaneStep - 1, cellW - 12, 20);
                Single(more, cellW - 12);
            }

            // ---- selected day --------------------------------------------

            int selIndex = Mathf.Clamp((int)(_sel - gridStart).TotalDays, 0, 41);
            BuildDay(root, gridW + PaneGap, h, onDay[selIndex].Where(delegate (Item i) { return i.D0 <= _sel && i.D1 >= _sel; }).ToList(), now, today);
        }

        /// <summary>
        /// One day. The box behind it is the click target and carries the count and the
        /// full list in its tooltip, so a busy day is still readable at this size.
        /// </summary>
        private static void Cell(RectTransform grid, DateTime day, float x, float y, float w, float h,
            bool inMonth, bool isToday, bool selected, int offerCount, List<Item> on)
        {
            RectTransform box = UiKit.Box("Day " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), grid, x, y, w, h);
            bool weekend = day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
            // Out-of-month days are much fainter, weekends slightly darker; this image catches the
            // clicks for the whole cell.
            UiKit.Img(box, KitSprites.Rounded,
                new Color(0, 0, 0, inMonth ? (weekend ? 0.38f : 0.30f) : 0.10f), true).raycastTarget = true;

            // The highlight the hover effect fades; a selected day keeps a faint tint on it.
            Image glow = UiKit.Img(UiKit.Stretch("Highlight", box), KitSprites.Rounded,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, selected ? 0.12f : 0f), true);
            if (selected) UiKit.Img(UiKit.Stretch("Selected", box), KitSprites.Outline,
                new Color(Theme.GoldDim.r, Theme.GoldDim.g, Theme.GoldDim.b, 0.9f), true);
            if (isToday)
            {
                // Today gets two outlines, the second inset by one unit.
                UiKit.Img(UiKit.Stretch("Today", box), KitSprites.Outline, Theme.GoldBright, true);
                UiKit.Img(UiKit.Stretch("Today2", box, 1f), KitSprites.Outline, Theme.Gold, true);
            }

            Button b = box.gameObject.AddComponent<Button>();
            // HoverFx does the visual feedback, and navigation is off so keyboard or pad movement
            // does not walk across the cells.
            b.transition = Selectable.Transition.None;
            Navigation nav = b.navigation;
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
            DateTime pick = day;
            // A click selects this cell's date, which forces a redraw.
            b.onClick.AddListener(delegate { Select(pick); });

            HoverFx fx = box.gameObject.AddComponent<HoverFx>();
            fx.Highlight = glow;
            fx.IdleAlpha = selected ? 0.12f : 0f;
            fx.HoverAlpha = selected ? 0.16f : 0.07f;
            fx.Owner = b;
            UiKit.AddClickSound(box.gameObject);

            // Keyed by date, so Click can find a cell by the day alone.
            CellButtons[day] = b;

            if (on.Count > 0)
            {
                // The tooltip lists every non-offer title and then the offer count.
                List<string> lines = on.Where(delegate (Item i) { return !i.Offer; }).Select(delegate (Item i) { return i.E.Title; }).ToList();
                if (offerCount > 0) lines.Add(offerCount == 1 ? "1 limited offer" : offerCount + " limited offers");
                string tip = day.ToString("dddd, MMMM d", CultureInfo.InvariantCulture) + "\n" + string.Join("\n", lines.ToArray());
                ItemTooltip.AttachText(box.gameObject, delegate { return tip; });
            }

            // The first of each month shows its month, e.g. "Mar 1", so month changes inside the
            // grid stand out.
            string number = day.Day == 1 ? day.ToString("MMM d", CultureInfo.InvariantCulture) : day.Day.ToString(CultureInfo.InvariantCulture);
            Color tone = isToday ? Theme.GoldBright : (inMonth ? Theme.Text : Theme.TextMuted);
            Text num = UiKit.MakeText(box, number, TextStyle.SmallBold, tone, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(num.rectTransform, 6, 1, w - 12, 21);
            Single(num, w - 12);

            // How many limited offers are out that day, beside the date when there is room;
            // the full list is in the tooltip.
            float numW = num.preferredWidth;
            // Room left of the date: cell width less 6 left padding, the date's width, an 8 gap
            // and 6 right padding; e.g. a 92-wide cell with a 20-wide date leaves 58.
            float space = w - 6 - numW - 8 - 6;
            if (offerCount > 0 && space > 20)
            {
                Color c = inMonth ? Theme.Good : new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, 0.5f);
                Text owner = UiKit.MakeText(box, offerCount == 1 ? "1 offer" : offerCount + " offers", TextStyle.Caption, c, TextAnchor.MiddleRight);
                UiKit.PlaceBox(owner.rectTransform, w - 6 - (space - 11), 1, space - 11, 21);
                Single(owner, space - 11);
                // A cut label such as "3 off..." is replaced by the bare number.
                if (owner.text.EndsWith("...", StringComparison.Ordinal))
                {
                    owner.text = offerCount.ToString(CultureInfo.InvariantCulture);
                    Single(owner, space - 11);
                }
                float ownerW = owner.preferredWidth;
                // The label is right-aligned, so the dot goes 10 units left of where its text
                // actually starts.
                RectTransform dot = UiKit.Box("OfferDot", box, w - 6 - ownerW - 10, 8, 7, 7);
                UiKit.Img(dot, KitSprites.Circle, owner.color);
            }

            // The same flag is stored under both today and isToday.
            DrawnCells.Add(new
            {
                date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), day = day.Day, weekday = day.DayOfWeek.ToString(),
                inMonth, today = isToday, isToday, selected, offers = offerCount,
                events = on.Where(delegate (Item i) { return !i.Offer; }).Select(delegate (Item i) { return i.E.Id; }).ToArray(),
            });
        }

        /// <summary>
        /// Draws a multi-day or all-day bar: a dark fill of the item's colour, a solid edge on its
        /// first day, and the title.
        /// </summary>
        private static void Band(RectTransform parent, Item it, float x, float y, float w, bool dim, bool starts)
        {
            Color c = it.Color;
            float a = dim ? 0.45f : 1f;
            RectTransform bar = UiKit.Box("Band " + it.E.Id, parent, x, y, w, 17f);
            // The fill uses half the colour's brightness, and a dimmed bar uses 0.45 of the alpha.
            UiKit.Img(bar, KitSprites.Rounded, new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, 0.92f * a), true);

            // A solid edge only on the day it starts.
            if (starts)
            {
                RectTransform edge = UiKit.Box("Start", bar, 0, 0, 3f, 17f);
                UiKit.Img(edge, KitSprites.Square, new Color(c.r, c.g, c.b, a));
            }

            // The title goes on the bar layer, not inside the bar, with 6 units of left inset.
            Text title = UiKit.MakeText(parent, it.E.Title, TextStyle.Caption, dim ? Theme.TextDim : Theme.Text, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(title.rectTransform, x + 6, y - 1, w - 9, LaneH);
            Single(title, w - 9);
        }

        /// <summary>A timed event is a dot and the time it opens, not a bar.</summary>
        private static void Chip(RectTransform parent, Item it, float x, float y, float w, bool dim)
        {
            Color c = it.Color;
            RectTransform dot = UiKit.Box("Dot " + it.E.Id, parent, x + 2, y + 5, 7, 7);
            UiKit.Img(dot, KitSprites.Circle, new Color(c.r, c.g, c.b, dim ? 0.45f : 1f));

            // The time is the player's own, e.g. 18:00 UTC at UTC+1 reads "19:00 Title".
            string time = Local(it.E.Start).ToString("HH:mm") + " " + it.E.Title;
            Text label = UiKit.MakeText(parent, time, TextStyle.Caption, dim ? Theme.TextMuted : Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(label.rectTransform, x + 12, y - 1, w - 12, 19);
            Single(label, w - 12);
        }

        // ---- the selected day --------------------------------------------------

        private static void BuildDay(RectTransform root, float x, float h, List<Item> on, DateTime now, DateTime today)
        {
            RectTransform pane = UiKit.Box("DayList", root, x, 0, PaneW, h);
            UiKit.Inset(pane);

            float innerW = PaneW - 24;

            Text head = UiKit.MakeText(pane, _sel.ToString("dddd, MMMM d", CultureInfo.InvariantCulture),
                TextStyle.BodyBold, Theme.GoldBright, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(head.rectTransform, 12, 8, innerW, 26);
            Single(head, innerW);

            // Events and offers are split; festivals come first, then by start time and title.
            List<Item> day = on
                .Where(delegate (Item i) { return !i.Offer; })
                .OrderBy(delegate (Item i) { return i.E.Category == "festival" ? 0 : 1; })
                .ThenBy(delegate (Item i) { return i.E.Start; })
                .ThenBy(delegate (Item i) { return i.E.Title; })
                .ToList();
            List<Item> offers = on.Where(delegate (Item i) { return i.Offer; })
                .OrderBy(delegate (Item i) { return i.E.Start; }).ThenBy(delegate (Item i) { return i.E.Title; }).ToList();

            // E.g. "Today · 2 events · 1 limited offer", or "nothing planned" when both lists are
            // empty.
            List<string> parts = new List<string>();
            if (_sel == today) parts.Add("Today");
            if (day.Count > 0) parts.Add(day.Count == 1 ? "1 event" : day.Count + " events");
            if (offers.Count > 0) parts.Add(offers.Count == 1 ? "1 limited offer" : offers.Count + " limited offers");
            if (day.Count == 0 && offers.Count == 0) parts.Add("nothing planned");
            Text sub = UiKit.MakeText(pane, string.Join("  ·  ", parts.ToArray()), TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(sub.rectTransform, 12, 34, innerW, 22);
            Single(sub, innerW);

            RectTransform rule = UiKit.Box("Rule", pane, 12, 60, innerW, 2);
            UiKit.Img(rule, KitSprites.LineFade, new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.7f));

            const float listTop = GridTop;
            // The list starts level with the grid's first row and is PaneRowH shorter than the
            // pane.
            RectTransform scroll = UiKit.ScrollView(UiKit.Box("List", pane, 6, listTop, PaneW - 12, h - PaneRowH), out _scroll);
            float rowW = PaneW - 26;
            Flow list = new Flow(scroll);

            // The form replaces the list only while booking is still allowed; otherwise booking
            // mode is dropped below.
            if (_booking && CanBookHere())
            {
                BuildBooking(list, rowW, today);
                UiKit.SetScrollHeight(scroll, list.Y);
                return;
            }
            _booking = false;

            if (CanBookHere())
            {
                RectTransform r = list.Strip(34f, 6f);
                // Disabled for days before today; a click opens the form with the old error
                // cleared and forces a redraw.
                ItemTooltip.AttachText(UiKit.Button(r, "Book an event", ButtonKind.Primary, new Vector2(0.5f, 0.5f), Vector2.zero, rowW - 8,
                    delegate { _booking = true; _bkStatus = ""; _built = null; }, _sel >= today).gameObject,
                    delegate { return "Book an event for guild " + PlayerEventsClient.Guild + " on " + _sel.ToString("dddd, MMMM d") + ". Other players can mark Interested and get a reminder."; });
            }

            if (day.Count == 0 && offers.Count == 0)
            {
                list.Note("Nothing on this day. The Regular tab has the daily and weekly things.", 48f, TextAnchor.MiddleCenter);
            }
            else
            {
                if (day.Count > 0)
                {
                    Caption(list, "Festivals and events", rowW);
                    foreach (Item e in day) DayRow(list, e, now, rowW);
                }
                if (offers.Count > 0)
                {
                    Caption(list, offers.Count == 1 ? "Limited offer" : "Limited offers (" + offers.Count + ")", rowW);
                    foreach (Item e in offers) DayRow(list, e, now, rowW);
                }
            }

            UiKit.SetScrollHeight(scroll, list.Y);
        }

        private static void Caption(Flow list, string text, float rowW)
        {
            RectTransform cap = list.Strip(24f, 4f);
            Text label = UiKit.MakeText(cap, text, TextStyle.SmallBold, Theme.Gold, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(label.rectTransform, 4, 1, rowW - 8, 22);
            Single(label, rowW - 8);
        }

        /// <summary>
        /// One event or offer row: title, times in UTC and local, status, and a short detail when
        /// there is room.
        /// </summary>
        private static void DayRow(Flow list, Item it, DateTime now, float rowW)
        {
            CalendarEntry e = it.E;
            // Player-booked events have their own taller layout.
            if (e.Category == "player") { PlayerRow(list, it, now, rowW); return; }
            bool running = e.RunningAt(now);
            // Past means ended and not running, which decides the muted colours.
            bool past = !running && e.End <= now;

            // The accent is green while running, otherwise the item's own colour.
            RectTransform row = list.Row(PaneRowH, false, null, 4f, running ? Theme.Good : it.Color);
            float x = 12f;
            float innerW = rowW - 20f;
            string title = e.Title;
            string detail = null;

            // A vendor's title carries where the offer is, in brackets; the row shows that
            // after the status instead.
            if (e.Category == "vendor")
            {
                // E.g. "Iron Sale (Meadows camp)" becomes the title "Iron Sale" with the detail
                // "Meadows camp"; a title without a closing bracket at its end is left whole.
                int open = title.LastIndexOf(" (", StringComparison.Ordinal);
                if (open > 0 && title.EndsWith(")", StringComparison.Ordinal))
                { detail = title.Substring(open + 2, title.Length - open - 3); title = title.Substring(0, open); }
            }
            else if (!string.IsNullOrEmpty(e.Detail))
            {
                // Otherwise the part of the detail that names the quests, if there is one.
                detail = e.Detail.Split(new string[] { " · " }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(delegate (string p) { return p.StartsWith("Quests: ", StringComparison.Ordinal); });
            }

            Text name = UiKit.MakeText(row, title, TextStyle.BodyBold,
                running ? Theme.GoldBright : (past ? Theme.TextDim : Theme.Text), TextAnchor.MiddleLeft);
            UiKit.PlaceBox(name.rectTransform, x, 4, innerW, 24);
            Single(name, innerW);

            string when;
            // All-day entries show their day span and whether the realm started them.
            if (e.AllDay) when = GameCalendar.Days(e) + (e.Forced ? "  ·  started by the realm" : "  ·  all day");
            else
            {
                DateTime local = Local(e.Start);
                // When the local date differs from the UTC date the local weekday is added, e.g.
                // 23:00 UTC Monday at UTC+2 reads "01:00 Tue your time".
                string otherDay = local.Date != e.Start.Date ? local.ToString(" ddd", CultureInfo.InvariantCulture) : "";
                when = e.Start.ToString("HH:mm") + "-" + e.End.ToString("HH:mm") + " UTC  ·  " + local.ToString("HH:mm") + otherDay + " your time";
            }
            Text timeText = UiKit.MakeText(row, when, TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(timeText.rectTransform, x, 27, innerW, 21);
            Single(timeText, innerW);

            string status = GameCalendar.Status(e, now);
            Text statusText = UiKit.MakeText(row, status, TextStyle.Caption,
                running ? Theme.Good : (past ? Theme.TextMuted : Theme.GoldBright), TextAnchor.MiddleLeft);
            UiKit.PlaceBox(statusText.rectTransform, x, 47, innerW, 21);
            Single(statusText, innerW);

            // The detail after the status, only when the status leaves room for it.
            float statusW = Mathf.Min(innerW, statusText.preferredWidth);
            // The detail is drawn only with more than 40 units to spare.
            if (!string.IsNullOrEmpty(detail) && innerW - statusW > 40f)
            {
                Text where = UiKit.MakeText(row, "  ·  " + detail, TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
                UiKit.PlaceBox(where.rectTransform, x + statusW, 47, innerW - statusW, 21);
                Single(where, innerW - statusW);
            }

            // The tooltip carries the full title and detail, which the row may have cut.
            string tip = e.Title + (string.IsNullOrEmpty(e.Detail) ? "" : "\n" + e.Detail);
            ItemTooltip.AttachText(row.gameObject, delegate { return tip; });

            DrawnDay.Add(new { id = e.Id, title, category = e.Category, when, status, detail, running });
        }

        /// <summary>
        /// Whether this player may book, so the button is only offered when the feature
        /// is on here and on the server and the player is allowed to.
        /// </summary>
        private static bool CanBookHere()
        {
            // All three must hold: the feature on locally, on at the server, and allowed for this
            // player.
            return PlayerEvents.On && PlayerEventsClient.ServerOn && PlayerEventsClient.CanBook;
        }

        /// <summary>
        /// A 124-tall row for a player event: title, guild and kind, times, status and camp, then
        /// Interested, Cancel and Report buttons.
        /// </summary>
        private static void PlayerRow(Flow list, Item it, DateTime now, float rowW)
        {
            CalendarEntry e = it.E;
            bool running = e.RunningAt(now);
            RectTransform row = list.Row(124f, false, null, 4f, running ? Theme.Good : it.Color);
            float x = 12f;
            float innerW = rowW - 20f;

            Line(row, e.Title, TextStyle.BodyBold, running ? Theme.GoldBright : Theme.Text, x, 4, innerW, 24);
            Line(row, "Guild " + e.Guild + "  ·  " + e.Kind, TextStyle.Caption, Theme.TextDim, x, 27, innerW, 21);

            DateTime local = Local(e.Start);
            string otherDay = local.Date != e.Start.Date ? local.ToString(" ddd", CultureInfo.InvariantCulture) : "";
            string when = e.Start.ToString("HH:mm") + "-" + e.End.ToString("HH:mm") + " UTC  ·  " +
                local.ToString("HH:mm") + otherDay + " your time";
            Line(row, when, TextStyle.Caption, Theme.TextDim, x, 47, innerW, 21);

            string status = GameCalendar.Status(e, now);
            Line(row, status + "  ·  " + e.CampName, TextStyle.Caption,
                running ? Theme.Good : Theme.GoldBright, x, 67, innerW, 21);

            // Interested for everyone, Cancel for those allowed to, Report for everyone.
            int id = e.EventId;
            bool mine = e.Mine;
            float by = 24f;
            float bxp = x;
            Button interested = UiKit.Button(row, mine ? ("Interested (" + e.Interested + ")") : ("Interested? (" + e.Interested + ")"),
                mine ? ButtonKind.Primary : ButtonKind.Secondary, new Vector2(0f, 0f), new Vector2(bxp + 62, by), 124,
                delegate { PlayerEventsClient.SetInterested(id, !mine); });
            ItemTooltip.AttachText(interested.gameObject, delegate { return mine ? "You will get a chat line five minutes before it starts. Click to take it back." : "Get a chat line five minutes before it starts."; });
            if (e.CanCancel)
            {
                Button cancel = UiKit.Button(row, "Cancel", ButtonKind.Danger, new Vector2(0f, 0f), new Vector2(bxp + 128 + 34, by), 64,
                    delegate { PlayerEventsClient.Cancel(id); });
                ItemTooltip.AttachText(cancel.gameObject, delegate { return "Cancel this event for everyone. Officers of the booking guild can do this."; });
            }
            // Report moves right by 68 units when Cancel is shown, so the buttons never overlap.
            Button report = UiKit.Button(row, "Report", ButtonKind.Secondary, new Vector2(0f, 0f), new Vector2(bxp + 128 + (e.CanCancel ? 68 : 0) + 34, by), 64,
                delegate { PlayerEventsClient.Report(id); });
            ItemTooltip.AttachText(report.gameObject, delegate { return "Tell the moderators this event's title or text is not right."; });

            string tip = e.Title + "\n" + e.Detail + "\n" + e.Interested + " interested";
            ItemTooltip.AttachText(row.gameObject, delegate { return tip; });

            DrawnDay.Add(new { id = e.Id, title = e.Title, category = e.Category, when, status, detail = e.CampName, running,
                guild = e.Guild, kind = e.Kind, interested = e.Interested, mine, canCancel = e.CanCancel });
        }

        /// <summary>
        /// One left-aligned line fitted to its width by Single.
        /// </summary>
        private static Text Line(RectTransform row, string text, TextStyle style, Color color, float x, float y, float w, float h)
        {
            Text t = UiKit.MakeText(row, text, style, color, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(t.rectTransform, x, y, w, h);
            return Single(t, w);
        }

        /// <summary>
        /// The booking form, kept within the limits the server sets, so it offers no
        /// choice the server would refuse.
        /// </summary>
        private static void BuildBooking(Flow list, float rowW, DateTime today)
        {
            Caption(list, "Book an event for " + PlayerEventsClient.Guild, rowW);

            // The kinds, hours limit and camp list can change between builds, e.g. camps dropping
            // from three to one while index 2 was chosen resets the choice to the first.
            if (_bkKind < 0 || _bkKind >= PlayerEvents.Kinds.Length) _bkKind = 0;
            _bkHours = Mathf.Clamp(_bkHours, 1, Mathf.Max(1, PlayerEventsClient.MaxHours));
            if (_bkCamp < 0 || _bkCamp >= PlayerEventsClient.Camps.Count) _bkCamp = 0;

            // Each click steps to the next kind and wraps back to the first.
            Cycle(list, rowW, "Kind: " + PlayerEvents.Kinds[_bkKind], delegate { _bkKind = (_bkKind + 1) % PlayerEvents.Kinds.Length; _built = null; });
            Field(list, rowW, "Title (3-40 characters)", _bkTitle, 40, delegate (string v) { _bkTitle = v; });

            RectTransform when = list.Strip(NavH, 8f);
            Text atLabel = UiKit.MakeText(when, "Starts at", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(atLabel.rectTransform, 6, 0, 70, NavH);
            // Limited to five characters, enough for "20:00".
            InputField time = UiKit.Input(when, "20:00", _bkTime, new Vector2(0f, 1f), Vector2.zero, 90, InputField.ContentType.Standard, 5, NavH);
            UiKit.PlaceBox(time.transform, 78, 0, 90, NavH);
            // Typing updates the converted-time line in place, with no rebuild.
            time.onValueChanged.AddListener(delegate (string v) { _bkTime = v; UpdateBookingInfo(); });
            Text localLabel = UiKit.MakeText(when, "your time", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.PlaceBox(localLabel.rectTransform, 176, 0, rowW - 180, NavH);

            // Cycles 1, 2, ... up to the maximum and back to 1; with a maximum of 4, 4 % 4 + 1 =
            // 1.
            Cycle(list, rowW, "Length: " + _bkHours + " h", delegate { _bkHours = _bkHours % Mathf.Max(1, PlayerEventsClient.MaxHours) + 1; _built = null; });
            string camp = PlayerEventsClient.Camps.Count > 0 ? PlayerEventsClient.Camps[_bkCamp].Name : "no camp open";
            // With no camps the button shows "no camp open" and clicking it only redraws.
            Cycle(list, rowW, "Meet at: " + camp, delegate { if (PlayerEventsClient.Camps.Count > 0) _bkCamp = (_bkCamp + 1) % PlayerEventsClient.Camps.Count; _built = null; });
            Field(list, rowW, "One line about it (optional)", _bkText, 120, delegate (string v) { _bkText = v; });

            // What the typed time works out to, both ways, as it is typed, so a player sees
            // that they wrote their own time and not the server's.
            _bkInfo = list.Text("", TextStyle.Caption, Theme.GoldBright, TextAnchor.MiddleLeft, DayHeadH, 2f);
            UpdateBookingInfo();

            RectTransform buttons = list.Strip(34f, 6f);
            float half = (rowW - 8 - 6) / 2;
            // "Book it" checks and sends; "Back" leaves the form but keeps what was typed.
            UiKit.Button(buttons, "Book it", ButtonKind.Primary, new Vector2(0f, 0.5f), new Vector2(4 + half / 2, 0f), half, SubmitBooking);
            UiKit.Button(buttons, "Back", ButtonKind.Secondary, new Vector2(0f, 0.5f), new Vector2(4 + half + 6 + half / 2, 0f), half, delegate { _booking = false; _built = null; });
            if (!string.IsNullOrEmpty(_bkStatus)) list.Note(_bkStatus, 40f, TextAnchor.MiddleCenter);
        }

        private static void Cycle(Flow list, float rowW, string label, Action next)
        {
            UiKit.Button(list.Strip(34f, 6f), label, ButtonKind.Secondary, new Vector2(0.5f, 0.5f), Vector2.zero, rowW - 8, next);
        }

        /// <summary>
        /// The field starts from the saved value, and every keystroke writes back through changed,
        /// so a rebuild brings the text back.
        /// </summary>
        private static void Field(Flow list, float rowW, string placeholder, string value, int limit, Action<string> changed)
        {
            InputField f = UiKit.Input(list.Strip(NavH, 8f), placeholder, value, new Vector2(0f, 1f), Vector2.zero, rowW - 8, InputField.ContentType.Standard, limit, NavH);
            UiKit.PlaceBox(f.transform, 4, 0, rowW - 8, NavH);
            f.onValueChanged.AddListener(delegate (string v) { changed(v); });
        }

        /// <summary>The local wall time the player typed, as a unix time. False on anything that does not parse.</summary>
        private static bool TryStart(out long unix)
        {
            unix = 0;
            DateTime t;
            if (!DateTime.TryParseExact((_bkTime ?? "").Trim(), new string[] { "H:mm", "HH:mm", "H.mm", "HH.mm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return false;
            // E.g. the 10th at "20:00" on a UTC+1 clock is 19:00 UTC on the 10th.
            DateTime local = DateTime.SpecifyKind(_sel.Date + t.TimeOfDay, DateTimeKind.Local);
            unix = new DateTimeOffset(local.ToUniversalTime()).ToUnixTimeSeconds();
            return true;
        }

        /// <summary>
        /// Shows the typed start in both clocks, or how to type it when it does not parse.
        /// </summary>
        private static void UpdateBookingInfo()
        {
            if (_bkInfo == null) return;
            long unix;
            if (!TryStart(out unix)) { _bkInfo.text = "Type the time as 20:00"; return; }
            // Turns the parsed seconds back into UTC so both clocks come from the same value.
            DateTime utc = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            _bkInfo.text = _sel.ToString("ddd MMM d") + " " + Local(utc).ToString("HH:mm") +
                " your time  ·  " + utc.ToString("HH:mm") + " UTC";
            Single(_bkInfo, 270f);
        }

        /// <summary>Checks the form and sends the booking; a problem found here is shown under the form.</summary>
        private static void SubmitBooking()
        {
            string error = null;
            long unix;
            if (!TryStart(out unix)) error = "Type the start time as 20:00.";
            else if ((_bkTitle ?? "").Trim().Length < 3) error = "Give it a title of at least 3 characters.";
            else if (PlayerEventsClient.Camps.Count == 0) error = "No camp is open to meet at.";
            else if (unix < DateTimeOffset.UtcNow.ToUnixTimeSeconds() + PlayerEventsClient.MinLeadMinutes * 60L) error = "It must start at least " + PlayerEventsClient.MinLeadMinutes + " minutes from now.";
            else if (unix > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + PlayerEventsClient.MaxAheadDays * 86400L) error = "At most " + PlayerEventsClient.MaxAheadDays + " days ahead.";
            // The message is shown by a forced redraw of the form.
            if (error != null) { _bkStatus = error; _built = null; return; }

            PlayerEventsClient.Book(PlayerEvents.Kinds[_bkKind], _bkTitle.Trim(), (_bkText ?? "").Trim(),
                PlayerEventsClient.Camps[_bkCamp].Id, unix, _bkHours);
            _booking = false;
            // Title, text and status are cleared; kind, camp, length and time are kept for the
            // next booking.
            _bkStatus = _bkText = _bkTitle = "";
            _built = null;
        }

        /// <summary>For the tests, which drive the form without typing in it.</summary>
        public static object TestBooking(bool on, string title, string time)
        {
            _booking = on;
            if (!string.IsNullOrEmpty(title)) _bkTitle = title;
            if (!string.IsNullOrEmpty(time)) _bkTime = time;
            BuildNow();
            return new { booking = _booking, title = _bkTitle, time = _bkTime, canBook = CanBookHere() };
        }

        /// <summary>
        /// Lists the repeating entries, each with its description and, unless always on, how long
        /// until its next start and when.
        /// </summary>
        private static void BuildRegular(RectTransform root, List<CalendarEntry> regular, DateTime now)
        {
            Flow list = new Flow(root);
            list.Header("Daily, weekly and always on", "next time: server time and yours");
            RectTransform scroll = UiKit.ScrollView(UiKit.Stretch("List", root, 0, list.Y, 0, 0), out _scroll);
            // The right column of 270 holds the timing; the title and description get the rest.
            float rowW = _win.ContentWidth - 14;
            float rightW = 270f;
            float textW = rowW - rightW - 14 - 24;
            Flow r = new Flow(scroll);

            foreach (CalendarEntry e in regular)
            {
                const float baseH = 68f;
                // The row's top, needed to move its bottom edge if it grows.
                float top = r.Y;
                RectTransform row = r.Row(baseH, false, null, 6f);

                Text title = UiKit.MakeText(row, e.Title, TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleLeft);
                UiKit.PlaceBox(title.rectTransform, 14, 6, textW, 24);
                Single(title, textW);

                // The description wraps so it is not cut off, and the row grows to fit
                // rather than overlapping what follows it.
                Text desc = UiKit.MakeText(row, e.Detail ?? "", TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft);
                desc.horizontalOverflow = HorizontalWrapMode.Wrap;
                desc.verticalOverflow = VerticalWrapMode.Overflow;
                UiKit.PlaceBox(desc.rectTransform, 14, 32, textW, 22);
                // The description's real wrapped height, at least 20.
                float descH = Mathf.Max(20f, Mathf.Ceil(desc.preferredHeight) + 2f);
                desc.rectTransform.sizeDelta = new Vector2(textW, descH);

                // E.g. a 50-high description gives 32 + 50 + 8 = 90, so the row grows by 22: its
                // bottom edge moves down and the flow's next row starts 22 lower.
                float rowH = Mathf.Max(baseH, 32f + descH + 8f);
                if (rowH > baseH)
                {
                    row.offsetMin = new Vector2(row.offsetMin.x, -top - rowH);
                    r.Y += rowH - baseH;
                }

                // Always-on entries show "always" instead of a countdown.
                if (e.Always)
                {
                    Text always = UiKit.MakeText(row, "always", TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleRight);
                    UiKit.PlaceBox(always.rectTransform, rowW - 14 - rightW, 6, rightW, 24);
                    Single(always, rightW);
                    continue;
                }

                // Time until the next start, measured from the build's UTC moment.
                Text time = UiKit.MakeText(row, "in " + GameCalendar.Span(e.Start - now), TextStyle.BodyBold, Theme.GoldBright, TextAnchor.MiddleRight);
                UiKit.PlaceBox(time.rectTransform, rowW - 14 - rightW, 6, rightW, 24);
                Single(time, rightW);

                Text at = UiKit.MakeText(row, GameCalendar.Stamp(e.Start, true), TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleRight);
                UiKit.PlaceBox(at.rectTransform, rowW - 14 - rightW, 32, rightW, 21);
                Single(at, rightW);
            }

            if (regular.Count == 0) r.Note("Nothing regular is scheduled.", 40f, TextAnchor.MiddleCenter);
            UiKit.SetScrollHeight(scroll, r.Y);
        }

        // ---- text fitting ------------------------------------------------------

        /// <summary>
        /// One line that fits the width: the font first shrinks by up to <paramref name="shrink"/>
        /// points, then the text is cut and ends in "..." rather than sliding behind what follows it.
        /// </summary>
        private static Text Single(Text t, float width, int shrink = 0)
        {
            t.supportRichText = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.resizeTextForBestFit = false;
            string full = t.text ?? "";
            // No width at all means no text.
            if (width <= 0f) { t.text = ""; return t; }

            // The font goes down a point at a time, at most shrink points, until the text fits.
            int floor = t.fontSize - shrink;
            while (t.preferredWidth > width && t.fontSize > floor) t.fontSize--;
            if (t.preferredWidth <= width) return t;

            // Binary search for the longest prefix that fits with "..." added; mid rounds up so lo
            // always advances and the loop ends.
            int lo = 0;
            int hi = full.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                t.text = full.Substring(0, mid).TrimEnd() + "...";
                if (t.preferredWidth <= width) lo = mid; else hi = mid - 1;
            }
            // If not even one character fits with the dots, the text is left empty; the font keeps
            // any shrink already applied.
            t.text = lo > 0 ? full.Substring(0, lo).TrimEnd() + "..." : "";
            return t;
        }

        // ---- test seams ---------------------------------------------------------

        /// <summary>Redraw now, if the window is open.</summary>
        public static void BuildNow()
        {
            // Builds at once with the current signature, without waiting for Tick.
            if (IsOpen) Build(Sig());
        }

        /// <summary>
        /// Returns false for an unknown name or a missing or disabled button; otherwise clicks it
        /// and redraws.
        /// </summary>
        public static bool Press(string which)
        {
            Button b = which == "prev" ? _prevBtn : which == "next" ? _nextBtn : which == "today" ? _todayBtn : null;
            if (b == null || !b.interactable) return false;
            b.onClick.Invoke();
            BuildNow();
            return true;
        }

        /// <summary>Selects a day in the shown grid, the same pick a click makes.</summary>
        public static bool Click(DateTime day)
        {
            // Only days in the last drawn grid have buttons, so other dates return false.
            Button b;
            if (!CellButtons.TryGetValue(day.Date, out b) || b == null) return false;
            b.onClick.Invoke();
            BuildNow();
            return true;
        }

        /// <summary>
        /// What a player is shown. The tests diff this before and after a change, so a
        /// day cell's counts, the month name and the list must all move when they should.
        /// </summary>
        public static object Describe()
        {
            // Positions are 0 when the buttons were not drawn, e.g. on the Regular tab.
            float prevX = _prevBtn != null ? _prevBtn.transform.position.x : 0f;
            float nextX = _nextBtn != null ? _nextBtn.transform.position.x : 0f;
            List<string> text = new List<string>();
            List<object> over = new List<object>();
            if (IsOpen)
            {
                // Only active, enabled, non-empty texts count.
                foreach (Text t in _win.Root.GetComponentsInChildren<Text>(false))
                {
                    if (string.IsNullOrEmpty(t.text) || !t.enabled) continue;
                    text.Add(t.text);
                    Rect r = t.rectTransform.rect;
                    // A text counts as spilling when it is more than 1 unit wider or 6 units
                    // taller than its box; at most 20 are reported.
                    bool overWide = t.horizontalOverflow == HorizontalWrapMode.Overflow
                        && t.preferredWidth > r.width + 1f;
                    bool overTall = t.verticalOverflow == VerticalWrapMode.Overflow
                        && t.preferredHeight > r.height + 6f;
                    if ((overWide || overTall) && over.Count < 20)
                        over.Add(new { text = t.text, wanted = new[] { Mathf.Round(t.preferredWidth), Mathf.Round(t.preferredHeight) },
                            got = new[] { Mathf.Round(r.width), Mathf.Round(r.height) } });
                }
            }

            // One snapshot of the view, the drawn records, the booking state and all visible text.
            return new
            {
                open = IsOpen, tab = _tab, year = _year, month = _month, key = KeyLabel,
                label = _label, today = LocalToday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                selected = _sel == DateTime.MinValue ? (string)null : _sel.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                gridStart = _gridStart == DateTime.MinValue ? (string)null : _gridStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                w = 7, weekStart = DayOfWeek.Monday.ToString(),
                nav = new { prev = prevX, next = nextX, today = _todayBtn != null && _todayBtn.interactable },
                window = IsOpen ? new { w = _win.Width, h = _win.Height, cw = _win.ContentWidth, ch = _win.ContentHeight } : null,
                cells = DrawnCells.ToArray(), bands = DrawnBands.ToArray(), day = DrawnDay.ToArray(),
                booking = new { enabled = PlayerEventsClient.ServerOn, canBook = CanBookHere(), guild = PlayerEventsClient.Guild,
                    events = PlayerEventsClient.Events.Count, form = _booking },
                text = text.ToArray(), overflow = over.ToArray(),
            };
        }
    }
}
