/*
 * Adds the Neck, Ring and Trinket items once vanilla prefabs exist, and sorts items and prefab
 * names into jewelry kinds. Register only subscribes; AddItems does the work and then
 * unsubscribes, so it runs once. Each item clones a vanilla base, may swap in a themed or
 * hand-drawn icon, and is reset to a weightless, unstacking Misc item. KindOf and IsJewelryPrefab
 * answer the same question from an item or a prefab name, but they check different sets of
 * lookups.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The jewelry slots: Neck, Ring and Trinket items registered on top of vanilla bases, plus
    /// the lookups that tell which jewelry kind an item or prefab is - belts, wands, quivers,
    /// armor pieces, quest rewards and legendaries included.
    /// </summary>
    public static class Jewelry
    {
        public const string Necklace = "MMO_Necklace";
        public const string Ring = "MMO_Ring";
        public const string Trinket = "MMO_Trinket";

        public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += AddItems;

        private static void AddItems()
        {
            Add(Necklace, "SilverNecklace", "Necklace",
                "A string of glass and amber beads with a silver hammer. Equip it in the Neck slot of the character menu (K).",
                null);
            // Headless servers and rings that already have a themed icon skip drawing; Add looks
            // for the themed icon again on its own.
            Add(Ring, "Ruby", "Ring",
                "A band set with a stone. Equip it in a Ring slot of the character menu (K).",
                Headless.Is || ItemModels.Icon("jewelry", Ring) != null ? null : RingIcon());
            Add(Trinket, "Thunderstone", "Trinket",
                "A carved charm humming with old runes. Equip it in a Trinket slot of the character menu (K).",
                null);
            // Unsubscribing keeps a later firing of the event from adding the same items twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
        }

        private static void Add(string name, string basePrefab, string displayName, string description,
            Sprite icon = null)
        {
            var item = new CustomItem(name, basePrefab);
            var shared = item.ItemDrop.m_itemData.m_shared;

            // A themed icon found for this jewel replaces the vanilla base's reused sprite.
            Sprite themed = Headless.Is ? null : ItemModels.Icon("jewelry", name);
            // A themed icon beats the icon that was passed in; if both are null, the base prefab's
            // sprites stay.
            if (themed != null) icon = themed;
            ItemModels.Dress(item.ItemPrefab, "jewelry", name);
            if (icon != null) shared.m_icons = new[] { icon };
            shared.m_name = displayName;
            shared.m_description = description;
            // As Misc items with a stack size of 1, jewelry never stacks, so each piece stays a
            // separate item.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.2f;
            shared.m_value = 0;
            shared.m_teleportable = true;

            ItemManager.Instance.AddItem(item);
        }

        // Drawn straight into a Texture2D: a gold band with a faceted ruby on top.
        private static Sprite RingIcon()
        {
            const int size = 128;
            var pixels = new Color[size * size];
            const float cx = 64f, cy = 56f, outer = 38f, inner = 29f;

            var gold = new Color(0.95f, 0.74f, 0.3f);
            var shadow = new Color(0.45f, 0.3f, 0.08f);
            var highlight = new Color(1f, 0.93f, 0.62f);

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // p is measured from the top while the array row counts from the bottom, so
                    // gemCy = 22 puts the gem above the band's centre at 56 in the final image.
                    int texY = size - 1 - y;   // sprite origin is bottom-left
                    var p = new Vector2(x + 0.5f, texY + 0.5f);
                    var c = Color.clear;

                    // The band is an ellipse, wider than tall, and thinner at the top
                    // so it reads as a solid ring seen slightly from above.
                    var d = p - new Vector2(cx, cy);
                    // e is the elliptical radius: 38 across and 30 tall, equal to 1 on the band's
                    // centreline. For example, (102, 56) gives d.x = 38 and e = 1.
                    float e = Mathf.Sqrt(d.x * d.x / (outer * outer) + d.y * d.y / (30f * 30f));
                    float lowFactor = Mathf.Clamp01((d.y / 30f + 1f) / 2f);
                    // The half-width runs from 9 * 0.55 / 38, about 0.13, at the top (lowFactor 0)
                    // to 9 / 38, about 0.24, at the bottom (lowFactor 1).
                    float half = (outer - inner) * (0.55f + 0.45f * lowFactor) / outer;
                    float dist = Mathf.Abs(e - 1f) / half;
                    if (dist < 1f)
                    {
                        float hit = 1f - dist;
                        c = Color.Lerp(Color.Lerp(shadow, gold, 0.35f + 0.65f * lowFactor), highlight,
                            Mathf.Pow(hit, 3f) * (0.4f + 0.6f * lowFactor));
                        // Alpha reaches 1 a quarter of a half-width inside the edge, which softens
                        // the band's outline.
                        c.a = Mathf.Clamp01((1f - dist) * 4f);
                    }

                    const float gemCy = 22f, gemR = 18f;
                    float gemDist = (p - new Vector2(cx, gemCy)).magnitude;
                    // The 18-pixel disc centred at y = 22 overlaps the top of the band, which sits
                    // near y = 26, so the stone looks mounted on the ring.
                    if (gemDist < gemR)
                    {
                        var gem = Color.Lerp(shadow, gold, 0.6f);

                        // a gold setting rim around the cut stone
                        var off = p - new Vector2(cx, gemCy);
                        bool facet = gemDist >= gemR - 3f;
                        var stone = facet ? gem : Ruby(off, gemR - 3f);
                        // Alpha is 1 until about two thirds of a pixel from the rim, so the disc's
                        // edge blends into whatever the band drew there.
                        float a = Mathf.Clamp01((gemR - gemDist) * 1.5f);
                        c = Color.Lerp(c, new Color(stone.r, stone.g, stone.b, 1f), a);
                        c.a = Mathf.Max(c.a, a);
                    }

                    pixels[y * size + x] = c;
                }

            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = $"{Ring}_icon", filterMode = FilterMode.Bilinear };
            texture.SetPixels(pixels);
            // No mipmaps; marking the texture non-readable releases its CPU-side pixel copy.
            texture.Apply(false, true);
            // This stops Unity's unused-asset cleanup from freeing the icon.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        // cut facets: quantize the angle so it reads as hard edges, not a soft glow
        private static Color Ruby(Vector2 d, float r)
        {
            // Atan2 plus PI runs from 0 to 2 PI, and dividing by PI / 4 cuts it into 45-degree
            // sectors with one shade each.
            int facet = Mathf.FloorToInt((Mathf.Atan2(d.y, d.x) + Mathf.PI) / (Mathf.PI / 4f));
            // Brightness drops by up to 0.25 toward the stone's edge.
            float lit = 0.55f + 0.12f * Mathf.Sin(facet * 1.7f) - 0.25f * (d.magnitude / r);
            var gem = new Color(0.85f * lit + 0.15f, 0.06f, 0.1f + 0.05f * lit);
            // The specular spot sits up and to the left of the stone's centre, with a radius of
            // 0.45 r.
            float spec = Mathf.Clamp01(1f - (d - new Vector2(-r * 0.35f, -r * 0.35f)).magnitude / (r * 0.45f));
            return Color.Lerp(gem, new Color(1f, 0.75f, 0.78f), spec * 0.85f);
        }

        public static JewelryKind KindOf(ItemDrop.ItemData item)
        {
            // A null item or a missing drop prefab gives a null name, which goes on to every
            // lookup below.
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // Order matters: the first lookup that matches decides the kind, and quest rewards are
            // checked before legendaries.
            if (Belts.IsBeltPrefab(prefab)) return JewelryKind.Belt;
            if (Wands.IsWandPrefab(prefab)) return JewelryKind.Wand;
            if (Quivers.IsQuiverPrefab(prefab)) return JewelryKind.Quiver;
            var piece = ArmorPieces.KindOf(prefab);
            if (piece != JewelryKind.None) return piece;

            switch (prefab)
            {
                case Necklace: return JewelryKind.Neck;
                case Ring: return JewelryKind.Ring;
                case Trinket: return JewelryKind.Trinket;
                default:
                    var quest = QuestRewards.JewelryKindOf(prefab);
                    return quest != JewelryKind.None ? quest : Legendaries.JewelryKindOf(prefab);
            }
        }

        public static bool IsJewelry(ItemDrop.ItemData item) => KindOf(item) != JewelryKind.None;

        /// <summary>
        /// Works from a name alone: the three registered names, legendary or quest-reward jewelry,
        /// and armor pieces.
        /// </summary>
        public static bool IsJewelryPrefab(string prefab) =>
            prefab == Necklace || prefab == Ring || prefab == Trinket
                || Legendaries.JewelryKindOf(prefab) != JewelryKind.None
                || QuestRewards.JewelryKindOf(prefab) != JewelryKind.None
                || ArmorPieces.IsPiecePrefab(prefab);
    }
}
