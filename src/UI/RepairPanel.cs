/*
 * Lists damaged worn gear and repairs it, either at a crafting station through RepairKits
 * (materials, plus a kit for non-Blacksmiths) or, in smith mode, for gold through DeathSystem.
 * Open records the mode and the player's position, then builds the window. Tick, meant to run each
 * frame while the window is open, closes it when the player leaves the station, the inventory or
 * the smith's reach. Otherwise it rebuilds at most every quarter second, and only when a text
 * signature of gold, kits and durabilities has changed. Every repair callback sets _built to null
 * so the next Tick rebuilds at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The repair window: everything worn that is hurt, with its cost. At a station it
    /// takes materials and, without the Blacksmithing profession, a Repair Kit; smiths
    /// in the camps do the same work for gold.
    /// </summary>
    public static class RepairPanel
    {
        private const float Width = 640f;
        private const float Height = 560f;
        private const float RowH = 58f;

        /// <summary>
        /// Single shared window; it is recreated when it was never made or has been destroyed.
        /// </summary>
        private static UiWindow _win;
        /// <summary>
        /// Signature the current contents were built from; null bypasses the throttle in Tick and
        /// forces a rebuild.
        /// </summary>
        private static string _built;
        private static float _nextCheck;
        /// <summary>
        /// True when opened through OpenSmith; chooses the gold layout and the distance-based close
        /// rule.
        /// </summary>
        private static bool _smith;
        /// <summary>
        /// Player position at opening; in smith mode the window closes once the player is more than
        /// SmithReach (6 units) from it. If no player exists at opening, the previous value stays.
        /// </summary>
        private static Vector3 _smithAt;
        private const float SmithReach = 6f;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        public static void Open()
        {
            Open(false);
        }

        public static void OpenSmith()
        {
            Open(true);
        }

        private static void Open(bool smith)
        {
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("RepairPanel", Width, Height, Close);
            }
            _smith = smith;
            if (global::Player.m_localPlayer != null)
            {
                _smithAt = global::Player.m_localPlayer.transform.position;
            }
            // Reset so a signature from an earlier opening never counts as current; Rebuild sets
            // it again.
            _built = null;
            _win.DocksBesideBags = true;
            _win.Open();
            Rebuild();
        }

        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            ItemTooltip.Hide();
            _win.Close(true);
        }

        public static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }
            global::Player p = global::Player.m_localPlayer;
            // Smith mode uses distance only, and a null player falls back to _smithAt (distance 0)
            // but is closed just below anyway. Station mode closes when the inventory is hidden or
            // there is no crafting station, unless the no-cost cheat is on.
            bool away = _smith
                ? Vector3.Distance(p?.transform.position ?? _smithAt, _smithAt) > SmithReach
                : !global::InventoryGui.IsVisible()
                  || (p != null && p.GetCurrentCraftingStation() == null && !p.NoCostCheat());
            if (p == null || UiKit.EscPressed() || away)
            {
                Close();
                return;
            }
            // A null _built skips this wait, so a repair's reset shows on the very next Tick.
            if (_built != null && Time.unscaledTime < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.unscaledTime + 0.25f;
            if (Signature(p) != _built)
            {
                Rebuild();
            }
        }

        /// <summary>
        /// Durability is kept to tenths: 37.46 becomes 375, so smaller changes trigger no rebuild.
        /// Items are told apart by GetHashCode. Smith mode adds gold, and station mode adds the kit
        /// count and each item's Why reason, with "ok" when there is none.
        /// </summary>
        private static string Signature(global::Player p)
        {
            StringBuilder sb = new StringBuilder();
            if (_smith)
            {
                sb.Append("smith").Append(Currency.Gold.Get(p));
                foreach (ItemDrop.ItemData w in DeathSystem.Damaged(p))
                {
                    sb.Append('|').Append(w.GetHashCode()).Append(':')
                      .Append(Mathf.RoundToInt(w.m_durability * 10f));
                }
                return sb.ToString();
            }
            sb.Append(RepairKits.KitCount(p));
            foreach (ItemDrop.ItemData w in RepairKits.Candidates(p))
            {
                sb.Append('|').Append(w.GetHashCode()).Append(':')
                  .Append(Mathf.RoundToInt(w.m_durability * 10f))
                  .Append(RepairKits.Why(p, w) ?? "ok");
            }
            return sb.ToString();
        }

        private static void Rebuild()
        {
            global::Player p = global::Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            _built = Signature(p);
            ItemTooltip.Hide();
            if (_smith)
            {
                RebuildSmith(p);
                return;
            }
            // Blacksmiths get a different subtitle, no blocked-item note and no kit count in the
            // footer.
            bool pro = RepairKits.IsSmith(p);
            _win.SetTitle("Repair", pro
                ? "Pick an item. As a Blacksmith you pay only materials."
                : "Tools: materials only. Other gear: materials + 1 Repair Kit.");
            _win.NewFooter();
            RectTransform content = _win.NewContent();
            var make = UiKit.Box("List", content, 0f, 0f,
                _win.ContentWidth, _win.ContentHeight);
            UiKit.Inset(make);
            ScrollRect sr;
            RectTransform body = UiKit.ScrollView(
                UiKit.Stretch("Inner", make, 8f, 8f, 4f, 8f), out sr);
            Flow f = new Flow(body, 0f, 0f, 6f);

            List<ItemDrop.ItemData> mine = RepairKits.Candidates(p);
            foreach (ItemDrop.ItemData w in mine)
            {
                ItemRow(f, p, w);
            }
            // An empty list still separates damage this station cannot handle from no damage at
            // all.
            if (mine.Count == 0)
            {
                f.Note(DeathSystem.HasWornDamage(p)
                    ? "Nothing worn can be repaired at this station."
                    : "Nothing needs repairing.", 60f);
            }
            else if (!pro && mine.Any(i => RepairKits.Block(p, i) != null))
            {
                // Shown only to non-Blacksmiths, and only when at least one candidate is blocked
                // by RepairKits.Block.
                f.Note("You can't repair this here without the Blacksmithing profession "
                       + "or a Repair Kit.\nLearn Blacksmithing from a profession trainer, "
                       + "carry a Repair Kit, or pay a smith in a camp.", 54f);
            }
            UiKit.SetScrollHeight(body, f.Y);

            // Counts candidates with no Why reason; the Repair all button is enabled and shows
            // this count only when it is above zero.
            int cleared = mine.Count(i => RepairKits.Why(p, i) == null);
            _win.FooterButton("Close", ButtonKind.Secondary, Close);
            _win.FooterButton(cleared > 0
                ? string.Format("Repair all ({0})", cleared) : "Repair all",
                ButtonKind.Primary,
                () =>
                {
                    Action go = () =>
                    {
                        string firstWhy;
                        int n = RepairKits.RepairAll(p, out firstWhy);
                        // For example, n=3 with firstWhy "X" gives "Repaired 3 items. X"; n=0
                        // shows firstWhy or "Nothing to repair" in the Bad colour.
                        string msg = n <= 0
                            ? (firstWhy ?? "Nothing to repair")
                            : string.Format("Repaired {0} item{1}", n, n == 1 ? "" : "s")
                              + (firstWhy != null ? ". " + firstWhy : "");
                        Toast.Show(msg, n <= 0 ? (Color?)Theme.Bad : null, 4f);
                        _built = null;
                    };
                    // PullFirst gets go as a callback; when it returns true, the repair is left to
                    // that callback, otherwise it runs now.
                    if (!RepairKits.PullFirst(p, RepairKits.Candidates(p), go))
                    {
                        go();
                    }
                },
                cleared > 0);
            if (!pro)
            {
                _win.FooterText(string.Format("{0}: {1}",
                    RepairKits.KitName, RepairKits.KitCount(p)));
            }
        }

        /// <summary>The smith's desk: pick what you want back, pay gold. No recipe,
        /// no repair materials, no kit.</summary>
        private static void RebuildSmith(global::Player p)
        {
            // Gold is read once, and each row is checked against the whole purse, not against what
            // remains after earlier rows.
            long purse = Currency.Gold.Get(p);
            _win.SetTitle("Repair", "Pick what the smith repairs. You pay in gold.");
            _win.NewFooter();
            RectTransform content = _win.NewContent();
            var make = UiKit.Box("List", content, 0f, 0f,
                _win.ContentWidth, _win.ContentHeight);
            UiKit.Inset(make);
            ScrollRect sr;
            RectTransform body = UiKit.ScrollView(
                UiKit.Stretch("Inner", make, 8f, 8f, 4f, 8f), out sr);
            Flow f = new Flow(body, 0f, 0f, 6f);

            List<ItemDrop.ItemData> hurt = DeathSystem.RepairOrder(
                DeathSystem.Damaged(p));
            foreach (ItemDrop.ItemData w in hurt)
            {
                int cost = DeathSystem.RepairCost(w);
                // A non-null reason disables this row's Repair button in Row.
                string why = cost > purse ? "Not enough money" : null;
                ItemDrop.ItemData chosen = w;
                Row(f, w,
                    Theme.Tint(Currency.Economy.Format(cost), why == null ? Theme.HexGold : Theme.HexBad),
                    why,
                    () =>
                    {
                        string err = DeathSystem.RepairOne(p, chosen);
                        if (err != null)
                        {
                            Toast.Show(err, Theme.Bad, 3f);
                        }
                        _built = null;
                    });
            }
            if (hurt.Count == 0)
            {
                f.Note("Nothing needs repairing.", 60f);
            }
            UiKit.SetScrollHeight(body, f.Y);

            // The button is enabled whenever anything costs gold; affordability is left to
            // RepairAll, whose returned message is shown in the toast.
            int all = DeathSystem.RepairAllCost(p);
            _win.FooterButton("Close", ButtonKind.Secondary, Close);
            _win.FooterButton(all > 0
                ? "Repair all (" + Currency.Economy.Format(all) + ")" : "Repair all",
                ButtonKind.Primary,
                () =>
                {
                    Toast.Show(DeathSystem.RepairAll(p), null, 6f);
                    _built = null;
                },
                all > 0);
            // The guild bank's button gets a callback that clears _built, so its repairs also
            // refresh the list.
            Guilds.GuildBankClient.AddRepairButton(_win, p, () => _built = null);
            _win.FooterText(Theme.GoldText(purse));
        }

        private static void ItemRow(Flow flow, global::Player p, ItemDrop.ItemData item)
        {
            // With no reason, the cost is shown in gold; otherwise the reason is shown in red,
            // with the cost dimmed in parentheses.
            string why = RepairKits.Why(p, item);
            string cost = RepairKits.CostText(p, item);
            string right = why == null
                ? Theme.Tint(cost, Theme.HexGold)
                : Theme.Tint(why, Theme.HexBad) + Theme.Tint("   (" + cost + ")", Theme.HexDim);
            ItemDrop.ItemData chosen = item;
            Row(flow, item, right, why, () =>
            {
                Action go = () =>
                {
                    string err = RepairKits.Repair(p, chosen, false);
                    if (err != null)
                    {
                        Toast.Show(err, Theme.Bad, 3f);
                    }
                    _built = null;
                };
                // Same deferred pattern as Repair all, for this one item.
                if (!RepairKits.PullFirst(p, new[] { chosen }, go))
                {
                    go();
                }
            });
        }

        private static void Row(Flow flow, ItemDrop.ItemData item, string costText,
                                string why, Action repair)
        {
            RectTransform row = flow.Row(RowH);
            // The tooltip looks the item up through a closure, so it shows the item's state at
            // hover time.
            ItemTooltip.Attach(row.gameObject, () => item);

            UiKit.SlotView tile = UiKit.Slot(row, 40f, item.GetIcon());
            UiKit.PlaceInRow(tile.Root, 6f, 40f, 40f);
            Loot.Rarity rar = Loot.LootRoller.GetRarity(item);
            UiKit.SetRarity(tile, Theme.Rarity(rar), (int)rar);

            // Current durability as a percent.
            float left = 1f - Durability.Missing(item);
            // Floored, so Missing 0.255 leaves 0.745 and shows 74%. At or below CriticalPercent it
            // turns red, at or below WarnPercent it turns to the warning colour, otherwise it is
            // dim.
            int pct = Mathf.FloorToInt(left * 100f);
            string colour = pct <= Durability.CriticalPercent ? Theme.HexBad
                          : pct <= Durability.WarnPercent ? Theme.HexWarn : Theme.HexDim;

            UiKit.RowText(row, Loot.ItemCodec.DisplayName(item), TextStyle.Small,
                54f, 400f, null, false, 18f, 10f);
            UiKit.RowText(row, Theme.Tint(string.Format("{0}%", pct), colour) + "   "
                               + costText, TextStyle.Caption,
                54f, 400f, Theme.TextDim, false, 16f, -10f);
            // Enabled only when no reason blocks the repair; blocked rows use the Secondary style.
            UiKit.RowButton(row, "Repair", 6f, 110f, repair, why == null,
                why == null ? ButtonKind.Primary : ButtonKind.Secondary);
        }
    }
}
