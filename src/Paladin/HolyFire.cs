using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// Searing Light: holy damage lands a share of itself (<see cref="PalSkills.Searing"/>) back onto the
    /// target as a burn over the configured duration.
    /// </summary>
    internal static class HolyFire
    {
        /// <summary>
        /// Each target keeps its own list of burn stacks. A stack is removed once its time runs
        /// out, and a target is removed once it has no stacks left or is dead.
        /// </summary>
        private static readonly Dictionary<Character, List<Stack>> Burns = new Dictionary<Character, List<Stack>>();
        /// <summary>
        /// Targets to drop are gathered here and removed after the loop, because removing from
        /// Burns while enumerating it would throw.
        /// </summary>
        private static readonly List<Character> Done = new List<Character>();

        private sealed class Stack
        {
            public float PerSecond, TimeLeft;
        }
        private static float _tick;

        /// <summary>Stacks up to <see cref="PalConfig.SearingStacks"/> — at the cap the stack closest to
        /// running out makes room for the new one, and every stack's timer is refreshed.</summary>
        public static void Add(Character target, float total)
        {
            if (target == null || total <= 0f) return;
            float duration = Mathf.Max(1f, PalConfig.SearingDuration.Value);
            int cap = Mathf.Clamp(PalConfig.SearingStacks.Value, 1, 10);
            if (!Burns.TryGetValue(target, out List<Stack> list)) Burns[target] = list = new List<Stack>();
            // Only the stack with the least time left is evicted. On a tie, the earliest one in
            // the list goes.
            if (list.Count >= cap)
            {
                Stack soonest = list[0];
                foreach (Stack s in list) if (s.TimeLeft < soonest.TimeLeft) soonest = s;
                list.Remove(soonest);
            }
            // A stack's per-second damage is total over duration. For example, 30 damage over 6 s
            // gives 5 a second.
            list.Add(new Stack { PerSecond = total / duration, TimeLeft = duration });
            // All stacks are refreshed, so every stack on a target shares one timer and they all
            // expire together.
            foreach (Stack s in list) s.TimeLeft = duration;
        }

        internal static void Tick(float dt)
        {
            if (Burns.Count == 0 || Pal.Me == null) return;
            _tick -= dt;
            // _tick starts at zero, so the first tick fires at once and then once a second after
            // that.
            if (_tick > 0f) return;
            _tick = 1f;
            Done.Clear();
            foreach (KeyValuePair<Character, List<Stack>> kv in Burns)
            {
                Character c = kv.Key;
                List<Stack> list = kv.Value;
                if (c == null || c.IsDead()) { Done.Add(c); continue; }
                float total = 0f;
                // The loop runs backwards so RemoveAt skips nothing. A stack still deals its share
                // on the tick it expires, so a 6 s burn ticks six times.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    total += list[i].PerSecond;
                    list[i].TimeLeft--;
                    if (list[i].TimeLeft <= 0f) list.RemoveAt(i);
                }
                if (list.Count == 0) Done.Add(c);
                if (total <= 0f) continue;
                if (PalCombat.IsUndead(c)) total *= 1f + PalSkills.UndeadBane.Mine("bonus") / 100f;
                total = Holy.Scaled(c, total); // through holy weakness/resistance too
                if (total <= 0f) continue;
                var hit = new HitData();
                hit.m_damage.m_damage = total;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = Vector3.down;
                hit.m_pushForce = 0;
                hit.m_staggerMultiplier = 0;
                hit.m_blockable = false; // it's inside, there is nothing to block it with
                hit.m_dodgeable = false;
                hit.SetAttacker(Pal.Me);
                // The flag marks this hit as damage over time for the duration of Damage. It is
                // cleared in finally, and any exception is dropped so the remaining targets still
                // tick.
                PalCombat.DealingDot = true;
                try
                {
                    c.Damage(hit);
                }
                catch { }
                finally { PalCombat.DealingDot = false; }

                float eitrPct = PalSkills.HolyPower.Mine("eitr");
                if (eitrPct > 0f) Pal.Me.AddEitr(total * eitrPct / 100f);

                // Everyone sees the tick, not just the paladin whose stack dealt it.
                var p = new ZPackage();
                // The id and the ZDOID must stay in the order the receiving side reads them.
                p.Write(51);
                p.Write(c.GetZDOID());
                PalVisuals.SendPackage(p);
            }
            foreach (Character c in Done) Burns.Remove(c);
        }
    }
}
