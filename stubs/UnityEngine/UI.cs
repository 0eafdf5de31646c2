// Stand-in for UnityEngine.UI (graphics, canvas helpers, masks): plain working behaviour written from the mod's callers.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        // A graphic always lives on a RectTransform.
        private void Awake()
        {
            if (!(transform is RectTransform))
            {
                gameObject.AddComponent<RectTransform>();
            }
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Filled = 3 }
        public enum FillMethod { Vertical = 1, Radial360 = 4 }
        public enum OriginVertical { Bottom = 0 }
        public enum Origin360 { Top = 2 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // The canvas scale for this screen: width and height ratios blended in log space.
        internal float Factor
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f)
                {
                    return 1f;
                }
                float w = System.MathF.Log2(Screen.width / referenceResolution.x), h = System.MathF.Log2(Screen.height / referenceResolution.y);
                return System.MathF.Pow(2f, Mathf.Lerp(w, h, matchWidthOrHeight));
            }
        }
    }

    /// <summary>
    /// This raycaster is empty here, so it finds no graphics under the pointer, unlike Unity's.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour
    {
    }

    /// <summary>
    /// This Mask holds only a flag, and neither it nor RectMask2D clips anything. Unity hides
    /// children that fall outside the mask.
    /// </summary>
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour
    {
    }
}
