/*
 * Builds and repaints the account's Saga page on the shared hero window. The page has a plaque of
 * level and points and a tab switch, then either a perk tree or a scrolling list of deed or reward
 * cards. Clicking a perk only changes a lazily created PendingSpend hold; Apply commits it through
 * Saga, and tab switches or leaving the window go through the hold's AskLeave first. Tick, run
 * while the page shows, builds a signature string of everything the page reads and rebuilds only
 * when it differs from _built. State-changing calls either clear _built or bump a version in that
 * signature so the next Tick redraws. The tree nodes, tooltips and plaque all fold the held points
 * into ranks and free points.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Dungeons;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using Progress = ValheimMMO.Progression.AccountProgress;

namespace ValheimMMO.UI
{
    // The Saga: the account's deed log and perk tree, on the shared hero window. Saga points
    // belong to the account: finish a deed once and every character of the account sees it done,
    // and any character may spend the account's points.
    // Spending is a HOLD, not a commit: clicks and right-clicks add or remove a PENDING point;
    // nothing is spent until the Apply button, and walking away with a hold open asks first
    // (PendingSpend.AskLeave on the tab switch and on leaving the window).
    public static class SagaPanel
    {
        // ---- The hold (PendingSpend) ----

        static PendingSpend _pend;

        // The shared hold for the account's Saga spending; bound lazily (the chain touches the
        // save, so it must not run at class load).
        public static PendingSpend Pending
        {
            get
            {
                // Each delegate reads Player.m_localPlayer when it is called, not when the hold is
                // built, so it follows whichever character is current. Committed hands back a new
                // dictionary built from the ranks rather than Saga's own. An unknown id gets tier
                // 0 and is named by its raw id.
                return _pend ?? (_pend = new PendingSpend
                {
                    Committed     = () => new Dictionary<string, int>(Saga.RanksOf(Player.m_localPlayer)),
                    Check         = (r, id) => Saga.CheckSpend(Player.m_localPlayer, r, id),
                    Tier          = id => Saga.Get(id)?.Row ?? 0,
                    NameOf        = id => Saga.Get(id)?.Name ?? id,
                    Commit        = id => Saga.TrySpend(Player.m_localPlayer, id),
                    CommitAll     = adds => Saga.SpendBatch(Player.m_localPlayer, adds),
                    RemoveHint    = "Nothing pending here. Spent Saga points come back with the weekly reset (Reset perks)."
                });
            }
        }
        // Hold or drop a pending point; a refusal returns the error. The redraw folds the
        // hold back in.
        public static string AddPending(string id) { var err = Pending.TryAdd(id); _built = null; return err; }
        /// <summary>
        /// Clearing _built only defers the redraw to the next Tick; the hold's own Version in the
        /// signature would also change it.
        /// </summary>
        public static string RemovePending(string id) { var err = Pending.TryRemove(id); _built = null; return err; }
        // The Apply button: spends the held points.
        public static string ApplyPending()
        {
            // Version is bumped and the page is marked stale whether or not Apply returned an
            // error, so whatever it did commit shows on the next Tick.
            var err = Pending.Apply();
            Saga.Version++;
            _built = null;
            return err;
        }
        // Drops every held point.
        public static void CancelPending()
        {
            Pending.Clear();
            _built = null;
        }
        // Leaving the window with a hold open asks first.
        public static void OnLeave()
        {
            // _pend is read directly instead of through Pending, so leaving the window never
            // creates the hold just to find it empty.
            if (_pend == null || _pend.Total == 0) return;
            // The first callback gets an error string or null and refreshes the page. No
            // continuation is passed, unlike SetView, because leaving needs nothing to run
            // afterwards.
            _pend.AskLeave(err =>
            {
                if (err != null) Toast.Show(err, Theme.Warn, 3f);
                Saga.Version++;
                _built = null;
            }, null);
        }

        // The page's tabs: the perk tree, the deeds ledger and the rewards list.
        public enum View { Tree, Deeds, Rewards }
        /// <summary>
        /// StateOf picks one of these per perk; Node maps each to a frame colour and TreeView.Lock
        /// is applied only to Locked.
        /// </summary>
        public enum PerkState { Locked, Open, Available, Taken, Maxed }

        // The window shows the account when the realm's server has answered for a chosen
        // character, or when the account progress is otherwise ready.
        static bool CharacterAvailable()
        {
            // Either the realm's character server has a chosen character, or progress is ready by
            // some other route; one of the two is enough.
            return (CharacterClient.Active && CharacterClient.Chosen) || Progress.Ready;
        }

        // The account's points the window offers to spend right now: the earned points, capped
        // at Cap, less what the account has already spent.
        public static int Available(Player p)
        {
            // With no player, or before the Saga unlocks, nothing can be spent.
            if (p == null || !Progress.Unlocked) return 0;
            // Earned points are capped at Cap before subtracting the spent ones. For example, Cap
            // 40, Points 55 and Spent 30 give min(40, 55) - 30 = 10. Points 20 with Spent 25 would
            // be -5 and is clamped to 0.
            return System.Math.Max(0, System.Math.Min(Saga.Cap, Progress.Points) - Saga.Spent(p));
        }

        // ---- The window ----

        static View _view;

        public static View Current { get { return _view; } }
        /// <summary>
        /// True only while the hero window shows the Saga page, not any of its other pages.
        /// </summary>
        public static bool IsOpen { get { return HeroWindow.Showing(HeroWindow.Page.Saga); } }

        public static void Open()
        {
            // Clearing _built forces the next Tick to rebuild even when the signature has not
            // changed, because the window may have been showing another page's content.
            _built = null;
            HeroWindow.Show(HeroWindow.Page.Saga);
        }

        // Open the window on a chosen tab.
        public static void Open(View view)
        {
            // Sets the tab directly without asking about an open hold; only SetView asks.
            _view = view;
            Open();
        }

        // Switch tab with the window already open: an open hold is asked first.
        public static void SetView(View view)
        {
            if (view == _view) return;
            // With points held, the switch waits until the player has answered the AskLeave
            // prompt.
            if (_pend != null && _pend.Total > 0)
            {
                // The first callback reports an error and bumps Saga.Version; the second does the
                // actual tab change and is the only place the view moves while a hold is open.
                _pend.AskLeave(err =>
                {
                    if (err != null) Toast.Show(err, Theme.Warn, 3f);
                    Saga.Version++;
                }, () =>
                {
                    _view = view;
                    _built = null;
                });
                // Returns without switching; _view changes later, inside the second callback.
                return;
            }
            _view = view;
            _built = null;
        }

        public static void Close()
        {
            // Guarded by IsOpen so Close never hides the hero window while it shows a different
            // page.
            if (IsOpen) HeroWindow.Hide();
        }

        // "saga" opens the window directly.
        public static void RegisterCommands()
        {
            // The command's arguments are ignored; it always opens on the last chosen tab.
            new Terminal.ConsoleCommand("saga", "- the Saga: the account's deeds, points and perks (hero window, Saga tab)", args => Open());
        }

        // ---- Repaint ----

        // Repaint when anything the window reads changed: the account, the spent perks, the
        // view, the reset wait, the Seen marks, the character and the hold.
        static string _built;

        public static void Tick()
        {
            // A closed page drops its signature, so reopening always rebuilds.
            if (!IsOpen)
            {
                _built = null;
                return;
            }
            var p = Player.m_localPlayer;
            // With no local player the old content and signature are kept untouched.
            if (p == null) return;
            // Place runs every tick while open, even when nothing is rebuilt.
            HeroWindow.Place();
            // The signature joins every input the page shows: progress and Saga versions, spent
            // count, tab, reset text, Seen state, the number of progression keys, the character
            // name and the hold's version. _pend?.Version formats as empty until the hold exists.
            var sig = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",
                Progress.Version, Saga.Version, Saga.Spent(p), _view, Progress.ResetText,
                Seen.Version, Seen.ShowAll, ProgressionKeys.Keys.Count(), p.GetPlayerName(),
                _pend?.Version);
            // An identical signature means the page already shows the current state, so the costly
            // Build is skipped.
            if (_built == sig) return;
            _built = sig;
            Build(p);
        }

        // State of one perk for the display: Maxed (highest rank), Taken (a rank and nothing
        // left to spend now), Available (a point can go in), Open (everything checks out but no
        // point is free), or Locked (not unlocked, veiled, or the requirement / row not met).
        public static PerkState StateOf(Player p, Saga.Perk k, Dictionary<string, int> ranks, int available)
        {
            int r;
            // Callers pass Pending.Effective(), so held points count as ranks here. A missing id
            // counts as rank 0, and stored ranks are clamped to 0..Max.
            int rank = ranks.TryGetValue(k.Id, out r) ? Mathf.Clamp(r, 0, k.Max) : 0;
            if (rank >= k.Max) return PerkState.Maxed;
            // A perk that already has a rank skips every lock check. With Max 3 and rank 2 it is
            // Available when a point is free and Taken when none is.
            if (rank > 0) return available > 0 ? PerkState.Available : PerkState.Taken;
            // Only unranked perks can be Locked: the Saga is not yet unlocked, the perk is veiled
            // for this player, or its requirement or row is not met.
            if (!Progress.Unlocked || Saga.Veiled(p, k) || !Opened(ranks, k)) return PerkState.Locked;
            return available > 0 ? PerkState.Available : PerkState.Open;
        }

        // A perk is open when its required perk has its ranks and its row's points are spent.
        public static bool Opened(Dictionary<string, int> ranks, Saga.Perk k)
        {
            // Both checks read the same ranks map, so points held in the tree can open a perk
            // before anything is spent.
            return Saga.RequirementMet(ranks, k) && Saga.TierMet(ranks, k);
        }

        // ---- Layout ----

        const float PlaqueH = 84f;
        /// <summary>
        /// EarnH is reused as the plaque star's size and the height of small text rows and bars;
        /// IconS is also the y of the plaque's second text line.
        /// </summary>
        const float EarnH = 22f;
        const float SwitchH = 36f;
        const float Gap = 10f;
        const float BranchGap = 14f;
        const float BranchHeadH = 36f;
        const float Pad = 14f;
        const float IconS = 44f;
        const float TextX = 72f;
        const float CardMinH = 64f;
        const float CardGap = 10f;

        /// <summary>
        /// HeadBlockH is the y of each tree's blurb and is passed to TreeView.Fit along with the
        /// grid.
        /// </summary>
        const float HeadBlockH = 60f;
        const float HeadToGrid = 14f;
        const float RuleW = 0f;

        // Top to bottom: the plaque, the earn blurb, the tab switch, the body.
        static void Build(Player p)
        {
            // Build runs only from Tick, after the signature changed, and lays out every section
            // again on new content.
            HeroWindow.RefreshHeader();
            var root = HeroWindow.NewContent();
            float width = HeroWindow.ContentWidth, height = HeroWindow.ContentHeight;
            Plaque(root, p, width);
            // The earn text picks one of three messages, checked in order: no character or
            // progress available, Saga still locked, or unlocked.
            string earn = !CharacterAvailable()
                ? "The Saga is kept by the realm's server: join a realm to see it."
                : !Progress.Unlocked
                    ? "The Saga unlocks when one of your characters reaches level 20. Then every deed your characters finish gives the whole account a Saga point."
                    : "Every deed any of your characters finishes (class levels, professions, dungeons, raids, PvP, adventures) gives the whole account a Saga point.";
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Earn", root, 4f, 92f, width - 8f, EarnH),
                earn, TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft), 2);
            // The switch sits at y 122, below the plaque (84 high) and the earn blurb (y 92 + 22 =
            // 114).
            float switchY = 122f;
            Switch(root, p, width, switchY);
            // The body starts at 122 + 36 + 10 = 168, and its height never drops below 160 on a
            // short window.
            float bodyY = switchY + SwitchH + 10f;
            var body = UiKit.Box("Body", root, 0f, bodyY, width, Mathf.Max(160f, height - bodyY));
            if (_view == View.Tree) Tree(body, p, width, Mathf.Max(160f, height - bodyY));
            else List(body, p, width);
        }

        // The plaque: the Saga level, the points the account may still spend (with the hold
        // counted), the spent count and reset text, and the meter toward the next reward.
        static void Plaque(RectTransform root, Player p, float width)
        {
            var head = UiKit.Box("SagaPlaque", root, 0f, 0f, width, PlaqueH);
            // The inset takes raycasts so the plaque-wide HoverTip added at the end can fire.
            UiKit.Inset(head).raycastTarget = true;
            int points = Progress.Points;
            int spent = Saga.Spent(p);
            int capped = System.Math.Min(Saga.Cap, points);
            int held = Pending.Total;
            // The shown free points already subtract the hold. For example, Available 10 with 3
            // held shows 7.
            int available = Available(p) - held;

            UiKit.Fill(UiKit.Box("Account", head, 18f, 10f, 230f, 18f),
                Theme.Caps("Account"), TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleLeft).raycastTarget = false;
            var mark = UiKit.Img(UiKit.Box("Star", head, 18f, 36f, EarnH, EarnH),
                KitSprites.Star, Progress.Unlocked ? Theme.GoldBright : new Color(1f, 1f, 1f, 0.20f), false);
            mark.raycastTarget = false;
            // The Saga level is the raw earned point count, not capped at Cap.
            var level = UiKit.Fill(UiKit.Box("SagaLevel", head, 48f, 28f, 200f, 38f),
                "Saga level " + points, TextStyle.Header,
                Progress.Unlocked ? Theme.GoldBright : Theme.TextDim, TextAnchor.MiddleLeft);
            level.fontSize = 22;
            level.raycastTarget = false;
            UiKit.OneLine(level, 4);

            float pointsX = 260f;
            // The points column is at least 200 wide and grows to 32% of the content width.
            float pointsMax = Mathf.Max(200f, width * 0.32f);
            var pointRow = UiKit.OneLine(UiKit.Fill(UiKit.Box("Available", head, pointsX, 14f, pointsMax, 26f),
                Theme.Tint(available.ToString(), available > 0 ? Theme.HexGold : Theme.HexDim) + " Saga point" + (available == 1 ? "" : "s") + " available" + Theme.Tint(" · " + spent + " / " + Saga.Cap + " spent (account)", Theme.HexDim)
                    + (held > 0 ? Theme.Tint(" · " + held + " pending", "#52ebcc") : ""),
                TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleLeft), 4);
            pointRow.raycastTarget = false;
            // The "(N earned)" suffix appears only once the Saga is unlocked and the earned points
            // are still below the cap.
            var own = UiKit.OneLine(UiKit.Fill(UiKit.Box("Spent", head, pointsX, IconS, pointsMax, EarnH),
                "Shared by all your characters · " + Progress.ResetText + (capped < Saga.Cap && Progress.Unlocked ? "  (" + points + " earned)" : ""),
                TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft), 4);
            own.raycastTarget = false;

            // The progress to the next reward: the meter at the plaque's right edge.
            float meterW = Mathf.Min(340f, width - pointsX - pointsMax - 30f);
            // The meter fills what is left to the right of the points column, at most 340 wide.
            // For example, width 1000 gives pointsMax 320, meterW min(340, 390) = 340 and meterX
            // 1000 - 18 - 340 = 642.
            float meterX = width - 18f - meterW;
            var next = Saga.NextReward(points);
            // below is the highest reward already reached. Together with next it bounds the
            // segment the meter fills.
            var below = Saga.Rewards.Where(r => r.Points <= points).OrderByDescending(r => r.Points).FirstOrDefault();
            var ledgerToNext = UiKit.OneLine(UiKit.Fill(UiKit.Box("NextLabel", head, meterX, 12f, meterW, 20f),
                next != null ? "Next reward: " + next.Name : "Every Saga reward unlocked",
                TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft), 4);
            ledgerToNext.raycastTarget = false;
            float from = below == null ? 0 : below.Points;
            float to = next != null ? next.Points : 0;
            // Worked example: rewards at 15 and 25 and 19 points give from 15, to 25 and fill (19
            // - 15) / 10 = 0.4. The Max(1, …) guards a zero-width segment, and with no next reward
            // the bar is full.
            float fill = next == null ? 1f : Mathf.Clamp01((points - from) / Mathf.Max(1f, to - from));
            var ledgerBar = new ProgressBar(head, new Vector2(0f, 1f), new Vector2(meterX, -38f),
                new Vector2(meterW, 24f), Theme.Gold, 16, new Vector2(0f, 1f));
            ledgerBar.Snap(fill);
            // Once every reward is reached, the bar's label switches from points toward the next
            // reward to deeds done out of all deeds.
            ledgerBar.Set(fill, next != null ? points + " / " + next.Points + " points" : Progress.DeedsDone.Count + " / " + Saga.Deeds.Count + " deeds");
            HoverTip.Add(head, "Your Saga belongs to the whole account: every character sees the same level and points."
                + "\nSaga level = Saga points earned, one per deed (" + Progress.DeedsDone.Count + " of " + Saga.Deeds.Count + " done)."
                + "\nThe account spends up to " + Saga.Cap + " of them on perks that apply to all your characters."
                + "\nReset once a week, anywhere (the realm's weekly reset, Monday)."
                + "\nRewards at 15, 25, 40 and 55 points are cosmetic, for the whole account.");
        }

        // The tree / deeds / rewards switch; on the tree it also carries the reset, cancel and
        // apply buttons.
        static void Switch(RectTransform root, Player p, float width, float y)
        {
            var row = UiKit.TopRow("Switch", root, y, SwitchH, 0f, 0f);
            var labels = new[] { "Perk tree",
                "Deeds  " + Progress.DeedsDone.Count + "/" + Saga.Deeds.Count,
                "Rewards  " + Progress.RewardsGot.Count + "/" + Saga.Rewards.Count };
            float x = 0f;
            for (int i = 0; i < labels.Length; i++)
            {
                // The cast relies on the labels being in the same order as View: Tree, Deeds,
                // Rewards. v is a fresh local each pass, so each button's lambda keeps its own
                // tab.
                var v = (View)i;
                var tab = (RectTransform)UiKit.Button(row, labels[i], _view == v ? ButtonKind.Primary : ButtonKind.Secondary,
                    () => SetView(v), true, true, 170f).transform;
                UiKit.PlaceInRow(tab, x, tab.sizeDelta.x, tab.sizeDelta.y, false);
                // Tabs are laid left to right, each after the previous button's own width plus an
                // 8 gap.
                x += tab.sizeDelta.x + 8f;
            }
            // Reset, Cancel and Apply exist only on the tree tab.
            if (_view != View.Tree) return;

            int spent = Saga.Spent(p);
            bool ready = Progress.ResetAvailable;
            // Before the weekly reset is ready, the button shows the remaining wait instead.
            string resetLabel = ready ? "Reset perks" : "Reset " + Progress.Span(Progress.ResetWait);
            // Reset is enabled only when points are spent, the weekly reset is ready and nothing
            // is held, so a reset never runs with a hold open. The confirm dialog's text is built
            // on click with the current spent count.
            var reset = UiKit.RowButton(row, resetLabel, 0f, 160f, () =>
            {
                ConfirmDialog.Show("Reset Saga perks",
                    "Take back all " + Saga.Spent(Player.m_localPlayer) + " Saga points for every character of your account? You can reset once a week.",
                    "Reset", () =>
                    {
                        // The reset acts on whichever character is local when the player confirms.
                        var err = Saga.Reset(Player.m_localPlayer);
                        Toast.Show(err ?? "Your Saga perks are reset for all your characters.", err == null ? (Color?)null : Theme.Warn, 3f);
                        // Bumping Saga.Version changes the signature, so the next Tick redraws
                        // with the points returned.
                        Saga.Version++;
                    }, true, "Cancel", null, null, null);
            }, spent > 0 && ready && Pending.Total == 0, ButtonKind.Secondary);
            int held = Pending.Total;
            // Cancel sits at 160 + 8 = 168 and Apply at 168 + 90 + 8 = 266; both are enabled only
            // while something is held.
            UiKit.RowButton(row, "Cancel", 168f, 90f, CancelPending, held > 0, ButtonKind.Secondary);
            UiKit.RowButton(row, "Apply", 266f, 90f, () =>
            {
                var err = ApplyPending();
                Toast.Show(err ?? "Perks applied.", err == null ? (Color?)null : Theme.Warn, 3f);
            }, held > 0, ButtonKind.Primary);
            // The tooltip text is built when shown, but spent was captured when the page was
            // built; the page rebuilds whenever the spent count changes.
            ItemTooltip.AttachText(reset.gameObject, () =>
                (spent == 0 ? "No Saga points are spent." : "Take back every Saga point: the perks are your account's, so this resets them for all your characters.")
                + "\nOnce a week, anywhere (the realm's weekly reset). " + Progress.ResetText + ".");
        }

        // ---- Perk tree ----

        // One column per tree: its backdrop, a header with the points spent there, the blurb,
        // the row labels, the requirement links and the perk nodes, all figured with the hold.
        static void Tree(RectTransform body, Player p, float width, float height)
        {
            var frame = UiKit.Stretch("TreeFrame", body, 0f);
            UiKit.Inset(frame);

            // Column width shares the space left after padding and gaps. For example, width 900
            // and three trees give (900 - 28 - 2 × 14) / 3 ≈ 281.3.
            float b = (width - 2f * Pad - (Saga.Trees.Length - 1) * BranchGap) / Saga.Trees.Length;
            float gridTop = 94f;
            float gridH = height - gridTop - 14f - 6f;
            // Every node, link and row label in the tree reads these effective ranks and net free
            // points, so held points look spent throughout.
            var ranks = Pending.Effective();
            int available = Available(p) - Pending.Total;

            for (int branchIndex = 0; branchIndex < Saga.Trees.Length; branchIndex++)
            {
                string tree = Saga.Trees[branchIndex];
                float x = Pad + branchIndex * (b + BranchGap);
                var kin = Saga.Perks.Where(k => k.Tree == tree).ToList();
                // treeSpent counts held points too, so holding points in a tree opens its lower
                // rows straight away.
                int treeSpent = Saga.SpentInTree(ranks, tree);

                UiKit.Img(UiKit.Box("Tree_" + tree, frame, x, 14f, b, height - 28f), KitSprites.Rounded,
                    new Color(0f, 0f, 0f, 0.18f), true);

                var header = UiKit.Box("Header", frame, x + 6f, 20f, b - 12f, BranchHeadH);
                UiKit.Img(header, KitSprites.ButtonFace, Theme.TabIdle, true).raycastTarget = true;
                var titled = UiKit.Fill(header, Theme.Caps(tree) + "  " + Theme.Tint("(" + treeSpent + ")", Theme.HexGold),
                    TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter, 6f, 0f, 6f, 0f);
                titled.fontSize = 18;
                UiKit.OneLine(titled, 3);
                string headerTip = tree + ": " + Saga.TreeBlurb[tree] + "\n"
                    + treeSpent + " point" + (treeSpent == 1 ? "" : "s") + " spent here.\n"
                    + "Each row down needs " + Saga.PointsPerRow + " more points spent in this tree, and a perk under a line needs a rank in the perk above it.";
                HoverTip.Add(header, headerTip);

                var blurbBox = UiKit.Box("Blurb", frame, x + 6f, HeadBlockH, b - 12f, 20f);
                var blurb = UiKit.Fill(blurbBox, Saga.TreeBlurb[tree], TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);
                UiKit.OneLine(blurb, 2);
                blurb.raycastTarget = true;
                HoverTip.Add(blurbBox, headerTip);

                var grid = TreeView.Fit(x + 4f, gridTop, b - 8f, gridH, Saga.Rows, 3, 40f, HeadBlockH, true, 12f, 80f);
                grid.LeftRoom = 0f;
                grid.RightRoom = 11f;
                // Only cells that hold a perk of this tree are marked used in the grid.
                foreach (var k in kin) grid.Used.Add(TreeView.Grid.Key(k.Row, k.Col));

                // The row labels: the points spent in this tree that open each row.
                foreach (int row in kin.Select(k => k.Row).Distinct())
                {
                    int need = Saga.RowNeeds(tree, row);
                    // Rows that need no points get no label.
                    if (need <= 0) continue;
                    // A row is open once the tree's effective spend reaches its need. For example,
                    // need 10 with 6 spent says 4 more.
                    bool met = treeSpent >= need;
                    TreeView.RowLabel(frame, grid, x + 2f, 0f, row, need, met,
                        met ? "This row of " + tree + " is open: it needs " + need + " points spent here ("
                              + treeSpent + " now)."
                            : "This row opens with " + need + " points spent in " + tree + ": "
                              + (need - treeSpent) + " more.");
                }
                var route = new TreeView.Router(frame, grid);

                foreach (var k in kin)
                {
                    // Only perks with a requirement get a link, from the required perk's cell to
                    // this one. The last argument marks links into perks that hold pending points.
                    var dep = Saga.Requirement(k);
                    if (dep != null)
                        route.Link(dep.Row, dep.Col, k.Row, k.Col,
                            Saga.RequirementMet(ranks, k),
                            dep.Id, k.Id, Pending.Get(k.Id) > 0);
                }
                // Nodes are created after the links, so as later siblings they draw on top of the
                // lines.
                foreach (var k in kin) Node(frame, p, k, ranks, available, grid);
            }
        }

        // One perk node: its frame by state, the pending glow, the rank tag and caption.
        // Left-click adds a pending point, right-click removes one.
        static void Node(Transform root, Player p, Saga.Perk k, Dictionary<string, int> ranks, int available, TreeView.Grid g)
        {
            // rank is the committed rank straight from Saga; the held points are added separately.
            // The state is still figured from the effective ranks.
            int rank = Saga.Rank(p, k.Id);
            int held = Pending.Get(k.Id);
            int shown = rank + held;
            bool veiled = Saga.Veiled(p, k);
            var state = StateOf(p, k, ranks, available);
            Sprite icon = veiled ? null : UiKit.ItemIcon(k.Icon);
            // A veiled perk gets no icon at all. A perk whose item icon is missing falls back to
            // the star.
            var slot = TreeView.Node(root, g, k.Row, k.Col, icon ?? (veiled ? null : KitSprites.Star), "Perk_" + k.Id);
            switch (state)
            {
                case PerkState.Maxed:
                    UiKit.SetRarity(slot, Theme.GoldBright, 3);
                    break;
                case PerkState.Taken:
                    UiKit.SetRarity(slot, Theme.Gold, 2);
                    break;
                case PerkState.Available:
                    // An Available perk that already shows a rank keeps the Taken-style gold
                    // frame; an unranked one gets the brighter gold at weight 1.
                    UiKit.SetRarity(slot, shown > 0 ? Theme.Gold : Theme.GoldBright, shown > 0 ? 2 : 1);
                    break;
                case PerkState.Open:
                    UiKit.SetRarity(slot, Theme.TextDim, 1);
                    break;
                default:
                    UiKit.SetRarity(slot, Theme.TabRimIdle, 0);
                    break;
            }
            if (slot.Icon != null)
            {
                // The icon is full colour when it shows a rank or can take a point, grey when
                // Open, and darker grey otherwise.
                slot.Icon.color = shown > 0 || state == PerkState.Available ? Color.white
                    : state == PerkState.Open ? new Color(0.62f, 0.62f, 0.62f) : new Color(0.28f, 0.28f, 0.28f);
            }
            // Called after the state switch, so a held point overrides whatever frame the state
            // chose.
            if (held > 0) UiKit.SetRarity(slot, TreeView.PendingColor, 3);
            if (veiled) slot.Cooldown.text = Theme.Tint("?", Theme.HexDim);
            if (state == PerkState.Available || held > 0)
            {
                // The glow pulses on available or held perks, with a stronger range and the
                // pending colour when points are held.
                var pulse = slot.Root.gameObject.AddComponent<Pulse>();
                pulse.Target = slot.Glow;
                pulse.Min = held > 0 ? 0.35f : 0.15f;
                pulse.Max = held > 0 ? 0.9f : 0.55f;
                if (held > 0) slot.Glow.color = TreeView.PendingColor;
            }
            if (state == PerkState.Locked) TreeView.Lock(slot, g.Node);
            // The rank tag receives the committed rank and the held count separately.
            TreeView.RankTag(slot, rank, k.Max, g.Node, held);
            Color ink = state == PerkState.Maxed ? Theme.GoldBright
                : shown > 0 ? Theme.Gold
                : state == PerkState.Locked ? Theme.TextMuted : Theme.Text;
            TreeView.Caption(root, g, k.Row, k.Col, veiled ? "???" : k.Name, ink, slot.Root);

            // The id is copied into a local so the click lambda captures only the string, not the
            // loop's perk.
            string id = k.Id;
            var trigger = slot.Root.gameObject.AddComponent<EventTrigger>();
            var click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            click.callback.AddListener(data =>
            {
                // Event data that is not pointer data counts as a left click.
                var button = (data as PointerEventData)?.button ?? PointerEventData.InputButton.Left;
                // Right removes a held point, left adds one, and any other button does nothing and
                // returns no error.
                string err = button == PointerEventData.InputButton.Right ? RemovePending(id)
                    : button == PointerEventData.InputButton.Left ? AddPending(id)
                    : null;
                if (err != null) Toast.Show(err, Theme.Warn, 3f);
            });
            trigger.triggers.Add(click);
            // The tooltip is rebuilt on each hover with the current local player, so it reflects
            // the hold as it stands then.
            ItemTooltip.AttachText(slot.Root.gameObject, () => Tip(Player.m_localPlayer, k));
        }

        public static string Spend(string perkId)
        {
            // Spends at once through Saga.TrySpend, without the hold, then marks the page stale
            // like ApplyPending.
            var err = Saga.TrySpend(Player.m_localPlayer, perkId);
            if (err != null) Toast.Show(err, Theme.Warn, 3f);
            Saga.Version++;
            _built = null;
            return err;
        }

        // One perk's tooltip, figured with the hold: name, rank and tree, the values per rank,
        // now and at the next rank, the requirements, the pending points and a verdict.
        public static string Tip(Player p, Saga.Perk k)
        {
            if (p == null) return "";
            // Like the tree, the tooltip works from effective ranks and net free points.
            var ranks = Pending.Effective();
            int held = Pending.Get(k.Id);
            // state here is a rank count, the committed rank plus held points, not a PerkState.
            int state = Saga.Rank(p, k.Id) + held;
            int available = Available(p) - Pending.Total;
            // A veiled perk returns a short tooltip before any name, rank or requirement is shown.
            if (Saga.Veiled(p, k))
                return Theme.Tint("<b>???</b>", Theme.HexGold) + "  " + Theme.Tint(k.Tree, Theme.HexDim)
                    + "\n" + Theme.Tint("A perk of a land you have not reached yet.", Theme.HexDim);
            var tip = new StringBuilder();
            tip.Append(Theme.Tint("<b>" + k.Name + "</b>", Theme.HexGold)).Append("  ")
                .Append(Theme.Tint("Rank " + state + "/" + k.Max, state > 0 ? Theme.HexGold : Theme.HexDim)).Append("  ")
                .Append(Theme.Tint(k.Tree, Theme.HexDim));
            tip.Append("\nPer rank: ").Append(k.Describe(1));
            if (state > 0) tip.Append("\nNow: ").Append(k.Describe(state));
            // With Max 3 and a shown rank of 1, the tip lists per rank, now at rank 1 and at rank
            // 2; at Max the next-rank line is left out.
            if (state < k.Max) tip.Append("\nAt rank " + (state + 1) + ": ").Append(k.Describe(state + 1));
            if (k.NeedsPoints > 0)
            {
                int spent    = Saga.SpentInTree(ranks, k.Tree);
                // For example, NeedsPoints 10 with 6 spent in the tree gives missing 4 and reads
                // "Needs 4 more points in <tree> (6/10)".
                int missing  = k.NeedsPoints - spent;
                bool opened = missing <= 0;
                string line = opened
                    ? "Needs " + k.NeedsPoints + " points in " + k.Tree + " (done)"
                    : "Needs " + missing + " more point" + (missing == 1 ? "" : "s") + " in " + k.Tree + " (" + spent + "/" + k.NeedsPoints + ")";
                // An unmet line is still tinted good when the perk already shows a rank.
                tip.Append("\n").Append(Theme.Tint(line, opened || state > 0 ? Theme.HexGood : Theme.HexBad));
            }
            var dep = Saga.Requirement(k);
            if (dep != null)
            {
                bool met = Saga.RequirementMet(ranks, k);
                // The required perk's name stays hidden while that perk is veiled for this player.
                string line = "Needs " + (k.ReqRank > 1 ? k.ReqRank + " ranks" : "a rank") + " in " + (Saga.Veiled(p, dep) ? "???" : dep.Name);
                tip.Append("\n").Append(Theme.Tint(met ? line + " (done)" : line, met || state > 0 ? Theme.HexGood : Theme.HexBad));
            }
            tip.Append("\n").Append(Theme.Tint("1 Saga point per rank, from your account's points. Applies to all your characters. Never changes anything in combat.", Theme.HexDim));
            var state_ = StateOf(p, k, ranks, available);
            if (held > 0)
                tip.Append("\n").Append(Theme.Tint("Pending: +" + held + " (right-click to remove)", "#52ebcc"));
            // The first matching case wins, in order: maxed, available, Saga locked, locked, cap
            // reached, and otherwise no free points.
            string note = state_ == PerkState.Maxed ? Theme.Tint("Highest rank.", Theme.HexGold)
                : state_ == PerkState.Available ? Theme.Tint("Left-click to add a point · right-click to remove a pending one.", Theme.HexGood)
                : !Progress.Unlocked ? Theme.Tint("The Saga unlocks when one of your characters reaches level 20.", Theme.HexWarn)
                : state_ == PerkState.Locked ? Theme.Tint("Locked.", Theme.HexWarn)
                : Saga.Spent(p) >= Saga.Cap ? Theme.Tint(Saga.CapText(Saga.Cap), Theme.HexWarn)
                : Theme.Tint("No Saga points left. Finish deeds to earn more.", Theme.HexWarn);
            tip.Append("\n").Append(note);
            return tip.ToString();
        }

        // ---- Cards & ledger ----

        // The deeds and rewards tabs: one scrolling list of cards, deeds grouped by category.
        static void List(RectTransform body, Player p, float width)
        {
            var frame = UiKit.Stretch("Frame", body, 0f);
            UiKit.Inset(frame);

            // The list is laid out in the scroll area's content, and its height is set once all
            // cards are placed.
            var area = UiKit.ScrollView(UiKit.Stretch("Area", frame, 12f, 12f, 8f, 12f), out var scroll);

            // The card width takes the area's 12 and 8 margins plus 14 and 8 more off the body
            // width.
            float innerR = width - 12f - 8f - 14f - 8f;
            var list = new Flow(area, 0f, 4f, 4f);
            if (_view == View.Rewards)
            {
                Section(list, "Rewards", "cosmetic only, for the whole account");
                foreach (var r in Saga.Rewards) RewardCard(area, list, r, innerR);
            }
            else
            {
                // Deeds grouped by category, each with its done count.
                foreach (var g in Saga.Deeds.GroupBy(d => d.category))
                {
                    // GroupBy keeps categories in the order their first deed appears in
                    // Saga.Deeds; the done count checks each deed's id.
                    int got = g.Count(d => Progress.DeedsDone.ContainsKey(d.id));
                    Section(list, g.Key, got + " / " + g.Count());
                    foreach (var d in g) DeedCard(area, list, p, d, innerR);
                }
            }
            // The scroll height comes from where the flow ended, plus 4.
            UiKit.SetScrollHeight(area, list.Y + 4f);
        }

        static void Section(Flow list, string text, string right)
        {
            // Only sections after the first get the 14 gap above their header.
            if (list.Y > 1f) list.Space(14f);
            list.Header(text, right);
            list.Space(4f);
        }

        // An open dungeon or raid deed stays veiled until that dungeon or raid has been seen.
        public static bool DeedVeiled(Player p, Saga.Deed d)
        {
            // A done deed is never veiled, and a null deed or player counts as not veiled.
            if (d == null || p == null || Progress.DeedsDone.ContainsKey(d.id)) return false;
            // Substring drops the prefix before the lookup: 8 characters for "dungeon:" and 5 for
            // "raid:". Keys with any other prefix are never veiled.
            if (d.key.StartsWith("dungeon:"))
                return !Seen.Dungeon(p, DungeonData.Get(d.key.Substring(8)));
            return d.key.StartsWith("raid:") && !Seen.Raid(p, RaidDefs.Get(d.key.Substring(5)));
        }

        // The card's icon slot: gold when done, dimmed otherwise.
        static void Mark(RectTransform row, bool done, float h)
        {
            // The icon is centred in the card: (64 - 44) / 2 = 10 from the top.
            var slot = UiKit.Box("Icon", row, 14f, Mathf.Round((h - IconS) / 2f), IconS, IconS);
            UiKit.Img(slot, KitSprites.Slot, done ? Color.white : new Color(0.8f, 0.8f, 0.8f, 0.85f), true);
            if (done)
                UiKit.Img(UiKit.Stretch("Glow", slot, 1f), KitSprites.InnerGlow,
                    new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.3f), true);
            UiKit.Img(UiKit.Stretch("Rim", slot, 0f), KitSprites.Outline,
                done ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.95f)
                     : new Color(Theme.GoldDim.r, Theme.GoldDim.g, Theme.GoldDim.b, 0.45f), true);
            UiKit.Img(UiKit.Stretch("Diamond", slot, 12f), KitSprites.Diamond,
                done ? Theme.GoldBright : new Color(1f, 1f, 1f, 0.16f), false).preserveAspect = true;
        }

        // One deed card: name and description (veiled for an unseen land), the done date or
        // the progress bar, and the one-point tag.
        static void DeedCard(RectTransform content, Flow list, Player p, Saga.Deed d, float width)
        {
            // when is only read when the deed is done.
            bool done = Progress.DeedsDone.TryGetValue(d.id, out var when);
            bool veiled = DeedVeiled(p, d);
            float bodyH = CardMinH;
            float tagX = width - 14f - IconS;
            float right = tagX - 12f;
            // textW leaves 282 to the right of the text for the date or progress bar and the
            // points tag.
            float textW = width - TextX - 282f;
            var row = UiKit.Card(content, list.Y, bodyH, done, null, list.Left, list.Right);
            Mark(row, done, bodyH);
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", row, TextX, 10f, textW, 24f),
                veiled ? "???" : d.name, TextStyle.BodyBold,
                done ? Theme.GoldBright : veiled ? Theme.TextMuted : Theme.Text, TextAnchor.MiddleLeft), 4);
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Desc", row, TextX, 34f, textW, 20f),
                veiled ? "A deed of a place you have not come across yet." : d.description,
                TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft), 4);

            if (done)
            {
                // The finisher's name is added only when one is stored.
                string by = string.IsNullOrEmpty(when.By) ? "" : " by " + when.By;
                var whenBox = UiKit.Box("When", row, right - 200f, Mathf.Round((bodyH - EarnH) / 2f), 200f, EarnH);
                // At is read as Unix seconds and shown as a local date.
                UiKit.OneLine(UiKit.Fill(whenBox,
                    "Done " + System.DateTimeOffset.FromUnixTimeSeconds(when.At).ToLocalTime().ToString("yyyy-MM-dd") + by,
                    TextStyle.Caption, new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, 0.85f), TextAnchor.MiddleRight), 4);
            }
            else if (d.count > 1 && !veiled)
            {
                // Only multi-count deeds that are not veiled show a bar. Progress is capped at the
                // count, so 620 of 500 shows a full bar labelled "500 / 500".
                long got = System.Math.Min(Progress.Progress(d), (long)d.count);
                var bar = new ProgressBar(row, new Vector2(0f, 1f), new Vector2(right - 200f, -Mathf.Round((bodyH - EarnH) / 2f)),
                    new Vector2(200f, EarnH), Theme.Gold, 15, new Vector2(0f, 1f));
                bar.Snap((float)got / d.count);
                bar.Set((float)got / d.count, string.Format("{0:N0} / {1:N0}", got, d.count));
            }
            // Every deed shows the same one-point tag, lit when done.
            UiKit.PlaceBox(UiKit.PointsTag(row, 1, done), tagX, Mathf.Round((bodyH - 24f) / 2f), IconS, 24f);
            HoverTip.Add(row, done ? "Done: +1 Saga point for the account." : "Gives the whole account 1 Saga point, once.");

            list.Space(bodyH + CardGap);
        }

        // One reward card: name, description and its unlocked state or point progress.
        static void RewardCard(RectTransform content, Flow list, Saga.Reward d, float width)
        {
            // A reward counts as unlocked only when its id is in RewardsGot, not merely when the
            // points are reached.
            bool done = Progress.RewardsGot.Contains(d.Id);
            float bodyH = CardMinH;
            float textW = width - TextX - 160f - 28f;
            var row = UiKit.Card(content, list.Y, bodyH, done, null, list.Left, list.Right);
            Mark(row, done, bodyH);
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", row, TextX, 10f, textW, 24f),
                d.Name, TextStyle.BodyBold, done ? Theme.GoldBright : Theme.Text, TextAnchor.MiddleLeft), 4);
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Desc", row, TextX, 34f, textW, 20f),
                d.Description, TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft), 4);
            // Progress is capped at the reward's points, so 30 points toward a not-yet-got
            // 25-point reward reads "25 / 25".
            UiKit.Fill(UiKit.Box("State", row, width - 14f - 160f, Mathf.Round((bodyH - EarnH) / 2f), 160f, EarnH),
                done ? Theme.Tint("Unlocked", Theme.HexGood)
                     : Theme.Tint(System.Math.Min(Progress.Points, d.Points) + " / " + d.Points + " points", Theme.HexDim),
                TextStyle.SmallBold, Theme.Text, TextAnchor.MiddleRight);

            list.Space(bodyH + CardGap);
        }
    }
}
