/*
 * Open records the ferryman, creates the window if it is missing and fills it at once. Tick shuts
 * the window when the player walks more than 6 units from him, presses Esc, starts a ride, or the
 * player or ferryman is gone; otherwise it rebuilds every 1.5 seconds so fares, party size and
 * gold stay current. Rebuild turns each offer from OffersAt into a row, and its buttons call Go,
 * which closes the window only when boarding succeeds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.Npcs;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    /// <summary>
    /// A ferryman's own window. Each landing near him gets a row: where the crossing leads, what one ride costs, and a sail alone / with the party button under a party, where whoever sails with the party pays for everyone aboard.
    /// </summary>
    public static class FerryDialog
    {
        const float Width = 640f, Height = 520f, RowH = 76f;
        static UiWindow _win;
        /// <summary>
        /// Set by Open and read by Tick and Rebuild; if it is null, Tick closes the window and
        /// Rebuild does nothing.
        /// </summary>
        static QuestNpc _npc;
        static float _nextBuild;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public class Offer
        {
            public Crossing Crossing;
            /// <summary>
            /// Index of the landing the rider boards from, 0 or 1; the crossing's other landing, 1
            /// - End, is where the boat goes.
            /// </summary>
            public int End;
        }

        public static List<Offer> OffersAt(Vector3 at)
        {
            var offers = new List<Offer>();
            foreach (var c in Ferries.All())
            {
                if (!Ferries.Runs(c))
                {
                    continue;
                }

                // Each end is tested on its own, so a crossing with both landings within reach of
                // the ferryman yields two offers.
                for (int end = 0; end < 2; end++)
                {
                    // The distance is measured on the ground plane only, so height is ignored; a
                    // landing must be under 40 units away.
                    if (Utils.DistanceXZ(c.Land(end), at) < 40)
                    {
                        offers.Add(new Offer { Crossing = c, End = end });
                    }
                }
            }

            return offers;
        }

        public static void Open(QuestNpc npc)
        {
            _npc = npc;
            // A window that has been destroyed is replaced, not reused.
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("FerryDialog", Width, Height, Close);
            }

            _win.Open();
            Rebuild();
        }

        public static void Close()
        {
            if (IsOpen)
            {
                _win.Close();
            }
        }

        public static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            var p = Player.m_localPlayer;
            if (p == null || _npc == null || UiKit.EscPressed() || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f || FerryRide.Active != null)
            {
                Close();
                return;
            }

            // The periodic rebuild keeps the rows current while the window stays open.
            if (Time.time > _nextBuild)
            {
                Rebuild();
            }
        }

        static void Rebuild()
        {
            var p = Player.m_localPlayer;
            if (p == null || _npc == null)
            {
                return;
            }

            // The next rebuild time is set before building, so even an opening rebuild holds off
            // the next one for 1.5 seconds.
            _nextBuild = Time.time + 1.5f;
            _win.SetTitle(_npc.Def.name, "Ferryman");
            var content = _win.NewContent();
            var offers = OffersAt(_npc.transform.position);

            UiKit.SectionHeader(content, 0, "Crossings");
            var scroll = UiKit.ScrollView(UiKit.Stretch("List", content, 0f, 40f, 0f, 36f), out var list);
            var flow = new Flow(scroll, 0f, 0f);
            var found = Camps.Discovered(p);

            foreach (var offer in offers)
            {
                var c = offer.Crossing;
                var there = c.CampId(1 - offer.End);
                var camp = Camps.Get(there);

                // && binds tighter than ||, so a road crossing counts as known even when its far
                // camp is undiscovered or missing.
                bool known = c.Road || found.Contains(there) && camp != null;
                int group = FerryClient.Riders(out var unseen, c.Land(offer.End));
                long fareEach = Ferries.Fare(c);
                // With a fare of 50 and three riders at this landing, the party pays 150.
                long fareAll = fareEach * group;
                // A null refusal means boarding is allowed.
                string refusal = known ? FerryClient.Refusal(p, c, offer.End, fareEach) : "You haven't found the way there yet";
                bool canGo = known && refusal == null;
                // The party button needs gold for everyone: holding 120 against a 150 party fare
                // disables it, while sailing alone can still be allowed.
                bool canGroup = canGo && group > 1 && Gold.Get(p) >= fareAll;

                var row = flow.Row(RowH, false, null, 6f, canGo ? (Color?)Theme.Gold : null);
                // A road names its camp only when that camp exists and has been discovered.
                string dest = c.Road ? camp != null && found.Contains(there) ? "The road toward " + camp.Name : "The road on, across the water" : known ? camp.Name : "A place you haven't found";

                UiKit.RowText(row, dest, TextStyle.BodyBold, 18f, 200f, known ? Theme.Text : Theme.TextMuted, false, 24f, 11f);
                // Time is length over ferry speed, with 12 when no speed is set and never below 1:
                // a 360-unit crossing at 12 reads about 30 s.
                string why = !known ? "Walk there first, then the ferry knows the way"
                           : refusal != null ? refusal
                           : group > 1 ? $"About {Mathf.RoundToInt(c.Length / Mathf.Max(1f, Ferries.Speed?.Value ?? 12f))} s by water, {Economy.Format(fareEach)} a rider" + (unseen != null ? ", " + unseen + " not here" : "")
                           : $"About {Mathf.RoundToInt(c.Length / Mathf.Max(1f, Ferries.Speed?.Value ?? 12f))} s by water";

                UiKit.RowText(row, why, TextStyle.Caption, 18f, 200f, canGo ? Theme.TextDim : Theme.TextMuted, false, 20f, -13f);

                var chosen = offer;
                string soloText = $"Sail alone ({Economy.Format(fareEach)})";
                // An unknown crossing gets no button at all, only its explanation.
                if (known && group > 1)
                {
                    UiKit.RowButton(row, soloText, 12f, 150f, () => Go(p, chosen, 1, false), canGo, ButtonKind.Secondary);
                    UiKit.RowButton(row, $"Sail with the party ({group} here) ({Economy.Format(fareAll)})", 170f, 220f, () => Go(p, chosen, group, true), canGroup);
                }
                else if (known)
                {
                    UiKit.RowButton(row, soloText, 12f, 200f, () => Go(p, chosen, 1, false), canGo);
                }
            }

            if (offers.Count == 0)
            {
                UiKit.RowText(flow.Row(RowH), "No boat leaves from here today", TextStyle.BodyBold, 18f, 440f, Theme.TextMuted);
            }

            // The scroll area's height comes from how far the rows reached, so it is set after
            // every row is added.
            UiKit.SetScrollHeight(scroll, flow.Y);

            var note = UiKit.Rect("Note", content, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 28f), new Vector2(0.5f, 0f));
            note.anchorMin = new Vector2(0f, 0f);
            note.anchorMax = new Vector2(1f, 0f);
            UiKit.Fill(note, "A slow, safe way across the water. In a party, whoever sails with the party pays for everyone aboard.", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);

            _win.NewFooter();
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            _win.FooterText(Theme.GoldText(Gold.Get(p)));
        }

        /// <summary>
        /// Solo rides pass one rider and false; party rides pass the headcount and true.
        /// </summary>
        static void Go(Player p, Offer o, int riders, bool group)
        {
            // The dialog closes once the rider is aboard.
            if (FerryClient.Board(p, o.Crossing, o.End, riders, group))
            {
                Close();
            }
        }
    }
}
