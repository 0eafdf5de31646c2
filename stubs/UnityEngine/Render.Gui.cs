// Stand-in for UnityEngine (immediate-mode GUI and fonts): plain working behaviour written from the mod's callers; nothing is drawn, labels are listed.
namespace UnityEngine
{

public enum FontStyle { Normal = 0, Bold = 1 }

public sealed class Font : Object {}

public sealed class GUIStyleState
{
    public Color textColor { get; set; }
}

public sealed class GUIStyle
{
    public GUIStyleState normal { get; set; } = new GUIStyleState();
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public GUIStyle() {}
    public GUIStyle(GUIStyle other)
    {
        normal = new GUIStyleState { textColor = other.normal.textColor };
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
    }
}

public sealed class GUISkin : ScriptableObject
{
    public GUIStyle label { get; set; } = new GUIStyle();
}

public static class GUI
{
    public static GUISkin skin { get; set; } = new GUISkin();
    // The labels drawn in this frame's OnGUI pass, in drawing order (Host.Screen shows them).
    public static readonly System.Collections.Generic.List<string> Shown = new System.Collections.Generic.List<string>();
    public static void Label(Rect position, string text, GUIStyle style) => Shown.Add(text);
}
}
