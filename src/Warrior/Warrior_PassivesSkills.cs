/*
 * Defines the warrior's passive skills and applies their effects through Harmony postfixes.
 * WarriorPassive reads its bonus range from config, and WarriorPassives.CreateAll fills the shared
 * All list with five general passives and six masteries. PassiveEffects sums the CurrentBonus of
 * every registered passive of one kind each time a patched game method runs, so a rank change
 * takes effect on the next call. Every patch affects only the local player, and only while
 * Progress.Current has the Id "warrior"; otherwise each total is zero and the game values are left
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Warrior
{
    /// <summary>
    ///     A warrior passive (Toughness, Bloodlust, a weapon mastery…).
    ///     There is no cost, no cooldown and nothing to press.
    ///     The actual effects are in PassiveEffects below.
    /// </summary>
    public sealed class WarriorPassive : WarriorSkill
    {
        /// <summary>
        /// Kind picks which PassiveEffects patch counts this passive; Skill is only compared when
        /// Kind is SkillBonus.
        /// </summary>
        public readonly PassiveKind Kind;
        public readonly Skills.SkillType Skill;
        /// <summary>What the tooltip calls this bonus.</summary>
        public readonly string StatLabel, Unit;
        /// <summary>Item icons worth hanging on this card.</summary>
        public readonly string[] IconNames;
        /// <summary>
        /// Shown in red after "Passive" by GetSpecialTags.
        /// </summary>
        private readonly string _tags;

        public WarriorPassive(string internalName, string name, string description,
            PassiveKind kind, Skills.SkillType skill, float min, float max,
            string statLabel, string unit, int requiredLevel, string tags, string valueKey,
            params string[] iconNames)
            : base(internalName, name, description)
        {
            Kind = kind; Skill = skill;
            StatLabel = statLabel; Unit = unit;
            IconNames = iconNames;
            _tags = tags;

            // The min and max arguments are only the defaults for these config entries; the
            // tooltip and effects read the configured values through
            // ZallarexUtils.CalculateSkillValue.
            _definition.MinLvlValue = Cfg($"MIN Lvl {valueKey}", min, $"{statLabel} (Min Lvl)");
            _definition.MaxLvlValue = Cfg($"MAX Lvl {valueKey}", max, $"{statLabel} (Max Lvl)");

            // Cost and cooldown entries stay at zero; CanExecute returns false, so they never
            // apply.
            _definition.MinLvlManacost = Cfg("MIN Lvl Cost", 0f, "Unused (passive)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Cost", 0f, "Unused (passive)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 0f, "Unused (passive)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 0f, "Unused (passive)");
            // The MaxLevel property below returns ClassTree.RanksOf(this) rather than this entry,
            // so the rank cap comes from the class tree.
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", requiredLevel, "Required Level");
            _definition.AnimationTime = 0f;
        }

        /// <summary>The bonus at the point actually held.</summary>
        public float CurrentBonus => Level <= 0 ? 0f : ZallarexUtils.CalculateSkillValue(this, Level);

        // The number of ranks comes from the class tree.
        public override int MaxLevel => ClassTree.RanksOf(this);

        /// <summary>
        /// Rank 0 previews the rank-1 value, so an unlearned passive still shows a number. The
        /// "Next rank" line appears only for 0 &lt; rank &lt; MaxLevel. Example: rank 0 gives one
        /// line at rank 1; rank 3 of 5 gives rank 3 and rank 4; rank 5 of 5 gives no next line.
        /// </summary>
        public override string DescribeAtRank(int rank)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Description);
            sb.AppendLine();
            int r = Mathf.Max(1, rank);
            sb.AppendLine(StatLabel + ": " + Fmt(ZallarexUtils.CalculateSkillValue(this, r)) + Unit);
            if (rank > 0 && rank < MaxLevel)
                sb.AppendLine("<color=#9a9a9a>Next rank:</color> " +
                    Fmt(ZallarexUtils.CalculateSkillValue(this, rank + 1)) + Unit);
            return sb.ToString();
        }

        /// <summary>
        /// With an empty Execute, CanExecute false and IsPassive true, the skill can never be cast.
        /// </summary>
        public override void Execute(Func<bool> stopCondition) { }   // nothing to press
        public override bool CanExecute() => false;
        public override bool IsPassive => true;
        public override bool CanRightClickCast => false;

        public override CostType _costType => CostType.None;

        public override string GetSpecialTags()
            => $"<color=#7ec8ff>Passive</color><color=red>, {_tags}</color>";

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var inspect = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, inspect, StatLabel, l => ZallarexUtils.CalculateSkillValue(this, l), Unit);

            // Bloodlust and Vitality: say what they amount to right now.
            if (Kind == PassiveKind.LowHealthDamage && Player.m_localPlayer != null)
            {
                var pl = Player.m_localPlayer;
                // For example, at 25% Health, missing is 0.75, and a value of 40 shows +30%.
                // BloodlustMultiplier also adds Talents.Stat("lowhpdamage"), and this readout does
                // not.
                float missing = 1f - pl.GetHealthPercentage();
                float bonus = ZallarexUtils.CalculateSkillValue(this, CurrentLevel) * missing;
                sb.AppendLine($"<color=#ff9a9a>Right now: +{bonus:0.#}% damage ({missing * 100:0}% Health missing)</color>");
            }
            if (Kind == PassiveKind.HealthPerSecond && Player.m_localPlayer != null)
            {
                var pl = Player.m_localPlayer;
                float max = pl.GetMaxHealth();
                // The value is a percent of max Health: 200 max at 0.5% reads about 1.0 HP per
                // second.
                float perSecond = max * ZallarexUtils.CalculateSkillValue(this, CurrentLevel) / 100f;
                sb.AppendLine($"<color=#9aff9a>About {perSecond:0.0} HP per second at your current {max:0} max Health</color>");
            }
            return FinishDescription(sb, inspect);
        }
    }

    /// <summary>
    /// All is the only registry PassiveEffects.Total scans. Each call to CreateAll appends again,
    /// so a second call would count every bonus twice.
    /// </summary>
    internal static class WarriorPassives
    {
        public static readonly List<WarriorPassive> All = new List<WarriorPassive>();

        public static void CreateAll()
        {
            // Argument order: kind, skill, min, max, statLabel, unit, requiredLevel, tags,
            // valueKey, then icon names.
            Add(new WarriorPassive("Warrior_Toughness", "Toughness",
                "Years on the front line have hardened your body. Increases your maximum Health.",
                PassiveKind.MaxHealth, Skills.SkillType.None, 16.67f, 50f, "Max Health", "", 2, "Max Health", "Bonus",
                "TrophyTroll", "ArmorIronChest", "ArmorBronzeChest"));
            Add(new WarriorPassive("Warrior_Endurance", "Endurance",
                "You can fight longer than most. Increases your maximum Stamina.",
                PassiveKind.MaxStamina, Skills.SkillType.None, 16.67f, 50f, "Max Stamina", "", 2, "Max Stamina", "Bonus",
                "MeadStaminaMedium", "MeadStaminaMinor"));
            Add(new WarriorPassive("Warrior_Vitality", "Vitality",
                "Your wounds close on their own. Restores a small percentage of your maximum "
                + "Health every second.",
                PassiveKind.HealthPerSecond, Skills.SkillType.None, 0.25f, 0.75f, "Health Per Second", "% of max", 6,
                "Health Regeneration", "Max Health Percent Healed Per Second",
                "MeadHealthMedium", "MeadHealthMinor"));
            Add(new WarriorPassive("Warrior_Recovery", "Recovery",
                "You catch your breath quickly. Increases Stamina regeneration.",
                PassiveKind.StaminaRegen, Skills.SkillType.None, 16.67f, 50f, "Stamina Regeneration", "%", 6,
                "Stamina Regeneration", "Bonus", "MeadStaminaLingering", "MeadStaminaMedium"));
            Add(new WarriorPassive("Warrior_Bloodlust", "Bloodlust",
                "The closer you are to death, the harder you hit. Deal more damage the lower "
                + "your Health is, reaching the full bonus as your Health nears zero.",
                PassiveKind.LowHealthDamage, Skills.SkillType.None, 13.33f, 40f, "Max Damage Bonus (near 0 Health)",
                "%", 6, "Damage Bonus At Low Health", "Max Damage Bonus Percent",
                "TrophyFenring", "TrophyWolf", "TrophyUlv"));

            // Weapon and combat masteries.
            Mastery("Warrior_ClubMastery", "Club Mastery", "clubs and maces", Skills.SkillType.Clubs, 4,
                "MaceIron", "MaceBronze", "Club");
            Mastery("Warrior_SwordMastery", "Sword Mastery", "swords", Skills.SkillType.Swords, 4,
                "SwordIron", "SwordBronze");
            Mastery("Warrior_AxeMastery", "Axe Mastery", "axes", Skills.SkillType.Axes, 4,
                "AxeIron", "Battleaxe", "AxeBronze");
            Mastery("Warrior_FistMastery", "Fist Mastery", "fists and claws", Skills.SkillType.Unarmed, 4,
                "FistFenrirClaw", "TrophyWolf");
            Mastery("Warrior_BlockingMastery", "Shield Mastery", "blocking", Skills.SkillType.Blocking, 4,
                "ShieldBanded", "ShieldBronzeBuckler", "ShieldWood");
            Mastery("Warrior_DodgeMastery", "Evasion", "dodging (lower dodge Stamina cost)",
                Skills.SkillType.Dodge, 4, "CapeFeather", "CapeDeerHide", "TrophyDeer");
        }

        /// <summary>
        /// Every mastery uses the same 5–15 range, the " levels" unit and the valueKey "Bonus". The
        /// text uses the enum name, so Clubs gives "Clubs Skill".
        /// </summary>
        private static void Mastery(string id, string name, string what, Skills.SkillType skill,
            int req, params string[] icons)
        {
            All.Add(new WarriorPassive(id, name,
                $"Training with {what}. Raises your effective {skill} skill level, as if you had "
                + "trained it further.",
                PassiveKind.SkillBonus, skill, 5f, 15f,
                $"{skill} Skill", " levels", req, $"{skill} Skill Bonus", "Bonus", icons));
        }

        /// <summary>
        /// Same as All.Add, which Mastery calls directly.
        /// </summary>
        internal static void Add(WarriorPassive p) => All.Add(p);
    }

    // =====================================================================
    //  The passives in play
    // =====================================================================

    /// <summary>
    ///     Where the passives land.  Every effect applies only while the
    ///     warrior class is the selected one.
    /// </summary>
    internal static class PassiveEffects
    {

        /// <summary>
        ///     The summed CurrentBonus of every passive of a kind (for skill
        ///     bonuses, of the given skill) – none unless the warrior class
        ///     is selected.
        /// </summary>
        private static float Total(PassiveKind kind, Skills.SkillType skill = Skills.SkillType.None)
        {
            // This class check makes every patch below inert for other classes.
            if (Progress.Current == null || Progress.Current.Id != "warrior") return 0f;
            // For SkillBonus, only passives whose Skill equals the requested skill count. Other
            // kinds ignore Skill and add up every matching passive.
            float sum = 0f;
            foreach (var p in WarriorPassives.All)
                if (p.Kind == kind && (kind != PassiveKind.SkillBonus || p.Skill == skill))
                    sum += p.CurrentBonus;
            return sum;
        }

        // SEMan's character field is private; read it through a cached accessor.
        private static readonly HarmonyLib.AccessTools.FieldRef<SEMan, Character>
            SEManCharacter = HarmonyLib.AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// SEMan patches run for every character, so this compares the SEMan's owner with the local
        /// player.
        /// </summary>
        private static bool IsLocal(SEMan seman)
            => seman != null && Player.m_localPlayer != null
            && SEManCharacter(seman) == Player.m_localPlayer;

        // Health and Stamina maxima, added to the food totals.
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class FoodValuePatch
        {
            /// <summary>
            /// Adds flat points to the food-derived Health and Stamina totals, which raises the
            /// maxima.
            /// </summary>
            private static void Postfix(Player __instance, ref float hp, ref float stamina)
            {
                if (__instance != Player.m_localPlayer) return;
                hp += Total(PassiveKind.MaxHealth);
                stamina += Total(PassiveKind.MaxStamina);
            }
        }

        /// <summary>
        ///     Vitality: heals a percentage of maximum Health once a second,
        ///     timed off Player.UpdateFood.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class VitalityTickPatch
        {
            /// <summary>
            /// The timer is static, so a single running sum of dt across calls decides when each
            /// one-second tick fires.
            /// </summary>
            private static float _timer;
            private static void Postfix(Player __instance, float dt)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
                _timer += dt;
                if (_timer < 1f) return;
                // One second is used and the remainder carries over. If more than a second remains
                // after a long frame, the rest is dropped rather than replayed, so each call heals
                // at most once. Example: dt 3.5 leaves 2.5, which resets to 0.
                _timer--;
                if (_timer > 1f) _timer = 0f;

                float pct = Total(PassiveKind.HealthPerSecond);
                if (pct <= 0f) return;

                float max = __instance.GetMaxHealth();
                // Full health: nothing to do.
                if (__instance.GetHealth() >= max) return;

                // The heal is capped at missing Health. Example: max 200, 0.5% gives 1.0, but at
                // 199.5 Health only 0.5 is healed.
                float heal = Mathf.Min(max * pct / 100f, max - __instance.GetHealth());
                __instance.Heal(heal, false);
                // Floating text appears only when the plugin setting is on and DamageText exists.
                if (Plugin.ShowPassiveHealText.Value && DamageText.instance != null)
                    DamageText.instance.ShowText(DamageText.TextType.Heal,
                        __instance.GetTopPoint(), $"+{heal:0.0} Vitality", true);
            }
        }

        // Stamina regeneration.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        private static class StaminaRegenPatch
        {
            private static void Postfix(SEMan __instance, ref float staminaMultiplier)
            {
                if (!IsLocal(__instance)) return;
                float pct = Total(PassiveKind.StaminaRegen);
                // The percent becomes a factor on the existing multiplier: 50% turns 1.2 into 1.8.
                if (pct > 0f) staminaMultiplier *= 1f + pct / 100f;
            }
        }

        // Bloodlust
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
        private static class BloodlustPatch
        {
            private static void Postfix(SEMan __instance, ref HitData hitData)
            {
                if (!IsLocal(__instance)) return;
                float mult = BloodlustMultiplier(SEManCharacter(__instance));
                // Damage changes only when the factor exceeds 1, so a full-health hit is left
                // alone.
                if (mult > 1f) hitData.m_damage.Modify(mult);
            }
        }

        /// <summary>
        ///     Bloodlust's multiplier (1 when it has nothing to say).
        /// </summary>
        public static float BloodlustMultiplier(Character c)
        {
            // Only the local player's hits.
            if (c == null || c != Player.m_localPlayer) return 1f;
            // Bloodlust percent points plus the talent stat, both read fresh on every hit.
            float pct = Total(PassiveKind.LowHealthDamage)
                + Talents.Stat("lowhpdamage");
            if (pct <= 0f) return 1f;
            // Example: 40% total at 30% Health gives missing 0.7 and a factor of 1.28. The clamp
            // keeps the factor between 1 and 1 + pct/100.
            float missing = Mathf.Clamp01(1f - c.GetHealthPercentage());
            return 1f + pct / 100f * missing;
        }

        // Mastery: raises the effective level of the skill a card is about.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
        private static class SkillLevelPatch
        {
            private static void Postfix(SEMan __instance, Skills.SkillType skill, ref float level)
            {
                if (!IsLocal(__instance)) return;
                // The queried skill passes through WeaponSkills.OneHandedOf before matching, so
                // the mastery counted is the one registered under the mapped skill. The bonus adds
                // whole levels: rank value 15 adds 15.
                level += Total(PassiveKind.SkillBonus, WeaponSkills.OneHandedOf(skill));
            }
        }
    }
}
