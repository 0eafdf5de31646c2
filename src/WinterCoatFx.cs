/*
 * Gives listed monsters frost resistance and healing in snow. Before cuts the frost part of an
 * incoming hit by a configured percentage. Tick runs once a second per AI. It heals a share of max
 * health while the monster is hurt, on the ground, out of water, and in Mountain or DeepNorth. It
 * keeps the status effect present exactly while that healing applies.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    internal static class WinterCoatFx
    {
        private static readonly ConditionalWeakTable<MonsterAI, State> _state =
            new ConditionalWeakTable<MonsterAI, State>();
        private sealed class State { public bool On; public float Next; }
        private static HashSet<string> _who;

        private static bool Is(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string n in (MonsterAbilities.WinterCoatMonsters?.Value ?? "Moose").Split(','))
                    if (n.Trim().Length > 0) _who.Add(n.Trim());
            }
            // Not cached, so the prefab and star level are checked on every call.
            return c != null && !c.IsPlayer() && _who.Contains(Utils.GetPrefabName(c.gameObject))
                && MonsterControl.Stars(c) >= MonsterAbilities.WinterCoatLevel.Value;
        }

        internal static void Before(Character c, HitData hit)
        {
            if (hit == null || hit.m_damage.m_frost <= 0f) return;
            if (MonsterAbilities.WinterCoat == null || !MonsterAbilities.WinterCoat.Value || !Is(c)) return;
            // WinterCoatFrost at 40 turns 50 frost into 30; other damage types are untouched.
            hit.m_damage.m_frost *= 1f - Mathf.Clamp01(MonsterAbilities.WinterCoatFrost.Value / 100f);
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.WinterCoat == null || !MonsterAbilities.WinterCoat.Value) return;
            Character c = ai.GetComponent<Character>();
            State st = _state.GetValue(ai, _ =>
            {
                Is(c);                                 // populate _who
                // On depends only on the prefab. A monster below the star level still gets On and
                // is filtered out on each run by Is.
                return new State { On = _who.Contains(Utils.GetPrefabName(ai.gameObject)) };
            });
            if (!st.On || Time.time < st.Next) return;
            // Throttle: one check per second per AI.
            st.Next = Time.time + 1f;

            if (!Is(c) || c.IsDead()) return;

            // On the ground, not in water, in a snow biome.
            Heightmap.Biome biome = Heightmap.FindBiome(c.transform.position);
            bool inSnow = c.IsOnGround() && !c.InWater()
                && (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth);

            SEMan sm = c.GetSEMan();
            bool on = sm.HaveStatusEffect(SE_ZallaRex_WinterCoat.Hash);
            bool heal = inSnow && c.GetHealth() < c.GetMaxHealth();
            if (heal && !on) sm.AddStatusEffect(SE_ZallaRex_WinterCoat.Hash, true);
            else if (!heal && on) sm.RemoveStatusEffect(SE_ZallaRex_WinterCoat.Hash, true);
            // With WinterCoatHeal at 2 and 500 max health, each run heals 10.
            if (heal) c.Heal(c.GetMaxHealth() * Mathf.Max(0f, MonsterAbilities.WinterCoatHeal.Value) / 100f);
        }
    }
}
