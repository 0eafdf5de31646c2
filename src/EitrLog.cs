/*
 * Measures the local player's Eitr over a timed window by patching the game's spend, gain and
 * stat-update methods, then prints a breakdown. Start resets every counter and sets On. While On,
 * the UseEitr prefix sums requested costs and the RPC_UseEitr prefix sums what is actually taken.
 * The AddEitr pair credits each direct gain to the method that called it, and the UpdateStats pair
 * counts whatever increase is left as natural regen. AddPatch and StatsPatch share _statsDepth and
 * _addsInStats so a gain made inside UpdateStats is not counted twice; Finish ends the window and
 * reports.
 */
namespace ZallaRex;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using UnityEngine;

/// `zallarex_eitrlog [seconds]` counts the Eitr gains and spends for a while,
/// then prints what they were. For finding out where the rules add up and where they don't.
internal static class EitrLog
{

    internal static bool On;
    /// <summary>
    /// Running totals for one window: requested and actual spend, regen with and without the timer
    /// running, seconds paused or full, and the lowest and highest Eitr seen.
    /// </summary>
    private static float _start, _end, _asked, _spent, _regen, _paused, _pausedTime, _fullTime, _low, _high;
    /// <summary>
    /// _statsDepth is above zero only while a logged UpdateStats call is in progress, which tells
    /// AddPatch to also add its gain to _addsInStats.
    /// </summary>
    private static int _uses, _statsDepth;
    /// How much of the last UpdateStats call was added by AddEitr,
    /// which the patch counts under its caller instead of as regen.
    private static float _addsInStats;

    /// <summary>
    /// Does nothing without a local player, so On stays false and no patch counts anything.
    /// </summary>
    internal static void Start(Terminal.ConsoleEventArgs args, float seconds)
    {
        var p = Player.m_localPlayer;
        if (p == null) {
            return;
        }

        On = true;
        _start = Time.time;
        // The window is never shorter than 5 s: asking for 2 s still ends 5 s after start.
        _end = Time.time + Mathf.Max(5f, seconds);
        _uses = 0;
        // Seeding both extremes with the current Eitr keeps the starting value inside the reported
        // range.
        _low = _high = p.GetEitr();
        _pausedTime = _paused = _regen = _spent = _asked = _fullTime = 0f;
        // Per-caller totals from an earlier run are dropped here, because Finish leaves them in
        // place.
        Direct.Clear();
        DirectCount.Clear();
        args.Context.AddString($"Logging Eitr for {seconds:0} s. Fight as normal; the summary prints here and to LogOutput.log. zallarex_eitrlog stop ends it early.");
    }

    internal static void Stop()
    {
        if (On) {
            Finish();
        }
    }

    private static void Finish()
    {
        // On is cleared first, so the patches stop adding to the totals being reported.
        On = false;
        var p = Player.m_localPlayer;
        // At least 1 s, so the per-second rates below never divide by zero.
        var dur = Mathf.Max(1f, Time.time - _start);
        var lines = new List<string> { $"Eitr log, {dur:0} s:" };

        if (p != null) {
            var mult = 1f;
            // If this query throws, mult stays 1; likewise gear stays 0 below.
            try {
                p.GetSEMan().ModifyEitrRegen(ref mult);
            } catch {
            }

            var gear = 0f;
            try {
                gear = (float)EquipRegen.Invoke(p, null);
            } catch {
            }

            // The shown factor is mult plus gear: 1.5 from status effects and 0.2 from gear prints
            // x1.7.
            lines.Add(
                $"  Max Eitr {p.GetMaxEitr():0}. Natural regen {BaseRegenF.Invoke(p):0.#}/s base (up to double when low) x{mult + gear:0.##} (status effects and talents x{mult:0.##}, gear {gear:+0.##;-0.##;+0}).");
        }
        lines.Add($"  Lowest {_low:0}, highest {_high:0}. Regen paused {_pausedTime:0} s, bar full {_fullTime:0} s.");

        // The note appears only when requested and actual spend differ by more than half a point.
        var askedDiff = Mathf.Abs(_asked - _spent) > 0.5f
            ? $" (costs asked {_asked:0}; the world's Eitr rate changed them)"
            : "";
        lines.Add($"  Spent {_spent:0} in {_uses} payments{askedDiff}: {_spent / dur:0.#}/s.");
        // Everything regained: regen outside and inside the pause plus every direct gain by
        // caller.
        var back = _regen + _paused + Direct.Values.Sum();
        lines.Add($"  Got back {back:0}: {back / dur:0.#}/s.");
        lines.Add($"    Natural regen after the pause: {_regen:0}");
        lines.Add($"    Regen during the pause (Meditation): {_paused:0}");

        foreach (var kv in Direct.OrderByDescending(k => k.Value)) {
            // DirectCount always has the same keys as Direct, since AddPatch writes both together.
            lines.Add($"    {kv.Key}: {kv.Value:0} ({DirectCount[kv.Key]} times)");
        }
        foreach (var l in lines) {
            global::Console.instance?.Print(l);
            Plugin.Log.LogInfo(l);
        }
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Eitr log done: press F5 to read it");
    }

    /// <summary>
    /// Reads and writes the player's m_eitr directly; TimerF does the same for the regen pause
    /// timer.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> EitrF =
        AccessTools.FieldRefAccess<Player, float>("m_eitr");

    private static readonly AccessTools.FieldRef<Player, float> TimerF =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

    private static readonly AccessTools.FieldRef<Player, float> BaseRegenF =
        AccessTools.FieldRefAccess<Player, float>("m_eiterRegen");

    private static readonly MethodInfo EquipRegen = AccessTools.Method(typeof(Player), "GetEquipmentEitrRegenModifier");
    /// <summary>
    /// Direct holds Eitr gained per caller name and DirectCount how many gains made it up.
    /// </summary>
    private static readonly Dictionary<string, float> Direct = new();
    private static readonly Dictionary<string, int> DirectCount = new();

    /// <summary>
    /// Only the local player is logged, and only while a window is open.
    /// </summary>
    private static bool Mine(Player p) =>
        On && p != null && p == Player.m_localPlayer;

    [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
    private static class UsePatch
    {

        private static void Prefix(Player __instance, float __0)
        {
            if (Mine(__instance)) {
                // __0 is the cost as requested, before anything reduces it.
                _asked += __0;
            }
        }
    }

    /// What's actually spent: min(requested, what's there).
    [HarmonyPatch(typeof(Player), nameof(Player.RPC_UseEitr))]
    private static class RpcUsePatch
    {

        private static void Prefix(Player __instance, float __1)
        {
            if (Mine(__instance) && __1 > 0f) {
                // Eitr is read before the RPC applies the cost, so the spend is capped at what was
                // held: 30 requested with 20 held counts as 20.
                _spent += Mathf.Min(__1, EitrF.Invoke(__instance));
                _uses++;
            }
        }
    }

    /// The one gate for every direct gain: tomes, set bonuses, the potions.
    /// The Postfix groups those by who called it; any remainder is UpdateStats.
    [HarmonyPatch(typeof(Player), nameof(Player.AddEitr))]
    private static class AddPatch
    {

        private static void Prefix(Player __instance, out float __state)
        {
            // -1 marks a call that isn't logged, so the Postfix skips it.
            __state = Mine(__instance) ? EitrF.Invoke(__instance) : -1f;
        }

        private static void Postfix(Player __instance, float __state)
        {
            if (__state < 0f || !Mine(__instance)) {
                return;
            }
            var got = EitrF.Invoke(__instance) - __state;
            // Only real increases count; a call that adds nothing, such as at a full bar, is
            // ignored.
            if (got <= 0f) {
                return;
            }
            var caller = Caller();
            Direct[caller] = (Direct.TryGetValue(caller, out var had) ? had : 0f) + got;
            DirectCount[caller] = (DirectCount.TryGetValue(caller, out var hadN) ? hadN : 0) + 1;
            // A gain inside UpdateStats is still credited to its caller, and also recorded so
            // StatsPatch removes it from regen.
            if (_statsDepth > 0) {
                _addsInStats += got;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats))]
    [HarmonyPatch(new Type[] { typeof(float) })]
    private static class StatsPatch
    {

        // First prefix and last postfix make the snapshot span every other patch's change to
        // m_eitr, including PausedEitrRegenPatch's scaling of paused regen.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, out State __state)
        {
            // The default State has On false, which makes the Postfix skip untracked players.
            __state = new State();
            if (!Mine(__instance)) {
                return;
            }
            _statsDepth++;
            // Reset per call, so AddEitr gains from an earlier UpdateStats don't leak into this
            // one.
            _addsInStats = 0f;
            __state = new State {
                On = true, Eitr = EitrF.Invoke(__instance), Paused = TimerF.Invoke(__instance) > 0f
            };
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, float __0, State __state)
        {
            if (!__state.On) {
                return;
            }
            _statsDepth = Mathf.Max(0, _statsDepth - 1);
            var e = EitrF.Invoke(__instance);
            // The gain, less what AddEitr added during this call, is regen.
            var rest = e - __state.Eitr - _addsInStats;
            // Eitr 50 before, 58 after, with 5 from AddEitr: rest is 3, counted as paused or
            // natural regen.
            if (rest > 0f) {
                if (__state.Paused) {
                    _paused += rest;
                } else {
                    _regen += rest;
                }
            }
            if (__state.Paused) {
                _pausedTime += __0;
            }
            // Within 0.01 of the maximum counts as a full bar.
            if (e >= __instance.GetMaxEitr() - 0.01f) {
                _fullTime += __0;
            }
            _low = Mathf.Min(_low, e);
            _high = Mathf.Max(_high, e);

            // The window closes on the first logged UpdateStats at or after _end, so it can run
            // slightly over.
            if (Time.time >= _end) {
                Finish();
            }
        }

        private struct State
        {

            public bool On;
            public float Eitr;
            public bool Paused;
        }
    }

    /// The first method on the stack outside AddEitr, this class and Harmony's wrappers, as "Class.Method".
    private static string Caller()
    {
        try {
            // Skipping two frames leaves out this method and the Postfix that called it.
            foreach (var f in new StackTrace(2).GetFrames() ?? []) {
                var m = f.GetMethod();
                if (m == null) {
                    continue;
                }
                var cls = m.DeclaringType?.Name ?? "";
                // Frames of AddEitr itself, of this class, and of methods or classes whose names
                // begin with DMD are passed over.
                if (m.Name.Contains(nameof(Player.AddEitr)) || cls == nameof(EitrLog) || cls.StartsWith("DMD") || m.Name.StartsWith("DMD")) {
                    continue;
                }
                var name = m.Name;
                // Names beginning with '<' are reduced to the text between the first '<' and '>',
                // under the outer class: method <Awake>b__0 on class Foo gives Foo.Awake.
                if (cls.StartsWith("<") || name.StartsWith("<")) {
                    var outer = m.DeclaringType?.DeclaringType?.Name ?? cls;
                    var full = cls + name;
                    var i = full.IndexOf('<');
                    var j = full.IndexOf('>');
                    var lambda = i >= 0 && j > i ? full.Substring(i + 1, j - i - 1) : name;
                    return outer + "." + lambda;
                }

                return cls + "." + name;
            }
        } catch {
        }
        // Any exception, or a stack with no suitable frame, gives "unknown".
        return "unknown";
    }
}
