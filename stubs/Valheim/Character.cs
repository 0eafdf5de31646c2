// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 10f, m_walkSpeed = 5f, m_runSpeed = 20f, m_crouchSpeed = 2f, m_swimSpeed = 2f, m_swimDepth = 1.5f;
    public float m_jumpForce = 10f, m_jumpForceForward, m_jumpStaminaUsage = 10f;
    public float m_staggerDamageFactor;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList(), m_critHitEffects = new EffectList(), m_backstabHitEffects = new EffectList(), m_deathEffects = new EffectList();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Collider m_collider;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public HitData m_lastHit;
    public float m_maxAirAltitude = -10000f;
    public float m_staggerDamage, m_staggerTimer, m_backstabTime = -99999f, m_noiseRange;
    public bool m_dead, m_running, m_crouching, m_groundContact, m_inWater;
    public Vector3 m_moveDir, m_lookDir = Vector3.forward, m_pushForce;
    public Collider m_lastGroundCollider;
    public float m_liquidLevel = -10000f;
    ZDO m_localZdo;

    /// <summary>
    /// Without a valid network view, this stub keeps health, level and tamed state in a local ZDO
    /// it creates itself. Valheim's Character reads them from its network view's ZDO.
    /// </summary>
    ZDO Z => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : m_localZdo ??= new ZDO(ZDOID.None, 0);

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_eye == null) m_eye = transform.Find("EyePos") ?? transform;
        s_characters.Add(this);
        m_seman = new SEMan(this, m_nview);
        m_nview?.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview?.Register<int, bool, int, float>("RPC_AddStatusEffect", (sender, hash, resetTime, itemLevel, skillLevel) => m_seman.AddStatusEffect(hash, resetTime, itemLevel, skillLevel));
        if (!IsPlayer() && Z.GetFloat("max_health") <= 0f) SetupMaxHealth();
    }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters) if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public virtual void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    public virtual void CustomFixedUpdate(float dt)
    {
        if (!IsOwner() || m_dead) return;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetStaggerTreshold() * 0.2f * dt);
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 4f);
        UpdateGroundContact(dt);
        UpdateWalking(dt);
        UpdateBodyFriction();
        if (!m_dead && GetHealth() <= 0f) OnDeath();
    }

    public bool IsOwner() { return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner(); }
    public ZDO GetZDO() { return m_nview != null ? m_nview.GetZDO() : null; }
    public ZDOID GetZDOID() { ZDO zdo = GetZDO(); return zdo != null ? zdo.m_uid : ZDOID.None; }

    public float GetHealth() { return Z.GetFloat(ZDOVars.s_health, GetMaxHealth()); }
    public float GetMaxHealth() { return Z.GetFloat("max_health", m_health); }
    public float GetHealthPercentage() { return GetHealth() / GetMaxHealth(); }
    public void SetHealth(float health) { Z.Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth())); }

    public void SetMaxHealth(float health)
    {
        Z.Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealthBase() { return m_health; }

    public void SetupMaxHealth()
    {
        bool full = GetHealth() >= GetMaxHealth();
        SetMaxHealth(GetMaxHealthBase() * GetLevel());
        if (full) SetHealth(GetMaxHealth());
    }

    public int GetLevel() { return Z.GetInt("level", 1); }

    public void SetLevel(int level)
    {
        if (level < 1) return;
        Z.Set("level", level);
        SetupMaxHealth();
    }

    public virtual bool IsDead() { return m_dead; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return Z.GetBool("tamed", m_tamed); }
    public void SetTamed(bool tamed) { m_tamed = tamed; Z.Set("tamed", tamed); }
    public virtual bool IsPlayer() { return false; }
    public Faction GetFaction() { return m_faction; }
    public string GetHoverName() { return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name; }
    public SEMan GetSEMan() { return m_seman; }

    /// <summary>
    /// This stub ignores the weak spot argument, so every hit uses the body's own modifiers plus
    /// status effects. Valheim's Character uses the weak spot's modifiers when one is passed.
    /// </summary>
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    public bool IsOnGround() { return m_groundContact; }
    public bool InWater() { return m_inWater; }
    /// <summary>
    /// Always false in this stub, so lava never counts. Valheim's Character reports whether it is
    /// standing in lava.
    /// </summary>
    public bool InLava() { return false; }
    public bool IsSwimming() { return InLiquidSwimDepth() && !m_groundContact; }
    public bool InLiquidSwimDepth() { return transform.position.y < m_liquidLevel - m_swimDepth; }
    public bool IsRunning() { return m_running && m_moveDir.sqrMagnitude > 0.01f; }
    public bool IsCrouching() { return m_crouching; }
    public virtual bool IsBlocking() { return false; }
    public virtual bool IsDodgeInvincible() { return false; }
    public virtual bool InDodge() { return false; }
    public bool IsStaggering() { return m_staggerTimer > 0f; }
    public bool IsKnockedBack() { return m_pushForce.sqrMagnitude > 0.01f; }
    public virtual bool IsEncumbered() { return false; }
    public virtual bool IsAttached() { return false; }
    public virtual bool InAttack() { return false; }
    public virtual bool HaveRider() { return GetRider() != null; }
    internal Player GetRider() { return Player.s_players.Find(p => p.GetDoodadController() is Sadle s && s.m_character == this); }
    public virtual bool IsTeleporting() { return false; }

    public Vector3 GetCenterPoint() { return m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * (GetHeight() / 2f); }
    public Vector3 GetTopPoint() { return GetCenterPoint() + Vector3.up * (GetHeight() / 2f); }
    public float GetRadius() { return m_collider != null ? Mathf.Max(m_collider.bounds.extents.x, m_collider.bounds.extents.z) : 0.5f; }
    public float GetHeight() { return m_collider != null ? m_collider.bounds.size.y : 2f; }
    public Vector3 GetVelocity() { return m_body != null ? m_body.linearVelocity : Vector3.zero; }
    public Collider GetLastGroundCollider() { return m_lastGroundCollider; }
    public float GetLiquidLevel() { return m_liquidLevel; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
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
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) {}
    public virtual float GetBodyArmor() { return 0f; }
    public virtual bool BlockAttack(HitData hit, Character attacker) { return false; }
    public void AddNoise(float range)
    {
        m_seman.ModifyNoise(range, ref range);
        m_noiseRange = Mathf.Max(m_noiseRange, range);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsOwner()) m_nview.InvokeRPC("RPC_Heal", hp, showText);   // another game's character: healed there
        else if (hp > 0f) RPC_Heal(ZNet.GetUID(), hp, showText);
    }

    public void RPC_Heal(long sender, float hp, bool showText)
    {
        float health = GetHealth();
        if (!IsOwner() || health <= 0f || IsDead()) return;
        float healed = Mathf.Min(health + hp, GetMaxHealth());
        if (healed <= health) return;
        SetHealth(healed);
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), "+" + hp.ToString("0"), IsPlayer());
    }

    public void UseHealth(float hp)
    {
        if (hp > 0f) SetHealth(GetHealth() - hp);
    }

    /// <summary>
    /// This stub applies the hit locally. Valheim's Character sends it by RPC to the character's
    /// owner. Here, a character owned by another peer loses the hit, because RPC_Damage returns at
    /// once when this game is not the owner.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (!m_dead) RPC_Damage(ZNet.GetUID(), hit.Clone());   // the receiver's own copy, as a ZPackage carries it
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
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
            m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (IsStaggering() && !IsPlayer())
        {
            hit.ApplyModifier(2f);
            m_critHitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        HitData.DamageModifier mod;
        hit.ApplyResistance(GetDamageModifiers(), out mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit, poison = hit.m_damage.m_poison;
        hit.m_damage.m_fire = hit.m_damage.m_spirit = hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        if (m_dead) return;
        AddFireDamage(fire);
        AddSpiritDamage(spirit);
        AddPoisonDamage(poison);
        AddFrostDamage(hit.m_damage.m_frost);
        AddLightningDamage(hit.m_damage.m_lightning);
        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
            if (se != null && attacker != null) se.SetAttacker(attacker);
        }
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyPushback(hit);
        if (m_baseAI != null && attacker != null && m_baseAI.IsEnemy(attacker)) m_baseAI.Alert();
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting()) return;
        float total = hit.GetTotalDamage();
        m_lastHit = hit;
        if (showDamageText && DamageText.instance != null && (total > 0f || mod == HitData.DamageModifier.Immune))
            DamageText.instance.ShowText(mod, hit.m_point != Vector3.zero ? hit.m_point : GetTopPoint(), total, IsPlayer() || hit.GetAttacker() is Player);
        if (total <= 0f) return;
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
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
        if (m_staggerDamageFactor <= 0f) return false;
        m_seman.ModifyStagger(damage, ref damage);
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    public void Stagger(Vector3 forceDirection) { RPC_Stagger(ZNet.GetUID(), forceDirection); }

    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsStaggering() || IsDead()) return;
        forceDirection.y = 0f;
        if (forceDirection.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(-forceDirection.normalized);
        m_staggerTimer = 1f;
        m_zanim?.SetTrigger("stagger");
    }

    public void ApplyPushback(HitData hit) { ApplyPushback(hit.m_dir, hit.m_pushForce); }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir.sqrMagnitude <= 0f) return;
        float mass = m_body != null ? Mathf.Max(m_body.mass, 1f) : 1f;
        m_pushForce += dir.normalized * (pushForce / mass);
    }

    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack() || IsEncumbered() || IsStaggering() || !HaveStamina(m_jumpStaminaUsage))) return;
        Vector3 jump = Vector3.up * m_jumpForce + m_moveDir * m_jumpForceForward;
        m_seman.ApplyStatusEffectJumpMods(ref jump);
        ForceJump(jump, true);
        OnJump();
    }

    public virtual void OnJump() {}

    public void ForceJump(Vector3 vel, bool resetVelocity = true)
    {
        if (m_body == null) return;
        Vector3 v = m_body.linearVelocity;
        if (resetVelocity) v.y = 0f;
        m_body.linearVelocity = v + vel;
        m_groundContact = false;
        m_zanim?.SetTrigger("jump");
    }

    /// <summary>
    /// Empty in this stub, so animator root motion never changes the velocity that UpdateWalking
    /// builds. Valheim's Character adds the animation's root motion here.
    /// </summary>
    public void ApplyRootMotion(ref Vector3 vel) {}

    public void UpdateGroundContact(float dt)
    {
        m_liquidLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
        m_inWater = transform.position.y < m_liquidLevel;
        float reach = GetHeight() / 2f + 0.2f;
        bool ground = false;
        float nearest = float.MaxValue;
        foreach (RaycastHit h in Physics.RaycastAll(GetCenterPoint(), Vector3.down, reach))
        {
            if (h.collider.isTrigger || h.collider.transform.IsChildOf(transform) || h.distance >= nearest) continue;
            (ground, nearest) = (true, h.distance);
            m_lastGroundCollider = h.collider;   // what the feet stand on: the nearest below
        }
        float y = transform.position.y;
        if (!ground)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
        }
        else if (!m_groundContact && m_maxAirAltitude - y > 4f && !m_inWater)
        {
            float damage = Mathf.Clamp01((m_maxAirAltitude - y - 4f) / 16f) * 100f;
            m_seman.ModifyFallDamage(damage, ref damage);
            HitData hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.up };
            hit.m_damage.m_damage = damage;
            ApplyDamage(hit, true, true);
        }
        if (ground) m_maxAirAltitude = y;
        m_groundContact = ground;
    }

    public void UpdateWalking(float dt)
    {
        if (m_body == null || IsDead()) return;
        float speed = IsSwimming() ? m_swimSpeed : m_crouching ? m_crouchSpeed : IsRunning() ? m_runSpeed * GetRunSpeedFactor() : m_walkSpeed;
        if (this is Player player) speed *= 1f + player.GetEquipmentMovementModifier();
        if (IsStaggering() || IsAttached()) speed = 0f;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 move = m_moveDir.sqrMagnitude > 1f ? m_moveDir.normalized : m_moveDir;
        Vector3 vel = move * speed + m_pushForce;
        ApplyRootMotion(ref vel);
        vel.y = InLiquidSwimDepth() ? m_liquidLevel - m_swimDepth - transform.position.y : m_body.linearVelocity.y;   // deep water holds a swimmer up
        m_body.linearVelocity = vel;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 20f * dt);
    }

    public void UpdateBodyFriction()
    {
        if (m_body != null) m_body.linearDamping = m_groundContact && m_moveDir.sqrMagnitude < 0.01f ? 5f : 0f;
    }

    public virtual void OnDeath()
    {
        if (m_dead || !IsOwner()) return;
        m_dead = true;
        GameObject[] fx = m_deathEffects.Create(transform.position, transform.rotation, transform, transform.localScale.x);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        Ragdoll ragdoll = null;
        foreach (GameObject go in fx) if (ragdoll == null && go != null) ragdoll = go.GetComponent<Ragdoll>();
        if (ragdoll != null) ragdoll.Setup(GetVelocity(), drop);
        else drop?.OnDeath();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class WeakSpot : MonoBehaviour {}

public interface IDoodadController {}
