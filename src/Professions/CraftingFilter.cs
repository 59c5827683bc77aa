using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;

namespace ValheimMMO.Professions
{
    // A search box and an "Available only" toggle along the top of the crafting window's recipe
    // list, and an empty state ("No recipes match.") when either filter leaves the list bare.
    [HarmonyPatch]
    public static class CraftingFilter
    {
        private const float BarHeight = 36f;
        private const float Gap = 6f;
        private const float MinSearchWidth = 150f;

        public static ConfigEntry<bool> Cfg;     // [QuickWins] CraftingFilter
        // Bound through the server config; the other entry stays local.
        public static ConfigEntry<bool> ServerOn;

        private static bool _availableOnly;
        private static RectTransform _bar;
        private static InputField _input;
        private static Button _toggle;
        private static Text _toggleText;
        private static Text _none;
        private static Vector3 _localTop;
        private static InventoryGui _builtFor;

        public static int FilteredOut { get; private set; }   // recipes a filter removed on the last build of the list
        public static string Query { get { return _query; } }
        public static bool AvailableOnly { get { return _availableOnly; } }

        // Whether the search/available-only filter is currently changing the list.
        public static bool Active { get { return On && (_query.Length > 0 || _availableOnly); } }

        /// <summary>
        /// All three must allow it. Before Bind, a null entry counts as on.
        /// </summary>
        public static bool On { get { return (ServerOn == null || ServerOn.Value) && (Cfg == null || Cfg.Value) && UI.UiMode.Owns(UI.Feature.CraftFilter); } }

        public static void Bind(ConfigFile config)
        {
            ServerOn = Core.ServerConfig.Bind(config, "QuickWins", "CraftingFilterEnabled", true, "The crafting window has a search box and an Available only toggle");
            Cfg = config.Bind("QuickWins", "CraftingFilter", true, "A search box and an Available only toggle along the top of the crafting window's recipe list (steps aside when the SeneaL UI mode is on)");
        }

        // --- the filter (a prefix: a recipe that fails the filter is never built or listed) ---

        // Reset the count each time the list is rebuilt.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList)), HarmonyPrefix]
        private static void InventoryGui_UpdateRecipeList() => FilteredOut = 0;

        /// <summary>
        /// Runs before the game builds the row. A hidden recipe never enters m_availableRecipes, so
        /// it doesn't count toward AvailableCount either.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList)), HarmonyPrefix]
        private static bool InventoryGui_AddRecipeToList(Recipe recipe, bool canCraft)
        {
            if (!Active || recipe == null || recipe.m_item == null) return true;

            // `_query` and NameOf are both lower-cased, so the ordinal match ignores case. Typing
            // " Iron " finds "iron sword".
            bool hide =
                (_availableOnly && !canCraft) ||
                (_query.Length > 0 && NameOf(recipe).IndexOf(_query, System.StringComparison.Ordinal) < 0);
            if (!hide) return true;

            FilteredOut++;
            return false;
        }

        // Cached per recipe, so the localised, lower-cased name is built once, not on every redraw.
        private static readonly Dictionary<Recipe, string> NameCache = new Dictionary<Recipe, string>();
        private static string NameOf(Recipe r)
        {
            // A cached null is rebuilt rather than returned.
            if (NameCache.TryGetValue(r, out var name) && name != null) return name;
            name = Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name).ToLowerInvariant();
            NameCache[r] = name;
            return name;
        }

        // --- the search box ---

        public static void SetQuery(string text)
        {
            // Null, empty or all-space input becomes "", which means no search.
            var normalized = (text ?? "").Trim().ToLowerInvariant();
            // Keep the input field's text in step with the query when it is set from elsewhere.
            if (_input != null && _input.text != (text ?? "")) _input.text = text ?? "";
            // Edits that only change case or surrounding spaces schedule no rebuild.
            if (normalized == _query) return;
            _query = normalized;
            // Each keystroke pushes the deadline on, so the list rebuilds 0.15 s after the last
            // key. Unscaled time keeps this working while game time is scaled.
            _rebuildAt = Time.unscaledTime + 0.15f;   // don't rebuild the list on every keystroke
        }

        public static void SetAvailableOnly(bool on)
        {
            if (on == _availableOnly) return;
            _availableOnly = on;
            // Tick sees the deadline as already passed and rebuilds on its next run.
            _rebuildAt = Time.unscaledTime;            // no delay for a deliberate toggle
            Look();
        }

        public static RectTransform Bar { get { return _bar; } }

        // --- the overlay ---

        public static void Tick(InventoryGui gui)
        {
            if (gui == null || gui.m_crafting == null || gui.m_recipeListRoot == null) return;

            if (!On)
            {
                if (_bar != null && _bar.gameObject.activeSelf) _bar.gameObject.SetActive(false);
                if (_none != null && _none.gameObject.activeSelf) _none.gameObject.SetActive(false);
                return;
            }

            var list = gui.m_recipeListRoot.parent as RectTransform;   // the recipe list's content
            if (list == null) return;

            // `m_crafting` is the recipe page: it is inactive (or scaled away) when another page shows instead.
            bool onPage = gui.m_crafting.gameObject.activeInHierarchy && gui.m_crafting.localScale.x > 0.01f;

            // Built fresh when missing, or when a new InventoryGui replaced the one this was built for.
            if (_bar == null || _builtFor != gui)
            {
                // Build measures the list's corners, so it waits until the page shows.
                if (!onPage) return;
                Build(gui, list);
            }
            if (_bar.gameObject.activeSelf != onPage) _bar.gameObject.SetActive(onPage);
            if (!onPage) return;

            list.GetWorldCorners(Corners);
            var scale = _bar.lossyScale.x;
            if (scale <= 0.0001f) return;
            var top = gui.m_crafting.TransformPoint(_localTop);

            // World width divided by the bar's scale, e.g. 600 world units at scale 2 gives 300.
            var width = (Corners[2].x - Corners[0].x) / scale;   // the list's current width
            // The 0.5 tolerance keeps float jitter from relaying out the bar every call.
            if (Mathf.Abs(width - _listWidth) > 0.5f) Resize(width);

            var pos = new Vector3(top.x, top.y, _bar.position.z);
            // Moves only when off by more than 0.5 units (0.25 squared).
            if ((_bar.position - pos).sqrMagnitude > 0.25f) _bar.position = pos;

            // Keep the list (and its scroll area) below the bar.
            KeepListBelow(gui, list);

            // Without an active filter, an empty list shows no message.
            var empty = Active && AvailableCount(gui) == 0;
            if (_none.gameObject.activeSelf != empty) _none.gameObject.SetActive(empty);
            if (empty)
            {
                var below = new Vector3(top.x, top.y - 54f * scale, top.z);   // under the bar, over where the first row would be
                if ((_none.rectTransform.position - below).sqrMagnitude > 0.25f) _none.rectTransform.position = below;
            }

            // A value of -1 means no rebuild is pending.
            if (_rebuildAt >= 0f && Time.unscaledTime >= _rebuildAt)
            {
                // Cleared before the invoke, so a failing call isn't retried every run.
                _rebuildAt = -1f;
                if (UpdatePanel != null && Player.m_localPlayer != null) UpdatePanel.Invoke(gui, new object[] { false });
            }
        }

        private static int AvailableCount(InventoryGui gui) { var l = AvailableField.GetValue(gui) as IList; return l == null ? 0 : l.Count; }

        private static void Build(InventoryGui gui, RectTransform list)
        {
            if (_bar != null) Object.Destroy(_bar.gameObject);

            _builtFor = gui;
            list.GetWorldCorners(Corners);
            // Measured once, before KeepListBelow pushes the list down. Afterwards the list's top
            // no longer marks where the bar belongs. Corners 1 and 2 are top-left and top-right.
            _localTop = gui.m_crafting.InverseTransformPoint((Corners[1] + Corners[2]) / 2f);   // top centre of the list, in the page's own coordinates

            // Parented under `m_crafting` so it shows and hides with the recipe page; positioned in
            // world space so an odd parent scale can't skew it.
            _bar = UiKit.Rect("ValheimMMO_CraftFilter", gui.m_crafting, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, BarHeight), new Vector2(0.5f, 1f));

            // Starts with the current query, so a rebuilt bar keeps the search.
            _input = UiKit.Input(_bar, "Search recipes", _query, new Vector2(0f, 0.5f), new Vector2(100f, 0f), 200f);
            _input.onValueChanged.AddListener(t => SetQuery(t));

            _toggle = UiKit.Button(_bar.transform, "Available only", ButtonKind.Secondary, new Vector2(1f, 0.5f), new Vector2(-60f, 0f), 120f,
                () => SetAvailableOnly(!_availableOnly), true, true);
            _toggleText = _toggle.GetComponentInChildren<Text>();

            _none = UiKit.Label(gui.m_crafting, "No recipes match.", TextStyle.Body, Theme.TextDim, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(240f, 24f));
            _none.rectTransform.pivot = new Vector2(0.5f, 1f);
            _none.gameObject.SetActive(false);

            // Any real width differs from -1 by more than 0.5, so the next Tick always resizes.
            _listWidth = -1f;   // force a resize on the first Tick
            Look();
        }

        private static void Resize(float width)
        {
            _listWidth = width;

            var toggleW = 124f;
            // 124 + 6 + 150 = 280. A width of 260 stacks, while 300 sits side by side with a
            // 170-wide search box.
            var narrow = width - toggleW - Gap < MinSearchWidth;   // too narrow for search and toggle side by side
            if (narrow)
            {       // two stacked rows: search above, toggle below
                // 36 × 2 + 6 = 78 tall.
                _bar.sizeDelta = new Vector2(width, BarHeight * 2f + 6f);
                UiKit.Place((RectTransform)_input.transform, new Vector2(0.5f, 1f), new Vector2(0f, -(BarHeight - 2f) / 2f), new Vector2(width, BarHeight - 2f), null);
                UiKit.Place((RectTransform)_toggle.transform, new Vector2(0.5f, 0f), new Vector2(0f, (BarHeight - 6f) / 2f), new Vector2(width, BarHeight - 6f), null);
                return;
            }

            _bar.sizeDelta = new Vector2(width, BarHeight);
            // Centring at half its own width puts the box's left edge on the bar's left edge. At
            // width 300: 170 wide, centred at 85.
            UiKit.Place((RectTransform)_input.transform, new Vector2(0f, 0.5f), new Vector2((width - toggleW - Gap) / 2f, 0f), new Vector2(width - toggleW - Gap, BarHeight - 2f), null);
            UiKit.Place((RectTransform)_toggle.transform, new Vector2(1f, 0.5f), new Vector2(-toggleW / 2f, 0f), new Vector2(toggleW, BarHeight - 6f), null);
        }

        private static void Look()
        {
            if (_toggleText != null) _toggleText.color = _availableOnly ? Theme.GoldBright : Theme.Text;
        }

        // Push the list and its scroll area down under the bar, shrinking them by the overlap.
        private static void KeepListBelow(InventoryGui gui, RectTransform list)
        {
            _bar.GetWorldCorners(Corners);
            // Leaves a 6-unit gap below the bar, converted to world units.
            var barBottom = Corners[0].y - 6f * _bar.lossyScale.y;

            foreach (var rt in new[] { list, gui.m_recipeListScroll != null ? gui.m_recipeListScroll.transform as RectTransform : null })
            {
                if (rt == null) continue;
                rt.GetWorldCorners(Corners);
                // Already below the bar: leave it alone.
                if (Corners[1].y <= barBottom + 0.5f) continue;   // top of the rect
                if (rt.lossyScale.y <= 0.0001f) continue;

                // The overlap in the rect's own units.
                var cross = (Corners[1].y - barBottom) / rt.lossyScale.y;
                rt.sizeDelta -= new Vector2(0f, cross);
                // Shrinking the height moves the bottom up by cross × pivot.y. Shifting by the
                // same amount puts the bottom back and moves the top down by the full overlap.
                // With pivot 0.5 and cross 40, the size drops 40, the position drops 20, and the
                // bottom stays put.
                rt.anchoredPosition -= new Vector2(0f, cross * rt.pivot.y);
            }
        }

        // Verifier: rows, names, the bar's, list's and amount row's rects in screen space, overlaps.
        public static object State()
        {
            var gui = InventoryGui.instance;
            var names = new List<string>();
            if (gui != null)
            {
                var o = AvailableField.GetValue(gui) as IList;
                if (o != null) for (var i = 0; i < o.Count; i++)
                    {
                        var r = Traverse.Create(o[i]).Property("Recipe").GetValue<Recipe>();
                        if (r != null) names.Add(r.name);
                    }
            }

            var bar = _bar == null || !_bar.gameObject.activeInHierarchy ? default(UiFit.Box) : UiFit.ScreenBox(_bar);
            var list = default(UiFit.Box);
            if (gui != null && gui.m_recipeListRoot != null)
            {
                var p = gui.m_recipeListRoot.parent as RectTransform;
                if (p != null && p.gameObject.activeInHierarchy) list = UiFit.ScreenBox(p);
            }

            var amount = CraftingPlus.AmountRow != null && CraftingPlus.AmountRow.gameObject.activeInHierarchy
                ? UiFit.ScreenBox(CraftingPlus.AmountRow)
                : default(UiFit.Box);

            return new
            {
                query = _query, availableOnly = _availableOnly, rows = names.Count, hidden = FilteredOut,
                names = names.ToArray(),
                barShown = !bar.Empty,
                listHere = bar.Empty ? null : bar.Ints,
                listThere = list.Empty ? null : list.Ints,
                amountThere = amount.Empty ? null : amount.Ints,
                overlap = !bar.Empty && !list.Empty && bar.Clip(list).Area > 1f,
                overAmount = !list.Empty && !amount.Empty && list.Clip(amount).Area > 1f,
                empty = _none != null && _none.gameObject.activeSelf,
            };
        }

        /// <summary>
        /// Always trimmed and lower-cased. "" means no search.
        /// </summary>
        private static string _query = "";
        private static float _rebuildAt = -1f;
        private static readonly FieldInfo AvailableField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly MethodInfo UpdatePanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        private static float _listWidth = -1f;
        /// <summary>
        /// One shared buffer. Each GetWorldCorners overwrites it, so read it before the next call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
    }
}
