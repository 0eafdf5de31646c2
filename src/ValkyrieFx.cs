/*
 * Gives listed monsters at the required star level two one-time shields, and a burning patch where
 * their fire orbs land. Tick runs twice a second per AI and reads health. It grants each shield
 * once when health falls below that shield's threshold. The used flags are kept on the ZDO and
 * cleared when health returns to full. OrbLanded receives a projectile and its impact point and
 * reads the projectile's private damage and owner fields. On the owning peer it draws a ring and
 * announces a pool through ElderPoolFx, unless a recent pool is close by.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    internal static class ValkyrieFx
    {
        /// <summary>
        /// ZDO flags marking whether each shield has been given since the monster was last at full
        /// health.
        /// </summary>
        private static readonly int ZdoValor = "ZallaRex_ValorUsed".GetStableHashCode();
        private static readonly int ZdoLast = "ZallaRex_LastLightUsed".GetStableHashCode();
        private static readonly ConditionalWeakTable<MonsterAI, float[]> _next =
            new ConditionalWeakTable<MonsterAI, float[]>();
        /// <summary>
        /// Status effect hashes for the two shields; a zero value turns that shield off.
        /// </summary>
        internal static int Hash, LastHash;
        private static HashSet<string> _who;

        /// <summary>
        /// Binds Projectile's private fields, returning null when a field cannot be bound, which
        /// disables OrbLanded.
        /// </summary>
        private static AccessTools.FieldRef<Projectile, HitData.DamageTypes> DamageRef()
        { try { return AccessTools.FieldRefAccess<Projectile, HitData.DamageTypes>("m_damage"); } catch { return null; } }
        private static AccessTools.FieldRef<Projectile, Character> OwnerRef()
        { try { return AccessTools.FieldRefAccess<Projectile, Character>("m_owner"); } catch { return null; } }

        private static bool Is(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string n in (MonsterAbilities.ValkyrieMonsters?.Value ?? "FallenValkyrie").Split(','))
                    if (n.Trim().Length > 0) _who.Add(n.Trim());
            }
            // Not cached, so the prefab and star level are checked on every call.
            return c != null && !c.IsPlayer() && _who.Contains(Utils.GetPrefabName(c.gameObject))
                && MonsterControl.Stars(c) >= MonsterAbilities.ValkyrieLevel.Value;
        }

        private static void Ring(Vector3 at, float size)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(15);
                pkg.Write(at + Vector3.up * 0.15f);
                pkg.Write(size);
                pkg.Write(new Vector3(1f, 0.3f, 0.75f));
                ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
            }
            catch { }
        }

        internal static void Tick(MonsterAI ai)
        {
            // Only the existence of the CorruptedValor entry is checked here; each shield is
            // switched by its own setting below.
            if (MonsterAbilities.CorruptedValor == null) return;
            float[] next = _next.GetValue(ai, _ => new float[1]);
            if (Time.time < next[0]) return;
            // Throttle: one check every 0.5 seconds per AI.
            next[0] = Time.time + 0.5f;

            Character c = ai.GetComponent<Character>();
            if (!Is(c) || c.IsDead() || c.IsTamed()) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return;

            float hp = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
            // Back to full health: both shields may be given again.
            if (hp >= 0.99f) { zdo.Set(ZdoValor, false); zdo.Set(ZdoLast, false); return; }

            if (Hash != 0 && MonsterAbilities.CorruptedValor.Value)
                Once(c, zdo, ZdoValor, Hash, hp, MonsterAbilities.ValorHealth.Value,
                     MonsterAbilities.ValorPct.Value, new Vector3(1f, 0.3f, 0.75f));
            if (LastHash != 0 && MonsterAbilities.LastLight.Value)
                Once(c, zdo, ZdoLast, LastHash, hp, MonsterAbilities.LastLightHealth.Value,
                     MonsterAbilities.LastLightPct.Value, new Vector3(1f, 0.85f, 0.5f));
        }

        private static void Once(Character c, ZDO zdo, int flag, int shield, float hp,
            float below, float shieldPct, Vector3 colour)
        {
            // Skips a shield already given, or health still at or above its threshold. With
            // ValorHealth at 50, a monster at 0.49 gets the shield and one at 0.5 does not.
            if (zdo.GetBool(flag) || hp >= Mathf.Clamp01(below / 100f)) return;
            // The flag is set before the size is checked, so a zero-size shield still uses up the
            // chance.
            zdo.Set(flag, true);
            // With 2000 max health and shieldPct at 20, the shield is 400.
            float guard = c.GetMaxHealth() * Mathf.Max(0f, shieldPct) / 100f;
            if (guard <= 0f) return;
            SkillEffects.Shield(c, shield, guard, 600f);
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(15);                                    // PalVisuals "Ring"
                pkg.Write(c.GetCenterPoint() + Vector3.up * 0.15f);
                pkg.Write(2f);
                pkg.Write(colour);
                ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
            }
            catch { }
        }

        /// <summary>
        /// Bound once when the class loads.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, HitData.DamageTypes> ProjDamage = DamageRef();
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjOwner = OwnerRef();
        /// <summary>
        /// Points and times of recently raised pools, shared by all monsters on this peer.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> _recentPools =
            new List<KeyValuePair<Vector3, float>>();

        internal static void OrbLanded(Projectile proj, Vector3 point)
        {
            if (proj == null || MonsterAbilities.ShatteredHalo == null || !MonsterAbilities.ShatteredHalo.Value
                || ProjDamage == null || ProjOwner == null) return;
            Character owner = ProjOwner(proj);
            if (!Is(owner)) return;
            HitData.DamageTypes d = ProjDamage(proj);
            // HaloStormFx.IsOrb decides from the projectile and its fire damage whether this is an
            // orb.
            if (!HaloStormFx.IsOrb(proj, d.m_fire)) return;
            ZNetView nv = proj.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner()) return;     // host decides, once

            float radius = Mathf.Max(0.3f, MonsterAbilities.HaloRadius.Value);
            float secs = Mathf.Max(0.5f, MonsterAbilities.HaloTime.Value);
            // The ring is drawn even when the pool is skipped below.
            Ring(point, radius / 2f);

            // No new pool where one raised recently is still burning.
            float now = Time.time;
            // Entries older than the pool duration are dropped. With radius 4, a landing within
            // 3.2 m of a remaining entry is skipped.
            _recentPools.RemoveAll(k => now - k.Value > secs);
            foreach (KeyValuePair<Vector3, float> k in _recentPools)
                if (Vector3.Distance(k.Key, point) < radius * 0.8f) return;
            _recentPools.Add(new KeyValuePair<Vector3, float>(point, now));

            // The pool gets a share of the orb's total damage: a total of 80 at HaloPct 25 gives
            // 20.
            float dmg = d.GetTotalDamage() * Mathf.Max(0f, MonsterAbilities.HaloPct.Value) / 100f;
            ElderPoolFx.Announce(point, radius, secs, dmg, owner.GetZDOID(), 7);
        }

    }
}
