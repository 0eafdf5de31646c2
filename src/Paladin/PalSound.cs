using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace ZallaRex.Paladin
{
    // when a strike should thud, borrow valheim's own hit sounds: the sledges' impact
    // effects. they carry their own clips AND the right mixer group, so nothing new is
    // downloaded or guessed at. lazily gathered on first use.
    internal static class PalSound
    {
        private static AudioClip[] _thud; // sledge hit clips
        private static AudioMixerGroup _group; // the game's

        // the impact thud, pulled out of the live prefabs once.
        private static AudioClip[] Thud()
        {
            // only a non-empty result is cached, so an empty gather (say, before ObjectDB is up)
            // is retried on every call.
            if (_thud != null && _thud.Length > 0) return _thud;
            List<AudioClip> found = new List<AudioClip>();
            if (ObjectDB.instance != null)
            {
                // the first sledge in this list whose impact effects carry any clips wins
                string[] sources = { "SledgeDemolisher", "SledgeIron", "SledgeStagbreaker" };
                foreach (string src in sources)
                {
                    GameObject sledge = ObjectDB.instance.GetItemPrefab(src);
                    ItemDrop.ItemData.SharedData sd = sledge != null ? sledge.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
                    if (sd == null) continue;
                    // terrain hits first, then creature hits; any of these may be null, and
                    // Collect skips nulls.
                    EffectList[] lists = { sd.m_attack?.m_hitTerrainEffect, sd.m_hitTerrainEffect, sd.m_attack?.m_hitEffect, sd.m_hitEffect };
                    foreach (EffectList list in lists) Collect(list, found);
                    // stop at the first sledge that gave anything; all four lists of that sledge
                    // still count.
                    if (found.Count > 0) break;
                }
            }
            _thud = found.ToArray();
            return _thud;
        }

        // the holy one, lifted from valheim's own activation effect: the righteous
        // rising sound that follows the thud.
        private static AudioClip[] _holy;
        private static AudioClip[] Holy()
        {
            // as with the thud, an empty result is not cached and is gathered again next time.
            if (_holy != null && _holy.Length > 0) return _holy;
            List<AudioClip> found = new List<AudioClip>();
            GameObject activationFx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_GP_Activation") : null;
            if (activationFx != null) CollectFrom(activationFx, found);
            // fallback (only used if that prefab yielded nothing): valheim's own staff-shield
            if (found.Count == 0 && ObjectDB.instance != null)
            {
                StatusEffect se = ObjectDB.instance.GetStatusEffect("Staff_shield".GetStableHashCode());
                if (se != null) Collect(se.m_startEffects, found);
            }
            _holy = found.ToArray();
            return _holy;
        }

        private static void Collect(EffectList list, List<AudioClip> into)
        {
            if (list?.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData effect in list.m_effectPrefabs)
            {
                if (effect?.m_prefab != null) CollectFrom(effect.m_prefab, into);
            }
        }

        private static void CollectFrom(GameObject go, List<AudioClip> into)
        {
            // true includes inactive children; the first mixer group met anywhere wins and is
            // never replaced.
            foreach (ZSFX zsfx in go.GetComponentsInChildren<ZSFX>(true))
            {
                if (zsfx.m_audioClips != null)
                    foreach (AudioClip clip in zsfx.m_audioClips)
                        if (clip != null && !into.Contains(clip)) into.Add(clip);
                AudioSource src = zsfx.GetComponent<AudioSource>();
                if (_group == null && src != null && src.outputAudioMixerGroup != null) _group = src.outputAudioMixerGroup;
            }
            // second pass picks up plain AudioSources with no ZSFX, and their single clip field.
            foreach (AudioSource src in go.GetComponentsInChildren<AudioSource>(true))
            {
                if (src.clip != null && !into.Contains(src.clip)) into.Add(src.clip);
                if (_group == null && src.outputAudioMixerGroup != null) _group = src.outputAudioMixerGroup;
            }
        }

        private static readonly Dictionary<string, AudioClip> Files = new Dictionary<string, AudioClip>();

        // a sound from the MOD'S OWN files: embedded in the dll, parsed as plain PCM WAV
        // into a Unity AudioClip. loud in the log if anything's off.
        public static AudioClip File(string file)
        {
            // a failed load is cached as null too, so it warns once and later calls quietly return
            // null.
            if (Files.TryGetValue(file, out AudioClip cached)) return cached;
            try
            {
                using (System.IO.Stream s = typeof(PalSound).Assembly.GetManifestResourceStream("LegacyOfTheEinherjar." + file))
                {
                    if (s != null)
                    {
                        byte[] b = new byte[s.Length];
                        int off = 0;
                        // Read may hand back fewer bytes than asked, so keep going until full or
                        // the stream ends.
                        while (off < b.Length) { int r = s.Read(b, off, b.Length - off); if (r <= 0) break; off += r; }
                        cached = ParseWav(b, file);
                    }
                }
            }
            catch (Exception e) { Pal.Warn($"sound {file}: {e.Message}"); }
            if (cached == null) Pal.Warn($"sound {file} couldn't be loaded");
            Files[file] = cached;
            return cached;
        }

        private static AudioClip ParseWav(byte[] b, string name)
        {
            // 44 bytes is the smallest canonical header; the defaults below hold if no fmt chunk
            // comes before data.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            int ch = 1, rate = 44100, bits = 16;
            // chunks start after the 12-byte RIFF, size and form tag header.
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int data = pos + 8;
                if (id == "fmt ")
                {
                    // fmt layout: channels at +2, sample rate at +4, bits per sample at +14.
                    ch = BitConverter.ToInt16(b, data + 2);
                    rate = BitConverter.ToInt32(b, data + 4);
                    bits = BitConverter.ToInt16(b, data + 14);
                }
                else if (id == "data")
                {
                    // only 16-bit samples are turned into floats.
                    if (bits != 16) return null;
                    // trim to the bytes actually present, so a short file or an oversized size
                    // field can't read past the end.
                    size = Math.Min(size, b.Length - data);
                    int samples = size / 2;
                    float[] f = new float[samples];
                    // maps -32768..32767 to -1..just under 1.
                    for (int i = 0; i < samples; i++) f[i] = BitConverter.ToInt16(b, data + i * 2) / 32768f;
                    var create = typeof(AudioClip).GetMethod("Create", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
                    var setData = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });
                    if (create == null || setData == null) return null;
                    // the length is per channel: 1000 interleaved stereo samples make 500 frames.
                    // Max keeps a zero channel count from dividing by zero.
                    AudioClip clip = (AudioClip)create.Invoke(null, new object[] { name, samples / Math.Max(1, ch), ch, rate, false });
                    setData.Invoke(clip, new object[] { f, 0 });
                    return clip;
                }
                // chunks are padded to even length: a 17-byte chunk moves pos on by 8 + 17 + 1 =
                // 26.
                pos = data + size + (size & 1);
            }
            return null;
        }

        // the mixer group the game's own world sounds ride, found while gathering
        internal static AudioMixerGroup Group()
        {
            // the group may still be null after this; sources with no group play through unity's
            // default output.
            if (_group == null) Thud(); // gathering also fills the group
            return _group;
        }

        // play a mod-owned sound at a point (positional), or parented to a transform it
        // should follow when one is given.
        public static void PlayFile(string file, Vector3 pos, float volume, float maxDistance, Transform follow = null)
        {
            try
            {
                AudioClip clip = File(file);
                if (clip == null) return;
                GameObject go = new GameObject("PAL_Sfx_" + file);
                // with a follow target the sound sits at its origin and pos is ignored; it goes
                // away with the target.
                if (follow != null) go.transform.SetParent(follow, false); else go.transform.position = pos;
                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.outputAudioMixerGroup = Group();
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 8f;
                src.maxDistance = maxDistance;
                src.volume = volume;
                src.dopplerLevel = 0f;
                src.Play();
                UnityEngine.Object.Destroy(go, clip.length + 0.3f);
            }
            catch (Exception e) { Pal.Warn($"sound: {e.Message}"); }
        }

        // the immediate thud of a strike landing, its own object (not parented to
        // anything that moves), so it reads as the blow and not a follow-on.
        public static void SledgeHit(Vector3 pos, float volume = 1f, float pitch = 1f)
        {
            try { Play(Thud(), pos, volume, pitch, 70f); }
            catch (Exception e) { Pal.Warn($"sound: {e.Message}"); }
        }

        private static bool _logged;
        public static void Slam(Vector3 pos, float weight)
        {
            try
            {
                AudioClip[] thud = Thud(), holy = Holy();
                if (!_logged) { _logged = true; Pal.Log?.LogInfo($"Paladin: impact sounds found: {thud.Length} thud, {holy.Length} holy"); }
                // weight 0 gives volume 0.8 and pitch 0.95; weight 1 gives 1.0 and 0.825; from 1.5
                // on, pitch bottoms out at 0.7.
                Play(thud, pos, Mathf.Clamp(0.8f + weight * 0.2f, 0.8f, 1f), Mathf.Lerp(0.95f, 0.7f, Mathf.Clamp01(weight - 0.5f)), 70f);
                if (weight > 1f)
                    Play(thud, pos, 0.7f, 0.6f, 90f, 0.06f); // an echo of the same weight
                Play(holy, pos, 0.8f, 1f, 60f);
            }
            catch (Exception e) { Pal.Warn($"sound: {e.Message}"); }
        }

        public static void Play(AudioClip[] clips, Vector3 pos, float volume, float pitch, float maxDistance, float delay = 0f)
        {
            if (clips == null || clips.Length == 0) return;
            // the int overload excludes the upper bound, so every index is reachable.
            AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            GameObject go = new GameObject("PAL_Sfx") { transform = { position = pos } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.outputAudioMixerGroup = _group;
            src.spatialBlend = 1f; // 3D, falls off with distance
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 6f;
            src.maxDistance = maxDistance;
            src.volume = volume;
            // plus or minus 5% so repeated hits don't sound identical.
            src.pitch = pitch * UnityEngine.Random.Range(0.95f, 1.05f);
            src.dopplerLevel = 0f;
            src.PlayDelayed(delay);
            // lower pitch plays longer: a 1 s clip at pitch 0.7 runs about 1.43 s, plus the delay
            // and 0.3 s spare.
            UnityEngine.Object.Destroy(go, delay + clip.length / Mathf.Max(0.1f, src.pitch) + 0.3f);
        }
    }
}
