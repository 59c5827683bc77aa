using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.InventoryExt;
using ValheimMMO.QuickWins;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The bag window's icon buttons: crafting, quick stack, sort,
    /// destroy. They hang to the right of the BAG window's top edge,
    /// just under the window, because the bag window reaches well past
    /// Valheim's equipment panel and everything under it is now
    /// covered. They follow the bag window around, and take themselves
    /// away when the feature that drew them goes away.
    /// </summary>
    public static class BagTabs
    {
        public const float Size = 44f;
        const float Gap = 6f;
        // Inset from the window's top edge: the strip stands clear of
        // the top rail but under the chest where one is docked.
        const float FromTop = 26f;

        /// <summary>The crafting button, or null when it is not drawn:
        /// the blocking panel reads its rect to slide itself clear.</summary>
        public static RectTransform CraftRt { get { return Rt(Craft); } }

        /// <summary>The sort button, when it is drawn.</summary>
        public static RectTransform SortRt { get { return Rt(Sort); } }

        /// <summary>The quick-stack button, when it is drawn.</summary>
        public static RectTransform StackRt { get { return Rt(Stack); } }

        /// <summary>The destroy button, when it is drawn.</summary>
        public static RectTransform DestroyRt { get { return Rt(Destroy); } }

        static RectTransform Rt(Tab t)
        {
            // Tabs that are not drawn, or whose parent is hidden, report null so callers skip
            // them.
            return t.B != null && t.B.gameObject.activeInHierarchy
                ? (RectTransform)t.B.transform : null;
        }

        class Tab
        {
            public string Name;
            public string IconKey;
            public Func<string> Tip;
            public Action Click;
            /// <summary>Red-tinted: this one throws items away.</summary>
            public bool Danger;
            public Button B;
        }

        static readonly Tab Craft = new Tab
        {
            Name = "ValheimMMO_CraftingButton",
            IconKey = "map/btn_craft",
            Click = delegate { BagLayout.ToggleCrafting(); },
            Tip = delegate { return BagLayout.CraftingOpen ? "Close crafting" : "Crafting"; }
        };

        static readonly Tab Sort = new Tab
        {
            Name = "ValheimMMO_SortButton",
            IconKey = "map/btn_sort",
            Click = delegate { BagSort.Run(Player.m_localPlayer); },
            Tip = delegate { return "Sort bags"; }
        };

        static readonly Tab Stack = new Tab
        {
            Name = "ValheimMMO_QuickStackButton",
            IconKey = "map/btn_stack",
            Click = delegate { string r; QuickStack.Start(out r); },
            Tip = delegate
            {
                // No key hint is shown when the key is unbound or set to None.
                string k = QuickStack.Key != null && QuickStack.Key.Value != KeyCode.None
                    ? ActionBar.KeyLabel(QuickStack.Key.Value) : "";
                return "Quick stack" + (k.Length > 0
                    ? "  " + Theme.Tint("[" + k + "]", Theme.HexDim) : "");
            }
        };

        static readonly Tab Destroy = new Tab
        {
            Name = "ValheimMMO_DestroyButton",
            IconKey = "map/btn_destroy",
            Click = ItemDestroy.Pressed,
            Danger = true,
            Tip = delegate
            {
                return "Destroy  " + Theme.Tint("pick an item up, then click", Theme.HexDim);
            }
        };

        /// <summary>
        /// The order here is the column order from the top down, and it must match the want array
        /// in Update index for index.
        /// </summary>
        static readonly Tab[] All = { Craft, Sort, Stack, Destroy };
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners (0 bottom-left, 1 top-left, 2 top-right, 3
        /// bottom-right). Each call overwrites it, so every read must follow the call it expects.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Draws what should show and stacks the visible ones down the
        /// window's right edge. Returns the space they take up so the
        /// blocking panel and the crafting window can stand clear of it.
        /// </summary>
        public static UiFit.Box Update(InventoryGui gui, bool full)
        {
            UiFit.Box taken = new UiFit.Box();
            if (gui == null || gui.m_player == null || UiKit.Canvas == null
                || !InventoryGui.IsVisible())
            {
                Hide();
                return taken;
            }
            // One entry per tab in All, in the same order.
            bool[] want = {
                full,
                full && BagSort.On && BagSort.ShowButtonCfg != null
                    && BagSort.ShowButtonCfg.Value && UiMode.Owns(Feature.SortButton),
                QuickStack.On,
                full
            };

            // The player panel's right edge is the line to stand to.
            UiFit.Box bags = UiFit.Drawn(gui.m_player, gui.m_container);
            gui.m_player.GetWorldCorners(Corners);
            // When nothing is drawn, the player panel's own rect stands in.
            if (bags.Empty)
                bags = new UiFit.Box { X0 = Corners[0].x, Y0 = Corners[0].y,
                    X1 = Corners[2].x, Y1 = Corners[2].y };

            float unit = 0f, top = 0f;
            for (int i = 0; i < All.Length; i++)
            {
                Tab t = All[i];
                if (!want[i])
                {
                    if (t.B != null && t.B.gameObject.activeSelf)
                        t.B.gameObject.SetActive(false);
                    continue;
                }
                if (t.B == null) Build(t);
                if (!t.B.gameObject.activeSelf) t.B.gameObject.SetActive(true);

                // Greyed rather than removed while the chest is open: the
                // strip's place there belongs to the chest's own buttons.
                if (t == Craft && t.B.interactable == ChestDock.Docked)
                    UiKit.SetEnabled(t.B, !ChestDock.Docked);

                RectTransform rt = (RectTransform)t.B.transform;
                // The scale is taken once, from the first visible button. The floor keeps a zero
                // scale from collapsing every offset to nothing.
                if (unit <= 0f)
                {
                    unit = Mathf.Max(0.0001f, rt.lossyScale.y);
                    top = full
                        ? RightStripTop(gui, unit, CountWanted(want))
                        : StripTop(gui, bags, unit, CountWanted(want));
                }
                Vector3 pos = full
                    // The bags drawer take the bags window's right flank;
                    // their strip goes down that flank instead, just clear
                    // of the drawer.
                    ? new Vector3(Corners[2].x + 50f * unit, top, 0f)
                    : new Vector3(bags.X0 - 1f * unit, top, 0f);
                // Moves the button only on a real change, so an idle frame does not dirty the
                // layout.
                if ((rt.position - pos).sqrMagnitude > 0.5f) rt.position = pos;
                // The pivot is the button's top-right corner, so its box runs Size units left and
                // down from pos.
                taken = taken.Union(new UiFit.Box
                {
                    X0 = pos.x - Size * unit, Y0 = pos.y - Size * unit,
                    X1 = pos.x, Y1 = pos.y,
                });
                // Each step is 44 + 6 = 50 units, the same 50 used for the column height, so four
                // buttons take 4 * 50 - 6 = 194 units.
                top -= (Size + Gap) * unit;
            }
            return taken;
        }

        static int CountWanted(bool[] want)
        {
            int n = 0;
            foreach (bool w in want) if (w) n++;
            return n;
        }

        /// <summary>
        /// Top of the column when it stands down the right flank: under
        /// the inventory steps and weight line on that side, and above
        /// the floor where the strip has room for the whole column,
        /// since it has no longer a title row to dock onto.
        /// </summary>
        static float RightStripTop(InventoryGui gui, float unit, int count)
        {
            float stepsTop = float.NegativeInfinity;
            Transform wb = WeightBox(gui);
            RectTransform wrt = wb as RectTransform;
            if (wrt != null && wb.gameObject.activeInHierarchy)
            {
                wrt.GetWorldCorners(Corners);
                stepsTop = Corners[1].y;
            }
            // Leaves Corners holding the player panel's corners again, because Update reads
            // Corners[2].x after this call to place the right-flank column.
            gui.m_player.GetWorldCorners(Corners);
            // Inset from the bags' top rail, but the whole column must
            // stay above the weight box on that flank.
            float asked = Corners[2].y - FromTop * unit;
            float height = (count * 50f - Gap) * unit;
            // Keeps the column's bottom 6 units above the weight box. With no weight box, stepsTop
            // is negative infinity and the inset wins.
            return Mathf.Max(asked, stepsTop + 6f * unit + height);
        }

        /// <summary>
        /// The panel that holds the stamina, weight and armour lines on
        /// the bags window's right flank: the container holding
        /// m_weight, which parents straight onto the player panel.
        /// </summary>
        static Transform WeightBox(InventoryGui gui)
        {
            if (gui.m_weight == null) return null;
            Transform t = gui.m_weight.transform;
            while (t.parent != null && t.parent != gui.m_player) t = t.parent;
            // Null when m_weight does not sit under the player panel at all.
            return t.parent == gui.m_player ? t : null;
        }

        /// <summary>
        /// Where the column's top button goes: under the window, then
        /// under the chest where one is docked, and above the floor if
        /// there is no room for the whole column anywhere lower.
        /// </summary>
        static float StripTop(InventoryGui gui, UiFit.Box bags, float unit, int count)
        {
            float height = (count * 50f - Gap) * unit;
            float top = bags.Y1 - FromTop * unit;

            // Where a chest is docked, the strip stands under the chest,
            // in the gap between its row of buttons and its field.
            if (gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
            {
                UiFit.Box chest = UiFit.Drawn(gui.m_container);
                float cx = bags.X0 - 45f * unit;
                // Only a chest that reaches within 45 units of the bags' left edge and overlaps
                // the column's span pushes the column down, to 4 units under the chest.
                if (!chest.Empty && chest.X1 > cx && chest.Y0 < top && chest.Y1 > top - height)
                    top = Mathf.Min(top, chest.Y0 - 4f * unit);
            }
            // The floor wins over the chest: the column's bottom never drops below the bags'
            // bottom, even if the column then overlaps the chest.
            return Mathf.Max(top, bags.Y0 + height);
        }

        /// <summary>
        /// Where a tweaks window docks under the bag window: beneath both
        /// the bag window and the column of buttons on its right, all of
        /// which now hang off that flank, so it clears either.
        /// </summary>
        public static Vector3 TopRight(InventoryGui gui, float lossyScale)
        {
            UiFit.Box bags = UiFit.Drawn(gui.m_player, gui.m_container);
            gui.m_player.GetWorldCorners(Corners);
            // bottom ends as the highest of the panel's top, the drawn box's top and the title
            // row's top, and the returned point lands 6 units above it.
            float bottom = bags.Empty ? Corners[2].y : Mathf.Max(Corners[2].y, bags.Y1);
            RectTransform strip = ChestDock.BagsTitleRow;
            if (strip != null)
            {
                strip.GetWorldCorners(Corners);
                bottom = Mathf.Max(bottom, Corners[2].y);
                // Corners must end up holding the player panel again, because the return reads its
                // top-right x.
                gui.m_player.GetWorldCorners(Corners);
            }
            return new Vector3(Corners[2].x, bottom + 6f * lossyScale, 0f);
        }

        public static void Hide()
        {
            foreach (Tab t in All)
                if (t.B != null && t.B.gameObject.activeSelf)
                    t.B.gameObject.SetActive(false);
        }

        static void Build(Tab t)
        {
            // A missing icon falls back to the diamond, so the button is still drawn.
            Sprite icon = Icons.Get(t.IconKey) ?? KitSprites.Diamond;
            Button b = UiKit.IconButton(UiKit.Canvas, icon, Size, t.Click);
            b.name = t.Name;
            RectTransform rt = (RectTransform)b.transform;
            // Bottom-left anchors and a top-right pivot mean a world position set on the button
            // puts its top-right corner there. The box in Update and the tip's placement both rely
            // on this.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(Size, Size);

            if (t.Danger)
            {
                Image rim = rt.Find("Rim") != null ? rt.Find("Rim").GetComponent<Image>() : null;
                Image face = rt.Find("Face") != null ? rt.Find("Face").GetComponent<Image>() : null;
                if (rim != null) rim.color = Theme.RimDanger;
                // Brightens the danger face by 25%, with each channel capped at 1 and the face
                // fully opaque.
                if (face != null) face.color = new Color(
                    Mathf.Min(1f, Theme.FaceDanger.r * 1.25f),
                    Mathf.Min(1f, Theme.FaceDanger.g * 1.25f),
                    Mathf.Min(1f, Theme.FaceDanger.b * 1.25f), 1f);
            }
            // The tip text is fetched on each hover, so the crafting tip follows the open state.
            rt.gameObject.AddComponent<TabTip>().Get = t.Tip;
            t.B = b;
        }

        class TabTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Func<string> Get;
            GameObject _shown;

            public void OnPointerEnter(PointerEventData e)
            {
                // Clears any earlier tip, so re-entering never stacks two.
                Hide();
                string text = Get != null ? Get() : "";
                if (text.Length == 0) return;
                // Rich-text tags are stripped before counting, so colour markup does not widen the
                // plate.
                int chars = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Length;
                // "Sort bags" is 9 characters, giving 28 + 9.5 * 9 = 113.5 units. Past 48
                // characters the width stops growing, at 484.
                float w = 28f + 9.5f * Mathf.Min(48, chars);
                // Anchored at the button's left middle with a right-middle pivot, the tip grows
                // leftward from a point 8 units off the button.
                RectTransform rt = UiKit.Rect("ValheimMMO_TabTip", transform,
                    new Vector2(0f, 0.5f), new Vector2(-8f, 0f), new Vector2(w, 32f),
                    new Vector2(1f, 0.5f));
                UiKit.Plate(rt, 0.96f, true);
                Text label = UiKit.Label(rt, text, TextStyle.Small, Theme.Text,
                    TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(w - 12f, 28f));
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                // The tip takes no raycasts, so it cannot come between the pointer and the button
                // and fire an exit.
                foreach (Graphic g in rt.GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget = false;
                _shown = rt.gameObject;
            }

            public void OnPointerExit(PointerEventData e) { Hide(); }

            // Parent closing underneath it must not leave a stranded tip.
            void OnDisable() { Hide(); }

            void Hide()
            {
                // This Destroy is Unity's, inherited by the behaviour, not the outer class's
                // Destroy tab.
                if (_shown != null) Destroy(_shown);
                _shown = null;
            }
        }
    }
}
