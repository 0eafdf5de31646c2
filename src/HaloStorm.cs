/*
 * Makes a configured boss fire extra orbs while she is hurt. Build gathers the projectile prefab
 * names of her default weapons into Orbs and logs each attack. Tick runs per monster AI and adds
 * or removes the Halo Storm status effect as her health crosses the threshold. Fired runs after
 * each projectile is set up: it checks the same owner, level and health rules again and spawns
 * spread copies of the orb. The list of boss names is read from config once, on first use, and
 * then reused.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // FallenValkyrie orbs: while below the storm threshold, every orb is fired as several spread copies.
    internal static class HaloStormFx
    {
        /// <summary>
        /// Filled by Build and empty until then, which makes IsOrb fall back to checking for fire
        /// damage.
        /// </summary>
        internal static readonly HashSet<string> Orbs = new HashSet<string>();
        /// <summary>
        /// True only while Fired is creating copies, so if a copy's own setup reaches Fired again
        /// it adds no more copies.
        /// </summary>
        private static bool _adding;
        /// <summary>
        /// Boss prefab names, built once from config by Is on its first call.
        /// </summary>
        private static HashSet<string> _who;

        // orb = a projectile from her weapons, matched by prefab name; when no names were gathered,
        // anything carrying fire damage counts instead.
        internal static bool IsOrb(Projectile proj, float fire)
        {
            if (proj == null) return false;
            if (Orbs.Count > 0) return Orbs.Contains(proj.gameObject.GetPrefabName());
            return fire > 0f;
        }

        internal static void Build(Func<string, GameObject> find, Transform container)
        {
            // Cleared first, so calling Build again rebuilds the set instead of adding to an old
            // one.
            Orbs.Clear();
            foreach (string n in (MonsterAbilities.ValkyrieMonsters?.Value ?? "FallenValkyrie")
                .Split(new[] { ',' }))
            {
                // Names that find can't resolve, and prefabs without a Humanoid, are skipped.
                Humanoid hum = find(n.Trim())?.GetComponent<Humanoid>();
                if (hum?.m_defaultItems == null) continue;
                var log = new List<string>();
                foreach (GameObject w in hum.m_defaultItems)
                {
                    ItemDrop.ItemData.SharedData s = w != null ? w.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (s?.m_attack == null) continue;
                    GameObject p = s.m_attack.m_attackProjectile;
                    HitData.DamageTypes d = s.m_damages;
                    log.Add(w.name + " (" + s.m_attack.m_attackAnimation +
                        (p != null ? ", fires " + p.name + " x" + s.m_attack.m_projectiles : "") +
                        "; blunt " + d.m_blunt.ToString("0") + " slash " + d.m_slash.ToString("0") +
                        " pierce " + d.m_pierce.ToString("0") + " fire " + d.m_fire.ToString("0") +
                        " frost " + d.m_frost.ToString("0") + " lightning " + d.m_lightning.ToString("0") +
                        " poison " + d.m_poison.ToString("0") + " spirit " + d.m_spirit.ToString("0") + ")");
                    // Only attacks with a projectile add a name; melee entries are logged but
                    // never matched.
                    if (p != null) Orbs.Add(p.name);
                }
                Plugin.Log.LogInfo("Halo Storm: " + n.Trim() + " attacks: " + string.Join("; ", log));
            }
        }

        private static bool Is(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string n in (MonsterAbilities.ValkyrieMonsters?.Value ?? "FallenValkyrie")
                    .Split(new[] { ',' }))
                    if (n.Trim().Length > 0) _who.Add(n.Trim());
            }

            // Players never count, and the monster must have at least the configured star level.
            return c != null && !c.IsPlayer() && _who.Contains(c.gameObject.GetPrefabName()) &&
                MonsterControl.Stars(c) >= MonsterAbilities.ValkyrieLevel.Value;
        }

        private static bool Storming(Character c)
        {
            // Example: HaloStormHealth 50 on a boss with 1000 max health storms below 500; values
            // over 100 clamp to full max health, so she storms whenever she is hurt at all.
            return MonsterAbilities.HaloStorm != null && MonsterAbilities.HaloStorm.Value &&
                c != null && !c.IsDead() &&
                c.GetHealth() < c.GetMaxHealth() *
                    Mathf.Clamp01(MonsterAbilities.HaloStormHealth.Value / 100f);
        }

        internal static void Tick(MonsterAI ai)
        {
            Character c = ai.GetComponent<Character>();
            if (!Is(c)) return;
            SEMan sm = c.GetSEMan();
            if (sm == null) return;
            // The effect is only changed when the state flips, so it isn't re-added on every tick.
            bool storm = Storming(c);
            bool has = sm.HaveStatusEffect(SE_ZallaRex_HaloStorm.Hash);
            if (storm && !has) sm.AddStatusEffect(SE_ZallaRex_HaloStorm.Hash, true);
            else if (!storm && has) sm.RemoveStatusEffect(SE_ZallaRex_HaloStorm.Hash, true);
        }

        // Runs after the orb has been set up. Adds spread copies set up for the same owner with the
        // same hit data, so they hit like the original.
        internal static void Fired(Projectile proj, Character owner, Vector3 velocity, float hitNoise,
            HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (_adding || proj == null || hitData == null) return;
            if (!IsOrb(proj, hitData.m_damage.m_fire)) return;
            if (!Is(owner) || !Storming(owner)) return;
            ZNetView zv = proj.GetComponent<ZNetView>();
            // Only the owner of a networked projectile makes copies, so other peers that see the
            // same orb don't add their own.
            if (zv != null && zv.IsValid() && !zv.IsOwner()) return;
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(proj.gameObject.GetPrefabName())
                : null;
            if (prefab == null) return;

            // The original orb counts toward the configured number, so HaloStormTimes 4 adds 3
            // copies and a value of 1 or less adds none.
            int copies = Mathf.Clamp(MonsterAbilities.HaloStormTimes.Value, 1, 10) - 1;
            _adding = true;
            try
            {
                for (int i = 0; i < copies; ++i)
                {
                    // Spreads the copies 14 degrees apart around straight ahead, each jittered by
                    // up to 4 degrees; with 3 copies the base yaws are -14, 0 and 14.
                    float yaw = (i - (copies - 1) / 2f) * 14f + UnityEngine.Random.Range(-4f, 4f);
                    // Pushes any copy within 5 degrees of the original out by 9 degrees, so the
                    // middle copy of an odd count doesn't overlap the orb; for example a yaw of 2
                    // becomes 11.
                    if (Mathf.Abs(yaw) < 5f) yaw += yaw < 0 ? -9f : 9f;
                    // Tilts each copy by up to 5 degrees about the horizontal axis across the
                    // flight path, then turns it by the yaw.
                    Vector3 dir = Quaternion.AngleAxis(yaw, Vector3.up) *
                        Quaternion.AngleAxis(UnityEngine.Random.Range(-5f, 5f),
                            Vector3.Cross(velocity, Vector3.up).normalized) * velocity;
                    GameObject go = UnityEngine.Object.Instantiate(prefab, proj.transform.position,
                        Quaternion.LookRotation(dir));
                    // Each copy gets its own clone of the hit data, so a hit from one copy doesn't
                    // change the others.
                    go.GetComponent<Projectile>()?.Setup(owner, dir, hitNoise, hitData.Clone(), item, ammo);
                }
            }
            catch (Exception e)
            {
                // An error stops the remaining copies for this shot and is logged only when debug
                // logging is on.
                if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Halo Storm: " + e.Message);
            }
            finally
            {
                // Cleared even after an error, so later shots can add copies again.
                _adding = false;
            }
        }
    }

    public class SE_ZallaRex_HaloStorm : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_HaloStorm";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void Setup(Character character)
        {
            // A ttl of 0 keeps the effect until Tick removes it.
            m_ttl = 0f;
            // Shows the total orb count including the original, and defaults to 4 before the
            // config is bound.
            m_tooltip = "Halo Storm: each orb becomes " +
                Mathf.Clamp(MonsterAbilities.HaloStormTimes?.Value ?? 4, 1, 10);
            base.Setup(character);
        }
    }
}
