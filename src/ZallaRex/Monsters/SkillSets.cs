/*
 * Defines a resin slow status effect, a Harmony postfix that runs a long chain of per-monster
 * ability ticks after each monster AI update, and a console command that reports a nearby
 * monster's animation setup. The slow takes its strength and length from configuration when the
 * entries exist, and from fixed defaults otherwise. The postfix calls each ability tick in turn,
 * each in its own try block, so one failing ability neither stops the others nor breaks the AI
 * update. The command finds the closest matching monster and writes its animator parameters, clips
 * and attack items to the console and the log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

public class SE_ZallaRex_Sapped : SE_Stats
{
    public static readonly int Hash = SEName.GetStableHashCode();
    public const string SEName = "ZallaRex_Sapped";

    /// <summary>
    /// Values are set before base.Setup so the base sees them. The slow is clamped to 0–90 percent
    /// and the duration to at least 0.5 s. For example, a slow of 25 gives a speed modifier of
    /// -0.25.
    /// </summary>
    public override void Setup(Character character)
    {
        float slow = MonsterAbilities.GreylingSapSlow != null ? Mathf.Clamp(MonsterAbilities.GreylingSapSlow.Value, 0f, 90f) : 25f;
        m_ttl = MonsterAbilities.GreylingSapTime != null ? Mathf.Max(0.5f, MonsterAbilities.GreylingSapTime.Value) : 5f;
        m_speedModifier = -slow / 100f;
        m_tooltip = $"Sticky resin: {slow:0}% slower";
        base.Setup(character);
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class SapFlingPatch
{
    /// <summary>
    /// This runs after every UpdateAI call on any MonsterAI. Each tick receives the same AI and
    /// does its own filtering by monster type.
    /// </summary>
    private static void Postfix(MonsterAI __instance)
    {
        try { SapFling.Tick(__instance); } catch { }
        try { ThornWardFx.Tick(__instance); } catch { }
        try { TrollRegenFx.Tick(__instance); } catch { }
        try { RoarFx.Tick(__instance); } catch { }
        try { SkeletonShadow.Tick(__instance); } catch { }
        try { ToxicTrailFx.Tick(__instance); } catch { }
        try { MossyShellFx.Tick(__instance); } catch { }
        try { PackHowlFx.Tick(__instance); } catch { }
        try { PackTacticsFx.Tick(__instance); } catch { }
        try { FenringFx.Tick(__instance); } catch { }
        try { DarkWardFx.Tick(__instance); } catch { }
        try { AlarmHornFx.Tick(__instance); } catch { }
        try { FrenzyFx.Tick(__instance); } catch { }
        try { BroodGuardFx.Tick(__instance); } catch { }
        try { GjallStormFx.Tick(__instance); } catch { }
        try { DvergrFx.Tick(__instance); } catch { }
        try { QueenFx.Tick(__instance); } catch { }
        try { CharredWarriorFx.Tick(__instance); } catch { }
        try { EmpowerFx.Tick(__instance); } catch { }
        try { WarlockWardFx.Tick(__instance); } catch { }
        try { HeatFx.Tick(__instance); } catch { }
        try { MorgenFx.Tick(__instance); } catch { }
        try { ValkyrieFx.Tick(__instance); } catch { }
        try { HaloStormFx.Tick(__instance); } catch { }
        try { HeatSoakedFx.Tick(__instance); } catch { }
        try { BoilingWakeFx.Tick(__instance); } catch { }
        try { WinterCoatFx.Tick(__instance); } catch { }
        try { GlacialArmorFx.Tick(__instance); } catch { }
        try { AncientFuryFx.Tick(__instance); } catch { }
        try { KrigenFx.Tick(__instance); } catch { }
        try { HexenFx.Tick(__instance); } catch { }
        try { SerpentFx.Tick(__instance); } catch { }
    }
}

internal static class MonsterAnims
{
    internal static void Command(Terminal.ConsoleEventArgs args)
    {
        // The monster name is expected as the second argument.
        if (args.Args.Length < 2)
        {
            args.Context.AddString("Use: zallarex_anims <monster>, e.g. zallarex_anims Bjorn (stand near one).");
            return;
        }
        string wanted = args.Args[1];
        var player = Player.m_localPlayer;
        Character found = null;
        // Only matches closer than 60 m are taken. With no local player every distance is 0, so
        // the first match found wins. Ties keep the earlier match because the comparison is
        // strictly less-than.
        float best = 60f;
        foreach (var ch in Character.GetAllCharacters())
        {
            if (ch == null || ch.IsPlayer()) continue;
            // A match is either an exact prefab name, ignoring case, or a localized display name
            // that contains the given text, so a short name also matches longer names that contain
            // it.
            bool match = string.Equals(Utils.GetPrefabName(ch.gameObject), wanted, StringComparison.OrdinalIgnoreCase)
                || (ch.m_name != null && Localization.instance.Localize(ch.m_name).IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!match) continue;
            float dist = player != null ? Vector3.Distance(player.transform.position, ch.transform.position) : 0f;
            if (dist < best) { best = dist; found = ch; }
        }
        if (found == null)
        {
            args.Context.AddString("No '" + wanted + "' within 60 m. Spawn one first (spawn " + wanted + ").");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("Animations for " + Utils.GetPrefabName(found.gameObject) + " (" + Localization.instance.Localize(found.m_name) + "):");
        var animator = found.GetComponentInChildren<Animator>();
        if (animator == null) sb.AppendLine("  no animator");
        else
        {
            var triggers = new List<string>();
            var others = new List<string>();
            foreach (var p in animator.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Trigger) triggers.Add(p.name);
                else others.Add($"{p.name} ({p.type})");
            }
            sb.AppendLine("  Triggers: " + (triggers.Count > 0 ? string.Join(", ", triggers) : "none"));
            sb.AppendLine("  Other parameters: " + (others.Count > 0 ? string.Join(", ", others) : "none"));
            // The sorted set orders clip entries by text and drops repeated name-and-length
            // entries.
            var clips = new SortedSet<string>();
            if (animator.runtimeAnimatorController != null)
            {
                foreach (var clip in animator.runtimeAnimatorController.animationClips)
                    if (clip != null) clips.Add($"{clip.name} ({clip.length:0.0} s)");
            }
            sb.AppendLine("  Clips: " + (clips.Count > 0 ? string.Join(", ", clips) : "none"));
        }

        if (found is Humanoid hum)
        {
            // Attack items are gathered from the default items, the random weapons and every
            // random set. Items without an ItemDrop or an attack are skipped.
            var items = new List<GameObject>();
            if (hum.m_defaultItems != null) items.AddRange(hum.m_defaultItems);
            if (hum.m_randomWeapon != null) items.AddRange(hum.m_randomWeapon);
            if (hum.m_randomSets != null)
            {
                foreach (var set in hum.m_randomSets)
                    if (set?.m_items != null) items.AddRange(set.m_items);
            }
            foreach (var item in items)
            {
                var shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared?.m_attack == null) continue;
                string thrown = shared.m_attack.m_attackProjectile != null ? ", throws " + shared.m_attack.m_attackProjectile.name : "";
                sb.AppendLine(string.Format("  Attack {0}: animation '{1}', damage {2:0.#}, range {3:0.#} m, every {4:0.#} s{5}",
                    item.name, shared.m_attack.m_attackAnimation, shared.m_damages.GetTotalDamage(), shared.m_aiAttackRange, shared.m_aiAttackInterval, thrown));
            }
        }

        // AppendLine ends lines with the platform newline, so splitting on '\n' can leave a
        // trailing '\r', which TrimEnd removes. Blank lines are not sent to the console.
        foreach (var line in sb.ToString().Split('\n'))
        {
            if (line.Trim().Length > 0) args.Context.AddString(line.TrimEnd());
        }
        Plugin.Log.LogInfo(sb.ToString());
    }
}
