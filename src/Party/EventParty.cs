using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.QuickWins;
using ValheimMMO.Server;
using ValheimMMO.Server.Identity;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Party;

/// <summary>
/// Event and camp trips for a party. The leader is asked once for the whole party.
/// Every member at the spot who can travel goes along. The rest stay behind, still
/// in the party, and each is told why.
/// </summary>
public static class EventParty
{
    /// <summary>Recent party-trip decisions.</summary>
    public static readonly List<string> Log = new List<string>();

    /// <summary>Fake-sim party members by leader name, for the tests.</summary>
    public static readonly Dictionary<string, TestParty> TestParties =
        new Dictionary<string, TestParty>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed case-insensitively, like every name lookup in this class, so a report is found
    /// whatever case the name arrives in.
    /// </summary>
    private static readonly Dictionary<string, Report> Reports =
        new Dictionary<string, Report>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The log keeps at most 100 lines. Each new line past that drops the oldest, and every line is
    /// also passed to the visit log.
    /// </summary>
    private static void Note(string line)
    {
        Log.Add(string.Format("{0:HH:mm:ss} {1}", System.DateTime.UtcNow, line));
        if (Log.Count > 100) Log.RemoveAt(0);
        ValheimMMO.Server.Visit.Visits.Note("event party: " + line);
    }

    /// <summary>The leader of the party `name` is in ("" when nobody leads it), or null
    /// when `name` is not in one. `names` is the party's roster.</summary>
    public static string PartyOf(string name, out List<string> names)
    {
        // Test parties are checked before the real registry, so a name in a test party never
        // reaches PartyRegistry. The roster is built with the leader first.
        names = new List<string>();
        foreach (var t in TestParties.Values)
        {
            var group = new List<string>(); group.Add(t.Leader); group.AddRange(t.Others.Select(o => o.Name));
            if (group.Contains(name, System.StringComparer.OrdinalIgnoreCase)) { names = group; return t.Leader; }
        }
        // Only names the registry also calls SameParty count. Someone whose roster holds nobody
        // else gets null, not a party of one.
        var others = ValheimMMO.Territory.PartyRegistry.RosterOf(name)
            .Where(n => !string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase)
                        && ValheimMMO.Territory.PartyRegistry.SameParty(name, n)).ToList();
        if (others.Count == 0) return null;
        names = others.Concat(new[] { name }).ToList();
        // "" rather than null marks a party with no leader, so callers can tell it from "not in a
        // party".
        return names.FirstOrDefault(n => ValheimMMO.Territory.PartyRegistry.LeadsGroup(n)) ?? "";
    }

    /// <summary>What this player says about joining in right now; null is "I'm coming".</summary>
    public static void SetReport(string name, string why)
    {
        Reports[name] = new Report { Why = string.IsNullOrEmpty(why) ? null : why, At = Visits.Now };
    }

    /// <summary>Why a player's body cannot travel now, from what the server knows
    /// about it; otherwise null.</summary>
    private static string BodyWhy(long peer)
    {
        // The first reason found wins: a flight is reported before death, and death before being a
        // spirit.
        if (AntiCheat.OnFlight(peer)) return "on a flight";
        var z = Hearthstone.BodyOf(peer);
        // A missing health value reads as 1, so a body without one counts as alive.
        if (z != null && z.GetFloat(ZDOVars.s_health, 1f) <= 0f) return "dead";
        if (DeathSystem.GhostOn(z)) return "a spirit";
        return null;
    }

    private class Report { public string Why; public long At; }

    /// <summary>Everyone in `names` who is online or in a test party, the leader first,
    /// each with the reason he cannot travel, if any.</summary>
    public static List<Snap> Members(string leader, List<string> names, string host, IList<DungeonServer.Online> online)
    {
        var found = new List<Snap>();
        // OrderBy on a bool puts false first, so the leader comes first and everyone else keeps
        // roster order.
        foreach (var n in names.OrderBy(n => !string.Equals(n, leader, System.StringComparison.OrdinalIgnoreCase)))
        {
            var o = online.FirstOrDefault(x => string.Equals(x.Name, n, System.StringComparison.OrdinalIgnoreCase));
            var fake = TestParties.Values.SelectMany(t => t.Others)
                .FirstOrDefault(s => string.Equals(s.Name, n, System.StringComparison.OrdinalIgnoreCase));
            Snap m;
            if (o != null)
            {
                // Anything above 1000 m height is treated as an interior.
                m = new Snap { Name = o.Name, Peer = o.Peer, Pos = o.Pos, Interior = o.Pos.y > 1000f };
                var acct = CharacterServer.AccountOf(o.Peer);
                // The checks run in order and the first non-null reason is kept.
                m.Why = BodyWhy(o.Peer) ?? VisitUses.WhyNotNow(o.Peer, o.Name, "town")
                    ?? VisitHome.WhyNot(o.Name, acct, "event", host);
            }
            else if (fake != null)
            {
                m = new Snap { Name = fake.Name, Pos = fake.Pos, Interior = fake.Interior, Fake = true, Why = fake.Why };
            }
            else continue;
            // A member's own report counts for 30 seconds; without one he is not answering.
            if (m.Why == null && !string.Equals(n, leader, System.StringComparison.OrdinalIgnoreCase))
            {
                // The leader never needs a report. Only members do.
                if (!Reports.TryGetValue(n, out var r) || Visits.Now - r.At > 30) m.Why = "not answering";
                else m.Why = r.Why;
            }
            found.Add(m);
        }
        return found;
    }

    /// <summary>Is `pos` at the thing the warp was for? An event is a circle around its
    /// spot, 60 m wider than its radius; a camp is the camp area `pos` falls in, matched
    /// by id. Interiors never count.</summary>
    public static bool There(string purpose, JObject detail, Vector3 pos)
    {
        // Interiors are rejected before any purpose check.
        if (pos.y > 1000f) return false;
        if (purpose == "town" || purpose == "travel")
            return Camps.ZoomAreaCamp(pos, 0)?.Id == (string)detail["camp"];
        var spot = Visits.Vec(detail["spot"]);
        // Distance ignores height. A radius of 40 counts anything within 100 m. With no radius it
        // is 60 + 60 = 120 m.
        return Utils.DistanceXZ(pos, spot) <= ((float?)detail["radius"] ?? 60f) + 60f;
    }

    /// <summary>Sort the members into those away from the spot and those blocked for a reason.</summary>
    public static Verdict Evaluate(IEnumerable<Snap> members, string purpose, JObject detail)
    {
        var v = new Verdict();
        foreach (var m in members)
        {
            // Away is tested first, so a member who is away is never also listed as blocked.
            if (m.Interior || !There(purpose, detail, m.Pos)) v.Away.Add(m.Name);
            else if (m.Why != null) v.Blocked.Add(m.Name + " (" + m.Why + ")");
        }
        return v;
    }

    /// <summary>Offer the question once for a party. Returns whether it was theirs to ask.</summary>
    public static bool Handle(DungeonServer.Online p, string realm, string realmName,
                              JObject detail, Vector3 spot, float radius, IList<DungeonServer.Online> online)
    {
        if (!FeatureSwitches.PartyTrips) return false;
        var party = PartyOf(p.Name, out var names);
        if (party == null) return false;
        var what = (string)detail["name"];
        // A copy, so the caller's detail keeps its own spot.
        var pd = new JObject(detail);
        pd["spot"] = new JArray(spot.x, spot.y, spot.z);
        var leader = string.Equals(party, p.Name, System.StringComparison.OrdinalIgnoreCase);
        // Only the leader's call builds the roster. A member gets the solo question below.
        var members = leader ? Members(party, names, realm, online) : null;
        var verdict = leader ? Evaluate(members, "event", pd) : null;
        // Only offered when the whole party is at the spot; otherwise going
        // alone is the whole question.
        if (leader && verdict.Away.Count == 0)
        {
            var q = "Take your party to " + what + " on " + realmName + "?" + Staying(verdict);
            if (VisitUses.AutoTripsDeclined(p.Peer, p.Name))
                VisitUses.PromptHere(p.Peer, p.Name, realm, realmName, pd, spot, radius, q, true);
            else
                VisitUses.OfferTrip(p.Peer, p.Name, realm, realmName, "event", pd, p.Pos, q, true);
            // True here and below: any party member's question is handled here, never by the
            // caller's solo path.
            return true;
        }
        var alone = what + " is on " + realmName + ". Travel there alone? You stay in your party.";
        if (VisitUses.AutoTripsDeclined(p.Peer, p.Name))
            VisitUses.PromptHere(p.Peer, p.Name, realm, realmName, pd, spot, radius, alone, false);
        else
            VisitUses.OfferTrip(p.Peer, p.Name, realm, realmName, "event", pd, p.Pos, alone, false);
        return true;
    }

    public static string Staying(Verdict v)
    {
        // For example, Blocked holding "X (dead)" and "Y (not answering)" gives " X (dead), Y (not
        // answering) would stay here."
        return v.Blocked.Count == 0 ? "" : " " + string.Join(", ", v.Blocked.ToArray()) + " would stay here.";
    }

    /// <summary>The camp question, widened to the party when the leader asks and every
    /// member is at the camp. Sets `party` when that is what was asked; otherwise the
    /// offer is for one.</summary>
    public static string CampQuestion(DungeonServer.Online p, string realm, string realmName,
                                      JObject detail, IList<DungeonServer.Online> online, out bool party)
    {
        party = false;
        var what = (string)detail["campName"] ?? "the camp";
        List<string> names = null;
        // With party trips switched off, everyone is asked as a single traveller.
        var leader = FeatureSwitches.PartyTrips ? PartyOf(p.Name, out names) : null;
        if (leader == null)
        {
            return "Travel to " + what + " on " + realmName + "? "
                + (PartyHub.Find(p.Name) != null
                    ? "You stay in your party."
                    : "You stay there until you choose Go home.");
        }
        if (string.Equals(leader, p.Name, System.StringComparison.OrdinalIgnoreCase))
        {
            // "travel" makes There match the camp by id rather than by distance.
            var verdict = Evaluate(Members(leader, names, realm, online), "travel", detail);
            if (verdict.Away.Count == 0)
            {
                party = true;
                return "Take your party to " + what + " on " + realmName + ", or go alone?" + Staying(verdict);
            }
        }
        return "Travel alone to " + what + " on " + realmName + "? You stay in your party.";
    }

    /// <summary>The warp itself, once the leader has said yes. Each member at the spot
    /// with nothing against him is checked; when every check is back, those who passed
    /// travel and the rest stay in the party, each told why. If the leader fails his
    /// check, nobody goes.</summary>
    public static void Go(long leaderPeer, string leader, string purpose, string realm, string realmName,
                          JObject detail, Vector3 at)
    {
        // Not in a party: a plain visit. Only a non-null error is shown to the player.
        if (PartyOf(leader, out var names) == null)
        {
            VisitHome.Begin(leaderPeer, purpose, realm, detail, at,
                e => { if (e != null) Visits.TripFailed(leaderPeer, "Can't travel to " + realmName + ": " + e); });
            return;
        }
        var what = (string)detail["name"] ?? (string)detail["campName"] ?? "the camp";
        // A fresh roster taken when the leader says yes, not the one from when the question was
        // asked.
        var members = Members(leader, names, realm, DungeonServer.OnlinePlayers());

        var ok = new List<Snap>();
        var stays = new List<string>();
        var realn = new List<Snap>();

        foreach (var m in members)
        {
            var there = !m.Interior && There(purpose, detail, m.Pos);
            var isLeader = string.Equals(m.Name, leader, System.StringComparison.OrdinalIgnoreCase);
            // A leader who has left the spot ends the trip before any check is started.
            if (isLeader && !there)
            {
                Visits.TripFailed(leaderPeer, "You left " + what + ": the party stays here.");
                return;
            }
            if (!there) { stays.Add(m.Name + " (not at " + what + ")"); continue; }
            // The leader's own reason is not counted here. He still goes through the check below,
            // and failing it calls the trip off.
            if (m.Why != null && !isLeader) { stays.Add(m.Name + " (" + m.Why + ")"); continue; }
            realn.Add(m);
        }
        var pd = new JObject(detail);
        // The roster sent along lists every member, including those who stay.
        pd["party"] = new JObject { ["id"] = "ep-" + RealmCrypto.RandomHex(8), ["leader"] = leader,
                                    ["members"] = new JArray(members.Select(m => (object)m.Name).ToArray()) };
        // Only real, connected members are checked. Test members always stay, marked "no game".
        var real = realn.Where(m => !m.Fake && m.Peer != 0).ToList();
        foreach (var m in realn.Where(m => m.Fake)) stays.Add(m.Name + " (no game)");
        // Counts the checks still out. Finish acts only when the last one is back.
        var waiting = real.Count;

        void Travel(Snap m)
        {
            var nm = m.Name;
            VisitHome.Begin(m.Peer, purpose, realm, pd, m.Pos, why =>
            {
                // The callback reports failure only. A null reason means the trip went ahead.
                if (why == null) return;
                foreach (var g in ok.Where(x => x.Peer != m.Peer))
                    Visits.Tell(g.Peer, nm + " could not travel after all (" + why + "): still in your party.", false);
                Visits.TripFailed(m.Peer, "Can't join the party's trip: " + why);
                Note(nm + ": party trip to " + realm + " failed after the check: " + why);
            });
        }

        void Finish()
        {
            if (--waiting > 0) return;
            // The leader's entry in stays is found by his name plus a space.
            if (!ok.Any(m => string.Equals(m.Name, leader, System.StringComparison.OrdinalIgnoreCase)))
            {
                // The leader cannot go; nobody goes.
                var why2 = stays.FirstOrDefault(x => x.StartsWith(leader + " ", System.StringComparison.OrdinalIgnoreCase))
                    ?? leader + " can't travel now";
                // Only checked members are told. Members who were never checked hear nothing.
                foreach (var x in real) Visits.TripFailed(x.Peer, "The party stays here: " + why2 + ".");
                Note(leader + ": party trip to " + realm + " called off: the leader can't go (" + why2 + ")");
                return;
            }
            var note = stays.Count > 0 ? " Staying here, still in the party: " + string.Join(", ", stays.ToArray()) + "." : "";
            // Everyone connected who is not travelling: away, blocked, or failed the check.
            foreach (var m in members.Where(m => m.Peer != 0 && !ok.Contains(m)))
            {
                // Strips "name " from an entry. For example, "X (dead)" leaves "(dead)".
                var r = stays.FirstOrDefault(x => x.StartsWith(m.Name + " ", System.StringComparison.OrdinalIgnoreCase));
                Visits.Tell(m.Peer, leader + " takes the party to " + what + " on " + realmName + ". "
                    + "You stay here" + (r != null ? " " + r.Substring(m.Name.Length + 1) : "")
                    + " and stay in the party.", false);
            }
            // Everyone travelling is told who stays before their own trip starts.
            foreach (var m in ok)
            {
                Visits.Tell(m.Peer, leader + " takes the party to " + what + " on " + realmName
                    + ": taking you there." + note, true);
                Travel(m);
            }
            Note(string.Format("{0}: party of {1} goes to {2} for {3}", leader, ok.Count, realm, what)
                + (stays.Count > 0 ? "; stays: " + string.Join("; ", stays.ToArray()) : ""));
        }

        foreach (var m in real)
        {
            var snap = m;
            VisitHome.Check(m.Peer, purpose, realm, pd, why =>
            {
                if (why != null) stays.Add(snap.Name + " (" + why + ")"); else ok.Add(snap);
                Finish();
            });
        }
        // With nobody to check, waiting is set to 1 so the single Finish call brings it to 0 and
        // runs. With no leader in ok, that call ends the trip.
        if (real.Count == 0) { waiting = 1; Finish(); }
    }

    /// <summary>Whether a visit's detail carries a party trip.</summary>
    public static bool IsPartyVisit(JObject detail)
    {
        // A null detail or a non-object "party" value gives false.
        return detail?["party"] is JObject;
    }

    public static object State()
    {
        // Only the last 30 log lines are returned, and a null reason shows as "".
        return new
        {
            parties = TestParties.ToDictionary(kv => kv.Key, kv => kv.Value.Others.Select(o => o.Name).ToArray()),
            reports = Reports.ToDictionary(kv => kv.Key, kv => kv.Value.Why ?? ""),
            log = Log.Skip(System.Math.Max(0, Log.Count - 30)).ToArray(),
        };
    }

    /// <summary>
    /// Clears test parties and reports. The log is kept.
    /// </summary>
    public static void TestReset() { TestParties.Clear(); Reports.Clear(); }

    public class Snap { public string Name = ""; public long Peer; public Vector3 Pos; public bool Interior; public bool Fake; public string Why; }

    public class TestParty { public string Leader = ""; public List<Snap> Others = new List<Snap>(); }

    public class Verdict
    {
        public List<string> Away = new List<string>();
        public List<string> Blocked = new List<string>();
        /// <summary>
        /// True only when nobody is away and nobody is blocked.
        /// </summary>
        public bool Ok { get { return Away.Count == 0 && Blocked.Count == 0; } }
    }
}
