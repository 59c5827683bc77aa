/*
 * Holds the settings, time limits and player message channel for visits between realms, and drives
 * the work that the home and host sides do. Bind creates every config entry; the time-limit
 * properties then read those entries, a positive test override, or a built-in default when Bind
 * has not run yet. Tick is called repeatedly. On a dedicated server it registers the request
 * handler once per routed-RPC instance and the hub-side handlers once, then ticks the home, host,
 * commit, uses and instance logic in a fixed order. Player requests arrive through RPC_Request as
 * an op name plus JSON, and replies go back through Send as a kind plus JSON.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server.Hub;
using ValheimMMO.Social;
using ValheimMMO.WorldEvents;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// Visits between realms: the settings, the time limits, the players'
    /// request channel and the messages sent back to them. The home and host sides do the work.
    /// </summary>
    public static class Visits
    {
        /// <summary>
        /// Requests arrive on ReqRpc as (op, json) pairs and replies leave on MsgRpc as (kind,
        /// json) pairs, so clients must use these exact names and argument shapes.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_VisitReq";
        public const string MsgRpc = "ValheimMMO_VisitMsg";

        /// <summary>
        /// Purpose tags compared by UseOn and LeaseFor; Run is the only tag with its own lease and
        /// the only one allowed on an instance realm.
        /// </summary>
        public const string Town = "town";
        public const string Finder = "finder";
        public const string Battleground = "battleground";
        public const string Event = "event";
        public const string Party = "party";
        public const string Travel = "travel";
        public const string Run = "run";

        /// <summary>
        /// These entries stay null until Bind runs, so every reader below uses ?. with a fallback
        /// instead of touching .Value directly.
        /// </summary>
        public static ConfigEntry<bool> Enabled, TownVisits, FinderVisits, BattlegroundVisits, EventVisits, PartyVisits, CampTravel;
        public static ConfigEntry<int> LeaseSeconds, CheckpointSeconds, ClaimSeconds, LeaveSeconds, ArriveSeconds, CommitSeconds;
        public static ConfigEntry<int> MaxSwitchesPerHour, SwitchCooldownMinutes, MinStayMinutes;
        public static ConfigEntry<int> TownLeaveSeconds, ChoseHomeCooldownMinutes;
        public static ConfigEntry<int> RunReturnSeconds, EventReturnSeconds, AloneReturnMinutes;

        /// <summary>
        /// Any value above zero replaces the matching config value in the properties below; -1 or 0
        /// leaves the config in charge.
        /// </summary>
        public static int TestLease = -1;
        public static int TestCheckpoint = -1;
        public static int TestTownLeave = -1;
        public static int TestRunReturn = -1;
        public static int TestArrive = -1;
        public static int TestAlone = -1;

        /// <summary>The last few hundred visit lines, newest last.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// _realmName caches the hub's answer and stays null until a reply arrives. _nameAskedAt
        /// starts at -1000 so the first read asks at once: Time.time 0 minus -1000 is already over
        /// 60.
        /// </summary>
        private static string _realmName;
        private static float _nameAskedAt = -1000f;
        /// <summary>
        /// _registeredOn is the routed-RPC object that ReqRpc was registered on, and it is cleared
        /// when ZNet goes away. _hubRegistered is set once, and nothing here clears it.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static bool _hubRegistered;

        /// <summary>
        /// Creates every visit setting under the Visits section. The sibling classes bind their own
        /// sections partway through, and instance settings are bound last.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Visits", "Enabled", true,
                "Dedicated server: characters may visit other realms for a while and come back (DESIGN.md 120; needs [Hub] Url). Off: this realm sends none and hosts none");
            // Each ranged setting is held to its AcceptableValueRange, so LeaseSeconds is kept
            // between 120 and 7200.
            LeaseSeconds = ServerConfig.Bind(config, "Visits", "LeaseSeconds", 600,
                "Home realm: a visiting character whose host sends no accepted checkpoint for this long is taken back at its last checkpoint (the host drops it first)",
                new AcceptableValueRange<int>(120, 7200));
            CheckpointSeconds = ServerConfig.Bind(config, "Visits", "CheckpointSeconds", 180,
                "Host realm: how often a visitor's state is sent home (also at every trade, mail, bank or auction step, and at the end)",
                new AcceptableValueRange<int>(30, 600));
            ClaimSeconds = ServerConfig.Bind(config, "Visits", "ClaimSeconds", 90,
                "Host realm: a visit package older than this when it arrives is refused (the home realm takes its character back)",
                new AcceptableValueRange<int>(30, 600));
            LeaveSeconds = ServerConfig.Bind(config, "Visits", "LeaveSeconds", 60,
                "Home realm: a player told to travel who is still here after this long stays (the visit is called off)",
                new AcceptableValueRange<int>(15, 300));
            ArriveSeconds = ServerConfig.Bind(config, "Visits", "ArriveSeconds", 180,
                "Host realm: a visitor who doesn't arrive within this long goes home unchanged",
                new AcceptableValueRange<int>(60, 900));
            CommitSeconds = ServerConfig.Bind(config, "Visits", "CommitSeconds", 15,
                "Host realm: how long a trade, mail, bank or auction step of a visitor waits for the home realm to store it",
                new AcceptableValueRange<int>(5, 60));
            TownVisits = ServerConfig.Bind(config, "Visits", "TownVisits", true,
                "Town visits at all: hosting visitors in this realm's camps and towns, and sending players to busier twins (AutoTownVisits)");
            TownLeaveSeconds = ServerConfig.Bind(config, "Visits", "TownLeaveSeconds", 5,
                "Host: a town visitor who stays outside the camp (beyond TownLeaveGrace) this long goes home");
            ChoseHomeCooldownMinutes = ServerConfig.Bind(config, "Visits", "ChoseHomeCooldownMinutes", 30,
                "A player who chose to go home (Go home, or Stay here on an automatic trip's countdown) gets no automatic trips for this long (trips they start themselves still work)");
            MaxSwitchesPerHour = ServerConfig.Bind(config, "Visits", "MaxSwitchesPerHour", 6,
                "Realm switches an account may make in a rolling hour (each direction counts, whatever started it: party, finder, camp, event). Used up: no trips away for SwitchCooldownMinutes; going home is always allowed");
            SwitchCooldownMinutes = ServerConfig.Bind(config, "Visits", "SwitchCooldownMinutes", 30,
                "How long trips away stop once the hour's realm switches are used up");
            MinStayMinutes = ServerConfig.Bind(config, "Visits", "MinStayMinutes", 3,
                "After coming home from a trip, no trip away for this long");
            VisitUses.Bind(config);
            VisitClient.Bind(config);
            WorldEventSync.Bind(config);
            FinderVisits = ServerConfig.Bind(config, "Visits", "FinderVisits", true,
                "The group and raid finder match players of every realm (through the hub); members on other realms visit the host realm");
            RunReturnSeconds = ServerConfig.Bind(config, "Visits", "RunReturnSeconds", 300,
                "Host: a finder or party visitor who has left the dungeon or raid for this long goes home");
            BattlegroundVisits = ServerConfig.Bind(config, "Visits", "BattlegroundVisits", true,
                "Battleground queues match players of every realm (through the hub); the host realm runs the battle");
            EventVisits = ServerConfig.Bind(config, "Visits", "EventVisits", true,
                "When a world event or world boss starts here, players of the matching level on other realms with the same map are invited to join");
            EventReturnSeconds = ServerConfig.Bind(config, "Visits", "EventReturnSeconds", 120,
                "Host: an event visitor goes home this long after the event or boss ended");
            PartyVisits = ServerConfig.Bind(config, "Visits", "PartyVisits", true,
                "Players may invite players of other realms to their party (Name@Realm), chat with them and travel to the leader's realm");
            AloneReturnMinutes = ServerConfig.Bind(config, "Visits", "AloneReturnMinutes", 10,
                "Host: a party visitor no longer in a party with anyone here goes home after this many minutes");
            CampTravel = ServerConfig.Bind(config, "Visits", "CampTravel", true,
                "Every camp's quest giver offers \"Travel to <realm>\": the same camp on another open realm with the same map (the player stays there until Go home); hosting such travellers here too");
            Instances.Instances.Bind(config);
        }

        /// <summary>Visits are switched on, the hub is set up and the character server runs.</summary>
        public static bool On => Enabled != null && Enabled.Value && HubClient.Configured && CharacterServer.Active;

        // ---------- time limits (seconds) ----------

        public static long Lease => TestLease > 0 ? TestLease : LeaseSeconds?.Value ?? 600;

        /// <summary>
        /// Example: TestCheckpoint 5 gives 5. With the override at -1, the config value is used, or
        /// 180 if Bind never ran.
        /// </summary>
        public static long CheckpointEvery => TestCheckpoint > 0 ? TestCheckpoint : CheckpointSeconds?.Value ?? 180;

        /// <summary>Host realm: seconds a town visitor may stay outside the camp before going home.</summary>
        public static long TownLeave => TestTownLeave > 0 ? TestTownLeave : TownLeaveSeconds?.Value ?? 5;

        /// <summary>
        /// RunReturn and Arrive follow the same rule: a positive override, then the config value,
        /// then a built-in default.
        /// </summary>
        public static long RunReturn => TestRunReturn > 0 ? TestRunReturn : RunReturnSeconds?.Value ?? 300;

        public static long Arrive => TestArrive > 0 ? TestArrive : ArriveSeconds?.Value ?? 180;

        /// <summary>
        /// The config is in minutes and is converted to seconds here, so 10 becomes 600. TestAlone,
        /// by contrast, is taken as seconds as it stands.
        /// </summary>
        public static long Alone => TestAlone > 0 ? TestAlone : (AloneReturnMinutes?.Value ?? 10) * 60L;

        /// <summary>
        /// A fixed 60 seconds, but it shares the TestAlone override, so setting TestAlone also
        /// shortens this grace.
        /// </summary>
        public static long PartyJoinGrace => TestAlone > 0 ? TestAlone : 60L;

        /// <summary>How long a host waits, with no checkpoint, before a visitor is taken back: runs
        /// use the instances' own lease.</summary>
        public static long LeaseFor(string purpose) => purpose == Run ? Instances.Instances.RunLease : Lease;

        /// <summary>Which kinds of visit are on (the home realm's side of each feature). On an
        /// instance realm, only runs are allowed.</summary>
        public static bool UseOn(string purpose)
        {
            // An instance realm answers false for every purpose except Run, whatever the feature
            // switches say.
            if (Instances.Instances.IsInstance)
                return purpose == Run;
            switch (purpose)
            {
                // Each feature counts as on before Bind has created its entry.
                case Town: return TownVisits?.Value ?? true;
                case Visits.Finder: return FinderVisits?.Value ?? true;
                case Battleground: return BattlegroundVisits?.Value ?? true;
                case Event: return EventVisits?.Value ?? true;
                case Visits.Party: return PartyVisits?.Value ?? true;
                case Travel: return CampTravel?.Value ?? true;
                // Runs are allowed only when this server is a realm, not when a feature switch is
                // on.
                case Run: return Instances.Instances.IsRealm;
            }
            // An unknown purpose, or null, is never allowed.
            return false;
        }

        // ---------- shared helpers ----------

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Empty when no world is loaded.
        /// </summary>
        public static string Seed => ZNet.World?.m_seedName ?? "";

        /// <summary>This realm's name from the hub (asked at most once a minute); the realm id until it answers.</summary>
        public static string RealmName
        {
            get
            {
                // The hub is asked only when no name is cached, the hub is configured, and more
                // than 60 seconds have passed since the last ask. Because an error or missing
                // reply leaves the name null, the next read after a minute asks again.
                if (_realmName == null && HubClient.Configured && Time.time - _nameAskedAt > 60f)
                {
                    _nameAskedAt = Time.time;
                    HubClient.Call("hello", new JObject(), r => { _realmName = (string)r["name"]; }, (e, refused) => { }, 20000);
                }
                // Until the hub answers, callers get the realm id, so the value returned can
                // change once the reply lands.
                return _realmName ?? HubClient.RealmId;
            }
        }

        public static void Note(string line)
        {
            // Lines are stamped with UTC time of day only. Once a line is added past 200, the
            // oldest is dropped, so the list never holds more than 200.
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            if (Log.Count > 200)
                Log.RemoveAt(0);
            Plugin.Log.LogInfo("Visits: " + line);
        }

        /// <summary>
        /// Converts a vector to and from a plain three-float array, the shape used when positions
        /// travel as JSON.
        /// </summary>
        public static float[] Vec(Vector3 v) => new[] { v.x, v.y, v.z };

        public static Vector3 Vec(float[] a)
        {
            // A null array or one of the wrong length gives the origin instead of throwing.
            if (a == null || a.Length != 3)
                return Vector3.zero;
            return new Vector3(a[0], a[1], a[2]);
        }

        public static Vector3 Vec(JToken t)
        {
            // A JSON token that is not a three-element array also gives Vector3.zero.
            JArray a = t as JArray;
            if (a == null || a.Count != 3)
                return Vector3.zero;
            return new Vector3((float)a[0], (float)a[1], (float)a[2]);
        }

        // ---------- the server loop and the players' requests ----------

        public static void Tick()
        {
            // Does nothing unless this is a dedicated server with routed RPC. When ZNet itself is
            // gone, the RPC registration is forgotten and the home and host state is unloaded, so
            // the next session starts fresh.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    _registeredOn = null;
                    VisitHome.Unload();
                    VisitHost.Unload();
                }
                return;
            }
            // A new session brings a new ZRoutedRpc object. Comparing references registers ReqRpc
            // exactly once on each one without registering it twice on the same one.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(ReqRpc, RPC_Request);
            }
            // The request handler stays registered, but none of the visit logic runs while the
            // character server is inactive.
            if (!CharacterServer.Active)
                return;
            if (!_hubRegistered)
            {
                // The flag is set before the calls, so if one of them throws, the registration
                // block is not retried on later ticks.
                _hubRegistered = true;
                VisitHome.Register();
                VisitHost.Register();
                VisitMail.Register();
                VisitUses.Register();
                // Hands the auction code a lookup from character name to that visitor's home
                // realm, which is null for anyone who is not hosted here as a visitor, and a
                // commit hook for auction steps.
                AuctionVisits.HomeRealmOf = name => VisitHost.Of(name)?.Home;
                AuctionVisits.RequireCommit = VisitCommit.ForAuction;
            }
            // Runs every tick after registration, in this fixed order.
            VisitHome.Tick();
            VisitHost.Tick();
            VisitCommit.Tick();
            VisitUses.Tick();
            Instances.Instances.Tick();
        }

        /// <summary>
        /// Handles a player's request. An empty payload becomes an empty object, malformed JSON is
        /// dropped without a reply, and a sender with no character is ignored.
        /// </summary>
        private static void RPC_Request(long sender, string op, string json)
        {
            JObject args;
            try
            {
                args = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
            }
            catch (JsonException)
            {
                return;
            }
            string name = CharacterServer.CharacterOf(sender);
            if (name == null)
                return;
            try
            {
                // "home" and "status" are handled here; every other op, including unknown ones,
                // goes to VisitUses.Request with the parsed arguments.
                switch (op)
                {
                    case "home":
                        VisitHost.GoHome(name, "You asked to go home.", true);
                        break;
                    case "status":
                        Send(sender, "status", VisitHost.StatusFor(name));
                        break;
                    default:
                        VisitUses.Request(sender, name, op, args);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure inside a handler is caught and logged with the op and character, so
                // it never escapes into the RPC dispatch.
                Plugin.Log.LogWarning($"Visits: request {op} from {name} failed: {e}");
            }
        }

        /// <summary>
        /// Sends nothing when there is no routed RPC or the peer id is 0. A null payload is sent as
        /// "{}", and JSON is always written without indentation.
        /// </summary>
        public static void Send(long peer, string kind, JToken payload)
        {
            if (ZRoutedRpc.instance == null || peer == 0L)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, MsgRpc, kind, payload?.ToString(Formatting.None) ?? "{}");
        }

        public static void TripFailed(long peer, string text)
        {
            // Uses the trip_failed kind, kept apart from ordinary notices.
            Send(peer, "trip_failed", new JObject { ["text"] = text });
        }

        public static void Tell(long peer, string text, bool center = true)
        {
            // center is sent along with the text as a flag for the client to read.
            Send(peer, "notice", new JObject { ["text"] = text, ["center"] = center });
        }

        public static void Tell(string name, string text, bool center = true)
        {
            // Resolves the character's peer first; if the lookup yields 0, Send drops the message.
            Tell(CharacterServer.PeerOfCharacter(name), text, center);
        }
    }
}
