/*
 * Docks an open container's panel to the left of the bag panel so the chest and the bags read as
 * one window, with gold title plates above each and a button row above the chest. Layout receives
 * the bags' screen box and limits, places the chest, moves the vanilla Take All, Stack All and
 * extra buttons into its own row, mirrors the weight counter to the chest's left edge and hides
 * the vanilla container name. Release puts every moved piece back and runs whenever docking stops
 * or the container changes. Closed also forgets the fit decision. All state is static, so one
 * docked container exists at a time.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    public static class ChestDock
    {
        public static ConfigEntry<bool> Cfg;
        public static void Bind(ConfigFile config)
        {
            Cfg = config.Bind("UI", "ChestDock", true,
                "A chest (or cart, ship hold, pet or mount pack) opens docked beside the bags as one inventory window, with its buttons in the header. Off: it opens in the upper left. Needs the bag layout ([Hud] WowBags)");
        }

        /// <summary>
        /// A null Cfg, before Bind runs, counts as on. The bag layout and the UI mode must also
        /// allow the feature.
        /// </summary>
        public static bool Enabled { get { return BagLayout.Enabled && UiMode.Owns(Feature.ChestDock) && (Cfg == null || Cfg.Value); } }

        /// <summary>
        /// _weight is set only while the vanilla weight counter is mirrored. The _w fields hold its
        /// original placement so WeightBack can restore it.
        /// </summary>
        private static RectTransform _titleRoot, _bagsRoot, _buttonRoot, _weight;
        private static Vector2 _wAnchorMin, _wAnchorMax, _wPivot, _wPos;
        private static Text _chestTitle, _bagsTitle;
        private static float _nextWeight;
        private static string _lastName;
        private const int MaxButtons = 6;
        /// <summary>
        /// One moved button: its original parent, placement and sibling index for Release, the
        /// natural size read before it was moved, and the width it was last given.
        /// </summary>
        private sealed class Moved
        {
            public Button Button;
            public RectTransform Rt;
            public Transform Parent;
            public Vector2 AnchorMin, AnchorMax, Pivot, AnchoredPos, SizeDelta;
            public Vector3 Scale;
            public int Sibling;
            public float W, H;
            public Vector2 Natural;
        }
        private static readonly Moved[] Buttons = new Moved[MaxButtons];
        private static int _count;
        /// <summary>
        /// The next times for the extra-button scan and the bag-top sample, plus the last sampled
        /// bag top and header top, all in screen units.
        /// </summary>
        private static float _nextScan, _nextTop, _bagsTop, _titleTop;
        /// <summary>
        /// Shared corner buffer for GetWorldCorners. Every read overwrites it, so values are copied
        /// out at once.
        /// </summary>
        private static readonly Vector3[] C = new Vector3[4];
        private static readonly Transform[] OnlyChest = new Transform[1];
        /// <summary>
        /// _fits follows the first six Layout calls for a container and is then frozen once
        /// _decided is set, so a chest that fits does not flicker in and out later.
        /// </summary>
        private static bool _docked, _decided, _fits;
        private static int _frames;
        private static Container _decidedFor;
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly string[] Extra = { "ValheimMMO_Take_similar", "ValheimMMO_Put_similar", "ValheimMMO_Bank_money" };

        /// <summary>
        /// The last docked boxes as left, bottom, right, top in screen units, kept only for
        /// Describe.
        /// </summary>
        private static readonly float[] LastTitle = new float[4];
        private static readonly float[] LastButtons = new float[4];
        private static readonly float[] LastChest = new float[4];

        public static bool Docked { get { return _docked; } }
        public static RectTransform TitleRow { get { return _docked ? _titleRoot : null; } }
        public static RectTransform BagsTitleRow { get { return _docked ? _bagsRoot : null; } }
        /// <summary>
        /// Null when there are no buttons to show, because the row is then inactive.
        /// </summary>
        public static RectTransform ButtonRow { get { return _docked && _buttonRoot != null && _buttonRoot.gameObject.activeSelf ? _buttonRoot : null; } }
        public static float HeaderTop { get { return _docked ? _titleTop : 0f; } }

        /// <summary>
        /// Returns the unscaled height of one title plate plus its gap whenever the feature is on,
        /// whether or not a chest is docked. gui is not read.
        /// </summary>
        public static float HeaderReserve(InventoryGui gui)
        {
            if (!Enabled) return 0f;
            return TitleHeight + TitleGap;
        }

        public static bool ContainerOpen(InventoryGui gui)
        {
            return gui != null && Current(gui) != null && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy;
        }

        private const float TitleHeight = 30f;
        private const float TitleGap = 4f;

        /// <summary>
        /// All positions are screen coordinates. Returns true while docked. Each false path calls
        /// Release first, so the vanilla buttons, name and weight are back in place.
        /// </summary>
        public static bool Layout(InventoryGui gui, float unit, Vector3 bagsMin, Vector3 bagsMax,
            float bottom, float leftLimit, float topLimit, float gap)
        {
            Container currentContainer = gui != null ? Current(gui) : null;

            if (!Enabled || currentContainer == null || gui.m_container == null
                || !gui.m_container.gameObject.activeInHierarchy || UiKit.Canvas == null
                || global::ValheimMMO.Bank.BankClient.OwnsWindow)
            {
                Release(gui);
                return false;
            }

            // A different container starts a fresh six-call fit decision and returns the buttons
            // moved for the last container before new ones are taken.
            if (_decidedFor != currentContainer)
            {
                _decidedFor = currentContainer;
                _decided = false;
                _frames = 0;
                Release(gui);
            }

            Build();
            Capture(gui);

            RectTransform chest = gui.m_container;

            // Every set here is skipped when it would change nothing, so the canvas is
            // not marked dirty every frame.
            float scale = gui.m_player.lossyScale.x;
            // The chest gets localScale scale/parentScale so its world scale matches the player
            // panel's. For example, a player panel at 0.8 under a parent at 0.5 gives 1.6.
            float parentScale = chest.parent != null ? chest.parent.lossyScale.x : 1f;
            float kitScale = _titleRoot.lossyScale.x;
            // A collapsed scale would make the divisions below blow up, so docking is given up for
            // that call.
            if (parentScale <= 0.0001f || scale <= 0.0001f || kitScale <= 0.0001f)
            {
                Release(gui);
                return false;
            }

            float inset = 8f * unit;
            float fieldGap = 4f * unit;

            // The placement is written in screen space.
            PlaceChest(chest, new Vector3(bagsMin.x - gap, bottom, 0f), scale / parentScale);

            // With the pivot at the lower right, the chest's right edge sits gap to the left of
            // the bags and its bottom rests on the shared bottom line.
            chest.GetWorldCorners(C);
            float cx0 = C[0].x, cx1 = C[2].x, cTop = C[2].y;

            // Button height is the tallest scaled natural height, never less than 24 units. natW
            // is the widest scaled natural width, and it sets the column count.
            float natBtn = 24f * unit;
            float natW = 0f;
            for (int i = 0; i < _count; i++)
            {
                Moved b = Buttons[i];
                b.H = b.Natural.y * scale;
                if (b.H > natBtn) natBtn = b.H;
                if (b.Natural.x * scale > natW) natW = b.Natural.x * scale;
            }

            float inner = (cx1 - cx0) - inset * 2f;
            // Columns halve, rounding up, until each is at least natW wide, so six columns go to
            // 3, then 2, then 1. For example, with inner 300, gap 4 and natW 80, six columns give
            // 46.7 and three give 97.3, so m is 3, rows is 2 and buttonH is two button heights
            // plus three gaps.
            int m = _count;
            while (m > 1 && (inner - (m - 1) * fieldGap) / m < natW) m = (m > 2) ? ((m + 1) / 2) : 1;

            float btnW = m > 0 ? (inner - (m - 1) * fieldGap) / m : 0f;
            int rows = m > 0 ? (_count + m - 1) / m : 0;
            float buttonH = rows > 0 ? rows * natBtn + (rows + 1) * fieldGap : 0f;
            float titleH = TitleHeight * unit;

            // How high the bag rows climb, sampled four times a second rather than assumed.
            if (Time.unscaledTime >= _nextTop)
            {
                _nextTop = Time.unscaledTime + 0.25f;
                // The chest is passed to UiFit.Drawn in a reused one-element array. The sampled
                // top is never lower than the bags' own top edge, bagsMax.y.
                OnlyChest[0] = chest;
                UiFit.Box bags = UiFit.Drawn(gui.m_player, OnlyChest);
                _bagsTop = bags.Empty ? bagsMax.y : Mathf.Max(bagsMax.y, bags.Y1);
            }

            // space is the chest's current screen height.
            float space = cTop - C[0].y;

            // Raised so its top sits under the button row, below the top of the bags,
            // as long as that keeps it above the bottom.
            float raised = _bagsTop - 6f * unit - buttonH;
            // For example, a bag top of 600, buttons 60 high, unit 1 and a chest 300 high give a
            // top of 534 and a bottom of 234. If the bottom line is 250, the chest stays where it
            // was. After a move, the corners are read again because the buttons and title follow
            // them.
            if (raised - space >= bottom)
            {
                PlaceChest(chest, new Vector3(bagsMin.x - gap, raised - space, 0f), scale / parentScale);
                chest.GetWorldCorners(C);
                cx0 = C[0].x; cx1 = C[2].x; cTop = C[2].y;
            }

            float buttonTop = cTop + 6f * unit;
            // The chest title starts 4 units above the higher of the button row's top and the bag
            // top. It therefore never sits below the bag title, which starts at the bag top plus
            // 4.
            float held = Mathf.Max(buttonTop + buttonH, _bagsTop) + 4f * unit;
            float headerTop = held + titleH;

            // The weight counter moves to the chest's left edge first, so its drawn left
            // edge is read where it will be.
            float weightLeft = WeightToLeft(chest);

            // Docks only when the chest and the weight counter stay right of leftLimit and the
            // header top is at most 2 units above topLimit.
            bool want = Mathf.Min(cx0 - inset, weightLeft) >= leftLimit && headerTop <= topLimit + 2f * unit;
            if (!_decided)
            {
                _fits = want;
                // After the sixth call the answer is fixed until the container changes or Closed
                // runs.
                if (++_frames >= 6) _decided = true;
            }
            if (!_fits)
            {
                Release(gui);
                return false;
            }

            float titleLeft = cx0;

            PlaceRoot(_titleRoot, cx0, held, cx1 - cx0, titleH);
            PlaceRoot(_bagsRoot, bagsMin.x, _bagsTop + 4f * unit, bagsMax.x - bagsMin.x, titleH);

            // The title is rebuilt only when the vanilla name text changes. An empty name shows as
            // Container.
            string name = gui.m_containerName != null ? gui.m_containerName.text : "";
            if (name != _lastName)
            {
                _lastName = name;
                _chestTitle.text = Theme.Caps(string.IsNullOrEmpty(name) ? "Container" : name);
            }
            // The chest title is narrowed by one title height while the rename pen sits in the
            // title row.
            Fit(_chestTitle.rectTransform, kitScale, inset, 0f,
                (cx1 - cx0) - inset * 2f - (ChestRename.InTitle ? titleH : 0f), titleH);
            Fit(_bagsTitle.rectTransform, kitScale, inset, 0f,
                bagsMax.x - bagsMin.x - inset * 2f, titleH);

            if (!_titleRoot.gameObject.activeSelf) _titleRoot.gameObject.SetActive(true);
            if (!_bagsRoot.gameObject.activeSelf) _bagsRoot.gameObject.SetActive(true);

            if (rows > 0)
            {
                PlaceRoot(_buttonRoot, cx0, buttonTop, cx1 - cx0, buttonH);

                // The buttons live under the kit canvas, so scale/kitScale gives them the player
                // panel's world scale. Their width in local units is btnW/scale.
                float fieldScale = scale / kitScale;
                for (int i = 0; i < _count; i++)
                {
                    Moved b = Buttons[i];
                    // Buttons fill row by row with row 0 on top. With two rows, row 0's bottom is
                    // buttonTop plus two gaps plus one button height, and row 1's is buttonTop
                    // plus one gap.
                    int row = i / m;
                    int col = i % m;

                    Vector3 screen = new Vector3(
                        cx0 + inset + col * (btnW + fieldGap),
                        buttonTop + fieldGap + (rows - 1 - row) * (natBtn + fieldGap), 0f);

                    if (Mathf.Abs(b.Rt.localScale.x - fieldScale) > 0.0005f) b.Rt.localScale = Vector3.one * fieldScale;
                    Vector2 size = new Vector2(btnW / scale, b.Natural.y);
                    if (b.Rt.sizeDelta != size) b.Rt.sizeDelta = size;
                    // A squared distance of 0.25 means moves under half a unit are skipped.
                    if ((b.Rt.position - screen).sqrMagnitude > 0.25f) b.Rt.position = screen;
                    b.W = btnW;
                }

                if (!_buttonRoot.gameObject.activeSelf) _buttonRoot.gameObject.SetActive(true);
            }
            else if (_buttonRoot.gameObject.activeSelf)
            {
                _buttonRoot.gameObject.SetActive(false);
            }

            if (gui.m_containerName != null && gui.m_containerName.enabled)
            {
                // _nameHidden records that this class turned the name off, so Release re-enables
                // only a name it hid.
                gui.m_containerName.enabled = false;
                _nameHidden = true;
            }

            _docked = true;
            _titleTop = headerTop;
            LastTitle[0] = titleLeft; LastTitle[1] = held; LastTitle[2] = bagsMax.x; LastTitle[3] = headerTop;
            LastButtons[0] = cx0; LastButtons[1] = buttonTop; LastButtons[2] = cx1; LastButtons[3] = buttonTop + buttonH;
            LastChest[0] = cx0; LastChest[1] = cTop - space; LastChest[2] = cx1; LastChest[3] = cTop;

            return true;
        }

        /// <summary>
        /// Returns the weight counter's left screen edge. It returns positive infinity when the
        /// chest has no child named Weight, so that only the chest's own left edge limits the fit.
        /// </summary>
        private static float WeightToLeft(RectTransform chest)
        {
            // The original placement is saved once per dock, before mirroring. WeightBack clears
            // _weight, so the next dock saves it again.
            if (_weight == null)
            {
                _weight = chest.Find("Weight") as RectTransform;
                if (_weight == null) return float.PositiveInfinity;
                _wAnchorMin = _weight.anchorMin; _wAnchorMax = _weight.anchorMax;
                _wPivot = _weight.pivot; _wPos = _weight.anchoredPosition;
                // Mirrored about the chest's own centre, so it moves to the left edge.
                _weight.anchorMin = new Vector2(1f - _wAnchorMax.x, _wAnchorMin.y);
                _weight.anchorMax = new Vector2(1f - _wAnchorMin.x, _wAnchorMax.y);
                _weight.pivot = new Vector2(1f - _wPivot.x, _wPivot.y);
                _weight.anchoredPosition = new Vector2(-_wPos.x, _wPos.y);
            }

            // Nudged at most four times a second, so the canvas is not dirtied every frame.
            if (Time.unscaledTime >= _nextWeight)
            {
                _nextWeight = Time.unscaledTime + 0.25f;
                UiFit.Box w = UiFit.Drawn(chest, new Transform[] { _weight });
                _weight.GetWorldCorners(C);
                // over is how far the rect's right edge lies to the right of a point 4
                // chest-scaled units left of the drawn box's left edge. Dividing by lossy over
                // local scale turns that screen distance into parent units before the anchored x
                // shifts by it. Shifts under half a unit are ignored.
                float over = w.Empty ? 0f : C[2].x - (w.X0 - 4f * chest.lossyScale.x);
                if (Mathf.Abs(over) > 0.5f && chest.lossyScale.x > 0.0001f)
                    _weight.anchoredPosition -= new Vector2(over / _weight.lossyScale.x * _weight.localScale.x, 0f);
            }

            // Corners are read again after any nudge, so the returned edge is the current one.
            _weight.GetWorldCorners(C);
            return C[0].x;
        }

        private static void WeightBack()
        {
            // Does nothing unless the counter is mirrored. Clearing _weight afterwards makes the
            // next dock find and save it afresh.
            if (_weight == null) return;
            _weight.anchorMin = _wAnchorMin; _weight.anchorMax = _wAnchorMax;
            _weight.pivot = _wPivot; _weight.anchoredPosition = _wPos;
            _weight = null;
        }

        private static void Build()
        {
            // Built once. Later calls return at once, and the three roots live on the kit canvas
            // for good.
            if (_titleRoot != null) return;

            _titleRoot = UiKit.Rect("ValheimMMO_ChestDockTitle", UiKit.Canvas,
                Vector2.zero, Vector2.zero, new Vector2(100f, TitleHeight), Vector2.zero);
            UiKit.Plate(_titleRoot, 0.96f, false);

            _bagsRoot = UiKit.Rect("ValheimMMO_ChestDockBagsTitle", UiKit.Canvas,
                Vector2.zero, Vector2.zero, new Vector2(100f, TitleHeight), Vector2.zero);
            UiKit.Plate(_bagsRoot, 0.96f, false);

            _chestTitle = UiKit.MakeText(_titleRoot, "", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft);
            _bagsTitle = UiKit.MakeText(_bagsRoot, Theme.Caps("Bags"), TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft);
            foreach (Text t in new[] { _chestTitle, _bagsTitle })
            {
                RectTransform rt = t.rectTransform;
                // The texts anchor and pivot at the lower left, so Fit's offsets are measured from
                // the row's lower-left corner.
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = Vector2.zero;
                UiKit.OneLine(t, 6);
            }

            // Empty until the first container's buttons are taken in.
            _buttonRoot = UiKit.Rect("ValheimMMO_ChestDockButtons", UiKit.Canvas,
                Vector2.zero, Vector2.zero, new Vector2(100f, TitleHeight), Vector2.zero);
            UiKit.Plate(_buttonRoot, 0.96f, false);

            // All three stay hidden until Layout turns them on.
            _titleRoot.gameObject.SetActive(false);
            _bagsRoot.gameObject.SetActive(false);
            _buttonRoot.gameObject.SetActive(false);
        }

        // Take All and Stack All first, then the extra buttons beside them, looked for
        // twice a second.
        private static void Capture(InventoryGui gui)
        {
            // The vanilla pair is taken only while nothing is held, so after Release the next call
            // takes them again.
            if (_count == 0)
            {
                Take(gui.m_takeAllButton);
                Take(gui.m_stackAllButton);
            }

            // Extras are looked for among the children of the first moved button's original
            // parent. If neither vanilla button exists, nothing is held and nothing is scanned.
            if (_count == 0 || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 0.5f;

            Transform parent = Buttons[0].Parent;
            if (parent == null) return;
            for (int i = 0; i < Extra.Length; i++)
            {
                Transform t = parent.Find(Extra[i]);
                // Take ignores a button it already holds, so repeated finds add nothing.
                if (t != null) Take(t.GetComponent<Button>());
            }
        }

        private static void Take(Button b)
        {
            // Holds at most six buttons. Any beyond that stay where they are.
            if (b == null || _count >= MaxButtons) return;
            for (int i = 0; i < _count; i++) if (Buttons[i].Button == b) return;

            RectTransform rt = (RectTransform)b.transform;
            Moved m = new Moved
            {
                Button = b, Rt = rt, Parent = rt.parent,
                AnchorMin = rt.anchorMin, AnchorMax = rt.anchorMax, Pivot = rt.pivot,
                AnchoredPos = rt.anchoredPosition, SizeDelta = rt.sizeDelta,
                Scale = rt.localScale, Sibling = rt.GetSiblingIndex()
            };
            // The natural size is read before reparenting, while the vanilla layout still sizes
            // the button. With the anchors collapsed, sizeDelta then keeps that size.
            Vector2 natural = rt.rect.size;

            // Passing false keeps the local values instead of the world position, and the
            // placement is written afterwards by Layout.
            rt.SetParent(_buttonRoot, false);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = natural;
            m.Natural = natural;

            Buttons[_count++] = m;
        }

        // Position, then size, each written only where it changes.
        private static void Fit(RectTransform rt, float kit, float x, float y, float w, float h)
        {
            // Screen offsets and sizes are divided by the kit scale to get local units. A negative
            // width becomes zero.
            Vector2 p = new Vector2(x / kit, y / kit);
            Vector2 d = new Vector2(Mathf.Max(0f, w) / kit, h / kit);
            if (rt.anchoredPosition != p) rt.anchoredPosition = p;
            if (rt.sizeDelta != d) rt.sizeDelta = d;
        }

        // Size first, then the screen position.
        private static void PlaceRoot(RectTransform rt, float x, float y, float w, float h)
        {
            // Sizes are divided by the root's own screen scale. A collapsed scale leaves the root
            // untouched.
            float ps = rt.lossyScale.x;
            if (ps <= 0.0001f) return;
            Vector2 d = new Vector2(w / ps, h / ps);
            if (rt.sizeDelta != d) rt.sizeDelta = d;
            Vector3 s = new Vector3(x, y, 0f);
            if ((rt.position - s).sqrMagnitude > 0.25f) rt.position = s;
        }

        // The pivot moves to the lower right without moving the window; placed in screen space.
        private static void PlaceChest(RectTransform rt, Vector3 screen, float localScale)
        {
            if (Mathf.Abs(rt.localScale.x - localScale) > 0.0005f) rt.localScale = Vector3.one * localScale;
            Vector2 pv = new Vector2(1f, 0f);

            // Changing only the pivot would shift the rect. Restoring the old position keeps it
            // still, so only the final move places it.
            if (rt.pivot != pv)
            {
                Vector3 at = rt.position;
                rt.pivot = pv;
                rt.position = at;
            }

            if ((rt.position - screen).sqrMagnitude > 0.25f) rt.position = screen;
        }

        public static void Release(InventoryGui gui)
        {
            _docked = false;

            // Buttons are restored last-taken first, so each sibling index goes back into the
            // order it was read from. Buttons or parents destroyed in the meantime are skipped.
            for (int i = _count - 1; i >= 0; i--)
            {
                Moved m = Buttons[i];
                Buttons[i] = null;
                if (m.Button == null || m.Parent == null) continue;
                RectTransform rt = m.Rt;
                rt.SetParent(m.Parent, false);
                rt.anchorMin = m.AnchorMin; rt.anchorMax = m.AnchorMax;
                rt.pivot = m.Pivot; rt.anchoredPosition = m.AnchoredPos;
                rt.sizeDelta = m.SizeDelta; rt.localScale = m.Scale;
                rt.SetSiblingIndex(m.Sibling);
            }
            _count = 0;

            if (_nameHidden && gui != null && gui.m_containerName != null)
            {
                gui.m_containerName.enabled = true;
                _nameHidden = false;
            }

            WeightBack();

            if (_titleRoot != null && _titleRoot.gameObject.activeSelf) _titleRoot.gameObject.SetActive(false);
            if (_bagsRoot != null && _bagsRoot.gameObject.activeSelf) _bagsRoot.gameObject.SetActive(false);
            if (_buttonRoot != null && _buttonRoot.gameObject.activeSelf) _buttonRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Also forgets the fit decision, so reopening the same container measures again.
        /// </summary>
        public static void Closed()
        {
            _decidedFor = null;
            _decided = false;
            _frames = 0;
            Release(InventoryGui.instance);
        }

        /// <summary>
        /// Rounds each box edge to whole units in a new array.
        /// </summary>
        private static object Box(float[] b) { return new[] { Mathf.Round(b[0]), Mathf.Round(b[1]), Mathf.Round(b[2]), Mathf.Round(b[3]) }; }

        /// <summary>
        /// A diagnostic snapshot as an anonymous object. The boxes are null unless a chest is
        /// docked.
        /// </summary>
        public static object Describe()
        {
            return new
            {
                enabled = Enabled, docked = _docked, decided = _decided, fits = _fits,
                container = _decidedFor != null ? _decidedFor.name : null,
                title = _lastName, buttons = _count,
                titleBox = _docked ? Box(LastTitle) : null,
                buttonBox = _docked ? Box(LastButtons) : null,
                chestBox = _docked ? Box(LastChest) : null,
                keptOn = "Ctrl+click (Valheim's own)"
            };
        }

        private static bool _nameHidden;
    }
}
