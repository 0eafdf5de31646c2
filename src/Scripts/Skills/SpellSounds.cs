/*
 * Plays the mod's spell sounds, either by sending a packet to be played everywhere or by building
 * a positional Unity AudioSource on this machine. Play, StartLoop and StopLoop write a packet
 * whose leading number (17, 18 or 19) marks its kind and hand it to PalVisuals. Local, LocalLoop
 * and LocalStop do the local playback. Running loops are kept by id in a static dictionary so that
 * a later stop or restart can find them. The patches and QuietSpell let spell projectiles mute the
 * effects they spawn and send a chosen impact sound instead.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    internal static class SpellSounds
    {
        internal const string SingularityLoop = "zallarex_singularity_loop";
        internal const string SingularityPull = "zallarex_singularity_pull";
        internal const string SingularityCollapse = "zallarex_singularity_collapse";
        internal const string CastWindup = "zallarex_cast_windup";
        internal const string FireboltCast = "zallarex_firebolt_cast";
        internal const string FireImpact = "zallarex_fire_impact";
        internal const string FlameWave = "zallarex_flamewave";
        internal const string MeteorFall = "zallarex_meteor_fall";
        internal const string MeteorImpact = "zallarex_meteor_impact";
        internal const string Ice = "zallarex_ice_impact";
        internal const string FrozenPath = "zallarex_frozenpath";
        internal const string BlizzardLoop = "zallarex_blizzard_loop";
        internal const string LightningBolt = "zallarex_lightningbolt";
        internal const string ChainLightning = "zallarex_chainlightning";
        internal const string ChainCrack = "zallarex_chainlightning_crack";
        internal const string BarrierRaise = "zallarex_barrier_raise";
        internal const string BarrierHit = "zallarex_barrier_hit";
        internal const string FontSlam = "zallarex_font_slam";
        internal const string Brilliance = "zallarex_brilliance";

        private const int PlayPacket = 17;
        private const int LoopPacket = 18;
        private const int StopPacket = 19;

        /// <summary>
        /// Field order here is name, position, volume, pitch, range, and whatever reads a 17 packet
        /// has to read them back in the same order.
        /// </summary>
        internal static void Play(string name, Vector3 pos, float volume = 1f, float pitch = 1f, float range = 50f)
        {
            var pkg = new ZPackage();
            pkg.Write(PlayPacket);
            pkg.Write(name);
            pkg.Write(pos);
            pkg.Write(volume);
            pkg.Write(pitch);
            pkg.Write(range);
            Paladin.PalVisuals.SendPackage(pkg);
        }

        /// <summary>
        /// The packet carries the loop id ahead of the clip name so that a later StopLoop with the
        /// same id can end it; a default follow id means the loop stays at pos.
        /// </summary>
        internal static void StartLoop(string id, string name, Vector3 pos, float volume, float range, float maxSeconds, ZDOID follow = default(ZDOID))
        {
            var pkg = new ZPackage();
            pkg.Write(LoopPacket);
            pkg.Write(id);
            pkg.Write(name);
            pkg.Write(pos);
            pkg.Write(volume);
            pkg.Write(range);
            pkg.Write(maxSeconds);
            pkg.Write(follow);
            Paladin.PalVisuals.SendPackage(pkg);
        }

        internal static void StopLoop(string id)
        {
            var pkg = new ZPackage();
            pkg.Write(StopPacket);
            pkg.Write(id);
            Paladin.PalVisuals.SendPackage(pkg);
        }

        /// <summary>
        /// Yields one loop id per player and clip, for example "zallarex_blizzard_loop:12345", or
        /// ":0" at the end when there is no local player.
        /// </summary>
        internal static string LoopId(string name)
        {
            long owner = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            return name + ":" + owner.ToString();
        }

        /// <summary>
        /// Returns null when the .wav clip can't be found, and callers then play nothing. With a
        /// follow transform the object is parented to it and pos is ignored. Max distance never
        /// drops below 10, and volume is clamped to 0–1.
        /// </summary>
        private static AudioSource Source(string name, Vector3 pos, float volume, float pitch, float range, Transform follow)
        {
            AudioClip clip = Paladin.PalSound.File(name + ".wav");
            if (clip == null) return null;
            var go = new GameObject("ZallaRex_Sfx_" + name);
            if (follow != null) go.transform.SetParent(follow, false);
            else go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.outputAudioMixerGroup = Paladin.PalSound.Group();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 6f;
            src.maxDistance = Mathf.Max(10f, range);
            src.volume = Mathf.Clamp01(volume);
            src.pitch = pitch;
            src.dopplerLevel = 0f;
            return src;
        }

        /// <summary>
        /// Destroys the object once the clip has finished at its pitch, plus 0.3 s of margin: a 2 s
        /// clip at pitch 1.03 lives for about 1.94 + 0.3 = 2.24 s. The pitch floor of 0.1 keeps the
        /// division from blowing up.
        /// </summary>
        private static void PlayOnce(AudioSource src)
        {
            src.Play();
            UnityEngine.Object.Destroy(src.gameObject, src.clip.length / Mathf.Max(0.1f, src.pitch) + 0.3f);
        }

        internal static void Local(string name, Vector3 pos, float volume, float pitch, float range)
        {
            try
            {
                // Varies the pitch at random by ±3% so that repeated casts don't sound the same.
                float p = pitch * UnityEngine.Random.Range(0.97f, 1.03f);
                var src = Source(name, pos, volume, p, range, null);
                if (src == null) return;
                PlayOnce(src);
                // Volumes above 1 are reached by layering a second source.
                if (volume > 1.01f)
                {
                    // For example, volume 1.6 plays one source at 1 and an extra at 0.6, and
                    // volume 2.5 plays two sources at 1.
                    var extra = Source(name, pos, Mathf.Min(1f, volume - 1f), p, range, null);
                    if (extra != null) PlayOnce(extra);
                }
            }
            catch (Exception e)
            {
                // Errors are swallowed so a failed sound never breaks the cast; they are logged
                // only when debug logging is on.
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Sound " + name + ": " + e.Message);
            }
        }

        internal static void LocalLoop(string id, string name, Vector3 pos, float volume, float range, float maxSeconds, ZDOID follow)
        {
            try
            {
                // Any loop already running under this id fades out first, so starting again
                // replaces it rather than stacking a second one.
                LocalStop(id);
                Transform target = null;
                // The source only follows the object when the id resolves to an instance in the
                // scene; otherwise it stays at pos.
                if (follow != ZDOID.None && ZNetScene.instance != null)
                {
                    var inst = ZNetScene.instance.FindInstance(follow);
                    if (inst != null) target = inst.transform;
                }
                var src = Source(name, pos, volume, 1f, range, target);
                if (src == null) return;
                src.loop = true;
                var fader = src.gameObject.AddComponent<LoopFader>();
                fader.Begin(src, volume, maxSeconds);
                src.Play();
                // Stores the fader rather than the source, because stopping goes through a
                // fade-out that destroys the object.
                _loops[id] = fader;
            }
            catch (Exception e)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Loop " + name + ": " + e.Message);
            }
        }

        internal static void LocalStop(string id)
        {
            LoopFader fader;
            if (!_loops.TryGetValue(id, out fader)) return;
            // The entry may still point at a fader that destroyed itself after maxSeconds, and
            // Unity's null check skips it; the entry is removed either way.
            if (fader != null) fader.Stop();
            _loops.Remove(id);
        }

        private static readonly Dictionary<string, LoopFader> _loops = new Dictionary<string, LoopFader>();

        /// <summary>Fades a looping source in, and out again when stopped or past its time.</summary>
        internal sealed class LoopFader : MonoBehaviour
        {
            private AudioSource _source;
            private float _target;
            private float _end;
            private float _fade = 2f;

            /// <summary>
            /// Starts silent and fades up to the clamped volume. The loop runs for at least one
            /// second, even when maxSeconds is zero or negative.
            /// </summary>
            internal void Begin(AudioSource source, float volume, float maxSeconds)
            {
                _source = source;
                _target = Mathf.Clamp01(volume);
                _source.volume = 0f;
                _end = Time.time + Mathf.Max(1f, maxSeconds);
            }

            /// <summary>
            /// A negative fade rate makes Update ramp down and then destroy the object.
            /// </summary>
            internal void Stop() { _fade = -1f; }

            private void Update()
            {
                if (_source == null) { Destroy(gameObject); return; }
                if (Time.time > _end) _fade = -1f;
                // Works in a 0–1 level relative to the target volume. The rate of +2 per second
                // reaches full level in 0.5 s, and −1 per second fades from full to nothing in 1
                // s.
                float level = _source.volume / Mathf.Max(0.001f, _target) + _fade * Time.deltaTime;
                if (level <= 0f && _fade < 0f) { Destroy(gameObject); return; }
                _source.volume = Mathf.Clamp01(level) * _target;
            }
        }
    }

    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class QuietEffectsPatch
    {
        private static void Postfix(GameObject[] __result)
        {
            // Fx.Quiet counts how many quiet scopes are open, and while any is open every object
            // EffectList creates is passed to Fx.Silence.
            if (Fx.Quiet <= 0 || __result == null) return;
            foreach (var go in __result) Fx.Silence(go);
        }
    }

    internal sealed class QuietSpell : MonoBehaviour
    {
        internal string ImpactSound;
        internal float ImpactVolume = 1f;
        internal float ImpactPitch = 1f;
        /// <summary>
        /// Static, so once the application begins quitting no QuietSpell sends an impact packet
        /// from its OnDestroy during shutdown.
        /// </summary>
        private static bool _quitting;

        private void Start() { Fx.Silence(gameObject); }

        private void OnApplicationQuit() { _quitting = true; }

        /// <summary>
        /// Sends the impact sound from wherever the object was destroyed, unless the game is
        /// quitting, no ZNetScene exists, or no sound was set.
        /// </summary>
        private void OnDestroy()
        {
            if (_quitting || ZNetScene.instance == null || string.IsNullOrEmpty(ImpactSound)) return;
            SpellSounds.Play(ImpactSound, transform.position, ImpactVolume, ImpactPitch, 50f);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class QuietProjectileHitPatch
    {
        private static bool _on;

        private static void Prefix(Projectile __instance)
        {
            // Opens a quiet scope only for projectiles carrying a QuietSpell, so the hit effects
            // spawned inside OnHit pass through QuietEffectsPatch.
            _on = __instance != null && __instance.GetComponent<QuietSpell>() != null;
            if (_on) Fx.Quiet++;
        }

        /// <summary>
        /// Harmony runs a finalizer even when OnHit throws, so the counter is always closed again.
        /// The &gt; 0 check stops it from going negative.
        /// </summary>
        private static void Finalizer()
        {
            if (_on && Fx.Quiet > 0) Fx.Quiet--;
            _on = false;
        }
    }
}
