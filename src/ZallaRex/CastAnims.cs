namespace ZallaRex;

internal static class CastAnims
{
}
