/*
 * Builds a round weapon-set button on a HUD bar and keeps it in step with the local player. Create
 * must run first and builds the widgets and a click handler that swaps sets. Tick then compares a
 * signature of the active set, its item, the held state and the hotkey label against the last one
 * painted, and rewrites the widgets only when it differs.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.UI;
using ValheimMMO.InventoryExt;

namespace ValheimMMO.WowHud
{
    public static class WeaponSwapButton
    {
        private const float Size = 64f;

        /// <summary>
        /// Stays null until Create runs, so Tick returns early before that.
        /// </summary>
        private static RectTransform _root;
        private static Image _icon;
        private static Image _rim;
        private static Text _set;
        private static Text _key;
        /// <summary>
        /// Signature of the last painted state; null forces the next Tick to repaint.
        /// </summary>
        private static string _shown;

        public static RectTransform Root
        {
            get { return _root; }
        }

        public static Text KeyLabel
        {
            get { return _key; }
        }

        public static void Create(RectTransform bar)
        {
            // A new root is a blank widget - clear the memo or the first Tick after a
            // HUD rebuild paints nothing until the inputs change.
            _shown = null;
            _root = UiKit.Rect("WeaponSwap", bar, new Vector2(0f, 0.5f), new Vector2(-44f, 0f), new Vector2(Size, Size));

            UiKit.Img(UiKit.Stretch("Shadow", _root, -10f), KitSprites.Shadow, new Color(0f, 0f, 0f, 0.55f));
            // The background is made a raycast target so pointer clicks on the button reach the
            // EventTrigger added below.
            UiKit.Img(_root, KitSprites.Circle, new Color(Theme.WoodDark.r, Theme.WoodDark.g, Theme.WoodDark.b, 0.95f)).raycastTarget = true;

            _icon = UiKit.Img(UiKit.Stretch("Icon", _root, 12f), null, Color.white);
            _icon.preserveAspect = true;

            _rim = UiKit.Img(UiKit.Stretch("Rim", _root, 0f), KitSprites.Ring, Theme.Gold);

            // Badge showing the number of the active weapon set.
            RectTransform badge = UiKit.Rect("Set", _root, new Vector2(1f, 1f), new Vector2(-6f, -6f), new Vector2(22f, 22f));
            UiKit.Img(badge, KitSprites.Circle, Theme.FacePrimary);
            UiKit.Img(UiKit.Stretch("Ring", badge, 0f), KitSprites.RingThin, Theme.GoldBright);
            _set = UiKit.Fill(badge, "1", TextStyle.HudSmall, Theme.GoldBright, TextAnchor.MiddleCenter, 0f);

            // Hotkey label below the button.
            _key = UiKit.Fill(UiKit.Rect("Key", _root, new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(Size, 18f), new Vector2(0.5f, 0f)), "", TextStyle.HudSmall, Theme.Text, TextAnchor.MiddleCenter, 0f);

            EventTrigger trigger = _root.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            // Clicks are ignored when there is no local player, or while it is dead or mid-attack.
            entry.callback.AddListener(delegate (BaseEventData _)
            {
                Player p = Player.m_localPlayer;
                if (p != null && !p.IsDead() && !p.InAttack())
                {
                    WeaponSets.Swap(p);
                }
            });
            trigger.triggers.Add(entry);
        }

        public static void Tick(Player p)
        {
            if (_root == null || p == null)
            {
                return;
            }

            int active = WeaponSets.Active(p);
            // Tries the active set's item with the flag set to true, then falls back to the same
            // set with it false.
            ItemDrop.ItemData sheathed = WeaponSets.Get(p, active, true) ?? WeaponSets.Get(p, active, false);
            bool held = WeaponSets.HoldingActive(p);
            string key = Plugin.WeaponSwapKey != null ? ActionBar.KeyLabel(Plugin.WeaponSwapKey.Value) : "";
            // For set 1 with no item, not held and an empty key label, the signature is
            // "1||False|".
            string shown = active + "|" + (sheathed != null ? sheathed.m_shared.m_name : null) + "|" + held + "|" + key;
            if (shown == _shown)
            {
                return;
            }
            _shown = shown;

            _set.text = active.ToString();
            _key.text = key;

            _icon.sprite = sheathed != null ? sheathed.GetIcon() : null;
            // A Unity Image with no sprite draws a plain white box, so it is disabled instead.
            _icon.enabled = _icon.sprite != null;
            // Holstering visually communicates "nothing in hand".
            _icon.color = held ? Color.white : new Color(1f, 1f, 1f, .45f);

            // The rim turns gold while the active set is held, and the idle tab colour otherwise.
            _rim.color = held ? Theme.Gold : Theme.TabRimIdle;
        }
    }
}
