/*
 * Resolves a prefab name to its GameObject, first through ZNetScene and then by scanning the
 * game's bundle path table, and caches each answer by name. Paths builds that table lazily, once.
 * NameOf reduces a bundle path to the bare name that Load and AllNames compare against. PlaySound
 * spawns a prefab through Load and hides its visuals so only its audio is heard. TryColors turns a
 * preset word or hex string into a colour pair.
 */
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace ZallaRex.Mage;

/// <summary>
/// Finds and loads any game prefab by name - the registered ones and those only found in
/// the game's asset bundles - and plays a prefab's sounds on their own.
/// </summary>
internal static class FxPreview
{
    private static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();

    /// <summary>
    /// Stays null until the first Paths call fills it.
    /// </summary>
    private static Dictionary<string, AssetID> _paths;

    private static Dictionary<string, AssetID> Paths()
    {
        // Once a table is stored, Paths returns it without reading the asset list again.
        if (_paths != null) return _paths;
        try
        {
            Runtime.MakeAllAssetsLoadable();
            _paths = Runtime.GetAllAssetPathsInBundleMappedToAssetID();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't read Valheim's asset list: {e.Message}"); }
        // If the read throws, an empty table is stored, so the read is not retried and Load can
        // only find prefabs that ZNetScene knows.
        return _paths ?? (_paths = new Dictionary<string, AssetID>());
    }

    private static string NameOf(string path)
    {
        int i = path.LastIndexOf('/');
        string file = i >= 0 ? path.Substring(i + 1) : path;
        // Example: "Assets/fx/vfx_Spark.prefab" becomes "vfx_Spark"; the 7 is the length of
        // ".prefab".
        return file.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)
            ? file.Substring(0, file.Length - 7) : file;
    }

    /// <summary>The Unity object behind any prefab's name - the registered ones and the rest.</summary>
    public static GameObject Load(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // A cached null, or a destroyed object that Unity compares equal to null, is not returned,
        // so a failed lookup runs again on the next call.
        if (_cache.TryGetValue(name, out var cached) && cached != null) return cached;
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        // The whole bundle table is scanned case-insensitively. The first path that loads ends the
        // loop, and a path that throws is logged before the next match is tried.
        if (go == null)
            foreach (var kv in Paths())
                if (kv.Key.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(NameOf(kv.Key), name, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var reference = new SoftReference<GameObject>(kv.Value);
                        reference.Load();
                        if (reference.Asset != null) { go = reference.Asset; break; }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Couldn't load {name}: {e.Message}"); }
                }
        _cache[name] = go;
        return go;
    }

    public static List<string> AllNames(string filter)
    {
        // The case-insensitive set merges a name that both the bundles and ZNetScene report.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in Paths())
            if (kv.Key.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) names.Add(NameOf(kv.Key));
        if (ZNetScene.instance != null)
            foreach (var go in ZNetScene.instance.m_prefabs)
                if (go != null) names.Add(go.name);

        var list = new List<string>();
        foreach (var n in names)
            if (string.IsNullOrEmpty(filter) || n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                list.Add(n);
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    public static bool PlaySound(string name, Vector3 at, float life = 8f)
    {
        var prefab = Load(name);
        if (prefab == null) return false;
        var go = Warrior.VisualFx.SpawnVisual(prefab, at, Quaternion.identity);
        if (go == null) return false;

        // Passing true also reaches inactive children, so hidden parts cannot show once they
        // activate.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;

        bool any = false;
        foreach (var a in go.GetComponentsInChildren<AudioSource>(true))
        {
            // The result is true whenever the prefab has any AudioSource, even one that was
            // already playing.
            any = true;
            if (!a.isPlaying) a.Play();
        }
        // The spawned object is destroyed after life seconds, whether or not it had sound.
        UnityEngine.Object.Destroy(go, life);
        return any;
    }

    /// <summary>
    /// A named preset or any hex colour; for a hex the secondary is the primary darkened.
    /// </summary>
    public static bool TryColors(string name, out Color primary, out Color secondary)
    {
        switch ((name ?? "").ToLowerInvariant())
        {
            case "fire":      primary = new Color(1f, 0.55f, 0.1f); secondary = new Color(1f, 0.18f, 0.02f); return true;
            case "frost":     primary = new Color(0.75f, 0.92f, 1f); secondary = new Color(0.35f, 0.65f, 1f); return true;
            case "lightning": primary = new Color(0.85f, 0.95f, 1f); secondary = new Color(0.45f, 0.6f, 1f); return true;
            case "poison":    primary = new Color(0.55f, 1f, 0.25f); secondary = new Color(0.2f, 0.6f, 0.1f); return true;
            case "spirit":    primary = new Color(0.85f, 0.75f, 1f); secondary = new Color(0.55f, 0.35f, 1f); return true;
            case "blood":     primary = new Color(0.8f, 0.05f, 0.05f); secondary = new Color(0.4f, 0f, 0f); return true;
        }
        string hex = (name ?? "").TrimStart('#');
        // A leading # is stripped and one added back, so "#ff8000" and "ff8000" parse alike.
        if (ColorUtility.TryParseHtmlString("#" + hex, out primary))
        {
            secondary = primary * 0.7f;
            // Scaling by 0.7 also dims alpha, so alpha is reset. Example: (1, 0.5, 0) gives a
            // secondary of (0.7, 0.35, 0).
            secondary.a = 1f;
            return true;
        }
        primary = secondary = Color.white;
        return false;
    }
}
