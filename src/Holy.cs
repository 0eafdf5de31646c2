using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

/// <summary>
/// Holy damage. Scales by the target's Holy modifier, and carries a projectile's raw damage
/// to the moment it hits so that share can be rescaled there.
/// </summary>
internal static class Holy
{
    /// <summary>
    /// Raw damage of the marked arrow now hitting. Set by ArrowHitting, cleared by ArrowDone or by
    /// the first hit that uses it.
    /// </summary>
    private static float _landing;

    internal static float Multiplier(Character target)
    {
        if (target == null) return 1f;
        // Any failure falls back to the neutral multiplier of 1.
        try { return MonsterInfo.Multiplier(MonsterInfo.ModifierOf(target, DmgType.Holy)); }
        catch { return 1f; }
    }

    /// <summary>One rule for what a hit of a given size comes to, so a raw number and
    /// the figure a character sheet shows can never come from two different sums.</summary>
    internal static float Scaled(Character target, float amount)
    {
        // Zero or negative amounts give 0 whatever the modifier.
        return amount <= 0f ? 0f : amount * Multiplier(target);
    }

    /// <summary>
    /// The raw damage a projectile carried when it was marked. Held beside the projectile
    /// rather than written over its damage, and read back just before it hits.
    /// </summary>
    private sealed class Mark { public float Raw; }

    /// <summary>
    /// Weak keys let an entry go once its projectile is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Projectile, Mark> Arrows = new ConditionalWeakTable<Projectile, Mark>();

    internal static void MarkArrow(Projectile p)
    {
        if (p == null || p.m_damage.m_damage <= 0f) return;
        // Add throws on a key already present, so an earlier mark is removed and replaced.
        Arrows.Remove(p);
        Arrows.Add(p, new Mark { Raw = p.m_damage.m_damage });
    }

    internal static void ArrowHitting(Projectile p) { _landing = p != null && Arrows.TryGetValue(p, out var m) ? m.Raw : 0f; }
    internal static void ArrowDone()                { _landing = 0f; }

    internal static void OnArrowHit(Character target, HitData hit)
    {
        float raw = _landing;
        if (raw <= 0f || target == null || hit == null || !hit.m_ranged) return;
        // Cleared here so one mark rescales only one hit.
        _landing = 0f;
        // Only the part of the damage that came from the marked raw amount is rescaled.
        float a = Mathf.Min(raw, hit.m_damage.m_damage);
        if (a > 0f)
            hit.m_damage.m_damage = Mathf.Max(0f, hit.m_damage.m_damage + a * (Multiplier(target) - 1f));
    }
}
