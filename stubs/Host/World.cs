// Stand-in for the game's start and BepInEx's chainloader: a plain world built the way the game builds one before a player plays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{

public static partial class World
{
    static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");
    static Transform s_prefabs;
    static GameObject s_playerPrefab, s_settingsPrefab;
    static readonly List<TMP_FontAsset> s_fonts = new List<TMP_FontAsset>();
    static string s_name = "Player";

    // With other players: --host <address>:<port> opens this world to them, --join <address>:<port> plays in the one hosted
    // there (in real time while waiting for input); --name <name> is the player's name.
    public static bool Networked { get; private set; }

    public static Player Player => global::Player.m_localPlayer;

    // Loads the plug-ins first (their Awake binds settings and applies patches), then the game's scene wakes and starts,
    // then the local player spawns. A second call finds the world running and does nothing.
    public static void Start(string configDir = null, params string[] args)
    {
        if (s_prefabs != null) return;
        string Arg(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        (string host, string join) = (Arg("--host"), Arg("--join"));
        s_name = Arg("--name") ?? s_name;
        Networked = host != null || join != null;
        if (join != null) ZNet.SetServerHost(join.Substring(0, join.LastIndexOf(':')), int.Parse(join.Substring(join.LastIndexOf(':') + 1)));
        Paths.ConfigPath = configDir ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        s_prefabs = prefabs.transform;
        foreach (string face in new[] { "AveriaSansLibre-Regular", "AveriaSansLibre-Bold", "AveriaSerifLibre-Regular", "AveriaSerifLibre-Bold", "Norsebold" })
        {
            TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(new Font { name = face });
            asset.name = "Valheim-" + face.Replace("-Regular", "");
            s_fonts.Add(asset);
        }
        LoadPlugins();
        BuildPrefabs();
        BuildScene();
        Loop.Frame();
        SpawnPlayer();
        Loop.Run(0.1f);
        if (host != null) Host(host);
    }

    // Opens this world to other games on <address>:<port> (port 0: a free one); returns the port.
    public static int Host(string address)
    {
        int port = ZNet.instance.OpenServer(address.Substring(0, address.LastIndexOf(':')), int.Parse(address.Substring(address.LastIndexOf(':') + 1)));
        System.Console.WriteLine($"Hosting on {address.Substring(0, address.LastIndexOf(':'))}:{port}");
        return port;
    }

    public static void Frames(float seconds) => Loop.Run(seconds);

    // The console's input line; like the engine, an exception in a command is logged and the game goes on.
    public static void Console(string line)
    {
        try { global::Console.instance.TryRunCommand(line.Trim()); }
        catch (Exception e) { Debug.LogException(e); }
    }

    // Like the game's spawn command: in front of the player, a little apart when there are several.
    public static GameObject Spawn(string prefab, Vector3? pos = null, int level = 1)
    {
        GameObject source = ZNetScene.instance.GetPrefab(prefab);
        if (source == null) return null;
        Transform p = Player != null ? Player.transform : null;
        Vector3 at = pos ?? (p != null ? p.position + p.forward * 2f + Vector3.up : Vector3.up * ZoneSystem.instance.m_groundLevel);
        GameObject go = Object.Instantiate(source, at, Quaternion.identity);
        Character c = go.GetComponent<Character>();
        if (c != null && level > 1) c.SetLevel(level);
        return go;
    }

    /// <summary>
    /// Unlike BepInEx's chainloader, this stub does not order plug-ins by their BepInDependency
    /// attributes and does not check BepInProcess or BepInIncompatibility. It adds them in
    /// file-name order. The manager object stays inactive while they are added, so every plug-in's
    /// Awake runs only when the manager is activated after the loop, not as each plug-in is added.
    /// </summary>
    static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.SetActive(false);
        foreach (Type type in PluginTypes())
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            // A GUID that is already loaded is skipped here without any message.
            if (Chainloader.PluginInfos.ContainsKey(meta.GUID)) continue;
            s_log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                Chainloader.PluginInfos[meta.GUID] = ((BaseUnityPlugin)manager.AddComponent(type)).Info;
            }
            catch (Exception e)
            {
                s_log.LogError($"Error loading [{meta.Name}] : {(e as TargetInvocationException)?.InnerException ?? e}");
            }
        }
        manager.SetActive(true);
        s_log.LogMessage("Chainloader startup complete");
    }

    // The plug-ins beside the program: the assemblies built against BepInEx, and in them each BepInPlugin.
    static IEnumerable<Type> PluginTypes()
    {
        string bepinex = typeof(BaseUnityPlugin).Assembly.GetName().Name;
        // Plug-ins are looked for only among the DLLs in the program's own folder, not in
        // BepInEx's plugins folder.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            if (!References(file, bepinex)) continue;
            Type[] types;
            try { types = Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
                if (!t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false)) yield return t;
        }
    }

    static bool References(string file, string assembly)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(file));
            if (!pe.HasMetadata) return false;
            var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
            return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == assembly);
        }
        catch (BadImageFormatException) { return false; }
    }

    // The game's scene: its managers, the ground, the camera and the GUI, each woken once it is filled in.
    static void BuildScene()
    {
        GameObject main = Root("_GameMain");
        main.AddComponent<ZNet>();
        var db = main.AddComponent<ObjectDB>();
        db.m_items = s_items.ToList();
        db.m_recipes = s_recipes.ToList();
        db.m_StatusEffects = s_effects.ToList();
        main.AddComponent<ZNetScene>().m_prefabs = s_scene.ToList();
        main.AddComponent<Game>();
        var zones = main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>().m_environments = Environments();
        main.AddComponent<StealthSystem>();
        main.SetActive(true);

        // The ground is two flat box colliders: land at the ground level and a sea bed 6 m lower
        // east of x = 2000. It is not the game's generated heightmap terrain, so every point on
        // the land has the same height.
        GameObject ground = Root("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.position = new Vector3(0f, zones.m_groundLevel, 0f);
        var box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(6096f, 10f, 8192f);
        box.center = new Vector3(-1048f, -5f, 0f);
        // east of x = 2000 the land drops into the sea: its bed 6 m down, under the water level
        var bed = ground.AddComponent<BoxCollider>();
        (bed.size, bed.center) = (new Vector3(2096f, 10f, 8192f), new Vector3(3048f, -11f, 0f));
        var map = ground.AddComponent<Heightmap>();
        map.m_scale = 8192f / map.m_width;
        ground.SetActive(true);

        GameObject cam = Root("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        cam.transform.position = new Vector3(0f, zones.m_groundLevel + 2f, -4f);
        cam.SetActive(true);

        new GameObject("EventSystem", typeof(EventSystem));
        BuildGui();
    }

    static GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    static List<EnvSetup> Environments()
    {
        var list = new List<EnvSetup>();
        foreach (string e in "Clear Twilight_Clear Misty Rain:w LightRain:w ThunderStorm:w SwampRain:w Snow:cp SnowStorm:cfp Twilight_SnowStorm:cfp Ashrain Mistlands_clear".Split(' '))
        {
            string[] f = e.Split(':');
            string flags = f.Length > 1 ? f[1] : "";
            list.Add(new EnvSetup
            {
                m_name = f[0], m_isWet = flags.Contains('w'), m_isCold = flags.Contains('c'), m_isFreezing = flags.Contains('f'),
                m_psystems = flags.Contains('p') ? new[] { Effect(f[0].ToLowerInvariant() + "_particles") } : new GameObject[0]
            });
        }
        return list;
    }

    // The game's GUI canvas: HUD, map, menu, inventory, console, chat, messages, damage texts and enemy bars.
    static void BuildGui()
    {
        GameObject gui = Root("_GameGUI");
        gui.AddComponent<RectTransform>();
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        gui.AddComponent<CanvasScaler>();
        gui.AddComponent<GraphicRaycaster>();
        Transform g = gui.transform;

        var hud = Ui("Hud", g).gameObject.AddComponent<Hud>();
        Transform hudRoot = Ui("hudroot", hud.transform);
        hud.m_rootObject = hudRoot.gameObject;
        hud.m_healthBarRoot = Ui("healthpanel", hudRoot, typeof(Image)).gameObject;
        hud.m_staminaBar2Root = Ui("staminapanel", hudRoot, typeof(Image)).gameObject;
        hud.m_eitrBarRoot = Ui("eitrpanel", hudRoot, typeof(Image)).gameObject;
        hud.m_pieceSelectionWindow = Hidden(Ui("BuildHud", hudRoot));
        hud.m_radialMenu = Hidden(Ui("Radial", hudRoot));
        hud.m_statusEffectListRoot = (RectTransform)Ui("StatusEffects", hudRoot);
        hud.m_statusEffectTemplate = (RectTransform)Hidden(Text(hud.m_statusEffectListRoot, "StatusEffect", "").transform).transform;
        hud.m_hoverName = Text(hudRoot, "HoverName", "");
        var bar = Ui("HotKeyBar", hudRoot).gameObject.AddComponent<HotkeyBar>();
        bar.m_elementPrefab = Slot("HotkeyElement");
        var hints = Ui("KeyHints", hudRoot).gameObject.AddComponent<KeyHints>();
        hints.m_combatHints = Hints(hints.transform, "CombatHints", "Attack [Mouse0]", "Block [Mouse1]", "Dodge [Space]");
        hints.m_fishingHints = Hints(hints.transform, "FishingHints", "Reel [Mouse1]", "Cancel [Mouse0]");
        hints.m_buildHints = Hints(hints.transform, "BuildHints", "Place [Mouse0]", "Remove [Mouse2]", "Rotate [Scroll]");

        var minimap = Ui("Minimap", g).gameObject.AddComponent<Minimap>();
        minimap.m_smallRoot = Ui("small", minimap.transform).gameObject;
        minimap.m_mapImageSmall = Ui("map", minimap.m_smallRoot.transform).gameObject.AddComponent<RawImage>();
        minimap.m_largeRoot = Hidden(Ui("large", minimap.transform));
        minimap.m_mapImageLarge = Ui("map", minimap.m_largeRoot.transform).gameObject.AddComponent<RawImage>();
        minimap.m_publicPosition = Ui("PublicPosition", minimap.m_largeRoot.transform).gameObject.AddComponent<Toggle>();
        Text(minimap.m_publicPosition.transform, "Label", "Share position");
        minimap.m_nameInput = Hidden(Ui("NameInput", minimap.m_largeRoot.transform)).AddComponent<TMP_InputField>();

        var inv = Ui("Inventory_screen", g).gameObject.AddComponent<InventoryGui>();
        inv.m_root = Hidden(Ui("root", inv.transform));
        Transform root = inv.m_root.transform;
        inv.m_playerGrid = Ui("PlayerGrid", root).gameObject.AddComponent<InventoryGrid>();
        inv.m_playerGrid.m_gridRoot = Ui("Grid", inv.m_playerGrid.transform);
        inv.m_playerGrid.m_elementPrefab = Slot("Element", typeof(UITooltip));
        var tip = Ui("InventoryTooltip", s_prefabs).gameObject;
        Transform tipBox = Ui("Bkg", tip.transform, typeof(Image));
        Text(tipBox, "Topic", "");
        Text(tipBox, "Text", "");
        inv.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab = tip;
        inv.m_recipeListRoot = Ui("RecipeList", root);
        inv.m_recipeElementPrefab = Ui("RecipeElement", s_prefabs, typeof(Image)).gameObject;
        inv.m_recipeElementPrefab.AddComponent<Button>();
        Text(inv.m_recipeElementPrefab.transform, "name", "");
        inv.m_craftButton = Button(root, "CraftButton", null);
        inv.m_craftButton.GetComponentInChildren<TMP_Text>(true).text = "Craft";
        (inv.m_tabCraft, inv.m_tabUpgrade) = (Button(root, "Craft", null), Button(root, "Upgrade", null));
        inv.m_recipeDecription = Text(root, "RecipeDescription", "");

        var menu = Ui("Menu", g).gameObject.AddComponent<Menu>();
        menu.m_root = Ui("MenuRoot", menu.transform);
        Button(menu.m_root, "Continue", () => menu.m_root.gameObject.SetActive(false));
        Button(menu.m_root, "Settings", () =>
        {
            // The menu's own OK and Back act on this copy (the prefab's listeners are not carried over).
            var settings = (menu.m_settingsInstance = Object.Instantiate(s_settingsPrefab, menu.transform)).GetComponent<Settings>();
            settings.transform.Find("Panel/Ok").GetComponent<Button>().onClick.AddListener(settings.OnOk);
            settings.transform.Find("Panel/Back").GetComponent<Button>().onClick.AddListener(settings.OnBack);
        });
        Button(menu.m_root, "Logout", () => menu.m_root.gameObject.SetActive(false));
        menu.m_root.gameObject.SetActive(false);

        var console = Ui("Console", g).gameObject.AddComponent<global::Console>();
        console.m_chatWindow = Ui("ChatWindow", console.transform);
        console.m_chatWindow.gameObject.SetActive(false);
        var chat = Ui("Chat", g).gameObject.AddComponent<Chat>();
        chat.m_chatWindow = Ui("ChatWindow", chat.transform);
        chat.m_input = Hidden(Ui("Input", chat.m_chatWindow)).AddComponent<TMP_InputField>();
        Ui("MessageHud", g).gameObject.AddComponent<MessageHud>();
        var texts = Ui("DamageText", g).gameObject.AddComponent<DamageText>();
        texts.m_worldTextBase = Ui("WorldText", s_prefabs).gameObject;
        Text(texts.m_worldTextBase.transform, "Text", "");
        var bars = Ui("EnemyHud", g).gameObject.AddComponent<EnemyHud>();
        bars.m_baseHud = Ui("BaseHud", s_prefabs).gameObject;
        Text(bars.m_baseHud.transform, "Name", "");
        Ui("Health", bars.m_baseHud.transform, typeof(Image));
        var input = Ui("TextInput", g).gameObject.AddComponent<TextInput>();
        input.m_panel = Hidden(Ui("panel", input.transform));
        var start = Ui("StartGui", g).gameObject.AddComponent<FejdStartup>();
        start.m_connectionFailedPanel = Hidden(Ui("ConnectionFailed", start.transform));
        start.m_connectionFailedError = Text(start.m_connectionFailedPanel.transform, "Error", "");
        Word("$error_incompatibleversion", "", "Incompatible version");
        Word("$error_disconnected", "", "Disconnected");
        Word("$error_connectfailed", "", "Failed to connect");
        var store = Ui("Store", g).gameObject.AddComponent<StoreGui>();
        store.m_rootPanel = Hidden(Ui("StorePanel", store.transform));
        GameCommands();
        gui.SetActive(true);
    }

    // The game's Settings menu, instantiated by the main menu's Settings button.
    static GameObject SettingsPrefab()
    {
        var settings = Ui("Settings", s_prefabs).gameObject.AddComponent<Settings>();
        RectTransform panel = Ui("Panel", settings.transform), content = Ui("TabContent", panel);
        panel.sizeDelta = new Vector2(1600f, 900f);                             // the window, its pages under the tab bar
        (content.anchorMin, content.anchorMax, content.offsetMin, content.offsetMax) = (Vector2.zero, Vector2.one, new Vector2(0f, 60f), new Vector2(0f, -60f));
        Transform buttons = Ui("TabButtons", panel);
        var handler = buttons.gameObject.AddComponent<TabHandler>();
        settings.m_tabHandler = handler;
        foreach (string name in new[] { "Gameplay", "Controls", "Graphics", "Audio" })
        {
            Button b = Button(buttons, name, null);
            if (name is "Gameplay" or "Audio") Text(Ui("KeyHint", b.transform), "Key", name == "Gameplay" ? "[Q]" : "[E]");
            var page = Hidden(Ui(name, content));
            Text(page.transform, "Title", name);
            handler.m_tabs.Add(new TabHandler.Tab { m_button = b, m_page = (RectTransform)page.transform, m_default = name == "Gameplay", m_onClick = new UnityEngine.Events.UnityEvent() });
        }
        Button(panel, "Ok", null);
        Button(panel, "Back", null);
        return settings.gameObject;
    }

    static RectTransform Ui(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        foreach (Type t in components) go.AddComponent(t);
        return (RectTransform)go.transform;
    }

    // An inventory or hotbar slot: a frame with the item's icon in it.
    static GameObject Slot(string name, params Type[] components)
    {
        var slot = Ui(name, s_prefabs, components.Prepend(typeof(Image)).ToArray());
        Ui("icon", slot, typeof(Image));
        return slot.gameObject;
    }

    static GameObject Hidden(Transform t)
    {
        t.gameObject.SetActive(false);
        return t.gameObject;
    }

    static TMP_Text Text(Transform parent, string name, string text)
    {
        var label = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        (label.text, label.font) = (text, s_fonts.FirstOrDefault());
        return label;
    }

    static Button Button(Transform parent, string label, UnityEngine.Events.UnityAction onClick)
    {
        var b = Ui(label, parent, typeof(Image)).gameObject.AddComponent<Button>();
        Text(b.transform, "Text", label);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }

    static GameObject Hints(Transform parent, string name, params string[] hints)
    {
        Transform t = Ui(name, parent, typeof(HorizontalLayoutGroup));
        foreach (string h in hints) Text(t, h.Split(' ')[0], h);
        return t.gameObject;
    }

    // The game's spawn of the local player at the start point, after the world has started.
    static void SpawnPlayer()
    {
        // The player always appears at the origin on the flat ground, not at a spawn point the
        // game finds in its generated world.
        GameObject go = Object.Instantiate(s_playerPrefab, new Vector3(0f, ZoneSystem.instance.m_groundLevel, 0f), Quaternion.identity);
        var p = go.GetComponent<Player>();
        p.m_playerID = ZNet.GetUID();
        p.m_playerName = s_name;
        global::Player.m_localPlayer = p;
    }

    // The player leaves and comes back (the game's logout and load): the character is saved, its body goes, and a
    // new local player is spawned and loaded from that save, as the game's profile loads it.
    public static void Relog()
    {
        // The save is kept only in memory in this stub. The game's logout writes the character to
        // its profile instead.
        var save = new ZPackage();
        Player.Save(save);
        Object.Destroy(Player.gameObject);
        Loop.Run(0.1f);
        SpawnPlayer();
        Player.Load(new ZPackage(save.GetArray()));
        Loop.Run(0.1f);
    }

    // The game's own console commands that a player uses here, registered beside the rest when the console starts.
    static void GameCommands()
    {
        // Only these three game commands are registered here. The game's own versions of spawn and
        // killall are not copied exactly.
        new Terminal.ConsoleCommand("devcommands", "enables cheats", args =>
        {
            Terminal.m_cheat = !Terminal.m_cheat;
            args.Context.AddString("Dev commands: " + Terminal.m_cheat);
            args.Context.AddString("WARNING: using any dev commands is not recommended and is done at your own risk.");
        });
        new Terminal.ConsoleCommand("spawn", "[prefab] [amount] [level] - spawn something in front of you", args =>
        {
            if (args.Length < 2) return;
            int count = args.Length > 2 && int.TryParse(args[2], out int n) ? Math.Max(1, n) : 1;
            int level = args.Length > 3 && int.TryParse(args[3], out int l) ? Math.Max(1, l) : 1;
            if (ZNetScene.instance.GetPrefab(args[1]) == null)
            {
                args.Context.AddString("Missing object " + args[1]);
                return;
            }
            args.Context.AddString("Spawning object " + args[1]);
            for (int i = 0; i < count; i++)
            {
                Transform p = Player != null ? Player.transform : null;
                Vector3? at = p != null && count > 1 ? p.position + p.forward * 2f + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f * (count - 1) : null;
                Spawn(args[1], at, level);
            }
        }, isCheat: true);
        new Terminal.ConsoleCommand("killall", "kill nearby creatures", args =>
        {
            Vector3 me = Player != null ? Player.transform.position : Vector3.zero;
            int killed = 0;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c.IsPlayer() || c.IsDead() || Vector3.Distance(c.transform.position, me) > 100f) continue;
                c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e10f }, m_point = c.transform.position });
                killed++;
            }
            args.Context.AddString($"Killed {killed} monsters");
        }, isCheat: true);
    }
}
}
