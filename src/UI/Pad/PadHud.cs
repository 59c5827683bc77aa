using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// Игровой HUD на геймпаде: два ромба из десяти слотов панели, кнопки смены
    /// оружия и силы на плашке между ними, ряд идущих кулдаунов над ними.
    /// </summary>
    public static class PadHud
    {
        static readonly UiKit.SlotView[] Slots = new UiKit.SlotView[10];
        static readonly TextMeshProUGUI[] Glyphs = new TextMeshProUGUI[10];
        static readonly System.Collections.Generic.List<UiKit.SlotView> RowSlots =
            new System.Collections.Generic.List<UiKit.SlotView>();
        static readonly ActionBar.SlotLook Look = new ActionBar.SlotLook();
        static RectTransform _root, _row;
        static TextMeshProUGUI _layer, _hint;

        /// <summary>
        /// Index 0-3 form the left diamond around (-260, 0): left, top, right, bottom, each 58 from
        /// centre. 4-7 form the right diamond around (220, 0) in the same order. 8 and 9 are a
        /// stacked pair 58 apart.
        /// </summary>
        static readonly Vector2[] Positions =
        {
            new Vector2(-318f,   0f),
            new Vector2(-260f,  58f),
            new Vector2(-202f,   0f),
            new Vector2(-260f, -58f),
            new Vector2( 162f,   0f),
            new Vector2( 220f,  58f),
            new Vector2( 278f,   0f),
            new Vector2( 220f, -58f),
            new Vector2(341.8f, 29f),
            new Vector2(341.8f, -29f),
        };
        const float Slot = 54f, Step = 58f, Small = 38f;

        public static bool Shown => _root != null && _root.gameObject.activeSelf;
        static RectTransform _diamonds;
        static CanvasGroup _diamondsAlpha;   // ромб тускнеет, когда слой не зажат

        static Moved _weapon, _power;        // кнопки арены, живущие на ладони

        public static void Tick()
        {
            bool pad = PadConfig.InUse && Player.m_localPlayer != null && Hud.instance != null
                       && !Hud.IsUserHidden();
            ActionBar.SetPadHidden(pad);
            if (!pad)
            {
                // Кнопки возвращаются ДО выхода: их позиция должна быть своей, когда
                // полоса слотов опять их владелец.
                Move(ref _weapon, WeaponSwapButton.Root, false, Vector2.zero, null);
                Move(ref _power, ForsakenPowerButton.Root, false, Vector2.zero, null);
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            if (_root == null && !Build()) return;
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

            const float cap = -381.8f;

            // Кнопки стоят на плашке, слева от ромбов, одна над другой.
            Move(ref _weapon, WeaponSwapButton.Root, true,
                new Vector2(cap, 35.96f), PadGlyphs.Of("MmoWeaponSwap"));
            Move(ref _power, ForsakenPowerButton.Root, true,
                new Vector2(cap, -35.96f), PadGlyphs.Of("JoyGP"));
            // Надписи клавиатурных клавиш на кнопках убираем: на геймпаде они не нужны.
            var wsKey = WeaponSwapButton.KeyLabel;
            if (wsKey != null && wsKey.text.Length > 0) wsKey.text = "";
            var fpKey = ForsakenPowerButton.KeyLabel;
            if (fpKey != null && fpKey.text.Length > 0) fpKey.text = "";

            // Символ клавиш ЖИВОЙ: геймпад может быть не Xbox (PlayStation,
            // Switch). Перевешиваем, когда layout (InputLayout) или сама
            // картинка надписей (CurrentGlyph) сменились.
            string key = $"{ZInput.InputLayout}/{ZInput.CurrentGlyph}";
            // _glyphLayout starts null, so the first tick always refreshes once, even though Build
            // already did.
            if (key != _glyphLayout) { _glyphLayout = key; RefreshGlyphs(); }

            for (int i = 0; i < 10; i++)
            {
                // Diamond slot i mirrors action bar slot i (0-9), matching the MmoBar1Slot
                // bindings set in RefreshGlyphs.
                ActionBar.PadLook(i, Look);
                Mirror(Slots[i], Look);
            }
            // ЖИВАЯ подсветка ромба: видно, зажат ли слой.
            bool layer = MmoInput.LayerHeld;
            _diamondsAlpha.alpha = layer ? 1f : 0.72f;
            _layer.color = layer ? Theme.GoldBright : Theme.Text;

            int shown = 0;
            // ТОЛЬКО то, что реально идёт: способности с кулдауном из слотов 10-39.
            for (int b = 10; b < 40 && shown < 10; b++)
            {
                // Look is one shared instance; each PadLook overwrites it. Mirror must run before
                // the next PadLook call.
                if (!ActionBar.PadLook(b, Look)) continue;
                // A slot counts only if it is an ability on an active bar with a sweep above 0.001
                // and non-empty cooldown text.
                if (!Look.BarOn || !Look.Ability || Look.Sweep <= 0.001f ||
                    string.IsNullOrEmpty(Look.Cooldown)) continue;
                // RowSlots only grows, up to the 10-slot cap. Slots not used this tick are hidden
                // below instead of destroyed.
                if (shown >= RowSlots.Count)
                    RowSlots.Add(MakeSlot(_row, Small, null));
                var v = RowSlots[shown];
                v.Root.gameObject.SetActive(true);
                // Centres the row at 44px pitch: slot 0 sits at x = (0 - 4.5) * 44 = -198, and
                // slot 9 at +198. With 38px slots that leaves 6px gaps.
                v.Root.anchoredPosition = new Vector2((shown - 4.5f) * 44f, 0f);
                Mirror(v, Look);
                shown++;
            }
            for (int i = shown; i < RowSlots.Count; i++)
                if (RowSlots[i].Root.gameObject.activeSelf) RowSlots[i].Root.gameObject.SetActive(false);
        }

        static bool Build()
        {
            // СВОЙ РОДИТЕЛЬ, не Bar.Root: Bar скрывает ПЕРВЫЙ ВНУК своего Root'а
            // («фон»), и плашка жила бы ровно туда — в нём и спряталась.
            var parent = ActionBar.HudParent;
            // With no HUD parent yet, Tick returns and retries the build on the next frame.
            if (parent == null) return false;
            // опора снизу-по-центру — ниже слотов дорос хинт под ромбом, он рвал
            // плашку вверх на кнопки (ручные координаты вместо измерения)
            _root = UiKit.Rect("ValheimMMO_PadHud", parent,
                new Vector2(0.5f, 0f), new Vector2(0f, 42f), new Vector2(900f, 300f),
                new Vector2(0.5f, 0f));
            // Крупнее десктопной полосы — как и должно быть с геймпадом: «как
            // на стандартной», только крупнее. Масштаб одной константой.
            _root.localScale = Vector3.one * 1.15f;

            // ── РОМБ — структура HUD ──
            _diamonds = UiKit.Rect("Diamonds", _root, new Vector2(0.5f, 0f),
                new Vector2(0f, 89f), new Vector2(10f, 10f));
            _diamondsAlpha = _diamonds.gameObject.AddComponent<CanvasGroup>();
            // The moved weapon and power buttons are parented here as well, so this alpha also
            // dims them, and no child of the diamonds catches raycasts.
            _diamondsAlpha.blocksRaycasts = false;

            for (int i = 0; i < 10; i++)
            {
                Slots[i] = MakeSlot(_diamonds, Slot, null);
                Slots[i].Root.anchoredPosition = Positions[i];

                // Бинд хоткея геймпада — В УГОЛ слота, вне его картинки.
                Glyphs[i] = PadGlyphs.Make(Slots[i].Root, "Glyph", 20f,
                    TextAlignmentOptions.BottomRight);
                var gr = (RectTransform)Glyphs[i].transform;
                gr.anchorMin = gr.anchorMax = new Vector2(1f, 0f);
                gr.pivot = new Vector2(1f, 0f);
                // With the bottom-right anchor and pivot, this pushes the glyph 6px out past the
                // slot's corner.
                gr.anchoredPosition = new Vector2(6f, -6f);
                gr.sizeDelta = new Vector2(40f, 26f);
            }

            // Плашка-стенка по центру, между слотами; на ней же стоят кнопки
            // смены оружия и силы.
            UiKit.Img(UiKit.Rect("Plate", _diamonds, new Vector2(0.5f, 0.5f),
                new Vector2(-20f, -14f), new Vector2(300f, 86f)), KitSprites.Inset,
                new Color(0, 0, 0, .62f), false).raycastTarget = false;
            _layer = PadGlyphs.Make(_diamonds, "Layer", 22f, TextAlignmentOptions.Center);
            var lr = (RectTransform)_layer.transform;
            lr.anchoredPosition = new Vector2(-20f, 6f);
            lr.sizeDelta = new Vector2(140f, 30f);

            // Ряд идущих кулдаунов — до 10 штук по 44px центр-центр.
            RowSlots.Clear();
            _row = UiKit.Rect("Cooling", _root, new Vector2(0.5f, 0f),
                new Vector2(0f, 204f), new Vector2(10f, 10f));
            _hint = PadGlyphs.Make(_diamonds, "Hint", 17f, TextAlignmentOptions.Center);
            var hr = (RectTransform)_hint.transform;
            hr.anchoredPosition = new Vector2(-20f, -34f);
            hr.sizeDelta = new Vector2(300f, 24f);
            RefreshGlyphs();
            return true;
        }

        // ── КНОПКИ АРЕНЫ: переехали НА ПЛАШКУ ──
        //
        // Не свои виджеты рисуют пад-вид — эти же кнопки панели; здесь меняются
        // только родитель, рамка привязки и место надписи бинда.
        class Moved
        {
            public RectTransform Rt;
            public Transform Home;                       // куда их вернуть уходя
            public Vector2 AnchorMin, AnchorMax, Pivot, Pos;
            public TextMeshProUGUI Glyph;                // бинд-надпись на кнопке
            public bool Away;
        }

        /// <summary>
        /// pad=true — кнопка ушла в плашку с глифом; false — вернулась АБСОЛЮТНО
        /// ко всему: родитель, рамка, позиция, глиф. Не «почти вернуть».
        /// </summary>
        static void Move(ref Moved m, RectTransform rt, bool pad, Vector2 pos, string glyph)
        {
            // When the button does not exist, the record is dropped; a later call starts a new
            // record.
            if (rt == null) { m = null; return; }
            // Кнопку могли пересоздать: старая запись ссылается на
            // умерший объект, а новый ещё в своём доме — перехватываем заново.
            if (m == null || m.Rt != rt) m = new Moved { Rt = rt };

            // Away is checked first so that Home and the saved layout are captured only once. On
            // later ticks rt.parent is already _diamonds and would overwrite the real home.
            if (pad && !m.Away && _diamonds != null)
            {
                m.Home = rt.parent;
                (rt.GetComponent<CanvasGroup>() ?? rt.gameObject.AddComponent<CanvasGroup>()).blocksRaycasts = false;
                m.AnchorMin = rt.anchorMin; m.AnchorMax = rt.anchorMax;
                m.Pivot = rt.pivot; m.Pos = rt.anchoredPosition;
                // The parent is swapped with worldPositionStays false and the anchors are centred,
                // so pos is then measured from the diamonds' centre.
                rt.SetParent(_diamonds, false);
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                m.Away = true;
            }
            else if (!pad && m.Away)
            {
                // If the home parent is gone, the button stays on the plate, but it is still
                // marked back and its raycasts come back.
                if (m.Home != null)
                {
                    rt.SetParent(m.Home, false);
                    rt.anchorMin = m.AnchorMin; rt.anchorMax = m.AnchorMax;
                    rt.pivot = m.Pivot; rt.anchoredPosition = m.Pos;
                }
                // Глиф — СВОЙ ребёнок кнопки: уходя, БЕЗ этого он остался бы на
                // десктопе поверх кнопки. ПРЯЧЕМ, не только чистим.
                if (m.Glyph != null) m.Glyph.gameObject.SetActive(false);
                // This sets true unconditionally, not any value saved before the move.
                var uncg = rt.GetComponent<CanvasGroup>(); if (uncg != null) uncg.blocksRaycasts = true;
                m.Away = false;
                return;
            }
            if (!pad) return;

            // This is rewritten every tick while on the plate, so outside layout changes to the
            // button do not stick.
            rt.anchoredPosition = pos;
            if (m.Glyph == null)
            {
                m.Glyph = PadGlyphs.Make(rt, "PadGlyph", 20f, TextAlignmentOptions.Right);
                var gr = (RectTransform)m.Glyph.transform;
                gr.anchorMin = gr.anchorMax = new Vector2(0f, 0.5f);
                gr.pivot = new Vector2(1f, 0.5f);
                // The glyph is anchored to the button's left edge with a right pivot, so it sits
                // 4px outside, to the left of the button.
                gr.anchoredPosition = new Vector2(-4f, 0f);
                gr.sizeDelta = new Vector2(60f, 26f);
            }
            if (!m.Glyph.gameObject.activeSelf) m.Glyph.gameObject.SetActive(true);
            if (m.Glyph.text != glyph) m.Glyph.text = glyph;
        }

        /// <summary>Слот без кликов и без надписи клавиши.</summary>
        static UiKit.SlotView MakeSlot(Transform parent, float size, Sprite icon)
        {
            var v = UiKit.Slot(parent, size, icon);
            v.Root.anchorMin = v.Root.anchorMax = new Vector2(0.5f, 0.5f);
            v.Root.pivot = new Vector2(0.5f, 0.5f);
            // Passing true includes inactive children, so graphics enabled later also stay
            // click-through.
            foreach (var g in v.Root.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            if (v.Key != null) v.Key.text = "";
            return v;
        }

        /// <summary>Картинка, заполнение кулдауна и цифры — вживую с панели.</summary>
        static void Mirror(UiKit.SlotView v, ActionBar.SlotLook look)
        {
            if (v.Icon != null)
            {
                if (v.Icon.sprite != look.Icon) v.Icon.sprite = look.Icon;
                // An empty slot, or one with no sprite, hides the icon instead of showing a blank
                // image.
                bool on = look.Filled && look.Icon != null;
                if (v.Icon.enabled != on) v.Icon.enabled = on;
                v.Icon.color = look.IconColor;
            }
            if (v.Sweep != null) v.Sweep.fillAmount = look.Sweep;
            if (v.Cooldown != null && v.Cooldown.text != look.Cooldown)
                v.Cooldown.text = look.Cooldown;
            if (v.Count != null && v.Count.text != look.Count) v.Count.text = look.Count;
        }

        static string _glyphLayout;   // по чему сейчас рисованы надписи: layout/картинка

        /// <summary>Надписи хоткеев — КАКИЕ ЧЕРЕЗ НИХ ЖМУТ, ВЖИВУЮ.</summary>
        static void RefreshGlyphs()
        {
            for (int i = 0; i < 10; i++)
                if (Glyphs[i] != null)
                    Glyphs[i].text = PadGlyphs.Of($"MmoBar1Slot{i + 1}");

            string layer = PadGlyphs.Of("MmoLayer");
            if (_layer != null)
                _layer.text = layer.Length > 0 ? layer + " Cast" : "";
            if (_hint != null)
                _hint.text = PadGlyphs.Of("JoyRadial") + " Hold: more   Tap: sit";
        }

        public static object Describe()
        {
            var slot = new System.Collections.Generic.List<object>();
            for (int i = 0; i < 10; i++)
            {
                // Before Build the slots are null, so the list comes back empty.
                if (Slots[i] == null) break;
                slot.Add(new
                {
                    icon = Slots[i].Icon != null && Slots[i].Icon.enabled ? Slots[i].Icon.sprite?.name : null,
                    cooldown = Slots[i].Cooldown?.text,
                    key = Glyphs[i]?.text,
                });
            }
            int shown = 0;
            foreach (var v in RowSlots) if (v.Root.gameObject.activeSelf) shown++;
            return new
            {
                shown = Shown, padHidden = ActionBar.PadHidden,
                layerHeld = MmoInput.LayerHeld,
                slots = slot, cooling = shown, hint = _hint?.text,
                weapon = _weapon != null && _weapon.Away ? _weapon.Glyph?.text : null,
                power = _power != null && _power.Away ? _power.Glyph?.text : null,
            };
        }
    }
}
