namespace ZallaRex;
using UnityEngine;
using ZallaRex.Paladin;

// A glow is drawn over any dropped item that carries stats, coloured by the rarity that was rolled onto it. Common items get nothing at all.
//
// The glow is two soft quads and a point light, all built locally and never networked.
internal sealed class LootGlow : MonoBehaviour
{
    /// <summary>
    /// The quads are hidden beyond this distance from the camera; the light uses the shorter
    /// LightDistance below.
    /// </summary>
    private const float HaloDistance = 90f;
    private const float LightDistance = 40f;
    private readonly System.Collections.Generic.List<Renderer> _offRenderers = new System.Collections.Generic.List<Renderer>();
    private readonly System.Collections.Generic.List<Light> _offLights = new System.Collections.Generic.List<Light>();

    // Size, range and intensity per rarity. Index 0 is Common, which never has a glow built for it.
    private static readonly float[] Size = { 0f, 1.5f, 1.85f, 2.3f, 2.8f, 3.2f, 3.6f, 2.8f };
    /// <summary>
    /// Range and Bright are read with an index clamped against Size.Length, so all three arrays
    /// must keep the same length.
    /// </summary>
    private static readonly float[] Range = { 0f, 3.0f, 3.8f, 4.8f, 6.0f, 7.0f, 8.0f, 6.0f };
    private static readonly float[] Bright = { 0f, 0.7f, 0.9f, 1.15f, 1.45f, 1.65f, 1.9f, 1.45f };

    private ItemDrop _drop;
    private ZallarexLoot.Rarity _rarity;
    private Transform _root;
    private Transform _halo;
    private Transform _core;
    private Renderer _haloR;
    private Renderer _coreR;
    private Renderer _body;
    private Light _light;
    private float _next;
    private float _seed;
    private int _commonChecks;
    private bool _hidden;

    // One material per rarity, shared by every drop of that rarity.
    private static readonly Material[] _haloMat = new Material[8];
    /// <summary>
    /// These are indexed by rarity clamped against RarityColors, so that array must not be longer
    /// than these.
    /// </summary>
    private static readonly Material[] _coreMat = new Material[8];

    // The brightness the shared materials were last painted at, -1 until the first paint.
    private static float _matBrightness = -1f;

    internal static void Attach(ItemDrop d)
    {
        if (d == null || d.GetComponent<LootGlow>() != null) return;
        // Check runs at once so a glow shows on the first frame instead of after the first Update.
        d.gameObject.AddComponent<LootGlow>().Check();
    }

    private void Awake()
    {
        _drop = GetComponent<ItemDrop>();
        // A random phase per drop, so nearby drops do not pulse in step.
        _seed = UnityEngine.Random.value * 10f;
    }

    private void OnDestroy()
    {
        // The root is a separate object, not a child of the drop, so it is not removed with it and
        // has to be destroyed here.
        if (_root != null) Destroy(_root.gameObject);
    }

    private void OnDisable()
    {
        // The root is not a child, so disabling the drop does not hide it.
        if (_root != null) _root.gameObject.SetActive(false);
        // Clearing the timer makes the first Update after re-enabling check at once.
        _next = 0f;
    }

    private void Update()
    {
        if (Time.time < _next) return;
        Check();
    }

    private void Check()
    {
        // Checks run at most every half second.
        _next = Time.time + 0.5f;
        if (_drop == null) _drop = GetComponent<ItemDrop>();
        bool hidden = PersonalLoot.HiddenHere(_drop);
        // Hide runs only when the state changes, so the switched-off lists are not filled twice.
        if (hidden != _hidden) { _hidden = hidden; Hide(hidden); }
        if (hidden) { if (_root != null) _root.gameObject.SetActive(false); return; }
        bool wantGlow = ZallarexLoot.GroundGlow == null || ZallarexLoot.GroundGlow.Value;
        // With the glow setting off the rarity is forced to Common. That hides the root but is not
        // counted toward removal, so turning the setting back on brings the glow back.
        var r = wantGlow && _drop != null ? ZallarexLoot.RarityOf(_drop.m_itemData) : ZallarexLoot.Rarity.Common;
        if (r == ZallarexLoot.Rarity.Common)
        {
            if (_root != null) _root.gameObject.SetActive(false);
            _rarity = r;
            // An item still Common after a few checks is taken as settled, so there is nothing left to wait for.
            if (wantGlow && ++_commonChecks >= 6) Destroy(this);
            return;
        }
        // The materials are shared across every drop of that rarity, so painting one reaches all of them. A change to the brightness has to repaint them here rather than only on the next rebuild.
        float k = Mathf.Max(0f, ZallarexLoot.GroundGlowBrightness?.Value ?? 1f);
        if (!Mathf.Approximately(k, _matBrightness)) ResetMaterials(k);
        // The root may have been deactivated above, so it has to be put back even when the rarity has not changed.
        if (_root == null || r != _rarity) Build(r);
        _rarity = r;
        _root.gameObject.SetActive(true);
        // A body that was disabled or destroyed is looked up again.
        if (_body == null || !_body.enabled) _body = FindBody();
    }

    private void LateUpdate()
    {
        if (_root == null || !_root.gameObject.activeSelf) return;
        var cam = Camera.main;
        // The drop's own centre, so the quads read as floating in the item rather than resting on the ground below it.
        Vector3 c = _body != null && _body.enabled ? _body.bounds.center : transform.position + Vector3.up * 0.15f;
        _root.position = c;
        if (cam == null) return;
        float d = Vector3.Distance(cam.transform.position, c);
        bool near = d < HaloDistance;
        // Beyond HaloDistance the quads are hidden; the light has its own shorter range and its own setting.
        _haloR.enabled = near;
        _coreR.enabled = near;
        if (_light != null) _light.enabled = near && d < LightDistance && (ZallarexLoot.GroundGlowLight == null || ZallarexLoot.GroundGlowLight.Value);
        if (!near) return;
        // The root copies the camera's rotation so the quads always face it. It is pulled 0.15
        // toward the camera so they are not buried in the mesh.
        _root.rotation = cam.transform.rotation;
        _root.position = c - cam.transform.forward * 0.15f;
        // Common is never drawn, so the index starts at 1.
        int k = Mathf.Clamp((int)_rarity, 1, Size.Length - 1);
        // pulse swings between 0.88 and 1.12. The halo grows while the core shrinks by the same
        // amount. With Size 2.3 and size setting 1, the halo runs 2.02 to 2.58 and the core 0.77
        // to 0.98.
        float pulse = 1f + 0.12f * Mathf.Sin(Time.time * 2.2f + _seed);
        float sc = Mathf.Clamp(ZallarexLoot.GroundGlowSize?.Value ?? 1f, 0.25f, 4f);
        float s = Size[k] * sc;
        _halo.localScale = Vector3.one * s * pulse;
        _core.localScale = Vector3.one * s * 0.38f * (2f - pulse);
        if (_light != null && _light.enabled)
        {
            _light.range = Range[k] * sc;
            // The light's intensity varies only slightly with the pulse, between 0.982 and 1.018
            // of its base.
            _light.intensity = Bright[k] * Mathf.Max(0f, ZallarexLoot.GroundGlowBrightness?.Value ?? 1f) * (0.85f + 0.15f * pulse);
        }
    }

    private void Build(ZallarexLoot.Rarity r)
    {
        int k = Mathf.Clamp((int)r, 1, ZallarexLoot.RarityColors.Length - 1);
        Color c = ZallarexLoot.RarityColors[k];
        if (_root == null)
        {
            _root = new GameObject("ZallaRex_LootGlow").transform;
            _halo = PalVisuals.Quad("halo", HaloMat(k), _root).transform;
            _core = PalVisuals.Quad("core", CoreMat(k), _root).transform;
            // A negative local z puts the core just in front of the halo, on the side facing the
            // camera, so it is drawn over it.
            _core.localPosition = new Vector3(0f, 0f, -0.01f);
            // The rarity colours live on the shared materials themselves; only the light is tinted per drop.
            _haloR = _halo.GetComponent<Renderer>();
            _coreR = _core.GetComponent<Renderer>();
            _light = PalVisuals.AddLight(_root.gameObject, 1f, 1f);
        }
        // On rebuild the same root is reused and switched to the new rarity's materials and light settings.
        _haloR.sharedMaterial = HaloMat(k);
        _coreR.sharedMaterial = CoreMat(k);
        if (_light != null)
        {
            // Size can differ in length from RarityColors, so the index is clamped again.
            int lk = Mathf.Clamp(k, 1, Size.Length - 1);
            _light.color = c;
            _light.range = Range[lk];
            _light.intensity = Bright[lk];
        }
    }

    // Only what this switched off is switched back on, so nothing the game or another mod had turned off is restored.
    private void Hide(bool hide)
    {
        if (hide)
        {
            // Inactive children are included, so a renderer switched on later is still in the
            // list. The glow's own quads are not children and are never touched.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (r.enabled) { r.enabled = false; _offRenderers.Add(r); }
            foreach (var l in GetComponentsInChildren<Light>(true))
                if (l.enabled) { l.enabled = false; _offLights.Add(l); }
        }
        else
        {
            foreach (var r in _offRenderers) if (r != null) r.enabled = true;
            foreach (var l in _offLights) if (l != null) l.enabled = true;
            _offRenderers.Clear();
            _offLights.Clear();
        }
    }

    // The item's own mesh, for centring the quads on it. The largest enabled renderer by bounds size, particle renderers skipped.
    private Renderer FindBody()
    {
        Renderer best = null;
        float bestV = -1f;
        foreach (var r in GetComponentsInChildren<Renderer>())
        {
            if (!r.enabled || r is ParticleSystemRenderer) continue;
            // The squared size orders renderers the same way as the size itself, without a square
            // root.
            float v = r.bounds.size.sqrMagnitude;
            if (v > bestV) { bestV = v; best = r; }
        }
        return best;
    }

    /// <summary>
    /// Created on first use and kept for the session. Every drop of that rarity shares this
    /// instance.
    /// </summary>
    private static Material HaloMat(int r) =>
        _haloMat[r] != null ? _haloMat[r] : (_haloMat[r] = PalVisuals.TintedGlowMaterial("pal_mote.png", HaloColor(r)));

    private static Material CoreMat(int r) =>
        _coreMat[r] != null ? _coreMat[r] : (_coreMat[r] = PalVisuals.TintedGlowMaterial("pal_mote.png", CoreColor(r)));

    // The brightness the materials are painted at, 1 until a value has been set.
    private static float Brightness => Mathf.Max(0f, _matBrightness < 0f ? 1f : _matBrightness);

    /// <summary>
    /// Alpha is always 1; only the colour channels are scaled.
    /// </summary>
    private static Color Scaled(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);

    // The halo takes 0.9 of the rarity colour and the core takes it shaded toward white.
    private static Color HaloColor(int r) => Scaled(ZallarexLoot.RarityColors[r], 0.9f * Brightness);
    /// <summary>
    /// The core is shaded 55% of the way toward white, so it reads as a hotter centre.
    /// </summary>
    private static Color CoreColor(int r) => Scaled(Color.Lerp(ZallarexLoot.RarityColors[r], Color.white, 0.55f), Brightness);

    // Repaints the shared materials at the current brightness. They are one object per rarity, so this reaches every live glow.
    private static void ResetMaterials(float brightness)
    {
        // This must be set before painting, because HaloColor and CoreColor read it through
        // Brightness.
        _matBrightness = brightness;
        // Only materials already created are repainted. Ones created later pick up the brightness
        // when they are made.
        for (int i = 0; i < _haloMat.Length; i++)
        {
            if (_haloMat[i] != null) PalVisuals.SetColor(_haloMat[i], HaloColor(i));
            if (_coreMat[i] != null) PalVisuals.SetColor(_coreMat[i], CoreColor(i));
        }
    }
}

// Attaches a glow to every dropped item that can carry stats as soon as it starts.
[HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Start")]
internal static class LootGlowPatch
{
    private static void Postfix(ItemDrop __instance)
    {
        try
        {
            // Attach also ignores a drop that already has a glow.
            if (__instance != null && __instance.m_itemData != null && ZallarexLoot.CanHaveStats(__instance.m_itemData))
                LootGlow.Attach(__instance);
        }
        catch { }
    }
}
