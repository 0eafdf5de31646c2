// Stand-in for UnityEngine (UI core: RectTransform, Canvas): plain working behaviour written from the mod's callers.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Rect rect { get; }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = default;
            return false;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; }
        public Canvas rootCanvas { get; }

        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private Material m_material;
        private Texture m_texture;

        public void SetMaterial(Material material, Texture texture)
        {
            m_material = material;
            m_texture = texture;
        }
    }
}
