using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
    /// <summary>
    /// DiscordLinkServer — Discord linking, server side.
    ///
    /// It never talks to Discord. The realm's website does, and syncs with it over HTTP
    /// (AdminSync): the website reports who is linked, who is in voice and the voice channel
    /// links; the server answers with its online players' preferences, the party/guild groups
    /// and the pending move requests.
    ///
    /// What it knows, for the website to tell Discord:
    ///   - who is online and who is linked, by account;
    ///   - the party/guild groups, with their voice channel links;
    ///   - who is in a voice channel on Discord right now;
    ///   - move requests: "put this member in that channel", answered with the reason.
    ///
    /// Discord cannot pull a member into voice; it can only move someone who is already in one
    /// of the server's voice channels. So a move request is only queued for a player who is in
    /// voice, and the answer is honest: done, not in voice, already there, can't.
    ///
    /// Preferences and links are account-keyed, not character-keyed.
    ///
    /// Privacy: the Discord name reaches the friends dialog only when the player has turned
    /// "show name" on, and chat only when the player has turned "Show Discord name in chat" on.
    /// </summary>
    public static class DiscordLinkServer
    {
        // The hub's groups link to Discord VOICE channels. The url must be Discord's own
        // (discord.com/channels/{server}/{channel}), and the pattern below keeps anything else out.
        private static readonly Regex ChannelUrl = new Regex(@"^https://discord\.com/channels/\d{5,25}/\d{5,25}$");
        /// <summary>
        /// Both kinds of group key must pass this, whether built here or reported by the website. A
        /// voiceKey or channel key that fails is dropped.
        /// </summary>
        private static readonly Regex KeyRule = new Regex(@"^(party|guild)-[a-z0-9]{1,40}$");
        private static readonly Regex AccountRule = new Regex(@"^[A-Za-z0-9_:\-./]{3,80}$");

        private static Dictionary<string, LinkInfo> _links = new Dictionary<string, LinkInfo>();
        /// <summary>
        /// Unlike _links, this survives each report, so offline linked players can still be found.
        /// </summary>
        private static readonly Dictionary<string, LinkInfo> SeenLinked = new Dictionary<string, LinkInfo>();
        private static Dictionary<string, Channel> _channels = new Dictionary<string, Channel>();
        private static List<Group> _groups = new List<Group>();
        private static readonly List<Move> Moves = new List<Move>();
        /// <summary>
        /// Starting far in the past keeps Known false until the first report that carries links.
        /// </summary>
        private static float _portalAt = -1000f;
        private const int MaxSeen = 20000;
        private static int _nextMoveId = 1;
        private static int _nextParty = 1;
        /// <summary>
        /// Six hex characters, new on every start, that keep party keys from different runs apart.
        /// </summary>
        private static readonly string Boot =
            Guid.NewGuid().ToString("N").Substring(0, 6);

        private class LinkInfo
        {
            public bool Linked;
            public bool Member;
            public bool InVoice;
            public string Name;     // the Discord name, for display

            // The group key of the voice channel the member is sitting in, if it is one of the
            // realm's group channels.
            public string VoiceKey;
        }

        private class Group
        {
            public string Key;
            public string Kind;     // "party" | "guild"
            public string Name;
            public List<string> Members = new List<string>();
        }

        // A party/guild voice channel: a link out of the game (discord.com/channels/...).
        private class Channel
        {
            public string Key;
            public string Url;
            public int InVoice;     // the number of members sitting in it
        }

        private class Move
        {
            public int Id;
            public string Account;
            public string Character;
            public string Key;
            public float At;
        }

        /// <summary>Refuse old reports. A dead hub must not leave the last word standing.</summary>
        public const float StaleAfter = 90f;

        /// <summary>A request nobody answered is given up on (and the player told).</summary>
        public const float MoveTimeout = 90f;

        /// <summary>Rows per find list.</summary>
        public const int MaxFind = 50;

        private static DiscordPrefStore _store;
        private static string _world;

        // --- lookups -------------------------------------------------------

        public static bool Active
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer() && _store != null; }
        }

        /// <summary>Is there a website behind this realm that is telling us the truth?</summary>
        public static bool Known
        {
            // Known only goes true when a sync includes a links array (that is where _portalAt is
            // set). A sync with only channels or moves leaves it unchanged.
            get { return Time.realtimeSinceStartup - _portalAt < StaleAfter; }
        }

        private static ZRoutedRpc _registeredOn;
        private static float _nextTick;

        public static void Tick()
        {
            // With ZNet gone, the session state is reset; _links and _channels are kept. While not
            // a server or without RPC, everything is left as is.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    _store = null;
                    _world = null;
                    _registeredOn = null;
                    Sent.Clear();
                    Moves.Clear();
                    _groups.Clear();
                    SeenLinked.Clear();
                }

                return;
            }

            // Once per ZRoutedRpc instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_DiscordReq", RPC_Request);
            }

            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world))
            {
                return;
            }

            // Preferences are per world; a world change reloads the store.
            if (_world != world)
            {
                _world = world;
                _store = JsonStore.Load<DiscordPrefStore>(JsonStore.PathFor("discord",
                    world), "Discord");
            }

            if (Time.realtimeSinceStartup < _nextTick)
            {
                return;
            }

            // Group rebuilds and pushes run at most every 2 seconds. Groups are rebuilt before
            // views are pushed, so views use the fresh groups.
            _nextTick = Time.realtimeSinceStartup + 2f;
            _groups = BuildGroups(_groups);
            ExpireMoves();
            PushViews();
            ValheimMMO.Party.PartyHub.VoiceTick();
        }

        private static void Save()
        {
            if (_store != null && _world != null)
            {
                JsonStore.Save(JsonStore.PathFor("discord", _world), _store);
            }
        }

        /// <summary>The account of a character, from the character index.</summary>
        private static string AccountOfCharacter(string name)
        {
            CharacterServer.Record r = CharacterServer.ByName(name);
            return r != null ? r.Account : null;
        }

        public static DiscordPrefs PrefsOf(string account)
        {
            DiscordPrefs p;
            // Without a stored entry this returns a fresh default object that isn't kept. Changes
            // made to it are lost unless it is put in _store first, as "set" does.
            return account != null && _store != null && _store.Accounts.TryGetValue(account, out p) ? p : new DiscordPrefs();
        }

        private static LinkInfo LinkOf(string account)
        {
            LinkInfo l;
            // Once the website's view is stale, every account reads as unknown (null), not as its
            // last reported state.
            return account != null && Known && _links.TryGetValue(account, out l) ? l : null;
        }

        /// <summary>
        /// Account deletion: forget the Discord link and the player's preferences.
        /// </summary>
        public static void ForgetAccount(string account)
        {
            if (_store == null || account == null)
            {
                return;
            }

            // Saved only when preferences were actually stored for the account.
            if (_store.Accounts.Remove(account))
            {
                Save();
            }

            _links.Remove(account);
            SeenLinked.Remove(account);
        }

        // --- groups, built from the shared registries ----------------------

        /// <summary>
        /// Party groups: the connected components of the party-roster graph over online players,
        /// found by one breadth-first search per group. Only groups of two or more count.
        /// Keys stay stable across refreshes: a key survives while any of its former members are
        /// still in a group, matched to the group holding most of them.
        /// Guild groups: the online members of each guild, keyed by the guild's name.
        /// </summary>
        private static List<Group> BuildGroups(List<Group> before)
        {
            HashSet<string> online = ServerPlayers.OnlineNames();
            List<Group> groups = new List<Group>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var claimed = new HashSet<string>();

            // Names are walked in sorted order, so which group claims an old key first and which
            // new keys get which numbers don't depend on set order.
            foreach (string name in online.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                if (seen.Contains(name))
                {
                    continue;
                }

                // BFS through current party rosters, restricted to the online set.
                var members = new List<string>();
                var queue = new Queue<string>();
                queue.Enqueue(name);
                seen.Add(name);
                while (queue.Count > 0)
                {
                    string cur = queue.Dequeue();
                    members.Add(cur);
                    foreach (string m in ValheimMMO.Territory.PartyRegistry.RosterOf(cur))
                    {
                        // A neighbour joins only if it is online, unvisited, and SameParty agrees,
                        // so being listed in a roster is not enough on its own.
                        if (online.Contains(m) && !seen.Contains(m) && ValheimMMO.Territory.PartyRegistry.SameParty(cur, m))
                        {
                            seen.Add(m);
                            queue.Enqueue(m);
                        }
                    }
                }

                if (members.Count < 2)
                {
                    continue;
                }

                members.Sort(StringComparer.OrdinalIgnoreCase);
                // Reuse the key and name of the earlier party group that shares the most members
                // with this one and hasn't been claimed yet; it must share at least one. Example:
                // {Ann, Bo, Cy} had key K and splits into {Ann, Bo} and {Cy, Dee}. Ann sorts
                // first, so {Ann, Bo} (overlap 2) takes K, and {Cy, Dee} gets a new key because K
                // is claimed.
                Group before_ = before
                    .Where(g => g.Kind == "party" && !claimed.Contains(g.Key))
                    .OrderByDescending(g => g.Members.Count(m => members.Contains(m, StringComparer.OrdinalIgnoreCase)))
                    .FirstOrDefault(g => g.Members.Any(m => members.Contains(m, StringComparer.OrdinalIgnoreCase)));
                Group grp = new Group { Kind = "party", Members = members };
                if (before_ != null)
                {
                    grp.Key = before_.Key;
                    grp.Name = before_.Name;
                }
                else
                {
                    // Party keys carry the per-run Boot part plus a counter. Keys from one run are
                    // unlikely to clash with those from another, and they still fit KeyRule
                    // (lowercase hex and digits).
                    grp.Key = "party-" + Boot + (_nextParty++);
                    // More than five members is named a raid. members is sorted, so members[0] is
                    // the alphabetically first name.
                    grp.Name = (members.Count > 5 ? "Raid of " : "Party of ") + members[0];
                }

                claimed.Add(grp.Key);
                groups.Add(grp);
            }

            foreach (ValheimMMO.Guilds.Guild guild in ValheimMMO.Guilds.GuildServer.All)
            {
                List<string> mem = guild.Members.Where(m => online.Contains(m.Name)).Select(m => m.Name)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                if (mem.Count >= 2)
                {
                    // Guild keys hash the lower-cased name, so they survive restarts and differ by
                    // nothing but letter case. Eight SHA-256 bytes give 16 hex characters, within
                    // KeyRule's 40.
                    groups.Add(new Group { Kind = "guild", Key = "guild-" + Hash(guild.Name.ToLowerInvariant()), Name = guild.Name, Members = mem });
                }
            }

            return groups;
        }

        /// <summary>A guild's key, from its NAME — stable for as long as the guild exists.</summary>
        private static string Hash(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("vmmo-guild|" + s)), 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        private static Group GroupOf(string character, string kind)
        {
            // Party groups don't overlap, so the first match is the only one. For guilds, it is
            // the first guild in GuildServer.All order.
            return _groups.FirstOrDefault(g => g.Kind == kind &&
                g.Members.Contains(character, StringComparer.OrdinalIgnoreCase));
        }

        // --- what each online player should see ----------------------------

        public static DiscordView View(string character)
        {
            string account = AccountOfCharacter(character);
            DiscordPrefs prefs = PrefsOf(account);
            LinkInfo link = LinkOf(account);
            DiscordView view = new DiscordView
            {
                Known = Known && account != null,
                Linked = link != null && link.Linked,
                Member = link != null && link.Member,
                Voice = prefs.Voice,
                ShowName = prefs.ShowName,
                Findable = prefs.Findable,
                ChatName = prefs.ChatName,
                InVoice = link != null && link.InVoice
            };
            // Group voice links are only shown to linked members with voice turned on.
            if (view.Linked && view.Member && prefs.Voice)
            {
                view.Party = GroupVoiceOf(character, "party", link);
                view.Guild = GroupVoiceOf(character, "guild", link);
            }

            return view;
        }

        /// <summary>
        /// Where this player is in voice, relative to their party.
        /// null = not linked, not a member of the realm's Discord, not in voice, or voice turned off;
        /// "party" = in their party's voice channel; "other" = in voice, but not in their party's channel.
        /// </summary>
        public static string PartyVoiceOf(string character)
        {
            string account = AccountOfCharacter(character);
            LinkInfo link = LinkOf(account);
            if (link == null || !link.Linked || !link.Member || !link.InVoice
                || !PrefsOf(account).Voice)
            {
                return null;
            }

            Group party = GroupOf(character, "party");
            // In voice but without a party group also counts as "other".
            if (party == null || link.VoiceKey != party.Key)
            {
                return "other"; // in voice, but not in their party's channel
            }

            return "party";
        }

        private static DiscordView.GroupVoice GroupVoiceOf(string character, string kind,
            LinkInfo link)
        {
            Group g = GroupOf(character, kind);
            Channel c;
            // Null when there is no group, or the website hasn't reported a channel for its key.
            if (g == null || !_channels.TryGetValue(g.Key, out c))
            {
                return null;
            }

            return new DiscordView.GroupVoice
            {
                Kind = kind,
                Name = g.Name,
                Url = c.Url,
                InVoice = c.InVoice,
                Here = link != null && link.VoiceKey == g.Key
            };
        }

        private static readonly Dictionary<string, string> Sent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static void PushViews()
        {
            HashSet<string> online = ServerPlayers.OnlineNames();
            // Offline players are dropped so they get a full view again when they come back.
            // ToList lets the dictionary change during the loop.
            foreach (string name in Sent.Keys.Where(n => !online.Contains(n)).ToList())
            {
                Sent.Remove(name);
            }

            foreach (string name in online)
            {
                // Only characters stored on this realm get a view.
                if (CharacterServer.ByName(name) == null)
                {
                    continue;
                }

                Push(name, false);
            }
        }

        private static void Push(string name, bool force)
        {
            string json = JsonConvert.SerializeObject(View(name));
            string previous;
            // force (the state request and setting changes) resends even an unchanged view.
            if (!force && Sent.TryGetValue(name, out previous) && previous == json)
            {
                return;
            }

            // Sent is updated only when delivery succeeds, so a failed send is retried on the next
            // push.
            if (ServerPlayers.Send(name, "ValheimMMO_DiscordState", json))
            {
                Sent[name] = json;
            }
        }

        /// <summary>Are both accounts linked to the same Discord name?</summary>
        public static bool SameDiscord(string accountA, string accountB)
        {
            LinkInfo a = LinkOf(accountA);
            LinkInfo b = LinkOf(accountB);
            // An empty name never counts as a match, even when both are empty.
            return a != null && b != null && a.Linked && b.Linked && !string.IsNullOrEmpty(a.Name)
                && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        // --- the friends dialog's question ---------------------------------

        /// <summary>
        /// What to show of this friend's Discord link:
        ///   presence  — whether they are linked;
        ///   identity  — the Discord name, only when the friend has turned "show name" on.
        /// </summary>
        public static void FriendInfo(string character, out bool linked, out string discordName)
        {
            string theirAccount = AccountOfCharacter(character);
            LinkInfo theirLink = LinkOf(theirAccount);
            linked = theirLink != null && theirLink.Linked;
            discordName = linked && PrefsOf(theirAccount).ShowName && !string.IsNullOrEmpty(theirLink.Name) ? theirLink.Name : null;
        }

        /// <summary>
        /// The Discord name to show after a player's name in chat: shown only when they have
        /// turned the setting on and their account is linked with a non-empty name. Never for
        /// GMs or players in streamer mode.
        /// </summary>
        public static string ChatNameOf(string character)
        {
            CharacterServer.Record rec = CharacterServer.ByName(character);
            // GMs and streamer-mode players never show a Discord name, whatever their setting.
            if (rec == null || rec.Gm || StreamerMode.Is(character))
            {
                return null;
            }

            if (!PrefsOf(rec.Account).ChatName)
            {
                return null;
            }

            LinkInfo l = LinkOf(rec.Account);
            if (l == null || !l.Linked || string.IsNullOrEmpty(l.Name))
            {
                return null;
            }

            // Parentheses are stripped so the name cannot break the chat line's own shape.
            string clean = ChatChannels.Clean(l.Name, false, 24).Replace("(", "").Replace(")", "").Trim();
            return clean.Length > 0 ? clean : null;
        }

        // --- RPCs the client calls ------------------------------------------

        private static readonly Dictionary<string, List<float>> Requests = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> LastMove = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> LastFind = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        private static void Tell(string name, string text)
        {
            ServerPlayers.Send(name, "ValheimMMO_DiscordMsg", text);
        }

        private static void RPC_Request(long sender, string op, string arg)
        {
            if (_store == null)
            {
                return;
            }

            string me = CharacterServer.CharacterOf(sender) ?? ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me))
            {
                return;
            }

            // With the feature off, state and find get no reply; any other op is told the feature
            // is off.
            if (!FeatureSwitches.DiscordLink)
            {
                if (op != "state" && op != "find")
                {
                    Tell(me, FeatureSwitches.Off("Discord linking"));
                }

                return;
            }

            string reply;
            try
            {
                reply = Handle(me, op, arg);
            }
            catch (Exception e)
            {
                reply = "Discord error: " + e.Message;
                Plugin.Log.LogError(e);
            }

            if (!string.IsNullOrEmpty(reply))
            {
                Tell(me, reply);
            }
        }

        /// <summary>Testable core of <see cref="RPC_Request"/>: returns the reply text that RPC would send to <paramref name="me"/>, or null for no reply.</summary>
        public static string Handle(string me, string op, string arg)
        {
            if (_store == null)
            {
                return null;
            }

            // Ten requests per ten seconds per player; beyond that, requests are dropped without a
            // reply.
            if (!Allow(me, 10, 10f))
            {
                return null;
            }

            arg = (arg ?? "").Trim();
            string account = AccountOfCharacter(me);
            if (account == null)
            {
                return "Your character isn't stored on this realm.";
            }

            switch (op ?? "")
            {
                case "state":
                    Push(me, true);
                    break;

                case "set":
                    {
                        int eq = arg.IndexOf('=');
                        if (eq < 0)
                        {
                            return "Usage: set <voice|showname|findable|chatname>=<0|1>";
                        }

                        string key = arg.Substring(0, eq).Trim().ToLowerInvariant();
                        // Only exactly "1" turns a setting on. Any other value, such as "yes" or
                        // an empty string, turns it off.
                        bool on = arg.Substring(eq + 1).Trim() == "1";
                        DiscordPrefs p;
                        // The prefs entry is stored before it is changed, so Save writes the new
                        // value.
                        if (!_store.Accounts.TryGetValue(account, out p))
                        {
                            _store.Accounts[account] = p = new DiscordPrefs();
                        }

                        string note;
                        switch (key)
                        {
                            case "voice":
                                p.Voice = on;
                                note = on
                                    ? "Party and guild voice channels on Discord: on."
                                    : "Party and guild voice channels on Discord: off (you're left out of them).";
                                break;

                            case "showname":
                                p.ShowName = on;
                                note = on
                                    ? "Your friends now see your Discord name."
                                    : "Your Discord name is hidden from your friends.";
                                break;

                            case "chatname":
                                p.ChatName = on;
                                note = on
                                    ? "Your Discord name now shows after your name in chat."
                                    : "Your Discord name is hidden in chat.";
                                break;

                            case "findable":
                                p.Findable = on;
                                note = on
                                    ? "Linked players can now find you with Find friends on Discord."
                                    : "You're no longer listed in Find friends on Discord.";
                                break;

                            default:
                                return "Unknown Discord setting '" + key + "'.";
                        }

                        Save();
                        Push(me, true);
                        return note;
                    }

                case "move":
                    {
                        string whichKind = arg == "guild" ? "guild" : "party";
                        DiscordView v = View(me);
                        if (!v.Known)
                        {
                            return "The realm can't reach Discord right now. Try again in a minute.";
                        }

                        if (!v.Linked)
                        {
                            return "Link your Discord account on the website first (Account page).";
                        }

                        // gv is null when the player isn't a Discord member or has voice turned
                        // off, not only when the group has no channel, because View fills
                        // Party/Guild only then.
                        DiscordView.GroupVoice gv = whichKind == "guild" ? v.Guild : v.Party;
                        if (gv == null)
                        {
                            return "Your " + whichKind +
                                " has no voice channel on Discord right now.";
                        }

                        // Checked before InVoice: Here implies the player is in voice, so the
                        // "already there" answer wins.
                        if (gv.Here)
                        {
                            return "You're already in that voice channel.";
                        }

                        if (!v.InVoice)
                        {
                            return "Join any voice channel on the realm's Discord first: Discord can't pull you into voice, only move you between channels.";
                        }

                        float last;
                        if (LastMove.TryGetValue(me, out last) && Time.realtimeSinceStartup - last < 20f)
                        {
                            return "Wait a moment before asking again.";
                        }

                        // The 20-second cooldown starts only once the request passes every check
                        // above.
                        LastMove[me] = Time.realtimeSinceStartup;
                        // At most one pending move per account; a new request replaces the old
                        // one.
                        Moves.RemoveAll(m => m.Account == account);
                        Moves.Add(new Move
                        {
                            Id = _nextMoveId++,
                            Account = account,
                            Character = me,
                            Key = GroupOf(me, whichKind).Key,
                            At = Time.realtimeSinceStartup
                        });
                        return "Asking the Discord bot to move you...";
                    }

                case "find":
                    {
                        float last;
                        // Find is limited to once per 5 seconds, with no reply when refused.
                        if (LastFind.TryGetValue(me, out last) && Time.realtimeSinceStartup - last < 5f)
                        {
                            return null;
                        }

                        LastFind[me] = Time.realtimeSinceStartup;
                        // Past 2000 entries the whole map is cleared, which resets every player's
                        // find cooldown.
                        if (LastFind.Count > 2000)
                        {
                            LastFind.Clear();
                        }

                        LinkInfo link = LinkOf(account);
                        if (!Known)
                        {
                            return "The realm can't reach Discord right now. Try again in a minute.";
                        }

                        if (link == null || !link.Linked)
                        {
                            return "Link your Discord account on the website (Account page) to use this.";
                        }

                        ServerPlayers.Send(me, "ValheimMMO_DiscordFind", JsonConvert.SerializeObject(Find(me)));
                        break;
                    }

                default:
                    return "Unknown Discord command '" + op + "'.";
            }

            return null;
        }

        /// <summary>
        /// Find friends on Discord: linked, findable players of other accounts — first the online
        /// ones, then (while the website is reachable) the remembered linked accounts, each shown
        /// by their most recently played character. At most <see cref="MaxFind"/> rows.
        /// </summary>
        public static List<DiscordFindEntry> Find(string me)
        {
            List<DiscordFindEntry> rows = new List<DiscordFindEntry>();
            string myAccount = AccountOfCharacter(me);
            // One row per account, even when several of its characters are online.
            HashSet<string> done = new HashSet<string>();
            foreach (string name in ServerPlayers.OnlineNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                if (ServerPlayers.Same(name, me))
                {
                    continue;
                }

                // Only characters stored on this realm have an account to ask.
                CharacterServer.Record r = CharacterServer.ByName(name);
                if (r == null)
                {
                    continue;
                }

                if (r.Account == myAccount || done.Contains(r.Account) || !PrefsOf(r.Account).Findable)
                {
                    continue;
                }

                LinkInfo link = LinkOf(r.Account);
                if (link == null || !link.Linked)
                {
                    continue;
                }

                done.Add(r.Account);
                rows.Add(new DiscordFindEntry {
                    Name = r.Name,
                    Level = r.Level,
                    ClassId = r.ClassId ?? "",
                    DiscordName = link.Name ?? "",
                    Online = true
                });
                if (rows.Count >= MaxFind)
                {
                    return rows; // the list is full with online players alone
                }
            }

            // The offline ones come from the remembered linked accounts, only while the website's
            // view is fresh.
            if (!Known)
            {
                return rows;
            }

            // Accounts with a character online were already judged above and must not come back as
            // offline rows.
            HashSet<string> onlineAccounts =
                new HashSet<string>(ServerPlayers.OnlineNames().Select(AccountOfCharacter).Where(a => a != null));
            List<DiscordFindEntry> others = new List<DiscordFindEntry>();
            foreach (KeyValuePair<string, LinkInfo> kp in SeenLinked)
            {
                if (kp.Key == myAccount || done.Contains(kp.Key) || onlineAccounts.Contains(kp.Key) || !PrefsOf(kp.Key).Findable)
                {
                    continue;
                }

                // An offline account is shown by its most recently played character; without any
                // character it is skipped.
                CharacterServer.Record r2 = CharacterServer.All.Where(x => x.Account == kp.Key).OrderByDescending(x => x.LastPlayed).FirstOrDefault();
                if (r2 != null)
                {
                    others.Add(new DiscordFindEntry { Name = r2.Name, Level = r2.Level, ClassId = r2.ClassId ?? "", DiscordName = kp.Value.Name ?? "" });
                }
            }

            // Offline rows are sorted by name and fill what's left of MaxFind; with 12 online
            // rows, at most 38 follow.
            rows.AddRange(others.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).Take(MaxFind - rows.Count));
            return rows;
        }

        /// <summary>
        /// Per-player sliding-window rate limit: at most <paramref name="max"/> requests within
        /// <paramref name="window"/> seconds.
        /// </summary>
        private static bool Allow(string who, int max, float window)
        {
            float now = Time.realtimeSinceStartup;
            List<float> times;
            if (!Requests.TryGetValue(who, out times))
            {
                Requests[who] = times = new List<float>();
            }

            // Times older than the window are dropped first. A refused call isn't recorded, so it
            // doesn't extend the block.
            times.RemoveAll(t => now - t > window);
            if (times.Count >= max)
            {
                return false;
            }

            times.Add(now);
            // Past 2000 players the map is cleared, which resets every window.
            if (Requests.Count > 2000)
            {
                Requests.Clear();
            }

            return true;
        }

        // Give up on move requests nobody answered.
        private static void ExpireMoves()
        {
            // ToList lets the list change while expired moves are removed; each player is told the
            // bot didn't answer.
            foreach (Move m in Moves.Where(m => Time.realtimeSinceStartup - m.At > MoveTimeout).ToList())
            {
                Moves.Remove(m);
                Tell(m.Character, "The Discord bot didn't answer. Join the voice channel yourself with Join voice.");
            }
        }

        // --- the website's read / answer -----------------------------------

        public static object AdminSync(JObject body)
        {
            if (!Active)
            {
                throw new InvalidOperationException("the realm is starting");
            }

            JArray links = body["links"] as JArray;
            if (links != null)
            {
                Dictionary<string, LinkInfo> next = new Dictionary<string, LinkInfo>();
                // Capped at 5000 rows; with a repeated account the last row wins. Missing or
                // non-boolean flags read as false.
                foreach (JObject o in links.OfType<JObject>().Take(5000))
                {
                    string a = (string)o["account"];
                    if (a == null || !AccountRule.IsMatch(a))
                    {
                        continue;
                    }

                    string vk = (string)o["voiceKey"];
                    next[a] = new LinkInfo
                    {
                        Linked = (bool?)o["linked"] == true,
                        Member = (bool?)o["member"] == true,
                        InVoice = (bool?)o["inVoice"] == true,
                        Name = CleanName((string)o["name"]),
                        VoiceKey = vk != null && KeyRule.IsMatch(vk) ? vk : null
                    };
                }

                // The whole map is replaced, so an account left out of this report loses its link
                // info.
                _links = next;
                _portalAt = Time.realtimeSinceStartup;

                // Everyone this read says is linked is remembered (only linked accounts are kept,
                // bounded by MaxSeen); anyone it says is not linked is forgotten.
                foreach (KeyValuePair<string, LinkInfo> kp in next)
                {
                    if (!kp.Value.Linked)
                    {
                        SeenLinked.Remove(kp.Key);
                    }
                    else if (SeenLinked.Count < MaxSeen || SeenLinked.ContainsKey(kp.Key))
                    {
                        SeenLinked[kp.Key] = kp.Value;
                    }
                }
            }

            JArray channels = body["channels"] as JArray;
            if (channels != null)
            {
                Dictionary<string, Channel> next = new Dictionary<string, Channel>();
                foreach (JObject o in channels.OfType<JObject>().Take(500))
                {
                    string key = (string)o["key"];
                    string url = (string)o["url"];
                    if (key == null || url == null || !KeyRule.IsMatch(key) || !ChannelUrl.IsMatch(url))
                    {
                        continue;
                    }

                    // A missing or non-integer inVoice counts as 0; any other value is clamped to
                    // 0..1000.
                    int inVoice = o["inVoice"] != null && o["inVoice"].Type == JTokenType.Integer ? Mathf.Clamp((int)o["inVoice"], 0, 1000) : 0;
                    next[key] = new Channel { Key = key, Url = url, InVoice = inVoice };
                }

                // Channels are replaced wholesale, like links; a group with no listed channel
                // shows no voice link.
                _channels = next;
            }

            JArray moves = body["moves"] as JArray;
            if (moves != null)
            {
                foreach (JObject o in moves.OfType<JObject>())
                {
                    // Answers with an unknown, missing or already expired id are ignored.
                    int id = o["id"] != null && o["id"].Type == JTokenType.Integer ? (int)o["id"] : 0;
                    Move m = Moves.FirstOrDefault(x => x.Id == id);
                    if (m == null)
                    {
                        continue;
                    }

                    Moves.Remove(m);
                    Tell(m.Character, MoveResult((string)o["result"]));
                }
            }

            // Players see the website's changes now, not on the next tick.
            PushViews();

            List<object> linked = new List<object>();
            foreach (string name in ServerPlayers.OnlineNames())
            {
                string account = AccountOfCharacter(name);
                if (account == null)
                {
                    continue;
                }

                DiscordPrefs p = PrefsOf(account);
                linked.Add(new { account, name, p.Voice, p.ShowName, p.Findable, p.ChatName });
            }

            return new
            {
                linked,
                groups = _groups.Select(g => new { key = g.Key, kind = g.Kind, name = g.Name, accounts = g.Members.Select(AccountOfCharacter).Where(x => x != null).Distinct().ToArray() }).ToArray(),
                moves = Moves.Select(m => new { id = m.Id, account = m.Account, key = m.Key }).ToArray()
            };
        }

        /// <summary>The player's message for the website's answer to a move request.</summary>
        private static string MoveResult(string result)
        {
            switch (result ?? "")
            {
                case "moved": return "You were moved into the voice channel on Discord.";
                case "already_there": return "You're already in that voice channel.";
                case "not_in_voice": return "You're not in a voice channel on the realm's Discord. Join one first, or use Join voice.";
                case "not_on_server": return "Your Discord account isn't on the realm's Discord server.";
                case "no_channel": return "That voice channel is gone. Try Join voice in a moment.";
                case "forbidden": return "The Discord bot isn't allowed to move members (it needs Move Members).";
                // Unknown or missing results get the generic message.
                default: return "The Discord bot couldn't move you. Use Join voice instead.";
            }
        }

        /// <summary>A Discord name without control characters or angle brackets, at most 32 characters; null if nothing is left.</summary>
        private static string CleanName(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            StringBuilder b = new StringBuilder();
            foreach (char c in s)
            {
                if (!char.IsControl(c) && c != '<' && c != '>')
                {
                    b.Append(c);
                }
            }

            string r = b.ToString().Trim();
            if (r.Length > 32)
            {
                r = r.Substring(0, 32);
            }

            return r.Length > 0 ? r : null;
        }

        public static object State()
        {
            return new {
                active = Active,
                known = Known,
                seenAgo = Mathf.Round(Time.realtimeSinceStartup - _portalAt),
                linked = _links.Count,
                linkedNow = _links.Values.Count(l => l.Linked),
                seenLinked = SeenLinked.Count,
                groups = _groups.Select(g => new { g.Key, g.Kind, g.Name, g.Members, url = _channels.TryGetValue(g.Key, out Channel c) ? c.Url : null }).ToArray(),
                channels = _channels.Values.Select(c => new { c.Key, c.Url, c.InVoice }).ToArray(),
                moves = Moves.Select(m => new { m.Id, m.Character, m.Key }).ToArray(),
                knownAccounts = _store != null ? _store.Accounts.Count : 0
            };
        }
    }
}
