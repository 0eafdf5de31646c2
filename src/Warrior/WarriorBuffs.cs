/*
 * Defines six timed status effects for warrior abilities, each receiving its tuning through the
 * two numbers given to SetLevel: a positive itemLevel sets the effect's percentage or bonus, and a
 * positive skillLevel sets its lifetime in seconds. A zero or negative value leaves the earlier
 * value in place. Every SetLevel rebuilds the tooltip from the stored values, and each class
 * exposes a stable hash of its name. Battle Cry, Second Wind, Iron Skin and Berserk also act
 * through the combat hooks they override, while Rally and Rend only store and display their
 * numbers here.
 */
using UnityEngine;

namespace ZallaRex.Warrior
{
    public class SE_ZallaRex_BattleCry : StatusEffect
    {
        public const string SEName = "ZallaRex_BattleCry";
        public float DamagePercent;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) DamagePercent = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
            m_tooltip = "All damage dealt +" + DamagePercent.ToString("0") + "%";
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // Scales every damage type of outgoing hits by 1 + percent/100, so 20% turns a
            // 50-damage hit into 60.
            if (DamagePercent > 0f) hitData.m_damage.Modify(1f + (DamagePercent / 100f));
        }

        public override string GetTooltipString() => m_tooltip;

        public static readonly int Hash = SEName.GetStableHashCode();
    }

    public class SE_ZallaRex_SecondWind : StatusEffect
    {
        public const string SEName = "ZallaRex_SecondWind";
        public float RegenPercent;
        public float Duration;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) RegenPercent = itemLevel;
            // Duration is kept separate from m_ttl because the per-frame regeneration below
            // divides by it.
            if (skillLevel > 0f) { Duration = skillLevel; m_ttl = skillLevel; }
            m_tooltip = "Regenerating " + RegenPercent.ToString("0") + "% Stamina over " + Duration.ToString("0") + "s";
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // A zero Duration would divide by zero below. Non-owners return here, so stamina is
            // only added on the client that owns the character.
            if (Duration <= 0f || RegenPercent <= 0f || m_character == null) return;
            if (!m_character.IsOwner()) return;

            // Spreads RegenPercent of max stamina evenly over Duration. With 200 max stamina, 50%
            // and 10 s, each second adds 200 × 0.5 × 0.1 = 10, for 100 in total.
            m_character.AddStamina(m_character.GetMaxStamina() * (RegenPercent / 100f) * (dt / Duration));
        }

        public override string GetTooltipString() => m_tooltip;

        public static readonly int Hash = SEName.GetStableHashCode();
    }

    public class SE_ZallaRex_IronSkin : StatusEffect
    {
        public const string SEName = "ZallaRex_IronSkin";
        public float ReductionPercent;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Capped at 95 so the multiplier below never drops under 0.05 and hits are never fully
            // negated.
            if (itemLevel > 0) ReductionPercent = Mathf.Clamp(itemLevel, 0, 95);
            if (skillLevel > 0f) m_ttl = skillLevel;
            m_tooltip = "Damage taken -" + ReductionPercent.ToString("0") + "%\nCan't be staggered";
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // A 30% reduction multiplies the hit by 0.7. The step is skipped while
            // Balance.ReductionHandled is set.
            if (ReductionPercent > 0f && !Balance.ReductionHandled)
                hit.ApplyModifier(1f - (ReductionPercent / 100f));
        }

        /// <summary>
        /// Forces the stagger amount to zero, so the character cannot be staggered while the effect
        /// lasts.
        /// </summary>
        public override void ModifyStagger(float baseValue, ref float use) => use = 0f;

        public override string GetTooltipString() => m_tooltip;

        public static readonly int Hash = SEName.GetStableHashCode();
    }

    public class SE_ZallaRex_Berserk : StatusEffect
    {
        public const string SEName = "ZallaRex_Berserk";
        public float AttackSpeedPercent;
        public float DamageTakenPercent;

        /// <summary>
        /// Packs both percentages into one int for itemLevel: the thousands hold attack speed and
        /// the last three digits hold damage taken, each rounded and clamped to 0–999. For example,
        /// Pack(25, 15) gives 25015.
        /// </summary>
        public static int Pack(float attackSpeedPct, float damageTakenPct)
            => Mathf.Clamp(Mathf.RoundToInt(attackSpeedPct), 0, 999) * 1000 + Mathf.Clamp(Mathf.RoundToInt(damageTakenPct), 0, 999);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Unpacks Pack's value with integer division and remainder before converting to float,
            // so 25015 gives 25 attack speed and 15 damage taken.
            if (itemLevel > 0) { AttackSpeedPercent = itemLevel / 1000; DamageTakenPercent = itemLevel % 1000; }
            if (skillLevel > 0f) m_ttl = skillLevel;
            m_tooltip = "Attack speed +" + AttackSpeedPercent.ToString("0") + "%\nDamage taken +" + DamageTakenPercent.ToString("0") + "%\nCan't be staggered";
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // Raises damage taken, so 15% multiplies incoming hits by 1.15, unless
            // Balance.ReductionHandled is set.
            if (DamageTakenPercent > 0f && !Balance.ReductionHandled)
                hit.ApplyModifier(1f + (DamageTakenPercent / 100f));
        }

        public override void ModifyStagger(float baseValue, ref float use) => use = 0f;

        public override string GetTooltipString() => m_tooltip;

        public static readonly int Hash = SEName.GetStableHashCode();
    }

    public class SE_ZallaRex_Rally : StatusEffect
    {
        public const string SEName = "ZallaRex_Rally";
        public float Bonus;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) Bonus = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
            m_tooltip = "Max Health +" + Bonus.ToString("0") + "\nMax Stamina +" + Bonus.ToString("0");
        }

        public override string GetTooltipString() => m_tooltip;

        public static readonly int Hash = SEName.GetStableHashCode();
    }

    public class SE_ZallaRex_Rend : StatusEffect
    {
        public const string SEName = "ZallaRex_Rend";
        public float Percent;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) Percent = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
            m_tooltip = "Your hits cause bleeding: " + Percent.ToString("0") + "% of the hit per second, per stack";
        }

        public override string GetTooltipString() => m_tooltip;

        public static readonly int Hash = SEName.GetStableHashCode();
    }
}
