namespace ZallaRex.Mage;

public sealed class Mage_ArcaneBarrier : MageSkill
{
    public override void Execute(System.Func<bool> stopCondition) { }
}
