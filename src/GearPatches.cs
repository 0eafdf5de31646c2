/*
 * Hooks the game's hit, weapon damage, stat update, bow draw and reload methods with Harmony
 * patches and hands each one to GearStats. A high-priority prefix on Character.Damage adds procs
 * to a hit before the damage is resolved, and a postfix adds weapon damage to the computed damage
 * types. Two separate postfixes on Player.UpdateStats add up frame time in static fields and run
 * timed work only for the local player. The attack-speed percent speeds up bow draw and shortens
 * reload time. Gear calls for procs, weapon damage and upkeep are wrapped so that a failure never
 * breaks the game's own method.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ZallaRex
{
    // Wires the gear bonuses into the game: procs on outgoing hits, added weapon damage,
    // health regeneration, bow draw and reload speed, durability upkeep and publishing.

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class GearProcPatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                GearStats.OnOutgoing(__instance, hit);
            }
            catch (Exception e)
            {
                // A failure is logged only when debug logging is on, and the hit goes ahead
                // without procs.
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Gear procs: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
    internal static class GearWeaponDamagePatch
    {
        // Low priority runs this after higher-priority postfixes, so the largest damage type is
        // chosen from their result.
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            try
            {
                GearStats.AddWeaponDamage(__instance, ref __result);
            }
            catch { }
        }
    }

    // Health per second, paid once a second (at most five seconds at a time).
    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class GearHealthRegenPatch
    {
        // Frame seconds not yet paid out as healing.
        private static float _acc;

        private static void Postfix(Player __instance, float __0)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (Progress.Current == null || __instance.IsDead())
            {
                // Clearing it here keeps time spent dead or without progress from paying out
                // later.
                _acc = 0f;
                return;
            }
            _acc += __0;
            if (_acc < 1f) return;
            // A long stall is capped. With 12 seconds stored and hpps 3, the player heals 15 and
            // the other 7 seconds are dropped.
            float seconds = Mathf.Min(_acc, 5f);
            _acc = 0f;
            float hpps = Talents.Stat("hpps");
            if (hpps > 0f && __instance.GetHealth() < __instance.GetMaxHealth())
                __instance.Heal(hpps * seconds, false);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw", new Type[] { typeof(ItemDrop.ItemData), typeof(float) })]
    internal static class GearBowDrawPatch
    {
        private static void Prefix(Player __instance, ref float __1)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            float pct = GearStats.AttackSpeedPct();
            // The float argument is scaled up. A 25% bonus turns 0.02 into 0.025, so the draw
            // fills faster.
            if (pct > 0f) __1 *= 1f + pct / 100f;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
    internal static class GearReloadPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__instance?.m_shared?.m_attack == null || !__instance.m_shared.m_attack.m_requiresReload) return;
            float pct = GearStats.AttackSpeedPct();
            // Dividing shortens the load time. At 50%, a 3-second load becomes 2 seconds.
            if (pct > 0f) __result /= 1f + pct / 100f;
        }
    }

    // Indestructible every half second, publishing and summon health every second,
    // Self-Repair every ten seconds (at most thirty seconds at a time).
    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class GearDurabilityPatch
    {
        private static float _fast;
        private static float _mid;
        private static float _slow;

        private static void Postfix(Player __instance, float __0)
        {
            // While the player is dead the timers do not advance, and they keep their values.
            if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead()) return;
            _fast += __0;
            _mid += __0;
            _slow += __0;
            if (_fast >= 0.5f)
            {
                // Each timer is reset to zero rather than reduced, so one long frame runs each
                // task once and drops the extra time.
                _fast = 0f;
                try { GearStats.KeepIndestructible(__instance); } catch { }
            }
            if (_mid >= 1f)
            {
                _mid = 0f;
                try { GearStats.Publish(__instance); } catch { }
                try { GearStats.SummonHealth(); } catch { }
            }
            if (_slow >= 10f)
            {
                // Self-Repair gets the elapsed time, capped at 30 seconds, because it scales its
                // repair by time.
                float seconds = Mathf.Min(_slow, 30f);
                _slow = 0f;
                try { GearStats.SelfRepair(__instance, seconds); } catch { }
            }
        }
    }
}
