using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ZallaRex.UI
{
    // The fonts the mod's own labels draw with.
    //
    // Valheim's own faces (Averia Sans Bold, Norse) ship with the game and are always there.
    // A system font is looked for the first time it is asked for; a font that is not on this
    // computer falls back to Averia Sans Bold.
    internal static class ZallarexFonts
    {
        internal const string Default = "Averia Sans Bold";

        private sealed class Spec
        {
            public string Name, Family, Style, Valheim;
            public Spec(string name, string family, string style, string valheim = null)
            { Name = name; Family = family; Style = style; Valheim = valheim; }
        }

        /// <summary>
        /// The first entry has neither a Valheim name nor a family; Get handles Default before it
        /// looks in this table.
        /// </summary>
        private static readonly Spec[] All =
        {
            new Spec(Default,          null,                  null,      null),
            new Spec("Averia Sans",    null,                  null,      "Valheim-AveriaSansLibre"),
            new Spec("Averia Serif",   null,                  null,      "Valheim-AveriaSerifLibre"),
            new Spec("Norse",          null,                  null,      "Valheim-Norsebold"),
            new Spec("Arial",          "Arial",               "Bold"),
            new Spec("Bahnschrift",    "Bahnschrift",         "Regular"),
            new Spec("Cambria",        "Cambria",             "Bold"),
            new Spec("Candara",        "Candara",             "Bold"),
            new Spec("Comic Sans",     "Comic Sans MS",       "Bold"),
            new Spec("Consolas",       "Consolas",            "Bold"),
            new Spec("Franklin Gothic","Franklin Gothic Medium","Regular"),
            new Spec("Gabriola",       "Gabriola",            "Regular"),
            new Spec("Georgia",        "Georgia",             "Bold"),
            new Spec("Impact",         "Impact",              "Regular"),
            new Spec("Ink Free",       "Ink Free",            "Regular"),
            new Spec("Lucida Console", "Lucida Console",      "Regular"),
            new Spec("MV Boli",        "MV Boli",             "Regular"),
            new Spec("Palatino",       "Palatino Linotype",   "Bold"),
            new Spec("Segoe Print",    "Segoe Print",         "Bold"),
            new Spec("Segoe Script",   "Segoe Script",        "Bold"),
            new Spec("Segoe UI Black", "Segoe UI",            "Black"),
            new Spec("Times New Roman","Times New Roman",     "Bold"),
            new Spec("Trebuchet",      "Trebuchet MS",        "Bold"),
            new Spec("Verdana",        "Verdana",             "Bold"),
        };

        internal static readonly string[] Names = Array.ConvertAll(All, s => s.Name);

        private static readonly Dictionary<string, TMP_FontAsset> _made = new Dictionary<string, TMP_FontAsset>();
        private static readonly HashSet<string> _missing = new HashSet<string>();

        // The material properties that describe a font's atlas; Retarget copies them from the new font.
        private static readonly string[] SheetProps =
            { "_TextureWidth", "_TextureHeight", "_GradientScale", "_WeightNormal", "_WeightBold" };

        // Made on first request, not on Awake.
        internal static TMP_FontAsset Get(string name)
        {
            // An empty name or the default returns ZallarexUI.Font, finding and storing it the
            // first time.
            if (string.IsNullOrEmpty(name) || name == Default) return ZallarexUI.Font != null ? ZallarexUI.Font : (ZallarexUI.Font = ZallarexUI.FindFont());
            // The f != null test catches a cached asset Unity has since destroyed; that name is
            // then built again.
            if (_made.TryGetValue(name, out var f) && f != null) return f;
            // A name that failed once is not retried, and the "isn't on this computer" line is
            // only logged once.
            if (_missing.Contains(name)) return null;

            // A name not in All leaves s null, resolves to nothing and is recorded as missing.
            var s = Array.Find(All, x => x.Name == name);
            TMP_FontAsset resolved = null;
            try
            {
                if (s != null && s.Valheim != null)
                {
                    // An asset with the exact name wins over one whose name only starts with it.
                    TMP_FontAsset loose = null;
                    // FindObjectsOfTypeAll also returns loaded assets that no scene object uses,
                    // and the fonts of the game are found among them.
                    foreach (var a in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    {
                        if (a == null || !ZallarexUI.Draws(a) || !a.name.StartsWith(s.Valheim, StringComparison.OrdinalIgnoreCase)) continue;
                        if (a.name == s.Valheim) { resolved = a; break; }
                        if (loose == null) loose = a;
                    }
                    if (resolved == null) resolved = loose;
                }
                else if (s != null && s.Family != null)
                {
                    // Looks the family up among the installed system fonts at 90 points. When the
                    // asked-for style is missing, Regular is tried before giving up.
                    resolved = TMP_FontAsset.CreateFontAsset(s.Family, s.Style ?? "Regular", 90);
                    if (resolved == null && (s.Style ?? "Regular") != "Regular")
                        resolved = TMP_FontAsset.CreateFontAsset(s.Family, "Regular", 90);
                    if (resolved != null)
                    {
                        resolved.name = "ZallaRex " + s.Name;
                        // Glyphs the system font lacks are drawn from the default face.
                        var fallback = Get(Default);
                        if (fallback != null)
                            resolved.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback };
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fonts: " + name + ": " + e.Message); resolved = null; }

            if (resolved == null)
            {
                _missing.Add(name);
                Plugin.Log.LogInfo("Fonts: " + name + " isn't on this computer; using " + Default + ".");
                return null;
            }
            _made[name] = resolved;
            return resolved;
        }

        // Whether the named face can be found.
        internal static bool Available(string name) => Get(name) != null;

        // The requested face, or Averia Sans Bold when it is not on this computer.
        internal static TMP_FontAsset Resolve(string name) => Get(name) ?? Get(Default);

        // Retarget every label under root.
        internal static void Apply(Transform root, string name)
        {
            // Null only when even the default face cannot be found, and then no label changes.
            var f = Resolve(name);
            if (root == null || f == null) return;
            foreach (var t in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Labels already on this font are left alone.
                if (t == null || t.font == f) continue;
                SetFont(t, f);
            }
        }

        // A label holding a material instance of another font would keep that instance bound to
        // the old atlas, so the instance is retargeted to the new font first.
        private static void SetFont(TextMeshProUGUI t, TMP_FontAsset f)
        {
            var own = t.fontSharedMaterial;
            var shared = f.material;
            // Counts as a label's own instance only when the name ends in " (Instance)" and the
            // material is neither the new font's material nor the current font's.
            bool instance = own != null && shared != null && own != shared
                            && (t.font == null || own != t.font.material)
                            && own.name.EndsWith(" (Instance)", StringComparison.Ordinal);
            if (instance) Retarget(own, f);
            t.font = f;
            // Padding depends on the material's values, so it is worked out again after the swap.
            if (instance) t.UpdateMeshPadding();

            // Turning the label off and on forces TMP to rebuild it with the new font.
            if (t.isActiveAndEnabled) { t.enabled = false; t.enabled = true; }

            try
            {
                var mat = t.fontSharedMaterial;
                var cr = t.canvasRenderer;
                // Pushes the material and atlas to the renderer now, not on the next rebuild.
                if (cr != null && mat != null && f.atlasTexture != null)
                    cr.SetMaterial(mat, f.atlasTexture);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Fonts: " + t.name + ": " + e.Message); }
        }

        private static void Retarget(Material own, TMP_FontAsset f)
        {
            var shared = f.material;

            // The keywords are read before the shader swap and written back after it, so the
            // instance keeps the effects it had turned on.
            if (shared.shader != null && own.shader != shared.shader)
            {
                var keywords = own.shaderKeywords;
                own.shader = shared.shader;
                own.shaderKeywords = keywords;
            }
            own.SetTexture("_MainTex", f.atlasTexture != null ? f.atlasTexture : shared.GetTexture("_MainTex"));
            foreach (var p in SheetProps)
                if (shared.HasProperty(p) && own.HasProperty(p)) own.SetFloat(p, shared.GetFloat(p));
            // Shader ratios depend on the values just copied; a failure here leaves the material
            // as it is.
            try { TMPro.ShaderUtilities.UpdateShaderRatios(own); } catch { }
        }

        // The name as a picker shows it, marked when the face is not on this computer.
        internal static string Label(string name)
        {
            // The mark uses rich text. Calling Available can build or look up the face on first
            // use.
            if (!Available(name)) return name + " <size=70%><color=#bfb59e>(not on this computer)</color></size>";
            return name;
        }
    }
}
