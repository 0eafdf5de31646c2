/*
 * Gives listed monsters an ice armour that cuts damage taken until fire melts it, after which it
 * regrows. Tick runs once a second per creature. It adds the armour status effect when it is
 * missing and the regrow delay since the last fire hit has passed, and shows a pale ring when the
 * armour reforms. Before runs on each incoming hit. A fire hit records the melt time and ends the
 * armour with an orange ring, and any other hit is scaled down while the armour is up.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    internal static class GlacialArmorFx
    {
        private static readonly ConditionalWeakTable<Character, State> _state =
            new ConditionalWeakTable<Character, State>();
        /// <summary>
        /// Melted starts at -999, so the armour can form at once and its first forming shows no
        /// ring.
        /// </summary>
        private sealed class State { public bool On; public float Next, Melted = -999f; }
        private static HashSet<string> _who;

        private static State Of(Character c) =>
            _state.GetValue(c, k =>
            {
                // Listed names are parsed once, inside the first state creation, and not reread.
                if (_who == null)
                {
                    _who = new HashSet<string>();
                    foreach (string n in (MonsterAbilities.GlacialMonsters?.Value ?? "Barka").Split(','))
                        if (n.Trim().Length > 0) _who.Add(n.Trim());
                }
                return new State { On = _who.Contains(Utils.GetPrefabName(k.gameObject)) };
            });

        private static void Ring(Character c, Vector3 color)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(15);                                // PalVisuals "Ring"
                pkg.Write(c.GetCenterPoint());
                // Ring size 1.8 around the creature's centre point.
                pkg.Write(1.8f);
                pkg.Write(color);
                ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
            }
            catch { }
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.GlacialArmor == null || !MonsterAbilities.GlacialArmor.Value) return;
            Character c = ai.GetComponent<Character>();
            if (c == null || c.IsPlayer()) return;
            State st = Of(c);
            if (!st.On || Time.time < st.Next) return;
            // Throttle: one check per second per creature.
            st.Next = Time.time + 1f;

            if (c.IsDead() || MonsterControl.Stars(c) < MonsterAbilities.GlacialLevel.Value) return;
            SEMan sm = c.GetSEMan();
            if (sm.HaveStatusEffect(SE_ZallaRex_GlacialArmor.Hash)) return;
            // Regrow takes at least 1 second: with GlacialRegrow at 20, a fire hit at t = 100
            // keeps the armour off until t = 120.
            if (Time.time - st.Melted < Mathf.Max(1f, MonsterAbilities.GlacialRegrow.Value)) return;

            sm.AddStatusEffect(SE_ZallaRex_GlacialArmor.Hash, true);
            if (st.Melted > 0f) Ring(c, new Vector3(0.75f, 0.9f, 1f));  // it has reformed
        }

        internal static void Before(Character c, HitData hit)
        {
            if (c == null || c.IsPlayer() || hit == null) return;
            if (MonsterAbilities.GlacialArmor == null || !MonsterAbilities.GlacialArmor.Value) return;
            State st = Of(c);
            if (!st.On) return;

            // Any fire damage sets the melt time even when no armour is up, which restarts the
            // regrow delay. The fire hit itself is not reduced.
            if (hit.m_damage.m_fire > 0f)
            {
                st.Melted = Time.time;
                SEMan sm = c.GetSEMan();
                if (sm.HaveStatusEffect(SE_ZallaRex_GlacialArmor.Hash))
                {
                    // Ended through MonsterAbilities.EndSoon rather than removed on the spot.
                    MonsterAbilities.EndSoon(sm, SE_ZallaRex_GlacialArmor.Hash);
                    Ring(c, new Vector3(1f, 0.55f, 0.15f));             // out in a burst
                }
                return;
            }
            if (!c.GetSEMan().HaveStatusEffect(SE_ZallaRex_GlacialArmor.Hash)) return;

            // GlacialPct 30 leaves 70% of every damage type; the clamp keeps the factor between 0
            // and 1.
            float pct = Mathf.Clamp01(MonsterAbilities.GlacialPct.Value / 100f);
            hit.m_damage.Modify(1f - pct);
        }
    }
}
