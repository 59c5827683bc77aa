/*
 * Renders a mannequin into an off-screen texture using a camera and a spotlight that are created
 * on the first render and drawn only through explicit calls. TextureFor sizes the texture to the
 * UI box, and Interactive attaches a handler whose drag and scroll edit the shared Yaw and Zoom.
 * Tick compares the current mannequin version, yaw and zoom against the snapshot recorded by the
 * last render, and calls Render only when one differs or the mannequin is still moving. Render
 * clamps Zoom, places the camera and light around the root, draws once, and stores the new
 * snapshot. All state is static, so every preview image shares one texture and one camera.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Draws the mannequin into a render texture using a dedicated render camera.
    /// Orbits on drag. Mouse wheel zooms.
    /// </summary>
    public static class CharacterPreview
    {
        /// <summary>
        /// Created together by Create on the first Render that needs them, then reused.
        /// </summary>
        private static Camera _camera;
        private static Light _light;
        private static RenderTexture _texture;
        private static bool _active;
        private const float Fov = 30f;
        private const float Distance = 4.4f;
        private const float TargetHeight = 0.95f;

        // The point looked at rises as the camera zooms in.
        private const float ZoomedTargetHeight = 1.4f;

        // How close it will go.
        public const float MinZoom = 0.45f;

        // Degrees of rotation per pixel dragged.
        private const float DegreesPerPixel = 0.45f;
        /// <summary>
        /// Zoom multiplies the camera distance, and is kept within MinZoom to 1, where 1 is the
        /// farthest view; Yaw is in degrees and Rotate keeps it in 0 to 360.
        /// </summary>
        public static float Zoom = 1f;
        public static float Yaw;

        /// <summary>
        /// Counts completed renders; reported by State.
        /// </summary>
        public static int Renders { get; private set; }

        /// <summary>
        /// Snapshot of what the texture last showed. NaN compares unequal to every float, so the
        /// first Tick always sees yaw and zoom as changed.
        /// </summary>
        private static int _renderedVersion = -1;
        private static int _renderedFrame = -1;
        private static float _renderedYaw = float.NaN;
        private static float _renderedZoom = float.NaN;

        public static bool Active => _active;
        public static RenderTexture Texture => _texture;

        public static RenderTexture TextureFor(float width, float height)
        {
            // Rendered at 1.5x the displayed size so it stays sharp.
            int w = Mathf.RoundToInt(width * 1.5f);
            // Example: a 200 by 300 box gives a 300 by 450 texture.
            int h = Mathf.RoundToInt(height * 1.5f);
            // The texture is replaced only when the rounded pixel size changes, so repeated calls
            // at one size return the same object.
            if (_texture == null || _texture.width != w || _texture.height != h)
            {
                if (_texture != null) { _texture.Release(); UnityEngine.Object.Destroy(_texture); }
                _texture = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
                _texture.Create();
                // Makes the next Tick treat the new, blank texture as changed.
                _renderedVersion = -1;
            }
            return _texture;
        }

        /// <summary>
        /// Makes the image receive drag and scroll events for rotating and zooming.
        /// </summary>
        public static void Interactive(RawImage raw)
        {
            raw.raycastTarget = true;
            // Adds the handler only once, so calling this again on the same image does not stack
            // handlers.
            if (raw.GetComponent<PreviewDrag>() == null) raw.gameObject.AddComponent<PreviewDrag>();
        }

        public static void SetActive(bool active)
        {
            // Without a local player the preview stays off even when asked to turn on.
            bool on = active && Player.m_localPlayer != null;
            // Turning on forces a fresh render.
            if (on && !_active) _renderedVersion = -1;
            _active = on;
        }

        public static void Tick()
        {
            if (!_active || _texture == null || !Mannequin.Ready) return;
            // At most one render per frame.
            if (_renderedFrame == Time.frameCount) return;
            // A render texture can lose its contents; recreating it also counts as a change so it
            // is redrawn.
            bool recreated = !_texture.IsCreated();
            if (recreated) _texture.Create();
            bool changed = recreated || Mannequin.Version != _renderedVersion || _renderedYaw != Yaw || _renderedZoom != Zoom;
            // Keeps redrawing while Animated, or for 2 seconds of unscaled time after ChangedAt,
            // even when the snapshot matches.
            bool moving = Mannequin.Animated || Time.unscaledTime < Mannequin.ChangedAt + 2f;
            if (changed || moving) Render();
        }

        public static void Render()
        {
            var root = Mannequin.Root;
            if (root == null || _texture == null) return;
            if (_camera == null) Create();

            // Zoom is public and may be set directly, so it is clamped again before use.
            Zoom = Mathf.Clamp(Zoom, MinZoom, 1f);

            // t is 0 at full distance and 1 at MinZoom. Example: Zoom 0.725 gives t 0.5, a target
            // 1.175 above the root and a camera 3.19 away.
            float t = Mathf.InverseLerp(1f, MinZoom, Zoom);
            Vector3 target = root.position + Vector3.up * Mathf.Lerp(TargetHeight, ZoomedTargetHeight, t);
            // With Yaw 0 the camera sits along the root's forward direction, looking back at it.
            Vector3 viewDir = Quaternion.AngleAxis(Yaw, Vector3.up) * root.forward;
            _camera.transform.position = target + viewDir * (Distance * Zoom) + Vector3.up * (0.2f * Zoom);
            _camera.transform.LookAt(target);

            // Places the light 1.5 above the camera and 0.8 to its side, aimed at the same target.
            _light.transform.position = _camera.transform.position + Vector3.up * 1.5f +
                                        Vector3.Cross(Vector3.up, viewDir) * 0.8f;
            _light.transform.LookAt(target);

            _camera.targetTexture = _texture;
            // Both are limited to the mannequin layer, so no other scene objects are drawn or lit.
            _camera.cullingMask = 1 << Mannequin.Layer;
            _light.cullingMask = 1 << Mannequin.Layer;

            // The light is on only while rendering.
            _light.enabled = true;
            // The light is enabled only around this call, so it does not light the normal scene
            // view.
            _camera.Render();
            _light.enabled = false;

            Renders++;
            // Records what was drawn, so Tick can skip frames where nothing differs.
            _renderedVersion = Mannequin.Version;
            _renderedYaw = Yaw;
            _renderedZoom = Zoom;
            _renderedFrame = Time.frameCount;
        }

        private static void Create()
        {
            var go = new GameObject("ValheimMMO_PreviewCamera");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _camera = go.AddComponent<Camera>();
            // A disabled camera is not drawn by Unity on its own; only Render's explicit call uses
            // it.
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            // Fully transparent clear color lets the UI behind the image show through.
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _camera.fieldOfView = Fov;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 20f;
            _camera.targetTexture = _texture;

            // A spotlight kept with the camera gives the same lighting every time.
            var lightGo = new GameObject("ValheimMMO_PreviewLight");
            // Parented to the camera, although Render sets its world position on every draw.
            lightGo.transform.SetParent(go.transform, false);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Spot;
            _light.range = 10f;
            _light.spotAngle = 55f;
            _light.intensity = 2.4f;
            _light.color = new Color(1f, 0.93f, 0.85f);
            _light.enabled = false;
        }

        public static void Rotate(float deg)
        {
            // Wraps around: 350 plus 20 gives 10, and 0 minus 10 gives 350.
            Yaw = Mathf.Repeat(Yaw + deg, 360f);
        }

        /// <summary>
        /// Returns an anonymous object; texture is null when none has been made yet.
        /// </summary>
        public static object State()
        {
            return new
            {
                active = _active,
                yaw = Yaw,
                zoom = Zoom,
                renders = Renders,
                texture = _texture == null ? null : new
                {
                    width = _texture.width,
                    height = _texture.height,
                    created = _texture.IsCreated(),
                    antiAliasing = _texture.antiAliasing
                }
            };
        }

        public sealed class PreviewDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler
        {
            public void OnBeginDrag(PointerEventData e)
            {
            }

            public void OnDrag(PointerEventData e)
            {
                // Only the left button rotates. Example: dragging 10 pixels right turns the view
                // by 4.5 degrees.
                if (e.button != PointerEventData.InputButton.Left) return;
                Rotate(e.delta.x * DegreesPerPixel);
            }

            public void OnScroll(PointerEventData e)
            {
                // Each unit of scroll up lowers Zoom by 0.08, bringing the camera closer, clamped
                // to the same range Render uses.
                Zoom = Mathf.Clamp(Zoom - e.scrollDelta.y * 0.08f, MinZoom, 1f);
            }
        }
    }
}
