/*
 * Shows the party leader a window for handing out pending master-loot entries, with one entry at a
 * time behind a pager, a card for each candidate member, and a second tab that lists past
 * hand-outs. Open resets to the Items tab and builds at once. Tick is meant to run each frame: it
 * closes the window when the local player is gone, Esc is pressed or the player no longer leads,
 * and it rebuilds whenever MasterLoot.Version differs from the version last built. Tab clicks and
 * the pager change state, set _built to -1 and call Build again, which asks the window for fresh
 * content and footer.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Party;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The master looter's desk: what is waiting for a name, and who
    /// could use each piece.
    /// </summary>
    public static class MasterLootWindow
    {
        const float Width = 680f;
        const float Height = 640f;
        const float CardH = 58f;

        static UiWindow _win;
        /// <summary>
        /// MasterLoot.Version as of the last Build. Setting it to -1 marks the window stale so the
        /// next check or call rebuilds.
        /// </summary>
        static int _built = -1;
        static int _tab;
        /// <summary>
        /// Position in MasterLoot.Pending of the entry on show. It is only clamped inside Build, so
        /// it may point past the end between builds after the list shrinks.
        /// </summary>
        static int _index;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        /// <summary>The members the item list shows right now.</summary>
        public static int ShownCards { get; private set; }

        /// <summary>
        /// Without an entry the previous _index is kept. An entry that is not pending gives IndexOf
        /// -1, which Max turns into 0.
        /// </summary>
        public static void Open(MasterLoot.Entry entry = null)
        {
            if (UiKit.Canvas == null) return;
            // The window is recreated if it was never made or is no longer Alive. Close is handed
            // over as its close callback.
            if (_win == null || !_win.Alive) _win = UiWindow.Create("MasterLoot", Width, Height, Close);
            if (entry != null) _index = Mathf.Max(0, MasterLoot.Pending.IndexOf(entry));
            _tab = 0;
            _built = -1;
            Build();
            _win.Open();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            ItemTooltip.Hide();
            _win.Close();
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            // Losing leadership closes the desk, because only the leader hands out loot here.
            if (Player.m_localPlayer == null || UiKit.EscPressed() || !PartyManager.IsLeader) { Close(); return; }
            // Rebuilds only on a version change, so an unchanged frame costs only this comparison.
            if (_built != MasterLoot.Version) Build();
        }

        static void Build()
        {
            _built = MasterLoot.Version;
            ItemTooltip.Hide();
            _win.SetTitle("Master Looter", PartyManager.IsRaid
                ? "Raid of " + PartyManager.Members.Count : "Party of " + PartyManager.Members.Count);
            // The tab label carries the pending count. Picking a tab stores it and forces a
            // rebuild.
            _win.SetTabs(new[] { "Items (" + MasterLoot.Pending.Count + ")", "Log" }, _tab, t => { _tab = t; _built = -1; Build(); });

            RectTransform root = _win.NewContent();
            _win.NewFooter();
            if (_tab == 1) { BuildLog(root); return; }

            if (MasterLoot.Pending.Count == 0)
            {
                ShownCards = 0;
                Flow empty = new Flow(root, 0f, 0f, 0f);
                empty.Note("Nothing waits for you to hand out.", 40f);
                return;
            }
            // Keeps the index valid after entries leave the list. For example, with _index 2 and
            // Pending shrunk from 3 to 2, the clamp gives 1.
            _index = Mathf.Clamp(_index, 0, MasterLoot.Pending.Count - 1);
            MasterLoot.Entry entry = MasterLoot.Pending[_index];
            float w = _win.ContentWidth;
            Flow f = new Flow(root, 0f, 0f, 0f);

            // The item you are handing out now.
            RectTransform head = f.Row(56f, false, null, 10f, Theme.Rarity(LootRoller.GetRarity(entry.Item)));
            UiKit.SlotView slot = UiKit.Slot(head, 44f, entry.Item.GetIcon());
            UiKit.PlaceInRow(slot.Root, 8f, 44f, 44f);
            if (LootRoller.HasRarity(entry.Item)) UiKit.SetRarity(slot, Theme.Rarity(LootRoller.GetRarity(entry.Item)), (int)LootRoller.GetRarity(entry.Item));
            ItemTooltip.Attach(head.gameObject, () => entry.Item);
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", head, 62f, 6f, w - 62f - 200f, 24f), ItemCodec.DisplayName(entry.Item), TextStyle.BodyBold, Theme.Rarity(LootRoller.GetRarity(entry.Item))), 4);
            RectTransform sub = UiKit.Box("Sub", head, 62f, 30f, w - 62f - 200f, 20f);
            string weight = ArmorWeights.IsWeighted(entry.Item) && ArmorWeights.Of(entry.Item) != ArmorWeight.None
                ? ArmorWeights.Name(ArmorWeights.Of(entry.Item)) + " armor  ·  " : "";
            // Minutes left are rounded up, so 61 seconds shows "2 min left". An expired entry
            // shows 0 rather than a negative number.
            UiKit.Fill(sub, weight + "item level " + LootRoller.ItemLevel(entry.Item) + "  ·  "
                + ItemRoles.Label(ItemRoles.RoleOf(entry.Item)) + "  ·  "
                + Mathf.CeilToInt(Mathf.Max(0f, entry.ExpiresAt - Time.time) / 60f) + " min left", TextStyle.Caption, Theme.TextDim);
            // The pager callbacks step _index without bounds. The clamp in the next Build keeps it
            // inside the list.
            UiKit.Pager(head, _index, MasterLoot.Pending.Count,
                () => { _index--; _built = -1; Build(); }, () => { _index++; _built = -1; Build(); },
                new Vector2(1f, 0.5f), new Vector2(-96f, 0f));

            // Who gets it
            f.Header("Who gets it", "best fit first");
            // The member list is given at least 160 units of height even when little room is left
            // under the header.
            RectTransform box = UiKit.Box("Members", root, 0f, f.Y, w, Mathf.Max(160f, _win.ContentHeight - f.Y));
            ScrollRect scroll;
            RectTransform list = UiKit.ScrollView(box, out scroll);
            Flow mf = new Flow(list, 0f, 0f, 14f);
            ShownCards = 0;
            // Cards appear in the order Candidates yields them, and ShownCards counts them for
            // outside readers.
            foreach (PartyMember member in MasterLoot.Candidates(entry))
            {
                Card(mf, entry, member, w - 14f);
                ShownCards++;
            }
            // Scroll height follows the flow's final Y plus a 4-unit margin.
            UiKit.SetScrollHeight(list, mf.Y + 4f);

            // Or leave it to a roll.
            Component rollAll = _win.FooterButtonLeft("Let everyone roll", ButtonKind.Secondary, () => MasterLoot.Roll(entry));
            HoverTip.Add((RectTransform)rollAll.transform, "Need / Greed / Pass among the members near the loot, as without a master looter.");
        }

        static void Card(Flow flow, MasterLoot.Entry entry, PartyMember member, float width)
        {
            ClassDef def = ClassRegistry.Get(LegendaryDrops.MemberClass(member));
            // Uses the class colour when the class is known and its hex parses. Otherwise it falls
            // back to the default text colour.
            Color tint = def != null && ColorUtility.TryParseHtmlString(def.ColorHex, out Color c) ? c : Theme.Text;
            string why = MasterLoot.Refusal(entry, member);
            MasterLoot.Hint hint;
            // If no hint has arrived for this member, hint stays null and the card shows
            // "asking...".
            entry.Hints.TryGetValue(member.Key, out hint);
            bool reserved = SoftReserve.Reserves.TryGetValue(member.Key, out List<string> res)
                && res.Any(r => SoftReserve.Matches(r, entry.Item));
            string armorWhy = MasterLoot.ArmorHint(entry.Item, member, out bool heavier);
            // Marks the card whose Give button becomes Primary: no refusal, ArmorHint reports
            // heavier, and either no hint yet or a hint that allows use.
            bool best = why == null && heavier && (hint == null || hint.CanUse);

            RectTransform row = flow.Row(CardH, false, null, 6f, tint);
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", row, 12f, 6f, 240f, 24f),
                PartyManager.DisplayName(member) + (reserved ? "  " + Theme.Tint("soft reserve", Theme.HexGold) : ""), TextStyle.BodyBold, tint), 4);
            RectTransform info = UiKit.Box("Info", row, 12f, 30f, 240f, 20f);
            string role = member.Role != PartyRole.None ? "  ·  " + PartyRoles.Name(member.Role) : "";
            // Groups are stored from zero but shown from one.
            string grp = PartyManager.IsRaid ? "  ·  group " + (member.Group + 1) : "";
            UiKit.OneLine(UiKit.Fill(info, (def?.Name ?? "No class") + role + grp, TextStyle.Caption, Theme.TextDim), 4);

            RectTransform status = UiKit.Box("Hints", row, 260f, 6f, width - 260f - 110f, 46f);
            // A missing hint is checked before simulated members. Scores above 0.05 count as
            // upgrades, scores below -0.05 as no upgrade, and anything between, such as 0.03, as a
            // sidegrade.
            string usage = hint == null ? Theme.Tint("asking...", Theme.HexDim) : member.Simulated ? Theme.Tint("simulated", Theme.HexDim)
                : hint.Score > 0.05f ? Theme.Tint("upgrade +" + hint.Score.ToString("0.0"), Theme.HexGood)
                    + (hint.WornLevel > 0 ? Theme.Tint("  (wears item level " + hint.WornLevel + ")", Theme.HexDim) : Theme.Tint("  (slot empty)", Theme.HexDim))
                : hint.Score < -0.05f ? Theme.Tint("no upgrade (" + hint.Score.ToString("0.0") + ")", Theme.HexDim) : Theme.Tint("sidegrade", Theme.HexDim);
            // The first line shows only the strongest reason, in this order: a refusal, then the
            // armor hint (plain colour if heavier, bad colour otherwise), then a class mismatch,
            // and otherwise "any class".
            Text lines = UiKit.Fill(status,
                (why != null ? Theme.Tint("can't take it: " + why, Theme.HexBad)
                    : armorWhy != null ? Theme.Tint(armorWhy, heavier ? Theme.HexText : Theme.HexBad)
                    : hint != null && !hint.CanUse ? Theme.Tint("not for their class", Theme.HexWarn)
                    : Theme.Tint("any class", Theme.HexDim))
                + "\n" + usage, TextStyle.Small, Theme.Text);
            // Needed so the colour markup from Theme.Tint is drawn instead of shown as text.
            lines.supportRichText = true;

            // Give is enabled only when the member can take the item.
            UiKit.RowButton(row, "Give", 10f, 90f, () => MasterLoot.Assign(entry, member),
                why == null, best ? ButtonKind.Primary : ButtonKind.Secondary);
        }

        static void BuildLog(RectTransform root)
        {
            float w = _win.ContentWidth;
            Flow head = new Flow(root, 0f, 0f, 0f);
            // The count appears beside the header only when the log is not empty.
            head.Header("Loot log", MasterLoot.Log.Count > 0 ? MasterLoot.Log.Count + "" : null);
            if (MasterLoot.Log.Count == 0) { head.Note("Nothing handed out yet.", 40f); return; }
            RectTransform box = UiKit.Box("Log", root, 0f, head.Y, w, Mathf.Max(160f, _win.ContentHeight - head.Y));
            ScrollRect scroll;
            RectTransform list = UiKit.ScrollView(box, out scroll);
            Flow f = new Flow(list, 0f, 0f, 14f);
            // Walks a reversed sequence of the log so the newest hand-out appears first.
            foreach (MasterLoot.Given g in MasterLoot.Log.AsEnumerable().Reverse())
            {
                RectTransform line = f.Row(34f, false, null, 4f, Theme.Rarity(g.Rarity));
                // Age is rounded to whole minutes, so anything under half a minute reads "just
                // now". Max guards against a negative age.
                int mins = Mathf.Max(0, Mathf.RoundToInt((Time.time - g.At) / 60f));
                UiKit.OneLine(UiKit.Fill(UiKit.Box("Line", line, 12f, 0f, w - 40f, 34f),
                    Theme.Tint(g.Item, "#" + ColorUtility.ToHtmlStringRGB(Theme.Rarity(g.Rarity))) + "  " + Theme.Tint("->", Theme.HexDim) + "  " + g.To
                    + "  " + Theme.Tint("(" + g.How + ", " + (mins == 0 ? "just now" : mins + " min ago") + ")", Theme.HexDim),
                    TextStyle.Small, Theme.Text), 4);
            }
            UiKit.SetScrollHeight(list, f.Y + 4f);
        }
    }
}
