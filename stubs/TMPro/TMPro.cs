// Stand-in for TMPro (host not available here): plain working behaviour written from the mod's callers.
namespace TMPro
{

public class TMP_Text : UnityEngine.UI.MaskableGraphic {}
public class TextMeshProUGUI : TMP_Text {}
public class TMP_FontAsset : UnityEngine.ScriptableObject {}
public class TMP_InputField : UnityEngine.UI.Selectable {}
public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196 }
}
