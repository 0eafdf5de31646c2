// Stand-in for Valheim's attacks, projectiles and effect lists: plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_consumeItem;
    public bool m_perBurstResourceUsage;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_drawStaminaDrain;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_attackHitNoise = 30f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public Humanoid m_character;
    public ZSyncAnimation m_zanim;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public float m_attackDrawPercentage;
    public Skills.SkillType m_specialHitSkill;
    public DestructibleType m_specialHitType;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_zanim = zanim;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        float stamina = GetAttackStamina(), eitr = GetAttackEitr(), health = GetAttackHealth();
        if ((stamina > 0f && !character.HaveStamina(stamina + 0.1f)) || (eitr > 0f && !character.HaveEitr(eitr + 0.1f)) || (health > 0f && character.GetHealth() <= health))
        {
            return false;
        }
        if (m_attackProjectile == null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {   // a bow or crossbow shoots the first arrow or bolt of its skill in the inventory (an equipped one first)
            // This stub matches ammo by skill type. Valheim instead matches the ammo item's ammo
            // type to the weapon's.
            m_ammoItem = character.GetInventory().GetAllItems().FindAll(i => i != weapon && i.m_shared.m_skillType == weapon.m_shared.m_skillType && i.m_shared.m_attack.m_attackProjectile != null).OrderBy(i => !i.m_equipped).FirstOrDefault();
            if (m_ammoItem == null) return false;
            m_attackProjectile = m_ammoItem.m_shared.m_attack.m_attackProjectile;
            character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (health > 0f)
        {
            character.UseHealth(health);
        }
        weapon.m_lastAttackTime = Time.time;
        // previousAttack and timeSinceLastAttack are ignored, so a chain always starts at its
        // first animation. In Valheim, a quick repeat of the same attack moves on to the next
        // chain level.
        zanim?.SetTrigger(m_attackChainLevels > 1 ? m_attackAnimation + "0" : m_attackAnimation);
        Transform t = character.transform;
        m_startEffect.Create(t.position, t.rotation, t);
        m_trailStartEffect.Create(t.position, t.rotation, t);
        // The hit happens at once here. In Valheim, Start only begins the animation, and an
        // animation event calls OnAttackTrigger later.
        OnAttackTrigger();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        float stamina = Reduced(m_attackStamina);
        m_character?.GetSEMan()?.ModifyAttackStaminaUsage(stamina, ref stamina);
        return Mathf.Max(0f, stamina);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr()
    {
        return Reduced(m_attackEitr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth()
    {
        return Reduced(m_attackHealth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLevelDamageFactor()
    {
        return m_character != null && !m_character.IsPlayer() ? 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f : 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        Transform t = m_character.transform;
        m_triggerEffect.Create(t.position, t.rotation, t);
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                ProjectileAttackTriggered();
                break;
            case AttackType.None:
                DoNonAttack();
                break;
        }
        if (m_consumeItem)   // (after the throw: the projectile carries the whole item; the last one leaves the hand)
        {
            if (m_weapon.m_stack <= 1) m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory()?.RemoveItem(m_weapon, 1);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight, forward = AimDir();
        bool hit = HitAround(origin, m_attackRange, forward, m_attackAngle * 0.5f);
        AfterHits(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        Vector3 center = m_character.transform.position + Vector3.up * m_attackHeight + AimDir() * m_attackRange;
        bool hit = HitAround(center, m_attackRayWidth > 0f ? m_attackRayWidth : m_attackRange, Vector3.zero, 180f);
        AfterHits(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        WearWeapon();
        for (int i = 0; i < Mathf.Max(1, m_projectileBursts); i++)
        {
            FireProjectileBurst();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null)
        {
            return;
        }
        Transform t = m_character.transform;
        Vector3 spawn = t.position + Vector3.up * m_attackHeight, aim = AimDir(), side = Vector3.Cross(Vector3.up, aim);
        float draw = m_attackDrawPercentage > 0f ? m_attackDrawPercentage : 1f;
        float spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, m_attackDrawPercentage > 0f ? Mathf.Sqrt(draw) : m_character.GetSkillFactor(m_weapon.m_shared.m_skillType));
        float speed = Mathf.Lerp(m_projectileVelMin, m_projectileVel, draw);
        m_burstEffect.Create(spawn, Quaternion.LookRotation(aim));
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), Vector3.up) * (Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), side) * aim);
            GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, spawn, Quaternion.LookRotation(dir));
            go.GetComponent<IProjectile>()?.Setup(m_character, dir * speed, m_attackHitNoise, CreateHit(), m_weapon, m_ammoItem);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoNonAttack()
    {
        WearWeapon();
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType);
    }

    private float Reduced(float cost)
    {
        float skill = m_character != null && m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return cost - cost * 0.33f * skill;
    }

    private Vector3 AimDir()
    {
        Vector3 look = m_character.GetLookDir();
        return look.sqrMagnitude > 0.01f ? look.normalized : m_character.transform.forward;
    }

    private HitData CreateHit()
    {
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        if (m_ammoItem != null)
        {
            hit.m_damage.Add(m_ammoItem.GetDamage());
        }
        hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.SetAttacker(m_character);
        m_character.GetSEMan()?.ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    private bool HitAround(Vector3 center, float range, Vector3 forward, float halfAngle)
    {
        bool any = false;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            Vector3 to = target.transform.position + Vector3.up * m_attackHeight - center;
            if (target != m_character && !target.IsDead() && BaseAI.IsEnemy(m_character, target) && InArc(to, range + target.GetRadius(), forward, halfAngle))
            {
                any |= Strike(target.Damage, center + to, to);
            }
        }
        foreach (Collider collider in Physics.OverlapSphere(center, range))
        {
            var target = collider.GetComponentInParent<IDestructible>();
            Vector3 point = collider.ClosestPoint(center);
            if (target != null && !(target is Character) && InArc(point - center, range, forward, halfAngle))
            {
                bool special = m_specialHitType == DestructibleType.Tree && (target is TreeBase || target is TreeLog || (target as Destructible)?.m_destructibleType == DestructibleType.Tree);
                any |= Strike(target.Damage, point, point - center, special ? m_specialHitSkill : Skills.SkillType.None);
            }
        }
        return any;
    }

    private static bool InArc(Vector3 to, float range, Vector3 forward, float halfAngle)
    {
        Vector3 flat = new Vector3(to.x, 0f, to.z);
        return to.magnitude <= range && (forward == Vector3.zero || flat.sqrMagnitude < 0.01f || Vector3.Angle(forward, flat) <= halfAngle);
    }

    private bool Strike(Action<HitData> damage, Vector3 point, Vector3 dir, Skills.SkillType skill = Skills.SkillType.None)
    {
        HitData hit = CreateHit();
        if (skill != Skills.SkillType.None) hit.m_skill = skill;
        hit.m_point = point;
        hit.m_dir = dir.normalized;
        damage(hit);
        m_hitEffect.Create(point, Quaternion.identity);
        return true;
    }

    private void AfterHits(bool hit)
    {
        if (hit)
        {
            WearWeapon();
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType);
        }
    }

    private void WearWeapon()
    {
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer())
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public Character m_owner;
    public HitData.DamageTypes m_damage;
    public HitData m_originalHitData;
    public Vector3 m_vel;
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public float m_aoe;
    public float m_rayRadius = 0.1f;
    public float m_hitNoise;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_originalHitData = hitData.Clone();
            m_damage = hitData.m_damage;
        }
        if (m_respawnItemOnHit && item != null)
        {
            m_spawnItem = item.Clone();
        }
        if (velocity.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    public void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 step = m_vel * dt;
        float length = step.magnitude;
        Collider hitCollider = null;
        Vector3 hitPoint = from + step, normal = -step.normalized;
        float nearest = float.MaxValue;
        if (length > 0f)
        {
            foreach (RaycastHit ray in Physics.RaycastAll(from, step / length, length + m_rayRadius))
            {
                var character = ray.collider.GetComponentInParent<Character>();
                if (ray.distance < nearest && (character == null || IsTarget(character)))
                {
                    (nearest, hitCollider, hitPoint, normal) = (ray.distance, ray.collider, ray.point, ray.normal);
                }
            }
            foreach (Character character in Character.GetAllCharacters())
            {
                Vector3 center = character.transform.position + Vector3.up * (character.GetHeight() * 0.5f);
                float along = Mathf.Clamp(Vector3.Dot(center - from, step) / (length * length), 0f, 1f);
                Vector3 closest = from + step * along;
                Vector3 off = center - closest;
                if (IsTarget(character) && along * length < nearest && new Vector2(off.x, off.z).magnitude <= character.GetRadius() + m_rayRadius && Mathf.Abs(off.y) <= character.GetHeight() * 0.5f)
                {
                    (nearest, hitCollider, hitPoint, normal) = (along * length, character.m_collider, closest, -step / length);
                }
            }
        }
        transform.position = nearest < float.MaxValue ? hitPoint : from + step;
        if (nearest < float.MaxValue)
        {
            OnHit(hitCollider, hitPoint, false, normal);
        }
        else if ((m_ttl -= dt) <= 0f)
        {
            Remove();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!m_didHit && m_vel.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit)
        {
            return;
        }
        m_didHit = true;
        if (!water)
        {
            if (m_aoe > 0f)
            {
                foreach (Character character in Character.GetAllCharacters().ToArray())
                {
                    if (IsTarget(character) && Vector3.Distance(character.transform.position + Vector3.up * (character.GetHeight() * 0.5f), hitPoint) <= m_aoe + character.GetRadius())
                    {
                        DamageTarget(character.Damage, hitPoint);
                    }
                }
                foreach (Collider near in Physics.OverlapSphere(hitPoint, m_aoe))
                {
                    var target = near.GetComponentInParent<IDestructible>();
                    if (target != null && !(target is Character))
                    {
                        DamageTarget(target.Damage, hitPoint);
                    }
                }
            }
            else
            {
                var character = collider != null ? collider.GetComponentInParent<Character>() : NearestTarget(hitPoint);
                var target = collider != null ? collider.GetComponentInParent<IDestructible>() : null;
                if (character != null && IsTarget(character))
                {
                    DamageTarget(character.Damage, hitPoint);
                }
                else if (target != null && !(target is Character))
                {
                    DamageTarget(target.Damage, hitPoint);
                }
            }
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        SpawnOnHit(collider != null ? collider.gameObject : null, collider, normal);
        Remove();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        Vector3 at = transform.position;
        Quaternion rotation = normal.sqrMagnitude > 0f ? Quaternion.LookRotation(normal) : transform.rotation;
        if (m_spawnOnHit != null && UnityEngine.Random.value <= m_spawnOnHitChance)
        {
            for (int i = 0; i < m_spawnCount; i++)
            {
                Instantiate(m_spawnOnHit, at, rotation).GetComponent<IProjectile>()?.Setup(m_owner, Vector3.zero, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
            }
        }
        for (int i = 0; m_randomSpawnOnHit.Count > 0 && i < m_randomSpawnOnHitCount; i++)
        {
            Instantiate(m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)], at, rotation);
        }
        if (m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 0, at, transform.rotation);
        }
    }

    private bool IsTarget(Character character)
    {
        return character != m_owner && !character.IsDead() && (m_owner == null || BaseAI.IsEnemy(m_owner, character));
    }

    private Character NearestTarget(Vector3 point)
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            float distance = Vector3.Distance(character.transform.position + Vector3.up * (character.GetHeight() * 0.5f), point) - character.GetRadius();
            if (IsTarget(character) && distance < bestDistance && distance <= character.GetHeight() * 0.5f + m_rayRadius)
            {
                (best, bestDistance) = (character, distance);
            }
        }
        return best;
    }

    private void DamageTarget(Action<HitData> damage, Vector3 point)
    {
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        hit.m_damage = m_damage;
        hit.m_point = point;
        hit.m_dir = m_vel.normalized;
        hit.m_ranged = true;
        hit.SetAttacker(m_owner);
        damage(hit);
    }

    private void Remove()
    {
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        return Array.Exists(m_effectPrefabs, e => e != null && e.m_enabled && e.m_prefab != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default)
    {
        if (baseParent == null && !parentID.IsNone() && ZNetScene.instance != null)
        {
            baseParent = ZNetScene.instance.FindInstance(parentID)?.transform;
        }
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            Quaternion rotation = effect.m_inheritParentRotation && baseParent != null ? baseParent.rotation : baseRot;
            GameObject go = effect.m_attach && baseParent != null ? UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rotation, baseParent) : UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rotation);
            if (effect.m_scale)
            {
                go.transform.localScale *= scale;
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}
