// Stand-in for Valheim's world, time, weather, localization and camera: plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_skillGainRate = 1f;
    public float m_difficultyScaleRange = 200f;
    public float m_damageScalePerPlayer = 0.04f;
    public float m_healthScalePerPlayer = 0.3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => instance = this;

    private int GetPlayerDifficulty(Vector3 pos) => Mathf.Max(1, Player.GetPlayersInRangeXZ(pos, m_difficultyScaleRange));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f + (GetPlayerDifficulty(pos) - 1) * m_damageScalePerPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f / (1f + (GetPlayerDifficulty(pos) - 1) * m_healthScalePerPlayer);
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isFreezing;
    public GameObject[] m_psystems = Array.Empty<GameObject>();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static bool s_isWet;
    public static bool s_isCold;
    public static bool s_isFreezing;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_dayLengthSec = 1200f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        // The forced environment is used, or else the first one in the list. The game instead
        // picks the environment from the biome's weather over time, so here the wet, cold and
        // freezing flags stay fixed unless an environment is forced.
        m_currentEnv = (m_forceEnv.Length > 0 ? m_environments.Find(e => e.m_name == m_forceEnv) : null) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        s_isWet = m_currentEnv != null && m_currentEnv.m_isWet;
        s_isCold = m_currentEnv != null && m_currentEnv.m_isCold;
        s_isFreezing = m_currentEnv != null && m_currentEnv.m_isFreezing;
    }

    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return m_debugTimeOfDay ? m_debugTime : (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f <= 0.25f || f >= 0.75f;
    }

    public static bool IsWet() => s_isWet;
    public static bool IsCold() => s_isCold;
    public static bool IsFreezing() => s_isFreezing;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public Vector3 GetWindDir()
    {
        // The wind here just turns steadily with network time, one full circle every 1200π seconds
        // (about 3770). The game's wind follows its weather instead.
        float a = (float)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) / 600.0);
        return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public Color[] m_paintMask;

    public void Awake()
    {
        m_paintMask = new Color[(m_width + 1) * (m_width + 1)];
        s_heightmaps.Add(this);
    }

    public void OnDestroy() => s_heightmaps.Remove(this);

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h.IsPointInside(point));

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half;
    }

    public Color GetPaintMask(Vector3 point)
    {
        Vector3 local = point - transform.position;
        int x = Mathf.Clamp(Mathf.RoundToInt(local.x / m_scale + m_width * 0.5f), 0, m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt(local.z / m_scale + m_width * 0.5f), 0, m_width);
        return m_paintMask[y * (m_width + 1) + x];
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        // Biomes here are plain rings around the world centre: a point 2500 out is Swamp, and the
        // outermost band is split north and south. The game's biome map also rests on seeded
        // noise, so its biomes do not follow these rings.
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > 10000f) return Heightmap.Biome.Ocean;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 2000f) return Heightmap.Biome.BlackForest;
        if (d < 3000f) return Heightmap.Biome.Swamp;
        if (d < 4000f) return Heightmap.Biome.Mountain;
        if (d < 5000f) return Heightmap.Biome.Plains;
        if (d < 6000f) return Heightmap.Biome.Mistlands;
        return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_groundLevel = 32f;

    public void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Vector3 top = new Vector3(p.x, p.y + 2000f, p.z);
        height = Physics.Raycast(top, Vector3.down, out RaycastHit hit, 4000f, LayerMask.GetMask("terrain", "piece")) ? hit.point.y : m_groundLevel;
        return true;
    }
}

public class Localization
{
    private static Localization s_instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "";

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage("English");
            }
            return s_instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // Only the name is kept here, and the call always returns true. The game loads that
        // language's translations at this point, so in this stub a word is known only once AddWord
        // adds it.
        m_language = language;
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Groups[1].Value);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    public float m_cameraShake;

    public void Awake() => instance = this;

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range) return;
        m_cameraShake = Mathf.Max(m_cameraShake, strength * (1f - distance / range));
    }

    public void LateUpdate()
    {
        m_cameraShake = Mathf.Max(0f, m_cameraShake - Time.deltaTime);
        Player p = Player.m_localPlayer;   // follows the local player: behind and above, looking where the player looks
        if (p != null && !m_freeFly) (transform.position, transform.rotation) = (p.transform.position + Vector3.up * 2f - p.GetLookDir() * 4f, Quaternion.LookRotation(p.GetLookDir()));
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || InventoryGui.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show();
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public TMPro.TMP_Text m_connectionFailedError;
    public GameObject m_connectionFailedPanel;

    public void Awake() => instance = this;

    // Back at the start screen after a connection ended: why, in the failed-connection dialog.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        if (m_connectionFailedError != null)
            m_connectionFailedError.text = Localization.instance.Localize(status == ZNet.ConnectionStatus.ErrorVersion ? "$error_incompatibleversion"
                : status == ZNet.ConnectionStatus.ErrorDisconnected ? "$error_disconnected" : "$error_connectfailed");
        if (m_connectionFailedPanel != null) m_connectionFailedPanel.SetActive(true);
    }
}

// The game's controls: each frame the local player gets what the keys and the mouse say (the mouse turns the look).
public class PlayerController : MonoBehaviour
{
    public float m_mouseSens = 1f;   // degrees a unit of mouse movement turns the look
    Player m_character;

    public void Awake() => m_character = GetComponent<Player>();

    public void Update()
    {
        if (m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 look = m_character.GetLookDir();
        Vector2 mouse = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")) * m_mouseSens;
        float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg + mouse.x, pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg + mouse.y, -89f, 89f);
        if (mouse != Vector2.zero)
        {
            m_character.SetLookDir(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            m_character.transform.rotation = Quaternion.Euler(0f, yaw, 0f);   // the body turns with the look, the eyes with its pitch too
            m_character.m_eye.rotation = Quaternion.Euler(-pitch, yaw, 0f);
        }
        float Key(KeyCode key) => Input.GetKey(key) ? 1f : 0f;
        Vector3 move = Quaternion.Euler(0f, yaw, 0f) * new Vector3(Key(KeyCode.D) - Key(KeyCode.A), 0f, Key(KeyCode.W) - Key(KeyCode.S));
        bool block = Input.GetKey(KeyCode.Mouse1), jump = Input.GetKeyDown(KeyCode.Space);
        m_character.SetControls(move, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0), Input.GetKeyDown(KeyCode.Mouse2), Input.GetKey(KeyCode.Mouse2),
            Input.GetKeyDown(KeyCode.Mouse1), block, jump && !block, Input.GetKey(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false, jump && block);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible()
            && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !GameCamera.InFreeFly();
    }
}

public static class Utils
{
    public static string GetPrefabName(this GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => Camera.main;
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        // This hash gives other values than the game's own GetStableHashCode, so hashes made here
        // do not match ones the game computes or stores.
        uint hash = 2166136261U;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619U;
        }
        return (int)hash;
    }
}

public static class ParticleMist
{
    /// <summary>
    /// Mist is never reported here. In the game, both answers depend on the mist around the point.
    /// </summary>
    public static bool IsInMist(Vector3 p) { return false; }
    public static bool IsMistBlocked(Vector3 p) { return false; }
}

public static class Mister
{
    /// <summary>
    /// Always false here. In the game, a point within an active Mister's area counts as inside.
    /// </summary>
    public static bool InsideMister(Vector3 p) { return false; }
}
