/*
 * Keeps guild-booked calendar events on the server and serves them to clients over three routed
 * RPCs. Tick registers the RPC handlers whenever a new ZRoutedRpc instance appears. On the server,
 * every 15 seconds, it also sends reminders and prunes old bookings. A client request reaches
 * RPC_Request, which throttles it, dispatches it to Book, Interest, Cancel or Report, and then
 * pushes a fresh view to every peer that has asked for the list. All bookings live in one lazily
 * loaded list that each changing method saves to a JSON file, and the admin web methods read and
 * change that same list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValheimMMO.Core;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValheimMMO.Guilds;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Events
{
    /// <summary>
    /// Player-run calendar events. A guild officer books one: kind, title, text, camp,
    /// start time, length. Players can mark Interested; a player who marked Interested
    /// gets a chat line shortly before it starts. Bookings are stored on the server and
    /// pushed to the clients that ask for the calendar.
    /// </summary>
    public static class PlayerEvents
    {
        /// <summary>
        /// Client to server: an operation name plus a JSON argument. The handler is registered on
        /// every peer but acts only on the server.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_CalReq";
        /// <summary>
        /// Server to client: the whole calendar view as JSON, or an object with on set to false
        /// when the feature is off.
        /// </summary>
        public const string PushRpc = "ValheimMMO_CalPush";
        /// <summary>
        /// Server to client: one line of text, used for replies, refusals and reminders.
        /// </summary>
        public const string MsgRpc = "ValheimMMO_CalMsg";

        /// <summary>
        /// Check cleans the title with a cap of MaxTitle characters and only then tests it against
        /// this minimum.
        /// </summary>
        public const int MinTitle = 3;
        public const int MaxTitle = 40;
        /// <summary>
        /// The cap passed to the cleaner for the free text. No minimum applies, so an empty text is
        /// accepted.
        /// </summary>
        public const int MaxText = 120;
        /// <summary>
        /// Checked only when someone turns interest on. The booker's account counts as the first
        /// entry.
        /// </summary>
        public const int MaxInterested = 500;
        /// <summary>
        /// The number of distinct reporting accounts that moves an open booking to hidden.
        /// </summary>
        public const int ReportsToHide = 3;
        /// <summary>
        /// Prune cuts the list down to this size by dropping from the front, which holds the oldest
        /// insertions.
        /// </summary>
        private const int MaxStored = 400;
        /// <summary>
        /// Prune removes bookings whose End lies more than this many days in the past, whatever
        /// their state.
        /// </summary>
        private const int KeepDays = 30;
        /// <summary>
        /// A reminder goes out once the start is this many seconds away or less.
        /// </summary>
        private const int ReminderSeconds = 300;

        /// <summary>
        /// These are the only kinds Check accepts. A request's kind is matched case-insensitively
        /// after trimming and then replaced by the entry here, so stored kinds always use this
        /// spelling.
        /// </summary>
        public static readonly string[] Kinds = { "Sail race", "Duel evening", "Building contest", "Hunt", "Gathering", "Other" };

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _minLead;
        private static ConfigEntry<int> _maxAhead;
        private static ConfigEntry<int> _maxOpen;
        private static ConfigEntry<int> _maxWeek;
        private static ConfigEntry<int> _maxHours;

        /// <summary>
        /// Null until Load reads the file. Items stay in insertion order, which Prune relies on to
        /// drop the oldest first.
        /// </summary>
        private static List<PlayerEvent> _events;
        /// <summary>
        /// For each account, the realtime stamps of its non-list requests, used by Allow as a
        /// one-minute window.
        /// </summary>
        private static readonly Dictionary<string, List<float>> Recent = new Dictionary<string, List<float>>();
        /// <summary>
        /// For each peer, the earliest realtime at which another list request will be answered.
        /// </summary>
        private static readonly Dictionary<long, float> NextList = new Dictionary<long, float>();
        /// <summary>
        /// Peers that have asked for the list. PushAll sends each of them a fresh view after a
        /// change and drops peers that no longer map to a character.
        /// </summary>
        private static readonly HashSet<long> Subscribers = new HashSet<long>();
        /// <summary>
        /// The instance the handlers were registered on. When a different instance appears, Tick
        /// registers the handlers again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Realtime of the next reminder pass, so that passes run at most every 15 seconds.
        /// </summary>
        private static float _nextReminder;

        /// <summary>
        /// Stays false until Bind has created the entry.
        /// </summary>
        public static bool On => _enabled != null && _enabled.Value;

        /// <summary>
        /// Built fresh on each read from the current config values. Before Bind, the fallbacks
        /// match BookRules' own defaults.
        /// </summary>
        public static BookRules Rules => new BookRules
        {
            MinLeadMinutes = _minLead?.Value ?? 60,
            MaxDaysAhead = _maxAhead?.Value ?? 14,
            MaxOpenPerGuild = _maxOpen?.Value ?? 2,
            MaxPerWeek = _maxWeek?.Value ?? 3,
            MaxHours = _maxHours?.Value ?? 3
        };

        /// <summary>
        /// Binds every setting through ServerConfig with the ranges shown, then installs the client
        /// side. Until this runs, On is false and Rules returns the defaults.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind<bool>(config, "PlayerEvents", "Enabled", false, "Player-run calendar events: guild officers book events on the in-game calendar, players mark Interested and get a reminder, the bot mirrors them to Discord. Off: the calendar shows none, bookings are refused, nothing is stored or posted; stored bookings stay on disk");
            _minLead = ServerConfig.Bind<int>(config, "PlayerEvents", "MinLeadMinutes", 60, "The earliest an event may start after it is booked, in minutes", new AcceptableValueRange<int>(5, 1440));
            _maxAhead = ServerConfig.Bind<int>(config, "PlayerEvents", "MaxDaysAhead", 14, "How far ahead an event may be booked, in days", new AcceptableValueRange<int>(1, 60));
            _maxOpen = ServerConfig.Bind<int>(config, "PlayerEvents", "MaxOpenPerGuild", 2, "Open bookings one guild may have at once", new AcceptableValueRange<int>(1, 10));
            _maxWeek = ServerConfig.Bind<int>(config, "PlayerEvents", "MaxPerGuildPerWeek", 3, "Bookings one guild may make in seven days (cancelled ones count)", new AcceptableValueRange<int>(1, 20));
            _maxHours = ServerConfig.Bind<int>(config, "PlayerEvents", "MaxHours", 3, "The longest an event may be, in hours", new AcceptableValueRange<int>(1, 6));
            PlayerEventsClient.Install();
        }

        /// <summary>
        /// Unix seconds in UTC. Every Start, End and Created value uses this scale.
        /// </summary>
        public static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Null or a refusal message.</summary>
        public static string Check(BookRequest r, long now, int rank, string guild,
            IList<PlayerEvent> all, Func<string, bool> campOpen, Func<string, string, string, bool> reachable, BookRules rules)
        {
            // The order of the checks decides which refusal the player sees: guild, rank, kind,
            // title, length, lead time, horizon, camp, place names, the two guild quotas, then the
            // camp clash. Ranks 0 and 1 pass.
            if (string.IsNullOrEmpty(guild)) return "Only guild officers can book events. Join a guild first.";
            if (rank > 1) return "Only guild officers can book events.";
            string kind = Kinds.FirstOrDefault(k => string.Equals(k, (r.Kind ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (kind == null) return "Pick one of the event kinds.";
            // Check writes the normalised kind, title and text back into the request, so Book
            // stores the cleaned values.
            r.Kind = kind;
            r.Title = ChatChannels.Clean(r.Title, false, MaxTitle);
            // A title that cleaning shortens below three characters is refused here.
            if (r.Title.Length < MinTitle) return "Give the event a title of at least " + MinTitle + " characters.";
            r.Text = ChatChannels.Clean(r.Text, false, MaxText);
            if (r.Hours < 1 || r.Hours > rules.MaxHours) return "An event lasts 1 to " + rules.MaxHours + " hours.";
            // Example: with the 60-minute default and now = 1000, any start before 4600 is
            // refused.
            if (r.Start < now + rules.MinLeadMinutes * 60L)
            {
                // A whole number of hours reads as hours: 60 gives "1 h" and 120 gives "2 h",
                // while 90 gives "90 minutes".
                return rules.MinLeadMinutes >= 60 && rules.MinLeadMinutes % 60 == 0
                    ? "An event must start at least " + (rules.MinLeadMinutes / 60) + " h from now."
                    : "An event must start at least " + rules.MinLeadMinutes + " minutes from now.";
            }
            // With the 14-day default, the latest start allowed is now plus 1,209,600 seconds.
            if (r.Start > now + rules.MaxDaysAhead * 86400L) return "An event can be booked at most " + rules.MaxDaysAhead + " days ahead.";
            // The camp test is handed in as a parameter. Book passes CampOpen, which also requires
            // that the camp exists.
            if (string.IsNullOrEmpty(r.Camp) || !campOpen(r.Camp)) return "Pick a meeting camp the realm has opened.";
            // The camp, title and text are tested together, so naming a closed place anywhere in
            // the wording is refused.
            if (!reachable(r.Camp, r.Title, r.Text)) return "Keep names of places the realm hasn't opened out of the title and text.";
            int open = 0, week = 0;
            foreach (PlayerEvent e in all)
            {
                if (!string.Equals(e.Guild, guild, StringComparison.OrdinalIgnoreCase)) continue;
                // Only an open booking that has not ended holds a slot. Hidden, cancelled and
                // finished bookings do not.
                if (e.State == "open" && e.End > now) open++;
                // The weekly quota counts by creation time in any state, so cancelled bookings
                // still use it up.
                if (e.Created >= now - 7 * 86400L) week++;
            }
            if (open >= rules.MaxOpenPerGuild) return "Your guild already has " + open + " open event" + (open == 1 ? "" : "s") + ". Cancel one or wait until one is over.";
            if (week >= rules.MaxPerWeek) return "Your guild has booked " + week + " events this week. Try again later.";
            // The clash test spans all guilds. An open, unfinished booking at the same camp, with
            // a start less than an hour away in either direction, blocks the request. Example:
            // starts at now+7500 and now+7200 are 300 seconds apart.
            foreach (PlayerEvent e in all)
            {
                if (e.State == "open" && e.End > now && string.Equals(e.Camp, r.Camp, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(e.Start - r.Start) < 3600) return "Another event is already booked at that camp around that time.";
            }
            // Null means the request passes every check.
            return null;
        }

        /// <summary>Runnable without a game session.</summary>
        public static List<string> SelfTest()
        {
            // Each line reads ok or FAIL, then the case name, then either the refusal text or
            // "booked".
            var lines = new List<string>();
            // A case passes when getting no refusal matches wantError being false.
            void Expect(string name, string got, bool wantError) => lines.Add((string.IsNullOrEmpty(got) == !wantError ? "ok" : "FAIL") + " " + name + ": " + (got ?? "booked"));
            // A fixed clock keeps the results independent of the real time.
            const long now = 1800000000L;
            var rules = new BookRules();
            // Only "starter" is open, so "forest" serves as the closed camp.
            Func<string, bool> open = c => c == "starter";
            Func<string, string, string, bool> reach = (c, title, text) => !((title + text).ToLowerInvariant().Contains("closedzone"));
            // Each call makes a new request because Check changes the request it is given. The
            // default starts two hours ahead and lasts two hours, which passes every default rule.
            Func<BookRequest> good = () => new BookRequest { Kind = "Hunt", Title = "Boar hunt", Text = "Bring a bow", Camp = "starter", Start = now + 7200, Hours = 2 };
            var none = new List<PlayerEvent>();
            Expect("officer books", Check(good(), now, 1, "Ravens", none, open, reach, rules), false);
            Expect("member refused", Check(good(), now, 3, "Ravens", none, open, reach, rules), true);
            // int.MaxValue is the rank Book passes when there is no membership, but the empty
            // guild is refused before the rank is read.
            Expect("no guild refused", Check(good(), now, int.MaxValue, "", none, open, reach, rules), true);
            var r = good(); r.Start = now - 60; Expect("past start refused", Check(r, now, 0, "Ravens", none, open, reach, rules), true);
            r = good(); r.Start = now + 600; Expect("too soon refused", Check(r, now, 0, "Ravens", none, open, reach, rules), true);
            r = good(); r.Start = now + 15 * 86400L; Expect("too far ahead refused", Check(r, now, 0, "Ravens", none, open, reach, rules), true);
            r = good(); r.Camp = "forest"; Expect("closed camp refused", Check(r, now, 0, "Ravens", none, open, reach, rules), true);
            r = good(); r.Text = "meet in ClosedZone"; Expect("closed place in text refused", Check(r, now, 0, "Ravens", none, open, reach, rules), true);
            r = good(); r.Hours = 4; Expect("4 hours refused", Check(r, now, 0, "Ravens", none, open, reach, rules), true);
            r = good(); r.Kind = "Raid"; Expect("unknown kind refused", Check(r, now, 0, "Ravens", none, open, reach, rules), true);
            // This case passes only when the booking goes through and the cleaned title contains
            // the "[link removed]" text.
            r = good(); r.Title = "Join www.example.com now"; { var got = Check(r, now, 0, "Ravens", none, open, reach, rules); Expect("link removed from the title", got == null && r.Title.Contains("[link removed]") ? null : "title kept the link", false); }
            // Two open future bookings reach the default MaxOpenPerGuild of 2 for Ravens only, so
            // Wolves can still book.
            var busy = new List<PlayerEvent> { new PlayerEvent { Id = 1, Guild = "Ravens", Camp = "starter", Start = now + 25 * 3600, End = now + 26 * 3600, Created = now - 100, State = "open" },
                new PlayerEvent { Id = 2, Guild = "Ravens", Camp = "starter", Start = now + 50 * 3600, End = now + 51 * 3600, Created = now - 100, State = "open" } };
            Expect("third open booking refused", Check(good(), now, 0, "Ravens", busy, open, reach, rules), true);
            Expect("another guild still books", Check(good(), now, 0, "Wolves", busy, open, reach, rules), false);
            // Three bookings created within the week, one of them cancelled, reach the default
            // MaxPerWeek of 3. All of them have already ended, so the open quota is not the cause
            // of the refusal.
            var week = new List<PlayerEvent> { new PlayerEvent { Id = 1, Guild = "Ravens", Camp = "starter", Start = now - 90000, End = now - 90000 + 3600, Created = now - 200, State = "open" },
                new PlayerEvent { Id = 2, Guild = "Ravens", Camp = "starter", Start = now - 80000, End = now - 80000 + 3600, Created = now - 200, State = "cancelled" },
                new PlayerEvent { Id = 3, Guild = "Ravens", Camp = "starter", Start = now - 70000, End = now - 70000 + 3600, Created = now - 200, State = "open" } };
            Expect("fourth booking in a week refused", Check(good(), now, 0, "Ravens", week, open, reach, rules), true);
            // This Wolves booking starts 300 seconds after the request's start at the same camp,
            // and the clash test ignores guilds.
            var same = new List<PlayerEvent> { new PlayerEvent { Id = 1, Guild = "Wolves", Camp = "starter", Start = now + 7500, End = now + 7500 + 3600, Created = now - 100, State = "open" } };
            Expect("same camp same hour refused", Check(good(), now, 0, "Ravens", same, open, reach, rules), true);
            // The same list is reused. Once the booking is cancelled, neither the clash test nor
            // the open count sees it.
            same[0].State = "cancelled";
            Expect("cancelled booking frees the camp", Check(good(), now, 0, "Ravens", same, open, reach, rules), false);
            return lines;
        }

        private static string FilePath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "player_events.json");
        /// <summary>
        /// Reads the file once, and later calls return at once. A missing, empty or unreadable file
        /// leaves an empty list, so _events is never null after this call.
        /// </summary>
        private static void Load()
        {
            if (_events != null) return;
            try { _events = AtomicFile.Load<List<PlayerEvent>>(FilePath, "PlayerEvents", s => JsonConvert.DeserializeObject<List<PlayerEvent>>(s)) ?? new List<PlayerEvent>(); }
            catch (Exception e) { ValheimMMO.Plugin.Log.LogWarning("PlayerEvents: could not read " + FilePath + ": " + e.Message); _events = new List<PlayerEvent>(); }
        }

        /// <summary>
        /// Writes the whole list through AtomicFile. Does nothing if Load has not run.
        /// </summary>
        private static void Save()
        {
            if (_events == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_events, Formatting.Indented));
        }

        /// <summary>
        /// Runs in two passes: first drop bookings that ended more than 30 days ago, then cut the
        /// oldest down to 400. Example: 410 left after the first pass means the first 10 go. Saves
        /// only when the count changed.
        /// </summary>
        private static void Prune(long now)
        {
            int before = _events.Count;
            _events.RemoveAll(e => e.End < now - KeepDays * 86400L);
            if (_events.Count > MaxStored) { _events.RemoveRange(0, _events.Count - MaxStored); }
            if (_events.Count != before) Save();
        }

        /// <summary>Called every frame: registers the RPCs once there is a routed-RPC
        /// object, and on the server reminds anyone who marked Interested, shortly
        /// before the event starts.</summary>
        public static void Tick()
        {
            // Without a network session the registration is forgotten, so the next session gets
            // its handlers registered again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(ReqRpc, (sender, op, json) => { if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Request(sender, op, json); });
                _registeredOn.Register<string>(PushRpc, (sender, json) => PlayerEventsClient.Receive(json));
                _registeredOn.Register<string>(MsgRpc, (sender, text) => PlayerEventsClient.Message(text));
            }
            // Reminders and pruning run only on the server and only while the feature is on.
            if (!ZNet.instance.IsServer() || !On) return;
            if (Time.realtimeSinceStartup < _nextReminder) return;
            _nextReminder = Time.realtimeSinceStartup + 15f;
            Load();
            long now = NowUnix;
            bool wrote = false;
            foreach (PlayerEvent e in _events)
            {
                // Each booking is reminded at most once, and the flag is saved with the booking.
                if (e.State != "open" || e.Reminded) continue;
                // The window runs from five minutes before the start until the end. Example: a
                // start 240 seconds away is reminded now, while one 400 seconds away waits for a
                // later pass. A running, unfinished booking that was never reminded still gets its
                // one reminder.
                if (e.Start - now > ReminderSeconds || e.End <= now) continue;
                e.Reminded = true; wrote = true;
                Remind(e, now);
            }
            // Prune saves by itself when it removes anything. Setting wrote here also covers the
            // Reminded flags.
            if (_events.Any(e => e.End < now - KeepDays * 86400L)) { Prune(now); wrote = true; }
            if (wrote) Save();
        }

        private static void Remind(PlayerEvent e, long now)
        {
            if (e.Interested.Count == 0) return;
            // Minutes are rounded up with a minimum of 1: 241 seconds gives (241+59)/60 = 5, and a
            // start already past gives 1.
            long mins = Math.Max(1, (e.Start - now + 59) / 60);
            var text = "Event starting in " + mins + " min: " + e.Title + " (" + e.Kind + ", guild " + e.Guild
                     + ") at " + CampName(e.Camp) + ".";
            // Each ready peer's socket host name is looked up in the Interested list.
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.IsReady() && e.Interested.Contains(p.m_socket?.GetHostName() ?? ""))
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, MsgRpc, text);
        }

        private static void Reply(long peer, string text)
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, MsgRpc, text);
        }

        /// <summary>
        /// Falls back to the raw id when the camp is unknown or the lookup throws.
        /// </summary>
        private static string CampName(string id)
        {
            try { return Camps.Get(id)?.Name ?? id; } catch (Exception) { return id; }
        }

        private static void RPC_Request(long sender, string op, string json)
        {
            // When the character server has no entry, the guild server's name is used, and the
            // account falls back to the character name. A sender with neither is ignored.
            string character = CharacterServer.CharacterOf(sender) ?? GuildServer.NameOf(sender);
            string account = CharacterServer.AccountOf(sender) ?? character;
            if (string.IsNullOrEmpty(character) || string.IsNullOrEmpty(account)) return;
            // While the feature is off, every operation gets only the off view in reply.
            if (!On) { Push(sender, character, account); return; }
            // List requests skip the per-account rate limit and use their own four-second per-peer
            // throttle instead.
            if (op != "list" && !Allow(account)) { Reply(sender, "You are doing that too often. Wait a moment."); return; }
            if (op == "list")
            {
                // A list request that comes too early is dropped without any reply.
                if (NextList.TryGetValue(sender, out float at) && Time.realtimeSinceStartup < at) return;
                NextList[sender] = Time.realtimeSinceStartup + 4f;
                Subscribers.Add(sender);
                Push(sender, character, account);
                return;
            }
            Load();
            JObject a;
            // Malformed JSON drops the request silently, while an empty argument becomes an empty
            // object.
            try { a = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json); }
            catch (Exception) { return; }
            string err = null;
            switch (op)
            {
                case "book": err = Book(sender, character, account, a); break;
                case "interest": err = Interest(account, a); break;
                // A player's cancel is never an admin cancel, and a missing id becomes 0.
                case "cancel": err = Cancel(character, account, (int?)a["id"] ?? 0, false); break;
                case "report": err = Report(sender, character, account, a); break;
                default: return;
            }
            // Report's thank-you comes back as err, so it reaches the player here, while Book
            // sends its own confirmation. Every handled operation, refused or not, ends in a push
            // to all subscribers.
            if (err != null) Reply(sender, err);
            PushAll();
        }

        /// <summary>
        /// A sliding one-minute window per account: a thirteenth request within 60 seconds is
        /// refused. Refused requests are not logged, so the window frees up as old stamps age out.
        /// </summary>
        private static bool Allow(string account)
        {
            if (!Recent.TryGetValue(account, out List<float> log)) Recent[account] = log = new List<float>();
            log.RemoveAll(t => Time.realtimeSinceStartup - t > 60f);
            if (log.Count >= 12) return false;
            log.Add(Time.realtimeSinceStartup);
            return true;
        }

        private static bool CampOpen(string camp)
        {
            // The camp has to be open by the calendar's rule and also exist in Camps.
            return GameCalendar.CampIsOpen(camp) && CampExists(camp);
        }

        private static bool CampExists(string camp)
        {
            try { return Camps.Get(camp) != null; } catch (Exception) { return false; }
        }

        private static string Book(long sender, string character, string account, JObject a)
        {
            Guild g = GuildServer.GuildOf(character);
            GuildMember m = g?.Find(character);
            var request = new BookRequest
            {
                Kind = (string)a["kind"] ?? "", Title = (string)a["title"] ?? "", Text = (string)a["text"] ?? "",
                Camp = (string)a["camp"] ?? "", Start = (long?)a["start"] ?? 0, Hours = (int?)a["hours"] ?? 0
            };
            long now = NowUnix;
            // The rank passed to Check is int.MaxValue without a membership, 0 with the booking
            // permission, and otherwise the member's rank but at least 2. So Check's rank > 1 test
            // refuses everyone without the permission, whatever their rank.
            string err = Check(request, now, m == null ? int.MaxValue : (GuildServer.Can(g, m, GuildPerm.BookEvents) ? 0 : Math.Max(m.Rank, 2)), g != null ? g.Name : null, _events, CampOpen,
                (camp, title, text) => GameCalendar.Reachable(new CalendarEntry { Camp = camp, Title = title, Detail = text, Category = "player" }), Rules);
            if (err != null) return err;
            var e = new PlayerEvent
            {
                Id = _events.Count > 0 ? _events.Max(x => x.Id) + 1 : 1,
                Guild = g.Name, Booker = m.Name, BookerAccount = account,
                Kind = request.Kind, Title = request.Title, Text = request.Text, Camp = request.Camp,
                Start = request.Start, End = request.Start + request.Hours * 3600L,
                Created = now, Interested = new List<string> { account }
            };
            _events.Add(e);
            // Prune saves only when it removes something, so the explicit Save that follows stores
            // the new booking.
            Prune(now);
            Save();
            ValheimMMO.Plugin.Log.LogInfo($"PlayerEvents: #{e.Id} '{e.Title}' booked by {m.Name} of {g.Name} for {DateTimeOffset.FromUnixTimeSeconds(e.Start):u}");
            GuildServer.Broadcast(g, m.Name + " booked the event '" + e.Title + "' (" + e.Kind + ") on the calendar.", null);
            Reply(sender, "Booked: " + e.Title + ". It is on the calendar.");
            return null;
        }

        private static PlayerEvent Find(int id) => _events.FirstOrDefault(e => e.Id == id);

        private static string Interest(string account, JObject a)
        {
            PlayerEvent e = Find((int?)a["id"] ?? 0);
            long now = NowUnix;
            if (e == null || e.State != "open" || e.End <= now) return "That event is no longer open.";
            // Without an "on" value the call toggles the account's interest.
            bool on = (bool?)a["on"] ?? !e.Interested.Contains(account);
            // Refuse past the cap; turning it off always works.
            if (on && !e.Interested.Contains(account)) { if (e.Interested.Count >= MaxInterested) return "That event is full of interested players."; e.Interested.Add(account); }
            else if (!on) e.Interested.Remove(account);
            // Saves even when nothing changed.
            Save();
            return null;
        }

        /// <summary>Does the character hold the guild permission that
        /// books and cancels events, in the named guild?</summary>
        private static bool OfficerOf(string character, string guildName)
        {
            // Only the character's current guild counts, so holding the permission in another
            // guild gives no right here.
            Guild g = GuildServer.GuildOf(character);
            GuildMember m = g?.Find(character);
            return m != null && GuildServer.Can(g, m, GuildPerm.BookEvents) && string.Equals(g.Name, guildName, StringComparison.OrdinalIgnoreCase);
        }

        private static string Cancel(string character, string account, int id, bool admin)
        {
            PlayerEvent e = Find(id);
            // Only open bookings can be cancelled, so hidden ones stay hidden.
            if (e == null || e.State != "open") return "That event is not open.";
            if (!admin && !OfficerOf(character, e.Guild)) return "Only an officer of the booking guild can cancel it.";
            // CancelledBy holds the character's name, or "admin" for web admin cancels.
            e.State = "cancelled"; e.CancelledBy = character;
            Save();
            // The guild is looked up by name, and no broadcast goes out if the guild no longer
            // exists.
            Guild g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, e.Guild, StringComparison.OrdinalIgnoreCase));
            if (g != null) GuildServer.Broadcast(g, "The event '" + e.Title + "' was cancelled by " + character + ".", null);
            return null;
        }

        private static string Report(long sender, string character, string account, JObject a)
        {
            PlayerEvent e = Find((int?)a["id"] ?? 0);
            // Hidden bookings can still be reported. Reaching three reporters hides an open
            // booking.
            if (e == null || e.State == "cancelled") return "That event is not on the calendar.";
            // Each account can report a booking once, which keeps the reporter count to distinct
            // accounts.
            if (e.Reporters.Contains(account)) return "You already reported that event.";
            e.Reporters.Add(account);
            if (e.Reporters.Count >= ReportsToHide && e.State == "open") { e.State = "hidden"; e.HiddenBy = "reports"; }
            Save();
            // Every report is also filed with Reports, naming the booker and the booker's account.
            Reports.AddExternal(character, account, e.Booker, e.BookerAccount,
                "Calendar event #" + e.Id + " '" + e.Title + "': " + e.Text, sender);
            return "Thank you. The moderators will look at that event.";
        }

        // ---- what players see ----

        /// <summary>Open events that have not ended more than an hour ago.</summary>
        private static bool Visible(PlayerEvent e, long now) => e.State == "open" && e.End > now - 3600L;

        /// <summary>The colour the guild wears, for a marker on the calendar.</summary>
        private static string ColourOf(string guildName)
        {
            // A guild that is not found passes a colour of -1, together with the name, to
            // GuildPerks.Effective.
            Guild g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guildName, StringComparison.OrdinalIgnoreCase));
            return GuildPerks.HexOf(GuildPerks.Effective(g?.Colour ?? -1, guildName ?? ""));
        }

        private static JObject ViewFor(string character, string account)
        {
            // Builds one player's view: visible bookings by start time, at most 200, each marked
            // with whether this account is interested and whether this character may cancel it. It
            // adds the open camps and the limits the booking form shows.
            long now = NowUnix;
            Guild g = GuildServer.GuildOf(character);
            GuildMember m = g?.Find(character);
            var list = new JArray();
            foreach (PlayerEvent e in _events.Where(x => Visible(x, now)).OrderBy(x => x.Start).Take(200))
                list.Add(new JObject
                {
                    ["id"] = e.Id, ["guild"] = e.Guild, ["colour"] = ColourOf(e.Guild), ["booker"] = e.Booker,
                    ["kind"] = e.Kind, ["title"] = e.Title, ["text"] = e.Text,
                    ["start"] = e.Start, ["end"] = e.End, ["camp"] = e.Camp, ["campName"] = CampName(e.Camp),
                    ["interested"] = e.Interested.Count, ["mine"] = e.Interested.Contains(account),
                    ["canCancel"] = OfficerOf(character, e.Guild)
                });
            var camps = new JArray();
            // A failing camp lookup leaves the camp list empty or partial instead of failing the
            // whole view.
            try { foreach (Camps.Camp c in Camps.All) if (GameCalendar.CampIsOpen(c.Id)) camps.Add(new JObject { ["id"] = c.Id, ["name"] = c.Name }); } catch (Exception) { }
            BookRules rules = Rules;
            return new JObject
            {
                ["on"] = true,
                ["canBook"] = m != null && GuildServer.Can(g, m, GuildPerm.BookEvents),
                ["guild"] = g?.Name ?? "",
                ["minLead"] = rules.MinLeadMinutes, ["maxAhead"] = rules.MaxDaysAhead, ["maxHours"] = rules.MaxHours,
                ["camps"] = camps, ["events"] = list
            };
        }

        private static void Push(long peer, string character, string account)
        {
            // The off view is sent without loading the file.
            if (!On) { ZRoutedRpc.instance.InvokeRoutedRPC(peer, PushRpc, "{\"on\":false}"); return; }
            Load();
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, PushRpc, ViewFor(character, account).ToString(Formatting.None));
        }

        private static void PushAll()
        {
            // Iterates over a copy because stale peers are removed from Subscribers inside the
            // loop.
            foreach (long peer in Subscribers.ToArray())
            {
                string character = CharacterServer.CharacterOf(peer) ?? GuildServer.NameOf(peer);
                string account = CharacterServer.AccountOf(peer) ?? character;
                // A peer that no longer maps to a character is unsubscribed instead of being sent
                // a view.
                if (string.IsNullOrEmpty(character)) Subscribers.Remove(peer);
                else Push(peer, character, account);
            }
        }

        // ---- admin web ----

        private static object Row(PlayerEvent e, long now) => new
        {
            id = e.Id, guild = e.Guild, booker = e.Booker, kind = e.Kind, title = e.Title, text = e.Text,
            camp = e.Camp, campName = CampName(e.Camp), start = e.Start, end = e.End, state = e.State,
            hiddenBy = e.HiddenBy, cancelledBy = e.CancelledBy, interested = e.Interested.Count,
            reports = e.Reporters.Count, discordId = e.DiscordId, colour = ColourOf(e.Guild),
            running = e.Start <= now && e.End > now
        };

        /// <summary>All bookings newest first, or the visible ones by start time.</summary>
        public static object ListForAdmin(bool all, int limit)
        {
            // With all set, every stored booking comes newest first by list order; otherwise only
            // visible bookings come, by start time. The limit is clamped to between 1 and 400.
            Load();
            long now = NowUnix;
            IEnumerable<PlayerEvent> rows = all ? _events.AsEnumerable().Reverse() : _events.Where(e => Visible(e, now)).OrderBy(e => e.Start);
            return new
            {
                on = On, now,
                events = rows.Take(Mathf.Clamp(limit, 1, MaxStored)).Select(e => Row(e, now)).ToArray()
            };
        }

        public static object CancelFromWeb(int id, string account, bool asAdmin)
        {
            // Each refusal throws ArgumentException carrying the message for the web caller.
            if (!On) throw new ArgumentException("player events are switched off");
            Load();
            PlayerEvent e = Find(id) ?? throw new ArgumentException("no event #" + id);
            string eff = null;
            if (!asAdmin)
            {
                if (string.IsNullOrEmpty(account)) throw new ArgumentException("account is required");
                // Without admin rights, any non-GM character of the account that is an officer of
                // the booking guild cancels in its own name.
                IEnumerable<string> mine = CharacterServer.All.Where(r => r.Account == account && !r.Gm).Select(r => r.Name);
                eff = mine.FirstOrDefault(x => OfficerOf(x, e.Guild));
                if (eff == null) throw new ArgumentException("only an officer of the booking guild can cancel this event");
            }
            // Passed as an admin cancel because the officer check has already been done above.
            string refused = Cancel(eff ?? "admin", account ?? "admin", id, true);
            if (refused != null) throw new ArgumentException(refused);
            PushAll();
            return Row(e, NowUnix);
        }

        public static object Hide(int id, bool hide, string by)
        {
            Load();
            PlayerEvent e = Find(id) ?? throw new ArgumentException("no event #" + id);
            // Unhiding sets the state to open, also for a booking hidden by reports, while
            // cancelled bookings stay as they are. This works while the feature is off and pushes
            // only when the feature is on and networked.
            if (e.State == "cancelled") throw new ArgumentException("that event is cancelled");
            e.State = hide ? "hidden" : "open";
            e.HiddenBy = hide ? (by ?? "admin") : "";
            Save();
            if (On && ZNet.instance != null) PushAll();
            return Row(e, NowUnix);
        }

        public static object SetDiscordId(int id, string discordId)
        {
            Load();
            PlayerEvent e = Find(id) ?? throw new ArgumentException("no event #" + id);
            // A null id is stored as an empty string.
            e.DiscordId = discordId ?? "";
            Save();
            return Row(e, NowUnix);
        }

        /// <summary>
        /// Sets config values from a JSON object, each one only when present. The wipe option
        /// empties the stored list, saves it and pushes the empty view.
        /// </summary>
        public static object TestSet(JObject a)
        {
            if (a["enabled"] != null) _enabled.Value = (bool)a["enabled"];
            if (a["minLead"] != null) _minLead.Value = (int)a["minLead"];
            if (a["maxOpen"] != null) _maxOpen.Value = (int)a["maxOpen"];
            if (a["maxWeek"] != null) _maxWeek.Value = (int)a["maxWeek"];
            if (a["wipe"] != null && (bool)a["wipe"]) { Load(); _events.Clear(); Save(); PushAll(); }
            // The count is 0 when the list was never loaded.
            return new { on = On, rules = Rules, count = _events?.Count ?? 0 };
        }

        /// <summary>Offboarding: drop an account from interest and report lists,
        /// and clear it as the booker account of its bookings.</summary>
        public static int EraseAccount(string account)
        {
            Load();
            int hits = 0;
            foreach (PlayerEvent e in _events)
            {
                // hits counts the interest and report entries removed plus each booker account
                // cleared. The file is saved only when any was found, and the booker's character
                // name stays on the booking.
                hits += e.Interested.RemoveAll(a => a == account) + e.Reporters.RemoveAll(a => a == account);
                if (e.BookerAccount == account) { e.BookerAccount = ""; hits++; }
            }
            if (hits > 0) Save();
            return hits;
        }
    }

    /// <summary>
    /// One stored booking, serialised to JSON by Newtonsoft. Times are Unix seconds, and Book sets
    /// End to Start plus the hours.
    /// </summary>
    public sealed class PlayerEvent
    {
        public int Id;
        public string Guild = "";
        public string Booker = "";
        public string BookerAccount = "";
        public string Kind = "";
        public string Title = "";
        public string Text = "";
        public string Camp = "";
        public long Start;
        public long End;
        public long Created;
        /// <summary>"open", "cancelled" or "hidden".</summary>
        public string State = "open";
        public string HiddenBy = "";
        public string CancelledBy = "";
        /// <summary>
        /// Account names. The MaxInterested cap applies only when an account is added.
        /// </summary>
        public List<string> Interested = new List<string>();
        /// <summary>
        /// Reporting accounts. When ReportsToHide of them are reached on an open booking, it is
        /// hidden.
        /// </summary>
        public List<string> Reporters = new List<string>();
        /// <summary>
        /// Set by Tick when the single reminder is sent.
        /// </summary>
        public bool Reminded;
        /// <summary>Set once the event is posted in Discord.</summary>
        public string DiscordId = "";
    }
}
