/*
 * Implements Rending Strikes. Execute puts a Rend status effect on the caster that carries the
 * bleed percent for the buff duration. It then pushes the stack cap and bleed length from config
 * into BleedController's static settings. BuildDescription lists per-level stats and estimates one
 * stack's tick from the current weapon and attack power.
 */
using System;
using System.Text;
using UnityEngine;
using static ZallaRex.AnimationHelpers.CastAnimations;

namespace ZallaRex.Warrior
{
    /// <summary>
    ///     Your attacks open the wound: a Rending Strikes buff that makes every
    ///     landed hit stack a bleed – damage over time – on its target.
    ///     Each stack hits for a share of the hit that started it, up to a
    ///     capped number of stacks (BleedController).
    /// </summary>
    public sealed class Warrior_RendingStrikes : WarriorSkill
    {
        public const string InternalName = "Warrior_RendingStrikes";

        /// <summary>Config-backed copies of what BleedController reads.</summary>
        internal readonly BepInEx.Configuration.ConfigEntry<int> MaxStacks;
        /// <summary>
        /// MaxStacks and BleedDuration are flat config entries, not scaled by level. They reach
        /// BleedController only when the skill is cast.
        /// </summary>
        internal readonly BepInEx.Configuration.ConfigEntry<float> BleedDuration;

        public Warrior_RendingStrikes() : base(InternalName, "Rending Strikes",
            "Your attacks tear flesh for a while. Every hit makes the enemy "
            + "bleed, dealing a share of that hit's damage every second. Bleeding stacks up to 3 times.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Bleed Per Second (Percentage)", 5f,
                "Bleed damage per second per stack, as % of the hit that caused it (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Bleed Per Second (Percentage)", 25f,
                "Bleed damage per second per stack, as % of the hit that caused it (Max Lvl)");

            _definition.MinLvlDuration = Cfg("MIN Lvl Buff Duration", 10f,
                "How long your attacks cause bleeding, in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Buff Duration", 30f,
                "How long your attacks cause bleeding, in seconds (Max Lvl)");

            _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Cost", 30f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Cost", 20f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 60f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 40f, "Cooldown (Max Lvl)");

            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 14, "Required Level");

            MaxStacks = Cfg("Max Bleed Stacks", 3, "How many bleed stacks one enemy can have at once.");
            BleedDuration = Cfg("Bleed Duration (s)", 10f, "How long each bleed stack lasts.");

            SetAnimation(CastAnim.MageSummon, 0.4f);
        }

        public override void Execute(Func<bool> stopCondition)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            // The bleed percent is rounded to a whole number before the effect stores it: 12.4
            // becomes 12.
            int bleedPct = Mathf.RoundToInt(ZallarexUtils.CalculateSkillValue(this, -1));
            // The controller settings are refreshed on every cast, after the buff is applied. The
            // stack cap is clamped to 1–10 and the length to at least 1 s, so a config of 0 stacks
            // gives 1.
            player.GetSEMan().AddStatusEffect(SE_ZallaRex_Rend.Hash, true,
                bleedPct, ZallarexUtils.CalculateSkillDuration(this, -1));

            // Hand the stack cap and bleed length to the controller.
            BleedController.Configure(Mathf.Clamp(MaxStacks.Value, 1, 10),
                Mathf.Max(1f, BleedDuration.Value));
            Fx.PlayFirst(player.transform.position, "vfx_BloodHit", "vfx_blood_hit", "vfx_HitSparks");

            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1), false);
        }

        public override bool CanExecute() => Player.m_localPlayer != null;

        public override string GetSpecialTags()
            => "<color=red>Buff, Damage Over Time, Bleed, Stacks</color>";
        public override CostType _costType => CostType.Stamina;

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var inspect = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, inspect, "Bleed Per Second (per stack)", l => ZallarexUtils.CalculateSkillValue(this, l), "% of the hit");
            AppendStat(sb, inspect, "Buff Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            sb.AppendLine($"Bleed lasts {Fmt(BleedDuration.Value)}s, stacks up to {MaxStacks.Value} times");

            // How hard the tick really hits: the percentage is of a hit, so
            // quote a plain hit with the current weapon and attack power.
            var player = Player.m_localPlayer;
            // With no player or no weapon, the estimate falls back to a 10-damage Unarmed hit.
            var item = player != null ? player.GetCurrentWeapon() : null;
            float weapon = 10f;
            var skill = Skills.SkillType.Unarmed;
            if (item != null)
            {
                // If reading the weapon damage throws, the weapon part counts as 0, and negative
                // totals are floored at 0.
                try { weapon = Mathf.Max(0f, item.GetDamage().GetTotalDamage()); } catch { weapon = 0f; }
                skill = item.m_shared.m_skillType;
            }
            float ap = AttackPower.Current();
            // Without a player the attack-power share is 0, so the hit is just the weapon figure.
            float share = player != null ? AttackPower.ShareFor(player, skill) : 0f;
            // Example: weapon 40, attack power 100 and share 0.2 give a 60 hit. At 15% that is 9
            // damage per stack per second.
            float hit = weapon + ap * share;
            float pct = ZallarexUtils.CalculateSkillValue(this, CurrentLevel);
            sb.AppendLine("Bleed Per Second: " + Fmt(pct) + "% of a " + Fmt(hit)
                + " hit = " + Fmt(hit * pct / 100f) + " per stack");
            sb.AppendLine("Hit: " + Fmt(weapon) + " weapon + " + Fmt(ap * share)
                + " attack power (" + (share * 100f).ToString("0.#") + "% of " + Fmt(ap) + ")");
            sb.AppendLine("<color=#9a9a9a>A plain swing, before buffs and crits; stronger hits bleed more.</color>");

            // Cooldown and cost come after the bleed estimate, so they always close the tooltip.
            AppendStat(sb, inspect, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(sb, inspect, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l));
            return FinishDescription(sb, inspect);
        }
    }
}
