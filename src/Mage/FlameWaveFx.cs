/*
 * Spawns a ground fire ring that removes itself when done. Create makes a GameObject, keeps the
 * radius at 1 or more and calls Build, which lays two flat ring quads at ground height, makes the
 * shared flame materials once and adds a light. Every Update advances one age clock that drives
 * everything. The ring eases out to full size over Spread seconds while flame quads are spawned
 * along its edge, then ring, glow and light fade over Fade seconds. Each flame keeps its own age,
 * rising, scaling and turning toward the camera until its life ends, and the object destroys
 * itself once the fade is over and no flames are left.
 */
using System.Collections.Generic;
using UnityEngine;
using ZallaRex.Paladin;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Fire Wave's blast: a ring of flame spreading out across the ground from
    /// the caster and dying away. The ring itself is a glowing ring texture laid
    /// flat; the fire is flickering tongues that rise, thin out and fade.
    /// </summary>
    internal sealed class FlameWaveFx : MonoBehaviour
    {
        private static readonly Color Orange = new Color(1.00f, 0.42f, 0.08f);
        private static readonly Color Yellow = new Color(1.00f, 0.78f, 0.30f);

        /// <summary>
        /// Final ring radius in metres, never below 1; the ring starts at radius 1 and eases out to
        /// this value.
        /// </summary>
        private float _radius;
        /// <summary>
        /// Seconds since the first Update: the only clock for spreading, fading and spawning
        /// flames.
        /// </summary>
        private float _age;
        /// <summary>
        /// Ground height under the spawn point, fixed in Build and shared by the ring quads and as
        /// the floor for each flame's placement.
        /// </summary>
        private float _groundY;
        private Transform _ring;
        private Transform _glow;
        private Material _ringMat;
        private Material _glowMat;
        private Light _light;

        /// <summary>
        /// Seconds the ring takes to reach full radius; flames are spawned only during this time.
        /// </summary>
        private const float Spread = 0.45f;
        /// <summary>
        /// Seconds after Spread over which ring, glow and light fade to zero, so the ring is gone
        /// at 0.8 s of age.
        /// </summary>
        private const float Fade = 0.35f;

        /// <summary>
        /// Per-tongue state: T is its quad, Age counts up to Life seconds, Size is its height scale
        /// (width is 0.6 of it) and Rise is its climb speed in metres per second.
        /// </summary>
        private sealed class Flame
        {
            public Transform T;
            public float Age;
            public float Life;
            public float Size;
            public float Rise;
        }

        private readonly List<Flame> _flames = new List<Flame>();
        /// <summary>
        /// Static, so every wave reuses the same two materials once the first Build has made them.
        /// </summary>
        private static Material _flameMat;
        private static Material _emberMat;
        private static Texture2D _flameTex;

        internal static void Create(Vector3 at, float radius)
        {
            var go = new GameObject("ZallaRex_FlameWave");
            go.transform.position = at;
            var fx = go.AddComponent<FlameWaveFx>();
            // Lerp in Update runs from 1 to this value, so a radius under 1 would make the ring
            // shrink; the floor keeps it growing or steady.
            fx._radius = Mathf.Max(1f, radius);
            // Build must come after _radius is set, because the light range is derived from it.
            fx.Build();
        }

        private void Build()
        {
            // Stand on the ground, not on the caster's chest or shins.
            _groundY = ZoneSystem.instance != null
                ? Mathf.Max(transform.position.y - 2f, ZoneSystem.instance.GetGroundHeight(transform.position))
                : transform.position.y;
            // Both quads use the same ring texture with different tints; Update scales the glow
            // slightly smaller than the ring (1.85r against 2r).
            _ringMat = PalVisuals.GlowMaterial("pal_ring.png", Orange);
            _glowMat = PalVisuals.GlowMaterial("pal_ring.png", Yellow);
            _ring = PalVisuals.Quad("ring", _ringMat, transform).transform;
            _glow = PalVisuals.Quad("glow", _glowMat, transform).transform;
            foreach (Transform t in new[] { _ring, _glow })
            {
                // Raised 0.25 m above the ground height so the flat quads sit just over it.
                t.position = new Vector3(transform.position.x, _groundY + 0.25f, transform.position.z);
                t.rotation = Quaternion.LookRotation(Vector3.down); // the asset faces +Z; lie it flat
            }
            // Checked for null so the materials and texture are built only on the first wave.
            if (_flameMat == null)
                _flameMat = FlameMaterial(new Color(1f, 0.55f, 0.15f));
            if (_emberMat == null)
                _emberMat = FlameMaterial(new Color(1f, 0.8f, 0.35f));
            var lightGo = new GameObject("light");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = Vector3.up * 0.8f;
            // Range is 1.5 times the final radius, e.g. 6 m for radius 4; intensity 3 is the same
            // peak Update scales down with the fade.
            _light = PalVisuals.AddLight(lightGo, _radius * 1.5f, 3f);
            if (_light != null)
                _light.color = Orange;
        }

        /// <summary>
        /// A flame sheet: bright at the base fading to red at the tip,
        /// shaped by a sine wave so its edges flutter. Drawn as a
        /// Sprites/Default quad.
        /// </summary>
        private static Material FlameMaterial(Color tint)
        {
            // The texture is generated once and shared; each call still returns its own Material
            // carrying its own tint.
            if (_flameTex == null)
            {
                var tex = new Texture2D(64, 128, TextureFormat.RGBA32, true);
                tex.wrapMode = TextureWrapMode.Clamp;
                _flameTex = tex;
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float v = y / 127f; // 0 at the base, 1 at the tip
                        float u = (x + 0.5f) / 64f * 2f - 1f; // -1..1 across the width
                        // The sheet narrows towards the top and its edges flutter.
                        float half = Mathf.Lerp(0.9f, 0.05f, Mathf.Pow(v, 0.8f))
                            * (0.7f + 0.3f * Mathf.Sin(v * 9f + u * 3f));
                        // Alpha is 1 on the centre line, falling to 0 at the fluttering
                        // half-width, times a ramp in over the bottom sixth and a ramp out toward
                        // the tip. E.g. v=0.5, u=0 gives 1 × 1 × 0.75 = 0.75. The 0.05 floor keeps
                        // the divisor from getting tiny near the tip.
                        float a = Mathf.Clamp01(1f - Mathf.Abs(u) / Mathf.Max(0.05f, half))
                            * Mathf.Clamp01(v * 6f) * Mathf.Clamp01((1f - v) * 1.5f);
                        // Bright near the base and along the middle, red-tipped at the top.
                        Color c = Color.Lerp(new Color(1f, 0.95f, 0.75f), new Color(1f, 0.45f, 0.1f),
                            Mathf.Clamp01(v * 1.6f + Mathf.Abs(u) * 0.6f));
                        // From v=0.6 upward the colour shifts to deep red, fully at the tip
                        // because (1 − 0.6) × 2.5 = 1.
                        c = Color.Lerp(c, new Color(0.8f, 0.15f, 0.05f), Mathf.Clamp01((v - 0.6f) * 2.5f));
                        c.a = a;
                        _flameTex.SetPixel(x, y, c);
                    }
                }
                // Apply(true) uploads the pixels and rebuilds the mipmaps the texture was created
                // with.
                _flameTex.Apply(true);
            }
            // Tries each shader in turn when the one before it is not found; render queue 3080
            // lies in Unity's transparent range.
            return new Material(Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("UI/Default"))
            { mainTexture = _flameTex, color = tint, renderQueue = 3080 };
        }

        /// <summary>Tongues born just behind the ring, rising and thinning out.</summary>
        private void SpawnFlames(float r, int count)
        {
            for (int i = 0; i < count; i++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Random angle around the centre, placed from 0.4 m inside to 0.2 m outside the
                // current ring radius.
                Vector3 p = transform.position + new Vector3(d.x, 0f, d.y) * (r + Random.Range(-0.4f, 0.2f));
                // Each flame uses the ground height at its own spot, but never lower than 2 m
                // below the wave's ground.
                p.y = ZoneSystem.instance != null
                    ? Mathf.Max(_groundY - 2f, ZoneSystem.instance.GetGroundHeight(p))
                    : _groundY;
                // About 70% get the deeper flame tint, the rest the lighter ember tint.
                var go = PalVisuals.Quad("flame", Random.value < 0.7f ? _flameMat : _emberMat, transform);
                go.transform.position = p + Vector3.up * 0.6f;
                _flames.Add(new Flame
                {
                    T = go.transform,
                    Life = Random.Range(0.4f, 0.7f),
                    Size = Random.Range(0.9f, 1.6f),
                    Rise = Random.Range(0.6f, 1.4f)
                });
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = Mathf.Clamp01(_age / Spread);
            // Ease-out growth: r = lerp(1, radius, 1 − (1 − t)²). For radius 10 at age 0.225 s, t
            // = 0.5, the factor is 0.75 and r = 7.75.
            float r = Mathf.Lerp(1f, _radius, 1f - (1f - t) * (1f - t));
            // Alpha stays 1 while spreading, then drops linearly: at age 0.625 s it is 1 − 0.175 /
            // 0.35 = 0.5.
            float a = _age <= Spread ? 1f : Mathf.Clamp01(1f - (_age - Spread) / Fade);
            if (_ring != null) _ring.localScale = Vector3.one * r * 2f;
            if (_glow != null) _glow.localScale = Vector3.one * r * 1.85f;
            // Colours are boosted above 1 for brightness and multiplied by alpha to fade out.
            PalVisuals.SetColor(_ringMat, Orange * 2.2f * a);
            PalVisuals.SetColor(_glowMat, Yellow * 1.6f * a);
            if (_light != null) _light.intensity = 3f * a;
            // Flames follow the ring outward while it spreads, then the stragglers finish off.
            if (_age <= Spread)
                SpawnFlames(r, Mathf.Clamp(Mathf.RoundToInt(r * 1.5f * Time.deltaTime * 60f), 8, 40));
            var cam = Camera.main;
            // Walks backwards so RemoveAt doesn't skip the entry after a removed flame.
            for (int i = _flames.Count - 1; i >= 0; i--)
            {
                Flame f = _flames[i];
                f.Age += Time.deltaTime;
                // A quad already destroyed elsewhere is dropped from the list as well.
                if (f.T == null || f.Age >= f.Life)
                {
                    if (f.T != null) Destroy(f.T.gameObject);
                    _flames.RemoveAt(i);
                    continue;
                }
                float p = f.Age / f.Life;
                f.T.position += Vector3.up * f.Rise * Time.deltaTime;
                // k rises from 0 to 1 over the first 15% of life, then falls linearly to 0; e.g. p
                // = 0.575 gives 1 − 0.425 / 0.85 = 0.5.
                float k = p < 0.15f ? p / 0.15f : 1f - (p - 0.15f) / 0.85f; // flare in, burn out
                f.T.localScale = new Vector3(f.Size * 0.6f, f.Size, 1f) * k;
                if (cam != null)
                {
                    // Height difference is removed so the flame turns only about the vertical and
                    // stays upright; the length check skips LookRotation on a near-zero vector.
                    Vector3 dir = f.T.position - cam.transform.position;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.001f) f.T.rotation = Quaternion.LookRotation(dir);
                }
            }
            // Needs both conditions: a flame spawned at age 0.45 s with a 0.7 s life outlives the
            // 0.8 s fade.
            if (_age >= Spread + Fade && _flames.Count == 0)
                Destroy(gameObject);
        }
    }
}
