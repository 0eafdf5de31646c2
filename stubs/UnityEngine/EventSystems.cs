// Stand-in for UnityEngine.EventSystems: plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; internal set; }

        private void OnEnable()
        {
            current = current != null ? current : this;
        }

        private void OnDisable()
        {
            current = current == this ? null : current;
        }

        // The input module's mouse wheel: a turn goes to the scroll handlers of the first object, from the
        // topmost graphic under the pointer up through its parents, that has any.
        private void Update()
        {
            // Only the mouse wheel is dispatched in this stub. Unity's input module also sends
            // click, enter, exit and drag events to the other handler interfaces declared below.
            if (current != this || Input.mouseScrollDelta.y == 0f) return;
            PointerEventData e = new PointerEventData(this) { position = Input.mousePosition, scrollDelta = Input.mouseScrollDelta };
            List<RaycastResult> hits = new List<RaycastResult>();
            RaycastAll(e, hits);
            for (Transform t = hits.Count > 0 ? hits[0].gameObject.transform : null; t != null; t = t.parent)
            {
                IScrollHandler[] handlers = t.GetComponents<IScrollHandler>();
                if (handlers.Length == 0) continue;
                foreach (IScrollHandler h in handlers) if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnScroll(e);
                return;
            }
        }

        // The graphics under the pointer, topmost first, on canvases that have a raycaster.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            List<Canvas> canvases = Host.Screen.Canvases();
            for (int i = canvases.Count - 1; i >= 0; i--)
            {
                GraphicRaycaster r = canvases[i].GetComponent<GraphicRaycaster>();
                if (r != null && r.isActiveAndEnabled)
                {
                    List<RaycastResult> hits = new List<RaycastResult>();
                    Hit(canvases[i].transform, eventData.position, hits);
                    hits.Reverse();
                    raycastResults.AddRange(hits);
                }
            }
        }

        private static void Hit(Transform t, Vector2 point, List<RaycastResult> hits)
        {
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            RectTransform rt = t as RectTransform;
            bool inside = rt != null && Host.Screen.Contains(rt, point);
            if (Host.Screen.Hidden(t) || (g != null && g.enabled && !g.blocksRaycasts)
                || (!inside && (t.GetComponent<RectMask2D>() != null || t.GetComponent<Mask>() != null)))
            {
                return;
            }
            Graphic graphic = t.GetComponent<Graphic>();
            if (inside && graphic != null && graphic.isActiveAndEnabled && graphic.raycastTarget)
            {
                hits.Add(new RaycastResult { gameObject = t.gameObject });
            }
            foreach (Transform c in t)
            {
                Hit(c, point, hits);
            }
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
        public int clickCount { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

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
