// Stand-in for UnityEngine.UI (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine.UI
{

public class Graphic : UnityEngine.EventSystems.UIBehaviour {}
public class MaskableGraphic : Graphic {}
public class Image : MaskableGraphic {}
public class RawImage : MaskableGraphic {}
public class Selectable : UnityEngine.EventSystems.UIBehaviour {}
public class Button : Selectable {}
public class Toggle : Selectable {}
public class ScrollRect : UnityEngine.EventSystems.UIBehaviour {}
}
