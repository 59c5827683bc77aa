/*
 * Turns the server's short kick reasons into sentences for the player by matching case-insensitive
 * prefixes. The checks run in order and the first match wins; blank or unknown reasons get
 * Generic. Temporary bans and idle kicks read a number that follows the prefix. Staff kicks show
 * the staff member's text after it is cleaned.
 */
using System;
using System.Text;

namespace ValheimMMO.Server
{
    // Turns the server's terse kick reason into the line the player reads.
    public static class KickText
    {
        public const string Generic = "You were removed from the realm.";
        public const string NewVersion = "Valheim just updated and the realm hasn't approved the new version yet. That usually takes a few hours: please try again later.";
        public const string Mods = "Your game has a mod or file the realm doesn't allow. Play with a clean profile that has only Valheim MMO (the launcher does this for you).";
        public const string NoAnswer = "Your game didn't answer the realm's check in time. Restart the game and join again.";
        public const string AntiCheat = "The anti-cheat saw something no normal game does. If this is a mistake, open a ticket on the Discord.";
        public const string Maintenance = "The realm is going down for maintenance. Watch the Discord for when it's back.";
        public const string ClosedZone = "That area isn't open yet.";
        public const string NoAccess = "Your account doesn't have access to this realm yet.";
        public const string Banned = "You are banned from this realm. Open a ticket on the Discord to appeal.";
        public const string Deleted = "Your account was deleted.";
        public const string VisitOver = "Your visit to this realm is over and you were sent back. Join your home realm again to keep playing.";
        public const string VisitFenced = "Your home realm took your character back, so the visit ended. Join your home realm again to keep playing.";
        public const string NoCharacter = "Your game joined without a character of this realm. Restart the game with the launcher and join again.";
        public const string StaffPlain = "A staff member removed you from the realm.";
        public const string Saves = "The realm refused several of your saves in a row (they looked impossible for normal play). Join again; if it keeps happening, open a ticket on the Discord.";
        public const string Transfers = "The realm refused several of your trades or transfers in a row. Join again; if it keeps happening, open a ticket on the Discord.";

        /// <summary>
        /// Order matters: "admin: banned" has to be tested before the general "admin:" prefix.
        /// </summary>
        public static string For(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return Generic;
            string r = reason.Trim();

            if (StartsWith(r, "this Valheim version isn't approved")) return NewVersion;
            // These technical reasons all share the single Mods sentence.
            if (StartsWith(r, "not approved:") || StartsWith(r, "unknown code hooks") || StartsWith(r, "cheat tools running")
                || StartsWith(r, "a debugger is attached") || StartsWith(r, "test bridge enabled") || StartsWith(r, "answer does not match"))
                return Mods;
            if (StartsWith(r, "no anti-cheat answer") || StartsWith(r, "stale answer")) return NoAnswer;
            if (StartsWith(r, "the anti-cheat saw something")) return AntiCheat;
            if (StartsWith(r, "temporarily banned for "))
            {
                // "temporarily banned for 3h" gives 3 and "3 hours", and 1 gives "1 hour"; without
                // digits the sentence gives no length.
                int hours = Number(r, "temporarily banned for ".Length);
                return hours > 0
                    ? string.Format("You are temporarily banned for {0} hour{1}. If you think this is a mistake, open a ticket on the Discord.", hours, hours == 1 ? "" : "s")
                    : "You are temporarily banned. If you think this is a mistake, open a ticket on the Discord.";
            }
            if (StartsWith(r, "maintenance")) return Maintenance;
            if (StartsWith(r, "idle for "))
            {
                // "idle for 15 min" gives "15 minutes"; without digits, the sentence says "a
                // while".
                int min = Number(r, "idle for ".Length);
                return min > 0
                    ? string.Format("You were idle for {0} minute{1}, so the realm logged you out. Log in again whenever you're ready.", min, min == 1 ? "" : "s")
                    : "You were idle for a while, so the realm logged you out. Log in again whenever you're ready.";
            }
            if (StartsWith(r, "in the closed ")) return ClosedZone;
            if (StartsWith(r, "no access to this realm")) return NoAccess;
            if (StartsWith(r, "account deleted")) return Deleted;
            if (StartsWith(r, "visit fenced")) return VisitFenced;
            if (StartsWith(r, "visit over")) return VisitOver;
            if (StartsWith(r, "not a character of this server")) return NoCharacter;
            if (StartsWith(r, "repeated suspicious saves")) return Saves;
            if (StartsWith(r, "repeated suspicious transfers")) return Transfers;

            // Must come before the "admin:" check, or a ban would read as a staff kick.
            if (StartsWith(r, "admin: banned")) return Banned;
            // Staff kicks arrive as "admin:<text>" or "gm <name>:<text>".
            if (StartsWith(r, "admin:")) return Staff(r.Substring("admin:".Length));
            // c is the index of the first colon, or -1 if there is none; for example, "gm X:calm
            // down" shows "calm down".
            if (StartsWith(r, "gm ") && r.IndexOf(':') is int c && c > 0) return Staff(r.Substring(c + 1));

            return Generic;
        }

        // Whoever of the staff kicked, the player reads the same wording.
        static string Staff(string rest)
        {
            string said = Clean(rest);
            // An empty text or a bare "kicked" gives the plain staff sentence.
            return said.Length == 0 || said.Equals("kicked", StringComparison.OrdinalIgnoreCase)
                ? StaffPlain
                : "A staff member removed you from the realm: " + said;
        }

        // Drops control characters and caps the text at 160 characters.
        static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
                if (!char.IsControl(c)) sb.Append(c);
            string t = sb.ToString().Trim();
            // For example, 200 characters are cut to 160, trailing spaces are trimmed and "..." is
            // added.
            return t.Length <= 160 ? t : t.Substring(0, 160).TrimEnd() + "...";
        }

        static bool StartsWith(string s, string prefix) { return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Reads consecutive digits starting at index at; once the value reaches 100000, no more
        /// digits are added, which keeps it well inside the int range.
        /// </summary>
        static int Number(string s, int at)
        {
            int i = at, n = 0;
            while (i < s.Length && char.IsDigit(s[i]) && n < 100000) n = n * 10 + (s[i++] - '0');
            // A result of 0 means no digit followed the prefix.
            return i > at ? n : 0;
        }
    }
}
