/*
 * Stacking elite debuffs whose Refresh recomputes their effect and tooltip from Affixes settings
 * and the current stack count. Crippled slows movement, Sundered exposes an armor fraction that
 * the GetBodyArmor postfix reads, and Cursed carries only a tooltip. EitrBurn drains the local
 * player's eitr every frame. Wither and Bleeding share InfusionDot, which holds a pool of damage
 * and deals it in one-second steps spread over the remaining time; only the wearer's owning client
 * applies the damage.
 */
using UnityEngine;

namespace ZallaRex
{
    public class SE_ZallaRex_Crippled : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_Crippled";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        public override void Refresh()
        {
            // The slow grows linearly with stacks and is capped at CrippleMax. For example, 10 per
            // stack with 3 stacks and a cap of 25 gives 25, so m_speedModifier is -0.25.
            float pct = Mathf.Min(Affixes.CrippleMax.Value, Affixes.CrippleSlow.Value * Stacks);
            m_speedModifier = -pct / 100f;
            m_tooltip = $"{pct:0}% slower";
        }
    }

    public class SE_ZallaRex_Sundered : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_Sundered";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        /// <summary>
        /// The per-stack share is capped at SunderMax, then turned into a 0–1 fraction. For
        /// example, 15 per stack with 2 stacks and a cap of 50 gives 0.3.
        /// </summary>
        internal float ArmorLost => Mathf.Clamp01(
            Mathf.Min(Affixes.SunderMax.Value, Affixes.SunderPct.Value * Stacks) / 100f);

        public override void Refresh()
        {
            m_tooltip = $"{ArmorLost * 100f:0}% less armor";
        }
    }

    public class SE_ZallaRex_Cursed : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_Cursed";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        public override void Refresh()
        {
            m_tooltip = $"{Affixes.CursedHeal.Value:0}% less healing";
        }
    }

    public class SE_ZallaRex_EitrBurn : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_EitrBurn";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        // Eitr drains in whole units only, so the fractional part carries over a tick.
        private float _carry;

        public override void Refresh()
        {
            m_tooltip = $"Burns {Affixes.IgniteFlat.Value:0} + {Affixes.IgnitePct.Value:0.#}% of your max Eitr every second";
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            var p = m_character as Player;
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
            // The rate is a flat amount plus a percent of max eitr, scaled by frame time. For
            // example, 2 flat plus 5% of 100 max eitr accrues 7 per second.
            _carry += (Affixes.IgniteFlat.Value + p.GetMaxEitr() * Affixes.IgnitePct.Value / 100f) * dt;
            if (_carry >= 1f)
            {
                // Once the accumulator reaches 1, the whole amount is drained, capped at the
                // player's current eitr, and the accumulator restarts from zero.
                float drain = Mathf.Min(_carry, p.GetEitr());
                p.UseEitr(drain);
                _carry = 0f;
            }
        }
    }

    // Shared shape of the two infusion-fed DoTs (Wither/Bleeding): a pool of damage
    // dealt out evenly across the duration rather than up front.
    public class SE_ZallaRex_InfusionDot : SE_ZallaRex_EliteDebuff, ZallaRex.UI.IZallarexTickRate
    {
        private float _left;
        private float _tick;

        /// <summary>
        /// Reported to the HUD as a negative rate: the remaining pool divided by the remaining
        /// seconds, floored at 1.
        /// </summary>
        public float RatePerSecond =>
            -(_left / Mathf.Max(1f, GetRemaningTime()));

        /// <summary>
        /// Reuses an existing effect with this hash or adds a new one. New damage joins the pool
        /// and the timer restarts at the new duration, so repeated hits extend one effect instead
        /// of creating separate ones. Null targets and non-positive amounts are ignored.
        /// </summary>
        internal static void Add(Character target, int hash, float amount, float seconds, string tooltip)
        {
            var sem = target != null ? target.GetSEMan() : null;
            if (sem == null || amount <= 0f) return;
            var st = (sem.GetStatusEffect(hash) ?? sem.AddStatusEffect(hash, true)) as SE_ZallaRex_InfusionDot;
            if (st == null) return;
            st._left += amount;
            st.m_ttl = Mathf.Max(1f, seconds);
            st.ResetTime();
            st.m_tooltip = tooltip;
        }

        /// <summary>
        /// Does the same pooling as Add, but on an instance the caller already holds.
        /// </summary>
        internal void AddDamage(float amount, float seconds)
        {
            if (amount <= 0f) return;
            _left += amount;
            m_ttl = Mathf.Max(1f, seconds);
            ResetTime();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _tick += dt;
            // Only ticks while the current wearer is alive; the damage itself is dealt
            // by the wearer's owner.
            if (_tick < 1f || m_character == null || m_character.IsDead()) return;
            _tick = 0f;
            // Each step is the pool divided by the remaining seconds, floored at one, so the last
            // tick empties the pool. For example, 60 left with 6 seconds to go deals 10 now and
            // leaves 50.
            float dur = Mathf.Max(1f, GetRemaningTime());
            float step = _left / dur;
            // Every client that ticks shrinks its pool, but only the valid owner calls Hurt.
            _left -= step;
            var zn = m_character.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid() && zn.IsOwner()) Affixes.Hurt(m_character, step);
        }
    }

    public class SE_ZallaRex_Wither : SE_ZallaRex_InfusionDot
    {
        public const string SEName = "ZallaRex_Wither";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        internal static void Apply(Character target, float amount)
        {
            Add(target, Hash, amount, Affixes.DotTime.Value, "Withering: shadow damage over time");
        }
    }

    public class SE_ZallaRex_Bleeding : SE_ZallaRex_InfusionDot
    {
        public const string SEName = "ZallaRex_Bleeding";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        internal static void Apply(Character target, float amount)
        {
            Add(target, Hash, amount, Affixes.BleedTime.Value, "Bleeding: blood damage over time");
        }
    }
}
