using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Server;

namespace ValheimMMO.InventoryExt
{
    // A shared chest as this client sees it. Valheim's own container screen
    // shows the chest, but the chest belongs to the server: this client
    // only ever views it. Its contents arrive from the server and are loaded
    // into the chest's inventory (the mirror). Every move, take or put is
    // sent to the server as a request, and the server's next state shows
    // the result.
    [HarmonyPatch]
    public static class SharedChestClient
    {
        private static Container _open;
        /// <summary>
        /// None means no chest is attached.
        /// </summary>
        private static ZDOID _openId = ZDOID.None;
        private static Inventory _mirror;
        private static int _seq;
        private static float _openedAt;
        /// <summary>
        /// Request numbers start at 1.
        /// </summary>
        private static long _nextReq = 1;
        // Set while the server's state is loaded into the mirror, so the
        // freeze below lets those writes through.
        private static bool _applying;
        // Counts for the diagnostics: requests sent, hand-overs taken,
        // refusals from the server, and items handed back.
        public static int Sent, Took, Refused, Rejected;
        // Slots the server holds back in the open chest: x, y and amount.
        private static readonly List<Vector3Int> _reserved = new List<Vector3Int>();
        // Hand-overs from the server not yet placed in the bags.
        private sealed class Arrival
        {
            /// <summary>
            /// 0 is never acknowledged.
            /// </summary>
            public long Delivery;
            /// <summary>
            /// 0 means any character.
            /// </summary>
            public long PlayerId;
            // What was taken, with the bag slot it should land in.
            public readonly List<KeyValuePair<ItemDrop.ItemData, Vector2i>> Items = new List<KeyValuePair<ItemDrop.ItemData, Vector2i>>();
        }
        private static readonly List<Arrival> Waiting = new List<Arrival>();
        // Hand-overs placed in the bags whose acknowledgement is held back
        // while TestHoldAcks is set, until ReleaseHeldAcks.
        private static readonly List<long> HeldAcks = new List<long>();
        // Test switch: hand every arrival back instead of placing it in
        // the bags.
        public static bool TestRejectAll;
        // Test switch: keep acknowledgements back until ReleaseHeldAcks.
        public static bool TestHoldAcks;
        // Local writes to the mirror that were refused, for diagnosing.
        public static int Blocked;
        public static readonly List<string> Log = new List<string>();

        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        private static readonly MethodInfo SetupDragItem = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
        private static readonly MethodInfo LoadMethod = AccessTools.Method(typeof(Container), "Load");

        public static bool IsOpen { get { return _open != null; } }
        // The mirror itself, for the diagnostics: the bindings read what the
        // screen really holds rather than a second account of it.
        public static Inventory Mirror { get { return _mirror; } }

        public static void Reset()
        {
            _open = null;
            _openId = ZDOID.None;
            _mirror = null;
            _reserved.Clear();
            Waiting.Clear();
            HeldAcks.Clear();
        }

        private static void Note(string line)
        {
            Log.Add(string.Format("{0:0.0} {1}", Time.time, line));
            // Only the last 60 lines are kept, and the oldest go first.
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        private static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Note("msg: " + text);
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        // Whether this client sees the chest as held by the server: sharing
        // is on, this is a client, and the chest's ZDO belongs to the
        // server peer.
        public static bool ServerHeld(Container c)
        {
            if (!SharedChest.On || ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || !SharedChest.Eligible(c))
                return false;
            ZNetView view = SharedChest.ViewOf(c);
            // 0 means no server peer, which never counts as server-held.
            long me = ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            return me != 0L && view.GetZDO().GetOwner() == me;
        }

        // ---------------- talking to the server -------------------------

        private static void Send(ZPackage pkg)
        {
            Sent++;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_SharedChest", pkg);
        }

        // A client's line in the exchange.
        public static void Reply(long sender, ZPackage pkg)
        {
            // Only clients act on these replies.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            string op = pkg.ReadString();
            if (op == "open" || op == "state")
            {
                ZDOID id = pkg.ReadZDOID();
                int seq = pkg.ReadInt();
                byte[] items = pkg.ReadByteArray();
                int rn = pkg.ReadInt();
                List<Vector3Int> reserved = new List<Vector3Int>();
                for (int i = 0; i < rn; i++)
                    reserved.Add(new Vector3Int(pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt()));
                // Attach runs before the id check, so an "open" sets _openId and then passes the
                // check below.
                if (op == "open") Attach(id);
                // A "state" is applied only if its number is higher than the last one applied, so
                // late or repeated states are dropped. An "open" skips that check, and Attach has
                // just reset _seq, so the open's contents always load and become the new baseline.
                if (id != _openId || _mirror == null || (op == "state" && seq <= _seq)) return;
                // Unity's == makes a destroyed Container compare equal to null, so this catches a
                // chest that vanished while open. The server is told to close it.
                if (_open == null) { Detach(true); return; }
                _seq = seq;
                _reserved.Clear();
                _reserved.AddRange(reserved);
                ApplyMirror(items);
            }
            else if (op == "closed")
            {
                ZDOID id = pkg.ReadZDOID();
                string reason = pkg.ReadString();
                // A close for any other chest is ignored.
                if (id != _openId) return;
                Container old = _open;
                // The server closed it already, so no close is sent back. The screen is closed
                // only if it still shows that chest.
                Detach(false);
                InventoryGui ig = InventoryGui.instance;
                if (ig != null && old != null && CurrentContainer(ig) == old)
                    CloseContainer.Invoke(ig, null);
                Say(reason);
            }
            else if (op == "took")
            {
                // The request number is read and not used. The chest id below is skipped the same
                // way, so hand-overs arrive even after the chest closed.
                pkg.ReadLong();
                Arrival a = new Arrival { Delivery = pkg.ReadLong(), PlayerId = pkg.ReadLong() };
                pkg.ReadZDOID();
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    ItemDrop.ItemData one = SharedChest.Unpack(pkg.ReadByteArray());
                    a.Items.Add(new KeyValuePair<ItemDrop.ItemData, Vector2i>(one, new Vector2i(pkg.ReadInt(), pkg.ReadInt())));
                }
                Waiting.Add(a);
                // With no local player, the arrival waits for Tick.
                Deliver();
            }
            else if (op == "refused")
            {
                pkg.ReadLong();
                Refused++;
                Say(pkg.ReadString());
            }
            else if (op == "msg")
            {
                Say(pkg.ReadString());
            }
        }

        // ---------------- opening             ---------------------------

        private static void Attach(ZDOID id)
        {
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Container c = obj != null ? obj.GetComponentInChildren<Container>() : null;
            // Opening a different chest first closes the previous one with the server.
            if (_open != null && _open != c) Detach(true);
            if (c == null)
            {
                // The server opened a chest this client has no instance
                // of: tell it to close again.
                ZPackage pkg = new ZPackage();
                pkg.Write("close");
                pkg.Write(id);
                Send(pkg);
                return;
            }
            _open = c;
            _openId = id;
            _mirror = c.GetInventory();
            _seq = int.MinValue;
            _openedAt = Time.time;
            Note("open " + id);
            // The contents arrive with the server's answer, through
            // ApplyMirror.
        }

        private static void Detach(bool tellServer)
        {
            if (_openId != ZDOID.None && tellServer && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write("close");
                pkg.Write(_openId);
                Send(pkg);
            }
            if (_openId != ZDOID.None) Note("closed " + _openId);
            _open = null;
            _openId = ZDOID.None;
            _mirror = null;
            _reserved.Clear();
        }

        private static void ApplyMirror(byte[] items)
        {
            // Loading replaces the item objects, so a drag out of the chest
            // is remembered by slot and stack and followed afterwards.
            InventoryGui ig = InventoryGui.instance;
            // Load replaces the item objects, so a drag out of the chest is followed by slot and
            // Sig.
            bool dragging = ig != null && DragGo(ig) != null && DragInventory(ig) == _mirror && DragItem(ig) != null;
            Vector2i dragPos = dragging ? DragItem(ig).m_gridPos : new Vector2i(-1, -1);
            int dragSig = dragging ? SharedChest.Sig(DragItem(ig)) : 0;
            // While this is set, Frozen lets every write through, including those made by Load.
            _applying = true;
            try
            {
                _mirror.Load(new ZPackage(items));
                // Keep at least the chest's own height, and grow it to
                // cover every item the server sent.
                int least = Mathf.Max(_open.m_height,
                    _mirror.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max());
                if (least != _mirror.GetHeight()) _mirror.SetHeight(least);
            }
            finally { _applying = false; }
            if (!dragging) return;
            // Keep dragging the same stack if it is still there; otherwise
            // let go of the drag.
            ItemDrop.ItemData moved = _mirror.GetItemAt(dragPos.x, dragPos.y);
            if (moved != null && SharedChest.Sig(moved) == dragSig)
            {
                DragItem(ig) = moved;
                // The dragged amount is capped at the new stack. Dragging 20 from a stack now at
                // 12 leaves 12.
                DragAmount(ig) = Mathf.Min(DragAmount(ig), moved.m_stack);
            }
            else SetupDragItem.Invoke(ig, new object[] { null, null, 1 });
        }

        // Let go of the chest once its screen no longer shows it, and place
        // any hand-overs still waiting.
        public static void Tick()
        {
            if (_open != null || _openId != ZDOID.None)
            {
                InventoryGui ig = InventoryGui.instance;
                bool watching = _open != null && ig != null && CurrentContainer(ig) == _open && InventoryGui.IsVisible();
                // For the first 1.5 s after opening, the screen may not show the chest yet, so it
                // is not let go. A destroyed chest with an id still set is let go at once.
                if (_open == null || (!watching && Time.time - _openedAt > 1.5f)) Detach(true);
            }
            if (Waiting.Count > 0) Deliver();
        }

        // Place hand-overs in the bags and acknowledge them, with whatever
        // did not fit handed back.
        private static void Deliver()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Waiting.Count == 0) return;
            // The loop runs over a copy because each arrival is removed from Waiting inside it.
            foreach (Arrival a in Waiting.ToList())
            {
                // Arrivals are removed before placing, so none is placed twice. One for another
                // character is dropped here without an acknowledgement.
                Waiting.Remove(a);
                // PlayerId 0 matches any character.
                if (a.PlayerId != 0L && a.PlayerId != p.GetPlayerID())
                {
                    // Meant for another character: left to the server.
                    Note("hand-over " + a.Delivery + " was for another character: left to the server");
                    continue;
                }
                List<KeyValuePair<int, int>> rejects = new List<KeyValuePair<int, int>>();
                for (int i = 0; i < a.Items.Count; i++)
                {
                    ItemDrop.ItemData one = a.Items[i].Key;
                    // An item that could not be unpacked is handed back with this fixed amount,
                    // which also adds to Rejected.
                    if (one == null) { rejects.Add(new KeyValuePair<int, int>(i, 999999)); continue; }
                    // PlaceInBags returns the amount placed, so `left` holds what went in here.
                    // TestRejectAll makes it 0, handing the whole stack back.
                    int left = TestRejectAll ? 0 : PlaceInBags(p, one, a.Items[i].Value);
                    // What did not go in is handed back by item index. For example, stack 50 with
                    // 30 placed hands back 20.
                    if (left < one.m_stack) rejects.Add(new KeyValuePair<int, int>(i, one.m_stack - left));
                }
                // Took counts hand-overs, not items.
                Took++;
                Rejected += rejects.Sum(r => r.Value);
                if (rejects.Count > 0) Say("Your bags are full: the rest stays in the chest.");
                if (TestHoldAcks)
                {
                    // Held hand-overs are already in the bags. Only the acknowledgement waits.
                    HeldAcks.Add(a.Delivery);
                    Note("hand-over " + a.Delivery + " into the bags, not acknowledged (test)");
                }
                else
                    Ack(a.Delivery, rejects);
            }
        }

        public static void Ack(long delivery, List<KeyValuePair<int, int>> rejects)
        {
            // Delivery 0 is never acknowledged.
            if (delivery == 0L || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write("ack");
            pkg.Write(delivery);
            // Null rejects are written as a count of 0.
            pkg.Write(rejects?.Count ?? 0);
            foreach (KeyValuePair<int, int> r in rejects ?? new List<KeyValuePair<int, int>>())
            {
                pkg.Write(r.Key);
                pkg.Write(r.Value);
            }
            Send(pkg);
            Note("ack " + delivery + (rejects != null && rejects.Count > 0 ? " (" + rejects.Sum(r => r.Value) + " handed back)" : ""));
            // What came out of the chest is in the bags now, so the
            // character is saved.
            CharacterClient.MarkChanged();
            CharacterClient.QuickSave();
        }

        public static int ReleaseHeldAcks()
        {
            int n = HeldAcks.Count;
            // Released acknowledgements carry no hand-backs.
            foreach (long d in HeldAcks.ToList()) Ack(d, null);
            HeldAcks.Clear();
            return n;
        }

        // Places as much of a taken stack in the bags as fits, within the
        // slots the screen offers the player, and returns how much that
        // was. Whatever stays behind is handed back to the server rather
        // than discarded.
        public static int PlaceInBags(Player p, ItemDrop.ItemData item, Vector2i want)
        {
            Inventory bags = p.GetInventory();
            InventoryLayout.Shape shp = InventoryLayout.ShapeOf(bags);
            // Max is at least 1, so an item with no stack size still fills one slot per unit.
            int width = bags.GetWidth(), max = Mathf.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
            void Fill(int x, int y, int n)
            {
                ItemDrop.ItemData one = item.Clone();
                one.m_stack = n;
                one.m_gridPos = new Vector2i(x, y);
                one.m_equipped = false;
                // The clone is written straight into the list so it lands exactly at (x, y).
                // Changed is raised once at the end.
                bags.GetAllItems().Add(one);
                left -= n;
            }
            // The slot asked for first, if it can hold the item.
            if (want.x >= 0 && want.y >= 0 && want.x < width && InventoryLayout.CanHold(shp, want.x, want.y, item))
            {
                ItemDrop.ItemData there = bags.GetItemAt(want.x, want.y);
                if (there == null) Fill(want.x, want.y, Mathf.Min(left, max));
                else if (SharedChest.Stacks(there, item))
                {
                    int n = Mathf.Min(left, max - there.m_stack);
                    if (n > 0) { there.m_stack += n; left -= n; }
                }
            }
            // Only stackable items top up other carried stacks, and only stacks in the bags.
            if (left > 0 && max > 1)
                foreach (ItemDrop.ItemData there in bags.GetAllItems().ToList())
                {
                    if (left <= 0) break;
                    if (!InventoryLayout.InBags(there) || !SharedChest.Stacks(there, item)) continue;
                    int n = Mathf.Min(left, max - there.m_stack);
                    if (n <= 0) continue;
                    there.m_stack += n;
                    left -= n;
                }
            // Then free slots: the special slots if they take this kind,
            // the bag rows, and the top row last.
            List<Vector2i> slots = new List<Vector2i>();
            if (shp.SpecialSlots > 0 && Bags.Accepts(shp.SpecialKind, item))
                for (int i = 0; i < shp.SpecialSlots; i++)
                    slots.Add(new Vector2i(i % width, 14 + i / width));
            // Bag rows start at row 1. For example, width 8 and BagSlots 8 give i = 8..39, which
            // is rows 1 to 4.
            for (int i = width; i < 4 * width + shp.BagSlots; i++)
                slots.Add(new Vector2i(i % width, i / width));
            // Row 0 is filled only after every bag row.
            for (int i = 0; i < width; i++) slots.Add(new Vector2i(i, 0));
            foreach (Vector2i s in slots)
            {
                if (left <= 0) break;
                if (bags.GetItemAt(s.x, s.y) == null)
                    Fill(s.x, s.y, Mathf.Min(left, max));
            }
            // Changed is raised only if anything was placed.
            if (left < item.m_stack) InventoryChanged.Invoke(bags, new object[] { false, false });
            return item.m_stack - left;
        }

        // Whether `amount` of `item` fits in the bags, counting free slots
        // and the room left in stacks already carried.
        public static bool Fits(Inventory bags, ItemDrop.ItemData item, int amount)
        {
            InventoryLayout.Shape shp = InventoryLayout.ShapeOf(bags);
            int max = Mathf.Max(1, item.m_shared.m_maxStackSize), room = 0;
            // Rows 0 to 16 are scanned, with each cell checked against the layout. The scan stops
            // as soon as the room is enough.
            for (int y = 0; y < 17; y++)
                for (int x = 0; x < bags.GetWidth(); x++)
                {
                    if (!InventoryLayout.CanHold(shp, x, y, item)) continue;
                    ItemDrop.ItemData there = bags.GetItemAt(x, y);
                    if (there == null) room += max;
                    else if (SharedChest.Stacks(there, item)) room += max - there.m_stack;
                    if (room >= amount) return true;
                }
            return false;
        }

        // ---------------- sending edits   ---------------------------

        // Common to every request about a chest: the opcode, the chest, and
        // a request number.
        private static ZPackage Header(string op, ZDOID chest, out long req)
        {
            // Request numbers start at 1 and only grow. Reset leaves them running.
            req = _nextReq++;
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(chest);
            pkg.Write(req);
            return pkg;
        }

        // Take whole items, each with the bag slot to put it in, or (-1, -1)
        // to leave the place to the bags. Whatever arrives that the bags
        // cannot hold after all goes back. An override, if given, is what
        // the server is asked to remove in each item's place.
        public static bool Take(List<KeyValuePair<ItemDrop.ItemData, int>> items, Vector2i bag, int? sigOverride = null, int? stackOverride = null)
        {
            if (_mirror == null || items.Count == 0) return false;
            ZPackage pkg = Header("take", _openId, out long _);
            pkg.Write(items.Count);
            foreach (KeyValuePair<ItemDrop.ItemData, int> kv in items)
            {
                ItemDrop.ItemData it = kv.Key;
                pkg.Write(it.m_gridPos.x);
                pkg.Write(it.m_gridPos.y);
                // The item is described by its slot, Sig and stack as the mirror shows it. An
                // override replaces these for every item in the request.
                pkg.Write(sigOverride ?? SharedChest.Sig(it));
                pkg.Write(stackOverride ?? it.m_stack);
                pkg.Write(kv.Value);
                pkg.Write(bag.x);
                pkg.Write(bag.y);
            }
            Send(pkg);
            Note("take " + String.Join(", ", items.Select(kv => SharedChest.PrefabOf(kv.Key) + " x" + kv.Value)));
            return true;
        }

        private static bool TakeOne(ItemDrop.ItemData item, int amount, Vector2i bag)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _mirror == null || !_mirror.ContainsItem(item)) return false;
            // Quest items never leave the chest through a take.
            if (item.m_shared.m_questItem) return false;
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            // Fits is checked before asking. What still fails to fit on arrival is handed back in
            // Deliver.
            if (!Fits(p.GetInventory(), item, amount)) { Say("Your bags are full."); return false; }
            return Take(new List<KeyValuePair<ItemDrop.ItemData, int>> { new KeyValuePair<ItemDrop.ItemData, int>(item, amount) }, bag);
        }

        // Take everything that fits, row by row, counting the room in
        // stacks already carried and the free cells, at most 64 stacks in
        // one request.
        public static bool TakeAll()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _mirror == null) return false;
            Inventory bags = p.GetInventory();
            int free = InventoryLayout.FreeCells(bags, InventoryLayout.ShapeOf(bags), null);
            // Room already in carried stacks, by kind and world level: a
            // stack that tops one up needs no free cell of its own.
            Dictionary<string, int> room = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData it in bags.GetAllItems())
            {
                if (!InventoryLayout.InBags(it) || it.m_shared.m_maxStackSize <= 1) continue;
                // Room is keyed by kind and world level, so stacks only count as toppable within
                // the same world level.
                room[SharedChest.Key(it) + "|" + it.m_worldLevel] = (room.TryGetValue(SharedChest.Key(it) + "|" + it.m_worldLevel, out int r) ? r : 0)
                    + it.m_shared.m_maxStackSize - it.m_stack;
            }
            List<KeyValuePair<ItemDrop.ItemData, int>> batch = new List<KeyValuePair<ItemDrop.ItemData, int>>();
            foreach (ItemDrop.ItemData it in _mirror.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            {
                if (it.m_shared.m_questItem) continue;
                int max = Mathf.Max(1, it.m_shared.m_maxStackSize);
                string key = SharedChest.Key(it) + "|" + it.m_worldLevel;
                int top = max > 1 && room.TryGetValue(key, out int avail) ? Mathf.Min(avail, it.m_stack) : 0;
                // Cells needed for the part that cannot top up an existing stack, rounded up. For
                // example, with max 50, stack 120 and 30 room: top is 30, and (90 + 49) / 50 gives
                // 2 cells.
                int need = (it.m_stack - top + max - 1) / max;
                // A stack that does not fit is skipped, not ended on, so a smaller one further on
                // can still be taken.
                if (need > free) continue;
                free -= need;
                if (top > 0) room[key] -= top;
                // Room left in the new cells counts for later items of the same kind. In that
                // example it is 2 * 50 - 90 = 10.
                if (max > 1) room[key] = (room.TryGetValue(key, out int r) ? r : 0) + need * max - (it.m_stack - top);
                batch.Add(new KeyValuePair<ItemDrop.ItemData, int>(it, it.m_stack));
                // At most 64 stacks go in one request. The rest stays for the next take-all.
                if (batch.Count >= 64) break;
            }
            if (batch.Count == 0) { Say("Your bags are full."); return false; }
            return Take(batch, new Vector2i(-1, -1));
        }

        // What will not go into a chest for this player, as words.
        public static string CantPut(Player p, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return "That can't go into a chest.";
            if (item.m_shared.m_questItem) return "Quest items stay with you.";
            if (Bags.IsEquipped(item) || LootRoller.IsJewelryEquipped(item) || WeaponSets.InSet(item)) return "Take it off first.";
            if (Bags.IsBag(item) && !InventoryLayout.InBags(item)) return "Take it off first.";
            // Null means the item may go in.
            return null;
        }

        // Put items into one chest, each onto the chest slot named (or -1
        // for any), taken out of the bags first, recorded in escrow and
        // carried by the request. Returns how many items were sent.
        public static int Put(ZDOID chest, List<PutLine> lines, bool stackOnly, List<KeyValuePair<long, int>> escrows = null)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZRoutedRpc.instance == null || chest == ZDOID.None) return 0;
            Inventory bags = p.GetInventory();
            // Lines that are empty, no longer carried or refused by CantPut are dropped. At most
            // 64 lines go in one request.
            lines = lines.Where(l => l.Item != null && l.Amount > 0 && bags.ContainsItem(l.Item) && CantPut(p, l.Item) == null).Take(64).ToList();
            if (lines.Count == 0) return 0;
            ZPackage pkg = Header("put", chest, out long req);
            pkg.Write(stackOnly);
            // Every line is recorded in escrow as it leaves the bags.
            ValheimMMO.Server.EscrowClient.Before();
            var list = new List<KeyValuePair<long, KeyValuePair<byte[], PutLine>>>();
            int done = 0;
            foreach (PutLine l in lines)
            {
                // A plan can hold several lines for the same bag item. An earlier line may already
                // have removed it, or shrunk it.
                if (!bags.ContainsItem(l.Item)) continue;
                // This is capped at what is left of the stack. For example, a stack of 30 planned
                // as 20 + 15 sends 20 and then 10.
                int amount = Mathf.Min(l.Amount, l.Item.m_stack);
                if (amount <= 0) continue;
                // Equipped items are unequipped before they leave the bags.
                if (p.IsItemEquiped(l.Item)) { p.RemoveEquipAction(l.Item); p.UnequipItem(l.Item, false); }
                ItemDrop.ItemData one = l.Item.Clone();
                one.m_stack = amount;
                one.m_equipped = false;
                if (amount >= l.Item.m_stack) bags.RemoveItem(l.Item);
                else bags.RemoveItem(l.Item, amount);
                // Each line carries its escrow id ahead of the packed item. The order on the wire
                // is id, item, X, Y.
                long esc = ValheimMMO.Server.EscrowClient.Record(0L, new[] { one });
                escrows?.Add(new KeyValuePair<long, int>(esc, amount));
                list.Add(new KeyValuePair<long, KeyValuePair<byte[], PutLine>>(esc, new KeyValuePair<byte[], PutLine>(SharedChest.Pack(one), l)));
                done += amount;
            }
            pkg.Write(list.Count);
            foreach (var kv in list) { pkg.Write(kv.Key); pkg.Write(kv.Value.Key); pkg.Write(kv.Value.Value.X); pkg.Write(kv.Value.Value.Y); }
            // Nothing is sent when no line survived.
            if (list.Count > 0) Send(pkg);
            ValheimMMO.Server.EscrowClient.After();
            Note("put " + done + " items into " + chest + (stackOnly ? " (stacks)" : ""));
            // This counts items, not lines.
            return done;
        }

        public sealed class PutLine
        {
            public ItemDrop.ItemData Item;
            public int Amount;
            /// <summary>
            /// -1 means any slot.
            /// </summary>
            public int X = -1;
            public int Y = -1;
        }

        // What goes where in one chest, worked out against a copy of its
        // slots, with the slots the server holds back counted in.
        public sealed class ChestPlan
        {
            public readonly ZDOID Id;
            private readonly int _w, _h;
            private readonly Dictionary<int, ItemDrop.ItemData> _items = new Dictionary<int, ItemDrop.ItemData>();
            /// <summary>
            /// Counted stacks, including reserved amounts, so they can exceed the item's own stack.
            /// </summary>
            private readonly Dictionary<int, int> _stack = new Dictionary<int, int>();
            // Empty slots the server holds back, not to be filled.
            private readonly HashSet<int> _blocked = new HashSet<int>();
            public readonly List<PutLine> Lines = new List<PutLine>();
            public ChestPlan(ZDOID id, Inventory inv, IEnumerable<Vector3Int> reserved)
            {
                Id = id;
                _w = inv.GetWidth();
                _h = inv.GetHeight();
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    // A slot key is x * 1000 + y, so (3, 7) becomes 3007. Key / 1000 gives x and
                    // key % 1000 gives y, which holds while y stays below 1000.
                    int key = it.m_gridPos.x * 1000 + it.m_gridPos.y;
                    _items[key] = it;
                    _stack[key] = it.m_stack;
                }
                foreach (Vector3Int r in reserved ?? Enumerable.Empty<Vector3Int>())
                {
                    int key = r.x * 1000 + r.y;
                    // A reserved amount on an occupied slot counts into its stack, so TopUp leaves
                    // that room free. A reserved empty slot is never filled.
                    if (_items.ContainsKey(key)) _stack[key] += r.z;
                    else _blocked.Add(key);
                }
                // Names come only from items really in the chest. Blocked slots and planned fills
                // do not add to them.
                _names = new HashSet<string>(inv.GetAllItems().Select(i => i.m_shared.m_name));
            }
            // Names of what the chest already holds: quick stack and
            // stack-all only put those in.
            private readonly HashSet<string> _names;
            public bool Holds(ItemDrop.ItemData item) { return _names.Contains(item.m_shared.m_name); }
            public int TopUp(ItemDrop.ItemData item, int amount)
            {
                int max = item.m_shared.m_maxStackSize, done = 0;
                // Unstackable items are never topped up. They only go into free slots.
                if (max <= 1) return 0;
                // Stacks are topped up row by row, then by column, since k % 1000 is y.
                foreach (int key in _items.Keys.OrderBy(k => k % 1000).ThenBy(k => k / 1000).ToList())
                {
                    if (done >= amount) break;
                    if (!SharedChest.Stacks(_items[key], item)) continue;
                    int n = Mathf.Min(amount - done, max - _stack[key]);
                    if (n <= 0) continue;
                    _stack[key] += n;
                    done += n;
                    Lines.Add(new PutLine { Item = item, Amount = n, X = key / 1000, Y = key % 1000 });
                }
                return done;
            }
            public int FreeSlots(ItemDrop.ItemData item, int amount)
            {
                int done = 0, max = Mathf.Max(1, item.m_shared.m_maxStackSize);
                for (int y = 0; y < _h && done < amount; y++)
                    for (int x = 0; x < _w && done < amount; x++)
                    {
                        int key = x * 1000 + y;
                        if (_items.ContainsKey(key) || _blocked.Contains(key)) continue;
                        // Each free slot takes at most one full stack. For example, 120 with max
                        // 50 fills three slots with 50, 50 and 20.
                        int n = Mathf.Min(amount - done, max);
                        // Planned fills are recorded as occupied. Later calls skip the slot, and
                        // TopUp can add to it up to max.
                        _items[key] = item;
                        _stack[key] = n;
                        done += n;
                        Lines.Add(new PutLine { Item = item, Amount = n, X = x, Y = y });
                    }
                return done;
            }
        }

        private static bool PutOne(ItemDrop.ItemData item, int amount, Vector2i at)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _mirror == null) return false;
            string no = CantPut(p, item);
            if (no != null) { Say(no); return false; }
            return Put(_openId, new List<PutLine> { new PutLine { Item = item, Amount = Mathf.Clamp(amount, 1, item.m_stack), X = at.x, Y = at.y } }, false) > 0;
        }

        public static bool MoveInChest(ItemDrop.ItemData item, int amount, Vector2i to)
        {
            if (_mirror == null || !_mirror.ContainsItem(item)) return false;
            ZPackage pkg = Header("move", _openId, out long _);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(SharedChest.Sig(item));
            pkg.Write(item.m_stack);
            pkg.Write(Mathf.Clamp(amount, 1, item.m_stack));
            pkg.Write(to.x);
            pkg.Write(to.y);
            Send(pkg);
            return true;
        }

        public static int StackAll()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _mirror == null) return 0;
            Inventory bags = p.GetInventory();
            ChestPlan plan = new ChestPlan(_openId, _mirror, _reserved);
            foreach (ItemDrop.ItemData it in bags.GetAllItems().Where(InventoryLayout.InBags).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList())
            {
                // Only items the chest already holds are put in. Equipped items and items CantPut
                // refuses stay in the bags.
                if (!plan.Holds(it) || p.IsItemEquiped(it) || CantPut(p, it) != null) continue;
                int n = it.m_stack;
                n -= plan.TopUp(it, n);
                // Existing stacks come first, then free slots.
                if (n > 0) plan.FreeSlots(it, n);
            }
            int done = Put(_openId, plan.Lines, true);
            Say(done > 0 ? "$msg_stackall " + done : "$msg_stackall_none");
            return done;
        }

        // Quick stack into the given chests, in their order: existing
        // stacks first, then free slots in chests that already hold the
        // item. Returns per chest how much moved.
        public static Dictionary<Container, int> QuickStackInto(List<Container> chests, List<ItemDrop.ItemData> items)
        {
            return QuickStackInto(chests, items, null);
        }

        public static Dictionary<Container, int> QuickStackInto(List<Container> chests, List<ItemDrop.ItemData> items, Dictionary<Container, List<KeyValuePair<long, int>>> escrows)
        {
            Dictionary<Container, int> done = new Dictionary<Container, int>();
            List<KeyValuePair<Container, ChestPlan>> plans = new List<KeyValuePair<Container, ChestPlan>>();
            foreach (Container c in chests)
            {
                ZNetView v = SharedChest.ViewOf(c);
                if (v == null || !v.IsValid()) continue;
                // Other chests are reloaded from their ZDO before planning. The open chest keeps
                // the server's state, and its Load is blocked anyway.
                if (c != _open) LoadMethod.Invoke(c, null);
                // Reserved slots are known only for the open chest.
                plans.Add(new KeyValuePair<Container, ChestPlan>(c, new ChestPlan(v.GetZDO().m_uid, c.GetInventory(), c == _open ? _reserved : null)));
            }
            // First the existing stacks of every chest in turn, then the
            // rest into chests that already hold the item.
            Dictionary<ItemDrop.ItemData, int> left = items.ToDictionary(i => i, i => i.m_stack);
            // First pass: every chest's existing stacks, in chest order. TopUp only matches stacks
            // the item joins.
            foreach (ItemDrop.ItemData it in items)
                foreach (KeyValuePair<Container, ChestPlan> kv in plans)
                    if (left[it] <= 0) break;
                    else left[it] -= kv.Value.TopUp(it, left[it]);
            // Second pass: new slots, only in chests that already hold the item. Plans persist
            // across items, so a slot planned for one item is not reused for another.
            foreach (ItemDrop.ItemData it in items)
                foreach (KeyValuePair<Container, ChestPlan> kv in plans)
                {
                    if (left[it] <= 0) break;
                    if (!kv.Value.Holds(it)) continue;
                    left[it] -= kv.Value.TopUp(it, left[it]);
                    if (left[it] > 0) left[it] -= kv.Value.FreeSlots(it, left[it]);
                }
            foreach (KeyValuePair<Container, ChestPlan> kv in plans)
            {
                List<KeyValuePair<long, int>> recorded = escrows != null ? new List<KeyValuePair<long, int>>() : null;
                // One put request goes out per chest that has lines. Chests with none report 0.
                done[kv.Key] = kv.Value.Lines.Count > 0 ? Put(kv.Value.Id, kv.Value.Lines, true, recorded) : 0;
                if (escrows != null) escrows[kv.Key] = recorded;
            }
            return done;
        }

        // The container screen only acts for the container's owner; the
        // open shared chest counts as owned here.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> InventoryGui_UpdateContainer(IEnumerable<CodeInstruction> code)
        {
            MethodInfo isOwner = AccessTools.Method(typeof(Container), "IsOwner");
            MethodInfo instead = AccessTools.Method(typeof(SharedChestClient), "OwnerOrShared");
            foreach (CodeInstruction ins in code)
            {
                if (ins.Calls(isOwner))
                {
                    // The static OwnerOrShared takes the same Container from the stack that
                    // IsOwner took as its receiver, so the call can be swapped in place. Labels
                    // and blocks move across so that branches and exception blocks still land on
                    // it.
                    CodeInstruction call = new CodeInstruction(OpCodes.Call, instead);
                    call.labels.AddRange(ins.labels);
                    call.blocks.AddRange(ins.blocks);
                    yield return call;
                }
                else yield return ins;
            }
        }

        public static bool OwnerOrShared(Container c)
        {
            // Any container the player owns passes, and so does the open shared chest.
            return c != null && (c.IsOwner() || (_open != null && c == _open));
        }

        // The open shared chest gets its contents from the server, not from
        // the game's own load.
        [HarmonyPatch(typeof(Container), "Load")]
        [HarmonyPrefix]
        private static bool Container_Load(Container __instance, ref bool __result)
        {
            if (_open == null || __instance != _open) return true;
            // The game's Load reports false and leaves the mirror to the server's state.
            __result = false;
            return false;
        }

        // ---------------- the game's screen, as requests ------------

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool InventoryGui_OnSelectedItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod, bool __runOriginal)
        {
            // Another prefix has already handled the click.
            if (!__runOriginal) return false;
            // Only clicks while the screen shows the open shared chest are handled.
            if (_mirror == null || CurrentContainer(__instance) != _open || grid == null) return true;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting()) return true;
            Inventory inv = grid.GetInventory();
            Inventory bags = p.GetInventory();
            // A drop: the slot under the cursor says where the item goes,
            // and the move is sent to the server.
            if (DragGo(__instance) != null)
            {
                ItemDrop.ItemData src = DragItem(__instance);
                Inventory from = DragInventory(__instance);
                // Drags that neither start nor end in the chest go to the game.
                if (from != _mirror && inv != _mirror) return true;
                int amount = DragAmount(__instance);
                __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                // The state update may have removed the dragged item. The drag then just ends with
                // no request.
                if (src != null && from != null && from.ContainsItem(src))
                {
                    if (from == _mirror && inv == _mirror) MoveInChest(src, amount, pos);
                    else if (from == _mirror) TakeOne(src, amount, pos);
                    else if (from == bags) PutOne(src, amount, pos);
                }
                // The request is on its way: end the drag and let the
                // server's answer show the result.
                SetupDragItem.Invoke(__instance, new object[] { null, null, 1 });
                return false;
            }
            if (item == null) return true;
            bool shared = inv == _mirror;
            // A quick move takes the whole stack across; dropping straight
            // out of the chest is refused.
            switch (mod)
            {
                case InventoryGrid.Modifier.Move:
                    // Quest items do nothing on a quick move, in either grid.
                    if (item.m_shared.m_questItem) return false;
                    if (shared) TakeOne(item, item.m_stack, new Vector2i(-1, -1));
                    else if (inv == bags) PutOne(item, item.m_stack, new Vector2i(-1, -1));
                    else return true;
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                    return false;
                case InventoryGrid.Modifier.Drop:
                    // Drop is refused only for chest items. Other grids go to the game.
                    if (!shared) return true;
                    Say("Take it out of the chest first.");
                    return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        [HarmonyPrefix]
        private static bool InventoryGui_OnRightClickItem(InventoryGrid grid, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            // Every right-click in the chest grid is refused.
            if (_mirror == null || grid == null || grid.GetInventory() != _mirror) return true;
            Say("Take it out of the chest first.");
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        [HarmonyPrefix]
        private static bool InventoryGui_OnDropOutside(InventoryGui __instance)
        {
            // Dropping a chest item outside the screen has nowhere honest
            // to go, since it is the server's: let go of it where it was.
            if (_mirror == null || DragGo(__instance) == null || DragInventory(__instance) != _mirror) return true;
            SetupDragItem.Invoke(__instance, new object[] { null, null, 1 });
            Say("Take it out of the chest first.");
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        [HarmonyPrefix]
        private static bool InventoryGui_OnTakeAll(InventoryGui __instance)
        {
            if (_mirror == null || CurrentContainer(__instance) != _open) return true;
            // The drag ends first so no dragged item is left pointing at a stack about to be
            // replaced.
            SetupDragItem.Invoke(__instance, new object[] { null, null, 1 });
            TakeAll();
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
        [HarmonyPrefix]
        private static bool InventoryGui_OnStackAll(InventoryGui __instance)
        {
            if (_mirror == null || CurrentContainer(__instance) != _open) return true;
            SetupDragItem.Invoke(__instance, new object[] { null, null, 1 });
            StackAll();
            return false;
        }

        [HarmonyPatch(typeof(Container), "StackAll")]
        [HarmonyPrefix]
        private static bool Container_StackAll(Container __instance)
        {
            // Direct calls to Container.StackAll on the open chest become the same request.
            if (_open == null || __instance != _open) return true;
            StackAll();
            return false;
        }

        // Once a shareable chest is no longer in use and this client owns
        // its ZDO, ownership goes back to the server.
        [HarmonyPatch(typeof(Container), "SetInUse")]
        [HarmonyPostfix]
        private static void Container_SetInUse(Container __instance, bool inUse)
        {
            // This acts only when use ends and the chest is not still in use. The server keeps its
            // own chests.
            if (inUse || !SharedChest.On || ZNet.instance == null || ZNet.instance.IsServer() || __instance.IsInUse()) return;
            ZNetView v = SharedChest.ViewOf(__instance);
            long me = ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            if (me == 0L || v == null || !v.IsValid() || !v.IsOwner() || !SharedChest.Eligible(__instance)) return;
            // The ZDO is handed to the server peer.
            v.GetZDO().SetOwner(me);
            Note("gave " + v.GetZDO().m_uid + " to the server");
        }

        // ---------------- nothing writes the mirror locally -------------

        // Whether a write touches the mirror, outside of loading the
        // server's state: such writes are refused and counted.
        private static bool Frozen(Inventory inv, object[] args)
        {
            // With no mirror, or while loading, nothing is frozen.
            if (_mirror == null || _applying) return false;
            bool mine = inv == _mirror;
            if (!mine && args != null)
                foreach (object a in args)
                {
                    // A write counts as the mirror's if it targets the mirror, or if any argument
                    // is the mirror or an item inside it. For example, moving from the mirror into
                    // the bags is refused.
                    if (a == _mirror) { mine = true; break; }
                    ItemDrop.ItemData item = a as ItemDrop.ItemData;
                    if (item != null && _mirror.ContainsItem(item)) { mine = true; break; }
                }
            if (!mine) return false;
            // Every refused write adds one to Blocked.
            Blocked++;
            return true;
        }

        // Dropping onto or out of the mirror, and using or eating straight
        // out of it, are refused as well.
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix]
        private static bool InventoryGrid_DropItem(InventoryGrid __instance, Inventory fromInventory, ref bool __result)
        {
            // Drops onto the chest grid and drops from it are both refused.
            if (!Frozen(__instance.GetInventory(), new object[] { fromInventory })) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        private static bool Humanoid_DropItem(Inventory inventory, ref bool __result)
        {
            if (!Frozen(inventory, null)) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        private static bool Humanoid_UseItem(Inventory inventory)
        {
            // False skips the use.
            return !Frozen(inventory, null);
        }

        [HarmonyPatch(typeof(Humanoid), "ConsumeItem")]
        [HarmonyPrefix]
        private static bool Humanoid_ConsumeItem(Inventory inventory, ref bool __result)
        {
            if (!Frozen(inventory, null)) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        [HarmonyPrefix]
        private static bool Player_ConsumeItem(Inventory inventory, ref bool __result)
        {
            if (!Frozen(inventory, null)) return true;
            __result = false;
            return false;
        }

        // A snapshot for the diagnostics.
        public static object State(Player p)
        {
            // The bags may be missing, and their summary is then null.
            Inventory bags = p?.GetInventory();
            return new
            {
                Open = _open != null,
                Id = _openId == ZDOID.None ? null : _openId.ToString(),
                Seq = _seq,
                Items = _mirror == null ? null : _mirror.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                    .Select(i => new { X = i.m_gridPos.x, Y = i.m_gridPos.y, Prefab = SharedChest.PrefabOf(i), Stack = i.m_stack, Sig = SharedChest.Sig(i) }).ToArray(),
                Reserved = _reserved.Select(r => new { X = r.x, Y = r.y, Amount = r.z }).ToArray(),
                Bags = bags != null ? bags.GetAllItems().GroupBy(i => SharedChest.PrefabOf(i)).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack)) : null,
                Waiting = Waiting.Count,
                HeldAcks = HeldAcks.Count,
                TestHoldAcks,
                TestRejectAll,
                Counts = new { Sent, Took, Refused, Rejected, Blocked },
                Log = Log.Skip(Math.Max(0, Log.Count - 20)).ToArray()
            };
        }

        // The Inventory methods that write to it, by name, so every
        // overload is caught.
        private static readonly HashSet<string> Writers = new HashSet<string>
        {
            "AddItem", "RemoveItem", "RemoveOneItem", "RemoveAll", "RemoveUnequipped", "MoveAll", "StackAll", "MoveItemToThis"
        };

        [HarmonyPatch]
        private static class FreezeInventory
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Only Inventory's own instance methods are patched, by name, so every overload is
                // caught. Abstract and generic ones are left out.
                return typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(m => Writers.Contains(m.Name) && !m.IsAbstract && !m.ContainsGenericParameters);
            }

            private static bool Prefix(Inventory __instance, object[] __args)
            {
                // __args hands Frozen every argument, whatever the overload.
                return !Frozen(__instance, __args);
            }
        }
    }
}
