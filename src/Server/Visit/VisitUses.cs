using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Finder;
using ValheimMMO.Party;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Instances;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// What visits are used for on this host: the busy-town hint, trip offers and event prompts,
    /// the requests a player sends about them, the arrival greeting, and when a visitor goes home.
    /// Other realms' camp counts come from the hub's "camps" pool, which this host also publishes to.
    /// </summary>
    public static class VisitUses
    {
        /// <summary>Pool name under which each host publishes its camp counts.</summary>
        public const string CampsPool = "camps";

        public static ConfigEntry<bool> AutoTownVisits;
        public static ConfigEntry<int> TownMarginPlayers;
        public static ConfigEntry<int> TownCooldownMinutes;
        public static ConfigEntry<float> TownMarginRatio;
        public static ConfigEntry<float> TownLeaveGrace;

        /// <summary>Test hook: report this host as full without filling it.</summary>
        public static bool TestFull = false;

        private static float _nextPublish;
        private static float _nextRead;
        private static float _nextScan;

        public static void Bind(ConfigFile config)
        {
            AutoTownVisits = ServerConfig.Bind(config, "Visits", "AutoTownVisits", true,
                "A player who walks into a camp or town whose twin on another realm with the same map clearly has "
                + "more players gets a short hint (travel there at the camp's quest giver); never a trip by itself");
            TownMarginPlayers = ServerConfig.Bind(config, "Visits", "TownMarginPlayers", 3,
                "Busy towns: the other realm's camp needs at least this many more players than this one's...");
            TownMarginRatio = ServerConfig.Bind(config, "Visits", "TownMarginRatio", 0.5f,
                "...and at least this much more (0.5 = 50% more)");
            TownCooldownMinutes = ServerConfig.Bind(config, "Visits", "TownCooldownMinutes", 5,
                "Busy towns: at most one hint per player within this many minutes; world events: no question "
                + "within this many minutes of the last one");
            TownLeaveGrace = ServerConfig.Bind(config, "Visits", "TownLeaveGrace", 20f,
                "Busy towns: meters beyond the camp's edge a visitor may go before the walk home starts (then TownLeaveSeconds)");
        }

        /// <summary>One hint per player per TownCooldownMinutes (and that cooldown again after an automatic
        /// trip offer was taken or skipped). TestCooldown overrides it while zero or more.</summary>
        private static long Cooldown =>
            TestCooldown >= 0 ? TestCooldown : (TownCooldownMinutes?.Value ?? 5) * 60L;

        private static void Note(string line)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            // Only the newest 100 lines are kept; the oldest is dropped.
            if (Log.Count > 100) Log.RemoveAt(0);
            Visits.Note(line);
        }

        /// <summary>Per-product wiring: the handlers this host adds.</summary>
        internal static void Register()
        {
            FinderHub.Register();
            BgHub.Register();
            ValheimMMO.Party.PartyHub.Register();
            VisitChat.Register();
            VisitFriends.Register();
        }

        // ------------------------------------------------------------------ scanning

        /// <summary>Refresh the pool entry and read what the other hosts say; check our own players.
        /// Instances are someone else's turf: no welcome hint chases a player into a dungeon.</summary>
        public static void Tick()
        {
            if (!Visits.On) return;
            // On an instance only the party hub ticks: no camps are published, read or scanned
            // there.
            if (Instances.Instances.IsInstance) { ValheimMMO.Party.PartyHub.Tick(); return; }
            if (Time.time >= _nextPublish)
            {
                // Each deadline is set from the current time, so publishing and reading run about
                // every 10 s and the town scan about every second.
                _nextPublish = Time.time + 10f;
                PublishCamps();
            }
            if (Time.time >= _nextRead)
            {
                _nextRead = Time.time + 10f;
                HubNotes.PoolGet(CampsPool, ReadCamps, null);
            }
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 1f;
                ScanTowns();
            }
            FinderHub.Tick();
            BgHub.Tick();
            ValheimMMO.Party.PartyHub.Tick();
        }

        /// <summary>Online players on this host by the camp their position is inside; players in the
        /// wilds or underground (above 1000 m) are not counted.</summary>
        public static Dictionary<string, int> CampCounts()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (DungeonServer.Online p in DungeonServer.OnlinePlayers())
            {
                Camps.Camp camp = Camps.ZoomAreaCamp(p.Pos);
                // Players above 1000 m are left out even when their X/Z lies inside a camp, so a
                // camp's count covers only those at ground level. Every matching player adds one
                // to that camp's entry.
                if (camp != null && p.Pos.y < 1000f) counts[camp.Id] = (counts.TryGetValue(camp.Id, out int c) ? c : 0) + 1;
            }
            return counts;
        }

        private static void PublishCamps()
        {
            JObject counts = new JObject();
            foreach (KeyValuePair<string, int> kv in CampCounts()) counts[kv.Key] = kv.Value;
            // A host reports itself full when the test flag is set, when anyone is waiting in the
            // login queue, or when online players have reached the queue cap.
            JObject e = new JObject { [CampsPool] = counts, ["online"] = ZNet.instance.GetNrOfPlayers(), ["seed"] = Visits.Seed, ["name"] = Visits.RealmName, ["full"] = TestFull || LoginQueue.Length > 0 || ZNet.instance.GetNrOfPlayers() >= LoginQueue.Cap, ["visits"] = Visits.Enabled.Value, ["travel"] = Visits.UseOn("travel"), ["version"] = HubClient.Version };
            // The entry goes out as a one-element array; ReadCamps reads back only the first
            // element of each realm's entries.
            HubNotes.PoolPut(CampsPool, new JArray(e), null);
        }

        private static Dictionary<string, JObject> _camps = new Dictionary<string, JObject>();

        private static void ReadCamps(JArray pools)
        {
            Dictionary<string, JObject> next = new Dictionary<string, JObject>();
            foreach (JObject entry in pools.OfType<JObject>())
            {
                string realm = (string)entry["realm"];
                // Our own realm comes back from the pool too and is skipped, so _camps only ever
                // holds other realms.
                if (realm == null || realm == HubClient.RealmId) continue;
                JObject e = (entry["entries"] as JArray)?.FirstOrDefault() as JObject;
                if (e != null) next[realm] = e;
            }
            // The whole map is replaced, not merged, so a realm that stops publishing drops out on
            // the next read.
            _camps = next;
            CampsKnown = true;
        }

        /// <summary>Whether "camps" entries have been read (from the hub, or a test fake): whether an
        /// empty _camps means "no other realms" rather than "we haven't looked yet".</summary>
        public static bool CampsKnown;

        internal static int CountOn(string realm, string camp)
        {
            // A realm or camp missing from the pool counts as 0.
            int n = _camps.TryGetValue(realm, out JObject e) ? (int?)e[CampsPool]?[camp] ?? 0 : 0;
            // A fake count for this realm and camp wins over the pool. A realm with fakes but none
            // for this camp falls back to the pool value.
            return FakeCamps.TryGetValue(realm, out Dictionary<string, int> fake) && fake.TryGetValue(camp, out int f) ? f : n;
        }

        /// <summary>Test hook: per-realm camp counts that stand in for (and override) what the pool says.</summary>
        public static readonly Dictionary<string, Dictionary<string, int>> FakeCamps = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>Every realm known from the pool or the test fakes, this one excluded.</summary>
        private static IEnumerable<string> OtherRealms() =>
            _camps.Keys.Union(FakeCamps.Keys).Where(r => r != HubClient.RealmId).Distinct();

        /// <summary>The other realm on this map whose twin of this camp clearly has more players than
        /// <paramref name="here"/> (by TownMarginPlayers and TownMarginRatio), not full and with visits on;
        /// the busiest such camp wins, then the realm with more players online. Null if there is none.</summary>
        public static string BusierRealm(string camp, int here)
        {
            string best = null;
            int bestCount = -1, bestOnline = -1;
            foreach (string r in OtherRealms())
            {
                JObject e = _camps.TryGetValue(r, out JObject got) ? got : null;
                bool fake = FakeCamps.ContainsKey(r);
                if (!fake)
                {
                    // Pool realms must be on this world seed and must not report full or visits
                    // off.
                    if (e == null || (string)e["seed"] != Visits.Seed) continue;
                    if ((bool?)e["full"] == true || (bool?)e["visits"] == false) continue;
                }
                else if (e != null && (bool?)e["full"] == true) continue;
                int there = CountOn(r, camp);
                // Both margins must hold. With defaults and here = 4, there must be at least 7 (4
                // + 3) and at least 6 (4 × 1.5), so 7. With here = 10 it must be at least 13 and
                // at least 15, so 15. With here = 0, 3 players is enough.
                if (there < here + (TownMarginPlayers?.Value ?? 3)) continue;
                if (there < here * (1f + (TownMarginRatio?.Value ?? 0.5f))) continue;
                // A realm with no pool entry (fake only) uses its camp count as its online count
                // for the tie-break.
                int online = (int?)e?["online"] ?? there;
                // The larger camp wins; an equal camp goes to the realm with more players online.
                // Otherwise the first realm seen is kept.
                if (there > bestCount || (there == bestCount && online > bestOnline))
                {
                    best = r;
                    bestCount = there;
                    bestOnline = online;
                }
            }
            return best;
        }

        /// <summary>A realm's display name: what it publishes, else what the mail knows.</summary>
        public static string RealmNameOf(string realm)
        {
            if (_camps.TryGetValue(realm, out JObject e))
            {
                string name = (string)e["name"];
                if (!string.IsNullOrEmpty(name)) return name;
            }
            return VisitMail.RealmNameOf(realm);
        }

        // ------------------------------------------------------------------ the hint

        private static readonly Dictionary<string, long> LastAutoTrip = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> LastHint = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> InCamp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Offer> Offers = new Dictionary<string, Offer>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AutoOff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, JObject> Prompts = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> PromptedAt = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> EventOfferedAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> EventToldAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private class Offer { public string Realm, RealmName, Camp; public long At; public JObject Detail; public string Purpose; public Vector3 Arrive; public bool Party, Asked; }
        /// <summary>Recent visit decisions, newest last (at most 100).</summary>
        public static readonly List<string> Log = new List<string>();
        public static int TestCooldown = -1;

        private static void ScanTowns()
        {
            bool autoOn = (AutoTownVisits?.Value ?? true) && Visits.UseOn("travel");
            Dictionary<string, int> counts = CampCounts();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DungeonServer.Online p in DungeonServer.OnlinePlayers())
            {
                if (string.IsNullOrEmpty(p.Name)) continue;
                seen.Add(p.Name);
                // InCamp is written before any filter below, even for players who get no hint.
                // That way "walked in" is always measured against the previous scan.
                Camps.Camp camp = p.Pos.y < 1000f ? Camps.ZoomAreaCamp(p.Pos) : null;
                string was = InCamp.TryGetValue(p.Name, out string w) ? w : null;
                InCamp[p.Name] = camp?.Id;
                if (camp == null) continue;
                // Only on walking into a camp, and never for visitors or players who turned hints off.
                if (!autoOn || camp.Id == was || CharacterServer.IsVisitorName(p.Name) || AutoOff.Contains(p.Name)) continue;
                if (CharacterServer.ByName(p.Name)?.Gm == true) continue; // gods are shown, not sent away
                if (LastHint.TryGetValue(p.Name, out long then) && Visits.Now - then < Cooldown) continue;
                // CampCounts includes this player, so one is taken off. Math.Max keeps the value
                // at 0 or more.
                int here = Math.Max(0, (counts.TryGetValue(camp.Id, out int c) ? c : 0) - 1); // not counting themselves
                string realm = BusierRealm(camp.Id, here);
                if (realm == null) continue;
                // The cooldown starts only when a hint is actually sent.
                LastHint[p.Name] = Visits.Now;
                string text = $"{RealmNameOf(realm)}'s {camp.Name} is busier right now: the quest giver here can take you there.";
                Visits.Send(p.Peer, "hint", new JObject { ["text"] = text, ["realm"] = realm, ["camp"] = camp.Id });
                Note($"{p.Name}: hint: {camp.Name} has {CountOn(realm, camp.Id)} players on {realm}, {here} others here");
            }
            // Players who went offline are forgotten, so coming back inside a camp counts as
            // walking in again.
            foreach (string n in InCamp.Keys.Where(n => !seen.Contains(n)).ToList()) InCamp.Remove(n);
            // Offers run out after 60 s; this sweep runs with the once-a-second scan.
            foreach (string n in Offers.Where(kv => Visits.Now - kv.Value.At > 60).Select(kv => kv.Key).ToList()) Offers.Remove(n);
        }

        /// <summary>The realms a traveller could go to for this camp: other realms on the same map, not
        /// full, with visits and travel on and a compatible version, sorted by how busy their camp is.</summary>
        public static List<JObject> OpenRealms(string camp)
        {
            List<JObject> open = new List<JObject>();
            foreach (string r in OtherRealms())
            {
                JObject e = _camps.TryGetValue(r, out JObject got) ? got : null;
                bool fake = FakeCamps.ContainsKey(r);
                if (!fake)
                {
                    if (e == null || (string)e["seed"] != Visits.Seed || (bool?)e["visits"] == false || (bool?)e["travel"] == false) continue;
                }
                if ((bool?)e?["full"] == true) continue;
                // A realm that publishes no version is not checked for compatibility.
                if (e?["version"] != null && RealmVersion.Problem("", (string)e["version"], HubClient.Version) != null) continue;
                open.Add(new JObject { ["realm"] = r, ["name"] = RealmNameOf(r), ["players"] = CountOn(r, camp), ["online"] = (int?)e?["online"] ?? 0 });
            }
            // Busiest camp first.
            return open.OrderByDescending(j => (int)j["players"]).ToList();
        }

        /// <summary>Why this player can't be moved right now; null if they can. The checks that
        /// VisitHome would refuse later, asked before the offer goes out.</summary>
        internal static string WhyNotNow(long peer, string name, string purpose = "town")
        {
            if (BgServer.MatchOf(name) != null) return "a battle is waiting";
            if (FinderServer.CheckOf(name) != null) return "a finder group is forming";
            if (TradeServer.InTrade(name)) return "a trade is open";
            if (EscrowWaiting(peer)) return "something is being saved";
            string acct = CharacterServer.ByName(name)?.Account;
            return VisitHome.WhyNot(name, acct, purpose, "?");
        }

        private static bool EscrowWaiting(long peer) => EscrowLedger.PendingCount(peer) > 0;

        /// <summary>A player's visit request, by op; anything not handled here goes to the party hub.</summary>
        internal static void Request(long sender, string name, string op, JObject a)
        {
            switch (op)
            {
                case "carry":
                    VisitCarry.Receive(name, a);
                    break;
                case "carry_get":
                    VisitCarry.Give(sender, name);
                    break;
                case "auto_go":
                    if (!Offers.TryGetValue(name, out Offer o)) break;
                    // The offer is used up and the trip cooldown starts before the checks below. A
                    // refused trip still needs a new offer and still counts against the cooldown.
                    Offers.Remove(name);
                    LastAutoTrip[name] = Visits.Now;
                    Vector3 spot = ZNet.instance.GetPeer(sender)?.m_refPos ?? o.Arrive; // where they stand now; the offer's spot if the peer is gone
                    if (o.Purpose == "town" || o.Purpose == "travel")
                    {
                        // They walked out of the camp before accepting.
                        if (Camps.ZoomAreaCamp(spot, 5f)?.Id != o.Camp) { Visits.Tell(sender, "You left the camp: you stay here.", true); break; }
                    }
                    if (o.Purpose == "event")
                    {
                        // The same rule by the event's own radius (plus slack, so the run's edge is not
                        // a trap door): an offer held past the event is no ticket.
                        float at = Utils.DistanceXZ(spot, o.Arrive);
                        // A detail without a radius makes r null, and the comparison below is then
                        // false, so no distance limit applies.
                        float? r = (float?)o.Detail["radius"] + 60f;
                        if (at > r) { Visits.Tell(sender, "You left the area: you stay here.", true); break; }
                    }
                    // Party offers go as a party unless the request explicitly sends party =
                    // false.
                    if (o.Party && (bool?)a["party"] != false)
                    {
                        ValheimMMO.Party.EventParty.Go(sender, name, o.Purpose, o.Realm, o.RealmName, o.Detail, spot);
                    }
                    else VisitHome.Begin(sender, o.Purpose, o.Realm, o.Detail, spot, why => { if (why != null) { Visits.TripFailed(sender, $"Can't travel to {o.RealmName}: {why}"); Note($"{name}: trip to {o.Realm} not possible: {why}"); } });
                    break;
                case "travel_state":
                    ValheimMMO.Party.EventParty.SetReport(name, (string)a["why"]);
                    break;
                case "camp_realms":
                    CampTravel.Realms(sender, name, a);
                    break;
                case "camp_travel":
                    CampTravel.Ask(sender, name, a);
                    break;
                case "prefs":
                    // Each prefs message sets the opt-out afresh: only an explicit false turns
                    // hints off, and a missing flag turns them back on.
                    if ((bool?)a["autoTowns"] == false) AutoOff.Add(name); else AutoOff.Remove(name);
                    // Answer with the home's pause and trip budget, which the panel cannot know on its own.
                    if (!CharacterServer.IsVisitorName(name))
                    {
                        string acct = CharacterServer.AccountOf(sender);
                        long paused = VisitHome.AutoPausedFor(acct);
                        Visits.Send(sender, "status", new JObject { ["visiting"] = false, ["paused"] = paused, ["trips"] = VisitHome.SwitchesThisHour(acct), ["budget"] = VisitHome.SwitchBudget, ["wait"] = VisitHome.BudgetWait(acct) });
                        // Seconds are rounded up to whole minutes: 61 s shows 2 min, 60 s shows 1.
                        if (paused > 0) Visits.Tell(sender, $"Automatic trips paused for {(paused + 59) / 60} min (you chose to go home).", false);
                    }
                    break;
                case "auto_skip":
                    // The trip cooldown starts only if an offer was actually pending.
                    if (Offers.Remove(name))
                    {
                        LastAutoTrip[name] = Visits.Now;
                        Note($"{name}: stays ({(string)a["why"]})");
                    }
                    // They chose to stay: automatic trips pause for a while.
                    if ((bool?)a["chose"] == true)
                    {
                        string acct = CharacterServer.AccountOf(sender);
                        VisitHome.ChoseHome(acct);
                        Visits.Send(sender, "status", new JObject { ["visiting"] = false, ["paused"] = VisitHome.AutoPausedFor(acct) });
                        Visits.Tell(sender, $"You stay here. Automatic trips paused for {(VisitHome.AutoPausedFor(acct) + 59) / 60} min.", false);
                    }
                    break;
                case "event_here":
                {
                    if (!Prompts.TryGetValue(name, out JObject pr)) { Visits.Tell(sender, "There is nothing to join here.", true); break; }
                    ZNetPeer pk = ZNet.instance.GetPeer(sender);
                    Vector3 ppos = pk?.m_refPos ?? Vector3.zero;
                    bool near = false;
                    // Without a peer, near stays false. With a peer but no radius in the prompt,
                    // near is true.
                    if (pk != null) { float at = Utils.DistanceXZ(ppos, Visits.Vec(pr["spot"])); float? r = (float?)pr["radius"] + 60f; near = !(at > r); }
                    if (!near) { Visits.Tell(sender, "Go to the event to join it.", true); break; }
                    // The prompt is used up only once the player is close enough; a refused "too
                    // far" keeps it for another try.
                    Prompts.Remove(name);
                    if ((bool?)pr["party"] == true) ValheimMMO.Party.EventParty.Go(sender, name, "event", (string)pr["realm"], RealmNameOf((string)pr["realm"]), (JObject)pr["detail"], ppos);
                    else VisitHome.Begin(sender, "event", (string)pr["realm"], (JObject)pr["detail"], ppos, why => { if (why != null) Visits.TripFailed(sender, $"Can't join the event: {why}"); });
                    break;
                }
                default:
                    ValheimMMO.Party.PartyHub.Request(sender, name, op, a);
                    break;
            }
        }

        /// <summary>Stand at a running event, told it is busy elsewhere: ask whether to join it. Asked once
        /// per player and event per 5 min: ignoring it must not become a nag.</summary>
        public static void PromptHere(long peer, string name, string realm, string realmName, JObject detail, Vector3 spot, float radius, string text, bool party = false)
        {
            // Prompt repeats are limited per player and event key, for 300 s (5 min). Unlike the
            // per-player maps, these keys compare case-sensitively.
            string key = name + "|" + (string)detail["key"];
            if (PromptedAt.TryGetValue(key, out long at) && Visits.Now - at < 300) return;
            PromptedAt[key] = Visits.Now;
            // Only the newest prompt per player is kept, and event_here acts on that one.
            Prompts[name] = new JObject { ["realm"] = realm, ["detail"] = detail, ["spot"] = new JArray { spot.x, spot.y, spot.z }, ["radius"] = radius, ["party"] = party };
            Visits.Send(peer, "join_here", new JObject { ["text"] = text, ["realmName"] = realmName });
            Note($"{name}: at {(string)detail["name"]}, asked whether to join on {realm}");
        }

        /// <summary>Declined: opted out on this host, or automatic trips paused for the account.</summary>
        public static bool AutoTripsDeclined(long peer, string name)
            => AutoOff.Contains(name) || VisitHome.AutoPausedFor(CharacterServer.AccountOf(peer)) > 0;

        /// <summary>Offer an automatic trip to another realm for some purpose (an event, a town, a group);
        /// the player takes it with auto_go or declines it with auto_skip.</summary>
        public static void OfferTrip(long peer, string name, string realm, string realmName, string purpose, JObject detail, Vector3 arrive, string text, bool party = false)
        {
            bool inEvent = purpose == "event";
            // Events ignore AutoTownVisits; every other purpose needs it on as well as its own use
            // switch.
            if (!Visits.UseOn(purpose) || (!inEvent && !(AutoTownVisits?.Value ?? true))) return;
            if (CharacterServer.IsVisitorName(name) || Offers.ContainsKey(name) || AutoOff.Contains(name)) return;
            // Automatic trips are paused for this account: no offer.
            if (VisitHome.AutoPausedFor(CharacterServer.AccountOf(peer)) > 0) return;
            string key = name + "|" + (string)detail?["key"];
            // An event is offered again to the same player after 90 s. Other purposes wait out the
            // per-player Cooldown since the last taken or skipped offer.
            if (inEvent ? EventOfferedAt.TryGetValue(key, out long everOffered) && Visits.Now - everOffered < 90
                        : LastAutoTrip.TryGetValue(name, out long then) && Visits.Now - then < Cooldown) return;
            // Party offers skip the individual readiness checks.
            string why = party ? null : WhyNotNow(peer, name);
            if (why != null)
            {
                // Events explain a refusal at most once per 60 s per player. Other purposes drop
                // silently.
                if (inEvent && (!EventToldAt.TryGetValue(name, out long told) || Visits.Now - told >= 60))
                {
                    EventToldAt[name] = Visits.Now;
                    // The offer text is cut at its first colon, and the reason is lowercased at
                    // its start with trailing dots trimmed. "Boss awake: join?" with "A trade is
                    // open." gives "Boss awake, but you can't join right now: a trade is open."
                    Visits.Tell(peer, $"{text.Split(':')[0]}, but you can't join right now: {char.ToLowerInvariant(why[0])}{why.Substring(1).TrimEnd('.')}.", false);
                }
                return;
            }
            // The 90 s event window starts only when an offer is really sent, not when it was
            // refused.
            if (inEvent) EventOfferedAt[key] = Visits.Now;
            // Automatic offers carry an empty camp.
            Offers[name] = new Offer { Realm = realm, RealmName = realmName, Camp = "", At = Visits.Now, Purpose = purpose, Detail = detail, Arrive = arrive, Party = party };
            Visits.Send(peer, "auto", new JObject { ["realm"] = realm, ["realmName"] = realmName, ["text"] = text, ["purpose"] = purpose, ["party"] = party });
            Note($"{name}: asked about a trip to {realm} ({purpose})");
        }

        /// <summary>A trip the player asked for at a camp's huginn (whatever <paramref name="purpose"/> and
        /// the detail and arrival mean at the other end). It replaces any pending offer and, like any
        /// offer, runs out after a minute.</summary>
        internal static void AskTrip(long peer, string name, string realm, string realmName, string purpose, string camp, JObject detail, Vector3 arrive, string text, bool party)
        {
            // A player's own request runs no cooldown or readiness checks and overwrites any
            // pending offer.
            Offers[name] = new Offer { Realm = realm, RealmName = realmName, Camp = camp, At = Visits.Now, Purpose = purpose, Detail = detail, Arrive = arrive, Party = party, Asked = true };
            Visits.Send(peer, "auto", new JObject { ["realm"] = realm, ["realmName"] = realmName, ["camp"] = camp, ["campName"] = detail["campName"], ["text"] = text, ["purpose"] = purpose, ["party"] = party, ["asked"] = true });
            Note($"{name}: asked about a trip to {realm} ({purpose}{(party ? ", party" : "")})");
        }

        /// <summary>Other realms on this host's map that publish a "camps" entry and have visits enabled:
        /// everything a camp travel hut can offer (the camp covers ONE world seed).</summary>
        public static List<string> SameMapRealms() =>
            _camps.Where(kv => (string)kv.Value["seed"] == Visits.Seed && (bool?)kv.Value["visits"] != false).Select(kv => kv.Key).ToList();

        /// <summary>A realm's last-reported player count (0 if it never reported).</summary>
        public static int OnlineOf(string realm) => _camps.TryGetValue(realm, out JObject e) ? (int?)e["online"] ?? 0 : 0;

        /// <summary>Where a visitor lands on this host: a finder group's dungeon entrance, a run's own
        /// arrival spot, or else the spot the trip was aimed at.</summary>
        public static Vector3 ArrivalOnHost(string purpose, JObject detail, Vector3 arrive)
            => purpose == "finder" && FinderHub.EntranceOf((string)detail["content"]) is Vector3 door ? door
               : purpose == "run" && InstanceRuns.ArrivalOf(detail) is Vector3 run ? run : arrive;

        /// <summary>A visitor finished walking / travelling in on this host: the greeting, the per-purpose
        /// arrival work, and the party hub's arrival.</summary>
        internal static void Arrived(VisitHost.Visitor v, long peer)
        {
            string where = v.Purpose == "town" || v.Purpose == "travel" ? (string)v.Detail["campName"] ?? "the camp" : v.Purpose == "event" ? (string)v.Detail["name"] ?? "the event" : null;
            if (v.Purpose == "run") Visits.Tell(peer, $"Entering {(string)v.Detail["place"] ?? "the dungeon"}...", true);
            else Visits.Tell(peer, $"Welcome to {Visits.RealmName}" + (where != null ? $", {where}" : "") + $". You are visiting from {v.HomeName}.", true);
            if (v.Purpose == "finder") FinderHub.VisitorArrived(v, peer);
            if (v.Purpose == "battleground") BgHub.VisitorArrived(v, peer);
            if (v.Purpose == "travel") Visits.Tell(peer, "You stay on " + Visits.RealmName + " until you choose Go home.", false);
            ValheimMMO.Party.PartyHub.Arrived(v.Name, v.Detail);
        }

        /// <summary>Why this visitor goes home now; null while they stay. Each purpose has its own rule:
        /// leaving the camp, the run or the battle being over, the event ending, or the party gone.</summary>
        internal static string ShouldReturn(VisitHost.Visitor v, long peer)
        {
            ZNetPeer zp = ZNet.instance.GetPeer(peer);
            if (zp == null) return null;
            Vector3 pos = zp.m_refPos;
            long now = Visits.Now;
            switch (v.Purpose)
            {
                case "town":
                {
                    // A visitor still counts as inside up to the grace distance beyond the camp's
                    // edge.
                    Camps.Camp here = Camps.ZoomAreaCamp(pos, TownLeaveGrace?.Value ?? 20f);
                    // The camp the visit moved to wins over the camp the trip was made for.
                    string camp = (string)v.Use["camp"] ?? (string)v.Detail["camp"];
                    // Partied with a local player: they stay past the camp.
                    bool partied = PartyHub.PartiedWithLocal(v.Name);
                    if (here != null && pos.y < 1000f)
                    {
                        // Being inside clears any leave timer, so stepping out and back in starts
                        // the wait over.
                        v.Use["outside"] = 0;
                        if (here.Id != camp) // wandered into another camp
                        {
                            // Here is the local count, which includes the visitor; at is what the
                            // home realm last published for that camp.
                            int there = CampCounts().TryGetValue(here.Id, out int t) ? t : 0;
                            int at = CountOn(v.Home, here.Id);
                            // Busier at home: go home for it (unless partied here); else it is the visit's camp now.
                            if (there < at && !partied) return here.Name + " is busier on " + v.HomeName + ": back home.";
                            v.Use["camp"] = here.Id; v.Use["campName"] = here.Name;
                        }
                        return null;
                    }
                    // A partied visitor never starts the walk home. The flag is remembered so
                    // that, once the party ends, only 10 s remain.
                    if (partied) { v.Use["partied"] = true; v.Use["outside"] = 0; return null; }
                    long outside = (long?)v.Use["outside"] ?? 0;
                    // Zero means "inside". The first check outside only stamps the time, so going
                    // home takes at least one more check.
                    if (outside == 0) { v.Use["outside"] = now; return null; }
                    long wait = (bool?)v.Use["partied"] == true ? 10L : Visits.TownLeave;
                    // The notice is sent only on the check where exactly one second has passed
                    // since leaving.
                    if (now - outside == 1) { if ((bool?)v.Use["partied"] == true) Visits.Tell(peer, "Your party here has ended: back to " + v.HomeName + " in " + wait + " s.", true); }
                    if (now - outside < wait) return null;
                    return "Leaving " + ((string)v.Use["campName"] ?? (string)v.Detail["campName"] ?? "the camp") + ": back to " + v.HomeName + ".";
                }
                case "party":
                case "finder":
                {
                    // A party visitor out of any run follows the party rule; a finder visitor, and a
                    // party visitor in a run, follow the run's.
                    if (v.Purpose == "party" && !PartyHub.InRun(pos)) return PartyReturn(v, now);
                    // Being above 1000 m counts as inside the run; it marks the visitor as having
                    // gone in and clears any leave timer.
                    if (pos.y > 1000f) { v.Use["wasInside"] = true; v.Use["outside"] = 0; return null; }
                    if (v.Purpose == "party") return PartyReturn(v, now);
                    // Never went in: back home once the summon window (and two minutes more) is over.
                    if ((bool?)v.Use["wasInside"] != true) { return now - v.ArrivedAt > FinderServer.SummonWindow + 120f ? "Your group didn't go in: back home." : null; }
                    long outside = (long?)v.Use["outside"] ?? 0;
                    if (outside == 0) { v.Use["outside"] = now; return null; }
                    if (now - outside < Visits.RunReturn) return null;
                    return "The run is over: back home.";
                }
                case "battleground":
                {
                    if (BgServer.MatchOf(v.Name) != null) { v.Use["hadBattle"] = true; v.Use["outside"] = 0; return null; }
                    long outside = (long?)v.Use["outside"] ?? 0;
                    if (outside == 0) { v.Use["outside"] = now; return null; }
                    // Once a battle was had, 30 s after it ends. If the visitor never got a match,
                    // 300 s.
                    long gone = (bool?)v.Use["hadBattle"] == true ? 30 : 300;
                    if (now - outside < gone) return null;
                    return "The battle is over: back home.";
                }
                case "event":
                {
                    // Still on (a boss while it lives, a run while it is soon or running): they stay.
                    string key = (string)v.Detail["key"] ?? "";
                    // "boss:" is 5 characters; the rest is the boss key. Any other key must match
                    // a run that is soon or running.
                    if (key.StartsWith("boss:", StringComparison.Ordinal)
                            ? WorldEvents.WorldEventServer.Bosses.ContainsKey(key.Substring(5))
                            : WorldEvents.WorldEventServer.Runs.Any(r => r.Key == key && (r.Phase == "soon" || r.Running)))
                    { v.Use["over"] = 0; return null; }
                    // A visitor partied with a local player stays after the event, and no over
                    // timer starts.
                    if (PartyHub.PartiedWithLocal(v.Name)) return null;
                    long outside = (long?)v.Use["over"] ?? 0;
                    // The first check after the end only stamps the time and tells the visitor.
                    if (outside == 0) { v.Use["over"] = now; Visits.Tell(peer, $"{(string)v.Detail["name"]} is over: back to {v.HomeName} when you leave the area.", true); return null; }
                    // A visitor not on a party trip who has left the area goes at once; everyone else
                    // after EventReturnSeconds.
                    if (!(!EventParty.IsPartyVisit(v.Detail) && Utils.DistanceXZ(pos, Visits.Vec(v.Arrive)) > 120f)
                            && now - outside < (Visits.EventReturnSeconds?.Value ?? 120)) return null;
                    return $"{(string)v.Detail["name"]} is over: back home.";
                }
                case "travel": return null; // travellers choose when to leave
                case "run":
                    return InstanceRuns.ShouldReturn(v, peer, pos);
            }
            return null;
        }

        /// <summary>The end-of-visit rule for the party trip: no longer in a party here for 10 s, once
        /// the time to join one has passed.</summary>
        private static string PartyReturn(VisitHost.Visitor v, long now)
        {
            // Being partied here resets the alone timer and records that a party was joined.
            if (PartyHub.PartiedHere(v.Name)) { v.Use["alone"] = 0; v.Use["joined"] = true; return null; } // in a party here
            // Until a party has been joined, PartyJoinGrace from arrival must pass before the
            // alone timer can start.
            if ((bool?)v.Use["joined"] != true && now - v.ArrivedAt < Visits.PartyJoinGrace) return null; // still time to join
            long alone = (long?)v.Use["alone"] ?? 0;
            if (alone == 0) { v.Use["alone"] = now; return null; }
            // 10 s continuously without a party here.
            if (now - alone < 10) return null;
            return "You are no longer in a party here: back home.";
        }

        public static object State() =>
            new { townVisits = AutoTownVisits?.Value ?? false, camps = CampCounts(), peers = _camps, fake = FakeCamps,
                seen = InCamp, offers = Offers.ToDictionary(kv => kv.Key, kv => $"{kv.Value.Realm}/{kv.Value.Camp}"),
                auto = LastAutoTrip, hints = LastHint, prompts = Prompts.Keys.ToArray(), log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray() };

        public static void TestReset() { LastAutoTrip.Clear(); LastHint.Clear(); InCamp.Clear(); Offers.Clear(); }
    }
}
