using UnityEngine;
using UiMannequin = ValheimMMO.UI.Mannequin;

namespace ValheimMMO.WowHud
{
    // Renders the hero plate's mannequin into a texture, on demand, instead of drawing it live.
    //
    // This camera renders only when something about the portrait has changed (the mannequin's
    // version moved on) and holds that image until the next change. Steady state is zero renders.
    public static class PortraitCamera
    {
        static Camera _camera;
        static Light _light;
        static RenderTexture _texture;
        /// <summary>
        /// -1 means nothing has been rendered into the current texture, so the next Tick renders.
        /// </summary>
        static int _renderedVersion = -1;
        static bool _again;
        public static int Renders { get; private set; }

        // The portrait's render target, 160x160 with 4x MSAA.
        //
        // RenderTexture.active is not touched: camera.Render() writes to the camera's own target
        // texture.
        public static RenderTexture Texture
        {
            get
            {
                if (_texture == null)
                {
                    _texture = new RenderTexture(160, 160, 24, RenderTextureFormat.ARGB32)
                    {
                        antiAliasing = 4
                    };
                    _texture.Create();
                    // A new texture starts unrendered, whatever the mannequin version is.
                    _renderedVersion = -1;
                }
                return _texture;
            }
        }

        // Called once a frame. When the mannequin changes it is captured right away, and once
        // more two seconds after the change: skinned meshes do not always settle in the frame the
        // change lands, so this stays a few renders rather than one every frame.
        public static void Tick()
        {
            if (!UiMannequin.Ready) return;
            RenderTexture target = Texture;

            // A released texture is recreated and rendered again; otherwise every consumer of it
            // samples nothing.
            bool recreated = !target.IsCreated();
            // A texture can lose its contents, for example after a device reset. IsCreated then
            // reports false.
            if (recreated) target.Create();

            if (recreated || _renderedVersion != UiMannequin.Version)
            {
                Render();
                // Arms the single settle render, timed from UiMannequin.ChangedAt.
                _again = true;
            }
            else if (_again && Time.unscaledTime >= UiMannequin.ChangedAt + 2f)
            {
                Render();
                _again = false;
            }
        }

        // Public so a capture can be forced instead of waiting for the settle render.
        public static void Render()
        {
            Transform root = UiMannequin.Root;
            // With no root nothing is rendered, and the version stays behind, so the next Tick
            // tries again.
            if (root == null) return;
            if (_camera == null) Create();

            // Framed on the chest, from in front of the figure and slightly to its right, with the
            // light above and to the right of the camera.
            Vector3 chest = root.position + Vector3.up * 1.62f;
            _camera.transform.position = chest
                + root.forward * 0.85f
                + root.right * 0.18f
                + Vector3.up * 0.04f;
            _camera.transform.LookAt(chest);

            _light.transform.position = _camera.transform.position + Vector3.up * 0.6f + root.right * 0.4f;
            _light.transform.LookAt(chest);

            // The Texture getter may have replaced the texture since the camera was set up.
            if (_camera.targetTexture != Texture) _camera.targetTexture = Texture;
            // The camera draws, and the light lights, only the mannequin's layer, so the rest of
            // the world stays out of the portrait.
            _camera.cullingMask = 1 << UiMannequin.Layer;
            _light.cullingMask = 1 << UiMannequin.Layer;
            // The light is on only for this one render call.
            _light.enabled = true;
            _camera.Render();
            _light.enabled = false;
            Renders++;
            _renderedVersion = UiMannequin.Version;
        }

        static void Create()
        {
            var go = new GameObject("ValheimMMO_PortraitCamera");
            // Survives scene loads, so the camera and light are created once.
            Object.DontDestroyOnLoad(go);
            _camera = go.AddComponent<Camera>();
            // Disabled so Unity never renders it by itself; only Render() draws.
            _camera.enabled = false;
            // A flat dark warm background, so the alpha is solid everywhere.
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.12f, 0.10f, 0.09f, 1f);
            _camera.fieldOfView = 28f;
            _camera.nearClipPlane = 0.05f;
            // The camera sits about 0.87 from the chest, well inside the 5 unit far plane.
            _camera.farClipPlane = 5f;
            _camera.targetTexture = Texture;

            var lightGo = new GameObject("ValheimMMO_PortraitLight");
            lightGo.transform.SetParent(go.transform, false);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Spot;
            _light.range = 4f;
            _light.spotAngle = 60f;
            _light.intensity = 2f;
            _light.color = new Color(1.0f, 0.92f, 0.82f);
            _light.enabled = false;
        }
    }
}
