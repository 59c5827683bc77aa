using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.QuickWins;

namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// Inventory mouse tweaks. Right-click puts ONE item of the held
    /// stack down (where the game moves the whole amount); Shift +
    /// right-click takes HALF a stack; a double-click on a held stack
    /// gathers every matching item from the player's bags and any open
    /// chest into it; and holding Ctrl while dragging sweeps items from
    /// one grid into the other. Gathering respects equipped items, bags,
    /// weapon sets and the trade/soulbind rules; the sweep skips locked
    /// slots.
    /// </summary>
    [HarmonyPatch]
    public static class InventoryMouse
    {
        public static ConfigEntry<bool> On;

        /// <summary>Server gate for the whole patch: off, every behaviour
        /// falls back to vanilla.</summary>
        public static ConfigEntry<bool> ServerOn;

        private const float DoubleClickSeconds = 0.4f;

        // Private field refs: the drag state InventoryGui keeps.
        private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        /// <summary>
        /// Invoked by reflection; the argument arrays must match item, inventory and amount.
        /// </summary>
        private static readonly MethodInfo SetupDragItem = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo SelectedItem = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");

        public static void Bind(ConfigFile config)
        {
            ServerOn = ServerConfig.Bind(config, "Interface", "InventoryMouseTweaksEnabled", true,
                "Players get the inventory mouse tweaks (right-click one item, half a stack, double-click gather, Ctrl+drag to a chest)");
            On = config.Bind("Interface", "InventoryMouseTweaks", true,
                "Right-click puts one item down, Shift + right-click takes half a stack, double-click gathers matching items, Ctrl + drag moves items to the open chest");
        }

        /// <summary>
        /// A config entry that is not bound yet counts as on.
        /// </summary>
        private static bool Enabled { get { return (ServerOn == null || ServerOn.Value) && (On == null || On.Value); } }

        /// <summary>Holding a dragged item in the inventory UI.</summary>
        private static bool Holding(InventoryGui gui)
        {
            return DragGo(gui) != null && DragItem(gui) != null;
        }

        private static bool Shift
        {
            get { return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false); }
        }

        private static bool Ctrl
        {
            get { return ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false); }
        }

        // --- Right-click: one item / half a stack ---------------------

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        [HarmonyPrefix]
        private static bool InventoryGui_OnRightClickItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || player == null || player.IsTeleporting()) return true;
            // The split dialog keeps its own right-click accepting.
            if (__instance.m_splitDialog != null && __instance.m_splitDialog.IsActive) return true;

            if (Holding(__instance))
            {
                PlaceOne(__instance, grid, pos, player);
                // Returning false skips the game's right-click handling.
                return false;
            }
            if (item != null && Shift && item.m_stack > 1)
            {
                PickUp(__instance, grid, item);
                return false;
            }
            return true;
        }

        public static void PickUp(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (item == null || item.m_stack < 2 || !grid.GetInventory().ContainsItem(item)) return;
            // Rounds up, so the hand takes the larger half: a stack of 5 lifts 3 and leaves 2, and
            // a stack of 2 lifts 1.
            SetupDragItem.Invoke(gui, new object[] { item, grid.GetInventory(), (item.m_stack + 1) / 2 });
        }

        /// <summary>Moves ONE unit of the held stack into the slot the
        /// cursor is over. The whole point: left-click piles the stack
        /// down, the tweak lets you peel items off one at a time.</summary>
        public static bool PlaceOne(InventoryGui gui, InventoryGrid grid, Vector2i pos, Player p)
        {
            ItemDrop.ItemData dragged = DragItem(gui);
            Inventory dragSource = DragInventory(gui);
            Inventory target = grid.GetInventory();
            if (dragged == null || dragSource == null || target == null) return false;

            // The held item has left its source, so clear the drag state rather than placing a
            // unit that no longer exists there.
            if (!dragSource.ContainsItem(dragged))
            {
                // A null item clears the drag.
                SetupDragItem.Invoke(gui, new object[] { null, null, 1 });
                return false;
            }
            if (dragged.m_stack <= 0 || p.IsItemEquiped(dragged)) return false;
            // Quest items can only be rearranged inside their own inventory.
            if (dragged.m_shared.m_questItem && dragSource != target) return false;

            ItemDrop.ItemData occupant = target.GetItemAt(pos.x, pos.y);
            if (occupant == dragged) return false;
            // The slot must be empty or hold the same type with room left.
            if (occupant != null && (!occupant.IsSameType(dragged) || occupant.m_stack >= occupant.m_shared.m_maxStackSize))
                return false;

            int held = dragged.m_stack;
            grid.DropItem(dragSource, dragged, 1, pos);
            // Count left in the source after the drop, not the count moved; a stack that left the
            // source entirely counts as 0. With 5 held and one placed, 4 remain, so delta is 1.
            int moved = dragSource.ContainsItem(dragged) ? dragged.m_stack : 0;
            int delta = held - moved;
            if (delta <= 0) return false;

            // The drag may carry less than the whole stack, so reduce the drag amount by what was
            // placed. If any remain, cap it to what is left. Dragging 3 of a 5 stack and placing
            // one leaves a drag of 2 with 4 remaining.
            DragAmount(gui) -= delta;
            if (moved <= 0 || DragAmount(gui) <= 0)
                SetupDragItem.Invoke(gui, new object[] { null, null, 1 });
            else
                DragAmount(gui) = Mathf.Min(DragAmount(gui), moved);
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            return true;
        }

        // --- Double-click: gather matching items ----------------------

        // Time and slot of the last left-click that picked an item up.
        private static float _lastClick = -10f;
        private static InventoryGrid _lastGrid;
        private static int _lastX = -1;
        private static int _lastY = -1;

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyPrefix]
        private static bool InventoryGui_OnSelectedItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || player == null || mod != InventoryGrid.Modifier.Select || player.IsTeleporting())
                return true;

            // Unscaled time keeps the double-click window steady when the game's time scale
            // changes.
            float now = Time.unscaledTime;

            if (!Holding(__instance))
            {
                // A pickup click: remember it so a second click on the
                // same slot counts as a double-click.
                if (item != null)
                {
                    _lastClick = now;
                    _lastGrid = grid;
                    _lastX = pos.x;
                    _lastY = pos.y;
                }
                return true;
            }

            // Second click on the SAME slot within the window = "gather
            // matching items into the held stack".
            bool same = now - _lastClick <= DoubleClickSeconds
                        && grid == _lastGrid && pos.x == _lastX && pos.y == _lastY
                        && item != null && item == DragItem(__instance);
            // Any click while holding clears the timer, so a third click needs a new pickup before
            // it can count.
            _lastClick = -10f; // reset: triples are a fresh double-click decision

            if (!same) return true;

            int moved = Gather(__instance, player);
            // Returning false skips the vanilla click, so a successful gather keeps the stack in
            // hand instead of also placing it. If nothing was gathered, the click behaves as
            // usual.
            return moved <= 0;
        }

        /// <summary>Pulls matching items from the player's bags and the
        /// open container into the held stack, up to its max stack size.
        /// Returns total units moved.</summary>
        public static int Gather(InventoryGui gui, Player p)
        {
            ItemDrop.ItemData held = DragItem(gui);
            Inventory source = DragInventory(gui);
            if (held == null || source == null || !source.ContainsItem(held)) return 0;
            // Only whole-stack drags gather; a partial (split) drag returns 0.
            if (DragAmount(gui) < held.m_stack || p.IsItemEquiped(held)) return 0;

            int max = held.m_shared.m_maxStackSize;
            // Non-stackable items and already full stacks have nothing to gather.
            if (max <= 1 || held.m_stack >= max) return 0;

            Inventory pinv = p.GetInventory();
            List<Inventory> sources = new List<Inventory> { pinv };
            Container open = OpenContainer(gui);
            if (open != null && open.GetInventory() != null && open.GetInventory() != pinv)
                sources.Add(open.GetInventory());
            if (!sources.Contains(source)) return 0; // held stack is from neither the player nor the open chest

            int before = held.m_stack;
            foreach (Inventory inv in sources)
            {
                // Snapshot the list, because MoveItemToThis changes the inventory while it is
                // being walked.
                foreach (ItemDrop.ItemData sis in inv.GetAllItems().ToList())
                {
                    if (held.m_stack >= max) break;
                    if (sis == held || sis.m_stack <= 0 || !sis.IsSameType(held)) continue;
                    if (inv == pinv)
                    {
                        // From the player's own inventory, only loose bag items are taken.
                        // Anything equipped, any bag, jewellery or weapon-set item stays.
                        if (!InventoryLayout.InBags(sis) || sis.m_equipped || p.IsItemEquiped(sis)
                            || LootRoller.IsJewelryEquipped(sis) || Bags.IsEquipped(sis) || Bags.IsBag(sis)
                            || WeaponSets.InSet(sis)) continue;
                    }
                    // Items already in the held stack's inventory always merge. Items from the
                    // other inventory must be tradable and not quest items.
                    if (inv == source || (!sis.m_shared.m_questItem && Binding.CanTrade(sis)))
                    {
                        int amount = Mathf.Min(max - held.m_stack, sis.m_stack);
                        // Merges into the held stack's own slot. With max 50, held 30 and a
                        // matching 25, this moves 20.
                        source.MoveItemToThis(inv, sis, amount, held.m_gridPos.x, held.m_gridPos.y);
                    }
                }
            }

            int moved = held.m_stack - before;
            if (moved > 0)
            {
                DragAmount(gui) = held.m_stack; // keep the drag icon's count right
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            }
            return moved;
        }

        // --- Ctrl + drag: move into the open container ----------------

        /// <summary>Slots already carried by the current drag, so one slot is
        /// grabbed once.</summary>
        private static readonly HashSet<ItemDrop.ItemData> Done = new HashSet<ItemDrop.ItemData>();
        private static bool _dragging;
        private static InventoryGrid _origin;

        /// <summary>Items the Ctrl+drag sweep has carried across
        /// (QA: "prove it moved").</summary>
        public static int LastDragMoved;

        /// <summary>Avec Ctrl tenu pendant un glisser ET un conteneur
        /// ouvert, tout objet sous le passage de la souris est déplacé
        /// vers l'autre grille, une seule fois par case.</summary>
        public static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            Container cont = gui != null ? OpenContainer(gui) : null;
            bool leftHeld = Input.GetMouseButton(0);
            // Any broken condition ends the sweep and forgets its slots, so the next Ctrl-drag
            // starts fresh. A picked-up item in hand also blocks it.
            if (!Enabled || gui == null || !InventoryGui.IsVisible() || cont == null || !leftHeld || !Ctrl || Holding(gui)
                || Player.m_localPlayer == null
                || (gui.m_splitDialog != null && gui.m_splitDialog.IsActive))
            {
                _dragging = false;
                _origin = null;
                Done.Clear();
                return;
            }

            Vector3 m = ZInput.pointerPosition;
            // Pointer position is truncated to whole pixels for the grid lookup.
            Vector2i mouse = new Vector2i((int)m.x, (int)m.y);
            InventoryGrid hit = null;
            ItemDrop.ItemData item = null;
            // The player grid is checked first.
            InventoryGrid[] grids = { gui.m_playerGrid, ContainerGrid(gui) };
            foreach (InventoryGrid g in grids)
            {
                if (g == null || !g.gameObject.activeInHierarchy) continue;
                item = g.GetItem(mouse);
                if (item != null) { hit = g; break; }
            }

            if (!_dragging)
            {
                _dragging = true;
                _origin = hit;
                Done.Clear();
                // The slot where the drag starts is marked done, so it is never carried.
                if (item != null) Done.Add(item);
                return;
            }
            if (item == null) return;

            // A drag that started over an empty spot takes its origin from the first grid it
            // reaches.
            if (_origin == null) _origin = hit;
            // N'agit que si le pointeur est sur une nouvelle case (Done), et
            // seulement dans la même grille d'origine : on balaie le coffre si
            // la main est parti de là, et l'inventaire sinon.
            if (hit != _origin || !Done.Add(item)) return;
            if (item.m_shared.m_questItem) return;
            // InventorySort lock support: a locked slot is not carried.
            if (SlotLocks.IsLocked(item)) return;

            int before = item.m_stack;
            // The Move modifier makes the OnSelectedItem prefix step aside, so the game's own
            // quick-move carries the item to the other grid.
            SelectedItem.Invoke(gui, new object[] { hit, item, item.m_gridPos, InventoryGrid.Modifier.Move });
            // Count what left the origin grid by LOSS (QA: prove the move
            // landed).
            LastDragMoved += Mathf.Max(0, before - (hit.GetInventory().ContainsItem(item) ? item.m_stack : 0));
        }

        public static object State()
        {
            InventoryGui gui = InventoryGui.instance;
            return new
            {
                enabled = Enabled,
                invOpen = gui != null && InventoryGui.IsVisible(),
                holding = gui != null && Holding(gui),
                held = gui != null && Holding(gui) ? DragAmount(gui) : 0,
                heldMax = gui != null && Holding(gui) ? DragItem(gui).m_stack : 0,
                hasContainer = gui != null && OpenContainer(gui) != null,
                dragMoved = LastDragMoved
            };
        }
    }
}
