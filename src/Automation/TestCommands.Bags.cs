/*
 * Runs the bag and inventory-expansion test commands against the local player (Me) and returns a
 * payload for each. TryHandleBags switches on the command name and returns false for names it does
 * not know, so another handler can try them. Most mutating cases clear InventoryLayout.LastRefusal
 * before acting, so the payload carries only a refusal raised by that call, and many attach a
 * BagsState snapshot. bags_stash and bags_unstash share _bagStash: stash fills it and unstash
 * empties it. BagsState draws the grid twice, once from the layout model and once from the
 * on-screen element positions, so the two can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    /// <summary>Bag and inventory-expansion probes.</summary>
    public static partial class TestCommands
    {
        /// <summary>Bag probes. Returns true when the command was handled, with its payload in
        /// <paramref name="result"/>.</summary>
        private static bool TryHandleBags(string cmd, JObject args, out object result)
        {
            // Cleared first so the false path hands back no payload.
            result = null;
            switch (cmd)
            {
                case "bags_state": result = BagsState(); return true;

                // Set every bag and every loose, unequipped item aside.
                case "bags_stash":
                {
                    var inv = Me.GetInventory();
                    var all = inv.GetAllItems();
                    // Bags are taken whether worn or not, but other items only when visible and
                    // unequipped. ToList materialises the selection so the removals below do not
                    // change the collection being enumerated.
                    var set = all.Where(i => Bags.IsBag(i) || (!InventoryLayout.ShouldHide(i) && !i.m_equipped)).ToList();
                    foreach (var bag in set) { _bagStash.Add(bag); inv.RemoveItem(bag); }
                    // Called once, after every removal, so the layout is reconciled against an
                    // inventory that no longer holds the bags.
                    InventoryLayout.Reconcile(Me, inv);
                    result = new { removed = set.Count, held = _bagStash.Count };
                    return true;
                }
                // Clear the current bags and loose items, then put the stash back, bags first.
                case "bags_unstash":
                {
                    var inv = Me.GetInventory();
                    // Uses the same filter as bags_stash, so worn gear and hidden items stay in
                    // place while the stash comes back.
                    foreach (var it in inv.GetAllItems().Where(i => Bags.IsBag(i) || (!InventoryLayout.ShouldHide(i) && !i.m_equipped)).ToList()) inv.RemoveItem(it);
                    int back = 0, lost = 0;
                    // Bags are added before everything else so their cells can be reconciled
                    // before loose items look for room. For example, with two bags and five stacks
                    // of stone, both bags are added first, then the stones.
                    foreach (var bag in _bagStash.Where(Bags.IsBag).Concat(_bagStash.Where(i => !Bags.IsBag(i))).ToList())
                    {
                        // A refused add is counted as lost, and the item is not retried.
                        if (inv.AddItem(bag)) back++; else lost++;
                        // Reconciling after each equipped bag lets the next add see that bag's
                        // cells.
                        if (Bags.IsEquipped(bag)) InventoryLayout.Reconcile(Me, inv);
                    }
                    // Emptied even when some items were lost, so a second unstash restores
                    // nothing.
                    _bagStash.Clear();
                    InventoryLayout.Reconcile(Me, inv);
                    result = new { restored = back, lost };
                    return true;
                }
                // Give an item by prefab through the normal add path.
                case "bags_give":
                {
                    string prefab = (string)args["prefab"];
                    // The count defaults to 1 when absent, and an unknown prefab throws instead of
                    // adding nothing.
                    var item = ItemCodec.NewItem(prefab, (int?)args["count"] ?? 1, 1) ?? throw new ArgumentException($"no item '{prefab}'");
                    bool ok = Me.GetInventory().AddItem(item);
                    // The grid position is read after AddItem, so it shows where the add path
                    // placed the item.
                    result = new { added = ok, x = item.m_gridPos.x, y = item.m_gridPos.y,
                                   cell = InventoryLayout.CellAt(Me.GetInventory(), item.m_gridPos.x, item.m_gridPos.y).ToString() };
                    return true;
                }
                // Equip the bag in the named slot:
                //   {"prefab":"...","slot":"Bag1"}
                case "bags_equip":
                {
                    // Prefers a copy that is not worn, and falls back to any copy through Find.
                    var item = UnwornBag((string)args["prefab"]);
                    if (item == null) throw new ArgumentException("not in the inventory");
                    InventoryLayout.LastRefusal = null;
                    // Enum.Parse is case-sensitive and throws on a slot name that GearSlot does
                    // not define.
                    CharacterMenu.Equip(Me, (GearSlot)Enum.Parse(typeof(GearSlot), (string)args["slot"]), item);
                    result = new { equipped = Bags.IsEquipped(item), refusal = InventoryLayout.LastRefusal, inv = BagsState() };
                    return true;
                }
                case "bags_unequip":
                {
                    var sl = (GearSlot)Enum.Parse(typeof(GearSlot), (string)args["slot"]);
                    var before = CharacterMenu.ItemIn(Me, sl);
                    InventoryLayout.LastRefusal = null;
                    CharacterMenu.Unequip(Me, sl);
                    // removed is true only when the slot held something that is no longer equipped
                    // afterwards. An empty slot gives was = null and removed = false.
                    result = new { was = before?.m_dropPrefab?.name, removed = before != null && !Bags.IsEquipped(before),
                                   refusal = InventoryLayout.LastRefusal, inv = BagsState() };
                    return true;
                }
                // Drop an inventory item on a grid cell through the player grid's drop path:
                //   {"prefab":"Wood","x":4,"y":5}
                // Reports whether the landing cell holds the dropped item or something else.
                case "bags_drop":
                {
                    // This command needs the live GUI grid, not just the inventory.
                    InventoryGrid playerGrid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                    if (playerGrid == null) throw new InvalidOperationException("no inventory grid");
                    var item = Find((string)args["prefab"]) ?? throw new ArgumentException("not in the inventory");
                    var pos = new Vector2i((int)args["x"], (int)args["y"]);
                    // The whole stack is dropped.
                    int stack = item.m_stack;
                    InventoryLayout.LastRefusal = null;
                    bool ok = playerGrid.DropItem(Me.GetInventory(), item, stack, pos);
                    var inPlace = Me.GetInventory().GetItemAt(pos.x, pos.y);
                    // A different object still counts as kept when it has the same item name, as
                    // when the drop joins an existing stack of that item.
                    bool kept = inPlace != null && (ReferenceEquals(inPlace, item) || inPlace.m_shared.m_name == item.m_shared.m_name);
                    // When the cell holds something else, the dropped item's own position is
                    // reported, showing where it ended up instead.
                    var report = kept ? inPlace : item;
                    result = new { accepted = ok, kept, x = report.m_gridPos.x, y = report.m_gridPos.y,
                                   refusal = InventoryLayout.LastRefusal,
                                   landedPrefab = inPlace?.m_dropPrefab?.name, landedStack = inPlace?.m_stack ?? 0 };
                    return true;
                }
                // The bag sort on its own.
                case "bags_sort":
                    // Reports the sort's own statistics followed by the resulting layout.
                    result = new { stats = QuickWins.BagSort.Run(Me), inv = BagsState() };
                    return true;
                case "bags_defs":
                    result = BagDefs();
                    return true;
                case "bags_accepts":
                {
                    // A one-item sample is enough for the acceptance test.
                    var item = ItemCodec.NewItem((string)args["prefab"], 1, 1) ?? throw new ArgumentException("no such item");
                    // An unknown kind name throws from Enum.Parse.
                    result = new { ok = Bags.Accepts((BagKind)Enum.Parse(typeof(BagKind), (string)args["kind"]), item) };
                    return true;
                }
                case "bags_exchange":
                {
                    var item = UnwornBag((string)args["prefab"]) ?? throw new ArgumentException("not in the inventory");
                    InventoryLayout.LastRefusal = null;
                    bool ok = BagMigration.Exchange(Me, item);
                    // Gold is read after the exchange, so it includes any refund paid.
                    result = new { exchanged = ok, refusal = InventoryLayout.LastRefusal, gold = Currency.Gold.Get(Me) };
                    return true;
                }
                case "bags_log":
                    result = new { control = BagMigration.Log.ToArray(), stash = EscrowClient.TestLog(20) };
                    return true;
                case "bags_migrate_sim":
                {
                    // A missing name falls back to the fixed test character.
                    string who = (string)args["name"] ?? "~bagstest";
                    result = MigrateSim(who, (bool?)args["deliver"] ?? false);
                    return true;
                }
                case "bags_migrate_files":
                {
                    var rows = new List<object>();
                    // Only *.bin files directly in the directory are read. A missing directory
                    // throws before any row is built.
                    foreach (var file in Directory.GetFiles((string)args["dir"], "*.bin"))
                    {
                        // Each file has its own try, so a file that cannot be read becomes an
                        // error row and the loop goes on.
                        try
                        {
                            var data = CharacterData.FromBytes(File.ReadAllBytes(file));
                            // before stays null when the save has no player data.
                            var before = data.PlayerData != null ? SaveSummary.Inspect(data.PlayerData) : null;
                            var migrated = BagMigration.MigrateSave(data.PlayerData, data.Name, data.PlayerId, false,
                                                                    out var plan, out var reason);
                            var after = migrated != null ? SaveSummary.Inspect(migrated) : null;
                            // The migration runs a second time on its own output, and idempotent
                            // records whether that second run returned no data.
                            var byteAfter = migrated != null ? BagMigration.MigrateSave(migrated, data.Name, data.PlayerId,
                                                                    false, out _, out _) : null;
                            // When no plan comes back, converted and overflow are null while moved
                            // and refund fall back to 0.
                            rows.Add(new { file = Path.GetFileName(file), name = data.Name, reason,
                                           migrated = migrated != null, converted = plan?.Converted.ToArray(),
                                           moved = plan?.Moved ?? 0, refund = plan?.Refund ?? 0,
                                           overflow = plan?.Overflow.Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack).ToArray(),
                                           beforeItems = before?.Items, afterItems = after?.Items,
                                           beforeLevel = before?.Level, afterLevel = after?.Level,
                                           beforeGold = before?.Gold, afterGold = after?.Gold,
                                           idempotent = byteAfter == null });
                        }
                        catch (Exception ex) { rows.Add(new { file = Path.GetFileName(file), error = ex.Message }); }
                    }
                    result = new { files = rows.Count, rows };
                    return true;
                }
                case "bags_mail":
                {
                    // The stored test mail for a name; `purge` deletes it after the read-back.
                    string to = (string)args["name"] ?? "~bagstest";
                    // Reads back the mail stored for the name through the mail server's test hook.
                    var mine = MailServer.TestMailOf(to);
                    var rows = mine.Select(m => new { id = m.Id, from = m.From, subject = m.Subject, body = m.Body,
                                                       gold = m.Gold, items = m.Items.Select(i => new { prefab = i.Prefab, stack = i.Stack }).ToArray() }).ToArray();
                    // Purges only when purge is exactly true. A missing or false value leaves the
                    // mail in place and reports 0.
                    int removed = (bool?)args["purge"] == true ? MailServer.TestPurge(to) : 0;
                    result = new { active = MailServer.Active, mail = rows, purged = removed };
                    return true;
                }
            }
            return false;
        }

        /// <summary>A carried, unequipped item of the prefab, else any item of it.</summary>
        private static ItemDrop.ItemData UnwornBag(string prefab) =>
            Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && !Bags.IsEquipped(i))
            ?? Find(prefab);

        /// <summary>
        /// Maps each cell type to the one-letter code used in both grid maps. Any other value shows
        /// as '#'.
        /// </summary>
        private static char CellGlyph(InventoryLayout.Cell cell)
        {
            switch (cell)
            {
                case InventoryLayout.Cell.Base: return 'o';
                case InventoryLayout.Cell.Bag: return 'b';
                case InventoryLayout.Cell.Special: return 's';
                case InventoryLayout.Cell.Hidden: return 'h';
                default: return '#';
            }
        }

        /// <summary>The layout as the code sees it (cell map, occupied cells upper-case) and as the
        /// player grid renders it, plus the worn bags and every item.</summary>
        private static object BagsState()
        {
            var inv = Me.GetInventory();
            // One shape is computed and then used for the cell map, the rendered map and the item
            // list alike.
            var shape = InventoryLayout.ShapeOf(inv);

            var cells = new List<string>();
            // A fixed 20-row by 8-column map. An empty bag cell prints 'b' and an occupied one
            // prints 'B'. An occupied '#' cell prints '!' because '#' has no upper-case form.
            for (int y = 0; y < 20; y++)
            {
                var line = new StringBuilder();
                for (int x = 0; x < 8; x++)
                {
                    char glyph = CellGlyph(InventoryLayout.CellAt(shape, x, y));
                    char upper = char.ToUpperInvariant(glyph);
                    line.Append(inv.GetItemAt(x, y) != null ? (upper == '#' ? '!' : upper) : glyph);
                }
                cells.Add(line.ToString());
            }

            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            if (grid != null && InventoryGui.IsVisible())
            {
                // Best-effort refresh so the rendered grid matches the current layout.
                try
                {
                    // Found by reflection and invoked only when it takes two parameters. Any
                    // exception is swallowed, so a failed refresh never fails the snapshot.
                    var update = AccessTools.Method(typeof(InventoryGrid), "UpdateGui");
                    if (update != null && update.GetParameters().Length == 2) update.Invoke(grid, new object[] { Me, null });
                }
                catch (Exception) { }
            }

            var elements = grid != null ? GridElements(grid) : null;
            string[] rendered = null;
            if (elements != null && elements.Count > 0)
            {
                // Positions are measured from the first element, with rows counted downward.
                Vector2 origin = ((RectTransform)elements[0].transform).anchoredPosition;
                float space = grid.m_elementSpace;
                var map = new SortedDictionary<int, char[]>();
                foreach (var element in elements)
                {
                    // Inactive elements are not drawn, so they are left out of the rendered map.
                    if (element == null || !element.gameObject.activeSelf) continue;
                    Vector2 at = ((RectTransform)element.transform).anchoredPosition;
                    // For example, with an element space of 70, an element 140 units below the
                    // first one falls in row 2, and one 70 to the right falls in column 1.
                    int row = Mathf.RoundToInt((origin.y - at.y) / space);
                    int col = Mathf.RoundToInt((at.x - origin.x) / space);
                    // Columns outside 0 to 7 are ignored.
                    if (col < 0 || col >= 8) continue;
                    if (!map.TryGetValue(row, out var chars))
                    {
                        // A row starts as dots, so columns with no active element show '.'.
                        chars = new string('.', 8).ToCharArray();
                        map[row] = chars;
                    }
                    char glyph = CellGlyph(InventoryLayout.CellAt(shape, element.Position.x, element.Position.y));
                    // Hidden cells show as '#' here, while the model map above shows them as 'h'.
                    chars[col] = glyph == 'h' ? '#' : glyph;
                }
                // Rows with no element become empty strings, so each array index equals its row
                // number.
                int lastRow = map.Count > 0 ? map.Keys.Max() : -1;
                rendered = Enumerable.Range(0, lastRow + 1)
                    .Select(r => map.TryGetValue(r, out var chars) ? new string(chars) : "")
                    .ToArray();
            }

            // The four numbered bag slots and the profession bag whose contents appear in worn.
            var bagSlots = new[] { GearSlot.Bag1, GearSlot.Bag2, GearSlot.Bag3, GearSlot.Bag4, GearSlot.ProfBag };
            // gridRows is the grid root's height divided by the element space, or -1 without a
            // grid. openCells checks only the first 136 cells, rows 0 to 16 (i % 8 is the column
            // and i / 8 the row), while cells covers 20 rows. bagSlot reads the slot tag stored in
            // the item's custom data, or null when the tag is absent.
            return new
            {
                style = new { bag = "faint fill", special = "1px bronze border + kind icon when empty", hidden = "none" },
                rendered,
                gridRows = grid != null && grid.m_gridRoot != null ? grid.m_gridRoot.rect.height / grid.m_elementSpace : -1f,
                bagSlots = shape.BagSlots,
                bagRows = shape.BagRows,
                specialSlots = shape.SpecialSlots,
                specialKind = shape.SpecialKind.ToString(),
                specialBag = shape.SpecialBag?.m_dropPrefab?.name,
                visibleRows = shape.VisibleRows,
                cells = cells.ToArray(),
                openCells = Enumerable.Range(0, 136).Count(i => InventoryLayout.IsOpen(InventoryLayout.CellAt(shape, i % 8, i / 8))),
                activeElements = elements != null ? elements.Count(e => e != null && e.gameObject.activeSelf) : -1,
                migrated = BagMigration.Migrated(Me),
                refusal = InventoryLayout.LastRefusal,
                gold = Currency.Gold.Get(Me),
                worn = bagSlots.ToDictionary(g => g.ToString(), g => CharacterMenu.ItemIn(Me, g)?.m_dropPrefab?.name),
                items = inv.GetAllItems()
                    .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                    .Select(i => new
                    {
                        prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
                        x = i.m_gridPos.x,
                        y = i.m_gridPos.y,
                        stack = i.m_stack,
                        cell = InventoryLayout.CellAt(shape, i.m_gridPos.x, i.m_gridPos.y).ToString(),
                        hidden = InventoryLayout.ShouldHide(i),
                        bagSlot = i.m_customData.TryGetValue("ValheimMMO.BagSlot", out var slot) ? slot : null
                    })
                    .ToArray()
            };
        }

        /// <summary>Every bag definition with its registration, recipe, crafting gate, vendor entry
        /// and sell price.</summary>
        private static object BagDefs()
        {
            // Without a quest database the vendor stock is empty, so every vendor price and level
            // reports 0.
            var stock = QuestManager.Db?.vendorStock ?? new List<VendorItem>();
            return Bags.All.Select(d =>
            {
                // Stays null when ObjectDB is not loaded, which makes registered false.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.Prefab) : null;
                // A recipe is matched by the name of the GameObject it produces.
                Recipe recipe = ObjectDB.instance != null
                    ? ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == d.Prefab)
                    : null;
                string gate = Crafting.GateOf(d.Prefab, out int gateLevel);
                var vendor = stock.FirstOrDefault(v => v.prefab == d.Prefab);
                // A sample item is built only for a registered prefab, and sellPrice is -1 without
                // one.
                var sample = prefab != null ? ItemCodec.NewItem(d.Prefab, 1, 1) : null;
                // missingCostItems counts every cost entry when ObjectDB is absent, and gives 0
                // when the definition has no cost list.
                return new
                {
                    prefab = d.Prefab,
                    name = d.Name,
                    slots = d.Slots,
                    kind = d.Kind.ToString(),
                    tier = d.Tier,
                    legacy = d.IsLegacy,
                    exchange = d.Exchange,
                    refund = d.Refund,
                    price = d.Price,
                    minLevel = d.MinLevel,
                    registered = prefab != null,
                    hasRecipe = recipe != null,
                    recipeCost = recipe?.m_resources
                        .Where(r => r.m_resItem != null)
                        .Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount)
                        .ToArray(),
                    missingCostItems = d.Cost?.Count(c => ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(c.Item) == null) ?? 0,
                    gate,
                    gateLevel,
                    vendorPrice = vendor != null ? vendor.price : 0,
                    vendorMinLevel = vendor != null ? vendor.minLevel : 0,
                    sellPrice = sample != null ? LootRoller.SellPrice(sample) : -1
                };
            }).ToArray();
        }
    }
}
