/*
 * Loads legendary definitions from JSON text and keeps them in All, with their effects and onUse
 * powers in ByEffect and copies in Specials' extra lists. The JSON comes from an override file
 * beside the plugin when DataFiles allows it, and otherwise from an embedded resource. When
 * vanilla prefabs become available, AddItems clones each definition's base prefab once per tier,
 * rescales its power against vanilla gear of the same type, tints it and records it in ByPrefab.
 * Tick renders the icons once a menu or player exists. Create builds item instances whose
 * customData carries the definition id, tier, serial, rolled stats and binding. DefOf maps an
 * instance back to its definition, and Tick, the Harmony equip prefixes and the tooltip postfix
 * all rely on it. AddItems only runs through the event that Register subscribes, so definitions
 * from a later direct Load call get no prefabs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Legendary items: one named item per class and kind, defined in legendaries.json,
    /// registered at every legendary tier, class-gated and bound on pickup. They equip through the
    /// normal Humanoid path, refused for the wrong class.
    /// Every item carries a serial (customData "LegendarySerial"); a copy bound to its wearer is
    /// claimed once.
    /// </summary>
    [HarmonyPatch]
    public static class Legendaries
    {
        /// <summary>
        /// CustomData key holding the definition id; DefOf reads it before falling back to the
        /// prefab name.
        /// </summary>
        public const string KeyLegendary = "ValheimMMO.Legendary";
        /// <summary>
        /// Written by Create, as an empty string when there is no serial; Tick hands a non-empty
        /// one to LegendaryDrops.Claim once per copy.
        /// </summary>
        public const string KeySerial   = "ValheimMMO.LegendarySerial";
        /// <summary>"player|zone" for whoever recorded the find (tooltip only; not part of the serial).</summary>
        public const string KeyFinder   = "ValheimMMO.LegendaryFinder";
        /// <summary>"1" once the copy bound to this player has been claimed.</summary>
        public const string KeyClaimed  = "ValheimMMO.LegendaryClaimed";
        /// <summary>
        /// PrefabName joins this prefix, the id and the tier: id "frostfang" at tier 5 gives
        /// "MMO_Legendary_frostfang_T5".
        /// </summary>
        public const string PrefabPrefix = "MMO_Legendary_";
        /// <summary>Magic-orange, the game's rarest tooltip colour.</summary>
        public const string Color = "#ff8000";
        /// <summary>The lore line colour for legendaries.</summary>
        public const string LoreColor = "#ffb060";

        /// <summary>
        /// Load clears and refills this list in JSON order and skips entries without an id, a base
        /// or a known class. Get takes the first match, so with duplicate ids the earliest entry
        /// wins.
        /// </summary>
        public static readonly List<Def> All = new List<Def>();
        /// <summary>The tiers every legendary is registered at.</summary>
        public static int[] Tiers = { 4, 5, 6, 7 };
        /// <summary>
        /// Create copies this onto every item as a string; Load replaces it when the JSON has
        /// "itemLevelBonus".
        /// </summary>
        public static int ItemLevelBonus = 6;
        /// <summary>Vanilla tier gear the same slot is compared to (1.00 = on par).</summary>
        public static float PowerOverBest = 1.05f;
        /// <summary>
        /// Filled by AddVariant and keyed by the generated prefab name. Until AddItems has run it
        /// is empty, so DefOfPrefab, JewelryKindOf and DefOf's prefab fallback all return nothing.
        /// </summary>
        private static readonly Dictionary<string, Variant> ByPrefab = new Dictionary<string, Variant>();

        /// <summary>Effects and onUse powers of the legendaries, by id. Values can be referenced in
        /// the text as {name}.</summary>
        private static readonly Dictionary<string, EffectDef> ByEffect = new Dictionary<string, EffectDef>();

        /// <summary>
        /// Text already has its placeholders filled in by ReadEffect; Values keeps the raw numbers
        /// for callers that read them through V.
        /// </summary>
        public class EffectDef
        {
            public string Id;
            public string Name;
            public string Text;
            public float Duration;
            public float Cooldown;
            public readonly Dictionary<string, float> Values = new Dictionary<string, float>();
            /// <summary>
            /// Gives the fallback for an absent key: with Values {"heal": 20}, V("heal", 5) is 20
            /// and V("range", 5) is 5.
            /// </summary>
            public float V(string key, float fallback)
            {
                return Values.TryGetValue(key, out float v) ? v : fallback;
            }
        }

        /// <summary>
        /// One JSON item entry. Stats are weights that Create multiplies by the tier budget, not
        /// final values, and Load drops stat names that don't parse as StatType.
        /// </summary>
        public class Def
        {
            public string Id;
            public string ClassId;
            public string Base;
            public string Kind;              // weapon|shield|chest|legs|helmet|cape|neck|ring|trinket
            public string Name;
            public string Lore;
            public string Tint;
            public float TintStrength = 0.35f;
            public float Glow = 1f;
            /// <summary>
            /// Create replaces ItemRole.Auto with the class's role; a missing or unparsable "role"
            /// leaves the field at the enum's default.
            /// </summary>
            public ItemRole Role;            // tank|support|dps, default by class
            public bool Light;               // a visible glow
            public readonly Dictionary<StatType, float> Stats = new Dictionary<StatType, float>();
            public EffectDef Effect;         // optional unique effect
            public EffectDef OnUse;          // optional onUse power
        }

        /// <summary>
        /// Pairs a registered prefab with its definition and the tier it was built for.
        /// </summary>
        private class Variant { public Def Def; public int Tier; }

        // ------------------------------------------------------------------
        //  Queries
        // ------------------------------------------------------------------

        public static Def Get(string id) => id == null ? null : All.FirstOrDefault(d => d.Id == id);

        /// <summary>
        /// A lazy filter over All, evaluated each time it is enumerated; CreateRandomFor turns it
        /// into a list before picking.
        /// </summary>
        public static IEnumerable<Def> OfClass(string classId) => All.Where(d => d.ClassId == classId);

        /// <summary>The effect or onUse power with this id, or null.</summary>
        public static EffectDef Effect(string id) => id != null && ByEffect.TryGetValue(id, out EffectDef e) ? e : null;

        // ------------------------------------------------------------------
        //  Definitions
        // ------------------------------------------------------------------

        public static void Register(string pluginDir)
        {
            // If reading or parsing throws, the catch below logs it and the subscription after it
            // still happens.
            string json = null;
            // A null plugin directory becomes "", so the override path is then the relative
            // "legendaries.json".
            string path = Path.Combine(pluginDir ?? "", "legendaries.json");
            try
            {
                // The file beside the plugin is read only when DataFiles.UseOverride says so;
                // otherwise the embedded resource is used.
                if (DataFiles.UseOverride(path))
                {
                    json = File.ReadAllText(path);
                }
                else
                {
                    // A missing resource makes GetManifestResourceStream return null, so
                    // StreamReader throws and the catch below logs it.
                    using (Stream stream = typeof(Legendaries).Assembly.GetManifestResourceStream("ValheimMMO.Assets.legendaries.json"))
                    using (var reader = new StreamReader(stream))
                    {
                        json = reader.ReadToEnd();
                    }
                }
                Load(json);
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown. If Load failed after its Clear, All holds only
                // the entries added before the error, and AddItems registers prefabs for just
                // those.
                Plugin.Log.LogError("Legendaries: could not load definitions: " + e.Message);
            }

            // AddItems unsubscribes itself on its first run, so the prefabs are built once.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        public static void Load(string json)
        {
            // The root must be an object with an "items" array. Without "items" the loop below
            // throws, which Register catches and logs.
            JObject root = JObject.Parse(json);

            // Tiers are sorted ascending because ClampTier scans upward and Tiers[0] is taken as
            // the lowest tier. For example, [7, 4, 5] becomes [4, 5, 7]; an empty or missing array
            // keeps the current tiers.
            if (root["tiers"] is JArray ts && ts.Count > 0)
            {
                Tiers = ts.Select(t => (int)t).OrderBy(t => t).ToArray();
            }

            // A missing key keeps the current value, which on a reload is the previous load's
            // value rather than the initializer.
            ItemLevelBonus = (int?)root["itemLevelBonus"] ?? ItemLevelBonus;
            PowerOverBest = (float?)root["powerOverBest"] ?? PowerOverBest;

            // All and ByEffect start over, but the Specials lists are not cleared; only entries
            // whose ids reappear below are replaced.
            All.Clear();
            ByEffect.Clear();
            foreach (JObject jd in root["items"].OfType<JObject>())
            {
                var d = new Def
                {
                    Id = (string)jd["id"],
                    ClassId = (string)jd["class"],
                    Base = (string)jd["base"],
                    Kind = (string)jd["kind"],
                    Name = (string)jd["name"],
                    Lore = (string)jd["lore"] ?? "",
                    Tint = (string)jd["tint"] ?? Color,
                    TintStrength = (float?)jd["tintStrength"] ?? 0.35f,
                    Glow = (float?)jd["glow"] ?? 1f,
                    Light = (bool?)jd["light"] ?? false
                };
                // This overload matches enum names case-sensitively. An empty or unknown role is
                // ignored, leaving Role at its default.
                if (Enum.TryParse((string)jd["role"] ?? "", out ItemRole role))
                {
                    d.Role = role;
                }
                if (jd["stats"] is JObject stats)
                {
                    foreach (var p in stats)
                    {
                        // Unknown stat names are skipped silently, and the match is case-sensitive
                        // here too.
                        if (Enum.TryParse(p.Key, out StatType st))
                        {
                            // A non-numeric stat value makes this cast throw, which aborts the
                            // whole Load.
                            d.Stats[st] = (float)p.Value;
                        }
                    }
                }
                // ReadEffect gives null both for an absent block and for a block without an id.
                d.Effect = ReadEffect(jd["effect"] as JObject);
                d.OnUse = ReadEffect(jd["onUse"] as JObject);

                // Validation runs after the Def has been built, so an entry without an id is
                // logged as "skipping ''".
                if (string.IsNullOrEmpty(d.Id) || string.IsNullOrEmpty(d.Base) || ClassRegistry.Get(d.ClassId) == null)
                {
                    Plugin.Log.LogWarning("Legendaries: skipping '" + d.Id + "' (needs id, base and a known class)");
                    continue;
                }
                All.Add(d);
                if (d.Effect != null)
                {
                    // ByEffect holds effects and onUse powers in one namespace, so the last entry
                    // with a given id, of either kind, wins.
                    ByEffect[d.Effect.Id] = d.Effect;
                    // RemoveAll followed by Add keeps exactly one Specials entry per id across
                    // reloads.
                    Specials.ExtraUniques.RemoveAll(u => u.Id == d.Effect.Id);
                    Specials.ExtraUniques.Add(new Specials.Unique { Id = d.Effect.Id, Name = d.Effect.Name, Text = d.Effect.Text, ClassId = d.ClassId, Legendary = true });
                }
                if (d.OnUse != null)
                {
                    ByEffect[d.OnUse.Id] = d.OnUse;
                    Specials.ExtraOnUses.RemoveAll(u => u.Id == d.OnUse.Id);
                    // The icon is the lowest-tier prefab name, the same variant that RenderIcons
                    // renders.
                    Specials.ExtraOnUses.Add(new Specials.OnUse { Id = d.OnUse.Id, Name = d.OnUse.Name, Text = d.OnUse.Text, Icon = PrefabName(d, Tiers[0]), Duration = d.OnUse.Duration, Cooldown = d.OnUse.Cooldown });
                }
            }
            // Logs a per-class breakdown, e.g. "Legendaries: 3 defined (warrior 2, mage 1)".
            Plugin.Log.LogInfo($"Legendaries: {All.Count} defined ({string.Join(", ", All.GroupBy(d => d.ClassId).Select(g => $"{g.Key} {g.Count()}").ToArray())})");
        }

        /// <summary>Reads an effect/onUse block: its id, name, text template, values (substituted into
        /// {name} placeholders, on top of the built-ins {duration} and {cooldown}) and the two timers.</summary>
        private static EffectDef ReadEffect(JObject o)
        {
            // A null block means the item has no such effect.
            if (o == null)
            {
                return null;
            }
            var e = new EffectDef { Id = (string)o["id"], Name = (string)o["name"], Duration = (float?)o["duration"] ?? 0f, Cooldown = (float?)o["cooldown"] ?? 0f };
            if (o["values"] is JObject values)
            {
                foreach (var p in values)
                {
                    // The values must be numbers; a string here throws and aborts Load.
                    e.Values[p.Key] = (float)p.Value;
                }
            }
            string text = (string)o["text"] ?? "";
            // Named values are substituted first, so a value called "duration" overrides the
            // built-in. For example, "Heals {heal} over {duration}s" with heal 12.5 and Duration 6
            // becomes "Heals 12.5 over 6s". "0.##" rounds to two decimals and drops trailing
            // zeros, so 0.333 prints as 0.33.
            foreach (KeyValuePair<string, float> v in e.Values)
            {
                text = text.Replace("{" + v.Key + "}", v.Value.ToString("0.##", CultureInfo.InvariantCulture));
            }
            text = text
                .Replace("{duration}", e.Duration.ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{cooldown}", e.Cooldown.ToString("0.##", CultureInfo.InvariantCulture));
            e.Text = text;
            // A block without an id is discarded even though its text was built.
            return string.IsNullOrEmpty(e.Id) ? null : e;
        }

        /// <summary>
        /// Every tier variant needs its own prefab name, because ByPrefab and ItemCodec.NewItem
        /// look items up by that name.
        /// </summary>
        public static string PrefabName(Def d, int tier) => PrefabPrefix + d.Id + "_T" + tier;

        /// <summary>
        /// Returns the smallest registered tier at or above the request, or the highest tier if
        /// none is. With {4,5,6,7}, 2 gives 4, 5 gives 5 and 9 gives 7. Tiers must be ascending and
        /// non-empty.
        /// </summary>
        public static int ClampTier(int tier)
        {
            foreach (int t in Tiers)
            {
                if (t >= tier)
                {
                    return t;
                }
            }
            return Tiers[Tiers.Length - 1];
        }

        // ------------------------------------------------------------------
        //  Items
        // ------------------------------------------------------------------

        /// <summary>The legendary behind this item instance, or null.</summary>
        public static Def DefOf(ItemDrop.ItemData item)
        {
            // A null item has no definition.
            if (item == null) return null;
            // The customData id takes precedence. If that id has since left All, Get returns null
            // and the prefab-name fallback is not tried.
            if (item.m_customData.TryGetValue(KeyLegendary, out string id)) return Get(id);
            // This covers instances without the customData key, such as an item made straight from
            // the prefab.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return prefab != null && ByPrefab.TryGetValue(prefab, out Variant v) ? v.Def : null;
        }

        public static Def DefOfPrefab(string prefab)
        {
            return prefab != null && ByPrefab.TryGetValue(prefab, out Variant v) ? v.Def : null;
        }

        public static bool IsLegendary(ItemDrop.ItemData item)
        {
            return DefOf(item) != null;
        }

        /// <summary>
        /// Null for a non-legendary item.
        /// </summary>
        public static string ClassOf(ItemDrop.ItemData item) => DefOf(item)?.ClassId;

        /// <summary>
        /// An unknown class falls back to showing its raw id.
        /// </summary>
        public static string ClassName(string classId) => ClassRegistry.Get(classId)?.Name ?? classId;

        public static string RoleLabel(ItemDrop.ItemData item)
        {
            Def d = DefOf(item);
            // For example, "Warrior item"; null when the item isn't legendary.
            return d == null ? null : ClassName(d.ClassId) + " item";
        }

        /// <summary>
        /// A non-legendary item has no owner and is usable by every class; a legendary needs an
        /// exact class id match.
        /// </summary>
        public static bool CanUse(string classId, ItemDrop.ItemData item)
        {
            string owner = ClassOf(item);
            return owner == null || owner == classId;
        }

        /// <summary>
        /// Looks only at the prefab name, not customData, so it returns None until AddItems has
        /// filled ByPrefab.
        /// </summary>
        public static JewelryKind JewelryKindOf(string prefab)
        {
            if (prefab != null && ByPrefab.TryGetValue(prefab, out Variant v))
            {
                switch (v.Def.Kind)
                {
                    case "neck": return JewelryKind.Neck;
                    case "ring": return JewelryKind.Ring;
                    case "trinket": return JewelryKind.Trinket;
                }
            }
            return JewelryKind.None;
        }

        private static bool IsJewelryKind(string kind) => kind == "neck" || kind == "ring" || kind == "trinket";

        /// <summary>One named item with its stats rolled from the tier's budget, with the shared serial.</summary>
        public static ItemDrop.ItemData Create(Def d, int tier, string serial, string finder = null, string source = null)
        {
            // A null definition gives no item.
            if (d == null) return null;
            // The tier is clamped to a registered one so that the prefab name exists: a request
            // for tier 3 yields the tier 4 variant.
            tier = ClampTier(tier);
            // NewItem gives null when the prefab isn't registered, for example before AddItems or
            // when AddVariant failed for this tier.
            ItemDrop.ItemData item = ItemCodec.NewItem(PrefabName(d, tier), 1, 1);
            if (item == null)
            {
                Plugin.Log.LogWarning("Legendaries: prefab " + PrefabName(d, tier) + " isn't registered");
                return null;
            }
            item.m_customData["ValheimMMO.Rarity"] = 4.ToString(CultureInfo.InvariantCulture);
            item.m_customData["ValheimMMO.Tier"] = tier.ToString(CultureInfo.InvariantCulture);
            item.m_customData["ValheimMMO.ItemLevelBonus"] = ItemLevelBonus.ToString(CultureInfo.InvariantCulture);
            // Auto is resolved here from the class, and the role is stored by enum name.
            item.m_customData["ValheimMMO.Role"] = (d.Role == ItemRole.Auto ? ItemRoles.RoleOfClass(d.ClassId) : d.Role).ToString();
            item.m_customData[KeyLegendary] = d.Id;
            // An empty serial is stored as "", and Tick never claims such a copy.
            item.m_customData[KeySerial] = string.IsNullOrEmpty(serial) ? "" : serial;
            if (!string.IsNullOrEmpty(finder))
            {
                // A null source gives "finder|", and the tooltip then shows no zone.
                item.m_customData[KeyFinder] = finder + "|" + source;
            }
            if (d.Effect != null)
            {
                item.m_customData["ValheimMMO.Unique"] = d.Effect.Id;
            }
            if (d.OnUse != null)
            {
                item.m_customData["ValheimMMO.OnUse"] = d.OnUse.Id;
            }

            // The budget comes from the tier's item level plus 8. Each stat is then round(budget ×
            // weight / cost), at least 1: budget 40, weight 0.5 and cost 2 give 10, while weight
            // 0.01 gives round(0.2) = 0, raised to 1.
            float budget = LootRoller.Budget(Zones.ItemLevelForTier(tier) + 8, item);
            foreach (KeyValuePair<StatType, float> s in d.Stats)
            {
                float value = Mathf.Max(1f, Mathf.Round(budget * s.Value / LootRoller.StatCost(s.Key)));
                // Values are written with the invariant culture, so reading them back doesn't
                // depend on the locale.
                item.m_customData["ValheimMMO.Stat." + s.Key] = value.ToString(CultureInfo.InvariantCulture);
            }
            SlotRebalance.Mark(item);
            // Every legendary made here is set to bind on pickup.
            Binding.Set(item, BindType.Pickup);
            return item;
        }

        /// <summary>A random legendary for a class and tier; null when the class has none.</summary>
        public static ItemDrop.ItemData CreateRandomFor(string classId, int tier, string serial)
        {
            // Random.Range with integers excludes its upper bound, so the index always falls
            // inside the list.
            List<Def> all = OfClass(classId).ToList();
            return all.Count == 0 ? null : Create(all[UnityEngine.Random.Range(0, all.Count)], tier, serial);
        }

        // ------------------------------------------------------------------
        //  Prefabs
        // ------------------------------------------------------------------

        private static void AddItems()
        {
            // Unsubscribing first means a second raise of the event can't register the prefabs
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            int added = 0;
            foreach (Def d in All)
            {
                // One material cache per legendary, so all of its tier variants share the tinted materials.
                var materials = new Dictionary<Material, Material>();
                foreach (int tier in Tiers)
                {
                    // A failing variant is logged and the rest continue. The count is per variant,
                    // so ten legendaries at four tiers give 40.
                    try
                    {
                        if (AddVariant(d, tier, materials))
                        {
                            added++;
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"Legendaries: {d.Id} tier {tier} failed: {e.Message}");
                    }
                }
            }
            // Icons come from rendering a real item, which needs a living scene: on the main menu or
            // in game. Server never has icons.
            _iconsPending = !TestBridge.IsServer;
            // This count includes only the variants whose AddVariant returned true.
            Plugin.Log.LogInfo($"Legendaries: {added} item prefabs registered");
        }

        private static bool AddVariant(Def d, int tier, Dictionary<Material, Material> materials)
        {
            // The base is looked up again for every tier, so a missing base logs one warning per
            // tier.
            GameObject origin = PrefabManager.Instance.GetPrefab(d.Base);
            if (origin == null)
            {
                Plugin.Log.LogWarning("Legendaries: base prefab " + d.Base + " not found for " + d.Id);
                return false;
            }
            string prefab = PrefabName(d, tier);
            // CustomItem clones the base prefab under the generated name, and the edits below
            // apply to that clone's shared data.
            var custom = new CustomItem(prefab, d.Base);
            ItemDrop.ItemData data = custom.ItemDrop.m_itemData;
            ItemDrop.ItemData.SharedData shared = data.m_shared;

            // The display name is set directly as text, not as a localisation token.
            shared.m_name = d.Name;
            // Lore line coloured and in italics.
            shared.m_description = "<color=" + LoreColor + "><i>\"" + d.Lore + "\"</i></color>";
            // A value of 0 and a maximum quality of 1 mean no price and no upgrades. The set
            // fields are cleared so the clone doesn't join the base's armour set.
            shared.m_value = 0;
            shared.m_maxQuality = 1;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            shared.m_teleportable = true;

            // Jewelry kinds skip ScalePower and keep whatever power the base had.
            if (IsJewelryKind(d.Kind))
            {
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;     // a neutral type for jewelry
                shared.m_maxStackSize = 1;
                shared.m_weight = 0.2f;
                shared.m_useDurability = false;                          // jewelry doesn't wear
            }
            else
            {
                // Same type and skill as the base (a bow stays a bow), power raised to this tier at
                // PowerOverBest.
                try
                {
                    // If scaling throws, the clone keeps the base's power and only a warning is
                    // logged.
                    ScalePower(d, tier, data);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Legendaries: power of " + prefab + " kept from " + d.Base + ": " + e.Message);
                }
            }

            // Materials and lights are only built where rendering happens. The material cache is
            // shared by all tiers of this legendary.
            if (!Headless.Is)
            {
                try
                {
                    Recolor(custom.ItemPrefab, d, materials);
                    if (shared.m_armorMaterial != null)
                    {
                        // The worn armour material is tinted through the same cache as the held
                        // model's materials.
                        shared.m_armorMaterial = Tinted(shared.m_armorMaterial, d, materials);
                    }
                    if (d.Light)
                    {
                        AddLight(custom.ItemPrefab, d);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Legendaries: recolor of " + prefab + " failed: " + e.Message);
                }
            }

            // The item is registered even if tinting failed above, since that failure is caught
            // and only logged.
            ItemManager.Instance.AddItem(custom);
            // ByPrefab is filled only after ItemManager accepts the item, and DefOf's prefab
            // fallback depends on it.
            ByPrefab[prefab] = new Variant { Def = d, Tier = tier };

            // Every item here must work for its own class, so warn at startup if it would be useless.
            ClassDef owner = ClassRegistry.Get(d.ClassId);
            // This only warns; the variant stays registered and still counts as added.
            if (owner != null && Proficiency.Check(owner, data, true) == Proficiency.Use.No)
            {
                Plugin.Log.LogWarning($"Legendaries: {owner.Name}s can't use {d.Base} ({d.Id})");
            }
            return true;
        }

        /// <summary>Weapon power = the sum of all damage types at this quality.</summary>
        private static float WeaponPower(ItemDrop.ItemData i, int quality)
        {
            // Power is the sum of the eight combat damage types, so chop and pickaxe damage don't
            // count.
            HitData.DamageTypes d = i.GetDamage(quality, 0f);
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        private enum PowerKind { Weapon, Armor, Shield }

        private static float Power(ItemDrop.ItemData i, PowerKind kind, int quality)
        {
            switch (kind)
            {
                case PowerKind.Armor:
                    // Armour at a quality is base + (quality − 1) × per-level armour. Armour 20
                    // with 2 per level at quality 4 gives 26; quality 1 or below gives the base
                    // alone.
                    return i.m_shared.m_armor + Mathf.Max(0, quality - 1) * i.m_shared.m_armorPerLevel;
                case PowerKind.Shield:
                    // Shields are compared by their block power at the given quality.
                    return i.GetBaseBlockPower(quality);
            }
            // Every other kind, meaning weapons, falls through to damage.
            return WeaponPower(i, quality);
        }

        /// <summary>Scales the cloned base to this legendary's tier at PowerOverBest.</summary>
        private static void ScalePower(Def d, int tier, ItemDrop.ItemData data)
        {
            // Passes PowerOverBest as the factor, so a legendary lands slightly above the best
            // comparable vanilla piece.
            ScaleToBest(tier, data, PowerOverBest);
        }

        /// <summary>Power-target scaling: the cloned base becomes the best vanilla piece of the same
        /// type (and skill, for weapons) at the nearest tier up to `tier` that has one (raised 12% per
        /// tier down), times `factor`.</summary>
        internal static void ScaleToBest(int tier, ItemDrop.ItemData data, float factor)
        {
            ItemDrop.ItemData.SharedData s = data.m_shared;
            // Shields are recognised by item type, weapons by IsWeapon, and everything else is
            // treated as armour.
            PowerKind kind = s.m_itemType == ItemDrop.ItemData.ItemType.Shield ? PowerKind.Shield
                : data.IsWeapon() ? PowerKind.Weapon : PowerKind.Armor;

            // The clone is measured at quality 1, since AddVariant limits its maximum quality to
            // 1.
            float basePower = Power(data, kind, 1);
            float best = 0f;
            float bestMaxDurability = 0f;
            // Tiers are walked downward from the target and the walk stops at the first tier with
            // a positive match. Lower tiers are raised by 1.12^(tier − t): a best match of 50 at
            // tier 4 for a tier-6 target counts as 50 × 1.2544 ≈ 62.7.
            for (int t = tier; t >= 0 && best <= 0f; t--)
            {
                foreach (string pName in LootRoller.TierPrefabs(t))
                {
                    GameObject prefab = PrefabManager.Instance.GetPrefab(pName);
                    ItemDrop.ItemData sample = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                    // Only vanilla pieces of the same item type qualify; weapons must also share
                    // the skill, so a bow is compared only with bows.
                    if (sample == null || sample.m_shared.m_itemType != s.m_itemType)
                    {
                        continue;
                    }
                    if (kind == PowerKind.Weapon && sample.m_shared.m_skillType != s.m_skillType)
                    {
                        continue;
                    }
                    // Each sample is judged at its highest quality, with 1 as the minimum.
                    int quality = Mathf.Max(1, sample.m_shared.m_maxQuality);
                    float p = Power(sample, kind, quality) * Mathf.Pow(1.12f, tier - t);
                    if (p > best)
                    {
                        best = p;
                        // The durability recorded is that of the same winning piece, at the same
                        // quality.
                        bestMaxDurability = sample.m_shared.m_maxDurability + (quality - 1) * sample.m_shared.m_durabilityPerLevel;
                    }
                }
            }
            // With no match, or a base with zero power, nothing changes, not even durability.
            if (best <= 0f || basePower <= 0f)
            {
                return; // no comparable vanilla power; the base stats stand
            }

            // The scale is best × factor / basePower: best 100, factor 1.05 and base 60 give 1.75.
            float scale = best * factor / basePower;
            switch (kind)
            {
                case PowerKind.Weapon:
                    // DamageTypes is a struct, so it is copied out, scaled and assigned back;
                    // scaling the field in place would be lost.
                    HitData.DamageTypes dmg = s.m_damages;
                    dmg.Modify(scale);
                    s.m_damages = dmg;
                    break;
                case PowerKind.Armor:
                    // Only the base armour is scaled; the per-level value no longer matters
                    // because the clone's maximum quality is 1.
                    s.m_armor *= scale;
                    break;
                case PowerKind.Shield:
                    s.m_blockPower *= scale;
                    break;
            }
            // Durability becomes the larger of the clone's own and the best piece's, times 1.2:
            // own 200 and best 250 give 300.
            s.m_maxDurability = Mathf.Max(s.m_maxDurability, bestMaxDurability) * 1.2f;
        }

        // ------------------------------------------------------------------
        //  Tint and light
        // ------------------------------------------------------------------

        private static Material Tinted(Material m, Def d, Dictionary<Material, Material> cache)
        {
            // The cache is keyed by source material, so a material shared by several renderers or
            // tiers is cloned once per legendary.
            if (m == null) return null;
            if (cache.TryGetValue(m, out Material c)) return c;
            // The parse result is ignored, so a malformed tint string still reaches the Lerp below
            // as whatever colour the parser returned.
            ColorUtility.TryParseHtmlString(d.Tint, out Color tint);
            var mat = new Material(m)
            {
                // Distinct suffix so our variants can be told apart from the originals.
                name = m.name + "_legendary"
            };
            if (mat.HasProperty("_Color"))
            {
                // TintStrength 0 keeps the original colour and 1 replaces it; the default 0.35
                // leans toward the original.
                mat.color = UnityEngine.Color.Lerp(mat.color, tint, d.TintStrength);
            }
            // A Glow of zero or less skips emission entirely.
            if (mat.HasProperty("_EmissionColor") && d.Glow > 0f)
            {
                mat.EnableKeyword("_EMISSION");
                // The emission is tint × 0.25 × Glow, so the default Glow of 1 gives a
                // quarter-strength glow in the tint colour.
                mat.SetColor("_EmissionColor", tint * (0.25f * d.Glow));
            }
            cache[m] = mat;
            return mat;
        }

        private static void Recolor(GameObject prefab, Def d, Dictionary<Material, Material> cache)
        {
            // Passing true includes inactive children, so parts that are shown later are tinted
            // too.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped by type name so effects keep their colours.
                if (r.GetType().Name == "ParticleSystemRenderer")
                {
                    continue;
                }
                // sharedMaterials returns a copy of the array, so it is edited and then assigned
                // back to take effect.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = Tinted(mats[i], d, cache);
                }
                // Materials a cache lookup already cloned are reused, so renderers that shared a
                // material still share its tinted copy.
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Adds one point light on the root and one on the "attach" child when it exists, each 0.3
        /// units above its parent. Shadows are off, and the colour is the tint.
        /// </summary>
        private static void AddLight(GameObject prefab, Def d)
        {
            ColorUtility.TryParseHtmlString(d.Tint, out Color color);
            foreach (Transform parent in new[] { prefab.transform, prefab.transform.Find("attach") })
            {
                if (parent == null)
                {
                    continue;
                }
                var go = new GameObject("LegendaryLight");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = Vector3.up * 0.3f;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.range = 2.2f;
                light.intensity = 0.9f;
                light.shadows = LightShadows.None;
            }
        }

        // ------------------------------------------------------------------
        //  Icons (once a scene is up)
        // ------------------------------------------------------------------

        private static void RenderIcons()
        {
            // The flag is cleared before rendering, so failures aren't retried on every call.
            _iconsPending = false;
            foreach (Def d in All)
            {
                try
                {
                    // Only the lowest tier is rendered; the other tiers reuse its sprite.
                    GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabName(d, Tiers[0]));
                    if (prefab == null)
                    {
                        continue;
                    }
                    // A null render is skipped, and those variants keep the base item's icon.
                    Sprite icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                    if (icon == null)
                    {
                        continue;
                    }
                    // All tier variants of a legendary share its icon (they read as one item).
                    foreach (int tier in Tiers)
                    {
                        GameObject p = PrefabManager.Instance.GetPrefab(PrefabName(d, tier));
                        ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
                        if (drop != null)
                        {
                            // Replacing the icon array gives every tier of the legendary the
                            // single rendered sprite.
                            drop.m_itemData.m_shared.m_icons = new[] { icon };
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Legendaries: icon for " + d.Id + " failed: " + e.Message);
                }
            }
        }

        // ------------------------------------------------------------------
        //  Claim-on-wear and class use
        // ------------------------------------------------------------------

        private static float _nextTick;

        /// <summary>
        /// AddItems sets this on non-server instances; RenderIcons clears it.
        /// </summary>
        private static bool _iconsPending;

        /// <summary>
        /// Spaces out the refusal message to at most one per 1.5 seconds.
        /// </summary>
        private static float _nextRefuse;

        /// <summary>The first render of the icons, then once per second: claim any copies bound to
        /// you, and unequip other classes' copies and drop their jewelry slot marker.</summary>
        public static void Tick()
        {
            // Icons need a live scene, so they wait for the main menu or a local player. The check
            // runs on every call and isn't throttled.
            if (_iconsPending && (FejdStartup.instance != null || Player.m_localPlayer != null))
            {
                RenderIcons();
            }
            // Everything below runs at most once per second of Time.time.
            if (Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + 1f;
            Player p = Player.m_localPlayer;
            if (p == null || p.GetInventory() == null)
            {
                return;
            }
            string me = p.GetPlayerName();
            // The class comes from the player's progression; an empty class disables the stripping
            // below.
            string myClass = ProgressionData.Get(p).ClassId;
            // Snapshot list: runs once per second, not per frame.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
            {
                // Items that aren't legendary are skipped.
                Def d = DefOf(item);
                if (d == null)
                {
                    continue;
                }
                // A copy is claimed when it isn't yet claimed, it is bound to this player's name
                // and it has a non-empty serial.
                if (!item.m_customData.ContainsKey(KeyClaimed)
                    && Binding.IsBoundTo(item, me)
                    && item.m_customData.TryGetValue(KeySerial, out string serial)
                    && !string.IsNullOrEmpty(serial))
                {
                    // The marker is written before Claim, so later ticks skip this copy.
                    item.m_customData[KeyClaimed] = "1";
                    LegendaryDrops.Claim(serial);
                }
                // An empty class strips nothing, which matches Allowed letting a classless player
                // use everything.
                if (!string.IsNullOrEmpty(myClass) && d.ClassId != myClass)
                {
                    // Items worn while switching classes: unequip and forget the slot marker.
                    if (item.m_equipped)
                    {
                        p.UnequipItem(item, false);
                    }
                    // Remove returns true only if the marker was there, so stats are invalidated
                    // only when a slot actually changed.
                    if (item.m_customData.Remove("ValheimMMO.JewelrySlot"))
                    {
                        StatCalculator.Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Non-legendary items, a matching class and an empty class id all pass.
        /// </summary>
        private static bool Allowed(Player p, ItemDrop.ItemData item)
        {
            Def d = DefOf(item);
            string classId = ProgressionData.Get(p).ClassId;
            if (d == null || classId == d.ClassId || string.IsNullOrEmpty(classId))
            {
                return true;
            }
            // The message is rate-limited, but the refusal itself is not.
            if (Time.time >= _nextRefuse)
            {
                _nextRefuse = Time.time + 1.5f;
                p.Message(MessageHud.MessageType.Center, "Only " + ClassName(d.ClassId) + "s can use " + d.Name);
            }
            return false;
        }

        /// <summary>Equipping a legendary is Humanoid.EquipItem - refuse it for the wrong class.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPrefix]
        private static bool Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player is checked, and other Humanoids equip normally. Returning
            // false skips the original method and reports failure through __result.
            if (__instance is Player p && p == Player.m_localPlayer && item != null && !Allowed(p, item))
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>The same refusal through the character menu.</summary>
        [HarmonyPatch(typeof(CharacterMenu), "Equip")]
        [HarmonyPrefix]
        private static bool CharacterMenu_Equip(Player p, ItemDrop.ItemData item)
        {
            // Harmony binds these parameters by name, so p and item must match the patched
            // method's parameter names. False skips the original Equip.
            return p == null || item == null || Allowed(p, item);
        }

        // ------------------------------------------------------------------
        //  Tooltips: class line on top (+ finder line)
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            // Low priority makes this postfix run after postfixes at normal priority, so the class
            // line ends up at the very top.
            Def d = DefOf(item);
            if (d == null)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            // The class line is white when the local player's class matches and red otherwise,
            // including when there is no player.
            bool mine = p != null && ProgressionData.Get(p).ClassId == d.ClassId;
            __result = "<color=" + (mine ? "#ffffff" : "#ff6060") + ">Classes: " + ClassName(d.ClassId) + "</color>\n" + __result;
            if (item.m_customData.TryGetValue(KeyFinder, out string finder) && !string.IsNullOrEmpty(finder))
            {
                // "player|Meadows" gives "Found by player on Meadows", while "player|" gives just
                // "Found by player".
                string[] f = finder.Split('|');
                string zone = f.Length > 1 && f[1].Length > 0 ? " on " + f[1] : "";
                __result += "\n<color=#9d9d9d>Found by " + f[0] + zone + "</color>";
            }
        }

        // ------------------------------------------------------------------
        //  Test: spawn a legendary into your own loot window
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        private static void RegisterCommands()
        {
            // Registered in a postfix on InitTerminal, so the command is added whenever the
            // terminal initialises.
            new Terminal.ConsoleCommand(
                "mmo_legendary",
                "list | <id> [tier 4-7] - put a legendary into your loot window (testing)",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    // With no argument, or with "list", the command prints every definition's id,
                    // name, class and base.
                    if (args.Length < 2 || args[1] == "list")
                    {
                        foreach (Def d in All)
                        {
                            args.Context.AddString(d.Id + ": " + d.Name + " (" + ClassName(d.ClassId) + ", " + d.Base + ")");
                        }
                        return;
                    }
                    // An unknown id and a missing local player both print the usage line.
                    Def def = Get(args[1]);
                    if (p == null || def == null)
                    {
                        args.Context.AddString("Usage: mmo_legendary list | <id> [tier]");
                        return;
                    }
                    // A tier argument that isn't a number falls back to the tier for the player's
                    // level; Create clamps either value.
                    int tier = args.Length >= 3 && int.TryParse(args[2], out int requested)
                        ? requested
                        : Zones.TierForLevel(ProgressionData.Get(p).Level);
                    // The serial is "dev-" plus the first ten hex digits of a new GUID, e.g.
                    // "dev-3f2a9c01b4". Since it isn't empty, Tick claims it once the copy is
                    // bound to its holder.
                    ItemDrop.ItemData item = Create(def, tier, "dev-" + Guid.NewGuid().ToString("N").Substring(0, 10));
                    if (item != null)
                    {
                        // The item goes into the loot window at the player's position, one unit
                        // up.
                        LootWindow.Add(item, p.transform.position + Vector3.up);
                    }
                },
                true);
        }
    }
}
