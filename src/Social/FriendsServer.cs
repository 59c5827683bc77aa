/*
 * Keeps per-world friends lists and pending friend requests on the server, loaded from and saved
 * to a JSON file for the current world. Tick must be called repeatedly: it registers the request
 * RPC on each new routed-RPC instance, reloads the store when the world name changes, sweeps stale
 * requests, and every few seconds diffs who is online to send presence notes. Client commands
 * arrive in RPC_Request and are applied by Handle, which rate-limits, edits the store, saves, and
 * pushes fresh views through PushTo, or through the visit relay for players who are away. All
 * state lives in static fields, which Tick clears once networking is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Server;
namespace ValheimMMO.Social
{
    public static class FriendsServer
    {
        /// <summary>
        /// Only 3 to 16 ASCII letters. It is checked only for "add", so names given to accept,
        /// decline, cancel and remove are matched as typed.
        /// </summary>
        private static readonly Regex NameRule = new Regex("^[A-Za-z]{3,16}$");
        /// <summary>
        /// Who counted as online at the previous presence pass. UpdatePresence replaces the whole
        /// set each pass so it can diff old against new.
        /// </summary>
        private static HashSet<string> _online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public const int MaxFriends = 50;
        public const int MaxNote = 48;
        /// <summary>
        /// Upper bound on the trimmed argument of any command, checked before dispatch. A note that
        /// fits within it is cut to MaxNote later.
        /// </summary>
        private const int MaxArg = 100;

        /// <summary>
        /// Per-player hit times for Allow, keyed case-insensitively and measured in
        /// Time.realtimeSinceStartup seconds: Requests covers every command, Adds covers list
        /// edits, and Unknown covers lookups of names that turned out not to exist.
        /// </summary>
        private static readonly Dictionary<string, List<float>> Requests = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<float>> Adds = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<float>> Unknown = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        private const int RequestsPer10s = 20;
        private const int AddsPerMinute = 10;
        private const int UnknownPerMinute = 5;
        /// <summary>
        /// When each player last got a list push through the "list" command, so that repeats within
        /// ListEvery seconds are dropped.
        /// </summary>
        private static readonly Dictionary<string, float> LastList = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private const float ListEvery = 2f;
        public const int MaxOutgoing = 20;
        public const int MaxIncoming = 50;
        /// <summary>
        /// Requests older than this are swept. At is in ServerPlayers.Now units, and ExpireRequests
        /// multiplies by 86400 per day.
        /// </summary>
        public const long RequestDays = 30;

        /// <summary>
        /// Game time of the next expiry sweep. It is reset to 0 on world load so the first tick
        /// after a load sweeps at once.
        /// </summary>
        private static float _nextExpire;

        private static FriendStore _store;
        private static string _world;
        /// <summary>
        /// Re-registering whenever the routed-RPC instance differs keeps the handler attached
        /// across new sessions without registering twice on the same instance.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static float _nextPresence;

        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _store != null;

        public static IEnumerable<FriendList> All => _store?.Lists ?? Enumerable.Empty<FriendList>();
        public static IEnumerable<FriendRequest> Pending => _store?.Requests ?? Enumerable.Empty<FriendRequest>();

        public static void Tick()
        {
            // Clients and servers whose RPC is not yet up do nothing. Only a missing ZNet wipes
            // the state, so the next session starts fresh and reloads.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    _store = null;
                    _world = null;
                    _registeredOn = null;
                    _online.Clear();
                    ResetLimits();
                }
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_FriendReq", RPC_Request);
            }
            string world = ZNet.instance.GetWorldName();
            // An empty world name means the world is not ready, so loading, expiry and presence
            // all wait.
            if (string.IsNullOrEmpty(world)) return;
            if (_world != world)
            {
                    _world = world;
                    // The file path comes from the world name, so a world switch swaps in that
                    // world's data. A file without requests gets an empty list so later code needs
                    // no null checks.
                    _store = JsonStore.Load<FriendStore>(JsonStore.PathFor("friends", world), "Friends");
                    if (_store.Requests == null) _store.Requests = new List<FriendRequest>();
                    Plugin.Log.LogInfo($"Friends: {_store.Lists.Count} lists, {_store.Requests.Count} requests loaded for world {world}");
                    _nextExpire = 0f;
            }

            if (Time.time >= _nextExpire)
            {
                // Sweeps at most once per 600 seconds of game time.
                _nextExpire = Time.time + 600f;
                ExpireRequests();
            }

            // Presence is polled every 3 seconds, and only while the friends feature is switched
            // on.
            if (!ValheimMMO.Social.FeatureSwitches.Friends || Time.time < _nextPresence) return;
            _nextPresence = Time.time + 3f;
            UpdatePresence();
        }

        private static void Save()
        {
            // Writes only after a world is loaded, to the same path it was loaded from.
            if (_store != null && _world != null) JsonStore.Save(JsonStore.PathFor("friends", _world), _store);
        }

        private static long Now => ServerPlayers.Now;

        public static bool IsFriendOf(string owner, string other) => ListOf(owner)?.Find(other) != null;

        /// <summary>
        /// Returns null for players who have never had a friend. Lists are created by MakeFriends
        /// and dropped when "remove" empties them.
        /// </summary>
        private static FriendList ListOf(string owner) =>
            _store?.Lists.FirstOrDefault(l => ServerPlayers.Same(l.Owner, owner));

        /// <summary>Drop a character's friends list entirely and take them off everyone else's (GM deletion).</summary>
        public static void Forget(string name)
        {
            if (_store == null || string.IsNullOrEmpty(name)) return;
            // n adds up removed lists, entries and requests, so the file is written only when
            // something actually went away.
            int n = _store.Lists.RemoveAll(l => ServerPlayers.Same(l.Owner, name));
            foreach (FriendList l in _store.Lists) n += l.Friends.RemoveAll(f => ServerPlayers.Same(f.Name, name));
            n += _store.Requests.RemoveAll(r => ServerPlayers.Same(r.From, name) || ServerPlayers.Same(r.To, name));
            if (n > 0) Save();
        }
        private static FriendRequest RequestOf(string from, string to) =>
            _store.Requests.FirstOrDefault(r => ServerPlayers.Same(r.From, from) && ServerPlayers.Same(r.To, to));

        private static void ExpireRequests()
        {
            // With RequestDays at 30 the cutoff is Now minus 2,592,000.
            long cutoff = Now - RequestDays * 86400;
            if (_store.Requests.RemoveAll(r => r.At < cutoff) > 0) Save();
        }

        /// <summary>Make <paramref name="a"/> and <paramref name="b"/> friends, each keeping their own notes.</summary>
        private static bool MakeFriends(string a, string b, string noteOfA)
        {
            // Both caps are checked before anything changes, so a full list on either side leaves
            // the store untouched. An existing entry is not held against the cap, so a pair that
            // is linked on one side only can be completed even at 50. Only a's new entry takes the
            // note, and any pending request between the two in either direction is dropped.
            // Callers save.
            FriendList la = ListOf(a), lb = ListOf(b);
            if (la != null && la.Find(b) == null && la.Friends.Count >= MaxFriends) return false;
            if (lb != null && lb.Find(a) == null && lb.Friends.Count >= MaxFriends) return false;
            if (la == null) _store.Lists.Add(la = new FriendList { Owner = a });
            if (lb == null) _store.Lists.Add(lb = new FriendList { Owner = b });
            if (la.Find(b) == null)
                la.Friends.Add(new FriendEntry { Name = b, Note = noteOfA ?? "", Added = Now });
            if (lb.Find(a) == null)
                lb.Friends.Add(new FriendEntry { Name = a, Note = "", Added = Now });
            _store.Requests.RemoveAll(r => (ServerPlayers.Same(r.From, a) && ServerPlayers.Same(r.To, b))
                                        || (ServerPlayers.Same(r.From, b) && ServerPlayers.Same(r.To, a)));
            return true;
        }

        /// <summary>
        /// Login = a request waiting for you; a friend logging in or out = your friends list changed.
        /// </summary>
        private static void UpdatePresence()
        {
            // Logins are names online now but not last pass, and logouts the reverse. The first
            // pass after a load counts everyone online as a login.
            HashSet<string> now = OnlineForFriends();
            var logins = now.Where(n => !_online.Contains(n)).ToList();
            var logouts = _online.Where(n => !now.Contains(n)).ToList();
            _online = now;
            if (logins.Count == 0 && logouts.Count == 0) return;

            foreach (string name in logins)
            {
                // Each newcomer with pending requests is told how many and gets a fresh view. For
                // example, 3 pending gives the plural message.
                int pending = _store.Requests.Count(r => ServerPlayers.Same(r.To, name));
                if (pending > 0)
                {
                    Tell(name, pending == 1 ? "You have a friend request. Open your friends window to answer it."
                                            : $"You have {pending} friend requests. Open your friends window to answer them.");
                    PushTo(name);
                }
            }
            foreach (FriendList l in _store.Lists)
            {
                // Only owners who are online now get notes. Offline owners see the current state
                // the next time a view is built.
                if (!now.Contains(l.Owner)) continue;
                bool changed = false;
                foreach (FriendEntry f in l.Friends)
                {
                    bool login  = logins.Any(n => ServerPlayers.Same(n, f.Name));
                    bool logout = logouts.Any(n => ServerPlayers.Same(n, f.Name));
                    if (login || logout)
                    {
                        // Away owners get the note through the visit relay, and others get it by
                        // direct RPC. Either way it carries the friend's name and true for a login
                        // or false for a logout.
                        if (ValheimMMO.Server.Visit.VisitFriends.Away(l.Owner))
                            ValheimMMO.Server.Visit.VisitFriends.Push(l.Owner, "note", f.Name, login);
                        else
                            ServerPlayers.Send(l.Owner, "ValheimMMO_FriendNote", f.Name, login);
                        changed = true;
                    }
                }
                // An owner who just logged in gets a full view even if no friend changed. With
                // pending requests this can be their second push this pass.
                if (changed || logins.Any(n => ServerPlayers.Same(n, l.Owner))) PushTo(l.Owner);
            }
        }

        private static void Tell(string name, string text)
        {
            // Away players are reached through the visit relay, and everyone else by direct RPC.
            if (ValheimMMO.Server.Visit.VisitFriends.Away(name)) { ValheimMMO.Server.Visit.VisitFriends.Push(name, "msg", text, false); return; }
            ServerPlayers.Send(name, "ValheimMMO_FriendMsg", text);
        }

        private static void PushTo(string name)
        {
            // The away check comes before the peer check. Anyone else who is not connected, which
            // is peer 0, gets nothing.
            if (ValheimMMO.Server.Visit.VisitFriends.Away(name)) { ValheimMMO.Server.Visit.VisitFriends.Push(name, "state", JsonConvert.SerializeObject(View(name)), false); return; }
            if (ServerPlayers.PeerOf(name) == 0) return;
            ServerPlayers.Send(name, "ValheimMMO_FriendState", JsonConvert.SerializeObject(View(name)));
        }

        /// <summary>
        /// Who counts as online for the friends list: logged in, and not under GM cloak.
        /// Otherwise staff could be recognised by the logins they just stopped making.
        /// </summary>
        private static HashSet<string> OnlineForFriends()
        {
            var s = ServerPlayers.OnlineNames();
            // GMs under cloak and visitor-named sessions are removed, and characters away visiting
            // are added back.
            s.RemoveWhere(GmServer.IsVanished);
            s.RemoveWhere(CharacterServer.IsVisitorName);          // visitors are not characters
            foreach (string n in ValheimMMO.Server.Visit.VisitHome.AwayNames()) s.Add(n);   // visiting guests are online too
            return s;
        }

        public static FriendsView View(string owner)
        {
            // Builds the view that PushTo sends as JSON. It expects a loaded store. Offline
            // friends keep Level 0 and empty ClassId and Zone. Friends are sorted online first and
            // then by name, and requests oldest first.
            FriendList list = ListOf(owner);
            var online = OnlineForFriends();
            var entries = new List<FriendsView.Entry>();
            if (list != null)
                foreach (FriendEntry f in list.Friends)
                {
                    var e = new FriendsView.Entry { Name = f.Name, Note = f.Note ?? "", ClassId = "", Zone = "" };
                    if (online.Contains(f.Name))
                    {
                        e.Online = true;
                        LevelOf(f.Name, out e.Level, out e.ClassId);
                        string realm = ValheimMMO.Server.Visit.VisitHome.AwayRealmName(f.Name);
                        e.Realm = realm;
                        // Streamer mode blanks the zone but not Realm. A friend who is away shows
                        // "Visiting " plus the realm name, and anyone else shows the zone of their
                        // biome.
                        e.Zone = StreamerMode.Is(f.Name) ? "" : realm != null ? "Visiting " + realm : ZoneOf(f.Name);
                        DiscordLinkServer.FriendInfo(f.Name, out e.Discord, out e.DiscordName);
                    }
                    entries.Add(e);
                }

            return new FriendsView
            {
                Max = MaxFriends,
                Friends = entries.OrderByDescending(e => e.Online).ThenBy(e => e.Name).ToArray(),
                Incoming = _store.Requests.Where(r => ServerPlayers.Same(r.To, owner)).OrderBy(r => r.At)
                    .Select(r => new FriendsView.Pending { Name = r.From, At = r.At }).ToArray(),
                Outgoing = _store.Requests.Where(r => ServerPlayers.Same(r.From, owner)).OrderBy(r => r.At)
                    .Select(r => new FriendsView.Pending { Name = r.To, At = r.At }).ToArray()
            };
        }

        private static void LevelOf(string name, out int level, out string classId)
        {
            // Saved character records win. Otherwise the guild roster is used, and with neither
            // the result is level 0 and an empty class.
            CharacterServer.Record r = CharacterServer.ByName(name);
            if (r != null) { level = r.Level; classId = r.ClassId ?? ""; return; }
            Guilds.GuildMember m = Guilds.GuildServer.GuildOf(name)?.Find(name);
            level = m != null ? m.Level : 0; classId = m != null ? m.ClassId ?? "" : "";
        }

        private static string ZoneOf(string name)
        {
            long peer = ServerPlayers.PeerOf(name);
            // Returns "" when the player has no peer or no world generator exists.
            if (peer == 0 || WorldGenerator.instance == null) return "";
            Vector3 pos;
            // The host's own character reads the local player. Others use their character ZDO's
            // position when it can be found, or else the peer's reference position.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null) pos = Player.m_localPlayer.transform.position;
            else
            {
                ZNetPeer zp = ZNet.instance.GetPeer(peer);
                if (zp == null) return "";
                pos = zp.m_refPos;
                ZDO zd = !zp.m_characterID.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zp.m_characterID) : null;
                if (zd != null) pos = zd.GetPosition();
            }
            // The biome is sampled at x and z. The zone table's name is used when it maps the
            // biome, and otherwise the enum name.
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f);
            return World.Zones.ForBiome(biome)?.Name ?? biome.ToString();
        }

        /// <summary>Resolve a name to the canonical spelling used by saved character data, if known.</summary>
        private static string KnownCharacter(string name)
        {
            CharacterServer.Record r = CharacterServer.ByName(name);
            if (r != null) return r.Name;
            // On a non-dedicated host, the mail store's character list and then the online names
            // are also searched. The result is null when no source knows the name, which "add"
            // reports as no such character.
            if (ZNet.instance.IsDedicated()) return null;          // dedicated server: the roster above is all it has
            MailStore mails = MailServer.Store;
            string has = mails?.Characters.FirstOrDefault(c => ServerPlayers.Same(c, name));
            return has ?? ServerPlayers.OnlineNames().FirstOrDefault(n => ServerPlayers.Same(n, name));
        }

        /// <summary>Sliding-window rate limit. Returns false while the window is used up.</summary>
        private static bool Allow(Dictionary<string, List<float>> table, string who, int max, float window, bool count = true)
        {
            // Times older than the window are pruned first, and then the call is refused if max
            // remain, without recording the attempt. For example, with max 20 and window 10 s, the
            // 21st call within 10 s fails until the oldest hit ages out. With count false the
            // caller checks without spending a slot.
            float now = Time.realtimeSinceStartup;
            if (!table.TryGetValue(who, out List<float> hits)) table[who] = hits = new List<float>();
            hits.RemoveAll(t => now - t > window);
            if (hits.Count >= max) return false;
            if (count) hits.Add(now);
            if (table.Count > 2000) table.Clear();                 // bounded; dedicated runs weeks
            return true;
        }
        /// <summary>Record an attempt that <see cref="Allow"/> had deferred until it knew the name was real.</summary>
        private static void Count(Dictionary<string, List<float>> table, string who)
        {
            // Adds a hit without pruning; the next Allow call for this player prunes.
            if (!table.TryGetValue(who, out List<float> hits)) table[who] = hits = new List<float>();
            hits.Add(Time.realtimeSinceStartup);
        }

        /// <summary>Test/GM hook: land two names directly as friends. Returns true if the pair is now on each other's lists.</summary>
        public static bool TestMake(string a, string b)
        {
            // Skips rate limits, the name rule, request checks and caps other than MakeFriends'
            // own, and saves only on success.
            bool ok = MakeFriends(a, b, "");
            if (ok) Save();
            return ok;
        }

        public static void ResetLimits()
        {
            // Clears every rate and list-throttle table. Tick does this once networking is gone.
            Requests.Clear();
            Adds.Clear();
            Unknown.Clear();
            LastList.Clear();
        }

        private static void RPC_Request(long sender, string op, string arg)
        {
            // Senders whose peer maps to no name are ignored.
            if (_store == null) return;
            string me = ServerPlayers.NameOf(sender); if (string.IsNullOrEmpty(me)) return;
            if (!ValheimMMO.Social.FeatureSwitches.Friends)
            {
                // While the feature is off, every command except "list" gets the off message, and
                // "list" gets no reply.
                if (op != "list") Tell(me, ValheimMMO.Social.FeatureSwitches.Off("The friends list"));
                return;
            }
            // Visitor sessions are handed to the visit relay instead of the local store.
            if (ValheimMMO.Server.CharacterServer.IsVisitorName(me)) { ValheimMMO.Server.Visit.VisitFriends.Proxy(me, op, arg); return; }
            string error;
            try { error = Handle(me, op, arg); }
            catch (Exception e) { error = "Friends error: " + e.Message; Plugin.Log.LogError(e); }
            if (!string.IsNullOrEmpty(error)) Tell(me, error);
        }

        /// <summary>Apply one request. Returns an error for that player, or null when the response is the updated list itself.</summary>
        public static string Handle(string me, string op, string arg)
        {
            if (_store == null) return null;
            // Every command counts, "list" included. Going over returns null, so the call is
            // dropped without a message.
            if (!Allow(Requests, me, RequestsPer10s, 10f)) return null;
            op = op ?? "";
            arg = (arg ?? "").Trim();
            // A null op becomes "" and falls to the unknown-command reply.
            if (arg.Length > MaxArg) return "That is too long.";

            switch (op)
            {
                case "list":
                    float now = Time.realtimeSinceStartup;
                    // For example, with list calls at 10.0, 11.5 and 12.1 seconds, the second is
                    // dropped and the third pushed.
                    if (LastList.TryGetValue(me, out float last) && now - last < ListEvery) return null;
                    LastList[me] = now;
                    if (LastList.Count > 2000) LastList.Clear();
                    PushTo(me);
                    return null;

                case "add":
                {
                    // A note is null when arg has no '|', which means "leave the note alone". A
                    // '|' with nothing after it gives "".
                    SplitNote(arg, out string name, out string note);
                    if (!NameRule.IsMatch(name)) return "Character names are 3-16 letters.";
                    if (ServerPlayers.Same(name, me)) return "You can't add yourself.";
                    if (StreamerMode.Blocks(name, me) && ListOf(me)?.Find(name) == null)
                        // Already on your list: re-adding is only a note change or a way back after it, so
                        // it has to keep working. Brand-new friendships are the ones a streamer asked
                        // creators for.
                        return name + " isn't accepting friend requests right now.";
                    // The Adds limit is spent only after the name checks pass.
                    if (!Allow(Adds, me, AddsPerMinute, 60f)) return "You are changing your friends list too quickly. Try again in a minute.";
                    FriendList mine = ListOf(me);

                    FriendEntry onList = mine?.Find(name);
                    if (onList != null)
                    {
                        // Re-adding a friend with a note replaces the note, and an empty note
                        // clears it. Without a note it only reports.
                        if (note == null) return onList.Name + " is already your friend.";
                        onList.Note = note; Save(); PushTo(me); return "Note for " + onList.Name + " saved.";
                    }
                    FriendRequest already = RequestOf(me, name);
                    if (already != null)
                    {
                        // A second add to someone already asked only updates the note and creates
                        // no new request.
                        if (note != null) { already.Note = note; Save(); }
                        return "You already asked " + already.To + ". You become friends when they accept.";
                    }
                    if (mine != null && mine.Friends.Count >= MaxFriends) return $"Your friends list is full ({MaxFriends}).";

                    // The check spends no slot. Only a failed lookup below records one, so five
                    // misspelled names a minute are allowed.
                    if (!Allow(Unknown, me, UnknownPerMinute, 60f, false)) return "You are changing your friends list too quickly. Try again in a minute.";
                    string known = KnownCharacter(name);
                    if (known == null) { Count(Unknown, me); return "There is no character named " + name + "."; }

                    // They asked you first: accepting is the friend list's answer to "add me back".
                    if (RequestOf(known, me) != null || ListOf(known)?.Find(me) != null)
                    {
                        // My own cap was checked above, so failure here means the other player's
                        // list is full.
                        if (!MakeFriends(me, known, note)) return known + "'s friends list is full.";
                        Save(); PushTo(me); PushTo(known);
                        Tell(known, "You and " + me + " are now friends.");
                        return "You and " + known + " are now friends.";
                    }
                    // Caps pending requests at 20 sent per player and 50 waiting per recipient.
                    if (_store.Requests.Count(r => ServerPlayers.Same(r.From, me)) >= MaxOutgoing)
                        return $"You have {MaxOutgoing} friend requests nobody has answered yet. Cancel some in your friends window first.";
                    if (_store.Requests.Count(r => ServerPlayers.Same(r.To, known)) >= MaxIncoming)
                        return known + " can't take more friend requests right now.";

                    // To gets the canonical spelling from KnownCharacter. At drives both expiry
                    // and ordering.
                    _store.Requests.Add(new FriendRequest { From = me, To = known, Note = note ?? "", At = Now });
                    Save();
                    PushTo(me);
                    // Only a connected recipient is told now. Others hear of it at their next
                    // login through UpdatePresence's pending count.
                    if (ServerPlayers.PeerOf(known) != 0)
                    {
                        Tell(known, me + " wants to be your friend. Accept or decline in your friends window.");
                        PushTo(known);
                    }
                    return "Friend request sent to " + known + ". You become friends when they accept.";
                }

                case "accept":
                {
                    // The requester is passed first so their note lands on their own entry. mine
                    // is read before the change, so the message can tell whose list was full.
                    FriendRequest req = RequestOf(arg, me);
                    if (req == null) return "No friend request from " + arg + ".";
                    FriendList mine = ListOf(me);
                    if (!MakeFriends(req.From, me, req.Note))
                        return (mine == null || mine.Friends.Count < MaxFriends)
                            ? req.From + "'s friends list is full."
                            : $"Your friends list is full ({MaxFriends}).";
                    Save(); PushTo(me); PushTo(req.From);
                    Tell(req.From, me + " accepted your friend request.");
                    return "You and " + req.From + " are now friends.";
                }

                case "decline":
                {
                    // The requester gets a refreshed view but no message.
                    FriendRequest req = RequestOf(arg, me);
                    if (req == null) return "No friend request from " + arg + ".";
                    _store.Requests.Remove(req);
                    Save(); PushTo(me); PushTo(req.From);
                    return "Declined " + req.From + "'s friend request.";
                }

                case "cancel":
                {
                    // The same as decline, from the sender's side.
                    FriendRequest req = RequestOf(me, arg);
                    if (req == null) return "You have no friend request out to " + arg + ".";
                    _store.Requests.Remove(req);
                    Save(); PushTo(me); PushTo(req.To);
                    return "Friend request to " + req.To + " cancelled.";
                }

                case "note":
                {
                    // The name rule is not applied, so only friends already on the list match. A
                    // note-less arg clears the note, and returning null lets the pushed list serve
                    // as the confirmation.
                    SplitNote(arg, out string name, out string note);
                    FriendEntry f = ListOf(me)?.Find(name);
                    if (f == null) return name + " is not on your friends list.";
                    if (!Allow(Adds, me, AddsPerMinute, 60f)) return "You are changing your friends list too quickly. Try again in a minute.";
                    f.Note = note ?? "";
                    Save(); PushTo(me);
                    return null;
                }

                case "remove":
                {
                    // Removal applies to both sides. A list left empty is dropped from the store,
                    // and the other list is untouched if it had no entry for me.
                    FriendList mine = ListOf(me);
                    FriendEntry f = mine?.Find(arg);
                    if (f == null) return arg + " is not on your friends list.";
                    mine.Friends.Remove(f);
                    if (mine.Friends.Count == 0) _store.Lists.Remove(mine);
                    FriendList theirs = ListOf(f.Name);
                    if (theirs != null && theirs.Friends.RemoveAll(x => ServerPlayers.Same(x.Name, me)) > 0
                        && theirs.Friends.Count == 0) _store.Lists.Remove(theirs);
                    Save(); PushTo(me); PushTo(f.Name);
                    return f.Name + " removed from your friends.";
                }

                default:
                    return "Unknown friends command '" + op + "'.";
            }
        }

        private static void SplitNote(string arg, out string name, out string note)
        {
            // Only the first '|' splits, so later bars stay in the note. For example, "Ragnar | hi
            // <b>x</b>" gives the name "Ragnar" and the note "hi bx/b". Control characters and
            // angle brackets are dropped, then the note is trimmed and cut to MaxNote.
            int bar = arg.IndexOf('|');
            name = (bar < 0 ? arg : arg.Substring(0, bar)).Trim();
            note = null;
            if (bar < 0) return;
            StringBuilder sb = new StringBuilder();
            string raw = arg.Substring(bar + 1);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                sb.Append(c);
            }
            note = sb.ToString().Trim();
            if (note.Length > MaxNote) note = note.Substring(0, MaxNote);
        }

    }
}
