using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Identity;
using ValheimMMO.Server.Visit;

namespace ValheimMMO.Server.Instances
{
    /// <summary>
    /// Caravans carry the living to the instance realms; this carries them to the
    /// instances. A door of a layout-flow dungeon no longer builds inside the main world on
    /// these realms: the door asks its authority, that authority books a copy of the run on
    /// the instance realm already standing it up, and the whole party travels across as one.
    ///
    /// Every realm keeps its own ledger of what it runs, so every realm can answer "is this
    /// copy here, or elsewhere?" (`run_book` / `run_join` over the relay). If no copy will take
    /// the run - none on duty, the servers are old, the copy isn't standing yet - the door
    /// builds the copy locally, so a server without instances changes nothing.
    ///
    /// The way home is the address each arriver left at.
    /// </summary>
    public static class InstanceRoute
    {
        /// <summary>How far one door calls the party after it.</summary>
        public const float PullRange = 60f;

        /// <summary>A booking between two door presses is answered once.</summary>
        private const float BookGap = 8f;

        private class Inst
        {
            public string Realm = "";
            public string Seed = "";
            public string Version = "";
            public string Serves = "";
            public bool Draining;
            public bool Ready;
            public int Players;
            public JObject Free = new JObject();
            public HashSet<string> Live = new HashSet<string>();
        }

        /// <summary>What this realm has promised: the same run, every arriver the same copy.</summary>
        private class Booking
        {
            public string Id = "";
            public string Inst = "";
            public string Content = "";
            public string Leader = "";
            public int RunId;
            public int Copy;
            public int Tier;
            public List<string> Members = new List<string>();
            public long At;
        }

        private static Dictionary<string, Inst> _pool = new Dictionary<string, Inst>();
        private static readonly List<Booking> Bookings = new List<Booking>();
        private static readonly HashSet<string> Pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> LastBook = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static float _nextRead;

        private static readonly List<string> Log = new List<string>();
        private static void Note(string line)
        {
            Log.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            if (Log.Count > 60) { Log.RemoveAt(0); }
            Visits.Note("Instances: " + line);
        }

        private static bool Same(string a, string b)
        { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        internal static void Register()
        {
            // Reading the instance realms' pools - no packets of their own, only the notes.
        }

        /// <summary>Every few seconds, what the instance realms run and how full each copy is.</summary>
        public static void Tick()
        {
            if (Time.time < _nextRead) { return; }
            _nextRead = Time.time + 5f;

            HubNotes.PoolGet("instances", delegate (JArray pools)
            {
                Dictionary<string, Inst> fresh = new Dictionary<string, Inst>();
                foreach (JObject pool in pools.OfType<JObject>())
                {
                    string realm = (string)pool["realm"];
                    if (realm == null || realm == HubClient.RealmId) { continue; }
                    JArray entry = pool["entries"] as JArray;
                    JObject e = entry != null ? entry.FirstOrDefault() as JObject : null;
                    if (e == null) { continue; }
                    fresh[realm] = new Inst
                    {
                        Realm = realm,
                        Seed = (string)e["seed"] ?? "",
                        Version = (string)e["version"] ?? "",
                        Serves = (string)e["serves"] ?? "",
                        Draining = (bool?)e["draining"] ?? false,
                        Ready = (bool?)e["ready"] ?? false,
                        Players = (int?)e["players"] ?? 0,
                        Free = e["free"] as JObject ?? new JObject(),
                        Live = new HashSet<string>((e["live"] as JArray ?? new JArray()).Select(x => (string)x)),
                    };
                }
                _pool = fresh;
                // The copies that closed take their booked ways home with them.
                Bookings.RemoveAll(b =>
                {
                    Inst inst; return Visits.Now - b.At > 60 && (!_pool.TryGetValue(b.Inst, out inst) || !inst.Live.Contains(b.Id));
                });
            }, null);
        }

        /// <summary>A copy this realm can send a party to: here on duty, the same version and seed.</summary>
        private static bool Usable(Inst i)
        {
            if (i == null || !i.Ready || i.Draining) { return false; }
            if (i.Realm == TestSkip) { return false; }
            if (i.Seed != Visits.Seed) { return false; }
            if (RealmVersion.Problem("", i.Version, HubClient.Version) != null) { return false; }
            return i.Serves.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(t => Same(t, "dungeons") || Same(t, "dungeon"));
        }

        /// <summary>The emptiest copy that has this run and a seat free, by name.</summary>
        private static Inst Pick(DungeonDef d)
        {
            return _pool.Values.Where(i => Usable(i) && (int?)i.Free[d.id] > 0).OrderBy(i => i.Players).ThenBy(i => i.Realm, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>Would this door route the whole party somewhere, from here?</summary>
        public static bool Routes(DungeonDef d)
        {
            return Instances.IsRealm && Visits.On && d != null && DungeonBuilt.IsBuilt(d) && d.layout != null && Pick(d) != null;
        }

        // ---- the leader's door ------------------------------------------------------

        /// <summary>
        /// Someone wants into a layout dungeon. Here, on the instance authority: book the party a
        /// copy on a realm that has one and hand them its address; if none will take the run, build
        /// the copy locally, as every pre-instancing realm already does.
        ///
        /// `roster` is the whole party as the leader's client reports it.
        /// No roster is no party: the run is what `sender` typed, as it was.
        /// Returns true when this handler is answering; false lets the caller take it locally.
        /// </summary>
        public static bool Door(long sender, DungeonDef d, string name, int reportedLevel, string reportedClass,
            bool raid, List<string> roster, out string message)
        {
            message = "";
            if (!Instances.IsRealm || !Visits.On || !Visits.UseOn("run") || d == null || !DungeonBuilt.IsBuilt(d) || d.layout == null || string.IsNullOrEmpty(name)) { return false; }
            CharacterServer.Record standing = CharacterServer.ByName(name);
            if (standing == null || standing.Visitor || standing.Gm || GmBypass.ForName(name)) { return false; }

            if (Pending.Contains(name)) { message = "Opening a copy of " + d.name + "..."; return true; }
            string account = CharacterServer.AccountOf(sender);
            if (VisitHome.PeerProblem(sender) != null || VisitHome.WhyNot(name, account, "run", "?") != null) { return false; }
            // Already in this run's copy here? Then this is only the door telling us so: the
            // port-in is waiting and the run needs no help. Without this, a door pressed again
            // while the run is running books a copy for someone who is already standing in one.
            if (DungeonServer.HostsOf(d).Any(h => h.Run?.Find(name) != null)) { return false; }

            // This party is already booked somewhere - a second door press in the same run
            // takes that ticket, never a copy of its own.
            Booking mine = Bookings.FirstOrDefault(v => v.Content == d.id && v.Members.Any(m => Same(m, name)))
                ?? Bookings.FirstOrDefault(w => w.Content == d.id && w.Members.Any(m => DungeonServer.SameParty(name, m)));
            Inst already;
            if (mine != null && _pool.TryGetValue(mine.Inst, out already) && Usable(already) && already.Live.Contains(mine.Id))
            {
                int lvlA; string clsA;
                if (!DungeonServer.AdmitPlayer(d, name, reportedLevel, reportedClass, raid, out lvlA, out clsA, out message)) { return true; }
                Join(sender, d, name, lvlA, clsA, mine, reportedLevel, reportedClass, raid, roster);
                message = "Opening the way to your party's run of " + d.name + "...";
                return true;
            }

            // The run is already open here, in the main world, for someone of this party: this is
            // not a first arrival and must not be turned into one. Answer false with no booking, so
            // the caller links the latecomer to the run that is standing.
            if (DungeonServer.HostsOf(d).Any(h => h.Run != null && h.Run.Members.Any(m => DungeonServer.SameParty(name, m.Name)))) { return false; }

            if (Heroic.Enabled)
            {
                CharacterServer.Record rec = CharacterServer.ByName(name);
                int lvlA = rec != null ? rec.Level : 0;
                if (lvlA > d.maxLevel) { return false; }
            }
            if (Heroic.Enabled && roster != null && roster.Any(n => DungeonServer.SameParty(name, n) &&
                    ((CharacterServer.ByName(n)?.Level ?? 0) > d.maxLevel))) { return false; }
            Inst dest = Pick(d);
            if (dest == null) { return false; }

            float prev;
            if (LastBook.TryGetValue(name, out prev) && Time.time - prev < BookGap) { message = "Opening a copy of " + d.name + "..."; return true; }
            LastBook[name] = Time.time;

            // The leader is admitted as reported, gearscore and all - the authority cannot see
            // what the client made of his plate.
            int level; string cls;
            if (!DungeonServer.AdmitPlayer(d, name, reportedLevel, reportedClass, raid, out level, out cls, out message)) { return true; }
            // The party may thin - bodies that don't qualify stay behind - one by
            // one, for stated reasons, exactly as for a local run.
            List<string> party, sealedOut;
            if (!DungeonServer.AdmitParty(d, name, roster, false, out party, out sealedOut, out message)) { return true; }

            // The difficulty rides with the booking: the copy names none of it, its peer does.
            string tierNote;
            int tier = Mythic.TierForNewRun(name, party, d, out tierNote);
            // This house names the members, levels and classes the copy carries into its run.
            Booking b = new Booking { Id = "rb-" + RealmCrypto.RandomHex(12), Inst = dest.Realm, Content = d.id, Leader = name, Tier = tier,
                Members = party, At = Visits.Now };
            JArray rosterJ = new JArray();
            foreach (string n in party) { CharacterServer.Record rr = CharacterServer.ByName(n); rosterJ.Add(new JObject
            {
                ["name"] = (rr != null ? rr.Name : null) ?? n,
                ["level"] = Same(n, name) ? level : (rr != null ? rr.Level : 1),
                ["class"] = Same(n, name) ? cls : (rr != null ? rr.ClassId : "") ?? "",
            }); }
            JObject ask = new JObject
            {
                ["booking"] = b.Id, ["content"] = d.id, ["kind"] = "dungeon", ["tier"] = tier,
                ["leader"] = name, ["members"] = rosterJ, ["seed"] = Visits.Seed, ["version"] = HubClient.Version,
            };
            Pending.Add(name);
            Note(name + " books " + d.name + " on " + dest.Realm + " for " + string.Join(", ", party.ToArray()));
            HubNotes.Ask("run_book", dest.Realm, ask, delegate (JObject answer)
            {
                Pending.Remove(name);
                if (!(bool?)answer["ok"] ?? true) { Fallback(sender, d, name, reportedLevel, reportedClass, raid, roster, (string)answer["why"]); return; }
                b.RunId = (int?)answer["runId"] ?? 0; DungeonResets.Record(party); b.Copy = (int?)answer["copy"] ?? 0; b.At = Visits.Now;
                Bookings.Add(b);
                Send(sender, d, name, b, party, tierNote + (sealedOut.Count > 0 ? " " + string.Join(", ", sealedOut.ToArray()) + " can't enter: they haven't defeated " + Progression.ProgressionGates.BossTitle(Progression.ProgressionGates.DungeonKey(d)) + "." : ""));
            }, delegate (string error)
            {
                Pending.Remove(name);
                Fallback(sender, d, name, reportedLevel, reportedClass, raid, roster, error);
            }, 10.0);
            message = "Opening a copy of " + d.name + "...";
            return true;
        }

        /// <summary>No realm will run the copy: the door runs it, as every realm did before this.</summary>
        private static void Fallback(long sender, DungeonDef d, string name, int level, string cls, bool raid, List<string> roster, string why)
        {
            Note(name + ": no instance copy of " + d.name + " (" + why + "): the local copy");
            if (CharacterServer.CharacterOf(sender) != name) { return; }
            DungeonBuilt.EnterLocal(sender, d, name, level, cls, raid, roster);
        }

        /// <summary>Send the booked party to the copy: the caller, then whoever is near it now.</summary>
        private static void Send(long sender, DungeonDef d, string name, Booking b, List<string> party, string extra)
        {
            ZNetPeer leader = ZNet.instance.GetPeer(sender);
            if (leader == null || CharacterServer.CharacterOf(sender) != name) { Note(name + " left before the trip to " + d.name + ": the booking runs out"); return; }
            Vector3 here = leader.m_refPos;

            // The roster guard: a member the copy would refuse stays behind with a stated
            // reason, and the rest go.
            List<long> going = new List<long> { sender };
            List<string> refused = new List<string>();
            foreach (string n in party.Where(n => !Same(n, name)))
            {
                long peer = CharacterServer.PeerOfCharacter(n);
                ZNetPeer p = peer != 0 ? ZNet.instance.GetPeer(peer) : null;
                if (p == null || Vector3.Distance(p.m_refPos, here) > PullRange) { continue; }
                CharacterServer.Record rec = CharacterServer.ByName(n);
                string reason;
                int _lvl; string _cls;
                if (!DungeonServer.AdmitPlayer(d, n, rec != null ? rec.Level : 1, (rec != null ? rec.ClassId : "") ?? "", false, out _lvl, out _cls, out reason))
                {
                    Note(string.Format("{0} stays behind from run {1} of {2}: {3}", n, b.RunId, d.name, reason));
                    Visits.Tell(peer, "You stay here: " + reason, false);
                    refused.Add(n);
                    continue;
                }
                going.Add(peer);
            }

            foreach (long p in going)
            {
                string who = CharacterServer.CharacterOf(p); long me = p;
                VisitHome.Begin(p, "run", b.Inst, Detail(d, b), here, delegate (string why)
                {
                    if (why == null) { Note(string.Format("{0} travels to run {1} of {2} on {3}", who, b.RunId, d.name, b.Inst)); }
                    else { Note(string.Format("{0} can't go to run {1}: {2}", who, b.RunId, why)); Visits.TripFailed(me, "You stay here: " + why + (me == sender ? "" : " Use the door of " + d.name + " to follow your party.")); }
                });
            }
            // Who is not going, and why not. The ones who can't enter say so; the ones who can but
            // aren't here are following.
            List<string> following = party.Where(n => !refused.Any(x => Same(x, n)) &&
                !going.Any(p => Same(CharacterServer.CharacterOf(p), n))).ToList();
            string message = "Travelling to " + d.name + "." + (b.Tier > 0 ? " " + Mythic.Describe(b.Tier) : "") + extra +
                (following.Count > 0 ? " " + string.Join(", ", following.ToArray()) + " can follow through the door." : "") +
                (refused.Count > 0 ? " " + string.Join(", ", refused.ToArray()) + " can't enter yet." : "");
            Visits.Tell(sender, message, false);
        }

        /// <summary>Book a party member into the copy the party already runs.</summary>
        private static void Join(long sender, DungeonDef d, string name, int level, string cls, Booking b,
            int reportedLevel, string reportedClass, bool raid, List<string> roster)
        {
            Pending.Add(name);
            JObject ask = new JObject { ["booking"] = b.Id, ["name"] = name, ["level"] = level, ["class"] = cls };
            HubNotes.Ask("run_join", b.Inst, ask, delegate (JObject answer)
            {
                Pending.Remove(name);
                if (!(bool?)answer["ok"] ?? true)
                {
                    // The copy says the run is gone: route again, same as a first arrival.
                    // Every other refusal is the copy's reason, and is passed on as it stands.
                    if ((bool?)answer["gone"] ?? false)
                    {
                        // The run closed elsewhere, so this booking is dead whichever way the
                        // fallback goes.
                        Bookings.Remove(b);
                        string other;
                        // Only while this arriver is still the one at the door.
                        if (CharacterServer.CharacterOf(sender) == name && Door(sender, d, name, reportedLevel, reportedClass, raid, roster, out other))
                        {
                            DungeonBuilt.Reply(sender, false, other, d.id, null);
                        }
                        else
                        {
                            if (CharacterServer.CharacterOf(sender) == name) { DungeonBuilt.EnterLocal(sender, d, name, reportedLevel, reportedClass, raid, roster); }
                        }
                        return;
                    }
                    DungeonBuilt.Reply(sender, false, (string)answer["why"] ?? "You can't join your party's run of " + d.name + " now.", d.id, null); return;
                }
                if (!b.Members.Any(m => Same(m, name))) { b.Members.Add(name); }
                ZNetPeer me = ZNet.instance.GetPeer(sender);
                if (me == null || CharacterServer.CharacterOf(sender) != name) { return; }
                // Now the copy will take him and he is here: port him in.
                VisitHome.Begin(sender, "run", b.Inst, Detail(d, b), me.m_refPos, delegate (string why)
                {
                    if (why == null) { Note(string.Format("{0} follows into run {1} of {2} on {3}", name, b.RunId, d.name, b.Inst)); }
                    else { Visits.TripFailed(sender, "You stay here: " + why); }
                });
            }, delegate (string error)
            {
                Pending.Remove(name);
                DungeonBuilt.Reply(sender, false, "Your party's run of " + d.name + " can't be reached right now. Try again in a moment.", d.id, null);
            }, 10.0);
        }

        /// <summary>What a traveller arrives knowing he came to.</summary>
        private static JObject Detail(DungeonDef d, Booking b)
        {
            return new JObject { ["booking"] = b.Id, ["runId"] = b.RunId, ["content"] = d.id,
                ["kind"] = "dungeon", ["copy"] = b.Copy, ["tier"] = b.Tier, ["leader"] = b.Leader, ["place"] = d.name };
        }

        // ---- golden snapshot --------------------------------------------------------

        /// <summary>The whole instance ledger: what the instance realms run, who is booked where.</summary>
        public static object State()
        {
            if (!Instances.IsRealm) { return null; }
            return new
            {
                pool = _pool.Values.Select(i => new { i.Realm, i.Seed, i.Version, i.Serves, i.Draining, i.Ready,
                    i.Players, free = i.Free, live = i.Live.ToArray(), usable = Usable(i) }).ToArray(),
                bookings = Bookings.Select(b => new { b.Id, b.Inst, b.Content, b.RunId, b.Copy, b.Tier, b.Leader, members = b.Members.ToArray(),
                    ageSeconds = Visits.Now - b.At }).ToArray(),
                pending = Pending.ToArray(),
                skip = TestSkip,
                log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray(),
            };
        }

        /// <summary>Empty the bookings, for tests.</summary>
        public static void TestReset() { Bookings.Clear(); Pending.Clear(); }

        /// <summary>A realm to pretend is not there - the fallback, provable without killing a server.</summary>
        public static string TestSkip = "";
    }
}
