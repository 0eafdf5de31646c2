using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // -----------------------------------------------------------------
    // Staff bolts fired by the local player burn out once they have
    // flown the configured staff range from where they were launched.
    // -----------------------------------------------------------------
    internal sealed class ProjectileRange : MonoBehaviour
    {
        private Projectile _pr;
        private Vector3 _from;
        private float _max;

        internal static void Limit(Projectile pr, float max)
        {
            // One limiter per projectile; a non-positive max means no limit is added.
            if (pr == null || max <= 0f || pr.GetComponent<ProjectileRange>() != null) return;
            var pl = pr.gameObject.AddComponent<ProjectileRange>();
            pl._pr = pr; pl._from = pr.transform.position; pl._max = max;
        }

        private void FixedUpdate()
        {
            if (_pr == null) { Destroy(this); return; }
            // Straight-line distance from the launch point, not the path flown; comparing squares
            // avoids a square root.
            if ((transform.position - _from).sqrMagnitude < _max * _max) return;
            _pr.m_ttl = 0f; // burns out through the game's own exit
            Destroy(this);
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ProjectileRangePatch
    {
        /// <summary>
        /// Harmony binds __0 and __4 by position to Setup's first and fifth arguments.
        /// </summary>
        static void Postfix(Projectile __instance, Character __0, ItemDrop.ItemData __4)
        {
            try
            {
            float max = Balance.StaffRange?.Value ?? 0f;
            // Only bolts fired by the local player are limited.
            if (max <= 0f || __0 == null || __0 != Player.m_localPlayer) return;
            if (__4?.m_shared == null || !MagicSchools.IsMagic(__4.m_shared.m_skillType)) return;
            if (__instance.GetComponent<ZallaRex.Mage.SpellProjectile>() != null) return; // spells keep their own range
            ProjectileRange.Limit(__instance, max);
            }
            catch { }
        }
    }
}
