/*
 * Runs a targeted leap. While the key is held, a range ring and a landing marker follow a ray cast
 * from the eye along the look direction. On release, the cast is either cancelled through its
 * deferred ticket, or the cooldown starts, LeapController begins the flight and the ticket is
 * committed. LeapController keeps the flight in static fields. A Harmony postfix on
 * Character.UpdateWalking steers the local player's rigidbody along the arc each step, another
 * zeroes fall damage during the flight and a short grace period after it, and the end of the arc
 * triggers the area slam.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ZallaRex.Warrior;

/// Hold, aim, release. Flies to where you're looking and slams down with a shockwave.
[UsedImplicitly]
public sealed class Warrior_Leap : WarriorSkill
{
    public const string InternalName = "Warrior_Leap";
    private readonly BepInEx.Configuration.ConfigEntry<float> _minDamage, _maxDamage, _pushForce;
    private readonly BepInEx.Configuration.ConfigEntry<bool> _staggerBosses, _hitObjects, _hitBuildings;
    /// <summary>
    /// Layers the aiming ray can stop on; colliders on any other layer are passed through.
    /// </summary>
    private static readonly int AimMask = LayerMask.GetMask("terrain", "Default", "piece", "piece_nonsolid", "static_solid");

    public Warrior_Leap()
        : base("Warrior_Leap", "Leap", "Hold to aim, release to leap to the marked spot and crash down, hitting every enemy around where you land. Damage is based on your weapon; enemies are knocked back and staggered. Right-click while aiming to cancel.")
    {
        _definition.MinLvlValue = Cfg("MIN Lvl Max Leap Distance (m)", 24f, "Maximum leap distance in meters (Min Lvl)");
        _definition.MaxLvlValue = Cfg("MAX Lvl Max Leap Distance (m)", 50f, "Maximum leap distance in meters (Max Lvl)");
        _minDamage = Cfg("MIN Lvl Landing Damage (Percentage)", 100f, "Landing damage as % of your weapon's damage (Min Lvl)");
        _maxDamage = Cfg("MAX Lvl Landing Damage (Percentage)", 180f, "Landing damage as % of your weapon's damage (Max Lvl)");
        _definition.MinLvlAoE = Cfg("MIN Lvl Landing Radius (m)", 3, "Landing radius in meters (Min Lvl)");
        _definition.MaxLvlAoE = Cfg("MAX Lvl Landing Radius (m)", 5, "Landing radius in meters (Max Lvl)");
        _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Usage", 60f, "Stamina cost (Min Lvl)");
        _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Usage", 40f, "Stamina cost (Max Lvl)");
        _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown (s)", 24f, "Cooldown in seconds (Min Lvl)");
        _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown (s)", 12f, "Cooldown in seconds (Max Lvl)");
        _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
        _definition.RequiredLevel = Cfg("Required Level To Learn", 15, "Required Level");
        _staggerBosses = Cfg("Stagger Bosses", false, "Whether the landing can stagger bosses (they still take damage).");
        _pushForce = Cfg("Knockback Force", 70f, "How hard enemies are knocked away from where you land.");
        _hitObjects = Cfg("Hit Objects", true, "The landing also hits trees, logs, rocks, ore and bushes around you (uses your weapon's chop/pickaxe damage and tool tier).");
        _hitBuildings = Cfg("Hit Buildings", false, "The landing also damages built pieces (walls, doors, etc). Off so you don't wreck your base.");
        _definition.AnimationTime = 0f;
    }

    /// <summary>
    /// Gives landing damage as a percent of weapon damage. It interpolates linearly from the min to
    /// the max setting over levels 1 to MaxLevel, then raises the result by the talent bonus; a
    /// negative level means the current Level. Example with the defaults, MaxLevel 10, level 5 and
    /// no talent bonus: (5 - 1) / 9 ≈ 0.44, so 100 + 80 × 0.44 ≈ 135.6%.
    /// </summary>
    private float DamageAt(int level)
    {
        var max = Mathf.Max(2, _definition.MaxLevel.Value);
        if (level < 0) level = Level;
        return Mathf.Lerp(_minDamage.Value, _maxDamage.Value, Mathf.InverseLerp(1f, max, level)) * (1f + Talents.SkillPct(Key, "damage"));
    }

    public override void Execute(Func<bool> stopCondition)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Execute returns at once; the aim loop runs as a coroutine on the plugin instance and
        // holds a deferred cast ticket that it later commits or cancels.
        Plugin.Instance.StartCoroutine(Aim(p, stopCondition, Caster.Defer()));
    }

    /// <summary>
    /// Runs once per frame while the key is held, then decides on release. Every exit either
    /// cancels the ticket, stops on an already closed ticket, or starts the cooldown, begins the
    /// flight and commits the ticket, in that order.
    /// </summary>
    private IEnumerator Aim(Player p, Func<bool> held, CastTicket ticket)
    {
        var maxDistance = ZallarexUtils.CalculateSkillValue(this);
        var cancel = false;
        var target = Vector3.zero;
        var haveTarget = false;

        var rangeGo = AimVisuals.RangeCircle(p.transform.position, maxDistance);
        var markerGo = AimVisuals.Marker(new Color(1f, .55f, .25f), out var markerMat, 2.2f);
        markerGo.SetActive(false);

        while (held() && p != null && !p.IsDead())
        {
            if (ZInput.GetMouseButtonDown(1)) { cancel = true; break; }
            if (rangeGo != null) rangeGo.transform.position = p.transform.position;
            // The ray reaches 10 m past the maximum range so a point just out of reach still gets
            // a red marker instead of none.
            haveTarget = Physics.Raycast(ZallarexUtils.GetPerfectEyePosition(), p.GetLookDir(),
                out var hit, maxDistance + 10f, AimMask) && hit.collider != null;
            if (haveTarget)
            {
                target = hit.point;
                if (markerGo != null)
                {
                    markerGo.SetActive(true); AimVisuals.Place(markerGo, target, hit.normal);
                    // Range is measured on the horizontal plane only, so a high ledge counts by
                    // its flat distance.
                    var inRange = Utils.DistanceXZ(target, p.transform.position) <= maxDistance;
                    Paladin.PalVisuals.SetColor(markerMat, inRange ? new Color(1f, .55f, .25f) : new Color(1f, .15f, .1f));
                }
            }
            else if (markerGo != null) markerGo.SetActive(false);
            yield return null;
        }

        if (rangeGo != null) UnityEngine.Object.Destroy(rangeGo);
        if (markerGo != null) UnityEngine.Object.Destroy(markerGo);
        if (p == null || p.IsDead()) { ticket?.Cancel(); yield break; }

        // Uses the last frame's hit point, rechecked against the player's current position, since
        // they may have moved while aiming.
        var ok = haveTarget && Utils.DistanceXZ(target, p.transform.position) <= maxDistance;
        if (cancel || !ok || !p.IsOnGround())
        {
            ticket?.Cancel();
            // A right-click cancel shows nothing; otherwise the message names the failing
            // condition, and being airborne takes precedence over range.
            if (!cancel) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                !p.IsOnGround() ? "<color=#ff9a6a>Must be on the ground</color>" : "<color=#ff9a6a>Too far</color>");
            yield break;
        }
        if (ticket != null && ticket.Closed) yield break;

        // DamageAt(-1) resolves to the current level; damage, radius and knockback are captured
        // now and stay fixed for the whole flight.
        StartCooldown(ZallarexUtils.CalculateSkillCooldown(this));
        LeapController.Begin(p, target, DamageAt(-1), ZallarexUtils.CalculateSkillAoe(this), _pushForce.Value, _staggerBosses.Value, _hitObjects.Value, _hitBuildings.Value);
        ticket?.Commit();
    }

    public override bool CanExecute()
    {
        var p = Player.m_localPlayer;
        if (p == null || ZallarexUtils.InWater() || !p.IsOnGround()) return false;
        return !LeapController.Active && !ChargeController.Active && !WhirlwindController.Active && !EarthquakeController.Active;
    }
    public override string GetSpecialTags() => "<color=red>Targeted, Movement, Area Damage, Knockback, Stagger</color>";
    public override CostType _costType => CostType.Stamina;

    public override string BuildDescription()
    {
        var sbVal = new StringBuilder();
        var sbWeapon = new StringBuilder();
        sbVal.AppendLine(Localization.instance.Localize(Description));
        sbVal.AppendLine();
        AppendStat(sbVal, sbWeapon, "Leap Distance", l => ZallarexUtils.CalculateSkillValue(this, l), "m");
        AppendStat(sbVal, sbWeapon, "Landing Damage", l => DamageAt(l), "%");
        AppendWeaponCalc(sbVal, DamageAt(CurrentLevel), "On Landing");
        AppendStat(sbVal, sbWeapon, "Landing Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
        AppendStat(sbVal, sbWeapon, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
        AppendStat(sbVal, sbWeapon, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l), "");
        return FinishDescription(sbVal, sbWeapon);
    }
}

/// Parabolic flight with a slam at the end: the character's velocity is driven along
/// the arc every UpdateWalking, lands on contact or at the end.
internal static class LeapController
{
    private static bool _active;
    private static Vector3 _start, _end;
    /// <summary>
    /// _t is elapsed flight time in seconds, _duration its total length and _apex the world height
    /// at which the arc peaks.
    /// </summary>
    private static float _duration, _t, _apex, _damagePercent, _radius, _push;
    private static float _graceUntil;
    private static bool _staggerBosses, _slamAnimPlayed, _hitObjects, _hitBuildings;
    private static string _slamAnim;
    public static bool Active => _active;

    /// <summary>
    /// Copies every parameter into the static state, so settings changed mid-flight have no effect,
    /// and a second call would overwrite a flight in progress.
    /// </summary>
    public static void Begin(Player p, Vector3 target, float damagePercent, float radius, float push, bool staggerBosses, bool hitObjects, bool hitBuildings)
    {
        _hitObjects = hitObjects; _hitBuildings = hitBuildings;
        _start = p.transform.position;
        _end = target;
        var dist = Utils.DistanceXZ(_start, _end);
        // Flight time grows with distance: 24 m gives 0.35 + 24 / 35 ≈ 1.04 s, 50 m would give
        // 1.78 s and is clamped to 1.6 s, and hops under 3.5 m take 0.45 s.
        _duration = Mathf.Clamp(.35f + dist / 35f, .45f, 1.6f);
        // The peak sits above the higher end by 1.5 m plus 15% of the distance, capped at 6 m: at
        // 24 m that is 1.5 + 3.6 = 5.1 m, at 50 m 1.5 + 6 = 7.5 m.
        _apex = Mathf.Max(_start.y, _end.y) + 1.5f + Mathf.Min(dist * .15f, 6f);
        _t = 0f;
        _damagePercent = damagePercent;
        _radius = radius;
        _push = push;
        _staggerBosses = staggerBosses;
        _slamAnimPlayed = false;
        _slamAnim = FindSlamAnimation();
        var look = _end - _start; look.y = 0f;
        if (look.sqrMagnitude > .01f) p.transform.rotation = Quaternion.LookRotation(look.normalized);
        // The upward impulse lifts the player off the ground; Tick ignores ground contact until
        // 60% of the flight, so the take-off cannot end the leap.
        p.ForceJump(Vector3.up * 8f);
        SpeedLines.Start(p);
        _active = true;
    }

    /// <summary>
    /// Returns the attack animation of the first listed sledge prefab that has one, which Tick
    /// fires as an animator trigger whatever weapon is held. Returns null when the object database
    /// is missing or neither prefab has an animation.
    /// </summary>
    private static string FindSlamAnimation()
    {
        foreach (var name in new[] { "SledgeIron", "SledgeStagbreaker" })
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var attack = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
            if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
                return attack.m_attackChainLevels > 1 ? attack.m_attackAnimation + "0" : attack.m_attackAnimation;
        }
        return null;
    }

    private static Vector3 PositionAt(float u)
    {
        var flat = Vector3.Lerp(_start, _end, u);
        var control = 2f * _apex - .5f * (_start.y + _end.y);   // quadratic Bezier control that puts the curve at the apex at u=.5
        var inv = 1f - u;
        // Example: start height 0, end height 2 and apex 6.5 give control 13 - 1 = 12, and at u =
        // 0.5 the height is 0.25 × 0 + 0.5 × 12 + 0.25 × 2 = 6.5.
        flat.y = inv * inv * _start.y + 2f * inv * u * control + u * u * _end.y;
        return flat;
    }

    /// <summary>
    /// Harmony field references into Character's private rigidbody, max air altitude and animation
    /// sync fields, used by Tick and End.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> MaxAirRef =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef =
        AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    private static class FlyPatch
    {
        private static void Postfix(Character __instance, float dt)
        {
            if (!_active || __instance is not Player p || p != Player.m_localPlayer) return;
            Tick(p, dt);
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
    private static class FallDamagePatch
    {
        private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacter =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static void Postfix(SEMan __instance, ref float damage)
        {
            // Fall damage is cleared only for the local player, during flight and until the grace
            // time set in End.
            if (SEManCharacter.Invoke(__instance) != Player.m_localPlayer) return;
            if (_active || Time.time < _graceUntil) damage = 0f;
        }
    }

    internal static void Reset() { _active = false; _graceUntil = 0f; }

    /// <summary>
    /// Called once per walking update. Moves the body toward the arc one step ahead, fires the slam
    /// animation once past 55%, and ends with a slam at the arc's end or on landing.
    /// </summary>
    private static void Tick(Player p, float dt)
    {
        var body = BodyRef.Invoke(p);
        if (body == null || p.IsDead()) { End(p, false); return; }
        _t += dt;
        var u = Mathf.Clamp01(_t / _duration);
        // Targets the position at the next step rather than the current one, so the velocity below
        // covers the gap to it within one dt.
        var target = PositionAt(Mathf.Clamp01((_t + dt) / _duration));
        // Velocity is displacement over dt, replacing whatever the walking update set; dt is
        // floored at 1 ms to avoid dividing by zero.
        body.linearVelocity = (target - p.transform.position) / Mathf.Max(dt, .001f);
        MaxAirRef.Invoke(p) = p.transform.position.y;   // no fall damage

        if (!_slamAnimPlayed && u >= .55f)   // arc over the crest and slam on the way down
        {
            _slamAnimPlayed = true;
            if (!string.IsNullOrEmpty(_slamAnim)) ZanimRef.Invoke(p)?.SetTrigger(_slamAnim);
        }

        // Ground contact counts only after 60% of the flight, past the crest, so the ground at
        // take-off cannot end it early.
        var landed = u > .6f && p.IsOnGround();
        if (u >= 1f || landed) End(p, true);
    }

    /// <summary>
    /// Also reached from Tick with slam false when the body is missing or the player dies. Clearing
    /// _active stops further ticks, and fall damage stays zero for 0.75 s after the end.
    /// </summary>
    private static void End(Player p, bool slam)
    {
        _active = false;
        _graceUntil = Time.time + .75f;
        SpeedLines.Stop();
        var body = BodyRef.Invoke(p);
        if (body != null) body.linearVelocity = new Vector3(0f, Mathf.Min(0f, body.linearVelocity.y), 0f);
        MaxAirRef.Invoke(p) = p.transform.position.y;
        if (slam) Slam(p);
    }

    private static readonly HashSet<IDestructible> LandObjects = new();

    /// <summary>
    /// Hits each living enemy of the player within 3 m vertically and within the landing radius
    /// plus that enemy's own radius on the flat. Example: with radius 4, an enemy of radius 0.5
    /// standing 4.3 m away and 1 m lower is hit; at 4.6 m away it is not. Knockback points outward
    /// from the centre, or along the player's facing for an enemy at the centre.
    /// </summary>
    private static void Slam(Player p)
    {
        var center = p.transform.position;
        var hits = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
            var diff = c.transform.position - center;
            if (Mathf.Abs(diff.y) > 3f) continue;
            diff.y = 0f;
            if (diff.magnitude > _radius + c.GetRadius()) continue;
            var dir = diff.sqrMagnitude > .01f ? diff.normalized : p.transform.forward;
            var h = ChargeController.BuildWeaponHit(p, _damagePercent, dir);
            h.m_point = c.GetCenterPoint();
            h.m_pushForce = _push;
            h.m_staggerMultiplier = 2f;
            h.m_blockable = true;
            h.m_dodgeable = true;
            c.Damage(h);
            if (!c.IsBoss() || _staggerBosses) c.Stagger(dir);
            hits++;
        }
        // Objects are searched around a point 1 m above the landing spot, using the same radius
        // and damage percent.
        if (_hitObjects) { LandObjects.Clear(); ChargeController.HitObjectsAround(p, center + Vector3.up, _radius, _damagePercent, LandObjects, _hitBuildings, "Leap"); }
        Fx.PlayFirst(center, "vfx_sledge_iron_hit", "vfx_sledge_hit", "fx_troll_groundslam", "vfx_troll_groundslam", "vfx_clubhit");
        Fx.PlayFirst(center, "sfx_sledge_iron_hit", "sfx_sledge_hit", "sfx_troll_groundslam", "sfx_club_hit");
        GameCamera.instance?.AddShake(center, 15f, .7f, false);
        if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Leap landed, hit {hits} enemies ({_damagePercent:0}% weapon damage)");
    }
}
