using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Item tooltip for elements outside Valheim's inventory grid. A hovered element shows either an item's
    /// tooltip (ItemData.GetTooltip at the item's quality and the current world level) or a text card.
    /// Alt+click on a hovered item inserts an item link.
    /// <para>
    /// Attach(go, get) shows the item that the reader returns while the element is hovered; AttachText(go, get)
    /// shows a text card. The reader is called every frame, so the shown content stays current.
    /// </para>
    /// </summary>
    public static class ItemTooltip
    {
        /// <summary>
        /// Fixed width; the content size fitter in Create only grows the height.
        /// </summary>
        private const float Width = 340f;
        public const float PadX = 16f;
        public const float PadTop = 12f;
        public const float PadBottom = 14f;
        public const float Spacing = 4f;
        public const float PlateAlpha = 0.97f;
        public const int TitleSize = 19;
        private static RectTransform _box;
        private static Text _title;
        private static Text _text;
        // Reader for the hovered element's item (null for an empty slot). Only one hover at a time.
        private static Func<ItemDrop.ItemData> _source;
        // A non-item hover: first line is the title, the rest the body. Hide clears this also.
        private static Func<string> _textSource;
        private static GameObject _owner;
        private static ItemDrop.ItemData _shown;
        private static ItemDrop.ItemData _forced;
        /// <summary>
        /// Far enough in the past that ShowFor's two-frame window is closed at start.
        /// </summary>
        private static int _forcedFrame = -10;
        private static string _shownText;

        /// <summary>Show the item tooltip while the element is hovered and make it a raycast target.</summary>
        public static void Attach(GameObject target, Func<ItemDrop.ItemData> item)
        {
            EventTrigger trigger = Trigger(target);
            // Entering takes over the single hover slot and drops any text card.
            Add(trigger, EventTriggerType.PointerEnter, () => { _textSource = null; _source = item; _owner = target; });
            // Clears only if this element still owns the slot, so an exit arriving after another
            // element's enter leaves the new hover alone.
            Add(trigger, EventTriggerType.PointerExit, () => { if (ReferenceEquals(_source, item)) _source = null; });
        }

        /// <summary>Show a text card while the element is hovered. The first line is the title, the rest the body
        /// (rich text as it is); without a line break only the title shows. Read live each frame. The text is
        /// shown as given — pass it already localized.</summary>
        public static void AttachText(GameObject target, Func<string> text)
        {
            EventTrigger trigger = Trigger(target);
            Add(trigger, EventTriggerType.PointerEnter, () => { _source = null; _textSource = text; _owner = target; });
            Add(trigger, EventTriggerType.PointerExit, () => { if (ReferenceEquals(_textSource, text)) _textSource = null; });
        }

        private static EventTrigger Trigger(GameObject target)
        {
            // An element without a Graphic gets a fully transparent Image so it can still take
            // pointer events.
            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic != null) graphic.raycastTarget = true;
            else target.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // Reuses an existing trigger, so several attaches on one object add entries to the
            // same list.
            return target.GetComponent<EventTrigger>() ?? target.AddComponent<EventTrigger>();
        }

        private static void Add(EventTrigger trigger, EventTriggerType type, Action action)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }

        /// <summary>Show the tooltip for an item this frame and the next, for elements without a hover trigger.
        /// A hovered element's own item takes precedence.</summary>
        public static void ShowFor(ItemDrop.ItemData item)
        {
            _forced = item;
            // Held through the next frame as well: set at frame 100, it still shows at frame 101
            // but not at 102.
            _forcedFrame = Time.frameCount;
        }

        /// <summary>The item currently shown, or null.</summary>
        public static ItemDrop.ItemData ShownItem
        {
            get
            {
                // Null while the box is hidden, even if _shown still holds the last item.
                return _box != null && _box.gameObject.activeInHierarchy ? _shown : null;
            }
        }

        /// <summary>The tooltip's RectTransform (null until first shown).</summary>
        public static RectTransform Box => _box;

        /// <summary>Hide: cursor left everything, or a window is being closed.</summary>
        public static void Hide()
        {
            _source = null;
            _textSource = null;
            _shown = null;
            _shownText = null;
            if (_box != null && _box.gameObject.activeSelf) _box.gameObject.SetActive(false);
        }

        // === update ===

        public static void Tick()
        {
            // Unity's null check also catches an owner that was destroyed.
            if ((_source != null || _textSource != null) && (_owner == null || !_owner.activeInHierarchy))
            {
                _source = null;
                _textSource = null; // the hovered element was destroyed or hidden
            }
            ItemDrop.ItemData item = null;
            string text = null;
            // A reader that throws is dropped; the slot stays empty until the next enter.
            try { item = _source?.Invoke(); } catch { _source = null; }
            // Alt link: Alt+click on the hovered item inserts an item link.
            if (item != null && Social.ItemLinks.AltHeld() && ZInput.GetKeyDown(KeyCode.Mouse0, true)) Social.ItemLinks.Insert(item);
            // The ShowFor item fills in only when nothing is hovered, and it can't be Alt-linked
            // because the link check ran above.
            if (item == null && _forced != null && _forcedFrame >= Time.frameCount - 1) item = _forced;
            // The text reader runs only when there is no item, so an item always wins.
            if (item == null) { try { text = _textSource?.Invoke(); } catch { _textSource = null; } }
            // && binds before ||: hide when there is nothing to show, or whenever there is no
            // canvas.
            if (item == null && string.IsNullOrEmpty(text) || UiKit.Canvas == null)
            {
                // Hide also clears _shown and _shownText, so the next show rebuilds.
                if (_box != null && _box.gameObject.activeSelf) Hide();
                return;
            }
            // Built lazily on the first show, once a canvas exists.
            if (_box == null) Create();
            if (item != null)
            {
                // Rebuilt only when the item changes or the tooltip was hidden.
                if (!ReferenceEquals(item, _shown) || !_box.gameObject.activeSelf)
                {
                    _shown = item;
                    _shownText = null;
                    // A blueprint title, when there is one, replaces the localized name and
                    // suffix.
                    string title = Building.Blueprints.Title(item) ?? Localization.instance.Localize(item.m_shared.m_name) + Loot.ItemSuffix.Of(item);
                    Loot.Rarity rarity = Loot.LootRoller.HasRarity(item) ? Loot.LootRoller.GetRarity(item) : Loot.Rarity.Common;
                    _title.text = title;
                    // Title colour: trash items in their quality colour, else the rarity colour (Common in bright gold)
                    _title.color = Loot.ItemQuality.IsTrash(item) ? Loot.ItemQuality.NameUnityColor(item) : (rarity == Loot.Rarity.Common ? Theme.GoldBright : Theme.Rarity(rarity));
                    try
                    {
                        // The item's own quality at the current world level.
                        _text.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel, -1, false));
                    }
                    catch (Exception)
                    {
                        _text.text = ""; // a broken item: title only
                    }
                    _box.gameObject.SetActive(true);
                }
            }
            else if (text != _shownText || !_box.gameObject.activeSelf)
            {
                // Text card: first line is the title, the rest the body; without a line break only the title.
                _shown = null;
                _shownText = text;
                int line = text.IndexOf('\n');
                _title.text = line >= 0 ? text.Substring(0, line) : text;
                _title.color = Theme.GoldBright;
                _text.text = line >= 0 ? text.Substring(line + 1) : "";
                // A title-only card hides the body; the item path below turns it back on.
                _text.gameObject.SetActive(line >= 0);
                _box.gameObject.SetActive(true);
            }
            if (item != null && !_text.gameObject.activeSelf) _text.gameObject.SetActive(true);
            // Drawn over every sibling.
            _box.SetAsLastSibling();
            RectTransform parent = (RectTransform)_box.parent;
            // The override point, when set, replaces the mouse position; no camera is passed.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Pad.MmoNav.PointerOverride ?? (Vector2)ZInput.pointerPosition, null, out Vector2 local);
            // Subtracting rect.min measures from the parent's bottom left. E.g. local (-100, 50)
            // with rect min (-960, -540) gives (882, 578).
            Vector2 position = local - parent.rect.min + new Vector2(22f, -12f); // right of the cursor, hanging down (pivot top left)
            // The flip puts the box 22 left of the cursor: at width 340, x becomes cursor minus
            // 362.
            if (position.x + _box.rect.width > parent.rect.width) position.x -= _box.rect.width + 44f; // past the right edge: to the left instead
            // Pins the top at the box height so the bottom edge sits at 0.
            if (position.y - _box.rect.height < 0f) position.y = _box.rect.height; // not below the bottom edge
            _box.anchoredPosition = position;
        }

        // === construction ===

        /// <summary>Style a panel with the tooltip's plate.</summary>
        public static void StylePlate(RectTransform rt)
        {
            UiKit.Plate(rt, PlateAlpha, true);
        }

        public static Text MakeTitle(Transform parent, string text, TextAnchor align = TextAnchor.UpperLeft)
        {
            Text label = UiKit.MakeText(parent, text, TextStyle.BodyBold, Theme.GoldBright, align);
            label.fontSize = TitleSize;
            return label;
        }

        public static Text MakeBody(Transform parent, string text, Color? color = null, TextAnchor align = TextAnchor.UpperLeft)
        {
            return UiKit.MakeText(parent, text, TextStyle.Small, color ?? Theme.Text, align);
        }

        private static void Create()
        {
            _box = UiKit.Rect("ValheimMMO_ItemTooltip", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(Width, 80f), new Vector2(0f, 1f));
            StylePlate(_box);
            // The tooltip must never catch the cursor.
            foreach (Graphic graphic in _box.GetComponentsInChildren<Graphic>()) graphic.raycastTarget = false;
            // Width stays at Width; height follows the stacked title and body.
            ContentSizeFitter fitter = _box.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            VerticalLayoutGroup stack = _box.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset((int)PadX, (int)PadX, (int)PadTop, (int)PadBottom);
            stack.spacing = Spacing;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandHeight = false;
            // Runs before the title and body exist, so only the plate's own children are excluded.
            foreach (Transform child in _box)
            {
                // Children from the plate stay out of the layout.
                child.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            _title = MakeTitle(_box, "");
            _title.horizontalOverflow = HorizontalWrapMode.Wrap; // long titles wrap
            _text = MakeBody(_box, "");
            // Starts hidden; Tick shows it when there is something to display.
            _box.gameObject.SetActive(false);
        }
    }
}
