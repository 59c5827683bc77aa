/*
 * Shows the player a capital building project and lets them hand in materials for it while they
 * stand near the spot where it was opened. Open records that spot, points the client's change
 * callback at a redraw, asks the server for the state, then creates or reuses the window and draws
 * it. Tick, called repeatedly from outside, closes the panel when the local player is gone, Esc is
 * pressed, or the player strays too far. Rebuild redraws everything from
 * CapitalProjectClient.State. The hand-in buttons go through Send, and the redraw follows later,
 * when new state comes back through the callback.
 */
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Quests;

namespace ValheimMMO.UI
{
    public static class CapitalProjectPanel
    {
        private const float Width = 640f;
        private const float Height = 620f;
        /// <summary>
        /// Greatest horizontal distance from the opening spot before Tick closes the panel.
        /// </summary>
        private const float Range = 8f;

        private static UiWindow _win;
        /// <summary>
        /// Spot passed to Open; Tick measures the player's distance from it.
        /// </summary>
        private static Vector3 _at;

        public static bool IsOpen => _win != null && _win.IsOpen;

        // A delivery of the state (CapitalProjectClient.Changed) refreshes the open panel.
        // Walking away (or pressing Esc) closes it, it is its own talk, not a menu.
        public static void Open(Vector3 at)
        {
            _at = at;
            // Assigning the callback replaces any earlier handler. Because it checks IsOpen, state
            // that arrives after the panel is closed draws nothing.
            CapitalProjectClient.Changed = () => { if (IsOpen) Rebuild(); };
            CapitalProjectClient.Request("state", "");
            // The window is reused while it reports Alive. Otherwise a new one is made, with Close
            // as its close handler.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("CapitalProject", Width, Height, Close);
            _win.Open();
            // Draws at once from whatever state the client already holds. If there is none yet,
            // this shows the waiting note until the requested state arrives.
            Rebuild();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close(true);
        }

        // Walking away closes it, it is its own talk, not a menu.
        public static void Tick()
        {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            // DistanceXZ ignores height, so climbing or dropping near the spot does not close the
            // panel.
            if (p == null || UiKit.EscPressed() || Utils.DistanceXZ(p.transform.position, _at) > Range)
                Close();
        }

        public static void OnMessage(string text)
        {
            if (!IsOpen || text == null) return;
            // Messages beginning "The builders take" are dropped. Any other text becomes a warning
            // toast, but only while the panel is open.
            if (text.StartsWith("The builders take", System.StringComparison.Ordinal)) return;
            Toast.Show(text, Theme.Warn);
        }

        // --- build ---

        private static void Rebuild()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _win == null) return;

            CapitalView view = CapitalProjectClient.State;
            // cur is null when the view has no current project, or when the client's lookup
            // returns nothing for it.
            CapitalView.P cur = view?.Current != null ? CapitalProjectClient.Project(view.Current) : null;
            _win.SetTitle(cur?.Title ?? "Jarlsheim's builders",
                cur != null ? "A capital project of the realm" : "Every open project is finished");
            _win.NewFooter();

            RectTransform body = _win.NewContent();
            RectTransform scroll = UiKit.ScrollView(UiKit.Stretch("List", body), out ScrollRect _);
            Flow f = new Flow(scroll);

            if (view == null)
            {
                // State not received yet: draw only a note and a Close button, then stop.
                f.Note("Asking the builders...", 40f, TextAnchor.MiddleCenter);
                UiKit.SetScrollHeight(scroll, f.Y);
                _win.FooterButton("Close", ButtonKind.Secondary, Close);
                return;
            }

            // The open project: what it builds and the stages to get there
            if (cur != null)
            {
                if (!string.IsNullOrEmpty(cur.Text))
                {
                    Text story = f.Text(Theme.Tint(cur.Text, Theme.HexDim), TextStyle.Small, height: 34f, gap: 6f);
                    story.fontStyle = FontStyle.Italic;
                }
                f.Header("Stages", $"{cur.Built} of {cur.Stages.Count} built");
                for (int i = 0; i < cur.Stages.Count; i++)
                {
                    // With 5 stages and Built = 2, stages 0 and 1 read Built, stage 2 reads Next,
                    // and stages 3 and 4 read Later.
                    string state = i < cur.Built ? Theme.Tint("Built", Theme.HexGood)
                        : i == cur.Built ? Theme.Tint("Next", Theme.HexGold)
                        : Theme.Tint("Later", Theme.HexDim);
                    RectTransform row = f.Row(30f, gap: 6f);
                    UiKit.RowText(row, cur.Stages[i], TextStyle.Body, 10f, 380f);
                    UiKit.RowText(row, state, TextStyle.SmallBold, 10f, 140f, null, true);
                }
                if (cur.Reward != null)
                {
                    // A monument reward is described by its name alone. Any other kind gets the
                    // server's buff text in brackets.
                    string reward = cur.Reward.kind == "monument"
                        ? cur.Reward.name + ", with the names of the realm's top builders"
                        : cur.Reward.name + " (" + CapitalProjectServer.BuffText(cur.Reward) + ")";
                    f.Text(Theme.Tint("When it is finished: ", Theme.HexDim) + Theme.Tint(reward, Theme.HexInfo),
                        TextStyle.Caption, height: 34f, gap: 6f);
                }
            }
            else
            {
                // With no current project, Banked above zero picks the note that the next project
                // is already stocked.
                f.Note(view.Banked > 0
                    ? "The yards hold enough for the next project: it starts when new lands open."
                    : "Jarlsheim's open projects are all built. New ones come with new lands.", 44f, TextAnchor.MiddleCenter);
            }

            // This week's realm quest: the materials that build the next stage
            CapitalView.Qv quest = view.Quest;
            f.Header("This week", quest != null ? GroupQuestClient.EndsText() : null);
            if (quest == null)
            {
                f.Note("The realm isn't asking for materials this week. A material realm quest builds the next stage.", 44f, TextAnchor.MiddleCenter);
            }
            else
            {
                f.Text(Theme.Tint(quest.Title, Theme.HexGold) + (string.IsNullOrEmpty(quest.Text) ? "" : "  " + Theme.Tint(quest.Text, Theme.HexDim)),
                    TextStyle.Small, height: 40f, gap: 6f);
                ProgressBar bar = new ProgressBar(f.Row(30f, gap: 6f), new Vector2(0f, 1f), new Vector2(10f, -6f), new Vector2(560f, 18f),
                    quest.Done ? Theme.Good : Theme.Gold);
                // A Goal of zero gives 0 and avoids dividing by zero. For example, Progress 750 of
                // Goal 1000 gives 0.75, and any overshoot is clamped to 1.
                float ratio = quest.Goal > 0 ? Mathf.Clamp01((float)quest.Progress / quest.Goal) : 0f;
                bar.Snap(ratio);
                bar.Set(ratio, $"The realm: {quest.Progress:N0} / {quest.Goal:N0}");
                // With Need 100 and Mine 40, this reads "Give 60 more to take part".
                string mine = quest.Mine >= quest.Need
                    ? Theme.Tint("You take part", Theme.HexGood)
                    : Theme.Tint($"Give {quest.Need - quest.Mine:N0} more to take part", Theme.HexWarn);
                f.Text($"Your share: {quest.Mine:N0}  ·  " + mine, TextStyle.Caption, null, TextAnchor.MiddleLeft, 22f, 6f);

                // The order of checks matters. A quest without hand-ins shows only its note, even
                // when Done.
                if (!quest.HandIn)
                {
                    f.Note("This week's quest started before the hand-ins: it still counts what you gather.", 40f, TextAnchor.MiddleCenter);
                }
                else if (quest.Done)
                {
                    f.Note("Complete: the builders have all they need this week.", 30f, TextAnchor.MiddleCenter);
                }
                else
                {
                    f.Header("Give from your bags", quest.Room > 0 ? $"up to {quest.Room:N0} now" : "no more this hour");
                    foreach (string prefab in quest.Wanted)
                    {
                        int has = CapitalProjectClient.Have(p, prefab);
                        RectTransform row = f.Row(42f, gap: 6f);
                        UiKit.RowText(row, CapitalProjectClient.NameOf(prefab) + "  " + Theme.Tint($"(you carry {has:N0})", Theme.HexDim), TextStyle.Body, 10f, 260f);
                        // Each row's button lambdas capture this row's own prefab.
                        string item = prefab;
                        // Buttons are disabled when the player carries none of the item or the
                        // quest has no room left.
                        bool enabled = has > 0 && quest.Room > 0;
                        // "All" passes int.MaxValue as the count, not the amount carried.
                        UiKit.RowButton(row, "All", 10f, 70f, () => Send(item, int.MaxValue), enabled, ButtonKind.Primary);
                        UiKit.RowButton(row, "50", 86f, 56f, () => Send(item, 50), enabled, ButtonKind.Secondary);
                        UiKit.RowButton(row, "10", 148f, 56f, () => Send(item, 10), enabled, ButtonKind.Secondary);
                    }
                    f.Text(Theme.Tint("Only what your bags carry can be given, never the bank. Items with rolls or binding stay with you.", Theme.HexDim),
                        TextStyle.Caption, height: 34f, gap: 6f);
                }
            }

            if (view.Builders != null && view.Builders.Count > 0)
            {
                f.Header("The realm's builders", view.MyTotal > 0 ? $"you: {view.MyTotal:N0}" : null);
                // Lists only the first 10 builders, in the order the view supplies.
                f.Text(string.Join(",  ", System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(view.Builders, 10), kv => $"{kv.Key} {kv.Value:N0}"))),
                    TextStyle.Caption, height: 40f, gap: 6f);
            }
            UiKit.SetScrollHeight(scroll, f.Y);
            _win.FooterButton("Close", ButtonKind.Secondary, Close);
        }

        private static void Send(string prefab, int count)
        {
            // Give returns an error string, or null when the request went out.
            string err = CapitalProjectClient.Give(prefab, count);
            if (err != null) Toast.Show(err, Theme.Bad);
            // The server's message and the state's push repaint the panel
        }
    }
}
