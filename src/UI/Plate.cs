using UnityEngine;

namespace ZallaRex.UI;

internal sealed class Plate
{
    internal static readonly string[] Styles = { "Minimal", "Classic", "Minimal 2" };
    internal RectTransform Rt { get; }
    internal float ArtHeight { get; private set; }

    internal Plate(RectTransform parent) { Rt = ZallarexUI.Rect("Plate", parent); }
    internal void Show(Character c, Vector2 localPos, float scale) { }
    internal void ShowMember(PartyMember m, Vector2 pos, float scale) { }
    internal void ShowSample(Vector2 pos, float scale) { }
    internal void Hide() { }
    internal void Forget() { }
    internal void Destroy() { }
    internal static void Place(RectTransform r, float x, float y, float w, float h) { }
    internal static bool IsDebuff(StatusEffect se) => false;
    internal static float ShieldOn(Player p) => 0f;
}
