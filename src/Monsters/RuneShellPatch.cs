using HarmonyLib;

namespace ZallaRex;

/// <summary>
/// Prefix on the damage RPC. __1 is its second argument, the HitData.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class RuneShellPatch
{
    // Runs first, so a hit met by the shell reads as what is left.
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData __1)
    {
        // Each step has its own try, so one failure does not skip the others.
        try { DvergrFx.Magic(__instance, __1); } catch { }
        try
        {
            WarlockWardFx.Magic(__instance, __1);
        }
        catch { }
        try { HeatFx.Before(__instance, __1); } catch { }
        try { WinterCoatFx.Before(__instance, __1); } catch { }
    }
}
