// Stand-in for SoftReferenceableAssets (the game's asset bundles): plain working behaviour written from the mod's callers.
using System.Collections.Generic;

namespace SoftReferenceableAssets
{
public readonly struct AssetID
{
    public readonly string m_path;

    public AssetID(string path) => m_path = path;
}

public static class Runtime
{
    public static readonly Dictionary<string, UnityEngine.Object> s_bundle = new Dictionary<string, UnityEngine.Object>();
    public static bool s_allLoadable;

    public static void MakeAllAssetsLoadable() => s_allLoadable = true;

    public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID()
    {
        var paths = new Dictionary<string, AssetID>();
        foreach (string path in s_bundle.Keys) paths[path] = new AssetID(path);
        return paths;
    }
}

public class SoftReference<T> where T : UnityEngine.Object
{
    public AssetID m_assetID;

    public SoftReference(AssetID assetID) => m_assetID = assetID;

    public T Asset { get; private set; }

    public void Load()
    {
        if (Runtime.s_allLoadable && m_assetID.m_path != null && Runtime.s_bundle.TryGetValue(m_assetID.m_path, out UnityEngine.Object asset)) Asset = asset as T;
    }
}
}
