using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Dungeons;

namespace ValheimMMO.Server.Instances
{
    /// <summary>One of a booked party.</summary>
    public class RunMember
    {
        public string Name = "";
        public int Level;
        public string ClassId = "";
        /// <summary>May be placed into the run once more (set when booked or joined, cleared on arrival).</summary>
        public bool Allowed;
        /// <summary>How often they arrived in the run.</summary>
        public int Entries;
    }

    /// <summary>
    /// One booked dungeon run on an instance: one copy of one content for one party of one home realm.
    /// </summary>
    public class RunBooking
    {
        /// <summary>
        /// At most 64 characters, as Book checks.
        /// </summary>
        public string Id = "";
        /// <summary>The home realm that booked it: a booking is only used for that realm.</summary>
        public string Home = "";
        /// <summary>A <see cref="DungeonDef"/> id.</summary>
        public string Content = "";
        public string Kind = "dungeon";
        public string Leader = "";
        /// <summary>The mythic tier the run is booked at.</summary>
        public int Tier;
        /// <summary>
        /// Assigned by Book from newRunId, which is called only when a new booking is actually
        /// made.
        /// </summary>
        public int RunId;
        /// <summary>The copy being prepared or played.</summary>
        public int Copy;
        /// <summary>
        /// The cap Join uses for members added after booking.
        /// </summary>
        public int MaxPlayers;
        /// <summary>When a booking still waiting for its party lapses.</summary>
        public long Expires;
        public long Created;
        public long Updated;
        /// <summary>The booking state (<see cref="RunLedger.Booked"/> ... <see cref="RunLedger.Over"/>).</summary>
        public string State = RunLedger.Booked;
        public List<RunMember> Members = new List<RunMember>();

        /// <summary>
        /// Names match case-insensitively, the same way Book checks them for duplicates.
        /// </summary>
        public RunMember Find(string name) => Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The runs an instance has booked: which realm booked which copy of what for whom, and the booking's state.
    /// Pure decisions here; the tick and the wire live in <see cref="InstanceBookings"/>.
    /// </summary>
    public class RunLedger
    {
        /// <summary>
        /// States only move Booked to Running to Over, or Booked straight to Over. Step never
        /// touches a booking that is Over.
        /// </summary>
        public const string Booked = "booked";
        public const string Running = "running";
        public const string Over = "over";

        /// <summary>Booked copies one realm may hold waiting for parties.</summary>
        public const int MaxBookedPerHome = 20;
        /// <summary>A booking is held while parties still arrive for it.</summary>
        public const long PlaceSeconds = 120;

        public List<RunBooking> Bookings = new List<RunBooking>();

        public RunBooking ById(string id)
        {
            // An empty or null id never matches.
            if (string.IsNullOrEmpty(id)) return null;
            return Bookings.FirstOrDefault(b => b.Id == id);
        }

        /// <summary>A booking still holds its copy: played, or still waiting for its party.</summary>
        public static bool Live(RunBooking b, long now) => b.State == Running || (b.State == Booked && now <= b.Expires);

        /// <summary>Whether a live booking already asks for this copy of the content.</summary>
        public bool Holds(string content, int copy, long now) =>
            Bookings.Any(b => Live(b, now) && b.Content == content && b.Copy == copy);

        /// <summary>Free copies of the content, lowest first: whichever the instance has without a run of their own.</summary>
        public List<int> FreeCopies(string content, IEnumerable<int> copiesWithoutRun, long now) =>
            copiesWithoutRun.Where(c => !Holds(content, c, now)).OrderBy(c => c).ToList();

        /// <summary>
        /// Books the lowest free copy for a party. A booking with the same id is handed back as it is; waiting bookings of the
        /// same leader and home that nobody entered yet are ended first.
        /// Returns null when booked, otherwise the reason.
        /// </summary>
        public string Book(string id, string home, string content, string kind, string leader, int tier, List<RunMember> members,
            int maxPlayers, IEnumerable<int> copiesWithoutRun, long now, long expires, Func<int> newRunId, out RunBooking booking)
        {
            booking = null;
            if (string.IsNullOrEmpty(id) || id.Length > 64 || string.IsNullOrEmpty(home) || string.IsNullOrEmpty(content))
                return "The booking is not good.";
            // Booking again with a known id from the same home returns the existing booking
            // without checking the members again. An ended one is still handed out, together with
            // a reason.
            RunBooking have = ById(id);
            if (have != null)
            {
                if (have.Home != home) return "The booking is not good.";
                booking = have;
                return have.State == Over ? "That booking is over." : null; // the party is already booked
            }
            if (members == null || members.Count == 0) return "Nobody to book for.";
            if (members.Count > maxPlayers) return "A party of " + members.Count + " is too big (up to " + maxPlayers + ").";
            // Names must be 1 to 32 characters and unique ignoring case, and the leader must be
            // one of them.
            if (members.Any(m => string.IsNullOrEmpty(m.Name) || m.Name.Length > 32))
                return "The booking is not good.";
            if (members.Select(m => m.Name.ToLowerInvariant()).Distinct().Count() != members.Count)
                return "The booking is not good.";
            if (!members.Any(m => string.Equals(m.Name, leader, StringComparison.OrdinalIgnoreCase)))
                return "The booking is not good.";

            // This runs before the checks below, so even a request that then fails ends the
            // leader's untouched waiting bookings. Over bookings are not Live, so their copies
            // become free for this booking.
            foreach (RunBooking b in Bookings.Where(b => b.State == Booked && b.Home == home
                                                      && string.Equals(b.Leader, leader, StringComparison.OrdinalIgnoreCase)
                                                      && b.Members.All(m => m.Entries == 0)))
            {
                b.State = Over;
                b.Updated = now;
            }
            // Only waiting bookings that have not lapsed count toward the per-home cap.
            if (Bookings.Count(b => b.Home == home && b.State == Booked && Live(b, now)) >= MaxBookedPerHome)
                return "Too many copies are waiting for parties of that realm.";
            List<int> free = FreeCopies(content, copiesWithoutRun, now);
            if (free.Count == 0) return "No copy is free.";

            // The lowest free copy is taken, and a negative tier is raised to 0.
            booking = new RunBooking { Id = id, Home = home, Content = content, Kind = kind ?? "dungeon",
                Leader = leader, Tier = Math.Max(0, tier), MaxPlayers = maxPlayers, Copy = free[0], RunId = newRunId(),
                Created = now, Expires = expires, Updated = now, State = Booked };
            foreach (RunMember m in members)
                booking.Members.Add(new RunMember { Name = m.Name, Level = m.Level, ClassId = m.ClassId ?? "", Allowed = true });
            Bookings.Add(booking);
            return null;
        }

        /// <summary>
        /// Adds or updates a member of a live booking and allows them in once more; a waiting booking is held a while longer.
        /// Returns null when done, otherwise the reason.
        /// </summary>
        public string Join(string id, string home, string name, int level, string classId, long now, out bool gone)
        {
            gone = false;
            RunBooking b = ById(id);
            // "gone" is set only when the booking itself is unusable, not for bad names or a full
            // run.
            if (b == null || b.Home != home || !Live(b, now)) { gone = true; return "That run is over."; }
            if (string.IsNullOrEmpty(name) || name.Length > 32) return "The booking is not good.";
            RunMember m = b.Find(name);
            if (m == null)
            {
                if (b.Members.Count >= b.MaxPlayers) return "The run is full (" + b.MaxPlayers + " players).";
                m = new RunMember { Name = name };
                b.Members.Add(m);
            }
            m.Level = level;
            m.ClassId = classId ?? "";
            // Allowing again lets MayArrive pass for one more arrival.
            m.Allowed = true;
            // The expiry is never shortened: e.g. expires 1000 and now 950 gives 1070.
            if (b.State == Booked) b.Expires = Math.Max(b.Expires, now + PlaceSeconds);
            b.Updated = now;
            return null;
        }

        /// <summary>
        /// Whether a member reaching the booked run may be placed: the booking is live, belongs to that home, matches the run
        /// and content, and the member is in it and still allowed in.
        /// </summary>
        /// <returns>null when they may; otherwise the reason.</returns>
        public string MayArrive(string id, string home, string name, int runId, string content, long now)
        {
            RunBooking b = ById(id);
            if (b == null || b.Home != home) return "No copy was booked for that run.";
            if (!Live(b, now)) return "That run is over.";
            if (b.RunId != runId || b.Content != content) return "The run doesn't match its booking.";
            RunMember m = b.Find(name);
            if (m == null) return name + " isn't in that run.";
            if (!m.Allowed) return name + " already went into that run: use the door again at home.";
            return null;
        }

        /// <summary>
        /// Records a member arriving in their booked run (<see cref="MayArrive"/>): they may not arrive again on the same
        /// allowance, and a waiting booking is held a while longer. False: not a member or not allowed in.
        /// </summary>
        public bool Arrived(string id, string name, long now)
        {
            RunBooking b = ById(id);
            RunMember m = b?.Find(name);
            // A second arrival on the same allowance is refused.
            if (m == null || !m.Allowed) return false;
            m.Allowed = false;
            // Entries above 0 keep Book from ending this booking when the leader books again.
            m.Entries++;
            if (b.State == Booked) b.Expires = Math.Max(b.Expires, now + PlaceSeconds);
            b.Updated = now;
            return true;
        }

        /// <summary>
        /// Recomputes states (the instance asks each copy whether its <see cref="DungeonServer.Host.Run"/> is the booking's), and says
        /// whether anything changed (commit).
        /// </summary>
        public bool Step(long now, Func<RunBooking, bool> hasRun)
        {
            bool changed = false;
            foreach (RunBooking b in Bookings)
            {
                if (b.State == Over) continue;
                // E.g. Booked with Expires 500: at 501 with no run it becomes Over. A Running
                // booking whose copy lost its run becomes Over at once.
                string next = hasRun(b) ? Running : ((b.State == Running || now > b.Expires) ? Over : b.State);
                if (next != b.State) { b.State = next; b.Updated = now; changed = true; }
            }
            return changed;
        }

        /// <summary>An instance coming back from a restart that lost its copies' runs ends those bookings.</summary>
        public bool Restarted(long now)
        {
            bool any = false;
            // Only running bookings end. Waiting ones stay and may still be placed.
            foreach (RunBooking b in Bookings.Where(b => b.State == Running))
            {
                b.State = Over;
                b.Updated = now;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Over bookings are kept for 86400 after their last update, then dropped.
        /// </summary>
        public bool Prune(long now) => Bookings.RemoveAll(b => b.State == Over && b.Updated < now - 86400L) > 0;
    }
}
