// Stand-in for UnityEngine (animation): plain working behaviour written from the mod's callers; parameters and states are kept, nothing moves.
using System.Collections.Generic;

namespace UnityEngine
{

/// <summary>
/// An animator that stores parameter values in a list and the last played state hash per layer,
/// checking states against clip names.
/// </summary>
public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
public enum HumanBodyBones { LeftHand = 17, RightHand = 18 }

public class AnimatorControllerParameter
{
    public string name { get; set; }
    public AnimatorControllerParameterType type { get; set; }
    internal object value;
}

public sealed class AnimationClip : Object
{
    public float length { get; set; }
}

public class RuntimeAnimatorController : Object
{
    public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
}

public struct AnimatorStateInfo
{
    public int fullPathHash { get; internal set; }
    public bool IsName(string name) => Animator.StringToHash(name) == fullPathHash;
}

public class Animator : Behaviour
{
    List<AnimatorControllerParameter> pars = new List<AnimatorControllerParameter>();
    Dictionary<int, int> states = new Dictionary<int, int>();
    public float speed { get; set; } = 1f;
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    /// <summary>
    /// Fixed at one here; Unity counts the layers of the assigned controller.
    /// </summary>
    public int layerCount => 1;
    public bool isHuman => GetBoneTransform(HumanBodyBones.RightHand) != null || GetBoneTransform(HumanBodyBones.LeftHand) != null;
    public AnimatorControllerParameter[] parameters => pars.ToArray();
    public static int StringToHash(string name)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
        }
        return (int)~crc;
    }
    /// <summary>
    /// Bones are found here by a child whose name equals the enum name; Unity takes them from the
    /// humanoid avatar's bone mapping.
    /// </summary>
    public Transform GetBoneTransform(HumanBodyBones humanBoneId)
    {
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name == humanBoneId.ToString()) return t;
        return null;
    }
    public bool HasState(int layerIndex, int stateID)
    {
        if (layerIndex != 0 || runtimeAnimatorController == null) return false;
        foreach (var c in runtimeAnimatorController.animationClips)
            if (c != null && StringToHash(c.name) == stateID) return true;
        return false;
    }
    AnimatorControllerParameter Param(string name, AnimatorControllerParameterType type, object initial)
    {
        var p = pars.Find(x => x.name == name);
        if (p == null) pars.Add(p = new AnimatorControllerParameter { name = name, type = type, value = initial });
        return p;
    }
    public void SetTrigger(string name) => Param(name, AnimatorControllerParameterType.Trigger, false).value = true;
    public void SetBool(string name, bool value) => Param(name, AnimatorControllerParameterType.Bool, false).value = value;
    public bool GetBool(string name) => Param(name, AnimatorControllerParameterType.Bool, false).value is true;
    public void SetFloat(string name, float value) => Param(name, AnimatorControllerParameterType.Float, 0f).value = value;
    public float GetFloat(string name) => Param(name, AnimatorControllerParameterType.Float, 0f).value is float f ? f : 0f;
    public void SetInteger(string name, int value) => Param(name, AnimatorControllerParameterType.Int, 0).value = value;
    public int GetInteger(string name) => Param(name, AnimatorControllerParameterType.Int, 0).value is int i ? i : 0;
    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
    public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => states[System.Math.Max(0, layer)] = stateNameHash;
    public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateName, layer);
    public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer);
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateHashName, layer);
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { fullPathHash = states.TryGetValue(layerIndex, out var h) ? h : 0 };
}
}
