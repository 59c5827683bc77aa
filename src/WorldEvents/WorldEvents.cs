using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.WorldEvents
{
    /// <summary>
    /// Fields missing from the file keep the defaults written here.
    /// </summary>
    public class WorldEventFile
    {
        public string note;
        public string riftPrefab = "Spawner_GreydwarfNest";
        public List<EventDef> events = new List<EventDef>();
        public List<WorldBossDef> bosses = new List<WorldBossDef>();
    }

    public class EventDef
    {
        public string id, zone;
        public string name, camp, objective;
        public string type = "assault";
        public float minutes = 15f, radius = 60f;
        public int waves = 4, waveSize = 4;
        public float perPlayer = 0.75f;
        public int maxWave = 14; // optional cap on a wave, 0 for no cap
        public float waveGap = 12f;
        public float waveTimeout = 120f;
        public float waveEvery = 35f;
        public int maxAlive = 14;
        public List<string> mobs = new List<string>();
        public List<string> finalWave = new List<string>();
        public string rank = "Normal";
        public float eliteChance = 0.1f;
        public float riftHealth = 3000f, riftPerPlayer = 0.6f;
        public float breach = 1f;
        public float rewardQuests = 1f, perWaveQuests = 0.15f;
        public float xpLevels = 0.25f, lootChance = 0.35f;
    }

    public class WorldBossDef
    {
        public string id, name, zone, prefab, camp, yell, deathYell;
        public float distance = 650f;
        public int level = 10;
        public float scale = 1.5f;
        public float health = 10000f, perPlayer = 1.2f, damage = 1.5f;
        public float radius = 45f, leash = 70f;
        public float enrageSeconds = 480f, enrageDamage = 2.5f;
        public float despawnHours = 2f;
        // Attacks are scripted rather than vanilla, each with a telegraph the player can read.
        public List<MechanicDef> mechanics = new List<MechanicDef>();
        public int items = 1; // quest items rolled per kill
        public int perPlayers = 3, itemLevelBonus = 2;
        public float rewardQuests = 2f, xpLevels = 0.5f;
    }

    public class MechanicDef
    {
        public string name, text;
        public string type = "slam";
        public float every = 20f, first = 12f, windup = 3f;
        public float radius = 6f, damage = 50f, push = 20f, below = 1f;
        public string element = "blunt";
        public int targets = 1; // players damaged per slam; grows with the group size
        public int perPlayers;
        public int maxExtra;
        public float growth; // extra damage per repeat of a pulse, 0.2 is an extra 20% on each one
        public string fx, sfx;
        public List<string> adds = new List<string>(); // creature specs for the add rounds
        /// <summary>
        /// Extra targets or adds per perPlayers players beyond the first. perPlayers 2 and 5
        /// players give (5 - 1) / 2 = 2. A maxExtra of 0 caps at 99.
        /// </summary>
        public int Extra(int n) { return perPlayers <= 0 ? 0 : Mathf.Clamp((n - 1) / perPlayers, 0, maxExtra > 0 ? maxExtra : 99); }
        /// <summary>Players hit per slam, growing with the group.</summary>
        public int Targets(int n) { return Mathf.Max(1, targets) + Extra(n); }
        /// <summary>
        /// No adds listed means no add round, whatever the group size.
        /// </summary>
        public int AddCount(int n) { return adds != null && adds.Count > 0 ? adds.Count + Extra(n) : 0; }
        /// <summary>
        /// Grows linearly with the repeat k. damage 50, growth 0.2, k 3 gives 50 * 1.6 = 80.
        /// Negative values count as 0.
        /// </summary>
        public float PulseDamage(int k) { return Mathf.Max(0f, damage) * (1f + Mathf.Max(0f, growth) * Mathf.Max(0, k)); }
    }

    /// Loads the event and boss definitions.
    public static class WorldEventDefs
    {
        public static WorldEventFile Data = new WorldEventFile();

        static readonly HashSet<string> BossNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public static void Load(string path)
        {
            try
            {
                // A missing file reads as "{}" and a literal null as an empty file, so Data is
                // never null.
                Data = JsonConvert.DeserializeObject<WorldEventFile>(Core.DataFiles.Text(path) ?? "{}") ?? new WorldEventFile();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Failed to load " + path + ": " + e.Message);
                // A parse failure leaves no definitions at all rather than keeping the previous
                // ones.
                Data = new WorldEventFile();
            }
            foreach (var b in Data.bosses)
                if (b.mechanics == null) b.mechanics = new List<MechanicDef>();
            BossNames.Clear();
            // Rebuilt on every load, matched ignoring case.
            foreach (var b in Data.bosses) BossNames.Add(b.name);
            Plugin.Log.LogInfo($"Loaded {Data.events.Count} world events and {Data.bosses.Count} world bosses");
        }

        /// <summary>
        /// Ids match ignoring case. The first match wins, and null means none.
        /// </summary>
        public static EventDef Event(string id) { return Data.events.Find(e => string.Equals(e.id, id, System.StringComparison.OrdinalIgnoreCase)); }
        public static WorldBossDef Boss(string id) { return Data.bosses.Find(b => string.Equals(b.id, id, System.StringComparison.OrdinalIgnoreCase)); }
        public static bool IsBossName(string name) { return name != null && BossNames.Contains(name); }

        /// <summary>The tier sits in a zone file, so every definition that reaches a zone follows it rather than a number in the row.</summary>
        public static Zones.Zone ZoneOf(string zone)
        {
            // A zone matches by its name or by its biome's name. The first match wins, and null
            // means none.
            return Zones.All.FirstOrDefault(z => string.Equals(z.Name, zone, System.StringComparison.OrdinalIgnoreCase) ||
                                                 string.Equals(z.Biome.ToString(), zone, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The midpoint rounded up: Min 3, Max 6 gives (3 + 6 + 1) / 2 = 5.
        /// </summary>
        public static int LevelOf(Zones.Zone z) { return (z.Min + z.Max + 1) / 2; }

        /// <summary>The creature prefab a spec names on this install: options separated by '|', the first that exists wins,
        /// with an optional ':rank' at the end.</summary>
        public static string Resolve(string spec, out string rank)
        {
            rank = null;
            if (string.IsNullOrEmpty(spec) || ZNetScene.instance == null) return null;
            // The last colon splits off the rank. A colon at the very start is kept as part of the
            // spec.
            int colon = spec.LastIndexOf(':');
            // "A|B:Elite" gives rank "Elite" and tries A, then B.
            if (colon > 0) { rank = spec.Substring(colon + 1); spec = spec.Substring(0, colon); }
            foreach (string option in spec.Split('|'))
            {
                var go = ZNetScene.instance.GetPrefab(option.Trim());
                // The prefab must be a creature. The prefab's own name is returned.
                if (go != null && go.GetComponent<Character>() != null) return go.name;
            }
            // No option exists here. The rank may still have been set.
            return null;
        }
    }
}
