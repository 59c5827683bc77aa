using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace ValheimMMO.World.Builds
{
    /// <summary>
    /// The camp's own collision, straight from the plan.
    ///
    /// Everything the camp builder stands up gets one matching box collider per
    /// piece -- walls, gate, towers, buildings, stakes, the solid stations -- on
    /// the static_solid layer, and the navmesh tiles in reach are marked for a
    /// rebuild so they include them. The volumes are recomputed from
    /// CampBuild.Footprints, the plan's palisade and the station pieces; a box
    /// over a guard post, an NPC spot or a gate opening is left out.
    /// </summary>
    public static class CampSolids
    {
        static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();

        /// <summary>The longest piece a wall arc is cut into.</summary>
        public const float MaxChord = 8f;

        /// <summary>
        /// How far every box reaches below its ground level.
        /// </summary>
        public const float Sink = 1.5f;
        /// <summary>
        /// Exceeding it only turns the log line into a warning.
        /// </summary>
        public const int Budget = 400;
        public const string LayerName = "static_solid";

        /// <summary>
        /// -2 means "not looked up yet". NameToLayer returns -1 for a missing layer, and that
        /// result is cached too, so the lookup is never repeated.
        /// </summary>
        static int _layer = -2;

        /// <summary>"static_solid" if that layer exists, else "piece", else -1.</summary>
        public static int Layer
        {
            get
            {
                if (_layer == -2)
                {
                    _layer = LayerMask.NameToLayer(LayerName);
                    if (_layer < 0) _layer = LayerMask.NameToLayer("piece");
                }
                return _layer;
            }
        }

        /// <summary>Whether the navmesh's layer mask covers Layer.</summary>
        public static bool LayerInNavmesh
        {
            get
            {
                // Layer is checked to be non-negative before the shift, so the -1 "no layer"
                // result never becomes a bit mask.
                return Pathfinding.instance != null && Layer >= 0
                    && (Pathfinding.instance.m_layers.value & (1 << Layer)) != 0;
            }
        }

        public static void Tick()
        {
            ZNet net = ZNet.instance;
            // On a client or before the scene is up, every collider is destroyed and every entry
            // forgotten. Unlike Despawn, ClearAll marks no navmesh tiles.
            if (net == null || !net.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                if (Entries.Count > 0) ClearAll();
                return;
            }
            // Runs at most once a second.
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            bool dedi = net.IsDedicated();
            // Only a listen host pulls in the sites near its peers; a dedicated server relies on
            // AllSites as it stands.
            if (!dedi) ExpandNearPeers(net);

            HashSet<string> live = new HashSet<string>();
            // The loop runs over a copy, so AllSites can change while it runs without breaking the
            // enumeration.
            foreach (CampBuilder.State st in CampBuilder.AllSites.ToList())
            {
                if (st?.Camp == null || st.Build == null) continue;
                string id = st.Camp.Id;
                live.Add(id);

                Entry e;
                Entries.TryGetValue(id, out e);
                // If the site or its build was replaced, the boxes came from a stale plan, so the
                // Entry is dropped and a fresh one recomputes them.
                if (e != null && (e.St != st || e.Build != st.Build)) { Despawn(e); Entries.Remove(id); e = null; }

                // A listen host's solids are theirs alone -- a Wanted camp gets none there.
                bool want = ZoneSystem.instance.IsZoneLoaded(st.Camp.Position) && (dedi || !st.Wanted);
                // When the site is not wanted, the Entry and its computed boxes are kept and only
                // the colliders go; a later respawn reuses them.
                if (want)
                {
                    if (e == null) Entries[id] = e = new Entry { St = st, Build = st.Build };
                    // Spawned by zone load; who acts on the camp is not part of the solids.
                    if (e.Root == null) Spawn(e);
                }
                else if (e != null && e.Root != null) Despawn(e);
            }
            // Sites that left AllSites are despawned and forgotten. The keys are copied first,
            // because removing from a Dictionary while enumerating it throws.
            foreach (string id in Entries.Keys.Where(k => !live.Contains(k)).ToList()) { Despawn(Entries[id]); Entries.Remove(id); }
        }

        static float _next;

        /// <summary>Pulls in the site of every planned camp within 260m of a ready peer.</summary>
        static void ExpandNearPeers(ZNet net)
        {
            List<Vector3> peers = net.GetPeers().Where(p => p.IsReady()).Select(p => p.GetRefPos()).ToList();
            if (peers.Count == 0) return;
            // The 260m is measured in the plane; height is ignored.
            foreach (Camps.Camp camp in Camps.All)
                if (CampBuilder.HasPlan(camp.Id) && peers.Any(p => Utils.DistanceXZ(p, camp.Position) < 260f))
                    CampBuilder.Get(camp);
        }

        static void ClearAll()
        {
            foreach (Entry e in Entries.Values)
                if (e.Root != null) UnityEngine.Object.Destroy(e.Root);
            Entries.Clear();
        }

        static void Spawn(Entry e)
        {
            // Boxes are computed only once per Entry and reused on every respawn, and Dropped is
            // filled only then. Reach is the farthest box centre from the origin in the plane plus
            // that box's half diagonal; a box 20m out with Half 4 x 0.5 gives about 24.03.
            if (e.Boxes == null) { e.Boxes = Compute(e.St, e.Dropped); e.Reach = e.Boxes.Count == 0 ? 0f :
                e.Boxes.Max(b => Utils.DistanceXZ(b.Center, e.Build.Origin) + b.Radius); }

            GameObject go = new GameObject("ValheimMMO_CampSolids_" + e.St.Camp.Id);
            int layer = Layer;
            foreach (Box b in e.Boxes)
            {
                GameObject o = new GameObject(b.Kind + ":" + b.Id) { layer = layer };
                o.transform.SetParent(go.transform, false);
                o.transform.SetPositionAndRotation(b.Center, Quaternion.Euler(0f, b.Yaw, 0f));
                BoxCollider c = o.AddComponent<BoxCollider>();
                // BoxCollider.size is the full extent, hence Half doubled; rotation is about the
                // vertical only.
                c.size = b.Half * 2f;
            }
            e.Root = go;
            e.SpawnedAt = Time.time;
            e.Made++;
            // Tiles are marked only after the colliders exist, so a rebuild sees them.
            e.DirtyTiles = MarkNavmeshDirty(e.Build.Origin, e.Reach);

            // Logged once per Entry, not on every respawn.
            if (!e.Logged)
            {
                e.Logged = true;
                string kinds = string.Join(", ", e.Boxes.GroupBy(b => b.Kind).OrderBy(g => g.Key)
                    .Select(g => g.Key + " " + g.Count()).ToArray());
                string line = string.Format("Camp solids: {0} ({1}): {2} boxes ({3}) on layer {4}",
                        e.St.Camp.Name, e.St.Camp.Id, e.Boxes.Count, kinds, LayerMask.LayerToName(layer))
                    + string.Format("{0}, {1} navmesh tiles to rebuild",
                        LayerInNavmesh ? "" : " (NOT in the navmesh's layers)", e.DirtyTiles)
                    + (e.Dropped.Count > 0 ? "; dropped: " + string.Join(", ", e.Dropped.ToArray()) : "");
                // Going over Budget (400) only turns the log line into a warning; every box is
                // still spawned.
                if (e.Boxes.Count > Budget || e.Dropped.Count > 0)
                    Plugin.Log.LogWarning(line + (e.Boxes.Count > Budget ? string.Format(" (over the budget of {0})", Budget) : ""));
                else
                    Plugin.Log.LogInfo(line);
            }
        }

        static void Despawn(Entry e)
        {
            if (e.Root == null) return;
            UnityEngine.Object.Destroy(e.Root);
            e.Root = null;
            // The same Reach is marked again so the navmesh drops the removed boxes.
            MarkNavmeshDirty(e.Build.Origin, e.Reach);
        }

        /// <summary>Back-dates the build time of every navmesh tile whose centre lies
        /// within the camp's reach plus half a tile and 2m, so the next rebuild picks the
        /// boxes up. Reads Pathfinding.m_tiles and the nested Tile.m_center /
        /// Tile.m_buildTime reflectively. Returns the number of tiles marked.</summary>
        public static int MarkNavmeshDirty(Vector3 center, float reach)
        {
            Pathfinding p = Pathfinding.instance;
            if (p == null) return 0;
            try
            {
                if (_tiles == null) _tiles = AccessTools.Field(typeof(Pathfinding), "m_tiles");
                System.Collections.IDictionary dict = _tiles?.GetValue(p) as System.Collections.IDictionary;
                if (dict == null) return 0;
                // Example: reach 30 and an m_tileSize of 64 give r = 30 + 32 + 2 = 64.
                float r = reach + p.m_tileSize * 0.5f + 2f;
                int n = 0;
                foreach (object tile in dict.Values)
                {
                    if (tile == null) continue;
                    // The field lookups use the runtime type of the first non-null tile and are
                    // then cached in statics for every later call.
                    if (_tileCenter == null) { _tileCenter = AccessTools.Field(tile.GetType(), "m_center"); _tileBuilt = AccessTools.Field(tile.GetType(), "m_buildTime");
                        // If either field is missing, nothing is marked and the lookup is tried
                        // again on the next call, since _tileCenter stays null.
                        if (_tileCenter == null || _tileBuilt == null) return 0; }
                    Vector3 tc = (Vector3)_tileCenter.GetValue(tile);
                    // This is a square test on X and Z, not a circle; a tile counts when its
                    // centre is within r on both axes.
                    if (Mathf.Abs(tc.x - center.x) > r || Mathf.Abs(tc.z - center.z) > r) continue;
                    // Setting the build time to -1000, far before Unity's Time.time can reach,
                    // makes the tile read as out of date, so the next navmesh pass rebuilds it
                    // with the boxes in or out.
                    _tileBuilt.SetValue(tile, -1000f);
                    n++;
                }
                return n;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Camp solids: can't mark the navmesh: " + ex.Message); return 0; }
        }

        static FieldInfo _tiles, _tileCenter, _tileBuilt;

        /// <summary>The boxes actually being held for a camp, or null if none.</summary>
        public static bool IsActive(string campId) { Entry e; return campId != null && Entries.TryGetValue(campId, out e) && e.Root != null; }
        /// <summary>
        /// This returns the Entry's own list, so changes made by a caller change the held set.
        /// </summary>
        public static List<Box> Active(string campId) { Entry e; return campId != null && Entries.TryGetValue(campId, out e) && e.Root != null ? e.Boxes : null; }

        /// <summary>What Compute would hold for a site right now (null if it is not
        /// built) -- the computed set if there is one, else a fresh one; for the report.</summary>
        public static List<Box> Planned(string campId, out List<string> dropped)
        {
            dropped = new List<string>();
            Entry e;
            // Here dropped is replaced by the Entry's own list, and the one allocated above is
            // discarded.
            if (campId != null && Entries.TryGetValue(campId, out e) && e.Boxes != null) { dropped = e.Dropped; return e.Boxes; }
            CampBuilder.State st = CampBuilder.AllSites.FirstOrDefault(s => s.Camp != null && s.Camp.Id == campId);
            if (st?.Build == null) return null;
            // A fresh computation here is not stored in Entries.
            return Compute(st, dropped);
        }

        /// <summary>Whether the segment a-b crosses any held box of the camp.
        /// <paramref name="margin"/> shrinks the box in the plane only; height
        /// is ignored.</summary>
        public static bool Blocks(string campId, Vector3 a, Vector3 b, float margin = 0.1f)
        {
            List<Box> boxes = Active(campId);
            if (boxes == null) return false;
            foreach (Box x in boxes) if (x.Crosses(a, b, margin)) return true;
            return false;
        }

        /// <summary>The box containing a point (shrunk by margin), any held camp.</summary>
        public static Box Inside(Vector3 p, float margin = 0f)
        {
            foreach (Entry e in Entries.Values)
            {
                // Camps farther than Reach + 1m from their origin are skipped before any box is
                // tested; height is ignored throughout.
                if (e.Root == null || e.Boxes == null || Utils.DistanceXZ(p, e.Build.Origin) > e.Reach + 1f) continue;
                foreach (Box b in e.Boxes) if (b.Contains(p, margin)) return b;
            }
            return null;
        }

        /// <summary>Whether a collider is one of the held camp boxes.</summary>
        public static bool Solid(Collider c)
            => c != null && Entries.Values.Any(e => e.Root != null && c.transform.IsChildOf(e.Root.transform));

        /// <summary>The held box a point lies inside (shrunk by m), as "kind id", where a body
        /// would be pushed out; null when the point is clear.</summary>
        public static string Unstable(Vector3 p, float m = 0f)
        {
            Box b = Inside(p, m);
            return b == null ? null : b.Kind + " " + b.Id;
        }

        /// <summary>Live status: every tracked site, its box count and the rebuild it queued.</summary>
        public static object Report(string onlyCamp)
        {
            return Entries.Values.Where(e => onlyCamp == null || e.St.Camp.Id == onlyCamp)
                .Select(e => new
                {
                    camp = e.St.Camp.Id,
                    name = e.St.Camp.Name,
                    held = e.Root != null,
                    boxes = e.Boxes == null ? 0 : e.Boxes.Count,
                    colliders = e.Root == null ? 0 : e.Root.GetComponentsInChildren<BoxCollider>().Length,
                    by_kind = e.Boxes == null ? null : e.Boxes.GroupBy(b => b.Kind).ToDictionary(g => g.Key, g => g.Count()),
                    made = e.Made,
                    tiles = e.DirtyTiles,
                    age = e.Root == null ? -1f : Mathf.Round(Time.time - e.SpawnedAt),
                    reach = Mathf.Round(e.Reach),
                    dropped = e.Dropped,
                })
                .ToList();
        }

        // --- the volumes, recomputed from the plan --------------------------------

        /// <summary>Boxes for whatever part of the plan is actually standing. A box over
        /// a guard post, an NPC spot or a gate opening is dropped and named in
        /// <paramref name="dropped"/>.</summary>
        public static List<Box> Compute(CampBuilder.State st, List<string> dropped)
        {
            List<Box> list = new List<Box>();
            CampBuild cb = st.Build;
            TownPlan plan = CampBuilder.Plan(st.Camp.Id);
            Theme campTheme = Theme.Get(cb.Theme);
            int times = plan?.buildings?.Count ?? 0;
            PalisadeDef pal = plan?.palisade;

            for (int i = 0; i < cb.Footprints.Count; i++)
            {
                Footprint fp = cb.Footprints[i];
                if (!string.IsNullOrEmpty(fp.NotKey)) continue;            // decided against
                // The first `times` footprints pair with plan.buildings by index; the ones after
                // them can only become towers or gates.
                if (i < times) Building(list, cb, fp, plan.buildings[i], campTheme);   // plan.buildings[i] <-> Footprints[i]
                else if (fp.Type == "tower") Tower(list, cb, fp, campTheme.Stone, campTheme.Stone ? 4 : 3);
                else if (fp.Type == "gate" && pal != null) Gate(list, fp, campTheme, pal);
            }
            if (pal != null) Wall(list, cb, pal, campTheme);
            Stations(list, cb);

            // --- whatever covers a guard post, an NPC spot or a gate opening, stripped back out
            List<Box> kept = new List<Box>();
            int posts = GuardServer.GuardsOf(st.Camp);
            // Only the first as many post footprints as the camp has guards are kept clear; zero
            // guards protect none.
            List<Footprint> pivots = cb.Footprints.Where(f => f.Type == "post").Take(posts).ToList();
            List<Footprint> doors = cb.Footprints.Where(f => f.Type == "gate").ToList();
            float gapHalf = pal != null ? pal.gateWidth * 0.5f : 0f;
            foreach (Box b in list)
            {
                string why = null;
                // A negative margin grows the box, so a post within 0.5m outside its edge also
                // drops it.
                Footprint fp = pivots.FirstOrDefault(f => b.Contains(f.Center, -0.5f));
                if (fp != null) why = fp.Id;
                // NPC spots are only checked when no post matched, with 0.4m of growth.
                NpcSpot ns = why == null ? cb.Spots.FirstOrDefault(s => b.Contains(s.Pos, -0.4f)) : null;
                if (ns != null) why = "spot " + (ns.Id ?? (ns.Role + ns.Index));
                if (why == null)
                    foreach (Footprint g in doors)
                    {
                        Quaternion qg = Quaternion.Euler(0f, g.Yaw, 0f);
                        Vector3 across = qg * Vector3.right, inward = qg * Vector3.forward;
                        // Each probe line runs 4m either side of the gate centre along its inward
                        // axis.
                        Vector3 lo = g.Center - inward * 4f, hi = g.Center + inward * 4f;
                        bool seam = false;
                        // The probes sit across the gap every 0.5m, starting 0.3m in from each
                        // edge; gateWidth 4 gives u = -1.7, -1.2 ... 1.3. With no palisade,
                        // gapHalf is 0 and no probe runs, so no gate opening strips anything.
                        for (float u = -gapHalf + 0.3f; u <= gapHalf - 0.3f + 0.01f; u += 0.5f)
                            if (b.Crosses(lo + across * u, hi + across * u)) { seam = true; break; }
                        if (seam) { why = g.Id + " opening"; break; }
                    }
                if (why != null) dropped.Add(b.Kind + ":" + b.Id + " (" + why + ")");
                else kept.Add(b);
            }
            return kept;
        }

        // One building's boxes, by its type.

        static void Building(List<Box> list, CampBuild cb, Footprint fp, BuildingDef b, Theme campTheme)
        {
            string type = (b.type ?? "house").ToLowerInvariant();
            Theme th = b.theme != null ? Theme.Get(b.theme) : campTheme;
            float wall = th.Stone ? 0.5f : 0.2f;
            bool drafty = cb.Spots.Any(s => fp.Contains(s.Pos, 0.3f));
            float bottom = fp.Level - Sink, base0 = fp.Level;
            string id = fp.Id;
            switch (type)
            {
                case "site": case "work": return;           // nothing standing yet
                case "hall": case "house":
                    {
                        float hw = Buildings.Even(b.width), hd = b.depth;
                        // A hall with fewer than one row gets two; a house gets at least one.
                        int rows = type == "hall" ? (b.rows < 1 ? 2 : b.rows) : Mathf.Max(1, b.rows);
                        // Example: Level 10, Floor 0.5 and 2 rows give a roof at 15.5.
                        float roof = fp.Level + fp.Floor + rows * 2f + 1f;
                        // When openDoor is unset, halls count as open and houses as closed. A
                        // closed building with an NPC spot inside still gets walls instead of a
                        // solid block.
                        if (!(b.openDoor ?? type == "hall") && !drafty)
                        {
                            // A closed building is one solid box; a plinth widens it by two metres either side.
                            float hs = hw + wall, rf = hd + wall, pu = b.plinth > 0 ? 2f : 0f;
                            Local(list, id, "building", fp, -(hs + pu), hs + pu, -(rf + pu), rf + pu, bottom, roof + 2f);
                        }
                        else Ring(list, id, "building", fp, hw, hd, wall, bottom, roof, true, true, true, true);
                        break;
                    }
                case "shed":
                case "smithy":
                    // Back and sides only, so the front stays open.
                    Ring(list, id, "building", fp, Buildings.Even(b.width), b.depth, wall, bottom, fp.Level + fp.Floor + 3.5f, true, true, false, false);
                    break;
                case "stall":
                    // Back wall only; width is at least 2 and depth at least 1.
                    Ring(list, id, "building", fp, Buildings.Even(Mathf.Max(2, b.width)), Mathf.Max(1, b.depth), wall, bottom, fp.Level + 1.6f, true, false, false, false);
                    break;
                case "tower": Tower(list, cb, fp, th.Stone, b.levels < 1 ? 3 : b.levels); break;
                case "yard":
                    // The fence uses the raw width, not Buildings.Even, and its door half of 2
                    // leaves a 4m opening.
                    Ring(list, id, "fence", fp, b.width, b.depth, 0.2f, bottom, fp.Level + 1.6f, true, true, true, true, 2f);
                    break;
                case "blueprint":
                    // A null blueprint counts as "", and "arch" blueprints get no box.
                    if (drafty || (b.blueprint ?? "").StartsWith("arch")) break;
                    Blueprints.Extents(b.blueprint, out float ex, out float ez);
                    // The box is inset 0.8m on each side, with a half extent of at least 0.5; an
                    // extent of 3 gives 2.2.
                    ex = Mathf.Max(0.5f, ex - 0.8f); ez = Mathf.Max(0.5f, ez - 0.8f);
                    Local(list, id, "building", fp, -ex, ex, -ez, ez, bottom, base0 + 3f);
                    break;
                case "tent":                                 // back and sides; the front stays open
                    {
                        float hw = Buildings.Even(b.width), th2 = Mathf.Max(1, b.depth);
                        Ring(list, id, "building", fp, hw - 0.3f, th2, wall, bottom, base0 + 2.5f, true, true, false, false);
                        break;
                    }
                case "leanto":
                    {
                        float hw = Buildings.Even(b.width);
                        Seg(list, id, "building", fp, new Vector2(-hw, -1f), new Vector2(hw, -1f), wall, bottom, base0 + 2.2f);
                        break;
                    }
                case "trophy": Local(list, id, "building", fp, -2.6f, 2.6f, -2.6f, 2.6f, bottom, base0 + 2f); break;
                case "stockade":
                    {
                        float hw = Buildings.Even(b.width);       // back and one side only
                        // Thickness 0.3; the side wall is on +x only.
                        Seg(list, id, "wall", fp, new Vector2(-hw, -1f), new Vector2(hw, -1f), 0.3f, bottom, base0 + 2f);
                        Seg(list, id, "wall", fp, new Vector2(hw, -1f), new Vector2(hw, 1f), 0.3f, bottom, base0 + 2f);
                        break;
                    }
                case "windbreak":
                    {
                        float hw = Buildings.Even(b.width), hd = Mathf.Max(1, b.depth);
                        Seg(list, id, "building", fp, new Vector2(-hw, -hd), new Vector2(hw, -hd), wall, bottom, base0 + 2.2f);
                        Seg(list, id, "building", fp, new Vector2(-hw, -hd), new Vector2(-hw, 0f), wall, bottom, base0 + 2.2f);
                        Seg(list, id, "building", fp, new Vector2(hw, -hd), new Vector2(hw, 0f), wall, bottom, base0 + 2.2f);
                        break;
                    }
                default:                                     // a unique prop: one box to the placed extents
                    {
                        // A prop with an NPC spot in it gets no box.
                        if (drafty) break;
                        // The rectangle's offset is turned into footprint space by -Yaw, because
                        // Local turns it back by +Yaw.
                        Vector3 rel = fp.RectCenter - fp.Center;
                        Vector3 lc = Quaternion.Euler(0f, -fp.Yaw, 0f) * rel;
                        Local(list, id, "building", fp, lc.x - fp.HalfWidth, lc.x + fp.HalfWidth,
                            lc.z - fp.HalfDepth, lc.z + fp.HalfDepth, bottom, base0 + 5f);
                        break;
                    }
            }
        }

        // Solid crafting stations get one box each, from the measured mesh where there
        // is one, else from this table's half width and height.
        static readonly Dictionary<string, Vector2> StationHalf = new Dictionary<string, Vector2>
        {
            { "blastfurnace", new Vector2(1.1f, 2.6f) }, { "smelter", new Vector2(0.8f, 2.4f) },
            { "charcoal_kiln", new Vector2(1f, 2.2f) }, { "eitrrefinery", new Vector2(1.2f, 2.6f) },
            { "piece_stonecutter", new Vector2(0.8f, 1.2f) }, { "piece_artisanstation", new Vector2(0.9f, 1.4f) },
            { "windmill", new Vector2(1.3f, 4f) },
        };
        static void Stations(List<Box> list, CampBuild cb)
        {
            foreach (PieceSpec p in cb.Pieces)
            {
                if (p == null || p.Prefab == null || !string.IsNullOrEmpty(p.NotKey)) continue;
                Vector2 fall;
                // Only prefabs listed in StationHalf get a box.
                if (!StationHalf.TryGetValue(p.Prefab, out fall)) continue;
                float hw = fall.x, hd = fall.x, cx = 0f, cz = 0f, top = fall.y;
                PieceShape sh = PieceShape.Of(p.Prefab);
                if (sh.Found && sh.MeshMax.x > sh.MeshMin.x && sh.MeshMax.z > sh.MeshMin.z)
                {
                    // The mesh half extent less 0.2m is clamped to 0.4..Sink (1.5m); a mesh 2.4m
                    // wide gives 1.0.
                    hw = Mathf.Clamp((sh.MeshMax.x - sh.MeshMin.x) * 0.5f - 0.2f, 0.4f, Sink);
                    hd = Mathf.Clamp((sh.MeshMax.z - sh.MeshMin.z) * 0.5f - 0.2f, 0.4f, Sink);
                    cx = (sh.MeshMax.x + sh.MeshMin.x) * 0.5f; cz = (sh.MeshMax.z + sh.MeshMin.z) * 0.5f;
                    // The mesh height is used only above 0.5m, and is capped at 5m.
                    if (sh.MeshMax.y > 0.5f) top = Mathf.Min(sh.MeshMax.y, 5f);
                }
                float yaw = p.Rot.eulerAngles.y;
                // The mesh centre offset is turned by the piece's yaw.
                Vector3 m = p.Pos + Quaternion.Euler(0f, yaw, 0f) * new Vector3(cx, 0f, cz);
                float bottom = p.Pos.y - Sink, roof = p.Pos.y + top;
                list.Add(new Box { Id = p.Prefab + (string.IsNullOrEmpty(p.Group) ? "" : "@" + p.Group),
                    Kind = "station", Yaw = yaw, Center = new Vector3(m.x, (bottom + roof) * 0.5f, m.z), Half = new Vector3(hw, (roof - bottom) * 0.5f, hd) });
            }
        }

        // The stone tower: one block, or a ring around the middle when an NPC stands
        // in it. A wooden tower is four corner piles.
        static void Tower(List<Box> list, CampBuild cb, Footprint fp, bool stone, int levels)
        {
            float ground = fp.Level;
            // Example: 3 levels put the top 7.5m above ground.
            float bottom = ground - Sink, roof = ground + levels * 2f + Sink;
            if (stone)
            {
                if (cb.Spots.Any(s => fp.Contains(s.Pos, 0.3f)))
                {
                    Ring(list, fp.Id, "tower", fp, 2f, 2f, 0.5f, bottom, roof, true, true, true, true);
                    return;
                }
                Local(list, fp.Id, "tower", fp, -2.5f, 2.5f, -2.5f, 2.5f, bottom, roof);
                return;
            }
            // Four 0.5m-square piles at ±2m on each axis.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    Local(list, fp.Id, "tower", fp, sx * 2f - 0.25f, sx * 2f + 0.25f, sz * 2f - 0.25f, sz * 2f + 0.25f, bottom, roof);
        }

        // A wooden gate's two posts; a capital-themed stone gate's two pillars
        // flanking the gap. Other stone gates get none.
        static void Gate(List<Box> list, Footprint g, Theme t, PalisadeDef pal)
        {
            float bottom = g.Level - Sink;
            if (!t.Stone)
            {
                Gates.Frame f = Gates.Measure(t, pal);
                float clw = f.PostW * 0.5f + 0.05f;
                // Paired posts reach Pz plus half a post in depth.
                float fw = f.Pair ? f.Pz + f.PostW * 0.5f : f.PostW * 0.5f + 0.05f;
                for (int s = -1; s <= 1; s += 2)       // two posts
                    Local(list, g.Id, "gate", g, s * f.Px - clw, s * f.Px + clw, -fw, fw, bottom, g.Level + f.Top + 0.3f);
                return;
            }
            if (t.Name == null || !t.Name.StartsWith("capital")) return;
            float b = pal.gateWidth * 0.5f;
            PieceShape wall = PieceShape.Of(t.Wall), pillar = PieceShape.Of(t.Pillar);
            float wallThick = wall.Found ? Mathf.Min(wall.MeshMax.z - wall.MeshMin.z, wall.MeshMax.x - wall.MeshMin.x) : 1f;
            // A wall thickness outside 0.1..Sink (1.5m) falls back to 1m; so does the pillar edge.
            if (wallThick < 0.1f || wallThick > Sink) wallThick = 1f;
            float pillarEdge = pillar.Found ? Mathf.Max(pillar.MeshMax.x - pillar.MeshMin.x, pillar.MeshMax.z - pillar.MeshMin.z) : 1f;
            if (pillarEdge < 0.2f || pillarEdge > Sink) pillarEdge = 1f;
            float nz = 2f + wallThick * 0.5f;
            for (int s = -1; s <= 1; s += 2)
            {
                // Each pillar is centred half an edge beyond the gap edge, so it flanks the gap
                // without covering it.
                float px = s * (b + pillarEdge * 0.5f), nzz = nz + pillarEdge * 0.5f;
                Local(list, g.Id, "gate", g, px - pillarEdge * 0.5f, px + pillarEdge * 0.5f,
                    nzz - pillarEdge * 0.5f, nzz + pillarEdge * 0.5f, bottom, g.Level + 6f);
            }
        }

        // --- the enclosure itself --------------------------------------------------

        /// <summary>Wall runs between the gates, cut into pieces along the arc;
        /// then the ring of stakes, if the palisade has one.</summary>
        static void Wall(List<Box> list, CampBuild cb, PalisadeDef pal, Theme t)
        {
            Vector3 o = cb.Origin; TerrainShaper sh = cb.Shaper;
            if (t.Stone)
            {
                PieceShape c = PieceShape.Of(t.Curtain);
                float thick = c.Found ? Mathf.Min(c.MeshMax.x - c.MeshMin.x, c.MeshMax.z - c.MeshMin.z) : 1f;
                if (thick < 0.5f || thick > 3f) thick = 1f;            // an unmeasurable or odd piece
                // Half the gate plus 1m, turned from arc length into degrees; gateWidth 4 on
                // radius 30 gives 3/30 rad, about 5.73°.
                float gap = (pal.gateWidth * 0.5f + 1f) / pal.radius * Mathf.Rad2Deg;
                foreach (float[] a in Arcs(pal, gap))
                    Arc(list, "wall", o, sh, pal.radius, a[0], a[1], thick * 0.5f, -pal.sink, pal.height + 1f);
            }
            else
            {
                PieceShape w = PieceShape.Of(t.Palisade);
                // The height comes from the measured piece only when it is over 1m, else 4m.
                float top = w.Found && w.Size.y > 1f ? w.Size.y : 4f;
                float sz = w.Found ? Mathf.Clamp(Mathf.Min(w.MeshMax.x - w.MeshMin.x, w.MeshMax.z - w.MeshMin.z), 0.3f, 1.2f) : 0.6f;
                Gates.Frame f = Gates.Measure(t, pal);
                foreach (float[] a in TownBuilder.PalisadeArcs(pal, f.Px))
                    Arc(list, "wall", o, sh, pal.radius, a[0], a[1], sz * 0.5f, -pal.sink, top);
            }
            // Stakes ring the wall at their own radius, with gaps at the gates.
            if (pal.stakes > 1f && pal.gates != null)
            {
                float gap = (pal.gateWidth * 0.5f + 3f) / pal.stakes * Mathf.Rad2Deg;
                foreach (float[] a in Arcs(pal, gap))
                    Arc(list, "stakes", o, sh, pal.stakes, a[0], a[1], 0.6f, 0f, 1.6f);
            }
        }

        /// <summary>The compass spans between the gates, each gate cut back by gap degrees
        /// either side; the whole circle when there are no gates.</summary>
        static List<float[]> Arcs(PalisadeDef pal, float gap)
        {
            List<float[]> spans = new List<float[]>();
            if (pal.gates == null || pal.gates.Count == 0) { spans.Add(new[] { 0f, 360f }); return spans; }
            // Gates are wrapped into 0..360 and sorted; the last span runs past 360 to the first
            // gate + 360.
            List<float> gates = pal.gates.Select(g => Mathf.Repeat(g, 360f)).OrderBy(g => g).ToList();
            for (int i = 0; i < gates.Count; i++)
            {
                float from = gates[i] + gap;
                float to = (i + 1 < gates.Count ? gates[i + 1] : gates[0] + 360f) - gap;
                // Spans of 0.5° or less are dropped, so gates closer together than twice the gap
                // plus 0.5° leave no wall between them.
                if (to - from > 0.5f) spans.Add(new[] { from, to });
            }
            return spans;
        }

        /// <summary>Compass bearings a0..a1, emitted in pieces of at most MaxChord. Each
        /// piece reaches from Sink below the lowest ground at its ends and middle up to
        /// the highest plus baseOff and height, and covers the chord plus 0.1m and the
        /// arc's bulge.</summary>
        static void Arc(List<Box> list, string kind, Vector3 o, TerrainShaper sh, float r, float a0, float a1, float halfThick, float baseOff, float height)
        {
            float arc = (a1 - a0) * Mathf.Deg2Rad * r;
            // The -0.01 keeps an arc of exactly 8m in one piece. 90° at radius 30 is 47.1m, which
            // gives 6 pieces of 15°.
            int n = Mathf.Max(1, Mathf.CeilToInt(arc / MaxChord - 0.01f));
            float step = (a1 - a0) / n;
            for (int i = 0; i < n; i++)
            {
                float p0 = a0 + i * step, p1 = p0 + step, pm = (p0 + p1) * 0.5f;
                float halfAngle = step * 0.5f * Mathf.Deg2Rad;
                // This is the arc's bulge past the chord; a 15° piece at radius 30 bulges about
                // 0.26m.
                float arcOut = r * (1f - Mathf.Cos(halfAngle));
                Vector3 v0 = o + TownBuilder.Compass(p0) * r, v1 = o + TownBuilder.Compass(p1) * r, vm = o + TownBuilder.Compass(pm) * r;
                // The ground is sampled only at the ends and the middle of each piece.
                float lo = Mathf.Min(sh.Height(v0.x, v0.z), Mathf.Min(sh.Height(v1.x, v1.z), sh.Height(vm.x, vm.z)));
                float hi = Mathf.Max(sh.Height(v0.x, v0.z), Mathf.Max(sh.Height(v1.x, v1.z), sh.Height(vm.x, vm.z)));
                float bottom = lo - Sink, top = hi + baseOff + height;
                // The centre is pulled in by half the bulge, so the box spans from the chord to
                // the arc.
                Vector3 c = o + TownBuilder.Compass(pm) * (r - arcOut * 0.5f);
                list.Add(new Box { Id = kind + (pm % 360f).ToString("0"), Kind = kind,
                    Yaw = pm, Center = new Vector3(c.x, (bottom + top) * 0.5f, c.z),
                    Half = new Vector3(r * Mathf.Sin(halfAngle) + 0.1f, (top - bottom) * 0.5f, halfThick + arcOut * 0.5f) });
            }
        }

        /// <summary>A footprint's walls: back, both sides and front, each optional;
        /// a front with a door leaves a gap of doorHalf either side of the middle.</summary>
        static void Ring(List<Box> list, string id, string kind, Footprint fp, float hw, float hd, float th, float bottom, float top,
            bool back, bool sides, bool front, bool door, float doorHalf = 1f)
        {
            if (back) Seg(list, id, kind, fp, new Vector2(-hw, -hd), new Vector2(hw, -hd), th, bottom, top);
            if (sides)
                for (int s = -1; s <= 1; s += 2)
                    Seg(list, id, kind, fp, new Vector2(s * hw, -hd), new Vector2(s * hw, hd), th, bottom, top);
            if (!front) return;
            if (!door) { Seg(list, id, kind, fp, new Vector2(-hw, hd), new Vector2(hw, hd), th, bottom, top); return; }
            for (int s = -1; s <= 1; s += 2)
                if (hw - doorHalf > 0.2f)
                    Local(list, id, kind, fp, s < 0 ? -hw - th : doorHalf, s < 0 ? -doorHalf : hw + th, hd - th, hd + th, bottom, top);
        }

        /// <summary>One wall from a to b, in the footprint's own plane.</summary>
        static void Seg(List<Box> list, string id, string kind, Footprint fp, Vector2 a, Vector2 b, float th, float bottom, float top)
        {
            Quaternion q = Quaternion.Euler(0f, fp.Yaw, 0f);
            Vector3 wa = fp.Center + q * new Vector3(a.x, 0f, a.y);
            Vector3 wb = fp.Center + q * new Vector3(b.x, 0f, b.y);
            Vector3 run = wb - wa;
            // The run is flattened, so length and heading are horizontal only.
            run.y = 0f;
            Vector3 mid = (wa + wb) * 0.5f;
            // Half.x reaches th past each end, so adjoining walls overlap at the corners.
            list.Add(new Box { Id = id, Kind = kind, Yaw = PieceShape.Heading(run) - 90f,
                Center = new Vector3(mid.x, (bottom + top) * 0.5f, mid.z),
                Half = new Vector3(run.magnitude * 0.5f + th, (top - bottom) * 0.5f, th) });
        }

        /// <summary>A box over the footprint-local rectangle x0..x1, z0..z1.</summary>
        static void Local(List<Box> list, string id, string kind, Footprint fp, float x0, float x1, float z0, float z1, float bottom, float top)
        {
            Vector3 m = fp.Center + Quaternion.Euler(0f, fp.Yaw, 0f) * new Vector3((x0 + x1) * 0.5f, 0f, (z0 + z1) * 0.5f);
            list.Add(new Box { Id = id, Kind = kind, Yaw = fp.Yaw,
                Center = new Vector3(m.x, (bottom + top) * 0.5f, m.z),
                Half = new Vector3((x1 - x0) * 0.5f, (top - bottom) * 0.5f, (z1 - z0) * 0.5f) });
        }

        /// <summary>One solid volume, turned by Yaw about the vertical.</summary>
        public sealed class Box
        {
            public string Id;
            public string Kind;
            public Vector3 Center;
            public Vector3 Half;
            public float Yaw;

            Vector2 Local(Vector3 p)
            {
                // The yaw is undone to get box-local coordinates; Y is dropped, so every test is
                // in the plane.
                Vector3 l = Quaternion.Euler(0f, -Yaw, 0f) * (p - Center);
                return new Vector2(l.x, l.z);
            }

            /// <summary>Whether p lies inside the box in the plane, shrunk by margin.</summary>
            public bool Contains(Vector3 p, float margin = 0f)
            {
                Vector2 l = Local(p);
                // The comparison is strict, so a point on the edge is outside; a negative margin
                // grows the box.
                return Mathf.Abs(l.x) < Half.x - margin && Mathf.Abs(l.y) < Half.z - margin;
            }

            /// <summary>Whether the segment a-b passes through the box in the plane, shrunk by margin.</summary>
            public bool Crosses(Vector3 a, Vector3 b, float margin = 0f)
            {
                float hx = Half.x - margin, hz = Half.z - margin;
                // A box shrunk to nothing is never crossed.
                if (hx <= 0f || hz <= 0f) return false;
                Vector2 start = Local(a);
                Vector2 d = Local(b) - start;
                float t0 = 0f, t1 = 1f;
                // Liang-Barsky clipping: t in 0..1 is narrowed against the four slab edges, and
                // the segment crosses while the range stays non-empty.
                return Clip(-d.x, start.x + hx, ref t0, ref t1) && Clip(d.x, hx - start.x, ref t0, ref t1)
                    && Clip(-d.y, start.y + hz, ref t0, ref t1) && Clip(d.y, hz - start.y, ref t0, ref t1);
            }

            static bool Clip(float den, float num, ref float t0, ref float t1)
            {
                // A segment parallel to a slab is inside it only when num >= 0.
                if (Mathf.Abs(den) < 1e-06f) return num >= 0f;
                float t = num / den;
                if (den < 0f)
                {
                    if (t > t1) return false;
                    if (t > t0) t0 = t;
                }
                else
                {
                    if (t < t0) return false;
                    if (t < t1) t1 = t;
                }
                return true;
            }

            /// <summary>
            /// The half diagonal in the plane; Half 3 x 4 gives 5.
            /// </summary>
            public float Radius { get { return Mathf.Sqrt(Half.x * Half.x + Half.z * Half.z); } }
        }

        sealed class Entry
        {
            public CampBuilder.State St;
            public CampBuild Build;
            public List<Box> Boxes;
            public GameObject Root;
            public float Reach;
            public float SpawnedAt;
            public int Made;
            public int DirtyTiles;
            public bool Logged;
            public List<string> Dropped = new List<string>();
        }
    }
}
