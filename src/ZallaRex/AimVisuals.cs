using UnityEngine;
using ZallaRex.Paladin;

namespace ZallaRex
{
    // Shared aim-time range feedback for the gesture-aimed abilities: one static
    // circle for the ability's range, built on the workbench's CircleProjector, and
    // a glow decal marking the ground under the cursor, built from the Pal visuals'
    // glow material and quad builder.
    internal static class AimVisuals
    {
        // Static range circle at `pos`.
        internal static GameObject RangeCircle(Vector3 pos, float range)
        {
            try
            {
                // Looked up on every call, not cached. Without a scene or a workbench projector
                // the result is null.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                var src = prefab != null ? prefab.GetComponentInChildren<CircleProjector>(true) : null;
                if (src == null) return null;
                // Not parented to anything, so the circle stays where it was placed.
                var go = new GameObject("ZallaRex_AimRange") { transform = { position = pos } };
                var proj = go.AddComponent<CircleProjector>();
                proj.m_prefab = src.m_prefab;
                proj.m_mask = src.m_mask;
                proj.m_speed = src.m_speed;
                proj.m_turns = src.m_turns;
                // The start and slice-line settings are copied too.
                proj.m_start = src.m_start;
                proj.m_sliceLines = src.m_sliceLines;
                proj.m_radius = range;
                // About 2.5 segments per metre, clamped to 40..160. A range of 30 gives 75.
                proj.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(range * 2.5f), 40, 160);
                return go;
            }
            catch (System.Exception ex)
            {
                // Any failure is logged and returns null, so callers must cope with having no
                // circle.
                Plugin.Log.LogWarning("Aim circle: " + ex.Message);
                return null;
            }
        }

        // Cursor marker: a ring decal in `color`, one size for every aimed spell.
        internal static GameObject Marker(Color color, out Material mat, float size = 2.2f)
        {
            mat = PalVisuals.GlowMaterial("pal_ring.png", color);
            var marker = PalVisuals.Quad("ZallaRex_AimMarker", mat, null);
            marker.transform.localScale = Vector3.one * size;
            return marker;
        }

        // Lay the quad on the ground at `point`, lifted slightly along the normal
        // (straight up on steep slopes) and spinning slowly.
        internal static void Place(GameObject marker, Vector3 point, Vector3 normal)
        {
            // A normal more than 60° from up is replaced by straight up.
            if (Vector3.Angle(normal, Vector3.up) > 60f) normal = Vector3.up;
            // The 0.08 lift keeps the decal just above the surface.
            marker.transform.position = point + normal * 0.08f;
            // The quad faces against the normal and spins 90° per second about its own axis.
            marker.transform.rotation = Quaternion.LookRotation(-normal)
                * Quaternion.Euler(0f, 0f, Time.time * 90f);
        }
    }
}
