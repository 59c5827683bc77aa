/*
 * Loads perch definitions from flightnodes.json and, on the server, turns each into a placed
 * FlightNode once world locations and camps exist. TryResolve polls every five seconds until
 * ResolveAll has run. ResolveAll places each definition near a matching generated location,
 * falling back to a ring of guesses around a camp. Both searches call FlatSpot, which sweeps rings
 * of points through SpotRefusal's checks for dry ground, biome, slope, camp distance and spacing
 * from perches already placed, so the order of definitions affects placement. Offered and Find
 * filter the server's or client's list by open zones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    /// <summary>Where the world's Valkyrie perches stand, resolved per world from flightnodes.json.</summary>
    public static class FlightNodes
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> TouchRadius;

        public static void Bind(ConfigFile config)
        {
            Enabled     = ServerConfig.Bind(config, "FlightNodes", "Enabled", false,
                "Flight nodes: Valkyrie perches at landmarks you find by touching them; they join the flight network as extra stops. Off: no perch stands and the network is camps only");
            TouchRadius = ServerConfig.Bind(config, "FlightNodes", "TouchRadius", 6f,
                "Metres from a perch's post a character must stand to find it or to take off from it",
                new AcceptableValueRange<float>(3f, 20f));
        }

        public static bool On => Enabled != null && Enabled.Value;
        /// <summary>
        /// Never below 3 m, whatever the entry holds; 6 m before the config is bound.
        /// </summary>
        public static float Reach => Mathf.Max(3f, TouchRadius != null ? TouchRadius.Value : 6f);

        // data -----------------------------------------------------------
        private static string FilePath => Path.Combine(Path.GetDirectoryName(typeof(FlightNodes).Assembly.Location) ?? "", "flightnodes.json");
        private static FnFile _data;
        public static string LoadedFrom = "";
        /// <summary>
        /// Loaded on first access; calling Load again replaces the data.
        /// </summary>
        public static FnFile Data { get { if (_data == null) Load(); return _data; } }

        public static void Load()
        {
            try
            {
                // A null text parses as "{}", giving an empty FnFile; a parse error is logged and
                // also leaves an empty one.
                _data = JsonConvert.DeserializeObject<FnFile>(DataFiles.Text(FilePath) ?? "{}") ?? new FnFile();
                // Reports the file path when the file exists on disk, otherwise "built in".
                LoadedFrom = File.Exists(FilePath) ? FilePath : "built in";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("FlightNodes: could not read flightnodes.json: " + ex.Message);
                _data = new FnFile();
            }
            // Sites without an id or name, or whose biome string does not parse as a Biome, are
            // dropped, so the parse in ResolveAll succeeds.
            _data.sites.RemoveAll(s => string.IsNullOrEmpty(s.id) || string.IsNullOrEmpty(s.name)
                                       || !Enum.TryParse<Heightmap.Biome>(s.biome, out _));
        }

        /// <summary>Zone number: one plus the biome's place in the zone list, 1 when it is not listed.</summary>
        public static int ZoneOf(Heightmap.Biome biome)
        {
            int i = Array.FindIndex(Zones.All, z => z.Biome == biome);
            // For example, the third entry of Zones.All gives zone 3, and an unlisted biome gets
            // zone 1, so it is offered once any zone is open.
            return i >= 0 ? i + 1 : 1;
        }

        /// <summary>Terrain height, never below the water level.</summary>
        public static float HeightAt(float x, float z)
            => Mathf.Max(WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0,
                         ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30);
        /// <summary>
        /// lift is added above the ground height, which never drops below the water level.
        /// </summary>
        public static Vector3 GroundAt(Vector3 p, float lift) => new Vector3(p.x, HeightAt(p.x, p.z) + lift, p.z);

        // resolution -----------------------------------------------------
        public static readonly List<FlightNode> Resolved = new List<FlightNode>();
        public static readonly List<string> Problems = new List<string>();
        public static bool ResolvedOk;
        private static float _nextTry;

        /// <summary>
        /// Clears the placement state, so the next server tick runs TryResolve's checks again
        /// straight away.
        /// </summary>
        public static void Forget()
        {
            Resolved.Clear();
            ResolvedOk = false;
            _nextTry = 0f;
            Problems.Clear();
        }

        /// <summary>Called until locations and camps both exist, then resolves once per world.</summary>
        public static void TryResolve()
        {
            if (ResolvedOk || Time.time < _nextTry) return;
            // _nextTry is set before the readiness checks, so a world that is not ready yet is
            // polled every five seconds rather than every frame.
            _nextTry = Time.time + 5f;
            if (WorldGenerator.instance == null || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated) return;
            // Camps are needed both as search origins and for the camp-distance check.
            if (Camps.All.Count == 0) return;
            ResolveAll();
        }

        public static void ResolveAll()
        {
            Resolved.Clear();
            Problems.Clear();
            var locations = ZoneSystem.instance.GetLocationList().ToList();
            // Holds the positions of locations already chosen, so each location hosts at most one
            // perch.
            var used = new HashSet<Vector3>();
            foreach (var def in Data.sites)
            {
                // The first definition with a given id wins (exact string comparison); later ones
                // are recorded as problems.
                if (Resolved.Any(r => r.Id == def.id)) { Problems.Add(def.id + ": duplicate id"); continue; }
                Enum.TryParse<Heightmap.Biome>(def.biome, out var biome);
                var node = FromLocation(def, biome, locations, used) ?? FromRing(def, biome);
                if (node == null) { Problems.Add(def.id + ": no flat dry ground found"); continue; }
                Resolved.Add(node);
            }
            // Set even when some sites failed, so failures are not retried until Forget runs.
            ResolvedOk = true;
            Plugin.Log.LogInfo($"FlightNodes: {Resolved.Count} of {Data.sites.Count} placed"
                + (Problems.Count > 0 ? "; " + string.Join("; ", Problems.ToArray()) : ""));
        }

        private static FlightNode FromLocation(FnSiteDef def, Heightmap.Biome biome, List<ZoneSystem.LocationInstance> locations, HashSet<Vector3> used)
        {
            // A definition without an anchor or without prefixes goes straight to the ring
            // fallback.
            if (def.anchor == null || def.anchor.prefixes.Count == 0) return null;
            var camp = Camps.Get(def.anchor.near);
            // An unknown near camp sorts the candidates by distance from the world origin.
            var origin = camp != null ? camp.Position : Vector3.zero;
            // Location prefix names are matched case-insensitively.
            var candidates = locations
                .Where(l => !used.Contains(l.m_position)
                    && def.anchor.prefixes.Any(p => (l.m_location.m_prefabName ?? "").StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    && WorldGenerator.instance.GetBiome(l.m_position) == biome)
                .OrderBy(l => Utils.DistanceXZ(l.m_position, origin))
                .ToList();
            // Each tier loosens the flatness limit; the last one also searches further out.
            for (int tier = 0; tier < Tiers; tier++)
                for (int i = Mathf.Max(0, def.anchor.nth); i < candidates.Count && i < def.anchor.nth + 6; i++)
                {
                    // Up to six candidates are tried, starting at the nth nearest: nth 2 tries
                    // indices 2 to 7. A negative nth starts at 0 but still stops before nth + 6.
                    var loc = candidates[i];
                    // Searches 14 m to 44 m from the location, or up to 110 m on the last tier;
                    // the 14 m inner radius keeps the spot off the location's centre.
                    if (!FlatSpot(loc.m_position, 14f, tier == Tiers - 1 ? 110f : 44f, biome, def.id, out var at, tier)) continue;
                    used.Add(loc.m_position);
                    return Make(def, biome, at, loc.m_location.m_prefabName + (tier > 0 ? $" (tier {tier})" : ""));
                }
            return null;
        }

        /// <summary>
        /// At least one tier even when no flatness limits are given.
        /// </summary>
        private static int Tiers => Mathf.Max(1, Data.flatness.Count);

        private static FlightNode FromRing(FnSiteDef def, Heightmap.Biome biome)
        {
            // An unknown fallback camp falls back to the camp with id "starter".
            var camp = Camps.Get(def.fallback.camp) ?? Camps.Get("starter");
            if (camp == null) return null;
            // Headings fan out alternately from the bearing, so at each distance the spots closest
            // to the bearing are tried first.
            float[] headings = { 0, 40, -40, 80, -80, 120, -120, 160, 180 };
            for (int tier = 0; tier < Tiers; tier++)
                for (int step = 0; step <= 1200; step += 120)
                {
                    // The distance grows in 120 m steps up to 1200 m beyond the base; with a base
                    // of 300, guesses run 300, 420 and so on up to 1500 m, each at every heading,
                    // before the next tier starts.
                    foreach (var h in headings)
                    {
                        var guess = camp.Position + Quaternion.Euler(0, def.fallback.bearing + h, 0)
                                    * Vector3.forward * (def.fallback.distance + step);
                        // Each guess is searched from its centre out to 70 m, or 90 m on later
                        // tiers.
                        if (!FlatSpot(guess, 0f, tier == 0 ? 70f : 90f, biome, def.id, out var at, tier)) continue;
                        // The source reads plain "ring" only when the very first guess succeeds.
                        return Make(def, biome, at, tier == 0 && step == 0 && h == 0 ? "ring" : "ring (widened)");
                    }
                }
            return null;
        }

        private static FlightNode Make(FnSiteDef def, Heightmap.Biome biome, Vector3 spot, string source)
        {
            // Face the nearest camp.
            var camp = Camps.All.OrderBy(c => Utils.DistanceXZ(c.Position, spot)).FirstOrDefault();
            // Yaw is Atan2(x, z) in degrees, so 0 faces +z and 90 faces +x; with no camps the
            // perch faces +z.
            var faces = camp != null ? camp.Position - spot : Vector3.forward;
            return new FlightNode
            {
                Def = def, Biome = biome, Pos = new Vector3(spot.x, HeightAt(spot.x, spot.z), spot.z),
                Yaw = Mathf.Atan2(faces.x, faces.z) * Mathf.Rad2Deg, Source = source, Zone = ZoneOf(biome)
            };
        }

        /// <summary>First spot within the ring that is level, dry, the right biome and not crowded.</summary>
        public static bool FlatSpot(Vector3 centre, float minR, float maxR, Heightmap.Biome biome, string seed, out Vector3 spot, int tier = 0)
        {
            // On failure, spot keeps the centre and the method returns false.
            spot = centre;
            // Each node starts its sweep at its own heading.
            int offset = Mathf.Abs(StableHash(Data.salt + seed) % 12);
            // Radii grow in 4 m steps; with minR 0, the first ring is a single point, the centre
            // itself.
            for (float r = minR; r <= maxR; r += 4f)
                for (int k = 0; k < (r < 1f ? 1 : 12); k++)
                {
                    // (k + offset) % 12 * 30 visits all twelve 30-degree headings, starting from
                    // the offset.
                    var p = centre + Quaternion.Euler(0, (k + offset) % 12 * 30f, 0) * Vector3.forward * r;
                    if (SpotRefusal(p, biome, tier) != null) continue;
                    spot = new Vector3(p.x, HeightAt(p.x, p.z), p.z);
                    return true;
                }
            return false;
        }

        public static string SpotRefusal(Vector3 p, Heightmap.Biome biome, int tier = 0)
        {
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var wg = WorldGenerator.instance;
            float here = wg.GetHeight(p.x, p.z);
            // The ground must stand at least 1 m above the water level.
            if (here < sea + 1f) return "wet";
            if (wg.GetBiome(p.x, p.z, 0.02f, false) != biome) return "wrong biome";
            const float spacing = 1.5f;
            float lo = here, hi = here;
            // Slope is the height spread of the centre and four neighbours 1.5 m away; heights
            // from 50.0 to 50.8 give 0.8, which passes a limit of 1.
            foreach (var o in new[] { new Vector2(spacing, 0), new Vector2(-spacing, 0), new Vector2(0, spacing), new Vector2(0, -spacing) })
            {
                float h = wg.GetHeight(p.x + o.x, p.z + o.y);
                lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
            }
            // Tiers past the end of the list reuse its last limit; an empty list means a limit of
            // 1 m.
            float limit = Data.flatness.Count > 0 ? Data.flatness[Mathf.Clamp(tier, 0, Data.flatness.Count - 1)] : 1f;
            if (hi - lo > limit) return "steep";
            // From tier 2 on, the camp gap becomes three quarters of minFromCamp but never less
            // than 100 m: 200 gives 150, 80 gives 100.
            float gap = tier >= 2 ? Mathf.Max(100f, Data.minFromCamp * 0.75f) : Data.minFromCamp;
            if (Camps.All.Any(c => Utils.DistanceXZ(c.Position, p) < gap)) return "near a camp";
            // Checks only perches placed so far in this pass, so earlier definitions claim ground
            // first.
            if (Resolved.Any(r => Utils.DistanceXZ(r.Pos, p) < Data.minSeparation)) return "near another node";
            return null;
        }

        /// <summary>Process-independent hash. String.GetHashCode is salted anywhere the
        /// environment is randomised, which would shift the perches every boot.</summary>
        private static int StableHash(string text)
        {
            // unchecked lets the multiply wrap; the xor-then-multiply per character gives the same
            // value on every run.
            unchecked
            {
                uint h = 2166136261;
                foreach (var c in text) { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        // models ---------------------------------------------------------
        // What offering and lookup work from: the server's own list when there is one, and on a
        // client whatever the last reply said.
        public static List<FlightNode> Known
            => ZNet.instance != null && ZNet.instance.IsServer() ? Resolved : Told;
        /// <summary>
        /// Zone n is offered once at least n zones are open; nothing is offered while the feature
        /// is off, on clients as well.
        /// </summary>
        public static List<FlightNode> Offered => On ? Known.Where(w => ValheimMMO.Progression.OpenZones.Count >= w.Zone).ToList() : new List<FlightNode>();
        public static int ZoneAt(Vector3 p) => WorldGenerator.instance != null ? ZoneOf(WorldGenerator.instance.GetBiome(p)) : 1;
        /// <summary>
        /// Ids match case-insensitively; unknown ids and perches not offered return null.
        /// </summary>
        public static FlightNode Find(string id) => Offered.FirstOrDefault(w => string.Equals(w.Id, id, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Used by Known on any process that is not the server.
        /// </summary>
        public static readonly List<FlightNode> Told = new List<FlightNode>();
    }
}
