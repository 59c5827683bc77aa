/*
 * Builds and runs the party and raid window as static state around one lazily created UiWindow.
 * Tick polls the party key and Escape to open or close it. While it is open, Tick compares a
 * signature string of party state against the last built one every half second and calls Rebuild
 * only when they differ. Rebuild throws away the content and lays out, top to bottom: loot
 * controls, role picker, cross-realm travel, the member list or raid groups, the voice strip,
 * invite controls, the online list and the footer. Buttons that change party state set _built to
 * null, so the next check redraws the window even if the signature looks the same.
 */
using System;
using System.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Party;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>The party and raid panel: roster, roles, loot mode and invites on one screen.</summary>
    public static class PartyPanel
    {
        private const float Width = 600f;
        private const float Height = 720f;
        private const float MemberRowH = 48f;
        /// <summary>
        /// Besides sizing the raid group list, this value is reused as the text width in member
        /// rows and online rows.
        /// </summary>
        private const float RaidListH = 300f;

        /// <summary>
        /// Created on first Open, and created again if the existing window is no longer Alive.
        /// </summary>
        private static UiWindow _win;
        /// <summary>
        /// Signature of the content last built; null forces a rebuild at the next check.
        /// </summary>
        private static string _built;
        /// <summary>
        /// Time.time of the next signature comparison, which limits rebuilds to at most one every
        /// 0.5 seconds.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Keeps the typed invite name across rebuilds, because each rebuild replaces the input
        /// field.
        /// </summary>
        private static string _inviteText = "";
        private static InputField _inviteInput;

        public static bool IsOpen => _win != null && _win.IsOpen;

        // --- lifecycle ---

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            // Without a local player the panel cannot show anything, so it closes and stops here.
            if (p == null) { if (IsOpen) Close(); return; }

            if (IsOpen)
            {
                // Skipped while a text field has focus, so typing the party key into the invite
                // box does not close the window.
                if (!UiKit.Typing && (UiKit.EscPressed() || ZInput.GetKeyDown(Plugin.PartyKey.Value))) { Close(); return; }

                if (Time.time < _nextCheck) return;
                _nextCheck = Time.time + 0.5f;
                string sig = Signature();
                if (sig != _built) Rebuild(p, sig);
                return;
            }

            // Opening also waits for AbilityRunner to allow input, so the key does not open the
            // panel when that check fails.
            if (ZInput.GetKeyDown(Plugin.PartyKey.Value) && ValheimMMO.Classes.AbilityRunner.CanTakeInput())
                Open();
        }

        public static void Open()
        {
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("PartyPanel", Width, Height, Close);
            _win.Open();
            // Clearing both fields makes the next Tick rebuild at once instead of showing stale
            // content.
            _built = null;
            _nextCheck = 0f;
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close(true);
        }

        // --- content ---

        private static string Signature()
        {
            // Joins every value the panel displays: member key, class, role and group, the leader,
            // loot mode, online names, raid flag, and the soft-reserve and voice-strip versions.
            // If any of these changes, the string changes and Rebuild runs. The group digits
            // follow the raid flag without a separator, as in "True012".
            string members = string.Join("|", PartyManager.Members
                .Select(m => m.Key + ":" + m.ClassId + ":" + (int)m.Role).ToArray());
            string online = string.Join(",", PartyManager.OnlinePlayers().Select(x => x.Key).ToArray());
            string group = string.Join("", PartyManager.Members.Select(m => m.Group.ToString()).ToArray());
            return members + "#" + PartyManager.LeaderPeer + "#" + PartyManager.Mode + "#" + online
                   + "#" + PartyManager.IsRaid + group
                   + "#" + ValheimMMO.Loot.SoftReserve.Version + "#" + DiscordVoiceStrip.Version;
        }

        /// <summary>
        /// Any mode not listed, including free for all, falls to the default label.
        /// </summary>
        private static string ModeName => PartyManager.Mode switch
        {
            LootMode.NeedGreed => "Need before Greed",
            LootMode.RoundRobin => "Round robin",
            LootMode.MasterLooter => "Master looter",
            _ => "Free for all",
        };

        private static void Rebuild(Player p, string sig)
        {
            // Saves what was typed before the old input field is discarded.
            if (_inviteInput != null) _inviteText = _inviteInput.text;
            _inviteInput = null;
            _built = sig;

            bool leader = PartyManager.IsLeader;
            bool raid = PartyManager.IsRaid;

            // Members is empty when solo, so Math.Max shows "1 / N" rather than "0 / N".
            _win.SetTitle(raid ? "Raid" : "Party",
                string.Format("{0} / {1} members  ·  Loot: {2}",
                    Math.Max(1, PartyManager.Members.Count), PartyManager.MaxSize, Theme.Tint(ModeName, Theme.HexGold)));

            var content = _win.NewContent();
            var flow = new Flow(content, 0f, 0f);

            // --- loot controls (leader only) ---
            if (PartyManager.InParty && leader)
            {
                var row = flow.Strip(44f, 8f);
                UiKit.Inset(row);
                UiKit.RowText(row, "Loot rules: " + Theme.Tint(ModeName, Theme.HexGold), TextStyle.Body, 14f, 320f);
                float bw = UiKit.WidthOf(UiKit.RowButton(row, "Change", 7f, 110f, () => {
                    // Steps through modes 0 to 3 and wraps: mode 3 plus 1 is 4, and 4 % 4 gives 0.
                    PartyManager.SetMode((LootMode)(((int)PartyManager.Mode + 1) % 4));
                    _built = null;
                    }, true, ButtonKind.Secondary));
                // A raid can only turn back into a party while it has five or fewer members.
                if (!raid)
                    UiKit.RowButton(row, "Make raid", 15f + bw, 120f, () => { Say(PartyManager.ConvertToRaid()); _built = null; }, true, ButtonKind.Secondary);
                else if (PartyManager.Members.Count <= 5)
                    UiKit.RowButton(row, "Make party", 15f + bw, 120f, () => { Say(PartyManager.ConvertToParty()); _built = null; }, true, ButtonKind.Secondary);
            }

            // --- your role (any member may choose) ---
            if (PartyManager.InParty)
            {
                // Can be null if no member matches Self; then the loop below adds no role buttons.
                var me = PartyManager.Members.FirstOrDefault(m => PartyManager.Self(m));
                var row = flow.Strip(44f, 8f);
                UiKit.Inset(row);
                UiKit.RowText(row, "Your role: " + Theme.Tint(PartyRoles.Name(PartyManager.MyRole), PartyRoles.Color(PartyManager.MyRole)),
                    TextStyle.Body, 14f, 260f);
                float x = 7f;
                foreach (var r in new[] { PartyRole.Dps, PartyRole.Healer, PartyRole.Tank })
                {
                    // Only roles the member's class allows get a button.
                    if (me == null || !PartyRoles.Can(me.ClassId, r)) continue;
                    var local = r;
                    // The current role is drawn as Primary and disabled. The other roles are
                    // enabled only when Refusal returns null.
                    bool cur = me != null && me.Role == r;
                    bool ok = me != null && PartyRoles.Refusal(me, r) == null;
                    // Each button is placed after the previous one: x moves on by that button's
                    // width plus an 8 gap.
                    x += 8f + UiKit.WidthOf(UiKit.RowButton(row, PartyRoles.Name(r), x, 110f,
                            () => { Say(PartyRoles.Pick(local)); _built = null; }, ok && !cur,
                            cur ? ButtonKind.Primary : ButtonKind.Secondary));
                }
            }

            // A non-null value is the realm name where the leader plays. It triggers the travel
            // strip.
            string away = ValheimMMO.Server.Visit.VisitClient.LeaderRealmElsewhere();
            if (away != null)
            {
                var move = flow.Strip(40f, 8f);
                UiKit.RowText(move, "Your party's leader plays on " + away + ".", TextStyle.Body, 0f, RaidListH);
                UiKit.PlaceInRow((RectTransform)UiKit.Button(move, "Travel to " + away, ButtonKind.Primary,
                    () => Server.Visit.VisitClient.TravelRequest("party_travel"), true, width: 180f).transform, 308f, 180f, 40f);
                flow.Note("Free. You arrive at the same camp there and stay in the party; Go home brings you back.");
            }

            // --- members ---
            flow.Header(raid ? "Raid members" : "Members");
            if (!PartyManager.InParty)
                flow.Note("You are not in a party. Invite a player below, or type  invite <name>  in chat.", 44f, TextAnchor.MiddleCenter).supportRichText = false;
            else if (!raid)
            {
                foreach (var m in PartyManager.Members) MemberRow(flow, p, m, leader);
            }
            else
            {
                // In a raid, members go into a scroll view of fixed height RaidListH, split into
                // six groups by their Group value.
                var box = UiKit.ScrollView(UiKit.TopRow("Members", content, flow.Y, RaidListH), out _);
                var grouped = new Flow(box);
                for (int g = 0; g < 6; g++)
                {
                    var inGroup = PartyManager.Members.Where(m => m.Group == g).ToList();
                    // Empty groups are hidden from non-leaders. Leaders still see them as targets
                    // for moving members.
                    if (inGroup.Count == 0 && !leader) continue;
                    grouped.Header("Group " + (g + 1), inGroup.Count + " / " + 5);
                    if (inGroup.Count == 0)
                        grouped.Note("Empty: move someone here with their ... button (Move to group).", 28f);
                    foreach (var m in inGroup) MemberRow(grouped, p, m, leader);
                }
                UiKit.SetScrollHeight(box, grouped.Y);
                // The scroll view was placed at flow.Y outside the flow, so the flow is advanced
                // past it by hand.
                flow.Space(RaidListH + 8f);
            }

            if (PartyManager.InParty)
                DiscordVoiceStrip.Build(flow, _win.ContentWidth, "party");

            flow.Space(4f);

            // --- invite strip ---
            var online = PartyManager.OnlinePlayers().Where(x => PartyManager.Members.All(m => m.PeerId != x.Value)).ToList();
            // Invites are allowed when solo or leading, and only while the party is below MaxSize.
            bool canInvite = (!PartyManager.InParty || leader) && PartyManager.Members.Count < PartyManager.MaxSize;
            flow.Header("Players online", online.Count > 0 ? online.Count.ToString() : null);

            var invRow = flow.Strip(40f, 8f);
            _inviteInput = UiKit.Input(invRow, "Name, or Name@Realm", _inviteText, new Vector2(0f, 0.5f), Vector2.zero, 220f);
            UiKit.PlaceInRow((RectTransform)_inviteInput.transform, 0f, 220f, 36f);
            UiKit.PlaceInRow((RectTransform)UiKit.Button(invRow, "Invite", ButtonKind.Primary, () => {
                // The handler reads the current field text, ignores blank names, and clears the
                // field after sending.
                string name = _inviteInput.text.Trim();
                if (name.Length == 0) return;
                Say(PartyManager.Invite(name));
                _inviteInput.text = "";
            }, canInvite, width: 110f).transform, 228f, 110f, 40f);
            flow.Note("A friend on another realm? Invite them as Name@Midgard or Name@Vanaheim. They join from where they are and choose whether to travel to you.", 40f);

            // --- online players to invite ---
            var listBox = UiKit.ScrollView(UiKit.Stretch("Online", content, 0f, flow.Y, 0f, 0f), out _);
            var olf = new Flow(listBox);
            if (online.Count == 0) olf.Note("No other players on this server.", 32f, TextAnchor.MiddleCenter);
            foreach (var x in online)
            {
                var row = olf.Row(44f);
                UiKit.RowText(row, x.Key, TextStyle.BodyBold, 16f, RaidListH).supportRichText = false;
                // Copied into a local so each button's lambda captures its own player name.
                string name = x.Key;
                UiKit.RowButton(row, "Invite", 8f, 100f, () => Say(PartyManager.Invite(name)), canInvite, ButtonKind.Primary);
            }
            UiKit.SetScrollHeight(listBox, olf.Y);

            if (PartyManager.InParty)
            {
                _win.NewFooter();
                // Only the leader gets Disband, and it asks for confirmation first.
                if (leader)
                    _win.FooterButton("Disband", ButtonKind.Danger, () =>
                        ConfirmDialog.Show(PartyManager.IsRaid ? "Disband raid" : "Disband party",
                            PartyManager.IsRaid ? "Disband the raid for everyone?" : "Disband the party for everyone?", "Disband",
                            () => { Say(PartyManager.Disband()); _built = null; }));
                _win.FooterButton(PartyManager.IsRaid ? "Leave raid" : "Leave party", ButtonKind.Secondary,
                    () => { Say(PartyManager.Leave()); _built = null; });
            }
            else _win.NoFooter();
        }

        private static void MemberRow(Flow flow, Player p, PartyMember m, bool leader)
        {
            var c = ClassRegistry.Get(m.ClassId);
            // Simulated members are never marked as leader, even if their PeerId matches
            // LeaderPeer.
            bool isLeader = !m.Simulated && m.PeerId == PartyManager.LeaderPeer;

            string level = "";
            // Other members' levels come from the Status table. The local player's own level is
            // then replaced with its local progression value.
            if (PartyManager.Status.TryGetValue(m.PeerId, out var st)) level = "  " + Theme.Tint(st.Level.ToString(), Theme.HexGold);
            if (PartyManager.Self(m)) level = "  " + Theme.Tint(ProgressionData.Get(p).Level.ToString(), Theme.HexGold);

            // Clicking the row asks TargetTracker to target this member. The leader's row gets a
            // bright gold accent.
            var row = flow.Row(MemberRowH, PartyManager.Self(m), () => Say(WowHud.TargetTracker.TargetMember(m)),
                accent: isLeader ? Theme.GoldBright : (Color?)null);

            UiKit.RowText(row, "<color=" + (c?.ColorHex ?? Theme.HexText) + ">" + m.Name + "</color>" + level,
                TextStyle.BodyBold, 16f, RaidListH, height: 24f, y: 10f);
            var sub = Theme.Tint(c?.Name ?? "No class", Theme.HexDim)
                      + (m.Role != PartyRole.None ? "  ·  " + Theme.Tint(PartyRoles.Name(m.Role), PartyRoles.Color(m.Role)) : "")
                      + (isLeader ? "  ·  " + Theme.Tint("Leader", Theme.HexGold) : "")
                      + (PartyManager.Self(m) ? "  ·  " + Theme.Tint("you", Theme.HexDim) : "");
            // Soft reserves for this member's key are appended to the caption only when the list
            // is non-empty.
            if (Loot.SoftReserve.Reserves.TryGetValue(m.Key, out var sr) && sr.Count > 0)
                sub += "  ·  " + Theme.Tint("SR: " + string.Join(", ", sr.ToArray()), Theme.HexGold);
            UiKit.RowText(row, sub, TextStyle.Caption, 16f, RaidListH, height: 20f, y: -11f);
            UiKit.RowButton(row, "...", 8f, 56f, () => MemberMenu.Show(m), true, ButtonKind.Secondary);
        }

        private static void Say(string text)
        {
            // Calls that return null or empty text show no toast.
            if (!string.IsNullOrEmpty(text)) Toast.Show(text);
        }
    }
}
