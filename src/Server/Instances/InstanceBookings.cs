/*
 * Keeps the ledger of dungeon-run bookings on an instance realm. It answers hub asks to book a
 * dungeon copy and to join a booking, gives the final check on arriving visitors, and records
 * their arrival. The ledger loads lazily from a JSON file under the config folder and is saved
 * after each change it reports. Tick steps and prunes the ledger about once a second, and
 * publishes the free copies per dungeon to the hub pool every five seconds, or on the next tick
 * after a change. The asks are handled only once Register has hooked them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Visit;

namespace ValheimMMO.Server.Instances
{
    // The instances' keep for bookings.
    //
    //   "run_book" - { kind, content, tier, leader, seed, version, booking,
    //                  members: [ {name, level, class} ] }
    //     -> ok with { runId, copy, expires }, else !ok why
    //   "run_join" - { booking, name, level, class }
    //     -> ok with { runId, copy }, else !ok why (and whether the booking is gone)
    public static class InstanceBookings
    {
        public const string BookType = "run_book";
        public const string JoinType = "run_join";
        public const string Pool = "instances";

        static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "instances_bookings.json");
        static RunLedger _ledger;
        static float _nextStep, _nextPublish;

        /// <summary>
        /// Any first access loads the ledger from disk, and TestRestart clears it so the next
        /// access reloads as if after a restart.
        /// </summary>
        public static RunLedger Ledger { get { if (_ledger == null) Load(); return _ledger; } }

        static void Load()
        {
            // An unreadable or missing file gives an empty ledger, and a file without a bookings
            // list gets an empty one, so later code can iterate Bookings without null checks.
            _ledger = AtomicFile.Load(FilePath, "Instances", JsonConvert.DeserializeObject<RunLedger>) ?? new RunLedger();
            if (_ledger.Bookings == null) _ledger.Bookings = new List<RunBooking>();
            // Writes back at once only when Restarted returns true for the current time.
            if (_ledger.Restarted(Visits.Now)) Save();
        }
        static void Save()
        {
            // A failed save is logged, not thrown, so the ask still gets its answer while the
            // memory copy stays ahead of the file until a later save succeeds.
            try { AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_ledger, Formatting.Indented)); }
            catch (Exception e) { Plugin.Log.LogError("Instances: could not save the bookings: " + e.Message); }
        }
        static void Note(string line) => Visits.Note("Instances: " + line);

        internal static void Register()
        {
            HubNotes.OnAsk(BookType, OnBook);
            HubNotes.OnAsk(JoinType, OnJoin);
        }

        // The instance's own copy of the content, from its own disk. A connection note is not
        // authority for what gets generated - the name still has to be in our tables.
        public static DungeonDef Content(string id)
        {
            DungeonDef def = DungeonData.Get(id ?? "");
            // A null id is looked up as "", and a dungeon counts only when it is known, built and
            // has a layout, so a name from a connection note alone never yields content.
            return def != null && DungeonBuilt.IsBuilt(def) && def.layout != null ? def : null;
        }
        /// <summary>
        /// Indexes of this dungeon's hosted copies that hold no run at the moment.
        /// </summary>
        static IEnumerable<int> CopiesWithoutRun(DungeonDef d) => DungeonServer.HostsOf(d).Where(h => h.Run == null).Select(h => h.Index);

        static bool HasRun(RunBooking b)
        {
            DungeonDef d = Content(b.Content);
            // A booking counts as running only when the host at its copy index holds a run whose
            // id matches the booked run id.
            DungeonServer.Host h = d == null ? null : DungeonServer.HostsOf(d).FirstOrDefault(x => x.Index == b.Copy);
            return h?.Run != null && h.Run.Id == b.RunId;
        }

        // The booking a visitor came for.
        public static RunBooking Of(JObject detail) => Ledger.ById((string)detail?["booking"]);

        static JObject No(string why, bool gone = false) => new JObject { ["ok"] = false, ["why"] = why, ["gone"] = gone };

        static JObject OnBook(string from, JObject q)
        {
            if (!Instances.IsInstance) return No("That realm doesn't host runs.");
            if (RealmRules.Maintenance.On) return No("Dungeon copies are closed for maintenance.");
            // The seed is compared ordinally, so any difference in case or text refuses the
            // booking.
            if (!string.Equals((string)q["seed"], Visits.Seed, StringComparison.Ordinal))
                return No("Dungeon copies there have another map.");
            if (RealmVersion.Problem("Dungeon copies", (string)q["version"], HubClient.Version) != null)
                return No("Dungeon copies are updating. Try again after the update.");
            string kind = (string)q["kind"] ?? "dungeon";
            if (kind != "dungeon" || !Instances.ServesKind("dungeon")) return No("That realm doesn't host this kind of run.");
            DungeonDef def = Content((string)q["content"]);
            if (def == null || !DungeonServer.Enabled) return No("That dungeon isn't hosted there.");
            if (!DungeonServer.HostsOf(def).Any()) return No("The dungeon copies there aren't ready yet.");
            List<RunMember> members = new List<RunMember>();
            // At most maxPlayers + 1 entries are read, which is enough for Book, given maxPlayers,
            // to see an oversized party. Entries that are not objects are skipped, and missing
            // fields default to name "", level 1 and class "".
            foreach (JObject m in ((q["members"] as JArray) ?? new JArray()).OfType<JObject>().Take(def.maxPlayers + 1))
                members.Add(new RunMember { Name = (string)m["name"] ?? "", Level = (int?)m["level"] ?? 1, ClassId = (string)m["class"] ?? "" });
            long now = Visits.Now;
            // With Arrive at 300 seconds the booking expires at now + 360. With Arrive at 1500 the
            // cap applies and it expires at now + 1200.
            long expires = now + Math.Min(Visits.Arrive + 60, 1200); // time to travel, plus a little, not a day
            string why = Ledger.Book((string)q["booking"], from, def.id, kind, (string)q["leader"] ?? "", (int?)q["tier"] ?? 0,
                members, def.maxPlayers, CopiesWithoutRun(def), now, expires, DungeonServer.NewRunId, out RunBooking b);
            if (why != null) { Note("booking from " + from + " for " + def.id + " refused: " + why); return No(why); }
            Save(); Note($"booked {b.Id} from {from}: {def.name} copy {b.Copy + 1}, run {b.RunId}, {b.Members.Count} members");
            // Zeroing the publish time makes the next Tick announce the smaller count of free
            // copies at once.
            _nextPublish = 0;
            return new JObject { ["ok"] = true, ["runId"] = b.RunId, ["copy"] = b.Copy, ["expires"] = b.Expires };
        }

        static JObject OnJoin(string from, JObject q)
        {
            // Unlike a refused booking, a join on a realm that is not an instance also marks the
            // booking as gone.
            if (!Instances.IsInstance) return No("That realm doesn't host runs.", true);
            string why = Ledger.Join((string)q["booking"], from, (string)q["name"], (int?)q["level"] ?? 1, (string)q["class"] ?? "", Visits.Now, out bool gone);
            if (why != null) return No(why, gone);
            Save();
            // Only reached after Join succeeded, so the booking id is known to the ledger here.
            RunBooking b = Ledger.ById((string)q["booking"]);
            Note($"{(string)q["name"]} may join run {b.RunId} ({b.Content})");
            return new JObject { ["ok"] = true, ["runId"] = b.RunId, ["copy"] = b.Copy };
        }

        // The last word, said on the floor by the realm the player stands on: does this visitor
        // hold the booking behind their travel note?
        public static string WhyNotVisitor(string from, string name, string purpose, JObject detail)
        {
            // Realms that are not instances refuse only run visits and let every other purpose
            // through, while an instance refuses anything but a run.
            if (!Instances.IsInstance) return purpose == "run" ? "That realm doesn't host runs." : null;
            if (purpose != "run") return "This realm only hosts dungeon runs.";
            return Ledger.MayArrive((string)detail?["booking"], from, name, (int?)detail?["runId"] ?? 0, (string)detail?["content"] ?? "", Visits.Now);
        }

        // A visitor just got here.
        public static void Hosted(string name, JObject detail)
        {
            if (!Instances.IsInstance) return;
            // Saves only when Arrived returns true.
            if (Ledger.Arrived((string)detail?["booking"], name, Visits.Now)) Save();
        }

        public static void Tick()
        {
            if (Time.time >= _nextStep)
            {
                _nextStep = Time.time + 1f;
                long now = Visits.Now;
                // The single | makes both Step and Prune run every second, even when Step already
                // reported a change.
                if (Ledger.Step(now, HasRun) | Ledger.Prune(now)) { Save(); _nextPublish = 0; }
            }
            if (Time.time >= _nextPublish) { _nextPublish = Time.time + 5f; Publish(); }
        }

        // What the hub matches against: per dungeon, the copies free right now.
        static void Publish()
        {
            long now = Visits.Now;
            JObject free = new JObject();
            // For each built dungeon, counts the copies the ledger still reports free among those
            // with no run.
            foreach (DungeonDef d in DungeonBuilt.All) free[d.id] = Ledger.FreeCopies(d.id, CopiesWithoutRun(d), now).Count;
            JArray live = new JArray(Ledger.Bookings.Where(b => RunLedger.Live(b, now)).Select(b => b.Id));
            JObject note = new JObject
            {
                ["seed"] = Visits.Seed, ["version"] = HubClient.Version,
                ["serves"] = Instances.Serves?.Value ?? "", ["draining"] = RealmRules.Maintenance.On,
                ["players"] = ZNet.instance.GetNrOfPlayers(), ["free"] = free, ["live"] = live,
                ["ready"] = DungeonServer.Enabled && DungeonServer.Hosts.Count > 0,
            };
            // The whole note is put into the pool again on each publish, so it always carries the
            // latest counts.
            HubNotes.PoolPut(Pool, new JArray(note), null);
        }

        public static object State()
        {
            if (!Instances.IsInstance) return null;
            long now = Visits.Now;
            // Lists the 30 most recently updated bookings; leftS turns negative once a booking has
            // passed its expiry.
            return Ledger.Bookings.OrderByDescending(b => b.Updated).Take(30).Select(b => new
            {
                id = b.Id, home = b.Home, content = b.Content, copy = b.Copy,
                run = b.RunId, tier = b.Tier, leader = b.Leader, state = b.State,
                live = RunLedger.Live(b, now), leftS = b.Expires - now,
                members = b.Members.Select(m => new { name = m.Name, known = m.Allowed, entries = m.Entries }).ToArray(),
            }).ToArray();
        }

        public static void TestRestart() => _ledger = null;
    }
}
