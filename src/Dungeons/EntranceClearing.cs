using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.World;
using ValheimMMO.World.Builds;
using RaidLayouts = ValheimMMO.Raids;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// D.10 — the dungeon-entrance clearing step.
    ///
    /// This pass sweeps each dungeon's whole entrance area of natural world
    /// objects: stones, grassland rock, ore veins and every tree and scrap of
    /// vegetation.  Built and data-driven entrances also lose the decorative
    /// scenery locations whose footprint reaches their ground.
    ///
    /// Data-driven vaults are cleared by their layout's own extent
    /// (RaidDefs.Entrance — the one point the build and the walk-in approach
    /// share).
    ///
    /// Nothing player-built is touched.  It runs on the server, at start-up and
    /// on a slow cadence.
    /// </summary>
    public static class EntranceClearing
    {
        /// <summary>
        /// Also the least reach a layout gets and the least footprint a scenery location is given,
        /// so a layout with no entrance pieces still clears 7 m out.
        /// </summary>
        const float Small = 4f;   // rocks and trees lose out to our build within this
        const float Veins = 12f;  // a full-size ore vein gets this much leeway
        /// <summary>
        /// Caps one object's collider reach. It also pads the sector search, so an object whose
        /// centre lies past the radius but whose bulk reaches in is still found.
        /// </summary>
        const float MaxExtent = 30f;
        /// <summary>
        /// Counted from the start of a round, not its end.
        /// </summary>
        const float Every = 300f; // seconds between rounds

        /// <summary>
        /// Starts at zero, so the first tick on a server begins a round at once.
        /// </summary>
        static float _next;

        // cached lookups, built on first use
        static HashSet<int> _veins;   // ore veins
        static HashSet<int> _rocky;   // generic rock / cliff prefabs
        public static int Removed { get; private set; }
        /// <summary>Scenery locations removed from entrance ground.</summary>
        public static int LocationsRemoved { get; private set; }

        // one dungeon per tick, so a busy start-up doesn't hitch the server;
        // a new round starts once every dungeon of the last one was cleared
        static Queue<DungeonServer.Host> _hosts;
        static Queue<RaidLayouts.RaidDef> _raids;

        /// <summary>
        /// Does one unit of work per call: a dungeon host first, then the data-driven layouts. A
        /// round works from a snapshot of both lists, so a host added mid-round waits for the next
        /// round.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            // Both queues are set and cleared together, so both being null means no round is
            // running.
            if (_hosts == null && _raids == null)
            {
                if (Time.time < _next)
                {
                    return;
                }
                // The wait is set when the round begins, so a round that runs longer than Every is
                // followed by the next one at once.
                _next = Time.time + Every;
                _hosts = new Queue<DungeonServer.Host>(DungeonServer.Hosts);
                _raids = new Queue<RaidLayouts.RaidDef>(RaidLayouts.RaidDefs.All);
            }

            if (_hosts.Count > 0)
            {
                Clear(_hosts.Dequeue());
            }
            else if (_raids.Count > 0)
            {
                ClearRaid(_raids.Dequeue());
            }

            // Emptying both queues ends the round here rather than on the next call.
            if (_hosts.Count == 0 && _raids.Count == 0)
            {
                _hosts = null;
                _raids = null;
            }
        }

        /// <summary>
        /// How far out a data-driven layout's entrance ground needs clearing:
        /// the reach of its farthest entrance piece from the doorway, plus
        /// standing room.
        /// </summary>
        public static float Reach(RaidLayouts.VaultLayout layout)
        {
            float r = Small;
            if (layout?.entrancePieces != null)
            {
                foreach (var p in layout.entrancePieces)
                {
                    // Horizontal distance from the doorway only; a piece's height does not widen
                    // the reach.
                    r = Mathf.Max(r, Mathf.Sqrt((p.x * p.x) + (p.z * p.z)));
                }
            }
            // Example: a farthest piece at (6, 0, 8) is 10 m out, so the reach is 13 m.
            return r + 3f; // the ring's outer face, with standing room
        }

        /// <summary>D.10: clears one data-driven layout's entrance ground.
        /// Returns how much it removed.</summary>
        public static int ClearRaid(RaidLayouts.RaidDef r)
        {
            if (r == null || r.entrancePieces == null)
            {
                return 0;
            }
            float reach = Reach(r);
            // Example: a reach of 13 gives 17 m for rocks and trees and 25 m for ore veins.
            return ClearAround(RaidLayouts.RaidDefs.Entrance(r), reach + 4f, reach + Veins,
                null, r.name, locations: true);
        }

        /// <summary>Clears one dungeon's entrance from its own data.</summary>
        public static int Clear(DungeonServer.Host h)
        {
            if (h == null)
            {
                return 0;
            }

            // the entrance: ours for a data-driven build, the spawn place for a
            // hand-built one
            Vector3 at = h.Built != null ? DungeonBuilt.EntranceOf(h.Def) : h.Position;
            // A hand-built location uses its exterior radius, at least 8 m. A radius of 20 clears
            // other objects to 24 m and veins to 32 m.
            float reach = h.Location != null
                ? Mathf.Max(h.Location.m_exteriorRadius, 8f)
                : Reach(h.Def.layout); // the ground ring's outer face
            // A hand-built location's own prefabs are spared, even rocks and trees, because they
            // belong to its design.
            HashSet<int> keep = h.Location != null ? LocationReset.Own(h.Location) : null;
            // Scenery locations are removed only around built entrances.
            return ClearAround(at, reach + 4f, reach + Veins, keep, h.Def.name,
                locations: h.Built != null);
        }

        /// <summary>
        /// Removes every natural world object of a dungeon's surroundings: ore
        /// veins within <paramref name="veinRadius"/>, everything else within
        /// <paramref name="radius"/> (plus its own bulk).  <paramref name="keep"/>
        /// prefabs are never touched — a hand-built location's own prefabs must
        /// survive.  <paramref name="locations"/> also removes the decorative
        /// scenery locations whose footprint reaches the entrance ground.
        /// </summary>
        public static int ClearAround(Vector3 at, float radius, float veinRadius,
            HashSet<int> keep, string what, bool locations = false)
        {
            Prepare();
            // Found is shared with RemoveLocation, which reads it during the loop below, so it
            // must hold this sweep's results until the loop ends.
            Found.Clear();
            // The span is rounded up to whole zones plus one more, so an entrance near a zone edge
            // still reaches into its neighbours.
            float span = Mathf.Max(radius, veinRadius) + MaxExtent;
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(Mathf.CeilToInt(span / ZoneSystem.c_ZoneSize) + 1,
                    0, false),
                Found);
            // the sweep removes ZDOs mid-iteration; work from a snapshot
            var found = Found.ToList();

            int removed = 0, points = 0;
            foreach (ZDO z in found)
            {
                // A ZDO can already be gone when its turn comes, because RemoveLocation may have
                // removed it.
                if (!z.IsValid())
                {
                    continue;
                }
                Vector3 p = z.GetPosition();
                if (p.y > 1000f || z.GetLong(ZDOVars.s_creator, 0L) != 0L)
                {
                    continue; // the safe level sits up high; never disturb a build
                }
                int prefab = z.GetPrefab();

                // a location proxy: scenery locations go whole, and only when asked
                if (prefab == ProxyPrefab)
                {
                    // Proxies are handled before the keep filter, so a kept prefab set never
                    // shields a scenery location.
                    if (locations && ScenerySpot(z, at, radius, out ZoneSystem.ZoneLocation loc))
                    {
                        // removed counts the proxy and its prefabs; points counts whole locations.
                        removed += RemoveLocation(z, loc);
                        points++;
                    }
                    continue;
                }

                // Kept prefabs are spared even when they are veins or natural.
                if (keep != null && keep.Contains(prefab))
                {
                    continue;
                }
                bool vein = _veins.Contains(prefab);
                bool natural = Natural(prefab);
                if (!vein && !natural)
                {
                    continue;
                }
                float extent = Extent(z);
                // The object's own bulk is subtracted first. Example: a rock 20 m out with a 3 m
                // extent is still inside a 17 m radius.
                if (Utils.DistanceXZ(p, at) - extent > (vein ? veinRadius : radius))
                {
                    continue;
                }
                VegetationClearing.Remove(z);
                removed++;
            }

            // A removed location always adds at least one to removed, so points is never logged
            // without it.
            if (removed > 0)
            {
                Removed += removed;
                LocationsRemoved += points;
                Plugin.Log.LogInfo($"Dungeons: cleared {removed} rocks, ore veins and trees"
                    + (points > 0 ? $" ({points} scenery locations)" : "")
                    + $" from the entrance of {what} ({at.x:0}, {at.z:0})");
            }
            return removed;
        }

        // -- what counts as "natural" -------------------------------------

        static void Prepare()
        {
            // The sets are built once, from the prefab list as it stands at the first call; a
            // prefab registered later is never classed.
            if (_veins != null)
            {
                return;
            }
            _veins = new HashSet<int>();
            _rocky = new HashSet<int>();
            foreach (GameObject pref in ZNetScene.instance.m_prefabs)
            {
                if (pref == null)
                {
                    continue;
                }
                // A vein match takes precedence, so a vein is never also counted as rocky and
                // always gets the wider vein radius.
                if (pref.GetComponent<MineRock5>() != null || pref.GetComponent<MineRock>() != null)
                {
                    _veins.Add(pref.name.GetStableHashCode());
                }
                // generic rock prefabs by name (cliffs, grassland rock, grausten
                // debris ...) that aren't interactive pieces
                else if (pref.GetComponent<ZNetView>() != null
                    && Rocky.IsMatch(pref.name) && !Useful(pref)
                    && pref.GetComponentsInChildren<Collider>(true).Any(c => !c.isTrigger))
                {
                    _rocky.Add(pref.name.GetStableHashCode());
                }
            }
        }

        // hand-built pieces, containers, creatures, stations ... never touched
        static bool Useful(GameObject go) =>
            go.GetComponent<Piece>() != null
            || go.GetComponent<WearNTear>() != null
            || go.GetComponent<Character>() != null
            || go.GetComponent<ItemDrop>() != null
            || go.GetComponent<Container>() != null
            || go.GetComponent<Door>() != null
            || go.GetComponent<TeleportWorld>() != null
            || go.GetComponent<ItemStand>() != null
            || go.GetComponent<OfferingBowl>() != null
            || go.GetComponent<RuneStone>() != null
            || go.GetComponent<Vegvisir>() != null
            || go.GetComponent<BossStone>() != null
            || go.GetComponent<Location>() != null
            || go.GetComponent<CreatureSpawner>() != null;

        /// <summary>Whether a prefab is natural scenery: vegetation, an ore
        /// vein or a generic rock.</summary>
        public static bool Natural(int prefab)
        {
            Prepare();
            return VegetationClearing.IsVegetation(prefab) || _veins.Contains(prefab) || _rocky.Contains(prefab);
        }

        // -- extents -------------------------------------------------------

        /// <summary>The sweep radius a ZDO's prefab needs: its horizontal
        /// collider reach at its actual scale, capped.  Not its altitude — a
        /// tall tree's crown reaches well above the trunk base while its ground
        /// footprint stays small.</summary>
        public static float Extent(ZDO z)
        {
            // The unscaled reach comes from the per-prefab cache. No usable collider means a zero
            // extent, and the object is then judged by its centre alone.
            float half = Extent(z.GetPrefab());
            if (half <= 0f)
            {
                return 0f;
            }
            // A zero scale vector means no stored scale, so the scalar scale is read instead,
            // defaulting to 1. The larger horizontal axis is used. Example: a half-reach of 2.5 at
            // scale (1.4, 2, 1.1) gives 3.5.
            Vector3 scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            float sx = scale != Vector3.zero ? Mathf.Max(scale.x, scale.z)
                : z.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
            return Mathf.Min(MaxExtent, half * Mathf.Max(0.1f, sx));
        }

        /// <summary>The farthest horizontal reach of a prefab's colliders,
        /// relative to its own origin.  Capped — a prefab's whole-model collider
        /// must not mark sizeable neighbours far out.</summary>
        public static float Extent(int prefab)
        {
            // Zero results are cached too, so a prefab without colliders is measured only once.
            if (Extents.TryGetValue(prefab, out float cached))
            {
                return cached;
            }
            float extent = 0f;
            GameObject pref = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pref != null)
            {
                // Measured in the prefab root's own space, so the root's scale is left out here
                // and the ZDO's scale is applied by the caller.
                Matrix4x4 toLocal = pref.transform.worldToLocalMatrix;
                foreach (Collider c in pref.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.isTrigger || !LocalBox(c, out Bounds b))
                    {
                        continue;
                    }
                    Matrix4x4 m = toLocal * c.transform.localToWorldMatrix;
                    // Checks the eight corners of the collider's local box. Example: a box centred
                    // at the origin with size (4, 2, 2) reaches √5 ≈ 2.24 m.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3(
                            (i & 1) == 0 ? b.min.x : b.max.x,
                            (i & 2) == 0 ? b.min.y : b.max.y,
                            (i & 4) == 0 ? b.min.z : b.max.z);
                        Vector3 w = m.MultiplyPoint3x4(corner);
                        extent = Mathf.Max(extent, new Vector2(w.x, w.z).magnitude);
                    }
                }
            }
            extent = Mathf.Min(extent, MaxExtent);
            Extents[prefab] = extent;
            return extent;
        }

        static bool LocalBox(Collider c, out Bounds b)
        {
            switch (c)
            {
                case BoxCollider bc: b = new Bounds(bc.center, bc.size); return true;
                case SphereCollider sc: b = new Bounds(sc.center, Vector3.one * sc.radius * 2f); return true;
                case CapsuleCollider cc:
                    Vector3 size = Vector3.one * cc.radius * 2f;
                    // The capsule's direction 0, 1 or 2 is its x, y or z axis. Along that axis it
                    // spans its height, never less than its diameter.
                    size[Mathf.Clamp(cc.direction, 0, 2)] = Mathf.Max(cc.height, cc.radius * 2f);
                    b = new Bounds(cc.center, size);
                    return true;
                case MeshCollider mc:
                    if (mc.sharedMesh != null)
                    {
                        // The mesh's bounds are in the collider transform's own space, like the
                        // primitive shapes above.
                        b = mc.sharedMesh.bounds;
                        return true;
                    }
                    break;
            }
            // Other collider types give no box and add nothing to the extent.
            b = default;
            return false;
        }

        // -- scenery locations on entrance ground --------------------------

        static readonly Dictionary<int, float> Extents = new Dictionary<int, float>();
        static readonly List<ZDO> Found = new List<ZDO>();
        static readonly int ProxyPrefab = "LocationProxy".GetStableHashCode();

        /// <summary>A decorative scenery location whose footprint reaches
        /// within <paramref name="radius"/> of the entrance — never the
        /// dungeon's own proxy, an interior proxy or another dungeon's
        /// location.</summary>
        static bool ScenerySpot(ZDO proxy, Vector3 at, float radius,
            out ZoneSystem.ZoneLocation loc)
        {
            loc = LocationReset.LocationOf(proxy);
            if (loc == null)
            {
                return false; // the proxy's location was simply removed
            }
            // A proxy within 1 m of the entrance is taken as the dungeon's own location.
            if (Utils.DistanceXZ(proxy.GetPosition(), at) < 1f)
            {
                return false; // the dungeon's own proxy
            }
            // Example: a proxy 25 m out with an exterior radius of 6 stays outside a 17 m radius,
            // since 19 > 17.
            if (Utils.DistanceXZ(proxy.GetPosition(), at)
                - Mathf.Max(loc.m_exteriorRadius, Small) > radius)
            {
                return false; // its footprint never reaches the entrance
            }
            if (LocationReset.IsInteriorProxy(proxy)
                || DungeonServer.HostByKey(LocationReset.Key(proxy.GetPosition())) != null)
            {
                return false; // a dungeon's own location: never delete it
            }
            return LocationReset.Decorative(loc);
        }

        /// <summary>Removes one scenery location: its proxy and the location's
        /// own prefabs within its footprint.  Builds and creatures are never
        /// touched.</summary>
        static int RemoveLocation(ZDO proxy, ZoneSystem.ZoneLocation loc)
        {
            Vector3 at = proxy.GetPosition();
            // The location's own prefabs are removed up to 2 m past its footprint.
            float reach = Mathf.Max(loc.m_exteriorRadius, Small) + 2f;
            var keep = LocationReset.Own(loc);
            int removed = 0;
            // Works from a copy because removal happens mid-loop. Only objects found by the
            // current sweep can be removed.
            foreach (ZDO z in Found.ToList())
            {
                if (z == proxy || !z.IsValid()
                    || z.GetLong(ZDOVars.s_creator, 0L) != 0L
                    || !keep.Contains(z.GetPrefab()))
                {
                    continue; // never a build, a player's, or what isn't the location's own
                }
                Vector3 p = z.GetPosition();
                if (p.y > 1000f || Utils.DistanceXZ(p, at) > reach)
                {
                    continue;
                }
                GameObject pref = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (pref != null && pref.GetComponent<Character>() != null)
                {
                    continue; // a creature is live, not ground
                }
                VegetationClearing.Remove(z);
                removed++;
            }
            Plugin.Log.LogInfo("Dungeons: removed the scenery location " +
                $"{loc.m_prefab.name} at ({at.x:0}, {at.z:0}) from an entrance's ground");
            VegetationClearing.Remove(proxy);
            // The extra one counts the proxy.
            return removed + 1;
        }

        // -- the walk-in approach -------------------------------------------

        /// <summary>Checks one data-driven vault's walk-in approach: the point
        /// 3 m out from the doorway along the mouth's outward axis — whether its
        /// ground is dry, which locations, natural objects and pieces stand in
        /// its corridor, which solids it overlaps, and whether the navmesh joins
        /// a start 16-26 m out to the threshold.  Messages name the cause so the
        /// test log says what to fix.</summary>
        public static object Approach(RaidLayouts.VaultLayout l)
        {
            Prepare();
            Vector3 door = RaidLayouts.RaidDefs.Entrance(l);
            Quaternion rot = Quaternion.Euler(0f, RaidLayouts.RaidDefs.Yaw(l), 0f);
            // the way leads out of the opening, never *through* the frame pieces
            // behind the doorway — so the destination and the corridor start 3 m
            // out
            Vector3 outward = rot * Vector3.back;
            Vector3 destination = door + outward * 3f;

            bool loaded = ZoneSystem.instance != null
                && ZoneSystem.instance.IsZoneLoaded(destination);
            // Ground comes from the loaded terrain, else from the world generator, else from the
            // doorway's own height.
            float groundY = loaded && ZoneSystem.instance.GetGroundHeight(
                destination, out float gy) ? gy
                : WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(destination.x, destination.z)
                    : door.y;
            destination.y = groundY;

            // everything the world holds around the destination: scenery
            // locations, natural objects and pieces standing on its ground
            var clutter = new List<object>();
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(destination),
                new SimulationDistance(1, 0, false), Found); // the zone either side covers everything in reach
            // Counts every ZDO the search found, before any filter.
            int shown = Found.Count;
            Quaternion toLocal = Quaternion.Inverse(rot);
            foreach (ZDO z in Found)
            {
                Vector3 p = z.GetPosition();
                // Only objects within 6 m above or below the destination's ground count.
                if (p.y > 1000f || p.y < groundY - 6f || p.y > groundY + 6f)
                {
                    continue;
                }
                int prefab = z.GetPrefab();
                GameObject pref = ZNetScene.instance.GetPrefab(prefab);
                string what;
                float extent;
                if (prefab == ProxyPrefab)
                {
                    var zl = LocationReset.LocationOf(z);
                    if (zl == null)
                    {
                        continue;
                    }
                    what = "location " + zl.m_prefab.name;
                    extent = Mathf.Max(zl.m_exteriorRadius, Small);
                }
                else if (pref == null || pref.GetComponent<Character>() != null
                    || pref.GetComponent<ItemDrop>() != null)
                {
                    continue;
                }
                else if (Natural(prefab))
                {
                    what = pref.name;
                    extent = Extent(z);
                }
                else if (pref.GetComponent<Piece>() != null || pref.GetComponent<WearNTear>() != null)
                {
                    what = "piece " + pref.name;
                    extent = Extent(z);
                }
                else
                {
                    continue;
                }
                if (extent <= 0f)
                {
                    continue;
                }
                // The corridor is a 4 × 4 m square in the mouth's own frame. An object counts when
                // its extent reaches the square. Example: at local (3, 0, 5) with an extent of 3,
                // the gap is √10 > 3, so it does not count.
                Vector3 local = toLocal * (p - destination);
                float ox = Mathf.Max(Mathf.Abs(local.x) - 2f, 0f);
                float oz = Mathf.Max(Mathf.Abs(local.z) - 2f, 0f);
                if (ox * ox + oz * oz > extent * extent)
                {
                    continue;
                }
                clutter.Add(new {
                    what, owner = z.GetLong(ZDOVars.s_creator, 0L),
                    at = new[] { Round(p.x), Round(p.y), Round(p.z) },
                    dist = Round(Utils.DistanceXZ(p, door)), extent = Round(extent)
                });
            }

            // the world's solids around it — only once the destination's zone
            // is loaded and active; contacts with this entrance's own pieces are
            // named as such
            bool hasContacts = loaded && ZNetScene.instance != null
                && !ZNetScene.instance.OutsideActiveArea(destination);
            List<string> contacts = null;
            if (hasContacts)
            {
                contacts = new List<string>();
                // The box spans 0.3 m to 4.1 m above the destination, so bare ground underfoot is
                // not a contact.
                foreach (Collider c in Physics.OverlapBox(destination + Vector3.up * 2.2f,
                    new Vector3(2f, 1.9f, 2f), rot, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (c == null || c.GetComponentInParent<Heightmap>() != null
                        || c.GetComponentInParent<Character>() != null
                        || c.GetComponentInParent<ItemDrop>() != null)
                    {
                        continue;
                    }
                    string what = Clone.Replace(c.transform.root.name, "").Trim();
                    Transform own = OwnPiece(c.transform);
                    if (own != null)
                    {
                        // Pieces within 0.75 m of the doorway are its frame and are not reported.
                        if (Utils.DistanceXZ(own.position, door) < 0.75f)
                        {
                            continue; // the doorway's own posts
                        }
                        what = "the entrance's own " + Clone.Replace(own.name, "").Trim();
                    }
                    // Contacts are listed once per name.
                    if (!contacts.Contains(what))
                    {
                        contacts.Add(what);
                    }
                }
            }
            bool built = RaidLayouts.RaidGeometry.EntranceBuilt(l.id);
            float waterLevel = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : 30f;
            // The ground counts as dry only 0.3 m or more above the water level, the same test the
            // navmesh start uses.
            bool dryGround = groundY >= waterLevel + 0.3f;

            return new {
                l.id, l.name,
                threshold = new[] { Round(door.x), Round(door.y), Round(door.z) },
                inwardDeg = Round(RaidLayouts.RaidDefs.Yaw(l)),
                loaded, sectorObjects = shown, server = ZNet.instance != null && ZNet.instance.IsServer(),
                builtGeometry = built, dryGround, waterLevel = Round(waterLevel),
                destination = new[] { Round(destination.x), Round(destination.y), Round(destination.z) },
                clutter, contactPhysics = hasContacts, contacts,
                navmesh = loaded ? Navmesh(door, outward, rot * Vector3.right) : null,
                walkable = clutter.Count == 0 && (contacts == null || contacts.Count == 0) && dryGround
            };
        }

        /// <summary>Climbs from whatever a contact hit up to its own piece —
        /// only pieces under a raid-entrance root count.</summary>
        static Transform OwnPiece(Transform t)
        {
            while (t != null && t.parent != null)
            {
                // Only a child directly under a parentless root with this name prefix counts as an
                // entrance piece.
                if (t.parent.parent == null && t.parent.name.StartsWith("ValheimMMO_RaidEntrance_"))
                {
                    return t;
                }
                t = t.parent;
            }
            return null;
        }

        /// <summary>The navmesh question.  The start is the nearest walkable
        /// ground along the mouth's outward axis; the way to the threshold is
        /// walked with the humanoid agent, asking for a full path first and
        /// for a partial one after, for the length report.</summary>
        static object Navmesh(Vector3 door, Vector3 outward, Vector3 right)
        {
            var pf = Pathfinding.instance;
            if (pf == null || ZoneSystem.instance == null)
            {
                return new { hasPathfinding = false, why = "no Pathfinding here" };
            }
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            // The threshold sits 2.5 m out, just inside the 3 m corridor destination.
            Vector3 threshold = door + outward * 2.5f;
            if (!ZoneSystem.instance.GetGroundHeight(threshold, out float thresholdY))
            {
                return new { hasPathfinding = false, why = "the threshold's ground isn't loaded" };
            }
            threshold.y = thresholdY;

            // the nearest ground along the axis (or a shoulder either side)
            // that is loaded, dry, not steep and not stood on
            Vector3? start = null;
            string why = null;
            int tried = 0;
            // Tries 20 m first and then widens either side. Each distance tries the axis, then
            // shoulders 3 m and 6 m to each side: at most 30 spots. why keeps only the first
            // failure.
            foreach (float dist in new[] { 20f, 22f, 18f, 24f, 16f, 26f })
            {
                foreach (float offset in new[] { 0f, 3f, -3f, 6f, -6f })
                {
                    Vector3 v = door + outward * dist + right * offset;
                    tried++;
                    if (!ZoneSystem.instance.GetGroundHeight(v, out float y))
                    {
                        why = why ?? "not loaded";
                        continue;
                    }
                    v.y = y;
                    if (y < waterLevel + 0.3f)
                    {
                        why = why ?? "water";
                        continue;
                    }
                    Vector3 n = v;
                    ZoneSystem.instance.GetGroundData(ref n, out Vector3 normal,
                        out Heightmap.Biome _, out Heightmap.BiomeArea _, out Heightmap _);
                    if (Vector3.Angle(normal, Vector3.up) > 35f)
                    {
                        why = why ?? "steep";
                        continue;
                    }
                    // A solid surface more than 0.6 m above the terrain means something stands on
                    // the spot.
                    if (ZoneSystem.instance.GetSolidHeight(v, out float floorY, 4) && floorY > y + 0.6f)
                    {
                        why = why ?? "something stands there";
                        continue;
                    }
                    start = v;
                    break;
                }
                if (start != null)
                {
                    break;
                }
            }
            if (start == null)
            {
                return new { hasPathfinding = false,
                    why = $"no walkable ground 16-26 m out ({tried} spots; the first failed: {why})" };
            }

            Vector3 from = start.Value;
            var path = new List<Vector3>();
            bool full = pf.GetPath(from, threshold, path,
                Pathfinding.AgentType.Humanoid, true, true, false);
            if (!full)
            {
                // a second look at the same pair for the length report
                pf.GetPath(from, threshold, path, Pathfinding.AgentType.Humanoid,
                    false, true, false);
            }
            int pending = TilesPending(pf, from, threshold);
            float length = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                length += Utils.DistanceXZ(path[i], path[i - 1]);
            }
            // -1 means there is no path. ok needs at least two waypoints, so -1 never passes.
            float closestToStart = path.Count > 0 ? Utils.DistanceXZ(path[0], from) : -1f;
            float closestToThreshold = path.Count > 0 ? Utils.DistanceXZ(path[path.Count - 1], threshold) : -1f;
            bool ok = full && pending == 0 && path.Count >= 2
                && closestToStart < 1.5f && closestToThreshold < 1.5f;
            // Pending tiles are reported first because an unbaked tile can explain a missing path.
            string reason = ok ? null
                : pending > 0 ? $"{pending} navmesh tiles still to build: ask again"
                : !full ? "no full way: the navmesh doesn't join the start and the threshold"
                : $"the way snaps {Round(closestToStart)} m off the start and {Round(closestToThreshold)} m off the threshold";
            return new {
                hasPathfinding = ok, full, tilesPending = pending, why = reason,
                start = new[] { Round(from.x), Round(from.y), Round(from.z) },
                startAlong = Round(Vector3.Dot(from - door, outward)),
                startAside = Round(Vector3.Dot(from - door, right)),
                threshold = new[] { Round(threshold.x), Round(threshold.y), Round(threshold.z) },
                waypoints = path.Count, length = Round(length),
                straight = Round(Utils.DistanceXZ(from, threshold)),
                startDrift = Round(closestToStart), endDrift = Round(closestToThreshold),
                end = path.Count > 0 ? new[] { Round(path[path.Count - 1].x), Round(path[path.Count - 1].y), Round(path[path.Count - 1].z) } : null
            };
        }

        /// <summary>How many of the humanoid navmesh tiles around either point
        /// are still being built (their m_buildTime stays below zero until
        /// then) — a path readout cannot say these are true gaps until they
        /// bake.</summary>
        static int TilesPending(Pathfinding pf, Vector3 a, Vector3 b)
        {
            try
            {
                // The field is looked up by reflection once and then reused.
                if (_tiles == null) _tiles = AccessTools.Field(typeof(Pathfinding), "m_tiles");
                var dict = _tiles?.GetValue(pf) as System.Collections.IDictionary;
                if (dict == null)
                {
                    return 0;
                }
                // Reaches 1.5 tiles plus 1 m from each point, out to the corners of the tiles
                // around it.
                float span = pf.m_tileSize * 1.5f + 1f; // out to the tiles' corners
                int n = 0;
                foreach (object tile in dict.Values)
                {
                    if (tile == null) continue;
                    // The tile type's fields are resolved from the first non-null tile and cached.
                    if (_tileCenter == null)
                    {
                        var t = tile.GetType();
                        _tileCenter = AccessTools.Field(t, "m_center");
                        _tileBuilt = AccessTools.Field(t, "m_buildTime");
                        _tileId = AccessTools.Field(t, "m_tile");
                        if (_tileCenter == null || _tileBuilt == null || _tileId == null)
                        {
                            return 0;
                        }
                    }
                    if (((Vector3Int)_tileId.GetValue(tile)).z != 1) continue; // the humanoid agent's tiles
                    Vector3 c = (Vector3)_tileCenter.GetValue(tile);
                    if (((Mathf.Abs(c.x - a.x) < span && Mathf.Abs(c.z - a.z) < span)
                        || (Mathf.Abs(c.x - b.x) < span && Mathf.Abs(c.z - b.z) < span))
                        && (float)_tileBuilt.GetValue(tile) < 0f)
                    {
                        n++;
                    }
                }
                return n;
            }
            catch (Exception e)
            {
                // Any failure reports nothing pending, so the path alone decides.
                Plugin.Log.LogWarning($"Dungeons: can't read the navmesh tiles: {e.Message}");
                return 0;
            }
        }

        private static System.Reflection.FieldInfo _tiles, _tileCenter, _tileBuilt, _tileId;

        /// <summary>
        /// One decimal for the reports; a double, so the readout does not show float noise.
        /// </summary>
        static double Round(float v) => Math.Round(v, 1);

        /// <summary>
        /// A case-insensitive substring match: any prefab name that contains one of these words.
        /// </summary>
        static readonly Regex Rocky = new Regex(
            @"rock|cliff|boulder|grausten|marble",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Strips the "(Clone)" suffix Unity gives to instances, so names match their prefabs.
        /// </summary>
        static readonly Regex Clone = new Regex(@"\(Clone\)", RegexOptions.Compiled);
    }
}
