/*
 * Runs the cross-realm side of the group finder. Every 4 seconds it publishes this realm's open
 * queue as a hub pool, and every 5 seconds it reads all realms' pools; only the realm with the
 * lowest id among them builds groups from entries of two or more realms. Each group found becomes
 * a Round, which asks every realm holding entries, sums their accept counts into a tally shared
 * with all of them, and ends either with a cancel everywhere or with a go or here note once every
 * realm has said yes. Notes for this realm call the handler directly, so the coordinator can also
 * be a member realm. Taken claims keep matched entries out of later passes until the round is
 * cancelled or the claim ages out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Party;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Identity;
using ValheimMMO.Server.Visit;

namespace ValheimMMO.Finder
{
    // Group finder between realms. The pool is a hub note that every server
    // overwrites with its own open queue; all servers read all pools, and
    // only the realm with the lowest id runs the matcher and builds each
    // group. An entry waits CrossAfterSeconds before it becomes visible
    // cross-realm, so fresh groups fill here first.
    public static class FinderHub
    {
        /// <summary>
        /// These are the pool name and the hub note types; Register binds each type to its handler,
        /// and each Send call pairs a type with the same handler for local delivery.
        /// </summary>
        public const string Pool = "finder";
        public const string GoType = "finder_go";
        public const string AskType = "finder_ask";
        public const string AnswerType = "finder_answer";
        public const string TallyType = "finder_tally";
        public const string CancelType = "finder_cancel";
        public const string HereType = "finder_here";

        /// <summary>
        /// An entry must have waited this many seconds, counted from QueuedAt, before Match uses
        /// it; the rule applies to home and remote entries alike.
        /// </summary>
        public static int CrossAfterSeconds = 20;
        /// <summary>
        /// Claims on matched entries, keyed realm/entry id to the time of the claim; home entries
        /// have an empty realm, so their keys start with the slash. Match skips claimed entries
        /// until Cancel frees them or they are over 90 seconds old.
        /// </summary>
        private static readonly Dictionary<string, double> Taken = new Dictionary<string, double>();
        /// <summary>
        /// Recent finder events, oldest first; Note caps the list at 100 and State shows the last
        /// 30.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Rehearsal entries that Match adds as if the realm named in their realm field had
        /// published them; Ask never sends them a note and only counts their members in the tally.
        /// </summary>
        public static readonly List<JObject> FakeRemote = new List<JObject>();
        /// <summary>
        /// Ids of entries whose players were already told they are out of budget, so that
        /// TellOutOfBudget speaks once per spell.
        /// </summary>
        private static readonly HashSet<string> ToldBudget = new HashSet<string>();

        /// <summary>
        /// One ask-and-accept round, held only by the coordinating realm from Ask until Go or
        /// Cancel.
        /// </summary>
        private class Round
        {
            public string Id = "";
            public string Host = "";
            public string Content = "";
            public int Size;
            public int Tier;
            /// <summary>
            /// Player count of the whole match, rehearsal members included, sent with each ask.
            /// </summary>
            public int Total;
            /// <summary>
            /// Members of rehearsal entries, added to every tally as if they had already accepted.
            /// </summary>
            public int FakeMembers;
            /// <summary>
            /// Deadline on FinderServer.Now; once it has passed, Tick cancels the round.
            /// </summary>
            public double Expires;
            public JObject Roles;
            /// <summary>
            /// Only realms with real entries appear here, home entries under this realm's id.
            /// </summary>
            public readonly Dictionary<string, List<string>> Entries =
                new Dictionary<string, List<string>>();        // realm -> entry ids
            /// <summary>
            /// One flag per asked realm that turns true on its yes; Go runs when every flag is
            /// true.
            /// </summary>
            public readonly Dictionary<string, bool> Yes = new Dictionary<string, bool>();
            /// <summary>
            /// The latest accepted count from each realm, replaced on every answer rather than
            /// added to.
            /// </summary>
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
            /// <summary>
            /// Taken keys of every matched entry, rehearsal ones included, released by Cancel.
            /// </summary>
            public readonly List<string> TakenKeys = new List<string>();
            public Round() { }
        }

        /// <summary>
        /// Open rounds by round id on the coordinator; OnAnswer drops answers whose id is not here.
        /// </summary>
        private static readonly Dictionary<string, Round> Rounds =
            new Dictionary<string, Round>();

        private static float _nextPublish, _nextMatch;
        public static string LastHost = "";

        private static void Note(string line)
        {
            Log.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            // Drops the oldest line so the log never holds more than 100.
            if (Log.Count > 100) Log.RemoveAt(0);
            Visits.Note("finder: " + line);
        }

        public static void Register()
        {
            HubNotes.On(GoType, OnGo);
            HubNotes.On(AskType, OnAsk);
            HubNotes.On(AnswerType, OnAnswer);
            HubNotes.On(TallyType, OnTally);
            HubNotes.On(CancelType, OnCancel);
            HubNotes.On(HereType, OnHere);
        }

        /// <summary>
        /// The finder runs only with visits on, the finder pool allowed for visits and the local
        /// finder enabled; otherwise Tick does nothing, so nothing is published, matched or
        /// expired.
        /// </summary>
        private static bool On => Visits.On && Visits.UseOn(Pool) && FinderServer.Enabled;

        // ---- publishing ---------------------------------------------------

        public static void Tick()
        {
            if (!On) return;
            // Publishing and matching have separate timers, 4 and 5 seconds, on Unity's game
            // clock.
            if (Time.time >= _nextPublish)
            {
                _nextPublish = Time.time + 4f;
                Publish();
            }
            if (Time.time >= _nextMatch)
            {
                _nextMatch = Time.time + 5f;
                // Match gets every realm's pool through the callback.
                HubNotes.PoolGet(Pool, Match);
            }
            // The expired rounds are copied to a list first, because Cancel removes them from
            // Rounds.
            foreach (Round r in Rounds.Values.Where(x => FinderServer.Now > x.Expires).ToList())
                Cancel(r, "Someone didn't answer in time.", null);
        }

        private static JObject ToJson(FinderEntry e)
        {
            // The waited field is the entry's age in seconds, rounded to one decimal, so a reader
            // can rebuild QueuedAt against its own clock.
            return new JObject
            {
                ["id"] = e.Id,
                ["leader"] = e.Leader,
                ["content"] = e.ContentId,
                ["size"] = e.Size,
                ["tier"] = e.Tier,
                ["waited"] = Math.Round(FinderServer.Now - e.QueuedAt, 1),
                ["members"] = new JArray(e.Members.Select(m => new JObject
                {
                    ["name"] = m.Name, ["cls"] = m.ClassId,
                    ["level"] = m.Level, ["roles"] = m.Roles, ["fake"] = m.Fake
                }).ToArray()),
            };
        }

        private static void Publish()
        {
            // Told once per entry per budget spell: remove the note when the
            // window rolls over, so a later shortage is heard again.
            foreach (string id in ToldBudget.Where(id =>
                     !FinderServer.Entries.Any(e => e.Id == id && OutOfBudget(e))).ToList())
                ToldBudget.Remove(id);
            // Entries short on budget are told once and left out of the pool below, but they stay
            // queued.
            foreach (FinderEntry e in FinderServer.Entries.Where(OutOfBudget).ToList())
                TellOutOfBudget(e);

            // An entry enters the pool only if every member is a home member and it is neither
            // accepted already nor out of budget.
            JArray pool = new JArray(FinderServer.Entries
                .Where(e => !e.Members.Any(m => m.Realm.Length > 0)   // only home members enter the pool
                    && !AcceptedAlready(e) && !OutOfBudget(e))
                .Select(e => (object)ToJson(e)).ToArray());
            HubNotes.PoolPut(Pool, pool);
        }

        private static FinderEntry FromJson(JObject j, string realm)
        {
            // Missing fields fall back to size 5, tier 0, level 1, roles 0 and not fake. QueuedAt
            // is Now minus waited: a waited of 12.5 at Now 1000 gives 987.5, so the
            // CrossAfterSeconds test sees the age the publisher saw.
            FinderEntry e = new FinderEntry
            {
                Id = (string)j["id"] ?? "", Leader = (string)j["leader"] ?? "",
                ContentId = (string)j["content"] ?? "",
                Size = (int?)j["size"] ?? 5, Tier = (int?)j["tier"] ?? 0,
                Realm = realm, QueuedAt = FinderServer.Now - ((double?)j["waited"] ?? 0),
            };
            // Every member is stamped with the publishing realm, and this is what marks the entry
            // as remote in Match and Publish.
            foreach (JObject m in (j["members"] as JArray ?? new JArray()).OfType<JObject>())
                e.Members.Add(new FinderMember
                {
                    Name = (string)m["name"] ?? "", ClassId = (string)m["cls"] ?? "",
                    Level = (int?)m["level"] ?? 1, Roles = (int?)m["roles"] ?? 0, Realm = realm,
                    Fake = (bool?)m["fake"] ?? false
                });
            return e;
        }

        public static void Report(FinderServer.Check ck, string state, int accepted, string why)
        {
            // Forwards a local check's state to the round's coordinator, with the check's Cross id
            // as the round id; a coordinator on this realm gets it through OnAnswer directly.
            Reply(ck.Coordinator, ck.Cross, state, accepted, why);
        }

        // ---- matching -----------------------------------------------------

        private static void Match(JArray pools)
        {
            // Remote entries by realm id; this realm's own entries come below from the live queue
            // instead of its published pool.
            var byRealm = new Dictionary<string, List<FinderEntry>>();
            foreach (JObject pool in pools.OfType<JObject>())
            {
                string realm = (string)pool["realm"] ?? "";
                if (realm == HubClient.RealmId) continue;   // our own pool is matched locally
                byRealm[realm] = (pool["entries"] as JArray ?? new JArray())
                    .OfType<JObject>().Select(j => FromJson(j, realm)).ToList();
            }
            foreach (JObject f in FakeRemote)
            {
                // Rehearsal members from another realm arrive here even when
                // they are the only thing on theirs.
                string r = (string)f["realm"];
                // A rehearsal realm with no pool gets its own list, so it also counts in the host
                // choice and the empty check below.
                if (!byRealm.ContainsKey(r)) byRealm[r] = new List<FinderEntry>();
                byRealm[r].Add(FromJson(f, r));
            }

            // Every server computes the same matcher: the realm with the
            // lowest id among the pools and us runs it.
            string host = byRealm.Keys.Concat(new[] { HubClient.RealmId })
                .OrderBy(r => r, StringComparer.Ordinal).First();
            // Every other server stops here, so only one realm starts rounds.
            if (host != HubClient.RealmId) return;
            // With no other realm in view, no group can span two realms.
            if (byRealm.Count == 0) return;

            // Old claims lapse: a dead host must not pin entries forever.
            foreach (string k in Taken.Where(kv => FinderServer.Now - kv.Value > 90)
                .Select(kv => kv.Key).ToList()) Taken.Remove(k);

            // The candidates are local home entries that are free to go, plus all remote entries,
            // minus claimed ones and those queued for less than CrossAfterSeconds. Entries with
            // the same Key are matched together.
            List<IGrouping<string, FinderEntry>> groups = FinderServer.Entries
                .Where(e => e.Members.All(m => m.Realm.Length == 0)   // home entries only
                    && FinderServer.CheckOf(e.Leader) == null      // and not while already in a check
                    && !AcceptedAlready(e) && !OutOfBudget(e))
                .Concat(byRealm.Values.SelectMany(l => l))
                .Where(e => !Taken.ContainsKey(e.Realm + "/" + e.Id)
                    && FinderServer.Now - e.QueuedAt >= CrossAfterSeconds)
                .GroupBy(e => e.Key).ToList();
            foreach (IGrouping<string, FinderEntry> g in groups)
            {
                // A group needs entries from at least two realms; home entries count as their own
                // realm through their empty Realm.
                if (g.Select(e => e.Realm).Distinct().Count() < 2) continue;
                FinderEntry first = g.First();
                FinderServer.Content c = FinderServer.ContentById(first.ContentId);
                if (c == null) continue;
                FinderMatch match;
                // A failed match claims nothing, so the same entries are tried again on the next
                // pass.
                if (!FinderMatcher.TryMatch(g.ToList(), FinderServer.Setup(c, first.Size),
                    c.IsRaid ? 0 : 10, out match)) continue;

                // Only groups that span at least two realms go cross-realm.
                if (match.Entries.Select(e => e.Realm).Distinct().Count() < 2) continue;
                string where = PickHost(match);
                LastHost = where;
                // The claims go in before the asks, so later passes leave these entries alone
                // while the round runs.
                foreach (FinderEntry e in match.Entries)
                    Taken[e.Realm + "/" + e.Id] = FinderServer.Now;
                Note("cross-realm group for " + c.Id + ": host " + where + "; "
                    + string.Join(", ", match.Members.Select(m =>
                        (m.Realm.Length == 0 ? HubClient.RealmId : m.Realm) + ":" + m.Name).ToArray()));
                Ask(match, c, first, where);
            }
        }

        // ---- rounds: nobody travels until everyone accepted ----------------------

        private static bool IsFakeRemote(FinderEntry e)
        {
            // Rehearsal entries are recognised by realm and id among FakeRemote.
            return FakeRemote.Any(f => (string)f["realm"] == e.Realm && (string)f["id"] == e.Id);
        }

        // Same realm handler directly; anyone else gets the note over the hub.
        private static void Send(string type, string realm, JObject note,
            Action<string, JObject> local)
        {
            if (realm == HubClient.RealmId) local(realm, note);
            else HubNotes.Send(type, realm, note);
        }

        private static void Ask(FinderMatch match, FinderServer.Content c, FinderEntry first, string host)
        {
            // Builds the round, then sends each asked realm only its own entry ids, with the host,
            // size, tier, total and each member's role mask.
            Round r = new Round
            {
                Id = "xg-" + RealmCrypto.RandomHex(8),
                Host = host,
                Content = c.Id,
                Size = first.Size,
                Tier = first.Tier,
                Total = match.Members.Count(),
                Expires = FinderServer.Now + FinderServer.ReadySeconds + 20,
                Roles = JObject.FromObject(match.Roles.ToDictionary(
                    kv => kv.Key, kv => FinderRoles.Mask(kv.Value)))
            };
            foreach (FinderEntry e in match.Entries)
            {
                // Home entries are filed under this realm's id, but their Taken key keeps the
                // empty realm so that it equals the key Match wrote.
                string realm = e.Realm.Length == 0 ? HubClient.RealmId : e.Realm;
                r.TakenKeys.Add(e.Realm + "/" + e.Id);
                // Rehearsal entries get no ask; their players only raise every tally.
                if (IsFakeRemote(e))              { r.FakeMembers += e.Members.Count; continue; }
                if (!r.Entries.TryGetValue(realm, out List<string> ids))
                    r.Entries[realm] = ids = new List<string>();
                ids.Add(e.Id);
            }
            // When only rehearsal entries were matched, there is nobody to ask and no round is
            // kept; their Taken claims stay until the 90-second lapse in Match.
            if (r.Entries.Count == 0) return;
            // Every asked realm starts out not ready.
            foreach (string realm in r.Entries.Keys) r.Yes[realm] = false;
            Rounds[r.Id] = r;
            foreach (KeyValuePair<string, List<string>> kv in r.Entries.ToList())
                Send(AskType, kv.Key, new JObject
                {
                    ["id"] = r.Id, ["host"] = host, ["hostName"] = VisitUses.RealmNameOf(host),
                    ["content"] = c.Id, ["size"] = r.Size, ["tier"] = r.Tier,
                    ["total"] = r.Total, ["entries"] = new JArray(kv.Value.Cast<object>().ToArray()),
                    ["roles"] = r.Roles
                }, OnAsk);
        }

        // ---- asked realm side: checks its entries and answers ---------------

        private static void OnAsk(string from, JObject a)
        {
            // This runs on each asked realm, the coordinator's own realm included through Send.
            string id = (string)a["id"] ?? "";
            string host = (string)a["host"] ?? "";
            FinderServer.Content c = FinderServer.ContentById((string)a["content"]);
            // Each id is looked up in the live queue; an entry that has since left becomes null,
            // which the next test refuses.
            List<FinderEntry> mine = (a["entries"] as JArray ?? new JArray())
                .Select(t => FinderServer.Entries.FirstOrDefault(x => x.Id == (string)t)).ToList();
            // Unknown content, no entries, a missing entry or a leader already in a check answers
            // no, and that cancels the whole round.
            if (c == null || mine.Count == 0 || mine.Any(e => e == null || FinderServer.CheckOf(e.Leader) != null))
            {
                Reply(from, id, "no", 0, "Someone left the queue.");
                return;
            }
            // Refuse at once when the group meets elsewhere and someone can't travel.
            if (host != HubClient.RealmId)
            {
                FinderEntry blocked = mine.FirstOrDefault(OutOfBudget);
                if (blocked != null) { TellOutOfBudget(blocked); Reply(from, id, "no", 0, "Someone can't travel right now."); return; }
            }
            FinderMatch rebuilt = new FinderMatch
            {
                ContentId = c.Id,
                Size = (int?)a["size"] ?? 5,
                Tier = (int?)a["tier"] ?? 0,
                Entries = mine,
            };
            // Each member's role comes from the round's mask under their name; a name missing from
            // it gets 4.
            foreach (FinderMember m in rebuilt.Members)
                rebuilt.Roles[m.Name] = FinderRoles.Role((int?)a["roles"]?[m.Name] ?? 4);
            // StartCross gets the round id, the coordinator to answer, whether the players stay
            // because this realm hosts, the host's display name and the group's total size.
            FinderServer.StartCross(id, from, rebuilt, host == HubClient.RealmId, (string)a["hostName"] ?? host,
                (int?)a["total"] ?? rebuilt.Members.Count());
            Note(id + ": asked here (" + rebuilt.Members.Count() + " players), host " + host);
        }

        private static void Reply(string coordinator, string id, string state,
            int accepted, string why)
        {
            // A state of no cancels the round, yes marks this realm ready, and any other state
            // only updates the tally with accepted.
            Send(AnswerType, coordinator, new JObject
            {
                ["id"] = id, ["state"] = state, ["accepted"] = accepted, ["why"] = why
            }, OnAnswer);
        }

        private static void OnAnswer(string from, JObject a)
        {
            // Answers for rounds that have already ended, or from realms that were not asked, are
            // dropped.
            if (!Rounds.TryGetValue((string)a["id"] ?? "", out Round r)) return;
            if (!r.Yes.ContainsKey(from)) return;
            string state = (string)a["state"] ?? "";
            if (state == "no")
            {
                // The cancel goes to every asked realm except the one that refused.
                Cancel(r, (string)a["why"] ?? "Someone declined.", from);
                return;
            }
            // Every answer carries the realm's running count; all realms
            // hear the new total.
            r.Counts[from] = (int?)a["accepted"] ?? 0;
            // For example, realm A reporting 2 and realm B reporting 3, with one rehearsal member,
            // tells every realm 6 accepted.
            int total = r.Counts.Values.Sum() + r.FakeMembers;
            foreach (string realm in r.Entries.Keys.ToList())
                Send(TallyType, realm, new JObject { ["id"] = r.Id, ["accepted"] = total }, OnTally);
            // Only a yes settles a realm. The answer that makes every flag true runs Go, which
            // removes the round, so a late duplicate finds nothing.
            if (state != "yes") return;
            r.Yes[from] = true;
            if (r.Yes.Values.All(v => v)) Go(r);
        }

        private static void OnTally(string from, JObject a)
        {
            // On each member realm, the coordinator's running total goes to the local cross check
            // under the round id.
            FinderServer.CrossTally((string)a["id"], (int?)a["accepted"] ?? 0);
        }

        private static void Cancel(Round r, string why, string skip)
        {
            // Ends the round on the coordinator. Its claims are freed so the next Match can pair
            // these entries again, and the asked realms, except skip, end their cross check with
            // the reason.
            Rounds.Remove(r.Id);
            foreach (string k in r.TakenKeys) Taken.Remove(k);
            foreach (string realm in r.Entries.Keys.Where(x => x != skip).ToList())
                Send(CancelType, realm, new JObject { ["id"] = r.Id, ["why"] = why }, OnCancel);
            Note(r.Id + ": nobody travels: " + why);
        }

        private static void OnCancel(string from, JObject a)
        {
            FinderServer.EndCross((string)a["id"], (string)a["why"] ?? "The group fell apart.");
        }

        private static void Go(Round r)
        {
            // Removing the round first keeps Tick's expiry from cancelling a group that has
            // already been sent.
            Rounds.Remove(r.Id);
            Note(r.Id + ": everyone accepted: the group meets on " + r.Host);
            foreach (string realm in r.Entries.Keys.ToList())
            {
                JObject go = new JObject
                {
                    ["id"] = r.Id, ["host"] = r.Host, ["content"] = r.Content,
                    ["size"] = r.Size, ["tier"] = r.Tier, ["roles"] = r.Roles
                };
                // The host needs no travel: its players are accepted where they are.
                if (realm == r.Host) Send(HereType, realm, go, OnHere);
                else Send(GoType, realm, go, OnGo);
            }
        }

        private static void OnHere(string from, JObject a)
        {
            // The host realm's players stay where they are; AcceptSeconds is passed as how long
            // their acceptance lasts.
            FinderServer.AcceptedHere((string)a["id"], AcceptSeconds);
        }

        // Players have this long after "yes" to reach the group: the time a
        // visit takes to arrive and a minute more.
        private static double AcceptSeconds => Visits.Arrive + 60;

        private static bool AcceptedAlready(FinderEntry e)
        {
            // An entry with a member still inside an accepted window is kept out of the pool and
            // out of matching.
            return e.Members.Any(m => m.AcceptedUntil > FinderServer.Now);
        }

        // Out of travel is the same as full: the entry keeps its place,
        // matching keeps it out of groups, and its players are told once
        // so they can wait for the window.
        private static bool OutOfBudget(FinderEntry e)
        {
            // Rehearsal members never block; a real member blocks when VisitHome says their
            // account's trip budget is spent.
            return e.Members.Any(m => !m.Fake && VisitHome.BudgetBlocks(
                CharacterServer.ByName(m.Name)?.Account));
        }

        private static void TellOutOfBudget(FinderEntry e)
        {
            // Add fails for an id already told, so repeated calls in one spell say nothing;
            // Publish removes the id once the entry can travel again.
            if (!ToldBudget.Add(e.Id)) return;
            foreach (FinderMember m in e.Members.Where(x => !x.Fake))
                Visits.Tell(m.Name, "You are out of realm trips for now. You keep your place, "
                    + "and groups on other realms come back when you can travel.", false);
            Note("entry " + e.Id + " stays here: out of travel budget");
        }

        // The realm with the most players in the group hosts; ties go to the
        // realm with fewer players online, and the realm id breaks the rest.
        // Every server gets the same answer from the same pools.
        private static string PickHost(FinderMatch match)
        {
            // Online counts by realm id from the visit directory; a realm missing from it counts
            // as 0 online.
            Dictionary<string, int> dir = VisitMail.Directory
                .ToDictionary(d => (string)d["id"] ?? "", d => (int?)d["online"] ?? 0);
            // For example, A and B each have 3 players in the group; with A showing 10 online and
            // B showing 4, B hosts. Members with an empty Realm count for this realm.
            return match.Members.GroupBy(m => m.Realm.Length == 0 ? HubClient.RealmId : m.Realm)
                .OrderByDescending(g => g.Count())
                // Our server knows its own player count live.
                .ThenBy(g => g.Key == HubClient.RealmId
                    ? ZNet.instance.GetNrOfPlayers() : (dir.TryGetValue(g.Key, out int n) ? n : 0))
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .First().Key;
        }

        private static void OnGo(string from, JObject go)
        {
            // Runs on each member realm that does not host. TakeCross hands over the round's
            // entries, and each real member still online starts a trip carrying content, size,
            // tier and role, which VisitorArrived reads at the host.
            string id = (string)go["id"];
            string host = (string)go["host"];
            string contentId = (string)go["content"];
            FinderServer.Content c = FinderServer.ContentById(contentId);
            foreach (FinderEntry e in FinderServer.TakeCross(id))
            {
                foreach (FinderMember m in e.Members.Where(x => !x.Fake))
                {
                    long peer = CharacterServer.PeerOfCharacter(m.Name);
                    if (peer == 0) continue;    // they left the realm meanwhile
                    // The role comes from the round's mask, else from the member's own roles.
                    int roles = (int?)go["roles"]?[m.Name] ?? m.Roles;
                    JObject detail = new JObject
                    {
                        ["content"] = contentId, ["size"] = e.Size,
                        ["tier"] = e.Tier, ["roles"] = roles,
                        // The name the host's realm knows it by, for the welcome note.
                        ["contentName"] = c?.Name ?? contentId
                    };
                    Visits.Tell(peer, "Your group for " + (c?.Name ?? contentId) + " meets on "
                        + VisitUses.RealmNameOf(host) + ": taking you there.", true);
                    // Copies for the trip callback. A null reason means the trip went ahead; any
                    // other reason tells the player, logs it and passes the entry and the member
                    // to Requeue.
                    FinderEntry ge = e;
                    FinderMember member = m;
                    VisitHome.Begin(peer, Pool, host, detail, ZNet.instance.GetPeer(peer)?.m_refPos ?? Vector3.zero,
                        why =>
                    {
                        if (why == null) return;
                        Visits.TripFailed(peer, "Can't travel to your group: " + why
                            + " You keep your place in the queue.");
                        Note(member.Name + ": no trip to " + host + ": " + why);
                        FinderServer.Requeue(ge, member);
                    });
                }
                Note("entry " + e.Id + " goes to " + host + " for " + contentId);
            }
        }

        // Where a visitor stands at the host: just before the entrance, like
        // a party travel. Null for contents this server doesn't know.
        public static Vector3? EntranceOf(string contentId)
        {
            // A null id or unknown content gives null.
            FinderServer.Content c = contentId == null ? null : FinderServer.ContentById(contentId);
            if (c == null) return null;
            Vector3 e = c.Entrance;
            // The spot is 6 units toward -z from the entrance and 0.5 above the ground height
            // found there, or above the entrance height when there is no zone system or no ground
            // height.
            float y = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(e + Vector3.back * 6f, out float g) ? g : e.y;
            return new Vector3(e.x, y + 0.5f, e.z - 6f);
        }

        // A visitor just arrived at the host: drop them into the matching
        // queue with the content and roles they carried through the portal.
        public static void VisitorArrived(VisitHost.Visitor v, long peer)
        {
            // Missing detail values fall back to size 5, tier 0 and roles 0. A null error means
            // the visitor is queued, with AcceptSeconds as their acceptance time.
            string error = FinderServer.EnqueueVisitor(peer, v.Name, (string)v.Detail["content"],
                (int?)v.Detail["size"] ?? 5, (int?)v.Detail["tier"] ?? 0,
                (int?)v.Detail["roles"] ?? 0, AcceptSeconds);
            Note(error == null ? v.Name + " from " + v.Home + " is in the queue for "
                + (string)v.Detail["content"]
                : v.Name + " from " + v.Home + " can't queue: " + error);
            // Only a failure is told to the player, with the reason EnqueueVisitor gave.
            if (error != null) Visits.Tell(peer, error, true);
        }

        public static object State()
        {
            // Snapshot for display: the last 30 log lines, the claimed entry keys, the number of
            // rehearsal entries, the last host chosen and the ids of open rounds.
            return new
            {
                log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray(),
                taken = Taken.Keys.ToArray(),
                fake = FakeRemote.Count,
                host = LastHost,
                rounds = Rounds.Keys.ToArray()
            };
        }
    }
}
