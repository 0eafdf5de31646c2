/*
 * Draws the Paladin's Conviction as a row of pips plus a shrinking timer line. Create builds it
 * once, and Tick refreshes it every frame. Tick first decides whether the bar is visible. It
 * rebuilds the pips through Layout whenever the pool's maximum changes, and repaints them only
 * when the held count differs from the last one painted. Placement and HUD-edit dragging are
 * handed to a HudMover built in Create.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ZallaRex.Paladin;

namespace ZallaRex.UI;

/// The Paladin's Conviction points: one pip per point the pool can hold, lit for the points held, and a
/// line under them running down until the next point falls off. Shown to a Paladin with the Conviction
/// talent; with "Hide Conviction Bar When Empty" it hides while empty, except in HUD edit mode.
internal sealed class ConvictionBar : MonoBehaviour
{
    /// <summary>
    /// Sizes in UI units: the edge of a square pip, the gap between pips, and the padding inside
    /// the frame.
    /// </summary>
    const float Pip = 34f, PipGap = 6f, Pad = 12f;
    /// <summary>
    /// These tints are used only when the skin has no pip sprite for that state.
    /// </summary>
    static readonly Color Lit = new Color(1f, 0.84f, 0.42f), Unlit = new Color(0.12f, 0.1f, 0.08f, 0.85f);

    RectTransform _rt, _timer;
    readonly List<Image> _pips = new List<Image>();
    HudMover _mover;
    /// <summary>
    /// -1 never equals a real count, so the first visible Tick always runs Layout and the first
    /// repaint.
    /// </summary>
    int _max = -1, _lit = -1;

    internal static ConvictionBar Create(RectTransform root)
    {
        var rt = ZallarexUI.Rect("ZallaRex_Conviction", root);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        var bar = rt.gameObject.AddComponent<ConvictionBar>();
        bar._rt = rt;
        var frame = ZallarexUI.Img(rt, "Frame", Skin.ConvictionFrame ?? Skin.Panel, Color.white, true);
        ZallarexUI.Fill(frame.rectTransform);
        frame.gameObject.AddComponent<HoverTip>().Text = Tip;
        var line = ZallarexUI.Img(rt, "Timer", Skin.White, ZallarexUI.Alpha(Lit, 0.85f));
        bar._timer = line.rectTransform;
        bar._mover = new HudMover(rt, root, ZallarexConfig.ConvictionX, ZallarexConfig.ConvictionY, ZallarexConfig.ConvictionScale, 0.3f, 3f);
        bar.ApplyPlacement();
        // The bar starts hidden; Tick shows it once the player has Conviction.
        rt.gameObject.SetActive(false);
        return bar;
    }

    /// <summary>
    /// Built each time the tooltip is shown. The countdown line appears only while points are held;
    /// CeilToInt makes 0.2 s read as 1s.
    /// </summary>
    static string Tip()
    {
        int n = PalConviction.Points;
        string s = $"<color=#ffd56a>Conviction</color>  {n} / {PalConviction.Max}\n" +
                   $"+{PalConviction.DamagePercent():0.#}% damage, +{PalConviction.Percent():0.#}% healing, {PalConviction.Percent():0.#}% less damage taken";
        return n > 0 ? s + $"\n<color=#bfb59e>A point falls off in {Mathf.CeilToInt(PalConviction.TimeLeft)}s</color>" : s;
    }

    internal void ApplyPlacement() => _mover.Apply();

    internal void ResetPlacement() => _mover.Reset();

    // One pip per point the pool can hold.
    void Layout(int max)
    {
        foreach (var p in _pips) Destroy(p.gameObject);
        _pips.Clear();
        for (int i = 0; i < max; i++)
        {
            var pip = ZallarexUI.Img(_rt, "Pip" + (i + 1), null, Color.white);
            ZallarexUI.At(pip.rectTransform, Pad + i * (Pip + PipGap), Pad, Pip, Pip);
            pip.preserveAspect = true;
            _pips.Add(pip);
        }
        // Example with a pool of 3: 2*12 + 3*34 + 2*6 = 138 wide, and 2*12 + 34 + 6 = 64 tall.
        float w = 2f * Pad + max * Pip + (max - 1) * PipGap;
        _rt.sizeDelta = new Vector2(w, 2f * Pad + Pip + 6f);
        // The timer line spans the inner width, 3 units thick, 3 units above the pips.
        ZallarexUI.At(_timer, Pad, Pad + Pip + 3f, w - 2f * Pad, 3f);
        _max = max;
        // The new pips are unpainted, so clearing _lit forces the repaint below.
        _lit = -1;
    }

    internal void Tick()
    {
        bool has = Player.m_localPlayer != null && PalConviction.Has;
        int points = has ? PalConviction.Points : 0;
        bool hideEmpty = PalConfig.ConvictionHideEmpty != null && PalConfig.ConvictionHideEmpty.Value;
        // && binds before ||, so HUD edit mode shows the bar even with ShowHud off or the pool
        // empty. It still needs the player to have Conviction.
        bool show = has && (HudEdit.Active || ZallarexConfig.ShowHud.Value && (points > 0 || !hideEmpty));
        if (gameObject.activeSelf != show) gameObject.SetActive(show);
        // While hidden, nothing else is updated, including the mover.
        if (!show) return;
        if (PalConviction.Max != _max) Layout(PalConviction.Max);
        if (points != _lit)
        {
            _lit = points;
            for (int i = 0; i < _pips.Count; i++)
            {
                bool on = i < points;
                Sprite art = on ? Skin.ConvictionPip : Skin.ConvictionPipEmpty;
                // Without art, a plain white sprite is tinted Lit or Unlit instead.
                _pips[i].sprite = art ?? Skin.White;
                _pips[i].color = art != null ? Color.white : on ? Lit : Unlit;
            }
        }
        // Fraction of the point's duration still left; the Max guards against a zero duration.
        // Example: 3 s left of 12 gives a scale of 0.25.
        float left = points > 0 ? PalConviction.TimeLeft / Mathf.Max(0.01f, PalConviction.Duration) : 0f;
        _timer.localScale = new Vector3(Mathf.Clamp01(left), 1f, 1f);
        _mover.Tick(HudEdit.Active);
    }
}
