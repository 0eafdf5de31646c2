/*
 * Untimed marker status effect for a monster healing in snow, added and removed by WinterCoatFx.
 */
namespace ZallaRex
{
    public class SE_ZallaRex_WinterCoat : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_WinterCoat";
        public static readonly int Hash = SEName.GetStableHashCode();
        public override void Setup(Character character)
        {
            m_ttl = 0f;
            m_tooltip = "Winter Coat: healing in the snow";
            base.Setup(character);
        }
    }
}
