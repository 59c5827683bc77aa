using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Currency;

namespace ValheimMMO.World
{
    /// <summary>The Norn's flight graph: fixed paths between fixed camps (the authored graph below)
    /// plus DISCOVERED NODES as further graph edges, each offered node joined to its nearest stops
    /// on adjacent storeys. Straight-line over terrain.</summary>
    public static class FlightNetwork
    {
        /// <summary>The authored paths: each camp to its nearest other, plus the backbone links that
        /// keep the world one graph. Straight lines; the camps always have their chains; a lake
        /// between them is a problem for nobody (the Norn does not drown).</summary>
        public static readonly string[][] Links =
        {
            new[] { "starter",    "capital"    }, // the capital plan
            new[] { "capital",    "forest"     }, // the first real short hop
            new[] { "forest",     "swamp"      }, // the backbone west
            new[] { "forest",     "mountain"   }, // and onward to the slag
            new[] { "swamp",      "mountain"   },
            new[] { "mountain",   "plains"     }, // east to the Mistlands
            new[] { "plains",     "mistlands"  },
            new[] { "mistlands",  "ashlands"   }, // south, then onward
            new[] { "mistlands",  "deepnorth"  },
        };

        /// <summary>Price of one leg: a base plus silver per metre, rounded. The ONLY price function
        /// anywhere: journey, chain, Rope, waystone all take its sum.</summary>
        public const float LegBase = 25f;
        public const float LegPerMetre = 0.22f;

        /// <summary>How close two nodes must be to pass.</summary>
        public const float PassRadius = 40f;

        /// <summary>One stop on the Norn's books: a camp or a node. Everything that cares about
        /// WHERE a stop is (position, landing, reach) reads this, not the two native kinds.</summary>
        public class Stop
        {
            public string Id;
            public string Name;
            public Vector3 Position;
            public Camps.Camp Camp;       // set for a camp stop
            public FlightNode Node;       // set for a node stop
            public bool IsNode => Node != null;
            /// <summary>
            /// Camps land 3 m along x and 3 m back along z from their centre. Nodes use their own
            /// arrival point.
            /// </summary>
            public Vector3 Landing => Node == null ? Position + new Vector3(3f, 0f, -3f) : Node.Arrival;
            /// <summary>Within this of the straight from→to line a stop counts as on the way (decree
            /// 2016): a pillar's arc is a line, not its centre.</summary>
            public float StartRadius => Node == null ? 120f : FlightNodes.Reach + 4f;
        }

        /// <summary>
        /// A null camp gives a null stop, so StopOf falls through to the node lookup. A camp id
        /// wins over a node with the same id.
        /// </summary>
        public static Stop Of(Camps.Camp c) => c == null ? null : new Stop { Id = c.Id, Name = c.Name, Position = c.Position, Camp = c };
        public static Stop Of(FlightNode n) => n == null ? null : new Stop { Id = n.Id, Name = n.Name, Position = n.Pos, Node = n };
        /// <summary>The stop behind a landmark id, camp or node, whichever holds it.</summary>
        public static Stop StopOf(string id) => id == null ? null : Of(Camps.Get(id)) ?? Of(FlightNodes.Find(id));

        /// <summary>The short-haul fee is ONE partition's lever (decree 1168): off, a leg costs the
        /// plain base-plus-metre price.</summary>
        public static int LegPrice(float metres) =>
            EconomyLevers.FlightFees
                ? EconomyLevers.FlightLeg(metres)
                : Mathf.RoundToInt(LegBase + (metres * LegPerMetre));

        /// <summary>The authored graph: camp-to-camp edges, every camp one chain. Cached on the
        /// camp list it was built from, so neither Find nor the map redo the distances.</summary>
        public static Dictionary<string, HashSet<string>> Graph {
            get {
                var all = Camps.All;
                // Rebuilds when Camps.All hands back a different list or a list of a different
                // length.
                if (_graph != null && ReferenceEquals(_for, all) && _graph.Count == all.Count) return _graph;
                _for = all;
                _graph = Build(all);
                return _graph;
            }
        }

        private static List<Camps.Camp> _for;
        private static Dictionary<string, HashSet<string>> _graph;
        private static Dictionary<string, HashSet<string>> _network;
        private static string _networkKey;

        /// <summary>The whole working graph: the authored camp graph PLUS discovered nodes as
        /// further edges, each offered node joined to its nearest stops on adjacent storeys, then
        /// connectivity REPAIRED, so no reachable camp is left without a route. The repair joins
        /// the first still-disconnected piece to the main one by its nearest pair of stops, one
        /// bridging edge at a time; deterministic (a fixed world always for one save, else the
        /// graphs diverge). Edges are straight lines over terrain. Cached on the authored graph
        /// and the offered nodes it was built from.</summary>
        public static Dictionary<string, HashSet<string>> Network {
            get {
                var g = Graph;
                var nodes = FlightNodes.Offered;
                // With no nodes or no world, the cached authored graph itself is returned. Callers
                // share that instance.
                if (nodes.Count == 0 || WorldGenerator.instance == null) return g;
                // The key truncates coordinates toward zero: a node "a" at x 10.7, z -3.2 gives
                // "a@10,-3". A move within the same whole metre does not rebuild.
                var key = string.Join("|", nodes.Select(n => n.Id + "@" + (int)n.Pos.x + "," + (int)n.Pos.z).ToArray())
                        + "#" + g.Count;
                if (_network != null && _networkKey == key && ReferenceEquals(_for, Camps.All)) return _network;
                _network = BuildNetwork(g, nodes);
                _networkKey = key;
                return _network;
            }
        }

        private static Dictionary<string, HashSet<string>> BuildNetwork(
            Dictionary<string, HashSet<string>> camps, List<FlightNode> nodes)
        {
            // Copies every neighbour set, so adding node edges never alters the cached authored
            // graph.
            var g = camps.ToDictionary(kv => kv.Key, kv => new HashSet<string>(kv.Value));
            var stops = new List<Stop>();
            foreach (var c in Camps.All) stops.Add(Of(c));
            // Ordinal order keeps the stop list and the edges identical for a given world.
            // stops[0] is always the first camp, the anchor the repair grows from.
            foreach (var n in nodes.OrderBy(n => n.Id, System.StringComparer.Ordinal))
            { stops.Add(Of(n)); g[n.Id] = new HashSet<string>(); }
            void Edge(string a, string b)
            { if (a == b || !g.ContainsKey(a) || !g.ContainsKey(b)) return; g[a].Add(b); g[b].Add(a); }
            // The SHAPE of the sky is its three storeys (decree 2311): passes are offered between
            // nodes on the same or ADJACENT storeys only, so the lanes of different heights never knit
            // together as a ground-blind mat of crossings. The repair below joins whatever the zones fenced off.
            var zone = stops.ToDictionary(x => x.Id, x => x.IsNode ? x.Node.Zone : FlightNodes.ZoneAt(x.Position));
            // Each node links to as many of its nearest stops as the Data file offers it.
            var links = Mathf.Max(1, FlightNodes.Data.links);
            foreach (var n in stops.Where(x => x.IsNode))
                foreach (var o in stops.Where(o => o.Id != n.Id && !(Mathf.Abs(zone[o.Id] - zone[n.Id]) > 1))
                                       .OrderBy(o => Utils.DistanceXZ(o.Position, n.Position))
                                       .ThenBy(o => o.Id, System.StringComparer.Ordinal).Take(links))
                    Edge(n.Id, o.Id);
            // Each pass adds one bridging edge and merges at least one piece into the main one. k
            // pieces need k-1 passes, so stops.Count passes always suffice.
            for (var safety = 0; safety < stops.Count; safety++)
            {
                // The line-97 check ensures at least one node reaches here, so stops is never
                // empty.
                var main = Reach(g, stops[0].Id);
                var rest = stops.Where(x => !main.Contains(x.Id)).ToList();
                if (rest.Count == 0) break;
                var piece = Reach(g, rest[0].Id);
                Stop a = null, b = null;
                var best = float.MaxValue;
                foreach (var x in stops.Where(x => piece.Contains(x.Id)))
                    foreach (var y in stops.Where(y => main.Contains(y.Id)))
                        if (Utils.DistanceXZ(x.Position, y.Position) < best)
                        { best = Utils.DistanceXZ(x.Position, y.Position); a = x; b = y; }
                // A stays null only if the piece or the main set has no stops.
                if (a == null) break;
                Edge(a.Id, b.Id);
            }
            return g;
        }

        private static Dictionary<string, HashSet<string>> Build(List<Camps.Camp> camps)
        {
            var g = camps.ToDictionary(c => c.Id, c => new HashSet<string>());
            void Edge(string a, string b)
            {
                if (a == b || !g.ContainsKey(a) || !g.ContainsKey(b)) return;
                g[a].Add(b);
                g[b].Add(a);
            }
            // Links that name an id not in the camp list are dropped by Edge's key check.
            foreach (var l in Links) Edge(l[0], l[1]);

            // Patch: any camp still alone that no authored link names joins its nearest neighbour.
            foreach (var c in camps.Where(c => g[c.Id].Count == 0 && !Links.Any(l => l.Contains(c.Id))))
            {
                var n = camps.Where(o => o != c).OrderBy(o => Utils.DistanceXZ(o.Position, c.Position)).FirstOrDefault();
                if (n != null) Edge(c.Id, n.Id);
            }
            // Last resort, rare: a piece cut off from the rest bridges to it by its nearest pair.
            for (var safety = 0; safety < camps.Count; safety++)
            {
                // With no camps, Reach gets null and returns an empty set, so rest is empty and
                // the loop ends at once.
                var main = Reach(g, camps.Count > 0 ? camps[0].Id : null);
                var rest = camps.Where(c => !main.Contains(c.Id)).ToList();
                if (rest.Count == 0) break;
                var piece = Reach(g, rest[0].Id);
                Camps.Camp a = null, b = null;
                var best = float.MaxValue;
                foreach (var x in camps.Where(c => piece.Contains(c.Id)))
                    foreach (var y in camps.Where(c => main.Contains(c.Id)))
                        if (Utils.DistanceXZ(x.Position, y.Position) < best)
                        { best = Utils.DistanceXZ(x.Position, y.Position); a = x; b = y; }
                if (a == null) break;
                Edge(a.Id, b.Id);
            }
            return g;
        }

        private static HashSet<string> Reach(Dictionary<string, HashSet<string>> graph, string from)
        {
            var r = new HashSet<string>();
            if (from == null) return r;
            var stack = new Stack<string>(); stack.Push(from);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                // A stop can be pushed more than once; the failed Add skips the repeats.
                if (!r.Add(id)) continue;
                // Edge only joins existing keys, so every neighbour is itself a key of the graph.
                foreach (var n in graph[id]) stack.Push(n);
            }
            return r;
        }

        /// <summary>
        /// Only the authored camp graph is consulted here. Discovered node edges are not.
        /// </summary>
        public static bool Linked(string a, string b) =>
            a != null && b != null && Graph.TryGetValue(a, out var ns) && ns.Contains(b);

        /// <summary>Linked through nodes too: the flier's question, authored or discovered.</summary>
        public static bool LinkedAny(string a, string b) =>
            a != null && b != null && Network.TryGetValue(a, out var ns) && ns.Contains(b);

        public static List<string[]> Edges()
        {
            var edges = new List<string[]>();
            foreach (var kv in Network)
                foreach (var b in kv.Value)
                    if (string.CompareOrdinal(kv.Key, b) < 0) edges.Add(new[] { kv.Key, b });
            return edges.ToList();
        }

        public class Route
        {
            /// <summary>Every stop in the order flown, the departure first and the arrival last, and
            /// the one source of truth for everything a path is made of: the hops of the chain, the
            /// interpolation of the airborne waypoints, and the map's drawn line (decree 2000).</summary>
            public List<Stop> Nodes = new List<Stop>();
            /// <summary>The stops the route passes OVER, in order: every node in the list but the
            /// two ends. The chain's middle, and what a refusal names (decree 2000).</summary>
            public IEnumerable<Stop> Over => Nodes.Skip(1).Take(Mathf.Max(0, Nodes.Count - 2));
            public int Price;        // silver to fly the whole route
            public float Length;      // metres, straight lines
            /// <summary>The stops in the middle of the route, by name, for the banner. Names, not
            /// nodes: the map is a screenshot (decree 2000).</summary>
            public string Via => string.Join(", ", Over.Select(c => c.Name).ToArray());
        }

        /// <summary>The known camp nearest a point: journeys depart from where the traveller is,
        /// not from the named place. Only camps count, so a node right beside the capital does not
        /// swallow every trip.</summary>
        public static Camps.Camp NearestNode(Vector3 at, ICollection<string> known) =>
            Camps.All.Where(c => known == null || known.Contains(c.Id))
                     .OrderBy(c => Utils.DistanceXZ(c.Position, at))
                     .FirstOrDefault();

        /// <summary>The cheapest route between two landmarks, search bounded to the discovered set.
        /// Null when the destination cannot be reached through known landmarks.</summary>
        public static Route Find(string from, string to, ICollection<string> known)
        {
            var g = Network;
            // Returns null for a trip to the same place or for an id missing from the graph.
            if (from == null || to == null || from == to || !g.ContainsKey(from) || !g.ContainsKey(to)) return null;

            var cost = new Dictionary<string, int> { { from, 0 } };
            var prev = new Dictionary<string, string>();
            var frontier = new HashSet<string> { from };
            var settled = new HashSet<string>();
            while (frontier.Count > 0)
            {
                var current = frontier.OrderBy(id => cost[id]).First();
                frontier.Remove(current);
                // Popping the destination ends the search. Its cost is then the lowest any
                // frontier entry could offer, provided leg prices stay non-negative.
                if (current == to) break;
                settled.Add(current);
                // Stops outside the known set are settled but never expanded, so they can end a
                // route but never sit in its middle. The departure is exempt, and the destination
                // needs no discovery because the loop stops when it is popped.
                if (current != from && known != null && !known.Contains(current)) continue;
                var here = StopOf(current);
                foreach (var next in g[current])
                {
                    if (settled.Contains(next)) continue;
                    var there = StopOf(next);
                    if (here == null || there == null) continue;
                    // The route price is the sum of rounded legs, the same sum PriceOf gives for
                    // the same ids while the lever state is unchanged.
                    var total = cost[current] + LegPrice(Utils.DistanceXZ(here.Position, there.Position));
                    if (!cost.TryGetValue(next, out var had) || had > total)
                    {
                        cost[next] = total;
                        prev[next] = current;
                        frontier.Add(next);
                    }
                }
            }
            // The destination never gained a predecessor, so no known path reaches it.
            if (!prev.ContainsKey(to)) return null;
            var route = new Route { Price = cost[to] };
            // Walks back through prev to the departure, which has no prev entry, so the list runs
            // from departure to arrival.
            for (string id = to; id != null; id = prev.TryGetValue(id, out var p) ? p : null) route.Nodes.Insert(0, StopOf(id));
            for (var i = 1; i < route.Nodes.Count; i++) route.Length += Utils.DistanceXZ(route.Nodes[i - 1].Position, route.Nodes[i].Position);
            return route;
        }

        /// <summary>When no route exists through the discovered set, a refusal naming the first stop
        /// on the unrestricted route that is still unknown ("find X first"); null when a route exists.</summary>
        public static string Blocker(string from, string to, ICollection<string> known)
        {
            // The restricted search runs first. The unrestricted one is only needed to name a
            // blocker.
            if (Find(from, to, known) != null) return null;
            var route = Find(from, to, null);
            // Over leaves out both ends, so an unknown destination is never named. With known null
            // nothing counts as unknown, and the generic refusal is returned.
            var blocker = route?.Over.FirstOrDefault(c => known != null && !known.Contains(c.Id));
            return blocker == null ? "No Valkyrie flies there from here" : "The way passes over " + blocker.Name + ": find it first";
        }

        /// <summary>Price of a chain of stop ids, and the metres covered. -1 if some leg is not on the graph.</summary>
        public static int PriceOf(IList<string> ids, out float length)
        {
            length = 0f;
            var total = 0;
            // Fewer than two ids give a price of 0 and a length of 0.
            for (var i = 1; i < ids.Count; i++)
            {
                var a = StopOf(ids[i - 1]);
                var b = StopOf(ids[i]);
                // Each leg must be an edge of the full network, node edges included, not just an
                // authored link.
                if (a == null || b == null || !LinkedAny(a.Id, b.Id)) return -1;
                var d = Utils.DistanceXZ(a.Position, b.Position);
                length += d;
                total += LegPrice(d);
            }
            return total;
        }
    }
}
