/*
 * Timed damage-boost status whose end time is copied into the owner's ZDO for DvergrFx.Damage.
 */
using UnityEngine;

namespace ZallaRex;

// Last Rites: more damage for the dvergr near one that fell
public class SE_ZallaRex_LastRites : SE_Stats
{
    public static readonly int Hash = SEName.GetStableHashCode();
    public const string SEName = "ZallaRex_LastRites";

    public override void Setup(Character character)
    {
        // Lasts LastRitesTime seconds, at least 0.5, or 8 without the setting.
        m_ttl     = MonsterAbilities.LastRitesTime != null ? Mathf.Max(0.5f, MonsterAbilities.LastRitesTime.Value) : 8f;
        m_tooltip = $"Last Rites: {(MonsterAbilities.LastRitesPct != null ? MonsterAbilities.LastRitesPct.Value : 25f):0}% more damage";
        base.Setup(character);
        Stamp(character);
    }

    public override void ResetTime()
    {
        base.ResetTime();             // refreshing goes through here, so the stamp rides along
        Stamp(m_character);
    }

    private void Stamp(Character c)
    {
        // Only the owning peer writes. The stamp is the current time plus ttl: a server time of
        // 100 with a ttl of 8 gives 108. Errors are swallowed.
        try { ZNetView v = c != null ? c.GetComponent<ZNetView>() : null; if (v != null && v.IsValid() && v.IsOwner() && ZNet.instance != null) { v.GetZDO().Set(DvergrFx.ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + m_ttl); } } catch { }
    }
}
