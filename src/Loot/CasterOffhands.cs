/*
 * Defines ten caster off-hand items, a book and an orb for each tier 0 to 4, and registers each as
 * a clone of the vanilla wooden shield. AddItems walks the All table: for each entry, AddItem
 * copies the base prefab, rewrites its shared data so it sits in the shield slot with no block,
 * deflection or armour value, and gives it a look. The look comes from ItemModels when it has one,
 * or else from a tinted primitive mesh and a drawn 64-pixel icon. The item is then registered,
 * tagged with its loot tier and given a recipe. A Harmony postfix on the tooltip adds a grey line
 * to any item that matches a table entry, found by prefab or display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    // Caster off-hands: books and orbs held in the left hand with a one-handed weapon.
    // They are not meant as shields: no deflection, no armor, no movement penalty.
    //
    // Implementation: clones of the vanilla round wooden shield (ShieldWood), so they
    // equip through the shield slot.
    //
    // Five tiers, two looks: books/tomes and orbs/globes, tinted per tier.
    // Tier craft uses the tier's crafting stations with offhand-only costs.
    [HarmonyPatch]
    public static class CasterOffhands
    {
        /// <summary>
        /// One table row; Tint is an HTML colour string parsed in AddItem, and Cost pairs go
        /// unchanged to CasterWeapons.AddRecipe.
        /// </summary>
        public class Def
        {
            public string Prefab, Name, Description;
            public int Tier; public bool Book;
            public string Station; public int StationLevel;
            public string Tint;  // body colour
            public KeyValuePair<string, int>[] Cost;
        }

        /// <summary>
        /// Every off-hand is cloned from this prefab; if it cannot be found, AddItem skips the
        /// item.
        /// </summary>
        public const string Base = "ShieldWood";
        public const float Block = 1f;

        /// <summary>
        /// Shorthand for one recipe ingredient: an item prefab name and an amount.
        /// </summary>
        private static KeyValuePair<string, int> C(string item, int n)
            => new KeyValuePair<string, int>(item, n);
        private static Def D(string prefab, string name, string desc, int tier, bool book,
            string station, int level, string tint, params KeyValuePair<string, int>[] cost)
            => new Def { Prefab = prefab, Name = name, Description = desc, Tier = tier,
                         Book = book, Station = station, StationLevel = level, Tint = tint, Cost = cost };

        /// <summary>
        /// Prefab values must stay unique, since ByPrefab is built with ToDictionary and a
        /// duplicate key would throw while the class initialises; Name values are matched by
        /// PrefabOfName, which takes the first hit.
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            D("MMO_BookBirchbark",   "Birchbark Runebook",
              "Runes scratched on birchbark and bound with sinew: a first spell book.",
              0, true,  CraftingStations.Workbench, 1, "#d8c9a0",
              C("Wood", 4), C("LeatherScraps", 4), C("Flint", 1)),
            D("MMO_OrbSeeingStone",  "Flint Seeing-Stone",
              "A flint pebble with a hole worn through it. The old women looked through it to see what was coming.",
              0, false, CraftingStations.Workbench, 1, "#9aa5ad",
              C("Flint", 4), C("Resin", 4), C("Stone", 2)),
            D("MMO_BookGaldrbok",    "Bronze-clasped Galdrbok",
              "A book of chants, its covers held shut by bronze clasps.",
              1, true,  CraftingStations.Forge, 1, "#b08850",
              C("FineWood", 3), C("Bronze", 2), C("LeatherScraps", 4), C("GreydwarfEye", 2)),
            D("MMO_OrbSeerBronze",   "Bronze Seer's Orb",
              "A bronze cage around a greydwarf's eye. It watches whatever you are looking at.",
              1, false, CraftingStations.Forge, 1, "#d09050",
              C("Bronze", 3), C("GreydwarfEye", 4), C("Resin", 2)),
            D("MMO_BookSagabook",    "Elderbark Saga-book",
              "Pages of pressed elderbark, written in swamp ink. It remembers what you have read.",
              2, true,  CraftingStations.Forge, 2, "#608858",
              C("ElderBark", 4), C("Iron", 2), C("Root", 3), C("LeatherScraps", 4)),
            D("MMO_OrbBogGlass",     "Bog-glass Orb",
              "Glass melted from swamp sand, with something moving slowly inside.",
              2, false, CraftingStations.Forge, 2, "#7aa070",
              C("Iron", 2), C("Ooze", 4), C("Root", 2)),
            D("MMO_BookEdda",        "Silverbound Edda",
              "Cold silver binds the pages, each one a verse the Mountain taught.",
              3, true,  CraftingStations.Forge, 3, "#b8d0ff",
              C("FineWood", 3), C("Silver", 3), C("WolfPelt", 2), C("FreezeGland", 2)),
            D("MMO_OrbFrostglass",   "Frostglass Orb",
              "A globe of ice that never melts, clouded where your thoughts fall on it.",
              3, false, CraftingStations.Forge, 3, "#90b8f0",
              C("Silver", 3), C("FreezeGland", 4), C("Obsidian", 2)),
            D("MMO_BookNorncodex",   "Nornthread Codex",
              "Bound in linen, stitched with black thread: the Norns wrote it, or it writes you.",
              4, true,  CraftingStations.Forge, 4, "#a880c0",
              C("FineWood", 3), C("BlackMetal", 3), C("LinenThread", 6), C("LoxPelt", 1)),
            D("MMO_OrbNornsEye",     "Norn's Eye",
              "A black-metal ring around a clear dark center. Few look into it twice.",
              4, false, CraftingStations.Forge, 4, "#c8a0d8",
              C("BlackMetal", 3), C("LinenThread", 4), C("Tar", 4)),
        };

        /// <summary>
        /// Built after All because static field initialisers run in textual order.
        /// </summary>
        private static readonly Dictionary<string, Def> ByPrefab = All.ToDictionary(d => d.Prefab);

        /// <summary>
        /// Returns null for a null or unknown prefab name instead of throwing.
        /// </summary>
        public static Def Get(string prefab) { Def d; return prefab != null && ByPrefab.TryGetValue(prefab, out d) ? d : null; }
        public static bool IsPrefab(string prefab) => Get(prefab) != null;
        /// <summary>
        /// Prefers the drop prefab's name; when that is missing, the shared display name is matched
        /// against Def.Name, which AddItem copied into m_name.
        /// </summary>
        public static bool Is(ItemDrop.ItemData item) => item != null && IsPrefab(item.m_dropPrefab != null
            ? item.m_dropPrefab.name
            : item.m_shared != null && item.m_shared.m_name != null ? PrefabOfName(item.m_shared.m_name) : null);

        private static string PrefabOfName(string sharedName)
            => All.FirstOrDefault(d => d.Name == sharedName)?.Prefab;

        /// <summary>
        /// Lazily yields prefab names in table order; a tier with no entries yields nothing.
        /// </summary>
        public static IEnumerable<string> OfTier(int tier) { foreach (var d in All) if (d.Tier == tier) yield return d.Prefab; }

        /// <summary>
        /// Returns how many items were added; one failing entry is logged and the loop goes on with
        /// the rest.
        /// </summary>
        public static int AddItems()
        {
            int n = 0;
            foreach (var d in All)
            {
                try { if (AddItem(d)) n++; }
                catch (Exception ex) { Plugin.Log.LogWarning($"Off-hands: {d.Prefab} failed: {ex.Message}"); }
            }
            return n;
        }

        private static bool AddItem(Def d)
        {
            if (PrefabManager.Instance.GetPrefab(Base) == null)
            {
                Plugin.Log.LogWarning("Off-hands: base prefab ShieldWood not found for " + d.Prefab);
                return false;
            }

            // Clones the base prefab under the new prefab name, so the item keeps the wooden
            // shield's components and attach point.
            var item = new Jotunn.Entities.CustomItem(d.Prefab, Base);
            var s = item.ItemDrop.m_itemData.m_shared;
            s.m_name = d.Name;
            s.m_description = d.Description + " Held in the left hand with a one-handed weapon (a two-handed staff leaves no hand for it). Casters only; it is not a shield.";
            // Shield type is what places the item in the left-hand slot.
            s.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            s.m_skillType = Skills.SkillType.ElementalMagic;
            // Not a shield in effect; the tooltip also prints a caster line for it.
            s.m_blockPower = Block;
            // All shield-related values are zeroed apart from block power (Block) and the
            // timed-block multiplier of 1, so the item guards almost nothing.
            s.m_blockPowerPerLevel = 0f;
            s.m_deflectionForce = 0f;
            s.m_deflectionForcePerLevel = 0f;
            s.m_timedBlockBonus = 1f;
            s.m_armor = 0f;
            s.m_armorPerLevel = 0f;
            s.m_movementModifier = 0f;         // no slow held in one hand
            s.m_weight = 1f;
            s.m_value = 0;
            s.m_setName = "";
            s.m_setSize = 0;
            s.m_setStatusEffect = null;
            // Upgradeable to quality 4; with the per-level values at zero, upgrades change none of
            // these stats.
            s.m_maxQuality = 4;

            // The look
            if (!Headless.Is)
            {
                try
                {
                    // The return value is ignored; every Tint in the table is a valid hex colour.
                    ColorUtility.TryParseHtmlString(d.Tint, out var col);
                    // A prepared model from ItemModels wins; only when it reports false is the
                    // cloned mesh replaced by a primitive.
                    if (!ItemModels.DressOffhand(item.ItemPrefab, "casters", d.Prefab, d.Book))
                        Remodel(item.ItemPrefab, d, col);

                    // Same order for the icon: a supplied sprite if any, else the one drawn by
                    // Icon.
                    s.m_icons = new[] { ItemModels.Icon("casters", d.Prefab) ?? Icon(d, col) };
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"Off-hands: look of {d.Prefab} failed: {ex.Message}"); }
            }

            // Registered before the tier and recipe are set, so both refer to a prefab that is
            // already known.
            ItemManager.Instance.AddItem(item);
            LootRoller.SetPrefabTier(d.Prefab, d.Tier);
            CasterWeapons.AddRecipe(d.Prefab, d.Station, d.StationLevel, d.Cost);
            return true;
        }

        // Swap the clone's mesh for a book or an orb, tinted; keep its attach point.
        private static void Remodel(GameObject prefab, Def d, Color tint)
        {
            // Includes inactive children; particle renderers are left out by type name so effects
            // neither count toward the bounds nor get hidden.
            var bodyRenderers = prefab.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.GetType().Name != "ParticleSystemRenderer")
                .ToArray();
            // With no body renderers, the clone keeps its original look.
            if (bodyRenderers.Length == 0) return;

            // Union of world-space bounds over all body renderers gives the size and centre the
            // replacement copies.
            var bounds = bodyRenderers[0].bounds;
            foreach (var r in bodyRenderers) bounds.Encapsulate(r.bounds);
            var shared = bodyRenderers[0].sharedMaterial;
            // Renderers are disabled rather than destroyed, so the hierarchy and attach transform
            // stay intact.
            foreach (var r in bodyRenderers) r.enabled = false;

            var attach = prefab.transform.Find("attach") ?? prefab.transform;
            var replacement = GameObject.CreatePrimitive(d.Book
                ? PrimitiveType.Cube
                : PrimitiveType.Sphere);
            replacement.name = d.Book ? "book" : "orb";
            // Primitives come with a collider, which is removed so the held model has only the
            // clone's own physics.
            UnityEngine.Object.DestroyImmediate(replacement.GetComponent<Collider>());
            replacement.transform.SetParent(attach, false);
            // Set after parenting, in world space, so the primitive sits at the centre of the old
            // mesh.
            replacement.transform.position = bounds.center;
            if (d.Book)
            {
                // A flat tome: thin along the clone's thinnest axis.
                var size = bounds.size;
                // Picks the smallest axis: for size (0.8, 0.1, 0.8), x<=y fails and y<=z holds, so
                // thin = 1 and the scale becomes (0.44, 0.06, 0.44).
                int thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
                var tomeSize = size * 0.55f;
                tomeSize[thin] = 0.06f;
                replacement.transform.localScale = tomeSize;
            }
            else
            {
                // Orb diameter is half the largest extent, capped at 0.24: a 0.8 extent gives 0.4,
                // which is clamped to 0.24.
                replacement.transform.localScale = Vector3.one * Mathf.Min(
                    0.24f,
                    Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) * 0.5f);
            }

            var renderer = replacement.GetComponent<Renderer>();
            // A copy of the material, so the tint does not change other items that share the
            // shield material.
            var mat = shared != null ? new Material(shared) : new Material(Shader.Find("Standard"));
            mat.name = d.Prefab + "_look";
            // Books use a colour 80% of the way from white to the tint; orbs use the tint as it
            // is.
            if (mat.HasProperty("_Color")) mat.color = d.Book ? Color.Lerp(Color.white, tint, 0.8f) : tint;
            // The texture is cleared so the body shows the flat tint only.
            if (mat.HasProperty("_MainTex")) mat.mainTexture = null;
            renderer.sharedMaterial = mat;
        }

        // A thumbnail: a bound tome, or a round glowing orb. No texture file needed.
        private static Sprite Icon(Def d, Color tint)
        {
            const int S = 64;
            var px = new Color[S * S];
            var mid = new Vector2(S / 2f, S / 2f);
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                Color c = Color.clear;
                // Samples pixel centres, so pixel 13 is tested at 13.5.
                float fx = x + 0.5f, fy = y + 0.5f;
                if (d.Book)
                {
                    // a closed book, with a darker spine, pages and a clasp
                    if (fx > 13 && fx < 51 && fy > 8 && fy < 56)
                    {
                        // Brightness rises from about 0.88 at the bottom to about 1.0 at the top,
                        // since texture rows count upward.
                        float shade = 0.75f + 0.25f * (fy / S);
                        c = tint * shade;
                        if (fx < 19) c = tint * 0.5f;                 // spine
                        if (fx > 47) c = Color.Lerp(tint, new Color(.95f, .92f, .8f), .8f); // pages
                        if (fx > 29 && fx < 37 && fy > 28 && fy < 36) c = new Color(.85f, .70f, .30f); // clasp
                        // Tested last, so the outline overrides the spine, pages and clasp at the
                        // border.
                        if (fx < 14.5f || fx > 49.5f || fy < 9.5f || fy > 54.5f)
                            c = tint * 0.35f; // outline
                    }
                }
                else
                {
                    // an orb: a radial shade with a white highlight and a rim
                    var d2 = new Vector2(fx, fy) - mid;
                    float r = d2.magnitude;
                    if (r < 24f)
                    {
                        // Hemisphere shading: at r = 12, shade = sqrt(1 - 0.25) ≈ 0.87, falling to
                        // 0 at the 24-pixel rim.
                        float shade = Mathf.Sqrt(Mathf.Max(0f, 1f - (r / 24f) * (r / 24f)));
                        // The highlight centre is offset (-8, +8) from the middle, up and to the
                        // left; spec reaches 0 at about 10.9 pixels (24 / 2.2) from it.
                        var hl = (d2 - new Vector2(-8, 8)) / 24f;
                        float spec = Mathf.Clamp01(1f - hl.magnitude * 2.2f);
                        c = Color.Lerp(tint * (0.35f + 0.6f * shade), Color.white, spec * 0.85f);
                        c.a = Mathf.Clamp01((24f - r) * 1.5f);
                    }
                }
                // Any pixel with some alpha ends fully opaque, so edges are hard rather than
                // blended.
                if (c.a > 0f) c.a = Mathf.Max(c.a, 1f);
                px[y * S + x] = c;
            }
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = d.Prefab + "_icon" };
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(px);
            // No mipmaps; the pixel copy is released after upload, so the texture can no longer be
            // read.
            tex.Apply(false, true);
            // Keeps the generated texture from being freed by unused-asset cleanup while only the
            // sprite refers to it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Whole texture, centred pivot, 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(.5f, .5f), 100f);
        }

        // Make clear what this slot is not.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            // Leaves every other item's tooltip unchanged; for off-hands the grey line goes above
            // the normal text.
            if (!Is(item)) return;
            __result = "<color=#9d9d9d>Off hand for casters: pairs with a one-handed weapon. Not a shield.</color>\n" + __result;
        }
    }
}
