using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    public static class UiFit
    {
        // Scale a point measured in a camera's pixel space to full-screen pixels
        public static Vector3 FullScreen(Camera cam, Vector3 point)
        {
            // Only matters when the camera renders to fewer pixels than the screen. For example,
            // with pixelWidth 960 and Screen.width 1920, x doubles. A zero-sized axis is left
            // unscaled rather than dividing by zero.
            if (cam.pixelWidth > 0) point.x *= (float)Screen.width / cam.pixelWidth;
            if (cam.pixelHeight > 0) point.y *= (float)Screen.height / cam.pixelHeight;
            return point;
        }

        // Axis-aligned screen-space bounds in pixels
        public struct Box
        {
            public float X0, Y0, X1, Y1;

            /// <summary>
            /// Anything under one pixel wide or tall is empty. This includes inverted boxes (X1
            /// &lt; X0), which is what Clip returns for disjoint boxes.
            /// </summary>
            public bool Empty => X1 - X0 < 1f || Y1 - Y0 < 1f;
            public float Area => Empty ? 0f : (X1 - X0) * (Y1 - Y0);

            /// <summary>
            /// An empty side is ignored, so a default (all-zero, empty) Box can be the starting
            /// value for a run of unions.
            /// </summary>
            public Box Union(Box o) => Empty ? o : o.Empty ? this : new Box
            {
                X0 = Mathf.Min(X0, o.X0),
                Y0 = Mathf.Min(Y0, o.Y0),
                X1 = Mathf.Max(X1, o.X1),
                Y1 = Mathf.Max(Y1, o.Y1)
            };

            public Box Clip(Box o) => new Box
            {
                X0 = Mathf.Max(X0, o.X0),
                Y0 = Mathf.Max(Y0, o.Y0),
                X1 = Mathf.Min(X1, o.X1),
                Y1 = Mathf.Min(Y1, o.Y1)
            };

            // Rounded to whole pixels, so that tests against these bounds are independent of
            // floating point error
            public int[] Ints =>
                new[] { Mathf.RoundToInt(X0), Mathf.RoundToInt(Y0), Mathf.RoundToInt(X1), Mathf.RoundToInt(Y1) };
        }

        /// <summary>
        /// Scratch buffers shared by every call so nothing is allocated per call. Drawn's loop uses
        /// Graphics while ScreenBox uses C, so the nested calls don't collide.
        /// </summary>
        private static readonly Vector3[] C = new Vector3[4];
        private static readonly List<Graphic> Graphics = new List<Graphic>();

        public static Box ScreenBox(RectTransform rt, Camera cam = null)
        {
            rt.GetWorldCorners(C);
            // Start from inverted extremes so the first corner sets all four edges.
            var b = new Box {X0 = float.MaxValue, Y0 = float.MaxValue, X1 = float.MinValue, Y1 = float.MinValue};
            for (var i = 0; i < 4; i++)
            {
                // No camera means an overlay canvas, whose world corners are already in screen
                // pixels.
                Vector2 p = cam != null ? RectTransformUtility.WorldToScreenPoint(cam, C[i]) : (Vector2) C[i];
                b.X0 = Mathf.Min(b.X0, p.x);
                b.Y0 = Mathf.Min(b.Y0, p.y);
                b.X1 = Mathf.Max(b.X1, p.x);
                b.Y1 = Mathf.Max(b.Y1, p.y);
            }
            return b;
        }

        public static Camera CamOf(Graphic g)
        {
            Canvas c = g.canvas != null ? g.canvas.rootCanvas : null;
            return c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
        }

        // Ornamental graphics a mod adds for its own effect (glows, shadows): never content
        public static bool Decoration(Graphic g)
        {
            string n = g.gameObject.name.ToLowerInvariant();
            return n.Contains("darken") || n.Contains("shadow") || n == "glow";
        }

        // Would this graphic actually draw something opaque: enabled, non-empty, not invisible
        public static bool Visible(Graphic g)
        {
            if (!g.enabled || !g.gameObject.activeInHierarchy || g.color.a < 0.05f) return false;
            if (g is Text t && string.IsNullOrEmpty(t.text)) return false;
            // A sprite-less Image draws a plain color rect; one below 0.3 alpha is not counted.
            if (g is Image im && im.sprite == null && im.color.a < 0.3f) return false;
            if (Mathf.Abs(g.rectTransform.lossyScale.x) < 0.001f ||
                Mathf.Abs(g.rectTransform.lossyScale.y) < 0.001f) return false;
            float a = 1f;
            // Effective alpha is the product of CanvasGroup alphas up the hierarchy, stopping at
            // the first group that ignores its parents.
            foreach (CanvasGroup cg in g.GetComponentsInParent<CanvasGroup>())
            {
                a *= cg.alpha;
                if (cg.ignoreParentGroups) break;
            }
            return a > 0.05f;
        }

        // A graphic as actually drawn on screen: intersected with the RectMask2D / Mask of
        // every rect ancestor. Ancestors whose Mask component is off don't clip at all.
        public static Box Seen(Graphic g)
        {
            Camera cam = CamOf(g);
            Box b = ScreenBox(g.rectTransform, cam);
            for (Transform t = g.transform.parent; t != null; t = t.parent)
            {
                if (!(t is RectTransform rt)) continue;
                // A missing Mask gives null, which is not true, so such an ancestor is skipped
                // like a disabled one.
                if (t.GetComponent<RectMask2D>()?.enabled != true &&
                    t.GetComponent<Mask>()?.enabled != true) continue;
                // Each masking ancestor narrows the box. A graphic masked off entirely ends up
                // inverted and therefore empty, so Union drops it.
                b = b.Clip(ScreenBox(rt, cam));
            }
            return b;
        }

        // Union of visible content bounds under a root, as it appears on screen: decoration and
        // masked-off overflow excluded
        public static Box Drawn(Transform root, params Transform[] except)
        {
            var b = new Box();
            if (root == null || !root.gameObject.activeInHierarchy) return b;
            // Inactive children are excluded, and the shared list is refilled from scratch.
            root.GetComponentsInChildren(false, Graphics);
            foreach (Graphic g in Graphics)
                if (!Decoration(g) && Visible(g) && !Inside(g.transform, except))
                    b = b.Union(Seen(g));
            return b;
        }

        private static bool Inside(Transform t, Transform[] roots)
        {
            foreach (Transform r in roots)
                if (r != null && t.IsChildOf(r)) return true;
            return false;
        }

        // Nudge a window so its drawn content lies within the screen margins, centered when it
        // does not fit, by shifting the root transform in world space.
        public static bool KeepOnScreen(Transform root, float margin = 4f)
        {
            Box b = Drawn(root);
            if (b.Empty) return false;
            // Content at least as wide as the usable width is centered. For example, Screen.width
            // 1920 and box 100..2100 give dx = (1920 - 2200) / 2 = -140, so the box becomes
            // -40..1960 with its midpoint at 960. Otherwise it is pushed in from whichever edge it
            // crosses: with margin 4 and X0 = -10, dx = 14.
            float dx = b.X1 - b.X0 >= Screen.width - 2 * margin ? (Screen.width - b.X0 - b.X1) / 2f :
                b.X0 < margin ? margin - b.X0 :
                b.X1 > Screen.width - margin ? Screen.width - margin - b.X1 : 0f;
            float dy = b.Y1 - b.Y0 >= Screen.height - 2 * margin ? (Screen.height - b.Y0 - b.Y1) / 2f :
                b.Y0 < margin ? margin - b.Y0 :
                b.Y1 > Screen.height - margin ? Screen.height - margin - b.Y1 : 0f;
            // Shifts of half a pixel or less are ignored, so a window already in place is not
            // moved by rounding noise.
            if (Mathf.Abs(dx) > .5f || Mathf.Abs(dy) > .5f) root.position += new Vector3(dx, dy, 0f);
            // True whenever any content was found, moved or not.
            return true;
        }

        // Give a panel its own canvas sorted above Jotunn's front GUI canvas, with a raycaster
        // so that it receives clicks first.
        public static void OnTop(Transform panel)
        {
            if (panel == null) return;
            Canvas chat = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.GetComponent<Canvas>() : null;
            // Without the front canvas the order is 20.
            int order = (chat != null ? chat.sortingOrder : 0) + 20;
            Canvas c = panel.GetComponent<Canvas>();
            if (c == null) c = panel.gameObject.AddComponent<Canvas>();
            if (c.overrideSorting && c.sortingOrder == order) return;
            c.overrideSorting = true;
            c.sortingOrder = order;
            if (panel.GetComponent<GraphicRaycaster>() == null) panel.gameObject.AddComponent<GraphicRaycaster>();
        }
    }
}
