/*
 * Runs the character sheet: worn gear around a live model, the weapon sets and extras, the bags,
 * and a right-hand panel that shows either stats or an item picker. Each Tick while the sheet is
 * open builds a signature string from the worn items, level, class, picker state and quiver
 * pockets. When that string differs from the one the content was last built from, Rebuild redraws
 * everything; otherwise only the stat values refresh, every half second. Slots are stored three
 * ways: Valheim's own equipment fields read through Harmony field refs, WeaponSets for the two
 * weapon sets, and custom-data tags on inventory items for bags and the other custom slots. Every
 * button and click works by changing state and setting _builtSignature to null, so the next Tick
 * rebuilds the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Currency;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Pvp;
using ValheimMMO.Stats;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The character sheet: worn gear around a live model, the two weapon
    /// sets, the bags, and a stat panel down the right. Clicking a slot swaps
    /// the stat panel for a picker of the inventory items that fit it.
    /// </summary>
    public static class CharacterMenu
    {
        // ----- Layout ---------------------------------------------------
        // The window is the resizable HeroWindow pane and these lay out from
        // its top-left. Columns are built from whichever slots exist.
        private const float Icon = 60f;
        /// <summary>
        /// Extra spacing in the bottom row between the first and second weapon set, added for every
        /// icon from index 2 on.
        /// </summary>
        private const float IconGap = 8f;
        /// <summary>
        /// Width of the paperdoll area: the right column sits at SheetW - Icon, and the bottom and
        /// bag rows centre on SheetW / 2.
        /// </summary>
        private const float SheetW = 600f;
        /// <summary>
        /// Left edge of the stat panel, 32 px right of the 600 px sheet; the panel fills from here
        /// to the content width.
        /// </summary>
        private const float StatsX = 632f;

        // The slot whose picker is showing in the stat panel, and its page.
        private static GearSlot? _picking;
        /// <summary>
        /// Zero-based page index. BuildPicker clamps it into range, and clicking a slot resets it
        /// to 0.
        /// </summary>
        private static int _pickerPage;
        /// <summary>
        /// With 7 rows per page, 15 candidates give ceil(15 / 7) = 3 pages.
        /// </summary>
        private const int PickerPageSize = 7;
        /// <summary>
        /// The Signature the current content was built from; null never matches, so it forces a
        /// rebuild on the next Tick.
        /// </summary>
        private static string _builtSignature;

        // ----- State ----------------------------------------------------
        private static float _nextStats;
        /// <summary>
        /// One value Text per stat row, in AttributeLabels order and then EnhancementLabels order;
        /// RefreshStats fills them by index from an array in the same order.
        /// </summary>
        private static readonly List<Text> StatValues = new List<Text>();
        /// <summary>
        /// Set to null while the picker is showing; RefreshStats treats null as the sign to skip.
        /// </summary>
        private static Text _itemLevel;
        private static Text _specials;
        /// <summary>
        /// Read by the specials tooltip at hover time, so RefreshStats can update it without a
        /// rebuild.
        /// </summary>
        private static string _specialsFull = "";

        // The two columns and the extras row. Cosmetic slots, when enabled,
        // are inserted beside the body.
        private static GearSlot[] LeftColumn => CosmeticSlots.Enabled ? LeftWithCosmetics : LeftPlain;
        private static GearSlot[] RightColumn => CosmeticSlots.Enabled ? RightWithCosmetics : RightPlain;
        /// <summary>
        /// Builds a new outer array on every access.
        /// </summary>
        public static GearSlot[][] Columns => new[] { LeftColumn, RightColumn };
        private static readonly GearSlot[] LeftWithCosmetics =
        {
            GearSlot.Head, GearSlot.Neck, GearSlot.Shoulders, GearSlot.Back, GearSlot.Chest,
            GearSlot.Shirt, GearSlot.Tabard, GearSlot.Wrists,
        };
        private static readonly GearSlot[] RightWithCosmetics =
        {
            GearSlot.Hands, GearSlot.Belt, GearSlot.Legs, GearSlot.Feet,
            GearSlot.Ring1, GearSlot.Ring2, GearSlot.Trinket1, GearSlot.Trinket2,
        };
        private static readonly GearSlot[] LeftPlain =
            { GearSlot.Head, GearSlot.Neck, GearSlot.Shoulders, GearSlot.Back, GearSlot.Chest, GearSlot.Wrists, GearSlot.Hands };
        private static readonly GearSlot[] RightPlain =
            { GearSlot.Belt, GearSlot.Legs, GearSlot.Feet, GearSlot.Ring1, GearSlot.Ring2, GearSlot.Trinket1, GearSlot.Trinket2 };

        // ----- Lookup ---------------------------------------------------

        private static readonly GearSlot[] BottomRow =
            { GearSlot.Set1Main, GearSlot.Set1Off, GearSlot.Set2Main, GearSlot.Set2Off };
        private static readonly GearSlot[] BottomExtras = { GearSlot.Utility };
        private static readonly GearSlot[] BottomExtrasCaster = { GearSlot.Utility, GearSlot.Wand };
        private static readonly GearSlot[] BottomExtrasRanger = { GearSlot.Utility, GearSlot.Quiver };

        /// <summary>Utility first. Casters also get a Wand, rangers a Quiver.</summary>
        private static GearSlot[] Extras(Player p)
        {
            // The Mana test comes first, so a Mana class gets the Wand even if it could also use a
            // quiver. A null class skips that test and goes on to the quiver check with a null
            // class.
            ClassDef cls = ClassRegistry.Of(p);
            if (cls != null && cls.Resource == ResourceType.Mana) return BottomExtrasCaster;
            if (Quivers.Enabled && Quivers.CanUse(cls)) return BottomExtrasRanger;
            return BottomExtras;
        }

        /// <summary>
        /// Four regular bags, then the profession bag; Rebuild gives the last index an extra 16 px
        /// offset.
        /// </summary>
        private static readonly GearSlot[] BagRow =
            { GearSlot.Bag1, GearSlot.Bag2, GearSlot.Bag3, GearSlot.Bag4, GearSlot.ProfBag };

        /// <summary>
        /// Harmony field refs that read Humanoid's non-public equipment fields by name, bound once
        /// when the class is initialised.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        public static bool IsOpen => HeroWindow.Showing(HeroWindow.Page.Character);
        /// <summary>
        /// Returns the item in a slot, or null when the slot is empty. Head, Chest, Legs, Back and
        /// Utility read Valheim's own equipment fields (Back reads the shoulder field; the
        /// Shoulders slot is a separate custom piece). Set slots ask WeaponSets, and every other
        /// slot scans the inventory for an item tagged with the slot's name.
        /// </summary>
        public static ItemDrop.ItemData ItemIn(Player p, GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Head: return Helmet(p);
                case GearSlot.Chest: return ChestItem(p);
                case GearSlot.Legs: return LegItem(p);
                case GearSlot.Back: return ShoulderItem(p);
                case GearSlot.Utility: return UtilityItem(p);
                case GearSlot.Set1Main: return WeaponSets.Get(p, 1, true);
                case GearSlot.Set1Off: return WeaponSets.Get(p, 1, false);
                case GearSlot.Set2Main: return WeaponSets.Get(p, 2, true);
                case GearSlot.Set2Off: return WeaponSets.Get(p, 2, false);
                case GearSlot.Bag1:
                case GearSlot.Bag2:
                case GearSlot.Bag3:
                case GearSlot.Bag4:
                case GearSlot.ProfBag:
                    // The tag value is the enum name, such as "Bag3". If two items carry the same
                    // tag, the first one GetAllItems returns wins.
                    string bagKey = slot.ToString();
                    return p.GetInventory().GetAllItems().FirstOrDefault(i =>
                        i.m_customData.TryGetValue("ValheimMMO.BagSlot", out string s) && s == bagKey);
                default:
                    // Reached by Neck, Belt, Wand, Quiver, the rings and trinkets, the piece slots
                    // and the cosmetic slots, all of which share the JewelrySlot tag.
                    string key = slot.ToString();
                    return p.GetInventory().GetAllItems().FirstOrDefault(i =>
                        i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string s) && s == key);
            }
        }

        /// <summary>A bow or a left-handed two-hander, held in the left hand.</summary>
        private static bool IsLeftHandWeapon(ItemDrop.ItemData item) =>
            item != null &&
            (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
             item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
        /// <summary>
        /// Decides by item type or custom kind alone, not by what the slot currently holds. The
        /// Wand, Quiver and off-hand checks consult the local player rather than a passed-in one.
        /// </summary>
        public static bool Fits(ItemDrop.ItemData item, GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Head: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet;
                case GearSlot.Chest: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest;
                case GearSlot.Legs: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs;
                case GearSlot.Back: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
                case GearSlot.Shoulders: return Jewelry.KindOf(item) == JewelryKind.Shoulders;
                case GearSlot.Feet: return Jewelry.KindOf(item) == JewelryKind.Feet;
                case GearSlot.Hands: return Jewelry.KindOf(item) == JewelryKind.Hands;
                case GearSlot.Wrists: return Jewelry.KindOf(item) == JewelryKind.Wrists;
                case GearSlot.Shirt:
                case GearSlot.Tabard:
                    return CosmeticSlots.SlotOf(item) == slot;
                // Belts and wands are excluded here so they can only go into their own Belt and
                // Wand slots.
                case GearSlot.Utility: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && !Belts.IsBelt(item) && !Wands.IsWand(item);
                case GearSlot.Belt: return Jewelry.KindOf(item) == JewelryKind.Belt;
                case GearSlot.Wand: return Jewelry.KindOf(item) == JewelryKind.Wand && Proficiency.Check(Player.m_localPlayer, item) != Proficiency.Use.No;
                case GearSlot.Quiver: return Jewelry.KindOf(item) == JewelryKind.Quiver && Quivers.Enabled && Proficiency.Check(Player.m_localPlayer, item) != Proficiency.Use.No;
                case GearSlot.Set1Main:
                case GearSlot.Set2Main:
                    // Any set item except a shield, so a shield can only go in an off-hand slot.
                    return WeaponSets.IsSetItem(item) && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield;
                case GearSlot.Set1Off:
                case GearSlot.Set2Off:
                    // A shield always fits; any other item fits only if DualWield allows the local
                    // player to try it.
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                           DualWield.MayTry(Player.m_localPlayer, item);
                case GearSlot.Neck: return Jewelry.KindOf(item) == JewelryKind.Neck;
                case GearSlot.Ring1:
                case GearSlot.Ring2: return Jewelry.KindOf(item) == JewelryKind.Ring;
                case GearSlot.Trinket1:
                case GearSlot.Trinket2: return Jewelry.KindOf(item) == JewelryKind.Trinket;
                case GearSlot.ProfBag: return Bags.IsProfessionBag(item);
                // The remaining case is Bag1 to Bag4, which take only regular bags.
                default: return Bags.IsRegular(item);
            }
        }

        /// <summary>
        /// Slots kept in the item's custom data rather than Valheim's own
        /// equipment: neck, belt, wand, quiver, rings, trinkets, the armour
        /// pieces and the cosmetic slots.
        /// </summary>
        private static bool IsJewelrySlot(GearSlot s) =>
            s == GearSlot.Neck || s == GearSlot.Belt || s == GearSlot.Wand || s == GearSlot.Quiver ||
            IsPieceSlot(s) || CosmeticSlots.IsCosmeticSlot(s) ||
            (s >= GearSlot.Ring1 && s <= GearSlot.Trinket2);
        /// <summary>
        /// Also used by Equip, which requires proficiency for these slots.
        /// </summary>
        public static bool IsPieceSlot(GearSlot s) =>
            s == GearSlot.Shoulders || s == GearSlot.Feet || s == GearSlot.Hands || s == GearSlot.Wrists;
        /// <summary>
        /// Covers Bag1 to Bag4 only; callers test ProfBag separately.
        /// </summary>
        private static bool IsBagSlot(GearSlot s) => s >= GearSlot.Bag1 && s <= GearSlot.Bag4;
        /// <summary>
        /// set and main are written for every slot but mean something only when the result is true.
        /// For example, Set2Off gives set 2, main false, true; Head gives set 2, main false, false.
        /// The range test relies on the four set values being contiguous in the enum.
        /// </summary>
        private static bool IsSetSlot(GearSlot s, out int set, out bool main)
        {
            set = (s == GearSlot.Set1Main || s == GearSlot.Set1Off) ? 1 : 2;
            main = s == GearSlot.Set1Main || s == GearSlot.Set2Main;
            return s >= GearSlot.Set1Main && s <= GearSlot.Set2Off;
        }
        /// <summary>
        /// Checks run in order: proficiency, then the realm's quiver setting, then a route by slot
        /// kind (weapon set, bag, custom tag, or Valheim's own equip). The set route returns before
        /// the Invalidate call at the end.
        /// </summary>
        public static void Equip(Player p, GearSlot slot, ItemDrop.ItemData item)
        {
            // Only Wand, Quiver and the piece slots need proficiency; a refusal leaves everything
            // unchanged.
            if ((slot == GearSlot.Wand || slot == GearSlot.Quiver || IsPieceSlot(slot)) && !Proficiency.AllowEquip(p, item)) return;
            if (slot == GearSlot.Quiver && !Quivers.Enabled)
            {
                p.Message(MessageHud.MessageType.Center, "Quivers are not enabled on this realm");
                return;
            }
            if (IsSetSlot(slot, out int set, out bool main))
            {
                WeaponSets.Assign(p, set, main, item);
                // Reconcile runs after every set change so the inventory layout matches the new
                // assignment.
                InventoryLayout.Reconcile(p, p.GetInventory());
                return;
            }
            if (IsBagSlot(slot) || slot == GearSlot.ProfBag)
            {
                Inventory inv = p.GetInventory();
                ItemDrop.ItemData current = ItemIn(p, slot);
                // Dropping a bag on the slot that already holds it does nothing.
                if (ReferenceEquals(current, item)) return;

                // A legacy general bag is exchanged by its own migration
                // rather than placed in a slot.
                if (Bags.IsLegacy(item))
                {
                    BagMigration.Exchange(p, item);
                    return;
                }

                // Refusal messages: the ProfBag slot names its own rule, a profession bag offered
                // to a regular slot is pointed to the profession slot, and anything else gets the
                // generic text.
                if (!Fits(item, slot))
                {
                    InventoryLayout.Refuse(p, slot == GearSlot.ProfBag ? "Only a profession bag goes in that slot"
                        : Bags.IsProfessionBag(item) ? "That bag goes in the profession bag slot" : $"That doesn't fit in {SlotLabel(slot)}");
                    return;
                }
                string refusal;
                // When Bags.IsEquipped reports the item, null goes to CanChangeBags as the
                // incoming bag instead of the item itself.
                bool ok = slot == GearSlot.ProfBag
                    ? InventoryLayout.CanChangeProfessionBag(inv, current, item, out refusal)
                    : InventoryLayout.CanChangeBags(inv, current, Bags.IsEquipped(item) ? null : item, out refusal);
                if (!ok) { InventoryLayout.Refuse(p, refusal); return; }

                // The old bag loses its tag before the new one gains it, so the slot never has two
                // holders; the old bag stays in the inventory.
                if (current != null) current.m_customData.Remove("ValheimMMO.BagSlot");
                // Overwriting the tag also moves a bag that was tagged for another bag slot.
                item.m_customData["ValheimMMO.BagSlot"] = slot.ToString();
                // A successful change clears the refusal left by any earlier failed attempt.
                InventoryLayout.LastRefusal = null;
                InventoryLayout.Reconcile(p, inv);
            }
            else if (IsJewelrySlot(slot))
            {
                // Clears whatever item currently holds the slot before the new item is tagged.
                Unequip(p, slot);
                item.m_customData.Remove("ValheimMMO.JewelrySlot");
                // Writing a new tag moves an item already in another custom slot; for example, a
                // ring moved from Ring1 to Ring2 leaves Ring1 empty.
                item.m_customData["ValheimMMO.JewelrySlot"] = slot.ToString();
                // Belts and wands clear Valheim's equipped flag. Belts.Reconcile then runs for a
                // belt, and a wand is removed from the weapon sets.
                if (slot == GearSlot.Belt) { item.m_equipped = false; Belts.Reconcile(p); }
                if (slot == GearSlot.Wand) { item.m_equipped = false; WeaponSets.Remove(p, item); }
            }
            else p.EquipItem(item); // plain equipment slots take Valheim's own path
            // Drops the cached stat sheet so the next StatCalculator.Get recomputes it with the
            // new gear.
            StatCalculator.Invalidate();
        }
        /// <summary>
        /// Does nothing on an empty slot. Bag removals must pass the same capacity check as Equip
        /// with a null replacement, and a refusal keeps the bag in place.
        /// </summary>
        public static void Unequip(Player p, GearSlot slot)
        {
            ItemDrop.ItemData current = ItemIn(p, slot);
            if (current == null) return;
            if (IsSetSlot(slot, out int set, out bool main))
            {
                WeaponSets.Assign(p, set, main, null);
                InventoryLayout.Reconcile(p, p.GetInventory());
                return;
            }
            if (IsBagSlot(slot) || slot == GearSlot.ProfBag)
            {
                bool ok = slot == GearSlot.ProfBag
                    ? InventoryLayout.CanChangeProfessionBag(p.GetInventory(), current, null, out string why)
                    : InventoryLayout.CanChangeBags(p.GetInventory(), current, null, out why);
                // A refused removal shows the reason and leaves the bag tagged.
                if (!ok) { InventoryLayout.Refuse(p, why); return; }
                current.m_customData.Remove("ValheimMMO.BagSlot");
                InventoryLayout.LastRefusal = null;
                InventoryLayout.Reconcile(p, p.GetInventory());
            }
            else if (IsJewelrySlot(slot))
            {
                // Only the tag is removed; the item stays in the inventory as an ordinary item.
                current.m_customData.Remove("ValheimMMO.JewelrySlot");
                if (slot == GearSlot.Belt) Belts.Reconcile(p);
            }
            else p.UnequipItem(current);
            StatCalculator.Invalidate();
        }

        // ----- Lifecycle ------------------------------------------------

        public static void Tick()
        {
            // Closes the sheet if the local player is gone; otherwise it either runs the open
            // sheet or watches the panel key to open it.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (IsOpen) Close();
                return;
            }

            if (IsOpen)
            {
                // Esc or the panel key closes the sheet, and the return keeps the rest of this
                // pass from touching a hidden window.
                if (UiKit.EscPressed() || ZInput.GetKeyDown(Plugin.PanelKey.Value)) { Close(); return; }
                // A string compare each call; the full rebuild happens only when something shown
                // has changed.
                if (Signature(p) != _builtSignature) Rebuild(p);
                HeroWindow.Place();
                // Stat values refresh at most every 0.5 s, because RefreshStats sets _nextStats on
                // each run.
                if (Time.unscaledTime >= _nextStats) RefreshStats(p);
                CharacterPreview.Tick();
            }
            else if (ZInput.GetKeyDown(Plugin.PanelKey.Value) && CanOpen()) Open();
        }

        /// <summary>
        /// When the hero window is already showing another page, the key always switches to this
        /// one. Otherwise opening is blocked while chat has focus, the console, text input, menu or
        /// minimap is up, a quest or vendor dialog is open, or the loot panel has focus.
        /// </summary>
        private static bool CanOpen() =>
            HeroWindow.IsOpen ||
            (!(Chat.instance != null && Chat.instance.HasFocus()) &&
             !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() &&
             !QuestDialog.IsOpen && !VendorDialog.IsOpen && !LootPanel.IsFocused);
        /// <summary>
        /// Clearing the picker and the signature makes the first Tick after opening build fresh
        /// content, and the preview starts facing forward at default zoom.
        /// </summary>
        public static void Open()
        {
            _picking = null;
            _builtSignature = null;
            HeroWindow.Show(HeroWindow.Page.Character);
            CharacterPreview.Yaw = 0f;
            CharacterPreview.Zoom = 1f;
            CharacterPreview.SetActive(true);
        }
        public static void Close()
        {
            // Only hides the window; the cleanup for leaving this page is in OnLeave.
            if (!IsOpen) return;
            HeroWindow.Hide();
        }
        /// <summary>
        /// Makes the next Tick rebuild even if the signature has not changed.
        /// </summary>
        public static void Refresh() { _builtSignature = null; }
        /// <summary>
        /// Turns off the preview rendering, hides any tooltip, and forgets the built signature so a
        /// later visit rebuilds.
        /// </summary>
        internal static void OnLeave()
        {
            CharacterPreview.SetActive(false);
            ItemTooltip.Hide();
            _builtSignature = null;
        }

        /// <summary>
        /// The worn slots that count toward item level and the signature: both columns, the weapon
        /// sets, Utility, Wand and Quiver. Wand and Quiver are included for every class, whatever
        /// Extras shows.
        /// </summary>
        private static IEnumerable<GearSlot> AllSlots =>
            LeftColumn.Concat(RightColumn).Concat(BottomRow).Concat(BottomExtrasCaster).Concat(new[] { GearSlot.Quiver });
        /// <summary>
        /// Averages LootRoller.ItemLevel over filled slots only, so empty slots don't pull the
        /// figure down. For example, items at 10, 20 and 30 give 20.0; with nothing worn the result
        /// is 0.
        /// </summary>
        public static float AverageItemLevel(Player p)
        {
            List<int> levels = AllSlots.Select(s => ItemIn(p, s)).Where(i => i != null).Select(LootRoller.ItemLevel).ToList();
            return levels.Count == 0 ? 0f : (float)levels.Average();
        }

        private static string Signature(Player p)
        {
            var sb = new System.Text.StringBuilder(_picking?.ToString() ?? "-");
            // Each slot adds its item's hash code, or 0 when empty, so a different item in any
            // slot changes the string.
            foreach (GearSlot s in AllSlots) sb.Append('|').Append(ItemIn(p, s)?.GetHashCode() ?? 0);
            // The profession bag is added separately because AllSlots does not include it.
            sb.Append('|').Append(ItemIn(p, GearSlot.ProfBag)?.GetHashCode() ?? 0);
            // A level-up, class change or page flip also changes the string and forces a rebuild.
            sb.Append('|').Append(ProgressionData.Get(p).Level).Append(ProgressionData.Get(p).ClassId).Append('|').Append(_pickerPage);
            // The picker lists the inventory, so an item arriving (or leaving
            // by any route, not just the buttons) has to refresh it too.
            if (_picking.HasValue) sb.Append('#').Append(p.GetInventory().GetAllItems().Count);
            sb.Append('|').Append(QuiverPockets.Signature(p));
            return sb.ToString();
        }

        // ----- Building -------------------------------------------------

        private static void Rebuild(Player p)
        {
            // The signature is stored before building, so this state counts as built even though
            // the stat values are filled in later.
            _builtSignature = Signature(p);
            ItemTooltip.Hide();
            HeroWindow.RefreshHeader();
            RectTransform body = HeroWindow.NewContent();
            float bodyH = HeroWindow.ContentHeight;

            // Two columns of icons either side of the model, ending where the
            // situational row starts; the preview takes what's left.
            float colH = Mathf.Min(LeftColumn.Length * (Icon + 8f) - 8f, bodyH - 216f);
            // colH is the shorter of the natural column height and the space left above the bottom
            // rows; step spreads the icons evenly over it. With 7 slots and bodyH 700: min(7 × 68
            // − 8, 484) = 468, and step = (468 − 60) / 6 = 68, which is Icon plus an 8 px gap.
            float step = (colH - Icon) / (LeftColumn.Length - 1);
            GearSlot[] RightAll = RightColumn;
            // The right column gets its own step from its own count, so both columns span the same
            // height.
            float stepR = (colH - Icon) / (RightAll.Length - 1);
            for (int i = 0; i < LeftColumn.Length; i++) SlotIcon(body, p, LeftColumn[i], 0f, 4f + i * step);
            for (int i = 0; i < RightAll.Length; i++) SlotIcon(body, p, RightAll[i], SheetW - Icon, 4f + i * stepR);

            // The live model between the columns, its texture sized to the
            // frame so the model keeps its proportions.
            float modelX = Icon + 16f;
            // The model sits between the columns: x = 60 + 16 = 76, width = 600 − 60 − 16 − 76 =
            // 448.
            float modelW = SheetW - Icon - 16f - modelX;
            RectTransform frame = UiKit.Box("PreviewFrame", body, modelX, 4f, modelW, colH);
            UiKit.Inset(frame);
            RawImage img = UiKit.Stretch("Preview", frame, 3f).gameObject.AddComponent<RawImage>();
            // The texture is 6 px smaller in each direction to match the 3 px inset of the Preview
            // rect inside the frame.
            img.texture = CharacterPreview.TextureFor(modelW - 6f, colH - 6f);
            CharacterPreview.Interactive(img);
            // Corner ticks over the flat model background.
            UiKit.Img(UiKit.Stretch("Frame", frame, 0f), KitSprites.FrameThin, new Color(1f, 1f, 1f, 0.9f), true);

            // The weapon sets and the extras in one row under the model.
            float extraY = 4f + colH + 16f;
            float extraX = SheetW / 2f;
            GearSlot[] extras = Extras(p);
            int slots = BottomRow.Length + extras.Length;
            // The row width is the icons plus their gaps plus the two extra spacings. With one
            // extra, slots = 5: 5 × 60 + 4 × 8 + 8 + 16 = 356, so bottomX = 300 − 178 = 122.
            float rowW = slots * 60f + (slots - 1) * 8f + 8f + 16f;
            float bottomX = extraX - rowW / 2f;
            for (int i = 0; i < slots; i++)
            {
                GearSlot slot = i < BottomRow.Length ? BottomRow[i] : extras[i - BottomRow.Length];
                float x = bottomX + i * 68f +
                          (i >= 2 ? IconGap : 0f) + (i >= BottomRow.Length ? 16f : 0f);
                SlotIcon(body, p, slot, x, extraY);
                // Quiver pockets hang under the quiver icon, centred on it at x + 30.
                if (slot == GearSlot.Quiver) QuiverPockets.Build(body, p, x + 30f, extraY + Icon + 5f);
            }

            // The second pair lets a class swap between two loadouts without
            // changing gear by hand.
            int activeSet = WeaponSets.Active(p);
            for (int s = 1; s <= 2; s++)
            {
                // Set labels are centred 76 px left and right of the sheet's middle, 160 px wide,
                // just below the icons; the active set is drawn in bright gold.
                float cx = extraX + (s == 1 ? -76f : 76f);
                string label = s == activeSet ? $"Set {s}  (active)" : $"Set {s}";
                UiKit.Fill(UiKit.Box("SetLabel", body, cx - 80f, extraY + Icon + 4f, 160f, 22f),
                    label, TextStyle.Caption, s == activeSet ? Theme.GoldBright : Theme.TextDim,
                    TextAnchor.MiddleCenter);
            }
            UiKit.Note(body, extraY + Icon + 40f,
                "Click a slot to choose gear, or drop an item from your inventory on it.",
                22f, TextAnchor.MiddleCenter, Theme.TextMuted, 0f, HeroWindow.ContentWidth - SheetW);
            // The bag strip under the note, centred on the sheet, with the
            // profession bag set a little apart at the end.
            const float BagGap = 68f;
            // The bag row's top edge is 70 px below the bottom of the weapon icons.
            float betweenRows = extraY + Icon + 70f;
            for (int i = 0; i < BagRow.Length; i++)
            {
                // Offsets are centred on the middle bag: for five bags, i − 2 gives −136, −68, 0,
                // 68 and 136, and the profession bag adds 16 to reach 152.
                float bx = (i - (BagRow.Length - 1) / 2f) * BagGap +
                           (i == BagRow.Length - 1 ? 16f : 0f);
                SlotIcon(body, p, BagRow[i], extraX + bx - Icon / 2f - 8f, betweenRows);
            }

            // One bordered panel down the right: the stats, or the picker for
            // the chosen slot.
            RectTransform panel = UiKit.Box("Stats", body, StatsX, 0f,
                HeroWindow.ContentWidth - StatsX, bodyH);
            UiKit.Inset(panel);
            RectTransform inner = UiKit.Stretch("Inner", panel, 16f, 8f, 16f, 8f);

            // Only one of the two is ever built. RefreshStats then returns at once in picker mode
            // and fills the values in stats mode.
            if (_picking.HasValue) BuildPicker(inner, p, _picking.Value);
            else { BuildStatsPanel(inner); }
            RefreshStats(p);
        }

        /// <summary>
        /// Each label is also the key StatHelp switches on, so renaming one needs the matching case
        /// there and the value at the same index in RefreshStats.
        /// </summary>
        private static readonly string[] AttributeLabels =
            { "Strength", "Agility", "Intellect", "Stamina", "Armor", "Health", "Stamina pool", "Gold", "Honor" };
        private static readonly string[] EnhancementLabels =
        {
            "Critical Strike", "Haste", "Hit", "Mastery", "Damage", "Movement", "Resolve (PvP)",
            "Spell Critical", "Spirit", "School damage", "Guard", "Armor bonus", "Resistances", "Carry weight",
        };

        /// <summary>
        /// Rebuilds the value Text list from scratch in label order: Item Level, the nine
        /// attributes, then the fourteen enhancements, followed by the specials row.
        /// </summary>
        private static void BuildStatsPanel(RectTransform root)
        {
            StatValues.Clear();
            var f = new Flow(root, 4f, 0f, 0f);
            f.Header("Item Level");
            _itemLevel = f.Text("", TextStyle.BodyBold, Theme.GoldBright, TextAnchor.MiddleCenter, 36f, 4f);
            _itemLevel.fontSize = 30;
            f.Header("Attributes");
            foreach (string label in AttributeLabels)
                StatValues.Add(ValueText(WithHelp(f.KeyValue(label, "", null, 24f), label)));
            f.Space(4f);
            f.Header("Enhancements");
            foreach (string label in EnhancementLabels)
                StatValues.Add(ValueText(WithHelp(f.KeyValue(label, "", null, 24f), label)));
            // The PvP rank and specials, with the full text on hover.
            f.Space(6f);
            // The specials row takes whatever height is left below the stat rows, with a 24 px
            // minimum.
            RectTransform specialRow = UiKit.TopRow("Specials", root, f.Y, Mathf.Max(24f, root.rect.height - f.Y));
            _specials = UiKit.Fill(specialRow, "", TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft);
            // Truncating keeps the visible text to what fits; the full text is in the hover
            // tooltip.
            _specials.verticalOverflow = VerticalWrapMode.Truncate;
            ItemTooltip.AttachText(specialRow.gameObject, () => _specialsFull);
        }

        /// <summary>
        /// Every line is hoverable, not just the bordered header region.
        /// </summary>
        private static RectTransform WithHelp(RectTransform row, string label)
        {
            // The lambda calls StatHelp at hover time, so live parts such as Mana per 5 seconds
            // are current.
            ItemTooltip.AttachText(row.gameObject, () => StatHelp(label));
            return row;
        }

        /// <summary>
        /// Your spec's own name plus its mastery effect, so the sheet shows
        /// the whole picture rather than just "Mastery" weighted generically.
        /// </summary>
        private static string SpecMasteryHelp()
        {
            // With no player, or no spec with mastery points, it returns a hint instead of the
            // spec's effect line.
            Player p = Player.m_localPlayer;
            string line = p == null ? null : SpecMastery.Current(p);
            return line == null ? "\n\nSpend mastery points in a spec to unlock its own Mastery effect."
                : "\n\n" + Theme.Tint("Your spec", Theme.HexGold) + "\n" + line;
        }

        /// <summary>
        /// Builds the tooltip for a stat label. Most numbers here are literals formatted into the
        /// text; only ManaPerIntellect, HasteBreakpoints, HitCap, SpiritFiveSecondRule and Mp5 come
        /// from the calculation code.
        /// </summary>
        private static string StatHelp(string label)
        {
            string head = $"<b>{label}</b>\n";
            float melee = 0.5f;
            switch (label)
            {
                case "Strength": return head + $"+{melee:0.#}% damage with melee weapons per point.\n+{1f:0} carry weight per point.";
                case "Agility": return head + $"+{melee:0.#}% damage with bows and crossbows per point.\n+{0.05f:0.##}% critical strike chance per point.\n+{0.5f:0.#} stamina per point.";
                case "Intellect": return head + $"+{melee:0.#}% spell damage and healing per point.\n+{ClassResource.ManaPerIntellect:0.##} max Mana per point (Mana classes).";
                case "Stamina": return head + $"+{1.5f:0.#} health per point.";
                case "Armor": return head + "Reduces physical damage you take (blunt, slash, pierce). The more armor, the less each hit does.";
                case "Health": return head + "How much damage you can take. Raised by Stamina, food and gear.";
                case "Stamina pool": return head + "Spent on running, jumping, dodging, blocking and attacks. Raised by Agility and food.";
                case "Gold": return head + "Your money: buy from vendors, the auction house and trainers.";
                case "Honor": return head + "Earned in PvP and battlegrounds. Spend it on PvP gear; lifetime honor raises your PvP rank.";
                case "Critical Strike": return head + $"Chance for a hit to deal {1.5f:0.#}x damage. Everyone starts at {5f:0}%; Agility and gear add more.\nAbove {30f:0}%, each extra point counts half.";
                // Joins the breakpoints with "% and "; for breakpoints 10 and 20 the text reads
                // "At 10% and 20% some abilities…".
                case "Haste": return head + $"Shortens the global cooldown between abilities (down to {0.8f:0.#} s). Capped at {50f:0}%.\nAt {string.Join("% and ", StatCalculator.HasteBreakpoints.Select(b => b.ToString("0")).ToArray())}% some abilities gain an extra charge.";
                case "Hit": return head + $"Lowers your chance to miss. Creatures above your level are harder to hit; {StatCalculator.HitCap:0.#}% removes all misses against a boss 3 levels above you.";
                case "Mastery": return head + "Strengthens your class's speciality: Rage classes get more Rage and Cleave damage, Energy classes more Energy and bow critical damage, Mana classes more Mana, spell damage and healing." + SpecMasteryHelp();
                case "Damage": return head + "Increases all the damage you deal, abilities included.";
                case "Movement": return head + $"Faster running and walking. Capped at {15f:0}%.";
                case "Resolve (PvP)": return head + "Only on PvP gear: you take less damage from players and deal more to them. Does nothing against creatures.";
                case "Spell Critical": return head + "Extra critical strike chance for spells only, added on top of Critical Strike. Rolls on caster gear.";
                case "Spirit": return head + $"+{1.5f:0.#}% Mana regeneration per point and +{0.02f:0.##}% of your health per second per point, only out of combat. Rolls on caster gear."
                    + (ClassResource.SpiritFiveSecondRule
                        ? "\nFor 5 seconds after you spend Mana, only Spirit brings Mana back: each point keeps a little of your regeneration going."
                        : "")
                    + (Player.m_localPlayer != null && ClassResource.Type == ResourceType.Mana
                        ? $"\nMana per 5 seconds now: {ClassResource.Mp5(Player.m_localPlayer):0.#}"
                        : "");
                case "Guard": return head + $"Tank gear. Per point: +{1f:0.#}% shield block power, {0.8f:0.#}% less stagger damage taken (up to {60f:0}%) and {0.4f:0.#}% less damage taken while blocking (up to {30f:0}%).";
                case "Armor bonus": return head + $"Ranger gear can roll +% Armor: it multiplies your total Armor (worn armor and Armor from gear). Counts up to {12f:0}%.";
                case "Resistances": return head + $"Less damage taken of one element: Fire, Frost, Lightning, Poison or Spirit. Rolls on armor and jewelry. Each counts up to {50f:0}%."
                    + (Player.m_localPlayer != null ? ResistDetail(StatCalculator.Get(Player.m_localPlayer)) : "");
                case "School damage": return head + "Extra damage for your spells of one school: Fire, Frost, Lightning, Spirit or Poison. Rolls on caster gear."
                    + (Player.m_localPlayer != null ? SchoolDetail(StatCalculator.Get(Player.m_localPlayer)) : "");
                case "Carry weight": return head + "How much you can carry before you slow down. Raised by Strength and belts.";
                // Labels without a case get no help text.
                default: return null;
            }
        }
        /// <summary>
        /// The value is the second Text under a KeyValue row; index 0 is the label.
        /// </summary>
        private static Text ValueText(RectTransform row) =>
            UiKit.OneLine(row.GetComponentsInChildren<Text>()[1], 3);
        /// <summary>
        /// Sets the next refresh time first, so even a skipped call waits another 0.5 s. It skips
        /// in picker mode or when the stat rows are not all built.
        /// </summary>
        private static void RefreshStats(Player p)
        {
            _nextStats = Time.unscaledTime + 0.5f;
            if (_itemLevel == null || _picking.HasValue || StatValues.Count < AttributeLabels.Length + EnhancementLabels.Length) return;

            StatSheet s = StatCalculator.Get(p);
            _itemLevel.text = $"{AverageItemLevel(p):0.0}";
            // Only a hit chance at the cap earns the "(capped)" label.
            float hit = StatCalculator.Hit(s);
            // For example, with a 9% cap a hit chance of 7.5 reads "7.5% / 9% cap", and 9 or more
            // reads "(capped)".
            string hitLine = hit >= StatCalculator.HitCap
                ? $"{hit:0.#}% {Theme.Tint("(capped)", Theme.HexGood)}"
                : $"{hit:0.#}% {Theme.Tint($"/ {StatCalculator.HitCap:0}% cap", Theme.HexDim)}";
            // "All breakpoints" only once there's nothing left to reach, not
            // at exactly the last threshold.
            float nextHaste = StatCalculator.NextHasteBreakpoint(s);
            string hasteLine = $"{StatCalculator.Haste(s):0}%" + (nextHaste > 0f
                ? $" {Theme.Tint($"(next {nextHaste:0}%)", Theme.HexDim)}"
                : $" {Theme.Tint("(all breakpoints)", Theme.HexGood)}");
            // The "reduced" note depends on the raw crit chance, while the shown number is the
            // adjusted chance from CritChance.
            float rawCrit = StatCalculator.RawCrit(s);
            string critLine = $"{StatCalculator.CritChance(s):0.#}%"
                + (rawCrit > 30f ? $" {Theme.Tint("(reduced above 30%)", Theme.HexDim)}" : "");
            // 23 entries, in the same order as the nine AttributeLabels followed by the fourteen
            // EnhancementLabels; an insertion here must match a label at the same position.
            string[] values =
            {
                $"{s[StatType.Strength]:0}", $"{s[StatType.Agility]:0}", $"{s[StatType.Intellect]:0}", $"{s[StatType.Stamina]:0}",
                $"{p.GetBodyArmor():0}",  $"{p.GetMaxHealth():0}", $"{p.GetMaxStamina():0}",
                Economy.Format(Gold.Get(p), true), Theme.Tint(Honor.Mine.ToString("N0"), "#e0a060"), critLine, hasteLine, hitLine, $"+{StatCalculator.Mastery(s):0}%",
                $"+{s[StatType.DamagePct]:0}%", $"+{StatCalculator.MoveSpeed(s):0}%", ResolveText(s),
                s[StatType.SpellCrit] > 0f ? $"+{s[StatType.SpellCrit]:0.#}%" : Theme.Tint("0%", Theme.HexDim),
                s[StatType.Spirit] > 0f ? $"{s[StatType.Spirit]:0}" : Theme.Tint("0", Theme.HexDim),
                SchoolText(s),
                s[StatType.Guard] > 0f ? $"{s[StatType.Guard]:0}" : Theme.Tint("0", Theme.HexDim),
                s[StatType.ArmorPct] > 0f ? $"+{Mathf.Min(12f, s[StatType.ArmorPct]):0.#}%" : Theme.Tint("0%", Theme.HexDim),
                ResistText(s),
                $"{p.GetMaxCarryWeight():0}",
            };
            // Writes only values that changed, so unchanged Text components are not redrawn every
            // half second.
            for (int i = 0; i < values.Length && i < StatValues.Count; i++)
                if (StatValues[i] != null && StatValues[i].text != values[i]) StatValues[i].text = values[i];
            // The mastery summary depends on the class's resource type; a player without a class
            // reads "no class".
            string resource = ClassRegistry.Of(p)?.Resource == ResourceType.Rage ? "Rage gain, Cleave damage"
                : ClassRegistry.Of(p)?.Resource == ResourceType.Energy ? "Energy regen, bow crit damage"
                : ClassRegistry.Of(p)?.Resource == ResourceType.Mana ? "Mana regen, spell damage, healing"
                : ClassRegistry.Of(p)?.Resource == ResourceType.Renown ? "Renown from deeds, healing" : "no class";
            string spec = SpecMastery.Current(p);
            // The tooltip gets the full picture: rank and honor detail, the mastery summary, the
            // spec line when there is one, and the specials summary.
            _specialsFull = PvpRankLine() + "\n" + Theme.Tint($"Mastery: {resource}", Theme.HexDim)
                + (spec != null ? "\n" + Theme.Tint(spec, Theme.HexDim) : "")
                + "\n" + Specials.Summary(p);
            // Only the rank head and a hover hint are visible in the row itself.
            string rankHead = PvpRankHead() + "  " + Theme.Tint("(hover for more)", Theme.HexDim);
            if (_specials != null && _specials.text != rankHead) _specials.text = rankHead;
        }

        /// <summary>
        /// What you currently resist, and how much.
        /// </summary>
        private static string ResistText(StatSheet s)
        {
            // Lists each resistance with a positive raw value, shown at the adjusted value from
            // StatCalculator.Resist. Fire 10 and Frost 5 read "Fire 10%, Frost 5%", while three or
            // more collapse to "3 types, best 12%". The loop relies on FireRes to SpiritRes being
            // contiguous in the enum.
            var parts = new System.Collections.Generic.List<string>();
            float best = 0f;
            for (StatType t = StatType.FireRes; t <= StatType.SpiritRes; t++)
            {
                if (s[t] <= 0f) continue;
                parts.Add($"{StatSheet.Label(t).Replace(" resistance", "")} {StatCalculator.Resist(s, t):0.#}%");
                best = Mathf.Max(best, StatCalculator.Resist(s, t));
            }
            if (parts.Count == 0) return Theme.Tint("0%", Theme.HexDim);
            // Two fit on the line; past that the tooltip has the list.
            return parts.Count <= 2 ? string.Join(", ", parts.ToArray())
                : $"{parts.Count} types, best {best:0.#}%";
        }

        private static string ResistDetail(StatSheet s)
        {
            // The complete list for the Resistances tooltip, one per line; it is empty when there
            // are no resistances.
            var parts = new System.Collections.Generic.List<string>();
            for (StatType t = StatType.FireRes; t <= StatType.SpiritRes; t++)
                if (s[t] > 0f) parts.Add($"{StatSheet.Label(t).Replace(" resistance", "")} {StatCalculator.Resist(s, t):0.#}%");
            return parts.Count == 0 ? "" : "\n\n" + Theme.Tint("Yours", Theme.HexGold) + "\n" + string.Join("\n", parts.ToArray());
        }

        private static string SchoolDetail(StatSheet s)
        {
            // The complete list for the School damage tooltip, showing raw stat values; the loop
            // relies on FireDmg to PoisonDmg being contiguous.
            var parts = new System.Collections.Generic.List<string>();
            for (StatType t = StatType.FireDmg; t <= StatType.PoisonDmg; t++)
                if (s[t] > 0f) parts.Add($"{StatSheet.Label(t).Replace(" damage", "")} +{s[t]:0.#}%");
            return parts.Count == 0 ? "" : "\n\n" + Theme.Tint("Yours", Theme.HexGold) + "\n" + string.Join("\n", parts.ToArray());
        }

        private static string SchoolText(StatSheet s)
        {
            // Same pattern as ResistText but with raw values: two schools are listed by name, and
            // more collapse to "N schools, best +X%".
            var parts = new System.Collections.Generic.List<string>();
            float best = 0f;
            for (StatType t = StatType.FireDmg; t <= StatType.PoisonDmg; t++)
            {
                if (s[t] <= 0f) continue;
                parts.Add($"{StatSheet.Label(t).Replace(" damage", "")} +{s[t]:0.#}%");
                best = Mathf.Max(best, s[t]);
            }
            if (parts.Count == 0) return Theme.Tint("0%", Theme.HexDim);
            return parts.Count <= 2 ? string.Join(", ", parts.ToArray()) : $"{parts.Count} schools, best +{best:0.#}%";
        }

        /// <summary>
        /// Resolve has a cap, so the bare number usually reads like a gear
        /// minimum ("20") when it's already at the most it can ever do.
        /// </summary>
        private static string ResolveText(StatSheet s)
        {
            // With a cap of 20, a Resolve of 12 reads "12% / 20%", and 25 reads "20% (capped)", so
            // a value above the cap is shown as the cap.
            float v = s[StatType.Resolve];
            float cap = Pvp.PvpData.Db.gear.resolveCap;
            if (v <= 0f) return Theme.Tint("0%", Theme.HexDim);
            return v >= cap ? $"{cap:0}% {Theme.Tint("(capped)", Theme.HexGood)}" : $"{v:0}% {Theme.Tint($"/ {cap:0}%", Theme.HexDim)}";
        }

        private static string PvpRankHead()
        {
            int rank = Honor.MyRank;
            // A null title means no rank yet.
            string title = Honor.Title(rank);
            return Theme.Tint(title != null ? $"PvP rank {rank}: {title}" : "No PvP rank yet", "#e0a060");
        }

        private static string PvpRankLine()
        {
            int rank = Honor.MyRank;
            // "next at" is added only when NextRankAt returns a positive value.
            int next = Honor.NextRankAt(rank);
            string title = Honor.Title(rank);
            string what = title != null ? $"PvP rank {rank}: {title}" : "No PvP rank yet";
            string detail = $"{Honor.MineLifetime:N0} lifetime honor" + (next > 0 ? $", next at {next:N0}" : "") + $"; {PvpClient.Kills:N0} honorable kills";
            return Theme.Tint(what, "#e0a060") + " " + Theme.Tint($"({detail})", Theme.HexDim);
        }

        private static void BuildPicker(RectTransform root, Player p, GearSlot slot)
        {
            // Clearing the stat references makes RefreshStats skip while the picker is showing.
            _itemLevel = null; _specials = null; StatValues.Clear();
            var f = new Flow(root, 4f, 0f, 0f);
            f.Header("Choose: " + SlotLabel(slot));
            // Everything in the inventory that fits, highest item level first.
            List<ItemDrop.ItemData> candidates = p.GetInventory().GetAllItems()
                .Where(i => Fits(i, slot) && !ReferenceEquals(i, ItemIn(p, slot)))
                .OrderByDescending(LootRoller.ItemLevel).ToList();
            int pages = Mathf.Max(1, Mathf.CeilToInt(candidates.Count / (float)PickerPageSize));
            // The clamp handles an inventory that shrank: on page 2 of 3, dropping to 7 candidates
            // gives one page, so the picker falls back to page 0.
            _pickerPage = Mathf.Clamp(_pickerPage, 0, pages - 1);
            foreach (ItemDrop.ItemData item in candidates.Skip(_pickerPage * PickerPageSize).Take(PickerPageSize))
            {
                // Each row's callbacks capture their own item.
                ItemDrop.ItemData it = item;
                // Picking a row equips the item, closes the picker and forces a rebuild, so the
                // stat panel comes back.
                RectTransform r = f.Row(48f, false, () => { Equip(p, slot, it); _picking = null; _builtSignature = null; });
                ItemTooltip.Attach(r.gameObject, () => it);
                // The same slot frame as the inventory grid, holding the icon.
                UiKit.SlotView mini = UiKit.Slot(r, 40f, it.GetIcon());
                UiKit.PlaceInRow(mini.Root, 4f, 40f, 40f, false);
                UiKit.SetRarity(mini, RarityTint(it, 1f),
                    LootRoller.HasRarity(it) ? (int)LootRoller.GetRarity(it) : 0);
                // Shows where a candidate currently is: its custom slot tag in brackets, or
                // "(equipped)" for Valheim gear.
                string extra = it.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string js)
                    ? "  " + Theme.Tint($"({js})", Theme.HexDim)
                    : it.m_equipped ? "  " + Theme.Tint("(equipped)", Theme.HexDim) : "";
                UiKit.RowText(r, ItemCodec.DisplayName(it) + extra,
                    TextStyle.Body, 54f, root.rect.width - Icon);
            }
            if (candidates.Count == 0) f.Note("Nothing in your inventory fits this slot.", 40f, TextAnchor.MiddleCenter);

            // The pager buttons only move the page and force a rebuild; the clamp on the next
            // build keeps the page in range.
            UiKit.Pager(root, _pickerPage, pages,
                () => { _pickerPage--; _builtSignature = null; },
                () => { _pickerPage++; _builtSignature = null; },
                new Vector2(0.5f, 0f), new Vector2(0f, 72f));

            // Back returns to the stat panel; Unequip is offered when the
            // slot holds an item.
            RectTransform row = UiKit.Rect("Actions", root, new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(0f, 40f), new Vector2(0.5f, 0f));
            row.anchorMin = new Vector2(0f, 0f); row.anchorMax = new Vector2(1f, 0f);
            UiKit.Place(UiKit.Button(row, "Back", ButtonKind.Secondary, () => { _picking = null; _builtSignature = null; }, true, false, 140f).transform as RectTransform,
                new Vector2(1f, 0.5f), Vector2.zero, new Vector2(140f, 40f), new Vector2(1f, 0.5f));
            // Unequip is offered only when the slot holds an item.
            if (ItemIn(p, slot) != null)
                UiKit.Place(UiKit.Button(row, "Unequip", ButtonKind.Primary, () => { Unequip(p, slot); _picking = null; _builtSignature = null; }, true, false, 150f).transform as RectTransform,
                    new Vector2(0f, 0.5f), Vector2.zero, new Vector2(150f, 40f), new Vector2(0f, 0.5f));
        }
        private static void SlotIcon(Transform root, Player p, GearSlot slot, float x, float y)
        {
            // Builds one clickable paperdoll cell. The item is read once here for drawing, while
            // tooltips and on-use clicks read the slot again when they fire.
            ItemDrop.ItemData item = ItemIn(p, slot);
            RectTransform rt = UiKit.Box("Slot_" + slot, root, x, y, Icon, Icon);
            GameObject btn = rt.gameObject;

            Image slotImg = btn.AddComponent<Image>();
            // A transparent image gives the button a target for its clicks.
            slotImg.color = new Color(0f, 0f, 0f, 0f);

            bool picking = _picking == slot;
            // The frame is gold while this slot's picker is open, the rarity colour when filled,
            // and iron when empty; while picking, the frame's rarity level is at least 1.
            Color frame = picking ? Theme.GoldBright : item != null ? RarityTint(item, 1f) : Theme.IronLight;
            int rarity = item != null ? (int)LootRoller.GetRarity(item) : 0;
            SlotFrame.Apply(btn, frame, picking ? Mathf.Max(1, rarity) : rarity, true);

            // Empty gear slots show what belongs there rather than a word, the
            // usual paperdoll convention.
            if (item != null)
                UiKit.Img(UiKit.Stretch("Icon", rt, 7f), item.GetIcon(), Color.white, false).preserveAspect = true;
            else
            {
                // Looks up silhouette art by slot name, such as "slots/Head"; when there is none,
                // a short caption is shown instead.
                Sprite silhouette = ValheimMMO.Classes.Icons.Get("slots/" + slot);
                if (silhouette != null)
                    UiKit.Img(UiKit.Stretch("Silhouette", rt, 8f), silhouette, new Color(1f, 1f, 1f, 0.4f), false).preserveAspect = true;
                else
                {
                    // Without silhouette art, a short caption fitted to the cell.
                    Text t = UiKit.Fill(rt, SlotShort(slot), TextStyle.Caption, Theme.TextMuted,
                        TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
                    t.horizontalOverflow = HorizontalWrapMode.Wrap;
                    t.verticalOverflow = VerticalWrapMode.Overflow;
                    t.resizeTextForBestFit = true;
                    t.resizeTextMinSize = 8;
                    // Best fit can shrink the caption from the style's own size down to 8.
                    t.resizeTextMaxSize = t.fontSize;
                }
                ItemTooltip.AttachText(btn, () => "<b>" + SlotLabel(slot) + "</b>");
            }

            Button b = btn.AddComponent<Button>();
            b.targetGraphic = slotImg;
            b.transition = Selectable.Transition.None;
            Image over = UiKit.Img(UiKit.Stretch("Hover", rt, -6f), KitSprites.Glow, new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f), true);
            // Moved first so the hover glow draws behind the icon and frame.
            over.transform.SetAsFirstSibling();
            HoverFx fx = btn.AddComponent<HoverFx>();
            fx.Highlight = over;
            fx.HoverAlpha = 0.3f;
            fx.Owner = b;
            UiKit.AddClickSound(btn);

            b.onClick.AddListener(() =>
            {
                // If an inventory drag is in progress, the click drops the item onto this slot.
                // The drag is cancelled before Equip, and the content rebuilds whether or not the
                // item fits.
                ItemDrop.ItemData dragged = InventoryDrag.Current;
                if (dragged != null)
                {
                    if (Fits(dragged, slot)) { InventoryDrag.Cancel(); Equip(p, slot, dragged); }
                    else p.Message(MessageHud.MessageType.Center, "That doesn't fit in " + SlotLabel(slot));
                    _builtSignature = null;
                    return;
                }
                // Click toggles the picker for this slot; the stat panel swaps
                // into it rather than opening another window.
                _picking = _picking == slot ? null : slot;
                _pickerPage = 0;
                _builtSignature = null;
            });
            // The tooltip reads the slot at hover time rather than keeping the item drawn at build
            // time.
            if (item != null) ItemTooltip.Attach(btn, () => ItemIn(p, slot));

            // Worn items with an on-use effect, and wands, fire from the sheet
            // on a click.
            if (item != null && (Specials.HasOnUse(item) || Wands.IsWand(item)))
            {
                // A separate pointer-click trigger uses the worn item; it sits on the same object
                // as the Button, so one click both uses the item and toggles the picker.
                EventTrigger trig = btn.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
                entry.callback.AddListener(_ => WowHud.ActionBar.PressItem(ItemIn(p, slot)));
                trig.triggers.Add(entry);
            }
        }
        /// <summary>
        /// Full names for pickers and messages; any slot without a case uses its enum name.
        /// </summary>
        private static string SlotLabel(GearSlot s)
        {
            switch (s)
            {
                case GearSlot.Ring1: return "Ring 1";
                case GearSlot.Ring2: return "Ring 2";
                case GearSlot.Trinket1: return "Trinket 1";
                case GearSlot.Trinket2: return "Trinket 2";
                case GearSlot.Wand: return "Wand";
                case GearSlot.Quiver: return "Quiver";
                case GearSlot.Set1Main: return "Set 1 main hand";
                case GearSlot.Set1Off: return "Set 1 off hand";
                case GearSlot.Set2Main: return "Set 2 main hand";
                case GearSlot.Set2Off: return "Set 2 off hand";
                case GearSlot.Bag1: return "Bag 1";
                case GearSlot.Bag2: return "Bag 2";
                case GearSlot.Bag3: return "Bag 3";
                case GearSlot.Bag4: return "Bag 4";
                case GearSlot.ProfBag: return "Profession bag";
                default: return s.ToString();
            }
        }
        /// <summary>Caption for the small paperdoll cells, where "Set 1 main hand" won't fit.</summary>
        private static string SlotShort(GearSlot s)
        {
            switch (s)
            {
                case GearSlot.Back: return "Back";
                case GearSlot.Ring1:
                case GearSlot.Ring2: return "Ring";
                case GearSlot.Trinket1:
                case GearSlot.Trinket2: return "Trinket";
                case GearSlot.Set1Main:
                case GearSlot.Set2Main: return "Main";
                case GearSlot.Set1Off:
                case GearSlot.Set2Off: return "Off";
                case GearSlot.Bag1:
                case GearSlot.Bag2:
                case GearSlot.Bag3:
                case GearSlot.Bag4: return "Bag";
                case GearSlot.ProfBag: return "Prof. bag";
                default: return s.ToString();
            }
        }

        /// <summary>Frame colour from rarity, for icons and item names.</summary>
        public static Color RarityTint(ItemDrop.ItemData item, float alpha)
        {
            // Items without rarity get a neutral grey. Otherwise the colour comes from parsing the
            // rarity's HTML colour string, with the requested alpha applied.
            if (!LootRoller.HasRarity(item)) return new Color(0.45f, 0.45f, 0.45f, alpha);
            ColorUtility.TryParseHtmlString(LootRoller.RarityColor(LootRoller.GetRarity(item)), out Color c);
            c.a = alpha;
            return c;
        }
        // ----- Small bits -----------------------------------------------

        /// <summary>The main numbers as two plain lines of text.</summary>
        public static string StatLines(Player player)
        {
            // Health, stamina and armor come from the player, and the four attributes from the
            // calculated stat sheet.
            StatSheet s = StatCalculator.Get(player);
            return $"Health {player.GetMaxHealth():0}  Stamina {player.GetMaxStamina():0}  Armor {player.GetBodyArmor():0}\n" +
                   $"Str {s[StatType.Strength]:0}  Agi {s[StatType.Agility]:0}  Int {s[StatType.Intellect]:0}  Sta {s[StatType.Stamina]:0}";
        }
    }
}
