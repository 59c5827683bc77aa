/*
 * Sells items for gold on this client and keeps a local copy of the server's buyback list, buying
 * items back through routed RPCs. Tick registers the list and result handlers once per RPC
 * instance, and RPC_List replaces List and fires Changed. Sell removes the item, pays its loot
 * price and passes the record to Report so the server can offer it back. Buy only prechecks money
 * and space and sends the request. RPC_Result then spends the gold and adds the item; on a failure
 * it reports the entry again and shows the reason in a toast.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.UI;

namespace ValheimMMO.QuickUi
{
    /// <summary>What happens when you sell loot at a merchant: the item leaves
    /// your inventory and your gold goes up. Refusals from the server are toasted
    /// (you would otherwise sell nothing and never know why).</summary>
    public static class BuybackClient
    {
        /// <summary>
        /// The RPC instance the handlers were registered on. Comparing against it lets Tick
        /// register again when a new instance appears, and nulling it forces that.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Counts list replies received; RPC_List increments it.
        /// </summary>
        public static int Lists;
        /// <summary>
        /// Id of the entry whose purchase Buy sent. It is reset to zero as soon as any result
        /// parses.
        /// </summary>
        public static int PendingId;
        public static System.Action Changed;
        public static readonly List<string> Log = new List<string>();
        public static List<BuybackEntry> List = new List<BuybackEntry>();

        public static void Tick()
        {
            // With no RPC layer, the registration is forgotten and the cached list is emptied, so
            // the next instance gets fresh handlers.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; List.Clear(); return; }
            if (_registeredOn == ZRoutedRpc.instance) return;

            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string>("ValheimMMO_BbList", RPC_List);
            _registeredOn.Register<string>("ValheimMMO_BbResult", RPC_Result);
        }

        /// <summary>A short diary of buyback results, kept to the last 40 lines.</summary>
        private static void Note(string line)
        {
            Log.Add(line);
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        public static void RequestList()
        {
            if (!BuybackServer.Enabled || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_BbReq", Array.Empty<object>());
        }

        /// <summary>Sells an item for its loot price. An item without a price, or one
        /// that cannot be removed from the inventory, is not sold.</summary>
        public static bool Sell(Player player, ItemDrop.ItemData item)
        {
            int price = LootRoller.SellPrice(item);
            // Items with no positive loot price are refused before anything changes.
            if (price <= 0) return false;

            // The bank record, the transmog state and the stack count are taken before removal,
            // while they still describe the item as it sat in the inventory.
            BankItem record = BankItem.From(item);
            bool skinned = Transmog.BeforeLeave(player, item);
            int stackBefore = item.m_stack;
            if (!player.GetInventory().RemoveItem(item)) return false;

            // Gold is added only after the removal succeeded, so a failed removal pays nothing.
            Gold.Add(player, price, true);
            // The category is picked in order: trash first, then items with a fishing price, then
            // equipable items or weapons, and everything else is otherSale.
            EconomyTelemetry.Count(
                BeastTrash.IsTrash(item) ? "beastTrash"
                    : ValheimMMO.Professions.Fishing.SellPrice(item) > 0 ? "fishSale"
                    : (item.IsEquipable() || item.IsWeapon()) ? "gearSale" : "otherSale",
                price);
            Report(new BuybackEntry { Item = record, Price = price });
            if (skinned) Transmog.Left(player, item, stackBefore, "sold");
            return true;
        }

        /// <summary>Tells the server what was sold so it can be bought back.</summary>
        public static void Report(BuybackEntry sold)
        {
            if (!BuybackServer.Enabled || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_BbSold",
                Newtonsoft.Json.JsonConvert.SerializeObject(sold));
        }

        /// <summary>
        /// Returns a reason for a local refusal, or null once the request is sent. Gold and space
        /// are only prechecked here; the purchase itself happens in RPC_Result.
        /// </summary>
        public static string Buy(Player player, BuybackEntry e, long price)
        {
            if (!BuybackServer.Enabled) return "Buyback is off";
            if (player == null || e == null || ZRoutedRpc.instance == null) return "not ready";
            if (Gold.Get(player) < price) return "Not enough money";

            ItemDrop.ItemData copy = e.Item.ToItem();
            if (copy == null) return "Unknown item";
            if (!player.GetInventory().CanAddItem(copy)) return "Inventory full";

            PendingId = e.Id;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_BbBuy", e.Id, price);
            return null;
        }

        private static void RPC_List(long sender, string json)
        {
            // A parse failure or a JSON null leaves an empty list rather than a null one, and
            // listeners are still notified.
            try { List = JsonConvert.DeserializeObject<List<BuybackEntry>>(json)
                     ?? new List<BuybackEntry>(); }
            catch { List = new List<BuybackEntry>(); }
            Lists++;
            Changed?.Invoke();
        }

        private static void RPC_Result(long sender, string json)
        {
            BuybackResult res;
            try { res = JsonConvert.DeserializeObject<BuybackResult>(json); }
            catch { return; }
            // Cleared before the null checks, so any parsed reply ends the pending state.
            PendingId = 0;

            Player player = Player.m_localPlayer;
            if (res == null || player == null) return;
            if (!res.Ok)
            {
                Note($"refused: {res.Reason}");
                Toast.Show("Buyback: " + res.Reason, Theme.Bad, 3f);
                return;
            }

            ItemDrop.ItemData copy = res.Entry.Item.ToItem();
            // If the item cannot be rebuilt or the gold cannot be spent, the purchase stops and
            // the entry is reported as sold again so the server lists it once more.
            if (copy == null || !Gold.TrySpend(player, res.Entry.Price))
            {
                Report(res.Entry);   // the server has already sold it back; do not lose it
                Note("failed: money");
                Toast.Show("Not enough money", Theme.Bad, 3f);
                return;
            }
            if (!player.GetInventory().AddItem(copy))
            {
                Gold.Add(player, res.Entry.Price, false);   // a refused add puts the gold back
                Report(res.Entry);
                Note("failed: inventory full");
                Toast.Show("Inventory full", Theme.Bad, 3f);
                return;
            }
            // Only a completed purchase is counted and fires Changed.
            EconomyTelemetry.Count("vendorBuy", res.Entry.Price);
            Note($"ok {res.Entry.Item.Prefab} {res.Entry.Price}");
            Changed?.Invoke();
        }
    }
}
