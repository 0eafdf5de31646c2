// Stand-in for Valheim's building, crafting, cooking and farming types and their GUI: plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;

    public bool IsCreator()
    {
        return m_creator != 0L;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public float m_rangeBuild = 10f;
    public int m_level = 1;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int GetLevel()
    {
        return m_level;
    }
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    public Transform[] m_slots = new Transform[0];
    public string[] m_slotItems = new string[0];
    public float[] m_slotTimes = new float[0];
    public float m_cookTime = 10f;

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool occupied)
    {
        itemName = slot < m_slotItems.Length ? m_slotItems[slot] ?? "" : "";
        cookedTime = slot < m_slotTimes.Length ? m_slotTimes[slot] : 0f;
        occupied = itemName.Length > 0;
        status = !occupied || cookedTime < m_cookTime ? Status.NotDone : cookedTime < m_cookTime * 2f ? Status.Done : Status.Burnt;
    }

    public bool IsItemDone(string itemName)
    {
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (m_slotItems[i] == itemName && m_slotTimes[i] >= m_cookTime)
            {
                return true;
            }
        }
        return false;
    }

    public bool HaveDoneItem()
    {
        foreach (var item in m_slotItems)
        {
            if (!string.IsNullOrEmpty(item) && IsItemDone(item))
            {
                return true;
            }
        }
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (!string.IsNullOrEmpty(m_slotItems[i]) && m_slotTimes[i] >= m_cookTime)
            {
                m_slotItems[i] = "";
                m_slotTimes[i] = 0f;
                return true;
            }
        }
        return false;
    }
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "$piece_fermenter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public ZNetView m_nview;
    public string m_content = "";
    public float m_startTime;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }

    public string GetContentName()
    {
        return m_content;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Status GetStatus()
    {
        return m_content.Length == 0 ? Status.Empty : Status.Fermenting;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " ( " + GetStatus() + " )";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) == null)
        {
            return false;
        }
        m_content = item.m_shared.m_name;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return AddItem(user, item);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Ready)
        {
            return false;
        }
        DelayedTap();
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DelayedTap()
    {
        m_content = "";
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold, NoAttachPiece, TooWet }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growRadius = 1f;
    public ZNetView m_nview;
    public Status m_status;
    public double m_plantTime;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        return m_growTime;
    }

    public double TimeSincePlanted()
    {
        return 0.0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Status GetStatus()
    {
        return m_status;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        m_status = Status.Healthy;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_status == Status.Healthy ? m_name + " ( $piece_plant_healthy )" : m_name + " ( " + m_status + " )";
    }
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public Piece m_piece;
    public int m_maxHoney = 4;
    public int m_honeyLevel;

    public int GetHoneyLevel()
    {
        return m_honeyLevel;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CheckBiome()
    {
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " ( $piece_beehive_honey " + m_honeyLevel + " / " + m_maxHoney + " )";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_honeyLevel <= 0)
        {
            return false;
        }
        m_honeyLevel = 0;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

public class RecipeDataPair
{
    public Recipe Recipe { get; set; }
    public GameObject InterfaceElement { get; set; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public bool m_craftTab = true;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_multiCraftAmount = 1;
    public float m_craftBonusChance;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize;
    public GameObject m_recipeElementPrefab;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public bool InCraftTab()
    {
        return m_craftTab;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe });
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RepairOneItem()
    {
    }
}

public class InventoryGrid : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 4;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item)
    {
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public UnityEngine.UI.Image m_icon;
        public bool m_used;
    }

    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;
    public bool m_sliceLines;
    public float m_speed = 0.1f;
    public float m_start;
    public float m_turns = 1f;
}
