/*
 * Defines Ground Slam, an instant stamina skill. The constructor registers config entries for
 * level-scaled weapon-damage percent, radius, stamina cost and cooldown, the max and required
 * level, plus boss staggering and knockback force. Execute runs once per cast for the local
 * player: it damages, knocks back and staggers every nearby enemy, plays effects, shakes the
 * camera and starts the cooldown. CanExecute allows the cast only on the ground and out of water.
 * BuildDescription lists each stat through AppendStat with a level-to-value function.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using ZallaRex.AnimationHelpers;
using UnityEngine;

namespace ZallaRex.Warrior
{
    public sealed class Warrior_GroundSlam : WarriorSkill
    {
        public const string InternalName = "Warrior_GroundSlam";
        private readonly ConfigEntry<bool> _staggerBosses;
        private readonly ConfigEntry<float> _pushForce;

        public Warrior_GroundSlam()
            : base(InternalName, "Ground Slam", "Bring your weapon down on the ground with all your strength. Every enemy around you takes damage based on your weapon, is knocked away and staggered.")
        {
            // Each MIN/MAX pair gives the value at the lowest and at the highest level. Stamina
            // cost and cooldown fall as the level rises (30 to 20, and 18 to 10).
            _definition.MinLvlValue = Cfg("MIN Lvl Weapon Damage (Percentage)", 80f, "Damage as % of your current weapon's damage (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Weapon Damage (Percentage)", 160f, "Damage as % of your current weapon's damage (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Slam Radius (m)", 6, "Slam radius in meters (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Slam Radius (m)", 11, "Slam radius in meters (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Cost", 30f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Cost", 20f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 18f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 10f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 11, "Required Level");
            // Both stagger and knockback are plain config entries that Execute reads on every
            // cast, so changes apply to the next slam.
            _staggerBosses = Cfg("Stagger Bosses", false, "Whether Ground Slam can stagger bosses (they still take damage).");
            _pushForce = Cfg("Knockback Force", 80f, "How hard enemies are knocked away from you.");
            SetAnimation(CastAnimations.CastAnim.MageSlam, 0.55f);
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Execute passes -1 for the level, whereas BuildDescription passes explicit levels.
            float percent = ZallarexUtils.CalculateSkillValue(this, -1);
            float radius = ZallarexUtils.CalculateSkillAoe(this, -1);
            Vector3 center = player.transform.position;
            int hits = 0;

            foreach (Character c in Character.GetAllCharacters())
            {
                // Null entries, the caster, dead characters and non-enemies are skipped.
                if (c == null || c == player || c.IsDead() || !BaseAI.IsEnemy(player, c)) continue;
                Vector3 delta = c.transform.position - center;
                // Enemies more than 3 m above or below the caster are ignored. The vertical offset
                // is then zeroed, so the radius test uses horizontal distance only.
                if (Mathf.Abs(delta.y) > 3f) continue;
                delta.y = 0f;
                // The target's own radius is added, so large creatures are caught at the edge. For
                // example, a radius of 6 and a creature radius of 1.5 reach out to 7.5 m.
                if (delta.magnitude > radius + c.GetRadius()) continue;

                // For an enemy within 0.1 m of the centre (sqrMagnitude 0.01), the player's facing
                // is used, because normalizing a near-zero vector gives no usable direction.
                Vector3 dir = delta.sqrMagnitude > 0.01f ? delta.normalized : player.transform.forward;
                HitData hit = ChargeController.BuildWeaponHit(player, percent, dir);
                hit.m_point = c.GetCenterPoint();
                hit.m_pushForce = _pushForce.Value;
                // The configured knockback and a doubled stagger multiplier replace whatever
                // BuildWeaponHit set. The hit stays blockable and dodgeable.
                hit.m_staggerMultiplier = 2f;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                c.Damage(hit);
                // Stagger is also applied directly, except to bosses unless the config allows it.
                // Bosses still take the damage.
                if (!c.IsBoss() || _staggerBosses.Value) c.Stagger(dir);
                hits++;
            }

            Fx.PlayFirst(center,
                "vfx_sledge_iron_hit", "vfx_sledge_hit", "fx_troll_groundslam", "vfx_troll_groundslam", "vfx_clubhit");
            Fx.PlayFirst(center,
                "sfx_sledge_iron_hit", "sfx_sledge_hit", "sfx_troll_groundslam", "sfx_club_hit");
            // The null-conditional call skips the shake when no game camera exists.
            GameCamera.instance?.AddShake(center, 15f, 0.6f, false);

            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Ground Slam hit {hits} enemies ({percent:0}% weapon damage, {radius:0.#} m)");
            // The cooldown starts after the sweep even if no enemy was hit.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1));
        }

        public override bool CanExecute()
        {
            Player player = Player.m_localPlayer;
            // Casting requires a local player who is standing on ground and not in water.
            return player != null && !ZallarexUtils.InWater() && player.IsOnGround();
        }

        public override string GetSpecialTags()
        {
            return "<color=red>Area Damage, Melee Damage, Knockback, Stagger</color>";
        }

        public override CostType _costType => CostType.Stamina;

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var wpn = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, wpn, "Weapon Damage", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendStat(sb, wpn, "Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            // The weapon calculation uses the current level's percent and is placed between the
            // radius and cooldown lines.
            AppendWeaponCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel), "Per Hit");
            AppendStat(sb, wpn, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(sb, wpn, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l), "");
            return FinishDescription(sb, wpn);
        }
    }
}
