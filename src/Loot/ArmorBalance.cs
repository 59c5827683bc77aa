/*
 * Scales the armor of vanilla chests, legs and helmets once, when vanilla prefabs become
 * available. Register hooks Apply to that event. Apply walks every prefab keyed in ArmorWeights
 * and asks ShareOf whether it qualifies. For each piece that does, it multiplies base and
 * per-level armor by the factor SlotShares derives from that share.
 */
using System.Linq;
using ValheimMMO.Classes;

namespace ValheimMMO.Loot
{
    // Vanilla chests, legs and helmets with a weight class get their armor scaled to their slot's share
    // of the kit's armor. Done on the loaded prefabs once vanilla prefabs are available.
    public static class ArmorBalance
    {
        /// <summary>
        /// Set on the first Apply so the multiplication, which compounds, is never done twice.
        /// </summary>
        private static bool _done;

        public static void Register()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Apply;
        }

        public static float? ShareOf(string prefab, ItemDrop.ItemData.ItemType type)
        {
            // Null names and names with the MMO_ prefix never qualify.
            if (prefab == null || prefab.StartsWith("MMO_")) { return null; }
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet: break;
                default: return null;
            }
            // Only pieces whose weight class is not None get a share; for any other, null is
            // returned and Apply skips them.
            if (ArmorWeights.OfPrefab(prefab, type) == ArmorWeight.None) { return null; }
            return SlotShares.Of(type);
        }

        private static void Apply()
        {
            // Unsubscribing here keeps later raises of the event from calling Apply again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Apply;
            if (_done) { return; }
            _done = true;

            int n = 0;
            foreach (string prefab in ArmorWeights.AllEntries.Select(e => e.Key).ToList())
            {
                try
                {
                    var obj = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
                    var item = obj != null ? obj.GetComponent<ItemDrop>() : null;
                    if (item == null) { continue; }

                    var shared = item.m_itemData.m_shared;
                    var share = ShareOf(prefab, shared.m_itemType);
                    if (share == null || shared.m_armor <= 0f) { continue; }

                    float f = SlotShares.VanillaArmorFactor(share.Value);
                    shared.m_armor *= f;
                    shared.m_armorPerLevel *= f;
                    n++;
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Armor balance: " + prefab + " failed: " + e.Message); }
            }
            Plugin.Log.LogInfo($"Armor balance: {n} vanilla chests, legs and helmets scaled to their share of the kit's armor");
        }
    }
}
