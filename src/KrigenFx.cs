/*
 * Gives configured Krigen two abilities. Tick checks once a second whether a Hexen with the same
 * tamed state is within range, and adds or removes the Jotun Pride effect to match. Before cuts
 * incoming damage while that effect is on. Dealt adds frost damage to a Krigen's hits once it
 * reaches the star level. Krigen and Hexen name sets are built from config on first use and kept.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace ZallaRex;

// Krigen abilities: Jotun Pride (less damage taken near a Hexen) and Frost Blade (extra frost damage).
internal static class KrigenFx
{
    private static readonly ConditionalWeakTable<Character, object> _krigen = new ConditionalWeakTable<Character, object>();
    /// <summary>
    /// A one-element array per AI holds the next time the proximity check may run, so it can be
    /// changed in place.
    /// </summary>
    private static readonly ConditionalWeakTable<MonsterAI, float[]> _next = new ConditionalWeakTable<MonsterAI, float[]>();
    private static readonly object Yes = new object();
    private static readonly object No = new object();
    private static HashSet<string> _krigenNames, _hexenNames;
    private static HashSet<string> List(ref HashSet<string> set, ConfigEntry<string> e, string def)
    {
        if (set == null)
        {
            set = new HashSet<string>();
            foreach (string m in ((e?.Value ?? def)).Split(','))
                if (m.Trim().Length > 0) set.Add(m.Trim());
        }
        return set;
    }
    private static bool IsKrigen(Character c)
        => c != null && !c.IsPlayer()
            && _krigen.GetValue(c, k => List(ref _krigenNames, MonsterAbilities.KrigenMonsters, "JotunWarrior").Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
    internal static void Tick(MonsterAI ai)
    {
        if (MonsterAbilities.JotunPride == null || !MonsterAbilities.JotunPride.Value) return;
        Character c = ai.GetComponent<Character>();
        // The Krigen check runs on every call; only the proximity scan is limited to once a
        // second.
        if (!IsKrigen(c)) return;
        float[] next = _next.GetValue(ai, a => new float[1]);
        if (Time.time < next[0]) return;
        next[0] = Time.time + 1f;
        // The star check comes after the timer update, so an under-starred Krigen is also checked
        // only once a second.
        if (c.IsDead() || MonsterControl.Stars(c) < MonsterAbilities.JotunPrideLevel.Value) return;
        var hexen = List(ref _hexenNames, MonsterAbilities.HexenMonsters, "JotunWitch");
        float r = Mathf.Max(1f, MonsterAbilities.JotunPrideRange.Value);
        bool near = false;
        foreach (Character other in Character.GetAllCharacters())
            if (other != null && !other.IsDead() && other.IsTamed() == c.IsTamed() && hexen.Contains(Utils.GetPrefabName(other.gameObject))
                && Vector3.Distance(other.transform.position, c.transform.position) <= r) { near = true; break; }
        SEMan se = c.GetSEMan();
        bool has = se.HaveStatusEffect(SE_ZallaRex_JotunPride.Hash);
        // Adding only when absent and removing only when present means nothing changes while the
        // situation holds.
        if (near && !has) se.AddStatusEffect(SE_ZallaRex_JotunPride.Hash, true);
        else if (!near && has) se.RemoveStatusEffect(SE_ZallaRex_JotunPride.Hash, true);
    }
    // Jotun Pride: damage taken is cut while the effect is on.
    internal static void Before(Character c, HitData hit)
    {
        if (hit == null || MonsterAbilities.JotunPride == null || !MonsterAbilities.JotunPride.Value || !IsKrigen(c)) return;
        if (!c.GetSEMan().HaveStatusEffect(SE_ZallaRex_JotunPride.Hash)) return;
        // Example: JotunPridePct 30 scales every damage type by 0.7; 100 or more scales it to
        // zero.
        hit.m_damage.Modify(1f - Mathf.Clamp01(MonsterAbilities.JotunPridePct.Value / 100f));
    }
    internal static float Dealt(Character attacker, Character target, HitData hit)
    {
        if (hit == null || target == null || target == attacker || MonsterAbilities.FrostBlade == null
            || !MonsterAbilities.FrostBlade.Value || !IsKrigen(attacker)) return 1f;
        if (MonsterControl.Stars(attacker) < MonsterAbilities.FrostBladeLevel.Value) return 1f;
        // Additive: frost on top of the hit, a share of its total damage.
        float bonus = hit.GetTotalDamage() * Mathf.Max(0f, MonsterAbilities.FrostBladePct.Value) / 100f;
        if (bonus > 0f) hit.m_damage.m_frost += bonus;
        // The bonus goes into the hit directly, so the multiplier returned is always 1.
        return 1f;
    }
}

// Jotun Pride: Krigen near a Hexen take less damage.
public class SE_ZallaRex_JotunPride : SE_Stats, IZallarexLabel, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_JotunPride";
    public static readonly int Hash = SEName.GetStableHashCode();
    /// <summary>
    /// Falls back to 30 when the setting is not registered, giving "-30%".
    /// </summary>
    public string Label => "-" + ((MonsterAbilities.JotunPridePct != null ? MonsterAbilities.JotunPridePct.Value : 30f).ToString("0")) + "%";

    public override void Setup(Character character)
    {
        // A lifetime of zero leaves removal to KrigenFx.Tick.
        m_ttl = 0f;
        base.Setup(character);
    }

    public override string GetIconText() => Label;
    public override string GetTooltipString() => "Jotun Pride: " + Label + " damage taken while a Hexen is near";
}
