/*
 * Builds the Mastery page of the hero window from the local player's class tree. Clicks on that
 * page go into a planned-point layer, and nothing is spent until Apply. Tick drives the page: it
 * keeps the plan tied to the current class and spec through SyncPending, opens or closes the page
 * on the hotkey, and calls Rebuild whenever a state signature differs from _built. Rebuild
 * snapshots the effective ranks and the point total into _eff and _total, and BuildBranch and
 * BuildNode read them for every column and node. Anything that changes the plan sets _built to
 * null, so the next Tick redraws the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The Mastery page of the hero window: a per-branch tree of nodes out of the mastery catalog.
    /// Points are planned here first and only spent on Apply. Points are reset by talking to Astrid
    /// in the camp, and Spec 2 is unlocked in Jarlsheim.
    /// </summary>
    public static class MasteryPanel
    {
        // Body top edge.
        private const float GridTop = 52f;
        /// <summary>
        /// Horizontal space between the branch columns. Rebuild takes two of these gaps out of the
        /// content width before it splits the rest three ways.
        /// </summary>
        private const float ColumnGap = 16f;
        /// <summary>
        /// Header bar height. It also sets the distance from the info icon's x to the Apply button:
        /// with the 22-wide icon that leaves a 12-unit gap.
        /// </summary>
        private const float HeadH = 34f;
        private const float HeadToGrid = 14f;

        /// <summary>
        /// Added to the grid's left edge and taken off its width in BuildBranch. At zero the grid
        /// spans the column unchanged.
        /// </summary>
        private const float RuleW = 0f;

        /// <summary>
        /// Signature of the last build. Setting it to null makes the next Tick rebuild, even when
        /// none of the signature's inputs changed.
        /// </summary>
        private static string _built;
        /// <summary>
        /// Effective ranks (committed plus pending) captured in Rebuild. Columns and nodes are
        /// drawn from this snapshot rather than from the live player.
        /// </summary>
        private static Dictionary<string, int> _eff = new Dictionary<string, int>();
        /// <summary>
        /// Point total captured in Rebuild and passed to CanLearnWith for every node in the same
        /// build.
        /// </summary>
        private static int _total;

        /// <summary>The class whose icons the open tree is drawn with.</summary>
        private static string ShownClass;

        /// <summary>
        /// Looks up a node by id in the local player's class tree and reports the branch that holds
        /// it. Branches are searched in order and the first match wins. With no tree or no match,
        /// both outputs are null and the result is false.
        /// </summary>
        private static bool Find(string id, out MasteryTrees.Branch b, out MasteryTrees.Node n)
        {
            b = null;
            n = null;
            MasteryTrees.Branch[] tree = MasteryTrees.For(ClassRegistry.Of(Player.m_localPlayer)?.Id);
            if (tree == null)
            {
                return false;
            }
            foreach (MasteryTrees.Branch x in tree)
            {
                n = x.Nodes.FirstOrDefault(m => m.Id == id);
                if (n != null)
                {
                    b = x;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pending point layer: everything the Mastery page knows about a planned spend is in one place,
        /// the same object the page paints from.
        /// </summary>
        public static PendingSpend Pending => _pend ?? (_pend = new PendingSpend
        {
            Committed = () => MasteryTrees.RanksCopy(Player.m_localPlayer),
            Check = (ranks, id) =>
            {
                // Check runs against the ranks dictionary it is handed rather than the player's
                // committed ranks, so the pending layer can test a hypothetical spend. It returns
                // null when the point is allowed and a reason otherwise.
                if (!Find(id, out MasteryTrees.Branch b, out MasteryTrees.Node n))
                {
                    return "There is no such node.";
                }
                // The player's full point total is the budget here. CanLearnWith supplies the
                // refusal text through why.
                return MasteryTrees.CanLearnWith(ranks, MasteryTrees.TotalFor(Player.m_localPlayer), b, n, out string why)
                           ? null
                           : why;
            },
            Tier = id => Find(id, out _, out MasteryTrees.Node n) ? n.Tier : 0,
            NameOf = id => Find(id, out _, out MasteryTrees.Node n) ? n.Name : id,
            Commit = id =>
                Find(id, out MasteryTrees.Branch b, out MasteryTrees.Node n)
                    && MasteryTrees.Learn(Player.m_localPlayer, b, n)
                    ? null
                    : "A point could not be spent.",
        });
        /// <summary>Spend one planned point on a node.</summary>
        public static string AddPending(string id)
        {
            // Syncing first drops a plan made under another class or spec before the new point is
            // added to it.
            SyncPending(Player.m_localPlayer);
            string err = Pending.TryAdd(id);
            // Clearing the signature forces a redraw on the next Tick, so the node's ring and rank
            // tag show the new plan.
            _built = null;
            return err;
        }

        /// <summary>Hand one planned point back.</summary>
        public static string RemovePending(string id)
        {
            // Same sync as AddPending, so a stale plan cannot have points taken back from it.
            SyncPending(Player.m_localPlayer);
            string err = Pending.TryRemove(id);
            _built = null;
            return err;
        }

        /// <summary>Commit every planned point.</summary>
        public static string ApplyPending()
        {
            // Each planned point goes through the Commit delegate above. The returned string is
            // the error, or null.
            string err = Pending.Apply();
            _built = null;
            return err;
        }

        /// <summary>Drop every planned point, with nothing spent.</summary>
        public static void CancelPending()
        {
            // The plan is cleared without the Commit delegate being called.
            Pending.Clear();
            _built = null;
        }

        /// <summary>
        /// A plan belongs to one class and one spec; a change of either drops it.
        /// </summary>
        private static void SyncPending(Player p)
        {
            // The key is class id and active spec joined by a bar, for example "x|1". Switching to
            // spec 2 gives "x|2", which differs, so the plan is cleared. With no player the key is
            // empty.
            string key = p == null ? "" : string.Format("{0}|{1}", ProgressionData.Get(p).ClassId, MasteryTrees.ActiveSpec(p));
            if (key != _pendKey)
            {
                _pendKey = key;
                // Before the first use of Pending there is no plan to clear, so only the key is
                // recorded.
                _pend?.Clear();
            }
        }

        /// <summary>
        /// Settles a plan when the window goes away. A failed commit is shown as a toast, since this
        /// path has nowhere else to put the error.
        /// </summary>
        public static void OnLeave()
        {
            // With no plan object or no planned points there is nothing to settle.
            if (_pend == null || _pend.Total == 0)
            {
                return;
            }
            // The callback also resets the signature, so a reopened page does not show the plan
            // state it had before leaving.
            _pend.AskLeave(
                err =>
                {
                    if (err != null)
                    {
                        Toast.Show(err, Theme.Warn);
                    }
                    _built = null;
                },
                null);
        }

        #region visibility

        /// <summary>
        /// The page counts as open only while the hero window is showing its Mastery page.
        /// </summary>
        public static bool IsOpen => HeroWindow.Showing(HeroWindow.Page.Mastery);

        /// <summary>
        /// With no local player the page is closed and nothing else runs. Otherwise the plan is
        /// synced first on every call, so a class or spec change drops it even while the page is
        /// hidden.
        /// </summary>
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (IsOpen)
                {
                    Close();
                }
                return;
            }

            SyncPending(p);

            if (IsOpen)
            {
                // Esc or the Mastery hotkey closes an open page. The early return skips the
                // rebuild for a page that is going away.
                if (UiKit.EscPressed() || ZInput.GetKeyDown(Plugin.MasteryKey.Value))
                {
                    Close();
                    return;
                }

                // The signature leaves out unspent XP and the counters on the vitals, so a kill
                // doesn't tear the tree down and rebuild it once a second.
                string sig = string.Format("{0}|{1}|{2}|{3}|{4}|{5}",
                    ProgressionData.Get(p).ClassId, ProgressionData.Get(p).Level, MasteryTrees.Spent(p),
                    MasteryTrees.ActiveSpec(p), MasteryTrees.Spec2Unlocked(p), _pend?.Version);
                // A change in any part of the signature, including the plan's Version, rebuilds
                // the whole body.
                if (sig != _built)
                {
                    Rebuild(p, sig);
                }

                // The window is placed on every call while open, not only after a rebuild.
                HeroWindow.Place();
            }
            else if (ZInput.GetKeyDown(Plugin.MasteryKey.Value) && HeroWindow.CanOpen())
            {
                Open();
            }
        }

        /// <summary>
        /// Clearing the signature first means the first Tick after showing rebuilds, instead of
        /// treating an earlier build as current.
        /// </summary>
        public static void Open()
        {
            _built = null;
            HeroWindow.Show(HeroWindow.Page.Mastery);
        }

        /// <summary>
        /// Closing an already hidden page is a no-op, so Tick can call this without checking.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            HeroWindow.Hide();
        }

        #endregion

        #region build

        /// <summary>
        /// The signature is stored before building, so a build that returns early still counts as
        /// done for this state.
        /// </summary>
        private static void Rebuild(Player p, string sig)
        {
            _built = sig;
            HeroWindow.RefreshHeader();
            // The new body container is the parent of everything drawn below.
            RectTransform bodyTxf = HeroWindow.NewContent();

            float bw = HeroWindow.ContentWidth;
            ClassDef cls = ClassRegistry.Of(p);
            ShownClass = cls?.Id;
            MasteryTrees.Branch[] tree = MasteryTrees.For(cls?.Id);

            #region spec row

            RectTransform strip = UiKit.TopRow("Strip", bodyTxf, 0f, 44f);

            // Every mastery costs a point at least, so the pool is what's left over.
            int points = MasteryTrees.Available(p);
            // Available points minus planned points gives the number shown. For example, 7
            // available with 3 pending reads "4 points available · 3 pending".
            int total = MasteryTrees.TotalPoints(p);
            int pend = Pending.Total;
            _total = total;
            // The snapshot is taken once here. BuildBranch and BuildNode then share it for every
            // column and node.
            _eff = Pending.Effective();
            points -= pend;
            // A total of zero replaces the whole points line with the level message.
            string left = total == 0
                ? string.Format("Mastery points start at level {0}", 10)
                : Theme.Tint(points.ToString(), Theme.HexGold) + " point" + (points == 1 ? "" : "s") + " available"
                  + (pend > 0 ? Theme.Tint(string.Format(" · {0} pending", pend), "#52ebcc") : "")
                  + "  " + Theme.Tint(string.Format("·  {0} / {1} spent", MasteryTrees.Spent(p), total), Theme.HexDim);
            Text label = UiKit.RowText(strip, left, TextStyle.BodyBold, 4f, 520f);

            // The info icon sits just after the label, only as far out as the text actually runs.
            float infoX = 4f + Mathf.Min(500f, label.preferredWidth) + 10f;
            InfoIcon(strip, infoX);

            // The Apply and Cancel buttons start one header height to the right of the info icon's
            // x position.
            float x = infoX + HeadH;
            // A null error toasts "Points applied." in the default colour. Any other result toasts
            // the error in the warning colour.
            Button apply = UiKit.Button(strip, "Apply", ButtonKind.Primary, () =>
            {
                string err = ApplyPending();
                Toast.Show(err ?? "Points applied.", err == null ? (Color?)null : Theme.Warn);
            }, pend > 0, true, 90f);
            UiKit.PlaceInRow((RectTransform)apply.transform, x, 90f, ((RectTransform)apply.transform).sizeDelta.y);
            Button cancel = UiKit.Button(strip, "Cancel", ButtonKind.Secondary, CancelPending, pend > 0, true, 90f);
            // Cancel sits 98 to the right of Apply: Apply's 90 width plus an 8 gap.
            UiKit.PlaceInRow((RectTransform)cancel.transform, x + 98f, 90f, ((RectTransform)cancel.transform).sizeDelta.y);
            SpecButtons(strip, p);

            #endregion

            // Without a tree the spec strip is still shown, and only the columns are replaced by
            // the message.
            if (tree == null)
            {
                UiKit.Label(bodyTxf, "Choose a class first.", TextStyle.Body, Theme.TextDim,
                    TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 30f));
                return;
            }

            // The width is always split into three columns whatever the branch count. For example,
            // a width of 700 gives (700 - 32) / 3 ≈ 222.7 per column.
            float branchW = (bw - 2 * ColumnGap) / 3f;
            float bodyH = HeroWindow.ContentHeight - GridTop - 4f;

            // Rows are the highest tier plus one, so tiers 0 to 4 give 5 rows. A tree with no
            // nodes falls back to a single row.
            int rowsNeeded = tree.SelectMany(b => b.Nodes).Select(n => n.Tier).DefaultIfEmpty(0).Max() + 1;

            for (int i = 0; i < tree.Length; i++)
            {
                // Column i starts at i times the column width plus one gap.
                BuildBranch(bodyTxf, p, tree[i], i * (branchW + ColumnGap), branchW, bodyH, rowsNeeded);
            }
        }

        /// <summary>
        /// The "i" beside the points line; hovering it explains how the tree is used.
        /// </summary>
        private static void InfoIcon(RectTransform strip, float x)
        {
            // The info icon is a 22 by 22 box placed at the x the caller worked out from the label
            // width.
            RectTransform box = UiKit.InRow("Info", strip, x, 22f, 22f);
            // Only the ring takes raycasts, so the hover tip fires on it. The "i" text on top has
            // raycasts off so it does not intercept the pointer.
            UiKit.Img(box, KitSprites.RingThin, new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.7f), false).raycastTarget = true;
            UiKit.Fill(box, "i", TextStyle.SmallBold, Theme.Gold, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f).raycastTarget = false;
            HoverTip.Add(box, Hint);
        }

        private const string Hint =
            "Left-click a node to add a point, right-click to take a pending one back, then press Apply. " +
            "A locked node tells you how many more points its branch needs. Reset your points at Astrid in the camp.";

        /// <summary>
        /// Both spec buttons go on the strip's right side. Spec 2 is placed first at the edge, and
        /// Spec 1 goes to its left.
        /// </summary>
        private static void SpecButtons(RectTransform strip, Player p)
        {
            int active = MasteryTrees.ActiveSpec(p);
            float x = 0f;

            for (int s = 2; s >= 1; s--)
            {
                // The loop counter is copied so each click handler keeps its own spec number. The
                // closure would otherwise see the counter's final value.
                int spec = s;
                bool locked = s == 2 && !MasteryTrees.Spec2Unlocked(p);
                string label = locked ? "Spec 2: unlock in Jarlsheim"
                    : s == active ? string.Format("Spec {0} (active)", s)
                    : string.Format("Switch to Spec {0}", s);
                Button b = UiKit.Button(strip, label, s == active ? ButtonKind.Primary : ButtonKind.Secondary,
                    () =>
                    {
                        // The unlock is checked again at click time, since it can change after the
                        // button was built.
                        if (spec == 2 && !MasteryTrees.Spec2Unlocked(p))
                        {
                            Toast.Show(MasteryTrees.Spec2Hint() + " (" + Economy.Format(350000L, false) + ").");
                            return;
                        }
                        // Switching takes the points you spent with you, so this asks first when a
                        // plan is in the air and leaves you where you are if you decline to drop it.
                        Pending.AskLeave(
                            err =>
                            {
                                if (err != null)
                                {
                                    Toast.Show(err, Theme.Warn);
                                }
                            },
                            () =>
                            {
                                // The switch result message is shown either way, and the cleared
                                // signature redraws the tree for the new spec.
                                MasteryTrees.SwitchSpec(p, spec, out string msg);
                                Toast.Show(msg);
                                _built = null;
                            });
                    },
                    s != active || locked, true, 0f);
                RectTransform bt = (RectTransform)b.transform;
                UiKit.PlaceInRow(bt, x, bt.sizeDelta.x, bt.sizeDelta.y, fromRight: true);
                // Each next button moves left by the width of the last one plus 8.
                x += bt.sizeDelta.x + 8f;
            }
        }

        /// <summary>
        /// One column: a header over a tree whose height, width and rows are all derived from
        /// the panel rather than left to default, so whatever size the player has made the window
        /// the nodes stretch with it.
        /// </summary>
        private static void BuildBranch(Transform root, Player p, MasteryTrees.Branch branch,
            float x, float w, float h, int rows)
        {
            // The spend counted here includes pending points, so headers, row labels and gates
            // react to the plan before it is applied.
            int spent = MasteryTrees.SpentIn(_eff, branch);
            RectTransform col = UiKit.Box("Column_" + branch.Name, root, x, GridTop, w, h);
            UiKit.Inset(col);

            // The grid's vertical offset passed to TreeView.Fit, and also taken off the height it
            // gets.
            const float strip = 108f;

            #region header

            // The header is inset 8 from the column's left edge and one column gap narrower than
            // the column.
            RectTransform head = UiKit.Box("Header", root, x + 8f, 60f, w - ColumnGap, HeadH);
            UiKit.Img(head, KitSprites.ButtonFace, Theme.TabIdle, true).raycastTarget = true;

            RectTransform icon = UiKit.InRow("Icon", head, 8f, 26f, 26f);
            UiKit.Img(icon, Icons.Spec(ShownClass, branch), Color.white, false).preserveAspect = true;
            Text name = UiKit.Fill(head, Theme.Caps(branch.Name) + "  " + Theme.Tint(string.Format("({0})", spent), Theme.HexGold),
                TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter, 36f, 0f, 8f, 0f);
            // The font size is set after the style is applied, so 18 is used whatever
            // TextStyle.Header sets.
            name.fontSize = 18;
            UiKit.OneLine(name, 3);

            // The bought mastery per point is called out in the hover, it's the one thing a tree
            // node never says about the mastery underneath it.
            ItemTooltip.AttachText(head.gameObject, () => Theme.Tint("<b>" + branch.Name + "</b>", Theme.HexGold)
                    + "  " + Theme.Tint(string.Format("{0} point{1} spent", spent, spent == 1 ? "" : "s"), Theme.HexDim)
                    + "\n" + branch.Description
                    + "\n" + Theme.Tint(MasteryTrees.RoleText(branch.Role), Theme.HexDim)
                    + (SpecMastery.PerPoint(branch.Name) != null ? "\n" + Theme.Tint("Mastery, per point: " + SpecMastery.PerPoint(branch.Name), Theme.HexGold) : "")
                    + "\n" + Theme.Tint(string.Format("Each row down needs {0} more points spent in {1}.", 5, branch.Name), Theme.HexDim));

            #endregion

            const float gap = 56f;
            // The grid gets the column's x and width minus the 4 and 8 margins. Its height runs
            // from the strip offset to 6 above the column bottom. Its rows come from Rebuild, so
            // every column shares the same row count.
            TreeView.Grid g = TreeView.Fit(x + 4f + RuleW, strip, w - 8f - RuleW,
                GridTop + h - 6f - strip, rows, 4, HeadH, gap, true, HeadToGrid, 40f);
            g.LeftRoom = 0f;
            g.RightRoom = 4f;

            List<MasteryTrees.Node> nodes = branch.Nodes;
            foreach (MasteryTrees.Node n in nodes)
            {
                // Every cell a node occupies is recorded by tier and column in the grid.
                g.Used.Add(TreeView.Grid.Key(n.Tier, n.Col));
            }

            // Each tier used gets one label with a cost of tier times 5. Tier 0 costs nothing and
            // gets no label. For example, tier 3 costs 15, and with 12 spent the text says 3 more.
            foreach (int tier in nodes.Select(n => n.Tier).Distinct())
            {
                int cost = tier * 5;
                if (cost > 0)
                {
                    TreeView.RowLabel(root, g, x + 4f, 0f, tier, cost, spent >= cost,
                        spent >= cost
                            ? string.Format("This row of {0} is open: it needs {1} points spent here ({2} now).", branch.Name, cost, spent)
                            : string.Format("This row opens with {0} points spent in {1}: {2} more.", cost, branch.Name, cost - spent));
                }
            }

            // The router draws into the same root and grid that the nodes use.
            TreeView.Router router = new TreeView.Router(root, g);

            #region links

            // Only a prerequisite found in this branch gets a link, and an unknown Requires id is
            // skipped. The link is lit when the prerequisite's effective rank reaches its maximum,
            // and flagged when the child node has pending points.
            foreach (MasteryTrees.Node n in nodes.Where(n => n.Requires != null))
            {
                MasteryTrees.Node req = nodes.FirstOrDefault(r => r.Id == n.Requires);
                if (req != null)
                {
                    router.Link(req.Tier, req.Col, n.Tier, n.Col,
                        (_eff.TryGetValue(req.Id, out int rr) ? rr : 0) >= req.MaxRanks, req.Id, n.Id, Pending.Get(n.Id) > 0);
                }
            }

            #endregion

            // Nodes are created after the links, so in UI draw order they sit on top of the lines.
            foreach (MasteryTrees.Node n in nodes)
            {
                BuildNode(root, p, branch, n, g);
            }
        }

        #region nodes

        private static void BuildNode(Transform root, Player p, MasteryTrees.Branch branch, MasteryTrees.Node node, TreeView.Grid g)
        {
            // Committed and pending ranks are kept apart here. Their sum drives the colours, and
            // the rank tag gets them separately.
            int ranks = MasteryTrees.Rank(p, node.Id);
            int pend = Pending.Get(node.Id);
            int display = ranks + pend;
            // The learn check uses the build-time snapshot of effective ranks and total points.
            bool canLearn = MasteryTrees.CanLearnWith(_eff, _total, branch, node, out string why);
            bool rowOpen = MasteryTrees.SpentIn(_eff, branch) >= node.Tier * 5;
            bool capstone = node.IsCapstone;
            bool mastered = display >= node.MaxRanks;

            UiKit.SlotView s = TreeView.Node(root, g, node.Tier, node.Col, Icons.Node(ShownClass, branch, node), "Node_" + node.Id);
            // Ring colour priority: any pending point, then mastered, then some rank, then
            // learnable, else the idle rim.
            Color ring = pend > 0 ? TreeView.PendingColor : mastered ? Theme.GoldBright : display > 0 ? Theme.Good : canLearn ? Theme.Text : Theme.TabRimIdle;
            UiKit.SetRarity(s, ring, (mastered || display > 0) || canLearn ? 2 : 0);
            // The icon is full colour when ranked or learnable, dimmed to 0.55 grey when only the
            // row is open, and to 0.3 when the row is still closed.
            s.Icon.color = display > 0 || canLearn ? Color.white : (rowOpen ? new Color(0.55f, 0.55f, 0.55f) : new Color(0.3f, 0.3f, 0.3f));

            // Corner star for a capstone.
            if (capstone)
            {
                // The star is 30% of the node size, clamped to 12 to 18 and rounded. A node size
                // of 48 gives 14.4, so 14.
                float size = Mathf.Round(Mathf.Clamp(g.Node * 0.3f, 12f, 18f));
                UiKit.Img(UiKit.Rect("Capstone", s.Root, new Vector2(0f, 1f), new Vector2(3f, -3f),
                    new Vector2(size, size), new Vector2(0f, 1f)), KitSprites.Star, Theme.GoldBright, false)
                    .raycastTarget = false;
            }

            // Pending nodes pulse brighter (0.35 to 0.9) than learnable ones (0.15 to 0.55).
            // Mastered nodes without pending points do not pulse.
            if (pend > 0 || canLearn && !mastered)
            {
                Pulse pu = s.Root.gameObject.AddComponent<Pulse>();
                pu.Target = s.Glow;
                pu.Min = pend > 0 ? 0.35f : 0.15f;
                pu.Max = pend > 0 ? 0.9f : 0.55f;
                if (pend > 0)
                {
                    s.Glow.color = TreeView.PendingColor;
                }
            }

            TreeView.RankTag(s, ranks, node.MaxRanks, g.Node, pend);

            Color nameCol = mastered ? Theme.GoldBright : display > 0 ? Theme.Good : canLearn ? Theme.Text : Theme.TextMuted;
            TreeView.Caption(root, g, node.Tier, node.Col, node.Name, nameCol, s.Root);

            EventTrigger et = s.Root.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            click.callback.AddListener(data =>
            {
                // An event without pointer data counts as a left click. Any button other than left
                // or right does nothing.
                PointerEventData.InputButton button = (data as PointerEventData)?.button ?? PointerEventData.InputButton.Left;
                string err = button == PointerEventData.InputButton.Right ? RemovePending(node.Id)
                    : button == PointerEventData.InputButton.Left ? AddPending(node.Id) : null;
                if (err != null)
                {
                    Toast.Show(err, Theme.Warn);
                }
            });
            et.triggers.Add(click);

            // The tooltip text is produced on hover from the live player, not from this build's
            // snapshot.
            ItemTooltip.AttachText(s.Root.gameObject, () => Tip(Player.m_localPlayer, branch, node));
        }

        /// <summary>
        /// The hover text for one node: rank, effect text scaled to the current and next rank,
        /// the gates it still needs and what a click will do.
        /// </summary>
        public static string Tip(Player p, MasteryTrees.Branch branch, MasteryTrees.Node node)
        {
            // Without a player the tip is empty.
            if (p == null)
            {
                return "";
            }

            // Effective ranks (committed plus pending) drive every figure and gate here, with the
            // pending count broken out below so a planned point reads as a planned point
            Dictionary<string, int> eff = Pending.Effective();
            int pend = Pending.Get(node.Id);
            // Unlike BuildNode, the rank here already includes pending points, and every figure
            // below uses it.
            int ranks = MasteryTrees.Rank(p, node.Id) + pend;
            int sp = MasteryTrees.SpentIn(eff, branch);
            // The learn check reads a fresh Effective() and TotalFor() rather than the build
            // snapshot, so the tip follows the live plan.
            bool can = MasteryTrees.CanLearnWith(eff, MasteryTrees.TotalFor(p), branch, node, out string why);
            bool maxed = ranks >= node.MaxRanks;
            StringBuilder sb = new StringBuilder();
            sb.Append(Theme.Tint("<b>" + (node.IsCapstone ? "★ " : "") + node.Name + "</b>", Theme.HexGold))
              .Append("  ").Append(Theme.Tint(string.Format("Rank {0}/{1}", ranks, node.MaxRanks),
                  ranks > 0 ? Theme.HexGold : Theme.HexDim))
              .Append("  ").Append(Theme.Tint(branch.Name, Theme.HexDim));
            sb.Append("\n").Append(node.Text);
            // Scaled effect text appears only for a node with at least one rank. The next-rank
            // line is also dropped once the node is maxed.
            string shownNow = ranks > 0 ? Scaled(node, ranks) : null;
            string shownNext = ranks > 0 && !maxed ? Scaled(node, ranks + 1) : null;
            if (shownNow != null)
            {
                sb.Append("\n").Append(Theme.Tint("Now: ", Theme.HexDim)).Append(shownNow);
            }

            if (shownNext != null)
            {
                sb.Append("\n").Append(Theme.Tint(string.Format("At rank {0}: ", ranks + 1), Theme.HexDim)).Append(shownNext);
            }

            // Same row gate as the labels: tier times 5 points spent in this branch. Tier 0 adds
            // no line.
            int need = node.Tier * 5;
            if (need > 0)
            {
                int left = need - sp;
                sb.Append("\n").Append(left <= 0
                    ? Theme.Tint(string.Format("Needs {0} points in {1} (done)", need, branch.Name), Theme.HexGood)
                    : Theme.Tint(string.Format("Needs {0} more point{1} in {2} ({3}/{4})",
                          left, left == 1 ? "" : "s", branch.Name, sp, need), Theme.HexBad));
            }

            // The prerequisite is only looked up inside this branch. It counts as met when its
            // effective rank reaches its maximum.
            MasteryTrees.Node prereq = node.Requires != null ? branch.Nodes.FirstOrDefault(x => x.Id == node.Requires) : null;
            if (prereq != null)
            {
                int pr = eff.TryGetValue(prereq.Id, out int q) ? q : 0;
                sb.Append("\n").Append(Theme.Tint(string.Format("Needs {0} at max rank ({1}/{2})", prereq.Name, pr, prereq.MaxRanks),
                    pr >= prereq.MaxRanks ? Theme.HexGood : Theme.HexBad));
            }

            if (pend > 0)
            {
                sb.Append("\n").Append(Theme.Tint(string.Format("Pending: +{0} (right-click to remove)", pend), "#52ebcc"));
            }

            // Only one closing line is shown. A learnable node gets the click hint, else a maxed
            // node says so, else a reason from CanLearnWith is shown unless it starts with
            // "Needs".
            if (can)
            {
                sb.Append("\n").Append(Theme.Tint("Left-click to add a point · right-click to remove a pending one.", Theme.HexGood));
            }
            else if (maxed)
            {
                sb.Append("\n").Append(Theme.Tint("Maxed.", Theme.HexGold));
            }
            else if (why != null && !why.StartsWith("Needs"))
            {
                sb.Append("\n").Append(Theme.Tint(why + ".", Theme.HexWarn));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns null unless the node has more than one rank, text containing " per rank" and at
        /// least one effect.
        /// </summary>
        private static string Scaled(MasteryTrees.Node node, int rank)
        {
            if (node.MaxRanks <= 1 || node.Text == null || !node.Text.Contains(" per rank") || node.Effects.Count == 0)
            {
                return null;
            }

            string shown = node.Text;
            int from = 0;
            // Each effect's per-rank number is looked up in order, starting after the last
            // replacement, and replaced by that number times the rank. For example, "+2 armor per
            // rank and 0.5% speed per rank" at rank 3 becomes "+6 armor and 1.5% speed".
            foreach (MasteryTrees.Effect e in node.Effects)
            {
                string one = e.PerRank.ToString("0.##", CultureInfo.InvariantCulture);
                // The lookarounds match only a whole number, so a per-rank 2 does not hit the 2
                // inside 12 or 0.25.
                Match at = new Regex("(?<![\\d.])" + Regex.Escape(one) + "(?![\\d.])").Match(shown, from);
                if (!at.Success)
                {
                    // If any effect's number cannot be found, no scaled text is returned, and Tip
                    // leaves out the Now and next-rank lines.
                    return null;
                }
                string value = (e.PerRank * rank).ToString("0.##", CultureInfo.InvariantCulture);
                shown = shown.Substring(0, at.Index) + value + shown.Substring(at.Index + at.Length);
                from = at.Index + value.Length;
            }

            return shown.Replace(" per rank", "");
        }

        /// <summary>
        /// Created on first use of Pending and shared by every path that plans or commits points.
        /// </summary>
        private static PendingSpend _pend;
        /// <summary>
        /// Class and spec key of the current plan. SyncPending clears the plan when the key
        /// changes.
        /// </summary>
        private static string _pendKey;

        #endregion

        #endregion
    }
}
