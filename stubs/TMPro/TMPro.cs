// Stand-in for TMPro (TextMeshPro): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Font assets, text components and an input field that measure and hold text, with sizes
    /// estimated rather than drawn.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196 }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    // A dynamic asset (made from a font) adds any character it is asked for; others know the characters they hold.
    public class TMP_FontAsset : ScriptableObject
    {
        private Font m_sourceFont;
        private HashSet<char> m_characters = new HashSet<char>();

        public Texture2D atlasTexture { get; set; }
        public Material material { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
            asset.m_sourceFont = font;
            asset.atlasTexture = new Texture2D(1024, 1024, TextureFormat.RGBA32, false);
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            asset.material.SetTexture("_MainTex", asset.atlasTexture);
            asset.material.SetFloat("_TextureWidth", 1024f);
            asset.material.SetFloat("_TextureHeight", 1024f);
            asset.material.SetFloat("_GradientScale", 10f);
            return asset;
        }

        // The fonts on this computer are the fonts the host has loaded.
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            {
                string n = f.name.Replace(" ", "");
                string family = familyName.Replace(" ", "");
                if (n == family + "-" + styleName.Replace(" ", "") || (styleName == "Regular" && n == family))
                {
                    return CreateFontAsset(f);
                }
            }
            return null;
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (m_characters.Contains(character) || (tryAddCharacter && m_sourceFont != null && m_characters.Add(character)))
            {
                return true;
            }
            return searchFallbacks && fallbackFontAssetTable.Exists(f => f != null && f != this && f.HasCharacter(character, false, tryAddCharacter));
        }
    }

    public static class ShaderUtilities
    {
        /// <summary>
        /// Only _ScaleRatioA is written here; TMP also updates _ScaleRatioB and _ScaleRatioC.
        /// </summary>
        public static void UpdateShaderRatios(Material mat)
        {
            float gradient = mat.GetFloat("_GradientScale");
            if (gradient <= 0f)
            {
                return;
            }
            float weight = Mathf.Max(mat.GetFloat("_WeightNormal"), mat.GetFloat("_WeightBold")) / 4f;
            float t = Mathf.Max(1f, weight + mat.GetFloat("_FaceDilate") + mat.GetFloat("_OutlineWidth") + mat.GetFloat("_OutlineSoftness"));
            mat.SetFloat("_ScaleRatioA", (gradient - 1f) / (gradient * t));
        }
    }

    // No glyphs are drawn: sizes are estimated from the text, half an em per character and 1.2 em per line.
    public class TMP_Text : MaskableGraphic
    {
        private Material m_sharedMaterial;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float preferredHeight => Measure(text, rectTransform.rect.width).y;

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font?.material;
            set => m_sharedMaterial = value;
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return Measure(text, width);
        }

        /// <summary>
        /// Empty here, whereas TMP rebuilds the text mesh and its text info on this call.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }

        /// <summary>
        /// Empty here, whereas TMP recomputes the mesh padding from the material's shader values.
        /// </summary>
        public void UpdateMeshPadding()
        {
        }

        internal static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

        // Width of the longest line and total height, wrapping words at the given width (0 = no limit).
        internal Vector2 Measure(string s, float width)
        {
            // With auto-sizing on, text is measured at fontSizeMax here; TMP would shrink the
            // size, down to fontSizeMin, until the text fits.
            float size = enableAutoSizing ? fontSizeMax : fontSize, em = size * 0.5f, line = size * (1.2f + lineSpacing * 0.01f);
            int lines = 0, widest = 0;
            foreach (string paragraph in (richText ? Plain(s) : s ?? "").Split('\n'))
            {
                int n = -1;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    if (n >= 0 && enableWordWrapping && width > 0f && (n + 1 + word.Length) * em > width)
                    {
                        lines++;
                        n = -1;
                    }
                    n += 1 + word.Length;
                    widest = Mathf.Max(widest, n);
                }
            }
            return new Vector2(widest * em, lines * line);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine = 0 }

        private string m_text = "";

        public UnityEvent<string> onValueChanged { get; set; } = new UnityEvent<string>();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset fontAsset { get; set; }
        /// <summary>
        /// Has no setter, so it is always false here; TMP reports whether the field holds keyboard
        /// focus.
        /// </summary>
        public bool isFocused { get; }

        public string text
        {
            get => m_text;
            set
            {
                string v = value ?? "";
                if (lineType == LineType.SingleLine)
                {
                    v = v.Replace("\r", "").Replace("\n", "");
                }
                if (characterLimit > 0 && v.Length > characterLimit)
                {
                    v = v.Substring(0, characterLimit);
                }
                if (v == m_text)
                {
                    return;
                }
                m_text = v;
                if (textComponent != null)
                {
                    textComponent.text = v;
                }
                if (placeholder != null)
                {
                    placeholder.enabled = v.Length == 0;
                }
                onValueChanged.Invoke(v);
            }
        }
    }
}
