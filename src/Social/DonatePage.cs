using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Social
{
    /// <summary>A one-off donation or monthly membership. It buys nothing in the game and the
    /// realm stays free for everyone: just the console command that opens the website.</summary>
    public static class DonatePage
    {
        /// <summary>The website's Donate page.</summary>
        public const string Url = "https://www.realm.example/donate";

        /// <summary>The line shown in chat next to the link.</summary>
        public const string Blurb = "A one-off donation or a monthly membership helps pay for the server and the next updates. It buys nothing in the game, and the realm stays free for everyone.";

        /// <summary>Opens it in the browser; `dryRun` only returns the address.</summary>
        public static string Open(bool dryRun = false)
        {
            // With dryRun the address is only returned, nothing is opened.
            if (!dryRun) Application.OpenURL(Url);
            return Url;
        }

        /// <summary>The /donate console command: nothing to vet (how much and how often is the
        /// player's own business), just the browser.</summary>
        public static void RegisterCommands()
        {
            // Arguments are ignored; the command does the same whatever follows it.
            new Terminal.ConsoleCommand("donate", "- donate or become a member (opens the website's Donate page)",
                args =>
                {
                    Open();
                    // Either message is skipped when there is no local player or no chat, as in
                    // the main menu; the page opens regardless.
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Opening the Donate page in your browser: thank you!");
                    if (Chat.instance != null)
                        Chat.instance.AddString("<color=#ffd27a>Donate</color>: " + Url + "  " + Blurb);
                });
        }
    }
}
