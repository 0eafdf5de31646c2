using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // The parry window: the skill-driven raw window plus the Epic Loot bonus, capped by a player setting
    // that is never below the vanilla 0.25 s.
    internal static class Parry
    {
        internal const float Vanilla = 0.25f;

        internal static ConfigEntry<float> Cap;

        // Epic Loot integration: an additive bonus in milliseconds, read by name, with the cap still applying last
        internal const string EpicLootWindow = "ModifyParryWindow";

        static bool _have;

        internal static void Bind(ConfigFile cfg)
        {
            Cap = cfg.Bind("13 - Parry", "Parry window cap (seconds)", 0.5f,
                new ConfigDescription("The longest your parry window can be, whatever skills, Shield of Faith and Epic Loot gear add (vanilla is 0.25).",
                    new AcceptableValueRange<float>(Vanilla, 2f)));
        }

        /// <summary>
        /// The cap is floored at Vanilla and reads 0.5 before Bind has run.
        /// </summary>
        internal static float CapSeconds => Mathf.Max(Vanilla, Cap?.Value ?? 0.5f);

        /// <summary>
        /// For example, a 100 ms bonus adds 0.1 s, and a negative value adds nothing.
        /// </summary>
        internal static float EpicLootBonus()
            => Mathf.Max(0f, EpicLootStats.Value(EpicLootWindow, 1f)) / 1000f;             // ms -> s, floored at no bonus

        // the uncapped window
        internal static float Uncapped()
            => PalPatches.ParryWindowRaw(Player.m_localPlayer) + EpicLootBonus();

        // the capped window
        internal static float Window()
        {
            return Mathf.Min(Uncapped(), CapSeconds);
        }

        // remembers the block timer before the block is resolved
        internal static void Remember(Humanoid h)
        {
            // _have is cleared first, so a failed read or another character leaves nothing for
            // Clamp to act on.
            _have = false;
            if (h == null || h != Player.m_localPlayer) return;
            try { _timer = BlockTimer(h); _have = true; } catch { }
        }

        // pushes the block timer forward by the part of the cap the window does not use, so the window never exceeds the cap
        internal static void Clamp(Humanoid h)
        {
            // Each remembered timer is used once; Clamp clears _have, so it never acts on a value
            // from an earlier block.
            if (!_have || h == null || h != Player.m_localPlayer) return;
            _have = false;
            // A negative _timer means nothing has been remembered since start-up.
            if (_timer < 0f) return;
            try
            {
                float w = PalPatches.ParryWindow(h);
                float excess = Mathf.Max(0f, CapSeconds - w);
                float t = Mathf.Max(0f, _timer - excess);
                // The timer is only ever pushed forward, never back. With a cap of 0.5, a window
                // of 0.3 and a remembered timer of 0.4: excess 0.2, so the timer becomes at least
                // 0.2.
                if (BlockTimer(h) < t) BlockTimer(h) = t;
            }
            catch { }
        }

        static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        static float _timer = -1f;
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ParryRememberPatch
    {
        [HarmonyPriority(Priority.First)]                    // first: remember the timer before other prefixes run
        static void Prefix(Humanoid __instance) => Parry.Remember(__instance);
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ParryCapPatch
    {
        [HarmonyPriority(Priority.Last)]                     // last: clamp after every other prefix
        static void Prefix(Humanoid __instance) => Parry.Clamp(__instance);
    }
}
