/*
 * A single shared confirm window serves every caller and is reused across calls. Show stores the
 * confirm, cancel and alt callbacks in static fields, rebuilds the message and footer buttons,
 * then opens the window. Each button copies its callback, calls Close (which nulls all three
 * callbacks), and only then invokes the copy, so a callback that calls Show again gets a clean
 * dialog. Escape closes the dialog through EscWatcher without running any callback. The Test
 * members drive the same paths without clicking.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    public static class ConfirmDialog
    {
        static UiWindow _win;
        static Action _onConfirm, _onCancel, _onAlt;
        static string _text;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Show(string title, string message, string confirmLabel, Action onConfirm,
            bool danger = true, string cancelLabel = "Cancel", Action onCancel = null,
            string altLabel = null, Action onAlt = null)
        {
            // Without a canvas nothing is built or stored, so none of the passed callbacks will
            // ever run.
            if (UiKit.Canvas == null)
                return;
            // The window is built once and reused while it is Alive; only a destroyed window is
            // rebuilt, together with its Escape watcher.
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("Confirm", 520f, 260f, Close);
                // Escape dismisses on the frame it's pressed.
                _win.Root.gameObject.AddComponent<EscWatcher>();
            }
            // These overwrite the callbacks from any earlier Show, so reopening over an open
            // dialog drops the old handlers without invoking them.
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            _onAlt = onAlt;

            _text = message;
            _win.SetTitle(title);
            var text = UiKit.Fill(_win.NewContent(), message, TextStyle.Body, Theme.Text,
                TextAnchor.MiddleCenter, 8f, 0f, 8f);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;

            _win.NewFooter();
            _win.FooterButton(confirmLabel, danger ? ButtonKind.Danger : ButtonKind.Primary, Confirm);
            if (altLabel != null)
                _win.FooterButton(altLabel, ButtonKind.Secondary, () =>
                {
                    // The callback is copied first because Close nulls _onAlt before the copy is
                    // invoked.
                    var alt = _onAlt;
                    Close();
                    alt?.Invoke();
                });
            _win.FooterButton(cancelLabel, ButtonKind.Secondary, () =>
            {
                var cancel = _onCancel;
                Close();
                cancel?.Invoke();
            });
            _win.Open();
        }

        public static void Close()
        {
            _onConfirm = null;
            _onCancel = null;
            _onAlt = null;
            if (_win != null)
                _win.Close();
        }

        // The frame on which Escape last cancelled the dialog.
        public static int EscFrame { get; private set; } = -1;

        sealed class EscWatcher : MonoBehaviour
        {
            void Update()
            {
                if (IsOpen && ZInput.GetKeyDown(KeyCode.Escape))
                {
                    // Escape closes without invoking _onCancel, and records the frame number in
                    // EscFrame.
                    EscFrame = Time.frameCount;
                    Close();
                }
            }
        }

        public static void TestConfirm() => Confirm();
        public static void TestCancel()
        {
            var cancel = _onCancel;
            Close();
            cancel?.Invoke();
        }
        /// <summary>
        /// This is null while the dialog is closed, even though _text still holds the last message.
        /// </summary>
        public static string TestText => IsOpen ? _text : null;

        public static void TestAlt()
        {
            var alt = _onAlt;
            Close();
            alt?.Invoke();
        }

        static void Confirm()
        {
            // This follows the same copy, Close, invoke order as the other buttons, so the confirm
            // callback runs after the dialog state is cleared.
            var confirm = _onConfirm;
            Close();
            confirm?.Invoke();
        }
    }
}
