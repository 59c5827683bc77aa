using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Guilds;
using ValheimMMO.Party;
using ValheimMMO.Quests;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The guild window: the roster with ranks, notes, message of the day,
    /// founding and leaving. Every button here asks the server, which is the
    /// one that decides. The guild key toggles it.
    /// </summary>
    public static class GuildPanel
    {
        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Tick()
        {
            // With no local player, the window closes and nothing is built. Rebuild reads the
            // local player.
            if (Player.m_localPlayer == null)
            {
                if (IsOpen) Close();
                return;
            }
            if (IsOpen)
            {
                // Ignored while typing, so the guild key's letter typed into a field does not
                // close the window.
                if (!UiKit.Typing && (UiKit.EscPressed() || ZInput.GetKeyDown(Plugin.GuildKey.Value))) { Close(); return; }

                // The signature covers everything that changes what this window
                // shows, so an invite landing or the guild house arriving rebuilds
                // it without anyone reopening it.
                int sig = GuildClient.Version * 1000 + _page * 10 + (GuildClient.HasInvite ? 1 : 0)
                    + GuildHallClient.Version * 7919 + _tab * 104729 + PartyManager.Members.Count * 31
                    + (int)(PartyManager.LeaderPeer % 997) * 101 + DiscordVoiceStrip.Version * 15485863
                    + GroupQuestClient.Version * 92821;
                // _built is -1 after Open, Refresh and most buttons, which forces a rebuild on the
                // next Tick.
                if (sig != _built) Rebuild(sig);
            }
            else if (ZInput.GetKeyDown(Plugin.GuildKey.Value) && AbilityRunner.CanTakeInput())
                Open();
        }

        public static void Open()
        {
            // Made again when there is no window or it is no longer alive.
            if (_win == null || !_win.Alive) _win = UiWindow.Create("GuildPanel", Width, Height, Close);
            _win.Open();
            _built = -1;
            // Null rather than empty, so the MOTD box is refilled from the server's text on each
            // open instead of an old draft.
            _motdText = null;
            GuildClient.Request("roster", "");
        }

        /// <summary>
        /// Straight to the guild hall. Folk open /guild to walk INTO the hall, so
        /// ringing the steward should land on it, not on the member list.
        /// </summary>
        public static void OpenHall()
        {
            Open();
            // Set after Open, so the next Tick's rebuild lands on the hall tab.
            _tab = 1;
            GuildHallClient.Request("hall", "");
        }

        public static void Refresh() => _built = -1;

        public static void Close()
        {
            // Also covers _win being null before the first Open.
            if (!IsOpen) return;
            _win.Close();
        }

        // ---- build ---------------------------------------------------------

        private static void Rebuild(int sig)
        {
            // About to rebuild, so the inputs are about to be destroyed — keep
            // what was typed rather than losing a note mid-sentence.
            if (_nameInput != null) _nameText = _nameInput.text;
            if (_motdInput != null) _motdText = _motdInput.text;
            if (_inviteInput != null) _inviteText = _inviteInput.text;
            if (_noteInput != null) _noteText = _noteInput.text;

            // Cleared so a later rebuild that skips a section does not read an input that has been
            // destroyed. The MOTD input, for one, exists only with EditMotd.
            _noteInput = null;
            _inviteInput = null;
            _motdInput = null;
            _nameInput = null;

            // Recorded before building, so a callback that sets _built to -1 during the build
            // still forces another pass.
            _built = sig;
            GuildView g = GuildClient.State;
            if (g == null) _win.SetTitle("Guild", "You are not in a guild");
            else
            {
                // The quest renown line lives here now that guild quests have
                // their own tab — it's a guild fact, and the guild is where it sits.
                int onlineN = g.Members.Count(m => m.Online);
                GroupQuestView qv = GroupQuestClient.State;
                string renown = qv != null && GroupQuestClient.Open && qv.Guild == g.Name
                    ? $"  ·  Renown: {Theme.Tint(qv.RenownRank, Theme.HexGold)} ({qv.Renown:N0})" : "";
                _win.SetTitle(Theme.Tint(g.Name, GuildPerks.HexOf(g.Colour)),
                    $"Level {g.Level}  ·  {g.Members.Length} members, {onlineN} online  ·  Your rank: {Theme.Tint(g.Ranks[g.MyRank], Theme.HexGold)}{renown}");
            }

            // Without quests unlocked the Quests tab is missing, so the visible
            // index has to be mapped back rather than trusting raw order.
            bool noQuests = !RepeatableNpcs.Unlocked(Player.m_localPlayer);
            // A character left on the Ranks tab after losing master falls back to the roster,
            // since that tab is no longer built.
            if (g != null && !g.IsMaster && _tab == 4) _tab = 0;
            if (g != null)
            {
                // Ranks is last and master-only, so its position changes with which
                // of Hall / Quests this character has — pinned as a local rather than
                // computed twice, which is how the two would disagree one day.
                var tabs = new List<string> { "Roster", "Hall" };
                if (!noQuests) tabs.Add("Quests");
                tabs.Add("Level");
                if (g.IsMaster) tabs.Add("Ranks");
                int ranksAt = tabs.Count - 1;
                // The reverse mapping: internal 4 becomes ranksAt, and Level (3) shows at visible
                // 2 when the Quests tab is absent.
                _win.SetTabs(tabs.ToArray(),
                    g.IsMaster && _tab == 4 ? ranksAt : noQuests && _tab == 3 ? 2 : _tab,
                    i =>
                {
                    // Maps a clicked visible tab back to the fixed _tab numbers. Without quests, a
                    // non-master sees Roster, Hall, Level, so visible 2 is Level (3). A master
                    // without quests sees Roster, Hall, Level, Ranks, so ranksAt is 3 and maps to
                    // 4.
                    _tab = g.IsMaster && i == ranksAt ? 4 : noQuests && i == 2 ? 3 : i;
                    _built = -1;
                    if (_tab == 1) GuildHallClient.Request("hall", "");
                    if (_tab == 2) GroupQuestClient.Request("state", "");
                });
            }
            else { _tab = 0; _win.SetTabs(null); }

            RectTransform root = _win.NewContent();

            // With no guild there are no tabs, only founding and invites.
            if (g == null) { BuildNoGuild(root); return; }
            if (_tab == 1) GuildHallTab.Build(_win, root, g);
            else if (_tab == 4) GuildRanksTab.Build(_win, root, g);
            else if (_tab == 3) GuildLevelTab.Build(_win, root, g);
            else if (_tab == 2) GroupQuestPanel.BuildGuildTab(_win, root);
            else BuildRoster(root, g);
        }

        /// <summary>No guild: found one, or accept an invite that is waiting.</summary>
        private static void BuildNoGuild(RectTransform root)
        {
            _win.NoFooter();
            var flow = new Flow(root, 0, 0);
            if (GuildClient.HasInvite)
            {
                flow.Header("Invitation");
                RectTransform ir = flow.Row(52, false, null, 16, Theme.GoldBright);
                var inviteLabel = UiKit.RowText(ir, $"{GuildClient.InviteFrom} invites you to join <{GuildClient.InviteGuild}>",
                    TextStyle.Body, 16, _win.ContentWidth - 280);
                // The inviter's name and the guild's are typed by players, so
                // they are shown plain rather than read as rich text.
                inviteLabel.supportRichText = false;
                // Both buttons rebuild at once, so the invite block reflects the choice.
                UiKit.RowButton(ir, "Decline", 10, 110, () => { GuildClient.Decline(); _built = -1; }, true, ButtonKind.Secondary);
                UiKit.RowButton(ir, "Accept", 128, 110, () => { GuildClient.Accept(); _built = -1; }, true, ButtonKind.Primary);
            }

            flow.Header("Found a guild");
            RectTransform row = flow.Strip(40, 8);
            float inputW = _win.ContentWidth;
            // The 24 limit matches the length rule in the note below. Other rules are left to the
            // server.
            _nameInput = UiKit.Input(row, "Guild name", _nameText, new Vector2(0, 0.5f), Vector2.zero, inputW - 170, limit: 24);
            UiKit.PlaceInRow(_nameInput.transform as RectTransform, 0, inputW - 170, 36, false);
            UiKit.PlaceInRow(UiKit.Button(row, "Create", ButtonKind.Primary, () =>
            {
                string name = _nameInput.text.Trim();
                // Blank names are never sent.
                if (name.Length > 0) GuildClient.Request("create", name);
            }, true, false, 150).transform as RectTransform, 0, 150, 40, true);
            flow.Note("Guild names are 3-24 letters, digits, spaces, ' or -.", 24, TextAnchor.MiddleLeft);
        }

        private static void BuildRoster(RectTransform root, GuildView g)
        {
            float w = _win.ContentWidth;
            var flow = new Flow(root, 0, 0);

            // Message of the day.
            string byline = string.IsNullOrEmpty(g.MotdBy) || string.IsNullOrEmpty(g.Motd) ? "" : $"set by {g.MotdBy}{(g.MotdAt > 0 ? ", " + LastSeen(g.MotdAt) : "")}";
            flow.Header("Message of the day", byline.Length > 0 ? Theme.Tint(byline, Theme.HexDim) : null);
            if (g.Can(GuildPerm.EditMotd))
            {
                RectTransform row = flow.Strip(40, 8);
                // A draft kept across rebuilds wins. After Open it is null, and the current
                // message shows instead.
                _motdInput = UiKit.Input(row, "Message of the day", _motdText ?? g.Motd, new Vector2(0, 0.5f), Vector2.zero, w - 112, limit: 200);
                UiKit.PlaceInRow(_motdInput.transform as RectTransform, 0, w - 112, 36, false);
                UiKit.PlaceInRow(UiKit.Button(row, "Set", ButtonKind.Secondary, () => GuildClient.Request("motd", _motdInput.text), true, false, 100).transform as RectTransform, 0, 100, 40, true);
            }
            else
            {
                RectTransform row = flow.Strip(44, 8);
                UiKit.Inset(row);
                Text t = UiKit.Fill(row, string.IsNullOrEmpty(g.Motd) ? "No message of the day." : g.Motd, TextStyle.Body, Theme.Good, TextAnchor.MiddleCenter, 14, 2, 14, 2);
                // Like every guild-set string, it can hold tags; shown plain.
                t.supportRichText = false;
                t.verticalOverflow = VerticalWrapMode.Truncate;
            }

            // Discord voice — the guild's free room, for everyone here rather than
            // only whoever happens to be in a party right now.
            DiscordVoiceStrip.Build(flow, w, "guild");

            // Everyone who shares the account: this rank of theirs is the whole
            // point of an alt at level one, so it gets a row of its own rather
            // than being buried in /altai.
            List<GuildView.Member> sorted = Sorted(g).ToList();
            // Only alts with no Problem can be added, and only by someone with the Invite
            // permission.
            var addable = g.Can(GuildPerm.Invite) ? g.Alts.Where(a => string.IsNullOrEmpty(a.Problem)).ToList() : new List<GuildView.Alt>();
            // The alts row takes a member row's place. For example, 9 members at 4 per page give
            // ceil(2.25) = 3 pages.
            int perPage = addable.Count > 0 ? 4 : RowsPerPage;
            // Even an empty list has one page, so the clamp below has a valid range of 0..0.
            int pages = Mathf.Max(1, Mathf.CeilToInt(sorted.Count / (float)perPage));
            // Members may leave, or offline ones may be hidden, shrinking the page count below the
            // page being viewed.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            flow.Header("Members", $"{g.Members.Count(m => m.Online)} online  ·  {g.Members.Length} in all");
            SortRow(flow, w);

            // The note row stays open only while its member is still in the roster. Otherwise the
            // selection is dropped.
            if (_noteFor != null && g.Members.Any(m => m.Name == _noteFor)) NoteRow(flow, g, w);
            else _noteFor = null;

            if (addable.Count > 0) AltsRow(flow, g, addable);

            foreach (GuildView.Member m in sorted.Skip(_page * perPage).Take(perPage))
                MemberRow(flow, g, m);

            UiKit.Pager(root, _page, pages, () => { _page--; _built = -1; }, () => { _page++; _built = -1; },
                new Vector2(0.5f, 0), new Vector2(0, 18));

            // Footer beats row count, so the pager sits above the footer's band.
            _win.NewFooter();
            // Only the master can disband. Leave is offered to every member, and the server
            // decides.
            if (g.IsMaster)
                _win.FooterButton("Disband", ButtonKind.Danger, () =>
                    ConfirmDialog.Show("Disband guild", $"Disband <{g.Name}> for everyone? This can't be undone.",
                        "Disband", () => GuildClient.Request("disband", "")));
            _win.FooterButton("Leave guild", ButtonKind.Secondary, () =>
                ConfirmDialog.Show("Leave guild", $"Leave <{g.Name}>?", "Leave", () => GuildClient.Request("leave", "")));
            if (g.Can(GuildPerm.Invite))
            {
                RectTransform f = _win.Footer;
                _inviteInput = UiKit.Input(f, "Player name", _inviteText, new Vector2(0, 0.5f), Vector2.zero, 200, limit: 40);
                UiKit.PlaceInRow(_inviteInput.transform as RectTransform, 0, 200, 36, false);
                (_inviteInput.transform as RectTransform).anchoredPosition += new Vector2(0, -2);
                Component ib = UiKit.Button(f, "Invite", ButtonKind.Primary, () =>
                {
                    string name = _inviteInput.text.Trim();
                    if (name.Length > 0) GuildClient.Request("invite", name);
                }, true, false, 110);
                UiKit.PlaceInRow(ib.transform as RectTransform, 212, 110, 40, false);
                (ib.transform as RectTransform).anchoredPosition += new Vector2(0, -2);
            }
        }

        /// <summary>
        /// Your other characters that can walk in as-is, added without an invite.
        /// </summary>
        private static void AltsRow(Flow flow, GuildView g, List<GuildView.Alt> addable)
        {
            RectTransform row = flow.Row(MemberRowH, false, null, 6, Theme.Info);
            string who = string.Join(", ", addable.Select(a => $"{a.Name} ({ClassRegistry.Get(a.ClassId)?.Name ?? "no class"} {a.Level})").ToArray());
            // Alts join at the lowest rank, the last entry in Ranks.
            UiKit.RowButton(row, "Add my characters", 8, 190, () => ConfirmDialog.Show("Add my characters",
                $"Add {who} to <{g.Name}> as {g.Ranks[g.Ranks.Length - 1]}? They need no invite.", "Add",
                () => GuildClient.Request("addalts", ""), danger: false), true, ButtonKind.Primary);
            UiKit.RowText(row, $"{addable.Count} of your other characters can join", TextStyle.Caption, 16, _win.ContentWidth - 240, Theme.TextDim).supportRichText = false;
        }

        private static void MemberRow(Flow flow, GuildView g, GuildView.Member m)
        {
            ClassDef cls = ClassRegistry.Get(m.ClassId);
            RectTransform row = flow.Row(MemberRowH, false, null, 6, m.Online ? (Color?)Theme.Good : null);

            // Lay the actions out first, and give the name whatever is left. Fixed
            // splits let a wide button scroll the column off-screen.
            string who = m.Name;
            float hx = 8;
            // The group invite is offered only for online members who are not you (name compared
            // without case) and not already in your party.
            if (m.Online && !string.Equals(m.Name, Player.m_localPlayer?.GetPlayerName(), StringComparison.OrdinalIgnoreCase)
                && PartyManager.Find(who) == null)
                hx += UiKit.WidthOf(UiKit.RowButton(row, "Invite", hx, 84, () => { FriendsClient.InviteToGroup(who); _built = -1; },
                    FriendsClient.CanInviteToGroup(who), ButtonKind.Primary)) + 8;
            // Rank 0 is the top, and the last entry in Ranks is the lowest. These actions show
            // only for members below you.
            if (m.Rank > g.MyRank)
            {
                if (g.Can(GuildPerm.Kick))
                    hx += UiKit.WidthOf(UiKit.RowButton(row, "Remove", hx, 92, () => ConfirmDialog.Show("Remove member",
                        $"Remove {who} from the guild?", "Remove", () => GuildClient.Request("kick", who)), true, ButtonKind.Danger)) + 8;
                // Demote is hidden once the member is already at the lowest rank.
                if (g.Can(GuildPerm.Promote) && m.Rank < g.Ranks.Length - 1)
                    hx += UiKit.WidthOf(UiKit.RowButton(row, "Demote", hx, 88, () => GuildClient.Request("demote", who), true, ButtonKind.Secondary)) + 8;
                // Promoting can't lift anyone to your own rank or above.
                if (g.Can(GuildPerm.Promote) && m.Rank - 1 > g.MyRank)
                    hx += UiKit.WidthOf(UiKit.RowButton(row, "Promote", hx, 92, () => GuildClient.Request("promote", who), true, ButtonKind.Secondary)) + 8;
            }
            if (g.Can(GuildPerm.EditPublicNote) || g.Can(GuildPerm.EditOfficerNote))
                hx += UiKit.WidthOf(UiKit.RowButton(row, "Note", hx, 76, () =>
                {
                    // Clicking Note on the member already open closes the row.
                    _noteFor = _noteFor == who ? null : who;
                    // Prefilled with the public note, even when saving as the officer note.
                    _noteText = m.PublicNote ?? "";
                    _built = -1;
                }, true, ButtonKind.Secondary)) + 8;

            // Capped, not stretched, so the text never runs under the buttons.
            float textW = Mathf.Min(380, _win.ContentWidth - 16 - hx - 8);
            string line = $"<color={(m.Online ? cls?.ColorHex ?? Theme.HexText : Theme.HexMuted)}>{m.Name}</color>"
                + (m.Level > 0 ? "  " + Theme.Tint(m.Level.ToString(), Theme.HexGold) : "")
                + "  " + Theme.Tint(cls?.Name ?? "", Theme.HexDim)
                + (m.Mine ? "  " + Theme.Tint("your character", Theme.HexGold) : "");
            UiKit.RowText(row, line, TextStyle.BodyBold, 16, textW, null, false, 24, 10);

            string seen = m.Online ? Theme.Tint("online", Theme.HexGood) : Theme.Tint(LastSeen(m.LastSeen), Theme.HexMuted);
            string where = m.Online ? m.Zone : m.LastZone;
            // Clamped so a rank index out of range still picks a name rather than throwing.
            string sub = $"{g.Ranks[Mathf.Clamp(m.Rank, 0, g.Ranks.Length - 1)]}  ·  {seen}"
                + (string.IsNullOrEmpty(where) ? "" : $"  ·  {Theme.Tint(where, m.Online ? Theme.HexInfo : Theme.HexMuted)}")
                + (string.IsNullOrEmpty(m.PublicNote) ? "" : $"  ·  {Theme.Tint(Plain(m.PublicNote), Theme.HexDim)}");
            UiKit.RowText(row, sub, TextStyle.Caption, 16, textW, Theme.TextDim, false, 20, -11);

            // Notes can run past the column, so the whole of them rides a tooltip.
            if (!string.IsNullOrEmpty(m.PublicNote) || !string.IsNullOrEmpty(m.OfficerNote))
                HoverTip.Add(row, $"{m.Name}\n" + (string.IsNullOrEmpty(m.PublicNote) ? "" : $"Note: {m.PublicNote}")
                    + (string.IsNullOrEmpty(m.OfficerNote) ? "" : $"\nOfficer note: {m.OfficerNote}"));
        }

        private static IEnumerable<GuildView.Member> Sorted(GuildView g)
        {
            IEnumerable<GuildView.Member> src = g.Members.Where(m => m.Online || !_hideOffline);
            Func<GuildView.Member, IComparable> key;
            switch (_sort)
            {
                // Each case returns one key type, so the boxed IComparable values always compare
                // like with like.
                case 1: key = m => m.Name.ToLowerInvariant(); break;
                case 2: key = m => m.Level; break;
                case 3: key = m => ClassRegistry.Get(m.ClassId)?.Name ?? ""; break;
                case 4: key = m => (m.Online ? m.Zone : m.LastZone) ?? ""; break;
                // Online members get long.MaxValue, so they count as the most recently seen.
                case 5: key = m => m.Online ? long.MaxValue : m.LastSeen; break;
                default: key = m => m.Rank; break;
            }
            var ordered = _descending ? src.OrderByDescending(key) : src.OrderBy(key);
            // Ties go to online members first, then by name.
            return _sort == 0 && !_descending
                ? ordered.ThenByDescending(m => m.Online).ThenBy(m => m.Name)
                : ordered.ThenByDescending(m => m.Online).ThenBy(m => m.Name);
        }

        /// <summary>
        /// The order here matches the case numbers in Sorted, and the button index becomes _sort.
        /// </summary>
        private static readonly string[] SortNames = { "Rank", "Name", "Level", "Class", "Zone", "Seen" };

        private static void SortRow(Flow flow, float w)
        {
            RectTransform row = flow.Strip(34, 4);
            float lx = 0;
            for (int i = 0; i < SortNames.Length; i++)
            {
                // A for loop shares one variable across iterations, so each button's closure needs
                // its own copy. Otherwise every button would see the value after the loop ends.
                int index = i;
                string label = SortNames[i] + (_sort == i ? _descending ? " v" : " ^" : "");
                UiKit.PlaceInRow(UiKit.Button(row, label, _sort == i ? ButtonKind.Primary : ButtonKind.Secondary,
                    () => { if (_sort == index) _descending = !_descending; else { _sort = index; _descending = false; } _page = 0; _built = -1; }, true, true, 72).transform as RectTransform, lx, 72, 30, false);
                lx += 76;
            }
            UiKit.PlaceInRow(UiKit.Button(row, _hideOffline ? "Offline: hidden" : "Offline: shown", ButtonKind.Secondary,
                () => { _hideOffline = !_hideOffline; _page = 0; _built = -1; }, true, true, 150).transform as RectTransform, 0, 150, 30, true);
        }

        private static void NoteRow(Flow flow, GuildView g, float w)
        {
            // This is called only after the Any check in BuildRoster, so First finds the member.
            GuildView.Member m = g.Members.First(x => x.Name == _noteFor);
            RectTransform row = flow.Strip(40, 8);
            // The remaining width leaves room for the two 150-wide note buttons plus gaps.
            float inputW = w - 300 - 24;
            _noteInput = UiKit.Input(row, "Note for " + m.Name, _noteText, new Vector2(0, 0.5f), Vector2.zero, inputW, limit: 60);
            UiKit.PlaceInRow(_noteInput.transform as RectTransform, 0, inputW, 36, false);
            // The payload is "name|text". Sending closes the note row.
            UiKit.PlaceInRow(UiKit.Button(row, "Public note", ButtonKind.Secondary, () => { GuildClient.Request("note", $"{_noteFor}|{_noteInput.text}"); _noteFor = null; _built = -1; }, g.Can(GuildPerm.EditPublicNote), false, 150).transform as RectTransform, 0, 150, 40, true);
            UiKit.PlaceInRow(UiKit.Button(row, "Officer note", ButtonKind.Secondary, () => { GuildClient.Request("onote", $"{_noteFor}|{_noteInput.text}"); _noteFor = null; _built = -1; }, g.Can(GuildPerm.EditOfficerNote), false, 150).transform as RectTransform, 158, 150, 40, true);
        }

        /// <summary>
        /// Player-written text inside a rich-text line: a zero-width space after
        /// each '<' keeps it from being read as a tag, so it shows as typed.
        /// </summary>
        private static string Plain(string s) => s.Replace("<", "<\u200B");

        private static string LastSeen(long unix)
        {
            // A zero or negative time means none was recorded.
            if (unix <= 0) return "offline";
            TimeSpan d = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unix);
            // Values are truncated and never show below 1 min. So 30 s reads "1 min ago", 90 min
            // reads "1 h ago", and 50 h reads "2 d ago".
            if (d.TotalHours < 1) return $"{Math.Max(1, (int)d.TotalMinutes)} min ago";
            if (d.TotalDays < 1) return $"{(int)d.TotalHours} h ago";
            return $"{(int)d.TotalDays} d ago";
        }

        private const float Width = 720, Height = 760, MemberRowH = 48;
        private const int RowsPerPage = 5;
        private static UiWindow _win;
        /// <summary>
        /// -1 means "rebuild on the next Tick".
        /// </summary>
        private static int _built = -1, _page;

        // 0 = Roster, 1 = Guild hall, 2 = Quests, 3 = Level, 4 = Ranks. See
        // Rebuild: the visible index and this one are not always the same.
        private static int _tab;
        private static InputField _nameInput, _motdInput, _inviteInput, _noteInput;
        private static string _motdText, _nameText = "", _inviteText = "", _noteText = "";
        private static int _sort;
        private static bool _descending, _hideOffline;
        private static string _noteFor;
    }
}
