/*
 * Runs capturable zone objectives on the server and mirrors their state to clients. Presence
 * stamps where each player was last seen. Once a second, ServerTick steps every zone: it groups
 * the players on the objective by party, advances, freezes or decays capture progress, awards
 * honor and broadcasts changed state. A capturing group owns the objective for a set number of
 * minutes. Clients decode the broadcasts in ReadState into Views, which IHold and the status line
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// Capturable zone objectives. Ownership, progress and honor are decided on the server;
    /// clients only draw the state it sends.
    /// </summary>
    public static class ZoneObjectives
    {
        /// <summary>
        /// Server-side state of one zone's objective; Sent is the last broadcast snapshot, compared
        /// in Step so unchanged state is not sent again.
        /// </summary>
        private class State
        {
            public string OwnerLabel = "";
            public HashSet<string> Owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public float OwnedUntil;
            public HashSet<string> Capturers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string CapLabel = "";
            public float Progress;
            public bool Contested;
            public float NextTick;
            public float NextSend;
            public string Sent = "";
        }

        /// <summary>
        /// A client's copy of a zone's state; Until is converted to the client's own Time.time when
        /// it arrives.
        /// </summary>
        public class View
        {
            public string OwnerLabel = "";
            public HashSet<string> Owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public float Until;
            public string CapLabel = "";
            public float Progress;
            public bool Contested;
        }

        private static readonly Dictionary<string, State> States = new Dictionary<string, State>();
        /// <summary>
        /// Maps a player name to the zone id and the Time.time they were last seen there; names
        /// compare ignoring case.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, float>> Present = new Dictionary<string, KeyValuePair<string, float>>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, View> Views = new Dictionary<string, View>();
        private static float _next;

        /// <summary>
        /// Creates an empty state on first use, so every lookup by id leaves an entry behind.
        /// </summary>
        private static State S(string zone) => States.TryGetValue(zone, out var s) ? s : States[zone] = new State();

        public static void Reset()
        {
            if (States.Count == 0 && Views.Count == 0 && Present.Count == 0) return;
            States.Clear(); Views.Clear(); Present.Clear();
        }

        public static void ResetZone(string zone)
        {
            States.Remove(zone);
            Views.Remove(zone);
            // The state was just removed, so SendState re-creates an empty one and broadcasts it,
            // which clears the hold on every client.
            if (PvpServer.IsServer) SendState(zone, 0);
        }

        /// <summary>Records that a player was seen in a zone.</summary>
        public static void Presence(string name, string zone)
        {
            if (PvpZones.Get(zone) != null)
                Present[name] = new KeyValuePair<string, float>(zone, Time.time);
        }

        /// <summary>
        /// Players seen in this zone within the last 3 seconds whose position is known, who are
        /// below height 2000, and who are horizontally within the objective radius plus 3.
        /// </summary>
        public static List<string> OnObjective(PvpZones.Zone z) =>
            Present.Where(kv => kv.Value.Key == z.Id && Time.time - kv.Value.Value < 3f
                && PvpServer.PositionOf(kv.Key, out var p) && p.y < 2000 && Utils.DistanceXZ(p, z.Center) < z.Def.objective.radius + 3).Select(kv => kv.Key).ToList();

        /// <summary>A party counts as one: ownership and contested-ness are about who controls
        /// the objective, exactly like zone occupancy.</summary>
        public static List<List<string>> Groups(IEnumerable<string> names)
        {
            // Each name joins the first group that holds a member of its party, or starts its own
            // group. Example: A and B in one party and C alone give [[A, B], [C]], which Step
            // treats as contested.
            var groups = new List<List<string>>();
            foreach (var n in names)
            {
                var g = groups.FirstOrDefault(x => x.Any(m => Territory.PartyRegistry.SameParty(m, n)));
                if (g != null) g.Add(n); else groups.Add(new List<string> { n });
            }
            return groups;
        }

        public static void ServerTick()
        {
            if (Time.time < _next) return;
            // dt is the time since the previous run, which happened at _next minus 1, capped at 3
            // seconds; the first run uses 1. Example: a run at 100 sets _next to 101, and a run at
            // 102.5 then gets dt 2.5.
            float dt = _next == 0 ? 1f : Mathf.Min(3f, Time.time - (_next - 1f));
            _next = Time.time + 1f;
            foreach (var n in Present.Where(kv => Time.time - kv.Value.Value > 30).Select(kv => kv.Key).ToList()) Present.Remove(n);
            foreach (var z in PvpZones.All) Step(z, S(z.Id), dt);
        }

        private static void Step(PvpZones.Zone z, State s, float dt)
        {
            var def = z.Def.objective;
            // An expired hold is announced and cleared first, so the same step can already start a
            // new capture.
            if (s.Owners.Count > 0 && Time.time >= s.OwnedUntil)
            {
                PvpServer.Announce(s.OwnerLabel + "'s hold on " + def.name + " in " + z.Name + " has ended.");
                s.Owners.Clear(); s.OwnerLabel = "";
            }

            var groups = Groups(OnObjective(z));
            bool contested = groups.Count >= 2;
            // Only the change into contested is announced, and only when there is progress or an
            // owner.
            if (contested && !s.Contested && (s.Progress > 0 || s.Owners.Count > 0)) Tell(z, def.name + " is contested!");
            s.Contested = contested;

            // With two or more groups neither branch runs, so progress stays frozen while the
            // objective is contested.
            if (groups.Count == 0)
            {
                // With no one on it, progress decays at half the capture rate: with captureSeconds
                // 60, a full bar empties in 120 seconds.
                s.Progress = Mathf.Max(0, s.Progress - dt / Mathf.Max(1, def.captureSeconds) * 0.5f);
                if (s.Progress <= 0) { s.Capturers.Clear(); s.CapLabel = ""; }
            }
            else if (groups.Count == 1)
            {
                var own = groups[0];
                // A group that includes an owner standing on the objective wipes any capture
                // progress.
                if (s.Owners.Count > 0 && own.Any(s.Owners.Contains))
                {
                    s.Progress = 0; s.Capturers.Clear(); s.CapLabel = "";
                }
                else
                {
                    // A group sharing no one with the last capturers starts from zero and is
                    // announced; any overlap keeps the progress.
                    if (!own.Any(s.Capturers.Contains)) { s.Progress = 0; s.CapLabel = Label(own); Tell(z, s.CapLabel + " " + (own.Count > 1 ? "are" : "is") + " taking " + def.name + "!"); }
                    s.Capturers = new HashSet<string>(own, StringComparer.OrdinalIgnoreCase);
                    // Each extra member adds a quarter to the rate, which caps at double from five
                    // members on. Example: three players with captureSeconds 60 gain 1.5/60 a
                    // second and capture in 40 seconds.
                    s.Progress += dt * Mathf.Min(2f, 1f + 0.25f * (own.Count - 1)) / Mathf.Max(1, def.captureSeconds);
                    if (s.Progress >= 1f) Capture(z, s, own);
                }
            }

            if (s.Owners.Count > 0 && Time.time >= s.NextTick)
            {
                s.NextTick = Time.time + Mathf.Max(10, def.tickSeconds);
                // Honor goes only to owners inside the zone itself, checked with z.Contains rather
                // than the objective radius.
                if (def.tickHonor > 0) foreach (var n in s.Owners.Where(n => PvpServer.PositionOf(n, out var p) && z.Contains(p)).ToList()) Honor.Award(n, def.tickHonor, "holding " + def.name);
            }

            // Progress is rounded to whole percent, so the state is resent when any field or
            // percent changes, and at least every 30 seconds while the objective is held.
            string now = s.OwnerLabel + "|" + s.Owners.Count + "|" + s.CapLabel + "|" + Mathf.RoundToInt(s.Progress * 100) + "|" + s.Contested;
            if (now != s.Sent || (s.Owners.Count > 0 && Time.time >= s.NextSend))
            {
                s.Sent = now; s.NextSend = Time.time + 30f;
                SendState(z.Id, 0);
            }
        }

        private static void Capture(PvpZones.Zone z, State s, List<string> group)
        {
            var def = z.Def.objective;
            var owners = new HashSet<string>(group, StringComparer.OrdinalIgnoreCase);
            // Online party members of the capturers also become owners, but only the capturers get
            // capture honor.
            foreach (var n in PvpServer.OnlineNames()) if (group.Any(m => Territory.PartyRegistry.SameParty(m, n))) owners.Add(n);
            bool had = s.Owners.Count > 0; string previous = s.OwnerLabel;
            s.Owners = owners; s.OwnerLabel = Label(group);
            // The hold lasts holdMinutes, at least one minute; the first honor tick comes one
            // interval after capture.
            s.OwnedUntil = Time.time + Mathf.Max(1f, def.holdMinutes) * 60f;
            s.NextTick = Time.time + Mathf.Max(10, def.tickSeconds);
            s.Progress = 0; s.Capturers.Clear(); s.CapLabel = "";
            foreach (var n in group) if (def.captureHonor > 0) Honor.Award(n, def.captureHonor, "capturing " + def.name);
            PvpServer.Announce(had ? s.OwnerLabel + " took " + def.name + " in " + z.Name + " from " + previous + "!"
                : s.OwnerLabel + " captured " + def.name + " in " + z.Name + "!");
        }

        /// <summary>The player's name, or the first name's party when a party is involved.</summary>
        private static string Label(List<string> g)
        {
            // The label is the name that sorts first ignoring case, with 's party added when there
            // are several players, or when a single player has another party member online.
            var names = g.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            return names.Count == 1 ? (PvpServer.OnlineNames().Any(n => !string.Equals(n, names[0], StringComparison.OrdinalIgnoreCase) && Territory.PartyRegistry.SameParty(names[0], n)) ? names[0] + "'s party" : names[0])
                : names[0] + "'s party";
        }

        private static void Tell(PvpZones.Zone z, string text)
        {
            foreach (var n in PvpServer.OnlineNames())
                if (PvpServer.PositionOf(n, out var p) && z.Contains(p)) PvpServer.Tell(n, text, false);
        }

        public static void SendAll(long peer) { foreach (var z in PvpZones.All) SendState(z.Id, peer); }

        private static void SendState(string zone, long peer)
        {
            var s = S(zone);
            Action<ZPackage> write = p =>
            {
                // The field order here must match the reads in ReadState; the hold is sent as
                // remaining seconds, and as 0 when no one owns it.
                p.Write(zone); p.Write(s.OwnerLabel ?? "");
                p.Write(s.Owners.Count); foreach (var n in s.Owners) p.Write(n);
                p.Write(s.Owners.Count > 0 ? Mathf.Max(0, s.OwnedUntil - Time.time) : 0f);
                p.Write(s.CapLabel ?? ""); p.Write(s.Progress); p.Write(s.Contested);
            };
            if (peer == 0) PvpServer.Broadcast("objective", write); else PvpServer.Send(peer, "objective", write);
        }

        public static object Describe(string zone) { var s = S(zone); return new { Zone = zone, Owner = s.OwnerLabel, Owners = s.Owners.ToArray(), HeldSeconds = s.Owners.Count > 0 ? Mathf.Max(0, s.OwnedUntil - Time.time) : 0, CapLabel = s.CapLabel, Progress = s.Progress, Contested = s.Contested, OnObjective = PvpZones.Get(zone) is PvpZones.Zone z ? OnObjective(z).ToArray() : new string[0] }; }

        /// <summary>Ends the current hold at once.</summary>
        public static void Expire(string zone) { var s = S(zone); if (s.Owners.Count > 0) s.OwnedUntil = Time.time; }

        internal static void ReadState(ZPackage pkg)
        {
            string zone = pkg.ReadString();
            var v = new View { OwnerLabel = pkg.ReadString() };
            for (int i = pkg.ReadInt(), k = 0; k < i; k++) v.Owners.Add(pkg.ReadString());
            // Adding the remaining seconds to this client's Time.time puts Until on the client's
            // own clock.
            v.Until = Time.time + pkg.ReadSingle();
            v.CapLabel = pkg.ReadString(); v.Progress = pkg.ReadSingle(); v.Contested = pkg.ReadBool();
            Views[zone] = v;
        }

        /// <summary>
        /// True only while the local player's name is among the owners and the received hold has
        /// not run out.
        /// </summary>
        public static bool IHold(string zone) { var me = Player.m_localPlayer; return me != null && Views.TryGetValue(zone, out var v) && v.Owners.Contains(me.GetPlayerName()) && Time.time < v.Until; }

        public static string Describe(PvpZones.Zone z, Player me)
        {
            var def = z.Def.objective;
            Views.TryGetValue(z.Id, out var v);
            var parts = new List<string>();
            if (v != null && v.Owners.Count > 0 && Time.time < v.Until)
            {
                // Minutes round up, so 90 seconds left shows as 2 min.
                int mins = Mathf.CeilToInt((v.Until - Time.time) / 60);
                bool mine = IHold(z.Id);
                parts.Add(mine
                    ? "<color=#73d161>" + def.name + ": yours (" + mins + " min). " + def.buffName + ": +" + def.buffDamage.ToString("0") + "% damage, -" + def.buffReduction.ToString("0") + "% damage taken here</color>"
                    : def.name + ": held by " + v.OwnerLabel + " (" + mins + " min)");
            }
            else
            {
                parts.Add(def.name + ": unclaimed");
            }
            if (v != null && v.Contested) parts.Add("<color=#ff9e40>contested</color>");
            else if (v != null && v.Progress > 0 && v.CapLabel.Length > 0) parts.Add(v.CapLabel + " taking it: " + Mathf.FloorToInt(v.Progress * 100) + "%");
            if (z.InObjective(me.transform.position)) parts.Add("<color=#ffd47a>you stand on it</color>");
            return string.Join("  |  ", parts.ToArray());
        }
    }
}
