using HarmonyLib;

namespace ZallaRex
{
    [HarmonyPatch(typeof(SEMan), "OnDamaged")]
    internal static class DamageReductionPatch
    {
        // The reduction is applied to this victim's hit before the vanilla
        // pass, so every later multiplier scales the reduced damage.
        private static void Prefix(SEMan __instance, HitData hit)
        {
            // The flag is cleared first, so any early return or exception leaves it false.
            Balance.ReductionHandled = false;
            try
            {
                if (__instance == null || hit == null) return;

                float keep = Balance.ReductionFactor(__instance);
                Balance.LastReductionKeep = keep;
                // A factor of 1 would change nothing, so it is skipped.
                if (!UnityEngine.Mathf.Approximately(keep, 1f))
                    hit.ApplyModifier(keep);

                // The flag is set only once the reduction step has fully run.
                Balance.ReductionHandled = true;
            }
            catch { }
        }

        private static void Finalizer()
        {
            // A finalizer runs even when the original throws, so the flag never carries over to
            // the next hit.
            Balance.ReductionHandled = false;
        }
    }
}
