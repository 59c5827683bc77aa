using UnityEngine;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    // The Discord voice strip of the party and guild panels: one line saying where the group's
    // voice channel is and who is in it (or why there is none), with Join to open it on Discord
    // and Move here when you are in another voice channel already.
    public static class DiscordVoiceStrip
    {
        /// <summary>Bumps when what the strip shows may have changed, so the panels rebuild.</summary>
        public static int Version => DiscordLinkClient.Version;

        /// <summary>The strip for "party" or "guild", added to the panel's flow; nothing before the Discord view is known.</summary>
        public static void Build(Flow flow, float width, string kind)
        {
            var view = DiscordLinkClient.View;
            DiscordView.GroupVoice voice = view == null ? null : kind == "guild" ? view.Guild : view.Party;
            string line = DiscordLinkClient.VoiceLine(voice, kind);
            if (line == null) return;

            RectTransform row = flow.Strip(40, 6);
            UiKit.Inset(row);
            bool canJoin = voice != null && view.Linked && view.Voice && !voice.Here && DiscordLinkClient.IsChannelUrl(voice.Url);
            bool canMove = DiscordLinkClient.CanMove(voice);
            float buttons = (canJoin ? 96f : 0f) + (canMove ? 116f : 0f);
            // Discord's blurple, as the Discord lines of the chat have it.
            UiKit.RowText(row, line, TextStyle.Small, 12f, Mathf.Max(80f, width - 24f - buttons), new Color(0.55f, 0.62f, 1f, 1f));
            float x = 8f;
            if (canMove)
            {
                UiKit.RowButton(row, "Move here", x, 108f, () => DiscordLinkClient.MoveMe(kind));
                x += 116f;
            }
            if (canJoin)
                UiKit.RowButton(row, "Join", x, 88f, () => DiscordLinkClient.OpenVoice(voice), true, ButtonKind.Primary);
        }
    }
}
