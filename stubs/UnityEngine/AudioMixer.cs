// Stand-in for UnityEngine.Audio: plain working behaviour written from the mod's callers.
namespace UnityEngine.Audio
{

public class AudioMixerGroup : UnityEngine.Object {}
}
