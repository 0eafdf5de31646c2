// Stand-in for Valheim's Humanoid (characters with items): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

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
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public Attack m_currentAttack, m_previousAttack;
    public bool m_currentAttackIsSecondary, m_blocking;
    public float m_blockTimer = -1f, m_attackDrawTime;
    public VisEquipment m_visEquipment;

    public Inventory GetInventory() { return m_inventory; }
    public virtual ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem); }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        m_rightItem = item;
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        UpdateEquipmentStatusEffects();
    }

    public void UpdateEquipmentStatusEffects() {}

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true) { return false; }

    public bool StartAttack(Character target, bool secondaryAttack) { return false; }
    public void OnAttackTrigger() {}
    public override bool InAttack() { return m_currentAttack != null; }
    public float GetAttackDrawPercentage() { return 0f; }
    public override bool IsBlocking() { return m_blocking; }
    public float GetTimeSinceLastAttack() { return 0f; }

    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData shield = m_leftItem ?? m_rightItem;
        if (shield == null) return false;
        bool parry = m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = parry ? 2f : 1f;
        hit.BlockDamage(power);
        return true;
    }
}
