namespace ZallaRex.UI;

internal sealed class Plate
{
}
