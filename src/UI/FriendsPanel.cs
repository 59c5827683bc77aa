/*
 * Runs a friends window whose contents come from the friends and Discord-link clients. Tick opens
 * or closes the window on a configurable key. While the window is open, Tick asks for the friend
 * list every five seconds and compares a signature string every half second, rebuilding the whole
 * layout when it differs. Rebuild redraws either the friend view (incoming requests, sent
 * requests, friends) or the Discord find view, and carries typed text in the add-row inputs across
 * redraws. Button callbacks call FriendsClient and set _built to null, so the next signature check
 * redraws the window. All state is static and shared by these methods.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    public static class FriendsPanel
    {
        /// <summary>
        /// Width and Height size the window when it is created; RowH is the height of every
        /// request, friend and find row.
        /// </summary>
        const float Width = 640f, Height = 720f, RowH = 48f;

        /// <summary>
        /// Created lazily by Open, and created again if the old window is no longer Alive.
        /// </summary>
        static UiWindow _win;
        /// <summary>
        /// Signature of the layout last drawn; setting it to null makes the next check rebuild,
        /// which is how the button handlers ask for a redraw.
        /// </summary>
        static string _built;
        /// <summary>
        /// Both are compared with Time.time: _nextCheck spaces signature checks 0.5 seconds apart,
        /// and _nextRefresh spaces list requests 5 seconds apart.
        /// </summary>
        static float _nextCheck, _nextRefresh;
        /// <summary>
        /// The input fields are recreated on every rebuild, so their text is copied here first and
        /// fed back into the new fields.
        /// </summary>
        static string _nameText = "";
        static string _noteText = "";
        static InputField _nameInput;
        static InputField _noteInput;
        /// <summary>
        /// Chooses which of the two views Rebuild draws; it is forced back to false whenever the
        /// Discord link is not known.
        /// </summary>
        static bool _showFind;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        public static void Tick()
        {
            // With no local player the window is closed and no key is read.
            if (Player.m_localPlayer == null)
            {
                if (IsOpen) Close();
                return;
            }
            // A missing setting becomes KeyCode.None, which disables the key for both opening and
            // closing; Esc still closes an open window.
            KeyCode key = Plugin.FriendsKey?.Value ?? KeyCode.None;

            if (IsOpen)
            {
                // While typing in a field, neither Esc nor the key closes the window.
                if (!UiKit.Typing && (UiKit.EscPressed() || (key != KeyCode.None && ZInput.GetKeyDown(key, false))))
                {
                    Close();
                    return;
                }
                // The find list is asked for again only while the find view is showing.
                if (Time.time >= _nextRefresh)
                {
                    _nextRefresh = Time.time + 5f;         // refresh while open
                    FriendsClient.Request("list", "");
                    if (_showFind) DiscordLinkClient.Find(false);
                }
                // Between checks nothing is compared, so a new server reply shows up within about
                // half a second.
                if (Time.time < _nextCheck) return;
                _nextCheck = Time.time + 0.5f;
                string sig = Signature();
                if (sig != _built) Rebuild(sig);
            }
            else if (key != KeyCode.None && ZInput.GetKeyDown(key, false)
                && Classes.AbilityRunner.CanTakeInput())
            {
                // The key opens the window only when AbilityRunner.CanTakeInput returns true.
                Open();
            }
        }

        public static void Open()
        {
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("FriendsPanel", Width, Height, Close);
            _win.Open();
            // Clearing _built and zeroing _nextCheck makes the next Tick rebuild at once. The list
            // request just below is why _nextRefresh is pushed 5 seconds ahead.
            _built = null;
            _nextCheck = 0f;
            _nextRefresh = Time.time + 5f;
            FriendsClient.Request("list", "");
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close();
        }

        /// <summary>
        /// Joins both client versions, the find flag, the party member names in order and the
        /// leader. For versions 3 and 1, find off, and members Ann and Bo, the result starts
        /// 3#1#False#Ann,Bo#. Any change to these values redraws the window.
        /// </summary>
        static string Signature()
        {
            List<string> n = new List<string>();
            foreach (Party.PartyMember m in Party.PartyManager.Members) n.Add(m.Name);
            return FriendsClient.Version + "#" + DiscordLinkClient.Version + "#" + _showFind
                + "#" + string.Join(",", n.ToArray())
                + "#" + Party.PartyManager.LeaderPeer;
        }

        static void Rebuild(string sig)
        {
            // These fields are read before they are dropped, so a half-typed name survives a
            // redraw.
            if (_nameInput != null) _nameText = _nameInput.text;
            if (_noteInput != null) _noteText = _noteInput.text;
            _noteInput = null;
            _nameInput = null;     // drawn again below, on the fresh layer
            _built = sig;
            // State is null until the first reply. Until then the title reads "Asking the
            // realm..." and the missing arrays are treated as empty.
            FriendsView v = FriendsClient.State;
            FriendsView.Entry[] friends = v != null ? v.Friends : null;
            if (friends == null) friends = new FriendsView.Entry[0];
            int online = friends.Count(f => f.Online);

            // With 3 friends, a Max of 50 and 1 online, the subtitle reads "3 / 50 friends, 1
            // online".
            _win.SetTitle("Friends", v == null ? "Asking the realm..."
                : friends.Length + " / " + v.Max + " friends, " + online + " online");

            RectTransform content = _win.NewContent();
            float cw = _win.ContentWidth;
            Flow flow = new Flow(content, 0f, 0f, 0f);

            // A fresh character arrives here knowing nobody: the first job
            // of the window is to let them find somebody.
            flow.Header("Add a friend");
            RectTransform addRow = flow.Strip(40f);
            // Name input is 200 wide, alphanumeric, capped at 16 characters. The note input is cw
            // - 360 wide, which leaves room for the 8 gap and the 140 button: 200 + 8 + (cw - 360)
            // + 140 = cw - 12.
            _nameInput = UiKit.Input(addRow, "Character name", _nameText, new Vector2(0f, 0.5f), Vector2.zero,
                200f, InputField.ContentType.Alphanumeric, 16, 36f);
            UiKit.PlaceInRow((RectTransform)_nameInput.transform, 0f, 200f, 36f, false);
            _noteInput = UiKit.Input(addRow, "Note (optional)", _noteText, new Vector2(0f, 0.5f), Vector2.zero,
                cw - 360f, InputField.ContentType.Standard, 48, 36f);
            UiKit.PlaceInRow((RectTransform)_noteInput.transform, 200f + 8f, cw - 360f, 36f, false);
            UiKit.PlaceInRow((RectTransform)UiKit.Button(addRow, "Send request", ButtonKind.Primary, () =>
            {
                // A blank name sends nothing. A blank note is sent as null. Clearing both fields
                // means the next rebuild saves empty text.
                string who = _nameInput.text.Trim();
                if (who.Length == 0) return;
                string note = _noteInput.text.Trim();
                FriendsClient.Add(who, note.Length > 0 ? note : null);
                _nameInput.text = _noteInput.text = "";
            }, true, false, 140f).transform, 0f, 140f, 40f, true);
            flow.Note("They become your friend when they accept (it waits if they're offline). The note is only for you.",
                24f, TextAnchor.MiddleLeft);

            // Offered only once the link is known, and only one of the two views is shown.
            bool findable = DiscordLinkClient.View != null && DiscordLinkClient.View.Known;
            // A lost link drops the player out of the find view.
            if (!findable) _showFind = false;
            if (findable)
            {
                RectTransform findRow = flow.Strip(40f);
                UiKit.Inset(findRow);
                UiKit.RowButton(findRow, _showFind ? "Back to friends" : "Find on Discord", 7f, 150f, () =>
                {
                    // Find(true) is called only when entering the find view. Clearing _built
                    // forces a redraw, because the window swaps between two views rather than
                    // scrolling.
                    _showFind = !_showFind;
                    if (_showFind) DiscordLinkClient.Find(true);
                    _built = null;   // the window holds two views, not a scroll
                }, true, _showFind ? ButtonKind.Secondary : ButtonKind.Primary);
                // The caption gets cw - 190, leaving room for the 150-wide toggle button beside
                // it.
                var lead = UiKit.RowText(findRow, Theme.Tint(
                    "Players who linked Discord and chose to be found (Settings > Discord).",
                    Theme.HexDim), TextStyle.Caption, 14f, cw - 190f, null, false, 0f, 0f);
                lead.horizontalOverflow = HorizontalWrapMode.Wrap;
            }

            // The find view replaces the friend list entirely, so the code returns before any
            // friend rows are drawn.
            if (_showFind)
            {
                FindList(content, flow);
                _win.NoFooter();
                return;
            }

            // The scroll area is stretched to fill the content below flow.Y, the height already
            // used by the add and find rows.
            RectTransform scroll = UiKit.ScrollView(
                UiKit.Stretch("Friends", content, 0f, flow.Y, 0f, 0f), out ScrollRect sr);
            Flow lf = new Flow(scroll, 0f, 0f, 0f);
            FriendsView.Pending[] incoming = v != null ? v.Incoming : null;
            if (incoming == null) incoming = new FriendsView.Pending[0];
            FriendsView.Pending[] outgoing = v != null ? v.Outgoing : null;
            if (outgoing == null) outgoing = new FriendsView.Pending[0];

            // The request sections appear only when they have entries; the Friends header is
            // always drawn.
            if (incoming.Length > 0)
            {
                lf.Header("Friend requests", incoming.Length.ToString());
                foreach (FriendsView.Pending r in incoming) RequestRow(lf, r, true);
                lf.Space(4f);
            }
            if (outgoing.Length > 0)
            {
                lf.Header("Sent requests", outgoing.Length.ToString());
                foreach (FriendsView.Pending r in outgoing) RequestRow(lf, r, false);
                lf.Space(4f);
            }

            lf.Header("Friends", friends.Length > 0 ? (online + " online") : null);
            if (friends.Length == 0)
                lf.Note(v == null ? "" : "No friends yet. Send a request by name above.", 32f, TextAnchor.MiddleCenter);
            foreach (FriendsView.Entry f in friends) FriendRow(lf, f);

            // The scroll content is sized to the height the rows used.
            UiKit.SetScrollHeight(scroll, lf.Y);
            _win.NoFooter();
        }

        // Players who chose to be found through Discord.
        static void FindList(RectTransform root, Flow flow)
        {
            // A null list means no answer has arrived yet, so the header shows no count and the
            // list says it is asking.
            List<DiscordFindEntry> found = DiscordLinkClient.Found;
            flow.Header("Found on Discord", found == null ? null : found.Count.ToString());
            RectTransform scroll = UiKit.ScrollView(
                UiKit.Stretch("Find", root, 0f, flow.Y, 0f, 0f), out ScrollRect sr);
            Flow lf = new Flow(scroll, 0f, 0f, 0f);

            if (found == null) lf.Note("Asking the realm...", 32f, TextAnchor.MiddleCenter);
            else if (found.Count == 0) lf.Note("Nobody has chosen to be found yet.", 32f, TextAnchor.MiddleCenter);
            else foreach (DiscordFindEntry e in found)
            {
                Classes.ClassDef def = Classes.ClassRegistry.Get(e.ClassId);
                RectTransform row = lf.Row(RowH, accent: e.Online ? Theme.Good : (Color?)null);
                string who = e.Name;
                bool friend = FriendsClient.IsFriend(who);
                bool asked = FriendsClient.Asked(who);
                // The button is enabled only for someone who is neither a friend nor already
                // asked. Clicking it sends a request without a note.
                string label = friend ? "Friend" : (asked ? "Asked" : "Add");
                float btn = 8f + UiKit.WidthOf(UiKit.RowButton(row, label, 8f, 92f, () =>
                {
                    FriendsClient.Add(who, null);
                    _built = null;
                }, !friend && !asked, ButtonKind.Primary)) + 8f;
                // With ContentWidth 600 and a button WidthOf reports as 92, btn is 8 + 92 + 8 =
                // 108, so txtW = 600 - 16 - 108 - 8 = 468.
                float txtW = _win.ContentWidth - 16f - btn - 8f;

                // Class colour falls back to the plain text colour. The level is shown only when
                // it is above zero.
                string line = "<color=" + ((def != null ? def.ColorHex : null) ?? Theme.HexText)
                    + ">" + Clean(e.Name) + "</color>"
                    + (e.Level > 0 ? "  " + Theme.Tint(e.Level.ToString(), Theme.HexGold) : "")
                    + (def != null ? "  " + Theme.Tint(def.Name, Theme.HexDim) : "");
                UiKit.RowText(row, line, TextStyle.BodyBold, 16f, txtW, null, false, 24f, 10f);
                // Who they are outside the game, for the player who found them.
                string sub = (e.Online ? Theme.Tint("online", Theme.HexGood)
                                       : Theme.Tint("offline", Theme.HexMuted))
                    + "  ·  " + Theme.Tint("Discord: "
                    + (StreamerMode.On ? "(hidden: streamer mode)" : Clean(e.DiscordName)),
                                              "#8c9eff");
                UiKit.RowText(row, sub, TextStyle.Caption, 16f, txtW, Theme.TextDim, false,
                    20f, -11f);
            }

            UiKit.SetScrollHeight(scroll, lf.Y);
        }

        static void RequestRow(Flow flow, FriendsView.Pending r, bool toMe)
        {
            // Incoming requests get a gold accent; sent requests get none.
            RectTransform row = flow.Row(RowH, accent: toMe ? Theme.GoldBright : (Color?)null);
            string who = r.Name;
            // right accumulates the offset used by each button, adding that button's width plus an
            // 8 gap. An incoming row with two 92-wide buttons ends at 8 + 92 + 8 + 92 + 8 = 208.
            float right = 8f;
            if (toMe)
            {
                right += UiKit.WidthOf(UiKit.RowButton(row, "Decline", right, 92f,
                    () => { FriendsClient.Decline(who); _built = null; }, true, ButtonKind.Secondary)) + 8f;
                right += UiKit.WidthOf(UiKit.RowButton(row, "Accept", right, 92f,
                    () => { FriendsClient.Accept(who); _built = null; }, true, ButtonKind.Primary)) + 8f;
            }
            else
            {
                right += UiKit.WidthOf(UiKit.RowButton(row, "Cancel", right, 92f,
                    () => { FriendsClient.Cancel(who); _built = null; }, true, ButtonKind.Secondary)) + 8f;
            }
            // The text width shrinks by whatever the buttons took, using the same margins as the
            // other rows.
            float txtW = _win.ContentWidth - 16f - right - 8f;

            UiKit.RowText(row, Clean(who), TextStyle.BodyBold, 16f, txtW, null, false, 24f, 10f);
            string sub = (toMe ? "wants to be your friend" : "waiting for an answer")
                + "  ·  " + Age(r.At);
            UiKit.RowText(row, Theme.Tint(sub, Theme.HexDim), TextStyle.Caption, 16f, txtW,
                Theme.TextDim, false, 20f, -11f);
        }

        // A request waits on the server; this just says how long it has sat.
        static string Age(long at)
        {
            // Integer division floors the result: 100000 seconds ago gives 1, so "yesterday". A
            // timestamp in the future gives zero or less, so "today".
            long days = (System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at) / 86400L;
            if (days > 0) return days == 1 ? "yesterday" : days + " days ago";
            return "today";
        }

        static string Clean(string s)
        {
            // Names are sent over the wire. Never let one break the tag we wrap it in.
            if (string.IsNullOrEmpty(s)) return "linked";
            // Both angle brackets are removed, so "<b>Ann" becomes "bAnn".
            return s.Replace("<", "").Replace(">", "");
        }

        static void FriendRow(Flow flow, FriendsView.Entry f)
        {
            // The class is looked up only for online friends; offline names are drawn muted, with
            // no class or level.
            Classes.ClassDef def = f.Online ? Classes.ClassRegistry.Get(f.ClassId) : null;
            RectTransform row = flow.Row(RowH, accent: f.Online ? Theme.Good : (Color?)null);

            // Anchored from the right, with the text's width worked out to match.
            string who = f.Name;
            float right = 8f;
            // Remove asks for confirmation before calling FriendsClient.Remove.
            right += UiKit.WidthOf(UiKit.RowButton(row, "Remove", right, 92f,
                () => ConfirmDialog.Show("Remove friend", "Remove " + who + " from your friends?", "Remove",
                    () => FriendsClient.Remove(who)), true, ButtonKind.Danger)) + 8f;
            if (f.Online)
            {
                string realm = f.Realm;
                // The realm is captured for the callback. Whether Invite is enabled comes from
                // CanInviteToGroup at build time.
                right += UiKit.WidthOf(UiKit.RowButton(row, "Invite", right, 92f,
                    () => { FriendsClient.InviteToGroup(who, realm); _built = null; }, FriendsClient.CanInviteToGroup(who, realm), ButtonKind.Primary)) + 8f;
                right += UiKit.WidthOf(UiKit.RowButton(row, "Whisper", right, 92f,
                    () =>
                    {
                        // The panel closes first. Then the chat input is set to whisper this
                        // friend and opened on the next frame.
                        Close();
                        ChatClient.SetInput("whisper", who);
                        ChatWindow.OpenInputNextFrame();
                    }, true, ButtonKind.Secondary)) + 8f;
            }
            float txtW = _win.ContentWidth - 16f - right - 8f;

            string line = f.Online
                ? "<color=" + ((def != null ? def.ColorHex : null) ?? Theme.HexText) + ">" + f.Name + "</color>"
                    + (f.Level > 0 ? "  " + Theme.Tint(f.Level.ToString(), Theme.HexGold) : "")
                    + (def != null ? "  " + Theme.Tint(def.Name, Theme.HexDim) : "")
                : Theme.Tint(f.Name, Theme.HexMuted);
            UiKit.RowText(row, line, TextStyle.BodyBold, 16f, txtW, null, false, 24f, 10f);

            // The subline shows the zone (or "online") for online friends. The Discord part is
            // added only when the friend is online and flagged Discord; the name is left out when
            // it is empty or streamer mode is on. Any note is added with its angle brackets
            // stripped.
            string sub = (f.Online
                ? Theme.Tint(string.IsNullOrEmpty(f.Zone) ? "online" : f.Zone, Theme.HexGood)
                : Theme.Tint("offline", Theme.HexMuted))
                + (f.Online && f.Discord
                    ? "  ·  " + Theme.Tint("Discord" + (string.IsNullOrEmpty(f.DiscordName) || StreamerMode.On ? "" : ": " + Clean(f.DiscordName)),
                        "#8c9eff")
                    : "")
                + (string.IsNullOrEmpty(f.Note) ? "" : "  ·  " + Theme.Tint(f.Note.Replace("<", "").Replace(">", ""), Theme.HexDim));
            UnityEngine.UI.Text note = UiKit.RowText(row, sub, TextStyle.Caption, 16f, txtW,
                Theme.TextDim, false, 20f, -11f);
            note.horizontalOverflow = HorizontalWrapMode.Wrap;   // zone/note can be long
            // Wrapped text that runs past the row height is cut off rather than spilling into the
            // next row.
            note.verticalOverflow = VerticalWrapMode.Truncate;
        }
    }
}
