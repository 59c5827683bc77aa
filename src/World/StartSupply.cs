/*
 * The server places and keeps two supplies near the starter camp: a cooking corner, and wild berry
 * bushes and mushroom patches. Tick is throttled to once every ten seconds and waits for
 * ServerLean and the camp position. It places the kitchen once per session and then looks at up to
 * two new zones for plants. Every piece placed gets an int 1 on its ZDO, under KitchenKey or
 * ForageKey. The Harmony patches read the kitchen mark wherever the patched code runs, making the
 * fire need no fuel, the station always lit, and both pieces unremovable and undamageable. Plant
 * placement is seeded from zone and camp, and Good decides where a plant may stand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.World.Builds;
using ValheimMMO.World.Roads;

namespace ValheimMMO.World
{
    // Two small supplies at the starter camp, server-made and server-kept:
    // 1. A kitchen beside the camp: a fire and a cooking station that never go out and cannot be removed.
    // 2. Berry bushes and mushroom patches in the Meadows round the camp, placed once per zone.
    [HarmonyPatch]
    public static class StartSupply
    {
        // Stored on the ZDO of each piece we place, so the patches below can tell ours apart.
        public const string KitchenKey = "mmo_start_kitchen";
        /// <summary>
        /// A zone that already holds a ZDO with this mark is never planted again, which also holds
        /// across restarts.
        /// </summary>
        public const string ForageKey = "mmo_start_forage";

        // Offset of the kitchen from the camp centre.
        public const float KitchenX = -32f;
        /// <summary>
        /// For example, a camp centre at (100, 200) puts the kitchen at (68, 227).
        /// </summary>
        public const float KitchenZ = 27f;

        public const string FirePrefab = "fire_pit";
        public const string StationPrefab = "piece_cookingstation";

        // Distance band from the camp in which plants may grow.
        public const float ForageMin = 80f;
        /// <summary>
        /// Measured horizontally from the camp centre, so plants fall in a ring 80 to 260 m out.
        /// </summary>
        public const float ForageMax = 260f;

        // Zones already looked at this session.
        private static readonly HashSet<Vector2s> Foraged = new HashSet<Vector2s>();

        /// <summary>
        /// The random generator draws once per plant in this order, so reordering the array changes
        /// every zone's layout.
        /// </summary>
        private static readonly string[] Plants = { "RaspberryBush", "Pickable_Mushroom" };

        /// <summary>
        /// Holds the Time.time before which Tick does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Once set, the kitchen is not looked at again until the server restarts.
        /// </summary>
        private static bool _kitchenDone;
        /// <summary>
        /// These two counters only feed the log line.
        /// </summary>
        private static int _placedBushes;
        private static int _placedMushrooms;


        // ----- config -----
        private static ConfigEntry<bool> _kitchen;
        private static ConfigEntry<bool> _forage;
        private static ConfigEntry<float> _chance;

        /// <summary>
        /// Until Bind runs, the entries are null. KitchenOn and ForageOn then count as on, and
        /// EnsureForage falls back to a chance of 0.5.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _kitchen = ServerConfig.Bind(config, "World", "StartKitchen", true,
                "The Meadows Camp has a fire and a cooking station by its tavern (server-made, never goes out, cannot be removed)");
            _forage = ServerConfig.Bind(config, "World", "StartForage", true,
                "Raspberry bushes and mushrooms grow in the Meadows round the starter camp, outside its walls (placed once per zone)");
            _chance = ServerConfig.Bind(config, "World", "StartForageChance", 0.5f,
                "Chance per zone (64 x 64 m) of the start area of one raspberry bush, and of one mushroom patch (0 = none)");
        }

        public static bool KitchenOn => _kitchen == null || _kitchen.Value;
        public static bool ForageOn => _forage == null || _forage.Value;

        private static bool Marked(ZNetView nv, string key)
        {
            // A missing key reads as 0, so only pieces this class marked with exactly 1 qualify.
            return nv != null && nv.GetZDO() != null && nv.GetZDO().GetInt(key, 0) == 1;
        }

        // ----- keeping the kitchen on -----
        [HarmonyPatch(typeof(Fireplace), "Awake"), HarmonyPostfix]
        private static void Fireplace_Awake(Fireplace __instance)
        {
            if (!Marked(__instance.GetComponent<ZNetView>(), KitchenKey))
            {
                return;
            }
            // This turns off fuel use, refilling and switching off, only for fireplaces that carry
            // the kitchen mark.
            __instance.m_infiniteFuel = true;
            __instance.m_canRefill = false;
            __instance.m_canTurnOff = false;
        }

        // Our cooking station always counts as having a lit fire.
        [HarmonyPatch(typeof(CookingStation), "IsFireLit"), HarmonyPostfix]
        private static void CookingStation_IsFireLit(CookingStation __instance, ref bool __result)
        {
            // The postfix only turns a false into true and never dims a fire that is really lit.
            if (__result)
            {
                return;
            }
            if (Marked(__instance.GetComponent<ZNetView>(), KitchenKey))
            {
                __result = true;
            }
        }

        // Our kitchen pieces cannot be removed with a hammer.
        [HarmonyPatch(typeof(Piece), "CanBeRemoved"), HarmonyPostfix]
        private static void Piece_CanBeRemoved(Piece __instance, ref bool __result)
        {
            // A piece that was already refused stays refused; only a marked piece is changed from
            // removable to not.
            if (!__result)
            {
                return;
            }
            if (Marked(__instance.GetComponent<ZNetView>(), KitchenKey))
            {
                __result = false;
            }
        }

        // Our kitchen pieces take no damage.
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage"), HarmonyPrefix]
        private static bool WearNTear_ApplyDamage(WearNTear __instance, ref bool __result)
        {
            if (!Marked(__instance.GetComponent<ZNetView>(), KitchenKey))
            {
                return true;
            }
            // Skipping the original with a false result means the marked piece takes no damage at
            // all.
            __result = false;
            return false;
        }

        // ----- making them, on the server, once -----

        // Runs on the server at most every ten seconds.
        public static void Tick()
        {
            // Only the server places supplies, and each of these systems is used further down.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZoneSystem.instance == null || ZNetScene.instance == null
                || WorldGenerator.instance == null)
            {
                return;
            }
            if (Time.time < _next)
            {
                return;
            }
            // The timer is advanced before the Defer check, so a deferred tick waits another full
            // ten seconds.
            _next = Time.time + 10f;
            if (ServerLean.Defer("startsupply"))
            {
                return;
            }

            Vector3? camp = ResourceRefresh.StarterCamp();
            if (!camp.HasValue)
            {
                return;
            }

            // A failure is logged as a warning and the next tick tries again. Since _kitchenDone
            // stays false, the kitchen is retried too.
            try
            {
                if (KitchenOn && !_kitchenDone)
                {
                    EnsureKitchen(camp.Value);
                }
                if (ForageOn)
                {
                    EnsureForage(camp.Value);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("StartSupply: " + e.Message);
            }
        }

        // The starter camp's terrain shaper, or null until its build exists.
        private static TerrainShaper Shaper()
        {
            // Only the camp with Id "starter" is used. A missing camp, build state or build gives
            // null.
            var c = Camps.All.FirstOrDefault(x => x.Id == "starter");
            var st = c == null ? null : CampBuilder.Get(c);
            return st?.Build?.Shaper;
        }

        // Where the fire and the station go, facing the camp centre; null until the camp's shaper exists.
        public static Vector3? KitchenSpot(Vector3 camp, out float yaw)
        {
            var p = new Vector3(camp.x + KitchenX, 0f, camp.z + KitchenZ);
            // The yaw points from the spot back to the camp centre. With the offset (-32, 27),
            // Atan2(32, -27) gives about 130 degrees.
            yaw = Mathf.Atan2(camp.x - p.x, camp.z - p.z) * Mathf.Rad2Deg;
            var s = Shaper();
            if (s == null)
            {
                return null;
            }
            // The height comes from the camp's shaped terrain, not from the raw ground.
            p.y = s.Height(p.x, p.z);
            return p;
        }

        private static void EnsureKitchen(Vector3 camp)
        {
            var at = new Vector3(camp.x + KitchenX, 0f, camp.z + KitchenZ);
            var zone = ZoneSystem.GetZone(at);
            // If the zone is not loaded, the method returns without setting _kitchenDone, so a
            // later tick tries again.
            if (!ZoneSystem.instance.IsZoneLoaded(zone))
            {
                return;
            }

            var spot = KitchenSpot(camp, out var yaw);
            if (!spot.HasValue)
            {
                Plugin.Log.LogWarning("StartSupply: the starter camp's plan isn't ready; no kitchen yet");
                return;
            }

            bool fire = false;
            bool station = false;
            // A piece counts as already there when it is marked, lies within 2 m of the spot and
            // has the matching prefab hash. The fire and the station share the spot.
            foreach (var z in new List<ZDO>(ResourceRefresh.AroundZone(zone)))
            {
                if (z == null || !z.IsValid() || z.GetInt(KitchenKey, 0) != 1
                    || Utils.DistanceXZ(z.GetPosition(), spot.Value) > 2f)
                {
                    continue;
                }
                int pf = z.GetPrefab();
                if (pf == FirePrefab.GetStableHashCode())
                {
                    fire = true;
                }
                else if (pf == StationPrefab.GetStableHashCode())
                {
                    station = true;
                }
            }

            var rot = Quaternion.Euler(0f, yaw, 0f);
            if (!fire)
            {
                Mark(ResourceRefresh.Spawn(FirePrefab.GetStableHashCode(), spot.Value, rot, Vector3.one),
                    KitchenKey);
            }
            if (!station)
            {
                Mark(ResourceRefresh.Spawn(StationPrefab.GetStableHashCode(), spot.Value, rot, Vector3.one),
                    KitchenKey);
            }
            // The log is only written when at least one piece was spawned.
            if (!fire || !station)
            {
                Plugin.Log.LogInfo(string.Format(
                    "StartSupply: camp kitchen placed at {0:0.0},{1:0.0},{2:0.0} (fire {3}, station {4})",
                    spot.Value.x, spot.Value.y, spot.Value.z, fire ? "kept" : "new", station ? "kept" : "new"));
            }
            _kitchenDone = true;
        }

        private static void Mark(ZDO z, string key)
        {
            if (z == null)
            {
                return;
            }
            // A null from Spawn leaves nothing to mark. Both kitchen pieces, the fire and the
            // station, are given 10 fuel.
            z.Set(key, 1);
            if (key == KitchenKey)
            {
                // Start the kitchen with fuel in it.
                z.Set(ZDOVars.s_fuel, 10f);
            }
        }

        // ----- berry bushes and mushroom patches -----
        private static void EnsureForage(Vector3 camp)
        {
            // The chance is clamped to 0 to 1, and 0 turns foraging off.
            var chance = Mathf.Clamp01(_chance?.Value ?? 0.5f);
            if (chance <= 0f)
            {
                return;
            }
            // Walk the square of zones round the camp, foraging at most two new zones per tick.
            var center = ZoneSystem.GetZone(camp);
            // With ForageMax at 260, r = ceil(4.06) + 1 = 6, giving a 13 by 13 square of zones.
            int r = Mathf.CeilToInt(ForageMax / 64f) + 1;
            // The scan restarts at the corner on every tick. Zones already in Foraged are skipped,
            // so two fresh zones are handled per tick.
            for (int tried = 0, dx = -r; dx <= r && tried < 2; dx++)
            {
                for (int dy = -r; dy <= r && tried < 2; dy++)
                {
                    var z = new Vector2s(center.x + dx, center.y + dy);
                    if (!Foraged.Contains(z) && ZoneSystem.instance.IsZoneLoaded(z))
                    {
                        var dist = Utils.DistanceXZ(ZoneSystem.GetZonePos(z), camp);
                        // A zone that cannot reach into the band is marked done without a look.
                        if (dist > ForageMax + 46f || dist < ForageMin - 46f)
                        {
                            Foraged.Add(z);
                            continue;
                        }

                        // Unloaded zones are never added, so they are handled once a player loads
                        // them.
                        Foraged.Add(z);
                        tried++;
                        ForageZone(z, camp, chance);
                    }
                }
            }
        }

        private static void ForageZone(Vector2s zone, Vector3 camp, float chance)
        {
            // A zone that already holds one of our plants has been done.
            var existing = new List<ZDO>(ResourceRefresh.AroundZone(zone));
            foreach (var z in existing)
            {
                if (z != null && z.IsValid() && z.GetInt(ForageKey, 0) == 1 && z.GetSector() == zone)
                {
                    return;
                }
            }

            var shaper = Shaper();
            // With no shaper, the zone is left unplanted. It is already in Foraged, so it is not
            // looked at again this session.
            if (shaper == null)
            {
                return;
            }

            // The seed mixes the zone and the whole-metre camp position. The same world and camp
            // give the same plants, and int overflow simply wraps.
            var rng = new System.Random(
                zone.x * 73856093 ^ zone.y * 19349663 ^ (int)camp.x * 83492791
                ^ (int)camp.z * 40503);
            var questSpots = QuestSpots();

            int n = 0;
            foreach (string plant in Plants)
            {
                // Each plant type gets its own draw. At a chance of 0.5, a zone has a bush half
                // the time and, independently, a mushroom patch half the time.
                if (rng.NextDouble() >= chance)
                {
                    continue;
                }
                bool bush = plant == "RaspberryBush";
                int count = bush ? 1 : 3;

                Vector3? first = null;
                // The method makes up to 12 tries for the first spot, each within 28 m of the zone
                // centre on both axes. If all of them fail, that plant type is skipped for this
                // zone.
                for (int k = 0; k < 12 && first == null; k++)
                {
                    var at = ZoneSystem.GetZonePos(zone);
                    var p = new Vector3(
                        at.x + (float)(rng.NextDouble() * 56.0 - 28.0), 0f,
                        at.z + (float)(rng.NextDouble() * 56.0 - 28.0));
                    float y;
                    if (Good(p, camp, shaper, existing, questSpots, out y))
                    {
                        p.y = y;
                        first = p;
                    }
                }
                if (first == null)
                {
                    continue;
                }

                // Every member after the first is placed 0.8 to 2.2 m from the first in a random
                // direction. A member that fails Good is skipped, so a patch may come out smaller.
                for (int i = 0; i < count; i++)
                {
                    var at = first.Value;
                    if (i > 0)
                    {
                        float a = (float)(rng.NextDouble() * Math.PI * 2.0);
                        float r = 0.8f + (float)rng.NextDouble() * 1.4f;
                        at = new Vector3(at.x + Mathf.Cos(a) * r, 0f, at.z + Mathf.Sin(a) * r);
                        float y;
                        if (!Good(at, camp, shaper, existing, questSpots, out y))
                        {
                            continue;
                        }
                        at.y = y;
                    }

                    var z = ResourceRefresh.Spawn(
                        plant.GetStableHashCode(), at,
                        Quaternion.Euler(0f, (float)(rng.NextDouble() * 360.0), 0f), Vector3.one);
                    if (z != null)
                    {
                        z.Set(ForageKey, 1);
                        // Each new plant is added to the list so that later spots in the same zone
                        // are checked against it.
                        existing.Add(z);
                        n++;
                        if (bush)
                        {
                            _placedBushes++;
                        }
                        else
                        {
                            _placedMushrooms++;
                        }
                    }
                }
            }
            if (n > 0)
            {
                Plugin.Log.LogInfo(string.Format(
                    "StartSupply: {0} plants in zone {1},{2} ({3} bushes, {4} mushrooms so far)",
                    n, zone.x, zone.y, _placedBushes, _placedMushrooms));
            }
        }

        // Quest area centres and spots, which plants keep clear of.
        private static List<Vector3> QuestSpots()
        {
            // A failure while reading quest areas is swallowed, leaving whatever spots were
            // collected so far.
            var spots = new List<Vector3>();
            try
            {
                foreach (var a in QuestAreas.All())
                {
                    spots.Add(a.Center);
                    spots.AddRange(a.Spots);
                }
            }
            catch (Exception)
            {
            }
            return spots;
        }

        // Whether a plant may grow at p: in the band, in the Meadows, on dry, flat, untouched ground,
        // clear of roads, camps, quest spots, wards and what players have built.
        public static bool Good(Vector3 p, Vector3 camp, TerrainShaper shaper,
            List<ZDO> around, List<Vector3> questSpots, out float y)
        {
            // On any rejection, y stays 0. On success it is the ground height at p.
            y = 0f;
            float d = Utils.DistanceXZ(camp, p);
            if (d < ForageMin || d > ForageMax)
            {
                return false;
            }

            if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Meadows)
            {
                return false;
            }
            // The spot is refused where the camp's shaper has moved the ground.
            if (shaper != null && shaper.Moved(p.x, p.z))
            {
                return false;
            }

            float h;
            // The ground must lie at least 1.5 m above water level.
            if (!ZoneSystem.instance.GetGroundHeight(p, out h)
                || h < ZoneSystem.instance.m_waterLevel + 1.5f)
            {
                return false;
            }

            // The ground must be roughly level around the spot.
            foreach (var off in new[]
            {
                new Vector2(1.5f, 0f), new Vector2(-1.5f, 0f), new Vector2(0f, 1.5f), new Vector2(0f, -1.5f)
            })
            {
                float o;
                // All four points 1.5 m away must have ground within 0.7 m of the centre height.
                if (!ZoneSystem.instance.GetGroundHeight(p + new Vector3(off.x, 0f, off.y), out o)
                    || Mathf.Abs(o - h) > 0.7f)
                {
                    return false;
                }
            }

            if (ResourceRefresh.Excluded(p, 10f))
            {
                return false;
            }
            if (Roads.RoadNet.Graph != null && Roads.RoadNet.CorridorAt(p, 8f) != null)
            {
                return false;
            }

            foreach (var c in Camps.All)
            {
                // Every camp, not just the starter camp, keeps plants 90 m away.
                if (Utils.DistanceXZ(c.Position, p) < 90f)
                {
                    return false;
                }
            }
            foreach (var q in questSpots)
            {
                if (Utils.DistanceXZ(q, p) < 30f)
                {
                    return false;
                }
            }

            foreach (var z in around)
            {
                if (z == null || !z.IsValid())
                {
                    continue;
                }
                var ep = z.GetPosition();
                float dd = Utils.DistanceXZ(ep, p);
                // Only objects within 40 m matter. A ward with a creator anywhere in that range
                // rejects the spot.
                if (dd > 40f)
                {
                    continue;
                }
                if (Access.IsWard(z) && z.GetLong(ZDOVars.s_creator, 0L) != 0)
                {
                    return false;
                }
                // Any object with a creator within 12 m also rejects the spot.
                if (z.GetLong(ZDOVars.s_creator, 0L) != 0 && dd < 12f)
                {
                    return false;
                }
                // Any object closer than 2.2 m rejects the spot, unless its height differs from
                // the ground by 6 m or more.
                if (dd < 2.2f && Mathf.Abs(ep.y - h) < 6f)
                {
                    return false;
                }
            }

            y = h;
            return true;
        }
    }
}
