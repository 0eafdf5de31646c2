namespace ZallaRex.UI;

internal sealed class ConvictionBar
{
}
