/*
 * Harmony patches that record character hits while PersonalLoot.On is set and make any drop that
 * PersonalLoot.HiddenHere reports unusable here: pickup is refused, ownership requests and
 * interaction are skipped, and the hover name is blanked. Each patch swallows exceptions, so on
 * failure prefixes let the original run and postfixes keep its result.
 */
using HarmonyLib;

namespace ZallaRex
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PersonalLootHitPatch
    {
        /// <summary>
        /// Harmony binds __1 by position to the original's second argument; a void prefix never
        /// blocks RPC_Damage.
        /// </summary>
        private static void Prefix(Character __instance, HitData __1)
        {
            try
            {
                if (PersonalLoot.On)
                {
                    PersonalLoot.NoteHit(__instance, __1);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
    internal static class PersonalLootPickupPatch
    {
        private static void Postfix(ItemDrop __instance, ref bool __result)
        {
            try
            {
                // Only a true result is overridden, so a drop already refused stays refused.
                if (__result && PersonalLoot.HiddenHere(__instance))
                {
                    __result = false;
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.RequestOwn))]
    internal static class PersonalLootRequestOwnPatch
    {
        private static bool Prefix(ItemDrop __instance)
        {
            try
            {
                // Returning false skips the original RequestOwn.
                return !PersonalLoot.HiddenHere(__instance);
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Interact))]
    internal static class PersonalLootInteractPatch
    {
        private static bool Prefix(ItemDrop __instance, ref bool __result)
        {
            try
            {
                if (PersonalLoot.HiddenHere(__instance))
                {
                    __result = false;
                    // Skipping Interact leaves the false set above as its result.
                    return false;
                }
                return true;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "GetHoverName")]
    internal static class PersonalLootHoverNamePatch
    {
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            try
            {
                if (PersonalLoot.HiddenHere(__instance))
                {
                    __result = "";
                }
            }
            catch
            {
            }
        }
    }
}
