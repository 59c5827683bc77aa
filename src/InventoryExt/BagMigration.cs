using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Social;
using UnityEngine;

namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// Bag sizes were rebalanced: one size per zone, up to 20 slots. Old bags
    /// are converted to the bag they are exchangeable for, the price
    /// difference is refunded, and items that no longer fit are mailed back
    /// (or dropped, when the host remakes its own character).
    /// </summary>
    public static class BagMigration
    {
        /// <summary>Marks a save as remade.</summary>
        public const string KeyLayout = "ValheimMMO.Bags";

        /// <summary>
        /// Compared as an exact string; a new value makes every stamped save look unremade again.
        /// </summary>
        public const string LayoutVersion = "2";

        /// <summary>How many notes have been sent, for distinct keys.</summary>
        public const string KeyMailCount = "ValheimMMO.BagMail";

        public const string ExchangeRpc = "ValheimMMO_BagExchange";

        public const string Subject = "Your bags were remade";

        public static bool Migrated(Player p)
        {
            // A missing or different version reads as not remade.
            return p != null && p.m_customData.TryGetValue(KeyLayout, out var v) && v == LayoutVersion;
        }

        /// <summary>The whole operation over one inventory: convert old bags,
        /// reseat every item, and say what is left over.</summary>
        public static Plan Normalize(Inventory inv)
        {
            var plan = new Plan();
            // Changes below go through this list: conversion replaces entries and overflow removes
            // them.
            var all = inv.GetAllItems();

            // Convert first, so a dead bag never claims a slot.
            // The new bag keeps the seat the old one had.
            for (int i = 0; i < all.Count; i++)
            {
                var def = Bags.Def(all[i]);
                if (def == null || !def.IsLegacy) continue;
                var nb = ItemCodec.NewItem(def.Exchange, 1, 1);
                // An unknown exchange prefab leaves the old bag as it is, with no refund.
                if (nb == null) continue;
                // Carrying the BagSlot key keeps the new bag in the old one's bag slot.
                if (all[i].m_customData.TryGetValue("ValheimMMO.BagSlot", out var seg))
                    nb.m_customData["ValheimMMO.BagSlot"] = seg;
                nb.m_gridPos = all[i].m_gridPos;
                all[i] = nb;
                plan.Refund += def.Refund;
                // Mail splits this on '>', so prefab names must not contain one.
                plan.Converted.Add(def.Prefab + ">" + def.Exchange);
            }

            var shape = InventoryLayout.ShapeOf(inv);

            // One seat per cell, claimed as the walk commits.
            var claimed = new HashSet<int>();
            bool Claim(Vector2i at)
            {
                // Eight columns: (3,17) maps to 139. The key is unique only for x from 0 to 7.
                return claimed.Add(at.y * 8 + at.x);
            }
            bool Free(int col, int row) { return !claimed.Contains(row * 8 + col); }

            var keep = new Dictionary<ItemDrop.ItemData, Vector2i>();
            var pending = new List<ItemDrop.ItemData>(); // hidden items still without a pocket cell
            var overflow = new List<ItemDrop.ItemData>();

            // Items already in the pocket rows go first, then row by row.
            foreach (var it in all.OrderByDescending(i => i.m_gridPos.y >= 17)
                                  .ThenBy(i => i.m_gridPos.y)
                                  .ThenBy(i => i.m_gridPos.x)
                                  .ToList())
            {
                // Pocket-row items are walked first, so an item already in rows 17-19 keeps its
                // cell ahead of one mapped there from rows 8-10.
                var pos = it.m_gridPos;
                if (InventoryLayout.ShouldHide(it))
                {
                    // A hidden item keeps its seat in the pocket rows (17-19); one
                    // in the old pocket rows (8-10) moves to the same place there.
                    Vector2i at =
                        pos.y >= 17 && pos.y < 20 ? pos :
                        pos.y >= 8 && pos.y < 11 ? new Vector2i(pos.x, pos.y - 8 + 17) :
                        new Vector2i(-1, -1);
                    // A taken or unmapped cell sends the item to the free-cell search below.
                    if (at.x >= 0 && Claim(at)) keep[it] = at; else pending.Add(it);
                    continue;
                }

                // Anything else stays where it is if that cell can hold it.
                if (pos.y < 17 && InventoryLayout.CanHold(shape, pos.x, pos.y, it) && Claim(pos))
                    keep[it] = pos;
                else
                    overflow.Add(it);
            }

            // Hidden items take the first free pocket cell.
            foreach (var it in pending)
            {
                var at = new Vector2i(-1, -1);
                // 24 pocket cells; when they are full, a hidden item joins the general search.
                for (int r = 17; r < 20 && at.x < 0; r++)
                    for (int col = 0; col < 8 && at.x < 0; col++)
                        if (Free(col, r)) at = new Vector2i(col, r);
                if (at.x >= 0) { Claim(at); keep[it] = at; }
                else overflow.Add(it);
            }

            // The rest: the profession bag's slots if it accepts the item,
            // else the first free general slot.
            foreach (var it in overflow)
            {
                var at = new Vector2i(-1, -1);
                // Profession slots start at row 14, eight per row: slot 8 is (0,15).
                if (shape.SpecialSlots > 0 && Bags.Accepts(shape.SpecialKind, it))
                    for (int s = 0; s < shape.SpecialSlots && at.x < 0; s++)
                        if (Free(s % 8, 14 + s / 8))
                            at = new Vector2i(s % 8, 14 + s / 8);
                // General cells run row by row from (0,0). With 20 bag slots that is 52 cells, the
                // last being (3,6).
                for (int i = 0; i < 32 + shape.BagSlots && at.x < 0; i++)
                    if (Free(i % 8, i / 8))
                        at = new Vector2i(i % 8, i / 8);
                if (at.x >= 0) { Claim(at); keep[it] = at; }
                else plan.Overflow.Add(it);
            }

            // Only items that actually moved are written, so an untouched
            // save stays untouched.
            foreach (var kv in keep)
                if (kv.Key.m_gridPos.x != kv.Value.x || kv.Key.m_gridPos.y != kv.Value.y)
                {
                    // Moved counts only real changes, which also feeds Plan.Changed.
                    kv.Key.m_gridPos = kv.Value;
                    plan.Moved++;
                }

            foreach (var it in plan.Overflow)
            {
                all.Remove(it);
                // Seat and equip marks are cleared so a mailed item does not arrive claiming a bag
                // slot, jewelry slot or weapon set.
                it.m_customData.Remove("ValheimMMO.BagSlot");
                it.m_customData.Remove("ValheimMMO.JewelrySlot");
                it.m_customData.Remove("ValheimMMO.WeaponSet");
                it.m_equipped = false;
            }
            return plan;
        }

        private static readonly MethodInfo ChangedMethod =
            AccessTools.Method(typeof(Inventory), "Changed", null, null);

        /// <summary>One operator line per remade save.</summary>
        public static readonly List<string> Log = new List<string>();

        // -- character select: the remake happens before the save is handed out --

        /// <summary>
        /// Remakes the selected character's save. True when the save was changed.
        /// </summary>
        public static bool OnSelect(ValheimMMO.Server.CharacterData data)
        {
            if (data?.PlayerData == null) return false;
            try
            {
                // deliver is true, so the refund and overflow are mailed before the remade save is
                // handed out.
                byte[] blob = MigrateSave(data.PlayerData, data.Name, data.PlayerId, true,
                    out Plan plan, out string problem);
                if (blob == null)
                {
                    // A save that already carries the marker is the normal day.
                    if (problem != null)
                        Plugin.Log.LogWarning($"Bags: {data.Name}'s save was not remade: {problem}");
                    return false;
                }
                // Replaced only after the read-back checks and delivery have passed.
                data.PlayerData = blob;
                Note($"{data.Name}: remade ({string.Join(", ", plan.Converted.ToArray())}; {plan.Moved} moved; refund {plan.Refund}c; {plan.Overflow.Count} mailed)");
                return true;
            }
            catch (Exception e)
            {
                // Any exception leaves the selected save as it was.
                Plugin.Log.LogError($"Bags: {data.Name}'s save was not remade: {e}");
                return false;
            }
        }

        /// <summary>
        /// Remakes one save. The result is read back and checked: level, copper
        /// and class must be unchanged and the item count may drop only by what
        /// is mailed. null with problem set - and nothing written - when any
        /// check fails or the save was already remade.
        /// </summary>
        public static byte[] MigrateSave(byte[] blob, string name, long playerId, bool deliver,
            out Plan plan, out string problem)
        {
            // Stays null if the edit callback never runs, so plan can come back null.
            Plan made = null;
            int mailIndex = 0;
            problem = null;
            var data = SaveSummary.EditInventory(blob, (inv, custom) =>
            {
                made = Normalize(inv);
                bool alreadyDone = custom.TryGetValue(KeyLayout, out var v) && v == LayoutVersion;
                // Already remade and nothing to carry away: no second stamp.
                if (!made.Changed & alreadyDone) return false;
                if (made.Refund > 0L || made.Overflow.Count > 0)
                {
                    // A missing or unreadable count gives 0, and 1 is stored. Each remake that
                    // mails gets its own index.
                    mailIndex = custom.TryGetValue(KeyMailCount, out var s) && int.TryParse(s, out var n) ? n : 0;
                    custom[KeyMailCount] = (mailIndex + 1).ToString();
                }
                custom[KeyLayout] = LayoutVersion;
                return true;
            }, out string readbackProblem);
            plan = made;
            if (data == null) { problem = readbackProblem; return null; }

            var before = SaveSummary.Inspect(blob);
            var after = SaveSummary.Inspect(data);
            // The item total must fall by exactly the overflow stacks: 120 before, with stacks of
            // 20 and 5 overflowing, must read 95.
            int dropped = made.Overflow.Sum(i => i.m_stack);
            if (after.Level != before.Level || after.Gold != before.Gold ||
                after.ClassId != before.ClassId ||
                after.Items != before.Items - dropped)
            {
                problem = $"it read back differently (level {before.Level}->{after.Level}, copper {before.Gold}->{after.Gold}, items {before.Items}->{after.Items}, {dropped} mailed)";
                return null;
            }

            if (deliver && (made.Refund > 0L || made.Overflow.Count > 0))
            {
                // Refusing here discards the edited save and its bumped mail count too, so the
                // next attempt reuses the same index.
                if (!MailServer.Active) { problem = "the mailbox isn't open yet"; return null; }
                Mail(name, playerId, mailIndex, made);
            }
            return data;
        }

        /// <summary>Mails the refund and the items that no longer fit, a page
        /// of items per note. Returns how many notes were delivered.</summary>
        public static int Mail(string name, long playerId, int index, Plan plan)
        {
            var items = plan.Overflow
                .Select(i => {
                    string packed = StoredItem.Pack(i);
                    // If Describe gives nothing, the packed data still travels under a generic
                    // name.
                    var s = StoredItem.Describe(packed, out _, false)
                        ?? new StoredItem { Data = packed,
                            Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?",
                            Name = "Item", Stack = i.m_stack, Quality = 1 };
                    return s;
                }).ToList();
            // Identical conversions give one sentence.
            var kept = plan.Converted
                .Select(c => c.Split('>'))
                .Select(p => $"{Bags.Def(p[0])?.Name} is now a {Bags.Def(p[1])?.Name} ({Bags.Def(p[1])?.Slots} slots)")
                .Distinct().ToList();

            string body = "Bags now come in one size per zone, up to "
                + "20"
                + " slots each, plus a profession bag slot. "
                + (kept.Count > 0 ? "Your old " + string.Join(", ", kept.ToArray()) + ". " : "")
                + (plan.Refund > 0L ? "The difference in price, " + Economy.Format(plan.Refund) + ", is attached. " : "")
                + (items.Count > 0 ? "The attached items no longer fit in your bags." : "");

            int sent = 0;
            // An id of 0 is treated as unknown, and the name is used instead.
            string owner = playerId != 0L ? playerId.ToString() : name;
            // A refund with nothing attached still has to arrive, hence the or.
            for (int page = 0; page == 0 || page * MailServer.MaxItems < items.Count; page++)
            {
                var slice = items.Skip(page * MailServer.MaxItems).Take(MailServer.MaxItems).ToList();
                // The refund rides only on the first note.
                long credit = page == 0 ? plan.Refund : 0L;
                // No refund and no items sends nothing.
                if (credit <= 0L && slice.Count == 0) break;
                // Each note's key is built from owner, remake index and page. Only notes that
                // Deliver returns count.
                if (MailServer.Deliver(
                        name, "Postmaster", Subject, body.Trim(), credit, slice,
                        0L, true, $"bags:{owner}:{index}:{page}") != null)
                    sent++;
            }
            return sent;
        }

        // -- live: the characters already standing in the world ---------------

        private static Player _checked;

        /// <summary>Once per character per session: a save that still carries
        /// old bags is remade here when this side is the server; otherwise
        /// the server remakes it at the next entry.</summary>
        public static void ClientCheck(Player p)
        {
            // Only the last player is remembered, by reference.
            if (p == null || p == _checked) return;
            _checked = p;
            if (Migrated(p)) return; // the server's stamp arrived with the save
            var inv = p.GetInventory();
            if (!inv.GetAllItems().Any(Bags.IsLegacy))
            {
                // Nothing to do.
                p.m_customData[KeyLayout] = LayoutVersion;
                return;
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // There is no remote side to defer to.
                var plan = Normalize(inv);
                ChangedMethod.Invoke(inv, new object[] { false, false });
                if (plan.Refund > 0L) Gold.Add(p, plan.Refund);
                foreach (var it in plan.Overflow)
                    // What no longer fits drops at the player's feet.
                    ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                p.m_customData[KeyLayout] = LayoutVersion;
                Note($"{p.GetPlayerName()}: remade here ({string.Join(", ", plan.Converted.ToArray())}; refund {plan.Refund}c; {plan.Overflow.Count} dropped)");
                p.Message(MessageHud.MessageType.Center, Subject
                    + (plan.Refund > 0L ? ": " + Economy.Format(plan.Refund) + " back" : ""), 0, null);
                return;
            }
            // Left unstamped, so the next check sees the old bags again.
            Plugin.Log.LogWarning("Bags: this character still has old bags; the realm remakes them at the next entry");
        }

        /// <summary>Exchanges an old bag in hand for its new one. True once the
        /// bag has left the player.</summary>
        public static bool Exchange(Player p, ItemDrop.ItemData item)
        {
            var def0 = Bags.Def(item);
            if (p == null || def0 == null || !def0.IsLegacy) return false;
            // An equipped old bag is refused.
            if (Bags.IsEquipped(item))
            {
                InventoryLayout.Refuse(p, "Take the old bag off first, then use it to exchange it");
                return false;
            }
            var def = def0;
            var next = Bags.Def(def.Exchange);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                var nb = ItemCodec.NewItem(def.Exchange, 1, 1);
                if (nb == null) return false;
                var inv = p.GetInventory();
                // The new bag takes the old one's seat when it can.
                var at = item.m_gridPos;
                inv.RemoveItem(item);
                // If the old seat is taken, the new bag goes wherever AddItem puts it.
                if (!inv.AddItem(nb, at)) inv.AddItem(nb);
                if (def.Refund > 0L) Gold.Add(p, def.Refund);
                p.Message(MessageHud.MessageType.Center,
                    "Your old " + def.Name + " is now a " + next?.Name
                    + (def.Refund > 0L ? ": " + Economy.Format(def.Refund) + " back" : ""), 0, null);
                return true;
            }
            // Without RPC, the bag stays with the player.
            if (ZRoutedRpc.instance == null) return false;
            // The item is recorded in escrow before it is sent to the server.
            EscrowClient.Before();
            p.GetInventory().RemoveItem(item);
            long claim = EscrowClient.Record(0L, new[] { item });
            ZRoutedRpc.instance.InvokeRoutedRPC(ExchangeRpc,
                claim, StoredItem.Pack(item));
            EscrowClient.After();
            p.Message(MessageHud.MessageType.TopLeft,
                "Exchanging your old " + def.Name + " for a " + next?.Name + "...", 0, null);
            // True means the bag has left the player, not that the exchange has finished.
            return true;
        }

        private static ZRoutedRpc _registeredOn;

        /// <summary>Server-side: registers the exchange handler once per
        /// ZRoutedRpc instance.</summary>
        public static void ServerTick()
        {
            // Cleared when the instance goes away, so a new instance registers again.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; return; }
            // Only a server registers, and only once per instance.
            if (ReferenceEquals(_registeredOn, ZRoutedRpc.instance) || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<long, string>(ExchangeRpc, RPC_Exchange);
        }

        private static void RPC_Exchange(long sender, long escrowId, string packed)
        {
            string name = CharacterServer.CharacterOf(sender) ?? ServerPlayers.NameOf(sender);
            // Without a name, nothing is done.
            if (string.IsNullOrEmpty(name)) return;
            ItemDrop.ItemData it = null;
            // A failed unpack leaves it null.
            try { it = StoredItem.Unpack(packed); } catch (Exception) { }
            var def = Bags.Def(it);
            if (!EscrowClaim.FromPacked(0L, new[] { packed }, out var claim)
                || def == null || !def.IsLegacy)
            {
                EscrowLedger.End(sender, escrowId, true, "That isn't an old bag.");
                return;
            }

            // The new bag and the refund travel by mail, so a closed mailbox refuses the exchange
            // up front.
            EscrowPurchase.Run(sender, name, "bag exchange", claim, escrowId,
                check: () => !MailServer.Active ? "The realm can't exchange bags right now. Try again later." : null,
                apply: () =>
                {
                    var nb = ItemCodec.NewItem(def.Exchange, 1, 1);
                    if (nb == null) return "That bag can't be exchanged.";
                    MailServer.Give(name, def.Refund, new List<string> { StoredItem.Pack(nb) },
                        "Your old " + def.Name + " was exchanged for a " + Bags.Def(def.Exchange)?.Name);
                    Note($"{name}: exchanged {def.Prefab} for {def.Exchange}, refund {def.Refund}c");
                    return null;
                },
                done: (ok, why) =>
                {
                    // The player is told only on failure, and only when there is a reason.
                    if (!ok && !string.IsNullOrEmpty(why))
                        ServerPlayers.Send(name, "ValheimMMO_MailMsg", why);
                });
        }

        private static void Note(string line)
        {
            Plugin.Log.LogInfo("Bags: " + line);
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            // Only the last 40 lines are kept; the oldest goes first.
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        /// <summary>What one remade save changed.</summary>
        public sealed class Plan
        {
            public long Refund;
            public int Moved;
            public List<string> Converted = new List<string>();
            public List<ItemDrop.ItemData> Overflow = new List<ItemDrop.ItemData>();
            /// <summary>
            /// Refund needs no term of its own, because it only grows alongside a conversion.
            /// </summary>
            public bool Changed => Converted.Count > 0 || Overflow.Count > 0 || Moved > 0;
        }
    }
}
