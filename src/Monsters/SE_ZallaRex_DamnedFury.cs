/*
 * Status effect that raises movement speed by a configured share.
 */
using UnityEngine;

namespace ZallaRex;

// Fury of the Damned: moving faster
public class SE_ZallaRex_DamnedFury : SE_Stats, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_DamnedFury";

    public override void Setup(Character character)
    {
        m_ttl           = 0f;
        // FuryMove 30 gives 0.3; negatives floor to 0, and 0.3 is used when the setting is absent.
        m_speedModifier = MonsterAbilities.FuryMove != null ? Mathf.Max(0f, MonsterAbilities.FuryMove.Value) / 100f : 0.3f;
        m_tooltip       = "Fury of the Damned: moving faster, can't be slowed";
        base.Setup(character);
    }

    public static readonly int Hash = SEName.GetStableHashCode();
}
