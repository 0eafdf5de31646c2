/*
 * After each Fermenter wakes, hands it to ProfessionBonuses.RegisterFermenter, ignoring any
 * exception that registration throws.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZallaRex
{
    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class FermenterRpcPatch
    {
        private static void Postfix(Fermenter __instance)
        {
            try { ProfessionBonuses.RegisterFermenter(__instance); } catch { }
        }
    }
}
