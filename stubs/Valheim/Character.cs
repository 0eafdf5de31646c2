// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 10f, m_walkSpeed = 5f, m_runSpeed = 20f, m_crouchSpeed = 2f, m_swimSpeed = 2f;
    public float m_jumpForce = 10f, m_jumpForceForward, m_jumpStaminaUsage = 10f;
    public float m_staggerDamageFactor;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList(), m_critHitEffects = new EffectList(), m_backstabHitEffects = new EffectList(), m_deathEffects = new EffectList();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Collider m_collider;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public HitData m_lastHit;
    public float m_maxAirAltitude = -10000f;
    public float m_staggerDamage, m_staggerTimer, m_backstabTime = -99999f, m_noiseRange;
    public bool m_dead, m_running, m_crouching, m_groundContact, m_inWater;
    public Vector3 m_moveDir, m_lookDir, m_pushForce;
    public Collider m_lastGroundCollider;
    public float m_liquidLevel = -10000f;
    public int m_level = 1;
    public float m_hp = -1f, m_maxHp = -1f;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this, m_nview);
        if (m_maxHp < 0f) SetupMaxHealth();
    }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters) if (c.IsInRange(point, radius)) characters.Add(c);
    }

    public bool IsInRange(Vector3 point, float radius) { return false; }

    public virtual void FixedUpdate() { CustomFixedUpdate(0.02f); }

    public virtual void CustomFixedUpdate(float dt)
    {
        if (!IsOwner()) return;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = m_staggerDamage > 0f ? System.Math.Max(0f, m_staggerDamage - GetStaggerTreshold() * 0.2f * dt) : 0f;
        UpdateGroundContact(dt);
        UpdateWalking(dt);
        UpdateBodyFriction();
        if (!m_dead && GetHealth() <= 0f) OnDeath();
    }

    public bool IsOwner() { return true; }
    public ZDO GetZDO() { return null; }
    public ZDOID GetZDOID() { return default; }

    public float GetHealth() { return m_hp < 0f ? GetMaxHealth() : m_hp; }
    public float GetMaxHealth() { return m_maxHp < 0f ? m_health : m_maxHp; }
    public float GetHealthPercentage() { return GetHealth() / GetMaxHealth(); }
    public void SetHealth(float health) { m_hp = System.Math.Max(0f, System.Math.Min(health, GetMaxHealth())); }

    public void SetMaxHealth(float health)
    {
        m_maxHp = health;
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealthBase() { return m_health * GetLevel(); }

    public void SetupMaxHealth()
    {
        bool fresh = m_maxHp < 0f;
        SetMaxHealth(GetMaxHealthBase());
        if (fresh) SetHealth(GetMaxHealth());
    }

    public int GetLevel() { return m_level; }

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        SetupMaxHealth();
    }

    public virtual bool IsDead() { return m_dead; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public virtual bool IsPlayer() { return false; }
    public Faction GetFaction() { return m_faction; }
    public string GetHoverName() { return m_name; }
    public SEMan GetSEMan() { return m_seman; }
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    public bool IsOnGround() { return m_groundContact; }
    public bool InWater() { return m_inWater; }
    public bool InLava() { return false; }
    public bool IsSwimming() { return InLiquidSwimDepth(); }
    public bool InLiquidSwimDepth() { return m_inWater && !m_groundContact; }
    public bool IsRunning() { return m_running; }
    public bool IsCrouching() { return m_crouching; }
    public virtual bool IsBlocking() { return false; }
    public virtual bool IsDodgeInvincible() { return false; }
    public virtual bool InDodge() { return false; }
    public bool IsStaggering() { return m_staggerTimer > 0f; }
    public bool IsKnockedBack() { return false; }
    public virtual bool IsEncumbered() { return false; }
    public virtual bool IsAttached() { return false; }
    public virtual bool InAttack() { return false; }
    public virtual bool HaveRider() { return false; }
    public virtual bool IsTeleporting() { return false; }

    public Vector3 GetCenterPoint() { return default; }
    public Vector3 GetTopPoint() { return default; }
    public Vector3 GetEyePoint() { return default; }
    public float GetRadius() { return 0.5f; }
    public float GetHeight() { return 2f; }
    public Vector3 GetVelocity() { return default; }
    public Collider GetLastGroundCollider() { return m_lastGroundCollider; }
    public float GetLiquidLevel() { return m_liquidLevel; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { m_lookDir = dir; }
    public void SetRun(bool run) { m_running = run; }
    public virtual float GetRunSpeedFactor() { return 1f; }

    public virtual void UseStamina(float stamina) {}
    public virtual bool HaveStamina(float amount = 0f) { return true; }
    public virtual float GetStamina() { return 0f; }
    public virtual float GetMaxStamina() { return 0f; }
    public virtual void AddStamina(float v) {}
    public virtual void UseEitr(float eitr) {}
    public virtual bool HaveEitr(float amount = 0f) { return true; }
    public virtual void AddEitr(float v) {}
    public virtual float GetSkillFactor(Skills.SkillType skill) { return 0f; }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) {}
    public virtual float GetBodyArmor() { return 0f; }
    public virtual bool BlockAttack(HitData hit, Character attacker) { return false; }
    public void AddNoise(float range) { m_noiseRange = System.Math.Max(m_noiseRange, range); }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f) RPC_Heal(0L, hp, showText);
    }

    public void RPC_Heal(long sender, float hp, bool showText)
    {
        float health = GetHealth();
        if (!IsOwner() || health <= 0f || IsDead()) return;
        float healed = System.Math.Min(health + hp, GetMaxHealth());
        if (healed <= health) return;
        SetHealth(healed);
    }

    public void UseHealth(float hp)
    {
        if (hp > 0f) SetHealth(GetHealth() - hp);
    }

    public void Damage(HitData hit)
    {
        if (!m_dead) RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            (this as Player)?.HitWhileDodging();
            return;
        }
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker)) return;
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && m_backstabTime < -1f)
        {
            m_backstabTime = 0f;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (IsStaggering() && !IsPlayer())
        {
            hit.ApplyModifier(2f);
        }
        HitData.DamageModifier mod;
        hit.ApplyResistance(GetDamageModifiers(), out mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit, poison = hit.m_damage.m_poison;
        hit.m_damage.m_fire = hit.m_damage.m_spirit = hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        AddFireDamage(fire);
        AddSpiritDamage(spirit);
        AddPoisonDamage(poison);
        AddFrostDamage(hit.m_damage.m_frost);
        AddLightningDamage(hit.m_damage.m_lightning);
        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect se = m_seman.GetStatusEffect(hit.m_statusEffectHash);
            if (se == null) se = m_seman.AddStatusEffect(hit.m_statusEffectHash, false, hit.m_itemLevel, hit.m_skillLevel);
            else se.ResetTime();
            if (se != null && attacker != null) se.SetAttacker(attacker);
        }
        if (m_dead) return;
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyPushback(hit);
        if (m_baseAI != null && attacker != null && !m_baseAI.IsAlerted()) m_baseAI.Alert();
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting()) return;
        float total = hit.GetTotalDamage();
        m_lastHit = hit;
        if (total <= 0.1f) return;
        SetHealth(GetHealth() - total);
        if (GetHealth() <= 0f) OnDeath();
    }

    public void AddFireDamage(float damage)
    {
        if (damage <= 0f) return;
        SE_Burning burning = m_seman.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning ?? m_seman.AddStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
        burning?.AddFireDamage(damage);
    }

    public void AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return;
        SE_Burning spirit = m_seman.GetStatusEffect(SEMan.s_statusEffectSpirit) as SE_Burning ?? m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit) as SE_Burning;
        spirit?.AddSpiritDamage(damage);
    }

    public void AddPoisonDamage(float damage)
    {
        if (damage <= 0f) return;
        SE_Poison poison = m_seman.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison ?? m_seman.AddStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
        poison?.AddDamage(damage);
    }

    public void AddFrostDamage(float damage)
    {
        if (damage > 0f) m_seman.AddStatusEffect(SEMan.s_statusEffectFrost, true);
    }

    public void AddLightningDamage(float damage)
    {
        if (damage > 0f) m_seman.AddStatusEffect(SEMan.s_statusEffectLightning, true);
    }

    public float GetStaggerTreshold() { return GetMaxHealth() * m_staggerDamageFactor; }

    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit = null)
    {
        if (m_staggerDamageFactor <= 0f && !IsPlayer()) return false;
        m_staggerDamage += damage;
        float limit = GetStaggerTreshold();
        if (m_staggerDamage < limit) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    public void Stagger(Vector3 forceDirection) { RPC_Stagger(0L, forceDirection); }

    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsStaggering() || IsDead()) return;
        m_staggerTimer = 1f;
        m_zanim?.SetTrigger("stagger");
    }

    public void ApplyPushback(HitData hit) { ApplyPushback(hit.m_dir, hit.m_pushForce); }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce != 0f) m_pushForce = dir;
    }

    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack() || IsEncumbered() || !HaveStamina(m_jumpStaminaUsage))) return;
        UseStamina(m_jumpStaminaUsage);
        ForceJump(default, true);
    }

    public void ForceJump(Vector3 vel, bool resetVelocity = true)
    {
        m_groundContact = false;
        m_zanim?.SetTrigger("jump");
    }

    public void ApplyRootMotion(ref Vector3 vel) {}
    public void UpdateGroundContact(float dt) {}
    public void UpdateWalking(float dt) {}
    public void UpdateBodyFriction() {}

    public virtual void OnDeath()
    {
        if (m_dead || !IsOwner()) return;
        m_dead = true;
        CharacterDrop drop = null;
        drop?.OnDeath();
    }
}

public class WeakSpot : MonoBehaviour {}

public interface IDoodadController {}
