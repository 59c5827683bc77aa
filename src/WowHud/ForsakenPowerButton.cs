/*
 * Builds a round guardian power button beside the action bar, with an icon, a rim, cooldown text
 * and a key label. Create attaches a click handler that starts the local player's guardian power
 * if the player is alive. It also attaches a tooltip, which is built on demand from the player's
 * current power. Tick reads GetGuardianPowerHUD each frame but repaints only when the power, its
 * cooldown text or its key changes. HideVanilla scales the game's own display away and back.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.UI;

namespace ValheimMMO.WowHud
{
    /// <summary>The guardian power as a button on the action bar: click to use it, hover for its tooltip, with the cooldown shown over the icon.</summary>
    public static class ForsakenPowerButton
    {
        private const float Size = 64f;

        private static RectTransform _root;
        private static Image _icon, _rim;
        private static Text _cooldown, _key;
        private static string _shown;

        public static RectTransform Root => _root;
        public static Text KeyLabel => _key;

        public static void Create(RectTransform bar)
        {
            _shown = null;
            // Anchored to the bar's right-middle, 44 units further right.
            _root = UiKit.Rect("ForsakenPower", bar, new Vector2(1f, 0.5f), new Vector2(44f, 0),
                new Vector2(Size, Size));
            // The shadow reaches 10 units beyond the button on every side.
            UiKit.Img(UiKit.Stretch("Shadow", _root, -10), KitSprites.Shadow, new Color(0, 0, 0, 0.55f));
            var backing = UiKit.Img(_root, KitSprites.Circle, new Color(Theme.WoodDark.r, Theme.WoodDark.g, Theme.WoodDark.b, 0.95f));
            backing.raycastTarget = true; // the tooltip trigger
            // The icon is inset 12 units inside the circle.
            _icon = UiKit.Img(UiKit.Stretch("Icon", _root, 12f), null, Color.white);
            _icon.preserveAspect = true;
            _rim = UiKit.Img(UiKit.Stretch("Rim", _root), KitSprites.Ring, Theme.Gold);
            _cooldown = UiKit.Fill(UiKit.Stretch("Cooldown", _root), "", TextStyle.HudSmall, Theme.GoldBright);
            _cooldown.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.9f);
            _key = UiKit.Fill(UiKit.Rect("Key", _root, new Vector2(0.5f, 0), new Vector2(0, 2), new Vector2(Size, 18), new Vector2(0.5f, 0)),
                "", TextStyle.HudSmall, Theme.Text);

            var trigger = _root.gameObject.AddComponent<EventTrigger>();
            var click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            click.callback.AddListener(_ =>
            {
                var local = Player.m_localPlayer;
                // Clicks do nothing while there is no player or the player is dead.
                if (local != null && !local.IsDead()) local.StartGuardianPower();
            });
            trigger.triggers.Add(click);
            ItemTooltip.AttachText(_root.gameObject, Tooltip);
        }

        private static string Tooltip()
        {
            var p = Player.m_localPlayer;
            // A null tooltip is returned when there is no local player.
            if (p == null) return null;
            p.GetGuardianPowerHUD(out var effect, out float cooldown);
            if (effect == null)
                return "Forsaken power\nNone yet: a defeated boss's stone at the sacrificial stones gives you its power.";
            string ready = cooldown > 0f ? "Ready in " + StatusEffect.GetTimeString(cooldown) : "Ready";
            return Localization.instance.Localize(effect.m_name) + "\n"
                + Localization.instance.Localize(effect.GetTooltipString()) + "\n" + ready;
        }

        public static void Tick(Player p)
        {
            if (_root == null || p == null) return;
            p.GetGuardianPowerHUD(out var effect, out float cooldown);
            // Empty when there is no power or no cooldown left, which clears the cooldown text.
            string time = effect != null && cooldown > 0f ? StatusEffect.GetTimeString(cooldown) : "";
            string key = VanillaKeys.KeyText("GP");
            // repaint only when the power, its cooldown text or its key changes
            string token = (effect != null ? effect.name : "") + "|" + time + "|" + key;
            // The cooldown only repaints when GetTimeString's output changes, so repaints follow
            // that text's resolution rather than every frame.
            if (token == _shown) return;
            _shown = token;

            _icon.sprite = effect != null ? effect.m_icon : null;
            _icon.enabled = _icon.sprite != null;
            _icon.color = cooldown > 0f ? new Color(1, 1, 1, 0.4f) : Color.white; // dimmed while cooling down
            _cooldown.text = time;
            _key.text = key;
            // The rim is gold only when a power exists and is ready; otherwise it uses the idle
            // tab rim colour.
            _rim.color = effect != null && cooldown <= 0f ? Theme.Gold : Theme.TabRimIdle;
        }

        /// <summary>Hides the vanilla guardian power display by scaling its root to zero, and shows it again at full scale.</summary>
        public static void HideVanilla(Hud hud, bool hide)
        {
            if (hud == null || hud.m_gpRoot == null) return;
            var scale = hide ? Vector3.zero : Vector3.one;
            // The scale is only written when it differs.
            if (hud.m_gpRoot.localScale != scale) hud.m_gpRoot.localScale = scale;
        }
    }
}
