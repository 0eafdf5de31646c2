/*
 * Rolls critical hits for the local player and replaces the game's doubling on staggered targets.
 * CritDamagePatch runs OnOutgoing before Character.Damage: it filters the hit, classifies it as
 * physical or spell, rolls against Chance plus weapon and magic-school bonuses (staggered targets
 * skip the roll) and scales the damage by Damage plus bonuses. StaggerBonusPatch rewrites
 * RPC_Damage so the constant 2 given to ApplyModifier comes from StaggerBonus, which returns 1 for
 * qualifying player hits. Tick publishes this player's values in its ZDO each second so Of can
 * read other players' values.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Critical hits: the local player's damaging hits on non-players can crit
// (Valheim's own damage-over-time ticks, falls and drowning excluded), and
// hits on staggered enemies always crit. Chance and damage come from the
// config, talents and gear.
internal static class Crits
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> ShowText;
    internal static ConfigEntry<float> BaseChance;
    internal static ConfigEntry<float> BaseSpellChance;
    internal static ConfigEntry<float> BaseDamage;
    /// <summary>
    /// ZDO keys for the published physical chance, spell chance and damage multiplier, written by
    /// Tick and read by Of.
    /// </summary>
    internal const string KeyPhys = "zallarex_crit_p";
    internal const string KeySpell = "zallarex_crit_s";
    internal const string KeyDamage = "zallarex_crit_d";

    internal static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("8 - Crits", "Crits", true,
            "Hits can crit, and hits on staggered enemies always crit (instead of Valheim's own double damage). Off = Valheim's normal stagger bonus.");
        BaseChance = cfg.Bind("8 - Crits", "Base crit chance (percent)", 5f,
            "Every player's chance to crit with physical hits, before gear and talents.");
        BaseSpellChance = cfg.Bind("8 - Crits", "Base spell crit chance (percent)", 5f,
            "Every player's chance to crit with spells, before gear and talents.");
        BaseDamage = cfg.Bind("8 - Crits", "Base crit damage (percent)", 200f,
            "How hard a crit hits, as a percent of the normal hit (200 = double, like Valheim's stagger bonus).");
        ShowText = cfg.Bind("0 - General", "Show crit text", true,
            "Show \"Crit!\" over enemies when you land a critical hit.");
    }

    /// <summary>
    /// The config percent plus talent stats, with the Paladin conquest bonus on the physical side,
    /// is floored at 0 and divided by 100; the Epic Loot terms are added on top as fractions. Base
    /// 5 with +3 from talents gives 0.08 before gear.
    /// </summary>
    internal static float Chance(bool spell) => (Mathf.Max(0f, spell
        ? BaseSpellChance.Value + Talents.Stat("spellcrit")
        : BaseChance.Value + Talents.Stat("critchance")
            + (Paladin.PalBlessings.MyConquest()?.CritPercent ?? 0))) / 100f
        + EpicLootCrits.ExtraChance(Player.m_localPlayer)
        + EpicLootStats.Value(spell ? "ZallaRex_SpellCrit" : "ZallaRex_CritChance", 0.01f);
    /// <summary>
    /// A multiplier, never below 1: base 200 percent plus 50 from talents gives 2.5.
    /// </summary>
    internal static float Damage() => Mathf.Max(1f, BaseDamage.Value / 100f + Talents.Stat("critdamage") / 100f
        + EpicLootCrits.ExtraDamage(Player.m_localPlayer) + EpicLootStats.Value("ZallaRex_CritDamage", 0.01f));

    // Hits this mod may crit: no Valheim damage-over-time ticks, falls or
    // drowning.
    private static bool CanCrit(HitData hit)
    {
        HitData.HitType t = hit.m_hitType;
        return !HitKinds.IsValheimTick(t) && t != HitData.HitType.Fall && t != HitData.HitType.Drowning;
    }

    // Spells crit off their actual damage: more elemental (frost/lightning)
    // damage than physical damage.
    internal static bool IsSpell(HitData hit, out bool any)
    {
        // any is false when the hit carries no physical, frost or lightning damage and no generic
        // damage outside this mod's own ticks and procs; OnOutgoing and StaggerBonus then leave
        // the hit alone.
        var d = hit.m_damage;
        float phys = d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe;
        float elem = d.m_frost + d.m_lightning;
        float pure = HitKinds.ZallarexTickOrProc ? 0f : d.m_damage;
        any = phys + elem + pure > 0f;
        if (Paladin.PalCombat.DealingSpell) return true; // whitelisted spell attacks and procs
        return elem > phys;
    }

    /// <summary>
    /// Scales every damage type IsSpell counts; generic damage is left alone during this mod's
    /// ticks and procs, matching IsSpell.
    /// </summary>
    private static void CritInstant(HitData hit, float k)
    {
        ref var d = ref hit.m_damage;
        d.m_blunt *= k; d.m_slash *= k; d.m_pierce *= k; d.m_chop *= k; d.m_pickaxe *= k;
        d.m_frost *= k; d.m_lightning *= k;
        if (!HitKinds.ZallarexTickOrProc) d.m_damage *= k;
    }

    /// <summary>
    /// effect false skips the hit effect, as OnOutgoing does for staggered hits.
    /// </summary>
    internal static void ShowCrit(Character target, Vector3 at, bool effect)
    {
        if (effect) try { target.m_critHitEffects.Create(at, Quaternion.identity, target.transform); } catch { }
        if (ShowText.Value && DamageText.instance != null)
            try { DamageText.instance.ShowText(DamageText.TextType.Bonus, at + Vector3.up * 0.4f, "Crit!", true); } catch { }
    }

    // ----------------- Publishing our chance in the player's ZDO so
    // ----------------- other players can read it

    private static float _nextPublish;

    internal static void Tick() // about once a second
    {
        if (Time.time < _nextPublish) return;
        _nextPublish = Time.time + 1f;
        Player p = Player.m_localPlayer;
        ZNetView v = p != null ? p.GetComponent<ZNetView>() : null;
        ZDO zdo = v != null && v.IsValid() ? v.GetZDO() : null;
        if (zdo == null || BaseChance == null) return; // dedicated/loading
        Set(zdo, KeyPhys, Chance(false));
        Set(zdo, KeySpell, Chance(true));
        Set(zdo, KeyDamage, Damage());
        // DotCrits.Clean runs on the same one-second beat.
        DotCrits.Clean();
    }

    /// <summary>
    /// Writes only when the value moved by more than 0.0001, with -1 read for a missing key, so an
    /// unchanged value isn't rewritten every second.
    /// </summary>
    private static void Set(ZDO zdo, string key, float v)
    {
        if (Mathf.Abs(zdo.GetFloat(key, -1f) - v) > 0.0001f) zdo.Set(key, v);
    }

    /// <summary>Another player's published physical/spell crit chance and
    /// crit damage multiplier: live if it's us, the ZDO value otherwise.</summary>
    internal static bool Of(Character c, out float phys, out float spell, out float damage)
    {
        // Non-players and players without a valid ZDO return false with 0 chance and a 1×
        // multiplier; a missing key falls back to this client's config base values.
        phys = spell = 0f;
        damage = 1f;
        Player pl = c as Player;
        if (pl == null) return false;
        if (pl == Player.m_localPlayer) { phys = Chance(false); spell = Chance(true); damage = Damage(); return true; }
        ZNetView v = pl.GetComponent<ZNetView>();
        ZDO zdo = v != null && v.IsValid() ? v.GetZDO() : null;
        if (zdo == null) return false;
        phys = zdo.GetFloat(KeyPhys, BaseChance.Value / 100f);
        spell = zdo.GetFloat(KeySpell, BaseSpellChance.Value / 100f);
        damage = zdo.GetFloat(KeyDamage, BaseDamage.Value / 100f);
        return true;
    }

    /// <summary>
    /// Only the local player's hits on living non-players qualify. A staggered target always crits
    /// without a roll, fires no crit talent procs and shows no hit effect; otherwise Random.value
    /// is compared with the summed chance, so a total of 0.08 crits 8% of the time.
    /// </summary>
    internal static void OnOutgoing(Character target, HitData hit)
    {
        if (Enabled == null || !Enabled.Value || target == null || hit == null) return;
        Player me = Player.m_localPlayer;
        if (me == null || hit.GetAttacker() != me || target == me || target.IsPlayer() || target.IsDead()) return;
        if (!CanCrit(hit)) return;
        bool spell = IsSpell(hit, out bool any);
        if (!any) return;
        bool stagger = target.IsStaggering();
        if (!stagger && Random.value >= Chance(spell) + WeaponSkills.CritChanceBonus(hit, spell) + MagicSchools.CritChanceBonus(hit)) return;
        CritInstant(hit, Damage() + WeaponSkills.CritDamageBonus(hit, spell) + MagicSchools.CritDamageBonus(hit));
        LastCritHit = hit;
        if (!stagger) TalentProcs.OnCrit(spell);
        ShowCrit(target, hit.m_point, !stagger);
    }

    internal static HitData LastCritHit;
    /// <summary>
    /// Set by StaggerBonusPatch's prefix before RPC_Damage's body runs, so StaggerBonus knows whose
    /// damage it is scaling.
    /// </summary>
    internal static Character StaggerTarget;

    // Replaces Valheim's stagger multiplier: 1 for player hits our crit
    // already applied to, 2 otherwise.
    internal static float StaggerBonus(HitData hit)
    {
        // With crits off the game's doubling stays. A hit from a player on a non-player, of a kind
        // that can crit and carrying damage, gets 1; any other hit, or any failure, gets 2.
        if (Enabled == null || !Enabled.Value) return 2f;
        try
        {
            if (hit != null && hit.GetAttacker() is Player && !(StaggerTarget is Player) && CanCrit(hit))
            {
                IsSpell(hit, out bool any);
                if (any) return 1f;
            }
        }
        catch { }
        return 2f;
    }
}

// Our crit is rolled where damage is dealt.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class CritDamagePatch
{
    /// <summary>
    /// Low priority makes this prefix run after higher-priority prefixes on Character.Damage, so it
    /// scales the damage they leave.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(Character __instance, HitData hit)
    {
        try { Crits.OnOutgoing(__instance, hit); }
        catch (System.Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Crit: " + e.Message); }
    }
}

// Swap Valheim's stagger bonus for our crit on player-dealt hits.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class StaggerBonusPatch
{
    /// <summary>
    /// Records the target for StaggerBonus, which reads it during the rewritten call.
    /// </summary>
    private static void Prefix(Character __instance) => Crits.StaggerTarget = __instance;
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        // Finds the first ldc.r4 2.0 directly followed by a call to ApplyModifier(float) and
        // replaces the constant with ldarg.2 (the hit) plus a call to StaggerBonus, so
        // ApplyModifier receives its result. The labels move to the inserted load so jumps to the
        // old constant land at the start of the new sequence. If nothing matches, the code is
        // returned as it was and a warning is logged.
        var list = new List<CodeInstruction>(code);
        var apply = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyModifier), new[] { typeof(float) });
        var repl = AccessTools.Method(typeof(Crits), nameof(Crits.StaggerBonus));
        bool done = false;
        for (int i = 0; i < list.Count - 1 && !done; i++)
        {
            if (list[i].opcode != OpCodes.Ldc_R4) continue;
            if (!(list[i].operand is float v) || !Mathf.Approximately(v, 2f)) continue;
            if (!list[i + 1].Calls(apply)) continue;
            var arg = new CodeInstruction(OpCodes.Ldarg_2); // HitData hit
            arg.labels.AddRange(list[i].labels);
            list[i] = new CodeInstruction(OpCodes.Call, repl);
            list.Insert(i, arg);
            done = true;
        }
        if (!done) Plugin.Log.LogWarning("Crits: couldn't find Valheim's stagger bonus; staggered hits from players may deal crit damage x2.");
        return list;
    }
}
