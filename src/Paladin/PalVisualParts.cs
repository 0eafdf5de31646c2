/*
 * Short-lived visual behaviours, each driven only by its own Update and Time.deltaTime, that
 * either destroy their object when done or stay put in a final pose. FadeOut ends an effect built
 * under it by scaling tints, lights, decals, motes and shafts with one shared factor. HolyWakeFx,
 * HolyGroundFx and EruptFlamesFx spawn HolyFlames onto themselves and wait for every flame to burn
 * out before going. The sword, hammer and blade effects keep following a living target's position
 * and stop at its last known point once it is dead or gone. FallingSwordFx keeps a static
 * per-character table so other code can make it plunge early.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.Paladin
{
    // Ends an effect: for its life it shows its Tint colours on their renderers, over the last fadeTime
    // seconds it fades them, its lights (from lightIntensity, or their own when that is 0) and its decals,
    // motes and shafts to nothing, then destroys the effect. Anything under a NoFade is left alone.
    internal sealed class FadeOut : MonoBehaviour
    {
        /// <summary>
        /// _k is the fade factor shared by everything faded; it starts at 1 and is only ever
        /// lowered, so shortening _fade through EndIn can never brighten the effect again.
        /// </summary>
        private float _life, _fade, _lightIntensity, _age, _k = 1f;
        private Tint[] _tints;
        private Material[][] _mats;
        private Light[] _lights;
        private float[] _lightBase;
        private GroundDecal[] _decals;
        private Motes[] _motes;
        private Shafts[] _shafts;

        public void Init(float life, float fadeTime, float lightIntensity)
        {
            // A life of 0 gives a negative time left on the first Update, so the effect is faded
            // to 0 and destroyed in that same frame.
            _life = Mathf.Max(0f, life);
            // The 0.01 floor keeps the division in Update finite.
            _fade = Mathf.Max(0.01f, fadeTime);
            _lightIntensity = lightIntensity;
        }

        // Brings the end forward: the effect fades over the next s seconds and is gone.
        public void EndIn(float s)
        {
            s = Mathf.Max(0f, s);
            // EndIn only brings the end forward: at age 2 with life 5, EndIn(1) sets life 3, while
            // EndIn(4) is ignored.
            if (_age + s >= _life) return;
            _life = _age + s;
            // The fade is shortened to fit the time left: a 2 s fade with EndIn(1) becomes a 1 s
            // fade, starting now.
            _fade = Mathf.Min(_fade, Mathf.Max(0.01f, s));
        }

        private bool Kept(Component c)
        {
            // The walk stops at this object's own transform, so only a NoFade on a child between
            // the component and this object keeps it out.
            for (Transform t = c.transform; t != null && t != transform; t = t.parent)
                if (t.GetComponent<NoFade>() != null) return true;
            return false;
        }

        /// <summary>
        /// Inactive children are included, so parts switched on later are still faded.
        /// </summary>
        private T[] Mine<T>() where T : Component
        {
            var list = new List<T>();
            foreach (T c in GetComponentsInChildren<T>(true))
                if (c != null && !Kept(c)) list.Add(c);
            return list.ToArray();
        }

        // Gathered on the first frame, once the caller has built the whole effect.
        private void Collect()
        {
            // Collect runs once, on the first Update; parts added after that frame are never
            // faded.
            _tints = Mine<Tint>();
            _mats = new Material[_tints.Length][];
            for (int i = 0; i < _tints.Length; i++)
            {
                Renderer r = _tints[i].GetComponent<Renderer>();
                // Renderer.materials hands back this renderer's own material instances; a Tint
                // with no renderer gets an empty list, so the colour loop skips it.
                _mats[i] = r != null ? r.materials : new Material[0];
            }
            _lights = Mine<Light>();
            _lightBase = new float[_lights.Length];
            // -1 marks a light whose base intensity hasn't been read yet; it is read when the fade
            // begins, not at spawn.
            for (int i = 0; i < _lightBase.Length; i++) _lightBase[i] = -1f;
            _decals = Mine<GroundDecal>();
            _motes = Mine<Motes>();
            _shafts = Mine<Shafts>();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_tints == null) Collect();
            float left = _life - _age;
            // Example: life 3, fade 1, age 2.5 gives 0.5 s left, so _k = 0.5.
            _k = Mathf.Min(_k, Mathf.Clamp01(left / _fade));

            for (int i = 0; i < _tints.Length; i++)
                if (_tints[i] != null)
                    foreach (Material m in _mats[i]) PalVisuals.SetColor(m, _tints[i].C * _k);
            foreach (GroundDecal d in _decals) if (d != null) d.Fade = _k;
            foreach (Motes m in _motes) if (m != null) m.Fade = _k;
            foreach (Shafts s in _shafts) if (s != null) s.Fade = _k;
            // Lights are left alone until the fade starts, so anything else may drive them before
            // then.
            if (_k < 1f)
                for (int i = 0; i < _lights.Length; i++)
                {
                    if (_lights[i] == null) continue;
                    if (_lightBase[i] < 0f) _lightBase[i] = _lightIntensity > 0f ? _lightIntensity : _lights[i].intensity;
                    _lights[i].intensity = _lightBase[i] * _k;
                }

            // The last frame first writes the zero factor, then destroys the object.
            if (left <= 0f) Destroy(gameObject);
        }
    }

    // Grows a transform from one uniform scale to another, easing out.
    internal sealed class Expand : MonoBehaviour
    {
        private Transform _target;
        private float _from, _to, _time, _age;

        public void Init(Transform target, float fromScale, float toScale, float seconds)
        {
            _target = target;
            _from = fromScale;
            _to = toScale;
            _time = Mathf.Max(0.01f, seconds);
            // The start scale is applied at once so the target never shows its old scale for a
            // frame.
            Apply(0f);
        }

        private void Apply(float t)
        {
            // Ease-out curve 1-(1-t)²: halfway in time (t = 0.5) the scale is 75% of the way from
            // _from to _to.
            if (_target != null) _target.localScale = Vector3.one * Mathf.Lerp(_from, _to, 1f - (1f - t) * (1f - t));
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = Mathf.Clamp01(_age / _time);
            Apply(t);
            // Only this component is destroyed, so the target keeps the final scale; it also stops
            // if the target is gone.
            if (t >= 1f || _target == null) Destroy(this);
        }
    }

    // Ashen Wake: a front of holy flames rolls out over the wedge ahead, reaching its far edge when the
    // last enemy is struck (PalWake's 0.45 s), then burns out.
    internal sealed class HolyWakeFx : MonoBehaviour
    {
        private const float Spread = 0.45f;
        private const float Row = 0.8f;
        private readonly HolyFlames _flames = new HolyFlames();
        private Vector3 _origin, _dir;
        private float _range, _age, _reached;
        private Light _light;

        internal static Vector3 Flat(Vector3 dir)
        {
            dir.y = 0f;
            // A direction with almost no horizontal part falls back to world forward.
            return dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
        }

        // A point of the wedge on the ground: `angle` degrees off straight ahead, `r` metres out.
        internal static Vector3 On(Vector3 origin, Vector3 dir, float angle, float r)
        {
            // Rotating about the vertical axis turns the flat direction by angle degrees before
            // stepping r metres out.
            Vector3 p = origin + Quaternion.Euler(0f, angle, 0f) * dir * r;
            p.y = PalVisuals.GroundY(p, origin.y);
            return p;
        }

        public void Init(Vector3 origin, Vector3 dir, float range)
        {
            _origin = origin;
            _dir = Flat(dir);
            // The 1 m floor keeps the light range and the spread above zero.
            _range = Mathf.Max(1f, range);
            transform.position = origin;
            var l = new GameObject("light");
            l.transform.SetParent(transform, false);
            // The light's position is set each frame in Update, where it rides the front.
            _light = PalVisuals.AddLight(l, _range * 0.8f, 3f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            // The front reaches the full range after Spread seconds: with range 10, at 0.225 s it
            // is at 5 m.
            float front = _range * Mathf.Clamp01(_age / Spread);
            // One row of flames per Row metres passed; a long frame adds several rows at once, so
            // none are skipped.
            while (_reached + Row <= front)
            {
                _reached += Row;
                // Flames per row follow the arc length, about one per 0.9 m: if PalWake.Angle were
                // 45, a row at 8 m gives 8 × 90° in radians / 0.9 ≈ 14 flames, clamped to 1..24.
                int n = Mathf.Clamp(Mathf.RoundToInt(_reached * PalWake.Angle * 2f * Mathf.Deg2Rad / 0.9f), 1, 24);
                for (int i = 0; i < n; i++)
                    _flames.Add(transform, On(_origin, _dir, Mathf.Lerp(-PalWake.Angle, PalWake.Angle, (i + 0.5f) / n), _reached),
                        Random.Range(0.8f, 1.4f), Random.Range(0.5f, 0.9f), 1.2f);
            }
            _flames.Tick(dt);
            if (_light != null)
            {
                _light.transform.position = _origin + _dir * front + Vector3.up;
                // Full intensity until the front arrives, then a linear fade to 0 over 0.6 s.
                _light.intensity = 3f * Mathf.Clamp01(1f - (_age - Spread) / 0.6f);
            }
            // The object stays until the spread is over and every flame has burnt out.
            if (_age > Spread && _flames.Count == 0) Destroy(gameObject);
        }
    }

    // Ashen Wake's burning ground: holy flames keep flickering up over the wedge for its seconds.
    internal sealed class HolyGroundFx : MonoBehaviour
    {
        private readonly HolyFlames _flames = new HolyFlames();
        private Vector3 _origin, _dir;
        private float _range, _seconds, _age, _next;
        private Light _light;

        public void Init(Vector3 origin, Vector3 dir, float range, float seconds)
        {
            _origin = origin;
            _dir = HolyWakeFx.Flat(dir);
            _range = Mathf.Max(1f, range);
            // The 0.1 s floor stops a zero duration from skipping the burning altogether.
            _seconds = Mathf.Max(0.1f, seconds);
            transform.position = origin;
            var l = new GameObject("light");
            l.transform.SetParent(transform, false);
            l.transform.position = origin + _dir * _range * 0.5f + Vector3.up;
            _light = PalVisuals.AddLight(l, _range, 1.2f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            // A new burst every 0.1 s while the ground burns.
            if (_age < _seconds && _age >= _next)
            {
                _next = _age + 0.1f;
                // Flames per burst grow with range: range 10 gives CeilToInt(2.5) = 3.
                int n = Mathf.CeilToInt(_range / 4f);
                // The square root of a random value spreads the flames evenly over the wedge's
                // area instead of crowding them near the origin.
                for (int i = 0; i < n; i++)
                    _flames.Add(transform, HolyWakeFx.On(_origin, _dir, Random.Range(-PalWake.Angle, PalWake.Angle), _range * Mathf.Sqrt(Random.value)),
                        Random.Range(0.5f, 1f), Random.Range(0.6f, 1.2f), 0.8f);
            }
            _flames.Tick(dt);
            // The light dims over the last second and flickers between 60% and 100% of 1.2.
            if (_light != null) _light.intensity = 1.2f * Mathf.Clamp01(_seconds - _age) * (0.8f + 0.2f * Mathf.Sin(_age * 7f));
            if (_age >= _seconds && _flames.Count == 0) Destroy(gameObject);
        }
    }

    // Final Verdict: the great sword hangs over its mark, following it and glowing brighter as its time
    // runs out, then plunges into the ground (early, when PlungeOn is called for the mark).
    internal sealed class FallingSwordFx : MonoBehaviour
    {
        private const float Hover = 7f;
        private const float Fall = 0.15f;
        /// <summary>
        /// One hanging sword per character: a new Init for the same target replaces the entry.
        /// </summary>
        private static readonly Dictionary<Character, FallingSwordFx> Hanging = new Dictionary<Character, FallingSwordFx>();
        private Character _target;
        private Vector3 _at;
        private Light _light;
        private float _duration, _age, _height, _from, _plunge = -1f;

        public static void PlungeOn(Character c)
        {
            // The null check also catches a destroyed sword still left in the table.
            if (c != null && Hanging.TryGetValue(c, out FallingSwordFx fx) && fx != null) fx.Plunge();
        }

        public void Init(Character target, Vector3 fallback, float duration, Light light)
        {
            _target = target;
            _at = fallback;
            _duration = Mathf.Max(0.1f, duration);
            _light = light;
            if (target != null) Hanging[target] = this;
            Place(Hover);
        }

        private void Plunge()
        {
            // A sword plunges only once; _from keeps its height at that moment so the fall starts
            // from where it hangs.
            if (_plunge >= 0f) return;
            _plunge = _age;
            _from = _height;
        }

        private void Place(float h)
        {
            _height = h;
            // Heights are taken from the ground under _at, with _at's own height as the fallback.
            transform.position = new Vector3(_at.x, PalVisuals.GroundY(_at, _at.y) + h, _at.z);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_plunge < 0f)
            {
                // While alive the target is followed; afterwards the sword stays over its last
                // position.
                if (_target != null && !_target.IsDead()) _at = _target.transform.position;
                float k = Mathf.Clamp01(_age / _duration);
                // It sinks from 7 m to about 5.5 m over the duration, with a 0.15 m bob.
                Place(Hover - 1.5f * k + Mathf.Sin(_age * 2f) * 0.15f);
                if (_light != null) _light.intensity = Mathf.Lerp(1.5f, 3.5f, k);
                // Running out of time makes it plunge by itself.
                if (_age >= _duration) Plunge();
                return;
            }
            float f = Mathf.Clamp01((_age - _plunge) / Fall);
            // Quadratic fall to 0.8 m below ground in 0.15 s; the object is not destroyed here and
            // stays in the ground.
            Place(Mathf.Lerp(_from, -0.8f, f * f));
        }

        private void OnDestroy()
        {
            // ReferenceEquals lets a destroyed target still be removed, and the fx == this check
            // keeps a replacement sword's entry.
            if (!ReferenceEquals(_target, null) && Hanging.TryGetValue(_target, out FallingSwordFx fx) && fx == this)
                Hanging.Remove(_target);
        }
    }

    // Hammer of Justice (mode 0) and Judgment (mode 1): the hammer or sword drops from high above onto its
    // target over `drop` seconds. The hammer spins as it falls onto the head; the sword sticks in the ground.
    internal sealed class JusticeHammerFx : MonoBehaviour
    {
        private const float Height = 9f;
        private Character _target;
        private Vector3 _at;
        private float _drop, _age;
        private bool _sword, _landed;

        public void Init(Character target, Vector3 fallback, float drop, float mode)
        {
            _target = target;
            _at = fallback;
            _drop = Mathf.Max(0.05f, drop);
            // Mode 1 is the sword; any mode of 0.5 or more counts as the sword.
            _sword = mode >= 0.5f;
            // It starts 9 m above where it will land.
            transform.position = Landing() + Vector3.up * Height;
        }

        private Vector3 Landing()
        {
            if (_target != null && !_target.IsDead())
                _at = _sword ? _target.transform.position : _target.GetTopPoint();
            return _at;
        }

        private void Update()
        {
            if (_landed) return;
            _age += Time.deltaTime;
            float k = Mathf.Clamp01(_age / _drop);
            Vector3 end = Landing();
            // k² gives an accelerating fall: drop 0.5 s, age 0.25 s gives 9 × 0.75 = 6.75 m up.
            transform.position = end + Vector3.up * Height * (1f - k * k);
            // The hammer spins at 720° a second around world up.
            if (!_sword) transform.Rotate(Vector3.up, 720f * Time.deltaTime, Space.World);
            if (k < 1f) return;
            _landed = true;
            // After landing, Update does nothing more, so the effect no longer follows the target;
            // the sword sits 0.4 m into the ground.
            if (_sword) transform.position = end - Vector3.up * 0.4f;
        }
    }

    // Judgment Blade: the blade's tip breaks the ground under the target and it thrusts up through it over
    // `rise` seconds, holds, then sinks back.
    internal sealed class BladeRiseFx : MonoBehaviour
    {
        private const float Hold = 0.6f;
        private const float Sink = 0.4f;
        private Character _target;
        private Vector3 _at;
        private float _rise, _length, _age;

        public void Init(Character target, Vector3 fallback, float rise, float bladeLength)
        {
            _target = target;
            _at = fallback;
            _rise = Mathf.Max(0.05f, rise);
            _length = Mathf.Max(0.1f, bladeLength);
            // It starts with its pivot at ground level, k = 0.
            Place(0f);
        }

        private void Place(float k)
        {
            transform.position = new Vector3(_at.x, PalVisuals.GroundY(_at, _at.y) + _length * k, _at.z);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // The target is followed only while the blade is rising.
            if (_age < _rise && _target != null && !_target.IsDead()) _at = _target.transform.position;
            // Cubic rise: at half the rise time the blade is 1/8 out. It then stays at 1 for Hold
            // and sinks over Sink: 0.8 s after the rise, k = 0.5. It isn't destroyed here.
            float k = _age < _rise ? Mathf.Pow(_age / _rise, 3f)
                : Mathf.Clamp01(1f - (_age - _rise - Hold) / Sink);
            Place(k);
        }
    }

    // The ground under the Judgment Blade bursts open (PalVisuals.BladeErupt) as the blade comes through.
    internal sealed class BladeEruptFx : MonoBehaviour
    {
        private Character _target;
        private Vector3 _at;
        private float _left, _size;

        public void Init(Character target, Vector3 fallback, float rise, float size)
        {
            _target = target;
            _at = fallback;
            // A rise of 0 or less erupts on the first Update.
            _left = rise;
            _size = size;
        }

        private void Update()
        {
            if (_target != null && !_target.IsDead()) _at = _target.transform.position;
            _left -= Time.deltaTime;
            if (_left > 0f) return;
            // Destroy takes effect at the end of the frame, so the eruption below still runs at
            // the ground under the last tracked point.
            Destroy(gameObject);
            PalVisuals.BladeErupt(new Vector3(_at.x, PalVisuals.GroundY(_at, _at.y), _at.z), _size);
        }
    }

    // Holy flames leaping up from the erupted ground for half a second, then burning out.
    internal sealed class EruptFlamesFx : MonoBehaviour
    {
        private const float Burst = 0.5f;
        private readonly HolyFlames _flames = new HolyFlames();
        private float _size, _age, _next;

        public void Init(float size)
        {
            // Size is clamped to 0.3..2 and scales the spread, the flame size and the last flame
            // argument.
            _size = Mathf.Clamp(size, 0.3f, 2f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            if (_age < Burst && _age >= _next)
            {
                // Every 0.05 s for half a second, three flames within 1.6 × size of the centre:
                // about ten bursts.
                _next = _age + 0.05f;
                for (int i = 0; i < 3; i++)
                {
                    Vector2 o = Random.insideUnitCircle * 1.6f * _size;
                    Vector3 p = transform.position + new Vector3(o.x, 0f, o.y);
                    p.y = PalVisuals.GroundY(p, transform.position.y);
                    _flames.Add(transform, p, Random.Range(0.8f, 1.6f) * _size, Random.Range(0.5f, 1.1f), 1.5f * _size);
                }
            }
            _flames.Tick(dt);
            // The object goes once the burst is over and every flame has burnt out.
            if (_age >= Burst && _flames.Count == 0) Destroy(gameObject);
        }
    }

    // A rock thrown up by an eruption: flies under gravity, tumbling, comes to rest a little below where it
    // started, and shrinks away at the end of its life.
    internal sealed class FlyingRock : MonoBehaviour
    {
        private Vector3 _v, _axis;
        private float _spin, _life, _age, _scale, _floor;

        public void Init(Vector3 velocity, float life)
        {
            _v = velocity;
            _life = Mathf.Max(0.1f, life);
            _axis = Random.onUnitSphere;
            _spin = Random.Range(180f, 540f);
            // The x of the starting scale is taken as the uniform base scale.
            _scale = transform.localScale.x;
            // The rock comes to rest 0.5 m below its start height.
            _floor = transform.position.y - 0.5f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            if (_age >= _life)
            {
                Destroy(gameObject);
                return;
            }
            // Plain gravity at 9.81 m/s², integrated each frame.
            _v += Vector3.down * 9.81f * dt;
            Vector3 p = transform.position + _v * dt;
            // It only settles while falling, then stops moving and spinning.
            if (p.y < _floor && _v.y < 0f)
            {
                p.y = _floor;
                _v = Vector3.zero;
                _spin = 0f;
            }
            transform.position = p;
            transform.Rotate(_axis, _spin * dt, Space.Self);
            // It shrinks over its last 0.3 s: life 2 at age 1.85 gives half scale.
            transform.localScale = Vector3.one * _scale * Mathf.Clamp01((_life - _age) / 0.3f);
        }
    }
}
