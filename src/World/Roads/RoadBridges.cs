using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World.Roads
{
    // Bridges and piers for the road network.
    //
    // Routes the RoadNet pass marks Bridge get a deck from bank to bank; routes marked Ferry get
    // a pier at each end, reaching out onto the water. Both are built locally out of Valheim's own
    // wood pieces, only near the local player and only once the zones at their ends are loaded.
    public static class RoadBridges
    {
        public const float SpawnRange = 220f;
        public const float DropRange = 320f;

        public const float PostEvery = 6f;
        public const float RailHeight = 1f;
        public const float PierLength = 12f;
        public const float PierWidth = 3f;
        public const float DeckOverGround = 0.4f;   // clearance over the ground under the run
        /// <summary>
        /// Tiles are stretched 0.6% across both horizontal axes so neighbours overlap slightly.
        /// Example: a 2m tile becomes 2.012m.
        /// </summary>
        private static readonly Vector3 Overlap = new Vector3(1.006f, 1f, 1.006f);

        // Piece names tried in order; the first one that can be measured on this game is used.
        private const string DeckChain = "wood_floor|wood_floor_1x1|stone_floor_2x2";
        private const string PostChain = "wood_pole_log_4|wood_pole_log|wood_pole2|wood_pole";
        private const string RailPostChain = "wood_pole2|wood_pole";
        private const string RailChain = "wood_beam|wood_beam_1|wood_pole2";

        private static List<Foot> _feet;
        private static RoadGraph _feetFor;
        private static RoadGraph _for;
        private static float _next;

        private static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        private static float Base(float x, float z) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;

        // ------------------------------------------------------------------ geometry ---

        // A bridge meets land at both ends: each end sits on its bank, lifted to clear the water
        // if it can, but never more than 1.5m over its own bank.
        public static void DeckEnds(Road r, out float a, out float b)
        {
            Vector2 p0 = r.At(0);
            Vector2 p1 = r.At(r.Count - 1);
            float h0 = Base(p0.x, p0.y);
            float h1 = Base(p1.x, p1.y);
            float clear = Water + 1.2f;

            // Example with water at 30 (clear 31.2): a bank at 30.5 gives 31.2, a bank at 28 is
            // capped at 29.5, and a bank at 33 stays 33.
            a = Mathf.Clamp(Mathf.Max(h0, clear), h0, h0 + 1.5f);
            b = Mathf.Clamp(Mathf.Max(h1, clear), h1, h1 + 1.5f);

            // The two ends may differ by at most 8% of the span, so the deck stays walkable.
            float climb = 0.08f * Vector2.Distance(p0, p1);
            // The lower end is raised towards the higher one, but never past its own bank plus
            // 1.5m, so steep banks can still differ by more than 8%. Example: span 50m gives climb
            // 4; a = 29.5 and b = 35 make a = min(h0 + 1.5, 31).
            if (a + climb < b) { a = Mathf.Min(h0 + 1.5f, b - climb); }
            else if (b + climb < a) { b = Mathf.Min(h1 + 1.5f, a - climb); }

            // Wherever the ground under the run rises above the deck, the whole deck is raised to
            // clear it, up to 3m over each bank.
            float span = Vector2.Distance(p0, p1);
            float needed = 0f;
            // Samples every 2m, leaving 3m free at each bank. Spans under 6m take no samples, so
            // needed stays 0.
            for (float s = 3f; s <= span - 3f; s += 2f)
            {
                Vector2 p = Vector2.Lerp(p0, p1, s / span);
                float deck = Mathf.Lerp(a, b, s / span);
                needed = Mathf.Max(needed, (Base(p.x, p.y) + DeckOverGround) - deck);
            }

            // Both ends rise by the same amount, so the slope is kept, but each stops at its bank
            // plus 3m. Where that cap is reached, the deck can still sit below the ground it was
            // meant to clear.
            if (needed > 0f) { a = Mathf.Min(a + needed, h0 + 3f); b = Mathf.Min(b + needed, h1 + 3f); }
        }

        // The deck's height at a distance along the route.
        public static float DeckAt(Road r, float along)
        {
            DeckEnds(r, out float a, out float b);
            return Mathf.Lerp(a, b, r.Length > 0.01f ? Mathf.Clamp01(along / r.Length) : 0f);
        }

        // ----------------------------------------------------------- scenery under them -

        // A bridge deck's footprint on the ground plane, with the deck's height at each end.
        public sealed class Foot
        {
            public Vector2 A, Dir;
            public float Len, Half;
            public float MinX, MaxX, MinZ, MaxZ;
            public float DeckA, DeckB;
            public bool Under(float x, float z, out float top)
            {
                top = 0f;
                if (x < MinX || x > MaxX || z < MinZ || z > MaxZ) { return false; }
                Vector2 rel = new Vector2(x, z) - A;
                float along = Vector2.Dot(rel, Dir);
                float across = Mathf.Abs(rel.x * -Dir.y + rel.y * Dir.x);
                // Points up to 1.5m past either end and 1m beyond Half to either side still count
                // as under the deck.
                if (along < -1.5f || along > Len + 1.5f || across > Half + 1f) { return false; }
                top = Mathf.Lerp(DeckA, DeckB, Mathf.Clamp01(along / Len));
                return true;
            }
            // How deep inside the footprint a point is; negative outside it.
            public float Inside(float x, float z)
            {
                Vector2 rel = new Vector2(x, z) - A;
                float along = Vector2.Dot(rel, Dir);
                float across = Mathf.Abs(rel.x * -Dir.y + rel.y * Dir.x);
                // Depth is the distance to the nearest edge. The ends get 1m of slack, the sides
                // none.
                return Mathf.Min(Mathf.Min(along + 1f, Len + 1f - along), Half - across);
            }
        }

        // Footprints of every bridge in the graph, cached per graph.
        public static List<Foot> Footprints(RoadGraph g)
        {
            // The cache is keyed by graph reference, so a rebuilt graph is measured again. A null
            // graph is cached as an empty list.
            if (_feet != null && ReferenceEquals(_feetFor, g)) { return _feet; }
            _feetFor = g;
            _feet = new List<Foot>();
            if (g == null) { return _feet; }
            foreach (var road in g.Roads)
            {
                if (!road.Bridge || road.Count < 2) { continue; }
                Vector2 a = road.At(0), b = road.At(road.Count - 1);
                float len = Vector2.Distance(a, b);
                if (len < 0.5f) { continue; }
                // The footprint is the straight line from the first to the last point, and ignores
                // any bends between. Example: width 4 gives Half = 3.45.
                var f = new Foot { A = a, Dir = (b - a) / len, Len = len, Half = (road.Width + 0.5f) * 0.5f + 1.2f };
                // The box is padded by Half plus 3m, wider than Under's own tolerance, so the
                // quick reject never drops a point Under would accept.
                f.MinX = Mathf.Min(a.x, b.x) - f.Half - 3f; f.MaxX = Mathf.Max(a.x, b.x) + f.Half + 3f;
                f.MinZ = Mathf.Min(a.y, b.y) - f.Half - 3f; f.MaxZ = Mathf.Max(a.y, b.y) + f.Half + 3f;
                DeckEnds(road, out f.DeckA, out f.DeckB);
                _feet.Add(f);
            }
            return _feet;
        }

        private sealed class Built { public Road Road; public Vector2 Mid; public GameObject Root; public bool Pier; public int End; public int Pieces; }
        private static readonly List<Built> All = new List<Built>();

        private sealed class Fit
        {
            public string Name;
            public Vector3 Min, Max;
            public Vector3 Size => Max - Min;
            public Vector3 Center => (Min + Max) * 0.5f;
        }
        private static readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>();

        // Rebuilds the list of runs whenever the road graph changes: one per bridge, and one pier
        // at each end of a ferry route.
        private static void Ensure()
        {
            RoadGraph g = RoadNet.Graph;
            // Runs are rebuilt only when RoadNet hands out a different graph object. Changes made
            // inside the same graph go unseen.
            if (ReferenceEquals(g, _for)) { return; }
            Clear();
            _for = g;
            if (g == null) { return; }
            foreach (var road in g.Roads)
            {
                if (road.Bridge && road.Count >= 2)
                {
                    // Mid is what the distance to the player is measured from. For piers it is the
                    // route's end point itself.
                    All.Add(new Built { Road = road, Mid = road.PointAt(road.Length * 0.5f) });
                }
                // Ferry routes need at least four points before they get piers.
                if (road.Ferry && road.Count >= 4)
                {
                    All.Add(new Built { Road = road, Mid = road.At(0), Pier = true, End = 0 });
                    All.Add(new Built { Road = road, Mid = road.At(road.Count - 1), Pier = true, End = 1 });
                }
            }
        }

        private static void Clear()
        {
            foreach (var b in All) { if (b.Root != null) { Object.Destroy(b.Root); } }
            All.Clear();
        }

        public static void Tick()
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || Player.m_localPlayer == null
                || ZoneSystem.instance == null) { if (ZNet.instance == null) { Clear(); } return; }
            if (Time.time < _next) { return; }
            // Runs are checked at most once a second.
            _next = Time.time + 1f;

            Ensure();
            Vector3 me = Player.m_localPlayer.transform.position;
            // Runs are built when the player comes near and both ends' zones are loaded, and
            // dropped again once the player is far away.
            foreach (var b in All)
            {
                float d = Vector2.Distance(b.Mid, new Vector2(me.x, me.z));
                // Building at 220m and dropping only past 320m leaves a band where a run keeps its
                // current state, so it doesn't flicker at one edge.
                if (b.Root != null && d > DropRange) { Object.Destroy(b.Root); b.Root = null; }
                else if (b.Root == null && d <= SpawnRange)
                {
                    Vector2 w0 = b.Pier ? b.Mid : b.Road.At(0);
                    Vector2 w1 = b.Pier ? b.Mid : b.Road.At(b.Road.Count - 1);
                    // Nothing is built until both ends' zones are loaded. A pier passes its single
                    // end point for both checks.
                    if (!ZoneSystem.instance.IsZoneLoaded(new Vector3(w0.x, 0f, w0.y))
                        || !ZoneSystem.instance.IsZoneLoaded(new Vector3(w1.x, 0f, w1.y))) { continue; }
                    b.Root = b.Pier ? MakePier(b) : MakeBridge(b);
                }
            }
        }

        // Measures the first piece of a chain that can be spawned, from the union of its
        // renderers' bounds, and caches the result per chain.
        private static Fit FitOf(string chain)
        {
            if (Fits.TryGetValue(chain, out var known)) { return known; }
            foreach (string name in chain.Split('|'))
            {
                if (LocalPrefab.Find(name) == null) { continue; }
                // Measured far below the map, out of sight.
                Vector3 park = new Vector3(0f, -5000f, 0f);
                GameObject probe = LocalPrefab.Spawn(name, park, Quaternion.identity, null);
                if (probe == null) { continue; }
                Bounds? u = null;
                foreach (var rend in probe.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend is ParticleSystemRenderer) { continue; } // particles are not part of the shape
                    if (u == null) { u = rend.bounds; }
                    else { Bounds grown = u.Value; grown.Encapsulate(rend.bounds); u = grown; }
                }
                Object.Destroy(probe);
                if (u == null) { continue; }
                // Subtracting the park point gives bounds relative to the piece's pivot at
                // identity rotation and original scale, which PutC and Post rely on.
                known = new Fit { Name = name, Min = u.Value.min - park, Max = u.Value.max - park };
                break;
            }
            // A chain with no measurable piece is recorded as null, so every caller skips it.
            Fits[chain] = known;
            return known;
        }

        private static GameObject Put(Transform parent, Fit f, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            GameObject p = LocalPrefab.Spawn(f.Name, pos, rot, null);
            if (p == null) { return null; }
            p.transform.localScale = Vector3.Scale(p.transform.localScale, scale);
            // World pose is kept on parenting, so the root's own position never shifts a piece.
            p.transform.SetParent(parent, true);
            return p;
        }

        // Put, placing the piece so that its measured centre lands on the given point.
        private static GameObject PutC(Transform parent, Fit f, Vector3 center, Quaternion rot, Vector3 scale) =>
            Put(parent, f, center - rot * Vector3.Scale(scale, f.Center), rot, scale);

        // A piece laid along a direction, turned when its long axis is X.
        private static Quaternion Along(Fit f, Vector2 dir, float slope)
        {
            Quaternion flatDir = Quaternion.LookRotation(new Vector3(dir.x, slope, dir.y).normalized, Vector3.up);
            return f.Size.x > f.Size.z * 1.2f ? flatDir * Quaternion.Euler(0f, -90f, 0f) : flatDir;
        }

        // A post stacked from bottom to top, the last piece shortened to fit; at most 12 pieces.
        private static int Post(Transform parent, Fit f, Vector2 at, float bottom, float top)
        {
            if (f == null || top <= bottom + 0.05f) { return 0; }
            // Pieces shorter than 0.3m are treated as 0.3m, which keeps the loop from taking tiny
            // steps.
            float one = Mathf.Max(0.3f, f.Size.y);
            int n = 0;
            for (float c = bottom; c < top - 0.05f && n < 12; n++)
            {
                float h = Mathf.Min(one, top - c);
                // Subtracting the centre puts the post's axis on the given point. Scaling Min.y by
                // the same factor as the height keeps each piece's bottom at c. Example: from 30
                // to 33.5 with 2m pieces gives a 2m piece at 30 and a piece scaled 0.75 at 32.
                Put(parent, f, new Vector3(at.x - f.Center.x, c - f.Min.y * (h / one), at.y - f.Center.z),
                    Quaternion.identity, new Vector3(1f, h / one, 1f));
                c += one;
            }
            return n;
        }

        // The deck from fitted tiles laid out by BridgeGeometry. Each tile's own colliders are
        // replaced by one box collider on the camp solids layer; with rails, the rail posts, the
        // water posts and the rail beams follow. Returns the number of pieces placed.
        private static int Deck(Transform root, Vector2 a, float ha, Vector2 b, float hb, float width, bool rails)
        {
            Fit deck = FitOf(DeckChain);
            Fit post = FitOf(PostChain);
            Fit railPost = FitOf(RailPostChain);
            Fit rail = FitOf(RailChain);
            // Only the deck piece is required. Posts and rails are each left out when their chain
            // has no measurable piece.
            if (deck == null) { return 0; }
            float span = Vector2.Distance(a, b);
            if (span < 0.5f) { return 0; }
            Vector2 dir = (b - a) / span;
            Vector2 side = new Vector2(-dir.y, dir.x);
            BridgeGeometry.Layout lay = BridgeGeometry.Compute(span, width, ha, hb, deck.Size.x, deck.Size.y, deck.Size.z,
                PostEvery, RailHeight, (s, o) =>
                {
                    Vector2 q = a + dir * s + side * o;
                    return Base(q.x, q.y);
                });

            float slope = lay.Slope;
            float k3 = lay.K3;
            Quaternion frame = Quaternion.LookRotation(new Vector3(dir.x, slope, dir.y).normalized, Vector3.up);
            Vector3 origin = new Vector3(a.x, ha, a.y);
            Quaternion tileRot = frame * (lay.XLong ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity);
            int count = 0;
            float thick = Mathf.Max(0.2f, deck.Size.y);
            int layer = CampSolids.Layer;
            foreach (BridgeGeometry.Tile t in lay.Tiles)
            {
                Vector3 scale = Vector3.Scale(Overlap, lay.XLong
                    ? new Vector3(t.StepAlong / deck.Size.x, 1f, t.StepAcross / deck.Size.z)
                    : new Vector3(t.StepAcross / deck.Size.x, 1f, t.StepAlong / deck.Size.z));
                // The tile's centre goes half a tile below the deck line, so its top surface lies
                // on the deck height.
                GameObject tile = PutC(root, deck, origin + frame * new Vector3(t.U, -deck.Size.y * 0.5f, t.V), tileRot, scale);
                if (tile != null)
                {
                    // The tiles stay only as visuals. Walking is carried by the single box added
                    // below, which covers the tile's whole step.
                    foreach (Collider col in tile.GetComponentsInChildren<Collider>(true)) { Object.Destroy(col); }
                }
                // Pieces go on the camp solids layer, or on the default layer when that layer is
                // not found.
                GameObject box = new GameObject("deck") { layer = layer >= 0 ? layer : 0 };
                box.transform.SetParent(root, false);
                box.transform.SetPositionAndRotation(origin + frame * new Vector3(t.U, -thick * 0.5f, t.V), frame);
                // Grown by the same 0.6% as the tiles, so neighbouring boxes overlap and leave no
                // seam to fall through.
                box.AddComponent<BoxCollider>().size = new Vector3(t.StepAcross * 1.006f, thick, t.StepAlong * 1.006f);
                count++;
            }
            if (!rails || railPost == null) { return count; }

            Quaternion railRot = frame * (rail != null && rail.Size.x > rail.Size.z * 1.2f ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity);
            foreach (BridgeGeometry.Post p in lay.RailPosts)
            {
                count += Post(root, railPost, a + dir * p.S + side * p.O, p.Y0, p.Y1);
            }
            if (post != null)
            {
                foreach (BridgeGeometry.Post p in lay.WaterPosts)
                {
                    count += Post(root, post, a + dir * p.S + side * p.O, p.Y0, p.Y1);
                }
            }
            if (rail != null)
            {
                foreach (BridgeGeometry.Beam beam in lay.Beams)
                {
                    Vector2 at = a + dir * beam.Mid + side * beam.O;
                    float len = Mathf.Max(0.3f, Mathf.Max(rail.Size.x, rail.Size.z));
                    Vector3 stretch = rail.Size.x > rail.Size.z * 1.2f
                        ? new Vector3((lay.Step * k3 + 0.04f) / len, 1f, 1f)
                        : new Vector3(1f, 1f, (lay.Step * k3 + 0.04f) / len);
                    // The beam's bottom sits on beam.Bottom. It is stretched along its long axis
                    // to lay.Step times K3 plus 4cm.
                    PutC(root, rail, new Vector3(at.x, beam.Bottom + rail.Size.y * 0.5f, at.y), railRot, stretch);
                    count++;
                }
            }
            return count;
        }

        private static GameObject MakeBridge(Built b)
        {
            Road road = b.Road;
            DeckEnds(road, out float ha, out float hb);
            GameObject root = new GameObject("ValheimMMO_RoadBridge");
            Vector2 start = road.At(0);
            Vector2 end = road.At(road.Count - 1);
            root.transform.position = new Vector3(b.Mid.x, (ha + hb) * 0.5f, b.Mid.y);
            // The width matches the one Footprints uses, so the footprint lines up with the built
            // deck.
            b.Pieces = Deck(root.transform, start, ha, end, hb, road.Width + 0.5f, true);
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                col.gameObject.AddComponent<RoadHover>().Text = "Bridge";
            }
            return root;
        }

        // A level pier from the route's end out towards its next point, over the water.
        private static GameObject MakePier(Built b)
        {
            Road road = b.Road;
            Vector2 shore = b.End == 0 ? road.At(0) : road.At(road.Count - 1);
            Vector2 next = b.End == 0 ? road.At(1) : road.At(road.Count - 2);
            // If the next point sits on the shore, dir is zero, the span comes out under 0.5m and
            // Deck places nothing.
            Vector2 dir = (next - shore).normalized;
            // The pier stops 6m short of the next point and is kept between 4m and PierLength.
            // Example: a next point 10m away gives 4m, one 30m away gives 12m.
            float len = Mathf.Clamp(Vector2.Distance(shore, next) - 6f, 4f, PierLength);
            // The pier is level: just above its bank, or 1m over the water, whichever is higher.
            float h = Mathf.Max(Base(shore.x, shore.y) + 0.05f, Water + 1f);
            GameObject root = new GameObject("ValheimMMO_FerryPier");
            root.transform.position = new Vector3(shore.x, h, shore.y);
            b.Pieces = Deck(root.transform, shore, h, shore + dir * len, h, PierWidth, true);
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                col.gameObject.AddComponent<RoadHover>().Text = "Ferry pier";
            }
            return root;
        }

        // ---- debug surface ------------------------------------------------------------

        // Casts rays down through a standing bridge's deck and compares what they hit with the
        // deck height worked out here.
        public static object DeckRays(int index, int alongN, int acrossN)
        {
            // The index counts bridges only, in build-list order, with piers left out.
            List<Built> bridges = All.Where(b => !b.Pier).ToList();
            if (index < 0 || index >= bridges.Count) { return new { error = "no such bridge", bridges = bridges.Count }; }
            Built built = bridges[index];
            if (built.Root == null) { return new { error = "not standing (go near it)", bridges = bridges.Count }; }

            Road road = built.Road;
            DeckEnds(road, out float ha, out float hb);
            Vector2 p0 = road.At(0);
            Vector2 p1 = road.At(road.Count - 1);
            float span = Vector2.Distance(p0, p1);
            Vector2 dir = (p1 - p0) / Mathf.Max(0.01f, span);
            Vector2 side = new Vector2(-dir.y, dir.x);
            float half = (road.Width + 0.5f) * 0.5f - 0.6f;
            int skip = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "viewblock");
            int misses = 0;
            int off = 0;
            int rays = 0;
            float worst = 0f;
            float minClear = 1e9f;
            var hits = new Dictionary<string, int>();
            var offs = new List<object>();
            for (int i = 1; i <= alongN; i++)
            {
                for (int j = 0; j < acrossN; j++)
                {
                    // Samples never reach t = 0 or 1, so the bank ends are never tested. Across,
                    // they stay 0.6m inside the deck edge.
                    float t = (float)i / (alongN + 1);
                    float o = acrossN == 1 ? 0f : Mathf.Lerp(-half, half, (float)j / (acrossN - 1));
                    Vector2 p = p0 + dir * (span * t) + side * o;
                    float deck = Mathf.Lerp(ha, hb, t);
                    rays++;
                    // The ray starts 2m above the expected deck and reaches 4m below it, skipping
                    // characters and triggers.
                    if (!Physics.Raycast(new Vector3(p.x, deck + 2f, p.y), Vector3.down, out RaycastHit hit, 6f, ~skip, QueryTriggerInteraction.Ignore))
                    {
                        misses++;
                    }
                    else
                    {
                        float err = Mathf.Abs(hit.point.y - deck);
                        string key = hit.collider.name + "@" + LayerMask.LayerToName(hit.collider.gameObject.layer)
                            + (err > 0.15f ? (hit.point.y > deck ? " above" : " below") : " ok");
                        hits[key] = hits.TryGetValue(key, out int seen) ? seen + 1 : 1;
                        worst = Mathf.Max(worst, err);
                        if (err > 0.15f)
                        {
                            off++;
                            Foot foot = Footprints(RoadNet.Graph).FirstOrDefault(q => q.Under(p.x, p.y, out _));
                            Heightmap.GetHeight(new Vector3(p.x, 0f, p.y), out float ground);
                            offs.Add(new { along = t, across = o, deck, hit = hit.point.y, ground, underFoot = foot != null, feet = Footprints(RoadNet.Graph).Count });
                        }
                        if (i > 0 && t > 0.1f && t < 0.9f)
                        {
                            minClear = Mathf.Min(minClear, deck - Base(p.x, p.y));
                        }
                    }
                }
            }
            return new { rays, misses, off, worst, hits, offs, minClear, bridges = bridges.Count, deckA = ha, deckB = hb, midX = built.Mid.x, midZ = built.Mid.y };
        }

        // The count and ends of every run this client knows of.
        public static object State()
        {
            // Runs the rebuild first, so the report follows the current graph even between ticks.
            Ensure();
            float water = Water;
            return new
            {
                bridges = All.Count(b => !b.Pier),
                piers = All.Count(b => b.Pier),
                runs = All.Select(b =>
                {
                    float a = 0f;
                    float c = 0f;
                    // Piers report zero for deck and bank heights.
                    if (!b.Pier) { DeckEnds(b.Road, out a, out c); }
                    return new
                    {
                        pier = b.Pier,
                        x = b.Mid.x,
                        z = b.Mid.y,
                        length = b.Pier ? Mathf.Clamp(Vector2.Distance(b.Mid, b.End == 0 ? b.Road.At(1) : b.Road.At(b.Road.Count - 2)) - 6f, 4f, PierLength) : b.Road.Length,
                        standing = b.Root != null,
                        pieces = b.Pieces,
                        deckA = a,
                        deckB = c,
                        bankA = b.Pier ? 0f : Base(b.Road.At(0).x, b.Road.At(0).y),
                        bankB = b.Pier ? 0f : Base(b.Road.At(b.Road.Count - 1).x, b.Road.At(b.Road.Count - 1).y),
                        water
                    };
                }).ToArray()
            };
        }
    }
}
