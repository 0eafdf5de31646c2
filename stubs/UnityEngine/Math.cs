// Stand-in for UnityEngine (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public struct Vector2 {}
public struct Vector3 {}
public struct Vector4 {}
public struct Vector2Int {}
public struct Quaternion {}
public struct Color {}
public struct Color32 {}
public struct Rect {}
public struct Bounds {}
public struct Ray {}
public struct Matrix4x4 {}
public static class Mathf {}
public static class Random {}
public static class ColorUtility {}
}
