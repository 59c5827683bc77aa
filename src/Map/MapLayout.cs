using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.Map
{
    /// <summary>
    /// Where the big map's own pieces go, worked out without any GUI: the title band and the
    /// filter chips along the top, the pin tool bar down the left, the filter panel and the pins
    /// list down the right, the key hints, the scale bar, the cursor readout and the coordinates
    /// along the bottom. Every box is in screen pixels, y up, bottom-left first; K is canvas
    /// units to pixels. Pieces stay inside the map's box and step around the HUD's obstacles
    /// (the chat window, status effects, key hints) where they can. Free is what is left of the
    /// map in between.
    /// </summary>
    public sealed class MapLayout
    {
        public const int MaxChips = 32;
        public const float Margin = 8f, Gap = 6f;
        // Sizes in canvas units, as MapBig builds the pieces.
        public const float ChipH = MapUi.ChipH, TitleW = 250f, CursorW = 380f, CoordsW = 360f;
        public const float ScaleW = 170f, ScaleH = 28f, PanelW = 280f, PanelH = 230f, ListW = 300f;
        public const int ToolCells = 12;
        public const float ToolPad = 6f, ToolHead = 26f, ToolCellMax = 44f, ToolCellMin = 30f;

        // ---- what the caller sets ----
        public UiFit.Box Map;
        public float K = 1f;
        public bool Coords = true, Filters = true, List;
        public int Chips;
        public readonly float[] ChipW = new float[MaxChips];
        public float HintsW = 260f, HintsHt = 220f;
        public readonly List<UiFit.Box> Obstacles = new List<UiFit.Box>();

        // ---- what Compute works out ----
        public UiFit.Box Title, Cursor, CoordsBox, Toolbar, Hints, Scale, Panel, ListBox, Free;
        public readonly UiFit.Box[] ChipBox = new UiFit.Box[MaxChips];
        public int ToolCols = 1;
        public float Cell = ToolCellMax;
        public bool Solved { get; private set; }

        /// <summary>The chips MapBig shows, at a typical width, for a layout worked out without the map open.</summary>
        public void DefaultChips()
        {
            Chips = MapPrefs.Filterable.Length + 1;
            for (int i = 0; i < Chips && i < MaxChips; i++) ChipW[i] = 110f;
        }

        /// <summary>How much of two boxes lies over each other, in square pixels (0 when apart or either is empty).</summary>
        public static float Overlap(UiFit.Box a, UiFit.Box b)
        {
            if (a.Empty || b.Empty) return 0f;
            float w = Mathf.Min(a.X1, b.X1) - Mathf.Max(a.X0, b.X0);
            float h = Mathf.Min(a.Y1, b.Y1) - Mathf.Max(a.Y0, b.Y0);
            return w > 0f && h > 0f ? w * h : 0f;
        }

        static UiFit.Box At(float x, float y, float w, float h) => new UiFit.Box { X0 = x, Y0 = y, X1 = x + w, Y1 = y + h };

        public void Compute()
        {
            Solved = false;
            Title = Cursor = CoordsBox = Toolbar = Hints = Scale = Panel = ListBox = Free = default;
            for (int i = 0; i < MaxChips; i++) ChipBox[i] = default;
            if (Map.Empty) return;
            float k = Mathf.Max(0.05f, K);
            float m = Margin * k, gap = Gap * k;
            var placed = new List<UiFit.Box>();

            // The title band: top centre.
            float tw = TitleW * k, ch = ChipH * k;
            Title = Fit(new[] { At((Map.X0 + Map.X1 - tw) / 2f, Map.Y1 - m - ch, tw, ch) }, placed);
            float top = Title.Y0 - gap;

            // The filter chips: rows under the title, left to right, wrapping at the map's edge.
            float x = Map.X0 + m, rowTop = top;
            int chips = Mathf.Clamp(Chips, 0, MaxChips);
            for (int i = 0; i < chips; i++)
            {
                float w = Mathf.Max(20f, ChipW[i]) * k;
                if (x + w > Map.X1 - m && x > Map.X0 + m) { x = Map.X0 + m; rowTop -= ch + gap; }
                ChipBox[i] = At(x, rowTop - ch, w, ch);
                placed.Add(ChipBox[i]);
                x += w + gap;
            }
            float chipsBottom = chips > 0 ? rowTop - ch - gap : top;

            // The bottom row: the scale bar on the left, the key hints on the right, the cursor
            // readout and the coordinates in the middle.
            float bottom = Map.Y0 + m;
            Scale = Fit(new[] { At(Map.X0 + m, bottom, ScaleW * k, ScaleH * k) }, placed, up: true);
            float hw = Mathf.Max(1f, HintsW) * k, hh = Mathf.Max(1f, HintsHt) * k;
            Hints = Fit(new[] { At(Map.X1 - m - hw, bottom, hw, hh) }, placed, up: true);
            float cw = CursorW * k;
            Cursor = Fit(new[] { At((Map.X0 + Map.X1 - cw) / 2f, bottom, cw, ch) }, placed, up: true);
            if (Coords)
            {
                float ow = CoordsW * k;
                CoordsBox = Fit(new[] { At((Map.X0 + Map.X1 - ow) / 2f, Cursor.Y1 + gap, ow, ch) }, placed, up: true);
            }
            float low = Mathf.Max(Scale.Empty ? bottom : Scale.Y1, Mathf.Max(Cursor.Y1, CoordsBox.Empty ? 0f : CoordsBox.Y1)) + gap;

            // The tool bar down the left: as few columns as fit the room between the rows.
            float room = chipsBottom - low;
            ToolCols = 1;
            Cell = ToolCellMax;
            for (int cols = 1; cols <= ToolCells; cols++)
            {
                int rows = (ToolCells + cols - 1) / cols;
                float cell = Mathf.Clamp((room / k - ToolHead - ToolPad * 2f) / rows, ToolCellMin, ToolCellMax);
                ToolCols = cols;
                Cell = cell;
                if ((ToolHead + rows * cell + ToolPad * 2f) * k <= room) break;
            }
            int toolRows = (ToolCells + ToolCols - 1) / ToolCols;
            float tbw = (ToolCols * Cell + ToolPad * 2f) * k, tbh = (ToolHead + toolRows * Cell + ToolPad * 2f) * k;
            Toolbar = Fit(new[] { At(Map.X0 + m, chipsBottom - tbh, tbw, tbh), At(Map.X0 + m, low, tbw, tbh) }, placed);

            // The right side: the filter panel, then the pins list under it.
            float right = Map.X1 - m;
            float sideTop = chipsBottom;
            if (Filters)
            {
                float pw = PanelW * k, ph = PanelH * k;
                Panel = Fit(new[] { At(right - pw, sideTop - ph, pw, ph) }, placed);
                sideTop = Panel.Y0 - gap;
            }
            if (List)
            {
                float lw = ListW * k;
                float lowRight = Hints.Empty ? low : Mathf.Max(low, Hints.Y1 + gap);
                float lh = Mathf.Max(ch * 3f, sideTop - lowRight);
                ListBox = Fit(new[] { At(right - lw, sideTop - lh, lw, lh), At(right - lw - (Panel.Empty ? 0f : Panel.X1 - Panel.X0) - gap, chipsBottom - lh, lw, lh) }, placed);
            }

            // What is left of the map between the pieces.
            float fx0 = Toolbar.Empty ? Map.X0 : Toolbar.X1 + gap;
            float fx1 = Map.X1;
            if (!Panel.Empty) fx1 = Mathf.Min(fx1, Panel.X0 - gap);
            if (!ListBox.Empty) fx1 = Mathf.Min(fx1, ListBox.X0 - gap);
            Free = new UiFit.Box { X0 = fx0, Y0 = low, X1 = fx1, Y1 = chipsBottom }.Clip(Map);
            Solved = true;
        }

        // The first candidate that stays clear of the obstacles and of what is already placed;
        // else, moved up (bottom pieces) or down past what it hits, as far as the map allows;
        // else the first candidate as it is.
        UiFit.Box Fit(UiFit.Box[] candidates, List<UiFit.Box> placed, bool up = false)
        {
            UiFit.Box pick = candidates[0];
            bool found = false;
            foreach (UiFit.Box c in candidates)
            {
                if (Clear(c, placed)) { pick = c; found = true; break; }
            }
            if (!found)
            {
                UiFit.Box c = candidates[0];
                float h = c.Y1 - c.Y0;
                for (int tries = 0; tries < 8 && !Clear(c, placed); tries++)
                {
                    float edge = up ? float.MinValue : float.MaxValue;
                    foreach (UiFit.Box o in Obstacles.Concat(placed))
                        if (Overlap(c, o) > 0f) edge = up ? Mathf.Max(edge, o.Y1) : Mathf.Min(edge, o.Y0);
                    c.Y0 = up ? edge + Gap * K : edge - Gap * K - h;
                    c.Y1 = c.Y0 + h;
                    if (c.Y0 < Map.Y0 || c.Y1 > Map.Y1) break;
                }
                if (Clear(c, placed) && c.Y0 >= Map.Y0 && c.Y1 <= Map.Y1) pick = c;
            }
            placed.Add(pick);
            return pick;
        }

        bool Clear(UiFit.Box b, List<UiFit.Box> placed)
        {
            foreach (UiFit.Box o in Obstacles) if (Overlap(b, o) > 0f) return false;
            foreach (UiFit.Box o in placed) if (Overlap(b, o) > 0f) return false;
            return true;
        }

        /// <summary>Every piece that is shown, by name.</summary>
        public void Pieces(List<KeyValuePair<string, UiFit.Box>> into)
        {
            void Add(string name, UiFit.Box b) { if (!b.Empty) into.Add(new KeyValuePair<string, UiFit.Box>(name, b)); }
            Add("title", Title);
            Add("cursor", Cursor);
            Add("coords", CoordsBox);
            for (int i = 0; i < Mathf.Clamp(Chips, 0, MaxChips); i++) Add("chip" + i, ChipBox[i]);
            Add("toolbar", Toolbar);
            Add("hints", Hints);
            Add("scale", Scale);
            Add("panel", Panel);
            Add("list", ListBox);
        }

        /// <summary>The solved layout and what is wrong with it: pieces over each other, over the HUD, or off the map.</summary>
        public object Check()
        {
            var boxes = new List<KeyValuePair<string, UiFit.Box>>();
            Pieces(boxes);
            var overlaps = new List<string>();
            for (int a = 0; a < boxes.Count; a++)
                for (int b = a + 1; b < boxes.Count; b++)
                    if (Overlap(boxes[a].Value, boxes[b].Value) > 0f) overlaps.Add(boxes[a].Key + "/" + boxes[b].Key);
            var blocked = new List<string>();
            for (int i = 0; i < boxes.Count; i++)
                for (int o = 0; o < Obstacles.Count; o++)
                    if (Overlap(boxes[i].Value, Obstacles[o]) > 0f) blocked.Add(boxes[i].Key + "/obstacle" + o);
            var offMap = boxes.Where(p => p.Value.X0 < Map.X0 - 0.5f || p.Value.Y0 < Map.Y0 - 0.5f
                                          || p.Value.X1 > Map.X1 + 0.5f || p.Value.Y1 > Map.Y1 + 0.5f)
                              .Select(p => p.Key).ToList();
            var named = new Dictionary<string, int[]>();
            foreach (var p in boxes) named[p.Key] = p.Value.Ints;
            return new
            {
                solved = Solved,
                ok = Solved && overlaps.Count == 0 && blocked.Count == 0 && offMap.Count == 0,
                k = K,
                map = Map.Ints,
                boxes = named,
                overlaps,
                obstacles = Obstacles.Count,
                blocked,
                offMap,
                free = Free.Ints,
                toolCols = ToolCols,
                cell = Cell
            };
        }
    }
}
