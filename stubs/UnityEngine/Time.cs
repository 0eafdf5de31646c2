// Stand-in for UnityEngine (time, input, logging, application): plain working behaviour written from the mod's callers.
using System.Collections.Generic;

namespace UnityEngine
{

public static class Time
{
    internal static bool inFixedStep;
    static float _deltaTime;
    public static float time { get; internal set; }
    public static float deltaTime { get => inFixedStep ? fixedDeltaTime : _deltaTime; internal set => _deltaTime = value; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float fixedTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float realtimeSinceStartup => unscaledTime;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; internal set; }
}

public static class Input
{
    internal static HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
    public static Vector3 mousePosition { get; internal set; }
    public static Vector2 mouseScrollDelta { get; internal set; }
    internal static Vector2 mouseDelta;
    public static bool anyKey => held.Count > 0;
    public static bool anyKeyDown => down.Count > 0;
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static bool GetKeyUp(KeyCode key) => up.Contains(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y : axisName == "Mouse X" ? mouseDelta.x : axisName == "Mouse Y" ? mouseDelta.y : 0f;
    public static float GetAxisRaw(string axisName) => GetAxis(axisName);
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Escape = 27, Space = 32, Minus = 45,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Equals = 61, A = 97, D = 100, E = 101, K = 107, M = 109, S = 115, W = 119, Delete = 127, KeypadMinus = 269, KeypadPlus = 270,
    RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
}

public static class Debug
{
    public static void Log(object message) => System.Console.WriteLine(message);
    public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
    public static void LogException(System.Exception exception) => System.Console.WriteLine("Exception: " + exception);
}

public static class Application
{
    /// <summary>
    /// Always true here; in Unity it is false in the editor outside play mode.
    /// </summary>
    public static bool isPlaying => true;
    /// <summary>
    /// The folder sits under the working directory here; Unity gives a per-platform user data
    /// location.
    /// </summary>
    public static string persistentDataPath => System.IO.Path.Combine(System.Environment.CurrentDirectory, "persistent");
}

public static class Screen
{
    /// <summary>
    /// Screen size is fixed at 1920 by 1080 here; Unity reports the current window or display
    /// resolution.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public enum CursorLockMode { None, Locked, Confined }

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}
}
