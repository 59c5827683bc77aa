using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.QuickWins
{
    /// <summary>
    /// Graphics controls the game's menu does not give, client-side and applied live from
    /// the in-game settings window. VANILLA_BASE: Valheim's CameraEffects owns ambient
    /// occlusion and screen-space reflections, ClutterSystem owns grass distance and density,
    /// the shadow settings live on QualitySettings. Every value here is a multiplier of or a
    /// replacement for what Valheim's own settings menu produced, and 0 / the default means
    /// "leave the game alone" - so nobody who never touches these sees a thing.
    ///
    /// The shadow distance is set again after every settings re-apply (Valheim's own
    /// distances go to 150); LOD bias is the game's own "mesh detail / distance" knob.
    /// </summary>
    [HarmonyPatch]
    public static class GraphicsPlus
    {
        /// <summary>
        /// Each knob's 0 (density's 1) is the "leave the game alone" value; the labels and hooks
        /// below treat it that way.
        /// </summary>
        public static ConfigEntry<float> ShadowDistance, LodBias, GrassDistance, GrassDensity;
        public static ConfigEntry<int> Ssao;        // 0 leave the game, 1 off, 2 low, 3 medium, 4 high, 5 very high
        public static ConfigEntry<bool> Reflections;
        /// <summary>Resolution scale, percent of the screen height. 100 leaves the game alone;
        /// lower renders the 3D world at that fraction and stretches it up - the HUD stays sharp.</summary>
        public static ConfigEntry<int> RenderScale;

        /// <summary>The cascade splits in the game's own hands as we found them, kept once.</summary>
        private static bool _splitsKept;
        /// <summary>
        /// Whether the reflections were on when the game first built its effect chain; with ours
        /// off, this is what they go back to.
        /// </summary>
        private static bool _ssrKept;
        private static bool _ssrOriginal;

        /// <summary>
        /// The game's UpscaledFrameBuffer keeps two static fields: the auto-target switch and
        /// the fixed vertical target resolution. Both are reached by reflection.
        /// </summary>
        private static readonly System.Type _upscaler = AccessTools.TypeByName("UpscaledFrameBuffer");
        /// <summary>
        /// Null when the game has no UpscaledFrameBuffer type; UpscalerAvailable then stays false.
        /// </summary>
        private static readonly FieldInfo _fTargetVert = _upscaler == null ? null
            : AccessTools.Field(_upscaler, "m_targetResolutionVertical");
        private static readonly FieldInfo _fAutoTarget = _upscaler == null ? null
            : AccessTools.Field(_upscaler, "m_autoTargetResolution");

        /// <summary>The game's own re-apply of its graphics settings to the running session.</summary>
        private static readonly MethodInfo ReapplyVanilla = AccessTools.Method(
            typeof(GraphicsSettingsManager), "ApplyGraphicsSettingsToCurrentSession");
        /// <summary>Both upscaler fields were found; otherwise the render scale leaves the game alone.</summary>
        private static bool UpscalerAvailable => _fTargetVert != null && _fAutoTarget != null;

        private static UnityEngine.Vector3 _split4 = new UnityEngine.Vector3(0.067f, 0.2f, 0.467f);
        private static float _split2 = 0.33f;

        private static readonly AccessTools.FieldRef<CameraEffects, AmplifyOcclusionEffect> Occlusion =
            AccessTools.FieldRefAccess<CameraEffects, AmplifyOcclusionEffect>("m_amplifyOcclusion");
        private static readonly FieldInfo PostBehaviour =
            AccessTools.Field(typeof(CameraEffects), "m_postProcessing");

        public static void Bind(ConfigFile config)
        {
            ShadowDistance = config.Bind("Graphics", "ShadowDistance", 0f,
                "Shadow distance in metres (Valheim's own goes to 150); 0 = leave Valheim's setting");
            LodBias = config.Bind("Graphics", "LodBias", 0f,
                "LOD bias (higher keeps detailed models farther away; Valheim's own goes to 5); 0 = leave Valheim's setting");
            Ssao = config.Bind("Graphics", "AmbientOcclusion", 0,
                "Ambient occlusion: 0 = Valheim's setting, 1 off, 2 low, 3 medium, 4 high, 5 very high");
            Reflections = config.Bind("Graphics", "ScreenSpaceReflections", false,
                "Screen-space reflections (only when the camera renders deferred; Valheim's does not)");
            GrassDistance = config.Bind("Graphics", "GrassDistance", 0f,
                "Grass distance in metres (Valheim's is 40); 0 = leave Valheim's setting");
            GrassDensity = config.Bind("Graphics", "GrassDensity", 1f,
                "Grass density as a factor of Valheim's (1 = Valheim's)");
            RenderScale = config.Bind("Graphics", "RenderScale", 100,
                "Render scale in percent of the screen height (100 = Valheim's setting; lower draws smaller and stretches the picture). Only while Valheim's 3D resolution is at native");
        }

        /// <summary>
        /// Each cycle stores the next step and re-applies at once, so the saved value and the
        /// picture change together.
        /// </summary>
        public static void CycleShadow() { ShadowDistance.Value = Next(ShadowSteps, ShadowDistance.Value); Apply(); }
        public static void CycleLod() { LodBias.Value = Next(LodSteps, LodBias.Value); Apply(); }
        public static void CycleSsao() { Ssao.Value = Next(SsaoSteps, Ssao.Value); Apply(); }
        public static void ToggleReflections() { Reflections.Value = !Reflections.Value; Apply(); }
        public static void CycleGrassDistance() { GrassDistance.Value = Next(GrassDistanceSteps, GrassDistance.Value); Apply(); }
        public static void CycleGrassDensity() { GrassDensity.Value = Next(GrassDensitySteps, GrassDensity.Value); Apply(); }
        public static void CycleScale() { RenderScale.Value = Next(ScaleSteps, RenderScale.Value); Apply(); }

        /// <summary>
        /// The first entry of each list is the "game's" value, so cycling past the last step
        /// returns to the game's setting.
        /// </summary>
        public static readonly float[] ShadowSteps = { 0f, 200f, 250f, 300f };
        public static readonly float[] LodSteps = { 0f, 3f, 4f, 6f, 8f };
        public static readonly float[] GrassDistanceSteps = { 0f, 60f, 80f, 100f };
        public static readonly float[] GrassDensitySteps = { 1f, 0.5f, 0.75f, 1.5f, 2f };
        public static readonly int[] SsaoSteps = { 0, 1, 2, 3, 4, 5 };
        public static readonly string[] SsaoNames = { "Game's", "Off", "Low", "Medium", "High", "Very high" };
        public static readonly int[] ScaleSteps = { 100, 90, 80, 70, 60, 50 };

        /// <summary>
        /// Snaps the current value to its nearest step and returns the step after it. Example:
        /// shadow 220 is nearest 200, so it becomes 250. On a tie the earlier step wins.
        /// </summary>
        private static T Next<T>(T[] steps, T current) where T : System.IComparable<T>
        {
            int at = 0; float best = float.MaxValue;
            for (int i = 0; i < steps.Length; i++)
            {
                float d = Mathf.Abs(Convert.ToSingle(steps[i]) - Convert.ToSingle(current));
                if (d < best) { best = d; at = i; }
            }
            // Wraps around: shadow 300 goes back to 0, the game's own.
            return steps[(at + 1) % steps.Length];
        }

        public static string ShadowLabel => ShadowDistance.Value <= 0f ? "Game's" : ShadowDistance.Value.ToString("0") + " m";
        public static string LodLabel => LodBias.Value <= 0f ? "Game's" : LodBias.Value.ToString("0.#");
        public static string SsaoLabel => SsaoNames[Mathf.Clamp(Ssao.Value, 0, SsaoNames.Length - 1)];
        public static string GrassDistanceLabel => GrassDistance.Value <= 0f ? "Game's" : GrassDistance.Value.ToString("0") + " m";
        public static string GrassDensityLabel => Mathf.Approximately(GrassDensity.Value, 1f) ? "Game's" : GrassDensity.Value.ToString("0.##") + "x";
        /// <summary>
        /// Anything from 100 up shows as the game's, matching the render-scale hook, which does
        /// nothing from 100 up.
        /// </summary>
        public static string ScaleLabel => RenderScale.Value < 100 ? RenderScale.Value.ToString() + " %" : "Game's";
        public static string Signature()
        {
            // One string over every knob, so any change alters it. Entries not yet bound format as
            // empty.
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", ShadowDistance?.Value, LodBias?.Value,
                Ssao?.Value, Reflections?.Value, GrassDistance?.Value, GrassDensity?.Value, RenderScale?.Value);
        }

        /// <summary>The screen-space reflections component exists on every camera, but Unity only
        /// renders it from a deferred camera - elsewhere the toggle would promise a thing nobody sees.</summary>
        public static bool ReflectionsAvailable
        {
            get
            {
                try
                {
                    // Any failure in the lookup counts as "not available" rather than reaching the
                    // caller.
                    Camera cam = Utils.GetMainCamera();
                    return cam != null && cam.actualRenderingPath == RenderingPath.DeferredShading && SsrModel() != null;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>Applies the current settings now through the game's own re-apply.</summary>
        public static void Apply()
        {
            // Through the game's own apply: everything else the renderer derives from the
            // graphics settings is kept consistent with what we set.
            try { if (GraphicsSettingsManager.Instance != null && ReapplyVanilla != null) ReapplyVanilla.Invoke(GraphicsSettingsManager.Instance, null); }
            catch (Exception e) { ClientPerf.Fail("Graphics", e); }
        }

        /// <summary>The game's own re-apply restores the cascade splits and the distance we may
        /// have changed, whenever the player saves something in the settings; ours go back.</summary>
        [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyQualitySettings")]
        [HarmonyPostfix]
        private static void ApplyQualitySettings_Postfix()
        {
            // Nothing on a headless process, or once "Graphics" has been passed to
            // ClientPerf.Fail. Every hook here has the same guard.
            if (Headless.Is || ClientPerf.IsBroken("Graphics")) return;
            try
            {
                // Captured only on the first call, so the splits we scale are never our own scaled
                // ones.
                if (!_splitsKept)
                {
                    _splitsKept = true;
                    _split4 = QualitySettings.shadowCascade4Split;
                    _split2 = QualitySettings.shadowCascade2Split;
                }

                // Restore the splits as first found, then let our distance through and
                // rescale the cut-offs to it.
                QualitySettings.shadowCascade4Split = _split4;
                // Put back on every re-apply. Otherwise a split scaled for a longer distance would
                // stay after the distance goes back to the game's.
                QualitySettings.shadowCascade2Split = _split2;

                float want = ShadowDistance.Value, game = QualitySettings.shadowDistance;
                // Ours only ever lengthens the game's distance. At 1 m or less there is nothing to
                // scale against, so the game's value stands.
                if (want > game && game > 1f)
                {
                    // Keeps each cascade boundary at the same metres. Example: game 150, want 300,
                    // scale 0.5, so the split 0.2 becomes 0.1, still 30 m.
                    float scale = game / want;
                    // Any other cascade count keeps the restored splits unscaled.
                    if (QualitySettings.shadowCascades == 4) QualitySettings.shadowCascade4Split = _split4 * scale;
                    else if (QualitySettings.shadowCascades == 2) QualitySettings.shadowCascade2Split = _split2 * scale;
                    QualitySettings.shadowDistance = want;
                }

                // 0 or below leaves the game's LOD bias as set.
                if (LodBias.Value > 0f) QualitySettings.lodBias = LodBias.Value;
            }
            catch (Exception e) { ClientPerf.Fail("Graphics", e); }
        }

        private static object SsrModel()
        {
            if (CameraEffects.instance == null || PostBehaviour == null) return null;
            object post = PostBehaviour.GetValue(CameraEffects.instance);
            object profile = post?.GetType().GetProperty("profile")?.GetValue(post, null);
            return profile?.GetType().GetField("screenSpaceReflection")?.GetValue(profile);
        }

        /// <summary>The AO effect and the reflections component are applied every time the game
        /// builds its effect chain, so our value goes on top at exactly that point.</summary>
        [HarmonyPatch(typeof(CameraEffects), "ApplySettings")]
        [HarmonyPostfix]
        private static void CameraEffects_ApplySettings(CameraEffects __instance)
        {
            if (Headless.Is || ClientPerf.IsBroken("Graphics")) return;
            try
            {
                // Ssao: 0 = the game's own (untouched), 1 = off, 2+ the effect's sample count.
                AmplifyOcclusionEffect occ = Occlusion(__instance);
                // 0 leaves the effect alone. 1 turns it off. 2 to 5 map to sample levels 0 to 3,
                // so medium (3) gives level 1. Low and medium also downsample.
                int level = Ssao.Value;
                if (occ != null && level > 0)
                {
                    occ.enabled = level > 1;
                    if (level > 1)
                    {
                        occ.SampleCount = (AmplifyOcclusion.SampleCountLevel)Mathf.Clamp(level - 2, 0, 3);
                        occ.Downsample = level <= 3;
                    }
                }

                // Reflections: turned on only where Unity renders them (deferred cameras).
                // Elsewhere Valheim's own setting is kept.
                object ssr = SsrModel();
                if (ssr != null)
                {
                    PropertyInfo en = ssr.GetType().GetProperty("enabled");
                    if (en != null)
                    {
                        // Read once, at the first build where the component is reachable.
                        if (!_ssrKept) { _ssrKept = true; _ssrOriginal = (bool)en.GetValue(ssr, null); }

                        bool want = Reflections.Value && ReflectionsAvailable;
                        // Written only to turn reflections on, or to put the game's state back
                        // after we changed it. When neither applies, the game's own value is never
                        // touched.
                        if (want || (bool)en.GetValue(ssr, null) != _ssrOriginal)
                            en.SetValue(ssr, want || _ssrOriginal, null);
                    }
                }
            }
            catch (Exception e) { ClientPerf.Fail("Graphics", e); }
        }

        /// <summary>After the game has decided on native: render the 3D world at our
        /// percentage of the screen height, with the auto-scaler off.</summary>
        [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyTargetResolutionSetting")]
        [HarmonyPostfix]
        private static void ApplyTargetResolution_Postfix()
        {
            // Only below 100 and only once bound. From 100 up the game's target resolution is left
            // as the game set it.
            if (Headless.Is || RenderScale == null || RenderScale.Value >= 100
                || ClientPerf.IsBroken("Graphics")) return;
            if (!UpscalerAvailable) return;            // the game moved its fields: leave the game be
            if ((uint)_fTargetVert.GetValue(null) != uint.MaxValue) return;   // the game asked for an upscale

            // The auto-target switch goes off before the fixed target is written.
            _fAutoTarget.SetValue(null, false);
            // Example: a 1080 screen at 70% gives 756 rows. The floor is 240, so 50% of a 400-row
            // screen still gives 240.
            _fTargetVert.SetValue(null, (uint)Mathf.Max(240, Mathf.RoundToInt(Screen.height * RenderScale.Value / 100f)));
        }

        /// <summary>Grass distance and density go onto the game's ClutterSystem. The values it
        /// had are kept per instance, and ClearAll rebuilds the grass with the new amount;
        /// nothing is done again until the settings change.</summary>
        private static ClutterSystem _clutter;
        private static float _vanillaDistance, _vanillaAmount, _setDistance, _setAmount;
        public static void Tick()
        {
            if (Headless.Is || GrassDistance == null || ClientPerf.IsBroken("Graphics")) return;
            ClutterSystem cl = ClutterSystem.instance;
            if (cl == null) { _clutter = null; return; }      // no clutter system (menu scenes)

            // A new ClutterSystem (a new scene) has its own values, so they are read again. The
            // old ones would belong to a gone instance.
            if (cl != _clutter)
            {
                _clutter = cl;
                _vanillaDistance = cl.m_distance;
                _vanillaAmount = cl.m_amountScale;
                _setDistance = cl.m_distance;
                _setAmount = cl.m_amountScale;
            }
            else
            {
                // A value that differs from what was last written here was set by the game itself,
                // so it becomes the game's own.
                if (!Mathf.Approximately(cl.m_distance, _setDistance)) _vanillaDistance = cl.m_distance;
                if (!Mathf.Approximately(cl.m_amountScale, _setAmount)) _vanillaAmount = cl.m_amountScale;
            }

            // Density scales the game's amount. Example: amount 1 at 0.5 gives 0.5, and 1 keeps
            // it.
            float wantDistance = GrassDistance.Value > 0f ? GrassDistance.Value : _vanillaDistance;
            float wantAmount = _vanillaAmount * GrassDensity.Value;
            // Already at the wanted values: no rebuild. ClearAll runs only when something changed.
            if (Mathf.Approximately(cl.m_distance, wantDistance) && Mathf.Approximately(cl.m_amountScale, wantAmount))
                return;

            cl.m_distance = wantDistance;
            cl.m_amountScale = wantAmount;
            _setDistance = cl.m_distance;
            _setAmount = cl.m_amountScale;
            cl.ClearAll();    // rebuild the grass
        }

        /// <summary>Diagnostic and orchestrator view: what Unity and the game hold, and what
        /// the settings ask for.</summary>
        public static object State()
        {
            float shadowNow = QualitySettings.shadowDistance;
            int cascades = QualitySettings.shadowCascades;
            string split = QualitySettings.shadowCascade4Split.ToString();
            float lodBias = QualitySettings.lodBias;
            int? ssao = Ssao?.Value;
            bool? refl = Reflections?.Value;
            bool reflOk = ReflectionsAvailable;
            float? distance = ClutterSystem.instance?.m_distance;
            float? amount = ClutterSystem.instance?.m_amountScale;
            int? scale = RenderScale?.Value;
            // uint.MaxValue here is the value the render-scale hook treats as the game asking for
            // native.
            uint? target = UpscalerAvailable ? (uint)_fTargetVert.GetValue(null) : (uint?)null;
            return new {
                shadow = shadowNow, cascades, shadowCascade4Split = split, lodBias,
                ssao, reflections = refl, reflectionsAvailable = reflOk,
                grassDistance = distance, grassDensity = amount, scale, targetResolution = target,
                screenHeight = Screen.height,
                wanted = new { shadow = ShadowDistance?.Value, lod = LodBias?.Value, grass = GrassDistance?.Value,
                    density = GrassDensity?.Value }
            };
        }

        /// <summary>Diagnostic and the orchestrator: set a graphics knob by name.</summary>
        public static bool Set(string name, float value)
        {
            // A null name counts as unknown and returns false.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "shadow": ShadowDistance.Value = value; break;
                case "lod": LodBias.Value = value; break;
                // Truncated: 2.9 becomes 2, low.
                case "ssao": Ssao.Value = (int)value; break;
                case "reflections": Reflections.Value = value > 0f; break;
                case "grassdistance": GrassDistance.Value = value; break;
                case "grassdensity": GrassDensity.Value = value; break;
                case "scale": RenderScale.Value = (int)value; break;
                // An unknown name changes nothing and skips the re-apply.
                default: return false;
            }
            Apply();
            return true;
        }
    }
}
