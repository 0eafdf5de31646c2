using UnityEngine;

namespace ZallaRex;

// Relentless March: m_speedModifier is the whole of it.
public class SE_ZallaRex_March : SE_Stats, IZallarexLabel, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_March";
    /// <summary>
    /// Set also stores it as the speed modifier. For example, 15 becomes 0.15.
    /// </summary>
    public float Pct;      // the advantage in full percent, kept so the tooltip can say what you have actually got

    public string Label => $"+{Pct:0}%";
    public override void Setup(Character character)
    {
        // Never expires by time, so whoever adds it must remove it.
        m_ttl = 0f;
        base.Setup(character);
    }

    internal void Set(float pct)
    {
        Pct             = pct;
        m_speedModifier = pct / 100f;
    }

    public override string GetIconText()    { return Label; }
    public override string GetTooltipString()
    {
        return $"Relentless March: moving {Pct:0}% faster";
    }

    public static readonly int Hash = SEName.GetStableHashCode();
}
