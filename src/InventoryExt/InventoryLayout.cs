/*
 * Reshapes the player's inventory into a fixed 8 × 20 grid whose usable part is worked out from
 * the equipped bags each time it is asked, using Harmony patches on the game's inventory and grid
 * classes. ShapeOf scans the items into a Shape, and CellAt classifies any coordinate against that
 * Shape. The placement patches (FindEmptySlot, AddItem, CanAddItem, DropItem) use these to choose,
 * accept or refuse cells. AddItem prefixes store the incoming item in _placing for the
 * FindEmptySlot replacement, and finalizers restore it. The grid is built only for rows above the
 * hidden ones, and a postfix positions, scrolls and marks its elements, while Tick periodically
 * runs Reconcile and resizes the GUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Loot;
using ValheimMMO.UI;

namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// The player inventory runs at its full height (20 rows) at all times.
    /// Every grid element exists for every row; rows that are not currently open
    /// are pushed far off the visible area, and the grid scrolls once the open
    /// rows exceed MaxRows.
    ///
    /// Layout (8 wide):
    ///   0..3   the 32 base cells, always open
    ///   4..13  up to 80 bag cells (10 rows), opened by equipped regular bags
    ///   14..16 profession bag cells, taking only items of that bag's kind
    ///   17..19 hidden cells holding equipped gear, bags and weapon set items
    /// Items that end up in a cell that no longer holds them are moved to a free
    /// cell, and a bag change that would strand items is refused.
    /// </summary>
    [HarmonyPatch]
    public static class InventoryLayout
    {
        // ---- geometry ----------------------------------------------------

        public const int Width = 8;          // the game's own inventory width
        /// <summary>
        /// Rows below BaseRows never scroll: the layout postfix shifts only display rows at or
        /// beyond this value.
        /// </summary>
        public const int BaseRows = 4;       // rows 0-3, the guaranteed floor
        /// <summary>
        /// Equals MaxBagRows × Width (10 × 8). ShapeOf clamps summed bag slots to it, and
        /// CanChangeBags refuses any change that would exceed it.
        /// </summary>
        public const int MaxBagSlots = 80;   // ten rows of regular bag
        public const int MaxBagRows = 10;
        /// <summary>
        /// A bag cell's index is (y - BagStart) * Width + x, so (3, 5) is index 11 and is open only
        /// when BagSlots is at least 12.
        /// </summary>
        public const int BagStart = 4;

        public const int SpecialRows = 3;
        /// <summary>
        /// Profession rows sit after all ten bag rows in storage even when fewer bag rows are open;
        /// DisplayRow draws them directly under the open bag rows.
        /// </summary>
        public const int SpecialStart = BaseRows + MaxBagRows;      // 14
        public const int HiddenRows = 3;
        /// <summary>
        /// Also the grid height for player inventories: GridHeight returns it, so the UI builds
        /// elements for rows 0-16 only.
        /// </summary>
        public const int HiddenStart = SpecialStart + SpecialRows;  // 17
        public const int TotalRows = HiddenStart + HiddenRows;      // 20

        public const int OldHiddenStart = 8;
        public const int OldTotalRows = OldHiddenStart + HiddenRows; // 11

        /// <summary>
        /// Game time before which Tick returns early; each run pushes it 0.25 seconds ahead.
        /// </summary>
        private static float _nextReconcile;
        /// <summary>
        /// The item currently being added, set by the AddItem prefixes so the FindEmptySlot
        /// replacement can prefer profession cells that accept it. Null means no item-specific
        /// preference.
        /// </summary>
        [ThreadStatic]
        private static ItemDrop.ItemData _placing;
        /// <summary>
        /// Set by Refuse so the latest refusal text can be read after the on-screen message has
        /// gone.
        /// </summary>
        public static string LastRefusal;
        /// <summary>
        /// Name of the overlay child Mark creates under a grid element; Mark looks it up by this
        /// name so each element gets only one overlay.
        /// </summary>
        private const string TintName = "ValheimMMO_BagMark";
        /// <summary>
        /// Rows by which the bag and profession rows are shifted up. The layout postfix clamps it
        /// to 0..ScrollRange on every update.
        /// </summary>
        public static int ScrollRow;

        /// <summary>
        /// Used as a set of player inventories, with null values. The weak table does not keep an
        /// inventory alive, so its entry goes when the inventory is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, object>
            PlayerInventories = new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, object>();

        /// <summary>
        /// Reconcile moves items by writing m_gridPos directly, then calls this method once with
        /// (false, false) so the change is propagated.
        /// </summary>
        private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Last row count Tick passed to SetInventorySize; -1 makes the first Tick always send a
        /// size.
        /// </summary>
        private static int _lastVisibleRows = -1;
        /// <summary>Most rows shown at once before the grid scrolls.</summary>
        public static int MaxRows = int.MaxValue;
        /// <summary>
        /// Filled lazily by KindIcon, holding only icons that were actually found.
        /// </summary>
        private static readonly Dictionary<BagKind, Sprite> KindIcons = new Dictionary<BagKind, Sprite>();

        // ---- classification ---------------------------------------------

        /// <summary>A player inventory is one registered when its player woke up.</summary>
        public static bool IsPlayerInventory(Inventory inv)
            => inv != null && PlayerInventories.TryGetValue(inv, out _);

        /// <summary>Slots opened by the equipped bags: regular bags add up to
        /// MaxBagSlots, the first profession bag in its slot opens the special rows.</summary>
        public static Shape ShapeOf(Inventory inv) {
            // The default Shape has zero slots and no profession bag, which gives 32 open cells
            // and four visible rows.
            var s = default(Shape);
            foreach (var item in inv.GetAllItems()) {
                if (!Bags.IsEquipped(item)) continue;
                BagDef def = Bags.Def(item);
                if (def == null) continue;
                if (!def.IsProfession) {
                    // Regular bags add up with no cap inside the loop. For example, bags of 24 and
                    // 64 slots give 88, and the clamp after the loop cuts this to 80.
                    s.BagSlots += def.Slots;
                } else if (Bags.InProfessionSlot(item) && s.SpecialBag == null) {
                    // Only the first equipped profession bag that is in its profession slot
                    // counts; any later ones leave the Shape unchanged.
                    s.SpecialBag = item;
                    // Capped at the 24 cells of the three profession rows.
                    s.SpecialSlots = Mathf.Min(def.Slots, SpecialRows * Width);
                    s.SpecialKind = def.Kind;
                }
            }
            s.BagSlots = Mathf.Min(MaxBagSlots, s.BagSlots);
            return s;
        }

        public static int VisibleRows(Inventory inv) => ShapeOf(inv).VisibleRows;

        public static int BagSlots(Inventory inv) => ShapeOf(inv).BagSlots;

        /// <summary>
        /// Bag and profession cells open in index order. With BagSlots 20, (3, 6) is index 19 and
        /// counts as Bag, while (4, 6) is index 20 and counts as Locked. A negative y, or x outside
        /// 0..7, or y of 20 or more gives Locked.
        /// </summary>
        public static Cell CellAt(Shape s, int x, int y) {
            if (x < 0 || x >= Width || y < 0) return Cell.Locked;
            if (y < BaseRows) return Cell.Base;
            if (y < SpecialStart)
                return (y - BagStart) * Width + x < s.BagSlots ? Cell.Bag : Cell.Locked;
            if (y < HiddenStart)
                return (y - SpecialStart) * Width + x < s.SpecialSlots ? Cell.Special : Cell.Locked;
            return y < TotalRows ? Cell.Hidden : Cell.Locked;
        }

        public static Cell CellAt(Inventory inv, int x, int y) => CellAt(ShapeOf(inv), x, y);

        /// <summary>
        /// Hidden and Locked cells are not open; only open cells are drawn by the grid.
        /// </summary>
        public static bool IsOpen(Cell c) =>
            c == Cell.Base || c == Cell.Bag || c == Cell.Special;

        // ---- pickup ------------------------------------------------------

        public static bool InBags(ItemDrop.ItemData item) => item.m_gridPos.y < HiddenStart;

        /// <summary>Whether item belongs in the given cell: base and bag cells take
        /// anything, profession cells only what the profession bag accepts.</summary>
        public static bool CanHold(Shape s, int x, int y, ItemDrop.ItemData item) {
            // Hidden cells return false here. Fits allows them separately, and Reconcile checks
            // hidden rows with ShouldHide instead.
            switch (CellAt(s, x, y)) {
                case Cell.Base:
                case Cell.Bag:     return true;
                // A profession cell needs an actual item to test, so a null item is never held
                // there.
                case Cell.Special: return item != null && Bags.Accepts(s.SpecialKind, item);
                default:           return false;
            }
        }

        /// <summary>A free cell for item: profession cells first when they accept it,
        /// then the base and bag cells from the top or from the bottom.</summary>
        public static Vector2i FindFree(Inventory inv, Shape s, ItemDrop.ItemData item, bool topFirst) {
            // Profession cells are tried first only for an item the profession kind accepts, so a
            // null item skips them. Base and bag cells are then scanned by linear index: with
            // BagSlots 16 there are 48 open cells, and a bottom-first scan starts at index 47,
            // which is (7, 5). Hidden cells are never returned; (-1, -1) means that no cell is
            // free.
            if (item != null && s.SpecialSlots > 0 && Bags.Accepts(s.SpecialKind, item)) {
                for (int i = 0; i < s.SpecialSlots; i++) {
                    int x = i % Width, y = SpecialStart + i / Width;
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
                }
            }
            int open = BaseRows * Width + s.BagSlots;
            for (int n = 0; n < open; n++) {
                int i = topFirst ? n : open - 1 - n;
                int x = i % Width, y = i / Width;
                if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Base and bag cells are always counted. Profession cells are counted only for an item the
        /// profession kind accepts, so the null-item callers report general free cells only.
        /// </summary>
        public static int FreeCells(Inventory inv, Shape s, ItemDrop.ItemData item) {
            int free = 0;
            for (int i = 0; i < BaseRows * Width + s.BagSlots; i++)
                if (inv.GetItemAt(i % Width, i / Width) == null) free++;
            if (item != null && s.SpecialSlots > 0 && Bags.Accepts(s.SpecialKind, item)) {
                for (int i = 0; i < s.SpecialSlots; i++)
                    if (inv.GetItemAt(i % Width, SpecialStart + i / Width) == null) free++;
            }
            return free;
        }

        /// <summary>Equipped jewelry, bags, weapon set items and worn armor live in
        /// the hidden rows.</summary>
        public static bool ShouldHide(ItemDrop.ItemData item) {
            // Jewelry, bags and weapon set items are hidden by these checks regardless of
            // m_equipped. Other equipped items are hidden only for the armor-like types below, so
            // equipped weapons and tools stay in open cells.
            if (LootRoller.IsJewelryEquipped(item) || Bags.IsEquipped(item) || WeaponSets.InSet(item))
                return true;
            if (!item.m_equipped) return false;
            switch (item.m_shared.m_itemType) {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Records the reason and shows it to the player.</summary>
        public static void Refuse(Player p, string reason) {
            // A null player still records the reason but shows no message.
            LastRefusal = reason;
            if (p != null)
                p.Message(MessageHud.MessageType.Center, reason);
        }

        // ---- inventory size ----------------------------------------------

        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void Player_Awake(Player __instance) {
            // Registers the inventory so that every patch here treats it as a player inventory.
            // The guard is needed because ConditionalWeakTable.Add throws when the key is already
            // present. Height is then set to all 20 rows so that every row exists from the start.
            Inventory inv = __instance.GetInventory();
            if (!PlayerInventories.TryGetValue(inv, out _))
                PlayerInventories.Add(inv, null);
            inv.SetHeight(TotalRows);
        }

        [HarmonyPatch(typeof(Player), "SetInventorySize")]
        [HarmonyPrefix]
        private static bool Player_SetInventorySize(Player __instance) {
            Inventory inv = __instance.GetInventory();
            inv.SetHeight(TotalRows);
            if (__instance == Player.m_localPlayer && InventoryGui.instance != null)
                InventoryGui.instance.SetInventorySize(Mathf.Min(VisibleRows(inv), Mathf.Max(5, MaxRows)));
            return false;
        }

        // ---- placement ---------------------------------------------------

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        private static void Inventory_AddItem_Placing(ItemDrop.ItemData item, out ItemDrop.ItemData __state) {
            // The previous _placing is saved in __state so that a nested AddItem restores the
            // outer item rather than clearing it.
            __state = _placing;
            _placing = item;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyFinalizer]
        private static void Inventory_AddItem_Placed(ItemDrop.ItemData __state) {
            // A finalizer runs even when AddItem throws, so _placing is restored in every case.
            _placing = __state;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        [HarmonyPrefix]
        private static void Inventory_AddItemByName_Placing(string name, out ItemDrop.ItemData __state) {
            // The by-name overload has no item yet, so one is cloned from the prefab to let
            // FindFree test profession acceptance. When no prefab with an ItemDrop is found,
            // _placing keeps its outer value.
            __state = _placing;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            _placing = drop.m_itemData.Clone();
            _placing.m_dropPrefab = prefab;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        [HarmonyFinalizer]
        private static void Inventory_AddItemByName_Placed(ItemDrop.ItemData __state) {
            _placing = __state;
        }

        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        [HarmonyPrefix]
        private static bool Inventory_FindEmptySlot(Inventory __instance, bool topFirst, ref Vector2i __result) {
            if (!IsPlayerInventory(__instance)) return true;
            __result = FindFree(__instance, ShapeOf(__instance), _placing, topFirst);
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        [HarmonyPostfix]
        private static void Inventory_HaveEmptySlot(Inventory __instance, ref bool __result) {
            // Overrides the game's answer with the count of free general cells, ignoring
            // profession cells.
            if (IsPlayerInventory(__instance))
                __result = FreeCells(__instance, ShapeOf(__instance), null) > 0;
        }

        [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
        [HarmonyPostfix]
        private static void Inventory_GetEmptySlots(Inventory __instance, ref int __result) {
            if (IsPlayerInventory(__instance))
                __result = FreeCells(__instance, ShapeOf(__instance), null);
        }

        [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyPostfix]
        private static void Inventory_CanAddItem(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result) {
            if (!IsPlayerInventory(__instance)) return;
            // A stack of zero or less means the whole stack of the item.
            if (stack <= 0) stack = item.m_stack;
            // The item fits when room in existing partial stacks plus free cells times the maximum
            // stack size covers the amount. For example, 10 spare in partial stacks plus 2 free
            // cells with a maximum stack of 50 gives 110, which is enough for 100.
            __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                + FreeCells(__instance, ShapeOf(__instance), item) * item.m_shared.m_maxStackSize >= stack;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        private static bool Inventory_AddItemAt(Inventory __instance, ItemDrop.ItemData item, int x, int y,
                                                bool skipValidPositionCheck, ref bool __result) {
            // An explicit skip flag bypasses the check. Otherwise Fits decides, and a refused
            // position makes AddItem report false without running.
            if (skipValidPositionCheck || !IsPlayerInventory(__instance) || Fits(__instance, item, x, y))
                return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPrefix]
        private static bool Inventory_AddItemPos(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result) {
            // Same check for the Vector2i overload, which has no skip flag.
            if (!IsPlayerInventory(__instance) || Fits(__instance, item, pos.x, pos.y))
                return true;
            __result = false;
            return false;
        }

        public static bool Fits(Inventory inv, ItemDrop.ItemData item, int x, int y) {
            Shape s = ShapeOf(inv);
            // Hidden cells always fit, so code that places equipped items there is not blocked.
            // Locked cells and profession cells of the wrong kind do not fit.
            return CellAt(s, x, y) == Cell.Hidden || CanHold(s, x, y, item);
        }

        /// <summary>Why item may not go to (x, y), or null when it may.</summary>
        public static string WhyNot(Inventory inv, ItemDrop.ItemData item, int x, int y) {
            Shape s = ShapeOf(inv);
            Cell cell = CellAt(s, x, y);
            // Profession cells exist only when SpecialSlots is above zero, and ShapeOf sets that
            // together with SpecialBag, so SpecialBag is set here.
            if (cell == Cell.Special && !CanHold(s, x, y, item))
                return "The " + Localization.instance.Localize(s.SpecialBag.m_shared.m_name)
                    + " only takes " + Bags.What(s.SpecialKind);
            if (cell == Cell.Locked)
                return "That slot is locked";
            // Open cells that hold the item, and hidden cells, give null.
            return null;
        }

        /// <summary>Refuses a drop onto a cell that does not take the item, and a swap
        /// whose displaced item could not take the dragged item's place.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix]
        [HarmonyPriority(801)]
        private static bool InventoryGrid_DropItem(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
                                                   int amount, Vector2i pos, ref bool __result) {
            // A null item is left to the original method.
            Inventory target = __instance.GetInventory();
            if (item == null) return true;
            string why = IsPlayerInventory(target) ? WhyNot(target, item, pos.x, pos.y) : null;
            // When the drag comes from a player inventory, the displaced item goes back to the
            // dragged item's old cell, so that cell must accept it too. A swap is expected when
            // the whole stack is dragged and the two items would not merge: they have different
            // names, the item cannot stack, or they differ in quality where quality applies.
            if (why == null && IsPlayerInventory(fromInventory) && target != null) {
                ItemDrop.ItemData other = target.GetItemAt(pos.x, pos.y);
                bool swaps = other != null && other != item && item.m_stack == amount
                    && (other.m_shared.m_name != item.m_shared.m_name
                        || other.m_shared.m_maxStackSize == 1
                        || item.m_shared.m_maxQuality > 1 && other.m_quality != item.m_quality);
                if (swaps)
                    why = WhyNot(fromInventory, other, item.m_gridPos.x, item.m_gridPos.y);
            }
            // A refusal shows the reason, makes DropItem report false and skips the original
            // method.
            if (why == null) return true;
            Refuse(Player.m_localPlayer, why);
            __result = false;
            return false;
        }

        // ---- grid layout -------------------------------------------------

        /// <summary>The grid builds elements for GridHeight rows instead of the
        /// inventory's height, so the hidden rows get no elements.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> InventoryGrid_UpdateGui_Transpiler(IEnumerable<CodeInstruction> instructions) {
            // Each call to GetHeight is replaced with a static call to GridHeight, which takes the
            // same inventory from the stack and returns an int. Labels and blocks are copied so
            // jumps and exception blocks still land on the new call.
            MethodInfo getHeight = AccessTools.Method(typeof(Inventory), "GetHeight");
            MethodInfo gridHeight = AccessTools.Method(typeof(InventoryLayout), nameof(GridHeight));
            int replaced = 0;
            foreach (var ins in instructions) {
                if (ins.Calls(getHeight)) {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Call, gridHeight) { labels = ins.labels, blocks = ins.blocks };
                } else {
                    yield return ins;
                }
            }
            // If no call was found, the method is left unchanged and every row, including the
            // hidden ones, gets an element.
            if (replaced == 0)
                Plugin.Log.LogError("InventoryLayout: could not find GetHeight call in InventoryGrid.UpdateGui");
        }

        public static int GridHeight(Inventory inv) {
            // For player inventories the grid stops before the hidden rows (17 rows); other
            // inventories keep their own height.
            if (!IsPlayerInventory(inv)) return inv.GetHeight();
            return HiddenStart;
        }

        /// <summary>
        /// Both are written by the layout postfix, so they describe the most recently laid-out
        /// player grid.
        /// </summary>
        public static bool Scrolls { get; private set; }
        public static int ScrollRange { get; private set; }

        /// <summary>The row a cell is drawn on: profession rows follow right after
        /// the open bag rows.</summary>
        public static int DisplayRow(Shape s, int y) {
            // With BagSlots 20, BagRows is 3, so profession row 14 is drawn at row 7 and row 15 at
            // row 8. Other rows keep their own index.
            if (y < SpecialStart || y >= HiddenStart) return y;
            return BaseRows + s.BagRows + (y - SpecialStart);
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        private static void InventoryGrid_UpdateGui_Layout(InventoryGrid __instance, List<InventoryElement> ___m_elements,
                                                           Inventory ___m_inventory) {
            // Non-player inventories keep the game's layout; their active cells only get the
            // border.
            if (___m_elements == null || ___m_elements.Count == 0 || ___m_inventory == null) return;
            if (!IsPlayerInventory(___m_inventory)) {
                foreach (var el in ___m_elements)
                    if (el != null && el.gameObject.activeSelf)
                        Mark(el, Cell.Base, ___m_inventory);
                return;
            }
            Shape s = ShapeOf(___m_inventory);
            // Positions are computed from the first element's position, with one element spacing
            // per column and per row.
            Vector2 origin = ((RectTransform)___m_elements[0].transform).anchoredPosition;
            float space = __instance.m_elementSpace;
            int rows = s.VisibleRows;
            // With 12 visible rows and MaxRows 8, 8 rows are shown and ScrollRange is 4. With 4
            // visible rows, shown is 5 and nothing scrolls.
            int shown = Mathf.Clamp(MaxRows, 5, Mathf.Max(5, rows));
            Scrolls = rows > shown;
            ScrollRange = Scrolls ? rows - shown : 0;
            ScrollRow = Mathf.Clamp(ScrollRow, 0, ScrollRange);
            foreach (var el in ___m_elements) {
                Vector2i p = el.Position;
                Cell cell = CellAt(s, p.x, p.y);
                bool visible = IsOpen(cell);
                int row = DisplayRow(s, p.y);
                // Base rows stay fixed. Scrolled rows that would move into the base area or past
                // the last shown row are hidden.
                if (visible && Scrolls && row >= BaseRows) {
                    row -= ScrollRow;
                    if (row < BaseRows || row >= shown) visible = false;
                }
                var rt = (RectTransform)el.transform;
                // Cells that are hidden are moved far away and deactivated. Positions and active
                // state are written only when they differ.
                Vector2 target = visible ? origin + new Vector2(p.x * space, -row * space) : new Vector2(origin.x, 100000f);
                if (rt.anchoredPosition != target) rt.anchoredPosition = target;
                if (el.gameObject.activeSelf != visible) el.gameObject.SetActive(visible);
                if (visible) Mark(el, cell, ___m_inventory);
            }
            // The grid root is sized to the rows actually shown.
            __instance.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(rows, shown) * space);
        }

        /// <summary>Draws the cell border on open cells and the profession bag's kind
        /// icon on empty profession cells.</summary>
        internal static void Mark(InventoryElement e, Cell c, Inventory inv) {
            // The overlay is built once per element and then only toggled. It is placed as the
            // first sibling so that it draws behind the element's own content.
            Transform tint = e.transform.Find(TintName);
            bool open = c == Cell.Bag || c == Cell.Base;
            bool special = c == Cell.Special;
            if (tint == null) {
                // Cells that get no overlay do not create one.
                if (!open && !special) return;
                var go = new GameObject(TintName, typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(e.transform, false);
                Edge(rt, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                rt.SetAsFirstSibling();
                float inset = 3f, line = 1f, iconSize = 22f;
                MarkImage(rt, "Fill", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                MarkImage(rt, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(inset, -inset - line), new Vector2(-inset, -inset));
                MarkImage(rt, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(inset, inset), new Vector2(-inset, inset + line));
                MarkImage(rt, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(inset, inset), new Vector2(inset + line, -inset));
                MarkImage(rt, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-inset - line, inset), new Vector2(-inset, -inset));
                MarkImage(rt, "Icon", new Vector2(1f, 0f), new Vector2(1f, 0f),
                    new Vector2(-inset - iconSize - 1f, inset + 1f), new Vector2(-inset - 1f, inset + 1f + iconSize));
                tint = rt;
            }
            bool show = open || special;
            if (tint.gameObject.activeSelf != show) tint.gameObject.SetActive(show);
            if (!show) return;
            // Fill is created but kept off; every marked cell gets the same border color.
            tint.Find("Fill").gameObject.SetActive(false);
            foreach (string side in new[] { "Top", "Bottom", "Left", "Right" }) {
                Transform edge = tint.Find(side);
                edge.gameObject.SetActive(true);
                edge.GetComponent<Image>().color = Theme.ProfCellBorder;
            }
            Transform iconCell = tint.Find("Icon");
            Sprite sprite = special ? KindIcon(inv) : null;
            // The kind icon appears only on empty profession cells, and only when an icon was
            // found.
            bool showIcon = special && sprite != null && inv.GetItemAt(e.Position.x, e.Position.y) == null;
            iconCell.gameObject.SetActive(showIcon);
            if (showIcon) {
                Image img = iconCell.GetComponent<Image>();
                if (img.sprite != sprite) img.sprite = sprite;
                img.color = Theme.ProfCellIcon;
            }
        }

        /// <summary>
        /// raycastTarget is off so the overlay images do not take clicks meant for the cell.
        /// </summary>
        private static void MarkImage(RectTransform parent, string name, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax) {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            Edge(rt, min, max, offMin, offMax);
            go.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// Anchors and offsets together fix the rectangle relative to its parent.
        /// </summary>
        private static void Edge(RectTransform rt, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax) {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = offMin;
            rt.offsetMax = offMax;
        }

        /// <summary>The icon of an item typical for the profession bag's kind, cached per kind.</summary>
        private static Sprite KindIcon(Inventory inv) {
            // Only found icons are cached, so a lookup made before ObjectDB is ready is tried
            // again later. Kinds not listed give no icon.
            BagKind kind = ShapeOf(inv).SpecialKind;
            if (KindIcons.TryGetValue(kind, out Sprite cached) && cached != null) return cached;
            string prefabName;
            switch (kind) {
                case BagKind.Herbs:      prefabName = "Raspberry"; break;
                case BagKind.Ore:        prefabName = "CopperOre"; break;
                case BagKind.Hides:      prefabName = "DeerHide"; break;
                case BagKind.Wood:       prefabName = "Wood"; break;
                case BagKind.Provisions: prefabName = "CookedMeat"; break;
                default:                 return null;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite icon = drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length != 0
                ? drop.m_itemData.m_shared.m_icons[0] : null;
            if (icon != null) KindIcons[kind] = icon;
            return icon;
        }

        // ---- reconcile ---------------------------------------------------

        public static void Tick() {
            Player player = Player.m_localPlayer;
            // Runs only for a local player, and at most once every 0.25 seconds of game time.
            if (player == null || Time.time < _nextReconcile) return;
            _nextReconcile = Time.time + 0.25f;
            Inventory inv = player.GetInventory();
            // Sets the full height again if anything has changed it, so the hidden rows still
            // exist before Reconcile.
            if (inv.GetHeight() != TotalRows) inv.SetHeight(TotalRows);
            BagMigration.ClientCheck(player);
            Reconcile(player, inv);
            int rows = Mathf.Min(VisibleRows(inv), Mathf.Max(5, MaxRows));
            // The GUI is resized when the row count changes, and on every run while the inventory
            // screen is visible.
            if (InventoryGui.instance != null && (rows != _lastVisibleRows || InventoryGui.IsVisible())) {
                _lastVisibleRows = rows;
                InventoryGui.instance.SetInventorySize(rows);
            }
        }

        /// <summary>Moves items that should be hidden into the hidden rows and items in
        /// cells that no longer hold them to a free cell. After migration an item with
        /// no room left is dropped in front of the player.</summary>
        public static void Reconcile(Player player, Inventory inv) {
            // The first pass moves items that should be hidden out of the visible rows, stopping
            // when the 24 hidden cells are full. The second pass relocates every item whose cell
            // no longer fits it: a hidden-row item that should not be hidden, or an item in a
            // locked cell or a profession cell of the wrong kind. Both passes iterate over a copy
            // because they change positions and remove items.
            Shape s = ShapeOf(inv);
            bool changed = false;
            bool migrated = player != null && BagMigration.Migrated(player);
            foreach (var item in inv.GetAllItems().ToList()) {
                if (ShouldHide(item) && item.m_gridPos.y < HiddenStart) {
                    Vector2i hidden = FindHidden(inv);
                    if (hidden.x < 0) break;
                    item.m_gridPos = hidden;
                    changed = true;
                }
            }
            foreach (var item in inv.GetAllItems().ToList()) {
                bool placed = item.m_gridPos.y >= HiddenStart
                    ? ShouldHide(item)
                    : CanHold(s, item.m_gridPos.x, item.m_gridPos.y, item);
                if (placed) continue;
                // A misplaced item goes to the topmost free cell first. Otherwise, if it belongs
                // in the hidden rows, it goes there.
                Vector2i free = FindFree(inv, s, item, true);
                if (free.x >= 0) {
                    item.m_gridPos = free;
                } else if (ShouldHide(item)) {
                    Vector2i hidden = FindHidden(inv);
                    if (hidden.x < 0) continue;
                    item.m_gridPos = hidden;
                } else {
                    // An item with nowhere to go stays where it is until migration is done; after
                    // that it is removed and dropped just in front of the player.
                    if (!migrated || player == null) continue;
                    inv.RemoveItem(item);
                    ItemDrop.DropItem(item, item.m_stack,
                        player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                    player.Message(MessageHud.MessageType.Center,
                        "Inventory full: " + Localization.instance.Localize(item.m_shared.m_name) + " dropped");
                }
                changed = true;
            }
            // Changed is called once after all moves rather than once for each item.
            if (changed)
                ChangedMethod.Invoke(inv, new object[] { false, false });
        }

        private static Vector2i FindHidden(Inventory inv) {
            // Scans the 24 hidden cells row by row; (-1, -1) means they are all taken.
            for (int y = HiddenStart; y < TotalRows; y++)
                for (int x = 0; x < Width; x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        // ---- bag changes -------------------------------------------------

        /// <summary>Whether the regular bags may change: removing and adding one must
        /// keep at most MaxBagSlots and leave no item in a cell that closes.</summary>
        public static bool CanChangeBags(Inventory inv, ItemDrop.ItemData removing, ItemDrop.ItemData adding, out string reason) {
            // sum is the slot total of the other equipped regular bags plus the incoming bag. For
            // example, with bags of 32 and 24 equipped, swapping the 24 for a 40 gives 72, which
            // is allowed.
            Shape s = ShapeOf(inv);
            int sum = inv.GetAllItems()
                .Where(i => Bags.IsEquipped(i) && Bags.IsRegular(i) && i != removing && i != adding)
                .Sum(i => Bags.SlotsOf(i))
                + (adding != null ? Bags.SlotsOf(adding) : 0);
            if (sum > MaxBagSlots) {
                reason = string.Format("Bags can add at most {0} slots", MaxBagSlots);
                return false;
            }
            // lost is how many bag cells would close. Removing the 24 with nothing added leaves
            // sum at 32 and lost at 24, and any other item at bag index 32 or above (from row 8)
            // blocks the change.
            int lost = s.BagSlots - sum;
            if (lost > 0 && inv.GetAllItems().Any(i => i != removing && i != adding
                    && i.m_gridPos.y >= BagStart && i.m_gridPos.y < SpecialStart
                    && (i.m_gridPos.y - BagStart) * Width + i.m_gridPos.x >= sum)) {
                reason = string.Format("Empty the last {0} slots of your bags first", lost);
                return false;
            }
            // A bag that is taken off needs a cell in the smaller layout. RoomAfter treats the
            // incoming bag's cell as free because that item leaves it.
            if (removing != null && !RoomAfter(inv, sum, adding)) {
                reason = "No room in your inventory for the bag";
                return false;
            }
            reason = null;
            return true;
        }

        private static bool RoomAfter(Inventory inv, int bagSlots, ItemDrop.ItemData leaving) {
            // Scans only the cells that stay open with bagSlots bag cells. It returns true at the
            // first empty cell or at the cell of the item that is leaving.
            for (int i = 0; i < BaseRows * Width + bagSlots; i++) {
                ItemDrop.ItemData item = inv.GetItemAt(i % Width, i / Width);
                if (item == null || item == leaving) return true;
            }
            return false;
        }

        /// <summary>Whether the profession bag may change: a used profession row only
        /// allows a bag of the same kind with enough slots.</summary>
        public static bool CanChangeProfessionBag(Inventory inv, ItemDrop.ItemData current, ItemDrop.ItemData adding, out string reason) {
            // lastUsed is the highest occupied profession index. An item at (2, 15) gives index
            // 10, so the new bag must be of the same kind with at least 11 slots. With empty
            // profession rows any change passes this check.
            Shape s = ShapeOf(inv);
            int lastUsed = -1;
            foreach (var item in inv.GetAllItems()) {
                if (item.m_gridPos.y >= SpecialStart && item.m_gridPos.y < HiddenStart)
                    lastUsed = Mathf.Max(lastUsed, (item.m_gridPos.y - SpecialStart) * Width + item.m_gridPos.x);
            }
            BagDef def = Bags.Def(adding);
            if (lastUsed >= 0 && (def == null || def.Kind != s.SpecialKind || def.Slots <= lastUsed)) {
                reason = "Empty your "
                    + (s.SpecialBag != null ? Localization.instance.Localize(s.SpecialBag.m_shared.m_name) : "profession bag")
                    + " first";
                return false;
            }
            // Swapping out the current profession bag needs an open base or bag cell for it.
            if (current != null && !RoomAfter(inv, s.BagSlots, adding)) {
                reason = "No room in your inventory for the bag";
                return false;
            }
            reason = null;
            return true;
        }

        // ---- types -------------------------------------------------------

        public struct Shape
        {
            /// <summary>
            /// Summed regular bag slots, clamped to MaxBagSlots by ShapeOf.
            /// </summary>
            public int BagSlots;
            public int SpecialSlots;
            public BagKind SpecialKind;
            public ItemDrop.ItemData SpecialBag;

            /// <summary>
            /// Rounds up to whole rows: 20 slots give 3 rows.
            /// </summary>
            public int BagRows => (BagSlots + Width - 1) / Width;
            public int SpecialRowsShown => (SpecialSlots + Width - 1) / Width;
            /// <summary>
            /// Base rows, then open bag rows, then open profession rows. Hidden rows are not
            /// included.
            /// </summary>
            public int VisibleRows => BaseRows + BagRows + SpecialRowsShown;
        }

        /// <summary>
        /// Base, Bag and Special are the open cells. Hidden cells exist but are not drawn, and
        /// Locked cells take nothing.
        /// </summary>
        public enum Cell
        {
            Base = 0,
            Bag = 1,
            Special = 2,
            Locked = 3,
            Hidden = 4,
        }
    }
}
