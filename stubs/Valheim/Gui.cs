// Stand-in for Valheim's HUD, map, console, chat and messages: plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public GameObject m_healthBarRoot;
    public GameObject m_staminaBar2Root;
    public GameObject m_eitrBarRoot;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;
    public RectTransform m_statusEffectListRoot, m_statusEffectTemplate;
    public TMP_Text m_hoverName;
    readonly List<RectTransform> m_statusEffects = new List<RectTransform>();
    public bool m_userHidden;
    public float m_staminaFlashTimer;
    public float m_eitrFlashTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_rootObject != null) m_rootObject.SetActive(!m_userHidden);
        m_staminaFlashTimer = Mathf.Max(0f, m_staminaFlashTimer - Time.deltaTime);
        m_eitrFlashTimer = Mathf.Max(0f, m_eitrFlashTimer - Time.deltaTime);
        if (Player.m_localPlayer != null && m_statusEffectListRoot != null) UpdateStatusEffects(Player.m_localPlayer.GetSEMan().GetStatusEffects());
        GameObject hover = Player.m_localPlayer?.GetHoverObject();   // the crosshair's text: what the player looks at
        if (m_hoverName != null) m_hoverName.text = hover != null && hover.GetComponentInParent<Hoverable>() is Hoverable h ? Localization.instance.Localize(h.GetHoverText()) : "";
    }

    // The local player's status effects that have an icon, one line each: the name and the icon text (time left).
    void UpdateStatusEffects(List<StatusEffect> effects)
    {
        List<StatusEffect> shown = effects.FindAll(se => se.m_icon != null);
        while (m_statusEffects.Count < shown.Count) m_statusEffects.Add(Instantiate(m_statusEffectTemplate, m_statusEffectListRoot));
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            m_statusEffects[i].gameObject.SetActive(i < shown.Count);
            if (i < shown.Count) m_statusEffects[i].GetComponent<TMP_Text>().text = (Localization.instance.Localize(shown[i].m_name) + " " + shown[i].GetIconText()).Trim();
        }
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.activeSelf;
    public void StaminaBarEmptyFlash() => m_staminaFlashTimer = 1f;
    public void EitrBarEmptyFlash() => m_eitrFlashTimer = 1f;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public GameObject m_largeRoot;
    public GameObject m_smallRoot;
    public Toggle m_publicPosition;
    public TMP_InputField m_nameInput;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public float m_exploreTimer;
    public bool[] m_explored;
    public readonly List<PinData> m_pins = new List<PinData>();

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => m_explored = new bool[m_textureSize * m_textureSize];

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
        if (ZInput.GetButtonDown("Map") && m_largeRoot != null) m_largeRoot.SetActive(!m_largeRoot.activeSelf);
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot != null && instance.m_largeRoot.activeSelf;
    public static bool InTextInput() => IsOpen() && instance.m_nameInput != null && instance.m_nameInput.isFocused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    public bool Explore(Vector3 p, float radius)
    {
        if (m_explored == null) Start();
        int cx = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2f), cy = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2f);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool changed = false;
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r && !m_explored[y * m_textureSize + x])
                {
                    m_explored[y * m_textureSize + x] = true;
                    changed = true;
                }
        return changed;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Trim().Split(' ');
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public static bool m_terminalInitialized;
    public RectTransform m_chatWindow;

    public virtual void Awake() => InitTerminal();

    /// <summary>
    /// Only sets the flag. Valheim's InitTerminal creates the game's built-in console commands, but
    /// here commands holds only the ConsoleCommand objects that callers construct themselves.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() => m_terminalInitialized = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args[0].Length == 0) return;
        if (!commands.TryGetValue(args.Args[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command '" + args.Args[0] + "'");
        }
        else if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            if (!silentFail) AddString("'" + args.Args[0] + "' is a cheat command; enable cheats with 'devcommands'");
        }
        else command.RunAction(args);
    }

    /// <summary>
    /// Writes the line to the process's standard output with a "[Chat] " or "[Console] " prefix.
    /// Valheim instead appends it to the terminal's on-screen output, so nothing here appears in
    /// any window.
    /// </summary>
    public void AddString(string text) => System.Console.WriteLine((this is Chat ? "[Chat] " : "[Console] ") + text);
}

public class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeInHierarchy;

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance;
    public TMP_InputField m_input;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_chatWindow != null && m_chatWindow.gameObject.activeInHierarchy && m_input != null && m_input.isFocused;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messageLog = new List<string>();

    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false, bool localize = true)
    {
        if (localize) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        // Prints the text to standard output. Valheim shows the message on the HUD at the given
        // position. The icon and priority arguments are ignored here, and no message is queued or
        // displayed.
        System.Console.WriteLine((type == MessageType.Center ? "[Center] " : "[Message] ") + text);
    }

    public void AddLog(string logText) => m_messageLog.Add(logText);
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public TMP_Text m_textField;
        public float m_timer;
    }

    public static DamageText instance;
    public GameObject m_worldTextBase;
    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;
    public readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public void Awake() => instance = this;

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = type == HitData.DamageModifier.Immune ? TextType.Immune
            : type == HitData.DamageModifier.Resistant || type == HitData.DamageModifier.VeryResistant || type == HitData.DamageModifier.SlightlyResistant ? TextType.Resistant
            : type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak || type == HitData.DamageModifier.SlightlyWeak ? TextType.Weak : TextType.Normal;
        ShowText(t, pos, Mathf.CeilToInt(dmg).ToString(), player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        Camera cam = Utils.GetMainCamera();
        AddInworldText(type, pos, cam != null ? Vector3.Distance(cam.transform.position, pos) : 0f, text, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        if (distance > m_maxTextDistance) return;
        GameObject gui = m_worldTextBase != null ? Instantiate(m_worldTextBase, transform) : new GameObject("WorldText", typeof(RectTransform), typeof(TextMeshProUGUI));
        if (m_worldTextBase == null) gui.transform.SetParent(transform, false);
        var inst = new WorldTextInstance { m_type = type, m_worldPos = pos, m_gui = gui, m_textField = gui.GetComponentInChildren<TMP_Text>() };
        inst.m_textField.text = text;
        m_worldTexts.Add(inst);
        // The text is only printed and counted down in LateUpdate. Valheim places each damage text
        // on screen over its world point and moves it while it fades, but here m_worldPos is
        // stored and never used for placement.
        System.Console.WriteLine("[Text] " + type + " " + text);
    }

    public void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance t = m_worldTexts[i];
            t.m_timer += Time.deltaTime;
            if (t.m_timer < m_textDuration) continue;
            Destroy(t.m_gui);
            m_worldTexts.RemoveAt(i);
        }
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
            foreach (Character c in Character.GetAllCharacters())
                if (c != player && !c.IsDead() && !m_huds.ContainsKey(c) && Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance)
                    ShowHud(c);
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
            if (kv.Key == null || kv.Key.IsDead() || player == null || Vector3.Distance(kv.Key.transform.position, player.transform.position) > m_maxShowDistance)
                gone.Add(kv.Key);
        foreach (Character c in gone)
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }

    public void ShowHud(Character c)
    {
        GameObject gui = m_baseHud != null ? Instantiate(m_baseHud, transform) : new GameObject("EnemyHud", typeof(RectTransform));
        if (m_baseHud == null) gui.transform.SetParent(transform, false);
        m_huds[c] = new HudData { m_character = c, m_gui = gui };
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;
    public GameObject m_settingsInstance;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_root != null && ZInput.GetKeyDown(KeyCode.Escape)) m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
    }
}

public class KeyHints : MonoBehaviour
{
    public GameObject m_combatHints;
    public GameObject m_fishingHints;
    public GameObject m_buildHints;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (m_fishingHints != null) m_fishingHints.SetActive(false);
        if (m_buildHints != null) m_buildHints.SetActive(false);
    }
}

public class InventoryElement
{
    public Image m_icon;
    public UITooltip m_tooltip;
}

public class Settings : MonoBehaviour
{
    public static Settings instance;
    public TabHandler m_tabHandler;
    public bool m_navigationBlocked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_tabHandler == null) m_tabHandler = GetComponentInChildren<TabHandler>(true);
        foreach (Valheim.SettingsGui.ISettingsTab tab in Tabs()) tab.Initialize();
    }

    private List<Valheim.SettingsGui.ISettingsTab> Tabs()
    {
        var tabs = new List<Valheim.SettingsGui.ISettingsTab>();
        if (m_tabHandler != null)
            foreach (TabHandler.Tab t in m_tabHandler.m_tabs)
                if (t.m_page != null)
                    foreach (MonoBehaviour b in t.m_page.GetComponents<MonoBehaviour>())
                        if (b is Valheim.SettingsGui.ISettingsTab tab) tabs.Add(tab);
        return tabs;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_navigationBlocked && ZInput.GetKeyDown(KeyCode.Escape)) OnBack();
    }

    public void BlockNavigation(bool block) => m_navigationBlocked = block;

    public void OnBack()
    {
        foreach (Valheim.SettingsGui.ISettingsTab tab in Tabs()) tab.OnBack();
        gameObject.SetActive(false);
    }

    public void OnOk()
    {
        List<Valheim.SettingsGui.ISettingsTab> tabs = Tabs();
        int pending = tabs.Count;
        foreach (Valheim.SettingsGui.ISettingsTab tab in tabs)
            tab.OnOkAsync(() => { if (--pending == 0) gameObject.SetActive(false); });
        if (pending == 0) gameObject.SetActive(false);
    }
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEngine.Events.UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new List<Tab>();
    public int m_selected;

    public void Start()
    {
        for (int i = 0; i < m_tabs.Count; i++)
        {
            int index = i;
            if (m_tabs[i].m_button != null) m_tabs[i].m_button.onClick.AddListener(() => SetActiveTab(index));
        }
        int def = m_tabs.FindIndex(t => t.m_default);
        if (m_tabs.Count > 0) SetActiveTab(Math.Max(0, def));
    }

    public void SetActiveTab(int index)
    {
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        m_tabs[index].m_onClick?.Invoke();
    }
}

public static class ZInput
{
    /// <summary>
    /// The stub knows just these fixed keys, so any other button name gives false from
    /// GetButtonDown. In Valheim, button bindings come from the input settings and can be changed
    /// by the player.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", (KeyCode)32 }, { "Use", (KeyCode)101 }, { "Attack", KeyCode.Mouse0 }, { "Block", KeyCode.Mouse1 }, { "Map", KeyCode.M }, { "Inventory", KeyCode.Tab }
    };

    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;
}

// A tooltip on a UI element: shown (a copy of its prefab, its "Topic" and "Text" filled in) while the pointer is over it.
public class UITooltip : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
{
    public static GameObject m_tooltip;
    public static UITooltip m_current;
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";

    public void Set(string topic, string text)
    {
        (m_topic, m_text) = (topic, text);
        if (m_current != this || m_tooltip == null) return;
        TMP_Text[] texts = m_tooltip.GetComponentsInChildren<TMP_Text>();
        foreach (TMP_Text t in new[] { Array.Find(texts, x => x.name == "Topic"), Array.Find(texts, x => x.name == "Text") })
            if (t != null) t.text = Localization.instance.Localize(t.name == "Topic" ? m_topic : m_text);
    }

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        HideTooltip();
        if (m_tooltipPrefab == null) return;
        m_current = this;
        m_tooltip = Instantiate(m_tooltipPrefab, GetComponentInParent<Canvas>().transform);
        m_tooltip.SetActive(true);
        Set(m_topic, m_text);
    }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) { if (m_current == this) HideTooltip(); }

    public void OnDisable() { if (m_current == this) HideTooltip(); }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        (m_tooltip, m_current) = (null, null);
    }
}
