using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI;

// Level rings on the world map, drawn with the map's own projection: RawImages parented over the
// map images share their rect and UV rect, so any map position has a known pixel on the overlay,
// and the rings stay glued through enlarge, pan and zoom.
internal sealed class MapRings : MonoBehaviour
{
    private Minimap _map;
    private RawImage _largeRings;
    private RawImage _smallRings;
    private Texture2D _tex;
    private string _builtFor;
    private float _extent;
    private float _nextCheck;
    private bool _outlined;

    // The switch on the map, and a legend with biome and night ranges.
    private Toggle _toggle;
    private RectTransform _legend;
    private TextMeshProUGUI _legendText;
    private bool _legendSized;

    internal static void Attach(Minimap map)
    {
        if (map == null || map.GetComponent<MapRings>() != null) return;
        var comp = map.gameObject.AddComponent<MapRings>();
        comp._map = map;
    }

    private const int TexSize = 2048;
    private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
    private readonly List<Vector2> _labelAt = new List<Vector2>();

    // The readout of the levels where the player stands, under the small map.
    private TextMeshProUGUI _here;
    private float _nextHere;
    private string _hereText;

    // One hue per ring, also used by the ring labels.
    internal static Color RingColor(int i, int count)
    {
        return Color.HSVToRGB(count <= 1 ? 0f : Mathf.Lerp(0f, 0.86f, i / (float)(count - 1)), 0.85f, 1f);
    }

    // Everything the overlay depends on: the ring count and each ring's contents. A new
    // signature rebuilds, so saving a ranges file rewrites the map.
    private static string Signature()
    {
        var sb = new StringBuilder();
        sb.Append(ZallarexConfig.MonRingWidth.Value);
        foreach (ConfigEntry<string> r in ZallarexConfig.MonRings) sb.Append('|').Append(r.Value);
        foreach (ConfigEntry<string> b in ZallarexConfig.MonBiomeBonus.Values) sb.Append('|').Append(b.Value);
        sb.Append('|').Append(ZallarexConfig.MonNight.Value).Append(ZallarexConfig.MonBossNight.Value);
        return sb.ToString();
    }

    private RawImage MakeOverlay(RawImage map, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(map.transform, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var img = go.AddComponent<RawImage>();
        img.raycastTarget = false;
        return img;
    }

    private void Build()
    {
        if (_map.m_mapImageLarge == null) return;
        _builtFor = Signature();
        _outlined = false;
        _extent = _map.m_textureSize * _map.m_pixelSize;
        float width = Mathf.Max(50f, ZallarexConfig.MonRingWidth.Value);
        int rings = 16;

        if (_largeRings == null) _largeRings = MakeOverlay(_map.m_mapImageLarge, "ZallaRex_LevelRings");
        if (_smallRings == null && _map.m_mapImageSmall != null)
        {
            _smallRings = MakeOverlay(_map.m_mapImageSmall, "ZallaRex_LevelRingsMini");
            _smallRings.color = new Color(1f, 1f, 1f, 0.75f);
        }

        var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[TexSize * TexSize]; // transparent
        float metersPerPixel = _extent / TexSize;
        float core = 28f;
        var colors = new Color32[rings];
        for (int i = 0; i < rings; i++) colors[i] = RingColor(i, rings);
        float half = _extent / 2f;
        for (int i = 1; i <= rings; i++)
        {
            float r = i * width;
            float outer = r + core, inner = r - core;
            Color32 c = colors[i - 1];
            // Stamp only each circle's own pixel bounds: per column, the two spans that lie
            // between the band's inner and outer edge.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((half - outer) / metersPerPixel));
            int x1 = Mathf.Min(TexSize - 1, Mathf.CeilToInt((half + outer) / metersPerPixel));
            for (int xp = x0; xp <= x1; xp++)
            {
                float dx = (xp + 0.5f) * metersPerPixel - half;
                float dx2 = dx * dx;
                if (dx2 > outer * outer) continue;
                float o = Mathf.Sqrt(outer * outer - dx2);
                float inn = inner > 0f && dx2 < inner * inner ? Mathf.Sqrt(inner * inner - dx2) : 0f;
                for (int side = -1; side <= 1; side += 2)
                {
                    float from = side < 0 ? -o : inn,
                          to = side < 0 ? -inn : o;
                    int y0 = Mathf.Max(0, Mathf.FloorToInt((from + half) / metersPerPixel));
                    int y1 = Mathf.Min(TexSize - 1, Mathf.CeilToInt((to + half) / metersPerPixel));
                    for (int yp = y0; yp <= y1; yp++)
                    {
                        float dy = (yp + 0.5f) * metersPerPixel - half;
                        float d = Mathf.Abs(Mathf.Sqrt(dx2 + dy * dy) - r);
                        if (d > core) continue;
                        // Dash holes on the outermost, open-ended ring only: half of every
                        // 6 degrees.
                        if (i == rings && ((Mathf.Atan2(dx, dy) * Mathf.Rad2Deg + 360f) % 6f) > 3f)
                            continue;
                        byte a = (byte)(Mathf.Clamp01(1f - d / core) * 235f);
                        int idx = xp * TexSize + yp;
                        if (a > px[idx].a) { c.a = a; px[idx] = c; }
                    }
                }
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        if (_tex != null) Destroy(_tex);
        _tex = tex;
        _largeRings.texture = tex;
        if (_smallRings != null) _smallRings.texture = tex;

        // Ring labels, in the middle of each band (below the centre for the core), on the large map.
        foreach (TextMeshProUGUI l in _labels)
            if (l != null) Destroy(l.gameObject);
        _labels.Clear(); _labelAt.Clear();
        for (int i = 0; i < rings; i++)
        {
            MonsterControl.Table t = MonsterControl.Ring(i);
            float mid = i == 0 ? 0f : (i + 0.5f) * width;
            // The outermost ring is open ended.
            string km = i == rings - 1
                ? $"{i * width / 1000f:0.#} km+"
                : $"{i * width / 1000f:0.#}-{(i + 1) * width / 1000f:0.#} km";
            // The label takes the ring's colour; its black outline is added once it is shown.
            var lab = ZallarexUI.Text(_largeRings.transform, $"Ring{i + 1}",
                $"<b>Lv. {t.Min}-{t.Max}</b>\n<size=70%>{km}</size>", 15,
                RingColor(i, rings), TextAlignmentOptions.Center);
            lab.enableWordWrapping = false;
            lab.rectTransform.sizeDelta = new Vector2(160, 40);
            _labels.Add(lab);
            _labelAt.Add(new Vector2(0f, i == 0 ? -width * 0.35f : mid));
        }

        BuildToggle();
        BuildLegend();
    }

    // A copy of the map's own "Show public position" switch, placed just above it. Its Localize
    // components go so the copy can carry its own text, and it gets its own setter.
    private void BuildToggle()
    {
        if (_toggle != null) return;
        try
        {
            var pub = AccessTools.Field(typeof(Minimap), "m_publicPosition")?.GetValue(_map) as Component;
            if (pub == null) return;
            GameObject go = UnityEngine.Object.Instantiate(pub.gameObject, pub.transform.parent);
            go.name = "ZallaRex_ShowZoneLevels";
            foreach (MonoBehaviour comp in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (comp != null && comp.GetType().Name == "Localize")
                    UnityEngine.Object.DestroyImmediate(comp);
            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true)) t.text = "Show zone levels";
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = ((RectTransform)pub.transform).anchoredPosition + new Vector2(0f, ((RectTransform)pub.transform).rect.height + 8f);
            _toggle = go.GetComponentInChildren<Toggle>(true);
            if (_toggle != null)
            {
                // The copy carries the original's listeners: switch the persistent ones off,
                // drop the rest, then listen for our own setting only.
                for (int p = 0; p < _toggle.onValueChanged.GetPersistentEventCount(); p++)
                    _toggle.onValueChanged.SetPersistentListenerState(p, UnityEngine.Events.UnityEventCallState.Off);
                _toggle.onValueChanged.RemoveAllListeners();
                _toggle.isOn = ZallarexConfig.MapRings.Value;
                _toggle.onValueChanged.AddListener((bool v) => { ZallarexConfig.MapRings.Value = v; });
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Map rings switch: {e.Message}"); }
    }

    // Numbers per zone and biome, laid out from the config, so they follow the ranges files.
    private void BuildLegend()
    {
        try
        {
            if (_legend == null)
            {
                // On the large map, so it hides when the map shrinks to the corner.
                Image panel = ZallarexUI.Img((_map.m_largeRoot != null ? _map.m_largeRoot.transform
                                                      : _map.m_mapImageLarge.transform),
                    "ZallaRex_ZoneLegend", Skin.White, new Color(0f, 0f, 0f, 0.62f), false);
                _legend = panel.rectTransform;
                // Pinned to the top-right corner.
                _legend.anchorMin = _legend.anchorMax = new Vector2(1, 1);
                _legend.pivot = new Vector2(1, 1);
                _legend.anchoredPosition = new Vector2(-24, -24);
                _legendText = ZallarexUI.Text(_legend, "Text", "", 16, new Color(0.92f, 0.88f, 0.78f), TextAlignmentOptions.TopLeft);
                ZallarexUI.Fill(_legendText.rectTransform, 12);
                _legendText.enableWordWrapping = true;
            }

            var sb = new StringBuilder();
            sb.Append("<size=120%><b><color=#ffd56a>Zone levels</color></b></size>\n");
            sb.Append("The rings show each zone's base monster levels. Monsters can be higher:\n\n");
            sb.Append("<b><color=#ffd56a>Biome bonus</color></b>\n");
            foreach (var row in new[] {
                (Heightmap.Biome.Meadows, "Meadows"), (Heightmap.Biome.BlackForest, "Black Forest"),
                (Heightmap.Biome.Swamp, "Swamp"), (Heightmap.Biome.Mountain, "Mountains"),
                (Heightmap.Biome.Plains, "Plains"), (Heightmap.Biome.Mistlands, "Mistlands"),
                (Heightmap.Biome.AshLands, "Ashlands"), (Heightmap.Biome.DeepNorth, "Deep North") })
            {
                if (!ZallarexConfig.MonBiomeBonus.TryGetValue(row.Item1, out ConfigEntry<string> e)) continue;
                MonsterControl.Table t = MonsterControl.Parse(e.Value);
                sb.Append("  " + row.Item2 + "<pos=62%>" + Range(t) + "\n");
            }
            MonsterControl.Table night = MonsterControl.Parse(ZallarexConfig.MonNight.Value);
            sb.Append("\n<b><color=#ffd56a>Night</color></b><pos=62%>" + Range(night) + "\n");
            sb.Append("<size=85%>  for monsters that spawn at night</size>\n");
            sb.Append(ZallarexConfig.MonBossNight.Value
                ? "\n<b><color=#ffd56a>Bosses</color></b>: zone, biome and night\n"
                : "\n<b><color=#ffd56a>Bosses</color></b>: zone and biome bonus\n");
            _legendText.text = sb.ToString();
            _legend.sizeDelta = new Vector2(300, 420);
            _legendSized = false;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Map legend: {e.Message}"); }
    }

    private void UpdateHere(bool show)
    {
        RawImage small = _map.m_mapImageSmall;
        Player lp = Player.m_localPlayer;
        bool active = show && small != null && small.gameObject.activeInHierarchy && lp != null;
        if (_here == null)
        {
            if (!active) return;
            // On the map root rather than the mini image: the mini image is on its
            // own layout while the panel is open and its transform fights the
            // label's own rect and scale.
            Transform parent = _map.m_smallRoot != null ? _map.m_smallRoot.transform
                                                        : small.transform.parent;
            _here = ZallarexUI.Text(parent, "ZallaRex_ZoneHere", "", 22,
                new Color(0.95f, 0.85f, 0.6f), TextAlignmentOptions.Top);
            _here.enableWordWrapping = false;
            _here.overflowMode = TextOverflowModes.Overflow;
            _here.raycastTarget = false;
            _here.outlineWidth = 0.25f;
            _here.outlineColor = new Color32(0, 0, 0, 255);
            _here.rectTransform.pivot = new Vector2(0.5f, 1f);
            _here.rectTransform.sizeDelta = new Vector2(260, 60);
            _hereText = null;
        }
        if (_here.gameObject.activeSelf != active) _here.gameObject.SetActive(active);
        if (!active) return;

        // Centred just under the small map's bottom edge.
        Vector3[] corners = new Vector3[4];
        small.rectTransform.GetWorldCorners(corners);
        _here.rectTransform.position =
            (corners[0] + corners[3]) / 2f + Vector3.down * 4f * small.canvas.scaleFactor;
        if (Time.unscaledTime < _nextHere) return;
        _nextHere = Time.unscaledTime + 0.5f;

        Vector3 pos = lp.transform.position;
        int ring = MonsterControl.RingIndex(pos);
        MonsterControl.Table t = MonsterControl.Ring(ring);
        Heightmap.Biome biome = MonsterControl.BiomeAt(pos);
        int min = t.Min, max = t.Max;
        string extras = "";
        if (ZallarexConfig.MonBiomeBonus.TryGetValue(biome, out ConfigEntry<string> ec))
        {
            MonsterControl.Table b = MonsterControl.Parse(ec.Value);
            min += b.Min; max += b.Max;
            if (b.Max > 0) extras += $"{BiomeName(biome)} {Range(b)}";
        }
        if (EnvMan.instance != null && EnvMan.IsNight())
        {
            MonsterControl.Table n = MonsterControl.Parse(ZallarexConfig.MonNight.Value);
            min += n.Min; max += n.Max;
            if (n.Max > 0) extras += (extras.Length > 0 ? "  ·  " : "") + $"Night {Range(n)}";
        }
        string text = $"<b>Monster Lv. {min}-{max}</b>"
                    + (extras.Length > 0 ? $"\n<size=70%><color=#d8c8a8>{extras}</color></size>" : "");
        if (text != _hereText) { _hereText = text; _here.text = text; }
    }

    private static string BiomeName(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.BlackForest: return "Black Forest";
            case Heightmap.Biome.Mountain: return "Mountains";
            case Heightmap.Biome.AshLands: return "Ashlands";
            case Heightmap.Biome.DeepNorth: return "Deep North";
            default: return b.ToString();
        }
    }

    private static string Range(MonsterControl.Table t)
    {
        if (t.Max <= 0) return "+0";
        return t.Min == t.Max ? $"+{t.Max}" : $"+{t.Min}-{t.Max}";
    }

    private void LateUpdate()
    {
        // Rebuild checks run here once a second; everything else every frame.
        try
        {
            if (_map == null || _map.m_mapImageLarge == null) return;
            bool mod = MonsterControl.Enabled;
            if (mod && (_largeRings == null || Time.unscaledTime >= _nextCheck
                                            && _builtFor != Signature()))
            {
                // A failed build is logged and does not stop the rest of the frame.
                try { Build(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Map rings (build): {e.Message}"); }
            }
            if (Time.unscaledTime >= _nextCheck) _nextCheck = Time.unscaledTime + 1f;
            if (_largeRings == null) return;
            bool show = mod && ZallarexConfig.MapRings.Value;
            // The switch shows in both map modes and is switched off with the mod.
            if (_toggle != null)
            {
                if (_toggle.gameObject.activeSelf != mod) _toggle.gameObject.SetActive(mod);
                if (_toggle.isOn != ZallarexConfig.MapRings.Value)
                    _toggle.SetIsOnWithoutNotify(ZallarexConfig.MapRings.Value);
            }
            // The legend goes with the rings.
            if (_legend != null && _legend.gameObject.activeSelf != show)
                _legend.gameObject.SetActive(show);
            // Once shown, the legend's height follows its text.
            if (_legend != null && !_legendSized && _legend.gameObject.activeInHierarchy)
            {
                _legendSized = true;
                try
                {
                    _legendText.ForceMeshUpdate(false, false);
                    _legend.sizeDelta = new Vector2(300f, _legendText.preferredHeight + 26f);
                }
                catch { _legendSized = false; }
            }
            Follow(_largeRings, _map.m_mapImageLarge, show, true);
            if (_smallRings != null) Follow(_smallRings, _map.m_mapImageSmall, show, false);
            UpdateHere(show);
        }
        catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning($"Map rings: {e.Message}"); }
    }

    private void Follow(RawImage rings, RawImage map, bool show, bool labels)
    {
        bool active = show && map != null && map.gameObject.activeInHierarchy;
        if (rings.gameObject.activeSelf != active) rings.gameObject.SetActive(active);
        if (!active) return;
        if (rings.transform.GetSiblingIndex() != 0) rings.transform.SetAsFirstSibling();
        Rect uv = map.uvRect;
        rings.uvRect = uv; // zoom and pan
        if (!labels) return; // the small map keeps the plain rings
        if (!_outlined)
        {
            _outlined = true;
            // A black outline keeps the ring colours readable on any terrain; retried if it fails.
            foreach (TextMeshProUGUI l in _labels)
                try { l.outlineWidth = 0.3f; l.outlineColor = new Color32(0, 0, 0, 255); }
                catch { _outlined = false; }
        }
        Rect r = ((RectTransform)rings.transform).rect;
        for (int i = 0; i < _labels.Count; i++)
        {
            Vector2 p = _labelAt[i];
            float u = p.x / _extent + 0.5f, v = p.y / _extent + 0.5f;
            float x = (u - uv.x) / uv.width, y = (v - uv.y) / uv.height;
            bool vis = x > 0.02f && x < 0.98f && y > 0.02f && y < 0.98f;
            if (_labels[i].gameObject.activeSelf != vis) _labels[i].gameObject.SetActive(vis);
            if (vis)
                _labels[i].rectTransform.anchoredPosition = new Vector2((x - 0.5f) * r.width, (y - 0.5f) * r.height);
        }
    }

}

[HarmonyPatch(typeof(Minimap), "Start")]
internal static class MapRingsPatch
{
    private static void Postfix(Minimap __instance) => MapRings.Attach(__instance);
}
