/*
 * Shows a window that lists the traders TraderClient reports as dead, with their avenge kill
 * count, offerings and rite for each. The keeper's quest dialog gets a footer button that closes
 * that dialog and calls Open. Open remembers the NPC, hooks TraderClient.Changed, asks for fresh
 * data and redraws, and each later change redraws the whole window. Tick closes the window when
 * the player leaves or presses Esc. Row buttons send offerings and rite joins through
 * TraderClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Npcs.Traders;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The fallen traders the keeper remembers. Lists each of them with what it takes to avenge
    /// them, their offerings (given from what the player carries) and the rite other travellers join.
    /// </summary>
    public static class TraderMemorialDialog
    {
        private const float Width = 640f;
        private const float Height = 600f;

        private static UiWindow _win;
        private static Npcs.QuestNpc _npc;

        public static bool IsOpen => _win != null && _win.IsOpen;

        /// <summary>
        /// The footer button on the keeper's dialog, shown only once a trader has fallen.
        /// </summary>
        public static void AddButton(UiWindow win, Npcs.QuestNpc npc)
        {
            // Only the NPC whose definition id matches the keeper id gets the button, and only
            // once at least one trader has fallen.
            if (npc?.Def == null || npc.Def.id != TraderData.Data.keeper) return;
            int fallen = TraderClient.All.Count(v => !v.Alive);
            if (fallen == 0) return;
            win.FooterButtonLeft($"The fallen traders ({fallen})", ButtonKind.Secondary,
                () => { QuestDialog.Close(); Open(npc); });
        }

        public static void Open(Npcs.QuestNpc npc)
        {
            _npc = npc;
            // Redraw whenever the trader data changes.
            TraderClient.Changed = () => { if (IsOpen) Rebuild(); };
            // Rebuild below draws whatever TraderClient holds now, and the Changed hook set above
            // redraws when that data changes.
            TraderClient.Request();
            // A window that was never built or is no longer alive is created again, with Close as
            // its close callback.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("TraderMemorial", Width, Height, Close);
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
            Player player = Player.m_localPlayer;
            // Closes when the player or NPC is gone, Esc is pressed, or the player is more than 6
            // units from the NPC. This is only checked when Tick runs.
            if (player == null || _npc == null || UiKit.EscPressed()
                || Vector3.Distance(player.transform.position, _npc.transform.position) > 6f)
                Close();
        }

        // ------------------------------------------------------------------
        // Rebuild
        // ------------------------------------------------------------------

        private static void Rebuild()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _win == null) return;

            _win.SetTitle("The fallen traders", _npc.Def.name + " keeps their memory");
            // Each rebuild asks for a new footer and content, so the Goodbye button is added again
            // at the end.
            _win.NewFooter();
            RectTransform content = _win.NewContent();

            ScrollRect sr;
            RectTransform scroll = UiKit.ScrollView(UiKit.Stretch("List", content), out sr);
            var flow = new Flow(scroll, 0f);

            // The list is filtered again from current data, so a redraw after the last fallen
            // trader is handled shows the note instead.
            List<TraderView> fallen = TraderClient.All.Where(v => !v.Alive).ToList();
            if (fallen.Count == 0)
                flow.Note("Every trader walks the roads. May it stay so.", 40f);

            foreach (TraderView tv in fallen)
            {
                flow.Header(tv.Name, Theme.Tint("slain by " + (tv.KillerLabel ?? "the wilds"), Theme.HexBad));
                flow.Text(Theme.Tint(tv.Lore ?? "", Theme.HexDim), TextStyle.Small, null, TextAnchor.UpperLeft, 34f, 6f);

                RectTransform kills = flow.Row(40f, false, null, 6f);
                UiKit.RowText(kills, $"Avenge them: slay {tv.KillsNeed} of {tv.KillerLabel ?? "their killer"}'s kind, anywhere",
                    TextStyle.Body, 10f, 400f);
                UiKit.RowText(kills, Progress(tv.Kills, tv.KillsNeed), TextStyle.BodyBold, 10f, 140f, null, true);

                foreach (TraderOfferingView o in tv.Offerings)
                {
                    RectTransform line = flow.Row(44f, false, null, 6f);
                    int have = TraderClient.Have(player, o.Prefab);
                    UiKit.RowText(line, "Offering: " + o.Label + "  " + Theme.Tint($"(you carry {have})", Theme.HexDim),
                        TextStyle.Body, 10f, 300f);
                    UiKit.RowText(line, Progress(o.Given, o.Need), TextStyle.BodyBold, 130f, 120f, null, true);
                    // These per-row copies are what the button callback captures.
                    TraderOfferingView offering = o;
                    string trader = tv.Id;
                    // Give 10 is enabled only while the player carries some of the item and the
                    // offering is not yet full. A non-null string from Offer is shown as an error
                    // toast.
                    UiKit.RowButton(line, "Give 10", 10f, 110f, () =>
                    {
                        string err = TraderClient.Offer(trader, offering.Prefab, 10);
                        if (err != null) Toast.Show(err, Theme.Bad);
                    }, have > 0 && o.Given < o.Need, ButtonKind.Secondary);
                }

                RectTransform rite = flow.Row(44f, false, null, 6f);
                // The states are checked in order: already joined, then able to join, otherwise
                // still waiting.
                string riteState = tv.RiteDone ? "You have joined the rite."
                    : tv.CanRite ? "The rite: join it, with other travellers"
                    : "The rite waits for the avenging and the offerings";
                UiKit.RowText(rite, riteState, TextStyle.Body, 10f, 300f);
                UiKit.RowText(rite, Progress(tv.Rite, tv.RiteNeed) + " travellers", TextStyle.BodyBold, 130f, 160f, null, true);
                string id = tv.Id;
                // The join button is enabled only while the rite is open to this player and they
                // have not joined yet.
                UiKit.RowButton(rite, "Join the rite", 10f, 110f, () => TraderClient.Rite(id),
                    tv.CanRite && !tv.RiteDone, ButtonKind.Primary);
                flow.Space(8f);
            }

            // The scroll height comes from the flow's final Y, after every row has been placed.
            UiKit.SetScrollHeight(scroll, flow.Y);
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
        }

        /// <summary>
        /// The shown count is capped at the need, so 12 of 10 reads "10 / 10" in the good colour,
        /// and 3 of 10 reads "3 / 10" in the warning colour.
        /// </summary>
        private static string Progress(int have, int need) =>
            Theme.Tint($"{Mathf.Min(have, need)} / {need}", have >= need ? Theme.HexGood : Theme.HexWarn);
    }
}
