// Stand-in for UnityEngine.ParticleSystem and its modules (plain: module settings are held per system;
// nothing is simulated or drawn) and ParticleSystemRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 1f;
        public float length { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public Mesh mesh { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        readonly Dictionary<string, object> m_store = new Dictionary<string, object>();
        bool m_playing, m_paused, m_emitting;
        internal T Get<T>(string key, T def) => m_store.TryGetValue(key, out var v) && v is T t ? t : def;
        internal void Set<T>(string key, T value) => m_store[key] = value;

        public ParticleSystem() { }
        public ParticleSystem(ParticleSystem other) { foreach (var kv in other.m_store) m_store[kv.Key] = kv.Value; }

        public bool isPlaying => m_playing;
        public int particleCount => 0;
        public float time { get; set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren && gameObject != null ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Targets(withChildren)) { p.m_playing = true; p.m_emitting = true; p.m_paused = false; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Targets(withChildren)) { p.m_paused = true; p.m_playing = false; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in Targets(withChildren)) { p.m_playing = false; p.m_emitting = false; p.m_paused = false; } }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => m_playing;
        public void Emit(int count) { }
        public void Emit(EmitParams emitParams, int count) { }
        public void Simulate(float t) { time += t; }
        public void Simulate(float t, bool withChildren) { time += t; }
        public void Simulate(float t, bool withChildren, bool restart) { time = restart ? t : time + t; }
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { Simulate(t, withChildren, restart); }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        [Serializable]
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float _time, short _count) { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float _time, short _minCount, short _maxCount) { time = _time; count = new MinMaxCurve(_minCount, _maxCount); cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) { time = _time; count = new MinMaxCurve(_minCount, _maxCount); cycleCount = _cycleCount; repeatInterval = _repeatInterval; probability = 1f; }
            public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval) { time = _time; count = _count; cycleCount = _cycleCount; repeatInterval = _repeatInterval; probability = 1f; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMax { get; set; }
            public AnimationCurve curveMin { get; set; }
            public float constantMax { get; set; }
            public float constantMin { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Color colorMax { get; set; }
            public Color colorMin { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor)
            };
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            internal ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public float duration { get => m_ps.Get<float>("MainModule.duration", 5f); set => m_ps.Set("MainModule.duration", value); }
            public bool loop { get => m_ps.Get<bool>("MainModule.loop", true); set => m_ps.Set("MainModule.loop", value); }
            public bool prewarm { get => m_ps.Get<bool>("MainModule.prewarm", default); set => m_ps.Set("MainModule.prewarm", value); }
            public MinMaxCurve startLifetime { get => m_ps.Get<MinMaxCurve>("MainModule.startLifetime", 5f); set => m_ps.Set("MainModule.startLifetime", value); }
            public MinMaxCurve startSpeed { get => m_ps.Get<MinMaxCurve>("MainModule.startSpeed", 5f); set => m_ps.Set("MainModule.startSpeed", value); }
            public MinMaxCurve startSize { get => m_ps.Get<MinMaxCurve>("MainModule.startSize", 1f); set => m_ps.Set("MainModule.startSize", value); }
            public float startSizeMultiplier { get => m_ps.Get<float>("MainModule.startSizeMultiplier", 1f); set => m_ps.Set("MainModule.startSizeMultiplier", value); }
            public MinMaxCurve startRotation { get => m_ps.Get<MinMaxCurve>("MainModule.startRotation", default); set => m_ps.Set("MainModule.startRotation", value); }
            public MinMaxGradient startColor { get => m_ps.Get<MinMaxGradient>("MainModule.startColor", Color.white); set => m_ps.Set("MainModule.startColor", value); }
            public MinMaxCurve gravityModifier { get => m_ps.Get<MinMaxCurve>("MainModule.gravityModifier", default); set => m_ps.Set("MainModule.gravityModifier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.Get<ParticleSystemSimulationSpace>("MainModule.simulationSpace", default); set => m_ps.Set("MainModule.simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => m_ps.Get<ParticleSystemScalingMode>("MainModule.scalingMode", ParticleSystemScalingMode.Local); set => m_ps.Set("MainModule.scalingMode", value); }
            public bool playOnAwake { get => m_ps.Get<bool>("MainModule.playOnAwake", true); set => m_ps.Set("MainModule.playOnAwake", value); }
            public int maxParticles { get => m_ps.Get<int>("MainModule.maxParticles", 1000); set => m_ps.Set("MainModule.maxParticles", value); }
            public ParticleSystemCullingMode cullingMode { get => m_ps.Get<ParticleSystemCullingMode>("MainModule.cullingMode", default); set => m_ps.Set("MainModule.cullingMode", value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("EmissionModule.enabled", true); set => m_ps.Set("EmissionModule.enabled", value); }
            public MinMaxCurve rateOverTime { get => m_ps.Get<MinMaxCurve>("EmissionModule.rateOverTime", 10f); set => m_ps.Set("EmissionModule.rateOverTime", value); }
            public float rateOverTimeMultiplier { get => m_ps.Get<float>("EmissionModule.rateOverTimeMultiplier", 10f); set => m_ps.Set("EmissionModule.rateOverTimeMultiplier", value); }
            public MinMaxCurve rateOverDistance { get => m_ps.Get<MinMaxCurve>("EmissionModule.rateOverDistance", default); set => m_ps.Set("EmissionModule.rateOverDistance", value); }
            public int burstCount { get => m_ps.Get<int>("EmissionModule.burstCount", default); set => m_ps.Set("EmissionModule.burstCount", value); }
            public void SetBursts(Burst[] bursts) { m_ps.Set("EmissionModule.bursts", bursts); burstCount = bursts?.Length ?? 0; }
            public void SetBursts(Burst[] bursts, int size) => SetBursts(bursts);
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("ShapeModule.enabled", true); set => m_ps.Set("ShapeModule.enabled", value); }
            public ParticleSystemShapeType shapeType { get => m_ps.Get<ParticleSystemShapeType>("ShapeModule.shapeType", ParticleSystemShapeType.Cone); set => m_ps.Set("ShapeModule.shapeType", value); }
            public float radius { get => m_ps.Get<float>("ShapeModule.radius", 1f); set => m_ps.Set("ShapeModule.radius", value); }
            public float radiusThickness { get => m_ps.Get<float>("ShapeModule.radiusThickness", 1f); set => m_ps.Set("ShapeModule.radiusThickness", value); }
            public float angle { get => m_ps.Get<float>("ShapeModule.angle", 25f); set => m_ps.Set("ShapeModule.angle", value); }
            public float arc { get => m_ps.Get<float>("ShapeModule.arc", 360f); set => m_ps.Set("ShapeModule.arc", value); }
            public float length { get => m_ps.Get<float>("ShapeModule.length", 5f); set => m_ps.Set("ShapeModule.length", value); }
            public Vector3 position { get => m_ps.Get<Vector3>("ShapeModule.position", default); set => m_ps.Set("ShapeModule.position", value); }
            public Vector3 rotation { get => m_ps.Get<Vector3>("ShapeModule.rotation", default); set => m_ps.Set("ShapeModule.rotation", value); }
            public Vector3 scale { get => m_ps.Get<Vector3>("ShapeModule.scale", Vector3.one); set => m_ps.Set("ShapeModule.scale", value); }
            public Mesh mesh { get => m_ps.Get<Mesh>("ShapeModule.mesh", default); set => m_ps.Set("ShapeModule.mesh", value); }
            public Sprite sprite { get => m_ps.Get<Sprite>("ShapeModule.sprite", default); set => m_ps.Set("ShapeModule.sprite", value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("ColorOverLifetimeModule.enabled", default); set => m_ps.Set("ColorOverLifetimeModule.enabled", value); }
            public MinMaxGradient color { get => m_ps.Get<MinMaxGradient>("ColorOverLifetimeModule.color", Color.white); set => m_ps.Set("ColorOverLifetimeModule.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem m_ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("SizeOverLifetimeModule.enabled", default); set => m_ps.Set("SizeOverLifetimeModule.enabled", value); }
            public MinMaxCurve size { get => m_ps.Get<MinMaxCurve>("SizeOverLifetimeModule.size", 1f); set => m_ps.Set("SizeOverLifetimeModule.size", value); }
            public MinMaxCurve x { get => m_ps.Get<MinMaxCurve>("SizeOverLifetimeModule.x", 1f); set => m_ps.Set("SizeOverLifetimeModule.x", value); }
            public MinMaxCurve y { get => m_ps.Get<MinMaxCurve>("SizeOverLifetimeModule.y", 1f); set => m_ps.Set("SizeOverLifetimeModule.y", value); }
            public MinMaxCurve z { get => m_ps.Get<MinMaxCurve>("SizeOverLifetimeModule.z", 1f); set => m_ps.Set("SizeOverLifetimeModule.z", value); }
        }

        public struct RotationOverLifetimeModule
        {
            internal ParticleSystem m_ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("RotationOverLifetimeModule.enabled", default); set => m_ps.Set("RotationOverLifetimeModule.enabled", value); }
            public MinMaxCurve x { get => m_ps.Get<MinMaxCurve>("RotationOverLifetimeModule.x", default); set => m_ps.Set("RotationOverLifetimeModule.x", value); }
            public MinMaxCurve y { get => m_ps.Get<MinMaxCurve>("RotationOverLifetimeModule.y", default); set => m_ps.Set("RotationOverLifetimeModule.y", value); }
            public MinMaxCurve z { get => m_ps.Get<MinMaxCurve>("RotationOverLifetimeModule.z", default); set => m_ps.Set("RotationOverLifetimeModule.z", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem m_ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("VelocityOverLifetimeModule.enabled", default); set => m_ps.Set("VelocityOverLifetimeModule.enabled", value); }
            public ParticleSystemSimulationSpace space { get => m_ps.Get<ParticleSystemSimulationSpace>("VelocityOverLifetimeModule.space", default); set => m_ps.Set("VelocityOverLifetimeModule.space", value); }
            public MinMaxCurve x { get => m_ps.Get<MinMaxCurve>("VelocityOverLifetimeModule.x", default); set => m_ps.Set("VelocityOverLifetimeModule.x", value); }
            public MinMaxCurve y { get => m_ps.Get<MinMaxCurve>("VelocityOverLifetimeModule.y", default); set => m_ps.Set("VelocityOverLifetimeModule.y", value); }
            public MinMaxCurve z { get => m_ps.Get<MinMaxCurve>("VelocityOverLifetimeModule.z", default); set => m_ps.Set("VelocityOverLifetimeModule.z", value); }
            public MinMaxCurve orbitalX { get => m_ps.Get<MinMaxCurve>("VelocityOverLifetimeModule.orbitalX", default); set => m_ps.Set("VelocityOverLifetimeModule.orbitalX", value); }
            public MinMaxCurve orbitalY { get => m_ps.Get<MinMaxCurve>("VelocityOverLifetimeModule.orbitalY", default); set => m_ps.Set("VelocityOverLifetimeModule.orbitalY", value); }
            public MinMaxCurve orbitalZ { get => m_ps.Get<MinMaxCurve>("VelocityOverLifetimeModule.orbitalZ", default); set => m_ps.Set("VelocityOverLifetimeModule.orbitalZ", value); }
            public MinMaxCurve radial { get => m_ps.Get<MinMaxCurve>("VelocityOverLifetimeModule.radial", default); set => m_ps.Set("VelocityOverLifetimeModule.radial", value); }
        }

        public struct NoiseModule
        {
            internal ParticleSystem m_ps;
            internal NoiseModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("NoiseModule.enabled", default); set => m_ps.Set("NoiseModule.enabled", value); }
            public MinMaxCurve strength { get => m_ps.Get<MinMaxCurve>("NoiseModule.strength", 1f); set => m_ps.Set("NoiseModule.strength", value); }
            public float frequency { get => m_ps.Get<float>("NoiseModule.frequency", 0.5f); set => m_ps.Set("NoiseModule.frequency", value); }
            public bool damping { get => m_ps.Get<bool>("NoiseModule.damping", true); set => m_ps.Set("NoiseModule.damping", value); }
            public ParticleSystemNoiseQuality quality { get => m_ps.Get<ParticleSystemNoiseQuality>("NoiseModule.quality", default); set => m_ps.Set("NoiseModule.quality", value); }
        }

        public struct LightsModule
        {
            internal ParticleSystem m_ps;
            internal LightsModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("LightsModule.enabled", default); set => m_ps.Set("LightsModule.enabled", value); }
            public Light light { get => m_ps.Get<Light>("LightsModule.light", default); set => m_ps.Set("LightsModule.light", value); }
            public float ratio { get => m_ps.Get<float>("LightsModule.ratio", default); set => m_ps.Set("LightsModule.ratio", value); }
            public MinMaxCurve range { get => m_ps.Get<MinMaxCurve>("LightsModule.range", 1f); set => m_ps.Set("LightsModule.range", value); }
            public MinMaxCurve intensity { get => m_ps.Get<MinMaxCurve>("LightsModule.intensity", 1f); set => m_ps.Set("LightsModule.intensity", value); }
            public float intensityMultiplier { get => m_ps.Get<float>("LightsModule.intensityMultiplier", 1f); set => m_ps.Set("LightsModule.intensityMultiplier", value); }
        }

        public struct TrailModule
        {
            internal ParticleSystem m_ps;
            internal TrailModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("TrailModule.enabled", default); set => m_ps.Set("TrailModule.enabled", value); }
            public float ratio { get => m_ps.Get<float>("TrailModule.ratio", 1f); set => m_ps.Set("TrailModule.ratio", value); }
            public MinMaxCurve lifetime { get => m_ps.Get<MinMaxCurve>("TrailModule.lifetime", 1f); set => m_ps.Set("TrailModule.lifetime", value); }
            public MinMaxGradient colorOverLifetime { get => m_ps.Get<MinMaxGradient>("TrailModule.colorOverLifetime", Color.white); set => m_ps.Set("TrailModule.colorOverLifetime", value); }
        }

        public struct SubEmittersModule
        {
            internal ParticleSystem m_ps;
            internal SubEmittersModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("SubEmittersModule.enabled", default); set => m_ps.Set("SubEmittersModule.enabled", value); }
        }

        public struct CollisionModule
        {
            internal ParticleSystem m_ps;
            internal CollisionModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("CollisionModule.enabled", default); set => m_ps.Set("CollisionModule.enabled", value); }
            public ParticleSystemCollisionType type { get => m_ps.Get<ParticleSystemCollisionType>("CollisionModule.type", default); set => m_ps.Set("CollisionModule.type", value); }
            public MinMaxCurve bounce { get => m_ps.Get<MinMaxCurve>("CollisionModule.bounce", default); set => m_ps.Set("CollisionModule.bounce", value); }
        }

        public struct TriggerModule
        {
            internal ParticleSystem m_ps;
            internal TriggerModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("TriggerModule.enabled", default); set => m_ps.Set("TriggerModule.enabled", value); }
        }

        public struct CustomDataModule
        {
            internal ParticleSystem m_ps;
            internal CustomDataModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.Get<bool>("CustomDataModule.enabled", default); set => m_ps.Set("CustomDataModule.enabled", value); }
        }

    }
}
