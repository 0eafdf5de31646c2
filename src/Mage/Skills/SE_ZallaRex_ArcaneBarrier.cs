namespace ZallaRex.Mage;

public class SE_ZallaRex_ArcaneBarrier : StatusEffect
{
}

public class SE_ZallaRex_BlinkBarrier : StatusEffect
{
}
