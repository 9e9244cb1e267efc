// Stand-in for Unity's ParticleSystem (UnityEngine): keeps its settings and counts live particles from emission
// and lifetime; a system that finishes runs its stop action. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMin;
            [SerializeField] private AnimationCurve m_CurveMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMin = constant;
                m_ConstantMax = constant;
                m_CurveMultiplier = 1f;
                m_CurveMin = null;
                m_CurveMax = null;
            }

            public MinMaxCurve(float min, float max) : this(max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier)
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMax = curve;
            }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
            public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
            public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        return Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier;
                    default:
                        return m_ConstantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Color m_ColorMin;
            [SerializeField] private Color m_ColorMax;
            [SerializeField] private Gradient m_GradientMin;
            [SerializeField] private Gradient m_GradientMax;

            public MinMaxGradient(Color color)
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMin = color;
                m_ColorMax = color;
                m_GradientMin = null;
                m_GradientMax = null;
            }

            public MinMaxGradient(Color min, Color max) : this(max)
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_ColorMin = min;
            }

            public MinMaxGradient(Gradient gradient) : this(Color.white)
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                        return m_GradientMax?.Evaluate(time) ?? Color.white;
                    // TwoGradients and RandomColor fall through to colorMax here. Unity evaluates
                    // gradientMin and gradientMax for these modes.
                    default:
                        return m_ColorMax;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        internal sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public float simulationSpeed = 1f;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool useUnscaledTime;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public bool emissionEnabled = true;
            public bool shapeEnabled = true;
            public float shapeRadius = 1f;
            public float shapeAngle = 25f;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            private MainData D => _system.m_Main;

            public float duration { get => D.duration; set => D.duration = value; }
            public bool loop { get => D.loop; set => D.loop = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            /// <summary>
            /// Setting a multiplier replaces the whole curve with a Constant of that value, so a
            /// Curve or TwoConstants setting is lost, and reading it returns constantMax. In Unity
            /// the multiplier scales the curve and keeps its mode. The speed, size and rate
            /// multipliers work the same way here.
            /// </summary>
            public float startLifetimeMultiplier { get => D.startLifetime.constant; set => D.startLifetime = value; }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public float startSpeedMultiplier { get => D.startSpeed.constant; set => D.startSpeed = value; }
            public MinMaxCurve startSize { get => D.startSize; set => D.startSize = value; }
            public float startSizeMultiplier { get => D.startSize.constant; set => D.startSize = value; }
            public MinMaxCurve startDelay { get => D.startDelay; set => D.startDelay = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public float simulationSpeed { get => D.simulationSpeed; set => D.simulationSpeed = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => D.stopAction; set => D.stopAction = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public bool useUnscaledTime { get => D.useUnscaledTime; set => D.useUnscaledTime = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled { get => _system.m_Main.emissionEnabled; set => _system.m_Main.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _system.m_Main.rateOverTime; set => _system.m_Main.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => _system.m_Main.rateOverTime.constant; set => _system.m_Main.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _system.m_Main.rateOverDistance; set => _system.m_Main.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _system;

            internal ShapeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled { get => _system.m_Main.shapeEnabled; set => _system.m_Main.shapeEnabled = value; }
            public float radius { get => _system.m_Main.shapeRadius; set => _system.m_Main.shapeRadius = value; }
            public float angle { get => _system.m_Main.shapeAngle; set => _system.m_Main.shapeAngle = value; }
        }

        [SerializeField] private MainData m_Main = new MainData();
        private bool _playing;
        private bool _emitting;
        private bool _paused;
        private float _time;
        private float _emitAccumulator;
        private bool _wasActive;
        private bool _autoPlayed;
        /// <summary>
        /// Particles exist only as remaining lifetimes, with no position, speed, size or colour. So
        /// startSpeed, startSize, startColor, gravityModifier, startDelay, rateOverDistance, the
        /// shape settings and simulationSpace are stored but change nothing here. In Unity they
        /// delay, place and move the particles.
        /// </summary>
        private readonly List<float> _lifetimes = new List<float>();
        /// <summary>
        /// Each system is seeded with 1, and useAutoRandomSeed and randomSeed are only stored, so
        /// every new system draws the same sequence. Unity picks a fresh seed when
        /// useAutoRandomSeed is true and uses randomSeed otherwise.
        /// </summary>
        private readonly System.Random _rng = new System.Random(1);

        private static readonly List<ParticleSystem> _systems = new List<ParticleSystem>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public bool isPlaying => _playing && !_paused;
        public bool isEmitting => _playing && _emitting && !_paused;
        public bool isStopped => !_playing && !_paused;
        public bool isPaused => _paused;
        public int particleCount => _lifetimes.Count;

        public float time
        {
            get => _time;
            set => _time = value;
        }

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        internal override void OnStandInAdded() => _systems.Add(this);
        internal override void OnStandInRemoved() => _systems.Remove(this);

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren)
            {
                yield return this;
                yield break;
            }
            foreach (ParticleSystem ps in RawGameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                yield return ps;
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (!ps._playing)
                {
                    ps._time = 0f;
                }
                ps._playing = true;
                ps._emitting = true;
                ps._paused = false;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps._emitting = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps._lifetimes.Clear();
                    ps._playing = false;
                }
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps._paused = true;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps._lifetimes.Clear();
            }
        }

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (ps._emitting && ps._playing || ps._lifetimes.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count && _lifetimes.Count < m_Main.maxParticles; i++)
            {
                _lifetimes.Add(m_Main.startLifetime.Evaluate(_time / Math.Max(0.0001f, m_Main.duration), (float)_rng.NextDouble()));
            }
        }

        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);

        /// <summary>
        /// fixedTimeStep is ignored and t is applied as one Advance, so particles emitted in that
        /// step are not aged by it. For example, Simulate(2) at a rate of 10 per second leaves 20
        /// particles with their full lifetimes. Unity splits t into fixed steps when fixedTimeStep
        /// is true.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (restart)
                {
                    ps._time = 0f;
                    ps._lifetimes.Clear();
                }
                ps._playing = true;
                ps._emitting = true;
                ps.Advance(t);
                ps._paused = true;
            }
        }

        private void Advance(float dt)
        {
            for (int i = _lifetimes.Count - 1; i >= 0; i--)
            {
                _lifetimes[i] -= dt;
                if (_lifetimes[i] <= 0f)
                {
                    _lifetimes.RemoveAt(i);
                }
            }
            if (!_emitting)
            {
                return;
            }
            _time += dt;
            if (m_Main.emissionEnabled)
            {
                _emitAccumulator += m_Main.rateOverTime.Evaluate(_time / Math.Max(0.0001f, m_Main.duration), (float)_rng.NextDouble()) * dt;
                int n = (int)_emitAccumulator;
                _emitAccumulator -= n;
                Emit(n);
            }
            if (_time >= m_Main.duration)
            {
                if (m_Main.loop)
                {
                    _time -= m_Main.duration;
                }
                else
                {
                    _emitting = false;
                }
            }
        }

        private void FrameUpdate()
        {
            GameObject go = RawGameObject;
            bool active = go.activeInHierarchy;
            if (active && !_wasActive && m_Main.playOnAwake && !_autoPlayed)
            {
                _autoPlayed = true;
                Play(false);
            }
            if (!active && _wasActive)
            {
                _autoPlayed = false;
            }
            _wasActive = active;
            if (!active || !_playing || _paused)
            {
                return;
            }
            float dt = (m_Main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * m_Main.simulationSpeed;
            Advance(dt);
            if (!_emitting && _lifetimes.Count == 0)
            {
                _playing = false;
                switch (m_Main.stopAction)
                {
                    case ParticleSystemStopAction.Destroy:
                        Destroy(go);
                        break;
                    case ParticleSystemStopAction.Disable:
                        go.SetActive(false);
                        break;
                    case ParticleSystemStopAction.Callback:
                        Messages.Send(go, "OnParticleSystemStopped", null);
                        break;
                }
            }
        }

        // Called once a frame by PlayerLoop.Step, after LateUpdate.
        internal static void UpdateAll()
        {
            foreach (ParticleSystem ps in _systems.ToArray())
            {
                if (!ps.IsDestroyed && !ps.RawGameObject.IsPrefabAsset)
                {
                    ps.FrameUpdate();
                }
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public enum ParticleSystemForceFieldShape
    {
        Sphere = 0,
        Hemisphere = 1,
        Cylinder = 2,
        Box = 3
    }

    /// <summary>
    /// Every setting is only stored. The particle simulation here has no positions to push, so a
    /// force field changes nothing, whereas in Unity it moves particles of systems that take
    /// external forces.
    /// </summary>
    public class ParticleSystemForceField : Behaviour
    {
        [SerializeField] private ParticleSystemForceFieldShape m_Shape;
        [SerializeField] private float m_StartRange;
        [SerializeField] private float m_EndRange = 1f;
        [SerializeField] private ParticleSystem.MinMaxCurve m_Gravity = 0f;
        [SerializeField] private ParticleSystem.MinMaxCurve m_DirectionX = 0f;
        [SerializeField] private ParticleSystem.MinMaxCurve m_DirectionY = 0f;
        [SerializeField] private ParticleSystem.MinMaxCurve m_DirectionZ = 0f;
        [SerializeField] private ParticleSystem.MinMaxCurve m_RotationSpeed = 0f;
        [SerializeField] private ParticleSystem.MinMaxCurve m_Drag = 0f;

        public ParticleSystemForceFieldShape shape { get => m_Shape; set => m_Shape = value; }
        public float startRange { get => m_StartRange; set => m_StartRange = value; }
        public float endRange { get => m_EndRange; set => m_EndRange = value; }
        public ParticleSystem.MinMaxCurve gravity { get => m_Gravity; set => m_Gravity = value; }
        public ParticleSystem.MinMaxCurve directionX { get => m_DirectionX; set => m_DirectionX = value; }
        public ParticleSystem.MinMaxCurve directionY { get => m_DirectionY; set => m_DirectionY = value; }
        public ParticleSystem.MinMaxCurve directionZ { get => m_DirectionZ; set => m_DirectionZ = value; }
        public ParticleSystem.MinMaxCurve rotationSpeed { get => m_RotationSpeed; set => m_RotationSpeed = value; }
        public ParticleSystem.MinMaxCurve drag { get => m_Drag; set => m_Drag = value; }
    }
}
