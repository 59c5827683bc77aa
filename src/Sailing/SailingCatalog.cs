using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ValheimMMO.Core;

namespace ValheimMMO.Sailing
{
    /// <summary>
    /// Sailing. A harbour master teaches the tiers that gate which ships a character may
    /// captain. Rafts are free. Karves come with the Swamp tier, Longships with the Plains
    /// tier and Drakkars with the Ashlands tier. The Sailing skill adds the bonuses.
    /// </summary>
    public static class SailingCatalog
    {
        public const string SkillName = "Sailing";
        public static ConfigEntry<bool> Enabled;

        // Bonuses at Sailing 100 for the captain's own ship.
        public static ConfigEntry<float> SpeedBonusMax;
        public static ConfigEntry<float> HealthBonusMax;
        public static ConfigEntry<float> ExploreBonusMax;
        /// <summary>Wave (water impact) damage to the captain's ship is cut up to this much at Sailing 100.</summary>
        public static ConfigEntry<float> WaveDamageCutMax;
        /// <summary>Each player standing aboard while someone holds the helm adds this much speed, up to CrewBonusMax.</summary>
        public static ConfigEntry<float> CrewBonusPerPlayer;
        /// <summary>Each player seated aboard (rowing) adds this much speed.</summary>
        public static ConfigEntry<float> RowerBonusPerPlayer;
        /// <summary>The crew bonus (standing and rowing) is capped at this.</summary>
        public static ConfigEntry<float> CrewBonusMax;

        // Rowing burst: the captain's stamina for extra speed.
        public static ConfigEntry<float> BurstBonus;
        public static ConfigEntry<float> BurstSeconds;
        public static ConfigEntry<float> BurstStamina;
        /// <summary>Seconds between two bursts of the same ship.</summary>
        public static ConfigEntry<float> BurstCooldown;

        // The top speed of an unboosted ship, for the anti-cheat's movement check.
        public static ConfigEntry<float> ShipTopSpeed;

        /// <summary>Read the wind: from this much skill the wind's direction costs less, in full at 100.</summary>
        public static ConfigEntry<float> ReadWindSkill;
        /// <summary>How much of the wind penalty Read the wind takes away at 100 (half of it at ReadWindSkill).</summary>
        public static ConfigEntry<float> ReadWindEase;

        // Skill gain per distance sailed.
        public static ConfigEntry<float> GainPer100m;
        public static ConfigEntry<float> GainMin;
        /// <summary>What the passengers get of the captain's figure.</summary>
        public static ConfigEntry<float> CrewGainShare;

        // Push off.
        public static ConfigEntry<float> NudgeSpeed;
        public static ConfigEntry<float> NudgeCooldown;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, SkillName, "Enabled", true,
                "Sailing tiers from a harbour master gate who may captain the Karve, Longship and Drakkar " +
                "(rafts are free); the Sailing skill makes ships faster and sturdier");
            // The tiers are bound in list order. Each gets Level, Price and SkillCap keys named
            // from its tier name.
            Bind(config, Tiers[0], 10, 3000, 25);
            Bind(config, Tiers[1], 26, 30000, 60);
            Bind(config, Tiers[2], 48, 250000, 100);

            SpeedBonusMax = ServerConfig.Bind(config, SkillName, "SpeedBonusMax", 0.25f,
                "Ship speed (sail and paddle) at Sailing 100 for the captain's ship: +25%");
            HealthBonusMax = ServerConfig.Bind(config, SkillName, "HealthBonusMax", 0.5f,
                "Health of a ship you build at Sailing 100: +50%");
            ExploreBonusMax = ServerConfig.Bind(config, SkillName, "ExploreBonusMax", 1f,
                "Map reveal radius on a ship at Sailing 100: +100%");
            WaveDamageCutMax = ServerConfig.Bind(config, SkillName, "WaveDamageCutMax", 0.5f,
                "Less wave (water impact) damage to the captain's ship at Sailing 100: -50%");
            CrewBonusPerPlayer = ServerConfig.Bind(config, SkillName, "CrewBonusPerPlayer", 0.02f,
                "Ship speed per extra player standing aboard while someone captains it: +2%");
            RowerBonusPerPlayer = ServerConfig.Bind(config, SkillName, "RowerBonusPerPlayer", 0.04f,
                "Ship speed per extra player seated aboard (rowing): +4%");
            CrewBonusMax = ServerConfig.Bind(config, SkillName, "CrewBonusMax", 0.16f,
                "The crew bonus (standing and rowing) is capped at +16%");
            BurstBonus = ServerConfig.Bind(config, SkillName, "BurstBonus", 0.2f,
                "Rowing burst: the captain spends stamina for +20% speed");
            BurstSeconds = ServerConfig.Bind(config, SkillName, "BurstSeconds", 5f,
                "How long a rowing burst lasts");
            BurstStamina = ServerConfig.Bind(config, SkillName, "BurstStamina", 40f,
                "Stamina a rowing burst costs the captain");
            BurstCooldown = ServerConfig.Bind(config, SkillName, "BurstCooldown", 30f,
                "Seconds between two rowing bursts of one ship");
            ShipTopSpeed = ServerConfig.Bind(config, SkillName, "ShipTopSpeed", 15f,
                "The fastest an unboosted Valheim ship goes (m/s, generous): with every bonus on top, what the " +
                "anti-cheat's movement check expects of a ship");
            ReadWindSkill = ServerConfig.Bind(config, SkillName, "ReadWindSkill", 75f,
                "Sailing skill from which Read the wind eases the wind direction penalty");
            ReadWindEase = ServerConfig.Bind(config, SkillName, "ReadWindEase", 0.5f,
                "How much of the wind penalty Read the wind takes away at 100 (half of it at ReadWindSkill)");
            // Gain is 0.12 at skill 0 and 0.06 at skill 55. At 100 it would be about 0.011, so
            // GainMin's 0.02 applies there.
            GainPer100m = ServerConfig.Bind(config, SkillName, "GainPer100m", 0.12f,
                "Skill per 100 m sailed as captain at skill 0 (less as it grows: x (1 - skill/110))");
            GainMin = ServerConfig.Bind(config, SkillName, "GainMin", 0.02f, "The least skill per 100 m, near 100");
            CrewGainShare = ServerConfig.Bind(config, SkillName, "CrewGainShare", 0.25f,
                "Share of the captain's gain a passenger gets");
            NudgeSpeed = ServerConfig.Bind(config, SkillName, "NudgeSpeed", 3f,
                "Push off: the shove a captain gives the ship (m/s), to get off a beach or a rock");
            NudgeCooldown = ServerConfig.Bind(config, SkillName, "NudgeCooldown", 10f,
                "Seconds between two Push offs of one ship");
        }

        private static void Bind(ConfigFile config, SailingTier t, int level, long price, int cap)
        {
            // "Novice Sailing" becomes "Novice" (NoviceLevel, NovicePrice, NoviceSkillCap), and
            // "Seafarer" stays as it is. Renaming a tier therefore renames its config keys.
            string key = t.Name.Replace(" Sailing", "").Replace(" ", "");
            t.LevelEntry = ServerConfig.Bind(config, SkillName, key + "Level", level,
                "Character level needed to learn " + t.Name + " (captain a " + t.Ship + ")");
            t.PriceEntry = ServerConfig.Bind(config, SkillName, key + "Price", price,
                t.Name + " price in copper at a harbour master");
            t.CapEntry = ServerConfig.Bind(config, SkillName, key + "SkillCap", cap,
                "Sailing skill can grow to this with " + t.Name);
        }

        /// <summary>
        /// Before Bind has run, Enabled is null and sailing counts as on.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        // ------------------------------------------------------------------
        // Which ship needs which teaching.

        /// <summary>Cheapest first, so whoever may captain a Drakkar may captain a Karve.</summary>
        public static readonly List<SailingTier> Tiers = new List<SailingTier>
        {
            new SailingTier { Tier = 1, Name = "Novice Sailing", Ship = "Karve",    Prefab = "Karve",             ForZone = "Swamp" },
            new SailingTier { Tier = 2, Name = "Seafarer",       Ship = "Longship", Prefab = "VikingShip",        ForZone = "Plains" },
            new SailingTier { Tier = 3, Name = "Captain",        Ship = "Drakkar",  Prefab = "VikingShip_Ashlands", ForZone = "Ashlands" }
        };

        /// <summary>
        /// Returns null for a tier number not in the list. Callers that pass a number from a client
        /// must check for it.
        /// </summary>
        public static SailingTier Tier(int tier) => Tiers.FirstOrDefault(t => t.Tier == tier);

        /// <summary>The skill cap a tier allows, 0 without one.</summary>
        public static int Cap(int tier) => tier > 0 ? (Tier(UnityEngine.Mathf.Min(tier, Tiers.Count))?.SkillCap ?? 100) : 0;

        /// <summary>The tier a harbour master teaches, by the zone of his camp.</summary>
        public static SailingTier ForZone(string zone)
        {
            // Plains and Mistlands camps both teach tier 2. Any other zone teaches nothing.
            switch (zone)
            {
                case "Swamp": return Tier(1);
                case "Plains":
                case "Mistlands": return Tier(2);
                case "Ashlands": return Tier(3);
                default: return null;
            }
        }

        /// <summary>The prefab name of a ship.</summary>
        public static string PrefabOf(Ship ship) =>
            ship == null ? "" : Utils.GetPrefabName(ship.gameObject);

        /// <summary>The tier a prefab needs, 0 for a raft.</summary>
        public static int TierFor(string prefab) =>
            Tiers.FirstOrDefault(t => string.Equals(t.Prefab, prefab, System.StringComparison.OrdinalIgnoreCase))?.Tier ?? 0;

        /// <summary>The tier any use of this ship needs. A race boat needs none.</summary>
        public static int TierFor(Ship ship) => On && !IsRaceBoat(ship) ? TierFor(PrefabOf(ship)) : 0;

        /// <summary>A race boat: marked in its ZDO.</summary>
        public static bool IsRaceBoat(UnityEngine.Component c)
        {
            // Looks in the parents, so a collider or child part of the hull finds the ship's own
            // view.
            var view = c != null ? c.GetComponentInParent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetInt(RaceBoatKey, 0) != 0;
        }

        /// <summary>
        /// GetStableHashCode gives the same key on every machine. The flag is then read alike by
        /// server and clients.
        /// </summary>
        public static readonly int RaceBoatKey = "ValheimMMO.RaceBoat".GetStableHashCode();

        /// <summary>The name a ship goes by in the log and on the hull.</summary>
        public static string ShipName(Ship ship)
        {
            string prefab = PrefabOf(ship);
            // A prefab outside the tier list shows under its prefab name. A null ship shows as an
            // empty name.
            return Tiers.FirstOrDefault(t => string.Equals(t.Prefab, prefab, System.StringComparison.OrdinalIgnoreCase))?.Ship
                ?? (prefab == "Raft" ? "Raft" : prefab);
        }

        /// <summary>A speech line, or null when the character may captain this ship, a raft among them.</summary>
        public static string Refusal(Ship ship, int have)
        {
            int tier = TierFor(ship);
            // Tier 0 (a raft, a race boat, or sailing off) passes whenever have is 0 or more.
            if (tier <= have) return null;
            SailingTier t = Tier(tier);
            return string.Format(
                "Captaining a {0} needs {1} (level {2}). {3}", t.Ship, t.Name, t.Level, HarbourMasterHint());
        }

        /// <summary>Where the teaching is sold - one line, a name, a place.</summary>
        public static string HarbourMasterHint()
        {
            // Takes the first NPC with the role "harbour". Without a quest database the line names
            // nobody.
            var npc = Quests.QuestManager.Db?.npcs?.FirstOrDefault(n => n.role == "harbour");
            if (npc == null) return "Learn it from a harbour master.";
            // An NPC with no camp set is placed at the "starter" camp. An unknown camp drops the
            // place from the line.
            string camp = World.Camps.Get(string.IsNullOrEmpty(npc.camp) ? "starter" : npc.camp)?.Name;
            return camp != null
                ? "Learn it from " + npc.name + ", the harbour master at the " + camp + "."
                : "Learn it from " + npc.name + ", the harbour master.";
        }

        // ------------------------------------------------------------------
        // The curves.

        private static float S(float skill) => UnityEngine.Mathf.Clamp01(skill / 100f);

        /// <summary>The factor ship speed is multiplied by: skill, crew and burst.</summary>
        public static float SpeedFactor(float skill, int standing, int seated = 0, bool burst = false) =>
            1f + (SpeedBonusMax?.Value ?? 0.25f) * S(skill) + CrewBonus(standing, seated) + (burst ? (BurstBonus?.Value ?? 0.2f) : 0f);

        /// <summary>
        /// Standing players count 0.02 each and seated players 0.04 each, with negatives taken as
        /// 0. 3 standing and 2 seated give 0.06 + 0.08 = 0.14. 5 seated give 0.20, cut to 0.16.
        /// </summary>
        public static float CrewBonus(int standing, int seated = 0) =>
            UnityEngine.Mathf.Min(CrewBonusMax?.Value ?? 0.16f,
                UnityEngine.Mathf.Max(0, standing) * (CrewBonusPerPlayer?.Value ?? 0.02f) +
                UnityEngine.Mathf.Max(0, seated) * (RowerBonusPerPlayer?.Value ?? 0.04f));

        /// <summary>The highest speed factor any captain could reach: full skill, a full crew and a burst.</summary>
        public static float MaxSpeedFactor => SpeedFactor(100f, 0, 99, burst: true);

        /// <summary>
        /// With the defaults the factor is 1 + 0.25 + 0.16 + 0.2 = 1.61, so 15 × 1.61 + 3 = 27.15
        /// m/s. The push-off shove is added on top because it can come with every bonus. The 99
        /// seated rowers make sure the crew cap is always reached.
        /// </summary>
        public static float MaxShipSpeed =>
            (ShipTopSpeed?.Value ?? 15f) * MaxSpeedFactor + (NudgeSpeed?.Value ?? 3f);

        /// <summary>
        /// Skill above 100 adds nothing more. At 50 the factor is 1.25, at 100 it is 1.5.
        /// </summary>
        public static float HealthFactor(float skill) => 1f + (HealthBonusMax?.Value ?? 0.5f) * S(skill);

        /// <summary>The most health factor a ship could have been given.</summary>
        public static float MaxHealthFactor => HealthFactor(100f);

        /// <summary>
        /// At Sailing 100 the reveal radius doubles by default.
        /// </summary>
        public static float ExploreFactor(float skill) => 1f + (ExploreBonusMax?.Value ?? 1f) * S(skill);

        /// <summary>
        /// This multiplies wave damage. It is 1 at skill 0 and 0.5 at 100 by default.
        /// </summary>
        public static float WaveFactor(float skill) => 1f - (WaveDamageCutMax?.Value ?? 0.5f) * S(skill);

        /// <summary>How much of the wind penalty Read the wind takes away, by the skill the helm holds: nothing below ReadWindSkill, then half of ReadWindEase, then all of it at 100.</summary>
        public static float WindEase(float skill)
        {
            // With the defaults, skill 74 gives 0. Skill 75 gives 0.25, skill 87.5 gives 0.375 and
            // skill 100 gives 0.5.
            float from = ReadWindSkill?.Value ?? 75f, full = ReadWindEase?.Value ?? 0.5f;
            if (skill < from) return 0f;
            // A threshold of 100 or more would divide by zero. Instead the full ease applies as
            // soon as the threshold is met.
            float span = from >= 100f ? 1f : UnityEngine.Mathf.Clamp01((skill - from) / (100f - from));
            return UnityEngine.Mathf.Clamp01(full * UnityEngine.Mathf.Lerp(0.5f, 1f, span));
        }

        /// <summary>The two penalties of a head wind as one factor from the wind's dot against the ship's facing, eased by Read the wind.</summary>
        public static float WindAngleFactor(float dot, float ease)
        {
            // When |dot| is 1 the wind is along the keel and speed is cut to 0.7. At ease 0.5 that
            // becomes 0.85. When dot is 0 the wind is abeam and nothing is cut.
            float speedFactor = UnityEngine.Mathf.Lerp(0.7f + 0.3f * ease, 1f, 1f - UnityEngine.Mathf.Abs(dot));
            // Sail force falls from full to none as dot passes 0.75–0.8. At ease 0.5 that window
            // moves to 0.81–0.86.
            float fSailForce = 1f - Utils.LerpStep(0.75f + 0.12f * ease, 0.8f + 0.12f * ease, dot);
            return speedFactor * fSailForce;
        }

        /// <summary>Skill per 100 m sailed as captain, by the helm's skill. A passenger keeps a share of it.</summary>
        public static float GainPer100(float skill) =>
            UnityEngine.Mathf.Max(GainMin?.Value ?? 0.02f, (GainPer100m?.Value ?? 0.12f) * (1f - skill / 110f));

        /// <summary>The bonus lines shown for a skill level.</summary>
        public static List<string> Bonuses(float skill, string pushOffKey, string burstKey)
        {
            var lines = new List<string>();
            // Shows only the skill part of speed; crew and burst are listed on their own lines.
            lines.Add("Ship speed +" + Pct(SpeedFactor(skill, 0) - 1f) + " when you captain (sail and paddle)");
            lines.Add("Ships you build: +" + Pct(HealthFactor(skill) - 1f) + " health");
            lines.Add("Map reveal at sea: +" + Pct(ExploreFactor(skill) - 1f) + " radius");
            lines.Add("Wave damage to your ship: -" + Pct(1f - WaveFactor(skill)));
            lines.Add("Crew: +" + Pct(CrewBonusPerPlayer?.Value ?? 0.02f) + " speed per player aboard, +" +
                Pct(RowerBonusPerPlayer?.Value ?? 0.04f) + " per seated rower (up to +" + Pct(CrewBonusMax?.Value ?? 0.16f) + ")");
            lines.Add(string.Format("Rowing burst: {0} spends {1} stamina for +{2} speed ({3} s)",
                burstKey, UnityEngine.Mathf.RoundToInt(BurstStamina?.Value ?? 40f), Pct(BurstBonus?.Value ?? 0.2f),
                UnityEngine.Mathf.RoundToInt(BurstSeconds?.Value ?? 5f)));
            // Below the threshold no ease is shown. The line names the skill level that unlocks it
            // instead.
            lines.Add(WindEase(skill) > 0f
                ? "Read the wind: the wind's direction costs " + Pct(WindEase(skill)) + " less"
                : string.Format("Read the wind: at skill {0}, the wind's direction costs less",
                    UnityEngine.Mathf.RoundToInt(ReadWindSkill?.Value ?? 75f)));
            lines.Add("Push off: " + pushOffKey + " at the helm shoves the ship off a beach");
            return lines;
        }

        /// <summary>
        /// Rounds to a whole percent, so 0.16 shows as "16%".
        /// </summary>
        private static string Pct(float f) => string.Format("{0}%", UnityEngine.Mathf.RoundToInt(f * 100f));
    }
}
