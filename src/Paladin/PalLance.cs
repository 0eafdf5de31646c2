/*
 * Runs a two-phase ability: AimRoutine shows a range circle and a marker at the crosshair hit
 * while the cast key is held, then Begin builds a path from the start point up to a point above it
 * and on to the target. Tick drives the rigidbody along that path each step and calls End on
 * arrival, on landing or when stuck, and CheckWater does the same on entering water. End opens a
 * fall-damage grace window and calls Burst, which damages nearby enemies and records them in a
 * shared exposure table that ExposedBonus reads. All state is static, so only one flight runs at a
 * time, and Reset clears it.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// Holy Lance: aim at a point in range, then the paladin rises above the start point and dashes to the target.
    /// The flight ends when the dash completes, when the player touches ground past the halfway point of the dash,
    /// or when progress stalls. Fall damage is ignored during the flight and for a short grace window after.
    /// Landing deals holy damage with knockback to enemies around the player and staggers those that are not bosses.
    /// </summary>
    public static class PalLance
    {
        /// <summary>
        /// Reflection accessors for private Character fields: the rigidbody that Tick steers, the
        /// altitude the fall is measured from, and the animator used for the dive trigger.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> MaxAir =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        /// <summary>
        /// Marker tint used while the aimed point lies outside the horizontal range.
        /// </summary>
        private static readonly Color TooFar = new Color(1f, 0.25f, 0.15f);

        private static bool _aiming;
        private static bool _active;
        private static bool _animPlayed;

        /// <summary>
        /// The flight path: _start is where the cast began, _top is straight above it, and _end is
        /// the aimed hit point.
        /// </summary>
        private static Vector3 _start, _top, _end;
        private static Vector3 _lastPos;
        private static float _riseTime, _dashTime, _t;
        private static float _damage, _radius;

        // Fall-damage mitigation: while flying, and for a grace window after landing.
        private static float _graceUntil;
        private const float ExposeSeconds = 6f;
        /// <summary>
        /// Maps each enemy hit by a burst to the time its exposure expires. Expired entries stay in
        /// the table until the next Burst or Reset.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Character, float> _exposed = new System.Collections.Generic.Dictionary<Character, float>();

        /// <summary>The extra damage factor for an enemy recently struck by the lance burst, or 0.</summary>
        internal static float ExposedBonus(Character c)
        {
            if (c == null || _exposed.Count == 0) return 0f;
            float until;
            if (!_exposed.TryGetValue(c, out until) || Time.time >= until) return 0f;
            // The bonus comes from the current talent value when asked, not from the value at the
            // time of the hit, and negative values count as zero.
            return Mathf.Max(0f, Talents.Stat("lanceexpose"));
        }
        private static int _stuckFrames;
        private static string _diveAnim;

        /// <summary>
        /// Busy covers both the aiming phase and the flight, so a second cast cannot start while
        /// the marker is still showing.
        /// </summary>
        public static bool Busy => _aiming || _active;
        public static bool Flying => _active;

        internal static void Reset()
        {
            _aiming = false;
            _active = false;
            _animPlayed = false;
            _stuckFrames = 0;
            _graceUntil = 0f;
            _exposed.Clear();
        }

        public static bool CanCast(Player p, out string reason)
        {
            reason = null;
            // When blocked by this lance or by the hammer ability, reason stays null, so no
            // message is produced for that case.
            if (Busy || PalHammer.Busy) return false;
            if (p.IsSwimming())
            {
                reason = "Can't use that while swimming";
                return false;
            }
            return true;
        }

        #region Aim

        public static void Aim(Player p, int rank, System.Func<bool> held, System.Action<CastResult> done)
        {
            // Every path reports to done exactly once: here on immediate failure, otherwise from
            // AimRoutine.
            if (p == null || Busy) { if (done != null) done(CastResult.Failed); return; }
            // Rank is raised to at least 1 before it is used to look up range, damage and radius.
            p.StartCoroutine(AimRoutine(p, Mathf.Max(1, rank), held, done));
        }

        private static IEnumerator AimRoutine(Player p, int rank, System.Func<bool> held, System.Action<CastResult> done)
        {
            _aiming = true;
            PalSkill spec = PalSkills.HolyLance;
            float range = spec.Get("range", rank);

            GameObject circle = RangeCircle(p.transform.position, range);
            Material markerMat = PalVisuals.GlowMaterial("pal_ring.png", PalVisuals.Gold);
            GameObject marker = PalVisuals.Quad("PAL_LanceMarker", markerMat, null);
            marker.transform.localScale = Vector3.one * 2.2f;

            Vector3 target = p.transform.position;
            bool cancel = false, found = false, inRange = false;

            // Aiming continues only while the key is held. Releasing it commits the cast, and the
            // right mouse button cancels it.
            while (held() && p != null && !p.IsDead())
            {
                if (ZInput.GetMouseButtonDown(1)) { cancel = true; break; }
                // The circle follows the player, so range is always measured from where the player
                // stands now.
                if (circle != null) circle.transform.position = p.transform.position;

                Vector3 normal;
                found = Target(p, range, out target, out normal, out inRange);
                marker.SetActive(found);
                if (found)
                {
                    // The marker is lifted 8 cm off the surface along the normal so it does not
                    // clip into the ground, and it spins 90° per second.
                    marker.transform.position = target + normal * 0.08f;
                    marker.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, Time.time * 90f);
                    PalVisuals.SetColor(markerMat, inRange ? PalVisuals.Gold : TooFar);
                }
                yield return null;
            }

            // The visuals are destroyed and _aiming is cleared before any outcome check, so a
            // failed cast leaves nothing behind.
            if (circle != null) Object.Destroy(circle);
            if (marker != null) Object.Destroy(marker);
            _aiming = false;

            if (p == null || p.IsDead() || cancel) { if (done != null) done(CastResult.Failed); yield break; }

            if (!found || !inRange)
            {
                p.Message(MessageHud.MessageType.Center, "<color=#ff9a6a>Too far</color>");
                if (done != null) done(CastResult.Failed);
                yield break;
            }
            if (p.IsSwimming())
            {
                p.Message(MessageHud.MessageType.Center, "Can't use that while swimming");
                if (done != null) done(CastResult.Failed);
                yield break;
            }
            // Targets closer than 1.5 m fail silently, with no message.
            if (Vector3.Distance(target, p.transform.position) < 1.5f)
            {
                if (done != null) done(CastResult.Failed);
                yield break;
            }

            SpellSounds.Play("pal_lance_charge", p.transform.position, 0.9f, 1f, 40f);
            // Damage and radius are fixed at cast time from the rank, and Burst uses these values
            // on landing.
            Begin(p, target, spec.Get("damage", rank), spec.Get("radius", rank));
            if (done != null) done(CastResult.Done);
        }

        /// <summary>
        /// The world point the crosshair looks at, ignoring triggers. Steep surfaces report an upward normal.
        /// No hit means no target; the point is in range if its horizontal distance from the player is within range.
        /// </summary>
        private static bool Target(Player p, float range, out Vector3 point, out Vector3 normal, out bool inRange)
        {
            Vector3 player = p.transform.position;
            Ray ray = PalCombat.CrosshairRay();
            // The ray starts at the camera, so the camera-to-player distance is added. For
            // example, range 20 with the camera 4 m away gives a 64 m ray.
            float maxDist = range + Vector3.Distance(ray.origin, player) + 40f;
            normal = Vector3.up;
            point = player;
            inRange = false;

            if (!Physics.Raycast(ray, out RaycastHit hit, maxDist, PalCombat.WorldMask, QueryTriggerInteraction.Ignore))
                return false;

            point = hit.point;
            // Surfaces steeper than 60° use straight up as the normal, so the marker lies flat
            // instead of standing on walls.
            normal = Vector3.Angle(hit.normal, Vector3.up) > 60f ? Vector3.up : hit.normal;
            Vector3 flat = point - player;
            flat.y = 0f;
            // Height is ignored here, so a point high above or below still counts as in range if
            // it is horizontally close.
            inRange = flat.magnitude <= range;
            return true;
        }

        /// <summary>The crafting-station range circle around <paramref name="pos"/> at the given radius.</summary>
        private static GameObject RangeCircle(Vector3 pos, float range)
        {
            try
            {
                // The circle borrows its look from the workbench prefab's projector. If that is
                // unavailable, aiming continues without a circle.
                GameObject bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                CircleProjector bp = bench != null ? bench.GetComponentInChildren<CircleProjector>(true) : null;
                if (bp == null) return null;

                GameObject go = new GameObject("PAL_LanceRange") { transform = { position = pos } };
                CircleProjector c = go.AddComponent<CircleProjector>();
                c.m_prefab = bp.m_prefab;
                c.m_mask = bp.m_mask;
                c.m_speed = bp.m_speed;
                c.m_turns = bp.m_turns;
                c.m_start = bp.m_start;
                c.m_sliceLines = bp.m_sliceLines;
                c.m_radius = range;
                // About 2.5 segments per metre, clamped. Range 20 gives 50 segments, range 10
                // gives 25 clamped to 40, and range 80 gives 200 clamped to 160.
                c.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(range * 2.5f), 40, 160);
                return go;
            }
            catch (System.Exception ex)
            {
                Pal.Warn("lance circle: " + ex.Message);
                return null;
            }
        }

        #endregion

        #region Flight

        private static void Begin(Player p, Vector3 target, float damage, float radius)
        {
            _start = p.transform.position;
            _end = target;
            _damage = damage;
            _radius = radius;

            float rise = Mathf.Max(1f, PalConfig.LanceRise.Value);
            // The top clears both the configured rise and the target by 1.5 m. For example, start
            // y 10, rise 6 and target y 20 give a top at y 21.5.
            float maxY = Mathf.Max(_start.y + rise, _end.y + 1.5f);
            _top = new Vector3(_start.x, maxY, _start.z);

            // The rise runs at about 20 m/s within 0.2–0.6 s, so the example's 11.5 m rise takes
            // 0.575 s. The dash uses the configured speed, at least 10 m/s, within 0.15–1.2 s.
            _riseTime = Mathf.Clamp((_top.y - _start.y) / 20f, 0.2f, 0.6f);
            _dashTime = Mathf.Clamp(Vector3.Distance(_top, _end) / Mathf.Max(10f, PalConfig.LanceSpeed.Value), 0.15f, 1.2f);

            _t = 0f;
            _stuckFrames = 0;
            _lastPos = _start;
            _animPlayed = false;
            // The dive animation is the attack animation of the first of these items that has one,
            // or null if none does.
            _diveAnim = FindAnimation("SpearBronze", "SpearFlint", "AtgeirBronze");

            Vector3 flat = _end - _start;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f)
                p.transform.rotation = Quaternion.LookRotation(flat.normalized);

            // The flight starts with a forced upward jump, and Tick overrides the velocity from
            // then on.
            p.ForceJump(Vector3.up * 8f, true);

            // The effect lasts the whole scripted flight plus 0.25 s.
            PalVisuals.Lance(p, _riseTime + _dashTime + 0.25f);
            _active = true;
        }

        private static string FindAnimation(params string[] items)
        {
            foreach (string item in items)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                ItemDrop di = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Attack attack = di != null ? di.m_itemData.m_shared.m_attack : null;
                if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
                    return attack.m_attackChainLevels <= 1 ? attack.m_attackAnimation : attack.m_attackAnimation + "0";
            }
            return null;
        }

        private static Vector3 PositionAt(float t)
        {
            if (t <= _riseTime)
            {
                float u = Mathf.Clamp01(t / _riseTime);
                // Ease-out curve: at half the rise time the player is already 1-(0.5)² = 75% of
                // the way up, and slows toward the top.
                return Vector3.Lerp(_start, _top, 1f - (1f - u) * (1f - u));
            }
            float d = Mathf.Clamp01((t - _riseTime) / _dashTime);
            // The dash is a straight, constant-speed line from the top to the target.
            return Vector3.Lerp(_top, _end, d);
        }

        internal static void Tick(Player p, float dt)
        {
            if (!_active) return;

            Rigidbody body = Body(p);
            if (body == null || p.IsDead()) { End(p, false); return; }

            _t += dt;
            bool dashing = _t > _riseTime;
            // u is forced to 0 during the rise, so neither the arrival check nor the landing check
            // can trigger before the dash.
            float u = dashing ? Mathf.Clamp01((_t - _riseTime) / _dashTime) : 0f;

            // Displace toward the scripted target...
            Vector3 delta = PositionAt(_t + dt) - p.transform.position;
            // The velocity is chosen so the body reaches the next step's path point in one step. A
            // 0.5 m gap with dt 0.02 gives 25 m/s, and the minimum guards against dividing by
            // zero.
            body.linearVelocity = delta / Mathf.Max(dt, 0.001f);
            // ...and reset the altitude the landing system measures the fall from.
            MaxAir(p) = p.transform.position.y;

            Vector3 flat = _end - p.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.001f)
                p.transform.rotation = Quaternion.LookRotation(flat.normalized);

            if (!_animPlayed && dashing)
            {
                _animPlayed = true;
                if (!string.IsNullOrEmpty(_diveAnim)) Zanim(p)?.SetTrigger(_diveAnim);
            }

            // Too little progress during the dash for several ticks in a row means something blocks the way.
            float moved = (p.transform.position - _lastPos).magnitude;
            // This is the per-tick distance the dash should cover. A 30 m dash over 1 s with dt
            // 0.02 expects 0.6 m, so moving less than 0.15 m counts as a stalled tick.
            float expected = Vector3.Distance(_top, _end) / _dashTime * dt;
            _lastPos = p.transform.position;
            // The first 0.05 s of the dash is exempt while the body picks up speed. Any tick with
            // enough movement resets the count.
            if (dashing && (_t - _riseTime) > 0.05f && moved < expected * 0.25f) _stuckFrames++;
            else _stuckFrames = 0;

            // On the ground past the halfway point of the dash.
            bool landed = dashing && u > 0.5f && p.IsOnGround();

            // Four stalled ticks in a row end the flight at the blocked spot, and the burst still
            // fires there.
            if (u >= 1f || landed || _stuckFrames >= 4) End(p, true);
        }

        /// <summary>Ends the flight, with its landing burst, the instant the player is swimming.</summary>
        internal static void CheckWater(Player p)
        {
            if (_active && p != null && !p.IsDead() && p.IsSwimming())
                End(p, true);
        }

        private static void End(Player p, bool burst)
        {
            _active = false;
            Rigidbody body = Body(p);
            // All horizontal momentum is removed, and only downward vertical speed is kept, so the
            // player does not keep sliding or shoot upward.
            if (body != null) body.linearVelocity = new Vector3(0f, Mathf.Min(0f, body.linearVelocity.y), 0f);

            MaxAir(p) = p.transform.position.y;
            // No fall damage until <see cref="_graceUntil"/> - 0.75 s on the ground, 3 s in the air
            _graceUntil = Time.time + (p.IsOnGround() ? 0.75f : 3f);

            if (burst) Burst(p);
        }

        private static void Burst(Player p)
        {
            Vector3 at = p.transform.position;
            float expose = Talents.Stat("lanceexpose");

            // Drop tracked enemies that are gone, dead or no longer exposed.
            if (_exposed.Count > 0)
            {
                List<Character> stale = null;
                foreach (KeyValuePair<Character, float> ex in _exposed)
                    if (ex.Key == null || ex.Key.IsDead() || Time.time >= ex.Value)
                        (stale ?? (stale = new List<Character>())).Add(ex.Key);
                if (stale != null)
                    foreach (Character c in stale) _exposed.Remove(c);
            }

            foreach (Character c in PalCombat.EnemiesInRange(at, _radius))
            {
                // Enemies more than 4 m above or below the landing point are skipped, even if
                // inside the radius.
                if (Mathf.Abs(c.transform.position.y - at.y) > 4f) continue;

                PalCombat.HolyDamage(c, _damage, at, Mathf.Max(0f, PalConfig.LanceKnockback.Value), 2f, true, "Paladin_HolyLance");
                // A hit only records exposure when the talent value is positive and the enemy
                // survived. Hitting it again restarts its 6 s window.
                if (expose > 0f && c != null && !c.IsDead()) _exposed[c] = Time.time + ExposeSeconds;

                Vector3 outward = c.transform.position - at;
                outward.y = 0f;
                if (!c.IsBoss())   // bosses are not staggered
                    c.Stagger(outward.sqrMagnitude > 0.01f ? outward.normalized : p.transform.forward);
            }
            PalVisuals.LanceImpact(at, _radius);
        }

        /// <summary>True while the lance should absorb the local player's fall damage - mid-flight, or within the grace window after it.</summary>
        internal static bool NoFallDamage(Character c)
        {
            // Fall damage is only absorbed for the local player, never for other characters.
            if (c != Player.m_localPlayer) return false;
            return _active || Time.time < _graceUntil;
        }

        /// <summary>
        /// Scales the damage the local player takes mid-flight by the configured percentage
        /// and removes stagger and push from the hit.
        /// </summary>
        internal static void ModifyIncoming(Character c, HitData hit)
        {
            if (!_active || c != Player.m_localPlayer || hit == null) return;
            // The configured percentage is clamped to 0–1, so 40 halves a hit to 40% of its damage
            // and values over 100 leave the damage unchanged.
            hit.m_damage.Modify(Mathf.Clamp01(PalConfig.LanceDamageTaken.Value / 100f));
            hit.m_staggerMultiplier = 0f;
            hit.m_pushForce = 0f;            
        }

        #endregion
    }
}
