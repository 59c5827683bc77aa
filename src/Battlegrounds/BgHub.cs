using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Visit;

namespace ValheimMMO.Battlegrounds;

/// <summary>The battleground pools, and the matching that needs all realms together. Each realm posts
/// its waiting queue entries to <see cref="Pool"/>; the realm with the smallest id among those holding
/// entries gathers every pool note, picks per bracket the realm that hosts the match — most waiting
/// players, then fewest online, then name — and sends each holder of a waiting entry a
/// <see cref="GoType"/> note naming the match's home. Holders remove their own entries and take
/// everyone inside through the normal travel path.</summary>
public static class BgHub
{
    public const string Pool = "bg";
    public const string GoType = "bg_go";

    /// <summary>Entries waiting at least this long may cross realms; newer ones look at home first,
    /// so a populated realm keeps its own fights. A fight needs every player on one realm's grid.</summary>
    public static int CrossAfterSeconds = 20;

    /// <summary>
    /// Keys are "realm/id" and values are the BgServer.Now when the entry was assigned. A marked
    /// entry is not matched again while its holder's pool note may still list it.
    /// </summary>
    private static readonly Dictionary<string, double> Taken = new Dictionary<string, double>();
    private static float _nextPublish;
    private static float _nextMatch;
    public static readonly List<string> Log = new List<string>();
    public static readonly List<JObject> FakeRemote = new List<JObject>();
    public static string LastHost = "";

    private static void Note(string line)
    {
        Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
        // Keeps only the newest 100 lines.
        if (Log.Count > 100) Log.RemoveAt(0);
        Visits.Note("battlegrounds: " + line);
    }

    public static void Register() => HubNotes.On(GoType, OnGo);

    private static bool On => Visits.On && Visits.UseOn("battleground") && BgServer.Enabled;

    public static void Tick()
    {
        if (!On) return;
        if (Time.time >= _nextPublish)
        {
            // Pool notes refresh every 4 seconds and matching runs every 5.
            _nextPublish = Time.time + 4f;
            Publish();
        }

        if (Time.time >= _nextMatch)
        {
            _nextMatch = Time.time + 5f;
            HubNotes.PoolGet(Pool, Match, null);
        }
    }

    private static void Publish()
    {
        var arr = new JArray();
        foreach (var e in BgServer.Queue.Where(x => x.MatchId == null && x.Bracket != null))
        {
            arr.Add(new JObject
            {
                ["id"] = e.Id, ["bracket"] = e.Bracket.min, ["map"] = e.Map,
                ["players"] = e.Members.Count, ["waited"] = Math.Round(BgServer.Now - e.QueuedAt, 1)
            });
        }

        // An empty note still puts this realm into the matcher's realm set, so it takes part in
        // choosing which realm acts.
        HubNotes.PoolPut(Pool, arr, null); // always, empties included
    }

    private class Waiting
    {
        public string Realm, Id, Map;
        public int Bracket, Players;
        public double Waited;
    }

    private static void Match(JArray pools)
    {
        var waiting = new List<Waiting>();
        var realms = new HashSet<string>();
        // Each FakeRemote object becomes a one-entry note under its own "realm" field.
        foreach (var note in pools.OfType<JObject>().Concat(FakeRemote.Select(f => new JObject { ["realm"] = f["realm"], ["entries"] = new JArray(f) })))
        {
            var realm = (string)note["realm"] ?? "";
            // This realm's own note is skipped. Its entries are read live from BgServer.Queue
            // below, once it is known that this realm acts.
            if (realm == HubClient.RealmId) continue;
            realms.Add(realm);
            foreach (var ent in (note["entries"] as JArray ?? new JArray()).OfType<JObject>())
                waiting.Add(new Waiting
                {
                    Realm = realm, Id = (string)ent["id"], Map = (string)ent["map"] ?? "any",
                    Bracket = (int?)ent["bracket"] ?? 0, Players = (int?)ent["players"] ?? 1,
                    Waited = (double?)ent["waited"] ?? 0
                });
        }

        // exactly one realm acts: the smallest realm id among those holding pool notes and this one
        // decides, so the same entries can't be assigned twice
        if ((realms.Concat(new[] { HubClient.RealmId })).OrderBy(r => r, StringComparer.Ordinal).First() != HubClient.RealmId || realms.Count == 0) return;

        foreach (var e in BgServer.Queue.Where(x => x.MatchId == null && x.Bracket != null))
            waiting.Add(new Waiting { Realm = HubClient.RealmId, Id = e.Id, Map = e.Map, Bracket = e.Bracket.min, Players = e.Members.Count, Waited = BgServer.Now - e.QueuedAt });

        // Marks older than 120 seconds lapse, so an entry still waiting after that can be matched
        // again.
        foreach (var k in Taken.Where(kv => BgServer.Now - kv.Value > 120).Select(kv => kv.Key).ToList()) Taken.Remove(k);

        var need = BgServer.MinPlayers();
        // Groups by the bracket's min. Only entries that have waited long enough and are not
        // already taken count.
        foreach (var bracket in waiting.Where(w => !Taken.ContainsKey(w.Realm + "/" + w.Id) && w.Waited >= CrossAfterSeconds).GroupBy(w => w.Bracket))
        {
            var groups = bracket.GroupBy(w => w.Realm).ToList();
            // A bracket waiting on one realm only is left to that realm's own queue.
            if (groups.Count < 2) continue;
            // For example, with need 4, realm A holding 2 players and realm B holding 3 make 5.
            // Neither fills the bracket alone, so both meet on B.
            if (bracket.Sum(w => w.Players) < need) continue;
            if (groups.Any(g => g.Sum(w => w.Players) >= need)) continue; // a realm that fills the bracket alone keeps its own fight
            // host: the group with the most waiting players, then fewest online, name on ties -- its entries stand
            var dir = VisitMail.Directory.ToDictionary(d => (string)d["id"] ?? "", d => (int?)d["online"] ?? 0);
            // This realm's online count is live. Other realms' counts come from the directory, and
            // a realm missing from it counts as 0.
            var host = groups.OrderByDescending(g => g.Sum(w => w.Players))
                .ThenBy(g => g.Key == HubClient.RealmId ? ZNet.instance.GetNrOfPlayers() : (dir.TryGetValue(g.Key, out var v) ? v : 0))
                .ThenBy(g => g.Key, StringComparer.Ordinal).First().Key;
            LastHost = host;
            // The host's entries are marked too. They stay in the host's queue and get no note.
            foreach (var w in bracket) Taken[w.Realm + "/" + w.Id] = BgServer.Now;
            Note($"bracket {bracket.Key}: {bracket.Sum(w => w.Players)} players on {groups.Count} realms meet on {host}");
            foreach (var g in groups.Where(g => g.Key != host))
            {
                var payload = new JObject { ["host"] = host, ["entries"] = new JArray(g.Select(w => (object)w.Id).ToArray()) };
                // Handled by a local call, so no note is sent to this realm itself.
                if (g.Key == HubClient.RealmId) OnGo(HubClient.RealmId, payload);
                else HubNotes.Send(GoType, g.Key, payload, null, null);
            }
        }
    }

    /// <summary>We hold an entry someone else's bracket needs: remove it, name the match's home, and
    /// take everyone inside.</summary>
    private static void OnGo(string from, JObject go)
    {
        var host = (string)go["host"];
        foreach (var id in (go["entries"] as JArray ?? new JArray()).Select(t => (string)t))
        {
            var entry = BgServer.Queue.FirstOrDefault(x => x.Id == id && x.MatchId == null);
            if (entry == null) continue; // withdrawn since: the match runs short a team
            // The entry leaves the queue before any trip starts. A member whose trip then fails is
            // not put back in the queue here.
            BgServer.Queue.Remove(entry);
            foreach (var name in entry.Members)
            {
                var peer = CharacterServer.PeerOfCharacter(name);
                // A member with no peer gets no message and no trip, yet the entry is already
                // gone.
                if (peer == 0) continue;
                Visits.Tell(peer, $"Your battle meets on {VisitUses.RealmNameOf(host)}: taking you there.", true);
                var pos = ZNet.instance.GetPeer(peer);
                // Falls back to the zero position when the peer object can't be found.
                VisitHome.Begin(peer, "battleground", host, new JObject { ["map"] = entry.Map }, pos != null ? pos.m_refPos : Vector3.zero,
                    why =>
                    {
                        // A null reason means the trip went ahead, so only failures are reported.
                        if (why == null) return;
                        Visits.Tell(peer, $"The trip to your battle isn't possible: {why}", true);
                        Note($"{name}: no trip to {host}: {why}");
                    });
            }

            Note($"entry {id} goes to {host}");
        }
    }

    /// <summary>A visitor who came here to queue: add them to the local queue, and tell them why if
    /// that is refused; the matcher picks them up once their wait passes <see cref="CrossAfterSeconds"/>.</summary>
    public static void VisitorArrived(VisitHost.Visitor v, long peer)
    {
        // A visit without a "map" detail passes null.
        var refused = BgServer.EnqueueVisitor(v.Name, (string)v.Detail["map"]);
        Note(refused == null ? $"{v.Name} from {v.Home} is in the queue" : $"{v.Name} from {v.Home} can't queue: {refused}");
        if (refused != null) Visits.Tell(peer, refused, true);
    }

    /// <summary>
    /// Only the last 30 log lines are exposed.
    /// </summary>
    public static object State() => new
    {
        log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray(),
        taken = Taken.Keys.ToArray(),
        host = LastHost,
        fake = FakeRemote.Count
    };
}
