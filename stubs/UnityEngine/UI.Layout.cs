// Stand-in for UnityEngine.UI (layout): plain working behaviour written from the mod's callers.
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperCenter = 1, LowerRight = 8 }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }

        internal abstract int MainAxis { get; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 0;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 1;
    }

    /// <summary>
    /// Nothing arranges a grid here: the rebuild looks only for horizontal or vertical groups, so
    /// its children keep their rects, whereas Unity places them in cells.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    // Widths first, then heights (text heights depend on the widths): sizes are measured bottom-up and set top-down.
    public class LayoutRebuilder
    {
        /// <summary>
        /// Only ContentSizeFitter, horizontal and vertical layout groups, enabled LayoutElement
        /// heights and TMP_Text sizes drive this rebuild; Unity's also takes layout sizes from
        /// other layout elements such as Image.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot != null)
            {
                Apply(layoutRoot, 0);
                Apply(layoutRoot, 1);
            }
        }

        private static T Live<T>(Component c) where T : Behaviour
        {
            T b = c.GetComponent<T>();
            return b != null && b.enabled ? b : null;
        }

        private static bool Laid(Transform t)
        {
            LayoutElement e = Live<LayoutElement>(t);
            return t.gameObject.activeSelf && t is RectTransform && (e == null || !e.ignoreLayout);
        }

        private static float Padding(LayoutGroup g, int a) => a == 0 ? g.padding.left + g.padding.right : g.padding.top + g.padding.bottom;

        private static float Preferred(RectTransform rt, int a)
        {
            LayoutElement e = Live<LayoutElement>(rt);
            if (a == 1 && e != null && (e.preferredHeight >= 0f || e.minHeight >= 0f))
            {
                return Mathf.Max(e.preferredHeight, e.minHeight);
            }
            HorizontalOrVerticalLayoutGroup g = Live<HorizontalOrVerticalLayoutGroup>(rt);
            if (g != null)
            {
                float sum = Padding(g, a), max = 0f;
                int n = 0;
                foreach (Transform c in rt)
                {
                    if (Laid(c))
                    {
                        float s = Child(g, (RectTransform)c, a);
                        sum += s + (n++ > 0 && a == g.MainAxis ? g.spacing : 0f);
                        max = Mathf.Max(max, s);
                    }
                }
                return a == g.MainAxis ? sum : Padding(g, a) + max;
            }
            TMP_Text t = Live<TMP_Text>(rt);
            return t != null ? t.Measure(t.text, a == 0 ? 0f : rt.rect.width)[a] : 0f;
        }

        private static float Child(HorizontalOrVerticalLayoutGroup g, RectTransform c, int a)
        {
            return (a == 0 ? g.childControlWidth : g.childControlHeight) ? Preferred(c, a) : c.rect.size[a];
        }

        private static void Apply(RectTransform rt, int a)
        {
            ContentSizeFitter f = Live<ContentSizeFitter>(rt);
            if (f != null && (a == 0 ? f.horizontalFit : f.verticalFit) == ContentSizeFitter.FitMode.PreferredSize)
            {
                rt.SetSizeWithCurrentAnchors((RectTransform.Axis)a, Preferred(rt, a));
            }
            HorizontalOrVerticalLayoutGroup g = Live<HorizontalOrVerticalLayoutGroup>(rt);
            if (g != null)
            {
                Arrange(g, rt, a);
            }
            foreach (Transform c in rt)
            {
                if (c is RectTransform r && c.gameObject.activeSelf)
                {
                    Apply(r, a);
                }
            }
        }

        private static void Arrange(HorizontalOrVerticalLayoutGroup g, RectTransform rt, int a)
        {
            System.Collections.Generic.List<RectTransform> kids = new System.Collections.Generic.List<RectTransform>();
            foreach (Transform c in rt)
            {
                if (Laid(c))
                {
                    kids.Add((RectTransform)c);
                }
            }
            if (g.reverseArrangement)
            {
                kids.Reverse();
            }
            bool control = a == 0 ? g.childControlWidth : g.childControlHeight;
            bool expand = a == 0 ? g.childForceExpandWidth : g.childForceExpandHeight;
            float room = rt.rect.size[a] - Padding(g, a);
            float start = a == 0 ? g.padding.left : g.padding.top;
            float align = (a == 0 ? (int)g.childAlignment % 3 : (int)g.childAlignment / 3) * 0.5f;
            float used = 0f;
            foreach (RectTransform c in kids)
            {
                used += Child(g, c, a);
            }
            used += g.spacing * Mathf.Max(0, kids.Count - 1);
            float extra = a == g.MainAxis && control && expand && kids.Count > 0 ? Mathf.Max(0f, room - used) / kids.Count : 0f;
            float pos = start + (a == g.MainAxis ? Mathf.Max(0f, room - used - extra * kids.Count) * align : 0f);
            foreach (RectTransform c in kids)
            {
                float size = Child(g, c, a) + extra;
                float at = pos;
                if (a != g.MainAxis)
                {
                    size = control && expand ? room : control ? Mathf.Min(size, room) : size;
                    at = start + (room - size) * align;
                }
                Vector2 anchor = c.anchorMin, pivot = c.pivot, sizeDelta = c.sizeDelta, place = c.anchoredPosition;
                anchor[a] = a == 0 ? 0f : 1f;
                sizeDelta[a] = size;
                place[a] = a == 0 ? at + size * pivot.x : -(at + size * (1f - pivot.y));
                c.anchorMin = anchor;
                anchor = c.anchorMax;
                anchor[a] = a == 0 ? 0f : 1f;
                c.anchorMax = anchor;
                c.sizeDelta = sizeDelta;
                c.anchoredPosition = place;
                if (a == g.MainAxis)
                {
                    pos += size + g.spacing;
                }
            }
        }
    }
}
