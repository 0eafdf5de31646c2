namespace ZallaRex.UI;

internal sealed class MiniScreen
{
}
