/*
 * Draws the guild level tab inside a scroll view from the GuildView passed in: a name banner from
 * level 3, a progress bar toward the next level, the colour palette and the achievement list. The
 * panel rebuilds the tab on refresh, so the scroll position is read from the previous ScrollRect
 * before it is replaced and restored at the end, once the content height is set. Colour buttons
 * only send a request through GuildClient; nothing here changes the guild locally.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Guilds;
using static ValheimMMO.UI.UiKit;

namespace ValheimMMO.UI
{
    public static class GuildLevelTab
    {
        static ScrollRect _scroll;
        const float RowH = 54f;

        public static void Build(UiWindow win, RectTransform root, GuildView g)
        {
            win.NoFooter();

            // On the first build there is no old scroll view, so the position defaults to 1, the
            // top.
            float keep = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
            RectTransform viewport = ScrollView(Stretch("Inner", root), out _scroll);
            float width = win.ContentWidth - 18f;
            Flow flow = new Flow(viewport, 0f, 0f, 4f);

            string hex = GuildPerks.HexOf(g.Colour);
            // A NextAt of 0 or less means the guild is at the highest level.
            string progress = g.NextAt > 0
                ? g.Points.ToString("N0") + " / " + g.NextAt.ToString("N0") + " points to level " + (g.Level + 1)
                : g.Points.ToString("N0") + " points, the highest level";

            if (g.Level >= 3)
            {
                RectTransform tagRow = flow.Row(40f, accent: GuildPerks.ColorOf(g.Colour));
                OneLine(Fill(Box("Banner", tagRow, 14f, 8f, width - 28f, 26f), Theme.Tint(g.Name, hex), TextStyle.BodyBold,
                    Theme.Text, TextAnchor.MiddleCenter), 4);
            }

            flow.Header("Guild level " + g.Level, Theme.Tint(progress, Theme.HexDim));
            ProgressBar bar = new ProgressBar(flow.Row(34f), new Vector2(0f, 1f), new Vector2(14f, -8f),
                new Vector2(width - 28f, 18f), GuildPerks.ColorOf(g.Colour), 16, new Vector2(0f, 1f));
            // lo is the point threshold of the current level, or 0 when the level is outside
            // LevelAt. With lo 100, NextAt 300 and 200 points the bar shows 0.5 and "100 / 200";
            // if NextAt is not above lo the bar is full.
            long lo = g.Level >= 1 && g.Level <= GuildPerks.LevelAt.Length ? GuildPerks.LevelAt[g.Level - 1] : 0;
            float fraction = g.NextAt > lo ? Mathf.Clamp01((float)(g.Points - lo) / (g.NextAt - lo)) : 1f;
            bar.Snap(fraction);
            bar.Set(fraction, g.NextAt > 0 ? (g.Points - lo).ToString("N0") + " / " + (g.NextAt - lo).ToString("N0") : "Top level");

            flow.Text("Points are your guild's renown from guild quests plus the achievements below. Levels are for "
                + "looks only: more colours, a banner and a bold guild tag over your players. They give no power. "
                + (GuildBankServer.Enabled
                    ? "The guild vault's tabs 7 and 8 open at guild levels " + GuildBankServer.Tab7Level + " and " + GuildBankServer.Tab8Level + "."
                    : ""),
                TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 58f, 6f);

            flow.Header("Guild colour", g.IsOfficer ? "officers pick" : "");
            GuildPerks.Swatch[] pal = GuildPerks.Palette;
            // Four swatches per row with 8 px gaps between them: cell = (width - 28 - 24) / 4.
            float cell = (width - 28f - 3 * 8f) / 4f;
            for (int i = 0; i < pal.Length; i += 4)
            {
                RectTransform row = flow.Row(46f);
                for (int p = i; p < i + 4 && p < pal.Length; p++)
                {
                    // Copied so each button's delegate sends its own palette index.
                    int index = p;
                    GuildPerks.Swatch s = pal[p];
                    // Locked swatches show the level they need; a button is enabled only for
                    // officers and only when the swatch is unlocked.
                    bool has = s.MinLevel <= g.Level;
                    bool cur = g.Colour == p;
                    string label = has ? Theme.Tint((cur ? "> " : "") + s.Name, s.Hex) : Theme.Tint(s.Name + " (level " + s.MinLevel + ")", Theme.HexDim);
                    RowButton(row, label, 14f + (p - i) * (cell + 8f), cell,
                        delegate { GuildClient.Request("colour", index.ToString()); }, has && g.IsOfficer, cur ? ButtonKind.Primary : ButtonKind.Secondary);
                }
            }

            flow.Header("Guild achievements", "counted once per player, not per character");
            // A null achievement array draws no rows.
            foreach (GuildAchievements.Row a in g.Achs ?? new GuildAchievements.Row[0])
            {
                RectTransform row = flow.Row(RowH, accent: a.Done ? (Color?)Theme.Good : null);
                float w = width - 28f;
                OneLine(Fill(Box("Title", row, 14f, 4f, w - 150f, 22f), a.Title, TextStyle.BodyBold, a.Done ? Theme.Good : Theme.GoldBright,
                    TextAnchor.MiddleLeft), 4);
                OneLine(Fill(Box("Pts", row, w - 136f, 4f, 150f, 22f), Theme.Tint(a.Need > 0
                    ? "+" + a.Points + " points each" : "+" + a.Points + " points", Theme.HexDim), TextStyle.Caption, Theme.Text, TextAnchor.MiddleRight), 4);
                // Goals with a Need show "have / need"; others show a running count.
                string p = a.Need > 0 ? "  ·  " + a.Have.ToString("N0") + " / " + a.Need.ToString("N0") : "  ·  " + a.Have.ToString("N0") + " so far";
                OneLine(Fill(Box("Text", row, 14f, 28f, w, 20f), Theme.Tint(a.Text + p, Theme.HexDim), TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft), 4);
            }

            // The content height is set before restoring the position, since a normalized scroll
            // position depends on that height.
            SetScrollHeight(viewport, flow.Y + 8f);
            _scroll.verticalNormalizedPosition = keep;
        }
    }
}
