/*
 * Drives the paladin spell visuals in Unity: terrain-hugging decals, rising motes, flickering
 * light shafts, delayed triggers, a falling light column, camera shake, camera-facing helpers, a
 * timed thunder strike, procedural flame sprites, and simple follow, spin and flap motions. Most
 * classes are MonoBehaviours that animate themselves each frame from elapsed time once their Build
 * or Init has been called; HolyFlames is the exception, and its owner must call Tick. The
 * camera-facing classes all read GameCamera.instance first and fall back to Camera.main. Several
 * classes expose a Fade multiplier that outside code sets to dim or shrink the effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// Lays a flat grid over the terrain and animates its texture through UVs rather than the
    /// transform, so spinning and growing never move the mesh off the ground.
    /// </summary>
    internal sealed class GroundDecal : MonoBehaviour
    {
        private Mesh _mesh;
        private Vector2[] _uv;
        private Vector3[] _local;
        private float _radius;
        private float _angle;
        private float _spin;
        /// <summary>
        /// Divides the UVs, so values below 1 make the texture cover only part of the grid; the
        /// grow curves drive it from small up to 1.
        /// </summary>
        private float _scale = 1f;
        private float _age;
        internal Material Mat;
        internal float PulsePhase;
        internal float PulseSpeed = 2.2f;
        internal float PulseDepth = 0.15f;
        internal float GrowTime;
        internal float FlashAmount;
        internal Color Tint = PalVisuals.Gold;
        /// <summary>
        /// Given the decal's age in seconds, returns the scale; when set, it takes priority over
        /// GrowTime.
        /// </summary>
        internal Func<float, float> ScaleCurve;

        /// <summary>
        /// Builds a square grid 2*radius wide, centred on the object, and samples the ground height
        /// at each vertex so the mesh drapes over slopes, raised by lift. Heights are stored
        /// relative to the object's own Y because vertices are local.
        /// </summary>
        public void Build(float radius, Material mat, float degreesPerSecond, float lift = 0.07f)
        {
            _radius = radius;
            _spin = degreesPerSecond;
            Mat = mat;
            // 28 cells per side gives 29 by 29 = 841 vertices and 28*28*2 = 1568 triangles.
            const int n = 28;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            float y0 = transform.position.y;
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                {
                    // Maps column i to -radius..+radius; for example, with radius 4 and i = 7,
                    // (7/28*2-1)*4 = -2.
                    float lx = (i / (float)n * 2f - 1f) * radius;
                    float lz = (j / (float)n * 2f - 1f) * radius;
                    float ground = PalVisuals.GroundY(transform.position + new Vector3(lx, 0f, lz), y0);
                    verts.Add(new Vector3(lx, ground - y0 + lift, lz));
                }
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // a is the index of vertex (i, j) in a row stride of n+1; the two triangles
                    // split the cell between a, the vertex above it, the next vertex and the
                    // diagonal one.
                    int a = j * (n + 1) + i;
                    tris.Add(a); tris.Add(a + (n + 1)); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(a + (n + 1)); tris.Add(a + (n + 1) + 1);
                }
            _local = verts.ToArray();
            _uv = new Vector2[_local.Length];
            _mesh = new Mesh { name = "PAL_Decal" };
            _mesh.vertices = _local;
            _mesh.triangles = tris.ToArray();
            // UpdateUV needs _local, _uv and _mesh, so it has to come after all three are
            // assigned.
            UpdateUV();
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>
        /// Rotates each vertex's local XZ by _angle and normalises it by 2*radius*scale around 0.5.
        /// For example, at angle 0, a vertex at x = radius gets u = 1 at scale 1, but 1.5 at scale
        /// 0.5, which is outside the texture.
        /// </summary>
        private void UpdateUV()
        {
            float a = Mathf.Cos(_angle * Mathf.Deg2Rad);
            float b = Mathf.Sin(_angle * Mathf.Deg2Rad);
            for (int k = 0; k < _local.Length; k++)
            {
                float u = _local[k].x / (2f * _radius * _scale);
                float v = _local[k].z / (2f * _radius * _scale);
                _uv[k] = new Vector2(u * a - v * b + 0.5f, u * b + v * a + 0.5f);
            }
            _mesh.uv = _uv;
        }

        /// <summary>
        /// Runs in this order each frame: age, then scale, then spin angle, then UVs, then colour.
        /// Before Build it returns early because _mesh is still null.
        /// </summary>
        private void Update()
        {
            if (_mesh == null) return;
            _age += Time.deltaTime;
            // The 0.02 floor keeps the UV divisor from reaching zero.
            if (ScaleCurve != null) _scale = Mathf.Max(0.02f, ScaleCurve(_age));
            else if (GrowTime > 0f)
            {
                float g = Mathf.Clamp01(_age / GrowTime);
                // Ease-out cubic with a 0.05 floor; for example, with GrowTime 1 at age 0.5, g =
                // 0.5 and scale = 1 - 0.125 = 0.875.
                _scale = Mathf.Max(0.05f, 1f - (1f - g) * (1f - g) * (1f - g));
            }
            _angle += _spin * Time.deltaTime;
            UpdateUV();
            if (Mat != null)
            {
                // Oscillates between 1 - 2*PulseDepth and 1; the default depth of 0.15 gives
                // 0.7..1.0.
                float pulse = 1f - PulseDepth + PulseDepth * Mathf.Sin(Time.time * PulseSpeed + PulsePhase);
                // A cast flash that decays as exp(-4*age); at 0.25 s about 37% of FlashAmount
                // remains.
                float flash = 1f + FlashAmount * Mathf.Exp(-_age * 4f);
                PalVisuals.SetColor(Mat, Tint * pulse * Fade * flash);
            }
        }

        internal float Fade = 1f;
    }

    /// <summary>
    /// Keeps a set of billboarded quads rising from a disc around the object. The quads loop
    /// forever unless the set is a burst, in which case each plays once.
    /// </summary>
    internal sealed class Motes : MonoBehaviour
    {
        /// <summary>
        /// Per-mote state: the quad transform, the seconds lived, the lifetime, the rise speed and
        /// the peak size.
        /// </summary>
        private sealed class M { public Transform T; public float Age, Life, Speed, Size; }
        private readonly List<M> _list = new List<M>();
        private float _radius, _height, _size;
        private bool _burst;
        private bool _air;
        internal float Fade = 1f;

        /// <summary>
        /// Creates count quads sharing one material and respawns each as a first spawn, which
        /// staggers their ages.
        /// </summary>
        public void Init(float radius, int count, float height, float size, bool burst = false, bool airborne = false, Color? color = null)
        {
            _radius = radius; _height = height; _size = size; _burst = burst; _air = airborne;
            var mat = color.HasValue
                ? PalVisuals.TintedGlowMaterial("pal_mote.png", color.Value)
                : PalVisuals.GlowMaterial("pal_mote.png", PalVisuals.Gold);
            for (int i = 0; i < count; i++)
            {
                var q = PalVisuals.Quad("mote", mat, transform);
                q.AddComponent<Billboard>();
                var m = new M { T = q.transform };
                Respawn(m, true);
                _list.Add(m);
            }
        }

        private void Respawn(M m, bool first)
        {
            var p = UnityEngine.Random.insideUnitCircle * _radius;
            var world = transform.position + new Vector3(p.x, 0f, p.y);
            // Burst and airborne motes start at the host's height; grounded ones sample the
            // terrain under their random point.
            float ground = _burst || _air ? transform.position.y : PalVisuals.GroundY(world, transform.position.y);
            // Burst motes start 0.2..1.4 above that height and the others 0.1 above it.
            m.T.localPosition = new Vector3(p.x, ground - transform.position.y + (_burst ? UnityEngine.Random.Range(0.2f, 1.4f) : 0.1f), p.y);
            m.Life = UnityEngine.Random.Range(1.0f, 2.2f);
            // A random starting age on first spawn stops looping motes from pulsing in unison;
            // burst motes all start at zero.
            m.Age = first && !_burst ? UnityEngine.Random.Range(0f, m.Life) : 0f;
            // Sets the speed so a mote climbs about _height over its life, give or take 30%.
            m.Speed = _height / m.Life * UnityEngine.Random.Range(0.7f, 1.3f);
            m.Size = _size * UnityEngine.Random.Range(0.6f, 1.4f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (var m in _list)
            {
                m.Age += dt;
                if (m.Age >= m.Life)
                {
                    // Expired burst motes are hidden with zero scale and skipped, but stay in the
                    // list.
                    if (_burst) { m.T.localScale = Vector3.zero; continue; }
                    Respawn(m, false);
                }
                float k = m.Age / m.Life;
                m.T.localPosition += new Vector3(0f, m.Speed * dt, 0f);
                // sin(k*pi) grows from 0 to full size at mid-life (k = 0.5) and back to 0, then
                // Fade scales the result.
                float s = m.Size * Mathf.Sin(k * Mathf.PI) * Fade;
                m.T.localScale = new Vector3(s, s, s);
            }
        }
    }

    // Crystalline light shafts rising from the ground around the player, billboarded about the
    // vertical axis.
    internal sealed class Shafts : MonoBehaviour
    {
        private sealed class S { public Transform T; public Material M; public float Seed, Speed, Width, Height, Bright; }
        private readonly List<S> _list = new List<S>();
        private float _age;
        internal float Fade = 1f;

        /// <summary>
        /// Read in pairs as x and z offsets, each a fraction of the radius.
        /// </summary>
        private static readonly float[] Points =
        {
            0.09f, 0.15f, 0.7f, 0.32f, -0.2f, -0.65f, 0.27f, -0.58f, 0.27f, 0.33f, 0.57f, 0.54f,
            -0.54f, -0.09f, 0.67f, -0.06f, -0.58f, -0.42f, -0.24f, 0.18f, -0.37f, -0.49f, 0.78f,
            -0.26f, -0.44f, 0.54f, 0.48f, -0.44f, -0.13f, -0.29f, 0.28f, 0.64f, 0.29f, -0.2f,
            0.05f, -0.42f, -0.78f, 0.02f, -0.25f, -0.12f, 0.31f, 0.13f, -0.62f, 0.31f, -0.12f,
            0.48f, 0.03f, 0.7f, 0.57f, 0.12f, 0.07f, 0.37f,
        };

        public void Init(float radius)
        {
            float y0 = transform.position.y;
            var baseM = PalVisuals.GlowMaterial("pal_shaft.png", PalVisuals.Gold);
            // Scales shaft size with radius, clamped; radius 6 gives 1, and radius 3 gives 0.5,
            // which the clamp raises to 0.7.
            float scale = Mathf.Clamp(radius / 6f, 0.7f, 1.6f);
            // A single tall, bright central shaft, followed by smaller ones with random size and
            // brightness at the listed offsets.
            Add(Vector3.zero, y0, baseM, 1.1f * scale, 5.5f * scale, 1.3f);
            // The i + 1 bound drops a trailing unpaired value.
            for (int i = 0; i + 1 < Points.Length; i += 2)
            {
                var off = new Vector3(Points[i] * radius * 1.05f, 0f, Points[i + 1] * radius * 1.05f);
                Add(off, y0, baseM, UnityEngine.Random.Range(0.25f, 0.55f) * scale, UnityEngine.Random.Range(1.8f, 3.6f) * scale, UnityEngine.Random.Range(0.6f, 1f));
            }
        }

        private void Add(Vector3 local, float y0, Material baseMat, float width, float height, float bright)
        {
            // An empty pivot on the spell's ground (sampled once), then the shaft as its child
            // with its own per-instance material so the children can pulse independently.
            float groundOff = PalVisuals.GroundY(transform.position + local, y0) - y0;
            var pivot = new GameObject("shaftPivot");
            pivot.transform.SetParent(transform, false);
            pivot.transform.localPosition = new Vector3(local.x, groundOff, local.z);
            pivot.AddComponent<Billboard>().YOnly = true;
            // A copy per shaft, because SetColor on a shared material would give every shaft the
            // same brightness; OnDestroy frees these copies.
            var m = new Material(baseMat);
            var q = PalVisuals.Quad("shaft", m, pivot.transform);
            q.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
            q.transform.localScale = new Vector3(width, height, 1f);
            _list.Add(new S { T = q.transform, M = m, Seed = UnityEngine.Random.Range(0f, 100f),
                Speed = UnityEngine.Random.Range(0.6f, 1.4f), Width = width, Height = height, Bright = bright });
        }

        private void Update()
        {
            float t = Time.time;
            _age += Time.deltaTime;
            // Ease-out over 0.35 s; at 0.175 s, grow = 1 - 0.25 = 0.75.
            float grow = Mathf.Clamp01(_age / 0.35f);
            grow = 1f - (1f - grow) * (1f - grow);
            foreach (var s in _list)
            {
                // Seeded Perlin noise gives each shaft its own smooth flicker, scaled by its own
                // speed.
                float f = Mathf.PerlinNoise(s.Seed, t * s.Speed);
                float bright = s.Bright * (0.35f + 0.85f * f) * Fade;
                PalVisuals.SetColor(s.M, PalVisuals.Gold * bright);
                // Fade shrinks the height but never below 20%, and the 0.02 grow floor keeps the
                // scale from being zero on the first frame.
                float h = s.Height * (0.8f + 0.35f * f) * Mathf.Max(0.2f, Fade) * Mathf.Max(0.02f, grow);
                s.T.localScale = new Vector3(s.Width * (0.85f + 0.3f * f), h, 1f);
                // The quad's pivot is its centre, so raise it by half its height to keep the base on the ground.
                s.T.localPosition = new Vector3(0f, h * 0.5f, 0f);
            }
        }

        /// <summary>
        /// Materials made with new Material are not released with the GameObject, so they are
        /// destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var s in _list) if (s.M != null) Destroy(s.M);
        }
    }

    /// <summary>
    /// After a delay, activates a GameObject and runs a callback once. Init must be called to set
    /// the time.
    /// </summary>
    internal sealed class Slam : MonoBehaviour
    {
        private float _at;
        private GameObject _show;
        private Action _act;
        private bool _done;
        public void Init(float delay, GameObject show, Action act) { _at = Time.time + delay; _show = show; _act = act; }
        private void Update()
        {
            if (_done || Time.time < _at) return;
            _done = true;
            if (_show != null) _show.SetActive(true);
            // An exception from the callback is caught and reported through Pal.Warn, so it does
            // not escape Update; _done is already set, so it never retries.
            try { _act?.Invoke(); } catch (Exception e) { Pal.Warn("slam: " + e.Message); }
        }
    }

    // A column of light dropping onto the caller — small, bright, left behind for a moment.
    internal sealed class Drop : MonoBehaviour
    {
        private float _time, _width, _age;
        /// <summary>
        /// Floors the time at 0.05 to avoid dividing by zero, and runs Update at once so the column
        /// is placed before the first frame.
        /// </summary>
        public void Init(float time, float width) { _time = Mathf.Max(0.05f, time); _width = width; Update(); }
        private void Update()
        {
            _age += Time.deltaTime;
            float k = Mathf.Clamp01(_age / _time);
            // k squared makes the fall start slow and speed up; for example, at k = 0.5, h =
            // 26*0.75 = 19.5, so the local Y is 27.5.
            float h = Mathf.Lerp(26f, 0f, k * k);
            // Local axis so the column stays upright on a rotated, billboarded host.
            transform.localPosition = Vector3.up * (h + 8f);
            if (k >= 1f)
            {
                // b runs from 0 to 1 over 0.18 s after landing. Width follows (1+b)(1-b) = 1 - b
                // squared and height goes from 16 to 8, then the object is destroyed.
                float b = (_age - _time) / 0.18f;
                if (b >= 1f) { Destroy(gameObject); return; }
                transform.localScale = new Vector3(_width * (1f + b) * (1f - b), 16f * (1f - b * 0.5f), 1f);
            }
        }
    }

    // The camera rumbles for a while, the shake fading out over its length.
    internal sealed class Rumble : MonoBehaviour
    {
        private float _strength, _range, _length, _age, _next;
        /// <summary>
        /// Floors the length at 0.1 s so the fade divisor cannot be zero.
        /// </summary>
        public void Init(float strength, float range, float length) { _strength = strength; _range = range; _length = Mathf.Max(0.1f, length); }
        private void Update()
        {
            _age += Time.deltaTime;
            // Removes only this component, not its GameObject.
            if (_age >= _length) { Destroy(this); return; }
            if (_age < _next) return;
            // Shakes every 0.08 s with strength falling linearly; for a 1 s rumble, the shake at
            // 0.5 s is half strength.
            _next = _age + 0.08f;
            GameCamera.instance?.AddShake(transform.position, _range, _strength * (1f - _age / _length), false);
        }
    }

    // Keeps a decal rolling TOWARD the camera instead of facing it: lays flat, but its back edge
    // follows the camera around, so the sweep reads the same whichever way you are looking.
    internal sealed class TowardCamera : MonoBehaviour
    {
        private Vector3 _offset;
        private float _toward;
        /// <summary>
        /// Calls LateUpdate straight away so the placement is right before the first render.
        /// </summary>
        public void Init(Vector3 offset, float toward) { _offset = offset; _toward = toward; LateUpdate(); }
        private void LateUpdate()
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform
                : Camera.main != null ? Camera.main.transform : null;
            var anchor = transform.parent;
            if (cam == null || anchor == null) return;
            // The decal's centre is the parent's position plus the offset, in world space, and
            // outward is the horizontal direction from the camera to it.
            var c = anchor.position + _offset;
            var outward = (c - cam.position); outward.y = 0f;
            // Skips the frame when the camera is almost straight above the centre, because there
            // is no usable horizontal direction.
            if (outward.sqrMagnitude < 1e-4f) return;
            outward.Normalize();
            // Moves the decal _toward units back toward the camera from the centre.
            transform.position = c - outward * _toward;
            transform.rotation = Quaternion.LookRotation(outward); // lays along outward, still "lying" in XZ
        }
    }

    // Turns a quad to face the camera about a fixed axis.
    internal sealed class AxialBillboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform
                : Camera.main != null ? Camera.main.transform : null;
            var host = transform.parent;
            if (cam == null || host == null) return;
            // The parent's forward is the fixed axis; removing the part of the camera direction
            // along it leaves the direction the quad can turn to face.
            var axis = host.forward;
            var to = cam.position - transform.position;
            var proj = to - axis * Vector3.Dot(to, axis);
            // Keeps the last rotation when the camera sits on the axis.
            if (proj.sqrMagnitude < 1e-4f) return;
            // Points forward away from the camera, in the same way as Billboard, with up along the
            // axis.
            transform.rotation = Quaternion.LookRotation(-proj.normalized, axis);
        }
    }

    internal sealed class Pulse : MonoBehaviour
    {
        private Tint[] _tints;
        private Color[] _base;
        /// <summary>
        /// Caches every Tint under this object, inactive ones included, along with their starting
        /// colours; Tints added later are not pulsed.
        /// </summary>
        private void Start() { _tints = GetComponentsInChildren<Tint>(true); _base = new Color[_tints.Length]; for (int i = 0; i < _tints.Length; i++) _base[i] = _tints[i].C; }
        private void Update()
        {
            if (_tints == null) return;
            // The brightness factor swings between 0.4 and 1.0 at 3 rad/s, a period of about 2.1
            // s, and always scales the cached base so it never compounds.
            float k = 0.7f + 0.3f * Mathf.Sin(Time.time * 3f);
            for (int i = 0; i < _tints.Length; i++) if (_tints[i] != null) _tints[i].C = _base[i] * k;
        }
    }

    internal sealed class Spin : MonoBehaviour
    {
        public float DegreesPerSecond = 720f;
        /// <summary>
        /// Turns about the object's own up axis.
        /// </summary>
        private void Update() { transform.Rotate(Vector3.up, DegreesPerSecond * Time.deltaTime, Space.Self); }
    }

    /// <summary>
    /// Holds no data; only its presence on a GameObject can matter.
    /// </summary>
    internal sealed class NoFade : MonoBehaviour { }

    // Marks a leaf whose colour should animate.
    internal sealed class Tint : MonoBehaviour { public Color C = Color.white; }

    // Turns a projectile quad to face the direction it's travelling.
    internal sealed class PointAlongMotion : MonoBehaviour
    {
        private Vector3 _last;
        private bool _have;
        private void LateUpdate()
        {
            var p = transform.position;
            if (_have)
            {
                // Velocity from the change in position since the last frame, with the frame time
                // floored at 0.001 s.
                var v = (p - _last) / Mathf.Max(Time.deltaTime, 0.001f);
                // Only turns when the speed is above 2 units/s (squared speed above 4). The slerp
                // factor is dt*14, about 0.23 per frame at 60 fps.
                if (v.sqrMagnitude > 4f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(v.normalized), Mathf.Clamp01(Time.deltaTime * 14f));
            }
            _last = p;
            // The first frame only records a position.
            _have = true;
        }
    }

    // The delayed Thunder Strike: a cloud gathers overhead, the bolt lands `StrikeAt` seconds in
    // and the whole effect is gone after `Life` seconds.
    internal sealed class ThunderStrikeFx : MonoBehaviour
    {
        private static readonly Color BoltColor = new Color(0.75f, 0.85f, 1f) * 2.2f;
        internal const float StrikeAt = 0.5f; // the bolt lands half a second after the cast
        private const float Height = 25f;
        private const float BoltTime = 0.30f;
        private const float Life = 1.6f;
        private readonly List<Transform> _puffs = new List<Transform>();
        private readonly List<float> _puffSize = new List<float>();
        private readonly List<Material> _puffMats = new List<Material>();
        private LineRenderer _bolt;
        private Light _flash;
        private float _age, _nextJag;
        private bool _struck;
        private Color _cloud;

        /// <summary>
        /// Builds nine cloud puffs around the object, 25 up, starting fully transparent.
        /// </summary>
        private void Start()
        {
            // Soft shader -> dark navy cloud (fades as it dissolves); additive fallback -> gray.
            _cloud = PalVisuals.SoftShader() != null ? new Color(0.16f, 0.17f, 0.2f, 0.85f) : new Color(0.28f, 0.32f, 0.42f, 1f);
            for (int i = 0; i < 9; i++)
            {
                var pm = PalVisuals.SoftMaterial("pal_mote.png", new Color(_cloud.r, _cloud.g, _cloud.b, 0f));
                var go = PalVisuals.Quad("puff", pm, transform);
                var mf = go.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    // Gives each puff its own copy of the mesh with white vertex colours, so the
                    // edit does not touch the mesh other quads share.
                    var m = UnityEngine.Object.Instantiate(mf.sharedMesh);
                    var cols = new Color[m.vertexCount];
                    for (int k = 0; k < cols.Length; k++) cols[k] = Color.white;
                    m.colors = cols;
                    mf.sharedMesh = m;
                }
                var o = UnityEngine.Random.insideUnitCircle * 3.5f;
                go.transform.localPosition = new Vector3(o.x, Height + UnityEngine.Random.Range(-0.8f, 1.0f), o.y);
                go.AddComponent<Billboard>();
                _puffs.Add(go.transform);
                _puffSize.Add(UnityEngine.Random.Range(6f, 9f));
                _puffMats.Add(pm);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // A fade envelope that rises over BoltTime and falls over the last 0.5 s of Life. For
            // example, age 0.15 gives 0.5, ages 0.3..1.1 give 1, and age 1.35 gives 0.5.
            float k = Mathf.Clamp01(_age / BoltTime) * Mathf.Clamp01((Life - _age) / 0.5f);
            for (int i = 0; i < _puffs.Count; i++)
            {
                // The same growth applies to every puff: from 40% to full size over 0.35 s.
                float grow = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(_age / 0.35f));
                _puffs[i].localScale = Vector3.one * _puffSize[i] * grow;
                // The cloud dissolves over its life; under the additive shader alpha does nothing, so
                // the colour itself is scaled down instead so it still reads as fading out.
                var c = new Color(_cloud.r * (PalVisuals.SoftShader() != null ? 1f : k), _cloud.g * (PalVisuals.SoftShader() != null ? 1f : k), _cloud.b * (PalVisuals.SoftShader() != null ? 1f : k), _cloud.a * k);
                // Only the soft particle shader has a _Color; LegacyShaders/Particles/Alpha Blended
                // uses _TintColor, so set the one this material actually has.
                if (_puffMats[i].HasProperty("_Color")) _puffMats[i].SetColor("_Color", c);
                if (_puffMats[i].HasProperty("_TintColor")) _puffMats[i].SetColor("_TintColor", c);
            }
            // _struck makes the bolt fire once, on the first frame at or after StrikeAt.
            if (!_struck && _age >= StrikeAt) Strike();
            if (_bolt != null)
            {
                // The bolt lives for BoltTime after the strike and is re-shaped every 0.05 s,
                // about six shapes in all.
                if (_age - StrikeAt > BoltTime) { Destroy(_bolt.gameObject); _bolt = null; }
                else if (_age >= _nextJag) { Jag(); _nextJag = _age + 0.05f; }
            }
            // The flash fades from intensity 5 to 0 over the 0.4 s after the strike; until Strike
            // runs, _flash is null.
            if (_flash != null) _flash.intensity = Mathf.Max(0f, 5f * (1f - (_age - StrikeAt) / 0.4f));
            if (_age >= Life) Destroy(gameObject);
        }

        /// <summary>
        /// Creates the bolt and the flash light as children, so both go when the effect destroys
        /// itself at Life.
        /// </summary>
        private void Strike()
        {
            _struck = true;
            var go = new GameObject("bolt");
            go.transform.SetParent(transform, false);
            _bolt = go.AddComponent<LineRenderer>();
            _bolt.sharedMaterial = PalVisuals.PlainGlow(BoltColor);
            _bolt.positionCount = 17;
            // Local space, so the Jag points stay relative to the strike object.
            _bolt.useWorldSpace = false;
            _bolt.startWidth = 0.45f;
            _bolt.endWidth = 0.15f;
            _bolt.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Jag();
            var fgo = new GameObject("flash");
            fgo.transform.SetParent(transform, false);
            fgo.transform.localPosition = Vector3.up * 1.5f;
            _flash = PalVisuals.AddLight(fgo, 18f, 5f);
            _flash.color = new Color(0.75f, 0.85f, 1f);
        }

        /// <summary>
        /// Sets 17 points from just under the cloud height down to 0.3. The two ends stay on the
        /// vertical axis and the inner points scatter up to 1.2 horizontally.
        /// </summary>
        private void Jag()
        {
            if (_bolt == null) return;
            for (int i = 0; i < 17; i++)
            {
                float t = i / 16f;
                Vector2 off = (i == 0 || i == 16) ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 1.2f;
                _bolt.SetPosition(i, new Vector3(off.x, Mathf.Lerp(Height - 0.2f, 0.3f, t), off.y));
            }
        }
    }

    /// <summary>
    /// A plain class whose owner calls Add for each flame and Tick every frame. The texture and
    /// both materials are static, built on first use and shared by every instance.
    /// </summary>
    internal sealed class HolyFlames
    {
        private sealed class Flame { public Transform T; public float Age, Life, Size, Rise; }

        private static Material _core, _body;
        private static Texture2D _tex;

        private static Material Mat(bool core)
        {
            if (_tex == null)
            {
                // A 64x128 procedural flame with mipmaps and clamped edges, so the sprite does not
                // wrap.
                _tex = new Texture2D(64, 128, TextureFormat.RGBA32, true);
                _tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float vy = y / 127f;
                        float vx = (x + 0.5f) / 64f * 2f - 1f;  // -1..1 across
                        // The half-width narrows from 0.9 at the base to 0.05 at the top, with a
                        // sine wobble for a licking edge.
                        float halfW = Mathf.Lerp(0.9f, 0.05f, Mathf.Pow(vy, 0.8f)) * (0.7f + 0.3f * Mathf.Sin(vy * 9f + vx * 3f));
                        // Alpha falls off from the centre line toward halfW, fades in over the
                        // bottom sixth, and fades out above vy = 1/3; for example, at vy = 0.5 the
                        // top factor is 0.75.
                        float a = Mathf.Clamp01(1f - Mathf.Abs(vx) / Mathf.Max(0.05f, halfW)) * Mathf.Clamp01(vy * 6f) * Mathf.Clamp01((1f - vy) * 1.5f);
                        // White-hot at the centre, warming toward the rim and upward.
                        var c = Color.Lerp(Color.white, new Color(1f, 0.94f, 0.7f), Mathf.Clamp01(vy * 1.4f + Mathf.Abs(vx) * 0.7f));
                        // Above vy 0.55 the colour shifts toward a deeper gold and reaches it at
                        // the top.
                        c = Color.Lerp(c, new Color(1f, 0.86f, 0.45f), Mathf.Clamp01((vy - 0.55f) * 2.2f));
                        c.a = a;
                        _tex.SetPixel(x, y, c);
                    }
                _tex.Apply(true);
            }
            // Uses the first of these shaders that is found.
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("UI/Default");
            if (_core == null) _core = new Material(sh) { mainTexture = _tex, color = Color.white, renderQueue = 3080 };
            if (_body == null) _body = new Material(sh) { mainTexture = _tex, color = new Color(1f, 0.93f, 0.72f), renderQueue = 3080 };
            return core ? _core : _body;
        }

        internal void Add(Transform host, Vector3 groundPoint, float size, float life, float rise)
        {
            // About 45% of flames get the white core material and the rest the warmer body. The
            // centre is raised half a size so the base sits on the ground point, and the scale
            // stays zero until the first Tick.
            var go = PalVisuals.Quad("holyflame", Mat(UnityEngine.Random.value < 0.45f), host);
            go.transform.position = groundPoint + Vector3.up * (0.5f * size);
            go.transform.localScale = Vector3.zero;
            _flames.Add(new Flame { T = go.transform, Life = life, Size = size, Rise = rise });
        }

        internal void Tick(float dt)
        {
            var cam = Camera.main;
            // Walks the list backwards so RemoveAt does not skip entries; flames whose transform
            // was destroyed elsewhere are also dropped.
            for (int i = _flames.Count - 1; i >= 0; i--)
            {
                var f = _flames[i];
                f.Age += dt;
                if (f.T == null || f.Age >= f.Life)
                {
                    if (f.T != null) UnityEngine.Object.Destroy(f.T.gameObject);
                    _flames.RemoveAt(i);
                    continue;
                }
                float k = f.Age / f.Life;
                f.T.position += Vector3.up * f.Rise * dt;
                // Grows linearly to full size at 15% of life, then shrinks linearly to 0 at the
                // end; for example, k = 0.575 gives 1 - 0.425/0.85 = 0.5.
                float grow = k < 0.15f ? k / 0.15f : 1f - (k - 0.15f) / 0.85f;
                f.T.localScale = new Vector3(f.Size * 0.6f, f.Size, 1f) * grow;
                if (cam != null)
                {
                    var to = f.T.position - cam.transform.position;
                    to.y = 0f;
                    // Turns about Y only, to face away from the camera.
                    if (to.sqrMagnitude > 1e-3f) f.T.rotation = Quaternion.LookRotation(to);
                }
            }
        }

        internal int Count { get { return _flames.Count; } }
        private readonly List<Flame> _flames = new List<Flame>();
    }

    internal sealed class Billboard : MonoBehaviour
    {
        /// <summary>
        /// When set, only yaw follows the camera, so the object stays upright.
        /// </summary>
        public bool YOnly;
        private void LateUpdate()
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
            if (cam == null) return;
            var to = transform.position - cam.position;
            if (YOnly) to.y = 0f;
            // Forward points away from the camera; a camera at the object's position leaves the
            // rotation unchanged.
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
        }
    }

    internal sealed class Follow : MonoBehaviour
    {
        private Character _target;
        private Vector3 _offset;
        private bool _top;
        /// <summary>
        /// Places the object immediately. It later destroys its own GameObject once the target is
        /// gone or dead.
        /// </summary>
        public void Init(Character c, Vector3 offset, bool aboveHead) { _target = c; _offset = offset; _top = aboveHead; LateUpdate(); }
        private void LateUpdate()
        {
            if (_target == null || _target.IsDead()) { Destroy(gameObject); return; }
            // Follows either the character's top point or its root, plus a world-space offset.
            transform.position = (_top ? _target.GetTopPoint() : _target.transform.position) + _offset;
        }
    }

    internal sealed class Flap : MonoBehaviour
    {
        public int Side = 1;
        public float Open = 20f;
        public float Amount = 12f;
        public float Speed = 2.4f;
        public float Lag;
        private void Update()
        {
            // Lag shifts the phase so chained pieces trail each other.
            float w = Mathf.Sin(Time.time * Speed - Lag) * Amount;
            // Side mirrors the motion for left and right pieces. With the defaults, the yaw
            // magnitude swings between 8 and 32 degrees and the roll follows at half the swing.
            transform.localRotation = Quaternion.Euler(0f, -Side * (Open + w), Side * (8f + w * 0.5f));
        }
    }
}
