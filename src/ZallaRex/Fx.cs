namespace ZallaRex;

internal static class Fx
{
}
