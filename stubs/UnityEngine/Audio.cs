// Stand-in for UnityEngine (audio): plain working behaviour written from the mod's callers; nothing is heard.
namespace UnityEngine
{

/// <summary>
/// Clips keep their samples in one interleaved float array, and a source judges playback from
/// Time.time, pitch and clip length.
/// </summary>
public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

public sealed class AudioClip : Object
{
    float[] data = new float[0];
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        var c = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
        c.data = new float[lengthSamples * channels];
        return c;
    }
    public bool SetData(float[] data, int offsetSamples)
    {
        int at = offsetSamples * channels, n = System.Math.Min(data.Length, this.data.Length - at);
        if (n <= 0) return false;
        System.Array.Copy(data, 0, this.data, at, n);
        return true;
    }
    public bool GetData(float[] data, int offsetSamples)
    {
        int at = offsetSamples * channels, n = System.Math.Min(data.Length, this.data.Length - at);
        if (n <= 0) return false;
        System.Array.Copy(this.data, at, data, 0, n);
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    bool playing;
    float start;
    public AudioClip clip { get; set; }
    public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool mute { get; set; }
    public float spatialBlend { get; set; }
    public AudioRolloffMode rolloffMode { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public float dopplerLevel { get; set; } = 1f;
    public bool isPlaying => playing && (loop || Time.time < start + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
    public void Play() => PlayDelayed(0f);
    public void PlayDelayed(float delay)
    {
        playing = clip != null;
        start = Time.time + delay;
    }
    public void Stop() => playing = false;
}
}
