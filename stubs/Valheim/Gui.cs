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
    public bool m_userHidden;
    public float m_staminaFlashTimer;
    public float m_eitrFlashTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        throw new System.NotImplementedException();
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => throw new System.NotImplementedException();
    public static bool InRadial() => throw new System.NotImplementedException();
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
        throw new System.NotImplementedException();
    }

    public static bool IsOpen() => throw new System.NotImplementedException();
    public static bool InTextInput() => throw new System.NotImplementedException();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        throw new System.NotImplementedException();
    }

    public bool Explore(Vector3 p, float radius)
    {
        throw new System.NotImplementedException();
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

    public static bool IsVisible() => throw new System.NotImplementedException();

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

    public bool HasFocus() => throw new System.NotImplementedException();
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
        throw new System.NotImplementedException();
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        throw new System.NotImplementedException();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        throw new System.NotImplementedException();
    }

    public void LateUpdate()
    {
        throw new System.NotImplementedException();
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
        throw new System.NotImplementedException();
    }

    public void ShowHud(Character c)
    {
        throw new System.NotImplementedException();
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;
    public GameObject m_settingsInstance;

    public void Awake() => instance = this;

    public static bool IsVisible() => throw new System.NotImplementedException();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        throw new System.NotImplementedException();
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
        throw new System.NotImplementedException();
    }
}

public class InventoryElement
{
    public Image m_icon;
}

public class Settings : MonoBehaviour
{
    public static Settings instance;
    public TabHandler m_tabHandler;
    public bool m_navigationBlocked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        throw new System.NotImplementedException();
    }

    private List<Valheim.SettingsGui.ISettingsTab> Tabs()
    {
        throw new System.NotImplementedException();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        throw new System.NotImplementedException();
    }

    public void BlockNavigation(bool block) => m_navigationBlocked = block;

    public void OnBack()
    {
        throw new System.NotImplementedException();
    }

    public void OnOk()
    {
        throw new System.NotImplementedException();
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
        throw new System.NotImplementedException();
    }

    public void SetActiveTab(int index)
    {
        throw new System.NotImplementedException();
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", (KeyCode)32 }, { "Use", (KeyCode)101 }, { "Attack", (KeyCode)323 }, { "Block", (KeyCode)324 }
    };

    public static bool GetKeyDown(KeyCode key) => throw new System.NotImplementedException();
    public static bool GetButtonDown(string name) => throw new System.NotImplementedException();
    public static bool GetMouseButtonDown(int button) => throw new System.NotImplementedException();
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    public void Awake() => instance = this;

    public static bool IsVisible() => throw new System.NotImplementedException();
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    public void Awake() => instance = this;

    public static bool IsVisible() => throw new System.NotImplementedException();
}

public static class ZCursor
{
    private static bool s_visible;

    public static CursorLockMode LockState
    {
        get => throw new System.NotImplementedException();
        set => throw new System.NotImplementedException();
    }

    public static void Show() => s_visible = true;
}

public class UITooltip : MonoBehaviour
{
    public static GameObject m_tooltip;
}
