namespace ZallaRex.UI
{
    internal sealed partial class EnchantWindow
    {
        private void Outcomes(ref float y) { }
    }
}
