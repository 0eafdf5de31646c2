// Stand-in for UnityEngine.EventSystems (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine.EventSystems
{

public class UIBehaviour : UnityEngine.MonoBehaviour {}
public class EventSystem : UIBehaviour {}
public class BaseEventData {}
public class PointerEventData : BaseEventData {}
public interface IEventSystemHandler {}
public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}
