/*
 * Runs the realm's side of chat. Client requests arrive over two routed calls that Tick registers.
 * Handle and HandleOp check them against feature switches, mutes, left channels, ignores and
 * per-channel send limits, and Deliver sends each recipient one line. Per-player preferences and
 * mutes live in a per-world store, which is loaded when the world name changes and saved after
 * each change. Tick also checks who is online every three seconds, so fresh logins get their state
 * and changed Discord tags go out. Global lines queue in a bounded outbox that a bot reads through
 * Since, and FromDiscord pushes bridged lines the other way. A Harmony prefix on the routed-call
 * receiver drops chat packets that claim another sender, drops shouts, and drops the game's own
 * chat from muted players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.Server;
using ValheimMMO.Server.Visit;
using ValheimMMO.World;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Chat channels run on the realm: global, trade, zone, guild, officer and whispers, plus the Discord bridge.
    /// Every client rule is enforced HERE too: ignore, /leave, spam limits, links off, mutes.
    /// </summary>
    [HarmonyPatch]
    public static class ChatServer
    {
        /// <summary>
        /// The server registers and receives ReqRpc and OpRpc; it only sends MsgRpc, StateRpc and
        /// TagsRpc to clients. ReqHash and OpHash further down hash the same literal text, so a
        /// rename here must be made there too.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_ChatReq";
        public const string OpRpc = "ValheimMMO_ChatOp";
        public const string MsgRpc = "ValheimMMO_ChatMsg";
        public const string StateRpc = "ValheimMMO_ChatState";
        public const string TagsRpc = "ValheimMMO_ChatTags";

        /// <summary>How many characters each player may ignore.</summary>
        public const int MaxIgnores = 50;

        /// <summary>The same line again within this many seconds is dropped.</summary>
        const float DuplicateSeconds = 20f;

        /// <summary>
        /// ASCII letters only, 3 to 16 of them. "Bob" passes, while "Bo" and "Bob2" fail. Ignore
        /// and mute targets are checked with it.
        /// </summary>
        static readonly Regex NameRule = new Regex("^[A-Za-z]{3,16}$");

        /// <summary>
        /// Both stay null until Bind runs; until then BridgeOn reads as on and AllowLinks as off.
        /// </summary>
        static ConfigEntry<bool> _bridge;
        static ConfigEntry<bool> _allowLinks;

        /// <summary>Spam limits: how often one character may send on one channel.</summary>
        static readonly Dictionary<string, KeyValuePair<float, int>> Limits =
            new Dictionary<string, KeyValuePair<float, int>>
            {
                ["global"] = new KeyValuePair<float, int>(3f, 8),
                ["trade"] = new KeyValuePair<float, int>(10f, 4),
                ["zone"] = new KeyValuePair<float, int>(2f, 12),
                ["guild"] = new KeyValuePair<float, int>(0.5f, 30),
                ["officer"] = new KeyValuePair<float, int>(0.5f, 30),
                ["whisper"] = new KeyValuePair<float, int>(0.5f, 30),
            };

        /// <summary>
        /// While this is null, chat counts as not running: the handlers return early and the admin
        /// entry points throw.
        /// </summary>
        static ChatStore _store;
        static string _world;
        /// <summary>
        /// The routed-call instance the handlers were registered on. A new instance from the game
        /// fails the reference check in Tick, so the handlers are registered again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Game time before which Tick skips the presence pass.
        /// </summary>
        static float _nextPresence;

        /// <summary>Who was online at the last presence check, so a fresh login gets its state at once.</summary>
        static HashSet<string> _online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>character -> Discord name for everyone online, as last pushed.</summary>
        static string _tagsJson = "{}";

        /// <summary>
        /// Needs both a server and a loaded store, so it stays false on clients and before the
        /// first world name is seen.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _store != null;
        /// <summary>
        /// Treats a missing config entry as on, so the bridge works before Bind.
        /// </summary>
        public static bool BridgeOn => _bridge == null || _bridge.Value;
        static bool AllowLinks => _allowLinks != null && _allowLinks.Value;

        /// <summary>Every server-side mute.</summary>
        public static IEnumerable<ChatMute> Mutes => _store?.Mutes ?? Enumerable.Empty<ChatMute>();

        /// <summary>Every line delivered lately, in the form to|channel|from|text|extra|tag.</summary>
        public static readonly List<string> Delivered = new List<string>();

        /// <summary>
        /// Registers the two server settings; the properties above fall back to defaults until this
        /// runs.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _bridge = ServerConfig.Bind(config, "ChatServer", "DiscordBridge", true,
                "Server: share Global chat with the realm's Discord (the portal relays it for the bot; Admin API chat_bridge switches it)");
            _allowLinks = ServerConfig.Bind(config, "ChatServer", "AllowLinks", false,
                "Server: allow web addresses in chat (off: they show as [link removed])");
        }

        // ---------- lifecycle ----------

        public static void Tick()
        {
            // Clients, and servers without a routed-call instance yet, do nothing. State is
            // dropped only once ZNet is gone entirely, so the next world loads fresh with empty
            // send limits.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { _store = null; _world = null; _registeredOn = null; _online.Clear(); ResetLimits(); }
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string, string>(ReqRpc, RPC_Request);
                _registeredOn.Register<string, string>(OpRpc, RPC_Op);
            }

            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            // A new world name swaps in that world's store, so earlier mutes and preferences stop
            // applying.
            if (_world != world)
            {
                _world = world;
                _store = JsonStore.Load<ChatStore>(JsonStore.PathFor("chat", world), "Chat");
                Plugin.Log.LogInfo($"Chat: {_store.Mutes.Count} mutes, {_store.Players.Count} players' settings loaded for world {world}");
            }
            // The rest runs at most once every three seconds of game time.
            if (Time.time < _nextPresence) return;
            _nextPresence = Time.time + 3f;

            HashSet<string> now = ServerPlayers.OnlineNames();
            // Only names absent from the previous set get their state. With a previous set of {A,
            // B} and a current set of {B, C}, only C is pushed. The set is then replaced.
            foreach (string joined in now.Where(n => !_online.Contains(n))) PushTo(joined); // a fresh login needs its state at once
            _online = now;

            // The tags are resent to everyone only when the serialized text changes; the sorted
            // dictionary keeps equal content as an identical string.
            string tags = TagsJson(now);
            if (tags != _tagsJson)
            {
                _tagsJson = tags;
                foreach (string n in now) ServerPlayers.Send(n, TagsRpc, tags);
            }

            // Expired mutes are pruned, and the store is saved only when something was removed.
            if (_store.Mutes.RemoveAll(m => m.Until <= ServerPlayers.Now) > 0) Save();
        }

        /// <summary>
        /// Does nothing without both a store and a world name.
        /// </summary>
        static void Save() { if (_store != null && _world != null) JsonStore.Save(JsonStore.PathFor("chat", _world), _store); }

        /// <summary>
        /// Linear search by ServerPlayers.Same. With create set and a store present, a missing
        /// entry is added with Owner set to the given name; otherwise a missing entry gives null.
        /// </summary>
        static ChatPrefs PrefsOf(string name, bool create = false)
        {
            ChatPrefs prefs = _store?.Players.FirstOrDefault(p => ServerPlayers.Same(p.Owner, name));
            if (prefs == null && create && _store != null) _store.Players.Add(prefs = new ChatPrefs { Owner = name });
            return prefs;
        }

        /// <summary>
        /// Channel ids compare case-insensitively; a player with no preferences has never left
        /// anything.
        /// </summary>
        public static bool HasLeft(string name, string channel)
        {
            ChatPrefs p = PrefsOf(name);
            return p != null && p.Left.Any(c => string.Equals(c, channel, StringComparison.OrdinalIgnoreCase));
        }

        public static bool Ignores(string listener, string speaker)
        {
            ChatPrefs p = PrefsOf(listener);
            return p != null && p.Ignores.Any(n => ServerPlayers.Same(n, speaker));
        }

        /// <summary>
        /// Takes the account from the character record first, otherwise from the online peer. An
        /// offline name, or the server's own peer, gives "", and then mutes can match only by name.
        /// </summary>
        static string AccountOfName(string name)
        {
            string a = CharacterServer.ByName(name)?.Account;
            if (!string.IsNullOrEmpty(a)) return a;
            long peer = ServerPlayers.PeerOf(name);
            return peer == 0L || peer == ZNet.GetUID() ? "" : CharacterServer.AccountOf(peer) ?? "";
        }

        /// <summary>
        /// Returns the first unexpired mute that matches by name, or by account when the account is
        /// known. A mute on one character therefore also silences other characters on the same
        /// account.
        /// </summary>
        public static ChatMute MuteOf(string name, string account = null)
        {
            if (_store == null) return null;
            long now = ServerPlayers.Now;
            account = account ?? AccountOfName(name);
            return _store.Mutes.FirstOrDefault(m => m.Until > now
                && (ServerPlayers.Same(m.Name, name) || (!string.IsNullOrEmpty(account) && m.Account == account)));
        }

        public static bool IsMuted(string name) => MuteOf(name) != null;
        public static bool AccountMuted(string account) => _store != null && !string.IsNullOrEmpty(account)
            && _store.Mutes.Any(m => m.Until > ServerPlayers.Now && m.Account == account);

        /// <summary>
        /// Rounds up to whole minutes. With 61 seconds left, (61 + 59) / 60 = 2, and the result is
        /// never below 1. An Until of long.MaxValue means permanent.
        /// </summary>
        static string MutedLine(ChatMute m) => m.Until == long.MaxValue ? "You are muted."
            : $"You are muted for {Math.Max(1L, (m.Until - ServerPlayers.Now + 59L) / 60L)} more minute(s).";

        /// <summary>The zone a character is in RIGHT now (or ""), from where their character stands.</summary>
        public static string ZoneOf(string name)
        {
            // The host uses its local player's position. A remote peer starts from its reference
            // position, which is replaced by the character object's position when one is found.
            // The biome then maps to a zone name, or to the biome's own name if no zone exists.
            long peer = ServerPlayers.PeerOf(name);
            if (peer == 0L || WorldGenerator.instance == null) return "";
            Vector3 pos;
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null) pos = Player.m_localPlayer.transform.position;
            else
            {
                ZNetPeer np = ZNet.instance.GetPeer(peer);
                if (np == null) return "";
                pos = np.m_refPos;
                ZDO z = !np.m_characterID.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(np.m_characterID) : null;
                if (z != null) pos = z.GetPosition();
            }
            Heightmap.Biome b = WorldGenerator.instance.GetBiome(pos.x, pos.z);
            return Zones.ForBiome(b)?.Name ?? b.ToString();
        }

        // ---------- the limits ----------

        static readonly Dictionary<string, List<float>> Sent = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed "name|channel". Holds the time and text of the last accepted line, for the
        /// duplicate check.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<float, string>> LastText = new Dictionary<string, KeyValuePair<float, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One character on one channel: nothing faster than <paramref name="gap"/>, at most <paramref name="perMinute"/> a minute.</summary>
        static bool Allow(string key, float gap, int perMinute)
        {
            // Uses real time with a sliding 60-second window. With global's limits (3 s, 8 a
            // minute), a send 2 s after the previous one is refused, and so is a ninth inside a
            // minute. Refused attempts are not recorded. Past 5000 keys, the whole table is
            // cleared.
            float now = Time.realtimeSinceStartup;
            if (!Sent.TryGetValue(key, out List<float> times)) Sent[key] = times = new List<float>();
            times.RemoveAll(t => now - t > 60f);
            if (times.Count >= perMinute || (times.Count > 0 && now - times[times.Count - 1] < gap)) return false;
            times.Add(now);
            if (Sent.Count > 5000) Sent.Clear();
            return true;
        }

        /// <summary>
        /// Forgets all rate and duplicate history, for players and the bridge alike.
        /// </summary>
        public static void ResetLimits() { Sent.Clear(); LastText.Clear(); }

        // ---------- client -> server ----------

        /// <summary>Routed-call codes of the chat requests and of the game's own chat calls.</summary>
        static readonly int ReqHash = StringExtensionMethods.GetStableHashCode("ValheimMMO_ChatReq"),
            OpHash = StringExtensionMethods.GetStableHashCode("ValheimMMO_ChatOp"),
            SayHash = StringExtensionMethods.GetStableHashCode("Say"),
            ChatMessageHash = StringExtensionMethods.GetStableHashCode("ChatMessage");

        /// <summary>
        /// Unknown senders are dropped silently. Errors and refusals go back to the sender as a
        /// system line.
        /// </summary>
        static void RPC_Request(long sender, string channel, string text, string target)
        {
            if (_store == null) return;
            string me = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me)) return;
            string issue;
            try { issue = Handle(me, channel, text, target); }
            catch (Exception e) { issue = "Chat error: " + e.Message; Plugin.Log.LogError(e); }
            if (!string.IsNullOrEmpty(issue)) Tell(me, issue);
        }

        /// <summary>Returns why a line could not be sent (null = delivered, or there is nothing to send).</summary>
        public static string Handle(string me, string channel, string text, string target)
        {
            // Order of checks: channel, feature switch, cleaning, mute, left channel, recipients,
            // duplicate and rate limits, then delivery. A line that cleans to empty returns null
            // before the mute check, so the sender hears nothing back.
            if (_store == null) return "Chat is not ready yet.";
            ChatChannels.Def def = ChatChannels.Get(channel);
            // The lfg channel is refused here, as is any channel without the Server flag.
            if (def == null || !def.Server || def.Id == "lfg") return "Unknown chat channel '" + channel + "'.";
            string ch = def.Id;

            if (ch == "global" && !FeatureSwitches.GlobalChat) return FeatureSwitches.Off("The Global channel");
            if (ch == "trade" && !FeatureSwitches.TradeChat) return FeatureSwitches.Off("The Trade channel");
            if (ch == "zone" && !FeatureSwitches.ZoneChat) return FeatureSwitches.Off("The Zone channel");
            if (ch == "whisper" && !FeatureSwitches.Whisper) return FeatureSwitches.Off("Whispering");

            // Cleaned text is capped at 255 characters, with links kept only when AllowLinks is
            // set.
            string msg = ChatChannels.Clean(text, AllowLinks, 255);
            if (msg.Length == 0) return null;

            ChatMute mute = MuteOf(me);
            if (mute != null) return MutedLine(mute);
            // Only optional channels can be left, so this check is skipped for guild, officer and
            // whisper.
            if (def.Optional && HasLeft(me, ch)) return "You left [" + def.Label + "]. Type /join " + ch + " to talk there again.";

            IEnumerable<string> targets = Enumerable.Empty<string>();
            string extra = "";
            Guild guild = null;
            // One snapshot of online names serves the target filters below.
            HashSet<string> online = ServerPlayers.OnlineNames();
            switch (ch)
            {
                case "global":
                case "trade":
                    // Lazy: the filter runs during the delivery loop, after the limits have
                    // passed.
                    targets = online.Where(n => !HasLeft(n, ch));
                    break;
                case "zone":
                    extra = ZoneOf(me);
                    if (extra.Length == 0) return "You are not in a zone.";
                    // Each listener's zone is looked up on its own and compared by name with the
                    // sender's.
                    targets = online.Where(n => !HasLeft(n, ch) && ZoneOf(n) == extra);
                    break;
                case "guild":
                case "officer":
                    guild = GuildServer.GuildOf(me);
                    // A visitor to this realm with no guild here speaks to its home guild through
                    // VisitChat, before any limits are applied.
                    if (guild == null && ch == "guild" && GuildServer.VisitGuildName(me) != null)
                        return VisitChat.GuildSay(me, msg); // a visitor's own guild over the link: they hold no membership here
                    if (guild == null) return "You are not in a guild.";
                    GuildMember author = guild.Find(me);
                    if (ch == "officer" && !GuildServer.Can(guild, author, GuildPerm.OfficerChatWrite))
                        return "Your rank can't talk in officer chat.";
                    // The rate-limit and duplicate key is built after this, so it uses the guild's
                    // spelling of the name.
                    me = author.Name; // the recorded name, so the client can tell the messages are its own
                    // Guild chat reaches every online member. Officer chat reaches only online
                    // members whose rank has read permission.
                    targets = guild.Members.Where(m => online.Contains(m.Name)
                        && (ch == "guild" || GuildServer.Can(guild, m, GuildPerm.OfficerChatRead)))
                        .Select(m => m.Name);
                    break;
                case "whisper":
                    target = (target ?? "").Trim();
                    if (target.Length == 0) return "Whisper to whom? /w <name> <text>";
                    // An '@' after the first character sends the whisper to a partner realm. "@x"
                    // has it at index 0 and falls through to the local lookup.
                    if (target.IndexOf('@') > 0) return VisitChat.Whisper(me, target, msg); // a character of a partner realm
                    string named = online.FirstOrDefault(n => ServerPlayers.Same(n, target));
                    if (named == null) return "No player named '" + ChatChannels.Clean(target, true, 16) + "' is playing.";
                    if (ServerPlayers.Same(named, me)) return "You can't whisper to yourself.";
                    // The refusal names the listener and says they are ignoring the sender.
                    if (Ignores(named, me)) return named + " is ignoring you.";
                    if (StreamerMode.Blocks(named, me)) return named + " isn't accepting whispers right now.";
                    extra = named;
                    break;
            }

            // Each channel has a gap and a per-minute cap; trade, for example, needs 10 s between
            // lines and allows at most 4 a minute.
            KeyValuePair<float, int> limit = Limits[ch];
            string key = me + "|" + ch;
            // The duplicate check runs before Allow, so a repeat uses no rate slot. The same text
            // at 0 s and 15 s: the second is refused. At 25 s it may go through.
            if (LastText.TryGetValue(key, out KeyValuePair<float, string> prev) && prev.Value == msg
                && Time.realtimeSinceStartup - prev.Key < DuplicateSeconds) return "You just said that.";
            if (!Allow(key, limit.Key, limit.Value)) return "You are sending messages too quickly in [" + def.Label + "]. Wait a moment.";
            // Recorded only once the line is accepted.
            LastText[key] = new KeyValuePair<float, string>(Time.realtimeSinceStartup, msg);
            if (LastText.Count > 5000) LastText.Clear();

            // A whisper makes two deliveries. The recipient's copy has extra "from". The sender's
            // echo carries the target as its from field and extra "to".
            if (ch == "whisper")
            {
                Deliver(extra, ch, me, msg, "from");
                Deliver(me, ch, extra, msg, "to");
                return null;
            }
            // Other listeners who ignore the speaker get nothing; the speaker's own copy skips the
            // ignore check.
            foreach (string to in targets)
                if (ServerPlayers.Same(to, me) || !Ignores(to, me)) Deliver(to, ch, me, msg, extra);

            // Guild lines are also forwarded through VisitChat. Global lines are queued for the
            // Discord bridge and sent out to partner realms.
            if (guild != null && ch == "guild") VisitChat.GuildOut(guild, me, msg);
            if (ch == "global")
            {
                Remember(me, msg);
                VisitChat.GlobalOut(me, msg);
            }
            return null;
        }

        /// <summary>One line down the wire: channel, from, text, extra and the sender's linked Discord name, for the bubble.</summary>
        internal static void Deliver(string to, string channel, string from, string text, string extra)
            => Deliver(to, channel, from, text, extra,
                channel == "system" || extra == "discord" ? "" : DiscordNameOf(from));

        /// <summary>The wire line, carrying the Discord name explicitly.</summary>
        internal static void Deliver(string to, string channel, string from, string text, string extra, string tag)
        {
            // A rolling log of the last 100 lines, with the oldest dropped first; every line is
            // logged here before it is sent.
            Delivered.Add(to + "|" + channel + "|" + from + "|" + text + "|" + extra + "|" + tag);
            if (Delivered.Count > 100) Delivered.RemoveAt(0);
            // A null from or extra goes out as "", so the client always receives five strings.
            ServerPlayers.Send(to, MsgRpc, channel, from ?? "", text, extra ?? "", tag);
        }

        /// <summary>The Discord name a character's account is linked under, or "".</summary>
        public static string DiscordNameOf(string character)
            => !string.IsNullOrEmpty(character) && DiscordLinkServer.ChatNameOf(character) is { } tag ? tag : "";

        /// <summary>character -> discord name for everyone online who has one (sent whenever the online set changes).</summary>
        static string TagsJson(HashSet<string> online)
        {
            // Case-insensitive and sorted, so the same tags always give the same JSON for the
            // change check in Tick.
            var tags = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in online) { string tag = DiscordNameOf(n); if (tag.Length > 0) tags[n] = tag; }
            return JsonConvert.SerializeObject(tags);
        }

        /// <summary>A line no one typed: the Server tab (login messages, ignore confirmations, mute notices).</summary>
        public static void Tell(string name, string text) => Deliver(name, "system", "", text, "");

        /// <summary>Everything besides talking: ignore, (un)mute, leave/join and the state request.</summary>
        static void RPC_Op(long sender, string op, string arg)
        {
            // The host's own peer counts as an admin, and so does any account that RealmRules
            // flags.
            if (_store == null) return;
            string me = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me)) return;
            bool admin = sender == ZNet.GetUID() || RealmRules.IsAdmin(CharacterServer.AccountOf(sender));
            string result;
            try { result = HandleOp(me, admin, op, arg); }
            catch (Exception e) { result = "Chat error: " + e.Message; Plugin.Log.LogError(e); }
            if (!string.IsNullOrEmpty(result)) Tell(me, result);
        }

        /// <summary>
        /// The argument is trimmed and refused past 200 characters. Every op shares one rate key
        /// (0.2 s, 30 a minute), and a refusal there returns null, so nothing is answered.
        /// </summary>
        public static string HandleOp(string me, bool admin, string op, string arg)
        {
            if (_store == null) return "Chat is not ready yet.";
            arg = (arg ?? "").Trim();
            if (arg.Length > Kept) return "That is too long.";
            if (!Allow(me + "|op", 0.2f, 30)) return null;

            switch (op ?? "")
            {
                case "state":
                    PushTo(me);
                    return null;

                case "ignore":
                    // The stored spelling comes from the character record if there is one, else
                    // from a matching online name, else as typed.
                    if (!NameRule.IsMatch(arg)) return "Character names are 3-16 letters.";
                    if (ServerPlayers.Same(arg, me)) return "You can't ignore yourself.";
                    {
                        ChatPrefs p = PrefsOf(me, true);
                        if (p.Ignores.Any(n => ServerPlayers.Same(n, arg))) return "You already ignore " + arg + ".";
                        // Capped at MaxIgnores entries per player.
                        if (p.Ignores.Count >= MaxIgnores) return $"Your ignore list is full ({MaxIgnores}).";
                        string stored = CharacterServer.ByName(arg)?.Name
                            ?? (ServerPlayers.OnlineNames().FirstOrDefault(n => ServerPlayers.Same(n, arg)) ?? arg);
                        p.Ignores.Add(stored);
                        Save();
                        PushTo(me);
                        return "You now ignore " + stored + ".";
                    }

                case "unignore":
                {
                    ChatPrefs p = PrefsOf(me);
                    // No name-rule check here, and every matching entry is removed.
                    if (p == null || p.Ignores.RemoveAll(n => ServerPlayers.Same(n, arg)) == 0) return "You don't ignore " + arg + ".";
                    Save();
                    PushTo(me);
                    return "You no longer ignore " + arg + ".";
                }

                case "leave":
                case "join":
                {
                    // Any existing entry is removed first and then added back for a leave, so the
                    // list holds at most one entry per channel. For a join, wasLeft means the
                    // player really had left.
                    string ch = ChatChannels.Parse(arg);
                    if (ch == null || !ChatChannels.IsOptional(ch)) return "Channels you can join or leave: global, trade, zone, lfg.";
                    ChatPrefs p = PrefsOf(me, true);
                    bool wasLeft = p.Left.RemoveAll(c => string.Equals(c, ch, StringComparison.OrdinalIgnoreCase)) > 0;
                    if (op == "leave") p.Left.Add(ch);
                    Save();
                    PushTo(me);
                    string label = ChatChannels.LabelOf(ch);
                    if (op == "leave") return wasLeft ? "You already left [" + label + "]." : "You left [" + label + "]. /join " + ch + " to come back.";
                    return wasLeft ? "You joined [" + label + "]." : "You are in [" + label + "].";
                }

                case "mute":
                    if (!admin) return "Only realm admins can mute.";
                    {
                        // Splits into at most three parts, so the reason keeps its spaces. "Bob 30
                        // spam links" gives 30 minutes with reason "spam links". "Bob perm" gives
                        // -1, "Bob 0" becomes 60, and a negative number acts as permanent in Mute.
                        string[] a = arg.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                        if (a.Length == 0) return "Usage: /mute <name> [minutes|perm] [reason]";
                        // "name [minutes|perm] [reason]": an hour by default
                        int minutes = 60;
                        if (a.Length > 1 && a[1].Equals("perm", StringComparison.OrdinalIgnoreCase)) minutes = -1;
                        else if (a.Length > 1 && !int.TryParse(a[1], out minutes)) return "Minutes must be a whole number (or perm).";
                        if (minutes == 0) minutes = 60;
                        return Mute(a[0], minutes, a.Length > 2 ? a[2] : "", me);
                    }

                case "unmute":
                    if (!admin) return "Only realm admins can unmute.";
                    // Zero minutes is Mute's unmute.
                    return Mute(arg, 0, "", me);

                case "mutes":
                    if (!admin) return "Only realm admins can see mutes.";
                    // Only unexpired mutes are listed. Permanent ones show the name alone, and
                    // timed ones show minutes rounded up.
                    string[] muted = _store.Mutes.Where(m => m.Until > ServerPlayers.Now)
                        .Select(m => m.Until == long.MaxValue ? m.Name : $"{m.Name} ({(m.Until - ServerPlayers.Now + 59L) / 60L} min)").ToArray();
                    return muted.Length == 0 ? "Nobody is muted." : "Muted: " + string.Join(", ", muted);
            }
            return "Unknown chat command '" + op + "'.";
        }

        /// <summary>minutes: 0 = unmute, negative = until unmuted, otherwise the period (clamped to a year).</summary>
        public static string Mute(string name, int minutes, string reason, string by)
        {
            // Reports bad input by throwing; through HandleOp, RPC_Op turns the exception into a
            // system line.
            if (_store == null) throw new InvalidOperationException("chat is not running");
            name = (name ?? "").Trim();
            if (!NameRule.IsMatch(name)) throw new ArgumentException("character names are 3-16 letters");
            string account = AccountOfName(name);
            string display = CharacterServer.ByName(name)?.Name ?? name;
            reason = ChatChannels.Clean(reason, true, 120);
            // Every mute matching the name or the account is removed first, so one entry per
            // target remains. "had" counts the removed entries.
            int had = _store.Mutes.RemoveAll(m => ServerPlayers.Same(m.Name, name) || (!string.IsNullOrEmpty(account) && m.Account == account));
            if (minutes == 0)
            {
                Save();
                Plugin.Log.LogInfo($"Chat: {display} unmuted by {by}");
                if (had > 0) { Tell(display, "You are no longer muted."); PushTo(display); }
                return had > 0 ? display + " is no longer muted." : display + " was not muted.";
            }
            // Minutes are capped at 525600, which is 365 days. Multiplying by 60 keeps Until in
            // the same seconds as ServerPlayers.Now, which MutedLine divides back into minutes.
            long until = minutes < 0 ? long.MaxValue : ServerPlayers.Now + (long)Math.Min(minutes, 525600) * 60L;
            _store.Mutes.Add(new ChatMute { Name = display, Account = account ?? "", By = by ?? "", Reason = reason, At = ServerPlayers.Now, Until = until });
            Save();
            Plugin.Log.LogInfo($"Chat: {display} muted by {by} for {(minutes < 0 ? "ever" : minutes + " min")} ({reason})");
            Tell(display, (minutes < 0 ? "You have been muted by a moderator" : $"You have been muted for {minutes} minute(s) by a moderator")
                + (reason.Length > 0 ? ": " + reason : "."));
            PushTo(display);
            return minutes < 0 ? display + " is muted until unmuted." : $"{display} is muted for {minutes} minute(s).";
        }

        /// <summary>Wiped along with the character (preferences mean nothing for a name that comes back as someone else).</summary>
        public static void Forget(string name)
        {
            // Removes the character's own preferences and takes its name off everyone's ignore
            // list, saving once if anything changed.
            if (_store == null || string.IsNullOrEmpty(name)) return;
            int n = _store.Players.RemoveAll(p => ServerPlayers.Same(p.Owner, name));
            foreach (ChatPrefs p in _store.Players) n += p.Ignores.RemoveAll(ig => ServerPlayers.Same(ig, name));
            if (n > 0) Save();
        }

        /// <summary>One character's chat state: ignores, left channels, mute and the bridge switch.</summary>
        public static ChatStateView View(string name)
        {
            // MutedUntil is 0 when there is no active mute.
            ChatPrefs p = PrefsOf(name);
            ChatMute m = MuteOf(name);
            return new ChatStateView
            {
                Ignores = p != null ? p.Ignores.ToArray() : new string[0],
                Left = p != null ? p.Left.ToArray() : new string[0],
                MutedUntil = m != null ? m.Until : 0L,
                Bridge = BridgeOn
            };
        }

        static void PushTo(string name)
        {
            // Offline names are skipped. The state JSON goes first, then the last tag set computed
            // by Tick.
            if (ServerPlayers.PeerOf(name) == 0L) return;
            ServerPlayers.Send(name, StateRpc, JsonConvert.SerializeObject(View(name)));
            ServerPlayers.Send(name, TagsRpc, _tagsJson);
        }

        /// <summary>Everyone online's Discord tags right now.</summary>
        public static string TagsNow() => TagsJson(ServerPlayers.OnlineNames());

        // ---------- server -> Discord ----------

        static readonly List<BridgeMessage> Outbox = new List<BridgeMessage>();
        /// <summary>
        /// Ids start at 1, so a head of 0 means nothing has been queued in this run.
        /// </summary>
        static long _nextId = 1;
        /// <summary>Marks this run: a restart resets the message counter, so the bot can tell its cursor is stale.</summary>
        public static readonly long Boot = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Also caps HandleOp's argument length, a poll's limit and the length of bridged Discord
        /// text.
        /// </summary>
        const int Kept = 200;

        /// <summary>
        /// Nothing is queued while the bridge is off. Level and class come from the character
        /// record, falling back to the guild member entry.
        /// </summary>
        static void Remember(string name, string text)
        {
            if (!BridgeOn) return;
            CharacterServer.Record c = CharacterServer.ByName(name);
            int level = c?.Level ?? GuildServer.GuildOf(name)?.Find(name)?.Level ?? 0;
            string classId = c?.ClassId ?? GuildServer.GuildOf(name)?.Find(name)?.ClassId ?? "";
            Outbox.Add(new BridgeMessage
            {
                Id = _nextId++,
                At = ServerPlayers.Now,
                Name = name,
                Level = level,
                ClassId = classId,
                Gm = c != null && c.Gm,
                ClassName = ClassRegistry.Get(classId)?.Name ?? "",
                Text = ChatChannels.PlainLinks(text) // the bridge puts Discord markdown back, so [...] would be literal text there
            });
            // Past 200 entries the oldest is dropped; ids keep rising, so a stale cursor just gets
            // what is still kept.
            if (Outbox.Count > Kept) Outbox.RemoveAt(0);
        }

        /// <summary>The bot's poll: everything after <paramref name="after"/> (exclusive), the run's mark, and the switch.</summary>
        public static object Since(long after, long boot, int limit)
        {
            // head is the last id issued. If a bot holds cursor 150 from an earlier run, a
            // different boot mark resets it to 0, and messages from id 1 come back. A negative
            // cursor returns no messages, only head and the mark. The limit is clamped to 1
            // through 200.
            long head = _nextId - 1;
            if (boot != Boot) after = after < 0 ? -1 : 0; // a realm that restarted is read from its start, not skipped to an empty cursor
            BridgeMessage[] take = after < 0 || !BridgeOn ? new BridgeMessage[0]
                : Outbox.Where(m => m.Id > after).Take(Mathf.Clamp(limit, 1, Kept)).ToArray();
            return new { boot = Boot, head, on = BridgeOn, messages = take };
        }

        /// <summary>
        /// Acts only when the value actually changes; a null argument just reports the current
        /// state.
        /// </summary>
        public static object SetBridge(bool? on, string by)
        {
            if (on != null && _bridge != null && _bridge.Value != on.Value)
            {
                _bridge.Value = on.Value;
                // Turning the bridge off empties the outbox, so the bot can't fetch lines said
                // while it was on.
                if (!on.Value) Outbox.Clear();
                Plugin.Log.LogInfo($"Chat: Discord bridge {(on.Value ? "on" : "off")} ({by})");
                // every online player gets the new switch
                foreach (string n in ServerPlayers.OnlineNames()) PushTo(n);
            }
            return new { on = BridgeOn };
        }

        /// <summary>A Discord member's line enters the game as Global, like anything else said on the realm.
        /// The name is sanitized for a chat bubble.</summary>
        public static int FromDiscord(string name, string text, string account)
        {
            // Refusals are thrown, never returned.
            if (!Active) throw new InvalidOperationException("no world running");
            if (!BridgeOn) throw new InvalidOperationException("the Discord bridge is off");
            name = ChatChannels.CleanName(name);
            text = ChatChannels.Clean(text, AllowLinks, Kept);
            if (text.Length == 0) throw new ArgumentException("empty message");
            // a muted or banned account can't speak through the bridge either
            if (!string.IsNullOrEmpty(account) && (AccountMuted(account) || ZNet.instance.Banned.Contains(account)))
                throw new InvalidOperationException("that account is muted or banned on the realm");
            // Two limits apply. The whole bridge may send 40 lines a minute with no gap. Each
            // Discord member needs 2 s between lines and may send 10 a minute. These keys share
            // one table with the players' keys.
            if (!Allow("discord", 0f, 40)) throw new InvalidOperationException("the bridge is sending too fast");
            if (!Allow("discord|" + name, 2f, 10)) throw new InvalidOperationException("that member is sending too fast");
            // Marked with extra "discord", so Deliver attaches no tag. Listeners who left Global
            // are skipped, and the return value counts the players reached.
            int reached = 0;
            foreach (string n in ServerPlayers.OnlineNames().Where(o => !HasLeft(o, "global")))
            {
                Deliver(n, "global", name, text, "discord");
                reached++;
            }
            Plugin.Log.LogInfo($"Chat: Discord -> Global from {name} ({text.Length} chars) to {reached} players");
            return reached;
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyPrefix]
        static bool ZRoutedRpc_RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
        {
            // Returning true lets the game's own receiver run, and returning false drops the
            // packet.
            if (_store == null || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return true; // world not up: ordinary receive
            // The position is restored in finally, so the game's receiver reads the packet from
            // the same point whatever happens here.
            int pos = pkg.GetPos();
            try
            {
                // The header fields are read in order; only the claimed sender and the method code
                // are used.
                pkg.ReadLong();                       // message id
                long claimed = pkg.ReadLong();        // UID the packet claims to come from
                pkg.ReadLong();
                pkg.ReadZDOID();
                int method = pkg.ReadInt();

                if (method != ReqHash && method != OpHash && method != SayHash && method != ChatMessageHash) return true;
                // The connection is matched to its peer by its rpc object.
                ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
                if (peer == null) return true;        // a peer that has not handshaken yet
                // This check covers all four chat methods, the game's own included.
                if (peer.m_uid != claimed)
                {
                    Plugin.Log.LogWarning($"Chat: dropped a chat message from {peer.m_playerName} that claimed another sender");
                    return false;
                }
                if (method == ChatMessageHash)
                {
                    // the message type follows the position: 0 = whisper, 2 = shout, 3 = ping
                    ZPackage wrapped = pkg.ReadPackage();
                    // The wrapped package holds a position and then a message type; only the type
                    // is used.
                    wrapped.ReadVector3();
                    int channel = wrapped.ReadInt();
                    if (channel == 2) return false;     // shouts are not part of this game
                    if (channel == 0) return true;      // whisper: private by nature
                }
                // The game's Say and ChatMessage calls are blocked for muted players, looked up by
                // peer name. The two custom calls pass on to their handlers, which check mutes
                // themselves.
                if (method == SayHash || method == ChatMessageHash) return !IsMuted(peer.m_playerName);
                return true;
            }
            catch (Exception) { return true; }          // an unreadable packet is not ours: vanilla decides
            finally { pkg.SetPos(pos); }                // the base receiver reads the same stream from the start
        }
    }
}
