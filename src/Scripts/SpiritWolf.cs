/*
 * Changes a summon's hit in place before the game applies it, using values stored on the summon's
 * networked ZDO. Any exception is swallowed, so the hit still lands unchanged.
 */
using System; using HarmonyLib; using UnityEngine;
namespace ZallaRex;

// A summon's bite is set to the damage stored in its zallarex_summon_bite ZDO, counted as Summoning, and the summoner gains exp for what it deals.
[HarmonyPatch(typeof(Character), "Damage")]
static class SpiritWolfBitePatch
{
    [HarmonyPriority(Priority.High)]
    static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            if (hit == null || __instance == null) return;
            var atk = hit.GetAttacker();
            if (atk == null || !ZallarexSummons.IsSummon(atk)) return;
            var s = atk.GetComponent<ZNetView>();
            if (s == null || !s.IsValid()) return;
            float target = s.GetZDO().GetFloat("zallarex_summon_bite", 0f);
            if (target <= 0f) return;
            float current = hit.m_damage.GetTotalDamage();
            // Scaling every damage type by target over current keeps their proportions and makes
            // the total equal the stored bite. For example, 10 slash and 10 fire with a bite of 30
            // become 15 and 15. A hit with zero damage is left as it is.
            if (current > 0f) hit.m_damage.Modify(target / current);
            if (MagicSchools.Summoning != default) hit.m_skill = MagicSchools.Summoning;
            // Exp only comes from hits on living, untamed non-players.
            if (__instance is not Player && !__instance.IsTamed() && !__instance.IsDead())
            {
                var owner = Player.GetPlayer(s.GetZDO().GetLong("zallarex_summoner", 0));
                if (owner != null) GatheringSkills.GrantExp(owner, MagicSchools.Summoning, WeaponSkills.DamageExp(WeaponSkills.Dealt(__instance, hit)));
            }
        }
        catch { }
    }
}
