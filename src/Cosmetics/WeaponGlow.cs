using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Cosmetics
{
    /// <summary>
    /// Weapon &amp; item glow setting.
    ///
    /// Swords that shine, axes that glow blue, enchanted armour that gives off light.
    /// People like them, and people running four models with effects and two lights
    /// for every player do not, this being multiplayer:
    ///
    ///   WeaponGlow = Full | Reduced | Off
    ///
    /// Reduced keeps the shine but scales down the lights, glowing particles and
    /// emissive materials; Full is the default.
    ///
    /// GlowMemo remembers what each item had and then writes it on equip and
    /// whenever the setting changes, and since it only ever scales down from the
    /// memory it can be applied repeatedly without the glow slowly sinking off.
    /// </summary>
    [HarmonyPatch]
    public static class WeaponGlow
    {
        public enum Level
        {
            Full,
            Reduced,
            Off
        }

        public const float ReducedFactor = 0.3f;

        static ConfigEntry<Level> _level;

        /// <summary>
        /// Before Bind the setting reads as Full.
        /// </summary>
        public static Level Current => _level?.Value ?? Level.Full;

        public static float Factor => Current switch
        {
            Level.Off => 0f,
            Level.Reduced => ReducedFactor,
            _ => 1f
        };

        public static string Label => Current.ToString();

        public static void Bind(ConfigFile config)
        {
            _level = config.Bind("Visuals", "WeaponGlow", Level.Full,
                "How much equipped weapons and items glow (lights, glowing particles and materials): "
                + "Full, Reduced or Off. Only on this computer.");

            _level.SettingChanged += (s, e) => ApplyAll();
        }

        /// <summary>Full -> Reduced -> Off -> Full.</summary>
        public static void Cycle()
        {
            // Changing Value raises SettingChanged, which reapplies every item; before Bind these
            // calls do nothing.
            if (_level != null)
                _level.Value = (Level)(((int)Current + 1) % 3);
        }

        public static void Set(Level level)
        {
            if (_level != null)
                _level.Value = level;
        }

        /// <summary>Every equipped item comes through here, so nothing escapes.</summary>
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
        [HarmonyPostfix]
        static void Attached(GameObject __result, int itemHash)
        {
            // A null result means no model was attached, so there is nothing to track.
            if (__result == null)
                return;

            try
            {
                Track(__result, ObjectDB.instance?.GetItemPrefab(itemHash)?.name);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so equipping carries on.
                Plugin.Log.LogWarning($"Weapon glow: {ex.Message}");
            }
        }

        public static void Track(GameObject model, string item = null)
        {
            var m = model.GetComponent<GlowMemo>();
            // A model that already has a memo keeps its first capture, so a later equip never
            // records an already dimmed glow as the original.
            if (m == null)
            {
                m = model.AddComponent<GlowMemo>();
                // Without a known prefab name the model's own name is used.
                m.Item = item ?? model.name;
                m.Capture();
            }
            // Capture must run before the first Apply, since Apply only ever scales from what was
            // captured.
            m.Apply(Factor);
        }

        public static int ApplyAll()
        {
            float f = Factor;
            int n = 0;
            // Works on a copy so that memos added or destroyed during the loop cannot change the
            // set being enumerated. Destroyed memos compare equal to null and are skipped; the
            // count covers only those applied.
            foreach (var m in GlowMemo.Live.ToList())
            {
                if (m == null)
                    continue;
                m.Apply(f);
                n++;
            }
            return n;
        }

        public static object State()
        {
            float f = Factor;
            return new
            {
                setting = Current.ToString(),
                factor = f,
                items = (from m in GlowMemo.Live
                         where m != null
                         select new
                         {
                             item = m.Item,
                             holder = m.GetComponentInParent<Character>()?.GetHoverName()
                                      ?? m.transform.root.name,
                             lights = m.LightCount,
                             particles = m.ParticleCount,
                             emissive = m.EmissiveCount,
                             applied = m.Applied,
                             lightIntensity = m.LightIntensityNow()
                         }).ToArray()
            };
        }
    }

    /// <summary>
    /// Remembers what an item's glow was, and rewrites it at what the setting says.
    ///
    /// Scaling multiplicatively from whatever the object is right now would sink it
    /// toward darkness (0.25 -> 0.075 -> 0.02 ...) if anything anywhere touches the
    /// item again, so the memo holds the original and Apply is derived from that.
    /// </summary>
    public class GlowMemo : MonoBehaviour
    {
        public static readonly HashSet<GlowMemo> Live = new HashSet<GlowMemo>();

        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        // LightFlicker drives the light's intensity from its private m_baseIntensity,
        // so an intensity set directly on the Light would be overwritten; the base is
        // scaled along with it.
        static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBase =
            AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");

        Light[] _lights;
        float[] _intensity;
        LightFlicker[] _flicker;
        float[] _flickerBase;

        ParticleSystem[] _systems;
        ParticleSystem.MinMaxGradient[] _color;
        bool[] _byAlpha;
        float[] _rate;
        bool[] _emitting;
        float[] _particleLights;

        Renderer[] _renderers;
        int[] _slot;
        Color[] _emission;

        public string Item;

        public float Applied { get; private set; } = 1f;

        public int LightCount => _lights?.Length ?? 0;
        public int ParticleCount => _systems?.Length ?? 0;
        public int EmissiveCount => _emission?.Length ?? 0;

        void OnEnable() { Live.Add(this); }
        void OnDestroy() { Live.Remove(this); }

        public float LightIntensityNow() =>
            _lights == null ? 0f : _lights.Where(l => l != null).Sum(l => l.intensity);

        public void Capture()
        {
            // OnEnable does not run for a component added to an inactive model, so the memo
            // registers itself here too; the HashSet ignores the second add.
            Live.Add(this);

            _lights = GetComponentsInChildren<Light>(true);
            _intensity = _lights.Select(l => l.intensity).ToArray();
            _flicker = _lights.Select(l => l.GetComponent<LightFlicker>()).ToArray();
            _flickerBase = _flicker.Select(fl => fl != null ? FlickerBase(fl) : 0f).ToArray();

            _systems = GetComponentsInChildren<ParticleSystem>(true);
            _color = new ParticleSystem.MinMaxGradient[_systems.Length];
            _byAlpha = new bool[_systems.Length];
            _rate = new float[_systems.Length];
            _emitting = new bool[_systems.Length];
            _particleLights = new float[_systems.Length];
            for (int i = 0; i < _systems.Length; i++)
            {
                var main = _systems[i].main;
                var emission = _systems[i].emission;

                _color[i] = main.startColor;
                _byAlpha[i] = main.startColor.mode == ParticleSystemGradientMode.Color
                              || main.startColor.mode == ParticleSystemGradientMode.TwoColors;
                _rate[i] = emission.rateOverTimeMultiplier;
                _emitting[i] = emission.enabled;
                _particleLights[i] = _systems[i].lights.intensityMultiplier;
            }

            var renderers = new List<Renderer>();
            var slots = new List<int>();
            var emission_ = new List<Color>();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle colour is handled through startColor above.
                if (r is ParticleSystemRenderer)
                    continue;

                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    if (mat == null || !mat.HasProperty(EmissionId))
                        continue;

                    var c = mat.GetColor(EmissionId);
                    // Near-black emission counts as not glowing and is left alone.
                    if (c.maxColorComponent <= 0.001f)
                        continue;

                    renderers.Add(r);
                    slots.Add(i);
                    emission_.Add(c);
                }
            }

            _renderers = renderers.ToArray();
            _slot = slots.ToArray();
            _emission = emission_.ToArray();
        }

        /// <summary>Rewrites everything from the memory at factor, cleared at 1.</summary>
        public void Apply(float f)
        {
            if (_lights == null)
                return;

            // Applied starts at 1, so a fresh memo at Full writes nothing: the captured values
            // already are the full glow. Reapplying the same factor is also skipped.
            if (Mathf.Approximately(f, Applied))
                return;

            Applied = f;

            for (int i = 0; i < _lights.Length; i++)
            {
                var l = _lights[i];
                if (l == null)
                    continue;

                // The flicker base is scaled as well, so flickering keeps the dimmed level. A base
                // of 2.0 at Reduced becomes 0.6.
                if (_flicker[i] != null)
                    FlickerBase(_flicker[i]) = _flickerBase[i] * f;

                l.intensity = _intensity[i] * f;
            }

            for (int i = 0; i < _systems.Length; i++)
            {
                var ps = _systems[i];
                if (ps == null)
                    continue;

                var main = ps.main;
                var emission = ps.emission;

                // Off stops emission and removes this system's live particles at once; child
                // systems are their own entries.
                if (f <= 0f)
                {
                    emission.enabled = false;
                    ps.Clear(false);
                }
                else
                {
                    // Restores the captured emitting state after Off, so a system that was never
                    // emitting stays off.
                    emission.enabled = _emitting[i];

                    // Lights spawned by the particles are what light the area around
                    // an item; they are scaled with the factor.
                    var lights = ps.lights;
                    lights.intensityMultiplier = _particleLights[i] * f;

                    // Single-colour and two-colour start colours are faded by alpha, with the rate
                    // left at its original value. Gradient modes are not faded, so their rate is
                    // scaled instead: 20 per second at Reduced becomes 6.
                    if (_byAlpha[i])
                    {
                        // Fainter rather than chunkier: thinning the same glow in and
                        // out visibly shimmers, fading it holds one steady level.
                        main.startColor = Faded(_color[i], f);
                        emission.rateOverTimeMultiplier = _rate[i];
                    }
                    else
                    {
                        main.startColor = _color[i];
                        emission.rateOverTimeMultiplier = _rate[i] * f;
                    }
                }
            }

            var block = new MaterialPropertyBlock();
            for (int i = 0; i < _renderers.Length; i++)
            {
                var r = _renderers[i];
                if (r == null)
                    continue;

                r.GetPropertyBlock(block, _slot[i]);
                // At full the block is emptied, so the shared material's own emission shows again.
                // The shared materials themselves are only ever read.
                if (Mathf.Approximately(f, 1f))
                    block.Clear();
                else
                    block.SetColor(EmissionId, _emission[i] * f);
                r.SetPropertyBlock(block, _slot[i]);
            }
        }

        static ParticleSystem.MinMaxGradient Faded(ParticleSystem.MinMaxGradient g, float f)
        {
            if (g.mode == ParticleSystemGradientMode.TwoColors)
            {
                var a = g.colorMin; var b = g.colorMax;
                a.a *= f; b.a *= f;
                return new ParticleSystem.MinMaxGradient(a, b);
            }

            var c = g.color;
            // Alpha 0.8 at Reduced becomes 0.24.
            c.a *= f;
            return new ParticleSystem.MinMaxGradient(c);
        }
    }
}
