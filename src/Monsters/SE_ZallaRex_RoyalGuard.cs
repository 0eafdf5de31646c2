namespace ZallaRex;

// Her damage cut while her guard lives, read on every peer through the guard flag her soldiers wear.
public class SE_ZallaRex_RoyalGuard : SE_Stats, IZallarexLabel, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_RoyalGuard";

    /// <summary>
    /// Reads the config on every call, so a changed cut shows at once. Falls back to 40 when the
    /// config entry is missing.
    /// </summary>
    public string Label => $"-{(MonsterAbilities.RoyalGuardCut != null ? MonsterAbilities.RoyalGuardCut.Value : 40f):0}%";
    public override void Setup(Character character)
    {
        // Never expires by time. QueenFx.Tick removes it once no guard is near.
        m_ttl = 0f;
        base.Setup(character);
    }

    public override string GetIconText()    { return Label; }
    public override string GetTooltipString()
    {
        return "Royal Guard: " + Label + " damage taken while her guard live";
    }

    public static readonly int Hash = SEName.GetStableHashCode();
}
