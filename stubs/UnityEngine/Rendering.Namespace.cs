// Stand-in for UnityEngine.Rendering: plain working behaviour written from the mod's callers.
namespace UnityEngine.Rendering
{

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
