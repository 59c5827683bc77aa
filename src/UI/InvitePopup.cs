using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The prompt for a party invitation. It used to be a line of chat you had to
    /// go and type /party Accept for; chat is a fine place for
    /// announcements but not for a decision that times out.
    /// </summary>
    public static class InvitePopup
    {
        private static UiWindow _win;
        private static UnityEngine.UI.Text _text;
        private static long _shownFor;
        private static bool _shownGuild;

        /// <summary>
        /// True only when no party invite is pending, so a party invite always takes the banner.
        /// </summary>
        private static bool Guild =>
            !Party.PartyManager.HasInvite && Guilds.GuildClient.HasInvite;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        public static void Tick()
        {
            // Guild loses to party: both can be pending at once and a banner over the
            // middle of the screen has room for one of them.
            bool pending = (Party.PartyManager.HasInvite || Guilds.GuildClient.HasInvite)
                           && Player.m_localPlayer != null;
            if (pending && !IsOpen) Show();
            else if (!pending && IsOpen) Hide();

            // A second invitation while the banner is up replaces it, otherwise Accept
            // would answer the old sender's invite instead of the one on screen now.
            if (!IsOpen) return;
            // Shown again when the invite kind changed or a different party sender is pending.
            if (Guild != _shownGuild || (!Guild && _shownFor != Party.PartyManager.PendingInviteFrom)) Show();

            string line = Guild
                ? $"{Theme.Tint(Guilds.GuildClient.InviteFrom, Theme.HexGold)} invites you to join the guild {Theme.Tint(Guilds.GuildClient.InviteGuild, Theme.HexGold)}."
                : $"{Theme.Tint(Party.PartyManager.PendingInviteName, Theme.HexGold)} invites you to join their party.";
            // Assigned only when it differs, since this runs every frame.
            if (_text.text != line) _text.text = line;
        }

        private static void Show()
        {
            if (_win == null || !_win.Alive)
            {
                // The window and its buttons are built once and reused for every invite.
                _win = UiWindow.Create("InvitePopup", 520f, 250f, null, false, false, null,
                                       new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(0.5f, 1f));

                _text = UiKit.Fill(_win.NewContent(), "", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 8f, 0f, 8f, 0f);
                _text.horizontalOverflow = HorizontalWrapMode.Wrap;

                _win.NewFooter();
                _win.FooterButton("Decline", ButtonKind.Secondary, () =>
                {
                    // A party answer returns a message for the toast; a guild answer only closes
                    // the banner.
                    if (Guild) { Guilds.GuildClient.Decline(); Hide(); } else Respond(Party.PartyManager.Decline(false));
                });
                _win.FooterButton("Accept", ButtonKind.Primary, () =>
                {
                    if (Guild) { Guilds.GuildClient.Accept(); Hide(); } else Respond(Party.PartyManager.Accept());
                });
            }

            // Remembered so Tick can tell when the invite on screen is no longer the pending one.
            _shownFor = Party.PartyManager.PendingInviteFrom;
            _shownGuild = Guild;
            _win.SetTitle(Guild ? "Guild invitation" : "Party invitation");
            if (!_win.IsOpen) _win.Open();
        }

        private static void Respond(string message)
        {
            // The reply is the only confirmation of what happened, so show it
            // briefly once the banner is gone.
            Toast.Show(message, null, 3f);
            Hide();
        }

        private static void Hide()
        {
            if (!IsOpen) return;
            _win.Close();
        }
    }
}
