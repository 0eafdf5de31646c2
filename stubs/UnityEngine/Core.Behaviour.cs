// Stand-in for UnityEngine (components, behaviours, messages, coroutines): plain working behaviour written from the mod's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{

public class Component : Object
{
    internal GameObject _go;
    internal override Object NameHolder => (Object)_go ?? this;
    public GameObject gameObject => _go;
    public Transform transform => _go?._t;
    public string tag { get => _go.tag; set => _go.tag = value; }
    public bool CompareTag(string tag) => _go.CompareTag(tag);
    public Component GetComponent(Type type) => _go.GetComponent(type);
    public T GetComponent<T>() => _go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
    public T[] GetComponents<T>() => _go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _go.GetComponentsInChildren(type, includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(List<T> results) => _go.GetComponentsInChildren(results);
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => _go.GetComponentsInParent<T>(includeInactive);
    // live components by their own type, so that scene-wide finds don't walk the whole scene
    internal static readonly Dictionary<Type, List<Component>> s_byType = new Dictionary<Type, List<Component>>();
    internal static int s_version;   // bumped whenever what is live may have changed
    internal static void Listed(Component c)
    {
        if (c is Transform) return;
        s_version++;
        if (!s_byType.TryGetValue(c.GetType(), out var list)) s_byType[c.GetType()] = list = new List<Component>();
        list.Add(c);
    }
    internal virtual void Kill()
    {
        if (s_byType.TryGetValue(GetType(), out var list)) list.Remove(this);
        s_version++;
        _go.comps.Remove(this);
        _dead = true;
    }
}

public class Behaviour : Component
{
    internal static readonly List<Behaviour> s_live = new List<Behaviour>();
    internal bool _enabled = true, _awake, _started, _live, _listed;
    Messages _msg;
    internal Messages Msg => _msg ??= Messages.For(GetType());

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (!_awake || _go == null || !_go.activeInHierarchy) return;
            if (value) Enable(); else Disable();
        }
    }
    public bool isActiveAndEnabled => _live;

    internal void Activate()
    {
        if (!_awake)
        {
            _awake = true;
            Send(Msg.Awake);
            if (_dead || !_go.activeInHierarchy) return;
        }
        if (_enabled && !_live) Enable();
    }
    internal void Deactivate()
    {
        if (_live) Disable();
        (this as MonoBehaviour)?.StopAllCoroutines();
    }
    void Enable()
    {
        _live = true;
        if (!_listed && Msg.Ticks) { _listed = true; s_live.Add(this); }
        Send(Msg.OnEnable);
    }
    void Disable()
    {
        _live = false;
        Send(Msg.OnDisable);
    }
    internal override void Kill()
    {
        Deactivate();
        if (_awake) Send(Msg.OnDestroy);
        base.Kill();
    }
    internal void Tick(MethodInfo m)
    {
        if (!_live) return;
        if (!_started)
        {
            _started = true;
            Send(Msg.Start);
            if (!_live) return;
        }
        Send(m);
    }
    internal void Send(MethodInfo m)
    {
        if (m == null) return;
        try
        {
            if (m.Invoke(this, null) is IEnumerator e && this is MonoBehaviour mb) mb.StartCoroutine(e);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
    internal static void RunAll(Func<Messages, MethodInfo> pick)
    {
        int n = s_live.Count;
        for (int i = 0; i < n; i++)
        {
            var b = s_live[i];
            if (b._live) b.Tick(pick(b.Msg));
        }
    }
    internal static void Compact() => s_live.RemoveAll(b => !(b._listed = b._live));
}

internal sealed class Messages
{
    static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
    public MethodInfo Awake, OnEnable, OnDisable, Start, Update, LateUpdate, FixedUpdate, OnDestroy, OnGUI;
    public bool Ticks => Start != null || Update != null || LateUpdate != null || FixedUpdate != null || OnGUI != null;

    public static Messages For(Type t)
    {
        if (s_cache.TryGetValue(t, out var m)) return m;
        return s_cache[t] = new Messages
        {
            Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), OnDisable = Find(t, "OnDisable"), Start = Find(t, "Start"),
            Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"), OnDestroy = Find(t, "OnDestroy"), OnGUI = Find(t, "OnGUI")
        };
    }
    public static MethodInfo Find(Type t, string name)
    {
        if (!typeof(MonoBehaviour).IsAssignableFrom(t)) return null;
        for (; t != typeof(MonoBehaviour); t = t.BaseType)
        {
            var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    }
}

public class MonoBehaviour : Behaviour
{
    sealed class Invocation { public MonoBehaviour owner; public string method; public float time, rate; }
    static readonly List<Invocation> s_invokes = new List<Invocation>();

    public static void print(object message) => Debug.Log(message);

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        if (_go == null || !_go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            return null;
        }
        var c = new Coroutine(this, routine);
        c.Step();
        if (!c.done) Coroutine.s_running.Add(c);
        return c;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    public void StopCoroutine(IEnumerator routine) { foreach (var c in Coroutine.s_running) if (c.owner == this && c.root == routine) c.done = true; }
    public void StopAllCoroutines() { foreach (var c in Coroutine.s_running) if (c.owner == this) c.done = true; }

    public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);
    public void InvokeRepeating(string methodName, float time, float repeatRate) =>
        s_invokes.Add(new Invocation { owner = this, method = methodName, time = Time.time + time, rate = repeatRate });
    public void CancelInvoke() => s_invokes.RemoveAll(i => i.owner == this);
    public void CancelInvoke(string methodName) => s_invokes.RemoveAll(i => i.owner == this && i.method == methodName);
    public bool IsInvoking(string methodName) => s_invokes.Exists(i => i.owner == this && i.method == methodName);

    internal static void RunInvokes()
    {
        s_invokes.RemoveAll(i => !i.owner);
        foreach (var i in s_invokes.ToArray())
        {
            if (i.time > Time.time || !i.owner._go.activeInHierarchy || !s_invokes.Contains(i)) continue;
            if (i.rate >= 0f) i.time += i.rate; else s_invokes.Remove(i);
            // A method name that matches no parameterless method on the type is skipped silently
            // in this stub, whereas Unity logs an error that the method couldn't be called.
            i.owner.Send(Messages.Find(i.owner.GetType(), i.method));
        }
    }
}

public class YieldInstruction {}

public sealed class Coroutine : YieldInstruction
{
    internal static readonly List<Coroutine> s_running = new List<Coroutine>();
    readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
    internal readonly MonoBehaviour owner;
    internal readonly IEnumerator root;
    internal bool done;
    object _wait;
    float _until;
    int _frame;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        root = routine;
        _stack.Push(routine);
    }

    internal void Step()
    {
        _frame = Time.frameCount;
        while (!done)
        {
            var top = _stack.Peek();
            try
            {
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    done = _stack.Count == 0;
                    continue;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                done = true;
                return;
            }
            _wait = top.Current;
            if (_wait is IEnumerator nested) { _stack.Push(nested); continue; }
            if (_wait is WaitForSeconds w) _until = Time.time + w.seconds;
            return;
        }
    }

    /// <summary>
    /// Any yielded object other than WaitForSeconds or a Coroutine, including WaitForEndOfFrame and
    /// WaitForFixedUpdate, resumes on the next frame that ResumeAll runs. Unity resumes
    /// WaitForEndOfFrame at the end of the same frame and WaitForFixedUpdate after the next physics
    /// step.
    /// </summary>
    bool Ready => _frame < Time.frameCount && (_wait is WaitForSeconds ? Time.time >= _until : !(_wait is Coroutine c) || c.done);

    internal static void ResumeAll()
    {
        int n = s_running.Count;
        for (int i = 0; i < n; i++)
        {
            var c = s_running[i];
            if (c.done) continue;
            if (!c.owner || !c.owner._go.activeInHierarchy) c.done = true;
            else if (c.Ready) c.Step();
        }
        s_running.RemoveAll(c => c.done);
    }
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}
public sealed class WaitForEndOfFrame : YieldInstruction {}
public sealed class WaitForFixedUpdate : YieldInstruction {}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() {}
}
public sealed class WaitUntil : CustomYieldInstruction
{
    readonly Func<bool> _predicate;
    public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
    public override bool keepWaiting => !_predicate();
}
public sealed class WaitWhile : CustomYieldInstruction
{
    readonly Func<bool> _predicate;
    public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
    public override bool keepWaiting => _predicate();
}
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    float _until = -1f;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting
    {
        get
        {
            if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
            if (Time.realtimeSinceStartup < _until) return true;
            Reset();
            return false;
        }
    }
    public override void Reset() => _until = -1f;
}
}
