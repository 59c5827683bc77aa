/*
 * Builds hidden particle-effect templates for a WandElement at a given level, in a hand-weapon or
 * caster form, and caches them by a string key. Template makes a root under one inactive holder
 * that survives scene loads. It adds one ParticleSystem child per layer from LayersOf, coloured by
 * PaletteOf and scaled by a level multiplier. Hand-weapon templates also get a copy of a looping
 * particle system taken from a vanilla item prefab. All generated layers share the one material
 * from SoftMaterial, which copies a material found on the same prefabs and swaps in a generated
 * radial-dot texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;

namespace ValheimMMO.Cosmetics
{
    public static class Fx
    {
        /// <summary>
        /// Inactive parent for every template and vanilla prototype, so nothing under it simulates
        /// while parented there; created on the first uncached Template call, before AddVanilla
        /// reads it.
        /// </summary>
        static GameObject _holder;
        static Material _soft;
        /// <summary>
        /// Item prefab names per element, searched in order for a usable particle system;
        /// SoftMaterial walks every list, AddVanilla only the element's own.
        /// </summary>
        static readonly Dictionary<WandElement, string[]> Sources = new Dictionary<WandElement, string[]>
        {
            { WandElement.Fire,      new[] { "Torch", "SwordIronFire", "StaffFireball" } },
            { WandElement.Frost,     new[] { "MaceSilver", "StaffIceShards" } },
            { WandElement.Lightning, new[] { "AtgeirHimminafl", "StaffLightning" } },
            { WandElement.Poison,    new[] { "BowDraugrFang", "StaffGreenRoots" } },
            { WandElement.Spirit,    new[] { "StaffSkeleton" } },
        };
        static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// A stored null does not stop the search: AddVanilla looks again on the next call for that
        /// element.
        /// </summary>
        static readonly Dictionary<WandElement, GameObject> Vanilla = new Dictionary<WandElement, GameObject>();

        /// <summary>
        /// A and B are the two ends of each layer's random start colour.
        /// </summary>
        public struct Palette { public Color A, B, Glow; public float GlowStrength; }

        /// <summary>
        /// Any element without its own case, Frost included, gets the default palette.
        /// </summary>
        public static Palette PaletteOf(WandElement e)
        {
            switch (e)
            {
                case WandElement.Fire:      return new Palette { A = Hex("#ffb347"), B = Hex("#ff5a1f"), Glow = new Color(1f, 0.38f, 0.08f), GlowStrength = 0.55f };
                case WandElement.Lightning: return new Palette { A = Hex("#ffffff"), B = Hex("#9fc8ff"), Glow = new Color(0.55f, 0.75f, 1f), GlowStrength = 0.7f };
                case WandElement.Poison:    return new Palette { A = Hex("#9fe050"), B = Hex("#4f9a22"), Glow = new Color(0.3f, 0.8f, 0.12f), GlowStrength = 0.45f };
                case WandElement.Spirit:    return new Palette { A = Hex("#e4fbff"), B = Hex("#a8dcff"), Glow = new Color(0.6f, 0.85f, 1f), GlowStrength = 0.4f };
                default:                    return new Palette { A = Hex("#bfe9ff"), B = Hex("#7fd4ff"), Glow = new Color(0.35f, 0.65f, 1f), GlowStrength = 0.5f };
            }
        }

        static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out Color c); return c; }

        // Hidden, DontDestroyOnLoad template GameObject (never built on the headless server: the
        // enchant fx is client-rendered). The particle templates simulate in world space.
        //   caster: true for the wand projectile (scaled down, fewer layers).
        public static GameObject Template(WandElement e, int level, bool caster)
        {
            // The enum name, the level and an optional "c" form the key, so Fire level 2 for a
            // caster becomes "Fire:2c" and is cached apart from the hand-weapon "Fire:2".
            string key = e + ":" + level + (caster ? "c" : "");
            // Unity's overloaded null check treats a destroyed template as null, so it is rebuilt
            // instead of returned.
            if (Templates.TryGetValue(key, out GameObject cached) && cached != null) return cached;
            if (Headless.Is) return null;   // no fx on the headless server
            if (_holder == null)
            {
                _holder = new GameObject("MMO_EnchantFxTemplates");
                UnityEngine.Object.DontDestroyOnLoad(_holder);
                _holder.SetActive(false);
            }
            var root = new GameObject("tpl_" + key);
            root.transform.SetParent(_holder.transform, false);

            // Level 2 gives 1.0, level 1 gives 0.6 and any other level, 0 or 3 included, gives
            // 1.5; a caster then halves it, so level 2 for a caster is 0.5.
            float mul = level == 2 ? 1.0f : (level == 1 ? 0.6f : 1.5f);
            if (caster) mul *= 0.5f;
            var pal = PaletteOf(e);
            foreach (var layer in LayersOf(e))
            {
                // With these filters a Fire caster keeps only embers, Lightning only pops, Poison
                // only vapour, Spirit only wisps and the default element only mist.
                if (caster && !layer.Soft) continue;   // casters use soft particles only, no heavy cost
                // Casters also scale every layer's alpha by 0.6.
                Add(root.transform, layer, pal, mul, caster ? 0.6f : 1f);
            }
            if (!caster) AddVanilla(root.transform, e, pal, mul);   // hand weapons also wear a vanilla effect

            // Stored even when no layer was added, so a later call returns the same root.
            Templates[key] = root;
            return root;
        }

        /// <summary>
        /// Per-layer settings read by Add: Rate is particles per second before the level
        /// multiplier, a negative Gravity makes particles rise, and Bright gives both start colours
        /// palette A.
        /// </summary>
        class Layer
        {
            public string Name;
            public float Rate = 5f, LifeMin = 1f, LifeMax = 1.5f, SpeedMin, SpeedMax, SizeMin = 0.05f, SizeMax = 0.08f;
            public float Gravity, Noise, Alpha = 0.5f, StretchLength;
            public bool Bright, Soft, Shrink;
            public Color? Colour;
        }

        /// <summary>
        /// Returns fresh arrays on every call; Soft marks the layers a caster keeps.
        /// </summary>
        static Layer[] LayersOf(WandElement e)
        {
            switch (e)
            {
                case WandElement.Fire: return new[]
                {
                    new Layer { Name = "flames", Rate = 7, LifeMin = .35f, LifeMax = .6f, SpeedMin = .02f, SpeedMax = .1f, SizeMin = .07f, SizeMax = .12f, Gravity = -.25f, Alpha = .55f, Shrink = true },
                    new Layer { Name = "sparks", Rate = 3.5f, LifeMin = .5f, LifeMax = 1f, SpeedMin = .1f, SpeedMax = .4f, SizeMin = .012f, SizeMax = .02f, Gravity = .1f, Alpha = 1f, Bright = true },
                    new Layer { Name = "embers", Rate = 2, LifeMin = 1f, LifeMax = 1.6f, SpeedMin = .02f, SpeedMax = .06f, SizeMin = .02f, SizeMax = .03f, Gravity = -.05f, Noise = .15f, Alpha = .8f, Soft = true },
                };
                case WandElement.Lightning: return new[]
                {
                    new Layer { Name = "arcs", Rate = 5, LifeMin = .08f, LifeMax = .15f, SpeedMin = 1.5f, SpeedMax = 3f, SizeMin = .012f, SizeMax = .02f, StretchLength = 4, Alpha = 1f, Bright = true },
                    new Layer { Name = "pops", Rate = 3, LifeMin = .1f, LifeMax = .2f, SizeMin = .05f, SizeMax = .09f, Alpha = .9f, Bright = true, Soft = true },
                };
                case WandElement.Poison: return new[]
                {
                    new Layer { Name = "drips", Rate = 2.5f, LifeMin = .6f, LifeMax = .9f, SizeMin = .02f, SizeMax = .035f, Gravity = 1.2f, Alpha = .9f },
                    new Layer { Name = "vapour", Rate = 3, LifeMin = 1.2f, LifeMax = 1.8f, SpeedMin = .03f, SpeedMax = .08f, SizeMin = .12f, SizeMax = .2f, Gravity = -.03f, Alpha = .15f, Soft = true },
                };
                case WandElement.Spirit: return new[]
                {
                    new Layer { Name = "wisps", Rate = 2.5f, LifeMin = 1.8f, LifeMax = 2.6f, SpeedMin = .05f, SpeedMax = .12f, SizeMin = .07f, SizeMax = .12f, Gravity = -.05f, Noise = .35f, Alpha = .35f, Soft = true },
                    new Layer { Name = "motes", Rate = 3, LifeMin = 1.2f, LifeMax = 2f, SizeMin = .015f, SizeMax = .03f, Noise = .2f, Alpha = .8f },
                };
                default: return new[]
                {
                    new Layer { Name = "mist", Rate = 4, LifeMin = 1.4f, LifeMax = 2f, SpeedMin = .02f, SpeedMax = .08f, SizeMin = .16f, SizeMax = .26f, Gravity = .04f, Alpha = .16f, Soft = true },
                    new Layer { Name = "motes", Rate = 5, LifeMin = 1.5f, LifeMax = 2.5f, SizeMin = .015f, SizeMax = .03f, Gravity = .05f, Noise = .1f, Alpha = .8f },
                    new Layer { Name = "glints", Rate = 2, LifeMin = .4f, LifeMax = .7f, SizeMin = .04f, SizeMax = .06f, Alpha = 1f, Bright = true },
                };
            }
        }

        /// <summary>
        /// Creates one child particle system that loops, plays on awake and has its lifetime,
        /// speed, size and count derived from the layer and the multiplier.
        /// </summary>
        static void Add(Transform parent, Layer l, Palette pal, float mul, float alpha)
        {
            var go = new GameObject(l.Name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Clearing first keeps the system stopped, which Unity requires before main.duration
            // can be set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 1f; main.loop = true; main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // Leaves room for 1.5 times the steady-state count, plus 4, within 6 to 40: Fire
            // flames at mul 1 give ceil(7 * 0.6 * 1.5) + 4 = 11, and mist at mul 1.5 gives ceil(4
            // * 2 * 1.5 * 1.5) + 4 = 22.
            main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(l.Rate * l.LifeMax * mul * 1.5f) + 4, 6, 40);
            main.startLifetime = new ParticleSystem.MinMaxCurve(l.LifeMin, l.LifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(l.SpeedMin, l.SpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(l.SizeMin, l.SizeMax);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(l.Gravity);
            // Above-normal levels get 15% more alpha: sparks at mul 1.5 give 1.15, clamped to 1.
            // Spirit wisps on a caster give 0.35 * 0.6 = 0.21.
            float a = Mathf.Clamp01(l.Alpha * alpha * (mul > 1f ? 1.15f : 1f));
            Color c1 = pal.A;
            // A bright layer uses one colour, so its particles do not vary between A and B.
            Color c2 = l.Bright ? pal.A : pal.B;
            c1.a = a; c2.a = a;
            main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);

            // Emission scales with the multiplier, so Fire flames at level 1 emit 7 * 0.6 = 4.2
            // per second.
            var em = ps.emission; em.enabled = true; em.rateOverTime = l.Rate * mul;
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;

            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 20% of life, holds to 60% and fades out, multiplied
            // onto the start colour's alpha.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            if (l.Shrink)
            {
                var size = ps.sizeOverLifetime; size.enabled = true;
                // Size falls linearly to 10% of its start over each particle's life.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.1f)));
            }
            if (l.Noise > 0f)
            {
                // Noise is enabled only for layers that set it, with a fixed frequency of 0.6.
                var noise = ps.noise; noise.enabled = true; noise.strength = l.Noise; noise.frequency = 0.6f;
            }

            var r = go.GetComponent<ParticleSystemRenderer>();
            // The shared material is assigned rather than copied, so every generated layer draws
            // with the same instance.
            r.sharedMaterial = SoftMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Only the lightning arcs set StretchLength, drawing each particle as a streak along
            // its velocity.
            if (l.StretchLength > 0f) { r.renderMode = ParticleSystemRenderMode.Stretch; r.lengthScale = l.StretchLength; r.velocityScale = 0.02f; }
        }

        /// <summary>
        /// Built once: it copies the first renderer material with a _MainTex found among the
        /// Sources prefabs. If ObjectDB.instance is null at that moment, the shader fallback is
        /// built instead and kept for good, since _soft is then non-null.
        /// </summary>
        static Material SoftMaterial()
        {
            if (_soft != null) return _soft;
            foreach (var names in Sources.Values)
            {
                foreach (var n in names)
                {
                    var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(n) : null;
                    var r = go != null ? go.GetComponentsInChildren<ParticleSystemRenderer>(true).FirstOrDefault(x => x.sharedMaterial != null && x.sharedMaterial.HasProperty("_MainTex")) : null;
                    if (r != null) { _soft = new Material(r.sharedMaterial); break; }
                }
                // The inner break leaves only the name loop, so this second check ends the element
                // loop too.
                if (_soft != null) break;
            }
            if (_soft == null)
                _soft = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default"));
            _soft.name = "MMO_EnchantFxSoft";
            // Whichever material was chosen, its texture is replaced by the generated dot, so the
            // copied material contributes only its shader and settings.
            _soft.mainTexture = SoftDot();
            if (_soft.HasProperty("_Color")) _soft.SetColor("_Color", Color.white);
            // Each colour is set only where the chosen shader has that property.
            if (_soft.HasProperty("_TintColor")) _soft.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return _soft;
        }

        /// <summary>
        /// The texture is white with alpha falling quadratically from the centre. Pixel (15,15)
        /// sits about 0.71 px from the centre, giving alpha of about 0.91; pixel (0,0) lies beyond
        /// the radius, where the clamp gives 0.
        /// </summary>
        static Texture2D SoftDot()
        {
            const int n = 32;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "MMO_EnchantFxDot" };
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Clamp01(Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(n / 2f, n / 2f)) / (n / 2f));
                    float a = Mathf.Pow(1f - d, 2f);   // quadratic falloff
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // No mipmaps are rebuilt, and the second argument drops the CPU-side copy, so the
            // texture can no longer be read or written from script.
            t.Apply(false, true); return t;
        }

        // A looping particle system copied from a vanilla item of the element, stripped to its particle
        // components and cached per element; each use is recoloured to the element palette, resized,
        // slowed down, and has lights, trails and sub-emitters turned off.
        static void AddVanilla(Transform parent, WandElement e, Palette pal, float mul)
        {
            // Any failure is logged and skips only the vanilla child, including an element with no
            // Sources entry, where the lookup throws; the template is still cached and returned.
            try
            {
                if (!Vanilla.TryGetValue(e, out GameObject proto) || proto == null)
                {
                    proto = null;
                    foreach (var item in Sources[e])
                    {
                        var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                        if (go == null) continue;
                        // The search takes the first child system that loops, emits over time at a
                        // positive rate and has a renderer, inactive children included.
                        var ps = go.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(x => x.main.loop && x.emission.enabled && x.emission.rateOverTimeMultiplier > 0f && x.GetComponent<ParticleSystemRenderer>() != null);
                        if (ps == null) continue;
                        // Copied under the inactive holder, so the prototype never plays by
                        // itself.
                        proto = UnityEngine.Object.Instantiate(ps.gameObject, _holder.transform, false);
                        // Everything but transforms and particle components is removed, so
                        // scripts, lights and audio on the prefab are not carried over. The list
                        // is a snapshot taken before anything is destroyed.
                        foreach (var c in proto.GetComponentsInChildren<Component>(true).ToList())
                            if (c != null && !(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer))
                                UnityEngine.Object.DestroyImmediate(c);
                        proto.name = "vanilla_" + e;
                        break;
                    }
                    Vanilla[e] = proto;
                }
                if (proto == null) return;

                // Each template gets its own copy of the prototype, so the recolouring below
                // leaves the cached prototype unchanged.
                var fx = UnityEngine.Object.Instantiate(proto, parent, false);
                fx.name = "vanilla";
                fx.transform.localPosition = Vector3.zero; fx.transform.localRotation = Quaternion.identity; fx.transform.localScale = Vector3.one;
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = ps.main;
                    // Only constant sizes can be read directly; curve modes assume 0.1. For
                    // example, a constant 0.5 reaching a Frost target of 0.12 multiplies the start
                    // size by 0.24.
                    float srcSize = main.startSize.mode == ParticleSystemCurveMode.Constant ? main.startSize.constant : (main.startSize.mode == ParticleSystemCurveMode.TwoConstants ? main.startSize.constantMax : 0.1f);
                    float targetSize = e == WandElement.Fire ? 0.1f : 0.12f;
                    if (srcSize > 0.0001f) main.startSizeMultiplier *= targetSize / srcSize;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.scalingMode = ParticleSystemScalingMode.Local;
                    // Caps the copy at 30 particles, or fewer if the source already had fewer.
                    main.maxParticles = Mathf.Min(main.maxParticles, 30);
                    Color c1 = pal.A, c2 = pal.B; c1.a = c2.a = 0.5f; main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
                    // The source's own rate is replaced by 4 per second times the multiplier, 2.4
                    // at level 1, and its bursts are removed.
                    var emi = ps.emission; emi.rateOverTime = 4f * mul; emi.SetBursts(new ParticleSystem.Burst[0]);
                    var lights = ps.lights; lights.enabled = false;
                    var col = ps.colorOverLifetime;
                    // The gradient is replaced only where the source already used colour over
                    // lifetime; otherwise it stays off.
                    if (col.enabled) { var grad = new Gradient(); grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) }); col.color = grad; }
                    var trl = ps.trails; trl.enabled = false;
                    var subs = ps.subEmitters; subs.enabled = false;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Enchant fx: vanilla {e} effect skipped: {ex.Message}"); }
        }
    }
}
