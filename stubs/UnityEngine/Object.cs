// Stand-in for UnityEngine (core objects): plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{

public class Object
{
    static int s_lastId;
    static readonly List<(Object obj, float time)> s_pending = new List<(Object, float)>();
    int _id = ++s_lastId;
    string _name = "";
    internal bool _dead;
    internal static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
    public Object() { if (this is not GameObject && this is not Component) s_assets.Add(new WeakReference<Object>(this)); }
    /// <summary>
    /// Only stored in this stub, and nothing in these files reads it; in Unity the flags decide
    /// whether an object is shown, saved or unloaded.
    /// </summary>
    public HideFlags hideFlags { get; set; }
    internal virtual Object NameHolder => this;
    public string name { get => NameHolder._name; set => NameHolder._name = value; }
    public int GetInstanceID() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";
    public override int GetHashCode() => _id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && _dead;
    static bool Alive(Object o) => o is not null && !o._dead;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) s_pending.Add((obj, Time.time + t)); }
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
    {
        if (!Alive(obj)) return;
        // A Transform is skipped here without any message, whereas Unity refuses to destroy a
        // Transform component and logs an error.
        if (obj is GameObject g) g.Kill();
        else if (obj is Component c) { if (c is not Transform) c.Kill(); }
        else obj._dead = true;
    }
    internal static void DestroyDue()
    {
        var due = s_pending.Where(p => p.time <= Time.time).ToList();
        s_pending.RemoveAll(p => p.time <= Time.time);
        foreach (var p in due) DestroyImmediate(p.obj);
    }
    /// <summary>
    /// This is empty here, so nothing is marked; Unity keeps the target's root object alive across
    /// scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) {}

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        if (!typeof(Component).IsAssignableFrom(typeof(T)) || typeof(Transform).IsAssignableFrom(typeof(T)))
            return Transform.s_roots.ToArray().SelectMany(t => t._go.Down(false)).OfType<T>().ToArray();
        var found = new List<T>();
        foreach (var kv in Component.s_byType)
            if (typeof(T).IsAssignableFrom(kv.Key))
                foreach (var c in kv.Value)
                    if (c._go.activeInHierarchy) found.Add((T)(Object)c);
        return found.ToArray();
    }
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
    public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

    public static Object Instantiate(Object original) => Clone(original, null, true, null, null);
    public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);
    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

    static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
    {
        if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var g = original as GameObject ?? (original as Component)?._go;
        if (g == null)
        {
            var copy = (Object)original.MemberwiseClone();
            copy._id = ++s_lastId;
            copy.name = original.name + "(Clone)";
            map[original] = copy;
            foreach (var f in Fields(original.GetType(), false))
                if (!f.FieldType.IsValueType && !typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(copy, Copy(f.GetValue(original), map));
            return copy;
        }
        var pairs = new List<(Component, Component)>();
        var root = CloneTree(g, null, map, pairs);
        root.name = g.name + "(Clone)";
        Transform src = g._t, t = root._t;
        if (parent != null && !worldStays) { t.SetParent(parent, false); }
        else
        {
            t._lp = pos ?? src.position;
            t._lr = rot ?? src.rotation;
            if (parent != null) t.SetParent(parent, true);
        }
        foreach (var (from, to) in pairs)
        {
            foreach (var f in Fields(from.GetType(), true)) f.SetValue(to, Copy(f.GetValue(from), map));
            if (from is Behaviour b) ((Behaviour)to)._enabled = b._enabled;
        }
        if (root.activeInHierarchy) root.Propagate(true);
        return (Object)map[original];
    }

    static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var g = new GameObject(src.name) { _active = src._active, layer = src.layer, tag = src.tag };
        if (src._t.GetType() != typeof(Transform)) ((Transform)Activator.CreateInstance(src._t.GetType(), true)).TakeOver(g._t);
        Transform t = g._t, s = src._t;
        (t._lp, t._lr, t._ls) = (s._lp, s._lr, s._ls);
        if (parent != null) { Transform.s_roots.Remove(t); t._parent = parent; parent._children.Add(t); }
        map[src] = g;
        map[s] = t;
        pairs.Add((s, t));
        foreach (var c in src.comps.Skip(1))
        {
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            g.Attach(n);
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (var child in s._children) CloneTree(child._go, t, map, pairs);
        return g;
    }

    static readonly Dictionary<(Type, bool), FieldInfo[]> s_fields = new Dictionary<(Type, bool), FieldInfo[]>();
    static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

    static FieldInfo[] Fields(Type type, bool serialized)
    {
        if (s_fields.TryGetValue((type, serialized), out var r)) return r;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(object) && !Core(t); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!serialized || ((f.IsPublic || f.IsDefined(typeof(SerializeField)) || Engine(t)) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly
                    && !typeof(Delegate).IsAssignableFrom(f.FieldType)))
                    list.Add(f);
        return s_fields[(type, serialized)] = list.ToArray();
    }

    static bool Core(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);
    static bool Engine(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));

    static bool Plain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer) return true;
        if (!t.IsValueType) return false;
        if (s_plain.TryGetValue(t, out bool p)) return p;
        return s_plain[t] = Fields(t, false).All(f => Plain(f.FieldType));
    }

    static object Copy(object v, Dictionary<object, object> map)
    {
        if (v == null || v is Delegate) return v is Delegate ? null : v;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        var t = v.GetType();
        if (Plain(t) || v is MemberInfo) return v;
        if (map.TryGetValue(v, out var done)) return done;
        if (v is Array a)
        {
            var c = (Array)a.Clone();
            map[v] = c;
            if (a.Rank == 1 && !Plain(t.GetElementType()))
                for (int i = 0; i < a.Length; i++) c.SetValue(Copy(a.GetValue(i), map), i);
            return c;
        }
        var r = t.IsValueType ? v : RuntimeHelpers.GetUninitializedObject(t);
        if (!t.IsValueType) map[v] = r;
        foreach (var f in Fields(t, false)) f.SetValue(r, Copy(f.GetValue(v), map));
        return r;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    /// <summary>
    /// Unity calls Awake and OnEnable on a new instance, but here only the constructor runs.
    /// Passing true to Activator lets it use a non-public constructor as well.
    /// </summary>
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
}

public enum HideFlags { None = 0 }
public enum Space { World = 0, Self = 1 }
public enum PrimitiveType { Sphere = 0 }
public enum FindObjectsSortMode { None = 0 }
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute {}
}
