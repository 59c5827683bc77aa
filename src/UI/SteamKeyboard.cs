/*
 * This component bridges Unity and TextMeshPro input fields to Steam's on-screen keyboard. Attach
 * adds it with Get and Set delegates over the field's text, plus the field's limit and line mode.
 * Selecting or clicking the field calls Open. On the Deck, Open first asks for the floating
 * keyboard over the field's screen rect. Otherwise, or if that fails, it shows the gamepad text
 * prompt, registers the static dismissed callback once, and marks this instance as the single
 * waiter across all instances. OnDismissed then writes the submitted text back through that
 * waiter's Set.
 */
using System;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // Steam's keyboard for our own inputs. On the Deck that means the floating
    // input, which lands at the field rather than covering the whole game;
    // in Big Picture it is the gamepad text prompt.
    //
    // Attach is safe to call more than once: it does nothing if the field
    // already has a bridge.
    public class SteamKeyboard : MonoBehaviour, ISelectHandler, IPointerClickHandler
    {
        public Func<string> Get;
        public Action<string> Set;
        public bool MultiLine;
        public int Limit = 64;
        public string Title = "Enter text";

        static SteamKeyboard _waiting;
        static float _waitingSince;
        /// <summary>
        /// The value starts at -10 so the half-second debounce in Open never blocks the first
        /// request.
        /// </summary>
        float _openedAt = -10f;

        public static void Attach(InputField field, string title = null)
        {
            if (field == null || field.GetComponent<SteamKeyboard>() != null)
                return;
            var k = field.gameObject.AddComponent<SteamKeyboard>();
            k.Get = () => field.text;
            k.Set = t => field.text = t;
            // A character limit of 0 on the field maps to 512.
            k.Limit = field.characterLimit > 0 ? field.characterLimit : 512;
            k.MultiLine = field.lineType != InputField.LineType.SingleLine;
            if (!string.IsNullOrEmpty(title))
                k.Title = title;
        }

        public static void Attach(TMP_InputField field, string title = null)
        {
            if (field == null || field.GetComponent<SteamKeyboard>() != null)
                return;
            var k = field.gameObject.AddComponent<SteamKeyboard>();
            k.Get = () => field.text;
            k.Set = t => field.text = t;
            k.Limit = field.characterLimit > 0 ? field.characterLimit : 512;
            k.MultiLine = field.lineType != TMP_InputField.LineType.SingleLine;
            if (!string.IsNullOrEmpty(title))
                k.Title = title;
        }

        public static bool Usable
        {
            get
            {
                try
                {
                    // Any exception from the Steam calls reads as unusable rather than escaping
                    // into UI event handling.
                    return SteamManager.Initialized && (OnDeck || SteamUtils.IsSteamInBigPictureMode());
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        static bool OnDeck
        {
            get
            {
                return Settings.IsSteamRunningOnSteamDeck() || SteamUtils.IsSteamRunningOnSteamDeck();
            }
        }

        /// <summary>
        /// A single click can both select and click the field, so both handlers may fire; the
        /// half-second guard in Open turns that into one request.
        /// </summary>
        public void OnSelect(BaseEventData eventData) => Open();
        public void OnPointerClick(PointerEventData eventData) => Open();

        public void Open()
        {
            // A keyboard request is answered through GamepadTextInputDismissed_t.
            // If no answer comes, the waiter is dropped after two minutes so a
            // new keyboard can open.
            if (_waiting != null && Time.unscaledTime - _waitingSince > 120f)
                _waiting = null;
            if (Time.unscaledTime - _openedAt < 0.5f || _waiting != null || !Usable)
                return;
            // The time is stamped before calling Steam, so a failed attempt still debounces the
            // next one.
            _openedAt = Time.unscaledTime;
            try
            {
                if (OnDeck)
                {
                    // Ask for it where the field sits.
                    var corners = new Vector3[4];
                    ((RectTransform)transform).GetWorldCorners(corners);
                    // corners[0] is bottom-left and corners[2] is top-right, taken as pixels with
                    // y up. Steam measures y from the top, so y is Screen.height minus the top
                    // edge. For example, a field spanning 100 to 140 on an 800-pixel screen gives
                    // y 660 and h 40.
                    var x = Mathf.RoundToInt(corners[0].x);
                    var w = Mathf.RoundToInt(corners[2].x - corners[0].x);
                    var y = Mathf.RoundToInt(Screen.height - corners[2].y);
                    var h = Mathf.RoundToInt(corners[2].y - corners[0].y);
                    // On success this returns without setting _waiting. On failure control falls
                    // through to the full gamepad prompt.
                    if (SteamUtils.ShowFloatingGamepadTextInput(
                        MultiLine ? EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeMultipleLines
                                  : EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine,
                        x, y, w, h))
                        return;
                }
                // A missing Get or a null result starts the prompt empty.
                var current = Get == null ? "" : Get() ?? "";
                var lines = MultiLine ? EGamepadTextInputLineMode.k_EGamepadTextInputLineModeMultipleLines
                                      : EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine;
                if (SteamUtils.ShowGamepadTextInput(EGamepadTextInputMode.k_EGamepadTextInputModeNormal,
                    lines, Title, (uint)Mathf.Max(1, Limit), current))
                {
                    // The callback is created once and shared by every instance; only _waiting
                    // decides which field receives the text.
                    if (_dismissed == null)
                        _dismissed = Callback<GamepadTextInputDismissed_t>.Create(OnDismissed);
                    _waiting = this;
                    _waitingSince = Time.unscaledTime;
                }
                else
                {
                    Plugin.Log.LogInfo("Steam keyboard: Steam did not open one (is the Steam overlay on in the game?)");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Steam keyboard: " + e.Message);
            }
        }

        static Callback<GamepadTextInputDismissed_t> _dismissed;

        static void OnDismissed(GamepadTextInputDismissed_t result)
        {
            var target = _waiting;
            // The waiter is cleared before any other check, so a cancelled or failed prompt still
            // frees the next Open.
            _waiting = null;
            if (target == null || !result.m_bSubmitted)
                return;
            // The requested length is one more than the reported text length, leaving room for the
            // string terminator.
            if (!SteamUtils.GetEnteredGamepadTextInput(out var text, result.m_unSubmittedText + 1))
                return;
            if (target.Set == null)
                return;
            // Keep the text within the field's character limit.
            if (target.Limit > 0 && text.Length > target.Limit)
                text = text.Substring(0, target.Limit);
            // The text written back is trimmed to the field's limit, which covers input beyond the
            // limit passed to the prompt.
            target.Set(text);
        }
    }
}
