using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Cosmetics
{
    /// <summary>
    /// The glamour. VisEquipment draws items by hash: hash = GetStableHashCode(name).
    /// For a worn transmogrified item the hash is taken from the APPEARANCE instead,
    /// so the look is drawn in place of the item. Only while SetupVisEquipment runs
    /// for a Player, only when the hash is the item's own, and only when the
    /// appearance resolves to a prefab — otherwise the real item shows.
    /// </summary>
    [HarmonyPatch]
    public static class TransmogVisuals
    {
        /// <summary>
        /// Private Humanoid fields read by name. If a field is renamed in the game, these lookups
        /// break.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        /// <summary>
        /// Null if the method is not found; Refresh then does nothing.
        /// </summary>
        static readonly System.Reflection.MethodInfo SetupEquipment =
            AccessTools.Method(typeof(Humanoid), "SetupEquipment");

        /// <summary>The preview in progress: shown instead of the item's own
        /// look, never saved.</summary>
        static readonly Dictionary<ItemDrop.ItemData, string> Preview = new Dictionary<ItemDrop.ItemData, string>();

        public static void SetPreview(Player p, ItemDrop.ItemData item, string appearance)
        {
            if (item == null)
                return;
            if (appearance == null)
                Preview.Remove(item);
            else
                Preview[item] = appearance;
            // Redrawn right away so the preview shows.
            Refresh(p);
        }

        /// <summary>The look being previewed for the item, if any.</summary>
        public static string PreviewOf(ItemDrop.ItemData item)
        {
            return item != null && Preview.TryGetValue(item, out var a) ? a : null;
        }

        public static bool HasPreview => Preview.Count > 0;

        public static void ClearPreview(Player p)
        {
            if (Preview.Count == 0)
                return;
            Preview.Clear();
            // Previews are cleared even without a player to redraw.
            if (p != null)
                Refresh(p);
        }

        /// <summary>Rebuilds what is drawn from the current gear (and preview).</summary>
        public static void Refresh(Player p)
        {
            if (p == null || SetupEquipment == null)
                return;
            try
            {
                // Invoked by reflection. A throw is logged and the preview stays as set.
                SetupEquipment.Invoke(p, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Transmog: could not refresh the visuals: {ex.Message}");
            }
        }

        // The Player whose SetupVisEquipment is running, or null
        private static Player _current;

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPrefix]
        private static void SetupVisEquipment_Prefix(Humanoid __instance)
        {
            // Non-player humanoids set this to null, so their gear is never swapped.
            _current = __instance as Player;
        }

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyFinalizer]
        private static void SetupVisEquipment_Finalizer()
        {
            // A finalizer runs even when the original throws, so _current never outlives the call.
            _current = null;
        }

        /// <summary>
        /// The one override: a hash is only swapped when it is the hash of the item
        /// worn in that slot, so the look is read off that item.
        /// </summary>
        static bool Swap(AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> slot, ref int hash)
        {
            var p = _current;
            // A zero hash (nothing drawn) is left alone.
            if (p == null || hash == 0)
                return false;
            var item = slot.Invoke(p);
            // The hash must be the worn item's own drop-prefab hash; any other hash passing
            // through is not this item and stays as is.
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name.GetStableHashCode() != hash)
                return false;
            int shown = VisualHash(p, item, hash);
            // No change returns false, so the caller keeps the variant.
            if (shown == hash)
                return false;
            hash = shown;
            return true;
        }

        /// <summary>
        /// The glamour's name-hash: the local player's preview first, then the item's
        /// own look. The real hash when there is no look or the look resolves to no
        /// prefab at all.
        /// </summary>
        public static int VisualHash(Player p, ItemDrop.ItemData item, int realHash)
        {
            // Previews apply only to the local player; everyone else is drawn from the stored
            // appearance.
            var app = (p == Player.m_localPlayer ? PreviewOf(item) : null) ?? Transmog.AppearanceOf(item);
            if (app.Length == 0)
                return realHash;
            // The hide placeholder is no item at all: the empty mesh
            if (app == "-")
                return 0;
            // A look this peer cannot resolve must not blank the slot: show the real piece
            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(app) == null)
                return realHash;
            return app.GetStableHashCode();
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightItem")]
        [HarmonyPrefix]
        static void SetRightItem(ref int itemHash)
        {
            Swap(RightItem, ref itemHash);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetLeftItem")]
        [HarmonyPrefix]
        static void SetLeftItem(ref int itemHash, ref int variant)
        {
            if (Swap(LeftItem, ref itemHash))
                variant = 0;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")]
        [HarmonyPrefix]
        static void SetRightBackItem(ref int itemHash)
        {
            Swap(HiddenRight, ref itemHash);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetLeftBackItem")]
        [HarmonyPrefix]
        static void SetLeftBackItem(ref int itemHash, ref int variant)
        {
            if (Swap(HiddenLeft, ref itemHash))
                variant = 0;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetChestItem")]
        [HarmonyPrefix]
        static void SetChestItem(ref int itemHash)
        {
            Swap(ChestItem, ref itemHash);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetLegItem")]
        [HarmonyPrefix]
        static void SetLegItem(ref int itemHash)
        {
            Swap(LegItem, ref itemHash);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetHelmetItem")]
        [HarmonyPrefix]
        static void SetHelmetItem(ref int itemHash)
        {
            Swap(HelmetItem, ref itemHash);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetShoulderItem")]
        [HarmonyPrefix]
        static void SetShoulderItem(ref int itemHash, ref int variant)
        {
            if (Swap(ShoulderItem, ref itemHash))
                variant = 0;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetUtilityItem")]
        [HarmonyPrefix]
        static void SetUtilityItem(ref int itemHash)
        {
            Swap(UtilityItem, ref itemHash);
        }

        /// <summary>
        /// Every tooltip shows what an item IS: its real tooltip with a glamour line
        /// added on top.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            var app = Transmog.AppearanceOf(item);
            if (app.Length == 0)
                return;
            var name = app == "-" ? "Hidden" : Transmog.DisplayName(app);
            // The real tooltip is kept whole; the glamour line only goes above it.
            __result = $"<color=#ff80ff>Transmogrified to: {name}</color>\n" + __result;
        }
    }
}
