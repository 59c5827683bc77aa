/*
 * Builds the Pets page of the hero window as a zone-grouped collection grid, and supplies the
 * hover text for each pet. Build gathers pets into groups: zones by tier, then saga keepsakes,
 * then the special shelves. Unless show-all is on, it drops groups the player has not reached and
 * records the page totals it shows. It then draws a category rail, the summoned-pet bar and a
 * scrolling icon grid. IconFor and Tooltip both use Hidden and IsVeiled, so a locked pet shows no
 * name, icon or bonus anywhere on the page.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Pets;
using ValheimMMO.Progression;

namespace ValheimMMO.UI {
    // The Pets page: every pet you can collect, arranged like a bestiary. Owned pets
    // are lit, the active one gold, and hovering a locked slot tells you how to earn
    // it.
    public static class PetsPanel {
        /// <summary>
        /// Side length of one square slot; the column count and row spacing in Build both use Icon
        /// plus Gap.
        /// </summary>
        private const float Icon = 56f;
        private const float Gap = 8f;
        private const string NeutralIcon = "Coins"; // veiled slots, until a pet is seen

        // How many pets the page is counting toward its total right now. Shown on the
        // nav, so the total follows the show-all setting.
        public static int ShownCollected { get; private set; }
        public static int ShownTotal { get; private set; }

        // Anything that changes a slot's look or falls off the page when the filter flips.
        public static string Signature() => $"{PetClient.Version}|{PetClient.Ready}|{PetClient.Active}|{PetClient.Owned.Count}";

        // Collection pets are grouped by the zone they come from; saga keepsakes and
        // special pets get their own shelves.
        private sealed class Group {
            /// <summary>
            /// The key is "z" followed by the tier for zone groups, which lets the page filter
            /// parse the tier back out; the other keys are fixed words.
            /// </summary>
            public string key, title, blurb;
            public List<PetDef> pets;
            public int total;
            /// <summary>
            /// A nonzero total overrides the list size, so a shelf can count pets it does not list.
            /// </summary>
            public int Total => total > 0 ? total : pets.Count;
        }

        public static void Build(RectTransform root, Flow flow, float width) {
            var all = PetCatalog.Available;
            // Only catalogue pets marked available count here, and this figure is shown whatever
            // the filter later hides.
            int collected = all.Count(d => PetClient.Owns(d.Id));
            ShownCollected = collected;
            var groups = new List<Group>();
            foreach (var zone in all.GroupBy(d => d.Tier).OrderBy(g => g.Key)) {
                // Pets you can identify come first, sorted by name; veiled ones go last and all
                // sort on an empty key, so no hidden name can be guessed from their order.
                var inZone = zone.OrderBy(d => IsVeiled(d) ? 1 : 0).ThenBy(d => IsVeiled(d) ? "" : PetCatalog.Name(d)).ToList();
                // The zone blurb uses the first pet that is not earned, or the first pet if every
                // one is earned.
                var find = inZone.FirstOrDefault(d => !d.Earned) ?? inZone[0];
                bool reveal = Seen.ShowAll || Seen.ZoneNamed(Player.m_localPlayer, PetCatalog.ZoneName(zone.Key));
                groups.Add(new Group { key = "z" + zone.Key, title = reveal ? PetCatalog.ZoneName(zone.Key) : "Unexplored",
                    blurb = PetCatalog.BonusText(find), pets = inZone });
            }
            // Only owned keepsakes are listed, but the total is the full reward count; with 2 of 5
            // owned the shelf reads 2 / 5.
            var saga = PetCatalog.Rewards.Where(d => PetClient.Owns(d.Id)).ToList();
            // The shelf is added only when at least one keepsake is owned.
            if (saga.Count > 0) groups.Add(new Group { key = "saga", title = "Saga keepsakes", pets = saga, total = PetCatalog.Rewards.Count });

            Special(groups, "boss", "Boss pets", "Rare: a drop when the boss dies while you hold its daily or weekly quest", PetCatalog.BossPets);
            Special(groups, "endgame", "Endgame pets", "Very rare: endgame raids' last bosses and the last zone bosses", PetCatalog.EndgamePets);
            Special(groups, "dvergr", "Dvergr", "Rare: dungeons, world events and world bosses of the Mistlands, Ashlands and Deep North", PetCatalog.DvergrPets, hiddenTitle: "Far lands");
            Special(groups, "super", "Super rare", "A miniature of you, in your own gear", PetCatalog.Specials.Where(d => d.Source == PetSource.MiniMe));

            // Counts Total rather than listed pets, so a keepsake shelf would add its full reward
            // count.
            int hidden = 0; // pets of groups left off the page
            if (!Seen.ShowAll) {
                var kept = new List<Group>();
                foreach (var g in groups) {
                    bool ownsAny = g.pets.Any(d => PetClient.Owns(d.Id));
                    // Parses the tier back out of the key; for example "z3" gives tier 3.
                    bool reached = g.key.StartsWith("z") && Seen.TierOpen(Player.m_localPlayer, int.Parse(g.key.Substring(1)));
                    // The saga shelf always stays, because it exists only when something in it is
                    // owned.
                    if (ownsAny || reached || g.key == "saga") kept.Add(g);
                    else hidden += g.Total;
                }
                groups = kept;
            }
            // Summed after filtering, so this matches the nav total that ShownTotal feeds.
            int total = groups.Sum(g => g.Total);
            ShownTotal = total; // the page total
            flow.Header("Pets", $"{collected} / {total} collected" + (hidden > 0 ? $"  (+{hidden} hidden)" : ""));
            // A stored active id that is no longer owned is treated as nothing summoned.
            var active = PetClient.Owns(PetClient.Active) ? PetCatalog.Get(PetClient.Active) : null;
            string how = "Tame a creature by feeding it from your hand: walk up to it calmly, unseen, and press Use with its food in your bags. Keep feeding it while it is calm and it joins your collection as a miniature pet (the creature itself is gone: no loot, no XP). Click a pet to summon it; only the pet that is out gives its small bonus.";
            if (!PetClient.Ready) flow.Intro(Theme.Tint("Loading your pets...", Theme.HexDim), gap: 6f);
            else flow.Intro("Tame creatures by hand-feeding them; click a pet to summon it.", full: how, gap: 6f);

            var bar = flow.Strip(40f, Gap);
            string label = active != null
                ? $"Summoned: {Theme.Tint(PetCatalog.Name(active), Theme.HexGold)}  {Theme.Tint(PetCatalog.BonusText(active), Theme.HexGood)}"
                : Theme.Tint("No pet summoned.", Theme.HexDim);
            // Leaves 190 units at the right for the 170-wide Dismiss button.
            UiKit.RowText(bar, label, TextStyle.Body, 0f, width - 190f);
            // Summoning the empty id dismisses the current pet.
            if (active != null) UiKit.RowButton(bar, "Dismiss", 0f, 170f, () => PetClient.Summon(""), kind: ButtonKind.Secondary);

            var railEntries = groups.Select(g => new CategoryRail.Entry(g.key, g.title,
                $"{g.pets.Count(d => PetClient.Owns(d.Id))}/{g.Total}")).ToList();
            float railTop = flow.Y;
            // The rail fills the space from the current flow position to the bottom of the
            // content, but is never shorter than 120.
            RectTransform host = UiKit.Box("RailHost", root, 0f, railTop, 200f, Mathf.Max(120f, HeroWindow.ContentHeight - railTop));
            CategoryRail.Build(host, host.sizeDelta.y, HeroWindow.Page.Collection, railEntries,
                $"{collected}/{total}", () => DiscoveryPanel.Refresh());
            // An empty result means no single group is picked, and the grid then shows every
            // group.
            string pickedGroup = CategoryRail.Picked(HeroWindow.Page.Collection, railEntries);

            const float railWidth = 200f, railGap = 18f;
            float gridX = railWidth + railGap;
            float paneW = width - gridX;
            RectTransform pane = UiKit.ScrollView(UiKit.Box("Grid", root, gridX, flow.Y, paneW, Mathf.Max(120f, HeroWindow.ContentHeight - flow.Y)), out ScrollRect _);
            float avail = paneW - 22f;
            // n icons need n*Icon + (n-1)*Gap, so n = floor((avail+Gap)/(Icon+Gap)); a 500-wide
            // pane gives avail 478 and floor(486/64) = 7 columns, with at least 1.
            int cols = Mathf.Max(1, Mathf.FloorToInt((avail + Gap) / (Icon + Gap)));
            var grid = new Flow(pane, 0f, 0f, 8f);
            foreach (var g in groups) {
                if (pickedGroup.Length > 0 && g.key != pickedGroup) continue;
                int owned = g.pets.Count(d => PetClient.Owns(d.Id));
                grid.Header(g.title, $"{owned} / {g.Total} collected" + (string.IsNullOrEmpty(g.blurb) ? "" : "  ·  " + g.blurb));
                for (int i = 0; i < g.pets.Count; i++) {
                    int c = i % cols, r = i / cols;
                    // Icons are placed by absolute position under the current header, not added to
                    // the flow, so the flow is moved on by hand below.
                    IconFor(pane, g.pets[i], c * (Icon + Gap), grid.Y + r * (Icon + Gap));
                }
                // Rows are rounded up; 10 pets in 7 columns take 2 rows, or 2*64+6 = 134.
                grid.Space(Mathf.CeilToInt((float)g.pets.Count / cols) * (Icon + Gap) + 6f);
            }
            // The scroll content height comes from where the flow ended, plus a small margin.
            UiKit.SetScrollHeight(pane, grid.Y + 8f);
        }

        /// <summary>
        /// Adds one special shelf, keeping only those defs that are also in the available specials.
        /// </summary>
        private static void Special(List<Group> groups, string key, string title, string blurb, IEnumerable<PetDef> defs, string hiddenTitle = null) {
            var shelf = defs.Where(d => PetCatalog.AvailableSpecials.Contains(d)).ToList();
            if (shelf.Count == 0) return; // special content that is switched off does not show up
            int owned = shelf.Count(d => PetClient.Owns(d.Id));
            if (!Seen.ShowAll) {
                // With show-all off, the fixed blurb is swapped for the hint text of the first pet
                // on the shelf.
                blurb = PetCatalog.HintText(shelf[0]);
                // The hidden title is used only while none of the shelf is owned.
                if (hiddenTitle != null && owned == 0) title = hiddenTitle;
            }
            groups.Add(new Group { key = key, title = title, blurb = blurb, pets = shelf });
        }

        private static void IconFor(RectTransform parent, PetDef def, float x, float y) {
            bool owned = PetClient.Owns(def.Id);
            bool active = owned && PetClient.Active == def.Id;
            // Veiled pets all get the same neutral icon, so the item icon cannot reveal which
            // creature it is.
            string icon = IsVeiled(def) ? NeutralIcon : PetCatalog.IconPrefab(def); // never leak a preview of what is hidden
            var slot = UiKit.Slot(parent, Icon, UiKit.ItemIcon(icon));
            UiKit.PlaceBox(slot.Root, x, y, Icon, Icon);
            // The order matters: summoned outranks owned, and both outrank the dimming of locked
            // slots.
            if (active) UiKit.SetRarity(slot, Theme.GoldBright, 2);
            else if (owned) UiKit.SetRarity(slot, Theme.Good, 1);
            else if (slot.Icon != null && Hidden(def)) slot.Icon.color = new Color(0f, 0f, 0f, 0.55f);
            else if (slot.Icon != null) slot.Icon.color = IsVeiled(def) ? new Color(0f, 0f, 0f, 0.55f) : new Color(0.55f, 0.55f, 0.55f, 0.32f);
            if (active) slot.Key.text = Theme.Tint("out", Theme.HexGold);
            else if (IsVeiled(def)) slot.Key.text = Theme.Tint("?", Theme.HexDim);

            // The tooltip is passed as a function rather than a finished string.
            string detail() => Tooltip(def);
            ItemTooltip.AttachText(slot.Root.gameObject, detail);
            // Only owned pets become clickable.
            if (!owned) return;
            var btn = slot.Root.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            string id = def.Id;
            // Clicking the pet that is already out summons the empty id, which dismisses it; any
            // other owned pet is summoned instead.
            btn.onClick.AddListener(() => PetClient.Summon(PetClient.Active == id ? "" : id));
        }

        // Earned pets you do not own stay hidden unless everything is shown.
        public static bool Hidden(PetDef def) => def.Earned && !Seen.ShowAll && !PetClient.Owns(def.Id);

        // Locked and should be shown as a mystery: a hidden pet, or a creature you do
        // not own and have not seen yet. This is what keeps names and bonuses hidden.
        public static bool IsVeiled(PetDef def) => Hidden(def) || (!def.Earned && !Seen.ShowAll && !PetClient.Owns(def.Id)
                                             && !Seen.Creature(Player.m_localPlayer, def.Id));

        // Whether the boss behind this pet has been seen; a missing prefab counts as unseen.
        private static bool BossSeen(PetDef def) {
            // Without a scene or a matching prefab there is no boss name to check, so the pet
            // counts as unseen.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Creature) : null;
            var ch = prefab != null ? prefab.GetComponent<Character>() : null;
            return ch != null && Seen.Boss(Player.m_localPlayer, ch.m_name);
        }

        /// <summary>
        /// Only Boss, Endgame and Dvergr get their own labels; any other source reads "Super rare".
        /// </summary>
        private static string SpecialLabel(PetDef def) => def.Source switch {
            PetSource.Boss => "Boss pet",
            PetSource.Endgame => "Endgame pet",
            PetSource.Dvergr => "Dvergr · " + PetCatalog.ZoneName(def.Tier),
            _ => "Super rare",
        };

        public static string Tooltip(PetDef def) {
            // This is checked before IsVeiled, because every hidden pet is also veiled and would
            // otherwise get the creature text.
            if (Hidden(def)) {
                string detail = PetCatalog.HintText(def);
                // Once the boss has been seen, a boss pet names its boss.
                if (def.Source == PetSource.Boss && BossSeen(def)) detail = "A rare reward from " + def.BossName + "'s quest";
                return string.Join("\n", new[] { "<b>???</b>", Theme.Tint(detail, Theme.HexDim) });
            }
            if (IsVeiled(def)) {
                string zone = PetCatalog.ZoneName(def.Tier);
                bool revealed = Seen.ZoneNamed(Player.m_localPlayer, zone);
                return string.Join("\n", new[] { "<b>???</b>",
                    Theme.Tint(revealed && Seen.TierOpen(Player.m_localPlayer, def.Tier)
                        ? "Lives in the " + zone + "."
                        : "Lives in lands you haven't explored yet.", Theme.HexDim),
                    Theme.Tint("Not seen yet. Find it in the wild, then tame it.", Theme.HexMuted),
                });
            }
            bool owned = PetClient.Owns(def.Id);
            string name = PetCatalog.Name(def);
            var list = new List<string> {
                "<b>" + name + "</b>",
                Theme.Tint((def.Special ? SpecialLabel(def) : PetCatalog.ZoneName(def.Tier)) + (def.Flying ? " · flies" : ""), Theme.HexDim),
                Theme.Tint(def.Source == PetSource.MiniMe ? PetCatalog.BonusText(def) : "While summoned: " + PetCatalog.BonusText(def), Theme.HexGood),
            };
            // Owned pets get summon or dismiss instructions, including the chat command form that
            // uses the pet's name.
            if (owned) list.Add(PetClient.Active == def.Id ? Theme.Tint("Summoned. Click to put it away.", Theme.HexGold) : "Click to summon (or /pet " + name + ").");
            else if (def.Earned) list.Add(Theme.Tint(PetCatalog.SourceText(def), Theme.HexGold));
            else {
                list.Add(Theme.Tint("Not tamed yet.", Theme.HexMuted));
                // Lists at most the first four foods, by item name.
                list.Add("Eats: " + string.Join(", ", PetCatalog.Foods(def).Take(4).Select(PetCatalog.ItemName).ToArray()));
            }
            return string.Join("\n", list.ToArray());
        }
    }
}
