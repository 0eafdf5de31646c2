// Stand-in for the player's screen (nothing is drawn here): the visible UI as text, and pointer actions on it.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public static class Screen
    {
        private static GameObject s_hovered;

        // Every visible element under the shown canvases (lowest sorting order first), one line each,
        // indented two spaces per level; elements with nothing to show and nothing shown below are left out.
        public static string Dump()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Canvas c in Canvases())
            {
                sb.Append("[canvas ").Append(c.sortingOrder).Append("] ");
                Write(c.transform, 0, false, sb);
            }
            foreach (string label in GUI.Shown.Distinct())
            {
                sb.Append("[gui] \"").Append(label).Append("\"\n");
            }
            return sb.ToString();
        }

        // Clicks the usable button, toggle or click handler whose text (its own, its children's, or for a
        // bare check box the label just before it) or else whose name is the label; the topmost one wins.
        public static bool Click(string label, bool right = false)
        {
            return Click(Find(label, Clickable), right);
        }

        // Clicks that element, when it is one to click.
        public static bool Click(GameObject go, bool right = false)
        {
            if (go == null || !Clickable(go))
            {
                return false;
            }
            PointerEventData e = Pointer(go, right);
            e.pointerPress = go;
            e.clickCount = 1;
            if (EventSystem.current != null && go.GetComponent<Selectable>() != null)
            {
                EventSystem.current.currentSelectedGameObject = go;
            }
            // Only OnPointerClick is sent, and only to handlers on this element itself. Unity's
            // input module sends pointer-down and pointer-up first, picks the element by raycast,
            // and passes the click up to the nearest parent that handles it.
            foreach (IPointerClickHandler h in Handlers<IPointerClickHandler>(go))
            {
                h.OnPointerClick(e);
            }
            return true;
        }

        // Moves the pointer onto the element with that label: the previous one gets its pointer-exit.
        public static bool Hover(string label)
        {
            GameObject go = Find(label, g => Handlers<IPointerEnterHandler>(g).Any());
            if (go == null)
            {
                return false;
            }
            if (s_hovered != null && s_hovered != go)
            {
                foreach (IPointerExitHandler h in Handlers<IPointerExitHandler>(s_hovered))
                {
                    h.OnPointerExit(Pointer(s_hovered, false));
                }
            }
            s_hovered = go;
            PointerEventData e = Pointer(go, false);
            e.pointerEnter = go;
            // Enter and exit go only to handlers on the element itself. Unity's input module also
            // sends them to the parents that the pointer newly enters or leaves.
            foreach (IPointerEnterHandler h in Handlers<IPointerEnterHandler>(go))
            {
                h.OnPointerEnter(e);
            }
            return true;
        }

        // Drags from one element and drops on another: begin-drag, drag, drop (on the target) and end-drag,
        // with one pointer event. The handlers are looked for on the elements and then up their parents.
        public static bool Drag(GameObject from, GameObject to)
        {
            GameObject source = Up<IDragHandler>(from) ?? Up<IBeginDragHandler>(from);
            if (source == null)
            {
                return false;
            }
            PointerEventData e = Pointer(source, false);
            e.pointerPress = from;
            e.pointerDrag = source;
            // The whole drag happens inside this one call and shares a single event object.
            // Unity's input module spreads a drag over frames. It sends initialize-potential-drag
            // on press, which is never sent here, and it begins the drag only once the pointer has
            // moved past the event system's drag threshold.
            foreach (IBeginDragHandler h in Handlers<IBeginDragHandler>(source))
            {
                h.OnBeginDrag(e);
            }
            e.dragging = true;
            e.position = Centre(to);
            e.pointerEnter = to;
            foreach (IDragHandler h in Handlers<IDragHandler>(source))
            {
                h.OnDrag(e);
            }
            GameObject target = Up<IDropHandler>(to);
            if (target != null)
            {
                foreach (IDropHandler h in Handlers<IDropHandler>(target))
                {
                    h.OnDrop(e);
                }
            }
            e.dragging = false;
            foreach (IEndDragHandler h in Handlers<IEndDragHandler>(source))
            {
                h.OnEndDrag(e);
            }
            return true;
        }

        // The root canvases being shown, in drawing order (lowest sorting order first).
        internal static List<Canvas> Canvases()
        {
            return Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled && c.rootCanvas == c).OrderBy(c => c.sortingOrder).ToList();
        }

        internal static bool Hidden(Transform t)
        {
            Canvas c = t.GetComponent<Canvas>();
            return !t.gameObject.activeSelf || (c != null && !c.enabled);
        }

        internal static bool Contains(RectTransform rt, Vector2 screenPoint)
        {
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPoint, null, out Vector2 p) && rt.rect.Contains(p);
        }

        private static bool Faded(Transform t)
        {
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            return Hidden(t) || (g != null && g.enabled && g.alpha <= 0f);
        }

        private static bool Write(Transform t, int depth, bool inLabel, StringBuilder sb)
        {
            if (Faded(t))
            {
                return false;
            }
            GameObject go = t.gameObject;
            List<string> say = new List<string>();
            string own = Text(go);
            bool clickable = Handlers<IPointerClickHandler>(go).Any();
            if (own != null && !inLabel)
            {
                say.Add("\"" + own.Replace("\n", " | ") + "\"");
            }
            Toggle toggle = go.GetComponent<Toggle>();
            Slider slider = go.GetComponent<Slider>();
            TMP_InputField field = go.GetComponent<TMP_InputField>();
            if (clickable)
            {
                string kind = toggle != null ? "toggle " + (toggle.isOn ? "on" : "off") : go.GetComponent<Button>() != null ? "button" : "clickable";
                string label = Label(go);
                Selectable s = go.GetComponent<Selectable>();
                say.Add("[" + kind + (label != null ? " \"" + label + "\"" : "") + (s != null && !s.Usable() ? " disabled" : "") + "]");
                if (own == null && ChildTexts(go).Count == 0)
                {
                    string shown = string.Join(", ", go.GetComponentsInChildren<Graphic>().Where(g => g.gameObject != go && g.enabled).Select(g => g.name));
                    if (shown.Length > 0)
                    {
                        say.Add("(" + shown + ")");
                    }
                }
            }
            if (slider != null)
            {
                say.Add("[slider " + slider.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "]");
            }
            if (field != null)
            {
                say.Add("[input \"" + field.text + "\"]");
            }
            StringBuilder inner = new StringBuilder();
            foreach (Transform c in t)
            {
                Write(c, depth + 1, inLabel || clickable, inner);
            }
            if (say.Count == 0 && inner.Length == 0 && depth > 0)
            {
                return false;
            }
            sb.Append(' ', depth * 2).Append(go.name);
            foreach (string s in say)
            {
                sb.Append(' ').Append(s);
            }
            sb.Append('\n').Append(inner);
            return true;
        }

        // The shown text of an element: an enabled, visible label with something in it.
        private static string Text(GameObject go)
        {
            TMP_Text t = go.GetComponent<TMP_Text>();
            string s = t != null && t.isActiveAndEnabled && t.color.a > 0f ? TMP_Text.Plain(t.text).Trim() : "";
            return s.Length > 0 ? s : null;
        }

        private static List<string> ChildTexts(GameObject go)
        {
            return go.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject != go && !Faded(t.transform)).Select(t => Text(t.gameObject)).Where(s => s != null).ToList();
        }

        // Its own text, else its children's, else (a bare box) the text just before it among its siblings.
        private static string Label(GameObject go)
        {
            string own = Text(go);
            if (own != null)
            {
                return own;
            }
            List<string> texts = ChildTexts(go);
            if (texts.Count > 0)
            {
                return string.Join(" ", texts);
            }
            Transform t = go.transform, p = t.parent;
            int i = t.GetSiblingIndex();
            return p != null && i > 0 ? Text(p.GetChild(i - 1).gameObject) : null;
        }

        private static bool Clickable(GameObject go)
        {
            Selectable s = go.GetComponent<Selectable>();
            return Handlers<IPointerClickHandler>(go).Any() && (s == null || s.Usable()) && Reachable(go.transform);
        }

        // No canvas group above it blocks the pointer.
        private static bool Reachable(Transform t)
        {
            return t.GetComponentsInParent<CanvasGroup>().All(g => !g.enabled || g.blocksRaycasts);
        }

        private static GameObject Find(string label, System.Func<GameObject, bool> accept)
        {
            string want = Norm(label);
            List<GameObject> all = new List<GameObject>();
            foreach (Canvas c in Canvases())
            {
                Collect(c.transform, all);
            }
            all.Reverse();
            List<GameObject> usable = all.Where(accept).ToList();
            return usable.FirstOrDefault(g => Norm(Label(g)) == want) ?? usable.FirstOrDefault(g => Norm(g.name) == want);
        }

        private static void Collect(Transform t, List<GameObject> all)
        {
            if (Faded(t))
            {
                return;
            }
            all.Add(t.gameObject);
            foreach (Transform c in t)
            {
                Collect(c, all);
            }
        }

        private static string Norm(string s) => TMP_Text.Plain(s).Trim().ToLowerInvariant();

        private static IEnumerable<T> Handlers<T>(GameObject go)
        {
            return go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled);
        }

        private static GameObject Up<T>(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (Handlers<T>(t.gameObject).Any())
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        private static PointerEventData Pointer(GameObject go, bool right)
        {
            return new PointerEventData(EventSystem.current)
            {
                button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left,
                position = Centre(go)
            };
        }

        private static Vector2 Centre(GameObject go)
        {
            if (!(go.transform is RectTransform rt))
            {
                return go.transform.position;
            }
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }
    }
}
