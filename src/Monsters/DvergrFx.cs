/*
 * Gives the dvergr named in config three defences and one reaction to a death. Died, on the owning
 * peer, puts the Last Rites status on nearby dvergr. That status writes an end time into their
 * ZDO, and Damage reads it back as a multiplier. Magic runs from the Character.RPC_Damage prefix:
 * it cuts the magic part of a hit, then lets the Rune Shell pool soak what it can, and Tick
 * refills that pool after a quiet spell. Before cuts ranged physical damage.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ZallaRex.Paladin;
using ZallaRex.Warrior;
using UnityEngine;

namespace ZallaRex;

internal static class DvergrFx
{
    /// <summary>
    /// ZDO key for the Last Rites end time, in ZNet seconds; the status writes it and Damage
    /// compares it with the current time.
    /// </summary>
    internal static readonly int ZdoUntil = "ZallaRex_RitesUntil".GetStableHashCode();

    private static HashSet<string> _who;
    /// <summary>
    /// Caches the Is answer per character; Yes and No are sentinels because weak-table values must
    /// be reference types.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, object> _is = new ConditionalWeakTable<Character, object>();
    private static readonly object Yes = new object();
    private static readonly object No = new object();

    /// <summary>
    /// Next limits Tick to once a second. LastHit starts far below zero, so a dvergr that was never
    /// hit gets its first shell without waiting.
    /// </summary>
    private sealed class Shell { public float Next; public float LastHit = -999f; }
    private static readonly ConditionalWeakTable<Character, Shell> _shell = new ConditionalWeakTable<Character, Shell>();

    // The dvergr, by prefab name from the config.
    internal static bool Is(Character c)
    {
        if (c == null || c.IsPlayer()) { return false; }
        // The name set is built on the first call and not rebuilt afterwards; entries are trimmed
        // and empty ones skipped, so "A, B," gives two names.
        if (_who == null)
        {
            _who = new HashSet<string>();
            foreach (string s in (MonsterAbilities.DvergrMonsters?.Value ?? "Dverger").Split(','))
            {
                if (s.Trim().Length > 0) { _who.Add(s.Trim()); }
            }
        }
        return _is.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
    }

    // Last Rites: more damage while the stamp on the ZDO is live
    internal static float Damage(Character attacker, Character target, HitData hit)
    {
        if (MonsterAbilities.LastRites == null || !MonsterAbilities.LastRites.Value || !Is(attacker) || ZNet.instance == null) { return 1f; }
        ZNetView v = attacker.GetComponent<ZNetView>(); ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
        if (z == null) { return 1f; }
        // With a stamp of 120.0 and a server time of 119.5 the bonus applies; at 120.0 or later,
        // or with no stamp (0), the factor is 1.
        if (!(z.GetFloat(ZdoUntil, 0f) > (float)ZNet.instance.GetTimeSeconds())) { return 1f; }
        // LastRitesPct 25 gives 1.25; a negative setting is floored to 0, which gives 1.
        return 1f + Mathf.Max(0f, MonsterAbilities.LastRitesPct.Value) / 100f;
    }

    internal static void Died(Character c)
    {
        if (MonsterAbilities.LastRites == null || !MonsterAbilities.LastRites.Value || !Is(c) || c.IsTamed()) { return; }
        ZNetView v = c.GetComponent<ZNetView>();
        if (v == null || !v.IsValid() || !v.IsOwner()) { return; }
        if (MonsterControl.Stars(c) < MonsterAbilities.LastRitesLevel.Value) { return; }
        try { ZPackage p = new ZPackage(); p.Write(15); p.Write(c.transform.position + Vector3.up * 0.2f); p.Write(2.5f); p.Write(new Vector3(0.85f, 0.15f, 0.15f)); PalVisuals.SendPackage(p); } catch { }
        float r = Mathf.Max(1f, MonsterAbilities.LastRitesRange.Value);
        foreach (Character x in Character.GetAllCharacters())
        {
            if (x == null || x == c || x.IsDead() || x.IsTamed() || !Is(x)) { continue; }
            if (Vector3.Distance(x.transform.position, c.transform.position) > r) { continue; }
            try { x.GetSEMan().AddStatusEffect(SE_ZallaRex_LastRites.Hash, true); } catch { }
        }
    }

    // Plain damage counts as magic only for a magic skill, and never for a bleed tick.
    private static bool RawIsMagic(HitData hit)
    {
        return MagicSchools.IsMagic(hit.m_skill) && !BleedController.DealingBleed;
    }

    internal static float MagicOf(HitData hit)
    {
        HitData.DamageTypes d = hit.m_damage;
        // Fire 10, lightning 5 and plain 20 from a magic skill give 35; the same hit from another
        // skill, or on a bleed tick, gives 15.
        return d.m_fire + d.m_frost + d.m_lightning + d.m_spirit + (RawIsMagic(hit) ? d.m_damage : 0f);
    }

    internal static void ScaleMagic(HitData hit, float k)
    {
        hit.m_damage.m_fire      *= k;
        hit.m_damage.m_frost     *= k;
        hit.m_damage.m_lightning *= k;
        hit.m_damage.m_spirit    *= k;
        if (RawIsMagic(hit)) { hit.m_damage.m_damage *= k; }
    }

    // Runeward cuts the magic part of a hit, then the Rune Shell soaks what it can.
    internal static void Magic(Character c, HitData hit)
    {
        if (hit == null || !Is(c) || c.IsDead()) { return; }
        // Any hit that deals damage restarts the quiet timer Tick waits on, even when the shell
        // then soaks all of it.
        if (hit.GetTotalDamage() > 0f) { _shell.GetValue(c, k => new Shell()).LastHit = Time.time; }
        if (MonsterAbilities.Runeward != null && MonsterAbilities.Runeward.Value)
        {
            // RunewardPct 30 scales magic by 0.7; values over 100 clamp to a full cut.
            ScaleMagic(hit, 1f - Mathf.Clamp01(MonsterAbilities.RunewardPct.Value / 100f));
        }
        if (MonsterAbilities.RuneShell == null || !MonsterAbilities.RuneShell.Value) { return; }
        SE_ZallaRex_RuneShell shell = c.GetSEMan()?.GetStatusEffect(SE_ZallaRex_RuneShell.Hash) as SE_ZallaRex_RuneShell;
        float magic = MagicOf(hit);
        if (shell == null || shell.Amount <= 0f || magic <= 0f) { return; }
        // A shell of 40 against 100 magic soaks 40 and leaves 60 (scale 0.6). A shell of 200
        // against 100 soaks all of it (scale 0) and keeps 100.
        float soak = Mathf.Min(shell.Amount, magic);
        ScaleMagic(hit, (magic - soak) / magic);
        shell.Amount -= soak;
        // A pool at or under 0.5 counts as spent: the status is ended and a ring marks the break.
        if (shell.Amount > 0.5f) { return; }
        MonsterAbilities.EndSoon(c.GetSEMan(), SE_ZallaRex_RuneShell.Hash);
        Ring(c, new Vector3(0.35f, 0.6f, 1f));
    }

    private static void Ring(Character c, Vector3 color)
    {
        try { ZPackage p = new ZPackage(); p.Write(15); p.Write(c.GetCenterPoint()); p.Write(1.4f); p.Write(color); PalVisuals.SendPackage(p); } catch { }
    }

    // Rune Shell: once a second, grown back to full after a quiet spell.
    internal static void Tick(MonsterAI ai)
    {
        if (MonsterAbilities.RuneShell == null || !MonsterAbilities.RuneShell.Value) { return; }
        Character c = ai.GetComponent<Character>();
        if (!Is(c) || c.IsDead() || c.IsTamed()) { return; }
        Shell st = _shell.GetValue(c, k => new Shell());
        if (Time.time < st.Next) { return; }
        // Next is set before the star check, so dvergr below RuneShellLevel are also checked only
        // once a second.
        st.Next = Time.time + 1f;
        if (MonsterControl.Stars(c) < MonsterAbilities.RuneShellLevel.Value) { return; }
        // The full pool is a share of max health: 500 health at RuneShellPct 20 gives 100.
        float full = c.GetMaxHealth() * Mathf.Max(0f, MonsterAbilities.RuneShellPct.Value) / 100f;
        if (full <= 0f) { return; }
        SEMan se = c.GetSEMan();
        SE_ZallaRex_RuneShell shell = se.GetStatusEffect(SE_ZallaRex_RuneShell.Hash) as SE_ZallaRex_RuneShell;
        if (shell != null && shell.Amount >= full - 0.5f) { return; }
        // Waits RuneShellRegrow seconds, at least 1, after the last hit. A dvergr with no shell
        // that was never hit skips the wait.
        if ((shell != null || st.LastHit > 0f) && Time.time - st.LastHit < Mathf.Max(1f, MonsterAbilities.RuneShellRegrow.Value)) { return; }
        if (shell == null) { shell = se.AddStatusEffect(SE_ZallaRex_RuneShell.Hash, true) as SE_ZallaRex_RuneShell; }
        if (shell == null) { return; }
        bool regrown = st.LastHit > 0f;
        shell.Amount = full;
        if (regrown) { Ring(c, new Vector3(0.5f, 0.75f, 1f)); }
    }

    // Hardy: ranged physical damage is cut.
    internal static void Before(Character c, HitData hit)
    {
        if (hit == null || !hit.m_ranged || MonsterAbilities.Hardy == null || !MonsterAbilities.Hardy.Value || !Is(c)) { return; }
        if (MonsterControl.Stars(c) < MonsterAbilities.HardyLevel.Value) { return; }
        // HardyPct 40 leaves 0.6 of blunt, slash and pierce; the elemental parts of a ranged hit
        // are untouched.
        float k = 1f - Mathf.Clamp01(MonsterAbilities.HardyPct.Value / 100f);
        hit.m_damage.m_blunt  *= k;
        hit.m_damage.m_slash  *= k;
        hit.m_damage.m_pierce *= k;
    }
}
