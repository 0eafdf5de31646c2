/*
 * Spawns effect prefabs by name as local-only objects. Network initialisation is switched off
 * while instantiating, and any leftover network components are stripped afterwards. PlayEveryone
 * packs position, quiet flag and names into a routed RPC, which Register must have hooked on the
 * receiving peer. OnPlay reads them back in the same order and plays the first name that spawns.
 * Quiet is a counter, so nested Hush scopes keep sound off until the outermost one is disposed.
 */
using System;
using UnityEngine;

namespace ZallaRex;

// The game's effect prefabs (by name, from ZNetScene) played as local copies: no network view, gone after a
// while. PlayEveryone has every peer play them. While Quiet > 0 (see Hush) they play without sound.
internal static class Fx
{
    /// <summary>
    /// Sender and receivers must use the same name for the packet to be delivered.
    /// </summary>
    private const string RpcName = "ZallaRex_Fx";
    /// <summary>
    /// Seconds before each spawned copy is destroyed.
    /// </summary>
    private const float Life = 10f;

    internal static int Quiet;

    internal sealed class HushScope : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent: disposing one scope twice lowers Quiet only once.
        /// </summary>
        private bool _done;

        internal HushScope() { Quiet++; }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            // Guards against going below zero if Quiet was lowered elsewhere.
            if (Quiet > 0) Quiet--;
        }
    }

    internal static HushScope Hush() => new HushScope();

    internal static void Play(Vector3 pos, params string[] prefabs)
    {
        // Play spawns every name, whereas PlayFirst stops at the first one found. For example,
        // with ("A", "B"), B plays only when A is not a known prefab.
        if (prefabs != null) foreach (string name in prefabs) Spawn(name, pos);
    }

    internal static void PlayFirst(Vector3 pos, params string[] prefabs)
    {
        if (prefabs != null) foreach (string name in prefabs) if (Spawn(name, pos) != null) return;
    }

    internal static void PlayEveryone(Vector3 pos, params string[] prefabs)
    {
        // Without the RPC system, the effect plays only locally, as PlayFirst.
        if (ZRoutedRpc.instance == null || prefabs == null) { PlayFirst(pos, prefabs); return; }
        ZPackage pkg = new ZPackage();
        pkg.Write(pos);
        // The sender's quiet state travels with the packet, so receivers stay silent too.
        pkg.Write(Quiet > 0);
        pkg.Write(prefabs.Length);
        // Null names go out as empty strings, which Spawn skips.
        foreach (string name in prefabs) pkg.Write(name ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
    }

    internal static void Register(ZRoutedRpc rpc) => rpc.Register<ZPackage>(RpcName, OnPlay);

    private static void OnPlay(long sender, ZPackage pkg)
    {
        try
        {
            Vector3 pos = pkg.ReadVector3();
            bool quiet = pkg.ReadBool();
            string[] prefabs = new string[pkg.ReadInt()];
            for (int i = 0; i < prefabs.Length; i++) prefabs[i] = pkg.ReadString();
            // The hush covers only this one playback on the receiving side.
            if (quiet) { using (Hush()) PlayFirst(pos, prefabs); }
            else PlayFirst(pos, prefabs);
        }
        catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Effect (received): " + e.Message); }
    }

    private static GameObject Spawn(string name, Vector3 pos)
    {
        GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(name) ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null) return null;
        GameObject go;
        // The previous value is restored in finally, even if Instantiate throws.
        bool was = ZNetView.m_forceDisableInit;
        try
        {
            ZNetView.m_forceDisableInit = true;
            go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        }
        finally { ZNetView.m_forceDisableInit = was; }
        // Order: strip network parts, mute if quiet, then schedule destruction.
        Cleanup(go);
        if (Quiet > 0) Silence(go);
        Kill(go, Life);
        return go;
    }

    internal static void Kill(GameObject go, float seconds)
    {
        if (go != null) UnityEngine.Object.Destroy(go, Mathf.Max(0f, seconds));
    }

    // Strips the network parts a local copy can't use; a copy that is really on the network keeps them.
    internal static void Cleanup(GameObject go)
    {
        if (go == null) return;
        foreach (ZNetView view in go.GetComponentsInChildren<ZNetView>(true))
        {
            // A valid view is registered with the network, so its sync components stay.
            if (view.IsValid()) continue;
            foreach (ZSyncTransform sync in view.GetComponents<ZSyncTransform>()) UnityEngine.Object.Destroy(sync);
            foreach (ZSyncAnimation sync in view.GetComponents<ZSyncAnimation>()) UnityEngine.Object.Destroy(sync);
            UnityEngine.Object.Destroy(view);
        }
    }

    internal static void Silence(GameObject go)
    {
        if (go == null) return;
        foreach (ZSFX sfx in go.GetComponentsInChildren<ZSFX>(true)) sfx.enabled = false;
        foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
        {
            // Sources that started on awake are stopped as well as muted.
            source.Stop();
            source.mute = true;
        }
    }
}
