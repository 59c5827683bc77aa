/*
 * Shows, for one ship, every upgrade and variant, each with a Fitted mark or a Fit button, plus
 * the player's gold in the footer. Open stores the ship, creates or reuses the window and builds
 * the rows. Tick closes the dialog when the player or ship is gone, Escape is pressed, or the
 * player is more than 14 units away, and rebuilds it when SailingClient.Version changes. Each
 * Rebuild replaces the content and footer and records the version it drew from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Sailing;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The shipwright's desk: what is fitted to this ship and what could be. Fit greys
    /// out on a row that can not be fitted right now.
    /// </summary>
    public static class ShipUpgradeDialog
    {
        private static UiWindow _win;
        private static Ship _ship;
        /// <summary>
        /// -1 matches no version, so Tick repaints until a build has recorded the current one.
        /// </summary>
        private static int _shownVersion = -1;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(Ship ship)
        {
            _ship = ship;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create(nameof(ShipUpgradeDialog), 720f, 600f, Close);
            _win.Open();
            Rebuild();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close(true);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            if (player == null || _ship == null || UiKit.EscPressed()
                || Vector3.Distance(player.transform.position, _ship.transform.position) > 14f)
            { Close(); return; }
            // Repaint when the answer changes, so Fit flips from red to Fitted on its own.
            if (SailingClient.Version != _shownVersion) Rebuild();
        }

        private static void Rebuild()
        {
            var player = Player.m_localPlayer;
            if (player == null || _ship == null) return;
            _shownVersion = SailingClient.Version;

            var znv = _ship.GetComponent<ZNetView>();
            // A ship without a ZNetView gives a null zdo, which is passed on as is to the
            // ShipUpgrades lookups.
            var zdo = znv != null ? znv.GetZDO() : null;
            int tier = SailingCatalog.TierFor(_ship);

            _win.SetTitle(SailingCatalog.ShipName(_ship), "Ship upgrades");

            var body = _win.NewContent();
            string fitted = string.Join(", ", ShipUpgrades.Installed(zdo).ToArray());
            UiKit.SectionHeader(body, 0f, fitted.Length > 0 ? "Fitted: " + fitted : "No upgrades yet");

            var scroll = UiKit.ScrollView(UiKit.Stretch("List", body, 0f, 40f, 0f, 8f), out var view);
            var flow = new Flow(scroll, 0f, 0f, 0f);

            foreach (var def in ShipUpgrades.All)
            {
                // A definition with no variants still gets one row, represented by a null variant.
                var options = def.Variants.Length > 0 ? def.Variants : new[] { (string)null };
                foreach (var v in options)
                {
                    // Figurehead variants are shown by their item name, other variants by their
                    // raw string.
                    string title = v == null ? def.Name : def.Name + ": " + (def.Id == "figurehead" ? ShipUpgrades.ItemName(v) : v);
                    // A plain upgrade counts as fitted when present at all, but a variant row only
                    // when it is the installed variant, so the other variants of a fitted upgrade
                    // keep their Fit button.
                    bool fittedRow = v == null ? ShipUpgrades.Has(zdo, def.Id) : ShipUpgrades.VariantOf(zdo, def.Id) == v;
                    var row = flow.Row(64f, false, null, 6f, fittedRow ? (Color?)Theme.Good : null);
                    var text = UiKit.Stretch("Text", row, 16f, 6f, 190f, 6f);
                    UiKit.Fill(text, Theme.Tint(title, fittedRow ? Theme.HexGold : Theme.HexText), TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft, 0f, 0f, 0f, 30f);
                    UiKit.Fill(text, def.Description + "  " + Theme.Tint(ShipUpgrades.Describe(def.Id, v, tier), Theme.HexInfo),
                        TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0f, 24f, 0f, 0f);

                    if (fittedRow)
                    {
                        UiKit.RowText(row, Theme.Tint("Fitted", Theme.HexGood), TextStyle.BodyBold, 24f, 120f, null, true);
                        continue;
                    }
                    // Fit is enabled only when CanUpgrade returns no reason.
                    string reason = SailingClient.CanUpgrade(player, _ship, def.Id, v);
                    string id = def.Id;
                    string variant = v;
                    UiKit.RowButton(row, "Fit", 16f, 150f, () =>
                    {
                        // The click uses the local player at click time, shows any refusal as a
                        // toast, and rebuilds at once if the window is still open.
                        string why = SailingClient.Upgrade(Player.m_localPlayer, _ship, id, variant, false);
                        if (why != null) Toast.Show(why, Theme.Bad);
                        if (IsOpen) Rebuild();
                    }, reason == null, ButtonKind.Primary);
                }
            }

            // The scroll height is set after all rows are added, so it matches the flow's final
            // height.
            UiKit.SetScrollHeight(scroll, flow.Y);

            _win.NewFooter();
            _win.FooterButton("Close", ButtonKind.Secondary, Close, true);
            _win.FooterText(Theme.GoldText(Currency.Gold.Get(player)));
        }
    }
}
