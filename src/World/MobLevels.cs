/*
 * Gives each non-player creature a level, an optional rank, and health and damage multipliers, and
 * feeds them into the game through Harmony patches. The level is rolled once from the biome's band
 * and the distance from the start temple, then raised to the prefab's floor. The peer that owns
 * the creature writes the level to its ZDO, so every peer reads the same value. Rank is rolled and
 * stored the same way. HealthMultiplier, DamageMultiplier and the hover name all read ZoneLevel
 * and GetRank, so any of them can trigger that first roll. Rank changes asked for by other peers
 * travel by routed RPC to the owner, and only the owner writes them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using ValheimMMO.Progression;
using UnityEngine;

namespace ValheimMMO.World
{
    // Mob levels and elites, computed for Valheim's own mobs without touching their data: everything we add
    // is a prefix, a level tag and a multiplier. Levels come from the biome bands of Zones.
    public static class MobLevels
    {
        /// <summary>
        /// ZDO keys for the stored level, the stored rank and the summoned flag. Peers share these
        /// values only through these keys.
        /// </summary>
        const string ZdoKey = "ValheimMMO.ZoneLevel";
        const string RankKey = "ValheimMMO.Rank";
        const string SummonedKey = "ValheimMMO.Summoned";

        /// <summary>
        /// One biome's level range, plus the distance range from the start over which Roll moves
        /// from Min to Max.
        /// </summary>
        struct Band
        {
            public int Min;
            public int Max;
            public float DistMin;
            public float DistMax;

            public Band(int min, int max, float distMin, float distMax)
            {
                Min = min;
                Max = max;
                DistMin = distMin;
                DistMax = distMax;
            }
        }

        /// <summary>
        /// Pairs each biome in Zones.All with its distance range. A Zones biome with no entry in
        /// distances would throw KeyNotFoundException during static initialisation. Ocean is added
        /// after the loop, so its 15–40 band replaces any Zones entry for it.
        /// </summary>
        static Dictionary<Heightmap.Biome, Band> BuildBands()
        {
            var distances = new Dictionary<Heightmap.Biome, Vector2>
            {
                { Heightmap.Biome.Meadows, new Vector2(0f, 2500f) },
                { Heightmap.Biome.BlackForest, new Vector2(500f, 5000f) },
                { Heightmap.Biome.Swamp, new Vector2(1500f, 7000f) },
                { Heightmap.Biome.Mountain, new Vector2(1000f, 8000f) },
                { Heightmap.Biome.Plains, new Vector2(2000f, 9000f) },
                { Heightmap.Biome.Mistlands, new Vector2(4000f, 10000f) },
                { Heightmap.Biome.DeepNorth, new Vector2(8000f, 10500f) },
                { Heightmap.Biome.AshLands, new Vector2(8000f, 10500f) },
            };

            var bands = new Dictionary<Heightmap.Biome, Band>();
            foreach (var zone in Zones.All)
                bands[zone.Biome] = new Band(zone.Min, zone.Max, distances[zone.Biome].x, distances[zone.Biome].y);
            bands[Heightmap.Biome.Ocean] = new Band(15, 40, 0f, 9000f);
            return bands;
        }

        static readonly Dictionary<Heightmap.Biome, Band> Bands = BuildBands();

        // Creatures that start above their biome's minimum
        static readonly Dictionary<string, int> CreatureFloors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boar", 1 }, { "Deer", 1 }, { "Neck", 1 },
            { "Greyling", 2 },
            { "Skeleton_Meadows", 4 }, { "Skeleton_Meadows_noarcher", 4 },
            { "Greydwarf", 10 }, { "Greydwarf_Shaman", 11 }, { "Greydwarf_Elite", 13 },
            { "Skeleton", 11 }, { "Skeleton_NoArcher", 11 }, { "Skeleton_Poison", 14 },
            { "Ghost", 14 }, { "Bjorn", 14 },
            { "Troll", 15 },
            { "Draugr", 19 }, { "Draugr_Ranged", 19 }, { "Draugr_Elite", 22 },
            { "Blob", 19 }, { "BlobElite", 22 },
            { "Leech", 19 }, { "Surtling", 19 }, { "Bat_Swamp", 19 },
            { "Skeleton_Swamps", 20 }, { "Skeleton_Swamps_noarcher", 20 },
            { "Wraith", 23 }, { "Abomination", 25 },
            { "Leech_cave", 19 }, { "Draugr_sleeping", 19 }, { "Draugr_Ranged_sleeping", 19 },
            { "Draugr_Elite_sleeping", 22 },
            { "Serpent", 25 },
            { "Wolf", 28 }, { "Wolf_cub", 28 }, { "Bat", 28 }, { "BlobFrost", 28 },
            { "Ulv", 29 }, { "Hatchling", 29 }, { "Skeleton_Mountains", 29 },
            { "Skeleton_Mountains_noarcher", 29 },
            { "Fenring", 31 }, { "Fenring_Cultist", 32 }, { "StoneGolem", 32 },
            { "Goblin", 36 }, { "GoblinArcher", 36 }, { "Deathsquito", 36 },
            { "GoblinShaman", 37 }, { "BlobTar", 37 }, { "Lox", 38 },
            { "GoblinBrute", 39 }, { "Unbjorn", 40 },
            { "Seeker", 44 }, { "SeekerBrood", 44 }, { "Tick", 44 }, { "Hare", 44 },
            { "Dverger", 45 }, { "DvergerMage", 45 }, { "DvergerMageFire", 45 },
            { "DvergerMageIce", 45 }, { "DvergerMageSupport", 45 },
            { "SeekerBrute", 47 }, { "Gjall", 47 },
            { "Charred_Melee", 51 }, { "Charred_Archer", 51 }, { "Charred_Twitcher", 51 },
            { "Volture", 51 }, { "BlobLava", 51 }, { "Asksvin_hatchling", 51 },
            { "Charred_Mage", 52 }, { "Asksvin", 52 }, { "DvergerAshlands", 52 },
            { "BonemawSerpent", 54 }, { "Morgen", 55 }, { "Morgen_NonSleeping", 55 },
            { "FallenValkyrie", 55 }, { "Charred_Melee_Dyrnwyn", 56 },
            { "BlobMorkMini", 57 }, { "BlobMork", 57 }, { "Greydwarf_Frozen", 57 },
            { "Greydwarf_Shaman_Frozen", 57 }, { "Skeleton_DeepNorth", 57 }, { "Seal", 57 },
            { "Seal_Pup", 57 }, { "Moose", 57 }, { "Moose_calf", 57 }, { "GoblinDeepNorth", 57 },
            { "Elaking", 58 }, { "ElakingLantern", 58 }, { "ShadowPerson", 58 },
            { "DvergerDeepNorth", 58 },
            { "JotunWitch", 59 }, { "JotunWarrior", 59 }, { "JotunWarriorDualWield", 59 },
            { "ElakingMole", 59 }, { "Barka", 59 },
            { "TrollFrost", 60 },
        };

        // These creatures drop their floor when found in the Meadows and take the biome's band instead
        static readonly HashSet<string> MeadowsGuards = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Skeleton", "Skeleton_NoArcher",
        };

        // Boss levels; Zones is the single authority
        static readonly Dictionary<string, int> BossLevels = Zones.BossLevels;

        // Per-boss damage tune, keyed by the boss's m_name
        static readonly Dictionary<string, float> BossDamageTunes = new Dictionary<string, float> { { "$enemy_eikthyr", 0.71f } };

        // Early-level health and damage factors, indexed by zone level
        static readonly float[] EarlyHealthByLevel = { 1f, 1f, 0.65f, 0.75f, 0.85f, 0.95f };

        static readonly float[] EarlyDamageByLevel = { 1f, 0.77f, 0.77f, 0.77f, 0.85f, 0.92f };

        /// <summary>
        /// Overwrites any existing floor. If a floor is raised, levels stored below it are
        /// re-rolled the next time ZoneLevel reads them.
        /// </summary>
        public static void AddFloor(string prefab, int level)
        {
            CreatureFloors[prefab] = level;
        }

        public static int FloorOf(string prefab)
        {
            int floor;
            // A null prefab is looked up as an empty name, so it yields 0 unless a floor was added
            // under an empty name.
            return CreatureFloors.TryGetValue(prefab ?? "", out floor) ? floor : 0;
        }

        static bool MeadowsGuard(Character c, string name)
        {
            // True only for the two listed skeletons, and only while their current position is in
            // the Meadows.
            return MeadowsGuards.Contains(name) &&
                   Heightmap.FindBiome(c.transform.position) == Heightmap.Biome.Meadows;
        }

        static int CreatureFloor(Character c)
        {
            // Instances carry the prefab name plus "(Clone)", so "Greydwarf(Clone)" becomes
            // "Greydwarf" and gets floor 10. Unlisted prefabs and guarded Meadows skeletons give
            // 0, which means no floor.
            var prefab = c.gameObject.name;
            var clone = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0)
                prefab = prefab.Substring(0, clone).Trim();
            if (MeadowsGuard(c, prefab))
                return 0;

            int floor;
            return CreatureFloors.TryGetValue(prefab, out floor) ? floor : 0;
        }

        /// <summary>
        /// Falls back to the world origin when no start temple is found, so distances are then
        /// measured from (0, 0).
        /// </summary>
        static Vector3 StartPos
        {
            get
            {
                Vector3 p;
                if (!WorldUtil.TryGetStartTemple(out p))
                    return Vector3.zero;
                return p;
            }
        }

        // Players use their progression level, bosses their zone's level; other creatures roll once and the
        // owner stores the roll in the ZDO.
        public static int ZoneLevel(Character c)
        {
            if (c.IsPlayer())
                return ProgressionData.Get((Player)c).Level;
            int bossLevel;
            // A boss whose m_name is missing from BossLevels falls through and is levelled like
            // any other creature.
            if (c.IsBoss() && BossLevels.TryGetValue(c.m_name, out bossLevel))
                return bossLevel;

            var nv = c.GetComponent<ZNetView>();
            var zdo = nv != null ? nv.GetZDO() : null;
            var floor = CreatureFloor(c);
            if (zdo == null)
                // no ZDO yet: an estimate without storing anything
                return Mathf.Max(Roll(c.transform.position), floor);

            // 0 means nothing has been stored yet.
            var level = zdo.GetInt(ZdoKey, 0);
            // re-roll a missing level, one below the creature's floor, or one far above the band for a
            // creature whose floor was dropped
            if (level <= 0 || level < floor ||
                (floor == 0 && level > BandAt(c.transform.position).Max + 2 && CreatureFloors.ContainsKey(Utils.GetPrefabName(c.gameObject))))
            {
                // Random.Range(0, 3) returns 0, 1 or 2, so a creature with floor 19 starts at 19
                // to 21, and Roll can still lift it higher.
                level = Mathf.Max(Roll(c.transform.position), floor > 0 ? floor + UnityEngine.Random.Range(0, 3) : 0);
                // A non-owner uses its roll for this call only and leaves the write to the owner,
                // so its value may differ until the owner's level syncs.
                if (nv.IsOwner())
                    zdo.Set(ZdoKey, level);
            }
            return level;
        }

        // Overrides the stored level and refreshes health.
        public static void SetZoneLevel(Character c, int level)
        {
            var zdo = c.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
                return;
            // Written without an owner check. ZoneLevel keeps this value unless it is 0 or below,
            // below the floor, or caught by the far-above-band case.
            zdo.Set(ZdoKey, level);
            // Re-applies the same star level, then fills health to the current maximum so health
            // matches the new level.
            c.SetLevel(c.GetLevel());
            c.SetHealth(c.GetMaxHealth());
        }

        /// <summary>
        /// The level shown to players: zone level, plus 2 per star above the first, plus 1 for
        /// Elite or 3 for Champion. For example, zone level 12 with GetLevel() 3 as an Elite gives
        /// 12 + 2*2 + 1 = 17.
        /// </summary>
        public static int EffectiveLevel(Character c)
        {
            if (c.IsPlayer() || c.IsBoss())
                return ZoneLevel(c);
            var rank = GetRank(c) == MobRank.Champion ? 3 : GetRank(c) == MobRank.Elite ? 1 : 0;
            return ZoneLevel(c) + 2 * Mathf.Max(0, c.GetLevel() - 1) + rank;
        }

        // Bosses scale by the config and half their zone's mob health; other creatures by the levels above
        // their biome minimum, their rank and their zone.
        public static float HealthMultiplier(Character c)
        {
            // Players and tamed creatures keep the game's own values.
            if (c.IsPlayer() || c.IsTamed())
                return 1f;
            // The config factor is floored at 0.1 and counts as 1 when the entry is absent.
            var world = Mathf.Max(0.1f, Plugin.WorldCreatureHealth?.Value ?? 1f);
            // Bosses take half of their zone's extra mob health. A MobHealth of 3 gives 1 + 2*0.5
            // = 2, times the boss config. A boss with no zone counts as 1.
            if (c.IsBoss())
                return world * Plugin.BossHealthMultiplier.Value *
                       (1f + ((Zones.ForBoss(c.m_name)?.MobHealth ?? 1f) - 1f) * 0.5f);
            // For example, an Elite 3 levels above the minimum gets 1.3 * 2.6 = 3.38, before the
            // zone, early-level and prey factors.
            var rank = GetRank(c) == MobRank.Champion ? 4f : GetRank(c) == MobRank.Elite ? 2.6f : 1f;
            return world * (1f + 0.1f * LevelsAboveBiomeMin(c)) * rank
                * Zones.ForLevel(ZoneLevel(c)).MobHealth * EarlyHealth(c) * PreyHealth(c);
        }

        public static float BossDamageTune(Character c)
        {
            float tune;
            // A null character or any m_name not in BossDamageTunes gives 1.
            return c != null && BossDamageTunes.TryGetValue(c.m_name, out tune) ? tune : 1f;
        }

        // deer have half health
        public static float PreyHealth(Character c)
        {
            if (c == null)
                return 1f;
            var name = Utils.GetPrefabName(c.gameObject);
            // Compares the exact prefab name, case-sensitively.
            return name == "Deer" || name == "MMO_AngryDeer" ? 0.5f : 1f;
        }

        public static float EarlyHealth(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsBoss())
                return 1f;
            var level = ZoneLevel(c);
            // Indexed by zone level: levels 0–5 use the table, so level 2 gets 0.65 of its health.
            // Level 6 and above, and negative levels, get 1.
            return level >= 0 && level < EarlyHealthByLevel.Length ? EarlyHealthByLevel[level] : 1f;
        }

        public static float EarlyDamage(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsBoss())
                return 1f;
            var level = ZoneLevel(c);
            // Same indexing as EarlyHealth, so level 1 deals 0.77 of its damage and level 6 and
            // above deal full damage.
            return level >= 0 && level < EarlyDamageByLevel.Length ? EarlyDamageByLevel[level] : 1f;
        }

        public static float DamageMultiplier(Character c)
        {
            if (c.IsPlayer() || c.IsTamed())
                return 1f;
            var world = Mathf.Max(0.1f, Plugin.WorldCreatureDamage?.Value ?? 1f);
            // Each boss phase adds 30%, and half of the zone's extra mob damage applies. Phase 2
            // with MobDamage 1.4 gives 1.6 * 1.2 = 1.92, before BossDamageTune.
            if (c.IsBoss())
                return world * (1f + 0.3f * BossPhase(c)) * (1f + ((Zones.ForBoss(c.m_name)?.MobDamage ?? 1f) - 1f) * 0.5f) * BossDamageTune(c);
            var rank = GetRank(c) == MobRank.Champion ? 1.5f : GetRank(c) == MobRank.Elite ? 1.3f : 1f;
            // Each level above the minimum adds 6%, so a Champion 5 levels up gets 1.3 * 1.5 =
            // 1.95, before the zone and early factors.
            return world * (1f + 0.06f * LevelsAboveBiomeMin(c)) * rank * Zones.ForLevel(ZoneLevel(c)).MobDamage * EarlyDamage(c);
        }

        /// <summary>
        /// Null when there is no ZNetView or it is not valid. Every ZDO read and write below goes
        /// through this, so on an unnetworked creature those calls do nothing or return defaults.
        /// </summary>
        static ZDO Zdo(Character c)
        {
            var nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        // Ranks only roll while WorldSwitches.ElitesOn. Rolled once by whoever owns the ZDO - random per
        // creature, stable across reloads - and summoned creatures skip the roll.
        public static MobRank GetRank(Character c)
        {
            // Players, bosses and tamed creatures are always Normal.
            if (c.IsPlayer() || c.IsBoss() || c.IsTamed())
                return MobRank.Normal;
            var zdo = Zdo(c);
            if (zdo == null)
                return MobRank.Normal;
            // -1 marks an unrolled rank. Non-owners and summoned creatures report Normal until the
            // owner stores a value.
            var stored = zdo.GetInt(RankKey, -1);
            if (stored < 0)
            {
                if (!c.IsOwner() || IsSummoned(c))
                    return MobRank.Normal;
                // interiors roll elites more often
                var stageChance = !WorldSwitches.ElitesOn ? 0f : Character.InInterior(c.transform.position) ? 0.15f : 0.03f;
                // The roll only ever stores 0 or 1. A roll made while elites are off writes 0, so
                // that creature never rolls again once elites are switched on.
                stored = UnityEngine.Random.value < stageChance ? 1 : 0;
                zdo.Set(RankKey, stored);
                // ride the roll: affixes are rolled exactly once, by the same owner branch
                Affixes.OnRanked(c, (MobRank)stored, false);
            }
            return (MobRank)stored;
        }

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // Every peer registers this handler, but only the peer that owns the named creature
            // applies it. Rank numbers that are not defined in MobRank are dropped first.
            rpc.Register<ZDOID, int>("ValheimMMO_SetRank", (sender, id, rank) =>
            {
                if (!Enum.IsDefined(typeof(MobRank), rank))
                    return;
                // a rank RPC must name a creature near its sender
                if (!RpcGuard.NearObject("ValheimMMO_SetRank", sender, id, 150f))
                    return;
                // Yields null when the object is not loaded on this peer, and then nothing
                // happens.
                var obj = ZNetScene.instance?.FindInstance(id);
                var c = obj != null ? obj.GetComponent<Character>() : null;
                if (c != null && c.IsOwner())
                    SetRank(c, (MobRank)rank);
            });
        }

        /// <summary>
        /// Applies the rank directly on the owner. Otherwise it sends the rank to the ZDO's owner,
        /// which runs the RPC handler above. Without a ZDO nothing is sent.
        /// </summary>
        public static void RequestRank(Character c, MobRank rank)
        {
            if (c.IsOwner())
                SetRank(c, rank);
            else
            {
                var zdo = Zdo(c);
                if (zdo != null)
                    ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetOwner(), "ValheimMMO_SetRank", zdo.m_uid, (int)rank);
            }
        }

        /// <summary>
        /// Owner only. The rank is stored before the level and health refresh, so anything
        /// recomputed afterwards sees the new rank. The champion scale is applied last.
        /// </summary>
        public static void SetRank(Character c, MobRank rank)
        {
            var zdo = Zdo(c);
            if (zdo == null || !c.IsOwner())
                return;
            zdo.Set(RankKey, (int)rank);
            Affixes.OnRanked(c, rank, true);
            c.SetLevel(c.GetLevel());
            c.SetHealth(c.GetMaxHealth());
            ApplyRankScale(c);
        }

        // Champions are drawn larger; the scale check keeps the bump from stacking.
        public static void ApplyRankScale(Character c)
        {
            // A creature at scale 1 becomes 1.3 and then fails the < 1.2 check, so repeated calls
            // from Awake and SetRank leave it at 1.3. A creature already at 1.2 or more is never
            // scaled.
            if (GetRank(c) == MobRank.Champion && c.transform.localScale.x < 1.2f)
                c.transform.localScale *= 1.3f;
        }

        // Summoned creatures never roll a rank and give less experience.
        public static bool IsSummoned(Character c)
        {
            // A missing ZDO compares null with 1, which gives false.
            return Zdo(c)?.GetInt(SummonedKey, 0) == 1;
        }

        public static void MarkSummoned(Character c)
        {
            // Must be set before the owner's first GetRank call. Once a rank is stored, the
            // summoned check no longer stops it.
            Zdo(c)?.Set(SummonedKey, 1);
        }

        const string PhaseKey = "ValheimMMO.BossPhase";

        public static int BossPhase(Character c)
        {
            // 0 when the phase is unset or there is no ZDO. SetBossPhase writes without an owner
            // check.
            return Zdo(c)?.GetInt(PhaseKey, 0) ?? 0;
        }

        public static void SetBossPhase(Character c, int phase)
        {
            Zdo(c)?.Set(PhaseKey, phase);
        }

        // Summons half, elites and champions more, scaled by the affix count.
        public static float XpMultiplier(Character c)
        {
            // Summons get 0.5 whatever their rank or affixes. Otherwise, for example, a Champion
            // gets 3 times the factor Affixes.XpFactor returns for its affix count.
            if (IsSummoned(c))
                return 0.5f;
            var rank = GetRank(c);
            var factor = Affixes.XpFactor(Affixes.Count(c));
            return (rank == MobRank.Champion ? 3f : rank == MobRank.Elite ? 1.5f : 1f) * factor;
        }

        /// <summary>
        /// Uses the creature's floor as the minimum when it has one, otherwise its band's Min. For
        /// example, floor 19 and level 22 give 3. Never negative.
        /// </summary>
        static int LevelsAboveBiomeMin(Character c)
        {
            var floor = CreatureFloor(c);
            var min = floor > 0 ? floor : BandAt(c.transform.position).Min;
            return Mathf.Max(0, ZoneLevel(c) - min);
        }

        static Band BandAt(Vector3 pos)
        {
            Band band;
            // unknown biomes fall back to Meadows
            return Bands.TryGetValue(Heightmap.FindBiome(pos), out band) ? band : Bands[Heightmap.Biome.Meadows];
        }

        // Within the biome's band by distance from the start, plus a touch of spawn luck; interiors add two
        static int Roll(Vector3 pos)
        {
            var band = BandAt(pos);
            // Horizontal distance only, using x and z.
            var dist = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(StartPos.x, StartPos.z));
            // InverseLerp clamps t to 0..1, so anything nearer than DistMin lands on Min and
            // anything beyond DistMax on Max. For example, a band of 10 to 20 over 500–5000 m at
            // 2750 m gives t = 0.5 and a base of 15. Then -1, 0 or +1 is added and the result is
            // clamped to 10..20.
            var t = Mathf.InverseLerp(band.DistMin, band.DistMax, dist);
            var level = Mathf.RoundToInt(Mathf.Lerp(band.Min, band.Max, t)) + UnityEngine.Random.Range(-1, 2);
            level = Mathf.Clamp(level, band.Min, band.Max);
            // The interior bonus comes after the clamp, so interior levels can reach Max + 2.
            if (Character.InInterior(pos))
                level += 2;
            return level;
        }

        // Colour by the level gap to the local player.
        public static string DifficultyColor(int mobLevel)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return "#ffffff";
            // diff is the mob level minus the local player's level. For example, mob 14 against
            // player 10 gives 4, past every threshold below, so the last colour is used.
            var diff = mobLevel - ProgressionData.Get(player).Level;
            // When Leveling.XpTable is set, Leveling's own bands choose the colour and the fixed
            // thresholds below are not used.
            if (Leveling.XpTable)
                return Leveling.BandFor(diff).Color;
            if (diff <= -5) return "#9d9d9d";
            if (diff <= -2) return "#5fd35f";
            if (diff <= 1) return "#ffffff";
            if (diff <= 3) return "#ff9933";
            return "#ff3b3b";
        }
    }

    [HarmonyPatch]
    internal static class MobPatches
    {
        [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
        [HarmonyPostfix]
        private static void Character_GetMaxHealthBase(Character __instance, ref float __result)
        {
            // Postfix on the game's base health, so this multiplier scales the health the game
            // reads from GetMaxHealthBase.
            __result *= MobLevels.HealthMultiplier(__instance);
        }

        // Damage multipliers, mob side only. Scaling the hit's own damage here covers melee, arrows and
        // projectile spells in one place; tamed summons also take their summoner's mastery.
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Character_Damage(HitData hit)
        {
            // Runs as a prefix, so the hit is scaled before the game applies it. Player attacks
            // and hits with no attacker are left unchanged.
            var attacker = hit?.GetAttacker();
            if (attacker == null || attacker.IsPlayer())
                return;
            // HitData.Modify scales every damage type of the hit by the same factor.
            var mult = MobLevels.DamageMultiplier(attacker) * SummonerScale(attacker);
            if (mult != 1f)
                hit.m_damage.Modify(mult);
        }

        // Blood magic summons following the local player take the player's blood magic damage multiplier.
        private static float SummonerScale(Character summon)
        {
            // Only a tamed creature whose Tameable levels BloodMagic and which follows this peer's
            // local player gets the player's BloodMagic damage multiplier. Every other case gives
            // 1.
            if (!summon.IsTamed())
                return 1f;
            var tameable = summon.GetComponent<Tameable>();
            if (tameable == null || tameable.m_levelUpOwnerSkill != Skills.SkillType.BloodMagic)
                return 1f;
            var player = Player.m_localPlayer;
            if (player == null)
                return 1f;
            var ai = summon.GetBaseAI() as MonsterAI;
            if (ai == null || ai.GetFollowTarget() != player.gameObject)
                return 1f;
            return StatCalculator.DamageMultiplier(StatCalculator.Get(player), Skills.SkillType.BloodMagic);
        }

        // Rank and affix prefixes, then the level tag coloured by difficulty
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        [HarmonyPostfix]
        private static void Character_GetHoverName(Character __instance, ref string __result)
        {
            if (__instance.IsTamed())
                return;
            var level = MobLevels.EffectiveLevel(__instance);
            var rank = MobLevels.GetRank(__instance);
            if (rank == MobRank.Elite)
                __result = "<color=#ffb347>Elite</color> " + __result;
            else if (rank == MobRank.Champion)
                __result = "<color=#ff5e5e>Champion</color> " + __result;
            // Normal creatures get the affix before the name. Ranked ones get it inserted right
            // after the 9-character "</color> " that closes the rank tag, which places it between
            // the rank and the name.
            var affix = Affixes.Prefix(__instance);
            if (affix.Length > 0)
                __result = rank == MobRank.Normal
                    ? affix + __result
                    : __result.Insert(__result.IndexOf("</color> ", StringComparison.Ordinal) + 9, affix);
            // The tag shows the effective level, not the stored zone level.
            __result += string.Format(" <color={0}>[Lv {1}]</color>", MobLevels.DifficultyColor(level), level);
        }

        // Bosses get their controller; everyone else gets the champion scale.
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void Character_Awake(Character __instance)
        {
            if (__instance.IsPlayer())
                return;
            // Non-bosses go through ApplyRankScale, which calls GetRank. On the owner, with a
            // valid ZDO, this can be the point where the rank is first rolled.
            if (__instance.IsBoss())
                __instance.gameObject.AddComponent<BossController>();
            else
                MobLevels.ApplyRankScale(__instance);
        }
    }
}
