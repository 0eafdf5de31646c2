using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    // Mouse wheel scrolling for ZallaRex's ScrollRects.
    //
    // The wheel delta that reaches the UI is not reliable, so ZallaRex does not scroll by
    // sensitivity*delta. Instead: take the largest delta seen so far as one "click",
    // turn each delta into a direction, and move the content a fixed, view-scaled
    // distance per click. Our own clamp keeps the view in bounds.
    internal sealed class WheelScroll : MonoBehaviour, IScrollHandler
    {
        private ScrollRect _sr;

        internal static void Add(ScrollRect sr)
        {
            if (sr == null) return;
            // Zero sensitivity leaves ScrollRect's own wheel handling with nothing to move, so
            // only this component scrolls the content.
            sr.scrollSensitivity = 0f;      // the base class should produce nothing at all
            var ws = sr.GetComponent<WheelScroll>() ?? sr.gameObject.AddComponent<WheelScroll>();
            ws._sr = sr;
        }

        private static float _unit;         // the wheel's session-typical delta (one "click")

        public void OnScroll(PointerEventData e)
        {
            if (_sr == null || _sr.content == null || e == null) return;
            float d = e.scrollDelta.y;
            if (Mathf.Abs(d) < 0.0001f) return;
            // _unit only grows and is static, so every ScrollRect shares it. With deltas of 120
            // seen, a later 40 gives dir 0.33, while a 120 gives a full step.
            _unit = Mathf.Max(_unit, Mathf.Abs(d));

            float dir = d / _unit;
            RectTransform vp = _sr.viewport != null ? _sr.viewport : (RectTransform)_sr.transform;
            RectTransform ct = _sr.content;
            float viewH = vp.rect.height;
            float contentH = ct.rect.height * Mathf.Abs(ct.localScale.y);
            float maxScroll = Mathf.Max(0f, contentH - viewH);
            if (maxScroll <= 0f) return;

            float spd = ZallarexConfig.ScrollSpeed != null ? ZallarexConfig.ScrollSpeed.Value : 1f;
            // For example, a 400-high view at speed 1 moves max(60, 100) = 100 per click. Views
            // under 240 high still move at least 60.
            float step = Mathf.Max(60f, viewH * 0.25f) * spd;      // 25% of the view per click
            var p = ct.anchoredPosition;
            p.y = Mathf.Clamp(p.y - dir * step, 0f, maxScroll);
            ct.anchoredPosition = p;
            // Clears inertia so the ScrollRect doesn't keep drifting after the jump.
            _sr.StopMovement();
        }
    }
}
