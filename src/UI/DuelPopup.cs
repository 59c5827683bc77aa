/*
 * Shows the duel request popup while DuelClient.Ask is in the "asked" phase and a local player
 * exists, and closes it on a later Tick once that no longer holds. The window is built once and
 * reused while Alive. Decline, Accept and Esc all answer through DuelClient.Answer.
 */
using ValheimMMO.Pvp;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The two-button ask shown when someone challenges this player to a duel.
    /// </summary>
    public static class DuelPopup
    {
        static UiWindow _popup;
        static Text _text;
        public static bool IsOpen => _popup != null && _popup.IsOpen;

        public static void Tick()
        {
            var ask = DuelClient.Ask;
            bool active = ask != null && ask.Phase == "asked" && Player.m_localPlayer != null;
            if (active && !IsOpen) Show();
            else if (!active && IsOpen) _popup.Close(true);
            // The text is refreshed every Tick from the current partner, but assigned only when it
            // changes.
            if (!active || !IsOpen) return;
            string txt = Theme.Tint(ask.Partner, Theme.HexGold) + " challenges you to a duel.\nNothing is won or lost: no XP, no loot, no gear wear.";
            if (_text.text != txt) _text.text = txt;
            // Esc answers the same way as the Decline button.
            if (UiKit.EscPressed()) DuelClient.Answer(false, "declined");
        }

        static void Show()
        {
            // The window and its buttons are rebuilt only when missing or destroyed.
            if (_popup == null || !_popup.Alive)
            {
                _popup = UiWindow.Create("DuelRequest", 520f, 260f, null, false, false, null, new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(0.5f, 1f));
                _text = UiKit.Fill(_popup.NewContent(), "", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 8f, 0f, 8f, 0f);
                _text.horizontalOverflow = HorizontalWrapMode.Wrap;
                _popup.NewFooter();
                _popup.FooterButton("Decline", ButtonKind.Secondary, () => DuelClient.Answer(false, "declined"), true, 0f);
                _popup.FooterButton("Accept", ButtonKind.Primary, () => DuelClient.Answer(true, null), true, 0f);
            }
            // The title is set on each Show; the 30 seconds is fixed text, and no countdown runs
            // here.
            _popup.SetTitle("Duel", "30 seconds to answer");
            _popup.Open();
        }
    }
}
