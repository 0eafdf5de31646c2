using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex;

// Utility skills other players can benefit from. Animal Handling calms animals for everyone nearby: what a player
// has can't be read across the network from here, so their level rides along on their own network record and the
// tame code asks for the best one within hearing distance.
internal static class SharedSkills
{
    private const string KAnimals = "zallarex_animals";

    private static float _next;

    // Once a second, for the local player: keep the outside world's view of us up to date.
    internal static void Tick()
    {
        if (Time.time < _next) return;
        _next = Time.time + 1f;
        var p = Player.m_localPlayer;
        // Nothing is published while the skill id is 0.
        if (p == null || !ZallarexSkills.On || UtilitySkills.AnimalHandling == 0) return;
        var nv = p.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        var zdo = nv.GetZDO();
        var level = ZallarexSkills.Level(p, UtilitySkills.AnimalHandling);
        // Only changes larger than 0.001 are written, so idle seconds don't cause network updates.
        if (Mathf.Abs(zdo.GetFloat(KAnimals, -1f) - level) > 0.001f) zdo.Set(KAnimals, level);
    }

    internal static float AnimalHandling(Player p)
    {
        if (p == null || !ZallarexSkills.On) return 0f;
        // Our own level is read directly. Other players are read from their network record, which
        // counts as 0 if they never published it.
        if (p == Player.m_localPlayer) return ZallarexSkills.Level(p, UtilitySkills.AnimalHandling);
        var nv = p.GetComponent<ZNetView>();
        return nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(KAnimals, 0f) : 0f;
    }

    internal static float BestAnimalHandling(Vector3 at, float range)
    {
        _near.Clear();
        Player.GetPlayersInRange(at, range, _near);
        var best = 0f;
        foreach (var p in _near)
            if (p != null && !p.IsDead()) best = Mathf.Max(best, AnimalHandling(p));
        return best;
    }

    // Everyone alive in range. Players only: the effect is *on* them.
    internal static List<Player> PlayersNear(Vector3 at, float range)
    {
        // _near is shared. The returned list is overwritten by the next call to either method, so
        // callers must not keep it.
        _near.Clear();
        Player.GetPlayersInRange(at, range, _near);
        _near.RemoveAll(p => p == null || p.IsDead());
        return _near;
    }

    private static readonly List<Player> _near = new();
}
