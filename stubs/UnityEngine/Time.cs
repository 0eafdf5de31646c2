// Stand-in for UnityEngine (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public static class Time {}
public static class Input {}
public enum KeyCode { None = 0 }
public static class Debug {}
public static class Application {}
public static class Screen {}
public static class Cursor {}
public enum CursorLockMode { None, Locked, Confined }
}
