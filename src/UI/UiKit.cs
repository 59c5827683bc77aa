/*
 * Builds the mod's Unity UI in code from a few layers. The lowest layer holds the layout helpers,
 * which create or reposition RectTransforms by anchor, pivot and offsets. On top of them, Img puts
 * a sprite on a rect at a fixed art density and MakeText styles a legacy Text by TextStyle. Every
 * widget builder (panels, buttons, tabs, rows, slots, inputs, scroll views, portraits) is composed
 * from those two calls and returns the rect or component the caller keeps. The only shared state
 * is _root, filled the first time Canvas is read. Rect compares each new parent against it, so
 * screens get their own canvas only after Canvas has been read once.
 */
using System;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.UI.Pad;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The declarative kit every screen is built from: scaffolds get wood, vignette
    /// and frame, rows get a rounded highlight, buttons get the metal rim and the
    /// gold hover glow. Sprites come from <see cref="KitSprites"/>.
    /// </summary>
    public static class UiKit
    {
        /// <summary>
        /// Fixed footprint of PointsTag, 44 by 24 UI units. PointsTagH also sets the starting
        /// height of every text MakeText creates.
        /// </summary>
        public const float PointsTagW = 44f;
        public const float PointsTagH = 24f;
        /// <summary>
        /// Cached result of the Canvas getter. It stays null until a front GUI object exists, and
        /// Rect compares parents against it to decide which objects become their own canvases.
        /// </summary>
        private static RectTransform _root;

        /// <summary>A shield badge with the current balance, drawn on
        /// <paramref name="parent"/>. Earned in colour, locked in grey.</summary>
        public static RectTransform PointsBadge(Transform parent, int points, float size, bool earned = true)
        {
            // The badge is square, pinned by its top-left corner at the parent's origin, so
            // callers reposition it afterwards with PlaceBox or Place.
            RectTransform root = Box("PointsBadge", parent, 0f, 0f, size, size);
            // Passing false keeps the shield stretched as a Simple image even if the sprite has
            // borders. A locked badge replaces the gold tint with a faint white that reads as
            // grey.
            Img(root, KitSprites.Shield, earned ? Theme.Gold : new Color(1f, 1f, 1f, 0.32f), false)
                .raycastTarget = false;
            // Badges of 34 units and up use Small text, smaller ones Caption. The top inset of
            // 0.06·size and bottom inset of 0.14·size lift the number above centre: at size 40 the
            // text box loses 2.4 at the top and 5.6 at the bottom, so its middle sits 1.6 units
            // higher.
            Text num = Fill(root, points.ToString(), size >= 34f ? TextStyle.Small : TextStyle.Caption,
                earned ? new Color(0.16f, 0.1f, 0.02f, 1f) : Theme.TextDim,
                TextAnchor.MiddleCenter, 0f, size * 0.06f, 0f, size * 0.14f);
            num.fontStyle = FontStyle.Bold;
            // Overflow lets a long balance spill past the shield's width rather than wrap onto a
            // second line.
            num.horizontalOverflow = HorizontalWrapMode.Overflow;
            num.raycastTarget = false;
            return root;
        }

        /// <summary>The tag that pins a points reward on a card's corner: a small
        /// rounded plate ringed in gold (dull when not earned) with the balance in it.</summary>
        public static RectTransform PointsTag(Transform parent, int points, bool earned)
        {
            RectTransform root = Box("PointsTag", parent, 0f, 0f, PointsTagW, PointsTagH);
            // The plate's fill is a translucent warm brown when earned and a translucent black
            // when not. The rim is a separate child stretched over the plate so it draws on top of
            // the fill.
            Img(root, KitSprites.Rounded, earned ? new Color(0.30f, 0.21f, 0.08f, 0.70f) : new Color(0f, 0f, 0f, 0.35f));
            Img(Stretch("Rim", root), KitSprites.Outline,
                earned ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.6f) : new Color(1f, 1f, 1f, 0.14f));
            // The text fills the whole 44 by 24 tag with no insets, and overflow keeps a wide
            // number on one centred line.
            Text num = Fill(root, points.ToString(), TextStyle.SmallBold,
                earned ? Theme.GoldBright : Theme.TextMuted, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
            num.horizontalOverflow = HorizontalWrapMode.Overflow;
            num.raycastTarget = false;
            return root;
        }

        /// <summary>The persistent root the whole UI lives inside.</summary>
        public static Transform Canvas
        {
            // Returns null without caching while no GUI exists, so a later read can still succeed.
            // Once UiScaler.Ensure has produced a root, that result is reused for the rest of the
            // session.
            get
            {
                // A dedicated server has no GUI: no root, no screen.
                if (_root != null)
                {
                    return _root;
                }
                // Headless.Is is checked only after the cache, but the cache can never be filled
                // on a headless run because this branch returns first.
                if (Headless.Is)
                {
                    return null;
                }
                // Jotunn's front custom GUI object can still be null early on. Returning null here
                // leaves _root empty so the lookup is retried next time.
                GameObject go = GUIManager.CustomGUIFront;
                if (go == null)
                {
                    return null;
                }
                _root = UiScaler.Ensure(go);
                return _root;
            }
        }

        /// <summary>A bare rect laid out by anchor, position, size and pivot.</summary>
        public static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            // The GameObject is created with a RectTransform already on it, which is why the cast
            // on the next lines never yields a plain Transform.
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            RectTransform rt = go.transform as RectTransform;
            // Passing false to SetParent keeps local values, so the anchor, pivot, position and
            // size set below are read relative to the new parent.
            rt.SetParent(parent, false);
            // Anchoring both corners to one point gives a fixed-size rect: sizeDelta is then its
            // actual size and anchoredPosition moves its pivot relative to that point.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot ?? new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            // Screens placed directly under the root are their own canvases.
            if (parent != null && parent == _root)
            {
                // Stretch and every other helper that calls Rect inherit this, so any widget built
                // directly under the cached root gets its own Canvas and GraphicRaycaster.
                Isolate(go);
            }
            return rt;
        }

        /// <summary>Makes a UI object its own canvas; no-ops when it already is one.</summary>
        public static void Isolate(GameObject go)
        {
            // A Canvas already on the object means a raycaster was presumably added with it, so
            // nothing is added twice.
            if (go.GetComponent<Canvas>() != null)
            {
                return;
            }
            go.AddComponent<Canvas>();
            go.AddComponent<GraphicRaycaster>();
        }

        /// <summary>Fills the parent with a uniform inset.</summary>
        public static RectTransform Stretch(string name, Transform parent, float inset = 0f)
            => Stretch(name, parent, inset, inset, inset, inset);

        /// <summary>
        /// Anchors span the whole parent and the offsets pull each edge inward. A negative value
        /// pushes the edge outward, which the drop shadows use: an inset of -13 makes the rect 13
        /// units larger than the parent on every side.
        /// </summary>
        public static RectTransform Stretch(string name, Transform parent, float left, float top, float right, float bottom)
        {
            // Rect is called first only for the object, layer and root isolation. Its anchor,
            // position and size are all overwritten by the stretch anchors below.
            RectTransform rt = Rect(name, parent, Vector2.zero, Vector2.zero, Vector2.zero);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        /// <summary>A fixed box pinned top-left of the parent.</summary>
        public static RectTransform Box(string name, Transform parent, float x, float y, float width, float height)
            => Rect(name, parent, new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height), new Vector2(0f, 1f));

        /// <summary>
        /// Uses the same top-left convention as Box: y grows downward, so PlaceBox(rt, 10, 30, …)
        /// puts the rect's top-left corner 10 right of and 30 below the parent's top-left.
        /// </summary>
        public static RectTransform PlaceBox(RectTransform rt, float x, float y, float width, float height)
            => Place(rt, new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height), new Vector2(0f, 1f));

        /// <summary>For a UI object's transform (a control's .transform is its RectTransform).</summary>
        public static RectTransform PlaceBox(Transform t, float x, float y, float width, float height)
            => PlaceBox((RectTransform)t, x, y, width, height);

        /// <summary>A horizontal strip pinned to the top edge of the parent.</summary>
        public static RectTransform TopRow(string name, Transform parent, float y, float height, float left = 0f, float right = 0f)
        {
            // The anchor and pivot passed to Rect are replaced at once by a top-edge stretch. Only
            // the top pivot remains, and it keeps the row measured down from the parent's top.
            RectTransform rt = Rect(name, parent, new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero, new Vector2(0.5f, 1f));
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            // y is a distance down from the parent's top edge. With y 20 and height 28 the row
            // spans from 20 to 48 below the top, inset by left and right at the sides.
            rt.offsetMin = new Vector2(left, -y - height);
            rt.offsetMax = new Vector2(-right, -y);
            return rt;
        }

        /// <summary>A row child pinned to one horizontal end of the row.</summary>
        public static RectTransform InRow(string name, Transform row, float x, float width, float height, bool fromRight = false)
        {
            // The anchor and pivot sit on the same end of the row, vertically centred. When
            // fromRight is set the x offset is negated, so x always counts inward from the chosen
            // end.
            float ax = fromRight ? 1f : 0f;
            return Rect(name, row, new Vector2(ax, 0.5f), new Vector2(fromRight ? -x : x, 0f), new Vector2(width, height), new Vector2(ax, 0.5f));
        }

        /// <summary>Same anchor convention as <see cref="InRow"/>, for an existing rect.</summary>
        public static RectTransform PlaceInRow(RectTransform rt, float x, float width, float height, bool fromRight = false)
        {
            // Repositions an existing rect exactly as InRow places a new one: an x of 10 from the
            // right becomes anchoredPosition -10 with the pivot on the right edge.
            float ax = fromRight ? 1f : 0f;
            rt.anchorMin = rt.anchorMax = new Vector2(ax, 0.5f);
            rt.pivot = new Vector2(ax, 0.5f);
            rt.anchoredPosition = new Vector2(fromRight ? -x : x, 0f);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the transform is not a RectTransform.
        /// </summary>
        public static RectTransform PlaceInRow(Transform t, float x, float width, float height, bool fromRight = false)
            => PlaceInRow((RectTransform)t, x, width, height, fromRight);

        /// <summary>
        /// Like the other Transform overloads, this only casts and forwards; a non-UI transform
        /// makes the cast throw.
        /// </summary>
        public static RectTransform Place(Transform t, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
            => Place((RectTransform)t, anchor, pos, size, pivot);

        /// <summary>Same anchor convention as <see cref="Rect"/>, for an existing rect.</summary>
        public static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            // Writing the anchors as one point undoes any earlier stretch, so this also turns a
            // stretched rect back into a fixed-size one.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot ?? new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// Adds an Image to the rect's own GameObject, so a rect can carry only one Img. Additional
        /// layers go on child rects made with Stretch. Images ignore raycasts unless raycast is
        /// set.
        /// </summary>
        public static Image Img(RectTransform rt, Sprite sprite, Color color, bool sliced = true, bool raycast = false)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // Slicing is used only when requested and when the sprite actually has borders. A null
            // sprite or a borderless one falls back to Simple, stretching the whole image.
            img.type = sliced && sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            img.color = color;
            img.raycastTarget = raycast;
            // This runs after the sprite is assigned and while the rect is already parented,
            // because FixDensity looks up the sprite and the canvas above the image.
            FixDensity(img);
            return img;
        }

        /// <summary>An image tiled (repeated at pixel scale) instead of stretched — wood.</summary>
        public static Image Tiled(RectTransform rt, Sprite sprite, Color color)
        {
            // Passes sliced as false so Img's slice choice is skipped; the type is then forced to
            // Tiled, repeating the wood at its native pixel density.
            Image img = Img(rt, sprite, color, false);
            img.type = Image.Type.Tiled;
            return img;
        }

        /// <summary>
        /// Our sprites are baked at 50 ppu; this scales the image so one art pixel
        /// matches the root canvas's reference pixels per unit.
        /// </summary>
        public static void FixDensity(Image img)
        {
            // A missing sprite has no pixels to match, so the image keeps its default multiplier.
            if (img.sprite == null)
            {
                return;
            }
            // Nested screen canvases made by Isolate are not root canvases, so the lookup walks to
            // the root canvas, whose reference pixels per unit is the one that scales the art.
            Canvas canvas = img.GetComponentInParent<Canvas>(true);
            if (canvas != null && !canvas.isRootCanvas && canvas.rootCanvas != null)
            {
                canvas = canvas.rootCanvas;
            }
            // Without any canvas above the image it falls back to 100. That gives a multiplier of
            // 100 / 50 = 2, and the 0.01 floor keeps a zero reference from collapsing the image.
            float refPpu = canvas != null ? canvas.referencePixelsPerUnit : 100f;
            img.pixelsPerUnitMultiplier = Mathf.Max(0.01f, refPpu / 50f);
        }

        /// <summary>
        /// Display styles (Title, Header, Tab, Button, HudName) use the Norse font; plain Body,
        /// Small and Caption use the body face. Every other style, including ButtonSmall and the
        /// HUD styles, falls to the bold body face.
        /// </summary>
        private static Font FontOf(TextStyle s)
        {
            switch (s)
            {
                case TextStyle.Title:
                case TextStyle.Header:
                case TextStyle.Tab:
                case TextStyle.Button:
                case TextStyle.HudName:
                    return Theme.Norse;
                case TextStyle.Body:
                case TextStyle.Small:
                case TextStyle.Caption:
                    return Theme.Body;
                default:
                    return Theme.BodyBold;
            }
        }

        /// <summary>The designed UI-unit size for a style.</summary>
        public static int SizeOf(TextStyle s)
        {
            // Sizes are in UI units before any canvas scaling. RowText and MeasureWrap also use
            // them to derive default heights, so changing a size here also changes row layouts.
            switch (s)
            {
                case TextStyle.Title: return 32;
                case TextStyle.Header: return 20;
                case TextStyle.Tab: return 18;
                case TextStyle.Button: return 18;
                case TextStyle.ButtonSmall: return 16;
                case TextStyle.Body:
                case TextStyle.BodyBold: return 18;
                case TextStyle.Small:
                case TextStyle.SmallBold: return 16;
                case TextStyle.Caption: return 15;
                case TextStyle.Hud: return 16;
                case TextStyle.HudSmall: return 15;
                case TextStyle.HudName: return 20;
                default: return 18;
            }
        }

        private static Color ColorOf(TextStyle s)
        {
            // Used only when MakeText gets no colour: headings gold, secondary text dim, HUD text
            // white and everything else the standard text colour.
            switch (s)
            {
                case TextStyle.Title:
                case TextStyle.Header:
                case TextStyle.HudName:
                    return Theme.GoldBright;
                case TextStyle.Tab: return Theme.TextDim;
                case TextStyle.Small:
                case TextStyle.Caption: return Theme.TextDim;
                case TextStyle.Hud:
                case TextStyle.HudSmall: return Color.white;
                default: return Theme.Text;
            }
        }

        /// <summary>
        /// HUD styles get a dark outline in MakeText rather than a soft shadow, so they stay
        /// readable over the game world.
        /// </summary>
        private static bool IsHud(TextStyle s)
            => s == TextStyle.Hud || s == TextStyle.HudSmall || s == TextStyle.HudName;

        /// <summary>
        /// Styles shown in capitals. ButtonSmall is not among them, which is why SetLabel skips
        /// capitalisation for small buttons.
        /// </summary>
        private static bool IsCaps(TextStyle s)
            => s == TextStyle.Title || s == TextStyle.Header || s == TextStyle.Tab
                || s == TextStyle.Button || s == TextStyle.HudName;

        /// <summary>
        /// Every helper that builds text goes through here. The new rect is 100 by 24 at the
        /// parent's centre, and callers usually re-anchor it with Place, Fill or PlaceInRow.
        /// </summary>
        public static Text MakeText(Transform parent, string text, TextStyle style, Color? color = null, TextAnchor align = TextAnchor.MiddleLeft)
        {
            RectTransform rt = Rect("Text", parent, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100f, PointsTagH));
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = FontOf(style);
            t.fontSize = SizeOf(style);
            t.color = color ?? ColorOf(style);
            t.alignment = align;
            t.supportRichText = true;
            t.raycastTarget = false;
            t.lineSpacing = 1.05f;
            // Body-like styles wrap inside their width; the rest run on one line.
            bool wrapByDefault = style == TextStyle.Body || style == TextStyle.BodyBold
                || style == TextStyle.Small || style == TextStyle.SmallBold
                || style == TextStyle.Caption || style == TextStyle.Title;
            // Wrapping styles break lines inside their rect; the others overflow sideways on one
            // line. Vertical overflow is always allowed, so text taller than its rect is never cut
            // off here.
            t.horizontalOverflow = wrapByDefault ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;

            // Capitalisation is applied once at build time. Text assigned later must pass through
            // Theme.Caps itself, as SetLabel does.
            t.text = IsCaps(style) ? Theme.Caps(text) : text;

            if (style == TextStyle.Title)
            {
                // Titles shrink between 20 and 32 to fit their rect. Best fit only works while
                // wrapping, which is why wrap is set again here.
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 20;
                t.resizeTextMaxSize = 32;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                TextGradient grad = rt.gameObject.AddComponent<TextGradient>();
                grad.Top = Theme.GoldBright;
                // The bottom of the gradient lies 35 percent of the way from Gold toward GoldDim,
                // so titles darken slightly from top to bottom.
                grad.Bottom = Color.Lerp(Theme.Gold, Theme.GoldDim, 0.35f);
                Shadow shade = rt.gameObject.AddComponent<Shadow>();
                shade.effectColor = new Color(0f, 0f, 0f, 0.55f);
                shade.effectDistance = new Vector2(1f, -1.2f);
            }
            else if (IsHud(style))
            {
                // The outline is offset 1 unit right and 1 down at 80 percent black: much heavier
                // than the 35 percent body shadow, so HUD text reads over any backdrop.
                Outline edge = rt.gameObject.AddComponent<Outline>();
                edge.effectColor = new Color(0f, 0f, 0f, 0.8f);
                edge.effectDistance = new Vector2(1f, -1f);
            }
            else
            {
                Shadow shade = rt.gameObject.AddComponent<Shadow>();
                shade.effectColor = new Color(0f, 0f, 0f, 0.35f);
                shade.effectDistance = new Vector2(0.8f, -1f);
            }
            return t;
        }

        public static Text Label(Transform parent, string text, TextStyle style, Color? color, TextAnchor align, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            // The rect is placed with the default centred pivot, because Place is given no pivot
            // here.
            Text t = MakeText(parent, text, style, color, align);
            Place(t.rectTransform, anchor, pos, size);
            return t;
        }

        public static Text Fill(Transform parent, string text, TextStyle style,
            Color? color = null, TextAnchor align = TextAnchor.MiddleLeft, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            Text t = MakeText(parent, text, style, color, align);
            RectTransform rt = t.rectTransform;
            // Stretching over the parent means the text's size follows the parent. left, top,
            // right and bottom work as inner paddings, the same way Stretch uses its insets.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return t;
        }

        /// <summary>Text inside an existing row child (see <see cref="InRow"/>).</summary>
        public static Text RowText(Transform row, string text, TextStyle style, float x, float width, Color? color = null, bool fromRight = false, float height = 0f, float y = 0f)
        {
            Text t = MakeText(row, text, style, color, fromRight ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
            // A height of zero or less means the style's size plus 10, so a Body line (18) gets a
            // 28-unit slot.
            PlaceInRow(t.rectTransform, x, width, height > 0f ? height : SizeOf(style) + 10f, fromRight);
            // y is added after placement, so a positive value moves the text up from the row's
            // vertical centre.
            t.rectTransform.anchoredPosition += new Vector2(0f, y);
            return t;
        }

        /// <summary>Ideal width of a label's current text.</summary>
        public static float TextWidth(Text t)
            => t.preferredWidth;

        /// <summary>Height a wrapping text of this style needs at the given width.</summary>
        public static float MeasureWrap(Transform parent, string s, TextStyle style, float w)
        {
            // A throwaway Text is built under the real parent so its fonts and scaling match, then
            // measured and destroyed.
            Text t = MakeText(parent, s ?? "", style, null, TextAnchor.UpperLeft);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.rectTransform.anchorMin = new Vector2(0f, 1f);
            t.rectTransform.anchorMax = new Vector2(0f, 1f);
            t.rectTransform.pivot = new Vector2(0f, 1f);
            // Width is floored at 40. With the pivot at the top-left, preferredHeight gives the
            // wrapped height for exactly that width.
            t.rectTransform.sizeDelta = new Vector2(Mathf.Max(40f, w), 20f);
            float h = Mathf.Ceil(t.preferredHeight) + 2f;
            // DestroyImmediate removes the probe at once instead of at the end of the frame, so it
            // is never laid out or drawn alongside the real content.
            UnityEngine.Object.DestroyImmediate(t.gameObject);
            // The result is rounded up, padded by 2, and never less than one line plus 4. An empty
            // Body string therefore still measures 22.
            return Mathf.Max(h, SizeOf(style) + 4f);
        }

        /// <summary>Shrink-to-fit single line for slot names / short hints.</summary>
        public static Text OneLine(Text t, int shrink = 4)
        {
            // Wrap plus vertical truncation is required for best fit to shrink the text. With the
            // default shrink of 4 an 18-unit font may fall to 14, and never below 10.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.resizeTextForBestFit = true;
            t.resizeTextMaxSize = t.fontSize;
            t.resizeTextMinSize = Mathf.Max(10, t.fontSize - shrink);
            return t;
        }

        /// <summary>Shared panel treatment: drop shadow, tiled wood, optional header
        /// shade, vignette and frame. rt is a stretch rect (full size).</summary>
        public static void Decorate(RectTransform rt, bool heavy = true, bool shadow = true, float headerShade = 0f)
        {
            // The shadow grows past the panel by 13 units (7 for light panels) and drops 4 (or 2),
            // so it peeks out mostly below the panel.
            if (shadow)
            {
                RectTransform drop = Stretch("Shadow", rt, heavy ? -13f : -7f);
                drop.anchoredPosition += new Vector2(0f, heavy ? -4f : -2f);
                Img(drop, KitSprites.Shadow, new Color(0f, 0f, 0f, heavy ? 0.45f : 0.35f));
            }
            // The wood layer catches raycasts so clicks on the panel's empty area stop there
            // instead of reaching whatever lies behind it.
            Tiled(Stretch("Wood", rt, heavy ? 5f : 3f), KitSprites.Wood, Color.white).raycastTarget = true;
            if (headerShade > 0f)
            {
                // The header shade starts below the top border and spans headerShade units down,
                // inside the same 5 or 3 unit inset as the wood.
                Img(TopRow("HeaderShade", rt, heavy ? 5f : 3f, headerShade, heavy ? 5f : 3f, heavy ? 5f : 3f),
                    KitSprites.TopRamp, new Color(0f, 0f, 0f, 0.42f), false);
            }
            Img(Stretch("Vignette", rt, heavy ? 5f : 3f), KitSprites.Vignette, Color.white, false);
            // The frame is added last with no inset, so it is drawn over the wood, shade and
            // vignette along the outer edge.
            Img(Stretch("Frame", rt, 0f), heavy ? KitSprites.Frame : KitSprites.FrameThin, Color.white);
        }

        /// <summary>A flat wood plate on a popup box. shadow=false when an outer frame
        /// already drops its shadow.</summary>
        public static void Plate(RectTransform rt, float alpha = 0.94f, bool shadow = true)
        {
            // The shadow here is fixed at 7 units outward and 2 down, the same as Decorate's light
            // variant.
            if (shadow)
            {
                RectTransform drop = Stretch("Shadow", rt, -7f);
                drop.anchoredPosition = drop.anchoredPosition + new Vector2(0f, -2f);
                Img(drop, KitSprites.Shadow, new Color(0f, 0f, 0f, 0.35f));
            }
            // Unlike Decorate, the plate's wood does not catch raycasts, so clicks pass through
            // unless something else on the popup blocks them.
            Tiled(Stretch("Wood", rt, 2f), KitSprites.Wood, new Color(1f, 1f, 1f, alpha))
                .raycastTarget = false;
            Img(Stretch("Vignette", rt, 2f), KitSprites.Vignette, new Color(1f, 1f, 1f, 0.8f), false);
            Img(Stretch("Frame", rt, 0f), KitSprites.FrameThin, Color.white);
        }

        /// <summary>A sunken field — the line edit backdrop.</summary>
        public static Image Inset(RectTransform rt)
            => Img(rt, KitSprites.Inset, Color.white);

        /// <summary>A metal rule with a diamond at its centre.</summary>
        public static RectTransform Divider(Transform parent, Vector2 anchor, Vector2 pos, float width)
        {
            // A fixed 12-unit tall strip centred on pos, tinted gold and stretched rather than
            // sliced.
            RectTransform rt = Rect("Divider", parent, anchor, pos, new Vector2(width, 12f));
            Img(rt, KitSprites.Divider, Theme.Gold, false);
            return rt;
        }

        /// <summary>A hairline across a panel at y, fading out either way from the middle.</summary>
        public static void Rule(Transform parent, float y, float left, float right, Color color)
        {
            // two faders meeting in the middle; the left one is mirrored
            RectTransform l = TopRow("RuleL", parent, y, 4f, left, 0f);
            // Each half is cut at the horizontal centre by moving one anchor to 0.5. The two
            // strips meet in the middle of the parent whatever its width.
            l.anchorMax = new Vector2(0.5f, 1f);
            Img(l, KitSprites.LineFade, color, false);
            // Flipping the left strip horizontally makes the shared fade sprite run the opposite
            // way there, so the two halves mirror each other about the middle.
            l.localScale = new Vector3(-1f, 1f, 1f);

            RectTransform r = TopRow("RuleR", parent, y, 4f, 0f, right);
            r.anchorMin = new Vector2(0.5f, 1f);
            Img(r, KitSprites.LineFade, color, false);
        }

        /// <summary>Gold diamond + bold header + faded rule: section heading.</summary>
        public static RectTransform SectionHeader(Transform parent, float y, string text, string right = null, float left = 0f, float rightInset = 0f)
        {
            // The heading row is 28 high. The diamond sits at its left end, the title starts 18
            // units in, and the rule fills whatever space remains.
            RectTransform row = TopRow("Section", parent, y, 28f, left, rightInset);
            Img(InRow("Diamond", row, 0f, 12f, 12f), KitSprites.Diamond, Theme.Gold, false);
            Text title = RowText(row, text, TextStyle.Header, 18f, 600f);
            float titleWidth = TextWidth(title);
            // The title's box is shrunk to its measured width plus 4, so the rule can begin right
            // after the text.
            title.rectTransform.sizeDelta = new Vector2(titleWidth + 4f, title.rectTransform.sizeDelta.y);
            // The rule starts 12 units past the title. A 100-unit title gives ruleLeft = 18 + 100
            // + 12 = 130.
            float ruleLeft = 18f + titleWidth + 12f;
            float ruleRight = 0f;
            if (!string.IsNullOrEmpty(right))
            {
                // caption · beat: the part after the dot goes into the hover tip
                string beat = null;
                // A dot at index 0 fails the art > 0 test, so the text is not split and is shown
                // whole as the caption.
                int art = right.IndexOf("·", System.StringComparison.Ordinal);
                if (art > 0)
                {
                    // The part after the dot has its rich-text tags stripped, because the tip
                    // shows it as plain text.
                    beat = Regex.Replace(right.Substring(art + 1), "<[^>]*>", "").Trim();
                    right = right.Substring(0, art).Trim();
                    int open = right.LastIndexOf('<');
                    int close = right.LastIndexOf('>');
                    // If cutting at the dot left a tag open at the end (the last '<' comes after
                    // the last '>'), that fragment is removed.
                    if (open > close) right = right.Substring(0, open).Trim();
                    int opens = Regex.Matches(right, "<color=").Count;
                    int closes = Regex.Matches(right, "</color>").Count;
                    // Adds one closing color tag per unmatched opening tag left in the caption.
                    // Two openings and one closing, for example, gain one more closing.
                    while (closes < opens) { right += "</color>"; closes++; }
                }
                Text r = RowText(row, right, TextStyle.Small, 0f, 260f, Theme.TextDim, true);
                r.horizontalOverflow = HorizontalWrapMode.Overflow;
                // The natural width is read while overflow is on, because in wrap mode
                // preferredWidth would be limited by the 260-unit box.
                float naturalW = r.preferredWidth;
                // Max of two constants, so the caption box is always 260 units wide.
                float boxW = Mathf.Max(80f, 260f);
                OneLine(r, 2);
                r.horizontalOverflow = HorizontalWrapMode.Wrap;
                // A caption wider than 260 will be shrunk or truncated by OneLine, so its full
                // text is added after any split-off part in the hover tip.
                if (naturalW > boxW)
                {
                    // too long to show whole: the full caption goes into the hover tip too
                    beat = (beat == null ? "" : beat + "\n") + right;
                }
                // The rule stops 12 units before the caption's visible width. A 150-unit caption
                // gives ruleRight = 162; a 400-unit one is capped at 260 + 12 = 272.
                ruleRight = Mathf.Min(boxW, naturalW) + 12f;
                if (!string.IsNullOrEmpty(beat))
                {
                    // A fully transparent image on the row makes the whole heading catch the
                    // pointer, which the hover tip needs.
                    Image hit = Img(row, KitSprites.Square, new Color(0f, 0f, 0f, 0f), false);
                    hit.raycastTarget = true;
                    HoverTip.Add(row, beat);
                }
            }
            // The rule is a 4-unit band around the row's vertical centre, spanning from ruleLeft
            // to ruleRight in from the right edge.
            RectTransform rule = Rect("Rule", row, new Vector2(0f, 0.5f), new Vector2(ruleLeft, -1f),
                Vector2.zero, new Vector2(0f, 0.5f));
            rule.anchorMax = new Vector2(1f, 0.5f);
            rule.offsetMin = new Vector2(ruleLeft, -3f);
            rule.offsetMax = new Vector2(-ruleRight, 1f);
            Img(rule, KitSprites.LineFade, new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.8f), false);
            return row;
        }

        // ---- buttons ----

        private static Color RimOf(ButtonKind k)
        {
            // A button's rim, face and label colours all come from its kind. Anything other than
            // Danger and Primary uses the secondary colours.
            switch (k)
            {
                case ButtonKind.Danger: return Theme.RimDanger;
                case ButtonKind.Primary: return Theme.Gold;
                default: return Theme.RimSecondary;
            }
        }

        private static Color FaceOf(ButtonKind k)
        {
            switch (k)
            {
                case ButtonKind.Danger: return Theme.FaceDanger;
                case ButtonKind.Primary: return Theme.FacePrimary;
                default: return Theme.FaceSecondary;
            }
        }

        private static Color LabelOf(ButtonKind k)
        {
            switch (k)
            {
                case ButtonKind.Danger: return Theme.TextDanger;
                case ButtonKind.Primary: return Theme.GoldBright;
                default: return Theme.Text;
            }
        }

        /// <summary>
        /// A rounded metal-rimmed button. width &lt;= 0 sizes it to the label;
        /// pass an explicit width for fixed-size cells.
        /// </summary>
        public static Button Button(Transform parent, string label, ButtonKind kind,
            System.Action onClick, bool enabled = true, bool small = false, float width = 0f)
        {
            // The initial width of 100 is only temporary; the real width is set after the label
            // exists and can be measured.
            float height = small ? 30f : 40f;
            RectTransform rt = Rect("Button", parent, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100f, height));

            // The glow starts fully transparent and grows 10 units past the button. HoverFx raises
            // its alpha on hover.
            Image glow = Img(Stretch("Glow", rt, -10f), KitSprites.Glow,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f));
            // The rim catches raycasts, so the whole button area receives pointer events.
            Img(Stretch("Rim", rt), KitSprites.ButtonRim, RimOf(kind)).raycastTarget = true;
            Color face = FaceOf(kind);
            // Each face channel is divided by 0.85 (capped at 1) because the Button tints its
            // target by normalColor 0.85 at rest. A face red of 0.34 is stored as 0.4, shows as
            // 0.34 at rest and as 0.4 when highlighted.
            Image faceImg = Img(Stretch("Face", rt, 2f), KitSprites.ButtonFace,
                new Color(Mathf.Min(1f, face.r / 0.85f), Mathf.Min(1f, face.g / 0.85f), Mathf.Min(1f, face.b / 0.85f), 1f));
            // The label sits in a separate Content rect so HoverFx can shift it on press without
            // moving the rim or face.
            RectTransform content = Stretch("Content", rt);
            Text t = Fill(content, label, small ? TextStyle.ButtonSmall : TextStyle.Button,
                LabelOf(kind), TextAnchor.MiddleCenter, 8f, 0f, 8f, 0f);
            // Overflow keeps the label on one line so its preferred width can size the button
            // further down.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;

            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = faceImg;
            ColorBlock cb = button.colors;
            cb.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.68f, 0.68f, 0.68f, 1f);
            cb.selectedColor = cb.normalColor;
            cb.disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            cb.fadeDuration = 0.08f;
            button.colors = cb;
            Navigation nav = button.navigation;
            // Keyboard and gamepad navigation are turned off, so only pointer input (or code)
            // moves focus between these buttons.
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            if (onClick != null)
            {
                // The action is wrapped in a new delegate, and a null onClick simply adds no
                // listener, leaving a button that does nothing when clicked.
                button.onClick.AddListener(delegate () { onClick(); });
            }

            HoverFx fx = rt.gameObject.AddComponent<HoverFx>();
            fx.Highlight = glow;
            // Primary buttons glow at 0.42 alpha on hover, every other kind at 0.28.
            fx.HoverAlpha = kind == ButtonKind.Primary ? 0.42f : 0.28f;
            fx.PressShift = content;
            fx.Owner = button;
            AddClickSound(rt.gameObject);

            if (width <= 0f)
            {
                // Auto width is the label width plus padding, with a floor: a 50-unit label on a
                // normal button gives max(112, 50 + 44) = 112, and a 90-unit one gives 134.
                width = Mathf.Max(small ? 72f : 112f, TextWidth(t) + (small ? 28f : 44f));
            }
            rt.sizeDelta = new Vector2(width, height);
            // This runs last so the label already has its kind colour when SetEnabled stores it as
            // the normal colour.
            SetEnabled(button, enabled);
            return button;
        }

        public static Button Button(Transform parent, string label, ButtonKind kind, Vector2 anchor, Vector2 pos,
            float width, System.Action onClick, bool enabled = true, bool small = false)
        {
            // The width is passed through, so zero or less still sizes the button to its label
            // before it is placed.
            Button button = Button(parent, label, kind, onClick, enabled, small, width);
            RectTransform rt = (RectTransform)button.transform;
            Place(rt, anchor, pos, rt.sizeDelta);
            return button;
        }

        /// <summary>A small button pinned to the right end of a row.</summary>
        public static Button RowButton(Transform row, string label, float x, float width, System.Action onClick,
            bool enabled = true, ButtonKind kind = ButtonKind.Secondary)
        {
            // Row buttons are always small, 30 units high.
            Button button = Button(row, label, kind, onClick, enabled, true, width);
            RectTransform rt = (RectTransform)button.transform;
            // The button is pinned by its right edge x units from the row's right end and keeps
            // the size it was built with.
            PlaceInRow(rt, x, rt.sizeDelta.x, rt.sizeDelta.y, true);
            return button;
        }

        public static float WidthOf(Button b)
            => ((RectTransform)b.transform).sizeDelta.x;

        /// <summary>Toggles interactivity and greys the label, remembering its normal colour.</summary>
        public static void SetEnabled(Button b, bool enabled)
        {
            b.interactable = enabled;
            // Only the first Text under the button is greyed. A button without any Text still has
            // its interactable state changed.
            Text label = b.GetComponentInChildren<Text>();
            if (label == null)
            {
                return;
            }
            // The memo component records the label's colour the first time, and a zero alpha in
            // Normal marks it as not recorded yet. Repeated calls therefore restore the original
            // colour and never the greyed one.
            LabelColor memo = label.GetComponent<LabelColor>() ?? label.gameObject.AddComponent<LabelColor>();
            if (memo.Normal.a == 0f)
            {
                memo.Normal = label.color;
            }
            label.color = enabled ? memo.Normal : Theme.TextMuted;
        }

        public static void SetLabel(Button b, string label, bool small = false)
        {
            Text t = b.GetComponentInChildren<Text>();
            if (t != null)
            {
                // Normal buttons show labels in capitals as MakeText does, and small = true keeps
                // the text as given to match ButtonSmall. The size is not checked, so the caller
                // must pass the flag that matches the button.
                t.text = small ? label : Theme.Caps(label);
            }
        }

        /// <summary>A square metal-rimmed button showing an icon.</summary>
        public static Button IconButton(Transform parent, Sprite icon, float size, System.Action onClick,
            bool flipX = false, Color? iconColor = null, bool enabled = true)
        {
            RectTransform rt = Rect("IconButton", parent, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));
            Image glow = Img(Stretch("Glow", rt, -8f), KitSprites.Glow,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f));
            Img(Stretch("Rim", rt), KitSprites.ButtonRim, Theme.RimSecondary).raycastTarget = true;
            // Icon buttons use one fixed dark face colour whatever the icon. The icon sits in
            // Content, inset by 16 percent of the size.
            Image face = Img(Stretch("Face", rt, 2f), KitSprites.ButtonFace, new Color(0.25f, 0.21f, 0.18f, 1f));
            RectTransform content = Stretch("Content", rt);
            Image art = Img(Stretch("Icon", content, size * 0.16f), icon, iconColor ?? Theme.Gold, false);
            if (flipX)
            {
                // A flip around the icon's own centre lets one chevron sprite point in either
                // direction, as Stepper and Pager do for their next buttons.
                art.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            }

            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            ColorBlock cb = button.colors;
            cb.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.68f, 0.68f, 0.68f, 1f);
            cb.selectedColor = cb.normalColor;
            // The disabled tint is also partly transparent, on top of the faded icon set below.
            cb.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.7f);
            button.colors = cb;
            Navigation nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            if (onClick != null)
            {
                button.onClick.AddListener(delegate () { onClick(); });
            }

            HoverFx fx = rt.gameObject.AddComponent<HoverFx>();
            fx.Highlight = glow;
            fx.HoverAlpha = 0.3f;
            fx.PressShift = content;
            fx.Owner = button;
            AddClickSound(rt.gameObject);

            // Unlike Button, this does not go through SetEnabled: a disabled state is shown by
            // fading the icon to 35 percent alpha. That fade is not undone if interactable is set
            // again later.
            button.interactable = enabled;
            if (!enabled)
            {
                art.color = new Color(art.color.r, art.color.g, art.color.b, 0.35f);
            }
            return button;
        }

        /// <summary>The cross button pinned to a panel's top-right corner.</summary>
        public static Button CloseButton(Transform parent, System.Action onClick)
        {
            // Pivot and anchor both sit at the top-right corner, so the 34-unit cross sits 20
            // units in from the panel's top and right edges.
            Button button = IconButton(parent, KitSprites.Cross, 34f, onClick);
            Place((RectTransform)button.transform, new Vector2(1f, 1f), new Vector2(-20f, -20f),
                new Vector2(34f, 34f), new Vector2(1f, 1f));
            button.name = "Close";
            return button;
        }

        /// <summary>Gives a control the game's own button and select sounds.</summary>
        public static void AddClickSound(GameObject go)
        {
            // Both prefabs are loaded from Jotunn's prefab cache. Any exception is logged at debug
            // level and the control still works, only without sound.
            try
            {
                ButtonSfx sfx = go.AddComponent<ButtonSfx>();
                sfx.m_sfxPrefab = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_button");
                sfx.m_selectSfxPrefab = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_select");
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("UI sound unavailable: " + e.Message);
            }
        }

        /// <summary>Plays the game's button sound once.</summary>
        public static void ClickSound()
        {
            try
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_button");
                if (prefab != null)
                {
                    // Instantiating the sound prefab plays the sound once.
                    UnityEngine.Object.Instantiate(prefab);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("UI sound unavailable: " + e.Message);
            }
        }

        /// <summary>A centred row of tabs with a rule under it; the active tab is lit and not clickable.</summary>
        public static RectTransform TabBar(Transform parent, float y, string[] labels, int active,
            System.Action<int> onSelect, float left = 0f, float right = 0f)
        {
            // The bar is 48 high with 38-high tabs. The rule at 43 sits in the gap under the tabs.
            RectTransform bar = TopRow("Tabs", parent, y, 48f, left, right);
            float[] widths = new float[labels.Length];
            Text[] texts = new Text[labels.Length];
            float total = 0f;
            RectTransform[] tabs = new RectTransform[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // A per-iteration copy of i, so each tab's click reports its own index rather than
                // the loop's final value.
                int index = i;
                bool on = i == active;
                RectTransform tab = Rect("Tab_" + i, bar, new Vector2(0f, 1f), Vector2.zero,
                    new Vector2(100f, 38f), new Vector2(0f, 1f));
                Image glow = Img(Stretch("Glow", tab, -8f), KitSprites.Glow,
                    new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f));
                Img(Stretch("Rim", tab), KitSprites.ButtonRim, on ? Theme.Gold : Theme.TabRimIdle).raycastTarget = true;
                Img(Stretch("Face", tab, 2f), KitSprites.ButtonFace,
                    on ? Color.Lerp(Theme.FacePrimary, Theme.WoodLight, 0.3f) : Theme.TabIdle);
                if (on)
                {
                    RectTransform underline = Rect("Underline", tab, new Vector2(0.5f, 0f), new Vector2(0f, 2f),
                        new Vector2(0f, 12f));
                    underline.anchorMin = new Vector2(0f, 0f);
                    underline.anchorMax = new Vector2(1f, 0f);
                    underline.offsetMin = new Vector2(6f, -4f);
                    underline.offsetMax = new Vector2(-6f, 8f);
                    Img(underline, KitSprites.GlowLine, Theme.GoldBright, false);
                }
                RectTransform content = Stretch("Content", tab);
                texts[i] = Fill(content, labels[i], TextStyle.Tab, on ? Theme.GoldBright : Theme.TextDim,
                    TextAnchor.MiddleCenter, 10f, 0f, 10f, 0f);
                // Natural tab width is the label plus 44, at least 132 units.
                widths[i] = Mathf.Max(132f, TextWidth(texts[i]) + 44f);
                total += widths[i];
                // The active tab gets no Button or hover effect, so it cannot be clicked. With
                // onSelect null no tab is clickable.
                if (!on && onSelect != null)
                {
                    Button button = tab.gameObject.AddComponent<Button>();
                    button.transition = Selectable.Transition.None;
                    Navigation nav = button.navigation;
                    nav.mode = Navigation.Mode.None;
                    button.navigation = nav;
                    button.onClick.AddListener(delegate () { onSelect(index); });
                    HoverFx fx = tab.gameObject.AddComponent<HoverFx>();
                    fx.Highlight = glow;
                    fx.HoverAlpha = 0.22f;
                    fx.PressShift = content;
                    fx.Owner = button;
                    AddClickSound(tab.gameObject);
                }
                tabs[i] = tab;
            }

            // squeeze the tabs proportionally when they don't fit, never below their label
            RectTransform parentRect = parent as RectTransform;
            // A parent that is not a RectTransform, or has no width yet, skips squeezing and the
            // tabs keep their natural widths.
            float available = parentRect != null ? parentRect.rect.width - left - right : 0f;
            if (available > 0f && total + 6f * (labels.Length - 1) > available)
            {
                // Three 132-unit tabs need 396 + 2 × 6 = 408. With 300 available the scale is (300
                // − 12) / 396 ≈ 0.727, so each tab aims for about 96 but never narrower than its
                // label plus 20.
                float scale = (available - 6f * (labels.Length - 1)) / total;
                total = 0f;
                for (int i = 0; i < widths.Length; i++)
                {
                    widths[i] = Mathf.Max(TextWidth(texts[i]) + 20f, widths[i] * scale);
                    total += widths[i];
                }
            }
            total += 6f * (labels.Length - 1);
            // Tabs are re-anchored at the bar's top centre and laid out from −total/2, so the row
            // is centred. The 6-unit gaps are already counted in total.
            float x = -total / 2f;
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].anchorMin = tabs[i].anchorMax = new Vector2(0.5f, 1f);
                tabs[i].anchoredPosition = new Vector2(x, 0f);
                tabs[i].sizeDelta = new Vector2(widths[i], 38f);
                x += widths[i] + 6f;
            }
            Rule(bar, 43f, 0f, 0f, Theme.GoldDim);
            return bar;
        }

        // ---- rows ----

        /// <summary>A clickable framed row in a list.</summary>
        public static RectTransform Row(Transform parent, float y, float height,
            bool selected = false, System.Action onClick = null,
            float left = 0f, float right = 0f, Color? accent = null)
        {
            // The row's own image is its background and catches raycasts. The highlight child
            // above it changes alpha with hover and selection.
            RectTransform row = TopRow("Row", parent, y, height, left, right);
            Img(row, KitSprites.Rounded, Theme.RowFill).raycastTarget = true;

            Image highlight = Img(Stretch("Highlight", row), KitSprites.Rounded,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, selected ? 0.1f : 0f));

            // A selected row gets a gold outline and a bright accent bar. An unselected row with
            // an accent gets only the bar, in the accent colour.
            if (selected || accent != null)
            {
                Color bar = accent ?? Theme.Gold;
                if (selected)
                {
                    Img(Stretch("Outline", row), KitSprites.Outline,
                        new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.9f));
                }
                // The accent bar is 3 units wide, 3 in from the left edge, and 12 shorter than the
                // row.
                Img(Rect("Accent", row, new Vector2(0f, 0.5f), new Vector2(3f, 0f),
                        new Vector2(3f, height - 12f), new Vector2(0f, 0.5f)), KitSprites.Rounded,
                    selected ? Theme.GoldBright : bar);
            }

            HoverFx fx = row.gameObject.AddComponent<HoverFx>();
            fx.Highlight = highlight;
            // A selected row stays at 0.1 alpha when idle and rises to 0.14 on hover; other rows
            // go from 0 to 0.07.
            fx.IdleAlpha = selected ? 0.1f : 0f;
            fx.HoverAlpha = selected ? 0.14f : 0.07f;

            if (onClick != null)
            {
                // Only clickable rows get a Button. Hover still works on other rows because
                // HoverFx is added either way.
                Button button = row.gameObject.AddComponent<Button>();
                button.transition = Selectable.Transition.None;
                Navigation nav = button.navigation;
                nav.mode = Navigation.Mode.None;
                button.navigation = nav;
                button.onClick.AddListener(delegate () { onClick(); });
                fx.Owner = button;
                AddClickSound(row.gameObject);
            }
            return row;
        }

        /// <summary>A framed card; clickable only when onClick is given.</summary>
        public static RectTransform Card(Transform parent, float y, float height, bool lit = false,
            System.Action onClick = null, float left = 0f, float right = 0f)
        {
            RectTransform row = TopRow("Row", parent, y, height, left, right);
            // A lit card gets a warm translucent background and a brighter frame; an unlit one
            // gets a translucent black background and a dim frame.
            Image back = Img(row, KitSprites.Rounded,
                lit ? new Color(0.22f, 0.15f, 0.07f, 0.55f) : new Color(0f, 0f, 0f, 0.34f));
            back.raycastTarget = true;

            Img(Stretch("Frame", row), KitSprites.Outline,
                lit ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.55f)
                    : new Color(Theme.GoldDim.r, Theme.GoldDim.g, Theme.GoldDim.b, 0.4f));

            if (lit)
            {
                // The lit accent bar is 3 wide and 14 shorter than the card, but never shorter
                // than 8, so very short cards still show it.
                Img(Rect("Accent", row, new Vector2(0f, 0.5f), new Vector2(2f, 0f),
                        new Vector2(3f, Mathf.Max(8f, height - 14f)), new Vector2(0f, 0.5f)), KitSprites.Square,
                    Theme.GoldBright, false);
            }

            if (onClick != null)
            {
                // Only a clickable card gets a hover highlight, made from the text colour at zero
                // alpha.
                Image glow = Img(Stretch("Highlight", row), KitSprites.Rounded,
                    new Color(Theme.Text.r, Theme.Text.g, Theme.Text.b, 0f));
                HoverFx fx = row.gameObject.AddComponent<HoverFx>();
                fx.Highlight = glow;
                fx.HoverAlpha = 0.06f;

                Button button = row.gameObject.AddComponent<Button>();
                button.transition = Selectable.Transition.None;
                Navigation nav = button.navigation;
                nav.mode = Navigation.Mode.None;
                button.navigation = nav;
                button.onClick.AddListener(delegate () { onClick(); });
                fx.Owner = button;
                AddClickSound(row.gameObject);
            }
            return row;
        }

        /// <summary>Label left, bold value right: one stat line of a panel.</summary>
        public static RectTransform KeyValue(Transform parent, float y, string label, string value,
            float height = 24f, float left = 0f, float right = 0f, Color? valueColor = null)
        {
            RectTransform row = TopRow("Stat", parent, y, height, left, right);
            // Both texts fill the whole row, one aligned left and one right. With overflow on, a
            // very long label and value can overlap rather than wrap.
            Text k = Fill(row, label, TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft);
            k.horizontalOverflow = HorizontalWrapMode.Overflow;
            Text v = Fill(row, value, TextStyle.SmallBold, valueColor ?? Theme.Text, TextAnchor.MiddleRight);
            v.horizontalOverflow = HorizontalWrapMode.Overflow;
            return row;
        }

        /// <summary>A full-width note line.</summary>
        public static Text Note(Transform parent, float y, string text, float height = 24f,
            TextAnchor align = TextAnchor.MiddleCenter, Color? color = null, float left = 0f, float right = 0f)
        {
            RectTransform row = TopRow("Note", parent, y, height, left, right);
            // The note's Text is returned, not its row, so the caller can change the text later.
            return Fill(row, text, TextStyle.Caption, color ?? Theme.TextDim, align);
        }

        // ---- slots: the drag/drop grid cell ----

        private sealed class LabelColor : MonoBehaviour
        {
            /// <summary>
            /// Zero alpha marks "not yet recorded" for SetEnabled.
            /// </summary>
            public Color Normal = new Color(0f, 0f, 0f, 0f);
        }

        /// <summary>The grid cell and every overlay drawn on it, handed back for ownership.</summary>
        public sealed class SlotView
        {
            /// <summary>
            /// The fields are the cell's layers, listed bottom to top in the order Slot adds them,
            /// except the three texts which come last.
            /// </summary>
            public RectTransform Root;
            public Image Background;
            public Image Icon;
            public Image Rarity;
            public Image Glow;
            public Image Sweep;
            public Image Flash;
            public Text Count;
            public Text Cooldown;
            public Text Key;
        }

        public static SlotView Slot(Transform parent, float size, Sprite icon = null)
        {
            SlotView view = new SlotView();
            // The cell is square, centred on the parent's middle, and is usually moved by the
            // caller.
            view.Root = Rect("Slot", parent, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));

            view.Background = Img(view.Root, KitSprites.Slot, Theme.SlotTint);
            view.Background.raycastTarget = true;
            // The rarity glow sits 1 unit inside the cell and is transparent until SetRarity gives
            // it colour.
            view.Glow = Img(Stretch("RarityGlow", view.Root, 1f), KitSprites.InnerGlow,
                new Color(1f, 1f, 1f, 0f));
            // The icon inset scales with the cell, never below 4: 10 percent of a 64-unit slot is
            // 6.4. Without a sprite the icon starts disabled.
            view.Icon = Img(Stretch("Icon", view.Root, Mathf.Max(4f, size * 0.1f)), icon, Color.white, false);
            view.Icon.preserveAspect = true;
            view.Icon.enabled = icon != null;

            // Cooldown sweep over the art.
            view.Sweep = Img(Stretch("Sweep", view.Root, 3f), KitSprites.Square,
                new Color(0f, 0f, 0f, 0.66f), false);
            // A radial fill from the top, running counter-clockwise. fillAmount 0 hides it, and
            // raising it toward 1 darkens more of the icon.
            view.Sweep.type = Image.Type.Filled;
            view.Sweep.fillMethod = Image.FillMethod.Radial360;
            view.Sweep.fillOrigin = (int)Image.Origin360.Top;
            view.Sweep.fillClockwise = false;
            view.Sweep.fillAmount = 0f;

            // The rarity outline and the flash come after the sweep, so they stay visible over a
            // darkened icon.
            view.Rarity = Img(Stretch("Rarity", view.Root, 0f), KitSprites.Outline,
                new Color(1f, 1f, 1f, 0f));
            view.Flash = Img(Stretch("Flash", view.Root, 0f), KitSprites.Rounded,
                new Color(1f, 0.90f, 0.50f, 0f));

            view.Cooldown = Label(view.Root, "", TextStyle.Hud, Color.white,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));
            // The cooldown digits scale with the cell between 14 and 22: a 48-unit slot gives
            // 17.28, rounded to 17, and an 80-unit slot hits the 22 cap.
            view.Cooldown.fontSize = Mathf.RoundToInt(Mathf.Clamp(size * 0.36f, 14f, 22f));
            // The count sits in the lower right corner and the key hint in the upper left, each
            // within a few units of the edge.
            view.Count = Fill(view.Root, "", TextStyle.HudSmall, Color.white,
                TextAnchor.LowerRight, 3f, 3f, 5f, 2f);
            view.Key = Fill(view.Root, "", TextStyle.HudSmall, Theme.Text,
                TextAnchor.UpperLeft, 5f, 2f, 3f, 3f);
            return view;
        }

        public static void SetRarity(SlotView s, Color color, int level = 1)
        {
            // Any level above zero shows the outline almost opaque. Zero or below clears both
            // outline and glow to transparent.
            s.Rarity.color = level > 0
                ? new Color(color.r, color.g, color.b, 0.95f)
                : new Color(1f, 1f, 1f, 0f);
            // The glow strengthens by 0.08 per level: level 1 gives 0.30 alpha and level 3 gives
            // 0.46.
            s.Glow.color = level > 0
                ? new Color(color.r, color.g, color.b, 0.22f + 0.08f * level)
                : new Color(1f, 1f, 1f, 0f);
        }

        // Inputs and steppers --------------------------------------------------

        /// <summary>
        /// A sunken input. Fields taller than 40 wrap their text from the top-left.
        /// </summary>
        public static InputField Input(Transform parent, string placeholder, string text,
            Vector2 anchor, Vector2 pos, float width,
            InputField.ContentType type = InputField.ContentType.Standard, int limit = 64,
            float height = 36f)
        {
            RectTransform shell = Rect("Input", parent, anchor, pos, new Vector2(width, height));
            Image back = Img(shell, KitSprites.Inset, Color.white);
            back.raycastTarget = true;

            // gold ring on hover
            Image focus = Img(Stretch("Focus", shell), KitSprites.Outline,
                new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0f));

            // Anything taller than 40 is a multi-line field: text starts at the top-left with 8
            // units of top and bottom padding, wraps, and is cut off vertically.
            bool tall = height > 40f;
            Text holder = Fill(shell, placeholder ?? "", TextStyle.Body, Theme.TextMuted,
                tall ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, 12f, tall ? 8f : 0f, 12f, tall ? 8f : 0f);
            holder.fontStyle = FontStyle.Italic;
            holder.horizontalOverflow = tall ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;

            Text content = Fill(shell, "", TextStyle.Body, Theme.Text,
                tall ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, 12f, tall ? 8f : 0f, 12f, tall ? 8f : 0f);
            // The field's own text shows what was typed as is, so rich-text tags appear as literal
            // characters.
            content.supportRichText = false;
            content.horizontalOverflow = tall ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            content.verticalOverflow = tall ? VerticalWrapMode.Truncate : VerticalWrapMode.Overflow;

            // The mask clips scrolled or overflowing text to the field's shape, 6 units in at the
            // sides and 2 at top and bottom.
            shell.gameObject.AddComponent<RectMask2D>().padding = new Vector4(6f, 2f, 6f, 2f);

            InputField field = shell.gameObject.AddComponent<InputField>();
            field.targetGraphic = back;
            field.textComponent = content;
            field.placeholder = holder;
            field.contentType = type;
            field.characterLimit = limit;
            field.caretColor = Theme.GoldBright;
            field.customCaretColor = true;
            field.caretWidth = 2;
            field.selectionColor = new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.35f);
            ColorBlock fcb = field.colors;
            fcb.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            fcb.highlightedColor = Color.white;
            fcb.selectedColor = Color.white;
            fcb.pressedColor = Color.white;
            field.colors = fcb;
            // The text is set after textComponent and placeholder are wired, so the field draws it
            // (and hides the placeholder) right away. A null text becomes empty.
            field.text = text ?? "";

            HoverFx hover = shell.gameObject.AddComponent<HoverFx>();
            hover.Highlight = focus;
            hover.HoverAlpha = 0.45f;
            // The InputField is given to HoverFx as its owner, and the gold focus ring rises to
            // 0.45 alpha on hover.
            hover.Owner = field;
            SteamKeyboard.Attach(field, placeholder);
            return field;
        }

        /// <summary>A centred value flanked by arrow buttons. Returns the value Text.</summary>
        public static Text Stepper(Transform parent, string value, System.Action prev, System.Action next,
            Vector2 anchor, Vector2 pos, float width)
        {
            RectTransform row = Rect("Stepper", parent, anchor, pos, new Vector2(width, 34f));
            // The sunken well leaves 36 units free at each end for the 32-unit arrow buttons.
            Inset(Stretch("Well", row, 36f, 0f, 36f, 0f));

            Place((RectTransform)IconButton(row, KitSprites.Chevron, 32f, prev).transform,
                new Vector2(0f, 0.5f), Vector2.zero, new Vector2(32f, 32f), new Vector2(0f, 0.5f));
            // The next button reuses the chevron sprite, flipped. Both arrows stay enabled, so the
            // callers decide what happens at the ends of the range.
            Place((RectTransform)IconButton(row, KitSprites.Chevron, 32f, next, true).transform,
                new Vector2(1f, 0.5f), Vector2.zero, new Vector2(32f, 32f), new Vector2(1f, 0.5f));

            // The value text keeps 40 units clear at each side so it never runs under the arrows.
            // The caller updates this Text when the value changes.
            return Fill(row, value, TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleCenter, 40f, 0f, 40f, 0f);
        }

        public static RectTransform Pager(Transform parent, int page, int pages, System.Action prev, System.Action next,
            Vector2 anchor, Vector2 pos)
        {
            // A single page (or none) gets no pager at all, and callers receive null.
            if (pages <= 1)
            {
                return null;
            }
            RectTransform row = Rect("Pager", parent, anchor, pos, new Vector2(180f, 34f));
            // page is zero-based: prev is disabled on page 0 and next on page pages − 1.
            Place((RectTransform)IconButton(row, KitSprites.Chevron, 32f, prev, false, null, page > 0).transform,
                new Vector2(0f, 0.5f), Vector2.zero, new Vector2(32f, 32f), new Vector2(0f, 0.5f));
            Place((RectTransform)IconButton(row, KitSprites.Chevron, 32f, next, true, null, page < pages - 1).transform,
                new Vector2(1f, 0.5f), Vector2.zero, new Vector2(32f, 32f), new Vector2(1f, 0.5f));
            // Shown one-based: page 0 of 3 reads "1 / 3".
            Fill(row, (page + 1) + " / " + pages, TextStyle.SmallBold, Theme.Text, TextAnchor.MiddleCenter, 36f, 0f, 36f, 0f);
            return row;
        }

        // ---- scrolling with a real draggable scrollbar ----

        /// <summary>Creates the viewport + scrollbar and returns the content rect to build into.</summary>
        public static RectTransform ScrollView(Transform parent, out ScrollRect scroll)
        {
            RectTransform root = Stretch("Scroll", parent);

            // The viewport leaves 14 units on the right for the 8-unit scrollbar, and its mask
            // clips the content.
            RectTransform viewport = Stretch("Viewport", root, 0f, 0f, 14f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();
            // clear hit target for wheel capture
            Image veil = Img(viewport, null, new Color(0f, 0f, 0f, 0f));
            // A transparent, sprite-less image makes empty parts of the viewport still receive the
            // mouse wheel.
            veil.raycastTarget = true;

            // Content is stretched across the top with its pivot on the top edge, so it grows
            // downward. Its height stays 0 until SetScrollHeight is called.
            RectTransform content = Rect("Content", viewport, new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero,
                new Vector2(0.5f, 1f));
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.sizeDelta = new Vector2(0f, 0f);

            RectTransform barRoot = Rect("Scrollbar", root, new Vector2(1f, 0.5f), Vector2.zero,
                new Vector2(8f, 0f), new Vector2(1f, 0.5f));
            barRoot.anchorMin = new Vector2(1f, 0f);
            barRoot.anchorMax = new Vector2(1f, 1f);
            barRoot.offsetMin = new Vector2(-8f, 2f);
            barRoot.offsetMax = new Vector2(0f, -2f);
            Image bg = Img(barRoot, KitSprites.BarTrough, Color.white);
            bg.raycastTarget = true;

            RectTransform area = Stretch("Area", barRoot, 1f);
            RectTransform handle = Stretch("Handle", area);
            Image knob = Img(handle, KitSprites.ButtonRim, Theme.GoldDim);
            knob.raycastTarget = true;

            Scrollbar bar = barRoot.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = knob;
            // BottomToTop matches the ScrollRect's vertical value, where 1 is the top of the
            // content.
            bar.direction = Scrollbar.Direction.BottomToTop;
            ColorBlock bcb = bar.colors;
            bcb.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            bcb.highlightedColor = Color.white;
            bcb.pressedColor = Color.white;
            bar.colors = bcb;

            scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement, no elastic overscroll. Each wheel notch moves 110 units, with
            // short inertia.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 110f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.12f;
            scroll.verticalScrollbar = bar;
            // AutoHide hides the bar whenever the content is no taller than the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content;
        }

        /// <summary>Sets the scrollable content's total height.</summary>
        public static void SetScrollHeight(RectTransform content, float height)
        {
            // Width is left at 0 so the content keeps the viewport's width through its stretch
            // anchors. Only the height is set.
            content.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>The current scroll position of the first scroll view under root; 0 when none.</summary>
        public static float ScrollOffset(Transform root)
        {
            ScrollRect scroll = root != null ? root.GetComponentInChildren<ScrollRect>() : null;
            // Because the content's pivot is at its top, anchoredPosition.y grows as the view
            // scrolls down, which makes it a distance from the top. Values below 0 count as 0.
            return scroll != null && scroll.content != null ? Mathf.Max(0f, scroll.content.anchoredPosition.y) : 0f;
        }

        /// <summary>Pins a rebuilt content to a stashed scroll position, clamped to the new height.</summary>
        public static float RestoreScroll(RectTransform content, float offset)
        {
            // The viewport is the content's parent in ScrollView. Content 900 high in a 400
            // viewport with a stored offset of 700 is clamped to 500, the furthest it can scroll.
            float viewport = content.parent is RectTransform p ? p.rect.height : 0f;
            float clamped = Mathf.Clamp(offset, 0f, Mathf.Max(0f, content.sizeDelta.y - viewport));
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, clamped);
            return clamped;
        }

        // ---- misc widgets ----

        public static Text GoldLine(Transform parent, long amount, Vector2 anchor, Vector2 pos,
            float width, TextAnchor align = TextAnchor.MiddleLeft)
        {
            // Theme.GoldText formats the amount, and the label is always 28 high, bold and bright
            // gold.
            return Label(parent, Theme.GoldText(amount), TextStyle.BodyBold, Theme.GoldBright, align, anchor, pos,
                new Vector2(width, 28f));
        }

        public static Sprite ItemIcon(string prefab)
        {
            // Returns null when the prefab name is empty, the item database is not ready, or no
            // prefab has that name.
            GameObject data = !string.IsNullOrEmpty(prefab) && ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefab)
                : null;
            ItemDrop drop = data != null ? data.GetComponent<ItemDrop>() : null;
            // Also null for a prefab without an ItemDrop. Callers such as Slot treat a null sprite
            // as no icon.
            return drop != null ? drop.m_itemData.GetIcon() : null;
        }

        public static void Kill(GameObject go)
        {
            if (go != null)
            {
                // Unity's Destroy takes effect at the end of the frame, so the object and its
                // children remain in the hierarchy until then.
                UnityEngine.Object.Destroy(go);
            }
        }

        public static bool EscPressed()
        {
            // The key must go down this frame and not already belong to something else. It is
            // ignored while a confirm dialog is open and in any frame where the dialog or the
            // window stack has recorded an Escape of its own.
            return ZInput.GetKeyDown(KeyCode.Escape, false)
                && !ConfirmDialog.IsOpen
                && ConfirmDialog.EscFrame != Time.frameCount
                && MmoWindowStack.EscConsumedFrame != Time.frameCount;
        }

        public static bool Typing
        {
            get
            {
                // Nothing is selected when there is no event system or no selected object, and
                // then nothing is being typed into.
                GameObject go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;

                if (go == null)
                {
                    return false;
                }

                InputField legacy = go.GetComponent<InputField>();
                TMP_InputField modern = go.GetComponent<TMP_InputField>();
                // Both the legacy InputField and the TextMeshPro field count, but only while
                // focused. Being selected alone is not enough.
                return (legacy != null && legacy.isFocused) || (modern != null && modern.isFocused);
            }
        }

        // ---- identity chrome: portraits, level badges, click areas ----

        /// <summary>
        /// A circular portrait well: drop shadow, dark disc, a circle-masked field that shows
        /// either the head raw texture or the item icon, and a gold ring for rarity / lit states.
        /// </summary>
        public static RectTransform Portrait(Transform parent, Vector2 anchor, Vector2 pos, float size,
            out RawImage raw, out Image icon, out Image ring, Vector2? pivot = null)
        {
            // The portrait is square. The optional pivot is passed on to Rect, which uses the
            // centre when it is null.
            RectTransform root = Rect("Portrait", parent, anchor, pos, new Vector2(size, size), pivot);

            RectTransform drop = Stretch("Shadow", root, -5f);
            drop.anchoredPosition = drop.anchoredPosition + new Vector2(0f, -2f);
            Img(drop, KitSprites.Circle, new Color(0f, 0f, 0f, 0.3f), false);
            Img(Stretch("Disc", root, 2f), KitSprites.Circle, new Color(0.06f, 0.05f, 0.045f, 0.97f), false);

            // Circular mask: the raw head texture is a rectangle with corners.
            RectTransform mask = Stretch("Mask", root, size * 0.075f);
            Image maskImage = Img(mask, KitSprites.Circle, Color.white, false);
            // showMaskGraphic false hides the white circle itself and keeps only its shape as the
            // clip for the children.
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            maskImage.raycastTarget = false;

            raw = Stretch("Raw", mask, 0f).gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;

            // The icon starts disabled and the raw image starts with no texture, so the caller
            // chooses which one to fill.
            icon = Img(Stretch("Icon", mask, size * 0.12f), null, Color.white, false);
            icon.preserveAspect = true;
            icon.enabled = false;

            // The vignette shade is inside the mask, so it darkens the edges of both the head
            // texture and the icon in a circle.
            Img(Stretch("Shade", mask, 0f), KitSprites.Vignette, new Color(1f, 1f, 1f, 0.55f), false);

            // The ring lies outside the mask, so it frames the circle whole. It is returned so
            // callers can recolour it.
            ring = Img(Stretch("Ring", root), KitSprites.Ring, Theme.Gold, false);
            return root;
        }

        /// <summary>A dark round level chip with a thin gold ring, for portrait corners.</summary>
        public static Text LevelBadge(Transform parent, Vector2 anchor, Vector2 pos, float size,
            out Image ring)
        {
            RectTransform root = Rect("LevelBadge", parent, anchor, pos, new Vector2(size, size));
            Img(root, KitSprites.Circle, new Color(0.07f, 0.055f, 0.04f, 0.97f), false);
            ring = Img(Stretch("Ring", root), KitSprites.RingThin, Theme.Gold, false);
            Text t = Fill(root, "", TextStyle.HudName, Theme.GoldBright, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
            // The digits scale with the chip: a 26-unit badge gets 0.46 × 26 = 11.96, rounded to
            // 12.
            t.fontSize = Mathf.RoundToInt(size * 0.46f);
            return t;
        }

        /// <summary>A full-coverage transparent hit area over a panel: click / right-click without a new widget.</summary>
        public static void ClickArea(RectTransform rt, System.Action onClick, System.Action onRightClick = null)
        {
            RectTransform hit = Stretch("Hit", rt);
            Image image = hit.gameObject.AddComponent<Image>();
            // As the first child the hit area draws beneath the panel's other children, which keep
            // their own clicks. Only otherwise empty areas reach it.
            hit.SetAsFirstSibling();
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;

            // The trigger sits on the panel rather than on the hit child. A click on the hit area
            // travels up the hierarchy to this handler.
            EventTrigger trigger = rt.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            entry.callback.AddListener(delegate (BaseEventData data)
            {
                // Left clicks call onClick and right clicks call onRightClick when one was given.
                // Middle clicks and right clicks with no handler do nothing.
                PointerEventData.InputButton b = ((PointerEventData)data).button;

                if (b == PointerEventData.InputButton.Left)
                {
                    onClick();
                }
                else if (b == PointerEventData.InputButton.Right && onRightClick != null)
                {
                    onRightClick();
                }
            });
            trigger.triggers.Add(entry);
        }
    }
}
