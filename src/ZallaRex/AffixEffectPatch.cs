using System;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Incoming-damage hook for the elite affixes: state is taken before the hit lands
    // and resolved after it.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class AffixIncomingPatch
    {
        /// <summary>
        /// Low priority runs this prefix after normal-priority prefixes, so state is read from the
        /// hit as they left it.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData __1, out Affixes.HitState __state)
        {
            // Set first so the postfix always gets a state, even when OnIncoming throws.
            __state = default;
            try { __state = Affixes.OnIncoming(__instance, __1); }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Elite hit: " + ex.Message); }
        }

        private static void Postfix(Character __instance, Affixes.HitState __state)
        {
            try { Affixes.AfterIncoming(__instance, __state); }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Elite hit: " + ex.Message); }
        }
    }

    // Lets the affixes react the moment a character dies.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class AffixDeathPatch
    {
        /// <summary>
        /// As a prefix it runs before the game's own death handling.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try { Affixes.OnDeath(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("Elite death: " + ex.Message); }
        }
    }

    // Cursed Healing: healing received while cursed is reduced by the configured share.
    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    internal static class AffixCursedPatch
    {
        private static void Prefix(Character __instance, ref float __0)
        {
            try
            {
                // Zero or negative heals pass through untouched, and so does every heal while the
                // elite system is inactive.
                if (__0 <= 0f || !Affixes.Active) return;
                var sem = __instance.GetSEMan();
                if (sem != null && sem.HaveStatusEffect(SE_ZallaRex_Cursed.Hash))
                    __0 = __0 * Mathf.Clamp01(1f - Affixes.CursedHeal.Value / 100f);
            }
            catch { }
        }
    }

    // Sundered Defense: the armor read (GetBodyArmor — what the damage math consumes) is
    // scaled down by the armor share the debuff strips.
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    internal static class AffixSunderPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                var e = __instance.GetSEMan()?.GetStatusEffect(SE_ZallaRex_Sundered.Hash) as SE_ZallaRex_Sundered;
                if (e == null) return;
                // ArmorLost is already in 0..1, so armor only shrinks and never goes negative. At
                // 0.3, an armor of 100 becomes 70.
                __result = __result * (1f - e.ArmorLost);
            }
            catch { }
        }
    }
}
