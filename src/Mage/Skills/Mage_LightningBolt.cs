/*
 * Lightning Bolt's skill: the constructor registers its config, and Execute faces the aim, fixes
 * damage and animation name, schedules Shoot for the cast release and starts the cooldown. Shoot
 * aims again, builds a lightning hit with push and extra stagger, and fires the staff projectile.
 * If that fails, it draws a bolt to the enemy under the aim, or else to the nearest enemy within
 * 2.5 m of the aim point, and hits that enemy directly. NearestEnemy is internal and static, so
 * other code can call it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage
{
    /// <summary>
    /// A fast bolt of lightning: quicker than firebolt and a hard stagger.
    /// </summary>
    public sealed class Mage_LightningBolt : MageSkill
    {
        public const string InternalName = "Mage_LightningBolt";
        /// <summary>
        /// Range also caps the aim ray, so the aim point is never farther than the configured
        /// reach.
        /// </summary>
        private readonly ConfigEntry<float> _range;
        private readonly ConfigEntry<float> _speed;
        /// <summary>
        /// Clamped to 0..2 when passed to Fire.
        /// </summary>
        private readonly ConfigEntry<float> _volume;

        /// <summary>
        /// Rank counting starts from Firebolt's required level, or from 1 when that lookup fails.
        /// </summary>
        public override int RankFrom => MageClass.Def?.GetSkill("Mage_Firebolt")?.RequiredLevel ?? 1;

        public Mage_LightningBolt()
            : base(InternalName, "Lightning Bolt",
                "Hurl a fast bolt of lightning where you're aiming. It strikes a single enemy and staggers it hard.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Lightning Damage", 10f, "Lightning damage (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Lightning Damage", 182f, "Lightning damage (Max Lvl)");
            _definition.ValueCurve  = Cfg("Rank Damage Curve", 1.5f,
                "How damage grows over the ranks: 1 = even steps from rank 1 to the top rank " +
                "(rank 2 was 4x rank 1); 1.5 = small steps early and bigger ones later, so a rank adds a " +
                "more even share. Rank 1 and the top rank stay the same.");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 15f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 25f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 0f,
                "Cooldown (Min Lvl). 0 = none: Eitr and the global cooldown are the limit.");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 0f,
                "Cooldown (Max Lvl). 0 = none: Eitr and the global cooldown are the limit.");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 8, "Required Level");
            _range = Cfg("Range (m)", 45f, "How far the bolt reaches.");
            _speed = Cfg("Projectile Speed", 110f, "How fast the bolt flies (m/s). Firebolt flies at 40.");
            _volume = Cfg("Sound Volume", 1.4f, "Loudness of the bolt's sound (1 = the file as recorded, up to 2).");
            SetAnimation(CastAnimations.CastAnim.MageProjectile, 0.30f);
        }

        public override Color SkillColor => new Color(0.45f, 0.75f, 1f);

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // Turn to face the aim point before the cast animation plays.
            MageSkill.FaceAim(p, MageSkill.AimPoint(p, _range.Value, out _));
            float dmg = ZallarexUtils.CalculateSkillValue(this);
            string anim = CastAnimName;
            AtRelease(p, () => Shoot(p, dmg, anim));
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this), false);
        }

        private void Shoot(Player p, float dmg, string anim)
        {
            // Aims again at release, so turning during the wind-up changes where the bolt goes.
            Vector3 aim = MageSkill.AimPoint(p, _range.Value, out _);
            MageSkill.FaceAim(p, aim);
            Vector3 origin = MageSkill.HandPoint(p, anim);
            // Speed is floored at 10 m/s in the Fire call; the same push 5 and stagger 1.5 are
            // passed again to NewHit in the fallback.
            var hit = new HitData();
            hit.m_damage.m_lightning = dmg;
            hit.m_pushForce = 5f;
            hit.m_staggerMultiplier = 1.5f;
            // When the staff projectile can't be fired, a drawn bolt and a direct hit stand in.
            if (!MageFx.Fire(p, "StaffLightning", origin, (aim - origin).normalized,
                Mathf.Max(10f, _speed.Value), hit, null, MageFx.StormDark, WithRange(_range.Value),
                SpellPower.Share(InternalName), true, "zallarex_lightningbolt", null,
                Mathf.Clamp(_volume.Value, 0f, 2f), 1f, null))
            {
                // Fallback target: the enemy under the aim within range, else the nearest enemy
                // within 2.5 m of where the aim ended.
                Vector3 end = MageSkill.AimPoint(p, _range.Value, out var enemy);
                if (enemy == null) enemy = NearestEnemy(end, 2.5f);
                // With no enemy, the bolt and impact are still shown at the aim point, but no
                // damage is dealt.
                var target = enemy != null ? enemy.GetCenterPoint() : end;
                ChainBolt.Draw(new List<Vector3> { origin, target });
                MageFx.Impact("StaffLightning", target, 1f, false);
                if (enemy != null)
                    MageSkill.SpellHit(enemy, MageSkill.NewHit(enemy, 0f, 0f, dmg, 5f, 1.5f),
                        SpellPower.Share(InternalName), InternalName);
            }
        }

        /// <summary>The enemy nearest a point, or null. Stands in for a missed aim raycast.</summary>
        internal static Character NearestEnemy(Vector3 point, float within)
        {
            Character best = null;
            // Starts at the limit, so only an enemy strictly closer than within is chosen.
            // Distance is measured to the unit's edge (centre distance minus radius), so it can go
            // negative inside a large creature.
            float bd = within;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsEnemy(c)) continue;
                float d = Vector3.Distance(point, c.transform.position) - c.GetRadius();
                if (d < bd) { bd = d; best = c; }
            }
            // Null when no enemy lies within the limit.
            return best;
        }

        public override string GetSpecialTags() => "<color=#7ec8ff>Projectile, Lightning Damage, Stagger</color>";

        public override string BuildDescription() => Describe("Lightning Damage");
    }
}
