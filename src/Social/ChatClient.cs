/*
 * A static client-side chat hub that sends chat lines, receives them, and tracks which channel
 * plain text goes to. Tick registers the three incoming RPC handlers whenever the routed-RPC
 * instance changes. With no instance, Tick clears all server-sent state. It asks the server for
 * chat state once per spawned character. Outgoing text goes through Send, which resolves the
 * channel, checks Available, may move the input channel via SetInput, then routes it to local
 * chat, party code, LFG or the server RPC. Incoming lines flow RPC_Msg → Receive → Show, which
 * builds a plain line for the capped logs and a rich line for the chat window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Talking on the client, and the client half of the channels and mutes. A channel command also makes
    /// that channel your input channel while StickyChannels is on. Global may be shared with the realm's Discord.
    /// </summary>
    public static class ChatClient
    {
        /// <summary>
        /// The persisted input channel. It stays null until Bind runs, and until then SetInput
        /// stores nothing.
        /// </summary>
        private static ConfigEntry<string> _input;
        /// <summary>
        /// Null counts as sticky being on, because Send checks `_sticky == null` first.
        /// </summary>
        private static ConfigEntry<bool> _sticky;

        /// <summary>My channels, ignores and mute, from the server.</summary>
        public static ChatStateView State { get; private set; }

        /// <summary>Who a whisper without a name goes to, and who whispered me last, for /r.</summary>
        public static string WhisperTarget { get; private set; }
        /// <summary>
        /// Only Receive sets this, and only for incoming whispers (extra "from"), so echoes of my
        /// own whispers never change the /r target.
        /// </summary>
        public static string LastWhisperFrom { get; private set; }

        /// <summary>My recent chat lines as plain text (the last 200).</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>Which player name wears which Discord name, from the server.</summary>
        public static Dictionary<string, string> Tags { get; private set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The routed-RPC instance the handlers were registered on; a new instance means a new
        /// session and triggers one fresh registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Compared by reference, so a new Player object after respawn or relog counts as a new
        /// character and gets a fresh state request.
        /// </summary>
        private static Player _helloFor;
        /// <summary>
        /// Keeps the Discord bridge notice to one per character; Tick resets it at each greeting.
        /// </summary>
        private static bool _bridgeTold;
        /// <summary>
        /// The last party state seen, so FollowParty reacts only when joining or leaving.
        /// </summary>
        private static bool _wasInParty;
        /// <summary>
        /// True only when FollowParty switched input to party itself, so leaving a party reverts
        /// only that automatic switch.
        /// </summary>
        private static bool _partySetInput;

        /// <summary>Where plain text goes; say when the configured channel can't be used.</summary>
        public static string InputChannel
        {
            get
            {
                // A stored value that ChatChannels does not recognise falls back to say.
                string id = ChatChannels.Get(_input?.Value)?.Id ?? "say";
                // The availability check uses the current WhisperTarget. Example: a config value
                // of "guild" after leaving the guild reads as say without rewriting the config.
                return Available(id) ? id : "say";
            }
        }

        /// <summary>
        /// Creates both entries under the Chat section; until this runs, the input channel cannot
        /// be stored.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _input = config.Bind("Chat", "InputChannel", "say",
                "Where text without a /command goes: say, global, trade, zone, guild, officer, party, raid (Tab in the chat line cycles them)");
            _sticky = config.Bind("Chat", "StickyChannels", true,
                "A channel command (/1, /t, /g, /p, /w name...) also becomes the input channel");
        }

        public static void Tick()
        {
            // No routed RPC means no connection. Server-derived state is dropped so old ignores
            // and tags don't carry into the next session, and clearing _registeredOn forces
            // registration again later.
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                State = null;
                Tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _helloFor = null;
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string, string, string, string>("ValheimMMO_ChatMsg", RPC_Msg);
                _registeredOn.Register<string>("ValheimMMO_ChatState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_ChatTags", RPC_Tags);
            }
            var player = Player.m_localPlayer;
            // Runs on every Tick, before the greeting check; FollowParty itself returns early
            // unless party membership changed.
            FollowParty(player);
            // Greet the server once per spawned character.
            if (player != null && _helloFor != player)
            {
                _helloFor = player;
                _bridgeTold = false;
                // Requests this player's ChatStateView; the reply arrives through RPC_State.
                Op("state", "");
            }
        }

        /// <summary>Say something on a channel; with no text it only makes that channel your input channel.</summary>
        public static void Send(string channel, string text, string target = null)
        {
            // Normalised to the canonical id. An unknown channel or having no local player drops
            // the call without a notice.
            channel = ChatChannels.Get(channel)?.Id;
            if (channel == null || Player.m_localPlayer == null) return;
            text = (text ?? "").Trim();
            // A whisper with no name continues to the last whisper target, for example when
            // whisper is the input channel.
            if (channel == "whisper" && string.IsNullOrEmpty(target)) target = WhisperTarget;

            // On failure, the reason from Available is shown as a system line and nothing is sent.
            if (!Available(channel, target, out var why))
            {
                Notice(why);
                return;
            }
            // Typing /g alone while already talking in guild acts as a toggle back to say.
            if (text.Length == 0 && channel == "guild" && InputChannel == "guild")
            {
                // /g with nothing while already in guild chat goes back to plain say.
                SetInput("say");
                Notice("Chat goes to Say again. /g to talk to your guild.");
                return;
            }
            // Input moves when sticky is on or unbound, and always when text is empty. Example:
            // with sticky off, "/t hello" sends to trade but keeps the input channel, while "/t"
            // alone switches to trade.
            if (_sticky == null || _sticky.Value || text.Length == 0) SetInput(channel, target);
            if (text.Length == 0) return;

            // Say uses local chat, party and raid share party chat with a raid flag, and lfg goes
            // to LfgChannel. Every other channel goes to the server as channel, text and target,
            // with an empty string for no target.
            switch (channel)
            {
                case "say":
                    if (Chat.instance == null) return;
                    Chat.instance.SendText(Talker.Type.Normal, text);
                    break;
                case "party":
                case "raid":
                    Party.PartyChat.Send(text, channel == "raid");
                    break;
                case "lfg":
                    LfgChannel.Say(text);
                    break;
                default:
                    // With no connection the text is dropped silently, though the input channel
                    // may already have switched above.
                    if (ZRoutedRpc.instance == null) return;
                    ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_ChatReq", channel, text, target ?? "");
                    break;
            }
        }

        /// <summary>Channel joins, leaves, ignores and mutes, sent to the server.</summary>
        public static void Op(string op, string arg = "")
        {
            // Does nothing when disconnected. A null arg is sent as an empty string.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_ChatOp", op, arg ?? "");
        }

        /// <summary>Can I talk on this channel, and if not, why, in words to say?</summary>
        public static bool Available(string channel) => Available(channel, WhisperTarget, out _);
        /// <summary>
        /// Each case sets why before returning, so it holds a message even on success; callers read
        /// it only on false. Any other non-null channel, such as global, trade or say, is always
        /// allowed, and null gives false with why still null.
        /// </summary>
        public static bool Available(string channel, string target, out string why)
        {
            why = null;
            switch (channel)
            {
                case "guild": why = "You are not in a guild."; return Guilds.GuildClient.InGuild;
                case "officer":
                    why = "Your rank can't talk in officer chat.";
                    return Guilds.GuildClient.InGuild && Guilds.GuildClient.State.Can(Guilds.GuildPerm.OfficerChatWrite);
                // Party chat is also open while a cross-party visit is active, even without party
                // membership.
                case "party": why = "You are not in a party."; return Party.PartyManager.InParty || Server.Visit.VisitClient.CrossPartyActive;
                case "raid": why = "You are not in a raid."; return Party.PartyManager.InParty && Party.PartyManager.IsRaid;
                case "whisper": why = "Whisper to whom? /w <name> <text>"; return !string.IsNullOrEmpty(target);
                default: return channel != null;
            }
        }

        /// <summary>Join a party and talk in Party until you leave it; leave it and go back to Say.</summary>
        private static void FollowParty(Player p)
        {
            // No local player counts as not in a party, so despawning registers as leaving.
            bool on = p != null && Party.PartyManager.InParty;
            if (on == _wasInParty) return;
            _wasInParty = on;
            // On despawn the state is recorded but the input channel is left as it is.
            if (p == null) return;
            // Only say or global are switched, so a channel the player chose on purpose, such as
            // trade or guild, is kept.
            if (on && (InputChannel == "say" || InputChannel == "global"))
            {
                SetInput("party");
                _partySetInput = true;
                Notice("Chat now goes to your party. Tab or /say to talk nearby, /1 for Global.");
            }
            else if (!on && _partySetInput)
            {
                _partySetInput = false;
                // Reverts only if input is still party; a channel the player picked meanwhile is
                // kept.
                if (_input != null && _input.Value == "party") SetInput("say");
            }
        }

        public static void SetInput(string channel, string target = null)
        {
            // Channels not marked Input are ignored entirely, including any whisper target passed
            // along.
            if (ChatChannels.Get(channel)?.Input != true) return;
            // The target is stored even when null, which makes whisper unavailable until a name is
            // given.
            if (channel == "whisper") WhisperTarget = target;
            // The entry is assigned only when the value differs.
            if (_input != null && _input.Value != channel) _input.Value = channel;
        }

        /// <summary>Tab: the next channel you can talk in.</summary>
        public static void CycleInput(int step = 1)
        {
            // The channels you can actually type in.
            var order = ChatChannels.All.Where(d => d.Input).Select(d => d.Id).ToList();
            // Gives -1 when the current channel is not in the list, so the scan then starts from
            // the first entry.
            int i = order.IndexOf(InputChannel);
            // Tries each channel at most once; if none is available, the input channel stays
            // unchanged.
            for (int s = 1; s <= order.Count; s++)
            {
                // The double modulo keeps the index non-negative when step is negative. Example:
                // with 4 channels, i = 0, step = -1 and s = 1, -1 % 4 is -1, plus 4 is 3, % 4 is
                // 3, the last channel.
                var next = order[((i + step * s) % order.Count + order.Count) % order.Count];
                if (Available(next)) { SetInput(next, WhisperTarget); return; }
            }
        }

        /// <summary>What the chat line currently says in front of your name.</summary>
        public static string InputLabel =>
            InputChannel == "whisper" ? "To " + WhisperTarget : ChatChannels.LabelOf(InputChannel);

        /// <summary>
        /// Case-insensitive match against the server's list; an empty name or no state yet means
        /// not ignored.
        /// </summary>
        public static bool IsIgnored(string name) =>
            !string.IsNullOrEmpty(name) && State?.Ignores != null && State.Ignores.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        private static void RPC_State(long sender, string json)
        {
            // Empty JSON clears the state, making IsIgnored false and hiding the bridge flag.
            State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<ChatStateView>(json);
            // The bridge notice appears once per character and only with a spawned player.
            if (State != null && State.Bridge && !_bridgeTold && Player.m_localPlayer != null)
            {
                _bridgeTold = true;
                Show("system", null, "Global chat is shared with the realm's Discord (#global-chat). /leave global to stop seeing it.", null);
            }
        }

        private static void RPC_Tags(long sender, string json)
        {
            try
            {
                // Tags are replaced wholesale with a case-insensitive copy. Unreadable JSON is
                // logged, and the previous Tags are kept.
                var tags = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                Tags = new Dictionary<string, string>(tags ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Chat tags: {e.Message}"); }
        }

        /// <summary>The Discord name to show after a character's name, or none (streamer mode, GMs, no link).</summary>
        public static string DiscordNameFor(string character, string sent = null)
        {
            // GMs, empty names and streamer mode never show a Discord name.
            if (StreamerMode.On || string.IsNullOrEmpty(character) || Server.GmClient.IsGmName(character)) return null;
            // A sent tag wins over the Tags lookup. Receive passes tag ?? "", so received lines
            // never use Tags: an empty tag cleans to length 0 and gives null.
            string tag = sent;
            if (tag == null && !Tags.TryGetValue(character, out tag)) return null;
            // Capped at 24 with parentheses stripped, so the "(tag)" wrapping in DiscordMarkup
            // stays unambiguous.
            tag = ChatChannels.Clean(tag, false, 24).Replace("(", "").Replace(")", "").Trim();
            return tag.Length == 0 ? null : tag;
        }

        /// <summary>"(name)" shown after a player's name: coloured in chat, plain in the plain-text log.</summary>
        public static string DiscordMarkup(string tag, bool plain = false) =>
            string.IsNullOrEmpty(tag) ? "" : plain ? $"({tag})" : $"<color=#5865F2>({tag})</color>";

        // Chat from the server: channel, sender, text, extra (whisper direction, zone name or "discord") and the
        // sender's Discord name.
        private static void RPC_Msg(long sender, string channel, string from, string text, string extra, string tag) =>
            Receive(channel, from, text, extra, tag);

        /// <summary>
        /// Public, so local code can inject lines the same way server messages arrive.
        /// </summary>
        public static void Receive(string channel, string from, string text, string extra, string tag)
        {
            if (Player.m_localPlayer == null) return;
            // Unknown channels are shown as system lines instead of being dropped.
            if (ChatChannels.Get(channel) == null) channel = "system";
            // Whispers I sent and Discord lines are never hidden.
            if (extra != "discord" && extra != "to" && IsIgnored(from)) return;
            // Only incoming whispers update the /r target.
            if (channel == "whisper" && extra == "from") LastWhisperFrom = from;
            if (extra == "discord")
                Plugin.Log.LogInfo($"Chat: a Discord line from {from} ({text?.Length ?? 0} chars)");
            // Incoming text is cleaned and capped at 255 before display.
            Show(channel, from, ChatChannels.Clean(text, true, 255), extra, DiscordNameFor(from, tag ?? ""));
            if (extra == "discord") Plugin.Log.LogInfo("Chat: shown");
        }

        /// <summary>
        /// Builds two forms of each line: a plain line for Log and the guild log, and a rich one
        /// with colours and name links for the chat window.
        /// </summary>
        public static void Show(string channel, string from, string text, string extra, string tag = null)
        {
            string color = ChatChannels.ColorOf(channel);
            string label = ChatChannels.LabelOf(channel);
            string line, rich;
            string name = null;
            if (string.IsNullOrEmpty(from))
            {
                // Lines without a sender get no name; system lines appear bare, and others get the
                // channel label prefix.
                line = (channel == "system" ? text : $"[{label}] {text}");
                rich = $"<color={color}>{line}</color>";
            }
            else if (channel == "whisper")
            {
                name = from;  // the from/to player the link opens
                // "to" marks the echo of my own outgoing whisper, where from holds the recipient.
                bool to = extra == "to";
                string mark = DiscordMarkup(tag, true), richMark = DiscordMarkup(tag);
                line = to ? $"[Whisper] To {from}{mark}: {text}" : $"[Whisper] {GmTag(from, true)}{from}{mark} whispers: {text}";
                // GMs get a red [GM] tag in front of the name link; the rest stays the channel colour.
                rich = to
                    ? $"<color={color}>[Whisper] To {GmTag(from)}{UI.ChatWindow.NameLink(from)}</color>{richMark}<color={color}>: {text}</color>"
                    : $"<color={color}>[Whisper] {GmTag(from)}{UI.ChatWindow.NameLink(from)}</color>{richMark}<color={color}> whispers: {text}</color>";
            }
            else if (extra == "discord")
            {
                // Discord lines get no name link, no GM tag and no Discord name mark.
                line = $"[{label}] [Discord] {from}: {text}";
                rich = $"<color={color}>[{label}]</color> <color=#8c9eff>[Discord]</color> <color={color}>{from}: {text}</color>";
            }
            else
            {
                // Zone lines carry the zone name in extra, giving for example "Zone: Meadows".
                if (channel == "zone" && !string.IsNullOrEmpty(extra)) label = "Zone: " + extra;
                string mark = DiscordMarkup(tag, true), richMark = DiscordMarkup(tag);
                line = $"[{label}] {GmTag(from, true)}{from}{mark}: {text}";
                rich = $"<color={color}>[{label}] {GmTag(from)}{UI.ChatWindow.NameLink(from)}</color>{richMark}<color={color}>: {text}</color>";
            }
            // One line is added at a time, so dropping the oldest keeps Log at 200 lines or fewer.
            Log.Add(line);
            if (Log.Count > 200) Log.RemoveAt(0);
            // Guild lines are also copied to the guild's own log, capped at 100.
            if (channel == "guild")
            {
                Guilds.GuildClient.Log.Add(line);
                if (Guilds.GuildClient.Log.Count > 100) Guilds.GuildClient.Log.RemoveAt(0);
            }
            UI.ChatWindow.Add(channel, rich, name);
        }

        public static void Notice(string text) => Show("system", null, text, null);

        /// <summary>
        /// The plain form is used for logs and the coloured form for the window.
        /// </summary>
        private static string GmTag(string name, bool plain = false) =>
            Server.GmClient.IsGmName(name) ? (plain ? "[GM] " : "<color=#ff4a3d>[GM]</color> ") : "";

        /// <summary>The chat commands: channels, whispers, /r, /join, /leave, ignores, mutes and chat tabs.</summary>
        public static void RegisterCommands()
        {
            // Registers one console command per alias; each passes all its arguments as the text,
            // so a bare command only switches channel.
            void Channel(string channel, string help, params string[] names)
            {
                foreach (var name in names)
                    new Terminal.ConsoleCommand(name, help,
                        args => { Send(channel, args.ArgsAll); },
                        optionsFetcher: null);
            }
            Channel("global", "[text] - Global chat: the whole realm (and its Discord)", "1", "global", "s", "sh", "shout");
            Channel("trade", "[text] - Trade chat: buying and selling, the whole realm", "2", "t");
            Channel("zone", "[text] - Zone chat: everyone in your zone (Meadows, Black Forest...)", "3", "z", "zone");
            Channel("say", "[text] - say: players close by", "say");
            Channel("guild", "[text] - guild chat", "g", "gu", "guild");
            Channel("officer", "[text] - officer chat (guild officers)", "o", "officer");
            Channel("party", "[text] - party chat (your group in a raid)", "p", "party");
            Channel("raid", "[text] - raid chat (the whole raid)", "raid", "ra");
            foreach (var name in new[] { "w", "whisper", "tell" })
                new Terminal.ConsoleCommand(name, "<name> [text] - whisper to a player anywhere on the realm",
                    args =>
                    {
                        if (args.Length < 2) { Notice("Usage: /w <name> <text>"); return; }
                        // args[0] is the command and args[1] the name; the rest is joined as text.
                        // Example: "/w Bob hi there" has 4 args, giving target Bob and text "hi
                        // there", while "/w Bob" makes whisper to Bob the input channel.
                        Send("whisper", args.Length > 2 ? string.Join(" ", args.Args.Skip(2).ToArray()) : "", args[1]);
                    });
            foreach (var name in new[] { "r", "reply" })
                new Terminal.ConsoleCommand(name, "[text] - answer the last whisper",
                    args =>
                    {
                        if (string.IsNullOrEmpty(LastWhisperFrom)) { Notice("Nobody has whispered to you yet."); return; }
                        // Replies use LastWhisperFrom as the target, even when input is set to
                        // another whisper target.
                        Send("whisper", args.ArgsAll, LastWhisperFrom);
                    });
            new Terminal.ConsoleCommand("join", "<global|trade|zone|lfg> - join a chat channel you left",
                args => { if (args.Length < 2) Notice("Usage: /join <global|trade|zone|lfg>"); else Op("join", args[1]); });
            new Terminal.ConsoleCommand("leave", "[channel] - leave your party, or a chat channel (global, trade, zone, lfg)",
                args =>
                {
                    // An optional channel name leaves that channel on the server. No argument or
                    // any other word leaves the party, and its error is shown in party chat.
                    var ch = args.Length >= 2 ? ChatChannels.Parse(args[1]) : null;
                    if (ch != null && ChatChannels.IsOptional(ch)) { Op("leave", ch); return; }
                    string err = Party.PartyManager.Leave();
                    if (!string.IsNullOrEmpty(err)) Party.PartyChat.Show(null, err, "#7fd4ff");
                });
            // With no name, it lists the ignores from the last server state, or says nobody is
            // ignored when there is no state.
            new Terminal.ConsoleCommand("ignore", "[name] - never see a player's chat (no name: your ignore list)",
                args => { if (args.Length < 2) Notice(State?.Ignores is { Length: > 0 } list ? "Ignored: " + string.Join(", ", list) : "You ignore nobody. /ignore <name>"); else Op("ignore", args[1]); });
            new Terminal.ConsoleCommand("unignore", "<name> - see a player's chat again",
                args => { if (args.Length < 2) Notice("Usage: /unignore <name>"); else Op("unignore", args[1]); });
            // Passes all arguments as one string, so the minutes and the reason reach the server
            // together.
            new Terminal.ConsoleCommand("mute", "<name> [minutes|perm] [reason] - mute a player's chat (realm admins)",
                args => { if (args.Length < 2) Notice("Usage: /mute <name> [minutes|perm] [reason]"); else Op("mute", args.ArgsAll); });
            new Terminal.ConsoleCommand("unmute", "<name> - unmute a player (realm admins)",
                args => { if (args.Length < 2) Notice("Usage: /unmute <name>"); else Op("unmute", args[1]); });
            new Terminal.ConsoleCommand("mutes", "- who is muted (realm admins)", args => { Op("mutes"); });
            // GM and road commands are registered here too, so they exist only after
            // RegisterCommands runs.
            Server.GmClient.RegisterCommands();
            Server.GmRoads.RegisterCommands();
            // The reply text from SetTabCommand is shown as a system notice.
            new Terminal.ConsoleCommand("chattab", "<general|global|trade|zone|guild|party|whispers|custom> [channels] - pick a chat tab; custom global,trade sets the Custom tab",
                args => { if (args.Length < 2) Notice("Usage: /chattab <tab>  ·  /chattab custom global,trade,guild"); else Notice(UI.ChatWindow.SetTabCommand(args[1], args.Length > 2 ? args[2] : null)); });
        }
    }
}
