using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /** The shared arrowed-tree vocabulary:
     *    - Fit:    a uniform grid whose node size gives up room before the cell height does
     *    - Router: the links between nodes, routed through the bands and gutters of that grid
     *    - Audit:  every node, its parts and the links checked for overlaps */
    public static class TreeView
    {
        public static readonly Color PendingColor = new Color(0.32f, 0.92f, 0.8f, 1f);
        /// <summary>
        /// Must match PendingColor, for the rich-text tag in RankTag.
        /// </summary>
        public const string PendingHex = "#52ebcc";
        public const float MinBand = 14f; // smallest band between nodes the links still clear by
        public const float CaptionLine = 20f; // one caption line

        /** One snapped snapshot of the routing grid. Everything a node, band, caption or link
         *  needs is a query on this, so the draw side never recomputes a number by hand. */
        public sealed class Grid
        {
            public int Rows, Cols;
            public float X, Y, CellW, CellH, Node, CaptionH, LeftRoom, RightRoom;
            public HashSet<long> Used = new HashSet<long>();

            /// <summary>
            /// Row in the high bits, column in the low 16; columns must stay below 65536 to keep
            /// keys apart. Key(2, 3) = 131075.
            /// </summary>
            public static long Key(int row, int col) { return (long)row << 16 | (uint)col; }
            public bool Has(int row, int col) { return Used.Contains(Key(row, col)); }
            public float CenterX(int col) { return X + (col + 0.5f) * CellW; }
            /** The node block sits centred in its cell, between the row above's band and its own. */
            public float Top(int row)
            {
                // Centres node, caption and one MinBand in the cell. With CellH 100, Node 48 and
                // CaptionH 20, the offset is (100 − 48 − 20 − 14) / 2 = 9.
                return Y + row * CellH + Mathf.Round((CellH - Node - CaptionH - MinBand) / 2f);
            }
            public float NodeBottom(int row) { return Top(row) + Node; }
            public float ContentBottom(int row) { return NodeBottom(row) + CaptionH; }
            /** The band's middle: halfway between a row's caption and the next row's nodes. */
            public float Band(int row) { return Mathf.Round((ContentBottom(row) + Top(row + 1)) / 2f); }
            /// <summary>
            /// The full gap from a caption's bottom to the next row's nodes. In the example above
            /// it is 100 − 48 − 20 = 32, from 77 to 109, so Band(0) falls at 93.
            /// </summary>
            public float BandH { get { return CellH - Node - CaptionH; } }
            /** Gutter k's x: the left edge of column k. */
            public float GutterX(int k) { return X + k * CellW; }
            /** The room between two neighbouring nodes. */
            public float GutterW { get { return CellW - Node; } }
            public Rect NodeRect(int row, int col)
            {
                return new Rect(CenterX(col) - Node / 2f, Top(row), Node, Node);
            }
            public float Height { get { return Rows * CellH; } }
        }

        /** Fits an arrowed requirement tree into a box. Nodes take the room they can up to
         *  maxNode; when a caption line no longer fits beside the smallest node, the captions
         *  are dropped instead. The cell height is capped at node + caption + maxBand and the
         *  tree centres vertically in what's left. */
        public static Grid Fit(float x, float y, float w, float h, int rows, int cols,
                               float minNode, float maxNode, bool captions,
                               float minGutter = 16f, float maxBand = 80f)
        {
            rows = Mathf.Max(1, rows);
            cols = Mathf.Max(1, cols);
            float cellW = w / cols, cellH = h / rows, cap = captions ? CaptionLine : 0f;
            // The node takes the smallest of maxNode, the cell width less minGutter, and the cell
            // height less a caption line and MinBand.
            float node = Mathf.Min(maxNode, cellW - minGutter, cellH - cap - MinBand);
            // Captions give way before the node drops below minNode; the retry reclaims their
            // line.
            if (captions && node < minNode) { cap = 0f; node = Mathf.Min(maxNode, cellW - minGutter, cellH - MinBand); }
            // Whole pixels, and never under minNode even in a smaller cell, so a cramped tree
            // overflows instead.
            node = Mathf.Floor(Mathf.Max(minNode, node));
            float natural = node + cap + maxBand;
            // Example: a 400×600 box, 3×5 cells, nodes 32–56 with captions. Cells are 80×200, the
            // node is min(56, 64, 166) = 56, and the cell height is capped to 56 + 20 + 80 = 156.
            if (cellH > natural) cellH = natural;
            float gridH = cellH * rows;
            // The grid centres in the spare height, then moves 7px down. Above, 600 − 468 leaves
            // 132, so Y = y + 66 + 7. LeftRoom and RightRoom stay 0 here.
            return new Grid {
                Rows = rows, Cols = cols, X = x, Y = y + Mathf.Round(Mathf.Max(0f, h - gridH) / 2f) + Mathf.Round(7f),
                CellW = cellW, CellH = cellH, Node = node, CaptionH = cap
            };
        }

        /** A tree node: the icon framed as itself, centred in its cell. */
        public static UiKit.SlotView Node(Transform parent, Grid g, int row, int col, Sprite icon,
                                          string name)
        {
            var s = UiKit.Slot(parent, g.Node, icon);
            Rect r = g.NodeRect(row, col);
            UiKit.PlaceBox(s.Root, r.x, r.y, r.width, r.height);
            s.Root.name = name;
            s.Root.gameObject.AddComponent<TreeNodeMark>();
            return s;
        }

        /** The rank tag on a slot's bottom-right corner: one look everywhere. Pending levels
         *  write "rank+pending/max" with the pending part in the teal that marks "still to come";
         *  the plate widens for two-digit maxima and for a pending part. */
        public static RectTransform RankTag(UiKit.SlotView slot, int rank, int max, float node,
                                            int pending = 0)
        {
            // Plate height stays within 16–19px. A 48px node gives 17; the width is then 30, or 39
            // for a max of 10 and up, and 59 with a pending part as well.
            float plateH = Mathf.Round(Mathf.Clamp(node * 0.36f, 16f, 19f));
            float plateW = Mathf.Round(plateH * (max >= 10 ? 2.3f : 1.75f) * (pending > 0 ? 1.5f : 1f));
            var plate = UiKit.Rect("Rank", slot.Root, new Vector2(1, 0), new Vector2(-2, 2),
                                   new Vector2(plateW, plateH), new Vector2(1, 0));
            // Pending levels count toward maxed, so a rank that will reach max with them already
            // shows gold.
            bool maxed = rank + pending >= max, any = rank > 0;
            UiKit.Img(plate, KitSprites.Rounded, new Color(0, 0, 0, 0.82f), true).raycastTarget = false;
            // The rim is teal while anything is pending, gold once maxed, and otherwise faint
            // white, a little brighter once a rank is held.
            UiKit.Img(UiKit.Stretch("Rim", plate, 0), KitSprites.Outline,
                      pending > 0 ? new Color(PendingColor.r, PendingColor.g, PendingColor.b, 0.90f)
                      : maxed ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.75f)
                      : new Color(1, 1, 1, any ? 0.22f : 0.12f), true).raycastTarget = false;
            string text = pending > 0 ? rank + "<color=" + PendingHex + ">+" + pending + "</color>/" + max
                                      : rank + "/" + max;
            var t = UiKit.Fill(plate, text, TextStyle.HudSmall,
                               maxed ? Theme.GoldBright : any ? Theme.Good : Theme.TextMuted,
                               TextAnchor.MiddleCenter);
            t.fontSize = 14; t.horizontalOverflow = HorizontalWrapMode.Overflow; t.raycastTarget = false;
            // Added to the node's parts so the audit checks the tag too.
            Mark(slot.Root).Parts.Add(plate);
            return plate;
        }

        /** The padlock on a slot's top-right corner: one look everywhere (a shackle ring over
         *  an ironbound plate). */
        public static RectTransform Lock(UiKit.SlotView slot, float node)
        {
            // The side is clamped between MinBand and CaptionLine, 14–20px; a 48px node gives 16.
            float d = Mathf.Round(Mathf.Clamp(node * 0.34f, MinBand, CaptionLine));
            var root = UiKit.Rect("Lock", slot.Root, new Vector2(1, 1), new Vector2(-2, -2),
                                  new Vector2(d, d), new Vector2(1, 1));
            // Made first so the body, 38% down, draws over the ring's lower part.
            var shackle = UiKit.Box("Shackle", root, d * 0.2f, 0, d * 0.6f, d * 0.6f);
            UiKit.Img(shackle, KitSprites.RingThin, Theme.IronLight, false).raycastTarget = false;
            var body = UiKit.Box("Body", root, 0, d * 0.38f, d, d * 0.62f);
            UiKit.Img(body, KitSprites.Rounded, new Color(0.16f, 0.14f, 0.12f, 1f), true).raycastTarget = false;
            UiKit.Img(UiKit.Stretch("Rim", body, 0), KitSprites.Outline, Theme.IronLight, true).raycastTarget = false;
            return root;
        }

        /** A node's caption: one line under the node, centred on it. The box spans the room to
         *  the neighbouring cells on each side (more where a neighbour cell is empty), less 3px
         *  of air; a name longer than that widens the box into the free room, and whatever still
         *  doesn't fit is shortened to one line. */
        public static Text Caption(Transform parent, Grid g, int row, int col, string text,
                                   Color color, RectTransform node)
        {
            // Null when Fit dropped captions or there is no name.
            if (g.CaptionH <= 0 || string.IsNullOrEmpty(text)) return null;
            float half = g.CellW / 2f;
            // Each side gets half the cell. An edge column adds the side room; an empty neighbour
            // adds almost another half.
            float left = half + (col == 0 ? g.LeftRoom : !g.Has(row, col - 1) ? half - 2 : 0);
            float right = half + (col == g.Cols - 1 ? g.RightRoom : !g.Has(row, col + 1) ? half - 2 : 0);
            left -= 3; right -= 3;
            // The starting box is symmetric, so the narrower side sets it.
            float w = Mathf.Min(left, right);
            var box = UiKit.Box("Name", parent, g.CenterX(col) - w, g.NodeBottom(row) + 2,
                                2 * w, g.CaptionH - 2);
            var t = UiKit.Fill(box, text, TextStyle.Caption, color, TextAnchor.UpperCenter);
            float want = Mathf.Ceil(t.preferredWidth) + 4;
            if (want > 2 * w)
            {
                float room = Mathf.Min(want, left + right);    // the whole corridor, if it takes it
                // Span is how far the widened box reaches left of centre, at most the left room.
                // Example: with CellW 80, an empty left cell and a filled right one, left is 75,
                // right 37 and w 37. A 100px name then gets a 100px box from centre − 63 to centre
                // + 37.
                float span = Mathf.Min(left, Mathf.Max(w, room - right));
                UiKit.PlaceBox(box, g.CenterX(col) - span, g.NodeBottom(row) + 2,
                               room, g.CaptionH - 2);
            }
            UiKit.OneLine(t, shrink: 2);
            t.raycastTarget = false;
            if (node != null) Mark(node).Parts.Add(box);
            return t;
        }

        /** The "N pts" label beside a track's row: faint until the requirement is met, then
         *  gold, with a hover line for what opens it. */
        public static Text RowLabel(Transform parent, Grid g, float x, float w, int row,
                                    int need, bool met, string tip)
        {
            if (w <= 0) return null;
            // Centres the 20px label on the node's middle.
            var b = UiKit.Box("RowRule", parent, x, g.Top(row) + g.Node / 2f - 10, w, CaptionLine);
            var t = UiKit.Fill(b, need + " pts", TextStyle.Caption,
                               met ? Theme.GoldBright : new Color(1, 1, 1, 0.32f), TextAnchor.MiddleCenter);
            t.fontSize = 14;
            UiKit.OneLine(t, shrink: 0);
            t.raycastTarget = false;
            // The near-transparent image lets the strip catch hovers for the tip.
            UiKit.Img(b, KitSprites.Rounded, new Color(0, 0, 0, 0.01f), true).raycastTarget = true;
            b.SetAsFirstSibling(); // the transparent hover target below the nodes, so it never
                                   // steals their clicks or hovers
            HoverTip.Add(b, tip);
            return t;
        }

        private static TreeNodeMark Mark(RectTransform node)
        {
            return node.GetComponent<TreeNodeMark>() ?? node.gameObject.AddComponent<TreeNodeMark>();
        }

        // -------- the layout audit --------

        /** Every active node, its parts and its caption, checked against its siblings' nodes
         *  and captions, and every link checked against the nodes it doesn't connect. Returns at
         *  most about 30 faults. */
        public static List<object> Audit()
        {
            var faults = new List<object>();
            if (UiKit.Canvas == null) return faults;
            var nodes = UiKit.Canvas.GetComponentsInChildren<TreeNodeMark>(false);
            var links = UiKit.Canvas.GetComponentsInChildren<TreeLinkMark>(false);
            var nb = nodes.Select(n => ScreenBox((RectTransform)n.transform)).ToArray();
            // The cap of 30 is checked only between nodes and links, so one node's pairs can push
            // the list past it.
            for (int i = 0; i < nodes.Length && faults.Count < 30; i++)
            {
                var parts = new List<RectTransform>();
                parts.Add((RectTransform)nodes[i].transform);
                parts.AddRange(nodes[i].Parts.Where(p => p != null));
                for (int j = 0; j < nodes.Length; j++)
                {
                    // Only nodes under the same parent, that is the same tree, are compared.
                    if (i == j || nodes[i].transform.parent != nodes[j].transform.parent) continue;
                    foreach (var a in parts)
                    {
                        // Two node boxes are compared from both sides, so only one direction is
                        // kept; a node's parts are still checked against every node.
                        if (a == nodes[i].transform && j < i) continue; // one pair, reported once
                        if (Meets(ScreenBox(a), nb[j])) faults.Add(new Tuple<string, string, string>(
                            nodes[i].name + "/" + a.name, nodes[j].name, "covers a node"));
                    }
                    foreach (var a in nodes[i].Parts.Where(p => p != null && p.name == "Name"))
                        foreach (var b in nodes[j].Parts.Where(p => p != null && p.name == "Name"))
                            if (j > i && Meets(ScreenBox(a), ScreenBox(b)))
                                faults.Add(new Tuple<string, string, string>(
                                    nodes[i].name + "/Name", nodes[j].name + "/Name", "names overlap"));
                }
            }
            foreach (var l in links)
            {
                if (faults.Count >= 30) break;
                var ends = (l.Tag ?? "").Split('>');
                var b = ScreenBox((RectTransform)l.transform);
                for (int i = 0; i < nodes.Length; i++)
                {
                    // The link key is the name after its first '_'; a name with no '_' is used
                    // whole.
                    string key = nodes[i].name.Substring(nodes[i].name.IndexOf('_') + 1);
                    // Link bars sit inside the router's "Links" box, so their tree's nodes are
                    // siblings of that box, one level up. A link's own two ends are skipped.
                    if (ends.Contains(key) || nodes[i].transform.parent != l.transform.parent.parent) continue;
                    var parts = new List<RectTransform>();
                    parts.Add((RectTransform)nodes[i].transform);
                    parts.AddRange(nodes[i].Parts.Where(p => p != null));
                    if (parts.Any(p => Meets(b, ScreenBox(p))))
                        faults.Add(new Tuple<string, string, string>("line " + l.Tag, nodes[i].name, "line over a node"));
                }
            }
            return faults;
        }

        internal static UiFit.Box ScreenBox(RectTransform rt)
        {
            return UiFit.ScreenBox(rt, null);
        }

        /** Two screen boxes meet when their overlap is more than 2px in both axes: edges ride
         *  sub-pixel canvas units, so a mere touch doesn't count. */
        internal static bool Meets(UiFit.Box a, UiFit.Box b)
        {
            UiFit.Box c = a.Clip(b);
            return c.X1 - c.X0 > 2f && c.Y1 - c.Y0 > 2f;
        }

        /** The links of a tree, drawn as bars under a "Links" box:
         *    - A link whose column is clear between its rows is one straight bar.
         *    - Otherwise it bends in a band between rows (the prerequisite's band or the one
         *      above the consumer), or, when neither column is clear, jogs through a gutter
         *      between columns.
         *    - Links from different prerequisites that would share a line are staggered in steps
         *      of the bar thickness plus 3px, as far as the band or gutter allows.
         *    - Every bar and arrowhead is tagged "from>to" for the audit. */
        public sealed class Router
        {
            private readonly Transform _parent;
            private readonly Grid _g;
            private readonly float _thick;
            private readonly List<Seg> _segs = new List<Seg>();

            public Router(Transform parent, Grid g)
            {
                // A 1×1 container under the tree's parent that holds every bar and head. The audit
                // relies on this nesting.
                _parent = UiKit.Box("Links", parent, 0, 0, 1, 1);
                _g = g;
                // Bars are 4px beside nodes of 50px and up, else 3px.
                _thick = g.Node >= 50 ? 4f : 3f;
            }

            public void Link(int r0, int c0, int r1, int c1, bool met, string fromId, string toId, bool pending = false)
            {
                // Only downward links are drawn; equal or upward rows are ignored.
                if (r1 <= r0) return;
                var colour = pending ? PendingColor : met ? Theme.GoldBright
                                                          : new Color(Theme.TabRimIdle.r, Theme.TabRimIdle.g, Theme.TabRimIdle.b, 0.9f);
                float cx = _g.CenterX(c0), bx = _g.CenterX(c1);
                // Bars start 1px under the prerequisite's caption and stop 3px above the consumer,
                // leaving room for the arrowhead.
                float yFrom = _g.ContentBottom(r0) + 1, yTo = _g.Top(r1) - 3;
                string tag = fromId + ">" + toId;

                // Branch order matters. A straight bar comes first, then adjacent rows (nothing
                // between them to clear), then a bend down whichever column is clear. The gutter
                // route comes last; it needs r1 ≥ r0 + 2, so its two bands differ.
                if (c0 == c1 && Clear(r0, r1, c0))
                    V(cx, yFrom, yTo, colour, tag);
                else if (r1 == r0 + 1)
                {
                    // Adjacent rows: one elbow on the band between them.
                    float lane = Lane(true, r0, Mathf.Min(cx, bx), Mathf.Max(cx, bx), fromId,
                                      _g.Band(r0), _g.BandH);
                    V(cx, yFrom, lane, colour, tag);
                    H(cx, bx, lane, colour, tag);
                    V(bx, lane, yTo, colour, tag);
                }
                else if (c0 != c1 && Clear(r0, r1, c1))
                {
                    float lane = Lane(true, r0, Mathf.Min(cx, bx), Mathf.Max(cx, bx), fromId,
                                      _g.Band(r0), _g.BandH); // the prerequisite's own band, not the consumer's
                    V(cx, yFrom, lane, colour, tag);
                    H(cx, bx, lane, colour, tag);
                    V(bx, lane, yTo, colour, tag);
                }
                else if (c0 != c1 && Clear(r0, r1, c0))
                {
                    // The band just above the consumer, reached down the prerequisite's clear
                    // column.
                    float lane = Lane(true, r1 - 1, Mathf.Min(cx, bx), Mathf.Max(cx, bx), fromId,
                                      _g.Band(r1 - 1), _g.BandH);
                    V(cx, yFrom, lane, colour, tag);
                    H(cx, bx, lane, colour, tag);
                    V(bx, lane, yTo, colour, tag);
                }
                else
                {
                    // Gutter job: out along the prerequisite's band to a gutter beside the
                    // consumer's column, down that gutter, then along the band above the
                    // consumer and into it.
                    int jogCol = c1 > c0 ? c1 : c1 < c0 ? c1 + 1 : c1 + 1 < _g.Cols ? c1 + 1 : c1;
                    float l0 = Lane(true, r0,     Mathf.Min(cx, _g.GutterX(jogCol)), Mathf.Max(cx, _g.GutterX(jogCol)), fromId,
                                    _g.Band(r0), _g.BandH);
                    float l1 = Lane(true, r1 - 1, Mathf.Min(bx, _g.GutterX(jogCol)), Mathf.Max(bx, _g.GutterX(jogCol)), fromId,
                                    _g.Band(r1 - 1), _g.BandH);
                    // An outer gutter has only half a gutter inside the grid plus up to 6px of
                    // side room. Its middle is pushed a quarter of that room outward.
                    float room = jogCol == 0 || jogCol == _g.Cols
                        ? _g.GutterW / 2f + Mathf.Min(jogCol == 0 ? _g.LeftRoom : _g.RightRoom, 6f)
                        : _g.GutterW;
                    float jog = Lane(false, jogCol, l0, l1, fromId, _g.GutterX(jogCol) + (jogCol == 0 ? -1 : jogCol == _g.Cols ? 1 : 0) * room / 4f, room);
                    V(cx, yFrom, l0, colour, tag);
                    H(cx, jog, l0, colour, tag);
                    V(jog, l0, l1, colour, tag);
                    H(jog, bx, l1, colour, tag);
                    V(bx, l1, yTo, colour, tag);
                }
                // The arrowhead is a diamond centred on the consumer's column, just above the node.
                float hs = Mathf.Round(_thick * 2.6f);
                // The head is 2.6× the bar, rounded: 8px for 3px bars, 10px for 4px bars, sitting
                // 1px above the node.
                var head = UiKit.Box("LinkHead", _parent, bx - hs / 2f, _g.Top(r1) - hs - 1, hs, hs);
                UiKit.Img(head, KitSprites.Diamond, colour, false).raycastTarget = false;
                head.gameObject.AddComponent<TreeLinkMark>().Tag = tag;
            }

            private bool Clear(int r0, int r1, int col)
            {
                for (int r = r0 + 1; r < r1; r++) if (_g.Has(r, col)) return false;
                return true;
            }

            /** Picks a line for a segment: the middle first, then steps of thickness + 3px to
             *  either side while they stay inside half the room, skipping offsets already taken
             *  on the same line by another prerequisite's overlapping segment. When none is
             *  free, the middle is used. */
            private float Lane(bool horizontal, int line, float a0, float a1, string from,
                               float mid, float room)
            {
                float step = _thick + 3f; // >= thickness + 2px of air
                // Half the room, less the bar and 2px of air, is how far a line may move from the
                // middle.
                float reach = Mathf.Max(0f, room / 2f - _thick - 2f);
                foreach (float off in new[] { 0f, step, -step, 2f * step, -2f * step })
                {
                    // Offsets run 0, +step, −step, +2 steps, −2 steps, growing in size, so the
                    // first one past reach ends the search. With BandH 32 and 3px bars, step is 6
                    // and reach 13, so all five fit.
                    if (Mathf.Abs(off) > reach) break;
                    // A slot counts as taken only when another prerequisite already sits at this
                    // offset on the same line and its span comes within one step of this one.
                    // Links from one prerequisite may share a line, so they merge.
                    bool taken = _segs.Any(s => s.H == horizontal && s.Line == line &&
                        Mathf.Abs(s.Off - off) < 0.5f && s.From != from && s.A0 < a1 + step && a0 < s.A1 + step);
                    if (!taken) { _segs.Add(new Seg { H = horizontal, Line = line, A0 = a0, A1 = a1, Off = off, From = from }); return mid + off; }
                }
                // With no free slot the middle is used and still recorded, so this link may lie on
                // another link's line.
                _segs.Add(new Seg { H = horizontal, Line = line, A0 = a0, A1 = a1, Off = 0f, From = from });
                return mid;
            }

            private void V(float x, float y0, float y1, Color c, string tag)
            {
                if (y1 < y0) { float t = y0; y0 = y1; y1 = t; }
                // A segment under half a pixel draws nothing, as when both ends share a column.
                if (y1 - y0 < 0.5f) return;
                // Bars overhang each end by half the thickness so two bars meeting at a corner
                // join squarely. A 3px bar from y 100 to 130 spans 98.5 to 131.5.
                Bar(x - _thick / 2f, y0 - _thick / 2f, _thick, y1 - y0 + _thick, c, tag);
            }

            private void H(float x0, float x1, float y, Color c, string tag)
            {
                if (x1 < x0) { float t = x0; x0 = x1; x1 = t; }
                if (x1 - x0 < 0.5f) return;
                Bar(x0 - _thick / 2f, y - _thick / 2f, x1 - x0 + _thick, _thick, c, tag);
            }

            private void Bar(float x, float y, float w, float h, Color c, string tag)
            {
                var b = UiKit.Box("Link", _parent, x, y, w, h);
                UiKit.Img(b, KitSprites.Rounded, c, false).raycastTarget = false;
                var mark = b.gameObject.AddComponent<TreeLinkMark>();
                mark.Tag = tag;
            }

            private struct Seg { public bool H; public int Line; public float A0, A1, Off; public string From; }
        }
    }

    /** Marks one tree node's GO so Audit can find its parts without knowing each tree's shape. */
    public sealed class TreeNodeMark : MonoBehaviour
    {
        /// <summary>
        /// Filled by RankTag and Caption; the node's own transform is not in it.
        /// </summary>
        public readonly List<RectTransform> Parts = new List<RectTransform>();
    }

    /** A router bar or arrowhead, tagged with its job's identity ("from>to"). */
    public sealed class TreeLinkMark : MonoBehaviour
    {
        public string Tag;
    }
}
