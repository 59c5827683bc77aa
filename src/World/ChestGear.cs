/*
 * Adds, at most once per filling, one level-gated Bind on Equip gear piece and one named item to
 * unbuilt world treasure chests, with the decision made and the items placed on the server. The
 * Container Awake prefix checks the chest, rolls a named item and a gear chance, applies the
 * realm-wide and per-zone caps and parks its choices in the pending collections keyed by the
 * Container. The AddDefaultItems postfix then takes those entries and adds the items to the
 * chest's inventory, and the Awake postfix discards anything still parked. So the items are placed
 * only when the fill happens during Awake, and the caps are spent at decision time, not at
 * placement.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;

namespace ValheimMMO.World
{
    // Gear in the world's treasure chests.
    //
    // A chest that is filled by the vanilla fill may also get one piece of
    // level-gated Bind on Equip gear for its zone, and a named item roll.
    // The decision is made in Awake on the server; the items are added
    // after the vanilla fill.
    [HarmonyPatch]
    public static class ChestGear
    {
        /// <summary>
        /// Custom-data key set to "1" on every piece made here, which marks it as chest gear.
        /// </summary>
        public const string KeyChestGear = "ValheimMMO.ChestGear";

        /// <summary>
        /// These stay null until Bind runs, so each reader falls back to the same defaults that
        /// Bind registers.
        /// </summary>
        private static ConfigEntry<float> _chance, _crypt;
        private static ConfigEntry<int> _perZoneDay, _perHour;

        // Test control: force the next eligible chest.
        public static bool Force;

        /// <summary>
        /// Running counters reported by State. A roll is counted when the gear chance hits, a cap
        /// only when a hit is refused, and a placement only after AddItem succeeds.
        /// </summary>
        public static int Rolled, Placed, Capped;

        public static void Bind(ConfigFile config)
        {
            _chance = ServerConfig.Bind(config, "Loot", "ChestGearChance", 0.005f,
                "Chance that a world treasure chest holds one piece of Bind on Equip gear when it is filled or renewed (0.005 = 0.5%; 0 = never)");
            _crypt = ServerConfig.Bind(config, "Loot", "ChestGearCryptChance", 0.01f,
                "The same chance for chests inside crypts and caves");
            _perZoneDay = ServerConfig.Bind(config, "Loot", "ChestGearPerZoneDay", 1,
                "Most chest gear pieces in one map zone (a crypt, a camp) per day");
            _perHour = ServerConfig.Bind(config, "Loot", "ChestGearPerHour", 3,
                "Most chest gear pieces in the whole realm per hour");
        }

        private static double Now
        {
            // Seconds since a fixed UTC moment. Only differences between two values are used, for
            // the hour window and the daily spacing.
            get { return (System.DateTime.UtcNow - new System.DateTime(2020, 1, 1)).TotalSeconds; }
        }

        public static bool Qualifies(string prefab, ZDO zdo)
        {
            if (zdo == null || prefab == null) return false;
            if (!prefab.StartsWith("TreasureChest_", System.StringComparison.OrdinalIgnoreCase)) return false;
            // Chests with a recorded creator count as built rather than world-spawned, and chests
            // whose default items were already added have had their fill, so both are skipped.
            if (zdo.GetLong(ZDOVars.s_creator, 0) != 0) return false;
            return !zdo.GetBool(ZDOVars.s_addedDefaultItems, false);
        }

        // Dungeon interiors sit above y = 1000; crypt and cave prefabs
        // count as inside too.
        public static bool InsideCrypt(string prefab, Vector3 pos)
        {
            return pos.y > 1000f
                || prefab.IndexOf("crypt", System.StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.IndexOf("cave", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The prefab name gives the chest's biome; on the surface the biome
        // under the chest counts too, and the easier of the two wins.
        public static Zones.Zone ZoneOf(string prefab, Vector3 pos)
        {
            Zones.Zone keyed = null;
            string n = prefab.ToLowerInvariant();
            if (n.Contains("meadows"))
                keyed = Zones.ForBiome(Heightmap.Biome.Meadows);
            else if (n.Contains("blackforest") || n.Contains("forestcrypt")
                     || n.Contains("fcrypt") || n.Contains("trollcave"))
                keyed = Zones.ForBiome(Heightmap.Biome.BlackForest);
            else if (n.Contains("swamp") || n.Contains("sunkencrypt"))
                keyed = Zones.ForBiome(Heightmap.Biome.Swamp);
            else if (n.Contains("mountain") || n.Contains("ice") || n.Contains("frost"))
                keyed = Zones.ForBiome(Heightmap.Biome.Mountain);
            else if (n.Contains("plains") || n.Contains("heath"))
                keyed = Zones.ForBiome(Heightmap.Biome.Plains);
            else if (n.Contains("dvergr") || n.Contains("mistland"))
                keyed = Zones.ForBiome(Heightmap.Biome.Mistlands);
            else if (n.Contains("ashland"))
                keyed = Zones.ForBiome(Heightmap.Biome.AshLands);
            // The ground biome is only looked up below the dungeon height, so interiors rely on
            // the prefab name alone.
            Zones.Zone keyedLow = pos.y < 1000f && WorldGenerator.instance != null
                ? Zones.ForBiome(WorldGenerator.instance.GetBiome(pos)) : null;
            // The lower Tier wins. For example, a name-keyed tier of 3 over ground of tier 2
            // returns the ground zone. If either lookup is missing, the other is used.
            if (keyed != null && keyedLow != null)
                return keyed.Tier > keyedLow.Tier ? keyedLow : keyed;
            return keyed ?? keyedLow;
        }

        private static readonly FieldInfo NviewField = AccessTools.Field(typeof(Container), "m_nview");
        private static readonly FieldInfo InvField = AccessTools.Field(typeof(Container), "m_inventory");
        /// <summary>
        /// Chests chosen in the Awake prefix that wait for the fill. Entries are keyed by the
        /// Container instance and removed by either postfix.
        /// </summary>
        private static readonly HashSet<Container> Pending = new HashSet<Container>();
        private static readonly Dictionary<Container, ItemDrop.ItemData> PendingNamed = new Dictionary<Container, ItemDrop.ItemData>();
        private static readonly HashSet<Container> PendingGear = new HashSet<Container>();
        /// <summary>
        /// Maps a zone key "x,y" to the time of that zone's last placement.
        /// </summary>
        private static readonly Dictionary<string, double> ZoneDay = new Dictionary<string, double>();
        /// <summary>
        /// Times of the placements in the current hour, oldest first.
        /// </summary>
        private static readonly Queue<double> HourWindow = new Queue<double>();

        public static ItemDrop.ItemData Make(Zones.Zone zone)
        {
            using (LootRng.Fresh())
                return MakeImpl(zone);
        }

        private static ItemDrop.ItemData MakeImpl(Zones.Zone zone)
        {
            // The gear tier is clamped to the highest open tier, and the rarity ceiling comes from
            // the zone's top level clamped to the level cap.
            int tier = Mathf.Min(zone.Tier, LootRoller.MaxOpenTier);
            Rarity best = LootRoller.BestForLevel(Mathf.Min(zone.Max, OpenZones.LevelCap));
            float r = Random.value;
            // A draw below 0.6 gives Magic, below 0.98 gives Rare, and anything else gives Elite.
            // The result is then lowered to the ceiling, so r = 0.99 with a Rare ceiling yields
            // Rare.
            Rarity roll = r < 0.6f ? Rarity.Magic : r < 0.98f ? Rarity.Rare : Rarity.Elite;
            if ((int)roll > (int)best) roll = best;
            // The integer range excludes 4, so the role is 1, 2 or 3.
            ItemRole role = (ItemRole)Random.Range(1, 4);
            ItemDrop.ItemData it = LootRoller.CreateGear(tier, roll, role);
            if (it == null) return null;
            Binding.Set(it, BindType.Equip);
            it.m_customData[KeyChestGear] = "1";
            return it;
        }

        // Realm-wide hourly cap and per-zone daily spacing; a cap of 0
        // turns chest gear off.
        private static bool CapsAllow(Vector3 pos)
        {
            // Entries older than 3600 s are pruned first, so the count covers only the last hour.
            // Three placements in that hour block a fourth under the default cap.
            double now = Now;
            while (HourWindow.Count > 0 && now - HourWindow.Peek() > 3600) HourWindow.Dequeue();
            if (HourWindow.Count >= Mathf.Max(0, _perHour?.Value ?? 3)) return false;
            int perZoneDay = Mathf.Max(0, _perZoneDay?.Value ?? 1);
            if (perZoneDay <= 0) return false;
            Vector2s zone = ZoneSystem.GetZone(pos);
            double last;
            // Placements in one zone must be 86400 / perZoneDay seconds apart. With a value of 2
            // that is 43200 s. A zone with no entry is always allowed.
            return !ZoneDay.TryGetValue(zone.x + "," + zone.y, out last) || now - last >= 86400.0 / perZoneDay;
        }

        private static void Spend(Vector3 pos)
        {
            double now = Now;
            HourWindow.Enqueue(now);
            Vector2s zone = ZoneSystem.GetZone(pos);
            ZoneDay[zone.x + "," + zone.y] = now;
        }

        // Decides on the server, before the vanilla fill, whether this chest
        // gets gear or a named item.
        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPrefix]
        private static void Container_Awake_Pre(Container __instance)
        {
            // Clients never decide, so only the server's roll and caps apply.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null) return;
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!Qualifies(prefab, zdo)) return;
            Vector3 pos = zdo.GetPosition();
            // Force is read once, so it holds for this chest even though it is cleared further
            // down.
            bool forced = Force;
            float rate = InsideCrypt(prefab, pos) ? (_crypt?.Value ?? 0.01f) : (_chance?.Value ?? 0.005f);
            Zones.Zone fnZone = ZoneOf(prefab, pos);
            // Forced chests get no named roll, and without a zone nothing is rolled at all.
            ItemDrop.ItemData named = !forced && fnZone != null
                ? NamedItems.Roll("chest", fnZone.Name, null, 0, 1f) : null;
            bool gear = forced || Random.value < rate;
            if (!gear && named == null) return;
            // Forced gear still needs a zone, because Make reads its tier and levels.
            if (fnZone == null) return; // no zone, no roll
            if (gear)
            {
                Rolled++;
                // Forced gear bypasses the caps and, further down, does not spend them.
                if (!forced && !CapsAllow(pos)) { Capped++; gear = false; }
            }
            if (!gear && named == null) return;
            // The fill only matters on the owner, so ownership is taken first. If it still can't
            // be had, the method leaves with Force unchanged.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            if (!zdo.IsOwner()) return;
            Force = false;
            Pending.Add(__instance);
            if (gear) PendingGear.Add(__instance);
            if (named != null) PendingNamed[__instance] = named;
            LastChest = prefab;
            if (gear && !forced) Spend(pos);
        }

        // Adds the decided items once the vanilla fill has run.
        [HarmonyPatch(typeof(Container), "AddDefaultItems"), HarmonyPostfix]
        private static void Container_AddDefaultItems(Container __instance)
        {
            // Remove both tests for and clears the entry, so only a chest chosen in Awake is
            // handled, and only once.
            if (!Pending.Remove(__instance)) return;
            ZNetView nview = NviewOf(__instance);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()
                || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The zone is recomputed here from the transform position.
            Zones.Zone zone = ZoneOf(Utils.GetPrefabName(__instance.gameObject), __instance.transform.position);
            Inventory inv = InvField.GetValue(__instance) as Inventory;
            ItemDrop.ItemData named;
            // The named item is added before the gear. If AddItem fails, it is dropped without a
            // log.
            if (PendingNamed.TryGetValue(__instance, out named))
            {
                PendingNamed.Remove(__instance);
                if (inv != null && inv.AddItem(named))
                    Plugin.Log.LogInfo($"Chest gear: named {ItemCodec.DisplayName(named)} in {LastChest} at {__instance.transform.position}");
            }
            // Gear is made only now, and only if this chest was chosen for gear and a zone exists.
            ItemDrop.ItemData it = PendingGear.Remove(__instance) && zone != null ? Make(zone) : null;
            if (it == null) return;
            if (inv == null || !inv.AddItem(it)) return;
            Placed++;
            LastItem = ItemCodec.DisplayName(it);
            Plugin.Log.LogInfo($"Chest gear: {LastItem} in {LastChest} at {__instance.transform.position}");
        }

        // Whatever was not placed while Awake ran is dropped.
        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        private static void Container_Awake_Post(Container __instance)
        {
            // Clears whatever the fill did not consume, so no entry outlives this Awake.
            Pending.Remove(__instance);
            PendingGear.Remove(__instance);
            PendingNamed.Remove(__instance);
        }

        private static ZNetView NviewOf(Container c)
        {
            return NviewField.GetValue(c) as ZNetView;
        }

        /// <summary>
        /// Clears only the cap history. The counters and the Last values stay.
        /// </summary>
        public static void ResetCaps()
        {
            ZoneDay.Clear();
            HourWindow.Clear();
        }
        public static string LastItem = "";
        public static string LastChest = "";

        public static object State()
        {
            // A snapshot for inspection. The config fields read null before Bind has run.
            return new
            {
                chance = _chance?.Value, crypt = _crypt?.Value, perZoneDay = _perZoneDay?.Value, perHour = _perHour?.Value,
                rolled = Rolled, placed = Placed, capped = Capped,
                hourLive = HourWindow.Count, zonesLive = ZoneDay.Count,
                lastItem = LastItem, lastChest = LastChest, force = Force
            };
        }

    }
}
