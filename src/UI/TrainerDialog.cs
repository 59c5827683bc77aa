/*
 * Shows a profession trainer's window with four tabs for learning, ranking up and unlearning
 * professions, tools and specializations. `Open` creates the window or reuses a live one, asks the
 * server for fishing state, then calls `Rebuild`. Each `Tick` call closes the window if the player
 * walks away or presses Esc, and redraws the Secondary tab when the fishing contest stamp changes.
 * `Rows` turns the current tab into a list of `Row` descriptors carrying learn and unlearn
 * closures. `Rebuild` lays those out as measured cards, and every button callback ends by calling
 * `Rebuild` so the page reflects the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Professions;

namespace ValheimMMO.UI
{
    /// <summary>The trainer's window.</summary>
    public static class TrainerDialog
    {
        const float Width = 720f;
        const float Height = 720f;
        /// <summary>
        /// Minimum card height; a card grows past it when its measured text needs more room.
        /// </summary>
        const float RowH = 104f;
        const float LineGap = 4f;
        /// <summary>
        /// Width held back from the content area for the scroll bar when working out how wide a
        /// card's text may be.
        /// </summary>
        const float ScrollBarW = 24f;
        /// <summary>
        /// `Rebuild` builds the tab strip from `Enum.GetValues`, so this declaration order is the
        /// order of the tabs, and a tab's index maps straight back to its value.
        /// </summary>
        enum Tab { Gathering, Crafting, Secondary, Specialization }

        /// <summary>
        /// Kept between openings and recreated only when null or no longer `Alive`.
        /// </summary>
        static UiWindow _win;
        /// <summary>
        /// Trainer the player is talking to; its name and title head the window, and its distance
        /// from the player decides when `Tick` closes it.
        /// </summary>
        static Npcs.QuestNpc _npc;
        /// <summary>
        /// Static, so reopening any trainer shows the tab last viewed.
        /// </summary>
        static Tab _tab = Tab.Gathering;
        /// <summary>
        /// `Fishing.ContestStateAt` as last seen; `Tick` compares against it to spot new contest
        /// data.
        /// </summary>
        static float _contestAt;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(Npcs.QuestNpc npc)
        {
            _npc = npc;
            // `Close` is handed to the window as its close callback.
            if (_win == null || !_win.Alive) _win = UiWindow.Create("TrainerDialog", Width, Height, Close);
            _win.Open();
            Professions.Fishing.RequestState();
            // Snapshot taken right after the request, so a reply that moves the stamp is caught by
            // `Tick` and redrawn.
            _contestAt = Professions.Fishing.ContestStateAt;
            Rebuild();
        }

        public static void Close()
        {
            // Makes repeated `Close` calls harmless.
            if (!IsOpen) return;
            _win.Close(true);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            // A missing player or trainer, Esc, or a distance above 6 units all close the window.
            if (p == null || _npc == null || UiKit.EscPressed() || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
            {
                Close();
                return;
            }
            // Only the Secondary tab shows fishing data, so only it is redrawn here. The stamp is
            // not refreshed while another tab is open, so the first `Tick` after switching to
            // Secondary may redraw once more.
            if (_tab == Tab.Secondary && Professions.Fishing.ContestStateAt != _contestAt)
            {
                _contestAt = Professions.Fishing.ContestStateAt;
                Rebuild();
            }
        }

        /// <summary>
        /// Shows `msg` as a centre-screen message to the player.
        /// </summary>
        static void Say(Player p, bool ok, string msg) => p.Message(MessageHud.MessageType.Center, msg);

        /// <summary>
        /// View model for one card; `Rebuild` picks the text lines and buttons from `Knows`, `Key`,
        /// `Learn`, `Unlearn` and `Elsewhere`.
        /// </summary>
        sealed class Row
        {
            public string Name;
            public string Description;
            /// <summary>
            /// A non-null `Key` makes a known row "ranked": its rank, cap and Train button come
            /// from `ProfessionRanks`. Tools, specializations, the placeholder and Sailing leave it
            /// null.
            /// </summary>
            public string Key;
            public bool Knows;
            public float Skill;
            /// <summary>
            /// Used only for unranked rows; ranked rows take their cap from `ProfessionRanks.Caps`.
            /// </summary>
            public int Cap = 300;
            /// <summary>An extra line for rows without a profession key (the specializations' recipes).</summary>
            public string Extra;
            /// <summary>Where the thing the row names is taught, for the rows you can't learn here (Sailing).</summary>
            public string Elsewhere;
            /// <summary>
            /// Label shown on a known row that has neither an Unlearn nor a Train button; null
            /// falls back to "Known".
            /// </summary>
            public string KnownLabel;
            public string LearnLabel;
            /// <summary>
            /// False draws the learn button disabled rather than hiding it.
            /// </summary>
            public bool CanLearn = true;
            /// <summary>
            /// Null means no learn button at all, as on the Sailing and placeholder rows.
            /// </summary>
            public Action Learn;
            public Action Unlearn;
        }

        /// <summary>The learn button's label: free when free trade applies, otherwise the price.</summary>
        static string LearnText(Player p, long price) =>
            Professions.FreeTrade.Available(p) ? $"Learn (free)" : $"Learn ({Currency.Economy.Format(price, false)})";

        /// <summary>
        /// Builds the current tab's rows plus the header and footnote texts; every branch assigns
        /// both out values.
        /// </summary>
        static List<Row> Rows(Player p, out string header, out string note)
        {
            List<Row> rows = new List<Row>();
            switch (_tab)
            {
                case Tab.Gathering:
                {
                    List<Professions.GatherProfession> learned = Professions.Gathering.Learned(p);
                    header = $"Primary professions: {Professions.Crafting.PrimaryCount(p)} / {Professions.ProfessionSwitches.PrimaryLimit} known (gathering and crafting together)";
                    note = "Unlearning resets that skill to 0 and drops its specialization. Skill 1 to 300; gray recipes and nodes teach nothing.";
                    foreach (Professions.GatherProfession g in Enum.GetValues(typeof(Professions.GatherProfession)))
                    {
                        // Each closure captures its own per-row copy of the enum value.
                        Professions.GatherProfession captured = g;
                        rows.Add(new Row
                        {
                            Name = g.ToString(),
                            Key = g.ToString(),
                            Description = Professions.Gathering.Description[g],
                            Knows = learned.Contains(g),
                            Skill = Professions.Gathering.Skill(p, g),
                            LearnLabel = LearnText(p, 500L),
                            Learn = () => { Professions.Gathering.Learn(p, captured, out string msg); Say(p, true, msg); },
                            Unlearn = () => Professions.Gathering.Unlearn(p, captured)
                        });
                    }
                    break;
                }
                case Tab.Crafting:
                {
                    List<string> learned = Professions.Crafting.LearnedCrafts(p);
                    header = $"Primary professions: {Professions.Crafting.PrimaryCount(p)} / {Professions.ProfessionSwitches.PrimaryLimit} known (gathering and crafting together)";
                    note = "Crafted gear is Common; your profession raises and reforges gear (carry its tool: buy it here). " +
                        "Alchemy, Enchanting and Engineering are crafting professions too.";
                    foreach (Professions.CraftProfession c in Enum.GetValues(typeof(Professions.CraftProfession)))
                    {
                        Professions.CraftProfession captured = c;
                        rows.Add(new Row
                        {
                            Name = c.ToString(),
                            Key = c.ToString(),
                            Description = Professions.Crafting.Description[c],
                            Knows = learned.Contains(c.ToString()),
                            Skill = Professions.Crafting.Skill(p, c.ToString()),
                            LearnLabel = LearnText(p, 750L),
                            Learn = () => { Professions.Crafting.Learn(p, captured, out string msg); Say(p, true, msg); },
                            Unlearn = () => Professions.Crafting.Unlearn(p, captured)
                        });
                    }
                    // Tool rows follow the crafting professions; with no `Key` and no `Unlearn`, a
                    // known tool shows only its `KnownLabel`.
                    foreach (Professions.ProfessionTools.Tool tool in Professions.ProfessionTools.All)
                    {
                        Professions.ProfessionTools.Tool captured = tool;
                        rows.Add(new Row
                        {
                            Name = tool.Name,
                            Description = tool.About,
                            // A tool isn't a profession you can learn or forget: it's gear, and owning one
                            // already is the only way to have it. That's what the row says.
                            Knows = Loot.Reforge.CountOf(p, tool.Prefab) > 0,
                            KnownLabel = "In your bags",
                            LearnLabel = $"Buy ({Currency.Economy.Format(100)})",
                            Learn = () => { Professions.ProfessionTools.Buy(p, captured, out string msg); Say(p, true, msg); }
                        });
                    }
                    break;
                }
                case Tab.Specialization:
                {
                    header = $"Specializations: from skill {ProfessionData.SpecSkill:0}, one per primary profession";
                    note = $"Choosing costs {Currency.Economy.Format(ProfessionData.SpecPrice)}, changing it {Currency.Economy.Format(ProfessionData.RespecPrice)}. " +
                        "Its recipes are Bind on Pickup: what they make is yours alone.";
                    foreach (ProfessionData.SpecDef def in ProfessionData.Specs)
                    {
                        // Lists only specializations of professions the player knows, so this tab
                        // can come out empty.
                        if (!Professions.Crafting.Knows(p, def.Profession)) continue;
                        ProfessionData.SpecDef captured = def;
                        bool have = Professions.Specializations.Current(p, def.Profession) == def.Id;
                        float skill = Professions.Crafting.Skill(p, def.Profession);
                        long price = Professions.Specializations.PriceFor(p, def.Profession);
                        rows.Add(new Row
                        {
                            Name = $"{def.Name} ({Professions.Crafting.Label(def.Profession)})",
                            Description = def.Description,
                            Knows = have,
                            KnownLabel = "Chosen",
                            Skill = skill,
                            Extra = "Recipes: " + string.Join(", ", Professions.Specializations.RecipesOf(def.Id).Select(r => r.name).ToArray()),
                            LearnLabel = skill >= ProfessionData.SpecSkill ? $"Choose ({Currency.Economy.Format(price)})" : $"Needs skill {ProfessionData.SpecSkill:0}",
                            CanLearn = skill >= ProfessionData.SpecSkill,
                            Learn = () => { Professions.Specializations.Choose(p, captured.Id, out string msg); Say(p, true, msg); }
                        });
                    }
                    // Placeholder with no `Learn` and no `Key`, so it gets no button and no rank
                    // line.
                    if (rows.Count == 0) rows.Add(new Row
                    {
                        Name = "No primary profession yet",
                        Description = "Learn a gathering or crafting profession first.",
                        Knows = false,
                        LearnLabel = "",
                        CanLearn = false
                    });
                    break;
                }
                // Serves the Secondary tab.
                default:
                {
                    header = "Secondary professions: anyone can learn them all (Cooking, First Aid, Fishing)";
                    note = "Feasts and scholar's meals are cooked at the workbench or cauldron; bandages at the workbench, salves at the cauldron.";
                    foreach (Professions.SecondaryProfession s in Enum.GetValues(typeof(Professions.SecondaryProfession)))
                    {
                        Professions.SecondaryProfession captured = s;
                        bool known = Professions.Crafting.Knows(p, s.ToString());
                        rows.Add(new Row
                        {
                            Name = Professions.Crafting.Label(s.ToString()),
                            Key = s.ToString(),
                            Description = Professions.Crafting.SecondaryDescription[s],
                            Knows = known,
                            Skill = Professions.Crafting.Skill(p, s.ToString()),
                            LearnLabel = $"Learn ({Currency.Economy.Format(500L, false)})",
                            Learn = () => { Professions.Crafting.LearnSecondary(p, captured, out string msg); Say(p, true, msg); }
                        });
                    }
                    // Fishing is added by hand after the `SecondaryProfession` values, using its
                    // own `Fishing` API.
                    rows.Add(new Row
                    {
                        Name = "Fishing",
                        Key = "Fishing",
                        Description = Professions.Fishing.Description(),
                        Knows = Professions.Fishing.Knows(p),
                        Skill = Professions.Fishing.Skill(p),
                        LearnLabel = $"Learn ({Currency.Economy.Format(500L, false)})",
                        Learn = () => { Professions.Fishing.Learn(p, out string msg); Say(p, true, msg); }
                    });
                    // Sailing has no `Learn` action; while unknown, `Rebuild` shows `Elsewhere` in
                    // place of a button. Its keyless cap comes from the player's sailing tier.
                    rows.Add(new Row
                    {
                        Name = "Sailing",
                        Knows = Sailing.SailingClient.Knows,
                        Skill = Sailing.SailingClient.Skill(p),
                        Cap = Sailing.SailingCatalog.Cap(Sailing.SailingClient.Tier),
                        Description = "Grows with distance sailed. Faster, sturdier ships and more of the map revealed at sea. " + Sailing.SailingCatalog.HarbourMasterHint(),
                        Elsewhere = "Harbour master"
                    });
                    break;
                }
            }
            return rows;
        }

        /// <summary>How tall the words will be at this width: measured, never guessed.</summary>
        static float MeasureH(Transform parent, string s, TextStyle style, float w)
        {
            Text t = UiKit.MakeText(parent, s ?? "", style);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.rectTransform.pivot = t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0f, 1f);
            t.rectTransform.sizeDelta = new Vector2(Mathf.Max(40f, w), 20f);
            float h = Mathf.Ceil(t.preferredHeight) + 2f;
            // Destroyed at once so the probe never takes part in the card's layout.
            UnityEngine.Object.DestroyImmediate(t.gameObject);
            return Mathf.Max(h, UiKit.SizeOf(style) + 4f);
        }

        /// <summary>
        /// Throws away and redraws the whole page: title, tabs, header, row cards, footnote and
        /// footer. It is called after every action so the cards match the new state.
        /// </summary>
        static void Rebuild()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            _win.SetTitle(_npc.Def.name, string.IsNullOrEmpty(_npc.Def.title) ? "Profession trainer" : _npc.Def.title);

            Tab[] tabs = (Tab[])Enum.GetValues(typeof(Tab));
            // Clicking a tab stores the new tab and redraws.
            _win.SetTabs(Array.ConvertAll(tabs, t => t.ToString()), (int)_tab, i => { _tab = tabs[i]; Rebuild(); });

            RectTransform page = _win.NewContent();
            List<Row> rows = Rows(p, out string header, out string note);
            UiKit.SectionHeader(page, 0f, header);
            // The list fills the page between the 40-unit header band and the 42-unit footnote
            // band.
            RectTransform list = UiKit.ScrollView(UiKit.Stretch("List", page, 0f, 40f, 0f, 42f), out ScrollRect reset);
            // `flow` stacks the cards downward; its final `Y` becomes the scroll height.
            Flow flow = new Flow(list, 0f, 0f, 0f);

            foreach (Row row in rows)
            {
                bool ranked = row.Knows && row.Key != null;
                // Rank is 1-based, so rank 1 reads `Caps[0]`.
                int rank = ranked ? ProfessionRanks.Rank(p, row.Key) : 0;
                float cap = ranked ? ProfessionRanks.Caps[rank - 1] : row.Cap;
                bool keyless = row.Key == null;

                // The player's rank and skill, shown on rows they already know.
                string ownerLine = row.Knows
                    ? "  " + Theme.Tint(ranked
                        ? $"{ProfessionRanks.Label(rank)}  Skill {Mathf.FloorToInt(row.Skill)} / {cap:0}"
                        : $"Skill {Mathf.FloorToInt(row.Skill)} / {row.Cap}", Theme.HexInfo)
                    : "";
                // Known rows get a gold name followed by their rank and skill line.
                string name = Theme.Tint(row.Name, row.Knows ? Theme.HexGold : Theme.HexText) + ownerLine;

                string cost = null;
                Color costColour = Theme.TextMuted;
                // Third line: unknown ranked professions explain the rank ladder, known ranked
                // ones show the next rank's requirement, and keyless rows show `Extra`.
                if (!row.Knows && row.Key != null)
                {
                    cost = $"Apprentice: skill to {ProfessionRanks.Caps[0]:0}. Later ranks are trained here too and need a character level (Journeyman {ProfessionRanks.Levels[1]}, Expert {ProfessionRanks.Levels[2]}, Artisan {ProfessionRanks.Levels[3]}).";
                }
                else if (ranked)
                {
                    string gated = ProfessionRanks.NextLine(p, row.Key);
                    // Turns the line to the warning colour when the next rank is gated by a
                    // character level the player lacks.
                    bool levelShort = gated != null && Progression.ProgressionGuard.LevelOf(p) < ProfessionRanks.NextLevel(p, row.Key);
                    // `NextLine` returns null at the top rank, and that case shows the Artisan
                    // line instead.
                    cost = gated ?? "Artisan: the highest rank.";
                    if (levelShort) costColour = Theme.Warn;
                }
                else if (keyless && row.Extra != null)
                {
                    cost = row.Extra;
                }

                const float btnW = 160f, trainW = 170f;
                // Right-hand space kept for buttons. Ranked rows need 330: Unlearn is 110 wide, x
                // then advances to 136, and Train is 170, ending at 306. Unknown keyless rows with
                // a Learn action need 240 for their 220-wide button; all others use 180.
                float w = ranked ? 330f : (!row.Knows && row.Learn != null && keyless) ? 240f : 180f;
                // With `w` = 180, the text gets the content width minus 220 (24 scroll bar, 16
                // padding, 180 buttons).
                float textW = _win.ContentWidth - ScrollBarW - 16f - w;
                float nameH = MeasureH(list, name, TextStyle.BodyBold, textW);
                float descH = MeasureH(list, row.Description, TextStyle.Caption, textW);
                float costH = cost != null ? MeasureH(list, cost, TextStyle.Caption, textW) : 0f;
                float costY = nameH + LineGap;
                float gateY = costY + descH + LineGap;
                // Lines stack as name, gap, description, gap, cost, plus 16 for the 8-unit top and
                // bottom insets. Example: nameH 24, descH 40, costH 30 gives costY 28, gateY 72,
                // and 72+30+16 = 118, which beats `RowH` 104.
                float rowH = Mathf.Max(RowH, Mathf.Ceil((cost != null ? gateY + costH : costY + descH) + 16f));
                RectTransform card = flow.Row(rowH, accent: row.Knows ? (Color?)Theme.Good : null);

                RectTransform lines = UiKit.Stretch("Text", card, 16f, 8f, w, 8f);
                float textH = rowH - 16f;
                // Each `Fill` takes top and bottom insets, so the bottom inset is the text area's
                // height minus the line's top and its measured height.
                UiKit.Fill(lines, name, TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft, 0f, 0f, 0f, textH - nameH);
                UiKit.Fill(lines, row.Description, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0f, costY, 0f, textH - costY - descH);
                if (cost != null) UiKit.Fill(lines, cost, TextStyle.Caption, costColour, TextAnchor.UpperLeft, 0f, gateY, 0f, textH - gateY - costH);

                // Rows taught elsewhere show where to go and get no buttons.
                if (!row.Knows && row.Elsewhere != null)
                {
                    UiKit.RowText(card, Theme.Tint(row.Elsewhere, Theme.HexDim), TextStyle.BodyBold, 16f, btnW, null, true);
                    continue;
                }
                Row captured = row;
                float x = 16f;
                // Unknown rows get at most a learn button; the button redraws after its action.
                if (!row.Knows)
                {
                    if (row.Learn != null)
                        UiKit.RowButton(card, row.LearnLabel, x, keyless ? 220f : 150f, () => { captured.Learn(); Rebuild(); },
                            row.CanLearn, ButtonKind.Primary);
                    continue;
                }
                // Unlearn asks for confirmation first.
                if (row.Unlearn != null)
                {
                    UiKit.RowButton(card, "Unlearn", x, 110f, () =>
                    {
                        ConfirmDialog.Show($"Unlearn {captured.Name}", "Unlearning resets this skill to 0, drops its rank and any specialization, " +
                            "and frees a primary profession slot. Learning it again starts at skill 1.", "Unlearn",
                            () => { captured.Unlearn(); if (IsOpen) Rebuild(); }, true);
                    }, true, ButtonKind.Danger);
                    x += 120f;
                }
                // `Caps.Length` is the number of ranks, so the Train button appears only below the
                // top rank.
                if (ranked && rank < ProfessionRanks.Caps.Length)
                {
                    // The Train button is disabled when the player's level is below the next
                    // rank's requirement.
                    bool okLevel = Progression.ProgressionGuard.LevelOf(p) >= ProfessionRanks.NextLevel(p, row.Key);
                    UiKit.RowButton(card, $"Train {ProfessionRanks.Label(rank + 1)}", x, trainW, () =>
                    {
                        ProfessionRanks.Train(p, captured.Key, out string msg);
                        Say(p, true, msg);
                        Rebuild();
                    }, okLevel, ButtonKind.Primary);
                }
                else if (row.Unlearn == null)
                {
                    // Reached by known rows with no Unlearn and no further rank: a maxed ranked
                    // row reads "Artisan", the rest show `KnownLabel` or "Known".
                    UiKit.RowText(card, Theme.Tint(ranked ? "Artisan" : (row.KnownLabel ?? "Known"), Theme.HexGood), TextStyle.BodyBold, 24f, 120f);
                }
            }
            // The scroll content is sized to the total height of the stacked cards.
            UiKit.SetScrollHeight(list, flow.Y);

            // A band 38 units tall anchored to the bottom edge and stretched to the full width
            // holds the tab's footnote.
            RectTransform hint = UiKit.Rect("Note", page, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 38f), new Vector2(0.5f, 0f));
            hint.anchorMin = new Vector2(0f, 0f);
            hint.anchorMax = new Vector2(1f, 0f);
            UiKit.Fill(hint, note, TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);

            // The footer is remade on every redraw, so the gold total stays current after a
            // purchase.
            _win.NewFooter();
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            _win.FooterText(Theme.GoldText(Currency.Gold.Get(p)));
        }
    }
}
