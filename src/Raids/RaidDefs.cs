/*
 * Loads raid definitions from a JSON data file into static lists, with enabled raids in All and
 * disabled ones in Hidden. It also stores the world buff rules and passes the attunements to
 * RaidEntryRules. Register runs before the checks because Check reads RaidEntryRules.Attunements.
 * The checks validate each enabled raid and its layout, and log what they find. The placement half
 * turns a layout's anchor into a world entrance, cached per WorldGenerator instance, and builds
 * yaw, per-copy origins and local/world transforms from it. Find, FindXZ, RoomAt and CheckOverlaps
 * invert or reuse those transforms.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;

namespace ValheimMMO.Raids
{
    public static class RaidDefs
    {
        public static List<RaidDef> All = new List<RaidDef>();
        /// Disabled in the file; kept, but not searched by Find
        public static List<RaidDef> Hidden = new List<RaidDef>();
        public static WorldBuffRules WorldBuffs = new WorldBuffRules();
        // Mistakes found while loading; logged as warnings
        public static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// The WorldGenerator the cache was filled for; when WorldGenerator.instance changes,
        /// Entrance empties the cache.
        /// </summary>
        private static WorldGenerator _cachedFor;
        /// <summary>
        /// Entrance positions keyed by layout id, without the loaded-zone ground height correction,
        /// which is reapplied on every call.
        /// </summary>
        private static readonly Dictionary<string, Vector3> EntranceCache = new Dictionary<string, Vector3>();

        public static void Load(string path)
        {
            try
            {
                // A missing file returns early and leaves All, Hidden and WorldBuffs as they were.
                if (!DataFiles.Exists(path))
                {
                    Plugin.Log.LogWarning("Raids: " + path + " not found, no raids");
                    return;
                }

                var file = JsonConvert.DeserializeObject<RaidFile>(DataFiles.Text(path));
                // Raids without an id are dropped; a null file or null raid list gives an empty
                // list.
                List<RaidDef> defs = file?.raids?.Where(r => !string.IsNullOrEmpty(r.id)).ToList()
                                     ?? new List<RaidDef>();

                All = defs.Where(r => r.enabled).ToList();
                Hidden = defs.Where(r => !r.enabled).ToList();
                WorldBuffs = file?.worldBuffs ?? new WorldBuffRules();
                RaidEntryRules.Register(file?.attunements);

                // Cleared so that a reload does not pile up old messages. The size check below
                // covers disabled raids too, while Check only covers enabled ones.
                Problems.Clear();
                foreach (var r in defs.Where(r => System.Array.IndexOf(RaidDef.Sizes, r.size) < 0))
                    Problems.Add($"{r.id}: size {r.size} (a raid is for 10, 20 or 30)");
                foreach (var r in All)
                    Check(r);
                foreach (string p in Problems)
                    Plugin.Log.LogWarning("Raids: " + p);

                Plugin.Log.LogInfo($"Raids: {All.Count} loaded ({string.Join(", ", All.Select(r => $"{r.name}: {r.bosses.Count} bosses, {r.copies} copies").ToArray())})");
            }
            catch (System.Exception e)
            {
                // Parse or check errors are logged, not thrown; lists assigned before the failure
                // keep their new values.
                Plugin.Log.LogError("Raids: could not read " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Only enabled raids; null when the id is unknown.
        /// </summary>
        public static RaidDef Get(string id) => All.FirstOrDefault(r => r.id == id);
        /// <summary>
        /// Searches enabled raids first, then disabled ones.
        /// </summary>
        public static RaidDef GetAny(string id) => All.Concat(Hidden).FirstOrDefault(r => r.id == id);

        #region parse checks

        private static void Check(RaidDef r)
        {
            if (r.rooms.Count == 0) Problems.Add(r.id + ": no rooms");
            foreach (var b in r.bosses)
            {
                if (r.Room(b.room) == null) Problems.Add($"{r.id}/{b.id}: room '{b.room}' not found");
                foreach (string abilityId in b.phases.SelectMany(p => p.abilities))
                {
                    if (b.Ability(abilityId) == null) Problems.Add($"{r.id}/{b.id}: phase ability '{abilityId}' not defined");
                }
                // Fails on an empty phase list or a first phase whose at value is below 1.
                if (b.phases.Count == 0 || b.phases[0].at < 1f)
                    Problems.Add($"{r.id}/{b.id}: the first phase must start at 1.0");
                if (r.trash.Any(p => p.mobs.Any(m => m.prefab == b.prefab)))
                    Problems.Add($"{r.id}/{b.id}: trash uses the boss prefab {b.prefab}");
            }
            foreach (var g in r.gates)
            {
                if (r.Room(g.room) == null) Problems.Add($"{r.id}/{g.id}: room '{g.room}' not found");
                // A null closed value becomes "", which splits into one part and is reported. For
                // example, "alive:troll" passes only if a boss with id troll exists, and "alive"
                // alone fails. The length test short-circuits before j[1] is read.
                string[] j = (g.closed ?? "").Split(':');
                if (j.Length != 2 || (j[0] != "engaged" && j[0] != "alive" || r.Boss(j[1]) == null))
                    Problems.Add($"{r.id}/{g.id}: closed must be engaged:<boss> or alive:<boss>");
            }
            foreach (var t in r.trash)
            {
                // A pack with no guards value is allowed.
                if (t.guards != null && r.Boss(t.guards) == null) Problems.Add($"{r.id}/{t.id}: guards unknown boss '{t.guards}'");
            }
            if (!string.IsNullOrEmpty(r.attunementItem)
                && RaidEntryRules.Attunements.All(a => a.item != r.attunementItem))
            {
                Problems.Add($"{r.id}: attunementItem '{r.attunementItem}' has no entry in attunements");
            }
            // Bosses and trash packs share one id space, so a boss and a pack may not share an id.
            var ids = r.bosses.Select(b => b.id).Concat(r.trash.Select(t => t.id)).ToList();
            if (ids.Distinct().Count() != ids.Count) Problems.Add($"{r.id}: boss and pack ids must be unique");

            // Boss spots are taken from each boss's x and z in layout coordinates.
            Problems.AddRange(CheckLayout(r, r.bosses.Select(b => new Vector2(b.x, b.z))));
        }

        /// <summary>Checks the rooms and decor of a layout. Returns what's found</summary>
        public static List<string> CheckLayout(VaultLayout r, IEnumerable<Vector2> bossSpots)
        {
            var issues = new List<string>();
            // Materialised because the spots are scanned again for every solid decor point.
            var spots = bossSpots.ToList();
            // The doors must be lower than the lowest room
            if (r.rooms.Count > 0 && r.doorHeight > r.rooms.Min(m => r.Height(m)) - 0.01f)
                issues.Add(r.id + ": doorHeight must be below every room's height");

            foreach (var room in r.rooms)
            {
                foreach (var d in room.decor)
                foreach (var p in DecorPoints(d))
                {
                    // Decor offsets are relative to the room's centre, so they are shifted by
                    // room.x and room.z into layout coordinates.
                    float x = room.x + p.x, z = room.z + p.y;
                    string tag = $"{r.id}/{room.id}: decor '{d.prefab ?? d.light}' at ({p.x:0.#}, {p.y:0.#})";
                    if (!room.Contains(x, z, 0.5f)) issues.Add(tag + " is outside its room");
                    // Decor without a prefab, such as a light, and ceiling decor still get the
                    // outside-room check, but skip the pad, boss and doorway checks.
                    if (string.IsNullOrEmpty(d.prefab) || d.at == "ceiling") continue;
                    if (r.exits.Any(e => Dist(x, z, e.x, e.z) < 2.5f) || Dist(x, z, r.entry.x, r.entry.z) < 2.5f)
                        issues.Add(tag + " is on the entry or an exit pad");
                    // Only solid decor is tested against boss spots and doorways.
                    if (!d.solid) continue;
                    if (spots.Any(b => Dist(x, z, b.x, b.y) < 8f))
                        issues.Add(tag + " is solid and within 8 m of a boss's spot");
                    if (InDoorway(r, x, z)) issues.Add(tag + " is solid and in a doorway's path");
                }
            }
            return issues;
        }

        /// <summary>
        /// Expands one decor entry into every point it places. A count of zero or less still yields
        /// one step. Each step i is offset by i times (dx, dz), and an optional 'to' point, using
        /// to[0] and to[2] as x and z, is stepped the same way. Every point then passes through
        /// Mirrors. Example: count 3, x 2, dx 4 and mirror on gives 2, -2, 6, -6, 10, -10 along x.
        /// </summary>
        public static IEnumerable<Vector2> DecorPoints(DecorDef d)
        {
            for (int i = 0; i < System.Math.Max(1, d.count); i++)
            {
                foreach (var p in Mirrors(d, d.x + d.dx * i, d.z + d.dz * i)) yield return p;
                if (d.to != null && d.to.Length >= 3)
                {
                    foreach (var p in Mirrors(d, d.to[0] + d.dx * i, d.to[2] + d.dz * i)) yield return p;
                }
            }
        }

        /// <summary>
        /// Yields the point plus its reflections across the z axis (mirror), the x axis (mirrorZ),
        /// or both, so up to four points.
        /// </summary>
        private static IEnumerable<Vector2> Mirrors(DecorDef d, float x, float z)
        {
            yield return new Vector2(x, z);
            if (d.mirror) yield return new Vector2(-x, z);
            if (d.mirrorZ) yield return new Vector2(x, -z);
            if (d.mirror && d.mirrorZ) yield return new Vector2(-x, -z);
        }

        private static float Dist(float ax, float az, float bx, float bz) => new Vector2(ax - bx, az - bz).magnitude;

        /// <summary>
        /// Treats each open side (n, s, e, w) of each room as a door centred on that wall. For n
        /// and s walls, 'along' is measured in x and 'across' in z; for e and w walls it is the
        /// reverse. A point hits if it is within doorWidth/2 + 1 along the wall and within 3 across
        /// it. Example: room at (0, 0) with d 20, open n and doorWidth 4 puts the door at (0, 10);
        /// the point (2.5, 11) gives along 2.5 &lt; 3 and across 1 &lt; 3, so it is in the doorway.
        /// </summary>
        public static bool InDoorway(VaultLayout r, float lx, float lz)
        {
            foreach (var room in r.rooms) foreach (string side in room.open)
            {
                bool vertical = side == "n" || side == "s";
                float dx = side == "e" ? room.w / 2f : side == "w" ? -room.w / 2f : 0f;
                float dz = side == "n" ? room.d / 2f : side == "s" ? -room.d / 2f : 0f;
                float along = vertical ? Mathf.Abs(lx - (room.x + dx)) : Mathf.Abs(lz - (room.z + dz));
                float across = vertical ? Mathf.Abs(lz - (room.z + dz)) : Mathf.Abs(lx - (room.x + dx));
                if (along < r.doorWidth / 2f + 1f && across < 3f) return true;
            }
            return false;
        }
        #endregion

        #region where everything is

        public static Vector3 Entrance(VaultLayout r)
        {
            // A new world generator invalidates every cached entrance.
            if (!ReferenceEquals(_cachedFor, WorldGenerator.instance)) { EntranceCache.Clear(); _cachedFor = WorldGenerator.instance; }
            if (!EntranceCache.TryGetValue(r.id, out Vector3 p))
            {
                Vector3 fromCenter;
                Camps.Camp camp = string.IsNullOrEmpty(r.anchor.camp) ? null : Camps.Get(r.anchor.camp);
                Vector3? other = null;
                if (camp != null)
                {
                    // Unit direction from the camp toward the world origin; tangent is
                    // perpendicular to it. Example: camp at (100, 0) with side 20 gives outward
                    // (-1, 0) and tangent (0, -1), so fromCenter is (100, -20) and other is (100,
                    // 20), the fallback on the opposite side.
                    Vector2 outward = -new Vector2(camp.Position.x, camp.Position.z).normalized;
                    Vector2 tangent = new Vector2(-outward.y, outward.x);
                    fromCenter = new Vector3(camp.Position.x + tangent.x * r.anchor.side, 0, camp.Position.z + tangent.y * r.anchor.side);
                    other = new Vector3(camp.Position.x - tangent.x * r.anchor.side, 0, camp.Position.z - tangent.y * r.anchor.side);
                }
                else fromCenter = new Vector3(r.anchor.x, 0, r.anchor.z);

                // If a camp is named but Camps.All is still empty, the result is neither searched
                // nor cached. It uses the raw anchor x and z at terrain height, so a later call
                // can resolve the camp.
                if (camp != null || string.IsNullOrEmpty(r.anchor.camp) || Camps.All.Count > 0)
                {
                    fromCenter = GoodSpot(fromCenter, other);
                    EntranceCache[r.id] = fromCenter;
                }
                else if (!ReferenceEquals(WorldGenerator.instance, null))
                    fromCenter.y = WorldGenerator.instance.GetHeight(fromCenter.x, fromCenter.z);
                p = fromCenter;
            }
            // Where the zone is loaded, the actual ground height wins
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p)
                && ZoneSystem.instance.GetGroundHeight(p, out float g))
            {
                p.y = g;
            }
            return p;
        }

        /// <summary>The nearest dry, level spot without lava to the wanted one or the other side;
        /// otherwise the wanted spot at terrain height</summary>
        private static Vector3 GoodSpot(Vector3 want, Vector3? other = null)
        {
            if (ReferenceEquals(WorldGenerator.instance, null)) return want;
            // Strict margins above the water first, then looser ones
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Tries in this order: want strict, want loose, other strict, other loose. With water
            // 30, strict needs the spot at 31.5 or more and its ring above 31; loose needs 30.6
            // and 30.2.
            foreach (var place in other is Vector3 them ? new[] { want, them } : new[] { want })
            foreach (var req in new[] { new Vector2(1.5f, 1f), new Vector2(0.6f, 0.2f) })
            {
                if (Search(WorldGenerator.instance, place, water + req.x, water + req.y, out Vector3 spot)) return spot;
            }
            want.y = WorldGenerator.instance.GetHeight(want.x, want.z);
            return want;
        }

        /// <summary>The nearest dry spot with open ground close around it, or whether there isn't
        /// one within the range tried</summary>
        private static bool Search(WorldGenerator gen, Vector3 want, float minHeight, float minAround,
            out Vector3 spot)
        {
            // Searches rings every 12 m out to 300 m, nearest first, so the closest passing point
            // wins. The ring at d = 0 has one point; others have max(8, round(2πd/12)) points,
            // roughly 12 m apart. Example: d = 12 gives 8 points, d = 120 gives 63.
            for (float d = 0; d <= 300f; d += 12f)
            {
                int n = d < 1 ? 1 : Mathf.Max(8, Mathf.RoundToInt(Mathf.PI * 2 * d / 12f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2 / n;
                    var p = new Vector3(want.x + Mathf.Cos(a) * d, 0, want.z + Mathf.Sin(a) * d);
                    float h = gen.GetHeight(p.x, p.z);
                    if (h < minHeight || ZoneSystem.IsLavaPreHeightmap(p, 0.6f)) continue;
                    bool ok = true;
                    // Eight points 8 m around the candidate must each be within 3 m of its height,
                    // above minAround and free of lava.
                    for (int k = 0; k < 8 && ok; k++)
                    {
                        float ak = k * Mathf.PI / 4;
                        var ring = new Vector3(p.x + Mathf.Cos(ak) * 8f, 0, p.z + Mathf.Sin(ak) * 8f);
                        float hr = gen.GetHeight(ring.x, ring.z);
                        ok = Mathf.Abs(hr - h) < 3f && hr > minAround && !ZoneSystem.IsLavaPreHeightmap(ring, 0.6f);
                    }
                    if (!ok) continue;
                    p.y = h;
                    spot = p;
                    return true;
                }
            }
            // On failure the wanted point is returned with its y unchanged.
            spot = want;
            return false;
        }

        /// <summary>
        /// Turns the layout to face from the entrance toward the world origin. Atan2(x, z) gives a
        /// yaw where 0 is +z. Example: entrance (100, 0, 0) gives back (-100, 0) and a yaw of -90,
        /// facing -x. Within 1 m of the origin the yaw is 0.
        /// </summary>
        public static float Yaw(VaultLayout r)
        {
            Vector3 e = Entrance(r);
            Vector2 back = -new Vector2(e.x, e.z);
            if (back.sqrMagnitude < 1f) return 0f;
            return Mathf.Atan2(back.x, back.y) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Copy 0 sits at the entrance's x and z. Each further copy moves copy * copySpacing along
        /// the rotated left axis, so with spacing 200, copy 2 is 400 m to the left. y is the
        /// layout's fixed height, not the ground.
        /// </summary>
        public static Vector3 Origin(VaultLayout r, int copy)
        {
            Vector3 e = Entrance(r);
            Vector3 side = Quaternion.Euler(0, Yaw(r), 0) * Vector3.left;
            return new Vector3(e.x, r.height, e.z) + side * (copy * r.copySpacing);
        }

        public static Vector3 ToWorld(VaultLayout r, int copy, float lx, float lz, float ly = 0)
        {
            return Origin(r, copy) + Quaternion.Euler(0, Yaw(r), 0) * new Vector3(lx, ly, lz);
        }

        /// <summary>
        /// Inverse of ToWorld for the same copy; the local height is dropped.
        /// </summary>
        public static Vector2 ToLocal(VaultLayout r, int copy, Vector3 world)
        {
            Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0, Yaw(r), 0));
            Vector3 v = inv * (world - Origin(r, copy));
            return new Vector2(v.x, v.z);
        }

        public static bool Inside(VaultLayout r, int copy, Vector3 world, float margin = 2f)
        {
            // Only points from 30 m below to 60 m above the layout height count.
            if (world.y < r.height - 30f || world.y > r.height + 60f) return false;
            Vector2 l = ToLocal(r, copy, world);
            return r.rooms.Any(room => room.Contains(l.x, l.y, margin));
        }

        /// <summary>
        /// Ignores height, uses a 2 m margin, and returns the first match in All order with copies
        /// in ascending order.
        /// </summary>
        public static bool FindXZ(Vector3 world, out RaidDef raid, out int copy)
        {
            foreach (var r in All) for (int i = 0; i < r.copies; i++)
            {
                Vector2 l = ToLocal(r, i, world);
                if (r.rooms.Any(room => room.Contains(l.x, l.y, 2f)))
                {
                    raid = r; copy = i;
                    return true;
                }
            }
            raid = null; copy = -1;
            return false;
        }

        public static bool Find(Vector3 world, out RaidDef raid, out int copy)
        {
            // Points below 3000 m are never reported as inside a raid.
            if (world.y < 3000f) { raid = null; copy = -1; return false; }
            foreach (var r in All) for (int i = 0; i < r.copies; i++)
            {
                if (Inside(r, i, world)) { raid = r; copy = i; return true; }
            }
            raid = null; copy = -1;
            return false;
        }

        /// <summary>
        /// Returns null when no room contains the point; the default margin is 0.
        /// </summary>
        public static RoomDef RoomAt(VaultLayout r, int copy, Vector3 world, float margin = 0f)
        {
            Vector2 l = ToLocal(r, copy, world);
            return r.rooms.FirstOrDefault(room => room.Contains(l.x, l.y, margin));
        }
        #endregion

        /// <summary>
        /// Logs every pair of dungeon copies whose footprints overlap and whose heights are less
        /// than 90 m apart. Returns the number of such pairs
        /// </summary>
        public static int CheckOverlaps(IEnumerable<VaultLayout> layouts)
        {
            // Layouts are deduplicated by id; null and roomless layouts are skipped, and the name
            // falls back to the id.
            var kinds = new List<KeyValuePair<string, VaultLayout>>();
            var seen = new HashSet<string>();
            foreach (var r in layouts)
            {
                if (r != null && r.rooms.Count > 0 && seen.Add(r.id)) kinds.Add(new KeyValuePair<string, VaultLayout>(r.name ?? r.id, r));
            }
            var spots = new List<Spot>();
            foreach (var kind in kinds) for (int i = 0; i < kind.Value.copies; i++)
            {
                Bounds(kind.Value, i, out Vector3 c, out float rad);
                spots.Add(new Spot { name = $"{kind.Key} copy {i + 1}", height = kind.Value.height, center = c, radius = rad });
            }
            int bad = 0;
            // Pairs whose heights differ by 90 m or more are skipped. Otherwise the circles
            // overlap when the centre distance is less than the sum of the radii. Example: radii
            // 40 and 50 with centres 80 m apart give a gap of -10, logged as a 10 m overlap.
            for (int a = 0; a < spots.Count; a++) for (int b = a + 1; b < spots.Count; b++)
            {
                if (Mathf.Abs(spots[a].height - spots[b].height) >= 90f) continue;
                float gap = Utils.DistanceXZ(spots[a].center, spots[b].center) - spots[a].radius - spots[b].radius;
                if (gap >= 0f) continue;
                bad++;
                Plugin.Log.LogError($"Dungeons: {spots[a].name} and {spots[b].name} overlap ({-gap:0} m) at the same height ({spots[a].height:0} m / {spots[b].height:0} m): " +
                    "players in one would be put out of the other. Give one of them its own height.");
            }
            Plugin.Log.LogInfo($"Dungeons: footprint check: {spots.Count} copies of {kinds.Count} dungeons and raids, {bad} overlaps");
            return bad;
        }

        private class Spot { public string name; public float height; public float radius; public Vector3 center; }

        /// <summary>
        /// Takes the local axis-aligned box around all rooms and maps its centre to the world. The
        /// radius is half the box diagonal, so the circle encloses the box. Example: x from -10 to
        /// 30 and z from 0 to 30 give a local centre of (10, 15) and radius 25. With no rooms, the
        /// result is the copy's origin with radius 0.
        /// </summary>
        public static void Bounds(VaultLayout r, int copy, out Vector3 center, out float radius)
        {
            if (r.rooms.Count == 0) { center = Origin(r, copy); radius = 0; return; }
            float minX = r.rooms.Min(m => m.x - m.w / 2f), maxX = r.rooms.Max(m => m.x + m.w / 2f);
            float minZ = r.rooms.Min(m => m.z - m.d / 2f), maxZ = r.rooms.Max(m => m.z + m.d / 2f);
            center = ToWorld(r, copy, (minX + maxX) / 2f, (minZ + maxZ) / 2f);
            radius = new Vector2(maxX - minX, maxZ - minZ).magnitude / 2f;
        }
    }
}
