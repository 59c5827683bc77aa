/*
 * Runs a shop window for an NPC that sells wares for Mentor's Marks. Open stores the NPC, opens or
 * reuses the window, asks MentorClient for its state and draws the rows at once. Tick closes the
 * window on Escape, when mentoring is disabled, when the player or NPC is missing, or when they
 * are more than 6 units apart. It also redraws whenever MentorClient.Version differs from the
 * version last drawn. Buying goes through a confirmation dialog that passes only the ware id to
 * MentorClient.Buy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UiKit = ValheimMMO.UI.UiKit;

namespace ValheimMMO.UI
{
    /// <summary>The mentor vendor: an NPC that sells comfort goods for Mentor's Marks.</summary>
    public static class MentorVendorDialog
    {
        private const float Width = 820f;
        private const float Height = 780f;
        private const float ItemRowH = 52f;
        private static UiWindow _win;
        private static Npcs.QuestNpc _npc;
        /// <summary>
        /// Holds the MentorClient.Version used by the last Rebuild and starts at -1 before any
        /// build.
        /// </summary>
        private static int _built = -1;
        /// <summary>
        /// A cached item for each ware id, used for the icon, the name and the tooltip, and kept
        /// between openings.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> Templates
            = new Dictionary<string, ItemDrop.ItemData>();

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(Npcs.QuestNpc npc)
        {
            _npc = npc;
            if (_win == null || !_win.Alive) _win = UiWindow.Create("MentorVendorDialog", Width, Height, Close, true, false);
            _win.Open();
            // The Rebuild below draws the state already cached, and Tick redraws once Version
            // changes.
            Mentor.MentorClient.Request("state", "");
            Rebuild();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close();
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            if (p == null || _npc == null || !Mentor.MentorClient.Enabled || UiKit.EscPressed()
                || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
            {
                Close();
                return;
            }
            if (_built != Mentor.MentorClient.Version) Rebuild();
        }

        private static ItemDrop.ItemData Template(Mentor.MentorRules.Wares w)
        {
            // Only a non-null item is cached, so a ware whose item could not be made, because
            // ObjectDB is not ready or NewItem returned null, is tried again on the next rebuild.
            if (Templates.TryGetValue(w.Id, out var t) && t != null) return t;
            t = ObjectDB.instance != null ? Loot.ItemCodec.NewItem(w.Prefab, w.Count, 1) : null;
            if (t != null) Templates[w.Id] = t;
            return t;
        }

        private static void Rebuild()
        {
            if (_win == null || _npc == null) return;
            _built = Mentor.MentorClient.Version;
            _win.SetTitle(_npc.Def.name, string.IsNullOrEmpty(_npc.Def.title) ? "Mentor's Quartermaster" : _npc.Def.title);
            _win.NewFooter();
            var flow = new Flow(_win.NewContent());
            flow.Header("Comfort for the road", "Mentor's Marks come from helping a lower-level friend through their quests.");
            foreach (var w in Mentor.MentorRules.Stock)
            {
                var item = Template(w);
                // A ware with no item is left out of the list entirely.
                if (item == null) continue;
                // Decided when the row is built, this sets both the price colour and whether Buy
                // is enabled. It is updated only when a Version change causes a rebuild.
                bool can = Mentor.MentorClient.Marks >= w.Price;
                var row = flow.Row(ItemRowH);
                ItemTooltip.Attach(row.gameObject, () => item);
                var slot = UiKit.Slot(row, 40f, item.GetIcon());
                UiKit.PlaceInRow(slot.Root, 6f, 40f, 40f);
                UiKit.SetRarity(slot, Theme.Rarity(Loot.Rarity.Common));
                string label = Localization.instance.Localize(item.m_shared.m_name);
                UiKit.RowText(row, w.Count > 1 ? label + "  " + Theme.Tint("x" + w.Count, Theme.HexDim) : label,
                    TextStyle.Body, 58f, 440f);
                UiKit.RowText(row, Theme.Tint(w.Price + " marks", can ? "#e8c070" : Theme.HexBad), TextStyle.BodyBold,
                    128f, 140f, null, true);
                string id = w.Id;
                UiKit.RowButton(row, "Buy", 10f, 100f, () => Buy(id, w), can);
            }
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            // With EarnedToday 3 and DailyCap 10 this reads "3 of 10 earned today", and it is
            // empty while State is null.
            string earned = Mentor.MentorClient.State != null
                ? "   " + Mentor.MentorClient.State.EarnedToday + " of " + Mentor.MentorClient.State.DailyCap + " earned today" : "";
            _win.FooterText(Theme.Tint(Mentor.MentorClient.Marks + " Mentor's Marks", "#e8c070") + Theme.Tint(earned, Theme.HexDim));
        }

        private static void Buy(string id, Mentor.MentorRules.Wares w)
        {
            ConfirmDialog.Show("Buy", "Buy " + w.Label + " for " + w.Price + " Mentor's Marks? It arrives in your mailbox.",
                "Buy", () => Mentor.MentorClient.Buy(id), false, "Cancel");
        }
    }
}
