// Stand-in for UnityEngine (physics): plain working behaviour written from the mod's callers; queries search the live colliders.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
public enum RigidbodyConstraints { None = 0 }
public enum PhysicsMaterialCombine { Average = 0, Minimum = 2 }

public class PhysicsMaterial : Object
{
    public float staticFriction { get; set; } = 0.6f;
    public float dynamicFriction { get; set; } = 0.6f;
    public PhysicsMaterialCombine frictionCombine { get; set; }
}

public class Collider : Component
{
    PhysicsMaterial shared, own;
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicsMaterial sharedMaterial { get => shared; set { shared = value; own = null; } }
    public PhysicsMaterial material
    {
        get
        {
            if (own == null)
            {
                own = new PhysicsMaterial();
                if (shared != null)
                {
                    own.staticFriction = shared.staticFriction;
                    own.dynamicFriction = shared.dynamicFriction;
                    own.frictionCombine = shared.frictionCombine;
                }
                shared = own;
            }
            return own;
        }
        set => sharedMaterial = value;
    }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public Bounds bounds => Shape.Bounds(this);
    public Vector3 ClosestPoint(Vector3 position) => Shape.Closest(this, position);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
}

public class Rigidbody : Component
{
    Vector3 v;
    bool asleep;
    public Vector3 linearVelocity { get => v; set { v = value; asleep = false; } }
    public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
    public float mass { get; set; } = 1f;
    public float linearDamping { get; set; }
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public RigidbodyConstraints constraints { get; set; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public bool IsSleeping() => asleep;
    public void WakeUp() => asleep = false;
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        // The velocity changes at once here, while Unity gathers forces and applies them at the
        // next physics step. For example, with fixedDeltaTime 0.02 and mass 2, Force (10,0,0) adds
        // (0.1,0,0) straight away. VelocityChange adds the vector unscaled.
        float m = Mathf.Max(mass, 1e-6f);
        if (mode == ForceMode.Force) force *= Time.fixedDeltaTime / m;
        else if (mode == ForceMode.Acceleration) force *= Time.fixedDeltaTime;
        else if (mode == ForceMode.Impulse) force /= m;
        linearVelocity = v + force;
    }
    /// <summary>
    /// Sets the transform at once, whereas Unity moves the body during the next physics step.
    /// </summary>
    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;

    /// <summary>
    /// Unlike Unity's solver, gravity here is fixed at 9.81 downward and only velocity is
    /// integrated, with no rotation. Mass and constraints play no part in contacts, and other
    /// bodies are met as fixed obstacles that are never pushed.
    /// </summary>
    internal void Step(float dt)
    {
        if (isKinematic || asleep || !gameObject.activeInHierarchy) return;
        if (useGravity) v += new Vector3(0f, -9.81f, 0f) * dt;
        v /= 1f + linearDamping * dt;
        // A blocked move slides on along what it met for the rest of the step (three contacts at most).
        for (int i = 0; i < 3 && dt > 0f && !asleep; i++) dt = Move(dt);
    }

    // Moves along v for dt; returns the time left when something blocks the way.
    float Move(float dt)
    {
        float dist = v.magnitude * dt;
        if (dist <= 0f) return 0f;
        Vector3 dir = v.normalized, from = transform.position;
        float r = 0f, up = 0f;
        var own = new List<Collider>();
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger) continue;
            if (own.Count == 0) { var b0 = c.bounds; from = b0.center; r = Mathf.Min(b0.extents.x, Mathf.Min(b0.extents.y, b0.extents.z)); up = b0.extents.y - r; }
            own.Add(c);
        }
        var best = default(RaycastHit);
        bool blocked = false;
        // a tall body is swept as its lower and upper spheres (a capsule), so it stands on its feet
        var sweep = Physics.SphereCastAll(from + Vector3.down * up, r, dir, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (up > 0f) sweep = sweep.Concat(Physics.SphereCastAll(from + Vector3.up * up, r, dir, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)).ToArray();
        foreach (var h in sweep)
        {
            if (own.Contains(h.collider) || own.Exists(o => Physics.Ignored(o, h.collider)) || (h.distance == 0f && Vector3.Dot(dir, h.normal) > -1e-3f)
                || (blocked && h.distance >= best.distance)) continue;
            best = h;
            blocked = true;
        }
        if (!blocked)
        {
            transform.position += dir * dist;
            return 0f;
        }
        transform.position += dir * Mathf.Max(0f, best.distance - 0.001f);
        float into = Vector3.Dot(v, best.normal);
        if (into < 0f) v -= best.normal * into;
        if (v.sqrMagnitude < 0.01f) { v = Vector3.zero; asleep = true; }
        return dt * (1f - best.distance / dist);
    }
}

public struct LayerMask
{
    public int value { get; set; }
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    /// <summary>
    /// Layer names come from this fixed table instead of the project's layer settings.
    /// </summary>
    static readonly string[] Names = { "Default", "character", "piece", "terrain", "static_solid", "UI", "Default_small", "vehicle",
        "item", "character_net", "character_ghost", "hitbox", "character_noenv", "character_trigger", "viewblock", "WaterVolume",
        "Water", "piece_nonsolid", "pathblocker", "blocker", "smoke", "effect" };
    public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames)
        {
            int l = NameToLayer(n);
            if (l >= 0) mask |= 1 << l;
        }
        return mask;
    }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    public Transform transform => collider != null ? collider.transform : null;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
}

public static class Physics
{
    public const int DefaultRaycastLayers = -1;   // every layer: the stand-in names no "Ignore Raycast" layer
    static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

    static Collider[] s_active = new Collider[0];
    static Rigidbody[] s_bodies = new Rigidbody[0];
    static int s_bodiesVersion = -1;
    static int s_activeVersion = -1;
    static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
    {
        if (s_activeVersion != Component.s_version)
        {
            s_active = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
            s_activeVersion = Component.s_version;
        }
        foreach (var c in s_active)
            if (c && c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                yield return c;
    }
    static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        direction = direction.normalized;
        foreach (var c in Live(layerMask, q))
            if (Shape.Cast(c, origin, direction, radius, maxDistance, out var t, out var n))
            {
                // A sphere that starts overlapping gets the collider's closest point and a normal
                // from that point toward the origin. Unity's SphereCastAll gives a zero point and
                // a normal opposite the sweep direction here. That normal is kept only when the
                // origin lies on or inside the collider.
                var p = t > 0f ? origin + direction * t - n * radius : c.ClosestPoint(origin);
                if (t == 0f && (origin - p).sqrMagnitude > 1e-12f) n = (origin - p).normalized;
                hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = p });
            }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits.ToArray();
    }
    internal static bool Ignored(Collider a, Collider b) => ignored.Contains((a, b)) || ignored.Contains((b, a));

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var all = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = all.Length > 0 ? all[0] : default;
        return all.Length > 0;
    }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = new List<Collider>();
        foreach (var c in Live(layerMask, queryTriggerInteraction))
            if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
        return found.ToArray();
    }
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
        int n = System.Math.Min(found.Length, results.Length);
        System.Array.Copy(found, results, n);
        return n;
    }
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore) ignored.Add((collider1, collider2));
        else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
    }
    /// <summary>
    /// Unlike Unity, no collision or trigger messages are sent. Every live body is stepped whatever
    /// the simulation mode.
    /// </summary>
    public static void Simulate(float step)
    {
        if (s_bodiesVersion != Component.s_version)
        {
            s_bodies = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
            s_bodiesVersion = Component.s_version;
        }
        foreach (var b in s_bodies) if (b) b.Step(step);
    }
}

static class Shape
{
    // A collider as a world-space box (local centre/half-size, mapped through the transform), a sphere or a capsule.
    static bool Box(Collider c, out Vector3 center, out Vector3 half)
    {
        center = half = Vector3.zero;
        // A MeshCollider is treated as the box of its mesh bounds, convex or not, where Unity
        // tests against the mesh itself. With no mesh it becomes a zero-size box at its local
        // origin.
        if (c is BoxCollider b) { center = b.center; half = b.size * 0.5f; return true; }
        if (c is MeshCollider m && m.sharedMesh != null) { center = m.sharedMesh.bounds.center; half = m.sharedMesh.bounds.extents; return true; }
        return c is MeshCollider;
    }
    static float[] Xyz(Vector3 v) => new[] { v.x, v.y, v.z };
    static Vector3 Axis(int i, float f) => new Vector3(i == 0 ? f : 0f, i == 1 ? f : 0f, i == 2 ? f : 0f);
    static float MaxScale(Vector3 s, int skip = -1)
    {
        var a = Xyz(s);
        float r = 0f;
        for (int i = 0; i < 3; i++) if (i != skip) r = Mathf.Max(r, Mathf.Abs(a[i]));
        return r;
    }
    static void Capsule(Collider c, out Vector3 a, out Vector3 b, out float r)
    {
        var t = c.transform;
        if (c is SphereCollider s)
        {
            a = b = t.TransformPoint(s.center);
            r = s.radius * MaxScale(t.lossyScale);
            return;
        }
        var k = (CapsuleCollider)c;
        r = k.radius * MaxScale(t.lossyScale, k.direction);
        float half = Mathf.Max(0f, k.height * 0.5f * Mathf.Abs(Xyz(t.lossyScale)[k.direction]) - r);
        var mid = t.TransformPoint(k.center);
        var dir = t.rotation * Axis(k.direction, 1f);
        a = mid - dir * half;
        b = mid + dir * half;
    }
    static Vector3 ToLocal(Transform t, Vector3 v, bool point) => point ? t.InverseTransformPoint(v) : t.InverseTransformPoint(t.position + v) - t.InverseTransformPoint(t.position);
    static Vector3 ToWorld(Transform t, Vector3 l) => t.TransformPoint(l);
    static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a;
        float len = ab.sqrMagnitude;
        return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
    }

    internal static Vector3 Closest(Collider c, Vector3 p)
    {
        if (Box(c, out var center, out var half))
        {
            var l = ToLocal(c.transform, p, true) - center;
            return ToWorld(c.transform, center + new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)));
        }
        if (!(c is SphereCollider || c is CapsuleCollider)) return c.transform.position;
        Capsule(c, out var a, out var b, out var r);
        var q = OnSegment(a, b, p);
        var d = p - q;
        return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
    }

    internal static Bounds Bounds(Collider c)
    {
        var pts = new List<Vector3>();
        if (Box(c, out var center, out var half))
        {
            for (int i = 0; i < 8; i++)
                pts.Add(ToWorld(c.transform, center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)));
        }
        else if (c is SphereCollider || c is CapsuleCollider)
        {
            Capsule(c, out var a, out var b, out var r);
            pts.Add(a - Vector3.one * r);
            pts.Add(a + Vector3.one * r);
            pts.Add(b - Vector3.one * r);
            pts.Add(b + Vector3.one * r);
        }
        else pts.Add(c.transform.position);
        return Around(pts);
    }
    internal static Bounds Around(List<Vector3> pts)
    {
        var b = new Bounds(pts[0], Vector3.zero);
        foreach (var p in pts) b.Encapsulate(p);
        return b;
    }

    // First contact of a ray (radius 0) or a swept sphere with the collider, within maxDistance; t = 0 when it starts touching.
    internal static bool Cast(Collider c, Vector3 o, Vector3 d, float radius, float maxDistance, out float t, out Vector3 normal)
    {
        t = 0f;
        normal = -d;
        if (Box(c, out var center, out var half))
        {
            var tr = c.transform;
            var s = tr.lossyScale;
            // A swept sphere is tested against the box grown by the radius on each axis. Its edges
            // and corners are therefore square, not rounded as in Unity, so near them a hit can be
            // reported before Unity would report one.
            half += new Vector3(radius / Mathf.Max(Mathf.Abs(s.x), 1e-6f), radius / Mathf.Max(Mathf.Abs(s.y), 1e-6f), radius / Mathf.Max(Mathf.Abs(s.z), 1e-6f));
            var lo = Xyz(ToLocal(tr, o, true) - center);
            var ld = Xyz(ToLocal(tr, d, false));
            var hx = Xyz(half);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f)
                {
                    if (Mathf.Abs(lo[i]) > hx[i]) return false;
                    continue;
                }
                float t1 = (-hx[i] - lo[i]) / ld[i], t2 = (hx[i] - lo[i]) / ld[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Mathf.Min(far, t2);
            }
            if (near > far || far < 0f) return false;
            if (near <= 0f) return radius > 0f;
            if (near > maxDistance) return false;
            t = near;
            normal = (tr.rotation * Axis(axis, ld[axis] > 0f ? -1f : 1f)).normalized;
            return true;
        }
        if (!(c is SphereCollider || c is CapsuleCollider)) return false;
        Capsule(c, out var a, out var b, out var r);
        r += radius;
        var q = OnSegment(a, b, o);
        if ((o - q).sqrMagnitude <= r * r) return radius > 0f;
        float best = -1f;
        foreach (var hit in new[] { Sphere(o, d, a, r), Sphere(o, d, b, r), Cylinder(o, d, a, b, r) })
            if (hit >= 0f && (best < 0f || hit < best)) best = hit;
        if (best < 0f || best > maxDistance) return false;
        t = best;
        var p = o + d * t;
        normal = (p - OnSegment(a, b, p)).normalized;
        return true;
    }
    static float Sphere(Vector3 o, Vector3 d, Vector3 c, float r)
    {
        var oc = o - c;
        float b = Vector3.Dot(oc, d), h = b * b - oc.sqrMagnitude + r * r;
        return h < 0f ? -1f : -b - Mathf.Sqrt(h);
    }
    static float Cylinder(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
    {
        Vector3 ba = b - a, oa = o - a;
        float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
        float k2 = baba - bard * bard;
        if (baba < 1e-12f || k2 < 1e-12f) return -1f;
        float k1 = baba * Vector3.Dot(oa, d) - baoa * bard, k0 = baba * oa.sqrMagnitude - baoa * baoa - r * r * baba;
        float h = k1 * k1 - k2 * k0;
        if (h < 0f) return -1f;
        float t = (-k1 - Mathf.Sqrt(h)) / k2, y = baoa + t * bard;
        return y > 0f && y < baba ? t : -1f;
    }
}
}
