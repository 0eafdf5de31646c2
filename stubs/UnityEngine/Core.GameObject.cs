// Stand-in for UnityEngine.GameObject: plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new List<Component>();
    internal Transform _t;
    internal bool _active = true;
    bool _dying;
    public int layer { get; set; }
    /// <summary>
    /// This stub accepts any string as a tag, whereas Unity throws when a tag is not defined in the
    /// project's tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject() : this("New Game Object") {}
    public GameObject(string name)
    {
        this.name = name;
        _t = new Transform();
        Attach(_t);
        Transform.s_roots.Add(_t);
    }
    public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

    /// <summary>
    /// This stub gives every primitive type a SphereCollider. Unity picks the collider to match the
    /// shape, for example a BoxCollider for a cube and a CapsuleCollider for a capsule.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), typeof(SphereCollider));
    /// <summary>
    /// The whole string is compared with a single object's name, so a path such as "a/b" finds
    /// nothing here. Unity walks a name containing '/' as a hierarchy path.
    /// </summary>
    public static GameObject Find(string name) =>
        Transform.s_roots.ToArray().SelectMany(t => t._go.Down(false)).OfType<Transform>().FirstOrDefault(t => t.name == name)?._go;

    public GameObject gameObject => this;
    public Transform transform => _t;
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (_t._parent is null || _t._parent._go.activeInHierarchy);
    public bool CompareTag(string tag) => this.tag == tag;

    public void SetActive(bool value)
    {
        if (_active == value) return;
        Component.s_version++;
        bool was = activeInHierarchy;
        _active = value;
        if (was != activeInHierarchy) Propagate(!was);
    }

    internal void Propagate(bool on)
    {
        foreach (var c in comps.ToArray())
        {
            if (on != activeInHierarchy) return;
            if (c is Behaviour b) { if (on) b.Activate(); else b.Deactivate(); }
        }
        foreach (var child in _t._children.ToArray())
            if (child._go._active && child._parent == _t) child._go.Propagate(on);
    }

    internal void Attach(Component c)
    {
        c._go = this;
        comps.Add(c);
        Component.Listed(c);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType))
        {
            if (!componentType.IsInstanceOfType(_t)) ((Transform)Activator.CreateInstance(componentType, true)).TakeOver(_t);
            return _t;
        }
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        if (activeInHierarchy && c is Behaviour b) b.Activate();
        return c;
    }

    internal IEnumerable<Component> Down(bool inactive) => inactive || activeInHierarchy ? Walk(inactive) : Array.Empty<Component>();
    IEnumerable<Component> Walk(bool inactive)
    {
        foreach (var c in comps.ToArray()) yield return c;
        foreach (var child in _t._children.ToArray())
            if (inactive || child._go._active)
                foreach (var c in child._go.Walk(inactive)) yield return c;
    }
    internal IEnumerable<Component> Up(bool inactive)
    {
        for (var t = _t; t is not null; t = t._parent)
            if (inactive || t._go.activeInHierarchy)
                foreach (var c in t._go.comps.ToArray()) yield return c;
    }

    public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => Down(includeInactive).OfType<T>().FirstOrDefault();
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Down(includeInactive).Where(type.IsInstanceOfType).ToArray();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Down(includeInactive).OfType<T>().ToArray();
    public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(Down(false).OfType<T>()); }
    public T GetComponentInParent<T>(bool includeInactive = false) => Up(includeInactive).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => Up(includeInactive).OfType<T>().ToArray();

    internal void Kill()
    {
        if (_dying) return;
        _dying = true;
        foreach (var c in comps.ToArray()) if (c != _t) c.Kill();
        foreach (var child in _t._children.ToArray()) child._go.Kill();
        _t.Detach();
        _t._dead = true;
        _dead = true;
    }
}
}
