/*
 * Arms listed skeletons with a shadow charge that the next hit spends. Tick arms a monster on a
 * cooldown. A melee weapon arms it for a time window, and a ranged weapon arms it until the next
 * shot. Firing, in the Projectile.Setup prefix, spends a ranged charge: it speeds up the shot and
 * tags it with ShadowShotMark. The OnHit patch sets ShotLanding while a tagged projectile hits,
 * and OnHit then writes the shadow-rot status, its damage and its length into the HitData. Glow
 * sends the on and off visuals for the charge.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
    // Skeletons firing with shadow: the next strike (melee) or shot (bow) spends an armed flag to add a
    // shadow DoT to the hit.
    internal static class SkeletonShadow
    {
        private sealed class State
        {
            public bool On;
            public bool Armed;
            public bool Ranged;
            public float Next;
            public float Until;
        }

        /// <summary>
        /// Per-character state, created on first use in Of.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> _state = new ConditionalWeakTable<Character, State>();
        private static HashSet<string> _who;

        /// <summary>
        /// The colour sent as the vector in every glow package.
        /// </summary>
        internal static readonly Color Purple = new Color(0.55f, 0.25f, 0.90f);

        // Set by ShadowShotHitPatch while a shadow-marked shot lands.
        [ThreadStatic] internal static bool ShotLanding;

        private static State Of(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string p in (MonsterAbilities.ShadowSkelMonsters?.Value ?? "Skeleton").Split(','))
                {
                    if (p.Trim().Length > 0) { _who.Add(p.Trim()); }
                }
            }
            // The first arming can come 2 to 6 seconds after the skeleton is first seen.
            return _state.GetValue(c, _ => new State { On = _who.Contains(Utils.GetPrefabName(c.gameObject)), Next = Time.time + UnityEngine.Random.Range(2f, 6f) });
        }

        private static bool IsRanged(Character c)
        {
            ItemDrop.ItemData w = (c as Humanoid)?.GetCurrentWeapon();
            // Ranged means the current weapon's attack has a projectile. A Character that is not
            // Humanoid counts as melee.
            return w?.m_shared?.m_attack?.m_attackProjectile != null;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.ShadowSkel == null || !MonsterAbilities.ShadowSkel.Value) { return; }
            Character c = ai.GetComponent<Character>();
            if (c == null) { return; }
            State st = Of(c);
            if (!st.On) { return; }

            // While armed, the skeleton never re-arms. A ranged charge stays until a shot spends
            // it, and only a melee charge expires.
            if (st.Armed)
            {
                // drop an unspent melee strike after the window
                if (!st.Ranged && Time.time > st.Until)
                {
                    st.Armed = false;
                    Glow(c, false, c.GetCenterPoint());
                }
                return;
            }

            if (Time.time < st.Next || c.IsDead() || c.IsTamed() || ai.GetTargetCreature() == null) { return; }
            // A skeleton below the star level is checked again after 5 seconds.
            if (MonsterControl.Stars(c) < MonsterAbilities.ShadowSkelLevel.Value) { st.Next = Time.time + 5f; return; }

            st.Ranged = IsRanged(c);
            st.Armed = true;
            float window = Mathf.Max(1f, MonsterAbilities.ShadowDotTime.Value);
            st.Until = Time.time + window;
            // The cooldown counts from arming, not from when the charge is spent. It is floored at
            // 1 second.
            st.Next = Time.time + Mathf.Max(1f, st.Ranged ? MonsterAbilities.ShadowShotCooldown.Value : MonsterAbilities.ShadowStrikeCooldown.Value);
            // The ranged glow is given 30 seconds. The melee glow lasts exactly the strike window.
            Glow(c, true, Vector3.zero, st.Ranged ? 30f : window);
        }

        private static void Glow(Character c, bool on, Vector3 at, float seconds = 10f)
        {
            try
            {
                var zp = new ZPackage();
                zp.Write(on ? 60 : 61);
                zp.Write(c.GetZDOID());
                // An on package carries a duration, and an off package carries a point.
                if (on) { zp.Write(seconds); } else { zp.Write(at); }
                zp.Write(new Vector3(Purple.r, Purple.g, Purple.b));
                PalVisuals.SendPackage(zp);
            }
            catch { }
        }

        // Projectile.Setup (on the spawning side): a shadow-armed skeleton shot spends its flag — the
        // arrow flies faster and carries a marker that OnHit turns into the twist.
        internal static void Firing(Character owner, ref Vector3 velocity, GameObject projectile)
        {
            if (owner == null || owner.IsPlayer() || MonsterAbilities.ShadowSkel == null || !MonsterAbilities.ShadowSkel.Value) { return; }
            State st = Of(owner);
            if (!st.On || !st.Armed || !st.Ranged) { return; }
            st.Armed = false;
            // Example: 25 gives a velocity 1.25 times as fast. A negative config value is floored
            // to 0, which leaves the speed unchanged.
            velocity = velocity * (1f + Mathf.Max(0f, MonsterAbilities.ShadowShotSpeed.Value) / 100f);
            projectile.AddComponent<ShadowShotMark>();
            Glow(owner, false, owner.GetCenterPoint());
        }

        // OnHit: a shadow-marked shot or an armed strike twists its victim.
        internal static float OnHit(Character attacker, Character target, HitData hit)
        {
            if (attacker == null || hit == null || MonsterAbilities.ShadowSkel == null || !MonsterAbilities.ShadowSkel.Value) { return 1f; }
            State st = Of(attacker);
            if (!st.On) { return 1f; }
            float pct;
            // A marked shot's flag was already spent when it was fired, so Armed is not checked on
            // this branch.
            if (ShotLanding) { pct = MonsterAbilities.ShadowShotPct.Value; }
            else if (st.Armed && !st.Ranged)
            {
                st.Armed = false;
                pct = MonsterAbilities.ShadowStrikePct.Value;
                Glow(attacker, false, hit.m_point);
            }
            else { return 1f; }
            // Example: a 40-damage hit at 25% gives 10, which is carried in m_skillLevel.
            float dps = hit.GetTotalDamage() * Mathf.Max(0f, pct) / 100f;
            if (dps <= 0f) { return 1f; }
            hit.m_statusEffectHash = SE_ZallaRex_ShadowRot.Hash;
            hit.m_skillLevel = dps;
            // The length is rounded to whole seconds and clamped to 1 to 600. Example: 5.4 becomes
            // 5.
            hit.m_itemLevel = (short)Mathf.Clamp(Mathf.RoundToInt(MonsterAbilities.ShadowDotTime.Value), 1, 600);
            // The method always returns 1, so the hit's damage is not scaled; the effect travels
            // only in the hit fields set above.
            return 1f;
        }
    }

    /// <summary>
    /// An empty marker component; its presence on a projectile is the whole signal.
    /// </summary>
    internal sealed class ShadowShotMark : MonoBehaviour { }

    public class SE_ZallaRex_ShadowRot : SE_ZallaRex_InfusionDot
    {
        public const string SEName = "ZallaRex_ShadowRot";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            float heal = MonsterAbilities.ShadowburnHeal != null ? MonsterAbilities.ShadowburnHeal.Value : 0f;
            m_tooltip = heal > 0f ? string.Format("Shadowburn: shadow damage over time, {0:0}% less healing", heal) : "Shadowburn: shadow damage over time";
            // The stored damage and length are passed on, with the length at least 1.
            AddDamage(skillLevel, Mathf.Max(1, itemLevel));
        }
    }

    // Hooks around Projectile.Setup for shots as they are fired.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class ShadowShotFirePatch
    {
        static void Prefix(Projectile __instance, Character __0, ref Vector3 __1)
        {
            // The velocity is passed by ref, so the speed-up in Firing changes the shot.
            try { SkeletonShadow.Firing(__0, ref __1, __instance.gameObject); } catch { }
        }

        static void Postfix(Projectile __instance, Character __0, Vector3 __1, float __2, HitData __3, ItemDrop.ItemData __4, ItemDrop.ItemData __5)
        {
            try { TornadoShotFx.Fired(__instance, __0); } catch { }
            try { HexenFx.Fired(__instance, __0, __1, __2, __3, __4, __5); } catch { }
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class ShadowShotHitPatch
    {
        /// <summary>
        /// Set before OnHit runs and reset after it, so SkeletonShadow.OnHit knows the hit came
        /// from a marked shot.
        /// </summary>
        static void Prefix(Projectile __instance) { SkeletonShadow.ShotLanding = __instance != null && __instance.GetComponent<ShadowShotMark>() != null; }
        static void Postfix() { SkeletonShadow.ShotLanding = false; }
    }
}
