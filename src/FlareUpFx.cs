/*
 * Gives listed monsters a fiery burst when they die. Build runs first: for each prefab name in the
 * config list, it finds the prefab and records the largest total damage among its default items,
 * or 50 when none has any. The OnDeath patch then calls Died. On the object's owner, Died looks up
 * the dead monster's burst damage, plays a fire impact and sends a visual package, and then deals
 * scaled fire damage with knockback to living players within the radius.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // MonsterAbilities' flare-up: named monsters burst into fire as they die and hurt whoever is close when
    // it happens. The burst's damage is the strongest of the monster's default items, 50 if none has any.
    internal static class FlareUpFx
    {
        /// <summary>
        /// Keyed by prefab name and filled only by Build. If a name is missing from it, Died
        /// returns early, so nothing happens until Build has run.
        /// </summary>
        private static readonly Dictionary<string, float> _burstDamage = new Dictionary<string, float>();

        internal static void Build(System.Func<string, GameObject> find, Transform container)
        {
            // A missing config entry falls back to "Surtling". A blank list entry is skipped at
            // the guard below.
            foreach (string p in (MonsterAbilities.FlareUpMonsters?.Value ?? "Surtling").Split(','))
            {
                string name = p.Trim();
                // When the name is blank, the prefab is not found, or it has no Humanoid, h is
                // null and the item loop runs over an empty array.
                Humanoid h = name.Length > 0 ? find(name)?.GetComponent<Humanoid>() : null;
                float dmg = 0f;
                foreach (GameObject it in h?.m_defaultItems ?? new GameObject[0])
                {
                    ItemDrop.ItemData.SharedData s = it != null ? it.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (s == null) { continue; }
                    dmg = Mathf.Max(dmg, s.m_damages.GetTotalDamage());
                }
                // A name whose prefab was not found still gets an entry of 50. If a name appears
                // twice, the later entry overwrites the earlier one. Example: default items
                // dealing 12 and 30 give 30.
                if (name.Length > 0) { _burstDamage[name] = dmg > 0f ? dmg : 50f; }
            }
        }

        // Character.OnDeath prefix (owner only).
        internal static void Died(Character c)
        {
            if (c == null || c.IsPlayer() || MonsterAbilities.FlareUp == null || !MonsterAbilities.FlareUp.Value) { return; }
            if (!_burstDamage.TryGetValue(Utils.GetPrefabName(c.gameObject), out float dmg)) { return; }
            var zv = c.GetComponent<ZNetView>();
            // Only the network owner goes on, so one machine deals the burst damage rather than
            // every client that sees the death.
            if (zv == null || !zv.IsValid() || !zv.IsOwner()) { return; }
            if (MonsterControl.Stars(c) < MonsterAbilities.FlareUpLevel.Value) { return; }

            Vector3 at = c.GetCenterPoint();
            float radius = Mathf.Max(0.5f, MonsterAbilities.FlareUpRadius.Value);
            // Each visual is in its own try, so a failing effect cannot stop the damage step
            // below.
            try { ZallaRex.Mage.MageFx.Impact("StaffFireball", at, 1.6f, false); } catch { }
            try
            {
                var zp = new ZPackage();
                zp.Write(15);
                zp.Write(at);
                zp.Write(radius / 3f);
                zp.Write(new Vector3(1f, 0.45f, 0.10f));
                PalVisuals.SendPackage(zp);
            }
            catch { }

            // Example: a stored 30, a multiplier of 1.5 and a config of 40% give 30 × 1.5 × 40 /
            // 100 = 18 fire. A negative percentage is floored to 0, and the method then returns at
            // the next line.
            float hit = dmg * MonsterControl.DamageMult(c, dmg) * Mathf.Max(0f, MonsterAbilities.FlareUpPct.Value) / 100f;
            if (hit <= 0f) { return; }
            var hits = new List<Player>();
            Player.GetPlayersInRange(at, radius, hits);
            foreach (Player p in hits)
            {
                if (p == null || p.IsDead()) { continue; }
                var h = new HitData();
                h.m_damage.m_fire = hit;
                h.m_point = p.GetCenterPoint();
                h.m_dir = (p.transform.position - at).normalized;
                h.m_pushForce = 15f;
                h.SetAttacker(c);
                p.Damage(h);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class FlareUpPatch
    {
        /// <summary>
        /// Each handler has its own try, so an exception in one still lets the others run. As a
        /// prefix, they run before OnDeath itself.
        /// </summary>
        static void Prefix(Character __instance)
        {
            try { FlareUpFx.Died(__instance); } catch { }
            try { DvergrFx.Died(__instance); } catch { }
            try { AshPopFx.Died(__instance); } catch { }
        }
    }
}
