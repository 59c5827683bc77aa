/*
 * Holds the static pet catalogue and the lookups built on it. Wild and crypt pets sit in All and
 * are made by D; boss, endgame, Mini-Me and Dvergr companions sit in Specials; keepsakes sit in
 * Rewards. Get searches those three lists in that order. ForPrefab, Find, Name, Foods and the
 * bonus methods first resolve or receive a PetDef, then read its fields. Names and foods come from
 * the loaded game prefabs when ZNetScene and ObjectDB exist, and are then cached per id; before
 * that, the methods fall back to ids, biome lists or raw meat without caching. Bonuses come from a
 * def's own entries, or else from the per-tier tables BonusKind and BonusAmount.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.Pets
{
    public static class PetCatalog
    {
        /// <summary>
        /// The tier is the second argument of D, and it indexes the BonusKind, BonusAmount and
        /// BiomeFoods tables (0 to 7). Ids here double as prefab names, and Available keeps only
        /// those whose prefab exists. An id repeated in Specials or Rewards would never be reached,
        /// because Get returns the first match from All. Entries with crypt set become Crypt pets
        /// of that dungeon; the rest are Wild.
        /// </summary>
        public static readonly List<PetDef> All = new List<PetDef>()
        {
            D("Boar", 0, "TrophyBoar"),
            D("Deer", 0, "TrophyDeer"),
            D("Neck", 0, "TrophyNeck"),
            D("Greyling", 0, "Resin"),

            D("Greydwarf", 1, "TrophyGreydwarf"),
            D("Greydwarf_Elite", 1, "TrophyGreydwarfBrute"),
            D("Greydwarf_Shaman", 1, "TrophyGreydwarfShaman"),
            D("Skeleton", 1, "TrophySkeleton"),
            D("Skeleton_Poison", 1, "TrophySkeletonPoison", crypt: HollowBarrow),
            D("Ghost", 1, "TrophyGhost", crypt: HollowBarrow),
            D("Bjorn", 1, "TrophyBjorn"),
            D("Troll", 1, "TrophyFrostTroll"),

            D("Draugr", 2, "TrophyDraugr"),
            D("Draugr_Elite", 2, "TrophyDraugrElite"),
            D("Blob", 2, "TrophyBlob"),
            D("BlobElite", 2, "Ooze"),
            D("Surtling", 2, "TrophySurtling"),
            D("Wraith", 2, "TrophyWraith", crypt: DrownedBarrow),
            D("Leech", 2, "Bloodbag", height: 0.4f, crypt: DrownedBarrow),
            D("Abomination", 2, "TrophyAbomination"),

            D("Wolf", 3, "TrophyWolf"),
            D("Ulv", 3, "TrophyUlv", crypt: Frostfang),
            D("Fenring", 3, "TrophyFenring"),
            D("Fenring_Cultist", 3, "TrophyCultist", crypt: Frostfang),
            D("Hatchling", 3, "TrophyHatchling", flying: true),
            D("Bat", 3, "TrophyBat", flying: true),
            D("StoneGolem", 3, "TrophySGolem"),

            D("Goblin", 4, "TrophyGoblin"),
            D("GoblinBrute", 4, "TrophyGoblinBrute"),
            D("GoblinShaman", 4, "TrophyGoblinShaman"),
            D("Deathsquito", 4, "TrophyDeathsquito", flying: true),
            D("Lox", 4, "TrophyLox"),
            D("BlobTar", 4, "TrophyGrowth"),
            D("Hen", 4, "ChickenEgg"),
            D("Unbjorn", 4, "TrophyBjornUndead"),

            D("Seeker", 5, "TrophySeeker"),
            D("SeekerBrute", 5, "TrophySeekerBrute"),
            D("Tick", 5, "TrophyTick"),
            D("Gjall", 5, "TrophyGjall", flying: true),
            D("Hare", 5, "TrophyHare"),

            D("Asksvin", 6, "TrophyAsksvin"),
            D("Volture", 6, "TrophyVolture", flying: true),
            D("Charred_Melee", 6, "TrophyCharredMelee"),
            D("Charred_Archer", 6, "TrophyCharredArcher"),
            D("Charred_Mage", 6, "TrophyCharredMage"),
            D("Morgen", 6, "TrophyMorgen"),
            D("FallenValkyrie", 6, "TrophyFallenValkyrie", flying: true),
            D("BlobLava", 6, "Sulfur"),

            D("Moose", 7, "TrophyMoose"),
            D("Seal", 7, "TrophySeal")
        };

        /// <summary>
        /// These dungeon ids are stored in PetDef.Dungeon. D maps exactly these three values to a
        /// display name, so a new crypt needs both a constant and a branch there.
        /// </summary>
        private const string HollowBarrow = "hollow_barrow";
        private const string Frostfang = "frostfang_caverns";
        private const string DrownedBarrow = "drowned_barrow";

        /// <summary>
        /// Kind and amount of the bonus each tier of pet gives.
        /// </summary>
        public static readonly PetBonusKind[] BonusKind =
        {
            PetBonusKind.MoveSpeed,
            PetBonusKind.Carry,
            PetBonusKind.StaminaRegen,
            PetBonusKind.Gathering,
            PetBonusKind.EitrRegen,
            PetBonusKind.Carry,
            PetBonusKind.StaminaRegen,
            PetBonusKind.MoveSpeed
        };
        /// <summary>
        /// Indexed by tier alongside BonusKind, with each index clamped separately by Bonuses. For
        /// example, a tier-1 pet gives 3 carry weight, or 4.5 when it is a boss pet (3 times
        /// BossBonusFactor).
        /// </summary>
        public static readonly float[] BonusAmount = { 1f, 3f, 2f, 1f, 2f, 3f, 2f, 1f };
        /// <summary>Bosses are rare: their companions are more potent.</summary>
        public const float BossBonusFactor = 1.5f;

        /// <summary>Keepsake pets of the Saga: they give no bonus.</summary>
        public static readonly List<PetDef> Rewards = new List<PetDef>()
        {
            new PetDef { Id = "saga_wolf", Tier = 3, Icon = "TrophyWolf", Reward = true, Prefab = "Wolf", Display = "Saga Wolf", Hue = 0.52f, Saturation = -0.2f, Value = 0.15f }
        };

        /// <summary>
        /// The special companions: boss pets, endgame companions, the Mini-Me and the Dvergr.
        /// </summary>
        public const string MiniMeId = "mini_me";
        /// <summary>
        /// Ids here use the prefixes boss_, end_ and dv_, plus mini_me, keeping them apart from the
        /// creature ids in All. Prefab names the creature to show. Fallback names a prefab that
        /// AvailableSpecials accepts when the def's own prefab is missing. Defs with Own set take
        /// those bonuses instead of the tier table; the boss defs leave Own null, so they get the
        /// tier bonus times 1.5.
        /// </summary>
        public static readonly List<PetDef> Specials = new List<PetDef>()
        {
            Boss("boss_eikthyr", 0, "defeated_eikthyr", "Eikthyr", "Eikthyr", "TrophyEikthyr", true),
            Boss("boss_elder", 1, "defeated_gdking", "The Elder", "gd_king", "TrophyTheElder"),
            Boss("boss_bonemass", 2, "defeated_bonemass", "Bonemass", "Bonemass", "TrophyBonemass"),
            Boss("boss_moder", 3, "defeated_dragon", "Moder", "Dragon", "TrophyDragonQueen", true),
            Boss("boss_yagluth", 4, "defeated_goblinking", "Yagluth", "GoblinKing", "TrophyGoblinKing"),
            Boss("boss_queen", 5, "defeated_queen", "The Queen", "SeekerQueen", "TrophySeekerQueen"),
            Boss("boss_fader", 6, "defeated_fader", "Fader", "Fader", "TrophyFader"),

            End("end_odin", "Odin", "odin", "Haldor", "Thunderstone", flying: false, height: 0.6f,
                B(PetBonusKind.Xp, OdinXp)),
            End("end_haldor", "Haldor", "Haldor", null, "Coins", flying: false, height: 0.55f,
                B(PetBonusKind.Copper, HaldorCopper)),
            End("end_hildir", "Hildir", "Hildir", "Haldor", "Coins", flying: false, height: 0.55f,
                B(PetBonusKind.SellPrice, HildirSell)),
            End("end_bogwitch", "Bog Witch", "BogWitch", "Haldor", "Thistle", flying: false, height: 0.55f,
                B(PetBonusKind.FoodDuration, BogWitchFood)),
            End("end_hugin", "Hugin", "Hugin", null, "Feathers", flying: true, height: 0.4f,
                B(PetBonusKind.QuestSight, HuginSight),
                B(PetBonusKind.DiscoveryXp, HuginDiscovery)),
            End("end_munin", "Munin", "Munin", "Hugin", "Feathers", flying: true, height: 0.4f,
                B(PetBonusKind.DeathWear, MuninDeath),
                B(PetBonusKind.MapReveal, MuninReveal)),
            new PetDef
            {
                Id = MiniMeId, Tier = 7, Icon = "Coins", Height = 0.7f, Source = PetSource.MiniMe,
                Prefab = "Player", Display = "Mini-Me", Own = System.Array.Empty<PetBonusEntry>()
            },

            Dvergr("dv_rogue", "Dvergr Rogue", "Dverger", 5, B(PetBonusKind.MiningSpeed, DvergrMining)),
            Dvergr("dv_mage", "Dvergr Mage", "DvergerMage", 5, B(PetBonusKind.Carry, DvergrCarry)),
            Dvergr("dv_fire", "Dvergr Fire Mage", "DvergerMageFire", 5, B(PetBonusKind.CraftSkill, DvergrCraftSkill)),
            Dvergr("dv_ice", "Dvergr Ice Mage", "DvergerMageIce", 5, B(PetBonusKind.FoodDuration, DvergrFood)),
            Dvergr("dv_support", "Dvergr Support Mage", "DvergerMageSupport", 5, B(PetBonusKind.OutOfCombatRegen, DvergrRegen)),

            // Their gather bonus applies only in their own zone.
            Dvergr("dv_ashlands", "Ashlands Dvergr", "DvergerAshlands", 6, B(PetBonusKind.Gathering, DvergrZoneGather, 6)),
            Dvergr("dv_deepnorth", "Deep North Dvergr", "DvergerDeepNorth", 7, B(PetBonusKind.Gathering, DvergrZoneGather, 7))
        };

        /// <summary>
        /// Flying and height pass straight through. A null crypt makes a Wild pet with no dungeon.
        /// A crypt value other than the three constants still gives a Crypt pet, but with a null
        /// DungeonName.
        /// </summary>
        private static PetDef D(string id, int tier, string icon, bool flying = false, float height = 0f, string crypt = null)
        {
            return new PetDef { Id = id, Tier = tier, Icon = icon, Flying = flying, Height = height, Source = crypt == null ? PetSource.Wild : PetSource.Crypt, Dungeon = crypt, DungeonName = crypt == HollowBarrow ? "The Hollow Barrow" : crypt == Frostfang ? "Frostfang Caverns" : crypt == DrownedBarrow ? "The Drowned Barrow" : null };
        }

        private static PetDef Boss(string id, int tier, string key, string name, string prefab, string icon, bool flying = false)
        {
            // Height is fixed at 0.7 and Display is built as "Mini " + name, e.g. "Mini The
            // Elder". The key is kept as BossKey and the name as BossName, which SourceText uses.
            return new PetDef
            {
                Id = id, Tier = tier, Icon = icon, Flying = flying, Height = 0.7f, Source = PetSource.Boss,
                BossKey = key, BossName = name, Prefab = prefab, Display = "Mini " + name
            };
        }

        /// <summary>An endgame companion with its own bonuses.</summary>
        private static PetDef End(string id, string name, string prefab, string fallback, string icon, bool flying, float height,
            params PetBonusEntry[] own)
        {
            // Every def made here is tier 7. The params array becomes Own, so the tier bonus table
            // never applies to these companions.
            return new PetDef
            {
                Id = id, Tier = 7, Icon = icon, Flying = flying, Height = height, Source = PetSource.Endgame,
                Prefab = prefab, Fallback = fallback, Display = "Mini " + name,
                Own = own
            };
        }

        /// <summary>
        /// A zone of -1 means the bonus applies everywhere. BonusText appends the zone name only
        /// when the zone is 0 or more.
        /// </summary>
        private static PetBonusEntry B(PetBonusKind kind, float amount, int zone = -1)
        {
            return new PetBonusEntry { Kind = kind, Amount = amount, ZoneTier = zone };
        }

        private static PetDef Dvergr(string id, string name, string prefab, int tier, params PetBonusEntry[] own)
        {
            // Each Dvergr def shares the TrophyDvergr icon and has the plain Dverger prefab as its
            // fallback. The tier argument also picks the zone named in SourceText.
            return new PetDef
            {
                Id = id, Tier = tier, Icon = "TrophyDvergr", Height = 0.55f, Source = PetSource.Dvergr,
                Prefab = prefab, Fallback = "Dverger", Display = "Mini " + name,
                Own = own
            };
        }

        /// Owner bonus of each Dvergr companion.
        public const float DvergrMining = 10;
        public const float DvergrCarry = 3;
        public const float DvergrCraftSkill = 10;
        public const float DvergrFood = 5;
        /// <summary>
        /// This is a fraction of a percent. Describe prints this kind with up to two decimals, so
        /// 0.2 shows as "+0.2% health per second out of combat".
        /// </summary>
        public const float DvergrRegen = 0.2f;
        public const float DvergrZoneGather = 3;

        /// <summary>Owner bonus of each endgame companion.</summary>
        public const float OdinXp = 5;
        public const float HaldorCopper = 5;
        public const float HildirSell = 5;
        public const float BogWitchFood = 10;
        /// <summary>
        /// Hugin carries two entries, so BonusText lists both. Bonus and the single-argument
        /// BonusValue report only QuestSight, the first entry.
        /// </summary>
        public const float HuginSight = 50;
        public const float HuginDiscovery = 25;
        public const float MuninDeath = 25;
        public const float MuninReveal = 25;

        /// <summary>Odin's household and the Wandering Traders.</summary>
        public static readonly string[] OdinsHousehold = { "end_odin", "end_hugin", "end_munin" };
        public static readonly string[] WanderingTraders = { "end_haldor", "end_hildir", "end_bogwitch" };

        /// <summary>
        /// Cache behind Available, filled on the first access after ZNetScene exists. Nothing in
        /// this class clears it afterwards.
        /// </summary>
        private static List<PetDef> _available;

        /// <summary>The boss companions, in order of boss.</summary>
        public static IEnumerable<PetDef> BossPets { get { return Specials.Where(d => d.Source == PetSource.Boss); } }

        /// <summary>The endgame companions.</summary>
        public static IEnumerable<PetDef> EndgamePets { get { return Specials.Where(d => d.Source == PetSource.Endgame); } }

        /// <summary>The Dvergr companions.</summary>
        public static IEnumerable<PetDef> DvergrPets { get { return Specials.Where(d => d.Source == PetSource.Dvergr); } }

        /// <summary>The pets found in a crypt, or in any crypt when none is given.</summary>
        public static List<PetDef> CryptPets(string dungeon)
        {
            return All.Where(d => d.Source == PetSource.Crypt && (dungeon == null || d.Dungeon == dungeon)).ToList();
        }

        /// <summary>
        /// Case-insensitive lookup across All, then Specials, then Rewards, where the first match
        /// wins. A null or empty id gives null. Find, ForPrefab and Clean all go through this
        /// method, so, for example, "boar" resolves to the Boar def.
        /// </summary>
        public static PetDef Get(string id)
        {
            return string.IsNullOrEmpty(id) ? null
                : All.FirstOrDefault(d => string.Equals(d.Id, id, System.StringComparison.OrdinalIgnoreCase))
                ?? Specials.FirstOrDefault(d => string.Equals(d.Id, id, System.StringComparison.OrdinalIgnoreCase))
                ?? Rewards.FirstOrDefault(d => string.Equals(d.Id, id, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The special pets whose prefab, or its fallback, is in the loaded game.</summary>
        public static List<PetDef> AvailableSpecials
        {
            // Not cached: each access rescans Specials. With no ZNetScene every special passes.
            // Otherwise a def passes when its Creature prefab (Prefab, or Id when Prefab is empty)
            // or its Fallback exists.
            get { return Specials.Where(d => ZNetScene.instance == null || ZNetScene.instance.GetPrefab(d.Creature) != null || (d.Fallback != null && ZNetScene.instance.GetPrefab(d.Fallback) != null)).ToList(); }
        }

        /// <summary>Where a pet comes from, for the catalogue's flavour text.</summary>
        public static string SourceText(PetDef def)
        {
            if (def == null) return "";
            switch (def.Source)
            {
                // DungeonName is null for a crypt id that D does not know, and it then
                // concatenates as an empty string.
                case PetSource.Crypt: return "Reward of " + def.DungeonName + ": a rare drop of its last boss, or its clear milestones";
                case PetSource.Boss: return "Rare: from " + def.BossName + "'s quest";
                case PetSource.Endgame: return "Very rare: from the endgame raids' last bosses and the last zone bosses";
                case PetSource.MiniMe: return "Super rare: any zone boss or raid last boss. A miniature of you, in your own gear";
                // ZoneName gives an empty string for a tier outside the zone table.
                case PetSource.Dvergr: return "Rare: from the Dvergr's lands, in dungeons, world events and world bosses of " + ZoneName(def.Tier);
                default: return "";
            }
        }

        /// <summary>Undiscovered pets are nameless.</summary>
        public static string HintText(PetDef def)
        {
            // PetClient.SourceFor shows this text instead of SourceText until the pet is owned or
            // Progression.Seen.ShowAll is set. Wild and any unlisted source get an empty string.
            if (def == null) return "";
            switch (def.Source)
            {
                case PetSource.Crypt: return "Hidden in a dungeon";
                case PetSource.Boss: return "A rare reward from a boss quest";
                case PetSource.Endgame: return "A very rare find";
                case PetSource.Dvergr: return "Somewhere in the far lands";
                case PetSource.MiniMe: return "?";
                default: return "";
            }
        }

        /// <summary>The pet a monster is, whatever the variant.</summary>
        public static PetDef ForPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            string alias;
            // Aliases is case-insensitive and maps variant prefabs to the base species, e.g.
            // "Skeleton_Swamps" becomes "Skeleton". A name with no alias is tried as an id
            // directly, so "Boar" matches itself.
            return Get(Aliases.TryGetValue(prefab, out alias) ? alias : prefab);
        }

        public static PetDef ForCharacter(Character c)
        {
            // Players never map to a pet. For other characters the instance's prefab name is
            // looked up, so spawned copies resolve like their prefab.
            return c == null || c.IsPlayer() ? null : ForPrefab(Utils.GetPrefabName(c.gameObject));
        }

        /// <summary>The flavour tames whose prefab is in the loaded game.</summary>
        public static List<PetDef> Available
        {
            get
            {
                if (_available != null) return _available;
                // Before the scene exists, the full list is returned but not stored, so the filter
                // still runs once prefabs can be looked up.
                if (ZNetScene.instance == null) return All;
                // The filter checks Id rather than Creature; for entries made by D the two are the
                // same, since D sets no Prefab.
                _available = All.Where(d => ZNetScene.instance.GetPrefab(d.Id) != null).ToList();
                return _available;
            }
        }

        /// <summary>
        /// Accepts a command token (exact id) or a plain name, exact first and then
        /// by prefix.
        /// </summary>
        public static PetDef Find(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Order matters: an exact id from All, Specials or Rewards wins first. Next comes an
            // exact display name, then the first name in catalogue order that starts with the
            // text. The name searches cover only Available, the loaded wild and crypt pets.
            return Get(text)
                ?? Available.FirstOrDefault(d => string.Equals(Name(d), text, System.StringComparison.OrdinalIgnoreCase))
                ?? Available.FirstOrDefault(d => Name(d).StartsWith(text, System.StringComparison.OrdinalIgnoreCase));
        }

        public static string ZoneName(int tier)
        {
            // The index check keeps a bad tier from throwing. Both -1, the no-zone marker, and
            // anything past the zone table give an empty string.
            return tier >= 0 && tier < Zones.All.Length ? Zones.All[tier].Name : "";
        }

        public static string Name(PetDef def)
        {
            if (def == null) return "";
            // Names are resolved in this order: the def's Display, then the cached name, then the
            // localized m_name of the Character on its creature prefab. When no prefab or
            // Character is found, the id is returned with underscores turned into spaces, e.g.
            // "Greydwarf_Elite" becomes "Greydwarf Elite". That fallback is not cached, so a later
            // call can still find the real name.
            if (def.Display != null) return def.Display;
            string cached;
            if (Names.TryGetValue(def.Id, out cached)) return cached;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Creature) : null;
            Character character = go != null ? go.GetComponent<Character>() : null;
            if (character == null) return def.Id.Replace("_", " ");
            cached = Localization.instance != null ? Localization.instance.Localize(character.m_name) : character.m_name;
            // Only names read from a prefab are cached, keyed by def id.
            Names[def.Id] = cached;
            return cached;
        }

        /// <summary>
        /// A pet's meals: its own consumables, else what its biome offers, else raw meat.
        /// </summary>
        public static List<string> Foods(PetDef def)
        {
            if (def == null) return new List<string>();
            List<string> cached;
            // A cached list is returned as the same instance, so a caller that changes it changes
            // every later result for that id.
            if (FoodCache.TryGetValue(def.Id, out cached)) return cached;

            List<string> foods = new List<string>();
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Creature) : null;
            MonsterAI ai = go != null ? go.GetComponent<MonsterAI>() : null;
            // The creature's own MonsterAI consume list is used first, kept in list order and
            // de-duplicated by item prefab name.
            if (ai != null && ai.m_consumeItems != null)
                foreach (ItemDrop item in ai.m_consumeItems)
                    if (item != null && !foods.Contains(item.gameObject.name)) foods.Add(item.gameObject.name);

            if (foods.Count == 0)
            {
                // The tier is clamped into the table, so tier 7 and anything higher use the last
                // row. Each listed food is kept only if ObjectDB knows it, so with no ObjectDB
                // this step adds nothing.
                string[] biome = BiomeFoods[Mathf.Clamp(def.Tier, 0, BiomeFoods.Length - 1)];
                foreach (string food in biome)
                    if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(food) != null) foods.Add(food);
            }

            // RawMeat ensures that a non-null def always gets at least one food.
            if (foods.Count == 0) foods.Add("RawMeat");
            // A list built before both game databases exist is returned but not cached, so a later
            // call can find the real consumables.
            if (ObjectDB.instance != null && ZNetScene.instance != null) FoodCache[def.Id] = foods;
            return foods;
        }

        public static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name when ObjectDB or the item is missing. It uses the
            // unlocalized token when Localization is not ready.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            return item == null
                ? prefab
                : (Localization.instance != null
                    ? Localization.instance.Localize(item.m_itemData.m_shared.m_name)
                    : item.m_itemData.m_shared.m_name);
        }

        /// <summary>Real seconds to tame: longer for higher tiers, scaled by the server setting.</summary>
        public static float TameSeconds(PetDef def)
        {
            // The base is 20 s plus 8 s per tier, multiplied by the server scale, which is floored
            // at 0.01. For example, tier 3 at scale 0.5 gives (20 + 24) × 0.5 = 22 s. A missing
            // setting counts as 1. def is dereferenced, so it must not be null.
            return (20f + 8f * Mathf.Max(0, def.Tier)) * Mathf.Max(0.01f, PetServer.TameTimeScale != null ? PetServer.TameTimeScale.Value : 1f);
        }

        public static PetBonusEntry[] Bonuses(PetDef def)
        {
            // Reward keepsakes and a null def give an empty array. Own is returned as is, not
            // copied.
            if (def == null || def.Reward) return new PetBonusEntry[0];
            // Own bonuses replace the tier ladder.
            if (def.Own != null) return def.Own;
            // The tier is clamped into each table. For example, a tier-2 wild pet gets
            // StaminaRegen 2, while a tier-2 boss pet gets StaminaRegen 3 (2 × 1.5).
            float amount = BonusAmount[Mathf.Clamp(def.Tier, 0, BonusAmount.Length - 1)] * (def.Source == PetSource.Boss ? BossBonusFactor : 1f);
            return new[] { new PetBonusEntry { Kind = BonusKind[Mathf.Clamp(def.Tier, 0, BonusKind.Length - 1)], Amount = amount, ZoneTier = -1 } };
        }

        /// <summary>The first bonus: enough for the single-bonus pets, who have only one.</summary>
        public static PetBonusKind Bonus(PetDef def)
        {
            PetBonusEntry[] b = Bonuses(def);
            // With no entries (keepsakes, null, or an empty Own such as the Mini-Me's), this
            // reports MoveSpeed even though nothing is given; BonusValue reports 0 in the same
            // cases.
            return b.Length == 0 ? PetBonusKind.MoveSpeed : b[0].Kind;
        }

        public static float BonusValue(PetDef def)
        {
            PetBonusEntry[] b = Bonuses(def);
            return b.Length == 0 ? 0f : b[0].Amount;
        }

        /// <summary>The total of one kind of bonus a companion gives.</summary>
        public static float BonusValue(PetDef def, PetBonusKind kind)
        {
            // Sums only the matching entries, so a kind the def lacks gives 0. Zone-limited
            // entries are counted whatever the current zone.
            return Bonuses(def).Where(e => e.Kind == kind).Sum(e => e.Amount);
        }

        private static string Describe(PetBonusEntry e)
        {
            // Each kind is formatted with at most one decimal, except out-of-combat regeneration,
            // which keeps two. An unlisted kind yields an empty string.
            float a = e.Amount;
            switch (e.Kind)
            {
                case PetBonusKind.MoveSpeed: return "+" + a.ToString("0.#") + "% movement speed";
                case PetBonusKind.Carry: return "+" + a.ToString("0.#") + " carry weight";
                case PetBonusKind.StaminaRegen: return "+" + a.ToString("0.#") + "% stamina regeneration";
                case PetBonusKind.Gathering: return "+" + a.ToString("0.#") + "% chance of bonus gathering yield";
                case PetBonusKind.EitrRegen: return "+" + a.ToString("0.#") + "% mana regeneration";
                case PetBonusKind.Xp: return "+" + a.ToString("0.#") + "% XP";
                case PetBonusKind.Copper: return "+" + a.ToString("0.#") + "% copper from kills and quest rewards";
                case PetBonusKind.QuestSight: return "quest markers seen " + a.ToString("0.#") + "% farther";
                case PetBonusKind.DiscoveryXp: return "+" + a.ToString("0.#") + "% discovery XP";
                case PetBonusKind.DeathWear: return "-" + a.ToString("0.#") + "% durability lost on death";
                case PetBonusKind.MapReveal: return "+" + a.ToString("0.#") + "% map reveal radius";
                case PetBonusKind.SellPrice: return "+" + a.ToString("0.#") + "% copper when selling to vendors";
                case PetBonusKind.FoodDuration: return "+" + a.ToString("0.#") + "% food and potion duration";
                case PetBonusKind.MiningSpeed: return "+" + a.ToString("0.#") + "% pickaxe damage on ore";
                case PetBonusKind.CraftSkill: return "+" + a.ToString("0.#") + "% crafting skill gain";
                case PetBonusKind.OutOfCombatRegen: return "+" + a.ToString("0.##") + "% health per second out of combat";
            }
            return "";
        }

        public static string BonusText(PetDef def)
        {
            if (def == null) return "";
            if (def.Reward) return "A keepsake of your Saga: no bonus";
            if (def.Source == PetSource.MiniMe) return "A trophy: no bonus";
            // Each entry is described, zone-limited entries get their zone name, and the results
            // are joined with commas. For example, dv_ashlands reads "+3% chance of bonus
            // gathering yield (in the " followed by zone 6's name and ")".
            return string.Join(", ", Bonuses(def).Select(e => Describe(e) + (e.ZoneTier >= 0 ? " (in the " + ZoneName(e.ZoneTier) + ")" : "")).ToArray());
        }

        public static string IconPrefab(PetDef def)
        {
            if (def == null) return "Feathers";
            // Without ObjectDB the icon is returned unchecked. Once ObjectDB is loaded, a missing
            // icon item is replaced by the pet's first food.
            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(def.Icon) != null) return def.Icon;
            return Foods(def).FirstOrDefault() ?? "Feathers";
        }

        public static string Clean(IEnumerable<string> ids)
        {
            // Normalizes a list of ids: unknown ones are dropped, casing becomes the catalogue's,
            // and duplicates are removed. For example, {"boar", "Boar", "nope"} gives "Boar". A
            // null input gives an empty string.
            return string.Join(",", (ids ?? Enumerable.Empty<string>()).Select(Get).Where(d => d != null).Select(d => d.Id).Distinct().ToArray());
        }

        public static string[] Split(string csv)
        {
            // Empty pieces are dropped, but spaces are not trimmed, so "Boar,,Deer" gives two ids
            // while " Deer" keeps its leading space. This pairs with Clean, which joins with the
            // same comma.
            return string.IsNullOrEmpty(csv) ? new string[0] : csv.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Keys match case-insensitively. Each value must be an id that Get can resolve, or
        /// ForPrefab returns null for that variant.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Skeleton_NoArcher", "Skeleton" }, { "Skeleton_Meadows", "Skeleton" }, { "Skeleton_Meadows_noarcher", "Skeleton" },
            { "Skeleton_Swamps", "Skeleton" }, { "Skeleton_Swamps_noarcher", "Skeleton" }, { "Skeleton_Mountains", "Skeleton" },
            { "Skeleton_Mountains_noarcher", "Skeleton" }, { "Draugr_Ranged", "Draugr" }, { "GoblinArcher", "Goblin" }, { "Bat_Swamp", "Bat" },
            { "Morgen_NonSleeping", "Morgen" }, { "Asksvin_hatchling", "Asksvin" }, { "Chicken", "Hen" }, { "Moose_calf", "Moose" },
            { "Seal_Pup", "Seal" }
        };

        /// <summary>Fallback foods per tier when a species has no consumables of its own.</summary>
        private static readonly string[][] BiomeFoods =
        {
            new[] { "Raspberry", "Mushroom", "Honey" },
            new[] { "Blueberries", "Thistle", "MushroomYellow", "Carrot" },
            new[] { "Entrails", "Turnip", "Bloodbag" },
            new[] { "WolfMeat", "RawMeat", "Onion" },
            new[] { "Cloudberry", "Barley", "Flax" },
            new[] { "MushroomJotunPuffs", "MushroomMagecap", "RoyalJelly" },
            new[] { "Fiddleheadfern", "MushroomSmokePuff", "AsksvinMeat", "VoltureMeat" },
            new[] { "RawMeat", "FishRaw", "Fish1" }
        };

        /// <summary>
        /// Localized creature names by def id, filled only by Name once a game prefab supplied the
        /// name.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        /// <summary>
        /// Food lists by def id, filled by Foods only once ObjectDB and ZNetScene both exist.
        /// </summary>
        private static readonly Dictionary<string, List<string>> FoodCache = new Dictionary<string, List<string>>();
    }
}
