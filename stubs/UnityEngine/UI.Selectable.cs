// Stand-in for UnityEngine.UI (selectables and scrolling): plain working behaviour written from the mod's callers.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { ColorTint = 1, SpriteSwap = 2 }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// This property starts as the zero struct, so every colour is transparent black. Unity
        /// instead starts a selectable from its default colour block.
        /// </summary>
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
        /// <summary>
        /// This property starts as the zero struct, which is Mode.None. Unity instead gives a new
        /// selectable automatic navigation.
        /// </summary>
        public Navigation navigation { get; set; }

        // Interactable itself and not switched off by a canvas group above it.
        internal bool Usable()
        {
            if (!interactable || !isActiveAndEnabled)
            {
                return false;
            }
            // In this stub, every enabled group above the selectable counts. Unity stops climbing
            // at a group that has ignoreParentGroups set.
            foreach (CanvasGroup g in GetComponentsInParent<CanvasGroup>())
            {
                if (g.enabled && !g.interactable)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable())
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        private bool m_isOn;

        public UnityEvent<bool> onValueChanged { get; set; } = new UnityEvent<bool>();

        public bool isOn
        {
            get => m_isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool notify)
        {
            if (m_isOn == value)
            {
                return;
            }
            m_isOn = value;
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable())
            {
                isOn = !isOn;
            }
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0 }

        private float m_minValue, m_maxValue = 1f, m_value;
        private bool m_wholeNumbers;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        public float minValue
        {
            get => m_minValue;
            set
            {
                m_minValue = value;
                Set(m_value);
            }
        }

        public float maxValue
        {
            get => m_maxValue;
            set
            {
                m_maxValue = value;
                Set(m_value);
            }
        }

        public bool wholeNumbers
        {
            get => m_wholeNumbers;
            set
            {
                m_wholeNumbers = value;
                Set(m_value);
            }
        }

        public float value
        {
            get => m_value;
            set => Set(value);
        }

        private void Set(float v)
        {
            v = Mathf.Clamp(v, m_minValue, m_maxValue);
            if (m_wholeNumbers)
            {
                v = Mathf.Round(v);
            }
            // The early return skips the anchor updates. So if a range change leaves the value as
            // it was, the fill and handle stay in place, while Unity redraws them.
            if (v == m_value)
            {
                return;
            }
            m_value = v;
            float n = m_maxValue > m_minValue ? (v - m_minValue) / (m_maxValue - m_minValue) : 0f;
            if (fillRect != null)
            {
                fillRect.anchorMin = Vector2.zero;
                fillRect.anchorMax = new Vector2(n, 1f);
            }
            if (handleRect != null)
            {
                handleRect.anchorMin = new Vector2(n, 0f);
                handleRect.anchorMax = new Vector2(n, 1f);
            }
            onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Clamped = 2 }
        public enum ScrollbarVisibility { AutoHide = 1 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public UnityEvent<Vector2> onValueChanged { get; set; } = new UnityEvent<Vector2>();

        public float verticalNormalizedPosition
        {
            get => Normalized(1);
            set => Move(1, value);
        }

        public void StopMovement()
        {
            velocity = Vector2.zero;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!isActiveAndEnabled || content == null)
            {
                return;
            }
            Vector2 d = data.scrollDelta;
            d.y = -d.y;
            if (vertical && !horizontal)
            {
                d = new Vector2(0f, Mathf.Abs(d.x) > Mathf.Abs(d.y) ? d.x : d.y);
            }
            else if (horizontal && !vertical)
            {
                d = new Vector2(Mathf.Abs(d.y) > Mathf.Abs(d.x) ? d.y : d.x, 0f);
            }
            content.anchoredPosition += d * scrollSensitivity;
            if (movementType == MovementType.Clamped)
            {
                Bounds(out Rect view, out Rect c);
                Vector2 fix = Vector2.zero;
                for (int a = 0; a < 2; a++)
                {
                    // Content no larger than the view is pinned to the view's left or top edge,
                    // whatever its pivot. Unity places such content by its pivot.
                    if (c.size[a] <= view.size[a])
                    {
                        fix[a] = a == 0 ? view.min[a] - c.min[a] : view.max[a] - c.max[a];
                    }
                    else if (c.min[a] > view.min[a])
                    {
                        fix[a] = view.min[a] - c.min[a];
                    }
                    else if (c.max[a] < view.max[a])
                    {
                        fix[a] = view.max[a] - c.max[a];
                    }
                }
                content.anchoredPosition += fix;
            }
            // The event fires at once on each scroll here. Unity raises it from its late update,
            // once the position has changed.
            onValueChanged.Invoke(new Vector2(Normalized(0), Normalized(1)));
        }

        // The view rectangle and the content's rectangle, both in the view's space.
        private void Bounds(out Rect view, out Rect c)
        {
            RectTransform v = viewport != null ? viewport : transform as RectTransform;
            Vector3[] w = new Vector3[4];
            content.GetWorldCorners(w);
            Vector2 min = v.InverseTransformPoint(w[0]), max = v.InverseTransformPoint(w[2]);
            view = v.rect;
            c = new Rect(min, max - min);
        }

        private float Normalized(int a)
        {
            if (content == null)
            {
                return 0f;
            }
            Bounds(out Rect view, out Rect c);
            float hidden = c.size[a] - view.size[a];
            return hidden <= 0f ? (view.min[a] > c.min[a] + 0.001f ? 1f : 0f) : (view.min[a] - c.min[a]) / hidden;
        }

        private void Move(int a, float value)
        {
            if (content == null)
            {
                return;
            }
            Bounds(out Rect view, out Rect c);
            float shift = view.min[a] - value * (c.size[a] - view.size[a]) - c.min[a];
            if (Mathf.Abs(shift) < 0.001f)
            {
                return;
            }
            Vector2 p = content.anchoredPosition;
            p[a] += shift;
            content.anchoredPosition = p;
            onValueChanged.Invoke(new Vector2(Normalized(0), Normalized(1)));
        }
    }

    public class InputField : Selectable
    {
        /// <summary>
        /// This is always false in this stub, while in Unity it is true whenever the field has
        /// focus.
        /// </summary>
        public bool isFocused { get; }
    }
}
