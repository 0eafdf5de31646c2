// Stand-in for UnityEngine (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public class Collider : Component {}
public class SphereCollider : Collider {}
public class BoxCollider : Collider {}
public class CapsuleCollider : Collider {}
public class MeshCollider : Collider {}
public class Rigidbody : Component {}
public static class Physics {}
public struct LayerMask {}
public struct RaycastHit {}
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
