/*
 * Lets listed monsters drop poison pools behind them during a fight. Build reads each listed
 * monster's strongest weapon damage once. Tick runs per monster AI, keeps per-AI state and
 * throttles itself to one check per interval. When the monster has a target and has moved far
 * enough, Tick announces a kind 0 pool through ElderPoolFx.Announce with a share of that damage.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Toxic trail: listed monsters leave poison pools behind them while they move
    /// in a fight. The pool damage is a share of the monster's strongest weapon;
    /// normal monsters need enough stars, bosses always leave a trail.
    /// </summary>
    internal static class ToxicTrailFx
    {
        // toxic-attack damage per monster, read from its humanoid weapons
        private static readonly Dictionary<string, float> _attack = new Dictionary<string, float>();
        internal static void Build(Func<string, UnityEngine.GameObject> find, Transform container)
        {
            foreach (var raw in (MonsterAbilities.ToxicTrailMonsters?.Value ?? "Blob").Split(','))
            {
                var name = raw.Trim();
                var humanoid = name.Length > 0 ? find(name)?.GetComponent<Humanoid>() : null;
                float dmg = 0f;
                if (humanoid?.m_defaultItems != null)
                    foreach (var item in humanoid.m_defaultItems)
                    {
                        var shared = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                        if (shared != null) dmg = Mathf.Max(dmg, shared.m_damages.GetTotalDamage());
                    }
                // Falls back to 70 when no weapon damage is found, so a listed name with no prefab
                // still gets an entry.
                if (name.Length > 0) _attack[name] = dmg > 0 ? dmg : 70f;
            }
        }

        // per-monster trail state
        private sealed class State { public bool On; public float Attack, Next; public Vector3 Last; }
        /// <summary>
        /// State per AI instance; the weak table lets entries go away with their AI. Each entry is
        /// created on the first tick, with On set only for monsters whose prefab name was listed.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.ToxicTrail == null || !MonsterAbilities.ToxicTrail.Value) return;
            var st = _state.GetValue(ai, a =>
            {
                string n = Utils.GetPrefabName(a.gameObject);
                return new State { On = _attack.TryGetValue(n, out var v), Attack = v, Last = a.transform.position };
            });
            if (!st.On || Time.time < st.Next) return;
            // The next check time and the last position update before the remaining gates.
            // Movement is therefore measured over one interval, and a refused tick still waits the
            // full interval (at least 0.3 s).
            st.Next = Time.time + Mathf.Max(0.3f, MonsterAbilities.ToxicTrailEvery.Value);
            var ch = ai.GetComponent<Character>();
            var pos = ai.transform.position;
            var moved = pos - st.Last;
            st.Last = pos;
            if (ch == null || ch.IsDead() || ch.IsTamed() || ai.GetTargetCreature() == null) return;
            bool boss = ch.IsBoss();
            if (!boss && MonsterControl.Stars(ch) < MonsterAbilities.ToxicTrailLevel.Value) return;
            moved.y = 0f;
            // Only horizontal movement counts: under 0.5 m since the previous check lays nothing.
            if (moved.magnitude < 0.5f) return;
            // Example: attack 70, damage multiplier 1.5 and ToxicTrailPct 10 give 70 × 1.5 × 10 /
            // 100 = 10.5 per second.
            float dps = st.Attack * MonsterControl.DamageMult(ch, st.Attack) * Mathf.Max(0f, MonsterAbilities.ToxicTrailPct.Value) / 100f;
            if (dps <= 0f) return;
            float size = boss ? MonsterAbilities.ToxicTrailBossSize.Value : MonsterAbilities.ToxicTrailSize.Value;
            ElderPoolFx.Announce(pos, Mathf.Max(0.3f, size) / 2f, Mathf.Max(0.5f, MonsterAbilities.ToxicTrailTime.Value), dps, ch.GetZDOID(), 0);
        }
    }
}
