/*
 * Builds and shows a popup of actions for a chat name, choosing entries from friend, group, voice
 * and ignore state and from whether that name's player is present on this client. One shared
 * window is reused between calls and resized to fit the item count. Each button closes the menu
 * before running its action. Tick must be called regularly so ESC or the local player's absence
 * can close it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>"Whisper"/"Inspect"/.../"Add friend" menu, Flow layout.
    /// Matches by name, not player id.</summary>
    public static class ChatNameMenu
    {
        private const float Width = 300f, ItemH = 46f;
        /// <summary>
        /// Single shared window: it is created when missing or no longer Alive, otherwise reused
        /// and resized.
        /// </summary>
        private static UiWindow _win;

        public static bool IsOpen => _win != null && _win.IsOpen;

        // ESC closes; a stale menu from the prior session closes when the local player is
        // gone so the next login doesn't inherit it.
        public static void Tick()
        {
            if (!IsOpen) return;
            if (Player.m_localPlayer == null || UiKit.EscPressed()) Close();
        }

        public static void Close() { if (IsOpen) _win.Close(); }

        public static void Show(string name)
        {
            // An empty name or missing canvas shows nothing and leaves any open menu as it is.
            if (string.IsNullOrEmpty(name) || UiKit.Canvas == null) return;

            var items = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("Whisper", () =>
                {
                    Social.ChatClient.SetInput("whisper", name);
                    ChatWindow.OpenInputNextFrame();
                }),
                new KeyValuePair<string, Action>("Conversation", () =>
                {
                    ChatWindow.ShowConversation(name);
                })
            };
            if (Social.FriendsClient.CanInviteToGroup(name))
                items.Add(new KeyValuePair<string, Action>("Invite to group", () =>
                {
                    Social.FriendsClient.InviteToGroup(name);
                }));
            // Inspect + trade need the target player object on this client.
            Player body = Player.GetAllPlayers().FirstOrDefault(pl =>
                string.Equals(pl.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
            // The player lookup above ignores case. Excluding the local player means your own name
            // gets no Inspect, Trade, Duel or voice entries.
            if (body != null && body != Player.m_localPlayer)
            {
                items.Add(new KeyValuePair<string, Action>("Inspect", () => Social.Inspect.Ask(body)));
                items.Add(new KeyValuePair<string, Action>("Trade", () =>
                {
                    string err = Social.TradeClient.Ask(name);
                    if (err != null) Toast.Show(err);
                }));
                if (Pvp.Duels.Enabled)
                    items.Add(new KeyValuePair<string, Action>("Duel", () =>
                    {
                        string err = Pvp.DuelClient.Challenge(name);
                        if (err != null) Toast.Show(err);
                    }));
            }
            // The entry is hidden both for existing friends and for names already asked, so a
            // request isn't sent twice.
            if (!Social.FriendsClient.IsFriend(name) && !Social.FriendsClient.Asked(name))
                items.Add(new KeyValuePair<string, Action>("Add friend", () =>
                {
                    Social.FriendsClient.Add(name);
                }));
            if (Social.VoiceChat.Available && Social.VoiceChat.Enabled
                && body != null && body != Player.m_localPlayer)
            {
                bool muted = Social.VoiceChat.IsMuted(name);
                items.Add(new KeyValuePair<string, Action>(muted ? "Unmute voice" : "Mute voice",
                    () => Social.VoiceChat.ToggleMute(name)));
            }
            // The ignore state is read once here, so the label and the op sent stay fixed until
            // Show runs again.
            bool ignored = Social.ChatClient.IsIgnored(name);
            items.Add(new KeyValuePair<string, Action>(ignored ? "Unignore" : "Ignore", () =>
                Social.ChatClient.Op(ignored ? "unignore" : "ignore", name)));

            // The height grows by ItemH per entry, e.g. five items give 96 + 5*46 + 24 + 8 = 358.
            float h = 96f + items.Count * ItemH + 24f + 8f;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("ChatNameMenu", Width, h, Close);
            else
                _win.Resize(Width, h);
            _win.SetTitle(name);

            var f = new Flow(_win.NewContent());
            foreach (var it in items)
            {
                var run = it.Value;
                // Only the exact "Ignore" label gets the danger style, and "Unignore" stays
                // normal. Closing before run lets the action open other UI, such as the chat
                // input.
                UiKit.Button(f.Row(40f), it.Key, it.Key == "Ignore" ? ButtonKind.Danger : ButtonKind.Normal,
                    new Vector2(0.5f, 0.5f), Vector2.zero, 244f, () => { Close(); run(); });
            }
            _win.NoFooter();
            _win.Open();
        }
    }
}
