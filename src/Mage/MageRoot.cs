using System;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Mage;

// Rooted: a debuff that pins a creature in place by stopping its movement
// after every AI update.
internal static class MageRoot
{
    /// <summary>
    /// 0 means not registered; Apply, IsRooted and JustRooted all bail out on it.
    /// </summary>
    internal static int Hash;
    [ThreadStatic] internal static bool NoChill;

    internal static void Register()
    {
        Hash = SkillEffects.Debuff("rooted", "Rooted", "dmg_frost");
    }

    internal static void Apply(Character c, float seconds)
    {
        if (c == null || c.IsDead() || seconds <= 0f || Hash == 0) return;
        SkillEffects.Debuff(c, Hash, seconds);
    }

    internal static bool IsRooted(Character c)
    {
        try { return Hash != 0 && c != null && c.GetSEMan().HaveStatusEffect(Hash); } catch { return false; }
    }

    // true while the root was applied less than 0.5s ago
    internal static bool JustRooted(Character c)
    {
        try
        {
            if (Hash == 0 || c == null) return false;
            var se = c.GetSEMan().GetStatusEffect(Hash);
            // Elapsed time = ttl - remaining. Example: ttl 3, remaining 2.7 gives 0.3 elapsed, so
            // true.
            return se != null && (se.m_ttl - se.GetRemaningTime()) < 0.5f;
        }
        catch { return false; }
    }
}

// skip frost damage on a creature whose root was just applied
[HarmonyPatch(typeof(Character), "AddFrostDamage")]
internal static class MageRootNoChillPatch
{
    private static bool Prefix(Character __instance)
    {
        // Returning false skips the original. On error the original runs.
        try { return !MageRoot.JustRooted(__instance); }
        catch { return true; }
    }
}

// while rooted, stop the creature's movement after every AI update
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class MageRootPatch
{
    /// <summary>
    /// Resolved once. A missing method is skipped by the ?. invoke.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, Character> AICharacter =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    private static readonly System.Reflection.MethodInfo StopMoving =
        AccessTools.Method(typeof(BaseAI), "StopMoving");
    private static readonly System.Reflection.MethodInfo SetMoveDir =
        AccessTools.Method(typeof(Character), "SetMoveDir");

    private static void Postfix(MonsterAI __instance)
    {
        try
        {
            var c = AICharacter(__instance);
            if (!MageRoot.IsRooted(c)) return;
            // Runs after UpdateAI, so it overrides any movement set this update.
            StopMoving?.Invoke(__instance, null);
            SetMoveDir?.Invoke(c, new object[] { Vector3.zero });
        }
        catch { }
    }
}
