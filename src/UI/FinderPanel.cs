/*
 * Shows a window for choosing a dungeon or raid listing, the roles to offer, group size and mythic
 * tier, and sends queue, leave and summon requests through FinderClient. Open creates or revives
 * the window, drops the stored build and asks the server for info. Tick then asks again every 4 s,
 * and every 0.5 s compares a signature string of everything the window displays against the last
 * one built, rebuilding all content only when it differs. Button callbacks change the static
 * selection fields and set _built to null, which forces a rebuild at the next check. Because the
 * selection is static, it carries over between openings.
 */
using System.Linq;
using ValheimMMO.Dungeons;
using ValheimMMO.Finder;
using ValheimMMO.Party;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Queue up and walk away. Pick the dungeon or raid you are standing in front of and your roles, and
    /// the finder tells you when a group is ready.
    /// </summary>
    public static class FinderPanel
    {
        const float Width = 840f;
        const float Height = 680f;

        static UiWindow _win;
        /// <summary>
        /// Signature of the last build; null forces a rebuild at the next check.
        /// </summary>
        static string _built;
        /// <summary>
        /// Id of the chosen listing; empty means none is chosen.
        /// </summary>
        static string _selected = "";
        static int _roles = -1;          // which roles you offer; set from your class on the first build
        /// <summary>
        /// 0 until a listing is chosen; Rebuild snaps it to one of the listing's sizes.
        /// </summary>
        static int _size;
        /// <summary>
        /// Tier 0 shows no tier in the queue line; Rebuild keeps it at or below the listing's
        /// unlocked tier.
        /// </summary>
        static int _tier;
        static float _nextInfo;
        static float _nextCheck;

        public static bool IsOpen => _win != null && _win.IsOpen;
        public static string Selected => _selected;

        /// <summary>
        /// A content id preselects that listing and resets size and tier, which belong to the
        /// previous listing.
        /// </summary>
        public static void Open(string content = null)
        {
            if (Player.m_localPlayer == null) return;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("FinderPanel", Width, Height, Close);
            if (!string.IsNullOrEmpty(content)) { _selected = content; _size = 0; _tier = 0; }
            _win.Open();
            // Forces a rebuild on the next tick even if the signature matches the old build.
            _built = null;
            _nextInfo = 0f;
            FinderClient.AskInfo(true);
        }

        public static void Close()
        {
            if (IsOpen) _win.Close();
        }

        public static void Tick()
        {
            // With no local player the window closes.
            if (Player.m_localPlayer == null) { if (IsOpen) Close(); return; }
            if (!IsOpen) return;
            if (UiKit.EscPressed()) { Close(); return; }

            if (Time.time >= _nextInfo)
            {
                _nextInfo = Time.time + 4f;
                FinderClient.AskInfo(true);
            }
            // The signature is compared twice a second; building only happens on change.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;
            string sig = Signature();
            if (sig != _built) Rebuild(sig);
        }

        /// <summary>
        /// Joins every value the layout depends on into one string. Waited time is bucketed by 10 s
        /// and the penalty by 15 s, so for example since = 37 contributes 3 and the shown clock
        /// steps only when the bucket changes.
        /// </summary>
        static string Signature()
        {
            FinderStatus s = FinderClient.Status;
            FinderInfo info = FinderClient.Info;
            // Per listing: id, queued count, near flag and whether it can be queued, followed by
            // the class roles.
            string listings = info == null ? "" : string.Join(",", info.listings.Select(l => l.id + l.queued + (l.near ? "n" : "f") + (l.canQueue ? "y" : "x")).ToArray()) + info.classRoles;
            string queueing = string.Join(",", s.queues.Select(q => q.id + q.waiting + q.waitingTank + q.waitingHealer + q.waitingDps + Mathf.FloorToInt(q.since / 10f)).ToArray());
            return $"{_selected}|{_roles}|{_size}|{_tier}|{listings}|{queueing}|{s.ready?.id}{s.summon?.id}{FinderClient.Casting}{Mathf.FloorToInt(s.penalty / 15f)}|{PartyManager.InParty}{PartyManager.IsLeader}";
        }

        // --- Building (rebuilds whenever the signature changes)

        static void Rebuild(string sig)
        {
            // Stored first so that callbacks clearing _built later force a fresh build.
            _built = sig;
            FinderInfo info = FinderClient.Info;
            FinderStatus status = FinderClient.Status;
            _win.SetTitle("Group finder", "Queue at an entrance, leave it, and be told when a group is ready.");
            // Everything below is laid out anew under the content NewContent returns.
            RectTransform content = _win.NewContent();

            var flow = new Flow(content);

            // --- Your queue.
            int offered = info != null ? info.classRoles : FinderRoles.Tank | FinderRoles.Healer | FinderRoles.Damage;
            // The first build ticks damage only if the class offers it; for a tank-and-healer
            // class this gives 0, and Join queue stays disabled until a role is ticked.
            if (_roles < 0) _roles = FinderRoles.Damage & offered;
            // Drops any ticked role the class cannot fill.
            _roles &= offered;
            FinderQueueView mine = status.queues.FirstOrDefault();

            flow.Header("Your queue");
            if (mine != null)
            {
                string estimate = mine.estimate < 0 ? "no estimate yet"
                    : mine.estimate < 45 ? "about a minute"
                    : $"about {Mathf.CeilToInt(mine.estimate / 60f)} min";
                flow.Text($"{Theme.Tint(mine.name, Theme.HexGold)}{(mine.tier > 0 ? " (" + Mythic.TierName(mine.tier) + ")" : "")} · {mine.size} players · as {FinderRoles.Names(mine.roles).ToLowerInvariant()} · "
                          + $"waiting {Clock(mine.since + (Time.time - FinderClient.StatusAt))} ({estimate})", TextStyle.Body, Theme.Text, TextAnchor.UpperLeft, 24f, 2f);
                flow.Text(Theme.Tint($"In the line: {mine.waiting} players ({mine.waitingTank} offer tank, {mine.waitingHealer} healer, {mine.waitingDps} damage)"
                          + (mine.members.Count > 1 ? " · your party: " + string.Join(", ", mine.members.ToArray()) : ""), Theme.HexDim), TextStyle.Caption, null, TextAnchor.UpperLeft, 20f, 6f);
            }
            else if (status.penalty > 0f)
                flow.Text(Theme.Tint($"You may join the finder again in {Clock(FinderClient.PenaltyLeft)}.", Theme.HexBad), TextStyle.Body, null, TextAnchor.UpperLeft, 24f, 6f);
            else
                flow.Text(Theme.Tint("Not queued. Pick your roles and a dungeon or raid below, at its entrance.", Theme.HexDim), TextStyle.Body, null, TextAnchor.UpperLeft, 24f, 6f);

            // --- Roles.
            flow.Header("Roles you will fill", info == null ? "asking the server..." : $"your class can be: {FinderRoles.Names(offered)}");
            RectTransform strip = flow.Strip(34f, 6f);
            float rx = 0f;
            // Three buttons, 212 px apart, starting at x = 8.
            foreach (int bit in new[] { FinderRoles.Tank, FinderRoles.Healer, FinderRoles.Damage })
            {
                bool yours = (offered & bit) != 0;
                bool on = (_roles & bit) != 0;
                int role = bit;
                string label = (on ? "[x] " : "[  ] ") + FinderRoles.Names(bit);
                // XOR toggles the role bit; buttons work only for offered roles and only while not
                // queued.
                UiKit.RowButton(strip, label, 8f + rx, 200f, () => { _roles ^= role; _built = null; }, yours && mine == null, on ? ButtonKind.Primary : ButtonKind.Secondary);
                rx += 212f;
            }

            // --- The list.
            flow.Header("Dungeons and raids", "queue where you stand at the entrance");
            // The scroll list starts below the last header and stretches to the bottom of the
            // content.
            float listHeight = flow.Y;
            RectTransform view = UiKit.ScrollView(UiKit.Stretch("List", content, 0f, listHeight, 0f, 0f), out ScrollRect scroll);
            var rows = new Flow(view);
            FinderListing sel = null;
            if (info != null)
            {
                // An unknown selection falls back to the first listing the player stands near,
                // then the first listing, then empty.
                if (!info.listings.Any(l => l.id == _selected))
                    _selected = (info.listings.FirstOrDefault(l => l.near) ?? info.listings.FirstOrDefault())?.id ?? "";
                sel = info.listings.FirstOrDefault(l => l.id == _selected);
                foreach (FinderListing l in info.listings) Row(rows, l);
            }
            UiKit.SetScrollHeight(view, rows.Y);

            // --- Footer.
            _win.NewFooter();
            if (sel != null)
            {
                // With sizes [5, 10] and _size 0, this picks 5; the button then cycles 5, 10, 5.
                if (sel.sizes.Count > 1 && !sel.sizes.Contains(_size)) _size = sel.sizes[0];
                if (sel.sizes.Count == 1) _size = sel.sizes[0];
                if (sel.sizes.Count > 1)
                    _win.FooterButton($"Group of {_size}", ButtonKind.Secondary, () =>
                    {
                        _size = sel.sizes[(sel.sizes.IndexOf(_size) + 1) % sel.sizes.Count];
                        _built = null;
                    }, mine == null);
                if (sel.maxTier > 0)
                {
                    // Keeps the tier within what is unlocked for this listing.
                    if (_tier > sel.unlocked) _tier = 0;
                    _win.FooterButton(Mythic.TierName(_tier), ButtonKind.Secondary, () =>
                    {
                        // Cycles 0 up to unlocked and back: with unlocked = 2 the order is 0, 1,
                        // 2, 0.
                        _tier = _tier >= sel.unlocked ? 0 : _tier + 1;
                        _built = null;
                    }, mine == null && sel.unlocked > 0);
                }
            }
            // Joining needs no current queue, a queueable listing, at least one role, no penalty
            // and no ready check pending.
            bool canQueue = mine == null && sel != null && sel.canQueue && _roles != 0 && status.penalty <= 0f && status.ready == null;
            // Captured for the callbacks; both join buttons are enabled only when sel is set.
            FinderListing pick = sel;
            _win.FooterButton("Join queue", ButtonKind.Primary, () => FinderClient.Queue(pick.id, _size, _tier, _roles, false), canQueue);
            // Queuing a party is offered only to the party's leader.
            _win.FooterButton("Queue my party", ButtonKind.Secondary, () => FinderClient.Queue(pick.id, _size, _tier, _roles, true), canQueue && PartyManager.InParty && PartyManager.IsLeader);
            // While the summon is casting the button cancels it; otherwise a pending summon can be
            // started.
            if (status.summon != null && FinderClient.Casting)
                _win.FooterButton("Cancel summon", ButtonKind.Secondary, () => FinderClient.CancelCast("Summon cancelled."));
            else if (status.summon != null)
                _win.FooterButton("Take me there", ButtonKind.Primary, () => FinderClient.Summon());
            if (mine != null)
                _win.FooterButton("Leave queue", ButtonKind.Danger, () => FinderClient.Leave());

            // The server's reason for refusing is shown only when the player is not queued;
            // otherwise a general note appears.
            if (sel != null && !sel.canQueue && mine == null && !string.IsNullOrEmpty(sel.why))
                _win.FooterText(Theme.Tint(sel.why, Theme.HexMuted));
            else
                _win.FooterText(Theme.Tint("Walk away if you like: the finder tells you when the group is ready.", Theme.HexMuted));
        }

        static void Row(Flow flow, FinderListing l)
        {
            bool selected = _selected == l.id;
            // Picking a row resets size and tier, since both depend on the listing.
            RectTransform row = flow.Row(78f, selected, () => { _selected = l.id; _size = 0; _tier = 0; _built = null; }, 6f, selected ? Theme.Gold : (Color?)null);
            // Raids show only a minimum level, dungeons a range.
            string levels = l.kind == "raid" ? $"level {l.minLevel}+" : $"levels {l.minLevel}-{l.maxLevel}";
            string queued = $"{l.queued} queued";
            string near = l.near ? Theme.Tint("at the entrance", Theme.HexGood) : Theme.Tint("not at its entrance", Theme.HexMuted);
            UiKit.RowText(row, l.name, TextStyle.BodyBold, 18f, 520f, selected ? Theme.GoldBright : Theme.Text, false, 24f, 20f);
            UiKit.RowText(row, (l.kind == "raid" ? "Raid" : "Dungeon") + " · " + levels + " · " + string.Join("  |  ", l.setups.ToArray()), TextStyle.Caption, 18f, 700f, Theme.TextDim, false, 20f, -1f);
            // The listing's reason is shown unless the player is at the entrance and may queue.
            UiKit.RowText(row, near + (string.IsNullOrEmpty(l.why) || (l.near && l.canQueue) ? "" : Theme.Tint("  " + l.why, Theme.HexWarn)), TextStyle.Caption, 18f, 700f, Theme.TextMuted, false, 20f, -21f);
            UiKit.RowText(row, queued, TextStyle.Small, 16f, 160f, Theme.TextDim, true, 24f, 20f);
        }

        /// <summary>
        /// Same formatting as the plate's clock: 65.6 s gives 66, shown as 1:06.
        /// </summary>
        static string Clock(float seconds)
        {
            int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return $"{s / 60}:{s % 60:00}";
        }
    }
}
