/*
 * Status effect marking an active ice armour. It has no timeout, and its icon and tooltip show the
 * configured damage cut, or 30 when the setting is absent.
 */
using UnityEngine;

namespace ZallaRex
{
    public class SE_ZallaRex_GlacialArmor : SE_Stats, IZallarexLabel, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_GlacialArmor";
        public static readonly int Hash = SEName.GetStableHashCode();

        public string Label => string.Format("-{0:0}%",
            MonsterAbilities.GlacialPct != null ? MonsterAbilities.GlacialPct.Value : 30f);

        public override void Setup(Character character)
        {
            // A zero ttl keeps it on until GlacialArmorFx ends it on a fire hit.
            m_ttl = 0f;
            base.Setup(character);
        }

        public override string GetIconText() => Label;

        public override string GetTooltipString() =>
            "Glacial Armor: " + Label + " damage taken until melted by fire";
    }
}
