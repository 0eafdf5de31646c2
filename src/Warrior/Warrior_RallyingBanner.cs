/*
 * Implements Rallying Cry, a stamina-cost buff. Execute works out the bonus, duration and radius
 * and passes them to RallyController.Cry. Cry puts one status effect on the caster and every party
 * member found in range. RallyFoodPatch then adds that effect's Bonus to both food maxima on each
 * GetTotalFoodValue call, so the buff follows each player until the effect ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using static ZallaRex.AnimationHelpers.CastAnimations;

namespace ZallaRex.Warrior
{
    /// <summary>
    ///     Raises the party's ceiling: the caster and every party member
    ///     nearby get the same flat bonus to maximum Health and Stamina for a
    ///     while.  The bonus is added in Player.GetTotalFoodValue.
    /// </summary>
    public sealed class Warrior_RallyingBanner : WarriorSkill
    {
        public const string InternalName = "Warrior_RallyingBanner";

        public Warrior_RallyingBanner() : base(InternalName, "Rallying Cry",
            "Let out a rallying cry. You and every party member nearby gain extra "
            + "maximum Health and Stamina for a while, wherever they go.")
        {
            // Bonus, duration and radius grow with level, while cost and cooldown fall: 40 to 30
            // stamina and 120 s to 90 s.
            _definition.MinLvlValue = Cfg("MIN Lvl Max Health And Stamina Bonus", 25f,
                "Bonus max Health and max Stamina (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Max Health And Stamina Bonus", 75f,
                "Bonus max Health and max Stamina (Max Lvl)");

            _definition.MinLvlDuration = Cfg("MIN Lvl Buff Duration", 30f,
                "How long the buff lasts, in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Buff Duration", 60f,
                "How long the buff lasts, in seconds (Max Lvl)");

            _definition.MinLvlAoE = Cfg("MIN Lvl Cry Radius (m)", 20,
                "Party members within this distance get the buff (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Cry Radius (m)", 30,
                "Party members within this distance get the buff (Max Lvl)");

            _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Cost", 40f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Cost", 30f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 120f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 90f, "Cooldown (Max Lvl)");

            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 12, "Required Level");

            SetAnimation(CastAnim.MageSlam, 0.6f);
        }

        public override void Execute(Func<bool> stopCondition)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            RallyController.Cry(player,
                ZallarexUtils.CalculateSkillValue(this, -1),
                ZallarexUtils.CalculateSkillDuration(this, -1),
                ZallarexUtils.CalculateSkillAoe(this, -1));

            // The cooldown starts only after the cry has been applied, and only when the local
            // player exists.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1), false);
        }

        /// <summary>
        /// Casting is blocked in water.
        /// </summary>
        public override bool CanExecute() => Player.m_localPlayer != null && !ZallarexUtils.InWater();

        public override string GetSpecialTags()
            => $"<color=red>Buff, Affects Party Members Nearby, Max Health, Max Stamina</color>";
        public override CostType _costType => CostType.Stamina;

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var inspect = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, inspect, "Max Health and Stamina", l => ZallarexUtils.CalculateSkillValue(this, l));
            AppendStat(sb, inspect, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(sb, inspect, "Party Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            AppendStat(sb, inspect, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(sb, inspect, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l));
            return FinishDescription(sb, inspect);
        }
    }

    internal static class RallyController
    {
        public static void Cry(Player p, float bonus, float duration, float radius)
        {
            // The bonus is rounded to whole points before it reaches the status effect: 37.4
            // becomes 37.
            int flat = Mathf.RoundToInt(bonus);
            // Players is a static list reused between cries, so it is cleared first to drop the
            // last cry's targets. The caster is then added only if the party search missed them,
            // so the caster is never buffed twice.
            Players.Clear();
            Players.AddRange(Party.MembersNear(p.transform.position, radius));
            if (!Players.Contains(p)) Players.Add(p);

            // Each target gets the effect with the rounded bonus and the duration. Recasting
            // re-adds the effect with the newer values.
            foreach (var mem in Players)
                mem.GetSEMan().AddStatusEffect(SE_ZallaRex_Rally.Hash, true, flat, duration);

            Fx.Play(p.transform.position, "fx_GP_Activation");
            Fx.PlayFirst(p.transform.position,
                "sfx_goblinbrute_alerted", "sfx_troll_alerted", "sfx_wolf_alerted");
        }

        // Reused between cries.
        private static readonly List<Player> Players = new List<Player>();

        // Rally's own bonus on the food maxima.
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class RallyFoodPatch
        {
            /// <summary>
            /// Runs for every Player instance, not only the local one, so any player holding the
            /// effect gets the bonus. A missing SEMan or effect, or a Bonus of zero or less, adds
            /// nothing.
            /// </summary>
            private static void Postfix(Player __instance, ref float hp, ref float stamina)
            {
                var se = __instance.GetSEMan()?.GetStatusEffect(SE_ZallaRex_Rally.Hash) as SE_ZallaRex_Rally;
                if (se != null && se.Bonus > 0f)
                {
                    hp += se.Bonus;
                    stamina += se.Bonus;
                }
            }
        }
    }
}
