using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI;

/// A small picture of the player's screen in the settings tab, 1920 x 1080 shrunk to fit the lower
/// part of its parent. Whatever the caller draws in Box sits where it will on the real screen, and the
/// handle over it drags the value it stands for (screen pixels at 1080p: x right, y down).
internal sealed class MiniScreen
{
    const float ScreenW = 1920f, ScreenH = 1080f, CaptionH = 30f;
    readonly RectTransform _area, _box, _handle;
    readonly Func<Vector2> _get;
    readonly Action<Vector2> _set;
    Vector2 _anchor, _pivot, _pos, _size;
    float _fit = 0.1f;

    internal RectTransform Box => _box;

    internal MiniScreen(RectTransform parent, string caption, Func<Vector2> get, Action<Vector2> set, Action reset)
    {
        _get = get;
        _set = set;
        _area = ZallarexUI.Rect("MiniScreen", parent);
        _area.anchorMin = Vector2.zero;
        _area.anchorMax = new Vector2(1f, 0.45f);
        _area.offsetMin = new Vector2(12f, 10f);
        _area.offsetMax = new Vector2(-12f, -6f);

        var text = ZallarexUI.Text(_area, "Caption", caption, 16f, Skin.Dim, TextAlignmentOptions.MidlineLeft);
        ZallarexUI.Place(text.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(-130f, CaptionH - 4f));
        text.enableWordWrapping = false;
        var back = ZallarexUI.MakeButton(_area, "Reset", "Reset", reset, 15f);
        ZallarexUI.Place((RectTransform)back.transform, Vector2.one, Vector2.one, Vector2.one, Vector2.zero, new Vector2(120f, CaptionH - 4f));

        var screen = ZallarexUI.Img(_area, "Screen", Skin.White, new Color(0.06f, 0.08f, 0.1f, 0.95f));
        _box = screen.rectTransform;
        ZallarexUI.Place(_box, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -CaptionH), new Vector2(ScreenW * _fit, ScreenH * _fit));
        _box.gameObject.AddComponent<RectMask2D>();
        BookWindow.Border(_box, ZallarexUI.Alpha(Skin.Bronze, 0.9f));

        var handle = ZallarexUI.Img(_box, "Handle", Skin.White, new Color(1f, 0.82f, 0.4f, 0.12f), true);
        _handle = handle.rectTransform;
        BookWindow.Border(_handle, Skin.Gold, 1.5f);
        var drag = handle.gameObject.AddComponent<DragHandle>();
        drag.Space = _box;
        drag.Moved = Move;
        _area.gameObject.SetActive(false);
    }

    internal void SetShown(bool on)
    {
        if (_area.gameObject.activeSelf != on) _area.gameObject.SetActive(on);
    }

    /// Sizes the little screen to the room it has and returns its pixels per real screen pixel.
    internal float Fit()
    {
        Rect r = _area.rect;
        float w = Mathf.Min(r.width, (r.height - CaptionH) * ScreenW / ScreenH);
        _fit = Mathf.Max(0.01f, w / ScreenW);
        _box.sizeDelta = new Vector2(ScreenW * _fit, ScreenH * _fit);
        return _fit;
    }

    /// Lays the handle over what it moves, in the box's own anchoring.
    internal void PlaceHandle(Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        _anchor = anchor; _pivot = pivot; _pos = pos; _size = size;
        ZallarexUI.Place(_handle, anchor, anchor, pivot, pos, size);
        _handle.SetAsLastSibling();
    }

    // The handle's centre stays on the little screen.
    void Move(Vector2 d)
    {
        Rect box = _box.rect;
        Vector2 centre = box.min + Vector2.Scale(_anchor, box.size) + _pos + Vector2.Scale(new Vector2(0.5f, 0.5f) - _pivot, _size);
        Vector2 to = new Vector2(Mathf.Clamp(centre.x + d.x, box.xMin, box.xMax), Mathf.Clamp(centre.y + d.y, box.yMin, box.yMax));
        d = to - centre;
        _pos += d;
        Vector2 v = _get();
        _set(new Vector2(Mathf.Round(v.x + d.x / _fit), Mathf.Round(v.y - d.y / _fit)));
        PlaceHandle(_anchor, _pivot, _pos, _size);
    }
}

/// Reports how far the pointer was dragged, measured in Space (the parent when unset), so what it
/// moves can follow. Space must not move with the drag.
internal sealed class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal RectTransform Space;
    internal Action<Vector2> Moved;
    internal Action Ended;
    Vector2 _last;

    bool Point(PointerEventData e, out Vector2 p) =>
        RectTransformUtility.ScreenPointToLocalPointInRectangle(Space != null ? Space : (RectTransform)transform.parent, e.position, null, out p);

    public void OnBeginDrag(PointerEventData e) { Point(e, out _last); }

    public void OnDrag(PointerEventData e)
    {
        if (!Point(e, out Vector2 p)) return;
        Vector2 d = p - _last;
        _last = p;
        if (d != Vector2.zero) Moved?.Invoke(d);
    }

    public void OnEndDrag(PointerEventData e) { Ended?.Invoke(); }
}
