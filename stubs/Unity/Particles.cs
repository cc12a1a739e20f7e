// Stand-in for UnityEngine's ParticleSystem (modules that write through to their system), its renderer, and the curves and gradients it takes; no particles are simulated.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0 }

    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }

    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public struct Keyframe
    {
        internal float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        internal Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = (Keyframe[])keys.Clone();
    }

    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        internal float alpha, time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        internal GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        internal GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            internal float min, max, multiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
                multiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                min = max = 0f;
                this.multiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            internal Color min, max;
            internal Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                this.min = min;
                this.max = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                min = max = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // The settings live here; the module structs only hold this system and read and write these.
        internal bool loop = true, playOnAwake = true, emissionEnabled = true, colorEnabled, sizeEnabled;
        internal float duration = 5f, shapeRadius = 1f;
        internal int maxParticles = 1000;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, rateOverTime = 10f,
            size = new MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f)));
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white), lifetimeColor = new MinMaxGradient(new Gradient());
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 shapeRotation, shapeScale = Vector3.one;
        /// <summary>
        /// Both flags start false and only Play sets them. playOnAwake is stored but nothing acts
        /// on it, whereas Unity starts a system that has playOnAwake set on its own.
        /// </summary>
        internal bool playing, emitting;
        internal int particleCount;

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) => this.s = s;
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) => this.s = s;
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.lifetimeColor; set => s.lifetimeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>Emits at once, up to maxParticles alive.</summary>
        public void Emit(int count) => particleCount = Mathf.Min(maxParticles, particleCount + Mathf.Max(0, count));

        /// <summary>
        /// This sets the flags on this system only, while Unity's Play() also plays child systems
        /// by default. Nothing advances time, so particleCount changes only through Emit and a
        /// clearing Stop, never by particles dying.
        /// </summary>
        public void Play() => playing = emitting = true;

        /// <summary>Stops emitting; the particles already out stay, unless told to clear.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // playing stays true here even after emission stops and the count is cleared to zero.
            // Unity stops reporting a system as playing once its particles are gone.
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particleCount = 0;
            }
        }
    }
}
