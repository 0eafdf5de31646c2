/*
 * Status effect shown on a furious monster. It carries the step count given by AncientFuryFx.Tick,
 * turns it into a movement speed modifier, and labels its icon with that count.
 */
using UnityEngine;

namespace ZallaRex
{
    public class SE_ZallaRex_AncientFury : SE_Stats, IZallarexLabel, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_AncientFury";
        public static readonly int Hash = SEName.GetStableHashCode();
        public int Steps;

        public string Label => string.Format("x{0}", Steps);

        public override void Setup(Character character)
        {
            // A ttl of zero keeps it from timing out; it lasts until AncientFuryFx removes it when
            // fury resets.
            m_ttl = 0f;
            base.Setup(character);
        }

        internal void Set(int steps)
        {
            Steps = steps;
            // Three steps with AncientFuryMove at 5 give a modifier of 3 * 5 / 100 = 0.15. A
            // negative setting counts as zero.
            m_speedModifier = steps * Mathf.Max(0f, MonsterAbilities.AncientFuryMove.Value) / 100f;
        }

        public override string GetIconText() => Label;

        /// <summary>
        /// The tooltip multiplies the raw config values, without the clamp at zero that the
        /// modifiers use.
        /// </summary>
        public override string GetTooltipString() =>
            string.Format("Ancient Fury: {0:0}% faster movement, {1:0}% faster attacks",
                Steps * MonsterAbilities.AncientFuryMove.Value,
                Steps * MonsterAbilities.AncientFuryAttack.Value);
    }
}
