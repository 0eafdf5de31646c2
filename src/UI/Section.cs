/*
 * Builds and lays out one horizontal row of status icons for a nameplate, in one of three looks:
 * art plates assembled from left, middle and right pieces, a Minimal dim band, or Compact framed
 * slots. The constructor creates the root, the end pieces and a hidden title. Set then computes
 * slot centers for up to ten entries, grows pooled images and texts on demand, and records the
 * width and whether any rate line is shown. Callers read Width and Height after Set and position
 * the row with MoveTo, which applies Scale and reserves title space. Compact is checked before
 * Minimal, so it wins when both are set.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI;

internal sealed class Section
{
    /// <summary>
    /// These heights are unscaled. RawHeight picks one by mode and by whether any entry shows a
    /// rate line, and the taller rate variants leave room for that line.
    /// </summary>
    internal const float RowH = 172f;
    internal const float RateRowH = 212f;
    internal const float PanelH = 151f;     // visual panel height; RowH is bounds with margin
    internal const float IconSize = 78f;
    internal static readonly UnityEngine.Color DpsRed = new UnityEngine.Color(1f, 0.32f, 0.27f);
    internal static readonly UnityEngine.Color HpsGreen = new UnityEngine.Color(0.45f, 1f, 0.4f);

    // Natural px sizes [Left, Middle, Right] for the modular row pieces, by aspect.
    static readonly Dictionary<string, Vector2[]> Sizes = new Dictionary<string, Vector2[]>
    {
        ["buff"] = new[] { new Vector2(209, 151), new Vector2(337, 137), new Vector2(219, 151) },
        ["debuff"] = new[] { new Vector2(219, 151), new Vector2(338, 137), new Vector2(208, 151) },
        ["weak"] = new[] { new Vector2(205, 154), new Vector2(351, 146), new Vector2(211, 153) },
        ["resist"] = new[] { new Vector2(216, 154), new Vector2(351, 145), new Vector2(203, 155) },
        ["immune"] = new[] { new Vector2(237, 192), new Vector2(386, 159), new Vector2(239, 200) },
    };

    /// <summary>
    /// Set recomputes this on every call and RawHeight reads it, so Height is only current after
    /// Set has run.
    /// </summary>
    bool _hasRates;
    readonly RectTransform _root;
    readonly string _kind;
    readonly float _k;           // per-kind asset scale factor
    readonly Vector2 _l, _m, _r; // scaled piece sizes
    readonly Image _left, _right;
    /// <summary>
    /// Entries beyond ten are dropped. Ten entries need at most ten slots in every mode, so the
    /// pools never grow past that.
    /// </summary>
    const int MaxItems = 10;
    internal bool Minimal;
    internal bool Compact;
    Image _divider;
    const float CompactSlotW = 94f;
    const float CompactFrame = 86f;
    const float CompactIcon = 66f;
    const float CompactRowH = 130f;
    const float CompactRateRowH = 168f;
    Image _miniBg;
    const float MiniSlotW = 108f;
    const float MiniRowH = 136f;
    const float MiniRateRowH = 176f;
    float RawWidth;
    float RawHeight => Compact ? (_hasRates ? CompactRateRowH : CompactRowH)
        : Minimal ? (_hasRates ? MiniRateRowH : MiniRowH) : _hasRates ? RateRowH : RowH;
    internal float Height => (RawHeight + (ShowTitle ? TitleH : 0f)) * Scale;
    /// <summary>
    /// The base gap is 30 for "Minimal 2" and 14 otherwise, plus 40 per step of SpaceH away from 1,
    /// and it never goes below -30. For example, SpaceH 0 gives -26, SpaceH 1 gives 14 and SpaceH 3
    /// gives 94.
    /// </summary>
    internal static float Gap =>
        Mathf.Max(-30f, ((NpOptions.Current.Style == "Minimal 2" ? 30f : 14f)
            + (Mathf.Clamp(NpOptions.Current.SpaceH, 0f, 3f) - 1f) * 40f));
    internal float Width => RawWidth * Scale;
    internal bool Visible { get; private set; }
    /// <summary>
    /// Set raises this whenever pooled objects are appended, so the sibling order is restored once
    /// after growth rather than on every call.
    /// </summary>
    bool _reorder = true;
    internal float Scale = 1f;
    readonly List<Image> _frames = new List<Image>();
    readonly List<Image> _frameBgs = new List<Image>();
    readonly List<TextMeshProUGUI> _rates = new List<TextMeshProUGUI>();

    readonly List<Image> _mids = new List<Image>();
    readonly List<Image> _icons = new List<Image>();
    readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
    readonly List<float> _slotX = new List<float>();
    internal int Row = 1;
    
    /// <summary>
    /// The tint is read only when a compact frame is created, so every frame of a section keeps its
    /// kind's color.
    /// </summary>
    Color FrameTint() => _kind switch
    {
        "buff" or "weak" => new Color(0.50f, 0.85f, 0.40f),
        "debuff" or "resist" => new Color(0.92f, 0.32f, 0.26f),
        _ => new Color(0.72f, 0.42f, 0.95f),
    };
    static string TitleOf(string kind) => kind switch
    {
        "buff" => "Buffs", "debuff" => "Debuffs",
        "weak" => "Weaknesses", "resist" => "Resistances", _ => "Immunities",
    };

    internal Section(RectTransform parent, string kind)
    {
        _kind = kind;
        _root = ZallarexUI.Rect("Section_" + kind, parent);
        Plate.Place(_root, 0, 0, 10, RowH);
        var s = Sizes[kind];
        // Immunity art is drawn at 0.8 scale, so the immune left piece becomes 189.6 by 153.6
        // instead of 237 by 192.
        _k = kind == "immune" ? 0.8f : 1f;
        _l = s[0] * _k; _m = s[1] * _k; _r = s[2] * _k;
        _left = Piece("L", Skin.Np(kind + "_l"));
        _right = Piece("R", Skin.Np(kind + "_r"));
        _title = ZallarexUI.Text(_root, "Title", TitleOf(kind), 34f,
            new Color(0.95f, 0.85f, 0.60f), TextAlignmentOptions.Midline);
        _title.enableWordWrapping = false;
        _title.overflowMode = TextOverflowModes.Overflow;
        // clean thin black outline + slight bold
        _title.outlineWidth = 0.25f;
        _title.outlineColor = new Color32(0, 0, 0, 255);
        _title.fontStyle = TMPro.FontStyles.Bold;
        // pinned just above the plate, content top = root top (no layout recentering)
        var tr = _title.rectTransform;
        // Stretching across the top edge with a bottom pivot puts the title's box above the root.
        // The -2 offset lets it overlap the plate by two pixels.
        tr.anchorMin = new Vector2(0f, 1f); tr.anchorMax = new Vector2(1f, 1f);
        tr.pivot = new Vector2(0.5f, 0f);
        tr.anchoredPosition = new Vector2(0f, -2f);
        tr.sizeDelta = new Vector2(0, TitleH);
        // The title stays hidden until MoveTo sees ShowTitle. The root stays inactive until Set
        // receives at least one entry, or a non-null list with always.
        _title.gameObject.SetActive(false);
        _root.gameObject.SetActive(false);
    }
    internal const float TitleH = 44f;
    readonly TextMeshProUGUI _title;
    internal bool ShowTitle;
    Image Piece(string name, Sprite sp)
    {
        var im = ZallarexUI.Img(_root, name, sp, Color.white);
        im.type = Image.Type.Simple;
        return im;
    }

    internal void MoveTo(float x, float y, bool first = true)
    {
        bool div = Compact && !first; // thin line between adjacent sections (not before the first)
        if (div && _divider == null)
            _divider = ZallarexUI.Img(_root, "Divider", Skin.White, new Color(0.78f, 0.6f, 0.3f, 0.75f));
        if (_divider != null)
        {
            if (_divider.gameObject.activeSelf != div) _divider.gameObject.SetActive(div);
            // The divider lives inside the scaled root, so half the gap is divided by Scale to
            // land midway between this section and the previous one in parent units. The Max
            // guards against a zero scale.
            if (div) Plate.Place(_divider.rectTransform, -Gap / 2f / Mathf.Max(0.01f, Scale) - 2f, 10f, 4f, 74f);
        }
        _root.localScale = Vector3.one * Scale;
        if (_title.gameObject.activeSelf != ShowTitle) _title.gameObject.SetActive(ShowTitle);
        // When a title is shown, the root is pushed down by the scaled title height so the title
        // above it starts at y. Height counts the same space.
        _root.anchoredPosition = new Vector2(x, -(y + (ShowTitle ? TitleH * Scale : 0f)));
    }

    /// <summary>
    /// Rate is per second, with zero meaning no rate text.
    /// </summary>
    internal struct Entry { public Sprite Icon; public string Label; public float Rate; }

    /// <summary>
    /// With always set, a non-null empty list still shows the row: Compact and Minimal draw one
    /// empty slot, and the plate look draws its left and right pieces. A null list hides it.
    /// </summary>
    internal void Set(List<Entry> items, Color labelColor, bool always = false)
    {
        int n = items == null ? 0 : Mathf.Min(items.Count, MaxItems);
        Visible = n > 0 || (always && items != null);
        if (_root.gameObject.activeSelf != Visible) _root.gameObject.SetActive(Visible);
        // A hidden row returns here, so its children keep whatever state the last visible Set left
        // them in.
        if (!Visible) return;

        _slotX.Clear();
        float x = 0; int compactSlots = 0;
        if (Compact)
        {
            _left.gameObject.SetActive(false); _right.gameObject.SetActive(false);
            foreach (var m in _mids) m.gameObject.SetActive(false);
            if (_miniBg != null) _miniBg.gameObject.SetActive(false);
            // Compact slots are 94 wide with centers at 47, 141 and so on. Frames are only ever
            // added, and surplus ones are hidden further down.
            compactSlots = Mathf.Max(1, n);
            while (_frames.Count < compactSlots)
            {
                // dark translucent backing behind each frame
                var bg = ZallarexUI.Img(_root, "FrameBg", Skin.White, new Color(0.03f, 0.03f, 0.03f, 0.8f));
                var f = ZallarexUI.Img(_root, "Frame", Skin.SlotFrame, FrameTint());
                f.type = Image.Type.Sliced;
                _frameBgs.Add(bg);
                _frames.Add(f);
                _reorder = true;
            }
            for (int i = 0; i < compactSlots; i++) _slotX.Add(CompactSlotW * (i + 0.5f));
            x = CompactSlotW * compactSlots;
        }
        else if (Minimal)
        {
            // No art plates: icons straight on a dim translucent backing band.
            _left.gameObject.SetActive(false); _right.gameObject.SetActive(false);
            foreach (var m in _mids) m.gameObject.SetActive(false);
            if (_miniBg == null)
            {
                _miniBg = ZallarexUI.Img(_root, "MiniBg", Skin.White, new Color(0, 0, 0, 0.35f));
                // As first sibling the band stays behind everything, because the later reorder
                // only moves other elements to the end.
                _miniBg.transform.SetAsFirstSibling();
            }
            _miniBg.gameObject.SetActive(true);
            int slots = Mathf.Max(1, n);
            // There are 8 pixels of padding on each side, so two slots have centers 62 and 170 and
            // a width of 232.
            for (int i = 0; i < slots; i++) _slotX.Add(8f + MiniSlotW * (i + 0.5f));
            x = 16f + MiniSlotW * slots;
            Plate.Place(_miniBg.rectTransform, 0, 4, x, 90);
        }
        else
        {
        if (_miniBg != null) _miniBg.gameObject.SetActive(false);
        _left.gameObject.SetActive(true); _right.gameObject.SetActive(true);
        // Each end piece holds one slot and each middle piece two. So n=5 needs CeilToInt(1.5)=2
        // middles for six slots, and n from 0 to 2 needs none.
        int midCount = Mathf.Max(0, Mathf.CeilToInt((n - 2) / 2f));
        while (_mids.Count < midCount) { _mids.Add(Piece("M", Skin.Np(_kind + "_m"))); _reorder = true; }
        // adjacent pieces overlap slightly at each join
        float overlap = 6f * _k;
        { PlacePiece(_left.rectTransform, x, _l); _slotX.Add(x + _l.x * 0.72f); x += _l.x - overlap; }
        // Middle pieces beyond midCount stay pooled but hidden.
        for (int i = 0; i < _mids.Count; i++)
        {
            bool use = i < midCount;
            _mids[i].gameObject.SetActive(use);
            if (use)
            {
                PlacePiece(_mids[i].rectTransform, x, _m);
                _slotX.Add(x + _m.x * 0.29f); _slotX.Add(x + _m.x * 0.73f);
                x += _m.x - overlap;
            }
        }
        { PlacePiece(_right.rectTransform, x, _r); _slotX.Add(x + _r.x * 0.33f); x += _r.x; }
        }
        RawWidth = x;
        // This height is provisional. The final one is set at the end, once _hasRates is known.
        _root.sizeDelta = new Vector2(RawWidth, RowH);
        int max = _slotX.Count;

        // Icons, labels and rate texts are only added together here, so index i in each list
        // belongs to the same slot.
        while (_icons.Count < max)
        {
            var ic = ZallarexUI.Img(_root, "Icon", null, Color.white);
            ic.type = Image.Type.Simple; ic.preserveAspect = true;
            _icons.Add(ic);
            var lab = ZallarexUI.Text(_root, "Label", "", 36f, Color.white, TextAlignmentOptions.Center);
            lab.enableWordWrapping = false;
            lab.overflowMode = TextOverflowModes.Overflow;
            lab.outlineWidth = 0.25f;
            lab.outlineColor = new Color32(0, 0, 0, 255);
            _labels.Add(lab);
            var r = ZallarexUI.Text(_root, "Rate", "", 32f, Color.white, TextAlignmentOptions.Center);
            r.enableWordWrapping = false; r.overflowMode = TextOverflowModes.Overflow;
            r.outlineWidth = 0.25f; r.outlineColor = new Color32(0, 0, 0, 255);
            r.fontStyle = TMPro.FontStyles.Bold;
            _rates.Add(r);
            _reorder = true;
        }
        // Pieces and frames created later are appended after the existing icons. This moves the
        // right piece above the middles it overlaps, then puts icons, labels and rates, in that
        // order, above all art.
        if (_reorder)
        {
            _reorder = false;
            _right.transform.SetAsLastSibling();
            foreach (var ic in _icons) ic.transform.SetAsLastSibling();
            foreach (var lb in _labels) lb.transform.SetAsLastSibling();
            foreach (var r in _rates) r.transform.SetAsLastSibling();
        }
        // The backing is 78 square inside the 86 frame, inset by 4 on each side. Offsetting by 43,
        // half the frame, centers both on the slot.
        for (int i = 0; i < _frames.Count; i++)
        {
            bool use = Compact && i < compactSlots;
            _frames[i].gameObject.SetActive(use);
            _frameBgs[i].gameObject.SetActive(use);
            if (use)
            {
                float cx = _slotX[i] - 43f;
                Plate.Place(_frameBgs[i].rectTransform, cx + 4, 8, IconSize, IconSize);
                Plate.Place(_frames[i].rectTransform, cx, 4, CompactFrame, CompactFrame);
            }
        }
        _hasRates = false;
        float iconS = Compact ? CompactIcon : IconSize;
        float iy = Compact ? 47f : (Minimal ? 49f : 75.5f);
        // The loop covers the whole pool, so icons, labels and rates left over from an earlier,
        // longer list are hidden. _slotX holds at least n entries in every mode, so indexing it is
        // in range.
        for (int i = 0; i < _icons.Count; i++)
        {
            bool use = i < n;
            _icons[i].gameObject.SetActive(use); _labels[i].gameObject.SetActive(use);
            float rateV = use ? items[i].Rate : 0f;
            _rates[i].gameObject.SetActive(use && rateV != 0f);
            if (!use) continue;
            _icons[i].sprite = items[i].Icon;
            Plate.Place(_icons[i].rectTransform, _slotX[i] - iconS / 2f, iy - iconS / 2f, iconS, iconS);
            _labels[i].text = items[i].Label;
            _labels[i].color = labelColor;
            float ly = Compact ? 88f : iy + 39f - 2f; // just under the icon in the panel/frame
            Plate.Place(_labels[i].rectTransform, _slotX[i] - 80f, ly, 160f, 40f);
            if (rateV != 0f)
            {
                _hasRates = true;
                // Negative rates are damage and show in red as DPS. Positive rates are healing and
                // show in green as HPS.
                _rates[i].text = RateText(Mathf.Abs(rateV)) + (rateV < 0 ? " DPS" : " HPS");
                _rates[i].color = rateV < 0 ? DpsRed : HpsGreen;
                // The rate line sits 36 below the label, or takes the label's place when the label
                // is empty.
                float ry = string.IsNullOrEmpty(items[i].Label) ? ly : ly + 36f;
                Plate.Place(_rates[i].rectTransform, _slotX[i] - 90f, ry, 180f, 38f);
            }
        }
        // The final height now includes the rate line if any entry had one.
        _root.sizeDelta = new Vector2(RawWidth, RawHeight);
    }

    /// <summary>
    /// Values under 10 keep one decimal place, so 4 shows as "4" and 0.5 as "0.5", while 12.6
    /// rounds to "13".
    /// </summary>
    static string RateText(float v) => v < 10f ? v.ToString("0.#") : Mathf.RoundToInt(v).ToString();

    static void PlacePiece(RectTransform r, float x, Vector2 size)
    {
        // Centers the piece vertically in the 151-high panel, so a 137-high buff middle sits at y
        // 7.
        Plate.Place(r, x, (PanelH - size.y) / 2f, size.x, size.y);
    }
}
