/*
 * Keeps two weapon sets per player by tagging carried hand items with a set number plus M (main
 * hand) or O (off-hand) in their custom data, and storing the active set number in the player's
 * custom data. Assign writes a tag and equips the item when its set is active. Swap unequips every
 * hand item and equips the chosen set. The EquipItem postfix and the periodic SyncHands pull
 * manually equipped items into the active set, while _swapping keeps the postfix out of equips
 * made here. Tick reads the swap input, where a short press swaps sets and a hold sheathes or
 * draws.
 */
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using ValheimMMO.Classes;
using ValheimMMO.Stats;

namespace ValheimMMO.InventoryExt
{
    /// <summary>ValheimMMO.WeaponSet: set number (1-2) plus M or O on carried
    /// weapons, bows and shields. The active set is kept on the player.</summary>
    [HarmonyPatch]
    public static class WeaponSets
    {
        /// <summary>
        /// Tag values look like "1M" or "2O", and Get matches the whole string exactly.
        /// </summary>
        public const string KeySet = "ValheimMMO.WeaponSet";
        private const string KeyActive = "ValheimMMO.ActiveWeaponSet";

        /// <summary>
        /// While true, Humanoid_EquipItem ignores equips so Assign and Swap don't re-assign their
        /// own items; it is reset in finally blocks.
        /// </summary>
        static bool _swapping;

        public static bool IsSetItem(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            var type = item.m_shared.m_itemType;
            // Pickaxes are excluded even when their item type is a weapon type.
            if (item.m_shared.m_skillType == Skills.SkillType.Pickaxes) return false;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                   type == ItemDrop.ItemData.ItemType.Bow ||
                   type == ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>
        /// Bows count as two-handed, so a bow in the main slot clears that set's off-hand slot in
        /// Assign.
        /// </summary>
        public static bool IsTwoHanded(ItemDrop.ItemData item) =>
            item != null &&
            (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
             item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
             item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow); // occupies both hands
        public static bool InSet(ItemDrop.ItemData item) =>
            item != null && item.m_customData.ContainsKey(KeySet);

        /// <summary>
        /// Any stored value other than "2", including none, yields set 1, so only 1 or 2 are
        /// returned.
        /// </summary>
        public static int Active(Player p) =>
            p.m_customData.TryGetValue(KeyActive, out var v) && v == "2" ? 2 : 1;

        static void SetActive(Player p, int set) =>
            p.m_customData[KeyActive] = set.ToString();

        /// <summary>
        /// Returns the first inventory item carrying the exact tag, e.g. set 2 main matches "2M",
        /// or null if none does.
        /// </summary>
        public static ItemDrop.ItemData Get(Player p, int set, bool main) =>
            p.GetInventory().GetAllItems().FirstOrDefault(
                i => i.m_customData.TryGetValue(KeySet, out var v) && v == set + (main ? "M" : "O"));

        public static void Remove(Player p, ItemDrop.ItemData item)
        {
            if (item != null) item.m_customData.Remove(KeySet);
        }

        /// <summary>
        /// A null item clears the slot. Otherwise the slot's previous holder is untagged, the item
        /// is tagged, conflicting slots are cleared by recursive null calls, and the item is
        /// equipped only when its set is active.
        /// </summary>
        public static void Assign(Player p, int set, bool main, ItemDrop.ItemData item)
        {
            // A proficiency refusal returns before anything is untagged.
            if (item != null && !Proficiency.AllowEquip(p, item)) return;
            // True only for a non-shield off-hand item; shields use the plain EquipItem path
            // below.
            bool offhand = item != null && !main &&
                item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield;
            if (offhand)
            {
                var main0 = Get(p, set, true);
                // PairBlocked returns a message when the pair is refused and null when allowed; on
                // refusal the message is shown and nothing changes.
                string why = DualWield.PairBlocked(p, main0, item);
                if (why != null) { p.Message(MessageHud.MessageType.Center, why); return; }
            }
            var displaced = Get(p, set, main);
            bool active = set == Active(p);
            _swapping = true;
            try
            {
                // When the item already holds this slot it keeps its tag, and only the retag below
                // runs.
                if (displaced != null && displaced != item)
                {
                    displaced.m_customData.Remove(KeySet);
                    if (active && displaced.m_equipped) p.UnequipItem(displaced, false);
                }
                if (item != null)
                {
                    if (InSet(item))
                    {
                        var oldKey = item.m_customData[KeySet];
                        // The first character of the old tag is its set digit, e.g. "2O" gives 2.
                        int fromEquipped = oldKey[0] - '0';
                        // Never leave a hidden secondary hand item equipped.
                        if (item.m_equipped && fromEquipped != set) p.UnequipItem(item, false);
                    }
                    // An item has a single tag, so overwriting it also moves the item out of any
                    // slot it held before.
                    item.m_customData[KeySet] = set + (main ? "M" : "O");
                    // A two-handed main clears this set's off-hand, and an off-hand placed beside
                    // a two-handed main clears the main.
                    if (main && IsTwoHanded(item)) Assign(p, set, false, null);
                    if (!main && IsTwoHanded(Get(p, set, true))) Assign(p, set, true, null);
                    // A new main hand: an off-hand that no longer pairs
                    // with it leaves the set.
                    var other = main ? Get(p, set, false) : null;
                    // Shields never go through the pairing check and stay beside any main hand.
                    if (other != null && other.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                        DualWield.PairBlocked(p, item, other) != null)
                        Assign(p, set, false, null);
                    if (active)
                    {
                        if (offhand)
                        {
                            var main1 = Get(p, set, true);
                            // An off-hand weapon is equipped only while the set's main hand is
                            // equipped.
                            if (main1 != null && main1.m_equipped) DualWield.EquipOffhand(p, item);
                        }
                        else
                        {
                            p.EquipItem(item);
                        }
                        // Re-equip the kept off-hand if equipping the main
                        // hand dropped it.
                        if (main && other != null && Get(p, set, false) == other
                            && other.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                            && !other.m_equipped)
                            DualWield.EquipOffhand(p, other);
                    }
                }
            }
            finally { _swapping = false; }
            // Stats are recomputed after the tags and equipment have changed.
            StatCalculator.Invalidate();
        }

        public static void Swap(Player p)
        {
            int cur = Active(p);
            // Decided before any unequip, since unequipping changes what HandsMatch sees.
            bool wasActive = HandsMatch(p, cur);
            // Hands match the active set: switch to the other set.
            // Otherwise re-equip the active set.
            int target = wasActive ? 3 - cur : cur;
            // With cur 1 and the hands matching, 3 - 1 gives target 2; with mismatched hands set 1
            // is re-equipped.
            var main = Get(p, target, true);
            var off = Get(p, target, false);
            _swapping = true;
            try
            {
                // Clear all hand items first.
                foreach (var i in p.GetInventory().GetAllItems().Where(
                    i => i.m_equipped && IsHandItem(i)).ToList())
                    p.UnequipItem(i, false);
                // Main hand first, then the off-hand: a non-shield that DualWield accepts goes
                // through EquipOffhand, anything else through EquipItem.
                if (main != null) p.EquipItem(main);
                if (off != null && off.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && DualWield.IsCandidate(off))
                    DualWield.EquipOffhand(p, off);
                else if (off != null) p.EquipItem(off);
            }
            finally { _swapping = false; }
            // The active set is recorded even if an equip above did not take.
            SetActive(p, target);
            // Broken items are listed by localized name; the plain "Weapon set" notice appears
            // only on a real switch, not a re-equip.
            var broken = new[] { main, off }.Where(Broken)
                .Select(i => Localization.instance.Localize(i.m_shared.m_name)).ToArray();
            if (broken.Length > 0)
                p.Message(MessageHud.MessageType.TopLeft,
                    "Weapon set " + target + ": " + string.Join(" and ", broken) + " " +
                    (broken.Length == 1 ? "is" : "are") + " broken. Repair at a smith.");
            else if (wasActive)
                p.Message(MessageHud.MessageType.TopLeft, "Weapon set " + target);
        }

        /// <summary>
        /// Items that don't use durability are never broken.
        /// </summary>
        public static bool Broken(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_useDurability && item.m_durability <= 0f;

        /// <summary>True while the hands hold exactly the active set.</summary>
        public static bool HoldingActive(Player p)
        {
            // A null player counts as not holding the set.
            if (p == null) return false;
            return HandsMatch(p, Active(p));
        }

        /// <summary>True while the hands hold exactly the given set.</summary>
        static bool HandsMatch(Player p, int set)
        {
            // A broken set item counts as in place even when unequipped. Any equipped hand item
            // outside the set, such as a torch, makes this false, and an empty set with empty
            // hands is true.
            var main = Get(p, set, true);
            var off = Get(p, set, false);
            var live = p.GetInventory().GetAllItems()
                .Where(i => i.m_equipped && IsHandItem(i)).ToList();
            return (main == null || main.m_equipped || Broken(main)) &&
                   (off == null || off.m_equipped || Broken(off)) &&
                   live.All(i => i == main || i == off);
        }

        /// <summary>
        /// Tools and torches count as hand items so Swap clears them and HandsMatch sees them,
        /// though they never join a set.
        /// </summary>
        static bool IsHandItem(ItemDrop.ItemData i)
        {
            var t = i.m_shared.m_itemType;
            return IsSetItem(i) ||
                   t == ItemDrop.ItemData.ItemType.Tool ||
                   t == ItemDrop.ItemData.ItemType.Torch;
        }

        // Equipping a set item outside a swap assigns it to the active set.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        static void Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Acts only on successful equips of set items by the local player outside a swap.
            if (_swapping || !__result || __instance != Player.m_localPlayer || !IsSetItem(item)) return;
            var p = (Player)__instance;
            int set = Active(p);
            // An item already tagged for the active set is left alone; one tagged for the other
            // set moves to the active set.
            if (item.m_customData.TryGetValue(KeySet, out var key) && key[0] - '0' == set) return;
            bool main = item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                        !DualWield.InOffhand(p, item);
            Assign(p, set, main, item);
        }

        /// <summary>
        /// A value below zero means no swap press is pending.
        /// </summary>
        static float _swapDownAt = -1f;
        /// <summary>
        /// These field refs read Humanoid's private hand items; ShowHands is looked up by
        /// reflection and invoked with a null check.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        static readonly System.Reflection.MethodInfo ShowHands =
            AccessTools.Method(typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) });

        // Hold to sheathe the hand weapons, hold again to draw them. The
        // short press stays the set swap.
        const float HoldToSheathe = 0.4f;
        /// <summary>
        /// Set once the hold has sheathed or drawn, so releasing the key does not also swap.
        /// </summary>
        static bool _swapHeldDone;

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Hands are synced at most every 0.5 seconds of game time.
            if (UnityEngine.Time.time >= _nextSync)
            {
                _nextSync = UnityEngine.Time.time + 0.5f;
                SyncHands(p);
            }
            var key = Plugin.WeaponSwapKey.Value;
            bool keyValid = key != UnityEngine.KeyCode.None;
            // A press starts timing only while AbilityRunner accepts input.
            if ((keyValid && ZInput.GetKeyDown(key, false)) ||
                UI.Pad.MmoInput.WeaponSwapDown())
                if (AbilityRunner.CanTakeInput()) { _swapDownAt = UnityEngine.Time.time; _swapHeldDone = false; }
            if (_swapDownAt < 0f) return;
            if ((keyValid && ZInput.GetKey(key, false)) ||
                UI.Pad.MmoInput.WeaponSwapHeld())
            {
                // E.g. pressed at 10.0, SheatheOrDraw fires once at 10.4 or later while still
                // held.
                if (!_swapHeldDone && UnityEngine.Time.time - _swapDownAt >= HoldToSheathe)
                {
                    _swapHeldDone = true;
                    SheatheOrDraw(p);
                }
            }
            else
            {
                // On release, a press shorter than the hold threshold swaps, provided the player
                // is alive and not attacking.
                bool tap = !_swapHeldDone;
                _swapDownAt = -1f;
                if (tap && AbilityRunner.CanTakeInput() && !p.IsDead() && !p.InAttack())
                    Swap(p);
            }
        }

        static void SheatheOrDraw(Player p)
        {
            if (p.IsDead()) return;
            // Drawn when either hand field holds an item; sheathing waits out attacks and dodges,
            // and drawing is refused while swimming off the ground.
            bool drawn = RightItem(p) != null || LeftItem(p) != null;
            if (drawn)
            {
                if (!p.InAttack() && !p.InDodge())
                    p.HideHandItems();
            }
            else if ((!p.IsSwimming() || p.IsOnGround()) && !p.InDodge())
                ShowHands?.Invoke(p, new object[] { false, true });
        }

        /// <summary>
        /// Runs SheatheOrDraw and returns the right and left hand item names, null for an empty
        /// hand, as a boxed tuple.
        /// </summary>
        public static object TestSheathe(Player p)
        {
            SheatheOrDraw(p);
            return (RightItem(p)?.m_shared.m_name,
                LeftItem(p)?.m_shared.m_name);
        }

        /// <summary>
        /// Starts at zero, so the first Tick with a player syncs at once.
        /// </summary>
        static float _nextSync;

        /// <summary>Equipped set items without a set key join the active set
        /// in the hand they occupy, if that slot is free.</summary>
        static void SyncHands(Player p)
        {
            // Each untagged equipped set item is placed as main unless it is a shield or DualWield
            // reports it in the off-hand.
            int set = Active(p);
            foreach (var i in p.GetInventory().GetAllItems()
                         .Where(i => i.m_equipped && IsSetItem(i) && !InSet(i)))
            {
                bool main = i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                            !DualWield.InOffhand(p, i);
                var at = Get(p, set, main);
                // A slot held by an unequipped item is freed.
                if (at != null && !at.m_equipped) at.m_customData.Remove(KeySet);
                // Get runs again after the freeing step; a slot still held by an equipped item
                // leaves the new item untagged.
                if (Get(p, set, main) == null)
                    i.m_customData[KeySet] = set + (main ? "M" : "O");
            }
        }
    }
}
