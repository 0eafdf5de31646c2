// Stand-in for UnityEngine (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public class RectTransform : Transform {}
public sealed class Canvas : Behaviour {}
public sealed class CanvasGroup : Behaviour {}
}
