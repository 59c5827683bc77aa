using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Shows Valheim's trader window in copper (Economy): each row's price, colored by whether the purse covers it,
    /// the purse readout, a sell tooltip with the copper offer, and the window's coin pictures swapped for the
    /// copper sprite.
    ///
    /// All display-only: selling, buying, drops and the daily cap are handled by Currency.NoCoins.
    /// </summary>
    [HarmonyPatch]
    public static class StoreGuiPrices
    {
        /// <summary>Copper as the store shows it.</summary>
        public static string Price(long copper, bool color = true) => Economy.Format(copper, color);

        /// <summary>Keeps a price cell on one line: rich text, no wrapping, and auto-sizing down from its own size
        /// instead of wrapping. Safe to apply again; the Update path does so on every frame.</summary>
        private static void Fit(TMP_Text t)
        {
            if (t == null) return;
            t.richText = true;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            // Min and max are set only on the first call. Later calls see auto-sizing already on
            // and keep them, so the cell doesn't shrink frame after frame. Example: size 20 gives
            // min 12; size 10 gives min 8.
            if (!t.enableAutoSizing)
            {
                // Shrinks from the cell's own size down to 60% of it (never below 8) instead of overflowing.
                t.fontSizeMax = t.fontSize;
                t.fontSizeMin = Mathf.Max(8f, t.fontSize * 0.6f);
                t.enableAutoSizing = true;
            }
        }

        private static List<GameObject> ListOf(StoreGui gui) => Traverse.Create(gui).Field("m_itemList").GetValue<List<GameObject>>();

        /// <summary>The store builds its rows fresh on every fill: each row's price cell gets the copper price,
        /// colored by whether the purse covers it.</summary>
        [HarmonyPatch(typeof(StoreGui), "FillList"), HarmonyPostfix]
        private static void FillList_Post(StoreGui __instance)
        {
            var trader = Traverse.Create(__instance).Field("m_trader").GetValue<Trader>();
            if (trader == null || Player.m_localPlayer == null) return;
            var list = trader.GetAvailableItems();
            var rows = ListOf(__instance);
            long coins = Gold.Get(Player.m_localPlayer);
            // Rows and available items are paired by index. The loop stops at the shorter list.
            for (int i = 0; i < rows.Count && i < list.Count; i++)
            {
                var price = Utils.FindChild(rows[i].transform, "price");
                var t = price?.GetComponent<TMP_Text>();
                if (t == null) continue;

                // The color flag is true only when the purse covers the price.
                t.text = Price(list[i].m_price, list[i].m_price <= coins);
                Fit(t);
            }
            SkinCoinPictures(__instance);
        }

        /// <summary>On opening: copper coin pictures, fresh market prices, and a refill of the list whenever they
        /// change while the window is open.</summary>
        [HarmonyPatch(typeof(StoreGui), "Show"), HarmonyPostfix]
        private static void Show_Post(StoreGui __instance)
        {
            SkinCoinPictures(__instance);
            ValuableMarketClient.Refresh(true);
            // Each opening replaces the callback. The visibility check stops a closed window from
            // refilling.
            ValuableMarketClient.Changed = () =>
            {
                if (StoreGui.instance != null && StoreGui.IsVisible())
                    Traverse.Create(StoreGui.instance).Method("FillList").GetValue();
            };
        }

        [HarmonyPatch(typeof(StoreGui), "Update"), HarmonyPostfix]
        private static void Update_Post(StoreGui __instance)
        {
            var p = Player.m_localPlayer;
            // Runs every frame while the panel is active, so the readout and tooltip follow the
            // purse and the current selection.
            if (p == null || __instance.m_coinText == null || !__instance.m_rootPanel.activeSelf) return;

            __instance.m_coinText.text = Price(Gold.Get(p));
            Fit(__instance.m_coinText);

            // The sell button's tooltip gives the copper offer for what it would sell.
            var tip = __instance.m_sellButton != null ? __instance.m_sellButton.GetComponent<UITooltip>() : null;
            if (tip != null) tip.m_text = SellTip(__instance);
        }

        /// <summary>What the sell button sells, priced in copper; empty when there is nothing to sell.</summary>
        public static string SellTip(StoreGui gui)
        {
            var p = Player.m_localPlayer;
            var item = p != null ? Traverse.Create(gui).Method("GetSellableItem").GetValue<ItemDrop.ItemData>() : null;
            if (item == null) return "";
            string name = Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
            // Valuables show the market's quote, with its trend when there is one.
            if (ValuableMarket.IsValuable(item))
            {
                string dir = ValuableMarketClient.Trend(ValuableMarket.PrefabOf(item));
                // The trend is shown only when it's non-empty.
                return name + ": " + Price(ValuableMarketClient.Quote(item)) + (dir.Length > 0 ? " (" + dir + ")" : "");
            }
            // Everything else sells at its value times the stack.
            return name + ": " + Price((long)item.m_shared.m_value * item.m_stack);
        }

        /// <summary>Images in the window named after coins, or drawn with a coin sprite, get the copper circle
        /// sprite and a warm gold color; item icons are left alone.</summary>
        private static void SkinCoinPictures(StoreGui gui)
        {
            if (gui == null || gui.m_rootPanel == null) return;
            ColorUtility.TryParseHtmlString("#F2C84B", out Color warm);
            foreach (Image img in gui.m_rootPanel.GetComponentsInChildren<Image>(true))
            {
                // Row item icons are named "icon". They're skipped so a coin-looking sprite on a
                // real item keeps its picture.
                if (img == null || img.name == "icon") continue;
                // The name or the sprite name must contain "coin", in any case.
                if (img.name.IndexOf("coin", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    (img.sprite == null || img.sprite.name.IndexOf("coin", System.StringComparison.OrdinalIgnoreCase) < 0)) continue;
                img.sprite = KitSprites.Circle;
                img.color = warm;
            }
        }

        // ---- State dump --------------------------------------------------

        /// <summary>The store window's visible texts with their paths, its coin pictures, the row prices, the
        /// purse and the sell tooltip.</summary>
        public static object State()
        {
            StoreGui g = StoreGui.instance;
            if (g == null) return new
            {
                open = false
            };
            var texts = new List<object>();
            // Inactive objects are searched, but only texts that are active in the hierarchy are
            // kept. Coin pictures below are kept whether active or not.
            foreach (TMP_Text t in g.m_rootPanel.GetComponentsInChildren<TMP_Text>(true))
                if (t != null && t.gameObject.activeInHierarchy) texts.Add(new
                {
                    p = PathOf(t.transform, g.m_rootPanel.transform),
                    text = t.text
                });
            var coins = new List<object>();
            foreach (Image img in g.m_rootPanel.GetComponentsInChildren<Image>(true))
                if (img != null && (img.name.IndexOf("coin", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (img.sprite != null && img.sprite.name.IndexOf("coin", System.StringComparison.OrdinalIgnoreCase) >= 0)))
                    coins.Add(new
                    {
                        p = PathOf(img.transform, g.m_rootPanel.transform),
                        sprite = img.sprite != null ? img.sprite.name : null
                    });
            var priceTexts = new List<string>();
            foreach (GameObject row in ListOf(g))
                priceTexts.Add(Utils.FindChild(row.transform, "price")?.GetComponent<TMP_Text>()?.text);
            var tip = g.m_sellButton != null ? g.m_sellButton.GetComponent<UITooltip>() : null;
            return new
            {
                open = g.m_rootPanel.activeSelf,
                coinNow = g.m_coinText != null ? g.m_coinText.text : null,
                priceTexts,
                sellTip = SellTip(g),
                sellTipField = tip != null ? tip.m_text : null,
                copper = Player.m_localPlayer != null ? Gold.Get(Player.m_localPlayer) : -1L,
                playerCoins = Player.m_localPlayer != null ? Price(Gold.Get(Player.m_localPlayer)) : null,
                texts,
                coins
            };
        }

        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            // The root's own name is left out, so the path is relative, like "row/price". It is
            // empty when t is the root.
            for (; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts);
        }
    }
}
