/*
 * Builds the Statistics page of the hero window: a grid of headline cards, section columns in
 * pairs inside a scroll region, and a 14-day chart of level and kills. Tick must run every frame
 * while the page may be open. It rebuilds at most every five seconds, and only when a signature of
 * the PlayStats version, the Achievements version and the character level changes. A rebuild after
 * the first one keeps the scroll position. Cards and Sections turn Achievements counters and
 * PlayStats figures into Stat records that carry both a raw value and display text. Graph draws
 * its lines out of rotated UI bars.
 */
namespace ValheimMMO.UI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Progression;

// The "Statistics" page of the hero window: running totals for the character, plus a chart of the
// last two weeks of days.
public static class StatisticsPage
{
    const float CardH = 80f;
    const float CardGap = 12f;
    const float LineH = 26f;
    const float ColGap = 28f;
    const float GraphH = 210f;
    /// <summary>
    /// This is the number of seconds between signature checks once the page has been built.
    /// </summary>
    const float RefreshEvery = 5f;

    /// <summary>
    /// This colour marks the kills series: its line, its dots, the right-hand scale and the legend
    /// swatch.
    /// </summary>
    static readonly Color LineKills = new Color(0.50f, 0.80f, 1f, 1f);

    /// <summary>
    /// This holds the signature of the page on screen. Null means nothing has been built yet, so
    /// the next Tick builds at once with the scroll at the top.
    /// </summary>
    static string _built;
    static float _next;

    public sealed class Stat
    {
        public string Id;
        public string Label;
        public string Text;
        public double Value;
        public Stat(string id, string label, double value, string text) { Id = id; Label = label; Value = value; Text = text; }
    }

    public sealed class Section
    {
        public string Title;
        public readonly List<Stat> Lines = new List<Stat>();
        public Section(string title) { Title = title; }
        public Section Add(string id, string label, double value, string text = null)
        {
            // Default text is the value cut to a whole number with invariant thousands separators.
            // For example, 12345.7 becomes "12,345".
            Lines.Add(new Stat(id, label, value, text ?? ((long)value).ToString("N0", CultureInfo.InvariantCulture)));
            return this;
        }
    }

    public static bool IsOpen => HeroWindow.Showing(HeroWindow.Page.Statistics);

    public static void Open()
    {
        // Clearing the signature forces a fresh build with the scroll reset.
        _built = null;
        HeroWindow.Show(HeroWindow.Page.Statistics);
    }

    public static void Close() { if (IsOpen) HeroWindow.Hide(); }

    public static void Tick()
    {
        // Closing the page drops the signature, so the next time it is shown it builds
        // immediately.
        if (!IsOpen) { _built = null; return; }
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Placement runs every frame while the page is open, ahead of the rebuild throttle.
        HeroWindow.Place();
        if (_built != null && Time.unscaledTime < _next) return;
        string sig = PlayStats.Version + "|" + Achievements.Version + "|" + ProgressionData.Get(p).Level;
        if (sig == _built) return;
        // The scroll offset is kept only when this build replaces an earlier one.
        bool keep = _built != null;
        _built = sig;
        _next = Time.unscaledTime + RefreshEvery;
        Build(p, keep);
    }

    // ---- figures -----------------------------------------------------------

    static long C(Player p, string key) { return Achievements.Counter(p, key); }

    // Minutes, then hours and minutes, then days and hours.
    public static string Duration(double seconds)
    {
        long s = (long)Math.Max(0, seconds);
        // For example, 95000 s gives d = 1 and h = 8600 / 3600 = 2, shown as "1 d 2 h". 3700 s
        // shows "1 h 1 min". Negative input is clamped and shows "0 min".
        long d = s / 86400, h = s % 86400 / 3600, m = s % 3600 / 60;
        if (d <= 0) return h <= 0 ? m + " min" : h + " h " + m + " min";
        return d + " d " + h + " h";
    }

    public static string Distance(double metres)
    {
        // For example, 999.9 shows "999 m" because the value is truncated, while 1234 shows "1.2
        // km".
        return metres < 1000 ? ((long)metres) + " m" : (metres / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " km";
    }

    // The headline figures: one card each, the ones a player asks of their character.
    public static List<Stat> Cards(Player p)
    {
        var s = PlayStats.Of(p);
        // The distance card adds up travel on foot, riding and sailing.
        double miles = s.foot + s.ride + s.sail;
        return new List<Stat>
        {
            new Stat("played", "Time played", s.played, Duration(s.played)),
            new Stat("kills", "Kills", C(p, "kills"), C(p, "kills").ToString("N0", CultureInfo.InvariantCulture)),
            new Stat("deaths", "Deaths", C(p, "deaths"), C(p, "deaths").ToString("N0", CultureInfo.InvariantCulture)),
            new Stat("distance", "Distance travelled", miles, Distance(miles)),
            new Stat("copper", "Copper earned", C(p, "copper"), Economy.Format(C(p, "copper"), false)),
            new Stat("dungeons", "Dungeons cleared", C(p, "dungeons"), C(p, "dungeons").ToString("N0", CultureInfo.InvariantCulture)),
            new Stat("raids", "Raids cleared", s.raids, s.raids.ToString("N0", CultureInfo.InvariantCulture)),
            new Stat("crafts", "Crafts made", C(p, "craft"), C(p, "craft").ToString("N0", CultureInfo.InvariantCulture)),
        };
    }

    public static List<Section> Sections(Player p)
    {
        var s = PlayStats.Of(p);
        long kills = C(p, "kills");
        long deaths = C(p, "deaths");
        // Zone boss kills are the sum of the per-prefab counters named "kill:" plus each world
        // boss prefab name.
        long bosses = Achievements.WorldBossPrefabs.Sum(n => C(p, "kill:" + n));
        // For example, 10 kills and 4 deaths shows "2.5". Kills with no deaths shows "no deaths",
        // and neither shows "-". The raw value is 0 whenever there are no deaths.
        string kd = deaths > 0 ? ((double)kills / deaths).ToString("0.0", CultureInfo.InvariantCulture)
            : kills > 0 ? "no deaths" : "-";
        var list = new List<Section>
        {
            new Section("Combat").Add("kills", "Creatures slain", kills)
                .Add("humans", "Outlaws slain", C(p, "humans"))
                .Add("bosses", "Zone bosses slain", bosses)
                .Add("deaths", "Deaths", deaths)
                .Add("kd", "Kills per death", deaths > 0 ? (double)kills / deaths : 0, kd),
            new Section("Travel").Add("foot", "On foot", s.foot, Distance(s.foot))
                .Add("ride", "Riding", s.ride, Distance(s.ride))
                .Add("sail", "Sailing", s.sail, Distance(s.sail))
                .Add("flights", "Flights taken", C(p, "flights"))
                .Add("camps", "Camps found", C(p, "camps")),
            new Section("Work and wealth").Add("copper", "Copper earned", C(p, "copper"), Economy.Format(C(p, "copper"), false))
                .Add("crafts", "Crafts made", C(p, "craft"))
                .Add("quests", "Quests done", C(p, "quests"))
                .Add("bounties", "Bounties", C(p, "bounties"))
                .Add("weeklies", "Weekly quests", C(p, "weeklies")),
            new Section("Dungeons, raids and PvP").Add("dungeons", "Dungeons cleared", C(p, "dungeons"))
                .Add("raids", "Raids cleared", s.raids)
                .Add("hk", "PvP kills", C(p, "hk"))
                .Add("bgplayed", "Battlegrounds played", C(p, "bgplayed"))
                .Add("bgwins", "Battlegrounds won", C(p, "bgwins")),
            new Section("Pastimes").Add("mg_play", "Tavern games played", C(p, "mg_play"))
                .Add("mg_win", "Tavern games won", C(p, "mg_win"))
                .Add("sailrace", "Sail races", C(p, "sailrace"))
                .Add("sailrace_win", "Sail races won", C(p, "sailrace_win")),
            new Section("This character").Add("level", "Level", ProgressionData.Get(p).Level)
                .Add("points", "Achievement points", Achievements.CharacterPoints(p))
                .Add("discovered", "Gear discovered", C(p, "discovered"))
                .Add("since", "Counting since", s.since,
                    s.since <= 0 ? "-" : DateTimeOffset.FromUnixTimeSeconds(s.since).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        };
        return list;
    }

    // ---- build -------------------------------------------------------------

    static void Build(Player p, bool keepScroll)
    {
        var oldScroll = HeroWindow.CurrentContent;
        // The offset is read from the old content before NewContent replaces it.
        float scroll = keepScroll ? UiKit.ScrollOffset(oldScroll) : 0f;
        var content = HeroWindow.NewContent();
        float w = HeroWindow.ContentWidth;

        PlayStats.Of(p);
        var f = new Flow(content);
        f.Header("Statistics", "kept by this game for this character");

        // ---- counter cards ---------------------------------------------------
        var cards = Cards(p);
        // Cards go four to a row. For example, w = 800 gives (800 - 36) / 4 = 191 per card.
        float cardW = (w - 3 * CardGap) / 4f;
        for (int i = 0; i < cards.Count; i++)
            Card(content, cards[i], (i % 4) * (cardW + CardGap), f.Y + (i / 4) * (CardH + CardGap), cardW);
        // The row count rounds up: (8 + 3) / 4 = 2 rows, which reserve 2 * 92 + 4 = 188.
        f.Space((((cards.Count + 3) / 4)) * (CardH + CardGap) + 4);

        // ---- the columns and the graph, in a scroll region -------------------
        var region = UiKit.Box("Details", content, 0, f.Y, w, Mathf.Max(120f, HeroWindow.ContentHeight - f.Y));
        var host = UiKit.ScrollView(region, out _);

        float cw = w - 22f;
        float colW = (cw - ColGap) / 2f;
        float y = 0f;
        var sections = Sections(p);
        for (int i = 0; i < sections.Count; i += 2)
        {
            // Sections are laid out two per row. The left column is inset on the right by the
            // right column's width, and the right one starts after the gap. A section left over at
            // the end of an odd count sits alone on the left.
            float hl = Column(host, sections[i], y, 0f, cw - colW);
            float hr = i + 1 < sections.Count ? Column(host, sections[i + 1], y, colW + ColGap, 0f) : 0f;
            // Each row advances by the taller of its two columns, plus 10.
            y += Mathf.Max(hl, hr) + 10f;
        }

        var gf = new Flow(host, y, 0f, 8f);
        gf.Header("The last 14 days", "level and kills per day");
        y = gf.Y;
        y += Graph(host, p, y, cw - 8f);

        // The scroll height is set before restoring the offset, so the old offset can fit the new
        // content.
        UiKit.SetScrollHeight(host, y + 8f);
        if (scroll > 0f) UiKit.RestoreScroll(host, scroll);
    }

    static void Card(RectTransform root, Stat stat, float x, float y, float w)
    {
        var box = UiKit.Box("Card_" + stat.Id, root, x, y, w, CardH);
        var bg = UiKit.Img(box, KitSprites.Rounded, Theme.RowFill, true);
        bg.raycastTarget = true;

        // Accent line along the top of the card.
        var accent = UiKit.Rect("Accent", box, new Vector2(0.5f, 1f), new Vector2(0f, -1f), new Vector2(w - 24f, 2f), new Vector2(0.5f, 1f));
        UiKit.Img(accent, KitSprites.LineFade, new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.7f), false);

        UiKit.OneLine(UiKit.Fill(UiKit.Box("Value", box, 10f, 12f, w - 20f, 32f), stat.Text,
            TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter), 6);
        UiKit.OneLine(UiKit.Fill(UiKit.Box("Label", box, 10f, 48f, w - 20f, 22f), stat.Label,
            TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleCenter), 4);
    }

    // One column of a section; returns the height it used.
    static float Column(RectTransform content, Section sec, float y, float left, float right)
    {
        var f = new Flow(content, y, left, right);
        f.Header(sec.Title);
        foreach (var line in sec.Lines)
            f.KeyValue(line.Label, line.Text, height: LineH);
        // Flow advances Y as it adds lines, so the difference is the height the column used.
        return f.Y - y;
    }

    // The last 14 days as two lines: highest level so far (left axis) and kills (right axis). The
    // level line starts at the first day played; kills are zero on days not played.
    static float Graph(RectTransform content, Player p, float y, float width)
    {
        var days = PlayStats.Recent(p);
        int n = days.Count;

        // Legend.
        var legend = UiKit.TopRow("Legend", content, y, 24f);
        Swatch(legend, 0f, Theme.Gold, "Level (left scale)");
        Swatch(legend, 230f, LineKills, "Kills that day (right scale)");
        y += 30f;

        var area = UiKit.Box("Graph", content, 0f, y, width, GraphH + 26f);
        const float axisL = 56f, axisR = 56f, pad = 6f;
        var plot = UiKit.Box("Plot", area, axisL, pad, width - axisL - axisR, 198f);
        UiKit.Img(plot, KitSprites.Rounded, new Color(0, 0, 0, 0.25f), true);

        float pw = width - axisL - axisR;
        float ph = 198f;
        var lvs = new float?[n];
        var kills = new float[n];
        int? max = null;
        for (int i = 0; i < n; i++)
        {
            var v = days[i].Value;
            // Levels become a running maximum, so the line never drops. Days before the first one
            // played stay null. For example, day levels null, 3, null, 5, 4 become null, 3, 3, 5,
            // 5.
            if (v != null) max = Math.Max(v.lv, max ?? v.lv);
            lvs[i] = max;
            kills[i] = v != null ? v.Kills : 0;
        }
        // The level range comes from days that have a level and defaults to 1 when there are none.
        int lo = lvs.Where(x => x.HasValue).Select(x => (int)x.Value).DefaultIfEmpty(1).Min();
        int hi = lvs.Where(x => x.HasValue).Select(x => (int)x.Value).DefaultIfEmpty(1).Max();
        float maxKills = Mathf.Max(5f, kills.Max());
        // The kill scale is at least 5 and rounded up to a multiple of 5. For example, a best day
        // of 12 kills gives a top of 15.
        maxKills = Mathf.Ceil(maxKills / 5f) * 5f;

        // The points spread evenly from 10 to pw - 10, and a single day is centred.
        float X(int i) { return n > 1 ? 10f + (pw - 20f) * i / (n - 1) : pw / 2f; }

        // Gridlines with both scales.
        if (hi - lo < 4) { lo = Math.Max(1, hi - 4); hi = lo + 4; }
        for (int g = 0; g <= 4; g++)
        {
            // The gridlines sit at quarters of the height measured up from the bottom, and the
            // base line is drawn brighter.
            float yy = ph * g / 4f;
            UiKit.Img(UiKit.Rect("Grid" + g, plot, Vector2.zero, new Vector2(pw / 2f, yy), new Vector2(pw - 4f, 1f), new Vector2(0.5f, 0.5f)),
                null, new Color(1, 1, 1, g == 0 ? 0.25f : 0.08f), true);
            // The labels are placed from the top of the area, so this flips yy and centres a
            // 20-high label on its gridline.
            float ly = pad + (ph - yy) - 10f;
            UiKit.Fill(UiKit.Box("LvScale" + g, area, 0, ly, axisL - 8f, 20f), Mathf.RoundToInt(lo + (hi - lo) * g / 4f).ToString(CultureInfo.InvariantCulture),
                TextStyle.Caption, Theme.Gold, TextAnchor.MiddleRight);
            UiKit.Fill(UiKit.Box("KillScale" + g, area, width - axisR + 8f, ly, axisR - 8f, 20f), Mathf.RoundToInt(maxKills * g / 4f).ToString(CultureInfo.InvariantCulture),
                TextStyle.Caption, LineKills, TextAnchor.MiddleLeft);
        }

        // Lines: kills underneath, level on top.
        Vector2? prevK = null, prevL = null;
        for (int i = 0; i < n; i++)
        {
            // Kills map from 0..maxKills onto 4..ph-4, so the extremes stay inside the plot.
            var pk = new Vector2(X(i), 4f + (ph - 8f) * kills[i] / maxKills);
            if (prevK.HasValue) Segment(plot, prevK.Value, pk, LineKills, 2f);
            Dot(plot, pk, LineKills);
            prevK = pk;
            // The level line begins on the first played day, because prevL stays null until then.
            if (lvs[i].HasValue)
            {
                // Levels map from lo..hi onto the same 4..ph-4 band.
                var pl = new Vector2(X(i), 4f + (ph - 8f) * (lvs[i].Value - lo) / Mathf.Max(1f, hi - lo));
                if (prevL.HasValue) Segment(plot, prevL.Value, pl, Theme.Gold, 3f);
                Dot(plot, pl, Theme.GoldBright);
                prevL = pl;
            }
        }

        // Day labels under the plot: today, then every other day back.
        for (int i = 0; i < n; i++)
        {
            // Labels go on every other day counting back from the last. With n = 14 that is i =
            // 13, 11, ..., 1.
            if ((n - 1 - i) % 2 != 0) continue;
            float at = axisL + X(i);
            string label = i == n - 1 ? "Today" : days[i].Key.ToString("d MMM", CultureInfo.InvariantCulture);
            // Each 68-wide label is centred on its point at 212, just below the plot that ends at
            // 6 + 198.
            UiKit.Fill(UiKit.Box("Day" + i, area, at - 34f, 212f, 68f, 22f), label,
                TextStyle.Caption, i == n - 1 ? Theme.Text : Theme.TextMuted, TextAnchor.MiddleCenter);
        }

        // When no day in the range has data, a prompt is written across the empty plot.
        if (days.All(d => d.Value == null))
            UiKit.Fill(UiKit.Box("Empty", plot, 0, ph / 2f - 14f, pw, 28f), "Play a little: every day you play adds a point here.",
                TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleCenter);
        // The height is the 30 for the legend plus the area's GraphH + 26: 210 + 56 = 266.
        return GraphH + 56f;
    }

    static void Swatch(RectTransform row, float x, Color color, string text)
    {
        // This is an 18 x 4 colour bar, with its caption starting 26 to the right.
        var line = UiKit.InRow("Swatch", row, x, 18f, 4f, false);
        UiKit.Img(line, null, color, true);
        UiKit.RowText(row, text, TextStyle.Caption, x + 26f, 200f, Theme.TextDim, false);
    }

    // A line between two plot points of `thickness`: a rotated bar.
    static void Segment(RectTransform plot, Vector2 a, Vector2 b, Color color, float thickness)
    {
        var d = b - a;
        // The bar is centred on the midpoint and one pixel longer than the gap so that joins
        // overlap. It is then turned to the segment's angle. For example, (0,0) to (10,10) gives a
        // bar about 15.1 long at 45 degrees.
        var bar = UiKit.Rect("Line", plot, Vector2.zero, (a + b) / 2f, new Vector2(d.magnitude + 1f, thickness), new Vector2(0.5f, 0.5f));
        bar.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        UiKit.Img(bar, null, color, true);
    }

    static void Dot(RectTransform plot, Vector2 at, Color color)
    {
        // This draws a 9 x 9 diamond centred on the data point.
        UiKit.Img(UiKit.Rect("Point", plot, Vector2.zero, at, new Vector2(9f, 9f), new Vector2(0.5f, 0.5f)), KitSprites.Diamond, color, false);
    }
}
