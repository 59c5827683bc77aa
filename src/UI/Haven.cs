using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.World;
using Color = UnityEngine.Color;
using Image = UnityEngine.UI.Image;
using RectTransform = UnityEngine.RectTransform;
using Text = UnityEngine.UI.Text;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Hand-drawn kit: the library procedurally paints every piece on first use (wood, brass, plates,
    /// bar fill, rings, glows, outlines, medallion marks) and caches the sprite.
    /// </summary>
    public static class KitSprites
    {
        /// <summary>
        /// Every sprite is built on first read and cached; the Unity null check also rebuilds one
        /// whose object has been destroyed.
        /// </summary>
        private static Sprite _frame, _frameThin, _wood, _vignette, _topRamp, _inset,
            _face, _rim, _glow, _trough, _fill, _spark, _ring, _ringThin, _circle,
            _rounded, _outline, _shadow, _slot, _divider, _lineFade, _glowLine,
            _diamond, _shield, _cross, _chevron, _star, _band, _square, _innerGlow;

        private static Sprite _vanillaSlot;
        private static bool _vanillaSlotFromPrefab;            // the real one came off the grid element
        private static Sprite _vbNormal, _vbHover, _vbPressed, _vbDisabled, _vbTab;
        private static Sprite _slotTint, _selection, _lineFadeLeft, _lineFadeTall;

        // 160px plate with a 64px slice border.
        public static Sprite Frame => _frame != null ? _frame : (_frame = Make(KitPaint.Frame(Theme.Palette, 160, true), 64)); // 9-slice

        // Inner border of the double-line panel.
        public static Sprite FrameThin => _frameThin != null ? _frameThin : (_frameThin = Make(KitPaint.Frame(Theme.Palette, 64, false), 20));

        public static Sprite Wood => _wood != null ? _wood : (_wood = Make(KitPaint.Wood(Theme.Palette, 256), 0, TextureWrapMode.Repeat)); // tiling grain

        public static Sprite Vignette => _vignette != null ? _vignette : (_vignette = Make(KitPaint.Vignette(64), 0)); // stretch: corner fog is smooth

        public static Sprite TopRamp => _topRamp != null ? _topRamp : (_topRamp = Make(KitPaint.TopRamp(64, 1.6f), 0));

        public static Sprite Inset => _inset != null ? _inset : (_inset = Make(KitPaint.Inset(48), 16));

        /// <summary>
        /// A carded brass tile used by the in-game stand-in buttons.
        /// </summary>
        public static Sprite ButtonFace => _face != null ? _face : (_face = Make(KitPaint.ButtonFace(48), 16));

        public static Sprite ButtonRim => _rim != null ? _rim : (_rim = Make(KitPaint.ButtonRim(48), 16));

        public static Sprite Glow => _glow != null ? _glow : (_glow = Make(KitPaint.Glow(64, 20f), 28));

        public static Sprite BarTrough => _trough != null ? _trough : (_trough = Make(KitPaint.BarTrough(32), 10, TextureWrapMode.Clamp));

        public static Sprite BarFill => _fill != null ? _fill : (_fill = Make(KitPaint.BarFill(32), 8, TextureWrapMode.Clamp));

        public static Sprite BarSpark => _spark != null ? _spark : (_spark = Make(KitPaint.BarSpark(16, 32), 0)); // stretch: narrow white fade

        public static Sprite Ring => _ring != null ? _ring : (_ring = Make(KitPaint.Ring(128, 12f), 0)); // stretch: a ring has no borders

        public static Sprite RingThin => _ringThin != null ? _ringThin : (_ringThin = Make(KitPaint.Ring(64, 7f), 0));

        public static Sprite Circle => _circle != null ? _circle : (_circle = Make(KitPaint.Circle(128), 0));

        public static Sprite Rounded => _rounded != null ? _rounded : (_rounded = Make(KitPaint.Rounded(32, 6f), 12, TextureWrapMode.Clamp));

        public static Sprite Outline => _outline != null ? _outline : (_outline = Make(KitPaint.Outline(32, 6f, 1.6f), 12, TextureWrapMode.Clamp));

        public static Sprite Shadow => _shadow != null ? _shadow : (_shadow = Make(KitPaint.Shadow(96, 22f, 14f), 40));

        public static Sprite Slot => _slot != null ? _slot : (_slot = Make(KitPaint.Slot(Theme.Palette, 64), 16));

        public static Sprite Divider => _divider != null ? _divider : (_divider = Make(KitPaint.Divider(256, 24), 0)); // stretch: brightness along the x axis

        public static Sprite LineFade => _lineFade != null ? _lineFade : (_lineFade = Make(KitPaint.LineFade(128, 8), 0)); // stretch: the alpha IS the content

        public static Sprite GlowLine => _glowLine != null ? _glowLine : (_glowLine = Make(KitPaint.GlowLine(64, 16), 0)); // stretch: symmetric falloff

        public static Sprite Diamond => _diamond != null ? _diamond : (_diamond = Make(KitPaint.Diamond(32), 0));

        public static Sprite Shield => _shield != null ? _shield : (_shield = Make(KitPaint.Shield(48), 0));

        public static Sprite Cross => _cross != null ? _cross : (_cross = Make(KitPaint.Cross(32, 3.4f), 0));

        public static Sprite Chevron => _chevron != null ? _chevron : (_chevron = Make(KitPaint.Chevron(32, 3.4f), 0));

        public static Sprite Star => _star != null ? _star : (_star = Make(KitPaint.Star(16), 0));

        /// <summary>The middle brass glow band between height classes.</summary>
        public static Sprite Band => _band != null ? _band : (_band = Make(KitPaint.Band(64, 4), 0));

        /// <summary>Baked inner-glow fade for stamps, skins and slots.</summary>
        public static Sprite InnerGlow => _innerGlow != null ? _innerGlow : (_innerGlow = Make(KitPaint.InnerGlow(48, 7f, 11f), 16));

        // ---- The one kit family for in-game widgets ----

        private static KitPaint.Col C(Color c) => new KitPaint.Col(c.r, c.g, c.b, c.a);
        /// <summary>
        /// Scales RGB only and keeps alpha; results above 1 are not clamped here.
        /// </summary>
        private static Color Mul(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, c.a); }

        /// <summary>
        /// All five button states share size 48 and a 16px slice, so an Image can swap between them
        /// without its slicing changing.
        /// </summary>
        public static Sprite ButtonBaked => _vbNormal != null ? _vbNormal : (_vbNormal = Make(KitPaint.ButtonBaked(48, C(Theme.RimSecondary), C(Theme.FaceSecondary), 0f), 16));
        public static Sprite ButtonBakedHover => _vbHover != null ? _vbHover : (_vbHover = Make(KitPaint.ButtonBaked(48, C(Theme.Gold), C(Mul(Theme.FaceSecondary, 1.25f)), 0.35f), 16));
        public static Sprite ButtonBakedPressed => _vbPressed != null ? _vbPressed : (_vbPressed = Make(KitPaint.ButtonBaked(48, C(Theme.Gold), C(Mul(Theme.FaceSecondary, 0.75f)), 0f), 16));
        public static Sprite ButtonBakedDisabled => _vbDisabled != null ? _vbDisabled : (_vbDisabled = Make(KitPaint.ButtonBaked(48, C(Theme.TabRimIdle), C(Mul(Theme.TabIdle, 0.8f)), 0f), 16));
        public static Sprite ButtonBakedTab => _vbTab != null ? _vbTab : (_vbTab = Make(KitPaint.ButtonBaked(48, C(Theme.Gold), C(Color.Lerp(Theme.FacePrimary, Theme.WoodLight, 0.3f)), 0.2f), 16));

        // SLOT: a tintable plate; the colour comes out of the Image's Color.
        public static Sprite SlotTintable => _slotTint != null ? _slotTint : (_slotTint = Make(KitPaint.SlotTintable(64), 16));

        public static Sprite Selection => _selection != null ? _selection : (_selection = Make(KitPaint.Selection(64), 18));

        // Fade-out ends for unframed page labels.
        public static Sprite LineFadeLeft => _lineFadeLeft != null ? _lineFadeLeft : (_lineFadeLeft = Make(KitPaint.LineFadeLeft(128, 32), 0));
        public static Sprite LineFadeTall => _lineFadeTall != null ? _lineFadeTall : (_lineFadeTall = Make(KitPaint.LineFade(128, 32), 0));

        /// <summary>A detached runtime copy of a kit sprite for per-Image 9-slice border edits,
        /// so the shared kit sprite itself is never mutated.</summary>
        public static Sprite Copy(Sprite kit, string name)
        {
            // The copy shares the kit texture; only the Sprite is new, with a centre pivot and the
            // kit's border carried over.
            Sprite copy = Sprite.Create(kit.texture, kit.rect,
                new Vector2(0.5f, 0.5f), kit.pixelsPerUnit, 0, SpriteMeshType.FullRect, kit.border);
            copy.name = name;
            // Like every kit sprite, it survives Resources.UnloadUnusedAssets.
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return copy;
        }

        /// <summary>A plain opaque white fill for carded components.</summary>
        public static Sprite Square => _square != null ? _square : (_square = Make(Solid(8), 0, TextureWrapMode.Clamp));

        /// <summary>The vanilla inventory's own slot art, borrowed live from the inventory grid's
        /// element prefab. Cached only when the prefab's sprite actually resolved; until then every
        /// call falls back to <see cref="Slot"/> and retries.</summary>
        public static Sprite VanillaSlot
        {
            get
            {
                // Only a sprite read from the prefab is cached; the Slot fallback is not, so later
                // calls keep retrying until the inventory grid exists.
                if (_vanillaSlotFromPrefab && _vanillaSlot != null) return _vanillaSlot;
                InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                Image fromPrefab = grid != null && grid.m_elementPrefab != null
                    ? grid.m_elementPrefab.GetComponent<Image>() : null;
                // The prefab can exist with no sprite assigned yet; that case also falls back.
                if (fromPrefab != null && fromPrefab.sprite != null)
                {
                    _vanillaSlot = fromPrefab.sprite;
                    _vanillaSlotFromPrefab = true;
                    return _vanillaSlot;
                }
                return Slot;
            }
        }

        /// <summary>A live vanilla GUIManager sprite by exact registered name. Tolerant: null when
        /// the game's sprites aren't up yet.</summary>
        public static Sprite Vanilla(string name)
        {
            // Any exception from the manager becomes null, so callers must handle a null sprite.
            try { return GUIManager.Instance.GetSprite(name); }
            catch { return null; } // not loaded yet
        }

        private static KitPaint.Bitmap Solid(int size)
        {
            // Px holds four floats per pixel, so setting every entry to 1 gives opaque white.
            KitPaint.Bitmap bmp = new KitPaint.Bitmap(size, size);
            // Opaque white, so the Image's colour tints it cleanly.
            for (int i = 0; i < bmp.Px.Length; i++) bmp.Px[i] = 1f;
            return bmp;
        }

        /// <summary>Build a Unity sprite from kit pixels. Border is the SLICE width in pixels (0 =
        /// stretch-only).</summary>
        private static Sprite Make(KitPaint.Bitmap bmp, int border,
            TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            Texture2D tex = new Texture2D(bmp.W, bmp.H, TextureFormat.ARGB32, false)
            {
                wrapMode = wrap,
                filterMode = FilterMode.Bilinear,
                name = "ValheimMMO_Kit",
            };
            Color[] colors = new Color[bmp.W * bmp.H];
            // Px is read as four floats per pixel in RGBA order.
            for (int i = 0; i < colors.Length; i++)
                colors[i] = new Color(bmp.Px[i * 4], bmp.Px[i * 4 + 1], bmp.Px[i * 4 + 2], bmp.Px[i * 4 + 3]);
            tex.SetPixels(colors);
            // No mipmaps, and the CPU copy is released, so the texture cannot be read or repainted
            // afterwards.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // 100 pixels per unit, centre pivot, and the same border on all four sides; 0 means
            // the sprite only stretches.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, bmp.W, bmp.H), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }

    /// <summary>
    /// Gold/silver/copper entry as three real fields, each with its denomination mark, so each
    /// denomination reads at a glance. Widths always sum to <c>width</c>; the caller's <c>Value</c>
    /// is the whole amount in copper, and typing a 100+ into a smaller denomination carries upward
    /// live (145s → 1g 45s).
    /// </summary>
    public sealed class MoneyField
    {
        public RectTransform Root { get; }
        public InputField Gold { get; }
        public InputField Silver { get; }
        public InputField Copper { get; }

        /// <summary>Fires with the total copper whenever the player edits a box.</summary>
        public event Action<long> Changed;

        /// <summary>
        /// Each listener passes its own box, so a carry can move that box's caret.
        /// </summary>
        private MoneyField(RectTransform root, InputField g, InputField s, InputField c)
        {
            Root = root; Gold = g; Silver = s; Copper = c;
            foreach (InputField box in new[] { g, s, c })
            {
                InputField field = box;
                field.onValueChanged.AddListener(_ => OnTyped(field));
            }
        }

        public static MoneyField Create(Transform parent, long copper, Vector2 anchor, Vector2 pos, float width)
        {
            RectTransform root = UiKit.Rect("Money", parent, anchor, pos, new Vector2(width, 36f));
            const float gap = 4f;
            // Two 4px gaps, then three equal boxes: width 200 gives w = 64 at x 0, 68 and 136,
            // ending exactly at 200.
            float w = (width - gap * 2f) / 3f;

            InputField Box(int i, string unit, string hex, int limit)
            {
                // The placeholder "0" is what shows while a box is blank, which is how zero is
                // displayed.
                InputField f = UiKit.Input(root, "0", "", new Vector2(0, 0.5f), Vector2.zero,
                    w, InputField.ContentType.IntegerNumber, limit);
                UiKit.Place(f.transform as RectTransform, new Vector2(0, 0.5f), new Vector2(i * (w + gap), 0),
                    new Vector2(w, 36f), new Vector2(0, 0.5f));
                ColorUtility.TryParseHtmlString(hex, out Color col);
                Text closing = UiKit.Label(f.transform, unit, TextStyle.BodyBold, col, TextAnchor.MiddleRight,
                    new Vector2(1, 0.5f), new Vector2(-8f, 0f), new Vector2(18f, 36f));
                closing.rectTransform.pivot = new Vector2(1, 0.5f);
                closing.raycastTarget = false;
                return f;
            }

            // Character limits: gold 7 digits; silver and copper 4, so up to 9999 can be typed
            // there and then carried.
            MoneyField fields = new MoneyField(root, Box(0, "g", "#F2C84B", 7),
                Box(1, "s", "#C9D1D9", 4), Box(2, "c", "#D08A4E", 4));
            // Set after construction, so the boxes start in canonical form.
            fields.Value = copper;
            return fields;
        }

        /// <summary>Total copper across the three boxes. Empty fields count as zero.</summary>
        public long Value
        {
            // One gold is 100 silver or 10000 copper, so 1g 45s 23c reads as 14523.
            get { return Read(Gold) * 10000L + Read(Silver) * 100L + Read(Copper); }
            set
            {
                // Writing text fires onValueChanged on every box; this flag makes OnTyped ignore
                // those writes, so Changed is not raised by the setter.
                _updating = true;
                // A negative total is shown as zero.
                long v = Math.Max(0L, value);
                // 14523 becomes gold 1, silver 45, copper 23; a zero part shows as blank.
                Gold.text = Show(v / 10000L);
                Silver.text = Show(v / 100L % 100L);
                Copper.text = Show(v % 100L);
                _updating = false;
            }
        }

        private bool _updating;

        private void OnTyped(InputField typed)
        {
            if (_updating) return; // our own formatting write-back, not the player
            // Carry only when a rank is actually overfull (typing 112 in silver).
            if (Read(Silver) >= 100L || Read(Copper) >= 100L)
            {
                // The total is read before rewriting: 145 typed into silver with no gold gives
                // 14500, written back as 1g 45s.
                long v = Value;
                Value = v; // rewrite canonical field values
                // The rewrite can shorten the text, so the caret is put back at its end.
                typed.caretPosition = typed.text.Length;
            }
            // Fires on every player edit, with the total after any carry.
            Changed?.Invoke(Value);
        }

        private static long Read(InputField f)
        {
            // Blank or unparsable text counts as zero, and a typed negative number is clamped to
            // zero.
            return f != null && long.TryParse(f.text, out long n) ? Math.Max(0L, n) : 0L;
        }

        private static string Show(long v) { return v > 0L ? v.ToString() : ""; } // blank = placeholder
    }

    /// <summary>Notifications, stacked downward from top-centre.
    /// <para>Newest appears at the top; the others shift down as they accumulate.
    /// Repeats of the same message refresh the existing card instead of stacking duplicates.</para></summary>
    public static class Toast
    {
        /// <summary>
        /// Index 0 is the newest card; the end of the list is the oldest.
        /// </summary>
        private static readonly List<Item> Items = new List<Item>();
        private const int Max = 3;
        private const float Gap = 6f, Width = 720f, MinHeight = 46f;
        private static RectTransform _root;

        public static void Show(string message, Color? color = null, float duration = 3f)
        {
            if (string.IsNullOrEmpty(message) || UiKit.Canvas == null) return;
            // A null root means the canvas it lived on was destroyed, and the old items went with
            // it.
            if (_root == null) { Items.Clear(); Build(); } // new zone world = new canvas

            Items.RemoveAll(i => i.Root == null); // destroyed with a previous world
            // Matched by exact text; a repeat moves the existing card to the top and restarts its
            // timer and fade-in.
            Item item = Items.FirstOrDefault(i => i.Message == message);
            if (item == null)
            {
                // Eviction happens before the new card is made, so at most Max cards exist at
                // once.
                if (Items.Count >= Max)
                {
                    // The oldest sits at the END of the list.
                    UnityEngine.Object.Destroy(Items[Items.Count - 1].Root.gameObject);
                    Items.RemoveAt(Items.Count - 1);
                }
                item = Make(message);
            }
            else Items.Remove(item);
            Items.Insert(0, item); // newest at the top
            item.Text.color = color ?? Theme.Text;
            // Unscaled time, so notices keep fading while the game is paused.
            item.Start = Time.unscaledTime;
            item.Hold = duration;

            // Height follows the wrapped text but never drops under 46; width is the text width
            // plus 64, held between 280 and 720.
            float height = Mathf.Max(MinHeight, item.Text.preferredHeight + 24f);
            item.Root.sizeDelta = new Vector2(Mathf.Clamp(item.Text.preferredWidth + 64f, 280f, Width), height);
            // Keeps the notice root above siblings added since it was built.
            _root.SetAsLastSibling();
        }

        private static void Build()
        {
            _root = UiKit.Rect("ValheimMMO_Notices", UiKit.Canvas,
                new Vector2(0.5f, 1f), Vector2.zero, new Vector2(Width, 10f), new Vector2(0.5f, 1f));
            _root.gameObject.AddComponent<Updater>();
        }

        private static Item Make(string message)
        {
            RectTransform card = UiKit.Rect("Notice", _root, new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(400f, MinHeight), new Vector2(0.5f, 1f));
            UiKit.Plate(card, 0.96f);
            // Wrap and size the card to the text so a long message never clips.
            Text text = UiKit.Fill(card, message, TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleCenter, 24f, 8f);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.supportRichText = true; // colour tags inside (achievement title)
            CanvasGroup group = card.gameObject.AddComponent<CanvasGroup>();
            // Notices never take clicks or focus from the UI beneath them.
            group.blocksRaycasts = false;
            group.interactable = false;
            // Raycasts are also switched off on every child graphic.
            foreach (Graphic g in card.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            return new Item { Root = card, Text = text, Group = group, Message = message };
        }

        private sealed class Item
        {
            public RectTransform Root;
            public Text Text;
            public CanvasGroup Group;
            public float Start, Hold;
            public string Message;
        }

        private sealed class Updater : MonoBehaviour
        {
            private void Update()
            {
                float now = Time.unscaledTime;
                const float fadeIn = 0.15f, fadeOut = 0.4f;
                bool hudHidden = Hud.instance != null && Hud.IsUserHidden();

                // Walked backwards so RemoveAt does not skip the next item.
                for (int i = Items.Count - 1; i >= 0; i--)
                {
                    Item item = Items[i];
                    if (item.Root == null) { Items.RemoveAt(i); continue; }
                    // Hiding the HUD hides notices too.
                    if (item.Root.gameObject.activeSelf == hudHidden)
                        item.Root.gameObject.SetActive(!hudHidden);
                    float age = now - item.Start;
                    // With Hold 3: fades in to full by 0.15s, stays full until 3.15s, and reaches
                    // zero at 3.55s.
                    float alpha = age < fadeIn ? age / fadeIn
                        : age < fadeIn + item.Hold ? 1f
                        : 1f - (age - fadeIn - item.Hold) / fadeOut;
                    // A fresh card has age 0 and so alpha 0; the age check keeps it from being
                    // destroyed on its very first frame.
                    if (alpha <= 0f && age > 0.2f)
                    {
                        UnityEngine.Object.Destroy(item.Root.gameObject);
                        Items.RemoveAt(i);
                        continue;
                    }
                    item.Group.alpha = Mathf.Clamp01(alpha);
                    // Grows from 96% to full size during the fade-in.
                    item.Root.localScale = Vector3.one * Mathf.Lerp(0.96f, 1f, Mathf.Clamp01(age / fadeIn));
                }

                if (Items.Count == 0) return;
                // Base offset from the top edge, lower while the banner shows, then pushed under
                // an achievement card if one is up.
                float y = SpiritHud.BannerShown ? 210f : 120f; // clear of the banner
                if (AchievementToast.Showing) y = Mathf.Max(y, AchievementToast.BottomY + Gap);
                foreach (Item item in Items)
                {
                    item.Root.anchoredPosition = new Vector2(0f, -y);
                    // Cards stack downward: two 46-tall cards starting at 120 sit at 120 and 172.
                    y += item.Root.sizeDelta.y + Gap;
                }

                // Notices draw above the menus.
                Transform parent = transform.parent;
                // Reordered only when something else has moved above it, not every frame.
                if (parent != null && transform.GetSiblingIndex() != parent.childCount - 1)
                    transform.SetAsLastSibling();
            }
        }
    }
}
