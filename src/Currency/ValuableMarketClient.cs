/*
 * Client side of the realm-wide valuable market. It keeps the last price table the server sent and
 * decays that table's recently-sold counts by the time since it arrived, so local quotes recover
 * between refreshes. It prices through ValuableMarketRules with the server's parameters. With the
 * market on, a sale moves the units into escrow, sends the sell RPC and holds one pending sale
 * until a result with the same escrow id comes back. With it off, a flat price is charged against
 * the daily cap and paid locally. Tick must run so that handlers get registered on each new RPC
 * instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Currency
{
    public static class ValuableMarketClient
    {
        /// <summary>
        /// The RPC instance the handlers were registered on; a different current instance means a
        /// new connection that needs registering again.
        /// </summary>
        static ZRoutedRpc _on;
        static JObject _table;
        /// <summary>
        /// Stamped with realtimeSinceStartup, the same clock Recent uses to work out how long the
        /// table has aged.
        /// </summary>
        static float _tableAt;
        static float _nextAsk;
        /// <summary>
        /// At most one sale is in flight; a new one replaces this.
        /// </summary>
        static Pending _pending;

        public static int Tables, Results;
        public static readonly List<string> Log = new List<string>();
        public static Action Changed;

        public class Pending
        {
            public long EscrowId;
            public string Prefab;
            public int Count;
            public Action<long> Done;
            public float At;
        }

        /// <summary>
        /// A pending sale blocks new ones for only 10 seconds. After that it stays set, so a late
        /// result with its id still clears it.
        /// </summary>
        public static bool Busy => _pending != null && Time.time - _pending.At < 10f;

        public static void Tick()
        {
            // Dropping the table on disconnect makes prices fall back to the local config until a
            // new table arrives.
            if (ZRoutedRpc.instance == null) { _on = null; _table = null; return; }
            if (_on == ZRoutedRpc.instance) return;
            _on = ZRoutedRpc.instance;
            _on.Register<string>(ValuableMarket.TableRpc, RPC_Table);
            _on.Register<string>(ValuableMarket.ResultRpc, RPC_Result);
        }

        public static void Refresh(bool force = false)
        {
            if (ZRoutedRpc.instance == null) return;
            // Unforced requests go out at most once every 20 seconds; a forced one also restarts
            // that window.
            if (!force && Time.realtimeSinceStartup < _nextAsk) return;
            _nextAsk = Time.realtimeSinceStartup + 20f;
            // The server answers by sending its table back to this sender.
            ZRoutedRpc.instance.InvokeRoutedRPC(ValuableMarket.ReqRpc);
        }

        static void RPC_Table(long sender, string json)
        {
            // A table that fails to parse is ignored and the previous one kept, and Changed is not
            // raised.
            try { _table = JObject.Parse(json); _tableAt = Time.realtimeSinceStartup; Tables++; }
            catch (Exception) { return; }
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- price

        static bool On => _table == null ? ValuableMarket.Enabled : ((bool?)_table["on"] ?? true);

        /// <summary>
        /// Once a table has arrived, quotes use the server's settings; missing keys fall back to
        /// the same defaults the server uses, and Clean clamps them.
        /// </summary>
        static ValuableMarketRules.Params Params
        {
            get
            {
                if (_table != null)
                    return new ValuableMarketRules.Params
                    {
                        HalfLifeHours = (double?)_table["half"] ?? 24d,
                        Min = (double?)_table["min"] ?? 0.25d,
                        Max = (double?)_table["max"] ?? 1.2d,
                        DepthCopper = (double?)_table["depth"] ?? 200000d,
                    }.Clean();
                return ValuableMarket.Cfg;
            }
        }

        /// <summary>
        /// The server settles the count before sending; this decays it further. Example: 10 recent,
        /// a 24 h half-life and 12 h since the table arrived give 10 × 0.5^0.5 ≈ 7.07. There is
        /// none without a table or for an unlisted prefab.
        /// </summary>
        public static double Recent(string prefab)
        {
            if (_table == null || prefab == null) return 0;
            double secs = Time.realtimeSinceStartup - _tableAt;
            return ValuableMarketRules.Decay((double?)_table["recent"]?[prefab] ?? 0, secs / 3600.0,
                Params.HalfLifeHours);
        }

        /// <summary>
        /// With the market off this is the flat base price.
        /// </summary>
        public static int UnitPrice(string prefab)
            => On ? ValuableMarketRules.UnitPrice(ValuableMarket.BaseCopper(prefab), Recent(prefab), Params)
                  : ValuableMarket.BaseCopper(prefab);

        /// <summary>
        /// This is an estimate: the server prices the sale from its own count, so sales by others
        /// since the last table can change the real total.
        /// </summary>
        public static long Quote(string prefab, int count)
        {
            int unit = ValuableMarket.BaseCopper(prefab);
            if (!On) return (long)unit * count;
            return ValuableMarketRules.Quote(unit, Recent(prefab), count, Params, out _);
        }

        /// <summary>
        /// Quotes the whole stack, and 0 for anything that isn't a valuable.
        /// </summary>
        public static long Quote(ItemDrop.ItemData item)
            => ValuableMarket.IsValuable(item) ? Quote(ValuableMarket.PrefabOf(item), item.m_stack) : 0;

        /// <summary>
        /// Example: base 100 and depth 200000 give D = 2000; with r = 2000 the multiplier is 1.2 ×
        /// 2000/4000 = 0.6, which reads "many sold lately". Empty when the market is off or the
        /// item has no base price.
        /// </summary>
        public static string Trend(string prefab)
        {
            int unit = ValuableMarket.BaseCopper(prefab);
            return On && unit > 0 ? ValuableMarketRules.Trend(
                ValuableMarketRules.Multiplier(Recent(prefab), unit, Params)) : "";
        }

        /// <summary>
        /// Shows the first unit's price, plus the whole stack's falling total when there is more
        /// than one.
        /// </summary>
        public static string PriceLine(ItemDrop.ItemData item)
        {
            string prefab = ValuableMarket.PrefabOf(item);
            string trend = Trend(prefab);
            return "Sells for " + Economy.Format(UnitPrice(prefab), false)
                + (trend.Length > 0 ? " (" + trend + ")" : "")
                + (item.m_stack > 1
                    ? $", {item.m_stack} for {Economy.Format(Quote(item), false)}"
                    : "");
        }

        // ---------------------------------------------------------------- sell

        public static void Ask(Player player, ItemDrop.ItemData item, Action<long> done = null)
        {
            if (player == null || !ValuableMarket.IsValuable(item)) return;
            string prefab = ValuableMarket.PrefabOf(item);
            string name = Localization.instance.Localize(item.m_shared.m_name);
            int count = item.m_stack;
            // A single unit skips the confirm dialog.
            if (count <= 1) { Sell(player, item, count, done); return; }

            // Say plainly what the price does: each one sold lowers the next.
            long total = Quote(prefab, count);
            string trend = Trend(prefab);
            // The average is the total over the count; for example, 950 for 10 shows 95.
            string body = $"Sell {count} {name} for {Economy.Format(total, true)}?"
                + (On ? "\nEach one sold lowers the price for the next: "
                        + Economy.Format(total / Math.Max(1, count), false) + " on average, the first "
                        + Economy.Format(UnitPrice(prefab), false) + "." : "")
                + (trend.Length > 0 ? "\nThe price now: " + trend + "." : "");
            UI.ConfirmDialog.Show("Sell valuables", body, "Sell", () => Sell(player, item, count, done));
        }

        /// <summary>Sell some units. Null if the request left; otherwise why it could not (nothing moves).</summary>
        public static string Sell(Player player, ItemDrop.ItemData item, int count, Action<long> done = null)
        {
            if (player == null || !ValuableMarket.IsValuable(item)) return "not a valuable";
            // The count is clamped into 1..stack size.
            count = Mathf.Clamp(count, 1, item.m_stack);
            string prefab = ValuableMarket.PrefabOf(item);

            // The flat path never contacts the server: it checks that the units are still there,
            // charges the daily cap, then Finish removes them and pays.
            if (!On)
            {
                // Old flat rule: still counted against the day, exactly.
                long old = (long)ValuableMarket.BaseCopper(prefab) * count;
                var bags = player.GetInventory();
                if (!bags.ContainsItem(item) && !bags.GetAllItems().Exists(i => i != null
                        && ValuableMarket.PrefabOf(i) == prefab && i.m_stack >= count))
                    return "no longer in your bags";
                // A non-null result is the reason the cap refused.
                var cap = NoCoins.TakeFromCap(player, old);
                if (cap != null) return cap;
                Finish(player, item, prefab, count, old, done);
                return null;
            }
            if (ZRoutedRpc.instance == null) return "not connected";
            if (Busy) return "wait for the last sale";
            // If no key can be made, the sale is refused before anything leaves the inventory.
            string key = EscrowItems.Key(item);
            if (key == null) return "not a valuable";

            // The escrow record clones the item with the sold count, taken before the removal
            // changes the stack.
            var sold = item.Clone();
            sold.m_stack = count;
            // Before and After bracket the removal and the escrow record.
            EscrowClient.Before();
            var inv = player.GetInventory();
            if (count >= item.m_stack) inv.RemoveItem(item);
            else inv.RemoveItem(item, count);
            long escrowId = EscrowClient.Record(0, new[] { sold });

            // Stored before the RPC is sent, so a fast reply already finds its pending sale.
            _pending = new Pending { Prefab = prefab, Count = count, Done = done, At = Time.time,
                EscrowId = escrowId };
            ZRoutedRpc.instance.InvokeRoutedRPC(ValuableMarket.SellRpc, key, count, escrowId);
            EscrowClient.After();
            Changed?.Invoke();
            return null;
        }

        static void RPC_Result(long sender, string json)
        {
            JObject r;
            try { r = JObject.Parse(json); }
            catch (Exception) { return; }
            Results++;
            var pending = _pending;
            // Only a result carrying the pending sale's escrow id clears it.
            if (pending == null || (long?)r["id"] != pending.EscrowId) pending = null;
            else _pending = null;
            var player = Player.m_localPlayer;
            Log.Add(json);
            if (Log.Count > 20) Log.RemoveAt(0);
            // With no local player the result is consumed but nothing is paid or announced.
            if (pending == null || player == null
                || (long?)r["id"] != pending.EscrowId) return;

            if (!((bool?)r["ok"] ?? false))
            {
                // Only the toast is shown on refusal.
                Toast.Show("Not sold: " + ((string)r["why"] ?? "refused"), Theme.Bad);
                Changed?.Invoke();
                return;
            }
            long total = (long?)r["total"] ?? 0;
            // Paid into the mail: the server already did. Otherwise the purse, as before.
            if (!((bool?)r["paid"] ?? false)) Gold.Add(player, total, true);
            Announce(player, pending.Prefab, pending.Count, total, pending.Done);
        }

        /// <summary>
        /// Both the escrow result and the flat path finish here, so telemetry, the audit and the
        /// done callback run once per completed sale.
        /// </summary>
        static void Announce(Player player, string prefab, int count, long total, Action<long> done)
        {
            var drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            // If the prefab can't be found, the raw prefab name is shown.
            string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
            EconomyTelemetry.Count("valuableSale", total, null);
            ItemAudit.NoteSold(prefab, count, total);
            player.Message(MessageHud.MessageType.TopLeft,
                "Sold " + (count > 1 ? count + "x " : "") + name + " for " + Economy.Format(total, false), 0, null);
            Onboarding.FirstSteps.Note("sold");
            done?.Invoke(total);
            Changed?.Invoke();
        }

        /// <summary>The flat rule's finish: the items leave the inventory, then the purse.</summary>
        static void Finish(Player player, ItemDrop.ItemData item, string prefab, int count, long total, Action<long> done)
        {
            // Time may pass in the confirm dialog, so the item is looked up again; any stack of
            // the same prefab with enough units will do.
            var inv = player.GetInventory();
            if (!inv.ContainsItem(item))
                item = inv.GetAllItems().Find(i => i != null && ValuableMarket.PrefabOf(i) == prefab && i.m_stack >= count);
            if (item == null) { Toast.Show("Those valuables are no longer in your bags.", Theme.Bad); return; }
            if (count >= item.m_stack) inv.RemoveItem(item);
            else inv.RemoveItem(item, count);
            Gold.Add(player, total, true);
            Announce(player, prefab, count, total, done);
        }

        /// <summary>
        /// Diagnostic snapshot; ageSeconds is -1 when no table has arrived.
        /// </summary>
        public static object Describe() => new
        {
            table = _table != null,
            tables = Tables,
            results = Results,
            busy = Busy,
            on = On,
            log = Log.ToArray(),
            ageSeconds = _table != null ? Time.realtimeSinceStartup - _tableAt : -1f,
        };
    }
}
