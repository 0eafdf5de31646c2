namespace ZallaRex;

/// <summary>
/// Tells direct hits apart from damage over time, whether from the game's own ticks
/// or from the mod's ticks and procs.
/// </summary>
internal static class HitKinds
{
    internal static bool IsValheimTick(HitData hit)
    {
        return hit != null && IsValheimTick(hit.m_hitType);
    }

    internal static bool IsValheimTick(HitData.HitType t)
    {
        return t == HitData.HitType.Burning
            || t == HitData.HitType.Freezing
            || t == HitData.HitType.Poisoned
            || t == HitData.HitType.Smoke;
    }

    internal static bool ZallarexTickOrProc
    {
        // True while the mod's own damage over time, bleed or proc is being dealt, so hits made
        // inside those calls are not direct.
        get { return Paladin.PalCombat.DealingDot || Warrior.BleedController.DealingBleed || SkillEffects.InProc; }
    }

    internal static bool IsDirectHit(HitData hit)
    {
        // A null hit is never direct.
        return hit != null && !IsValheimTick(hit.m_hitType) && !ZallarexTickOrProc;
    }
}
