// Stand-in for UnityEngine (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public sealed class ParticleSystem : Component { public struct MinMaxCurve {} public struct MinMaxGradient {} public struct Particle {} }
}
