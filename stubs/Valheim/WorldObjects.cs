// Stand-in for Valheim's world objects (destructibles, altars, spawners, vehicles, fishing): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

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
    private static readonly System.Random s_random = new System.Random();

    public List<GameObject> GetDropList()
    {
        return GetDropList(s_random.Next(m_dropMin, m_dropMax + 1));
    }

    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || s_random.NextDouble() > m_dropChance)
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
            float pick = (float)s_random.NextDouble() * total;
            foreach (var drop in m_drops)
            {
                pick -= drop.m_weight;
                if (pick <= 0f || drop == m_drops[m_drops.Count - 1])
                {
                    int stack = s_random.Next(drop.m_stackMin, drop.m_stackMax + 1);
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

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public ZNetView m_nview;
    public float m_health = 100f;
    public MaterialType m_materialType;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit)
    {
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit)
    {
        RPC_Hit(0L, hit, 0);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit, 0);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        DamageArea(hitAreaIndex, hit);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        return false;
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
    }
}

public class ItemStand : MonoBehaviour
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
    public ZNetView m_nview;
    public Vector3 m_bossSpawnPoint;
    public bool m_spawnQueued;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_useItemStands ? m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_offerbowl_activate" : m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_useItemText;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public List<ItemStand> FindItemStands()
    {
        return new List<ItemStand>();
    }

    public bool IsBossSpawnQueued()
    {
        return m_spawnQueued;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_BossSpawnInitiated(long sender)
    {
        m_spawnQueued = true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DelayedSpawnBoss()
    {
        m_spawnQueued = false;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }
}

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory("Container", null, 4, 2);

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();
    public Container m_container;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_mass;
    public Character m_attachedTo;

    public bool IsAttached(Character character)
    {
        return character != null && m_attachedTo == character;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetMass(float mass)
    {
        m_mass = mass;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return "$tool_cart";
    }
}

public class Sadle : MonoBehaviour
{
    public enum Speed { Stop, Walk, Run }

    public Character m_character;
    public Speed m_speed;
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 5f;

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
        m_stamina = System.Math.Clamp(stamina, 0f, m_maxStamina);
    }
}

public class Ship : MonoBehaviour
{
    public List<Player> m_players = new List<Player>();
    public float m_backwardForce = 50f;
    public float m_sailForceFactor = 0.1f;
    public float m_speed;

    public float GetSpeed()
    {
        return m_speed;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateWaterForce(fixedDeltaTime);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateWaterForce(float fixedDeltaTime)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor()
    {
        return 1f;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        return default;
    }
}

public class Leviathan : MonoBehaviour
{
    public bool m_left;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Leave()
    {
        m_left = true;
    }
}

public class Fish : MonoBehaviour
{
    public static List<Fish> Instances { get; } = new List<Fish>();
    public float m_baseHookChance = 0.5f;
}

public class FishingFloat : MonoBehaviour
{
    public static List<FishingFloat> s_allInstances = new List<FishingFloat>();
    public float m_pullLineSpeed = 1f;
    public Character m_owner;

    public static List<FishingFloat> GetAllInstances()
    {
        return s_allInstances;
    }

    public Character GetOwner()
    {
        return m_owner;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
    }
}

public class EffectArea : MonoBehaviour
{
}

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        return 30f;
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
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

public class GuidePoint : MonoBehaviour
{
    public Raven.RavenText m_text = new Raven.RavenText();
}
