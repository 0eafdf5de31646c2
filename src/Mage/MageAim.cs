namespace ZallaRex.Mage;

internal static class MageAim
{
}
