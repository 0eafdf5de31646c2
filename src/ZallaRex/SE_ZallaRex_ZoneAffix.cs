/*
 * Status effects for the zone-wide elites and their related buffs. Commanded and Leeched are
 * 2.5-second markers with empty icon text, while Quick and Berserk are set up with a duration of
 * zero. Winded and Hunting reuse the stack-counting debuff base. Leeched reports a negative
 * per-second health rate to the HUD, Berserk shows a damage bonus written from outside, and
 * Hunting scales movement speed by its stacks in Refresh.
 */
using UnityEngine;

// The zone-wide elites' status effects.

namespace ZallaRex
{
    public class SE_ZallaRex_Winded : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_Winded";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
    }

    public class SE_ZallaRex_Commanded : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_Commanded";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        public override void Setup(Character character)
        {
            // The duration and the tooltip's config values are fixed here, at setup, before
            // base.Setup runs.
            m_ttl = 2.5f;
            m_tooltip = $"Near a Commander: deals {Affixes.CommanderDealt.Value:0}% more damage and takes {Affixes.CommanderTaken.Value:0}% less";
            base.Setup(character);
        }

        public override string GetIconText() { return ""; }
    }

    public class SE_ZallaRex_Leeched : SE_Stats, IZallarexNoTimer, ZallaRex.UI.IZallarexTickRate, ZallaRex.UI.IZallarexDebuff
    {
        public const string SEName = "ZallaRex_Leeched";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        /// <summary>
        /// For example, 300 max health at 2 percent gives -6 per second. The rate is 0 when no
        /// character is attached.
        /// </summary>
        public float RatePerSecond => m_character == null ? 0f
            : -m_character.GetMaxHealth() * Affixes.LeechPct.Value / 100f;

        public override void Setup(Character character)
        {
            m_ttl = 2.5f;
            m_tooltip = $"A Leeching Aura drains {Affixes.LeechPct.Value:0.#}% of your max health every second. Move away from it.";
            base.Setup(character);
        }

        public override string GetIconText() { return ""; }
    }

    // Quickness self-buff: faster movement here; the attack-speed half is read from
    // QuickAttack elsewhere.
    public class SE_ZallaRex_Quick : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_Quick";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        public override void Setup(Character character)
        {
            // The speed share is taken from config at setup; for example, a QuickMove of 20 gives
            // a modifier of 0.2.
            m_ttl = 0f;
            m_speedModifier = Affixes.QuickMove.Value / 100f;
            m_tooltip = $"Moves {Affixes.QuickMove.Value:0}% faster and attacks {Affixes.QuickAttack.Value:0}% faster";
            base.Setup(character);
        }
    }

    // The berserker signal: an indefinite icon whose label shows the current rage bonus.
    public class SE_ZallaRex_Berserk : SE_Stats, IZallarexNoTimer, IZallarexLabel
    {
        public const string SEName = "ZallaRex_EliteBerserk";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        // The damage bonus in percent, set from outside; the HUD just reads it.
        public float Bonus;

        /// <summary>
        /// The bonus is rounded to the nearest whole percent, so 37.6 shows as "+38%".
        /// </summary>
        public string Label => $"+{Mathf.RoundToInt(Bonus)}%";

        public override void Setup(Character character)
        {
            m_ttl = 0f;
            base.Setup(character);
        }

        public override string GetIconText() { return Label; }
        public override string GetTooltipString() { return $"Berserk: deals {Mathf.RoundToInt(Bonus)}% more damage (more as it gets hurt)"; }
    }

    // Stacking momentum: each stack adds movement speed while the timer keeps refreshing.
    public class SE_ZallaRex_Hunting : SE_ZallaRex_EliteDebuff
    {
        public const string SEName = "ZallaRex_Hunting";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        public override void Refresh()
        {
            // Linear in stacks and limited only by the stack cap passed to Stack. For example, 5
            // percent with 3 stacks gives 0.15.
            m_speedModifier = Affixes.HunterSpeed.Value / 100f * Stacks;
            m_tooltip = $"{Affixes.HunterSpeed.Value * Stacks:0}% faster";
        }
    }
}
