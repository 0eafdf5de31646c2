// Stand-in for Valheim's Humanoid (characters with items): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives non-player characters their default and random starting items, tracks which inventory item
/// sits in each equipment slot, and runs attacks and blocks with the current weapon or left-hand
/// item. Every equip or unequip refreshes the visible items and the equipment status effects.
/// </summary>
public class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public Attack m_currentAttack, m_previousAttack;
    public bool m_currentAttackIsSecondary, m_blocking, m_attackHold;
    public float m_blockTimer = -1f, m_attackDrawTime, m_lastAttackTime = -9999f, m_blockStaminaDrain = 10f;
    public VisEquipment m_visEquipment;
    public EffectList m_pickupEffects = new EffectList(), m_blockEffects = new EffectList(), m_perfectBlockEffect = new EffectList();

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public void Start()
    {
        if (!IsPlayer() && IsOwner() && m_inventory.GetAllItems().Count == 0) GiveDefaultItems();
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        foreach (GameObject[] pool in new[] { m_randomWeapon, m_randomArmor, m_randomShield })
            if (pool.Length > 0) GiveDefaultItem(pool[Random.Range(0, pool.Length)]);
        if (m_randomSets.Length > 0) foreach (GameObject prefab in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
    }

    public void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.AddItem(item)) return;
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        if (item.IsEquipable()) EquipItem(items[items.Count - 1], false);
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_currentAttack != null && GetTimeSinceLastAttack() > 0.5f)
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        m_blockTimer = m_blocking ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;
    }

    public Inventory GetInventory() { return m_inventory; }

    internal static bool IsWeapon(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Torch;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && IsWeapon(m_rightItem)) return m_rightItem;
        if (m_leftItem != null && IsWeapon(m_leftItem) && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() { return m_leftItem ?? GetCurrentWeapon(); }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem); }

    /// <summary>
    /// triggerEquipEffects is ignored here, so no equip effect is ever played; Valheim's Humanoid
    /// plays the item's equip effects when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
        UpdateEquipmentStatusEffects();
    }

    /// <summary>
    /// Only the two hand slots reach VisEquipment in this stub, so chest, legs, helmet, shoulder
    /// and utility items never show; Valheim's Humanoid passes every equipment slot.
    /// </summary>
    public void SetupVisEquipment()
    {
        m_visEquipment?.SetRightItem(m_rightItem);
        m_visEquipment?.SetLeftItem(m_leftItem);
    }

    /// <summary>
    /// This stub only re-adds effects already in the set. It never fills the set from the equipped
    /// items or removes effects that no longer apply, unlike Valheim, which rebuilds the set from
    /// each equipped item's status effect.
    /// </summary>
    public void UpdateEquipmentStatusEffects()
    {
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
    }

    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        GameObject hover = !fromInventoryGui ? (this as Player)?.GetHoverObject() : null;   // from the hotbar: offered to what the player looks at first
        if (hover != null && hover.GetComponentInParent<Interactable>() is Interactable target && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) (this as Player)?.ConsumeItem(inventory, item);
        else ToggleEquipped(item);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() is ZNetView nview && nview.IsValid()) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        if (autoequip && IsWeapon(item) && GetCurrentWeapon() == (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null))
        {
            List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
            EquipItem(items[items.Count - 1]);
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsDead() || IsStaggering() || InDodge() || IsAttached()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, GetTimeSinceLastAttack(), GetAttackDrawPercentage()))
        {
            m_currentAttack = null;
            return false;
        }
        m_lastAttackTime = Time.time;
        return true;
    }

    public void OnAttackTrigger() { m_currentAttack?.OnAttackTrigger(); }
    public override bool InAttack() { return m_currentAttack != null; }
    public float GetAttackDrawPercentage() { return Mathf.Clamp01(m_attackDrawTime); }
    public override bool IsBlocking() { return m_blocking && !InAttack() && !IsStaggering() && GetCurrentBlocker() != null; }
    public float GetTimeSinceLastAttack() { return Time.time - m_lastAttackTime; }

    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        float bonus = blocker.m_shared.m_timedBlockBonus;
        m_seman.ModifyTimedBlockBonus(ref bonus);
        bool parry = bonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parry) power *= bonus;
        float stamina = m_blockStaminaDrain;
        m_seman.ModifyBlockStaminaUsage(stamina, ref stamina);
        UseStamina(stamina);
        float damage = hit.GetTotalBlockableDamage();
        hit.BlockDamage(power);
        if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f, Mathf.Min(damage, power).ToString("0"), IsPlayer());
        if (parry)
        {
            m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity);
            if (attacker != null) attacker.Stagger(-hit.m_dir);
        }
        else if (damage > power || !HaveStamina())
        {
            Stagger(hit.m_dir);
        }
        m_blockEffects.Create(hit.m_point, Quaternion.identity);
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        return true;
    }
}
