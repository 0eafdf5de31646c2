/*
 * Drives the skill-bar slots: each SlotView draws one slot's icon, cooldown sweep, cost, charges
 * and proc glow, and handles hover tooltips, right-click and drag-and-drop between slots. Drags
 * share their state through DragGhost, while ProcGlow supplies the glow checks and the edge sprite
 * the slots draw with. HudEdit hides the settings panel and game menu while the bars are moved,
 * restores them afterwards and saves config once on exit. A Harmony prefix keeps Settings from
 * acting during edit mode or on an Escape press that edit mode consumed. HudLayouts stores and
 * reapplies named bar positions and scales in a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZallaRex.UI;

internal sealed class SlotView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
    IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IPointerClickHandler
{
    /// <summary>
    /// Slot number passed to Progress when reading, assigning or swapping this slot's skill.
    /// </summary>
    internal int Index;
    private Image _bg, _icon, _cooldown, _tint, _hover, _glow, _shine;
    private bool _glowing;
    private bool _bare;
    private TextMeshProUGUI _key, _cdText, _cost, _chargeText;
    /// <summary>
    /// Skill read from Progress by Refresh; Tick only reads this cached value, so Refresh must run
    /// after the slot's assignment changes.
    /// </summary>
    private ZallarexSkill _skill;
    private string _keyShown;
    /// <summary>
    /// Time after which Tick runs its 100 ms pass again; zero forces that pass on the next Tick.
    /// </summary>
    private float _nextSlow;
    private bool _locked;
    private static readonly Color StaminaCost = new Color(1f, 0.85f, 0.4f);
    private static readonly Color EitrCost = new Color(0.65f, 0.85f, 1f);
    private static readonly Color LockedIcon = new Color(0.5f, 0.5f, 0.5f, 0.7f);

    /// <summary>
    /// Children are added in draw order: glow under the icon, then shine, tint, cooldown sweep, the
    /// bare-mode hover wash, and the text labels on top.
    /// </summary>
    internal static SlotView Create(RectTransform rt, int index, bool bare = false)
    {
        var frame = rt.gameObject.AddComponent<Image>();      // slot-art frame = raycast target
        if (bare) { frame.sprite = null; frame.color = Color.clear; }
        else { frame.sprite = Skin.Slot; frame.type = Image.Type.Sliced; }
        frame.raycastTarget = true;
        var v = rt.gameObject.AddComponent<SlotView>();
        v.Index = index;
        v._bg = frame;
        v._bare = bare;
        // Inset shared by the image layers: 0.5 for bare slots, 8 when slot art is loaded,
        // otherwise 5.
        float i = bare ? 0.5f : (Skin.SlotArt[0] != null ? 8f : 5f);
        v._glow = ZallarexUI.Img(rt, "ProcGlow", ProcGlow.Edge, Color.clear);
        // The glow's inset is 10 smaller than the icon's, e.g. 8 becomes -2 and 5 becomes -5.
        ZallarexUI.Fill(v._glow.rectTransform, i - 10f);
        v._glow.raycastTarget = false;
        v._glow.enabled = false;
        v._icon = ZallarexUI.Img(rt, "Icon", null, Color.white);
        ZallarexUI.Fill(v._icon.rectTransform, i); v._icon.preserveAspect = true;
        v._shine = ZallarexUI.Img(rt, "ProcShine", ProcGlow.Edge, Color.clear);
        ZallarexUI.Fill(v._shine.rectTransform, i);
        v._shine.raycastTarget = false;
        v._shine.enabled = false;
        v._tint = ZallarexUI.Img(rt, "Tint", Skin.White, new Color(0.1f, 0.25f, 0.6f, 0.45f));
        ZallarexUI.Fill(v._tint.rectTransform, i);
        v._cooldown = ZallarexUI.Img(rt, "Cooldown", Skin.White, new Color(0f, 0f, 0f, 0.65f));
        ZallarexUI.Fill(v._cooldown.rectTransform, i);
        if (bare)   // gold wash on hover
        {
            v._hover = ZallarexUI.Img(rt, "Hover", Skin.White, new Color(1f, 0.85f, 0.5f, 0.14f));
            ZallarexUI.Fill(v._hover.rectTransform, i);
            v._hover.enabled = false;
        }
        // The dark overlay is a radial fill starting at the top and running counterclockwise, so
        // fillAmount 0.25 darkens one quarter of the icon.
        v._cooldown.type = Image.Type.Filled;
        v._cooldown.fillMethod = Image.FillMethod.Radial360;
        v._cooldown.fillOrigin = (int)Image.Origin360.Top;
        v._cooldown.fillClockwise = false;
        v._cdText = ZallarexUI.Text(rt, "CooldownText", "", 22, Color.white, TextAlignmentOptions.Center);
        ZallarexUI.Fill(v._cdText.rectTransform);
        v._key = ZallarexUI.Text(rt, "Key", "", 13, Skin.Gold, TextAlignmentOptions.TopLeft);
        ZallarexUI.Fill(v._key.rectTransform, 4);
        v._key.enableWordWrapping = false;
        v._cost = ZallarexUI.Text(rt, "Cost", "", 12, new Color(0.65f, 0.85f, 1f), TextAlignmentOptions.BottomRight);
        ZallarexUI.Fill(v._cost.rectTransform, 4);
        v._cost.enableWordWrapping = false;
        v._chargeText = ZallarexUI.Text(rt, "Charges", "", 15, new Color(1f, 0.92f, 0.6f),
            TextAlignmentOptions.TopRight);
        ZallarexUI.Fill(v._chargeText.rectTransform, 3);
        v._chargeText.enableWordWrapping = false;
        v._chargeText.fontStyle = FontStyles.Bold;
        return v;
    }

    /// <summary>
    /// Clears every cached display value so the next Tick repaints all labels and runs its slow
    /// pass at once; -2 and int.MinValue never match a real computed value.
    /// </summary>
    internal void Refresh()
    {
        _skill = Progress.SkillInSlot(Index);
        _icon.sprite = _skill?.Icon;
        _icon.enabled = _skill != null && _icon.sprite != null;
        _keyShown = null;
        _nextSlow = 0;
        _costShown = -2;
        _cdShown = int.MinValue;
    }

    private bool _afford = true;
    /// <summary>
    /// -1 means nothing shown, so -2 and int.MinValue serve as "never drawn" markers that always
    /// differ from the next computed value.
    /// </summary>
    private int _costShown = -2, _cdShown = int.MinValue;  // ×10 tenths for short cds, seconds for long
    internal void Tick()
    {
        float now = Time.unscaledTime;
        // Besides the normal 100 ms deadline, a deadline more than a second ahead of the current
        // time also forces the slow pass.
        bool slow = now >= _nextSlow || now < _nextSlow - 1f;   // hotkey label / level / charges / cost: 100 ms
        if (slow)
        {
            _nextSlow = now + 0.1f;
            string key = _bare ? "" : ZallarexConfig.SlotLabel(Index);
            if (key != _keyShown) { _keyShown = key; _key.text = key; }
        }
        if (_skill == null)
        {
            // The empty state is written once and marked with _cdShown = -1; _costShown returns to
            // -2 so a skill assigned later repaints its cost.
            if (_cdShown != -1)
            {
                _cooldown.fillAmount = 0;
                _cdText.text = "";
                _tint.enabled = false;
                _cost.text = "";
                _chargeText.text = "";
                _cdShown = -1;
                _costShown = -2;
            }
            if (_glowing) { _glowing = false; _glow.enabled = false; _shine.enabled = false; }
            return;
        }

        if (slow)
        {
            // A skill at level 0 or below is shown locked: grey icon, full cooldown overlay, and
            // no charges, timer, unaffordable tint or glow.
            _locked = _skill.Level <= 0;
            string ch = !_locked && _skill.MaxCharges > 1 ? _skill.Charges.ToString() : "";
            if (_chargeText.text != ch) _chargeText.text = ch;
            float cost = Balance.CastCost(_skill);
            // Costs under 1, or all costs when disabled in config, map to -1 and show an empty
            // label; otherwise the cost is rounded, e.g. 12.6 shows as 13.
            int costNow = ZallarexConfig.ShowCosts.Value && cost >= 1f ? Mathf.RoundToInt(cost) : -1;
            if (costNow != _costShown) { _costShown = costNow; _cost.text = costNow >= 0 ? costNow.ToString() : ""; }
            _cost.color = _skill._costType == CostType.Stamina ? StaminaCost : EitrCost;   // one color language with the bars
            _afford = CanAfford(_skill);
            _icon.color = _locked ? LockedIcon : Color.white;
        }
        float cd = _skill.CooldownLeft;
        // The global cooldown sweep is used only while it outlasts the skill's own cooldown, e.g.
        // 0.3 s own cooldown against 1.0 s global shows the global fraction; passives never show
        // it.
        float gcd = !_locked && !_skill.IsPassive && cd < Caster.GcdLeft ? Caster.GcdFraction : 0f;
        _cooldown.fillAmount = _locked ? 1 : Mathf.Max(_skill.CooldownFraction, gcd);
        // Short cooldowns are cached in tenths and long ones as whole seconds plus 100000, so the
        // two ranges never collide: 3.46 s gives 35 and shows "3.5", 12.3 s gives 100013 and shows
        // "13".
        int cdNow = _locked || cd <= 0 ? -1 : cd >= 10f ? 100000 + Mathf.CeilToInt(cd) : Mathf.RoundToInt(cd * 10f);
        if (cdNow != _cdShown)
        { _cdShown = cdNow; _cdText.text = cdNow < 0 ? "" : cd >= 10f ? Mathf.CeilToInt(cd).ToString() : cd.ToString("0.0"); }
        // The blue "can't afford" tint shows only when the skill is off cooldown, so it never
        // stacks with the timer.
        _tint.enabled = !_locked && cd <= 0f && !_afford;

        // gold frame glow while a talent's proc window is open
        bool glow = !_locked && ProcGlow.Is(_skill);
        if (glow != _glowing)
        {
            _glowing = glow; _glow.enabled = glow; _shine.enabled = glow;
        }
        if (glow)
        {
            // pulse on unscaled time so a pause menu doesn't freeze it
            float p = 0.5f + 0.5f * Mathf.Sin(now * 5f);
            var col = ProcGlow.ColorOf(_skill);
            _glow.color = new Color(col.r, col.g, col.b, 0.65f + 0.35f * p);
            _shine.color = new Color(1f, 0.95f, 0.8f, 0.18f + 0.22f * p);
        }
    }

    /// <summary>
    /// With no local player every skill counts as affordable; cost types outside the three handled
    /// count as affordable as well.
    /// </summary>
    private static bool CanAfford(ZallarexSkill s)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return true;
        float c = Balance.CastCost(s);
        return s._costType switch
        {
            CostType.Eitr => p.GetEitr() >= c,
            CostType.Stamina => p.GetStamina() >= c,
            CostType.Health => p.GetHealth() > c,
            _ => true,
        };
    }

    public void OnPointerEnter(PointerEventData e)
    {
        // Bare slots show their gold wash; framed slots swap to the hover art only when that
        // sprite is loaded.
        if (_bare) { if (_hover != null) _hover.enabled = true; }
        else if (Skin.SlotArt[1] != null) _bg.sprite = Skin.SlotArt[1];
        if (_skill != null && ZallarexConfig.ShowTooltips.Value) ZallarexUI.Tip?.Show(this, SkillText.Tooltip(_skill));
    }

    public void OnPointerExit(PointerEventData e)
    {
        if (_bare) { if (_hover != null) _hover.enabled = false; }
        else if (Skin.SlotArt[0] != null) _bg.sprite = Skin.SlotArt[0];
        ZallarexUI.Tip?.Hide(this);
    }

    public void OnPointerClick(PointerEventData e)
    {
        // Right-click casts skills that allow it, passing a check that stays true while the right
        // button is held; any other slot, empty ones included, is cleared instead.
        if (e.button == PointerEventData.InputButton.Right && Progress.Current != null)
        {
            if (_skill != null && _skill.CanRightClickCast) Caster.Cast(_skill, () => Input.GetMouseButton(1));
            else { Progress.SetSlot(Progress.Current, Index, null); ZallarexUI.Tip?.Hide(this); }
        }
    }

    public void OnBeginDrag(PointerEventData e)
    {
        if (_skill == null) return;
        DragGhost.Begin(_skill, this, e);
    }

    public void OnDrag(PointerEventData e) => DragGhost.Move(e);

    // no drop target claimed it → the skill was dragged OFF the bar: unassign instead of reverting
    public void OnEndDrag(PointerEventData e)
    {
        // Unity sends OnDrop to the target before OnEndDrag to the source, so Dropped is already
        // set whenever some slot accepted the drag.
        if (DragGhost.Active && DragGhost.FromSlot == this && !DragGhost.Dropped && Progress.Current != null)
            Progress.SetSlot(Progress.Current, Index, null);
        DragGhost.End();
    }

    public void OnDrop(PointerEventData e)
    {
        // Marking the drop makes the source slot's OnEndDrag keep its assignment; a drag that did
        // not start from a slot assigns the dragged skill's key here.
        if (!DragGhost.Active || Progress.Current == null) return;
        DragGhost.Dropped = true;
        if (DragGhost.FromSlot != null) Progress.SwapSlots(Progress.Current, DragGhost.FromSlot.Index, Index);
        else Progress.SetSlot(Progress.Current, Index, DragGhost.Skill.Key);
    }
}

/// <summary>
/// Glow for a talent's active proc window: handlers register by skill key with a check and a color.
/// Also builds the shared edge sprite used by the glow and shine layers.
/// </summary>
internal static class ProcGlow
{
    /// <summary>
    /// Keyed by skill key; registering a key again replaces its check and color.
    /// </summary>
    private static readonly Dictionary<string, (Func<bool> on, Color col)> _procs =
        new Dictionary<string, (Func<bool>, Color)>();
    private static Sprite _edge;
    /// <summary>
    /// Built on first use and cached, so the glow and shine layers of every slot share one sprite.
    /// </summary>
    internal static Sprite Edge
    {
        get
        {
            if (_edge != null) return _edge;
            var t = new Texture2D(96, 96, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear };
            var px = new Color32[96 * 96];
            for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
            {
                // u and v are each pixel's distance from the centre scaled to 0–1, and their
                // maximum gives square rings.
                float u = Mathf.Abs((x + 0.5f) / 96f * 2 - 1f), v = Mathf.Abs((y + 0.5f) / 96f * 2 - 1f);
                float r = Mathf.Max(u, v);                      // square ring = the tile's own frame
                const float cR = 0.8f;
                // A Gaussian peak at r = 0.8, narrow outward and wider inward; at r = 0.8 alpha is
                // 255, near the centre it is about 0.
                float g = r > cR ? Mathf.Exp(-Mathf.Pow((r - cR) / 0.1f, 2f))      // outer halo
                    : Mathf.Exp(-Mathf.Pow((cR - r) / 0.28f, 2f));                 // inner band
                // Scales to zero at r = 1 and leaves the band untouched below r = 0.875; at r =
                // 0.9 the halo 0.368 times 0.8 gives alpha 75.
                g *= Mathf.Clamp01((1f - r) * 8);                                  // fade out at the tile edge
                px[y * 96 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(g) * 255f));
            }
            t.SetPixels32(px);
            t.Apply();
            _edge = GameData.MakeSprite(t, "zallarex_proc_glow");
            return _edge;
        }
    }

    internal static void Register(string skillKey, Func<bool> on, Color color) => _procs[skillKey] = (on, color);

    internal static bool Is(ZallarexSkill s)
    {
        // Skills without a registered check never glow.
        if (s == null || !_procs.TryGetValue(s.Key, out var pr)) return false;
        // one bad delegate must never throw mid-Tick and freeze the slot
        try { return pr.on(); }
        catch { return false; }
    }

    /// <summary>
    /// Unregistered or null skills fall back to an amber color.
    /// </summary>
    internal static Color ColorOf(ZallarexSkill s)
        => s != null && _procs.TryGetValue(s.Key, out var pr) ? pr.col : new Color(1f, 0.7f, 0.25f);
}

/// <summary>
/// Skill-icon drag state shared between slots; the ghost image follows the pointer.
/// </summary>
internal static class DragGhost
{
    internal static ZallarexSkill Skill;
    internal static SlotView FromSlot;
    /// <summary>
    /// Active is true only between a successful Begin and End; Dropped is set by the receiving
    /// slot's OnDrop.
    /// </summary>
    internal static bool Active, Dropped;
    private static Image _img;

    internal static void Begin(ZallarexSkill s, SlotView from, PointerEventData e)
    {
        // Passive skills cannot be dragged; Active stays false, so the source's OnEndDrag leaves
        // the slot alone and later OnDrop calls return early.
        if (s == null || s.IsPassive) return;
        Skill = s; FromSlot = from; Active = true; Dropped = false;
        // The ghost image is created once under the UI root and reused by later drags.
        if (_img == null)
        {
            _img = ZallarexUI.Img(ZallarexUI.Root, "DragGhost", null, new Color(1, 1, 1, 0.85f));
            _img.rectTransform.sizeDelta = new Vector2(54, 54);
            _img.rectTransform.anchorMin = _img.rectTransform.anchorMax = new Vector2(0, 0);
        }
        _img.sprite = s.Icon;
        _img.gameObject.SetActive(true);
        // Moved to the last sibling so it draws above the bars.
        _img.transform.SetAsLastSibling();
        ZallarexUI.Tip?.Hide(null);
        Move(e);
    }

    internal static void Move(PointerEventData e)
    {
        if (!Active || _img == null) return;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(ZallarexUI.Root, e.position, null, out Vector2 p);
        // The local point is offset by half the root's size to match the ghost's bottom-left
        // anchors; with a centred root pivot, a pointer at the root's centre lands at half its
        // width and height.
        _img.rectTransform.anchoredPosition = p + ZallarexUI.Root.rect.size * 0.5f;
    }

    internal static void End()
    {
        Active = false;
        Skill = null;
        FromSlot = null;
        if (_img != null) _img.gameObject.SetActive(false);
    }
}

/// <summary>
/// HUD edit mode: hides the settings panel and the menu so the bars can be moved and scaled.
/// Escape closes an open drop list first, otherwise it returns to the opener.
/// </summary>
internal static class HudEdit
{
    /// <summary>
    /// Records a CanvasGroup's original alpha, raycast and interactable flags, and whether edit
    /// mode added the group itself.
    /// </summary>
    private struct Hidden { public CanvasGroup Group; public bool Added; public float Alpha;
        public bool Rays, Inter; }
    private static readonly List<Hidden> _hidden = new List<Hidden>();
    private static bool _active;
    private static Component _owner;
    private static Action _onReturn;
    internal static bool Active => _active;
    /// <summary>
    /// Editing needs the local player, the mod's UI root, loaded progress and the game HUD all
    /// present.
    /// </summary>
    internal static bool CanStart => Player.m_localPlayer != null && ZallarexUI.Root != null
        && Progress.Current != null && Hud.instance != null;

    internal static void Start(Component owner, Action onReturn)
    {
        if (_active || !CanStart) return;
        _owner = owner; _onReturn = onReturn;
        _active = true;
        // The Settings panel holding the owner is hidden, along with the menu root and the
        // settings instance, both read from Menu's fields through Harmony's Traverse.
        if (owner)
        { var ps = owner.GetComponentInParent<Settings>(); if (ps) Hide(ps.gameObject); }
        if (Menu.instance)
        {
            var mr = Traverse.Create(Menu.instance).Field("m_root").GetValue<Transform>();
            Hide(mr ? mr.gameObject : null);
            Hide(Traverse.Create(Menu.instance).Field("m_settingsInstance")
                .GetValue<GameObject>());
        }
        EditBar.Show();
    }

    internal static void Return()   // the dock button: end editing and hand back to the opener
    {
        Stop(true);
    }

    /// <summary>
    /// Hidden objects get back their original CanvasGroup values, or lose the group edit mode
    /// added. callBack false ends editing without calling the opener.
    /// </summary>
    internal static void Stop(bool callBack)
    {
        if (!_active) return;
        _active = false;
        foreach (var h in _hidden)
        {
            if (h.Group == null) continue;
            if (h.Added) UnityEngine.Object.Destroy(h.Group);                  // ours — remove
            else { h.Group.alpha = h.Alpha; h.Group.blocksRaycasts = h.Rays; h.Group.interactable = h.Inter; }  // restore theirs
        }
        _hidden.Clear();
        EditBar.Hide();
        try { ZallarexConfig.Main.Save(); } catch { }   // one write here instead of one per drag
        // The callback is copied and the fields cleared first, so it runs with edit mode fully
        // reset and can start editing again.
        var back = _onReturn;
        _owner = null; _onReturn = null;
        if (callBack && back != null) back();
    }

    private static void Hide(GameObject go)
    {
        if (go == null) return;
        // The same object is never recorded twice, so its original values are not overwritten by
        // the hidden ones.
        foreach (var h in _hidden) if (h.Group != null && h.Group.gameObject == go) return;  // already hidden
        // Ancestors of the game HUD or of the mod's root are skipped, since hiding them would also
        // hide the bars being edited.
        if (Hud.instance && Hud.instance.transform.IsChildOf(go.transform)) return;  // the HUD stays,
        if (ZallarexUI.Root && ZallarexUI.Root.IsChildOf(go.transform)) return;                // and so does ours
        var cg = go.GetComponent<CanvasGroup>();
        var entry = new Hidden { Group = cg, Added = cg == null };
        if (cg == null) cg = go.AddComponent<CanvasGroup>();
        entry.Group = cg; entry.Alpha = cg.alpha; entry.Rays = cg.blocksRaycasts; entry.Inter = cg.interactable;
        cg.alpha = 0f; cg.blocksRaycasts = false; cg.interactable = false;
        _hidden.Add(entry);
    }

    internal static void Tick()
    {
        if (!_active) return;
        // If the owner, player or UI root is gone, editing ends without calling back to the
        // opener.
        if (_owner == null || Player.m_localPlayer == null || ZallarexUI.Root == null) { Stop(false); return; }
        if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Escape))
        {
            // Escape closes an open drop list first; only a second press leaves edit mode.
            UiInput.EscapeEaten = Time.frameCount;   // Settings must not react to the same press
            if (EditBar.DropOpen) { EditBar.CloseDrop(); return; }
            Return();
        }
    }

    internal static void ResetAll()
    {
        ZallarexUI.ResetBars();
    }

    internal static void ApplyAll()
    {
        if (ZallarexUI.Bars != null)
            foreach (var b in ZallarexUI.Bars) b?.ApplyPlacement();
        ZallarexUI.Conviction?.ApplyPlacement();
    }
}

[HarmonyPatch(typeof(Settings), "Update")]
internal static class SettingsUpdateEditPatch
{
    /// <summary>
    /// Skips Settings.Update during edit mode and on the frame of an eaten Escape and the next one:
    /// eaten on frame 100, Update is skipped on 100 and 101 and runs again on 102.
    /// </summary>
    static bool Prefix() => !HudEdit.Active && UiInput.EscapeEaten < Time.frameCount - 1;
}

/// <summary>Named HUD layout presets in a text file beside the config: one line per preset, the name,
/// a tab, then comma-separated floats in invariant culture. Invalid lines are skipped.</summary>
internal static class HudLayouts
{
    internal const int NameLimit = 24;
    private static string FilePath => Path.Combine(Paths.ConfigPath,
        "LegacyOfTheEinherjar.HudLayouts.txt");

    /// <summary>
    /// A missing file gives an empty list; a read failure is logged and returns the presets parsed
    /// before it.
    /// </summary>
    internal static List<KeyValuePair<string, float[]>> All()
    {
        var list = new List<KeyValuePair<string, float[]>>();
        try
        {
            if (!File.Exists(FilePath)) return list;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int tab = line.IndexOf('\t');
                // Lines without a tab, or starting with one, are skipped; one unparsable number,
                // an empty field included, drops the whole line.
                if (tab <= 0) continue;
                string name = line.Substring(0, tab).Trim();
                string[] parts = line.Substring(tab + 1).Split(',');
                var vals = new float[parts.Length];
                bool ok = name.Length > 0;
                for (int i = 0; i < parts.Length && ok; i++)
                    ok = float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out vals[i]);
                if (ok) list.Add(new KeyValuePair<string, float[]>(name, vals));
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("HUD layouts: " + e.Message); }
        return list;
    }

    // strip tabs/newlines and trim: a tab would corrupt the line parser, surrounding space reads as a fake duplicate
    internal static string Clean(string name)
    {
        if (name == null) return "";
        name = name.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
        // A name cut to 24 characters is trimmed again, since the cut can end on a space.
        return name.Length > NameLimit ? name.Substring(0, NameLimit).Trim() : name;
    }

    // overwrite in place (keeping file order) OR append, then write the whole file;
    // false when the name is empty or the file can't be written
    internal static bool Save(string name)
    {
        name = Clean(name);
        if (name.Length == 0) return false;
        var all = All();
        // Names match case-insensitively; an existing entry is replaced in place and takes the new
        // spelling.
        int at = all.FindIndex(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
        var v = new KeyValuePair<string, float[]>(name, Capture());
        if (at >= 0) all[at] = v; else all.Add(v);
        try
        {
            var lines = new List<string>();
            foreach (var kv in all)
            {
                var f = new string[kv.Value.Length];
                for (int i = 0; i < f.Length; i++)
                    f[i] = kv.Value[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                lines.Add(kv.Key + "\t" + string.Join(",", f));
            }
            File.WriteAllLines(FilePath, lines.ToArray());
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning("HUD layouts: " + e.Message); return false; }
    }

    /// <summary>
    /// The name is compared as given, without Clean; the first matching line in file order wins.
    /// </summary>
    internal static bool Load(string name)
    {
        foreach (var kv in All())
        {
            if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) continue;
            Apply(kv.Value);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Order is bar 0 X, Y, scale; bar 1 X, Y, scale; then the conviction element's X, Y, scale;
    /// Apply reads the same order.
    /// </summary>
    private static float[] Capture() => new float[]
    {
        ZallarexConfig.BarX[0].Value, ZallarexConfig.BarY[0].Value, ZallarexConfig.BarScale[0].Value,
        ZallarexConfig.BarX[1].Value, ZallarexConfig.BarY[1].Value, ZallarexConfig.BarScale[1].Value,
        ZallarexConfig.ConvictionX.Value, ZallarexConfig.ConvictionY.Value, ZallarexConfig.ConvictionScale.Value,
    };

    private static void Apply(float[] v)
    {
        // Auto-save is off while the values change, so the config is written once in finally;
        // shorter arrays apply only complete triples, e.g. 5 values set bar 0 only.
        ZallarexConfig.Main.SaveOnConfigSet = false;
        try
        {
            if (v.Length >= 3) { ZallarexConfig.BarX[0].Value = v[0]; ZallarexConfig.BarY[0].Value = v[1]; ZallarexConfig.BarScale[0].Value = v[2]; }
            if (v.Length >= 6) { ZallarexConfig.BarX[1].Value = v[3]; ZallarexConfig.BarY[1].Value = v[4]; ZallarexConfig.BarScale[1].Value = v[5]; }
            if (v.Length >= 9) { ZallarexConfig.ConvictionX.Value = v[6]; ZallarexConfig.ConvictionY.Value = v[7]; ZallarexConfig.ConvictionScale.Value = v[8]; }
        }
        finally { ZallarexConfig.Main.SaveOnConfigSet = true; ZallarexConfig.Main.Save(); }
        // Pushes the new config values onto the bars and the conviction element.
        HudEdit.ApplyAll();
    }
}
