namespace ZallaRex;

using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

/// After spending Eitr, it doesn't regenerate on its own for a few seconds.
/// Anything that gives you Eitr right away still works: potions, tomes, set bonuses.
internal static class EitrRegen
{

    internal static ConfigEntry<float> Delay, PausedCap;

    internal static void Bind(ConfigFile cfg)
    {
        Delay = cfg.Bind("17 - Eitr", "Eitr regen pause after use (seconds)", 5f,
            "After you spend Eitr, it doesn't regenerate on its own for this long. Potions and buffs that give Eitr directly still work. 0 = Valheim's normal delay.");
        PausedCap = cfg.Bind("17 - Eitr", "Most Eitr regen during the pause (percent)", 30f,
            "Talents like Meditation can keep part of your Eitr regen flowing during the pause (like WoW's five second rule talents). All of them together never keep more than this share. 0 = none.");
    }

    internal static float PausedShare()
    {
        // Falls back to 30 when called before Bind.
        var cap = PausedCap != null ? Mathf.Max(0f, PausedCap.Value) : 30f;
        // With talents at 45 and cap 30, share is 0.3.
        return Mathf.Clamp01(Mathf.Min(Talents.Stat("pausedeitrregen"), cap) / 100f);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RPC_UseEitr))]
internal static class EitrRegenPausePatch
{

    private static readonly AccessTools.FieldRef<Player, float> Timer =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

    private static void Postfix(Player __instance, float __1)
    {
        if (__instance == null || __1 <= 0f || EitrRegen.Delay == null || EitrRegen.Delay.Value <= 0f) {
            return;
        }
        var pause = EitrRegen.Delay.Value;
        if (__instance == Player.m_localPlayer) {
            // Only the local player's pause is shortened by talents; others get the full Delay.
            pause = Mathf.Max(0f, pause - Talents.Stat("eitrpause"));
        }
        if (pause <= 0f) {
            return;
        }
        // Max keeps a longer pause already running from being shortened by a later, smaller spend.
        Timer.Invoke(__instance) = Mathf.Max(Timer.Invoke(__instance), pause);
    }
}

/// While the pause runs for the local player and a talent keeps a share of the regen,
/// the pause timer is cleared for the length of UpdateStats so the regen is worked out,
/// only that share of the gain is kept, and the timer is put back less the time that passed.
[HarmonyPatch(typeof(Player), nameof(Player.UpdateStats))]
[HarmonyPatch(new Type[] { typeof(float) })]
internal static class PausedEitrRegenPatch
{

    private static readonly AccessTools.FieldRef<Player, float> Timer =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

    private static readonly AccessTools.FieldRef<Player, float> Eitr =
        AccessTools.FieldRefAccess<Player, float>("m_eitr");

    private static void Prefix(Player __instance, out State __state)
    {
        // A default State has On false, so Postfix does nothing.
        __state = new State();
        if (__instance == null || __instance != Player.m_localPlayer) {
            return;
        }
        var timer = Timer.Invoke(__instance);
        if (timer <= 0f) {
            return;
        }
        var share = EitrRegen.PausedShare();
        if (share <= 0f) {
            return;
        }
        __state = new State { On = true, Eitr = Eitr.Invoke(__instance), Timer = timer, Share = share };
        // Cleared so UpdateStats works out the regen; Postfix puts the timer back.
        Timer.Invoke(__instance) = 0f;
    }

    private static void Postfix(Player __instance, float __0, State __state)
    {
        if (!__state.On || __instance == null) {
            return;
        }
        var gain = Eitr.Invoke(__instance) - __state.Eitr;
        if (gain > 0f) {
            // Only a gain is scaled; drops pass through unchanged. With share 0.3 and a gain of 2,
            // 0.6 is kept.
            Eitr.Invoke(__instance) = __state.Eitr + gain * __state.Share;
        }
        // Timer returns less the frame time: 4 s with __0 = 0.02 gives 3.98 s, never below 0.
        Timer.Invoke(__instance) = Mathf.Max(0f, __state.Timer - __0);
    }

    private struct State
    {

        public bool On;
        public float Eitr;
        public float Timer;
        public float Share;
    }
}
