/*
 * Decides whether a finished attack trigger should summon. It acts only when the attack type is
 * None, the weapon comes from the summoning staff prefab, and the attacker is the local player. A
 * summon that throws is logged as a warning instead of breaking the attack.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
static class SummonPatch
{
    static readonly AccessTools.FieldRef<Attack, Humanoid> FChar = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> FWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    static void Postfix(Attack __instance)
    {
        try
        {
            if (__instance.m_attackType != Attack.AttackType.None) return;
            var wpn = FWeapon.Invoke(__instance);
            // The staff is recognised by its drop prefab's name, so renaming that prefab stops
            // summoning.
            if (wpn == null || wpn.m_dropPrefab == null || wpn.m_dropPrefab.name != "ZallaRex_StaffSummoning") return;
            if (FChar.Invoke(__instance) is Player p && p == Player.m_localPlayer) ZallarexSummons.Summon(p, wpn);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Summon: " + e.Message); }
    }
}
