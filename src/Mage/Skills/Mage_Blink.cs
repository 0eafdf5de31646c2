namespace ZallaRex.Mage;

public sealed class Mage_Blink : MageSkill
{
    public override void Execute(System.Func<bool> stopCondition) { }
}
