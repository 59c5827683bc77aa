using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.QuickWins;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.InventoryExt;

// One key, and every movable item in the bags goes into the nearby chests that already
// hold the same thing. The inventory-GUI button does the same. Both call Start.
//
// Chests the server holds get the items booked there; every other chest is asked through
// its owner, and items leave the bags only once the owner has said yes - a chest that
// refuses, doesn't answer, or was taken over gets nothing.
[HarmonyPatch]
public static class QuickStack
{
    /// <summary>
    /// One nearby chest in a run. Status null means "still to ask"; any other text is the reason it
    /// was skipped, or how it ended. Asked, Answered and Granted track the owner round trip.
    /// </summary>
    sealed class Target
    {
        public Container Chest;
        public ZNetView View;
        public string Zdo;
        public float Distance;
        public string Status;
        public bool Asked;
        public bool Answered;
        public bool Granted;
        public int Moved;
        // escrow id and amount the server booked at this chest
        public List<KeyValuePair<long, int>> Escrows;
    }

    // how long to wait for the server's answers on booked items
    const float SharedWait = 5f;
    const float OwnerWait = 2f;
    const string NotAChest = "not a chest";

    static readonly MethodInfo CheckAccessMethod =
        AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
    static readonly MethodInfo LoadMethod = AccessTools.Method(typeof(Container), "Load");
    static readonly MethodInfo InventoryChanged =
        AccessTools.Method(typeof(Inventory), "Changed");
    static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

    static readonly List<Target> Targets = new();
    static bool _busy;
    static float _deadline;
    const float AnswerWait = 2f; // seconds to wait for the owners once the requests are out

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<KeyCode> Key;
    static ConfigEntry<float> _range;
    static ConfigEntry<bool> _skipFirstRow;
    static ConfigEntry<bool> _gear;

    // the last run, for the admin console: what was asked, of which chest, and what came back
    public static object Last { get; private set; }

    /// <summary>
    /// Before Bind has run, quick stack counts as enabled.
    /// </summary>
    public static bool On => Enabled == null || Enabled.Value;
    /// <summary>
    /// Kept within 0 to 30 m whatever the server sends, e.g. 40 becomes 30. An unbound range reads
    /// as 15.
    /// </summary>
    public static float Range => Mathf.Clamp(_range?.Value ?? 15f, 0f, 30f);
    public static bool Busy => _busy;
    public static RectTransform Button => BagTabs.StackRt;

    public static void Bind(ConfigFile config)
    {
        Enabled = ServerConfig.Bind(config, "QuickStack", "Enabled", true,
            "Players may quick stack their bags into nearby chests");
        Key = config.Bind("Keys", "QuickStack", KeyCode.F10,
            "Quick stack: put what your bags carry into nearby chests that already hold the " +
            "same item (also the button on the left edge of the bags)");
        _range = ServerConfig.Bind(config, "QuickStack", "Range", 15f,
            "How far (metres) quick stack reaches into chests around the player");
        _skipFirstRow = config.Bind("QuickStack", "SkipFirstRow", true,
            "Quick stack leaves the top row of your bags alone (keep what you always carry there)");
        _gear = config.Bind("QuickStack", "Gear", false,
            "Quick stack also moves gear and other unstackable items " +
            "(a chest must already hold one of the same kind)");
    }

    static bool EscrowsDone(Target t)
    {
        if (t.Escrows == null) return true;
        // An escrow with no outcome yet keeps the chest unsettled until the deadline.
        return t.Escrows.All(e => EscrowClient.Outcome(e.Key).HasValue);
    }

    // Booked items count as moved unless the server turned them down
    static void CountEscrows(Target t)
    {
        if (t.Escrows == null) return;
        // Only an explicit refusal (false) is subtracted; a pending answer still counts. Escrows
        // of 10 accepted, 5 pending and 8 refused give Moved = 15.
        t.Moved = t.Escrows.Where(e => EscrowClient.Outcome(e.Key) != false).Sum(e => e.Value);
        t.Status = t.Moved > 0 ? "stacked" : t.Escrows.Count > 0 ? "refused" : "nothing fit";
    }

    // Why an item stays put, or null if it moves.
    public static string Keep(Player p, ItemDrop.ItemData item, int usableRows,
        HashSet<string> onBars, HashSet<string> quest, ItemDrop.ItemData dragged)
    {
        // Rows at or past usableRows are not part of the bags the player can see.
        if (item.m_gridPos.y >= usableRows) return "hidden row";
        // An unbound SkipFirstRow behaves as true.
        if (item.m_gridPos.y == 0 && (_skipFirstRow == null || _skipFirstRow.Value))
            return "first row";
        if (item == dragged) return "dragged";
        if (SlotLocks.IsLocked(item)) return "locked";
        if (item.m_equipped || p.IsItemEquiped(item) || LootRoller.IsJewelryEquipped(item) ||
            Bags.IsEquipped(item) || WeaponSets.InSet(item))
            return "equipped";
        if (Bags.IsBag(item)) return "bag";
        if (!Binding.CanTrade(item)) return "soulbound";
        // Checked before the prefab name is read below.
        if (item.m_dropPrefab == null) return "unknown";
        if (item.m_dropPrefab.name == "Coins") return "currency";
        if (onBars.Contains(item.m_dropPrefab.name)) return "action bar";
        if (quest.Contains(item.m_shared.m_name)) return "quest";
        // Unstackables move only when Gear is on; unbound Gear keeps them.
        if (item.m_shared.m_maxStackSize <= 1 && (_gear == null || !_gear.Value))
            return "gear";
        return null;
    }

    // What quick stack would move right now: what the bags actually carry
    static List<ItemDrop.ItemData> Movable(Player p)
    {
        var inv = p.GetInventory();
        // Keep gets this fixed row count here, while State passes PlayerPatches.UsableRows.
        int rows = 17;
        var onBars = ValheimMMO.WowHud.ActionBar.ItemsOnBars(p);
        var quest = ValheimMMO.Quests.QuestManager.CollectItems(p);
        var dragged = InventoryGui.instance != null ? DragItem(InventoryGui.instance) : null;
        return inv.GetAllItems()
            .Where(i => Keep(p, i, rows, onBars, quest, dragged) == null)
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .ToList();
    }

    // Not mine to move into, and why
    static string Refuse(Container c, ZNetView view, Player p)
    {
        // NotAChest must come before the other reasons: Start drops these silently, but lists the
        // rest as skipped.
        if (view == null || !view.IsValid()) return NotAChest;
        if (c.GetComponentInParent<Player>() != null || c.GetComponent<TombStone>() != null)
            return NotAChest;
        if (Bank.BankClient.IsBankInventory(c.GetInventory()) ||
            c.GetComponent<ValheimMMO.Guilds.HallCofferMarker>() != null)
            return NotAChest;
        var piece = c.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer()) return NotAChest; // chests in the world are not yours to fill
        // The chest this player has open in the GUI is not treated as in use by someone else.
        if (!(InventoryGui.instance != null && OpenContainer(InventoryGui.instance) == c) &&
            (c.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1))
            return "in use";
        if (!(bool)CheckAccessMethod.Invoke(c, new object[] { p.GetPlayerID() }))
            return "private";
        var pos = c.transform.position;
        // When territories are active they replace the guard-stone check entirely.
        if (Territory.TerritoryClient.Active)
        {
            if (!Territory.TerritoryClient.AllowedHere(pos,
                    Territory.WardPerm.Containers, out _)) return "ward";
        }
        else if (c.m_checkGuardStone && !PrivateArea.CheckAccess(pos, 0f, false, false))
            return "ward";
        return null;
    }

    // Starts a run; returns false with a reason when there is nothing to do
    public static bool Start(out string why)
    {
        why = null;
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead()) { why = "not in the world"; return false; }
        if (!On) { why = "switched off by the server"; return false; }
        if (_busy) { why = "busy"; return false; }
        if (DeathSystem.IsSpirit(p))
        {
            why = "spirit";
            Toast.Show("Spirits can't reach into chests.", null, 3f);
            return false;
        }
        var items = Movable(p);
        // Cleared before the early return, so the report for an empty bag lists no chests from an
        // earlier run.
        Targets.Clear();
        if (items.Count == 0)
        {
            why = "nothing to stack";
            Report(0, "Nothing in your bags to stack.");
            return false;
        }

        // Chests are matched by shared name only; quality and world level are compared later, when
        // stacks are topped up.
        var names = new HashSet<string>(items.Select(i => i.m_shared.m_name));
        float range = Range;
        var mine = p.transform.position;
        foreach (var c in CraftingPlus.Loaded)
        {
            float d = Vector3.Distance(c.transform.position, mine);
            if (d > range) continue;
            var view = ContainerView(c);
            if (view == null || !view.IsValid()) continue;
            // A chest is only a target if it already holds something the bags carry.
            if (!c.GetInventory().GetAllItems().Any(i => names.Contains(i.m_shared.m_name)))
                continue;
            string refusal = Refuse(c, view, p);
            // Other refusals stay in Targets so the report can count them as skipped.
            if (refusal == NotAChest) continue;
            Targets.Add(new Target
            {
                Chest = c, View = view, Zdo = view.GetZDO().m_uid.ToString(),
                Distance = d, Status = refusal // null = will ask
            });
        }
        // Nearest first: Finish fills the opened chests in this order.
        Targets.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        // Chests the server holds get the items booked there in one go;
        // the rest are asked through their owners.
        var atServer = Targets.Where(t => t.Status == null && SharedChestClient.ServerHeld(t.Chest)).ToList();
        // Set before the server call, so it can be widened to SharedWait when items were booked.
        _deadline = Time.time + AnswerWait;
        if (atServer.Count > 0)
        {
            var booked = new Dictionary<Container, List<KeyValuePair<long, int>>>();
            var results = SharedChestClient.QuickStackInto(
                atServer.Select(t => t.Chest).ToList(), items, booked);
            foreach (var t in atServer)
            {
                t.Moved = results.TryGetValue(t.Chest, out int n) ? n : 0;
                t.Escrows = booked.TryGetValue(t.Chest, out var es) && es != null && es.Count > 0
                    ? es : null;
                t.Status = t.Moved > 0 ? "sent" : "nothing fit";
            }
            // booked items wait for the server's answer, so give them longer
            if (atServer.Any(t => t.Escrows != null)) _deadline = Time.time + SharedWait;
        }
        // Set only after the early returns, so a failed Start never blocks the next one.
        _busy = true;
        long playerId = p.GetPlayerID();
        foreach (var t in Targets.Where(t => t.Status == null).ToList())
        {
            t.Status = "asked";
            t.Asked = true;
            // The answer arrives through RPC_StackResponse; nothing leaves the bags here.
            t.View.InvokeRPC("RPC_RequestStack", playerId);
        }
        // Every target was refused or handled by the server, so nothing needs a reply. Finish runs
        // at once, although _busy is already set.
        if (Targets.All(Settled)) Finish(p); // nothing close enough, or nothing to ask
        return true;
    }

    [HarmonyPatch(typeof(Container), "RPC_StackResponse"), HarmonyPrefix]
    static bool Container_StackResponse(Container __instance, bool granted)
    {
        // Returning true lets the game handle responses that don't belong to a run.
        if (!_busy) return true;
        // Only the first answer per asked chest is taken; a repeat goes to the game's own handler.
        var t = Targets.FirstOrDefault(x => x.Asked && !x.Answered && x.Chest == __instance);
        if (t == null) return true;
        t.Answered = true;
        t.Granted = granted;
        // A yes widens the deadline so the ownership handover still has time to arrive.
        if (!granted) t.Status = "refused"; else _deadline = Mathf.Max(_deadline, Time.time + AnswerWait);
        // Returning false keeps the game's own stack handling from also moving items.
        return false;
    }

    // A booked chest is settled once its items have been answered for; a chest that answered
    // is settled unless granted and not yet ours
    static bool Settled(Target t)
    {
        // Refused chests have no escrows, so they are settled from the start.
        if (!t.Asked) return EscrowsDone(t);
        // A granted chest waits until this client owns its ZDO, unless the chest or its view is
        // gone.
        return t.Answered && (!t.Granted || t.Chest == null || t.View == null ||
            !t.View.IsValid() || t.View.IsOwner());
    }

    static void Finish(Player p)
    {
        // Cleared first, so a Start during reporting is not turned away as busy.
        _busy = false;
        var inv = p.GetInventory();

        // 1. Load the chests we're allowed into
        var opened = new List<Target>();
        foreach (var t in Targets.Where(x => x.Asked))
        {
            if (!t.Answered)
            {
                t.Status = "no answer";
                continue;
            }
            if (!t.Granted) continue;
            // Writing into a chest this client no longer owns could be overwritten by the owner.
            if (t.Chest == null || !t.View.IsValid() || !t.View.IsOwner())
            {
                t.Status = "taken over";
                continue;
            }
            // Reload the contents from the ZDO now that we own it; the copy in memory may be
            // stale.
            LoadMethod.Invoke(t.Chest, null);
            opened.Add(t);
        }

        // 2. Now, and only now, move the items out of the bags
        var items = Movable(p);   // re-read: the bags can have changed while we waited

        // What the server placed on its own is already done - only the rest waits for an answer
        foreach (var t in Targets.Where(t => !t.Asked)) CountEscrows(t);
        // Server-placed amounts are counted even when no owner chest was opened.
        int moved = Targets.Where(t => !t.Asked).Sum(t => t.Moved);
        if (opened.Count > 0 && items.Count > 0)
        {
            // First top up the matching stacks in the chests, then put what is left into
            // chests that already held the same item and still have an empty slot
            var holds = opened.ToDictionary(t => t,
                t => new HashSet<string>(t.Chest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name)));
            foreach (var item in items)
            {
                // Unstackable items can't top up a stack; they go to empty slots below.
                if (item.m_shared.m_maxStackSize <= 1) continue;
                foreach (var t in opened)
                {
                    foreach (var ci in t.Chest.GetInventory().GetAllItems())
                    {
                        if (item.m_stack <= 0) break;
                        if (ci.m_shared.m_name != item.m_shared.m_name ||
                            ci.m_quality != item.m_quality || ci.m_worldLevel != item.m_worldLevel)
                            continue;
                        // With max 50, a chest stack at 45 and 20 in the bag, add = 5 and 15 stay
                        // in the bag.
                        int add = Mathf.Min(ci.m_shared.m_maxStackSize - ci.m_stack, item.m_stack);
                        if (add <= 0) continue;
                        ci.m_stack += add; item.m_stack -= add;
                        t.Moved += add; moved += add;
                    }
                    if (item.m_stack <= 0) break;
                }
                // A bag item drained by topping up is removed; a partly drained one keeps its
                // smaller stack.
                if (item.m_stack <= 0) inv.RemoveItem(item);
            }
            foreach (var item in items)
            {
                if (item.m_stack <= 0) continue;
                foreach (var t in opened)
                {
                    var ci = t.Chest.GetInventory();
                    // holds was read before topping up, so only chests that held the item when
                    // loaded take new slots.
                    if (!holds[t].Contains(item.m_shared.m_name) || !ci.HaveEmptySlot()) continue;
                    int amount = item.m_stack;
                    bool ok = ci.AddItem(item);
                    // When AddItem fails, only the part that left item.m_stack is counted. 30 in
                    // with 10 left means 20.
                    t.Moved += amount - (ok ? 0 : item.m_stack);
                    moved += amount - (ok ? 0 : item.m_stack);
                    if (ok) { inv.RemoveItem(item); break; }
                }
            }

            foreach (var t in opened)
            {
                // Stacks were edited directly above, so the change is raised by hand for each
                // chest and then for the bags.
                InventoryChanged.Invoke(t.Chest.GetInventory(), new object[] { false, false });
                t.Status = t.Moved > 0 ? "stacked" : "nothing fit";
                if (t.Moved > 0)
                    InventoryGui.instance?.m_moveItemEffects
                        .Create(t.Chest.transform.position, Quaternion.identity);
            }
            InventoryChanged.Invoke(inv, new object[] { false, false });
        }
        else
        {
            foreach (var t in opened) t.Status = "nothing fit";
        }

        Report(moved, Summary(moved));
    }

    static string Summary(int moved)
    {
        int chests = Targets.Count(t => t.Moved > 0);
        // Every status other than "stacked" or "nothing fit" counts as skipped.
        int skipped = Targets.Count(t => t.Status != "stacked" && t.Status != "nothing fit");
        string extra = skipped > 0 ? $" ({skipped} {(skipped == 1 ? "chest" : "chests")} skipped: in use or not yours)" : "";
        if (moved > 0) return $"Stacked {moved} {(moved == 1 ? "item" : "items")} " +
            $"into {chests} {(chests == 1 ? "chest" : "chests")}{extra}";
        // Only reached when no chest in range held a matching item at all.
        if (Targets.Count == 0) return $"No chest within {Range:0} m holds what your bags carry.";
        return $"Nothing stacked{extra}.";
    }

    static void Report(int moved, string toast)
    {
        Toast.Show(toast, null, 3f);
        Last = new
        {
            moved,
            chests = Targets.Count(t => t.Moved > 0),
            range = Range,
            at = Time.time,
            toast = toast,
            targets = Targets.Select(t => new
            {
                zdo = t.Zdo, dist = Mathf.Round(t.Distance * 10f) / 10f,
                status = t.Status, moved = t.Moved
            }).ToArray()
        };
    }

    // Anything still out once the deadline passes is simply not counted, and keeps what
    // it never gave away - same as a chest that is in use.
    public static void Tick()
    {
        var p = Player.m_localPlayer;
        if (p == null) { _busy = false; return; }
        // Unanswered chests become "no answer" in Finish; their items stay in the bags.
        if (_busy && (Time.time > _deadline || Targets.All(Settled))) Finish(p);
        // Checked after Finish, so a run that just ended can be followed by a new one in the same
        // frame.
        if (Pressed()) Start(out _);
    }

    static bool Pressed()
    {
        if (Key == null || Key.Value == KeyCode.None) return false;
        if (!ZInput.GetKeyDown(Key.Value, false)) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
        // A key press with Alt held is ignored.
        return !ZInput.GetKey(KeyCode.LeftAlt, false) && !ZInput.GetKey(KeyCode.RightAlt, false);
    }

    // The bags and the chests around, as quick stack sees them.
    public static object State(Player p)
    {
        var inv = p.GetInventory();
        int rows = InventoryLayout.VisibleRows(p.GetInventory());
        var onBars = ValheimMMO.WowHud.ActionBar.ItemsOnBars(p);
        var quest = ValheimMMO.Quests.QuestManager.CollectItems(p);
        var dragged = InventoryGui.instance != null ? DragItem(InventoryGui.instance) : null;
        var at = p.transform.position;
        var fwd = p.transform.forward;
        return new
        {
            busy = _busy,
            range = Range,
            key = Key == null ? null : Key.Value.ToString(),
            skipFirstRow = _skipFirstRow == null || _skipFirstRow.Value,
            button = Button != null,
            pos = new[] { Mathf.Round(at.x * 10f) / 10f, Mathf.Round(at.y * 10f) / 10f,
                          Mathf.Round(at.z * 10f) / 10f },
            facing = new[] { Mathf.Round(fwd.x * 1000f) / 1000f, Mathf.Round(fwd.z * 1000f) / 1000f },
            bag = inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => new
                {
                    name = i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
                    x = i.m_gridPos.x, y = i.m_gridPos.y, stack = i.m_stack,
                    // why an item stays put (null = it moves)
                    keep = Keep(p, i, rows, onBars, quest, dragged)
                }).ToArray(),
            chests = CraftingPlus.Loaded
                .Where(c => Vector3.Distance(c.transform.position, at) <= Range)
                .Select(c =>
                {
                    // The view may be null or invalid here; Refuse reports that as "not a chest".
                    var view = ContainerView(c);
                    return new
                    {
                        zdo = view != null && view.IsValid() ? view.GetZDO().m_uid.ToString() : null,
                        dist = Mathf.Round(Vector3.Distance(c.transform.position, at) * 10f) / 10f,
                        status = Refuse(c, view, p),
                        items = c.GetInventory().GetAllItems().Select(i => new
                        {
                            name = i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
                            stack = i.m_stack
                        }).ToArray()
                    };
                }).ToArray(),
            last = Last
        };
    }
}
