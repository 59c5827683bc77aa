using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Raids;
using ValheimMMO.Server.Visit;

namespace ValheimMMO.Server.Instances
{
    /// <summary>
    /// The dungeon runs an instance server hosts (<see cref="Instances"/>, <see cref="RunLedger"/>): visitors of a booked party
    /// are placed into their copy of the dungeon and sent home when the run is over for them.
    /// </summary>
    public static class InstanceRuns
    {
        /// <summary>Outside the dungeon this long after having been inside: took the exit and left for home.</summary>
        private const long LeftAfter = 6;
        /// <summary>Placed but never got inside: came back without going in.</summary>
        private const long NeverEnteredAfter = 45;
        /// <summary>
        /// Never placed: how long after ArrivedAt a visitor may still land before ShouldReturn
        /// sends them home.
        /// </summary>
        private const long SpawnWait = 60;
        /// <summary>
        /// How long a peer problem must last, counted from when it was first seen, before
        /// ShouldReturn stops waiting on it.
        /// </summary>
        private const long DeadWait = 90;

        /// <summary>
        /// Time.time of the next placement pass, so Tick runs at most once a second.
        /// </summary>
        private static float _next;

        // --- placement -------------------------------------------------------------

        /// <summary>
        /// Where a booked dungeon party appears on the instance: just outside the dungeon (<see cref="RaidClient.OutsidePoint"/>).
        /// null: not a dungeon.
        /// </summary>
        public static Vector3? ArrivalOf(JObject detail)
        {
            DungeonDef def = InstanceBookings.Content((string)detail?["content"]);
            return def == null ? (Vector3?)null : RaidClient.OutsidePoint(def.layout);
        }

        /// <summary>
        /// Only visitors currently here for a run. Visitors here for any other purpose are never
        /// placed or reported by this class.
        /// </summary>
        private static IEnumerable<VisitHost.Visitor> RunVisitors() =>
            VisitHost.All.Where(v => v.State == "here" && v.Purpose == "run");

        /// <summary>
        /// Places each run visitor that is not placed yet and has a body on this server into their booked copy.
        /// </summary>
        public static void Tick()
        {
            // Without a running ZNet there is no one to place, so the throttle is not advanced
            // either.
            if (Time.time < _next || ZNet.instance == null) return;
            _next = Time.time + 1f;

            // Snapshot first, because Place may send visitors home while the loop runs.
            foreach (VisitHost.Visitor v in RunVisitors().Where(x => x.Use["placed"] == null).ToList())
            {
                // A peer of 0 means the character has no connection here yet.
                long peer = CharacterServer.PeerOfCharacter(v.Name);
                // A member with no peer or no body yet is tried again on the next tick.
                if (peer == 0 || DungeonServer.OnlinePlayers().FirstOrDefault(p => p.Peer == peer)?.Body == null) continue;
                // An exception before Place sets "placed" leaves the visitor unplaced, so the next
                // tick tries them again.
                try { Place(v, peer, out _); }
                catch (Exception ex) { Plugin.Log.LogError("Instances: placing " + v.Name + " failed: " + ex); }
            }
        }

        /// <summary>
        /// Puts a party member into the copy their booking holds (<see cref="DungeonBuilt.Reply"/>), starting the copy's run from
        /// the booking when it has none yet. A member not in the run joins it while there is room.
        /// Returns null when placed or when the copy isn't up yet, otherwise the reason they were sent home.
        /// </summary>
        private static string Place(VisitHost.Visitor v, long peer, out DungeonServer.Host host)
        {
            host = null;
            RunBooking b = InstanceBookings.Of(v.Detail);
            DungeonDef def = InstanceBookings.Content((string)v.Detail["content"]);
            // A missing booking, an unknown content and an ended booking all send the member home.
            if (b == null || def == null || b.State == RunLedger.Over)
                return GoHome(v, "The run is over: back home.");

            // Copies are matched by index, so the booking's Copy must name a host of this same
            // content.
            host = DungeonServer.HostsOf(def).FirstOrDefault(h => h.Index == b.Copy);
            // Returning null with a null host is how Enter tells "not ready yet" apart from being
            // sent home.
            if (host == null) return null; // copy not up just yet: the next tick

            DungeonServer.Run run = host.Run;
            if (run == null)
            {
                // The first member to arrive starts the copy's run from the booking: its id,
                // leader, tier and booked members with their booked levels.
                run = new DungeonServer.Run { Id = b.RunId, Host = host, Leader = b.Leader, StartedAt = Time.time, LastInside = Time.time, Mythic = b.Tier };
                foreach (RunMember m in b.Members) run.Members.Add(new DungeonServer.Member { Name = m.Name, Level = m.Level, ClassId = m.ClassId });
                host.Run = run;
                Plugin.Log.LogInfo("Instances: run " + run.Id + " of " + def.name + " starts on copy " + (host.Index + 1) +
                    " for " + b.Home + " (" + run.Members.Count + " members, " + Mythic.TierName(run.Mythic) + ")");
            }
            else if (run.Id != b.RunId)
            {
                // Another party's run holds this copy: send the member home.
                host = null;
                return GoHome(v, "Another party holds this copy of " + def.name + ": back home.");
            }

            DungeonServer.Member m2 = run.Find(v.Name);
            if (m2 == null)
            {
                // Room is checked against the dungeon's maxPlayers, not the booking's MaxPlayers.
                if (run.Members.Count >= def.maxPlayers)
                {
                    // Host is cleared on every send-home path, so callers never get a copy for a
                    // member who left.
                    host = null;
                    return GoHome(v, def.name + " is full (" + def.maxPlayers + " players): back home.");
                }
                m2 = new DungeonServer.Member { Name = v.Name };
                run.Members.Add(m2);
                DungeonServer.Note(run, v.Name + " joins the run.");
            }
            CharacterServer.Record c = CharacterServer.ByName(v.Name);
            // The character record, when there is one, overrides the booked level and class.
            // Without a record the values already held stay.
            m2.Level = c?.Level ?? m2.Level;
            m2.ClassId = c?.ClassId ?? m2.ClassId;
            // Refreshing the run's LastInside too keeps the run counted as attended.
            m2.LastInside = run.LastInside = Time.time;
            // Tick skips visitors marked here, and ShouldReturn times NeverEnteredAfter from this
            // mark.
            v.Use["placed"] = Visits.Now;

            // The copy's geometry is ensured before the reply sends the member in.
            RaidGeometry.EnsureBuilt(def.layout, host.Index);
            DungeonBuilt.Reply(peer, true, def.name + ". " + DungeonServer.Welcome(def, v.Name, run), def.id, host);
            return null;
        }

        private static string GoHome(VisitHost.Visitor v, string why)
        {
            VisitHost.GoHome(v.Name, why, false);
            // The reason is handed back so Enter can show it to the member.
            return why;
        }

        // --- direct: a link command to a dungeon door -------------------------------

        /// <summary>
        /// Walks a run visitor through the door of the dungeon they were booked for, into their booking's copy.
        /// False and a reason: they aren't a run visitor for that dungeon, or the copy isn't ready.
        /// </summary>
        public static bool Enter(long sender, DungeonDef d, out DungeonServer.Host host, out string message)
        {
            host = null;
            string name = CharacterServer.CharacterOf(sender);
            VisitHost.Visitor v = name == null ? null : VisitHost.Of(name);
            // Only a run visitor present here whose booked content is this very dungeon may use
            // its door.
            if (v == null || v.State != "here" || v.Purpose != "run" || (string)v.Detail["content"] != d.id)
            {
                message = "Dungeons are entered from your home realm.";
                return false;
            }
            // Place also runs for someone already placed: it re-sends them in and resets "placed",
            // which restarts the NeverEnteredAfter wait.
            message = Place(v, sender, out host);
            if (message != null || host == null)
            {
                message = message ?? d.name + " isn't ready yet. Try again in a moment.";
                host = null;
                return false;
            }
            message = d.name + ". " + DungeonServer.Welcome(d, v.Name, host.Run);
            return true;
        }

        // --- leaving ---------------------------------------------------------------

        /// <summary>
        /// Whether the member must go home: their run ended, they left the dungeon, never went in, never arrived, or their peer
        /// has had a problem for a while. Returns the reason, or null to stay.
        /// </summary>
        public static string ShouldReturn(VisitHost.Visitor v, long peer, Vector3 pos)
        {
            long now = Visits.Now;
            // "deadSince" of 0 means no problem is being timed. A healthy peer resets it, so a
            // later problem waits the full DeadWait again. Once DeadWait has passed, the problem
            // gives no reason by itself and the checks below decide.
            if (VisitHome.PeerProblem(peer) != null)
            {
                // A peer with a problem counts only after a while.
                long since = (long?)v.Use["deadSince"] ?? 0;
                if (since == 0) { v.Use["deadSince"] = now; return null; }
                if (now - since < DeadWait) return null;
            }
            else v.Use["deadSince"] = 0;

            long placed = (long?)v.Use["placed"] ?? 0;
            // Never placed: e.g. arriving at 100, the visitor stays through 160 and is sent home
            // from 161.
            if (placed == 0)
            {
                // Never placed: a while to land, then they go back.
                if (now - v.ArrivedAt <= SpawnWait) return null;
                return "You didn't arrive in time: back home.";
            }

            RunBooking b = InstanceBookings.Of(v.Detail);
            DungeonDef def = InstanceBookings.Content((string)v.Detail["content"]);
            if (b == null || def == null) return "The run is over: back home.";

            DungeonServer.Host host = DungeonServer.HostsOf(def).FirstOrDefault(h => h.Index == b.Copy);
            // The copy counts as this member's run only while its run has the booking's id.
            // Another party's run counts as none.
            bool run = host?.Run != null && host.Run.Id == b.RunId;
            bool inside = host != null && host.Inside(pos);
            if (inside) { v.Use["seenInside"] = true; v.Use["lastInside"] = now; }
            bool seenInside = (bool?)v.Use["seenInside"] ?? false;
            long lastInside = (long?)v.Use["lastInside"] ?? 0;

            // Someone still inside a copy whose run ended stays until they step out, and then the
            // left-the-dungeon check applies.
            if (!run && !inside) return def.name + " is over: back home.";
            // E.g. last inside at 200: still outside at 207 (7 > 6) sends them home.
            if (seenInside && !inside && now - lastInside > LeftAfter) return "You leave " + def.name + ": back home.";
            // E.g. placed at 300 and never inside: sent home from 346.
            if (!seenInside && now - placed > NeverEnteredAfter) return "You didn't get in: back home.";
            return null;
        }

        // --- GM ---------------------------------------------------------------------

        public static object State()
        {
            // Realms report no runs.
            if (!Instances.IsInstance) return null;
            return new
            {
                runs = RunVisitors().Select(v => new
                {
                    name = v.Name, home = v.Home, booking = (string)v.Detail["booking"], content = (string)v.Detail["content"],
                    runId = (int?)v.Detail["runId"], use = v.Use
                }).ToArray(),
                hosts = DungeonServer.Hosts.Where(h => h.Run != null).Select(h => new
                {
                    runId = h.Run.Id, content = h.Def.id, copy = h.Index,
                    members = h.Run.Members.Select(m => m.Name).ToArray(), completed = h.Run.Completed, killed = h.Run.Killed.ToArray()
                }).ToArray()
            };
        }
    }
}
