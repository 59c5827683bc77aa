/*
 * Builds a static catalog of bag definitions in the static constructor and turns each into a game
 * item once vanilla prefabs are available. The catalog holds a ladder of regular bags, four
 * profession bag families in four sizes each, provision pouches, and legacy bags that point to an
 * exchange target. Register hooks the prefab event. AddItems then clones a base item for every
 * definition, adds recipes for definitions flagged as crafted, and unsubscribes. The remaining
 * helpers resolve a definition from an item's drop prefab name. They report slot counts, equip
 * state held in the item's custom data, and whether a bag kind accepts an item, and they roll the
 * bags and pouches a boss drops.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.UI;

namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// Bag definitions: regular bags that add inventory slots, profession bags whose slots
    /// only take one kind of item, and legacy bags that are exchanged for their new counterparts.
    /// </summary>
    public static class Bags
    {
        /// <summary>
        /// Prefab names of the three legacy bags; IconOf also keys fixed icon names off these
        /// names.
        /// </summary>
        public const string Pouch = "MMO_BagPouch";
        public const string Satchel = "MMO_BagSatchel";
        public const string Pack = "MMO_BagPack";
        /// <summary>
        /// Custom data key on an item. Its mere presence means the bag is equipped, and the value
        /// ProfSlot marks the profession bag slot.
        /// </summary>
        public const string KeyBagSlot = "ValheimMMO.BagSlot";
        public const string ProfSlot = "ProfBag";
        public const int SellCopper = 1;
        /// <summary>
        /// Slot count shared by the largest ladder bag, the legacy pack and the third profession
        /// bag size.
        /// </summary>
        public const int MaxSlots = 20;

        /// <summary>
        /// Defs keeps insertion order, which Ladder, AddItems and the FirstOrDefault searches in
        /// BossDrops rely on. ByPrefab gives lookup by prefab name, and a repeated prefab would
        /// overwrite its entry there while the list kept both.
        /// </summary>
        static readonly List<BagDef> Defs = new List<BagDef>();
        static readonly Dictionary<string, BagDef> ByPrefab = new Dictionary<string, BagDef>();
        /// <summary>
        /// Indexed in step with ProfSlots, so index 0 yields names like "Small Herb Pouch". The
        /// empty second word leaves the 16-slot size with the bare family name.
        /// </summary>
        static readonly string[] SizeWords = { "Small ", "", "Large ", "Great " };

        /// <summary>
        /// Parallel arrays per profession bag size: slot count, tier and minimum profession skill.
        /// For example, index 2 gives a 20-slot bag at tier 5 needing skill 60.
        /// </summary>
        static readonly int[] ProfSlots = { 12, 16, MaxSlots, 24 };
        static readonly int[] ProfTiers = { 1, 3, 5, 6 };
        static readonly int[] ProfSkills = { 10, 35, 60, 80 };

        /// <summary>
        /// Exact prefab names accepted by herb bags; Accepts also admits any "Mushroom" prefix or
        /// "Seeds" suffix.
        /// </summary>
        static readonly HashSet<string> HerbItems = new HashSet<string> {
            "Raspberry", "Blueberries", "Cloudberry", "Pukeberries", "Vineberry", "Thistle", "Dandelion",
            "Fiddleheadfern", "Barley", "Flax", "Carrot", "Turnip", "Onion", "Acorn", "BeechSeeds",
            "BirchSeeds", "PineCone", "FirCone", "MMO_RareHerb"
        };
        /// <summary>
        /// Exact prefab names accepted by ore bags, covering raw ore, scrap, bars and gems, with no
        /// prefix rules.
        /// </summary>
        static readonly HashSet<string> OreItems = new HashSet<string> {
            "Stone", "Flint", "CopperOre", "TinOre", "IronOre", "SilverOre", "CopperScrap", "IronScrap",
            "BlackMetalScrap", "FlametalOre", "FlametalOreNew", "Obsidian", "Crystal", "Grausten", "BlackMarble",
            "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew",
            "GemstoneRed", "GemstoneGreen", "GemstoneBlue", "MMO_RoughGem"
        };
        /// <summary>
        /// Exact hide names; Accepts also lets hide bags take any prefab starting with "Trophy".
        /// </summary>
        static readonly HashSet<string> HideItems = new HashSet<string> {
            "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "BjornHide", "ScaleHide",
            "AskHide", "MooseHide", "SealHide", "MMO_PristinePelt"
        };
        /// <summary>
        /// Exact wood names; wood bags use no pattern matching.
        /// </summary>
        static readonly HashSet<string> WoodItems = new HashSet<string> {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood", "MMO_Heartwood"
        };

        public static IEnumerable<BagDef> All => Defs;
        /// <summary>
        /// Regular, non-legacy bags in catalog order, which runs from 6 to MaxSlots slots.
        /// </summary>
        public static IEnumerable<BagDef> Ladder => Defs.Where(d => d.Kind == BagKind.Regular && !d.IsLegacy);

        /// <summary>
        /// Runs before any member of Bags is first used, so the catalog is complete before
        /// Register, the lookups or BossDrops read it.
        /// </summary>
        static Bags()
        {
            // The first two ladder bags are built directly rather than through Crafted, so they
            // set no profession, skill, station level or cost.
            Add(new BagDef { Prefab = "MMO_Bag06", Name = "Leather Pouch", Slots = 6, Tier = 0, Price = 5000, MinLevel = 1,
                Shape = 0, Main = new Color(0.72f, 0.55f, 0.36f), Trim = new Color(0.45f, 0.30f, 0.16f) });
            Add(new BagDef { Prefab = "MMO_Bag08", Name = "Hunter's Satchel", Slots = 8, Tier = 1, Price = 25000, MinLevel = 10,
                Base = "DeerHide", Shape = 1, Main = new Color(0.62f, 0.38f, 0.20f), Trim = new Color(0.40f, 0.24f, 0.12f) });
            // Crafted arguments run: prefab, name, slots, tier, profession, minimum skill, station
            // level, base prefab, main color, icon shape, then the recipe cost.
            Add(Crafted("MMO_Bag10", "Swampwalker's Haversack", 10, 2, "Tailoring", 15, 2, "TrollHide",
                new Color(0.42f, 0.46f, 0.30f), 1, R("TrollHide", 4), R("LeatherScraps", 8), R("Guck", 2), R("Iron", 1)));
            Add(Crafted("MMO_Bag12", "Wolfskin Pack", 12, 3, "Tailoring", 30, 3, "WolfPelt",
                new Color(0.70f, 0.72f, 0.76f), 2, R("WolfPelt", 6), R("TrollHide", 2), R("Silver", 1)));
            Add(Crafted("MMO_Bag14", "Lox-hide Pack", 14, 4, "Tailoring", 45, 4, "LoxPelt",
                new Color(0.55f, 0.42f, 0.30f), 2, R("LoxPelt", 4), R("LinenThread", 10), R("BlackMetal", 1)));
            Add(Crafted("MMO_Bag16", "Mistweave Pack", 16, 5, "Tailoring", 60, 5, "ScaleHide",
                new Color(0.40f, 0.50f, 0.72f), 2, R("ScaleHide", 6), R("JuteBlue", 4), R("LinenThread", 10)));
            Add(Crafted("MMO_Bag18", "Asksvin-hide Pack", 18, 6, "Tailoring", 75, 5, "AskHide",
                new Color(0.55f, 0.22f, 0.18f), 2, R("AskHide", 6), R("LinenThread", 12), R("FlametalNew", 1)));
            Add(Crafted("MMO_Bag20", "Frostfur Pack", MaxSlots, 7, "Tailoring", 90, 5, "LeatherScraps",
                new Color(0.86f, 0.90f, 0.95f), 2, R("MooseHide", 4), R("SealHide", 4), R("LinenThread", 15)));

            // Each call adds four definitions, one per profession size. The trailing integer is
            // the icon shape, and the flavour requirement is appended to every size's cost.
            ProfessionBags(BagKind.Herbs, "MMO_HerbPouch", "Herb Pouch", "Tailoring", R("Thistle", 3), 0,
                new Color(0.45f, 0.68f, 0.36f));
            ProfessionBags(BagKind.Ore, "MMO_MiningSack", "Mining Sack", "Tailoring", R("Bronze", 1), 0,
                new Color(0.55f, 0.55f, 0.58f));
            ProfessionBags(BagKind.Hides, "MMO_SkinnerPack", "Skinner's Pack", "Leatherworking", R("DeerHide", 4), 1,
                new Color(0.60f, 0.30f, 0.22f));
            ProfessionBags(BagKind.Wood, "MMO_WoodBundle", "Woodcutter's Bundle", "Leatherworking", R("RoundLog", 6), 2,
                new Color(0.58f, 0.44f, 0.26f));

            // Provision pouches carry tiers 5 to 7, which BossDrops matches against the boss tier.
            Add(new BagDef { Prefab = "MMO_ProvisionPouch4", Name = "Provision Pouch", Slots = 4, Tier = 5, Kind = BagKind.Provisions,
                Shape = 1, Main = new Color(0.62f, 0.20f, 0.20f), Trim = new Color(0.35f, 0.12f, 0.10f) });
            Add(new BagDef { Prefab = "MMO_ProvisionPouch5", Name = "Ashen Provision Pouch", Slots = 5, Tier = 6, Kind = BagKind.Provisions,
                Shape = 1, Main = new Color(0.40f, 0.18f, 0.16f), Trim = new Color(0.95f, 0.55f, 0.20f) });
            Add(new BagDef { Prefab = "MMO_ProvisionPouch6", Name = "Frostbound Provision Pouch", Slots = 6, Tier = 7, Kind = BagKind.Provisions,
                Shape = 1, Main = new Color(0.55f, 0.20f, 0.24f), Trim = new Color(0.80f, 0.90f, 1f) });

            // Legacy definitions name the ladder prefab they exchange into and a Refund amount
            // formatted through Economy. Their negative Shape picks a fixed icon palette in
            // IconOf.
            Add(new BagDef { Prefab = Pouch, Name = "Linen Pouch", Slots = 8, Exchange = "MMO_Bag08", Refund = 0L, Shape = -1 });
            Add(new BagDef { Prefab = Satchel, Name = "Leather Satchel", Slots = 16, Base = "DeerHide", Exchange = "MMO_Bag16", Refund = 0L, Shape = -2 });
            Add(new BagDef { Prefab = Pack, Name = "Troll-hide Pack", Slots = MaxSlots, Base = "TrollHide", Exchange = "MMO_Bag20", Refund = 35000L, Shape = -3 });
        }

        /// <summary>
        /// Every requirement sets Recover, and every recipe cost in this catalog is built through
        /// this helper.
        /// </summary>
        static RequirementConfig R(string item, int amount) =>
            new RequirementConfig { Item = item, Amount = amount, Recover = true };

        /// <summary>
        /// Keeps the list and the lookup dictionary in step; every definition must be added here.
        /// </summary>
        static void Add(BagDef d)
        {
            Defs.Add(d);
            ByPrefab[d.Prefab] = d;
        }

        /// <summary>
        /// Trim is derived from the main color scaled by 0.6. For example, main (0.42, 0.46, 0.30)
        /// gives trim (0.252, 0.276, 0.18).
        /// </summary>
        static BagDef Crafted(string prefab, string name, int slots, int tier, string prof, int skill, int stationLevel,
            string basePrefab, Color main, int shape, params RequirementConfig[] cost) =>
            new BagDef {
                Prefab = prefab, Name = name, Slots = slots, Tier = tier, Profession = prof, MinSkill = skill,
                StationLevel = stationLevel, Base = basePrefab, Cost = cost, Main = main, Trim = main * 0.6f, Shape = shape
            };

        /// <summary>
        /// For index i, station level is 2 + i, so 2 to 5, and the main color is scaled by 0.85 +
        /// 0.1i, so 0.85 to 1.15.
        /// </summary>
        static void ProfessionBags(BagKind kind, string prefix, string name, string prof, RequirementConfig flavour,
            int shape, Color main)
        {
            // Shared hide and thread cost per size, in the same index order as ProfSlots. The size
            // 0 herb pouch therefore costs TrollHide 2, LeatherScraps 6 and Thistle 3.
            RequirementConfig[][] costs = {
                new[] { R("TrollHide", 2), R("LeatherScraps", 6) },
                new[] { R("WolfPelt", 4), R("LeatherScraps", 8) },
                new[] { R("ScaleHide", 4), R("LinenThread", 10) },
                new[] { R("AskHide", 4), R("LinenThread", 12) },
            };
            for (int i = 0; i < ProfSlots.Length; i++)
            {
                // Prefab names append the slot count, so the herb family becomes MMO_HerbPouch12,
                // 16, 20 and 24. The flavour is copied into a fresh requirement for each size.
                BagDef def = Crafted(prefix + ProfSlots[i], SizeWords[i] + name, ProfSlots[i], ProfTiers[i], prof,
                    ProfSkills[i], 2 + i, "LeatherScraps", main * (0.85f + 0.1f * i), shape,
                    costs[i].Concat(new[] { R(flavour.Item, flavour.Amount) }).ToArray());
                // Kind is set after Crafted because that helper leaves it at its default.
                def.Kind = kind;
                Add(def);
            }
        }

        public static void Register()
        {
            // Item creation waits until vanilla prefabs exist, since each bag clones one of them
            // as its base.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        static void AddItems()
        {
            foreach (BagDef def in Defs)
            {
                AddItem(def);
                if (def.Crafted)
                    Crafting.AddRecipe(def.Prefab, def.Station, def.StationLevel, def.Profession, def.MinSkill, def.Cost);
            }
            // Unsubscribing makes the creation run once per Register call, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
        }

        static void AddItem(BagDef d)
        {
            CustomItem item = new CustomItem(d.Prefab, d.Base);
            ItemDrop.ItemData.SharedData data = item.ItemDrop.m_itemData.m_shared;
            // Headless instances skip icons. Otherwise a model-supplied icon is used when present,
            // with a painted icon as the fallback.
            Sprite icon = Headless.Is ? null : ItemModels.Icon("bags", d.Prefab) ?? IconOf(d);
            if (icon != null) data.m_icons = new[] { icon };
            ItemModels.Dress(item.ItemPrefab, "bags", d.Prefab);
            data.m_name = d.Name;
            // The description is also stored on the definition so other code can show it without
            // the item.
            data.m_description = d.Description = Describe(d);
            data.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // Bags never stack and are worth nothing at traders through m_value.
            data.m_maxStackSize = 1;
            data.m_weight = 1f;
            data.m_value = 0;
            data.m_teleportable = true;
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Describe runs during AddItems, after the static constructor, so Def(d.Exchange) can see
        /// every definition.
        /// </summary>
        static string Describe(BagDef d)
        {
            if (d.IsLegacy)
            {
                BagDef next = Def(d.Exchange);
                // Only a positive refund adds text. The Troll-hide Pack reads "exchange it for a
                // Frostfur Pack (20 slots) and <35000 formatted> back".
                string refund = d.Refund > 0L ? " and " + Economy.Format(d.Refund, false) + " back" : "";
                return string.Format("A bag from before bags were remade. Equip or use it to exchange it for a {0} ({1} slots){2}.",
                    next?.Name ?? "new bag", next != null ? next.Slots : d.Slots, refund);
            }
            if (d.IsProfession)
                return string.Format("Equip it in the profession bag slot of the character menu (K) for {0} slots that only take {1}. ",
                    d.Slots, What(d.Kind))
                    + (d.Kind == BagKind.Provisions ? "Provisions you pick up go there first." : "What you gather of them goes there first.");
            return string.Format("Equip it in a bag slot of the character menu (K) for {0} more inventory slots.", d.Slots);
        }

        public static string What(BagKind kind)
        {
            switch (kind)
            {
                case BagKind.Herbs: return "herbs, mushrooms, berries, seeds and flowers";
                case BagKind.Ore: return "ore, scrap, stone, metal bars and gems";
                case BagKind.Hides: return "hides, pelts, leather and trophies";
                case BagKind.Wood: return "wood of every kind";
                case BagKind.Provisions: return "food, potions, meads, bandages and bombs";
                // Regular bags, and any other kind not listed, fall to "anything".
                default: return "anything";
            }
        }

        public static BagDef Def(string prefab)
        {
            // Null or unknown prefab names return null rather than throwing.
            if (prefab == null || !ByPrefab.TryGetValue(prefab, out BagDef def)) return null;
            return def;
        }

        public static BagDef Def(ItemDrop.ItemData item)
        {
            // Items without a drop prefab are never treated as bags.
            if (item?.m_dropPrefab == null) return null;
            return Def(item.m_dropPrefab.name);
        }

        public static int SlotsOf(ItemDrop.ItemData item)
        {
            BagDef def = Def(item);
            // Only regular bags extend the inventory; profession and provision kinds, and
            // non-bags, report 0.
            if (def == null || def.Kind != BagKind.Regular) return 0;
            return def.Slots;
        }

        public static bool IsBag(ItemDrop.ItemData item) => Def(item) != null;
        public static bool IsRegular(ItemDrop.ItemData item) => Def(item)?.Kind == BagKind.Regular;
        public static bool IsProfessionBag(ItemDrop.ItemData item) => Def(item)?.IsProfession ?? false;
        public static bool IsLegacy(ItemDrop.ItemData item) => Def(item)?.IsLegacy ?? false;
        public static bool IsEquipped(ItemDrop.ItemData item) => item.m_customData.ContainsKey(KeyBagSlot);

        public static bool InProfessionSlot(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(KeyBagSlot, out string slot) && slot == ProfSlot;

        /// <summary>
        /// Bags are refused by every kind so bags cannot nest, while regular bags take anything
        /// else. An item with no drop prefab is refused by every specialised kind.
        /// </summary>
        public static bool Accepts(BagKind kind, ItemDrop.ItemData item)
        {
            if (item == null || IsBag(item)) return false;
            if (kind == BagKind.Regular) return true;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null) return false;
            switch (kind)
            {
                // Pattern rules widen the sets. "MushroomYellow" passes on its prefix, and any
                // prefab ending in "Seeds" passes on its suffix.
                case BagKind.Herbs: return HerbItems.Contains(prefab) || prefab.StartsWith("Mushroom") || prefab.EndsWith("Seeds");
                case BagKind.Ore: return OreItems.Contains(prefab);
                case BagKind.Hides: return HideItems.Contains(prefab) || prefab.StartsWith("Trophy");
                case BagKind.Wood: return WoodItems.Contains(prefab);
                case BagKind.Provisions: return IsProvision(item, prefab);
                default: return false;
            }
        }

        /// <summary>
        /// A registered consumable definition decides first, and only its "gadget" kind is
        /// excluded. Otherwise "Bomb" prefixes count, and so does any vanilla consumable with food,
        /// stamina or eitr value or a consume status effect.
        /// </summary>
        static bool IsProvision(ItemDrop.ItemData item, string prefab)
        {
            Consumables.Def consumable = Consumables.Find(prefab);
            if (consumable != null) return consumable.kind != "gadget";
            if (prefab.StartsWith("Bomb")) return true;
            ItemDrop.ItemData.SharedData data = item.m_shared;
            return data.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (data.m_food > 0f || data.m_foodStamina > 0f || data.m_foodEitr > 0f || data.m_consumeStatusEffect != null);
        }

        /// <summary>
        /// Picks the first matching regular and provision definitions for the tier and rolls each
        /// independently, so both can drop together. A raid's last boss rolls 6% for the bag and 8%
        /// for the pouch; a non-raid ordinary boss rolls 1% and 2%.
        /// </summary>
        public static List<ItemDrop.ItemData> BossDrops(int tier, bool lastBoss, bool raid)
        {
            List<ItemDrop.ItemData> drops = new List<ItemDrop.ItemData>();
            // At tier 5 this finds the 16-slot Mistweave Pack, provided its Crafted flag is set.
            // Profession bags share tier 5 but the Regular filter skips them.
            BagDef bag = Defs.FirstOrDefault(d => d.Kind == BagKind.Regular && !d.IsLegacy && d.Crafted && d.Tier == tier);
            float bagChance = raid ? (lastBoss ? 0.06f : 0.03f) : (lastBoss ? 0.03f : 0.01f);
            // Random.value lies in 0 to 1, so the strict comparison gives about the stated chance,
            // and no roll happens for a tier with no bag.
            if (bag != null && Random.value < bagChance) Add(drops, bag.Prefab);
            BagDef provisions = Defs.FirstOrDefault(d => d.Kind == BagKind.Provisions && d.Tier == tier);
            float provisionChance = raid ? (lastBoss ? 0.08f : 0.03f) : (lastBoss ? 0.04f : 0.02f);
            if (provisions != null && Random.value < provisionChance) Add(drops, provisions.Prefab);
            return drops;
        }

        static void Add(List<ItemDrop.ItemData> list, string prefab)
        {
            // Prefabs that ItemCodec cannot build are left out of the drop list.
            ItemDrop.ItemData item = ItemCodec.NewItem(prefab, 1, 1);
            if (item != null) list.Add(item);
        }

        static Sprite IconOf(BagDef d)
        {
            // Shapes -1 to -3 are the legacy bags, with fixed colors and names. Shape 0 is a
            // pouch, 1 is a satchel, and anything else, including 2, falls to the pack drawing.
            switch (d.Shape)
            {
                case -1: return PouchIcon("MMO_BagPouch_icon", new Color(0.86f, 0.78f, 0.60f), new Color(0.55f, 0.36f, 0.18f));
                case -2: return SatchelIcon("MMO_BagSatchel_icon", new Color(0.62f, 0.38f, 0.20f), new Color(0.42f, 0.24f, 0.12f));
                case -3: return PackIcon("MMO_BagPack_icon", new Color(0.42f, 0.52f, 0.60f), new Color(0.32f, 0.22f, 0.14f));
                case 0: return PouchIcon(d.Prefab + "_icon", d.Main, d.Trim);
                case 1: return SatchelIcon(d.Prefab + "_icon", d.Main, d.Trim);
                default: return PackIcon(d.Prefab + "_icon", d.Main, d.Trim);
            }
        }

        /// <summary>
        /// Pouch body, neck and tied top, drawn from ellipses and rounded rectangles. The variants
        /// are scaled linen colors, and the cord color is used for the band and the toggle.
        /// </summary>
        static Sprite PouchIcon(string name, Color linen, Color cord) =>
            IconPaint.Paint(name, new[] {
                new IconPaint.Layer { Shape = IconPaint.Ellipse(64, 84, 38, 34), Color = linen },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(48, 36, 80, 62, 8), Color = linen * 0.95f },
                new IconPaint.Layer { Shape = IconPaint.Union(IconPaint.Ellipse(52, 30, 12, 9),
                    IconPaint.Ellipse(76, 30, 12, 9)), Color = linen * 1.05f },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(44, 50, 84, 58, 4), Color = cord, Shade = 0.20f },  // the drawstring band
                new IconPaint.Layer { Shape = IconPaint.Ellipse(88, 62, 6, 9), Color = cord, Shade = 0.20f },
            }, false);

        /// <summary>
        /// Strap band limited above height 52, then leather body, darker flap and brass clasp
        /// plate.
        /// </summary>
        static Sprite SatchelIcon(string name, Color leather, Color dark)
        {
            Color brass = new Color(0.95f, 0.75f, 0.30f);
            return IconPaint.Paint(name, new[] {
                new IconPaint.Layer { Shape = IconPaint.Above(IconPaint.Band(64, 52, 36, 34, 7), 52), Color = dark, Shade = 0.15f },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(22, 50, 106, 110, 12), Color = leather },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(22, 46, 106, 84, 12), Color = dark * 1.10f },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(56, 74, 72, 92, 3), Color = brass, Shade = 0.25f },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(61, 79, 67, 87, 1.5f), Color = dark, Outline = 0 },  // the plate's hole
            }, false);
        }

        /// <summary>
        /// Hide body with a trim roll across the top, a darker front pocket, two straps and their
        /// buckles, each buckle placed over its strap.
        /// </summary>
        static Sprite PackIcon(string name, Color hide, Color strap)
        {
            Color trim = new Color(0.62f, 0.55f, 0.42f);
            Color buckle = new Color(0.90f, 0.72f, 0.30f);
            return IconPaint.Paint(name, new[] {
                new IconPaint.Layer { Shape = IconPaint.RoundRect(26, 30, 102, 116, 16), Color = hide },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(18, 18, 110, 40, 11), Color = trim },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(38, 70, 90, 108, 9), Color = hide * 0.85f },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(40, 14, 50, 112, 3), Color = strap, Shade = 0.15f },    // the shoulder straps
                new IconPaint.Layer { Shape = IconPaint.RoundRect(78, 14, 88, 112, 3), Color = strap, Shade = 0.15f },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(39, 82, 51, 92, 2), Color = buckle, Shade = 0.20f },
                new IconPaint.Layer { Shape = IconPaint.RoundRect(77, 82, 89, 92, 2), Color = buckle, Shade = 0.20f },
            }, false);
        }
    }
}
