/*
 * Runs a forward charge for the local player and draws speed lines for it. Begin fills the shared
 * static state (direction, speed, time left, hit sets) and starts the animation and trails. While
 * that state is active, a Harmony postfix on Character.UpdateWalking calls Tick on each walking
 * update. Tick sets the horizontal velocity, damages enemies and, if enabled, world objects. It
 * ends the charge when time runs out, the player dies, enters water or stalls against an obstacle.
 * A second postfix zeroes collider friction during the charge. SpeedLines attaches trail renderers
 * to a player and sends on/off packages so other clients can draw the same trails.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace ZallaRex.Warrior
{
    /// <summary>Burst forward, damaging everything in the path once. Plays a weapon attack animation, trails
    /// speed-line VFX, and can damage destructible world objects.</summary>
    internal static class ChargeController
    {
        /// <summary>
        /// Both enemy and object checks use this radius around a point 0.8 ahead and 1 up from the
        /// player; enemies compare squared distance against 2.5 * 2.5 = 6.25.
        /// </summary>
        private const float HitRadius = 2.5f;
        private const float BlockedAfter = 0.15f; // grace before the wall-stop check (lets the first frame's zero velocity pass)
        private static bool _active;
        private static Vector3 _dir;
        private static float _speed = 40f;
        private static float _timeLeft;
        private static float _elapsed;
        private static float _damagePercent;
        private static bool _staggerBosses;
        private static bool _hitObjects;
        private static bool _hitBuildings;
        /// <summary>
        /// Destructibles already damaged during the current charge; Begin clears it so each charge
        /// can hit each object once.
        /// </summary>
        private static readonly HashSet<IDestructible> HitObjects = new HashSet<IDestructible>();
        private static int _objectMask;
        private static Vector3 _lastPos;
        /// <summary>
        /// Consecutive ticks in which horizontal speed fell below a quarter of charge speed; three
        /// in a row end the charge.
        /// </summary>
        private static int _slowFrames;
        /// <summary>
        /// Shared result buffer for OverlapSphereNonAlloc, which returns at most 512 colliders per
        /// query.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[512];
        /// <summary>
        /// Characters already damaged this charge, so a target overlapping the hit sphere on many
        /// ticks takes damage only once.
        /// </summary>
        private static readonly HashSet<Character> Hit = new HashSet<Character>();
        /// <summary>
        /// Field references that read Character's private body, animation sync and collider fields
        /// by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef = FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef = FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Character, Collider> ColliderRef = FieldRefAccess<Character, Collider>("m_collider");
        public static bool Active => _active;

        public static void Begin(Player p, float distance, float speed, float damagePercent, bool staggerBosses,
            bool hitObjects, bool hitBuildings)
        {
            // Speed is floored at 5 so the time computed from it stays bounded.
            _speed = Mathf.Max(5f, speed);
            // Aim along the horizontal look direction.
            Vector3 look = p.GetLookDir();
            // The vertical part is dropped so the charge stays level; looking straight up or down
            // leaves almost nothing, so the body's forward is used instead.
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f)
                look = p.transform.forward;
            _dir = look.normalized;
            // Duration is distance over speed, e.g. distance 20 at speed 40 gives 0.5 s, with at
            // least 0.1 s.
            _timeLeft = Mathf.Max(0.1f, distance / _speed);
            _elapsed = 0f;
            _damagePercent = damagePercent;
            _staggerBosses = staggerBosses;
            _hitObjects = hitObjects;
            _hitBuildings = hitBuildings;
            HitObjects.Clear();
            _lastPos = p.transform.position;
            _slowFrames = 0;
            // Both hit sets and the stall tracking are reset before _active is set, since the
            // patches start calling Tick once it is true.
            Hit.Clear();
            _active = true;
            // The player is turned to face the charge so the attack animation plays along the
            // path.
            p.transform.rotation = Quaternion.LookRotation(_dir);
            PlayAttackVisual(p);
            SpeedLines.Start(p);
        }

        /// <summary>
        /// Axes use the primary attack only when one-handed, polearms always use the primary,
        /// spears borrow the unarmed weapon's secondary when there is one, and every other skill
        /// uses the secondary.
        /// </summary>
        private static Attack PickAttack(Player p, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData.SharedData s = weapon.m_shared;
            switch (s.m_skillType)
            {
                case Skills.SkillType.Axes:
                    if (s.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
                        return s.m_secondaryAttack;
                    return s.m_attack;
                case Skills.SkillType.Polearms:
                    return s.m_attack;
                case Skills.SkillType.Spears:
                    ItemDrop unarmedWeapon = p.m_unarmedWeapon;
                    if (unarmedWeapon != null)
                        return unarmedWeapon.m_itemData.m_shared.m_secondaryAttack;
                    return s.m_attack;
                default:
                    return s.m_secondaryAttack;
            }
        }

        /// <summary>Fire the weapon's attack animation (the same trigger vanilla uses). Also fires the attack's
        /// start/trail effects.</summary>
        private static void PlayAttackVisual(Player p)
        {
            try
            {
                ItemDrop.ItemData weapon = p.GetCurrentWeapon();
                if (weapon == null)
                    return;
                // Use the weapon-specific pick; fall back to the secondary, then the primary attack,
                // until one has an attack animation set up.
                Attack attack = PickAttack(p, weapon);
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                    attack = weapon.m_shared.m_secondaryAttack;
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                    attack = weapon.m_shared.m_attack;
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                    return;
                // Chained attacks get "0" appended to the animation name, picking the first step
                // of the chain as the trigger.
                string anim = attack.m_attackChainLevels > 1 ? attack.m_attackAnimation + "0" : attack.m_attackAnimation;
                ZanimRef(p)?.SetTrigger(anim);
                // Start and trail effects of the attack
                Transform t = p.transform;
                // Both effects are parented to the player transform so they follow the charge.
                attack.m_startEffect?.Create(t.position, t.rotation, t, 1f, -1, default);
                attack.m_trailStartEffect?.Create(t.position, t.rotation, t, 1f, -1, default);
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogInfo("Charge animation: " + anim);
            }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Charge animation failed: " + ex.Message); }
        }

        /// <summary>Abort the charge without touching the body's velocity.</summary>
        internal static void Reset()
        {
            // Passing null makes Stop skip the velocity damping, leaving the body as it is.
            if (_active)
                Stop(null);
        }

        private static void Stop(Player p)
        {
            _active = false;
            SpeedLines.Stop();
            Rigidbody body = p != null ? BodyRef(p) : null;
            if (body != null)
            {
                Vector3 v = body.linearVelocity;
                // Vertical speed is kept and horizontal speed cut to a quarter, so the player does
                // not slide on at full charge speed.
                body.linearVelocity = new Vector3(v.x * 0.25f, v.y, v.z * 0.25f);
            }
        }

        private static void Tick(Player p, float dt)
        {
            // Death or water end the charge at once, with the same damping as a normal end.
            if (p.IsDead() || ZallarexUtils.InWater())
            {
                Stop(p);
                return;
            }
            Rigidbody body = BodyRef(p);
            if (body == null)
            {
                Stop(p);
                return;
            }
            Vector3 v = body.linearVelocity;
            // Horizontal velocity is overwritten every tick while y is kept, so gravity and
            // falling still apply.
            body.linearVelocity = new Vector3(_dir.x * _speed, v.y, _dir.z * _speed);
            HitEnemies(p);
            if (_hitObjects)
                HitWorldObjects(p);
            // Stop when stuck against a wall/obstacle
            Vector3 pos = p.transform.position;
            Vector3 moved = pos - _lastPos;
            moved.y = 0f;
            _lastPos = pos;
            // The grace check uses _elapsed before this tick is added. Example: speed 40 gives a
            // threshold of 10 m/s, so with dt 0.02 moving under 0.2 m counts as slow.
            if (_elapsed > BlockedAfter && dt > 0f && moved.magnitude / dt < _speed * 0.25f)
                _slowFrames++;
            else
                _slowFrames = 0;
            _elapsed += dt;
            _timeLeft -= dt;
            // Either the timer running out or three slow ticks in a row stops the charge.
            if (_timeLeft <= 0f || _slowFrames >= 3)
                Stop(p);
        }

        private static void HitEnemies(Player p)
        {
            // Hit centre sits 0.8 ahead of the player and 1 up, roughly chest height in front.
            Vector3 mid = p.transform.position + _dir * 0.8f + Vector3.up;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips the player, dead or already hit characters, and anyone BaseAI does not
                // count as an enemy of the player.
                if (c == null || c == p || c.IsDead() || Hit.Contains(c) || !BaseAI.IsEnemy(p, c))
                    continue;
                if ((c.GetCenterPoint() - mid).sqrMagnitude > HitRadius * HitRadius)
                    continue;
                Hit.Add(c);
                HitTarget(p, c);
            }
        }

        /// <summary>Damage destructible world objects just ahead of the charging player.</summary>
        private static void HitWorldObjects(Player p)
        {
            Vector3 center = p.transform.position + _dir * 0.8f + Vector3.up;
            HitObjectsAround(p, center, HitRadius, _damagePercent, HitObjects, _hitBuildings, "Charge");
        }

        /// <summary>Damage every IDestructible whose collider is inside <paramref name="radius"/> of <paramref name="center"/>,
        /// skipping anything in <paramref name="skip"/> (so the same object is never hit twice).
        /// Skips building pieces when <paramref name="hitBuildings"/> is false.</summary>
        public static void HitObjectsAround(Player p, Vector3 center, float radius, float damagePercent,
            HashSet<IDestructible> skip, bool hitBuildings, string source)
        {
            // The mask is built on first use; 0 marks it as not yet computed.
            if (_objectMask == 0)
                _objectMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            int count = Physics.OverlapSphereNonAlloc(center, radius, Overlaps, _objectMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = Overlaps[i];
                if (col == null)
                    continue;
                IDestructible d = col.GetComponentInParent<IDestructible>();
                // Characters are left to HitEnemies; skip is the caller's set, so repeated queries
                // during one ability do not damage the same object twice.
                if (d == null || d is Character || skip.Contains(d))
                    continue;
                // Skip building pieces when the ability doesn't damage buildings
                if (d is WearNTear && !hitBuildings)
                    continue;
                // The object is marked before Damage, so one that throws is not tried again on
                // later ticks.
                skip.Add(d);
                // closest point on the collider, so damage vfx lands on the hit object's own surface
                Vector3 hitPoint = VisualFx.SafeClosestPoint(col, center);
                Vector3 away = hitPoint - p.transform.position;
                away.y = 0f;
                // Knockback points from the player to the hit point on the flat plane, or along
                // the player's forward when the two nearly coincide.
                away = away.sqrMagnitude > 0.01f ? away.normalized : p.transform.forward;
                HitData hit = BuildWeaponHit(p, damagePercent, away);
                hit.m_point = hitPoint;
                hit.m_hitCollider = col;
                // World objects get no push force; only the direction and point are used.
                hit.m_pushForce = 0f;
                try
                {
                    d.Damage(hit);
                }
                catch (Exception ex)
                {
                    if (Plugin.DebugLog.Value)
                        Plugin.Log.LogWarning(source + " object hit failed: " + ex.Message);
                    // A failed hit skips the effect and the log line for that object.
                    continue;
                }
                Fx.Play(hit.m_point, "vfx_clubhit");
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogInfo(source + " hit object " + (d as Component)?.name);
            }
        }

        private static HitData MakeHit(Player p)
        {
            return BuildWeaponHit(p, _damagePercent, _dir);
        }

        /// <summary>HitData built from the equipped weapon's actual damage + skill type, scaled by
        /// <paramref name="damagePercent"/> (100 = weapon damage unchanged), the direction applied for knockback.</summary>
        public static HitData BuildWeaponHit(Player p, float damagePercent, Vector3 dir)
        {
            // With no weapon the hit falls back to 10 blunt damage with the Unarmed skill.
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            HitData hit = new HitData();
            if (weapon != null)
            {
                hit.m_damage = weapon.GetDamage();
                hit.m_skill = weapon.m_shared.m_skillType;
                hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            }
            else
            {
                hit.m_damage.m_blunt = 10f;
                hit.m_skill = Skills.SkillType.Unarmed;
            }
            // Every damage type is scaled by damagePercent / 100, e.g. 150 gives 1.5 times weapon
            // damage.
            hit.m_damage.Modify(damagePercent / 100f);
            hit.m_dir = dir;
            hit.SetAttacker(p);
            // Status effects adjust the hit after the percentage scaling.
            p.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
            return hit;
        }

        private static void HitTarget(Player p, Character target)
        {
            HitData hit = MakeHit(p);
            hit.m_point = target.GetCenterPoint();
            // Charge hits push hard and stagger double; they can be blocked but not dodged.
            hit.m_pushForce = 60f;
            hit.m_staggerMultiplier = 2f;
            hit.m_blockable = true;
            hit.m_dodgeable = false;
            target.Damage(hit);
            // Bosses are staggered only when the ability allows it; everyone else always is.
            if (!target.IsBoss() || _staggerBosses)
                target.Stagger(_dir);
            Fx.Play(hit.m_point, "vfx_clubhit", "sfx_club_hit");
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo(string.Format("Charge hit {0} ({1:0}% weapon damage)", target.GetHoverName(), _damagePercent));
        }

        // keep friction from eating the horizontal push while charging
        [HarmonyPatch(typeof(Character), "UpdateBodyFriction")]
        private static class FrictionPatch
        {
            private static void Postfix(Character __instance)
            {
                // Only the local player's collider is changed, and only while a charge is active.
                if (!_active || __instance != Player.m_localPlayer)
                    return;
                Collider col = ColliderRef(__instance);
                if (col != null && col.material != null)
                {
                    col.material.staticFriction = 0f;
                    col.material.dynamicFriction = 0f;
                    col.material.frictionCombine = PhysicsMaterialCombine.Minimum;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static class UpdateWalkingPatch
        {
            /// <summary>
            /// Tick runs from walking updates, so it uses the dt that UpdateWalking receives.
            /// </summary>
            private static void Postfix(Character __instance, float dt)
            {
                if (!_active)
                    return;
                Player p = __instance as Player;
                if (p != null && p == Player.m_localPlayer)
                    Tick(p, dt);
            }
        }
    }

    /// <summary>White speed-line trails around a charging player, announced to other clients.</summary>
    internal static class SpeedLines
    {
        /// <summary>
        /// Trail root per player, for the local player and for remote players announced through
        /// Remote.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> Roots = new Dictionary<Player, GameObject>();
        private static Material _mat;
        /// <summary>
        /// Ten trail start points in the player's local space, in left/right mirrored pairs from
        /// knee to above head height.
        /// </summary>
        private static readonly Vector3[] Offsets =
        {
            new Vector3(-0.75f, 0.35f, 0.1f), new Vector3(0.75f, 0.35f, 0.1f),
            new Vector3(-0.95f, 0.95f, 0f),   new Vector3(0.95f, 0.95f, 0f),
            new Vector3(-0.7f, 1.55f, 0.2f),  new Vector3(0.7f, 1.55f, 0.2f),
            new Vector3(-0.35f, 2.05f, 0f),   new Vector3(0.35f, 2.05f, 0f),
            new Vector3(-1.2f, 1.25f, -0.2f), new Vector3(1.2f, 1.25f, -0.2f)
        };

        internal static Material GetMaterial()
        {
            if (_mat != null)
                return _mat;
            // Shaders are tried in order; if none is found no material is made and no trails are
            // drawn.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                            Shader.Find("Particles/Standard Unlit");
            if (shader == null)
                return null;
            _mat = new Material(shader) { name = "ZallaRex_SpeedLines" };
            return _mat;
        }

        public static void Start(Player p)
        {
            Make(p);
            Announce(p, true);
        }

        internal static void Remote(ZDOID id, bool on)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Player p = go != null ? go.GetComponent<Player>() : null;
            // The local player's trail is drawn by Start, so a package naming the local player is
            // ignored.
            if (p == null || p == Player.m_localPlayer)
                return; // our own trail is drawn locally
            if (on)
                Make(p);
            else
                StopFor(p);
        }

        private static void Announce(Player p, bool on)
        {
            // Only the local player announces; the package holds the number 47, the player's ZDOID
            // and the on/off flag.
            if (p == null || p != Player.m_localPlayer) return;
            var pkg = new ZPackage();
            pkg.Write(47);
            pkg.Write(p.GetZDOID());
            pkg.Write(on);
            PalVisuals.SendPackage(pkg);
        }

        private static void Make(Player p)
        {
            // Any existing trail for this player is stopped first, so Roots holds at most one root
            // per player.
            StopFor(p);
            Material mat = GetMaterial();
            if (mat == null || p == null)
                return;
            GameObject root = new GameObject("ZallaRex_ChargeSpeedLines");
            root.transform.SetParent(p.transform, false);
            Roots[p] = root;
            // The root is destroyed after 15 s even if no stop arrives.
            UnityEngine.Object.Destroy(root, 15f);
            Gradient grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.92f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.65f, 0f), new GradientAlphaKey(0f, 1f) });
            for (int i = 0; i < Offsets.Length; i++)
            {
                GameObject line = new GameObject("line" + i);
                line.transform.SetParent(root.transform, false);
                line.transform.localPosition = Offsets[i];
                TrailRenderer tr = line.AddComponent<TrailRenderer>();
                tr.sharedMaterial = mat;
                // Trail lifetimes cycle 0.16, 0.19, 0.22 s across lines, and even-index lines are
                // wider than odd ones.
                tr.time = 0.16f + 0.03f * (i % 3);
                tr.minVertexDistance = 0.15f;
                tr.widthMultiplier = i % 2 == 0 ? 0.05f : 0.035f;
                tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                tr.colorGradient = grad;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.alignment = LineAlignment.View;
                tr.numCapVertices = 2;
                // Clearing stops a trail from being drawn from a stale position on its first
                // frame.
                tr.Clear();
                tr.emitting = true;
            }
        }

        public static void Stop()
        {
            Player p = Player.m_localPlayer;
            // Other clients are told to stop only if the local player actually has a trail.
            if (p != null && Roots.ContainsKey(p))
                Announce(p, false);
            StopFor(p);
        }

        private static void StopFor(Player p)
        {
            if (p == null || !Roots.TryGetValue(p, out GameObject root))
                return;
            // The entry is removed before the null check, so roots already destroyed by the 15 s
            // timer still leave the dictionary.
            Roots.Remove(p);
            if (root == null)
                return;
            foreach (TrailRenderer tr in root.GetComponentsInChildren<TrailRenderer>())
                tr.emitting = false;
            UnityEngine.Object.Destroy(root, 0.35f);
        }
    }
}
