using UnityEngine;

namespace ZallaRex.UI;

internal sealed class ConvictionBar : MonoBehaviour
{
    internal static ConvictionBar Create(RectTransform root) => null;
    internal void ApplyPlacement() { }
    internal void ResetPlacement() { }
    internal void Tick() { }
}
