using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Valuables (the drops NoCoins gives a vanilla value: Amber, Ruby and the like) are sold realm-wide.
    ///
    /// With the market on, a valuable sells at a price that falls the more of itself was sold
    /// recently and recovers with time: its count decays (a half-life) and each sale is priced off
    /// the count now, so a run of sales walks down the slope and every one after gets a little
    /// worse, everywhere at once. Such a sale is not counted against the daily trader cap.
    ///
    /// The depth is set in copper: the price falls to half of its top after about that much was
    /// sold at base price, so a dear valuable has a shallower market than a cheap one. The price is
    /// the valuable's own Valheim value times the market's multiplier.
    ///
    /// With the market off, a flat price is paid, counted against the daily trader cap.
    /// </summary>
    public static class ValuableMarket
    {
        /// <summary>
        /// The client registers and calls these same names, so renaming one on either side breaks
        /// the exchange.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_VmReq";
        public const string SellRpc = "ValheimMMO_VmSell";
        public const string TableRpc = "ValheimMMO_VmTable";
        public const string ResultRpc = "ValheimMMO_VmResult";

        /// <summary>
        /// Both SaleProblem and ServerSell refuse counts outside 1..5000. This also caps the
        /// per-unit pricing loop in Quote.
        /// </summary>
        public const int MaxUnitsPerSale = 5000;

        public static ConfigEntry<bool> EnabledCfg;
        public static ConfigEntry<float> HalfLifeCfg, MinCfg, MaxCfg, DepthCfg;

        /// <summary>
        /// Reads as on until Bind has run.
        /// </summary>
        public static bool Enabled => EnabledCfg == null || EnabledCfg.Value;

        /// <summary>
        /// Built fresh on each read, so a config change applies to the next sale. The fallbacks
        /// match Params.Default, and Clean clamps them again.
        /// </summary>
        public static ValuableMarketRules.Params Cfg => new ValuableMarketRules.Params
        {
            HalfLifeHours = HalfLifeCfg?.Value ?? 24f,
            Min = MinCfg?.Value ?? 0.25f,
            Max = MaxCfg?.Value ?? 1.2f,
            DepthCopper = DepthCfg?.Value ?? 200000f,
        }.Clean();

        public static void Bind(ConfigFile config)
        {
            EnabledCfg = ServerConfig.Bind(config, "Economy", "ValuableMarket", true,
                "Valuables (Amber, Ruby, necklaces...) sell for a realm-wide price that falls the more "
                + "were sold lately and recovers with time, at Valheim's traders and camp vendors. "
                + "Off: a flat price, counted against the daily trader cap");
            HalfLifeCfg = ServerConfig.Bind(config, "Economy", "ValuableHalfLifeHours", 24f,
                "Hours for the 'sold lately' count of a valuable to halve (the price recovers as it falls)", new AcceptableValueRange<float>(0.5f, 720f));
            MinCfg = ServerConfig.Bind(config, "Economy", "ValuableMinMult", 0.25f,
                "Lowest price of a valuable, as a share of its base price (ValuableCopper x Valheim's value)", new AcceptableValueRange<float>(0.01f, 1f));
            MaxCfg = ServerConfig.Bind(config, "Economy", "ValuableMaxMult", 1.2f,
                "Highest price of a valuable (when none were sold for a while), as a share of its base price", new AcceptableValueRange<float>(1f, 3f));
            DepthCfg = ServerConfig.Bind(config, "Economy", "ValuableDepthCopper", 200000f,
                "How deep the market is, in copper: the price has fallen to half of its top after about this much was "
                    + "sold at base price (rarer valuables have a shallower market)", new AcceptableValueRange<float>(100f, 5000000f));
        }

        /// <summary>What one unit of a valuable is worth at base price, in copper (0 if it is not one).</summary>
        public static int BaseCopper(string prefab)
        {
            // 0 means "not bought". It is also 0 while ObjectDB is not loaded, so every sale is
            // refused then.
            if (string.IsNullOrEmpty(prefab) || !NoCoins.HasVanillaValue(prefab)
                || ObjectDB.instance == null) return 0;
            var drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return drop != null ? Mathf.Max(0, drop.m_itemData.m_shared.m_value) : 0;
        }

        /// <summary>
        /// Is this one of the things that had a value before the coins went? Not coins, nothing
        /// crafted, nothing equipable or a weapon, and nothing the loot market already buys.
        /// </summary>
        public static bool IsValuable(ItemDrop.ItemData item)
        {
            // An m_crafterID other than 0 marks a crafted item, which is never a valuable.
            if (item?.m_dropPrefab == null || item.m_shared.m_value <= 0 || item.m_crafterID != 0) return false;
            // coins themselves are not a valuable.
            if (item.m_shared.m_name == "$item_coins") return false;
            if (!NoCoins.HasVanillaValue(item.m_dropPrefab.name)) return false;
            if (item.IsEquipable() || item.IsWeapon()) return false;
            // Anything the loot market prices above 0 stays with the loot market, so no item is
            // bought by both.
            return LootRoller.SellPrice(item) <= 0;
        }

        public static string PrefabOf(ItemDrop.ItemData item)
            => item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;

        // ---------------------------------------------------------------- server

        static double Now => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        static ValuableMarketRules.State _state = new ValuableMarketRules.State();
        static string _world;
        static bool _dirty;
        static float _nextSave;
        /// <summary>
        /// The ZRoutedRpc instance our handlers sit on. A new instance (a new session) gets them
        /// registered again.
        /// </summary>
        static ZRoutedRpc _serverOn;

        public static readonly List<string> Log = new List<string>();

        static string StatePath()
        {
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world)) return null;
            // One file per world. The name is reduced to letters, digits, '_' and '-' so any world
            // name gives a valid file name.
            return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"),
                "valuable_market_" + Regex.Replace(world, "[^A-Za-z0-9_\\-]", "_") + ".json");
        }

        static void LoadState()
        {
            var path = StatePath();
            _world = ZNet.instance?.GetWorldName();
            // Reset first, so an unreadable or missing file leaves an empty market rather than the
            // last world's counts.
            _state = new ValuableMarketRules.State();
            try
            {
                if (path != null && File.Exists(path))
                    _state = AtomicFile.Load(path, "ValuableMarket", ValuableMarketRules.State.FromJson) ?? new ValuableMarketRules.State();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Valuable market: unreadable state: " + ex.Message); }
            // Applies the decay for the time the server was down since the file's At.
            _state.Advance(Now, Cfg.HalfLifeHours);
        }

        public static void SaveState()
        {
            var path = StatePath();
            if (path == null) return;
            try { BackgroundWrite.Text(path, _state.ToJson(), "Valuable market"); _dirty = false; }
            catch (Exception ex) { Plugin.Log.LogWarning("Valuable market: could not save: " + ex.Message); }
        }

        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // Leaving the game clears both, so the next session registers again and reloads
                // its world.
                if (ZNet.instance == null) { _serverOn = null; _world = null; }
                return;
            }
            if (_serverOn != ZRoutedRpc.instance)
            {
                _serverOn = ZRoutedRpc.instance;
                _serverOn.Register(ReqRpc, new Action<long>(sender => SendTable(sender)));
                _serverOn.Register<string, int, long>(SellRpc, RPC_Sell);
            }

            if (string.IsNullOrEmpty(ZNet.instance.GetWorldName())) return;
            // This also runs on the first tick after start, since _world begins null.
            if (_world != ZNet.instance.GetWorldName()) LoadState();

            if (_dirty && Time.time >= _nextSave)
            {
                // The next slot is set before saving, so a failing save is retried every 30 s, not
                // every frame.
                _nextSave = Time.time + 30f;
                SaveState();
            }
        }

        /// <summary>
        /// Sell (and count) units of a valuable at the current price: everything already sold
        /// counts against the price, and this counts with each one. Returns the copper, or -1.
        /// </summary>
        public static long ServerSell(string prefab, int count, out string why)
        {
            why = null;
            int unit = BaseCopper(prefab);
            if (count < 1 || count > MaxUnitsPerSale) { why = "bad amount"; return -1; }
            if (unit <= 0) { why = "the traders don't buy that"; return -1; }

            var p = Cfg;
            // Decay up to now first, so the sale is priced off the count at this moment.
            _state.Advance(Now, p.HalfLifeHours);

            double after = 0;
            // Off: flat base price, and the counts are left alone. On: the count after the whole
            // batch is stored, so the next sale starts lower.
            long total = Enabled ? ValuableMarketRules.Quote(unit, _state.Get(prefab), count, p, out after) : (long)unit * count;
            if (Enabled) { _state.Recent[prefab] = after; _dirty = true; }

            Log.Add($"{prefab} x{count} = {total}");
            // Only the last 40 sales are kept.
            if (Log.Count > 40) Log.RemoveAt(0);
            return total;
        }

        /// <summary>Is this a sale the server could honour?</summary>
        public static string SaleProblem(string key, int count)
        {
            // Keys over 4096 characters are refused before any lookup.
            if (string.IsNullOrEmpty(key) || key.Length > 4096) return "bad request";
            if (count < 1 || count > MaxUnitsPerSale) return "bad amount";
            var prefab = DupeWatch.PrefabOf(key);
            if (BaseCopper(prefab) <= 0) return "the traders don't buy that";
            return null;
        }

        static void RPC_Sell(long sender, string key, int count, long escrowId)
        {
            // A zero escrow id gets no reply at all.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || escrowId == 0) return;
            var name = CharacterServer.CharacterOf(sender);
            var prefab = DupeWatch.PrefabOf(key ?? "");
            // A sender without a known character is refused as "not ready".
            string why = name == null ? "not ready" : SaleProblem(key, count);
            long total = 0;
            bool paid = false;

            if (why != null)
            {
                // Every refusal still ends the escrow and answers, so the client's pending sale
                // clears.
                EscrowLedger.End(sender, escrowId, true, why);
                Result(false, why);
                return;
            }

            var claim = new EscrowClaim();
            claim.Add(key, count);

            // ServerSell runs only inside the escrow body, so the realm count moves only for a
            // sale the escrow reaches. A non-null return refuses the sale with that reason.
            EscrowPurchase.Run(sender, name, "valuables sale", claim, escrowId, () => null, () =>
            {
                long sold = ServerSell(prefab, count, out string errorWhy);
                if (sold < 0) return errorWhy;
                total = sold;
                // The delivery key is built from the sender and the escrow id, so each sale has
                // its own key.
                var result = DeliveryJournal.Applies(name)
                    ? DeliveryJournal.Give(name, sold, null, "Valuables sold", "valuables",
                        "valsale:" + sender + ":" + escrowId)
                    : null;
                // paid tells the client the copper went by delivery, so it must not be added to
                // the purse again.
                if (result != null) paid = true;
                else CharacterServer.Credit(name, sold, 0, 0);
                return null;
            }, Result);

            // Reads total and paid as the escrow body left them.
            void Result(bool ok, string reason)
            {
                if (ZRoutedRpc.instance == null) return;
                var result = new JObject
                {
                    ["ok"] = ok, ["id"] = escrowId, ["prefab"] = prefab, ["count"] = count,
                    ["total"] = ok ? total : 0, ["paid"] = paid, ["why"] = reason,
                };
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, JsonConvert.SerializeObject(result));
                // The table is sent after every result so the client's prices reflect the new
                // count.
                SendTable(sender);
            }
        }

        /// <summary>What one unit costs now, for telemetry and UI (the number a sale would start from).</summary>
        public static int CurrentUnit(string prefab)
        {
            int unit = BaseCopper(prefab);
            if (unit <= 0 || !Enabled) return unit;
            var p = Cfg;
            _state.Advance(Now, p.HalfLifeHours);
            return ValuableMarketRules.UnitPrice(unit, _state.Get(prefab), p);
        }

        // ---------------------------------------------------------------- table

        static void SendTable(long sender)
        {
            if (ZRoutedRpc.instance == null) return;
            // A request can arrive before ServerTick has loaded the world. Loading first keeps the
            // table from showing an empty market.
            if (string.IsNullOrEmpty(_world) && ZNet.instance != null && !string.IsNullOrEmpty(ZNet.instance.GetWorldName()))
                LoadState();
            var p = Cfg;
            _state.Advance(Now, p.HalfLifeHours);

            var recent = new JObject();
            // The client decays these counts from the time it receives them.
            foreach (var kv in _state.Recent) recent[kv.Key] = Math.Round(kv.Value, 3);
            var table = new JObject
            {
                ["on"] = Enabled, ["half"] = p.HalfLifeHours, ["min"] = p.Min, ["max"] = p.Max,
                ["depth"] = p.DepthCopper, ["recent"] = recent,
            };
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TableRpc, table.ToString(Formatting.None));
        }

        public static object Describe()
        {
            var p = Cfg;
            return new
            {
                world = _world,
                enabled = Enabled,
                config = p,
                recent = _state.At,
                counts = _state.Recent,
                log = Log.ToArray(),
                dirty = _dirty,
            };
        }

        /// <summary>Test hook: set how much of a valuable was sold recently (as if that much time had gone by).</summary>
        public static void TestSetRecent(string prefab, double recent)
        {
            // Zero or less clears the entry. At is set to now, so the value stands as of this
            // moment.
            if (recent <= 0) _state.Recent.Remove(prefab);
            else _state.Recent[prefab] = recent;
            _state.At = Now;
            _dirty = true;
        }
    }
}
