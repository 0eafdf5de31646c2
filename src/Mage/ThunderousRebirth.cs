namespace ZallaRex.Mage;

internal static class ThunderousRebirth
{
}
