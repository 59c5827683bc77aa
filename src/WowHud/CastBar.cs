/*
 * Draws a cast bar above the action bar. Create builds it once, and Tick refreshes it each frame
 * from AbilityRunner's current cast and its last ended cast. While a cast runs, the bar shows the
 * ability's name, icon, fill and remaining time. After the cast ends, it holds the outcome briefly
 * and then fades out. The cached _shownName and _shownTenths stop text and icon from being
 * reassigned while unchanged, and Create resets them so a rebuilt bar repaints.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.UI;

namespace ValheimMMO.WowHud
{
    /// <summary>The cast bar above the action bar: shows a running cast or channel, then briefly how it ended.</summary>
    public static class CastBar
    {
        private const float W = 380f, H = 46f, IconSize = 36f, BarH = 24f;
        /// <summary>
        /// Seconds the ending stays fully visible (HoldDone after a completed cast, HoldStopped
        /// after any other ending), followed by Fade seconds of fade-out; a completed cast stays up
        /// 0.2 + 0.3 = 0.5 s after it ends.
        /// </summary>
        private const float HoldDone = 0.2f, HoldStopped = 0.8f, Fade = 0.3f;

        private static RectTransform _root;
        private static CanvasGroup _group;
        private static UiKit.SlotView _icon;
        private static ProgressBar _bar;
        private static Text _name, _time;
        private static Image _flash;

        public static RectTransform Root => _root;
        private static string _shownName;
        /// <summary>
        /// -1 means no time is shown, the same value SetTime(-1) produces, so the first real time
        /// always repaints.
        /// </summary>
        private static int _shownTenths = -1;

        public static void Create()
        {
            var canvas = UiKit.Canvas;
            if (canvas == null) return;
            _shownName = null;
            _shownTenths = -1;
            _root = UiKit.Rect("ValheimMMO_CastBar", canvas, new Vector2(0.5f, 0), new Vector2(0, 216), new Vector2(W, H), new Vector2(0.5f, 0));
            UiKit.Plate(_root);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The bar never catches clicks or takes input from the pointer.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _icon = UiKit.Slot(_root, IconSize);
            UiKit.Place(_icon.Root, new Vector2(0, 0.5f), new Vector2(BarH, 0), new Vector2(IconSize, IconSize));
            UiKit.SetRarity(_icon, Theme.Gold);

            float left = 50f;
            // The bar starts 50 from the left and leaves 10 on the right: 380 - 50 - 10 = 320
            // wide.
            float barW = W - left - 10f;
            _bar = new ProgressBar(_root, new Vector2(0, 0.5f), new Vector2(left, 0), new Vector2(barW, BarH), Theme.Focus, 1, new Vector2(0, 0.5f));
            _name = UiKit.Label(_bar.Root, "", TextStyle.HudSmall, Color.white,
                TextAnchor.MiddleLeft, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(barW - 16, BarH));
            _name.horizontalOverflow = HorizontalWrapMode.Overflow;
            _time = UiKit.Label(_bar.Root, "", TextStyle.HudSmall, Theme.Text,
                TextAnchor.MiddleRight, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(barW - 16, BarH));

            _flash = UiKit.Img(UiKit.Stretch("Flash", _root, -6), KitSprites.Glow, new Color(1, 1, 1, 0));
            _flash.raycastTarget = false;

            // Starts hidden; Tick switches it on when there is something to show.
            _root.gameObject.SetActive(false);
        }

        public static void Tick()
        {
            if (_root == null) return;
            bool inGame = Player.m_localPlayer != null && Hud.instance != null && !Hud.IsUserHidden();
            var cast = AbilityRunner.Casting;
            var last = AbilityRunner.LastCast;
            float ago = Time.time - AbilityRunner.LastEndAt;
            var end = AbilityRunner.LastEnd;
            float hold = end == AbilityRunner.CastEnd.Completed ? HoldDone : HoldStopped;

            // Visible during a cast, or until hold + Fade seconds after the last cast ended, and
            // never when the player, the HUD or the HUD's visibility says otherwise.
            bool showing = inGame && (cast != null || (cast == null && last != null && ago < hold + Fade));
            if (_root.gameObject.activeSelf != showing) _root.gameObject.SetActive(showing);
            if (!showing) return;

            if (cast != null)
            {
                _group.alpha = 1f;
                // A channel drains instead of filling: progress 0.25 gives fill 0.75.
                float fill = cast.Channel ? 1f - cast.Progress : cast.Progress;
                ShowAbility(cast.Ability);
                SetFill(fill, cast.Channel ? Theme.Good : Theme.Focus);
                SetTime(cast.Remaining);
                SetFlash(Color.clear, 0f);
                return;
            }

            // Full alpha during the hold, then linear fade; an interrupted cast (hold 0.8) at ago
            // 0.95 gets 1 - 0.15 / 0.3 = 0.5.
            _group.alpha = ago < hold ? 1f : Mathf.Clamp01(1f - (ago - hold) / Fade);
            var endState = last;
            // The fill at the moment the cast stopped, inverted for channels the same way as while
            // running.
            float frozen = endState.Channel ? 1f - AbilityRunner.LastEndProgress : AbilityRunner.LastEndProgress;
            switch (end)
            {
                case AbilityRunner.CastEnd.Completed:
                    ShowAbility(endState.Ability);
                    // A completed channel ends empty, a completed cast ends full.
                    SetFill(endState.Channel ? 0f : 1f, Theme.Good);
                    // The success flash fades over Fade seconds: at ago 0.15 its strength is 0.5.
                    SetFlash(Theme.Good, 1f - ago / Fade);
                    break;
                case AbilityRunner.CastEnd.Cancelled:
                    ShowText("Cancelled", Theme.TextDim);
                    SetFill(frozen, Theme.TextMuted);
                    SetFlash(Color.clear, 0f);
                    break;
                default:
                    ShowText(end == AbilityRunner.CastEnd.Failed ? "Failed" : "Interrupted", Theme.TextDanger);
                    SetFill(frozen, Theme.Bad);
                    // Failed and Interrupted both flash red for 0.4 s; any ending other than
                    // Completed and Cancelled lands here.
                    SetFlash(Theme.Bad, 1f - ago / 0.4f);
                    break;
            }
            // Clears the time text for every ending.
            SetTime(-1f);
        }

        private static void ShowAbility(AbilityDef def)
        {
            string key = def.Name;
            // Icon and text are only rewritten when a different ability name is shown.
            if (_shownName == key) return;
            _shownName = key;
            _name.text = key;
            _name.color = Color.white;
            // Named ability icon first, then the item icon for utility abilities; the Hearthstone
            // then takes its own icon.
            _icon.Icon.sprite = Icons.Ability(key) ?? (def.Utility ? UiKit.ItemIcon(def.IconItem) : null);
            if (def.Utility && key == "Hearthstone") _icon.Icon.sprite = QuickWins.Hearthstone.Icon();
            _icon.Icon.enabled = _icon.Icon.sprite != null;
        }

        private static void ShowText(string text, Color color)
        {
            // The "\n" prefix caches a status text apart from an ability of the same name, so
            // switching between them always repaints.
            if (_shownName == "\n" + text) return;
            _shownName = "\n" + text;
            _name.text = text;
            _name.color = color;
        }

        private static void SetFill(float fill, Color color)
        {
            _bar.SetColor(color);
            _bar.Snap(fill);
            _bar.Set(fill);
        }

        private static void SetTime(float seconds)
        {
            // Rounds up to tenths: 1.23 s gives 13 and shows "1.3"; a negative value clears the
            // text.
            int tenths = seconds < 0f ? -1 : Mathf.CeilToInt(seconds * 10f);
            if (tenths == _shownTenths) return;
            _shownTenths = tenths;
            _time.text = tenths < 0 ? "" : (tenths / 10f).ToString("0.0");
        }

        private static void SetFlash(Color color, float strength)
        {
            // The flash is capped at 60% alpha; strength is clamped, so negative values from late
            // ages give 0.
            float a = Mathf.Clamp01(strength) * 0.6f;
            var c = new Color(color.r, color.g, color.b, a);
            // The colour is only written when it differs.
            if (_flash.color != c) _flash.color = c;
        }
    }
}
