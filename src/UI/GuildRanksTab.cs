/*
 * Builds the guild ranks tab into a scroll view each time the panel refreshes: one row per rank
 * with its member count, then the rename field and the rights of the selected rank, then a field
 * for adding a rank. Nothing is changed locally; each action button sends a GuildClient.Request
 * with a command word and pipe-separated arguments, directly or after a confirmation, and the tab
 * shows the result once the guild view is rebuilt. Static fields carry the selection, the scroll
 * position and half-typed text from one Build to the next, so Build reads them before it replaces
 * the old controls. Rank 0 is the Guild Master row, which cannot be selected, moved or removed.
 */
using System.Linq;
using GuildClient = ValheimMMO.Guilds.GuildClient;
using GuildPerm = ValheimMMO.Guilds.GuildPerm;
using GuildView = ValheimMMO.Guilds.GuildView;
using Theme = ValheimMMO.UI.Theme;
using UiKit = ValheimMMO.UI.UiKit;
using UiWindow = ValheimMMO.UI.UiWindow;
using Flow = ValheimMMO.UI.Flow;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The ranks of a guild: how many, what each is called and what each
    /// outranks, and every right a rank may hold. The Guild Master is the top
    /// rank: it sits above every rank named here and always holds every right.
    /// </summary>
    public static class GuildRanksTab
    {
        /// <summary>
        /// Ties one permission flag to the label and hover tip of its row; the rows are drawn in
        /// the order of the Rights array.
        /// </summary>
        private sealed class Right
        {
            /// <summary>
            /// Tested against the selected rank's mask with a bitwise AND, and flipped in it with
            /// XOR when the row's button is pressed.
            /// </summary>
            public GuildPerm Perm;
            public string Label;
            public string Tip;

            public Right(GuildPerm perm, string label, string tip)
            {
                Perm = perm;
                Label = label;
                Tip = tip;
            }
        }

        // What a rank may do.
        private static readonly Right[] Rights =
        {
            new Right(GuildPerm.Invite, "Invite players", "Invite players and add the account's other characters."),
            new Right(GuildPerm.Kick, "Remove members", "Remove members of a lower rank."),
            new Right(GuildPerm.Promote, "Promote and demote", "Change the rank of members below their own rank."),
            new Right(GuildPerm.EditMotd, "Message of the day", "Set the message of the day."),
            new Right(GuildPerm.OfficerChatRead, "Read officer chat", "Read officer chat and the officer notes."),
            new Right(GuildPerm.OfficerChatWrite, "Write in officer chat", "Talk in officer chat (/o)."),
            new Right(GuildPerm.EditPublicNote, "Edit public notes", "The short note every member sees beside a name."),
            new Right(GuildPerm.EditOfficerNote, "Edit officer notes", "The note only ranks that read officer chat see."),
            new Right(GuildPerm.ManageGuild, "Manage the guild", "Guild colour, recruiting, applications, the guild hall and its upgrades."),
            new Right(GuildPerm.BookEvents, "Book events", "Book and cancel events on the calendar."),
            new Right(GuildPerm.ManageBank, "Manage the vault", "Name vault tabs and set the vault rights of lower ranks."),
        };

        /// <summary>
        /// Kept across rebuilds so the scroll position of the old view can be read before the new
        /// one replaces it.
        /// </summary>
        private static ScrollRect _scroll;
        /// <summary>
        /// Index of the rank shown below the list; it starts at 1 because rank 0 can't be selected,
        /// and Build clamps it to the ranks that exist.
        /// </summary>
        private static int _selected = 1;
        private static InputField _nameInput;
        /// <summary>
        /// Text typed into the rename field, saved across rebuilds; it is shown again only while
        /// _nameFor equals _selected.
        /// </summary>
        private static string _nameText = "";
        /// <summary>
        /// Rank the typed rename text belongs to, or -1 when the field should show the rank's
        /// current name; typing sets it, and selecting another rank or pressing Rename resets it.
        /// </summary>
        private static int _nameFor = -1;
        private static InputField _addInput;
        /// <summary>
        /// Text typed into the add field, restored on each rebuild until Add clears it.
        /// </summary>
        private static string _addText = "";

        public static void Build(UiWindow win, RectTransform root, GuildView g)
        {
            win.NoFooter();

            // Writing into a field refreshes the tab, so text being typed or the
            // spot in it must survive the rebuild.
            if (_nameInput != null) _nameText = _nameInput.text;
            if (_addInput != null) _addText = _addInput.text;
            // The old fields belong to the content about to be replaced, so the references are
            // dropped until the new fields are made.
            _addInput = null;
            _nameInput = null;

            // A first build has no scroll view yet and starts at 1, the top; later builds reopen
            // at the same spot once the content height is set.
            float keepAt = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
            RectTransform content = UiKit.ScrollView(UiKit.Stretch("Inner", root, 0f, 0f, 0f, 0f), out _scroll);
            float width = win.ContentWidth - 18f;
            Flow flow = new Flow(content, 0f, 0f, 4f);

            // With five ranks the selection stays within 1 to 4; with a single rank it is pinned
            // to 1.
            _selected = Mathf.Clamp(_selected, 1, Mathf.Max(1, g.Ranks.Length - 1));

            // The count is shown against a limit of nine, the same limit that enables the Add
            // button.
            flow.Header("Ranks", g.Ranks.Length + " of " + 9);
            flow.Intro("A rank outranks the ones below it. New members start at the lowest.",
                "The Guild Master is always on top and always has every right. Members can only remove, promote or demote ranks below their own.", 8f);

            for (int i = 0; i < g.Ranks.Length; i++)
            {
                // Copied so each row's callbacks keep their own rank index rather than the loop
                // variable's last value.
                int index = i;
                int count = 0;
                // Counts members whose rank index equals this row's index, so three members at
                // rank 2 print as "3 members".
                foreach (GuildView.Member m in g.Members)
                {
                    if (m.Rank == i) count++;
                }

                // Rank 0 gets no click handler, so the Guild Master row can never become the
                // selection; clicking another row drops any half-typed name before refreshing.
                RectTransform row = flow.Row(46f, i == _selected, i == 0 ? null : (System.Action)delegate
                {
                    _selected = index; _nameFor = -1; Refresh();
                }, 6f);
                UiKit.RowText(row, Theme.Tint(g.Ranks[i], i == 0 ? Theme.HexGold : Theme.HexText) + "  "
                    + Theme.Tint(count + " " + (count == 1 ? "member" : "members"), Theme.HexDim),
                    TextStyle.BodyBold, 14f, width - 330f, null, false, 24f);

                // The Guild Master row stops here and gets no Remove, Down or Up buttons.
                if (i == 0) continue;

                float x = 8f;
                // Each button's width plus a 6 gap is added to x, so the next button starts past
                // the previous one.
                x += UiKit.WidthOf(UiKit.RowButton(row, "Remove", x, 90f, delegate
                {
                    // Remove is enabled only while more than two ranks exist, so the Guild Master
                    // and at least one other rank always remain.
                    ConfirmDialog.Show("Remove rank", "Remove the rank " + g.Ranks[index] + "? Its members join the rank below it.", "Remove", delegate
                    {
                        GuildClient.Request("rankdel", index.ToString());
                    }, true);
                }, g.Ranks.Length > 2, ButtonKind.Danger)) + 6f;
                // Down is enabled for every rank but the last, and Up for every rank from 2 on, so
                // no rank can be moved above rank 1 into the Guild Master's place.
                x += UiKit.WidthOf(UiKit.RowButton(row, "Down", x, 70f, delegate
                {
                    GuildClient.Request("rankmove", index + "|down");
                }, index < g.Ranks.Length - 1, ButtonKind.Secondary)) + 6f;
                x += UiKit.WidthOf(UiKit.RowButton(row, "Up", x, 60f, delegate
                {
                    GuildClient.Request("rankmove", index + "|up");
                }, index > 1, ButtonKind.Secondary)) + 6f;
            }

            // Selected rank: its name and its rights.
            flow.Header(g.Ranks.Length > 1 ? "Rename " + g.Ranks[_selected] : "Rename", null);
            RectTransform nameRow = flow.Strip(40f, 8f);
            // Shows the typed text only when it was typed for this rank; otherwise the field
            // starts with the rank's current name.
            _nameInput = UiKit.Input(nameRow, "Rank name", _nameFor == _selected ? _nameText : g.Ranks[_selected], new Vector2(0f, 0.5f), Vector2.zero, width - 130f, InputField.ContentType.Standard, 20, 36f);
            UiKit.PlaceInRow(_nameInput.transform as RectTransform, 0f, width - 130f, 36f, false);
            // Any edit marks the text as belonging to the selected rank, so the next rebuild keeps
            // it.
            _nameInput.onValueChanged.AddListener(s => _nameFor = _selected);
            UiKit.PlaceInRow(UiKit.Button(nameRow, "Rename", ButtonKind.Secondary, delegate
            {
                // Reset before sending, so once the new name arrives the field shows it instead of
                // the typed copy.
                _nameFor = -1;
                GuildClient.Request("rankname", _selected + "|" + _nameInput.text);
            }, true, false, 120f).transform as RectTransform, 0f, 120f, 40f, true);

            flow.Header("Rights of " + g.Ranks[_selected], null);
            // A rank with no entry in RankPerms is shown as holding no rights.
            int mask = _selected < g.RankPerms.Length ? g.RankPerms[_selected] : 0;
            foreach (Right right in Rights)
            {
                Right r = right;
                bool has = (mask & (int)r.Perm) != 0;
                RectTransform check = flow.Row(40f, false);
                UiKit.RowText(check, r.Label, TextStyle.Body, 14f, width - 150f);
                HoverTip.Add(check, r.Label + "\n" + r.Tip);
                UiKit.RowButton(check, has ? "Yes" : "No", 8f, 90f, delegate
                {
                    // Sends the whole new mask with only this right's bit flipped: a set bit is
                    // cleared and a clear one set, while all other rights stay as they were when
                    // the tab was built.
                    GuildClient.Request("rankperm", _selected + "|" + (mask ^ (int)r.Perm));
                }, true, has ? ButtonKind.Primary : ButtonKind.Secondary);
            }
            flow.Intro("Gold and item allowances per day, and which vault tabs a rank sees, are set in the guild vault (Manage).", null, 8f);

            flow.Header("Add a rank", null);
            RectTransform addRow = flow.Strip(40f, 8f);
            _addInput = UiKit.Input(addRow, "New rank name", _addText, new Vector2(0f, 0.5f), Vector2.zero, width - 130f, InputField.ContentType.Standard, 20, 36f);
            UiKit.PlaceInRow(_addInput.transform as RectTransform, 0f, width - 130f, 36f, false);
            UiKit.PlaceInRow(UiKit.Button(addRow, "Add", ButtonKind.Primary, delegate
            {
                // Both the field and the saved copy are cleared, so the next rebuild doesn't put
                // the sent name back.
                GuildClient.Request("rankadd", _addInput.text);
                _addInput.text = "";
                _addText = "";
            }, g.Ranks.Length < 9, false, 120f).transform as RectTransform, 0f, 120f, 40f, true);

            // Content height is set before the saved scroll position is reapplied, since the
            // normalized position is measured against that height.
            UiKit.SetScrollHeight(content, flow.Y + 8f);
            _scroll.verticalNormalizedPosition = keepAt;
        }

        private static void Refresh()
        {
            GuildPanel.Refresh();
        }
    }
}
