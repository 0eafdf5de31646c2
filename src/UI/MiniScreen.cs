using System;
using UnityEngine;

namespace ZallaRex.UI;

internal sealed class MiniScreen
{
    internal RectTransform Box { get; }
    internal MiniScreen(RectTransform parent, string caption, Func<Vector2> get, Action<Vector2> set, Action reset) { Box = ZallarexUI.Rect("MiniScreen", parent); }
    internal void SetShown(bool on) { }
    internal float Fit() => 1f;
    internal void PlaceHandle(Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size) { }
}
