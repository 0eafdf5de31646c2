using UnityEngine;

namespace ZallaRex.Paladin
{
    // Paladin status effects. itemLevel carries the per-use amount and skillLevel the duration in seconds.
    public class SE_PAL_HolyStrike : PalEffect
    {
        public const string SEName = "ZallaRex_PAL_HolyStrike";
        public static readonly int Hash = SEName.GetStableHashCode();
        protected override string SkillId => "Paladin_HolyStrike";

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            m_tooltip = "Your next melee hit is empowered with holy light.";
        }
    }

    public class SE_PAL_HolyShield : PalEffect
    {
        public const string SEName = "ZallaRex_PAL_HolyShield";
        public static readonly int Hash = SEName.GetStableHashCode();
        protected override string SkillId => "Paladin_HolyShield";

        public int Charges = 1;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) Charges = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            Describe();
        }

        // Returns true while charges remain after this hit.
        public bool Use()
        {
            // Charges never drop below 0. Use returns false when this hit took the last charge.
            Charges = Mathf.Max(0, Charges - 1);
            Describe();
            return Charges > 0;
        }

        /// <summary>
        /// The block bonus is read from PalConfig each time the tooltip is rebuilt, so a config
        /// change shows on the next Use or SetLevel.
        /// </summary>
        private void Describe() => m_tooltip = $"The next {Charges} attack{(Charges == 1 ? "" : "s")} you block strike{(Charges == 1 ? "s" : "")} the attacker with holy light.\nBlock power +{PalConfig.HolyShieldBlock.Value:0}%";
        // The HUD shows the status effect's text beside its timer: prefix the charge count.
        public override string GetIconText() => $"x{Charges}\n{base.GetIconText()}";
    }

    // Devotion Aura: armor for you and nearby allies, while it runs.
    public class SE_PAL_Devotion : SE_Stats
    {
        public const string SEName = "ZallaRex_PAL_Devotion";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Example: an item level of 55 gives 5.5 armor.
            if (itemLevel > 0) m_addArmor = itemLevel / 10f;   // passed in tenths
            if (skillLevel > 0f) m_ttl = skillLevel;
            if (m_icon == null) m_icon = PalIcons.Get("Paladin_DevotionAura");
            m_tooltip = $"Armor +{m_addArmor:0.#}";
        }
        public override string GetTooltipString() => m_tooltip;
    }

    // Restoration Aura: a share of max Health and some Eitr back every second, for you and your nearby allies.
    // Two different resources, so it carries both: the amounts are packed into the item level at 2 decimals.
    public class SE_PAL_Restoration : SE_Stats
    {
        public const string SEName = "ZallaRex_PAL_Restoration";
        public static readonly int Hash = SEName.GetStableHashCode();

        // Percent of max Health, and Eitr, per second.
        public float HealPercent;
        public float EitrPerSecond;

        private float _timer;

        /// <summary>
        /// Heal is stored in hundredths above the low three digits, and Eitr in tenths within them.
        /// Example: 1.2% and 1.5 Eitr pack to 120 * 1000 + 15 = 120015, which reads back as 1.2 and
        /// 1.5. The maximum, 99999 * 1000 + 999, fits in an int.
        /// </summary>
        public static int Pack(float healPct, float eitrPerSecond) =>
            Mathf.Clamp(Mathf.RoundToInt(healPct * 100f), 0, 99999) * 1000 + Mathf.Clamp(Mathf.RoundToInt(eitrPerSecond * 10f), 0, 999);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0)
            {
                HealPercent = (itemLevel / 1000) / 100f;
                EitrPerSecond = (itemLevel % 1000) / 10f;
                // A multiplier of 1 leaves natural Eitr regen unscaled by this effect.
                m_eitrRegenMultiplier = 1f;
            }
            if (skillLevel > 0f) m_ttl = skillLevel;
            if (m_icon == null) m_icon = PalIcons.Get("Paladin_RestorationAura");
            m_tooltip = $"Heal {HealPercent:0.##}% of max Health per second\nRestore {EitrPerSecond:0.#} Eitr per second";
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Unlike Divine Protection, this runs on any owned character, not only the local
            // player.
            if (m_character == null || !m_character.IsOwner() || m_character.IsDead()) return;
            _timer += dt;
            if (_timer < 1f) return;
            // Any leftover time carries over, as in Divine Protection: at most one tick per
            // update.
            _timer -= 1f;

            float max = m_character.GetMaxHealth();
            if (HealPercent > 0f && m_character.GetHealth() < max) m_character.Heal(max * HealPercent / 100f, false);
            if (EitrPerSecond > 0f && m_character is Player p && p.GetEitr() < p.GetMaxEitr()) p.AddEitr(EitrPerSecond);
        }

        public override string GetTooltipString() => m_tooltip;
    }

    // Retribution Aura: your hits carry holy damage, and enemies that hit you take holy damage back.
    // Bonus is a percent of each hit, reflect is a percent of what they dealt; packed at 1 decimal.
    public class SE_PAL_Retribution : PalEffect
    {
        public const string SEName = "ZallaRex_PAL_Retribution";
        public static readonly int Hash = SEName.GetStableHashCode();
        protected override string SkillId => "Paladin_RetributionAura";

        public float BonusPercent;
        public float ReflectPercent;

        /// <summary>
        /// Example: 10% bonus and 25% reflect pack to 100 * 10000 + 250 = 1000250. The maximum,
        /// 9999 * 10000 + 9999, fits in an int.
        /// </summary>
        public static int Pack(float bonus, float reflect) =>
            Mathf.Clamp(Mathf.RoundToInt(bonus * 10f), 0, 9999) * 10000 + Mathf.Clamp(Mathf.RoundToInt(reflect * 10f), 0, 9999);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) { BonusPercent = (itemLevel / 10000) / 10f; ReflectPercent = (itemLevel % 10000) / 10f; }
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            m_tooltip = $"Hits deal +{BonusPercent:0.#}% as holy damage\nAttackers take {ReflectPercent:0.#}% of their hit back";
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // No reflect onto players or dead attackers, and none at 0%.
            if (attacker == null || attacker.IsDead() || attacker is Player || ReflectPercent <= 0f || m_character == null) return;
            if (PalCombat.DealingSpell || PalCombat.DealingDot) return;
            // Reflect is a share of the hit's total damage: an 80-damage hit at 25% sends back 20.
            PalPatches.Reflect(m_character, attacker, hit.GetTotalDamage() * ReflectPercent / 100f);
        }
    }
}
