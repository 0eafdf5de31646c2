/*
 * When a non-player fires a projectile, Fired checks two per-owner cooldowns and may turn the shot
 * into a tornado shot, or failing that, a singularity shot. The chosen projectile gets a marker
 * component plus a glow, which is added locally or sent by routed RPC with the projectile's ZDO
 * id. Landed checks for either marker on the same projectile, removes it, and announces an area
 * through ElderPoolFx.Announce. That announcement carries a share of the projectile's damage, as
 * kind 5 for the tornado and kind 9 for the singularity. ShowTornado and SingularityShotFx.Show
 * draw those areas. Pull drags the local player toward a centre each time it is called.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    internal static class TornadoShotFx
    {
        internal const string GlowRpc = "ZallaRex_TornadoShotGlow";

        /// <summary>
        /// Empty component used only as a tag; it exists only on the client that added it, which is
        /// the one that fired or owns the projectile.
        /// </summary>
        internal sealed class Mark : MonoBehaviour { }

        private static HashSet<string> _who;
        /// <summary>
        /// Slot 0 is the next tornado time and slot 1 the next singularity time for each owner.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, float[]> _next = new ConditionalWeakTable<Character, float[]>();
        /// <summary>
        /// Private projectile fields read by reflection; if a lookup fails the ref is null and
        /// Landed uses zero damage and no owner.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, HitData.DamageTypes> ProjDamage = DamageRef();
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjOwner = OwnerRef();

        private static AccessTools.FieldRef<Projectile, HitData.DamageTypes> DamageRef()
        { try { return AccessTools.FieldRefAccess<Projectile, HitData.DamageTypes>("m_damage"); } catch { return null; } }
        private static AccessTools.FieldRef<Projectile, Character> OwnerRef()
        { try { return AccessTools.FieldRefAccess<Projectile, Character>("m_owner"); } catch { return null; } }

        internal static void Fired(Projectile proj, Character owner)
        {
            if (proj == null || owner == null || owner.IsPlayer() || MonsterAbilities.TornadoShot == null) return;

            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string m in (MonsterAbilities.TornadoShotMonsters?.Value ?? "Charred_Archer").Split(','))
                    if (m.Trim().Length > 0) _who.Add(m.Trim());
            }

            ZNetView nv = proj.GetComponent<ZNetView>();
            // Goes on when the projectile has no valid network view or this client owns it, so one
            // tag is set per shot.
            if (nv != null && nv.IsValid() && !nv.IsOwner()) return;

            // The first shots are staggered: a tornado is possible 3–8 s after an owner is first
            // seen and a singularity 8–14 s after.
            float[] next = _next.GetValue(owner, (Character k) => new float[] { Time.time + UnityEngine.Random.Range(3f, 8f), Time.time + UnityEngine.Random.Range(8f, 14f) });
            string name = Utils.GetPrefabName(owner.gameObject);

            bool tornado = MonsterAbilities.TornadoShot.Value && _who.Contains(name) &&
                MonsterControl.Stars(owner) >= MonsterAbilities.TornadoShotLevel.Value && Time.time >= next[0];

            if (!tornado)
            {
                // A singularity is tried only when a tornado was not chosen, so one arrow never
                // carries both.
                if (SingularityShotFx.Ready(owner, name, next)) SingularityShotFx.Mark(proj, nv);
                return;
            }
            // The cooldown is floored at 1 s.
            next[0] = Time.time + Mathf.Max(1f, MonsterAbilities.TornadoShotCooldown.Value);
            proj.gameObject.AddComponent<Mark>();

            if (nv != null && nv.IsValid())
            {
                ElderPoolFx.Register();
                // Target 0 sends the RPC to every peer, so each one that has the projectile adds
                // the glow.
                ZRoutedRpc.instance?.InvokeRoutedRPC(0, GlowRpc, nv.GetZDO().m_uid);
            }
            else AddGlow(proj.gameObject);
        }

        internal static void Landed(Projectile proj, Vector3 point)
        {
            // The singularity check runs before and apart from the tornado marker, so both kinds
            // land through this one entry point.
            SingularityShotFx.Landed(proj, point);
            Mark mark = proj != null ? proj.GetComponent<Mark>() : null;
            if (mark == null) return;
            UnityEngine.Object.Destroy(mark);

            // For example a projectile with 60 total damage and TornadoShotPct 25 leaves a tornado
            // of 15.
            float dmg = (ProjDamage != null ? ProjDamage(proj).GetTotalDamage() : 0f) * Mathf.Max(0f, MonsterAbilities.TornadoShotPct.Value) / 100f;
            Character owner = ProjOwner != null ? ProjOwner(proj) : null;
            // The radius is floored at 0.3 m and the duration at 0.5 s; with no owner, ZDOID.None
            // is sent.
            ElderPoolFx.Announce(point, Mathf.Max(0.3f, MonsterAbilities.TornadoShotRadius.Value),
                Mathf.Max(0.5f, MonsterAbilities.TornadoShotTime.Value), dmg,
                owner != null ? owner.GetZDOID() : ZDOID.None, 5);
        }

        internal static void Glow(ZDOID id)
        {
            Plugin.Instance.StartCoroutine(GlowWhenThere(id));
        }

        /// <summary>
        /// Waits for the projectile to appear on this client, polling 20 times at 0.05 s (about 1
        /// s), then gives up silently.
        /// </summary>
        private static IEnumerator GlowWhenThere(ZDOID id)
        {
            for (int i = 0; i < 20; i++)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (go != null) { AddGlow(go); yield break; }
                yield return new WaitForSeconds(0.05f);
            }
        }

        private static void AddGlow(GameObject arrow)
        {
            // The child-name check stops repeated RPCs or calls from stacking a second glow.
            if (arrow == null || arrow.transform.Find("ZallaRex_RedGlow") != null) return;
            GameObject g = new GameObject("ZallaRex_RedGlow");
            g.transform.SetParent(arrow.transform, false);
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.12f, 0.05f);
            l.range = 5f;
            l.intensity = 4f;
            TrailRenderer tr = g.AddComponent<TrailRenderer>();
            tr.time = 0.35f;
            tr.startWidth = 0.22f;
            tr.endWidth = 0f;
            tr.minVertexDistance = 0.05f;
            Shader sh = Shader.Find("Sprites/Default");
            // If the shader is not found, the trail keeps its default material.
            if (sh != null) tr.material = new Material(sh);
            tr.startColor = new Color(1f, 0.15f, 0.05f, 1f);
            tr.endColor = new Color(1f, 0.4f, 0.1f, 0f);
        }

        internal static void ShowTornado(Vector3 at, float radius, float seconds)
        {
            // Writes the tornado settings in a fixed order that ShowVisual reads back; SetPos(0)
            // rewinds the package so reading starts at the beginning.
            ZPackage pkg = new ZPackage();
            pkg.Write(at);
            pkg.Write(radius);
            pkg.Write(seconds);
            pkg.Write(1f);
            pkg.Write(4);
            pkg.Write(0.35f);
            pkg.Write(720f);
            pkg.Write(7f);
            pkg.Write(0.4f);
            pkg.Write("fire");
            pkg.Write("sfx_fire_loop");
            pkg.Write("");
            pkg.Write(0.6f);
            pkg.Write(1f);
            pkg.SetPos(0);
            ZallaRex.Mage.FireTornadoController.ShowVisual(pkg);
        }
    }

    internal static class SingularityShotFx
    {
        private static HashSet<string> _who;

        /// <summary>
        /// Returns true at most once per cooldown and uses up that cooldown when it does; a null or
        /// short array always gives false.
        /// </summary>
        internal static bool Ready(Character owner, string name, float[] next)
        {
            if (MonsterAbilities.SingularityShot == null || !MonsterAbilities.SingularityShot.Value || next == null || next.Length < 2) return false;
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string m in (MonsterAbilities.SingularityShotMonsters?.Value ?? "Charred_Archer").Split(','))
                    if (m.Trim().Length > 0) _who.Add(m.Trim());
            }
            // For example with SingularityShotCooldown 10, a ready shot at 30 s sets the next one
            // to 40 s.
            if (!_who.Contains(name) || MonsterControl.Stars(owner) < MonsterAbilities.SingularityShotLevel.Value || Time.time < next[1]) return false;
            next[1] = Time.time + Mathf.Max(1f, MonsterAbilities.SingularityShotCooldown.Value);
            return true;
        }

        internal sealed class SingMark : MonoBehaviour { }

        internal const string GlowRpc = "ZallaRex_SingularityShotGlow";

        private static readonly AccessTools.FieldRef<Projectile, HitData.DamageTypes> ProjDamage = DamageRef();
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjOwner = OwnerRef();

        private static AccessTools.FieldRef<Projectile, HitData.DamageTypes> DamageRef()
        { try { return AccessTools.FieldRefAccess<Projectile, HitData.DamageTypes>("m_damage"); } catch { return null; } }
        private static AccessTools.FieldRef<Projectile, Character> OwnerRef()
        { try { return AccessTools.FieldRefAccess<Projectile, Character>("m_owner"); } catch { return null; } }

        internal static void Mark(Projectile proj, ZNetView nv)
        {
            // Same tagging and glow routing as the tornado shot, with its own marker type and RPC
            // name.
            proj.gameObject.AddComponent<SingMark>();
            if (nv != null && nv.IsValid())
            {
                ElderPoolFx.Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(0, GlowRpc, nv.GetZDO().m_uid);
            }
            else AddGlow(proj.gameObject);
        }

        internal static void Landed(Projectile proj, Vector3 point)
        {
            SingMark mark = proj != null ? proj.GetComponent<SingMark>() : null;
            if (mark == null) return;
            UnityEngine.Object.Destroy(mark);
            // The damage share works as in the tornado shot; the radius is floored at 1 m and the
            // duration at 0.5 s.
            float dmg = (ProjDamage != null ? ProjDamage(proj).GetTotalDamage() : 0f) * Mathf.Max(0f, MonsterAbilities.SingularityShotPct.Value) / 100f;
            Character owner = ProjOwner != null ? ProjOwner(proj) : null;
            ElderPoolFx.Announce(point, Mathf.Max(1f, MonsterAbilities.SingularityShotRadius.Value),
                Mathf.Max(0.5f, MonsterAbilities.SingularityShotTime.Value), dmg,
                owner != null ? owner.GetZDOID() : ZDOID.None, 9);
        }

        internal static void Glow(ZDOID id)
        {
            Plugin.Instance.StartCoroutine(GlowWhenThere(id));
        }

        private static System.Collections.IEnumerator GlowWhenThere(ZDOID id)
        {
            for (int i = 0; i < 20; i++)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (go != null) { AddGlow(go); yield break; }
                yield return new WaitForSeconds(0.05f);
            }
        }

        private static void AddGlow(GameObject arrow)
        {
            // Uses its own child name so a singularity glow and a tornado glow cannot block each
            // other.
            if (arrow == null || arrow.transform.Find("ZallaRex_VoidGlow") != null) return;
            GameObject g = new GameObject("ZallaRex_VoidGlow");
            g.transform.SetParent(arrow.transform, false);
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.55f, 0.2f, 1f);
            l.range = 4f;
            l.intensity = 2.5f;
            TrailRenderer tr = g.AddComponent<TrailRenderer>();
            tr.time = 0.4f;
            tr.startWidth = 0.26f;
            tr.endWidth = 0f;
            tr.minVertexDistance = 0.05f;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh != null) tr.material = new Material(sh);
            tr.startColor = new Color(0.02f, 0f, 0.05f, 1f);
            tr.endColor = new Color(0.35f, 0.1f, 0.6f, 0f);
        }

        internal static void Show(Vector3 at, float radius, float seconds)
        {
            // Raised 1.5 m so the effect sits above the landing point; errors are swallowed.
            try { ZallaRex.Mage.SingularityFx.Create(at + Vector3.up * 1.5f, radius, seconds, 0f, false); }
            catch { }
        }

        /// <summary>
        /// Moves only the local player, and only when the vertical gap is at most 4 m and the flat
        /// distance lies between 0.4 m and the radius.
        /// </summary>
        internal static void Pull(Vector3 centre, float radius)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsAttached() || p.IsTeleporting()) return;
            Vector3 d = centre - p.transform.position;
            if (Mathf.Abs(d.y) > 4f) return;
            d.y = 0f;
            float dist = d.magnitude;
            if (dist > radius || dist < 0.4f) return;
            // Pull per second times frame time, but never past 0.3 m from the centre; for example
            // 6 m/s at 0.02 s gives 0.12 m, while at 0.35 m the step is 0.05 m.
            float step = Mathf.Min(dist - 0.3f, Mathf.Max(0f, MonsterAbilities.SingularityShotPull.Value) * Time.deltaTime);
            if (step <= 0f) return;
            p.transform.position += d.normalized * step;
        }
    }
}
