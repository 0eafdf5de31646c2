// Stand-in for UnityEngine (AnimationCurve, Gradient): plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

/// <summary>
/// Keyframe has no weights or weighted mode here, so Evaluate always uses plain cubic Hermite
/// segments. Unity's curves can also use weighted tangents.
/// </summary>
public struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) {}
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

[Serializable]
public class AnimationCurve
{
    List<Keyframe> _keys;
    public AnimationCurve(params Keyframe[] keys) { _keys = keys.OrderBy(k => k.time).ToList(); }
    public Keyframe[] keys { get => _keys.ToArray(); set => _keys = value.OrderBy(k => k.time).ToList(); }
    public int length => _keys.Count;
    public Keyframe this[int index] => _keys[index];
    /// <summary>
    /// The new key gets flat (zero) tangents here. Unity's AddKey(time, value) computes smooth
    /// tangents for it, so curves built this way differ between keys.
    /// </summary>
    public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
    public int AddKey(Keyframe key)
    {
        if (_keys.Exists(k => k.time == key.time)) return -1;
        int i = _keys.FindIndex(k => k.time > key.time);
        if (i < 0) i = _keys.Count;
        _keys.Insert(i, key);
        return i;
    }
    public float Evaluate(float time)
    {
        if (_keys.Count == 0) return 0f;
        if (time <= _keys[0].time) return _keys[0].value;
        if (time >= _keys[_keys.Count - 1].time) return _keys[_keys.Count - 1].value;
        int i = _keys.FindIndex(k => k.time > time);
        Keyframe a = _keys[i - 1], b = _keys[i];
        if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
        float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
    }
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        float t = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
    }
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => EaseInOut(timeStart, value, timeEnd, value);
}

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

[Serializable]
public class Gradient
{
    public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
        this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
    }
    public Color Evaluate(float time)
    {
        // Colours always blend linearly here. Unity's Gradient also has a fixed mode that steps
        // from key to key.
        var c = Blend(colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
        return new Color(c.x, c.y, c.z, Blend(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time).x);
    }
    static Vector4 Blend((float time, Vector4 v)[] keys, float t)
    {
        if (keys.Length == 0) return Vector4.one;
        if (t <= keys[0].time) return keys[0].v;
        for (int i = 1; i < keys.Length; i++)
            if (t <= keys[i].time)
            {
                var (a, b) = (keys[i - 1], keys[i]);
                float s = b.time > a.time ? (t - a.time) / (b.time - a.time) : 1f;
                return a.v + (b.v - a.v) * s;
            }
        return keys[keys.Length - 1].v;
    }
}
}
