using System.Linq;
using HarmonyLib;
using ValheimMMO.Cosmetics;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;

namespace ValheimMMO.UI
{
    /// <summary>
    /// A quick way to wear something without opening the character pane. Using a jewellery, bag or cosmetic item from the inventory puts it on, with a free matching slot chosen automatically, or takes it off when it is already worn.
    /// </summary>
    [HarmonyPatch]
    internal static class EquipShortcuts
    {
        /// <summary>
        /// Returning false skips the game's own UseItem. Returning true hands the item back to it.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        [HarmonyPrefix]
        static bool Humanoid_UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Only the local player's clicks in the inventory screen are taken over.
            if (!fromInventoryGui || __instance != Player.m_localPlayer || item == null)
            {
                return true;
            }

            var player = (Player)__instance;

            // Items used from another container, such as a chest, keep the normal behaviour.
            if (inventory != null && inventory != player.GetInventory())
            {
                return true;
            }

            var kind = Jewelry.KindOf(item);
            bool bag = Bags.IsBag(item);
            var cosmetic = CosmeticSlots.SlotOf(item);
            if (kind == JewelryKind.None && !bag && cosmetic == null)
            {
                return true;
            }

            // The worn state comes from the item's custom data, so using a worn item takes it off.
            var worn = WornSlot(item);
            if (worn != null)
            {
                CharacterMenu.Unequip(player, worn.Value);
            }
            else
            {
                // A bag from an older save is converted rather than worn.
                if (bag && Bags.IsLegacy(item))
                {
                    BagMigration.Exchange(player, item);
                    // A converted bag is neither worn nor passed on to the game.
                    return false;
                }

                // Profession bags have their own slot. Rings, trinkets and plain bags take the
                // first empty slot of their group. Any kind not listed falls to the trinkets.
                var slot = bag ? Bags.IsProfessionBag(item) ? GearSlot.ProfBag : FreeOrLowest(player, GearSlot.Bag1, GearSlot.Bag2, GearSlot.Bag3, GearSlot.Bag4)
                             : cosmetic != null ? cosmetic
                             : kind == JewelryKind.Quiver ? GearSlot.Quiver : kind == JewelryKind.Wand ? GearSlot.Wand : kind == JewelryKind.Belt ? GearSlot.Belt : kind == JewelryKind.Neck ? GearSlot.Neck
                             : kind == JewelryKind.Wrists ? GearSlot.Wrists : kind == JewelryKind.Hands ? GearSlot.Hands : kind == JewelryKind.Feet ? GearSlot.Feet : kind == JewelryKind.Shoulders ? GearSlot.Shoulders
                             : kind == JewelryKind.Ring ? FreeOrLowest(player, GearSlot.Ring1, GearSlot.Ring2) : FreeOrLowest(player, GearSlot.Trinket1, GearSlot.Trinket2);
                // Null means every bag slot is full. The item is still consumed, so the game does
                // nothing with it.
                if (slot != null)
                {
                    CharacterMenu.Equip(player, slot.Value, item);
                }
            }

            return false;
        }

        static GearSlot? WornSlot(ItemDrop.ItemData item)
        {
            // The jewellery key is checked before the bag key. A value that is not a GearSlot name
            // counts as not worn.
            if (item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out var s) || item.m_customData.TryGetValue("ValheimMMO.BagSlot", out s))
            {
                return System.Enum.TryParse<GearSlot>(s, out var slot) ? slot : (GearSlot?)null;
            }

            return null;
        }

        /// <summary>
        /// Slots are tried in the order given, so Ring1 fills before Ring2.
        /// </summary>
        static GearSlot? FreeOrLowest(Player p, params GearSlot[] slots)
        {
            foreach (var s in slots)
            {
                if (CharacterMenu.ItemIn(p, s) == null)
                {
                    return s;
                }
            }

            // A worn bag is never swapped out; for the other slots the lowest-level piece makes way.
            if (slots[0] >= GearSlot.Bag1)
            {
                // This test depends on GearSlot order, with every bag slot at or after Bag1 and
                // the rings and trinkets before it.
                p.Message(MessageHud.MessageType.Center, "All bag slots are full");
                return null;
            }

            // OrderBy is stable, so at equal item level the first slot given is replaced.
            return slots.OrderBy(s => LootRoller.ItemLevel(CharacterMenu.ItemIn(p, s))).First();
        }
    }

}
