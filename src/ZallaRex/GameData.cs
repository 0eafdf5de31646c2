/*
 * Keeps status-effect factories keyed by name. AddStatusEffect inserts at once if an ObjectDB
 * already exists. Harmony postfixes on Awake and CopyOtherDB run Loaded, which calls every hook
 * and then inserts a freshly made instance of each registered effect. Embedded textures and
 * sprites are cached by file name, including lookups that fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// The mod's own game data: its status effects, put into ObjectDB each time the game loads one (a same-named
// effect is replaced), the hooks run on each load, and its embedded art ("LegacyOfTheEinherjar.<file>").
internal static class GameData
{
    /// <summary>
    /// Loaded iterates over a copy of this list, so a hook may add hooks without breaking the loop.
    /// </summary>
    internal static readonly List<Action<ObjectDB>> OnObjectDB = new List<Action<ObjectDB>>();
    /// <summary>
    /// Registration order is kept, and each name appears at most once.
    /// </summary>
    private static readonly List<KeyValuePair<string, Func<StatusEffect>>> _effects = new List<KeyValuePair<string, Func<StatusEffect>>>();
    private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

    internal static void AddStatusEffect<T>(string name, string displayName, Func<Sprite> icon) where T : StatusEffect
    {
        // Each call creates a new instance, so every ObjectDB gets its own object. If the icon
        // callback throws, the failure is logged and the effect is still made, with no icon.
        StatusEffect Make()
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = displayName;
            try { se.m_icon = icon?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning("Icon of " + name + ": " + e.Message); }
            return se;
        }
        // Registering a name again replaces its earlier factory.
        _effects.RemoveAll(e => e.Key == name);
        _effects.Add(new KeyValuePair<string, Func<StatusEffect>>(name, Make));
        if (ObjectDB.instance != null) Put(ObjectDB.instance, name, Make);
    }

    private static void Put(ObjectDB db, string name, Func<StatusEffect> make)
    {
        if (db.m_StatusEffects == null) return;
        // Removing same-named entries first leaves exactly one copy after repeated loads; null
        // entries are left alone.
        db.m_StatusEffects.RemoveAll(s => s != null && s.name == name);
        db.m_StatusEffects.Add(make());
    }

    // The hooks first: the effects' icons come from the skill icons they set.
    private static void Loaded(ObjectDB db)
    {
        if (db == null) return;
        // Each hook's exception is logged on its own, so one failing hook stops neither the others
        // nor the effect insertion.
        foreach (Action<ObjectDB> a in OnObjectDB.ToArray())
        {
            try { a(db); }
            catch (Exception e) { Plugin.Log.LogWarning("ObjectDB hook: " + e); }
        }
        foreach (KeyValuePair<string, Func<StatusEffect>> e in _effects) Put(db, e.Key, e.Value);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class AwakePatch
    {
        private static void Postfix(ObjectDB __instance) => Loaded(__instance);
    }

    /// <summary>
    /// CopyOtherDB replaces the database contents, so the effects must be put back after it too.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class CopyPatch
    {
        private static void Postfix(ObjectDB __instance) => Loaded(__instance);
    }

    internal static Texture2D EmbeddedTexture(string file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        if (_textures.TryGetValue(file, out Texture2D t)) return t;
        try
        {
            // Resources are named with this prefix plus the file name.
            using (Stream s = typeof(GameData).Assembly.GetManifestResourceStream("LegacyOfTheEinherjar." + file))
            {
                if (s != null)
                {
                    MemoryStream bytes = new MemoryStream();
                    s.CopyTo(bytes);
                    // A missing resource leaves t null.
                    t = LoadTexture(bytes.ToArray(), file);
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Texture " + file + ": " + e.Message); }
        // Null is cached too, so a missing or broken file is tried only once.
        _textures[file] = t;
        return t;
    }

    internal static Sprite EmbeddedIcon(string file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        // Sprites are cached the same way; a null texture caches a null sprite.
        if (!_icons.TryGetValue(file, out Sprite s)) _icons[file] = s = MakeSprite(EmbeddedTexture(file), file);
        return s;
    }

    internal static Texture2D LoadTexture(byte[] data, string name)
    {
        if (data == null || data.Length == 0) return null;
        // The 2x2 size is a placeholder that LoadImage replaces with the image's size. Bytes that
        // cannot be decoded give null.
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
        return ImageConversion.LoadImage(t, data) ? t : null;
    }

    internal static Sprite MakeSprite(Texture2D t, string name, Vector4 border = default)
    {
        if (t == null) return null;
        // Centre pivot, 100 pixels per unit, and a full-rect mesh, so the border can drive
        // 9-slicing.
        Sprite s = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, border);
        s.name = name;
        return s;
    }

    // The icon of the first of these items the game has.
    internal static Sprite ItemIcon(ObjectDB db, params string[] items)
    {
        if (db == null || items == null) return null;
        foreach (string item in items)
        {
            GameObject go = string.IsNullOrEmpty(item) ? null : db.GetItemPrefab(item);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData?.m_shared?.m_icons : null;
            // Items that are missing, have no ItemDrop, or have no first icon are skipped.
            if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
        }
        return null;
    }
}
