// Stand-in for UnityEngine.Audio (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine.Audio
{

public class AudioMixerGroup : UnityEngine.Object {}
}
