using System;
using ValheimMMO.Classes;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Budget shares of the armor slots after the rebalance, the shares the moved slots paid before
    /// it, and the armor a slot pays at a given tier and weight class.
    /// </summary>
    public static class SlotShares
    {
        /// <summary>Share of the chest, legs, head, shoulders, hands and feet.</summary>
        public const float Chest = 0.7f;
        public const float Legs = 0.6f;
        public const float Head = 0.5f;
        public const float Shoulders = 0.45f;
        public const float Hands = 0.4f;
        public const float Feet = 0.4f;
        /// <summary>Share of the back.</summary>
        public const float Back = 0.25f;
        /// <summary>Share of the wrists.</summary>
        public const float Wrists = 0.20f;
        /// <summary>Share of jewelry.</summary>
        public const float Jewelry = 0.55f;

        /// <summary>Sum of the chest, legs, head, shoulders, hands, feet, back and wrists shares.</summary>
        public const float ArmorSum = 3.5000002f;
        /// <summary>Chest, legs, head, shoulders, hands, feet and wrists; the back is not one of them.</summary>
        public const float ArmorSlotsSum = 3.2500002f;
        /// <summary>Shares the chest, legs, head and back paid before the rebalance.</summary>
        public const float OldChest = 1.00f;
        /// <summary>
        /// Each moved slot paid more before: chest 1.00 now 0.70, legs 1.00 now 0.60, head 0.75 now
        /// 0.50, back 0.75 now 0.25.
        /// </summary>
        public const float OldLegs = 1.00f;
        public const float OldHead = 0.75f;
        public const float OldBack = 0.75f;

        /// <summary>Armor per piece at a tier is TierBase + TierStep * tier.</summary>
        public const float TierBase = 2f;
        /// <summary>
        /// At tier 2 a piece is 2 + 6 * 2 = 14 and the kit is 3 * 14 = 42. ArmorFor then gives a
        /// plate chest 42 * 0.7 / 3.25 = 9.05, which rounds to 9. Cloth wrists at tier 0 work out
        /// to 6 * 0.5 * 0.2 / 3.25 = 0.18, which rounds to 0 and is floored to 0.5.
        /// </summary>
        public const float TierStep = 6f;

        /// <summary>Pieces counted in the starter kit's armor.</summary>
        public const float KitPieces = 3f;

        /// <summary>Armor of the whole kit at a tier.</summary>
        public static float KitArmor(int tier) => KitPieces * (TierBase + TierStep * tier);

        /// <summary>Armor multiplier of a weight class; plate pays the full amount.</summary>
        public static float TypeMultiplier(ArmorWeight w) => w switch
        {
            ArmorWeight.Leather => 0.74f,
            ArmorWeight.Mail => 0.87f,
            ArmorWeight.Cloth => 0.50f,
            _ => 1.00f
        };

        /// <summary>What one slot is paid in a given tier at a given weight class, rounded to a half and floored at 0.5.</summary>
        public static float ArmorFor(float share, int tier, ArmorWeight w) =>
            Math.Max(0.5f, (float)(Math.Round(KitArmor(tier) * TypeMultiplier(w) * share / ArmorSlotsSum * 2, MidpointRounding.AwayFromZero) / 2));

        /// <summary>
        /// Part of the three-piece kit one slot carries: chest 0.7 * 3 / 3.25 ≈ 0.646, wrists 0.2 *
        /// 3 / 3.25 ≈ 0.185.
        /// </summary>
        public static float VanillaArmorFactor(float share) => share * KitPieces / ArmorSlotsSum;

        /// <summary>Share of a piece slot; any other slot pays the wrists' share.</summary>
        public static float Of(PieceSlot slot) => slot switch
        {
            PieceSlot.Shoulders => Shoulders,
            PieceSlot.Hands => Hands,
            PieceSlot.Feet => Feet,
            _ => Wrists
        };

        /// <summary>Share of an item type the rebalance moved, or null for any other type.</summary>
        public static float? Of(ItemDrop.ItemData.ItemType type) => type switch
        {
            ItemDrop.ItemData.ItemType.Chest => Chest,
            ItemDrop.ItemData.ItemType.Legs => Legs,
            ItemDrop.ItemData.ItemType.Helmet => Head,
            ItemDrop.ItemData.ItemType.Shoulder => Back,
            _ => null
        };

        /// <summary>Share an item type paid before the rebalance, or null for a type it did not move.</summary>
        public static float? OldOf(ItemDrop.ItemData.ItemType type) => type switch
        {
            ItemDrop.ItemData.ItemType.Chest => OldChest,
            ItemDrop.ItemData.ItemType.Legs => OldLegs,
            ItemDrop.ItemData.ItemType.Helmet => OldHead,
            ItemDrop.ItemData.ItemType.Shoulder => OldBack,
            _ => null
        };
    }
}
