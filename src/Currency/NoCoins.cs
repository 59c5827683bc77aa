using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Pets;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Coins are gone as a thing players carry (and as mob drops): any coin that still reaches the local inventory
    /// turns into copper. Item values are Valheim's scaled to copper. Traders sell at Valheim's prices times a
    /// copper rate, with a premium on their expensive goods, and what a character can sell to them is capped per
    /// day. The numbers are for servers to move.
    /// </summary>
    [HarmonyPatch]
    public static class NoCoins
    {
        /// <summary>
        /// The prefab name of the coin item. Drop lists and by-name grants are matched on it, and
        /// ApplyValues skips it so its value is never rescaled.
        /// </summary>
        public const string Prefab = "Coins";
        private const string Name = "$item_coins";

        private static float _nextSweep;
        /// <summary>
        /// Example value: "20240102|1500". SoldToday reads the 8-digit date, then the '|' at index
        /// 8, then the number from index 9.
        /// </summary>
        private const string SoldKey = "ValheimMMO.TraderSold"; // "yyyyMMdd|copper"
        public static ConfigEntry<float> ValuableValue;

        public static ConfigEntry<float> CoinPileValue;   // Copper each coin in a treasure pile is worth

        /// <summary>How much a character can make a day selling to Valheim's traders: a base plus a little per
        /// level. Once it is reached the traders stop buying for the day.</summary>
        public static ConfigEntry<int> TraderDailyBase, TraderDailyPerLevel;   // Copper a day to sell at the traders: base plus a little per level
        public static ConfigEntry<int> TraderPriceFrom;    // Goods at this price or dearer get the premium; cheaper ones (fishing gear, ammo) don't
        public static ConfigEntry<float> TraderPriceMultiplier, TraderCopperPerCoin; // The premium on expensive goods, and copper asked per coin of Valheim's price

        public static void Bind(ConfigFile config)
        {
            ValuableValue = ServerConfig.Bind(config, "Economy", "ValuableCopper", 2.0f, "Copper paid for each of Valheim's coins a valuable (Amber, Ruby, necklaces...) is worth at Valheim's traders");
            CoinPileValue = ServerConfig.Bind(config, "Economy", "CoinPileCopper", 2.0f, "Copper for each coin in a treasure pile (there are no coins: they turn into this much copper)");
            TraderDailyBase = ServerConfig.Bind(config, "Economy", "TraderDailyBaseCopper", 2000, "Copper a character can make a day selling to Valheim's traders, plus TraderDailyPerLevelCopper per level");
            TraderDailyPerLevel = ServerConfig.Bind(config, "Economy", "TraderDailyPerLevelCopper", 300, "See TraderDailyBaseCopper");
            TraderCopperPerCoin = ServerConfig.Bind(config, "Economy", "TraderCopperPerCoin", 5f, "Copper Valheim's traders ask for each coin of Valheim's own prices");
            TraderPriceMultiplier = ServerConfig.Bind(config, "Economy", "TraderPriceMultiplier", 3f, "Valheim's traders' prices for their expensive goods (Megingjord, the egg...), as a multiple of Valheim's price");
            TraderPriceFrom = ServerConfig.Bind(config, "Economy", "TraderPriceFrom", 500, "Goods from this price up get TraderPriceMultiplier; cheaper ones (fishing gear, ammo) keep Valheim's price");
            ValuableValue.SettingChanged += (s, e) => ApplyValues();
            ValuableMarket.Bind(config);
        }

        /// <summary>Valheim's own item values, read before the first change, so applying the scale again starts
        /// from them instead of compounding.</summary>
        private static readonly Dictionary<string, int> VanillaValue = new Dictionary<string, int>();

        public static void ApplyValues()
        {
            if (ObjectDB.instance == null || ValuableValue == null) return;
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || go.name == Prefab) continue;
                // The value is read only the first time a prefab is seen. Later runs (config
                // change, CopyOtherDB) scale from it and don't compound.
                if (!VanillaValue.TryGetValue(go.name, out int vanilla))
                {
                    // Items worth nothing are never recorded, so they stay at 0 and are never
                    // listed as valuables.
                    if (drop.m_itemData.m_shared.m_value <= 0) continue;
                    VanillaValue[go.name] = vanilla = drop.m_itemData.m_shared.m_value;
                }
                // The rate is clamped to 0..100, and the result never drops below 1. Example:
                // vanilla 20 at rate 2 gives 40; at rate 0 it gives 1.
                drop.m_itemData.m_shared.m_value = Mathf.Max(1, Mathf.RoundToInt(vanilla * Mathf.Clamp(ValuableValue.Value, 0f, 100f)));
            }
            if (VanillaValue.Count > 0)
                Plugin.Log.LogInfo($"Economy: {VanillaValue.Count} valuables sell for {ValuableValue.Value:0.##} copper per Valheim coin ("
                    + string.Join(", ", VanillaValue.Select(kv => $"{kv.Key} {kv.Value}->{ObjectDB.instance.GetItemPrefab(kv.Key)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_value}")
                        .Take(8)) + ")");
        }

        /// <summary>
        /// Priority.Last lets other postfixes finish their item list before values are read.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void ObjectDB_Awake() => ApplyValues();

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void ObjectDB_CopyOtherDB() => ApplyValues();

        // ---- Coins stop existing: drop lists lose them, and anything that would hand the local character a coin
        // item hands out copper instead.

        public static long PileGold(int coins) => Math.Max(1L, (long)Math.Round(coins * (CoinPileValue?.Value ?? 2f)));

        /// <summary>What a character can make a day at the traders at its level.</summary>
        public static long DailyCap(Player p) => (TraderDailyBase?.Value ?? 2000)
            + (long)(TraderDailyPerLevel?.Value ?? 300) * ProgressionData.Get(p).Level;

        public static long SoldToday(Player p)
        {
            string today = DateTime.UtcNow.ToString("yyyyMMdd");
            // A stored value from an earlier UTC day fails the prefix test and counts as 0. This
            // is what resets the cap at UTC midnight.
            return p.m_customData.TryGetValue(SoldKey, out string v) && v.StartsWith(today + "|") && long.TryParse(v.Substring(9), out long n) ? n : 0;
        }

        public static bool HasVanillaValue(string prefab) => prefab != null && VanillaValue.ContainsKey(prefab);

        /// <summary>Null if the sale may go through, otherwise the message the shopkeeper gives.</summary>
        public static string TakeFromCap(Player p, long price)
        {
            // Example: level 10 with defaults gives 2000 + 300*10 = 5000 copper a day.
            long cap = DailyCap(p), sold = SoldToday(p);
            // A sale that would pass the cap is refused whole, never partly paid. The first
            // message is used once nothing is left; otherwise the message shows what remains.
            if (sold + price > cap)
            {
                string msg = sold >= cap ? $"Traders won't buy more from you today ({Economy.Format(cap, false)} a day at your level)"
                    : $"That's more than traders will pay you today: {Economy.Format(cap - sold, false)} left of {Economy.Format(cap, false)}. Sell fewer at a time.";
                p.Message(MessageHud.MessageType.Center, msg);
                return msg;
            }
            // The sale is recorded here, before the caller removes the item. A caller that later
            // fails still counts toward the cap.
            AddSold(p, price);
            return null;
        }

        /// <summary>
        /// SoldToday is re-read first, so the first sale of a new day starts from 0 and doesn't add
        /// to yesterday's total.
        /// </summary>
        private static void AddSold(Player p, long gold) => p.m_customData[SoldKey] = DateTime.UtcNow.ToString("yyyyMMdd") + "|" + (SoldToday(p) + gold);

        private static bool IsCoin(GameObject go) => go != null && go.name == Prefab;
        private static bool IsCoin(ItemDrop.ItemData i) => i != null && (i.m_shared.m_name == Name || IsCoin(i.m_dropPrefab));

        private static bool Mine(Inventory inv) => Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory();

        /// <summary>Monster drops lose their coins.</summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), HarmonyPostfix]
        private static void CharacterDrop_GenerateDropList(List<KeyValuePair<GameObject, int>> __result) => __result?.RemoveAll(kv => IsCoin(kv.Key));

        /// <summary>Drop tables lose their coins too.</summary>
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[0]), HarmonyPostfix]
        private static void DropTable_GetDropList(List<GameObject> __result) => __result?.RemoveAll(IsCoin);

        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems)), HarmonyPostfix]
        private static void DropTable_GetDropListItems(List<ItemDrop.ItemData> __result) => __result?.RemoveAll(IsCoin);

        /// <summary>Hands the local character the copper instead of a coin item.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData)), HarmonyPrefix]
        private static bool Inventory_AddItem(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsCoin(item) || !Mine(__instance)) return true;
            Gold.Add(Player.m_localPlayer, PileGold(item.m_stack), announce: false);
            // Reporting success makes the caller treat the coin as taken, so it doesn't stay on
            // the ground or in the source container.
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(bool), typeof(bool) }), HarmonyPrefix]
        private static bool Inventory_AddItemByName(Inventory __instance, string name, int stack, ref ItemDrop.ItemData __result)
        {
            // The vanilla sale grants coins through this overload by prefab name. Only the local
            // inventory is redirected.
            if (name != Prefab || !Mine(__instance)) return true;
            // During a sale the pet bonus rides on the coins granted, and the sale counts toward the daily cap.
            long bonus = _inSell ? (long)Math.Round(stack * (PetBonus.SellFactor(Player.m_localPlayer) - 1f)) : 0;
            Gold.Add(Player.m_localPlayer, stack + bonus, announce: false);
            if (_inSell) AddSold(Player.m_localPlayer, stack);
            // Callers get null instead of an item, since no coin item exists.
            __result = null;
            return false;
        }

        /// <summary>Every few seconds, coins that still reached the local inventory are swapped for copper.</summary>
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || Time.time < _nextSweep) return;
            // The sweep runs at most once every 3 seconds, on Time.time.
            _nextSweep = Time.time + 3f;
            var inv = p.GetInventory();
            int c = inv.CountItems(Name);
            if (c <= 0) return;
            inv.RemoveItem(Name, c);
            Gold.Add(p, PileGold(c), announce: false);
        }

        // ---- Traders: their prices are Valheim's times the copper rate, and the expensive goods carry the premium.

        [HarmonyPatch(typeof(Trader), "Start"), HarmonyPostfix]
        private static void Trader_Start(Trader __instance)
        {
            float premium = TraderPriceMultiplier?.Value ?? 3f, toGold = TraderCopperPerCoin?.Value ?? 5f;
            int from = TraderPriceFrom?.Value ?? 500;
            foreach (var it in __instance.m_items)
                if (it != null) it.m_price = Mathf.Max(1, Mathf.RoundToInt(it.m_price * (it.m_price >= from ? premium : 1f) * toGold));
        }

        /// <summary>Sales pay into the purse instead of handing out coins: capped per day, with the pet bonus on
        /// top.</summary>
        [HarmonyPatch(typeof(StoreGui), "SellItem"), HarmonyPrefix]
        private static bool StoreGui_SellItem(StoreGui __instance)
        {
            var p = Player.m_localPlayer;
            var item = p != null ? Traverse.Create(__instance).Method("GetSellableItem").GetValue<ItemDrop.ItemData>() : null;
            if (item == null) return true;
            // Valuables sell at the market's price, asked for one sale at a time.
            if (ValuableMarket.IsValuable(item))
            {
                if (ValuableMarketClient.Busy) return false;          // one sale at a time
                // Valuables bypass the daily cap here. The market callback runs StoreSold once the
                // answer arrives, not now.
                ValuableMarketClient.Ask(p, item, total => StoreSold(__instance));
                return false;
            }
            // m_value is already the rescaled copper value from ApplyValues. Example: a value of
            // 40 in a stack of 3 is offered 120.
            long price = (long)item.m_shared.m_value * item.m_stack;
            if (price <= 0) return false;
            if (TakeFromCap(p, price) != null) return false;     // that's as much as traders will pay you today
            // The cap counts the base price, not the pet bonus. Example: a price of 120 with a
            // sell factor of 1.1 pays 132.
            long pay = price + (long)Math.Round(price * (PetBonus.SellFactor(p) - 1f));
            // Prefab and name are read before RemoveItem, while the item is still whole.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            string name = Localization.instance.Localize(item.m_shared.m_name);
            int sold = item.m_stack;
            p.GetInventory().RemoveItem(item);
            Gold.Add(p, pay, announce: false);
            ItemAudit.NoteSold(prefab, sold, pay);
            p.Message(MessageHud.MessageType.TopLeft, "Sold " + (sold > 1 ? sold + "x " : "") + name + " for " + Economy.Format(pay, false));
            StoreSold(__instance);
            // Returning false keeps vanilla from also paying out coins. StoreSold stands in for
            // its effects.
            return false;
        }

        /// <summary>Vanilla's sale effect and list refresh, which the overridden SellItem no longer runs.</summary>
        private static void StoreSold(StoreGui gui)
        {
            if (gui == null) return;
            try
            {
                gui.m_sellEffects.Create(gui.transform.position, Quaternion.identity);
                Traverse.Create(gui).Field("m_trader").GetValue<Trader>()?.OnSold();
                Traverse.Create(gui).Method("FillList").GetValue();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"NoCoins: the store did not refresh after a sale: {e.Message}"); }
        }

        /// <summary>The shop's money readout is the purse (Gold.Get, capped at int max for any other code touching
        /// it).</summary>
        [HarmonyPatch(typeof(StoreGui), "GetPlayerCoins"), HarmonyPrefix]
        private static bool StoreGui_GetPlayerCoins(ref int __result)
        {
            if (Player.m_localPlayer == null) return true;
            // The purse is a long; the shop's int readout is held at int.MaxValue.
            __result = (int)Math.Min(int.MaxValue, Gold.Get(Player.m_localPlayer));
            return false;
        }

        private static bool _inStore;      // the vanilla method, seen from inside the purchase
        private static bool _inSell;        // ...and from the sale, whose coin grant the bonus rides on
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem"), HarmonyPrefix]
        private static void StoreGui_Buy_Pre() => _inStore = true;

        /// <summary>
        /// A finalizer, so _inStore is cleared even if BuySelectedItem throws. Otherwise later
        /// removals of coins by name would hit the purse.
        /// </summary>
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem"), HarmonyFinalizer]
        private static void StoreGui_Buy_Post() => _inStore = false;

        /// <summary>Purchases pay the price instead of spending the coins item: amount = price paid.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }), HarmonyPrefix]
        private static bool Inventory_RemoveItemByName(Inventory __instance, string name, int amount)
        {
            // Vanilla pays for a purchase by removing coins by name. During a purchase, that
            // removal spends the purse instead.
            if (!_inStore || name != Name || !Mine(__instance)) return true;
            Gold.TrySpend(Player.m_localPlayer, amount);
            return false;
        }
    }
}
