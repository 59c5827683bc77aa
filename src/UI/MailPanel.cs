/*
 * Runs the mailbox window that opens at an NPC, covering the inbox, reading a single mail and
 * composing a new one, all as static state on one reused window. Open binds the NPC, resets the
 * view and asks the server for the inbox. Tick must be called every frame: it closes the window
 * when the player leaves or presses Esc, drops attachments no longer in the bags, and shows the
 * newest server message. It also folds everything that affects the layout into a signature and
 * rebuilds only when that changes. Actions force a rebuild by setting _built to -1. Draft text and
 * attachments are not cleared by Open, so they carry over between visits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.Npcs;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    // Mailbox: read-and-take the inbox, send to a player name or "Name@Realm", with an
    // optional gold attachment and COD. The box stands at the NPC rather than being portable.
    public static class MailPanel
    {
        private const float Width = 720f, Height = 760f, MailRowH = 54f;
        private const int RowsPerPage = 8;
        private static UiWindow _win;
        private static QuestNpc _npc;
        private static bool _sending;
        private static int _page;
        /// <summary>
        /// Its value is also cast to int and folded into the Tick signature, so opening a different
        /// mail triggers a rebuild.
        /// </summary>
        private static long _openId;          // 0 = inbox view, else an open mail
        private static string _status;
        private static string _lastLine;
        private static InputField _to, _subject, _body;
        private static MoneyField _gold, _cod;
        private static long _goldValue, _codValue;
        /// <summary>
        /// Signature of the last build; -1 marks the view stale so the next Tick rebuilds it.
        /// </summary>
        private static int _built = -1;
        /// <summary>
        /// Inventory items picked for the outgoing mail, held by reference and checked against the
        /// inventory on every Tick.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Attached = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Backing copies of the form fields, which keep the draft while the input controls are
        /// destroyed and recreated on every rebuild.
        /// </summary>
        private static string _toText = "", _subjectText = "", _bodyText = "";

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(QuestNpc npc)
        {
            _npc = npc;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("MailPanel", Width, Height, Close);
            _win.Open();
            // Forces a fresh build on the next Tick even if the signature happens to match the one
            // from the last visit.
            _built = -1;
            _openId = 0;
            _status = null;
            // Takes the current last log line as already seen, so an old server message is not
            // shown again as the new status.
            _lastLine = MailClient.Log.LastOrDefault();
            MailClient.Request("inbox");
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close();
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            if (p == null || _npc == null)
            {
                Close();
                return;
            }
            // Not while writing a message: keys belong to the text fields.
            if ((!TradeUi.Typing && UiKit.EscPressed()) ||
                Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
            {
                Close();
                return;
            }

            // Taken attachments leave the picker on their own.
            Attached.RemoveAll(i => !p.GetInventory().ContainsItem(i));

            // Surface the newest server message.
            var last = MailClient.Log.LastOrDefault();
            // New log entries are detected by string reference, not by content.
            if (!ReferenceEquals(last, _lastLine))
            {
                _lastLine = last;
                _status = last;
            }

            // The multiplications may overflow and wrap silently; the hash only needs to change
            // when any input changes.
            unchecked
            {
                // While sending, the mail version is replaced by 0, so inbox updates from the
                // server do not recreate the form fields under the player's typing.
                int sig = _sending ? 0 : MailClient.Version;
                sig = sig * 31 + (_sending ? 1 : 0);
                sig = sig * 31 + _page;
                sig = sig * 31 + (int)_openId;
                sig = sig * 31 + Attached.Count;
                sig = sig * 31 + (int)Currency.Gold.Get(p);
                sig = sig * 31 + p.GetInventory().GetAllItems().Count;
                // The status text is hashed so a new message or error redraws the footer.
                sig = sig * 31 + (_status ?? "").GetHashCode();
                if (sig != _built) Rebuild(sig);
            }
        }

        private static void Rebuild(int sig)
        {
            // Saves the live control values before the content is rebuilt, because the new
            // controls are seeded from these backing fields.
            if (_to != null) _toText = _to.text;
            if (_subject != null) _subjectText = _subject.text;
            if (_body != null) _bodyText = _body.text;
            if (_gold != null) _goldValue = _gold.Value;
            if (_cod != null) _codValue = _cod.Value;
            // Cleared so that a view without the send form keeps the saved draft rather than
            // reading controls that no longer exist.
            _body = _subject = _to = null;
            _cod = _gold = null;
            _built = sig;
            ItemTooltip.Hide();

            var p = Player.m_localPlayer;
            _win.SetTitle("Mailbox", "Your purse: " + Theme.GoldText(Gold.Get(p)) +
                "   " + Theme.Tint("Postage " + Economy.Format(MailServer.Postage) + " per mail", Theme.HexDim));

            int unread = MailClient.Unread;
            // Switching back to the Inbox tab also closes any open mail.
            _win.SetTabs(new[] { unread > 0 ? "Inbox (" + unread + ")" : "Inbox", "Send mail" },
                         _sending ? 1 : 0, i => { _sending = i == 1; if (!_sending) _openId = 0; _built = -1; });

            var body = _win.NewContent();
            _win.NewFooter();

            if (_sending)
            {
                BuildSend(body, p);
                if (!string.IsNullOrEmpty(_status))
                    _win.FooterText(_status, Theme.GoldBright);
                return;
            }

            // If the open mail can no longer be found, for example after a delete, the view falls
            // back to the inbox and resets _openId.
            var open = _openId != 0 ? MailClient.Find(_openId) : null;
            if (open != null) BuildMail(body, open);
            else
            {
                _openId = 0;
                BuildInbox(body);
            }
            if (!string.IsNullOrEmpty(_status))
                _win.FooterText(_status, Theme.GoldBright);
        }

        // ---------------------------------------------------------------- inbox

        private static void BuildInbox(RectTransform root)
        {
            var view = MailClient.State;
            var flow = new Flow(root);

            // A null state means the server has not answered the inbox request yet.
            if (view == null || view.Mails == null)
            {
                flow.Note("Asking the postmaster...", 60f);
                return;
            }
            if (view.Mails.Length == 0)
            {
                flow.Note("Your mailbox is empty.", 60f);
                return;
            }

            // For example, 17 mails give ceil(17/8) = 3 pages, and the clamp pulls _page back into
            // range when the list shrinks or the pager overshoots.
            int pages = Mathf.Max(1, Mathf.CeilToInt(view.Mails.Length / (float)RowsPerPage));
            _page = Mathf.Clamp(_page, 0, pages - 1);
            foreach (var m in view.Mails.Skip(_page * RowsPerPage).Take(RowsPerPage))
            {
                // Copied into a local so each row's click lambda opens its own mail.
                long id = m.Id;
                // Unread mails get a highlighted row.
                var row = flow.Row(MailRowH, false, () => OpenMail(id), 6f, m.Read ? (Color?)null : Theme.GoldBright);
                UiKit.RowText(row, m.Subject, m.Read ? TextStyle.Body : TextStyle.BodyBold, 16f, 440f,
                              m.Read ? Theme.TextDim : Theme.Text, false, 24f, 11f).supportRichText = false;
                UiKit.RowText(row,
                    Theme.Tint("From " + m.From + (m.Returned ? " (returned)" : ""), Theme.HexDim) + Summary(m),
                    TextStyle.Caption, 16f, 460f, null, false, 20f, -12f);
                // Both times come from the same server state, so local clock skew does not affect
                // the countdown.
                UiKit.RowText(row, Days(m.Expires - view.Now), TextStyle.Caption, 112f, 90f, Theme.TextDim, true, 0f, 0f);
                // Clicking the row itself does the same as the open button.
                UiKit.RowButton(row, "Open", 10f, 90f, () => OpenMail(id), true, ButtonKind.Secondary);
            }
            // The server sends only part of the mailbox; the rest appears once older mails are
            // cleared.
            if (view.Total > view.Mails.Length)
                flow.Note("Showing the newest " + view.Mails.Length + " of " + view.Total +
                          ". Empty your mailbox to see the rest.", 24f);
            // The pager only steps the page and marks the view stale; the clamp above keeps the
            // page valid.
            UiKit.Pager(root, _page, pages, () => { _page--; _built = -1; }, () => { _page++; _built = -1; },
                        new Vector2(0.5f, 0f), new Vector2(0f, 18f));
        }

        private static void OpenMail(long id)
        {
            _openId = id;
            // Opening marks the mail read, which changes the unread count shown in the tab.
            MailClient.MarkRead(MailClient.Find(id));
            _built = -1;
        }

        /// <summary>
        /// For a mail with 2 items, some gold and no COD, this returns "  ·  2 items  ·  " followed
        /// by the gold text; with no attachments it returns an empty string.
        /// </summary>
        private static string Summary(Mail m)
        {
            var bits = new List<string>();
            if (m.Items.Count > 0) bits.Add(m.Items.Count == 1 ? "1 item" : m.Items.Count + " items");
            if (m.Gold > 0) bits.Add(TradeUi.Gold(m.Gold));
            if (m.Cod > 0) bits.Add(Theme.Tint("COD " + Economy.Format(m.Cod), Theme.HexWarn));
            return bits.Count == 0 ? "" : "  ·  " + string.Join("  ·  ", bits.ToArray());
        }

        /// <summary>
        /// Integer division truncates, so 7200 gives "2 h left" and 90000 gives "1 d left"; zero or
        /// negative values fall into "&lt; 1 h left".
        /// </summary>
        private static string Days(long seconds)
        {
            if (seconds < 3600) return "< 1 h left";
            if (seconds < 86400) return (seconds / 3600) + " h left";
            return (seconds / 86400) + " d left";
        }

        // ---------------------------------------------------------------- one mail

        private static void BuildMail(RectTransform root, Mail m)
        {
            // Uses server time when an inbox state exists, else the player-list clock.
            long now = MailClient.State?.Now ?? ServerPlayers.Now;
            var flow = new Flow(root);
            var sub = flow.Text(m.Subject, TextStyle.BodyBold, Theme.GoldBright, TextAnchor.MiddleLeft, 26f, 2f);
            sub.supportRichText = false;
            flow.Text("From " + m.From + (m.Returned ? " (returned to you)" : "") + "  ·  " + Days(m.Expires - now),
                      TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft, 20f, 10f);

            // The letter itself.
            var box = flow.Strip(132f, 12f);
            UiKit.Inset(box);
            var note = UiKit.Fill(box, string.IsNullOrEmpty(m.Body) ? "(no text)" : m.Body, TextStyle.Body,
                                  Theme.Text, TextAnchor.UpperLeft, 16f, 12f, 16f, 10f);
            note.supportRichText = false;
            // Long letters are cut off at the box edge rather than growing the layout.
            note.verticalOverflow = VerticalWrapMode.Truncate;

            flow.Header(m.Items.Count > 0 || m.Gold > 0 ? "Attachments" : "No attachments");
            // Appended to every item Take button, so the COD price shows wherever items are taken.
            string codPart = m.Cod > 0 ? " (pay " + Economy.Format(m.Cod) + ")" : "";
            for (int i = 0; i < m.Items.Count; i++)
            {
                var row = flow.Row(48f, false);
                var item = TradeUi.ItemOf(m.Items[i]);
                TradeUi.Icon(row, item, 38f);
                UiKit.RowText(row, TradeUi.NameOf(m.Items[i]), TextStyle.Body, MailRowH, 380f);
                TradeUi.Tooltip(row, item);
                int index = i;
                // Take receives the item index here, -2 for the money row and -1 for Take all; its
                // returned error, or null, goes to Act.
                UiKit.RowButton(row, "Take" + codPart, 8f, 150f, () => Act(MailClient.Take(m, index)), true, ButtonKind.Primary);
            }
            if (m.Gold > 0)
            {
                var row = flow.Row(48f, false);
                UiKit.RowText(row, TradeUi.Gold(m.Gold), TextStyle.BodyBold, 16f, 300f);
                UiKit.RowButton(row, "Take money", 8f, 150f, () => Act(MailClient.Take(m, -2)), true, ButtonKind.Primary);
            }
            if (m.Cod > 0)
                flow.Note("Cash on delivery: taking the items costs " + Economy.Format(m.Cod) + ", which goes to " + m.From + ".", 24f);

            _win.FooterButtonLeft("Back", ButtonKind.Secondary, () => { _openId = 0; _built = -1; });
            // Delete is offered only for an empty mail; Return is offered only for mails that are
            // neither system mails nor already returned.
            if (m.Empty) _win.FooterButton("Delete", ButtonKind.Danger, () => { MailClient.Delete(m); _openId = 0; });
            if (!m.System && !m.Returned) _win.FooterButton("Return", ButtonKind.Secondary, () => { MailClient.Return(m); _openId = 0; });
            if (!m.Empty) _win.FooterButton("Take all" + codPart, ButtonKind.Primary, () => Act(MailClient.Take(m, -1)));
        }

        private static void Act(string error)
        {
            _status = error; // error, or null while the request is still in flight
            _built = -1;
        }

        // ---------------------------------------------------------------- sending

        private static void BuildSend(RectTransform root, Player p)
        {
            // The layout uses fixed offsets from the top-left: To and Subject at 0, the letter at
            // 48, the money row at 164, attachments at 212 and 248, and the bags list from 340
            // down.
            float w = _win.ContentWidth;
            var anchor = new Vector2(0f, 1f);
            // Pin the recipient fields to the top so the attachment grid can sit right under them.
            _to = UiKit.Input(root, "To (name, or Name@Realm)", _toText, anchor, Vector2.zero, 260f, InputField.ContentType.Standard, 40, 36f);
            UiKit.PlaceBox((RectTransform)_to.transform, 0f, 0f, 260f, 36f);
            _subject = UiKit.Input(root, "Subject", _subjectText, anchor, Vector2.zero, w - 272f, InputField.ContentType.Standard, 64, 36f);
            // Subject starts 12 units right of the 260-wide To field and fills the rest of the
            // width.
            UiKit.PlaceBox((RectTransform)_subject.transform, 272f, 0f, w - 272f, 36f);
            _body = UiKit.Input(root, "Write your letter...", _bodyText, anchor, Vector2.zero, w, InputField.ContentType.Standard, 500, 104f);
            UiKit.PlaceBox((RectTransform)_body.transform, 0f, 48f, w, 104f);
            _body.lineType = InputField.LineType.MultiLineNewline;

            UiKit.Fill(UiKit.Box("SendLabel", root, 0f, 164f, 60f, 36f), "Send",
                       TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft);
            _gold = MoneyField.Create(root, _goldValue, anchor, Vector2.zero, 200f);
            UiKit.PlaceBox(_gold.Root, 60f, 164f, 200f, 36f);
            UiKit.Fill(UiKit.Box("CodLabel", root, 276f, 164f, 46f, 36f), "COD",
                       TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft);
            _cod = MoneyField.Create(root, _codValue, anchor, Vector2.zero, 200f);
            UiKit.PlaceBox(_cod.Root, 322f, 164f, 200f, 36f);
            UiKit.Fill(UiKit.Box("Hint", root, 536f, 160f, w - 536f, 44f),
                       "Another realm: write Name@Midgard or Name@Vanaheim. " +
                       "Money to send, or cash on delivery (same realm only): the recipient pays it to take the items.",
                       TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);

            UiKit.SectionHeader(root, 212f, "Attachments", Attached.Count + " / " + MailServer.MaxItems);
            // Four cells plus three 8-unit gaps fill the width exactly; for w = 680 each cell is
            // 164.
            float cell = (w - 24f) / 4f;
            {
                for (int s = 0; s < MailServer.MaxItems; s++)
                {
                    var slot = UiKit.Box("Attachment", root, s * (cell + 8f), 248f, cell, 44f);
                    UiKit.Inset(slot);
                    if (s >= Attached.Count)
                    {
                        UiKit.Fill(slot, "empty", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);
                        continue;
                    }
                    var item = Attached[s];
                    TradeUi.Icon(slot, item, 34f);
                    UiKit.Fill(slot, TradeUi.NameOf(item), TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft, 46f, 2f, 34f, 2f).verticalOverflow = VerticalWrapMode.Truncate;
                    TradeUi.Tooltip(slot, item);
                    // The cross removes only this item from the picker and marks the view stale.
                    UiKit.PlaceInRow((RectTransform)UiKit.IconButton(slot, KitSprites.Cross, 26f, () => { Attached.Remove(item); _built = -1; }, false, null, true).transform, 6f, 26f, 26f, true);
                }
            }

            // The bags to pick from: the whole inventory, nothing a mail cannot carry.
            UiKit.SectionHeader(root, 304f, "Your bags");
            var listRoot = UiKit.Stretch("Bags", root, 0f, 340f, 0f, 0f);
            var content = UiKit.ScrollView(listRoot, out var scroll);
            var flow = new Flow(content);
            // Lists tradeable items not already attached, sorted by grid row and then column to
            // match the bag layout.
            var bags = p.GetInventory().GetAllItems()
                .Where(i => TradeRules.CanTrade(i) && !Attached.Contains(i))
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            if (bags.Count == 0) flow.Note("Nothing in your bags can be mailed.", 40f);
            foreach (var it in bags)
            {
                var row = flow.Row(44f, false);
                TradeUi.Icon(row, it, 34f);
                UiKit.RowText(row, TradeUi.NameOf(it), TextStyle.Body, 50f, 420f);
                TradeUi.Tooltip(row, it);
                var it2 = it;
                // Attach is disabled once the attachment limit is reached.
                UiKit.RowButton(row, "Attach", 8f, 100f, () => { Attached.Add(it2); _built = -1; }, Attached.Count < MailServer.MaxItems, ButtonKind.Secondary);
            }
            // Sizes the scroll content to the height the flow actually used.
            UiKit.SetScrollHeight(content, flow.Y);

            _win.FooterButton("Send", ButtonKind.Primary, Send, true, 150f);
            // Clear resets both the backing fields and the live controls; otherwise the save step
            // in Rebuild would copy the old text back.
            _win.FooterButton("Clear", ButtonKind.Secondary, () =>
            {
                Attached.Clear();
                _bodyText = _subjectText = _toText = "";
                _goldValue = _codValue = 0;
                foreach (var f in new[] { _to, _subject, _body })
                    if (f != null) f.text = "";
                if (_gold != null) _gold.Value = 0;
                if (_cod != null) _cod.Value = 0;
                _built = -1;
            });
        }

        private static void Send()
        {
            // A null result means the request was accepted; any other value is an error shown in
            // the footer.
            string error = MailClient.Send(_to.text, _subject.text, _body.text, _gold.Value, _cod.Value, Attached.ToList());
            if (error != null) { Act(error); return; }
            Attached.Clear();
            // The recipient is kept for the next mail, while the subject, body, money and
            // attachments are reset.
            _subject.text = _body.text = "";
            _gold.Value = _cod.Value = 0;
            // Stays as the status until the next server log line replaces it in Tick.
            Act("Sending...");
        }
    }
}
