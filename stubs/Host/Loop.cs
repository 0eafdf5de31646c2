// Host frame loop and input for the stand-ins: drives Time, Input, behaviours, coroutines and destruction.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Host
{

public static class Loop
{
    static readonly HashSet<KeyCode> s_hold = new HashSet<KeyCode>(), s_press = new HashSet<KeyCode>();
    static float s_scroll, s_fixedAcc;
    static Vector2 s_look;

    public static void Press(params KeyCode[] keys) => s_press.UnionWith(keys);
    public static void Hold(params KeyCode[] keys) => s_hold.UnionWith(keys);
    public static void Release(params KeyCode[] keys) => s_hold.ExceptWith(keys);
    public static void Mouse(Vector2 pos) => Input.mousePosition = pos;
    public static void Scroll(float delta) => s_scroll += delta;
    public static void MoveMouse(Vector2 delta) => s_look += delta;

    public static void Run(float seconds, float dt = 0.02f)
    {
        for (int i = Mathf.CeilToInt(seconds / dt - 1e-4f); i > 0; i--) Frame(dt);
    }

    public static void Frame(float dt = 0.02f)
    {
        var now = s_hold.Union(s_press).ToHashSet();
        Input.down = now.Except(Input.held).ToHashSet();
        Input.up = Input.held.Except(now).ToHashSet();
        Input.held = now;
        s_press.Clear();
        Input.mouseScrollDelta = new Vector2(0f, s_scroll);
        s_scroll = 0f;
        (Input.mouseDelta, s_look) = (s_look, Vector2.zero);

        Time.frameCount++;
        Time.unscaledDeltaTime = dt;
        Time.unscaledTime += dt;
        Time.deltaTime = dt * Time.timeScale;
        Time.time += Time.deltaTime;
        Behaviour.Compact();

        Time.inFixedStep = true;
        // Runs every fixed step the accumulated time owes, however long the frame; Unity caps
        // frame time at Time.maximumDeltaTime.
        for (s_fixedAcc += Time.deltaTime; s_fixedAcc >= Time.fixedDeltaTime - 1e-5f; s_fixedAcc -= Time.fixedDeltaTime)
        {
            Time.fixedTime += Time.fixedDeltaTime;
            Behaviour.RunAll(m => m.FixedUpdate);
            Physics.Simulate(Time.fixedDeltaTime);
        }
        Time.inFixedStep = false;
        Behaviour.RunAll(m => m.Update);
        MonoBehaviour.RunInvokes();
        Coroutine.ResumeAll();
        Behaviour.RunAll(m => m.LateUpdate);
        GUI.Shown.Clear();
        // OnGUI runs once per frame here, while Unity calls it once per GUI event.
        Behaviour.RunAll(m => m.OnGUI);
        Object.DestroyDue();
        BepInEx.Configuration.ConfigFile.SaveDirty();
    }
}
}
