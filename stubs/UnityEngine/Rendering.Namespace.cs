// Stand-in for UnityEngine.Rendering (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine.Rendering
{

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
