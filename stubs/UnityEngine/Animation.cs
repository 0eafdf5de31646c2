// Stand-in for UnityEngine (animation): plain working behaviour written from the mod's callers; parameters and states are kept, nothing moves.
using System.Collections.Generic;

namespace UnityEngine
{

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
    internal string stateName;
    public bool IsName(string name) => stateName == name;
}

public class Animator : Behaviour
{
    readonly List<AnimatorControllerParameter> pars = new List<AnimatorControllerParameter>();
    string state;
    public float speed { get; set; } = 1f;
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public bool isHuman => GetBoneTransform(HumanBodyBones.RightHand) != null || GetBoneTransform(HumanBodyBones.LeftHand) != null;
    public AnimatorControllerParameter[] parameters => pars.ToArray();
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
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
    public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => state = stateName;
    public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => state = stateName;
    public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => state = stateName;
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { stateName = state };
}
}
