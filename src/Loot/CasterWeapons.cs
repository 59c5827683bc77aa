/*
 * Defines the caster weapons (wands, quarterstaves and bolt-throwing casting staves) as a static
 * table, and turns each entry into a cloned item prefab with a recipe once vanilla prefabs are
 * available. Register subscribes AddItems, which builds each definition through AddItem: it picks
 * a base prefab to clone, reshapes it by kind, sizes its damage to a per-tier target, restyles its
 * model and icon on rendering clients, and adds a recipe when every ingredient exists. Lookup
 * predicates then classify items by drop-prefab name against the same table. The rest handles mana
 * cost, rolling and tagging knives and clubs as spellbound caster loot, and handing out or selling
 * the starter wand at caster trainers. Shared static state is the All list, the per-staff bolt
 * map, a cached cylinder mesh and a cache of Battleaxe shaft lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;

namespace ValheimMMO.Loot
{
    // Caster gear: wands (worn in the Wand slot), quarterstaves (two-handed,
    // built on the tier atgeir) and casting staves (two-handed, throwing a bolt).
    public static class CasterWeapons
    {
        /// <summary>
        /// Wands aim at 70% of the average damage of their reference items. The same factor also
        /// serves as the Stormthread staff's damage scale.
        /// </summary>
        public const float WandDamageFactor = 0.7f;

        // Quarterstaff damage per tier.
        public const float StaffVsMace = 1.15f;
        /// <summary>
        /// Indexed by tier, clamped to 0..7, so a tier above 7 reads 180. Casting staves also start
        /// from this table before their per-staff scale is applied.
        /// </summary>
        public static readonly float[] QuarterstaffDamage = {14f, 40f, 63f, 109f, 120f, 140f, 160f, 180f};

        public const float OneHandWeight = 1.0f;
        public const float OffhandWeight = 0.3f;
        public const float StaffWeight = 1.3f;

        public const float QuarterstaffWeight = 1.4f;
        /// <summary>
        /// Multiplies the tier atgeir's attack stamina cost: an atgeir attack costing 20 stamina
        /// costs 16 on a quarterstaff. BuildPole and PoleIcon also read this value, as a length
        /// offset and as a shading base.
        /// </summary>
        public const float QuarterstaffStamina = 0.8f;
        /// <summary>
        /// Scales the atgeir's block power, deflection force and their per-level gains down to 60%.
        /// </summary>
        public const float QuarterstaffBlock = 0.6f;

        // Two-handed reference weapon per tier.
        public static readonly string[] Refs2H = {"Battleaxe", "Battleaxe", "Battleaxe",
            "BattleaxeCrystal", "BattleaxeCrystal", "BattleaxeCrystal", "BattleaxeCrystal",
            "BattleaxeCrystal"};

        // Per-staff damage scale.
        public static readonly Dictionary<string, float> StaffDamageScale =
            new Dictionary<string, float>
            {
                { "MMO_StaffEmberwick", 1.0f },
                { "MMO_StaffHrimshard", 0.95f },
                { "MMO_StaffStormthread", WandDamageFactor },
            };

        // Mana cost (Eitr) per staff shot.
        public static readonly Dictionary<string, float> ManaCostTable =
            new Dictionary<string, float>
            {
                { "MMO_StaffEmberwick",   6f },
                { "MMO_StaffHrimshard",   9f },
                { "MMO_StaffStormthread", 5f },
            };
        public const float ManaPerEitr = 1f;    // fallback for non-caster items

        /// <summary>
        /// Spellbound rolls and pools exist only for tiers 0 through this value.
        /// </summary>
        public const int LastSpellboundTier = 4;

        public const float HealingWandChance = 0.4f;

        // The trainer's free first wand; the flag lives in player custom data.
        public const string StarterWand = "MMO_WandBirch";
        /// <summary>
        /// Gold spent by BuyStarter.
        /// </summary>
        public const int StarterWandPrice = 60;
        /// <summary>
        /// WandBlocked refuses a wand to players below this level.
        /// </summary>
        public const int WandLevel = 3;
        /// <summary>
        /// Only the key's presence is checked; the stored value is never read back.
        /// </summary>
        public const string KeyStarterGiven = "ValheimMMO.StarterWandGiven";

        /// <summary>
        /// Filled once by the static constructor: the built-in definitions first, then the ones
        /// from ClassWeapons.StaffDefs.
        /// </summary>
        public static readonly List<Def> All;

        /// <summary>
        /// One caster item description. AddItem reads it to build the prefab, and the lookups match
        /// on Prefab.
        /// </summary>
        public class Def
        {
            public string  Prefab;
            public string  Name;
            public string  Description;
            /// <summary>
            /// For wands this clone source is used only when CastBase is missing. Quarterstaves and
            /// casting staves pick their base in AddItem without it.
            /// </summary>
            public string  Base;
            /// <summary>
            /// Selects rows in the damage table, the reference weapon and the pole materials, all
            /// clamped to their array bounds. LootRoller also receives it.
            /// </summary>
            public int     Tier;
            public WeaponKind Kind;  // Wand, Quarterstaff, CastingStaff
            public string  Model;  // casting staves: the vanilla staff to clone (CastBase if missing)
            /// <summary>
            /// The element of casting-staff damage, chosen in ElementDamage.
            /// </summary>
            public WandElement Element;
            public string  Station;
            public int     StationLevel;
            public string  Tint;    // hex
            public string  ClassId;
            /// <summary>
            /// When non-null, AddItem dresses a quarterstaff through ClassWeapons.DressStaff and
            /// hands its recipe to ClassWeapons.TrackRecipe.
            /// </summary>
            public string  Look;
            /// <summary>
            /// Only wands use these for their damage target, through ReferenceDamage. Casting
            /// staves carry a fixed pair here.
            /// </summary>
            public string[] Refs;    // items to average into the damage target
            public KeyValuePair<string, int>[] Cost;
            public float   Range = 30f;  // casting staves: bolt range in metres

            /// <summary>
            /// True for both quarterstaves and casting staves.
            /// </summary>
            public bool TwoHanded => Kind != WeaponKind.Wand;
        }

        /// <summary>
        /// Wands become Utility items. The other two kinds become TwoHandedWeapon items.
        /// </summary>
        public enum WeaponKind
        {
            Wand,
            Quarterstaff,
            CastingStaff
        }

        /// <summary>
        /// The clone source for wands, and for casting staves whose Model prefab is missing.
        /// </summary>
        public const string CastBase  = "StaffFireball";
        /// <summary>
        /// The clone source for every quarterstaff, and the reference weapon used when a tier's own
        /// reference is missing.
        /// </summary>
        public const string MeleeBase = "Battleaxe";
        /// <summary>
        /// MakeWand multiplies each direct child's local scale by this value, so the cloned model
        /// shrinks to 40%.
        /// </summary>
        public const float WandScale = 0.4f;
        public const float WandGrip = 0.07f;

        // Stripped bolt clone per casting staff.
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.GameObject>
            StaffBolts = new System.Collections.Generic.Dictionary<string, UnityEngine.GameObject>();

        static CasterWeapons()
        {
            // Tiers 0-4 each get a wand and a quarterstaff, tiers 5-7 only a quarterstaff, and
            // tiers 2-4 also get one casting staff each. The three casting-staff prefab names must
            // match the keys of StaffDamageScale and ManaCostTable, or those staves fall back to a
            // scale of 1 and the clone's own Eitr cost.
            All = new List<Def>
            {
                W(StarterWand, "Birch Wand", "A peeled birch twig carved with a simple galdr.",
                    0, false, CraftingStations.Workbench, 1, "#e8e0c8", new[] { "Club", "KnifeFlint" }, WandElement.Fire,
                    C("Wood", 4), C("Flint", 2), C("LeatherScraps", 2)),
                W("MMO_StaffHazel", "Hazel Staff", "A hazel staff wound with leather.",
                    0, true, CraftingStations.Workbench, 1, "#c8a870", new[] { "Club", "KnifeFlint" }, WandElement.Fire,
                    C("Wood", 8), C("Flint", 3), C("LeatherScraps", 4), C("TrophyDeer", 1)),
                W("MMO_WandRowan", "Rowan Wand", "Rowan wood with a bronze cap, smouldering at the tip. Wards off ill will.",
                    1, false, CraftingStations.Forge, 1, "#d88060", new[] { "KnifeCopper", "MaceBronze" }, WandElement.Fire,
                    C("FineWood", 4), C("Bronze", 2), C("GreydwarfEye", 3)),
                W("MMO_StaffGaldr", "Galdr Staff", "Fine wood bound in bronze.",
                    1, true, CraftingStations.Forge, 1, "#b08850", new[] { "KnifeCopper", "MaceBronze" }, WandElement.Fire,
                    C("FineWood", 10), C("Bronze", 5), C("GreydwarfEye", 5), C("TrollHide", 2)),
                W("MMO_WandYew", "Yew Wand", "Yew wood that crackles in the bog damp.",
                    2, false, CraftingStations.Forge, 2, "#7aa070", new[] { "KnifeChitin", "MaceIron" }, WandElement.Lightning,
                    C("ElderBark", 4), C("Iron", 2), C("Root", 3)),
                W("MMO_StaffSeidr", "Seidr Staff", "Elder bark bound in iron, rimed with the bog's cold. Still knotted with roots.",
                    2, true, CraftingStations.Forge, 2, "#608858", new[] { "KnifeChitin", "MaceIron" }, WandElement.Frost,
                    C("ElderBark", 10), C("Iron", 5), C("Root", 5), C("Ooze", 3)),
                W("MMO_WandSilverthread", "Silverthread Wand", "Wolf-bone wound with silver wire that sparks in the mountain wind.",
                    3, false, CraftingStations.Forge, 3, "#b8d0ff", new[] { "KnifeSilver", "MaceSilver" }, WandElement.Lightning,
                    C("FineWood", 4), C("Silver", 3), C("FreezeGland", 2)),
                W("MMO_StaffRimecall", "Ormstung Staff", "Silver-shod wood with a serpent's fang set in its head.",
                    3, true, CraftingStations.Forge, 3, "#90b8f0", new[] { "KnifeSilver", "MaceSilver" }, WandElement.Poison,
                    C("FineWood", 8), C("Silver", 6), C("FreezeGland", 4), C("WolfPelt", 2)),
                W("MMO_WandLintwine", "Lintwine Wand", "Black metal wound with linen thread, its tip glowing like a coal.",
                    4, false, CraftingStations.Forge, 4, "#c8a0d8", new[] { "KnifeBlackMetal", "MaceNeedle" }, WandElement.Fire,
                    C("FineWood", 4), C("BlackMetal", 2), C("LinenThread", 4)),
                W("MMO_StaffSpindle", "Spindle Staff", "A tall spindle of dark wood and black metal.",
                    4, true, CraftingStations.Forge, 4, "#a880c0", new[] { "KnifeBlackMetal", "MaceNeedle" }, WandElement.Lightning,
                    C("FineWood", 8), C("BlackMetal", 5), C("LinenThread", 8), C("LoxPelt", 2)),
                W("MMO_StaffAskr", "Askr Staff", "Yggdrasil wood bound in carapace, its sap turned to venom.",
                    5, true, CraftingStations.BlackForge, 1, "#9a7a5a", new[] { "KnifeBlackMetal", "MaceNeedle" }, WandElement.Poison,
                    C("YggdrasilWood", 8), C("Carapace", 4), C("Mandible", 3), C("Eitr", 2)),
                W("MMO_StaffMuspell", "Niflheim Staff", "Blackwood capped in flametal, holding a shard of Niflheim's ice that never melts.",
                    6, true, CraftingStations.BlackForge, 3, "#b85a38", new[] { "KnifeBlackMetal", "MaceNeedle" }, WandElement.Frost,
                    C("Blackwood", 10), C("FlametalNew", 4), C("CharredBone", 3), C("AskHide", 3)),
                W("MMO_StaffElivagar", "Thrudvang Staff", "Frostwood banded in gold, humming with Thor's storm.",
                    7, true, CraftingStations.BlackForge, 4, "#a8d8f0", new[] { "KnifeBlackMetal", "MaceNeedle" }, WandElement.Lightning,
                    C("Frostwood", 10), C("Gold", 4), C("NornThread", 3)),
                S("MMO_StaffEmberwick", "Emberwick Staff", "An ember burning in an iron cage. Throws a bursting fire bolt.",
                    2, CraftingStations.Forge, 2, "#e07a3a", CastBase, 40f, WandElement.Fire,
                    C("ElderBark", 8), C("Iron", 4), C("SurtlingCore", 2), C("Guck", 3)),
                S("MMO_StaffHrimshard", "Hrimshard Staff", "A frozen gland in silver claws. Throws a bolt of ice.",
                    3, CraftingStations.Forge, 3, "#90c8f8", "StaffIceShards", 25f, WandElement.Frost,
                    C("Silver", 5), C("FreezeGland", 4), C("Crystal", 2), C("ElderBark", 4)),
                S("MMO_StaffStormthread", "Stormthread Staff", "Black metal wound with fine wire. Casts a fast, far-reaching bolt of lightning.",
                    4, CraftingStations.Forge, 4, "#e6e86a", "StaffLightning", 35f, WandElement.Lightning,
                    C("BlackMetal", 4), C("LinenThread", 6), C("Needle", 4), C("FineWood", 6)),
            };
            // Appended last, so on a duplicate prefab name Get returns the built-in definition.
            All.AddRange(ClassWeapons.StaffDefs());
        }

        /// <summary>
        /// Builds one recipe requirement as an item name and an amount.
        /// </summary>
        static KeyValuePair<string, int> C(string item, int n) => new KeyValuePair<string, int>(item, n);

        /// <summary>
        /// Wand or quarterstaff factory. `two` chooses both the kind and the fallback base
        /// (AtgeirBronze for quarterstaves, Club for wands).
        /// </summary>
        static Def W(string prefab, string name, string desc, int tier, bool two, string station, int level,
            string tint, string[] refs, WandElement element, params KeyValuePair<string, int>[] cost) =>
            new Def
            {
                Prefab = prefab, Name = name, Description = desc, Tier = tier,
                Kind = two ? WeaponKind.Quarterstaff : WeaponKind.Wand,
                Station = station, StationLevel = level, Tint = tint, Refs = refs,
                Element = element, Cost = cost, Base = two ? "AtgeirBronze" : "Club"
            };

        /// <summary>
        /// Casting-staff factory. It fixes the references to the black-metal knife and needle mace
        /// and the base to CastBase, and stores the vanilla staff to clone and the bolt range.
        /// </summary>
        static Def S(string prefab, string name, string desc, int tier, string station, int level,
            string tint, string model, float range, WandElement element, params KeyValuePair<string, int>[] cost) =>
            new Def
            {
                Prefab = prefab, Name = name, Description = desc, Tier = tier,
                Kind = WeaponKind.CastingStaff,
                Station = station, StationLevel = level, Tint = tint,
                Refs = new[] { "KnifeBlackMetal", "MaceNeedle" },
                Element = element, Cost = cost, Base = CastBase, Model = model, Range = range
            };

        // ---- lookups ----------------------------------------------------------
        public static Def Get(string prefab) =>
            prefab != null ? All.FirstOrDefault(d => d.Prefab == prefab) : null;

        /// <summary>
        /// True for any prefab in All, whatever its kind.
        /// </summary>
        public static bool IsCasterWeapon(string prefab) => Get(prefab) != null;

        /// <summary>
        /// True only for the Wand kind, because TwoHanded covers both staff kinds.
        /// </summary>
        public static bool IsWandPrefab(string prefab)
        {
            Def d = Get(prefab);
            return d != null && !d.TwoHanded;
        }

        public static bool IsWand(ItemDrop.ItemData item) =>
            item != null && IsWandPrefab(item.m_dropPrefab != null ? item.m_dropPrefab.name : null);

        /// <summary>
        /// Despite the name, true only for quarterstaves. Casting staves and vanilla staves return
        /// false.
        /// </summary>
        public static bool IsStaff(ItemDrop.ItemData item)
        {
            Def d = item?.m_dropPrefab != null ? Get(item.m_dropPrefab.name) : null;
            return d != null && d.Kind == WeaponKind.Quarterstaff;
        }

        /// <summary>
        /// Same test as IsStaff, taken from a prefab name instead of an item.
        /// </summary>
        public static bool IsMeleeStaff(string prefab)
        {
            Def d = Get(prefab);
            return d != null && d.Kind == WeaponKind.Quarterstaff;
        }

        /// <summary>
        /// Items from this table are judged by their Kind alone. Any other item counts as a casting
        /// staff when its skill is Elemental or Blood Magic and it is two-handed in either hand.
        /// </summary>
        public static bool IsCastingStaff(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            Def d = item.m_dropPrefab != null ? Get(item.m_dropPrefab.name) : null;
            if (d != null) return d.Kind == WeaponKind.CastingStaff;
            // vanilla magic staves
            return (item.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                    || item.m_shared.m_skillType == Skills.SkillType.BloodMagic)
                && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
        }

        /// <summary>
        /// True for a wand from this table, or for anything CasterOffhands recognises.
        /// </summary>
        public static bool IsCasterGear(ItemDrop.ItemData item) => IsWand(item) || CasterOffhands.Is(item);

        // ---- fluid mana cost ----------------------------------------------
        public static float ManaCost(ItemDrop.ItemData weapon, float eitr)
        {
            string prefab = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            return prefab != null && ManaCostTable.TryGetValue(prefab, out float cost) ? cost : eitr * ManaPerEitr;
        }

        // Damage target: quarterstaff = the tier table; casting staff = the
        // tier table x its per-staff scale; wand = reference damage x factor.
        public static float TargetDamage(Def d) =>
            d.Kind == WeaponKind.Quarterstaff
                ? QuarterstaffDamage[Mathf.Clamp(d.Tier, 0, QuarterstaffDamage.Length - 1)]
                : d.Kind == WeaponKind.CastingStaff
                    ? (StaffDamageScale.TryGetValue(d.Prefab, out float q) ? q : 1f) *
                      QuarterstaffDamage[Mathf.Clamp(d.Tier, 0, QuarterstaffDamage.Length - 1)]
                    : ReferenceDamage(d) * WandDamageFactor;

        // ---- registration ---------------------------------------------------
        public static void Register() =>
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;

        static void AddItems()
        {
            // Unsubscribes first, so the items are built once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            // Counts the prefabs actually registered. Definitions skipped for a missing base are
            // not counted.
            int n = 0;
            // Wand projectiles are built before any item. A failure is only logged and the items
            // are still added.
            try { Wands.BuildProjectiles(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Caster weapons: wand shots failed: {ex.Message}"); }
            foreach (Def d in All)
            {
                // Each definition has its own try block, so one broken entry logs a warning and
                // the rest still register.
                try { if (AddItem(d)) n++; }
                catch (Exception ex) { Plugin.Log.LogWarning($"Caster weapons: {d.Prefab} failed: {ex.Message}"); }
            }

            // Off-hand caster gear.
            try { n += CasterOffhands.AddItems(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Caster weapons: off-hands failed: {ex.Message}"); }
            Plugin.Log.LogInfo($"Caster weapons: {n} item prefabs registered");
        }

        /// <summary>
        /// Builds one item in a fixed order: reshape by kind, then naming and stats, then damage,
        /// then looks, then registration and recipe. The damage step needs the clone's original
        /// damage, read before reshaping, and the attack that the reshape step installs. Returns
        /// false only when the chosen base prefab is missing.
        /// </summary>
        static bool AddItem(Def d)
        {
            // Quarterstaves always clone Battleaxe. Casting staves clone their Model, or
            // StaffFireball when it is missing. Wands clone StaffFireball, or fall back to
            // Def.Base (Club) when it is missing.
            string baseName =
                d.Kind == WeaponKind.Quarterstaff ? MeleeBase :
                d.Kind == WeaponKind.CastingStaff ? (PrefabManager.Instance.GetPrefab(d.Model) != null ? d.Model : CastBase) :
                PrefabManager.Instance.GetPrefab(CastBase) != null ? CastBase : d.Base;
            if (PrefabManager.Instance.GetPrefab(baseName) == null)
            {
                Plugin.Log.LogWarning($"Caster weapons: base prefab {baseName} not found for {d.Prefab}");
                return false;
            }
            // The borrowed base still works as a staff, but it has another staff's projectile and
            // look.
            if (d.Kind == WeaponKind.CastingStaff && baseName != d.Model)
                Plugin.Log.LogWarning($"Caster weapons: {d.Model} not found for {d.Prefab}: it borrows {baseName}");
            var custom = new CustomItem(d.Prefab, baseName);

            ItemDrop.ItemData.SharedData s = custom.ItemDrop.m_itemData.m_shared;
            // Base damage before the item is reshaped.
            float baseTotal = custom.ItemDrop.m_itemData.GetDamage(1, 0f).GetTotalDamage();
            // Together with baseTotal this gives the clone's per-level growth ratio, used later to
            // scale per-level damage.
            float basePerLevel = s.m_damagesPerLevel.GetTotalDamage();
            if (d.Kind == WeaponKind.Quarterstaff)
            {
                // Quarterstaves take their damage ratio from the tier two-handed reference instead
                // of the cloned Battleaxe.
                baseTotal = RefDamage(d, out basePerLevel);
                MakeQuarterstaff(custom, d);
            }
            else if (d.Kind == WeaponKind.CastingStaff)
                MakeCastingStaff(custom, d);
            else
                MakeWand(custom, d);
            s.m_name = d.Name;
            // Only wands get the note about their slot.
            s.m_description = d.Description + (d.Kind == WeaponKind.Wand ? " Worn in the Wand slot." : "");
            // Quarterstaves train QuarterstaffSkill. Wands and casting staves train Elemental
            // Magic.
            s.m_skillType = d.Kind == WeaponKind.Quarterstaff ? QuarterstaffSkill.Type : Skills.SkillType.ElementalMagic;
            s.m_value = 0;
            // Clears the base's armor-set name, size and effect so the clone carries no set bonus.
            s.m_setName = "";
            s.m_setSize = 0;
            s.m_setStatusEffect = null;
            // Items can be upgraded to quality 4.
            s.m_maxQuality = 4;

            // Damage sized to the target. Quarterstaff: blunt. Casting staff:
            // element damage split over the projectiles. Wand: scaled base damage.
            float target = TargetDamage(d);
            // A target of 0 (for example, no wand reference found) keeps whatever damage the clone
            // had.
            if (target > 0f)
            {
                if (d.Kind == WeaponKind.Quarterstaff)
                {
                    // Replaces all damage with pure blunt. With a reference of 100 total and 6 per
                    // level, a 63 target gets 3.78 blunt per level. Without reference damage it
                    // falls back to 10% of the target.
                    s.m_damages = new HitData.DamageTypes { m_blunt = target };
                    s.m_damagesPerLevel = new HitData.DamageTypes
                        { m_blunt = baseTotal > 0f ? basePerLevel / baseTotal * target : target * 0.1f };
                }
                else if (d.Kind == WeaponKind.CastingStaff)
                {
                    // MakeCastingStaff has already set bursts to 1, so this is the projectile
                    // count per shot. With 3 projectiles and a target of 63, each bolt carries 21.
                    int splits = Mathf.Max(1, s.m_attack != null ? s.m_attack.m_projectiles * Mathf.Max(1, s.m_attack.m_projectileBursts) : 1);
                    // The per-level ratio from the cloned staff's original damage, defaulting to
                    // 10% when the clone had none.
                    float per = baseTotal > 0f ? basePerLevel / baseTotal : 0.1f;
                    s.m_damages = ElementDamage(d.Element, target / splits);
                    s.m_damagesPerLevel = ElementDamage(d.Element, target / splits * per);
                }
                else if (baseTotal > 0f)
                {
                    // Scales every damage type of the clone by one factor. A base of 50 with a 35
                    // target gives f = 0.7, so per-level damage shrinks the same way.
                    float f = target / baseTotal;
                    HitData.DamageTypes dt = s.m_damages; dt.Modify(f); s.m_damages = dt;
                    HitData.DamageTypes pl = s.m_damagesPerLevel; pl.Modify(f); s.m_damagesPerLevel = pl;
                }
            }

            // Look: skipped on headless servers, which never render.
            if (!Headless.Is)
            {
                // A failure in restyling is logged and the item is still registered, keeping the
                // base's look.
                try
                {
                    ColorUtility.TryParseHtmlString(d.Tint, out Color tint);
                    if (d.Kind == WeaponKind.Quarterstaff)
                    {
                        // The custom icon is used only when a pole was actually built. Otherwise
                        // the atgeir icon and model stay.
                        if (BuildPole(custom.ItemPrefab, d, tint))
                        {
                            // A packaged icon wins over the generated one.
                            Sprite icon = Icons.Get($"quarterstaff/{d.Prefab}") ?? PoleIcon(d, tint);
                            s.m_icons = new[] { icon };
                        }
                        else
                            Plugin.Log.LogWarning($"Caster weapons: no pole for {d.Prefab}: it keeps the atgeir's look");
                        if (d.Look != null)
                            ClassWeapons.DressStaff(custom.ItemPrefab, d.Prefab, s);
                    }
                    else if (d.Kind == WeaponKind.Wand && ItemModels.DressAlong(custom.ItemPrefab, "casters", d.Prefab, 0.07f, 0f))
                    {
                        Sprite icon = ItemModels.Icon("casters", d.Prefab);
                        if (icon != null) s.m_icons = new[] { icon };
                    }
                    else
                    {
                        // Shared across renderers, so a material used on several renderers is
                        // copied only once.
                        var cache = new Dictionary<Material, Material>();
                        foreach (Renderer r in custom.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                        {
                            // particle renderers keep their materials
                            if (r.GetType().Name == "ParticleSystemRenderer") continue;
                            // sharedMaterials returns an array that must be assigned back for the
                            // change to apply.
                            Material[] mats = r.sharedMaterials;
                            for (int i = 0; i < mats.Length; i++)
                                mats[i] = Tinted(mats[i], tint, cache);
                            r.sharedMaterials = mats;
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"Caster weapons: recolor of {d.Prefab} failed: {ex.Message}"); }
            }

            // The item is registered before the recipe, so a missing ingredient costs only the
            // recipe and never the item.
            ItemManager.Instance.AddItem(custom);
            // Tells LootRoller which tier this prefab belongs to.
            LootRoller.SetPrefabTier(d.Prefab, d.Tier);
            // Lists ingredients that have no prefab. Any hit skips the whole recipe.
            string[] missing = d.Cost.Select(kv => kv.Key)
                .Where(n => PrefabManager.Instance.GetPrefab(n) == null).ToArray();
            if (missing.Length > 0)
                Plugin.Log.LogWarning($"Caster weapons: {d.Prefab} has no recipe, ObjectDB lacks {string.Join(", ", missing)}");
            else
            {
                CustomRecipe casterRecipe = AddRecipe(d.Prefab, d.Station, d.StationLevel, d.Cost);
                if (d.Look != null) ClassWeapons.TrackRecipe(casterRecipe);
            }
            // True even when the recipe was skipped.
            return true;
        }

        /// <summary>
        /// Frost, Lightning, Spirit and Poison map to their own damage type. Any other element,
        /// Fire included, deals fire damage.
        /// </summary>
        static HitData.DamageTypes ElementDamage(WandElement e, float amount) => e switch
        {
            WandElement.Frost     => new HitData.DamageTypes { m_frost = amount },
            WandElement.Lightning => new HitData.DamageTypes { m_lightning = amount },
            WandElement.Spirit    => new HitData.DamageTypes { m_spirit = amount },
            WandElement.Poison    => new HitData.DamageTypes { m_poison = amount },
            _                     => new HitData.DamageTypes { m_fire = amount },
        };

        // ---- damage target (reference weapons) --------------------------------
        static ItemDrop.ItemData.SharedData Ref2H(Def d)
        {
            // Tier reference weapon; a missing one falls back to Battleaxe.
            string r = Refs2H[Mathf.Clamp(d.Tier, 0, Refs2H.Length - 1)];
            // Null when the prefab or its ItemDrop is missing.
            ItemDrop.ItemData.SharedData w = PrefabManager.Instance.GetPrefab(r)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // A reference with no attack is treated as missing. The result can still be null if
            // Battleaxe itself is missing.
            if (w == null || w.m_attack == null)
            {
                // Only warns when a non-default reference was missing.
                if (r != MeleeBase) Plugin.Log.LogWarning($"Caster weapons: {r} not found for {d.Prefab}: it follows {MeleeBase}");
                w = PrefabManager.Instance.GetPrefab(MeleeBase)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            }
            return w;
        }

        /// <summary>
        /// Public access to the tier reference weapon. Tiers 0-2 get Battleaxe and tiers 3-7 get
        /// BattleaxeCrystal.
        /// </summary>
        public static ItemDrop.ItemData.SharedData TierAtgeir(Def d) => Ref2H(d);

        // Damage of the tier reference weapon.
        static float RefDamage(Def d, out float perLevel)
        {
            // A missing reference yields 0 damage and 0 per level, which sends AddItem to its
            // 10%-of-target fallback.
            ItemDrop.ItemData.SharedData m = Ref2H(d);
            perLevel = m?.m_damagesPerLevel.GetTotalDamage() ?? 0f;
            return m != null ? m.m_damages.GetTotalDamage() : 0f;
        }

        // ---- recipe ---------------------------------------------------------
        public static CustomRecipe AddRecipe(string prefab, string station, int level,
            KeyValuePair<string, int>[] cost)
        {
            // Named "Recipe_" plus the prefab. Every requirement is marked recoverable.
            var recipe = new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_" + prefab, Item = prefab,
                CraftingStation = station, MinStationLevel = level,
                Requirements = cost.Select(kv => new RequirementConfig
                    { Item = kv.Key, Amount = kv.Value, Recover = true }).ToArray()
            });
            ItemManager.Instance.AddRecipe(recipe);
            return recipe;
        }

        // ---- wand -----------------------------------------------------------
        static void MakeWand(CustomItem custom, Def d)
        {
            // Relies on the cloned base having a primary attack. A null m_attack throws here, and
            // AddItems logs that definition as failed.
            ItemDrop.ItemData.SharedData s = custom.ItemDrop.m_itemData.m_shared;
            // Utility type is what places the wand in the Wand slot.
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;  // Wand slot
            s.m_useDurability = false;
            s.m_maxStackSize = 1;
            s.m_teleportable = true;
            s.m_equipStatusEffect = null;
            // Wand attacks cost no Eitr, stamina or health.
            s.m_attack.m_attackEitr = 0f;
            s.m_attack.m_attackStamina = 0f;
            s.m_attack.m_attackHealth = 0f;
            // Only direct children are scaled. Deeper transforms shrink with them through their
            // parents.
            foreach (Transform t in custom.ItemPrefab.transform)
                t.localScale *= WandScale;
        }

        // ---- quarterstaff (tier atgeir's attacks) ------------------------------
        static void MakeQuarterstaff(CustomItem custom, Def d)
        {
            ItemDrop.ItemData.SharedData s = custom.ItemDrop.m_itemData.m_shared;
            // Turns the Battleaxe clone into the tier two-hander with the atgeir's attacks. Ref2H
            // is looked up again here, separately from RefDamage.
            s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            var atgeir = Ref2H(d);
            // Without a usable reference the clone keeps its own attacks and stats. Only its item
            // type changes.
            if (atgeir == null || atgeir.m_attack == null)
            { Plugin.Log.LogWarning($"Caster weapons: no atgeir found: {d.Prefab} keeps the clone's swing"); return; }

            // The attach point and animation state come from the reference so its moves play
            // correctly.
            s.m_attachOverride = atgeir.m_attachOverride;
            s.m_animationState = atgeir.m_animationState;

            // Cloned so the changes below don't alter the reference weapon's attacks.
            s.m_attack = atgeir.m_attack.Clone();
            // The reference's secondary attack is used only when it has an animation. Otherwise
            // the primary attack is reused as the secondary.
            s.m_secondaryAttack = (atgeir.m_secondaryAttack != null && !string.IsNullOrEmpty(atgeir.m_secondaryAttack.m_attackAnimation)
                ? atgeir.m_secondaryAttack : atgeir.m_attack).Clone();

            foreach (Attack a in new[] { s.m_attack, s.m_secondaryAttack })
            {
                // Dropping the projectile keeps both attacks purely melee.
                a.m_attackEitr = 0f; a.m_attackHealth = 0f; a.m_attackProjectile = null;
                a.m_attackStamina = atgeir.m_attack.m_attackStamina * QuarterstaffStamina;
            }
            // Overwrites the loop's value: the secondary attack pays 80% of the reference's own
            // secondary cost when one exists. This holds even when its animation was empty and the
            // primary was copied.
            s.m_secondaryAttack.m_attackStamina =
                (atgeir.m_secondaryAttack != null ? atgeir.m_secondaryAttack.m_attackStamina : atgeir.m_attack.m_attackStamina)
                * QuarterstaffStamina;
            s.m_attackStatusEffect = null;
            s.m_equipStatusEffect = null;

            s.m_useDurability = atgeir.m_useDurability;
            s.m_maxDurability = atgeir.m_maxDurability;
            s.m_durabilityPerLevel = atgeir.m_durabilityPerLevel;
            s.m_attackForce = atgeir.m_attackForce;
            s.m_blockPower = atgeir.m_blockPower * QuarterstaffBlock;
            s.m_blockPowerPerLevel = atgeir.m_blockPowerPerLevel * QuarterstaffBlock;
            s.m_deflectionForce = atgeir.m_deflectionForce * QuarterstaffBlock;
            s.m_deflectionForcePerLevel = atgeir.m_deflectionForcePerLevel * QuarterstaffBlock;
            s.m_timedBlockBonus = atgeir.m_timedBlockBonus;
            s.m_movementModifier = atgeir.m_movementModifier;
            // Fixed weight regardless of tier.
            s.m_weight = 3f;
        }

        // ---- casting staff -----------------------------------------------------
        // Mana cost from ManaCostTable, no stamina, no block; bolt speed by range
        // and a stripped bolt clone whose lifetime covers the range.
        static void MakeCastingStaff(CustomItem custom, Def d)
        {
            ItemDrop.ItemData.SharedData s = custom.ItemDrop.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            // Without an attack only the item type changes. There are no mana, speed or bolt
            // changes.
            if (s.m_attack == null) return;
            // A staff not listed in ManaCostTable keeps the clone's Eitr cost.
            float eitr = ManaCostTable.TryGetValue(d.Prefab, out float cost) ? cost : s.m_attack.m_attackEitr;
            s.m_attack.m_attackEitr = eitr; s.m_attack.m_attackStamina = 0f;
            s.m_attack.m_attackHealth = 0f;
            // A single burst per shot, which also makes AddItem's damage split equal the
            // projectile count.
            s.m_attack.m_projectileBursts = 1;
            s.m_blockPower = 0f; s.m_deflectionForce = 0f;
            s.m_weight = 2f;
            // Range picks the speed. Emberwick (40) and Stormthread (35) get 70, Hrimshard (25)
            // gets 45, and the default 30 gets 55. Minimum speed is 80% of that, so 70 gives 56.
            float speed = d.Range >= 35f ? 70f : d.Range <= 25f ? 45f : 55f;
            s.m_attack.m_projectileVel = speed;
            s.m_attack.m_projectileVelMin = speed * 0.8f;
            try
            {
                GameObject source = s.m_attack.m_attackProjectile;
                if (source == null || source.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning($"Caster weapons: {d.Prefab} has no projectile to strip");
                    return;
                }
                // The clone is named per staff, so each staff owns its bolt and the source
                // projectile stays untouched.
                GameObject bolt = PrefabManager.Instance.CreateClonedPrefab("MMO_StaffBolt_" + d.Prefab, source);
                Projectile p = bolt.GetComponent<Projectile>();
                // Emberwick always bursts with radius 1. Every other bolt has its area capped at
                // 1, so 3 becomes 1 and 0 stays 0.
                p.m_aoe = d.Prefab == "MMO_StaffEmberwick" ? 1f : Mathf.Min(p.m_aoe, 1f);
                // Removes every on-hit spawn and lets the bolt deal its own damage, so the
                // projectile itself carries the damage split computed in AddItem.
                p.m_spawnOnHit = null;
                p.m_randomSpawnOnHit.Clear();
                p.m_onlySpawnedProjectilesDealDamage = false;
                p.m_respawnItemOnHit = false;
                // Lifetime covers the flight plus 0.4 s: 40 m at 70 gives about 0.97 s, and 25 m
                // at 45 about 0.96 s.
                p.m_ttl = d.Range / speed + 0.4f;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(bolt, false));
                s.m_attack.m_attackProjectile = bolt;
                // Keyed by staff prefab, so a second build replaces the entry.
                StaffBolts[d.Prefab] = bolt;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Caster weapons: bolt of {d.Prefab} failed: {ex.Message}"); }
        }

        // ---- model: wood pole + metal caps ---------------------------------
        // Pole wood and cap metal per tier.
        static readonly string[] PoleWood =
            { "wood_pole_log", "wood_pole2", "wood_pole_log_4_worn", "wood_pole2",
              "darkwood_pole", "dvergrtown_wood_pole", "ashwood_pole_2m", "stave_pole_2m" };
        /// <summary>
        /// Item prefabs tried for the wood material when the tier's pole piece is missing. Same
        /// tier index as PoleWood.
        /// </summary>
        static readonly string[] PoleWoodFallback =
            { "Wood", "FineWood", "ElderBark", "FineWood",
              "FineWood", "YggdrasilWood", "Blackwood", "Frostwood" };
        /// <summary>
        /// Cap and collar material per tier. It falls back to the wood material when the item is
        /// missing.
        /// </summary>
        static readonly string[] PoleMetal =
            { "LeatherScraps", "Bronze", "Iron", "Silver", "BlackMetal", "Carapace", "FlametalNew", "Gold" };
        /// <summary>
        /// The pole spans 2 m from butt to tip.
        /// </summary>
        const float PoleLength = 2f;          // metres
        const float PoleWidth = 0.07f;        // diameter
        /// <summary>
        /// Built once by Cylinder and reused for every pole part.
        /// </summary>
        static Mesh _cylinder;                // shared unit cylinder

        // First shared material of a prefab's mesh renderers.
        static Material MaterialOf(string item)
        {
            // Returns null when the prefab or any material is missing, which lets callers chain
            // fallbacks with ??.
            GameObject go = PrefabManager.Instance.GetPrefab(item);
            if (go == null) return null;
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterial != null) return r.sharedMaterial;
            return null;
        }

        // Replaces each top-level mesh island of the base with a pole: the
        // authored model when QuarterstaffModels has one, otherwise a rig of
        // cylinders (shaft, caps, wraps, collar). Returns false when no pole
        // was built.
        static bool BuildPole(GameObject prefab, Def d, Color tint)
        {
            // Islands = top-level children of the prefab.
            var islands = new System.Collections.Generic.Dictionary<Transform, System.Collections.Generic.List<MeshRenderer>>();
            // Walks each renderer up to the ancestor that is a direct child of the root. A
            // renderer on the root itself forms its own island.
            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                Transform t = r.transform;
                while (t != prefab.transform && t.parent != prefab.transform) t = t.parent;
                if (!islands.TryGetValue(t, out var list)) islands[t] = list = new System.Collections.Generic.List<MeshRenderer>();
                list.Add(r);
            }
            // A prefab with no mesh renderers gets no pole.
            if (islands.Count == 0) return false;
            int ti = Mathf.Clamp(d.Tier, 0, PoleWood.Length - 1);
            // Wood comes from the tier's building pole, then a tier material item, then the
            // island's own first material.
            Material woodMat = MaterialOf(PoleWood[ti]) ?? MaterialOf(PoleWoodFallback[ti])
                ?? islands.Values.First()[0].sharedMaterial;
            Material metalMat = MaterialOf(PoleMetal[ti]) ?? woodMat;
            // Tier 5 and up wrap the grip in the cap metal, tier 4 in linen, and lower tiers in
            // leather. Metal is the last fallback.
            Material cordMat = (d.Tier >= 5 ? metalMat : null) ?? MaterialOf(d.Tier == 4 ? "LinenThread" : "LeatherScraps") ?? metalMat;
            var cache = new Dictionary<Material, Material>();
            // Only a fallback wood is tinted. A real pole-piece material keeps its own colour.
            Material wood = MaterialOf(PoleWood[ti]) != null ? woodMat : Tinted(woodMat, tint, cache);
            Material metal = metalMat;
            Material cord = cordMat;
            Mesh cyl = Cylinder();
            var shafts = new List<Transform>();
            foreach (var island in islands)
            {
                Transform holder = island.Key;
                // The largest mesh by bounds diagonal stands for the island's length and
                // direction.
                MeshFilter mf = island.Value.Select(r => r.GetComponent<MeshFilter>())
                    .Where(f => f != null && f.sharedMesh != null)
                    .OrderByDescending(f => f.sharedMesh.bounds.size.magnitude).FirstOrDefault();
                // An island without a mesh filter is skipped and keeps its original renderers.
                if (mf == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Pairs of opposite face centres of the bounds on each axis, moved into holder
                // space.
                Vector3[] corners = new Vector3[6];
                for (int i = 0; i < 3; i++)
                {
                    Vector3 e = Vector3.zero; e[i] = b.extents[i];
                    corners[i * 2] = holder.InverseTransformPoint(mf.transform.TransformPoint(b.center + e));
                    corners[i * 2 + 1] = holder.InverseTransformPoint(mf.transform.TransformPoint(b.center - e));
                }
                // The pair farthest apart after transformation marks the long axis.
                int axis = 0;
                for (int i = 1; i < 3; i++)
                    if ((corners[i * 2] - corners[i * 2 + 1]).sqrMagnitude > (corners[axis * 2] - corners[axis * 2 + 1]).sqrMagnitude) axis = i;
                Vector3 dir = (corners[axis * 2] - corners[axis * 2 + 1]).normalized;
                float proj0 = Vector3.Dot(corners[axis * 2], dir);
                float proj1 = Vector3.Dot(corners[axis * 2 + 1], dir);
                float cmin = Mathf.Min(proj0, proj1), cmax = Mathf.Max(proj0, proj1);
                // Flips dir so that the longer side of the origin (the hand) lies along +dir.
                if (Mathf.Abs(cmin) > Mathf.Abs(cmax)) { dir = -dir; float t = cmin; cmin = -cmax; cmax = -t; }
                // The fraction of the pole behind the hand, kept within 0.25..0.5. A span of
                // -0.3..0.9 gives 0.25, and -1..1 gives 0.5. So with a 2 m pole, 0.5 to 1 m sits
                // behind the grip.
                float at = Mathf.Clamp(-cmin / Mathf.Max(0.01f, cmax - cmin), 0.25f, 0.5f);
                // Dividing metre sizes by the holder's world scale keeps the pole 2 m long in the
                // world. A near-zero scale is clamped to 0.001.
                float iscale = Mathf.Max(0.001f, holder.lossyScale.x);
                // The cylinder mesh stands along +Y, so it is turned to point along dir.
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir);

                GameObject root = new GameObject("MMO_Pole");
                root.transform.SetParent(holder, false);
                // Authored meshes are looked up by the base prefab's name, not the item's.
                Mesh poleMesh = QuarterstaffModels.Get(prefab.name);
                if (poleMesh != null)
                {
                    // Authored pole model replaces the island.
                    var m = new GameObject("model");
                    m.transform.SetParent(root.transform, false);
                    m.transform.localRotation = rot;
                    // Shifted back along dir by QuarterstaffStamina metres, converted to local
                    // units.
                    m.transform.localPosition = -dir * (QuarterstaffStamina / iscale);
                    m.transform.localScale = Vector3.one / iscale;      // metres -> local units
                    m.AddComponent<MeshFilter>().sharedMesh = poleMesh;
                    Material pm = QuarterstaffModels.Material(prefab.name,
                        island.Value[0].sharedMaterial);
                    var mr = m.AddComponent<MeshRenderer>();
                    // A single-material pole mesh takes the supplied material. Otherwise three
                    // materials are assigned, in submesh order wood, metal, cord.
                    mr.sharedMaterials = pm != null && poleMesh.subMeshCount == 1
                        ? new[] { pm } : new[] { wood, metal, cord };
                    foreach (MeshRenderer r in island.Value) r.enabled = false;
                    shafts.Add(root.transform);
                }
                else
                {
                // The shaft centre sits at 2 × (0.5 − at) m along dir. With at = 0.25 it spans
                // −0.5..1.5 m. Scale (width, length/2, width) on a 2-unit-tall primitive gives the
                // full length.
                Part(root.transform, "shaft", cyl, wood, dir, 2f * (0.5f - at) / iscale,
                    rot, PoleWidth / iscale, PoleLength / iscale);
                float head0 = -PoleLength * at,             // butt end
                      head1 = PoleLength * (1f - at);       // free end
                // The tail cap is 0.08 m long and centred 0.04 m in, so it ends flush with the
                // butt.
                Part(root.transform, "cap_tail", cyl, metal,
                    dir, (head0 + 0.04f) / iscale, rot, (PoleWidth + 0.025f) / iscale, 0.08f / iscale);
                // The head cap is 0.12 m long and centred 0.06 m in, so it ends flush with the
                // tip.
                Part(root.transform, "cap_head", cyl, metal,
                    dir, (head1 - 0.06f) / iscale, rot, (PoleWidth + 0.03f) / iscale, 0.12f / iscale);
                // The grip wrap is centred on the hand and covers 11% of the pole (0.22 m).
                Part(root.transform, "wrap_grip", cyl, cord,
                    dir, 0f, rot, (PoleWidth + 0.012f) / iscale, PoleLength * 0.11f / iscale);
                Part(root.transform, "wrap_upper", cyl, cord, dir, 0.4f / iscale, rot,
                    (PoleWidth + 0.01f) / iscale, 0.1f / iscale);
                if (d.Tier >= 3)  // metal collar
                    Part(root.transform, "collar", cyl, metal, dir, (head1 - 0.28f) / iscale, rot,
                        (PoleWidth + 0.025f) / iscale, 0.05f / iscale);
                // The original mesh is hidden, not destroyed.
                foreach (MeshRenderer r in island.Value) r.enabled = false;
                shafts.Add(root.transform);
                }
            }
            // False when no island had a usable mesh.
            return shafts.Count > 0;
        }

        // Two points on the shaft: the mean of the vertices in the 20-30% band
        // and in the 50-60% band along dir. False when the mesh is unreadable
        // or a band has fewer than three vertices.
        static bool ShaftLine(MeshFilter mf, Transform holder, Vector3 dir,
                              float lo, float hi, out Vector3 p1, out Vector3 p2)
        {
            p1 = p2 = Vector3.zero;
            Mesh m = mf.sharedMesh;
            // Unreadable meshes have no CPU-side vertices to read.
            if (m == null || !m.isReadable) return false;
            Vector3 lowSum = Vector3.zero, highSum = Vector3.zero;
            int lowCount = 0, highCount = 0;
            foreach (Vector3 v in m.vertices)
            {
                Vector3 pv = holder.InverseTransformPoint(mf.transform.TransformPoint(v));
                // Position as a fraction of lo..hi. The clamped divisor avoids dividing by zero
                // when lo equals hi.
                float t = (Vector3.Dot(pv, dir) - lo) / Mathf.Max(1e-05f, hi - lo);
                if (t >= 0.2f && t <= 0.3f) { lowSum += pv; lowCount++; }
                else if (t >= 0.5f && t <= 0.6f) { highSum += pv; highCount++; }
            }
            if (lowCount < 3 || highCount < 3) return false;
            p1 = lowSum / lowCount;
            p2 = highSum / highCount;
            return true;
        }

        // Shaft line of a Battleaxe child, cached per holder name.
        static readonly Dictionary<string, Vector3[]> BronzeLines = new Dictionary<string, Vector3[]>();
        /// <summary>
        /// Results are cached by holder name, including a failed null, so a missing child or
        /// unreadable mesh is looked up only once.
        /// </summary>
        static bool BronzeShaftLine(string holderName, out Vector3 p1, out Vector3 p2, out float lo, out float hi)
        {
            p1 = p2 = Vector3.zero; lo = hi = 0f;
            if (!BronzeLines.TryGetValue(holderName, out var v))
            {
                v = null;
                // Finds the named direct-or-nested child of the Battleaxe prefab.
                Transform t = PrefabManager.Instance.GetPrefab(MeleeBase)?.transform.Find(holderName);
                MeshFilter big = t != null ? t.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh != null).OrderByDescending(f => f.sharedMesh.bounds.size.magnitude).FirstOrDefault() : null;
                if (big != null && big.sharedMesh.isReadable)
                {
                    Bounds bo = big.sharedMesh.bounds;
                    Vector3 bMin = t.InverseTransformPoint(big.transform.TransformPoint(bo.min)),
                            bMax = t.InverseTransformPoint(big.transform.TransformPoint(bo.max));
                    Vector3 ex = bMax - bMin;
                    // The bounds axis with the greatest extent after transformation. Ties favour
                    // x, then y.
                    int bi = Mathf.Abs(ex.x) >= Mathf.Abs(ex.y) && Mathf.Abs(ex.x) >= Mathf.Abs(ex.z) ? 0
                        : Mathf.Abs(ex.y) >= Mathf.Abs(ex.z) ? 1 : 2;
                    Vector3 dir = Vector3.zero; dir[bi] = 1f;
                    float blo = bMin[bi], bhi = bMax[bi], ab0 = Mathf.Min(blo, bhi), ab1 = Mathf.Max(blo, bhi);
                    // Flips dir so the larger-magnitude end is positive, as BuildPole does.
                    if (Mathf.Abs(ab0) > Mathf.Abs(ab1)) { dir = -dir; float at0 = ab0; ab0 = -ab1; ab1 = -at0; }
                    if (ShaftLine(big, t, dir, ab0, ab1, out Vector3 a1, out Vector3 a2))
                        v = new[] { a1, a2, new Vector3(ab0, ab1, 0f) };
                }
                BronzeLines[holderName] = v;
            }
            if (v == null) return false;
            p1 = v[0]; p2 = v[1]; lo = v[2].x; hi = v[2].y;
            return true;
        }

        /// <summary>
        /// Places a primitive part centred at `at` along dir. Width is the diameter and length the
        /// full extent, because the primitive is 2 units tall and 1 wide.
        /// </summary>
        static void Part(Transform parent, string name, Mesh mesh, Material mat,
                         Vector3 dir, float at, Quaternion rot, float width, float length)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = dir * at;
            go.transform.localRotation = rot;
            go.transform.localScale = new Vector3(width, length * 0.5f, width);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // Generated 64 px pole icon: diagonal shaft, metal ends, a band in the
        // middle and a soft outline.
        static Sprite PoleIcon(Def d, Color tint)
        {
            var pix = new Color[64 * 64];
            // Icon colours lean toward the item tint: 45% for the shaft and 25% for the metal.
            Color shaft = Color.Lerp(new Color(0.55f, 0.40f, 0.25f), tint, 0.45f);
            Color met = Color.Lerp(new Color(0.75f, 0.75f, 0.78f), tint, 0.25f);
            // Texture rows start at the bottom, so the shaft runs from lower left to upper right.
            Vector2 a = new Vector2(10, 10), b = new Vector2(54, 54);
            Vector2 dir = b - a;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // Projects each pixel centre onto the segment. t is the position along it,
                    // clamped to 0..1 so the ends round off.
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, dir) / dir.sqrMagnitude);
                    float dd = (p - (a + dir * t)).magnitude;
                    Color c = Color.clear;
                    if (dd < 2.6f)
                    {
                        // Within 2.6 px of the line the shaft brightens from 0.8 at the edge to
                        // 1.0 on the centreline.
                        c = shaft * (QuarterstaffStamina + 0.2f * (1f - dd / 2.6f));
                        // The outer 8% at each end are metal, and the 0.40-0.52 band is a darker
                        // grip.
                        if (t < 0.08f || t > 0.92f) c = met;                    // butt end / tip
                        else if (t > 0.4f && t < 0.52f)                          // grip band
                            c = Color.Lerp(shaft, new Color(0.3f, 0.2f, 0.12f), 0.7f);
                        c.a = 1f;
                    }
                    else if (dd < 3.6f) c = new Color(0f, 0f, 0f, 0.45f);       // soft outline shadow
                    pix[y * 64 + x] = c;
                }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = d.Prefab + "_icon" };
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(pix);
            tex.Apply();
            // The pivot is at the centre.
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        // lazily-built shared unit cylinder
        static Mesh Cylinder()
        {
            if (_cylinder != null) return _cylinder;
            // The primitive exists only to borrow its mesh. It is destroyed immediately and the
            // shared mesh is kept.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _cylinder = go.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(go);
            return _cylinder;
        }

        // Tint by blending the material's own colour 35% toward the theme.
        static Material Tinted(Material m, Color tint, Dictionary<Material, Material> cache)
        {
            if (m == null) return null;
            // The cache is per call, so different items get their own tinted copies.
            if (cache.TryGetValue(m, out Material t)) return t;  // shared materials: one copy per tint
            var dup = new Material(m) { name = m.name + "_casterweapon" };
            // Shaders without _Color are copied but left uncoloured. A white material ends at
            // white blended 35% toward the tint.
            if (dup.HasProperty("_Color")) dup.color = Color.Lerp(dup.color, tint, 0.35f);
            cache[m] = dup;
            return dup;
        }

        /// <summary>
        /// The average of the references with knives left out.
        /// </summary>
        public static float MaceDamage(Def d) => ReferenceDamage(d, maceOnly: true);

        // Average damage of the def's reference items; maceOnly skips the knives.
        public static float ReferenceDamage(Def d, bool maceOnly = false)
        {
            // References whose prefab or ItemDrop is missing are left out of the average instead
            // of counting as zero.
            var vals = new List<float>();
            foreach (string r in d.Refs)
            {
                if (maceOnly && r.StartsWith("Knife")) continue;
                var it = PrefabManager.Instance.GetPrefab(r)?.GetComponent<ItemDrop>()?.m_itemData;
                if (it != null) vals.Add(it.GetDamage(1, 0f).GetTotalDamage());
            }
            // Returns 0 when no reference was found.
            return vals.Count > 0 ? vals.Average() : 0f;
        }

        /// <summary>
        /// 0.25 when the config entry is missing.
        /// </summary>
        public static float Chance => Plugin.SpellboundChance != null ? Plugin.SpellboundChance.Value : 0.25f;

        // Spellbound pool: non-caster one-handed knives and clubs.
        public static bool SpellboundEligible(string prefab)
        {
            // Caster items are never spellbound. Without ObjectDB nothing is eligible.
            if (string.IsNullOrEmpty(prefab) || IsCasterWeapon(prefab) ||
                ObjectDB.instance == null) return false;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            var s = go != null ? go.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            // Only one-handed weapons training Knives or Clubs qualify.
            if (s == null || s.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return false;
            return s.m_skillType == Skills.SkillType.Knives
                   || s.m_skillType == Skills.SkillType.Clubs;
        }

        public static List<string> SpellboundPool(int tier)
        {
            // Tiers outside 0..LastSpellboundTier get an empty pool.
            return tier < 0 || tier > LastSpellboundTier
                ? new List<string>()
                : LootRoller.TierPrefabs(tier).Where(SpellboundEligible).ToList();
        }

        /// <summary>
        /// Returns a prefab name or null. Only Caster or Universal roles roll. With Chance at 0.25,
        /// a random value below 0.25 passes, about one roll in four. The optional filter runs after
        /// the pool is built, and the pick among survivors is uniform.
        /// </summary>
        public static string RollSpellbound(int tier, ItemRole role, Func<string, bool> allowed = null)
        {
            if (role != ItemRole.Caster && role != ItemRole.Universal) return null;
            if (tier < 0 || tier > LastSpellboundTier || UnityEngine.Random.value >= Chance) return null;
            var pool = SpellboundPool(tier);
            if (allowed != null) pool = pool.Where(allowed).ToList();
            // The int overload excludes its upper bound, so every index is valid.
            return pool.Count == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Only the role tag is written. IsSpellbound also needs a knife or club weapon.
        /// </summary>
        public static void MakeSpellbound(ItemDrop.ItemData item)
        {
            item.m_customData["ValheimMMO.Role"] = ItemRole.Caster.ToString();
        }

        /// <summary>
        /// True only for a weapon outside this table that trains Knives or Clubs and carries the
        /// Caster role tag. All three must hold.
        /// </summary>
        public static bool IsSpellbound(ItemDrop.ItemData item)
        {
            if (item == null || !item.IsWeapon() || IsCasterWeapon(item.m_dropPrefab != null ? item.m_dropPrefab.name : null)) return false;
            if (item.m_shared.m_skillType != Skills.SkillType.Knives
                && item.m_shared.m_skillType != Skills.SkillType.Clubs) return false;
            return item.m_customData.TryGetValue("ValheimMMO.Role", out string role)
                && role == ItemRole.Caster.ToString();
        }

        // ---- trainers -------------------------------------------------------
        public static bool TrainerSells(string classId) =>
            classId == "volva" || classId == "stormcaller" || classId == "runeguard";

        // Level gate, and a Runeguard uses a wand only in the Mender branch.
        public static string WandBlocked(Player p)
        {
            // A null player counts as not blocked.
            if (p == null) return null;
            if (ProgressionData.Get(p).Level < WandLevel) return $"Requires level {WandLevel}";
            // A Runeguard with no active branch is also blocked.
            if (ClassRegistry.Of(p)?.Id == "runeguard"
                && MasteryTrees.ActiveBranch(p)?.Name != "Mender")
                return "A Runeguard uses a wand only in the Mender spec";
            return null;
        }

        /// <summary>
        /// Only the flag's presence matters.
        /// </summary>
        public static bool StarterGiven(Player p) =>
            p != null && p.m_customData.ContainsKey(KeyStarterGiven);

        // Gives the starter wand once. Returns the prefab name added (or null),
        // with the reason in `message`.
        public static string GiveStarter(Player p, string classId, out string message)
        {
            // Each check returns before anything changes. The flag is written only after the wand
            // is in the inventory, so a full inventory doesn't use up the free wand.
            message = null;
            if (!TrainerSells(classId)) { message = "Only casters can use this wand"; return null; }
            string blocked = WandBlocked(p);
            if (blocked != null) { message = blocked; return null; }
            if (StarterGiven(p)) { message = "You already have your first wand"; return null; }
            ItemDrop.ItemData wand = NewStarterWand();
            if (wand == null) { message = "The wand is not available"; return null; }
            if (!p.GetInventory().HaveEmptySlot()) { message = "Inventory full"; return null; }
            p.GetInventory().AddItem(wand);
            p.m_customData[KeyStarterGiven] = "1";
            message = $"Your first wand: {Localization.instance.Localize(wand.m_shared.m_name)}. Wear it in the Wand slot and put it on your action bar.";
            return StarterWand;
        }

        public static ItemDrop.ItemData NewStarterWand()
        {
            // Tags the new wand with rarity 0, tier 0 and the Caster role. Returns null when
            // ItemCodec can't create it.
            ItemDrop.ItemData wand = ItemCodec.NewItem(StarterWand, 1, 1);
            if (wand == null) return null;
            wand.m_customData["ValheimMMO.Rarity"] = "0";
            wand.m_customData["ValheimMMO.Tier"] = "0";
            wand.m_customData["ValheimMMO.Role"] = ItemRole.Caster.ToString();
            return wand;
        }

        // Trainer-menu purchase of the starter wand (no one-shot flag).
        public static string BuyStarter(Player p, string classId, out string message)
        {
            // Skips the level and Runeguard-branch gate and the one-time flag, so it can be bought
            // repeatedly.
            message = null;
            if (!TrainerSells(classId)) { message = "Only casters can use this wand"; return null; }
            ItemDrop.ItemData wand = NewStarterWand();
            if (wand == null) { message = "The wand is not available"; return null; }
            // Space is checked before spending, so a full inventory never takes the gold.
            if (!p.GetInventory().HaveEmptySlot()) { message = "Inventory full"; return null; }
            if (!Gold.TrySpend(p, StarterWandPrice)) { message = "Not enough money"; return null; }
            p.GetInventory().AddItem(wand);
            message = $"Bought {Localization.instance.Localize(wand.m_shared.m_name)}";
            return StarterWand;
        }
    }
}
