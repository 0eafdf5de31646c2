/*
 * Defines a fire-bolt mage skill that launches a projectile at the player's aim point, or strikes
 * the aimed-at character directly when no projectile could be launched. Execute faces the aim,
 * captures damage, speed, range and the TwinFlame result, then hands firing to AtRelease. Shoot
 * runs at release: it re-reads the aim, builds a fire HitData and asks MageFx.Fire to launch. When
 * TwinFlame.Count() returned true, a coroutine fires a second bolt 0.15 s later with the same
 * captured values. The cooldown starts in Execute, before the release callback runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZallaRex.AnimationHelpers;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Fires a bolt of fire toward the aim point that bursts on impact. If no projectile can be
    /// fired, whatever is under the aim is hit directly.
    /// </summary>
    public sealed class Mage_Firebolt : MageSkill
    {
        public const string InternalName = "Mage_Firebolt";

        /// <summary>
        /// Projectile speed in m/s, read in Execute on each cast, so a changed config value applies
        /// from the next cast.
        /// </summary>
        private readonly ConfigEntry<float> _speed;

        public Mage_Firebolt()
            : base(InternalName, "Firebolt",
                "Hurl a bolt of fire where you're aiming. It bursts on impact, burning what it hits.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Fire Damage", 10f, "Fire damage (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Fire Damage", 103f, "Fire damage (Max Lvl)");
            _definition.ValueCurve = Cfg("Rank Damage Curve", 1.5f,
                "How damage grows over the ranks: 1 = even steps from rank 1 to the top rank (rank 2 was 4x rank 1); 1.5 = small steps early and bigger ones later, so a rank adds a more even share. Rank 1 and the top rank stay the same.");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 15f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 25f, "Eitr cost (Max Lvl)");
            // Both cooldown ends are 0, so the skill adds no cooldown of its own unless the config
            // is changed.
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 0f, "Cooldown (Min Lvl). 0 = none: Eitr and the global cooldown are the limit.");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 0f, "Cooldown (Max Lvl). 0 = none: Eitr and the global cooldown are the limit.");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 1, "Required Level");
            _speed = Cfg("Projectile Speed", 40f, "How fast the bolt flies (m/s).");

            // The animation set here is what Execute later reads back through CastAnimName to find
            // the hand the bolt leaves from.
            SetAnimation(AnimationHelpers.CastAnimations.CastAnim.MageProjectile, 0.35f);
        }

        public override Color SkillColor => new Color(1f, 0.5f, 0.15f);

        public override void Execute(Func<bool> stopCondition)
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;

            // Only the point from this 100 m probe is used; the character it finds is discarded.
            FaceAim(p, AimPoint(p, 100f, out _));

            // Captured before the release callback, so both bolts of a twin cast share one damage,
            // speed and range.
            float dmg = ZallarexUtils.CalculateSkillValue(this);
            var anim = CastAnimName;
            float speed = _speed.Value;
            float range = WithRange(40f);
            bool twin = TwinFlame.Count();

            AtRelease(p, () =>
            {
                Shoot(p, dmg, anim, speed, range);
                if (twin)
                    Plugin.Instance.StartCoroutine(Twin(p, dmg, anim, speed, range));
            });
            // Called immediately, not inside the release callback, so the cooldown runs while the
            // cast animation plays.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, excludeGreenUpgrades: false));
        }

        private static void Shoot(Player p, float dmg, string anim, float speed, float range)
        {
            if (p == null || p.IsDead()) return;

            // The aim is read again at release, so the bolt goes where the player aims now, not
            // where they aimed when the cast began.
            var aim = AimPoint(p, 100f, out _);
            FaceAim(p, aim);
            var origin = HandPoint(p, anim);

            var hit = new HitData();
            hit.m_damage.m_fire = dmg;
            hit.m_pushForce = 10f;

            // Fire returning false means no projectile was launched; only then does the direct-hit
            // fallback below run.
            if (!MageFx.Fire(p, "StaffFireball", origin, (aim - origin).normalized, speed, hit,
                range: range, share: SpellPower.Share(InternalName)))
            {
                // The fallback probes only 60 m, not 100 m; if it finds no character, the cast
                // does nothing.
                AimPoint(p, 60f, out var who);
                if (who != null)
                {
                    SpellHit(who, NewHit(who, dmg, 0f, 0f, 10f, 0.5f), SpellPower.Share(InternalName), InternalName);
                    MageFx.Impact("StaffFireball", who.GetCenterPoint());
                }
            }
        }

        /// <summary>
        /// Shoot checks again that the player is alive and reads the aim afresh, so the second bolt
        /// can fly a slightly different line.
        /// </summary>
        private static IEnumerator Twin(Player p, float dmg, string anim, float speed, float range)
        {
            yield return new WaitForSeconds(0.15f);
            Shoot(p, dmg, anim, speed, range);
        }

        public override string GetSpecialTags()
        {
            return "<color=#ffae5a>Projectile, Fire Damage, Burning</color>";
        }

        public override string BuildDescription()
            => Describe("Fire Damage");
    }
}
