// Stand-in for UnityEngine (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public class Object {}
public sealed class GameObject : Object {}
public class Component : Object {}
public class Behaviour : Component {}
public class MonoBehaviour : Behaviour {}
public class Transform : Component, System.Collections.IEnumerable { public System.Collections.IEnumerator GetEnumerator() { yield break; } }
public class ScriptableObject : Object {}
public class YieldInstruction {}
public sealed class Coroutine : YieldInstruction {}
public sealed class WaitForSeconds : YieldInstruction {}
public sealed class WaitForEndOfFrame : YieldInstruction {}
public sealed class WaitForFixedUpdate : YieldInstruction {}
public enum HideFlags { None = 0 }
}
