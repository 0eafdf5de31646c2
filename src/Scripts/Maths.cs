namespace ZallaRex;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

public static class ZallarexUtils
{
    // - a skill that unlocks at `learn` itself begins at rank 1
    // - rank climbs evenly from there and reaches the skill's max rank at ZallarexConfig.MaxLevel; LevelForRank inverts this
    public static int RankAt(ZallarexSkill s, int classLevel)
    {
        // Ranks count from the lower of RankFrom and RequiredLevel, but nothing is returned below
        // RequiredLevel. A skill whose RankFrom is lower can therefore already be above rank 1
        // when it unlocks.
        return classLevel >= s.RequiredLevel ? RankAt(Mathf.Min(s.RankFrom, s.RequiredLevel), s.MaxLevel, classLevel) : 0;
    }

    public static int LevelForRank(ZallarexSkill s, int rank)
    {
        // Never gives a level below RequiredLevel, even when the rank curve starts earlier.
        return Mathf.Max(s.RequiredLevel, LevelForRank(Mathf.Min(s.RankFrom, s.RequiredLevel), s.MaxLevel, rank));
    }

    public static int RankAt(int learn, int maxRank, int classLevel)
    {
        if (classLevel < learn) return 0;
        // top is at least learn, so the division below never divides by zero.
        int top = Mathf.Max(learn, ZallarexConfig.MaxLevel.Value);
        // Example with learn 10, max rank 5 and MaxLevel 50: at level 30 the rank is 1 + 20*4/40 =
        // 3. Integer division rounds down.
        return maxRank <= 1 || top <= learn ? Mathf.Max(1, maxRank) : Mathf.Clamp(1 + (classLevel - learn) * (maxRank - 1) / (top - learn), 1, maxRank);
    }

    public static int LevelForRank(int learn, int maxRank, int rank)
    {
        if (rank <= 1) return learn;
        int top = Mathf.Max(learn, ZallarexConfig.MaxLevel.Value);
        // Rounding up makes this the first level at which RankAt reaches the rank. For rank 3 in
        // the same example it gives 10 + ceil(80/4) = 30.
        return maxRank <= 1 ? learn : learn + Mathf.CeilToInt((float)((rank - 1) * (top - learn)) / (maxRank - 1));
    }

    // The rank a skill has right now. Passives run off the class tree, the others off the class level. The epic-loot bonus is added on top.
    public static int CurrentRank(ZallarexSkill s)
    {
        if (s?.Owner == null || Progress.Current != s.Owner) return 0;
        int rank = s.IsPassive ? ClassTree.Rank(s) : RankAt(s, Progress.Level(s.Owner));
        // The bonus applies only to a skill already learned, so it can never unlock one.
        return rank <= 0 ? 0 : rank + EpicLootStats.RankBonus(s.Key);
    }

    // t runs 0 at rank 1 to 1 at the skill's own rank cap. Past the cap it keeps extending unless pastTop is false.
    private static float T(ZallarexSkill s, int level, bool pastTop)
    {
        int max = s.MaxLevel;
        // A level of zero or below, the default, means the skill's own current level.
        if (level <= 0) level = Mathf.Max(1, s.Level);
        if (max <= 1)
            return pastTop && level > 1 ? level - 1 : 0f;
        // Example with a cap of 5: level 3 gives t = 0.5, and level 7 gives 1.5 when pastTop is
        // set.
        float raw = Mathf.Max(0f, (float)(level - 1) / (max - 1));
        return pastTop ? raw : Mathf.Min(1f, raw);
    }

    private static float Lerp(ZallarexSkill s, ConfigEntry<float> min, ConfigEntry<float> max, int level, bool pastTop = true)
    {
        if (min == null) return 0f;
        if (max == null) return min.Value;
        float v = Mathf.LerpUnclamped(min.Value, max.Value, T(s, level, pastTop));
        // When both ends are non-negative, carrying a falling value past the cap stops at 0 rather
        // than turning negative.
        return min.Value >= 0f && max.Value >= 0f ? Mathf.Max(0f, v) : v;
    }

    public static float CalculateSkillValue(ZallarexSkill s, int level = -1)
    {
        return CurvedValue(s, level) * (1f + Talents.SkillPct(s.Key, "value"));
    }

    // ValueCurve is the exponent applied to how far t has come: above 1 the early ranks are nearly flat and the jump happens up top, below 1 the gain is front-loaded and tapers toward the top, and 1 is a straight line.
    private static float CurvedValue(ZallarexSkill s, int level)
    {
        var d = s.Definition;
        float curve = d.ValueCurve != null ? Mathf.Clamp(d.ValueCurve.Value, 0.5f, 3f) : 1f;
        // A straight curve, or one with a missing end, goes through the plain Lerp.
        if (Mathf.Approximately(curve, 1f) || d.MinLvlValue == null || d.MaxLvlValue == null)
            return Lerp(s, d.MinLvlValue, d.MaxLvlValue, level);
        float t = T(s, level, true);
        float f;
        if (t <= 1f || s.MaxLevel <= 1) f = Mathf.Pow(Mathf.Max(0f, t), curve);
        else
        {
            // Past the cap the value goes on in a straight line at the slope of the last rank's step.
            int n = s.MaxLevel;
            // The slope of the last step is (n-1)·(1 − ((n-2)/(n-1))^curve), so the value has no
            // jump at t = 1. With n = 5 and curve 2 the slope is 4·(1 − 0.5625) = 1.75, so t =
            // 1.25 gives f = 1.4375.
            f = 1f + (t - 1f) * (n - 1) * (1f - Mathf.Pow((n - 2f) / (n - 1f), curve));
        }
        float value = Mathf.LerpUnclamped(d.MinLvlValue.Value, d.MaxLvlValue.Value, f);
        return d.MinLvlValue.Value >= 0f && d.MaxLvlValue.Value >= 0f ? Mathf.Max(0f, value) : value;
    }

    public static float CalculateSkillCooldown(ZallarexSkill s, int level = -1, bool excludeGreenUpgrades = false)
    {
        // Cooldown, cost and charge time stop at the cap instead of carrying on past it.
        return Lerp(s, s.Definition.MinLvlCooldown, s.Definition.MaxLvlCooldown, level, false)
            * Balance.CooldownFactor(s.Key, s.Definition.MinLvlCooldown != null ? s.Definition.MinLvlCooldown.Value : 0f);
    }

    public static float CalculateSkillManacost(ZallarexSkill s, int level = -1, bool unused = false)
    {
        return RankCost(s, level) * Balance.CostFactor(s.Key);
    }

    public static float CalculateSkillBaseManacost(ZallarexSkill s, int level = -1)
    {
        return RankCost(s, level);
    }

    // A cost declared as a share of Eitr is that share of the character's own pool at the level the rank needs.
    private static float RankCost(ZallarexSkill s, int level)
    {
        var d = s.Definition;
        float pct = d.CostPoolPct != null ? d.CostPoolPct.Value : 0f;
        if (pct <= 0f || s.Owner == null) return Lerp(s, d.MinLvlManacost, d.MaxLvlManacost, level, false);
        if (level <= 0) level = Mathf.Max(1, s.Level);
        // Ranks above the cap cost the same as the cap.
        int shown = Mathf.Clamp(level, 1, s.MaxLevel);
        int lv = LevelForRank(s, shown);
        // pct is a percentage: 5 means 5% of the Eitr pool at that level.
        return Mathf.Max(0f, PrimaryStats.NakedEitr(s.Owner.Id, lv) * pct / 100f);
    }

    public static float CalculateSkillDuration(ZallarexSkill s, int level = -1)
    {
        return Lerp(s, s.Definition.MinLvlDuration, s.Definition.MaxLvlDuration, level) * (1f + Talents.SkillPct(s.Key, "duration"));
    }

    public static float CalculateSkillChargeTime(ZallarexSkill s, int level)
    {
        return Lerp(s, s.Definition.MinLvlChargeTime, s.Definition.MaxLvlChargeTime, level, false);
    }

    public static float CalculateSkillAoe(ZallarexSkill s, int level = -1)
    {
        var d = s.Definition;
        if (d.MinLvlAoE == null) return 0f;
        float v = d.MaxLvlAoE == null ? d.MinLvlAoE.Value : Mathf.LerpUnclamped(d.MinLvlAoE.Value, d.MaxLvlAoE.Value, T(s, level, true));
        return v * (1f + Talents.SkillPct(s.Key, "aoe"));
    }

    public static bool InWater()
    {
        return Player.m_localPlayer != null && (Player.m_localPlayer.IsSwimming() || Player.m_localPlayer.InWater());
    }

    public static Vector3 GetPerfectEyePosition()
    {
        Player p = Player.m_localPlayer;
        return p.m_eye.position + p.m_eye.right * 0.3f + Vector3.up * 0.5f;
    }

    static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

    // Plays the first trigger that resolves from a "Clip|@Prefab|Fallback" list on the player's body, and returns silently when nothing resolves. A "@Prefab" token borrows that item's own attack animation.
    public static void PlayAnimation(Player p, string anim)
    {
        if (p == null || string.IsNullOrEmpty(anim)) return;
        foreach (var tok in anim.Split('|'))
        {
            string t = TriggerFor(tok.Trim());
            // A token that does not resolve is skipped. At most one trigger is ever set.
            if (string.IsNullOrEmpty(t)) continue;
            Zanim.Invoke(p)?.SetTrigger(t);
            return;
        }
    }

    // "@Prefab" to the trigger that prefab's own attack plays, or null where the prefab has no attack to borrow. Anything else is taken as a trigger already.
    private static string TriggerFor(string anim)
    {
        if (string.IsNullOrEmpty(anim)) return null;
        if (anim[0] != '@') return anim;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(anim.Substring(1)) : null;
        var atk = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
        if (atk == null || string.IsNullOrEmpty(atk.m_attackAnimation)) return null;
        // For an attack with more than one chain level, the trigger used is the animation name
        // with "0" appended.
        return atk.m_attackChainLevels > 1 ? atk.m_attackAnimation + "0" : atk.m_attackAnimation;
    }

    public static List<Player> PlayersNear(Vector3 pos, float range)
    {
        List<Player> list = new List<Player>();
        Player.GetPlayersInRange(pos, range, list);
        return list;
    }
}
