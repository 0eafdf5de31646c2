/*
 * Harmony postfix on Player.GetTotalFoodValue that, for the local player only, multiplies its
 * three food totals by one plus PalBlessings.VitalityBonus, so 0.2 gives 1.2 times each; it runs
 * after other patches, and exceptions are swallowed.
 */
using HarmonyLib;
using ZallaRex.Mage;

namespace ZallaRex.Paladin
{
    /// <summary>"More healing from food" — scale the food totals up.</summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class VitalityFoodPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref float __0, ref float __1, ref float __2)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                float bonus = PalBlessings.VitalityBonus();
                if (bonus <= 0) return;
                __0 *= 1 + bonus;
                __1 *= 1 + bonus;
                __2 *= 1 + bonus;
            }
            catch { }
        }
    }
}
