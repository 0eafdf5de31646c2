/*
 * Defines a skill's configurable data, an abstract skill base that tracks charges and cooldowns, a
 * class that owns skills and talents, and a global class registry. A cast calls StartCooldown,
 * which spends a charge and starts a recharge timer if none is running. The Charges getter refills
 * lazily: each time it is read, it grants one charge per elapsed cooldown period. MaxCharges
 * combines the config list with talent stats and is cached briefly, because the gauges read it
 * often. Classes are registered once per Id, and all lookups are linear scans that return the
 * first match.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace ZallaRex;

/// <summary>
/// Holds one skill's data and config entries; the base skill reads MaxLevel and RequiredLevel from
/// here and guards against null entries.
/// </summary>
public sealed class SkillDef
{
    public string _InternalName;
    public string Name;
    public string Description;
    public string Video;
    public string Animation;
    public float AnimationTime;
    public ConfigEntry<string> CastAnim;
    public Func<float> CastAnimSpeed;
    public ConfigEntry<float> MinLvlValue, MaxLvlValue;
    public ConfigEntry<float> MinLvlManacost, MaxLvlManacost;
    public ConfigEntry<float> MinLvlCooldown, MaxLvlCooldown;
    public ConfigEntry<float> MinLvlDuration, MaxLvlDuration;
    public ConfigEntry<float> MinLvlChargeTime, MaxLvlChargeTime;
    public ConfigEntry<int> MinLvlAoE, MaxLvlAoE;
    public ConfigEntry<int> MaxLevel;
    public ConfigEntry<int> RequiredLevel;
    public ConfigEntry<int> LevelingStep;
    public ConfigEntry<float> ValueCurve;
    public ConfigEntry<float> CostPoolPct;
    public Sprite Icon;
}

public abstract class ZallarexSkill
{
    public ZallarexClass Owner;
    /// <summary>
    /// This reference is readonly but the object is mutable, so subclasses fill in its fields.
    /// </summary>
    protected readonly SkillDef _definition = new();

    protected ConfigEntry<string> ChargesCfg;

    public SkillDef Definition => _definition;
    public string Key => _definition._InternalName;
    public string Name => _definition.Name;
    public string Description => _definition.Description;
    /// <summary>
    /// A missing config entry, or a value below 1, yields 1.
    /// </summary>
    public virtual int MaxLevel => _definition.MaxLevel != null ? Mathf.Max(1, _definition.MaxLevel.Value) : 1;
    public int RequiredLevel => _definition.RequiredLevel != null ? Mathf.Max(1, _definition.RequiredLevel.Value) : 1;
    public virtual int RankFrom => RequiredLevel;
    /// <summary>
    /// Level is recomputed on each read through ZallarexUtils.CurrentRank.
    /// </summary>
    public virtual int Level => ZallarexUtils.CurrentRank(this);
    public virtual string GetSpecialTags() => "";

    public virtual string School => "";

    public virtual string BuildDescription() => Description;
    public virtual string DescribeAtRank(int rank) => Description;
    /// <summary>Per-class resource spend on cast.</summary>
    public virtual CostType _costType => CostType.None;
    public virtual Color SkillColor => Color.white;
    public virtual bool IsPassive => false;

    /// <summary>Can the skill be cast on demand by right-click.</summary>
    public virtual bool CanRightClickCast => !IsPassive;
    public virtual Sprite Icon => _definition.Icon;

    public virtual bool FromTalent => false;

    public virtual string LockedText => $"Unlocks at level {RequiredLevel}";

    public abstract void Execute(Func<bool> stopCondition);
    public abstract bool CanExecute();

    /// <summary>Cast count before cooldown — read from the Charge Count config, else 1.</summary>
    public int ChargesAt(int level)
    {
        int c = 1;
        if (ChargesCfg != null && !string.IsNullOrEmpty(ChargesCfg.Value))
        {
            // The config is a comma list indexed by level: with "1,1,2", level 3 gives index 2 and
            // the value 2, and level 5 clamps to the last entry, also 2.
            var parts = ChargesCfg.Value.Split(',');
            // A negative level means "use the current Level" and also turns on the talent bonus
            // below.
            int idx = Mathf.Clamp((level < 0 ? Level : level) - 1, 0, parts.Length - 1);
            // An entry that fails to parse falls back to 1.
            if (!int.TryParse(parts[idx].Trim(), out c)) c = 1;
        }
        // Talent bonuses apply only to live queries: config 2 plus a skill talent of 1 gives 3;
        // the three stats are summed, then rounded.
        if (level < 0)
            c += Mathf.RoundToInt(Talents.Stat("skill:" + Key + ":charges")
                                  + Talents.Stat("skill:*:charges")
                                  + (string.IsNullOrEmpty(School) ? 0f : Talents.Stat("school:" + School.ToLowerInvariant() + ":charges")));
        // The result is never below 1, even when the stats are negative.
        return Mathf.Max(1, c);
    }

    // ChargesAt with level<0 reads Talents.Stat for "skill:<Key>:charges" every call.
    // Charges getter runs per UI tick per slot — cache for 0.25s.
    int _maxChargesCache = -1;
    float _maxChargesUntil;
    public int MaxCharges
    {
        get
        {
            float t = Time.unscaledTime;
            // The value is recomputed when there is no cache, when it has expired, or when the
            // clock reads more than 0.75s earlier than the time it was cached.
            if (_maxChargesCache < 0 || t >= _maxChargesUntil || t < _maxChargesUntil - 1f) { _maxChargesCache = ChargesAt(-1); _maxChargesUntil = t + 0.25f; }
            return _maxChargesCache;
        }
    }

    /// <summary>
    /// -1 means "full"; the getter replaces it with the current maximum.
    /// </summary>
    int _charges = -1;

    /// <summary>Usable cast count. Each cast spends one; charges come back
    /// one per cooldown.</summary>
    public int Charges
    {
        get
        {
            int max = MaxCharges;
            // If the maximum drops below the stored count, the count is clamped down to it.
            if (_charges < 0 || _charges > max) _charges = max;
            // This is the catch-up refill. With max 3, 0 charges, a 10s total and the end at 100,
            // a read at 115 grants one charge (end becomes 110), then another (end becomes 120),
            // and returns 2.
            while (_charges < max && _cdEnd > 0 && Time.time >= _cdEnd)
            {
                _charges++;
                // The next period chains from the previous end, not from now; once the charges are
                // full, the timer is cleared to 0.
                if (_charges < max) _cdEnd += _cdTotal; else _cdEnd = 0;
            }
            return _charges;
        }
    }

    // Cast-to-cast gap that's not the full cd — ChargeGap config (default 0.75s).
    float _gapEnd;

    /// <summary>Spend one charge; the recharge timer starts if none is running.</summary>
    public void StartCooldown(float seconds, bool unused = false)
    {
        // Negative durations are clamped to 0.
        seconds = Mathf.Max(0f, seconds);
        // A single-charge skill is a plain cooldown; the charge count stays reset to "full" and
        // only the timer matters.
        if (MaxCharges <= 1) { _charges = -1; _cdTotal = seconds; _cdEnd = Time.time + seconds; return; }
        // Reading Charges first applies any pending refills before one is spent.
        _charges = Mathf.Max(0, Charges - 1);
        // A recharge that is already running keeps its end time, so casting mid-recharge does not
        // extend it.
        if (_cdEnd <= 0f || _cdEnd < Time.time) { _cdTotal = seconds; _cdEnd = Time.time + seconds; }
        // The short gap end is what CooldownLeft reports while charges remain; with no config
        // entry it defaults to 0.75s.
        _gapEnd = Time.time + Mathf.Max(0f, ZallarexConfig.ChargeGap != null ? ZallarexConfig.ChargeGap.Value : 0.75f);
    }

    /// <summary>
    /// Time.time is used for both values; 0 means no timer is running.
    /// </summary>
    float _cdEnd;
    float _cdTotal;

    /// <summary>Cooldown gauge. With charges: 0 while charges remain (shown
    /// separately as dots; only the small gap counts down), then the recharge.</summary>
    public float CooldownLeft
    {
        get
        {
            // For a single-charge skill this is just the remaining time.
            if (MaxCharges <= 1) return Mathf.Max(0f, _cdEnd - Time.time);
            // With no charges left, this shows the time until the next charge.
            if (Charges <= 0)    return Mathf.Max(0f, _cdEnd - Time.time);
            return Mathf.Max(0f, _gapEnd - Time.time);
        }
    }

    /// <summary>0 = ready, 1 = just cast. Shrinks evenly over the cooldown.</summary>
    public float CooldownFraction
    {
        get
        {
            // With charges left, readiness is the cast gap plus Charges, not the recharge timer.
            if (MaxCharges > 1 && Charges > 0) return 0f;
            // Guards the division when no cooldown has been recorded.
            if (_cdTotal <= 0) return 0f;
            return Mathf.Clamp01(Mathf.Max(0f, _cdEnd - Time.time) / _cdTotal);
        }
    }

    /// <summary>Charge recharge progress 0..1 (0 when no charge regen is pending).</summary>
    public float RechargeFraction
    {
        get
        {
            if (MaxCharges <= 1 || Charges >= MaxCharges) return 0f;
            if (_cdTotal <= 0) return 0f;
            // With a 10s total and 4s left, this gives 0.6.
            return Mathf.Clamp01(1f - (_cdEnd - Time.time) / _cdTotal);
        }
    }

    /// <summary>
    /// Clears all timers and marks the charges full.
    /// </summary>
    public void ResetCooldown() { _cdEnd = 0; _cdTotal = 0; _gapEnd = 0; _charges = -1; }
    public void RestoreCooldown(float left)
    {
        // Zero or negative remaining time leaves the state untouched.
        if (left <= 0) return;
        _charges = -1; _gapEnd = 0;
        // The total is at least the remaining time, so the fraction stays within 0..1; the charges
        // go back to full.
        _cdTotal = Mathf.Max(left, ZallarexUtils.CalculateSkillCooldown(this));
        _cdEnd = Time.time + left;
    }
    public void RefundCharge()
    {
        int max = MaxCharges;
        // For a single-charge skill, a refund simply makes it ready.
        if (max <= 1) { ResetCooldown(); return; }
        int c = Charges;
        if (c >= max) return;
        _charges = c + 1;
        // Refilling to the maximum stops the recharge; otherwise the running timer continues.
        if (_charges >= max) { _cdEnd = 0; _cdTotal = 0; }
        // The gap is cleared so the refunded charge is usable at once in the gauge.
        _gapEnd = 0;
    }
    public void ReduceCooldown(float seconds)
    {
        // When no timer is running, there is nothing to shorten.
        if (seconds <= 0 || _cdEnd <= 0) return;
        _cdEnd -= seconds;
        // Multi-charge skills keep the past end time, so the Charges getter's loop grants the owed
        // charges on its next read.
        if (MaxCharges <= 1 && _cdEnd <= Time.time) { _cdEnd = 0; _cdTotal = 0; }
    }

    // Live cost formulas — default = ZallarexUtils.
    public virtual float CurrentCost => ZallarexUtils.CalculateSkillManacost(this);
    public virtual float BaseCost => ZallarexUtils.CalculateSkillBaseManacost(this);
}

/// <summary>
/// Groups a class's skills and talents; its identity fields are fixed at construction.
/// </summary>
public sealed class ZallarexClass
{
    public readonly string Id, Name, Description, Resource, IconFile;
    public readonly Color Color;
    public Sprite Icon;
    public readonly List<ZallarexSkill> Skills = new();
    public readonly List<TalentDef> Talents = new();
    public readonly string[] TreeNames = { "Spec 1", "Spec 2", "Spec 3", "Class" };
    public readonly string[] TreeRoles = { "", "", "" };
    public readonly string[] TreeFocus = { "", "", "" };

    public ZallarexClass(string id, string name, string description, string resource, Color color, string iconFile)
    {
        Id = id; Name = name; Description = description; Resource = resource; Color = color; IconFile = iconFile;
    }

    /// <summary>
    /// This sets the skill's Owner before storing it and returns it typed as T, so the caller can
    /// keep the concrete skill.
    /// </summary>
    public T Add<T>(T skill) where T : ZallarexSkill { skill.Owner = this; Skills.Add(skill); return skill; }

    public ZallarexSkill GetSkill(string key)
    {
        // Returns the first skill with a matching key, or null.
        foreach (var s in Skills) if (s.Key == key) return s;
        return null;
    }

    public TalentDef GetTalent(string id)
    {
        foreach (var t in Talents) if (t.Id == id) return t;
        return null;
    }
}

public static class Classes
{
    /// <summary>
    /// A process-wide list that every lookup scans in insertion order.
    /// </summary>
    public static readonly List<ZallarexClass> All = new();
    public static ZallarexClass Get(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var c in All) if (c.Id == id) return c;
        return null;
    }
    /// <summary>Register a class once per Id.</summary>
    public static void Register(ZallarexClass c) { if (Get(c.Id) == null) All.Add(c); }
    /// <summary>
    /// Returns the school of the first skill found with this key across all classes, or "" when the
    /// id is empty, nothing matches, or the school is null.
    /// </summary>
    public static string SchoolOf(string skillId)
    {
        if (string.IsNullOrEmpty(skillId)) return "";
        foreach (var c in All) foreach (var s in c.Skills) if (s.Key == skillId) return s.School ?? "";
        return "";
    }
}
