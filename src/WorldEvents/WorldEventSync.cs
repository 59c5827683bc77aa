using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Instances;
using ValheimMMO.Server.Visit;

namespace ValheimMMO.WorldEvents
{
    /// <summary>
    /// World events and world bosses shared across realms SERVING THE SAME MAP (the
    /// overworld instances all are one map, so an event drawn on one is visible and
    /// joinable on them all). One realm of the group runs each one: the busiest, or
    /// the one that drew it. The rest see it on the map and offer the trip.
    ///
    /// The groups are whoever is registered right now.
    /// </summary>
    public static class WorldEventSync
    {
        public const string Pool = "wevents";
        public const string RunType = "wev_run";

        public static ConfigEntry<bool> Sync;
        public static ConfigEntry<string> EventHost;

        private static readonly Dictionary<string, List<RemoteEv>> Remote = new Dictionary<string, List<RemoteEv>>();
        private static readonly HashSet<string> Handled = new HashSet<string>();
        private static readonly HashSet<string> Results = new HashSet<string>();
        private static float _next;
        /// <summary>
        /// Starting at -1000 keeps Fresh false until the first pool reply arrives.
        /// </summary>
        private static float _lastPoolOk = -1000f;
        private static float _firstAsked = -1f;
        private static bool _registered;
        private class RemoteEv
        {
            public string Realm, RealmName, Key, Kind, Name, Phase, Lines;
            public Vector3 Pos;
            public float Radius, Seconds, ReadAt, Health;
            public int Min, Max;
        }

        public static void Bind(ConfigFile config)
        {
            Sync = ServerConfig.Bind(config, "Visits", "SyncWorldEvents", true,
                "Live realms with the same map share one world event and world boss schedule through the hub: one realm runs each, the others show it and offer the trip");
            EventHost = ServerConfig.Bind(config, "Visits", "EventHost", "busiest",
                "Which realm of the group runs a world event or boss: busiest (most players online) or leader (the realm that drew it)");
        }

        /// <summary>Readable log for the admin window.</summary>
        public static readonly List<string> Log = new List<string>();

        private static void Note(string line)
        {
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            // Only the last 100 lines are kept, and the oldest is dropped first.
            if (Log.Count > 100) Log.RemoveAt(0);
            Visits.Note("world events: " + line);
        }

        private static bool SyncOn => Sync != null && Sync.Value && Visits.On;
        private static bool Fresh => Time.time - _lastPoolOk < 60f;

        /// <summary>The realms that serve the same map, this realm included,
        /// sorted: the first is the leader, for everyone, without a vote.</summary>
        private static List<string> Group()
        {
            // This realm is always added, so the list is never empty. Ordinal sorting gives every
            // realm the same order and the same leader, as long as they see the same set.
            return VisitUses.SameMapRealms().Concat(new[] { HubClient.RealmId }).Distinct()
                .OrderBy(r => r, StringComparer.Ordinal).ToList();
        }

        public static string Leader => Group().First();

        /// <summary>This realm runs drawn events and bosses when the group is
        /// known and we are its leader. Alone (or not knowing the group in time),
        /// a realm runs its own.</summary>
        public static bool MaySchedule
        {
            get
            {
                // Instances never schedule. Without sync, a realm always schedules its own events.
                if (Instances.IsInstance) return false;
                if (!SyncOn) return true;
                if (Fresh && VisitUses.CampsKnown) return Leader == HubClient.RealmId;
                // We have not heard the group yet: give it a minute at start, then run alone.
                if (_firstAsked < 0f) _firstAsked = Time.time;
                // Waits 60 seconds after the later of the first ask and the last pool reply. Only
                // a whole minute without a reply lets this realm run events alone.
                return Time.time - Mathf.Max(_firstAsked, _lastPoolOk) >= 60f;
            }
        }

        /// <summary>Retest control: drop everything this realm learned about
        /// events and bosses.</summary>
        public static void TestRestart()
        {
            // Results and the log are kept, so results already announced are not said again.
            WorldEventSync.Remote.Clear();
            _lastPoolOk = -1000f;
            _firstAsked = -1f;
            VisitUses.CampsKnown = false;
            WorldEventSync.Handled.Clear();
        }

        /// <summary>Is an event or boss of another realm of the group active?</summary>
        public static bool RemoteEventOn
        {
            get { return Remote.Values.SelectMany(l => l).Any(e => e.Kind != "boss"); }
        }

        public static bool RemoteBossOn
        {
            get { return Remote.Values.SelectMany(l => l).Any(e => e.Kind == "boss"); }
        }

        /// <summary>Asked to draw an event or boss on this realm: returns the
        /// realm that runs it instead, or null when this realm runs it.</summary>
        public static string Delegate(string kind, string defId, float warnSeconds)
        {
            // Without a pool reply in the last minute the group is unknown, so the event runs
            // here.
            if (!SyncOn || !Fresh) return null;
            string host = PickHost();
            if (host == HubClient.RealmId) return null;
            // Draws of the same kind within one 600-second slot share an id, so the host's Handled
            // set starts only one of them. For example, unix time 1,200,300 / 600 gives slot 2000.
            // TestSlot, when 0 or more, pins the slot.
            string id = "wev-" + kind + "-" + (TestSlot >= 0 ? TestSlot : DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 600);
            HubNotes.Send(RunType, host, new JObject
            {
                ["id"] = id,
                ["kind"] = kind,
                ["def"] = defId,
                ["warn"] = warnSeconds
            }, e => Note(id + ": couldn't reach " + host + ": " + e), id);
            Note(kind + " " + defId + " drawn here, runs on " + host + " (" + id + ")");
            return host;
        }

        /// <summary>Retest control: pick the host of the next draw; empty goes
        /// back to asking the group.</summary>
        public static string TestHost = "";

        private static string PickHost()
        {
            if (!string.IsNullOrEmpty(TestHost)) return TestHost;
            // In leader mode the realm that drew the event runs it, so Delegate returns null.
            if (string.Equals(EventHost?.Value, "leader", StringComparison.OrdinalIgnoreCase))
                return HubClient.RealmId;
            // The realm with the most players online wins, and ties go to the lowest ordinal id,
            // so every realm makes the same pick. For example, A with 3, B with 5 and C with 5
            // picks B.
            return Group().OrderByDescending(r =>
                    r == HubClient.RealmId ? ZNet.instance.GetNrOfPlayers() : VisitUses.OnlineOf(r))
                .ThenBy(r => r, StringComparer.Ordinal).First();
        }

        private static void OnRun(string from, JObject note)
        {
            string id = (string)note["id"] ?? "";
            // An empty id is ignored. Handled.Add is false for an id seen before, so each id runs
            // at most once here until TestRestart clears the set.
            if (id.Length == 0 || !Handled.Add(id)) return;
            string err = WorldEventServer.StartForSync((string)note["kind"] ?? "", (string)note["def"] ?? "",
                (float?)note["warn"] ?? 600f);
            Note(err == null ? id + ": running here for the realm group (drawn on " + from + ")"
                : id + ": not started here: " + err);
        }

        /// <summary>Retest control: start one kind of event on the host realm
        /// now, from here: the host's own log says whether it ran.</summary>
        public static string Force(string kind, string defId, string host, float warnSeconds)
        {
            if (string.IsNullOrEmpty(host) || host == HubClient.RealmId)
                return WorldEventServer.StartForSync(kind, defId, warnSeconds);
            // The def and the current second are part of the id, so a forced start never matches a
            // slot id and is not skipped as a duplicate.
            string id = "wev-" + kind + "-" + defId + "-f" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            HubNotes.Send(RunType, host, new JObject
            {
                ["id"] = id,
                ["kind"] = kind,
                ["def"] = defId,
                ["warn"] = warnSeconds
            }, e => Note(id + ": " + e), id);
            Note("forced " + kind + " " + defId + " on " + host + " (" + id + ")");
            return null;
        }

        public static void Tick()
        {
            if (!SyncOn || Time.time < _next || Instances.IsInstance) return;
            _next = Time.time + 2f;

            // The handler is registered once, on the first tick that runs with sync on and outside
            // an instance.
            if (!_registered)
            {
                _registered = true;
                HubNotes.On(RunType, OnRun);
            }

            // This realm's own state is published before the group's pools are read, once every 2
            // seconds.
            HubNotes.PoolPut(Pool, new JArray(WorldEventServer.PublicState().Cast<object>().ToArray()));
            HubNotes.PoolGet(Pool, Read);
        }

        private static void Read(JArray pools)
        {
            _lastPoolOk = Time.time;
            var seen = new HashSet<string>();
            var group = new HashSet<string>(Group());

            // 1) Read what the others report.
            foreach (var pool in pools.OfType<JObject>())
            {
                string realm = (string)pool["realm"] ?? "";
                // This realm's own pool and realms outside the current group are skipped.
                if (realm == HubClient.RealmId || !group.Contains(realm)) continue;
                var incoming = new List<RemoteEv>();
                var ended = new HashSet<string>();
                foreach (var entry in (pool["entries"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // A result marks its event as ended, so the general "has ended" line is not
                    // also said. Results keys on realm and key, so each result is announced only
                    // once.
                    if ((string)entry["kind"] == "result")
                    {
                        ended.Add((string)entry["of"] ?? "");
                        if (Results.Add(realm + "|" + (string)entry["key"]))
                            Say("On " + VisitUses.RealmNameOf(realm) + ": " + (string)entry["text"]);
                        continue;
                    }
                    incoming.Add(new RemoteEv
                    {
                        Realm = realm,
                        RealmName = VisitUses.RealmNameOf(realm),
                        Key = (string)entry["key"],
                        Kind = (string)entry["kind"],
                        Name = (string)entry["name"],
                        Phase = (string)entry["phase"],
                        Pos = Visits.Vec(entry["pos"]),
                        Radius = (float?)entry["radius"] ?? 60f,
                        Seconds = (float?)entry["seconds"] ?? 0f,
                        ReadAt = Time.time,
                        Min = (int?)entry["min"] ?? 1,
                        Max = (int?)entry["max"] ?? 99,
                        Lines = (string)entry["lines"] ?? "",
                        Health = (float?)entry["health"] ?? -1f
                    });
                }
                List<RemoteEv> before = Remote.TryGetValue(realm, out var old) ? old : new List<RemoteEv>();
                foreach (var e in incoming)
                {
                    seen.Add(realm + "|" + e.Key);
                    var prev = before.FirstOrDefault(x => x.Key == e.Key);
                    if (prev == null)
                        Appeared(e);
                    else if (prev.Phase != e.Phase && (e.Phase == "running" || e.Phase == "awake"))
                        Say(e.Name + " has begun on " + e.RealmName + "! It is marked on your map: travel there to join.");
                }
                // An event that drops out of a realm's report without a result gets the general
                // ended message.
                foreach (var gone in before.Where(x => incoming.All(y => y.Key != x.Key) && !ended.Contains(x.Key)))
                    Say(gone.Name + " on " + gone.RealmName + " has ended.");
                Remote[realm] = incoming;
            }
            // A realm that is missing from the reply altogether, or has left the group, has its
            // events announced as ended early and removed.
            foreach (var realm in Remote.Keys.ToList())
                if (!group.Contains(realm) || !pools.OfType<JObject>().Any(p => (string)p["realm"] == realm))
                {
                    foreach (var e in Remote[realm])
                        Say(e.Name + " on " + e.RealmName + " ended early: that realm can't be reached.");
                    Remote.Remove(realm);
                }

            // 2) Offer a visit to players near an event running elsewhere.
            OfferNearby();
        }

        /// <summary>An announcement to every client, also noted in the log.</summary>
        private static void Say(string text)
        {
            Note("announce: " + text);
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ValheimMMO_WEAnnounce", text);
        }

        private static void Appeared(RemoteEv e)
        {
            string what = e.Kind == "boss"
                ? "World boss: " + e.Name + " stirs on " + e.RealmName
                : "World event on " + e.RealmName + ": " + e.Name;
            Say(what + " (levels " + e.Min + "-" + e.Max + "). It is marked on your map: go there to join.");
        }

        /// <summary>Near an event this realm does not run: offer the visit.</summary>
        private static void OfferNearby()
        {
            List<DungeonServer.Online> online = DungeonServer.OnlinePlayers();
            foreach (var e in Remote.Values.SelectMany(l => l))
                foreach (var p in online)
                {
                    // Players above height 1000 are skipped. So are players more than 60 beyond
                    // the event radius, measured on the ground plane.
                    if (p.Pos.y > 1000f || Utils.DistanceXZ(p.Pos, e.Pos) > e.Radius + 60f) continue;
                    var wants = new JObject
                    {
                        ["key"] = e.Key,
                        ["kind"] = e.Kind,
                        ["name"] = e.Name,
                        ["radius"] = e.Radius
                    };
                    // Visitors and game masters get no offer.
                    if (CharacterServer.IsVisitorName(p.Name)) continue;
                    if (CharacterServer.ByName(p.Name)?.Gm == true) continue;
                    // The party handler goes first. When it takes the player, no single offer is
                    // made.
                    if (ValheimMMO.Party.EventParty.Handle(p, e.Realm, e.RealmName, wants, e.Pos, e.Radius, online))
                        continue;
                    // Players who declined automatic trips get a prompt instead of being moved.
                    if (VisitUses.AutoTripsDeclined(p.Peer, p.Name))
                    {
                        VisitUses.PromptHere(p.Peer, p.Name, e.Realm, e.RealmName, wants, e.Pos, e.Radius,
                            e.Name + " is on " + e.RealmName + ".", false);
                        continue;
                    }
                    VisitUses.OfferTrip(p.Peer, p.Name, e.Realm, e.RealmName, "event", wants, p.Pos,
                        e.Name + " is on " + e.RealmName + ": taking you there", false);
                }
        }

        /// <summary>Events and bosses that originate elsewhere in the group, for
        /// the compass and the events window.</summary>
        public static List<WorldEventServer.Entry> RemoteEntries()
        {
            float now = Time.time;
            return Remote.Values.SelectMany(l => l).Select(e => new WorldEventServer.Entry
            {
                Key = "x:" + e.Realm + ":" + e.Key,
                Kind = e.Kind,
                Name = e.Name + " (on " + e.RealmName + ")",
                Phase = e.Phase,
                Pos = e.Pos,
                Radius = e.Radius,
                Seconds = Mathf.Max(0f, e.Seconds - (now - e.ReadAt))
            }).ToList();
        }

        /// <summary>Compass rows near players for the running events and bosses
        /// of other realms: present to WHOEVER, because a different realm's id is
        /// not something any client carries, while walking in still offers the
        /// visit. Rows: key, label, details.</summary>
        public static IEnumerable<string[]> TrackRows(string name, Vector3 pos)
        {
            foreach (var e in Remote.Values.SelectMany(l => l))
            {
                // The compass range is radius plus 80, wider than the radius plus 60 used for
                // offers.
                if (Utils.DistanceXZ(pos, e.Pos) > e.Radius + 80f) continue;
                yield return new[] { "x:" + e.Realm + ":" + e.Key, e.Name + " (on " + e.RealmName + ")",
                    e.Lines + "\nRuns on|" + e.RealmName + ": walk into it to join" };
            }
        }

        /// <summary>Admin window data.</summary>
        public static object State()
        {
            return new
            {
                on = SyncOn,
                fresh = Fresh,
                leader = SyncOn ? Leader : "",
                maySchedule = MaySchedule,
                group = Group(),
                host = TestHost,
                anchor = WorldEventServer.PublicState(),
                remote = Remote.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value.Select(e => new
                    {
                        key = e.Key,
                        kind = e.Kind,
                        name = e.Name,
                        phase = e.Phase,
                        position = new[] { e.Pos.x, e.Pos.y, e.Pos.z },
                        seconds = e.Seconds,
                        health = e.Health,
                        lines = e.Lines
                    }).ToArray()),
                log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray()
            };
        }

        /// <summary>Retest control: pin the time slot used in the id of the next
        /// delegated event.</summary>
        public static long TestSlot = -1;
    }
}
