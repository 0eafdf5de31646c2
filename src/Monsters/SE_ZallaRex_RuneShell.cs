/*
 * Status effect that holds a Rune Shell pool, which DvergrFx.Tick fills and DvergrFx.Magic drains.
 */
using UnityEngine;

namespace ZallaRex;

// The pool lives on the status effect; DvergrFx fills and drains it.
public class SE_ZallaRex_RuneShell : SE_Stats, IZallarexLabel, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_RuneShell";
    /// <summary>
    /// Starts at 0 until DvergrFx.Tick sets it to the full pool.
    /// </summary>
    public float Amount;
    /// <summary>
    /// Shown rounded to a whole number, so 0.4 reads 0 and 12.6 reads 13.
    /// </summary>
    public string Label => Mathf.RoundToInt(Amount).ToString();
    public override void Setup(Character character)
    {
        m_ttl = 0f;
        base.Setup(character);
    }

    public override string GetIconText()    { return Label; }
    public override string GetTooltipString()
    {
        return $"Rune Shell: soaks {Mathf.RoundToInt(Amount)} more magic damage";
    }

    public static readonly int Hash = SEName.GetStableHashCode();
}
