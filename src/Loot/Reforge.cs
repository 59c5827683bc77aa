/*
 * Loads the salvage, reroll and raise rules from a JSON table into shared static tables, registers
 * a tinted essence item for each rarity plus dust once vanilla prefabs exist, and applies three
 * gear actions: salvage, reroll one stat, and raise Uncommon to Rare. Each action has a Can method
 * that runs the common checks, rarity gates, profession skill and cost, and a Do method that
 * re-checks, pays, rewrites the item's custom data, grants profession skill and refreshes the
 * inventory. ItemRule repeats the rarity gates without a player for panel buttons. BudgetProblem
 * tests a saved item's stats against what rolls and reforges can produce. Harmony patches block
 * crafting-screen upgrades of Epic and higher gear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Automation;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Guilds;
using ValheimMMO.Professions;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The class-level HarmonyPatch attribute lets Harmony's annotation scan find the nested prefix
    /// and postfix methods at the bottom of the class.
    /// </summary>
    [HarmonyPatch]
    public static class Reforge
    {
        /// <summary>
        /// Custom-data key holding how many rerolls the item has had. ApplyReroll increments it,
        /// and RerollCost scales the gold price by it.
        /// </summary>
        public const string KeyRerolls = "ValheimMMO.Rerolls";
        /// <summary>
        /// Custom-data key for the reroll receipt, in the form "Stat|points". ApplyReroll writes
        /// it, Points reads it back, and ApplyRaise removes it because raising rebuilds every value
        /// from the Rare budget.
        /// </summary>
        public const string KeyReforged = "ValheimMMO.Reforged";
        /// <summary>
        /// Set to "1" by ApplyRaise on an item it has lifted to Rare.
        /// </summary>
        public const string KeyRaised = "ValheimMMO.Raised";
        /// <summary>
        /// Rarities above this get the UpgradeLocked refusal from CanRaise and ItemRule, before any
        /// other raise rule is checked.
        /// </summary>
        public const Rarity MaxCraftedRarity = Rarity.Rare;

        /// <summary>
        /// Shown on the crafting screen and by Refuse whenever UpgradeBlocked stops an upgrade, and
        /// returned by the raise checks for rarities above MaxCraftedRarity.
        /// </summary>
        public const string UpgradeLocked = "Epic gear can't be upgraded; reforge its stats instead";
        /// <summary>
        /// The inventory's non-public Changed method, invoked through reflection by Changed below.
        /// If the lookup finds nothing this stays null, and the null-conditional call there skips
        /// it.
        /// </summary>
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// The inventory screen's private selected-recipe field. Its value's runtime type is only
        /// known at runtime, so SelectedUpgradeItem reads an "ItemData" property from it by
        /// reflection.
        /// </summary>
        private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Direct accessor to the item the game's DoCrafting is about to upgrade; the DoCrafting
        /// prefix checks it.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// Creates the four settings through ServerConfig. Until this runs the entries stay null,
        /// and the properties below fall back to enabled, true and a bonus of 16.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Salvage", "Enabled", true,
                "Salvage gear into essences and reforge item stats with a profession tool in the bags (DESIGN.md section 37)");
            _needsProfession = ServerConfig.Bind(config, "Crafting", "ReforgeNeedsProfession", true,
                "Rerolling a stat or raising rarity needs the item's crafting profession (Blacksmithing, Leatherworking or Tailoring) at the skill salvage.json names");
            _maxBonus = ServerConfig.Bind(config, "Salvage", "MaxItemLevelBonus", 16,
                "Save check: the most item levels above its tier an item may claim (raid loot reaches 12, legendaries 6)");
            _saveCheck = ServerConfig.Bind(config, "Salvage", "SaveCheckStats", true,
                "Save check: refuse saves with new items whose stats no roll, raid or reforge can make (over the item level's budget, too many stats)");
        }

        /// <summary>
        /// A null entry means Bind has not run yet, so the feature counts as on. The two properties
        /// below follow the same rule.
        /// </summary>
        public static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        public static bool SaveCheckStats { get { return _saveCheck == null || _saveCheck.Value; } }
        public static bool NeedsProfession { get { return _needsProfession == null || _needsProfession.Value; } }
        /// <summary>
        /// Falls back to 16 before Bind, the same default Bind registers.
        /// </summary>
        public static int MaxItemLevelBonus { get { return _maxBonus != null ? _maxBonus.Value : 16; } }
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _needsProfession;
        private static ConfigEntry<bool> _saveCheck;
        private static ConfigEntry<int> _maxBonus;

        /// <summary>
        /// Essence definitions by rarity, filled by Load. AddItems registers them as items, and
        /// EssenceOf maps a rarity to its prefab.
        /// </summary>
        public static readonly Dictionary<Rarity, EssenceDef> Essences = new Dictionary<Rarity, EssenceDef>();
        /// <summary>
        /// Fraction of a recipe's recoverable resources that salvage returns. The result is
        /// floored, so 0.5 of 5 gives 2.
        /// </summary>
        public static float MaterialShare = 0.5f;
        /// <summary>
        /// Essence amounts per rarity. A rarity having an entry here is also what makes its gear
        /// salvageable in CanSalvage and ItemRule.
        /// </summary>
        public static readonly Dictionary<Rarity, List<Amount>> Yields = new Dictionary<Rarity, List<Amount>>();
        /// <summary>
        /// Extra amounts added to the yield only for Epic items that Durability.IsEndgame accepts.
        /// </summary>
        public static readonly List<Amount> EndgameBonus = new List<Amount>();
        /// <summary>
        /// The dust essence from the "dust" section. When it is null, no dust item is registered
        /// and SalvageYield adds no dust.
        /// </summary>
        public static EssenceDef Dust;

        /// <summary>
        /// Reroll price per rarity. Load reads only Uncommon, Rare and Epic, and a rarity missing
        /// here cannot be rerolled.
        /// </summary>
        public static readonly Dictionary<Rarity, Price> Reroll = new Dictionary<Rarity, Price>();
        /// <summary>
        /// Each earlier reroll adds this fraction to the gold multiplier, up to RepeatGoldMax. With
        /// 0.5, three prior rerolls give 1 + 1.5 = 2.5 times the gold; seven would give 4.5, capped
        /// to 4.
        /// </summary>
        public static float RepeatGold = 0.5f;
        public static float RepeatGoldMax = 4f;
        /// <summary>
        /// Price of raising to Rare. Without a "raise" section it is an empty Price: no skill, no
        /// gold and no items.
        /// </summary>
        public static Price Raise = new Price();

        /// <summary>
        /// Base is only set for dust. AddItems clones the SurtlingCore prefab when Base is empty.
        /// </summary>
        public class EssenceDef { public Rarity Rarity; public string Prefab; public string Name; public string Color; public string Description; public string Base; }
        /// <summary>
        /// One yield line: the item count is floor(Base + PerTier * tier).
        /// </summary>
        public class Amount { public string Item; public float Base, PerTier; }
        /// <summary>
        /// Skill is the crafting-profession level required (0 means none). Gold is a flat amount
        /// plus GoldPerItemLevel for each item level. Items are prefab/amount pairs, where the name
        /// "catalyst" is resolved per item by Resolve.
        /// </summary>
        public class Price { public int Skill; public float Gold, GoldPerItemLevel; public readonly List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>(); }

        /// <summary>
        /// Reads salvage.json (an override file beside the plugin or the embedded resource), loads
        /// it, then defers item registration until vanilla prefabs exist.
        /// </summary>
        public static void Register(string dllDir)
        {
            string text = null;
            try
            {
                // A null directory becomes "", which leaves a bare relative file name.
                string path = Path.Combine(dllDir ?? "", "salvage.json");
                // DataFiles.UseOverride chooses the file on disk. Otherwise the embedded resource
                // is read; if that resource is absent, the StreamReader constructor throws on the
                // null stream, and the catch below logs it.
                if (DataFiles.UseOverride(path)) text = File.ReadAllText(path);
                else using (Stream assets = typeof(Reforge).Assembly.GetManifestResourceStream("ValheimMMO.Assets.salvage.json"))
                using (StreamReader reader = new StreamReader(assets))
                    text = reader.ReadToEnd();
                // Any read or parse error is only logged. The tables keep whatever Load managed to
                // fill, and the subscription below still happens.
                Load(JObject.Parse(text));
            }
            catch (Exception e) { Plugin.Log.LogError("Salvage: could not load salvage.json: " + e.Message); }

            // CustomItem clones a vanilla prefab, so AddItems has to wait for this event.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        /// <summary>
        /// Rebuilds every table from a parsed root. Clearing first makes a second Load replace the
        /// earlier data rather than merge with it, and the scalar settings are reassigned each
        /// time.
        /// </summary>
        public static void Load(JObject root)
        {
            Essences.Clear(); Yields.Clear(); EndgameBonus.Clear(); Reroll.Clear();

            // A missing section becomes an empty object. The cast to JObject throws if the section
            // exists but is not an object.
            foreach (KeyValuePair<string, JToken> kv in (JObject)(root["essences"] ?? new JObject()))
            {
                Rarity r;
                // Enum.TryParse is case-sensitive and also accepts numeric strings, so the keys
                // "Rare" and a rarity's number both map to it. Any other key is skipped.
                if (Enum.TryParse(kv.Key, out r))
                    Essences[r] = new EssenceDef { Rarity = r, Prefab = (string)kv.Value["prefab"], Name = (string)kv.Value["name"], Color = (string)kv.Value["color"] ?? "#ffffff", Description = (string)kv.Value["description"] ?? "" };
            }
            // A missing "dust" section leaves Dust null. A missing color defaults to white and a
            // missing description to "".
            JToken dust = root["dust"];
            Dust = dust == null ? null : new EssenceDef { Prefab = (string)dust["prefab"], Name = (string)dust["name"], Color = (string)dust["color"] ?? "#ffffff", Description = (string)dust["description"] ?? "", Base = (string)dust["base"] };
            // Enchants reads its own part of the same root.
            Enchants.Load(root);

            // Each missing value in the salvage section falls back to a default: the material
            // share to 0.5 and the yields to none.
            JToken s = root["salvage"] ?? new JObject();
            MaterialShare = (float?)s["materialShare"] ?? 0.5f;
            foreach (KeyValuePair<string, JToken> kv in (JObject)(s["yields"] ?? new JObject()))
            {
                Rarity r;
                if (Enum.TryParse(kv.Key, out r)) Yields[r] = Amounts(kv.Value);
            }
            // A non-array "endgameBonus" adds nothing, because Amounts returns an empty list for
            // it.
            EndgameBonus.AddRange(Amounts(s["endgameBonus"]));

            JToken rer = root["reroll"] ?? new JObject();
            // Only these three rarity keys are looked up. A price listed under any other rarity is
            // ignored.
            foreach (Rarity r in new[] { Rarity.Uncommon, Rarity.Rare, Rarity.Epic })
                if (rer[r.ToString()] != null) Reroll[r] = PriceOf(rer[r.ToString()]);
            // The repeat multipliers default to 0.5 per reroll and 4 at most when absent.
            RepeatGold = (float?)rer["repeatGold"] ?? 0.5f;
            RepeatGoldMax = (float?)rer["repeatGoldMax"] ?? 4f;
            // Without a raise section the price is zero, so raising is free but still goes through
            // every rule.
            Raise = root["raise"] != null ? PriceOf(root["raise"]) : new Price();

            // Passes the repair section on, which may be null when the JSON has none.
            Durability.LoadTable(root["repair"]);
        }

        /// <summary>
        /// Turns a JSON array of {item, base, perTier} into Amounts. Missing numbers become 0 and a
        /// non-array token gives an empty list.
        /// </summary>
        private static List<Amount> Amounts(JToken t)
        {
            JArray arr = t as JArray;
            if (arr == null) return new List<Amount>();
            return arr.Select(x => new Amount { Item = (string)x["item"], Base = (float?)x["base"] ?? 0f, PerTier = (float?)x["perTier"] ?? 0f }).ToList();
        }

        /// <summary>
        /// Reads a price. The skill, gold and per-level gold default to 0, and each item's amount
        /// defaults to 1.
        /// </summary>
        private static Price PriceOf(JToken t)
        {
            Price p = new Price { Skill = (int?)t["skill"] ?? 0, Gold = (float?)t["gold"] ?? 0f, GoldPerItemLevel = (float?)t["goldPerItemLevel"] ?? 0f };
            JArray items = t["items"] as JArray;
            if (items != null)
                foreach (JToken it in items) p.Items.Add(new KeyValuePair<string, int>((string)it["item"], (int?)it["amount"] ?? 1));
            return p;
        }

        /// <summary>
        /// Null when the rarity has no essence definition.
        /// </summary>
        public static string EssenceOf(Rarity r) { EssenceDef e; return Essences.TryGetValue(r, out e) ? e.Prefab : null; }

        /// <summary>
        /// Registers one material item per essence plus dust, with the configured name, a 50 stack,
        /// 0.1 weight, no value and teleporting allowed, tinted in the entry's colour where
        /// possible.
        /// </summary>
        private static void AddItems()
        {
            // Unsubscribes first, so later firings of the event do not register the items a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            foreach (EssenceDef e in Essences.Values.Concat(Dust == null ? new EssenceDef[0] : new[] { Dust }))
            {
                // Entries without a prefab name are skipped rather than registered under an empty
                // name.
                if (string.IsNullOrEmpty(e.Prefab)) continue;
                CustomItem ci = new CustomItem(e.Prefab, string.IsNullOrEmpty(e.Base) ? "SurtlingCore" : e.Base);
                // The shared data belongs to the clone, so these edits do not touch the base
                // prefab.
                ItemDrop.ItemData.SharedData sd = ci.ItemDrop.m_itemData.m_shared;
                sd.m_name = e.Name;
                sd.m_description = e.Description;
                sd.m_itemType = ItemDrop.ItemData.ItemType.Material;
                sd.m_maxStackSize = 50;
                sd.m_weight = 0.1f;
                sd.m_value = 0;
                sd.m_teleportable = true;

                Color color;
                // The server skips recolouring. An entry whose colour does not parse as an HTML
                // colour string keeps the base item's look.
                if (!TestBridge.IsServer && ColorUtility.TryParseHtmlString(e.Color, out color))
                {
                    try
                    {
                        // Only the first icon is tinted, and the array becomes that single sprite.
                        if (sd.m_icons != null && sd.m_icons.Length > 0)
                            sd.m_icons = new[] { TintedIcon(sd.m_icons[0], color, e.Prefab) };
                        TintModel(ci.ItemPrefab, color);
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("Salvage: recolor of " + e.Prefab + " failed: " + ex.Message); }
                }
                ItemManager.Instance.AddItem(ci);
            }
        }

        /// <summary>The essence icon keeps its shape and takes the rarity colour as a tint over its
        /// own brightness, recoloured once in memory.</summary>
        internal static Sprite TintedIcon(Sprite src, Color tint, string name)
        {
            // A sprite without a texture comes back unchanged.
            if (src == null || src.texture == null) return src;
            // The sprite may be one region of a larger atlas, so its own rectangle sets the size
            // of the copy.
            Rect r = src.textureRect;
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            // Blitting the whole texture into a temporary render target lets ReadPixels read it
            // back even when the source texture is not CPU-readable.
            RenderTexture rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The caller's active render target is saved here, and the finally block below
            // restores it.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(src.texture, rt);
                RenderTexture.active = rt;
                Texture2D copy = new Texture2D(w, h, TextureFormat.ARGB32, false) { name = "ValheimMMO_" + name };
                copy.wrapMode = TextureWrapMode.Clamp;
                // ReadPixels reads from the active render target, at the sprite's offset inside
                // the atlas.
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                Color[] pixels = copy.GetPixels();
                // An icon that reads back empty or black would recolour into a black square,
                // so the original is kept and the case logged.
                float lit = 0f; int opaque = 0;
                // Luminance uses weights of 0.3, 0.59 and 0.11, summed only over pixels with alpha
                // above 0.03.
                for (int i = 0; i < pixels.Length; i++)
                    if (pixels[i].a > 0.03f) { lit += pixels[i].r * 0.3f + pixels[i].g * 0.59f + pixels[i].b * 0.11f; opaque++; }
                // For example, an icon with only three visible pixels, or an average luminance of
                // 0.02, returns the source sprite and frees the copy.
                if (opaque < 4 || lit / opaque < 0.03f)
                {
                    Plugin.Log.LogWarning("Icon " + name + ": source " + src.name + " read back empty or black, kept as is");
                    UnityEngine.Object.Destroy(copy);
                    return src;
                }
                // Each pixel becomes the tint scaled by 1.7 times its luminance, plus a white
                // highlight of luminance^4 * 0.6, keeping its alpha. For a red tint at luminance
                // 0.5 this gives r = 0.85 + 0.0375 = 0.8875 and g = b = 0.0375. At luminance 1, r
                // clamps to 1 and g and b reach 0.6, so the brightest parts whiten.
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    float lum = Mathf.Clamp01(c.r * 0.30f + c.g * 0.59f + c.b * 0.11f);
                    Color outc = new Color(tint.r * lum * 1.7f, tint.g * lum * 1.7f, tint.b * lum * 1.7f)
                               + Color.white * Mathf.Pow(lum, 4f) * 0.6f;
                    pixels[i] = new Color(Mathf.Clamp01(outc.r), Mathf.Clamp01(outc.g), Mathf.Clamp01(outc.b), c.a);
                }
                copy.SetPixels(pixels);
                copy.Apply();
                // The new sprite covers the whole copy, with a centred pivot and the source's
                // pixels per unit, so it draws at the same size.
                Sprite sp = Sprite.Create(copy, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
                sp.name = "ValheimMMO_" + name;
                return sp;
            }
            finally
            {
                // Runs even when an exception escapes: the active target is restored and the
                // temporary one released. The copy texture lives on in the returned sprite.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>The dropped ball is a model, not an icon; its renderers take instanced copies of
        /// their own materials with the rarity colour mixed over the model's colours.</summary>
        internal static void TintModel(GameObject prefab, Color tint)
        {
            // Recolours every renderer, light and particle system under the prefab, including
            // inactive children.
            if (prefab == null) return;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array is assigned
                // back at the end of the loop.
                Material[] mats = r.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    if (mats[m] == null) continue;
                    // Each material is copied, so other prefabs that share the original material
                    // keep their colours.
                    Material inst = new Material(mats[m]);
                    // Each property is tinted only if the shader has it: the main colour moves 75%
                    // toward the tint, emission takes 1.5 times the tint, and _TintColor takes the
                    // tint.
                    if (inst.HasProperty("_Color")) inst.color = Color.Lerp(inst.color, tint, 0.75f);
                    if (inst.HasProperty("_EmissionColor")) inst.SetColor("_EmissionColor", tint * 1.5f);
                    if (inst.HasProperty("_TintColor")) inst.SetColor("_TintColor", tint);
                    mats[m] = inst;
                }
                r.sharedMaterials = mats;
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                l.color = tint;
            foreach (ParticleSystem p in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The main module is a handle to the particle system, so setting startColor
                // through the local copy changes the system itself.
                ParticleSystem.MainModule main = p.main;
                main.startColor = tint;
            }
        }

        public static string ItemName(string prefab)
        {
            // Falls back to the prefab name when the object database, the prefab, its ItemDrop or
            // localization is unavailable.
            GameObject o = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = o != null ? o.GetComponent<ItemDrop>() : null;
            return d != null && Localization.instance != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>Gear is a rolled item that is jewelry, a weapon, a shield or armour.</summary>
        public static bool IsGear(ItemDrop.ItemData item)
        {
            // An item without a rolled rarity is never gear, whatever its type.
            if (item == null || !LootRoller.HasRarity(item)) return false;
            if (Jewelry.IsJewelry(item)) return true;
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            // Weapons and the shield, helmet, chest, legs, shoulder and utility types count. Other
            // types, such as ammo, do not.
            return item.IsWeapon() || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Utility;
        }

        /// <summary>An item counts as worn when it is equipped or sits in an equipped jewelry slot.</summary>
        public static bool IsWorn(ItemDrop.ItemData item) { return item.m_equipped || LootRoller.IsJewelryEquipped(item); }

        /// <summary>
        /// Uses the stored tier clamped to 0 through TierCount - 1, so a stored value above the top
        /// becomes the top tier. A missing or unparsable value falls back to
        /// LootRoller.EstimateTier.
        /// </summary>
        public static int Tier(ItemDrop.ItemData item)
        {
            string s; int t;
            return item.m_customData.TryGetValue("ValheimMMO.Tier", out s) && int.TryParse(s, out t)
                ? Mathf.Clamp(t, 0, Zones.TierCount - 1) : LootRoller.EstimateTier(item);
        }

        /// <summary>
        /// The stored item-level bonus, rounded to a whole number.
        /// </summary>
        public static int Bonus(ItemDrop.ItemData item) { return Mathf.RoundToInt(LootRoller.GetStat(item, "ValheimMMO.ItemLevelBonus")); }

        /// <summary>A reroll redraws at the rarity's stat count but keeps the item's own tier/bonus level.</summary>
        public static int StatLevel(ItemDrop.ItemData item, Rarity? rarity = null)
        {
            // Item level = the tier's item level + 2 for each step of the rarity's enum value +
            // the bonus, which legendaries leave out. With a tier level of 20, a rarity value of 2
            // and a bonus of 3, this gives 20 + 4 + 3 = 27.
            return Zones.ItemLevelForTier(Tier(item)) + 2 * (int)(rarity ?? LootRoller.GetRarity(item)) + (Legendaries.IsLegendary(item) ? 0 : Bonus(item));
        }

        /// <summary>Which profession reforges an item: its own craft if it has one, otherwise the
        /// one its recipe classifies it under.</summary>
        public static CraftProfession ProfessionOf(ItemDrop.ItemData item)
        {
            // Armor pieces are classified without a recipe. Every path falls back to Blacksmithing
            // when classification gives nothing.
            if (ArmorPieces.Resolve(item) != null) return Crafting.Classify(item, null) ?? CraftProfession.Blacksmithing;
            if (Jewelry.IsJewelry(item)) return CraftProfession.Blacksmithing;
            // Without an object database, there is no recipe to classify by.
            Recipe r = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            return Crafting.Classify(item, r) ?? CraftProfession.Blacksmithing;
        }

        /// <summary>
        /// Null means allowed. The check is skipped when the setting is off or the price asks for
        /// no skill. An unknown profession and a level that is too low give different messages.
        /// </summary>
        private static string NeedProfession(Player p, ItemDrop.ItemData item, int skill)
        {
            if (!NeedsProfession || skill <= 0) return null;
            string prof = ProfessionOf(item).ToString();
            if (!Crafting.Knows(p, prof)) return "Requires " + prof;
            return Crafting.Skill(p, prof) >= skill ? null : string.Format("Requires {0} {1}", prof, skill);
        }

        /// <summary>
        /// The same rule as the player version, but it reads professions and skill from a
        /// custom-data dictionary through Social.TradeServices instead of a live player.
        /// </summary>
        internal static string NeedProfession(Dictionary<string, string> custom, ItemDrop.ItemData item, int skill)
        {
            if (!NeedsProfession || skill <= 0) return null;
            string prof = ProfessionOf(item).ToString();
            if (!Social.TradeServices.Knows(custom, prof)) return "Requires " + prof;
            return Social.TradeServices.Skill(custom, prof) >= skill ? null : string.Format("Requires {0} {1}", prof, skill);
        }

        // ------------------------------------------------------------------ rules --

        /// <summary>The item rule the panels read for their salvage and reforge buttons; null when
        /// the action is allowed.</summary>
        public static string ItemRule(string op, ItemDrop.ItemData item, StatType stat)
        {
            // The player, bags, tool, soulbinding and cost are not checked here. Only the rarity
            // and stat gates of the Can methods are repeated, in the same order.
            if (!Enabled) return "Salvage and reforging are off on this server";
            if (item == null) return "No item";
            Rarity r = LootRoller.GetRarity(item);
            switch (op)
            {
                case "salvage":
                    if (r == Rarity.Legendary) return "Legendaries can't be salvaged";
                    // r != 0 excludes the zero rarity value, and the rarity must also have a yield
                    // entry.
                    return IsGear(item) && r != 0 && Yields.ContainsKey(r) ? null : "Only Uncommon, Rare and Epic gear can be salvaged";
                case "reroll":
                    if (r == Rarity.Legendary) return "A legendary's stats are fixed";
                    if (NamedItems.IsNamed(item)) return "A named item's stats are fixed";
                    if (!IsGear(item) || r == 0 || !Reroll.ContainsKey(r)) return "Only Uncommon, Rare and Epic gear can be reforged";
                    // The stat to reroll must be present on the item with a value above zero.
                    if (LootRoller.GetItemStat(item, stat) <= 0f) return "The item has no " + StatSheet.Label(stat);
                    StatType? free = LockedStat(item);
                    if (free.HasValue && free.Value == stat) return StatSheet.Label(stat) + " is the item's main stat and can't be rerolled";
                    // Null only when at least one other stat could take the points.
                    return RerollOutcomes(item, stat).Count == 0 ? "No other stat fits" : null;
                case "raise":
                    // Epic and higher stop here with the upgrade message, before the named-item
                    // check.
                    if (r > MaxCraftedRarity) return UpgradeLocked;
                    if (NamedItems.IsNamed(item)) return "A named item's stats are fixed";
                    if (r == Rarity.Rare) return "Rare gear can't be raised further: Epics only drop";
                    // Only Uncommon gear passes, and only when some stat could be added at Rare.
                    return r == Rarity.Uncommon && IsGear(item) ? (RaiseCandidates(item).Count == 0 ? "No stat fits" : null) : "Only Uncommon gear can be raised to Rare";
            }
            // Any op other than "salvage", "reroll" or "raise" lands here.
            return "Unknown action";
        }

        /// <summary>The checks every reforge starts with: the item in the bags, the tool, then
        /// whether the item belongs to the player at all.</summary>
        internal static string CommonChecks(Player p, ItemDrop.ItemData item, bool checkStation, ProfessionTools.Tool tool, string verb)
        {
            if (!Enabled) return "Salvage and reforging are off on this server";
            if (p == null || item == null) return "No item";
            if (!p.GetInventory().ContainsItem(item)) return "The item must be in your bags";
            // The tool check runs only when checkStation is set and the item has a tool.
            // ProfessionTools.Problem gives the reason for a refusal.
            if (checkStation && tool != null) { string why = ProfessionTools.Problem(p, tool, verb); if (why != null) return why; }
            // Binding is compared by player name.
            if (Binding.IsSoulbound(item) && !Binding.IsBoundTo(item, p.GetPlayerName())) return "Soulbound to someone else";
            return null;
        }

        /// <summary>
        /// Counts by the shared name token with quality -1, so every quality is counted, along with
        /// any other prefab that shares the same name. A prefab unknown to the object database
        /// counts as 0.
        /// </summary>
        private static int Have(Player p, string prefab)
        {
            GameObject g = ObjectDB.instance.GetItemPrefab(prefab);
            return g == null ? 0 : p.GetInventory().CountItems(g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true);
        }

        /// <summary>How many of a prefab the player carries; 0 without a player.</summary>
        public static int CountOf(Player p, string prefab) { return p == null ? 0 : Have(p, prefab); }

        /// <summary>
        /// Removes a single item of the prefab if the player has one. It returns false when the
        /// object database, the prefab or the player is missing, or the player has none.
        /// </summary>
        public static bool TakeOne(Player p, string prefab)
        {
            GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (g == null || p == null) return false;
            string name = g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            if (p.GetInventory().CountItems(name, -1, true) <= 0) return false;
            p.GetInventory().RemoveItem(name, 1, -1, true);
            return true;
        }

        /// <summary>
        /// Lists each shortfall, items first and then gold. Needing 3 of an item while holding 1
        /// adds "2 &lt;item name&gt;". Null when everything is covered.
        /// </summary>
        public static string Missing(Player p, ReforgeCost cost)
        {
            List<string> lacking = new List<string>();
            foreach (KeyValuePair<string, int> kv in cost.Items)
            {
                int have = Have(p, kv.Key);
                if (have < kv.Value) lacking.Add((kv.Value - have) + " " + ItemName(kv.Key));
            }
            if (Gold.Get(p) < cost.Gold)
                lacking.Add(Economy.Format(cost.Gold - Gold.Get(p), false));
            return lacking.Count == 0 ? null : "Missing " + string.Join(", ", lacking.ToArray());
        }

        /// <summary>
        /// Takes nothing unless the full cost is already covered. Gold is spent before any item is
        /// removed, so a failed gold spend leaves the items in place.
        /// </summary>
        internal static bool Pay(Player p, ReforgeCost cost)
        {
            if (Missing(p, cost) != null) return false;
            if (cost.Gold > 0 && !Gold.TrySpend(p, cost.Gold)) return false;
            EconomyTelemetry.Count("reforge", cost.Gold);
            // Items are removed by shared name, the same way Have counted them.
            foreach (KeyValuePair<string, int> kv in cost.Items)
                p.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(kv.Key).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, kv.Value, -1, true);
            return true;
        }

        /// <summary>
        /// (Gold + GoldPerItemLevel * item level) * multiplier, rounded. Gold 100, 5 per level,
        /// item level 20 and multiplier 1.5 give (100 + 100) * 1.5 = 300.
        /// </summary>
        private static long GoldFor(Price price, ItemDrop.ItemData item, float multiplier = 1f)
        {
            return (long)Mathf.Round((price.Gold + price.GoldPerItemLevel * LootRoller.ItemLevel(item)) * multiplier);
        }

        internal static void Changed(Player p, ItemDrop.ItemData item)
        {
            // Invokes the inventory's Changed method with an argument for each parameter: its
            // default value if it has one, otherwise zero for value types and null for the rest.
            // The stat cache is then invalidated, so the changed stats are recalculated.
            InventoryChanged?.Invoke(p.GetInventory(), InventoryChanged.GetParameters().Select(x => x.HasDefaultValue ? x.DefaultValue : (x.ParameterType.IsValueType ? Activator.CreateInstance(x.ParameterType) : null)).ToArray());
            StatCalculator.Invalidate();
        }

        /// <summary>
        /// Every stat index from 0 to StatSheet.Count - 1 whose value on the item is above zero.
        /// </summary>
        public static List<StatType> StatsOn(ItemDrop.ItemData item)
        {
            List<StatType> r = new List<StatType>();
            for (int s = 0; s < StatSheet.Count; s++)
                if (LootRoller.GetItemStat(item, (StatType)s) > 0f) r.Add((StatType)s);
            return r;
        }

        /// <summary>The stat a reroll leaves alone: a non-melee item's main damage stat when it
        /// carries it, otherwise Stamina when present.</summary>
        public static StatType? LockedStat(ItemDrop.ItemData item)
        {
            // A melee item never locks its damage stat. Non-melee roles lock their damage main
            // stat if present. Otherwise Stamina is locked if the item carries it, and null means
            // nothing is locked.
            ItemRole role = ItemRoles.RoleOf(item);
            if (role != ItemRole.Melee)
            {
                StatType main = ItemRoles.MainStat(role, StatFocus.Damage);
                if (LootRoller.GetItemStat(item, main) > 0f) return main;
            }
            return LootRoller.GetItemStat(item, StatType.Stamina) > 0f ? StatType.Stamina : null;
        }

        /// <summary>A stat's points: what its current value carries, kept as points rather
        /// than as the value they bought. The receipt a reforge leaves wins when its stat is still
        /// this one.</summary>
        public static float Points(ItemDrop.ItemData item, StatType s)
        {
            float now = LootRoller.GetItemStat(item, s);
            string receipt;
            if (item.m_customData.TryGetValue(KeyReforged, out receipt))
            {
                string[] parts = receipt.Split('|');
                float pts;
                // With 25 points at cost 2, floor(12.5) = 12. If the item shows 12, the result is
                // 25 rather than 24, so the leftover point carries over to the next reroll.
                if (parts.Length == 2 && parts[0] == s.ToString()
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pts)
                    && Mathf.Approximately(now, Mathf.Max(1f, Mathf.Floor(pts / LootRoller.StatCost(s) + 0.0001f))))
                    return pts;
            }
            return now * LootRoller.StatCost(s);
        }

        /// <summary>The stats a reroll could land on: the item's extended pool minus what it has,
        /// each at the largest whole value its points can buy at its own price, within the stat's cap.
        /// Empty means the reroll is refused and not paid for.</summary>
        public static List<KeyValuePair<StatType, int>> RerollOutcomes(ItemDrop.ItemData item, StatType stat)
        {
            List<KeyValuePair<StatType, int>> outs = new List<KeyValuePair<StatType, int>>();
            // Returns empty when the item does not carry the stat, so there are no points to move.
            if (LootRoller.GetItemStat(item, stat) <= 0f) return outs;
            float points = Points(item, stat);
            List<StatType> onThe = StatsOn(item);
            foreach (StatType s in LootRoller.ExtendedPool(item))
            {
                if (s == stat || onThe.Contains(s)) continue;
                // With 25 points, a stat of cost 3 gets 8 (or 6 under a cap of 6), and a stat of
                // cost 30 gets 0 and is dropped. The 0.0001 keeps a float sum like 7.99999 from
                // flooring to 7.
                int value = Mathf.Min(Mathf.FloorToInt(points / LootRoller.StatCost(s) + 0.0001f),
                    (int)Mathf.Min(1000000f, LootRoller.StatCap(s, LootRoller.Budget(LootRoller.ItemLevel(item), item))));
                if (value >= 1) outs.Add(new KeyValuePair<StatType, int>(s, value));
            }
            return outs;
        }

        /// <summary>
        /// Uses the local player's workshop discount. The overload below takes any discount.
        /// </summary>
        public static ReforgeCost RerollCost(ItemDrop.ItemData item) { return RerollCost(item, GuildHalls.WorkshopDiscount(Player.m_localPlayer)); }
        /// <summary>
        /// Gold multiplier = min(RepeatGoldMax, 1 + RepeatGold * prior rerolls) * (1 - discount).
        /// Two prior rerolls at 0.5 with a 10% discount give 2 * 0.9 = 1.8.
        /// </summary>
        public static ReforgeCost RerollCost(ItemDrop.ItemData item, float discount)
        {
            ReforgeCost cost = new ReforgeCost();
            Price price;
            // A rarity without a reroll price gets an empty cost: no gold and no items.
            if (!Reroll.TryGetValue(LootRoller.GetRarity(item), out price)) return cost;
            int prior = Mathf.RoundToInt(LootRoller.GetStat(item, KeyRerolls));
            cost.Gold = GoldFor(price, item, Mathf.Min(RepeatGoldMax, 1f + RepeatGold * prior) * (1f - discount));
            // The "catalyst" entry becomes the stone of the item's profession.
            cost.Items.AddRange(price.Items.Select(kv => new KeyValuePair<string, int>(Resolve(kv.Key, item), kv.Value)));
            return cost;
        }

        /// <summary>
        /// The ItemRule reroll gates, wrapped by the common checks and followed by the rarity's
        /// skill requirement. The cost is checked last, only when checkCost is set.
        /// </summary>
        public static string CanReroll(Player p, ItemDrop.ItemData item, StatType stat, bool checkStation = true, bool checkCost = true)
        {
            string why = CommonChecks(p, item, checkStation, ProfessionTools.ForSalvageOrReforge(item), "reforge this");
            if (why != null) return why;
            Rarity rarity = LootRoller.GetRarity(item);
            if (rarity == Rarity.Legendary) return "A legendary's stats are fixed";
            if (NamedItems.IsNamed(item)) return "A named item's stats are fixed";
            if (!IsGear(item) || rarity == Rarity.Normal || !Reroll.ContainsKey(rarity)) return "Only Uncommon, Rare and Epic gear can be reforged";
            if (LootRoller.GetItemStat(item, stat) <= 0f) return "The item has no " + StatSheet.Label(stat);
            StatType? free = LockedStat(item);
            if (free.HasValue && free.Value == stat) return StatSheet.Label(stat) + " is the item's main stat and can't be rerolled";
            if (RerollOutcomes(item, stat).Count == 0) return "No other stat fits";
            string profession = NeedProfession(p, item, Reroll[rarity].Skill);
            if (profession != null) return profession;
            return checkCost ? Missing(p, RerollCost(item)) : null;
        }

        /// <summary>
        /// On any refusal, result stays the requested stat and the reason is returned. On success,
        /// result is the new stat.
        /// </summary>
        public static string DoReroll(Player p, ItemDrop.ItemData item, StatType stat, out StatType result, bool checkStation = true)
        {
            result = stat;
            string why = CanReroll(p, item, stat, checkStation);
            if (why != null) return why;
            // A second outcomes check, before any payment is taken.
            if (RerollOutcomes(item, stat).Count == 0) return "No other stat fits";
            if (!Pay(p, RerollCost(item))) return "Could not pay";
            // Applied only after payment succeeds. A reroll then grants profession skill at
            // multiplier 1.
            result = ApplyReroll(item, stat);
            Gain(p, item, 1f);
            Changed(p, item);
            return null;
        }

        /// <summary>Drops the rerolled stat and puts its points on one of the free stats at that stat's own worth.</summary>
        public static StatType ApplyReroll(ItemDrop.ItemData item, StatType stat)
        {
            List<KeyValuePair<StatType, int>> outcomes = RerollOutcomes(item, stat);
            if (outcomes.Count == 0) return stat;
            // Points are read before the old stat key is removed, since Points reads that stat's
            // current value.
            float points = Points(item, stat);
            // weighted the way the loot rolls pick their stats, not uniform
            KeyValuePair<StatType, int> picked = LootRoller.PickStat(outcomes, o => o.Key);
            // The old stat is removed and the new one written at its whole value, with a receipt
            // of the exact points to three decimals and the reroll count raised by 1. Each receipt
            // replaces the previous one.
            item.m_customData.Remove("ValheimMMO.Stat." + stat);
            item.m_customData["ValheimMMO.Stat." + picked.Key] = picked.Value.ToString(CultureInfo.InvariantCulture);
            item.m_customData[KeyReforged] = picked.Key + "|" + points.ToString("0.###", CultureInfo.InvariantCulture);
            item.m_customData[KeyRerolls] = (Mathf.RoundToInt(LootRoller.GetStat(item, KeyRerolls)) + 1).ToString(CultureInfo.InvariantCulture);
            return picked.Key;
        }

        public static ReforgeCost RaiseCost(ItemDrop.ItemData item) { return RaiseCost(item, GuildHalls.WorkshopDiscount(Player.m_localPlayer)); }
        /// <summary>
        /// A raise costs the flat Raise price with the discount. Unlike rerolls, earlier actions do
        /// not raise it.
        /// </summary>
        public static ReforgeCost RaiseCost(ItemDrop.ItemData item, float discount)
        {
            ReforgeCost cost = new ReforgeCost { Gold = GoldFor(Raise, item, 1f - discount) };
            cost.Items.AddRange(Raise.Items.Select(kv => new KeyValuePair<string, int>(Resolve(kv.Key, item), kv.Value)));
            return cost;
        }

        /// <summary>
        /// Only the literal name "catalyst" is resolved: to the item profession's catalyst, or to
        /// "MMO_RoughGem" when the profession has none. Other names pass through unchanged.
        /// </summary>
        private static string Resolve(string item, ItemDrop.ItemData forItem)
        {
            if (item == "catalyst")
            {
                string stone;
                return Crafting.Catalyst.TryGetValue(ProfessionOf(forItem), out stone) ? stone : "MMO_RoughGem";
            }
            return item;
        }

        /// <summary>
        /// Checks run in order: common checks, rarity above the crafted maximum, named item,
        /// already Rare, then Uncommon gear. The skill requirement comes next, and the cost only
        /// when checkCost is set.
        /// </summary>
        public static string CanRaise(Player p, ItemDrop.ItemData item, bool checkStation = true, bool checkCost = true)
        {
            string why = CommonChecks(p, item, checkStation, ProfessionTools.ForSalvageOrReforge(item), "reforge this");
            if (why != null) return why;
            Rarity rarity = LootRoller.GetRarity(item);
            if (rarity > MaxCraftedRarity) return UpgradeLocked;
            if (NamedItems.IsNamed(item)) return "A named item's stats are fixed";
            if (rarity == Rarity.Rare) return "Rare gear can't be raised further: Epics only drop";
            if (rarity != Rarity.Uncommon || !IsGear(item)) return "Only Uncommon gear can be raised to Rare";
            string profession = NeedProfession(p, item, Raise.Skill);
            if (profession != null) return profession;
            return checkCost ? Missing(p, RaiseCost(item)) : null;
        }

        public static List<StatType> RaiseCandidates(ItemDrop.ItemData item)
        {
            List<StatType> onThe = StatsOn(item);
            // the stats it would roll at Rare with the item's own tier and bonus, any of which it could then take
            float rareBudget = LootRoller.Budget(StatLevel(item, Rarity.Rare), item);
            // A stat qualifies when 0.6 * 0.35 = 0.21 of the Rare budget buys at least one point
            // of it. With a budget of 100, stats costing up to 21 qualify. Stats the item already
            // carries are excluded.
            return LootRoller.ExtendedPool(item).Where(s => !onThe.Contains(s) && rareBudget * 0.6f * 0.35f / LootRoller.StatCost(s) >= 1f).ToList();
        }

        /// <summary>
        /// added holds Stamina only as a placeholder when the raise is refused. On success it is
        /// the newly added stat.
        /// </summary>
        public static string DoRaise(Player p, ItemDrop.ItemData item, out StatType added, bool checkStation = true)
        {
            added = StatType.Stamina;
            string why = CanRaise(p, item, checkStation);
            if (why != null) return why;
            List<StatType> cand = RaiseCandidates(item);
            if (cand.Count == 0) return "No stat fits";
            if (!Pay(p, RaiseCost(item))) return "Could not pay";
            added = ApplyRaise(item, cand);
            // A raise grants twice the skill of a reroll, after payment and the rewrite.
            Gain(p, item, 2f);
            Changed(p, item);
            return null;
        }

        /// <summary>The Rare budget is spent 40% by the main stat, the rest split between the carried
        /// stats (by their points) and the new one.</summary>
        public static StatType ApplyRaise(ItemDrop.ItemData item, List<StatType> candidates)
        {
            // The stat level is computed as if the item were already Rare, keeping its own tier
            // and bonus.
            float rareBudget = LootRoller.Budget(StatLevel(item, Rarity.Rare), item);
            StatType? main = LockedStat(item);
            // The carried stats are every stat on the item except the locked main stat.
            List<StatType> carried = StatsOn(item).Where(s => !(main.HasValue && s == main.Value)).ToList();
            float mainShare = main.HasValue ? 0.4f : 0f;
            float carriedPool = 1f - mainShare;
            // an elemental weapon's conversion has to stay ahead of the stats it trades away,
            // or the shift would stop making the weapon do its element
            if (item.m_customData.ContainsKey("ValheimMMO.Elem")) carriedPool = Mathf.Max(0f, carriedPool - 0.15f);
            // Carried stats keep 55 to 65% of the pool between them, and the new stat gets the
            // rest.
            float mainKeeps = UnityEngine.Random.Range(0.55f, 0.65f);
            float totalPoints = carried.Sum(s => Points(item, s));
            Dictionary<StatType, float> shares = new Dictionary<StatType, float>();
            if (main.HasValue) shares[main.Value] = mainShare;
            // Example: main share 0.4, pool 0.6, keep 0.6, carried stats with 30 and 10 points.
            // They get 0.6 * 0.6 * 0.75 = 0.27 and 0.09, the new stat gets 0.6 * 0.4 = 0.24, and
            // the shares sum to 1. With zero total points, the carried stats split their part
            // evenly.
            foreach (StatType s in carried) shares[s] = carriedPool * mainKeeps * (totalPoints > 0f ? Points(item, s) / totalPoints : 1f / carried.Count);
            StatType newStat = LootRoller.PickStat(candidates, s => s);
            // An item with no carried stats gives the whole pool to the new stat.
            shares[newStat] = carriedPool * (carried.Count > 0 ? (1f - mainKeeps) : 1f);
            // Every existing stat key is removed, the main stat included, before the shares are
            // written back.
            foreach (StatType s in StatsOn(item)) item.m_customData.Remove("ValheimMMO.Stat." + s);
            foreach (KeyValuePair<StatType, float> sv in shares)
            {
                // Each stat becomes max(1, floor(budget * share / cost)), capped at its stat cap.
                // A budget of 100, a share of 0.24 and a cost of 2 give 12.
                float value = Mathf.Min(Mathf.Max(1f, Mathf.Floor(rareBudget * sv.Value / LootRoller.StatCost(sv.Key) + 0.0001f)), LootRoller.StatCap(sv.Key, rareBudget));
                item.m_customData["ValheimMMO.Stat." + sv.Key] = value.ToString(CultureInfo.InvariantCulture);
            }
            // The receipt is removed because every value is rebuilt from the Rare budget. The
            // rarity is stored as Rare's number and the raised flag is set.
            item.m_customData.Remove(KeyReforged);
            item.m_customData["ValheimMMO.Rarity"] = ((int)Rarity.Rare).ToString();
            item.m_customData[KeyRaised] = "1";
            Gems.OnRaise(item);
            return newStat;
        }

        /// <summary>One piece's yield: the rarity's essences, the endgame bonus for endgame Epics,
        /// the disenchanter's Dust and a share of the recipe's recoverable resources.</summary>
        public static List<KeyValuePair<string, int>> SalvageYield(ItemDrop.ItemData item, Player disenchanter = null) { return SalvageYield(item, Enchants.DustFrom(disenchanter, item)); }
        /// <summary>
        /// Yields are merged by prefab through the local Add, which skips empty names, counts of
        /// zero or less, and prefabs unknown to the object database.
        /// </summary>
        public static List<KeyValuePair<string, int>> SalvageYield(ItemDrop.ItemData item, int dust)
        {
            Dictionary<string, int> y = new Dictionary<string, int>();
            void Add(string prefab, int n)
            {
                if (string.IsNullOrEmpty(prefab) || n <= 0 || ObjectDB.instance.GetItemPrefab(prefab) == null) return;
                y[prefab] = (y.TryGetValue(prefab, out int o) ? o : 0) + n;
            }

            Rarity r = LootRoller.GetRarity(item);
            int tier = Tier(item);
            List<Amount> rarityYield;
            if (Yields.TryGetValue(r, out rarityYield))
                foreach (Amount a in rarityYield) Add(a.Item, Mathf.FloorToInt(a.Base + a.PerTier * tier + 0.0001f));
            // The endgame bonus is added only for Epic items that count as endgame, using the same
            // formula.
            if (r == Rarity.Epic && Durability.IsEndgame(item))
                foreach (Amount a in EndgameBonus) Add(a.Item, Mathf.FloorToInt(a.Base + a.PerTier * tier + 0.0001f));
            if (Dust != null) Add(Dust.Prefab, dust);

            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            // Only resources marked recoverable, and not upgrade-only, are returned.
            if (recipe != null && recipe.m_resources != null)
                foreach (Piece.Requirement req in recipe.m_resources)
                    if (req.m_resItem != null && req.m_recover && !req.m_upgraderResource)
                    {
                        int amount = 0;
                        // A resource's amounts are summed over quality levels 1 to max(1, quality)
                        // and then multiplied by MaterialShare. Four per level at quality 3 gives
                        // 12, and at share 0.5 returns 6.
                        for (int lv = 1; lv <= Mathf.Max(1, item.m_quality); lv++) amount += req.GetAmount(lv);
                        Add(req.m_resItem.gameObject.name, Mathf.FloorToInt(amount * MaterialShare));
                    }

            return y.ToList();
        }

        /// <summary>
        /// The salvage gates are the common checks, then not legendary, then gear with a rarity
        /// that has a yield. A worn item is refused last.
        /// </summary>
        public static string CanSalvage(Player p, ItemDrop.ItemData item, bool checkStation = true)
        {
            string why = CommonChecks(p, item, checkStation, ProfessionTools.ForSalvageOrReforge(item), "salvage this");
            if (why != null) return why;
            Rarity rarity = LootRoller.GetRarity(item);
            if (rarity == Rarity.Legendary) return "Legendaries can't be salvaged";
            if (!IsGear(item) || rarity == Rarity.Normal || !Yields.ContainsKey(rarity)) return "Only Uncommon, Rare and Epic gear can be salvaged";
            return IsWorn(item) ? "Take it off first" : null;
        }

        /// <summary>
        /// gave starts empty, so a refusal returns an empty list along with the reason.
        /// </summary>
        public static string DoSalvage(Player p, ItemDrop.ItemData item, out List<KeyValuePair<string, int>> gave, bool checkStation = true)
        {
            gave = new List<KeyValuePair<string, int>>();
            string why = CanSalvage(p, item, checkStation);
            if (why != null) return why;
            // Passing the player selects the overload that works out the player's dust through
            // Enchants.DustFrom.
            gave = SalvageYield(item, p);
            List<Amount> mainYield;
            // When the player's extra-essence chance beats a random value in 0..1, the first line
            // of the rarity's yield gains one more, provided that line names a known prefab.
            if (Yields.TryGetValue(LootRoller.GetRarity(item), out mainYield) && mainYield.Count > 0 && !string.IsNullOrEmpty(mainYield[0].Item) && ObjectDB.instance.GetItemPrefab(mainYield[0].Item) != null && Enchants.ExtraEssenceChance(p) > UnityEngine.Random.value)
            {
                // The extra essence is added to the matching entry, or appended as a new entry of
                // 1.
                int at = gave.FindIndex(g => g.Key == mainYield[0].Item);
                if (at >= 0) gave[at] = new KeyValuePair<string, int>(gave[at].Key, gave[at].Value + 1);
                else gave.Add(new KeyValuePair<string, int>(mainYield[0].Item, 1));
            }
            // The name, profession, transmog state and stack size are taken before removal,
            // because later steps still need them after the item is gone.
            string name = ItemCodec.DisplayName(item);
            CraftProfession prof = ProfessionOf(item);
            bool shown = Cosmetics.Transmog.BeforeLeave(p, item);
            int stack = item.m_stack;
            p.GetInventory().RemoveItem(item);
            // Each yield is added in chunks of its stack size. A chunk that does not fit is
            // dropped just in front of and above the player. For example, 120 with a stack size of
            // 50 goes in as 50, 50 and 20.
            foreach (KeyValuePair<string, int> g in gave)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(g.Key);
                int left = g.Value;
                int max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                while (left > 0)
                {
                    // Max(1, ...) keeps a stack size of 0 from looping forever.
                    int n = Mathf.Min(left, Mathf.Max(1, max));
                    if (!p.GetInventory().AddItem(prefab, n))
                        ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), n, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                    left -= n;
                }
            }
            if (shown) Cosmetics.Transmog.Left(p, item, stack, "salvaged");
            // The item's profession always gains skill. Enchanting gains as well, unless it is
            // already the item's profession, in which case it gains only once.
            ProfessionSkill.SkillUp(p, prof.ToString(), ProfessionData.GearSkill(item, Tier(item)));
            // Enchanting also levels on every breakdown of gear from another profession
            if (prof != CraftProfession.Enchanting)
                ProfessionSkill.SkillUp(p, CraftProfession.Enchanting.ToString(),
                    ProfessionData.DisenchantSkill(Tier(item), LootRoller.GetRarity(item)));
            // Stats are recalculated after the item is gone and the log line is written.
            StatCalculator.Invalidate();
            Plugin.Log.LogInfo("Salvage: " + p.GetPlayerName() + " salvaged " + name + " into " + string.Join(", ", gave.Select(g => g.Value + " " + g.Key).ToArray()));
            return null;
        }

        /// <summary>
        /// Skill gain for the item's profession, scaled by multiplier: 1 for a reroll and 2 for a
        /// raise.
        /// </summary>
        private static void Gain(Player p, ItemDrop.ItemData item, float multiplier)
        {
            string name = ProfessionOf(item).ToString();
            ProfessionSkill.SkillUp(p, name, ProfessionData.GearSkill(item, Tier(item)), multiplier);
        }

        /// <summary>
        /// The most stats an item of this rarity may carry.
        /// </summary>
        public static int MaxStats(Rarity r) { return StatCount.MaxStats((int)r); }

        /// <summary>The save check for item integrity: an item must carry stats some roll, raid or
        /// reforge could have made -- the stats its slot and rarity allow, a known rarity, a bonus
        /// within the limit, and no more than the budget its item level grants (with 1.5 points a
        /// stat of slack). Null when the stats are possible; otherwise the reason.</summary>
        public static string BudgetProblem(ItemDrop.ItemData item, bool legacySlots = false)
        {
            // No item means no problem. The checks below return their first failure in order:
            // slot, quiver load, stat values, armor and cosmetic limits, rarity and count,
            // per-stat rules, bonus, resistance share, element, budget, then enchants, effects and
            // gems.
            if (item == null) return null;
            ArmorPieces.Def piece = ArmorPieces.Resolve(item);
            string cslot;
            // An armor piece whose stored jewelry slot names a different slot than the piece's own
            // is refused.
            if (piece != null && item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out cslot) && cslot != piece.Slot.ToString())
                return "a " + piece.Slot.ToString().ToLowerInvariant() + " piece worn in the " + cslot + " slot";
            bool quiver = Quivers.IsQuiver(item);
            string qproblem = Quivers.LoadProblem(item);
            if (qproblem != null) return qproblem;
            string slot;
            // The stored "Quiver" slot must hold a quiver, and a quiver must be in the "Quiver"
            // slot.
            if (item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out slot) && (slot == "Quiver") != quiver)
                return quiver ? "a quiver worn in the " + slot + " slot" : "something other than a quiver in the Quiver slot";
            List<StatType> stats = new List<StatType>();
            float cost = 0f;
            float wcost = 0f;  // worst-case cost: 1.5 points a stat
            // Each stored stat must parse as a finite number of zero or more; zero counts as
            // absent. cost adds each value times its stat cost, and wcost adds 1.5 times the stat
            // cost as slack.
            for (int i = 0; i < StatSheet.Count; i++)
            {
                StatType s = (StatType)i;
                string custom;
                if (item.m_customData.TryGetValue("ValheimMMO.Stat." + s, out custom))
                {
                    float v;
                    if (!float.TryParse(custom, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return "unreadable " + s + " '" + custom + "'";
                    if (v <= 0f) continue;
                    stats.Add(s);
                    cost += v * LootRoller.StatCost(s);
                    wcost += 1.5f * LootRoller.StatCost(s);
                }
            }
            // an armor piece carries no caster stat: spell crit, spell hit, school damage,
            // or Spirit unless it is a Hall piece; movement speed only on boots
            if (piece != null)
            {
                // Hall pieces may carry Spirit. The other caster stats are refused on every armor
                // piece.
                bool hallMail = ItemRoles.RoleOf(item) == ItemRole.Hall;
                if (stats.Any(x => x == StatType.SpellCrit || x == StatType.SpellHit || (x == StatType.Spirit && !hallMail) || StatSheet.IsSchoolDamage(x)))
                    return "a caster stat on a shoulder pad, boots, gloves or bracers";
                if (piece.Slot != PieceSlot.Feet && stats.Contains(StatType.MoveSpeed))
                    return "movement speed on armor pieces other than boots";
            }
            // a cosmetic is skin: no stats of any kind
            if (stats.Count > 0 && Cosmetics.CosmeticSlots.Is(item)) return "stats on a cosmetic (shirts and tabards never carry stats)";
            // a quiver rolls Agility and its own stat list only
            if (quiver && stats.Any(x => x != StatType.Agility && System.Array.IndexOf(Quivers.Stats, x) < 0))
                return "a stat a quiver can't roll (Agility, Critical Strike, Haste, Hit, Movement only)";
            // An item without stats may not carry an element. Otherwise it only has to pass the
            // enchant, effect and gem checks.
            if (stats.Count == 0)
                return item.m_customData.ContainsKey("ValheimMMO.Elem") ? "element on an item without stats" : Enchants.Problem(item) ?? ItemEffects.Problem(item) ?? Gems.Problem(item);
            if (!LootRoller.HasRarity(item)) return "stats on an item without a rarity";
            string rarityText;
            int rarityValue;
            // A missing or unparsable rarity becomes -1, which the next line refuses along with
            // anything above Legendary.
            int rarityIndex = item.m_customData.TryGetValue("ValheimMMO.Rarity", out rarityText) && int.TryParse(rarityText, out rarityValue) ? rarityValue : -1;
            if (rarityIndex < 0 || rarityIndex > (int)Rarity.Legendary) return "unknown rarity '" + rarityText + "'";
            Rarity rarity = (Rarity)rarityIndex;
            // The stat count for the rarity, with an extra caster roll allowed where the item's
            // role grants one.
            string statProblem = StatCount.Problem(rarityIndex, item.m_customData, ItemRoles.HasExtraCasterRoll(item));
            if (statProblem != null) return statProblem;
            if (stats.Contains(StatType.Guard) && !LootRoller.CanRollGuard(item)) return "Guard on an item that can't roll it";
            if (stats.Contains(StatType.ArmorPct) && !LootRoller.CanRollArmorPct(item)) return "+% Armor on an item that can't roll it";
            // one resistance per item, and only where the item can roll one
            if (stats.Any(StatSheet.IsResistance) && !LootRoller.CanRollResist(item)) return "a resistance on an item that can't roll it";
            if (stats.Count(StatSheet.IsResistance) > 1) return "more than one resistance on one piece";
            // +% Armor is capped at 3 on one piece
            if (stats.Contains(StatType.ArmorPct) && LootRoller.GetItemStat(item, StatType.ArmorPct) > 3.01f)
                return "+" + LootRoller.GetItemStat(item, StatType.ArmorPct).ToString("0.#") + "% Armor on one piece (at most 3%)";
            // The bonus must lie in 0 through MaxItemLevelBonus.
            float hitch = LootRoller.GetStat(item, "ValheimMMO.ItemLevelBonus");
            if (hitch < 0f || hitch > MaxItemLevelBonus) return "item level bonus " + hitch;
            // The same level formula as StatLevel, except that the stored bonus counts for every
            // rarity here.
            int level = Zones.ItemLevelForTier(Tier(item)) + 2 * rarityIndex + Mathf.RoundToInt(hitch);
            float budget = LootRoller.Budget(level, item);
            // legacy saves are measured against the older slot shares; jewelry and armor pieces keep the current ones
            float? oldShare = SlotShares.OldOf(item.m_shared.m_itemType);
            // For legacy saves of other item types, the budget is scaled by old share / current
            // share. If there is no current share, the factor is 1.
            if (legacySlots && oldShare.HasValue && !Jewelry.IsJewelry(item) && !ArmorPieces.IsPiece(item))
                budget *= oldShare.Value / (SlotShares.Of(item.m_shared.m_itemType) ?? oldShare.Value);
            foreach (StatType s in stats.Where(StatSheet.IsResistance))
            {
                // the resistance share is checked with the same 1.03 slack the budget gets below, so
                // the float read back through the save's text cannot bounce a legal piece off it
                if (LootRoller.GetItemStat(item, s) * LootRoller.StatCost(s) > budget * 0.05f * 1.03f + 1.5f * LootRoller.StatCost(s) + 0.5f)
                    return s + " " + LootRoller.GetItemStat(item, s).ToString("0.#") + " on an item level " + level + " " + rarity + " (a resistance holds about 5% of the budget)";
            }
            // a weapon's element spends on the same budget its stats did
            string elementProblem = WeaponElements.Problem(item, budget, out float elementCost);
            if (elementProblem != null) return elementProblem;
            cost += elementCost;
            wcost += elementCost;
            // slack for the text-float read-back of a roll made on this side
            if (cost > budget * 1.03f + wcost + 0.5f) return cost.ToString("0.#") + " stat points on an item level " + level + " " + rarity + " (budget " + budget.ToString("0.#") + ")";
            // Even within budget, the enchant, effect and gem checks can still refuse the item.
            return Enchants.Problem(item) ?? ItemEffects.Problem(item) ?? Gems.Problem(item);
        }

        /// <summary>The item's prefab name followed by its stat, rarity, tier, bonus, enchant, socket
        /// and element fields, ordered by key.</summary>
        public static string Signature(ItemDrop.ItemData item)
        {
            // Starts from the drop prefab name, or the shared name when there is none.
            StringBuilder s = new StringBuilder(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            // The ordinal sort makes identical data give the same string, whatever order the keys
            // were stored in. The "ValheimMMO." prefix is stripped, giving for example
            // "Axe|Rarity=2|Stat.Stamina=5".
            foreach (KeyValuePair<string, string> kv in item.m_customData.Where(k => k.Key.StartsWith("ValheimMMO.Stat.") || k.Key == "ValheimMMO.Rarity" || k.Key == "ValheimMMO.Tier" || k.Key == "ValheimMMO.ItemLevelBonus" || k.Key == "ValheimMMO.Enchant" || k.Key == "ValheimMMO.Sockets" || k.Key == "ValheimMMO.Elem").OrderBy(k => k.Key, System.StringComparer.Ordinal))
                s.Append('|').Append(kv.Key.Replace("ValheimMMO.", "")).Append('=').Append(kv.Value);
            return s.ToString();
        }

        // -------------------------------------------------------- runtime --

        public static void Tick() { ReforgeServer.Tick(); }

        /// <summary>Epic gear is at the top of its own track: no inventory upgrade onto it and none off it.</summary>
        public static bool UpgradeBlocked(ItemDrop.ItemData item)
        {
            // A null item is never blocked.
            return item != null && LootRoller.GetRarity(item) >= Rarity.Epic;
        }

        public static ItemDrop.ItemData SelectedUpgradeItem(InventoryGui gui)
        {
            // Reads the selected recipe entry. The "ItemData" getter is looked up once, from the
            // first entry's runtime type, and cached for later calls.
            object rec = gui != null ? SelectedField.GetValue(gui) : null;
            if (rec == null) return null;
            if (_selectedItemGetter == null) _selectedItemGetter = AccessTools.PropertyGetter(rec.GetType(), "ItemData");
            // If the getter was not found, there is no selected item.
            return _selectedItemGetter?.Invoke(rec, null) as ItemDrop.ItemData;
        }

        private static MethodInfo _selectedItemGetter;
        /// <summary>
        /// The time before which Refuse stays silent.
        /// </summary>
        private static float _nextMessage;

        private static void Refuse(Player p)
        {
            // Shows the refusal at most once every 1.5 seconds, so repeated clicks do not stack
            // messages.
            if (p == null || Time.time < _nextMessage) return;
            _nextMessage = Time.time + 1.5f;
            p.Message(MessageHud.MessageType.Center, UpgradeLocked);
        }

        /// <summary>
        /// Runs after the game rebuilds the recipe panel each time. It disables the craft button,
        /// sets its tooltip, and shows the refusal in the Epic colour, writing the text only when
        /// it differs.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPostfix]
        private static void InventoryGui_UpdateRecipe(InventoryGui __instance)
        {
            if (__instance == null || !UpgradeBlocked(SelectedUpgradeItem(__instance))) return;

            if (__instance.m_craftButton != null)
            {
                __instance.m_craftButton.interactable = false;
                UITooltip tip = __instance.m_craftButton.GetComponent<UITooltip>();
                if (tip != null) tip.m_text = UpgradeLocked;
            }
            if (__instance.m_itemCraftType != null)
            {
                // The craft-type label is shown first in case it is hidden, so the refusal line is
                // visible.
                if (!__instance.m_itemCraftType.gameObject.activeSelf) __instance.m_itemCraftType.gameObject.SetActive(true);
                string line = "<color=" + LootRoller.RarityColor(Rarity.Epic) + ">" + UpgradeLocked + "</color>";
                if (__instance.m_itemCraftType.text != line) __instance.m_itemCraftType.text = line;
            }
        }

        /// <summary>
        /// Runs first among prefixes. Returning false skips the game's craft-button handler for
        /// blocked items and shows the refusal instead.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool InventoryGui_OnCraftPressed(InventoryGui __instance)
        {
            if (!UpgradeBlocked(SelectedUpgradeItem(__instance))) return true;
            Refuse(Player.m_localPlayer);
            return false;
        }

        /// <summary>
        /// A second guard on the item the crafting step itself reads, which refuses an Epic upgrade
        /// even when the button path did not.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool InventoryGui_DoCrafting(InventoryGui __instance, Player player)
        {
            if (!UpgradeBlocked(CraftUpgradeItem(__instance))) return true;
            Refuse(player);
            return false;
        }
    }
}
