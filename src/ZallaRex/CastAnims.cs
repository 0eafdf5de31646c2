using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// The cast animations: the "HumanM_"/"HumanF_" clips of the player's animator, each played on the layer that
// holds its state (the upper body), so the player keeps moving. A player gets the version of their own model.
internal static class CastAnims
{
    private const string Male = "HumanM_", Female = "HumanF_";
    private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

    internal static IEnumerable<string> Names
    {
        get
        {
            HashSet<string> names = new HashSet<string>();
            Animator a = Player.m_localPlayer != null ? AnimatorRef(Player.m_localPlayer) : null;
            if (a != null && a.runtimeAnimatorController != null)
                foreach (var c in a.runtimeAnimatorController.animationClips)
                    if (c != null && (c.name.StartsWith(Male) || c.name.StartsWith(Female))) names.Add(c.name);
            return names;
        }
    }

    // The clip to play for this player, its length and the layer that holds it; null when there is none.
    private static string Find(Player p, string anim, out Animator a, out int layer, out float length)
    {
        a = p != null ? AnimatorRef(p) : null;
        layer = -1;
        length = 0f;
        if (a == null || a.runtimeAnimatorController == null || string.IsNullOrEmpty(anim)) return null;
        string bare = anim.StartsWith(Male) || anim.StartsWith(Female) ? anim.Substring(Male.Length) : anim;
        string mine = (p.GetPlayerModel() == 1 ? Female : Male) + bare;
        string other = (mine.StartsWith(Male) ? Female : Male) + bare;
        string found = null;
        foreach (var c in a.runtimeAnimatorController.animationClips)
        {
            if (c == null || c.length <= 0f || (c.name != mine && c.name != other) || found == mine) continue;
            found = c.name;
            length = c.length;
        }
        if (found == null) return null;
        int hash = Animator.StringToHash(found);
        for (int i = a.layerCount - 1; i >= 0 && layer < 0; i--)
            if (a.HasState(i, hash)) layer = i;
        return layer < 0 ? null : found;
    }

    internal static bool Play(Player p, string anim, float speed = 1f) => Start(p, anim, speed, false);

    internal static void Hold(Player p, string anim, bool on)
    {
        if (on) { if (ZallarexConfig.CustomCastAnims.Value) Start(p, anim, 1f, true); return; }
        Pose pose = p != null ? p.GetComponent<Pose>() : null;
        if (pose != null) pose.Held = false;
    }

    private static bool Start(Player p, string anim, float speed, bool hold)
    {
        string clip = Find(p, anim, out Animator a, out int layer, out float length);
        if (clip == null) return false;
        Pose pose = p.GetComponent<Pose>();
        if (pose == null) pose = p.gameObject.AddComponent<Pose>();
        pose.Begin(a, layer, clip, length, Mathf.Max(0.1f, speed), hold);
        return true;
    }

    // Seconds from the start of the cast to its release point (0..1 of the clip); 0 when it has no clip to play.
    internal static float ReleaseDelay(Player p, string anim, float speed, float releasePoint)
    {
        return Find(p, anim, out _, out _, out float length) != null ? length * Mathf.Clamp01(releasePoint) / Mathf.Max(0.1f, speed) : 0f;
    }

    // Where the casting hand is: the left one for a "_L" animation, else the right.
    internal static Vector3? HandPos(Player p, string anim)
    {
        if (Find(p, anim, out Animator a, out _, out _) == null || !a.isHuman) return null;
        Transform hand = a.GetBoneTransform(anim.EndsWith("_L") ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
        return hand != null ? hand.position : (Vector3?)null;
    }

    // Runs a cast animation on its layer at its speed, holds its last frame while held, then blends the
    // layer back to the state it had.
    private sealed class Pose : MonoBehaviour
    {
        internal bool Held;
        private Animator _anim;
        private int _layer = -1, _state, _back;
        private float _start, _length, _speed;

        internal void Begin(Animator a, int layer, string clip, float length, float speed, bool hold)
        {
            if (_anim != null && (_anim != a || _layer != layer)) _anim.CrossFadeInFixedTime(_back, 0.2f, _layer);
            if (_anim != a || _layer != layer) _back = a.GetCurrentAnimatorStateInfo(layer).fullPathHash;
            _anim = a;
            _layer = layer;
            _state = Animator.StringToHash(clip);
            _length = length;
            _speed = speed;
            _start = Time.time;
            Held = hold;
            a.CrossFadeInFixedTime(_state, 0.1f, layer);
        }

        private void Update()
        {
            if (_anim == null) { Destroy(this); return; }
            float t = (Time.time - _start) * _speed / _length;
            if (t >= 1f && !Held)
            {
                _anim.CrossFadeInFixedTime(_back, 0.2f, _layer);
                Destroy(this);
                return;
            }
            if (t >= 1f || !Mathf.Approximately(_speed, 1f)) _anim.Play(_state, _layer, Mathf.Min(t, 1f));
        }
    }
}
