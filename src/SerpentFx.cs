/*
 * Strengthens configured serpents at or above a star level. Tick runs once a second per AI: it
 * keeps Storm Fury present exactly while the environment name holds "storm", counts how long the
 * serpent has held a target, and writes that count of hunger steps to the ZDO. Damage reads the
 * storm state and the stored steps to build a multiplier, and the Hunger effect shows the same
 * percentage and adds swim speed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// A configured serpent in a storm bites harder and swims faster, and its appetite grows the longer
// it holds a target. Gated on MonsterControl.Stars like every other monster toggle.
internal static class SerpentFx
{
    /// <summary>
    /// ZDO key holding the whole number of hunger steps built up on the current target.
    /// </summary>
    private static readonly int ZdoHunger = "ZallaRex_Hunger".GetStableHashCode();
    private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
    private static readonly ConditionalWeakTable<Character, object> _is = new ConditionalWeakTable<Character, object>();
    private static readonly object Yes = new object();
    private static readonly object No = new object();
    private sealed class State
    {
        public bool On;
        public float Next;
        /// <summary>
        /// -1 means no target is being held; otherwise it is the time the hold began.
        /// </summary>
        public float Since = -1f;
    }

    private static HashSet<string> _who;

    private static bool Is(Character c)
    {
        if (c == null || c.IsPlayer()) return false;
        if (_who == null)
        {
            _who = new HashSet<string>();
            foreach (string m in ((MonsterAbilities.SerpentMonsters?.Value ?? "Serpent")).Split(','))
                if (m.Trim().Length > 0) _who.Add(m.Trim());
        }
        // The name match is cached per Character, but the star check runs on every call.
        return _is.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes
            && MonsterControl.Stars(c) >= MonsterAbilities.SerpentLevel.Value;
    }

    private static bool Storm()
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        // Any environment whose name contains "storm", in any case, counts as a storm.
        return env != null && env.m_name != null && env.m_name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Damage a serpent deals, scaled by storm and accrued appetite.
    internal static float Damage(Character attacker, Character target, HitData hit)
    {
        if (MonsterAbilities.StormFury == null || !Is(attacker)) return 1f;
        float m = 1f;
        if (MonsterAbilities.StormFury.Value && Storm())
            m *= 1f + Mathf.Max(0f, MonsterAbilities.StormFuryDamage.Value) / 100f;
        if (MonsterAbilities.AbyssalHunger.Value) m *= 1f + HungerPct(attacker) / 100f;
        return m;
    }

    private static float HungerPct(Character c)
    {
        ZNetView nv = c.GetComponent<ZNetView>();
        float steps = nv != null && nv.IsValid() ? nv.GetZDO().GetInt(ZdoHunger, 0) : 0;
        // Example: 3 steps at HungerPer 10 with HungerMax 25 gives 25, the cap.
        return Mathf.Min(steps * Mathf.Max(0f, MonsterAbilities.HungerPer.Value),
            Mathf.Max(0f, MonsterAbilities.HungerMax.Value));
    }

    // Once a second: storm status and mounting appetite, the appetite stored on the ZDO.
    internal static void Tick(MonsterAI ai)
    {
        if (MonsterAbilities.StormFury == null) return;
        Character c = ai.GetComponent<Character>();
        // Whether this AI counts as a serpent, stars included, is decided at its first Tick and
        // kept.
        State s = _state.GetValue(ai, a => new State { On = Is(c) });
        if (!s.On || Time.time < s.Next) return;
        s.Next = Time.time + 1f;
        if (c == null || c.IsDead() || c.IsTamed()) return;

        SEMan se = c.GetSEMan();
        bool want = MonsterAbilities.StormFury.Value && Storm();
        if (want && !se.HaveStatusEffect(SE_ZallaRex_StormFury.Hash)) se.AddStatusEffect(SE_ZallaRex_StormFury.Hash, true);
        else if (!want && se.HaveStatusEffect(SE_ZallaRex_StormFury.Hash)) se.RemoveStatusEffect(SE_ZallaRex_StormFury.Hash, true);

        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        int steps = 0;
        if (MonsterAbilities.AbyssalHunger.Value && ai.GetTargetCreature() != null)
        {
            // The hold clock starts at the first tick that sees a target; losing the target or
            // turning hunger off resets it.
            if (s.Since < 0f) s.Since = Time.time;
            // Example: HungerEvery 5 and a 12-second hold give 2 steps; intervals under 1 second
            // count as 1.
            steps = Mathf.FloorToInt((Time.time - s.Since) / Mathf.Max(1f, MonsterAbilities.HungerEvery.Value));
        }
        else s.Since = -1f;
        // Writes only when the count changes, so a steady count does not touch the ZDO.
        if (nv.GetZDO().GetInt(ZdoHunger, 0) != steps) nv.GetZDO().Set(ZdoHunger, steps);

        // The percentage is read back from the ZDO value just written, the same value Damage uses.
        float pct = HungerPct(c);
        SE_ZallaRex_Hunger h = se.GetStatusEffect(SE_ZallaRex_Hunger.Hash) as SE_ZallaRex_Hunger;
        if (pct > 0f && h == null) h = se.AddStatusEffect(SE_ZallaRex_Hunger.Hash, true) as SE_ZallaRex_Hunger;
        if (h != null)
        {
            // Removed at zero and otherwise updated each tick, so the label follows the current
            // appetite.
            if (pct <= 0f) se.RemoveStatusEffect(SE_ZallaRex_Hunger.Hash, true);
            else h.Set(pct);
        }
    }
}

// Storm Fury: a serpent in a storm bites harder and swims faster. IZallarexNoTimer so Extend-and-Refresh
// never grows it: when the storm goes, Tick drops the effect until the next storm.
public class SE_ZallaRex_StormFury : SE_Stats, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_StormFury";
    public static readonly int Hash = SEName.GetStableHashCode();

    public override void Setup(Character character)
    {
        m_ttl = 0f;
        // Example: StormFuryMove 25 gives a speed modifier of 0.25; when unregistered it is also
        // 0.25.
        m_speedModifier = MonsterAbilities.StormFuryMove != null
            ? Mathf.Max(0f, MonsterAbilities.StormFuryMove.Value) / 100f : 0.25f;
        m_tooltip = "Storm Fury: biting harder and swimming faster in the storm";
        base.Setup(character);
    }
}

// Abyssal Hunger: the appetite mounts the longer a serpent holds its quarry, and the appetite shows.
// Label + tooltip carry the live percentage.
public class SE_ZallaRex_Hunger : SE_Stats, IZallarexLabel, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_Hunger";
    public static readonly int Hash = SEName.GetStableHashCode();
    public float Pct;

    public string Label => "+" + Pct.ToString("0") + "%";

    public override void Setup(Character character)
    {
        // No timer: SerpentFx.Tick removes the effect when the appetite drops to zero.
        m_ttl = 0f;
        base.Setup(character);
    }

    internal void Set(float pct)
    {
        Pct = pct;
        // Speed follows the same percentage as damage: 20% appetite gives a 0.2 speed modifier.
        m_speedModifier = pct / 100f;
    }

    public override string GetIconText() => Label;

    public override string GetTooltipString()
        => "Abyssal Hunger: " + Pct.ToString("0") + "% more damage and faster swimming";
}
