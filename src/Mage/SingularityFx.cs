using System;
using System.Collections.Generic;
using UnityEngine;
using ZallaRex.Paladin;
using ZallaRex.Warrior;

namespace ZallaRex.Mage;

// The singularity's look and feel: a camera-facing core, a tilted spinning accretion disc, a halo, motes spiralling inward with short trails, a ring on the ground at the pull's reach and a looping wind sound. On the owner's game it also pulls enemies (and, if allowed, the caster) toward its centre.
internal sealed class SingularityFx : MonoBehaviour
{
    public SingularityFx() { }

    // 2 = violet, 1 = orange
    internal static int Look = 2;

    private sealed class Mote
    {
        public Transform T;
        public TrailRenderer Trail;
        public float Angle, Dist, Height, Speed;
    }

    private readonly List<Mote> _motes = new();
    private readonly List<AudioSource> _wind = new();
    private readonly List<float> _windVol = new();

    internal static void LookCommand(Terminal.ConsoleEventArgs args, int look)
    {
        // Any value other than 2 selects orange.
        Look = look == 2 ? 2 : 1;
        args.Context.AddString($"Singularity look {Look}: the black hole in {(Look == 2 ? "violet" : "orange")}. New singularities you see use it (this game only, back to violet on restart).");
    }

    internal static SingularityFx Create(Vector3 at, float radius, float life, float pull = 1f, bool mine = false)
    {
        var go = new GameObject("ZallaRex_Singularity");
        go.transform.position = at;
        var fx = go.AddComponent<SingularityFx>();
        fx._radius = radius;
        fx._life = life;
        // A negative pull marks an enemies-only singularity, and only its magnitude sets the
        // strength. A pull of zero turns pulling off entirely, because FixedUpdate returns early.
        fx._enemiesOnly = pull < 0f;
        fx._pull = Mathf.Abs(pull);
        fx._mine = mine;
        fx.Build();
        return fx;
    }

    // Pulling runs on the owner's copy of each character only. The caster is pulled by their own singularity, scaled by the Mage "Caster pull" fraction.
    private float _pull;
    private bool _enemiesOnly;
    private bool _mine;

    private void FixedUpdate()
    {
        if (_pull <= 0f || _age >= _life) return;
        Vector3 at = transform.position;
        // The reach is 5% beyond the radius. The ground ring in Build uses the same 1.05 factor,
        // so the visible circle matches the pull.
        float reach = _radius * 1.05f;
        // The caster. Pulled only when this is their own singularity and it is not an enemies-only one, scaled by the Caster pull fraction.
        var local = Player.m_localPlayer;
        // If the Mage setting is absent, the caster fraction falls back to 0.5. A negative setting
        // clamps to 0, which leaves the caster unpulled.
        float casterPull = _pull * Mathf.Max(0f, Mage_Singularity.CasterPull?.Value ?? 0.5f);
        if (_mine && !_enemiesOnly && casterPull > 0f && local != null && !local.IsDead() && !local.IsAttached()
            && (Mage_Singularity.PullsPlayers?.Value ?? true))
        {
            Vector3 p = local.transform.position;
            Vector3 to = at - p; to.y = 0f;
            float d = to.magnitude;
            // The 0.3m floor skips bodies already at the centre, where the direction would be near
            // zero and normalizing it would be unstable.
            if (d <= reach && d > 0.3f)
                // a fortieth of the distance per step, times the caster's fraction
                local.transform.position = p + to.normalized * (d / 40f) * casterPull;
        }
        foreach (var ch in Character.GetAllCharacters())
        {
            // Players are skipped here because the caster is handled above and other players are
            // never moved by this client.
            if (ch == null || ch is Player || ch.IsDead() || ch.IsTamed()) continue;
            var znv = ch.GetComponent<ZNetView>();
            // Only the client that owns a character's ZNetView moves it. Each client therefore
            // pulls just the characters it owns, and nothing is moved twice.
            if (znv == null || !znv.IsValid() || !znv.IsOwner()) continue;
            // With no local player, the enemy check is skipped and every untamed non-player inside
            // the reach is pulled.
            if (Player.m_localPlayer != null && !BaseAI.IsEnemy(Player.m_localPlayer, ch)) continue;
            Vector3 cp = ch.transform.position;
            Vector3 dir = at - cp; dir.y = 0f;
            float dist = dir.magnitude;
            if (dist > reach || dist < 0.3f) continue;
            // The step is a fortieth of the distance times _pull, so a pull of 40 lands exactly on
            // the centre. A larger value carries the body past it. Height is left alone because y
            // was zeroed.
            ch.transform.position = cp + dir.normalized * (dist / 40f) * _pull;
        }
    }

    private Transform _core, _disc, _halo;
    private Light _light;
    private float _radius, _life;
    private float _age;
    private GameObject _ring;
    private static Material _coreMat, _coreMatViolet;
    private static Mesh _discMesh;
    private const float DiscInner = 0.34f;
    private const float DiscTilt = 12f;

    // Disc and halo materials, one per look. K scales every dimension with the hole: 1 up to 8m radius, growing linearly beyond.
    private static readonly Material[] _discMat = new Material[2];
    private static readonly Material[] _haloMat = new Material[2];
    private static readonly Color OHot = new Color(1f, 0.95f, 0.85f);
    private static readonly Color OGold = new Color(1f, 0.72f, 0.28f);
    private static readonly Color OEmber = new Color(1f, 0.45f, 0.1f);
    private bool _collapsed;
    /// <summary>
    /// Example: a 16m radius gives K = 2, which doubles the core, disc, halo, mote heights and
    /// trail widths.
    /// </summary>
    private float K => Mathf.Max(1f, _radius / 8f);

    // orange (look 1) or violet (look 2)
    private Color Hot => Look == 2 ? new Color(0.95f, 0.9f, 1f) : OHot;
    private Color Gold => Look == 2 ? new Color(0.72f, 0.5f, 1f) : OGold;
    private Color Ember => Look == 2 ? new Color(0.5f, 0.22f, 0.95f) : OEmber;

    private void Build()
    {
        var core = PalVisuals.Quad("core", CoreMaterial(Look == 2), transform);
        _core = core.transform;
        var disc = new GameObject("disc");
        disc.transform.SetParent(transform, false);
        disc.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
        var dr = disc.AddComponent<MeshRenderer>();
        dr.sharedMaterial = DiscMaterial();
        dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        dr.receiveShadows = false;
        _disc = disc.transform;
        var halo = PalVisuals.Quad("halo", HaloMaterial(), transform);
        _halo = halo.transform;

        // the spiral field: motes stream inward, every third one in the hot colour, each leaving a short trail. Count scales with the hole's radius (50-110).
        var gold = PalVisuals.GlowMaterial("pal_mote.png", Gold);
        var hot = PalVisuals.GlowMaterial("pal_mote.png", Hot);
        // InverseLerp clamps its result, so radius 8m or less gives 50 motes, 14m gives 80, and
        // 20m or more gives 110.
        int motes = Mathf.RoundToInt(Mathf.Lerp(50f, 110f, Mathf.InverseLerp(8f, 20f, _radius)));
        for (int i = 0; i < motes; i++)
        {
            var go = PalVisuals.Quad("mote", (i % 3 == 0 ? hot : gold), transform);
            var tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = SpeedLines.GetMaterial();
            tr.time = 0.35f;
            tr.minVertexDistance = 0.1f;
            tr.widthMultiplier = 0.09f * K;
            tr.startColor = Look == 2 ? new Color(0.8f, 0.65f, 1f, 0.8f) : new Color(1f, 0.8f, 0.45f, 0.8f);
            tr.endColor = Look == 2 ? new Color(0.4f, 0.2f, 0.8f, 0f) : new Color(1f, 0.35f, 0.05f, 0f);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            var m = new Mote { T = go.transform, Trail = tr };
            // A random starting progress spreads the first motes across the whole radius instead
            // of starting them all at the rim.
            Respawn(m, UnityEngine.Random.value);
            _motes.Add(m);
        }

        // the reach, underfoot: an embered ring at the singularity's gripping reach, a brief flash when it is cast then fading with its age - it marks the same circle the pulls obey
        var p0 = transform.position;
        // Without a ZoneSystem, the ring is placed 1.5m below the centre.
        float gy = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p0) : p0.y - 1.5f;
        _ring = new GameObject("ZallaRex_SingularityReach");
        _ring.transform.position = new Vector3(p0.x, gy, p0.z);
        var decal = _ring.AddComponent<GroundDecal>();
        decal.Tint = Ember * 0.7f;
        decal.GrowTime = 0.35f;
        decal.FlashAmount = 0.8f;
        decal.PulseDepth = 0.2f;
        decal.Build(_radius * 1.05f, PalVisuals.GlowMaterial("pal_ring.png", decal.Tint), -30f, 0.07f);

        _light = PalVisuals.AddLight(gameObject, Mathf.Max(6f, _radius * 1.2f), 2.2f);
        if (_light != null) _light.color = Gold;
        Sounds();
    }

    // An ignition one-shot, then a looping wind on a child object that fades in and out with the hole. Failures are logged only with debug logging on.
    private void Sounds()
    {
        try
        {
            // The sound is heard out to at least 40m, or four times the radius if that is larger.
            // A 12m hole reaches 48m.
            SpellSounds.Local("zallarex_singularity_pull", transform.position, 1f, 1f, Mathf.Max(40f, _radius * 4f));
            var clip = PalSound.File("zallarex_singularity_loop.wav");
            // Without the loop clip only the ignition sound plays.
            if (clip == null) return;
            var windGo = new GameObject("ZallaRex_SingularityWind");
            windGo.transform.SetParent(transform, false);
            var a = windGo.AddComponent<AudioSource>();
            a.clip = clip;
            a.outputAudioMixerGroup = PalSound.Group();
            a.loop = true;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = Mathf.Max(2f, _radius * 0.25f);
            a.maxDistance = _radius * 2.5f;
            a.dopplerLevel = 0f;
            a.volume = 0f;
            _wind.Add(a);
            _windVol.Add(0.9f);
            a.Play();
        }
        catch (Exception e)
        {
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Singularity sound: " + e.Message);
        }
    }

    private void Respawn(Mote m, float progress)
    {
        m.Angle = UnityEngine.Random.Range(0f, 360f);
        m.Dist = Mathf.Lerp(_radius, 0.6f, progress);
        m.Height = UnityEngine.Random.Range(-1.5f, 1.5f) * K;
        m.Speed = UnityEngine.Random.Range(0.8f, 1.4f);
        m.T.localScale = Vector3.one * UnityEngine.Random.Range(0.25f, 0.55f) * Mathf.Sqrt(K);
        if (m.Trail != null) m.Trail.Clear();
    }

    // The core: a small generated texture, transparent at the edge with a coloured ring around a dark centre.
    private static Material CoreMaterial(bool violet = false)
    {
        // Core materials are static and cached per colour, so every singularity shares them and
        // they are built once per game.
        if (violet ? _coreMatViolet != null : _coreMat != null) return violet ? _coreMatViolet : _coreMat;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // r runs from 0 at the texture centre to 1 at its edge midpoints. Alpha is full up
                // to r = 2/3 and reaches 0 at r = 1. The rim peaks at r = 0.72 and is zero more
                // than 0.125 away from it, which leaves the centre opaque black.
                float r = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f)) / 32f;
                float alpha = Mathf.Clamp01((1f - r) * 3f);
                float rim = Mathf.Clamp01(1f - Mathf.Abs(r - 0.72f) * 8f);
                t.SetPixel(x, y, violet ? new Color(0.35f * rim, 0.15f * rim, 0.6f * rim, alpha) : new Color(0.6f * rim, 0.25f * rim, 0.05f * rim, alpha));
            }
        t.Apply();
        var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("UI/Default");
        // Queue 3090 draws the core before the disc and halo at 3100.
        var mat = new Material(sh) { mainTexture = t, color = Color.white, renderQueue = 3090 };
        if (violet) _coreMatViolet = mat; else _coreMat = mat;
        return mat;
    }

    // A flat ring mesh built in code: inner radius 0.5 * DiscInner, outer 0.5, with uvs that map it onto the disc texture.
    private static Mesh DiscMesh()
    {
        if (_discMesh != null) return _discMesh;
        int n = 96;
        var verts = new Vector3[n * 2];
        var uvs = new Vector2[n * 2];
        // There are 96 segments, each with an inner and an outer vertex and two triangles, giving
        // six indices per segment.
        var tris = new int[n * 6];
        for (int i = 0; i < n; i++)
        {
            float t = i * Mathf.PI * 2f / n;
            var dir = new Vector3(Mathf.Cos(t), 0, Mathf.Sin(t));
            verts[i * 2] = dir * 0.5f * DiscInner;
            verts[i * 2 + 1] = dir * 0.5f;
            // The inner uv radius equals 0.5 * DiscInner, which is where the generated disc
            // texture turns clear, so mesh and texture edges line up.
            uvs[i * 2] = new Vector2(0.5f + Mathf.Cos(t) * 0.5f * DiscInner, 0.5f + Mathf.Sin(t) * 0.5f * DiscInner);
            uvs[i * 2 + 1] = new Vector2(0.5f + Mathf.Cos(t) * 0.5f, 0.5f + Mathf.Sin(t) * 0.5f);
            // The last segment joins back to the first.
            int j = (i + 1) % n;
            // one-sided
            int tri = i * 6;
            tris[tri] = i * 2; tris[tri + 1] = j * 2; tris[tri + 2] = i * 2 + 1;
            tris[tri + 3] = j * 2; tris[tri + 4] = j * 2 + 1; tris[tri + 5] = i * 2 + 1;
        }
        _discMesh = new Mesh { name = "ZallaRex_SingularityDisc", vertices = verts, uv = uvs, triangles = tris };
        _discMesh.RecalculateBounds();
        return _discMesh;
    }

    // Cheap integer hash to 0..1, for the disc's grain.
    private static float Hash(int x, int y)
    {
        // Int overflow wraps by default in C#. Masking with 65535 keeps the result non-negative,
        // so the return lies in 0..1.
        int h = x * 374761393 + y * 668265263;
        return (((h ^ (h >> 13)) * 1274126177) & 65535) / 65535f;
    }

    // The disc: a packaged texture if there is one, otherwise a generated swirl, bright at the inner edge and fading outward; recoloured for the violet look.
    private static Material DiscMaterial()
    {
        // Cache slot 0 holds orange and slot 1 holds violet. Look 2 maps to slot 1.
        int look = Look == 2 ? 1 : 0;
        if (_discMat[look] != null) return _discMat[look];
        var tex = PalVisuals.Texture("singularity_disc.png");
        if (tex == null)
        {
        const int n = 512;
        tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                float phi = Mathf.Atan2(v, u);
                if (r > 1f || r < DiscInner) { tex.SetPixel(x, y, Color.clear); continue; }
                float t = Mathf.InverseLerp(DiscInner, 1f, r);
                // twisted coordinates for the spiral arms
                float a = phi + t * 5f;
                // Adding 4 keeps phi, which is never below -π, positive before it is cast to int.
                float noise = 0.55f + 0.25f * Mathf.Sin(a * 7f + Mathf.Sin(r * 31f) * 1.5f) + 0.15f * Mathf.Sin(a * 19f + r * 57f) + 0.12f * (Hash((int)(r * 140f), (int)((phi + 4f) * 40f)) - 0.5f);
                float bright = Mathf.Pow(1f - t, 1.6f) * 1.6f + 0.15f;
                // The inner edge fades in over 0.04 of r and the outer edge over the last sixth.
                float fade = Mathf.Clamp01((r - DiscInner) * 25f) * Mathf.Clamp01((1f - r) * 6f);
                // The swirl is always painted in the orange constants, and the violet look comes
                // from Violet() afterwards. It blends hot to gold over the first 15%, then gold to
                // ember by t = 0.75.
                var c = t < 0.15f ? Color.Lerp(OHot, OGold, t / 0.15f) : Color.Lerp(OGold, OEmber, Mathf.Clamp01((t - 0.15f) / 0.6f));
                float alpha = Mathf.Clamp01(bright * noise) * fade;
                // Colours are premultiplied by alpha.
                tex.SetPixel(x, y, new Color(c.r * alpha, c.g * alpha, c.b * alpha, alpha));
            }
        tex.Apply(true);
        }
        // A packaged texture is recoloured too.
        if (look == 1) tex = Violet(tex);
        var mat = new Material(PalVisuals.GlowMaterial("pal_mote.png", Color.white)) { mainTexture = tex, renderQueue = 3100 };
        PalVisuals.SetColor(mat, Color.white * 1.6f);
        return _discMat[look] = mat;
    }

    // The halo: a packaged texture if there is one, otherwise a generated thin bright ring with a softer, streaked band just outside it; recoloured for the violet look.
    private static Material HaloMaterial()
    {
        int look = Look == 2 ? 1 : 0;
        if (_haloMat[look] != null) return _haloMat[look];
        var tex = PalVisuals.Texture("singularity_halo.png");
        if (tex == null)
        {
        const int n = 256;
        tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                float phi = Mathf.Atan2(v, u);
                // This is a narrow Gaussian ring at r = 0.6.
                float caustic = Mathf.Exp(-Mathf.Pow((r - 0.6f) / 0.018f, 2));
                // The streaks are strongest above and below the centre, and the lower half is
                // dimmed to 60%.
                float tang = Mathf.Pow(Mathf.Abs(Mathf.Sin(phi)), 1.5f) * (v > 0 ? 1f : 0.6f);
                float lens = Mathf.Clamp01(1f - Mathf.Abs(r - 0.72f) / 0.16f) * tang * (0.7f + 0.3f * Mathf.Sin(phi * 23f + r * 40f));
                float a = Mathf.Clamp01(caustic * 1.4f + lens * 0.9f) * Mathf.Clamp01((1f - r) * 8f);
                var c = Color.Lerp(OHot, OGold, Mathf.Clamp01((r - 0.6f) * 4f));
                tex.SetPixel(x, y, new Color(c.r * a, c.g * a, c.b * a, a));
            }
        tex.Apply(true);
        }
        if (look == 1) tex = Violet(tex);
        var mat = new Material(PalVisuals.GlowMaterial("pal_mote.png", Color.white)) { mainTexture = tex, renderQueue = 3100 };
        PalVisuals.SetColor(mat, Color.white * 1.6f);
        return _haloMat[look] = mat;
    }

    // Recolour a texture toward violet: keep each pixel's brightness (its largest channel) and swap its hue - deep colours turn violet, pale ones a pale lavender. Returns the source if anything fails.
    private static Texture2D Violet(Texture2D src)
    {
        try
        {
            var px = src.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                float l = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                if (l <= 0.001f) continue;
                // Examples: gold (g/l = 0.72) gives hue 0.425. Ember (0.45) gives 0, which is full
                // violet. Hot (0.95) gives 1, which is pale.
                float hue = Mathf.Clamp01((c.g / l - 0.55f) / 0.4f); // 0 = violet (g small), 1 = pale (g = l)
                var k = Color.Lerp(new Color(0.55f, 0.25f, 1f), new Color(0.95f, 0.9f, 1f), hue);
                px[i] = new Color(k.r * l, k.g * l, k.b * l, c.a);
            }
            // The result is a new texture, and the source is left unchanged.
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = src.name + "_violet" };
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }
        catch { return src; }
    }

    // The reach decal is a separate object, so the hole removes it itself.
    private void OnDestroy()
    {
        // Update also destroys the ring at end of life. This covers the hole being destroyed
        // earlier.
        if (_ring != null) Destroy(_ring);
    }

    private void Update()
    {
        _age += Time.deltaTime;
        // the whole thing fades in and out over 0.35s
        float fadeIn = Mathf.Clamp01(_age / 0.35f);
        // For lives under 0.7s the two ramps overlap and a never reaches 1. A 0.5s life peaks at
        // about 0.71.
        float fadeOut = Mathf.Clamp01((_life - _age) / 0.35f);
        float a = Mathf.Min(fadeIn, fadeOut);

        var cam = Camera.main;
        if (_core != null)
        {
            float pulse = 1f + Mathf.Sin(_age * 9f) * 0.08f; // the core breathes
            _core.localScale = Vector3.one * 2.4f * K * pulse * a;
            if (cam != null) _core.rotation = Quaternion.LookRotation(_core.position - cam.transform.position); // always facing the eye
        }
        if (_disc != null)
        {
            // spin around an axis tilted 12° toward the eye
            Vector3 tiltAxis = Vector3.right;
            if (cam != null)
            {
                var toEye = _disc.position - cam.transform.position;
                toEye.y = 0f;
                // When the camera is almost straight above, the horizontal direction is too short
                // to normalize, so the default axis is kept.
                if (toEye.sqrMagnitude > 0.01f) tiltAxis = Vector3.Cross(Vector3.up, toEye.normalized);
            }
            // The disc spins about its own vertical first, then the spun disc is tilted.
            _disc.rotation = Quaternion.AngleAxis(DiscTilt, tiltAxis) * Quaternion.Euler(0f, -_age * 40f, 0f);
            // The mesh's outer radius is 0.5, so the disc spans 3K metres in radius.
            _disc.localScale = Vector3.one * 6f * K * a;
        }
        // the halo faces the eye
        if (_halo != null)
        {
            _halo.localScale = Vector3.one * 3.4f * K * a;
            if (cam != null) _halo.rotation = Quaternion.LookRotation(_halo.position - cam.transform.position, Vector3.up);
        }

        // the motes: spiral inward, circling faster near the centre, and start over at the rim
        foreach (var m in _motes)
        {
            // Angular speed grows as the distance shrinks. The 0.5 floor caps it at 720°/s times
            // Speed.
            m.Angle += 360f / Mathf.Max(0.5f, m.Dist) * m.Speed * Time.deltaTime;
            // The inward speed is 45% of the radius per second, so a mote crosses from the rim in
            // about 2.2s divided by Speed.
            m.Dist -= _radius * 0.45f * m.Speed * Time.deltaTime;
            m.Height = Mathf.Lerp(m.Height, 0f, Time.deltaTime * 2f);
            // Progress 0 respawns the mote at the full radius.
            if (m.Dist < 1f * K) Respawn(m, 0f);
            float rad = m.Angle * Mathf.Deg2Rad;
            m.T.localPosition = new Vector3(Mathf.Cos(rad) * m.Dist, m.Height, Mathf.Sin(rad) * m.Dist) * Mathf.Max(0.05f, a);
            if (cam != null) m.T.rotation = Quaternion.LookRotation(m.T.position - cam.transform.position);
        }
        if (_light != null) _light.intensity = 1.6f * a;
        // the wind loop fades with the hole
        for (int wi = 0; wi < _wind.Count; wi++) if (_wind[wi] != null) _wind[wi].volume = _windVol[wi] * a;
        // the reach decal fades with the hole too
        if (_ring != null)
        {
            var ringD = _ring.GetComponent<GroundDecal>();
            if (ringD != null) ringD.Fade = a;
        }

        // the collapse sound plays once as the hole starts fading out
        if (!_collapsed && _life - _age <= 0.35f)
        {
            _collapsed = true;
            SpellSounds.Local("zallarex_singularity_collapse", transform.position, 1f, 1f, Mathf.Max(40f, _radius * 4f));
        }
        if (_age >= _life)
        {
            if (_ring != null) Destroy(_ring);
            Destroy(gameObject);
        }
    }
}
