// Stand-in for SoftReferenceableAssets (host not available here): plain working behaviour written from the mod's callers.
namespace SoftReferenceableAssets
{

public struct AssetID {}
}
