/*
 * Heals listed monsters while they stand in lava or on a burning pool. Tick runs once a second per
 * AI. It checks for heat, adds or removes the status effect to match, and heals a configured share
 * of max health each run while the monster is hurt and in the heat.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    internal static class HeatSoakedFx
    {
        private sealed class State { public bool On; public float Next; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state =
            new ConditionalWeakTable<MonsterAI, State>();
        /// <summary>
        /// Listed names are parsed once, inside the first state creation.
        /// </summary>
        private static HashSet<string> _who;
        // Within a burning pool's radius and close to its height.
        private static bool OnBurning(Vector3 at)
        {
            foreach (PoisonPool pp in PoisonPool.Burning)
            {
                if (pp == null) continue;
                Vector3 d = at - pp.transform.position;
                // A point more than 2.5 m above or below the pool's origin does not count, so a
                // monster on a ledge above is excluded. Distance is then measured flat against the
                // radius.
                if (Mathf.Abs(d.y) > 2.5f) continue;
                d.y = 0f;
                if (d.magnitude <= pp.Radius) return true;
            }
            return false;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.HeatSoaked == null || !MonsterAbilities.HeatSoaked.Value) return;
            State st = _state.GetValue(ai, _ =>
            {
                if (_who == null)
                {
                    _who = new HashSet<string>();
                    foreach (string n in (MonsterAbilities.HeatSoakedMonsters?.Value ?? "Asksvin").Split(','))
                        if (n.Trim().Length > 0) _who.Add(n.Trim());
                }
                return new State { On = _who.Contains(Utils.GetPrefabName(ai.gameObject)) };
            });
            if (!st.On || Time.time < st.Next) return;
            // Throttle: one check per second per AI.
            st.Next = Time.time + 1f;

            Character c = ai.GetComponent<Character>();
            // Heat has no effect below the configured star level, and the effect is left as it
            // was.
            if (c == null || c.IsDead() || MonsterControl.Stars(c) < MonsterAbilities.HeatSoakedLevel.Value) return;

            bool inHeat = c.InLava() || OnBurning(c.transform.position);
            SEMan sm = c.GetSEMan();
            if (!inHeat)
            {
                if (sm.HaveStatusEffect(SE_ZallaRex_HeatSoaked.Hash))
                    sm.RemoveStatusEffect(SE_ZallaRex_HeatSoaked.Hash, true);
                return;
            }
            if (!sm.HaveStatusEffect(SE_ZallaRex_HeatSoaked.Hash))
                sm.AddStatusEffect(SE_ZallaRex_HeatSoaked.Hash, true);

            // With HeatSoakedPct at 5 and 1000 max health, each run heals 50.
            if (c.GetHealth() < c.GetMaxHealth())
                c.Heal(c.GetMaxHealth() * Mathf.Max(0f, MonsterAbilities.HeatSoakedPct.Value) / 100f);
        }
    }
}
