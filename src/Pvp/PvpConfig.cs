using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace ValheimMMO.Pvp
{
    /// <summary>pvp.json: honor rules, prestige ranks, PvP zones and the vendors' gear.</summary>
    public class PvpDb
    {
        public HonorDef honor = new HonorDef();
        public List<RankDef> ranks = new List<RankDef>();
        public List<ZoneDef> zones = new List<ZoneDef>();
        public List<VendorDef> vendors = new List<VendorDef>();
        public GearDef gear = new GearDef();
    }

    /// <summary>
    /// Defaults here apply to any field the file leaves out.
    /// </summary>
    public class HonorDef
    {
        /// <summary>Honor for a kill, before scaling.</summary>
        public float killBase = 10f;
        /// <summary>Extra honor per level of the victim.</summary>
        public float killPerLevel = 0.4f;
        /// <summary>Per level of level difference between you and the victim, +/- this share.</summary>
        public float levelDiffBonus = 0.05f;
        /// <summary>Killing someone more than this many levels below you earns nothing.</summary>
        public int maxLevelsBelow = 10;
        /// <summary>Kills 1..n of the same victim in the window pay this share of the base.</summary>
        public List<float> diminishing = new List<float> { 1f, 0.75f, 0.5f, 0.25f };
        /// <summary>Hours the diminishing counter looks back.</summary>
        public float windowHours = 24f;
        /// <summary>Party members within this many meters of the kill share honor.</summary>
        public float groupRange = 60f;
        /// <summary>The killer must be within this many meters of the victim.</summary>
        public float killRange = 80f;
        /// <summary>One victim can't give honor again sooner than this many seconds.</summary>
        public float victimCooldownSeconds = 30f;
        public int maxHonor = 75000;
    }

    public class RankDef
    {
        public string title;
        /// <summary>Lifetime honor needed.</summary>
        public int honor;
    }

    public class ZoneDef
    {
        public string id;
        public string name;
        public int minLevel;
        public int maxLevel;
        public float x;
        public float z;
        public string biome = "Plains";
        /// <summary>PvP radius in meters.</summary>
        public float radius = 180f;
        public float minDist = 1500f;
        public float maxDist = 9000f;
        /// <summary>Marker props strung along the border.</summary>
        public string border = "piece_brazierfloor01|fire_pit";
        public float borderEvery = 10f;
        /// <summary>Hand-built boundary props (local x/z; yaw in radians).</summary>
        public List<List<SitePart>> markers = new List<List<SitePart>>();
        public float markerSpacing = 40f;
        public ObjectiveDef objective = new ObjectiveDef();
    }

    public class ObjectiveDef
    {
        public string name = "the stones";
        /// <summary>Within this many meters of the objective's center.</summary>
        public float radius = 12f;
        public float captureSeconds = 60f;
        public float holdMinutes = 15f;
        public float tickSeconds = 60f;
        public int tickHonor = 10;
        public int captureHonor = 50;
        public string ring = "stone_pillar";
        public int ringCount = 8;
        public string center = "piece_brazierfloor01";
        public List<SitePart> site = new List<SitePart>();
        public string buffName = "Favor";
        public float buffDamage = 5f;
        public float buffReduction = 5f;
    }

    /// <summary>One prop of a hand-built site (local x/z; yaw in radians).</summary>
    public class SitePart
    {
        public string p;
        public float x;
        public float z;
        public float yaw;
        public float size;
        public float sink;
        public float spin;
        public float scale = 1f;
    }

    public class VendorDef
    {
        public string id;
        public string name;
        /// <summary>Name of a zone, or empty for the road between zones.</summary>
        public string camp;
        public float x;
        public float z;
        /// <summary>Facing in radians.</summary>
        public float facing;
    }

    public class GearDef
    {
        public float resolveShare = 0.15f;
        public float resolveCap = 30f;
        public float dealtShare = 0.5f;
        /// <summary>Armor price share per equipment slot.</summary>
        public Dictionary<string, float> slotPrice = new Dictionary<string, float>();
        public List<GearTierDef> tiers = new List<GearTierDef>();
    }

    public class GearTierDef
    {
        public int tier;
        public string name;
        public int minLevel;
        public int armorRank;
        public int weaponRank;
        public int itemLevelBonus = 3;
        public int price = 1000;
        /// <summary>equipment slot name -> family -> prefab.</summary>
        public Dictionary<string, Dictionary<string, string>> armor = new Dictionary<string, Dictionary<string, string>>();
        public List<string> weapons = new List<string>();
        public List<string> shields = new List<string>();
    }

    public static class PvpData
    {
        public static PvpDb Db = new PvpDb();
        public static string LoadedFrom = "";

        public static void Load(string overridePath)
        {
            try
            {
                string json;
                // A missing override file falls back silently to the built-in copy.
                if (!string.IsNullOrEmpty(overridePath) && File.Exists(overridePath))
                {
                    json = File.ReadAllText(overridePath);
                    LoadedFrom = overridePath;
                }
                else
                {
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimMMO.pvp.json"))
                    {
                        // Returns with the previous Db and LoadedFrom untouched.
                        if (s == null) { Plugin.Log.LogWarning("PvP: no pvp.json built in"); return; }
                        using (var r = new StreamReader(s)) json = r.ReadToEnd();
                    }
                    LoadedFrom = "built in";
                }
                // Replace makes lists and dictionaries from the file replace the defaults instead
                // of being appended. A four-value diminishing list stays four values, not eight.
                Db = JsonConvert.DeserializeObject<PvpDb>(json,
                     new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new PvpDb();
                // Problems are only logged, and the loaded data is used as it is.
                foreach (var problem in Problems()) Plugin.Log.LogError("PvP: " + problem);
                Plugin.Log.LogInfo($"PvP: {Db.ranks.Count} ranks, {Db.zones.Count} zones, " +
                                   $"{Db.gear.tiers.Count} gear tiers ({LoadedFrom})");
            }
            catch (Exception e)
            {
                // Any read or parse error leaves the defaults: no ranks, zones, vendors or gear
                // tiers. LoadedFrom may already name the override file that failed.
                Plugin.Log.LogError("PvP: could not read pvp.json: " + e.Message);
                Db = new PvpDb();
            }
        }

        public static List<string> Problems()
        {
            var problems = new List<string>();
            // Ranks must rise strictly in honor in file order, e.g. 0, 500, 500 is flagged.
            for (int i = 1; i < Db.ranks.Count; i++)
                if (Db.ranks[i].honor <= Db.ranks[i - 1].honor)
                    problems.Add($"rank {i + 1} ({Db.ranks[i].title}) needs no more honor than the one before");
            foreach (var z in Db.zones)
            {
                if (string.IsNullOrEmpty(z.id)) problems.Add("a zone without an id");
                // A zone needs at least 40 m of radius, and its objective must be strictly smaller
                // than it.
                if (z.radius < 40) problems.Add($"zone {z.id}: radius {z.radius} is too small");
                if (z.objective != null && z.objective.radius >= z.radius)
                    problems.Add($"zone {z.id}: the objective is bigger than the zone");
                // Biome names are matched case-insensitively, and a null biome is flagged.
                if (!Enum.TryParse<Heightmap.Biome>(z.biome ?? "", true, out _))
                    problems.Add($"zone {z.id}: unknown biome '{z.biome}'");
            }
            // The comparison is case-sensitive, and two zones without an id also count as a
            // repeat.
            if (Db.zones.Select(z => z.id).Distinct().Count() != Db.zones.Count)
                problems.Add("two zones share an id");
            foreach (var t in Db.gear.tiers)
            {
                // PvP gear must stay below the dungeon Epics.
                if (t.itemLevelBonus > 3)
                    problems.Add($"gear tier {t.tier}: item level bonus {t.itemLevelBonus} would put PvP gear above the dungeon Epics (+3)");
                // Tiers must lie in 0 to World.Zones.TierCount - 1.
                if (t.tier < 0 || t.tier >= World.Zones.TierCount)
                    problems.Add($"gear tier {t.tier} doesn't exist");
            }
            return problems;
        }

        /// <summary>
        /// Case-sensitive, the first match wins, and null is returned when nothing matches.
        /// </summary>
        public static ZoneDef Zone(string id) => Db.zones.FirstOrDefault(z => z.id == id);
        public static GearTierDef GearTier(int tier) => Db.gear.tiers.FirstOrDefault(t => t.tier == tier);
    }
}
