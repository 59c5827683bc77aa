/*
 * Keeps a ferryman NPC and a boat at each end of every running crossing near the local player, and
 * talks to the server over the "ValheimMMO_Ferry" routed RPC to board and to report arrival. Tick
 * runs at most once a second and places landings or destroys them by distance. Board checks
 * Refusal, moves the fare for all riders into escrow, then sends the request. RPC_Reply answers it
 * by starting FerryRide or by reporting a landing. Board and RPC_Reply share _askedAt: Board opens
 * a 20 second Waiting window and either reply closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Currency;
using ValheimMMO.Npcs;
using ValheimMMO.Party;
using ValheimMMO.Quests;
using ValheimMMO.QuickWins;
using ValheimMMO.Server;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.World
{
    /// <summary>
    /// The ferryman stands at the landing, the boat waits at the water, and
    /// boarding is paid for in coin.
    ///
    /// The NPC is another GameObject and the boat another prefab, both
    /// unsaved, both gone when you walk away.
    /// </summary>
    public static class FerryClient
    {
        /// <summary>
        /// Role tag put on every ferryman def built by DefOf.
        /// </summary>
        public const string Role = "ferry";
        /// <summary>
        /// Spawning needs the player within 120 units, but removal waits until beyond 200, so a
        /// player at 150 neither spawns nor loses a landing and objects are not rebuilt at the
        /// edge.
        /// </summary>
        private const float SpawnRange = 120f;
        private const float KeepRange = 200f;

        /// <summary>
        /// Keyed by KeyOf, one entry per crossing end; the GameObjects inside are destroyed through
        /// Remove.
        /// </summary>
        private static readonly Dictionary<string, Landing> Landings = new Dictionary<string, Landing>();
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// -999 means no request is pending, so Waiting is false.
        /// </summary>
        private static float _askedAt = -999f;
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Board sets _askedAt, and RPC_Reply resets it; asked at 100, this is true until 120
        /// unless a reply arrives first.
        /// </summary>
        public static bool Waiting { get { return Time.time - _askedAt < 20f; } }

        /// <summary>
        /// A crossing id with end 1 gives "&lt;id&gt;:1", so the two ends never share a slot.
        /// </summary>
        private static string KeyOf(Crossing c, int end) { return c.Def.id + ":" + end; }

        private static void Note(string line)
        {
            Log.Add(line);
            // Keeps only the newest 40 lines, dropping the oldest first.
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        // ------------------------------------------------------------ landings

        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            Player me = Player.m_localPlayer;
            // When the player, zones, scene or every ferry is unavailable, all spawned objects are
            // destroyed.
            if (me == null || ZoneSystem.instance == null || ZNetScene.instance == null || !Ferries.AnyOn)
            {
                Clear();
                return;
            }

            foreach (Crossing c in Ferries.All())
            {
                // End 0 and end 1 are the two landings of one crossing.
                for (int end = 0; end < 2; end++)
                {
                    string key = KeyOf(c, end);
                    Landing l;
                    Landings.TryGetValue(key, out l);
                    // Both objects already destroyed (Unity null) means the entry is stale;
                    // dropping it lets the landing be placed again below.
                    if (l != null && l.Ferryman == null && l.Boat == null) { Landings.Remove(key); l = null; }

                    bool running = Ferries.Runs(c);
                    float dist = Utils.DistanceXZ(me.transform.position, c.Land(end));

                    if (l != null && (!running || dist > KeepRange)) { Remove(key); continue; }
                    // Placed only when the area is loaded; otherwise the next tick tries again. A
                    // landing placed here gets its boat visibility set on the next tick, since l
                    // is still null.
                    if (l == null && running && dist < SpawnRange && AreaLoaded(c.Land(end))) Landings[key] = Place(c, end);

                    // The boat at the landing is hidden while it is the one being ridden.
                    if (l != null && l.Boat != null)
                        l.Boat.SetActive(FerryRide.Active == null || FerryRide.Active.Crossing != c || FerryRide.Active.End != end);
                }
            }
        }

        private static bool AreaLoaded(Vector3 at)
        {
            // Requires the landing's zone and the zone of a point 24 units further on x and z both
            // loaded before anything is spawned.
            return ZoneSystem.instance.IsZoneLoaded(at) && ZoneSystem.instance.IsZoneLoaded(at + new Vector3(24f, 0f, 24f));
        }

        /// <summary>
        /// Keys are copied with ToList because Remove changes the dictionary during the loop.
        /// </summary>
        private static void Clear() { foreach (string k in Landings.Keys.ToList()) Remove(k); }

        private static void Remove(string key)
        {
            Landing l;
            if (!Landings.TryGetValue(key, out l)) return;
            if (l.Ferryman != null) UnityEngine.Object.Destroy(l.Ferryman);
            if (l.Boat != null) UnityEngine.Object.Destroy(l.Boat);
            Landings.Remove(key);
        }

        // ------------------------------------------------------------ defs

        /// <summary>
        /// Deterministic, so every client names and dresses the same man.
        /// He belongs to the camp on the landward side.
        /// </summary>
        public static NpcDef DefOf(Crossing c, int end)
        {
            // Direction from land to water, used below to turn the ferryman toward the water.
            Vector3 heading = c.Water(end) - c.Land(end);
            string[] names = { "Ragnvald", "Torvi", "Eyvind", "Sigrun", "Bjarni", "Thora" };
            // Hash of the id joined with the end, modulo 6, picks one of the six names.
            int n = Mathf.Abs((c.Def.id + end).GetHashCode()) % names.Length;
            return new NpcDef
            {
                id = "ferryman_" + c.Def.id + "_" + end,
                name = names[n],
                title = c.Road ? "Ferry captain" : "Ferryman",
                role = Role,
                camp = c.CampId(end),
                greeting = "The water is calm enough. Where to?",
                prefabs = new List<string> { "Haldor", "Hildir" },
                facing = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg,
                wander = 0f
            };
        }

        private static Landing Place(Crossing c, int end)
        {
            Landing l = new Landing();

            Vector3 land = c.Land(end);
            // If another landing's ferryman already stands within 25 units of this land point,
            // none is spawned, and this landing holds only a boat.
            bool mine = Landings.Values.Any(o => o.Ferryman != null && Utils.DistanceXZ(o.Ferryman.transform.position, land) < 25f);
            if (!mine) l.Ferryman = NpcSpawner.SpawnNpc(DefOf(c, end), land);

            Vector3 water = c.Water(end);
            // The boat points toward the second route point when the route has one, else straight
            // away from land.
            Vector3 next = c.RouteFrom(end).Count > 1 ? c.RouteFrom(end)[1] - water : water - land;
            next.y = 0f;
            // A direction shorter than 1 after flattening would give a bad LookRotation, so it
            // falls back to water minus land.
            if (next.sqrMagnitude < 1f) next = water - land;
            // The boat sits at the water's x and z but at the zone's water level, not at the
            // stored height.
            l.Boat = FerryRide.SpawnBoat(new Vector3(water.x, ZoneSystem.instance.m_waterLevel, water.z),
                                         Quaternion.LookRotation(next.normalized, Vector3.up));
            return l;
        }

        // ------------------------------------------------------------ riding

        /// <summary>
        /// How many will ride, and who has been left behind. Party members
        /// standing near the landing ride along, up to 16 in all.
        /// </summary>
        public static int Riders(out string away, Vector3 land)
        {
            away = null;
            // Outside a party only the player rides and nobody is reported missing.
            if (!PartyManager.InParty) return 1;

            // Simulated members and the local player are left out of the missing list.
            List<PartyMember> members = PartyManager.Members.Where(m => !m.Simulated && !PartyManager.Self(m)).ToList();
            // Radius is the configured value, 20 when unset, but never under 5.
            float r = Mathf.Max(5f, Ferries.LandingRadius?.Value ?? 20f);
            List<long> near = PartyManager.MembersNear(land, r);
            List<string> missing = members.Where(m => !near.Contains(m.PeerId)).Select(m => m.Name).ToList();
            if (missing.Count > 0) away = string.Join(", ", missing.ToArray());

            // One is added to the nearby count, so 3 members near gives 4; the result is capped at
            // 16.
            return Mathf.Min(16, near.Count + 1);
        }

        /// <summary>The answer to "why not", in words the player can act on.</summary>
        public static string Refusal(Player p, Crossing c, int end, long cost)
        {
            // Checks run in order and the first failure is the message shown.
            if (!Ferries.Runs(c)) return "The ferry doesn't run there.";
            if (Waiting || Travel.Busy) return "You are already travelling.";
            if (p.IsDead() || DeathSystem.IsSpirit(p)) return "Not while you are dead.";

            string reason;
            if (Hearthstone.InCombat(p, out reason)) return "Not in combat (" + reason + ").";
            // Only whether PlaceRefusal objects matters; its own text is replaced.
            if (Hearthstone.PlaceRefusal(p.GetPlayerName(), p.transform.position) != null) return "The ferry doesn't take you from here.";

            if (p.IsAttachedToShip() || Ship.GetLocalShip() != null || p.IsRiding() || Mounts.MountClient.Riding)
                return "Not while on a ship or a mount.";

            // cost already covers all riders, as computed in Board.
            if (Gold.Get(p) < cost) return "Not enough money.";
            return null;
        }

        // ------------------------------------------------------------ asking

        /// <summary>
        /// Pays the fare for every rider into escrow and asks the server to
        /// board. `group` tells the server whether the party rides along.
        /// </summary>
        public static bool Board(Player p, Crossing c, int end, int riders, bool group)
        {
            // Fare is per rider: a fare of 10 with 4 riders costs 40.
            long cost = Ferries.Fare(c) * riders;
            string refused = Refusal(p, c, end, cost);
            if (refused != null) { Toast.Show(refused, Theme.Bad, 3f); return false; }

            // Spending and recording the escrow are bracketed by Before and After; the escrow
            // value returned by Record goes to the server with the request.
            EscrowClient.Before();
            // Refusal already checked gold, but TrySpend can still fail, and then nothing is sent.
            if (!Gold.TrySpend(p, cost)) { Toast.Show("Not enough money.", Theme.Bad, 3f); return false; }
            long escrow = EscrowClient.Record(cost);
            Send(c, end, escrow, riders, group);
            EscrowClient.After();

            // Opens the Waiting window, which also makes Refusal turn away further boards until a
            // reply.
            _askedAt = Time.time;
            Note(string.Format("asked {0} from {1}, {2}, {3} rider(s), {4}c", c.Def.id, end, group ? "group" : "alone", riders, cost));
            return true;
        }

        /// <summary>Sends a board request with an escrow the caller has already recorded.</summary>
        public static void SendRaw(Crossing c, int end, long escrow, int riders, bool group = false) { Send(c, end, escrow, riders, group); }

        /// <summary>The same request, by crossing id.</summary>
        public static void SendRawId(string id, int end, long escrow, int riders, bool group = false)
        {
            // Same packet as Send: tag, id, end, escrow, riders, group, in the order the server
            // reads them.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write("board");
            pkg.Write(id);
            pkg.Write(end);
            pkg.Write(escrow);
            pkg.Write(riders);
            pkg.Write(group);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Ferry", pkg);
        }

        private static void Send(Crossing c, int end, long escrow, int riders, bool group)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write("board");
            pkg.Write(c.Def.id);
            pkg.Write(end);
            pkg.Write(escrow);
            pkg.Write(riders);
            pkg.Write(group);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Ferry", pkg);
        }

        /// <summary>Tells the server the ride has arrived.</summary>
        public static void Landed()
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write("landed");
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Ferry", pkg);
        }

        public static void RPC_Reply(long sender, ZPackage pkg)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            // A reply is dropped when a server peer is known and the sender is not that peer, or
            // when this instance is the server itself and the sender is not its own server side.
            if (server != null && sender != server.m_uid && !ZNet.instance.IsServer()) return;
            if (ZNet.instance != null && ZNet.instance.IsServer() && sender != ZNet.GetUID()) return;

            // Every reply starts with a tag string that selects how the rest is read.
            string tag = pkg.ReadString();

            if (tag == "refused")
            {
                string reason = pkg.ReadString();
                // Clears Waiting; an empty reason is logged but shows no toast.
                _askedAt = -999f;
                Note("refused: " + reason);
                if (reason.Length > 0) Toast.Show(reason, Theme.Bad, 3f);
                return;
            }

            // Tags other than "refused" and "go" are ignored without clearing Waiting.
            if (tag != "go") return;

            // Reads must follow the server's write order: id, end, seconds, riders.
            string id = pkg.ReadString();
            int end = pkg.ReadInt();
            float seconds = pkg.ReadSingle();
            int riders = pkg.ReadInt();
            // Waiting ends whether or not a ride starts.
            _askedAt = -999f;

            Crossing c = Ferries.Get(id);
            Player p = Player.m_localPlayer;
            // Begin is called only when the crossing id is known and a local player exists.
            bool began = c != null && p != null && FerryRide.Begin(p, c, end, seconds);
            if (!began)
            {
                // Report the landing anyway.
                Note("go for " + id + " but no ride started");
                Landed();
                return;
            }

            Note(string.Format("go {0} from {1}, {2} rider(s), {3:0} s", id, end, riders, seconds));
        }

        // ------------------------------------------------------------ terminal

        /// <summary>
        /// What the terminal draws: strings, numbers and the landings as
        /// flat coordinate pairs.
        /// </summary>
        public static object State()
        {
            // With no local player, gold is 0 and player is null.
            Player p = Player.m_localPlayer;
            return new
            {
                enabled = Ferries.On,
                any = Ferries.AnyOn,
                waiting = Waiting,
                riding = FerryRide.Active != null,
                ride = FerryRide.StateOf(),
                position = FerryRide.Pose(p),
                log = Log.ToArray(),
                gold = p != null ? Gold.Get(p) : 0L,
                player = p != null ? new float[] { p.transform.position.x, p.transform.position.y, p.transform.position.z } : null,
                person = Landings.Where(kv => kv.Value.Ferryman != null).Select(kv => kv.Key).ToArray(),
                crossings = Ferries.All().Select(c => new
                {
                    id = c.Def.id,
                    name = c.Def.name,
                    road = c.Road,
                    ready = c.Ready,
                    runs = Ferries.Runs(c),
                    problem = c.Problem,
                    price = c.Def.price,
                    length = Math.Round((double)c.Length),
                    seconds = c.Ready ? Math.Round((double)Ferries.Seconds(c)) : 0d,
                    a = new float[] { c.LandA.x, c.LandA.z },
                    b = new float[] { c.LandB.x, c.LandB.z }
                }).ToArray()
            };
        }

        /// <summary>
        /// Spawned objects of one landing; either may be null, since the ferryman is skipped near
        /// another one.
        /// </summary>
        private class Landing
        {
            public GameObject Ferryman;
            public GameObject Boat;
        }
    }
}
