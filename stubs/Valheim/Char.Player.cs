// Stand-in for Valheim's Player: plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks a player's food, stamina, eitr, dodging, hotbar keys and hover target, a queue of timed
/// equip and reload actions, and save data for custom data, unique keys and skills. FixedUpdate and
/// Update act only for the object held in m_localPlayer, which Awake sets to the first player
/// created.
/// </summary>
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
    public bool m_pvp, m_attached, m_teleporting, m_dodgeInvincible, m_beenHitWhileDodging, m_intro, m_cutscene, m_interior, m_weaponLoaded;
    public float m_baseHP = 25f, m_baseStamina = 75f, m_maxCarryWeight = 300f, m_maxInteractDistance = 5f;
    public float m_stamina = 75f, m_maxStamina = 75f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_staminaRegenTimer;
    public float m_eitr, m_maxEitr, m_eiterRegen = 5f, m_eitrRegenDelay = 1f, m_eitrRegenTimer;
    public float m_dodgeStaminaUsage = 10f, m_perfectDodgeStaminaReturnMultiplier = 0.5f, m_dodgeTimer;
    public float m_runStaminaDrain = 10f, m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f, m_sneakStaminaDrain = 5f;
    public float m_foodUpdateTimer, m_foodRegenTimer;
    public Vector3 m_dodgeDir;
    public IDoodadController m_doodadController;
    public Ship m_controlledShip, m_standingOnShip;
    public CraftingStation m_currentStation;
    public GameObject m_hovering;
    public EffectList m_skillLevelupEffects = new EffectList(), m_placeEffect = new EffectList();

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        s_players.Add(this);
        // The first Player to wake becomes the local player here; in Valheim the game assigns the
        // local player when it spawns one, not in Awake.
        if (m_localPlayer == null) m_localPlayer = this;
        UpdateFood(0f, true);
        SetHealth(GetMaxHealth());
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
        float dt = Time.fixedDeltaTime;
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateActionQueue(dt);
        if (m_attackHold && GetCurrentWeapon() is ItemDrop.ItemData weapon) UpdateAttackBowDraw(weapon, dt);
        else m_attackDrawTime = 0f;
        if (m_dodgeTimer > 0f)
        {
            if (m_body != null) m_body.linearVelocity = new Vector3(m_dodgeDir.x * 8f, m_body.linearVelocity.y, m_dodgeDir.z * 8f);
            if ((m_dodgeTimer -= dt) <= 0f) m_dodgeInvincible = false;
        }
        if (IsRunning() && IsOnGround())
        {
            float drain = m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, GetSkillFactor(Skills.SkillType.Run)) * (1f + GetEquipmentRunStaminaModifier());
            m_seman.ModifyRunStaminaDrain(drain, ref drain);
            UseStamina(drain * dt);
            if (!HaveStamina()) m_running = false;
            RaiseSkill(Skills.SkillType.Run, dt);
        }
        if (IsSwimming())
        {
            float drain = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, GetSkillFactor(Skills.SkillType.Swim));
            m_seman.ModifySwimStaminaUsage(drain, ref drain);
            UseStamina(drain * dt);
            RaiseSkill(Skills.SkillType.Swim, dt);
        }
        if (IsCrouching()) OnSneaking(dt);
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range) { return s_players.FindAll(p => Utils.DistanceXZ(p.transform.position, point) < range).Count; }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < maxRange) { best = p; maxRange = d; }
        }
        return best;
    }

    public static Player GetPlayer(long playerID) { return s_players.Find(p => p.GetPlayerID() == playerID); }

    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public int GetPlayerModel() { return m_visEquipment != null ? m_visEquipment.m_modelIndex : 0; }
    public override bool IsPlayer() { return true; }
    public bool IsPVPEnabled() { return m_pvp; }
    public override bool IsAttached() { return m_attached || m_doodadController != null; }
    public override bool IsTeleporting() { return m_teleporting; }
    public bool IsRiding() { return m_doodadController is Sadle; }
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
    public override bool IsEncumbered() { return m_inventory.GetTotalWeight() > GetMaxCarryWeight(); }
    public bool TakeInput() { return !IsDead() && !InCutscene() && !IsTeleporting() && GetComponent<PlayerController>() is PlayerController c && c.TakeInput(); }

    // The local player's keys besides moving and fighting: the hotbar's item keys and E on what the player looks at.
    public void Update()
    {
        if (this != m_localPlayer) return;
        UpdateHover();
        if (!TakeInput()) return;
        if (Input.GetKeyDown(KeyCode.E) && m_hovering != null) Interact(m_hovering, false, false);
        for (int i = 1; i <= 8; i++) if (Input.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
    }

    // What the player looks at: within reach, the thing to use or read nearest the crosshair (the look direction).
    public void UpdateHover()
    {
        m_hovering = null;
        float best = 30f;
        foreach (Collider c in Physics.OverlapSphere(m_eye.position, m_maxInteractDistance))
        {
            float angle = Vector3.Angle(m_lookDir, c.ClosestPoint(m_eye.position) - m_eye.position);
            if (c.transform.IsChildOf(transform) || angle >= best || (c.GetComponentInParent<Interactable>() == null && c.GetComponentInParent<Hoverable>() == null)) continue;
            (m_hovering, best) = (c.gameObject, angle);
        }
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }
    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    public bool TryGetUniqueKeyValue(string key, out string value) { return m_uniqueKeyValues.TryGetValue(key, out value); }
    public void AddUniqueKeyValue(string key, string value) { m_uniqueKeyValues[key] = value; }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, priority);
    }

    public Skills GetSkills() { return m_skills; }
    public float GetSkillLevel(Skills.SkillType skill) { return m_skills.GetSkillLevel(skill); }
    public override float GetSkillFactor(Skills.SkillType skill) { return m_skills.GetSkillFactor(skill); }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        float mult = 1f;
        m_seman.ModifyRaiseSkill(skill, ref mult);
        m_skills.RaiseSkill(skill, value * mult);
    }

    public void OnSkillLevelup(Skills.SkillType skill, float level) { m_skillLevelupEffects.Create(GetTopPoint(), transform.rotation, transform); }

    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == s.m_name);
        if (food != null && food.m_time > s.m_foodBurnTime / 2f) return false;
        if (food == null)
        {
            if (m_foods.Count >= 3) return false;
            m_foods.Add(food = new Food { m_name = s.m_name });
        }
        food.m_item = item;
        food.m_time = s.m_foodBurnTime;
        food.m_health = s.m_food;
        food.m_stamina = s.m_foodStamina;
        food.m_eitr = s.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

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
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            float passed = m_foodUpdateTimer >= 1f ? 1f : 0f;
            m_foodUpdateTimer -= passed;
            foreach (Food food in m_foods.ToArray())
            {
                food.m_time -= passed;
                if (food.m_time <= 0f)
                {
                    m_foods.Remove(food);
                    continue;
                }
                float left = Mathf.Pow(Mathf.Clamp01(food.m_time / Mathf.Max(1f, food.m_item.m_shared.m_foodBurnTime)), 0.3f);
                food.m_health = food.m_item.m_shared.m_food * left;
                food.m_stamina = food.m_item.m_shared.m_foodStamina * left;
                food.m_eitr = food.m_item.m_shared.m_foodEitr * left;
            }
            float hp, stamina, eitr;
            GetTotalFoodValue(out hp, out stamina, out eitr);
            SetMaxHealth(hp);
            SetMaxStamina(stamina);
            SetMaxEitr(eitr);
        }
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        if (regen <= 0f) return;
        float mult = 1f;
        m_seman.ModifyHealthRegen(ref mult);
        Heal(regen * mult, true);
    }

    public void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_stamina < m_maxStamina && m_staminaRegenTimer <= 0f)
        {
            float mult = 1f;
            m_seman.ModifyStaminaRegen(ref mult);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * mult * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitr < m_maxEitr && m_eitrRegenTimer <= 0f)
        {
            float mult = 1f + GetEquipmentEitrRegenModifier();
            m_seman.ModifyEitrRegen(ref mult);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eiterRegen * mult * dt);
        }
    }

    public override float GetStamina() { return m_stamina; }
    public override float GetMaxStamina() { return m_maxStamina; }
    public void SetMaxStamina(float stamina) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    public override bool HaveStamina(float amount = 0f) { return m_stamina > amount; }
    public override void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetEitr() { return m_eitr; }
    public float GetMaxEitr() { return m_maxEitr; }
    public void SetMaxEitr(float eitr) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    public override bool HaveEitr(float amount = 0f) { return m_eitr > amount; }
    public override void AddEitr(float v) { m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr); }
    /// <summary>
    /// The eitr is taken straight from this object; Valheim's Player sends it through a network RPC
    /// instead.
    /// </summary>
    public override void UseEitr(float v) { if (v > 0f) RPC_UseEitr(ZNet.GetUID(), v); }

    public void RPC_UseEitr(long sender, float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (item != null) armor += item.GetArmor();
        m_seman.ModifyArmor(armor, ref armor);
        return armor;
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    /// <summary>
    /// These four modifiers are fixed at zero in this stub, so gear never changes heat resistance
    /// or the stamina used to run, jump or dodge; Valheim's Player sums them over the equipped
    /// items.
    /// </summary>
    public float GetEquipmentHeatResistanceModifier() { return 0f; }
    public float GetEquipmentRunStaminaModifier() { return 0f; }
    public float GetEquipmentJumpStaminaModifier() { return 0f; }
    public float GetEquipmentDodgeStaminaModifier() { return 0f; }

    public float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) sum += item.m_shared.m_movementModifier;
        return sum;
    }

    public float GetEquipmentEitrRegenModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) sum += item.m_shared.m_eitrRegenModifier;
        return sum;
    }

    public float GetBuildStamina() { return GetCurrentWeapon() is ItemDrop.ItemData tool ? tool.m_shared.m_attack.m_attackStamina : 0f; }
    public float GetDodgeStaminaUse() { return m_dodgeStaminaUsage * (1f + GetEquipmentDodgeStaminaModifier()); }
    public override float GetRunSpeedFactor() { return base.GetRunSpeedFactor() * (1f + GetSkillFactor(Skills.SkillType.Run) * 0.25f); }

    public void Dodge(Vector3 dodgeDir)
    {
        float use = GetDodgeStaminaUse();
        if (InDodge() || InAttack() || IsEncumbered() || !IsOnGround() || !HaveStamina(use)) return;
        UseStamina(use);
        m_dodgeDir = dodgeDir.sqrMagnitude > 0f ? dodgeDir.normalized : -transform.forward;
        m_dodgeTimer = 0.7f;
        m_dodgeInvincible = true;
        m_beenHitWhileDodging = false;
        m_zanim?.SetTrigger("dodge");
        RaiseSkill(Skills.SkillType.Dodge);
    }

    public void HitWhileDodging() { RPC_HitWhileDodging(ZNet.GetUID()); }
    public void RPC_HitWhileDodging(long sender) { m_beenHitWhileDodging = true; }

    public override void OnJump()
    {
        float use = m_jumpStaminaUsage * (1f + GetEquipmentJumpStaminaModifier());
        m_seman.ModifyJumpStaminaUsage(use, ref use);
        UseStamina(use);
        RaiseSkill(Skills.SkillType.Jump);
    }

    public void OnSneaking(float dt)
    {
        UseStamina(m_sneakStaminaDrain * dt);
        if (BaseAI.InStealthRange(this)) RaiseSkill(Skills.SkillType.Sneak, dt);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        SetMoveDir(movedir);
        m_running = run;
        m_crouching = crouch;
        m_blocking = blockHold;
        bool draw = GetCurrentWeapon() is ItemDrop.ItemData weapon && weapon.m_shared.m_attack.m_drawStaminaDrain > 0f;   // a bow: drawn while held, shot on release
        bool shoot = draw ? m_attackHold && !attackHold : attack;
        m_attackHold = attackHold;
        if (shoot) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
        if (jump) Jump();
        if (dodge) Dodge(movedir);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && !InAttack() && !InDodge() && target.Interact(this, hold, alt);
    }

    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon.m_shared.m_attack.m_drawStaminaDrain <= 0f || !HaveStamina()) return;
        m_attackDrawTime += dt;
        UseStamina(weapon.GetDrawStaminaDrain() * dt);
    }

    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else QueueEquipAction(item);
        return true;
    }

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (m_actionQueue.RemoveAll(a => a.m_type == MinorActionData.ActionType.Equip && a.m_item == item) > 0) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_duration = 0.5f, m_progressText = "$hud_equipping " + item.m_shared.m_name });
    }

    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.GetWeaponLoadingTime(), m_progressText = "$hud_reloading" });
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
        else m_weaponLoaded = true;
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        if ((s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f) && !EatFood(item)) return false;
        if (s.m_consumeStatusEffect != null) m_seman.AddStatusEffect(s.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool useResources)
    {
        if (piece == null) return false;
        if (useResources)
        {
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        Piece placed = Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>();
        if (placed != null) placed.m_creator = GetPlayerID();
        m_placeEffect.Create(pos, rot);
        if (doAttack) StartAttack(null, false);
        return true;
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null && (recipe.m_craftingStation == null || (m_currentStation != null && recipe.m_craftingStation.m_name == m_currentStation.m_name))) available.Add(recipe);
    }

    public void SetInventorySize(int rows) { m_inventory.m_height = rows; }

    /// <summary>
    /// Death here only clears foods and status effects, plays the effect and shows the message;
    /// Valheim's Player also leaves a tombstone holding the inventory and applies death penalties
    /// such as skill loss.
    /// </summary>
    public override void OnDeath()
    {
        if (m_dead || !IsOwner()) return;
        m_dead = true;
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects();
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    /// <summary>
    /// Writes a fixed version and only custom data, unique keys and skills, and Load reads the
    /// version without using it; Valheim's Player also saves stats, inventory, foods and known
    /// recipes, and branches on the version when loading.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_uniqueKeyValues.Count);
        foreach (KeyValuePair<string, string> pair in m_uniqueKeyValues) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_uniques.Count);
        foreach (string key in m_uniques) pkg.Write(key);
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_uniqueKeyValues.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_uniqueKeyValues[pkg.ReadString()] = pkg.ReadString();
        m_uniques.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_uniques.Add(pkg.ReadString());
        m_skills.Load(pkg);
    }
}
