// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> m_instances = new List<BaseAI>();
    public Character m_character;
    public ZNetView m_nview;
    public float m_viewRange = 50f, m_hearRange = 9999f;
    public bool m_alerted;
    public float m_spawnTime;

    public static List<BaseAI> GetAllInstances() { return m_instances; }

    public virtual void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
    }

    public virtual void OnDestroy() { m_instances.Remove(this); }

    public void FixedUpdate()
    {
        if (m_character != null && !m_character.IsDead()) UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt) { return m_character != null && !m_character.IsDead() && m_character.IsOwner(); }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool pa = a.IsTamed() || fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool pb = b.IsTamed() || fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        if (pa && pb) return false;
        if (pa || pb)
        {
            Character side = pa ? a : b;
            Character.Faction other = pa ? fb : fa;
            return other != Character.Faction.Dverger && (other != Character.Faction.AnimalsVeg || !side.IsTamed());
        }
        if (fa == fb) return false;
        foreach (Character.Faction f in new[] { fa, fb })
            if (f == Character.Faction.AnimalsVeg || f == Character.Faction.Boss || f == Character.Faction.TrainingDummy) return false;
        return true;
    }

    public bool IsEnemy(Character other) { return IsEnemy(m_character, other); }
    public bool IsAlerted() { return m_alerted; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public void Alert() { SetAlerted(true); }
    public virtual bool HaveTarget() { return false; }
    public void StopMoving() { m_character?.SetMoveDir(Vector3.zero); }
    public System.TimeSpan GetTimeSinceSpawned() { return System.TimeSpan.FromSeconds(Time.time - m_spawnTime); }

    public float GetRiderSkill()
    {
        Player rider = m_character != null ? m_character.GetRider() : null;
        return rider != null ? rider.GetSkillFactor(Skills.SkillType.Ride) : 0f;
    }

    protected Character FindClosestEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        // Every living enemy within view range can be picked, with no sight or hearing check. The
        // game's BaseAI must sense a target before choosing it.
        foreach (Character c in Character.s_characters)
        {
            if (c.IsDead() || !IsEnemy(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist) { best = c; bestDist = d; }
        }
        return best;
    }

    protected void MoveTowards(Vector3 point, bool run)
    {
        // This steers straight at the point on the ground plane with no pathfinding, so obstacles
        // are not walked around. The game's BaseAI follows computed paths.
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        m_character.SetMoveDir(dir.normalized);
        m_character.SetLookDir(dir);
        m_character.SetRun(run);
    }

    public static bool InStealthRange(Character me)
    {
        foreach (BaseAI ai in m_instances)
            if (ai.m_character != null && IsEnemy(me, ai.m_character) && Vector3.Distance(me.transform.position, ai.transform.position) < ai.m_viewRange) return true;
        return false;
    }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public Vector3 m_lastKnownTargetPos;
    public bool m_beenAtLastPos, m_circulateWhileCharging, m_fleeIfNotAlerted, m_afraidOfFire, m_avoidFire, m_attackPlayerObjects = true, m_enableHuntPlayer, m_eventCreature;
    public float m_fleeIfLowHealth, m_maxChaseDistance, m_circleTargetDuration = 5f, m_circleTargetInterval;
    public float m_timeSinceSensedTargetCreature, m_alertRange = 9999f;
    public GameObject m_follow;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_timeSinceSensedTargetCreature += dt;
        float chase = m_maxChaseDistance > 0f ? m_maxChaseDistance : m_viewRange;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > chase)) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            m_targetCreature = FindClosestEnemy();
            if (m_targetCreature != null) SetAlerted(true);
        }
        if (m_targetCreature == null)
        {
            if (m_follow != null && Vector3.Distance(m_follow.transform.position, transform.position) > 3f) MoveTowards(m_follow.transform.position, true);
            else StopMoving();
            return true;
        }
        m_timeSinceSensedTargetCreature = 0f;
        m_lastKnownTargetPos = m_targetCreature.transform.position;
        if (m_character.GetHealthPercentage() < m_fleeIfLowHealth)
        {
            MoveTowards(transform.position * 2f - m_lastKnownTargetPos, true);
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid != null && !humanoid.InAttack() && !Ready(humanoid.GetCurrentWeapon()))   // another of its attacks that is ready, a prioritized one first
        {
            List<ItemDrop.ItemData> ready = humanoid.GetInventory().GetAllItems().FindAll(Ready);
            ItemDrop.ItemData pick = ready.Find(i => i.m_shared.m_aiPrioritized) ?? (ready.Count > 0 ? ready[Random.Range(0, ready.Count)] : null);
            if (pick != null) humanoid.EquipItem(pick, false);
        }
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        float range = (weapon != null ? weapon.m_shared.m_aiAttackRange : 2f) + m_targetCreature.GetRadius();
        if (Vector3.Distance(m_lastKnownTargetPos, transform.position) > range)
        {
            MoveTowards(m_lastKnownTargetPos, true);
            return true;
        }
        StopMoving();
        m_character.SetLookDir(m_lastKnownTargetPos - transform.position);
        if (Ready(weapon)) humanoid.StartAttack(m_targetCreature, false);
        return true;
    }

    // An attack on enemies whose own interval has passed since it was last used.
    static bool Ready(ItemDrop.ItemData item) => item != null && Humanoid.IsWeapon(item) && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy
        && Time.time - item.m_lastAttackTime > item.m_shared.m_aiAttackInterval;

    public override bool HaveTarget() { return m_targetCreature != null; }
    public Character GetTargetCreature() { return m_targetCreature; }
    public GameObject GetFollowTarget() { return m_follow; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public void SetEventCreature(bool enabled) { m_eventCreature = enabled; }
}

public class AnimalAI : BaseAI
{
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Character enemy = FindClosestEnemy();
        if (enemy == null)
        {
            StopMoving();
            return true;
        }
        SetAlerted(true);
        MoveTowards(transform.position * 2f - enemy.transform.position, true);
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public float m_tamingTime = 1800f, m_fedDuration = 30f, m_unsummonDistance, m_lastFed = -99999f;
    public Skills.SkillType m_levelUpOwnerSkill;
    public EffectList m_tamedEffect = new EffectList();

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(TamingUpdate), 3f, 3f);
    }

    public void TamingUpdate()
    {
        if (m_character != null && m_character.IsOwner() && !m_character.IsTamed() && !IsHungry()) DecreaseRemainingTime(3f);
    }

    public float GetRemainingTime() { ZDO zdo = m_character != null ? m_character.GetZDO() : null; return zdo != null ? zdo.GetFloat("TameTimeLeft", m_tamingTime) : m_tamingTime; }

    public void DecreaseRemainingTime(float time)
    {
        float left = Mathf.Max(0f, GetRemainingTime() - time);
        m_character?.GetZDO()?.Set("TameTimeLeft", left);
        if (left <= 0f) Tame();
    }

    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
    }

    public bool IsHungry() { return Time.time - m_lastFed > m_fedDuration; }

    public string GetHoverText()
    {
        string name = m_character != null ? m_character.GetHoverName() : "";
        if (m_character != null && m_character.IsTamed()) return name + " ( $hud_tame" + (IsHungry() ? ", $hud_tamehungry )" : " )");
        return name + " ( $hud_tameness " + Mathf.RoundToInt((1f - GetRemainingTime() / m_tamingTime) * 100f) + "% )";
    }

    public void UnsummonMaxInstances(int maxInstances)
    {
        List<Character> same = Character.s_characters.FindAll(c => c != m_character && c.IsTamed() && c.m_name == m_character.m_name && c.GetComponent<Tameable>() != null);
        for (int i = 0; i <= same.Count - maxInstances; i++)
        {
            if (ZNetScene.instance != null && same[i].GetZDO() != null) ZNetScene.instance.Destroy(same[i].gameObject);
            else Destroy(same[i].gameObject);
        }
    }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f, m_totalCheckRange = 10f, m_partnerCheckRange = 3f, m_pregnancyChance = 0.5f, m_pregnancyDuration = 10f;
    public int m_maxCreatures = 4;
    public GameObject m_offspring;
    public EffectList m_birthEffects = new EffectList();
    public Character m_character;
    /// <summary>
    /// Pregnancy is held only in this field, so it does not travel with the object's network data.
    /// The game keeps it in the object's shared data, so it persists and is seen by other peers.
    /// </summary>
    public float m_pregnantSince = -1f;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        InvokeRepeating(nameof(Procreate), Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);
    }

    public bool IsPregnant() { return m_pregnantSince >= 0f; }
    public void MakePregnant() { m_pregnantSince = Time.time; }

    public void Procreate()
    {
        if (m_character == null || !m_character.IsOwner() || !m_character.IsTamed()) return;
        if (IsPregnant())
        {
            if (Time.time - m_pregnantSince < m_pregnancyDuration) return;
            m_pregnantSince = -1f;
            if (m_offspring == null) return;
            Vector3 at = transform.position - transform.forward;
            Instantiate(m_offspring, at, transform.rotation).GetComponent<Character>()?.SetTamed(true);
            m_birthEffects.Create(at, transform.rotation);
            return;
        }
        int near = 0, partners = 0;
        foreach (Character c in Character.s_characters)
        {
            if (c == m_character || c.m_name != m_character.m_name) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < m_totalCheckRange) near++;
            if (d < m_partnerCheckRange) partners++;
        }
        if (partners > 0 && near < m_maxCreatures && Random.value <= m_pregnancyChance) MakePregnant();
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public BaseAI m_baseAI;

    public void Start()
    {
        m_baseAI = GetComponent<BaseAI>();
        InvokeRepeating(nameof(GrowUpdate), Random.Range(10f, 15f), 10f);
    }

    public void GrowUpdate()
    {
        if (m_baseAI == null || m_grownPrefab == null || m_baseAI.GetTimeSinceSpawned().TotalSeconds < m_growTime) return;
        Character baby = GetComponent<Character>();
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (baby != null && grown != null)
        {
            grown.SetTamed(baby.IsTamed());
            grown.SetLevel(baby.GetLevel());
        }
        if (ZNetScene.instance != null && baby != null && baby.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;
    public bool m_dropsEnabled = true;

    public void Awake() { m_character = GetComponent<Character>(); }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = drop.m_onePerPlayer ? Mathf.Max(1, Player.s_players.Count) : Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), (m_character != null ? m_character.GetCenterPoint() : transform.position) + Vector3.up * 0.2f, 0.5f);
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int left = drop.Value; left > 0;)
            {
                Vector2 offset = Random.insideUnitCircle * dropArea;
                GameObject go = Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                ItemDrop item = go.GetComponent<ItemDrop>();
                int stack = item != null ? Mathf.Clamp(left, 1, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize)) : 1;
                if (item != null) item.m_itemData.m_stack = stack;
                left -= stack;
            }
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 2f;
    public List<KeyValuePair<GameObject, int>> m_drops;

    public void Setup(Vector3 velocity, CharacterDrop characterDrop)
    {
        if (characterDrop != null && characterDrop.m_dropsEnabled) m_drops = characterDrop.GenerateDropList();
        foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>()) body.linearVelocity = velocity;
        Invoke(nameof(DestroyNow), m_ttl);
    }

    public void DestroyNow()
    {
        SpawnLoot(transform.position);
        Destroy(gameObject);
    }

    public void SpawnLoot(Vector3 center)
    {
        if (m_drops != null) CharacterDrop.DropItems(m_drops, center + Vector3.up * 0.75f, 0.5f);
        m_drops = null;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    public void Awake() { m_animator = GetComponentInChildren<Animator>(); }
    /// <summary>
    /// These calls only change the local Animator. The game's ZSyncAnimation also shares triggers
    /// and parameters with other peers through the object's network view.
    /// </summary>
    public void SetTrigger(string name) { m_animator?.SetTrigger(name); }
    public void SetFloat(string name, float value) { m_animator?.SetFloat(name, value); }
    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Animator m_animator;
    public Character m_character;
    public float m_pauseTimer;

    public void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponentInParent<Character>();
    }

    public void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer <= 0f || m_animator == null) return;
        m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f) m_animator.speed = 1f;
    }

    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand;
    public GameObject m_rightItemInstance, m_leftItemInstance;
    public int m_modelIndex;

    public void SetRightItem(ItemDrop.ItemData item) { m_rightItemInstance = Attach(m_rightItemInstance, item, m_rightHand); }
    public void SetLeftItem(ItemDrop.ItemData item) { m_leftItemInstance = Attach(m_leftItemInstance, item, m_leftHand); }

    GameObject Attach(GameObject old, ItemDrop.ItemData item, Transform hand)
    {
        if (old != null) Destroy(old);
        if (item == null || item.m_dropPrefab == null) return null;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        GameObject go = Instantiate(item.m_dropPrefab, hand != null ? hand : transform, false);
        ZNetView.m_forceDisableInit = was;
        return go;
    }
}

public class StealthSystem : MonoBehaviour
{
    public static StealthSystem instance;

    public void Awake() { instance = this; }

    public float GetLightFactor(Vector3 point)
    {
        float light = EnvMan.IsNight() ? 0f : 1f;
        foreach (Light l in FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (l.isActiveAndEnabled) light += Mathf.Max(0f, 1f - Vector3.Distance(l.transform.position, point) / l.range) * l.intensity;
        return Mathf.Clamp01(light);
    }
}
