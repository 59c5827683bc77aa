/*
 * Loads the wandering-trader settings from JSON into one TraderFile, drops traders and stock rows
 * that break its rules, and answers lookups over the result. The first read of Data calls Load.
 * Load also empties the cache of barter NpcDefs so that DefOf builds them again from the new data.
 * Trader ids are matched without regard to case. Errands turns each trader's errand into one
 * delivery quest for each distinct camp on its route that has an errand-giver, with level and gold
 * taken from that camp's zone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Quests;
using ValheimMMO.World;
using static ValheimMMO.World.Zones;

namespace ValheimMMO.Npcs.Traders
{
    // wandering_traders.json, next to ValheimMMO.dll, or the built-in copy.
    public class TraderNamed
    {
        public string id;
        public float hoursMin = 5f, hoursMax = 7f;
        /// <summary>
        /// Empty or null means every zone, since InZone treats such a list as matching anything.
        /// </summary>
        public List<string> zones = new List<string>();
    }
    public class TraderFoe { public string prefab; public string label; public int count = 1; }
    public class TraderFoes
    {
        public List<TraderFoe> normal = new List<TraderFoe>();
        public List<TraderFoe> hard = new List<TraderFoe>();
    }
    public class TraderOffering { public string prefab; public string label; public int need = 50; }
    public class TraderErrand
    {
        public string title;
        public string text;          // "{npc}" is who receives the delivery, "{camp}" the camp's name
        public string completeText;
    }
    public class TraderLook
    {
        public string model = "male";
        public string hair, beard, hairColor, skinColor;
        public string helmet, chest, legs, cape, weapon, shield;
    }
    public class TraderDef
    {
        public string id, name, title, speciality, lore, greeting;
        public int escorts;
        public bool cart;
        public TraderErrand errand;
        // Each camp, in order. At least two camps, or the trader is dropped.
        public List<string> route = new List<string>();
        /// <summary>
        /// Load raises stayMax to stayMin when it is smaller, so 90/60 becomes 90/90.
        /// </summary>
        public int stayMin = 40, stayMax = 80;
        public float deathScale = 1f;
        public float healthScale = 30f;      // x the health of the strongest camp's guard band
        public TraderLook look = new TraderLook();
        /// <summary>
        /// Load removes any row with no prefab, a "|" in the prefab, qtyMax below qtyMin, a weight
        /// of zero or less, or hoursMax below hoursMin.
        /// </summary>
        public List<TraderRow> pool = new List<TraderRow>();
        public List<TraderNamed> named = new List<TraderNamed>();
        public List<TraderOffering> offerings = new List<TraderOffering>();
        public List<string> professions = new List<string>();
    }

    public class TraderFile
    {
        public string salt = "";
        public float speed = 1.4f;            // m/s
        public float segmentMeters = 250f;

        // The road: how often a trip meets something, and how often that is more than they can fight.
        public float encounterChance = 0.08f;
        public float hardShare = 0.06f;
        public float deathOnHard = 0.01f;
        public int fightMinSeconds = 60, fightMaxSeconds = 180;
        public int hardMinSeconds = 240, hardMaxSeconds = 480;
        public float fleeChance = 0.4f;
        public float escapeChance = 0.7f;
        public float spawnRange = 90f;
        public float despawnRange = 140f;

        public int itemsMin = 3, itemsMax = 5;
        public int perPlayerMax = 2;
        public float namedChance = 0.25f;
        public float errandChance = 0.5f;
        public int avengeNeed = 50;
        public int ritualNeed = 5;
        public int returnDiscountPct = 15;
        public int returnDiscountDays = 7;
        public int helpDiscountPct = 10;
        public int helpDiscountHours = 2;
        public string keeper = "skuli";
        public int activeDays = 7;

        public int scarcityMinutes = 60;
        public float scarceChance = 0.5f, scarceWeight = 2f;

        public Dictionary<string, List<TraderGood>> professionGoods = new Dictionary<string, List<TraderGood>>();
        public Dictionary<string, string> professionHints = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by zone; FoesOf falls back to the first entry when a zone has none.
        /// </summary>
        public Dictionary<string, TraderFoes> foes = new Dictionary<string, TraderFoes>();
        public List<TraderDef> traders = new List<TraderDef>();
    }

    public static class TraderData
    {
        public const string CampTag = "wandering";
        /// <summary>
        /// Every errand quest id starts with this, which is how IsErrand tells them apart from
        /// other quests.
        /// </summary>
        public const string ErrandPrefix = "tr_";

        /// <summary>
        /// Holds the file path only when the file exists on disk, otherwise "built in".
        /// </summary>
        public static string LoadedFrom = "";
        private static TraderFile _data;
        /// <summary>
        /// The first access runs Load, so any caller can read Data without loading it first.
        /// </summary>
        public static TraderFile Data { get { if (_data == null) Load(); return _data; } }

        public static void Load()
        {
            // If the assembly has no directory this is null and becomes "", so the path is just
            // the file name.
            string next = Path.GetDirectoryName(typeof(TraderData).Assembly.Location);
            string path = Path.Combine(next ?? "", "wandering_traders.json");
            try
            {
                // If DataFiles.Text gives null, "{}" yields a TraderFile with all defaults and no
                // traders, and a null result is replaced the same way.
                _data = JsonConvert.DeserializeObject<TraderFile>(DataFiles.Text(path) ?? "{}") ?? new TraderFile();
                LoadedFrom = File.Exists(path) ? path : "built in";
            }
            catch (Exception e)
            {
                // A file that cannot be parsed leaves the defaults in place, so the game runs with
                // no wandering traders instead of failing.
                Plugin.Log.LogError("Traders: could not read wandering_traders.json: " + e.Message);
                _data = new TraderFile();
            }
            // A trader needs an id and a route of at least two camps; anything else is removed
            // before other code sees it.
            _data.traders.RemoveAll(t => string.IsNullOrEmpty(t.id) || t.route == null || t.route.Count < 2);
            foreach (var t in _data.traders)
            {
                t.pool.RemoveAll(r => string.IsNullOrEmpty(r.prefab) || r.prefab.Contains("|")
                    || r.qtyMax < r.qtyMin || r.weight <= 0 || r.hoursMax < r.hoursMin);
                t.stayMax = Mathf.Max(t.stayMin, t.stayMax);
            }
            // Cached NpcDefs are built from the old data and would keep stale names and greetings,
            // so reloading clears them.
            Defs.Clear();
            Plugin.Log.LogInfo(string.Format("Traders: {0} wandering traders ({1})", _data.traders.Count, LoadedFrom));
        }

        /// <summary>
        /// Matching ignores case, and when ids repeat the first trader in the file wins.
        /// </summary>
        public static TraderDef Get(string id)
            => id == null ? null : Data.traders.FirstOrDefault(t => string.Equals(t.id, id, StringComparison.OrdinalIgnoreCase));

        public static bool IsTrader(string id) => Get(id) != null;
        public static string NameOf(string id) => Get(id)?.name;

        // The trader, as far as barter is concerned
        public static NpcDef DefOf(string id)
        {
            var t = Get(id);
            if (t == null) return null;
            // The cache key is the id as written in the file; Defs ignores case, so "Ulf" and
            // "ulf" share one entry.
            if (Defs.TryGetValue(t.id, out var def)) return def;
            // Barter sees a vendor in the wandering camp with a wander radius of zero.
            return Defs[t.id] = new NpcDef { id = t.id, name = t.name, title = t.title, greeting = t.greeting,
                role = "vendor", camp = CampTag, wander = 0f };
        }

        public static Zone ZoneOfCamp(string campId) => CampGuardPrefabs.ZoneOf(campId);
        /// <summary>
        /// Midpoint of the zone's range with integer division: Min 10 and Max 15 give 12. A null
        /// zone gives 5.
        /// </summary>
        public static int LevelOf(Zone z) => z != null ? (z.Min + z.Max) / 2 : 5;

        public static bool InZone(List<string> zones, string zone)
            => zones == null || zones.Count == 0 || zones.Any(z => string.Equals(z, zone, StringComparison.OrdinalIgnoreCase));

        public static TraderFoes FoesOf(string zone)
        {
            // The fallback is the first entry in the dictionary's enumeration order, and an empty
            // TraderFoes when there are no entries at all.
            if (zone != null && Data.foes.TryGetValue(zone, out var f)) return f;
            return Data.foes.Values.FirstOrDefault() ?? new TraderFoes();
        }

        // The errand-giver for a camp's job
        public static NpcDef ErrandTarget(string campId)
            => QuestManager.Db.npcs.FirstOrDefault(n => n.role == "vendor" && string.IsNullOrEmpty(n.key)
                && (n.stock == null || n.stock.Count == 0)
                && ((string.IsNullOrEmpty(n.camp) ? "starter" : n.camp) == campId));

        /// <summary>
        /// For example, trader "t1" and camp "capital" give "tr_t1_capital", so the id is unique
        /// for each trader and camp pair.
        /// </summary>
        public static string ErrandId(string trader, string camp) => ErrandPrefix + trader + "_" + camp;
        public static bool IsErrand(string questId) => questId != null && questId.StartsWith(ErrandPrefix, StringComparison.Ordinal);

        // One quest per trader, per camp on the route: a delivery to that camp's errand-giver.
        public static List<QuestDef> Errands()
        {
            var qs = new List<QuestDef>();
            foreach (var t in Data.traders)
            {
                if (t.errand == null) continue;
                // Distinct means a camp that appears twice on a route still gives only one quest.
                foreach (var camp in t.route.Distinct())
                {
                    var to = ErrandTarget(camp);
                    // A camp with no errand-giver gets no errand.
                    if (to == null) continue;
                    var zone = ZoneOfCamp(camp);
                    // Level is the zone's minimum but never below 3, and 3 when the camp has no
                    // zone.
                    int lvl = Mathf.Max(3, zone != null ? zone.Min : 3);
                    // The capital's name is fixed; other camps use their reputation faction's
                    // name, or the raw camp id when there is none.
                    string campName = camp == "capital" ? "Jarlsheim" : Progression.Reputation.Get(camp)?.Name ?? camp;
                    // A null template becomes "" instead of throwing, and both placeholders are
                    // filled with that camp's values.
                    string Fill(string s) => (s ?? "").Replace("{npc}", to.name).Replace("{camp}", campName);
                    // Gold is half of QuestReward at that level with a floor of 20: a reward of 30
                    // gives 15, which becomes 20. The only objective is to talk to the
                    // errand-giver.
                    qs.Add(new QuestDef
                    {
                        id = ErrandId(t.id, camp), npc = t.id, turnIn = to.id, repFaction = camp,
                        title = Fill(t.errand.title), text = Fill(t.errand.text),
                        completeText = Fill(t.errand.completeText),
                        minLevel = lvl, level = lvl, xpLevels = 0.1f,
                        rewardGold = (int)Mathf.Max(20, Currency.Economy.QuestReward(lvl) / 2),
                        objectives = new List<ObjectiveDef>
                        {
                            new ObjectiveDef { type = "talk", target = to.id, count = 1, label = "Deliver to " + to.name },
                        },
                    });
                }
            }
            return qs;
        }

        /// <summary>
        /// Ignores case so that it matches the lookups in Get.
        /// </summary>
        private static readonly Dictionary<string, NpcDef> Defs = new Dictionary<string, NpcDef>(StringComparer.OrdinalIgnoreCase);
    }
}
