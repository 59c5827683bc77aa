using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Another player's gear and level, shown in the same visual language as our own
    /// character menu. Read only: you can see what they wear, you cannot
    /// take anything from it, so it sits beside the other panels instead of taking
    /// their place.
    /// </summary>
    public static class InspectWindow
    {
        private const float Width  = 560f;
        private const float Height = 720f;
        private const float Icon   = 46f;
        private const float RowGap = 6f;

        private static UiWindow _win;
        private static string _who;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }
        public static int ShownPieces { get; private set; }

        public static void Show(Social.Inspect.Result r)
        {
            // The window is reused unless it was never made or has been destroyed.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("Inspect", Width, Height, Close);

            // Tick finds the inspected player again by this name, taking the first player whose
            // name matches.
            _who = r.Name;

            // Name first, then the one line of status under it - the same identity
            // block the roster uses, so a player reads the same wherever they show up.
            string cls = Classes.ClassRegistry.Get(r.ClassId)?.Name ?? "";
            // Trim drops the trailing space when the class is unknown ("Level 5"). The guild part
            // is appended only when there is a guild.
            string status = $"Level {r.Level} {cls}".Trim()
                + (string.IsNullOrEmpty(r.Guild) ? "" : "  ·  Guild " + r.Guild);
            _win.SetTitle(r.Name, status);

            Build(r);
            _win.Open();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            ItemTooltip.Hide();
            _win.Close();
        }

        /// <summary>Closes on Escape, or once the inspected player is gone or out of range.</summary>
        public static void Tick()
        {
            if (!IsOpen) return;
            var me = Player.m_localPlayer;
            var them = me == null ? null : Player.GetAllPlayers().Find(p => p.GetPlayerName() == _who);
            // Closes when the local player is gone, on Escape, when no player has that name, or
            // beyond 40 m.
            if (me == null || UiKit.EscPressed() || them == null || Vector3.Distance(me.transform.position, them.transform.position) > 40f) Close();
        }

        private static void Build(Social.Inspect.Result r)
        {
            var c = _win.NewContent();
            float w = _win.ContentWidth;

            var flow = new Flow(c);

            flow.Header("Item Level");
            // An item level of zero or less shows as "-".
            flow.Text(r.ItemLevel > 0f ? r.ItemLevel.ToString("0.0") : "-", TextStyle.BodyBold, Theme.Rarity(Loot.Rarity.Epic), TextAnchor.MiddleCenter, 36f).fontSize = 28;

            flow.Header("Equipped", r.Gear.Count == 0 ? "nothing" : $"{r.Gear.Count} pieces");

            // The four trinket or ring slots would swallow the window, so the list scrolls
            // rather than the panel growing as tall as a character screen does.
            ScrollRect view;
            // The list takes whatever height is left below the header, never less than 120.
            var list = UiKit.ScrollView(UiKit.Box("List", c, 0f, flow.Y, w, Mathf.Max(120f, _win.ContentHeight - flow.Y)), out view);
            float ry = 0f;
            // Counts only the slots that hold gear, in the order of Social.Inspect.Slots; empty
            // slots are skipped.
            ShownPieces = 0;
            foreach (var slot in Social.Inspect.Slots)
            {
                if (!r.Gear.TryGetValue(slot, out var item)) continue;
                Row(list, w - 22f, ry, slot, item);
                // Each row takes 46 + 6 = 52 of height.
                ry += Icon + RowGap;
                ShownPieces++;
            }
            UiKit.SetScrollHeight(list, ry + 4f);
        }

        private static void Row(RectTransform parent, float width, float y, GearSlot slot, ItemDrop.ItemData item)
        {
            // Items without a rarity are treated as Common.
            var rarity = Loot.LootRoller.HasRarity(item) ? Loot.LootRoller.GetRarity(item) : Loot.Rarity.Common;
            // Common items take the gold text colour instead of the rarity colour.
            var col = rarity == Loot.Rarity.Common ? Theme.GoldBright : Theme.Rarity(rarity);
            var s = UiKit.Slot(parent, Icon, item.GetIcon());
            UiKit.PlaceBox(s.Root, 0f, y, Icon, Icon);
            UiKit.SetRarity(s, col, (int)rarity);
            ItemTooltip.Attach(s.Root.gameObject, () => item);

            var name = UiKit.Fill(UiKit.Box("Name", parent, Icon + 12f, y + 2f, width - Icon - 12f, 24f),
                Localization.instance.Localize(item.m_shared.m_name)
                + (item.m_quality > 1 ? $"  ★{item.m_quality}" : ""), TextStyle.BodyBold, col, TextAnchor.MiddleLeft);
            // Turned on so the name takes the pointer and can carry the tooltip too.
            name.raycastTarget = true;
            ItemTooltip.Attach(name.gameObject, () => item);
            UiKit.Fill(UiKit.Box("Info", parent, Icon + 12f, y + 24f, width - Icon - 12f, 20f),
                $"{SlotName(slot)}  ·  item level {Loot.LootRoller.ItemLevel(item)}", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
        }

        private static string SlotName(GearSlot s)
        {
            switch (s)
            {
                case GearSlot.Ring1:      case GearSlot.Ring2:      return "Ring";
                case GearSlot.Trinket1:   case GearSlot.Trinket2:   return "Trinket";
                case GearSlot.Set1Main:   return "Set 1 main hand";
                case GearSlot.Set1Off:    return "Set 1 off hand";
                case GearSlot.Set2Main:   return "Set 2 main hand";
                case GearSlot.Set2Off:    return "Set 2 off hand";
                case GearSlot.Utility:    return "Utility";
                // Slots without a label of their own show their enum name.
                default: return s.ToString();
            }
        }
    }
}
