using UnityEngine;

namespace ZallaRex;

// The flag lands only inside the Queen's pheromone range; ttl is its window, refreshed every second while she stands by.
public class SE_ZallaRex_Pheromones : SE_Stats, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_Pheromones";

    public override void Setup(Character character)
    {
        // Twice the Queen's one-second refresh, so a single missed tick does not drop the flag.
        m_ttl           = 2f;
        m_tooltip = "Royal Pheromones: more damage and faster attacks near The Queen";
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
        // Only the owner writes the deadline. Other peers just read it.
        try { ZNetView v = c != null ? c.GetComponent<ZNetView>() : null; if (v != null && v.IsValid() && v.IsOwner() && ZNet.instance != null) { v.GetZDO().Set(QueenFx.ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + m_ttl); } } catch { }
    }

    public static readonly int Hash = SEName.GetStableHashCode();
}
