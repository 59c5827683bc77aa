using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;
using ValheimMMO.Quests;

namespace ValheimMMO.World
{
    // Camps in the wild: built structures, a flight master and quest givers at
    // biome spots found in the actual world seed. Spawned when a player comes
    // within 150 m; no monsters are allowed inside a camp's ward.
    public static class Camps
    {
        // Radius of a camp and of the ward around each camp.
        private const float CampRadius = 60f;  // Radius of the camp circle (used to validate placement)
        private const float WardRadius = 35f;  // Radius of the combat ward (slightly smaller than the camp so monsters spawn outside before entering)
        private const float StarterWardRadius = 60f;  // Larger ward for starter camp to encompass its newbie houses/buildings
        /// <summary>
        /// Key in the player's custom data; renaming it loses every stored discovery.
        /// </summary>
        private const string KeyDiscovered = "ValheimMMO.Flights";
        public const string CapitalId = "capital";
        public const string CapitalName = "Jarlsheim";
        private const string CapitalMaster = "Randgrid";
        // Where the capital may be placed, relative to the start and the other camps.
        public const float CapitalMinFromStart = 400f;
        public const float CapitalMaxFromStart = 2600f;
        public const float CapitalMinFromOthers = 150f;
        private const float CapitalWardRadius = 85f;

        private static List<Camp> _camps;
        private static float _nextTick;
        private static float _nextServerWard;

        // When no spot of a biome is flat enough for a camp, the flattest spot
        // below this roughness is used instead.
        private const float FallbackRoughness = 12f;

        // ---- Camp buildings ----

        private static Building B(string prefab, float x, float z, float yaw = 0f, string key = null) =>
            new Building { Prefab = prefab, X = x, Z = z, Yaw = yaw, RequiredKey = key };

        /// <summary>
        /// A fresh list per call, so camps never share building lists. X/Z are metres from the camp
        /// centre; yaw is in degrees.
        /// </summary>
        private static List<Building> StarterBuildings() => new List<Building>
        {
            B("fire_pit", -12f, 0f),
            B("piece_workbench", -18f, 7f, 90f),
            B("piece_chest_wood", -20f, -5f, 90f),
            B("piece_chest_wood", -20f, -7.5f, 90f),
            // Homestead pieces (banners, a bed, a wall)
            B("piece_banner01", 2f, 18f),
            B("piece_banner02", 2f, -18f),
            B("piece_bed02", -24f, 1f, 90f),
            B("woodwall", -27f, 0f, 90f),
            // Stations that appear as boss progress is made
            B("forge", -8f, 18f, 180f, "defeated_eikthyr"),
            B("smelter", -14f, 20f, 180f, "defeated_eikthyr"),
            B("charcoal_kiln", -20f, 18f, 180f, "defeated_eikthyr"),
            B("piece_cookingstation", -10f, -3f, 0f, "defeated_eikthyr"),
            B("piece_cauldron", -8f, -18f, 0f, "defeated_gdking"),
            B("piece_stonecutter", -14f, -20f, 0f, "defeated_gdking"),
            B("piece_beehive", -20f, -18f, 0f, "defeated_gdking"),
            B("piece_artisanstation", -2f, -24f, 0f, "defeated_bonemass"),
            B("blastfurnace", -26f, 14f, 90f, "defeated_bonemass")
        };

        private static List<Building> OutpostBuildings() => new List<Building>
        {
            B("fire_pit", 0f, -4f),
            B("piece_workbench", -6f, 3f, 90f),
            B("piece_chest_wood", -6f, -8f, 90f),
            B("piece_banner01", 6f, 6f),
            B("piece_bed02", 7f, -6f, 270f),
            B("forge", -2f, 9f, 180f, "defeated_eikthyr"),
            B("piece_cookingstation", 3f, -9f, 0f, "defeated_eikthyr"),
            B("piece_cauldron", -9f, -2f, 90f, "defeated_gdking")
        };

        // The starter camp, the capital (second in the list) and one outpost per
        // biome, resolved once per world.
        public static List<Camp> All
        {
            get
            {
                // A missing generator or start temple returns a fresh empty list and leaves the
                // cache null, so a later call retries and builds the real list.
                if (_camps != null) return _camps;                       // cache the built list; never memoise "no world yet"
                if (WorldGenerator.instance == null ||
                    !WorldUtil.TryGetStartTemple(out Vector3 start)) return new List<Camp>();
                _camps = new List<Camp>();
                _camps.Add(new Camp
                {
                    Id = "starter", Name = "Meadows Camp", Position = start,
                    Buildings = StarterBuildings(),
                    FlightMaster = FlightMasterDef("flight_starter", "Ragnhild", "starter", 4f, 14f, 160f)
                });
                foreach (Outpost o in Outposts)
                {
                    Vector3? pos = FindBiomePoint(o.Biome, start, o.MinDist, o.MaxDist);
                    if (pos.HasValue)
                        _camps.Add(new Camp
                        {
                            Id = o.Id, Name = o.Name, Position = pos.Value,
                            Buildings = OutpostBuildings(),
                            FlightMaster = FlightMasterDef("flight_" + o.Id, o.Master, o.Id, 5f, 1f, 270f)
                        });
                    else
                        Plugin.Log.LogWarning($"Camps: no spot for {o.Name} ({o.Biome}) in this world");
                }
                // The capital is placed relative to the Forest Outpost
                Camp forest = _camps.FirstOrDefault(c => c.Id == "forest");
                Vector3? cap = FindCapital(start, forest == null ? (Vector3?)null : forest.Position);
                // Inserted at index 1 so the starter camp stays first and the capital second,
                // ahead of the outposts. It is placed last because it needs the Forest Outpost's
                // position.
                if (cap.HasValue)
                    _camps.Insert(1, new Camp
                    {
                        Id = CapitalId, Name = CapitalName, Position = cap.Value,
                        Buildings = new List<Building>(),
                        FlightMaster = FlightMasterDef("flight_capital", CapitalMaster, CapitalId, 5f, 1f, 270f)
                    });
                else
                    Plugin.Log.LogWarning("Camps: no spot for Jarlsheim (Meadows) in this world");
                Plugin.Log.LogInfo("Camps: " + string.Join(", ", _camps.Select(c => $"{c.Name} {c.Position}").ToArray()));
                return _camps;
            }
        }

        public static Camp Get(string id) => All.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// Offsets are metres from the camp position; facing is in degrees.
        /// </summary>
        private static ValheimMMO.Quests.NpcDef FlightMasterDef(string id, string name, string camp, float x, float z, float facing) =>
            new ValheimMMO.Quests.NpcDef
            {
                id = id, name = name, title = "Flight Master", role = "flight", camp = camp,
                greeting = "The Valkyries answer to me. Where shall they carry you?",
                prefabs = new List<string> { "Hildir", "Haldor", "BogWitch" },
                offsetX = x, offsetZ = z, facing = facing
            };

        // ---- Biome scan ----

        private static Vector3? FindBiomePoint(Heightmap.Biome biome, Vector3 origin, float minDist, float maxDist)
        {
            WorldGenerator gen = WorldGenerator.instance;
            // A settlement is a level pad, not a shrug at the terrain: require a flat
            // footprint. Mountains are allowed a little more.
            float maxRoughness = biome == Heightmap.Biome.Mountain ? 5f : 3f;
            // Stay clear of the shore band; swamps lie lower
            float shoreFloor = biome == Heightmap.Biome.Swamp ? 30.6f : 34f;
            Vector3? flattest = null;
            // Starting at 12 m means a fallback spot must be strictly rougher than the flat limit
            // and below 12 m. If none is, the result is null.
            float flattestRoughness = FallbackRoughness;
            for (float r = minDist; r <= maxDist; r += 150f)
            {
                // About one sample per 150 m of circumference, never fewer than 12. At r = 400,
                // round(2513 / 150) = 17 points; at r = 3000, 126.
                int steps = Mathf.Max(12, Mathf.RoundToInt(2f * Mathf.PI * r / 150f));
                for (int i = 0; i < steps; i++)
                {
                    float a = i * 2f * Mathf.PI / steps;
                    float x = origin.x + Mathf.Cos(a) * r, z = origin.z + Mathf.Sin(a) * r;
                    if (!Inside(gen, biome, x, z)) continue;          // main biome only
                    float h = gen.GetHeight(x, z);
                    if (h < shoreFloor) continue;                     // above the shore band
                    float roughness = Roughness(gen, x, z, h);
                    // Rings go outwards and each starts at angle 0 (the +x side), so the first
                    // flat spot found is on the innermost ring that has one.
                    if (roughness <= maxRoughness)
                        return new Vector3(x, h, z);                  // flat enough
                    if (roughness < flattestRoughness)
                    {
                        flattestRoughness = roughness;
                        flattest = new Vector3(x, h, z);
                    }
                }
            }
            // Reached only when no spot passed the flat limit, so a non-null result here is always
            // a fallback.
            if (flattest != null)
                Plugin.Log.LogInfo($"Camps: no flat {biome} spot, using the flattest ({flattestRoughness:0.0} m) at {flattest.Value.x:0}, {flattest.Value.z:0}");
            return flattest;
        }

        // ---- The capital's site ----

        // A level Meadows spot with room for the capital's ward, as close to the Forest
        // Outpost as possible but not within 150 m of it. The first pass stays within the
        // outpost's reach, the second goes out to the maximum distance. Falls back to the
        // plain biome search so a world always gets one if it can.
        public static Vector3? FindCapital(Vector3 start, Vector3? forest)
        {
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null) return null;
            // First-pass radius: the start-to-forest distance, but at least 450 m. For example, a
            // forest outpost 1200 m out gives rings 400..1200 m. Without one, the first pass stops
            // at 550 m.
            float reach = forest.HasValue ? Mathf.Max(450f, Utils.DistanceXZ(start, forest.Value)) : 550f;
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3? best = null;
                float bestDist = float.MaxValue;
                // Rings 100 m apart from 400 m outwards. The second pass rescans the first pass's
                // rings and goes on to 2600 m.
                for (float r = CapitalMinFromStart; r <= (pass == 0 ? reach : CapitalMaxFromStart); r += 100f)
                {
                    // About one sample per 100 m of circumference, never fewer than 16. At r = 400
                    // that is round(2513 / 100) = 25 points.
                    int steps = Mathf.Max(16, Mathf.RoundToInt(2f * Mathf.PI * r / 100f));
                    for (int i = 0; i < steps; i++)
                    {
                        float a = i * 2f * Mathf.PI / steps;
                        float x = start.x + Mathf.Cos(a) * r, z = start.z + Mathf.Sin(a) * r;
                        // The centre and four points 90 m away (ward radius plus 5) must all be
                        // Meadows, so the whole ward sits in the biome.
                        if (!InsideBy(gen, Heightmap.Biome.Meadows, x, z, CapitalWardRadius + 5f)) continue;
                        float h = gen.GetHeight(x, z);
                        if (h < 34f) continue;
                        if (Roughness(gen, x, z, h) > 3f) continue; // level enough to LOOK like Jarlsheim
                        Vector3 p = new Vector3(x, h, z);
                        if (forest.HasValue && Utils.DistanceXZ(p, forest.Value) < CapitalMinFromOthers) continue;
                        // closest to the Forest Outpost wins (closest to the start without one)
                        float d = forest.HasValue ? Utils.DistanceXZ(p, forest.Value) : r;
                        // Strictly closer only, so among equal distances the first sample found
                        // (lowest ring, then lowest angle) is kept.
                        if (d >= bestDist) continue;
                        bestDist = d;
                        best = p;
                    }
                }
                if (best != null) return best;
            }
            // This fallback applies neither the 150 m forest gap nor the 90 m biome margin, only
            // the ordinary Meadows search over 400..2600 m.
            return FindBiomePoint(Heightmap.Biome.Meadows, start, CapitalMinFromStart, CapitalMaxFromStart);
        }

        // Inside(), at a chosen distance from the point
        private static bool InsideBy(WorldGenerator gen, Heightmap.Biome biome, float x, float z, float d) =>
            gen.GetBiome(x, z) == biome && gen.GetBiome(x + d, z) == biome && gen.GetBiome(x - d, z) == biome &&
            gen.GetBiome(x, z + d) == biome && gen.GetBiome(x, z - d) == biome;

        // Worst height difference between the center and 16 points on two rings,
        // so both levelled pads and stray bumps count
        private static float Roughness(WorldGenerator gen, float x, float z, float h)
        {
            float worst = 0f;
            for (int i = 0; i < 8; i++)
            {
                // Eight directions 45° apart, each sampled at 8 m and 16 m, giving 16 height
                // checks.
                float a = i * Mathf.PI / 4f;
                for (float r = 8f; r <= 16f; r += 8f)
                    worst = Mathf.Max(worst, Mathf.Abs(gen.GetHeight(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r) - h));
            }
            return worst;
        }

        /// <summary>
        /// The centre and four points 40 m away along the axes must share the biome.
        /// </summary>
        private static bool Inside(WorldGenerator gen, Heightmap.Biome biome, float x, float z) =>
            gen.GetBiome(x, z) == biome && gen.GetBiome(x + 40f, z) == biome && gen.GetBiome(x - 40f, z) == biome &&
            gen.GetBiome(x, z + 40f) == biome && gen.GetBiome(x, z - 40f) == biome;

        // ---- Runtime ----

        // Town mode: no monsters get into a camp.
        public static bool IsInCamp(Vector3 pos) => All.Any(c =>
            Utils.DistanceXZ(c.Position, pos) < Mathf.Max(CampRadius, WardRadiusOf(c)));

        // Whether a position lies within a camp's ward plus the given margin.
        public static bool InZoomArea(Vector3 pos, float margin) => ZoomAreaCamp(pos, margin) != null;

        public static Camp ZoomAreaCamp(Vector3 pos, float margin = 0f)
        {
            // Reads the cache directly, so this never triggers the world scan and answers null
            // until camps are built.
            List<Camp> all = _camps;
            if (all == null) return null; // built world only
            for (int i = 0; i < all.Count; i++)
            {
                // First match in list order wins: starter, then capital, then outposts.
                if (Utils.DistanceXZ(all[i].Position, pos) < WardRadiusOf(all[i]) + margin) return all[i];
            }
            return null;
        }

        public static Camp NearestCamp(Vector3 pos, float within)
        {
            // `within` is an exclusive upper bound. With no camp closer than that, the result is
            // null.
            float best = within; Camp found = null;
            foreach (Camp c in All)
            {
                float d = Utils.DistanceXZ(c.Position, pos);
                if (d < best) { best = d; found = c; }
            }
            return found;
        }

        // ---- Discovery & flight ----

        // Discovered camps: stored as a CSV in the player's custom data.
        // The starter camp is always known.
        public static HashSet<string> Discovered(Player p)
        {
            // "starter" is seeded here, so it counts as discovered even with no stored value.
            HashSet<string> ids = new HashSet<string> { "starter" };
            if (p.m_customData.TryGetValue(KeyDiscovered, out string csv))
                foreach (string s in csv.Split(','))
                    if (s.Length > 0) ids.Add(s);
            return ids;
        }

        // The same set read from stored custom data instead of a live Player.
        public static HashSet<string> DiscoveredIn(IDictionary<string, string> custom)
        {
            HashSet<string> ids = new HashSet<string> { "starter" };
            if (custom != null && custom.TryGetValue(KeyDiscovered, out string csv))
                foreach (string s in csv.Split(','))
                    if (s.Length > 0) ids.Add(s);
            return ids;
        }

        internal static void Discover(Player p, Camp camp)
        {
            HashSet<string> ids = Discovered(p);
            // Add fails for a known camp, including the always-present starter, so nothing is
            // written and no message is shown twice.
            if (!ids.Add(camp.Id)) return;
            // Stored ids come from set order and include "starter". Readers split on commas and
            // skip empty entries.
            p.m_customData[KeyDiscovered] = string.Join(",", ids.ToArray());
            p.Message(MessageHud.MessageType.Center, "Flight path discovered: " + camp.Name, 0, null);
            Party.PartyChat.Show(null, "Flight path discovered: " + camp.Name, "#7fd4ff");
        }

        public static void ServerTick()
        {
            Builds.CampBuilder.ServerTick();
            // The next-sweep time is set only once the network objects exist, so a missing
            // instance is retried on the next call rather than a second later.
            if (Time.time < _nextServerWard) return;
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            _nextServerWard = Time.time + 1f;
            // Peer ownership can change even when no player enters a camp. This
            // is the server's own neutrality sweep; the proximity/load path stays
            // as an early response while someone is already nearby.
            List<ZNetPeer> peers = ZNet.instance.GetPeers().Where(p => p.IsReady()).ToList();
            if (peers.Count == 0) return;
            foreach (Camp camp in All)
            {
                // Only camps within 200 m of some ready peer's reference position are swept.
                if (!peers.Any(p => Utils.DistanceXZ(p.GetRefPos(), camp.Position) < 200f)) continue;
                Ward(camp);
            }
        }

        public static void Tick()
        {
            Builds.CampBuilder.Tick();
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            Player p = Player.m_localPlayer;
            if (p == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                // Clearing happens only when the zone system is gone (world left), so the next
                // world rescans its camps and respawns everything. A missing local player alone
                // keeps the state.
                if (ZoneSystem.instance == null) { _camps = null; Spawned.Clear(); SpawnedKeys.Clear(); SpawnedKeyed.Clear(); SpawnedKeyedIds.Clear(); Pinned.Clear(); }
                return;
            }
            foreach (Camp c in All)
            {
                float dist = Utils.DistanceXZ(c.Position, p.transform.position);
                // Discovery range is 45 m for the capital and 25 m for the other camps.
                if (dist < (c.Id == CapitalId ? 45f : 25f)) Discover(p, c);
                // Called every tick; Pin adds each camp only once per session.
                if (Discovered(p).Contains(c.Id) || QuestManager.RevealsCamp(p, c.Id)) Pin(c);
                // Spawns within 150 m, and only once the centre and corners are loaded, so ground
                // heights are available.
                if (dist < CapitalMinFromOthers && AreaLoaded(c.Position)) EnsureSpawned(c);
                if (dist < 200f) Ward(c);
            }
        }

        /// <summary>
        /// Checks the centre and four diagonal points 20 m off on each axis, about 28 m away.
        /// </summary>
        private static bool AreaLoaded(Vector3 c) =>
            ZoneSystem.instance.IsZoneLoaded(c) &&
            ZoneSystem.instance.IsZoneLoaded(c + new Vector3(20f, 0f, 20f)) &&
            ZoneSystem.instance.IsZoneLoaded(c + new Vector3(-20f, 0f, 20f)) &&
            ZoneSystem.instance.IsZoneLoaded(c + new Vector3(20f, 0f, -20f)) &&
            ZoneSystem.instance.IsZoneLoaded(c + new Vector3(-20f, 0f, -20f));

        // The starter camp's ward covers its homestead; the capital's ward grows
        // when its expansion ring is enabled.
        public static float WardRadiusOf(Camp camp) =>
            camp.Id == "starter" ? StarterWardRadius
            : camp.Id == CapitalId ? (Builds.CapitalExpansion.RingEnabled ? 125f : CapitalWardRadius)
            : WardRadius;

        // The starter camp and the capital are towns.
        public static bool IsTown(string campId) => campId == "starter" || campId == CapitalId;

        // Hostile AI creatures inside a camp's ward are banished, except tamed,
        // summoned, boss and event creatures. The server sweep uses the same
        // predicate, so ordinary hostile ownership transfers do not need to pass
        // through the local session first.
        private static void Ward(Camp camp)
        {
            // While guard mode is on, no banishing happens here.
            if (GuardServer.GuardsOn) return;          // the dedicated host's guard mode owns its town
            float ward = WardRadiusOf(camp);
            // Snapshot, because Banish destroys characters during the loop.
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                // The comparison is strict, so a creature exactly on the ward radius still counts
                // as inside.
                if (!IsWardTarget(c) || Utils.DistanceXZ(c.transform.position, camp.Position) > ward) continue;
                // Sky inhabitants are not ground monsters: overhead, the ward lets them be
                if (HeightLayers.Sky(c.transform.position.y)) continue;
                ZNetView nview = c.GetComponent<ZNetView>();
                // Only the owning instance destroys a creature; other clients leave it to the
                // owner.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                Banish(c, camp, "ward");
            }
        }

        public static bool IsWardTarget(Character c) =>
            c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsBoss() && !c.IsDead() && c.GetBaseAI() is MonsterAI &&
            c.m_faction != Character.Faction.Players &&
            c.m_faction != Character.Faction.Dverger &&
            !MobLevels.IsSummoned(c) &&
            !ValheimMMO.WorldEvents.WorldEventPatches.IsEventCreature(c);

        public static void Banish(Character c, Camp camp, string why)
        {
            // Position is captured before destruction for the effect and the log line.
            Vector3 pos = c.transform.position;
            c.m_deathEffects?.Create(pos, c.transform.rotation);
            ZNetScene.instance.Destroy(c.gameObject);
            Plugin.Log.LogInfo($"Camp {camp.Name} banished {c.m_name} at {Utils.DistanceXZ(pos, camp.Position):0} m ({why})");
        }

        // Camps already pinned on the local map this session.
        private static readonly HashSet<string> Pinned = new HashSet<string>();
        private static void Pin(Camp camp)
        {
            if (Minimap.instance == null) return;
            // One pin per camp per session; the set is cleared when the world unloads.
            if (!Pinned.Add(camp.Id)) return;
            Minimap.PinData pin = Map.MapFilter.Tag(Minimap.instance.AddPin(camp.Position, Minimap.PinType.Icon3, camp.Name, false, false, 0L, default(Splatform.PlatformUserID)), Map.MapCat.Services);
            // Use the camp marker when it is available
            Sprite campIcon = Map.MapIcons.CampIcon();
            if (campIcon != null) pin.m_icon = campIcon;
        }

        private static readonly Dictionary<string, List<GameObject>> Spawned = new Dictionary<string, List<GameObject>>();
        private static readonly Dictionary<string, string> SpawnedKeys = new Dictionary<string, string>();

        // Keyed quest givers spawned per camp, and the ids they were spawned for.
        private static readonly Dictionary<string, List<GameObject>> SpawnedKeyed = new Dictionary<string, List<GameObject>>();
        private static readonly Dictionary<string, string> SpawnedKeyedIds = new Dictionary<string, string>();

        private static void EnsureSpawned(Camp camp)
        {
            EnsureKeyedNpcs(camp);
            // The progression keys this camp's buildings depend on that are set now.
            string keys = string.Join(",", camp.Buildings.Select(b => b.RequiredKey)
                .Where(k => k != null).Distinct().Where(k => ProgressionKeys.HasLocal(k)).ToArray());
            // The key string is a fingerprint in building-list order, so it only differs when a
            // required key has newly become set or unset.
            if (Spawned.TryGetValue(camp.Id, out List<GameObject> spawned))
            {
                spawned.RemoveAll(go => go == null);
                // With the same keys, the camp is rebuilt only when none of its objects survive;
                // partial losses are left as they are.
                if (spawned.Count > 0 && SpawnedKeys.TryGetValue(camp.Id, out string loadedKeys) && loadedKeys == keys) return;
                // keys changed or everything is gone: rebuild the camp from scratch
                foreach (GameObject go in spawned) UnityEngine.Object.Destroy(go);
            }
            spawned = new List<GameObject>();
            Spawned[camp.Id] = spawned;
            SpawnedKeys[camp.Id] = keys;
            Vector3 basePos = camp.Position;
            basePos.y = ZoneSystem.instance.GetGroundHeight(basePos);
            // When the settlement planner has a plan for this camp, no static buildings are
            // placed, but the flight master and quest givers still spawn.
            foreach (Building b in Builds.CampBuilder.HasPlan(camp.Id) ? new List<Building>() : camp.Buildings) // settlement planner
            {
                if (b.RequiredKey != null && !ProgressionKeys.HasLocal(b.RequiredKey)) continue; // quest-gated supply
                Vector3 pos = new Vector3(basePos.x + b.X, 0f, basePos.z + b.Z);
                // Falls back to the generator's height where the ground height is not yet
                // available.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos, out float h) ? h : WorldGenerator.instance.GetHeight(pos.x, pos.z);
                GameObject go = LocalPrefab.Spawn(b.Prefab, pos, Quaternion.Euler(0f, b.Yaw, 0f), Builds.CampBuilder.PrepareVisuals);
                if (go != null) spawned.Add(go);
                else Plugin.Log.LogDebug($"Camp building '{b.Prefab}' not found");
            }
            GameObject npc = NpcSpawner.SpawnNpc(camp.FlightMaster, camp.Position);
            if (npc != null) spawned.Add(npc);
            // The starter camp gets no keyless quest givers here, and EnsureKeyedNpcs skips it
            // too.
            if (camp.Id == "starter") return;
            // Quest givers of this camp without a key, unless their role is off or
            // they are hidden from the repeatable pool
            foreach (NpcDef n in ValheimMMO.Quests.QuestManager.Db.npcs.Where(n => n.camp == camp.Id && string.IsNullOrEmpty(n.key) && n.RoleOn && !ValheimMMO.Quests.RepeatableNpcs.Hidden(n)))
            {
                GameObject giver = ValheimMMO.Npcs.NpcSpawner.SpawnNpc(n, camp.Position);
                if (giver != null) spawned.Add(giver);
            }
        }

        // The camp's keyed quest givers that are present, respawned whenever
        // that set changes.
        private static void EnsureKeyedNpcs(Camp camp)
        {
            if (camp.Id == "starter") return;
            List<NpcDef> due = ValheimMMO.Quests.QuestManager.Db.npcs
                .Where(n => n.camp == camp.Id && !string.IsNullOrEmpty(n.key) && n.Present).ToList();
            string ids = string.Join(",", due.Select(n => n.id).ToArray());
            // Unlike buildings, losing any one keyed giver (a count mismatch) respawns the whole
            // set. With no prior record and nothing due, nothing is recorded.
            if (SpawnedKeyed.TryGetValue(camp.Id, out List<GameObject> spawned))
            {
                spawned.RemoveAll(go => go == null);
                if (spawned.Count == due.Count && SpawnedKeyedIds.TryGetValue(camp.Id, out string loaded) && loaded == ids) return;
                foreach (GameObject go in spawned) UnityEngine.Object.Destroy(go);
            }
            else if (due.Count == 0)
                return;
            spawned = new List<GameObject>();
            SpawnedKeyed[camp.Id] = spawned;
            SpawnedKeyedIds[camp.Id] = ids;
            foreach (NpcDef n in due)
            {
                GameObject go = ValheimMMO.Npcs.NpcSpawner.SpawnNpc(n, camp.Position);
                if (go != null) spawned.Add(go);
            }
        }

        /// <summary>
        /// Min and max are ring radii from the start temple for the biome search. This order also
        /// sets the outposts' order in the camp list. The capital's search uses the "forest" entry,
        /// when one is found, as its anchor.
        /// </summary>
        private static readonly Outpost[] Outposts = new Outpost[]
        {
            new Outpost("forest", "Forest Outpost", Heightmap.Biome.BlackForest, 400f, 4000f, "Eir"),
            new Outpost("swamp", "Swamp Watch", Heightmap.Biome.Swamp, 800f, 6000f, "Skuld"),
            new Outpost("mountain", "Frostpeak Lodge", Heightmap.Biome.Mountain, 800f, 9000f, "Hlokk"),
            new Outpost("plains", "Fuling Front", Heightmap.Biome.Plains, 1500f, 8000f, "Gondul"),
            new Outpost("mistlands", "Mistgate", Heightmap.Biome.Mistlands, 2500f, 9500f, "Mist"),
            new Outpost("ashlands", "Emberhold", Heightmap.Biome.AshLands, 6000f, 10300f, "Hrist"),
            new Outpost("deepnorth", "Frostwatch", Heightmap.Biome.DeepNorth, 6000f, 10300f, "Svipul")
        };

        public struct Building
        {
            public string Prefab;
            public string RequiredKey;   // quest gate; null = always built
            public float X, Z, Yaw;
        }

        public class Camp
        {
            public string Id;
            public string Name;
            public Vector3 Position;
            public NpcDef FlightMaster;
            public List<Building> Buildings = new List<Building>();
            // Whether the camp is pinned on the local map this session.
            public bool Pinned => Camps.Pinned.Contains(Id);
        }

        private class Outpost
        {
            public string Id;
            public string Name;
            public string Master;
            public Heightmap.Biome Biome;
            public float MinDist;
            public float MaxDist;

            public Outpost(string id, string name, Heightmap.Biome biome, float minDist, float maxDist, string master)
            {
                Id = id;
                Name = name;
                Biome = biome;
                MinDist = minDist;
                MaxDist = maxDist;
                Master = master;
            }
        }
    }
}
