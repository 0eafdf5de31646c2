// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class Attack { public enum AttackType { None } }
public class Projectile : UnityEngine.MonoBehaviour { public void Setup(Character owner, UnityEngine.Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) {} public void SpawnOnHit(UnityEngine.GameObject go, UnityEngine.Collider collider, UnityEngine.Vector3 normal) {} public void LateUpdate() {} public void OnHit(UnityEngine.Collider collider, UnityEngine.Vector3 hitPoint, bool water, UnityEngine.Vector3 normal) {}}
public class EffectList {}
