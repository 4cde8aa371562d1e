// Stand-in for UnityEngine's ParticleSystem, its modules and enums, and ParticleSystemRenderer (written from the plug-in's callers; not Unity's code). Nothing is simulated or drawn.
namespace UnityEngine;

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
public enum ParticleSystemShapeType { Sphere, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
public enum ParticleSystemNoiseQuality { Low, Medium, High }
public enum ParticleSystemCollisionType { Planes, World }
public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

// Module handles are structs over the system, as in Unity: setting through a copy changes the
// system. The values live in plain structs on the system, so a copied system gets its own.
public class ParticleSystem : Component
{
    internal struct MainState
    {
        public bool playOnAwake, loop;
        public float duration;
        public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier;
        public MinMaxGradient startColor;
        public int maxParticles;
        public ParticleSystemSimulationSpace simulationSpace;
        public ParticleSystemScalingMode scalingMode;
    }

    internal struct EmissionState { public bool enabled; public MinMaxCurve rateOverTime; public Burst[] bursts; }
    internal struct ShapeState { public bool enabled; public ParticleSystemShapeType shapeType; public float radius, angle; }
    internal struct CollisionState { public bool enabled; public ParticleSystemCollisionType type; public MinMaxCurve lifetimeLoss, bounce; public LayerMask collidesWith; }
    internal struct NoiseState { public bool enabled; public MinMaxCurve strength, frequency, scrollSpeed; public ParticleSystemNoiseQuality quality; }
    internal struct SheetState { public bool enabled; public int numTilesX, numTilesY, cycleCount; public ParticleSystemAnimationType animation; public MinMaxCurve startFrame, frameOverTime; }
    internal struct TrailState { public bool enabled, dieWithParticles, inheritParticleColor; public MinMaxCurve lifetime, widthOverTrail; }

    internal MainState mainState = new MainState
    {
        playOnAwake = true, loop = true, duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
        startColor = Color.white, maxParticles = 1000
    };
    internal EmissionState emissionState = new EmissionState { enabled = true, rateOverTime = 10f, bursts = new Burst[0] };
    internal ShapeState shapeState = new ShapeState { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, angle = 25f };
    internal CollisionState collisionState = new CollisionState { bounce = 1f, collidesWith = -1 };
    internal NoiseState noiseState = new NoiseState { strength = 1f, frequency = 0.5f, quality = ParticleSystemNoiseQuality.High };
    internal SheetState sheetState = new SheetState { numTilesX = 1, numTilesY = 1, cycleCount = 1 };
    internal TrailState trailState = new TrailState { dieWithParticles = true, lifetime = 1f, widthOverTrail = 1f };
    internal bool sizeEnabled, colorEnabled;
    internal MinMaxCurve sizeCurve = 1f;
    internal MinMaxGradient colorGradient = Color.white;

    // Until Play or Stop is called, a system plays on awake: while its object is active.
    private bool touched, playing, emitting;

    /// <summary>
    /// Nothing advances with time here. A playing system stays playing past its duration even with
    /// loop off, whereas in Unity a non-looping system stops once its duration and particles run
    /// out. Until Play or Stop is called, the answer also follows playOnAwake live, so setting it
    /// through main later starts or stops the system at once; in Unity playOnAwake acts only when
    /// the object becomes active.
    /// </summary>
    public bool isPlaying => touched ? playing : mainState.playOnAwake && gameObject && gameObject.activeInHierarchy;
    public bool isEmitting => touched ? emitting : isPlaying;
    public int particleCount { get; private set; }

    public MainModule main { get { EnsureRenderer(); return new MainModule(this); } }
    public EmissionModule emission => new EmissionModule(this);
    public ShapeModule shape => new ShapeModule(this);
    public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    public CollisionModule collision => new CollisionModule(this);
    public NoiseModule noise => new NoiseModule(this);
    public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
    public TrailModule trails => new TrailModule(this);

    // Unity adds the renderer with the system. AddComponent here cannot, so the first call that
    // sets a system up (main, Play, Stop) adds it when missing.
    private void EnsureRenderer()
    {
        if (gameObject && !GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
    }

    public void Play(bool withChildren = true)
    {
        foreach (var ps in Family(withChildren))
        {
            ps.EnsureRenderer();
            ps.touched = ps.playing = ps.emitting = true;
        }
    }

    // Stopping emission leaves live particles playing out; clearing removes them too.
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var ps in Family(withChildren))
        {
            ps.EnsureRenderer();
            ps.touched = true;
            ps.emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particleCount = 0;
            ps.playing = ps.particleCount > 0;
        }
    }

    /// <summary>
    /// Particles are counted, not simulated. The count rises only here and falls only through Clear
    /// or a clearing Stop, whereas Unity's particles die when their lifetime ends, so here a system
    /// stopped with StopEmitting stays playing forever once it has emitted.
    /// </summary>
    public void Emit(int count) => particleCount = Mathf.Clamp(particleCount + count, 0, mainState.maxParticles);

    public void Clear(bool withChildren = true)
    {
        foreach (var ps in Family(withChildren)) ps.particleCount = 0;
    }

    private ParticleSystem[] Family(bool withChildren) =>
        withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode;
        public float constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve;

        public MinMaxCurve(float constant) : this() { constantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

        public float constant { get => constantMax; set => constantMax = value; }

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color colorMin, colorMax;
        public Gradient gradient;

        public MinMaxGradient(Color color) : this() { colorMax = color; }
        public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }

        public Color color { get => colorMax; set => colorMax = value; }

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }

    public struct Burst
    {
        public float time;
        public short minCount, maxCount;

        public Burst(float time, short count) { this.time = time; minCount = maxCount = count; }
    }

    public struct MainModule
    {
        private readonly ParticleSystem s;
        internal MainModule(ParticleSystem s) { this.s = s; }
        public bool playOnAwake { get => s.mainState.playOnAwake; set => s.mainState.playOnAwake = value; }
        public bool loop { get => s.mainState.loop; set => s.mainState.loop = value; }
        public float duration { get => s.mainState.duration; set => s.mainState.duration = value; }
        public MinMaxCurve startLifetime { get => s.mainState.startLifetime; set => s.mainState.startLifetime = value; }
        public MinMaxCurve startSpeed { get => s.mainState.startSpeed; set => s.mainState.startSpeed = value; }
        public MinMaxCurve startSize { get => s.mainState.startSize; set => s.mainState.startSize = value; }
        public MinMaxCurve startRotation { get => s.mainState.startRotation; set => s.mainState.startRotation = value; }
        public MinMaxCurve gravityModifier { get => s.mainState.gravityModifier; set => s.mainState.gravityModifier = value; }
        public MinMaxGradient startColor { get => s.mainState.startColor; set => s.mainState.startColor = value; }
        public int maxParticles { get => s.mainState.maxParticles; set => s.mainState.maxParticles = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.mainState.simulationSpace; set => s.mainState.simulationSpace = value; }
        public ParticleSystemScalingMode scalingMode { get => s.mainState.scalingMode; set => s.mainState.scalingMode = value; }
    }

    public struct EmissionModule
    {
        private readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.emissionState.enabled; set => s.emissionState.enabled = value; }
        public MinMaxCurve rateOverTime { get => s.emissionState.rateOverTime; set => s.emissionState.rateOverTime = value; }
        public void SetBursts(Burst[] bursts) => s.emissionState.bursts = (Burst[])bursts.Clone();
    }

    public struct ShapeModule
    {
        private readonly ParticleSystem s;
        internal ShapeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.shapeState.enabled; set => s.shapeState.enabled = value; }
        public ParticleSystemShapeType shapeType { get => s.shapeState.shapeType; set => s.shapeState.shapeType = value; }
        public float radius { get => s.shapeState.radius; set => s.shapeState.radius = value; }
        public float angle { get => s.shapeState.angle; set => s.shapeState.angle = value; }
    }

    public struct SizeOverLifetimeModule
    {
        private readonly ParticleSystem s;
        internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
        public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
    }

    public struct ColorOverLifetimeModule
    {
        private readonly ParticleSystem s;
        internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
        public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; }
    }

    public struct CollisionModule
    {
        private readonly ParticleSystem s;
        internal CollisionModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.collisionState.enabled; set => s.collisionState.enabled = value; }
        public ParticleSystemCollisionType type { get => s.collisionState.type; set => s.collisionState.type = value; }
        public MinMaxCurve lifetimeLoss { get => s.collisionState.lifetimeLoss; set => s.collisionState.lifetimeLoss = value; }
        public MinMaxCurve bounce { get => s.collisionState.bounce; set => s.collisionState.bounce = value; }
        public LayerMask collidesWith { get => s.collisionState.collidesWith; set => s.collisionState.collidesWith = value; }
    }

    public struct NoiseModule
    {
        private readonly ParticleSystem s;
        internal NoiseModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.noiseState.enabled; set => s.noiseState.enabled = value; }
        public MinMaxCurve strength { get => s.noiseState.strength; set => s.noiseState.strength = value; }
        public MinMaxCurve frequency { get => s.noiseState.frequency; set => s.noiseState.frequency = value; }
        public MinMaxCurve scrollSpeed { get => s.noiseState.scrollSpeed; set => s.noiseState.scrollSpeed = value; }
        public ParticleSystemNoiseQuality quality { get => s.noiseState.quality; set => s.noiseState.quality = value; }
    }

    public struct TextureSheetAnimationModule
    {
        private readonly ParticleSystem s;
        internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.sheetState.enabled; set => s.sheetState.enabled = value; }
        public int numTilesX { get => s.sheetState.numTilesX; set => s.sheetState.numTilesX = value; }
        public int numTilesY { get => s.sheetState.numTilesY; set => s.sheetState.numTilesY = value; }
        public int cycleCount { get => s.sheetState.cycleCount; set => s.sheetState.cycleCount = value; }
        public ParticleSystemAnimationType animation { get => s.sheetState.animation; set => s.sheetState.animation = value; }
        public MinMaxCurve startFrame { get => s.sheetState.startFrame; set => s.sheetState.startFrame = value; }
        public MinMaxCurve frameOverTime { get => s.sheetState.frameOverTime; set => s.sheetState.frameOverTime = value; }
    }

    public struct TrailModule
    {
        private readonly ParticleSystem s;
        internal TrailModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.trailState.enabled; set => s.trailState.enabled = value; }
        public MinMaxCurve lifetime { get => s.trailState.lifetime; set => s.trailState.lifetime = value; }
        public MinMaxCurve widthOverTrail { get => s.trailState.widthOverTrail; set => s.trailState.widthOverTrail = value; }
        public bool dieWithParticles { get => s.trailState.dieWithParticles; set => s.trailState.dieWithParticles = value; }
        public bool inheritParticleColor { get => s.trailState.inheritParticleColor; set => s.trailState.inheritParticleColor = value; }
    }
}

public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
    public float sortingFudge { get; set; }
    public float velocityScale { get; set; }
    public float lengthScale { get; set; } = 2f;
    public Material trailMaterial { get; set; }
}
