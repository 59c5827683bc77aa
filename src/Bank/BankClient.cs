/*
 * Keeps a server-held vault of items and money on the client and shows it through the stock
 * inventory window. A hidden Container whose Inventory is filled from ValheimMMO_BankState
 * snapshots stands in for a chest. Every change the player makes there is diffed against the last
 * agreed contents and sent at once as a numbered batch. ValheimMMO_BankResult answers either
 * settle a batch or undo it on the player's inventory, and they refund gold taken up front for
 * rows, bag slots and deposits. Harmony patches bracket moves with EscrowClient calls, enforce
 * which cells accept which items in the bag layout, and reshape the container panel while it is
 * open, putting it back on close. Tick drops all of this when the routed RPC instance disappears
 * and registers the two handlers again on each new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using HarmonyLib;
using ValheimMMO.Currency;
using ValheimMMO.Npcs;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.InventoryExt;

namespace ValheimMMO.Bank
{
    // The bank's own panel: a detached container shown through the stock inventory window.
    //
    // Moving an item is mirrored locally first, so the window stays responsive, and the whole
    // batch is sent to the server the moment it lands. Opening the window is the only thing
    // that waits for a snapshot.

    [HarmonyPatch]
    public static class BankClient
    {
        // What the server last gave us, or what we last sent that it has not been refused.
        static List<BankItem> _confirmed = new List<BankItem>();

        /// <summary>
        /// Last snapshot from the server; null until the first one arrives and again after the
        /// connection drops, and most actions do nothing while it is null.
        /// </summary>
        static BankView _view;
        /// <summary>
        /// Built once by EnsureContainer on an inactive object never placed in the world; the
        /// patches below recognise the bank window by comparing against this reference.
        /// </summary>
        static Container _container;
        /// <summary>
        /// Always 8 columns wide; Rebuild sets its height from WindowHeight each time the contents
        /// are reloaded.
        /// </summary>
        static Inventory _inventory;
        /// <summary>
        /// Set by ShowBank and cleared by Closed; IsOpen also requires the stock window to still be
        /// showing this container.
        /// </summary>
        static bool _open;
        /// <summary>
        /// Raised by Open and lowered when a snapshot opens the window, when the server refuses
        /// "open", or in Tick after 6 seconds without an answer.
        /// </summary>
        static bool _wantOpen;
        static float _openRequestedAt;
        /// <summary>
        /// Where the player stood when asking to open; the hidden container is moved here so the
        /// stock auto-close distance is measured from that spot.
        /// </summary>
        static Vector3 _openAt;
        // Sent but not yet answered, by id, so a refusal can be undone exactly.
        static readonly Dictionary<int, BankBatch> Pending = new Dictionary<int, BankBatch>();
        /// <summary>
        /// Request id to the gold taken locally for buyrow, buysocket and deposit, so a refusal
        /// refunds exactly that amount; withdraw requests never enter it.
        /// </summary>
        static readonly Dictionary<int, long> PendingRows = new Dictionary<int, long>();

        // The last results from the server, for the debug surface.
        public static readonly List<string> Log = new List<string>();

        // Which bag sits in each of the six slots, given a snapshot's items.
        static int[] _bagSlots = new int[6];
        /// <summary>
        /// Custom data keys stripped before items are recorded or compared, so items that differ
        /// only by these keys count as the same kind.
        /// </summary>
        static readonly string[] SlotKeys = { "ValheimMMO.JewelrySlot", "ValheimMMO.BagSlot", "ValheimMMO.WeaponSet" };
        /// <summary>
        /// Private fields and the Changed method of the stock types, reached by reflection so the
        /// bank can swap in its own inventory and edit the item list without triggering per-item
        /// callbacks.
        /// </summary>
        static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory = AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> InventoryItems = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed", null, null);

        /// <summary>
        /// True only once a snapshot has arrived and it uses the bags layout; every bag-cell rule
        /// below checks this first.
        /// </summary>
        static bool BagsLayout { get { return _view != null && _view.Layout == (int)BankLayout.Bags; } }

        public static BankView View { get { return _view; } }

        /// <summary>
        /// Private InventoryGui state used to open the bank window and to run the container update
        /// against the bank inventory.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        static readonly AccessTools.FieldRef<InventoryGui, Animator> GuiAnimator = AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
        static readonly AccessTools.FieldRef<InventoryGui, bool> FirstContainerUpdate = AccessTools.FieldRefAccess<InventoryGui, bool>("m_firstContainerUpdate");
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        static readonly AccessTools.FieldRef<InventoryGui, bool> WaitForStack = AccessTools.FieldRefAccess<InventoryGui, bool>("m_waitForContainerStack");
        static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");

        // --- reopening -----------------------------------------------------------------------
        // The window keeps its height between openings, so the layout it was last built with has to
        // count as well as the contents.
        static int WindowHeight(BankView v) { return v.Layout != (int)BankLayout.Bags ? Mathf.Clamp(v.Rows, 1, 8) : 21; }
        /// <summary>
        /// The LayoutKey the window was last built from, compared in RPC_State to tell whether a
        /// fresh snapshot needs a rebuild.
        /// </summary>
        static string _windowKey = "";
        /// <summary>
        /// Joins layout, socket count and each bag slot count; a view with Layout 1, Sockets 2 and
        /// bag slots 10,6,0,0,0,0 gives "1:2:10,6,0,0,0,0", so buying a socket or swapping a bag
        /// changes the key even when no item moved.
        /// </summary>
        static string LayoutKey(BankView v)
        {
            return v == null ? ""
                : v.Layout + ":" + v.Sockets + ":" + string.Join(",", BankBags.BagSlots(v.Items).Select(n => n.ToString()).ToArray());
        }

        // True while the bank panel is the window the player sees.
        public static bool IsOpen { get { return _open && Showing(); } }
        /// <summary>
        /// The stock window counts as showing the bank only when its current container is this
        /// exact object and the window is visible.
        /// </summary>
        static bool Showing()
        {
            return _container != null && InventoryGui.instance != null
                && CurrentContainer(InventoryGui.instance) == _container && InventoryGui.IsVisible();
        }

        /// <summary>
        /// Reference comparison with the bank inventory; null is never a match.
        /// </summary>
        public static bool IsBankInventory(Inventory inv) { return inv != null && inv == _inventory; }

        // --- lifetime ------------------------------------------------------------------------

        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Raised around every direct edit of the item list so OnBankChanged ignores changes the
        /// code makes itself rather than reading them as player moves.
        /// </summary>
        static bool _loading;

        // Tick watches the peer and throws the window away the frame the connection goes.
        public static void Tick()
        {
            // Without a routed RPC instance, the view and all pending requests are dropped without
            // undo or refund, and the window is closed.
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                _view = null;
                _wantOpen = false;
                Pending.Clear();
                PendingRows.Clear();
                if (_open) Closed();
                return;
            }
            // A new instance needs the two handlers registered on it; comparing references
            // registers exactly once per instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_BankState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_BankResult", RPC_Result);
            }
            // For example, a request at 10.0 seconds with no snapshot by 16.01 seconds stops
            // waiting and tells the player.
            if (_wantOpen && Time.time - _openRequestedAt > 6f)
            {
                _wantOpen = false;
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The vault doesn't answer. Try again in a moment.");
            }
            // The feature being turned off while the window is open hides it; Closed then runs on
            // a later Tick once Showing is false.
            if (_open && !FeatureSwitches.Bank) Close();
            // Catches every other way the window can go away, such as Escape or walking off, and
            // clears the bank state.
            if (_open && !Showing()) Closed();
            // Resets the nesting count each tick so a move that never reached its postfix cannot
            // hold the depth above zero.
            _moveDepth = 0;
            // A batch sent outside any bracketed move still gets its EscrowClient.After call here.
            if (_sentSinceSave) SavedAfterMove();
            UpdateBar();
            WheelScroll();
        }

        // The wheel works wherever the pointer is over the window.
        static void WheelScroll()
        {
            // Moves the visible rows one step per wheel notch; with a range of 4 and the view at
            // row 0, scrolling up clamps back to 0.
            if (_scrollRange <= 0 || !IsOpen) return;
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) < 0.01f) return;
            // Ignores the wheel unless the pointer is inside the container panel's screen
            // rectangle.
            if (!RectTransformUtility.RectangleContainsScreenPoint(InventoryGui.instance.m_container, Input.mousePosition, null)) return;
            _scroll = Mathf.Clamp(_scroll + (wheel > 0 ? -1 : 1), 0, _scrollRange);
        }

        // --- escrow ---------------------------------------------------------------------------
        static bool Involves(Inventory a, Inventory b)
        {
            // A move counts for escrow only while the bank is open and one side of the move is the
            // bank inventory.
            return _open && _inventory != null && (a == _inventory || b == _inventory);
        }
        // Counted, so a nested move never lowers it early.
        static int _moveDepth;
        /// <summary>
        /// Set when OnBankChanged sends a batch, and cleared when EscrowClient.After has been
        /// called for it.
        /// </summary>
        static bool _sentSinceSave;

        /// <summary>
        /// Only the outermost move calls EscrowClient.Before; MoveAll moving several items counts
        /// 1, 2, 1 and calls it once.
        /// </summary>
        static void MoveStarts(bool bank) { if (bank && _moveDepth++ == 0) EscrowClient.Before(); }

        /// <summary>
        /// EscrowClient.After runs when the outermost move finishes, and only if a batch went out
        /// during it.
        /// </summary>
        static void MoveEnds(bool bank) { if (bank && --_moveDepth == 0 && _sentSinceSave) SavedAfterMove(); }

        static void SavedAfterMove()
        {
            _sentSinceSave = false;
            EscrowClient.After();
        }

        /// <summary>
        /// Every escrow prefix stores in __state whether the bank is involved, and the matching
        /// postfix at Priority.Last reads it, so start and end are always decided the same way.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Escrow_DropItem(InventoryGrid __instance, Inventory fromInventory, out bool __state)
        {
            __state = Involves(__instance.GetInventory(), fromInventory);
            MoveStarts(__state);
        }
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Escrow_DropItemDone(bool __state) { MoveEnds(__state); }

        /// <summary>
        /// Same bracket for moving an item into an inventory without a target cell.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Escrow_Move(Inventory __instance, Inventory fromInventory, out bool __state)
        {
            __state = Involves(__instance, fromInventory);
            MoveStarts(__state);
        }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Escrow_MoveDone(bool __state) { MoveEnds(__state); }

        /// <summary>
        /// Same bracket for the overload that moves a given amount to a given cell.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Escrow_MoveAt(Inventory __instance, Inventory fromInventory, out bool __state)
        {
            __state = Involves(__instance, fromInventory);
            MoveStarts(__state);
        }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Escrow_MoveAtDone(bool __state) { MoveEnds(__state); }

        /// <summary>
        /// Same bracket for moving everything from one inventory into another.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Escrow_MoveAll(Inventory __instance, Inventory fromInventory, out bool __state)
        {
            __state = Involves(__instance, fromInventory);
            MoveStarts(__state);
        }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Escrow_MoveAllDone(bool __state) { MoveEnds(__state); }

        /// <summary>
        /// Same bracket for stacking onto existing stacks.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Escrow_StackAll(Inventory __instance, Inventory fromInventory, out bool __state)
        {
            __state = Involves(__instance, fromInventory);
            MoveStarts(__state);
        }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Escrow_StackAllDone(bool __state) { MoveEnds(__state); }

        // --- calls ---------------------------------------------------------------------------

        static int _nextId;

        /// <summary>
        /// Sends one request to the server as an op name and a JSON argument; without a connection
        /// nothing happens and nothing is undone.
        /// </summary>
        static void Request(string op, string arg)
        {
            if (ZRoutedRpc.instance == null) return;
            if (!FeatureSwitches.Bank)
            {
                // The server would have refused; undo what was already done locally.
                var lost = Player.m_localPlayer;
                // A refused apply is undone only if its id was still pending, so a batch is never
                // undone twice.
                if (op == "apply")
                {
                    var batch = JsonConvert.DeserializeObject<BankBatch>(arg ?? "");
                    if (batch != null && Pending.Remove(batch.Id))
                        Undo(batch);
                }
                else if (op == "buyrow")
                {
                    // A buyrow, deposit or buysocket refund is paid only when its id is still in
                    // PendingRows, which prevents a double refund if a result also arrives.
                    var r = JsonConvert.DeserializeObject<BankRowRequest>(arg ?? "");
                    if (r != null && PendingRows.Remove(r.Id) && lost != null)
                        Gold.Add(lost, r.Price, false);
                }
                else if (op == "deposit")
                {
                    var r = JsonConvert.DeserializeObject<BankCopperRequest>(arg ?? "");
                    if (r != null && PendingRows.Remove(r.Id) && lost != null)
                        Gold.Add(lost, r.Amount, false);
                }
                else if (op == "buysocket")
                {
                    var r = JsonConvert.DeserializeObject<BankSocketRequest>(arg ?? "");
                    if (r != null && PendingRows.Remove(r.Id) && lost != null)
                        Gold.Add(lost, r.Price, false);
                }
                return;
            }
            // The routed call without a target peer goes to the server; a null argument is sent as
            // an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_BankReq", op, arg ?? "");
        }

        /// <summary>
        /// Only asks for a snapshot; the window appears later, in RPC_State, because _wantOpen is
        /// set here.
        /// </summary>
        public static void Open(QuestNpc npc = null)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (ZRoutedRpc.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "The bank is closed.");
                return;
            }
            if (!FeatureSwitches.Bank)
            {
                player.Message(MessageHud.MessageType.Center, FeatureSwitches.Off("The bank"));
                return;
            }
            _wantOpen = true;
            _openRequestedAt = Time.time;
            _openAt = player.transform.position;
            Request("open", "");
        }

        /// <summary>
        /// Hides the stock window; Tick then sees Showing fail and runs Closed.
        /// </summary>
        public static void Close()
        {
            if (IsOpen) InventoryGui.instance.Hide();
        }

        /// <summary>
        /// Stores the snapshot, refreshes the money window, then either opens the bank or refreshes
        /// an already open one.
        /// </summary>
        static void RPC_State(long sender, string json)
        {
            _view = JsonConvert.DeserializeObject<BankView>(json);
            if (_view == null) return;
            // The money window follows the vault without reopening.
            if (_money != null && _money.IsOpen) BuildMoney();
            if (_wantOpen) { ShowBank(); return; }
            // Never over a batch waiting on an answer.
            if (_open && Pending.Count == 0)
            {
                // A rebuild happens only when the height, layout key or items differ; same-cell,
                // same-stack, same-kind items leave the window alone so a drag in progress is not
                // disturbed.
                if (_inventory.GetHeight() != WindowHeight(_view) || _windowKey != LayoutKey(_view) || !Same(_confirmed, _view.Items))
                    Rebuild();
            }
        }

        /// <summary>
        /// Settles one request by its id and op, logs the outcome, and shows the server's message
        /// if there is one.
        /// </summary>
        static void RPC_Result(long sender, string json)
        {
            var result = JsonConvert.DeserializeObject<BankResult>(json);
            if (result == null) return;
            var player = Player.m_localPlayer;
            BankBatch batch;
            // Results for ids no longer pending, such as ones cleared on disconnect, change
            // nothing but the log.
            if (result.Op == "apply" && Pending.TryGetValue(result.Id, out batch))
            {
                Pending.Remove(result.Id);
                if (!result.Ok) Undo(batch);
            }
            else if (result.Op == "buyrow" || result.Op == "buysocket" || result.Op == "deposit")
            {
                long gold;
                // The stored gold is refunded only for a refusal the server did not mark as
                // already refunded.
                if (PendingRows.TryGetValue(result.Id, out gold))
                {
                    PendingRows.Remove(result.Id);
                    // Refund only when the server did not already refund it.
                    if (!result.Ok && !result.Refunded && player != null) Gold.Add(player, gold, false);
                }
            }
            // A refused open stops the wait so Tick shows no timeout message later.
            if (!result.Ok && result.Op == "open") _wantOpen = false;
            // For example, a refused apply with message "Full" is logged as "apply refused: Full".
            string line = result.Op + " " + (result.Ok ? "ok" : "refused") + (string.IsNullOrEmpty(result.Message) ? "" : ": " + result.Message);
            Log.Add(line);
            // Keeps at most the last 100 lines by dropping the oldest.
            if (Log.Count > 100) Log.RemoveAt(0);
            if (!string.IsNullOrEmpty(result.Message) && player != null)
                player.Message(MessageHud.MessageType.Center, result.Message);
        }

        // --- the window ----------------------------------------------------------------------

        // A plain container so the stock drag rules all apply; it is detached from the world.
        static void EnsureContainer()
        {
            // Made once and reused for every opening; later openings only move it and reload its
            // contents.
            if (_container != null) return;
            var go = new GameObject("ValheimMMO_Bank");
            // The object is inactive before the Container is added, so Unity does not run the
            // component's Awake.
            go.SetActive(false);
            _container = go.AddComponent<Container>();
            _container.m_name = "Bank";
            _container.m_width = 8;
            _container.m_height = 3;
            // Borrows the wooden chest's background when that prefab is loaded; any missing link
            // in the chain leaves it null.
            var bkg = ZNetScene.instance?.GetPrefab("piece_chest_wood")?.GetComponent<Container>()?.m_bkg;
            // Starts 8 by 3; Rebuild resizes the height before the window is shown.
            _inventory = new Inventory("Bank", bkg, 8, 3);
            _inventory.m_onChanged += OnBankChanged;
            // Hands the bank inventory to the container through its private field so the stock
            // window displays it.
            ContainerInventory(_container) = _inventory;
        }

        static void ShowBank()
        {
            // Cleared first so a second snapshot cannot open the window again.
            _wantOpen = false;
            if (Player.m_localPlayer == null || InventoryGui.instance == null) return;
            EnsureContainer();
            _container.transform.position = _openAt;
            Rebuild();
            // Makes the patched container update reset the grid view on its first pass.
            FirstContainerUpdate(InventoryGui.instance) = true;
            InventoryGui.instance.Show(_container, 1);
            _open = true;
        }

        /// <summary>
        /// Marks the bank closed and puts the panel back, then empties the window.
        /// </summary>
        static void Closed()
        {
            _open = false;
            RestoreGrid();
            // Empty silently: the next snapshot replaces every slot.
            if (_inventory == null) return;
            // The list is cleared directly with _loading raised, and _open is already false, so
            // OnBankChanged does not read this as withdrawing everything.
            _loading = true;
            try { InventoryItems(_inventory).Clear(); }
            finally { _loading = false; }
            _confirmed = new List<BankItem>();
        }

        /// <summary>
        /// Replaces the window contents with the current snapshot and makes them the new agreed
        /// state.
        /// </summary>
        static void Rebuild()
        {
            if (_view == null || _inventory == null) return;
            _loading = true;
            try
            {
                var items = InventoryItems(_inventory);
                items.Clear();
                // The height is set before items are added so items on lower rows of a taller
                // layout fit.
                _inventory.SetHeight(WindowHeight(_view));
                _bagSlots = BankBags.BagSlots(_view.Items);
                _sockets = _view.Sockets;
                _windowKey = LayoutKey(_view);
                foreach (var stored in _view.Items)
                {
                    var item = stored.ToItem();
                    // An item whose prefab cannot be rebuilt is left out of the window; because
                    // _confirmed comes from the window, Diff never reports it withdrawn.
                    if (item == null) Plugin.Log.LogWarning("Bank: unknown item '" + stored.Prefab + "' stays in the vault");
                    else items.Add(item);
                }
                // Changed(false, false) refreshes listeners after the bulk edit; _loading is still
                // raised, so no batch is sent.
                InventoryChanged.Invoke(_inventory, new object[] { false, false });
            }
            finally { _loading = false; }
            // Taken from the window rather than the view, so the next Diff compares like with
            // like, including any items skipped above.
            _confirmed = Snapshot();
        }

        /// <summary>
        /// Records every item with a positive stack; the slot keys are removed from the live items
        /// themselves, not just from the records.
        /// </summary>
        static List<BankItem> Snapshot()
        {
            var list = new List<BankItem>();
            foreach (var item in _inventory.GetAllItems())
            {
                foreach (var key in SlotKeys) item.m_customData.Remove(key);
                if (item.m_stack > 0) list.Add(BankItem.From(item));
            }
            return list;
        }

        /// <summary>
        /// Runs on every change to the bank inventory; a player move becomes one numbered batch
        /// sent to the server.
        /// </summary>
        static void OnBankChanged()
        {
            if (_loading || !_open || _view == null) return;
            // Items stranded on closed cells are moved or returned before the snapshot, so that
            // move is part of this batch.
            if (BagsLayout) ReturnMisplaced();
            var now = Snapshot();
            var batch = Diff(_confirmed, now);
            // The new contents become the agreed state at once; if the server refuses, Undo fixes
            // the player's side from the batch.
            _confirmed = now;
            if (batch.Empty) return;
            // Ids start at 1 and share one counter with row, socket and money requests, so every
            // pending entry has its own id.
            batch.Id = ++_nextId;
            Pending[batch.Id] = batch;
            Request("apply", JsonConvert.SerializeObject(batch));
            _sentSinceSave = true;
        }

        // Cell by cell: what left the vault is withdrawn, what came in is stored.
        public static BankBatch Diff(List<BankItem> before, List<BankItem> after)
        {
            var was = new Dictionary<int, BankItem>();
            var now = new Dictionary<int, BankItem>();
            foreach (var i in before) was[i.Y * 8 + i.X] = i;
            foreach (var i in after) now[i.Y * 8 + i.X] = i;
            var batch = new BankBatch();
            // Cells are visited in ascending order, so the same change always produces the same
            // batch.
            foreach (int cell in was.Keys.Union(now.Keys).OrderBy(c => c))
            {
                BankItem old, cur;
                was.TryGetValue(cell, out old);
                now.TryGetValue(cell, out cur);
                // Same kind in the same cell sends only the change in stack; a different kind
                // sends the whole old stack out and the whole new one in.
                if (old != null && cur != null && old.SameKind(cur))
                {
                    if (cur.Stack < old.Stack) batch.Withdraw.Add(old.Copy(old.Stack - cur.Stack));
                    else if (cur.Stack > old.Stack) batch.Store.Add(cur.Copy(cur.Stack - old.Stack));
                }
                else
                {
                    if (old != null) batch.Withdraw.Add(old.Copy(old.Stack));
                    if (cur != null) batch.Store.Add(cur.Copy(cur.Stack));
                }
            }
            return batch;
        }

        /// <summary>
        /// True when both lists have the same count and each item in a has a same-cell, same-stack,
        /// same-kind match in b.
        /// </summary>
        static bool Same(List<BankItem> a, List<BankItem> b)
        {
            if (a.Count != b.Count) return false;
            return a.All(x => b.Any(y => y.X == x.X && y.Y == x.Y && y.Stack == x.Stack && y.SameKind(x)));
        }

        // A refused batch: give back what went in, take back what came out.
        internal static void Undo(BankBatch batch)
        {
            // Nets the batch per kind before acting, so Store 5 Wood plus Withdraw 2 Wood gives
            // back 3 Wood and a kind moved in and out cancels to nothing.
            var player = Player.m_localPlayer;
            if (player == null) return;
            var net = new Dictionary<string, int>();
            var sample = new Dictionary<string, BankItem>();
            foreach (var item in batch.Store)
            {
                string key = item.KindKey();
                int n;
                net[key] = (net.TryGetValue(key, out n) ? n : 0) + item.Stack;
                // One record per kind is kept as a template for rebuilding or matching items.
                sample[key] = item;
            }
            foreach (var item in batch.Withdraw)
            {
                string key = item.KindKey();
                int n;
                net[key] = (net.TryGetValue(key, out n) ? n : 0) - item.Stack;
                sample[key] = item;
            }
            var inv = player.GetInventory();
            foreach (var kv in net)
            {
                var kind = sample[kv.Key];
                if (kv.Value > 0)
                {
                    int left = kv.Value;
                    while (left > 0)
                    {
                        // A fresh item is built from the template and handed out in chunks of at
                        // most its max stack; 120 with a max of 50 goes out as 50, 50 and 20.
                        var give = kind.Copy(1).ToItem();
                        if (give == null) break;
                        // Max(1, …) keeps the loop finite when the max stack size is zero.
                        int take = Mathf.Min(left, Mathf.Max(1, give.m_shared.m_maxStackSize));
                        give.m_stack = take;
                        left -= take;
                        // A chunk that does not fit is dropped in front of the player.
                        if (inv.CanAddItem(give)) inv.AddItem(give);
                        else ItemDrop.DropItem(give, take, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                    }
                    Plugin.Log.LogWarning(string.Format("Bank: gave back {0}x {1} the server didn't take", kv.Value, kind.Prefab));
                }
                else if (kv.Value < 0)
                {
                    int left = -kv.Value;
                    // Walks a copy of the player's items from last to first, taking from matching
                    // stacks until the net amount is covered.
                    foreach (var item in inv.GetAllItems().ToList().AsEnumerable().Reverse())
                    {
                        if (left <= 0) break;
                        // Items carrying slot keys, items outside the bag area and other kinds are
                        // never taken.
                        if (SlotKeys.Any(item.m_customData.ContainsKey) || !InventoryLayout.InBags(item) || !Record(item).SameKind(kind)) continue;
                        int take = Mathf.Min(left, item.m_stack);
                        // An equipped item is unequipped before its stack is reduced.
                        if (item.m_equipped) player.UnequipItem(item, false);
                        inv.RemoveItem(item, take);
                        left -= take;
                    }
                    // Whatever could not be found is only logged; nothing else is done to make it
                    // up.
                    if (left > 0)
                        Plugin.Log.LogWarning(string.Format("Bank: {0}x {1} the server didn't give could not be taken back", left, kind.Prefab));
                    else
                        Plugin.Log.LogWarning(string.Format("Bank: took back {0}x {1} the server didn't give", -kv.Value, kind.Prefab));
                }
            }
        }

        /// <summary>
        /// Builds a record of a live item with the slot keys removed from the record only, leaving
        /// the item untouched.
        /// </summary>
        static BankItem Record(ItemDrop.ItemData item)
        {
            var record = BankItem.From(item);
            foreach (var key in SlotKeys) record.Data.Remove(key);
            return record;
        }

        // --- money ---------------------------------------------------------------------------

        static UiWindow _money;
        static MoneyField _amount;

        /// <summary>
        /// Takes the money from the player first and records it under a new id, so a refusal can
        /// refund it; false means nothing was taken or sent.
        /// </summary>
        public static bool Deposit(long amount)
        {
            var player = Player.m_localPlayer;
            if (player == null || _view == null || amount <= 0) return false;
            // BankBags.CheckDeposit returns a reason to refuse, shown to the player, or null to go
            // on.
            string why = BankBags.CheckDeposit(_view.Copper, amount);
            if (why != null) { player.Message(MessageHud.MessageType.Center, why); return false; }
            // The balance is checked before EscrowClient.Before, so a plain shortage needs no
            // bracket.
            if (Gold.Get(player) < amount) { player.Message(MessageHud.MessageType.Center, "You don't have that much money."); return false; }
            EscrowClient.Before();
            if (!Gold.TrySpend(player, amount)) { player.Message(MessageHud.MessageType.Center, "You don't have that much money."); return false; }
            var id = ++_nextId;
            // The amount is recorded before the request goes out, so a result cannot arrive for an
            // unknown id.
            PendingRows[id] = amount;
            Request("deposit", JsonConvert.SerializeObject(new BankCopperRequest { Id = id, Amount = amount }));
            EscrowClient.After();
            return true;
        }

        // The money moves when the server answers; nothing to hold back here.
        public static bool Withdraw(long amount)
        {
            // Money reaches the player when the server answers, so no gold is taken and no
            // PendingRows entry is made.
            var player = Player.m_localPlayer;
            if (player == null || _view == null || amount <= 0) return false;
            // BankBags.CheckWithdraw works on the copper in the last snapshot and returns a reason
            // or null.
            string why = BankBags.CheckWithdraw(_view.Copper, amount);
            if (why != null) { player.Message(MessageHud.MessageType.Center, why); return false; }
            Request("withdraw", JsonConvert.SerializeObject(new BankCopperRequest { Id = ++_nextId, Amount = amount }));
            return true;
        }

        /// <summary>
        /// Reuses a live money window or creates one whose close button closes it, then fills it
        /// from the current view.
        /// </summary>
        public static void OpenMoney()
        {
            if (_money == null || !_money.Alive)
            {
                const string key = "BankMoney";
                const float width = 460f, height = 330f;
                _money = UiWindow.Create(key, width, height, () => _money.Close(true), true, false);
            }
            _money.DocksBesideBags = true;
            _money.Open();
            BuildMoney();
        }

        /// <summary>
        /// Rebuilds the whole money window from the view each time; RPC_State calls it so the
        /// figures follow every snapshot.
        /// </summary>
        static void BuildMoney()
        {
            if (_view == null) return;
            _money.SetTitle("Bank", "Your money in the bank");
            var content = _money.NewContent();
            var flow = new Flow(content, 0f, 0f, 0f);
            flow.KeyValue("In the bank", Economy.Format(_view.Copper, false), null, 24f);
            flow.KeyValue("Your money", Economy.Format(Player.m_localPlayer != null ? Gold.Get(Player.m_localPlayer) : 0L, false), null, 24f);
            flow.Space(12f);
            // The amount typed before a rebuild carries over into the new field.
            long kept = _amount != null ? _amount.Value : 0L;
            _amount = MoneyField.Create(content, kept, new Vector2(0f, 1f), new Vector2(0f, -flow.Y), _money.ContentWidth);
            _amount.Root.pivot = new Vector2(0f, 1f);
            flow.Space(48f);
            flow.Intro("Money you take out comes to your mailbox.", null, 8f);
            _money.NewFooter();
            // A successful deposit or withdraw clears the field; a refused one leaves the amount
            // for another try.
            _money.FooterButton("Put in", ButtonKind.Primary, () => { if (Deposit(_amount.Value)) _amount.Value = 0L; }, true, 0f);
            // Take out is enabled only while the snapshot shows money in the bank.
            _money.FooterButton("Take out", ButtonKind.Secondary, () => { if (Withdraw(_amount.Value)) _amount.Value = 0L; }, _view.Copper > 0, 0f);
        }

        /// <summary>
        /// Display columns for the bags layout: the first 16 bank cells, rows 0 and 1 of the 8-wide
        /// inventory, show as one 16-wide row.
        /// </summary>
        public const int Columns = 16;
        const float Pad = 20f;
        const float TitleH = 42f;
        const float BottomH = 58f;       // take/stack row plus bank cash
        /// <summary>
        /// Display rows below this one scroll; row 0 always stays in place.
        /// </summary>
        const int Pinned = 1;

        /// <summary>
        /// The panel's own ScrollRect, disabled while the bank is open and enabled again by
        /// RestoreParts.
        /// </summary>
        static UnityEngine.UI.ScrollRect _scrollOff;

        // Geometry source: Rt plus the saved anchors, pivot and size. Originals are captured
        // the first frame each piece is reshaped and put back when the window closes.
        sealed class Saved
        {
            /// <summary>
            /// Rt is the piece to restore; Active brings back whether it was shown.
            /// </summary>
            public RectTransform Rt;
            public Vector2 AnchorMin, AnchorMax, Pivot, Pos, Size;
            public Vector3 Scale;
            public bool Active;
        }

        static UnityEngine.UI.InputField _search;
        static GameObject _plate;
        static GameObject _closeButton;
        static GameObject _sortButton;
        static GameObject _buySocketButton;

        static GameObject _moneyBox;
        static GameObject _tabPlate;
        static UnityEngine.UI.Text _moneyBoxText;
        static int _sockets;
        /// <summary>
        /// Original geometry per reshaped piece, captured only the first time a piece is seen so
        /// later reshaping cannot overwrite it.
        /// </summary>
        static readonly Dictionary<RectTransform, Saved> Home = new Dictionary<RectTransform, Saved>();
        /// <summary>
        /// Objects created for the bank panel; closing hides them and the next opening shows them
        /// again.
        /// </summary>
        static readonly List<GameObject> Extras = new List<GameObject>();

        // Scrolling over the window changes which vault rows show; the slots keep their
        // items and return to where the stock inventory keeps them when the window closes.
        static int _scroll;
        /// <summary>
        /// How many display rows lie beyond the visible ones; 0 means nothing scrolls.
        /// </summary>
        static int _scrollRange;
        /// <summary>
        /// Stock anchored position of the first grid element, cached against _originFor so it is
        /// read before the element is moved.
        /// </summary>
        static Vector2 _origin;
        static InventoryElement _originFor;
        static UnityEngine.UI.Scrollbar _scrollbar;
        /// <summary>
        /// Raised while the code sets the scrollbar, so its change listener does not feed the value
        /// back into _scroll.
        /// </summary>
        static bool _settingBar;
        /// <summary>
        /// Current search text; only dims cells and never reaches the server.
        /// </summary>
        static string _filter = "";
        /// <summary>
        /// Elements already restyled, so sprites are copied once per element.
        /// </summary>
        static readonly HashSet<InventoryElement> Styled = new HashSet<InventoryElement>();
        static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElementsRef = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// Child names used to find the socket overlay and to name the buy button.
        /// </summary>
        const string SocketMark = "ValheimMMO_BankSocket";
        const string BuyMark = "ValheimMMO_BankBuy";
        /// <summary>
        /// Unscaled time until which a second click on the buy button confirms the purchase.
        /// </summary>
        static float _confirmUntil;

        /// <summary>
        /// Base and bag cells take any item; an open socket takes only items whose drop prefab
        /// BankBags.SlotsOfBag reports as a bag with slots; locked and closed cells take nothing.
        /// </summary>
        static bool Fits(ItemDrop.ItemData item, int x, int y)
        {
            var cell = BankBags.CellAt(_sockets, _bagSlots, x, y);
            if (cell == BankCell.Base || cell == BankCell.Bag) return true;
            return cell == BankCell.SocketOpen && item != null && BankBags.SlotsOfBag(item.m_dropPrefab == null ? null : item.m_dropPrefab.name) > 0;
        }

        /// <summary>
        /// Gives the player-facing reason a cell refuses an item, or null when it accepts it.
        /// </summary>
        static string WhyNot(ItemDrop.ItemData item, int x, int y)
        {
            switch (BankBags.CellAt(_sockets, _bagSlots, x, y))
            {
                case BankCell.SocketLocked: return "Buy that bag slot first";
                case BankCell.SocketOpen: return Fits(item, x, y) ? null : "Only bags go in a bag slot";
                case BankCell.Closed: return "That slot is closed";
                default: return null;
            }
        }

        // A bag holds the three rows of its region. Take the bag out only when those are empty.
        static bool BagHolds(int socket)
        {
            // A bag's region is the three rows from BankBags.RegionY(socket); any item there
            // counts as holding.
            return _inventory.GetAllItems().Any(i => i.m_gridPos.y >= BankBags.RegionY(socket) && i.m_gridPos.y < BankBags.RegionY(socket) + 3);
        }

        // Taking a bag out of its slot. The server checks the same thing again.
        static string WhyNotTake(ItemDrop.ItemData item, Inventory to, Vector2i pos)
        {
            // Only items on row 2 at columns 0 to 5, the socket cells, are ever checked.
            if (item == null || !BagsLayout || item.m_gridPos.y != 2 || item.m_gridPos.x >= 6) return null;
            // Dropping back on the bag's own cell is a put-back, not a take-out.
            if (to == _inventory && pos == item.m_gridPos) return null;
            return BagHolds(item.m_gridPos.x) ? "Empty that bag before you take it out" : null;
        }

        // Items left on cells that are no longer open move to a free cell, or back to the player.
        static void ReturnMisplaced()
        {
            // Each item on a cell that is no longer open goes to a free open cell it fits, or
            // leaves the bank.
            var player = Player.m_localPlayer;
            var items = _inventory.GetAllItems();
            foreach (var item in items.ToList())
            {
                if (BankBags.IsOpen(BankBags.CellAt(_sockets, _bagSlots, item.m_gridPos.x, item.m_gridPos.y))) continue;
                var from = item.m_gridPos;
                int rx, ry;
                // The free cell is searched for among all other items, so the item's own cell does
                // not count as taken.
                if (BankBags.FindFree(_inventory.GetAllItems().ToList().Where(i => i != item).Select(BankItem.From).ToList(), _sockets, _bagSlots, out rx, out ry) && Fits(item, rx, ry))
                {
                    item.m_gridPos = new Vector2i(rx, ry);
                    Plugin.Log.LogWarning(string.Format("Bank: moved {0} from closed cell {1},{2} to {3},{4}", item.m_shared.m_name, from.x, from.y, rx, ry));
                    continue;
                }
                // Nowhere free: straight back to the player.
                _loading = true;
                try { InventoryItems(_inventory).Remove(item); }
                finally { _loading = false; }
                // Goes to the player's inventory if it fits, otherwise dropped in front of the
                // player.
                if (player != null && player.GetInventory().CanAddItem(item))
                    player.GetInventory().AddItem(item);
                else if (player != null)
                    ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                Plugin.Log.LogWarning(string.Format("Bank: gave {0} back from closed cell {1},{2}", item.m_shared.m_name, from.x, from.y));
            }
        }

        /// <summary>
        /// Takes the socket price up front like a deposit and records it for refund if the server
        /// refuses.
        /// </summary>
        public static void BuySocket(int socket)
        {
            var player = Player.m_localPlayer;
            if (player == null || _view == null || !BagsLayout) return;
            if (_view.Sockets >= _view.MaxSockets) { player.Message(MessageHud.MessageType.Center, "Your bank has all its bag slots."); return; }
            // Sockets are bought in order: with 2 owned, only socket 2 can be bought.
            if (socket != _view.Sockets) { player.Message(MessageHud.MessageType.Center, "Buy the bag slots in order."); return; }
            var price = _view.NextSocketPrice;
            if (Gold.Get(player) < price) { player.Message(MessageHud.MessageType.Center, "Not enough money (" + Economy.Format(price, false) + " needed)"); return; }
            EscrowClient.Before();
            if (!Gold.TrySpend(player, price)) { player.Message(MessageHud.MessageType.Center, "Not enough money (" + Economy.Format(price, false) + " needed)"); return; }
            var id = ++_nextId;
            PendingRows[id] = price;
            Request("buysocket", JsonConvert.SerializeObject(new BankSocketRequest { Id = id, Socket = socket, Price = price }));
            EscrowClient.After();
        }

        /// <summary>
        /// In the bags layout, replaces the stock search with the first free open cell, or (-1,-1)
        /// when there is none.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        [HarmonyPrefix]
        static bool Inventory_FindEmptySlot(Inventory __instance, ref Vector2i __result)
        {
            if (!BagsLayout || __instance != _inventory) return true;
            int x, y;
            bool found = BankBags.FindFree(_inventory.GetAllItems().Select(BankItem.From).ToList(), _sockets, _bagSlots, out x, out y);
            __result = found ? new Vector2i(x, y) : new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// Counts empty cells over the base 16 and each bought socket's bag; with one socket
        /// holding a 10-slot bag, that is 16 base cells plus 8 on the bag's first row and 2 on the
        /// next, minus the taken ones.
        /// </summary>
        static int FreeCells()
        {
            var taken = new HashSet<int>(_inventory.GetAllItems().Select(i => i.m_gridPos.y * 8 + i.m_gridPos.x));
            int n = 0;
            for (int socket = -1; socket < _sockets; socket++)
            {
                int slots = socket < 0 ? Columns : _bagSlots[socket];
                for (int s = 0; s < slots; s++)
                {
                    int y = (socket < 0 ? 0 : BankBags.RegionY(socket)) + s / 8;
                    if (!taken.Contains(y * 8 + s % 8)) n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Empty-slot answers for the bank in the bags layout come from FreeCells, so closed cells
        /// never count as space.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        [HarmonyPostfix]
        static void Inventory_HaveEmptySlot(Inventory __instance, ref bool __result)
        {
            if (BagsLayout && __instance == _inventory) __result = FreeCells() > 0;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        [HarmonyPostfix]
        static void Inventory_GetEmptySlots(Inventory __instance, ref int __result)
        {
            if (BagsLayout && __instance == _inventory) __result = FreeCells();
        }

        /// <summary>
        /// Room is free space in matching stacks plus free cells times the max stack; 30 spare in
        /// stacks and 2 free cells at max 50 gives 130, enough for 100.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyPostfix]
        static void Inventory_CanAddItem(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!BagsLayout || __instance != _inventory) return;
            // A non-positive count means the item's whole stack.
            if (stack <= 0) stack = item.m_stack;
            __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + FreeCells() * item.m_shared.m_maxStackSize >= stack;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        static bool Inventory_AddItemAt(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool skipValidPositionCheck, ref bool __result)
        {
            // A call that skips the position check passes straight through; otherwise an item is
            // placed only on a cell it fits.
            if (skipValidPositionCheck || !BagsLayout || __instance != _inventory) return true;
            if (Fits(item, x, y)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Same cell rule for the overload that takes a grid position.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPrefix]
        static bool Inventory_AddItemPos(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!BagsLayout || __instance != _inventory) return true;
            if (Fits(item, pos.x, pos.y)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Runs before the escrow prefix and refuses drops that break the bag rules, showing the
        /// reason and skipping the stock drop.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
        static bool InventoryGrid_DropItem_Bank(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            if (!BagsLayout || item == null || !_open) return true;
            var toInv = __instance.GetInventory();
            string why = null;
            if (toInv == _inventory)
            {
                why = WhyNot(item, pos.x, pos.y);
                var occupant = why == null ? _inventory.GetItemAt(pos.x, pos.y) : null;
                // Dropping a whole stack from the bank onto another item swaps them, so the
                // occupant would land on the dragged item's old cell; a bag in a socket dropped
                // onto Wood would put Wood in the socket.
                if (why == null && occupant != null && occupant != item && fromInventory == _inventory
                    && item.m_stack == amount && !Fits(occupant, item.m_gridPos.x, item.m_gridPos.y))
                    why = "That can't go in the slot it would swap with";
                // A swap would take a bag that still holds items out of its slot.
                if (why == null && occupant != null && occupant != item && BankBags.SlotsOfBag((occupant.m_dropPrefab == null ? null : occupant.m_dropPrefab.name)) > 0
                    && pos.y == 2 && pos.x < 6 && BagHolds(pos.x)) why = "Empty that bag before you take it out";
            }
            // Any drop that starts in the bank also goes through the take-out check.
            if (why == null && fromInventory == _inventory) why = WhyNotTake(item, toInv, pos);
            if (why == null) return true;
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, why);
            __result = false;
            return false;
        }

        /// <summary>
        /// The target (-1,-1) never equals an item's cell, so every socket bag is treated as
        /// leaving.
        /// </summary>
        internal static string WhyNotLeave(Inventory from, ItemDrop.ItemData item)
        {
            if (!BagsLayout || from != _inventory) return null;
            return WhyNotTake(item, null, new Vector2i(-1, -1));
        }


        internal static void Tell(string text)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Both conditions of OwnsWindow, exposed under this name.
        /// </summary>
        internal static bool Bags1Open { get { return BagsLayout && _open; } }
        /// <summary>
        /// Moves every item except socket bags that still hold items, as one bracketed move, then
        /// tells the player how many stayed.
        /// </summary>
        internal static void TakeAllExceptHeldBags(Inventory into, Inventory from)
        {
            MoveStarts(true);
            int kept = 0;
            try
            {
                foreach (var it in from.GetAllItems().ToList())
                {
                    if (WhyNotTake(it, null, new Vector2i(-1, -1)) != null) { kept++; continue; }
                    into.MoveItemToThis(from, it);
                }
            }
            finally { MoveEnds(true); }
            if (kept > 0) Tell(kept == 1 ? "A bag with items in it stays: empty it first" : "Bags with items in them stay: empty them first");
        }

        internal static bool IsBank(Inventory inv) { return inv != null && inv == _inventory; }

        public static bool OwnsWindow { get { return _open && BagsLayout; } }

        /// <summary>
        /// Records the original geometry on first sight and returns the same transform so calls can
        /// be chained.
        /// </summary>
        static RectTransform Keep(RectTransform rt)
        {
            if (rt != null && !Home.ContainsKey(rt)) Home[rt] = new Saved { Rt = rt, AnchorMin = rt.anchorMin, AnchorMax = rt.anchorMax, Pivot = rt.pivot, Pos = rt.anchoredPosition, Size = rt.sizeDelta, Scale = rt.localScale, Active = rt.gameObject.activeSelf };
            return rt;
        }

        /// <summary>
        /// Puts every recorded piece back, forgets the records so the next opening captures afresh,
        /// turns the ScrollRect on again and hides the added objects.
        /// </summary>
        static void RestoreParts()
        {
            foreach (var s in Home.Values)
            {
                if (s.Rt == null) continue;
                s.Rt.anchorMin = s.AnchorMin;
                s.Rt.anchorMax = s.AnchorMax;
                s.Rt.pivot = s.Pivot;
                s.Rt.anchoredPosition = s.Pos;
                s.Rt.sizeDelta = s.Size;
                s.Rt.localScale = s.Scale;
                if (s.Rt.gameObject.activeSelf != s.Active) s.Rt.gameObject.SetActive(s.Active);
            }
            Home.Clear();
            if (_scrollOff != null) _scrollOff.enabled = true;
            _scrollOff = null;
            foreach (var g in Extras)
                if (g != null) g.SetActive(false);
        }

        // Anchors to top-left so the geometry is the same at any UI scale.
        static void PlaceTL(RectTransform rt, float x, float y, float w, float h)
        {
            // Writes only values that differ; PlaceTL(rt, 20, 42, w, h) leaves anchoredPosition at
            // (20, -42).
            if (rt.anchorMin != new Vector2(0f, 1f) || rt.anchorMax != new Vector2(0f, 1f)) { rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f); }
            if (rt.pivot != new Vector2(0f, 1f)) rt.pivot = new Vector2(0f, 1f);
            var pos = new Vector2(x, -y);
            var size = new Vector2(w, h);
            if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            if (rt.localScale != Vector3.one) rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Copies the stock take-all button so the new one matches its look; returns null when
        /// there is none to copy.
        /// </summary>
        static GameObject CloneButton(InventoryGui gui, RectTransform parent, string name, string label, UnityEngine.Events.UnityAction click)
        {
            if (gui.m_takeAllButton == null) return null;
            var go = UnityEngine.Object.Instantiate(gui.m_takeAllButton.gameObject, parent);
            go.name = name;
            var btn = go.GetComponent<Button>();
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(click);
            // The stock button has a Localize component that would rewrite its text.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c.GetType().Name == "Localize") UnityEngine.Object.Destroy(c);
            SetButtonText(go, label);
            return go;
        }

        /// <summary>
        /// Sets a legacy Text if the button has one, otherwise every TextMeshPro text under it.
        /// </summary>
        static void SetButtonText(GameObject button, string text)
        {
            var t = button.GetComponentInChildren<Text>(true);
            if (t != null) { if (t.text != text) t.text = text; return; }
            foreach (var tmp in button.GetComponentsInChildren<TMPro.TMP_Text>(true))
                if (tmp.text != text) tmp.text = text;
        }

        /// <summary>
        /// Runs after each bank grid update in the bags layout: sizes and places the panel, maps
        /// vault cells to display cells, applies the scroll and lays out the extra controls.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        static void InventoryGrid_UpdateGui_Bank(InventoryGrid __instance, List<InventoryElement> ___m_elements, Inventory ___m_inventory)
        {
            if (!BagsLayout) return;
            if (___m_inventory != _inventory || ___m_elements == null || ___m_elements.Count == 0) return;
            var gui = InventoryGui.instance;
            var panel = gui.m_container;
            float space = __instance.m_elementSpace;
            var origin = GridOrigin(___m_elements);
            Keep(panel);
            panel.localScale = Vector3.one;
            // Screen pixels per panel unit, used to turn layout sizes into screen-space limits.
            var s = panel.lossyScale.x > 0.0001f ? panel.lossyScale.x : 1f;
            // The panel is centred vertically between these limits and sized to fit inside them; a
            // 1080-pixel screen at scale 1 gives 24 to 950, 926 pixels.
            float bottomLimit = Screen.height - 130f * s;
            float topLimit = 24f * s;
            float barX;
            float barTop;
            float barBottom;
            // An action bar found near the middle of the screen, within 40 percent of the width,
            // moves the upper limit 12 units past its edge.
            if (ValheimMMO.WowHud.ActionBar.Bounds(out barX, out barTop, out barBottom)
                && Mathf.Abs(barX - Screen.width * 0.5f) < Screen.width * 0.4f)
                topLimit = Mathf.Max(topLimit, barBottom + 12f * s);

            // Grid width is 16 columns of the stock cell spacing, and the panel adds Pad on both
            // sides.
            float gutter = 16f * space;
            float boxes = gutter + Pad * 2f;
            float center = Screen.width * 0.5f;
            // Step left of the player's inventory when the two would overlap.
            if (gui.m_player != null && gui.m_player.gameObject.activeInHierarchy)
            {
                var corners = new Vector3[4];
                gui.m_player.GetWorldCorners(corners);
                float bankWidth = boxes * s;
                float playerRight = corners[0].x - 10f * s;
                float topY = corners[1].y + 10f * s;
                if (center + bankWidth * 0.5f > playerRight && topY > topLimit)
                {
                    if (playerRight - bankWidth >= 10f * s) center = playerRight - bankWidth * 0.5f;
                    else topLimit = Mathf.Max(topLimit, topY);
                }
            }

            // As many rows as fit on screen, at least five; the rest scroll.
            int rows = BankBags.VisibleRowsWide(_bagSlots, Columns);
            float chrome = 120f;
            // With 926 pixels, scale 1, 120 units of chrome and a spacing of 70, (926−120)/70
            // gives 11 rows; never fewer than 5.
            int fit = Mathf.Max(5, Mathf.FloorToInt(((bottomLimit - topLimit) / s - chrome) / space));
            int visible = Mathf.Min(rows, fit);
            // With 14 display rows and 11 visible, the range is 3; the clamp keeps an old scroll
            // inside a smaller range.
            _scrollRange = Mathf.Max(0, rows - visible);
            _scroll = Mathf.Clamp(_scroll, 0, _scrollRange);
            float panelWidth = boxes;
            float panelHeight = chrome + visible * space;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(panelWidth, panelHeight);
            // Reset only when the panel has actually left its place.
            var target = new Vector3(center, (topLimit + bottomLimit) * 0.5f, 0f);
            // Only a move of more than half a pixel resets the position, so a settled panel is
            // left alone.
            if ((panel.position - target).sqrMagnitude > 0.25f) panel.position = target;

            var bar = Keep(__instance.m_gridRoot.parent as RectTransform);
            var root = Keep(__instance.m_gridRoot);
            // The grid's parent sits under the title and spans the visible rows; the grid root
            // fills it from the top left.
            PlaceTL(bar, Pad, TitleH, gutter, visible * space);
            root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = new Vector2(gutter, visible * space);

            // Wheel scrolling is ours; the panel's own scroller stays off while the bank is open.
            var sr = bar.GetComponentInParent<UnityEngine.UI.ScrollRect>();
            // Disables the ScrollRect and remembers it once, so the wheel only drives _scroll.
            if (sr != null && sr.enabled) { sr.enabled = false; _scrollOff = sr; }

            if (__instance.m_scrollbar != null && __instance.m_scrollbar.gameObject.activeSelf)
                __instance.m_scrollbar.gameObject.SetActive(false);
            // The stock background and darkening layers are hidden while the bank plate stands in
            // for them.
            foreach (var name in new[] { "Bkg", "Darken" })
            {
                var t = panel.Find(name);
                if (t != null) { Keep(t as RectTransform); if (t.gameObject.activeSelf) t.gameObject.SetActive(false); }
            }
            // The plate is made once, kept behind everything else and set to ignore raycasts so
            // clicks reach the cells.
            if (_plate == null)
            {
                var po = UiKit.Stretch("ValheimMMO_BankPlate", panel, 0f);
                UiKit.Plate(po, 0.97f, true);
                foreach (var g in po.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) g.raycastTarget = false;
                po.SetAsFirstSibling();
                _plate = po.gameObject;
                Extras.Add(_plate);
            }
            if (!_plate.activeSelf) _plate.SetActive(true);
            // The stock weight label is hidden while the bank is shown.
            var weight = panel.Find("Weight");
            if (weight != null) { Keep(weight as RectTransform); if (weight.gameObject.activeSelf) weight.gameObject.SetActive(false); }
            foreach (var e in ___m_elements)
            {
                var p = e.Position;
                var cell = BankBags.CellAt(_sockets, _bagSlots, p.x, p.y);
                // Locked sockets stay visible so their lock shows; other closed cells are hidden.
                bool open = BankBags.IsOpen(cell) || cell == BankCell.SocketLocked;
                int col = 0, prow = 0;
                if (open && !BankBags.DisplayCell(_sockets, _bagSlots, p.x, p.y, Columns, out col, out prow)) open = false;
                // Rows from Pinned on move up by the scroll: display row 3 at scroll 2 shows at
                // row 1, and row 2 at scroll 2 falls below Pinned and is hidden.
                if (open && prow >= Pinned)
                {
                    prow -= _scroll;
                    if (prow < Pinned || prow >= visible) open = false;
                }
                var rt = (RectTransform)e.transform;
                // Hidden cells are also moved far off the grid and deactivated.
                var want = open ? origin + new Vector2(col * space, -prow * space) : new Vector2(origin.x, 100000f);
                if (rt.anchoredPosition != want) rt.anchoredPosition = want;
                if (e.gameObject.activeSelf != open) e.gameObject.SetActive(open);
                // Socket cells on row 2 get a frame and the socket overlay; other open cells take
                // the player's cell look and the search dimming.
                if (open && p.y != 2) StyleLikeBags(e);
                else if (open && e.transform.Find("ValheimMMO_SlotFrame") == null)
                    SlotFrame.Apply(e.gameObject, Theme.IronLight, 0, true);
                if (open && p.y == 2) MarkSocket(e, cell, p.x);
                else if (open) Dim(e, _inventory.GetItemAt(p.x, p.y));
            }
            Furniture(gui, panel, panelWidth, panelHeight, space);
            UpdateScrollbar(__instance, space, visible);
        }

        // Vault cells take the look of the player's own inventory cells.
        static void StyleLikeBags(InventoryElement e)
        {
            // The look is copied once per element from the player grid's first cell, matching
            // images by their path below the cell; icons and marks are skipped and colours copied
            // only for background images.
            if (Styled.Add(e))
            {
                var ref0 = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null ? GridElementsRef(InventoryGui.instance.m_playerGrid) : null;
                var src = (ref0 != null && ref0.Count > 0) ? ref0[0] : null;
                if (src != null)
                {
                    foreach (var img in src.GetComponentsInChildren<Image>(true))
                    {
                        if (img.transform == src.transform || img.name == "ValheimMMO_BagMark") continue;
                        var n = img.name.ToLowerInvariant();
                        if (n.Contains("icon") || n.Contains("equiped") || n.Contains("queued") || n.Contains("mmo")) continue;
                        var partner = e.transform.Find(PathBelow(img.transform, src.transform));
                        var mine = partner != null ? partner.GetComponent<Image>() : null;
                        if (mine == null) continue;
                        mine.sprite = img.sprite;
                        mine.type = img.type;
                        mine.material = img.material;
                        if (n.Contains("bkg") || n.Contains("back")) mine.color = img.color;
                    }
                }
            }
            // The mark is applied on every update, not only the first.
            InventoryLayout.Mark(e, InventoryLayout.Cell.Bag, _inventory);
        }

        /// <summary>
        /// Names from just below root down to t; an image at root/Bkg/Frame gives "Bkg/Frame".
        /// </summary>
        static string PathBelow(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (var c = t; c != null && c != root; c = c.parent) parts.Insert(0, c.name);
            return string.Join("/", parts.ToArray());
        }

        // Items that don't match the search filter fade out.
        static void Dim(InventoryElement e, ItemDrop.ItemData item)
        {
            // A CanvasGroup is added only the first time a cell needs dimming; the match is a
            // case-insensitive substring of the localized name, and empty cells never dim.
            var cg = e.GetComponent<CanvasGroup>();
            bool hidden = item != null && _filter.Length > 0
                && Localization.instance.Localize(item.m_shared.m_name).IndexOf(_filter, StringComparison.OrdinalIgnoreCase) < 0;
            if (cg == null) { if (!hidden) return; cg = e.gameObject.AddComponent<CanvasGroup>(); }
            float a = hidden ? 0.3f : 1f;
            if (cg.alpha != a) cg.alpha = a;
        }

        /// <summary>
        /// Each control is created once and then placed every update from the panel's current size.
        /// </summary>
        static void Furniture(InventoryGui gui, RectTransform panel, float width, float height, float space)
        {
            var gm = GUIManager.Instance;
            if (gui.m_containerName != null)
            {
                // The title spans the panel minus 60 units on each side and shows the player's
                // name.
                PlaceTL(Keep(gui.m_containerName.rectTransform), 60f, 8f, width - 120f, 30f);
                gui.m_containerName.alignment = TMPro.TextAlignmentOptions.Center;
                string title = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Bank";
                if (gui.m_containerName.text != title) gui.m_containerName.text = title;
                if (!gui.m_containerName.enabled) gui.m_containerName.enabled = true;
            }
            if (_closeButton == null)
            {
                // The close button calls Close, which hides the window like any other way of
                // leaving it.
                _closeButton = gm.CreateButton("X", panel, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -22f), 36f, 30f);
                _closeButton.name = "ValheimMMO_BankClose";
                var cb = _closeButton.GetComponent<Button>();
                cb.onClick.AddListener(Close);
                Extras.Add(_closeButton);
            }
            if (!_closeButton.activeSelf) _closeButton.SetActive(true);

            var y = TitleH;

            // Item name filter: dims non-matching vault slots, no server round trip.
            if (_search == null)
            {
                // The search box starts at display column 9 and spans 5 columns on the top row.
                _search = UiKit.Input(panel, "Search", "", new Vector2(0f, 1f), new Vector2(Pad + 9f * space + 4f, -(y + (space - 36f) * 0.5f)), 5f * space - 8f, UnityEngine.UI.InputField.ContentType.Standard, 64, 36f);
                _search.transform.GetComponent<RectTransform>().pivot = new Vector2(0f, 1f);
                _search.onValueChanged.AddListener(t => _filter = t ?? "");
                Extras.Add(_search.gameObject);
            }
            if (!_search.gameObject.activeSelf) _search.gameObject.SetActive(true);

            float h = 34f;
            float rowY = y + (space - h) * 0.5f;
            // Sort is placed at column 14 and spans 2 columns.
            if (_sortButton == null)
            {
                _sortButton = CloneButton(gui, panel, "ValheimMMO_BankSort", "Sort", SortBank);
                Extras.Add(_sortButton);
            }
            if (_sortButton != null)
            {
                PlaceTL(_sortButton.transform as RectTransform, Pad + 14f * space + 4f, rowY, 2f * space - 4f, h);
                if (!_sortButton.activeSelf) _sortButton.SetActive(true);
            }
            if (_buySocketButton == null)
            {
                // The first click arms the purchase for 4 unscaled seconds; a second click within
                // that time buys the next socket and disarms it.
                _buySocketButton = CloneButton(gui, panel, BuyMark, "Buy bag slot",
                    () =>
                    {
                        if (_view == null || !BagsLayout || _view.Sockets >= _view.MaxSockets) return;
                        if (Time.unscaledTime < _confirmUntil) { _confirmUntil = 0f; BuySocket(_view.Sockets); return; }
                        _confirmUntil = Time.unscaledTime + 4f;
                    });
                if (_buySocketButton != null) Extras.Add(_buySocketButton);
            }
            if (_buySocketButton != null)
            {
                // Shown while fewer than 6 sockets are bought; enabled only when the player has
                // the price.
                bool visBuy = _view != null && _sockets < 6;
                if (_buySocketButton.activeSelf != visBuy) _buySocketButton.SetActive(visBuy);
                if (visBuy)
                {
                    var price = _view.NextSocketPrice;
                    bool can = Player.m_localPlayer != null && Gold.Get(Player.m_localPlayer) >= price;
                    // While armed and affordable, the label asks for the second click.
                    string label = Time.unscaledTime < _confirmUntil && can ? "Click again: " + Economy.Format(price, false) : "Buy bag slot: " + Economy.Format(price, false);
                    SetButtonText(_buySocketButton, label);
                    // Width estimated from the label: 20 characters gives 12 + 190 = 202 units.
                    float bw = 12f + label.Length * 9.5f;
                    PlaceTL(_buySocketButton.transform as RectTransform, Pad + 6f * space + 10f, rowY, bw, h);
                    var bbin = _buySocketButton.GetComponent<Button>();
                    if (bbin.interactable != can) bbin.interactable = can;
                    var tip = _buySocketButton.GetComponent<UITooltip>();
                    if (tip != null)
                    {
                        tip.m_topic = "Buy bag slot " + (_sockets + 1).ToString();
                        tip.m_text = can ? "Costs " + Economy.Format(price, false) + ". Click twice to buy. Then put a bag in it: the bag's slots join your bank." : "Not enough money (" + Economy.Format(price, false) + " needed).";
                    }
                }
            }
            // Take / Stack all and their companions along the footer, left to right.
            float fy = height - BottomH + 12f - 10f;
            // The footer row sits at height − 58 + 2; for a panel 890 high, that is 832, and the
            // buttons are laid left to right from Pad.
            float left = Pad;
            foreach (var b in new[] { gui.m_takeAllButton, gui.m_stackAllButton })
            {
                if (b == null) continue;
                var trt = Keep(b.transform as RectTransform);
                // A button is at least 96 wide, or its original width from the entry Keep just
                // made.
                float bw = Mathf.Max(96f, Home[trt].Size.x);
                PlaceTL(trt, left, fy, bw, 34f);
                if (!b.gameObject.activeSelf) b.gameObject.SetActive(true);
                left += bw + 8f;
            }
            if (gui.m_takeAllButton != null)
            {
                var parent = gui.m_takeAllButton.transform.parent;
                // Companion buttons found by name beside take-all are lined up after it when
                // present.
                foreach (var name in new[] { "ValheimMMO_Take_similar", "ValheimMMO_Put_similar" })
                {
                    var t = parent != null ? parent.Find(name) : null;
                    if (t == null) continue;
                    var trt = Keep(t as RectTransform);
                    PlaceTL(trt, left, fy, Mathf.Max(96f, Home[trt].Size.x), 34f);
                    left += Mathf.Max(96f, Home[trt].Size.x) + 8f;
                }
            }

            // The money in the bank, on the footer's right; a click opens the money window.
            if (_moneyBox == null)
            {
                // Made once: a dark box with a gold frame whose click opens the money window.
                _moneyBox = new GameObject("ValheimMMO_BankMoney", typeof(RectTransform), typeof(Image), typeof(Button));
                _moneyBox.transform.SetParent(panel, false);
                _moneyBox.GetComponent<Image>().color = new Color(0.06f, 0.045f, 0.03f, 0.55f);
                SlotFrame.Apply(_moneyBox, Theme.GoldDim, 0, false);
                _moneyBox.GetComponent<Button>().transition = Selectable.Transition.None;
                _moneyBox.GetComponent<Button>().onClick.AddListener(OpenMoney);
                _moneyBoxText = UiKit.Label(_moneyBox.transform, "", TextStyle.BodyBold, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleRight, new Vector2(1f, 0.5f), new Vector2(-10f, 0f), new Vector2(280f, 30f));
                _moneyBoxText.supportRichText = true;
                _moneyBoxText.raycastTarget = false;
                _moneyBoxText.fontSize = 20;
                _moneyBoxText.GetComponent<RectTransform>().pivot = new Vector2(1f, 0.5f);
                Extras.Add(_moneyBox);
            }
            if (!_moneyBox.activeSelf) _moneyBox.SetActive(true);
            // Right-aligned in the footer, 300 units wide.
            PlaceTL(_moneyBox.transform as RectTransform, width - Pad - 300f, fy - 2f, 300f, 38f);
            string cash = Economy.Format(_view != null ? _view.Copper : 0L, true);
            if (_moneyBoxText.text != cash) _moneyBoxText.text = cash;

            // The "Bank" tab under the panel.
            if (_tabPlate == null)
            {
                // The tab sits just below the panel's bottom edge and ignores raycasts.
                _tabPlate = new GameObject("ValheimMMO_BankTab", typeof(RectTransform), typeof(Image));
                _tabPlate.transform.SetParent(panel, false);
                _tabPlate.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                UiKit.Plate(_tabPlate.transform as RectTransform, 0.98f, false);
                foreach (var g in _tabPlate.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) g.raycastTarget = false;
                UiKit.Label(_tabPlate.transform, "Bank", TextStyle.Small, Theme.GoldBright, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(80f, 22f)).raycastTarget = false;
                Extras.Add(_tabPlate);
            }
            if (!_tabPlate.activeSelf) _tabPlate.SetActive(true);
            PlaceTL(_tabPlate.transform as RectTransform, Pad, height + 1f, 90f, 26f);
        }

        // Merges stacks of a kind, orders by type, name and stack size, and lays the result out
        // over the open cells. Bags in their slots stay where they are.
        static void SortBank()
        {
            // Works only on loose items; anything on socket cells 0 to 5 of row 2 stays put.
            if (!IsOpen || !BagsLayout || _view == null) return;
            var loose = _inventory.GetAllItems().Where(i => i.m_gridPos.y != 2 || !(i.m_gridPos.x < 6)).ToList();
            var merged = new List<ItemDrop.ItemData>();
            foreach (var group in loose.GroupBy(i => BankItem.From(i).KindKey()))
            {
                ItemDrop.ItemData into = null;
                // Per kind, biggest first, each stack folds into the current one while it fits;
                // 40, 30 and 20 with a max of 50 keep 40, start a new stack at 30, then fold 20 in
                // to make 50.
                foreach (var item in group.OrderByDescending(i => i.m_stack).ToList())
                {
                    if (into != null && into.m_stack + item.m_stack <= into.m_shared.m_maxStackSize) into.m_stack += item.m_stack;
                    else { merged.Add(item); into = item; }
                }
            }
            merged = merged.OrderBy(i => (int)i.m_shared.m_itemType)
                .ThenBy(i => Localization.instance.Localize(i.m_shared.m_name), StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(i => i.m_stack).ToList();
            // Open cells in order: the base 16, then each bought socket's bag slots from its
            // region's first row.
            var cells = new List<Vector2i>();
            for (int socket = -1; socket < _sockets; socket++)
            {
                int slots = socket < 0 ? Columns : _bagSlots[socket];
                for (int s = 0; s < slots; s++)
                    cells.Add(new Vector2i(s % 8, (socket < 0 ? 0 : BankBags.RegionY(socket)) + s / 8));
            }
            // If the merged stacks outnumber the open cells, nothing changes.
            if (merged.Count > cells.Count) return;
            _loading = true;
            try
            {
                // Stacks folded into others are removed and the rest take their new cells with
                // _loading raised; the Changed call after it runs with _loading lowered, so the
                // sort goes out as one batch.
                InventoryItems(_inventory).RemoveAll(i => !merged.Contains(i) && (i.m_gridPos.y != 2 || !(i.m_gridPos.x < 6)));
                for (int j = 0; j < merged.Count; j++) merged[j].m_gridPos = cells[j];
            }
            finally { _loading = false; }
            InventoryChanged.Invoke(_inventory, new object[] { false, false });
        }

        /// <summary>
        /// Builds the socket overlay once (dim layer, bag silhouette and padlock) and then shows it
        /// only for locked sockets and empty open ones.
        /// </summary>
        static void MarkSocket(InventoryElement e, BankCell c, int socket)
        {
            var t = e.transform.Find(SocketMark);
            if (t == null)
            {
                SlotFrame.Apply(e.gameObject, Theme.IronLight, 0, false);
                var ov = UiKit.Stretch(SocketMark, e.transform, 0f);
                ov.SetAsLastSibling();  // above the item icon
                var cell = UiKit.Img(UiKit.Stretch("Dim", ov, 0f), null, new Color(0.04f, 0.03f, 0.02f, 0f), false);
                cell.raycastTarget = false;
                var lid = ValheimMMO.Classes.Icons.Get("slots/Bag");
                var sil = UiKit.Img(UiKit.Stretch("Silhouette", ov, 8f), lid, new Color(1f, 1f, 1f, 0.4f), false);
                sil.preserveAspect = true;
                sil.raycastTarget = false;

                var lock_ = UiKit.Box("Lock", ov, 0f, 0f, 16f, 18f);
                lock_.anchorMin = lock_.anchorMax = new Vector2(1f, 0f);
                lock_.pivot = new Vector2(1f, 0f);
                lock_.anchoredPosition = new Vector2(-4f, 4f);
                var glint = new Color(0.72f, 0.63f, 0.48f, 0.9f); // aged gold
                UiKit.Img(UiKit.Box("Shackle", lock_, 3f, 0f, 10f, 11f), null, glint, false).raycastTarget = false;
                UiKit.Img(UiKit.Box("ShackleHole", lock_, 5f, 2f, 6f, 9f), null, new Color(0.04f, 0.03f, 0.02f, 1f), false).raycastTarget = false;
                UiKit.Img(UiKit.Box("Body", lock_, 1f, 8f, 14f, 10f), null, glint, false).raycastTarget = false;
                t = ov;
            }
            bool locked = c == BankCell.SocketLocked;
            // An open socket counts as free only while no bag sits in it.
            bool free = c == BankCell.SocketOpen && _inventory.GetItemAt(socket, 2) == null;
            bool want = locked || free;
            if (t.gameObject.activeSelf != want) t.gameObject.SetActive(want);
            if (want)
            {
                var dim = t.Find("Dim").GetComponent<Image>();
                var dimC = new Color(0.04f, 0.03f, 0.02f, locked ? 0.55f : 0f);  // the free one reads as a slot
                if (dim.color != dimC) dim.color = dimC;
                var sil = t.Find("Silhouette").GetComponent<Image>();
                var silC = new Color(1f, 1f, 1f, locked ? 0.18f : 0.4f);
                if (sil.color != silC) sil.color = silC;
                var lk = t.Find("Lock").gameObject;
                if (lk.activeSelf != locked) lk.SetActive(locked);
            }

            var tip = e.m_tooltip;
            if (tip == null) return;
            if (locked)
            {
                // The price comes from the snapshot's list; a socket beyond it shows 0.
                long price = socket < _view.SocketPrices.Length ? _view.SocketPrices[socket] : 0;
                tip.m_topic = "Bag slot " + (socket + 1).ToString() + " (locked)";
                // Only the next socket in order points to the buy button; later ones say to buy
                // the earlier ones first.
                tip.m_text = socket == _sockets
                    ? "Use the Buy bag slot button (" + Economy.Format(price, false) + "). Then put a bag in it: the bag's slots join your bank."
                    : "Costs " + Economy.Format(price, false) + ". Buy the bag slots before it first.";
            }
            else if (free)
            {
                tip.m_topic = "Bag slot " + (socket + 1).ToString();
                tip.m_text = "Drop a bag here (6 to 20 slots). Its slots join your bank. You can take the bag out when it is empty.";
            }
        }

        // --- rows ----------------------------------------------------------------------------

        static Vector2 GridOrigin(List<InventoryElement> elements)
        {
            // The cache is keyed by the first element, so a rebuilt grid reads its origin again
            // before any element has been moved.
            if (_originFor != elements[0])
            {
                _originFor = elements[0];
                _origin = ((RectTransform)elements[0].transform).anchoredPosition;
            }
            return _origin;
        }

        /// <summary>
        /// Puts the panel back, then returns each element to origin plus its grid position times
        /// the spacing and reactivates it, but only for the grid the origin was read from.
        /// </summary>
        static void RestoreGrid()
        {
            RestoreParts();
            var player = InventoryGui.instance != null ? InventoryGui.instance.ContainerGrid : null;
            if (player == null || _originFor == null) return;
            var elements = GridElements(player);
            if (elements == null || elements.Count == 0 || elements[0] != _originFor) return;
            float space = player.m_elementSpace;
            foreach (var e in elements)
            {
                ((RectTransform)e.transform).anchoredPosition = _origin + new Vector2(e.Position.x * space, -e.Position.y * space);
                if (!e.gameObject.activeSelf) e.gameObject.SetActive(true);
            }
            if (_scrollbar != null) _scrollbar.gameObject.SetActive(false);
            _scroll = 0;
        }

        static List<InventoryElement> GridElements(InventoryGrid grid)
        {
            return GridElementsRef(grid);
        }

        // The vault's own scrollbar: shown only where there is something to scroll, and
        // dragged by the same scroll the wheel uses.
        static void UpdateScrollbar(InventoryGrid grid, float space, int shown)
        {
            // The scrollbar is created the first time something needs scrolling and hidden
            // whenever the range is 0.
            bool need = _scrollRange > 0;
            if (_scrollbar == null)
            {
                if (!need) return;
                var go = new GameObject("ValheimMMO_BankScroll", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
                var rt = (RectTransform)go.transform;
                rt.SetParent(InventoryGui.instance.m_container, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                rt.pivot = new Vector2(0f, 1f);
                go.GetComponent<Image>().color = new Color(0.07f, 0.05f, 0.03f, 0.7f);
                var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
                var hrt = (RectTransform)handle.transform;
                hrt.SetParent(rt, false);
                hrt.anchorMin = Vector2.zero; hrt.anchorMax = Vector2.one; hrt.offsetMin = hrt.offsetMax = Vector2.zero;
                var img = handle.GetComponent<Image>();
                img.color = new Color(0.78f, 0.56f, 0.24f, 0.95f);
                _scrollbar = go.GetComponent<Scrollbar>();
                _scrollbar.targetGraphic = img;
                _scrollbar.handleRect = hrt;
                _scrollbar.direction = Scrollbar.Direction.TopToBottom;
                _scrollbar.onValueChanged.AddListener(v =>
                {
                    // Ignores changes the code made itself, and any change while nothing can
                    // scroll.
                    if (_settingBar || _scrollRange <= 0) return;
                    // A bar value of 0.4 with a range of 3 gives row round(1.2) = 1.
                    _scroll = Mathf.Clamp(Mathf.RoundToInt(v * _scrollRange), 0, _scrollRange);
                });
            }
            if (_scrollbar.gameObject.activeSelf != need) _scrollbar.gameObject.SetActive(need);
            if (!need) return;
            var br = (RectTransform)_scrollbar.transform;
            var corners = new Vector3[4];
            grid.m_gridRoot.GetWorldCorners(corners);
            float s = ((RectTransform)_scrollbar.transform.parent).lossyScale.x;
            // Placed just right of the grid's top-right corner and one row down, beside the rows
            // that scroll.
            var want = new Vector3(corners[2].x + 6f * s, corners[2].y - 1f * space * s, 0f);
            if ((_scrollbar.transform.position - want).sqrMagnitude > 0.01f) _scrollbar.transform.position = want;
            // Spans the visible rows minus the pinned one.
            var wanted = new Vector2(12f, (shown - 1) * space);
            if (br.sizeDelta != wanted) br.sizeDelta = wanted;
            _settingBar = true;
            try
            {
                _scrollbar.numberOfSteps = _scrollRange + 1;
                // The handle fraction is the scrolling rows shown over all scrolling rows; 11
                // shown with a range of 3 gives 10/13.
                _scrollbar.size = (float)(shown - 1) / (shown - 1 + _scrollRange);
                float scrollValue = (float)_scroll / _scrollRange;
                if (Mathf.Abs(_scrollbar.value - scrollValue) > 0.001f) _scrollbar.value = scrollValue;
            }
            finally { _settingBar = false; }
        }

        // --- bank rows -----------------------------------------------------------------------

        // The rows bar, shown for the bagless layout only, beside the bank panel.
        static RectTransform _bar;
        static Text _barText;
        static GameObject _buyButton;
        static Text _buyText;

        /// <summary>
        /// Takes the row price up front and records it for refund; the current row count goes with
        /// the request.
        /// </summary>
        public static void BuyRow()
        {
            var player = Player.m_localPlayer;
            if (player == null || _view == null) return;
            if (_view.Rows >= _view.MaxRows) { player.Message(MessageHud.MessageType.Center, "Your bank has all its rows."); return; }
            long price = _view.NextRowPrice;
            if (Gold.Get(player) < price) { player.Message(MessageHud.MessageType.Center, "Not enough money (" + Economy.Format(price, false) + " needed)"); return; }
            EscrowClient.Before();
            if (!Gold.TrySpend(player, price)) { player.Message(MessageHud.MessageType.Center, "Not enough money (" + Economy.Format(price, false) + " needed)"); return; }
            var id = ++_nextId;
            PendingRows[id] = price;
            Request("buyrow", JsonConvert.SerializeObject(new BankRowRequest { Id = id, Rows = _view.Rows, Price = price }));
            EscrowClient.After();
        }

        /// <summary>
        /// The rows bar appears only while the bank is open in the flat layout and is hidden
        /// otherwise.
        /// </summary>
        static void UpdateBar()
        {
            if (!IsOpen || _view == null || _view.Layout != (int)BankLayout.Flat)
            {
                if (_bar != null && _bar.gameObject.activeSelf) _bar.gameObject.SetActive(false);
                return;
            }
            if (_bar == null) CreateBar();
            if (_bar == null) return;
            if (!_bar.gameObject.activeSelf) _bar.gameObject.SetActive(true);
            string text = string.Format("Bank rows: {0} / {1}", _view.Rows, _view.MaxRows);
            if (_barText.text != text) _barText.text = text;
            bool canBuy = _view.Rows < _view.MaxRows;
            if (_buyButton.activeSelf != canBuy) _buyButton.SetActive(canBuy);
            string label = string.Format("Buy row {0} ({1})", _view.Rows + 1, Economy.Format(_view.NextRowPrice, false));
            // The buy button shows the next row number and its price, and is hidden once all rows
            // are bought.
            if (canBuy && _buyText.text != label) _buyText.text = label;
        }

        /// <summary>
        /// Built once beside the container panel; does nothing if the stock window is missing.
        /// </summary>
        static void CreateBar()
        {
            var container = InventoryGui.instance != null ? InventoryGui.instance.m_container : null;
            if (container == null) return;
            var gm = GUIManager.Instance;
            _bar = UiKit.Rect("ValheimMMO_BankBar", container, new Vector2(1f, 1f), Vector2.zero, Vector2.zero, new Vector2(0f, 1f));
            _bar.gameObject.AddComponent<Image>();
            gm.ApplyWoodpanelStyle(_bar);
            UiKit.Place(_bar, new Vector2(1f, 1f), new Vector2(12f, 0f), new Vector2(270f, 112f), new Vector2(0f, 1f));
            _barText = UiKit.Label(_bar, "", TextStyle.HudName, gm.ValheimBeige, TextAnchor.MiddleCenter, new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(250f, 30f));
            _barText.fontSize = 22;
            _buyButton = gm.CreateButton("Buy row", _bar, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 34f), 240f, 44f);
            _buyButton.GetComponent<Button>().onClick.AddListener(BuyRow);
            _buyText = _buyButton.GetComponentInChildren<Text>();
            _buyText.fontSize = 17;
        }

        // The stock container update, run against the bank inventory.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPrefix]
        static bool InventoryGui_UpdateContainer(InventoryGui __instance, Player player)
        {
            // Runs the container update against the bank inventory instead of the container's own,
            // and always skips the stock method for the bank.
            if (_container == null || CurrentContainer(__instance) != _container) return true;
            WaitForStack(__instance) = false;
            var animator = GuiAnimator(__instance);
            // While the window animation is not visible, nothing is updated.
            if (!animator.GetBool("visible")) return false;
            __instance.m_container.gameObject.SetActive(true);
            __instance.ContainerGrid.UpdateInventory(_inventory, null, DragItem(__instance));
            __instance.m_containerName.text = "Bank";
            if (FirstContainerUpdate(__instance))
            {
                __instance.ContainerGrid.ResetView();
                FirstContainerUpdate(__instance) = false;
            }
            // The window closes once the player is farther than the stock auto-close distance from
            // where the bank was opened.
            if (Vector3.Distance(_container.transform.position, player.transform.position) > __instance.m_autoCloseDistance)
                CloseContainer.Invoke(__instance, null);
            return false;
        }

        // The bank container has no in-use flag to set.
        [HarmonyPatch(typeof(Container), "SetInUse")]
        [HarmonyPrefix]
        static bool Container_SetInUse(Container __instance)
        {
            // Skips the stock method only for the bank container.
            return _container == null || __instance != _container;
        }

        // Stack the player's items onto what the bank already holds.
        [HarmonyPatch(typeof(Container), "StackAll")]
        [HarmonyPrefix]
        static bool Container_StackAll(Container __instance)
        {
            if (_container == null || __instance != _container) return true;
            // Stacks from the player's inventory into the bank; the change then goes out through
            // OnBankChanged.
            if (Player.m_localPlayer != null) _inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
            return false;
        }

        /// <summary>
        /// State for the debug surface; count is how many of the most recent log lines to include.
        /// </summary>
        public static object TestState(int count)
        {
            return new {
                open = IsOpen, wantOpen = _wantOpen, rows = _view?.Rows, maxRows = _view?.MaxRows,
                nextPrice = _view?.NextRowPrice, layout = _view?.Layout, copper = _view?.Copper,
                sockets = _view?.Sockets, nextSocketPrice = _view?.NextSocketPrice,
                socketPrices = _view?.SocketPrices, bagSlots = _view != null ? BankBags.BagSlots(_view.Items) : null,
                visibleRows = _view != null && BagsLayout ? BankBags.VisibleRows(BankBags.BagSlots(_view.Items)) : (int?)null,
                seq = _view?.Seq,
                pending = Pending.Count + PendingRows.Count,
                confirmed = (_view?.Items ?? new List<BankItem>()).Select(Describe).ToArray(),
                window = IsOpen ? _inventory.GetAllItems().Select(i => Describe(BankItem.From(i))).ToArray() : null,
                log = Log.Skip(Math.Max(0, Log.Count - count)).ToArray(),
            };
        }

        /// <summary>
        /// Flattens a record and pulls the bind and rarity values out of its data when present.
        /// </summary>
        public static object Describe(BankItem i)
        {
            string bind; string r;
            return new { prefab = i.Prefab, stack = i.Stack, x = i.X, y = i.Y, quality = i.Quality,
                bind = i.Data.TryGetValue("ValheimMMO.Bind", out bind) ? bind : null, boundTo = i.BoundTo,
                rarity = i.Data.TryGetValue("ValheimMMO.Rarity", out r) ? r : null, data = i.Data, item = i };
        }

        // Test surface: the same paths a real click and a real drag take.
        public static Inventory TestInventory { get { return IsOpen ? _inventory : null; } }

        /// <summary>
        /// Runs the same refusal checks as a drag, then moves the item, so escrow and OnBankChanged
        /// run as they would for a real drop.
        /// </summary>
        public static string TestDrop(ItemDrop.ItemData item, Inventory from, int x, int y, int amount)
        {
            if (!IsOpen) return "the bank window is not open";
            string why = BagsLayout ? WhyNot(item, x, y) ?? (from == _inventory ? WhyNotTake(item, _inventory, new Vector2i(x, y)) : null) : null;
            if (why != null) return why;
            if (from == _inventory) why = BagsLayout ? WhyNotTake(item, _inventory, new Vector2i(x, y)) : null;
            if (why != null) return why;
            return _inventory.MoveItemToThis(from, item, amount, x, y) ? null : "the window refused the move";
        }

        /// <summary>
        /// Sends any op through Request, including the local undo taken when the feature is off.
        /// </summary>
        public static void TestRequest(string op, string arg)
        {
            Request(op, arg);
        }

        /// <summary>
        /// Null while the window is closed, otherwise the take-out reason for that target cell.
        /// </summary>
        public static string TestWhyNotTake(ItemDrop.ItemData item, Inventory to, int x, int y)
        {
            return IsOpen ? WhyNotTake(item, to, new Vector2i(x, y)) : null;
        }
    }
}
