/*
 * Builds a pop-up menu of actions for a party or raid member, or for a roster name outside the
 * local instance, and shows it in one shared window. Show and ShowRemote collect label/action
 * pairs based on whether the member is the local player or simulated, and on the local player's
 * leader or arrange rights. Open then sizes the window to the number of pairs and adds one button
 * for each. A click closes the menu and then runs its action, and any message the action returns
 * is shown as a toast through Say. Tick must run every frame so the menu closes on Escape or when
 * there is no local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.UI
{
    public static class MemberMenu
    {
        private const float Width = 300f;
        private const float ItemH = 46f;
        /// <summary>
        /// Created on the first Open and created again once it is no longer Alive; until then
        /// IsOpen is false and Close does nothing.
        /// </summary>
        private static UiWindow _win;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Tick()
        {
            if (!IsOpen) return;
            if (Player.m_localPlayer == null || UiKit.EscPressed()) Close();
        }

        public static void Close()
        {
            if (IsOpen) _win.Close();
        }

        public static void Show(Party.PartyMember m)
        {
            if (m == null || UiKit.Canvas == null) return;
            var items = new List<KeyValuePair<string, Action>>();
            // The name is read once here, and the closures below use this string rather than
            // reading m.Name when clicked.
            string name = m.Name;
            items.Add(new KeyValuePair<string, Action>("Target", () => Say(WowHud.TargetTracker.TargetMember(m))));
            if (!Party.PartyManager.Self(m))
                items.Add(new KeyValuePair<string, Action>("Inspect", () =>
                {
                    // The search happens at click time over loaded players and ignores case, so a
                    // member who has left the area gets a "not nearby" toast instead.
                    Player who = Player.GetAllPlayers().FirstOrDefault(p =>
                        string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
                    if (who == null) { Say(name + " is not nearby."); return; }
                    Social.Inspect.Ask(who);
                }));
            // Trade and Duel are offered only for another real player, and Duel also needs
            // Pvp.Duels.Enabled.
            if (!Party.PartyManager.Self(m) && !m.Simulated)
            {
                items.Add(new KeyValuePair<string, Action>("Trade", () =>
                    Say(Social.TradeClient.Ask(name))));
                if (Pvp.Duels.Enabled)
                    items.Add(new KeyValuePair<string, Action>("Duel", () =>
                        Say(Pvp.DuelClient.Challenge(name))));
            }
            AddMentorItems(items, m);
            bool leader = Party.PartyManager.InParty && Party.PartyManager.IsLeader;
            // Only one branch applies: your own row gets Leave, a leader viewing someone else gets
            // the full set of leader actions, and a non-leader with CanArrange gets only the group
            // moves.
            if (Party.PartyManager.Self(m))
                items.Add(new KeyValuePair<string, Action>(
                    Party.PartyManager.IsRaid ? "Leave raid" : "Leave party",
                    () => Say(Party.PartyManager.Leave())));
            else if (leader)
            {
                if (!m.Simulated)
                    items.Add(new KeyValuePair<string, Action>("Make leader", () => Say(Party.PartyManager.Promote(name))));
                if (Party.PartyManager.IsRaid)
                    items.Add(new KeyValuePair<string, Action>(
                        m.Assistant ? "Remove assistant" : "Make assistant",
                        () => Say(Party.PartyManager.SetAssistant(name, !m.Assistant))));
                AddGroupMoves(items, m);
                items.Add(new KeyValuePair<string, Action>(
                    Party.PartyManager.IsRaid ? "Remove from raid" : "Remove from party",
                    () => Say(Party.PartyManager.Kick(name))));
            }
            else if (Party.PartyManager.CanArrange)
                AddGroupMoves(items, m);
            items.Add(new KeyValuePair<string, Action>(
                Party.PartyManager.IsRaid ? "Raid window" : "Party window", PartyPanel.Open));
            Open(Party.PartyManager.DisplayName(m),
                Party.PartyManager.Self(m) ? "You" : null, items);
        }

        private static void AddGroupMoves(List<KeyValuePair<string, Action>> items, Party.PartyMember m)
        {
            if (!Party.PartyManager.IsRaid) return;
            var name = m.Name;
            // Groups are stored from zero and shown from one. A raid member with Group 2 gets
            // entries for groups 1, 2, 4, 5 and 6, and MoveToGroup receives that displayed number.
            for (int g = 0; g < 6; g++)
                if (g != m.Group)
                {
                    // The for-loop variable is shared by all iterations, so each closure needs its
                    // own copy; otherwise every entry would use the value g has after the loop
                    // ends.
                    int group = g + 1;
                    items.Add(new KeyValuePair<string, Action>($"Move to group {group}",
                        () => Say(Party.PartyManager.MoveToGroup(name, group))));
                }
        }

        // Mentor-mode verbs: mentor a fresh lower-level member, or stop your own mentoring.
        private static void AddMentorItems(List<KeyValuePair<string, Action>> items, Party.PartyMember m)
        {
            if (!Mentor.MentorClient.Enabled || Party.PartyManager.IsRaid) return;
            // While you are mentoring, only your own row gets "Stop mentoring" and other members
            // get no mentor entries.
            if (Mentor.MentorClient.Mentoring)
            {
                if (Party.PartyManager.Self(m))
                    items.Add(new KeyValuePair<string, Action>("Stop mentoring", () => Mentor.MentorClient.Stop()));
                return;
            }
            if (Party.PartyManager.Self(m) || m.Simulated) return;
            // A member with no Status entry leaves st null and gets no entry. The member must also
            // be Fresh and pass CanMentor for their level.
            Party.PartyManager.Status.TryGetValue(m.PeerId, out var st);
            if (st == null || !st.Fresh || !Mentor.MentorClient.CanMentor(st.Level, m.Name)) return;
            string friend = m.Name;
            items.Add(new KeyValuePair<string, Action>("Mentor " + friend, () => Mentor.MentorClient.Start(friend)));
        }

        /// <summary>Menu for a roster row outside your instance. Leader actions are offered
        /// only when <c>VisitClient.XLeads</c> allows them.</summary>
        public static void ShowRemote(string name, string where)
        {
            if (string.IsNullOrEmpty(name) || UiKit.Canvas == null) return;
            var items = new List<KeyValuePair<string, Action>>();
            // The local name is null when there is no local player, and XLeads then decides
            // whether the leader actions appear.
            if (Server.Visit.VisitClient.XLeads(Player.m_localPlayer?.GetPlayerName()))
            {
                items.Add(new KeyValuePair<string, Action>("Make leader", () => Say(Party.PartyManager.Promote(name))));
                items.Add(new KeyValuePair<string, Action>("Remove from party", () => Say(Party.PartyManager.Kick(name))));
            }
            items.Add(new KeyValuePair<string, Action>("Party window", PartyPanel.Open));
            Open(name, where, items);
        }

        private static void Open(string title, string sub, List<KeyValuePair<string, Action>> items)
        {
            // Fixed space for the header plus 46 per item and 32 of padding. For example, 5 items
            // give 96 + 230 + 24 + 8 = 358.
            float h = 96f + items.Count * ItemH + 24f + 8f;
            if (_win == null || !_win.Alive) _win = UiWindow.Create("MemberMenu", Width, h, Close, true, true);
            else _win.Resize(Width, h);
            _win.SetTitle(title, sub);
            var flow = new Flow(_win.NewContent());
            foreach (var kv in items)
            {
                Action run = kv.Value;
                var row = flow.Row(40f);
                // Style depends on label text, so "Remove assistant" is also drawn as a danger
                // button.
                bool danger = kv.Key.StartsWith("Remove") || kv.Key.StartsWith("Leave");
                UiKit.Button(row, kv.Key, danger ? ButtonKind.Danger : ButtonKind.Secondary,
                    new Vector2(0.5f, 0.5f), Vector2.zero, width: 244f,
                    onClick: () => { Close(); run(); });
            }
            _win.NoFooter();
            _win.Open();
        }

        private static void Say(string text)
        {
            // Actions that return null or an empty string show no toast.
            if (!string.IsNullOrEmpty(text)) Toast.Show(text);
        }
    }
}
