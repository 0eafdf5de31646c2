using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Scales the absorb pool of a shield status effect with MonsterHeals.Scale for the character
    // it is on, once SE_Shield.SetLevel has run.
    [HarmonyPatch(typeof(SE_Shield), "SetLevel")]
    internal static class MonsterBarrierPatch
    {
        private static readonly AccessTools.FieldRef<SE_Shield, float> Total =
            AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");

        private static readonly AccessTools.FieldRef<StatusEffect, Character> Owner =
            AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");

        /// <summary>
        /// Runs after SetLevel, so it scales the pool SetLevel has just set. With no owning
        /// character the pool keeps its value.
        /// </summary>
        private static void Postfix(SE_Shield __instance)
        {
            try
            {
                if (__instance == null) return;
                Character owner = Owner(__instance);
                if (owner != null) Total(__instance) = MonsterHeals.Scale(owner, Total(__instance));
            }
            catch { }
        }
    }

    // Remembers who attacked a character for the duration of RPC_Damage.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class HealSourcePatch
    {
        /// <summary>
        /// __1 is the second argument of RPC_Damage, the hit being applied.
        /// </summary>
        private static void Prefix(HitData __1)
        {
            try { MonsterHeals.Source = __1?.GetAttacker(); }
            catch { MonsterHeals.Source = null; }
        }
        /// <summary>
        /// Harmony runs a finalizer even when RPC_Damage throws, so Source never outlives the call.
        /// </summary>
        private static void Finalizer()
        {
            MonsterHeals.Source = null;
        }
    }
}
