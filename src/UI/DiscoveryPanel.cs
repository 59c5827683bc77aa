/*
 * Draws the discovery book's Collection page inside HeroWindow. It has Gear, Pets and Mounts tabs,
 * plus a Cosmetics tab when the realm feature is on. Tick runs while the page is open and rebuilds
 * only when a signature string of the state the current tab depends on differs from _built, so
 * setting _built to null forces a rebuild on the next Tick. The Gear tab lists each loot tier's
 * gear, with a CategoryRail of tiers beside a scrolling grid of icons; the other tabs hand the
 * built content to their own panels. Tab changes and opening are paired with
 * CosmeticsPanel.OnEnter and OnLeave calls. DualSpecDialog checks spec state and gold before
 * showing a confirmation that unlocks a second specialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Cosmetics;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.World;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The discovery book. It displays the player's own discoveries.
    /// </summary>
    public static class DiscoveryPanel
    {
        /// <summary>
        /// Edge length of one icon slot and the spacing between slots, in pixels; the grid math in
        /// Build uses the same 46 and 6 as literals.
        /// </summary>
        const float Icon = 46f;
        const float Gap = 6f;
        public static bool IsOpen => HeroWindow.Showing(HeroWindow.Page.Collection);
        /// <summary>
        /// Signature of the last build; null marks the page stale so Tick rebuilds it.
        /// </summary>
        static string _built;
        /// <summary>
        /// Counts from the last Gear build, taken over open tiers only; building another tab leaves
        /// them as they were.
        /// </summary>
        public static int ShownDiscovered { get; private set; }
        public static int ShownTotal { get; private set; }
        public static View Current { get; private set; } = View.Gear;
        /// <summary>True only on the Pets tab.</summary>
        public static bool ShowPets => Current == View.Pets;

        /// <summary>
        /// On a real tab change this clears the rail pick and, if the page is open, calls Cosmetics
        /// leave before switching and enter after it; every call marks the page stale.
        /// </summary>
        public static void SetView(View v)
        {
            if (v != Current)
            {
                // An empty category means no rail pick, so the new tab starts unfiltered instead
                // of keeping a key from the old tab.
                HeroWindow.SetCategory(HeroWindow.Page.Collection, "");
                bool open = IsOpen;
                if (open && Current == View.Cosmetics) CosmeticsPanel.OnLeave();
                Current = v;
                if (open && v == View.Cosmetics) CosmeticsPanel.OnEnter();
            }
            Current = v;
            _built = null;
        }

        public static void Refresh() => _built = null;

        public static void Open()
        {
            _built = null;
            // Read before Show so OnEnter fires only when the page goes from closed to open; if it
            // was already open, SetView has made that call.
            bool wasOpen = IsOpen;
            HeroWindow.Show(HeroWindow.Page.Collection);
            if (!wasOpen && Current == View.Cosmetics) CosmeticsPanel.OnEnter();
        }

        /// <summary>Called when the Collection page closes.</summary>
        internal static void OnLeave()
        {
            // Pairs with the OnEnter from Open or SetView, so the Cosmetics panel sees every exit
            // from the page.
            if (Current == View.Cosmetics) CosmeticsPanel.OnLeave();
        }

        /// <summary>Opens the panel on the Cosmetics tab, or does nothing if the realm has the feature off.</summary>
        public static void OpenCosmetics()
        {
            // Returning first leaves the current tab unchanged as well.
            if (!CosmeticsClient.FeatureOn) return;
            SetView(View.Cosmetics);
            Open();
        }

        public static void OpenPets() { SetView(View.Pets); Open(); }
        public static void OpenMounts() { SetView(View.Mounts); Open(); }

        public static void Tick()
        {
            // Clearing the signature while closed makes the next opening always rebuild.
            if (!IsOpen) { _built = null; return; }
            var p = Player.m_localPlayer;
            if (p == null) return;
            HeroWindow.Place();
            // The Cosmetics tab can ask for a rebuild from its own tick.
            if (Current == View.Cosmetics && CosmeticsPanel.Tick()) _built = null;
            // Each tab's signature gets its own prefix, so the same panel signature on two tabs
            // still differs; the Gear tab uses discovery version, readiness, on-state and pending
            // count.
            string sig = Current == View.Pets ? "pets|" + PetsPanel.Signature()
                : Current == View.Mounts ? "mounts|" + MountsPanel.Signature()
                : Current == View.Cosmetics ? "cos|" + CosmeticsPanel.Signature()
                : $"{Discovery.Version}|{Discovery.Ready}|{Discovery.On}|{Discovery.Unconfirmed.Count}";
            // Seen state and the rail's category are appended for every tab, so revealing items or
            // picking a rail entry also rebuilds.
            sig += $"|{Seen.Version}|{Seen.ShowAll}|{HeroWindow.Category(HeroWindow.Page.Collection)}";
            if (sig == _built) return;
            _built = sig;
            Build(p);
        }

        /// <summary>The flat list of one tier's gear that exists in the game, ordered by display name.</summary>
        public static List<string> TierGear(int tier)
            => LootRoller.TierPrefabs(tier).Where(x => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(x) != null)
                .Distinct().OrderBy(Discovery.DisplayName).ToList();

        /// <summary>Rebuilds the panel for the current tab.</summary>
        static void Build(Player p)
        {
            var old = HeroWindow.CurrentContent;
            // The scroll offset is read from the old content before NewContent replaces it, and is
            // kept only on the Cosmetics tab.
            float keepScroll = Current == View.Cosmetics && old != null
                ? UiKit.ScrollOffset(old) : 0f;
            var root = HeroWindow.NewContent();
            float cw = HeroWindow.ContentWidth;
            var flow = new Flow(root);
            Views(root, flow);
            // The non-Gear tabs return after the tab strip, so the Gear counts below stay
            // untouched.
            if (Current == View.Pets) { PetsPanel.Build(root, flow, cw); return; }
            if (Current == View.Mounts) { MountsPanel.Build(root, flow, cw); return; }
            if (Current == View.Cosmetics) { CosmeticsPanel.Build(root, flow, cw, keepScroll); return; }
            // Tiers run from 0 to TierCount-1, and each list holds only gear that ObjectDB knows.
            var tiers = Enumerable.Range(0, LootRoller.TierCount).Select(TierGear).ToList();
            var open = Enumerable.Range(0, tiers.Count).Select(t => Seen.TierOpen(p, t)).ToList();
            // Locked tiers drop out of both numbers: with tiers of 10 and 8 items, the second
            // locked and 4 found in the first, the header reads "4 / 10".
            int total = tiers.Where((t, i) => open[i]).Sum(t => t.Count);
            int here = tiers.Where((t, i) => open[i]).Sum(t => t.Count(x => Discovery.IsDiscovered(p, x)));
            ShownDiscovered = here;
            ShownTotal = total;
            flow.Header("Gear discovery", $"{here} / {total} discovered");
            string note = !Discovery.On
                ? "Gear discovery is off on this realm: any gear can drop anywhere."
                : "Craft or equip a piece of gear to discover it. Discovered gear can drop from creatures in the open world in any rarity; gear you haven't discovered drops only in dungeons and raids. Jewelry and bags can always drop.";
            // While not ready, the loading text replaces the note whether discovery is on or off.
            if (!Discovery.Ready) note = Theme.Tint("Loading your discoveries...", Theme.HexDim);
            else if (Discovery.Unconfirmed.Count > 0)
                note += "\n" + Theme.Tint($"{Discovery.Unconfirmed.Count} new discoveries are being confirmed by the realm.", Theme.HexDim);
            // Intro gets a short form of the message while note keeps the long form; when
            // discovery is off or still loading, both carry the same text.
            string intro = !Discovery.On ? note : !Discovery.Ready ? note
                : "Craft or equip gear to discover it; discovered gear can drop in the open world.";
            // The pending count is added to the intro under the same conditions that add it to the
            // note.
            if (Discovery.Ready && Discovery.On && Discovery.Unconfirmed.Count > 0)
                intro += "  " + Theme.Tint($"{Discovery.Unconfirmed.Count} being confirmed.", Theme.HexDim);
            flow.Intro(intro, note, 8f);

            // Left rail of tiers, right column of icons.
            var zones = new List<ZoneGear>();
            // Tiers with no gear get no rail entry and no grid section; keys are "t" plus the tier
            // index.
            for (int t = 0; t < tiers.Count; t++)
            {
                if (tiers[t].Count == 0) continue;
                // The title comes from the first zone with this tier, falls back to "Tier n", and
                // reads "Unexplored" for an unseen zone unless ShowAll is set.
                var z = Zones.All.FirstOrDefault(v => v.Tier == t);
                string title = z != null ? z.Name : $"Tier {t}";
                if (z != null && !Seen.ShowAll && !Seen.Zone(p, z)) title = "Unexplored";
                zones.Add(new ZoneGear { key = "t" + t, title = title, gear = tiers[t],
                    here = open[t] ? tiers[t].Count(x => Discovery.IsDiscovered(p, x)) : 0, locked = !open[t] });
            }
            var entries = zones.Select(n => new CategoryRail.Entry(n.key, n.title, n.locked ? "Locked" : $"{n.here}/{n.gear.Count}")).ToList();
            float top = flow.Y;
            // The rail is 200 wide and fills the remaining height, never less than 120; its
            // callback clears _built so a pick rebuilds the page.
            var rail = UiKit.Box("RailHost", root, 0f, top, 200f, Mathf.Max(120f, HeroWindow.ContentHeight - top));
            CategoryRail.Build(rail, rail.sizeDelta.y, HeroWindow.Page.Collection, entries, $"{ShownDiscovered}/{ShownTotal}", () => _built = null);
            // The picked key filters the grid below; an empty pick shows every zone.
            string pick = CategoryRail.Picked(HeroWindow.Page.Collection, entries, false);

            // The grid starts 18 pixels right of the rail and takes the rest of the content width.
            float rx = 218f;
            float bw = cw - rx;
            var s = UiKit.ScrollView(UiKit.Box("Grid", root, rx, flow.Y, bw, Mathf.Max(120f, HeroWindow.ContentHeight - flow.Y)), out _);
            float avail = bw - 22f;
            // Adding one Gap allows for the last icon needing no trailing gap. For example, bw 540
            // gives avail 518 and (518+6)/52 = 10.07, so 10 per row, which use 10*46+9*6 = 514
            // pixels.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((avail + Gap) / (46f + 6f)));
            var col = new Flow(s, y: 0);
            foreach (var n in zones)
            {
                // Locked zones show only a header and a hint, with no icons.
                if (pick.Length > 0 && n.key != pick) continue;
                if (n.locked)
                {
                    col.Header(n.title, "Locked");
                    col.Text("Defeat the guardian of the previous land to see this land's gear.", TextStyle.Small,
                        Theme.TextMuted, TextAnchor.UpperLeft, 32f, 8f);
                    continue;
                }
                var row = n.gear;
                col.Header(n.title, $"{n.here} / {row.Count} discovered");
                for (int i = 0; i < row.Count; i++)
                {
                    // Row-major placement: with 10 per row, item 13 lands at x 156 and one row (52
                    // pixels) below the header.
                    float x = i % perRow * (46f + 6f);
                    float y = col.Y + i / perRow * (46f + 6f);
                    IconFor(s, p, row[i], x, y);
                }
                // The column advances by whole rows plus a gap: 13 items at 10 per row take 2*52+6
                // = 110. Empty tiers never reach here.
                col.Space(Mathf.CeilToInt(row.Count / (float)perRow) * (46f + 6f) + 6f);
            }
            // The scroll content height matches the last section plus a margin.
            UiKit.SetScrollHeight(s, col.Y + 8f);
        }

        /// <summary>
        /// Each button's index is cast to View, so the label order must match the enum order.
        /// </summary>
        static void Views(RectTransform root, Flow flow)
        {
            var tabs = flow.Strip(36f, 4f);
            // The Cosmetics tab appears once the realm's panel is on; switching it off while it is
            // open moves the panel back to Gear rather than leaving an empty strip.
            string[] labels = CosmeticsClient.FeatureOn
                ? new[] { "Gear", "Pets", "Mounts", "Cosmetics" }
                : new[] { "Gear", "Pets", "Mounts" };
            // Views runs inside Build, so the switch to Gear lets this same build draw Gear.
            // SetView also clears the _built that Tick just set, which causes one more rebuild.
            if (!CosmeticsClient.FeatureOn && Current == View.Cosmetics) SetView(View.Gear);
            for (int i = 0; i < labels.Length; i++)
            {
                var v = (View)i;
                // The buttons are centred on the strip: with four labels, (i-1.5)*168 gives -252,
                // -84, 84 and 252, leaving 8 pixels between 160-wide buttons.
                UiKit.Button(tabs, labels[i], Current == v ? ButtonKind.Selected : ButtonKind.Tab,
                    new Vector2(0.5f, 0.5f), new Vector2((i - (labels.Length - 1) / 2f) * 168f, 0f), 160f, () => SetView(v));
            }
        }

        /// <summary>
        /// An icon is veiled (coin image, dark tint, "?" key, veiled tooltip), known (Good rarity
        /// frame), pending confirmation (light tint) or plain undiscovered (faint grey); each state
        /// excludes the ones before it.
        /// </summary>
        static void IconFor(RectTransform parent, Player p, string prefab, float x, float y)
        {
            bool veiled = IsVeiled(p, prefab);
            bool known = !veiled && Discovery.IsDiscovered(p, prefab);
            bool pending = !known && Discovery.Unconfirmed.ContainsKey(prefab);
            var slot = UiKit.Slot(parent, Icon, UiKit.ItemIcon(veiled ? "Coins" : prefab));
            UiKit.PlaceBox(slot.Root, x, y, Icon, Icon);
            if (known)
            {
                UiKit.SetRarity(slot, Theme.Good, 1);
            }
            else if (slot.Icon != null)
            {
                slot.Icon.color = veiled ? new Color(0f, 0f, 0f, 0.55f) : pending ? new Color(1f, 1f, 1f, 0.6f) : new Color(0.55f, 0.55f, 0.55f, 0.32f);
            }
            if (veiled && slot.Key != null) slot.Key.text = Theme.Tint("?", Theme.HexDim);
            if (veiled)
            {
                ItemTooltip.AttachText(slot.Root.gameObject, () => VeiledTooltip(p, prefab));
                return;
            }
            // Samples caches one item per prefab and is shared with TooltipText; a null result is
            // not kept as a hit, so creating it is tried again next time.
            if (!Samples.TryGetValue(prefab, out var sample) || sample == null) Samples[prefab] = sample = ItemCodec.NewItem(prefab, 1, 1);
            if (sample != null)
                ItemTooltip.Attach(slot.Root.gameObject, () => sample);
        }
        static readonly Dictionary<string, ItemDrop.ItemData> Samples = new Dictionary<string, ItemDrop.ItemData>();

        /// <summary>True when this piece is hidden from the player.</summary>
        public static bool IsVeiled(Player p, string prefab)
            => !Seen.ShowAll && !Seen.Item(p, prefab) && !Discovery.Unconfirmed.ContainsKey(prefab) && !RecipeKnown(p, prefab);

        /// <summary>Which land's book page a piece of gear lives on, or -1 when it is in no tier.</summary>
        static readonly Dictionary<string, int> TierOfPrefab = new Dictionary<string, int>();
        /// <summary>
        /// Linear search for the first tier listing the prefab; -1 results are cached too, and the
        /// cache keeps whatever value was first found.
        /// </summary>
        public static int TierOf(string prefab)
        {
            if (TierOfPrefab.TryGetValue(prefab, out int cached)) return cached;
            cached = -1;
            for (int t = 0; t < LootRoller.TierCount; t++)
                if (LootRoller.TierPrefabs(t).Contains(prefab)) { cached = t; break; }
            return TierOfPrefab[prefab] = cached;
        }

        /// <summary>True when the player knows how to craft this item and its land is open.</summary>
        public static bool RecipeKnown(Player p, string prefab)
        {
            if (p == null || ObjectDB.instance == null) return false;
            int tier = TierOf(prefab);
            // Gear of a locked land counts as unknown even if the recipe is learned; prefabs in no
            // tier skip this check.
            if (tier >= 0 && !Seen.TierOpen(p, tier)) return false;
            var pre = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
            // Only items with a recipe in ObjectDB qualify; the player's knowledge is then looked
            // up by the item's shared name.
            if (drop == null || ObjectDB.instance.GetRecipe(drop.m_itemData) == null) return false;
            return p.IsRecipeKnown(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>The tooltip for a veiled piece of gear: just enough to say come back later.</summary>
        public static string VeiledTooltip(Player p, string prefab)
        {
            int tier = TierOf(prefab);
            var z = tier >= 0 ? Zones.All.FirstOrDefault(v => v.Tier == tier) : null;
            // The land is named only when its zone is seen and its tier open, so the tooltip
            // reveals nothing beyond those checks.
            string where = z != null && Seen.Zone(p, z) && Seen.TierOpen(p, tier) ? $"Gear of the {z.Name}." : "Gear of lands you haven't explored yet.";
            return "<b>Not discovered yet</b>\n" + Theme.Tint(where, Theme.HexDim) + "\n"
                + Theme.Tint(Discovery.On ? "Craft or equip one to discover it; until then it drops in dungeons and raids." : "Craft or equip one to discover it.", Theme.HexMuted);
        }

        /// <summary>The game's own tooltip for an item, falling back to just its name.</summary>
        public static string TooltipText(Player p, string prefab)
        {
            if (IsVeiled(p, prefab)) return VeiledTooltip(p, prefab);
            // Uses the same sample cache as IconFor, and falls back to the display name alone when
            // no item can be made.
            if (!Samples.TryGetValue(prefab, out var item) || item == null) Samples[prefab] = item = ItemCodec.NewItem(prefab, 1, 1);
            if (item == null) return Discovery.DisplayName(prefab);
            return Discovery.DisplayName(prefab) + "\n" + item.GetTooltip();
        }

        /// <summary>
        /// One tier's row in the rail and grid; here is the discovered count, and it stays 0 when
        /// locked.
        /// </summary>
        private sealed class ZoneGear
        {
            public string key;
            public string title;
            public List<string> gear;
            public int here;
            public bool locked;
        }

        /// <summary>Which page of the discovery book is showing.</summary>
        public enum View { Gear, Pets, Mounts, Cosmetics }
    }

    /// <summary>
    /// The second-specialization dialog: a trainer unlocks a second spec for the character's own gold.
    /// </summary>
    public static class DualSpecDialog
    {
        /// <summary>When the dialog was last opened.</summary>
        public static float OpenedAt = -999f;

        /// <summary>Opens for this trainer, or explains why the unlock is refused.</summary>
        public static void Open(Npcs.QuestNpc npc)
        {
            var p = Player.m_localPlayer;
            if (p == null || npc == null) return;
            // The time is recorded even when the visit is refused below.
            OpenedAt = Time.time;
            string price = Currency.Economy.Format(350000L, false);
            // An existing second spec is checked before gold, so a rich player who already has one
            // gets that message.
            if (Classes.MasteryTrees.Spec2Unlocked(p))
            {
                Toast.Show(npc.Def.name + ": You already walk two paths. Change between them in any camp or at your own base.", duration: 3f);
                return;
            }
            // This gold check only gates the dialog; after confirmation the outcome and message
            // come from UnlockSpec2.
            if (Currency.Gold.Get(p) < 350000L)
            {
                Toast.Show(npc.Def.name + ": A second path costs " + price + ". Come back when your purse is heavier.", Theme.Bad);
                return;
            }
            var def = npc.Def;
            ConfirmDialog.Show("A second specialization", npc.Def.greeting
                + "\n\nUnlock a second spec for " + price + "? It has its own mastery points; switch between the two in a camp or at your own base.",
                "Unlock", () =>
            {
                // The local player is fetched again at confirm time, since the dialog can outlive
                // the original reference.
                var q = Player.m_localPlayer;
                if (q == null) return;
                // The player may have walked away before confirming, so this checks where the player stands now.
                if (Vector3.Distance(q.transform.position, npc.transform.position) > 6f)
                {
                    Toast.Show("Stand with " + npc.Def.name + " to unlock it.", Theme.Bad);
                    return;
                }
                if (Classes.MasteryTrees.UnlockSpec2(q, def, out string msg)) Toast.Show(msg, Theme.Good);
                else Toast.Show(msg, Theme.Bad);
            }, cancelLabel: "Cancel");
        }
    }
}
