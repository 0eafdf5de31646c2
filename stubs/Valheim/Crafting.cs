// Stand-in for Valheim's building, crafting, cooking and farming types and their GUI: plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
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
        return Player.m_localPlayer != null && m_creator != 0L && m_creator == Player.m_localPlayer.GetPlayerID();
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour, Interactable
{
    public string m_name = "";
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;

    // Using a station opens the inventory at its recipes.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p) || p != Player.m_localPlayer || InventoryGui.instance == null) return false;
        p.m_currentStation = this;
        InventoryGui.instance.Show();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel()
    {
        int level = 1;
        foreach (var extension in FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
        {
            if (extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance)
            {
                level++;
            }
        }
        return level;
    }
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public string[] m_slotItems = new string[0];
    public float[] m_slotTimes = new float[0];

    public void Awake()
    {
        m_slotItems = new string[m_slots.Length];
        m_slotTimes = new float[m_slots.Length];
    }

    public void Update()
    {
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            var raw = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == m_slotItems[i]);
            if (!string.IsNullOrEmpty(m_slotItems[i]) && (m_slotTimes[i] += Time.deltaTime) >= (raw != null ? raw.m_cookTime : float.MaxValue) && raw.m_to != null)
            {
                m_slotItems[i] = raw.m_to.gameObject.name;
            }
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool occupied)
    {
        itemName = slot < m_slotItems.Length ? m_slotItems[slot] ?? "" : "";
        cookedTime = slot < m_slotTimes.Length ? m_slotTimes[slot] : 0f;
        occupied = itemName.Length > 0;
        // This stub never reports Burnt. Valheim's cooking station turns a done item into its
        // overcooked item if it is left on too long.
        status = IsItemDone(itemName) ? Status.Done : Status.NotDone;
    }

    public bool IsItemDone(string itemName)
    {
        return !string.IsNullOrEmpty(itemName) && m_conversion.Exists(c => c.m_to != null && c.m_to.gameObject.name == itemName);
    }

    public bool HaveDoneItem()
    {
        return System.Array.Exists(m_slotItems, IsItemDone);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        int slot = System.Array.FindIndex(m_slotItems, IsItemDone);
        if (slot < 0)
        {
            return false;
        }
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_slotItems[slot]) : null;
        if (prefab != null)
        {
            Instantiate(prefab, m_slots[slot].position + Vector3.up * 0.2f, Quaternion.identity);
        }
        m_slotItems[slot] = "";
        m_slotTimes[slot] = 0f;
        return true;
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
    /// <summary>
    /// In this stub, content and start time are plain fields. Valheim's fermenter keeps them in its
    /// ZDO, so there they are shared with other peers and saved with the world.
    /// </summary>
    public string m_content = "";
    public double m_startTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetContentName()
    {
        return m_content;
    }

    /// <summary>
    /// This stub never returns Exposed, because it does not check for cover. Valheim's fermenter
    /// reports Exposed when it has no roof over it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Status GetStatus()
    {
        if (m_content.Length == 0)
        {
            return Status.Empty;
        }
        return Farming.Now() - m_startTime < m_fermentationDuration ? Status.Fermenting : Status.Ready;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " ( $piece_fermenter_" + GetStatus().ToString().ToLowerInvariant() + " )";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        var conversion = m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (GetStatus() != Status.Empty || conversion == null || user.GetInventory() == null || !user.GetInventory().RemoveItem(item, 1))
        {
            return false;
        }
        m_content = conversion.m_from.gameObject.name;
        m_startTime = Farming.Now();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return AddItem(user, item);
    }

    /// <summary>
    /// This stub taps at once. Valheim's fermenter plays its tap effects and calls DelayedTap after
    /// a short delay.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Ready)
        {
            return false;
        }
        DelayedTap();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedTap()
    {
        var conversion = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == m_content);
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        for (int i = 0; conversion != null && conversion.m_to != null && i < conversion.m_producedItems; i++)
        {
            Instantiate(conversion.m_to.gameObject, at.position + Random.insideUnitSphere * 0.2f, Quaternion.identity);
        }
        m_content = "";
    }
}

internal static class Farming
{
    public static double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public static bool InBiome(Vector3 point, Heightmap.Biome biomes)
    {
        return (Heightmap.FindBiome(point) & biomes) != 0;
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold, NoAttachPiece, TooWet }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growRadius = 1f;
    public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public ZNetView m_nview;
    public Status m_status;
    public double m_plantTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_plantTime = Farming.Now();
        InvokeRepeating(nameof(SUpdate), 1f, 10f);
    }

    public void SUpdate()
    {
        double since = TimeSincePlanted();
        UpdateHealth(since);
        if (GetStatus() == Status.Healthy && since > GetGrowTime() && m_grownPrefabs.Length > 0)
        {
            Instantiate(m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
            WorldObjectHealth.Remove(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        return m_growTime;
    }

    public double TimeSincePlanted()
    {
        return Farming.Now() - m_plantTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Status GetStatus()
    {
        return m_status;
    }

    /// <summary>
    /// This stub checks only the biome, so the other statuses never occur. Valheim's plant also
    /// checks for open sky, cultivated ground and free space around it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        m_status = Farming.InBiome(transform.position, m_biome) ? Status.Healthy : Status.WrongBiome;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " ( $piece_plant_" + GetStatus().ToString().ToLowerInvariant() + " )";
    }
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public Piece m_piece;
    public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public int m_honeyLevel;
    public float m_progress;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
    }

    /// <summary>
    /// This stub counts frame time and checks only the biome. Valheim's beehive also needs free
    /// space around it before it makes honey.
    /// </summary>
    public void Update()
    {
        if (m_honeyLevel < m_maxHoney && (m_progress += Time.deltaTime) >= m_secPerUnit)
        {
            m_progress = 0f;
            m_honeyLevel += CheckBiome() ? 1 : 0;
        }
    }

    public int GetHoneyLevel()
    {
        return m_honeyLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckBiome()
    {
        return Farming.InBiome(transform.position, m_biome);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " ( $piece_beehive_honey " + m_honeyLevel + " / " + m_maxHoney + " )";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_honeyLevel <= 0)
        {
            return false;
        }
        Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
        for (int i = 0; m_honeyItem != null && i < m_honeyLevel; i++)
        {
            Instantiate(m_honeyItem.gameObject, at.position + Random.insideUnitSphere * 0.3f, Quaternion.identity);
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
    public ItemDrop.ItemData ItemData { get; set; }
    public GameObject InterfaceElement { get; set; }
    public bool CanCraft { get; set; }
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
    public InventoryGrid m_playerGrid;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize;
    public GameObject m_recipeElementPrefab;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public GameObject m_root;
    public Button m_tabCraft, m_tabUpgrade, m_craftButton;
    public TMP_Text m_recipeDecription;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_tabCraft?.onClick.AddListener(() => { m_craftTab = true; UpdateCraftingPanel(); });
        m_tabUpgrade?.onClick.AddListener(() => { m_craftTab = false; UpdateCraftingPanel(); });
        m_craftButton?.onClick.AddListener(() => { if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer); UpdateCraftingPanel(); });
    }

    public void Update()
    {
        if (ZInput.GetButtonDown("Inventory") && Player.m_localPlayer != null && !Console.IsVisible())
        {
            if (m_visible) Hide(); else Show();
        }
        if (m_visible && m_playerGrid != null && Player.m_localPlayer != null)
        {
            m_playerGrid.UpdateGui(Player.m_localPlayer, null);
        }
    }

    // The inventory with the recipes of the station in use (or hand-crafting); hiding it leaves the station.
    public void Show()
    {
        m_visible = true;
        m_root?.SetActive(true);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_visible = false;
        m_root?.SetActive(false);
        if (Player.m_localPlayer != null) Player.m_localPlayer.m_currentStation = null;
    }

    // A recipe row picked: the recipe (or the upgrade of that item) and its item's tooltip at the quality it makes.
    public void SetRecipe(RecipeDataPair pair)
    {
        (m_craftRecipe, m_craftUpgradeItem) = (pair.Recipe, pair.ItemData);
        ItemDrop.ItemData item = pair.ItemData ?? pair.Recipe.m_item.m_itemData;
        if (m_recipeDecription != null)
        {
            m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, pair.ItemData != null ? pair.ItemData.m_quality + 1 : 1, true, 0f, -1, false));
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public bool InCraftTab()
    {
        return m_craftTab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var recipes = new List<Recipe>();
        Player.m_localPlayer?.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var pair in m_availableRecipes)
        {
            if (pair.InterfaceElement != null)
            {
                Destroy(pair.InterfaceElement);
            }
        }
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, player != null && HaveRequirements(player.GetInventory(), recipe, 1, 1));
                continue;
            }
            // The upgrade tab: every held item of the recipe below its top quality.
            foreach (ItemDrop.ItemData item in player != null ? player.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                {
                    AddRecipeToList(player, recipe, item, HaveRequirements(player.GetInventory(), recipe, item.m_quality + 1, 1));
                }
            }
        }
        m_recipeListRoot?.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = null;
        if (m_recipeElementPrefab != null && m_recipeListRoot != null)
        {
            element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            element.SetActive(true);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
            var label = element.transform.Find("name")?.GetComponent<TMP_Text>();
            if (label != null)
            {
                label.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (item != null ? " +" + (item.m_quality + 1) : "");
            }
        }
        var pair = new RecipeDataPair { Recipe = recipe, ItemData = item, InterfaceElement = element, CanCraft = canCraft };
        element?.GetComponent<Button>()?.onClick.AddListener(() => SetRecipe(pair));
        m_availableRecipes.Add(pair);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Inventory inventory = player.GetInventory();
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || inventory == null)
        {
            return;
        }
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int times = m_craftUpgradeItem != null ? 1 : Mathf.Max(1, m_multiCraftAmount);
        if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality || !HaveRequirements(inventory, m_craftRecipe, quality, times))
        {
            return;
        }
        if (m_craftUpgradeItem != null)
        {
            if (!inventory.ContainsItem(m_craftUpgradeItem))
            {
                return;
            }
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
        }
        else
        {
            var made = m_craftRecipe.m_item.m_itemData.Clone();
            made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            made.m_stack = m_craftRecipe.m_amount * times;
            made.m_quality = quality;
            made.m_durability = made.GetMaxDurability();
            if (!inventory.AddItem(made))
            {
                return;
            }
        }
        foreach (var requirement in m_craftRecipe.m_resources)
        {
            if (requirement.m_resItem != null)
            {
                inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality) * times);
            }
        }
    }

    /// <summary>
    /// This stub restores the first worn item in the inventory, whatever station is in use.
    /// Valheim's inventory GUI repairs only an item that the current crafting station can repair.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepairOneItem()
    {
        var worn = Player.m_localPlayer?.GetInventory()?.GetAllItems().Find(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability());
        if (worn != null)
        {
            worn.m_durability = worn.GetMaxDurability();
        }
    }

    private static bool HaveRequirements(Inventory inventory, Recipe recipe, int quality, int times)
    {
        return inventory != null && System.Array.TrueForAll(recipe.m_resources, r => r.m_resItem == null || inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(quality) * times);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 4;
    public Inventory m_inventory;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public string m_tooltipText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory ??= player?.GetInventory();
        if (m_inventory == null)
        {
            return;
        }
        if (m_elements.Count != m_inventory.GetWidth() * m_inventory.GetHeight())
        {
            m_width = m_inventory.GetWidth();
            m_height = m_inventory.GetHeight();
            m_elements.Clear();
            for (int i = 0; i < m_width * m_height; i++)
            {
                var element = new InventoryElement();
                if (m_elementPrefab != null && m_gridRoot != null)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(i % m_width, -(i / m_width)) * m_elementSpace;
                    element.m_icon = go.transform.Find("icon")?.GetComponent<Image>();
                    element.m_tooltip = go.GetComponent<UITooltip>();
                    go.name = "Slot " + (i % m_width) + "," + (i / m_width);
                }
                m_elements.Add(element);
            }
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            var item = m_inventory.GetItemAt(i % m_width, i / m_width);
            Image icon = m_elements[i].m_icon;
            if (icon != null)
            {
                icon.enabled = item != null && item != dragItem;
                icon.sprite = item?.GetIcon();
            }
            UITooltip tip = m_elements[i].m_tooltip;
            if (tip != null && item != null && UITooltip.m_current == tip)
            {
                CreateItemTooltip(item, tip);
            }
            else if (tip != null && item == null)
            {
                tip.Set("", "");
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        m_tooltipText = item.m_shared.m_name + "\n" + item.GetTooltip();
        tooltip?.Set(item.m_shared.m_name, item.GetTooltip());
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public bool m_used;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void Update()
    {
        UpdateIcons(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        if (player != null && player.GetInventory() != null)
        {
            m_items.AddRange(player.GetInventory().GetAllItems().FindAll(i => i.m_gridPos.y == 0));
        }
        while (m_elements.Count < 8)
        {
            var element = new ElementData();
            if (m_elementPrefab != null)
            {
                element.m_go = Instantiate(m_elementPrefab, transform);
                element.m_go.transform.localPosition = new Vector3(m_elements.Count * m_elementSpace, 0f, 0f);
                element.m_icon = element.m_go.transform.Find("icon")?.GetComponent<Image>();
            }
            m_elements.Add(element);
        }
        for (int x = 0; x < m_elements.Count; x++)
        {
            var item = m_items.Find(i => i.m_gridPos.x == x);
            m_elements[x].m_used = item != null;
            if (m_elements[x].m_icon != null)
            {
                m_elements[x].m_icon.enabled = item != null;
                m_elements[x].m_icon.sprite = item?.GetIcon();
            }
        }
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
    public List<GameObject> m_segments = new List<GameObject>();

    public void Update()
    {
        if (m_prefab == null)
        {
            return;
        }
        while (m_segments.Count < m_nrOfSegments)
        {
            m_segments.Add(Instantiate(m_prefab, transform));
        }
        while (m_segments.Count > m_nrOfSegments)
        {
            Destroy(m_segments[m_segments.Count - 1]);
            m_segments.RemoveAt(m_segments.Count - 1);
        }
        for (int i = 0; i < m_segments.Count; i++)
        {
            float angle = (m_start + (float)i / m_segments.Count * m_turns * 360f + Time.time * m_speed * 360f) * Mathf.Deg2Rad;
            Vector3 at = transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * m_radius;
            if (Physics.Raycast(at + Vector3.up * 500f, Vector3.down, out RaycastHit ground, 1000f, m_mask))
            {
                at.y = ground.point.y;
            }
            m_segments[i].transform.position = at;
            m_segments[i].transform.rotation = Quaternion.Euler(0f, angle * Mathf.Rad2Deg + 90f, 0f);
        }
    }
}
