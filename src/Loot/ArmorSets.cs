/*
 * Builds the mod's extra armour pieces from a table of Def records and turns each into a
 * registered game item cloned from a vanilla base prefab. The crafted pieces get recipes, and the
 * dungeon pieces are handed out only through DungeonPiece's drop rolls. Register hooks AddItems to
 * the moment vanilla prefabs exist. AddItems copies each base item, overwrites its stats,
 * recolours its materials, attaches an icon, and records the recipes of gated pieces. ApplySwitch
 * then enables or disables those recorded recipes from the "New Armor Sets" config value. It runs
 * again whenever that value changes locally, is synced from the server, or items finish
 * registering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;
using ItemType = ItemDrop.ItemData.ItemType;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Classes;

namespace ValheimMMO.Loot
{
    // Per-tier item-set pieces, each laid out as its own recipe family: the family identity
    // (profession + station), the switch control, and the skill threshold each recipe asks for.
    public static class ArmorSets
    {
        /// <summary>
        /// One armour piece: display text, the vanilla prefab it clones (Base), colouring (Tint or
        /// Palette), its slot, tier and weight class, computed armour, and how it is obtained.
        /// Station, Profession, MinSkill and Cost describe a crafted piece. Dungeon and Rarity
        /// describe a drop-only piece.
        /// </summary>
        public class Def { public string Prefab, Name, Description, Base, Tint, Palette;
            public ItemType Type; public int Tier; public ArmorWeight Weight; public float Armor;
            public string Station, Profession; public int StationLevel, MinSkill;
            public KeyValuePair<string, int>[] Cost;
            // Gated pieces follow the master switch. Dungeon pieces have no recipe; they only drop.
            public bool Gated;
            /// <summary>
            /// Set only by Dv; a non-null value marks a drop-only piece that AddItems gives no
            /// recipe and OfTier leaves out.
            /// </summary>
            public string Dungeon;
            public int Rarity;
            // The role the piece is meant for.
            public ItemRole Role; }
        /// <summary>
        /// Short aliases that keep the table rows below readable.
        /// </summary>
        private static readonly string Bench = CraftingStations.Workbench, Forge = CraftingStations.Forge;
        private const ItemType Helm = ItemType.Helmet, Chest = ItemType.Chest, Legs = ItemType.Legs;
        public const float DungeonPieceChance = 0.25f;
        /// <summary>
        /// Builds one recipe ingredient as an item name paired with its amount.
        /// </summary>
        private static KeyValuePair<string, int> C(string item, int n) => new KeyValuePair<string, int>(item, n);
        /// <summary>
        /// The prefab name joins a fixed prefix, the slot word and the set id, so ("Ring",
        /// "Helmet") gives "MMO_HelmetRing". StationLevel is the tier with a floor of 1: tier 0 and
        /// tier 1 both need station level 1, and tier 3 needs level 3. Armor comes from SlotShares,
        /// with 0.7 used as the slot share when SlotShares.Of returns null for the type.
        /// </summary>
        internal static Def Make(string id, string slotWord, ItemType type, string name, string text,
            string baseName, string tint, int tier, ArmorWeight w, string station, string prof, int skill, bool gated,
            params KeyValuePair<string, int>[] cost) => new Def
        {
            Prefab = "MMO_" + slotWord + id,
            Palette = SetPalettes.Get(id)?.Name,
            Name = name, Description = text, Base = baseName, Tint = tint, Type = type,
            Tier = tier, Weight = w, Armor = SlotShares.ArmorFor(SlotShares.Of(type) ?? 0.7f, tier, w),
            Station = station, StationLevel = Math.Max(1, tier), Gated = gated, Profession = prof, MinSkill = skill, Cost = cost
        };
        /// <summary>
        /// Builds a drop-only piece. The slot word is derived from the type: Helmet, Chest, and
        /// anything else becomes Legs. Station, profession and skill are empty, and the piece is
        /// gated, so it follows the master switch like the later crafted sets.
        /// </summary>
        static Def Dv(string id, string dungeon, ItemType type, string name, string text,
                      string baseName, string tint, int tier, ArmorWeight w)
        {
            // Gated is passed as true, which is what lets DungeonPiece and IsSwitchedOff treat
            // these pieces as switched off along with the rest.
            Def d = Make(id, type == Helm ? "Helmet" : type == Chest ? "Chest" : "Legs", type, name, text,
                baseName, tint, tier, w, null, null, 0, true);
            d.Dungeon = dungeon;
            // Every dungeon piece gets rarity 2. The crafted pieces keep the default 0.
            d.Rarity = 2;
            return d;
        }

        // The crafted sets, three pieces each (the rag hood stands alone), then the dungeon
        // sets. The slot word baked into every prefab keeps the pieces of one set apart.
        static Def[] Sets() => new[]
        {
            Make("Ring", "Helmet", Helm, "Flint-ring Helm", "A cap of hardened leather rings with flint scales sewn on, the crudest mail a Meadows hunter can make.", "HelmetBronze", "#6b5a4a", 0, ArmorWeight.Mail, Bench, "Leatherworking", 3, false,
                    C("LeatherScraps", 4), C("Resin", 4), C("Flint", 2)),
            Make("Ring", "Chest", Chest, "Flint-ring Hauberk", "Rings of resin-hardened leather and flint scales laced onto a deer-hide coat. Rough, heavy, and it turns a boar's tusk.", "ArmorBronzeChest", "#6b5a4a", 0, ArmorWeight.Mail, Bench, "Leatherworking", 3, false,
                    C("LeatherScraps", 8), C("DeerHide", 2), C("Resin", 6), C("Flint", 4)),
            Make("Ring", "Legs", Legs, "Flint-ring Leggings", "Leather leggings with rows of flint-scale rings laced down the thigh and shin.", "ArmorBronzeLegs", "#6b5a4a", 0, ArmorWeight.Mail, Bench, "Leatherworking", 3, false,
                    C("LeatherScraps", 6), C("DeerHide", 1), C("Resin", 4), C("Flint", 3)),
            Make("Rags", "Helmet", Helm, "Rag Hood", "A plain hood of rag cloth lined with feather down. Warm, and not much more.", "HelmetLeather", "#b9a98a", 0, ArmorWeight.Cloth, Bench, "Tailoring", 1, false,
                    C("LeatherScraps", 2), C("Feathers", 3)),
            Make("Linen", "Helmet", Helm, "Thistle-linen Hood", "A hood of woven thistle fibre, a greydwarf eye stitched at the brow.", "HelmetLeather", "#c9c2a0", 1, ArmorWeight.Cloth, Bench, "Tailoring", 10, false,
                    C("Thistle", 4), C("GreydwarfEye", 2)),
            Make("Linen", "Chest", Chest, "Thistle-linen Robe", "A robe of stiff woven thistle, light enough to run in and cut for a caster's arms.", "ArmorRagsChest", "#c9c2a0", 1, ArmorWeight.Cloth, Bench, "Tailoring", 10, false,
                    C("Thistle", 8), C("LeatherScraps", 4), C("GreydwarfEye", 3)),
            Make("Linen", "Legs", Legs, "Thistle-linen Leggings", "Woven thistle leggings, wrapped and laced below the knee.", "ArmorRagsLegs", "#c9c2a0", 1, ArmorWeight.Cloth, Bench, "Tailoring", 10, false,
                    C("Thistle", 6), C("LeatherScraps", 3)),
            // The swamp tier: swamp cloth (Guck/Ooze), then the Iron plate line.
            Make("Bog", "Helmet", Helm, "Bogweave Hood", "A hood of swamp fibre stiffened with ooze. It smells of the bog, and it holds.", "HelmetMage", "#7d8a5a", 2, ArmorWeight.Cloth, Bench, "Tailoring", 24, true,
                    C("Guck", 3), C("Ooze", 2)),
            Make("Bog", "Chest", Chest, "Bogweave Robe", "A robe of bog-cured cloth, stiff with ooze, with a collar that stands against the damp.", "ArmorMageChest", "#7d8a5a", 2, ArmorWeight.Cloth, Bench, "Tailoring", 24, true,
                    C("Guck", 5), C("Entrails", 3), C("Ooze", 3)),
            Make("Bog", "Legs", Legs, "Bogweave Leggings", "Ooze-stiffened cloth leggings, proof against the mud.", "ArmorMageLegs", "#7d8a5a", 2, ArmorWeight.Cloth, Bench, "Tailoring", 24, true,
                    C("Guck", 4), C("Entrails", 2), C("Ooze", 2)),
            Make("IronPlate", "Helmet", Helm, "Plate Helm", "A closed iron helm with a plate gorget, built to turn a draugr's axe.", "HelmetIron", "#b9c3d0", 2, ArmorWeight.Plate, Forge, "Blacksmithing", 24, true,
                    C("Iron", 6), C("Chain", 1)),
            Make("IronPlate", "Chest", Chest, "Plate Cuirass", "A cuirass of overlapping iron plates over mail. Heavy, and worth the weight.", "ArmorIronChest", "#b9c3d0", 2, ArmorWeight.Plate, Forge, "Blacksmithing", 24, true,
                    C("Iron", 12), C("Chain", 2), C("LeatherScraps", 4)),
            Make("IronPlate", "Legs", Legs, "Plate Greaves", "Iron plate greaves, hinged at the knee.", "ArmorIronLegs", "#b9c3d0", 2, ArmorWeight.Plate, Forge, "Blacksmithing", 24, true,
                    C("Iron", 10), C("Chain", 1), C("LeatherScraps", 4)),
            // The Mountain tiers: blue wool robes and silver plate.
            Make("Rime", "Helmet", Helm, "Rimeweave Hood", "A hood of frost-grey wool, the brow trimmed with white wolf fur against the Mountain wind.", "HelmetMage", "#a4b8cf", 3, ArmorWeight.Cloth, Bench, "Tailoring", 30, true,
                    C("WolfPelt", 2), C("FreezeGland", 2), C("LeatherScraps", 2)),
            Make("Rime", "Chest", Chest, "Rimeweave Robe", "A robe of pale grey-blue cloth, silver-stitched, with a collar and cuffs of white wolf fur. It keeps the frost out.", "ArmorMageChest", "#a4b8cf", 3, ArmorWeight.Cloth, Bench, "Tailoring", 30, true,
                    C("WolfPelt", 4), C("FreezeGland", 4), C("LeatherScraps", 4)),
            Make("Rime", "Legs", Legs, "Rimeweave Leggings", "Frost-grey cloth leggings wrapped in wolf fur at the knee and ankle.", "ArmorMageLegs", "#a4b8cf", 3, ArmorWeight.Cloth, Bench, "Tailoring", 30, true,
                    C("WolfPelt", 3), C("FreezeGland", 3), C("LeatherScraps", 3)),
            Make("SilverPlate", "Helmet", Helm, "Silverplate Helm", "A closed helm of polished silver steel with a plate gorget, cold to the touch.", "HelmetIron", "#c6d0de", 3, ArmorWeight.Plate, Forge, "Blacksmithing", 30, true,
                    C("Silver", 6), C("Chain", 1), C("WolfPelt", 1)),
            Make("SilverPlate", "Chest", Chest, "Silverplate Cuirass", "A cuirass of overlapping silver-steel plates over mail, strapped in frost-blue leather. Heavy, and bright as the snow.", "ArmorIronChest", "#c6d0de", 3, ArmorWeight.Plate, Forge, "Blacksmithing", 30, true,
                    C("Silver", 12), C("Chain", 2), C("WolfPelt", 2)),
            Make("SilverPlate", "Legs", Legs, "Silverplate Greaves", "Silver-steel plate greaves, hinged at the knee and strapped in blue leather.", "ArmorIronLegs", "#c6d0de", 3, ArmorWeight.Plate, Forge, "Blacksmithing", 30, true,
                    C("Silver", 10), C("Chain", 1), C("WolfPelt", 2)),

            // Dungeon sets: Drowned Seer and Mire-Stalker (barrow), Frostfang mail and plate
            // (caverns). Drop-only, never in a recipe.
            Dv("DrownedSeer", "drowned_barrow", Helm, "Drowned Seer's Hood", "A midnight hood with a deep fur collar, its knot band cold as barrow water.", "HelmetMage", "#2a3048", 2, ArmorWeight.Cloth),
            Dv("DrownedSeer", "drowned_barrow", Chest, "Drowned Seer's Robe", "A layered robe of midnight wool and bone-white linen, belted with silver. The knot band at its hem glows faintly in the dark.", "ArmorMageChest", "#2a3048", 2, ArmorWeight.Cloth),
            Dv("DrownedSeer", "drowned_barrow", Legs, "Drowned Seer's Leggings", "Midnight wool leggings, wound in bone-white wraps.", "ArmorMageLegs", "#2a3048", 2, ArmorWeight.Cloth),
            Dv("MireStalker", "drowned_barrow", Helm, "Mire-Stalker's Hood", "An umber hide hood with a moss-black cowl, cut short for the bowstring.", "HelmetRoot", "#3a3024", 2, ArmorWeight.Leather),
            Dv("MireStalker", "drowned_barrow", Chest, "Mire-Stalker's Jerkin", "A jerkin of umber hide with a moss-black pelt on the bow shoulder and bone toggles down the front.", "ArmorRootChest", "#3a3024", 2, ArmorWeight.Leather),
            Dv("MireStalker", "drowned_barrow", Legs, "Mire-Stalker's Leggings", "Hide leggings laced up the shin, with hardened knee cops.", "ArmorRootLegs", "#3a3024", 2, ArmorWeight.Leather),
            Dv("FrostfangMail", "frostfang_caverns", Helm, "Frostfang Mail Helm", "A blackened nasal helm over a mail coif, its brow band knotted in frost-white.", "HelmetDrake", "#3c3e46", 3, ArmorWeight.Mail),
            Dv("FrostfangMail", "frostfang_caverns", Chest, "Frostfang Hauberk", "Blackened scale over oxblood padding, a white wolf pelt across the shoulder.", "ArmorWolfChest", "#3c3e46", 3, ArmorWeight.Mail),
            Dv("FrostfangMail", "frostfang_caverns", Legs, "Frostfang Chausses", "Blackened mail chausses with steel knee cops and oxblood wraps.", "ArmorWolfLegs", "#3c3e46", 3, ArmorWeight.Mail),
            Dv("FrostfangPlate", "frostfang_caverns", Helm, "Frostfang Plate Helm", "A closed dark-steel helm with a gilded knot band at the brow.", "HelmetIron", "#4a5060", 3, ArmorWeight.Plate),
            Dv("FrostfangPlate", "frostfang_caverns", Chest, "Frostfang Cuirass", "A dark-steel cuirass with a keeled breastplate, gilded trim and split tassets over deep blue cloth.", "ArmorIronChest", "#4a5060", 3, ArmorWeight.Plate),
            Dv("FrostfangPlate", "frostfang_caverns", Legs, "Frostfang Greaves", "Dark-steel greaves and cuisses, hinged at the knee.", "ArmorIronLegs", "#4a5060", 3, ArmorWeight.Plate),
        };
        /// <summary>
        /// Built once, when the class is first touched. The table from Sets() comes first and
        /// HallMail's definitions are appended after it. Every lookup, filter and registration
        /// below works over this one array.
        /// </summary>
        public static readonly Def[] All = Sets().Concat(HallMail.Defs).ToArray();

        // The master switch for the gated sets (Config "New Armor Sets").
        public static bool Enabled => Plugin.NewArmorSets != null && Plugin.NewArmorSets.Value;
        /// <summary>
        /// A null Def is never on. An ungated piece is on regardless of the switch, and a gated
        /// piece is on only while Enabled is true.
        /// </summary>
        public static bool IsOn(Def d) => d != null && (!d.Gated || Enabled);
        /// <summary>
        /// Linear search that returns the first Def with an exact prefab match. A null name, or an
        /// unknown one, gives null.
        /// </summary>
        public static Def Get(string prefab) => prefab == null ? null : All.FirstOrDefault(d => d.Prefab == prefab);
        /// <summary>
        /// Prefab names of the craftable pieces at one tier. Dungeon pieces are excluded. From
        /// Sets(), tier 2 gives the six Bog and IronPlate prefabs.
        /// </summary>
        public static IEnumerable<string> OfTier(int tier) => All.Where(d => d.Tier == tier && d.Dungeon == null).Select(d => d.Prefab);
        // One random piece of a dungeon's set for the drop rolls; null when the switch is off
        // or the dungeon has no matching piece. The default role = any piece of the set.
        public static string DungeonPiece(string dungeon, ItemRole role)
        {
            // Returns no drop at all while the master switch is off, even though the dungeon
            // prefabs stay registered.
            if (!Enabled || dungeon == null) return null;
            // The default role keeps the whole dungeon set. Any other role keeps only the pieces
            // whose weight maps to it. For drowned_barrow with Caster, the Sets() entries left are
            // the three cloth Drowned Seer pieces; with Ranged, the three leather Mire-Stalker
            // pieces.
            List<Def> pool = All.Where(d => d.Dungeon == dungeon && (role == default(ItemRole) || RoleOf(d.Weight) == role)).ToList();
            // The integer overload of Random.Range excludes its upper bound, so the index stays
            // between 0 and Count-1.
            return pool.Count == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Count)].Prefab;
        }
        // Cloth reads as caster, leather as ranged, mail and plate stay melee.
        public static ItemRole RoleOf(ArmorWeight w) => w == ArmorWeight.Cloth ? ItemRole.Caster
            : w == ArmorWeight.Leather ? ItemRole.Ranged : ItemRole.Melee;

        // True for a known set prefab whose set is currently switched off.
        public static bool IsSwitchedOff(string prefab) { Def d = Get(prefab); return d != null && !IsOn(d); }

        /// <summary>
        /// Wires the event handlers only. No item is created here; that waits for AddItems.
        /// </summary>
        public static void Register()
        {
            // AddItems removes itself from this event on its first run, so the items are built
            // only once.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            // Flipping the switch on a running client re-gates the live recipes too.
            Plugin.NewArmorSets.SettingChanged += (sender, e) => ApplySwitch();
            // The server pushes its config to every client; wait for that, then re-gate.
            SynchronizationManager.OnConfigurationSynchronized += (sender, e) => ApplySwitch();
            // ApplySwitch also runs here, after items are registered, so the recipe state matches
            // the switch at that point.
            ItemManager.OnItemsRegistered += ApplySwitch;
            // The modelled class pieces carry their own armour and chest/leg meshes.
            ItemManager.OnItemsRegistered += () => ClassSetModels.DressVanilla();
            // ...and dress the class sets' own prefabs as each registers.
            ClassSetModels.Register();
        }

        // The gated sets' recipes, enabled or disabled by the switch; the prefabs stay registered.
        static readonly List<KeyValuePair<Def, CustomRecipe>> Recipes = new List<KeyValuePair<Def, CustomRecipe>>();
        /// <summary>
        /// Works only on the recipes AddItems recorded. Before AddItems has run the list is empty,
        /// and the call does nothing. An entry whose recipe is missing is skipped.
        /// </summary>
        public static void ApplySwitch()
        {
            foreach (KeyValuePair<Def, CustomRecipe> r in Recipes)
                if (r.Value?.Recipe != null) r.Value.Recipe.m_enabled = IsOn(r.Key);
        }

        /// <summary>
        /// Each Def is processed inside its own try block. One failing piece is logged and skipped,
        /// and the loop carries on with the next one.
        /// </summary>
        static void AddItems()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            // Counters used only for the summary log line at the end.
            int made = 0, models = 0;
            foreach (Def d in All) try
            {
                GameObject bp = PrefabManager.Instance.GetPrefab(d.Base);
                ItemDrop bdrop = bp != null ? bp.GetComponent<ItemDrop>() : null;
                // Without a usable vanilla base the piece is skipped entirely: no item, no tier
                // and no recipe.
                if (bdrop == null) { Plugin.Log.LogWarning("Armor sets: base prefab " + d.Base + " not found for " + d.Prefab); continue; }
                CustomItem ci = new CustomItem(d.Prefab, d.Base);
                ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
                // The base armour is read from the vanilla item, not the clone, so it is the
                // original value before the clone is overwritten.
                float baseArmor = bdrop.m_itemData.m_shared.m_armor;
                sh.m_name = d.Name;
                sh.m_description = d.Description;
                // The value and the set fields are cleared, so the clone neither sells like the
                // base nor gives the base set's bonus.
                sh.m_value = 0;
                sh.m_setName = "";
                sh.m_setSize = 0;
                sh.m_setStatusEffect = null;
                sh.m_maxQuality = 4;
                // The per-level armour scales with the new base armour.
                sh.m_armorPerLevel = baseArmor > 0 ? sh.m_armorPerLevel * d.Armor / baseArmor : 0f;
                sh.m_armor = d.Armor;
                // A painted set re-dresses the worn model pixel by pixel (SetPalettes); the flat
                // tint stays the fallback for any set without a palette.
                SetPalettes.Pal pal = Core.Headless.Is ? null : SetPalettes.Get(d.Palette);
                // A palette takes precedence over the tint. The tint branch runs only when there
                // is no palette and the tint string parses as an HTML colour.
                if (pal != null) RecolorPalette(ci.ItemPrefab, sh, pal);
                else if (!Core.Headless.Is && !string.IsNullOrEmpty(d.Tint) && ColorUtility.TryParseHtmlString(d.Tint, out Color tint))
                    Recolor(ci.ItemPrefab, sh, tint, d.Prefab.EndsWith("Ring"), d.Weight == ArmorWeight.Plate);
                // Dress() reports whether the chest/leg mesh pulled through.
                if (ClassSetModels.IsModelled(d.Prefab) && ClassSetModels.Dress(ci.ItemPrefab, d.Prefab)) models++;
                // Our own icon for it; the base's own icon stays for any piece without one.
                if (!Core.Headless.Is)
                {
                    // When no icon is found, the icons cloned from the base stay as they are.
                    Sprite icon = Icons.Get("classsets/" + d.Prefab);
                    if (icon != null) sh.m_icons = new[] { icon };
                }
                ItemManager.Instance.AddItem(ci);
                // The tier is recorded for every registered piece, dungeon pieces included.
                LootRoller.SetPrefabTier(d.Prefab, d.Tier);
                made++;
                // Dungeon pieces stop here: the item exists, but it is never given a recipe.
                if (d.Dungeon != null) continue;        // dungeon sets are drop-only, no recipe
                // Each cost pair becomes one requirement, with Recover set to true.
                CustomRecipe cr = ValheimMMO.Professions.Crafting.AddGearRecipe(d.Prefab, d.Station, d.StationLevel, d.Profession, d.MinSkill,
                    d.Cost.Select(c => new RequirementConfig { Item = c.Key, Amount = c.Value, Recover = true }).ToArray());
                // Only gated recipes are recorded, so ApplySwitch never touches the ungated
                // Meadows and Black Forest recipes.
                if (d.Gated) Recipes.Add(new KeyValuePair<Def, CustomRecipe>(d, cr));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Armor sets: " + d.Prefab + " failed: " + e.Message); }
            // One pass after the loop sets the initial enabled state of every recorded recipe.
            ApplySwitch();
            Plugin.Log.LogInfo($"Armor sets: {made} item prefabs registered ({models} with their own worn model), the gated sets {(Enabled ? "on" : "off (no drops, no recipes)")}");
        }

        // Raises metallic and smoothness so a plate tint reads as polished steel.
        static void BrightenSteel(Material m)
        {
            // Mathf.Max only raises the value. A material that is already more metallic or
            // smoother keeps its own value, and a missing property is skipped.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Max(m.GetFloat("_Metallic"), 0.85f));
            foreach (string g in new[] { "_Glossiness", "_GlossMapScale", "_Smoothness" })
                if (m.HasProperty(g)) m.SetFloat(g, Mathf.Max(m.GetFloat(g), 0.7f));
        }

        // Repaints the worn model itself, pixel by pixel (SetPalettes): the vanilla atlas's own
        // colours stay visible, shifted onto a palette. The icons are remapped the same way.
        private static void RecolorPalette(GameObject prefab, ItemData.SharedData sh, SetPalettes.Pal pal)
        {
            // Maps each source material to its repainted copy, so a material shared by several
            // renderers is copied and repainted only once.
            var cache = new Dictionary<Material, Material>();
            try
            {
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are left alone, so effects keep their own materials.
                    if (r is ParticleSystemRenderer) continue;
                    // Unity's sharedMaterials getter returns a copy of the array. The edited array
                    // has to be assigned back or nothing changes.
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = Repaint(mats[i]);
                    r.sharedMaterials = mats;
                }
                // The armour material goes through the same cache. If it matches a renderer
                // material, it receives the same repainted copy.
                if (sh.m_armorMaterial != null) sh.m_armorMaterial = Repaint(sh.m_armorMaterial);
                if (sh.m_icons != null) sh.m_icons = sh.m_icons.Select(ic => SetPalettes.RemapIcon(ic, pal)).ToArray();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Armor sets: palette {pal.Name} on {prefab.name} failed: {e.Message}"); }

            // Declared after its use; C# local functions may be called before their declaration.
            // It closes over cache and pal.
            Material Repaint(Material m)
            {
                if (m == null) return null;
                if (cache.TryGetValue(m, out Material z)) return z;
                // Copies the material, so the vanilla material shared with the base item keeps its
                // colours.
                var n = new Material(m) { name = m.name + "_" + pal.Name };   // shared atlas, original untouched
                SetPalettes.Apply(n, pal);
                return cache[m] = n;
            }
        }

        /// <summary>
        /// The flat-tint fallback used when a piece has no palette. The same per-call cache keeps
        /// one tinted copy per source material.
        /// </summary>
        private static void Recolor(GameObject prefab, ItemData.SharedData sh, Color tint, bool ringMail, bool steel = false)
        {
            var cache = new Dictionary<Material, Material>();
            Material Tinted(Material m)
            {
                if (m == null) return null;
                if (cache.TryGetValue(m, out Material t)) return t;
                var n = new Material(m) { name = m.name + "_mmoset" };
                // Blends the existing colour toward the tint, halfway for most pieces and 62% for
                // plate. A channel at 1.0 with a tint channel at 0.4 ends at 0.7, or at 0.628 for
                // plate.
                if (n.HasProperty("_Color")) n.color = Color.Lerp(n.color, tint, steel ? 0.62f : 0.5f);
                // Plate pieces get a brighter metallic finish.
                if (steel) BrightenSteel(n);
                // The flint-ring set wears the vanilla mail meshes: dull their steel shine.
                if (ringMail) { n.name = m.name + "_mmoring"; PieceModels.DullRingMail(n, false); }
                return cache[m] = n;
            }
            try
            {
                // Walks inactive children too, because of the true argument, so renderers that are
                // currently hidden are recoloured as well.
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = Tinted(mats[i]);
                    r.sharedMaterials = mats;
                }
                // The armour material drives the hit-flash colour: tint it too so the flash
                // matches the set.
                if (sh.m_armorMaterial != null) sh.m_armorMaterial = Tinted(sh.m_armorMaterial);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Armor sets: recolor of {prefab.name} failed: {e.Message}"); }
        }
    }
}
