// Stand-in for UnityEngine (particles): plain working behaviour written from the mod's callers; the modules write through to the system, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{

public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
public enum ParticleSystemShapeType { Box = 5 }

public class ParticleSystemRenderer : Renderer {}

/// <summary>
/// Nothing in this stub advances particles over time. Playing emits none, remainingLifetime never
/// counts down, positions never change, and the module settings are only stored. A playing Unity
/// system does all of these.
/// </summary>
public sealed class ParticleSystem : Component
{
    readonly List<Particle> live = new List<Particle>();
    MinMaxGradient startColor, lifeColor;
    ParticleSystemSimulationSpace space;
    ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
    int maxParticles = 1000;
    bool emitOn = true, shapeOn = true, colorOn, velocityOn, forceOn, externalOn, noiseOn;
    float rateMultiplier = 1f, noiseStrength = 1f;
    Vector3 shapePosition, shapeRotation, shapeScale;
    ParticleSystemShapeType shapeType;
    MinMaxCurve velX, velZ, forceX, forceZ;

    public bool isPlaying { get; private set; }
    public int particleCount => live.Count;
    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public ShapeModule shape => new ShapeModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
    public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
    public ExternalForcesModule externalForces => new ExternalForcesModule(this);
    public NoiseModule noise => new NoiseModule(this);

    /// <summary>
    /// withChildren is ignored here, while Unity also plays, stops or clears child particle systems
    /// by default.
    /// </summary>
    public void Play(bool withChildren = true) => isPlaying = true;
    public void Stop(bool withChildren = true) => isPlaying = false;
    public void Clear(bool withChildren = true) => live.Clear();
    public void Emit(int count)
    {
        // Each emitted particle gets a fixed lifetime of 5 and sits at the origin. This ignores
        // the start settings and shape that Unity would apply.
        for (int i = 0; i < count && live.Count < maxParticles; i++) live.Add(new Particle { remainingLifetime = 5f });
    }
    public int GetParticles(Particle[] particles, int size)
    {
        int n = System.Math.Min(System.Math.Min(size, particles.Length), live.Count);
        live.CopyTo(0, particles, 0, n);
        return n;
    }
    public void SetParticles(Particle[] particles, int size)
    {
        live.Clear();
        for (int i = 0; i < size && i < particles.Length; i++)
            if (particles[i].remainingLifetime > 0f) live.Add(particles[i]);
    }

    public struct Particle
    {
        public Vector3 position { get; set; }
        public float remainingLifetime { get; set; }
    }

    public struct MinMaxCurve
    {
        public float constant { get; set; }
        public MinMaxCurve(float constant) { this.constant = constant; }
    }

    public struct MinMaxGradient
    {
        public Color colorMin { get; set; }
        public Color colorMax { get; set; }
        public Gradient gradient { get; set; }
        public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
        public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
        public MinMaxGradient(Gradient gradient) { colorMin = colorMax = default; this.gradient = gradient; }
    }

    public struct MainModule
    {
        readonly ParticleSystem ps;
        internal MainModule(ParticleSystem ps) { this.ps = ps; }
        public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }
        public ParticleSystemScalingMode scalingMode { get => ps.scaling; set => ps.scaling = value; }
        public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
    }

    public struct EmissionModule
    {
        readonly ParticleSystem ps;
        internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
        public bool enabled { get => ps.emitOn; set => ps.emitOn = value; }
        public float rateOverTimeMultiplier { get => ps.rateMultiplier; set => ps.rateMultiplier = value; }
    }

    public struct ShapeModule
    {
        readonly ParticleSystem ps;
        internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
        public bool enabled { get => ps.shapeOn; set => ps.shapeOn = value; }
        public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
        public Vector3 position { get => ps.shapePosition; set => ps.shapePosition = value; }
        public Vector3 rotation { get => ps.shapeRotation; set => ps.shapeRotation = value; }
        public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem ps;
        internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
        public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
        public MinMaxGradient color { get => ps.lifeColor; set => ps.lifeColor = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        readonly ParticleSystem ps;
        internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
        public bool enabled { get => ps.velocityOn; set => ps.velocityOn = value; }
        public MinMaxCurve x { get => ps.velX; set => ps.velX = value; }
        public MinMaxCurve z { get => ps.velZ; set => ps.velZ = value; }
    }

    public struct ForceOverLifetimeModule
    {
        readonly ParticleSystem ps;
        internal ForceOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
        public bool enabled { get => ps.forceOn; set => ps.forceOn = value; }
        public MinMaxCurve x { get => ps.forceX; set => ps.forceX = value; }
        public MinMaxCurve z { get => ps.forceZ; set => ps.forceZ = value; }
    }

    public struct ExternalForcesModule
    {
        readonly ParticleSystem ps;
        internal ExternalForcesModule(ParticleSystem ps) { this.ps = ps; }
        public bool enabled { get => ps.externalOn; set => ps.externalOn = value; }
    }

    public struct NoiseModule
    {
        readonly ParticleSystem ps;
        internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
        public bool enabled { get => ps.noiseOn; set => ps.noiseOn = value; }
        public float strengthMultiplier { get => ps.noiseStrength; set => ps.noiseStrength = value; }
    }
}
}
