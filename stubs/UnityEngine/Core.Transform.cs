// Stand-in for UnityEngine.Transform: plain working behaviour written from the mod's callers.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{

public class Transform : Component, IEnumerable
{
    internal static readonly List<Transform> s_roots = new List<Transform>();
    internal Transform _parent;
    internal List<Transform> _children = new List<Transform>();
    internal Vector3 _lp, _ls = Vector3.one;
    internal Quaternion _lr = Quaternion.identity;

    protected internal Transform() {}

    internal void TakeOver(Transform old)
    {
        (_go, _parent, _children, _lp, _lr, _ls) = (old._go, old._parent, old._children, old._lp, old._lr, old._ls);
        foreach (var c in _children) c._parent = this;
        var siblings = Siblings;
        siblings[siblings.IndexOf(old)] = this;
        _go.comps[0] = this;
        _go._t = this;
        old._dead = true;
    }

    List<Transform> Siblings => _parent is null ? s_roots : _parent._children;
    internal void Detach() { Siblings.Remove(this); _parent = null; }

    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
    public Vector3 localScale { get => _ls; set => _ls = value; }
    public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }
    public Vector3 position { get => _parent is null ? _lp : _parent.TransformPoint(_lp); set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value); }
    public Quaternion rotation
    {
        get => _parent is null ? _lr : _parent.rotation * _lr;
        set => _lr = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(_lp, _lr, _ls); return _parent is null ? m : _parent.localToWorldMatrix * m; } }
    public Matrix4x4 worldToLocalMatrix
    {
        get
        {
            var m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Div(Vector3.one, _ls)) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(_lr), Vector3.one)
                * Matrix4x4.TRS(-_lp, Quaternion.identity, Vector3.one);
            return _parent is null ? m : m * _parent.worldToLocalMatrix;
        }
    }

    static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

    public Vector3 TransformPoint(Vector3 p) { var v = _lp + _lr * Vector3.Scale(_ls, p); return _parent is null ? v : _parent.TransformPoint(v); }
    public Vector3 InverseTransformPoint(Vector3 p) => Div(Quaternion.Inverse(_lr) * ((_parent is null ? p : _parent.InverseTransformPoint(p)) - _lp), _ls);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 TransformVector(Vector3 v) { var r = _lr * Vector3.Scale(_ls, v); return _parent is null ? r : _parent.TransformVector(r); }

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
    public int childCount => _children.Count;
    /// <summary>
    /// An out-of-range index throws the list's ArgumentOutOfRangeException in this stub, whereas
    /// Unity throws a UnityException saying the transform child is out of bounds.
    /// </summary>
    public Transform GetChild(int index) => _children[index];

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (!p) p = null;
        if (p == _parent || (p is not null && p.IsChildOf(this))) return;
        Component.s_version++;
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        bool was = _go.activeInHierarchy;
        Siblings.Remove(this);
        _parent = p;
        Siblings.Add(this);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            _ls = p is null ? ws : Div(ws, p.lossyScale);
        }
        if (was != _go.activeInHierarchy) _go.Propagate(!was);
    }

    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            t = t._children.Find(c => c.name == part);
            if (t is null) return null;
        }
        return t;
    }
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    public bool IsChildOf(Transform p)
    {
        for (var t = this; t is not null; t = t._parent) if (t == p) return true;
        return false;
    }
    public void DetachChildren() { foreach (var c in _children.ToArray()) c.SetParent(null); }
    public int GetSiblingIndex() => Siblings.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        var s = Siblings;
        s.Remove(this);
        s.Insert(Mathf.Clamp(index, 0, s.Count), this);
    }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        var d = worldPosition - position;
        if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
    }
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(Quaternion.Euler(xAngle, yAngle, zAngle), relativeTo);
    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Rotate(Quaternion.AngleAxis(angle, axis), relativeTo);
    void Rotate(Quaternion q, Space relativeTo)
    {
        if (relativeTo == Space.Self) localRotation = _lr * q;
        else rotation = q * rotation;
    }
    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        var q = Quaternion.AngleAxis(angle, axis);
        position = point + q * (position - point);
        rotation = q * rotation;
    }
    public void Translate(Vector3 translation, Space relativeTo = Space.Self) => position += relativeTo == Space.Self ? TransformDirection(translation) : translation;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
}
}
