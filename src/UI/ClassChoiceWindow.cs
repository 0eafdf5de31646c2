using UnityEngine;

namespace ZallaRex.UI;

internal sealed class ClassChoiceWindow : MonoBehaviour
{
    internal bool IsOpen => gameObject.activeSelf;
    internal static ClassChoiceWindow Create(RectTransform root) => null;
    internal void Open() { }
    internal void Close() { }
    internal void Rebuild() { }
}
