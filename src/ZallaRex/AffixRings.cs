using UnityEngine;

namespace ZallaRex
{
    // World-space rings that telegraph the aura ranges of the zone-wide elite affixes.
    // Rides the game's own CircleProjector (the red ground boundary on buildings) so it
    // matches the existing visual language.
    //
    // Built lazily: the workbench prefab only loads once ZNetScene is up.
    internal static class AffixRings
    {
        /// <summary>
        /// The workbench's projector, cached as the source of the ring's prefab, mask, speed and
        /// turns.
        /// </summary>
        private static CircleProjector _template;

        internal static readonly Color CommanderColor = new Color(1f, 0.6f, 0.15f, 0.9f);
        internal static readonly Color LeechColor = new Color(0.65f, 0.25f, 0.85f, 0.9f);

        // Keep `ring` matching the desired state: create, recolour/resize, or remove.
        // The CircleProjector draws in an unlit colour, so the tint is forced onto its
        // materials after the projector has built itself.
        internal static void Keep(ref GameObject ring, ref float radius,
            bool want, Character c, float r, Color color, string name)
        {
            // Clearing the ref as well means the next call that wants a ring builds it again.
            if (!want || c == null || c.IsDead())
            {
                if (ring != null) Object.Destroy(ring);
                ring = null;
                return;
            }
            // A different radius rebuilds the ring instead of resizing it.
            if (ring != null && Mathf.Approximately(radius, r)) return;
            if (ring != null) Object.Destroy(ring);
            ring = Make(c, r, color, name);
            // If Make returned null, ring stays null and the next call tries again.
            radius = r;
        }

        private static GameObject Make(Character c, float r, Color color, string name)
        {
            if (_template == null && ZNetScene.instance != null)
            {
                var prefab = ZNetScene.instance.GetPrefab("piece_workbench");
                _template = prefab != null ? prefab.GetComponentInChildren<CircleProjector>(true) : null;
            }
            // No ring is made and null is returned until the scene and the workbench projector
            // exist.
            if (_template == null) return null;

            var go = new GameObject(name);
            go.transform.SetParent(c.transform, false);
            // A scaled parent squashes the circle into an ellipse; undo it.
            var s = c.transform.lossyScale;
            // An axis with zero scale keeps 1 to avoid dividing by zero. A parent scale of 2 gives
            // 0.5.
            go.transform.localScale = new Vector3(s.x != 0f ? 1f / s.x : 1f,
                s.y != 0f ? 1f / s.y : 1f, s.z != 0f ? 1f / s.z : 1f);

            var p = go.AddComponent<CircleProjector>();
            p.m_prefab = _template.m_prefab;
            p.m_mask = _template.m_mask;
            p.m_speed = _template.m_speed;
            p.m_turns = _template.m_turns;
            p.m_radius = r;
            // About 5 segments per metre, clamped to 24..160. A radius of 10 gives 50 segments.
            p.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(r * 5f), 24, 160);

            go.AddComponent<RingTint>().Color = color;
            return go;
        }

        // Forces the tint onto the projected quads: retints every renderer's materials
        // whenever the number of renderers under the ring changes.
        private sealed class RingTint : MonoBehaviour
        {
            public Color Color;
            /// <summary>
            /// Starts at -1 so the first Update always tints.
            /// </summary>
            private int _done = -1;

            private void Update()
            {
                var rs = GetComponentsInChildren<Renderer>();
                // Checked every frame, but the tint pass only runs when the count differs from the
                // last one tinted.
                if (rs.Length == _done) return;
                _done = rs.Length;
                foreach (var r in rs)
                    foreach (var m in r.materials)
                    {
                        // Renderer.materials hands back per-renderer instances, so other
                        // projectors' shared materials keep their colour.
                        if (m.HasProperty("_Color")) m.color = Color;
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color);
                    }
            }
        }
    }
}
