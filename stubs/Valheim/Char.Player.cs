// Stand-in for Valheim's Player: plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time, m_duration;
        public string m_progressText = "";
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_uniques = new HashSet<string>(), m_shownTutorials = new HashSet<string>();
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public Skills m_skills;
    public long m_playerID;
    public string m_playerName = "";
    public bool m_pvp, m_attached, m_teleporting, m_dodgeInvincible, m_beenHitWhileDodging, m_intro, m_cutscene, m_interior;
    public float m_baseHP = 25f, m_baseStamina = 75f, m_maxCarryWeight = 300f;
    public float m_stamina = 75f, m_maxStamina = 75f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_staminaRegenTimer;
    public float m_eitr, m_maxEitr, m_eiterRegen = 5f, m_eitrRegenDelay = 1f, m_eitrRegenTimer;
    public float m_dodgeStaminaUsage = 10f, m_perfectDodgeStaminaReturnMultiplier = 0.5f, m_dodgeTimer;
    public float m_runStaminaDrain = 10f, m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f, m_sneakStaminaDrain = 5f;
    public float m_foodUpdateTimer, m_foodRegenTimer;
    public IDoodadController m_doodadController;
    public Ship m_controlledShip, m_standingOnShip;
    public CraftingStation m_currentStation;
    public GameObject m_hovering;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (this != m_localPlayer || IsDead()) return;
        float dt = 0.02f;
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateActionQueue(dt);
        if (m_dodgeTimer > 0f && (m_dodgeTimer -= dt) <= 0f) m_dodgeInvincible = false;
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players) if (p.IsInRange(point, range)) players.Add(p);
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range) { return 0; }
    public static Player GetClosestPlayer(Vector3 point, float maxRange) { return null; }
    public static Player GetPlayer(long playerID) { return s_players.Find(p => p.GetPlayerID() == playerID); }

    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public override bool IsPlayer() { return true; }
    public bool IsPVPEnabled() { return m_pvp; }
    public override bool IsAttached() { return m_attached; }
    public override bool IsTeleporting() { return m_teleporting; }
    public bool IsRiding() { return m_doodadController != null; }
    public IDoodadController GetDoodadController() { return m_doodadController; }
    public Ship GetControlledShip() { return m_controlledShip; }
    public Ship GetStandingOnShip() { return m_standingOnShip; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public GameObject GetHoverObject() { return m_hovering; }
    public bool InCutscene() { return m_cutscene; }
    public bool InIntro() { return m_intro; }
    public bool InInterior() { return m_interior; }
    public override bool IsDodgeInvincible() { return m_dodgeInvincible; }
    public override bool InDodge() { return m_dodgeTimer > 0f; }
    public override bool IsEncumbered() { return false; }
    public bool TakeInput() { return !IsDead() && !InCutscene() && !IsTeleporting(); }

    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }
    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    public bool TryGetUniqueKeyValue(string key, out string value) { return m_uniqueKeyValues.TryGetValue(key, out value); }
    public void AddUniqueKeyValue(string key, string value) { m_uniqueKeyValues[key] = value; }

    public Skills GetSkills() { return m_skills; }
    public float GetSkillLevel(Skills.SkillType skill) { return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f; }
    public override float GetSkillFactor(Skills.SkillType skill) { return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f; }
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills?.RaiseSkill(skill, value); }
    public void OnSkillLevelup(Skills.SkillType skill, float level) {}

    public bool EatFood(ItemDrop.ItemData item) { return false; }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer = 0f;
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        SetMaxHealth(hp);
        SetMaxStamina(stamina);
        SetMaxEitr(eitr);
    }

    public void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_stamina < m_maxStamina && m_staminaRegenTimer <= 0f)
        {
            float mult = 1f;
            m_seman.ModifyStaminaRegen(ref mult);
            m_stamina = System.Math.Min(m_maxStamina, m_stamina + m_staminaRegen * mult * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitr < m_maxEitr && m_eitrRegenTimer <= 0f)
        {
            float mult = 1f;
            m_seman.ModifyEitrRegen(ref mult);
            m_eitr = System.Math.Min(m_maxEitr, m_eitr + m_eiterRegen * mult * dt);
        }
    }

    public override float GetStamina() { return m_stamina; }
    public override float GetMaxStamina() { return m_maxStamina; }
    public void SetMaxStamina(float stamina) { m_maxStamina = stamina; m_stamina = System.Math.Min(m_stamina, stamina); }
    public override bool HaveStamina(float amount = 0f) { return m_stamina > amount; }
    public override void AddStamina(float v) { m_stamina = System.Math.Clamp(m_stamina + v, 0f, m_maxStamina); }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = System.Math.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetEitr() { return m_eitr; }
    public float GetMaxEitr() { return m_maxEitr; }
    public void SetMaxEitr(float eitr) { m_maxEitr = eitr; m_eitr = System.Math.Min(m_eitr, eitr); }
    public override bool HaveEitr(float amount = 0f) { return m_eitr > amount; }
    public override void AddEitr(float v) { m_eitr = System.Math.Clamp(m_eitr + v, 0f, m_maxEitr); }
    public override void UseEitr(float v) { if (v > 0f) RPC_UseEitr(0L, v); }

    public void RPC_UseEitr(long sender, float v)
    {
        m_eitr = System.Math.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        m_seman.ModifyArmor(armor, ref armor);
        return armor;
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public float GetEquipmentHeatResistanceModifier() { return 0f; }
    public float GetEquipmentRunStaminaModifier() { return 0f; }
    public float GetEquipmentJumpStaminaModifier() { return 0f; }
    public float GetEquipmentDodgeStaminaModifier() { return 0f; }
    public float GetEquipmentMovementModifier() { return 0f; }
    public float GetEquipmentEitrRegenModifier() { return 0f; }
    public float GetBuildStamina() { return 0f; }

    public float GetDodgeStaminaUse() { return m_dodgeStaminaUsage * (1f + GetEquipmentDodgeStaminaModifier()); }

    public void Dodge(Vector3 dodgeDir)
    {
        float use = GetDodgeStaminaUse();
        if (InDodge() || InAttack() || IsEncumbered() || !HaveStamina(use)) return;
        UseStamina(use);
        m_dodgeTimer = 0.7f;
        m_dodgeInvincible = true;
        m_beenHitWhileDodging = false;
        m_zanim?.SetTrigger("dodge");
    }

    public void HitWhileDodging() { RPC_HitWhileDodging(0L); }
    public void RPC_HitWhileDodging(long sender) { m_beenHitWhileDodging = true; }
    public void OnJump() {}
    public void OnSneaking(float dt) { UseStamina(m_sneakStaminaDrain * dt); }
    public override float GetRunSpeedFactor() { return base.GetRunSpeedFactor(); }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        SetMoveDir(movedir);
        m_running = run;
        m_crouching = crouch;
        m_blocking = blockHold;
        if (jump) Jump();
        if (dodge) Dodge(movedir);
    }

    public bool Interact(GameObject go, bool hold, bool alt) { return false; }
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt) {}

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_duration = 0.5f });
    }

    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && !m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload))
            m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = 1f });
    }

    public void CancelReloadAction() { m_actionQueue.RemoveAll(a => a.m_type == MinorActionData.ActionType.Reload); }

    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) { return false; }
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool useResources) { return false; }
    public void GetAvailableRecipes(ref List<Recipe> available) {}
    public void SetInventorySize(int rows) {}

    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects();
    }

    public void Save(ZPackage pkg) {}
    public void Load(ZPackage pkg) {}
}
