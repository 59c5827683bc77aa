/*
 * Each frame, moves a fixed set of HUD elements (key hint panels, build menu and build info,
 * stagger, action progress, mount, ship, event and piece health) off the action bars, then places
 * the cast bar above them. LateTick first puts every element it finds back at the position and
 * scale the game last gave it. When the action bars report bounds, groups are stacked in array
 * order: each group's drawn box is pushed clear of the boxes already taken, then added to them.
 * Per-element Part state separates this code's own offsets from repositioning done elsewhere, and
 * Lifted lists the groups moved this frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.WowHud
{
    public static class HudAvoid
    {
        /// <summary>
        /// Tracks one element across frames; LastSet and LastScale hold what this code last wrote,
        /// so a different current value means something else changed the element and it becomes the
        /// new Original.
        /// </summary>
        private class Part
        {
            public RectTransform Rt;
            public Vector2 Original;
            public Vector2 LastSet;
            public Vector3 OriginalScale;
            public Vector3 LastScale;
            public bool Moved;
            public bool Scaled;
        }

        /// <summary>
        /// A named set of elements that are measured and moved as one block; Dock groups snap onto
        /// the boxes below them instead of only rising, and Scale below 1 shrinks every element
        /// before it is measured.
        /// </summary>
        private class Group
        {
            public string Name;
            public Func<Hud, IEnumerable<Transform>> Get;
            public bool Dock;
            public float Scale = 1f;
            public readonly Dictionary<RectTransform, Part> Parts = new Dictionary<RectTransform, Part>();
        }

        /// <summary>
        /// Order matters: each group's final box joins Taken, so later groups must clear earlier
        /// ones, and the cast bar is placed after all of them.
        /// </summary>
        private static readonly Group[] Groups =
        {
            new Group { Name = "hintsBuild", Get = h => Hint(k => k.m_buildHints) },
            new Group { Name = "hintsCombat", Get = h => Hint(k => k.m_combatHints) },
            new Group { Name = "hintsFishing", Get = h => Hint(k => k.m_fishingHints) },
            new Group { Name = "hintsInventory", Get = h => Hint(k => k.m_inventoryHints) },
            new Group { Name = "hintsContainer", Get = h => Hint(k => k.m_inventoryWithContainerHints) },
            new Group { Name = "buildMenu", Dock = true, Scale = 0.72f, Get = h => One(VanillaSkin.BuildMenuWindow()) },
            new Group { Name = "buildInfo", Get = h => One(h.m_buildSelection != null ? h.m_buildSelection.transform.parent : null)
                .Concat(h.m_requirementItems.Where(r => r != null).Select(r => r.transform.parent).Distinct()) },
            new Group { Name = "stagger", Get = h => One(h.m_staggerProgress) },
            new Group { Name = "actionProgress", Get = h => One(h.m_actionBarRoot != null ? h.m_actionBarRoot.transform : null) },
            new Group { Name = "mount", Get = h => One(h.m_mountPanel != null ? h.m_mountPanel.transform : null) },
            new Group { Name = "ship", Get = h => One(h.m_shipControlsRoot != null ? h.m_shipControlsRoot.transform : null) },
            new Group { Name = "event", Get = h => One(h.m_eventBar != null ? h.m_eventBar.transform : null) },
            new Group { Name = "pieceHealth", Get = h => One(h.m_pieceHealthRoot) },
        };
        /// <summary>
        /// Yields nothing for a null component, so a group whose element is missing simply has no
        /// parts.
        /// </summary>
        private static IEnumerable<Transform> One(Component c)
        {
            if (c != null)
            {
                yield return c.transform;
            }
        }

        /// <summary>
        /// Yields nothing when KeyHints has no instance or the selected hint object is null.
        /// </summary>
        private static IEnumerable<Transform> Hint(Func<KeyHints, GameObject> get)
        {
            GameObject o = KeyHints.instance != null ? get(KeyHints.instance) : null;
            if (o != null)
            {
                yield return o.transform;
            }
        }

        /// <summary>
        /// Names of the groups whose lift was applied in the latest LateTick; cleared at its start.
        /// </summary>
        public static readonly List<string> Lifted = new List<string>();
        /// <summary>
        /// Shared buffer for GetWorldCorners, reused to avoid allocating each frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Screen-space boxes that later placements must avoid: the action bars first, then each
        /// placed group's final box.
        /// </summary>
        private static readonly List<UiFit.Box> Taken = new List<UiFit.Box>();
        /// <summary>
        /// Boxes of visible inventory windows and buttons, avoided only by hint groups.
        /// </summary>
        private static readonly List<UiFit.Box> Windows = new List<UiFit.Box>();
        private const float Margin = 8f;

        public static void LateTick()
        {
            Lifted.Clear();
            VanillaSkin.FitHintPlates();
            Hud hud = Hud.instance;
            if (hud == null)
            {
                return;
            }

            bool bars;
            float x0;
            float x1;
            float top;
            // The bar box spans from the screen bottom (0) up to top; without bars no group is
            // moved, though the restore step below still runs.
            bars = ActionBar.Bounds(out x0, out x1, out top);
            Taken.Clear();
            if (bars)
            {
                Taken.Add(new UiFit.Box { X0 = x0, Y0 = 0f, X1 = x1, Y1 = top });
            }

            Windows.Clear();
            InventoryGui inv = InventoryGui.instance;
            // Windows are collected only when bars exist, because without bars the loop never
            // reaches the hint placement that uses them.
            if (bars && inv != null && InventoryGui.IsVisible())
            {
                Transform[] wins =
                {
                    inv.m_player, inv.m_container, BagLayout.CraftButton, BagLayout.DestroyButton,
                    InventoryExt.QuickStack.Button, ReforgePanel.ReforgeButton, QuickWins.BagSort.Button,
                    ChestDock.TitleRow, ChestDock.BagsTitleRow, ChestDock.ButtonRow,
                };
                foreach (Transform w in wins)
                {
                    RectTransform r = w as RectTransform;
                    // A near-zero x scale counts as hidden, so collapsed windows don't block
                    // hints.
                    if (r != null && r.gameObject.activeInHierarchy && r.localScale.x > 0.01f)
                    {
                        UiFit.Box wb = UiFit.Drawn(r);
                        if (!wb.Empty)
                        {
                            Windows.Add(wb);
                        }
                    }
                }
            }

            foreach (Group g in Groups)
            {
                List<Part> parts = new List<Part>();
                foreach (Transform t in g.Get(hud))
                {
                    RectTransform rt = t as RectTransform;
                    if (rt == null)
                    {
                        continue;
                    }
                    Part part;
                    if (!g.Parts.TryGetValue(rt, out part))
                    {
                        part = g.Parts[rt] = new Part { Rt = rt };
                    }

                    // Restoring to Original before measuring makes the lift land on the game's
                    // position instead of building up frame after frame.
                    if (!part.Moved || rt.anchoredPosition != part.LastSet)
                    {
                        part.Original = rt.anchoredPosition;
                    }

                    rt.anchoredPosition = part.Original;
                    part.Moved = false;
                    if (!part.Scaled || rt.localScale != part.LastScale)
                    {
                        part.OriginalScale = rt.localScale;
                    }

                    // Scale is written back only if this code scaled it last frame, so other
                    // changes to localScale are left alone.
                    if (part.Scaled)
                    {
                        rt.localScale = part.OriginalScale;
                    }

                    part.Scaled = false;
                    // Inactive elements are restored but not measured or moved.
                    if (rt.gameObject.activeInHierarchy)
                    {
                        parts.Add(part);
                    }
                }

                // With no bars the elements stay at their restored positions, which removes any
                // earlier lift.
                if (!bars || parts.Count == 0)
                {
                    continue;
                }
                if (g.Scale != 1f)
                {
                    foreach (Part part in parts)
                    {
                        part.LastScale = part.OriginalScale * g.Scale;
                        part.Rt.localScale = part.LastScale;
                        part.Scaled = true;
                    }
                }

                UiFit.Box block = new UiFit.Box();
                foreach (Part part in parts)
                {
                    // Unioning from an empty Box relies on Union ignoring the empty side; the
                    // result is the bounding box of all active parts.
                    block = block.Union(UiFit.Drawn(part.Rt));
                }
                if (block.Empty)
                {
                    continue;
                }
                bool hints = g.Name.StartsWith("hints");
                if (hints)
                {
                    // Windows are appended only for hint groups and removed right after, so they
                    // never stay in Taken for other groups.
                    Taken.AddRange(Windows);
                }
                float lift = g.Dock ? DockOn(block) : LiftClear(block);
                if (hints)
                {
                    Taken.RemoveRange(Taken.Count - Windows.Count, Windows.Count);
                }
                // Hints are capped so their top stays at or below 55% of screen height; for a
                // 1080-pixel screen, block.Y1 = 500 and lift 150 would reach 650 > 594, so lift
                // becomes 94.
                if (hints && block.Y1 + lift > Screen.height * 0.55f)
                {
                    lift = Mathf.Max(0f, Screen.height * 0.55f - block.Y1);
                }

                // The box is added even when the group doesn't move, so later groups still avoid
                // it.
                Taken.Add(new UiFit.Box { X0 = block.X0, Y0 = block.Y0 + lift, X1 = block.X1, Y1 = block.Y1 + lift });
                // Dock lift may be negative (moving down), so only a change under half a pixel is
                // skipped; other groups move only upward.
                if (g.Dock ? Mathf.Abs(lift) < 0.5f : lift <= 0f)
                {
                    continue;
                }

                foreach (Part part in parts)
                {
                    // Lift is in screen pixels, while anchoredPosition is in parent space;
                    // dividing by the parent's world y scale converts it, falling back to 1 for a
                    // missing or near-zero scale.
                    float s = part.Rt.parent != null && part.Rt.parent.lossyScale.y > 0.0001f
                        ? part.Rt.parent.lossyScale.y : 1f;
                    part.LastSet = part.Original + new Vector2(0f, lift / s);
                    part.Rt.anchoredPosition = part.LastSet;
                    part.Moved = true;
                }

                Lifted.Add(g.Name);
            }

            PlaceCastBar(bars, x0, x1, top);
        }

        /// <summary>
        /// Centres the cast bar over the action bars 16 pixels above their top (or over the screen
        /// at 12% height when there are no bars), lifts it clear of Taken, and moves it only if it
        /// is off by half a pixel or more.
        /// </summary>
        private static void PlaceCastBar(bool bars, float x0, float x1, float top)
        {
            RectTransform r = CastBar.Root;
            if (r == null || !r.gameObject.activeInHierarchy)
            {
                return;
            }

            // World corners are treated as screen pixels here: index 0 is bottom-left and 2 is
            // top-right.
            r.GetWorldCorners(Corners);
            float w = Corners[2].x - Corners[0].x;
            float h = Corners[2].y - Corners[0].y;
            float cx = bars ? (x0 + x1) / 2f : Screen.width / 2f;
            float by = bars ? top + 16f : Screen.height * 0.12f;
            UiFit.Box box = new UiFit.Box { X0 = cx - w / 2f, Y0 = by, X1 = cx + w / 2f, Y1 = by + h };
            if (bars)
            {
                // Only Y0 is updated, since the offsets below use X0 and Y0 alone.
                box.Y0 += LiftClear(box);
            }

            Vector3 scale = r.parent != null ? r.parent.lossyScale : Vector3.one;
            float dx = box.X0 - Corners[0].x;
            float dy = box.Y0 - Corners[0].y;
            if (Mathf.Abs(dx) < 0.5f && Mathf.Abs(dy) < 0.5f)
            {
                return;
            }

            // The screen-space offset is divided by the parent's world scale to get an anchored
            // offset, clamped to avoid dividing by zero.
            r.anchoredPosition += new Vector2(dx / Mathf.Max(0.0001f, scale.x), dy / Mathf.Max(0.0001f, scale.y));
        }

        /// <summary>
        /// Returns the offset that puts the box's bottom Margin above the highest box that overlaps
        /// it horizontally; it is negative when the box sits higher than that, and 0 when nothing
        /// overlaps.
        /// </summary>
        private static float DockOn(UiFit.Box b)
        {
            float below = float.MinValue;
            foreach (UiFit.Box q in Taken)
            {
                if (q.X1 > b.X0 && q.X0 < b.X1)
                {
                    below = Mathf.Max(below, q.Y1 + Margin);
                }
            }

            return below != float.MinValue ? below - b.Y0 : 0f;
        }

        /// <summary>
        /// Raises the box until it overlaps no Taken box, returning the total upward offset; e.g. a
        /// box from 20 to 60 over bars from 0 to 100 moves to 108, returning 88.
        /// </summary>
        private static float LiftClear(UiFit.Box b)
        {
            float y = b.Y0;
            float h = b.Y1 - b.Y0;
            // Each bump can uncover a new overlap higher up, so passes repeat until one makes no
            // change, capped at Taken.Count + 1 passes.
            for (int pass = 0; pass <= Taken.Count; pass++)
            {
                bool bumped = false;
                foreach (UiFit.Box q in Taken)
                {
                    float qTop = q.Y1 + Margin;
                    // The 0.5 tolerance stops a box already resting Margin above q from being
                    // bumped again.
                    if (q.X1 > b.X0 && q.X0 < b.X1 && qTop > y + 0.5f && q.Y0 < y + h)
                    {
                        y = qTop;
                        bumped = true;
                    }
                }

                if (!bumped)
                {
                    break;
                }
            }

            return y - b.Y0;
        }
    }
}
