// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode(), s_statusEffectSpirit = "Spirit".GetStableHashCode(), s_statusEffectPoison = "Poison".GetStableHashCode(),
        s_statusEffectFrost = "Frost".GetStableHashCode(), s_statusEffectLightning = "Lightning".GetStableHashCode();
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (nameHash == 0) return null;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.InvokeRPC("RPC_AddStatusEffect", nameHash, resetTime, itemLevel, skillLevel);   // another game's character: added there
            return null;
        }
        StatusEffect have = GetStatusEffect(nameHash);
        StatusEffect prefab = have ?? (ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null);
        return prefab != null ? AddStatusEffect(prefab, resetTime, itemLevel, skillLevel, variant) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime)
            {
                have.ResetTime();
                have.SetLevel(itemLevel, skillLevel);
            }
            return have;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { return RemoveStatusEffect(GetStatusEffect(nameHash), quiet); }

    /// <summary>
    /// quiet is ignored in this stub, so Stop always plays the stop effects and shows the stop
    /// message, unlike the game, where a quiet removal drops the stop message.
    /// </summary>
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se, quiet);
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.Find(se => se.NameHash() == nameHash); }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void OnDamaged(HitData hit, Character attacker) { foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyStagger(float baseValue, ref float use) { foreach (StatusEffect se in m_statusEffects) se.ModifyStagger(baseValue, ref use); }
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref value); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain); }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (StatusEffect se in m_statusEffects) se.ModifyNoise(baseNoise, ref noise); }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (StatusEffect se in m_statusEffects) se.ModifyStealth(baseStealth, ref stealth); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyArmor(float baseArmor, ref float armor) { foreach (StatusEffect se in m_statusEffects) se.ModifyArmor(baseArmor, ref armor); }
    public void ModifyTimedBlockBonus(ref float timedBlockBonus) { foreach (StatusEffect se in m_statusEffects) se.ModifyTimedBlockBonus(ref timedBlockBonus); }
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref modifiers); }
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { Vector3 baseJump = jump; foreach (StatusEffect se in m_statusEffects) se.ModifyJump(baseJump, ref jump); }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "", m_startMessage = "", m_stopMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft, m_stopMessageType = MessageHud.MessageType.TopLeft;
    public Sprite m_icon;
    public bool m_flashIcon, m_cooldownIcon;
    public float m_ttl, m_time;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    public GameObject[] m_startEffectInstances;
    public Character m_character;

    public int NameHash() { return name.GetStableHashCode(); }
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
    public virtual bool CanAdd(Character character) { return true; }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startMessage.Length > 0) character.Message(m_startMessageType, m_startMessage);
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform, character.GetRadius() * 2f);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel) {}
    public virtual void SetAttacker(Character attacker) {}
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual void Stop()
    {
        if (m_startEffectInstances != null) foreach (GameObject go in m_startEffectInstances) if (go != null) Destroy(go);
        m_startEffectInstances = null;
        if (m_character == null) return;
        m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform, 1f);
        if (m_stopMessage.Length > 0) m_character.Message(m_stopMessageType, m_stopMessage);
    }

    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public virtual string GetTooltipString() { return m_tooltip; }
    public virtual string GetIconText() { return m_ttl > 0f ? GetTimeString(m_ttl - m_time) : ""; }

    static string GetTimeString(float time)
    {
        if (time <= 0f) return "";
        int seconds = (int)System.Math.Ceiling(time);
        return seconds >= 60 ? seconds / 60 + ":" + (seconds % 60).ToString("00") : seconds.ToString();
    }

    public virtual void OnDamaged(HitData hit, Character attacker) {}
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) {}
    public virtual void ModifyStagger(float baseValue, ref float use) {}
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) {}
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) {}
    public virtual void ModifyHealthRegen(ref float regenMultiplier) {}
    public virtual void ModifyStaminaRegen(ref float staminaRegen) {}
    public virtual void ModifyEitrRegen(ref float eitrRegen) {}
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) {}
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) {}
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) {}
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) {}
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) {}
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) {}
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) {}
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) {}
    public virtual void ModifyNoise(float baseNoise, ref float noise) {}
    public virtual void ModifyStealth(float baseStealth, ref float stealth) {}
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) {}
    public virtual void ModifyArmor(float baseArmor, ref float armor) {}
    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) {}
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) {}
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront, m_healthOverTime, m_healthOverTimeDuration, m_healthOverTimeInterval = 5f;
    public float m_staminaUpFront, m_staminaOverTime, m_staminaOverTimeDuration;
    public float m_eitrUpFront, m_eitrOverTime, m_eitrOverTimeDuration;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_speedModifier, m_addArmor, m_addMaxCarryWeight, m_noiseModifier, m_timedBlockBonus;
    public float m_runStaminaDrainModifier, m_blockStaminaUseModifier, m_attackStaminaUseModifier;
    public float m_tickTimer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
        else if (m_healthUpFront < 0f) character.UseHealth(-m_healthUpFront);
        if (m_staminaUpFront > 0f) character.AddStamina(m_staminaUpFront);
        else if (m_staminaUpFront < 0f) character.UseStamina(-m_staminaUpFront);
        if (m_eitrUpFront > 0f) character.AddEitr(m_eitrUpFront);
        else if (m_eitrUpFront < 0f) character.UseEitr(-m_eitrUpFront);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime != 0f && m_healthOverTimeDuration > 0f && m_time <= m_healthOverTimeDuration)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_healthOverTimeInterval)
            {
                m_tickTimer -= m_healthOverTimeInterval;
                float tick = m_healthOverTime / (m_healthOverTimeDuration / m_healthOverTimeInterval);
                if (tick > 0f) m_character.Heal(tick);
                else m_character.UseHealth(-tick);
            }
        }
        if (m_staminaOverTime != 0f && m_time <= m_staminaOverTimeDuration) m_character.AddStamina(m_staminaOverTime / m_staminaOverTimeDuration * dt);
        if (m_eitrOverTime != 0f && m_time <= m_eitrOverTimeDuration) m_character.AddEitr(m_eitrOverTime / m_eitrOverTimeDuration * dt);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifyEitrRegen(ref float eitrRegen) { eitrRegen *= m_eitrRegenMultiplier; }
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) { drain += baseDrain * m_runStaminaDrainModifier; }
    public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { staminaUse += baseStaminaUse * m_blockStaminaUseModifier; }
    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { staminaUse += baseStaminaUse * m_attackStaminaUseModifier; }
    public override void ModifyNoise(float baseNoise, ref float noise) { noise += baseNoise * m_noiseModifier; }
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }
    public override void ModifyArmor(float baseArmor, ref float armor) { armor += m_addArmor; }
    public override void ModifyTimedBlockBonus(ref float timedBlockBonus) { timedBlockBonus += m_timedBlockBonus; }
}

public class SE_Burning : SE_Stats
{
    public float m_fireDamageLeft, m_fireDamagePerHit, m_spiritDamageLeft, m_spiritDamagePerHit, m_damageInterval = 1f, m_timer;

    public bool AddFireDamage(float damage)
    {
        int ticks = System.Math.Max(1, (int)(m_ttl / m_damageInterval));
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / ticks;
        ResetTime();
        return true;
    }

    public bool AddSpiritDamage(float damage)
    {
        int ticks = System.Math.Max(1, (int)(m_ttl / m_damageInterval));
        m_spiritDamageLeft += damage;
        m_spiritDamagePerHit = m_spiritDamageLeft / ticks;
        ResetTime();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval) return;
        m_timer -= m_damageInterval;
        HitData hit = new HitData { m_point = m_character.GetCenterPoint() };
        hit.m_damage.m_fire = System.Math.Min(m_fireDamagePerHit, m_fireDamageLeft);
        hit.m_damage.m_spirit = System.Math.Min(m_spiritDamagePerHit, m_spiritDamageLeft);
        (hit.m_hitType, hit.m_point) = (HitData.HitType.Burning, m_character.GetTopPoint());
        m_fireDamageLeft -= hit.m_damage.m_fire;
        m_spiritDamageLeft -= hit.m_damage.m_spirit;
        m_character.ApplyDamage(hit, true, false);
    }

    public override bool IsDone() { return base.IsDone() || (m_fireDamageLeft <= 0f && m_spiritDamageLeft <= 0f); }
}

public class SE_Poison : SE_Stats
{
    public float m_damageLeft, m_damagePerHit, m_damageInterval = 1f, m_timer;

    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        m_damagePerHit = m_damageLeft / System.Math.Max(1, (int)(m_ttl / m_damageInterval));
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f) return;
        m_timer -= m_damageInterval;
        HitData hit = new HitData { m_point = m_character.GetCenterPoint() };
        hit.m_damage.m_poison = System.Math.Min(m_damagePerHit, m_damageLeft);
        (hit.m_hitType, hit.m_point) = (HitData.HitType.Poisoned, m_character.GetTopPoint());
        m_damageLeft -= hit.m_damage.m_poison;
        m_character.ApplyDamage(hit, true, false);
    }

    public override bool IsDone() { return base.IsDone() || m_damageLeft <= 0f; }
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f, m_absorbDamagePerSkillLevel, m_absorbDamageWorldLevel, m_totalAbsorbDamage, m_damage, m_levelUpSkillFactor = 1f;
    public int m_ttlPerItemLevel;
    public Skills.SkillType m_levelUpSkillOnBreak;
    public EffectList m_breakEffects = new EffectList(), m_hitEffects = new EffectList();

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        if (m_ttlPerItemLevel > 0) m_ttl = m_ttlPerItemLevel * itemLevel;
        // m_absorbDamageWorldLevel is never read in this stub, so the absorb pool does not grow
        // with the world level as the game's shield does.
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        m_damage += hit.GetTotalDamage();
        hit.ApplyModifier(0f);
        m_hitEffects.Create(hit.m_point, Quaternion.identity, m_character.transform);
        if (m_damage <= m_totalAbsorbDamage) return;
        m_breakEffects.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
        if (m_levelUpSkillOnBreak != Skills.SkillType.None) m_character.RaiseSkill(m_levelUpSkillOnBreak, m_levelUpSkillFactor);
    }

    public override bool IsDone() { return m_damage > m_totalAbsorbDamage || base.IsDone(); }
}
