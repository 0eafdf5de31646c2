/*
 * Draws name and health plates on a screen-space overlay canvas for nearby Valheim creatures and
 * for the player under the crosshair. Create builds the canvas and the single instance, and after
 * that each LateUpdate runs Tick. Tick refreshes the shared options and collects
 * distance/character pairs into _visible, filtered by range, mist and line of sight. It sorts them
 * farthest first, then places one pooled Plate per survivor and hides or recycles the rest. Mist
 * is checked through reflection with Harmony's AccessTools, and the mist and sight answers are
 * cached per creature in timed dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI
{
    // Name + health plates over every creature within NpRange, plus the player being looked at.
    internal sealed class Nameplates : MonoBehaviour
    {
        /// <summary>
        /// The single instance. Create returns early once it is set, and ShownPlayer reads through
        /// it.
        /// </summary>
        static Nameplates _inst;
        /// <summary>
        /// The canvas's own transform. Every Plate is parented here, and fixed-position mode
        /// measures its offsets from this rect.
        /// </summary>
        RectTransform _root;

        // Each plate is sized off this, times NpSize and, away from the fixed position,
        // up to 40% smaller at max NpRange.
        internal const float BaseScale = 0.25f;

        /// <summary>
        /// Builds the overlay canvas at sorting order 2. With matchWidthOrHeight 1, scale follows
        /// screen height only, so offsets are in units of a 1080-high reference (on a 2160-high
        /// screen one unit is two pixels).
        /// </summary>
        internal static void Create()
        {
            if (_inst != null) return;
            var go = new GameObject("ZallaRex_Nameplates", typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 2;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            _inst = go.AddComponent<Nameplates>();
            _inst._root = go.transform as RectTransform;
        }

        /// <summary>
        /// A config entry that isn't bound counts as off.
        /// </summary>
        internal static bool Active => ZallarexConfig.Nameplates != null && ZallarexConfig.Nameplates.Value;

        /// <summary>
        /// A character keeps its plate while merely hidden, and gives it back to _free only once
        /// the character is destroyed.
        /// </summary>
        readonly Dictionary<Character, Plate> _plates = new Dictionary<Character, Plate>();
        /// <summary>
        /// Rebuilt each tick as distance/character pairs, then sorted so the farthest comes first.
        /// </summary>
        readonly List<KeyValuePair<float, Character>> _visible = new List<KeyValuePair<float, Character>>();
        readonly List<Character> _gone = new List<Character>();
        readonly HashSet<Character> _shownSet = new HashSet<Character>();
        readonly Stack<Plate> _free = new Stack<Plate>();

        // Valheim's mist check isn't cheap, so these reuse a recent answer.
        readonly Dictionary<Character, float> _mistNextFor = new Dictionary<Character, float>();
        readonly Dictionary<Character, bool> _mistFor = new Dictionary<Character, bool>();
        /// <summary>
        /// _losNext is when a creature may next be linecast, and _losSeenUntil is how long its last
        /// sighting still counts.
        /// </summary>
        readonly Dictionary<Character, float> _losNext = new Dictionary<Character, float>();
        readonly Dictionary<Character, float> _losSeenUntil = new Dictionary<Character, float>();
        readonly List<Character> _losDead = new List<Character>();

        void LateUpdate()
        {
            // A throw ends only this frame's tick, logged only with debug logging on. Plates keep
            // whatever state they had until the next frame tries again.
            try { Tick(); }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Nameplates: " + e); }
        }

        void Tick()
        {
            // Live refills and returns one shared object, so Current is that object except while a
            // tamed creature's plate is being drawn.
            NpOptions.Current = NpOptions.Live();

            var me = Player.m_localPlayer;
            var cam = Camera.main;

            _visible.Clear();
            // Runs every frame that has a local player, even when nameplates are off.
            if (me != null) PlayerSync.Publish(me);
            // The looked-at player goes in first, with its real distance, so it is sorted like any
            // creature.
            var lookedAt = Active && me != null && cam != null && ZallarexConfig.NpPlayers.Value ? LookedAt(me, cam) : null;
            if (lookedAt != null) _visible.Add(new KeyValuePair<float, Character>(Vector3.Distance(me.transform.position, lookedAt.transform.position), lookedAt));
            if (Active && me != null && cam != null)
            {
                // Capped at 30 whatever the setting: NpRange 50 gives 30, while NpRange 20 stays
                // 20. The mist range can never exceed this and falls back to 7 if unbound.
                float range = Mathf.Min(30f, ZallarexConfig.NpRange.Value);
                float mistRange = Mathf.Min(range, ZallarexConfig.NpMistRange != null ? ZallarexConfig.NpMistRange.Value : 7f);
                MistState(me, out bool lit, out bool inMist);
                var myPos = me.transform.position;
                bool tames = ZallarexConfig.NpTames == null || ZallarexConfig.NpTames.Value;
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsDead()) continue;     // players have their own pass
                    if (c.IsTamed() && !tames) continue;
                    float dist = Vector3.Distance(myPos, c.transform.position);
                    if (dist > range) continue;
                    // Beyond the mist range, an untamed creature is hidden unless the player
                    // stands in a blocking light. If the player is in mist, the || skips the
                    // per-creature mist check.
                    if (dist > mistRange && !lit && !c.IsTamed() && (inMist || MonsterInMist(c))) continue;
                    // Line of sight is tested last, so only creatures that passed the cheaper
                    // tests reach the linecasts.
                    if (!Seen(c, cam, me)) continue;
                    _visible.Add(new KeyValuePair<float, Character>(dist, c));
                }
            }
            // Nearest drawn on top.
            _visible.Sort((a, b) => b.Key.CompareTo(a.Key));

            _shownSet.Clear();
            int order = 0;
            bool fixedPos = ZallarexConfig.NpFixed != null && ZallarexConfig.NpFixed.Value;
            // PickFixed reads the sorted _visible, which includes the looked-at player.
            var only = fixedPos && cam != null ? PickFixed(cam) : null;
            var baseOptions = NpOptions.Current;            // per creature: a tamed one uses its own style
            // Built lazily, at most once per tick, and only if a tamed creature is drawn.
            NpOptions tameOptions = null;
            foreach (var kv in _visible)
            {
                var c = kv.Value;
                Vector2 local;
                float near;
                if (fixedPos)
                {
                    // In fixed mode every candidate but the picked one is skipped, so at most one
                    // plate shows.
                    if (c != only) continue;
                    var rect = _root.rect;
                    // X is an offset from the horizontal centre and Y is measured down from the
                    // top edge, so NpFixedY 120 sits 120 units below the top.
                    local = new Vector2(rect.center.x + ZallarexConfig.NpFixedX.Value, rect.yMax - ZallarexConfig.NpFixedY.Value);
                    near = 1f;
                }
                else
                {
                    // Anchored 0.35 units above the top point so the plate clears the head.
                    var screen = cam.WorldToScreenPoint(c.GetTopPoint() + Vector3.up * 0.35f);
                    // A z at or below zero means the point is behind the camera, where the x and y
                    // would be mirrored.
                    if (screen.z <= 0f) continue;
                    // Allows 200 pixels of slack at the sides and bottom and 400 above, so plates
                    // straddling an edge still draw.
                    if (screen.x < -200f || screen.x > Screen.width + 200f || screen.y < -200f || screen.y > Screen.height + 400f) continue;
                    // The camera argument is null because the canvas is a screen-space overlay.
                    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out local)) continue;
                    // Full size up to 6 m, shrinking to 0.6 at the uncapped NpRange. With NpRange
                    // 30, a creature at 18 m gives InverseLerp 0.5 and near 0.8.
                    near = Mathf.Lerp(1.0f, 0.6f, Mathf.InverseLerp(6f, ZallarexConfig.NpRange.Value, kv.Key));
                }

                // The same character keeps the same plate across frames, and a new Plate is built
                // only when the pool is empty.
                if (!_plates.TryGetValue(c, out var plate))
                {
                    plate = _free.Count > 0 ? _free.Pop() : new Plate(_root);
                    _plates[c] = plate;
                }
                // Show reads NpOptions.Current, so tamed non-players get the tame style only for
                // this call, and the next line puts the base options back.
                if (!(c is Player) && c.IsTamed())
                    NpOptions.Current = tameOptions ??= baseOptions.WithStyle(ZallarexConfig.NpTameStyle != null ? ZallarexConfig.NpTameStyle.Value : "Minimal");
                plate.Show(c, local, BaseScale * ZallarexConfig.NpSize.Value * near);
                NpOptions.Current = baseOptions;
                // Siblings are ordered like _visible, farthest first, so the nearest plate ends up
                // last and renders on top. It is only set when it differs, to avoid reordering the
                // hierarchy each frame.
                if (plate.Rt.GetSiblingIndex() != order) plate.Rt.SetSiblingIndex(order);
                order++;
                _shownSet.Add(c);
            }
            _gone.Clear();
            foreach (var kv in _plates)
            {
                // A destroyed character compares equal to null under Unity's ==. Its plate is
                // recycled, and the key is removed after the loop because the dictionary can't
                // change while it is being enumerated.
                if (kv.Key == null) { kv.Value.Hide(); kv.Value.Forget(); _free.Push(kv.Value); _gone.Add(kv.Key); }
                else if (!_shownSet.Contains(kv.Key)) kv.Value.Hide();
            }
            foreach (var g in _gone) _plates.Remove(g);
        }

        /// <summary>
        /// The fixed-mode target and the time its hold runs out.
        /// </summary>
        Character _fixedTarget;
        float _fixedUntil;

        // With the position fixed, only one plate can ever be there: the creature nearest the
        // screen centre that's close enough to count as being looked at. It stays put until
        // that creature is gone or dead, or until it's left the crosshair for a moment.
        Character PickFixed(Camera cam)
        {
            // The reach is 15% of screen height, 162 pixels at 1080, measured from the character's
            // centre point.
            var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
            float reach = Screen.height * 0.15f;
            float best = float.MaxValue; Character nearest = null;
            bool stillThere = false;
            foreach (var kv in _visible)
            {
                // Noted before the screen tests, so a target still in _visible but off-centre
                // still counts as present.
                if (kv.Value == _fixedTarget) stillThere = true;
                var s = cam.WorldToScreenPoint(kv.Value.GetCenterPoint());
                if (s.z <= 0f) continue;
                float d = Vector2.Distance(new Vector2(s.x, s.y), center);
                if (d >= reach || d >= best) continue;
                best = d; nearest = kv.Value;
            }
            // Each frame a candidate is within reach, it becomes the target and the 1.5 s hold
            // restarts.
            if (nearest != null) { _fixedTarget = nearest; _fixedUntil = Time.time + 1.5f; }
            else if (_fixedTarget != null && (!stillThere || Time.time > _fixedUntil || _fixedTarget.IsDead())) _fixedTarget = null;
            return _fixedTarget;
        }

        /// <summary>
        /// Reflection handles, resolved once. _mistOk is true if at least one of the two fog checks
        /// was found.
        /// </summary>
        static System.Reflection.MethodInfo _inMist, _blocked, _insideMister;
        static bool _mistLooked, _mistOk;
        bool _playerLit, _playerInMist;     // what the player is standing in, checked every quarter second
        float _mistNext;

        // Two Valheim checks: ParticleMist.IsInMist at the head and Mister.InsideMister at the
        // feet, so the two can disagree at ankle height. IsMistBlocked can only cancel a fog,
        // never start one.
        static void LookUpMist()
        {
            // Marked looked-up before resolving, so a failed lookup isn't retried and warns only
            // once.
            if (_mistLooked) return;
            _mistLooked = true;
            var pm = AccessTools.TypeByName("ParticleMist");
            var mister = AccessTools.TypeByName("Mister");
            _inMist = pm == null ? null : AccessTools.Method(pm, "IsInMist");
            _blocked = pm == null ? null : AccessTools.Method(pm, "IsMistBlocked");
            _insideMister = mister == null ? null : AccessTools.Method(mister, "InsideMister");
            _mistOk = _inMist != null || _insideMister != null;
            if (!_mistOk) Plugin.Log.LogWarning("Nameplates: Valheim's mist checks weren't found (game update?); the mist range is off.");
        }

        /// <summary>
        /// Call returns false for any missing method, so a missing blocker never cancels fog and a
        /// missing fog check never reports it.
        /// </summary>
        static bool FoggyAt(Vector3 feet, Vector3 head)
            => (Call(_inMist, head) || Call(_insideMister, feet)) && !Call(_blocked, head);

        /// <summary>
        /// Refreshes the player's own mist state at most every 0.25 s and returns the cached pair
        /// in between.
        /// </summary>
        void MistState(Player me, out bool lit, out bool inMist)
        {
            if (Time.time >= _mistNext)
            {
                _mistNext = Time.time + 0.25f;
                // Reset before the try, so a throw leaves the player neither lit nor in mist,
                // which turns the mist culling off.
                _playerLit = false;
                _playerInMist = false;
                try
                {
                    LookUpMist();
                    if (_mistOk)
                    {
                        var p = me.GetTopPoint();
                        _playerLit = Call(_blocked, p);
                        // Lit wins: when the blocker answers true, the fog checks aren't run at
                        // all.
                        _playerInMist = !_playerLit && (Call(_inMist, p) || Call(_insideMister, me.transform.position));
                    }
                }
                catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Nameplates mist: " + e.Message); }
                // The per-creature mist caches are emptied wholesale once they pass 200 entries,
                // so keys for destroyed characters can't pile up.
                if (_mistNextFor.Count > 200) { _mistNextFor.Clear(); _mistFor.Clear(); }
            }
            lit = _playerLit;
            inMist = _playerInMist;
        }

        /// <summary>
        /// Answers are reused for 0.5 s per creature, and any throw counts as no fog.
        /// </summary>
        bool MonsterInMist(Character c)
        {
            if (!_mistOk) return false;
            float now = Time.time;
            if (_mistNextFor.TryGetValue(c, out float next) && now < next)
                return _mistFor.TryGetValue(c, out bool held) && held;
            _mistNextFor[c] = now + 0.5f;
            bool f = false;
            try { f = FoggyAt(c.transform.position, c.GetTopPoint()); } catch { }
            _mistFor[c] = f;
            return f;
        }

        /// <summary>
        /// Invokes a bool method whose first parameter is a Vector3. Any further parameters get
        /// their declared default, or else zero for value types and null otherwise.
        /// </summary>
        static bool Call(System.Reflection.MethodInfo m, Vector3 p)
        {
            if (m == null || m.ReturnType != typeof(bool)) return false;
            var ps = m.GetParameters();
            if (ps.Length == 0 || ps[0].ParameterType != typeof(Vector3)) return false;
            var args = new object[ps.Length];
            args[0] = p;
            for (int i = 1; i < ps.Length; i++)
                args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            object inst = null;
            if (!m.IsStatic)
            {
                // An instance method needs a live singleton: first a static m_instance or instance
                // field is tried, then a static instance property. With none of these, the result
                // is false.
                var f = AccessTools.Field(m.DeclaringType, "m_instance") ?? AccessTools.Field(m.DeclaringType, "instance");
                var prop = f == null ? AccessTools.Property(m.DeclaringType, "instance") : null;
                inst = f != null ? f.GetValue(null) : prop?.GetValue(null, null);
                if (inst == null) return false;
            }
            // Any result other than a boxed true counts as false.
            return m.Invoke(inst, args) is bool r && r;
        }

        bool Seen(Character c, Camera cam, Player me)
        {
            // Defaults to "Indoors only" when the entry isn't bound. "Off" and tamed creatures
            // skip the check entirely.
            string sight = ZallarexConfig.NpLineOfSight != null ? ZallarexConfig.NpLineOfSight.Value : "Indoors only";
            if (sight == "Off" || c.IsTamed()) return true;
            if (sight != "Everywhere" && !me.InInterior()) return true;   // outdoors there's rarely anything in the way
            float now = Time.time;
            // Every 10 s, destroyed keys are pruned from both sight dictionaries, which share
            // their keys.
            if (now >= _losCleanAt)
            {
                _losCleanAt = now + 10f;
                _losDead.Clear();
                foreach (var k in _losNext.Keys) if (k == null) _losDead.Add(k);
                foreach (var dead in _losDead) { _losNext.Remove(dead); _losSeenUntil.Remove(dead); }
            }
            // The Linecasts run at most every 0.2s per creature; in between, re-answer with
            // the last look.
            if (_losNext.TryGetValue(c, out float next) && now < next)
                return _losSeenUntil.TryGetValue(c, out float h) && now < h;
            _losNext[c] = now + 0.2f;
            // The mask is built once and kept in a static field. Zero means not yet built.
            if (_losMask == 0) _losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            // From the camera, not the player; head or middle is enough.
            var eye = cam.transform.position;
            // The creature counts as seen if either ray, to the top point or to the centre, is
            // unblocked.
            bool seen = !Physics.Linecast(eye, c.GetTopPoint(), _losMask, QueryTriggerInteraction.Ignore)
                     || !Physics.Linecast(eye, c.GetCenterPoint(), _losMask, QueryTriggerInteraction.Ignore);
            // Stays seen for a moment after being seen.
            if (seen) _losSeenUntil[c] = now + 0.75f;
            // Seen at t=10 keeps it visible until 10.75. Blocked casts at 10.2, 10.4 and 10.6
            // still return true; from 10.8 they return false.
            return seen || _losSeenUntil.TryGetValue(c, out float h2) && now < h2;
        }
        static int _losMask;
        float _losCleanAt;

        // The player currently looked at.
        internal static Player ShownPlayer => _inst != null ? _inst._lookedAt : null;

        /// <summary>
        /// Kept even after the player dies, but LookedAt won't return a dead one.
        /// </summary>
        Player _lookedAt;        // who the crosshair is on until a moment ago
        float _lookedUntil;

        // The player nearest the screen centre, within NpRange. It holds a moment once the
        // aim breaks.
        Player LookedAt(Player me, Camera cam)
        {
            // The reach uses the raw NpRange, not the 30 m cap creatures get. The tolerance is 12%
            // of screen height, about 130 pixels at 1080.
            Player nearest = null; float best = float.MaxValue;
            float reach = ZallarexConfig.NpRange.Value;
            var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
            float tol = Screen.height * 0.12f;
            foreach (var other in Player.GetAllPlayers())
            {
                if (other == null || other == me || other.IsDead()) continue;
                if (Vector3.Distance(me.transform.position, other.transform.position) > reach) continue;

                var screen = cam.WorldToScreenPoint(other.GetCenterPoint());
                if (screen.z <= 0f) continue;
                float d = Vector2.Distance(new Vector2(screen.x, screen.y), center);
                if (d >= tol || d >= best) continue;
                best = d; nearest = other;
            }
            // Each frame someone is near the centre, the 1.5 s hold restarts. Otherwise the old
            // pick is only dropped once the hold has passed.
            if (nearest != null) { _lookedAt = nearest; _lookedUntil = Time.time + 1.5f; }
            else if (_lookedAt != null && Time.time > _lookedUntil) _lookedAt = null;
            return (_lookedAt != null && !_lookedAt.IsDead()) ? _lookedAt : null;
        }
    }

    // One view of the options per frame so every plate agrees.
    internal sealed class NpOptions
    {
        /// <summary>
        /// Normally the shared object from Live. While a tamed creature is drawn it is a styled
        /// copy.
        /// </summary>
        internal static NpOptions Current = new NpOptions();

        /// <summary>
        /// These defaults are also what Live hands back when the config isn't bound.
        /// </summary>
        public bool Pct = true, Nums = true;
        public bool Buffs = true, Debuffs = true, Weak = true, Resist = true, Immune = true;
        public bool Titles = true;
        public float SpaceH = 1f, SpaceV = 1f;
        public float BuffSize = 1f, DebuffSize = 1f, WeakSize = 1f, ResistSize = 1f, ImmuneSize = 1f;
        public int BuffRow = 1, DebuffRow = 1, WeakRow = 2, ResistRow = 2, ImmuneRow = 2;
        public bool BuffsAlways, DebuffsAlways, WeakAlways, ResistAlways, ImmuneAlways;
        public string Style = "Minimal";
        public string Font = ZallarexFonts.Default;

        /// <summary>
        /// A shallow copy, so changing the style never touches the shared instance. An unknown
        /// style name falls back to "Minimal".
        /// </summary>
        internal NpOptions WithStyle(string style)
        {
            var o = (NpOptions)MemberwiseClone();
            o.Style = Array.IndexOf(Plate.Styles, style) >= 0 ? style : "Minimal";
            return o;
        }

        // The fallback is the same values the plate would have had anyway, so there's nothing to
        // differ over when the options somehow aren't there.
        static readonly NpOptions _live = new NpOptions();
        /// <summary>
        /// Overwrites and returns the same static object on every call. If NpPercent isn't bound,
        /// the object is returned unchanged.
        /// </summary>
        internal static NpOptions Live()
        {
            var o = _live;
            if (ZallarexConfig.NpPercent == null) return o;
            o.Pct = ZallarexConfig.NpPercent.Value; o.Nums = ZallarexConfig.NpNumbers.Value;
            o.Buffs = ZallarexConfig.NpBuffs.Value; o.Debuffs = ZallarexConfig.NpDebuffs.Value;
            o.Weak = ZallarexConfig.NpWeak.Value; o.Resist = ZallarexConfig.NpResist.Value; o.Immune = ZallarexConfig.NpImmune.Value;
            o.Titles = ZallarexConfig.NpTitles.Value;
            o.BuffRow = ZallarexConfig.NpBuffRow.Value; o.DebuffRow = ZallarexConfig.NpDebuffRow.Value;
            o.WeakRow = ZallarexConfig.NpWeakRow.Value; o.ResistRow = ZallarexConfig.NpResistRow.Value; o.ImmuneRow = ZallarexConfig.NpImmuneRow.Value;
            o.BuffsAlways = ZallarexConfig.NpBuffAlways.Value; o.DebuffsAlways = ZallarexConfig.NpDebuffAlways.Value;
            o.WeakAlways = ZallarexConfig.NpWeakAlways.Value; o.ResistAlways = ZallarexConfig.NpResistAlways.Value; o.ImmuneAlways = ZallarexConfig.NpImmuneAlways.Value;
            o.Style = ZallarexConfig.NpStyle.Value;
            o.Font = ZallarexConfig.NpFont != null ? ZallarexConfig.NpFont.Value : ZallarexFonts.Default;
            o.SpaceH = ZallarexConfig.NpSpaceH.Value; o.SpaceV = ZallarexConfig.NpSpaceV.Value;
            o.BuffSize = ZallarexConfig.NpBuffSize.Value; o.DebuffSize = ZallarexConfig.NpDebuffSize.Value;
            o.WeakSize = ZallarexConfig.NpWeakSize.Value; o.ResistSize = ZallarexConfig.NpResistSize.Value; o.ImmuneSize = ZallarexConfig.NpImmuneSize.Value;
            return o;
        }
    }
}
