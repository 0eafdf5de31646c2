using UnityEngine;

namespace ZallaRex.Paladin;

/// <summary>
/// Holy Wake - a glowing wedge rolls out ahead of the Paladin and deals holy damage, plus a
/// share of the weapon's damage, to everything in it. Undead are stunned, others staggered.
/// </summary>
internal static class PalWake
{
    /// <summary>Each side of straight ahead; 100° across.</summary>
    internal const float Angle = 50f;
    /// <summary>How long the lingering ground tick lasts over the cone.</summary>
    internal const float GroundSeconds = 6f;

    /// <summary>
    /// Only one ground area exists; a new cast replaces the previous one.
    /// </summary>
    private static Vector3 _gOrigin, _gDir;
    private static float _gRange, _gHeight, _gTick, _gEnds, _gNext;

    private static bool InCone(Vector3 origin, Vector3 fwd, float range, float height, Character e)
    {
        var d = e.transform.position - origin;
        float dy = d.y;
        d.y = 0f;
        float dist = d.magnitude;
        // Vertical window: up to 3 units below the origin and up to height above.
        if (dist > range || dy < -3f || dy > height) return false;
        // Within 1 unit counts at any angle, which also covers a near-zero flat offset whose angle
        // means nothing.
        return dist <= 1f || Vector3.Angle(fwd, d) <= Angle;      // on top of you counts
    }

    internal static void Tick()
    {
        if (_gEnds <= 0f) return;
        if (Pal.Me == null || Time.time > _gEnds) { _gEnds = 0f; return; }
        if (Time.time < _gNext) return;
        // Advancing by exactly one second keeps ticks on whole seconds from the cast; after a
        // stall, missed ticks run on consecutive frames.
        _gNext++;
        foreach (var e in PalCombat.EnemiesInRange(_gOrigin, _gRange + _gHeight))
            if (e != null && !e.IsDead() && InCone(_gOrigin, _gDir, _gRange, _gHeight, e))
                PalCombat.HolyDamage(e, _gTick, _gOrigin, 0f, 0f, false, null);
    }

    /// <summary>Stops the lingering ground tick.</summary>
    internal static void Reset() => _gEnds = 0f;

    internal static CastResult Cast(Player me, int rank)
    {
        var s = PalSkills.HolyWake;
        float range = Mathf.Max(2f, s.Get("range", rank));
        float height = Mathf.Max(1f, s.Get("height", rank));
        var aim = PalCombat.CrosshairRay();
        var fwd = aim.direction;
        fwd.y = 0f;
        // Aiming straight up or down leaves almost no flat direction, so the facing is used
        // instead.
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : me.transform.forward;
        me.transform.rotation = Quaternion.LookRotation(fwd);
        PalHammer.PlaySwing(me, "SwordSilver", "SwordIron", "SwordBronze");

        var origin = me.transform.position;
        // E.g. damage 30, weapon damage 50 at 40%, spell power 10 gives 60.
        float dmg = s.Get("damage", rank) + PalHammer.WeaponDamage(me) * s.Get("weapon", rank) / 100f
                    + PalCombat.SpellPowerFor(s.Id);
        float stun = s.Get("stun", rank);

        PalVisuals.HolyWake(origin, fwd, range);
        SpellSounds.Play("pal_judgment", origin + fwd * 3f + Vector3.up, 0.9f, 1.3f, 45f);

        int hit = 0;
        // The range + height radius only gathers candidates; InCone does the real filtering.
        foreach (var e in PalCombat.EnemiesInRange(origin, range + height))
        {
            if (e == null || e.IsDead() || !InCone(origin, fwd, range, height, e)) continue;
            var d = e.transform.position - origin;
            d.y = 0f;
            float dist = d.magnitude;
            // Counted at cast time, so conviction is gained even if a target dies before its
            // delayed hit.
            hit++;

            // The wake arrives from the near side first: the wedge reads as it spreads.
            var target = e;
            // Delay grows with distance: at dist 5 and range 10 it is 0.225 s; 0.45 s at the far
            // edge.
            PalActives.After(Mathf.Clamp01(dist / range) * 0.45f, () =>
            {
                if (target == null || target.IsDead()) return;
                PalCombat.HolyDamage(target, dmg, origin, 20f, 1.5f, true, null);
                var dir = target.transform.position - origin;
                dir.y = 0f;
                if (PalCombat.IsUndead(target))
                {
                    // Undead are stunned on the spot; bosses may be spared the stun.
                    if (!target.IsBoss() || !PalConfig.StaggerBossesInsteadOfStun.Value)
                        target.GetSEMan().AddStatusEffect(SE_PAL_Stun.Hash, true, 0, stun);
                    else target.Stagger(dir.sqrMagnitude > 0.01f ? dir.normalized : fwd);
                }
                else if (!target.IsBoss()) target.Stagger(dir.sqrMagnitude > 0.01f ? dir.normalized : fwd);
            });
        }

        // The ground keeps the lesson: a brief burning tick over the cone, where it fell.
        float burn = Talents.Stat("wakeground");
        if (burn > 0f)
        {
            _gOrigin = origin; _gDir = fwd; _gRange = range; _gHeight = height;
            // E.g. dmg 60 with wakeground 25 gives 15 per tick.
            _gTick = dmg * burn / 100f;
            _gEnds = Time.time + GroundSeconds;
            _gNext = Time.time + 1f;                 // one second after the blow lands
            PalVisuals.HolyGround(origin, fwd, range, GroundSeconds);
        }

        // Enemies it catches feed conviction.
        int gain = Mathf.Min(hit, Mathf.RoundToInt(Talents.Stat("wakeconviction")));
        if (gain > 0) PalActives.After(0.2f, () => PalConviction.Gain(gain));

        return CastResult.Done;
    }
}
