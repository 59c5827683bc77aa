using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>Keeps the kit's pixel math on a fixed stage: the canvas scaleFactor is pinned to the 1920x1080
    /// fit factor times the game's GUI scale, and the kit parents onto Root, which is scaled by the kit's own
    /// UI scale and sized to fill the screen. Also ticks the vanilla restyle once per frame.</summary>
    public sealed class UiScaler : MonoBehaviour
    {
        private Canvas _canvas;
        private CanvasScaler _scaler;
        private RectTransform _rect;
        private RectTransform _root;
        private float _guiScale = 1f;
        private float _nextRead;
        private float _kitScale = -1f;
        private Vector2 _size;
        private static bool _skinFailed;

        /// <summary>Bumped whenever Root's pixel box resizes, so bar-driven views rebuild their geometry once
        /// instead of diffing the canvas size every frame.</summary>
        public static int LayoutVersion { get; private set; }

        /// <summary>Root of the kit's fixed-stage pixel space for this canvas (created on first ask; the rect's
        /// local scale/size are driven by LateUpdate).</summary>
        public static RectTransform Ensure(GameObject canvasObject)
        {
            if (canvasObject == null) return null;
            var scaler = canvasObject.GetComponent<UiScaler>() ?? canvasObject.AddComponent<UiScaler>();
            // The Root getter creates and sizes the stage on first access.
            return scaler.Root;
        }

        private RectTransform Root
        {
            get
            {
                if (_root != null) return _root;
                var go = new GameObject("ValheimMMO_KitRoot", typeof(RectTransform));
                // Layer 5 is Unity's built-in UI layer.
                go.layer = 5;
                _root = (RectTransform)go.transform;
                _root.SetParent(transform, false);
                _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.anchoredPosition = Vector2.zero;
                _kitScale = -1f; // force the first apply
                // Sizes Root immediately instead of waiting a frame.
                LateUpdate();
                return _root;
            }
        }

        private void Awake()
        {
            _canvas = GetComponent<Canvas>();
            _scaler = GetComponent<CanvasScaler>();
            _rect = (RectTransform)transform;
        }

        // LateUpdate, not Update, so this write lands after anything else that sets scaleFactor during the frame.
        private void LateUpdate()
        {
            // Only root canvases are scaled. Nested canvases inherit their parent's scale.
            if (_canvas != null && _scaler != null && _canvas.isRootCanvas)
            {
                if (Time.unscaledTime >= _nextRead)
                {
                    // The reflected GUI scale is read at most once per second.
                    _nextRead = Time.unscaledTime + 1f;
                    try { _guiScale = GuiScaleField != null ? (float)GuiScaleField.GetValue(null) : 1f; }
                    catch { _guiScale = 1f; }
                    // A missing field, an exception or a value of 0.1 or less falls back to 1.
                    if (_guiScale <= 0.1f) _guiScale = 1f;
                }
                // For example, 2560x1440 gives min(1.333, 1.333) = 1.333 and 1920x1200 gives
                // min(1, 1.111) = 1, each multiplied by the GUI scale.
                float target = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f) * _guiScale;
                // Written only when it changes, so the canvas is not dirtied every frame.
                if (target > 0.1f && !Mathf.Approximately(_scaler.scaleFactor, target)) _scaler.scaleFactor = target;
            }
            if (!_skinFailed)
            {
                try { VanillaSkin.Tick(); }
                catch (Exception e)
                {
                    // Static, so one failure stops the restyle for every scaler until the process
                    // ends.
                    _skinFailed = true;
                    Plugin.Log.LogWarning("Valheim UI restyle stopped: " + e);
                }
            }
            if (_root == null || _rect == null) return;
            float kitScale = 0.82f * UiConfig.UiScale;
            // Root inherits our scale, so our lossyScale.x is "how many real pixels one unit of our rect is" —
            // the denominator that keeps Root's physical extent on a whole-pixel boundary.
            float physical = _rect.lossyScale.x;
            if (kitScale < 0.1f || physical < 0.01f) return;
            // For example, 2560x1440 at a physical scale of 1.333 gives a 1920x1080 box.
            var size = new Vector2(Mathf.Round(Screen.width / physical), Mathf.Round(Screen.height / physical));
            // Root and LayoutVersion are touched only when the scale or the box changes.
            if (Mathf.Approximately(kitScale, _kitScale) && size == _size) return;

            _kitScale = kitScale;
            _size = size;
            _root.localScale = new Vector3(kitScale, kitScale, 1f);
            // Divided by kitScale so the scaled Root still covers the box. 1920 / 0.82 is about
            // 2341.5.
            _root.sizeDelta = size / kitScale;
            LayoutVersion++;
        }

        /// <summary>
        /// Null when the field is absent, in which case the GUI scale stays 1.
        /// </summary>
        private static readonly FieldInfo GuiScaleField = typeof(GuiScaler).GetField("m_largeGuiScale", BindingFlags.NonPublic | BindingFlags.Static);
    }
}
