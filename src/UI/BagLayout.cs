/*
 * Positions the inventory screen's panels every frame from LateTick: the player bag is pinned
 * bottom-right, the chest hangs top-left or is handed to ChestDock, and the crafting and info
 * panels stack above the bag's level. FitBags scales the bag by _bagFit so it ends below TopLimit.
 * When even the smallest scale cannot show every row, it caps InventoryLayout.MaxRows and
 * ScrollWheel pages through the rest. _craftingOpen is shared by the Show postfix, the Crafting
 * button and the docking logic. The _k fields remember the inputs of the last fit, so a fit is
 * redone only when they change.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // Vanilla lays the inventory screen out for the native resolution. This pass
    // re-anchors the panels against the actual screen edges every frame, so other
    // resolutions and window sizes fill correctly and resizing is picked up immediately.
    //
    //   bag       bottom-right  player panel, largest that fits under the top limit
    //   chest     top-left      container, unless it is docked beside the bag
    //   crafting  right         opens when the player uses the station
    //   info      right         recipe details, above the crafting panel
    [HarmonyPatch]
    public static class BagLayout
    {
        /// <summary>
        /// True only while UiMode owns this feature. On top of that, the WowBags setting must be
        /// missing or on; with it off, the layout stays active only while the automation test
        /// bridge is disabled.
        /// </summary>
        public static bool Enabled => UiMode.Owns(Feature.BagLayout)
                                      && (UiConfig.WowBags == null || UiConfig.WowBags.Value
                                          || !Automation.TestBridge.Enabled);

        /// <summary>
        /// Base bag scale, which _bagFit multiplies. TopLimit also uses it to cap the bag at 80% of
        /// screen height when nothing is drawn above it.
        /// </summary>
        public const float BagScale = 0.8f;

        /// <summary>
        /// Bottom offset of the bag; MoveChat also uses it as the chat's left inset.
        /// </summary>
        private const float Margin = 20f;
        /// <summary>
        /// Horizontal distance of the bag from the right screen edge.
        /// </summary>
        private const float SideBoxes = 70f;
        /// <summary>
        /// Minimum lift of the crafting column above the bag's bottom, in design units.
        /// </summary>
        private const float AboveActionBar = 110f;
        /// <summary>
        /// Smallest allowed bag fit. It is also the floor of TopLimit as a fraction of screen
        /// height, and the left-screen fraction that ChestLeft checks.
        /// </summary>
        private const float MinFit = 0.3f;
        /// <summary>
        /// Height reserved above the bag for each of the reforge and blueprint buttons that exists.
        /// </summary>
        private const float ButtonAbove = 50f;

        /// <summary>
        /// Shrink factor of the crafting and info column, kept between 0.55 and 1.
        /// </summary>
        private static float _craftFit = 1f;
        /// <summary>
        /// Bag size as a fraction of BagScale, kept between MinFit and 1.
        /// </summary>
        private static float _bagFit = 1f;
        /// <summary>
        /// Time of the last TopLimit computation; a negative value means nothing is cached.
        /// </summary>
        private static float _limitAt = -1f;

        /// <summary>
        /// Height of the bag panel outside its grid, in unscaled units; -1 forces a new
        /// measurement.
        /// </summary>
        private static float _chrome1 = -1f;

        // Inputs of the last fit; a change in any of them starts a new fit.
        private static bool _fitKey;
        private static int _kRows, _kW, _kH;
        private static float _kLimit, _kBottom, _kAbove;
        /// <summary>
        /// Frames spent fitting since the inputs last changed; from the third frame on, FitBags
        /// only applies small corrections.
        /// </summary>
        private static int _fitFrames;
        /// <summary>
        /// Corrections applied since the inputs last changed, limited to three.
        /// </summary>
        private static int _fixes;

        public static RectTransform CraftButton => BagTabs.CraftRt;
        public static RectTransform DestroyButton => BagTabs.DestroyRt;

        private static bool _craftingOpen;
        public static bool CraftingOpen => _craftingOpen;

        /// <summary>
        /// Detects the frame on which the inventory closes, so crafting is reset once rather than
        /// every hidden frame.
        /// </summary>
        private static bool _wasVisible;
        private static bool _wasDocked;
        /// <summary>
        /// Crafting state saved on entering the docked layout and restored on leaving it.
        /// </summary>
        private static bool _craftBeforeDock;

        /// <summary>
        /// Chest left edge for the current opening. It only grows while the screen is open and is
        /// reset to zero on close.
        /// </summary>
        private static float _chestLeft;

        /// <summary>
        /// Scratch buffer shared by every GetWorldCorners call here, filled as bottom-left,
        /// top-left, top-right, bottom-right. Each call overwrites it, so it must be read before
        /// the next call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        private static void InventoryGui_Show()
        {
            Player p = Player.m_localPlayer;
            // Crafting starts open when the inventory is opened at a crafting station, and closed
            // otherwise.
            _craftingOpen = p != null && p.GetCurrentCraftingStation() != null;
        }

        // Called by the Crafting button next to Destroy.
        public static void ToggleCrafting()
        {
            _craftingOpen = !_craftingOpen;
        }

        public static void LateTick()
        {
            InventoryGui gui = InventoryGui.instance;
            // With the layout off or no player panel, any dock is released and the tabs are told
            // to hide, so nothing is left in place from an earlier frame.
            if (gui == null || gui.m_player == null || !Enabled)
            {
                if (ChestDock.Docked)
                {
                    ChestDock.Closed();
                }
                BagTabs.Update(gui, false);
                ShowArmor(gui, false);
                return;
            }

            // Every call in this file passes false, so the armor group stays hidden.
            ShowArmor(gui, false);

            MoveChat();

            if (!InventoryGui.IsVisible())
            {
                // Only the closing frame clears crafting, so opening again at a station starts
                // from the Show postfix.
                if (_wasVisible)
                {
                    _craftingOpen = false;
                }
                _wasVisible = false;
                _chestLeft = 0f;
                // Uncaps rows, forgets the fit key and scroll position, and releases the dock, so
                // the next opening fits from scratch.
                InventoryExt.InventoryLayout.MaxRows = int.MaxValue;
                _fitKey = false;
                InventoryExt.InventoryLayout.ScrollRow = 0;
                ChestDock.Closed();
                BagTabs.Hide();
                return;
            }
            _wasVisible = true;

            // Screen pixels per design unit; every offset below is multiplied by it.
            float unit = gui.m_inventoryRoot != null
                ? gui.m_inventoryRoot.lossyScale.x
                : 1f;

            // Bottom-right corner, at the current fit.
            Place(gui.m_player, new Vector2(1f, 0f),
                new Vector2(-(SideBoxes + 20f), Margin), BagScale * _bagFit);

            // FitBags may rescale the bag, so the corners are read again afterwards. br is the
            // bag's bottom-left at its final size.
            gui.m_player.GetWorldCorners(Corners);
            FitBags(gui, unit, Corners[0].y);
            gui.m_player.GetWorldCorners(Corners);
            Vector3 br = Corners[0];

            // Carry the largest edge across rather than taking the last reading.
            _chestLeft = Mathf.Max(_chestLeft, ChestLeft(unit));

            // The chest hangs from below the centre message line.
            float topAvail = Screen.height - 240f * unit;
            if (MessageHud.instance != null && MessageHud.instance.m_messageText != null)
            {
                ((RectTransform)MessageHud.instance.m_messageText.transform).GetWorldCorners(Corners);
                topAvail = Mathf.Min(topAvail, Corners[0].y - 8f * unit);
            }

            gui.m_player.GetWorldCorners(Corners);
            Vector3 tl = Corners[2];
            // The bottom limit passed to ChestDock starts at the bag's bottom.
            float craftTop = br.y;

            float aaLeft, aaRight, aaTop;
            if (WowHud.ActionBar.Bounds(out aaLeft, out aaRight, out aaTop) && gui.m_container != null)
            {
                // A band as wide as the chest, ending 24 units left of the bag's left edge. If the
                // action bar overlaps it (with 6 units of slack), the bottom limit is raised 10
                // units above the bar.
                float left = br.x - 24f * unit;
                float right = left - gui.m_container.rect.width * gui.m_player.lossyScale.x;
                if (aaRight + 6f * unit > right && aaLeft - 6f * unit < left)
                {
                    craftTop = Mathf.Max(craftTop, aaTop + 10f * unit);
                }
            }

            // The chest's left edge is at least clear of the chat output.
            bool docked = ChestDock.Layout(gui, unit, br, tl, craftTop,
                Mathf.Max(_chestLeft, ChatRight(unit)), TopLimitCached(unit),
                24f * unit);
            // When the bank client owns the window, the chest is left where it is.
            if (!docked && !Bank.BankClient.OwnsWindow)
            {
                PlaceAt(gui.m_container, new Vector2(0f, 1f),
                    new Vector3(_chestLeft, topAvail, 0.0f), 1f);
            }

            // Docking swaps m_crafting for our combined panel, so the flag has to
            // be recovered rather than read.
            if (docked && !_wasDocked)
            {
                _craftBeforeDock = _craftingOpen;
            }
            if (!docked && _wasDocked)
            {
                _craftingOpen = _craftBeforeDock;
            }
            _wasDocked = docked;
            if (docked)
            {
                _craftingOpen = false;
            }

            // A zero scale makes PlaceAt hide both crafting and info.
            float craftX = _craftingOpen ? 1f : 0f;
            // The crafting column starts above the bag and clear of the action bar.
            float cinventoryBase = Mathf.Max(new float[] {
                br.y,
                WowHud.ActionBar.TopY() + 10f * unit,
                br.y + AboveActionBar * unit
            });
            // Pivot bottom-right, so the crafting panel's right edge sits 24 units left of the
            // bag's left edge.
            PlaceAt(gui.m_crafting, new Vector2(1f, 0f),
                new Vector3(br.x - 24f * unit, cinventoryBase, 0.0f), craftX * _craftFit);

            if (gui.m_crafting != null)
            {
                gui.m_crafting.GetWorldCorners(Corners);
                UiFit.Box cr = _craftingOpen
                    ? UiFit.Drawn(gui.m_crafting)
                    : default(UiFit.Box);
                // The info panel goes above the crafting rect or above its drawn contents,
                // whichever is higher, plus an 8 unit gap.
                float beneath = cr.Empty ? Corners[2].y : Mathf.Max(Corners[2].y, cr.Y1);
                PlaceAt(gui.m_info, new Vector2(1f, 0f),
                    new Vector3(Corners[2].x, beneath + 8f * unit, 0.0f), craftX * _craftFit);

                // Shrink the crafting column while the info panel runs off the top of
                // the screen, and grow it back when there is room again.
                if (_craftingOpen && gui.m_info != null) {
                    gui.m_info.GetWorldCorners(Corners);
                    // Space from the column base to 8 units below the screen top, against the
                    // height actually used up to the info panel's top.
                    float craftSpace = Screen.height - 8f * unit - cinventoryBase;
                    float craftNeed = Corners[2].y - cinventoryBase;
                    if (craftNeed > craftSpace + 1f) {
                        // For example, with space 800 and need 1000, a fit of 1 becomes max(0.55,
                        // 0.8) = 0.8.
                        _craftFit = Mathf.Max(0.55f, _craftFit * craftSpace / craftNeed);
                    } else if (craftNeed < craftSpace * 0.9f && _craftFit < 1f) {
                        // It grows only once the need drops under 90% of the space. For example, a
                        // fit of 0.8 with need 600 and space 800 becomes min(1, 1.067) = 1. The
                        // gap between the two thresholds keeps the fit from flipping every frame.
                        _craftFit = Mathf.Min(1f, _craftFit * craftSpace / Mathf.Max(1f, craftNeed));
                    }
                }
            }

            BagTabs.Update(gui, true);
        }

        private static float ChatRight(float unit)
        {
            Chat chat = Chat.instance;
            // Without a chat output, the chest has no chat edge to clear.
            if (chat == null || chat.m_output == null) return 0f;
            chat.m_output.rectTransform.GetWorldCorners(Corners);
            return Corners[2].x + 10f * unit;
        }

        /// <summary>
        /// Climbs from the armor text to its highest ancestor below the player panel that does not
        /// also contain the weight text, and sets that ancestor active. If the armor text is the
        /// panel itself, nothing changes. SetActive is called only when the state differs.
        /// </summary>
        private static void ShowArmor(InventoryGui gui, bool show)
        {
            if (gui == null || gui.m_armor == null || gui.m_player == null)
            {
                return;
            }
            // Climb to the ancestor that holds the armor text but not the weight text.
            Transform t = gui.m_armor.transform;
            while (t.parent != null && t.parent != gui.m_player
                   && (gui.m_weight == null || !gui.m_weight.transform.IsChildOf(t.parent)))
            {
                t = t.parent;
            }
            if (t == gui.m_player)
            {
                return;
            }
            if (t.gameObject.activeSelf == show)
            {
                return;
            }
            t.gameObject.SetActive(show);
        }

        // Highest screen y the bag may reach, below the minimap, clock and status effects.
        public static float TopLimit(float unit)
        {
            float limit = Screen.height - 8f * unit;
            float picture = Screen.height;
            Minimap map = Minimap.instance;
            if (map != null && map.m_smallRoot != null && map.m_smallRoot.activeInHierarchy)
            {
                UiFit.Box pip = UiFit.Drawn(map.m_smallRoot.transform);
                if (!pip.Empty && pip.X1 > Screen.width * 0.5f)
                {
                    picture = Mathf.Min(picture, pip.Y0);
                }
            }
            if (WowHud.Clock.Bottom >= 0f) picture = Mathf.Min(picture, WowHud.Clock.Bottom);
            if (picture < Screen.height) limit = Mathf.Min(limit, picture - 8f * unit);
            // Active status effects on the right half of the screen.
            Hud hud = Hud.instance;
            if (hud != null && hud.m_statusEffectListRoot != null)
            {
                UiFit.Box sc = UiFit.Drawn(hud.m_statusEffectListRoot);
                if (!sc.Empty && sc.X1 > Screen.width * 0.5f)
                {
                    limit = Mathf.Min(limit, sc.Y0 - 8f * unit);
                }
            }

            if (picture >= Screen.height) limit = Mathf.Min(limit, Screen.height * BagScale);

            return Mathf.Max(limit, Screen.height * MinFit);
        }

        private static float _limitCached;
        private static float _limitUnit;

        private static float TopLimitCached(float unit)
        {
            float now = Time.unscaledTime;
            // The cached value is reused for 0.15 s of unscaled time while unit is unchanged. A
            // clock that moved backwards forces a new computation.
            if (_limitAt >= 0f && now - _limitAt < 0.15f && now >= _limitAt && unit == _limitUnit)
            {
                return _limitCached;
            }
            _limitAt = now;
            _limitUnit = unit;
            return _limitCached = TopLimit(unit);
        }

        /// <summary>
        /// Chooses _bagFit so all visible rows fit between bottom and the top limit, minus the room
        /// above for buttons. If that would need a fit below MinFit, it caps the rows instead.
        /// bottom is the bag's bottom screen y.
        /// </summary>
        private static void FitBags(InventoryGui gui, float unit, float bottom)
        {
            Inventory inv = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetInventory()
                : null;
            InventoryGrid grid = gui.m_player
                .GetComponentInChildren<InventoryGrid>(true);
            if (inv == null || grid == null || grid.m_gridRoot == null)
            {
                return;
            }
            int rows = InventoryExt.InventoryLayout.VisibleRows(inv);
            // Floored at 0.05 so the chrome division below never divides by zero.
            float scale = Mathf.Max(0.05f, gui.m_player.localScale.x);
            UiFit.Box drawn = UiFit.Drawn(gui.m_player, gui.m_container);

            float limit = TopLimitCached(unit);
            // What our buttons add above the bag's top edge.
            float above = (ReforgePanel.ReforgeButton != null ? ButtonAbove : 0f)
                + (BlueprintPanel.OpenButtonRt != null ? ButtonAbove : 0f)
                + ChestDock.HeaderReserve(gui);
            int cw = Screen.width;
            int ch = Screen.height;
            // Rounding keeps sub-pixel jitter from restarting the fit.
            float roundedLimit = Mathf.Round(limit);
            float roundedBottom = Mathf.Round(bottom);
            bool unchanged = _fitKey && rows == _kRows && cw == _kW && ch == _kH
                && roundedLimit == _kLimit && roundedBottom == _kBottom && above == _kAbove;
            // After three frames with the same inputs, only the measured overhang is corrected.
            if (unchanged && _fitFrames >= 3)
            {
                UiFit.Box now = UiFit.Drawn(gui.m_player, gui.m_container);
                float beneathFit = limit - above * unit - bottom;
                float tallFit = now.Y1 - bottom;
                if (!now.Empty && _fixes < 3 && _bagFit > MinFit && tallFit > beneathFit + 1f
                    && beneathFit > 0f)
                {
                    // The drawn box still overhangs: nudge the fit down, at most three times
                    // per layout.
                    _fixes++;
                    // For example, with limit 864, above 100, bottom 20 and a drawn top of 820,
                    // the result is 744 / 800, so a fit of 1 becomes 0.93.
                    _bagFit = Mathf.Max(MinFit, _bagFit * beneathFit / tallFit);
                    Place(gui.m_player, new Vector2(1f, 0f),
                        new Vector2(-(SideBoxes + 20f), Margin), BagScale * _bagFit);
                }
                ScrollWheel(rows, drawn);
                return;
            }

            // A change re-opens it, so a size that no longer fits gets another look rather
            // than being remembered indefinitely.
            if (!unchanged)
            {
                _fixes = 0;
                _fitKey = true;
                _kRows = rows;
                _kW = cw;
                _kH = ch;
                _kLimit = roundedLimit;
                _kBottom = roundedBottom;
                _kAbove = above;
                _fitFrames = 0;
                _chrome1 = -1f;
            }

            _fitFrames++;
            gui.m_player.GetWorldCorners(Corners);
            float chrome0 = drawn.Empty ? Corners[1].y
                                                    : Mathf.Max(Corners[1].y, drawn.Y1);
            float visibleSpan = grid.m_gridRoot.rect.height * grid.m_gridRoot.lossyScale.y;

            // Screen height of one grid row.
            float step = grid.m_elementSpace * unit;
            // Height of the panel outside the grid, in unscaled units.
            if (_chrome1 < 0f || InventoryExt.InventoryLayout.MaxRows == int.MaxValue)
            {
                _chrome1 = Mathf.Max(0f, (chrome0 - bottom - visibleSpan) / scale);
            }

            // Choose the largest panel that fits all rows under the limit.
            float room = limit - above * unit - bottom;
            // For example, with room 300, chrome 150, 8 rows and a step of 70, raw = 300 / 710 /
            // 0.8 = 0.53.
            float raw = room / (_chrome1 + rows * step) / BagScale;
            float fit = Mathf.Clamp(raw, MinFit, 1f);
            int cap = int.MaxValue;
            // Even the smallest panel cannot hold every row: show only the rows that fit.
            if (raw < MinFit && step > 0f)
            {
                // For example, with room 200, chrome 150, 10 rows and a step of 70: raw is 0.29,
                // and cap = floor((200 / 0.24 - 150) / 70) = 9 rows. At least one row is always
                // kept.
                cap = Mathf.Max(1, Mathf.FloorToInt((room / (MinFit * BagScale) - _chrome1) / step));
            }

            // Changes of 0.002 or less are ignored, so the panel is not rewritten every frame.
            if (Mathf.Abs(fit - _bagFit) > 0.002f)
            {
                _bagFit = fit;
                Place(gui.m_player, new Vector2(1f, 0f),
                    new Vector2(-(SideBoxes + 20f), Margin), BagScale * _bagFit);
            }

            InventoryExt.InventoryLayout.MaxRows = cap;

            ScrollWheel(rows, drawn);
        }

        private static void ScrollWheel(int rows, UiFit.Box drawn)
        {
            // Holds the row cap; with every row shown there is nothing to scroll.
            int cols = InventoryExt.InventoryLayout.MaxRows;
            if (cols >= rows)
            {
                return;
            }
            float wheel = Input.mouseScrollDelta.y;
            Vector2 mouse = Input.mousePosition;
            if (Mathf.Abs(wheel) > 0.01f && !drawn.Empty
                && mouse.x >= drawn.X0 && mouse.x <= drawn.X1
                && mouse.y >= drawn.Y0 && mouse.y <= drawn.Y1)
            {
                // Wheel up moves one row toward the top, and only while the cursor is over the
                // bag. For example, 10 rows with a cap of 9 allows ScrollRow 0 or 1.
                InventoryExt.InventoryLayout.ScrollRow = Mathf.Clamp(
                    InventoryExt.InventoryLayout.ScrollRow - (wheel > 0f ? 1 : -1),
                    0, rows - cols);
            }
        }

        // Left edge for the chest, clear of our own panels that hug the left side.
        private static float ChestLeft(float unit)
        {
            float min = 34f * unit;
            if (UiKit.Canvas == null)
            {
                return min;
            }

            foreach (Transform child in UiKit.Canvas)
            {
                if (!child.gameObject.activeInHierarchy)
                {
                    continue;
                }
                string n = child.name;
                if (n.StartsWith("ValheimMMO_Party") || n == "ValheimMMO_RaidFrame"
                    || n == "ValheimMMO_LootPanel")
                {
                    UiFit.Box b = UiFit.Drawn(child);
                    if (!b.Empty && b.X0 < Screen.width * MinFit)
                    {
                        min = Mathf.Max(min, b.X1 + 14f * unit);
                    }
                }
            }
            return min;
        }

        // Anchor and pivot at a corner; each property is written only when it changes.
        private static void Place(RectTransform rt, Vector2 corner, Vector2 offset, float scale)
        {
            if (rt == null)
            {
                return;
            }
            if (rt.anchorMin != corner || rt.anchorMax != corner)
            {
                rt.anchorMin = corner;
                rt.anchorMax = corner;
            }
            if (rt.pivot != corner)
            {
                rt.pivot = corner;
            }
            if (rt.anchoredPosition != offset)
            {
                rt.anchoredPosition = offset;
            }
            if (rt.localScale.x != scale)
            {
                rt.localScale = Vector3.one * scale;
            }
        }

        // `screen` is a world position on the overlay canvas.
        private static void PlaceAt(RectTransform rt, Vector2 pivot, Vector3 screen, float scale)
        {
            if (rt == null)
            {
                return;
            }
            if (rt.localScale.x != scale)
            {
                rt.localScale = Vector3.one * scale;
            }
            // A zero scale hides the panel; there is nothing to move.
            if (scale <= 0f)
            {
                return;
            }

            // Keep the world position while the pivot changes.
            if (rt.pivot != pivot)
            {
                Vector3 keep = rt.position;
                rt.pivot = pivot;
                rt.position = keep;
            }
            // Moves only when the position is off by more than half a pixel, so float noise does
            // not cause a write every frame.
            if ((rt.position - screen).sqrMagnitude > 0.25f)
            {
                rt.position = screen;
            }
        }

        /// <summary>
        /// Keeps the chat output's bottom-left corner at Margin by 150 design units. It does this
        /// by moving the output's parent, and stays out of the way when ChatLayout manages the
        /// chat.
        /// </summary>
        private static void MoveChat()
        {
            Chat chat = Chat.instance;
            if (ChatLayout.Managed || ChatLayout.Custom) return;
            if (chat == null || chat.m_output == null) return;

            RectTransform box = chat.m_output.transform.parent as RectTransform;
            if (box == null) return;

            // The parent's world scale without its own local scale, giving the scale of its
            // surroundings.
            float unit = box.lossyScale.x / Mathf.Max(0.0001f, box.localScale.x);

            chat.m_output.rectTransform.GetWorldCorners(Corners);
            // Move the box so the output's bottom-left corner lands at the target.
            Vector3 delta = new Vector3(Margin * unit, 150f * unit, 0f) - Corners[0];
            if (delta.sqrMagnitude > 0.25f)
            {
                box.position += delta;
            }
        }

        /// <summary>
        /// Returns up to six names from t upward, joined by " &lt; ".
        /// </summary>
        private static string Parents(Transform t)
        {
            System.Collections.Generic.List<string> names =
                new System.Collections.Generic.List<string>();
            for (int i = 0; t != null && i < 6; t = t.parent, i++)
            {
                names.Add(t.name);
            }
            return string.Join(" < ", names.ToArray());
        }

        /// <summary>
        /// Builds a snapshot of screen size, visibility, the crafting flag and the rounded world
        /// corners of each panel. Missing panels appear as null.
        /// </summary>
        public static object Describe()
        {
            System.Func<RectTransform, object> R = delegate (RectTransform rt)
            {
                if (rt == null)
                {
                    return null;
                }
                rt.GetWorldCorners(Corners);
                return new
                {
                    active = rt.gameObject.activeInHierarchy,
                    scale = rt.localScale.x,
                    from = new float[] { Mathf.Round(Corners[0].x), Mathf.Round(Corners[0].y) },
                    to = new float[] { Mathf.Round(Corners[2].x), Mathf.Round(Corners[2].y) }
                };
            };
            InventoryGui gui = InventoryGui.instance;
            return new
            {
                screen = new int[] { Screen.width, Screen.height },
                visible = InventoryGui.IsVisible(),
                crafting = _craftingOpen,
                player = R(gui != null ? gui.m_player : null),
                chest = R(gui != null ? gui.m_container : null),
                crafting2 = R(gui != null ? gui.m_crafting : null),
                info = R(gui != null ? gui.m_info : null),
                chat = R(Chat.instance != null ? Chat.instance.m_chatWindow : null),
                chatName = Chat.instance != null && Chat.instance.m_chatWindow != null
                    ? Chat.instance.m_chatWindow.name : null,
                chatParent = Chat.instance != null && Chat.instance.m_chatWindow != null
                    ? (Chat.instance.m_chatWindow.parent != null
                        ? Chat.instance.m_chatWindow.parent.name : null)
                    : null,
                chatOutput = Chat.instance != null && Chat.instance.m_output != null
                    ? R(Chat.instance.m_output.rectTransform) : null,
                // Parent chain of the chat output.
                chatOutputUp = Chat.instance != null && Chat.instance.m_output != null
                    ? Parents(Chat.instance.m_output.transform) : null,
                actionBar = R(BagTabs.CraftRt),
                hotkeyBar = R(BagTabs.SortRt),
                armor = R(BagTabs.StackRt),
                destroy = R(BagTabs.DestroyRt)
            };
        }
    }
}
