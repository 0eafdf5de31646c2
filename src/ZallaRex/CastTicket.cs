using System;
using UnityEngine;

namespace ZallaRex;

// One cast on its way: what it cost, and how it ends. Commit runs the cast hooks; Cancel gives back what
// was paid. A deferred cast (an aim held on its button) is ended by the skill itself.
internal sealed class CastTicket
{
    internal readonly ZallarexSkill Skill;
    internal readonly Player Player;
    internal readonly CostType Type;
    internal readonly float Paid;
    internal readonly float Started;
    internal readonly Func<bool> Held;
    internal float ReleasedAt = -1f;   // when the button went up; -1 while it is held

    internal bool Closed { get; private set; }
    internal bool Deferred { get; private set; }

    internal CastTicket(ZallarexSkill skill, Player player, CostType type, float cost, Func<bool> held)
    {
        Skill = skill;
        Player = player;
        Type = type;
        // A None cost pays nothing and a negative cost is kept as 0, so Cancel never takes
        // anything away.
        Paid = type == CostType.None ? 0f : Mathf.Max(0f, cost);
        Held = held;
        Started = Time.time;
    }

    internal void MarkDeferred() => Deferred = true;

    internal void Commit()
    {
        // Closed is set before the hooks run, so a second Commit, or a Cancel from inside a hook,
        // does nothing.
        if (Closed) return;
        Closed = true;
        Caster.RunCastHooks(this);
        Caster.Release(this);
    }

    // The skill's own cooldown is left as it is: a skill that starts one before cancelling means it.
    internal void Cancel()
    {
        if (Closed) return;
        Closed = true;
        // A dead player gets no refund, and nothing is given back when nothing was paid.
        if (Player != null && !Player.IsDead() && Paid > 0f)
        {
            switch (Type)
            {
                case CostType.Eitr: Player.AddEitr(Paid); break;
                case CostType.Stamina: Player.AddStamina(Paid); break;
                case CostType.Health: Player.Heal(Paid, false); break;
            }
        }
        if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"{Skill?.Name}: cast cancelled and refunded");
        Caster.Release(this);
    }
}
