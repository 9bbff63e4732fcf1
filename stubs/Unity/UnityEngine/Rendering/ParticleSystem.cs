// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer: module settings are kept (the module structs write through to the system);
// the system counts what it emits (Emit, rate over time and distance, bursts, while playing) and lets particles die after their start lifetime. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2 }
    public enum ParticleSystemRenderSpace { View = 0, Velocity = 4 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10,
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        // ── Value types ──

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMin;
            [SerializeField] private AnimationCurve m_CurveMax;
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }

            /// <summary>
            /// These accessors are internal here. Unity's MinMaxCurve exposes mode, constant,
            /// constantMin, constantMax and curveMultiplier publicly, each with a setter.
            /// </summary>
            internal ParticleSystemCurveMode mode => m_Mode;
            internal float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            internal float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            internal float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            internal float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }

            /// <summary>The value at a normalized time; lerpFactor picks between the two constants or curves.</summary>
            internal float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier;
                    default: return Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Gradient m_GradientMax;
            [SerializeField] private Color m_ColorMin;
            [SerializeField] private Color m_ColorMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }

            /// <summary>
            /// Only the mode can be read back in this stub. Unity's MinMaxGradient also exposes
            /// color, colorMin, colorMax and gradient.
            /// </summary>
            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>
        /// Unlike Unity's Burst, this struct has no public constructors and no public time, count,
        /// cycleCount, repeatInterval or probability members. Code outside the assembly can
        /// therefore only make default bursts, which have time 0 and count 0.
        /// </summary>
        [Serializable]
        public struct Burst
        {
            [SerializeField] private float m_Time;
            [SerializeField] private MinMaxCurve m_Count;
            [SerializeField] private int m_RepeatCount;
            [SerializeField] private float m_RepeatInterval;
            [SerializeField] private float m_InvProbability;

            internal float time => m_Time;
            internal MinMaxCurve count => m_Count;
            /// <summary>How many times the burst fires in a cycle of the system; 0 is every interval for ever.</summary>
            internal int cycleCount => m_RepeatCount + 1;
            internal float repeatInterval => Mathf.Max(0.0001f, m_RepeatInterval);
            internal float probability => 1f - m_InvProbability;
        }

        // ── Module data (serialized with the system, so Instantiate copies it) ──

        [Serializable]
        internal sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true;
            public bool prewarm;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public bool startSize3D;
            public MinMaxCurve startSize = 1f, startSizeY = 1f, startSizeZ = 1f;
            public bool startRotation3D;
            public MinMaxCurve startRotation = 0f, startRotationX = 0f, startRotationY = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public bool useUnscaledTime;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
        }

        [Serializable]
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
        }

        [Serializable]
        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f;
            public Vector3 position, scale = Vector3.one, boxThickness;
        }

        [Serializable]
        internal sealed class NoiseData
        {
            public bool enabled;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
            public bool dampingOn = true;
            public int octaveCount = 1;
        }

        [Serializable]
        internal sealed class CurveModuleData
        {
            public bool enabled, separateAxes;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, radial = 0f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
        }

        [Serializable]
        internal sealed class SizeData
        {
            public bool enabled;
            public MinMaxCurve x = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        }

        [Serializable]
        internal sealed class ColorData
        {
            public bool enabled;
            public MinMaxGradient color = new MinMaxGradient(new Gradient());
        }

        [Serializable]
        internal sealed class LimitData
        {
            public bool enabled;
            public MinMaxCurve limit = 1f;
            public float dampen = 1f;
        }

        [Serializable]
        internal sealed class SheetData
        {
            public bool enabled;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public ParticleSystemAnimationType animation = ParticleSystemAnimationType.WholeSheet;
            public MinMaxCurve frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        }

        /// <summary>
        /// Only the main settings (duration, loop, start delay, start lifetime, max particles,
        /// simulation space, unscaled time, play on awake) and the emission settings affect the
        /// simulation below. Unlike in Unity, the values of the other modules, start speed, size,
        /// colour and gravity are kept but change nothing, because particles here have only an age
        /// and a lifetime.
        /// </summary>
        [SerializeField] internal MainData m_Main = new MainData();
        [SerializeField] internal EmissionData m_Emission = new EmissionData();
        [SerializeField] internal ShapeData m_Shape = new ShapeData();
        [SerializeField] internal NoiseData m_Noise = new NoiseData();
        [SerializeField] internal ColorData m_ColorOverLifetime = new ColorData();
        [SerializeField] internal SizeData m_SizeOverLifetime = new SizeData();
        [SerializeField] internal CurveModuleData m_RotationOverLifetime = new CurveModuleData { z = new MinMaxCurve(0.7853982f) };
        [SerializeField] internal CurveModuleData m_VelocityOverLifetime = new CurveModuleData();
        [SerializeField] internal LimitData m_LimitVelocityOverLifetime = new LimitData();
        [SerializeField] internal SheetData m_TextureSheetAnimation = new SheetData();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        // ── Modules: views that write through to the system ──

        public struct MainModule
        {
            /// <summary>
            /// Unlike Unity's MainModule, this one has no duration, startDelay or useUnscaledTime
            /// properties. The simulation still reads all three from m_Main, so they keep their
            /// defaults (5 s, no delay, scaled time) unless the data is set directly.
            /// </summary>
            private readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private MainData D => m_ParticleSystem.m_Main;

            public bool loop { get => D.loop; set => D.loop = value; }
            public bool prewarm { get => D.prewarm; set => D.prewarm = value; }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public bool startSize3D { get => D.startSize3D; set => D.startSize3D = value; }
            public MinMaxCurve startSize { get => D.startSize; set => D.startSize = value; }
            /// <summary>
            /// The getter always returns the constant, so a curve-mode start size reads 0 here
            /// because its constant is never set. Unity returns the curve multiplier in that case.
            /// The setter does follow the mode through Scale.
            /// </summary>
            public float startSizeMultiplier { get => D.startSize.constant; set => D.startSize = Scale(D.startSize, value); }
            public MinMaxCurve startSizeX { get => D.startSize; set => D.startSize = value; }
            public MinMaxCurve startSizeY { get => D.startSizeY; set => D.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => D.startSizeZ; set => D.startSizeZ = value; }
            public bool startRotation3D { get => D.startRotation3D; set => D.startRotation3D = value; }
            public MinMaxCurve startRotation { get => D.startRotation; set => D.startRotation = value; }
            public MinMaxCurve startRotationX { get => D.startRotationX; set => D.startRotationX = value; }
            public MinMaxCurve startRotationY { get => D.startRotationY; set => D.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => D.startRotation; set => D.startRotation = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = Mathf.Max(0, value); }
        }

        /// <summary>Unity's *Multiplier setters: the constant of a constant curve, else the curve multiplier.</summary>
        private static MinMaxCurve Scale(MinMaxCurve c, float v)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: c.constant = v; break;
                case ParticleSystemCurveMode.TwoConstants: float k = c.constantMax != 0 ? v / c.constantMax : 0; c.constantMin *= k; c.constantMax = v; break;
                default: c.curveMultiplier = v; break;
            }
            return c;
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private EmissionData D => m_ParticleSystem.m_Emission;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve rateOverTime { get => D.rateOverTime; set => D.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => D.rateOverDistance; set => D.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);
            public void SetBursts(Burst[] bursts, int size)
            {
                D.bursts = new Burst[Mathf.Max(0, size)];
                if (bursts != null) Array.Copy(bursts, D.bursts, Mathf.Min(size, bursts.Length));
                m_ParticleSystem._burstFired = null;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private ShapeData D => m_ParticleSystem.m_Shape;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public ParticleSystemShapeType shapeType { get => D.shapeType; set => D.shapeType = value; }
            public float radius { get => D.radius; set => D.radius = value; }
            public float radiusThickness { get => D.radiusThickness; set => D.radiusThickness = Mathf.Clamp01(value); }
            public float angle { get => D.angle; set => D.angle = value; }
            public Vector3 position { get => D.position; set => D.position = value; }
            public Vector3 scale { get => D.scale; set => D.scale = value; }
            public Vector3 boxThickness { get => D.boxThickness; set => D.boxThickness = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal NoiseModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private NoiseData D => m_ParticleSystem.m_Noise;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve strength { get => D.strength; set => D.strength = value; }
            public float frequency { get => D.frequency; set => D.frequency = value; }
            public MinMaxCurve scrollSpeed { get => D.scrollSpeed; set => D.scrollSpeed = value; }
            public bool damping { get => D.dampingOn; set => D.dampingOn = value; }
            public int octaveCount { get => D.octaveCount; set => D.octaveCount = Mathf.Clamp(value, 1, 4); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            public bool enabled { get => m_ParticleSystem.m_ColorOverLifetime.enabled; set => m_ParticleSystem.m_ColorOverLifetime.enabled = value; }
            public MinMaxGradient color { get => m_ParticleSystem.m_ColorOverLifetime.color; set => m_ParticleSystem.m_ColorOverLifetime.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private SizeData D => m_ParticleSystem.m_SizeOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve size { get => D.x; set => D.x = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private CurveModuleData D => m_ParticleSystem.m_RotationOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public bool separateAxes { get => D.separateAxes; set => D.separateAxes = value; }
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private CurveModuleData D => m_ParticleSystem.m_VelocityOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
            public MinMaxCurve radial { get => D.radial; set => D.radial = value; }
            public ParticleSystemSimulationSpace space { get => D.space; set => D.space = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private LimitData D => m_ParticleSystem.m_LimitVelocityOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve limit { get => D.limit; set => D.limit = value; }
            public float dampen { get => D.dampen; set => D.dampen = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal TextureSheetAnimationModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private SheetData D => m_ParticleSystem.m_TextureSheetAnimation;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public int numTilesX { get => D.numTilesX; set => D.numTilesX = Mathf.Max(1, value); }
            public int numTilesY { get => D.numTilesY; set => D.numTilesY = Mathf.Max(1, value); }
            public ParticleSystemAnimationType animation { get => D.animation; set => D.animation = value; }
            public MinMaxCurve frameOverTime { get => D.frameOverTime; set => D.frameOverTime = value; }
            public int cycleCount { get => D.cycleCount; set => D.cycleCount = value; }
        }

        // ── Simulation state ──

        private static readonly List<ParticleSystem> Live = new List<ParticleSystem>();

        [NonSerialized] private bool _playing, _paused, _emitting;
        [NonSerialized] private float _time, _delayLeft, _rateCarry, _distanceCarry;
        [NonSerialized] private Vector3? _lastPosition;
        /// <summary>Per burst, how many times it has fired in the current cycle.</summary>
        [NonSerialized] internal int[] _burstFired;
        /// <summary>Per live particle: age and lifetime.</summary>
        [NonSerialized] private readonly List<(float age, float life)> _particles = new List<(float, float)>();
        [NonSerialized] private System.Random _rng;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterParticles()
        {
            Engine.AddHook(Engine.Phase.AfterUpdate, 100, StepAll);
            Engine.AddReset(() => Live.Clear());
        }

        private System.Random Rng => _rng ??= new System.Random();

        internal override void OnEngineEnable()
        {
            if (!Live.Contains(this)) Live.Add(this);
            _lastPosition = null;
            if (m_Main.playOnAwake) Play(false);
        }

        /// <summary>A deactivated system stops and loses its particles, as in Unity.</summary>
        internal override void OnEngineDisable()
        {
            Live.Remove(this);
            Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        internal override void OnEngineDestroyed() => Live.Remove(this);

        private static void StepAll()
        {
            foreach (var ps in Live.ToArray())
                if (ps && ps.go.activeInHierarchy)
                    ps.Advance(ps.m_Main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        // ── State ──

        /// <summary>True from Play until it is stopped or paused and, after a Stop that lets particles finish, until the last one dies.</summary>
        public bool isPlaying => _playing && !_paused;
        public int particleCount => _particles.Count;

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            yield return this;
            if (!withChildren || go == null) yield break;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (!ReferenceEquals(ps, this)) yield return ps;
        }

        // ── Control ──

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
                if (ps.go.activeInHierarchy) ps.PlaySelf();
        }

        private void PlaySelf()
        {
            if (_paused) { _paused = false; _playing = true; return; }
            if (_playing && _emitting) return;
            _playing = true;
            _emitting = true;
            // Play always starts at system time 0 with nothing emitted yet, so prewarm is stored
            // but never used. Unity instead starts a looping prewarmed system as though a full
            // cycle had already run.
            _time = 0f;
            _rateCarry = _distanceCarry = 0f;
            _burstFired = null;
            _delayLeft = m_Main.startDelay.Evaluate(0f, (float)Rng.NextDouble());
            _lastPosition = transform.position;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._emitting = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear || ps._particles.Count == 0)
                {
                    ps._particles.Clear();
                    ps._playing = false;
                }
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._particles.Clear();
                if (!ps._emitting) ps._playing = false;
            }
        }

        /// <summary>Emits now, whether or not the system is playing (capped at max particles).</summary>
        public void Emit(int count)
        {
            float norm = m_Main.duration > 0 ? Mathf.Repeat(_time, m_Main.duration) / m_Main.duration : 0f;
            for (int i = 0; i < count && _particles.Count < m_Main.maxParticles; i++)
            {
                float life = m_Main.startLifetime.Evaluate(norm, (float)Rng.NextDouble());
                if (life > 0f) _particles.Add((0f, life));
            }
        }

        // ── One frame ──

        private void Advance(float dt)
        {
            if (_paused || dt <= 0f) return;

            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.age += dt;
                if (p.age >= p.life) _particles.RemoveAt(i); else _particles[i] = p;
            }

            var pos = transform.position;
            float moved = _lastPosition.HasValue ? Vector3.Distance(pos, _lastPosition.Value) : 0f;
            _lastPosition = pos;

            if (!_playing) return;
            if (!_emitting)
            {
                if (_particles.Count == 0) _playing = false;
                return;
            }

            if (_delayLeft > 0f)
            {
                _delayLeft -= dt;
                if (_delayLeft > 0f) return;
                dt = -_delayLeft;
                _delayLeft = 0f;
            }

            float duration = Mathf.Max(0.0001f, m_Main.duration);
            float from = _time, to = _time + dt;
            if (!m_Main.loop && to >= duration)
            {
                EmitOver(from, duration, moved * (duration - from) / Mathf.Max(dt, 1e-6f));
                _time = duration;
                _emitting = false;
                if (_particles.Count == 0) _playing = false;
                return;
            }
            if (to >= duration)
            {
                EmitOver(from, duration, moved * (duration - from) / dt);
                float rest = to - duration;
                _burstFired = null;
                EmitOver(0f, rest, moved * rest / dt);
                _time = rest;
            }
            else
            {
                EmitOver(from, to, moved);
                _time = to;
            }
        }

        /// <summary>Emission for system time [from, to) of one cycle: rate over time, rate over distance and bursts.</summary>
        private void EmitOver(float from, float to, float distance)
        {
            var em = m_Emission;
            if (!em.enabled || to <= from && distance <= 0f) return;
            float norm = from / Mathf.Max(0.0001f, m_Main.duration);
            float rnd = (float)Rng.NextDouble();

            _rateCarry += Mathf.Max(0f, em.rateOverTime.Evaluate(norm, rnd)) * (to - from);
            int n = (int)_rateCarry;
            _rateCarry -= n;

            if (m_Main.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                _distanceCarry += Mathf.Max(0f, em.rateOverDistance.Evaluate(norm, rnd)) * distance;
                int d = (int)_distanceCarry;
                _distanceCarry -= d;
                n += d;
            }

            if (_burstFired == null || _burstFired.Length != em.bursts.Length) _burstFired = new int[em.bursts.Length];
            for (int i = 0; i < em.bursts.Length; i++)
            {
                var b = em.bursts[i];
                while (b.cycleCount <= 0 || _burstFired[i] < b.cycleCount)
                {
                    if (b.time + _burstFired[i] * b.repeatInterval >= to) break;
                    _burstFired[i]++;
                    if (Rng.NextDouble() <= b.probability) n += Mathf.RoundToInt(b.count.Evaluate(norm, (float)Rng.NextDouble()));
                }
            }

            if (n > 0) Emit(n);
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public float velocityScale;
        public float lengthScale = 2f;
        public float sortingFudge;
    }
}
