// Stand-in for Valheim's items (ItemDrop, Inventory, ObjectDB, Recipe): plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public float m_spawnTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
        }
        var prefab = m_itemData.m_dropPrefab != null ? m_itemData.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (prefab != null && prefab != this)
        {
            m_itemData.m_shared = prefab.m_itemData.m_shared;
        }
        m_itemData.m_stack = Math.Clamp(m_itemData.m_stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null)
        {
            return true;
        }
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f)
        {
            return false;
        }
        return m_nview.IsValid() && m_nview.IsOwner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RequestOwn()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (!m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
        return m_nview.IsOwner();
    }

    public void Pickup(Humanoid character)
    {
        if (CanPickup(false) || RequestOwn())
        {
            character.Pickup(gameObject, true, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        Pickup(character);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        var name = m_itemData.m_shared.m_name;
        return m_itemData.m_stack > 1 ? name + " x" + m_itemData.m_stack : name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.m_items.Find(p => p != null && p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == item.m_shared.m_name);
        }
        var drop = prefab != null ? Instantiate(prefab, position, rotation).GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        return drop;
    }
}

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public float m_totalWeight;

    /// <summary>
    /// This stub drops name and bkg, unlike the game's Inventory, which keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(i => i.m_equipped);
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    /// <summary>
    /// This stub ignores matchWorldLevel and counts by name and quality alone, while the game can
    /// also require a matching world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int left = stack < 0 ? item.m_stack : stack;
        int free = 0;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                var here = GetItemAt(x, y);
                if (here == null)
                {
                    free += Math.Max(1, item.m_shared.m_maxStackSize);
                }
                else if (Stacks(here, item))
                {
                    free += here.m_shared.m_maxStackSize - here.m_stack;
                }
            }
        }
        return free >= left;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        foreach (var here in m_inventory)
        {
            if (item.m_stack > 0 && Stacks(here, item))
            {
                int moved = Math.Min(item.m_stack, here.m_shared.m_maxStackSize - here.m_stack);
                here.m_stack += moved;
                item.m_stack -= moved;
            }
        }
        while (item.m_stack > Math.Max(1, item.m_shared.m_maxStackSize))
        {
            var part = item.Clone();
            part.m_stack = item.m_shared.m_maxStackSize;
            item.m_stack -= part.m_stack;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// This stub ignores worldLevelBased, as in CountItems, while the game can also filter the
    /// removed items by world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount > 0 && item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                int take = Math.Min(amount, item.m_stack);
                item.m_stack -= take;
                amount -= take;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (var item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }

    /// <summary>
    /// This stub only recomputes the weight; the game's Inventory also calls its registered change
    /// callback, which this stub lacks.
    /// </summary>
    public void Changed()
    {
        UpdateTotalWeight();
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out var prefab) ? prefab : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
