/*
 * Untimed marker status effect for a monster healing in heat, added and removed by HeatSoakedFx.
 */
namespace ZallaRex
{
    public class SE_ZallaRex_HeatSoaked : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_HeatSoaked";
        public static readonly int Hash = SEName.GetStableHashCode();
        public override void Setup(Character character)
        {
            m_ttl = 0f;
            m_tooltip = "Heat Soaked: healing in the heat";
            base.Setup(character);
        }
    }
}
