// Stand-in for Valheim's world objects (destructibles, altars, spawners, vehicles, fishing): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Objects that take hits run `Damage` straight into their handlers, and `WorldObjectHealth` reads
/// health from the ZDO when the net view is valid or from a local field otherwise. It subtracts the
/// damage, rolls the `DropTable` and removes the object at zero. Rocks instead track health per
/// child collider and go once every area is spent. The other classes drive offerings, respawns,
/// carts, saddles, ships and fishing from Unity callbacks, `Invoke` timers or plain method calls.
/// </summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public enum DestructibleType { None, Default, Tree }

public enum LiquidType { Water, Tar }

public class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        return Roll(Random.Range(m_dropMin, m_dropMax + 1));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        return Roll(amount);
    }

    private List<GameObject> Roll(int amount)
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance)
        {
            return list;
        }
        float total = 0f;
        foreach (var drop in m_drops)
        {
            total += drop.m_weight;
        }
        for (int i = 0; i < amount; i++)
        {
            float pick = Random.Range(0f, total);
            foreach (var drop in m_drops)
            {
                pick -= drop.m_weight;
                if (pick <= 0f || drop == m_drops[m_drops.Count - 1])
                {
                    int stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
                    for (int n = 0; n < stack; n++)
                    {
                        list.Add(drop.m_item);
                    }
                    break;
                }
            }
        }
        return list;
    }
}

internal static class WorldObjectHealth
{
    public static float Take(ZNetView nview, ref float local, float max, float damage)
    {
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        float health = (zdo != null ? zdo.GetFloat(ZDOVars.s_health, max) : local < 0f ? max : local) - damage;
        zdo?.Set(ZDOVars.s_health, health);
        local = health;
        return health;
    }

    // One area of a rock takes a pickaxe hit; true when that area breaks (its drops fall and its piece goes).
    public static bool HitArea(float[] health, Collider[] areas, int index, HitData hit, int minToolTier, DropTable drops)
    {
        if (index < 0 || index >= health.Length || health[index] <= 0f || hit.m_damage.m_pickaxe <= 0f || !hit.CheckToolTier(minToolTier))
        {
            return false;
        }
        if ((health[index] -= hit.m_damage.m_pickaxe) > 0f)
        {
            return false;
        }
        Drop(drops, hit.m_point);
        if (index < areas.Length && areas[index] != null)
        {
            areas[index].gameObject.SetActive(false);
        }
        return true;
    }

    public static void Drop(DropTable table, Vector3 at)
    {
        foreach (GameObject item in table.GetDropList())
        {
            if (item != null)
            {
                Object.Instantiate(item, at + Random.insideUnitSphere * 0.5f + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }

    public static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public ZNetView m_nview;
    public float m_health = 100f;
    public float m_healthLeft = -1f;
    public MaterialType m_materialType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Runs the damage handler locally with sender 0 in this stub; in Valheim, `Damage` sends
        // the hit as an RPC through the net view so that the owner applies it.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (damage <= 0f || m_healthLeft == 0f)
        {
            return;
        }
        float health = WorldObjectHealth.Take(m_nview, ref m_healthLeft, m_health, damage);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        }
        if (health <= 0f)
        {
            m_healthLeft = 0f;
            WorldObjectHealth.Remove(gameObject);
        }
    }

    public void RPC_HealthChanged(long sender, float health)
    {
        m_healthLeft = health;
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public float m_healthLeft = -1f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (m_healthLeft == 0f || damage <= 0f || !hit.CheckToolTier(m_minToolTier))
        {
            return;
        }
        if (WorldObjectHealth.Take(m_nview, ref m_healthLeft, m_health, damage) <= 0f)
        {
            Destroy(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit)
    {
        m_healthLeft = 0f;
        WorldObjectHealth.Drop(m_dropWhenDestroyed, transform.position);
        WorldObjectHealth.Remove(gameObject);
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public Collider[] m_hitAreas = new Collider[0];
    public float[] m_areaHealth = new float[0];
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>();
        m_areaHealth = new float[Mathf.Max(1, m_hitAreas.Length)];
        System.Array.Fill(m_areaHealth, m_health);
    }

    public void Damage(HitData hit)
    {
        RPC_Hit(0L, hit, Mathf.Max(0, System.Array.IndexOf(m_hitAreas, hit.m_hitCollider)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (WorldObjectHealth.HitArea(m_areaHealth, m_hitAreas, hitAreaIndex, hit, m_minToolTier, m_dropItems) && System.Array.TrueForAll(m_areaHealth, h => h <= 0f))
        {
            WorldObjectHealth.Remove(gameObject);
        }
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public Collider[] m_hitAreas = new Collider[0];
    public float[] m_areaHealth = new float[0];
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>();
        m_areaHealth = new float[Mathf.Max(1, m_hitAreas.Length)];
        System.Array.Fill(m_areaHealth, m_health);
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit, Mathf.Max(0, System.Array.IndexOf(m_hitAreas, hit.m_hitCollider)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (DamageArea(hitAreaIndex, hit) && System.Array.TrueForAll(m_areaHealth, h => h <= 0f))
        {
            WorldObjectHealth.Remove(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        return WorldObjectHealth.HitArea(m_areaHealth, m_hitAreas, hitAreaIndex, hit, m_minToolTier, m_dropItems);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public float m_healthLeft = -1f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_healthLeft == 0f || hit.m_damage.m_chop <= 0f || !hit.CheckToolTier(m_minToolTier))
        {
            return;
        }
        if (WorldObjectHealth.Take(m_nview, ref m_healthLeft, m_health, hit.m_damage.m_chop) > 0f)
        {
            return;
        }
        m_healthLeft = 0f;
        WorldObjectHealth.Drop(m_dropWhenDestroyed, transform.position);
        if (m_logPrefab != null)
        {
            Instantiate(m_logPrefab, transform.position, transform.rotation);
        }
        WorldObjectHealth.Remove(gameObject);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public float m_healthLeft = -1f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_healthLeft == 0f || hit.m_damage.m_chop <= 0f || !hit.CheckToolTier(m_minToolTier))
        {
            return;
        }
        if (WorldObjectHealth.Take(m_nview, ref m_healthLeft, m_health, hit.m_damage.m_chop) <= 0f)
        {
            m_healthLeft = 0f;
            WorldObjectHealth.Drop(m_dropWhenDestroyed, transform.position);
            WorldObjectHealth.Remove(gameObject);
        }
    }
}

public class ItemStand : MonoBehaviour, Interactable
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public int m_attachedItem;

    public bool HaveAttachment()
    {
        return m_attachedItem != 0;
    }

    public int GetAttachedItem()
    {
        return m_attachedItem;
    }

    /// <summary>
    /// Always declines in this stub, so an attached item can never be taken back; in Valheim,
    /// interacting with a filled item stand removes its item.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item.m_dropPrefab == null || (m_supportedItems.Count > 0 && !m_supportedItems.Exists(s => s != null && s.m_itemData.m_shared.m_name == item.m_shared.m_name)))
        {
            return false;
        }
        m_attachedItem = item.m_dropPrefab.name.GetStableHashCode();
        user.GetInventory()?.RemoveItem(item, 1);
        return true;
    }
}

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public string m_useItemText = "$piece_offerbowl_offeritem";
    public string m_incompleteOfferText = "$msg_incompleteoffering";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public bool m_useItemStands;
    public float m_itemstandMaxRange = 20f;
    public float m_spawnBossDelay = 5f;
    public float m_spawnBossMaxDistance = 5f;
    public EffectList m_spawnBossStartEffects = new EffectList();
    public ZNetView m_nview;
    public Vector3 m_bossSpawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("RPC_BossSpawnInitiated", RPC_BossSpawnInitiated);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_useItemStands ? m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_offerbowl_activate" : m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_useItemText;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_useItemStands || IsBossSpawnQueued())
        {
            return false;
        }
        var stands = FindItemStands();
        if (stands.Count == 0 || stands.Exists(s => !s.HaveAttachment()))
        {
            user.Message(MessageHud.MessageType.Center, m_incompleteOfferText);
            return true;
        }
        foreach (ItemStand stand in stands)
        {
            stand.m_attachedItem = 0;
        }
        SpawnBoss();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useItemStands || m_bossItem == null)
        {
            return false;
        }
        if (item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_offerwrong");
            return true;
        }
        Inventory inventory = user.GetInventory();
        int have = inventory != null ? inventory.CountItems(item.m_shared.m_name) : 0;
        if (IsBossSpawnQueued())
        {
            return true;
        }
        if (have < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, m_incompleteOfferText + ": " + item.m_shared.m_name + " " + have + " / " + m_bossItems);
            return true;
        }
        inventory.RemoveItem(item.m_shared.m_name, m_bossItems);
        SpawnBoss();
        return true;
    }

    public List<ItemStand> FindItemStands()
    {
        return new List<ItemStand>(System.Array.FindAll(FindObjectsByType<ItemStand>(FindObjectsSortMode.None), s => Vector3.Distance(s.transform.position, transform.position) <= m_itemstandMaxRange));
    }

    public bool IsBossSpawnQueued()
    {
        return IsInvoking(nameof(DelayedSpawnBoss));
    }

    public void SpawnBoss()
    {
        m_bossSpawnPoint = transform.position + transform.forward * m_spawnBossMaxDistance;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_BossSpawnInitiated");
        }
        else
        {
            RPC_BossSpawnInitiated(0L);
        }
        Invoke(nameof(DelayedSpawnBoss), m_spawnBossDelay);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_BossSpawnInitiated(long sender)
    {
        m_spawnBossStartEffects.Create(m_bossSpawnPoint, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedSpawnBoss()
    {
        if (m_bossPrefab != null)
        {
            Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.LookRotation(transform.position - m_bossSpawnPoint));
        }
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public GameObject m_spawned;
    public float m_deathTime = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        InvokeRepeating(nameof(UpdateSpawner), 1f, 2f);
    }

    public void UpdateSpawner()
    {
        if (m_creaturePrefab == null || m_spawned != null)
        {
            return;
        }
        if (m_deathTime < 0f && m_spawned is object)
        {
            m_deathTime = Time.time;
        }
        if (m_deathTime < 0f || Time.time - m_deathTime >= m_respawnTimeMinuts * 60f)
        {
            Spawn();
        }
    }

    public void Spawn()
    {
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        m_deathTime = -1f;
        int level = m_minLevel;
        while (level < m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance)
        {
            level++;
        }
        m_spawned.GetComponent<Character>()?.SetLevel(level);
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
    public Inventory m_inventory;

    public void Awake()
    {
        m_inventory = new Inventory(name, null, m_width, m_height);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public static List<Vagon> m_instances = new List<Vagon>();
    public string m_name = "$tool_cart";
    public Container m_container;
    public Rigidbody m_body;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_detachDistance = 2f;
    public Character m_attachedTo;

    public void Awake()
    {
        m_instances.Add(this);
        m_container = GetComponentInChildren<Container>();
        m_body = GetComponent<Rigidbody>();
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public void FixedUpdate()
    {
        float weight = m_container != null && m_container.GetInventory() != null ? m_container.GetInventory().GetTotalWeight() : 0f;
        SetMass(m_baseMass + weight * m_itemWeightMassFactor);
        if (m_attachedTo != null)
        {
            Vector3 behind = m_attachedTo.transform.position - m_attachedTo.transform.forward * m_detachDistance;
            transform.position = Vector3.MoveTowards(transform.position, behind, 10f * Time.fixedDeltaTime);
        }
    }

    public bool IsAttached(Character character)
    {
        return character != null && m_attachedTo == character;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMass(float mass)
    {
        if (m_body != null)
        {
            m_body.mass = mass;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_attachedTo != null ? "$piece_cart_detach" : "$piece_cart_attach");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        m_attachedTo = m_attachedTo == character ? null : character;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { Stop, Walk, Run }

    public Character m_character;
    public Speed m_speed;
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 5f;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    public void Update()
    {
        if (m_speed == Speed.Run)
        {
            SetStamina(m_stamina - m_runStaminaDrain * Time.deltaTime);
            return;
        }
        var tameable = m_character != null ? m_character.GetComponent<Tameable>() : null;
        SetStamina(m_stamina + (tameable != null && tameable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen) * Time.deltaTime);
    }

    public Character GetCharacter()
    {
        return m_character;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public void SetStamina(float stamina)
    {
        m_stamina = Mathf.Clamp(stamina, 0f, m_maxStamina);
    }
}

public class Ship : MonoBehaviour
{
    public List<Player> m_players = new List<Player>();
    public float m_backwardForce = 50f;
    public float m_sailForceFactor = 0.1f;
    public float m_sailSize;
    public float m_waterDrag = 0.5f;
    public Vector3 m_velocity;

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public float GetSpeed()
    {
        return Vector3.Dot(m_velocity, transform.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_players = Player.GetAllPlayers().FindAll(p => p.GetStandingOnShip() == this || p.GetControlledShip() == this);
        UpdateWaterForce(fixedDeltaTime);
        m_velocity += GetSailForce(m_sailSize, fixedDeltaTime) * fixedDeltaTime;
        if (m_sailSize < 0f)
        {
            m_velocity -= transform.forward * (m_backwardForce * -m_sailSize * fixedDeltaTime);
        }
        m_velocity -= m_velocity * Mathf.Clamp01(m_waterDrag * fixedDeltaTime);
        transform.position += m_velocity * fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWaterForce(float fixedDeltaTime)
    {
        Vector3 at = transform.position;
        at.y = Mathf.Lerp(at.y, Floating.GetLiquidLevel(at), Mathf.Clamp01(fixedDeltaTime * 5f));
        transform.position = at;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor()
    {
        float align = Vector3.Dot(EnvMan.instance.GetWindDir(), -transform.forward);
        float a = Mathf.Cos(41f * Mathf.Deg2Rad), b = a + 0.05f;
        return Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(align)) * (1f - Mathf.Clamp01((align - a) / (b - a)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        if (sailSize <= 0f || EnvMan.instance == null)
        {
            return Vector3.zero;
        }
        return (EnvMan.instance.GetWindDir() + transform.forward).normalized * (sailSize * GetWindAngleFactor() * m_sailForceFactor);
    }
}

public class Leviathan : MonoBehaviour
{
    public bool m_left;
    public float m_leaveDelay = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Leave()
    {
        if (m_left)
        {
            return;
        }
        m_left = true;
        Destroy(gameObject, m_leaveDelay);
    }
}

public class Fish : MonoBehaviour
{
    public static List<Fish> Instances { get; } = new List<Fish>();
    public float m_baseHookChance = 0.5f;

    public void Awake()
    {
        Instances.Add(this);
    }

    public void OnDestroy()
    {
        Instances.Remove(this);
    }
}

public class FishingFloat : MonoBehaviour, IProjectile
{
    public static List<FishingFloat> s_allInstances = new List<FishingFloat>();
    public float m_pullLineSpeed = 1f;
    public float m_range = 5f;
    public Character m_owner;
    public Fish m_fish;

    public void Awake()
    {
        s_allInstances.Add(this);
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
    }

    public static List<FishingFloat> GetAllInstances()
    {
        return s_allInstances;
    }

    public Character GetOwner()
    {
        return m_owner;
    }

    public void Update()
    {
        if (m_owner == null)
        {
            return;
        }
        if (m_fish == null)
        {
            m_fish = Fish.Instances.Find(f => Vector3.Distance(f.transform.position, transform.position) <= m_range && Random.value < f.m_baseHookChance * Time.deltaTime);
            return;
        }
        m_fish.transform.position = Vector3.MoveTowards(m_fish.transform.position, m_owner.transform.position, m_pullLineSpeed * Time.deltaTime);
        if (Vector3.Distance(m_fish.transform.position, m_owner.transform.position) < 2f)
        {
            Catch(m_fish, m_owner);
            Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        m_fish = null;
        (owner as Humanoid)?.Pickup(fish.gameObject);
    }
}

public class EffectArea : MonoBehaviour
{
}

public class Floating : MonoBehaviour
{
    /// <summary>
    /// Ignores `p` and `waveFactor` in this stub and gives one flat level for water; in Valheim the
    /// water surface follows the waves at the queried point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        return type != LiquidType.Water ? -10000f : ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];

    public void Awake()
    {
        var source = GetComponent<AudioSource>();
        if (source != null && m_audioClips.Length > 0)
        {
            source.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
            source.Play();
        }
    }
}

public class Raven : MonoBehaviour
{
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public bool m_isTutorial;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }
}

// Hugin (or Munin) tells a guide point's text once to the local player who comes near; the key is then kept as seen on the character.
public class GuidePoint : MonoBehaviour
{
    public Raven.RavenText m_text = new Raven.RavenText();

    public void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_text == null || p.m_shownTutorials.Contains(m_text.m_key) || Vector3.Distance(p.transform.position, transform.position) > 10f) return;
        p.m_shownTutorials.Add(m_text.m_key);
        // Only writes the text to the console in this stub; in Valheim a raven appears and speaks
        // it to the player.
        System.Console.WriteLine((m_text.m_munin ? "[Munin] " : "[Hugin] ") + Localization.instance.Localize(m_text.m_topic) + ": " + Localization.instance.Localize(m_text.m_text));
    }
}
