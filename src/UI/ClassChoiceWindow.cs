namespace ZallaRex.UI;

internal sealed class ClassChoiceWindow
{
}
