// Stand-in for UnityEngine (UI core: RectTransform, Canvas): plain working behaviour written from the mod's callers.
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Rect transforms keep their layout values and turn them into local positions on request, with
    /// root canvases sized to the screen divided by their scale factor.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    // The layout values are kept here; the Transform's local position follows them (and is read back
    // into anchoredPosition when something moved the transform directly).
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f);
        private Vector3 m_placed;

        public Vector2 anchorMin { get => m_anchorMin; set => Set(ref m_anchorMin, value); }
        public Vector2 anchorMax { get => m_anchorMax; set => Set(ref m_anchorMax, value); }
        public Vector2 pivot { get => m_pivot; set => Set(ref m_pivot, value); }
        public Vector2 sizeDelta { get => m_sizeDelta; set => Set(ref m_sizeDelta, value); }

        public Vector2 anchoredPosition
        {
            get
            {
                Pull();
                return m_anchoredPosition;
            }
            set => Set(ref m_anchoredPosition, value);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot);
                Push();
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += Vector2.Scale(d, m_pivot);
                Push();
            }
        }

        public Rect rect
        {
            get
            {
                Canvas root = RootCanvas;
                Vector2 size = root != null ? CanvasSize(root) : ParentRect().size * (m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-Vector2.Scale(m_pivot, size), size);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 d = m_sizeDelta;
            d[i] = size - ParentRect().size[i] * (m_anchorMax[i] - m_anchorMin[i]);
            sizeDelta = d;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Sync();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // A root canvas covers the screen, scaled by its scale factor.
        private Canvas RootCanvas => _parent is null ? GetComponent<Canvas>() : null;

        private static Vector2 CanvasSize(Canvas c) => new Vector2(Screen.width, Screen.height) / c.scaleFactor;

        private Rect ParentRect()
        {
            if (_parent is RectTransform p)
            {
                return p.rect;
            }
            Canvas c = _parent is null ? null : _parent.GetComponent<Canvas>();
            Vector2 size = c != null ? CanvasSize(c) : Vector2.zero;
            return new Rect(size * -0.5f, size);
        }

        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            return p.min + Vector2.Scale(p.size, m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot));
        }

        private void Set(ref Vector2 field, Vector2 value)
        {
            Pull();
            field = value;
            Push();
        }

        // The transform was moved through the Transform API: take its position as the new anchored position.
        private void Pull()
        {
            if (_lp != m_placed)
            {
                m_anchoredPosition = (Vector2)_lp - AnchorReference();
                m_placed = _lp;
            }
        }

        private void Place()
        {
            Canvas root = RootCanvas;
            Vector2 p = root != null ? new Vector2(Screen.width, Screen.height) * 0.5f : AnchorReference() + m_anchoredPosition;
            if (root != null)
            {
                _ls = Vector3.one * root.scaleFactor;
            }
            _lp = m_placed = new Vector3(p.x, p.y, _lp.z);
        }

        private void Push()
        {
            Place();
            foreach (Transform c in _children)
            {
                if (c is RectTransform r)
                {
                    r.Pull();
                    r.Push();
                }
            }
        }

        // Brings this transform and its parents up to date with their layout values.
        internal void Sync()
        {
            (_parent as RectTransform)?.Sync();
            Pull();
            Place();
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true here; Unity returns false when the
        /// screen point does not reach the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.Sync();
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
    }

    public sealed class Canvas : Behaviour
    {
        private float m_scaleFactor = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        public float scaleFactor
        {
            get
            {
                CanvasScaler s = GetComponent<CanvasScaler>();
                return s != null && s.enabled && rootCanvas == this ? s.Factor : m_scaleFactor;
            }
            set => m_scaleFactor = value;
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    root = c != null ? c : root;
                }
                return root;
            }
        }

        // Layout here is only ever computed on request, so bring every canvas's layout up to date.
        public static void ForceUpdateCanvases()
        {
            foreach (Canvas c in Host.Screen.Canvases())
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(c.transform as RectTransform);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        /// <summary>
        /// Only stored here; in Unity alpha, interactable and blocksRaycasts also apply to the
        /// graphics and input of the group's children.
        /// </summary>
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private Material m_material;
        private Texture m_texture;

        /// <summary>
        /// Only stored here; Unity uses the material and texture to render the element.
        /// </summary>
        public void SetMaterial(Material material, Texture texture)
        {
            m_material = material;
            m_texture = texture;
        }
    }
}
