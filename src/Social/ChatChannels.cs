using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimMMO.Social
{
    /// <summary>
    /// The chat channels: one row per channel. A channel that is not in All is never found by Get.
    /// </summary>
    public static class ChatChannels
    {
        public const string Say = "say";
        public const string Global = "global";
        public const string Trade = "trade";
        public const string Zone = "zone";
        public const string Party = "party";
        public const string Raid = "raid";
        public const string Guild = "guild";
        public const string Officer = "officer";
        public const string Whisper = "whisper";
        public const string Lfg = "lfg";
        public const string Sys = "system";

        // A line of chat.
        public const int MaxLength = 255;

        // The longest line relayed to Discord.
        public const int MaxDiscordLength = 200;

        // Global's colour on the Discord side.
        public const string DiscordColor = "#8c9eff";

        // A player's name in a relayed line.
        public const string DiscordNameColor = "#5865F2";

        public class Def
        {
            public string Id;
            public string Label;
            public string Color;
            // Routed by the server.
            public bool Server;
            // Can be toggled.
            public bool Optional;
            // Can be typed into.
            public bool Input;
        }

        public static readonly Def[] All =
        {
            new Def { Id = Say,     Label = "Say",    Color = "#ffffff", Input = true },
            new Def { Id = Global,  Label = "Global", Color = "#ffc59a", Server = true, Optional = true, Input = true },
            new Def { Id = Trade,   Label = "Trade",  Color = "#7fe0c0", Server = true, Optional = true, Input = true },
            new Def { Id = Zone,    Label = "Zone",   Color = "#d2e68c", Server = true, Optional = true, Input = true },
            new Def { Id = Party,   Label = "Party",  Color = "#7fd4ff", Input = true },
            new Def { Id = Raid,    Label = "Raid",   Color = "#ff8c3a", Input = true },
            new Def { Id = Guild,   Label = "Guild",  Color = "#40ff40", Server = true, Input = true },
            new Def { Id = Officer, Label = "Officer",Color = "#3fbf6f", Server = true, Input = true },
            new Def { Id = Whisper, Label = "Whisper",Color = "#ff80ff", Server = true, Input = true },
            new Def { Id = Lfg,     Label = "LFG",    Color = "#ff8c5a", Server = true, Optional = true },
            new Def { Id = Sys,     Label = "System", Color = "#ffe27a" },
        };

        /// <summary>
        /// Ids are matched ignoring case. A duplicate Id in All makes ToDictionary throw when the
        /// type is first used.
        /// </summary>
        static readonly Dictionary<string, Def> ById = All.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);

        public static Def Get(string id)
        {
            Def d;
            return id != null && ById.TryGetValue(id, out d) ? d : null;
        }

        // A guild's chat takes on the guild's colour. The rows above cover every other channel.
        public static string ColorOf(string id)
        {
            // The guild colour applies only while in a guild. Any id without a row falls back to
            // white.
            return id == Guild && Guilds.GuildClient.InGuild ? Guilds.GuildClient.ColourHex : (Get(id)?.Color ?? "#ffffff");
        }

        public static string LabelOf(string id)
        {
            // An unknown id is shown as it was given, including null.
            return Get(id)?.Label ?? id;
        }

        public static bool IsOptional(string id)
        {
            return Get(id)?.Optional ?? false;
        }

        // A channel's name, short form or number.
        public static string Parse(string word)
        {
            // Input is trimmed and lower-cased first. Anything unmatched, including "system",
            // gives null.
            switch ((word ?? "").Trim().ToLowerInvariant())
            {
                case Global:
                case "shout":
                case "1":
                case "g":
                // "s" goes to Global, not Say; Say is reached only by its full name.
                case "s":
                    return Global;
                case Trade:
                case "2":
                case "t":
                    return Trade;
                case Zone:
                case "3":
                case "z":
                    return Zone;
                case ChatChannels.Say:
                    return Say;
                case Party:
                case "p":
                    return Party;
                case Raid:
                case "ra":
                    return Raid;
                case Guild:
                case "gu":
                    return Guild;
                case Officer:
                case "o":
                    return Officer;
                case "tell":
                case Whisper:
                case "w":
                    return Whisper;
                case Lfg:
                    return Lfg;
                default:
                    return null;
            }
        }

        // The text of a chat line, on one line; `allowLinks` keeps links in.
        public static string Clean(string text, bool allowLinks = false, int max = ChatChannels.MaxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            // A typed rich-text tag would otherwise be drawn as markup.
            text = Tags.Replace(text, "");
            StringBuilder chars = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Line breaks and tabs become spaces, keeping the line on one line. Other control
                // characters are dropped.
                if (c == '\n' || c == '\r' || c == '\t')
                {
                    chars.Append(' ');
                    continue;
                }
                if (char.IsControl(c))
                {
                    continue;
                }
                // Zero-width and bidirectional controls pass the IsControl test and are the classic
                // chat spoof: RIGHT-TO-LEFT OVERRIDE reverses the words after it in many renderers.
                UnicodeCategory cat = char.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.Format || cat == UnicodeCategory.PrivateUse)
                {
                    continue;
                }
                // Brackets that are left after tag removal, such as the one in "a<b", are swapped
                // for lookalikes so they can never open a tag.
                chars.Append(c == '<' ? '‹' : c == '>' ? '›' : c);
            }
            // Runs of whitespace collapse to one space, so "a \n\n b" becomes "a b".
            text = Spaces.Replace(chars.ToString(), " ").Trim();
            if (!allowLinks)
            {
                // Links are matched after collapsing, on the text as it will be shown.
                text = Links.Replace(text, "[link removed]");
            }
            if (text.Length > max)
            {
                // Cutting happens last, so the length limit applies to the cleaned text. TrimEnd
                // can make the result shorter than max.
                text = text.Substring(0, max).TrimEnd();
            }
            return text;
        }

        // The same cleaning for longer text: line breaks survive, runs of blank lines are collapsed.
        public static string CleanBlock(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            // A typed rich-text tag would otherwise be drawn as markup.
            text = Tags.Replace(text.Replace("\r\n", "\n").Replace('\r', '\n'), "");
            StringBuilder chars = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Line breaks are kept here, and spaces are not collapsed.
                if (c == '\n')
                {
                    chars.Append(c);
                    continue;
                }
                if (c == '\t')
                {
                    chars.Append(' ');
                    continue;
                }
                if (char.IsControl(c))
                {
                    continue;
                }
                UnicodeCategory cat = char.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.Format || cat == UnicodeCategory.PrivateUse)
                {
                    continue;
                }
                chars.Append(c == '<' ? '‹' : c == '>' ? '›' : c);
            }
            // Three or more breaks in a row become two. For example, "a\n\n\n\nb" becomes
            // "a\n\nb".
            text = Blank.Replace(chars.ToString(), "\n\n").Trim();
            if (text.Length > max)
            {
                text = text.Substring(0, max).TrimEnd();
            }
            return text;
        }

        // A display name: letters, digits, spaces and _ - . ' only, at most 24 characters.
        public static string CleanName(string name)
        {
            StringBuilder chars = new StringBuilder();
            foreach (char c in name ?? "")
            {
                // Brackets never pass this filter, so names need no tag stripping. IsLetterOrDigit
                // also accepts non-Latin letters.
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.' || c == '\'')
                {
                    chars.Append(c);
                }
            }
            string clean = Spaces.Replace(chars.ToString(), " ").Trim();
            if (clean.Length > 24)
            {
                clean = clean.Substring(0, 24).TrimEnd();
            }
            // A name that cleans down to nothing becomes "Viking".
            return clean.Length > 0 ? clean : "Viking";
        }

        // A chat line with its link codes cut back to the [Name] a player reads.
        public static string PlainLinks(string text)
        {
            // For example, "[[L123456|Iron Sword]]" becomes "[Iron Sword]". Codes with fewer than
            // 6 digits or a name over 60 characters are left as typed.
            return LinkToken.Replace(text ?? "", m => "[" + m.Groups[1].Value + "]");
        }

        // Bare domains are caught by the list of endings below.
        static readonly Regex Links = new Regex(@"\b(?:https?://|www\.)\S+|\b[\w-]+(?:\.[\w-]+)*\.(?:com|net|org|gg|io|co|ru|xyz|info|biz|me|tv|link|app|site|store|shop|eu|se|de|uk|us|ly|to|cc)\b(?:/\S*)?", RegexOptions.IgnoreCase);
        static readonly Regex Blank = new Regex(@"\n{3,}");
        // A link code: [[L<digits>|Name]].
        static readonly Regex LinkToken = new Regex(@"\[\[L\d{6,10}\|([^\[\]|<>\n]{1,60})\]\]");
        static readonly Regex Tags = new Regex(@"<[^>]*>");
        static readonly Regex Spaces = new Regex(@"\s{2,}");
    }
}
