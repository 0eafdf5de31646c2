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

    public static List<BaseAI> GetAllInstances() { return m_instances; }

    public virtual void Awake() { m_instances.Add(this); }
    public virtual void OnDestroy() { m_instances.Remove(this); }
    public virtual bool UpdateAI(float dt) { return m_character != null && !m_character.IsDead(); }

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
    public void StopMoving() { m_character?.SetMoveDir(default); }
    public float GetRiderSkill() { return 0f; }
    public static bool InStealthRange(Character me) { return false; }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public Vector3 m_lastKnownTargetPos;
    public bool m_beenAtLastPos, m_fleeIfLowHealth, m_circulateWhileCharging, m_afraidOfFire, m_avoidFire, m_attackPlayerObjects = true, m_enableHuntPlayer, m_eventCreature;
    public float m_timeSinceSensedTargetCreature, m_alertRange = 9999f;
    public GameObject m_follow;

    public override bool UpdateAI(float dt) { return base.UpdateAI(dt); }
    public override bool HaveTarget() { return m_targetCreature != null; }
    public Character GetTargetCreature() { return m_targetCreature; }
    public void SetTarget(Character target) { m_targetCreature = target; }
    public GameObject GetFollowTarget() { return m_follow; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public void SetEventCreature(bool enabled) { m_eventCreature = enabled; }
}

public class AnimalAI : BaseAI
{
    public override bool UpdateAI(float dt) { return base.UpdateAI(dt); }
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public float m_tamingTime = 1800f, m_fedDuration = 30f, m_unsummonDistance;
    public Skills.SkillType m_levelUpOwnerSkill;
    public float m_remaining = -1f, m_lastFed = -99999f;

    public float GetRemainingTime() { return m_remaining < 0f ? m_tamingTime : m_remaining; }
    public void DecreaseRemainingTime(float time)
    {
        m_remaining = System.Math.Max(0f, GetRemainingTime() - time);
        if (m_remaining <= 0f) Tame();
    }
    public void Tame() { m_character?.SetTamed(true); }
    public bool IsHungry() { return true; }
    public string GetHoverText() { return m_character != null ? m_character.GetHoverName() : ""; }
    public void UnsummonMaxInstances(int maxInstances) {}
}

public class Procreation : MonoBehaviour
{
    public float m_pregnancyChance = 0.5f, m_pregnancyDuration = 10f;
    public ZNetView m_nview;
    public Character m_character;
    public bool m_pregnant;

    public bool IsPregnant() { return m_pregnant; }
    public void MakePregnant() { m_pregnant = true; }
    public void Procreate() {}
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    public void Start() {}
    public void GrowUpdate() {}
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

    public List<KeyValuePair<GameObject, int>> GenerateDropList() { return new List<KeyValuePair<GameObject, int>>(); }
    public void OnDeath() {}
}

public class Ragdoll : MonoBehaviour
{
    public List<KeyValuePair<GameObject, int>> m_drops;

    public void SpawnLoot(Vector3 center) {}
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    public void SetTrigger(string name) {}
    public void SetBool(string name, bool value) {}
    public void SetFloat(string name, float value) {}
    public void SetSpeed(float speed) {}
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Animator m_animator;
    public Character m_character;
    public float m_pauseTimer;

    public void CustomFixedUpdate(float fixedDeltaTime) {}
    public void Speed(float speedScale) {}
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand;
    public GameObject m_rightItemInstance, m_leftItemInstance;
}

public class StealthSystem : MonoBehaviour
{
    public static StealthSystem instance;

    public float GetLightFactor(Vector3 point) { return 0f; }
}
