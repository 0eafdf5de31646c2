namespace ZallaRex;

internal static class GameData
{
}
