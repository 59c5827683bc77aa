/*
 * Runs the client side of a guild's shared vault. It asks the server for one tab's contents, shows
 * them in a hidden Container that exists only on this client through the game's own inventory
 * window, and turns each change the player makes in that grid into numbered batches sent back to
 * the server. Tick must run every frame: it registers the RPC handlers per connection, times out
 * an unanswered open, closes the window when access or the container goes away, and redraws the
 * guild strip. Harmony patches wrap every inventory move that touches the vault in an
 * EscrowClient.Before/After bracket, take over the container update to resize the window, and skip
 * SetInUse for the vault. Guild-paid repairs use their own request ids and refresh the treasury
 * allowance after each result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Bank;
using ValheimMMO.Currency;
using ValheimMMO.Npcs;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// The class-level attribute lets Harmony find the patch methods below, each of which names its
    /// own target type and method.
    /// </summary>
    [HarmonyPatch]
    public static class GuildBankClient
    {
        // -------------------- state --------------------

        private static GuildVaultView _view;
        /// <summary>
        /// Latest vault log from RPC_Log, replaced whole on each message; it can be null, and
        /// TestState checks for that.
        /// </summary>
        private static GuildVaultLogView _log;
        /// <summary>
        /// Built once by EnsureContainer on an inactive GameObject. The patches compare against
        /// this reference to tell the vault apart from real containers.
        /// </summary>
        private static Container _container;
        /// <summary>
        /// The 14 by 7 grid the player sees. Rebuild refills it from the server view, and its
        /// changed event drives OnVaultChanged.
        /// </summary>
        private static Inventory _inventory;
        /// <summary>
        /// Snapshot of the grid as last agreed or last sent. OnVaultChanged diffs against it and
        /// replaces it at once, before any answer arrives.
        /// </summary>
        private static List<BankItem> _confirmed = new List<BankItem>();
        /// <summary>
        /// Batches sent and not yet answered, keyed by batch id. While any remain, Open and ShowTab
        /// refuse and RPC_State leaves the grid alone.
        /// </summary>
        private static readonly Dictionary<int, GuildVaultBatch> Pending = new Dictionary<int, GuildVaultBatch>();
        /// <summary>
        /// Set while this code rewrites the grid itself, so OnVaultChanged ignores those changes
        /// instead of sending them as moves.
        /// </summary>
        private static bool _loading;
        /// <summary>
        /// True from ShowVault until Closed. IsOpen also requires the window to still show the
        /// vault.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// An open is waiting for the server's state. RPC_State then shows the window, and Tick
        /// drops the wait after 6 seconds.
        /// </summary>
        private static bool _wantOpen;
        private static float _openRequestedAt;
        /// <summary>
        /// Where the player stood when asking. The hidden container is moved here, so the
        /// auto-close distance in UpdateContainer is measured from this spot.
        /// </summary>
        private static Vector3 _openAt;
        private static int _tab;
        /// <summary>
        /// Batch ids count up and are never reset. They are only matched against results.
        /// </summary>
        private static int _nextId;
        /// <summary>
        /// The ZRoutedRpc the handlers were registered on. When a new instance appears, Tick
        /// registers them again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        // the guild strip above the container window
        private static RectTransform _header;
        private static Text _title;
        private static Text _gold;
        private static HoverNote _allowance;
        private static Button _manage;
        /// <summary>
        /// Signature of what the tab row shows. BuildTabs runs only when it changes, and setting it
        /// to empty forces a rebuild.
        /// </summary>
        private static string _tabsSig = "";
        private static readonly List<GameObject> TabButtons = new List<GameObject>();
        /// <summary>
        /// The last 100 result lines for vault and repair requests, read by TestState.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Direct access by name to private fields of Container, Inventory, InventoryGui and
        /// InventoryGrid, used both to read and to write them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory =
            AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> InventoryItems =
            AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        /// <summary>
        /// Invoked by reflection in Rebuild with two false arguments after the bulk fill.
        /// </summary>
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, Animator> GuiAnimator =
            AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> FirstContainerUpdate =
            AccessTools.FieldRefAccess<InventoryGui, bool>("m_firstContainerUpdate");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> WaitForStack =
            AccessTools.FieldRefAccess<InventoryGui, bool>("m_waitForContainerStack");
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        private static readonly AccessTools.FieldRef<InventoryGrid, int> GridWidth =
            AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");
        /// <summary>
        /// Called from the UpdateContainer patch when the player walks out of range.
        /// </summary>
        private static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");

        /// <summary>
        /// The strip is HeaderH plus TabsH tall (56 + 38 = 94). FitWindow adds 8 more above the
        /// grid, for 102 in all.
        /// </summary>
        private const float HeaderH = 56f;
        private const float TabsH = 38f;
        private const float TabGap = 4f;
        private const float Pad = 12f;
        /// <summary>
        /// The allowance icon's transform. BuildTabs places it left of the header buttons.
        /// </summary>
        private static RectTransform _shield;
        private static GameObject _bCopper, _bLog, _bBank;
        /// <summary>
        /// Grid width set by FitWindow. BuildTabs divides it among the tab buttons, and UpdatePanel
        /// puts it in the signature, so a resize redraws the tabs.
        /// </summary>
        private static float _stripW;
        /// <summary>
        /// The vanilla window layout, captured when a panel is first fitted and put back by Unfit.
        /// </summary>
        private static Saved _saved;
        /// <summary>
        /// The last cell spacing FitWindow chose, reported by LayoutState.
        /// </summary>
        private static float _space;

        /// <summary>
        /// Everything Unfit needs to restore the vanilla grid and panel, plus the grid's offset and
        /// size inside the panel, which FitWindow reuses.
        /// </summary>
        private sealed class Saved
        {
            public RectTransform Panel;
            public RectTransform Grid;
            public Vector2 PanelSize, GridAnchorMin, GridAnchorMax, GridPivot, GridPos, GridSize;
            public float Space;
            /// <summary>
            /// GridTL holds the distances from the panel's left and top edges, so both values are
            /// positive.
            /// </summary>
            public Vector2 GridTL, GridWH;       // grid rect in the panel's own frame
        }

        public static GuildVaultView View { get { return _view; } }
        public static GuildVaultLogView LogView { get { return _log; } }
        /// <summary>
        /// _open alone can outlive the window for one frame. This check also requires the inventory
        /// window to still show the vault.
        /// </summary>
        public static bool IsOpen { get { return _open && Showing(); } }

        /// <summary>The vault's own inventory.</summary>
        public static bool IsVaultInventory(Inventory inv) { return inv != null && inv == _inventory; }

        /// <summary>
        /// Needs the server feature on, the guilds switch on and guild membership. Tick closes an
        /// open vault as soon as this turns false, and Request stops sending.
        /// </summary>
        public static bool Available
        {
            get { return GuildBankServer.Enabled && FeatureSwitches.Guilds && GuildClient.InGuild; }
        }

        public static bool StewardButtonShown { get { return Available; } }

        /// <summary>
        /// True only while the inventory window is visible and its current container is the vault.
        /// Tick treats false as the window having closed.
        /// </summary>
        private static bool Showing()
        {
            return _container != null && InventoryGui.instance != null
                && CurrentContainer(InventoryGui.instance) == _container && InventoryGui.IsVisible();
        }

        // ================================================================
        //  the way in: the steward
        // ================================================================

        private static bool _hooked;

        /// <summary>
        /// Adds one footer hook to the quest dialog. The hook checks the NPC role and Available
        /// each time a footer is built, not when it is added.
        /// </summary>
        private static void HookSteward()
        {
            _hooked = true;
            QuestDialog.FooterHooks.Add((win, npc, rebuild) =>
            {
                // Only NPCs whose definition has the role guildsteward get the button.
                if (npc?.Def == null || npc.Def.role != "guildsteward" || !Available)
                    return;
                // The button closes the dialog first and then asks for tab 0 through Open.
                var b = win.FooterButton("Open the guild vault", ButtonKind.Secondary, () => { QuestDialog.Close(); Open(); });
                ItemTooltip.AttachText(b.gameObject, () => "Your guild's shared vault: tabs, the treasury, the logs and guild repairs.");
            });
        }

        // ================================================================
        //  lifecycle
        // ================================================================

        public static void Tick()
        {
            // HookSteward sets _hooked, so the hook is added once per process.
            if (!_hooked)
                HookSteward();
            // No RPC instance means there is no connection. All request state is dropped, so
            // nothing waits on answers that cannot come, and an open vault is closed locally.
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                _view = null;
                _wantOpen = false;
                Pending.Clear();
                PendingRepairs.Clear();
                RepairInfo = null;
                if (_open)
                    Closed();
                return;
            }
            // Registration is tied to the instance, so a new ZRoutedRpc after a reconnect gets
            // fresh handlers.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<string>("ValheimMMO_GuildVaultState", RPC_State);
                ZRoutedRpc.instance.Register<string>("ValheimMMO_GuildVaultResult", RPC_Result);
                ZRoutedRpc.instance.Register<string>("ValheimMMO_GuildVaultLog", RPC_Log);
                ZRoutedRpc.instance.Register<string>("ValheimMMO_GuildRepairResult", RPC_RepairResult);
                ZRoutedRpc.instance.Register<string>("ValheimMMO_GuildRepairInfo", RPC_RepairInfo);
            }
            // Example: with an open asked at time 10.0 and no state by 16.1, the wait ends and the
            // player is told. A late state after that only updates the view.
            if (_wantOpen && Time.time - _openRequestedAt > 6f)
            {
                _wantOpen = false;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "The guild vault doesn't answer. Try again in a moment.");
            }
            // Hiding the window is all Close does. Closed follows on a later check once Showing
            // turns false.
            if (_open && !Available)
                Close();
            if (_open && !Showing())
                Closed();
            // The depth restarts at zero each frame. A batch sent outside any bracketed move
            // leaves _sentSinceSave set, and the escrow bracket is closed here.
            _moveDepth = 0;
            if (_sentSinceSave)
                SavedAfterMove();
            UpdatePanel();
            GuildVaultWindows.Tick();
        }

        /// <summary>A move that touches the guild vault's own inventory.</summary>
        private static bool Involves(Inventory a, Inventory b)
        { return _open && _inventory != null && (a == _inventory || b == _inventory); }

        // An inventory-to-inventory move ends in ONE Save, but not always in one stack
        // operation (a MoveAll is one Save for many swaps), hence the depth.
        private static int _moveDepth;
        private static bool _sentSinceSave;   // a vault move happened that no Save has flushed yet

        /// <summary>
        /// Only the outermost vault move opens the escrow. Depth going from 0 to 1 calls Before,
        /// while a nested move inside MoveAll goes from 1 to 2 and does nothing.
        /// </summary>
        private static void MoveStarts(bool vault) { if (vault && _moveDepth++ == 0) EscrowClient.Before(); }
        /// <summary>
        /// The bracket closes when the outermost move ends, whether or not a batch was sent, so a
        /// move that changed nothing does not leave the escrow open.
        /// </summary>
        private static void MoveEnds(bool vault) { if (vault && --_moveDepth == 0) SavedAfterMove(); }
        /// <summary>
        /// Clears the unsent flag and closes the bracket. It is called by the outermost MoveEnds
        /// and by Tick.
        /// </summary>
        private static void SavedAfterMove()
        { _sentSinceSave = false; EscrowClient.After(); }

        /// <summary>
        /// Each patched move has a prefix at first priority that stores in __state whether the
        /// vault takes part and opens the bracket. A matching postfix at last priority closes it
        /// with the same flag, so other patches on the method run inside the bracket.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Escrow_DropItem(InventoryGrid __instance, Inventory fromInventory, out bool __state)
        { __state = Involves(__instance.GetInventory(), fromInventory); MoveStarts(__state); }

        /// <summary>
        /// Gets the flag its prefix stored, so a move that did not involve the vault leaves the
        /// depth untouched.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Escrow_DropItemDone(bool __state)
        { MoveEnds(__state); }

        /// <summary>
        /// The MoveItemToThis overload with only a source inventory and an item.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData)),
         HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Escrow_Move(Inventory __instance, Inventory fromInventory, out bool __state)
        { __state = Involves(__instance, fromInventory); MoveStarts(__state); }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData)),
         HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Escrow_MoveDone(bool __state) { MoveEnds(__state); }

        /// <summary>
        /// The MoveItemToThis overload that also takes three ints.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
            typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int)),
         HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Escrow_MoveAt(Inventory __instance, Inventory fromInventory, out bool __state)
        { __state = Involves(__instance, fromInventory); MoveStarts(__state); }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
            typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int)),
         HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Escrow_MoveAtDone(bool __state) { MoveEnds(__state); }

        /// <summary>
        /// MoveAll can perform many item moves. They all count as one bracket through the depth
        /// counter.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "MoveAll"),
         HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Escrow_MoveAll(Inventory __instance, Inventory fromInventory, out bool __state)
        { __state = Involves(__instance, fromInventory); MoveStarts(__state); }

        [HarmonyPatch(typeof(Inventory), "MoveAll"),
         HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Escrow_MoveAllDone(bool __state) { MoveEnds(__state); }

        /// <summary>
        /// The vault's own stack-all button reaches here through Container_StackAll, so that path
        /// is bracketed too.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "StackAll"),
         HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Escrow_StackAll(Inventory __instance, Inventory fromInventory, out bool __state)
        { __state = Involves(__instance, fromInventory); MoveStarts(__state); }

        [HarmonyPatch(typeof(Inventory), "StackAll"),
         HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Escrow_StackAllDone(bool __state) { MoveEnds(__state); }

        // ================================================================
        //  opening
        // ================================================================

        public static void Open(int tab = 0)
        {
            // Each refusal tells the player why, and only the last step sends a request.
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (!GuildBankServer.Enabled)
            { p.Message(MessageHud.MessageType.Center, FeatureSwitches.Off("The guild vault")); return; }
            if (!GuildClient.InGuild) { p.Message(MessageHud.MessageType.Center, "You are not in a guild."); return; }
            // Opening rebuilds the grid from the server, so it is refused while any batch still
            // waits for its answer.
            if (Pending.Count > 0)
            { p.Message(MessageHud.MessageType.Center, "Wait a moment: the vault is still busy."); return; }
            _wantOpen = true;
            _openRequestedAt = Time.time;
            _openAt = p.transform.position;
            // Negative tab numbers become 0. No upper bound is applied here.
            _tab = Mathf.Max(0, tab);
            // The reply comes back in RPC_State, which shows the window because _wantOpen is set.
            Request("open", _tab.ToString());
        }

        public static void Close()
        {
            // Tick sees Showing turn false and runs Closed, so hiding is enough here.
            if (IsOpen) InventoryGui.instance.Hide();
        }

        /// <summary>From the strip: switch the guild container to another vault tab.</summary>
        public static void ShowTab(int tab)
        {
            // Switching only applies to an open vault and a different tab. Asking for the current
            // tab does nothing.
            if (!IsOpen || _view == null || tab == _view.Tab) return;
            if (Pending.Count > 0)
            { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Wait a moment: the vault is still busy."); return; }
            _tab = tab;
            // _wantOpen is not set here. RPC_State sees the tab number change and rebuilds the
            // grid that is already open.
            Request("open", tab.ToString());
        }

        // ================================================================
        //  talking to the server
        // ================================================================

        internal static void Request(string op, string arg)
        {
            // No connection means no send and no undo, so a pending batch stays in Pending until
            // Tick clears it.
            if (ZRoutedRpc.instance == null) return;
            if (!Available)
            {
                // The server will not take this batch any more, but the grid still holds
                // its items. Put them back.
                if (op == "apply")
                {
                    // The id is read back from the JSON that Send serialised. Only a batch still
                    // in Pending is undone, so it is undone at most once.
                    var dead = JsonConvert.DeserializeObject<GuildVaultBatch>(arg ?? "");
                    if (dead != null && Pending.Remove(dead.Id)) BankClient.Undo(dead);
                }
                return;
            }
            // Every vault operation shares one server RPC, carrying the operation name and a
            // string argument; null becomes an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_GuildVaultReq", op, arg ?? "");
        }

        private static void RPC_State(long sender, string json)
        {
            // Bad or empty JSON is ignored, and the previous view stays.
            var v = JsonConvert.DeserializeObject<GuildVaultView>(json);
            if (v == null) return;
            // Computed before _view is replaced, and a first view counts as a switch.
            bool switched = _view == null || _view.Tab != v.Tab;
            _view = v;
            _tab = v.Tab;
            // A pending open just shows the vault, and ShowVault rebuilds from this view.
            if (_wantOpen) { ShowVault(); return; }
            GuildVaultWindows.Refresh();
            // Rebuilds only while no batch is in flight, and only when the tab, the row count or
            // the contents differ from the confirmed snapshot. Otherwise it would overwrite
            // unanswered moves. _open implies EnsureContainer has run, so _inventory is set.
            if (_open && Pending.Count == 0 && (switched
                || _inventory.GetHeight() != _view.Rows || !Same(_confirmed, _view.Items)))
                Rebuild();
        }

        private static void RPC_Result(long sender, string json)
        {
            var r = JsonConvert.DeserializeObject<BankResult>(json);
            if (r == null) return;
            GuildVaultBatch batch;
            // A result removes its batch from Pending whether it succeeded or not. Only a refused
            // apply is handed to BankClient.Undo, and an unknown id is ignored.
            if (r.Op == "apply" && Pending.TryGetValue(r.Id, out batch)
                && Pending.Remove(r.Id) && !r.Ok)
                BankClient.Undo(batch);
            // A refused open ends the wait at once, instead of after the 6 second timeout.
            if (!r.Ok && r.Op == "open") _wantOpen = false;
            // For example, op apply, not ok, with the message Full gives "apply refused: Full".
            string line = r.Op + " " + (r.Ok ? "ok" : "refused") + (string.IsNullOrEmpty(r.Message) ? "" : ": " + r.Message);
            Log.Add(line);
            // Keeps at most 100 lines by dropping the oldest.
            if (Log.Count > 100) Log.RemoveAt(0);
            if (!string.IsNullOrEmpty(r.Message))
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, r.Message);
        }

        private static void RPC_Log(long sender, string json)
        {
            // Replaced whole. Null JSON leaves it null.
            _log = JsonConvert.DeserializeObject<GuildVaultLogView>(json);
            GuildVaultWindows.Refresh();
        }

        // ================================================================
        //  the container that is not one
        // ================================================================

        private static void EnsureContainer()
        {
            // The container and its inventory are created once and reused for every later open.
            if (_container != null) return;
            var go = new GameObject("ValheimMMO_GuildVault");
            // The object stays inactive, so Unity runs none of the Container's Awake or Update. It
            // exists only for InventoryGui to point at.
            go.SetActive(false);
            _container = go.AddComponent<Container>();
            _container.m_name = "Guild vault";
            // 14 by 7 matches the grid FitWindow lays out and the row limit in Rebuild.
            _container.m_width = 14;
            _container.m_height = 7;
            // The background is borrowed from a chest prefab, with a second prefab tried if the
            // first gives none. It stays null if neither is found.
            var bkg = ZNetScene.instance?.GetPrefab("piece_chest")?.GetComponent<Container>()?.m_bkg;
            if (bkg == null) bkg = ZNetScene.instance?.GetPrefab("piece_chest_wood")?.GetComponent<Container>()?.m_bkg;
            _inventory = new Inventory("Guild vault", bkg, 14, 7);
            // Every change to this inventory reaches OnVaultChanged, which filters out this code's
            // own rewrites.
            _inventory.m_onChanged += OnVaultChanged;
            // Puts the new inventory into the Container's private field, so the container reports
            // this grid.
            ContainerInventory(_container) = _inventory;
        }

        private static void ShowVault()
        {
            _wantOpen = false;
            if (Player.m_localPlayer == null || InventoryGui.instance == null) return;
            EnsureContainer();
            // Placed where the player stood when asking, for the auto-close distance check.
            _container.transform.position = _openAt;
            Rebuild();
            // Asks for a first-update pass, which the UpdateContainer patch uses once to reset the
            // grid view.
            FirstContainerUpdate(InventoryGui.instance) = true;
            InventoryGui.instance.Show(_container, 1);
            // Set after Show, so the Tick check of Showing applies only once the window shows the
            // vault.
            _open = true;
        }

        private static void Closed()
        {
            _open = false;
            GuildVaultWindows.CloseAll();
            // Restores the vanilla layout before the window serves any other container.
            Unfit();
            // Tells the server the vault was closed, but only while it can still be reached.
            if (ZRoutedRpc.instance != null && Available)
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_GuildVaultReq", "close", "");
            if (_inventory == null) return;
            // The list is cleared directly, with _loading set as in Rebuild, and the confirmed
            // snapshot is reset to match.
            _loading = true;
            try { InventoryItems(_inventory).Clear(); }
            finally { _loading = false; }
            _confirmed = new List<BankItem>();
        }

        private static void Rebuild()
        {
            // Does nothing before the first view or before the container exists.
            if (_view == null || _inventory == null) return;
            _loading = true;
            try
            {
                var all = InventoryItems(_inventory);
                all.Clear();
                // Rows are clamped to 1..7, so a view with 0 rows still gets one row and one with
                // 9 rows gets 7.
                _inventory.SetHeight(Mathf.Clamp(_view.Rows, 1, 7));
                foreach (var bi in _view.Items)
                {
                    // Items that cannot be turned into a game item are logged and skipped. They
                    // are then missing from the snapshot too, so no diff ever reports them taken.
                    var item = bi.ToItem();
                    if (item == null)
                    { Plugin.Log.LogWarning("Guild vault: unknown item '" + bi.Prefab + "' stays in the vault"); continue; }
                    all.Add(item);
                }
                // One change event after the bulk fill makes the grid redraw; _loading makes
                // OnVaultChanged ignore it.
                InventoryChanged.Invoke(_inventory, new object[] { false, false });
            }
            finally { _loading = false; }
            // The confirmed state is read back from the grid rather than copied from the view, so
            // later diffs compare like with like, with slot keys already stripped.
            _confirmed = Snapshot();
        }

        /// <summary>
        /// Builds the list OnVaultChanged diffs, one entry per item, in the grid's current order.
        /// </summary>
        private static List<BankItem> Snapshot()
        {
            var list = new List<BankItem>();
            foreach (var it in _inventory.GetAllItems())
            {
                var bi = BankItem.From(it);
                // Keys that EscrowItems marks as slot keys are removed from both the copy and the
                // live item, so they do not count toward a diff.
                foreach (var key in bi.Data.Keys.Where(EscrowItems.IsSlotKey).ToList())
                { bi.Data.Remove(key); it.m_customData.Remove(key); }
                // Empty stacks are left out.
                if (it.m_stack > 0) list.Add(bi);
            }
            return list;
        }

        private static void OnVaultChanged()
        {
            // Rewrites made by this code, a closed vault and a missing view are all ignored.
            if (_loading || !_open || _view == null) return;
            var now = Snapshot();
            // Compares the last confirmed snapshot with the current grid and yields what left it
            // (Withdraw) and what entered it (Store).
            var batch = BankClient.Diff(_confirmed, now);
            // The new snapshot is accepted at once. A later refusal is handled by Undo in
            // RPC_Result, not by restoring this value.
            _confirmed = now;
            if (batch.Empty) return;
            // A mixed batch goes as two: first what is taken out, then what is stored.
            var plan = GuildBankRules.Classify(batch);
            // Example of a Mixed plan: with the counter at 4, the withdrawal goes as batch 5 and
            // the store as batch 6, each with its own result.
            if (plan.Kind == VaultMoveKind.Mixed)
            {
                Send(new GuildVaultBatch { Tab = _view.Tab, Withdraw = batch.Withdraw });
                Send(new GuildVaultBatch { Tab = _view.Tab, Store = batch.Store });
            }
            else
                Send(new GuildVaultBatch { Tab = _view.Tab, Withdraw = batch.Withdraw, Store = batch.Store });
            // Marks that an escrow bracket still needs closing, either by the outermost MoveEnds
            // or by Tick.
            _sentSinceSave = true;
        }

        private static void Send(GuildVaultBatch batch)
        {
            // The batch is stored in Pending before the request, so its reply can always find it.
            // If Request refuses because access has ended, it undoes the batch from Pending at
            // once.
            batch.Id = ++_nextId;
            Pending[batch.Id] = batch;
            Request("apply", JsonConvert.SerializeObject(batch));
        }

        private static bool Same(List<BankItem> a, List<BankItem> b)
        {
            // Ignores order and matches on position, stack and kind. The counts must agree, but
            // each item in a only needs some equal item in b.
            return a.Count == b.Count && a.All(x => b.Any(y => y.X == x.X && y.Y == x.Y && y.Stack == x.Stack && y.SameKind(x)));
        }

        /// <summary>Puts copper from the player's purse into the guild treasury.</summary>
        public static bool GiveCopper(long amount)
        {
            // Returns false without sending when there is no player, the amount is not positive or
            // access is gone.
            var player = Player.m_localPlayer;
            if (player == null || amount <= 0 || !Available) return false;
            // The purse is checked first so the player gets a clear message; TrySpend checks
            // again.
            if (Gold.Get(player) < amount)
            { player.Message(MessageHud.MessageType.Center, "You don't have that much money."); return false; }
            // The spend and its record happen inside one escrow bracket. The recorded deposit id
            // goes with the request as amount|deposit, for example "250|17".
            EscrowClient.Before();
            bool taken = Gold.TrySpend(player, amount);
            if (!taken)
            {
                player.Message(MessageHud.MessageType.Center, "You don't have that much money.");
                return false;
            }
            long deposit = EscrowClient.Record(amount, null);
            Request("copper_in", amount + "|" + deposit);
            EscrowClient.After();
            return true;
        }

        public static void TakeCopper(long amount)
        {
            // Only positive amounts are sent, and no rank or treasury limit is checked here.
            if (amount > 0 && Available) Request("copper_out", amount.ToString());
        }

        /// <summary>What the rank still allows for the tab being worked in.</summary>
        public static string AllowanceText(GuildVaultView v)
        {
            if (v == null) return "";
            // A rank with no take right and no copper allowance gets one short line.
            if (!v.CanTake && v.CopperLeft == 0) return "Your rank can put things in, but not take them out.";
            if (v.ProbationLeft > 0)
            {
                // ProbationLeft is in seconds. 7500 gives "2 h 5 min", while 1500 gives "25 min"
                // with the hour part left out.
                long left = v.ProbationLeft / 3600, min = v.ProbationLeft % 3600 / 60;
                return "New members can take things out after a while in the guild: " + (left > 0 ? left + " h " : "") + min + " min to go.";
            }
            // For every limit, a negative value means no limit and zero means none.
            string stacks = !v.CanTake ? "no stacks" : v.StacksLeft < 0 ? "any number of stacks"
                : v.StacksLeft == 1 ? "1 stack" : v.StacksLeft + " stacks";
            string copper = v.CopperLeft < 0 ? "any amount of copper" : v.CopperLeft == 0 ? "no copper"
                : Economy.Format(v.CopperLeft);
            string repair = v.RepairLeft < 0 ? "any amount of guild repairs"
                : v.RepairLeft == 0 ? "no guild repairs" : Economy.Format(v.RepairLeft) + " of guild repairs";
            // Example: StacksLeft 1, CopperLeft -1 and RepairLeft 0 give "Today you may still take
            // 1 stack from this tab, any amount of copper and no guild repairs."
            return "Today you may still take " + stacks + " from this tab, " + copper + " and " + repair + ".";
        }

        // ================================================================
        //  the repair guild: the treasury pays the smith
        // ================================================================

        /// <summary>What the treasury allows for today's repairs. Null until the server
        /// has answered.</summary>
        public static GuildRepairInfo RepairInfo { get; private set; }

        /// <summary>
        /// Starts far in the past, so the first RepairInfoNow asks at once.
        /// </summary>
        private static float _repairInfoAsked = -100f;
        /// <summary>
        /// The redraw callback of the window that last asked. RPC_RepairInfo runs it once and
        /// clears it.
        /// </summary>
        private static Action _repairRebuild;
        private static int _nextRepairId;
        /// <summary>
        /// The local items sent with each repair request, keyed by its id, so a result can update
        /// their durability.
        /// </summary>
        private static readonly Dictionary<int, List<ItemDrop.ItemData>> PendingRepairs = new Dictionary<int, List<ItemDrop.ItemData>>();

        private static void RPC_RepairInfo(long sender, string json)
        {
            RepairInfo = JsonConvert.DeserializeObject<GuildRepairInfo>(json);
            // Cleared before the call, so a callback that asks again can register a new one.
            var rebuild = _repairRebuild;
            _repairRebuild = null;
            rebuild?.Invoke();
        }

        private static void RPC_RepairResult(long sender, string json)
        {
            var r = JsonConvert.DeserializeObject<GuildRepairResult>(json);
            if (r == null) return;
            List<ItemDrop.ItemData> sent;
            // An unknown id leaves sent null, so nothing is repaired locally, but the result is
            // still logged and shown.
            PendingRepairs.TryGetValue(r.Id, out sent);
            PendingRepairs.Remove(r.Id);
            if (r.Ok && sent != null)
            {
                // The server has repaired the first `Count` items it was sent.
                foreach (var it in sent.Take(Mathf.Max(0, r.Count)))
                    if (Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().ContainsItem(it))
                        it.m_durability = it.GetMaxDurability();
                // Durability changed, so StatCalculator is told to drop its cached values.
                StatCalculator.Invalidate();
            }
            // Logged in the same list as vault results and capped at 100 the same way.
            Log.Add("repair " + (r.Ok ? "ok" : "refused") + ": " + r.Message);
            if (Log.Count > 100) Log.RemoveAt(0);
            if (!string.IsNullOrEmpty(r.Message))
                UI.Toast.Show(r.Message, r.Ok ? (Color?)null : UI.Theme.Bad, 6f);
            // The treasury has changed: ask again and redraw.
            RepairInfo = null;
            // force skips the 4 second throttle.
            RepairInfoNow(true);
            // This runs the callback set by RepairWithGuild now, and RPC_RepairInfo runs it again
            // when the new info arrives.
            _repairRebuild?.Invoke();
        }
        public static void RepairInfoNow(bool force = false)
        {
            // Without access or a connection the info is dropped, so buttons show the "asking"
            // state.
            if (!Available || ZRoutedRpc.instance == null) { RepairInfo = null; return; }
            // Throttled to one request every 4 seconds. If asked at 10.0, a call at 12.0 is
            // skipped and one at 14.1 asks again.
            if (!force && Time.time - _repairInfoAsked < 4f) return;
            _repairInfoAsked = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_GuildVaultReq", "repairinfo", "");
        }

        /// <summary>What the guild treasury pays the smith for the given pieces.</summary>
        public static long GuildPrice(IEnumerable<ItemDrop.ItemData> items)
        { return items.Sum(i => Durability.GoldCostWith(i, 1f)); }

        /// <summary>"Repair with guild funds": asks the server to repair the items at the
        /// guild's expense. The server re-checks everything.</summary>
        public static void RepairWithGuild(IEnumerable<ItemDrop.ItemData> items, Action rebuild)
        {
            var player = Player.m_localPlayer;
            // Only pieces with a non-zero guild price are sent. The same list is kept to set
            // durability when the result comes back.
            var list = items.Where(i => Durability.GoldCostWith(i, 1f) > 0).ToList();
            if (player == null || !Available || list.Count == 0 || ZRoutedRpc.instance == null) return;
            var req = new GuildRepairRequest { Id = ++_nextRepairId };
            foreach (var it in list)
            {
                var bi = BankItem.From(it);
                // Slot keys are stripped from the copy only; the player's items keep them.
                foreach (var key in bi.Data.Keys.Where(EscrowItems.IsSlotKey).ToList()) bi.Data.Remove(key);
                req.Items.Add(bi);
            }
            // Stored before the send, so the result can always find its items.
            PendingRepairs[req.Id] = list;
            _repairRebuild = rebuild;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_GuildRepairReq", JsonConvert.SerializeObject(req));
        }

        /// <summary>The "Repair with guild funds" button, greyed out while the guild
        /// won't pay for the repair.</summary>
        public static void AddRepairButton(UiWindow win, Player p, Action rebuild)
        {
            if (!Available) return;
            // Refreshes the info at most every 4 seconds. Until it arrives, the button stays
            // disabled and the tooltip says the guild is being asked.
            RepairInfoNow();
            // Registers this window's redraw, so the answer redraws the button.
            _repairRebuild = rebuild;
            var items = DeathSystem.RepairOrder(DeathSystem.Damaged(p)).ToList();
            long price = GuildPrice(items);
            var info = RepairInfo;
            // Enabled only with something to pay for, an answer from the server, and that answer
            // allowing it.
            bool enabled = price > 0 && info != null && info.Allowed;
            // The click builds the damaged list again at that moment, while the label shows the
            // price from when the window was drawn.
            ItemTooltip.AttachText(win.FooterButton(
                price > 0 ? "Repair with guild funds (" + Economy.Format(price) + ")"
                          : "Repair with guild funds", ButtonKind.Secondary, () => RepairWithGuild(DeathSystem.RepairOrder(DeathSystem.Damaged(p)), rebuild), enabled).gameObject, () => RepairTip(price));
        }

        private static string RepairTip(long price)
        {
            var info = RepairInfo;
            if (info == null) return "Asking the guild...";
            // A negative Left means the rank has no daily limit.
            string left = info.Left < 0 ? "no daily limit for your rank" : "you may use " + Economy.Format(info.Left) + " more today";
            string tip = "The guild treasury pays the smith: " + Economy.Format(info.Treasury) + " in it, " + left + ".";
            // A refusal puts the server's reason above the treasury line.
            if (!info.Allowed) return info.Why + "\n" + tip;
            return tip + (price > 0 ? "\nThis repair costs the guild " + Economy.Format(price) + "." : "");
        }

        // ================================================================
        //  the strip
        // ================================================================

        private static void UpdatePanel()
        {
            // The guild strip shows only while the vault is open.
            bool show = IsOpen && _view != null;
            if (!show)
            {
                // Leaving the guild or the container must not leave the strip behind.
                if (_header != null && _header.gameObject.activeSelf) _header.gameObject.SetActive(false);
                return;
            }
            var gui = InventoryGui.instance;
            // The strip lives on the game's container panel. If that panel changes, a new strip is
            // built on it.
            if (gui == null || gui.m_container == null) return;
            if (_header == null || _header.parent != gui.m_container) CreateHeader(gui);
            if (_header == null) return;
            if (!_header.gameObject.activeSelf) _header.gameObject.SetActive(true);
            string title = _view.Guild ?? "Guild vault";
            // Texts are assigned only when they change, since this runs every frame.
            if (_title.text != title) _title.text = title;
            string gold = "Treasury: " + Economy.Format(_view.Gold, true);
            if (_gold.text != gold) _gold.text = gold;
            _allowance.Text = AllowanceText(_view);
            // The Manage button shows only for ranks that may manage the vault.
            if (_manage.gameObject.activeSelf != _view.CanManage) _manage.gameObject.SetActive(_view.CanManage);
            // Example: strip width 700.4, tab 0, rank 1, gold 5000, an open tab Main and a locked,
            // hidden tab Spare priced 200 give "700|0|1|5000|Main|Spare#200!".
            var sig = Math.Round(_stripW) + "|" + _view.Tab + "|" + _view.MyRank + "|" + _view.Gold
                + "|" + string.Join("|", _view.Tabs.Select(t => t.Name + (t.Open ? "" : "#" + t.Price) + (t.View ? "" : "!")).ToArray());
            if (sig != _tabsSig) { _tabsSig = sig; BuildTabs(); }
        }

        /// <summary>The guild strip above the container window, in the player inventory's
        /// own visual language (so it does not read as something bolted on).</summary>
        private static void CreateHeader(InventoryGui gui)
        {
            // Any earlier strip is destroyed, so only one exists.
            if (_header != null) UnityEngine.Object.Destroy(_header.gameObject);
            var g = GUIManager.Instance;
            // Anchored to the panel's top left. The width of 100 is a starting value that
            // FitWindow replaces with the grid width.
            _header = UiKit.Rect("ValheimMMO_GuildVaultHeader", gui.m_container, new Vector2(0, 1), Vector2.zero,
                new Vector2(100f, HeaderH + TabsH), new Vector2(0, 1));
            _title = UiKit.Label(_header, "", TextStyle.HudName, g.ValheimBeige, TextAnchor.MiddleLeft, new Vector2(0, 1), new Vector2(0, -4), new Vector2(360f, 26f));
            _title.fontSize = 20;
            _title.rectTransform.pivot = new Vector2(0, 1);
            _gold = UiKit.Label(_header, "", TextStyle.Body, g.ValheimBeige, TextAnchor.MiddleLeft, new Vector2(0, 1), new Vector2(0, -30), new Vector2(360f, 24f));
            _gold.rectTransform.pivot = new Vector2(0, 1);
            // The shield button does nothing when clicked. The HoverNote on it carries the
            // allowance text set by UpdatePanel.
            var note = _allowance = UiKit.IconButton
                (_header, KitSprites.Shield, 30f, () => { }, false, null, true).gameObject.AddComponent<HoverNote>();
            _shield = (RectTransform)note.transform;
            // The four buttons share the strip's top line.
            _bCopper = HeaderButton(g, "Copper", () => GuildVaultWindows.OpenCopper());
            _bLog = HeaderButton(g, "Log", () => GuildVaultWindows.OpenLog());
            _manage = HeaderButton(g, "Manage", () => GuildVaultWindows.OpenManage()).GetComponent<Button>();
            _bBank = HeaderButton(g, "Bank", () => ValheimMMO.Bank.BankClient.Open(null));
            // Emptying the signature makes the next UpdatePanel build the tabs and place the
            // buttons.
            _tabsSig = "";
        }

        private static GameObject HeaderButton(GUIManager g, string label, UnityEngine.Events.UnityAction onClick)
        {
            // Anchored to the strip's top right, at size 88 by 30. BuildTabs sets each button's
            // position.
            var b = g.CreateButton(label, _header, new Vector2(1, 1), new Vector2(1, 1), Vector2.zero, 88f, 30f);
            b.GetComponent<Button>().onClick.AddListener(onClick);
            b.GetComponentInChildren<Text>().fontSize = 15;
            return b;
        }

        private static void BuildTabs()
        {
            // Every tab button is rebuilt from scratch each time the signature changes.
            foreach (var b in TabButtons)
                if (b != null) UnityEngine.Object.Destroy(b);
            TabButtons.Clear();
            var g = GUIManager.Instance;
            // The buttons line up from the strip's right edge, the shield left of them.
            float offset = 0f;
            // Laid out right to left, 92 apart: Bank at -44, Manage at -136, Log at -228 and
            // Copper at -320. The shield lands at -368 - 16 = -384.
            foreach (var sq in new[] { _bBank, (_manage?.gameObject), _bLog, _bCopper })
            {
                // A hidden button gives up its slot, except Manage, which keeps its slot even when
                // hidden.
                if (sq == null || (!sq.activeSelf && sq != _manage?.gameObject)) continue;
                sq.GetComponent<RectTransform>().anchoredPosition = new Vector2(offset - 44f, -22f);
                offset -= 92f;
            }
            if (_shield != null)
                UiKit.Place(_shield, new Vector2(1, 1), new Vector2(offset - 16, -22f), new Vector2(30, 30), new Vector2(0.5f, 0.5f));
            int n = _view.Tabs.Count;
            // Tabs share the strip width less the gaps, at least 20 each. For example, 700 wide
            // with 4 tabs gives (700 - 12) / 4 = 172.
            float width = Mathf.Max(20f, (_stripW - (n - 1) * TabGap) / n);
            for (int i = 0; i < n; i++)
            {
                var t = _view.Tabs[i];
                int idx = t.Index;
                // Names longer than 11 characters are cut to 10 plus a dot.
                string name = t.Name.Length > 11 ? t.Name.Substring(0, 10) + "." : t.Name;
                // Closed tabs read Buy or Locked, the current tab is highlighted, and open tabs
                // the rank cannot view are greyed.
                string label = !t.Open ? "<color=#8a8272>" + (t.Price > 0 ? "Buy" : "Locked") + "</color>"
                    : idx == _view.Tab ? "<color=#FFD67A>" + name + "</color>"
                    : t.View ? name : "<color=#8a8272>" + name + "</color>";
                var b = g.CreateButton(label, _header, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(width * (i + 0.5f) + TabGap * i, -73f), width, 32f);
                var txt = b.GetComponentInChildren<Text>();
                txt.fontSize = 14;
                txt.supportRichText = true;
                txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                var btn = b.GetComponent<Button>();
                // Open, viewable tabs switch to that tab. A closed tab with a price can be bought
                // only at rank 0, and any other button is disabled.
                if (t.Open && t.View) btn.onClick.AddListener(() => ShowTab(idx));
                else if (!t.Open && t.Price > 0 && _view.MyRank == 0)
                {
                    // The price is captured, so the confirmation sends the price shown, as
                    // index|price.
                    long price = t.Price;
                    btn.onClick.AddListener(() => ConfirmDialog.Show("Buy a vault tab", "Buy vault tab " + (idx + 1) + " for " + Economy.Format(price) + " from the guild treasury?", "Buy", () => Request("buytab", idx + "|" + price)));
                }
                else btn.interactable = false;
                // The tooltip for a closed tab shows its number from 1, the server's hint and any
                // price.
                string tip = t.Open ? (t.View ? t.Name : t.Name + "\nYour rank can't open this tab.")
                    : "Tab " + (idx + 1) + "\n" + t.Hint + (t.Price > 0 ? "\nPrice: " + Economy.Format(t.Price) : "");
                HoverNote.Add(b.GetComponent<RectTransform>(), tip);
                TabButtons.Add(b);
            }
        }

        // ================================================================
        //  making the vault window look like the player's own chest
        // ================================================================

        private static float CanvasWidth(RectTransform rt)
        {
            // Falls back to 1920 when there is no canvas or the root canvas is 100 wide or less.
            var canvas = rt != null ? rt.GetComponentInParent<Canvas>() : null;
            var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            return root != null && root.rect.width > 100f ? root.rect.width : 1920f;
        }

        private static void FitWindow(InventoryGui gui)
        {
            // Runs on every container update for the vault, so each change checks a tolerance
            // first.
            InventoryGrid grid = gui.ContainerGrid;
            RectTransform panel = gui.m_container;
            RectTransform grect = grid.transform as RectTransform;
            if (panel == null || grect == null) return;

            // The vanilla layout is captured once per panel before anything changes. Unfit can
            // restore it, and each fit starts from the original sizes.
            if (_saved == null || _saved.Panel != panel)
            {
                var pr = panel.rect;
                var c = new Vector3[4];
                // Unity returns corners as bottom-left, top-left, top-right, bottom-right, so c[1]
                // and c[3] are the grid's top left and bottom right.
                grect.GetWorldCorners(c);
                var tl = (Vector2)panel.InverseTransformPoint(c[1]);
                var br = (Vector2)panel.InverseTransformPoint(c[3]);
                _saved = new Saved
                {
                    Panel = panel, Grid = grect, PanelSize = pr.size, Space = grid.m_elementSpace,
                    GridAnchorMin = grect.anchorMin, GridAnchorMax = grect.anchorMax, GridPivot = grect.pivot,
                    GridPos = grect.anchoredPosition, GridSize = grect.sizeDelta,
                    GridTL = new Vector2(tl.x - pr.xMin, pr.yMax - tl.y), GridWH = new Vector2(br.x - tl.x, tl.y - br.y),
                };
            }
            var s = _saved;
            // The padding around the grid in the vanilla panel, kept as the grid changes size.
            float extraW = Mathf.Max(0, s.PanelSize.x - s.GridWH.x);
            float extraH = Mathf.Max(0, s.PanelSize.y - s.GridWH.y);

            // Aims the panel at 47% of the canvas width. With a canvas of 1920 and padding of 40,
            // (902.4 - 40) / 14 ≈ 61.6, which is then kept between 30 and the vanilla spacing.
            float space = Mathf.Clamp((CanvasWidth(panel) * 0.47f - extraW) / 14f,
                30f, s.Space);
            // Room for the strip plus an 8 unit gap above the grid, 102 in all.
            float titleH = HeaderH + TabsH + 8f;
            float gridW = space * 14;
            float gridH = space * 7;
            // The tolerance stops float jitter from resetting the grid every frame. The grid's
            // private width is set to -1 along with the spacing, as Unfit also does.
            if (Mathf.Abs(grid.m_elementSpace - space) > 0.4f)
            {
                grid.m_elementSpace = space;
                GridWidth(grid) = -1;
            }
            // Scale the slots to the new spacing.
            float visualScale = space / s.Space;
            var shown = GridElements(grid);
            if (shown != null) foreach (var e in shown)
                if (e != null && Mathf.Abs(e.transform.localScale.x - visualScale) > 0.002f)
                    e.transform.localScale = new Vector3(visualScale, visualScale, 1f);

            // The panel becomes the grid plus the vanilla padding, plus the strip band.
            var want = new Vector2(gridW + extraW, gridH + extraH + titleH);
            var r = panel.rect;
            // Width is applied and the rect read again before the height is checked.
            if (Mathf.Abs(r.width - want.x) > 0.5f) panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, want.x);
            r = panel.rect;
            if (Mathf.Abs(r.height - want.y) > 0.5f) panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, want.y);

            r = panel.rect;
            var parent = grect.parent as RectTransform;
            if (parent != null)
            {
                // Anchor the grid to the panel's top left corner and position it.
                var wantedCorner = panel.TransformPoint(new Vector3(r.xMin + s.GridTL.x, r.yMax - s.GridTL.y - titleH, 0f));
                var local = (Vector2)parent.InverseTransformPoint(wantedCorner);
                // With the anchor at the parent's top left, anchoredPosition is measured from that
                // corner, hence the subtraction.
                var parentPivot = new Vector2(parent.rect.xMin, parent.rect.yMax);
                grect.anchorMin = grect.anchorMax = grect.pivot = new Vector2(0, 1);
                var wantPos = local - parentPivot;
                if ((grect.anchoredPosition - wantPos).sqrMagnitude > 0.01f) grect.anchoredPosition = wantPos;
                var wantSize = new Vector2(gridW, gridH);
                if ((grect.sizeDelta - wantSize).sqrMagnitude > 0.01f) grect.sizeDelta = wantSize;
            }

            // The guild strip spans the grid's width above it.
            if (_header != null)
            {
                // The strip takes the grid's width and sits at the grid's vanilla top-left, 4
                // units higher, filling the band the grid moved down from.
                _stripW = gridW;
                _header.anchorMin = _header.anchorMax = _header.pivot = new Vector2(0, 1);
                _header.sizeDelta = new Vector2(gridW, HeaderH + TabsH);
                var pos = new Vector2(s.GridTL.x, -s.GridTL.y + 4f);
                if ((_header.anchoredPosition - pos).sqrMagnitude > 0.01f) _header.anchoredPosition = pos;
                // Drawn last, so it sits above the panel's other children.
                _header.SetAsLastSibling();
            }
            _space = space;
        }

        /// <summary>Puts everything back as the vanilla window had it.</summary>
        private static void Unfit()
        {
            var s = _saved;
            // Cleared first, so the next FitWindow captures the layout afresh.
            _saved = null;
            // Nothing is restored if no fit happened or the panel is gone.
            if (s == null || s.Panel == null || InventoryGui.instance == null) return;
            var grid = InventoryGui.instance.ContainerGrid;
            if (grid != null)
            {
                grid.m_elementSpace = s.Space;
                GridWidth(grid) = -1;
            }
            s.Panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s.PanelSize.x);
            s.Panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, s.PanelSize.y);
            if (s.Grid != null)
            {
                s.Grid.anchorMin = s.GridAnchorMin; s.Grid.anchorMax = s.GridAnchorMax; s.Grid.pivot = s.GridPivot;
                s.Grid.anchoredPosition = s.GridPos; s.Grid.sizeDelta = s.GridSize;
            }
            // Hidden and given an empty signature, so the next open rebuilds the tabs.
            if (_header != null) _header.gameObject.SetActive(false);
            _tabsSig = "";
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer"), HarmonyPrefix]
        private static bool InventoryGui_UpdateContainer(InventoryGui __instance, Player player)
        {
            // Other containers go through the game's own update.
            if (_container == null || CurrentContainer(__instance) != _container) return true;
            WaitForStack(__instance) = false;
            var anim = GuiAnimator(__instance);
            // While the animator is not visible, the update stops here and the game's method is
            // skipped too.
            if (!anim.GetBool("visible")) return false;
            __instance.m_container.gameObject.SetActive(true);
            FitWindow(__instance);
            // The grid draws the local vault inventory and is passed the item being dragged.
            __instance.ContainerGrid.UpdateInventory(_inventory, null, DragItem(__instance));
            // The window title uses the current tab's name, falling back to "Guild vault" when the
            // tab is beyond the list.
            __instance.m_containerName.text = _view != null && _view.Tab < _view.Tabs.Count
                ? "Guild vault: " + _view.Tabs[_view.Tab].Name : "Guild vault";
            if (FirstContainerUpdate(__instance)) { __instance.ContainerGrid.ResetView(); FirstContainerUpdate(__instance) = false; }
            // The container stays at _openAt, so walking farther than the game's auto-close
            // distance from where the vault was opened closes it.
            if (Vector3.Distance(_container.transform.position, player.transform.position) > __instance.m_autoCloseDistance)
                CloseContainer.Invoke(__instance, null);
            // Returning false replaces the game's update for the vault.
            return false;
        }

        /// <summary>
        /// Skipped only for the vault container; any other container runs the game's method.
        /// </summary>
        [HarmonyPatch(typeof(Container), "SetInUse"), HarmonyPrefix]
        private static bool Container_SetInUse(Container __instance) { return _container == null || __instance != _container; }

        [HarmonyPatch(typeof(Container), "StackAll"), HarmonyPrefix]
        private static bool Container_StackAll(Container __instance)
        {
            // Stacks the player's items into the vault grid. Inventory.StackAll is bracketed by
            // the escrow patches, and OnVaultChanged turns the result into a batch.
            if (_container == null || __instance != _container) return true;
            if (Player.m_localPlayer != null) _inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
            // The game's own StackAll never runs for the vault.
            return false;
        }

        // ================================================================
        //  layout probe
        // ================================================================

        // The panel, the strip and the grid in world coordinates, with the cell size,
        // the canvas width, the screen size, the tab button count and the grid size.
        private static object LayoutState()
        {
            var gui = InventoryGui.instance;
            // Returns null unless the vault is open with its strip built.
            if (!IsOpen || gui == null || _header == null) return null;
            var panel = new Vector3[4]; gui.m_container.GetWorldCorners(panel);
            var strip = new Vector3[4]; _header.GetWorldCorners(strip);
            var grid = new Vector3[4];
            ((RectTransform)gui.ContainerGrid.transform).GetWorldCorners(grid);
            // Corners 0 and 2 are the bottom-left and top-right in world space.
            return new { E = _space, C = CanvasWidth(gui.m_container),
                D = new { W = Screen.width, H = Screen.height },
                A = new { X1 = panel[0].x, Y1 = panel[0].y, X2 = panel[2].x, Y2 = panel[2].y },
                B = new { X1 = strip[0].x, Y1 = strip[0].y, X2 = strip[2].x, Y2 = strip[2].y },
                R = new { X1 = grid[0].x, Y1 = grid[0].y, X2 = grid[2].x, Y2 = grid[2].y },
                N = TabButtons.Count, O = 14, M = 7 };
        }

        // ================================================================
        //  test probes
        // ================================================================

        public static object TestState(int count)
        {
            // Gathers every value first and builds one anonymous object, so the result reads as a
            // single snapshot.
            bool visible = Available;
            bool open = IsOpen;
            bool pending = _wantOpen;
            int? tab = _view?.Tab;
            var tabs = _view?.Tabs?.Select(t => new
            {
                Index = t.Index, Name = t.Name, View = t.View, Open = t.Open, Price = t.Price, Hint = t.Hint,
            }).ToArray();
            int? rows = _view?.Rows, width = _view?.Width;
            long? gold = _view?.Gold;
            var dep = _view?.CanDeposit;
            var draw = _view?.CanTake;
            bool? manage = _view?.CanManage;
            int? stacks = _view?.StacksLeft;
            long? copper = _view?.CopperLeft, repair = _view?.RepairLeft, prob = _view?.ProbationLeft;
            long? nextPrice = _view?.NextTabPrice;
            string allowance = AllowanceText(_view);
            int pend = Pending.Count;
            // VaultItems come from the server view and GridItems from the live grid. The two
            // differ while a batch is pending or an item could not be built.
            var items = (_view?.Items ?? new List<BankItem>()).Select(ValheimMMO.Bank.BankClient.Describe).ToArray();
            // Null while the vault is not open.
            var grid = !open ? null : _inventory.GetAllItems().Select(i => ValheimMMO.Bank.BankClient.Describe(BankItem.From(i))).ToArray();
            var rights = _view?.Rights;
            var layout = LayoutState();
            var repairInfo = RepairInfo;
            // The last count lines. A count of 0 or less gives none, and one larger than the log
            // gives all.
            var lastLog = Log.Skip(Math.Max(0, Log.Count - count)).ToArray();
            var vlog = _log?.Lines?.Select(l => new { Name = l.Name, Text = l.Text, Kind = l.Kind, Tab = l.Tab, Copper = l.Copper }).ToArray();
            bool? money = _log?.Money;
            var sums = _log == null ? null : new { In = _log.SumIn, Out = _log.SumOut, Repair = _log.SumRepair };
            int? total = _log?.Total;
            return new
            {
                Available = visible, IsOpen = open, WantOpen = pending, Tab = tab,
                Tabs = tabs, Rows = rows, Width = width, Gold = gold,
                CanDeposit = dep, CanTake = draw, CanManage = manage,
                StacksLeft = stacks, CopperLeft = copper, RepairLeft = repair,
                ProbationLeft = prob, NextTabPrice = nextPrice, Allowance = allowance,
                Pending = pend, VaultItems = items, GridItems = grid,
                Rights = rights, Layout = layout, Repair = repairInfo,
                Log = lastLog, VaultLog = vlog, LogMoney = money, Sums = sums, LogTotal = total,
            };
        }

        /// <summary>Puts the player's damaged items through the guild repair path and
        /// reports what it costs the guild.</summary>
        public static object TestRepair()
        {
            // Without a player it reports failure and sends nothing.
            var p = Player.m_localPlayer;
            if (p == null) return new { Ok = false };
            var list = DeathSystem.RepairOrder(DeathSystem.Damaged(p)).ToList();
            // Passes no redraw callback, which clears any registered one.
            RepairWithGuild(list, null);
            // Ok only means damaged items were found, not that a request went out. Cost is the
            // local price, and the server's answer comes later through RPC_RepairResult.
            return new { Ok = list.Count > 0, Count = list.Count, Cost = GuildPrice(list) };
        }

        /// <summary>
        /// Null unless the vault is open.
        /// </summary>
        public static Inventory TestInventory { get { return IsOpen ? _inventory : null; } }
    }
}
